/*
 * Holds one ground set's tables, gadget and piece records plus EGA and VGA color sets for the view
 * and the preview, and builds 16-entry VGA palettes from them. ReadFrom parses a fixed layout from
 * a stream in order: 16 gadget records of 28 bytes, 64 piece records of 8 bytes, three 8-byte EGA
 * color sets and three 24-byte VGA color sets, 1056 bytes in all. A static common color set,
 * chosen by the holiday flag, fills the first half of each palette and the ground's custom colors
 * fill the second half.
 */
using System.Collections.Immutable;

namespace Golems.Data;

internal sealed class Ground
{
	/// <summary>
	/// The standard and holiday EGA sets differ only in that entries 1 and 5 are swapped.
	/// </summary>
	public static readonly ImmutableArray<EgaColor> EgaStandardCommonColors = [
		new(0b000000),
		new(0b010001),
		new(0b000010),
		new(0b010111),
		new(0b010110),
		new(0b010100),
		new(0b000111),
		new(0b010110),
	];

	public static readonly ImmutableArray<EgaColor> EgaHolidayCommonColors = [
		new(0b000000),
		new(0b010100),
		new(0b000010),
		new(0b010111),
		new(0b010110),
		new(0b010001),
		new(0b000111),
		new(0b010110),
	];

	public static readonly ImmutableArray<VgaColor> VgaStandardCommonColors = [
		new(0, 0, 0),
		new(16, 16, 56),
		new(0, 44, 0),
		new(60, 52, 52),
		new(44, 44, 0),
		new(60, 8, 8),
		new(32, 32, 32),
		new(56, 32, 8),
	];

	public static readonly ImmutableArray<VgaColor> VgaHolidayCommonColors = [
		new(0, 0, 0),
		new(52, 8, 8),
		new(0, 44, 0),
		new(60, 52, 52),
		new(60, 60, 0),
		new(16, 16, 56),
		new(32, 32, 32),
		new(52, 28, 0),
	];

	/// <summary>
	/// Stored as given; the constructor checks no lengths, though ReadFrom always supplies 16
	/// gadgets, 64 pieces and 8 colors per set.
	/// </summary>
	public readonly ImmutableArray<GadgetInfo> GadgetInfos;
	public readonly ImmutableArray<PieceInfo> PieceInfos;
	public readonly ImmutableArray<EgaColor> EgaViewCustomColors;
	public readonly ImmutableArray<EgaColor> EgaPreviewCommonColors;
	public readonly ImmutableArray<EgaColor> EgaPreviewCustomColors;
	public readonly ImmutableArray<VgaColor> VgaViewCustomColors;
	public readonly ImmutableArray<VgaColor> VgaPreviewCommonColors;
	public readonly ImmutableArray<VgaColor> VgaPreviewCustomColors;

	public Ground(
		ImmutableArray<GadgetInfo> gadgetInfos,
		ImmutableArray<PieceInfo> pieceInfos,
		ImmutableArray<EgaColor> egaViewCustomColors,
		ImmutableArray<EgaColor> egaPreviewCommonColors,
		ImmutableArray<EgaColor> egaPreviewCustomColors,
		ImmutableArray<VgaColor> vgaViewCustomColors,
		ImmutableArray<VgaColor> vgaPreviewCommonColors,
		ImmutableArray<VgaColor> vgaPreviewCustomColors)
	{
		GadgetInfos = gadgetInfos;
		PieceInfos = pieceInfos;
		EgaViewCustomColors = egaViewCustomColors;
		EgaPreviewCommonColors = egaPreviewCommonColors;
		EgaPreviewCustomColors = egaPreviewCustomColors;
		VgaViewCustomColors = vgaViewCustomColors;
		VgaPreviewCommonColors = vgaPreviewCommonColors;
		VgaPreviewCustomColors = vgaPreviewCustomColors;
	}

	/// <summary>
	/// Reads from the stream's current position; a stream that ends before all 1056 bytes arrive
	/// raises EndOfStreamException through Read.
	/// </summary>
	public static Ground ReadFrom(Stream stream)
	{
		if (!stream.CanRead) {
			throw new ArgumentException("Stream must support reading.", nameof(stream));
		}

		// Sized for the largest record, 28 bytes; the smaller records and color sets are read into
		// prefixes of it.
		Span<byte> buffer = stackalloc byte[28];
		var bufferSlice = buffer;

		var gadgetInfos = new GadgetInfo[16];
		for (var i = 0; i < gadgetInfos.Length; i++) {
			Read(stream, bufferSlice);
			gadgetInfos[i] = GadgetInfo.ReadFrom(bufferSlice);
		}

		bufferSlice = buffer[..8];

		var pieceInfos = new PieceInfo[64];
		for (var i = 0; i < pieceInfos.Length; i++) {
			Read(stream, bufferSlice);
			pieceInfos[i] = PieceInfo.ReadFrom(bufferSlice);
		}

		bufferSlice = buffer[..8];

		Read(stream, bufferSlice);
		var egaViewCustomColors = EgaColor.Read8ColorsFrom(bufferSlice);
		Read(stream, bufferSlice);
		var egaPreviewCommonColors = EgaColor.Read8ColorsFrom(bufferSlice);
		Read(stream, bufferSlice);
		var egaPreviewCustomColors = EgaColor.Read8ColorsFrom(bufferSlice);

		// Each VGA color set is 24 bytes for its eight colors.
		bufferSlice = buffer[..24];
		Read(stream, bufferSlice);
		var vgaViewCustomColors = VgaColor.Read8ColorsFrom(bufferSlice);
		Read(stream, bufferSlice);
		var vgaPreviewCommonColors = VgaColor.Read8ColorsFrom(bufferSlice);
		Read(stream, bufferSlice);
		var vgaPreviewCustomColors = VgaColor.Read8ColorsFrom(bufferSlice);

		return new(
			[.. gadgetInfos],
			[.. pieceInfos],
			[.. egaViewCustomColors],
			[.. egaPreviewCommonColors],
			[.. egaPreviewCustomColors],
			[.. vgaViewCustomColors],
			[.. vgaPreviewCommonColors],
			[.. vgaPreviewCustomColors]);
	}

	public VgaColor[] GetVgaViewPalette(bool holiday)
	{
		return GetVgaPalette(holiday, VgaViewCustomColors.AsSpan());
	}

	/// <summary>
	/// Entries 0–7 come from the chosen common set and 8–15 from vgaCustomColors, which must hold
	/// at least 8 colors.
	/// </summary>
	internal static VgaColor[] GetVgaPalette(bool holiday, ReadOnlySpan<VgaColor> vgaCustomColors)
	{
		var palette = new VgaColor[16];
		var commonColors = holiday ? VgaHolidayCommonColors : VgaStandardCommonColors;
		for (var i = 0; i < 8; i++) {
			palette[i] = commonColors[i];
		}
		for (var i = 0; i < 8; i++) {
			palette[i + 8] = vgaCustomColors[i];
		}
		// Entry 7 is then replaced by the first custom color, so the common set's last entry never
		// appears in the palette.
		palette[7] = palette[8];
		return palette;
	}

	/// <summary>
	/// Stream.Read may return fewer bytes than asked, so this loops until the span is full; a zero
	/// return means the stream ended first.
	/// </summary>
	private static void Read(Stream stream, Span<byte> buffer)
	{
		while (buffer.Length > 0) {
			var read = stream.Read(buffer);
			if (read == 0) {
				throw new EndOfStreamException();
			}
			buffer = buffer[read..];
		}
	}
}
