/*
 * Runs the game rules and the renderer on the placeholder game folder. Data writes that folder
 * once into a temp directory and reads it back with the game's readers. Each test builds a
 * GameState for one of the three placeholder levels, wraps it in a ReplayableGameState and steps
 * it, either directly or through TestGame's Tick. The tests check outcomes and sound order, skill
 * assignment, a replay round trip through a stream that returns one byte per read, and individual
 * pixels of the view and the control panel.
 */
using Golems.Data;
using Golems.PlaceholderData;

namespace Golems.Tests;

public class CoreTests
{
    /// <summary>
    /// The indexes follow the order of PlaceholderGame.CreateLevels.
    /// </summary>
    private const int _walkLevel = 0;
    private const int _wallLevel = 1;
    private const int _trapLevel = 2;

    /// <summary>
    /// The placeholder game folder, read with the game's own readers as GameForm reads it.
    /// </summary>
    private static class Data
    {
        public static readonly Ground Ground;
        public static readonly VgaGround VgaGround;
        public static readonly VgaMain VgaMain;
        public static readonly VgaSpecial VgaSpecial;
        public static readonly Level[] Levels;

        /// <summary>
        /// Runs once, on the first use of Data. A unique directory keeps parallel runs apart.
        /// Ground is read before VgaGround because VgaGround.ReadFrom takes the Ground. The
        /// directory is deleted once everything is held in memory.
        /// </summary>
        static Data()
        {
            var directoryPath = Path.Combine(Path.GetTempPath(), "golems-core-" + Guid.NewGuid().ToString("N"));
            PlaceholderGame.Write(directoryPath);
            using (var stream = File.OpenRead(Path.Combine(directoryPath, FileNames.GetGroundFileName(0))))
                Ground = Ground.ReadFrom(stream);
            using (var stream = File.OpenRead(Path.Combine(directoryPath, FileNames.GetVgaGroundFileName(0))))
                VgaGround = VgaGround.ReadFrom(stream, Ground);
            using (var stream = File.OpenRead(Path.Combine(directoryPath, FileNames.GolemsVgaMainFileName)))
                VgaMain = VgaMain.ReadFrom(stream, VgaMainSegments.Segment0 | VgaMainSegments.Segment1 | VgaMainSegments.Segment2);
            using (var stream = File.OpenRead(Path.Combine(directoryPath, FileNames.GetVgaSpecialFileName(1))))
                VgaSpecial = VgaSpecial.ReadFrom(stream);
            using (var stream = File.OpenRead(Path.Combine(directoryPath, PlaceholderGame.LevelsFileName)))
                Levels = [.. Level.ReadLevelsFrom(stream)];
            Directory.Delete(directoryPath, recursive: true);
        }
    }

    /// <summary>
    /// The special graphics are passed only when the level names a special id; of the three levels,
    /// only the trap level does, with id 1.
    /// </summary>
    private static GameState CreateGameState(int levelIndex) => new(GameMode.Golems, Data.Levels[levelIndex], Data.Levels[levelIndex].SpecialId != 0 ? Data.VgaSpecial : null,
        Data.VgaGround.PieceInfos, Data.Ground.GadgetInfos, Data.VgaMain.Segment1!.BashMasks, Data.VgaMain.Segment1.MineMasks, Data.VgaMain.Segment1.ExplodeMask);

    private static void PlayToEnd(ReplayableGameState gameState)
    {
        while (!gameState.Done)
            gameState.StepForward();
    }

    private static (ReplayableGameState, List<Sound>) PlayLevel(int levelIndex)
    {
        // Sounds are recorded in the order the state raises them, so tests can check both their
        // order and their counts.
        var gameState = new ReplayableGameState(CreateGameState(levelIndex));
        var sounds = new List<Sound>();
        gameState.SoundPlayed += sounds.Add;
        PlayToEnd(gameState);
        return (gameState, sounds);
    }

    /// <summary>
    /// Steps until golem 0 walks, then gives it the skill at its own position.
    /// </summary>
    private static ReplayStep AssignToFirstWalker(ReplayableGameState gameState, StepAction skill)
    {
        // Waits until at least one golem is out and golem 0 has left its entrance activity for
        // walking.
        while (gameState.ReleasedCount == 0 || gameState.Golems[0].Activity != GolemActivity.Walking)
            gameState.StepForward();
        var golem = gameState.Golems[0];
        // Aims at golem.Y - 5, the same row where the view tests find the golem's colour-3 column;
        // idle: false makes this step an assignment rather than an idle step.
        return gameState.StepForward(skill, golem.X, golem.Y - 5, idle: false);
    }

