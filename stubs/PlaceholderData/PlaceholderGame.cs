// A stand-in for the game data, which does not ship with the code: writes a placeholder game
// folder whose art is plain solid-colour blocks. GOLEMS.DAT (all seven segments), GROUND0O.DAT,
// VGAGR0.DAT (four pieces; an exit, an entrance, water and a trap), VGASPEC0.DAT and the level pack
// LEVEL000.DAT (one level won with no skill, one that needs a skill, one on the special graphics)
// go through the game's own writers (DatFileWriter, Level.WriteTo, VgaSpecial.WriteTo), with plain
// bytes where the game has no writer (the ground records, the planar images). ADLIB.DAT comes from
// AdLibFile.cs.
using System.Buffers.Binary;
using System.Collections.Immutable;
using Golems.Data;

namespace Golems.PlaceholderData;

public static class PlaceholderGame
{
    public const string LevelsFileName = "LEVEL000.DAT";

    private const BlitMode _gadgetBlitMode = (BlitMode)0x0F;

    /// <summary>
    /// Pieces (width, height, colour), solid with a full mask. Colours 8-11 are the ground's custom
    /// colours 0-3.
    /// </summary>
    private static readonly (int Width, int Height, int Color)[] _pieces = [(64, 8, 8), (8, 32, 9), (16, 16, 10), (32, 8, 11)];

    private const int _exit = 0;
    private const int _entrance = 1;
    private const int _water = 2;
    private const int _trap = 3;
    private const int _floor = 0;
    private const int _wall = 1;

    /// <summary>
    /// Gadgets by id; effect areas in 4-pixel units from the gadget's position. The entrance must
    /// be id 1 (GameState's entrance id).
    /// </summary>
    private static readonly (int Width, int Height, int Color, byte FrameCount, GadgetAnimation Animation, Effect Effect, byte X, byte Y, byte W, byte H, Sound TrapSound)[] _gadgets =
    [
        (32, 24, 5, 4, GadgetAnimation.Running, Effect.Exit, 3, 4, 2, 3, Sound.None),
        (40, 24, 4, 8, GadgetAnimation.Running | GadgetAnimation.StopAfterLoop, Effect.None, 0, 0, 0, 0, Sound.None),
        (64, 16, 1, 4, GadgetAnimation.Running, Effect.Drown, 0, 1, 16, 3, Sound.None),
        (16, 16, 6, 40, GadgetAnimation.StopAfterLoop, Effect.Trap, 1, 2, 2, 3, Sound.Explode),
    ];

    private static readonly VgaColor[] _vgaColors = [new(40, 24, 8), new(8, 40, 8), new(48, 16, 16), new(16, 24, 48), new(48, 48, 16), new(40, 40, 40), new(24, 8, 40), new(8, 40, 40)];
    private static readonly EgaColor[] _egaColors = [new(0b000110), new(0b000010), new(0b000100), new(0b000001), new(0b111110), new(0b000111), new(0b000101), new(0b000011)];

    public static void Write(string directoryPath)
    {
        Directory.CreateDirectory(directoryPath);
        WriteFile(directoryPath, FileNames.GolemsVgaMainFileName, WriteVgaMain);
        WriteFile(directoryPath, FileNames.GetGroundFileName(0), WriteGround);
        WriteFile(directoryPath, FileNames.GetVgaGroundFileName(0), WriteVgaGround);
        WriteFile(directoryPath, FileNames.GetVgaSpecialFileName(1), stream => CreateSpecial().WriteTo(stream));
        WriteFile(directoryPath, LevelsFileName, stream => WriteLevels(stream, CreateLevels()));
        // The sound bank, in the music driver's format (AdLibFile.cs).
        WriteFile(directoryPath, FileNames.AdLibFileName, AdLibFile.Write);
    }

    internal static void WriteLevels(Stream stream, IEnumerable<Level> levels)
    {
        using var writer = new DatFileWriter(stream, leaveOpen: true);
        var buffer = new byte[Level.Size];
        foreach (var level in levels)
        {
            level.WriteTo(buffer);
            writer.Compress(buffer);
        }
    }

    internal static Level[] CreateLevels()
    {
        // Floor 64 x 8 pieces from X 320 to 767 at Y 120; golems walk right from the entrance.
        var floor = Enumerable.Range(0, 7).Select(i => Piece(_floor, 320 + i * 64, 120));
        return
        [
            CreateLevel("PLACEHOLDER WALK", 5, 0, 0, 0, [.. floor],
                [Gadget(_entrance, 352, 72), Gadget(_exit, 640, 96)], []),
            // A wall turns the golems back to fall into the water: a climber or basher is needed.
            CreateLevel("PLACEHOLDER WALL", 5, 3, 3, 0, [.. floor, Piece(_wall, 520, 88)],
                [Gadget(_entrance, 352, 72), Gadget(_exit, 640, 96), Gadget(_water, 256, 128)],
                [new LevelMetal((640 / 4) << 7 | 120 / 4, 0xF1, 0x80)]),
            // The special's floor runs from X 320 to 1279 at Y 136. The trap takes a golem and then
            // rests for 40 steps, about one release interval.
            CreateLevel("PLACEHOLDER SPECIAL", 3, 0, 0, 1, [],
                [Gadget(_entrance, 352, 88), Gadget(_trap, 696, 120), Gadget(_exit, 1000, 112)], []),
        ];
    }

