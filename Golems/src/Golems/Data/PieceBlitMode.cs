namespace Golems.Data;

/// <summary>
/// Piece blitting mode.
/// </summary>
[Flags]
enum PieceBlitMode : ushort
{
    /// <summary>
    /// Bits 13 to 15 only, so these combine freely; 0x6000 erases flipped.
    /// </summary>
    None = 0x0000,

    /// <summary>
    /// Erase the piece shape.
    /// </summary>
    Erase = 0x2000,

    /// <summary>
    /// Flip output horizontally.
    /// </summary>
    Flip = 0x4000,

    /// <summary>
    /// Blit behind the piece shape.
    /// </summary>
    Behind = 0x8000,
}
