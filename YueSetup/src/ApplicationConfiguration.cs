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
        // PerMonitorV2 DPI awareness comes from app.manifest, and SetupForm sets its own font (net48 has
        // neither Application.SetHighDpiMode nor SetDefaultFont).
    }
}
