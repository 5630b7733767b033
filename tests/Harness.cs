using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YueReader.Tests
{
    /// <summary>
    /// One UI thread for every window the tests open, and the standard output on which the WebView2
    /// stand-in prints what the host runs in its pages.
    /// </summary>
    static class Ui
    {
        static readonly StringBuilder Printed = new StringBuilder();
        static readonly Control Invoker = Start();

        // The UI thread must not touch a static of Ui before this returns: it would wait for Ui to be initialized.
        static Control Start()
        {
            Console.SetOut(new Catcher());
            Control invoker = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                invoker = new Control();
                invoker.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return invoker;
        }

        public static T Run<T>(Func<T> f) => (T)Invoker.Invoke(f);
        public static void Run(Action a) => Invoker.Invoke(a);
        /// <summary>Runs a on the UI thread without waiting: for what opens a modal dialog.</summary>
        public static void Post(Action a) => Invoker.BeginInvoke(a);

        /// <summary>Waits for a response printed on the standard output that holds text, and gives it from its status line on.</summary>
        public static string Printout(string text, int ms = 15000)
        {
            return Until(() =>
            {
                lock (Printed)
                {
                    string all = Printed.ToString();
                    int at = all.LastIndexOf(text);
                    return at < 0 ? null : all.Substring(all.LastIndexOf("HTTP/1.1 ", Math.Min(all.Length - 1, at + 8)));
                }
            }, ms) ?? throw new TimeoutException("not printed: " + text);
        }

        /// <summary>Polls f on the UI thread until it gives something other than null or false.</summary>
        public static T Until<T>(Func<T> f, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                var v = Run(f);
                if (!(v == null || v.Equals(false)) || DateTime.UtcNow > end) return v;
                Thread.Sleep(50);
            }
        }

        sealed class Catcher : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char value) { lock (Printed) Printed.Append(value); }
            public override void Write(string value) { lock (Printed) Printed.Append(value); }
        }
    }

    /// <summary>The reader as the program starts it: MainForm shown, its page loaded.</summary>
    sealed class Reader : IDisposable
    {
        public readonly MainForm Form;
        public readonly WebView2 View;

        public Reader()
        {
            Form = Ui.Run(() => { var f = new MainForm(new string[0]); f.Show(); return f; });
            View = Ui.Run(() => Form.Controls.OfType<WebView2>().Single());
            Ui.Until(() => View.CoreWebView2?.Source == "https://yueapp.local/index.html");
        }

        /// <summary>What the page in view does, a JSON message posted or an address requested, without
        /// waiting for it: a message may open a modal dialog.</summary>
        public void Page(string line, WebView2 view = null) => Ui.Post(() => (view ?? View).CoreWebView2.PostFromPage(line));

        /// <summary>Waits for a script run in the view that holds text.</summary>
        public string Ran(string text, WebView2 view = null)
        {
            return Ui.Until(() => (view ?? View).CoreWebView2.ScriptsExecuted.FirstOrDefault(s => s.Contains(text)))
                ?? throw new TimeoutException("not run: " + text);
        }

        /// <summary>Waits for the host's reply to rid in the view: window.__yueReply(rid, result).</summary>
        public JObject Reply(string rid, WebView2 view = null)
        {
            string s = Ran("window.__yueReply(\"" + rid + "\", ", view);
            int from = s.IndexOf(", ") + 2;
            return JObject.Parse(s.Substring(from, s.LastIndexOf(")}catch") - from));
        }

        /// <summary>Waits for an open window whose title holds title, and gives its view once that has a page.</summary>
        public static WebView2 Window(string title)
        {
            return Ui.Until(() => Application.OpenForms.OfType<Form>().Where(f => f.Text.Contains(title))
                .SelectMany(f => f.Controls.OfType<WebView2>()).FirstOrDefault(w => w.CoreWebView2 != null))
                ?? throw new TimeoutException("no window " + title);
        }

        public static string Temp()
        {
            var d = Path.Combine(Path.GetTempPath(), "yue-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public void Dispose() => Ui.Run(() => Form.Close());
    }

    /// <summary>Mono's dialogs are forms: these answer them as a user would.</summary>
    static class Dialogs
    {
        static Form Find(Func<Form, bool> which) =>
            Ui.Until(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Modal && which(f))) ?? throw new TimeoutException("no dialog");

        /// <summary>Types each text into the file name box and presses Open or Save: a folder goes there, names choose files.</summary>
        public static void File(string title, params string[] typed)
        {
            var f = Find(x => title == null ? x.GetType().Name == "DialogForm" : x.Text == title);
            foreach (var text in typed)
                Ui.Run(() =>
                {
                    f.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First().Text = text;
                    f.Controls.OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                });
        }

        /// <summary>Opens the folder tree down to path, selects it and presses OK.</summary>
        public static void Folder(string path)
        {
            var f = Find(x => x.Text == "Browse For Folder");
            Ui.Run(() =>
            {
                var tree = f.Controls.OfType<TreeView>().Single();
                var node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => (string)n.Tag == "MyComputer://");
                while ((string)node.Tag != path)
                {
                    node.Expand();
                    node = node.Nodes.Cast<TreeNode>().Where(n => path.StartsWith(((string)n.Tag).TrimEnd('/') + "/") || (string)n.Tag == path)
                        .OrderByDescending(n => ((string)n.Tag).Length).First();
                }
                tree.SelectedNode = node;
                f.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            });
        }

        /// <summary>Reads the message box with this caption, presses button and gives its text.</summary>
        public static string Message(string caption, string button = "OK")
        {
            var f = Find(x => x.GetType().Name == "MessageBoxForm" && x.Text == caption && x.Controls.OfType<Button>().Any());
            return Ui.Run(() =>
            {
                string text = (string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f);
                f.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
                return text;
            });
        }
    }

    /// <summary>A web server on 127.0.0.1 for the tests: path -> (status, headers, body).</summary>
    sealed class Site : IDisposable
    {
        readonly System.Net.HttpListener _listener = new System.Net.HttpListener();
        public readonly string Root;

        public Site(Func<string, Tuple<int, string, string>> serve)
        {
            Root = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Root);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var c = _listener.GetContext();
                        var answer = serve(c.Request.Url.AbsolutePath);
                        c.Response.StatusCode = answer.Item1;
                        foreach (var h in answer.Item2.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            c.Response.AddHeader(h.Substring(0, h.IndexOf(':')), h.Substring(h.IndexOf(':') + 1).Trim());
                        byte[] body = Encoding.UTF8.GetBytes(answer.Item3);
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }
}
