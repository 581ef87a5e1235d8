namespace Golems.Data;

/// <summary>
/// Gadget animation mode.
/// </summary>
[Flags]
enum GadgetAnimation : byte
{
    /// <summary>
    /// Bits combine, so 0x03 is running and stopping after one loop.
    /// </summary>
    None = 0x00,
    StopAfterLoop = 0x01,
    Running = 0x02,
}
