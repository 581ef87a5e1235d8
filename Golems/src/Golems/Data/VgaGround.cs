/*
 * Builds the VGA form of a ground set. ReadFrom takes an already loaded Ground and reads two
 * compressed segments from a stream. From the first it decodes each piece image, and from the
 * second each gadget image with its animation frames, using the offsets and sizes that the
 * Ground's entries give. The colour arrays pass straight through from the Ground, so the stream
 * supplies only pixels. The result keeps one decoded entry per Ground entry, in the same order.
 * ReadPiecesFrom handles the first segment alone, and GetVgaViewPalette hands the view custom
 * colours to Ground's palette builder.
 */
using System.Collections.Immutable;

namespace Golems.Data;

internal sealed class VgaGround
{
    /// <summary>
    /// These colour sets come unchanged from the Ground given to ReadFrom; the constructor's
    /// egaCustomColors and vgaCustomColors land in the two View fields.
    /// </summary>
    public readonly ImmutableArray<EgaColor> EgaViewCustomColors;
    public readonly ImmutableArray<EgaColor> EgaPreviewCommonColors;
    public readonly ImmutableArray<EgaColor> EgaPreviewCustomColors;
    public readonly ImmutableArray<VgaColor> VgaViewCustomColors;
    public readonly ImmutableArray<VgaColor> VgaPreviewCommonColors;
    public readonly ImmutableArray<VgaColor> VgaPreviewCustomColors;
    public readonly ImmutableArray<VgaPieceInfo> PieceInfos;
    public readonly ImmutableArray<VgaGadgetInfo> GadgetInfos;

    public VgaGround(
        ImmutableArray<EgaColor> egaCustomColors,
        ImmutableArray<EgaColor> egaPreviewCommonColors,
        ImmutableArray<EgaColor> egaPreviewCustomColors,
        ImmutableArray<VgaColor> vgaCustomColors,
        ImmutableArray<VgaColor> vgaPreviewCommonColors,
        ImmutableArray<VgaColor> vgaPreviewCustomColors,
        ImmutableArray<VgaPieceInfo> pieceInfos,
        ImmutableArray<VgaGadgetInfo> gadgetInfos)
    {
        this.EgaViewCustomColors = egaCustomColors;
        this.EgaPreviewCommonColors = egaPreviewCommonColors;
        this.EgaPreviewCustomColors = egaPreviewCustomColors;
        this.VgaViewCustomColors = vgaCustomColors;
        this.VgaPreviewCommonColors = vgaPreviewCommonColors;
        this.VgaPreviewCustomColors = vgaPreviewCustomColors;
        this.PieceInfos = pieceInfos;
        this.GadgetInfos = gadgetInfos;
    }

    /// <summary>
    /// These are read from Ground's fields of the same name when this type is initialised, so both
    /// types expose the same common palettes.
    /// </summary>
    public static readonly ImmutableArray<EgaColor> EgaStandardCommonColors = Ground.EgaStandardCommonColors;
    public static readonly ImmutableArray<EgaColor> EgaHolidayCommonColors = Ground.EgaHolidayCommonColors;
    public static readonly ImmutableArray<VgaColor> VgaStandardCommonColors = Ground.VgaStandardCommonColors;
    public static readonly ImmutableArray<VgaColor> VgaHolidayCommonColors = Ground.VgaHolidayCommonColors;

    /// <summary>
    /// A holiday ground set carries the holiday common colours in its preview palette, where red
    /// and blue trade places: entry 1 is red rather than blue.
    /// </summary>
    public bool Holiday => this.VgaPreviewCommonColors[1].R6 > this.VgaPreviewCommonColors[1].B6;

