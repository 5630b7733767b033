/*
 * Tests the installer three ways. It calls Installer.Run directly and checks the files, uninstall
 * script and per-user registry entry left behind. It runs YueSetup.exe under mono with its own
 * XDG_DATA_HOME and then starts the installed reader. It drives SetupForm's controls while Dialogs
 * answers its message boxes. Each install goes into a fresh Reader.Temp() folder or data home.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using YueSetup;

namespace YueReader.Tests
{
    public class InstallerTests
    {
        static readonly string Setup = Path.Combine(AppContext.BaseDirectory, "YueSetup.exe");

        /// <summary>
        /// Runs exe under mono with args after the quoted path. Stdin and stdout are piped so the
        /// test can type into it and read from it. XDG_DATA_HOME is set to dataHome, so each run
        /// has its own data folder.
        /// </summary>
        static Process Mono(string exe, string args, string dataHome)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            return Process.Start(psi);
        }

        [Fact]
        public void RunInstallsThePayloadWithUninstallerAndKey()
        {
            string dir = Path.Combine(Reader.Temp(), "YueReader");
            var progress = new List<Tuple<int, string>>();
            // Each progress report is kept as a (percent, message) pair, so their order and the
            // final step can be checked below.
            Assert.True(Installer.Run(dir, desktopShortcut: true, launchAfter: false, progress: (p, m) => progress.Add(Tuple.Create(p, m))));

            foreach (var file in new[] { "YueReader.exe", "Newtonsoft.Json.dll", "wwwroot/index.html", "wwwroot/js/bridge.js" })
                Assert.True(File.Exists(Path.Combine(dir, file)), file);
            byte[] script = File.ReadAllBytes(Path.Combine(dir, "uninstall.ps1"));
            // The script must begin with the UTF-8 byte order mark EF BB BF.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, script.Take(3));
            Assert.Contains("Remove-Item", System.Text.Encoding.UTF8.GetString(script));
            using (var key = Registry.CurrentUser.OpenSubKey(Installer.RegPath))
            {
                Assert.Equal(dir, key.GetValue("InstallLocation"));
                Assert.Equal("月独 1.0.0", key.GetValue("DisplayName"));
                Assert.EndsWith("-File \"" + Path.Combine(dir, "uninstall.ps1") + "\"", (string)key.GetValue("UninstallString"));
                Assert.True((int)key.GetValue("EstimatedSize") > 0);
            }
            Assert.Contains(progress, p => p.Item2.Contains("WebView2"));
            // The last report must be exactly 100 with the completion message, so no step may
            // report after it.
            Assert.Equal(Tuple.Create(100, "安装完成"), progress.Last());
        }

        [Fact]
        public void SilentInstallGoesToTheDefaultFolderAndTheReaderStartsThere()
        {
            string data = Reader.Temp();
            using (var setup = Mono(Setup, "/S", data))
            {
                Assert.True(setup.WaitForExit(60000));
                Assert.Equal(0, setup.ExitCode);
            }
            // With /S and no folder given, the test expects the install under Programs/YueReader
            // inside the data home it passed.
            string reader = Path.Combine(data, "Programs", "YueReader", "YueReader.exe");
            using (var started = Mono(reader, "", data))
            {
                // The page asks for its own document, which came in the payload, once its window shows it.
                System.Threading.Tasks.Task.Delay(30000).ContinueWith(_ => { try { started.Kill(); } catch { } });
                // Starting line with the placeholder prefix makes the first pass type the app URL.
                // After that, each output line starting with that prefix gets a 200 ms pause and
                // the URL again. The loop ends at a line holding <title>, or at null once the 30 s
                // kill closes the output.
                string line = "(no app page";
                do
                {
                    if (line.StartsWith("(no app page")) { System.Threading.Thread.Sleep(200); started.StandardInput.WriteLine("https://yueapp.local/index.html"); started.StandardInput.Flush(); }
                } while ((line = started.StandardOutput.ReadLine()) != null && !line.Contains("<title>"));
                started.Kill();
                Assert.Contains("月独", line);
            }
            // A data home under /dev/null cannot hold directories, because /dev/null is a device
            // file, so the long silent switch must fail with exit code 1.
            using (var refused = Mono(Setup, "--silent", "/dev/null/data"))
            {
                Assert.True(refused.WaitForExit(60000));
                Assert.Equal(1, refused.ExitCode);
            }
        }

        [Fact]
        public void WindowChecksThePathInstallsAndOffersToStart()
        {
            var form = Ui.Run(() => { var f = new SetupForm(); f.Show(); return f; });
            var path = Ui.Run(() => form.Controls.OfType<TextBox>().Single());
            var go = Ui.Run(() => form.Controls.OfType<Button>().Single(b => b.Text == "开始安装"));
            var bar = Ui.Run(() => form.Controls.OfType<ProgressBar>().Single());
            Func<string, Control> labelled = start => Ui.Run(() => form.Controls.OfType<Label>().Single(l => l.Text.StartsWith(start)));
            long payload;
            using (var s = typeof(SetupForm).Assembly.GetManifestResourceStream("YueSetup.payload.zip")) payload = s.Length;
            // The size label is the payload length times 2.6, in whole MB, truncated. A
            // 10485760-byte payload gives 27262976 / 1048576 = 26, so the label must start with
            // 需要约 26 MB.
            Assert.StartsWith("需要约 " + (int)(payload * 2.6 / 1024 / 1024) + " MB", labelled("需要约").Text);
            Assert.Equal(Installer.DefaultDir, path.Text);

            // A path of only a space must count as no choice and get the message checked below.
            Ui.Post(() => { path.Text = " "; go.PerformClick(); });
            Assert.Equal("请先选择安装位置。", Dialogs.Message("月独"));
            Ui.Post(() => { path.Text = "/dev/null/YueReader"; go.PerformClick(); });
            Assert.StartsWith("安装失败：", Dialogs.Message("月独"));
            // After the failed install the start button must be enabled again.
            Assert.True(Ui.Until(() => go.Enabled));

            string dir = Path.Combine(Reader.Temp(), "YueReader");
            // Closing the window while it installs waits for the install.
            Ui.Post(() => { path.Text = dir; go.PerformClick(); form.Close(); });
            Assert.Equal("月独 安装完成。\n\n现在启动吗？", Dialogs.Message("月独", "Yes"));
            Assert.Equal(100, Ui.Run(() => bar.Value));
            Assert.True(Ui.Until(() => form.IsDisposed));
            string exe = Path.Combine(dir, "YueReader.exe");
            // The launched reader is found by reading each process's /proc/<pid>/cmdline for the
            // exe path. Processes that exit or cannot be read count as no match.
            var launched = Ui.Until(() => Process.GetProcesses().FirstOrDefault(p => { try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(exe); } catch { return false; } }));
            Assert.NotNull(launched);
            launched.Kill();
        }
    }
}
