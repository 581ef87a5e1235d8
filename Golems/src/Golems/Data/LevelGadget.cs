using System.Buffers.Binary;

namespace Golems.Data;

/// <summary>
/// A gadget placed in a level: four big-endian words, X, Y, id and blit mode. X 0 is an unused
/// slot, which is why the editor steps gadgets over X 0.
/// </summary>
internal readonly struct LevelGadget
{
    public const int MinX = short.MinValue;
    public const int MaxX = short.MaxValue;
    public const int MinY = short.MinValue;
    public const int MaxY = short.MaxValue;

    /// <summary>
    /// A ground holds 16 gadgets.
    /// </summary>
    private const int _maxId = 15;

    public static readonly LevelGadget UnusedInstance = default;

    public readonly short X;
    public readonly short Y;
    public readonly ushort Id;
    public readonly BlitMode BlitMode;

    public LevelGadget(short x, short y, ushort id, BlitMode blitMode)
    {
        X = x;
        Y = y;
        Id = id;
        BlitMode = blitMode;
    }

    public bool Unused => X == 0;

    /// <summary>
    /// A used gadget whose id names no gadget of a ground.
    /// </summary>
    public bool Invalid => !Unused && Id > _maxId;

    public static LevelGadget ReadFrom(ReadOnlySpan<byte> source)
    {
        return new(
            BinaryPrimitives.ReadInt16BigEndian(source),
            BinaryPrimitives.ReadInt16BigEndian(source.Slice(2)),
            BinaryPrimitives.ReadUInt16BigEndian(source.Slice(4)),
            (BlitMode)BinaryPrimitives.ReadUInt16BigEndian(source.Slice(6)));
    }

    public void WriteTo(Span<byte> destination)
    {
        BinaryPrimitives.WriteInt16BigEndian(destination, X);
        BinaryPrimitives.WriteInt16BigEndian(destination.Slice(2), Y);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(4), Id);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(6), (ushort)BlitMode);
    }
}
