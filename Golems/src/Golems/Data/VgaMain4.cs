/*
 * Decodes a block of title animation and menu graphics. It holds seven sets of eight 32x12 blink
 * frames, two sets of sixteen 48x16 reel frames, a 16x16 tape image, four or five 72x27 difficulty
 * images and 94 16x16 menu glyphs. ReadFrom picks the difficulty image count from the block
 * length, the only variable part of the layout. It then decodes each section in order behind a
 * running offset and passes the immutable results to the constructor. Every section uses 4 bits
 * per pixel except the 3-bit menu glyphs.
 */
using System.Collections.Immutable;
using System.IO;

namespace Golems.Data;

/// <summary>
/// Animations and title menu graphical data
/// </summary>
internal sealed class VgaMain4
{
    public const int BlinkFrameWidth = 32;
    public const int BlinkFrameHeight = 12;
    public const int BlinkFrameCount = 8;
    public const int ReelFrameWidth = 48;
    public const int ReelFrameHeight = 16;
    public const int ReelFrameCount = 16;
    public const int TapeImageWidth = 16;
    public const int TapeImageHeight = 16;
    public const int DifficultyImageWidth = 72;
    public const int DifficultyImageHeight = 27;
    public const int MenuCharImageWidth = 16;
    public const int MenuCharImageHeight = 16;
    public const int MenuCharImageCount = 94;

    /// <summary>
    /// The seven blink sets of BlinkFrameCount frames each lie one after another in the block, from
    /// Blink0 to Blink6.
    /// </summary>
    public readonly ImmutableArray<ImmutableArray<byte>> Blink0Frames;
    public readonly ImmutableArray<ImmutableArray<byte>> Blink1Frames;
    public readonly ImmutableArray<ImmutableArray<byte>> Blink2Frames;
    public readonly ImmutableArray<ImmutableArray<byte>> Blink3Frames;
    public readonly ImmutableArray<ImmutableArray<byte>> Blink4Frames;
    public readonly ImmutableArray<ImmutableArray<byte>> Blink5Frames;
    public readonly ImmutableArray<ImmutableArray<byte>> Blink6Frames;
    public readonly ImmutableArray<ImmutableArray<byte>> LeftReelFrames;
    public readonly ImmutableArray<ImmutableArray<byte>> RightReelFrames;
    public readonly ImmutableArray<byte> TapeImage;
    public readonly ImmutableArray<ImmutableArray<byte>> DifficultyImages;
    public readonly ImmutableArray<ImmutableArray<byte>> MenuCharImages;

    public VgaMain4(
        ImmutableArray<ImmutableArray<byte>> blink0Frames,
        ImmutableArray<ImmutableArray<byte>> blink1Frames,
        ImmutableArray<ImmutableArray<byte>> blink2Frames,
        ImmutableArray<ImmutableArray<byte>> blink3Frames,
        ImmutableArray<ImmutableArray<byte>> blink4Frames,
        ImmutableArray<ImmutableArray<byte>> blink5Frames,
        ImmutableArray<ImmutableArray<byte>> blink6Frames,
        ImmutableArray<ImmutableArray<byte>> leftReelFrames,
        ImmutableArray<ImmutableArray<byte>> rightReelFrames,
        ImmutableArray<byte> tapeImage,
        ImmutableArray<ImmutableArray<byte>> difficultyImages,
        ImmutableArray<ImmutableArray<byte>> menuCharImages)
    {
        Blink0Frames = blink0Frames;
        Blink1Frames = blink1Frames;
        Blink2Frames = blink2Frames;
        Blink3Frames = blink3Frames;
        Blink4Frames = blink4Frames;
        Blink5Frames = blink5Frames;
        Blink6Frames = blink6Frames;
        LeftReelFrames = leftReelFrames;
        RightReelFrames = rightReelFrames;
        TapeImage = tapeImage;
        DifficultyImages = difficultyImages;
        MenuCharImages = menuCharImages;
    }

