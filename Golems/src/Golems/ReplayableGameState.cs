/*
 * Wraps a GameState so play can be recorded as ReplaySteps, replayed and rewound. Snapshots go
 * into _gameStates once at least 17 steps have passed since the last one, starting with the
 * initial state, and each snapshot is compressed against the initial terrain image and effect map
 * when a newer one is added. Rewinding restores a snapshot and simulates forward again, applying
 * each recorded step when its step count comes up. While a replay step count is set, user input is
 * refused and steps come only from the record. Any user-driven change first discards recorded
 * steps beyond the current point, then appends the new step. Music and sound events from the inner
 * state are forwarded, except during silent fast-forwarding.
 */
using Golems.Data;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Golems;

internal sealed class ReplayableGameState
{
    /// <summary>
    /// The live state; StepTo replaces it with a fresh clone of a snapshot, so event handlers must
    /// be attached again every time it changes.
    /// </summary>
    private GameState _gameState;
    /// <summary>
    /// Uncompressed copies of the initial terrain image and effect map; snapshots are compressed
    /// against these references.
    /// </summary>
    private readonly ImmutableArray<byte> _terrainImageReference;
    private readonly ImmutableArray<AscribedEffect> _effectMapReference;
    /// <summary>
    /// Step at which a loaded replay ends. While it is non-null, user actions are refused and Done
    /// becomes true on reaching it; it is null during free play.
    /// </summary>
    private uint? _replayStepCount;
    private readonly List<ReplayStep> _replaySteps;
    /// <summary>
    /// Index of the next recorded step to apply; every step before it has already been applied to
    /// _gameState.
    /// </summary>
    private int _replayStepIndex;
    /// <summary>
    /// Release rate treated as already recorded; when the live rate differs, the difference is a
    /// pending change that the next step writes into _replaySteps.
    /// </summary>
    private byte _releaseRate;
    /// <summary>
    /// Snapshots in ascending step order; entry 0 is always the initial state, which StepTo's
    /// binary search and GetInitialGameState rely on.
    /// </summary>
    private readonly List<GameStateEntry> _gameStates = [];

    public ReplayableGameState(
        GameState gameState)
        : this(
            gameState,
            replayStepCount: null,
            replaySteps: null)
    {
    }

    internal ReplayableGameState(
        GameState gameState,
        uint? replayStepCount,
        IEnumerable<ReplayStep>? replaySteps)
    {
        ArgumentNullException.ThrowIfNull(gameState);

        // The caller's state is cloned before it is decompressed and subscribed to, so the
        // caller's object is left unchanged.
        _gameState = gameState.Clone();
        _gameState.Decompress();

        if (_gameState.StepCount != 0)
        {
            throw new ArgumentException("Must be initial state.", nameof(gameState));
        }

        // Another strategy is to record MusicStarted events in the replay.  Doing it like this seemed
        // simpler, at least for now.
        _gameState.MusicStarted += HandleMusicStarted;
        _gameState.SoundPlayed += HandleSoundPlayed;

        // The initial snapshot is a separate clone, so later stepping of _gameState cannot alter
        // it.
        _gameStates.Add(new GameStateEntry(
            _gameState.StepCount,
            _gameState.Clone()));

        _terrainImageReference = ImmutableArray.ToImmutableArray(_gameState.TerrainImage);
        _effectMapReference = ImmutableArray.ToImmutableArray(_gameState.EffectMap);

        _replayStepCount = replayStepCount;
        // Copies the given steps into a private list that StopReplaying and AddReplayStepIfNeeded
        // can modify.
        _replaySteps = replaySteps is not null ? [.. replaySteps] : [];
        _releaseRate = _gameState.ReleaseRate;
    }

