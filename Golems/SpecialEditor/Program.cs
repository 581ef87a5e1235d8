using System.Windows.Forms;

namespace Golems.WinForms.Editors;

internal static class Program
{
    /// <summary>
    ///  The main entry point of the special-graphics editor.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new VgaSpecialEditorForm());
    }
}
