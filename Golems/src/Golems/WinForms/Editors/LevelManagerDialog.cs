/*
 * Lets the user edit a list of levels in a dialog, working directly on Levels. SelectedIndex is
 * stored in a field until the dialog loads, then OnLoad applies it to the list box. OnFormClosing
 * copies the list's selection back into the field. Every edit changes Levels, then UpdateList
 * rebuilds the list box, selects a row and refreshes which buttons are enabled.
 */
using Golems.Data;

namespace Golems.WinForms.Editors;

/// <summary>
/// Lets the levels of a file be put in another order, added, duplicated and deleted. The caller
/// fills Levels and SelectedIndex and reads them back after OK.
/// </summary>
internal sealed class LevelManagerDialog : Form
{
    private readonly ListBox _listBox;
    /// <summary>
    /// Holds the selection while the dialog is not visible, both before it is shown and after it
    /// closes.
    /// </summary>
    private int _selectedIndex = -1;

    public LevelManagerDialog()
    {
        // The size comes first, so that the controls anchored to it stay where they are placed.
        ClientSize = new Size(372, 316);

        _listBox = new ListBox
        {
            Location = new Point(8, 8),
            Size = new Size(264, 300),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            IntegralHeight = false,
        };
        _listBox.SelectedIndexChanged += (sender, e) => UpdateButtons();

        MoveUpButton = AddButton("Move &Up", 8, (sender, e) => MoveSelectedLevel(-1));
        MoveDownButton = AddButton("Move &Down", 38, (sender, e) => MoveSelectedLevel(1));
        AddButton("&New", 80, (sender, e) => InsertLevel(Level.Empty));
        // This runs only when a row is selected, because UpdateButtons enables Duplicate only
        // then. It inserts the same Level value again, just after the selected one.
        DuplicateButton = AddButton("D&uplicate", 110, (sender, e) => InsertLevel(Levels[_listBox.SelectedIndex]));
        DeleteButton = AddButton("De&lete", 140, (sender, e) => DeleteSelectedLevel());

        var okButton = AddButton("OK", 254, null);
        okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        okButton.DialogResult = DialogResult.OK;
        var cancelButton = AddButton("Cancel", 284, null);
        cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        cancelButton.DialogResult = DialogResult.Cancel;

        AcceptButton = okButton;
        CancelButton = cancelButton;
        MinimumSize = new Size(300, 250);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(_listBox);
    }

    public List<Level> Levels { get; } = new();

    /// <summary>
    /// The list's selection while the dialog is shown; the one it was closed with afterwards.
    /// </summary>
    public int SelectedIndex
    {
        get => Visible ? _listBox.SelectedIndex : _selectedIndex;
        set
        {
            _selectedIndex = value;

            if (Visible)
            {
                _listBox.SelectedIndex = value;
            }
        }
    }

    internal Button MoveUpButton { get; }

    internal Button MoveDownButton { get; }

    internal Button DuplicateButton { get; }

    internal Button DeleteButton { get; }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Fills the list and applies the selection the caller set before showing the dialog; an
        // out-of-range value selects nothing.
        UpdateList(_selectedIndex);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Saved here so that SelectedIndex still gives the user's choice once the form is no
        // longer visible.
        _selectedIndex = _listBox.SelectedIndex;
        base.OnFormClosing(e);
    }

    private Button AddButton(string text, int y, EventHandler? click)
    {
        var button = new Button
        {
            Text = text,
            Location = new Point(280, y),
            Size = new Size(84, 25),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };

        if (click != null)
        {
            button.Click += click;
        }

        Controls.Add(button);
        return button;
    }

    /// <summary>
    /// The Up and Down buttons are enabled only where the move stays in range. For example, index 2
    /// with delta -1 removes the level and reinserts it at 1, and the selection follows it.
    /// </summary>
    private void MoveSelectedLevel(int delta)
    {
        var index = _listBox.SelectedIndex;
        var level = Levels[index];
        Levels.RemoveAt(index);
        Levels.Insert(index + delta, level);
        UpdateList(index + delta);
    }

    /// <summary>
    /// A new level goes after the selected one, or last when none is selected.
    /// </summary>
    private void InsertLevel(Level level)
    {
        // With nothing selected, SelectedIndex is -1, so index becomes 0 and is then changed to
        // Count.
        var index = _listBox.SelectedIndex + 1;

        if (index == 0)
        {
            index = Levels.Count;
        }

        Levels.Insert(index, level);
        UpdateList(index);
    }

    private void DeleteSelectedLevel()
    {
        var index = _listBox.SelectedIndex;
        Levels.RemoveAt(index);
        // Keeps the selection at the same position, or on the new last level. Deleting the only
        // level gives -1, so nothing is selected.
        UpdateList(int.Min(index, Levels.Count - 1));
    }

    private void UpdateList(int selectedIndex)
    {
        _listBox.BeginUpdate();
        _listBox.Items.Clear();

        for (var i = 0; i < Levels.Count; i++)
        {
            // Numbers are 1-based list positions and are recomputed on every rebuild, so they stay
            // in sequence after moves and deletions.
            _listBox.Items.Add($"{i + 1}. {new string(Levels[i].GetAsciiLevelName()).TrimEnd()}");
        }

        _listBox.EndUpdate();
        _listBox.SelectedIndex = selectedIndex >= 0 && selectedIndex < Levels.Count ? selectedIndex : -1;
        // Called directly as well, because the list box raises SelectedIndexChanged only when the
        // index actually changes, for example not when it stays -1.
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var index = _listBox.SelectedIndex;
        MoveUpButton.Enabled = index > 0;
        MoveDownButton.Enabled = index >= 0 && index < Levels.Count - 1;
        DuplicateButton.Enabled = index >= 0;
        DeleteButton.Enabled = index >= 0;
    }
}
