using System.Buffers.Binary;

namespace Golems.Data;

/// <summary>
/// One 8-byte terrain piece record of a ground file, little-endian:
/// 0 ImageOffset (2), 2 MaskOffset (2), 4 Width (1), 5 Height (1), 6 unused (2). Both offsets are
/// absolute positions in the piece section of the VGA ground file.
/// </summary>
internal readonly struct PieceInfo
{
	public readonly ushort ImageOffset;
	public readonly ushort MaskOffset;
	public readonly byte Width;
	public readonly byte Height;

	public PieceInfo(ushort imageOffset, ushort maskOffset, byte width, byte height)
	{
		ImageOffset = imageOffset;
		MaskOffset = maskOffset;
		Width = width;
		Height = height;
	}

	public static PieceInfo ReadFrom(ReadOnlySpan<byte> source)
	{
		return new(
			BinaryPrimitives.ReadUInt16LittleEndian(source),
			BinaryPrimitives.ReadUInt16LittleEndian(source[2..]),
			source[4],
			source[5]);
	}
}
