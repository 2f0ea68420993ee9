namespace FlightKit.Desktop;

/// <summary>
/// The part of the generated ApplicationConfiguration that net48 has: visual styles and
/// GDI-based text rendering by default.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
