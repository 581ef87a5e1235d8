namespace Golems.Audio;

/// <summary>
/// A driver for an emulated OPL synthesizer.
/// </summary>
interface IOpl
{
    /// <summary>
    /// Writes a byte value to an OPL hardware register.
    /// </summary>
    /// <param name="address">Register address.</param>
    /// <param name="data">Data value.</param>
    void WriteRegister(byte address, byte data);
}