    internal static VgaMain4 ReadFrom(byte[] data)
    {
        // The two accepted sizes differ by 972 bytes, exactly one 72 * 27 / 2 difficulty image, so
        // the length alone decides the count. Any other length throws before anything is decoded.
        int difficultyImageCount;
        switch (data.Length)
        {
        // 10752 blink + 12288 reel + 128 tape + 4 * 972 difficulty + 9024 glyph bytes = 36080.
        case 36080:
            difficultyImageCount = 4;
            break;
        case 37052:
            difficultyImageCount = 5;
            break;
        default:
            throw new InvalidDataException();
        }

        // The offset peaks at 37052, which is within ushort range.
        ushort offset = 0;
        var blink0Frames = Vga.DecodeImages(data, offset, BlinkFrameWidth, BlinkFrameHeight, 4, BlinkFrameCount);
        // Each blink set takes 32 * 12 / 2 * 8 = 1536 bytes, and the seven sets fill 10752.
        offset += (ushort)(BlinkFrameWidth * BlinkFrameHeight / 2 * BlinkFrameCount);
        var blink1Frames = Vga.DecodeImages(data, offset, BlinkFrameWidth, BlinkFrameHeight, 4, BlinkFrameCount);
        offset += (ushort)(BlinkFrameWidth * BlinkFrameHeight / 2 * BlinkFrameCount);
        var blink2Frames = Vga.DecodeImages(data, offset, BlinkFrameWidth, BlinkFrameHeight, 4, BlinkFrameCount);
        offset += (ushort)(BlinkFrameWidth * BlinkFrameHeight / 2 * BlinkFrameCount);
        var blink3Frames = Vga.DecodeImages(data, offset, BlinkFrameWidth, BlinkFrameHeight, 4, BlinkFrameCount);
        offset += (ushort)(BlinkFrameWidth * BlinkFrameHeight / 2 * BlinkFrameCount);
        var blink4Frames = Vga.DecodeImages(data, offset, BlinkFrameWidth, BlinkFrameHeight, 4, BlinkFrameCount);
        offset += (ushort)(BlinkFrameWidth * BlinkFrameHeight / 2 * BlinkFrameCount);
        var blink5Frames = Vga.DecodeImages(data, offset, BlinkFrameWidth, BlinkFrameHeight, 4, BlinkFrameCount);
        offset += (ushort)(BlinkFrameWidth * BlinkFrameHeight / 2 * BlinkFrameCount);
        var blink6Frames = Vga.DecodeImages(data, offset, BlinkFrameWidth, BlinkFrameHeight, 4, BlinkFrameCount);
        offset += (ushort)(BlinkFrameWidth * BlinkFrameHeight / 2 * BlinkFrameCount);
        var leftReelFrames = Vga.DecodeImages(data, offset, ReelFrameWidth, ReelFrameHeight, 4, ReelFrameCount);
        // Each reel set is 48 * 16 / 2 * 16 = 6144 bytes, and the two together bring the offset to
        // 23040.
        offset += (ushort)(ReelFrameWidth * ReelFrameHeight / 2 * ReelFrameCount);
        var rightReelFrames = Vga.DecodeImages(data, offset, ReelFrameWidth, ReelFrameHeight, 4, ReelFrameCount);
        offset += (ushort)(ReelFrameWidth * ReelFrameHeight / 2 * ReelFrameCount);
        var tapeImage = Vga.DecodeImage(data, offset, TapeImageWidth, TapeImageHeight, 4);
        // The tape adds 128 bytes, so the difficulty images always start at 23168 whichever block
        // size was given.
        offset += (ushort)(TapeImageWidth * TapeImageHeight / 2);
        var difficultyImages = Vga.DecodeImages(data, offset,
            DifficultyImageWidth, DifficultyImageHeight, 4, difficultyImageCount);
        // With four images this adds 3888 and with five it adds 4860, so the menu glyphs start at
        // 27056 or 28028.
        offset += (ushort)(DifficultyImageWidth * DifficultyImageHeight / 2 * difficultyImageCount);
        // Menu glyphs are 3 bits per pixel and, unlike the status glyphs in VgaMain2, get no bit
        // remapping after decoding.
        var menuCharImages = Vga.DecodeImages(data, offset,
            MenuCharImageWidth, MenuCharImageHeight, 3, MenuCharImageCount);
        // 94 glyphs of 16 * 16 * 3 / 8 = 96 bytes add 9024, which reaches the block length in both
        // cases.
        offset += (ushort)(MenuCharImageWidth * MenuCharImageHeight * 3 / 8 * MenuCharImageCount);

        return new(
            blink0Frames.UnsafeAsImmutable(),
            blink1Frames.UnsafeAsImmutable(),
            blink2Frames.UnsafeAsImmutable(),
            blink3Frames.UnsafeAsImmutable(),
            blink4Frames.UnsafeAsImmutable(),
            blink5Frames.UnsafeAsImmutable(),
            blink6Frames.UnsafeAsImmutable(),
            leftReelFrames.UnsafeAsImmutable(),
            rightReelFrames.UnsafeAsImmutable(),
            tapeImage.UnsafeAsImmutable(),
            difficultyImages.UnsafeAsImmutable(),
            menuCharImages.UnsafeAsImmutable());
    }
}
