/*
 * Builds a temporary placeholder game folder for each test class that uses it, and removes it
 * afterwards. The tests round-trip one level through its fixed-size byte form and check the packed
 * piece, metal and gadget fields. They also read a pack in order, reject a section of the wrong
 * size, read the generated folder with the game's readers, and check pixels drawn by
 * LevelRenderer.
 */
using System.Collections.Immutable;
using Golems.Data;
using Golems.PlaceholderData;

namespace Golems.Tests;

/// <summary>
/// xUnit creates one instance per test class using it and disposes it after that class's last test.
/// </summary>
public sealed class PlaceholderFolder : IDisposable
{
    /// <summary>
    /// Inside this class Path names this field, so the static helpers must be written as
    /// System.IO.Path.
    /// </summary>
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "golems-" + Guid.NewGuid().ToString("N"));

    public PlaceholderFolder() => PlaceholderGame.Write(Path);

    public void Dispose() => Directory.Delete(Path, true);

    internal FileStream Open(string fileName) => File.OpenRead(System.IO.Path.Combine(Path, fileName));
}

public class LevelTests(PlaceholderFolder folder) : IClassFixture<PlaceholderFolder>
{
    [Fact]
    public void WriteToThenReadFromKeepsEveryField()
    {
        var gadgets = Enumerable.Repeat(LevelGadget.UnusedInstance, 32).ToArray();
        gadgets[0] = new LevelGadget(-8, -300, 15, (BlitMode)0x8F);
        var pieces = Enumerable.Repeat(LevelPiece.UnusedInstance, 400).ToArray();
        // Y is stored as 104 shifted left by 7, with Id 63 in the low 7 bits; the assertions below
        // expect 100, four less than stored.
        pieces[0] = new LevelPiece(0x4000 | 1234, (100 + 4) << 7 | 63);
        pieces[1] = new LevelPiece(0, 5);
        var metals = new LevelMetal[32];
        metals[3] = new LevelMetal(300 << 7 | 39, 0xF2, 0x80);
        // The name is the 11 bytes "ROUND TRIP\0" followed by 21 '~' bytes, 32 bytes in all.
        var level = new Level(1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 0xABCD, 13, 14, LevelMode.SuperSpeed,
            [.. gadgets], [.. pieces], [.. metals], [.. "ROUND TRIP\0"u8.ToArray(), .. Enumerable.Repeat((byte)'~', 21)]);

        var bytes = new byte[Level.Size];
        level.WriteTo(bytes);
        var read = Level.ReadFrom(bytes);

        // Lists the scalar fields, so a single Equal compares all of them in order.
        object[] Fields(Level l) =>
        [
            l.ReleaseRate, l.ReleaseCount, l.SaveCount, l.TimeMinutes, l.ClimbSkillCount, l.FloatSkillCount,
            l.BombSkillCount, l.BlockSkillCount, l.BuildSkillCount, l.BashSkillCount, l.MineSkillCount,
            l.DigSkillCount, l.InitialViewX, l.GroundId, l.SpecialId, l.Mode,
        ];
        Assert.Equal(Fields(level), Fields(read));
        Assert.Equal(gadgets, read.Gadgets);
        Assert.Equal(pieces, read.Pieces);
        Assert.Equal(metals, read.Metals);
        Assert.Equal(level.Name.ToArray(), read.Name.ToArray());
        // The assertion shows the NUL at index 10 read as a space, with the '~' after it kept.
        Assert.Equal("ROUND TRIP ~", new string(read.GetAsciiLevelName(), 0, 12));

        // The packed fields as the game and the editor read them.
        Assert.Equal((1234, 100, 63, (BlitMode)0x4000), (read.Pieces[0].X, read.Pieces[0].Y, read.Pieces[0].Id, read.Pieces[0].BlitMode));
        // A stored Y of 0 reads back as -4.
        Assert.Equal((0, -4, 5), (read.Pieces[1].X, read.Pieces[1].Y, read.Pieces[1].Id));
        Assert.False(read.Pieces[1].Unused);
        Assert.True(read.Pieces[2].Unused);
        // X 300 and Y 39 come from the packed first argument, 300 << 7 | 39.
        Assert.Equal((300, 39, 16, 3), (read.Metals[3].X, read.Metals[3].Y, read.Metals[3].Width, read.Metals[3].Height));
        Assert.True(read.Metals[0].Unused);
        Assert.False(read.Metals[3].Unused);
        Assert.True(read.Gadgets[1].Unused);
        Assert.False(read.Gadgets[0].Invalid);
        Assert.True(new LevelGadget(8, 0, 16, BlitMode.None).Invalid);
    }

