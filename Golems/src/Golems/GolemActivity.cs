/*
 * Golem activities as bytes, numbered from Walking at zero in order.
 */
namespace Golems;

/// <summary>
/// Current golem activity.
/// </summary>
enum GolemActivity : byte
{
    Walking,
    Splatting,
    Exploding,
    Falling,
    Jumping,
    Digging,
    Climbing,
    Vaulting,
    Building,
    Bashing,
    Floating,
    Mining,
    Drowning,
    Exiting,
    Burning,
    Writhing,
    Shrugging,
    /// <summary>
    /// Blocking is last, at value 17.
    /// </summary>
    Blocking,
}
