/*
 * Tests startup and the window title. The view must get exactly one document-created bridge
 * script, declaring the windows platform and the proxy address. The caption must follow the page
 * title at start and after navigating to a page written into wwwroot for the test and deleted
 * afterwards.
 */
using System.IO;
using Xunit;

namespace YueReader.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void StartShowsTheAppPageWithTheBridgeAndTakesThePageTitle()
        {
            using (var r = new Reader())
            {
                var core = r.View.CoreWebView2;
                var bridge = Assert.Single(core.ScriptsOnDocumentCreated);
                Assert.Contains("platform: 'windows'", bridge);
                Assert.EndsWith("window.__YUE_NET = { proxy: 'https://yueproxy.local/' };", bridge);
                Assert.Equal("月独", Ui.Run(() => r.Form.Text));

                string page = Path.Combine(System.AppContext.BaseDirectory, "wwwroot", "title-test.html");
                File.WriteAllText(page, "<html><head><title>另一本书</title></head></html>");
                try
                {
                    Ui.Run(() => core.Navigate("https://yueapp.local/title-test.html"));
                    Assert.Equal("另一本书", Ui.Until(() => r.Form.Text == "另一本书" ? r.Form.Text : null));
                }
                finally { File.Delete(page); }
            }
        }
    }
}