    [Fact]
    public void WalkersLeaveTheEntranceAndTheLevelIsWonAtTheExit()
    {
        var (gameState, sounds) = PlayLevel(_walkLevel);

        // Every golem is released and every one reaches the exit, which meets the level's minimum.
        Assert.Equal(gameState.MaxReleasedCount, gameState.ReleasedCount);
        Assert.Equal(gameState.MaxReleasedCount, gameState.SavedCount);
        Assert.True(gameState.SavedCount >= gameState.MinSavedCount);
        Assert.Equal([Sound.EntranceOpen, Sound.EntranceIn], sounds.Take(2));
        Assert.Contains(Sound.Exit, sounds);
    }

    [Fact]
    public void WalkersTurnedIntoTheWaterLoseTheLevel()
    {
        var (gameState, sounds) = PlayLevel(_wallLevel);

        // With no skill given, the wall turns the walkers back into the water, so fewer than the
        // minimum are saved.
        Assert.True(gameState.SavedCount < gameState.MinSavedCount);
        Assert.Contains(Sound.Splash, sounds);
        Assert.DoesNotContain(Sound.Exit, sounds);
    }

    [Fact]
    public void ATrapKillsAgainOnceItsLoopEnds()
    {
        var (gameState, sounds) = PlayLevel(_trapLevel);

        // Each kill plays the trap gadget's sound, so counting that sound counts the kills. More
        // than one kill shows the trap works again after its loop, and saved = released - kills
        // shows every other golem got out.
        var killedCount = sounds.Count(sound => sound == Data.Ground.GadgetInfos[3].TrapSound);
        Assert.True(killedCount > 1);
        Assert.Equal(gameState.MaxReleasedCount - killedCount, gameState.SavedCount);
    }

    [Fact]
    public void AClimbSkillMakesTheWalkerClimbTheWall()
    {
        var gameState = new ReplayableGameState(CreateGameState(_wallLevel));

        var replayStep = AssignToFirstWalker(gameState, StepAction.AssignClimbSkill);

        Assert.Equal(StepAction.AssignClimbSkill, replayStep.Action);
        Assert.Equal(0, replayStep.GolemIndex);
        // The wall level grants 3 climb skills, so one assignment leaves 2.
        Assert.Equal(2, gameState.ClimbSkillCount);
        // The loop also stops at Done, so a golem that never climbs fails the assertion below
        // instead of looping forever.
        while (!gameState.Done && gameState.Golems[0].Activity != GolemActivity.Climbing)
            gameState.StepForward();
        Assert.Equal(GolemActivity.Climbing, gameState.Golems[0].Activity);
    }

