// Stand-in for SharePoint Server 2007's object model, not SharePoint: one site read from
// App_Data/site.xml, with only the members that SelveNo.WebParts calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// This stub's enums hold only the members shown; SharePoint's SPBaseType, SPListTemplateType
    /// and PAGETYPE have many more values, and Parse throws ArgumentException for a name they lack.
    /// </summary>
    public enum PAGETYPE { PAGE_DISPLAYFORM = 4, PAGE_EDITFORM = 6 }
    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1 }
    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }
    public enum SPModerationStatusType { Approved = 0, Denied = 1, Pending = 2, Draft = 3, Scheduled = 4 }

    public class SPSite
    {
        private static SPSite current;
        internal readonly List<SPWeb> AllWebs;
        public readonly string Url;

        /// <summary>The site of App_Data/site.xml under the application's folder, read once.</summary>
        internal static SPSite Current
        {
            get
            {
                if (current == null)
                {
                    string root = HttpRuntime.AppDomainAppPath ?? AppDomain.CurrentDomain.BaseDirectory;
                    current = new SPSite(XElement.Load(Path.Combine(root, "App_Data", "site.xml")));
                }
                return current;
            }
        }

        private SPSite(XElement site)
        {
            Url = (string)site.Attribute("Url");
            AllWebs = site.Elements("Web").Select(web => new SPWeb(this, web)).ToList();
        }

        /// <summary>Each call opens a web object of its own, which its caller disposes.</summary>
        public SPWeb OpenWeb(Guid id) { return new SPWeb(this, AllWebs.First(web => web.ID == id).element); }
        public SPWeb OpenWeb(string serverRelativeUrl) { return new SPWeb(this, AllWebs.First(web => web.ServerRelativeUrl == serverRelativeUrl).element); }
        public string MakeFullUrl(string serverRelativeUrl) { return new Uri(new Uri(Url), serverRelativeUrl).AbsoluteUri; }
    }

    /// <summary>A web object; once disposed, reading it throws.</summary>
    public class SPWeb : IDisposable
    {
        private readonly SPSite site;
        internal readonly XElement element;
        private readonly Dictionary<Guid, SPList> lists;
        private bool disposed;

        internal SPWeb(SPSite site, XElement web)
        {
            this.site = site;
            element = web;
            lists = web.Elements("List").Select(list => new SPList(this, list)).ToDictionary(list => list.ID);
        }

        public Guid ID { get { return Open((Guid)element.Attribute("ID")); } }
        public string Title { get { return Open((string)element.Attribute("Title")); } }
        public string ServerRelativeUrl { get { return Open((string)element.Attribute("Url")); } }
        public string Url { get { return site.Url + ServerRelativeUrl.TrimEnd('/'); } }
        /// <summary>
        /// Lists is a dictionary keyed by list ID here, so indexing with an ID the web lacks throws
        /// KeyNotFoundException; SharePoint's SPWeb.Lists is an SPListCollection.
        /// </summary>
        public Dictionary<Guid, SPList> Lists { get { return Open(lists); } }

        private T Open<T>(T value)
        {
            if (disposed) throw new InvalidOperationException("The web object has been disposed.");
            return value;
        }

        public void Dispose() { disposed = true; }
    }

    public class SPList
    {
        public readonly Guid ID;
        public readonly string Title, SendToLocationName;
        public readonly SPBaseType BaseType;
        public readonly SPListTemplateType BaseTemplate;
        public readonly SPFolder RootFolder;
        public readonly SPView DefaultView;
        public readonly Dictionary<PAGETYPE, SPForm> Forms;
        public readonly SPWeb ParentWeb;
        public readonly SPListItemCollection Items = new SPListItemCollection(), Folders = new SPListItemCollection();
        internal readonly bool EnableModeration;

        internal SPList(SPWeb web, XElement list)
        {
            ParentWeb = web;
            ID = (Guid)list.Attribute("ID");
            Title = (string)list.Attribute("Title");
            SendToLocationName = (string)list.Attribute("SendToLocationName") ?? "";
            BaseType = Parse<SPBaseType>(list, "BaseType");
            // The stand-in's lists are of the base templates: 100 for a list, 101 for a library.
            BaseTemplate = (SPListTemplateType)(100 + BaseType);
            RootFolder = new SPFolder { Url = (string)list.Attribute("Url") };
            DefaultView = new SPView { ID = (Guid)list.Attribute("DefaultView") };
            // Libraries keep their forms in a Forms folder, lists beside their items.
            string forms = RootFolder.Url + (BaseType == SPBaseType.DocumentLibrary ? "/Forms/" : "/");
            Forms = new Dictionary<PAGETYPE, SPForm> {
                { PAGETYPE.PAGE_DISPLAYFORM, new SPForm { Url = forms + "DispForm.aspx" } },
                { PAGETYPE.PAGE_EDITFORM, new SPForm { Url = forms + "EditForm.aspx" } } };
            EnableModeration = (bool?)list.Attribute("EnableModeration") ?? false;
            foreach (XElement item in list.Elements("Item")) Items.Add(new SPListItem(this, item));
            foreach (XElement folder in list.Elements("Folder")) Folders.Add(new SPListItem(this, folder));
        }

        internal static T Parse<T>(XElement element, string name)
        {
            return (T)Enum.Parse(typeof(T), (string)element.Attribute(name) ?? "0");
        }
    }

    public class SPFolder { public string Url; }
    public class SPView { public Guid ID; }
    public class SPForm { public string Url; }
    public class SPUser { public int ID; }
    public class SPContentType { public string Name, Id; }
    public class SPModerationInformation { public SPModerationStatusType Status; }

    public class SPListItemCollection : List<SPListItem>
    {
        public SPListItem GetItemById(int id)
        {
            SPListItem item = Find(i => i.ID == id);
            if (item == null) throw new ArgumentException("Item does not exist.", "id");
            return item;
        }
    }

    public class SPListItem
    {
        public readonly int ID;
        public readonly string Title, Url, CopySource;
        public readonly SPList ParentList;
        public readonly SPFile File;
        public readonly SPContentType ContentType;
        public readonly SPModerationInformation ModerationInformation;
        public SPWeb Web { get { return ParentList.ParentWeb; } }

        internal SPListItem(SPList list, XElement item)
        {
            ParentList = list;
            ID = (int)item.Attribute("ID");
            Url = (string)item.Attribute("Url");
            string name = Url.Substring(Url.LastIndexOf('/') + 1);
            Title = (string)item.Attribute("Title") ?? name;
            CopySource = (string)item.Attribute("CopySource");
            ContentType = new SPContentType { Name = (string)item.Attribute("ContentType"), Id = (string)item.Attribute("ContentTypeId") };
            if (list.EnableModeration)
                ModerationInformation = new SPModerationInformation { Status = SPList.Parse<SPModerationStatusType>(item, "ModerationStatus") };
            XElement file = item.Element("File");
            if (file != null)
            {
                File = new SPFile {
                    Name = name,
                    IconUrl = (string)file.Attribute("IconUrl"),
                    ProgID = (string)file.Attribute("ProgID"),
                    CheckOutStatus = SPList.Parse<SPFile.SPCheckOutStatus>(file, "CheckOutStatus") };
                if (file.Attribute("CheckedOutBy") != null)
                    File.CheckedOutBy = new SPUser { ID = (int)file.Attribute("CheckedOutBy") };
            }
        }
    }

    public class SPFile
    {
        public enum SPCheckOutStatus { None = 0, ShortTerm = 1, LongTerm = 2 }
        public string Name, IconUrl, ProgID;
        public SPCheckOutStatus CheckOutStatus;
        public SPUser CheckedOutBy;
    }

    public class SPContext
    {
        public SPSite Site;
        public SPWeb Web;
        public SPList List;

        /// <summary>The site's root web: the stand-in serves one site.</summary>
        public static SPContext Current
        {
            // Always a new context on the first Web element of site.xml, whatever page is
            // requested, and with List left null; SharePoint gives the web and list of the
            // request's URL.
            get { return new SPContext { Site = SPSite.Current, Web = SPSite.Current.AllWebs[0] }; }
        }

        public static SPContext GetContext(HttpContext context, Guid viewId, Guid listId, SPWeb web)
        {
            // The stub ignores context and viewId and only looks listId up in web.Lists, so a list
            // that web lacks throws KeyNotFoundException here.
            return new SPContext { Site = SPSite.Current, Web = web, List = web.Lists[listId] };
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPEncode
    {
        public static string UrlEncode(string url) { return Uri.EscapeDataString(url); }
    }
}
