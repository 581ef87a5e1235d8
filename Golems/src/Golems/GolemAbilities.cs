namespace Golems;

/// <summary>
/// What the golem can do in addition to the standard skillset.
/// </summary>
[Flags]
enum GolemAbilities : byte
{
    /// <summary>
    /// Zero means only the standard skillset; flags may combine, e.g. 0x03 climbs and floats.
    /// </summary>
    None = 0x00,
    CanClimb = 0x01,
    CanFloat = 0x02,
}
