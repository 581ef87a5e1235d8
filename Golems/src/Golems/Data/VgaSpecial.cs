using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;

namespace Golems.Data;

internal readonly struct VgaPieceInfo
{
    public readonly ImmutableArray<MaskedPixel> Image;
    public readonly PieceInfo Info;

    public VgaPieceInfo(PieceInfo info, ImmutableArray<MaskedPixel> image)
    {
        Info = info;
        Image = image;
    }
}

internal sealed class VgaSpecial
{
    public const int ImageWidth = 960;
    public const int ImageHeight = 40;
    public static readonly VgaColor VgaColor8 = new(31, 31, 0);
    public static readonly EgaColor EgaColor8 = new(0b0110);

    public readonly ImmutableArray<VgaColor> VgaViewCustomColors;
    public readonly ImmutableArray<EgaColor> EgaPreviewCustomColors;
    public readonly ImmutableArray<EgaColor> EgaViewCustomColors;
    public readonly ImmutableArray<ImmutableArray<byte>> Images;

    public VgaSpecial(
        ImmutableArray<VgaColor> vgaCustomColors,
        ImmutableArray<EgaColor> egaPreviewColors,
        ImmutableArray<EgaColor> egaCustomColors,
        ImmutableArray<ImmutableArray<byte>> images)
    {
        foreach (var image in images)
        {
            Debug.Assert(image.Length == ImageWidth * ImageHeight);
        }

        VgaViewCustomColors = vgaCustomColors;
        EgaPreviewCustomColors = egaPreviewColors;
        EgaViewCustomColors = egaCustomColors;
        Images = images;
    }

    public static VgaSpecial ReadFrom(Stream stream)
    {
        using var decompressor = new DatFileReader(stream, true);
        if (!decompressor.TryGetDecompressedLength(out var decompressedLength))
            throw new EndOfStreamException();
        // The upper bound is the 40 header bytes plus, for each of the four images, twice its raw
        // plane size plus one byte. That is 40 + (14400 * 2 + 1) * 4 = 115244 bytes.
        if (decompressedLength > 24 + 8 + 8 + (ImageWidth * ImageHeight * 3 / 8 * 2 + 1) * 4)
            throw new InvalidDataException();

        var uncompressedData = new byte[(int)decompressedLength];
        decompressor.Decompress(uncompressedData);

        // The header holds 24 bytes of VGA colours, then 8 EGA preview colours, then 8 EGA view
        // colours. The compressed images start at byte 40.
        var vgaCustomColors = VgaColor.Read8ColorsFrom(uncompressedData.AsSpan()[0..24]);
        var egaPreviewCustomColors = EgaColor.Read8ColorsFrom(uncompressedData.AsSpan()[24..(24 + 8)]);
        var egaCustomColors = EgaColor.Read8ColorsFrom(uncompressedData.AsSpan()[32..(32 + 8)]);

        // headerless RLE compressed images
        var images = new byte[4][];
        // This 14400-byte buffer is reused for every image and is not cleared. Each image
        // overwrites only as many bytes as its run data produces.
        var planes = new byte[ImageWidth * ImageHeight * 3 / 8];
        var index = 24 + 8 + 8;
        for (var i = 0; i < images.Length; i++)
        {
            var count = 0;
            try
            {
                while (true)
                {
                    var control = uncompressedData[index];
                    index++;
                    // Control bytes 0-127 copy the next control + 1 literal bytes. For example, 3
                    // copies 4 bytes.
                    if (control < 0b1000_0000)
                    {
                        var literalLength = control + 1;
                        for (var j = 0; j < literalLength; j++)
                            planes[count + j] = uncompressedData[index + j];
                        index += literalLength;
                        count += literalLength;
                    }
                    else if (control == 0b1000_0000)
                    {
                        break;
                    }
                    else
                    {
                        var value = uncompressedData[index];
                        index++;
                        // Control bytes 129-255 repeat the next byte 257 - control times: 129 gives
                        // 128 copies and 255 gives 2.
                        var repeatCount = 257 - control;
                        for (var j = 0; j < repeatCount; j++)
                            planes[count + j] = value;
                        count += repeatCount;
                    }
                }
            }
            catch (IndexOutOfRangeException)
            {
                throw new InvalidDataException();
            }

            var image = new byte[ImageWidth * ImageHeight];

            try
            {
                // Combine the three bitplanes into pixels; non-zero pixels use the upper half of the palette.
                var planeLength = ImageWidth / 8 * ImageHeight;
                for (var j = 0; j < 3; j++)
                {
                    var offset = j * planeLength;
                    for (var k = 0; k < image.Length; k++)
                    {
                        // Each plane is 4800 bytes, and bits are read most significant first, so
                        // pixel 0 comes from bit 7 of the plane's first byte.
                        var byteIndex = offset + (k >> 3);
                        var shift = 7 - (k & 0b111);
                        image[k] |= (byte)(((planes[byteIndex] >> shift) & 1) << j);
                    }
                }
                for (var j = 0; j < image.Length; j++)
                {
                    var pixel = image[j];
                    // For pixel = 0, pixel - 1 is -1 and its complement has no bit 3, so 0 stays 0.
                    // Values 1-7 gain bit 3 and become 9-15.
                    image[j] = (byte)(pixel | (~(pixel - 1) & 0b1000));
                }
            }
            catch (IndexOutOfRangeException)
            {
                throw new InvalidDataException();
            }

            images[i] = image;
        }

        return new(vgaCustomColors.UnsafeAsImmutable(),
            egaPreviewCustomColors.UnsafeAsImmutable(),
            egaCustomColors.UnsafeAsImmutable(),
            images.UnsafeAsImmutable());
    }

