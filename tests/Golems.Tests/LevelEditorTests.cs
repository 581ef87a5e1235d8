/*
 * Drives the level editor window through its menus, checking the results on disk or in the editor.
 * DialogAnswers answers the modal dialogs a test expects, in the order they open, and lists any
 * other dialog it closes. FileName builds the answers that type a path into a file dialog. Levels
 * are compared as byte arrays written by Level.WriteTo, so every field counts. Files the tests
 * write get new names inside the shared fixture folder, so the placeholder pack the other tests
 * read stays unchanged.
 */
using System.Drawing;
using System.Windows.Forms;
using Golems.Data;
using Golems.PlaceholderData;
using Golems.WinForms;
using Golems.WinForms.Editors;

namespace Golems.Tests;

public class LevelEditorTests(PlaceholderFolder folder) : IClassFixture<PlaceholderFolder>
{
    private string LevelsFilePath => Path.Combine(folder.Path, PlaceholderGame.LevelsFileName);

    [Fact]
    public void EditedLevelIsSavedWithTheChange()
    {
        // File.Copy throws if the target exists, so each test uses its own name in the shared
        // folder.
        var levelsFilePath = Path.Combine(folder.Path, "SAVED.DAT");
        File.Copy(LevelsFilePath, levelsFilePath);

        // One answer, for the Load... dialog; Save writes to the loaded file, so any dialog it
        // opened would appear in Unexpected.
        using var dialogs = new DialogAnswers(FileName(levelsFilePath));
        using var form = OpenEditor();
        Click(form, "File", "Load...");
        var editor = Editor(form);

        // The gadget is added before the pointer ever moves over the level.
        editor.Info.ReleaseRate = 77;
        var gadget = editor.AddGadget(1);
        Click(form, "File", "Save");

        var levels = ReadLevels(levelsFilePath);
        Assert.Equal(3, levels.Length);
        Assert.Equal(77, levels[0].ReleaseRate);
        Assert.Equal(gadget!.Position, new Point(levels[0].Gadgets[gadget.Index].X, levels[0].Gadgets[gadget.Index].Y));
        Assert.Equal(1, levels[0].Gadgets[gadget.Index].Id);
        Assert.Empty(dialogs.Unexpected);
    }

    [Fact]
    public void UndoAndRedoRestoreTheLevel()
    {
        // No answers are queued, so any dialog Undo or Redo shows is counted as unexpected.
        using var dialogs = new DialogAnswers();
        using var form = OpenEditor();
        var editor = Editor(form);
        var before = Bytes(editor.Level);

        editor.AddMetal();
        var after = Bytes(editor.Level);
        Assert.NotEqual(before, after);

        Click(form, "Edit", "Undo");
        Assert.Equal(before, Bytes(editor.Level));
        Click(form, "Edit", "Redo");
        Assert.Equal(after, Bytes(editor.Level));
        Assert.Empty(dialogs.Unexpected);
    }

    [Fact]
    public void ExportedLevelIsImportedUnchanged()
    {
        var levelFilePath = Path.Combine(folder.Path, "EXPORTED.LVL");

        // Answers are consumed in order: the Load..., Export... and Import... file dialogs.
        using var dialogs = new DialogAnswers(FileName(LevelsFilePath), FileName(levelFilePath), FileName(levelFilePath));
        using var form = OpenEditor();
        Click(form, "File", "Load...");
        var editor = Editor(form);
        var level = Bytes(ReadLevels(LevelsFilePath)[0]);

        Click(form, "Levels", "Export...");
        // Bytes fills a 2048-byte array, so this also requires the exported file to be exactly
        // 2048 bytes long.
        Assert.Equal(level, File.ReadAllBytes(levelFilePath));

        Click(form, "File", "New");
        Assert.NotEqual(level, Bytes(editor.Level));
        Click(form, "Levels", "Import...");
        Assert.Equal(level, Bytes(editor.Level));
        Assert.Empty(dialogs.Unexpected);
    }

    [Fact]
    public void ManageReordersTheLevels()
    {
        var levelsFilePath = Path.Combine(folder.Path, "MANAGED.DAT");
        File.Copy(LevelsFilePath, levelsFilePath);
        var levels = ReadLevels(levelsFilePath);

        // The second answer moves level 0 below level 1, giving the order 1, 0, 2 that the saved
        // file is checked against.
        using var dialogs = new DialogAnswers(FileName(levelsFilePath), dialog =>
        {
            var manager = (LevelManagerDialog)dialog;
            manager.SelectedIndex = 0;
            manager.MoveDownButton.PerformClick();
            manager.AcceptButton!.PerformClick();
        });
        using var form = OpenEditor();
        Click(form, "File", "Load...");
        Click(form, "Levels", "Manage");

        // The moved level stays the one being edited.
        Assert.Equal(Bytes(levels[0]), Bytes(Editor(form).Level));
        Click(form, "File", "Save");
        Assert.Equal(new[] { levels[1], levels[0], levels[2] }.Select(Bytes), ReadLevels(levelsFilePath).Select(Bytes));
        Assert.Empty(dialogs.Unexpected);
    }

