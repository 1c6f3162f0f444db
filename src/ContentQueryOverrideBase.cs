/*
 * Measures how long a content query part takes from initialization to the end of its render, and
 * writes that time after its output.
 */
using System;
using Microsoft.SharePoint.Publishing.WebControls;

namespace SelveNo.WebParts
{
    public class ContentQueryOverrideBase:ContentByQueryWebPart
    {
        private DateTime startTime;

        protected override void OnInit(EventArgs e)
        {
            startTime = DateTime.Now;
            base.OnInit(e);
        }
        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            base.Render(writer);
            // Wall-clock time, truncated to whole milliseconds, so 12.9 ms prints as 12.
            TimeSpan time = DateTime.Now.Subtract(startTime);
            writer.Write("Time to render = " + (int)time.TotalMilliseconds + " Milliseconds") ;

        }

    }
}
