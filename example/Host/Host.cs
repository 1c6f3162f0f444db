// Does SharePoint's part for the example: hosts ASP.NET in this process, processes one page of the
// site folder and writes its HTML to stdout. Usage: Host.exe SITE-FOLDER PAGE [QUERY [FORM-DATA]]
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace SelveNo.WebParts.Example
{
    public class Host : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", Path.GetFullPath(args[0]));
            Console.Write(host.Process(args[1], args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : null));
        }

        public string Process(string page, string query, string form)
        {
            StringWriter output = new StringWriter();
            HttpRuntime.ProcessRequest(new Request(page, query, form, output));
            return output.ToString();
        }
    }

    /// <summary>A GET, or with form data a POST of that url-encoded body.</summary>
    public class Request : SimpleWorkerRequest
    {
        private readonly byte[] body;

        public Request(string page, string query, string form, TextWriter output) : base(page, query, output)
        {
            if (form != null) body = Encoding.UTF8.GetBytes(form);
        }

        public override string GetHttpVerbName() { return body == null ? "GET" : "POST"; }
        public override byte[] GetPreloadedEntityBody() { return body; }
        public override bool IsEntireEntityBodyIsPreloaded() { return body != null; }

        public override string GetKnownRequestHeader(int index)
        {
            if (body != null && index == HeaderContentType) return "application/x-www-form-urlencoded";
            if (body != null && index == HeaderContentLength) return body.Length.ToString();
            return base.GetKnownRequestHeader(index);
        }
    }
}
