/*
 * Simulates one golem level step by step. The constructor renders terrain, effects and gadgets
 * from the level. Each Step or TryStep applies an optional player action (a skill assignment or a
 * nuke) and then runs StepCore. StepCore releases golems from the four release points, advances
 * every golem through the Step*Golem methods, animates gadgets and counts down the clock. Golems
 * read and carve a working terrain image, where bit 3 marks solid pixels, and consult a coarse
 * effect map for exits, traps, hazards and turn cells. Between steps the big arrays can be
 * compressed as deltas against shared references, and a fresh state can be fingerprinted with
 * ComputeProblemHash.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Golems.Data;

namespace Golems;

internal sealed partial class GameState
{
    /// <summary>
    /// Read-only view of one gadget slot. Its single field lets the Gadgets property reinterpret
    /// the private Gadget array in place, without copying, so the two structs must keep the same
    /// layout.
    /// </summary>
    public readonly struct ReadOnlyGadget
    {
        private readonly Gadget _gadget;

        public byte FrameIndex => _gadget.FrameIndex;

        public bool HasRun => _gadget.HasRun;
    }

    /// <summary>
    /// Read-only view of one golem slot. The Golems property reinterprets the private array through
    /// it, which depends on this struct holding nothing but the Golem field.
    /// </summary>
    [DebuggerDisplay("Nonexistent = {Nonexistent}")]
    public readonly struct ReadOnlyGolem
    {
        private readonly Golem _golem;

        public int X => _golem.X;

        /// <summary>
        /// Converts the stored YPlus16 back to an image row: a YPlus16 of 66 gives row 50, and
        /// positions above the image come out negative.
        /// </summary>
        public int Y => _golem.YPlus16 - 16;

        public sbyte LeftOffset => _golem.LeftOffset;

        public sbyte TopOffset => _golem.TopOffset;

        public byte BombingStepsRemaining => _golem.BombingStepsRemaining;

        public bool Nonexistent => _golem.Nonexistent;

        public sbyte Direction => _golem.Direction;

        public byte FrameIndex => _golem.FrameIndex;

        public GolemAbilities Abilities => _golem.Abilities;

        public GolemActivity Activity => _golem.Activity;
    }

    /// <summary>
    /// Outcome of a selection. It holds the golem under the cursor, the golem that can receive (or
    /// received) the skill, the cursor point relative to that golem's hit box, and any sound raised
    /// while checking. 0xFF marks each absent value.
    /// </summary>
    public readonly struct Results
    {
        public const byte InvalidIndex = 0xFF;
        public const byte InvalidXYOffset = 0xFF;

        /// <summary>
        /// Used when no skill assignment is attempted, and when a step is refused because StepCount
        /// has reached its limit.
        /// </summary>
        internal static readonly Results None = new(InvalidIndex, InvalidIndex, InvalidXYOffset, Sound.None);

        internal Results(byte selectedGolemIndex, byte assignedGolemIndex, byte xyOffset, Sound sound)
        {
            SelectedGolemIndex = selectedGolemIndex;
            AssignedGolemIndex = assignedGolemIndex;
            XYOffset = xyOffset;
            Sound = sound;
        }

        public byte SelectedGolemIndex { get; }

        public byte AssignedGolemIndex { get; }

        /// <summary>
        /// Packs the cursor point relative to the assigned golem's hit box, with the row in the
        /// high nibble and the column in the low nibble. Both stay within 0 to 12 because the hit
        /// box is 13 pixels square.
        /// </summary>
        public byte XYOffset { get; }

        internal Sound Sound { get; }
    }

    /// <summary>
    /// Animation state of one gadget slot. StepGadgets advances slots whose Animation has Running
    /// set, and a golem standing on a Trap cell sets Running in StepGolemUpdateEffect.
    /// </summary>
    private struct Gadget
    {
        public GadgetAnimation Animation { get; set; }

        public byte FrameIndex { get; set; }

        public byte FrameCount { get; set; }

        public bool IsEntrance { get; set; }

        public bool HasRun { get; set; }

        public Sound TrapSound { get; set; }
    }

    /// <summary>
    /// A release position in golem coordinates. StepRelease copies X and YPlus16 straight into a
    /// newly released golem.
    /// </summary>
    private readonly struct Point
    {
        public readonly short X;
        public readonly short YPlus16;

        public Point(short x, short yPlus16)
        {
            X = x;
            YPlus16 = yPlus16;
        }
    }

    /// <summary>
    /// Mutable state of one golem slot. Every step method takes it by ref, because the struct lives
    /// in _golems and changes made to a copy would be lost.
    /// </summary>
    private struct Golem
    {
        /// <summary>
        /// Backing field for Activity. The setter also keeps Activities and Blocking in step with
        /// it.
        /// </summary>
        private GolemActivity _activity;

        public short X { get; set; }
        public short YPlus16 { get; set; }
        public sbyte LeftOffset { get; set; }
        public sbyte TopOffset { get; set; }
        /// <summary>
        /// Bit form of the activity, used by the mask tests in the assignability checks and in
        /// StepBombingGolem. Walking and Blocking both map to 0, so a mask never matches them.
        /// </summary>
        public GolemActivities Activities { get; private set; }
        /// <summary>
        /// Index into _floatingFrameSequence. It is reset to 0 when a golem starts floating.
        /// </summary>
        public byte FloatingFrameIndex { get; set; }
        /// <summary>
        /// The nine effect cells that AssignBlockSkill overwrote. The first digit picks the row (y
        /// offset -6, -2, +2) and the second the column (x offset -4, 0, +4). RevertBlockingEffects
        /// writes these saved values back.
        /// </summary>
        public AscribedEffect BlockingEffect00 { get; set; }
        public AscribedEffect BlockingEffect01 { get; set; }
        public AscribedEffect BlockingEffect02 { get; set; }
        public AscribedEffect BlockingEffect10 { get; set; }
        public AscribedEffect BlockingEffect11 { get; set; }
        public AscribedEffect BlockingEffect12 { get; set; }
        public AscribedEffect BlockingEffect20 { get; set; }
        public AscribedEffect BlockingEffect21 { get; set; }
        public AscribedEffect BlockingEffect22 { get; set; }
        /// <summary>
        /// Zero means no countdown is running. The bomb skill and StepNuking set it to 79,
        /// StepBombingGolem counts it down, and landing in a splat clears it.
        /// </summary>
        public byte BombingStepsRemaining { get; set; }
        public byte BrickCount { get; set; }
        /// <summary>
        /// Grows by 3 only for each full 3-pixel drop in StepFallingGolem. Above 16 it lets a golem
        /// with the float ability start floating, and above 60 at landing it makes the golem splat.
        /// </summary>
        public byte FallHeight { get; set; }
        /// <summary>
        /// Set only when Activity becomes Blocking and cleared only when it becomes Walking. A
        /// blocker that starts writhing or exploding therefore keeps this flag, and
        /// StepExplodingGolem uses it to restore the saved effect cells.
        /// </summary>
        public bool Blocking { get; private set; }
        public GolemAbilities Abilities { get; set; }
        public bool Nonexistent { get; set; }
        /// <summary>
        /// +1 faces right and -1 faces left. A splat sets it to 0, so the golem no longer moves.
        /// </summary>
        public sbyte Direction { get; set; }
        public byte FrameIndex { get; set; }
        /// <summary>
        /// Cached by StepGolemUpdateEffect along with BelowEffect. The skill checks read these
        /// cached values, so they reflect the golem's last effect update, not the current step.
        /// </summary>
        public AscribedEffect ForwardEffect { get; set; }
        public AscribedEffect BelowEffect { get; set; }

        public GolemActivity Activity
        {
            readonly get => _activity;
            set
            {
                _activity = value;

                if (value == GolemActivity.Walking)
                {
                    Activities = GolemActivities.Walking;
                    Blocking = false;
                }
                else if (value == GolemActivity.Exploding)
                {
                    Activities = GolemActivities.Exploding;
                }
                else if (value == GolemActivity.Writhing)
                {
                    Activities = GolemActivities.Writhing;
                }
                else if (value == GolemActivity.Blocking)
                {
                    // A blocker carries no activity bits, like a walker. Every assignability
                    // predicate therefore tests Blocking separately.
                    Activities = GolemActivities.Walking;
                    Blocking = true;
                }
                else
                {
                    // Each other activity maps to bit (value − 1), so GolemActivity's numbering
                    // must follow the GolemActivities bit order. A value of 3, for example, yields
                    // 1 << 2.
                    Activities = (GolemActivities)(1 << ((byte)value - 1));
                }
            }
        }
    }

    /// <summary>
    /// One bit per activity, so several activities can be tested with a single mask. Walking has no
    /// bit.
    /// </summary>
    private enum GolemActivities : ushort
    {
        Walking = 0,
        Splatting = 1 << 0,
        Exploding = 1 << 1,
        Falling = 1 << 2,
        Jumping = 1 << 3,
        Digging = 1 << 4,
        Climbing = 1 << 5,
        Vaulting = 1 << 6,
        Building = 1 << 7,
        Bashing = 1 << 8,
        Floating = 1 << 9,
        Mining = 1 << 10,
        Drowning = 1 << 11,
        Exiting = 1 << 12,
        Burning = 1 << 13,
        Writhing = 1 << 14,
        Shrugging = 1 << 15,
    }

    /// <summary>
    /// Shares 0xFF with Results.InvalidIndex, so an index can be passed straight into Results.
    /// </summary>
    public const byte NoGolemIndex = Results.InvalidIndex;

    /// <summary>
    /// Only the first 32 bytes of each SHA-512 digest are used.
    /// </summary>
    public const int ProblemHashLength = 32;

    public const int MaxReleaseRate = 99;

    /// <summary>
    /// StepTime moves the clock down one second every 17 steps.
    /// </summary>
    public const int StepsPerTimeSecond = 17;

    /// <summary>
    /// One byte per pixel. IsSolidTerrain treats a pixel as solid when bit 3 (0x08) is set.
    /// </summary>
    public const int TerrainImageWidth = 1664;
    public const int TerrainImageHeight = 160;

    /// <summary>
    /// One effect cell covers 4×4 pixels: 1664 / 4 = 416 columns and 160 / 4 = 40 rows. The extra
    /// row 0 holds y from -4 to -1, which is why GetEffect adds EffectMapTop to every row.
    /// </summary>
    public const int EffectMapTop = 1;
    public const int EffectMapWidth = 416;
    public const int EffectMapHeight = 41;

    private const int _entranceGadgetId = 1;

    /// <summary>
    /// Works out to about 72.83. The constructor halves it (about 36.41) for SuperSpeed levels and
    /// divides it by 5 (about 14.57) otherwise.
    /// </summary>
    private const float _timerRate = (float)(1193182.0 / 16384.0);

    /// <summary>
    /// Per-step animation frame and vertical offset while floating. Indexes 0 to 7 play once. After
    /// that, the update in StepFloatingGolem keeps bit 3 set, so playback cycles between 8 and 15.
    /// </summary>
    private static readonly (byte FrameIndex, sbyte YOffset)[] _floatingFrameSequence =
    {
        (1, 3),
        (2, 3),
        (3, 3),
        (5, 3),
        (5, -1),
        (5, 0),
        (5, 1),
        (5, 1),
        (5, 2),
        (6, 2),
        (7, 2),
        (7, 2),
        (6, 2),
        (5, 2),
        (4, 2),
        (4, 2),
    };

    /// <summary>
    /// Next golem index StepNuking examines. It persists across steps, so the nuke walks through
    /// the golems in release order.
    /// </summary>
    private byte _nukedCount;
    /// <summary>
    /// After Compress, the live terrain array is null and its contents exist only as a delta
    /// against _terrainImageReference. The working image is stored as a delta against the terrain
    /// image's contents instead.
    /// </summary>
    private byte[]? _compressedTerrainImage;
    private ImmutableArray<byte> _terrainImageReference;
    private byte[]? _compressedWorkingTerrainImage;
    private byte[]? _compressedEffectMap;
    private ImmutableArray<AscribedEffect> _effectMapReference;
    /// <summary>
    /// Set in StepCore at step 35. Until then no golems are released and entrance gadgets do not
    /// animate.
    /// </summary>
    private bool _entrancesOpened;
    /// <summary>
    /// Counts StepRelease calls down to the next release. It starts at 20 and is reloaded from the
    /// release rate.
    /// </summary>
    private byte _releaseStepsRemaining;
    private readonly Golem[] _golems;
    /// <summary>
    /// Snapshot copied from the working image at the start of each StepCore. Golem actions change
    /// only the working image, so TerrainImage shows the terrain as it stood before the latest
    /// step's changes.
    /// </summary>
    private byte[]? _terrainImage = new byte[TerrainImageWidth * TerrainImageHeight];
    private byte[]? _workingTerrainImage = new byte[TerrainImageWidth * TerrainImageHeight];
    /// <summary>
    /// Slots left at their default value have no Running flag, so StepGadgets never animates them.
    /// </summary>
    private readonly Gadget[] _gadgets = new Gadget[32];
    private AscribedEffect[]? _effectMap = new AscribedEffect[EffectMapWidth * EffectMapHeight];
    /// <summary>
    /// Chosen in turn by ReleasedCount &amp; 3, so the fifth golem comes out at the first point
    /// again.
    /// </summary>
    private readonly Point[] _releasePoints = new Point[4];

    public event Action? MusicStarted;

    public event Action<Sound>? SoundPlayed;

    /// <summary>
    /// Once true it stays true, because StepCore only ORs into it and StepTime only sets it.
    /// </summary>
    public bool Done { get; private set; }

    public uint StepCount { get; private set; }

    public GameMode GameMode { get; }

    public ImmutableArray<byte> LevelName { get; }

    public float StepsPerSecond { get; private set; }

    public byte MinReleaseRate { get; private set; }

    public byte ReleaseRate { get; private set; }

    /// <summary>
    /// The length of the golem array, which the constructor sizes from the level's release count.
    /// </summary>
    public byte MaxReleasedCount => (byte)_golems.Length;

    public byte ReleasedCount { get; private set; }

    /// <summary>
    /// Recomputed from scratch by StepGolems on every step. It includes golems that are still
    /// exploding.
    /// </summary>
    public byte ExistentCount { get; private set; }

    public byte ExplodingCount { get; private set; }

    public byte MinSavedCount { get; private set; }

    public byte SavedCount { get; private set; }

    public byte TimeMinutesRemaining { get; private set; }

    public byte TimeSecondsRemaining { get; private set; }

    /// <summary>
    /// Counts from 0 down to -16 within each second. It starts at 1, so the first second after the
    /// start lasts 18 steps.
    /// </summary>
    public sbyte TimeStepsRemaining { get; private set; }

    /// <summary>
    /// A 5-minute level starts at 5 × 1020 + 0 + 1 = 5101. A negative step count turns into a huge
    /// uint, but the unsigned addition wraps, so the sum still comes out right.
    /// </summary>
    public uint TimeTotalStepsRemaining =>
        ((uint)this.TimeMinutesRemaining) * 60 * StepsPerTimeSecond +
        ((uint)this.TimeSecondsRemaining) * StepsPerTimeSecond +
        ((uint)this.TimeStepsRemaining);

    public byte ClimbSkillCount { get; private set; }
    public byte FloatSkillCount { get; private set; }
    public byte BombSkillCount { get; private set; }
    public byte BlockSkillCount { get; private set; }
    public byte BuildSkillCount { get; private set; }
    public byte BashSkillCount { get; private set; }
    public byte MineSkillCount { get; private set; }
    public byte DigSkillCount { get; private set; }

    public bool Nuking { get; private set; }

    // NOTE: These properties expose internal state directly for performance reasons.
    //       DO NOT modify the values!
    public ReadOnlySpan<ReadOnlyGadget> Gadgets => Unsafe.As<Gadget[], ReadOnlyGadget[]>(ref Unsafe.AsRef(_gadgets));
    /// <summary>
    /// Throws after Compress until Decompress or the next step restores the array.
    /// </summary>
    public ReadOnlySpan<byte> TerrainImage => _terrainImage
        ?? throw new InvalidOperationException("Game state is compressed.");
    public ReadOnlySpan<AscribedEffect> EffectMap => _effectMap
        ?? throw new InvalidOperationException("Game state is compressed.");
    /// <summary>
    /// Reinterprets the golem array as ReadOnlyGolem elements without copying. The span covers
    /// every slot, including unreleased and nonexistent ones.
    /// </summary>
    public ReadOnlySpan<ReadOnlyGolem> Golems => Unsafe.As<Golem[], ReadOnlyGolem[]>(ref Unsafe.AsRef(_golems));

    /// <summary>
    /// The bash and mine code index BashMasks 0 to 7 (4 frames for facing right, then 4 for facing
    /// left) and MineMasks 0 to 3 (2 plus 2). Each mask is 16 pixels wide, as the constructor
    /// asserts.
    /// </summary>
    public ImmutableArray<ImmutableArray<byte>> BashMasks { get; }
    public ImmutableArray<ImmutableArray<byte>> MineMasks { get; }
    public ImmutableArray<byte> ExplodeMask { get; }

    private int ReleaseXOffset => this.GameMode switch
    {
        GameMode.Original => 24,
        _ => 25,
    };

    private bool Has0110ReleaseOrder => this.GameMode == GameMode.Original;
    private bool HasUnsetShruggingBug => this.GameMode == GameMode.Original;

    /// <summary>
    /// Starting FallHeight for golems released from a point, digging into empty space, leaving a
    /// climb or falling off a mining slope. Walking off a ledge uses InitialFallHeightWalking, and
    /// bashing uses that same walking value.
    /// </summary>
    private byte InitialFallHeight { get; }
    private byte InitialFallHeightBashing => InitialFallHeightWalking;
    private byte InitialFallHeightWalking { get; }

    /// <summary>
    /// Holds in every mode except Golems. While it holds, a mining golem turns back at a
    /// OneWayRight cell whichever way it faces.
    /// </summary>
    private bool HasMiningOneWayBug => this.GameMode != GameMode.Golems;

    /// <summary>
    /// Builds a state at step 0, the only state ComputeProblemHash accepts. Mask sizes are checked
    /// only by Debug.Assert, so release builds accept masks of any size.
    /// </summary>
    public GameState(GameMode gameMode, Level level, VgaSpecial? vgaSpecial, ImmutableArray<VgaPieceInfo> vgaPieceInfos, ImmutableArray<GadgetInfo> gadgetInfos,
        ImmutableArray<ImmutableArray<byte>> bashMasks, ImmutableArray<ImmutableArray<byte>> mineMasks, ImmutableArray<byte> explodeMask)
    {
        foreach (var bashMask in bashMasks)
        {
            Debug.Assert(bashMask.Length == 16 * 10);
        }

        foreach (var mineMask in mineMasks)
        {
            Debug.Assert(mineMask.Length == 16 * 13);
        }

        GameMode = gameMode;
        LevelName = level.Name;
        // SuperSpeed gives about 36.41 steps per second and other levels about 14.57.
        StepsPerSecond = level.Mode == LevelMode.SuperSpeed ? _timerRate / 2 : _timerRate / 5;
        MinReleaseRate = level.ReleaseRate;
        ReleaseRate = MinReleaseRate;
        var maxReleasedCount = level.ReleaseCount;
        ReleasedCount = 0;
        ExistentCount = 0;
        MinSavedCount = level.SaveCount;
        SavedCount = 0;
        TimeMinutesRemaining = level.TimeMinutes;
        // With seconds at 0 and steps at 1, the first StepTime only drops steps to 0. Seventeen
        // more steps reach -17, and then the minute rolls over to 59 seconds.
        TimeSecondsRemaining = 0;
        TimeStepsRemaining = 1;
        ClimbSkillCount = level.ClimbSkillCount;
        FloatSkillCount = level.FloatSkillCount;
        BombSkillCount = level.BombSkillCount;
        BlockSkillCount = level.BlockSkillCount;
        BuildSkillCount = level.BuildSkillCount;
        BashSkillCount = level.BashSkillCount;
        MineSkillCount = level.MineSkillCount;
        DigSkillCount = level.DigSkillCount;

        // A special image, when present, replaces the piece-based terrain entirely.
        if (vgaSpecial != null)
        {
            LevelRenderer.RenderSpecial(vgaSpecial, _workingTerrainImage, TerrainImageWidth, TerrainImageHeight, 0, 0);
        }
        else
        {
            LevelRenderer.RenderPieces(vgaPieceInfos.AsSpan(), level, _workingTerrainImage, TerrainImageWidth, TerrainImageHeight, 0, 0);
        }

        // Before the first step the snapshot must match the working image, since IsSolidTerrain
        // reads the working image and TerrainImage exposes the snapshot.
        Array.Copy(_workingTerrainImage, _terrainImage, _workingTerrainImage.Length);
        InitializeGadgetStates(level, gadgetInfos.AsSpan());
        // The effects are drawn one row down (EffectMapTop) so that their rows match the ones
        // GetEffect and SetEffect compute.
        LevelRenderer.RenderEffects(gadgetInfos.AsSpan(), level, _effectMap, EffectMapWidth, EffectMapHeight, 0, EffectMapTop);
        InitializeReleaseCoordinates(level);
        // StepRelease counts this down only after the entrances open, so the first golem appears
        // in the 20th StepCore from step 35 on.
        _releaseStepsRemaining = 20;

        // Process gadgets so that the traps released in the first step are in the proper state.
        StepGadgets();

        // Every slot starts nonexistent. StepRelease fills the slots in index order and loops
        // elsewhere stop at ReleasedCount.
        _golems = new Golem[maxReleasedCount];

        for (var i = 0; i < _golems.Length; i++)
        {
            _golems[i].Nonexistent = true;
        }

        BashMasks = bashMasks;
        MineMasks = mineMasks;
        ExplodeMask = explodeMask;

        // Fall height at the start of a fall, per mode. Only the Golems mode starts released
        // golems at 0 but walking golems at 3.
        switch (gameMode)
        {
            case GameMode.Original:
            case GameMode.OhNo:
                InitialFallHeight = 3;
                InitialFallHeightWalking = 3;
                break;
            case GameMode.Holiday:
                InitialFallHeight = 0;
                InitialFallHeightWalking = 0;
                break;
            case GameMode.Golems:
                InitialFallHeight = 0;
                InitialFallHeightWalking = 3;
                break;
            default:
                throw new UnreachableException();
        }
    }

    /// <summary>
    /// Copies a state for branching. The mutable arrays (terrain, working image, effect map,
    /// gadgets, golems) are cloned. Compressed buffers and references are shared, because this code
    /// only ever replaces those fields and never writes into them. Event subscribers are not
    /// carried over.
    /// </summary>
    private GameState(GameState other)
    {
        Done = other.Done;
        StepCount = other.StepCount;
        GameMode = other.GameMode;
        LevelName = other.LevelName;
        StepsPerSecond = other.StepsPerSecond;
        MinReleaseRate = other.MinReleaseRate;
        ReleaseRate = other.ReleaseRate;
        ReleasedCount = other.ReleasedCount;
        ExistentCount = other.ExistentCount;
        ExplodingCount = other.ExplodingCount;
        MinSavedCount = other.MinSavedCount;
        SavedCount = other.SavedCount;
        TimeMinutesRemaining = other.TimeMinutesRemaining;
        TimeSecondsRemaining = other.TimeSecondsRemaining;
        TimeStepsRemaining = other.TimeStepsRemaining;
        ClimbSkillCount = other.ClimbSkillCount;
        FloatSkillCount = other.FloatSkillCount;
        BombSkillCount = other.BombSkillCount;
        BlockSkillCount = other.BlockSkillCount;
        BuildSkillCount = other.BuildSkillCount;
        BashSkillCount = other.BashSkillCount;
        MineSkillCount = other.MineSkillCount;
        DigSkillCount = other.DigSkillCount;
        Nuking = other.Nuking;
        _nukedCount = other._nukedCount;
        _terrainImage = (byte[]?)other._terrainImage?.Clone();
        _compressedTerrainImage = other._compressedTerrainImage;
        _terrainImageReference = other._terrainImageReference;
        _workingTerrainImage = (byte[]?)other._workingTerrainImage?.Clone();
        _compressedWorkingTerrainImage = other._compressedWorkingTerrainImage;
        _gadgets = (Gadget[])other._gadgets.Clone();
        _effectMap = (AscribedEffect[]?)other._effectMap?.Clone();
        _compressedEffectMap = other._compressedEffectMap;
        _effectMapReference = other._effectMapReference;
        _entrancesOpened = other._entrancesOpened;
        _releaseStepsRemaining = other._releaseStepsRemaining;
        _releasePoints = other._releasePoints;
        _golems = (Golem[])other._golems.Clone();
        BashMasks = other.BashMasks;
        MineMasks = other.MineMasks;
        ExplodeMask = other.ExplodeMask;
        InitialFallHeight = other.InitialFallHeight;
        InitialFallHeightWalking = other.InitialFallHeightWalking;
    }

    // NOTE: Assumes that the game state hasn't been played.
    public void ComputeProblemHash(Span<byte> destination)
    {
        // Returns the number of bytes written so callers can add it to their running offset.
        // Negative values keep their two's-complement bits.
        int WriteI16(Span<byte> buffer, int offset, short value) => WriteU16(buffer, offset, (ushort)value);

        int WriteU16(Span<byte> buffer, int offset, ushort value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer[offset..], value);
            return 2;
        }

        // Extracts plane 3 into the provided buffer.
        int ExtractPlane3(Span<byte> buffer, ReadOnlySpan<byte> image)
        {
            const int bitMask = 1 << 3;

            var dst = 0;

            for (var src = 0; src < image.Length; src += 8)
            {
                var value = (byte)0;

                for (var dx = 0; dx < 8; dx++)
                {
                    // Packs bit 3 of eight consecutive pixels into one byte, first pixel in the
                    // highest bit. Pixels 8,0,0,0,0,0,0,9 give 0b10000001 = 0x81.
                    value = (byte)((value << 1) | ((image[src + dx] & bitMask) >> 3));
                }

                buffer[dst] = value;

                dst++;
            }

            return dst;
        }

        if (destination.Length != ProblemHashLength)
        {
            throw new ArgumentException("Invalid length.", nameof(destination));
        }

        // A stepped state would have a changed terrain, gadgets and counters, so only step 0 is
        // accepted.
        if (StepCount != 0)
        {
            // NOTE: Any attempt to support this will risk inconsistencies. Also, using game states directly
            //       for this improves performance.
            throw new InvalidOperationException("Must be initial state.");
        }

        // Builds a 32-byte fingerprint of the level setup. Four groups are hashed separately with
        // SHA-512, and the first 32 bytes of each digest are XOR-ed into destination: scalars,
        // terrain plane, effect map, masks.
        Span<byte> hash = stackalloc byte[ProblemHashLength * 2];
        // 1664 × 160 / 8 = 33280 bytes, enough for the packed terrain plane. It is reused for the
        // 169-byte scalar group and the 308-byte mask group.
        Span<byte> buffer = stackalloc byte[TerrainImageWidth * TerrainImageHeight / 8];
        var bufferLength = 0;

        // Add simple constant scalar values.
        bufferLength += WriteU16(buffer, bufferLength, MinReleaseRate);
        // Each count is widened to 16 bits so that every field has a fixed width in the hashed
        // bytes.
        bufferLength += WriteU16(buffer, bufferLength, MaxReleasedCount);
        bufferLength += WriteU16(buffer, bufferLength, MinSavedCount);
        bufferLength += WriteU16(buffer, bufferLength, TimeMinutesRemaining);
        bufferLength += WriteU16(buffer, bufferLength, ClimbSkillCount);
        bufferLength += WriteU16(buffer, bufferLength, FloatSkillCount);
        bufferLength += WriteU16(buffer, bufferLength, BombSkillCount);
        bufferLength += WriteU16(buffer, bufferLength, BlockSkillCount);
        bufferLength += WriteU16(buffer, bufferLength, BuildSkillCount);
        bufferLength += WriteU16(buffer, bufferLength, BashSkillCount);
        bufferLength += WriteU16(buffer, bufferLength, MineSkillCount);
        bufferLength += WriteU16(buffer, bufferLength, DigSkillCount);

        // Four bytes for each of the 32 slots, 128 in all. HasRun and TrapSound are not hashed.
        for (var i = 0; i < _gadgets.Length; i++)
        {
            ref readonly var gadget = ref _gadgets[i];
            buffer[bufferLength++] = (byte)gadget.Animation;
            buffer[bufferLength++] = gadget.FrameIndex;
            buffer[bufferLength++] = gadget.FrameCount;
            buffer[bufferLength++] = (byte)(gadget.IsEntrance ? 1 : 0);
        }

        // Four points of 4 bytes each. Together with 24 bytes of counts, 128 of gadgets and 1 of
        // mode, the group totals 169 bytes.
        for (var i = 0; i < _releasePoints.Length; i++)
        {
            ref readonly var releasePoint = ref _releasePoints[i];
            bufferLength += WriteI16(buffer, bufferLength, releasePoint.X);
            bufferLength += WriteI16(buffer, bufferLength, releasePoint.YPlus16);
        }

        buffer[bufferLength++] = (byte)this.GameMode;

        SHA512.HashData(buffer[..bufferLength], hash);

        for (var i = 0; i < ProblemHashLength; i++)
        {
            destination[i] = hash[i];
        }

        // Add terrain image.
        var terrainImage = _terrainImage ?? _terrainImageReference.AsSpan();
        // Only the solid bit of each terrain pixel is hashed, so colour changes that keep bit 3 do
        // not alter the result.
        ExtractPlane3(buffer, terrainImage);

        SHA512.HashData(buffer, hash);

        for (var i = 0; i < ProblemHashLength; i++)
        {
            destination[i] ^= hash[i];
        }

        // Add effect map.
        SHA512.HashData(Unsafe.As<AscribedEffect[], byte[]>(ref _effectMap!) ?? Unsafe.As<ImmutableArray<AscribedEffect>, ImmutableArray<byte>>(ref _effectMapReference).AsSpan(), hash);

        for (var i = 0; i < ProblemHashLength; i++)
        {
            destination[i] ^= hash[i];
        }

        // Add bash and mine styles.
        var bufferOffset = 0;

        // Masks are packed back to back, so their order and sizes set where each one lands in the
        // buffer.
        for (var i = 0; i < BashMasks.Length; i++)
        {
            bufferOffset += ExtractPlane3(buffer[bufferOffset..], BashMasks[i].AsSpan());
        }

        for (var i = 0; i < MineMasks.Length; i++)
        {
            bufferOffset += ExtractPlane3(buffer[bufferOffset..], MineMasks[i].AsSpan());
        }

        bufferOffset += ExtractPlane3(buffer[bufferOffset..], ExplodeMask.AsSpan());
        // The length assumes 8 bash masks of 16x10, 4 mine masks of 16x13 and one 16x22 explode
        // mask, 308 bytes in all. Any other number of masks would leave part of the plane unhashed
        // or include stale data.
        SHA512.HashData(buffer[..((8 * 16 * 10 + 4 * 16 * 13 + 16 * 22) / 8)], hash);

        for (var i = 0; i < ProblemHashLength; i++)
        {
            destination[i] ^= hash[i];
        }
    }

    /// <summary>
    /// Fails at 99, leaving the rate unchanged.
    /// </summary>
    public bool TryIncreaseReleaseRate()
    {
        if (ReleaseRate >= MaxReleaseRate)
        {
            return false;
        }

        ReleaseRate++;

        return true;
    }

    /// <summary>
    /// The level's starting rate is the floor, so the player can only speed release up from it.
    /// </summary>
    public bool TryDecreaseReleaseRate()
    {
        if (ReleaseRate <= MinReleaseRate)
        {
            return false;
        }

        ReleaseRate--;

        return true;
    }

    /// <summary>
    /// Accepts any value from MinReleaseRate to 99 inclusive and throws outside that range.
    /// </summary>
    public void SetReleaseRate(byte releaseRate)
    {
        if (releaseRate < MinReleaseRate || releaseRate > MaxReleaseRate)
        {
            throw new InvalidOperationException("Invalid release rate.");
        }

        ReleaseRate = releaseRate;
    }

    /// <summary>
    /// Finds golems whose 13×13 hit box contains (x, y) and picks one to receive skill. golemCount
    /// reports how many were hit. Only released, existing golems are tested, and nothing is changed
    /// besides the out values.
    /// </summary>
    public void GetSelectedGolems(StepAction skill, int x, int y, bool idle, out Results results, out byte golemCount)
    {
        var forwardGolemIndex = 255;
        var idleGolemIndex = 255;
        var count = 0;

        for (var i = 0; i < ReleasedCount; i++)
        {
            ref readonly var golem = ref _golems[i];

            if (golem.Nonexistent)
            {
                continue;
            }

            // Example: X 100 and LeftOffset -8 give boxLeft 95. YPlus16 66 (row 50) and TopOffset
            // -10 give boxTop 39. The box then covers x 95 to 107 and y 39 to 51.
            var boxLeft = golem.X + golem.LeftOffset + 3;
            var boxTop = golem.YPlus16 - 16 + golem.TopOffset - 1;

            if (x < boxLeft || x >= boxLeft + 13 || y < boxTop || y >= boxTop + 13)
            {
                continue;
            }

            count++;

            // Later indices overwrite earlier ones, so the highest-index hit wins within each of
            // the two groups.
            if (GetForward(in golem))
            {
                forwardGolemIndex = i;
            }
            else
            {
                idleGolemIndex = i;
            }
        }

        golemCount = (byte)count;

        // A forward golem wins unless idle is requested. When idle is requested and no idle golem
        // was hit, nothing is selected even if a forward golem was.
        var selectedGolemIndex = forwardGolemIndex != NoGolemIndex && !idle ? (byte)forwardGolemIndex : (byte)idleGolemIndex;
        var sound = Sound.None;

        // Build, bash, mine and dig can fall back to the idle golem when the selected one cannot
        // take the skill. The other skills consider only the selected golem.
        var assignedGolemIndex = skill switch
        {
            StepAction.AssignClimbSkill => GetAssignClimbSkillGolem(selectedGolemIndex),
            StepAction.AssignFloatSkill => GetAssignFloatSkillGolem(selectedGolemIndex),
            StepAction.AssignBombSkill => GetAssignBombSkillGolem(selectedGolemIndex),
            StepAction.AssignBlockSkill => GetAssignBlockSkillGolem(selectedGolemIndex),
            StepAction.AssignBuildSkill => GetAssignBuildSkillGolem(selectedGolemIndex, (byte)idleGolemIndex),
            StepAction.AssignBashSkill => GetAssignBashSkillGolem(selectedGolemIndex, (byte)idleGolemIndex, out sound),
            StepAction.AssignMineSkill => GetAssignMineSkillGolem(selectedGolemIndex, (byte)idleGolemIndex, out sound),
            StepAction.AssignDigSkill => GetAssignDigSkillGolem(selectedGolemIndex, (byte)idleGolemIndex),
            _ => throw new ArgumentException("Invalid value.", nameof(skill)),
        };

        byte xyOffset;

        // NOTE: The XY offset is valid only when a golem is assigned.
        if (assignedGolemIndex != NoGolemIndex)
        {
            ref var golem = ref _golems[assignedGolemIndex];
            var boxLeft = golem.X + golem.LeftOffset + 3;
            var boxTop = golem.YPlus16 - 16 + golem.TopOffset - 1;
            var dy = y - boxTop;
            var dx = x - boxLeft;
            // With the box above, a cursor at (100, 42) gives dx 5 and dy 3, packed as 0x35.
            xyOffset = (byte)((dy << 4) | dx);
        }
        else
        {
            xyOffset = Results.InvalidXYOffset;
        }

        results = new Results(selectedGolemIndex, assignedGolemIndex, xyOffset, sound);
    }

    /// <summary>
    /// Inverts the XY offset from GetSelectedGolems using the golem's current offsets. idle reports
    /// whether the golem is now outside the forward group. Fails for an out-of-range or nonexistent
    /// index.
    /// </summary>
    public bool TryGetSelectionXY(byte golemIndex, byte xyOffset, out int x, out int y, out bool idle)
    {
        if (golemIndex >= _golems.Length)
        {
            x = 0;
            y = 0;
            idle = false;
            return false;
        }

        ref readonly var golem = ref _golems[golemIndex];

        if (golem.Nonexistent)
        {
            x = 0;
            y = 0;
            idle = false;
            return false;
        }

        var boxLeft = golem.X + golem.LeftOffset + 3;
        var boxTop = golem.YPlus16 - 16 + golem.TopOffset - 1;

        x = boxLeft + (xyOffset & 15);
        y = boxTop + (xyOffset >> 4);

        var forward = IsForward(in golem);

        idle = !forward;

        return true;
    }

    /// <summary>
    /// Advances only when the action succeeds, so a refused assignment leaves the state untouched.
    /// The uint.MaxValue guard keeps StepCount from wrapping back to 0, which ComputeProblemHash
    /// treats as the initial state.
    /// </summary>
    public bool TryStep(StepAction action, int x, int y, bool idle, out Results results)
    {
        if (StepCount == uint.MaxValue)
        {
            results = Results.None;
            return false;
        }

        if (!TryPerformAction(action, x, y, idle, out results))
        {
            return false;
        }

        StepCore();
        return true;
    }

    /// <summary>
    /// Unlike TryStep, this always advances one step and returns whether the action itself
    /// succeeded.
    /// </summary>
    public bool Step(StepAction action, int x, int y, bool idle, out Results results)
    {
        if (StepCount == uint.MaxValue)
        {
            results = Results.None;
            return false;
        }

        var result = TryPerformAction(action, x, y, idle, out results);

        StepCore();
        return result;
    }

    internal GameState Clone() => new GameState(this);

    /// <summary>
    /// Re-encodes terrain and effect map as deltas against new references, freeing the full arrays.
    /// ImmutableArray equality compares the underlying arrays, so passing the references already in
    /// use does nothing.
    /// </summary>
    internal void Compress(ImmutableArray<byte> terrainImageReference, ImmutableArray<AscribedEffect> effectMapReference)
    {
        if (_terrainImageReference != terrainImageReference)
        {
            // The terrain must be whole, because the working image is encoded against its contents
            // and the terrain itself is re-encoded against the new reference.
            if (_terrainImage == null)
            {
                DecompressTerrainImage();
            }

            // A working image that is already compressed stays so. Its delta remains valid,
            // because re-encoding the terrain does not change the terrain's contents.
            if (_workingTerrainImage != null)
            {
                _compressedWorkingTerrainImage = Compress(_workingTerrainImage, _terrainImage);
                _workingTerrainImage = null;
            }

            _compressedTerrainImage = Compress(_terrainImage, terrainImageReference.AsSpan());
            _terrainImageReference = terrainImageReference;
            _terrainImage = null;
        }

        if (_effectMapReference != effectMapReference)
        {
            if (_effectMap == null)
            {
                DecompressEffectMap();
            }

            // The effect map is compared byte by byte by reinterpreting both arrays as bytes.
            _compressedEffectMap = Compress(Unsafe.As<AscribedEffect[], byte[]>(ref _effectMap!), Unsafe.As<ImmutableArray<AscribedEffect>, ImmutableArray<byte>>(ref effectMapReference).AsSpan());
            _effectMapReference = effectMapReference;
            _effectMap = null;
        }
    }

    /// <summary>
    /// Restores only the terrain snapshot and the effect map. The working image stays compressed
    /// until StepCore needs it.
    /// </summary>
    internal void Decompress()
    {
        if (_terrainImage == null)
        {
            DecompressTerrainImage();
        }

        if (_effectMap == null)
        {
            DecompressEffectMap();
        }
    }

    /// <summary>
    /// NoAction always succeeds and Nuke fails once nuking has begun. For a skill, a sound from the
    /// check (such as Brick) plays even when nobody is assigned, while Select plays only after a
    /// successful assignment.
    /// </summary>
    private bool TryPerformAction(StepAction action, int x, int y, bool idle, out Results results)
    {
        switch (action)
        {
            case StepAction.NoAction:
                results = Results.None;
                return true;
            case StepAction.Nuke:
                results = Results.None;
                return TryNuke();
            case StepAction.AssignClimbSkill:
            case StepAction.AssignFloatSkill:
            case StepAction.AssignBombSkill:
            case StepAction.AssignBlockSkill:
            case StepAction.AssignBuildSkill:
            case StepAction.AssignBashSkill:
            case StepAction.AssignMineSkill:
            case StepAction.AssignDigSkill:
                GetSelectedGolems(action, x, y, idle, out results, out _);

                if (results.Sound != Sound.None)
                {
                    SoundPlayed?.Invoke(results.Sound);
                }

                if (results.AssignedGolemIndex == NoGolemIndex)
                {
                    return false;
                }

                switch (action)
                {
                    case StepAction.AssignClimbSkill: AssignClimbSkill(results.AssignedGolemIndex); break;
                    case StepAction.AssignFloatSkill: AssignFloatSkill(results.AssignedGolemIndex); break;
                    case StepAction.AssignBombSkill: AssignBombSkill(results.AssignedGolemIndex); break;
                    case StepAction.AssignBlockSkill: AssignBlockSkill(results.AssignedGolemIndex); break;
                    case StepAction.AssignBuildSkill: AssignBuildSkill(results.AssignedGolemIndex); break;
                    case StepAction.AssignBashSkill: AssignBashSkill(results.AssignedGolemIndex); break;
                    case StepAction.AssignMineSkill: AssignMineSkill(results.AssignedGolemIndex); break;
                    case StepAction.AssignDigSkill: AssignDigSkill(results.AssignedGolemIndex); break;
                    default: throw new UnreachableException();
                }

                SoundPlayed?.Invoke(Sound.Select);
                return true;
            default:
                throw new ArgumentException("Invalid value.", nameof(action));
        }
    }

    /// <summary>
    /// Each GetAssign*SkillGolem method follows the same order: skill count, then selection, then
    /// the activity predicate. It returns NoGolemIndex at the first failure.
    /// </summary>
    private byte GetAssignClimbSkillGolem(byte golemIndex)
    {
        if (ClimbSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var golem = ref _golems[golemIndex];

        if (!GolemIsAssignableClimb(in golem))
        {
            return NoGolemIndex;
        }

        return golemIndex;
    }

    /// <summary>
    /// In Original mode a shrugging golem given the climb skill goes straight back to walking,
    /// without the offset reset and effect update that StepShruggingGolem performs.
    /// </summary>
    private void AssignClimbSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        ClimbSkillCount--;
        golem.Abilities |= GolemAbilities.CanClimb;

        if (HasUnsetShruggingBug && golem.Activity == GolemActivity.Shrugging)
        {
            golem.Activity = GolemActivity.Walking;
        }
    }

    private byte GetAssignFloatSkillGolem(byte golemIndex)
    {
        if (FloatSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var golem = ref _golems[golemIndex];

        if (!GolemIsAssignableFloat(in golem))
        {
            return NoGolemIndex;
        }

        return golemIndex;
    }

    private void AssignFloatSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        FloatSkillCount--;
        golem.Abilities |= GolemAbilities.CanFloat;
    }

    private byte GetAssignBombSkillGolem(byte golemIndex)
    {
        if (BombSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var golem = ref _golems[golemIndex];

        if (!GolemIsAssignableBomb(in golem))
        {
            return NoGolemIndex;
        }

        return golemIndex;
    }

    private void AssignBombSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        BombSkillCount--;
        // Starts a 79-step countdown, just under five timer seconds of 17 steps, that
        // StepBombingGolem ends with writhing or exploding.
        golem.BombingStepsRemaining = 79;
    }

    /// <summary>
    /// Refuses the block skill if any cell in the 3×3 effect area around the golem already turns or
    /// blocks, so two blockers never share cells. For a golem at (100, 50) the cells span columns
    /// 24 to 26 and rows 12 to 14.
    /// </summary>
    private byte GetAssignBlockSkillGolem(byte golemIndex)
    {
        static bool IsBlockingEffect(Effect effect) =>
            effect is Effect.TurnLeft or Effect.Block or Effect.TurnRight;

        if (BlockSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var golem = ref _golems[golemIndex];

        if (!GolemIsAssignableBlock(in golem))
        {
            return NoGolemIndex;
        }

        AscribedEffect effect;

        // Check effects around block area.
        effect = GetEffect(in golem, -4, -6);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, +0, -6);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, +4, -6);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, -4, -2);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, +0, -2);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, +4, -2);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, -4, +2);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, +0, +2);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        effect = GetEffect(in golem, +4, +2);

        if (IsBlockingEffect(effect.Effect))
        {
            return NoGolemIndex;
        }

        return golemIndex;
    }

    /// <summary>
    /// Writes turn-left cells on the left column, block cells in the middle and turn-right cells on
    /// the right. SetEffect returns each cell's old value, which is kept for RevertBlockingEffects.
    /// </summary>
    private void AssignBlockSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        BlockSkillCount--;
        golem.Activity = GolemActivity.Blocking;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -10;

        golem.BlockingEffect00 = SetEffect(in golem, -4, -6, new AscribedEffect(Effect.TurnLeft, 0));
        golem.BlockingEffect01 = SetEffect(in golem, +0, -6, new AscribedEffect(Effect.Block, 0));
        golem.BlockingEffect02 = SetEffect(in golem, +4, -6, new AscribedEffect(Effect.TurnRight, 0));
        golem.BlockingEffect10 = SetEffect(in golem, -4, -2, new AscribedEffect(Effect.TurnLeft, 0));
        golem.BlockingEffect11 = SetEffect(in golem, +0, -2, new AscribedEffect(Effect.Block, 0));
        golem.BlockingEffect12 = SetEffect(in golem, +4, -2, new AscribedEffect(Effect.TurnRight, 0));
        golem.BlockingEffect20 = SetEffect(in golem, -4, +2, new AscribedEffect(Effect.TurnLeft, 0));
        golem.BlockingEffect21 = SetEffect(in golem, +0, +2, new AscribedEffect(Effect.Block, 0));
        golem.BlockingEffect22 = SetEffect(in golem, +4, +2, new AscribedEffect(Effect.TurnRight, 0));
    }

    private byte GetAssignBuildSkillGolem(byte golemIndex, byte idleGolemIndex)
    {
        if (BuildSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var golem = ref _golems[golemIndex];

        // Uses the same threshold as StepGolemTurnAroundAtTop: with TopOffset -10, any YPlus16 of
        // 20 or less is refused. Only the selected golem is tested, so the idle fallback is
        // skipped too.
        if (golem.YPlus16 + golem.TopOffset <= 10)
        {
            return NoGolemIndex;
        }

        // Prefer the forward golem.
        if (GolemIsAssignableBuild(in golem))
        {
            return golemIndex;
        }

        if (idleGolemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var idleGolem = ref _golems[idleGolemIndex];

        if (GolemIsAssignableBuild(in idleGolem))
        {
            return idleGolemIndex;
        }

        return NoGolemIndex;
    }

    private void AssignBuildSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        BuildSkillCount--;
        golem.Activity = GolemActivity.Building;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -13;
        // Twelve bricks. StepBuildingGolem counts one down for each completed climb step.
        golem.BrickCount = 12;
    }

    private byte GetAssignBashSkillGolem(byte golemIndex, byte idleGolemIndex, out Sound sound)
    {
        sound = Sound.None;

        if (BashSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        // Prefer the forward golem.
        ref readonly var golem = ref _golems[golemIndex];

        if (GolemIsAssignableBash(in golem))
        {
            // If the preferred golem passes the activity test but faces a one-way or
            // indestructible cell, the idle golem is not tried.
            if (!GolemCheckForwardEffectAssignable(in golem, ref sound))
            {
                return NoGolemIndex;
            }

            return golemIndex;
        }

        if (idleGolemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var idleGolem = ref _golems[idleGolemIndex];

        if (GolemIsAssignableBash(in idleGolem))
        {
            if (!GolemCheckForwardEffectAssignable(in idleGolem, ref sound))
            {
                return NoGolemIndex;
            }

            return idleGolemIndex;
        }

        return NoGolemIndex;
    }

    private void AssignBashSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        BashSkillCount--;
        golem.Activity = GolemActivity.Bashing;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -10;
    }

    private byte GetAssignMineSkillGolem(byte golemIndex, byte idleGolemIndex, out Sound sound)
    {
        sound = Sound.None;

        if (MineSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        // Prefer the forward golem.
        ref readonly var golem = ref _golems[golemIndex];

        if (GolemIsAssignableMine(in golem))
        {
            if (!GolemIsAssignableMineEffect(in golem, ref sound))
            {
                return NoGolemIndex;
            }

            return golemIndex;
        }

        if (idleGolemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var idleGolem = ref _golems[idleGolemIndex];

        if (GolemIsAssignableMine(in idleGolem))
        {
            if (!GolemIsAssignableMineEffect(in idleGolem, ref sound))
            {
                return NoGolemIndex;
            }

            return idleGolemIndex;
        }

        return NoGolemIndex;
    }

    private void AssignMineSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        MineSkillCount--;
        // Drops the golem one pixel before mining starts.
        golem.YPlus16++;
        golem.Activity = GolemActivity.Mining;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -13;
    }

    private byte GetAssignDigSkillGolem(byte golemIndex, byte idleGolemIndex)
    {
        if (DigSkillCount == 0)
        {
            return NoGolemIndex;
        }

        if (golemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var golem = ref _golems[golemIndex];

        // An indestructible cell under the selected golem blocks digging outright, even when the
        // idle golem stands elsewhere.
        if (golem.BelowEffect.Effect == Effect.Indestructible)
        {
            return NoGolemIndex;
        }

        // Prefer the forward golem.
        if (GolemIsAssignableDig(in golem))
        {
            return golemIndex;
        }

        if (idleGolemIndex == NoGolemIndex)
        {
            return NoGolemIndex;
        }

        ref readonly var idleGolem = ref _golems[idleGolemIndex];

        if (GolemIsAssignableDig(in idleGolem))
        {
            return idleGolemIndex;
        }

        return NoGolemIndex;
    }

    private void AssignDigSkill(byte golemIndex)
    {
        ref var golem = ref _golems[golemIndex];

        DigSkillCount--;
        golem.Activity = GolemActivity.Digging;
        // Starting at 17 makes StepDiggingGolem clear the first two rows at once. Later frames
        // only count up to 15, so the 17 value is reached only here.
        golem.FrameIndex = 17;
        golem.LeftOffset = -8;
        golem.TopOffset = -12;
    }

    /// <summary>
    /// Only sets the flag. StepNuking then arms one golem per step and StepRelease stops releasing.
    /// </summary>
    private bool TryNuke()
    {
        if (Nuking)
        {
            return false;
        }

        Nuking = true;

        return true;
    }

    /// <summary>
    /// Order matters. The terrain must be decompressed before the working image, which is a delta
    /// against it, and the snapshot copy must come before golems carve terrain in this step.
    /// </summary>
    private void StepCore()
    {
        if (_terrainImage == null)
        {
            DecompressTerrainImage();
        }

        if (_workingTerrainImage == null)
        {
            _workingTerrainImage = new byte[_terrainImage.Length];
            Decompress(_compressedWorkingTerrainImage!, _workingTerrainImage, _terrainImage);
            _compressedWorkingTerrainImage = null;
        }

        if (_effectMap == null)
        {
            DecompressEffectMap();
        }

        // The cases compare StepCount before it is incremented. At step 35 the entrances open in
        // the same call that first runs StepRelease.
        switch (StepCount)
        {
            case 15:
                SoundPlayed?.Invoke(Sound.EntranceOpen);
                break;
            case 35:
                _entrancesOpened = true;
                SoundPlayed?.Invoke(Sound.EntranceIn);
                break;
            case 55:
                MusicStarted?.Invoke();
                break;
        }

        StepCount++;

        Array.Copy(_workingTerrainImage, _terrainImage, _workingTerrainImage.Length);

        StepRelease();
        StepGolems();
        StepGadgets();

        // Ends when every golem is out (or a nuke stopped releases) and none remain. StepTime sets
        // Done when time runs out.
        Done |= (ReleasedCount == MaxReleasedCount || Nuking) && ExistentCount == 0;

        // The clock stops counting once the level is done.
        if (!Done)
        {
            StepTime();
        }
    }

    /// <summary>
    /// Releases at most one golem per call. The countdown keeps reloading after the last release or
    /// a nuke; only the spawning stops.
    /// </summary>
    private void StepRelease()
    {
        if (!_entrancesOpened)
        {
            return;
        }

        _releaseStepsRemaining--;

        if (_releaseStepsRemaining != 0)
        {
            return;
        }

        // Reload is 4 + (99 − rate) / 2: rate 99 releases every 4 steps, rate 50 every 28, and
        // rate 1 every 53.
        _releaseStepsRemaining = (byte)(5 - 1 + ((byte)(MaxReleaseRate - ReleaseRate) >> 1));

        if (ReleasedCount == MaxReleasedCount || Nuking)
        {
            return;
        }

        // Golems take the release points in turn: 0, 1, 2, 3, 0, and so on.
        ref readonly var point = ref _releasePoints[ReleasedCount & 3];
        ref var golem = ref _golems[ReleasedCount];

        golem.Nonexistent = false;
        golem.X = point.X;
        golem.YPlus16 = point.YPlus16;
        golem.Direction = 1;
        golem.Activity = GolemActivity.Falling;
        golem.FrameIndex = 0;
        golem.FallHeight = InitialFallHeight;
        golem.LeftOffset = -8;
        golem.TopOffset = -10;

        ReleasedCount++;
    }

    /// <summary>
    /// Steps each released golem once, in index order, then runs the nuke and recounts survivors.
    /// Golems released later in the array see terrain already changed by earlier ones in the same
    /// step.
    /// </summary>
    private void StepGolems()
    {
        var existentCount = 0;
        var explodingCount = 0;

        for (var i = 0; i < ReleasedCount; i++)
        {
            ref var golem = ref _golems[i];

            if (golem.Nonexistent)
            {
                continue;
            }

            // The golem's normal activity runs unless a bombing countdown has just reached zero
            // and switched the activity, which takes over the step.
            var stepsActivity = golem.BombingStepsRemaining == 0 || !StepBombingGolem(ref golem);

            if (stepsActivity)
            {
                switch (golem.Activity)
                {
                    case GolemActivity.Shrugging:
                        StepShruggingGolem(ref golem); break;
                    case GolemActivity.Exploding:
                        StepExplodingGolem(ref golem); break;
                    case GolemActivity.Writhing:
                        StepWrithingGolem(ref golem); break;
                    case GolemActivity.Falling:
                        StepFallingGolem(ref golem); break;
                    case GolemActivity.Floating:
                        StepFloatingGolem(ref golem); break;
                    case GolemActivity.Splatting:
                        StepSplattingGolem(ref golem); break;
                    case GolemActivity.Jumping:
                        StepJumpingGolem(ref golem); break;
                    case GolemActivity.Digging:
                        StepDiggingGolem(ref golem); break;
                    case GolemActivity.Climbing:
                        StepClimbingGolem(ref golem); break;
                    case GolemActivity.Vaulting:
                        StepVaultingGolem(ref golem); break;
                    case GolemActivity.Building:
                        StepBuildingGolem(ref golem); break;
                    case GolemActivity.Blocking:
                        StepBlockingGolem(ref golem); break;
                    case GolemActivity.Bashing:
                        StepBashingGolem(ref golem); break;
                    case GolemActivity.Mining:
                        StepMiningGolem(ref golem); break;
                    case GolemActivity.Drowning:
                        StepDrowningGolem(ref golem); break;
                    case GolemActivity.Exiting:
                        StepExitingGolem(ref golem); break;
                    case GolemActivity.Burning:
                        StepBurningGolem(ref golem); break;
                    case GolemActivity.Walking:
                        StepWalkingGolem(ref golem); break;
                    default:
                        throw new UnreachableException();
                }
            }

            // A golem removed during this step is no longer counted. Exploding golems stay counted
            // until their animation ends.
            if (!golem.Nonexistent)
            {
                existentCount++;

                if (golem.Activity == GolemActivity.Exploding)
                {
                    explodingCount++;
                }
            }
        }

        // Runs after all golems have moved, so a golem armed here starts counting down next step.
        if (Nuking)
        {
            StepNuking();
        }

        ExistentCount = (byte)existentCount;
        ExplodingCount = (byte)explodingCount;
    }

    /// <summary>
    /// Returns true only on the step the countdown reaches zero. That step's activity is replaced
    /// by the switch to exploding or writhing.
    /// </summary>
    private bool StepBombingGolem(ref Golem golem)
    {
        golem.BombingStepsRemaining--;

        if (golem.BombingStepsRemaining != 0)
        {
            return false;
        }

        // Airborne, drowning or burning golems explode at once. The rest writhe for 15 more steps
        // first.
        if ((golem.Activities &
            (GolemActivities.Falling |
             GolemActivities.Floating |
             GolemActivities.Drowning |
             GolemActivities.Burning)) != 0)
        {
            golem.Activity = GolemActivity.Exploding;
            golem.FrameIndex = 0;
            golem.LeftOffset = -16;
            golem.TopOffset = -25;
            SoundPlayed?.Invoke(Sound.Explode);
        }
        else
        {
            golem.Activity = GolemActivity.Writhing;
            golem.FrameIndex = 0;
            golem.LeftOffset = -8;
            golem.TopOffset = -10;
            SoundPlayed?.Invoke(Sound.Bomb);
        }

        return true;
    }

    /// <summary>
    /// After 8 steps the golem walks again, with its offsets reset and effects rechecked.
    /// </summary>
    private void StepShruggingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 7);

        if (golem.FrameIndex != 0)
        {
            return;
        }

        golem.Activity = GolemActivity.Walking;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -10;

        StepGolemUpdateEffect(ref golem);
    }

    /// <summary>
    /// Frame 1 removes terrain and lifts any blocker cells. Frame 52 removes the golem, so an
    /// explosion occupies its slot for 52 steps.
    /// </summary>
    private void StepExplodingGolem(ref Golem golem)
    {
        golem.FrameIndex++;

        if (golem.FrameIndex == 1)
        {
            if (golem.Blocking)
            {
                RevertBlockingEffects(in golem);
            }

            // Standing on a Drown or Indestructible cell, the explosion leaves the terrain
            // untouched.
            switch (GetEffect(in golem).Effect)
            {
                case Effect.Drown:
                case Effect.Indestructible:
                    break;
                default:
                    var explodeMask = ExplodeMask;
                    var dx = golem.X - 8;
                    // The 16×22 mask covers x from X-8 to X+7 and y from Y-14 to Y+7 around the
                    // golem's feet.
                    var dy = golem.YPlus16 - 16 - 14;
                    Vga.BlitSolid(explodeMask.AsSpan(), 16, 22, _workingTerrainImage,
                        TerrainImageWidth, TerrainImageHeight, dx, dy, 0);
                    break;
            }
        }
        else if (golem.FrameIndex == 52)
        {
            golem.Nonexistent = true;
        }
    }

    private void StepWrithingGolem(ref Golem golem)
    {
        // Frames 1 to 15 writhe in place or sink; wrapping to 0 starts the explosion.
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 15);

        if (golem.FrameIndex == 0)
        {
            golem.Activity = GolemActivity.Exploding;
            golem.FrameIndex = 0;
            golem.LeftOffset = -16;
            golem.TopOffset = -25;
            SoundPlayed?.Invoke(Sound.Explode);
        }
        else
        {
            // Fall if not on solid ground.
            if (!IsSolidTerrainClipY(in golem))
            {
                // Sinks by 1 or 2 pixels when ground is that close, otherwise by 3. This does not
                // switch to falling.
                if (IsSolidTerrainClipYBeforeAdd(in golem, 1))
                {
                    golem.YPlus16 += 1;
                }
                else
                if (IsSolidTerrainClipYBeforeAdd(in golem, 2))
                {
                    golem.YPlus16 += 2;
                }
                else
                {
                    golem.YPlus16 += 3;
                }
            }

            // YPlus16 180 is row 164, below the 160-row image, so the golem is gone.
            if (golem.YPlus16 >= 180)
            {
                SoundPlayed?.Invoke(Sound.Splat);
                golem.Nonexistent = true;
                return;
            }

            StepGolemUpdateEffect(ref golem);
        }
    }

    /// <summary>
    /// The frame cycles through 4 values. The float test runs before any movement, so an ability
    /// given mid-fall opens on the next step once FallHeight is past 16.
    /// </summary>
    private void StepFallingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 3);

        // With a starting height of 3, five full drops reach 18, so the sixth falling step
        // switches to floating.
        if (golem.FallHeight > 16 && (golem.Abilities & GolemAbilities.CanFloat) != 0)
        {
            golem.Activity = GolemActivity.Floating;
            golem.FrameIndex = 0;
            golem.FloatingFrameIndex = 0;
            golem.TopOffset = -16;
            StepGolemUpdateEffect(ref golem);
            return;
        }

        if (!IsSolidTerrainClipY(in golem))
        {
            // A 1- or 2-pixel drop happens only when ground is exactly that far down. The code
            // then drops through to the landing logic below.
            if (IsSolidTerrainClipYBeforeAdd(in golem, 1))
            {
                golem.YPlus16 += 1;

                if (golem.YPlus16 >= 180)
                {
                    SoundPlayed?.Invoke(Sound.Splat);
                    golem.Nonexistent = true;
                    return;
                }
            }
            else if (IsSolidTerrainClipYBeforeAdd(in golem, 2))
            {
                golem.YPlus16 += 2;

                if (golem.YPlus16 >= 180)
                {
                    SoundPlayed?.Invoke(Sound.Splat);
                    golem.Nonexistent = true;
                    return;
                }
            }
            else
            {
                golem.YPlus16 += 3;

                if (golem.YPlus16 >= 180)
                {
                    SoundPlayed?.Invoke(Sound.Splat);
                    golem.Nonexistent = true;
                    return;
                }

                // Only full 3-pixel drops count toward FallHeight, and only this branch refreshes
                // effects while airborne.
                golem.FallHeight += 3;
                StepGolemUpdateEffect(ref golem);
                return;
            }
        }

        // Hit ground.
        if (golem.FallHeight > 60)
        {
            // From a start of 3, twenty full drops make 63, enough to splat on landing.
            golem.Activity = GolemActivity.Splatting;
            golem.FrameIndex = 0;
            golem.Direction = 0;
            // Clears any bomb countdown so a splatting golem does not later explode.
            golem.BombingStepsRemaining = 0;
            SoundPlayed?.Invoke(Sound.Plunk);
            StepGolemUpdateEffect(ref golem);
            return;
        }

        golem.Activity = GolemActivity.Walking;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -10;
        StepGolemUpdateEffect(ref golem);
    }

    /// <summary>
    /// Moves by the sequence's YOffset. Offsets below 1 (rising or holding) skip ground checks.
    /// Larger ones move pixel by pixel toward ground and land when it is reached.
    /// </summary>
    private void StepFloatingGolem(ref Golem golem)
    {
        ref var sequenceEntry = ref _floatingFrameSequence[golem.FloatingFrameIndex];

        golem.FrameIndex = sequenceEntry.FrameIndex;
        golem.FloatingFrameIndex = (byte)(
            (golem.FloatingFrameIndex & 8) |
            ((golem.FloatingFrameIndex + 1) & 15));

        var dy = sequenceEntry.YOffset;
        bool hitGround;

        if (dy < 1)
        {
            golem.YPlus16 += dy;
            hitGround = false;
        }
        else
        if (!IsSolidTerrainClipY(in golem))
        {
            hitGround = false;

            // A 2-pixel offset moves 2 without checking the second pixel. Ground reached that way
            // is caught by the next step's check at the feet.
            if (dy == 1)
            {
                golem.YPlus16 += 1;
            }
            else if (IsSolidTerrainClipYBeforeAdd(in golem, 1))
            {
                golem.YPlus16 += 1;
                hitGround = true;
            }
            else if (dy == 2)
            {
                golem.YPlus16 += 2;
            }
            else if (IsSolidTerrainClipYBeforeAdd(in golem, 2))
            {
                golem.YPlus16 += 2;
                hitGround = true;
            }
            else
            {
                golem.YPlus16 += 3;
            }

            // A landing ends the fall before the bottom test, so a golem that lands never
            // disappears here.
            if (!hitGround && golem.YPlus16 >= 180)
            {
                SoundPlayed?.Invoke(Sound.Splat);
                golem.Nonexistent = true;
                return;
            }
        }
        else
        {
            hitGround = true;
        }

        if (hitGround)
        {
            golem.Activity = GolemActivity.Walking;
            golem.FrameIndex = 0;
            golem.LeftOffset = -8;
            golem.TopOffset = -10;
        }

        StepGolemUpdateEffect(ref golem);
    }

    /// <summary>
    /// Removes the golem after 16 frames.
    /// </summary>
    private static void StepSplattingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 15);

        if (golem.FrameIndex == 0)
        {
            golem.Nonexistent = true;
        }
    }

    /// <summary>
    /// Rises 2 pixels per step while terrain fills both pixels above the feet. It rises 1 and walks
    /// when only one does, and walks at once when neither does.
    /// </summary>
    private void StepJumpingGolem(ref Golem golem)
    {
        // Move up if terrain above.
        if (IsSolidTerrainClipYBeforeAdd(in golem, -1))
        {
            // Move up two if previous move hasn't enough room.
            if (IsSolidTerrainClipYBeforeAdd(in golem, -2))
            {
                golem.YPlus16 -= 2;
                StepGolemTurnAroundAtTop(ref golem);
                StepGolemUpdateEffect(ref golem);
                return;
            }

            golem.YPlus16 -= 1;
        }

        golem.Activity = GolemActivity.Walking;
        golem.FrameIndex = 0;
        StepGolemTurnAroundAtTop(ref golem);
        StepGolemUpdateEffect(ref golem);
    }

    /// <summary>
    /// Frame 17 comes only from AssignDigSkill. After it, the golem sinks one pixel on frames 0 and
    /// 8 of a 16-frame cycle, so once every 8 steps.
    /// </summary>
    private void StepDiggingGolem(ref Golem golem)
    {
        if (golem.FrameIndex == 17)
        {
            // With LeftOffset -8 the cleared rows span 9 pixels, from X-4 to X+4.
            var leftX = golem.X + golem.LeftOffset + 4;
            var topY = golem.YPlus16 - 16 - 2;

            if (topY < 0)
            {
                topY = 0;
            }

            for (var dy = 0; dy < 2; dy++)
            {
                if ((uint)topY < TerrainImageHeight)
                {
                    for (var dx = 0; dx < 9; dx++)
                    {
                        if ((uint)leftX < TerrainImageWidth)
                        {
                            ref var pixel = ref _workingTerrainImage[topY * TerrainImageWidth + leftX];
                            pixel = 0;
                        }

                        leftX++;
                    }
                }

                topY++;
                leftX -= 9;
            }

            golem.FrameIndex = 0;
        }
        else
        {
            golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 15);

            if ((golem.FrameIndex & 7) != 0)
            {
                return;
            }
        }

        golem.YPlus16++;

        if (golem.YPlus16 >= 180)
        {
            SoundPlayed?.Invoke(Sound.Splat);
            golem.Nonexistent = true;
            return;
        }

        // Collects the bits of every pixel cleared in the new row. A solid bit among them means
        // there was still ground to dig.
        byte prevTerrain = 0;

        {
            var leftX = golem.X + golem.LeftOffset + 4;
            var topY = golem.YPlus16 - 16 - 1;

            if (topY < 0)
            {
                topY = 0;
            }

            if ((uint)topY < TerrainImageHeight)
            {
                for (var dx = 9; dx > 0; dx--)
                {
                    if ((uint)leftX < TerrainImageWidth)
                    {
                        ref var pixel = ref _workingTerrainImage[topY * TerrainImageWidth + leftX];
                        prevTerrain |= pixel;
                        pixel = 0;
                    }

                    leftX++;
                }
            }
        }

        const byte solidGroundMask = 0x08;

        // Digging continues while it removes ground, unless the golem now stands on an
        // indestructible cell, where it plays Brick and walks.
        if ((prevTerrain & solidGroundMask) != 0)
        {
            if (GetEffect(in golem).Effect == Effect.Indestructible)
            {
                SoundPlayed?.Invoke(Sound.Brick);
                golem.Activity = GolemActivity.Walking;
                golem.FrameIndex = 0;
                golem.LeftOffset = -8;
                golem.TopOffset = -10;
                StepGolemUpdateEffect(ref golem);
                return;
            }

            StepGolemUpdateEffect(ref golem);
        }
        else
        {
            // An empty row means the hole has opened into space below, so the golem falls.
            golem.Activity = GolemActivity.Falling;
            golem.FrameIndex = 0;
            golem.FallHeight = InitialFallHeight;
            golem.LeftOffset = -8;
            golem.TopOffset = -10;
            StepGolemUpdateEffect(ref golem);
        }
    }

    /// <summary>
    /// The frame cycles 0 to 7. Frames 0 to 3 test for open space above at growing heights; frames
    /// 4 to 7 climb one pixel each, 4 pixels per cycle.
    /// </summary>
    private void StepClimbingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 7);

        if (golem.FrameIndex < 4)
        {
            // Still climbing and facing wall - move up.
            if (!IsSolidTerrainClipYAfterAdd(in golem, -7 - golem.FrameIndex))
            {
                // Reaching the top shifts YPlus16 by 2 minus the frame: frame 3 moves it up 1,
                // frame 0 down 2.
                golem.YPlus16 += 2;
                golem.YPlus16 -= golem.FrameIndex;
                golem.Activity = GolemActivity.Vaulting;
                golem.FrameIndex = 0;
                StepGolemTurnAroundAtTop(ref golem);
                StepGolemUpdateEffect(ref golem);
                return;
            }
        }
        else
        {
            // Finished climbing - move up one and face direction until top edge or blocked.
            golem.YPlus16 -= 1;

            // NOTE: Golems will turn around at 10px above top edge.
            if (golem.YPlus16 + golem.TopOffset <= 10 ||
                IsSolidTerrainClipYBeforeAdd(in golem, -golem.Direction, -8))
            {
                // Blocked overhead or at the top edge: the golem faces away from the wall, steps 2
                // pixels off it and falls.
                golem.Direction = (sbyte)-golem.Direction;
                golem.X += golem.Direction;
                golem.X += golem.Direction;
                golem.Activity = GolemActivity.Falling;
                golem.FrameIndex = 0;
                golem.FallHeight = InitialFallHeight;
                golem.LeftOffset = -8;
                golem.TopOffset = -10;
                StepGolemUpdateEffect(ref golem);
                return;
            }
        }

        StepGolemUpdateEffect(ref golem);
    }

    /// <summary>
    /// Frames 1 to 4 raise the golem 8 pixels in total, frames 5 to 7 wait, and frame 0 resumes
    /// walking.
    /// </summary>
    private void StepVaultingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 7);

        if (golem.FrameIndex == 0)
        {
            golem.Activity = GolemActivity.Walking;
            golem.FrameIndex = 0;
            golem.LeftOffset = -8;
            golem.TopOffset = -10;
            StepGolemTurnAroundAtTop(ref golem);
            StepGolemUpdateEffect(ref golem);
        }
        else if (golem.FrameIndex < 5)
        {
            golem.YPlus16 -= 2;
            StepGolemTurnAroundAtTop(ref golem);
            StepGolemUpdateEffect(ref golem);
        }
    }

    /// <summary>
    /// Frames 1 to 15 lay a brick and refresh effects. Frame 0 moves the builder 2 pixels forward
    /// and 1 up, then decides whether to continue, shrug after the last brick, or turn back and
    /// walk.
    /// </summary>
    private void StepBuildingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 15);

        if (golem.FrameIndex == 0)
        {
            golem.X += golem.Direction;
            golem.YPlus16 -= 1;

            // The builder continues only while both forward moves stay inside x 17 to 1663 and
            // leave no terrain one pixel above its feet.
            if (golem.X > 16 && golem.X < TerrainImageWidth && !IsSolidTerrainClipYBeforeAdd(in golem, -1))
            {
                golem.X += golem.Direction;

                if (!IsSolidTerrainClipYBeforeAdd(in golem, -1))
                {
                    golem.BrickCount--;

                    if (golem.BrickCount == 0)
                    {
                        golem.Activity = GolemActivity.Shrugging;
                        golem.FrameIndex = 0;
                        golem.LeftOffset = -8;
                        golem.TopOffset = -10;
                        StepGolemTurnAroundAtTop(ref golem);
                        StepGolemUpdateEffect(ref golem);
                        return;
                    }
                    else if (!IsSolidTerrainClipYBeforeAdd(in golem, golem.Direction * 2, -9) &&
                        golem.X > 16 && golem.X < TerrainImageWidth)
                    {
                        // NOTE: Golems will turn around at 10px above top edge.
                        if (golem.YPlus16 + golem.TopOffset <= 10)
                        {
                            // Skips the direction flip; StepGolemTurnAroundAtTop below turns the
                            // golem anyway.
                            goto StopBuilding;
                        }
                        else
                        {
                            StepGolemUpdateEffect(ref golem);
                            return;
                        }
                    }
                }
            }

            golem.Direction = (sbyte)-golem.Direction;

        StopBuilding:
            golem.Activity = GolemActivity.Walking;
            golem.FrameIndex = 0;
            golem.LeftOffset = -8;
            golem.TopOffset = -10;
            StepGolemTurnAroundAtTop(ref golem);
            StepGolemUpdateEffect(ref golem);
        }
        else
        {
            var frameIndex = golem.FrameIndex;

            // At frame 10 the brick count replaces the frame number. Build plays when fewer than 4
            // bricks remain, and the brick row is written again only when exactly 9 remain.
            if (frameIndex == 10)
            {
                if (golem.BrickCount < 4)
                {
                    SoundPlayed?.Invoke(Sound.Build);
                }

                frameIndex = golem.BrickCount;
            }

            if (frameIndex == 9)
            {
                // The 6-pixel brick sits one row above the feet: from X to X+5 facing right, or
                // from X-4 to X+1 facing left.
                var x = golem.X + golem.LeftOffset + 6 + golem.Direction * 2;
                var y = golem.YPlus16 - 16 - 1;

                if (y < 0)
                {
                    y = 0;
                }

                if ((uint)y < TerrainImageHeight)
                {
                    for (var dx = 0; dx < 6; dx++)
                    {
                        if ((uint)x < TerrainImageWidth)
                        {
                            _workingTerrainImage[y * TerrainImageWidth + x] |= 0x08;
                        }

                        x++;
                    }
                }
            }
            else
            {
                StepGolemUpdateEffect(ref golem);
            }
        }
    }

    /// <summary>
    /// A blocker keeps its cells only while it stands on solid ground. Once that ground is gone it
    /// walks and restores the cells it overwrote.
    /// </summary>
    private void StepBlockingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 15);

        // Revert blocking effects when not on solid ground.
        if (!IsSolidTerrainClipY(in golem))
        {
            golem.Activity = GolemActivity.Walking;
            golem.FrameIndex = 0;
            golem.LeftOffset = -8;
            golem.TopOffset = -10;
            RevertBlockingEffects(in golem);
            return;
        }
    }

    /// <summary>
    /// A 32-frame cycle repeats a 16-frame pattern. Frames 2 to 5 blit the bash masks, 6 to 10
    /// pause, and 11 to 15 move one pixel each, so 5 pixels per half cycle.
    /// </summary>
    private void StepBashingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 31);

        var bashFrameIndex = (byte)(golem.FrameIndex & 15);

        if (bashFrameIndex < 2)
        {
            return;
        }

        if (bashFrameIndex < 6)
        {
            var maskIndex = bashFrameIndex - 2;
            var maskOffset = golem.Direction < 0 ? 4 : 0;
            // Mask 0 to 3 follows the frame, offset by 4 when facing left.
            var bashMask = BashMasks[maskIndex + maskOffset];

            var srcWidth = 16;
            var srcHeight = 10;
            var dstLeft = golem.X + golem.LeftOffset;
            var dstTop = golem.YPlus16 - 16 + golem.TopOffset;

            Vga.BlitSolid(bashMask.AsSpan(), srcWidth, srcHeight,
                _workingTerrainImage, TerrainImageWidth, TerrainImageHeight, dstLeft, dstTop, 0);

            // Tests the full frame index, so the look-ahead runs on frame 5 only and not on frame
            // 21.
            if (golem.FrameIndex != 5)
            {
                return;
            }

            // Stop bashing if there is no terrain ahead.
            if (IsSolidTerrain(in golem, golem.Direction * 8, -6) ||
                IsSolidTerrain(in golem, golem.Direction * 9, -6) ||
                IsSolidTerrain(in golem, golem.Direction * 10, -6) ||
                IsSolidTerrain(in golem, golem.Direction * 11, -6))
            {
                return;
            }

            golem.Activity = GolemActivity.Walking;
            golem.FrameIndex = 0;
            golem.LeftOffset = -8;
            golem.TopOffset = -10;
            return;
        }
        else if (bashFrameIndex >= 11)
        {
            // Leaving x 16 to 1663 skips everything below and turns the golem around.
            golem.X += golem.Direction;

            if (golem.X >= 16 && golem.X < TerrainImageWidth)
            {
                // Fall if not on solid ground.
                if (!IsSolidTerrainClipY(in golem))
                {
                    if (IsSolidTerrainClipYBeforeAdd(in golem, 1))
                    {
                        golem.YPlus16 += 1;
                    }
                    else
                    if (IsSolidTerrainClipYBeforeAdd(in golem, 2))
                    {
                        golem.YPlus16 += 2;
                    }
                    else
                    {
                        golem.YPlus16 += 3;
                        golem.Activity = GolemActivity.Falling;
                        golem.FrameIndex = 0;
                        golem.FallHeight = InitialFallHeightBashing;
                        golem.LeftOffset = -8;
                        golem.TopOffset = -10;
                        StepGolemUpdateEffect(ref golem);
                        return;
                    }
                }

                // One-way cells turn the basher only when it faces against their direction.
                // Indestructible cells always turn it.
                var effect = GetEffect(in golem, golem.Direction * 8, -8);

                switch (effect.Effect)
                {
                    case Effect.OneWayLeft:
                        if (golem.Direction <= 0)
                        {
                            break;
                        }
                        goto TurnAround;
                    case Effect.OneWayRight:
                        if (golem.Direction >= 0)
                        {
                            break;
                        }
                        goto TurnAround;
                    case Effect.Indestructible:
                        SoundPlayed?.Invoke(Sound.Brick);
                        goto TurnAround;
                }

                StepGolemUpdateEffect(ref golem);
                return;
            }
        }
        else
        {
            return;
        }

    TurnAround:
        golem.Direction = (sbyte)-golem.Direction;
        golem.Activity = GolemActivity.Walking;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -10;
        StepGolemUpdateEffect(ref golem);
    }

    /// <summary>
    /// A 24-frame cycle: frame 0 sinks one pixel, frames 1 and 2 carve, frames 3 and 15 move 2
    /// pixels forward, and the rest wait. Each cycle advances 4 pixels and sinks 2.
    /// </summary>
    private void StepMiningGolem(ref Golem golem)
    {
        golem.FrameIndex = golem.FrameIndex + 1 == 24 ? (byte)0 : (byte)(golem.FrameIndex + 1);

        if (golem.FrameIndex == 0)
        {
            golem.YPlus16 += 1;

            if (golem.YPlus16 >= 180)
            {
                SoundPlayed?.Invoke(Sound.Splat);
                golem.Nonexistent = true;
                return;
            }

            StepGolemUpdateEffect(ref golem);
            return;
        }
        else if (golem.FrameIndex < 3)
        {
            // Mask 0 or 1 follows the frame, offset by 2 when facing left. Frame 2 lands one pixel
            // further forward and one lower.
            var maskIndex = golem.FrameIndex - 1;
            var maskOffset = golem.Direction < 0 ? 2 : 0;
            var mineMask = MineMasks[maskIndex + maskOffset];

            var srcWidth = 16;
            var srcHeight = 13;
            var dstLeft = golem.X + golem.LeftOffset;
            var dstTop = golem.YPlus16 - 16 + golem.TopOffset;

            if (golem.FrameIndex == 2)
            {
                dstLeft += golem.Direction;
                dstTop += 1;
            }

            Vga.BlitSolid(mineMask.AsSpan(), srcWidth, srcHeight,
                _workingTerrainImage, TerrainImageWidth, TerrainImageHeight, dstLeft, dstTop, 0);
            return;
        }
        else if (golem.FrameIndex == 3)
        {
            // Leaving x 16 to 1663 at either move skips the checks and reaches the turn-around.
            golem.X += golem.Direction;

            if (golem.X >= 16 && golem.X < TerrainImageWidth)
            {
                golem.X += golem.Direction;

                if (golem.X >= 16 && golem.X < TerrainImageWidth)
                {
                    golem.YPlus16 += 1;

                    if (golem.YPlus16 >= 180)
                    {
                        SoundPlayed?.Invoke(Sound.Splat);
                        golem.Nonexistent = true;
                        return;
                    }

                    // Fall if not on solid ground.
                    if (!IsSolidTerrainClipY(in golem))
                    {
                        golem.Activity = GolemActivity.Falling;
                        golem.FrameIndex = 0;
                        golem.FallHeight = InitialFallHeight;
                        golem.LeftOffset = -8;
                        golem.TopOffset = -10;
                        StepGolemUpdateEffect(ref golem);
                        return;
                    }

                    // Unlike bashing, the miner checks the effect cell at its own position, not
                    // one ahead.
                    var effect = GetEffect(in golem);

                    switch (effect.Effect)
                    {
                        case Effect.OneWayLeft:
                            if (golem.Direction <= 0)
                            {
                                break;
                            }
                            goto TurnAround;
                        case Effect.OneWayRight:
                            // Faces left: turn. Faces right: turn too in every mode except Golems,
                            // where it passes.
                            if (golem.Direction < 0 || HasMiningOneWayBug)
                            {
                                goto TurnAround;
                            }
                            break;
                        case Effect.Indestructible:
                            SoundPlayed?.Invoke(Sound.Brick);
                            goto TurnAround;
                    }

                    StepGolemUpdateEffect(ref golem);
                    return;
                }
            }
        }
        else if (golem.FrameIndex == 15)
        {
            // Same checks as frame 3, but without the one-pixel drop.
            golem.X += golem.Direction;

            if (golem.X >= 16 && golem.X < TerrainImageWidth)
            {
                golem.X += golem.Direction;

                if (golem.X >= 16 && golem.X < TerrainImageWidth)
                {
                    // Fall if not on solid ground.
                    if (!IsSolidTerrainClipY(in golem))
                    {
                        golem.Activity = GolemActivity.Falling;
                        golem.FrameIndex = 0;
                        golem.FallHeight = InitialFallHeight;
                        golem.LeftOffset = -8;
                        golem.TopOffset = -10;
                        StepGolemUpdateEffect(ref golem);
                        return;
                    }

                    var effect = GetEffect(in golem);

                    switch (effect.Effect)
                    {
                        case Effect.OneWayLeft:
                            if (golem.Direction <= 0)
                            {
                                break;
                            }
                            goto TurnAround;
                        case Effect.OneWayRight:
                            if (golem.Direction < 0 || HasMiningOneWayBug)
                            {
                                goto TurnAround;
                            }
                            break;
                        case Effect.Indestructible:
                            SoundPlayed?.Invoke(Sound.Brick);
                            goto TurnAround;
                    }

                    StepGolemUpdateEffect(ref golem);
                    return;
                }
            }
        }
        else
        {
            return;
        }

    TurnAround:
        golem.Direction = (sbyte)-golem.Direction;
        golem.Activity = GolemActivity.Walking;
        golem.FrameIndex = 0;
        golem.LeftOffset = -8;
        golem.TopOffset = -10;
        StepGolemUpdateEffect(ref golem);
    }

    /// <summary>
    /// The golem drifts forward one pixel per step unless terrain lies 8 pixels ahead at its feet,
    /// and vanishes after 16 frames.
    /// </summary>
    private void StepDrowningGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 15);

        if (golem.FrameIndex == 0)
        {
            golem.Nonexistent = true;
            return;
        }

        if (!IsSolidTerrain(in golem, golem.Direction * 8, 0))
        {
            golem.X += golem.Direction;
        }
    }

    /// <summary>
    /// The golem counts as saved after an 8-frame exit animation.
    /// </summary>
    private void StepExitingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 7);

        if (golem.FrameIndex == 0)
        {
            SavedCount++;
            golem.Nonexistent = true;
        }
    }

    /// <summary>
    /// Removes the golem after 14 steps, without moving it.
    /// </summary>
    private static void StepBurningGolem(ref Golem golem)
    {
        golem.FrameIndex++;

        if (golem.FrameIndex == 14)
        {
            golem.Nonexistent = true;
        }
    }

    /// <summary>
    /// Moves one pixel per step. Inside x 16 to 1663 it follows slopes, jumps steps, climbs or
    /// turns; outside it turns around without further checks.
    /// </summary>
    private void StepWalkingGolem(ref Golem golem)
    {
        golem.FrameIndex = (byte)((golem.FrameIndex + 1) & 7);
        golem.X += golem.Direction;

        if (golem.X >= 16 && golem.X < TerrainImageWidth)
        {
            // Move down if no terrain at new location.
            if (!IsSolidTerrainClipY(in golem))
            {
                // Steps down 1 to 3 pixels onto ground. Beyond that it drops 4 and starts falling.
                if (IsSolidTerrainClipYBeforeAdd(in golem, 1))
                {
                    golem.YPlus16 += 1;
                }
                else if (IsSolidTerrainClipYBeforeAdd(in golem, 2))
                {
                    golem.YPlus16 += 2;
                }
                else if (IsSolidTerrainClipYBeforeAdd(in golem, 3))
                {
                    golem.YPlus16 += 3;
                }
                else
                {
                    golem.YPlus16 += 4;
                    golem.Activity = GolemActivity.Falling;
                    golem.FrameIndex = 0;
                    golem.FallHeight = InitialFallHeightWalking;
                    golem.LeftOffset = -8;
                    golem.TopOffset = -10;
                }

                if (golem.YPlus16 >= 180)
                {
                    SoundPlayed?.Invoke(Sound.Splat);
                    golem.Nonexistent = true;
                    return;
                }

                StepGolemUpdateEffect(ref golem);
            }
            // Stay level if no terrain immediately above.
            else if (!IsSolidTerrainClipYBeforeAdd(in golem, -1))
            {
                // Stays level when solid at the feet but open one pixel above.
                StepGolemTurnAroundAtTop(ref golem);
                StepGolemUpdateEffect(ref golem);
            }
            // Move up one if terrain immediately above.
            else if (!IsSolidTerrainClipYBeforeAdd(in golem, -2))
            {
                golem.YPlus16 -= 1;
                StepGolemTurnAroundAtTop(ref golem);
                StepGolemUpdateEffect(ref golem);
            }
            // Move up two if more terrain above.
            else if (!IsSolidTerrainClipYBeforeAdd(in golem, -3))
            {
                golem.YPlus16 -= 2;
                StepGolemTurnAroundAtTop(ref golem);
                StepGolemUpdateEffect(ref golem);
            }
            // Jump if the step is up to seven pixels high.
            else if (!IsSolidTerrainClipYBeforeAdd(in golem, -4) ||
                !IsSolidTerrainClipYBeforeAdd(in golem, -5) ||
                !IsSolidTerrainClipYBeforeAdd(in golem, -6) ||
                !IsSolidTerrainClipYBeforeAdd(in golem, -7))
            {
                // A step 3 to 7 pixels high starts a jump after rising 2. The jump logic carries
                // the golem the rest of the way.
                golem.YPlus16 -= 2;
                golem.Activity = GolemActivity.Jumping;
                golem.FrameIndex = 8;
                StepGolemTurnAroundAtTop(ref golem);
                StepGolemUpdateEffect(ref golem);
            }
            // Climb if cannot move up more.
            else if ((golem.Abilities & GolemAbilities.CanClimb) != 0)
            {
                // A wall 8 or more pixels high: climbers start climbing, others turn back.
                golem.Activity = GolemActivity.Climbing;
                golem.FrameIndex = 0;
                golem.LeftOffset = -8;
                golem.TopOffset = -12;
                StepGolemUpdateEffect(ref golem);
            }
            else
            {
                golem.Direction = (sbyte)-golem.Direction;
                StepGolemUpdateEffect(ref golem);
            }
        }
        else
        {
            golem.Direction = (sbyte)-golem.Direction;
            StepGolemUpdateEffect(ref golem);
        }
    }

    /// <summary>
    /// The two ClipY helpers differ in when they clip. AfterAdd clamps y + ry to 0, while BeforeAdd
    /// clamps y first and then adds ry. At y -3 with ry -1, AfterAdd tests row 0 and BeforeAdd
    /// tests row -1, which is never solid.
    /// </summary>
    private bool IsSolidTerrainClipY(in Golem golem) =>
        IsSolidTerrainClipYAfterAdd(golem, 0);

    private bool IsSolidTerrainClipYAfterAdd(in Golem golem, int ry)
    {
        var x = golem.X;
        // Clip negative values to 0.
        var y = golem.YPlus16 - 16 + ry;

        if (y < 0)
        {
            y = 0;
        }

        return IsSolidTerrain(x, y);
    }

    private bool IsSolidTerrainClipYBeforeAdd(in Golem golem, int ry) =>
        IsSolidTerrainClipYBeforeAdd(golem, 0, ry);

    private bool IsSolidTerrainClipYBeforeAdd(in Golem golem, int rx, int ry)
    {
        var x = golem.X + rx;
        // Clip negative values to 0.
        var y = golem.YPlus16 - 16;

        if (y < 0)
        {
            y = 0;
        }

        return IsSolidTerrain(x, y + ry);
    }

    private bool IsSolidTerrain(in Golem golem, int rx, int ry)
    {
        var x = golem.X + rx;
        var y = golem.YPlus16 - 16 + ry;

        return IsSolidTerrain(x, y);
    }

    /// <summary>
    /// Anything outside the image counts as empty. The working image is read, so terrain carved
    /// earlier in the same step is already gone.
    /// </summary>
    private bool IsSolidTerrain(int x, int y)
    {
        if ((uint)x >= TerrainImageWidth)
        {
            return false;
        }

        if ((uint)y >= TerrainImageHeight)
        {
            return false;
        }

        var index = y * TerrainImageWidth + x;

        return (_workingTerrainImage[index] & 0x08) != 0;
    }

    /// <summary>
    /// With TopOffset -10 the limit is YPlus16 20 or less (row 4), and the golem is put back at 19
    /// (row 3) facing the other way. A jump ends there.
    /// </summary>
    private static void StepGolemTurnAroundAtTop(ref Golem golem)
    {
        if (golem.YPlus16 + golem.TopOffset > 10)
        {
            return;
        }

        golem.YPlus16 = (short)(9 - golem.TopOffset);
        golem.Direction = (sbyte)-golem.Direction;

        if (golem.Activity == GolemActivity.Jumping)
        {
            golem.Activity = GolemActivity.Walking;
        }
    }

    /// <summary>
    /// Refreshes the cached effects and reacts to the cell under the golem. It is skipped from
    /// YPlus16 176 (row 160, below the image) on, leaving the old cached values.
    /// </summary>
    private void StepGolemUpdateEffect(ref Golem golem)
    {
        if (golem.YPlus16 >= 176)
        {
            return;
        }

        var belowEffect = GetEffect(in golem);
        golem.BelowEffect = belowEffect;
        golem.ForwardEffect = GetEffect(in golem, golem.Direction * 8, -8);

        switch (belowEffect.Effect)
        {
            // A falling golem passes through an exit and is caught on a later update after
            // landing.
            case Effect.Exit:
                if (golem.Activity == GolemActivity.Falling)
                {
                    break;
                }

                golem.Activity = GolemActivity.Exiting;
                golem.FrameIndex = 0;
                golem.LeftOffset = -8;
                golem.TopOffset = -13;
                SoundPlayed?.Invoke(Sound.Exit);
                break;
            // A turn cell flips any golem not already facing its way, including a direction of 0.
            case Effect.TurnLeft:
                if (golem.Direction == -1)
                {
                    break;
                }
                goto Flip;
            case Effect.TurnRight:
                if (golem.Direction == 1)
                {
                    break;
                }
                goto Flip;
            // Only an idle trap kills. A golem on a trap that is still running survives, and the
            // trap is armed again once StepGadgets clears Running.
            case Effect.Trap:
                ref var trapGadget = ref _gadgets[belowEffect.GadgetIndex];

                if ((trapGadget.Animation & GadgetAnimation.Running) == 0)
                {
                    trapGadget.Animation |= GadgetAnimation.Running;

                    if (trapGadget.TrapSound != Sound.None)
                    {
                        SoundPlayed?.Invoke(trapGadget.TrapSound);
                    }

                    // NOTE: Making the golem non-existent means that it won't trigger another trap in the same step.
                    golem.Nonexistent = true;
                }
                break;
            case Effect.Drown:
                if (golem.Activity != GolemActivity.Drowning)
                {
                    golem.Activity = GolemActivity.Drowning;
                    golem.FrameIndex = 0;
                    golem.LeftOffset = -8;
                    golem.TopOffset = -10;
                    SoundPlayed?.Invoke(Sound.Splash);
                }
                break;
            case Effect.Burn:
                if (golem.Activity != GolemActivity.Burning)
                {
                    golem.Activity = GolemActivity.Burning;
                    golem.FrameIndex = 0;
                    golem.LeftOffset = -8;
                    golem.TopOffset = -14;
                    SoundPlayed?.Invoke(Sound.Burn);
                }
                break;
        }

        return;

    Flip:
        golem.Direction = (sbyte)-golem.Direction;
    }

    /// <summary>
    /// Writes the saved cells back at the golem's current position. SetEffect ignores cells outside
    /// the map.
    /// </summary>
    private void RevertBlockingEffects(in Golem golem)
    {
        SetEffect(in golem, -4, -6, golem.BlockingEffect00);
        SetEffect(in golem, +0, -6, golem.BlockingEffect01);
        SetEffect(in golem, +4, -6, golem.BlockingEffect02);
        SetEffect(in golem, -4, -2, golem.BlockingEffect10);
        SetEffect(in golem, +0, -2, golem.BlockingEffect11);
        SetEffect(in golem, +4, -2, golem.BlockingEffect12);
        SetEffect(in golem, -4, +2, golem.BlockingEffect20);
        SetEffect(in golem, +0, +2, golem.BlockingEffect21);
        SetEffect(in golem, +4, +2, golem.BlockingEffect22);
    }

    private AscribedEffect GetEffect(in Golem golem) => GetEffect(in golem, 0, 0);

    /// <summary>
    /// Shift has lower precedence than + and -, so the row is (y + ry) &gt;&gt; 2 plus
    /// EffectMapTop. A golem at (100, 50) reads column 25, row 13, index 13 × 416 + 25 = 5433.
    /// Off-map cells read as None.
    /// </summary>
    private AscribedEffect GetEffect(in Golem golem, int rx, int ry)
    {
        var x = (golem.X + rx) >> 2;
        var y = EffectMapTop + (golem.YPlus16 - 16 + ry >> 2);

        if ((uint)x >= EffectMapWidth) return new AscribedEffect(Effect.None, 0);
        if ((uint)y >= EffectMapHeight) return new AscribedEffect(Effect.None, 0);

        return _effectMap[y * EffectMapWidth + x];
    }

    /// <summary>
    /// Returns the cell's previous value so callers can restore it. Off-map cells are left
    /// untouched and report None.
    /// </summary>
    private AscribedEffect SetEffect(in Golem golem, int rx, int ry, AscribedEffect effect)
    {
        var x = (golem.X + rx) >> 2;
        var y = EffectMapTop + (golem.YPlus16 - 16 + ry >> 2);

        if ((uint)x >= EffectMapWidth) return new AscribedEffect(Effect.None, 0);
        if ((uint)y >= EffectMapHeight) return new AscribedEffect(Effect.None, 0);

        ref var destination = ref _effectMap[y * EffectMapWidth + x];
        var value = destination;
        destination = effect;
        return value;
    }

    /// <summary>
    /// Arms at most one golem per step, in release order. A golem already bombing, splatting,
    /// exploding or writhing uses up the step without being armed, while nonexistent golems are
    /// passed over.
    /// </summary>
    private void StepNuking()
    {
        while (_nukedCount < ReleasedCount)
        {
            ref var golem = ref _golems[_nukedCount];
            _nukedCount++;

            if (golem.Nonexistent)
            {
                continue;
            }

            if (golem.BombingStepsRemaining != 0 ||
                (golem.Activities & (
                GolemActivities.Splatting |
                GolemActivities.Exploding |
                GolemActivities.Writhing)) != 0)
            {
                break;
            }

            golem.BombingStepsRemaining = 79;
            break;
        }
    }

    /// <summary>
    /// Entrances stay on frame 0 until _entrancesOpened. Running gadgets loop through FrameCount
    /// frames, and HasRun records that a gadget has animated at least once.
    /// </summary>
    private void StepGadgets()
    {
        for (var i = 0; i < _gadgets.Length; i++)
        {
            ref var gadget = ref _gadgets[i];

            if (gadget.IsEntrance && !_entrancesOpened)
            {
                continue;
            }

            if ((gadget.Animation & GadgetAnimation.Running) != 0)
            {
                var frameIndex = (byte)(gadget.FrameIndex + 1);

                if (frameIndex == gadget.FrameCount)
                {
                    frameIndex = 0;

                    // A gadget that stops after one loop clears Running and keeps StopAfterLoop,
                    // so a trap rests on frame 0 and can fire again.
                    if ((gadget.Animation & GadgetAnimation.StopAfterLoop) != 0)
                    {
                        gadget.Animation &= ~GadgetAnimation.Running;
                    }
                }

                gadget.FrameIndex = frameIndex;
                gadget.HasRun = true;
            }
        }
    }

    /// <summary>
    /// Sets Done on the first call after the clock shows 0:00. Otherwise the step counter drops to
    /// -17, resets to 0, and one second is taken, borrowing a minute when seconds are 0.
    /// </summary>
    private void StepTime()
    {
        if (TimeMinutesRemaining == 0 && TimeSecondsRemaining == 0)
        {
            Done = true;
            return;
        }

        TimeStepsRemaining--;

        if (TimeStepsRemaining == -StepsPerTimeSecond)
        {
            TimeStepsRemaining = 0;

            if (TimeSecondsRemaining == 0)
            {
                TimeSecondsRemaining = 59;
                TimeMinutesRemaining--;
            }
            else
            {
                TimeSecondsRemaining--;
            }
        }
    }

    /// <summary>
    /// Encodes data as records of a little-endian u16 run copied from the reference, a u8 literal
    /// count and that many literal bytes. Data 5,5,9,5 against 5,5,5,5 gives 02 00 01 09 then 01 00
    /// 00. Both inputs must be at least as long as data.
    /// </summary>
    private static byte[] Compress(byte[] data, ReadOnlySpan<byte> referenceData)
    {
        var buffer = Array.Empty<byte>();
        var index = 0;

        var dataIndex = 0;

        while (dataIndex < data.Length)
        {
            ushort copyLength = 0;

            for (; dataIndex < data.Length && copyLength < ushort.MaxValue; copyLength++, dataIndex++)
            {
                if (data[dataIndex] != referenceData[dataIndex])
                {
                    break;
                }
            }

            byte litLength = 0;

            for (; dataIndex < data.Length && litLength < byte.MaxValue; litLength++, dataIndex++)
            {
                if (data[dataIndex] == referenceData[dataIndex])
                {
                    break;
                }
            }

            var exactSize = index + sizeof(ushort) + sizeof(byte) + litLength;
            // Round to reduce Array.Resize calls.
            var roundedSize = (exactSize + 0xff) & -(0xff + 1);

            Array.Resize(ref buffer, roundedSize);

            BinaryPrimitives.WriteUInt16LittleEndian(buffer.AsSpan(index), copyLength);

            index += sizeof(ushort);

            buffer[index] = litLength;

            index += sizeof(byte);

            data.AsSpan(dataIndex - litLength, litLength).CopyTo(buffer.AsSpan(index));

            index += litLength;
        }

        return buffer;
    }

    /// <summary>
    /// Replays the records until data is full. referenceData must be the same contents used in
    /// Compress, or the copied runs come out wrong.
    /// </summary>
    private static void Decompress(byte[] compressedData, byte[] data, ReadOnlySpan<byte> referenceData)
    {
        var sx = 0;
        var dx = 0;

        while (dx < data.Length)
        {
            var copyLength = BinaryPrimitives.ReadUInt16LittleEndian(compressedData.AsSpan(sx));

            sx += sizeof(ushort);

            referenceData.Slice(dx, copyLength).CopyTo(data.AsSpan(dx));

            dx += copyLength;

            var litLength = compressedData[sx];

            sx += sizeof(byte);

            compressedData.AsSpan(sx, litLength).CopyTo(data.AsSpan(dx));

            sx += litLength;
            dx += litLength;
        }
    }

    /// <summary>
    /// Also resets the reference to default, so the next Compress with any real reference
    /// re-encodes the terrain.
    /// </summary>
    [MemberNotNull(nameof(_terrainImage))]
    private void DecompressTerrainImage()
    {
        _terrainImage = new byte[_terrainImageReference.Length];
        Decompress(_compressedTerrainImage!, _terrainImage, _terrainImageReference.AsSpan());
        _compressedTerrainImage = null;
        _terrainImageReference = default;
    }

    [MemberNotNull(nameof(_effectMap))]
    private void DecompressEffectMap()
    {
        _effectMap = new AscribedEffect[_effectMapReference.Length];

        Decompress(_compressedEffectMap!, Unsafe.As<AscribedEffect[], byte[]>(ref _effectMap),
            Unsafe.As<ImmutableArray<AscribedEffect>, ImmutableArray<byte>>(ref _effectMapReference).AsSpan());

        _compressedEffectMap = null;
        _effectMapReference = default;
    }

    /// <summary>
    /// A golem counts as forward when it is blocking, digging, building, bashing, mining or
    /// shrugging. GetSelectedGolems prefers such golems unless idle is requested.
    /// </summary>
    private static bool GetForward(in Golem golem) =>
        golem.Blocking || ((golem.Activities &
            (GolemActivities.Digging |
                GolemActivities.Building |
                GolemActivities.Bashing |
                GolemActivities.Mining |
                GolemActivities.Shrugging)) != 0);

    private static bool IsForward(in Golem golem) =>
        golem.Blocking || ((golem.Activities &
            (GolemActivities.Digging |
                GolemActivities.Building |
                GolemActivities.Bashing |
                GolemActivities.Mining |
                GolemActivities.Shrugging)) != 0);

    /// <summary>
    /// Climb and float need the ability not yet granted and a golem that is not blocking, dying,
    /// drowning, burning or exiting. Airborne and busy golems qualify.
    /// </summary>
    private static bool GolemIsAssignableClimb(in Golem golem) =>
        (golem.Abilities & GolemAbilities.CanClimb) == 0 &&
            !golem.Blocking && ((golem.Activities &
                (GolemActivities.Splatting |
                    GolemActivities.Exploding |
                    GolemActivities.Drowning |
                    GolemActivities.Exiting |
                    GolemActivities.Burning |
                    GolemActivities.Writhing)) == 0);

    private static bool GolemIsAssignableFloat(in Golem golem) =>
        (golem.Abilities & GolemAbilities.CanFloat) == 0 &&
            !golem.Blocking && ((golem.Activities &
                (GolemActivities.Splatting |
                    GolemActivities.Exploding |
                    GolemActivities.Drowning |
                    GolemActivities.Exiting |
                    GolemActivities.Burning |
                    GolemActivities.Writhing)) == 0);

    /// <summary>
    /// Bombing needs no countdown already running. A blocker qualifies, since this test ignores
    /// Blocking.
    /// </summary>
    private static bool GolemIsAssignableBomb(in Golem golem) =>
        golem.BombingStepsRemaining == 0 && ((golem.Activities &
            (GolemActivities.Splatting |
                GolemActivities.Exploding |
                GolemActivities.Drowning |
                GolemActivities.Exiting |
                GolemActivities.Burning |
                GolemActivities.Writhing)) == 0);

    /// <summary>
    /// Blocking needs a golem on the ground that is not in a terminal state. Diggers, builders,
    /// bashers, miners and shruggers can still be turned into blockers.
    /// </summary>
    private static bool GolemIsAssignableBlock(in Golem golem) =>
        !golem.Blocking && ((golem.Activities &
            (GolemActivities.Splatting |
                GolemActivities.Exploding |
                GolemActivities.Falling |
                GolemActivities.Jumping |
                GolemActivities.Climbing |
                GolemActivities.Vaulting |
                GolemActivities.Floating |
                GolemActivities.Drowning |
                GolemActivities.Exiting |
                GolemActivities.Burning |
                GolemActivities.Writhing)) == 0);

    /// <summary>
    /// Same as the block test plus no building in progress, so a builder cannot be given more
    /// bricks mid-build.
    /// </summary>
    private static bool GolemIsAssignableBuild(in Golem golem) =>
        !golem.Blocking && ((golem.Activities &
            (GolemActivities.Splatting |
                GolemActivities.Exploding |
                GolemActivities.Falling |
                GolemActivities.Jumping |
                GolemActivities.Climbing |
                GolemActivities.Vaulting |
                GolemActivities.Building |
                GolemActivities.Floating |
                GolemActivities.Drowning |
                GolemActivities.Exiting |
                GolemActivities.Burning |
                GolemActivities.Writhing)) == 0);

    private static bool GolemIsAssignableBash(in Golem golem) =>
        !golem.Blocking && ((golem.Activities &
            (GolemActivities.Splatting |
                GolemActivities.Exploding |
                GolemActivities.Falling |
                GolemActivities.Jumping |
                GolemActivities.Climbing |
                GolemActivities.Vaulting |
                GolemActivities.Bashing |
                GolemActivities.Floating |
                GolemActivities.Drowning |
                GolemActivities.Exiting |
                GolemActivities.Burning |
                GolemActivities.Writhing)) == 0);

    /// <summary>
    /// Refuses when a one-way cell ahead points against the golem's direction, or when the cell
    /// ahead is indestructible, which also raises the Brick sound. A golem with direction 0 fails
    /// both one-way tests.
    /// </summary>
    private static bool GolemCheckForwardEffectAssignable(in Golem golem, ref Sound sound)
    {
        switch (golem.ForwardEffect.Effect)
        {
            case Effect.OneWayLeft:
                if (golem.Direction != -1)
                {
                    return false;
                }
                break;
            case Effect.OneWayRight:
                if (golem.Direction != 1)
                {
                    return false;
                }
                break;
            case Effect.Indestructible:
                sound = Sound.Brick;
                return false;
        }

        return true;
    }

    /// <summary>
    /// Same as the block test plus no mining already in progress.
    /// </summary>
    private static bool GolemIsAssignableMine(in Golem golem) =>
        !golem.Blocking && ((golem.Activities &
            (GolemActivities.Splatting |
                GolemActivities.Exploding |
                GolemActivities.Falling |
                GolemActivities.Jumping |
                GolemActivities.Climbing |
                GolemActivities.Vaulting |
                GolemActivities.Floating |
                GolemActivities.Mining |
                GolemActivities.Drowning |
                GolemActivities.Exiting |
                GolemActivities.Burning |
                GolemActivities.Writhing)) == 0);

    /// <summary>
    /// Adds an indestructible-floor check to the forward test. That case refuses silently, without
    /// the Brick sound.
    /// </summary>
    private static bool GolemIsAssignableMineEffect(in Golem golem, ref Sound sound)
    {
        if (golem.BelowEffect.Effect == Effect.Indestructible)
        {
            return false;
        }

        switch (golem.ForwardEffect.Effect)
        {
            case Effect.OneWayLeft:
                if (golem.Direction != -1)
                {
                    return false;
                }
                break;
            case Effect.OneWayRight:
                if (golem.Direction != 1)
                {
                    return false;
                }
                break;
            case Effect.Indestructible:
                sound = Sound.Brick;
                return false;
        }

        return true;
    }

    /// <summary>
    /// Same as the block test plus no digging already in progress.
    /// </summary>
    private static bool GolemIsAssignableDig(in Golem golem) =>
        !golem.Blocking && ((golem.Activities &
            (GolemActivities.Splatting |
                GolemActivities.Exploding |
                GolemActivities.Falling |
                GolemActivities.Jumping |
                GolemActivities.Digging |
                GolemActivities.Climbing |
                GolemActivities.Vaulting |
                GolemActivities.Floating |
                GolemActivities.Drowning |
                GolemActivities.Exiting |
                GolemActivities.Burning |
                GolemActivities.Writhing)) == 0);
}
