/*
 * Extends the content query web part so each result row carries extra columns about its underlying
 * list item, and writes one client context script for each distinct list in the results.
 * CreateChildControls sets ProcessItems as the data delegate before the base part builds itself,
 * and can add a view toolbar for a single list. ProcessItems adds the columns to the result table
 * and fills them row by row through ListItemWrap. It also groups rows by list in the lists
 * dictionary, which Render later reads to write the script blocks. Errors collect in errorText and
 * are printed only when ShowErrors is on, and a companion tool part edits these settings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using SelveNo.WebParts.Wrappers;
using System.Web;
using System.IO;

namespace SelveNo.WebParts
{
    /// <summary>
    /// The XML namespace scopes the part's serialized settings, such as ShowToolbar and ShowErrors,
    /// when the part is stored.
    /// </summary>
    [XmlRoot(Namespace = "SelveNo.WebParts")]
    [ToolboxData("<{0}:ConentQueryWithContextMenus runat=server></{0}:ConentQueryWithContextMenus>")]
    public class ConentQueryWithContextMenus : ContentByQueryWebPart
    {
        /// <summary>
        /// Holds every reported error as HTML. It starts empty, so Render writes nothing unless
        /// ReportError was called and ShowErrors is set.
        /// </summary>
        private string errorText = "";
        /// <summary>
        /// Keyed by list ID, with one wrap per distinct list seen in the current results. It stays
        /// null until ProcessItems runs, which is why Render checks it before writing scripts.
        /// </summary>
        private Dictionary<Guid, ListWrap> lists;
        // The other web of a cross-site toolbar: the toolbar renders against it, so it is disposed
        // when the part unloads.
        private SPWeb toolbarWeb;

        #region Custom columns

        /// <summary>
        /// Column handles are created in AddCustomColumns and used in EditDataRow to write values
        /// by column object rather than by name. They refer to the table from the latest
        /// ProcessItems call.
        /// </summary>
        private DataColumn colSiteUrl;
        private DataColumn colContextScriptID;
        private DataColumn colContentQueryIndex;

        private DataColumn colItemContentType;
        private DataColumn colItemContentTypeID;
        private DataColumn colItemApplicationName;
        private DataColumn colItemOpenMethod;
        private DataColumn colItemCheckedOut;
        private DataColumn colItemCheckedOutUserID;
        private DataColumn colItemIconUrl;
        private DataColumn colItemExtension;
        private DataColumn colItemFolder;
        private DataColumn colItemUrl;
        /// <summary>
        /// Holds the same path as ItemUrl, passed through SPEncode.UrlEncode.
        /// </summary>
        private DataColumn colEncodedItemUrl;
        private DataColumn colDocType;
        private DataColumn colCopySource;
        private DataColumn colModerationStatus;
        /// <summary>
        /// Holds 'EditText|OpenControl' from the document icon mapping, or the default pair
        /// produced by ListItemWrap.DocEditCommand.
        /// </summary>
        private DataColumn colDocEditCommand;
        #endregion

        /// <summary>
        /// Both flags default to off, and the tool part sets them in ApplyChanges.
        /// </summary>
        private bool showToolbar = false;
        private bool showErrors = false;

        public bool ShowToolbar { get { return showToolbar; } set { showToolbar = value; } }
        public bool ShowErrors { get { return showErrors; } set { showErrors = value; } }

        /// <summary>
        /// Sets the data delegate, builds the optional toolbar, then lets the base part create its
        /// controls. Any failure becomes error text, so it does not break the page.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                // Set ahead of base.CreateChildControls so that the delegate is in place when the
                // base part processes its result table.
                this.ProcessDataDelegate = this.ProcessItems;
                #region Toolbar.
                // Toolbar failures are caught here on their own, so the base part still builds its
                // controls after a toolbar error.
                try
                {
                    // The toolbar needs one target list, so it is built only when it is enabled
                    // and a list name is set.
                    if ((this.ShowToolbar) && (!(string.IsNullOrEmpty(this.ListName))))
                    {
                        ViewToolBar toolBar = new ViewToolBar();
                        // A configured web that differs from the current web means the list lives
                        // elsewhere, so the current request's context cannot be used to build the
                        // toolbar.
                        if (this.WebUrl != SPContext.Current.Web.ServerRelativeUrl)
                        {
                            //Special Case - Cross site query in default document library view
                            SPSite site = SPContext.Current.Site;
                            // A synthetic request on the other web's full URL, with an empty file
                            // name and query, gives GetContext a context rooted at that web. The
                            // response only writes into the string writer.
                            HttpRequest req = new HttpRequest("", site.MakeFullUrl(this.WebUrl), "");
                            StringWriter sw = new StringWriter();
                            HttpResponse res = new HttpResponse(sw);
                            HttpContext httpContext = new HttpContext(req, res);
                            // On success this web is kept in toolbarWeb and disposed in OnUnload.
                            SPWeb web = site.OpenWeb(this.WebUrl);
                            try
                            {
                                // ListGuid must parse as a GUID. A malformed value throws here and
                                // is caught by the toolbar error handler.
                                SPList list = web.Lists[new Guid(this.ListGuid)];
                                // Builds a context bound to the list's default view, and the
                                // toolbar renders against it.
                                SPContext ctx = SPContext.GetContext(httpContext, list.DefaultView.ID, list.ID, list.ParentWeb);
                                toolBar.RenderContext = ctx;
                                toolbarWeb = web;
                            }
                            finally
                            {
                                // Runs whether or not the lines above succeed. If toolbarWeb was
                                // assigned, the web is kept for rendering; if an exception cut the
                                // setup short, the web is disposed here.
                                if ((web != null) && (web != toolbarWeb)) web.Dispose();
                            }
                        }
                        else
                        {
                            //Standard case
                            SPList list = SPContext.Current.Web.Lists[new Guid(this.ListGuid)];
                            // The same-web case reuses the page's own HttpContext and opens no
                            // web, so nothing needs disposing.
                            SPContext ctx = SPContext.GetContext(this.Context, list.DefaultView.ID, list.ID, list.ParentWeb);
                            toolBar.RenderContext = ctx;
                        }
                        // Added before base.CreateChildControls, so the toolbar comes ahead of the
                        // base part's child controls.
                        this.Controls.Add(toolBar);
                    }
                }
                catch (Exception ex)
                {
                    // The message and the full exception text are joined by a line break, so both
                    // show when ShowErrors is on.
                    this.ReportError("Error creating the toolbar : " + ex.Message + "<br />" + ex.ToString());
                }
                #endregion

                base.CreateChildControls();
            }catch (Exception ex)
            {
                // Also catches failures thrown by the base part while it builds its controls.
                this.ReportError("CreateChildControls encountered an error : " + ex.Message + "<br />" + ex.ToString());
            }
        }
        /// <summary>
        /// Writes the base output first, then one context script per list gathered by ProcessItems,
        /// then any collected errors.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            if (lists != null)
            {
                foreach (var l in lists)
                {
                    // A wrap built from an item that could not be loaded has no title and no
                    // usable list, so it is skipped.
                    if (string.IsNullOrEmpty(l.Value.ListTitle) == false)
                    {
                        // Each block uses the ScriptContextID that EditDataRow stored on that
                        // list's rows, which ties the rows to their script context.
                        writer.WriteLine(l.Value.ContextScriptBlock);
                    }
                }
            }
            // Errors stay hidden unless ShowErrors is on. errorText is already HTML, and each
            // entry is prefixed by a line break.
            if ((ShowErrors) && (string.IsNullOrEmpty(errorText) == false))
            {
                writer.WriteLine("<p>" + errorText + "</p>");
            }
        }

        /// <summary>
        /// Disposes the cross-site web opened in CreateChildControls. In the same-web case
        /// toolbarWeb stays null and nothing is disposed.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            if (toolbarWeb != null) toolbarWeb.Dispose();
            base.OnUnload(e);
        }

        /// <summary>
        /// Keeps the base tool parts and appends the Enhanced Settings panel after them.
        /// </summary>
        public override Microsoft.SharePoint.WebPartPages.ToolPart[] GetToolParts()
        {
            List<ToolPart> toolParts = new List<ToolPart>(base.GetToolParts());
            toolParts.Add(new ConentQueryWithContextMenusToolPart());
            return toolParts.ToArray();
        }                             

        /// <summary>
        /// The delegate target: it receives the query result table and returns that same table with
        /// the custom columns added and filled. The list dictionary is rebuilt on each call, so
        /// script context numbers start again at 1 for each result set.
        /// </summary>
        protected DataTable ProcessItems(DataTable dt)
        {
            lists = new Dictionary<Guid, ListWrap>();
            int itemIndex = 0;
            // The columns are added to the incoming table, so a table that already has any of
            // these column names makes Add throw.
            AddCustomColumns(dt);
            foreach (DataRow row in dt.Rows)
            {
                itemIndex++;
                EditDataRow(row, itemIndex);
            }
            return dt;
        }

        /// <summary>
        /// Loads the item behind one row and writes its derived values into the custom columns. It
        /// then assigns the row to a per-list script context.
        /// </summary>
        private void EditDataRow(DataRow row, int itemIndex)
        {
            // The site comes from the current request, and ListItemWrap opens the row's web within
            // it.
            SPSite site = SPControl.GetContextSite(this.Context);
            ListItemWrap item = new ListItemWrap(row, site);

            // The ItemIndex column receives the item ID parsed from the row's ID field.
            row[this.colContentQueryIndex] = item.ItemID;

            row[this.colSiteUrl] = item.WebUrl;
            row[this.colItemIconUrl] = item.ItemIconUrl;
            row[this.colItemExtension] = item.ItemExtension;
            row[this.colItemApplicationName] = item.ItemApplicationName;
            row[this.colItemOpenMethod] = item.ItemOpenMethod;
            row[this.colItemCheckedOut] = item.CheckedOut;
            // -1 means there is no file or no checkout. It is stored as an empty string, so the
            // column holds only real user IDs.
            if (item.CheckedOutUserID != -1)
                row[this.colItemCheckedOutUserID] = item.CheckedOutUserID;
            else
                row[this.colItemCheckedOutUserID] = "";
            row[this.colItemContentType] = item.ItemContentType;
            row[this.colItemContentTypeID] = item.ItemContentTypeID;
            row[this.colItemFolder] = item.FolderUrl;
            row[this.colItemUrl] = item.ItemUrl;
            row[this.colEncodedItemUrl] = item.EncodedItemUrl;
            row[this.colDocType] = item.DocType;
            row[this.colCopySource] = item.CopySource;
            row[this.colModerationStatus] = item.ModerationStatus;
            row[this.colDocEditCommand] = item.DocEditCommand;


            // Built only after every item value above has been read, because the ListWrap
            // constructor disposes the web the item was loaded from.
            ListWrap l = new ListWrap(item);
            if (lists.ContainsKey(l.ListID) == false)
            {
                // IDs follow the order in which lists are first seen. With part ID 'cq', the first
                // list gives 'ctxcq1' and the second distinct list 'ctxcq2'.
                int listIndex = lists.Count + 1;
                l.ScriptContextID = "ctx" + this.ID + listIndex.ToString();
                l.ContextID = listIndex;
                lists.Add(l.ListID, l);
            }
            else
            {
                // The fresh wrap is dropped in favour of the stored one, so every row of a list
                // shares one script context ID.
                l = lists[l.ListID];
            }
            row[this.colContextScriptID] = l.ScriptContextID;
        }

        /// <summary>
        /// Each column is created with a name only, so its type is string. Numeric values such as
        /// CheckedOut are therefore stored as text.
        /// </summary>
        private void AddCustomColumns(DataTable dt)
        {
            colSiteUrl = new DataColumn("SiteUrl");
            dt.Columns.Add(colSiteUrl);
            colContextScriptID = new DataColumn("ContextScriptID");
            dt.Columns.Add(colContextScriptID);
            colContentQueryIndex = new DataColumn("ItemIndex");
            dt.Columns.Add(colContentQueryIndex);

            colItemContentType = new DataColumn("ItemContentType");
            dt.Columns.Add(colItemContentType);
            colItemContentTypeID = new DataColumn("ItemContentTypeID");
            dt.Columns.Add(colItemContentTypeID);
            colItemApplicationName = new DataColumn("ItemApplicationName");
            dt.Columns.Add(colItemApplicationName);
            colItemOpenMethod = new DataColumn("ItemOpenMethod");
            dt.Columns.Add(colItemOpenMethod);
            colItemCheckedOut = new DataColumn("ItemCheckedOut");
            dt.Columns.Add(colItemCheckedOut);
            colItemCheckedOutUserID = new DataColumn("ItemCheckedOutUserID");
            dt.Columns.Add(colItemCheckedOutUserID);
            colItemIconUrl = new DataColumn("ItemIconUrl");
            dt.Columns.Add(colItemIconUrl);
            colItemExtension = new DataColumn("ItemExtension");
            dt.Columns.Add(colItemExtension);
            // The folder path goes into a column named DocumentFolder.
            colItemFolder = new DataColumn("DocumentFolder");
            dt.Columns.Add(colItemFolder);
            colItemUrl = new DataColumn("ItemUrl");
            dt.Columns.Add(colItemUrl);
            colEncodedItemUrl = new DataColumn("EncodedItemUrl");
            dt.Columns.Add(colEncodedItemUrl);
            colDocType = new DataColumn("DocType");
            dt.Columns.Add(colDocType);
            colCopySource = new DataColumn("CopySource");
            dt.Columns.Add(colCopySource);
            colModerationStatus = new DataColumn("ModerationStatus");
            dt.Columns.Add(colModerationStatus);
            colDocEditCommand = new DataColumn("DocEditCommand");
            dt.Columns.Add(colDocEditCommand);
        }

        /// <summary>
        /// Appends rather than replaces, so several failures in one request all show. For example,
        /// two calls with A and B give '&lt;br /&gt;A&lt;br /&gt;B'.
        /// </summary>
        private void ReportError(string message)
        {
            errorText += "<br />" + message;
        }

    }


    /// <summary>
    /// Settings panel for the part. It shows checkboxes and text boxes filled from the part's
    /// current values and writes them back in ApplyChanges.
    /// </summary>
    public class ConentQueryWithContextMenusToolPart : ToolPart
    {
        /// <summary>
        /// The part being edited. It is set in CreateChildControls and read by every row builder
        /// and by ApplyChanges.
        /// </summary>
        private ConentQueryWithContextMenus webpart;


        /// <summary>
        /// These controls are created by the row builders, and ApplyChanges reads them, so they
        /// must exist before it runs.
        /// </summary>
        private System.Web.UI.WebControls.CheckBox showToolbar;
        private System.Web.UI.WebControls.CheckBox showErrors;

        private System.Web.UI.WebControls.TextBox dataFields;
        private System.Web.UI.WebControls.TextBox commonViewFields;

        private System.Web.UI.WebControls.Panel toolPanel;
        private System.Web.UI.WebControls.Table toolPanelTable;

        public ConentQueryWithContextMenusToolPart()
            : base()
        {
            this.Title = "Enhanced Settings";
        }

        /// <summary>
        /// Resolves the edited part before building the rows, since each row reads its starting
        /// value from it.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.webpart = this.WebPartToEdit as ConentQueryWithContextMenus;

            this.toolPanel = new System.Web.UI.WebControls.Panel();
            this.toolPanel.CssClass = "ms-ToolPartSpacing";
            this.toolPanel.Controls.Add(GetToolPanel());
            this.Controls.Add(toolPanel);

            // A plain link that opens in a new window follows the settings panel.
            System.Web.UI.WebControls.HyperLink hyperlink = new System.Web.UI.WebControls.HyperLink();
            hyperlink.NavigateUrl = "http://www.dev-blog.example";
            hyperlink.Target = "_blank";
            hyperlink.ToolTip = "Jordan Vale's development blog. Opens in new window.";
            hyperlink.Text = "Visit Jordan Vale's Blog";
            this.Controls.Add(hyperlink);


            base.CreateChildControls();
        }

        /// <summary>
        /// Rows in display order: data fields, common view fields, toolbar settings and debugging
        /// settings, with a separator after the last three.
        /// </summary>
        private System.Web.UI.Control GetToolPanel()
        {
            this.toolPanelTable = new System.Web.UI.WebControls.Table();
            this.toolPanelTable.CellPadding = 0;
            this.toolPanelTable.CellSpacing = 0;
            this.toolPanelTable.Style["border-collapse"] = "collapse";
            this.toolPanelTable.Attributes.Add("width", "100%");

            this.toolPanelTable.Rows.Add(GetDataFieldsRow());
            this.toolPanelTable.Rows.Add(GetCommonViewFieldsRow());
            this.toolPanelTable.Rows.Add(GetSeperatorRow());
            this.toolPanelTable.Rows.Add(GetShowToolBarSettingsRow());
            this.toolPanelTable.Rows.Add(GetSeperatorRow());
            this.toolPanelTable.Rows.Add(GetDebuggingSettingsRow());
            this.toolPanelTable.Rows.Add(GetSeperatorRow());
            return this.toolPanelTable;
        }

        #region Tool Panel Rows

        /// <summary>
        /// The checkbox starts from the part's current ShowToolbar value. Its note matches
        /// CreateChildControls, which builds a toolbar only when a list name is set.
        /// </summary>
        private System.Web.UI.WebControls.TableRow GetShowToolBarSettingsRow()
        {
            System.Web.UI.WebControls.TableRow tableRow = new System.Web.UI.WebControls.TableRow();
            System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();

            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionHead\"><b>Tool Bar Settings:</b></div>"));
            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionBody\"><div class=\"UserControlGroup\"><nobr>"));
            this.showToolbar = new System.Web.UI.WebControls.CheckBox();
            this.showToolbar.Checked = this.webpart.ShowToolbar;
            this.showToolbar.Text = "Show Tool Bar?<br/>(only in single document library mode)";
            cell.Controls.Add(this.showToolbar);
            cell.Controls.Add(new System.Web.UI.LiteralControl("</nobr></div></div>"));

            tableRow.Cells.Add(cell);
            return tableRow;
        }
        /// <summary>
        /// Same layout as the toolbar row, bound to ShowErrors instead.
        /// </summary>
        private System.Web.UI.WebControls.TableRow GetDebuggingSettingsRow()
        {
            System.Web.UI.WebControls.TableRow tableRow = new System.Web.UI.WebControls.TableRow();
            System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();

            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionHead\"><b>Debugging Settings:</b></div>"));
            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionBody\"><div class=\"UserControlGroup\"><nobr>"));
            this.showErrors = new System.Web.UI.WebControls.CheckBox();
            this.showErrors.Checked = this.webpart.ShowErrors;
            this.showErrors.Text = "Show Errors?";
            cell.Controls.Add(this.showErrors);
            cell.Controls.Add(new System.Web.UI.LiteralControl("</nobr></div></div>"));

            tableRow.Cells.Add(cell);
            return tableRow;
        }

        /// <summary>
        /// The text box is seeded with the base part's DataFields setting, and ApplyChanges writes
        /// it back as typed.
        /// </summary>
        private System.Web.UI.WebControls.TableRow GetDataFieldsRow()
        {
            System.Web.UI.WebControls.TableRow tableRow = new System.Web.UI.WebControls.TableRow();
            System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();

            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionHead\"><b>Data Fields:</b></div>"));
            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionBody\"><div class=\"UserControlGroup\"><nobr>"));
            this.dataFields = new System.Web.UI.WebControls.TextBox();
            this.dataFields.Text = webpart.DataFields;
            cell.Controls.Add(dataFields);
            cell.Controls.Add(new System.Web.UI.LiteralControl("</nobr></div></div>"));

            tableRow.Cells.Add(cell);
            return tableRow;
        }

        /// <summary>
        /// Same pattern as the data fields row, bound to CommonViewFields.
        /// </summary>
        private System.Web.UI.WebControls.TableRow GetCommonViewFieldsRow()
        {
            System.Web.UI.WebControls.TableRow tableRow = new System.Web.UI.WebControls.TableRow();
            System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();

            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionHead\"><b>Common View Fields:</b></div>"));
            cell.Controls.Add(new System.Web.UI.LiteralControl("<div class=\"UserSectionBody\"><div class=\"UserControlGroup\"><nobr>"));
            this.commonViewFields = new System.Web.UI.WebControls.TextBox();
            this.commonViewFields.Text = webpart.CommonViewFields;
            cell.Controls.Add(commonViewFields);
            cell.Controls.Add(new System.Web.UI.LiteralControl("</nobr></div></div>"));

            tableRow.Cells.Add(cell);
            return tableRow;
        }

        /// <summary>
        /// Each call builds a new row, so the three separators are separate controls.
        /// </summary>
        private System.Web.UI.WebControls.TableRow GetSeperatorRow()
        {
            System.Web.UI.WebControls.TableRow tableRow = new System.Web.UI.WebControls.TableRow();
            System.Web.UI.WebControls.TableCell cell = new System.Web.UI.WebControls.TableCell();

            cell.Controls.Add(new System.Web.UI.LiteralControl("<div style='width:100%' class='UserDottedLine'></div>"));

            tableRow.Cells.Add(cell);
            return tableRow;
        }
        #endregion

        /// <summary>
        /// Copies the four control values into the part, then runs the base step. If an assignment
        /// throws, for instance because a control was never created, the remaining assignments are
        /// skipped and the exception is swallowed, so the base step still runs.
        /// </summary>
        public override void ApplyChanges()
        {
            try
            {
                webpart.ShowToolbar = this.showToolbar.Checked;
                webpart.ShowErrors = this.showErrors.Checked;
                webpart.CommonViewFields = this.commonViewFields.Text;
                webpart.DataFields = this.dataFields.Text;
            }catch{}
            base.ApplyChanges();
        }
    }
}