    [Fact]
    public void PlayHandsTheLevelsToTheGameWindow()
    {
        using var dialogs = new DialogAnswers(FileName(LevelsFilePath));
        using var form = OpenEditor();
        Click(form, "File", "Load...");
        Editor(form).Info.Name = "PLAYED";

        Click(form, "Tools", "Play...");
        // Single fails unless Play opened exactly one game window; using disposes it even when an
        // assertion fails.
        using var gameForm = Application.OpenForms.OfType<GameForm>().Single();

        // The game window's title shows the edited name once it has loaded; an unexpected dialog
        // ends the wait early.
        WaitFor(() => gameForm.Text.Contains("PLAYED") || dialogs.Unexpected.Count > 0);
        gameForm.Close();
        Assert.Empty(dialogs.Unexpected);
    }

    private LevelEditorForm OpenEditor()
    {
        var form = new LevelEditorForm(folder.Path, GameKind.Golems);
        form.Show();
        return form;
    }

    private static LevelEditorControl Editor(Form form) => form.Controls.OfType<LevelEditorControl>().Single();

    /// <summary>
    /// Follows the path of menu texts, with the "&amp;" mnemonic markers removed before matching.
    /// Single fails if a level has no match or several. An empty path leaves item null.
    /// </summary>
    private static void Click(Form form, params string[] path)
    {
        ToolStripItemCollection items = form.MainMenuStrip!.Items;
        ToolStripMenuItem? item = null;

        foreach (var text in path)
        {
            item = items.OfType<ToolStripMenuItem>().Single(x => x.Text!.Replace("&", "") == text);
            items = item.DropDownItems;
        }

        item!.PerformClick();
    }

    private static byte[] Bytes(Level level)
    {
        // Bytes past what WriteTo writes stay zero, so two levels compare equal only when they
        // write the same bytes.
        var bytes = new byte[2048];
        level.WriteTo(bytes);
        return bytes;
    }

    private static Level[] ReadLevels(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return Level.ReadLevelsFrom(stream).ToArray();
    }

    /// <summary>
    /// Polls every 10 ms while pumping messages, failing the test after 30 seconds.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        while (!condition())
        {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(30), "Timed out.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The dialog is first moved to the file's own folder before the full path is typed in.
    /// </summary>
    private static Action<Form> FileName(string path) => dialog => FileDialogs.Accept(dialog, Path.GetDirectoryName(path)!, path);

    /// <summary>
    /// Depth-first: each control comes before its own descendants, because Prepend puts it ahead of
    /// them.
    /// </summary>
    private static IEnumerable<Control> AllControls(Control control)
        => control.Controls.Cast<Control>().SelectMany(x => AllControls(x).Prepend(x));

    /// <summary>
    /// Answers the modal dialogs that this thread shows while it lives, in order; any other dialog
    /// is closed and listed, so that none is left open.
    /// </summary>
    private sealed class DialogAnswers : IDisposable
    {
        private readonly Queue<Action<Form>> _answers;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        /// <summary>
        /// The dialog handled last; a dialog still open on the next tick is not answered or
        /// reported twice.
        /// </summary>
        private Form? _answered;

        public DialogAnswers(params Action<Form>[] answers)
        {
            _answers = new(answers);
            _timer.Tick += HandleTimerTicked;
            _timer.Start();
        }

        public List<string> Unexpected { get; } = new();

        public void Dispose() => _timer.Dispose();

        private void HandleTimerTicked(object? sender, EventArgs e)
        {
            // The last matching form that OpenForms lists: modal, visible, not the busy form, and
            // owned by this thread.
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Modal && x.Visible && x is not BusyForm && !x.InvokeRequired);

            if (dialog == null || dialog == _answered)
            {
                return;
            }

            _answered = dialog;

            if (_answers.Count > 0)
            {
                _answers.Dequeue()(dialog);
                return;
            }

            // The title and every label text, nested ones included, tell which dialog turned up.
            Unexpected.Add(dialog.Text + ": " + string.Join(" ", AllControls(dialog).OfType<Label>().Select(x => x.Text)));
            dialog.Close();
        }
    }
}
