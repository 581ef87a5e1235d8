/*
 * Hosts the level editor window. It keeps every level of one levels file, shows one of them in the
 * editor control, and keeps the item combo box, property grid, menus and title in step with that
 * control's events. Each recorded change pushes a full copy of the levels array onto an undo
 * stack. The bottom entry of that stack is the state after New or Load, and a saved marker on the
 * stack decides whether the title shows a modified star. File and graphics reads and writes run
 * through BusyWork, and graphics files are looked up in the levels directory before the game
 * directory. The editor's LevelChanging and LevelChanged events are expected to bracket each edit,
 * so the selections before and after it can be stored with the snapshot.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Golems.Data;
using Golems.WinForms.IO;
using Golems.WinForms.Properties;
using static Golems.WinForms.Editors.LevelEditorControl;

namespace Golems.WinForms.Editors;

partial class LevelEditorForm : Form
{
    #region Buffers

    /// <summary>
    /// Undo entries, newest on top. The bottom entry is the baseline pushed by ClearUndo and is
    /// never undone, so CanUndo needs at least two entries. Undo pushes entries onto the redo
    /// stack, and any new recorded change clears that stack.
    /// </summary>
    private readonly Stack<Undo> _undos = new();
    private readonly Stack<Undo> _redos = new();

    #endregion

    #region Undo/Redo

    /// <summary>
    /// Level index to return to on undo when it differs from the shown one. It is set only around a
    /// Manage change; otherwise AddUndo uses _levelIndex.
    /// </summary>
    private int? _undoLevelIndex;
    /// <summary>
    /// Selections captured just before and just after the current change. LevelChanging fills the
    /// first and LevelChanged the second, and both are cleared once the entry is recorded.
    /// </summary>
    private LevelItem[]? _undoChangeSelectedItems;
    private LevelItem[]? _redoChangeSelectedItems;
    /// <summary>
    /// True while the form itself replaces the editor's level (ApplyUndo, LoadLevel), so the change
    /// events this raises record no undo entry.
    /// </summary>
    private bool _suppressUndo;
    /// <summary>
    /// Key of the top undo entry. A new change with a structurally equal key replaces that entry
    /// instead of adding one, which merges a run of similar edits. The undo timer, saving and
    /// applying undo all clear it.
    /// </summary>
    private object[]? _undoKey;
    /// <summary>
    /// Value of _undos.Count at the last save, or 0 when the contents cannot match a saved file.
    /// IsModified compares it to the current count.
    /// </summary>
    private int _savedMarker;

    /// <summary>
    /// Records the current levels as a new undo entry. control is refocused when the entry is
    /// undone or redone, and undoKey groups edits for merging. Does nothing while _suppressUndo is
    /// set.
    /// </summary>
    private void AddUndo(Control? control, object[]? undoKey)
    {
        if (_suppressUndo)
        {
            return;
        }

        // Matching key: the previous entry is popped so the new one takes its place. Undo then
        // restores the entry below, reverting the whole run of merged edits at once.
        if (_undoKey != null && undoKey != null && StructuralEquals(_undoKey, undoKey))
        {
            _undos.Pop();
        }
        else
        {
            _undoKey = undoKey;
        }

        // Restarting the timer makes each merge window last 2000 ms from the latest edit, not from
        // the first one.
        _undoTimer.Stop();
        _undoTimer.Start();

        // If merging popped the entry that was current at save time, the marker now points past
        // the stack. Example: saved at count 3, a merged edit pops to 2 and pushes back to 3;
        // without resetting the marker to 0, the changed levels would look saved.
        if (_savedMarker > _undos.Count)
        {
            _savedMarker = 0;
        }

        // The levels array is copied because LevelChanged writes the edited level into _levels in
        // place. The property-grid row path is kept only when the grid was the active control.
        _undos.Push(new(
            _levels.AsSpan().ToArray(),
            _undoLevelIndex ?? _levelIndex, _undoChangeSelectedItems,
            _levelIndex, _redoChangeSelectedItems,
            control == _propertyGrid ? _selectedGridItemPath : null,
            control));

        // A new change branches the history, so the redo entries no longer apply.
        _redos.Clear();
        UpdateUndoRedo();

        UpdateText();
    }

    /// <summary>
    /// Empties the history and pushes the current levels as the baseline entry. Callers follow it
    /// with MarkSaved or MarkUnsaved to set the marker. Because the key is null, the next edit
    /// cannot merge into the baseline.
    /// </summary>
    private void ClearUndo()
    {
        _undos.Clear();
        AddUndo(null, null);
    }

    /// <summary>
    /// Restores a snapshot. data supplies the levels, levelIndex and selectedItems give the level
    /// and selection to show, and controls gives the grid row and control to focus. Undo passes the
    /// entry below together with the popped entry's before-state; redo passes a single entry for
    /// all of these.
    /// </summary>
    private void ApplyUndo(Undo data, int levelIndex, LevelItem[]? selectedItems, Undo controls)
    {
        // Recording is suppressed because setting the editor's level and selection below raises
        // change events.
        _suppressUndo = true;

        // Copied so that later in-place edits of _levels leave the stored snapshot intact.
        _levels = data.Levels.AsSpan().ToArray();
        _levelIndex = levelIndex;

        Level level = _levels[_levelIndex];
        _levelEditor.Level = level;

        if (selectedItems != null)
        {
            _levelEditor.SelectedItems.Set(selectedItems);
            _levelEditor.EnsureVisible(selectedItems);
        }
        else
        {
            _levelEditor.SelectedItems.Clear();
        }

        if (controls.PropertyGridSelectedGridItemPath != null)
        {
            _propertyGrid.SelectGridItemByPath(controls.PropertyGridSelectedGridItemPath);
        }

        controls.Control?.Focus();

        _suppressUndo = false;
        // Clearing the key makes the next edit start a fresh entry instead of merging into, and
        // popping, the restored one.
        _undoKey = null;
    }

    /// <summary>
    /// Refreshes the Undo and Redo enabled state after the stacks change.
    /// </summary>
    private void UpdateUndoRedo()
    {
        _undoMenuItem.Enabled = CanUndo;
        _redoMenuItem.Enabled = CanRedo;
    }

    /// <summary>
    /// Compares undo keys element by element, recursing into any object[]. Since LevelItem[] is
    /// also an object[], selection arrays compare by their items, not by reference. Other values
    /// use Equals, and null equals only null. Example: [2, editor, a, a] and [2, editor, b, b],
    /// where a and b hold the same items, are equal; arrays of different lengths are not.
    /// </summary>
    internal static bool StructuralEquals(object? undoKey1, object? undoKey2)
    {
        if (undoKey1 is object[] array1 && undoKey2 is object[] array2)
        {
            if (array1.Length != array2.Length)
            {
                return false;
            }

            for (int i = 0; i < array1.Length; i++)
            {
                if (!StructuralEquals(array1[i], array2[i]))
                {
                    return false;
                }
            }

            return true;
        }

        if (undoKey1 == null)
        {
            return undoKey2 == null;
        }
        if (undoKey2 == null)
        {
            return false;
        }

        return undoKey1.Equals(undoKey2);
    }

    /// <summary>
    /// One history entry: the full levels array after a change, plus what to show on either side of
    /// it. The Undo pair is the level and selection before the change, used when this entry is
    /// undone. The Redo pair is the state after it, used when the entry is redone.
    /// </summary>
    private readonly struct Undo
    {
        public readonly Level[] Levels;
        public readonly int UndoLevelIndex;
        public readonly LevelItem[]? UndoSelectedItems;
        public readonly int RedoLevelIndex;
        public readonly LevelItem[]? RedoSelectedItems;
        /// <summary>
        /// Path of the property-grid row to reselect on undo or redo; null unless the grid made the
        /// change.
        /// </summary>
        public readonly string[]? PropertyGridSelectedGridItemPath;
        /// <summary>
        /// Control to refocus; null when focus was not on a direct child of the form.
        /// </summary>
        public readonly Control? Control;

        public Undo(
            Level[] levels,
            int undoLevelIndex, LevelItem[]? undoSelectedItems,
            int redoLevelIndex, LevelItem[]? redoSelectedItems,
            string[]? propertyGridSelectedGridItemPath,
            Control? control)
        {
            Levels = levels;
            UndoLevelIndex = undoLevelIndex;
            UndoSelectedItems = undoSelectedItems;
            RedoLevelIndex = redoLevelIndex;
            RedoSelectedItems = redoSelectedItems;
            PropertyGridSelectedGridItemPath = propertyGridSelectedGridItemPath;
            Control = control;
        }
    }

    /// <summary>
    /// Marks the current top entry as the saved state. Clearing the key stops the next edit from
    /// merging into, and so popping, that entry.
    /// </summary>
    private void MarkSaved()
    {
        _undoKey = null;
        _savedMarker = _undos.Count;

        UpdateText();
    }

    /// <summary>
    /// A marker of 0 never equals the count, which is at least 1 after ClearUndo, so the title
    /// shows modified until the next save.
    /// </summary>
    private void MarkUnsaved()
    {
        _undoKey = null;
        _savedMarker = 0;

        UpdateText();
    }
    #endregion

    #region Files

    /// <summary>
    /// Game directory. Graphics are looked up here when they are not found beside the levels file,
    /// and Locate sets it.
    /// </summary>
    private string? _gameDirectoryPath;
    private GameKind _gameKind;
    /// <summary>
    /// Path, directory and name of the current levels file; all three are null for a new, unsaved
    /// file.
    /// </summary>
    private string? _levelsFilePath;
    private string? _levelsDirectoryPath;
    private string? _levelsFileName;

    /// <summary>
    /// Characters not allowed in file names; Export replaces them when it builds a file name from a
    /// level name.
    /// </summary>
    private static readonly SearchValues<char> _invalidFileNameChars = SearchValues.Create(Path.GetInvalidFileNameChars());

    /// <summary>
    /// Finds a data file in the levels directory first, then in the game directory if the file is
    /// not there. File.Exists(null) is false, so with no levels directory the search goes straight
    /// to the game directory. With no game directory the levels-directory path is returned even if
    /// the file does not exist, and null is returned when neither directory is known.
    /// </summary>
    private string? GetFilePath(string fileName)
    {
        string? filePath = null;

        if (_levelsDirectoryPath != null)
        {
            filePath = Path.Combine(_levelsDirectoryPath, fileName);
        }
        if (!File.Exists(filePath) && _gameDirectoryPath != null)
        {
            filePath = Path.Combine(_gameDirectoryPath, fileName);
        }

        return filePath;
    }

    #endregion

    #region Levels

    /// <summary>
    /// All levels of the open file; _levelIndex is the one shown in the editor. LevelChanged writes
    /// edits back into this array.
    /// </summary>
    private Level[] _levels = Array.Empty<Level>();
    private int _levelIndex = -1;

    #endregion

    #region State

    /// <summary>
    /// Path of the selected property-grid row, stored with undo entries made from the grid.
    /// </summary>
    private string[] _selectedGridItemPath = Array.Empty<string>();
    /// <summary>
    /// Set while the editor's selection is being copied into the combo box, so the commit handler
    /// does not push it back to the editor.
    /// </summary>
    private bool _levelEditorSelectionChanging;
    /// <summary>
    /// Set while the combo box drop-down is open; commits wait until it closes.
    /// </summary>
    private bool _ignoreSelectionChangeCommitted;
    /// <summary>
    /// Set while a combo box choice is being applied to the editor, so the editor's selection event
    /// does not call the commit handler again.
    /// </summary>
    private bool _comboBoxSelectionChanging;

    #endregion

    #region Initialization

    /// <summary>
    /// Metal view and the initial view display start on. The title and Game menu are filled here,
    /// before OnLoad creates the first level.
    /// </summary>
    public LevelEditorForm(string? gameDirectoryPath, GameKind gameKind)
    {
        InitializeComponent();

        _metalMenuItem.Checked = true;
        _initialViewMenuItem.Checked = true;

        _gameDirectoryPath = gameDirectoryPath;
        _gameKind = gameKind;

        UpdateText();
        UpdateGameMenu();
    }

    /// <summary>
    /// Sizes the window to a multiple of 320×164 that fits the working area with one step to spare.
    /// Example: a 1920×1040 area gives min(6, 6) − 1 = 5, so the window becomes 1600×820 with
    /// editor zoom 4. A 1280×720 area gives 3, so 960×492 with zoom 2. Below 2 the designer size is
    /// kept.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        CenterToScreen();

        Rectangle workingArea = Screen.FromControl(this).WorkingArea;
        int zoom = int.Min(workingArea.Width / 320, workingArea.Height / 164) - 1;
        if (zoom > 1)
        {
            Width = 320 * zoom;
            Height = 164 * zoom;
            CenterToScreen();
            _levelEditor.Zoom = zoom - 1;
        }

        // Goes through the New handler to set up the levels, undo baseline and saved marker.
        // Nothing counts as modified yet, so no save prompt appears.
        HandleNewMenuItemClicked(_newMenuItem, EventArgs.Empty);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Modified whenever the undo stack's height differs from its height at the last save, so
    /// undoing back to the saved entry clears the star again.
    /// </summary>
    private bool IsModified => _savedMarker != _undos.Count;

    private bool CanUndo => _undos.Count > 1;

    private bool CanRedo => _redos.Count > 0;

    /// <summary>
    /// Clipboard and ordering commands need the editor to have focus; the editor's Enter and Leave
    /// handlers refresh them when focus moves.
    /// </summary>
    private bool CanCut => ActiveControl == _levelEditor && _levelEditor.SelectedItems.Count > 0;

    private bool CanCopy => ActiveControl == _levelEditor && _levelEditor.SelectedItems.Count > 0;

    private bool CanPaste => ActiveControl == _levelEditor;

    private bool CanDelete => ActiveControl == _levelEditor && _levelEditor.SelectedItems.Count > 0;

    private bool CanSelectAll => ActiveControl == _levelEditor;

    private bool CanDeselect => ActiveControl == _levelEditor;

    /// <summary>
    /// Select Previous/Next step through the combo box, which has no single current item when
    /// several items are selected.
    /// </summary>
    private bool CanSelectPrevious => _levelEditor.SelectedItems.Count <= 1;

    private bool CanSelectNext => _levelEditor.SelectedItems.Count <= 1;

    private bool CanMoveBackward => ActiveControl == _levelEditor && _levelEditor.CanMoveItemsBackward;

    private bool CanMoveForward => ActiveControl == _levelEditor && _levelEditor.CanMoveItemsForward;

    #endregion

    #region File

    /// <summary>
    /// Closing is cancelled when the user cancels the save prompt or the save fails.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!SaveIfUnsaved())
        {
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    /// <summary>
    /// Resets to one empty level with no file. Graphics are dropped so they are loaded again for
    /// the new level.
    /// </summary>
    private void HandleNewMenuItemClicked(object sender, EventArgs e)
    {
        if (!SaveIfUnsaved())
        {
            return;
        }

        _levelsFilePath = null;
        _levelsDirectoryPath = null;
        _levelsFileName = null;

        _levelEditor.VgaGround = null;
        _levelEditor.VgaSpecial = null;

        _levels = [Level.Empty];
        _levelIndex = -1;
        LoadLevel(0);
        ClearUndo();
        MarkSaved();
    }

    private void HandleLoadMenuItemClicked(object sender, EventArgs e)
    {
        if (!SaveIfUnsaved())
        {
            return;
        }

        string levelsFilePath;
        using (OpenFileDialog dialog = new())
        {
            dialog.Title = "Load Levels";
            dialog.Filter = "Level files|*.DAT";

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            levelsFilePath = dialog.FileName;
        }

        string fileName = Path.GetFileName(levelsFilePath);

        Level[] levels;

        try
        {
            // All levels are read and decoded inside BusyWork. Any exception is shown and leaves
            // the current file and levels unchanged.
            levels = this.BusyWork(() =>
            {
                using FileStream stream = new(levelsFilePath, FileMode.Open, FileAccess.Read);
                return Level.ReadLevelsFrom(stream).ToArray();
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, $"Failed to Load {fileName}", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string? previousLevelsDirectoryPath = _levelsDirectoryPath;
        _levelsFilePath = levelsFilePath;
        _levelsDirectoryPath = Path.GetDirectoryName(levelsFilePath);
        _levelsFileName = fileName;

        // Graphics are resolved relative to the levels directory first, so they are dropped when
        // that directory changes.
        if (_levelsDirectoryPath != previousLevelsDirectoryPath)
        {
            _levelEditor.VgaGround = null;
            _levelEditor.VgaSpecial = null;
        }

        bool emptyFile = false;

        // A file with no levels still gets one empty level to edit. It is marked unsaved because
        // the levels in memory differ from the file.
        if (levels.Length == 0)
        {
            levels = [Level.Empty];
            emptyFile = true;
        }

        _levels = levels;
        _levelIndex = -1;
        LoadLevel(0);
        ClearUndo();

        if (emptyFile)
        {
            MarkUnsaved();
        }
        else
        {
            MarkSaved();
        }
    }

    private void HandleSaveMenuItemClicked(object sender, EventArgs e)
    {
        Save(saveAs: false);
    }

    private void HandleSaveAsMenuItemClicked(object sender, EventArgs e)
    {
        Save(saveAs: true);
    }

    private void HandleCloseMenuItemClicked(object sender, EventArgs e)
    {
        Close();
    }

    #endregion

    #region Edit

    /// <summary>
    /// Moves the top entry to the redo stack and restores the entry below it, shown with the moved
    /// entry's before-state. Example: with [A0, A1, A2], A2 goes to redo, A1's levels come back,
    /// and the level and selection shown are the ones A2 stored from before its change.
    /// </summary>
    private void HandleUndoMenuItemClicked(object sender, EventArgs e)
    {
        Undo data = _undos.Pop();
        _redos.Push(data);

        ApplyUndo(_undos.Peek(), data.UndoLevelIndex, data.UndoSelectedItems, data);
        UpdateUndoRedo();

        UpdateText();
    }

    /// <summary>
    /// Moves the top redo entry back onto the undo stack and restores that entry's levels with its
    /// after-state.
    /// </summary>
    private void HandleRedoMenuItemClicked(object sender, EventArgs e)
    {
        Undo data = _redos.Pop();
        _undos.Push(data);

        ApplyUndo(data, data.RedoLevelIndex, data.RedoSelectedItems, data);
        UpdateUndoRedo();

        UpdateText();
    }

    private void HandleCutMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.CutItems();
    }

    private void HandleCopyMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.CopyItems();
    }

    /// <summary>
    /// PasteItems throws InvalidDataException when the clipboard does not hold level items; other
    /// exceptions are not caught here.
    /// </summary>
    private void HandlePasteMenuItemClicked(object sender, EventArgs e)
    {
        try
        {
            _levelEditor.PasteItems();
        }
        catch (InvalidDataException)
        {
            MessageBox.Show(this, "The clipboard does not contain level items.", "Clipboard", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void HandleDeleteMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.DeleteItems();
    }

    private void HandleSelectAllMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.SelectedItems.AddAll();
    }

    private void HandleDeselectMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.SelectedItems.Clear();
    }

    /// <summary>
    /// Steps backward through the combo box items and wraps from the first item to the last; with
    /// nothing selected it starts at the last item. Setting SelectedIndex in code does not raise
    /// SelectionChangeCommitted, so the handler is called directly to update the editor. Example:
    /// with 5 items, index 0 moves to 4.
    /// </summary>
    private void HandleSelectPreviousMenuItemClicked(object sender, EventArgs e)
    {
        ComboBox.ObjectCollection items = _comboBox.Items;

        if (_levelEditor.SelectedItems.Count == 0)
        {
            if (items.Count > 0)
            {
                _comboBox.SelectedIndex = items.Count - 1;
                HandleComboBoxSelectionChangeCommitted(_comboBox, EventArgs.Empty);
            }
            return;
        }

        int index = _comboBox.SelectedIndex;
        _comboBox.SelectedIndex = index == 0 ? items.Count - 1 : index - 1;
        HandleComboBoxSelectionChangeCommitted(_comboBox, EventArgs.Empty);
    }

    /// <summary>
    /// Same as Select Previous in the other direction: it starts at the first item and wraps from
    /// the last item to 0.
    /// </summary>
    private void HandleSelectNextMenuItemClicked(object sender, EventArgs e)
    {
        ComboBox.ObjectCollection items = _comboBox.Items;

        if (_levelEditor.SelectedItems.Count == 0)
        {
            if (items.Count > 0)
            {
                _comboBox.SelectedIndex = 0;
                HandleComboBoxSelectionChangeCommitted(_comboBox, EventArgs.Empty);
            }
            return;
        }

        int index = _comboBox.SelectedIndex;
        _comboBox.SelectedIndex = index == items.Count - 1 ? 0 : index + 1;
        HandleComboBoxSelectionChangeCommitted(_comboBox, EventArgs.Empty);
    }

    private void HandleMoveBackwardMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.MoveItemsBackward();
    }

    private void HandleMoveForwardMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.MoveItemsForward();
    }

    /// <summary>
    /// The picker needs the ground graphics. If they cannot be loaded and no game directory is
    /// known, the user is asked to locate the game, which loads them again. AddGadget and AddPiece
    /// return null when the level is full.
    /// </summary>
    private void HandleAddPieceGadgetMenuItemClicked(object sender, EventArgs e)
    {
        LoadGraphics();

        VgaGround? vgaGround = _levelEditor.VgaGround;
        if (vgaGround == null)
        {
            if (_gameDirectoryPath == null)
            {
                HandleLocateMenuItemClicked(_locateMenuItem, e);
            }

            vgaGround = _levelEditor.VgaGround;
            if (vgaGround == null)
            {
                MessageBox.Show(this, "Graphics could not be loaded.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        using LevelItemPickerDialog dialog = new(vgaGround);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (dialog.Gadget)
        {
            if (_levelEditor.AddGadget((byte)dialog.Id) == null)
            {
                MessageBox.Show(this, "The level already contains the maximum number of gadgets.", "Oh No!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        else
        {
            if (_levelEditor.AddPiece((byte)dialog.Id) == null)
            {
                MessageBox.Show(this, "The level already contains the maximum number of pieces.", "Oh No!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    private void HandleAddMetalMenuItemClicked(object sender, EventArgs e)
    {
        if (_levelEditor.AddMetal() == null)
        {
            MessageBox.Show(this, "The level already contains the maximum number of metal areas.", "Oh No!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// X-ray and metal view exclude each other: checking one unchecks the other, whose own handler
    /// then updates the editor. Both may be off at once.
    /// </summary>
    private void HandleXrayMenuItemCheckedChanged(object sender, EventArgs e)
    {
        if (_xrayMenuItem.Checked)
        {
            _metalMenuItem.Checked = false;
        }
        _levelEditor.Xray = _xrayMenuItem.Checked;
    }

    private void HandleMetalMenuItemCheckedChanged(object sender, EventArgs e)
    {
        if (_metalMenuItem.Checked)
        {
            _xrayMenuItem.Checked = false;
        }
        _levelEditor.ShowMetals = _metalMenuItem.Checked;
    }

    private void HandleInitialViewMenuItemCheckedChanged(object sender, EventArgs e)
    {
        _levelEditor.ShowInitialView = _initialViewMenuItem.Checked;
    }

    private void HandleZoomInMenuItemClicked(object sender, EventArgs e)
    {
        _levelEditor.Zoom += 1;
    }

    private void HandleZoomOutMenuItemClicked(object sender, EventArgs e)
    {
        // Zoom never goes below 1.
        _levelEditor.Zoom = int.Max(1, _levelEditor.Zoom - 1);
    }

    #endregion

    #region Levels

    /// <summary>
    /// Rebuilds the level list below the second separator on every opening. Old entries are removed
    /// from the end, then one entry is added per level, tagged with its index and checked for the
    /// shown level. Ampersands are doubled so they show as text instead of marking access keys.
    /// </summary>
    private void HandleLevelsMenuOpening(object sender, EventArgs e)
    {
        ToolStripItemCollection items = _levelsMenu.DropDownItems;

        for (int i = items.Count - 1; items[i] != _levelsMenuSeparator2; i--)
        {
            items.RemoveAt(i);
        }

        for (int i = 0; i < _levels.Length; i++)
        {
            ToolStripMenuItem item = new()
            {
                Tag = i,
                Text = new string(_levels[i].GetAsciiLevelName()).Replace("&", "&&")
            };
            item.Click += HandleLevelMenuItemClicked;
            items.Add(item);

            if (i == _levelIndex)
            {
                item.Checked = true;
            }
        }
    }

    /// <summary>
    /// Replaces only the shown level with a .LVL file, asking first unless the level has no used
    /// items. Unlike LoadLevel, the new level is set without suppressing undo, so the replacement
    /// goes through the normal change handlers.
    /// </summary>
    private void HandleImportMenuItemClicked(object sender, EventArgs e)
    {
        if (!IsEmpty() && MessageBox.Show(this, "The current level will be replaced.", "Replacing Level", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }

        string levelFilePath;
        using (OpenFileDialog dialog = new())
        {
            dialog.Title = "Import Level";
            dialog.Filter = "Level files|*.LVL";

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            levelFilePath = dialog.FileName;
        }

        Level level;

        try
        {
            level = this.BusyWork(() =>
            {
                using FileStream stream = new(levelFilePath, FileMode.Open, FileAccess.Read);

                // The file must be exactly Level.Size bytes: ReadExactly throws if it is shorter,
                // and the length check rejects anything longer.
                Span<byte> buffer = stackalloc byte[Level.Size];

                stream.ReadExactly(buffer);
                if (stream.Length != buffer.Length)
                {
                    throw new InvalidDataException();
                }

                return Level.ReadFrom(buffer);
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Failed to Import Level", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        _levelEditor.Level = level;

        // True when every piece, metal and gadget entry is marked unused.
        bool IsEmpty()
        {
            ReadOnlySpan<ImmutableArray<LevelItem>> itemLists =
                [ImmutableArray<LevelItem>.CastUp(_levelEditor.PieceItems),
                 ImmutableArray<LevelItem>.CastUp(_levelEditor.MetalItems),
                 ImmutableArray<LevelItem>.CastUp(_levelEditor.GadgetItems)];

            foreach (ImmutableArray<LevelItem> items in itemLists)
            {
                foreach (LevelItem item in items)
                {
                    if (!item.Unused)
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Suggests a file name from the level name, with invalid characters replaced by '_' and
    /// surrounding spaces trimmed. A blank name leaves the dialog's name empty. Example: the name
    /// "A/B " suggests "A_B.LVL".
    /// </summary>
    private void HandleExportMenuItemClicked(object sender, EventArgs e)
    {
        char[] nameChars = _levelEditor.Level.GetAsciiLevelName();

        for (int i = 0; i < nameChars.Length; i++)
        {
            if (_invalidFileNameChars.Contains(nameChars[i]))
            {
                nameChars[i] = '_';
            }
        }

        string? fileName = new string(nameChars).Trim();
        fileName = fileName.Length > 0 ? fileName + ".LVL" : null;

        string levelFilePath;
        using (SaveFileDialog dialog = new())
        {
            dialog.Title = "Export Level";
            dialog.FileName = fileName;
            dialog.Filter = "Level files|*.LVL";

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            levelFilePath = dialog.FileName;
        }

        try
        {
            this.BusyWork(() =>
            {
                // The whole level is written to the ReplacementFile before Commit; if writing
                // throws, Commit is never reached.
                using (var file = new ReplacementFile(levelFilePath))
                {
                    Span<byte> buffer = stackalloc byte[Level.Size];
                    _levelEditor.Level.WriteTo(buffer);
                    file.Stream.Write(buffer);

                    file.Commit();
                }
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Failed to Export Level", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Lets the user edit the level list in a dialog, then loads the chosen level and records a
    /// single undo entry for the whole change. The entry stores the old level index and selection
    /// as its before-state and the new ones as its after-state, so undo returns to the level that
    /// was shown.
    /// </summary>
    private void HandleManageMenuItemClicked(object sender, EventArgs e)
    {
        Level[] levels;
        int levelIndex;

        using (LevelManagerDialog dialog = new())
        {
            dialog.Text = _levelsFileName ?? "?.DAT";

            foreach (Level level in _levels)
            {
                dialog.Levels.Add(level);
            }
            dialog.SelectedIndex = _levelIndex;

            if (dialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            List<Level> levelsList = new();
            foreach (Level level in dialog.Levels)
            {
                levelsList.Add(level);
            }
            levels = levelsList.ToArray();
            levelIndex = dialog.SelectedIndex;
        }

        // An empty result still leaves one empty level, and a negative selected index shows level
        // 0.
        if (levels.Length == 0)
        {
            levels = [Level.Empty];
        }

        _undoLevelIndex = _levelIndex;
        SelectedItemCollection selectedItems = _levelEditor.SelectedItems;

        int i = 0;
        LevelItem[] undoChangeSelectedItems = new LevelItem[selectedItems.Count];
        foreach (LevelItem item in selectedItems)
        {
            undoChangeSelectedItems[i] = item;
            i++;
        }
        _undoChangeSelectedItems = undoChangeSelectedItems;

        _levels = levels;
        _levelIndex = -1;
        LoadLevel(levelIndex >= 0 ? levelIndex : 0);

        selectedItems = _levelEditor.SelectedItems;

        i = 0;
        LevelItem[] redoChangeSelectedItems = new LevelItem[selectedItems.Count];
        foreach (LevelItem item in selectedItems)
        {
            redoChangeSelectedItems[i] = item;
            i++;
        }
        _redoChangeSelectedItems = redoChangeSelectedItems;

        // Pushed with no key, so it never merges with a neighbouring edit. The temporary before
        // and after fields are cleared afterwards so later edits fall back to the defaults.
        AddUndo(null, null);
        _undoLevelIndex = null;
        _undoChangeSelectedItems = null;
        _redoChangeSelectedItems = null;
    }

    /// <summary>
    /// Shows the level stored in the clicked item's Tag. LoadLevel suppresses undo, so switching
    /// levels is not an undo step.
    /// </summary>
    private void HandleLevelMenuItemClicked(object sender, EventArgs e)
    {
        int index = (int)((ToolStripMenuItem) sender).Tag!;
        if (index == _levelIndex)
        {
            return;
        }

        LoadLevel(index);
    }

    #endregion

    #region Tools

    /// <summary>
    /// Opens or reuses the game window and passes it the levels held in memory, unsaved edits
    /// included, starting at the shown level. If no directory is known, the user picks one, and it
    /// becomes the levels directory.
    /// </summary>
    private async void HandlePlayMenuItemClicked(object sender, EventArgs e)
    {
        string? directoryPath = _levelsDirectoryPath ?? _gameDirectoryPath;
        if (directoryPath == null)
        {
            using (FolderBrowserDialog dialog = new())
            {
                dialog.Description = "Locate Game Files";
                dialog.UseDescriptionForTitle = true;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                directoryPath = dialog.SelectedPath;
            }

            _levelsDirectoryPath = directoryPath;
            LoadGraphics();
        }

        GameForm? gameForm = null;
        // The first open GameForm is reused; if it is hidden, a new window is created instead.
        foreach (Form form in Application.OpenForms)
        {
            if (form is GameForm openGameForm)
            {
                gameForm = openGameForm;
                break;
            }
        }

        if (gameForm == null || !gameForm.Visible)
        {
            gameForm = new GameForm();
            gameForm.Show();
        }

        if (gameForm.WindowState == FormWindowState.Minimized)
        {
            gameForm.WindowState = FormWindowState.Normal;
        }
        gameForm.Activate();

        await gameForm.LoadLevelsAsync(directoryPath, _levels, new(_gameDirectoryPath, _gameKind, _levelIndex, true));
    }

    #endregion

    #region Game

    private void HandleOfficialMenuItemClicked(object sender, EventArgs e)
    {
        _gameKind = GameKind.Official;

        UpdateGameMenu();
    }

    private void HandleCustomizedMenuItemClicked(object sender, EventArgs e)
    {
        _gameKind = GameKind.Customized;

        UpdateGameMenu();
    }

    private void HandleGolemsMenuItemClicked(object sender, EventArgs e)
    {
        _gameKind = GameKind.Golems;

        UpdateGameMenu();
    }

    /// <summary>
    /// Sets the game directory and kind from the chosen game file. The name is compared in upper
    /// case: MAIN.DAT means Official, CSTM.DAT Customized, and any other name Golems. Graphics are
    /// then dropped and loaded again from the new location.
    /// </summary>
    private void HandleLocateMenuItemClicked(object sender, EventArgs e)
    {
        string filePath;
        using (OpenFileDialog dialog = new())
        {
            dialog.Filter = "Game files|MAIN.DAT;CSTM.DAT;GOLEMS.DAT";

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            filePath = dialog.FileName;
        }

        _gameDirectoryPath = Path.GetDirectoryName(filePath);

        string fileName = Path.GetFileName(filePath).ToUpperInvariant();
        _gameKind = fileName switch
        {
            "MAIN.DAT" => GameKind.Official,
            "CSTM.DAT" => GameKind.Customized,
            _ => GameKind.Golems,
        };
        UpdateGameMenu();

        _levelEditor.VgaGround = null;
        _levelEditor.VgaSpecial = null;
        LoadGraphics();
    }

    #endregion

    /// <summary>
    /// Focus moving into or out of the editor changes every Can* property based on ActiveControl,
    /// so these commands are re-evaluated on both events.
    /// </summary>
    private void HandleLevelEditorEntered(object sender, EventArgs e)
    {
        _cutMenuItem.Enabled = CanCut;
        _copyMenuItem.Enabled = CanCopy;
        _pasteMenuItem.Enabled = CanPaste;
        _deleteMenuItem.Enabled = CanDelete;
        _selectAllMenuItem.Enabled = CanSelectAll;
        _deselectMenuItem.Enabled = CanDeselect;
        _moveBackwardMenuItem.Enabled = CanMoveBackward;
        _moveForwardMenuItem.Enabled = CanMoveForward;
    }

    private void HandleLevelEditorLeft(object sender, EventArgs e)
    {
        _cutMenuItem.Enabled = CanCut;
        _copyMenuItem.Enabled = CanCopy;
        _pasteMenuItem.Enabled = CanPaste;
        _deleteMenuItem.Enabled = CanDelete;
        _selectAllMenuItem.Enabled = CanSelectAll;
        _deselectMenuItem.Enabled = CanDeselect;
        _moveBackwardMenuItem.Enabled = CanMoveBackward;
        _moveForwardMenuItem.Enabled = CanMoveForward;
    }

    /// <summary>
    /// Captures the selection before an edit as the before-state of its undo entry. Skipped while
    /// the form itself sets the level.
    /// </summary>
    private void HandleLevelEditorLevelChanging(object sender, EventArgs e)
    {
        if (!_suppressUndo)
        {
            SelectedItemCollection selectedItems = _levelEditor.SelectedItems;
            int i = 0;

            LevelItem[] undoChangeSelectedItems = new LevelItem[selectedItems.Count];
            foreach (LevelItem item in selectedItems)
            {
                undoChangeSelectedItems[i] = item;
                i++;
            }

            _undoChangeSelectedItems = undoChangeSelectedItems;
        }
    }

    private void HandleLevelEditorLevelChanged(object sender, LevelChangedEventArgs e)
    {
        Level level = _levelEditor.Level;

        // The editor's level is written back into the levels array in place, which is why undo
        // entries copy the array.
        _levels[_levelIndex] = level;

        UpdateText();

        // Tries again after every change to load whichever graphics are not loaded yet.
        if (_levelEditor.VgaGround == null || _levelEditor.VgaSpecial == null)
        {
            LoadGraphics();
        }

        // When items changed, the combo box is brought back in step. Unused items are removed,
        // then pieces, metals and gadgets are walked in that order. Each used item that is not at
        // its position is inserted there, so the list follows that order.
        if ((e.Changes & (LevelChanges.Pieces | LevelChanges.Metals | LevelChanges.Gadgets)) != 0)
        {
            for (int i = _comboBox.Items.Count - 1; i >= 0; i--)
            {
                LevelItem item = (LevelItem) _comboBox.Items[i]!;
                if (item.Unused)
                {
                    _comboBox.Items.RemoveAt(i);
                }
            }

            int index = 0;
            ReadOnlySpan<ImmutableArray<LevelItem>> itemLists =
                [ImmutableArray<LevelItem>.CastUp(_levelEditor.PieceItems),
                 ImmutableArray<LevelItem>.CastUp(_levelEditor.MetalItems),
                 ImmutableArray<LevelItem>.CastUp(_levelEditor.GadgetItems)];
            foreach (ImmutableArray<LevelItem> items in itemLists)
            {
                foreach (LevelItem item in items)
                {
                    if (!item.Unused)
                    {
                        if (index >= _comboBox.Items.Count || _comboBox.Items[index] != item)
                        {
                            _comboBox.Items.Insert(index, item);
                        }
                        index++;
                    }
                }
            }
        }

        if (!_suppressUndo)
        {
            if (e.Changes != 0)
            {
                SelectedItemCollection selectedItems = _levelEditor.SelectedItems;
                int i = 0;

                LevelItem[] redoChangeSelectedItems = new LevelItem[selectedItems.Count];
                foreach (LevelItem item in selectedItems)
                {
                    redoChangeSelectedItems[i] = item;
                    i++;
                }

                _redoChangeSelectedItems = redoChangeSelectedItems;

                // When the selection is unchanged, both sides share one array.
                if (_redoChangeSelectedItems.AsSpan().SequenceEqual(_undoChangeSelectedItems!))
                {
                    _redoChangeSelectedItems = _undoChangeSelectedItems;
                }

                // Only a direct child of the form is remembered for refocusing.
                Control? control = ActiveControl;
                if (control?.Parent != this)
                {
                    control = null;
                }

                // The key is the level, the editor and both selections, plus the grid and its row
                // when the grid made the change. Repeated edits with the same selection, or on the
                // same grid row, inside the timer window merge into one entry.
                AddUndo(control, control == _propertyGrid
                    ? [_levelIndex, _levelEditor, _undoChangeSelectedItems, _redoChangeSelectedItems, _propertyGrid, _selectedGridItemPath]
                    : [_levelIndex, _levelEditor, _undoChangeSelectedItems, _redoChangeSelectedItems]);
            }

            // Cleared even when nothing changed, so the next LevelChanging starts fresh.
            _undoChangeSelectedItems = null;
            _redoChangeSelectedItems = null;
        }

        // Reassigning the same objects makes the grid show the changed values.
        _propertyGrid.SelectedObjects = _propertyGrid.SelectedObjects;
    }

    private void HandleLevelEditorPointerMoved(object sender, PointerMovedEventArgs e)
    {
        _pointerStatusLabel.Text = $"{e.X}, {e.Y}";
    }

    private void HandleLevelEditorSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Shows the size of the selection rectangle, or nothing when it has zero width or height.
        _statusLabel.Text = e.Selection is { Width: 0 } or { Height: 0 } ? "" : $"{e.Selection.Width} × {e.Selection.Height}";
        Update();
    }

    /// <summary>
    /// Refreshes the commands, then copies the editor's selection into the combo box and property
    /// grid. Nothing selected shows the level info, one item shows that item, and several items
    /// show a count and are edited together. The flag stops the commit handler from setting the
    /// editor's selection again, but it still forces metal view for a metal item, unless the change
    /// came from the combo box.
    /// </summary>
    private void HandleLevelEditorSelectedItemsChanged(object sender, EventArgs e)
    {
        _cutMenuItem.Enabled = CanCut;
        _copyMenuItem.Enabled = CanCopy;
        _deleteMenuItem.Enabled = CanDelete;
        _deselectMenuItem.Enabled = CanDeselect;
        _selectPreviousMenuItem.Enabled = CanSelectPrevious;
        _selectNextMenuItem.Enabled = CanSelectNext;
        _moveBackwardMenuItem.Enabled = CanMoveBackward;
        _moveForwardMenuItem.Enabled = CanMoveForward;
        _levelEditorSelectionChanging = true;

        int count = _levelEditor.SelectedItems.Count;
        switch (count)
        {
            case 0:
                _comboBox.SelectedItem = null;
                _comboBox.Text = null;
                _propertyGrid.SelectedObject = _levelEditor.Info;
                break;

            case 1:
                _comboBox.SelectedItem = _levelEditor.SelectedItems[0];
                _propertyGrid.SelectedObject = _levelEditor.SelectedItems[0];
                break;

            default:
                _comboBox.SelectedItem = null;
                _comboBox.Text = $"{count} items";
                _propertyGrid.SelectedObjects = [.. _levelEditor.SelectedItems];
                break;
        }

        if (!_comboBoxSelectionChanging)
        {
            HandleComboBoxSelectionChangeCommitted(_comboBox, EventArgs.Empty);
        }

        _levelEditorSelectionChanging = false;
    }

    private void HandleLevelEditorZoomChanged(object sender, EventArgs e)
    {
        _zoomStatusButton.Text = $"{_levelEditor.Zoom}x";
    }

    /// <summary>
    /// While the list is open each highlighted item would commit, so commits are held back.
    /// </summary>
    private void HandleComboBoxDropDownOpened(object sender, EventArgs e)
    {
        _ignoreSelectionChangeCommitted = true;
    }

    /// <summary>
    /// The choice is committed once, when the list closes.
    /// </summary>
    private void HandleComboBoxDropDownClosed(object sender, EventArgs e)
    {
        _ignoreSelectionChangeCommitted = false;
        HandleComboBoxSelectionChangeCommitted(sender, e);
    }

    /// <summary>
    /// Applies the combo box choice. A metal item turns metal view on unless x-ray is on. Unless
    /// the change came from the editor, the editor then selects only that item and scrolls to it.
    /// </summary>
    private void HandleComboBoxSelectionChangeCommitted(object sender, EventArgs e)
    {
        if (_ignoreSelectionChangeCommitted)
        {
            return;
        }

        LevelItem? item = (LevelItem?) _comboBox.SelectedItem;
        if (item == null)
        {
            return;
        }

        if (item is MetalItem && !_xrayMenuItem.Checked)
        {
            _metalMenuItem.Checked = true;
        }

        if (!_levelEditorSelectionChanging)
        {
            _comboBoxSelectionChanging = true;
            _levelEditor.SelectedItems.Set(item);
            _comboBoxSelectionChanging = false;

            _levelEditor.EnsureVisible(item);
        }
    }

    /// <summary>
    /// Selecting the InitialViewCenterX row of the level info turns the initial view display on.
    /// The row path is kept for undo entries.
    /// </summary>
    private void HandlePropertyGridSelectedGridItemChanged(object sender, SelectedGridItemChangedEventArgs e)
    {
        if (_propertyGrid.SelectedObject == _levelEditor.Info)
        {
            if (e.NewSelection?.PropertyDescriptor?.ComponentType == typeof(LevelInfo))
            {
                if (e.NewSelection?.PropertyDescriptor?.Name == "InitialViewCenterX")
                {
                    _initialViewMenuItem.Checked = true;
                }
            }
        }

        _selectedGridItemPath = _propertyGrid.GetSelectedGridItemPath();
    }

    /// <summary>
    /// Builds the context menu on each opening from clones of the Edit menu items: with a selection
    /// it offers Move Backward/Forward, otherwise the Add commands. The strip starts empty, and a
    /// ToolStripDropDown cancels Opening when it has no items, so Cancel is reset.
    /// </summary>
    private void HandleLevelEditorContextMenuOpening(object sender, CancelEventArgs e)
    {
        _levelEditorContextMenu.Items.Add(_undoMenuItem.Clone());
        _levelEditorContextMenu.Items.Add(_redoMenuItem.Clone());
        _levelEditorContextMenu.Items.Add(new ToolStripSeparator());
        _levelEditorContextMenu.Items.Add(_cutMenuItem.Clone());
        _levelEditorContextMenu.Items.Add(_copyMenuItem.Clone());
        _levelEditorContextMenu.Items.Add(_pasteMenuItem.Clone());
        _levelEditorContextMenu.Items.Add(_deleteMenuItem.Clone());

        if (_levelEditor.SelectedItems.Count > 0)
        {
            _levelEditorContextMenu.Items.Add(new ToolStripSeparator());
            _levelEditorContextMenu.Items.Add(_moveBackwardMenuItem.Clone());
            _levelEditorContextMenu.Items.Add(_moveForwardMenuItem.Clone());
        }
        else
        {
            _levelEditorContextMenu.Items.Add(new ToolStripSeparator());
            _levelEditorContextMenu.Items.Add(_addPieceGadgetMenuItem.Clone());
            _levelEditorContextMenu.Items.Add(_addMetalMenuItem.Clone());
        }

        e.Cancel = false;
    }

    /// <summary>
    /// The clones are removed so the next opening starts empty.
    /// </summary>
    private void HandleLevelEditorContextMenuClosed(object sender, ToolStripDropDownClosedEventArgs e)
    {
        _levelEditorContextMenu.Items.Clear();
    }

    /// <summary>
    /// Ends the merge window 2000 ms after the last recorded edit.
    /// </summary>
    private void HandleUndoTimerTicked(object sender, EventArgs e)
    {
        _undoKey = null;
        _undoTimer.Stop();
    }

    #region Update

    private void UpdateGameMenu()
    {
        _officialMenuItem.Checked = _gameKind == GameKind.Official;
        _customizedMenuItem.Checked = _gameKind == GameKind.Customized;
        _golemsMenuItem.Checked = _gameKind == GameKind.Golems;
    }

    /// <summary>
    /// The title shows a star only while modified, then the file name or ?.DAT, then the level
    /// name.
    /// </summary>
    private void UpdateText()
    {
        string mark = IsModified ? "*" : "";
        string fileName = _levelsFileName ?? "?.DAT";
        string levelName = _levelEditor.Info.Name;

        Text = $"{mark}{fileName} - {levelName} - Golems Editor";
    }

    #endregion

    #region IO

    /// <summary>
    /// Shows the level at index without recording an undo step, resets scrolling, and puts the
    /// level info in the grid. Callers set _levels first.
    /// </summary>
    private void LoadLevel(int index)
    {
        _levelIndex = index;
        Level level = _levels[index];

        _suppressUndo = true;
        _levelEditor.Level = level;
        _suppressUndo = false;
        _levelEditor.ResetScrollPosition();

        _propertyGrid.SelectedObject = _levelEditor.Info;
    }

    /// <summary>
    /// Loads the ground and special graphics named by the shown level, each only if not loaded yet
    /// and its id is valid; a special id of 0 loads none. The ground file is read first because the
    /// VGA ground is decoded with it. Any failure is reported and ends the method, so later files
    /// are not tried.
    /// </summary>
    private void LoadGraphics()
    {
        if (_levelsDirectoryPath == null && _gameDirectoryPath == null)
        {
            return;
        }

        byte groundId = _levelEditor.Info.GroundId;
        if (_levelEditor.VgaGround == null && FileNames.IsValidGroundId(groundId))
        {
            string groundFileName = FileNames.GetGroundFileName(groundId);
            string? groundFilePath = GetFilePath(groundFileName);

            Ground ground;
            try
            {
                ground = this.BusyWork(() =>
                {
                    using FileStream stream = new(groundFilePath, FileMode.Open, FileAccess.Read);
                    return Ground.ReadFrom(stream);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, $"Failed to Load {groundFileName}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string vgaGroundFileName = FileNames.GetVgaGroundFileName(groundId);
            string? vgaGroundFilePath = GetFilePath(vgaGroundFileName);

            VgaGround vgaGround;
            try
            {
                vgaGround = this.BusyWork(() =>
                {
                    using FileStream stream = new(vgaGroundFilePath, FileMode.Open, FileAccess.Read);
                    return VgaGround.ReadFrom(stream, ground);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, $"Failed to Load {vgaGroundFileName}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _levelEditor.VgaGround = vgaGround;
        }

        byte specialId = _levelEditor.Info.SpecialId;
        if (_levelEditor.VgaSpecial == null && specialId != 0 && FileNames.IsValidSpecialId(specialId))
        {
            string vgaSpecialFileName = FileNames.GetVgaSpecialFileName(specialId);
            string? vgaSpecialFilePath = GetFilePath(vgaSpecialFileName);

            VgaSpecial vgaSpecial;
            try
            {
                vgaSpecial = this.BusyWork(() =>
                {
                    using FileStream stream = new(vgaSpecialFilePath, FileMode.Open, FileAccess.Read);
                    return VgaSpecial.ReadFrom(stream);
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, $"Failed to Load {vgaSpecialFileName}", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            _levelEditor.VgaSpecial = vgaSpecial;
        }
    }

    /// <summary>
    /// Returns whether the caller may go on: true when nothing is modified, after a successful
    /// save, or when the user answers No. False on Cancel, or when the save is cancelled or fails.
    /// </summary>
    private bool SaveIfUnsaved()
    {
        if (!IsModified)
        {
            return true;
        }

        return MessageBox.Show(this, "Save changes?", "Unsaved Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation) switch
        {
            DialogResult.Yes => Save(saveAs: false),
            DialogResult.No => true,
            DialogResult.Cancel => false,
            _ => throw new UnreachableException(),
        };
    }

    /// <summary>
    /// Writes all levels to the current file, asking for a path when there is none or for Save As.
    /// On success the path is adopted, graphics are reloaded if the directory changed, and the top
    /// undo entry becomes the saved state. Returns false if the dialog is cancelled or writing
    /// throws.
    /// </summary>
    private bool Save(bool saveAs)
    {
        string? levelsFilePath = _levelsFilePath;
        if (levelsFilePath == null || saveAs)
        {
            using (SaveFileDialog dialog = new())
            {
                dialog.Title = "Save Levels";
                dialog.InitialDirectory = _levelsDirectoryPath ?? _gameDirectoryPath;
                dialog.FileName = _levelsFileName;
                dialog.Filter = "Level files|*.DAT";

                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                levelsFilePath = dialog.FileName;
            }
        }

        string fileName = Path.GetFileName(levelsFilePath);

        try
        {
            this.BusyWork(() =>
            {
                using (var file = new ReplacementFile(levelsFilePath))
                {
                    // The writer is disposed before Commit so all compressed output reaches the
                    // stream first; it leaves the stream open for Commit.
                    using (DatFileWriter writer = new(file.Stream, leaveOpen: true))
                    {
                        Span<byte> buffer = stackalloc byte[Level.Size];

                        // Each level is serialized into the same Level.Size buffer and compressed
                        // in order.
                        foreach (Level level in _levels)
                        {
                            level.WriteTo(buffer);
                            writer.Compress(buffer);
                        }
                    }

                    file.Commit();
                }
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, $"Failed to Save {fileName}", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        string? previousLevelsDirectoryPath = _levelsDirectoryPath;
        _levelsFilePath = levelsFilePath;
        _levelsDirectoryPath = Path.GetDirectoryName(levelsFilePath);
        _levelsFileName = fileName;

        if (_levelsDirectoryPath != previousLevelsDirectoryPath)
        {
            _levelEditor.VgaGround = null;
            _levelEditor.VgaSpecial = null;
            LoadGraphics();
        }

        MarkSaved();
        return true;
    }

    #endregion
}
