// To learn more about WinForms application customization, see https://learn.microsoft.com/dotnet/desktop/winforms/application-configuration

using System.Windows.Forms;

/// <summary>
/// Applied once at startup, before any form is created, so every window picks up these settings.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Initializes the application's visual styles and text rendering; net48 has no high DPI mode call.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
