namespace Golems.WinForms.Editors;

/// <summary>
/// A menu item that can be copied into a context menu, where the copy acts as the original.
/// </summary>
internal class ToolStripMenuItem2 : ToolStripMenuItem
{
    /// <summary>
    /// The copy shows the original's text, shortcut and state as they are now, and clicking it
    /// clicks the original, so both menus share one handler.
    /// </summary>
    public ToolStripMenuItem2 Clone()
    {
        var item = new ToolStripMenuItem2
        {
            Text = Text,
            Image = Image,
            Enabled = Enabled,
            Checked = Checked,
            ShortcutKeys = ShortcutKeys,
            ShortcutKeyDisplayString = ShortcutKeyDisplayString,
        };
        item.Click += (sender, e) => PerformClick();
        return item;
    }
}
