// Stand-in for SharePoint Server 2007's web controls, web part pages and publishing Content By
// Query web part, not SharePoint: plain controls that run the query on the stand-in's site.
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint.WebControls
{
    public static class SPControl
    {
        public static SPSite GetContextSite(HttpContext context) { return SPContext.Current.Site; }
    }

    /// <summary>A plain toolbar that names its context's list and web.</summary>
    public class ViewToolBar : Control
    {
        public SPContext RenderContext { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<div class=\"ms-menutoolbar\">");
            writer.WriteEncodedText(RenderContext.List.Title + " | " + RenderContext.Web.Url);
            writer.Write("</div>");
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        public virtual ToolPart[] GetToolParts() { return new ToolPart[0]; }
    }

    public class ToolPart : Control, INamingContainer
    {
        public string Title { get; set; }
        public WebPart WebPartToEdit { get; set; }

        public virtual void ApplyChanges() { }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<h3>");
            writer.WriteEncodedText(Title);
            writer.Write("</h3>");
            RenderChildren(writer);
        }
    }
}

namespace Microsoft.SharePoint.Publishing
{
    public delegate DataTable ProcessData(DataTable data);
}

namespace Microsoft.SharePoint.Publishing.WebControls
{
    public class ContentByQueryWebPart : WebPart
    {
        private DataTable result;

        public string WebUrl { get; set; }
        public string ListGuid { get; set; }
        public string ListName { get; set; }
        public string DataFields { get; set; }
        public string CommonViewFields { get; set; }
        public ProcessData ProcessDataDelegate { get; set; }

        /// <summary>
        /// Runs the query: a row for each item and folder of the lists in scope, handed through
        /// ProcessDataDelegate.
        /// </summary>
        protected override void CreateChildControls()
        {
            Guid? listId = string.IsNullOrEmpty(ListGuid) ? (Guid?)null : new Guid(ListGuid);
            DataTable data = new DataTable();
            data.Columns.Add("WebId");
            data.Columns.Add("ListId");
            data.Columns.Add("ID");
            data.Columns.Add("Title");
            foreach (SPWeb web in SPContext.Current.Site.AllWebs.Where(w => string.IsNullOrEmpty(WebUrl) || WebUrl == w.ServerRelativeUrl))
                foreach (SPList list in web.Lists.Values.Where(l => listId == null || l.ID == listId))
                    foreach (SPListItem item in list.Items.Concat(list.Folders))
                        data.Rows.Add(web.ID, list.ID, item.ID, item.Title);
            result = ProcessDataDelegate == null ? data : ProcessDataDelegate(data);
        }

        /// <summary>Writes the child controls, then the results as a table with a column for each field.</summary>
        protected override void Render(HtmlTextWriter writer)
        {
            RenderChildren(writer);
            if (result == null) return;
            writer.Write("<table class=\"cbq\"><tr>");
            foreach (DataColumn column in result.Columns)
                writer.Write("<th>" + HttpUtility.HtmlEncode(column.ColumnName) + "</th>");
            writer.Write("</tr>");
            foreach (DataRow row in result.Rows)
                writer.Write("<tr><td>" + string.Join("</td><td>", row.ItemArray.Select(value => HttpUtility.HtmlEncode(value.ToString()))) + "</td></tr>");
            writer.WriteLine("</table>");
        }
    }
}