    /// <summary>
    /// Restarts from the other object's initial snapshot at step 0 with a copy of all its recorded
    /// steps. _replayStepIndex starts at 0 and _replayStepCount is null, so stepping forward
    /// replays the copied record until it runs out.
    /// </summary>
    private ReplayableGameState(ReplayableGameState other)
    {
        var initialGameState = other._gameStates[0].GameState;
        _gameState = initialGameState.Clone();
        _gameState.Decompress();

        // Another strategy is to record MusicStarted events in the replay.  Doing it like this seemed
        // simpler, at least for now.
        _gameState.MusicStarted += HandleMusicStarted;
        _gameState.SoundPlayed += HandleSoundPlayed;

        _gameStates.Add(new GameStateEntry(
            initialGameState.StepCount,
            initialGameState));

        _terrainImageReference = other._terrainImageReference;
        _effectMapReference = other._effectMapReference;

        _replaySteps = [.. other._replaySteps];
        _releaseRate = other._releaseRate;
    }

    public event Action? MusicStarted;

    public event Action<Sound>? SoundPlayed;

    public uint? ReplayStepCount
    {
        get => _replayStepCount;

        set
        {
            // Refused when the game has already passed the new value. Comparing against null is
            // false in C#, so clearing the value to null always succeeds.
            if (_gameState.StepCount > value)
            {
                throw new InvalidOperationException(
                    "Step count already exceeds value.");
            }

            _replayStepCount = value;
            // The current live rate counts as recorded, so no rate-change step is written for it.
            _releaseRate = _gameState.ReleaseRate;
        }
    }

    /// <summary>
    /// True while recorded steps drive play: a replay step count is set, or recorded steps lie
    /// ahead of the current step (after stepping back).
    /// </summary>
    public bool Replaying => _replayStepCount is not null || _replayStepIndex < _replaySteps.Count;

    public bool Done => _gameState.Done ||
        _gameState.StepCount == _replayStepCount;

    public uint StepCount => _gameState.StepCount;

    public GameMode GameMode => _gameState.GameMode;

    public ImmutableArray<byte> LevelName => _gameState.LevelName;

    public float StepsPerSecond => _gameState.StepsPerSecond;

    public byte MinReleaseRate => _gameState.MinReleaseRate;

    public byte ReleaseRate => _gameState.ReleaseRate;

    public byte MaxReleasedCount => _gameState.MaxReleasedCount;

    public byte ReleasedCount => _gameState.ReleasedCount;

    public byte ExistentCount => _gameState.ExistentCount;

    public byte ExplodingCount => _gameState.ExplodingCount;

    public byte MinSavedCount => _gameState.MinSavedCount;

    public byte SavedCount => _gameState.SavedCount;

    public byte TimeMinutesRemaining => _gameState.TimeMinutesRemaining;

    public byte TimeSecondsRemaining => _gameState.TimeSecondsRemaining;

    public sbyte TimeStepsRemaining => _gameState.TimeStepsRemaining;

    public uint TimeTotalStepsRemaining => _gameState.TimeTotalStepsRemaining;

    public byte ClimbSkillCount => _gameState.ClimbSkillCount;

    public byte FloatSkillCount => _gameState.FloatSkillCount;

    public byte BombSkillCount => _gameState.BombSkillCount;

    public byte BlockSkillCount => _gameState.BlockSkillCount;

    public byte BuildSkillCount => _gameState.BuildSkillCount;

    public byte BashSkillCount => _gameState.BashSkillCount;

    public byte MineSkillCount => _gameState.MineSkillCount;

    public byte DigSkillCount => _gameState.DigSkillCount;

    public bool Nuking => _gameState.Nuking;

    public ReadOnlySpan<GameState.ReadOnlyGadget> Gadgets => _gameState.Gadgets;

    public ReadOnlySpan<byte> TerrainImage => _gameState.TerrainImage;

    public ReadOnlySpan<AscribedEffect> EffectMap => _gameState.EffectMap;

    public ReadOnlySpan<GameState.ReadOnlyGolem> Golems => _gameState.Golems;

