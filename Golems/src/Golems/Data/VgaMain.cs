/*
 * Reads a file of seven compressed segments in fixed order and decodes only those that the caller
 * selects with VgaMainSegments flags. Each selected segment's decompressed bytes go to the
 * ReadFrom of its own VgaMain type. Unselected segments, and segment 5 in every case, are never
 * decompressed. Every segment's length is still requested and checked in turn, so the seven length
 * requests always happen in the same order.
 */
namespace Golems.Data;

internal struct VgaMain
{
    /// <summary>
    /// A null here means the segment was not requested; segment 5 has no field at all.
    /// </summary>
    public VgaMain0? Segment0;
    public VgaMain1? Segment1;
    public VgaMain2? Segment2;
    public VgaMain3? Segment3;
    public VgaMain4? Segment4;
    public VgaMain6? Segment6;

    /// <summary>
    /// A missing length throws EndOfStreamException and a length over 65,536 throws
    /// InvalidDataException, even for a segment that is then skipped, so a damaged unrequested
    /// segment still fails the whole read. Segments 0 and 1 also demand exact sizes of 0x5270 and
    /// 0x184 bytes in their own ReadFrom.
    /// </summary>
    public static VgaMain ReadFrom(Stream stream, VgaMainSegments segments)
    {
        using var reader = new DatFileReader(stream, true);

        if (!reader.TryGetDecompressedLength(out uint length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        VgaMain0? segment0;

        if (segments.HasFlag(VgaMainSegments.Segment0))
        {
            // Decompression happens only inside this branch, so an unrequested segment never gets
            // a buffer.
            byte[] bytes = new byte[(int)length];
            reader.Decompress(bytes);

            segment0 = VgaMain0.ReadFrom(bytes);
        }
        else
        {
            segment0 = null;
        }

        if (!reader.TryGetDecompressedLength(out length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        VgaMain1? segment1;

        if (segments.HasFlag(VgaMainSegments.Segment1))
        {
            byte[] bytes = new byte[(int)length];
            reader.Decompress(bytes);

            segment1 = VgaMain1.ReadFrom(bytes);
        }
        else
        {
            segment1 = null;
        }

        if (!reader.TryGetDecompressedLength(out length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        VgaMain2? segment2;

        if (segments.HasFlag(VgaMainSegments.Segment2))
        {
            byte[] bytes = new byte[(int)length];
            reader.Decompress(bytes);

            segment2 = VgaMain2.ReadFrom(bytes);
        }
        else
        {
            segment2 = null;
        }

        if (!reader.TryGetDecompressedLength(out length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        VgaMain3? segment3;

        if (segments.HasFlag(VgaMainSegments.Segment3))
        {
            byte[] bytes = new byte[(int)length];
            reader.Decompress(bytes);

            segment3 = VgaMain3.ReadFrom(bytes);
        }
        else
        {
            segment3 = null;
        }

        if (!reader.TryGetDecompressedLength(out length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        VgaMain4? segment4;

        if (segments.HasFlag(VgaMainSegments.Segment4))
        {
            byte[] bytes = new byte[(int)length];
            reader.Decompress(bytes);

            segment4 = VgaMain4.ReadFrom(bytes);
        }
        else
        {
            segment4 = null;
        }

        // Segment 5 is not read.

        if (!reader.TryGetDecompressedLength(out length))
            throw new EndOfStreamException();

        // This length belongs to segment 5 and is only checked; the next request is taken as
        // segment 6's.
        if (length > 64 * 1024)
            throw new InvalidDataException();

        if (!reader.TryGetDecompressedLength(out length))
            throw new EndOfStreamException();

        if (length > 64 * 1024)
            throw new InvalidDataException();

        VgaMain6? segment6;

        if (segments.HasFlag(VgaMainSegments.Segment6))
        {
            byte[] bytes = new byte[(int)length];
            reader.Decompress(bytes);

            segment6 = VgaMain6.ReadFrom(bytes);
        }
        else
        {
            segment6 = null;
        }

        // Fields of unrequested segments stay null in the returned value.
        return new VgaMain
        {
            Segment0 = segment0,
            Segment1 = segment1,
            Segment2 = segment2,
            Segment3 = segment3,
            Segment4 = segment4,
            Segment6 = segment6,
        };
    }
}
