using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.WebControls;
using SelveNo.WebParts.Wrappers;

namespace SelveNo.WebParts
{
    /// <summary>
    /// Content By Query Web Part that adds item and list information columns to the
    /// query results and renders a script block for each list represented in the results.
    /// </summary>
    public class ContentQueryOverride : ContentByQueryWebPart
    {
        /// <summary>
        /// Collection of lists available in the web part's data collection
        /// </summary>
        private Dictionary<Guid, ListWrap> lists;

        /// <summary>
        /// For debugging (used to determine elapsed time of web-part rendering)
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// Records the start time of the web part's processing
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // The time is taken before base.OnInit so the reported render time covers the base
            // initialisation too.
            this.startTime = DateTime.Now;
            base.OnInit(e);
        }
        /// <summary>
        /// Override to perform the actual data processing
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                // The delegate must be set before base.CreateChildControls runs, because the base
                // part runs the query there and passes the results through ProcessItems.
                this.ProcessDataDelegate = new ProcessData(this.ProcessItems);
                base.CreateChildControls();
            }
            catch (Exception ex)
            {
                // On failure, the exception message replaces the query output. Lists may then be
                // null or partly filled.
                Label lbl = new Label();
                lbl.Text = ex.Message;
                this.Controls.Add(lbl);
            }
        }
        /// <summary>
        /// Notice that we're not overriding xsl-templates.  We're only adding columns to the data access layer.
        /// 
        /// This method adds item and list information columns to the query results
        /// as <see cref="System.Data.DataColumn"/> objects and fills them for each row
        /// </summary>
        protected DataTable ProcessItems(DataTable dt)
        {
            SPSite site = Microsoft.SharePoint.WebControls.SPControl.GetContextSite(this.Context);
            // The dictionary is rebuilt on each pass, so Render only sees lists from the latest
            // results. It stays null if processing never ran, which Render checks.
            this.lists = new Dictionary<Guid, ListWrap>();

            // The columns must exist before rows are filled. DataTable.Columns.Add throws
            // DuplicateNameException if the results already contain a column with one of these
            // names.
            DataColumn siteUrlData = new DataColumn("SiteUrl");
            dt.Columns.Add(siteUrlData);

            DataColumn scriptContextID = new DataColumn("ContextScriptID");
            dt.Columns.Add(scriptContextID);

            DataColumn itemIndex = new DataColumn("ItemIndex");
            dt.Columns.Add(itemIndex);

            DataColumn itemContentType = new DataColumn("ItemContentType");
            dt.Columns.Add(itemContentType);

            DataColumn itemContentTypeID = new DataColumn("ItemContentTypeID");
            dt.Columns.Add(itemContentTypeID);

            DataColumn itemApplicationName = new DataColumn("ItemApplicationName");
            dt.Columns.Add(itemApplicationName);

            DataColumn itemOpenMethod = new DataColumn("ItemOpenMethod");
            dt.Columns.Add(itemOpenMethod);

            DataColumn itemCheckedOut = new DataColumn("ItemCheckedOut");
            dt.Columns.Add(itemCheckedOut);

            DataColumn itemCheckedOutUserID = new DataColumn("ItemCheckedOutUserID");
            dt.Columns.Add(itemCheckedOutUserID);

            DataColumn itemIconUrl = new DataColumn("ItemIconUrl");
            dt.Columns.Add(itemIconUrl);

            DataColumn itemExtension = new DataColumn("ItemExtension");
            dt.Columns.Add(itemExtension);


            // ItemIndex is 1-based and follows the row order of the results as received.
            int itemIndexCounter = 0;
            foreach (DataRow dr in dt.Rows)
            {
                itemIndexCounter++;
                dr[itemIndex] = itemIndexCounter;

                ListItemWrap item = new ListItemWrap(dr, site);

                dr[siteUrlData] = item.WebUrl;
                dr[itemIconUrl] = item.ItemIconUrl;
                dr[itemExtension] = item.ItemExtension;
                dr[itemApplicationName] = item.ItemApplicationName;
                dr[itemOpenMethod] = item.ItemOpenMethod;
                dr[itemCheckedOut] = item.CheckedOut;
                dr[itemCheckedOutUserID] = item.CheckedOutUserID;

                dr[itemContentType] = item.ItemContentType;
                dr[itemContentTypeID] = item.ItemContentTypeID;

                ListWrap wrap = new ListWrap(item);

                // Only the first row seen from each list registers it, so context numbers are
                // 1-based and follow first appearance. With ID "WP1" and rows from lists A, B, A,
                // the script IDs are "ctxWP11", "ctxWP12", "ctxWP11".
                if (!this.lists.ContainsKey(wrap.ListID))
                {
                    int listsIndex = this.lists.Count + 1;
                    wrap.ScriptContextID = "ctx" + this.ID + listsIndex.ToString();
                    wrap.ContextID = listsIndex;

                    this.lists.Add(wrap.ListID, wrap);
                }
                else
                {
                    // Later rows of a known list reuse the stored wrapper, so every row of one
                    // list carries the same ScriptContextID.
                    wrap = this.lists[wrap.ListID];
                }

                dr[scriptContextID] = wrap.ScriptContextID;
            }
            return dt;
        }
        /// <summary>
        /// Override to ensure scripts are created to configure each list
        /// </summary>
        /// <param name="writer">The HTML writer.</param>
        protected override void Render(HtmlTextWriter writer)
        {
            // The base output is written first, so the list script blocks always come after the
            // results markup.
            base.Render(writer);

            writer.WriteLine("<ol>");

            if (this.lists != null)
            {
                foreach (KeyValuePair<Guid, ListWrap> list in this.lists)
                {
                    // Lists with an empty title get no script block, although their rows still
                    // hold a ScriptContextID.
                    if (!string.IsNullOrEmpty(list.Value.ListTitle))
                    {
                        writer.WriteLine(list.Value.ContextScriptBlock);
                    }
                }
            }

            //For debugging
            writer.WriteLine("</ol>");
            TimeSpan executed = DateTime.Now.Subtract(this.startTime);
            writer.Write("Time to render = " + (int)executed.TotalMilliseconds + " Milliseconds");
        }
    }
}
