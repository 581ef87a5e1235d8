/*
 * Declares User32 keyboard queries and WinMM waveOut entry points, along with the constants their
 * arguments and callback messages use. The raw externs take pointers. Overloads with Span, in or
 * ref parameters pin the argument with fixed for one call and forward to them. Each wave function
 * returns an MMSYSERR code, where zero means success.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace Windows.Win32
{
    internal static class PInvoke
    {
        /// <summary>
        /// Size in chars of the buffer that WaveOutPlayer.ThrowIfError gives to
        /// waveOutGetErrorText.
        /// </summary>
        internal const uint MAXERRORLENGTH = 256u;
        /// <summary>
        /// Messages the device sends to a CALLBACK_FUNCTION callback: open, buffer done and close.
        /// </summary>
        internal const uint MM_WOM_CLOSE = 956u;
        internal const uint MM_WOM_DONE = 957u;
        internal const uint MM_WOM_OPEN = 955u;
        internal const uint MMSYSERR_NOERROR = 0u;
        internal const uint WAVE_FORMAT_PCM = 1u;
        /// <summary>
        /// The uint form of -1, the device ID that asks the system to map the format to an output
        /// device.
        /// </summary>
        internal const uint WAVE_MAPPER = 4294967295u;
        /// <summary>
        /// WAVEHDR.dwFlags bits; the device sets DONE when it finishes a buffer, and PREPARED is
        /// set after waveOutPrepareHeader.
        /// </summary>
        internal const uint WHDR_DONE = 1u;
        internal const uint WHDR_PREPARED = 2u;
        internal const uint WHDR_BEGINLOOP = 4u;
        internal const uint WHDR_ENDLOOP = 8u;
        internal const uint WHDR_INQUEUE = 16u;

        /// <summary>
        /// System32 search keeps the DLL load to the system directory; ExactSpelling calls the
        /// named entry point without probing for an A or W suffix.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("User32", ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern short GetKeyState(int nVirtKey);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("User32", SetLastError = true, ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern unsafe BOOL GetKeyboardState(byte* lpKeyState);

        /// <summary>
        /// The length check runs inside fixed, after pinning; a span shorter than the 256 bytes the
        /// native call writes throws ArgumentException before the call.
        /// </summary>
        [SupportedOSPlatform("windows5.0")]
        internal static unsafe BOOL GetKeyboardState(Span<byte> lpKeyState)
        {
            fixed (byte* pLpKeyState = &lpKeyState.GetPinnableReference())
            {
                if (lpKeyState.Length < 256)
                {
                    throw new ArgumentException();
                }

                return GetKeyboardState(pLpKeyState);
            }
        }

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("WinMM", ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern uint waveOutClose(HWAVEOUT hwo);

        /// <summary>
        /// Bound to the W entry point, so pszText receives UTF-16 text of at most cchText chars.
        /// </summary>
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("WinMM", EntryPoint = "waveOutGetErrorTextW", ExactSpelling = true)]
        internal static extern unsafe uint waveOutGetErrorText(uint mmrError, PWSTR pszText, uint cchText);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("WinMM", ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern unsafe uint waveOutOpen([Optional] HWAVEOUT* phwo, uint uDeviceID, WAVEFORMATEX* pwfx, nuint dwCallback, nuint dwInstance, MIDI_WAVE_OPEN_TYPE fdwOpen);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("WinMM", ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern unsafe uint waveOutPrepareHeader(HWAVEOUT hwo, WAVEHDR* pwh, uint cbwh);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("WinMM", ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern uint waveOutReset(HWAVEOUT hwo);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("WinMM", ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern unsafe uint waveOutUnprepareHeader(HWAVEOUT hwo, WAVEHDR* pwh, uint cbwh);

        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        [DllImport("WinMM", ExactSpelling = true)]
        [SupportedOSPlatform("windows5.0")]
        internal static extern unsafe uint waveOutWrite(HWAVEOUT hwo, WAVEHDR* pwh, uint cbwh);

        /// <summary>
        /// Pins the caller's format struct for the length of the call.
        /// </summary>
        [SupportedOSPlatform("windows5.0")]
        internal static unsafe uint waveOutOpen(HWAVEOUT* phwo, uint uDeviceID, in WAVEFORMATEX pwfx, nuint dwCallback, nuint dwInstance, MIDI_WAVE_OPEN_TYPE fdwOpen)
        {
            fixed (WAVEFORMATEX* pPwfx = &pwfx)
            {
                return waveOutOpen(phwo, uDeviceID, pPwfx, dwCallback, dwInstance, fdwOpen);
            }
        }

        /// <summary>
        /// fixed pins the header only during this call, but the device keeps its address until the
        /// header is unprepared, so callers must keep WAVEHDR pinned themselves, as Play does with
        /// its header array.
        /// </summary>
        [SupportedOSPlatform("windows5.0")]
        internal static unsafe uint waveOutPrepareHeader(HWAVEOUT hwo, ref WAVEHDR pwh, uint cbwh)
        {
            fixed (WAVEHDR* pPwh = &pwh)
            {
                return waveOutPrepareHeader(hwo, pPwh, cbwh);
            }
        }

        [SupportedOSPlatform("windows5.0")]
        internal static unsafe uint waveOutUnprepareHeader(HWAVEOUT hwo, ref WAVEHDR pwh, uint cbwh)
        {
            fixed (WAVEHDR* pPwh = &pwh)
            {
                return waveOutUnprepareHeader(hwo, pPwh, cbwh);
            }
        }

        /// <summary>
        /// Queues the header's buffer for playback and returns at once; completion arrives later as
        /// MM_WOM_DONE.
        /// </summary>
        [SupportedOSPlatform("windows5.0")]
        internal static unsafe uint waveOutWrite(HWAVEOUT hwo, ref WAVEHDR pwh, uint cbwh)
        {
            fixed (WAVEHDR* pPwh = &pwh)
            {
                return waveOutWrite(hwo, pPwh, cbwh);
            }
        }
    }
}