    private static Level CreateLevel(string name, byte saveCount, byte climbSkillCount, byte bashSkillCount, byte specialId,
        LevelPiece[] pieces, LevelGadget[] gadgets, LevelMetal[] metals)
    {
        return new(50, 10, saveCount, 5, climbSkillCount, 0, 0, 0, 0, bashSkillCount, 0, 0, 320, 0, specialId, LevelMode.None,
            [.. gadgets, .. Enumerable.Repeat(LevelGadget.UnusedInstance, 32 - gadgets.Length)],
            [.. pieces, .. Enumerable.Repeat(LevelPiece.UnusedInstance, 400 - pieces.Length)],
            [.. metals, .. Enumerable.Repeat(LevelMetal.UnusedInstance, 32 - metals.Length)],
            [.. name.PadRight(32).Select(c => (byte)c)]);
    }

    private static LevelPiece Piece(int id, int x, int y) => new((ushort)x, (ushort)((y + 4) << 7 | id));

    private static LevelGadget Gadget(int id, short x, short y) => new(x, y, (ushort)id, _gadgetBlitMode);

    private static VgaSpecial CreateSpecial()
    {
        // Four 960 x 40 strips stacked: a floor in rows 136-159 striped in colours 9 and 10.
        var images = new byte[4][];
        for (var i = 0; i < images.Length; i++)
        {
            images[i] = new byte[VgaSpecial.ImageWidth * VgaSpecial.ImageHeight];
            for (var k = 0; k < images[i].Length; k++)
            {
                var x = k % VgaSpecial.ImageWidth;
                if (i * VgaSpecial.ImageHeight + k / VgaSpecial.ImageWidth >= 136)
                    images[i][k] = (byte)(9 + (x / 32 & 1));
            }
        }
        return new([.. _vgaColors], [.. _egaColors], [.. _egaColors], [.. images.Select(image => image.ToImmutableArray())]);
    }

