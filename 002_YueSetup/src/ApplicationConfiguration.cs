namespace YueSetup;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before any window is created; these settings throw afterwards.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.SetDefaultFont(new System.Drawing.Font(new System.Drawing.FontFamily("Microsoft YaHei UI"), 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point));
    }
}
