// To learn more about WinForms application customization, see https://learn.microsoft.com/dotnet/desktop/winforms/application-configuration

using System.Windows.Forms;

/// <summary>
/// Applied once at startup, before any form is created, so every window picks up these settings.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Initializes the application's default font and high DPI mode.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // SystemAware scales by the primary monitor's DPI at startup and does not rescale when a
        // window moves to a monitor with a different DPI.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
