/*
 * A WinForms main window that loads a game's data files, tells its edition apart by hashing the
 * logo image in the main file against a fixed table, lists the levels in a Levels menu and plays
 * the chosen one through GameControl. Load Game and Load Levels both go through LoadGame, which
 * reads every file first and only then replaces the form's fields and rebuilds the menu. Choosing
 * a level runs PlayLevelCoreAsync, which reads the ground, VGA ground and optional special files,
 * picks a tune and loads the control. GameControl reports back through the GameEnded, MusicStarted
 * and SoundPlayed handlers. A WaveOutPlayer runs on its own thread from construction until the
 * form closes, and the UI thread sends it tunes and sound effects.
 */
using Golems.Audio;
using Golems.Data;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Golems.WinForms;

[SuppressMessage("Performance", "CA1859:Use concrete types when possible for improved performance", Justification = "Microsoft WinForms recommends that interfaces are used as method parameter types when possible.")]
[SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "Microsoft WinForms recommends that event handler names start with \"On\".")]
internal sealed partial class GameForm : Form
{
    /// <summary>
    /// Ties one logo hash to an edition's settings, its level file name format, its difficulty
    /// names and how many levels each difficulty holds; UpdateLevelsMenu puts exactly
    /// LevelsPerDifficulty items under each difficulty name.
    /// </summary>
    private readonly struct LogoVersionInfo
    {
        /// <summary>
        /// A 64-byte SHA-512 digest, compared byte for byte with the digest of the loaded logo
        /// image.
        /// </summary>
        public readonly byte[] LogoImageHash;
        public readonly GameVersionInfo GameVersionInfo;
        /// <summary>
        /// A composite format whose only argument is the file number; D3 pads it to three digits,
        /// so 0 gives "LEVEL000.DAT".
        /// </summary>
        public readonly string LevelsFileNameFormat;
        public readonly ImmutableArray<string> DifficultyNames;
        public readonly int LevelsPerDifficulty;

        public LogoVersionInfo(byte[] logoImageHash, GameVersionInfo gameVersionInfo, string levelsFileNameFormat, ImmutableArray<string> difficultyNames, int levelsPerDifficulty)
        {
            LogoImageHash = logoImageHash;
            GameVersionInfo = gameVersionInfo;
            LevelsFileNameFormat = levelsFileNameFormat;
            DifficultyNames = difficultyNames;
            LevelsPerDifficulty = levelsPerDifficulty;
        }
    }

    /// <summary>
    /// Searched in full by LoadGame; when no entry matches, the game is treated as unidentified and
    /// falls back to defaults.
    /// </summary>
    private static readonly LogoVersionInfo[] _logoVersionInfos;

    /// <summary>
    /// Shared by the UI thread, which loads data and asks for tunes and effects, and the playback
    /// thread started in the constructor.
    /// </summary>
    private readonly WaveOutPlayer _audioPlayer;
    private readonly CancellationTokenSource _audioPlayerCts;
    private readonly Thread _audioPlayerThread;
    /// <summary>
    /// Saved on entering full screen and restored on leaving it.
    /// </summary>
    private Size _windowedClientSize;
    private FormWindowState _windowedWindowState;
    /// <summary>
    /// Kind and directories of the last successful LoadGame; LoadLevelsFileAsync reuses the kind
    /// and game directory, and level files are looked up in the levels directory before the game
    /// directory.
    /// </summary>
    private GameKind _gameKind;
    private string _gameDirectoryPath;
    private string _levelsDirectoryPath;
    private VgaMain _vgaMain;
    private GameMode _gameMode;
    private bool _holiday;
    /// <summary>
    /// Tune tables of the identified edition; default when it was not identified, which makes the
    /// tune choice fall through to the next rule.
    /// </summary>
    private ImmutableArray<byte> _tuneIndexes;
    private ImmutableArray<byte> _specialTuneIndexes;
    private ImmutableArray<string> _difficultyNames;
    private int _levelsPerDifficulty;
    /// <summary>
    /// _levelMenuItems is kept parallel to this array, item i playing level i.
    /// </summary>
    private Level[] _levels = [];
    /// <summary>
    /// -1 while no level is loaded.
    /// </summary>
    private int _levelIndex = -1;
    /// <summary>
    /// Set only after a level loads successfully and reused when a replay is loaded for it.
    /// </summary>
    private Level _level;
    private VgaGround _vgaGround;
    private VgaSpecial _vgaSpecial;
    private Replay _replay;
    /// <summary>
    /// Tune picked for the current level; it starts only once the control raises MusicStarted,
    /// which sets _musicStarted.
    /// </summary>
    private byte _tuneIndex;
    private bool _musicStarted;
    private ToolStripMenuItem[] _levelMenuItems = [];

    private IContainer components;
    private GameControl _gameControl;
    private MenuStrip _menuStrip;
    private ToolStripMenuItem _gameMenu;
    private ToolStripMenuItem _loadGameMenuItem;
    private ToolStripMenuItem _loadLevelsMenuItem;
    private ToolStripSeparator _gameMenuSeparator1;
    private ToolStripMenuItem _loadReplayMenuItem;
    private ToolStripSeparator _gameMenuSeparator2;
    private ToolStripMenuItem _exitMenuItem;
    private ToolStripMenuItem _levelsMenu;
    private ToolStripMenuItem _settingsMenu;
    private ToolStripMenuItem _audioMenuItem;
    private ToolStripMenuItem _musicMenuItem;
    private ToolStripSeparator _settingsMenuSeparator;
    private ToolStripMenuItem _fullScreenMenuItem;
    private ToolStripMenuItem _helpMenu;
    private ToolStripMenuItem _aboutMenuItem;

