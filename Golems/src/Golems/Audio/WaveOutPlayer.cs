/*
 * Streams mono 16-bit audio to a waveOut device. Play runs on the calling thread: it fills one of
 * three rotating buffers with YM3812 samples and writes it to the device. The device's callback
 * thread hands finished buffer indices back through a shared queue. FillBuffer calls the driver's
 * Update at a fixed sample spacing between runs of samples. Other threads load data and start
 * tunes under a lock on the driver, and they queue effects through a lock-free packed queue.
 * Cancellation, errors and Dispose end playback with waveOutReset, which returns every pending
 * buffer so Play can release them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Media.Audio;

namespace Golems.Audio;

internal sealed unsafe class WaveOutPlayer : IDisposable
{
    /// <summary>
    /// Closes the device through waveOutClose when disposed or finalized; a zero handle counts as
    /// invalid, so a failed open leaves nothing to close.
    /// </summary>
    private sealed class WaveOutSafeHandle : SafeHandle
    {
        public WaveOutSafeHandle() : base(nint.Zero, true) { }

        public override bool IsInvalid
        {
            get => handle == nint.Zero;
        }

        public HWAVEOUT Handle
        {
            get => new(handle);
        }

        public void SetHandle(HWAVEOUT handle)
        {
            base.SetHandle(handle.Value);
        }

        protected override bool ReleaseHandle()
        {
            return PInvoke.waveOutClose(Handle) == 0;
        }
    }

    /// <summary>
    /// Changed only under _stateLock: Play sets Playing, Stop or Dispose sets Stopping, Play's last
    /// block sets Stopped, and Dispose then sets Disposed.
    /// </summary>
    private enum State
    {
        Stopped,
        Playing,
        Stopping,
        Disposed
    }

    private const int _bufferLength = 1024;
    private const int _bufferCount = 3;
    private const int _sampleRate = 44100;
    /// <summary>
    /// The OPL2's input clock in hertz (the NTSC colour burst frequency it was fed on sound cards).
    /// </summary>
    private const int _chipClock = 3579545;

    /// <summary>
    /// Kept in a static field so that the delegate outlives every device that holds its pointer.
    /// </summary>
    private static readonly WaveOutProc _callback = Callback;

    private readonly YM3812 _opl;
    private readonly SoundImagesAudioDriver _driver;

    private readonly WaveOutSafeHandle _handle;

    private readonly object _stateLock;
    private State _state;
    /// <summary>
    /// Indices of buffers the device does not hold; Play removes from the head and the callback
    /// appends, both while locking the queue, which is also the monitor Play waits on.
    /// </summary>
    private readonly Queue<int> _availableBuffers;
    private GCHandle _availableBuffersHandle;

    private readonly int _updateRate;

    private readonly int _samplesPerUpdate, _samplesPerUpdateFraction;
    /// <summary>
    /// Carried across FillBuffer calls; starting at zero makes the first call update the driver at
    /// once.
    /// </summary>
    private int _samplesUntilUpdate, _samplesUntilUpdateFraction;

    /// <summary>
    /// Holds up to eight nonzero effect indices, one per byte, with the oldest in the low byte;
    /// zero means empty.
    /// </summary>
    private ulong _soundEffectQueue;

    /// <summary>
    /// Opens the device for mono 16-bit PCM. The driver's update rate is not whole (72.8 Hz), so
    /// _updateRate counts updates per 1000 seconds and the per-update sample count is split the
    /// same way.
    /// </summary>
    public WaveOutPlayer()
    {
        _stateLock = new object();
        _availableBuffers = new Queue<int>(_bufferCount);
        _availableBuffersHandle = GCHandle.Alloc(_availableBuffers);
        _opl = new YM3812(_chipClock, _sampleRate);
        _driver = new SoundImagesAudioDriver(_opl);
        _updateRate = (int)(_driver.UpdateRate * 1000);
        // With UpdateRate 72.8, _updateRate is 72800, giving 605 samples and a remainder of 56000,
        // so updates fall 605 or 606 samples apart.
        _samplesPerUpdate = _sampleRate * 1000 / _updateRate;
        _samplesPerUpdateFraction = _sampleRate * 1000 % _updateRate;
        _handle = new WaveOutSafeHandle();
        var format = new WAVEFORMATEX
        {
            wFormatTag = (ushort)PInvoke.WAVE_FORMAT_PCM,
            nChannels = 1,
            nSamplesPerSec = _sampleRate,
            nAvgBytesPerSec = _sampleRate * sizeof(short),
            nBlockAlign = sizeof(short),
            wBitsPerSample = 16
        };
        HWAVEOUT handle;
        ThrowIfError(PInvoke.waveOutOpen(&handle, PInvoke.WAVE_MAPPER, in format,
            (nuint)(nint)Marshal.GetFunctionPointerForDelegate(_callback),
            (nuint)(nint)GCHandle.ToIntPtr(_availableBuffersHandle), MIDI_WAVE_OPEN_TYPE.CALLBACK_FUNCTION));
        _handle.SetHandle(handle);
    }

    ~WaveOutPlayer() => Dispose(false);

    public byte TuneCount => _driver.TuneCount;

    public byte SoundEffectCount => _driver.SoundEffectCount;

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }

    /// <summary>
    /// Disposing stops any playback, waits for Play to report Stopped, then closes the device; it
    /// returns at once if a stop is already under way.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_stateLock)
            {
                if (_state is State.Stopping or State.Disposed) return;
                while (_state == State.Playing)
                {
                    _state = State.Stopping;
                    _ = PInvoke.waveOutReset(_handle.Handle);
                    // Wait releases the lock so Play's last block can set Stopped and pulse.
                    _ = Monitor.Wait(_stateLock);
                }
                if (_state is State.Stopped)
                {
                    _state = State.Disposed;
                    _handle.Dispose();
                }
            }
        }

        if (_availableBuffersHandle.IsAllocated) _availableBuffersHandle.Free();
    }

    /// <summary>
    /// Blocks until playback is stopped and rethrows any error; after a cancelled stop it throws
    /// OperationCanceledException, otherwise it returns normally. Only one Play may run at a time.
    /// </summary>
    public void Play(CancellationToken cancellationToken)
    {
        lock (_stateLock)
        {
            if (_state == State.Disposed) throw new ObjectDisposedException(GetType().FullName);
            if (_state is not State.Stopped) throw new InvalidOperationException("Player is already playing.");
            _state = State.Playing;
        }

        var buffers = new short[_bufferCount][];
        // The headers are pinned because the device keeps pointers to them until it marks them
        // done. The last pin holds the headers, the others the sample buffers.
        var headers = new WAVEHDR[_bufferCount];
        var pins = new GCHandle[_bufferCount + 1];
        pins[_bufferCount] = GCHandle.Alloc(headers, GCHandleType.Pinned);
        try
        {
            int readIndex;
            lock (_availableBuffers)
            {
                // A previous Play leaves every index queued; they are queued anew below.
                _availableBuffers.Clear();
                for (int i = 0; i < _bufferCount; i++)
                {
                    buffers[i] = new short[_bufferLength];
                    pins[i] = GCHandle.Alloc(buffers[i], GCHandleType.Pinned);
                    headers[i] = new()
                    {
                        dwBufferLength = _bufferLength * sizeof(short),
                        dwUser = (nuint)i,
                        dwFlags = 0,
                        dwLoops = 0
                    };
                    // The pointer outlives the fixed statement only because pins[i] keeps the
                    // array pinned.
                    fixed (short* buffer = &buffers[i][0])
                        headers[i].lpData = (byte*)buffer;
                    ThrowIfError(PInvoke.waveOutPrepareHeader(_handle.Handle, ref headers[i],
                        (uint)Unsafe.SizeOf<WAVEHDR>()));
                    _availableBuffers.Enqueue(i);
                }
                readIndex = _availableBuffers.Peek();
            }

            try
            {
                using var cancellationTokenRegistration = cancellationToken.Register(Stop);

                while (true)
                {
                    var buffer = buffers[readIndex];
                    FillBuffer(buffer);

                    ThrowIfError(PInvoke.waveOutWrite(_handle.Handle, ref headers[readIndex], (uint)Unsafe.SizeOf<WAVEHDR>()));

                    lock (_availableBuffers)
                    {
                        // Removes readIndex, which is the head; at start the first two passes find
                        // buffers free, and the third waits for the device to finish buffer 0.
                        _ = _availableBuffers.Dequeue();
                        while (_availableBuffers.Count == 0) Monitor.Wait(_availableBuffers);
                        // A reset returns all pending buffers, so a stop is seen right after the
                        // wake.
                        lock (_stateLock) if (_state is State.Stopping) break;
                        readIndex = _availableBuffers.Peek();
                    }
                }
            }
            catch
            {
                // The reset returns written buffers, so the wait below can end before the
                // exception propagates.
                Stop();
                throw;
            }
            finally
            {
                lock (_availableBuffers)
                {
                    // wait for all remaining buffers to become available, i.e. all sound has been heard
                    // then we know we are done with the buffers
                    while (_availableBuffers.Count != _bufferCount) Monitor.Wait(_availableBuffers);
                }
            }
        }
        finally
        {
            // In the playing path this runs after the wait above, since the device uses headers
            // and samples until it returns them.
            for (int i = 0; i < _bufferCount; i++)
                _ = PInvoke.waveOutUnprepareHeader(_handle.Handle, ref headers[i],
                    (uint)Unsafe.SizeOf<WAVEHDR>());
            foreach (GCHandle pin in pins)
                if (pin.IsAllocated) pin.Free();

            lock (_stateLock)
            {
                _state = State.Stopped;
                Monitor.Pulse(_stateLock);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        void Stop()
        {
            lock (_stateLock)
            {
                if (_state == State.Playing)
                {
                    _state = State.Stopping;
                    _ = PInvoke.waveOutReset(_handle.Handle);
                }
            }
        }
    }

    /// <summary>
    /// Locking the driver keeps these calls from overlapping Update on the playing thread.
    /// </summary>
    public void Load(Stream stream)
    {
        lock (_driver)
            _driver.Load(stream);
    }

    public void Unload()
    {
        lock (_driver)
            _driver.Unload();
    }

    public void PlayTune(byte index)
    {
        lock (_driver)
            _driver.PlayTune(index);
    }

    /// <summary>
    /// Takes effect at the next driver update; the index is dropped when eight are already waiting,
    /// and 0 is never queued.
    /// </summary>
    public void PlaySoundEffect(byte index)
    {
        Enqueue8(ref _soundEffectQueue, index);
    }

    /// <summary>
    /// Converts a nonzero MMSYSERR code into an exception with the system's message text.
    /// </summary>
    private static void ThrowIfError(uint result)
    {
        const int maxLength = (int)PInvoke.MAXERRORLENGTH;

        if (result != PInvoke.MMSYSERR_NOERROR)
        {
            var buffer = new char[maxLength];
            fixed (char* pBuffer = &buffer[0])
                throw new Exception(PInvoke.waveOutGetErrorText(result, pBuffer, (uint)buffer.Length) == PInvoke.MMSYSERR_NOERROR ?
                    new string(pBuffer) :
                    "An error occurred.");
        }
    }

    /// <summary>
    /// Adds value in the lowest free byte. The leading-zero count, rounded down to a multiple of 8,
    /// gives the free bits above the used ones. An empty queue gives 64 and a shift of 0. A queue
    /// holding 0x05 gives 61, which rounds to 56 for a shift of 8, so value 9 makes 0x0905. A full
    /// top byte rounds to 0 and the method returns. The compare-exchange retries if another thread
    /// changed the queue.
    /// </summary>
    private static void Enqueue8(ref ulong queueLocation, byte value)
    {
        ulong initial, update;
        int leadingZeros;
        do
        {
            initial = Volatile.Read(in queueLocation);
            leadingZeros = BitOperations.LeadingZeroCount(initial) & ~7;
            if (leadingZeros is 0) return;
            update = initial | ((ulong)value << (64 - leadingZeros));
        } while (Interlocked.CompareExchange(ref queueLocation, update, initial) != initial);
    }

    /// <summary>
    /// Takes the oldest entry, the low byte, and shifts the rest down: 0x0905 returns 5 and leaves
    /// 0x09; an empty queue returns 0.
    /// </summary>
    private static byte Dequeue8(ref ulong queueLocation)
    {
        ulong initial, update;
        do
        {
            initial = Volatile.Read(in queueLocation);
            if (initial is 0) return (byte)initial;
            update = initial >> 8;
        } while (Interlocked.CompareExchange(ref queueLocation, update, initial) != initial);
        return (byte)initial;
    }

    private delegate void WaveOutProc(HWAVEOUT hWaveOut, uint uMsg, nuint dwInstance, nuint dwParam1, nuint dwParam2);

    /// <summary>
    /// Runs on an audio-system thread. On MM_WOM_DONE, dwParam1 is the finished header, whose
    /// dwUser is its buffer index, and dwInstance is the queue's GCHandle; the index is queued and
    /// Play is woken.
    /// </summary>
    private static void Callback(HWAVEOUT hWaveOut, uint uMsg, nuint dwInstance, nuint dwParam1, nuint dwParam2)
    {
        switch (uMsg)
        {
            case PInvoke.MM_WOM_OPEN or PInvoke.MM_WOM_CLOSE:
                return;
            case PInvoke.MM_WOM_DONE:
                ref var pwh = ref Unsafe.AsRef<WAVEHDR>((void*)dwParam1);
                var queue = (Queue<int>)((GCHandle)(nint)dwInstance).Target;
                lock (queue)
                {
                    queue.Enqueue((int)pwh.dwUser);
                    Monitor.Pulse(queue);
                }
                break;
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Update falls at fixed sample positions whatever the buffer split. Starting from zero with
    /// 605 or 606 samples per update, a 1024-sample buffer gets an update, 605 samples, another
    /// update, then 419 samples, leaving 187.
    /// </summary>
    private void FillBuffer(Span<short> destination)
    {
        while (destination.Length > 0)
        {
            if (_samplesUntilUpdate is 0)
            {
                // Only a queued effect is handed on: the driver keeps a pending effect until an
                // effect channel is free, and a 0 here would drop it.
                byte soundEffect = Dequeue8(ref _soundEffectQueue);
                if (soundEffect is not 0) _driver.PlaySoundEffect(soundEffect);
                lock (_driver)
                    _driver.Update();

                _samplesUntilUpdate += _samplesPerUpdate;
                _samplesUntilUpdateFraction += _samplesPerUpdateFraction;
                if (_samplesUntilUpdateFraction >= _updateRate)
                {
                    _samplesUntilUpdate++;
                    _samplesUntilUpdateFraction -= _updateRate;
                }
            }

            int count = Math.Min(_samplesUntilUpdate, destination.Length);
            _opl.GenerateSamples(destination[..count]);
            destination = destination[count..];
            _samplesUntilUpdate -= count;
        }
    }
}