    private static void WriteGround(Stream stream)
    {
        // 16 gadget records of 28 bytes, 64 piece records of 8 (little-endian offsets), then three
        // 8-byte EGA colour sets and three 24-byte VGA sets.
        var bytes = new byte[16 * 28 + 64 * 8 + 3 * 8 + 3 * 24];
        var offset = 0;
        for (var i = 0; i < _gadgets.Length; i++)
        {
            var g = _gadgets[i];
            var record = bytes.AsSpan(i * 28, 28);
            var imageLength = g.Width / 8 * g.Height * 4;
            BinaryPrimitives.WriteUInt16LittleEndian(record, (ushort)offset);
            BinaryPrimitives.WriteUInt16LittleEndian(record[2..], (ushort)imageLength);
            BinaryPrimitives.WriteUInt16LittleEndian(record[4..], (ushort)offset);
            BinaryPrimitives.WriteUInt16LittleEndian(record[6..], (ushort)(imageLength * 5 / 4));
            ReadOnlySpan<byte> rest = [g.FrameCount, 0, (byte)g.Animation, (byte)g.Width, (byte)g.Height, (byte)g.Effect, g.X, g.Y, g.W, g.H, (byte)g.TrapSound];
            rest.CopyTo(record[8..]);
            offset += imageLength * 5 / 4 * g.FrameCount;
        }

        offset = 0;
        for (var i = 0; i < _pieces.Length; i++)
        {
            var p = _pieces[i];
            var record = bytes.AsSpan(16 * 28 + i * 8, 8);
            var imageLength = p.Width / 8 * p.Height * 4;
            BinaryPrimitives.WriteUInt16LittleEndian(record, (ushort)offset);
            BinaryPrimitives.WriteUInt16LittleEndian(record[2..], (ushort)(offset + imageLength));
            record[4] = (byte)p.Width;
            record[5] = (byte)p.Height;
            offset += imageLength * 5 / 4;
        }

        var colors = bytes.AsSpan(16 * 28 + 64 * 8);
        for (var set = 0; set < 3; set++)
        {
            for (var i = 0; i < 8; i++)
            {
                colors[set * 8 + i] = _egaColors[i].Rgb;
                colors[24 + set * 24 + i * 3] = _vgaColors[i].R6;
                colors[24 + set * 24 + i * 3 + 1] = _vgaColors[i].G6;
                colors[24 + set * 24 + i * 3 + 2] = _vgaColors[i].B6;
            }
        }
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteVgaGround(Stream stream)
    {
        using var writer = new DatFileWriter(stream, leaveOpen: true);
        // Each piece: its four planes, then its mask.
        writer.Compress(Concat([.. _pieces.Select(p => Concat(Planar(p.Width, p.Height, 4, 1, (_, _, _) => p.Color), Planar(p.Width, p.Height, 1, 1, (_, _, _) => 1)))]));
        // Each gadget: its frames one after another, each four planes then a mask; a band of
        // colour 3 moves 4 pixels right every frame, round the gadget's width.
        writer.Compress(Concat([.. _gadgets.SelectMany(g => Enumerable.Range(0, g.FrameCount).Select(frame => Concat(
            Planar(g.Width, g.Height, 4, 1, (_, x, _) => x / 4 == frame % (g.Width / 4) ? 3 : g.Color),
            Planar(g.Width, g.Height, 1, 1, (_, _, _) => 1))))]));
    }

    private static void WriteVgaMain(Stream stream)
    {
        using var writer = new DatFileWriter(stream, leaveOpen: true);

        // Segment 0: golem frames (height, planes, count) in VgaMain0's order, each a 4-pixel-wide
        // column, then the 32 x 32 explosion.
        (int Height, int Planes, int Count)[] golemFrames =
        [
            (10, 2, 18), (14, 3, 16), (12, 2, 16), (10, 2, 16), (12, 2, 16), (13, 3, 32), (10, 3, 64), (13, 3, 48),
            (10, 2, 8), (16, 3, 16), (10, 2, 16), (13, 2, 8), (14, 4, 14), (10, 2, 16), (10, 2, 16), (10, 2, 16),
        ];
        writer.Compress(Concat(
            [.. golemFrames.Select(f => Planar(16, f.Height, f.Planes, f.Count, (_, x, _) => x is >= 6 and < 10 ? 3 : 0)),
             Planar(32, 32, 3, 1, (_, x, y) => x is >= 8 and < 24 && y is >= 8 and < 24 ? 5 : 0)]));

        // Segment 1: full bash, mine and explosion masks, then ten count-down digits as blocks.
        writer.Compress(Concat(
            Planar(16, 10, 1, 8, Solid(1)),
            Planar(16, 13, 1, 4, Solid(1)),
            Planar(16, 22, 1, 1, Solid(1)),
            Planar(8, 8, 1, 10, (_, x, y) => x is >= 2 and < 6 && y is >= 1 and < 7 ? 1 : 0)));

        // Segment 2: the control panel, twenty half-cell digits and the status font.
        writer.Compress(Concat(ControlPanel(), Planar(8, 8, 1, 20, (_, x, y) => x % 4 is 1 or 2 && y is >= 1 and < 7 ? 1 : 0), StatusFont()));

        // Segment 3: menu background, logo, six signs and two audio mode images.
        writer.Compress(Concat(
            Planar(320, 104, 2, 1, Solid(1)),
            Planar(632, 94, 4, 1, Solid(4)),
            Planar(120, 61, 4, 6, Solid(6)),
            Planar(64, 31, 4, 2, Solid(3))));

        // Segment 4: blink and reel frames, tape, four difficulty images and the menu font.
        writer.Compress(Concat(
            Planar(32, 12, 4, 7 * 8, Solid(2)),
            Planar(48, 16, 4, 2 * 16, Solid(6)),
            Planar(16, 16, 4, 1, Solid(3)),
            Planar(72, 27, 4, 4, Solid(5)),
            Planar(16, 16, 3, 94, (_, x, y) => x is >= 2 and < 14 && y is >= 2 and < 14 ? 3 : 0)));

        // Segment 5 is never read.
        writer.Compress(new byte[16]);

        // Segment 6: the other control panel and status font.
        writer.Compress(Concat(ControlPanel(), StatusFont()));
    }

    /// <summary>
    /// Twelve grey button cells along the bottom; the minimap area is left black.
    /// </summary>
    private static byte[] ControlPanel() => Planar(VgaMain2.ControlPanelImageWidth, VgaMain2.ControlPanelImageHeight, 4, 1,
        (_, x, y) => y > VgaMain2.ButtonsY && x < 12 * VgaMain2.ButtonWidth && x % VgaMain2.ButtonWidth is > 0 and < 15 ? 6 : 0);

    private static byte[] StatusFont() => Planar(8, 16, 3, 38, (_, x, y) => x is >= 1 and < 7 && y is >= 4 and < 14 ? 3 : 0);

    private static Func<int, int, int, int> Solid(int color) => (_, _, _) => color;

    /// <summary>
    /// `count` planar images of width x height: each image's planes one after another, width / 8
    /// bytes a row, bit 7 the leftmost pixel, plane j pixel bit j. color(image, x, y) gives each
    /// pixel.
    /// </summary>
    private static byte[] Planar(int width, int height, int planes, int count, Func<int, int, int, int> color)
    {
        var planeLength = width / 8 * height;
        var bytes = new byte[planeLength * planes * count];
        for (var i = 0; i < count; i++)
        {
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var c = color(i, x, y);
                    for (var j = 0; j < planes; j++)
                    {
                        if ((c >> j & 1) != 0)
                            bytes[(i * planes + j) * planeLength + y * (width / 8) + x / 8] |= (byte)(0x80 >> (x & 7));
                    }
                }
            }
        }
        return bytes;
    }

    private static byte[] Concat(params byte[][] parts) => [.. parts.SelectMany(part => part)];

    private static void WriteFile(string directoryPath, string fileName, Action<Stream> write)
    {
        using var stream = File.Create(Path.Combine(directoryPath, fileName));
        write(stream);
    }
}