    /// <summary>
    /// Runs the replay on a private copy of the initial state. It returns null if a recorded skill
    /// step cannot be located, if a step fails or assigns a different golem, if the game throws
    /// InvalidOperationException, or if the final done flag or saved count differs from the replay.
    /// Otherwise it returns a new object set up to replay it.
    /// </summary>
    public static ReplayableGameState? Validate(GameState gameState, Replay replay)
    {
        ArgumentNullException.ThrowIfNull(gameState);
        ArgumentNullException.ThrowIfNull(replay);

        // Two clones: initialGameState stays untouched for the returned object, and the second one
        // is consumed by the simulation.
        var initialGameState = gameState.Clone();

        if (initialGameState.StepCount != 0)
        {
            throw new ArgumentException("Must be initial state.", nameof(gameState));
        }

        gameState = initialGameState.Clone();
        gameState.Decompress();

        try
        {
            var replaySteps = replay.ReplaySteps;
            var replayStepIndex = 0;

            // Each iteration advances the game exactly one step, either with the recorded action
            // due at this count or with NoAction.
            while (!gameState.Done && gameState.StepCount < replay.StepCount)
            {
                if (replayStepIndex < replaySteps.Length)
                {
                    var replayStep = replaySteps[replayStepIndex];

                    if (replayStep.StepCount == gameState.StepCount)
                    {
                        if (gameState.ReleaseRate != replayStep.ReleaseRate)
                        {
                            gameState.SetReleaseRate(replayStep.ReleaseRate);
                        }

                        // A failed selection lookup is fatal only for skill actions; other
                        // recorded actions proceed without a located golem.
                        if (!gameState.TryGetSelectionXY(
                                replayStep.GolemIndex,
                                replayStep.XYOffset,
                                out var x,
                                out var y,
                                out var idle) &&
                            replayStep.Action >= StepAction.AssignClimbSkill)
                        {
                            return null;
                        }

                        // The step must succeed and must pick the same golem the recording named;
                        // otherwise the simulation has diverged from the replay.
                        if (!gameState.Step(
                                replayStep.Action,
                                x,
                                y,
                                idle,
                                out var results) ||
                            results.AssignedGolemIndex != replayStep.GolemIndex)
                        {
                            return null;
                        }

                        replayStepIndex++;

                        // The recorded step has already advanced the game, so the NoAction step
                        // below is skipped for this iteration.
                        continue;
                    }
                }

                gameState.Step(
                    StepAction.NoAction,
                    x: 0,
                    y: 0,
                    idle: false,
                    out _);
            }
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        if (gameState.Done != replay.Done ||
            gameState.SavedCount != replay.SavedCount)
        {
            return null;
        }

        // The new object starts at step 0 in replay mode, ending at the replay's step count.
        return new ReplayableGameState(
            initialGameState,
            replay.StepCount,
            replay.ReplaySteps);
    }

    public ReplayableGameState Clone() => new(this);

    /// <summary>
    /// Returns a decompressed clone; the stored snapshot, which may be compressed, is left as it
    /// is.
    /// </summary>
    public GameState GetInitialGameState()
    {
        var initialGameState = _gameStates[0].GameState.Clone();
        initialGameState.Decompress();
        return initialGameState;
    }

    /// <summary>
    /// Exports only the steps before _replayStepIndex, the ones already applied, so after a rewind
    /// the recorded steps ahead are left out. Done, SavedCount and StepCount are the live values.
    /// </summary>
    public Replay GetReplay()
    {
        var replaySteps = new ReplayStep[_replayStepIndex];

        _replaySteps.CopyTo(0, replaySteps, 0, _replayStepIndex);

        return new Replay(
            GameMode,
            Done,
            SavedCount,
            StepCount,
            ImmutableCollectionsMarshal.AsImmutableArray(replaySteps));
    }

    /// <summary>
    /// Leaves replay mode and discards the recorded steps from the current index on, so the record
    /// ends at the present step and new steps append cleanly.
    /// </summary>
    public void StopReplaying()
    {
        _replayStepCount = null;

        var count = _replaySteps.Count;

        if (_replayStepIndex < count)
        {
            _replaySteps.RemoveRange(_replayStepIndex, count - _replayStepIndex);
        }
    }

    /// <summary>
    /// Refused in replay mode. Otherwise the future record is discarded even if the increase then
    /// fails. A successful change is not recorded here; the next step records it because
    /// _releaseRate no longer matches.
    /// </summary>
    public bool TryIncreaseReleaseRate()
    {
        if (_replayStepCount is not null)
        {
            return false;
        }

        StopReplaying();

        if (!_gameState.TryIncreaseReleaseRate())
        {
            return false;
        }

        return true;
    }

    public bool TryDecreaseReleaseRate()
    {
        if (_replayStepCount is not null)
        {
            return false;
        }

        StopReplaying();

        if (!_gameState.TryDecreaseReleaseRate())
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Follows the same policy as the increase and decrease methods, but is silently ignored in
    /// replay mode.
    /// </summary>
    public void SetReleaseRate(byte releaseRate)
    {
        if (_replayStepCount is not null)
        {
            return;
        }

        StopReplaying();
        _gameState.SetReleaseRate(releaseRate);
    }

    public void GetSelectedGolems(StepAction skill, int x, int y, bool idle, out GameState.Results results, out byte golemCount)
    {
        _gameState.GetSelectedGolems(skill, x, y, idle, out results, out golemCount);
    }

    public bool TryGetSelectionXY(byte golemIndex, byte xyOffset, out int x, out int y, out bool idle)
    {
        return _gameState.TryGetSelectionXY(golemIndex, xyOffset, out x, out y, out idle);
    }

    /// <summary>
    /// Uses TryStep instead of Step. It returns default and records nothing when in replay mode or
    /// when the attempt fails. NoAction is rejected because a plain advance goes through
    /// StepForward.
    /// </summary>
    public ReplayStep TryStepForward(StepAction action, int x, int y, bool idle)
    {
        if (action == StepAction.NoAction)
        {
            throw new ArgumentException("Invalid value.", nameof(action));
        }

        if (_replayStepCount is not null)
        {
            return default;
        }

        // Captured before stepping so the recorded step carries the count it was applied on, which
        // is the count Step() matches recorded steps against.
        var stepCount = _gameState.StepCount;

        if (!_gameState.TryStep(action, x, y, idle, out var results))
        {
            return default;
        }

        AddGameStateIfNeeded();

        return AddReplayStepIfNeeded(
            stepCount,
            action,
            results.AssignedGolemIndex,
            results.XYOffset);
    }

    /// <summary>
    /// A pending release-rate change goes through the action path so a NoAction step carrying the
    /// new rate is recorded; otherwise Step() applies any recorded step that is due.
    /// </summary>
    public ReplayStep StepForward()
    {
        if (_releaseRate != _gameState.ReleaseRate)
        {
            return StepForward(StepAction.NoAction, x: 0, y: 0, idle: false);
        }

        return Step();
    }

    /// <summary>
    /// In replay mode, Step(action, ...) ignores the given action and falls back to Step().
    /// </summary>
    public ReplayStep StepForward(StepAction action, int x, int y, bool idle)
    {
        if (action == StepAction.NoAction &&
            _releaseRate == _gameState.ReleaseRate)
        {
            return Step();
        }

        return Step(action, x, y, idle);
    }

    /// <summary>
    /// At step 0 this calls StepTo(0), which restores the initial snapshot and returns default.
    /// </summary>
    public ReplayStep StepBackward()
    {
        if (_gameState.StepCount > 0)
        {
            return StepTo(_gameState.StepCount - 1);
        }

        return StepTo(0);
    }

    /// <summary>
    /// Rewinds to the last snapshot strictly before the target, or to snapshot 0, then replays
    /// forward so the final step is audible and returns its recorded step. For example, with
    /// snapshots at 0, 17 and 34: a target of 17 finds index 1 and steps back to 0, runs silently
    /// to 16, then makes one audible step to 17. A target of 20 gives ~index 2, decremented to 1,
    /// so it restores 17 and runs silently to 19. Targets ahead of the current step skip the
    /// rewind.
    /// </summary>
    public ReplayStep StepTo(uint stepCount)
    {
        if (stepCount <= _gameState.StepCount)
        {
            var index = _gameStates.BinarySearch(
                GameStateStepComparer.CreateStep(stepCount),
                GameStateStepComparer.Instance);

            if (index < 0)
            {
                index = ~index;
            }

            if (index > 0)
            {
                index--;
            }

            var removeIndex = index + 1;

            // Later snapshots are dropped; AddGameStateIfNeeded rebuilds them on the way forward.
            _gameStates.RemoveRange(removeIndex, _gameStates.Count - removeIndex);

            _gameState = _gameStates[index].GameState.Clone();
            _gameState.Decompress();

            // The new clone has no subscribers, so the forwarding handlers are attached again.
            _gameState.MusicStarted += HandleMusicStarted;
            _gameState.SoundPlayed += HandleSoundPlayed;

            // Points the index at the first recorded step at or after the restored step; when
            // there is no exact match, the complement of the negative result gives that insertion
            // point.
            _replayStepIndex = _replaySteps.BinarySearch(
                ReplayStepComparer.CreateStep(_gameState.StepCount),
                ReplayStepComparer.Instance);

            if (_replayStepIndex < 0)
            {
                _replayStepIndex = ~_replayStepIndex;
            }

            // The snapshot's own rate counts as recorded, so restoring it writes no rate-change
            // step.
            _releaseRate = _gameState.ReleaseRate;
        }

        if (_gameState.StepCount == stepCount)
        {
            return default;
        }

        // Intermediate steps run with the events detached so skipping ahead makes no sound. The
        // loop also stops at the replay end, where Step() would do nothing.
        if (_gameState.StepCount + 1 < stepCount)
        {
            _gameState.MusicStarted -= HandleMusicStarted;
            _gameState.SoundPlayed -= HandleSoundPlayed;

            while (_gameState.StepCount + 1 < stepCount && _gameState.StepCount != _replayStepCount)
            {
                Step();
            }

            _gameState.MusicStarted += HandleMusicStarted;
            _gameState.SoundPlayed += HandleSoundPlayed;
        }

        return Step();
    }

    /// <summary>
    /// Advances one step from the record: a recorded step due at the current count is applied with
    /// its release rate and selection; otherwise a NoAction step runs. It does nothing at the
    /// replay end and returns the applied step, or default.
    /// </summary>
    private ReplayStep Step()
    {
        if (_replayStepCount == _gameState.StepCount)
        {
            return default;
        }

        if (_replayStepIndex < _replaySteps.Count)
        {
            var replayStep = _replaySteps[_replayStepIndex];

            if (replayStep.StepCount == _gameState.StepCount)
            {
                try
                {
                    if (_gameState.ReleaseRate != replayStep.ReleaseRate)
                    {
                        _gameState.SetReleaseRate(replayStep.ReleaseRate);
                    }

                    _gameState.TryGetSelectionXY(
                        replayStep.GolemIndex,
                        replayStep.XYOffset,
                        out var x,
                        out var y,
                        out var idle);

                    _gameState.Step(replayStep.Action, x, y, idle, out var results);
                }
                catch
                {
                    // If there was an exception, then presumably the game step wasn't
                    // executed.  The replay is not valid.
                    StopReplaying();
                    // StopReplaying has already cut the record at the failing step and cleared the
                    // replay step count, so user input is accepted after the rethrow.
                    throw;
                }

                _replayStepIndex++;
                AddGameStateIfNeeded();
                // The rate set by the record counts as recorded and is not written again.
                _releaseRate = _gameState.ReleaseRate;

                return replayStep;
            }
        }

        // This path leaves _releaseRate alone, so a user rate change stays pending until a step
        // records it.
        _gameState.Step(
            StepAction.NoAction,
            x: 0,
            y: 0,
            idle: false,
            out _);

        AddGameStateIfNeeded();

        return default;
    }

    /// <summary>
    /// A rejected action is passed on as NoAction, which AddReplayStepIfNeeded records only if the
    /// release rate has changed.
    /// </summary>
    private ReplayStep Step(StepAction action, int x, int y, bool idle)
    {
        if (_replayStepCount is not null)
        {
            return Step();
        }

        var stepCount = _gameState.StepCount;

        if (!_gameState.Step(action, x, y, idle, out var results))
        {
            action = StepAction.NoAction;
        }

        AddGameStateIfNeeded();

        return AddReplayStepIfNeeded(
            stepCount,
            action,
            results.AssignedGolemIndex,
            results.XYOffset);
    }

    /// <summary>
    /// Adds a snapshot once at least 17 steps have passed since the last one, compressing the entry
    /// it supersedes at that moment. For example, with the last snapshot at 0 and the live state at
    /// 17, entry 0 is compressed and a clone at 17 is appended.
    /// </summary>
    private void AddGameStateIfNeeded()
    {
        var entry = _gameStates[^1];

        if (_gameState.StepCount - entry.StepCount >= 17)
        {
            entry.GameState.Compress(_terrainImageReference, _effectMapReference);
            _gameStates.Add(new GameStateEntry(_gameState.StepCount, _gameState.Clone()));
        }
    }

    /// <summary>
    /// Any user-driven step first leaves replay mode and drops the future record, so the new step
    /// is appended at the end and the index equals the count. A step that neither acts nor changes
    /// the rate is not recorded.
    /// </summary>
    private ReplayStep AddReplayStepIfNeeded(
        uint stepCount,
        StepAction action,
        byte golemIndex,
        byte xyOffset)
    {
        StopReplaying();

        if (action == StepAction.NoAction &&
            _releaseRate == _gameState.ReleaseRate)
        {
            return default;
        }

        var replayStep = new ReplayStep(
            stepCount,
            _gameState.ReleaseRate,
            action,
            golemIndex,
            xyOffset);

        _replaySteps.Add(replayStep);
        _replayStepIndex = _replaySteps.Count;
        _releaseRate = _gameState.ReleaseRate;

        return replayStep;
    }

    /// <summary>
    /// Subscribers attach to this object once, and the forwarding handlers keep them attached
    /// across the _gameState swaps in StepTo.
    /// </summary>
    private void HandleMusicStarted()
    {
        MusicStarted?.Invoke();
    }

    private void HandleSoundPlayed(Sound sound)
    {
        SoundPlayed?.Invoke(sound);
    }

    /// <summary>
    /// Keeps the step count beside the snapshot so the comparer can order entries without reading
    /// the state; the probe from CreateStep carries a null state.
    /// </summary>
    private readonly struct GameStateEntry
    {
        public readonly uint StepCount;
        public readonly GameState GameState;

        public GameStateEntry(uint stepCount, GameState gameState)
        {
            StepCount = stepCount;
            GameState = gameState;
        }
    }

    /// <summary>
    /// Orders recorded steps by step count only. The probe uses NoGolemIndex and InvalidXYOffset
    /// because the constructor requires them with NoAction.
    /// </summary>
    private sealed class ReplayStepComparer : IComparer<ReplayStep>
    {
        public static readonly ReplayStepComparer Instance = new();

        public static ReplayStep CreateStep(uint stepCount)
        {
            return new ReplayStep(stepCount, 0, StepAction.NoAction, GameState.NoGolemIndex, GameState.Results.InvalidXYOffset);
        }

        public int Compare(ReplayStep x, ReplayStep y)
        {
            return x.StepCount.CompareTo(y.StepCount);
        }
    }

    private sealed class GameStateStepComparer : IComparer<GameStateEntry>
    {
        public static readonly GameStateStepComparer Instance = new();

        internal static GameStateEntry CreateStep(uint stepCount)
        {
            return new GameStateEntry(stepCount, null!);
        }

        public int Compare(GameStateEntry x, GameStateEntry y)
        {
            return x.StepCount.CompareTo(y.StepCount);
        }
    }
}
