/*
 * Holds the decoded animation frames for sixteen actions plus one exploding image, and builds them
 * from one segment of exactly 0x5270 bytes. ReadFrom moves a single offset through the data,
 * decoding each action's frames in a fixed order and advancing by frame count times frame size.
 * The constants give each action's frame size, frames per run and how far apart the two
 * directional runs sit. The constructor asserts in debug builds that no action frame is empty,
 * then stores the arrays.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace Golems.Data;

internal sealed class VgaMain0
{
    /// <summary>
    /// Walking frames come in runs of 9: 8 walking frames, then the single jumping frame at index
    /// 8. The second run therefore starts at 9, and 2 × 9 = 18 frames are decoded.
    /// </summary>
    public const int WalkingJumpingFrameWidth = 16;
    public const int WalkingJumpingFrameHeight = 10;
    public const int WalkingFrameCount = 8;
    public const int WalkingDirectionFrameOffset = WalkingFrameCount + 1;
    public const int JumpingFrameIndex = WalkingFrameCount;
    /// <summary>
    /// This is the same 9 as WalkingDirectionFrameOffset because jumping shares the walking runs,
    /// so the second jumping frame is at 9 + 8 = 17.
    /// </summary>
    public const int JumpingDirectionFrameOffset = 8 + 1;

    public const int DiggingFrameWidth = 16;
    public const int DiggingFrameHeight = 14;
    public const int DiggingFrameCount = 8 * 2;
    /// <summary>
    /// An offset of 0 means one run serves both directions; here that run is all 16 decoded frames.
    /// </summary>
    public const int DiggingDirectionFrameOffset = 0;

    public const int ClimbingFrameWidth = 16;
    public const int ClimbingFrameHeight = 12;
    public const int ClimbingFrameCount = 8;
    /// <summary>
    /// For every action except walking, the number of frames decoded in ReadFrom equals FrameCount
    /// plus DirectionFrameOffset; climbing gives 8 + 8 = 16.
    /// </summary>
    public const int ClimbingDirectionFrameOffset = 8;

    public const int DrowningFrameWidth = 16;
    public const int DrowningFrameHeight = 10;
    public const int DrowningFrameCount = 8 * 2;
    public const int DrowningDirectionFrameOffset = 0;

    public const int VaultingFrameWidth = 16;
    public const int VaultingFrameHeight = 12;
    public const int VaultingFrameCount = 8;
    public const int VaultDirectionFrameOffset = 8;

    public const int BuildingFrameWidth = 16;
    public const int BuildingFrameHeight = 13;
    public const int BuildingFrameCount = 8 * 2;
    /// <summary>
    /// Building decodes 16 + 16 = 32 frames.
    /// </summary>
    public const int BuildingDirectionFrameOffset = 8 * 2;

    public const int BashingFrameWidth = 16;
    public const int BashingFrameHeight = 10;
    public const int BashingFrameCount = 4 * 8;
    /// <summary>
    /// Bashing has 4 × 8 = 32 frames per run, so 64 are decoded.
    /// </summary>
    public const int BashingDirectionFrameOffset = 4 * 8;

    public const int MiningFrameWidth = 16;
    public const int MiningFrameHeight = 13;
    public const int MiningFrameCount = 3 * 8;
    public const int MiningDirectionFrameOffset = 3 * 8;

    public const int FallingFrameWidth = 16;
    public const int FallingFrameHeight = 10;
    public const int FallingFrameCount = 4;
    /// <summary>
    /// Falling has 4 + 4 = 8 frames in all.
    /// </summary>
    public const int FallingDirectionFrameOffset = 4;

    public const int FloatingFrameWidth = 16;
    public const int FloatingFrameHeight = 16;
    public const int FloatingFrameCount = 8;
    public const int FloatingDirectionFrameOffset = 8;

    public const int SplattingFrameWidth = 16;
    public const int SplattingFrameHeight = 10;
    public const int SplattingFrameCount = 16;
    public const int SplattingDirectionFrameOffset = 0;

    public const int ExitingFrameWidth = 16;
    public const int ExitingFrameHeight = 13;
    public const int ExitingFrameCount = 8;
    public const int ExitingDirectionFrameOffset = 0;

    public const int BurningFrameWidth = 16;
    public const int BurningFrameHeight = 14;
    /// <summary>
    /// Burning has 7 × 2 = 14 frames as a single run, since the offset is 0.
    /// </summary>
    public const int BurningFrameCount = 7 * 2;
    public const int BurningDirectionFrameOffset = 0;

    public const int BlockingFrameWidth = 16;
    public const int BlockingFrameHeight = 10;
    public const int BlockingFrameCount = 4 * 4;
    public const int BlockingDirectionFrameOffset = 0;

    public const int ShruggingFrameWidth = 16;
    public const int ShruggingFrameHeight = 10;
    public const int ShruggingFrameCount = 8;
    public const int ShruggingDirectionFrameOffset = 8;

    public const int WrithingFrameWidth = 16;
    public const int WrithingFrameHeight = 10;
    public const int WrithingFrameCount = 4 * 4;
    public const int WrithingDirectionFrameOffset = 0;

    /// <summary>
    /// The exploding image is one 32 × 32 picture with no frame count or direction offset.
    /// </summary>
    public const int ExplodingFrameWidth = 32;
    public const int ExplodingFrameHeight = 32;

    /// <summary>
    /// Each outer array holds one byte array per frame, in the order ReadFrom decodes them.
    /// </summary>
    public readonly ImmutableArray<ImmutableArray<byte>> WalkingJumpingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> DiggingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> ClimbingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> DrowningFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> VaultingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> BuildingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> BashingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> MiningFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> FallingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> FloatingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> SplattingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> ExitingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> BurningFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> BlockingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> ShruggingFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> WrithingFrames;
    /// <summary>
    /// This is a single image, not a list.
    /// </summary>
    public readonly ImmutableArray<byte> ExplodingFrame;

    /// <summary>
    /// The checks below are Debug.Assert calls, so release builds store the arrays without them;
    /// explodingFrame gets no such check.
    /// </summary>
    public VgaMain0(
        ImmutableArray<ImmutableArray<byte>> walkingJumpingFrames,
        ImmutableArray<ImmutableArray<byte>> diggingFrames,
        ImmutableArray<ImmutableArray<byte>> climbingFrames,
        ImmutableArray<ImmutableArray<byte>> drowningFrames,
        ImmutableArray<ImmutableArray<byte>> vaultingFrames,
        ImmutableArray<ImmutableArray<byte>> buildingFrames,
        ImmutableArray<ImmutableArray<byte>> bashingFrames,
        ImmutableArray<ImmutableArray<byte>> miningFrames,
        ImmutableArray<ImmutableArray<byte>> fallingFrames,
        ImmutableArray<ImmutableArray<byte>> floatingFrames,
        ImmutableArray<ImmutableArray<byte>> splattingFrames,
        ImmutableArray<ImmutableArray<byte>> exitingFrames,
        ImmutableArray<ImmutableArray<byte>> burningFrames,
        ImmutableArray<ImmutableArray<byte>> blockingFrames,
        ImmutableArray<ImmutableArray<byte>> shruggingFrames,
        ImmutableArray<ImmutableArray<byte>> writhingFrames,
        ImmutableArray<byte> explodingFrame)
    {
        // Every frame must be non-default and non-empty, and the assert message names the
        // parameter that failed.
        foreach (ImmutableArray<byte> frame in walkingJumpingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(walkingJumpingFrames)); }
        foreach (ImmutableArray<byte> frame in diggingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(diggingFrames)); }
        foreach (ImmutableArray<byte> frame in climbingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(climbingFrames)); }
        foreach (ImmutableArray<byte> frame in drowningFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(drowningFrames)); }
        foreach (ImmutableArray<byte> frame in vaultingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(vaultingFrames)); }
        foreach (ImmutableArray<byte> frame in buildingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(buildingFrames)); }
        foreach (ImmutableArray<byte> frame in bashingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(bashingFrames)); }
        foreach (ImmutableArray<byte> frame in miningFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(miningFrames)); }
        foreach (ImmutableArray<byte> frame in fallingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(fallingFrames)); }
        foreach (ImmutableArray<byte> frame in floatingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(floatingFrames)); }
        foreach (ImmutableArray<byte> frame in splattingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(splattingFrames)); }
        foreach (ImmutableArray<byte> frame in exitingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(exitingFrames)); }
        foreach (ImmutableArray<byte> frame in burningFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(burningFrames)); }
        foreach (ImmutableArray<byte> frame in blockingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(blockingFrames)); }
        foreach (ImmutableArray<byte> frame in shruggingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(shruggingFrames)); }
        foreach (ImmutableArray<byte> frame in writhingFrames) { Debug.Assert(!frame.IsDefaultOrEmpty, nameof(writhingFrames)); }

        this.WalkingJumpingFrames = walkingJumpingFrames;
        this.DiggingFrames = diggingFrames;
        this.ClimbingFrames = climbingFrames;
        this.DrowningFrames = drowningFrames;
        this.VaultingFrames = vaultingFrames;
        this.BuildingFrames = buildingFrames;
        this.BashingFrames = bashingFrames;
        this.MiningFrames = miningFrames;
        this.FallingFrames = fallingFrames;
        this.FloatingFrames = floatingFrames;
        this.SplattingFrames = splattingFrames;
        this.ExitingFrames = exitingFrames;
        this.BurningFrames = burningFrames;
        this.BlockingFrames = blockingFrames;
        this.ShruggingFrames = shruggingFrames;
        this.WrithingFrames = writhingFrames;
        this.ExplodingFrame = explodingFrame;
    }

    /// <summary>
    /// The data must be exactly 0x5270 bytes, the sum of every block below, so a short or long
    /// segment throws InvalidDataException before decoding starts. Each frame takes width × height
    /// × n ÷ 8 bytes, where n is the fifth argument: a walking frame is 16 × 10 × 2 ÷ 8 = 40 = 0x28
    /// bytes.
    /// </summary>
    internal static VgaMain0 ReadFrom(byte[] data)
    {
        if (data.Length != 0x5270)
            throw new InvalidDataException();

        // The offset is a ushort; the largest value it reaches, 0x5270, fits.
        ushort offset = 0;

        byte[][] walkingJumpingFrames = Vga.DecodeImages(data, offset, WalkingJumpingFrameWidth, WalkingJumpingFrameHeight, 2, 18);
        // The trailing hex comments give the running offset after each block: 18 × 40 = 720 =
        // 0x2D0.
        offset += 18 * 0x28; // 0x2D0

        byte[][] diggingFrames = Vga.DecodeImages(data, offset, DiggingFrameWidth, DiggingFrameHeight, 3, 16);
        // A digging frame is 16 × 14 × 3 ÷ 8 = 84 = 0x54 bytes, and 0x2D0 + 16 × 0x54 = 0x810.
        offset += 16 * 0x54; // 0x810

        byte[][] climbingFrames = Vga.DecodeImages(data, offset, ClimbingFrameWidth, ClimbingFrameHeight, 2, 16);
        offset += 16 * 0x30; // 0xB10

        byte[][] drowningFrames = Vga.DecodeImages(data, offset, DrowningFrameWidth, DrowningFrameHeight, 2, 16);
        offset += 16 * 0x28; // 0xD90

        byte[][] vaultingFrames = Vga.DecodeImages(data, offset, VaultingFrameWidth, VaultingFrameHeight, 2, 16);
        offset += 16 * 0x30; // 0x1090

        byte[][] buildingFrames = Vga.DecodeImages(data, offset, BuildingFrameWidth, BuildingFrameHeight, 3, 32);
        // A building frame is 16 × 13 × 3 ÷ 8 = 78 = 0x4E bytes, and 32 of them make 0x9C0.
        offset += 32 * 0x4E; // 0x1A50

        byte[][] bashingFrames = Vga.DecodeImages(data, offset, BashingFrameWidth, BashingFrameHeight, 3, 64);
        offset += 64 * 0x3C; // 0x2950

        byte[][] miningFrames = Vga.DecodeImages(data, offset, MiningFrameWidth, MiningFrameHeight, 3, 48);
        offset += 48 * 0x4E; // 0x37F0

        byte[][] fallingFrames = Vga.DecodeImages(data, offset, FallingFrameWidth, FallingFrameHeight, 2, 8);
        offset += 8 * 0x28; // 0x3930

        byte[][] floatingFrames = Vga.DecodeImages(data, offset, FloatingFrameWidth, FloatingFrameHeight, 3, 16);
        offset += 16 * 0x60; // 0x3F30

        byte[][] splattingFrames = Vga.DecodeImages(data, offset, SplattingFrameWidth, SplattingFrameHeight, 2, 16);
        offset += 16 * 0x28; // 0x41B0

        byte[][] exitingFrames = Vga.DecodeImages(data, offset, ExitingFrameWidth, ExitingFrameHeight, 2, 8);
        offset += 8 * 0x34; // 0x4350

        // Burning alone passes 4 as the fifth argument, giving 16 × 14 × 4 ÷ 8 = 112 = 0x70 bytes
        // a frame.
        byte[][] burningFrames = Vga.DecodeImages(data, offset, BurningFrameWidth, BurningFrameHeight, 4, 14);
        offset += 14 * 0x70; // 0x4970

        byte[][] blockingFrames = Vga.DecodeImages(data, offset, BlockingFrameWidth, BlockingFrameHeight, 2, 16);
        offset += 16 * 0x28; // 0x4BF0

        byte[][] shruggingFrames = Vga.DecodeImages(data, offset, ShruggingFrameWidth, ShruggingFrameHeight, 2, 16);
        offset += 16 * 0x28; // 0x4E70

        byte[][] writhingFrames = Vga.DecodeImages(data, offset, WrithingFrameWidth, WrithingFrameHeight, 2, 16);
        offset += 16 * 0x28; // 0x50F0

        // DecodeImage returns one image of 32 × 32 × 3 ÷ 8 = 384 = 3 × 0x80 bytes.
        byte[] explodingFrame = Vga.DecodeImage(data, offset, ExplodingFrameWidth, ExplodingFrameHeight, 3);
        // The final offset equals the length required at the top, so the blocks cover the segment
        // with no gap or overlap. Changing any count or size means changing that check as well.
        offset += 3 * 0x80; // 0x5270

        // The arguments are positional and all but the last share one type, so two swapped actions
        // would still compile; their order must match the constructor's parameters.
        return new VgaMain0(
            walkingJumpingFrames.UnsafeAsImmutable(),
            diggingFrames.UnsafeAsImmutable(),
            climbingFrames.UnsafeAsImmutable(),
            drowningFrames.UnsafeAsImmutable(),
            vaultingFrames.UnsafeAsImmutable(),
            buildingFrames.UnsafeAsImmutable(),
            bashingFrames.UnsafeAsImmutable(),
            miningFrames.UnsafeAsImmutable(),
            fallingFrames.UnsafeAsImmutable(),
            floatingFrames.UnsafeAsImmutable(),
            splattingFrames.UnsafeAsImmutable(),
            exitingFrames.UnsafeAsImmutable(),
            burningFrames.UnsafeAsImmutable(),
            blockingFrames.UnsafeAsImmutable(),
            shruggingFrames.UnsafeAsImmutable(),
            writhingFrames.UnsafeAsImmutable(),
            explodingFrame.UnsafeAsImmutable());
    }
}
