using System.Windows.Forms;

namespace Golems.Tests;

internal static class FileDialogs
{
    /// <summary>
    /// Types the path into a Mono file dialog and confirms it. The dialog starts in the folder it
    /// used last, which may be gone, so it is moved to the given folder first; that folder must list
    /// no image, as Mono's thumbnail thread deadlocks with a move or a close. The click comes from a
    /// timer of its own, so that the caller's answering timer still ticks for any message box it shows.
    /// </summary>
    public static void Accept(Form dialog, string folder, string path)
    {
        var view = dialog.Controls.Cast<Control>().First(c => c.GetType().Name == "MWFFileView");
        view.GetType().GetMethod("ChangeDirectory", [typeof(object), typeof(string)])!.Invoke(view, [null, folder]);
        var label = dialog.Controls.OfType<Label>().First(l => l.Text == "File name:");
        dialog.Controls.OfType<ComboBox>().OrderBy(c => Math.Abs(c.Top - label.Top)).First().Text = path;
        var click = new System.Windows.Forms.Timer { Interval = 1 };
        click.Tick += (_, _) =>
        {
            click.Dispose();
            ((IButtonControl)dialog.AcceptButton!).PerformClick();
        };
        click.Start();
    }
}
