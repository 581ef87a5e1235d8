using System;
using System.Runtime.InteropServices;

namespace Golems.Audio;

/// <summary>
/// The OPL2 FM synthesizer, emulated by the YM3812 core that the AdPlug library exports. Registers
/// are written from the UI thread while the audio thread generates samples, so both take the
/// chip's lock.
/// </summary>
internal sealed unsafe class YM3812 : IOpl
{
    /// <summary>
    /// The emulator's chip type for a YM3812 (OPL_TYPE_WAVESEL: waveform select enabled).
    /// </summary>
    private const int _typeYM3812 = 1;

    private readonly object _lock = new();
    private readonly nint _chip;

    public YM3812(int clock, int sampleRate)
    {
        _chip = OPLCreate(_typeYM3812, clock, sampleRate);
        if (_chip == 0)
        {
            throw new OutOfMemoryException();
        }
        OPLResetChip(_chip);
    }

    public void WriteRegister(byte address, byte data)
    {
        lock (_lock)
        {
            // Port 0 selects the register, port 1 writes its value.
            _ = OPLWrite(_chip, 0, address);
            _ = OPLWrite(_chip, 1, data);
        }
    }

    /// <summary>
    /// Fills the destination with mono 16-bit samples, going on from where the last call ended.
    /// </summary>
    public void GenerateSamples(Span<short> destination)
    {
        lock (_lock)
        {
            fixed (short* buffer = destination)
            {
                YM3812UpdateOne(_chip, buffer, destination.Length);
            }
        }
    }

    [DllImport("adplug")]
    private static extern nint OPLCreate(int type, int clock, int rate);

    [DllImport("adplug")]
    private static extern void OPLResetChip(nint chip);

    [DllImport("adplug")]
    private static extern int OPLWrite(nint chip, int port, int value);

    [DllImport("adplug")]
    private static extern void YM3812UpdateOne(nint chip, short* buffer, int length);
}
