namespace Golems.Data;

/// <summary>
/// Current level mode.
/// </summary>
enum LevelMode : ushort
{
    None,
    /// <summary>
    /// 0xFFFF is all sixteen bits set, so this member is not a flag.
    /// </summary>
    SuperSpeed = 0xFFFF,
}