    /// <summary>
    /// The stream must hold two segments in order, pieces then gadgets. A missing length raises
    /// EndOfStreamException. All counts, offsets and sizes come from the Ground, and they index
    /// into the decompressed bytes of the matching segment.
    /// </summary>
    public static VgaGround ReadFrom(Stream stream, Ground ground)
    {
        using var reader = new DatFileReader(stream, true);

        // Segment 0: Masked Tiles

        if (!reader.TryGetDecompressedLength(out uint length))
            throw new EndOfStreamException();

        // The cap is 64 × 1024 = 65,536 bytes, and exactly 65,536 still passes; the check comes
        // before the allocation, so a corrupt length cannot request a huge buffer and instead
        // throws InvalidDataException.
        if (length > 64 * 1024)
            throw new InvalidDataException();

        byte[] bytes = new byte[(int)length];
        reader.Decompress(bytes);

        VgaPieceInfo[] pieceInfos = new VgaPieceInfo[ground.PieceInfos.Length];

        for (int index = 0; index < ground.PieceInfos.Length; index++)
        {
            PieceInfo info = ground.PieceInfos[index];

            // A piece's MaskOffset is used as given, a position from the start of the segment,
            // whereas gadgets add it to the image offset; every call in this file passes 4 as the
            // last argument.
            MaskedPixel[] image = Vga.DecodeMaskedImage(
                bytes,
                info.ImageOffset,
                info.MaskOffset,
                info.Width,
                info.Height,
                4);

            pieceInfos[index] = new VgaPieceInfo(info, image.UnsafeAsImmutable());
        }

        // Segment 1: Masked Objects

        if (!reader.TryGetDecompressedLength(out length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        bytes = new byte[(int)length];
        reader.Decompress(bytes);

        VgaGadgetInfo[] gadgetInfos = new VgaGadgetInfo[ground.GadgetInfos.Length];

        for (int index = 0; index < ground.GadgetInfos.Length; index++)
        {
            GadgetInfo info = ground.GadgetInfos[index];

            // A gadget's mask offset is relative to its image: ImageOffset 0x200 with MaskOffset
            // 0x180 reads the mask at 0x380.
            MaskedPixel[] image = Vga.DecodeMaskedImage(
                bytes,
                info.ImageOffset,
                (ushort)(info.ImageOffset + info.MaskOffset),
                info.Width,
                info.Height,
                4);

            // There is one slot per frame; a FrameCount of 0 gives an empty list, while the still
            // image above is decoded regardless.
            var frames = new ImmutableArray<MaskedPixel>[info.FrameCount];

            for (int i = 0; i < frames.Length; i++)
            {
                // Frames sit FrameLength bytes apart from FramesOffset: FramesOffset 0x400,
                // FrameLength 0x100 and i = 2 give 0x600, and that frame's mask is MaskOffset
                // bytes further on.
                ushort offset = (ushort)(info.FramesOffset + (i * info.FrameLength));

                MaskedPixel[] frame = Vga.DecodeMaskedImage(
                    bytes,
                    offset,
                    (ushort)(offset + info.MaskOffset),
                    info.Width,
                    info.Height,
                    4);

                frames[i] = frame.UnsafeAsImmutable();
            }

            // Each gadget keeps both its still image and its frame list.
            gadgetInfos[index] = new VgaGadgetInfo(info, image.UnsafeAsImmutable(), frames.UnsafeAsImmutable());
        }

        // Only the piece and gadget arrays are new; every colour array is passed on from the
        // Ground as it was.
        return new VgaGround(
            ground.EgaViewCustomColors,
            ground.EgaPreviewCommonColors,
            ground.EgaPreviewCustomColors,
            ground.VgaViewCustomColors,
            ground.VgaPreviewCommonColors,
            ground.VgaPreviewCustomColors,
            pieceInfos.UnsafeAsImmutable(),
            gadgetInfos.UnsafeAsImmutable()
        );
    }

    /// <summary>
    /// This repeats ReadFrom's first segment on its own: it checks and decodes only the piece
    /// segment and returns a plain array. It never requests a second length, so a stream holding
    /// only that segment is enough.
    /// </summary>
    public static VgaPieceInfo[] ReadPiecesFrom(Stream stream, Ground ground)
    {
        using var reader = new DatFileReader(stream, true);

        if (!reader.TryGetDecompressedLength(out uint length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        byte[] bytes = new byte[(int)length];
        reader.Decompress(bytes);

        VgaPieceInfo[] pieceInfos = new VgaPieceInfo[ground.PieceInfos.Length];

        for (int index = 0; index < ground.PieceInfos.Length; index++)
        {
            PieceInfo info = ground.PieceInfos[index];

            MaskedPixel[] image = Vga.DecodeMaskedImage(
                bytes,
                info.ImageOffset,
                info.MaskOffset,
                info.Width,
                info.Height,
                4);

            pieceInfos[index] = new VgaPieceInfo(info, image.UnsafeAsImmutable());
        }

        return pieceInfos;
    }

    /// <summary>
    /// Both the holiday flag and this ground's view custom colours go to Ground.GetVgaPalette,
    /// which builds the returned array.
    /// </summary>
    public VgaColor[] GetVgaViewPalette(bool holiday)
    {
        return Ground.GetVgaPalette(holiday, this.VgaViewCustomColors.AsSpan());
    }
}
