/*
 * Holds the masks for bashing, mining, exploding and the countdown digits, all decoded from one
 * segment that must be exactly 0x184 bytes. ReadFrom moves a single offset through the masks in
 * fixed order, advancing width ÷ 8 bytes per row. The constructor checks in debug builds that no
 * bash, mine or digit mask is empty.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace Golems.Data;

internal sealed class VgaMain1
{
    public const int BashMaskWidth = 16;
    public const int BashMaskHeight = 10;
    public const int BashMaskCount = 4;
    /// <summary>
    /// Bash masks come as 4 per run with the second run 4 further on, so 8 are decoded; mine masks
    /// likewise total 2 + 2 = 4.
    /// </summary>
    public const int BashMaskDirectionOffset = 4;

    public const int MineMaskWidth = 16;
    public const int MineMaskHeight = 13;
    public const int MineMaskCount = 2;
    public const int MineMaskDirectionOffset = 2;

    public const int ExplodeMaskWidth = 16;
    public const int ExplodeMaskHeight = 22;

    public const int CountDownDigitMaskWidth = 8;
    public const int CountDownDigitMaskHeight = 8;

    /// <summary>
    /// MineMasks is declared before BashMasks while the constructor takes bash first; both have the
    /// same type, so swapped arguments would compile.
    /// </summary>
    public ImmutableArray<ImmutableArray<byte>> MineMasks;
    public ImmutableArray<ImmutableArray<byte>> BashMasks;
    public ImmutableArray<byte> ExplodeMask;
    public ImmutableArray<ImmutableArray<byte>> CountDownDigitMasks;

    public VgaMain1(
        ImmutableArray<ImmutableArray<byte>> bashMasks,
        ImmutableArray<ImmutableArray<byte>> mineMasks,
        ImmutableArray<byte> explodeMask,
        ImmutableArray<ImmutableArray<byte>> countDownDigitMasks)
    {
        foreach (ImmutableArray<byte> mask in bashMasks) { Debug.Assert(!mask.IsDefaultOrEmpty, nameof(bashMasks)); }
        foreach (ImmutableArray<byte> mask in mineMasks) { Debug.Assert(!mask.IsDefaultOrEmpty, nameof(mineMasks)); }
        foreach (ImmutableArray<byte> mask in countDownDigitMasks) { Debug.Assert(!mask.IsDefaultOrEmpty, nameof(countDownDigitMasks)); }

        this.BashMasks = bashMasks;
        this.MineMasks = mineMasks;
        this.ExplodeMask = explodeMask;
        this.CountDownDigitMasks = countDownDigitMasks;
    }

    public static VgaMain1 ReadFrom(byte[] data)
    {
        // 0x184 = 388 bytes = 160 bash + 104 mine + 44 explode + 80 digit bytes.
        if (data.Length != 0x184)
            throw new InvalidDataException();

        ushort offset = 0;

        byte[][] bashMasks = Vga.DecodeMasks(data, offset, VgaMain1.BashMaskWidth, VgaMain1.BashMaskHeight, 8);
        // 8 masks × 10 rows × 2 bytes gives 160 bytes.
        offset += 8 * VgaMain1.BashMaskHeight * 2;

        byte[][] mineMasks = Vga.DecodeMasks(data, offset, VgaMain1.MineMaskWidth, VgaMain1.MineMaskHeight, 4);
        // 4 × 13 × 2 gives 104 bytes; the explode mask then adds 22 × 2 = 44.
        offset += 4 * VgaMain1.MineMaskHeight * 2;

        byte[] explodeMask = Vga.DecodeMask(data, offset, VgaMain1.ExplodeMaskWidth, VgaMain1.ExplodeMaskHeight);
        offset += VgaMain1.ExplodeMaskHeight * 2;

        // 10 digit masks of 8 by 8 pixels at 1 byte per row take 80 bytes in all.
        byte[][] countDownDigitMasks = Vga.DecodeMasks(data, offset, VgaMain1.CountDownDigitMaskWidth, VgaMain1.CountDownDigitMaskHeight, 10);
        // The offset ends at 388, the length required above.
        offset += 10 * 8;

        return new VgaMain1(
            bashMasks.UnsafeAsImmutable(),
            mineMasks.UnsafeAsImmutable(),
            explodeMask.UnsafeAsImmutable(),
            countDownDigitMasks.UnsafeAsImmutable());
    }
}
