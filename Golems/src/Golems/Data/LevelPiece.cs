using System.Buffers.Binary;

namespace Golems.Data;

/// <summary>
/// A terrain piece placed in a level: two big-endian words. The first holds the blit mode in bits
/// 13-15 and X in bits 0-12; the second holds Y + 4 from bit 7 up and the piece id in bits 0-5.
/// </summary>
internal readonly struct LevelPiece
{
    public const int MinX = 0;
    public const int MaxX = 0x1FFF;
    public const int MinY = -4;
    public const int MaxY = 0x1FF - 4;

    /// <summary>
    /// All bits set. All zero cannot mark an unused slot: it is piece 0 at (0, -4).
    /// </summary>
    public static readonly LevelPiece UnusedInstance = new(0xFFFF, 0xFFFF);

    public readonly ushort BlitModeAndX;
    public readonly ushort YPlus4AndId;

    public LevelPiece(ushort blitModeAndX, ushort yPlus4AndId)
    {
        BlitModeAndX = blitModeAndX;
        YPlus4AndId = yPlus4AndId;
    }

    public bool Unused => BlitModeAndX == 0xFFFF && YPlus4AndId == 0xFFFF;

    public BlitMode BlitMode => (BlitMode)(BlitModeAndX & 0xE000);

    public int X => BlitModeAndX & 0x1FFF;

    public int Y => (YPlus4AndId >> 7) - 4;

    public int Id => YPlus4AndId & 0x3F;

    public static LevelPiece ReadFrom(ReadOnlySpan<byte> source)
    {
        return new(BinaryPrimitives.ReadUInt16BigEndian(source), BinaryPrimitives.ReadUInt16BigEndian(source.Slice(2)));
    }

    public void WriteTo(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt16BigEndian(destination, BlitModeAndX);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(2), YPlus4AndId);
    }
}
