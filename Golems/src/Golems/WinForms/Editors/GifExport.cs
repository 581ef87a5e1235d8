using System.Collections.Immutable;
using Golems.Data;

namespace Golems.WinForms.Editors;

/// <summary>
/// Writes indexed images as GIF89a files, with a transparent color index where one is given.
/// </summary>
internal static class GifExport
{
    private const int _maxCodeCount = 4096;

    /// <summary>
    /// Writes an image of palette indices; pixels of index <paramref name="key"/> are transparent.
    /// </summary>
    public static void WriteKeyed(Stream stream, ReadOnlySpan<byte> pixels, int width, int height, ReadOnlySpan<uint> palette, int key)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(key);
        WriteCore(stream, pixels, width, height, palette, key);
    }

    /// <summary>
    /// Writes an image of masked pixels. When any pixel is transparent, the palette gets one more
    /// entry, used as the transparent index.
    /// </summary>
    public static void Write(Stream stream, ImmutableArray<MaskedPixel> pixels, int width, int height, ReadOnlySpan<uint> palette)
    {
        var key = palette.Length;
        var transparent = false;
        var indices = new byte[pixels.Length];
        for (var i = 0; i < indices.Length; i++)
        {
            if (pixels[i].Mask == 0)
            {
                indices[i] = (byte)key;
                transparent = true;
            }
            else
            {
                indices[i] = pixels[i].Value;
            }
        }

        WriteCore(stream, indices, width, height, palette, transparent ? key : -1);
    }

    private static void WriteCore(Stream stream, ReadOnlySpan<byte> pixels, int width, int height, ReadOnlySpan<uint> palette, int key)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(width, ushort.MaxValue);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(height, ushort.MaxValue);
        ArgumentOutOfRangeException.ThrowIfNotEqual(pixels.Length, width * height, nameof(pixels));

        // The color table holds 2^(bits) entries, enough for the palette and the key; e.g. 16
        // colors give 4 bits, and 16 colors plus a key 5.
        var colorCount = int.Max(palette.Length, key + 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(colorCount, 256, nameof(palette));
        var bits = 1;
        while (1 << bits < colorCount)
        {
            bits++;
        }

        using var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        writer.Write("GIF89a"u8.ToArray());

        // Logical screen descriptor: size, a global color table of 2^bits entries with 8 bits of
        // color resolution, background index 0, no aspect ratio.
        writer.Write((ushort)width);
        writer.Write((ushort)height);
        writer.Write((byte)(0x80 | 0x70 | (bits - 1)));
        writer.Write((byte)0);
        writer.Write((byte)0);

        for (var i = 0; i < 1 << bits; i++)
        {
            var color = i < palette.Length ? palette[i] : 0;
            writer.Write((byte)(color >> 16));
            writer.Write((byte)(color >> 8));
            writer.Write((byte)color);
        }

        if (key >= 0)
        {
            // Graphic control extension: no disposal, no delay, transparent color flag and index.
            writer.Write([0x21, 0xF9, 0x04, 0x01, 0x00, 0x00, (byte)key, 0x00]);
        }

        // Image descriptor: the whole screen, no local color table, not interlaced.
        writer.Write((byte)0x2C);
        writer.Write((ushort)0);
        writer.Write((ushort)0);
        writer.Write((ushort)width);
        writer.Write((ushort)height);
        writer.Write((byte)0);

        // GIF needs a minimum code size of at least 2.
        var minCodeSize = int.Max(2, bits);
        writer.Write((byte)minCodeSize);
        WriteLzw(writer, pixels, minCodeSize);

        writer.Write((byte)0x3B);
    }

    /// <summary>
    /// Writes the pixels LZW-coded in data sub-blocks, ending with an empty block. Codes grow from
    /// minCodeSize + 1 up to 12 bits; a full table is cleared.
    /// </summary>
    private static void WriteLzw(BinaryWriter writer, ReadOnlySpan<byte> pixels, int minCodeSize)
    {
        var clearCode = 1 << minCodeSize;
        var endCode = clearCode + 1;
        var codes = new Dictionary<int, int>();
        var nextCode = endCode + 1;
        var codeSize = minCodeSize + 1;

        var block = new byte[255];
        var blockLength = 0;
        var bitBuffer = 0L;
        var bitCount = 0;

        void Emit(int code)
        {
            bitBuffer |= (long)code << bitCount;
            bitCount += codeSize;
            while (bitCount >= 8)
            {
                AddByte((byte)bitBuffer);
                bitBuffer >>= 8;
                bitCount -= 8;
            }
        }

        void AddByte(byte value)
        {
            block[blockLength++] = value;
            if (blockLength == block.Length)
            {
                writer.Write((byte)blockLength);
                writer.Write(block, 0, blockLength);
                blockLength = 0;
            }
        }

        Emit(clearCode);
        int prefix = pixels[0];
        for (var i = 1; i < pixels.Length; i++)
        {
            int pixel = pixels[i];
            var entry = prefix << 8 | pixel;
            if (codes.TryGetValue(entry, out var code))
            {
                prefix = code;
                continue;
            }

            Emit(prefix);
            if (nextCode < _maxCodeCount)
            {
                codes.Add(entry, nextCode++);
                // The decoder adds each entry one code later, so the width grows once the code
                // just added no longer fits: after code 2^codeSize.
                if (nextCode > 1 << codeSize && codeSize < 12)
                {
                    codeSize++;
                }
            }
            else
            {
                Emit(clearCode);
                codes.Clear();
                nextCode = endCode + 1;
                codeSize = minCodeSize + 1;
            }

            prefix = pixel;
        }

        Emit(prefix);
        Emit(endCode);
        if (bitCount > 0)
        {
            AddByte((byte)bitBuffer);
        }

        if (blockLength > 0)
        {
            writer.Write((byte)blockLength);
            writer.Write(block, 0, blockLength);
        }

        writer.Write((byte)0);
    }
}
