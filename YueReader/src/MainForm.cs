/*
 * Hosts a single-page reading app from a local wwwroot folder inside a WebView2 main window and
 * connects it to native Windows features. Pages send web messages that HandleMessage dispatches by
 * their "type" field. Results go back through Fire, which runs a JavaScript callback in the view
 * that asked, and Reply adds a request id so the page can match each answer to its request. One
 * CoreWebView2Environment, created in InitAsync, is shared by the main view, an optional mini
 * reader window and an optional browser window, so neither extra window can open until the main
 * view has loaded. Every view goes through SetupCore for virtual host mappings, the injected
 * bridge script and message handling, while only the main view gets the proxy that fetches remote
 * URLs for the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace YueReader
{
    internal sealed class MainForm : Form
    {
        // —— 浏览器窗口 ——
        Form _browserForm;
        /// <summary>
        /// _browserForm, _browserWeb and _browserUrl are set together when the browser window opens
        /// and cleared together in its FormClosed handler, so a non-null, undisposed _browserForm
        /// is how other methods tell that a browser window exists.
        /// </summary>
        WebView2 _browserWeb;
        TextBox _browserUrl;
        /// <summary>
        /// Keeps at most one browser window: a second call focuses the existing one and navigates
        /// it only when a non-blank URL is given. A new window is shown before its WebView2 is
        /// initialized, so the toolbar handlers use CoreWebView2?. and swallow errors while the
        /// view is still being set up.
        /// </summary>
        async Task OpenBrowserWindow(string url)
        {
            try
            {
                // _env is set only by InitAsync, so until the main view is ready there is no
                // shared environment to create this WebView2 from.
                if (_env == null)
                {
                    MessageBox.Show(this, "浏览器需要等主界面加载完成后再打开。", "月独", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (_browserForm != null && !_browserForm.IsDisposed)
                {
                    _browserForm.Activate();
                    if (!string.IsNullOrWhiteSpace(url) && _browserWeb != null)
                        _browserWeb.CoreWebView2.Navigate(NormalizeUrl(url));
                    return;
                }
                var form = new Form
                {
                    Text = "月独 · 浏览器",
                    StartPosition = FormStartPosition.CenterParent,
                    Size = new Size(1080, 760),
                    MinimumSize = new Size(640, 480),
                    BackColor = Color.White,
                    ShowInTaskbar = true
                };
                var top = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.FromArgb(242, 242, 244) };
                var back = new Button { Text = "‹", Width = 36, Height = 28, Dock = DockStyle.Left };
                var fwd = new Button { Text = "›", Width = 36, Height = 28, Dock = DockStyle.Left };
                var reload = new Button { Text = "↻", Width = 36, Height = 28, Dock = DockStyle.Left };
                var stop = new Button { Text = "✕", Width = 36, Height = 28, Dock = DockStyle.Left };
                var home = new Button { Text = "⌂", Width = 36, Height = 28, Dock = DockStyle.Left };
                var go = new Button { Text = "前往", Width = 56, Height = 28, Dock = DockStyle.Right };
                var urlBox = new TextBox { Height = 28, Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
                top.Controls.Add(urlBox);
                top.Controls.Add(go);
                top.Controls.Add(home);
                top.Controls.Add(stop);
                top.Controls.Add(reload);
                top.Controls.Add(fwd);
                top.Controls.Add(back);
                var w = new WebView2 { Dock = DockStyle.Fill };
                form.Controls.Add(w);
                form.Controls.Add(top);
                form.Controls.SetChildIndex(top, 0);
                _browserForm = form;
                _browserWeb = w;
                _browserUrl = urlBox;
                back.Click += (s, e) => { try { w.CoreWebView2?.GoBack(); } catch { } };
                fwd.Click += (s, e) => { try { w.CoreWebView2?.GoForward(); } catch { } };
                reload.Click += (s, e) => { try { w.CoreWebView2?.Reload(); } catch { } };
                stop.Click += (s, e) => { try { w.CoreWebView2?.Stop(); } catch { } };
                home.Click += (s, e) => { try { w.CoreWebView2?.Navigate("about:blank"); } catch { } };
                go.Click += (s, e) => BrowserNavigate(urlBox.Text);
                urlBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; BrowserNavigate(urlBox.Text); } };
                // Clearing the three fields on close lets the next OpenBrowserWindow build a fresh
                // window instead of activating a disposed one.
                form.FormClosed += (s, e) => { try { w.Dispose(); } catch { } _browserForm = null; _browserWeb = null; _browserUrl = null; };
                form.Show(this);
                // Reapplies the current title-bar theme now that the form has a handle and
                // _browserForm is set, so SetChromeDark can reach it.
                SetChromeDark(_chromeDark);
                // Fills the address bar before the async WebView2 setup so the target shows at
                // once; NavigationCompleted later replaces it with the real Source, for example
                // after a redirect.
                urlBox.Text = string.IsNullOrWhiteSpace(url) ? "about:blank" : NormalizeUrl(url);
                // Uses the shared environment, so the browser shares the user data folder and
                // launch options, including the autoplay flag, with the main view.
                await w.EnsureCoreWebView2Async(_env);
                w.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    try { urlBox.Text = w.CoreWebView2.Source; } catch { }
                };
                // SetupCore also maps the app's virtual hosts and injects the bridge here, but its
                // message handler checks IsAppSource, so only pages served from HostName get their
                // messages dispatched.
                await SetupCore(w.CoreWebView2, w);
                // The download handler is attached only to this browser view, not to the main or
                // mini view.
                w.CoreWebView2.DownloadStarting += OnBrowserDownloadStarting;
                w.CoreWebView2.Navigate(string.IsNullOrWhiteSpace(url) ? "about:blank" : NormalizeUrl(url));
            }
            catch (Exception ex)
            {
                // Closing on failure runs FormClosed, which clears the shared fields so a later
                // attempt starts over.
                try { CloseBrowserWindow(); } catch { }
                MessageBox.Show(this, "无法打开浏览器：" + ex.Message, "月独", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Does nothing until the browser's CoreWebView2 exists, which covers Enter or the go
        /// button pressed during initialization.
        /// </summary>
        void BrowserNavigate(string raw)
        {
            if (_browserWeb?.CoreWebView2 == null)
                return;
            _browserWeb.CoreWebView2.Navigate(NormalizeUrl(raw));
        }
        static string NormalizeUrl(string raw)
        {
            string u = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(u))
                return "about:blank";
            if (u.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                return u;
            if (!u.Contains("://") && !u.StartsWith("file://"))
                u = "https://" + u;
            return u;
        }
        /// <summary>
        /// Redirects each browser download into the app download folder under a sanitized name, and
        /// Handled hides the default download UI. On completion the file is read back and sent to
        /// the main view's onBrowserDownload as base64, with an empty base64 string when the file
        /// is over 30 MB (31,457,280 bytes) or cannot be read.
        /// </summary>
        void OnBrowserDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            try
            {
                // Only the file name WebView2 proposed is kept; its folder is replaced by
                // BrowserDownloadDir.
                string name = System.IO.Path.GetFileName(e.ResultFilePath);
                if (string.IsNullOrEmpty(name)) name = "download.bin";
                string dir = BrowserDownloadDir();
                System.IO.Directory.CreateDirectory(dir);
                string dest = System.IO.Path.Combine(dir, Sanitize(name));
                e.ResultFilePath = dest;
                e.Handled = true;
                var op = e.DownloadOperation;
                // StateChanged fires for every state change, including interruptions, and the
                // handler acts only on Completed.
                op.StateChanged += (s2, e2) =>
                {
                    if (op.State != CoreWebView2DownloadState.Completed) return;
                    string b64 = "";
                    try { byte[] data = System.IO.File.ReadAllBytes(dest); if (data.Length <= 30 * 1024 * 1024) b64 = Convert.ToBase64String(data); } catch { }
                    // The result goes to _web, the main view, not to the browser that downloaded
                    // it, and the second argument is always an empty string.
                    Fire(_web, "window.YueNative && window.YueNative.onBrowserDownload", JQuote(name) + ", " + JQuote("") + ", " + JQuote(b64));
                };
            }
            catch { e.Handled = true; }
        }
        /// <summary>
        /// Close runs the FormClosed handler set up in OpenBrowserWindow, which disposes the
        /// WebView2 and clears the fields.
        /// </summary>
        void CloseBrowserWindow()
        {
            try { _browserForm?.Close(); } catch { }
        }

        /// <summary>
        /// Resolves to the user profile's Downloads\月独 folder; callers create it before use.
        /// </summary>
        static string BrowserDownloadDir()
        {
            return System.IO.Path.Combine(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), "月独");
        }
        /// <summary>
        /// Replaces each invalid file-name character with '_' and then keeps at most the first 180
        /// characters, e.g. "a:b?.txt" becomes "a_b_.txt".
        /// </summary>
        static string Sanitize(string name)
        {
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (name.Length > 180) name = name.Substring(0, 180);
            return name;
        }
        /// <summary>
        /// HostName serves wwwroot and is the only origin IsAppSource accepts; ImportHost serves
        /// the copies of imported books.
        /// </summary>
        const string HostName = "yueapp.local";
        const string ImportHost = "yueimport.local";
        WebView2 _web;
        string _wwwroot, _importDir;
        bool _keepScreenOn;
        /// <summary>
        /// Shared speech engine whose OnDone and OnError callbacks are wired in InitAsync.
        /// </summary>
        readonly TtsHost _tts = new TtsHost();
        CoreWebView2Environment _env;
        /// <summary>
        /// One static client for all proxy fetches: it follows redirects, decompresses gzip and
        /// deflate, and fails after 20 seconds.
        /// </summary>
        static readonly HttpClient ProxyClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate }) { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// Entries are added under a lock in tts.speak and removed under a lock in OnDone, so each
        /// finished utterance is reported to the view that started it; an id with no entry falls
        /// back to the main view.
        /// </summary>
        readonly Dictionary<string, WebView2> _utterOwner = new Dictionary<string, WebView2>(); // ttsId -> 发起该播放的窗口
        /// <summary>
        /// ES_CONTINUOUS combined with the other two flags keeps the display and system awake until
        /// a later call with ES_CONTINUOUS alone clears the request.
        /// </summary>
        const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x1, ES_DISPLAY_REQUIRED = 0x2;
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern uint SetThreadExecutionState(uint esFlags);
        /// <summary>
        /// Mini-window state works like the browser fields: set together in OpenMiniWindow and
        /// reset in its FormClosed handler. _miniBookId lets a repeat open skip navigation when the
        /// same book is asked for again.
        /// </summary>
        Form _miniForm;
        WebView2 _miniWeb;
        string _miniBookId = "";

        public MainForm(string[] args)
        {
            Text = "月独";
            TryLoadIcon();
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 840);
            MinimumSize = new Size(420, 360);
            BackColor = Color.White;
            // 整个应用可拖拽 txt / epub / pdf 等电子书并直接导入阅读（资源管理器 → 拖入月独窗口）
            AllowDrop = true;
            DragEnter += (s, e) =>
            {
                // Only file-list data gets the Copy effect.
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            // Dropped files take the same copy-and-notify path as the import dialog.
            DragDrop += async (s, e) =>
            {
                if (e.Data.GetData(DataFormats.FileDrop) is string[] dropped && dropped.Length > 0)
                    await SendPickedFiles(dropped);
            };
            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            Load += async (s, e) => await InitAsync(); // 窗口句柄就绪后再初始化 WebView2
            // On close, releases the keep-awake request, closes the mini window and stops speech;
            // a failure to stop speech is ignored so closing goes on.
            FormClosing += (s, e) => { SetKeepScreen(false); CloseMiniWindow(); try { _tts.Stop(); } catch { } };
        }
        /// <summary>
        /// Uses the first icon file found among three locations under the app folder; if none
        /// exists or loading fails, the default form icon stays.
        /// </summary>
        void TryLoadIcon()
        {
            try
            {
                string[] candidates = {
                    System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "reader.ico"),
                    System.IO.Path.Combine(AppContext.BaseDirectory, "reader.ico"),
                    System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot", "reader.ico"),
                };
                foreach (string p in candidates)
                {
                    if (System.IO.File.Exists(p))
                    {
                        Icon = new Icon(p);
                        return;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Per-user local data folder, created on every read so callers can use it at once.
        /// </summary>
        string DataDir
        {
            get
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YueReader");
                Directory.CreateDirectory(d);
                return d;
            }
        }

        /// <summary>
        /// Order matters here. The folders must exist before SetupCore maps them, and _env must be
        /// stored because both window openers check it. Navigation comes last, after the bridge
        /// script and proxy are registered, so the first document already sees them.
        /// </summary>
        async Task InitAsync()
        {
            _wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            // Falls back to a wwwroot folder one level above the executable's folder.
            if (!Directory.Exists(_wwwroot)) _wwwroot = Path.Combine(AppContext.BaseDirectory, "..", "wwwroot");
            _importDir = Path.Combine(DataDir, "Import");
            Directory.CreateDirectory(_importDir);
            string userDataFolder = Path.Combine(DataDir, "WebView2Data");
            // WebView2 默认禁止脚本在用户未交互时出声
            var envOptions = new CoreWebView2EnvironmentOptions(
                "--autoplay-policy=no-user-gesture-required");
            // A null browser folder selects the installed WebView2 runtime; the profile lives in
            // DataDir\WebView2Data.
            _env = await CoreWebView2Environment.CreateAsync(null, userDataFolder, envOptions);
            await _web.EnsureCoreWebView2Async(_env);
            await SetupCore(_web.CoreWebView2, _web);
            SetupProxy(_web.CoreWebView2);
            // Looks up and removes the owning view in one locked step, then reports completion
            // there; ids with no owner, including a null id mapped to "", go to the main view.
            _tts.OnDone = (id) =>
            {
                WebView2 wv = null;
                lock (_utterOwner) { if (_utterOwner.TryGetValue(id ?? "", out wv)) _utterOwner.Remove(id ?? ""); }
                Fire(wv ?? _web, "window.YueNative && window.YueNative.onTtsDone", JQuote(id));
            };
            // Errors carry no id and always go to the main view.
            _tts.OnError = (msg) => Fire(_web, "window.YueNative && window.YueNative.onTtsError", JQuote(msg));
            SetChromeDark(false);
            _web.CoreWebView2.Navigate("https://" + HostName + "/index.html");
        }

        /// <summary>
        /// Common setup for every WebView2: settings, both virtual host mappings, the injected
        /// bridge, new-window handling, title syncing and message handling. It must run after
        /// EnsureCoreWebView2Async, since it uses host.CoreWebView2.
        /// </summary>
        async Task SetupCore(CoreWebView2 core, WebView2 host)
        {
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = true;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
            // 使用 HTTPS 虚拟域名承载本地资源 通过wwwroot和import文件夹实现
            core.SetVirtualHostNameToFolderMapping(HostName, Path.GetFullPath(_wwwroot), CoreWebView2HostResourceAccessKind.Allow);
            core.SetVirtualHostNameToFolderMapping(ImportHost, Path.GetFullPath(_importDir), CoreWebView2HostResourceAccessKind.Allow);
            // The script runs on each document created from now on, so it must be registered
            // before the first Navigate for the first page to get the bridge.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript());
            // 新窗口一律在系统浏览器打开
            core.NewWindowRequested += (s, e) => { e.Handled = true; OpenExternal(e.Uri); };
            core.DocumentTitleChanged += (s, e) =>
            {
                try
                {
                    string t = core.DocumentTitle;
                    if (string.IsNullOrWhiteSpace(t)) return;
                    // The main view's title becomes the main form's title. A mini view title gets
                    // a suffix, e.g. "Chapter 3" becomes "Chapter 3 · 月独 · 小窗", while a title
                    // already containing 月独 gets only " · 小窗". Browser window titles are not
                    // tracked.
                    if (ReferenceEquals(host, _web)) Text = t;
                    else if (ReferenceEquals(host, _miniWeb) && _miniForm != null) _miniForm.Text = t.Contains("月独") ? t + " · 小窗" : t + " · 月独 · 小窗";
                }
                catch { }
            };
            // Only string messages are handled; TryGetWebMessageAsString throws for JSON-object
            // messages, and those are dropped.
            host.CoreWebView2.WebMessageReceived += (s, e) =>
            {
                if (!IsAppSource(e.Source)) return;
                string raw = null;
                try { raw = e.TryGetWebMessageAsString(); } catch { }
                if (!string.IsNullOrEmpty(raw)) HandleMessage(host, raw);
            };
        }

        static bool IsAppSource(string source)
        {
            return Uri.TryCreate(source, UriKind.Absolute, out Uri u)
                && u.Scheme == Uri.UriSchemeHttps
                && string.Equals(u.Host, HostName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks for bridge.js in assets, then the app folder, then wwwroot/js, and falls back to a
        /// minimal stub. The placeholder is replaced in its quoted and bare forms so both read
        /// windows, and the proxy base URL that SetupProxy intercepts is appended.
        /// </summary>
        string BridgeScript()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "assets", "bridge.js");
            if (!System.IO.File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "bridge.js");
            if (!System.IO.File.Exists(path)) path = Path.Combine(AppContext.BaseDirectory, "wwwroot", "js", "bridge.js");
            string js = File.Exists(path) ? File.ReadAllText(path) : "window.NativeBridge={platform:'web'};";
            return js.Replace("'__PLATFORM__'", "'windows'").Replace("__PLATFORM__", "windows")
                   + "\nwindow.__YUE_NET = { proxy: 'https://yueproxy.local/' };";
        }
        // ---- 代理 ----
        void SetupProxy(CoreWebView2 core)
        {
            try
            {
                core.AddWebResourceRequestedFilter("https://yueproxy.local/*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += OnProxyRequest;
            }
            catch { }
        }
        // The fetch is awaited under a deferral, so a slow site doesn't hold the window.
        async void OnProxyRequest(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            // The deferral keeps the request open across the awaits, and finally completes it on
            // every path, including the early returns.
            var deferral = e.GetDeferral();
            try
            {
                var u = new Uri(e.Request.Uri);
                string query = u.Query;
                if (!query.StartsWith("?url=")) return;
                string target = Uri.UnescapeDataString(query.Substring(5));
                // Only http and https targets are fetched.
                if (!target.StartsWith("http://") && !target.StartsWith("https://")) return;
                using (var req = new HttpRequestMessage(HttpMethod.Get, target))
                {
                    // Fixed User-Agent, Accept and Accept-Language values are set before the
                    // page's headers are copied, so copied Accept or Accept-Language values are
                    // added to these.
                    req.Headers.TryAddWithoutValidation("User-Agent", "Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X) AppleWebKit/605.1.15 (KHTML, like Gecko) Version/17.0 Mobile/15E148 Safari/604.1");
                    req.Headers.TryAddWithoutValidation("Accept", "*/*");
                    req.Headers.TryAddWithoutValidation("Accept-Language", "zh-CN,zh;q=0.9");
                    foreach (var h in e.Request.Headers)
                    {
                        string k = h.Key;
                        // Skips Sec-* headers, Host, Origin, Referer, User-Agent and
                        // Accept-Encoding from the page's request, so the remote site sees the
                        // fixed User-Agent and ProxyClient's handler negotiates compression
                        // itself.
                        if (k.StartsWith("Sec-") || k.Equals("Host", StringComparison.OrdinalIgnoreCase)
                            || k.Equals("Origin", StringComparison.OrdinalIgnoreCase) || k.Equals("Referer", StringComparison.OrdinalIgnoreCase)
                            || k.Equals("User-Agent", StringComparison.OrdinalIgnoreCase) || k.Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                        try { req.Headers.TryAddWithoutValidation(k, h.Value); } catch { }
                    }
                    // ResponseHeadersRead returns once headers arrive, but the body is then read
                    // fully into memory, so its exact length is known for Content-Length.
                    using (var resp = await ProxyClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                    {
                        byte[] body = await resp.Content.ReadAsByteArrayAsync();
                        var ms = new System.IO.MemoryStream(body, false);
                        var sb = new System.Text.StringBuilder();
                        // Builds the raw header block WebView2 expects: status line, computed
                        // Content-Length, a wildcard CORS header so the page's script can read the
                        // response, then the remote headers.
                        sb.Append("HTTP/1.1 ").Append((int)resp.StatusCode).Append(' ').Append(resp.ReasonPhrase).Append("\r\n");
                        sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
                        sb.Append("Access-Control-Allow-Origin: *\r\n");
                        foreach (var h in resp.Headers)
                            sb.Append(h.Key).Append(": ").Append(string.Join(", ", h.Value)).Append("\r\n");
                        foreach (var h in resp.Content.Headers)
                        {
                            // The remote Content-Length is skipped because the computed one above
                            // already describes the bytes being returned.
                            if (h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                            sb.Append(h.Key).Append(": ").Append(string.Join(", ", h.Value)).Append("\r\n");
                        }
                        sb.Append("\r\n");
                        var env = _env;
                        // CreateWebResourceResponse needs the shared environment, so without it no
                        // response is set.
                        if (env == null) return;
                        e.Response = env.CreateWebResourceResponse(ms, (int)resp.StatusCode, resp.ReasonPhrase, sb.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    var env = _env;
                    if (env != null)
                        e.Response = env.CreateWebResourceResponse(new System.IO.MemoryStream(new byte[0]), 502, "Bad Gateway", "Content-Type: text/plain\r\n\r\n" + ex.Message);
                }
                catch { }
            }
            finally { deferral.Complete(); }
        }

        // ---- 消息派发 ----
        async void HandleMessage(WebView2 src, string raw)
        {
            // Messages are JSON objects with a "type" and an optional "rid"; text that does not
            // parse is ignored without a reply.
            JObject o;
            try { o = JObject.Parse(raw); } catch { return; }
            string type = (string)o["type"] ?? "";
            // rid is the correlation id Reply needs; without it, results and errors are not sent
            // back.
            string rid = (string)o["rid"] ?? "";
            try
            {
                // Unknown types fall through and are ignored. Each case reads its own fields with
                // defaults, e.g. a missing rate, pitch or volume becomes 1.0 and a missing kind
                // becomes "dir".
                switch (type)
                {
                    case "pickFiles":
                        await PickFiles(); break;
                    case "pickPath":
                        PickPath((string)o["kind"] ?? "dir"); break;
                    case "saveFile":
                        SaveFile((string)o["name"] ?? "download", (string)o["base64"] ?? ""); break;
                    case "openExternal":
                        OpenExternal((string)o["url"] ?? ""); break;
                    case "keepScreenOn":
                        SetKeepScreen((bool?)o["on"] ?? false); break;
                    case "browserOpen":
                        await OpenBrowserWindow((string)o["url"] ?? ""); break;
                    case "alwaysOnTop":
                        // alwaysOnTop applies to the window that sent it: the mini form for the
                        // mini view, otherwise the main form.
                        if (ReferenceEquals(src, _miniWeb)) { if (_miniForm != null) _miniForm.TopMost = (bool?)o["on"] ?? false; }
                        else TopMost = (bool?)o["on"] ?? false;
                        break;
                    case "miniWindow":
                        await OnMiniWindowCommand(src, (bool?)o["on"] ?? false, (bool?)o["top"] ?? false, (string)o["book"] ?? "");
                        break;
                    case "chrome":
                        SetChromeDark((bool?)o["dark"] ?? false);
                        break;
                    case "piperModels":
                        // The model list goes back as the reply's "items" array.
                        Reply(src, rid, true, TtsHost.PiperModels((string)o["dir"] ?? ""), null, null); break;
                    case "extractZip":
                        ExtractZip(src, rid, (string)o["zip"] ?? ""); break;
                    case "tts.voices":
                        Reply(src, rid, true, _tts.Voices(), null, null); break;
                    case "tts.speak":
                    {
                        string uid = (string)o["id"] ?? "";
                        // Records which view started the utterance so OnDone can answer that view;
                        // an empty id is not recorded, and its completion goes to the main view.
                        if (!string.IsNullOrEmpty(uid)) lock (_utterOwner) _utterOwner[uid] = src;
                        _tts.Speak((string)o["text"] ?? "", (string)o["voice"] ?? "",
                            (double?)o["rate"] ?? 1.0, (double?)o["pitch"] ?? 1.0, (double?)o["volume"] ?? 1.0, uid);
                        break;
                    }
                        
                    case "tts.pause": _tts.Pause(); break;
                    case "tts.resume": _tts.Resume(); break;
                    case "tts.stop": _tts.Stop(); break;
                    case "tts.synth":
                        await SynthPiper(src, rid, (string)o["text"] ?? "", (string)o["model"] ?? "",
                            (string)o["exe"] ?? "", (string)o["scale"] ?? "1", (string)o["args"] ?? "");
                        break;
                }
            }
            catch (Exception e)
            {
                // Exceptions reach the page only when a rid was given; otherwise they are dropped.
                if (!string.IsNullOrEmpty(rid)) Reply(src, rid, false, null, e.Message, null);
            }
        }

        /// <summary>
        /// Sends window.__yueReply(rid, {ok, items?, error?, path?}) with only the non-null parts,
        /// e.g. Reply(w, "7", false, null, "bad") runs __yueReply("7", {"ok":false,"error":"bad"}).
        /// An empty rid sends nothing.
        /// </summary>
        void Reply(WebView2 target, string rid, bool ok, List<Dictionary<string, string>> items = null, string error = null, string path = null)
        {
            if (string.IsNullOrEmpty(rid)) return;
            var o = new JObject { ["ok"] = ok };
            if (items != null) o["items"] = JArray.FromObject(items);
            if (error != null) o["error"] = error;
            if (path != null) o["path"] = path;
            Fire(target, "window.__yueReply", JQuote(rid) + ", " + o.ToString(Formatting.None));
        }

        /// <summary>
        /// Builds its own reply object because the WAV bytes go back as a base64 field, which Reply
        /// has no slot for. Synthesis still runs when rid is empty; only the reply is skipped.
        /// </summary>
        async Task SynthPiper(WebView2 target, string rid, string text, string model, string exe, string scale, string args)
        {
            try
            {
                byte[] wav = await _tts.PiperSynth(text, model, exe, scale, args);
                if (string.IsNullOrEmpty(rid)) return;
                var o = new JObject { ["ok"] = true, ["base64"] = Convert.ToBase64String(wav) };
                Fire(target, "window.__yueReply", JQuote(rid) + ", " + o.ToString(Formatting.None));
            }
            catch (Exception e)
            {
                if (string.IsNullOrEmpty(rid)) return;
                var o = new JObject { ["ok"] = false, ["error"] = e.Message };
                Fire(target, "window.__yueReply", JQuote(rid) + ", " + o.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Cancelling the dialog sends nothing to the page.
        /// </summary>
        async Task PickFiles()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "导入书籍";
                dlg.Multiselect = true;
                dlg.Filter = "电子书|*.txt;*.epub;*.pdf;*.mobi;*.azw3;*.azw;*.docx;*.md;*.markdown;*.html;*.htm|所有文件|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                await SendPickedFiles(dlg.FileNames);
            }
        }
        // 复制到 Import 子目录再通过虚拟域名提供给网页
        async Task SendPickedFiles(IEnumerable<string> paths)
        {
            var arr = new JArray();
            foreach (string p in paths)
            {
                try
                {
                    string name = Path.GetFileName(p);
                    string dir = Guid.NewGuid().ToString("N");
                    string sub = Path.Combine(_importDir, dir);
                    Directory.CreateDirectory(sub);
                    string dest = Path.Combine(sub, name);
                    File.Copy(p, dest, true);
                    arr.Add(new JObject { ["name"] = name, ["url"] = "https://" + ImportHost + "/" + dir + "/" + Uri.EscapeDataString(name) });
                }
                catch { }
            }
            // Files that fail to copy are skipped, and if none succeed the page is not called. The
            // array is passed as a JSON string, so onFilesPicked receives text to parse.
            if (arr.Count == 0) return;
            await Fire(_web, "window.YueNative && window.YueNative.onFilesPicked", JQuote(arr.ToString(Formatting.None)));
        }

        /// <summary>
        /// kind picks the dialog: "exe" and "zip" open file pickers, and any other value opens a
        /// folder picker. The chosen path is echoed back with the same kind so the page can tell
        /// results apart. Cancelling sends nothing, and the result always goes to the main view.
        /// </summary>
        void PickPath(string kind)
        {
            if (kind == "exe")
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "选择 piper 可执行文件";
                    dlg.Filter = "piper|piper.exe|可执行文件|*.exe|所有文件|*.*";
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        Fire(_web, "window.YueNative && window.YueNative.onPathPicked", JQuote(kind) + ", " + JQuote(dlg.FileName));
                }
                return;
            }
            if (kind == "zip")
            {
                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "选择语音包 zip";
                    dlg.Filter = "语音包|*.zip|所有文件|*.*";
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        Fire(_web, "window.YueNative && window.YueNative.onPathPicked", JQuote(kind) + ", " + JQuote(dlg.FileName));
                }
                return;
            }
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择 Piper 语音模型目录（内含 *.onnx）";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    Fire(_web, "window.YueNative && window.YueNative.onPathPicked", JQuote(kind) + ", " + JQuote(dlg.SelectedPath));
            }
        }
        /// <summary>
        /// Extracts into a new folder named after the current Unix time in seconds under the
        /// roaming YueReader\voices folder, then replies with that path.
        /// </summary>
        void ExtractZip(WebView2 target, string rid, string zipPath)
        {
            try
            {
                if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
                {
                    Reply(target, rid, false, null, "请选择有效的 zip 语音包");
                    return;
                }
                string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YueReader", "voices");
                string stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                string dest = Path.Combine(baseDir, stamp);
                // A folder with the same seconds value, as from two extracts within one second, is
                // deleted first so the extraction starts from an empty folder.
                if (Directory.Exists(dest)) Directory.Delete(dest, true);
                Directory.CreateDirectory(baseDir);
                ZipFile.ExtractToDirectory(zipPath, dest);
                Reply(target, rid, true, null, null, dest);
            }
            catch (Exception e)
            {
                Reply(target, rid, false, null, "解压失败：" + e.Message);
            }
        }
        /// <summary>
        /// Decodes only after the user confirms a target, and reports bad base64 or write failures
        /// in a message box, not to the page.
        /// </summary>
        void SaveFile(string name, string base64)
        {
            try
            {
                using (var dlg = new SaveFileDialog())
                {
                    dlg.FileName = name;
                    dlg.Filter = "所有文件|*.*";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    byte[] data = Convert.FromBase64String(base64 ?? "");
                    File.WriteAllBytes(dlg.FileName, data);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "保存失败：" + e.Message, "月独", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hands only http, https and mailto URLs to the shell's default handler; anything else,
        /// such as a file path, is ignored.
        /// </summary>
        static void OpenExternal(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url)) return;
                if (!url.StartsWith("http://") && !url.StartsWith("https://") && !url.StartsWith("mailto:")) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// With on, asks Windows to keep the display and system awake while this thread's state
        /// stays set; off sends ES_CONTINUOUS alone, which clears that request.
        /// </summary>
        void SetKeepScreen(bool on)
        {
            try
            {
                _keepScreenOn = on;
                if (on) SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED | ES_SYSTEM_REQUIRED);
                else SetThreadExecutionState(ES_CONTINUOUS);
            }
            catch { }
        }
        /// <summary>
        /// Runs fn(args) inside a JavaScript try, so a missing or failing handler does no harm. A
        /// guard such as "window.YueNative &amp;&amp; window.YueNative.onTtsDone" makes the whole
        /// call skip when the object is absent. args must already be JavaScript source, which is
        /// why strings pass through JQuote. Returns quietly when the view has no CoreWebView2.
        /// </summary>
        async Task Fire(WebView2 target, string fn, string args)
        {
            try
            {
                var core = target?.CoreWebView2;
                if (core == null) return;
                await core.ExecuteScriptAsync("try{" + fn + "(" + args + ")}catch(e){}");
            }
            catch { }
        }
        /// <summary>
        /// Yields a double-quoted JSON string literal, which is also a valid JavaScript literal;
        /// null becomes the empty literal "".
        /// </summary>
        static string JQuote(string s) { return Newtonsoft.Json.JsonConvert.ToString(s ?? ""); }

        // ---- 小窗（Mini window）----
        async Task OnMiniWindowCommand(WebView2 src, bool on, bool top, string book)
        {
            // A command from the mini view itself can only change its top-most state or close it;
            // it never opens or retargets a window.
            if (ReferenceEquals(src, _miniWeb))
            {
                if (_miniForm == null) return;
                if (on) _miniForm.TopMost = top;
                else CloseMiniWindow();
                return;
            }
            // From any other view, off closes the mini window and on opens or reuses it for the
            // given book.
            if (!on) { CloseMiniWindow(); return; }
            await OpenMiniWindow(book, top);
        }
        async Task OpenMiniWindow(string bookId, bool onTop)
        {
            try
            {
                // Tells the page the mini window is closed so its toggle state resets when the
                // window cannot be created yet.
                if (_env == null)
                {
                    MessageBox.Show(this, "小窗需要等主界面加载完成后再打开。", "月独", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Fire(_web, "window.YueNative && window.YueNative.onMiniClosed", "");
                    return;
                }
                if (_miniForm != null && !_miniForm.IsDisposed)
                {
                    // When reusing the window, navigates only for a different, non-empty book, so
                    // asking again for the same book does not reload the page.
                    if (!string.IsNullOrEmpty(bookId) && _miniBookId != bookId && _miniWeb != null)
                    {
                        _miniBookId = bookId;
                        _miniWeb.CoreWebView2.Navigate(MiniUrl(bookId));
                    }
                    _miniForm.TopMost = onTop;
                    _miniForm.Show();
                    if (_miniForm.WindowState == FormWindowState.Minimized)
                        _miniForm.WindowState = FormWindowState.Normal;
                    _miniForm.Activate();
                    return;
                }
                var form = new Form
                {
                    Text = "月独 · 小窗",
                    StartPosition = FormStartPosition.Manual,
                    Size = new Size(420, 640),
                    MinimumSize = new Size(320, 340),
                    BackColor = Color.FromArgb(24, 24, 26),
                    ShowInTaskbar = true,
                    TopMost = onTop
                };
                var w = new WebView2 { Dock = DockStyle.Fill };
                form.Controls.Add(w);
                Rectangle area = Screen.FromControl(this).WorkingArea;
                // Places the window near the main form's right edge, clamped to the working area:
                // with Right = 1500, a working area spanning 0 to 1920 and width 420, left =
                // min(max(0, 1040), 1500) = 1040. top is 24 px below the main form's top but never
                // above the working area.
                int left = Math.Min(Math.Max(area.Left, Right - 460), area.Right - form.Width);
                int top = Math.Max(area.Top, Top + 24);
                form.Location = new Point(left, top);
                _miniForm = form;
                _miniWeb = w;
                _miniBookId = bookId;
                // Asks the mini page to stop speaking before disposal, resets the three fields and
                // tells the main view through onMiniClosed.
                form.FormClosed += (s, e) =>
                {
                    try { if (w.CoreWebView2 != null) w.CoreWebView2.ExecuteScriptAsync("try{window.YueReader&&YueReader.stopSpeaking&&YueReader.stopSpeaking();}catch(e){}"); } catch { }
                    _miniForm = null; _miniWeb = null; _miniBookId = "";
                    try { w.Dispose(); } catch { }
                    Fire(_web, "window.YueNative && window.YueNative.onMiniClosed", "");
                };
                // Shown before WebView2 setup so SetChromeDark can reach it, and the window
                // appears while the view initializes.
                form.Show(this);
                SetChromeDark(_chromeDark);
                await w.EnsureCoreWebView2Async(_env);
                await SetupCore(w.CoreWebView2, w);
                w.CoreWebView2.Navigate(MiniUrl(bookId));
            }
            catch (Exception e)
            {
                try { CloseMiniWindow(); } catch { }
                MessageBox.Show(this, "无法打开小窗：" + e.Message, "月独", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        static string MiniUrl(string bookId)
        {
            string url = "https://" + HostName + "/index.html?mini=1";
            if (!string.IsNullOrEmpty(bookId)) url += "&book=" + Uri.EscapeDataString(bookId);
            return url;
        }
        /// <summary>
        /// Nulls _miniForm before Close so calls made during closing return early; FormClosed then
        /// clears the rest and notifies the main view.
        /// </summary>
        void CloseMiniWindow()
        {
            try
            {
                var f = _miniForm; if (f == null) return;
                _miniForm = null;
                f.Close();
            }
            catch { }
        }

        /// <summary>
        /// Last requested theme, reapplied when the mini or browser window is created so new
        /// windows match.
        /// </summary>
        bool _chromeDark;
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// Applies the theme to every open window's title bar and switches the main form's
        /// background between RGB(24,24,26) and white.
        /// </summary>
        void SetChromeDark(bool dark)
        {
            _chromeDark = dark;
            ApplyDarkTitleBar(Handle, dark);
            if (_miniForm != null && !_miniForm.IsDisposed) ApplyDarkTitleBar(_miniForm.Handle, dark);
            if (_browserForm != null && !_browserForm.IsDisposed) ApplyDarkTitleBar(_browserForm.Handle, dark);
            try { BackColor = dark ? Color.FromArgb(24, 24, 26) : Color.White; } catch { }
        }
        /// <summary>
        /// Sets a DWM window attribute to 1 or 0, trying attribute 20 first and using 19 only when
        /// that call returns a nonzero result; zero handles are skipped.
        /// </summary>
        static void ApplyDarkTitleBar(IntPtr hwnd, bool dark)
        {
            try
            {
                if (hwnd == IntPtr.Zero) return;
                int v = dark ? 1 : 0;
                if (DwmSetWindowAttribute(hwnd, 20, ref v, 4) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref v, 4);
            }
            catch { }
        }
    }
}