    /// <summary>
    /// Entries 0-7 come from the ground colours and entries 9-15 from custom colours 1-7. Custom
    /// colour 0 is never used.
    /// </summary>
    public VgaColor[] GetVgaViewPalette(bool holiday)
    {
        var colors = new VgaColor[16];
        var groundColors = holiday ? Ground.VgaHolidayCommonColors : Ground.VgaStandardCommonColors;
        for (var i = 0; i < 8; i++)
            colors[i] = groundColors[i];
        for (var i = 1; i < 8; i++)
            colors[i + 8] = VgaViewCustomColors[i];
        // Entry 8 is always the fixed colour, and entry 7 is then overwritten with it. This order
        // matters: swapping these two lines would copy the wrong colour into entry 7.
        colors[8] = VgaColor8;
        colors[7] = colors[8];
        return colors;
    }

    /// <summary>
    /// The EGA counterpart of GetVgaViewPalette: entries 0-7 from the EGA common colours, 9-15
    /// from EGA view custom colours 1-7, and entries 7 and 8 the fixed colour.
    /// </summary>
    public EgaColor[] GetEgaViewPalette(bool holiday)
    {
        var colors = new EgaColor[16];
        var groundColors = holiday ? Ground.EgaHolidayCommonColors : Ground.EgaStandardCommonColors;
        for (var i = 0; i < 8; i++)
            colors[i] = groundColors[i];
        for (var i = 1; i < 8; i++)
            colors[i + 8] = EgaViewCustomColors[i];
        colors[8] = EgaColor8;
        colors[7] = colors[8];
        return colors;
    }

    /// <summary>
    /// Entries 0-7 from sharedColors and 8-15 from all eight VGA custom colours, the only VGA set
    /// a special holds.
    /// </summary>
    public VgaColor[] GetVgaPreviewPalette(ReadOnlySpan<VgaColor> sharedColors)
    {
        return GetPreviewPalette(sharedColors, VgaViewCustomColors.AsSpan());
    }

    /// <summary>
    /// Entries 0-7 from sharedColors and 8-15 from the eight EGA preview custom colours.
    /// </summary>
    public EgaColor[] GetEgaPreviewPalette(ReadOnlySpan<EgaColor> sharedColors)
    {
        return GetPreviewPalette(sharedColors, EgaPreviewCustomColors.AsSpan());
    }

    private static T[] GetPreviewPalette<T>(ReadOnlySpan<T> sharedColors, ReadOnlySpan<T> customColors)
    {
        var colors = new T[16];
        sharedColors[..8].CopyTo(colors);
        customColors[..8].CopyTo(colors.AsSpan(8));
        return colors;
    }

    /// <summary>
    /// The inverse of ReadFrom: one section holding the 40 colour bytes, then each image as three
    /// planes of pixel bits 0-2, run-length coded and ended by 0x80. Values 8-15 are written as
    /// 0-7, which ReadFrom gives back as 0 and 9-15. The stream is left open.
    /// </summary>
    public void WriteTo(Stream stream)
    {
        var data = new List<byte>();
        foreach (var color in VgaViewCustomColors)
        {
            data.Add(color.R6);
            data.Add(color.G6);
            data.Add(color.B6);
        }
        foreach (var color in EgaPreviewCustomColors)
            data.Add(color.Rgb);
        foreach (var color in EgaViewCustomColors)
            data.Add(color.Rgb);

        var planeLength = ImageWidth / 8 * ImageHeight;
        foreach (var image in Images)
        {
            var planes = new byte[planeLength * 3];
            for (var j = 0; j < 3; j++)
            {
                for (var k = 0; k < image.Length; k++)
                {
                    if ((image[k] >> j & 1) != 0)
                        planes[j * planeLength + (k >> 3)] |= (byte)(0x80 >> (k & 0b111));
                }
            }

            var index = 0;
            while (index < planes.Length)
            {
                var b = planes[index];
                var run = 1;
                while (run < 128 && index + run < planes.Length && planes[index + run] == b)
                    run++;
                if (run > 1)
                {
                    // The control byte is 257 - run: 255 gives 2 copies and 129 gives 128.
                    data.Add((byte)(257 - run));
                    data.Add(b);
                    index += run;
                    continue;
                }

                // A literal run of up to 128 bytes stops before two equal bytes.
                var start = index;
                do
                    index++;
                while (index < planes.Length && index - start < 128 && (index + 1 == planes.Length || planes[index + 1] != planes[index]));
                data.Add((byte)(index - start - 1));
                for (var j = start; j < index; j++)
                    data.Add(planes[j]);
            }
            data.Add(0b1000_0000);
        }

        using var writer = new DatFileWriter(stream, leaveOpen: true);
        writer.Compress(data.ToArray());
    }
}
