namespace Golems.Data;

/// <summary>
/// VGA graphics memory segments to bring into main memory.
/// </summary>
[Flags]
enum VgaMainSegments
{
    None = 0x00,
    Segment0 = 0x01,
    Segment1 = 0x02,
    Segment2 = 0x04,
    Segment3 = 0x08,
    Segment4 = 0x10,
    /// <summary>
    /// Bit 0x20 for a fifth segment is not defined here.
    /// </summary>
    Segment6 = 0x40,
}
