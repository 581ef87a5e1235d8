/*
 * Decodes an 8224-byte block: a 4-bit 320x40 control panel image followed by 38 3-bit 8x16 status
 * glyphs. It is VgaMain2's layout without the 160 bytes of digit masks. ReadFrom remaps the glyph
 * pixels in place before wrapping them as immutable, and the character set comes from VgaMain2.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;

namespace Golems.Data;

/// <summary>
/// Control panel and status font graphical data
/// </summary>
internal sealed class VgaMain6
{
    public const int ControlPanelImageWidth = 320;
    public const int ControlPanelImageHeight = 40;
    public const int StatusCharImageWidth = 8;
    public const int StatusCharImageHeight = 16;
    public const int StatusCharCount = 38;

    public readonly ImmutableArray<byte> ControlPanelImage;
    public readonly ImmutableArray<ImmutableArray<byte>> StatusCharImages;

    public VgaMain6(ImmutableArray<byte> controlPanelImage,
        ImmutableArray<ImmutableArray<byte>> statusCharImages)
    {
        // This check is a Debug.Assert, so only debug builds test it.
        foreach (var statusCharImage in statusCharImages)
        {
            Debug.Assert(statusCharImage.Length == StatusCharImageWidth * StatusCharImageHeight);
        }

        ControlPanelImage = controlPanelImage;
        StatusCharImages = statusCharImages;
    }

    public static string StatusFontChars => VgaMain2.StatusChars;

    internal static VgaMain6 ReadFrom(byte[] data)
    {
        // 6400 panel bytes plus 38 * 48 glyph bytes give 8224.
        if (data.Length != 8224)
            throw new InvalidDataException();

        ushort offset = 0;
        var controlPanelImage = Vga.DecodeImage(data, offset, ControlPanelImageWidth, ControlPanelImageHeight, 4);
        offset += (ushort)(ControlPanelImageWidth * ControlPanelImageHeight / 2);
        var statusCharImages = Vga.DecodeImages(data, offset,
            StatusCharImageWidth, StatusCharImageHeight, 3, StatusCharCount);
        offset += (ushort)(StatusCharImageWidth * StatusCharImageHeight * 3 / 8 * StatusCharCount);
        // This is the same remap as in VgaMain2: bit 2 moves to bit 3 and bits 0-1 stay, so values
        // 4-7 become 8-11.
        foreach (var statusCharImage in statusCharImages)
        {
            for (var i = 0; i < statusCharImage.Length; i++)
                statusCharImage[i] = (byte)((statusCharImage[i] << 1 & 8) | (statusCharImage[i] & 0b11));
        }

        return new(
            controlPanelImage.UnsafeAsImmutable(),
            statusCharImages.UnsafeAsImmutable());
    }
}
