namespace Golems.Data;

/// <summary>
/// Sound effect to play.
/// </summary>
enum Sound : byte
{
    None,
    SelectSkill,
    OpenEntrance,
    LetsGo,
    AssignSkill,
    OhNo,
    /// <summary>
    /// Numbers are explicit and have gaps; Exit 0x10 comes before Drown 0x11.
    /// </summary>
    Splat = 0x08,
    HitMetal = 0x0a,
    Explode = 0x0c,
    Burn = 0x0d,
    Drown = 0x11,
    Exit = 0x10,
    Brick = 0x12,
    Fall = 0x13,
}
