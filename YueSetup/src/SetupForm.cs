/*
 * A fixed-size WinForms dialog that collects the install folder and the shortcut and launch
 * options, then runs Installer.Run on a thread-pool thread while marshalling its progress back to
 * the bar and status label. The _busy flag ties the pieces together: it blocks a second start and
 * cancels closing while the install runs. Afterwards the form either shows the error and allows a
 * retry, or offers to launch the program and closes.
 */
using System.Reflection;

namespace YueSetup;

internal sealed class SetupForm : Form
{
    /// <summary>
    /// True only between the start and end of the background install; DoInstall and FormClosing
    /// read it.
    /// </summary>
    bool _busy;
    readonly TextBox _path = new();
    readonly CheckBox _desktop = new();
    readonly CheckBox _launch = new();
    readonly ProgressBar _bar = new();
    readonly Label _status = new();
    readonly Button _go = new();
    readonly Button _close = new();
    readonly Label _space = new();

    public SetupForm()
    {
        Text = "月独 安装程序";
        Font = new Font("Microsoft YaHei UI", 9f);
        ClientSize = new Size(560, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(250, 248, 244);

        var title = new Label { Text = "月独", Font = new Font("Microsoft YaHei UI", 22f, FontStyle.Bold),
                                ForeColor = Color.FromArgb(38, 34, 30), AutoSize = true, Location = new Point(28, 24) };
        var sub = new Label { Text = "跨平台电子书阅读器 · v1.0.0", ForeColor = Color.FromArgb(120, 112, 104),
                              AutoSize = true, Location = new Point(32, 70) };
        var separator = new Label { BorderStyle = BorderStyle.Fixed3D, Height = 2, Width = 504, Location = new Point(28, 100) };

        var lbl = new Label { Text = "安装位置", ForeColor = Color.FromArgb(90, 84, 78), AutoSize = true,
                              Location = new Point(28, 120) };
        _path.Location = new Point(28, 142); _path.Width = 400;
        _path.Text = Installer.DefaultDir;
        var browse = new Button { Text = "浏览…", Location = new Point(438, 141), Size = new Size(94, 26) };
        browse.Click += (s, e) =>
        {
            using var d = new FolderBrowserDialog { Description = "选择 月独 的安装目录", SelectedPath = _path.Text };
            // A chosen folder gets a YueReader subfolder unless it already has that name, so
            // D:\Apps becomes D:\Apps\YueReader.
            if (d.ShowDialog(this) == DialogResult.OK)
                _path.Text = Path.GetFileName(d.SelectedPath) == "YueReader" ? d.SelectedPath : Path.Combine(d.SelectedPath, "YueReader");
        };

        _desktop.Text = "创建桌面快捷方式";
        _desktop.Location = new Point(28, 182); _desktop.AutoSize = true; _desktop.Checked = true;
        _launch.Text = "安装完成后启动 月独";
        _launch.Location = new Point(180, 182); _launch.AutoSize = true; _launch.Checked = true;

        _space.Location = new Point(28, 212); _space.AutoSize = true;
        _space.ForeColor = Color.FromArgb(120, 112, 104);

        _bar.Location = new Point(28, 246); _bar.Size = new Size(504, 18);
        _bar.Style = ProgressBarStyle.Continuous;

        _status.Location = new Point(28, 272); _status.AutoSize = true;
        _status.ForeColor = Color.FromArgb(90, 84, 78);
        _status.Text = $"将安装到 {Installer.DefaultDir}";

        _go.Text = "开始安装";
        _go.Size = new Size(120, 34); _go.Location = new Point(300, 316);
        _go.FlatStyle = FlatStyle.System;
        // An async void handler; DoInstall's own _busy check keeps repeated clicks from starting a
        // second run.
        _go.Click += async (s, e) => await DoInstall();

        _close.Text = "退出";
        _close.Size = new Size(100, 34); _close.Location = new Point(432, 316);
        _close.FlatStyle = FlatStyle.System;
        _close.Click += (s, e) => Close();
        // Like 退出, the title bar's close waits for a running install: the install reports to this window.
        FormClosing += (s, e) => e.Cancel = _busy;

        Controls.AddRange(new Control[] { title, sub, separator, lbl, _path, browse, _desktop, _launch,
                                          _space, _bar, _status, _go, _close });

        // 预估所需空间
        _space.Text = $"需要约 {PayloadMb()} MB 磁盘空间（含离线朗读与词典数据）";
    }

    /// <summary>
    /// Estimates disk use as 2.6 times the compressed payload in MB, so a 50 MB payload gives 130;
    /// a missing or unreadable resource gives 120.
    /// </summary>
    private static int PayloadMb()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var res in asm.GetManifestResourceNames())
                if (res.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase))
                    using (var s = asm.GetManifestResourceStream(res))
                        return (int)(s!.Length * 2.6 / 1024d / 1024d);
        }
        catch { }
        return 120;
    }

    private async Task DoInstall()
    {
        if (_busy) return;
        var dir = _path.Text.Trim();
        // An empty path is refused; GetFullPath checks only the syntax, so existence and write
        // access are left to the install itself.
        if (dir.Length == 0) { MessageBox.Show(this, "请先选择安装位置。", "月独", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
        try { Path.GetFullPath(dir); } catch { MessageBox.Show(this, "安装路径不合法。", "月独", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }

        _busy = true;
        // The install button, exit button and path box are locked for the run; the checkboxes stay
        // enabled, but the desktop box is read once, when the worker starts.
        _go.Enabled = _close.Enabled = false;
        _path.Enabled = false;

        // Launch is asked about afterwards on the UI thread when its box is ticked, so launchAfter
        // stays false. Progress is marshalled with Invoke, so the status is set before Run returns
        // and the failure box reads it, and clamped to 0–100, because the bar throws outside its
        // default range.
        var ok = await Task.Run(() => Installer.Run(dir, _desktop.Checked, launchAfter: false,
            progress: (pct, msg) => Invoke(new Action(() => { _bar.Value = Math.Max(0, Math.Min(100, pct)); _status.Text = msg; }))));

        // The exit button becomes a close button; after a failure the install button is enabled
        // again so the user can change the path and retry.
        _busy = false;
        _close.Enabled = true;
        _close.Text = "关闭";
        if (!ok)
        {
            _go.Enabled = true;
            MessageBox.Show(this, _status.Text, "月独", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        _status.Text = "已安装到 " + dir;
        // Launching is offered only when its box is ticked and the user confirms; the form closes
        // either way.
        if (_launch.Checked && MessageBox.Show(this, "月独 安装完成。\n\n现在启动吗？", "月独",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            Installer.TryLaunch(dir);
        Close();
    }
}
