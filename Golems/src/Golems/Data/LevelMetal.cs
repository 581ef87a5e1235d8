using System.Buffers.Binary;

namespace Golems.Data;

/// <summary>
/// A metal (indestructible) area in a level, in 4-pixel units: a big-endian word with X from bit 7
/// up and Y in bits 0-6, a byte with width - 1 in the high nibble and height - 1 in the low one,
/// and a byte the game does not read (the editor sets its bit 7 on every edit). All zero is an
/// unused slot.
/// </summary>
internal readonly struct LevelMetal
{
    public const int MinX = 0;
    public const int MaxX = 0x1FF;
    public const int MinY = 0;
    public const int MaxY = 0x7F;
    public const int MinWidth = 1;
    public const int MaxWidth = 16;
    public const int MinHeight = 1;
    public const int MaxHeight = 16;

    public static readonly LevelMetal UnusedInstance = default;

    public readonly ushort XAndY;
    public readonly byte WidthMinus1AndHeightMinus1;
    public readonly byte Unknown;

    public LevelMetal(ushort xAndY, byte widthMinus1AndHeightMinus1, byte unknown)
    {
        XAndY = xAndY;
        WidthMinus1AndHeightMinus1 = widthMinus1AndHeightMinus1;
        Unknown = unknown;
    }

    public bool Unused => XAndY == 0 && WidthMinus1AndHeightMinus1 == 0 && Unknown == 0;

    public int X => XAndY >> 7;

    public int Y => XAndY & 0x7F;

    public int Width => (WidthMinus1AndHeightMinus1 >> 4) + 1;

    public int Height => (WidthMinus1AndHeightMinus1 & 0x0F) + 1;

    public static LevelMetal ReadFrom(ReadOnlySpan<byte> source)
    {
        return new(BinaryPrimitives.ReadUInt16BigEndian(source), source[2], source[3]);
    }

    public void WriteTo(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt16BigEndian(destination, XAndY);
        destination[2] = WidthMinus1AndHeightMinus1;
        destination[3] = Unknown;
    }
}
