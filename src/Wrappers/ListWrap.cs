/*
 * Captures the metadata of the list behind a result item that the client context script needs,
 * then releases the item's web. The web part keeps one instance per distinct list and asks it for
 * ContextScriptBlock when rendering.
 */
using System;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;

namespace SelveNo.WebParts.Wrappers
{
    public class ListWrap
    {
        private SPList list;
        public string ScriptContextID;
        public int ContextID;
        public Guid ListID;
        public string ListRootFolder;
        public string ListTitle;
        public string SiteTitle;
        private int listBaseType;
        private int listTemplate;
        private string listEditFormUrl;
        private string listDisplayFormUrl;
        private string webUrl;
        private string sendToLocationName;


        public int ListBaseType{get{return listBaseType;}}
        public int ListTemplate{get{return listTemplate;}}

        
	    public string SendToLocationName
	    {
		    get { return sendToLocationName; }
	    }

        public string ListEditFormUrl { get { return listEditFormUrl; } }

        public string ListDisplayFormUrl { get { return listDisplayFormUrl; } }        

        /// <summary>
        /// Fills the resource template with the list's values in positional order, so the
        /// template's placeholders must line up with these fourteen arguments. The list ID is
        /// wrapped in braces. The result is empty when the item could not be loaded.
        /// </summary>
        public string ContextScriptBlock
        {
            get
            {
                if (list != null)
                {
                    return String.Format(Scripts.ScriptResource.CreateContextScript,
                        ListBaseType,
                        ListTemplate,
                        "{" + this.ListID.ToString() + "}",
                        ListRootFolder,
                        "/_vti_bin/owssvr.dll?CS=65001",
                        webUrl,
                        "/_layouts/images/",
                        "/",
                        ListDisplayFormUrl,
                        ListEditFormUrl,
                        0,
                        ContextID,
                        SendToLocationName,
                        ScriptContextID);
                }
                return (""); 
            }
        }

        /// <summary>
        /// Reads everything from the item's parent list while its web is still open. With no item,
        /// list and the string fields stay null, so the wrap renders no script.
        /// </summary>
        public ListWrap(ListItemWrap item)
        {
            if (item.ListItem != null)
            {
                list = item.ListItem.ParentList;
                ListID = item.ListID;
                ListRootFolder = item.ListItem.ParentList.RootFolder.Url;
                ListTitle = item.ListItem.ParentList.Title;
                SiteTitle = item.SiteTitle;
                // GetHashCode on these enums yields their underlying integer values.
                listBaseType = item.ListItem.ParentList.BaseType.GetHashCode();
                listTemplate = item.ListItem.ParentList.BaseTemplate.GetHashCode();
                webUrl = item.ListItem.ParentList.ParentWeb.Url;
                // Form URLs are made absolute by putting the web URL in front of each form's
                // web-relative URL.
                listEditFormUrl = webUrl + "/" + item.ListItem.ParentList.Forms[PAGETYPE.PAGE_EDITFORM].Url;
                listDisplayFormUrl = webUrl + "/" + item.ListItem.ParentList.Forms[PAGETYPE.PAGE_DISPLAYFORM].Url;
                sendToLocationName = item.ListItem.ParentList.SendToLocationName;
                // The item's web is disposed here, once the values the script needs are read.
                item.ListItem.ParentList.ParentWeb.Dispose();
            }
            else
            {
                list = null;
            }
        }



    }
}
