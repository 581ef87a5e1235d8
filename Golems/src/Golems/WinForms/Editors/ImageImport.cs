using System.Collections.Immutable;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Golems.Data;

namespace Golems.WinForms.Editors;

/// <summary>
/// Reads images and palettes from image files for the editors.
/// </summary>
internal static class ImageImport
{
    /// <summary>
    /// Reads a bitmap from a stream. The data is copied first, so the bitmap does not depend on
    /// the stream staying open.
    /// </summary>
    public static Bitmap ReadBitmap(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var memory = new MemoryStream();
        stream.CopyTo(memory);
        memory.Position = 0;
        return new Bitmap(memory);
    }

    /// <summary>
    /// Reads the four 960 × 40 images of a special from a 960 × 160 bitmap, top to bottom, mapping
    /// each pixel to the nearest of the 16 <paramref name="colors"/>; transparent pixels give
    /// index 0. In an indexed bitmap, a palette entry equal to the color of the same index keeps
    /// its index, so an exported image reads back the same even where colors repeat.
    /// </summary>
    public static ImmutableArray<ImmutableArray<byte>> ReadVgaSpecialImages(Bitmap bitmap, uint[] colors)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(colors);

        const int width = VgaSpecial.ImageWidth;
        const int height = VgaSpecial.ImageHeight;
        if (bitmap.Width != width || bitmap.Height != height * 4)
        {
            throw new InvalidDataException($"The image must be {width} × {height * 4} pixels.");
        }

        var pixels = new byte[width * height * 4];
        var indexed = bitmap.PixelFormat == PixelFormat.Format8bppIndexed;
        var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, indexed ? PixelFormat.Format8bppIndexed : PixelFormat.Format32bppArgb);
        try
        {
            if (indexed)
            {
                var entries = bitmap.Palette.Entries;
                var map = new byte[256];
                for (var i = 0; i < entries.Length && i < map.Length; i++)
                {
                    map[i] = MatchColor((uint)entries[i].ToArgb(), colors, i);
                }

                var row = new byte[width];
                for (var y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                    for (var x = 0; x < width; x++)
                    {
                        pixels[y * width + x] = map[row[x]];
                    }
                }
            }
            else
            {
                var row = new int[width];
                for (var y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, width);
                    for (var x = 0; x < width; x++)
                    {
                        pixels[y * width + x] = MatchColor((uint)row[x], colors, -1);
                    }
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        var images = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(4);
        for (var i = 0; i < 4; i++)
        {
            images.Add(ImmutableArray.Create(pixels, width * height * i, width * height));
        }

        return images.MoveToImmutable();
    }

    /// <summary>
    /// Reads the ARGB colors of an indexed bitmap's palette, which must hold at least 16 entries.
    /// </summary>
    public static uint[] ReadPalette(Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);

        var entries = bitmap.Palette.Entries;
        if (entries.Length < 16)
        {
            throw new InvalidDataException("The image must have a palette of at least 16 colors.");
        }

        var colors = new uint[entries.Length];
        for (var i = 0; i < entries.Length; i++)
        {
            colors[i] = (uint)entries[i].ToArgb();
        }

        return colors;
    }

    /// <summary>
    /// Gives 0 for a transparent color, <paramref name="preferredIndex"/> when its color is the
    /// same, else the nearest color, the highest index winning a tie: the custom colors 8 to 15
    /// of a special come before the shared ones.
    /// </summary>
    private static byte MatchColor(uint argb, uint[] colors, int preferredIndex)
    {
        if (argb >> 24 < 0x80)
        {
            return 0;
        }

        if ((uint)preferredIndex < (uint)colors.Length && preferredIndex != 0 && (colors[preferredIndex] & 0xFF_FFFF) == (argb & 0xFF_FFFF))
        {
            return (byte)preferredIndex;
        }

        var best = 0;
        var bestDistance = int.MaxValue;
        for (var i = colors.Length - 1; i >= 0; i--)
        {
            var distance = Argb.Distance(colors[i], argb);
            if (distance < bestDistance)
            {
                best = i;
                bestDistance = distance;
            }
        }

        return (byte)best;
    }
}
