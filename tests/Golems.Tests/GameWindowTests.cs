/*
 * Tests the game window against a fresh copy of the placeholder folder: game and level loading,
 * the levels menu, the results raised when a game ends, pointer release when one game is loaded
 * over another, and closing the sound device with the form. A message-loop timer runs for the
 * whole test. It notes the title of every modal dialog the form opens and closes that dialog, so
 * tests can assert on the errors a window reported without blocking. Tests that need private state
 * reach it through reflection.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Golems.Data;
using Golems.PlaceholderData;
using Golems.WinForms;

namespace Golems.Tests;

public sealed class GameWindowTests : IDisposable, IClassFixture<PlaceholderFolder>
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own uniquely named folder
    /// and can damage files without touching the shared fixture.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), "golems-" + Guid.NewGuid().ToString("N"));
    private readonly GameForm _form = new();
    /// <summary>
    /// A Windows Forms timer ticks through this thread's message loop, so it keeps firing inside a
    /// modal dialog's own loop. That is what lets it close the dialog and return control to the
    /// test.
    /// </summary>
    private readonly System.Windows.Forms.Timer _dialogCloser = new() { Interval = 50 };
    private readonly List<string> _dialogs = [];
    /// <summary>
    /// Tells a dialog already recorded from one that is new, so a dialog that needs several Close
    /// calls adds its title only once.
    /// </summary>
    private readonly HashSet<Form> _closed = [];

    public GameWindowTests(PlaceholderFolder folder)
    {
        // A copy of the placeholder folder, which a test may damage.
        Directory.CreateDirectory(_path);
        // Only top-level files are copied; Directory.GetFiles does not descend into subfolders.
        foreach (var filePath in Directory.GetFiles(folder.Path))
            File.Copy(filePath, Path.Combine(_path, Path.GetFileName(filePath)));

        // Each modal dialog the form opens is noted by its title and closed.
        _dialogCloser.Tick += (_, _) =>
        {
            // Only this thread's dialogs: other test classes may run windows of their own. A dialog
            // may take more than one Close while its modal loop starts.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired && f.Modal && f is not BusyForm).ToArray())
            {
                // HashSet.Add returns false for a dialog seen on an earlier tick, so repeated
                // closes add no duplicate titles.
                if (_closed.Add(form))
                    _dialogs.Add(form.Text);
                form.Close();
            }
        };
        _dialogCloser.Start();
        _form.Show();
    }

    public void Dispose()
    {
        _dialogCloser.Dispose();
        _form.Close();
        Directory.Delete(_path, true);
    }

    /// <summary>
    /// Texts of the items under the "&amp;Levels" menu; Single throws unless exactly one top-level
    /// item has that text.
    /// </summary>
    private string[] LevelsMenuItems => [.. _form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Single(x => x.Text == "&Levels").DropDownItems.Cast<ToolStripItem>().Select(x => x.Text)];

    private GameControl GameControl => _form.Controls.OfType<GameControl>().Single();

    /// <summary>
    /// Pumps messages instead of blocking, so work the task posts back to this thread and the
    /// dialog closer's ticks can still run.
    /// </summary>
    private static void Wait(Task task)
    {
        while (!task.IsCompleted)
            Application.DoEvents();
        // GetResult rethrows the task's own exception rather than an AggregateException.
        task.GetAwaiter().GetResult();
    }

    [Fact]
    public void LoadGameFillsLevelsMenu()
    {
        Assert.True(_form.LoadGame(_path, GameKind.Golems, null));

        Assert.Equal(["PLACEHOLDER WALK", "PLACEHOLDER WALL", "PLACEHOLDER SPECIAL"], LevelsMenuItems);
        Assert.Empty(_dialogs);
    }

    [Theory]
    [InlineData(FileNames.GolemsVgaMainFileName, false)]
    [InlineData(PlaceholderGame.LevelsFileName, true)]
    [InlineData(FileNames.AdLibFileName, false)]
    public void LoadGameReportsMissingOrDamagedFile(string fileName, bool damaged)
    {
        var filePath = Path.Combine(_path, fileName);
        // Damaged means cut to its first 40 bytes; otherwise the file is removed outright.
        if (damaged)
            File.WriteAllBytes(filePath, [.. File.ReadAllBytes(filePath).Take(40)]);
        else
            File.Delete(filePath);

        Assert.False(_form.LoadGame(_path, GameKind.Golems, null));

        // Exactly one dialog, titled after the failing file, and no levels appear in the menu.
        Assert.Equal(["Failed to Load " + fileName], _dialogs);
        Assert.Empty(LevelsMenuItems);
    }

    [Fact]
    public void LoadLevelsFillsLevelsMenuAndReportsDamagedFile()
    {
        var packPath = Path.Combine(_path, "PACK.DAT");
        using (var stream = File.Create(packPath))
            PlaceholderGame.WriteLevels(stream, PlaceholderGame.CreateLevels().Take(2));
        Wait(_form.LoadLevelsFileAsync(packPath));
        Assert.Equal(["PLACEHOLDER WALK", "PLACEHOLDER WALL"], LevelsMenuItems);

        // Three bytes cannot hold a pack, so the second load fails; the menu still lists the two
        // levels from the first load.
        File.WriteAllBytes(packPath, [1, 2, 3]);
        Wait(_form.LoadLevelsFileAsync(packPath));
        Assert.Equal(["Failed to Load PACK.DAT"], _dialogs);
        Assert.Equal(["PLACEHOLDER WALK", "PLACEHOLDER WALL"], LevelsMenuItems);
    }

    [Fact]
    public void LoadLevelsAsyncPlaysGivenLevel()
    {
        var levels = PlaceholderGame.CreateLevels();

        // The third argument picks level index 2, which both the form title and the initial game
        // state name.
        Wait(_form.LoadLevelsAsync(_path, levels, new(null, GameKind.Golems, 2, true)));

        Assert.Equal("PLACEHOLDER SPECIAL", _form.Text);
        Assert.Equal(levels[2].Name, GameControl.GetInitialGameState()!.LevelName);
        Assert.Empty(_dialogs);
    }

    [Fact]
    public void GameEndedThroughGameControlRaisesResults()
    {
        var levels = PlaceholderGame.CreateLevels();
        Wait(_form.LoadLevelsAsync(_path, levels, new(null, GameKind.Golems, 0, true)));
        GameControl.GameResults? results = null;
        GameControl.GameEnded += (_, r) => results = r;
        // Tick is called directly so the game advances without waiting on its timer. The 10000
        // bound stops the loop if the game never ends.
        var tick = typeof(GameControl).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!;

        for (var i = 0; i < 10000 && results is null; i++)
            tick.Invoke(GameControl, null);

        Assert.NotNull(results);
        Assert.False(results.Replayed);
        // Saved equals released, so every golem of level 0 was saved with time left.
        Assert.Equal(levels[0].ReleaseCount, results.TotalCount);
        Assert.Equal(levels[0].SaveCount, results.RequiredCount);
        Assert.Equal(levels[0].ReleaseCount, results.SavedCount);
        Assert.Equal(GameControl.GetReplay()!.StepCount, results.StepCount);
        Assert.True(results.HasTimeRemaining);
        // The control's own timer ticks too while the dialog is open, so it may end the game again.
        Assert.Equal("Success", _dialogs.Distinct().Single());
    }

    /// <summary>
    /// Finds only fields declared on the object's runtime type, not private fields of its base
    /// classes. A misspelt name fails with NullReferenceException because of the null-forgiving
    /// operator.
    /// </summary>
    private static object GetField(object o, string name) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

    [Fact]
    public void AGameLoadedOverAnotherWithThePointerInsideReleasesTheOldOnesPointer()
    {
        Wait(_form.LoadLevelsAsync(_path, PlaceholderGame.CreateLevels(), new(null, GameKind.Golems, 0, true)));
        // Simulates the pointer entering the control, which hides the pointer in the current game.
        typeof(GameControl).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(GameControl, [EventArgs.Empty]);
        var oldGame = GetField(GameControl, "_game");
        Assert.True((bool)GetField(oldGame, "_mousePointerHidden"));

        // As Load Replay loads the replayed game with the current level's graphics.
        var vgaMain = (VgaMain)GetField(_form, "_vgaMain");
        // The second Load replaces the game object; the test keeps the old one to check that its
        // pointer flag was reset.
        GameControl.Load(new ReplayableGameState(GameControl.GetInitialGameState()!), (Level)GetField(_form, "_level"), (VgaGround)GetField(_form, "_vgaGround"), null,
            vgaMain.Segment0!, vgaMain.Segment1!, vgaMain.Segment2!, false);

        Assert.False((bool)GetField(oldGame, "_mousePointerHidden"));
    }

    [Fact]
    public void ClosingTheFormClosesTheSoundDevice()
    {
        // The handle is taken before Close, so it can be inspected once the player itself is gone.
        var handle = (SafeHandle)GetField(GetField(_form, "_audioPlayer"), "_handle");

        _form.Close();

        Assert.True(handle.IsClosed);
    }
}

public class GameKeysTests
{
    /// <summary>
    /// Each game key code indexes GameKeys and must give the listed Windows key.
    /// </summary>
    [Theory]
    [InlineData((int)Game.Key.ReleaseRateDecrease, Keys.F1)]
    [InlineData((int)Game.Key.ReleaseRateIncrease, Keys.F2)]
    [InlineData((int)Game.Key.ClimbSkill, Keys.F3)]
    [InlineData((int)Game.Key.FloatSkill, Keys.F4)]
    [InlineData((int)Game.Key.BombSkill, Keys.F5)]
    [InlineData((int)Game.Key.BlockSkill, Keys.F6)]
    [InlineData((int)Game.Key.BuildSkill, Keys.F7)]
    [InlineData((int)Game.Key.BashSkill, Keys.F8)]
    [InlineData((int)Game.Key.MineSkill, Keys.F9)]
    [InlineData((int)Game.Key.DigSkill, Keys.F10)]
    [InlineData((int)Game.Key.Pause, Keys.F11)]
    [InlineData((int)Game.Key.Nuke, Keys.F12)]
    [InlineData((int)Game.Key.XrayView, Keys.X)]
    [InlineData((int)Game.Key.Faster, Keys.Space)]
    [InlineData((int)Game.Key.FastBackward, Keys.Left)]
    [InlineData((int)Game.Key.FastForward, Keys.Right)]
    public void GameKeysMapEachKeyCode(int code, Keys key) => Assert.Equal(key, GameControl.GameKeys[code]);

    /// <summary>
    /// GetKeyboardState's BOOL result: any nonzero value is success.
    /// </summary>
    [Fact]
    public void AnyNonzeroBoolIsTrue() => Assert.True((bool)(Windows.Win32.Foundation.BOOL)256);
}
