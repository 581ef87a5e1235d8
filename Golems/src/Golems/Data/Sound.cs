namespace Golems.Data;

/// <summary>
/// Sound effect to play.
/// </summary>
enum Sound : byte
{
    None,
    SelectSkill,
    EntranceOpen,
    EntranceIn,
    Select,
    Bomb,
    /// <summary>
    /// Numbers are explicit and have gaps; Exit 0x10 comes before Splash 0x11. Each name is the
    /// event that plays the slot: Plunk lands after a long fall, Brick hits metal, Build lays the
    /// last bricks and Splat falls out of the bottom of the level.
    /// </summary>
    Plunk = 0x08,
    Brick = 0x0a,
    Explode = 0x0c,
    Burn = 0x0d,
    Splash = 0x11,
    Exit = 0x10,
    Build = 0x12,
    Splat = 0x13,
    /// <summary>
    /// Nothing raises Walking; a sound bank without this slot plays Player's instead.
    /// </summary>
    Walking = 0x14,
    Player = SelectSkill,
}
