/*
 * Resolves one content query result row into the live SharePoint item it points to, and derives
 * the values the web part writes into its extra columns. The constructor reads the web, list and
 * item IDs from the row and opens the item's web. It then looks in the list's items before its
 * folders and records which kind it found. Properties read ListItem on each access and fall back
 * to an empty string, 0, -1 or a default icon when there is no item or no file. The web opened
 * here stays open for those reads, and ListWrap disposes it later.
 */
using System;
using System.Data;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using System.Xml;

namespace SelveNo.WebParts.Wrappers
{
    public class ListItemWrap
    {
        /// <summary>
        /// Appended to the Program Files folder path, with the leading backslash supplying the
        /// separator.
        /// </summary>
        private const string docIconXmlPFRelativePath = @"\Common Files\Microsoft Shared\web server extensions\12\TEMPLATE\XML\DOCICON.XML";

        public Guid WebID;
        public Guid ListID;

        public SharePointItemType ItemType;
        public string WebUrl;
        public int ItemID;

        public SPListItem ListItem;

        public string SiteTitle;

        /// <summary>
        /// The web's server-relative URL plus the item's web-relative URL. For example, '/sites/x'
        /// and 'Docs/a.doc' give '/sites/x/Docs/a.doc'.
        /// </summary>
        public string ItemUrl {
            get {
                return (ListItem.Web.ServerRelativeUrl + "/" + ListItem.Url);
            }
        }

        public string EncodedItemUrl {
            get {
                return (SPEncode.UrlEncode(ListItem.Web.ServerRelativeUrl + "/" + ListItem.Url));
            }
        }

        /// <summary>
        /// Only items backed by a file report a content type, so plain list items give an empty
        /// string.
        /// </summary>
        public string ItemContentType {
            get {
                if ((ListItem == null) || (ListItem.File == null)) return "";
                else return (this.ListItem.ContentType.Name);
            }
        }

        public string ItemContentTypeID {
            get {
                if ((ListItem == null) || (ListItem.File == null)) return "";
                else return (this.ListItem.ContentType.Id.ToString());
            }
        }

        /// <summary>
        /// Returns the text after the last dot, so 'plan.v2.docx' gives 'docx'. A name with no dot
        /// has LastIndexOf -1, so the whole name is returned.
        /// </summary>
        public string ItemExtension {
            get {
                if ((ListItem != null) && (ListItem.File != null))
                {
                    return (ListItem.File.Name.Substring(ListItem.File.Name.LastIndexOf(".") + 1));
                }
                return ("");
            }
        }

        /// <summary>
        /// Folders get a fixed icon and documents use the file's icon URL. Anything without a file
        /// gets blank.GIF.
        /// </summary>
        public string ItemIconUrl {
            get {
                switch (this.ItemType)
                {
                    case SharePointItemType.ListItem:
                    case SharePointItemType.Document:
                        if ((ListItem != null) && (ListItem.File != null))
                        {
                            return (ListItem.File.IconUrl);
                        }
                        return ("blank.GIF");
                    case SharePointItemType.Folder:
                        return ("FOLDER16.GIF");
                    default:
                        return ("blank.GIF");
                }                
            }
        }
        public string ItemApplicationName {
            get {
                if ((ListItem != null) && (ListItem.File != null))
                {
                    if (ListItem.File.ProgID != null)
                        return (ListItem.File.ProgID);
                }
                return ("");
            }
        }
        public string ItemOpenMethod {
            get {
                if ((ListItem != null) && (ListItem.File != null))
                {
                    if (ListItem.File.ProgID != null)
                        return (ListItem.File.ProgID);
                }
                return ("");
            }
        }


