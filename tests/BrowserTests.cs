/*
 * Drives the browser control hosted in a shown form through two navigations, history moves, a
 * reload and zoom changes. Handlers on the three navigation events each append one letter to a
 * string, so a single assertion checks both the order and the number of events raised.
 */
using System.Windows.Forms;
using Xunit;
using WebBrowser = Valnerel.Controls.Browser.WebBrowser;

namespace Valnerel.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void WebTabNavigatesGoesBackReloadsAndKeepsItsZoom()
        {
            // As the form's addTabWeb, Navigate, menu and closeTabWab drive webBrowser1.
            var form = new Form();
            var wb = new WebBrowser();
            form.Controls.Add(wb);
            form.Show();
            wb.EnableContextMenu = false;
            wb.Dock = DockStyle.Fill;
            // Zoom is set before anything loads; the later check on zoomLevel shows that a changed
            // zoom survives going back and reloading.
            wb.Zoom(2);
            var seen = "";
            wb.Navigating += (s, e) => seen += "i";
            wb.Navigated += (s, e) => seen += "n";
            wb.DocumentCompleted += (s, e) => seen += "c";

            wb.Navigate("http://127.0.0.1/home");
            wb.Navigate("http://127.0.0.1/inbox");
            Assert.Equal("http://127.0.0.1/inbox", wb.Url);
            wb.Zoom(3);
            wb.GoBack();
            Assert.Equal("http://127.0.0.1/home", wb.Url);
            // Already at the first history entry, a second GoBack leaves the Url alone and raises
            // no events: the string holds only three "inc" groups, for two navigations and one
            // real GoBack.
            wb.GoBack();
            Assert.Equal("http://127.0.0.1/home", wb.Url);
            Assert.Equal("incincinc", seen);
            wb.Refresh();
            Assert.Equal("http://127.0.0.1/home", wb.Url);
            // Refresh raises all three events once more, so 9 letters become 12.
            Assert.Equal(12, seen.Length);
            Assert.Equal(3, wb.zoomLevel);

            wb.Stop();
            wb.Dispose();
            form.Dispose();
        }
    }
}