    static GameForm()
    {
        // Two entries share one edition and differ in hash, difficulty names and so in level
        // grouping.
        _logoVersionInfos =
        [
            new([0xE8, 0xE0, 0xBA, 0x06, 0x57, 0x8A, 0x87, 0xB5, 0x05, 0xD8, 0x7E, 0x21, 0x1C, 0xC9, 0xE9, 0xAF, 0x13, 0xDE, 0x7D, 0x32,
                 0x83, 0xE6, 0x6F, 0xEB, 0x5F, 0xE7, 0xC1, 0x79, 0x86, 0x5D, 0x3C, 0xBE, 0x10, 0xC5, 0xE6, 0x2B, 0xAF, 0xFE, 0xB6, 0xD2,
                 0x87, 0xCD, 0x36, 0x4F, 0x4E, 0x50, 0xAA, 0x63, 0x44, 0x83, 0x3B, 0x4B, 0x5D, 0x98, 0x53, 0x64, 0xEF, 0x11, 0x54, 0x7F,
                 0x50, 0x11, 0xBC, 0x27], GameVersionInfo.Original, "LEVEL{0:D3}.DAT", ["Fun", "Tricky", "Taxing", "Mayhem"], 30),
            new([0x3E, 0x9E, 0x5D, 0x61, 0xE1, 0xF1, 0xB5, 0x15, 0x1B, 0xC4, 0xDA, 0x85, 0x74, 0x1A, 0xC1, 0x6B, 0x52, 0x52, 0x9D, 0xB5,
                 0x00, 0x66, 0x0F, 0x99, 0x5E, 0xEF, 0x96, 0x7C, 0xED, 0x90, 0x68, 0xA1, 0x40, 0x68, 0xD8, 0xB8, 0x08, 0xA0, 0x27, 0xF2,
                 0xAB, 0xEC, 0xDD, 0x81, 0xF7, 0x11, 0x95, 0x73, 0x01, 0x3E, 0x22, 0xDF, 0x69, 0xB3, 0x76, 0xA0, 0x00, 0x66, 0xDA, 0x60,
                 0x85, 0x63, 0x35, 0x69], GameVersionInfo.OhNo, "DLVEL{0:D3}.DAT", ["Tame", "Crazy", "Wild", "Wicked", "Havoc"], 20),
            new([0x03, 0xF0, 0x3E, 0xF1, 0x18, 0x94, 0x2C, 0xD7, 0x0B, 0x4E, 0x6D, 0x46, 0x71, 0x68, 0x1B, 0x3D, 0xE6, 0x4F, 0x18, 0x25,
                 0xD2, 0x9D, 0xA5, 0x1D, 0x6A, 0x5B, 0x8D, 0xC1, 0x7B, 0x17, 0x00, 0x65, 0x30, 0xAC, 0x42, 0x8D, 0xC2, 0x83, 0x2F, 0xDD,
                 0x87, 0x66, 0x2C, 0xE0, 0x83, 0x8D, 0x3A, 0x79, 0xA1, 0xEC, 0xE2, 0x78, 0x9B, 0xBE, 0x70, 0x3E, 0x36, 0xC8, 0x70, 0xB6,
                 0x6A, 0xB9, 0x69, 0x2A], GameVersionInfo.Xmas1991Or1992, "LEVEL{0:D3}.DAT", ["Xmas"], 4),
            new([0xAF, 0x64, 0x86, 0x9C, 0x2A, 0x2A, 0x63, 0x9B, 0x72, 0x85, 0xCC, 0x8C, 0xCC, 0x8E, 0xE6, 0x40, 0xAC, 0xFC, 0x27, 0x36,
                 0x7F, 0x65, 0x4B, 0x01, 0x9C, 0x2C, 0x22, 0x78, 0x9F, 0xD1, 0x7B, 0xDF, 0x5C, 0xCC, 0x78, 0x99, 0x07, 0xC4, 0xBD, 0x6E,
                 0x4C, 0x5E, 0xE4, 0xBB, 0x4A, 0xB6, 0xA9, 0xA3, 0x58, 0x44, 0x46, 0x27, 0x8F, 0x51, 0x4B, 0x8C, 0xB9, 0x7A, 0x24, 0xDD,
                 0xD3, 0xE2, 0x27, 0xBB], GameVersionInfo.Holiday1993Or1994, "LEVEL{0:D3}.DAT", ["Flurry", "Blitz"], 16),
            new([0x78, 0x99, 0xE3, 0x46, 0x64, 0xD3, 0x2A, 0xEC, 0x40, 0x46, 0x6A, 0x1B, 0x1A, 0xA7, 0x0C, 0x69, 0x9A, 0x65, 0xF7, 0x06,
                 0x92, 0x02, 0xCE, 0x32, 0xEA, 0x5B, 0x97, 0x98, 0xB5, 0xC9, 0xD1, 0x2F, 0xA4, 0xAD, 0x54, 0x54, 0x72, 0x5D, 0x9C, 0x3E,
                 0xCD, 0xFA, 0xAD, 0x6E, 0xAD, 0x9B, 0xEF, 0x8E, 0x04, 0xB3, 0xF9, 0x59, 0xA8, 0x80, 0x87, 0xD1, 0xE4, 0x5C, 0x83, 0xFB,
                 0x98, 0x0F, 0x96, 0xA9], GameVersionInfo.Holiday1993Or1994, "LEVEL{0:D3}.DAT", ["Frost", "Hail", "Flurry", "Blitz"], 16),
        ];
    }

