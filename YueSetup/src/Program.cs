/*
 * Installs the reader for the current user from a zip embedded in this executable, either silently
 * from the command line or through SetupForm. Main picks the mode, and Installer.Run then performs
 * its steps in a fixed order: create the target folder, stop running copies, extract the payload,
 * write a PowerShell uninstall script, create shortcuts, register an uninstall entry under the
 * current user's key, and check for or install the WebView2 runtime. Each step reports a
 * percentage and a message through an optional callback. An exception escaping any step ends the
 * run with false.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Win32;

namespace YueSetup;

internal static class Program
{
    /// <summary>
    /// WinForms and the dialogs the form opens, such as FolderBrowserDialog, need a single-threaded
    /// apartment.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // Any of the three switches, matched exactly and case-sensitively, turns on silent mode;
        // other arguments are ignored.
        var silent = false;
        foreach (var a in args ?? new string[0])
            if (a == "/S" || a == "--silent" || a == "/silent") silent = true;

        // Silent mode installs into the default per-user folder with a desktop shortcut and no
        // launch, and turns Run's result into exit code 0 or 1; Environment.Exit ends the process,
        // so the return after it is not reached.
        if (silent)
        {
            // 静默模式(CI / 企业部署)
            Environment.Exit(Installer.Run(Installer.DefaultDir, desktopShortcut: true, launchAfter: false, progress: null) ? 0 : 1);
            return;
        }
        // Otherwise the form collects the options and runs the same installer on a worker thread.
        Application.Run(new SetupForm());
    }
}

/// <summary>
/// Holds the install steps as static methods with no shared mutable state; its constants name the
/// folder, executable, registry key and shortcut used across the steps.
/// </summary>
internal static class Installer
{
    public const string AppName = "月独";
    public const string AppVersion = "1.0.0";
    public const string Publisher = "示例出版方";
    public const string ExeName = "YueReader.exe";
    public const string PubName = "YueReader"; // 安装目录名 / 注册表键名
    public const string RegPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\YueReader";
    public const string ShortcutName = "月独.lnk";

    /// <summary>
    /// Per-user location, for example C:\Users\&lt;name&gt;\AppData\Local\Programs\YueReader.
    /// </summary>
    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", PubName);

    /// <summary>
    /// Per-user Start Menu folder named after AppName; the uninstall script deletes this folder by
    /// its literal name, so the two must stay in step.
    /// </summary>
    static string StartMenuDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
    static string DesktopLink => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    /// <summary>
    /// Key name that HasWebView2 looks up under EdgeUpdate\Clients in both hives.
    /// </summary>
    const string WebView2Client = @"{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    /// <summary>执行安装。progress(百分比, 文字)。返回是否成功。</summary>
    public static bool Run(string dir, bool desktopShortcut, bool launchAfter, Action<int, string>? progress)
    {
        // This local wrapper lets every step report without null checks; when progress is null, as
        // in silent mode, reports are dropped.
        void Report(int pct, string msg) => progress?.Invoke(pct, msg);
        try
        {
            // Normalising first puts one absolute path into the extraction check, the shortcuts
            // and the registry values; a malformed path throws here and the run returns false.
            dir = Path.GetFullPath(dir);
            Report(2,  "准备安装目录…");
            Directory.CreateDirectory(dir);

            // Running copies are stopped before extraction, since a file held open by a running
            // program cannot be overwritten.
            Report(6,  "关闭正在运行的月独…");
            KillRunning();

            Report(10, "解压程序文件…");
            // Extraction fills 10–72%: the payload's 0–100 maps to 10 + p*62/100, so p=50 reports
            // 41 and p=100 reports 72.
            ExtractPayload(dir, p => Report(10 + p * 62 / 100, "解压程序文件… " + p + "%"));

            Report(74, "生成卸载程序…");
            WriteUninstaller(dir);

            Report(78, "创建快捷方式…");
            CreateShortcuts(dir, desktopShortcut);

            Report(84, "写入卸载信息…");
            WriteRegistry(dir);

            Report(88, "检查 WebView2 运行时…");
            // The WebView2 step gets the raw reporter and posts its own 92–97 values; it absorbs
            // its own failures, so it never fails the install.
            EnsureWebView2(dir, Report);

            Report(100, "安装完成");

            // Launch comes only after every step succeeded; the form passes false and asks the
            // user itself.
            if (launchAfter) TryLaunch(dir);
            return true;
        }
        catch (Exception ex)
        {
            // A failure reports 0% with the exception message, which the form shows in its error
            // box; files already extracted stay in place.
            Report(0, "安装失败：" + ex.Message);
            return false;
        }
    }

    // ---------------- 关键步骤 ----------------

    public static void KillRunning()
    {
        try
        {
            var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName));
            foreach (var p in procs)
            {
                // Each process gets up to 3 s to exit; kill and wait errors are ignored, and a 300
                // ms pause follows the loop.
                try { p.Kill(); p.WaitForExit(3000); } catch { }
            }
            Thread.Sleep(300);
        }
        catch { }
    }

    public static void TryLaunch(string dir)
    {
        try
        {
            var exe = Path.Combine(dir, ExeName);
            // Shell execute starts the program as a separate process with the install folder as
            // its working directory; a missing file or a start error is ignored.
            if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Takes the first embedded resource whose name ends with payload.zip, case-insensitively, so
    /// its namespace prefix does not matter, and unpacks it over dir.
    /// </summary>
    static void ExtractPayload(string dir, Action<int> onPct)
    {
        var asm = Assembly.GetExecutingAssembly();
        Stream? src = null;
        foreach (var res in asm.GetManifestResourceNames())
            if (res.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase)) { src = asm.GetManifestResourceStream(res); break; }
        if (src == null) throw new Exception("安装包损坏：找不到内置载荷 payload.zip");

        // The trailing separator (the system's) keeps a sibling such as "C:\App2" from passing the
        // prefix check for "C:\App".
        var baseDir = dir.EndsWith(Path.DirectorySeparatorChar.ToString()) ? dir : dir + Path.DirectorySeparatorChar;
        using (src)
        using (var zip = new ZipArchive(src, ZipArchiveMode.Read))
        {
            var total = zip.Entries.Count;
            var i = 0;
            foreach (var e in zip.Entries)
            {
                i++;
                // Progress fires on every 20th entry and on the last one; with 45 entries it
                // reports 44, 88 and 100.
                if (i % 20 == 0 || i == total) onPct(i * 100 / Math.Max(1, total));
                // Resolving the combined path collapses ..\ segments and keeps rooted names, so an
                // entry such as ..\x.dll lands outside baseDir and is rejected before anything is
                // written.
                var target = Path.GetFullPath(Path.Combine(baseDir, e.FullName));
                if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("安装包内含非法路径：" + e.FullName);
                // An entry with an empty Name is a directory entry, a name ending in a slash, and
                // only creates its folder.
                if (string.IsNullOrEmpty(e.Name)) { Directory.CreateDirectory(target); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // FileMode.Create truncates an existing file, so a reinstall replaces each file in
                // place; files that are not in the payload remain.
                using (var s = e.Open())
                using (var f = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                    s.CopyTo(f);
                // Keeps the archive's timestamps; a failure here loses only the timestamp.
                try { File.SetLastWriteTime(target, e.LastWriteTime.LocalDateTime); } catch { }
            }
        }
    }

    /// <summary>
    /// The script finds its own folder from its path, so it works wherever it was installed; its
    /// process, shortcut, Start Menu and registry names are literals mirroring ExeName,
    /// ShortcutName, AppName and RegPath.
    /// </summary>
    static void WriteUninstaller(string dir)
    {
        // 卸载脚本：杀进程 → 删快捷方式/注册表 → 延迟删除安装目录
        var ps = string.Join("\r\n", new[] {
            "$ErrorActionPreference = 'SilentlyContinue'",
            "$dir = Split-Path -Parent $MyInvocation.MyCommand.Path",
            "Get-Process YueReader | Stop-Process -Force",
            "Start-Sleep -Milliseconds 500",
            "Remove-Item -LiteralPath (Join-Path ([Environment]::GetFolderPath('DesktopDirectory')) '月独.lnk') -Force",
            "Remove-Item -LiteralPath (Join-Path $env:APPDATA 'Microsoft\\Windows\\Start Menu\\Programs\\月独') -Recurse -Force",
            @"Remove-Item -LiteralPath 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Uninstall\YueReader' -Recurse -Force",
            @"$wipe = ""Start-Sleep -Seconds 2; Remove-Item -LiteralPath '$dir' -Recurse -Force""",
            @"Start-Process powershell -WindowStyle Hidden -ArgumentList @('-NoProfile','-ExecutionPolicy','Bypass','-Command', $wipe)",
        });
        // The BOM matters because Windows PowerShell reads a script without one in the system code
        // page, which would garble the Chinese names; the folder itself is removed by a second
        // hidden PowerShell after a 2 s wait.
        File.WriteAllText(Path.Combine(dir, "uninstall.ps1"), ps + "\r\n", new System.Text.UTF8Encoding(true));
    }

    /// <summary>
    /// Requires the extracted main executable, so a payload without it fails the install here,
    /// before the registry entry is written.
    /// </summary>
    static void CreateShortcuts(string dir, bool desktop)
    {
        var exe = Path.Combine(dir, ExeName);
        if (!File.Exists(exe)) throw new Exception("解压后找不到主程序：" + exe);

        Directory.CreateDirectory(StartMenuDir);
        // 开始菜单:启动 + 卸载入口
        MakeLink(Path.Combine(StartMenuDir, ShortcutName), exe, dir);
        // The uninstall shortcut starts Windows PowerShell by its full System32 path and runs the
        // script with -File and Bypass, so the execution policy does not block it.
        MakeLink(Path.Combine(StartMenuDir, "卸载 月独.lnk"),
                 Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                   @"WindowsPowerShell\v1.0\powershell.exe"),
                 dir, $"-NoProfile -ExecutionPolicy Bypass -File \"{Path.Combine(dir, "uninstall.ps1")}\"");

        if (desktop) MakeLink(DesktopLink, exe, dir);
    }

    /// <summary>用 WshShell COM 创建 .lnk(不依赖额外 NuGet)。</summary>
    static void MakeLink(string linkPath, string target, string workDir, string? args = null)
    {
        // Late-bound COM through dynamic; if WScript.Shell is missing or any call throws, the
        // shortcut is skipped without an error.
        try
        {
            var t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) return;
            dynamic shell = Activator.CreateInstance(t)!;
            dynamic lnk = shell.CreateShortcut(linkPath);
            lnk.TargetPath = target;
            lnk.WorkingDirectory = workDir;
            if (!string.IsNullOrEmpty(args)) lnk.Arguments = args!;
            // Uses icon index 0 of the target, so the uninstall shortcut shows PowerShell's icon.
            lnk.IconLocation = target + ",0";
            lnk.Description = "月独 1.0.0";
            lnk.Save();
        }
        catch { }
    }

    /// <summary>
    /// Writes the Add/Remove Programs entry under HKCU, visible only to the installing user;
    /// CreateSubKey opens an existing key, so a reinstall overwrites the values.
    /// </summary>
    static void WriteRegistry(string dir)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RegPath);
        if (k == null) return;
        var exe = Path.Combine(dir, ExeName);
        k.SetValue("DisplayName", "月独 1.0.0");
        k.SetValue("DisplayVersion", AppVersion);
        k.SetValue("Publisher", Publisher);
        k.SetValue("InstallLocation", dir);
        k.SetValue("DisplayIcon", exe + ",0");
        k.SetValue("UninstallString", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe")
            + $" -NoProfile -ExecutionPolicy Bypass -File \"{Path.Combine(dir, "uninstall.ps1")}\"");
        // The quiet command is the same as the normal one, since the script never prompts.
        k.SetValue("QuietUninstallString", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            @"WindowsPowerShell\v1.0\powershell.exe")
            + $" -NoProfile -ExecutionPolicy Bypass -File \"{Path.Combine(dir, "uninstall.ps1")}\"");
        // NoModify and NoRepair tell Windows to offer only removal for this entry.
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is in kilobytes and is measured after extraction, so it counts the
        // installed files.
        k.SetValue("EstimatedSize", EstimateKb(dir), RegistryValueKind.DWord);
    }

    /// <summary>
    /// Sums file sizes recursively, skipping unreadable files, and returns 0 if the walk fails; 150
    /// MB gives 153600, and the clamp keeps the int cast from overflowing.
    /// </summary>
    static int EstimateKb(string dir)
    {
        try
        {
            long total = 0;
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                try { total += new FileInfo(f).Length; } catch { }
            return (int)Math.Min(int.MaxValue, total / 1024);
        }
        catch { return 0; }
    }

    /// <summary>检测 WebView2 运行时是否已安装(通过注册表 GUID)。</summary>
    static bool HasWebView2()
    {
        // Machine-wide installs are checked in both registry views, then a per-user install, then
        // the runtime folders; a key counts only with a non-empty pv value.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2Client);
                if (k != null && !string.IsNullOrEmpty(k.GetValue("pv") as string)) return true;
            }
            catch { }
        }
        // 用户级安装
        try
        {
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + WebView2Client);
            if (k != null && !string.IsNullOrEmpty(k.GetValue("pv") as string)) return true;
        }
        catch { }
        // 直接看目录
        foreach (var pf in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            try { if (Directory.Exists(Path.Combine(pf, "Microsoft", "EdgeWebView", "Application"))) return true; } catch { }
        // Every probe swallows access errors, so a denied key just falls through to the next
        // check.
        return false;
    }

    static void EnsureWebView2(string dir, Action<int, string> p)
    {
        // A missing bootstrapper only yields a notice; the install still succeeds.
        if (HasWebView2()) { p(96, "WebView2 运行时已存在"); return; }
        // The bootstrapper is looked for among the extracted files, so it must ship inside
        // payload.zip under assets.
        var bootstrapper = Path.Combine(dir, "assets", "MicrosoftEdgeWebview2Setup.exe");
        if (!File.Exists(bootstrapper)) { p(96, "提示：未检测到 WebView2 运行时，首次启动可能需要联网安装"); return; }
        p(92, "正在安装 WebView2 运行时（可能需要一两分钟）…");
        try
        {
            // No shell and no window, with a wait of up to 10 minutes; success is judged by
            // detecting the runtime again, not by the exit code.
            var psi = new ProcessStartInfo(bootstrapper, "/silent /install") { UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            proc?.WaitForExit(600000);
        }
        catch { }
        p(97, HasWebView2() ? "WebView2 运行时安装完成" : "WebView2 运行时安装未成功，可稍后手动安装");
    }
}
