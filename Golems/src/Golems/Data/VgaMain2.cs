/*
 * Decodes one fixed-size 8384-byte block into three parts: a 4-bit 320x40 control panel image,
 * twenty 8x8 one-bit digit masks and 38 status font glyphs. ReadFrom walks the block with a
 * running offset. It decodes each section in file order and advances by that section's packed byte
 * size. It then remaps the glyph pixels and wraps every array as immutable for the constructor.
 * GetVgaControlPanelPalette needs no instance: it joins the first eight colours of a caller's
 * palette with the standard or holiday eight-colour set.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;

namespace Golems.Data;

/// <summary>
/// Control panel and status font graphical data and color palettes
/// </summary>
internal sealed class VgaMain2
{
    public const int ControlPanelImageWidth = 320;
    public const int ControlPanelImageHeight = 40;
    public const int ButtonsX = 0;
    public const int ButtonsY = 16;
    public const int ButtonHeight = 24;
    public const int ButtonWidth = 16;
    public const int MinimapX = 208;
    public const int MinimapY = 18;
    public const int MinimapWidth = 104;
    public const int MinimapHeight = 20;
    public const int ControlDigitImageWidth = 8;
    public const int ControlDigitImageHeight = 8;
    public const int ControlDigitPlaceCount = 2;
    public const int ControlDigitTensPlaceOffset = 0;
    public const int ControlDigitOnesPlaceOffset = 1;
    public const int StatusCharImageWidth = 8;
    public const int StatusCharImageHeight = 16;
    public const int StatusCharCount = 38;
    /// <summary>
    /// EGA and VGA sets come in standard and holiday versions of eight colours each. Only the VGA
    /// pair is read, by GetVgaControlPanelPalette below.
    /// </summary>
    public static readonly ImmutableArray<EgaColor> EgaStandardColors = new EgaColor[]
    {
        new(0b000010), new(0b010010), new(0b010000), new(0b000100),
        new(0b000110), new(0b000011), new(0b010101), new(0b000101)
    }.UnsafeAsImmutable();
    public static readonly ImmutableArray<EgaColor> EgaHolidayColors = new EgaColor[]
    {
        new(0b000010), new(0b010010), new(0b000111), new(0b010100),
        new(0b000100), new(0b000110), new(0b010101), new(0b010110)
    }.UnsafeAsImmutable();
    public static readonly ImmutableArray<VgaColor> VgaStandardColors = new VgaColor[]
    {
        new(00, 42, 00), new(21, 63, 21), new(21, 21, 21), new(42, 00, 00),
        new(42, 21, 00), new(00, 42, 42), new(63, 21, 63), new(42, 00, 42)
    }.UnsafeAsImmutable();
    public static readonly ImmutableArray<VgaColor> VgaHolidayColors = new VgaColor[]
    {
        new(00, 40, 00), new(20, 60, 20), new(20, 20, 20), new(40, 00, 00),
        new(24, 12, 12), new(40, 20, 00), new(60, 20, 60), new(36, 16, 16)
    }.UnsafeAsImmutable();

    public readonly ImmutableArray<byte> ControlPanelImage;
    public readonly ImmutableArray<ImmutableArray<byte>> ControlDigitImages;
    public readonly ImmutableArray<ImmutableArray<byte>> StatusCharImages;

    public VgaMain2(ImmutableArray<byte> controlPanelImage,
        ImmutableArray<ImmutableArray<byte>> controlDigitImages,
        ImmutableArray<ImmutableArray<byte>> statusCharImages)
    {
        // These length checks are Debug.Assert calls, so they run only in debug builds. A digit
        // must have 8 * 8 = 64 entries and a glyph 8 * 16 = 128.
        foreach (var controlDigitImage in controlDigitImages)
        {
            Debug.Assert(controlDigitImage.Length == ControlDigitImageWidth * ControlDigitImageHeight);
        }
        foreach (var statusCharImage in statusCharImages)
        {
            Debug.Assert(statusCharImage.Length == StatusCharImageWidth * StatusCharImageHeight);
        }

        ControlPanelImage = controlPanelImage;
        ControlDigitImages = controlDigitImages;
        StatusCharImages = statusCharImages;
    }

    /// <summary>
    /// Its 38 characters match StatusCharCount, the number of glyphs ReadFrom decodes.
    /// </summary>
    public static string StatusChars => "%0123456789:ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    public static VgaColor[] GetVgaControlPanelPalette(ReadOnlySpan<VgaColor> viewPalette, bool holiday)
    {
        if (viewPalette == null)
            throw new ArgumentNullException(nameof(viewPalette));
        if (viewPalette.Length < 8)
            throw new ArgumentException("Palette must have at least 8 colors.", nameof(viewPalette));

        // Entries 0-7 come from viewPalette[0..8] and entries 8-15 from the chosen set; view
        // colours past the eighth are ignored.
        var palette = new VgaColor[16];
        for (var i = 0; i < 8; i++)
            palette[i] = viewPalette[i];
        var controlPanelPalette = holiday ? VgaHolidayColors : VgaStandardColors;
        for (var i = 0; i < 8; i++)
            palette[8 + i] = controlPanelPalette[i];

        return palette;
    }

    internal static VgaMain2 ReadFrom(byte[] data)
    {
        // The sections below add up to 6400 panel bytes + 160 mask bytes + 1824 glyph bytes =
        // 8384, the only length accepted.
        if (data.Length != 8384)
            throw new InvalidDataException();

        ushort offset = 0;
        var controlPanelImage = Vga.DecodeImage(data, offset, ControlPanelImageWidth, ControlPanelImageHeight, 4);
        // At four bits per pixel this is 320 * 40 / 2 = 6400 bytes, the offset where the digit
        // masks start.
        offset += (ushort)(ControlPanelImageWidth * ControlPanelImageHeight / 2);
        var controlDigitImages = Vga.DecodeMasks(data, offset, ControlDigitImageWidth, ControlDigitImageHeight, 20);
        // One bit per pixel: 8 * 8 / 8 = 8 bytes per mask, so the 20 masks take 160 bytes.
        offset += (ushort)(ControlDigitImageWidth * ControlDigitImageHeight / 8 * 20);
        var statusCharImages = Vga.DecodeImages(data, offset,
            StatusCharImageWidth, StatusCharImageHeight, 3, StatusCharCount);
        // 38 glyphs at 8 * 16 * 3 / 8 = 48 bytes each add 1824, so the offset ends at 8384, the
        // end of data.
        offset += (ushort)(StatusCharImageWidth * StatusCharImageHeight * 3 / 8 * StatusCharCount);
        // This moves bit 2 to bit 3 and keeps bits 0-1, so values 0-3 stay and 4-7 become 8-11;
        // for example, 5 becomes 9. In a 16-entry palette those values index the upper half. The
        // writes go into the decoded arrays, so they must come before UnsafeAsImmutable wraps
        // them.
        foreach (var statusCharImage in statusCharImages)
        {
            for (var i = 0; i < statusCharImage.Length; i++)
                statusCharImage[i] = (byte)((statusCharImage[i] << 1 & 8) | (statusCharImage[i] & 0b11));
        }

        return new(
            controlPanelImage.UnsafeAsImmutable(),
            controlDigitImages.UnsafeAsImmutable(),
            statusCharImages.UnsafeAsImmutable());
    }
}
