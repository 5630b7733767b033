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

        /// <summary>Waits until a printed line holds text, and returns that line.</summary>
        public static string Printout(string text, int ms = 15000)
        {
            return Until(() =>
            {
                lock (Printed) return Printed.ToString().Split('\n').FirstOrDefault(l => l.Contains(text));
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

        /// <summary>What the page in view does: a JSON message posted, or an address requested.</summary>
        public void Page(string line, WebView2 view = null) => Ui.Run(() => (view ?? View).CoreWebView2.PostFromPage(line));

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
}
