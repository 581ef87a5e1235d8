using System;
using System.Windows.Forms;

namespace Golems.WinForms;

internal static class Program
{
    /// <summary>
    ///  The main entry point for the application.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // To customize application configuration such as set high DPI settings or default font,
        // see https://aka.ms/applicationconfiguration.
        ApplicationConfiguration.Initialize();
        // Runs the message loop until the main form closes.
        Application.Run(new GameForm());
    }
}
