using System.Data;
using Microsoft.SharePoint;
using SelveNo.WebParts.Wrappers;
using Xunit;

namespace SelveNo.WebParts.Tests
{
    public class WrapperTests
    {
        [Fact]
        public void CheckedOutDocumentGivesItsValuesAndItsListsScript()
        {
            DataTable table = new DataTable();
            table.Columns.Add("WebId");
            table.Columns.Add("ListId");
            table.Columns.Add("ID");
            // The row names the first web, the document library and item 1 by their IDs, as the
            // query would.
            DataRow row = table.Rows.Add("a0000000-0000-4000-8000-000000000001", ExampleHost.Documents, 1);

            // Outside a hosted ASP.NET application, SPSite.Current loads site.xml from the test's
            // base directory whenever AppDomainAppPath is null.
            ListItemWrap item = new ListItemWrap(row, SPContext.Current.Site);
            Assert.Equal("docx", item.ItemExtension);
            Assert.Equal(1, item.CheckedOut);
            Assert.Equal(7, item.CheckedOutUserID);
            Assert.Equal("/Shared Documents", item.FolderUrl);
            Assert.Equal("Microsoft Office Word|SharePoint.OpenDocuments", item.DocEditCommand);

            ListWrap list = new ListWrap(item);
            // The script ID must be set before ContextScriptBlock is read, since the function is
            // named after it.
            list.ScriptContextID = "ctxWP11";
            Assert.Contains("\"{" + ExampleHost.Documents + "}\"", list.ContextScriptBlock);
            Assert.Contains("function ctxWP11 ()", list.ContextScriptBlock);
        }
    }
}
