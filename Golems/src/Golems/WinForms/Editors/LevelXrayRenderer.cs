using System.Collections.Immutable;
using Golems.Data;

namespace Golems.WinForms.Editors;

/// <summary>
/// Draws a level the way the game's x-ray view shows it: bit 3 of a pixel is terrain, bit 2 a
/// gadget, and the high nibble the effect applied there, so that XrayColors gives each effect a
/// hue of its own.
/// </summary>
internal static class LevelXrayRenderer
{
    private const byte _xrayTerrain = 1 << 3;
    private const byte _xrayGadget = 1 << 2;

    public static ImmutableArray<VgaColor> XrayColors => ViewRenderer.XrayColors;

    /// <summary>
    /// Draws onto a cleared image; x and y give where the level's origin lies in it. Effects are
    /// placed in 4-pixel cells, so both should be multiples of 4.
    /// </summary>
    public static void Render(
        ReadOnlySpan<LevelPiece> levelPieces, ReadOnlySpan<LevelMetal> levelMetals, ReadOnlySpan<LevelGadget> levelGadgets,
        VgaGround vgaGround, VgaSpecial? vgaSpecial, VgaImage image, int x, int y)
    {
        var pixels = image.Pixels.AsSpan(0, image.Width * image.Height);

        // The terrain is drawn as in the normal view, without gadgets, and keeps only its bit.
        LevelRenderer.Render(levelPieces, [], vgaGround, vgaSpecial, image, x, y);

        foreach (ref var pixel in pixels)
        {
            pixel &= _xrayTerrain;
        }

        foreach (var levelGadget in levelGadgets)
        {
            if (!levelGadget.Unused)
            {
                RenderGadget(vgaGround.GadgetInfos[levelGadget.Id], levelGadget, image, x, y);
            }
        }

        // The effect map is the game's: metals first, then the first 16 gadgets, in 4-pixel cells.
        var mapWidth = (image.Width + 3) / 4;
        var mapHeight = (image.Height + 3) / 4;
        var effectMap = new AscribedEffect[mapWidth * mapHeight];

        foreach (var levelMetal in levelMetals)
        {
            if (!levelMetal.Unused)
            {
                LevelRenderer.RenderMetalEffect(levelMetal, effectMap, mapWidth, mapHeight, x / 4, y / 4);
            }
        }

        for (var i = 0; i < int.Min(16, levelGadgets.Length); i++)
        {
            var levelGadget = levelGadgets[i];

            if (!levelGadget.Unused)
            {
                var gadgetInfo = vgaGround.GadgetInfos[levelGadget.Id].Info;
                LevelRenderer.RenderGadgetEffect(in gadgetInfo, (byte)i, levelGadget, effectMap, mapWidth, mapHeight, x / 4, y / 4);
            }
        }

        for (var i = 0; i < pixels.Length; i++)
        {
            var effect = effectMap[i / image.Width / 4 * mapWidth + i % image.Width / 4].Effect;
            pixels[i] |= (byte)((int)effect << 4);
        }
    }

    private static void RenderGadget(in VgaGadgetInfo vgaGadgetInfo, LevelGadget levelGadget, VgaImage image, int x, int y)
    {
        var width = vgaGadgetInfo.Info.Width;
        var height = vgaGadgetInfo.Info.Height;
        var flip = (levelGadget.BlitMode & BlitMode.Flip) != 0;

        // As in the normal view, X is rounded down to a multiple of 8 and Flip turns it upside down.
        x += levelGadget.X & ~7;
        y += levelGadget.Y;

        for (var row = 0; row < height; row++)
        {
            var imageY = y + row;

            if (imageY < 0 || imageY >= image.Height)
            {
                continue;
            }

            var sourceRow = flip ? height - 1 - row : row;

            for (var column = 0; column < width; column++)
            {
                var imageX = x + column;

                if (imageX >= 0 && imageX < image.Width && vgaGadgetInfo.Image[sourceRow * width + column].Mask != 0)
                {
                    image.Pixels[imageY * image.Width + imageX] |= _xrayGadget;
                }
            }
        }
    }
}
