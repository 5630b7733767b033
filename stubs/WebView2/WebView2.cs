// Stand-in for the Microsoft.Web.WebView2 package (Windows only), built in its place elsewhere (see
// README). It holds only the members that MainForm calls. No renderer runs: a view keeps its address,
// history and title, reads mapped virtual hosts from their folders, fetches other http(s) addresses
// (an attachment becomes a download), prints the scripts run in the page on standard output, and takes
// what the page does from standard input, one line at a time (see CoreWebView2.PostFromPage).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment argument is ignored and the view is ready at once, while the real
        /// control starts its browser with that environment and completes the task only when
        /// initialization finishes.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, CoreWebView2 == null ? "" : CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source,
                Font, ClientRectangle, Color.Gray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing)
        {
            CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    using Microsoft.Web.WebView2.WinForms;

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The browser arguments are dropped here, while the real options pass them to the browser
        /// process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Only the user data folder is used here, while the real method also uses the executable
        /// folder and options to find and start the runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    /// <summary>
    /// These flags are only stored and nothing in this stub reads them, while the real settings
    /// change how the page behaves.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2HttpRequestHeaders : List<KeyValuePair<string, string>> { }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new CoreWebView2HttpRequestHeaders();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
        internal Action Respond;
        internal bool Deferred;
        /// <summary>The response is taken when the deferral completes instead of when the handler returns.</summary>
        public CoreWebView2Deferral GetDeferral() { Deferred = true; return new CoreWebView2Deferral(Respond); }
    }

    public class CoreWebView2Deferral
    {
        readonly Action _complete;
        internal CoreWebView2Deferral(Action complete) { _complete = complete; }
        public void Complete() => _complete();
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; _message = message; }
        public string Source { get; }
        /// <summary>
        /// Gives back the posted line as it is, even though that line is JSON object text, while
        /// the real method throws ArgumentException when the page posted anything other than a
        /// string.
        /// </summary>
        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2DownloadOperation
    {
        public CoreWebView2DownloadState State { get; private set; }
        public event EventHandler<object> StateChanged;
        internal void SetState(CoreWebView2DownloadState state) { State = state; StateChanged?.Invoke(this, null); }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath { get; set; }
        public bool Handled { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; } = new CoreWebView2DownloadOperation();
    }

    public class CoreWebView2
    {
        const string AppPages = "https://yueapp.local/";
        static readonly List<CoreWebView2> Open = new List<CoreWebView2>();
        static readonly HttpClient Http = new HttpClient();
        static Thread _stdin;

        readonly WebView2 _host;
        readonly Dictionary<string, string> _folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<string> _filters = new List<string>();
        readonly List<string> _scripts = new List<string>();
        readonly List<string> _executed = new List<string>();
        readonly List<string> _history = new List<string>();
        int _index = -1, _loads;

        internal CoreWebView2(WebView2 host)
        {
            _host = host;
            lock (Open)
            {
                Open.Add(this);
                if (_stdin == null) { _stdin = new Thread(ReadStandardInput) { IsBackground = true }; _stdin.Start(); }
            }
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public IReadOnlyList<string> ScriptsOnDocumentCreated => _scripts;
        public IReadOnlyList<string> ScriptsExecuted { get { lock (_executed) return _executed.ToList(); } }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        /// <summary>
        /// Never raised by this stub, while the real view raises it when the page asks to open a
        /// new window.
        /// </summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        internal void Close() { lock (Open) Open.Remove(this); }

        /// <summary>
        /// The access kind is ignored, while the real mapping uses it to allow or deny other sites
        /// access to the folder.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => _folders[hostName] = folderPath;
        /// <summary>
        /// The context is ignored, and a filter is matched only against lines given to
        /// PostFromPage, while the real filter applies to every request the page makes.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) => _filters.Add(uri);

        /// <summary>
        /// The script is stored but never run, since no page runs here, while the real view runs it
        /// in each new document before the page's own scripts.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scripts.Add(javaScript);
            return Task.FromResult(_scripts.Count.ToString());
        }

        /// <summary>
        /// The task always gives the text null, while the real method gives the script's result as
        /// JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            lock (_executed) _executed.Add(javaScript);
            Console.Out.WriteLine(javaScript.Replace("\r", " ").Replace("\n", " "));
            Console.Out.Flush();
            return Task.FromResult("null");
        }

        public void Navigate(string uri) => Load(uri, true);
        public void GoBack() { if (_index > 0) Load(_history[--_index]); }
        public void GoForward() { if (_index < _history.Count - 1) Load(_history[++_index]); }
        public void Reload() { if (_index >= 0) Load(_history[_index]); }
        /// <summary>
        /// Does nothing here, unlike the real method, which stops a navigation in progress.
        /// </summary>
        public void Stop() { }

        /// <summary>Loads uri; a new navigation (push) joins the history unless it turns out a download.</summary>
        async void Load(string uri, bool push = false)
        {
            int load = ++_loads;
            string html = "";
            bool ok = true, download = false;
            try
            {
                var u = new Uri(uri);
                string mapped = MappedFile(u);
                if (mapped != null)
                    html = File.ReadAllText(mapped);
                else if (u.Scheme == "http" || u.Scheme == "https")
                {
                    using (var resp = await Http.GetAsync(uri))
                    {
                        var cd = resp.Content.Headers.ContentDisposition;
                        if (cd != null && cd.DispositionType.Equals("attachment", StringComparison.OrdinalIgnoreCase))
                        {
                            await Download(u, cd.FileNameStar ?? cd.FileName, await resp.Content.ReadAsByteArrayAsync());
                            download = true;
                        }
                        else
                        {
                            ok = resp.IsSuccessStatusCode;
                            html = await resp.Content.ReadAsStringAsync();
                        }
                    }
                }
            }
            catch { ok = false; }
            if (load != _loads) return;
            if (download)
            {
                // A download leaves the page shown as it was.
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = false });
                return;
            }
            if (push)
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add(uri);
                _index = _history.Count - 1;
            }
            Source = uri;
            var m = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string title = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
            if (title != DocumentTitle) { DocumentTitle = title; DocumentTitleChanged?.Invoke(this, null); }
            _host.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = ok });
        }

        /// <summary>The file that a mapped virtual host serves for u, or null where u's host isn't mapped.</summary>
        string MappedFile(Uri u) =>
            _folders.TryGetValue(u.Host, out string folder) ? Path.Combine(folder, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'))) : null;

        async Task Download(Uri u, string name, byte[] body)
        {
            name = Path.GetFileName((name ?? "").Trim('"'));
            if (name == "") name = Path.GetFileName(u.AbsolutePath);
            var e = new CoreWebView2DownloadStartingEventArgs
            {
                ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", name)
            };
            DownloadStarting?.Invoke(this, e);
            Directory.CreateDirectory(Path.GetDirectoryName(e.ResultFilePath));
            using (var f = File.Create(e.ResultFilePath)) await f.WriteAsync(body, 0, body.Length);
            e.DownloadOperation.SetState(CoreWebView2DownloadState.Completed);
        }

        /// <summary>
        /// Does what the page shown in this view does, given as one line: a line starting with { is
        /// posted (window.chrome.webview.postMessage); an address is requested by the page, and the
        /// response is printed on standard output.
        /// </summary>
        public void PostFromPage(string line)
        {
            line = line.Trim();
            if (line.StartsWith("{"))
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, line));
                return;
            }
            var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = line } };
            e.Respond = () => Respond(line, e.Response);
            e.Request.Headers.Add(new KeyValuePair<string, string>("Accept", "*/*"));
            e.Request.Headers.Add(new KeyValuePair<string, string>("Origin", new Uri(Source).GetLeftPart(UriPartial.Authority)));
            if (_filters.Any(f => Regex.IsMatch(line, "^" + Regex.Escape(f).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)))
                WebResourceRequested?.Invoke(this, e);
            else if (Uri.TryCreate(line, UriKind.Absolute, out Uri u) && MappedFile(u) is string path)
            {
                e.Response = File.Exists(path)
                    ? new CoreWebView2WebResourceResponse { Content = File.OpenRead(path), StatusCode = 200, ReasonPhrase = "OK", Headers = "" }
                    : new CoreWebView2WebResourceResponse { Content = Stream.Null, StatusCode = 404, ReasonPhrase = "Not Found", Headers = "" };
            }
            if (!e.Deferred) e.Respond();
        }

        static void Respond(string line, CoreWebView2WebResourceResponse r)
        {
            if (r == null) { Console.Out.WriteLine("(no response: " + line + ")"); return; }
            string body;
            using (var reader = new StreamReader(r.Content, Encoding.UTF8)) body = reader.ReadToEnd();
            Console.Out.WriteLine("HTTP/1.1 " + r.StatusCode + " " + r.ReasonPhrase + "\n" + r.Headers.TrimEnd() + "\n\n" + body);
            Console.Out.Flush();
        }

        static void ReadStandardInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() == "") continue;
                CoreWebView2 view;
                lock (Open) view = Open.LastOrDefault(v => v.Source.StartsWith(AppPages, StringComparison.OrdinalIgnoreCase));
                if (view == null) { Console.Out.WriteLine("(no app page is open)"); continue; }
                string taken = line;
                try { view._host.BeginInvoke(new Action(() => view.PostFromPage(taken))); } catch { }
            }
        }
    }
}
