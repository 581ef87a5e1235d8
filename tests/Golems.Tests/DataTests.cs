/*
 * Round-trip tests for the Golems.Data formats. They cover DatFileWriter and DatFileReader
 * sections, including the rejection of damaged ones, and VgaSpecial's writer and reader. The
 * planar decoders are checked against the local Encode, and Ground and VgaGround against a ground
 * file built by hand. The special file names and the EGA-to-CGA colour mapping are checked last.
 * Compress and Encode produce the inputs, and Decompress reads one section back.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using Golems.Data;

namespace Golems.Tests;

public class DataTests
{
	/// <summary>
	/// Inputs that exercise different paths: a single byte, a run of zeros, repetitive text, and,
	/// for any other kind, 9000 bytes of a repeating pattern.
	/// </summary>
	private static byte[] Sample(string kind) => kind switch {
		"one" => [42],
		"zeros" => new byte[3000],
		"text" => [.. System.Text.Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 300).Select(i => $"golem {i % 37} walks {i % 5}; ")))],
		// Scrambled bytes that repeat every 2048 bytes: long copies from far back.
		_ => [.. Enumerable.Range(0, 9000).Select(i => (byte)(i * 7919 >> 3))],
	};

	/// <summary>
	/// Each input becomes one section, in order. The writer is disposed before the stream is
	/// rewound, and leaveOpen keeps the stream usable for reading.
	/// </summary>
	private static MemoryStream Compress(params byte[][] inputs)
	{
		var stream = new MemoryStream();
		using (var writer = new DatFileWriter(stream, leaveOpen: true)) {
			foreach (var input in inputs) {
				writer.Compress(input);
			}
		}
		stream.Position = 0;
		return stream;
	}

	/// <summary>
	/// Asserts that another section exists, then decompresses it into a buffer of exactly its
	/// stated length.
	/// </summary>
	private static byte[] Decompress(DatFileReader reader)
	{
		Assert.True(reader.TryGetDecompressedLength(out var length));
		var bytes = new byte[length];
		reader.Decompress(bytes);
		return bytes;
	}

	[Theory]
	[InlineData("one")]
	[InlineData("zeros")]
	[InlineData("text")]
	[InlineData("random")]
	public void DatFileReaderReadsWhatDatFileWriterWrote(string kind)
	{
		var input = Sample(kind);
		// Three sections are written: the input, three small bytes, then the input again.
		using var reader = new DatFileReader(Compress(input, [1, 2, 3], input));
		Assert.Equal(input, Decompress(reader));
		// The second section is skipped without being decompressed.
		Assert.True(reader.TryGetDecompressedLength(out var length));
		Assert.Equal(3u, length);
		Assert.Equal(input, Decompress(reader));
		// After the third section, the reader reports that none is left.
		Assert.False(reader.TryGetDecompressedLength(out _));
	}

	[Theory]
	[InlineData("body")]
	[InlineData("bits0")]
	[InlineData("bits9")]
	[InlineData("longer")]
	[InlineData("shorter")]
	public void DatFileReaderRefusesDamagedSection(string damage)
	{
		// One section of text. Its length field is read from byte offset 2 as a big-endian 32-bit
		// value.
		var bytes = Compress(Sample("text")).ToArray();
		var length = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(2));
		switch (damage) {
			case "body": bytes[10] ^= 1; break; // the checksum no longer fits
			// Byte 0 set to 0 or to 9 must make the section be refused.
			case "bits0": bytes[0] = 0; break;
			case "bits9": bytes[0] = 9; break;
			case "longer": BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(2), length + 1); break; // the bits run out
			default: BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(2), length - 1); break; // bits are left over
		}
		using var reader = new DatFileReader(new MemoryStream(bytes));
		Assert.Throws<InvalidDataException>(() => Decompress(reader));
	}

	[Fact]
	public void VgaSpecialReadsWhatWriteToWrote()
	{
		// In every 960-pixel row, the first 400 pixels are 0 and the rest cycle through 0 to 15,
		// varying with the image.
		var images = Enumerable.Range(0, 4).Select(i => Enumerable.Range(0, VgaSpecial.ImageWidth * VgaSpecial.ImageHeight)
			.Select(k => (byte)(k % 960 < 400 ? 0 : (k * 7 + i) % 16)).ToImmutableArray()).ToImmutableArray();
		var special = new VgaSpecial(
			[.. Enumerable.Range(0, 8).Select(i => new VgaColor((byte)i, (byte)(2 * i), (byte)(63 - i)))],
			[.. Enumerable.Range(0, 8).Select(i => new EgaColor((byte)(i + 8)))],
			[.. Enumerable.Range(0, 8).Select(i => new EgaColor((byte)(63 - i)))],
			images);
		var stream = new MemoryStream();
		special.WriteTo(stream);
		// WriteTo leaves the stream open, so it can be rewound and read back.
		Assert.True(stream.CanWrite);
		stream.Position = 0;

		var read = VgaSpecial.ReadFrom(stream);

		Assert.Equal(special.VgaViewCustomColors.ToArray(), read.VgaViewCustomColors.ToArray());
		Assert.Equal(special.EgaPreviewCustomColors.ToArray(), read.EgaPreviewCustomColors.ToArray());
		Assert.Equal(special.EgaViewCustomColors.ToArray(), read.EgaViewCustomColors.ToArray());
		// 8 reads back as 0 and 1-7 as 9-15.
		Assert.Equal(images.Select(image => image.Select(v => (byte)((v & 7) == 0 ? 0 : v | 8)).ToArray()), read.Images.Select(image => image.ToArray()));
	}

	/// <summary>
	/// Encodes pixels as Vga decodes them: planes back to back, bit 7 leftmost, plane j = bit j.
	/// </summary>
	private static byte[] Encode(byte[] pixels, int planes)
	{
		// Assumes the pixel count is a multiple of 8. For example, pixel k = 9 with value 5
		// (binary 0101) sets bit 6 (7 - 9 % 8) of byte 1 in planes 0 and 2.
		var planeLength = pixels.Length / 8;
		var bytes = new byte[planeLength * planes];
		for (var j = 0; j < planes; j++) {
			for (var k = 0; k < pixels.Length; k++) {
				bytes[j * planeLength + k / 8] |= (byte)((pixels[k] >> j & 1) << 7 - k % 8);
			}
		}
		return bytes;
	}

	[Fact]
	public void PlanarDecodersGiveTheEncodedPixels()
	{
		byte[] image0 = [.. Enumerable.Range(0, 32).Select(k => (byte)(k * 5 % 16))];
		byte[] image1 = [.. Enumerable.Range(0, 32).Select(k => (byte)(15 - k % 16))];
		byte[] mask0 = [.. Enumerable.Range(0, 32).Select(k => (byte)(k % 3 == 0 ? 1 : 0))];
		byte[] mask1 = [.. Enumerable.Range(0, 32).Select(k => (byte)(k % 5 == 0 ? 1 : 0))];
		// The leading 0xAA makes every decoder start at an offset other than 0. Each 32-pixel
		// 4-plane image takes 16 bytes, so image0 is at 1 and image1 at 17. Each 1-plane mask
		// takes 4 bytes, so mask0 is at 33 and mask1 at 37.
		byte[] data = [0xAA, .. Encode(image0, 4), .. Encode(image1, 4), .. Encode(mask0, 1), .. Encode(mask1, 1)];
		// A mask bit of 1 decodes as 0xFF and a 0 as 0.
		byte[] Opaque(byte[] mask) => [.. mask.Select(m => (byte)(m * 0xFF))];

		// Decoding 16 x 2 pixels with only 2 planes keeps the low two bits of each value.
		Assert.Equal(image0.Select(v => (byte)(v & 3)), Vga.DecodeImage(data, 1, 16, 2, 2));
		Assert.Equal([image0, image1], Vga.DecodeImages(data, 1, 16, 2, 4, 2));
		Assert.Equal(Opaque(mask0), Vga.DecodeMask(data, 33, 8, 4));
		Assert.Equal([Opaque(mask0), Opaque(mask1)], Vga.DecodeMasks(data, 33, 16, 2, 2));
		// Pairs image1 at offset 17 with mask1 at offset 37.
		var masked = Vga.DecodeMaskedImage(data, 17, 37, 16, 2, 4);
		Assert.Equal(image1, masked.Select(p => p.Value));
		Assert.Equal(Opaque(mask1), masked.Select(p => p.Mask));
	}

	[Fact]
	public void GroundAndVgaGroundReadAWrittenGroundSet()
	{
		// A piece 8 x 2 (4 planes of 2 bytes, then a 2-byte mask) and a gadget 8 x 1 with two
		// frames of 4 image bytes and 1 mask byte each.
		byte[] piecePixels = [.. Enumerable.Range(0, 16).Select(k => (byte)k)];
		byte[] pieceMask = [.. Enumerable.Range(0, 16).Select(k => (byte)(k & 1))];
		byte[] frame1 = [.. Enumerable.Range(0, 8).Select(k => (byte)(k + 8))];
		byte[] frameMask = [1, 1, 0, 0, 1, 1, 0, 1];
		byte[] pieceSection = [.. Encode(piecePixels, 4), .. Encode(pieceMask, 1)];
		// With FramesOffset 5 and FrameLength 5, frame 1 starts at 5 + 5 = 10; its four image
		// bytes come first and its mask follows at MaskOffset 4, which is what Frames[1] is
		// checked against.
		byte[] gadgetSection = [.. new byte[5], .. new byte[5], .. Encode(frame1, 4), .. Encode(frameMask, 1)];

		var ground = new byte[16 * 28 + 64 * 8 + 3 * 8 + 3 * 24];
		byte[] gadget = [0, 0, 4, 0, 5, 0, 5, 0, 2, 1, (byte)GadgetAnimation.Running, 8, 1, (byte)Effect.Trap, 1, 2, 3, 4, (byte)Sound.Burn];
		// The record is copied into the slot for gadget 1, leaving gadget 0 all zeros.
		gadget.CopyTo(ground, 28);
		// Piece record 1 starts at 16 * 28 + 8. The value 8 at its bytes 2-3 points past the
		// piece's 8 image bytes, 2 bytes a plane for 4 planes, to its mask. Bytes 4 and 5 give the
		// piece size, 8 x 2.
		BinaryPrimitives.WriteUInt16LittleEndian(ground.AsSpan(16 * 28 + 8 + 2), 8);
		ground[16 * 28 + 8 + 4] = 8;
		ground[16 * 28 + 8 + 5] = 2;
		// The colour tables get position-derived bytes, so every set differs and a read of the
		// wrong set would fail.
		for (var i = 16 * 28 + 64 * 8; i < ground.Length; i++) {
			ground[i] = (byte)i;
		}

		var read = Ground.ReadFrom(new MemoryStream(ground));
		var vgaGround = VgaGround.ReadFrom(Compress(pieceSection, gadgetSection), read);

		var info = read.GadgetInfos[1];
		Assert.Equal((4, 5, 5, 2, 1, GadgetAnimation.Running, 8, 1, Effect.Trap, 1, 2, 3, 4, Sound.Burn),
			(info.MaskOffset, info.FramesOffset, info.FrameLength, info.FrameCount, info.StartFrameIndex, info.Animation, info.Width, info.Height,
			info.Effect, info.EffectX, info.EffectY, info.EffectWidth, info.EffectHeight, info.TrapSound));
		Assert.Equal(frame1, vgaGround.GadgetInfos[1].Frames[1].Select(p => p.Value));
		Assert.Equal(frameMask.Select(m => (byte)(m * 0xFF)), vgaGround.GadgetInfos[1].Frames[1].Select(p => p.Mask));
		Assert.Equal(piecePixels, vgaGround.PieceInfos[1].Image.Select(p => p.Value));
		Assert.Equal(pieceMask.Select(m => (byte)(m * 0xFF)), vgaGround.PieceInfos[1].Image.Select(p => p.Mask));
		var colors = ground.AsSpan(16 * 28 + 64 * 8);
		// The second of the three sets in each table is what the readers return as the preview
		// common colours.
		Assert.Equal(EgaColor.Read8ColorsFrom(colors[8..16]), read.EgaPreviewCommonColors);
		Assert.Equal(VgaColor.Read8ColorsFrom(colors[48..72]), vgaGround.VgaPreviewCommonColors);
	}

	[Theory]
	[InlineData(1)]
	[InlineData(79)]
	[InlineData(80)]
	public void VgaSpecialFileNamesParseBack(int id)
	{
		// An id above MaxSpecialId must be refused in both directions: building the name throws,
		// and parsing a hand-built name fails.
		if (id > FileNames.MaxSpecialId) {
			Assert.Throws<ArgumentOutOfRangeException>(() => FileNames.GetVgaSpecialFileName(id));
			Assert.False(FileNames.TryParseVgaSpecialFileName("VGASPEC" + (char)('0' + id - 1) + ".DAT", out _));
			return;
		}
		Assert.True(FileNames.TryParseVgaSpecialFileName(FileNames.GetVgaSpecialFileName(id), out var parsed));
		Assert.Equal(id, parsed);
	}

	[Theory]
	[InlineData(0b010001, 0b111001)]   // one-third green is intensity
	[InlineData(0b101110, 0b010100)]   // the other one-third bits are ignored; dark yellow is brown
	[InlineData(0b000101, 0b000101)]
	public void EgaColorsBecomeCgaCompatible(int rgb, int expected)
	{
		Assert.Equal(expected, new EgaColor((byte)rgb).ToCgaCompatible().Rgb);
	}
}
