/*
 * Copies example/site to a new temporary folder, optionally rewrites its Default.aspx, runs
 * bin/Host.exe under mono on that page with a query and optional form body, and returns what the
 * host prints. Rows and Row then parse the cbq result tables written by
 * ContentByQueryWebPart.Render, matching that markup exactly. DefaultPage serves the unedited page
 * at most once and shares it across all tests that read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace SelveNo.WebParts.Tests
{
    /// <summary>
    /// Runs the example host on a copy of example/site: its Default.aspx, or a second page made from it by edit.
    /// </summary>
    public static class ExampleHost
    {
        /// <summary>
        /// List IDs that tests place in, swap in, or remove from the text of Default.aspx.
        /// </summary>
        public const string Documents = "b0000000-0000-4000-8000-000000000001", Tasks = "b0000000-0000-4000-8000-000000000002";
        public static readonly Lazy<string> DefaultPage = new Lazy<string>(() => Serve());

        public static string Serve(Func<string, string> edit = null, string query = "", string form = null)
        {
            string site = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(site, "example", "site"))) site = Path.GetDirectoryName(site);
            site = Path.Combine(site, "example", "site");
            // Each run gets its own copy of the site: ASP.NET compiles a folder's pages together.
            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(site, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator, so site/App_Data/site.xml lands at
                // copy/App_Data/site.xml.
                string target = copy + file.Substring(site.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // edit receives the unedited Default.aspx text, and its result replaces only the copy.
            if (edit != null) File.WriteAllText(Path.Combine(copy, "Default.aspx"), edit(File.ReadAllText(Path.Combine(site, "Default.aspx"))));
            try
            {
                // The query is always passed, even when empty, so the form lands in the fourth
                // argument; it is quoted only when given, so a null form leaves Host with no
                // fourth argument and a GET.
                ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}/bin/Host.exe\" \"{0}\" Default.aspx \"{1}\" {2}", copy, query, form == null ? "" : "\"" + form + "\""));
                start.UseShellExecute = false;
                start.RedirectStandardOutput = true;
                using (Process host = Process.Start(start))
                {
                    // Reading all output before waiting avoids a stall when the host fills the
                    // pipe.
                    string html = host.StandardOutput.ReadToEnd();
                    host.WaitForExit();
                    return html;
                }
            }
            finally
            {
                // Runs even when the host fails to start, so no temporary copy is left behind.
                Directory.Delete(copy, true);
            }
        }

        /// <summary>The rows of the n-th results table of the page, each a map of column name to value.</summary>
        public static List<Dictionary<string, string>> Rows(string html, int table)
        {
            // Without Singleline, each table must be on one line, as Render writes it; table
            // counts from 0 in page order.
            string markup = Regex.Matches(html, "<table class=\"cbq\">(.*?)</table>")[table].Groups[1].Value;
            string[] columns = Regex.Matches(markup, "<th>(.*?)</th>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            // The i-th cell maps to the i-th header, so a row with more cells than headers throws.
            return Regex.Matches(markup, "<tr><td>(.*?)</td></tr>").Cast<Match>()
                .Select(m => Regex.Split(m.Groups[1].Value, "</td><td>").Select((value, i) => new { value, i })
                    .ToDictionary(cell => columns[cell.i], cell => WebUtility.HtmlDecode(cell.value)))
                .ToList();
        }

        public static Dictionary<string, string> Row(List<Dictionary<string, string>> rows, string title)
        {
            // Single throws when no row, or more than one row, has that title.
            return rows.Single(row => row["Title"] == title);
        }
    }
}
