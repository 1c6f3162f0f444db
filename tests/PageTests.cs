/*
 * Serves the example page, unedited or changed by plain string replacement, and checks the HTML it
 * returns: the three result tables, the per-list context scripts, the toolbar, error messages, the
 * tool part's form and the render time. Tables are read by position: 0 for WP1, 1 for WP2 and 2
 * for the base part. Pages whose edits are shared across tests are held in Lazy fields so that
 * each is served once.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static SelveNo.WebParts.Tests.ExampleHost;

namespace SelveNo.WebParts.Tests
{
    public class StartTests
    {
        [Fact]
        public void DefaultPageShowsTheThreeParts()
        {
            string html = DefaultPage.Value;
            Assert.Contains("<td>ctxWP11</td>", html);
            Assert.Contains("<td>ctxWP21</td>", html);
            // The last table has only the stub query's four columns, with nothing added.
            Assert.Equal(new[] { "WebId", "ListId", "ID", "Title" }, Rows(html, 2)[0].Keys);
            Assert.EndsWith("</html>", html.Trim());
        }
    }

    public class ConentQueryWithContextMenusTests
    {
        /// <summary>WP1 over every list of the site.</summary>
        private static readonly Lazy<string> AllLists = new Lazy<string>(() =>
            Serve(page => page.Replace("ListGuid=\"" + Documents + "\" WebUrl=\"/\"", "")));

        [Fact]
        public void RowsCarryTheCustomColumns()
        {
            var rows = Rows(AllLists.Value, 0);
            // Items and folders alike carry all 22 columns.
            Assert.All(rows, row => Assert.Equal(22, row.Count));
            var docx = Row(rows, "Plan.docx");
            Assert.Equal(new[] { "docx", "1", "7", "icdocx.gif", "Word.Document", "Word.Document", "Microsoft Office Word|SharePoint.OpenDocuments", "1" },
                new[] { "ItemExtension", "ItemCheckedOut", "ItemCheckedOutUserID", "ItemIconUrl", "ItemApplicationName", "ItemOpenMethod", "DocEditCommand", "ItemIndex" }.Select(c => docx[c]));
            Assert.Equal("/Shared Documents/Reports", Row(rows, "Budget.xlsx")["DocumentFolder"]);
            Assert.Equal("3", Row(rows, "Budget.xlsx")["ItemIndex"]);
            Assert.Equal("FOLDER16.GIF", Row(rows, "Reports")["ItemIconUrl"]);
            Assert.Equal("Registered Application|SharePoint.OpenDocuments", Row(rows, "Minutes.odt")["DocEditCommand"]);
            var task = Row(rows, "Write the plan");
            // A task list item has no checkout user or edit command; ModerationStatus 2 is Pending
            // in the stub's enum.
            Assert.Equal(new[] { "", "", "2" }, new[] { task["ItemCheckedOutUserID"], task["DocEditCommand"], task["ModerationStatus"] });
        }

        [Fact]
        public void EachListGetsOneContextScriptNamedAsItsRows()
        {
            string html = AllLists.Value;
            var rows = Rows(html, 0);
            // Script IDs are ctxWP1 plus the list's position, so rows of the second list get
            // ctxWP12.
            Assert.Equal("ctxWP11", Row(rows, "Reports")["ContextScriptID"]);
            Assert.Equal("ctxWP12", Row(rows, "Review the budget")["ContextScriptID"]);
            // Scripts are taken only after the first table, so script text inside cells is not
            // counted.
            string[] scripts = Regex.Matches(html.Substring(html.IndexOf("</table>")), "<script.*?</script>", RegexOptions.Singleline).Cast<Match>().Select(m => m.Value).ToArray();
            Assert.Contains("function ctxWP11 ()", scripts[0]);
            Assert.Contains("{" + Documents + "}", scripts[0]);
            Assert.Contains("\"http://localhost/Shared Documents/Forms/EditForm.aspx\"", scripts[0]);
            Assert.Contains("SendToLocationName = \"Records Center\"", scripts[0]);
            Assert.Contains("function ctxWP12 ()", scripts[1]);
            Assert.Contains("\"http://localhost/projects/Lists/Tasks/DispForm.aspx\"", scripts[1]);
            // Exactly two scripts for WP1: one per list, not one per row.
            Assert.Equal(2, scripts.Count(s => s.Contains("ctxWP1")));
        }

        [Fact]
        public void ToolbarShowsForTheCurrentWebAndForAnotherWeb()
        {
            Assert.Contains("<div class=\"ms-menutoolbar\">Shared Documents | http://localhost</div>", DefaultPage.Value);
            string crossSite = Serve(page => page.Replace("WebUrl=\"/\"", "WebUrl=\"/projects\"").Replace(Documents, Tasks));
            Assert.Contains("<div class=\"ms-menutoolbar\">Tasks | http://localhost/projects</div>", crossSite);
        }

        [Fact]
        public void ErrorsShowOnlyWhenShowErrorsIsOn()
        {
            // Keeping WebUrl "/" but naming Tasks points the toolbar at a list the root web does
            // not hold, so creating the toolbar fails.
            Func<string, string> noList = page => page.Replace(Documents, Tasks);
            Assert.DoesNotContain("Error creating", Serve(noList));
            string shown = Serve(page => noList(page).Replace("ShowErrors=\"false\"", "ShowErrors=\"true\""));
            Assert.Matches("</table>\\s*<p><br />Error creating the toolbar : ", shown);
            // Only the toolbar fails; the query still runs and WP2's rows still render.
            Assert.DoesNotContain("encountered", shown);
            Assert.Contains("<td>ctxWP21</td>", shown);

            // An unparsable list ID makes the toolbar and CreateChildControls both fail, and both
            // messages appear in that order.
            string notGuid = Serve(page => page.Replace(Documents, "not-a-guid").Replace("ShowErrors=\"false\"", "ShowErrors=\"true\""));
            Assert.Matches("(?s)<p><br />Error creating the toolbar : .*<br />CreateChildControls encountered an error : ", notGuid);
        }
    }

    public class ToolPartTests
    {
        [Fact]
        public void EditModeShowsTheEnhancedSettings()
        {
            // The edit query puts WP1 into edit mode, which renders its tool part.
            string html = Serve(query: "edit=WP1");
            Assert.Contains("<h3>Enhanced Settings</h3>", html);
            // The names ctl00$ctl02 to ctl00$ctl05 follow the order of the tool part's child
            // controls, and the posted form below depends on them.
            Assert.Contains("<input type=\"text\" value=\"Title\" name=\"ctl00$ctl02\" />", html);
            Assert.Contains("<input type=\"text\" value=\"FileRef,Text;\" name=\"ctl00$ctl03\" />", html);
            Assert.Contains("<input id=\"ctl00_ctl04\" type=\"checkbox\" name=\"ctl00$ctl04\" checked=\"checked\" />", html);
            Assert.Contains("<input id=\"ctl00_ctl05\" type=\"checkbox\" name=\"ctl00$ctl05\" />", html);
            Assert.Contains("href=\"http://www.dev-blog.example\"", html);
        }

        [Fact]
        public void OkAppliesTheNewSettings()
        {
            // %24 encodes "$" and %2C the comma; posting "on" checks both boxes, and OK submits
            // the form.
            string html = Serve(page => page.Replace(Documents, Tasks), "edit=WP1",
                "__VIEWSTATE=&ctl00%24ctl02=Comments&ctl00%24ctl03=FileRef%2CComments&ctl00%24ctl04=on&ctl00%24ctl05=on&OK=OK");
            // With Tasks swapped in, the toolbar still fails, yet the posted values are applied
            // and shown.
            Assert.Contains("<p><br />Error creating the toolbar : ", html);
            Assert.Contains("value=\"Comments\" name=\"ctl00$ctl02\"", html);
            Assert.Contains("value=\"FileRef,Comments\" name=\"ctl00$ctl03\"", html);
        }
    }

    public class ContentQueryOverrideTests
    {
        [Fact]
        public void RowsCarryItemColumnsThenScriptsAndRenderTime()
        {
            var rows = Rows(DefaultPage.Value, 1);
            // ItemIndex numbers WP2's rows 1 to 6 in order.
            Assert.Equal(Enumerable.Range(1, 6).Select(i => i.ToString()), rows.Select(row => row["ItemIndex"]));
            var docx = Row(rows, "Plan.docx");
            Assert.Equal(new[] { "http://localhost", "icdocx.gif", "docx", "Word.Document", "Word.Document", "1", "7", "Document", "0x0101", "ctxWP21" },
                new[] { "SiteUrl", "ItemIconUrl", "ItemExtension", "ItemApplicationName", "ItemOpenMethod", "ItemCheckedOut", "ItemCheckedOutUserID", "ItemContentType", "ItemContentTypeID", "ContextScriptID" }.Select(c => docx[c]));
            // WP2 adds 11 columns to the base four, giving 15, against 22 for WP1.
            Assert.Equal(15, docx.Count);
            Assert.Equal("ctxWP22", Row(rows, "Write the plan")["ContextScriptID"]);
            Assert.Matches("(?s)</table>\\s*<ol>\\s*<script.*function ctxWP21 .*function ctxWP22 .*</script>\\s*</ol>\\s*Time to render = \\d+ Milliseconds", DefaultPage.Value);
        }

        [Fact]
        public void FailedProcessingShowsTheMessageInPlaceOfResults()
        {
            string html = Serve(page => page.Replace("ID=\"WP2\"", "ID=\"WP2\" ListGuid=\"not-a-guid\""));
            string message = null;
            // The expected text comes from the runtime's own Guid parse, so the test does not
            // depend on its wording.
            try { new Guid("not-a-guid"); } catch (FormatException e) { message = e.Message; }
            Assert.Matches("<span>" + Regex.Escape(message) + "</span><ol>\\s*</ol>\\s*Time to render = \\d+ Milliseconds", html);
            Assert.DoesNotContain("ctxWP2", html);
            // The failed WP2 writes no results table, which leaves WP1's and the base part's.
            Assert.Equal(2, Regex.Matches(html, "<table class=\"cbq\">").Count);
        }

        [Fact]
        public void BasePartShowsResultsThenRenderTime()
        {
            // The base part's six rows are the same six items that WP2 numbers.
            Assert.Equal(6, Rows(DefaultPage.Value, 2).Count);
            Assert.Matches("<th>Title</th></tr>(<tr>.*?</tr>){6}</table>\\s*Time to render = \\d+ Milliseconds\\s*</form>", DefaultPage.Value);
        }
    }
}