    /// <summary>
    /// The audio thread starts as soon as the form exists and runs until OnFormClosed cancels it.
    /// </summary>
    public GameForm()
    {
        InitializeComponent();

        _audioPlayer = new WaveOutPlayer();
        _audioPlayerCts = new CancellationTokenSource();
        _audioPlayerThread = new Thread(() =>
        {
            // Play runs until the token is cancelled; the cancellation exception is swallowed so
            // that closing the form ends the thread without an unhandled exception.
            try
            {
                _audioPlayer.Play(_audioPlayerCts.Token);
            }
            catch (OperationCanceledException)
            {
            }
        });
        _audioPlayerThread.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancelling ends the audio thread's Play loop. Joining before disposing the token source
        // makes sure the thread no longer reads its token. Disposing the player closes the device,
        // whose thread would otherwise keep the process alive under Mono.
        _audioPlayerCts.Cancel();
        _audioPlayerThread.Join();
        _audioPlayerCts.Dispose();
        _audioPlayer.Dispose();

        base.OnFormClosed(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Escape only matters in full screen: unchecking the item makes
        // HandleFullScreenCheckedChanged restore the window, and returning true keeps the key from
        // reaching the game control.
        if (keyData == Keys.Escape && _fullScreenMenuItem.Checked)
        {
            _fullScreenMenuItem.Checked = false;

            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void HandleMenuActivate(object sender, EventArgs e)
    {
        // Opening a menu pauses the game and moves key input to the menu strip.
        _gameControl.Paused = true;
        _menuStrip.Focus();
    }

    private void HandleMenuDeactivate(object sender, EventArgs e)
    {
        // Focus goes back to the game only when the control is shown; Paused is left set, so the
        // player resumes through the control itself.
        if (_gameControl.Visible)
        {
            _gameControl.Focus();
        }
    }

    /// <summary>
    /// Asks for a file to open; null when the user cancels.
    /// </summary>
    private static string? AskForFilePath(string filter)
    {
        using var openFileDialog = new OpenFileDialog();
        openFileDialog.Filter = filter;

        return openFileDialog.ShowDialog() == DialogResult.OK ? openFileDialog.FileName : null;
    }

    private void HandleLoadGameMenuItemClicked(object sender, EventArgs e)
    {
        // The filter offers only the three known main file names, but a typed name can still get
        // through, hence the default case below.
        if (AskForFilePath("Game files|MAIN.DAT;CSTM.DAT;GOLEMS.DAT") is not { } filePath)
        {
            return;
        }

        // The file name picks the kind; any other name the filter lets through counts as Golems.
        var gameKind = Path.GetFileName(filePath).ToUpperInvariant() switch
        {
            FileNames.VgaMainFileName => GameKind.Official,
            FileNames.CustomVgaMainFileName => GameKind.Customized,
            _ => GameKind.Golems,
        };

        // A null levels directory makes LoadGame look in the game directory for everything.
        LoadGame(Path.GetDirectoryName(filePath), gameKind, null);
    }

    private async void HandleLoadLevelsMenuItemClicked(object sender, EventArgs e)
    {
        if (AskForFilePath("Level files|*.DAT") is not { } filePath)
        {
            return;
        }

        await LoadLevelsFileAsync(filePath);
    }

    /// <summary>
    /// Reads a level pack and lists it in the Levels menu, played with the loaded game's graphics.
    /// </summary>
    internal async Task LoadLevelsFileAsync(string filePath)
    {
        Level[] levels;

        try
        {
            // The whole pack is read into an array first, so a failed read is reported before
            // anything about the loaded game changes.
            levels = this.BusyWork(() =>
            {
                using var levelsFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);

                return Level.ReadLevelsFrom(levelsFileStream).ToArray();
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Failed to Load " + Path.GetFileName(filePath), MessageBoxButtons.OK, MessageBoxIcon.Error);

            return;
        }

        // Levels are shown with the current game's kind and directory; level 0 with Play false
        // means nothing starts. With no game loaded yet, the game directory is null and every file
        // is looked up beside the pack.
        await LoadLevelsAsync(Path.GetDirectoryName(filePath), levels, new(_gameDirectoryPath, _gameKind, 0, false));
    }

    /// <summary>
    /// Loads the main file of the given kind and lists the given levels in the Levels menu; the
    /// array is copied, as its owner may go on changing it. The given level is played when asked.
    /// </summary>
    public async Task LoadLevelsAsync(string directoryPath, Level[] levels, LoadLevelsOptions options)
    {
        // The spread makes a copy, and the play request is range-checked against _levels only
        // after LoadGame succeeds.
        if (LoadGame(options.GameDirectoryPath, options.GameKind, directoryPath, [.. levels]) &&
            options.Play && options.LevelIndex >= 0 && options.LevelIndex < _levels.Length)
        {
            await PlayLevelAsync(options.LevelIndex);
        }
    }

    /// <summary>
    /// Reads the main file of the kind (from the levels directory first, then the game directory),
    /// identifies the edition by its logo, loads the sound and, when no levels are given, the
    /// edition's level files, then lists the levels in the Levels menu with no level loaded. A
    /// failure is reported and leaves the loaded game as it was.
    /// </summary>
    internal bool LoadGame(string gameDirectoryPath, GameKind gameKind, string levelsDirectoryPath, Level[] levels = null)
    {
        // With no separate levels directory, both lookups use the game directory.
        levelsDirectoryPath ??= gameDirectoryPath;

        // Looks in the levels directory first and falls back to the game directory only when the
        // file is missing there and a game directory is known; otherwise the levels path is
        // returned as is, so FileStream reports the missing file.
        string GetFilePath(string fileName)
        {
            var filePath = Path.Combine(levelsDirectoryPath, fileName);

            return !File.Exists(filePath) && gameDirectoryPath is not null ? Path.Combine(gameDirectoryPath, fileName) : filePath;
        }

        // fileName also titles the error box; it is reassigned before each read, so a failure
        // names the file that was being read.
        var fileName = gameKind switch
        {
            GameKind.Official => FileNames.VgaMainFileName,
            GameKind.Customized => FileNames.CustomVgaMainFileName,
            _ => FileNames.GolemsVgaMainFileName,
        };
        // Recorded before levels is filled in below, to tell the edition's own levels from given
        // ones.
        var ownLevels = levels is null;
        // Filled in by the lambda; the form's fields are assigned only after it returns without
        // throwing.
        VgaMain vgaMain = default;
        LogoVersionInfo? logoVersionInfo = null;

        try
        {
            this.BusyWork(() =>
            {
                using (var vgaMainFileStream = new FileStream(GetFilePath(fileName), FileMode.Open, FileAccess.Read))
                {
                    // Segment 3 is read only for the logo that tells the editions apart.
                    vgaMain = VgaMain.ReadFrom(vgaMainFileStream, VgaMainSegments.Segment0 | VgaMainSegments.Segment1 | VgaMainSegments.Segment2 | VgaMainSegments.Segment3);
                }

                var logoImageHash = SHA512.HashData(vgaMain.Segment3.LogoImage.AsSpan());

                // There is no break, so when several entries match, the last one wins.
                foreach (var candidate in _logoVersionInfos)
                {
                    if (candidate.LogoImageHash.AsSpan().SequenceEqual(logoImageHash))
                    {
                        logoVersionInfo = candidate;
                    }
                }

                // Level files are read after identification, since the edition decides their name
                // format.
                levels ??= ReadLevelFiles();

                // Set before opening so that a failure is reported under the sound file's name;
                // the old sound data is unloaded before the new file is opened.
                fileName = FileNames.AdLibFileName;
                _audioPlayer.Unload();

                using var adLibFileStream = new FileStream(GetFilePath(fileName), FileMode.Open, FileAccess.Read);

                _audioPlayer.Load(adLibFileStream);
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Failed to Load " + fileName, MessageBoxButtons.OK, MessageBoxIcon.Error);

            return false;
        }

        // Level files are numbered from 0 and read in order until one is missing. An edition's
        // level ids are 1-based positions in that list; the odd table that some editions add has
        // no reader.
        Level[] ReadLevelFiles()
        {
            // Filled from every numbered file in turn; one file can hold several levels.
            var levels = new List<Level>();

            // Each probe stores the name in fileName, so a read error names that file.
            // Unidentified games use the plain LEVEL format: if LEVEL000 to LEVEL009 exist and
            // LEVEL010 does not, ten files are read.
            for (var i = 0; File.Exists(GetFilePath(fileName = string.Format(logoVersionInfo?.LevelsFileNameFormat ?? "LEVEL{0:D3}.DAT", i))); i++)
            {
                using var levelsFileStream = new FileStream(GetFilePath(fileName), FileMode.Open, FileAccess.Read);

                levels.AddRange(Level.ReadLevelsFrom(levelsFileStream));
            }

            // An unidentified game gets the default info, whose LevelIds is default, so the levels
            // are kept in file order.
            var gameVersionInfo = logoVersionInfo?.GameVersionInfo ?? default;

            if (gameVersionInfo.UseOddTable)
            {
                fileName = FileNames.OddTableFileName;

                throw new NotSupportedException("The odd table cannot be read.");
            }

            // Each id picks a level by 1-based position: ids [3, 1] give levels[2] then levels[0].
            // An id out of range throws inside the lambda and is reported as a load failure.
            return gameVersionInfo.LevelIds.IsDefault ? [.. levels] : [.. gameVersionInfo.LevelIds.Select(id => levels[id - 1])];
        }

        var identified = logoVersionInfo.HasValue;
        var info = logoVersionInfo.GetValueOrDefault();

        _gameKind = gameKind;
        _gameDirectoryPath = gameDirectoryPath;
        _levelsDirectoryPath = levelsDirectoryPath;
        _vgaMain = vgaMain;
        // Without an identified edition, the Golems kind plays in Golems mode and the other kinds
        // in Original mode.
        _gameMode = identified ? info.GameVersionInfo.GameMode : gameKind == GameKind.Golems ? GameMode.Golems : GameMode.Original;
        _holiday = identified && info.GameVersionInfo.Holiday;
        _tuneIndexes = identified ? info.GameVersionInfo.TuneIndexes : default;
        _specialTuneIndexes = identified ? info.GameVersionInfo.SpecialTuneIndexes : default;
        // Given levels are not the edition's own, so they are listed flat.
        _difficultyNames = identified && ownLevels ? info.DifficultyNames : default;
        // Zero, like a default _difficultyNames, leaves the Levels menu flat.
        _levelsPerDifficulty = identified ? info.LevelsPerDifficulty : 0;
        _levels = levels;
        _levelIndex = -1;
        _level = null;
        _replay = null;
        _loadReplayMenuItem.Enabled = false;
        // Any running level is dropped, since its graphics belong to the previous game.
        _gameControl.Unload();
        _tuneIndex = 0;
        _musicStarted = false;
        Text = "Golems";
        UpdateLevelsMenu();

        return true;
    }

    private async void HandleLoadReplayMenuItemClicked(object sender, EventArgs e)
    {
        if (AskForFilePath("Replay files|*.replay") is not { } replayFilePath)
        {
            return;
        }

        // The form is disabled while the replay loads and is re-enabled in the finally block on
        // every path.
        Enabled = false;
        Cursor.Current = Cursors.WaitCursor;

        try
        {
            // Taken on the UI thread, before the background read, from the level now in the
            // control; the menu item is enabled only while a level is loaded.
            var gameState = _gameControl.GetInitialGameState();

            Replay replay;
            ReplayableGameState replayableGameState;

            try
            {
                (replay, replayableGameState) = await Task.Run(() =>
                {
                    Replay replay;

                    using (var replayFileStream = new FileStream(replayFilePath, FileMode.Open, FileAccess.Read))
                    {
                        // Scratch buffers, of the sizes Replay.LoadReplayFileFrom checks. Being
                        // stackalloc, they live only inside this lambda.
                        Span<byte> levelName = stackalloc byte[32];
                        Span<byte> problemHash = stackalloc byte[GameState.ProblemHashLength];

                        replay = Replay.LoadReplayFileFrom(replayFileStream, levelName, problemHash);
                    }

                    // A null result means the replay does not fit this level; it becomes an
                    // exception so that the single catch below reports it.
                    var replayableGameState = ReplayableGameState.Validate(gameState, replay);

                    if (replayableGameState is null)
                    {
                        throw new InvalidOperationException("The replay is invalid for the loaded level.");
                    }

                    return (replay, replayableGameState);
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Failed to Load Replay", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;
            }

            // The control is reloaded with the validated state but with the graphics of the level
            // already loaded.
            _gameControl.Load(replayableGameState, _level, _vgaGround, _vgaSpecial, _vgaMain.Segment0, _vgaMain.Segment1, _vgaMain.Segment2, _holiday);

            _replay = replay;
        }
        finally
        {
            Enabled = true;
            Cursor.Current = Cursors.Default;
        }
    }

    private void HandleExitMenuItemClicked(object sender, EventArgs e)
    {
        Close();
    }

    private async void HandleLevelMenuItemClicked(object sender, EventArgs e)
    {
        // The clicked item's position in _levelMenuItems is the level's index.
        await PlayLevelAsync(Array.IndexOf(_levelMenuItems, sender));
    }

    private void HandleAudioCheckedChanged(object sender, EventArgs e)
    {
        // Turning audio on re-enables Music and resumes the level's tune only if music is on and
        // the level has already started its music.
        if (_audioMenuItem.Checked)
        {
            _musicMenuItem.Enabled = true;

            if (_musicMenuItem.Checked && _musicStarted)
            {
                _audioPlayer.PlayTune(_tuneIndex);
            }
        }
        else
        {
            _musicMenuItem.Enabled = false;

            // Tune 0 is the value this form sends for silence.
            _audioPlayer.PlayTune(0);
        }
    }

    private void HandleMusicCheckedChanged(object sender, EventArgs e)
    {
        if (_musicMenuItem.Checked)
        {
            // Music resumes only with audio on and after the level has raised MusicStarted.
            if (_audioMenuItem.Checked && _musicStarted)
            {
                _audioPlayer.PlayTune(_tuneIndex);
            }
        }
        else
        {
            _audioPlayer.PlayTune(0);
        }
    }

    private void HandleFullScreenCheckedChanged(object sender, EventArgs e)
    {
        // The window is returned to Normal, stripped of its border, then maximized, so it is
        // maximized in its borderless form; the hidden menu leaves the whole client area to the
        // game.
        if (_fullScreenMenuItem.Checked)
        {
            _windowedClientSize = ClientSize;
            _windowedWindowState = WindowState;
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            _menuStrip.Visible = false;
            _gameControl.Bounds = ClientRectangle;
        }
        else
        {
            // The order is reversed on leaving; the saved client size is applied only when the
            // window was not maximized before.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = _windowedWindowState;
            if (_windowedWindowState != FormWindowState.Maximized)
            {
                ClientSize = _windowedClientSize;
            }
            _menuStrip.Visible = true;
            // The control sits below the menu strip, which InitializeComponent sizes to 24 pixels
            // high.
            _gameControl.Location = new Point(0, 24);
            _gameControl.Size = new Size(ClientSize.Width, ClientSize.Height - 24);
        }
    }

    private void HandleAboutMenuItemClicked(object sender, EventArgs e)
    {
        using var aboutForm = new AboutForm();

        // Null while no level is loaded, in which case the About form keeps its own default mode.
        var gameState = _gameControl.GetInitialGameState();

        if (gameState is not null)
        {
            aboutForm.GameMode = gameState.GameMode;
        }

        aboutForm.ShowDialog(this);
    }

    private async void HandleGameEnded(GameControl sender, GameControl.GameResults results)
    {
        // A replay that finishes shows no result dialog.
        if (results.Replayed)
        {
            return;
        }

        if (results.SavedCount < results.RequiredCount)
        {
            using var form = new GameResultFailureForm();

            if (results.HasTimeRemaining)
            {
                // The count shown is the shortfall: 10 required and 7 saved gives 3 more.
                form.Message = $"You needed to save {results.RequiredCount - results.SavedCount} more.";
                form.Text = "Try Again";
            }
            else
            {
                form.Message = $"You needed to save {results.RequiredCount - results.SavedCount} more before the time ran out.";
                form.Text = "Time's Up";
            }

            if (form.ShowDialog(this) == DialogResult.OK)
            {
                // Restarting leaves the game paused, so play resumes through the control.
                _gameControl.Paused = true;
                _gameControl.Restart();
            }
        }
        else
        {
            using var form = new GameResultSuccessForm();

            form.Message = $"You saved {results.SavedCount} of {results.RequiredCount} in {results.GetFormattedStepCount()}.";
            form.Text = "Success";

            // After the last level, OK just closes the dialog.
            if ((form.ShowDialog(this) == DialogResult.OK) && (_levelIndex + 1 < _levels.Length))
            {
                await PlayLevelAsync(_levelIndex + 1);
            }
        }
    }

    private void HandleMusicStarted(GameControl sender)
    {
        // Only the first MusicStarted after a level is loaded starts the tune; PlayLevelCoreAsync
        // and LoadGame clear the flag.
        if (_musicStarted)
        {
            return;
        }

        _musicStarted = true;

        if (_audioMenuItem.Checked && _musicMenuItem.Checked)
        {
            _audioPlayer.PlayTune(_tuneIndex);
        }
    }

    private void HandleSoundPlayed(GameControl sender, Sound sound)
    {
        // When the loaded sound data has fewer effects than the Walking value needs, the Player
        // effect plays instead; the enum value is the effect number sent to the player.
        if (sound == Sound.Walking && (int)sound >= _audioPlayer.SoundEffectCount)
        {
            sound = Sound.Player;
        }

        if (_audioMenuItem.Checked)
        {
            _audioPlayer.PlaySoundEffect((byte)sound);
        }
    }

    private void UpdateLevelsMenu()
    {
        // The menu is rebuilt from scratch and hidden when there are no levels.
        _levelsMenu.DropDownItems.Clear();

        if (_levels.Length == 0)
        {
            _levelsMenu.Visible = false;
            _levelMenuItems = [];

            return;
        }

        _levelsMenu.Visible = true;
        _levelMenuItems = new ToolStripMenuItem[_levels.Length];

        if (!_difficultyNames.IsDefault)
        {
            // index runs across all groups: with 4 names and 30 per group, items 0 to 29 go under
            // the first name and 30 to 59 under the second.
            var index = 0;

            foreach (var difficultyName in _difficultyNames)
            {
                var difficultyMenuItem = new ToolStripMenuItem
                {
                    Text = difficultyName,
                };
                var dropDownItems = difficultyMenuItem.DropDownItems;

                for (var i = 0; i < _levelsPerDifficulty; i++, index++)
                {
                    var levelMenuItem = CreateLevelMenuItem(index);

                    dropDownItems.Add(levelMenuItem);

                    _levelMenuItems[index] = levelMenuItem;
                }

                _levelsMenu.DropDownItems.Add(difficultyMenuItem);
            }
        }
        else
        {
            var dropDownItems = _levelsMenu.DropDownItems;

            for (var i = 0; i < _levels.Length; i++)
            {
                var levelMenuItem = CreateLevelMenuItem(i);

                dropDownItems.Add(levelMenuItem);

                _levelMenuItems[i] = levelMenuItem;
            }
        }

        // Every item shares one click handler, which finds its level through _levelMenuItems.
        ToolStripMenuItem CreateLevelMenuItem(int index)
        {
            var levelMenuItem = new ToolStripMenuItem();

            levelMenuItem.Text = GetTrimmedLevelName(_levels[index].Name);
            levelMenuItem.Click += HandleLevelMenuItemClicked;

            return levelMenuItem;
        }
    }

    private async Task PlayLevelAsync(int index)
    {
        // Input is blocked while files load; the finally block restores it even when the load
        // returns early.
        Enabled = false;
        Cursor.Current = Cursors.WaitCursor;

        try
        {
            await PlayLevelCoreAsync(index);
        }
        finally
        {
            Enabled = true;
            Cursor.Current = Cursors.Default;
        }
    }

    private async Task PlayLevelCoreAsync(int index)
    {
        Ground ground;

        // Everything about the previous level is cleared and its music stopped before loading, so
        // a failed load leaves no level loaded and Load Replay disabled.
        if (_levelIndex >= 0)
        {
            _levelMenuItems[_levelIndex].Checked = false;
        }

        _level = null;
        _replay = null;
        _loadReplayMenuItem.Enabled = false;

        _gameControl.Unload();

        _tuneIndex = 0;
        _musicStarted = false;
        _audioPlayer.PlayTune(0);

        var level = _levels[index];

        // Checked before any file name is built from the id.
        if (level.GroundId > FileNames.MaxGroundId)
        {
            MessageBox.Show("Invalid ground ID.", "Failed to Load Level", MessageBoxButtons.OK, MessageBoxIcon.Error);

            return;
        }

        var groundFileName = FileNames.GetGroundFileName(level.GroundId);
        // Same lookup as LoadGame's GetFilePath: the levels directory first, then the game
        // directory when the file is missing there.
        var groundFilePath = Path.Combine(_levelsDirectoryPath, groundFileName);

        if (!File.Exists(groundFilePath) && _gameDirectoryPath is not null)
        {
            groundFilePath = Path.Combine(_gameDirectoryPath, groundFileName);
        }

        try
        {
            // File reads run off the UI thread; each failure is reported under the file's name and
            // stops the load.
            ground = await Task.Run(() =>
            {
                using var groundFileStream = new FileStream(groundFilePath, FileMode.Open, FileAccess.Read);

                return Ground.ReadFrom(groundFileStream);
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Failed to Load " + groundFileName, MessageBoxButtons.OK, MessageBoxIcon.Error);

            return;
        }

        var vgaGroundFileName = FileNames.GetVgaGroundFileName(level.GroundId);
        var vgaGroundFilePath = Path.Combine(_levelsDirectoryPath, vgaGroundFileName);

        if (!File.Exists(vgaGroundFilePath) && _gameDirectoryPath is not null)
        {
            vgaGroundFilePath = Path.Combine(_gameDirectoryPath, vgaGroundFileName);
        }

        VgaGround vgaGround;

        try
        {
            vgaGround = await Task.Run(() =>
            {
                using var vgaGroundFileStream = new FileStream(vgaGroundFilePath, FileMode.Open, FileAccess.Read);

                // The VGA ground is read against the ground just loaded.
                return VgaGround.ReadFrom(vgaGroundFileStream, ground);
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Failed to Load " + vgaGroundFileName, MessageBoxButtons.OK, MessageBoxIcon.Error);

            return;
        }

        VgaSpecial vgaSpecial = null;

        // A special id of 0 means the level has no special graphics, and vgaSpecial stays null.
        if (level.SpecialId != 0)
        {
            if (level.SpecialId > FileNames.MaxSpecialId)
            {
                MessageBox.Show("Invalid special ID.", "Failed to Load Level", MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;
            }

            var vgaSpecialFileName = FileNames.GetVgaSpecialFileName(level.SpecialId);
            var vgaSpecialFilePath = Path.Combine(_levelsDirectoryPath, vgaSpecialFileName);

            if (!File.Exists(vgaSpecialFilePath) && _gameDirectoryPath is not null)
            {
                vgaSpecialFilePath = Path.Combine(_gameDirectoryPath, vgaSpecialFileName);
            }

            try
            {
                vgaSpecial = await Task.Run(() =>
                {
                    using var vgaSpecialFileStream = new FileStream(vgaSpecialFilePath, FileMode.Open, FileAccess.Read);

                    return VgaSpecial.ReadFrom(vgaSpecialFileStream);
                });
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Failed to Load " + vgaSpecialFileName, MessageBoxButtons.OK, MessageBoxIcon.Error);

                return;
            }
        }

        Text = GetTrimmedLevelName(level.Name);
        // A special level uses the special table: with 3 entries, id 5 takes entry (5 - 1) % 3 =
        // 1. Otherwise the edition's table by level index: 4 entries and index 6 take entry 2.
        // Otherwise tunes 1 to TuneCount - 1 cycle: with 6 tunes, index 7 gives 1 + 7 % 5 = 3.
        // With one tune or none, 0 means silence.
        _tuneIndex = level.SpecialId != 0 && !_specialTuneIndexes.IsDefault ? _specialTuneIndexes[(level.SpecialId - 1) % _specialTuneIndexes.Length]
                                                                            : !_tuneIndexes.IsDefault ? _tuneIndexes[index % _tuneIndexes.Length]
                                                                                                      : _audioPlayer.TuneCount > 1 ? (byte)(1 + (index % (_audioPlayer.TuneCount - 1)))
                                                                                                                                   : (byte)0;

        // A fresh game state is built from the level, its graphics and the main file's bash, mine
        // and explode masks.
        var replayableGameState = new ReplayableGameState(new GameState(_gameMode, level, vgaSpecial, vgaGround.PieceInfos, ground.GadgetInfos, _vgaMain.Segment1.BashMasks, _vgaMain.Segment1.MineMasks, _vgaMain.Segment1.ExplodeMask));

        _gameControl.Load(replayableGameState, level, vgaGround, vgaSpecial, _vgaMain.Segment0, _vgaMain.Segment1, _vgaMain.Segment2, _holiday);
        // State is committed only after every file has loaded.
        _levelIndex = index;
        _level = level;
        _loadReplayMenuItem.Enabled = true;
        _levelMenuItems[index].Checked = true;
        _vgaGround = vgaGround;
        _vgaSpecial = vgaSpecial;
    }

    private static string GetTrimmedLevelName(ImmutableArray<byte> levelName)
    {
        // Both NUL padding and spaces are trimmed from each end, so "  ABC\0\0" shows as "ABC".
        Span<byte> charsToTrim = [0, (byte)' '];

        return Encoding.ASCII.GetString(levelName.AsSpan().Trim(charsToTrim));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the menus and lays the 640x400 game control below the 24-pixel menu strip, hence the
    /// 640x424 client size. Audio and music start checked; Load Replay and the separator above Exit
    /// start hidden.
    /// </summary>
    private void InitializeComponent()
    {
        _gameControl = new GameControl();
        _menuStrip = new MenuStrip();
        _gameMenu = new ToolStripMenuItem();
        _loadGameMenuItem = new ToolStripMenuItem();
        _loadLevelsMenuItem = new ToolStripMenuItem();
        _gameMenuSeparator1 = new ToolStripSeparator();
        _loadReplayMenuItem = new ToolStripMenuItem();
        _gameMenuSeparator2 = new ToolStripSeparator();
        _exitMenuItem = new ToolStripMenuItem();
        _levelsMenu = new ToolStripMenuItem();
        _settingsMenu = new ToolStripMenuItem();
        _audioMenuItem = new ToolStripMenuItem();
        _musicMenuItem = new ToolStripMenuItem();
        _settingsMenuSeparator = new ToolStripSeparator();
        _fullScreenMenuItem = new ToolStripMenuItem();
        _helpMenu = new ToolStripMenuItem();
        _aboutMenuItem = new ToolStripMenuItem();
        _menuStrip.SuspendLayout();
        SuspendLayout();

        _gameControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        _gameControl.CausesValidation = false;
        _gameControl.Location = new Point(0, 24);
        _gameControl.Name = "_gameControl";
        _gameControl.Paused = false;
        _gameControl.Size = new Size(640, 400);
        _gameControl.TabIndex = 0;
        _gameControl.GameEnded += HandleGameEnded;
        _gameControl.MusicStarted += HandleMusicStarted;
        _gameControl.SoundPlayed += HandleSoundPlayed;

        _menuStrip.Items.AddRange(new ToolStripItem[] { _gameMenu, _levelsMenu, _settingsMenu, _helpMenu });
        _menuStrip.Location = new Point(0, 0);
        _menuStrip.Name = "_menuStrip";
        _menuStrip.Padding = new Padding(0);
        _menuStrip.Size = new Size(640, 24);
        _menuStrip.TabIndex = 1;
        _menuStrip.MenuActivate += HandleMenuActivate;
        _menuStrip.MenuDeactivate += HandleMenuDeactivate;

        _gameMenu.DropDownItems.AddRange(new ToolStripItem[] { _loadGameMenuItem, _loadLevelsMenuItem, _gameMenuSeparator1, _loadReplayMenuItem, _gameMenuSeparator2, _exitMenuItem });
        _gameMenu.Name = "_gameMenu";
        _gameMenu.Size = new Size(50, 24);
        _gameMenu.Text = "&Game";

        _loadGameMenuItem.Name = "_loadGameMenuItem";
        _loadGameMenuItem.ShortcutKeys = Keys.Control | Keys.G;
        _loadGameMenuItem.Size = new Size(188, 22);
        _loadGameMenuItem.Text = "Load &Game...";
        _loadGameMenuItem.Click += HandleLoadGameMenuItemClicked;

        _loadLevelsMenuItem.Name = "_loadLevelsMenuItem";
        _loadLevelsMenuItem.ShortcutKeys = Keys.Control | Keys.L;
        _loadLevelsMenuItem.Size = new Size(188, 22);
        _loadLevelsMenuItem.Text = "Load &Levels...";
        _loadLevelsMenuItem.Click += HandleLoadLevelsMenuItemClicked;

        _gameMenuSeparator1.Name = "_gameMenuSeparator1";
        _gameMenuSeparator1.Size = new Size(185, 6);

        _loadReplayMenuItem.Enabled = false;
        _loadReplayMenuItem.Name = "_loadReplayMenuItem";
        _loadReplayMenuItem.ShortcutKeys = Keys.Control | Keys.R;
        _loadReplayMenuItem.Size = new Size(188, 22);
        _loadReplayMenuItem.Text = "Load &Replay...";
        _loadReplayMenuItem.Visible = false;
        _loadReplayMenuItem.Click += HandleLoadReplayMenuItemClicked;

        _gameMenuSeparator2.Name = "_gameMenuSeparator2";
        _gameMenuSeparator2.Size = new Size(185, 6);
        _gameMenuSeparator2.Visible = false;

        _exitMenuItem.Name = "_exitMenuItem";
        _exitMenuItem.ShortcutKeyDisplayString = "Alt+F4";
        _exitMenuItem.Size = new Size(188, 22);
        _exitMenuItem.Text = "E&xit";
        _exitMenuItem.Click += HandleExitMenuItemClicked;

        _levelsMenu.Name = "_levelsMenu";
        _levelsMenu.Size = new Size(51, 24);
        _levelsMenu.Text = "&Levels";
        _levelsMenu.Visible = false;

        _settingsMenu.DropDownItems.AddRange(new ToolStripItem[] { _audioMenuItem, _musicMenuItem, _settingsMenuSeparator, _fullScreenMenuItem });
        _settingsMenu.Name = "_settingsMenu";
        _settingsMenu.Size = new Size(61, 24);
        _settingsMenu.Text = "&Settings";

        _audioMenuItem.Checked = true;
        _audioMenuItem.CheckOnClick = true;
        _audioMenuItem.CheckState = CheckState.Checked;
        _audioMenuItem.Name = "_audioMenuItem";
        _audioMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.M;
        _audioMenuItem.Size = new Size(187, 22);
        _audioMenuItem.Text = "&Audio";
        _audioMenuItem.CheckedChanged += HandleAudioCheckedChanged;

        _musicMenuItem.Checked = true;
        _musicMenuItem.CheckOnClick = true;
        _musicMenuItem.CheckState = CheckState.Checked;
        _musicMenuItem.Name = "_musicMenuItem";
        _musicMenuItem.ShortcutKeys = Keys.Control | Keys.M;
        _musicMenuItem.Size = new Size(187, 22);
        _musicMenuItem.Text = "&Music";
        _musicMenuItem.CheckedChanged += HandleMusicCheckedChanged;

        _settingsMenuSeparator.Name = "_settingsMenuSeparator";
        _settingsMenuSeparator.Size = new Size(184, 6);

        _fullScreenMenuItem.CheckOnClick = true;
        _fullScreenMenuItem.Name = "_fullScreenMenuItem";
        _fullScreenMenuItem.ShortcutKeys = Keys.Alt | Keys.Enter;
        _fullScreenMenuItem.Size = new Size(187, 22);
        _fullScreenMenuItem.Text = "&Full screen";
        _fullScreenMenuItem.CheckedChanged += HandleFullScreenCheckedChanged;

        _helpMenu.DropDownItems.AddRange(new ToolStripItem[] { _aboutMenuItem });
        _helpMenu.Name = "_helpMenu";
        _helpMenu.Size = new Size(44, 24);
        _helpMenu.Text = "&Help";

        _aboutMenuItem.Name = "_aboutMenuItem";
        _aboutMenuItem.Size = new Size(107, 22);
        _aboutMenuItem.Text = "&About";
        _aboutMenuItem.Click += HandleAboutMenuItemClicked;

        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.Black;
        ClientSize = new Size(640, 424);
        Controls.Add(_gameControl);
        Controls.Add(_menuStrip);
        Icon = Properties.Resources.icon;
        MainMenuStrip = _menuStrip;
        MinimumSize = new Size(336, 263);
        Name = "GameForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "Golems";
        _menuStrip.ResumeLayout(false);
        _menuStrip.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
