namespace Golems.Data;

/// <summary>
/// Graphics blitting mode.
/// </summary>
[Flags]
enum BlitMode : ushort
{
    /// <summary>
    /// Zero leaves every option off, giving a plain unmasked, unflipped blit.
    /// </summary>
    None = 0x0000,

    /// <summary>
    /// Blitting is always unaligned.
    /// </summary>
    [Obsolete("Blitting is always unaligned.")]
    Unaligned = 0x0001,

    /// <summary>
    /// Blit with a mask.
    /// </summary>
    Masked = 0x0002,

    /// <summary>
    /// Blitting is always clipped.
    /// </summary>
    [Obsolete("Blitting is always clipped.")]
    ClipX = 0x0004,

    /// <summary>
    /// Blitting is always clipped.
    /// </summary>
    [Obsolete("Blitting is always clipped.")]
    ClipY = 0x0008,

    /// <summary>
    /// Apply colors from the color map.
    /// </summary>
    WithSet = 0x0020,

    /// <summary>
    /// Apply inverse colors from the color map.
    /// </summary>
    WithUnset = 0x0040,

    /// <summary>
    /// Flip output horizontally.
    /// </summary>
    Flip = 0x0080,

    /// <summary>
    /// Bit plane source.
    /// </summary>
    PlanesMask = 0x0F00,

    /// <summary>
    /// Blit only onto background pixels (i.e., avoid overlapping non-background).
    /// </summary>
    WhenOver = 0x4000,

    /// <summary>
    /// Blit behind background pixels.
    /// </summary>
    Behind = 0x8000,
}
