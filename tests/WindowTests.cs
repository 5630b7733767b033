/*
 * Tests what the host does for the main page and its extra windows. This covers importing books by
 * dialog or drop into copies served from yueimport.local, path and save dialogs, and the browser
 * window's bar, history and downloads. It also covers per-window always-on-top, the mini window,
 * dark chrome and the yueproxy.local proxy. Pages talk through r.Page, Dialogs answers dialogs,
 * and controls are driven through Ui and events raised by reflection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace YueReader.Tests
{
    public class WindowTests
    {
        static string Json(string s) => JsonConvert.ToString(s);

        /// <summary>The books that onFilesPicked handed over in a script the host ran.</summary>
        static JArray Picked(string script)
        {
            // The host passes the book list as a JSON string literal holding the array. The text
            // between onFilesPicked( and the last )}catch is decoded once to a string and then
            // parsed, so a quoted "[...]" argument yields that array.
            int from = script.IndexOf("onFilesPicked(") + "onFilesPicked(".Length;
            return JArray.Parse(JsonConvert.DeserializeObject<string>(script.Substring(from, script.LastIndexOf(")}catch") - from)));
        }

        /// <summary>
        /// Calls a control's protected On… method by reflection, e.g. OnDragDrop or OnKeyDown, so
        /// an event can be raised without real input.
        /// </summary>
        static void Raise(Control c, string method, EventArgs e) =>
            c.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { e });

        [Fact]
        public void BooksArePickedOrDroppedCopiedAndServed()
        {
            using (var r = new Reader())
            {
                string dir = Reader.Temp();
                File.WriteAllText(Path.Combine(dir, "月下.txt"), "花间一壶酒");
                File.WriteAllText(Path.Combine(dir, "b b.md"), "# 独酌");
                r.Page("{\"type\":\"pickFiles\"}");
                // The dialog answer lists several names in one string, each quoted, which keeps
                // the space in b b.md from splitting it.
                Dialogs.File("导入书籍", dir, "\"月下.txt\" \"b b.md\"");
                var books = Picked(r.Ran("onFilesPicked("));
                // Names are compared after an ordinal sort, so the order the host lists them in
                // does not matter.
                Assert.Equal(new[] { "b b.md", "月下.txt" }, books.Select(b => (string)b["name"]).OrderBy(n => n, StringComparer.Ordinal));
                foreach (var b in books)
                {
                    var url = new Uri((string)b["url"]);
                    Assert.Equal("yueimport.local", url.Host);
                    string copy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YueReader", "Import",
                        url.Segments[1].TrimEnd('/'), (string)b["name"]);
                    Assert.Equal(File.ReadAllText(Path.Combine(dir, (string)b["name"])), File.ReadAllText(copy));
                }
                r.Page((string)books.First(b => (string)b["name"] == "月下.txt")["url"]);
                Assert.StartsWith("HTTP/1.1 200", Ui.Printout("花间一壶酒"));

                string dropped = Path.Combine(dir, "dropped.epub");
                File.WriteAllText(dropped, "epub");
                var data = new DataObject(DataFormats.FileDrop, new[] { dropped });
                // The drop is raised on the form as a Copy of one file, and the page must receive
                // that file alone.
                Ui.Post(() => Raise(r.Form, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
                Assert.Equal("dropped.epub", (string)Picked(r.Ran("dropped.epub")).Single()["name"]);
            }
        }

        [Fact]
        public void PathsArePickedInTheirDialogs()
        {
            using (var r = new Reader())
            {
                string dir = Reader.Temp(), exe = Path.Combine(dir, "piper"), zip = Path.Combine(dir, "voices.zip");
                File.WriteAllText(exe, "");
                File.WriteAllText(zip, "");
                // Each kind opens its own titled dialog, a folder picker for dir, and the chosen
                // path comes back to the page tagged with the same kind.
                r.Page("{\"type\":\"pickPath\",\"kind\":\"exe\"}");
                Dialogs.File("选择 piper 可执行文件", exe);
                r.Ran("onPathPicked(\"exe\", " + Json(exe) + ")");
                r.Page("{\"type\":\"pickPath\",\"kind\":\"zip\"}");
                Dialogs.File("选择语音包 zip", zip);
                r.Ran("onPathPicked(\"zip\", " + Json(zip) + ")");
                r.Page("{\"type\":\"pickPath\",\"kind\":\"dir\"}");
                Dialogs.Folder(dir);
                r.Ran("onPathPicked(\"dir\", " + Json(dir) + ")");
            }
        }

        [Fact]
        public void SaveWritesTheBytesOrWarns()
        {
            using (var r = new Reader())
            {
                string saved = Path.Combine(Reader.Temp(), "书.txt");
                r.Page("{\"type\":\"saveFile\",\"name\":\"书.txt\",\"base64\":" + Json(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("你好"))) + "}");
                Dialogs.File(null, saved);
                Assert.Equal("你好", Ui.Until(() => File.Exists(saved) ? File.ReadAllText(saved) : null));

                // !! is not valid base64, so this save must end in a failure message.
                r.Page("{\"type\":\"saveFile\",\"name\":\"坏.txt\",\"base64\":\"!!\"}");
                Dialogs.File(null, Path.Combine(Reader.Temp(), "坏.txt"));
                Assert.StartsWith("保存失败：", Dialogs.Message("月独"));
            }
        }

        [Fact]
        public void BrowserNavigatesFromItsBarAndHandsDownloadsToThePage()
        {
            // The site answers each path with a (status, header, body) triple: /book.txt as a
            // download attachment, anything else as a page titled with its path.
            using (var site = new Site(path => path == "/book.txt"
                ? Tuple.Create(200, "Content-Disposition: attachment; filename=\"book.txt\"", "下载的书")
                : Tuple.Create(200, "Content-Type: text/html", "<html><title>页" + path + "</title></html>")))
            using (var r = new Reader())
            {
                string bare = "127.0.0.1:" + Site.FreePort() + "/x";
                r.Page("{\"type\":\"browserOpen\",\"url\":" + Json(site.Root + "a") + "}");
                var web = Reader.Window("月独 · 浏览器");
                var form = Ui.Run(() => web.FindForm());
                var box = Ui.Run(() => form.Controls[0].Controls.OfType<TextBox>().Single());
                Func<string, Button> button = text => Ui.Run(() => form.Controls[0].Controls.OfType<Button>().Single(b => b.Text == text));
                // Waits until both the bar and the view's source show url. Otherwise it returns
                // both values, so the failing assert shows where each one stands.
                Func<string, string> shows = url => Ui.Until(() => box.Text == url && web.CoreWebView2.Source == url) ? url : box.Text + " | " + web.CoreWebView2.Source;
                Assert.Equal(site.Root + "a", shows(site.Root + "a"));

                Ui.Run(() => { box.Text = bare; Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Enter)); });
                Assert.Equal("https://" + bare, shows("https://" + bare));
                Ui.Run(() => { box.Text = site.Root + "b"; button("前往").PerformClick(); });
                Assert.Equal(site.Root + "b", shows(site.Root + "b"));
                Assert.Equal("页/b", web.CoreWebView2.DocumentTitle);
                Ui.Run(() => button("‹").PerformClick());
                Assert.Equal("https://" + bare, shows("https://" + bare));
                Ui.Run(() => button("›").PerformClick());
                Assert.Equal(site.Root + "b", shows(site.Root + "b"));
                Ui.Run(() => button("↻").PerformClick());
                Ui.Run(() => button("✕").PerformClick());
                Assert.Equal(site.Root + "b", shows(site.Root + "b"));
                Ui.Run(() => button("⌂").PerformClick());
                Assert.Equal("about:blank", shows("about:blank"));

                // The download is saved under Downloads/月独 in the user profile. Deleting the file
                // first keeps a leftover copy from passing the test.
                string dest = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "月独", "book.txt");
                File.Delete(dest);
                Ui.Run(() => { box.Text = site.Root + "book.txt"; button("前往").PerformClick(); });
                string b64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("下载的书"));
                // The page gets the file name, an empty second argument and the base64 body, and
                // the browser then returns to about:blank.
                r.Ran("onBrowserDownload(\"book.txt\", \"\", \"" + b64 + "\")");
                Assert.Equal("下载的书", File.ReadAllText(dest));
                Assert.Equal("about:blank", shows("about:blank"));
            }
        }

        [Fact]
        public void AlwaysOnTopIsForTheWindowWhosePageAsked()
        {
            using (var r = new Reader())
            {
                r.Page("{\"type\":\"alwaysOnTop\",\"on\":true}");
                Assert.True(Ui.Until(() => r.Form.TopMost));
                r.Page("{\"type\":\"miniWindow\",\"on\":true,\"book\":\"b1\"}");
                var mini = Reader.Window("小窗");
                r.Page("{\"type\":\"alwaysOnTop\",\"on\":true}", mini);
                Assert.True(Ui.Until(() => mini.FindForm().TopMost));
                // Turning it off from the main page must leave the mini window on top, because
                // each page sets only its own window.
                r.Page("{\"type\":\"alwaysOnTop\",\"on\":false}");
                Assert.True(Ui.Until(() => !r.Form.TopMost));
                Assert.True(Ui.Run(() => mini.FindForm().TopMost));
            }
        }

        [Fact]
        public void MiniWindowFollowsTheBookAndClosesFromItsPage()
        {
            using (var r = new Reader())
            {
                r.Page("{\"type\":\"miniWindow\",\"on\":true,\"top\":false,\"book\":\"书 1\"}");
                var mini = Reader.Window("小窗");
                var form = Ui.Run(() => mini.FindForm());
                // The book id goes into the query URL-encoded: 书 1 becomes %E4%B9%A6%201, the
                // UTF-8 bytes of 书 followed by %20 for the space.
                Assert.True(Ui.Until(() => mini.CoreWebView2.Source == "https://yueapp.local/index.html?mini=1&book=%E4%B9%A6%201"));
                Assert.Equal("月独 · 小窗", Ui.Run(() => form.Text));
                r.Page("{\"type\":\"miniWindow\",\"on\":true,\"top\":true,\"book\":\"b2\"}");
                Assert.True(Ui.Until(() => mini.CoreWebView2.Source == "https://yueapp.local/index.html?mini=1&book=b2" && form.TopMost));
                // A second open with a new book reuses the same mini window and can switch it on
                // top.
                Assert.Same(mini, Reader.Window("小窗"));
                r.Page("{\"type\":\"miniWindow\",\"on\":true,\"top\":false}", mini);
                Assert.True(Ui.Until(() => !form.TopMost));

                // Closing from the mini page must notify the main page through onMiniClosed, ask
                // the mini page to stop speaking, and dispose the form.
                r.Page("{\"type\":\"miniWindow\",\"on\":false}", mini);
                r.Ran("window.YueNative.onMiniClosed()");
                Assert.Contains(mini.CoreWebView2.ScriptsExecuted, s => s.Contains("YueReader.stopSpeaking()"));
                Assert.True(Ui.Run(() => form.IsDisposed));
            }
        }

        [Fact]
        public void DarkChromeColoursTheWindow()
        {
            using (var r = new Reader())
            {
                r.Page("{\"type\":\"chrome\",\"dark\":true}");
                // Colours are compared with ToArgb because Color equality also compares names, so
                // Color.White would not equal an unnamed white.
                Assert.True(Ui.Until(() => r.Form.BackColor.ToArgb() == Color.FromArgb(24, 24, 26).ToArgb()));
                r.Page("{\"type\":\"chrome\",\"dark\":false}");
                Assert.True(Ui.Until(() => r.Form.BackColor.ToArgb() == Color.White.ToArgb()));
            }
        }

        [Fact]
        public void ProxyAnswersForTheHostOrWith502()
        {
            bool asked = false;
            // Each request marks asked and then sleeps 2 s, so the test knows the request reached
            // the site while it is still unanswered.
            using (var site = new Site(path => { asked = true; System.Threading.Thread.Sleep(2000); return Tuple.Create(201, "X-Book: 7", "代理的正文" + path); }))
            using (var r = new Reader())
            {
                r.Page("https://yueproxy.local/?url=" + Uri.EscapeDataString(site.Root + "p?q=1"));
                // The window answers while the slow site hasn't.
                Assert.True(System.Threading.SpinWait.SpinUntil(() => asked, 15000));
                var clock = System.Diagnostics.Stopwatch.StartNew();
                // The empty call is timed against the site's 2 s sleep: finishing under 1 s means
                // the proxied request is not waited on there.
                Ui.Run(() => { });
                Assert.True(clock.ElapsedMilliseconds < 1000, clock.ElapsedMilliseconds + " ms");
                string answer = Ui.Printout("代理的正文/p");
                Assert.StartsWith("HTTP/1.1 201", answer);
                // The answer keeps the site's status and header and adds a CORS header allowing
                // any origin.
                Assert.Contains("Access-Control-Allow-Origin: *", answer);
                Assert.Contains("X-Book: 7", answer);

                // A free port has no listener, so the proxy must answer 502.
                r.Page("https://yueproxy.local/?url=" + Uri.EscapeDataString("http://127.0.0.1:" + Site.FreePort() + "/"));
                Assert.StartsWith("HTTP/1.1 502", Ui.Printout("HTTP/1.1 502"));
            }
        }
    }
}
