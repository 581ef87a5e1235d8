using System.Drawing.Imaging;
using System.Reflection;
using Golems.Data;

namespace Golems.WinForms.Editors;

internal static class VgaColorExtensions
{
    private const int _hasAlphaFlag = 1;

    /// <summary>
    /// Makes a palette for 8-bit indexed bitmaps that starts with the colors given. It is marked as
    /// having alpha, so that entries made transparent later are drawn as such.
    /// </summary>
    public static ColorPalette ToColorPalette(this ReadOnlySpan<VgaColor> colors)
    {
        // ColorPalette has no public constructor; a new indexed bitmap hands out a copy of its
        // 256-entry palette instead, on every runtime.
        ColorPalette palette;
        using (var bitmap = new Bitmap(1, 1, PixelFormat.Format8bppIndexed))
        {
            palette = bitmap.Palette;
        }

        // Flags has no setter; the field is "flags" on .NET Framework and "_flags" on Mono.
        var flagsField = typeof(ColorPalette).GetField("_flags", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? typeof(ColorPalette).GetField("flags", BindingFlags.Instance | BindingFlags.NonPublic);
        flagsField?.SetValue(palette, _hasAlphaFlag);

        for (var i = 0; i < palette.Entries.Length; i++)
        {
            palette.Entries[i] = i < colors.Length ? Color.FromArgb((int)colors[i].ToArgb()) : Color.Black;
        }

        return palette;
    }
}