        /// <summary>
        /// Returns 1 for any checkout status other than None, and 0 when the file is not checked
        /// out or there is no file.
        /// </summary>
        public int CheckedOut {
            get {
                if ((ListItem != null) && (ListItem.File != null))
                {
                    if (ListItem.File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                    {
                        return 0;
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                    return 0;
            }
        }

        /// <summary>
        /// -1 stands for no file or no checkout, and EditDataRow turns it into an empty string.
        /// </summary>
        public int CheckedOutUserID {
            get {
                if ((ListItem == null) || (ListItem.File == null))
                    return -1;
                if (ListItem.File.CheckOutStatus != SPFile.SPCheckOutStatus.None)
                {
                    return (ListItem.File.CheckedOutBy.ID);
                }
                else
                {
                    return -1;
                }
            }
        }

        public string SendToLocationName {
            get {
                if ((ListItem == null) || (ListItem.File == null)) return (""); else return (this.ListItem.ParentList.SendToLocationName);
            }
        }

        /// <summary>
        /// A slash past position 1 means the item URL has a folder part. With web '/sites/x' and
        /// item URL 'Docs/Sub/a.doc', the web's leading slash is dropped and the result is
        /// 'sites/x/Docs/Sub'. Otherwise the result is an empty string.
        /// </summary>
        public string FolderUrl
        {
            get {
                if (ListItem == null) return ("");
                if (ListItem.Url.IndexOf("/") > 1)
                {
                    string webServerRelativeUrl = ListItem.Web.ServerRelativeUrl; 
                    if(webServerRelativeUrl.StartsWith("/"))
                        webServerRelativeUrl = webServerRelativeUrl.Substring(1);
                    return webServerRelativeUrl + "/" + ListItem.Url.Substring(0, ListItem.Url.LastIndexOf("/"));
                }
                else
                    return ("");

            }
        }

        public string DocType
        {
            get {
                if ((ListItem != null) && (ListItem.File != null))
                {
                    return (ListItem.File.ProgID);
                }
                else
                {
                    return ("");
                }
            }
        }

        public string CopySource
        {
            get
            {
                if ((ListItem != null) && (string.IsNullOrEmpty(ListItem.CopySource) == false))
                {
                    return (ListItem.CopySource);
                }
                return ("");
            }
        }
        /// <summary>
        /// The moderation status as its integer value in text form, or '0' when the item has no
        /// moderation information.
        /// </summary>
        public string ModerationStatus
        {
            get
            {
                if ((ListItem != null) && (ListItem.ModerationInformation != null))
                {
                    return (((int) ListItem.ModerationInformation.Status).ToString());
                }
                else
                    return ("0");
            }
        }

        /// <summary>
        /// Looks up the item's extension in the document icon mapping file and returns
        /// 'EditText|OpenControl' from the first Mapping whose Key equals the extension exactly.
        /// Either half may be empty; a mapping with only EditText 'Edit' gives 'Edit|'. When no
        /// mapping matches or the file cannot be read, the default pair is returned. Items without
        /// an extension give an empty string.
        /// </summary>
        public string DocEditCommand
        {
            get
            {
                if (ItemExtension.Length > 0)
                {
                    try
                    {
                        // The file is loaded again on every read, which means once per result row.
                        string docXmlPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + docIconXmlPFRelativePath;
                        XmlDocument docXml = new XmlDocument();
                        // With no resolver, external references in the document are not fetched
                        // while it loads.
                        docXml.XmlResolver = null;
                        docXml.Load(docXmlPath);

                        XmlNode extNode = null;
                        foreach (XmlNode mapping in docXml.DocumentElement.SelectNodes("//Mapping"))
                        {
                            if ((mapping.Attributes["Key"] != null) && (mapping.Attributes["Key"].Value == ItemExtension))
                            {
                                extNode = mapping;
                                break;
                            }
                        }
                        if (extNode != null)
                        {
                            string editCommand = "";
                            if (extNode.Attributes["EditText"] != null)
                                editCommand = extNode.Attributes["EditText"].Value;
                            editCommand += "|";
                            if (extNode.Attributes["OpenControl"] != null)
                                editCommand += extNode.Attributes["OpenControl"].Value;
                            return (editCommand);
                        }
                    }
                    catch { }
                    return ("Registered Application|SharePoint.OpenDocuments");
                }
                return ("");
            }
        }

        /// <summary>
        /// A row with a missing or unparsable WebId, ListId or ID leaves every field at its default
        /// and ListItem null, because the outer catch swallows the failure.
        /// </summary>
        public ListItemWrap(DataRow dr, SPSite site)
        {
            try
            {
                this.WebID =    new Guid(  dr["WebId"].ToString());
                this.ListID = new Guid(    dr["ListId"].ToString());
                this.ItemID = int.Parse(dr["ID"].ToString());
                // The web stays open, as ListItem's properties read it; ListWrap disposes it.
                SPWeb web = site.OpenWeb(this.WebID);
                SiteTitle = web.Title;
                WebUrl = web.Url;
                SPList list = web.Lists[this.ListID];
                try
                {
                    // Looks the ID up through Items first. If that throws, the ID is looked up
                    // among the list's folders instead and the item is typed as Folder.
                    this.ListItem = list.Items.GetItemById(this.ItemID);
                    if (ListItem == null)
                    {
                        dr.Delete();
                    }
                    if (this.ListItem.File == null)
                        this.ItemType = SharePointItemType.ListItem;
                    else
                        this.ItemType = SharePointItemType.Document;
                }catch{
                    this.ListItem = list.Folders.GetItemById(this.ItemID);
                    if (ListItem == null)
                    {
                        dr.Delete();
                    }
                    this.ItemType = SharePointItemType.Folder;
                }
            }catch{}
        }
    }

    /// <summary>
    /// The constructor assigns only ListItem, Document or Folder, and ItemIconUrl maps any other
    /// value to blank.GIF.
    /// </summary>
    public enum SharePointItemType
    {
        ListItem = 0,
        Document = 1,
        Folder = 2,
        Library = 3,
        List = 4,
        Site = 5
    }
}
