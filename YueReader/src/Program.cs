/*
 * Starts the Windows Forms app by setting visual styles and the text-rendering default, then
 * running MainForm with the command-line arguments until it closes.
 */
using System;
using System.Windows.Forms;

namespace YueReader
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Must run before any form is created, since the text-rendering default cannot be
            // changed once a window exists.
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm(args));
        }
    }
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // PerMonitorV2 DPI awareness comes from app.manifest (net48 has no Application.SetHighDpiMode).
        }
    }
}
