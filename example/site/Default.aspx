<%@ Page Language="C#" EnableViewStateMac="false" EnableEventValidation="false" %>
<%@ Register TagPrefix="selve" Namespace="SelveNo.WebParts" Assembly="SelveNo.WebParts" %>
<script runat="server">
    // SharePoint's tool pane: with edit=WP1 the part's tool parts show, and OK applies them.
    void Page_Init(object sender, EventArgs e)
    {
        ToolPane.Visible = Request.QueryString["edit"] == "WP1";
        if (!ToolPane.Visible) return;
        foreach (Microsoft.SharePoint.WebPartPages.ToolPart part in WP1.GetToolParts())
        {
            part.WebPartToEdit = WP1;
            ToolParts.Controls.Add(part);
        }
    }

    void OK_Click(object sender, EventArgs e)
    {
        foreach (Microsoft.SharePoint.WebPartPages.ToolPart part in ToolParts.Controls)
            part.ApplyChanges();
    }
</script>
<html>
<body>
<form id="PageForm" runat="server">
    <selve:ConentQueryWithContextMenus ID="WP1" runat="server" ShowToolbar="true" ShowErrors="false" ListName="Shared Documents" DataFields="Title" CommonViewFields="FileRef,Text;"
        ListGuid="b0000000-0000-4000-8000-000000000001" WebUrl="/" />
    <selve:ContentQueryOverride ID="WP2" runat="server" />
    <selve:ContentQueryOverrideBase ID="WP3" runat="server" />
    <asp:Panel ID="ToolPane" runat="server">
        <asp:PlaceHolder ID="ToolParts" runat="server" />
        <asp:Button ID="OK" runat="server" Text="OK" OnClick="OK_Click" />
    </asp:Panel>
</form>
</body>
</html>