    [Fact]
    public void ReadLevelsFromGivesThePackInOrder()
    {
        var levels = PlaceholderGame.CreateLevels();
        using var stream = new MemoryStream();
        // Level.Empty is appended to check that an empty level is still read as an entry, after
        // the others.
        PlaceholderGame.WriteLevels(stream, [.. levels, Level.Empty]);
        stream.Position = 0;

        var read = Level.ReadLevelsFrom(stream).ToArray();

        Assert.Equal([.. levels.Select(Name), Name(Level.Empty)], read.Select(Name));
        Assert.Equal(levels[1].Pieces.ToArray(), read[1].Pieces.ToArray());

        static string Name(Level level) => new(level.GetAsciiLevelName());
    }

    [Fact]
    public void ReadLevelsFromRejectsASectionOfAnotherSize()
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the stream usable after the writer is disposed, so the test can rewind
        // and read it.
        using (var writer = new DatFileWriter(stream, leaveOpen: true))
            writer.Compress(new byte[100]);
        stream.Position = 0;

        // ToArray enumerates inside the lambda, so the exception is raised there whether reading
        // is eager or deferred.
        Assert.Throws<InvalidDataException>(() => Level.ReadLevelsFrom(stream).ToArray());
    }

    [Fact]
    public void GeneratedFolderIsReadByTheGameReaders()
    {
        VgaMain vgaMain;
        using (var stream = folder.Open(FileNames.GolemsVgaMainFileName))
            vgaMain = VgaMain.ReadFrom(stream, (VgaMainSegments)0x5F);
        Assert.All(new object?[] { vgaMain.Segment0, vgaMain.Segment1, vgaMain.Segment2, vgaMain.Segment3, vgaMain.Segment4, vgaMain.Segment6 }, Assert.NotNull);

        var (ground, vgaGround) = ReadGround();
        Assert.Equal([Effect.Exit, Effect.None, Effect.Drown, Effect.Trap], ground.GadgetInfos.Take(4).Select(g => g.Effect));
        Assert.Equal(8, vgaGround.GadgetInfos[1].Frames.Length);

        using (var stream = folder.Open(FileNames.GetVgaSpecialFileName(1)))
            Assert.Equal(4, VgaSpecial.ReadFrom(stream).Images.Length);

        using (var stream = folder.Open(PlaceholderGame.LevelsFileName))
        {
            var levels = Level.ReadLevelsFrom(stream).ToArray();
            Assert.Equal(3, levels.Length);
            Assert.Equal(new byte[] { 0, 1 }, levels.Select(l => l.SpecialId).Distinct());
        }
    }

    [Fact]
    public void RenderDrawsTheTerrainAndGadgets()
    {
        var (_, vgaGround) = ReadGround();
        VgaSpecial vgaSpecial;
        using (var stream = folder.Open(FileNames.GetVgaSpecialFileName(1)))
            vgaSpecial = VgaSpecial.ReadFrom(stream);
        var levels = PlaceholderGame.CreateLevels();
        // Image rows are level Y plus 4, as the indices below show: (120 + 4) * 1664 + 330 =
        // 206666 is X 330 on the floor row.
        var image = new VgaImage(new byte[1664 * 164], 1664, 164);

        // Level 0: a floor of colour 8 at Y 120 from X 320, the exit (colour 5) at (640, 96).
        image.Clear(16);
        LevelRenderer.Render(levels[0].Pieces.AsSpan(), levels[0].Gadgets.AsSpan(), vgaGround, null, image, 0, 4);
        Assert.Equal(8, image.Pixels[(120 + 4) * 1664 + 330]);
        Assert.Equal(5, image.Pixels[(100 + 4) * 1664 + 650]);
        // Ten rows above the floor, the pixel keeps the background colour 16.
        Assert.Equal(16, image.Pixels[(110 + 4) * 1664 + 330]);

        // Level 2 draws the special's floor (rows 136-159 from X 320) instead of pieces.
        image.Clear(16);
        LevelRenderer.Render(levels[2].Pieces.AsSpan(), levels[2].Gadgets.AsSpan(), vgaGround, vgaSpecial, image, 0, 4);
        Assert.Equal(9, image.Pixels[(140 + 4) * 1664 + 330]);
        // X 300 lies left of where the floor starts at 320, so it stays background.
        Assert.Equal(16, image.Pixels[(140 + 4) * 1664 + 300]);
    }

    /// <summary>
    /// VgaGround.ReadFrom takes the parsed Ground, so the ground file must be read first.
    /// </summary>
    private (Ground, VgaGround) ReadGround()
    {
        using var groundStream = folder.Open(FileNames.GetGroundFileName(0));
        var ground = Ground.ReadFrom(groundStream);
        using var vgaGroundStream = folder.Open(FileNames.GetVgaGroundFileName(0));
        return (ground, VgaGround.ReadFrom(vgaGroundStream, ground));
    }
}
