using System.Drawing.Drawing2D;

namespace Golems.WinForms.Editors;

/// <summary>
/// Brushes shared by the editors. The class sits outside Golems.WinForms.Drawing so that it is
/// found before System.Drawing.Brushes from the editors' namespace.
/// </summary>
internal static class Brushes
{
    /// <summary>
    /// Creates a tiled brush of light and dark squares, each <paramref name="size"/> pixels wide;
    /// the tile is two squares across, so it repeats every 2 x size pixels.
    /// </summary>
    public static TextureBrush CreateCheckerboardBrush(int size)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);

        using var tile = new Bitmap(size * 2, size * 2);
        using (var g = Graphics.FromImage(tile))
        {
            g.Clear(Color.White);
            using var dark = new SolidBrush(Color.FromArgb(0xCC, 0xCC, 0xCC));
            g.FillRectangle(dark, 0, 0, size, size);
            g.FillRectangle(dark, size, size, size, size);
        }

        return new TextureBrush(tile, WrapMode.Tile);
    }
}