    [Fact]
    public void AWrittenReplayIsReadBackValidatedAndReplaysToTheSameResult()
    {
        // The untouched start state is kept so the replay can be validated against the same
        // beginning.
        var initialGameState = CreateGameState(_wallLevel);
        var gameState = new ReplayableGameState(initialGameState);
        AssignToFirstWalker(gameState, StepAction.AssignClimbSkill);
        PlayToEnd(gameState);
        var replay = gameState.GetReplay();
        using var stream = new MemoryStream();

        replay.WriteTo(stream);
        // Reading through TrickleStream makes LoadFrom cope with reads that return one byte at a
        // time.
        var readReplay = Replay.LoadFrom(new TrickleStream(stream.ToArray()));
        // Validate has to yield a state that is in replay mode, which this test then plays out
        // independently.
        var replayed = ReplayableGameState.Validate(initialGameState, readReplay);

        Assert.Equal(replay, readReplay);
        Assert.NotNull(replayed);
        Assert.True(replayed.Replaying);
        PlayToEnd(replayed);
        // Replaying must reproduce both the result and the exact length of the recorded game.
        Assert.Equal(gameState.SavedCount, replayed.SavedCount);
        Assert.Equal(gameState.StepCount, replayed.StepCount);
        // A seek past the recorded end stops there.
        Assert.True(Task.Run(() => replayed.StepTo(replayed.StepCount + 2)).Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(gameState.StepCount, replayed.StepCount);
    }

    /// <summary>
    /// Hands out one byte a read, as a network or compressed stream may.
    /// </summary>
    private sealed class TrickleStream(byte[] buffer) : MemoryStream(buffer)
    {
        /// <summary>
        /// Caps every read at one byte, whatever count is asked for.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
    }

    /// <summary>
    /// Game as GameControl derives it, with the window left out.
    /// </summary>
    private sealed class TestGame(ReplayableGameState gameState, Level level)
        : Game(gameState, level, Data.VgaGround, null, Data.VgaMain.Segment0!, Data.VgaMain.Segment1!, Data.VgaMain.Segment2!, holiday: false)
    {
        /// <summary>
        /// These wrappers expose Game's protected view, panel, scroll and key handling; the
        /// overrides below turn the window callbacks into no-ops.
        /// </summary>
        public byte[] GetViewImage() => GetViewImage(out _, out _).ToArray();
        public byte[] GetControlPanelImage() => GetControlPanelImage(out _).ToArray();
        public int GetViewX() => ViewX;
        public void PressXrayKey() => OnKeyDown(Key.XrayView);
        public override void Invalidate(Rectangle rectangle) { }
        public override void Update() { }
        public override void InvalidateMouse() { }
        protected override void OnGameEnded() { }
        protected override void OnMusicStarted() { }
        protected override void OnSoundPlayed(Sound sound) { }
    }

    [Fact]
    public void TheViewAndPanelShowTheWalkersAndThePanel()
    {
        var gameState = new ReplayableGameState(CreateGameState(_walkLevel));
        var game = new TestGame(gameState, Data.Levels[_walkLevel]);
        // Tick drives both the game state and the drawing, as the window would.
        while (gameState.ReleasedCount == 0)
            game.Tick();
        // Just released, the golem is drawn over the entrance.
        var golem = gameState.Golems[0];
        // Converts the world X to a column of the 320-pixel-wide view by removing the scroll
        // position and the terrain offset.
        var x = golem.X - game.GetViewX() - ViewRenderer.TerrainImageViewXOffset;
        Assert.Equal(3, game.GetViewImage()[(golem.Y - 5) * 320 + x]);
        while (gameState.Golems[0].Activity != GolemActivity.Walking)
            game.Tick();

        var view = game.GetViewImage();
        var panel = game.GetControlPanelImage();

        // The placeholder golem is a 4-pixel column of colour 3 in the middle of its frame.
        golem = gameState.Golems[0];
        x = golem.X - game.GetViewX() - ViewRenderer.TerrainImageViewXOffset;
        Assert.Equal(3, view[(golem.Y - 5) * 320 + x]);
        // Six pixels to the left lies outside the 4-pixel column, and the view there holds colour
        // 0.
        Assert.Equal(0, view[(golem.Y - 5) * 320 + x - 6]);
        // "OUT 1" in the status line: glyph cells 14 and 18 hold the font's colour-3 block.
        Assert.Equal(3, panel[8 * 320 + 14 * 8 + 3]);
        Assert.Equal(3, panel[8 * 320 + 18 * 8 + 3]);
        Assert.Equal(0, panel[8 * 320 + 17 * 8 + 3]);
        // The x-ray view marks golem pixels with bit 1.
        game.PressXrayKey();
        game.Tick();
        golem = gameState.Golems[0];
        x = golem.X - game.GetViewX() - ViewRenderer.TerrainImageViewXOffset;
        // Only the low four bits are compared, and of those only bit 1 may be set.
        Assert.Equal(1 << 1, game.GetViewImage()[(golem.Y - 5) * 320 + x] & 0x0F);
    }

    [Fact]
    public void AReplayedSkillShowsACalloutOverItsGolem()
    {
        var initialGameState = CreateGameState(_wallLevel);
        var gameState = new ReplayableGameState(initialGameState);
        var replayStep = AssignToFirstWalker(gameState, StepAction.AssignClimbSkill);
        // The replay contains only the climb assignment; Validate's result is asserted non-null
        // with "!".
        var replayed = ReplayableGameState.Validate(initialGameState, gameState.GetReplay())!;
        var game = new TestGame(replayed, Data.Levels[_wallLevel]);

        // Ticks until the replayed state has passed the step at which the skill was recorded, so
        // the callout is already showing.
        while (replayed.StepCount <= replayStep.StepCount)
            game.Tick();

        // The callout's climbing frame puts its colour-3 column 1 pixel right of the golem's.
        var golem = replayed.Golems[0];
        var x = golem.X - game.GetViewX() - ViewRenderer.TerrainImageViewXOffset;
        // The callout is drawn above the golem, so its pixel is checked at Y - 19.
        Assert.Equal(3, game.GetViewImage()[(golem.Y - 19) * 320 + x + 1]);
    }
}
