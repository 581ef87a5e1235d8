/*
 * Gadget effects as bytes, numbered from None at zero in order.
 */
namespace Golems.Data;

/// <summary>
/// Gadget effect.
/// </summary>
enum Effect : byte
{
    None,
    Exit,
    TurnLeft,
    TurnRight,
    Trap,
    Drown,
    Burn,
    OneWayLeft,
    OneWayRight,
    Indestructible,
    Block,
}
