namespace Golems.WinForms.Editors;

internal static class Program
{
    /// <summary>
    ///  The level editor's entry point: the editor is a main window of its own.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new LevelEditorForm(null, GameKind.Golems));
    }
}
