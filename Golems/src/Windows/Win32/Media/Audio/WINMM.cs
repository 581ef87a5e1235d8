/*
 * Declares interop types for the Windows multimedia wave API: open flags, the sample format
 * description and the buffer header.
 */
namespace Windows.Win32.Media.Audio;

using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

/// <summary>
/// Callback kinds are values inside CALLBACK_TYPEMASK rather than separate bits (CALLBACK_FUNCTION
/// 0x30000 overlaps WINDOW and TASK), so only one should be chosen; the low bits are independent
/// WAVE options.
/// </summary>
[Flags]
internal enum MIDI_WAVE_OPEN_TYPE : uint
{
    CALLBACK_TYPEMASK = 0x00070000,    // callback type mask
    CALLBACK_NULL = 0x00000000,    // no callback
    CALLBACK_WINDOW = 0x00010000,    // dwCallback is a HWND
    CALLBACK_TASK = 0x00020000,    // dwCallback is a HTASK
    CALLBACK_FUNCTION = 0x00030000,    // dwCallback is a FARPROC
    CALLBACK_THREAD = CALLBACK_TASK,  // thread ID replaces 16 bit task
    CALLBACK_EVENT = 0x00050000,    // dwCallback is an EVENT Handle
    WAVE_FORMAT_QUERY = 0x00000001,
    WAVE_ALLOWSYNC = 0x00000002,
    WAVE_MAPPED = 0x00000004,
    WAVE_FORMAT_DIRECT = 0x00000008,
    WAVE_FORMAT_DIRECT_QUERY = (WAVE_FORMAT_QUERY | WAVE_FORMAT_DIRECT),
    WAVE_MAPPED_DEFAULT_COMMUNICATION_DEVICE = 0x0010,
    MIDI_IO_STATUS = 0x00000020,
}

/// <summary>
/// With Pack = 1 no padding is inserted; for 16-bit stereo PCM, nBlockAlign is 4 and at 44100 Hz
/// nAvgBytesPerSec is 176400.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WAVEFORMATEX
{
    internal ushort wFormatTag;
    internal ushort nChannels;
    internal uint nSamplesPerSec;
    internal uint nAvgBytesPerSec;
    internal ushort nBlockAlign;
    internal ushort wBitsPerSample;
    internal ushort cbSize;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WAVEHDR
{
    internal PSTR lpData;
    internal uint dwBufferLength;
    internal uint dwBytesRecorded;
    internal UIntPtr dwUser;
    internal uint dwFlags;
    internal uint dwLoops;
    /// <summary>
    /// This raw pointer field is why the struct needs an unsafe context.
    /// </summary>
    internal unsafe WAVEHDR* lpNext;
    internal UIntPtr reserved;
}
