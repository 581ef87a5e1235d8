/*
 * Plays OPL music and sound effects from a compressed driver image, writing register values
 * through the IOpl interface. Load decompresses the stream, recognizes one of three layouts,
 * copies channel defaults, a level table and a frequency table, and keeps the tunes area in _data,
 * where all later pointers are resolved. PlayTune and PlaySoundEffect only post requests through
 * volatile fields. Update consumes those requests and then steps each of the nine channels: effect
 * channels advance on every call, and music channels advance only when the shared music countdown
 * reaches zero.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Golems.Data;

namespace Golems.Audio;

internal sealed partial class SoundImagesAudioDriver : IAudioDriver
{
    /// <summary>
    /// ASCII signature that Load requires at a layout's identifier offset before it uses any of
    /// that layout's other offsets.
    /// </summary>
    private static readonly byte[] _expectedIdentifier = Encoding.ASCII.GetBytes("AdLib Music by Sound Images (c) 1991");

    /// <summary>
    /// Known layouts, tried in order by Load. The first one whose signature matches and whose
    /// stored tunes offset equals its TunesOffset is used. Every offset here is into the
    /// decompressed file.
    /// </summary>
    private static readonly VersionInfo[] _versionInfos =
    [
        new(identifierOffset: 241, tunesOffsetOffset: 1201, tuneCountOffset: 1145, soundEffectInstrumentsOffsetOffset: 616, soundEffectsOffsetOffset: 1357, soundEffectCountOffset: 1318, channelsOffset: 1452, outputLevelsOffset: 2215, tunesOffset: 2926, version: 0),
        new(identifierOffset: 235, tunesOffsetOffset: 1112, tuneCountOffset: 1056, soundEffectInstrumentsOffsetOffset: 578, soundEffectsOffsetOffset: 1258, soundEffectCountOffset: 1222, channelsOffset: 1334, outputLevelsOffset: 1973, tunesOffset: 2684, version: 1),
        new(identifierOffset: 235, tunesOffsetOffset: 1110, tuneCountOffset: 1054, soundEffectInstrumentsOffsetOffset: 578, soundEffectsOffsetOffset: 1256, soundEffectCountOffset: 1220, channelsOffset: 1332, outputLevelsOffset: 1516, tunesOffset: 2226, version: 2),
    ];

    private readonly IOpl _opl;
    /// <summary>
    /// Picks the per-layout channel runner and the 0xBD value; it only takes the values 0-2 from
    /// this table, or the default from Unload.
    /// </summary>
    private byte _version;
    private ushort _tunesOffset;  // Relative to file
    /// <summary>
    /// ChangeTune accepts indices 1 through _tuneCount - 1.
    /// </summary>
    private byte _tuneCount;
    private ushort _soundEffectInstrumentsOffset; // Relative to file
    private ushort _soundEffectsOffset;  // Relative to file
    /// <summary>
    /// StartSoundEffect accepts indices 1 through _soundEffectCount - 1; 0 means no request.
    /// </summary>
    private byte _soundEffectCount;
    /// <summary>
    /// Decompressed file from the tunes offset onward, so file offset X is found here at X -
    /// _tunesOffset; empty after Unload.
    /// </summary>
    private byte[] _data;
    private ushort _musicInstrumentsPtr;  // Relative to _tunesOffset
    /// <summary>
    /// Number of Update calls per music step; reloaded into _musicRunDelay whenever that countdown
    /// reaches zero.
    /// </summary>
    private byte _musicRunInterval;
    private byte _musicChannelCount;
    /// <summary>
    /// Decremented by every Update; music channels only step on the call where it reads zero.
    /// </summary>
    private byte _musicRunDelay;
    private bool _musicRunning;
    /// <summary>
    /// Pending tune posted by PlayTune and read by ChangeTune.
    /// </summary>
    private byte _tuneIndex;
    private bool _tuneIndexChanged;
    /// <summary>
    /// Pending effect request. It is cleared to 0 only once a free channel is found, so a request
    /// that finds no free channel is retried on the next Update.
    /// </summary>
    private byte _soundEffectIndex;
    /// <summary>
    /// Music takes slots from 0 upward; sound effects take slots from 8 down to 5.
    /// </summary>
    private readonly Channel[] _channels = new Channel[9];
    /// <summary>
    /// Maps a 7-bit volume to the level bits OR'd into register 0x40.
    /// </summary>
    private readonly byte[] _outputLevels = new byte[128];
    /// <summary>
    /// One f-number per semitone, indexed by KeyOn.
    /// </summary>
    private readonly short[] _fNumbers = new short[12];

    public SoundImagesAudioDriver(IOpl opl)
    {
        _opl = opl;
    }

    /// <summary>
    /// Every delay in this driver is counted in Update calls.
    /// </summary>
    public float UpdateRate => 72.82604f;

    public byte TuneCount => _tuneCount;

    public byte SoundEffectCount => _soundEffectCount;

    /// <summary>
    /// Decompresses the whole stream, then probes each known layout. On a match it copies the
    /// header values and tables, keeps the tunes area, resets the chip and zeroes the music
    /// counters. If no layout matches, InvalidDataException is thrown and no driver field has been
    /// changed.
    /// </summary>
    public void Load(Stream stream)
    {
        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        byte[] decompressedData;
        using (var fileReader = new DatFileReader(stream, false))
        {
            if (!fileReader.TryGetDecompressedLength(out uint decompressedLength))
            {
                throw new EndOfStreamException();
            }
            // Every stored pointer is a ushort, so 65536 bytes is the largest image accepted.
            if (decompressedLength > ushort.MaxValue + 1)
            {
                throw new InvalidDataException();
            }
            decompressedData = new byte[(int)decompressedLength];
            fileReader.Decompress(decompressedData.AsSpan());
        }
        foreach (VersionInfo versionInfo in _versionInfos)
        {
            // Requiring the file to reach the tunes offset also keeps this layout's signature,
            // header, channel and table reads inside the array.
            if (decompressedData.Length >= versionInfo.TunesOffset)
            {
                ushort identifierOffset = versionInfo.IdentifierOffset;
                ReadOnlySpan<byte> identifier = decompressedData.AsSpan(identifierOffset, _expectedIdentifier.Length);
                if (identifier.SequenceEqual(_expectedIdentifier))
                {
                    ushort tunesOffsetOffset = versionInfo.TunesOffsetOffset;
                    ushort tunesOffset = BinaryPrimitives.ReadUInt16LittleEndian(decompressedData.AsSpan(tunesOffsetOffset));
                    // Second check: the word stored in the file must point exactly to where this
                    // layout's tunes begin.
                    if (tunesOffset == versionInfo.TunesOffset)
                    {
                        _version = versionInfo.Version;
                        _tunesOffset = versionInfo.TunesOffset;
                        ushort tuneCountOffset = versionInfo.TuneCountOffset;
                        _tuneCount = decompressedData[tuneCountOffset];
                        ushort soundEffectInstrumentsOffsetOffset = versionInfo.SoundEffectInstrumentsOffsetOffset;
                        _soundEffectInstrumentsOffset = BinaryPrimitives.ReadUInt16LittleEndian(decompressedData.AsSpan(soundEffectInstrumentsOffsetOffset));
                        ushort soundEffectsOffsetOffset = versionInfo.SoundEffectsOffsetOffset;
                        _soundEffectsOffset = BinaryPrimitives.ReadUInt16LittleEndian(decompressedData.AsSpan(soundEffectsOffsetOffset));
                        ushort soundEffectCountOffset = versionInfo.SoundEffectCountOffset;
                        _soundEffectCount = decompressedData[soundEffectCountOffset];
                        for (int index = 0; index < _channels.Length; index++)
                        {
                            // Nine consecutive 20-byte records. The instrument pointer inside each
                            // record is resolved against the whole decompressed file, not against
                            // _data.
                            _channels[index].ReadFrom(decompressedData, (ushort)(versionInfo.ChannelsOffset + (index * 20)));
                        }
                        for (int index = 0; index < _outputLevels.Length; index++)
                        {
                            _outputLevels[index] = decompressedData[versionInfo.OutputLevelsOffset + index];
                        }
                        // The f-number table directly follows the 128 output levels.
                        ushort fNumbersOffset = (ushort)(versionInfo.OutputLevelsOffset + _outputLevels.Length);
                        for (int index = 0; index < _fNumbers.Length; index++)
                        {
                            // The stride is 32 bytes, so the entries come from words 0, 16, 32 ...
                            // 176 of the table.
                            _fNumbers[index] = BinaryPrimitives.ReadInt16LittleEndian(decompressedData.AsSpan(fNumbersOffset + (index * 16) * 2));
                        }
                        // Example: with tunes at 2926, file byte 3000 becomes _data[74].
                        _data = decompressedData.AsSpan(_tunesOffset).ToArray();
                        ResetChannelRegisters();
                        SetCommonRegisters();
                        _musicInstrumentsPtr = 0;
                        _musicRunInterval = 0;
                        _musicChannelCount = 0;
                        _musicRunDelay = 0;
                        _musicRunning = false;
                        return;
                    }
                }
            }
        }
        throw new InvalidDataException("Sound Images driver was not recognized.");
    }

    /// <summary>
    /// Clears the tables, channels and counters, empties _data, and writes fast release and key-off
    /// to the chip. Pending tune and effect requests are left as they are.
    /// </summary>
    public void Unload()
    {
        _version = default;
        _tunesOffset = default;
        _tuneCount = default;
        _soundEffectInstrumentsOffset = default;
        _soundEffectsOffset = default;
        _soundEffectCount = default;
        for (int index = 0; index < _channels.Length; index++)
        {
            _channels[index] = default;
        }
        for (int index = 0; index < _outputLevels.Length; index++)
        {
            _outputLevels[index] = default;
        }
        for (int index = 0; index < _fNumbers.Length; index++)
        {
            _fNumbers[index] = default;
        }
        _data = [];
        ResetChannelRegisters();
        _musicInstrumentsPtr = default;
        _musicRunInterval = default;
        _musicChannelCount = default;
        _musicRunDelay = default;
        _musicRunning = default;
    }

    /// <summary>
    /// Takes effect on the next Update. Index 0, or any index at or above TuneCount, stops the
    /// current tune without starting another.
    /// </summary>
    public void PlayTune(byte index)
    {
        Volatile.Write(ref _tuneIndex, index);
        // Written after the index, so once ChangeTune's Volatile.Read sees the flag, it also sees
        // the new index.
        Volatile.Write(ref _tuneIndexChanged, true);
    }

    /// <summary>
    /// Replaces any request that has not started yet; 0 cancels it.
    /// </summary>
    public void PlaySoundEffect(byte index)
    {
        Volatile.Write(ref _soundEffectIndex, index);
    }

    /// <summary>
    /// Pending requests are applied before channels are stepped. The countdown drops before the
    /// channel loop and is reloaded after it. Example: with interval 3 it reads 2, 1, then 0 (a
    /// music step) before reloading to 3, so music steps on every third call. An interval of 0
    /// wraps to 255, giving one step per 256 calls. Returns whether a tune is running.
    /// </summary>
    public bool Update()
    {
        ChangeTune();
        StartSoundEffect();
        _musicRunDelay--;
        foreach (ref Channel channel in _channels.AsSpan())
        {
            UpdateChannel(ref channel);
        }
        if (_musicRunDelay == 0)
        {
            _musicRunDelay = _musicRunInterval;
        }
        return _musicRunning;
    }

    /// <summary>
    /// Writes 0x0F (sustain level 0, fastest release) to the 0x80 register of all 18 operators,
    /// whose offsets are 0x00-0x05, 0x08-0x0D and 0x10-0x15. Then it clears each channel's 0xB0
    /// register, which drops key-on, the block and the high f-number bits.
    /// </summary>
    private void ResetChannelRegisters()
    {
        for (int index = 0; index < 6; index++)
        {
            _opl.WriteRegister((byte)(0x80 + index), 0x0F);
            _opl.WriteRegister((byte)(0x88 + index), 0x0F);
            _opl.WriteRegister((byte)(0x90 + index), 0x0F);
        }
        for (int index = 0; index < 9; index++)
        {
            _opl.WriteRegister((byte)(0xB0 + index), 0x00);
        }
    }

    /// <summary>
    /// Global OPL2 setup. Bit 5 of 0x01 enables waveform selection. 0xBD sets both deep tremolo and
    /// deep vibrato bits (0xC0) or neither, and rhythm mode stays off either way. 0x08 is cleared.
    /// </summary>
    private void SetCommonRegisters()
    {
        _opl.WriteRegister(0x01, 0x20);
        switch (_version)
        {
            case 0:
            case 2:
                _opl.WriteRegister(0xBD, 0xC0);
                break;
            case 1:
                _opl.WriteRegister(0xBD, 0x00);
                break;
            default:
                throw new UnreachableException();
        }
        _opl.WriteRegister(0x08, 0x00);
    }

    /// <summary>
    /// Acts only on a request from PlayTune. Each channel of the previous tune is keyed off, given
    /// fast release on both operators and freed. The new tune's header is then located through the
    /// table at the start of _data, which holds file-relative pointers. The header holds the
    /// instrument table at +2, the step interval at +4, the channel count at +5 and the sequence
    /// pointers from +6.
    /// </summary>
    private void ChangeTune()
    {
        if (!Volatile.Read(in _tuneIndexChanged))
        {
            return;
        }
        // Cleared before the index is read, so a PlayTune that arrives in between is handled on
        // the next Update rather than lost.
        Volatile.Write(ref _tuneIndexChanged, false);
        uint tuneIndex = Volatile.Read(in _tuneIndex);
        for (byte index = 0; index < _musicChannelCount; index++)
        {
            ref Channel channel = ref _channels[index];
            KeyOff(in channel);
            _opl.WriteRegister((byte)(0x80 + channel.LoOpIndex), 0x0F);
            _opl.WriteRegister((byte)(0x80 + channel.HiOpIndex), 0x0F);
            channel.Used = ChannelUse.None;
        }
        _musicRunning = false;
        // The table is indexed from 1: index 1 reads the pointer at _data[0]. Example: an entry of
        // 3100 with tunes at 2926 gives a header at 174.
        if (tuneIndex == 0 || tuneIndex >= _tuneCount)
        {
            return;
        }
        _musicRunning = true;
        ushort musicRunPtr = (ushort)(ReadU16((tuneIndex - 1) * 2) - _tunesOffset);
        _musicInstrumentsPtr = ReadU16(musicRunPtr + 2u);
        _musicRunInterval = ReadU8(musicRunPtr + 4u);
        _musicChannelCount = ReadU8(musicRunPtr + 5u);
        uint channelTablePtr = musicRunPtr + 6u;
        for (uint index = 0; index < _musicChannelCount; index++)
        {
            ref Channel channel = ref _channels[index];
            // Each sequence starts with its first pattern pointer; the channel keeps the position
            // after it for AdvanceSequence.
            uint sequencePtr = ReadU16(channelTablePtr + (index * 2));
            ushort firstPatternPtr = ReadU16(sequencePtr);
            sequencePtr += 2;
            channel.SequencePtr = (ushort)sequencePtr;
            channel.PatternPtr = firstPatternPtr;
            // A RunDelay of 1 together with a countdown of 1 makes the next Update run an event on
            // every tune channel at once.
            channel.RunDelay = 1;
            channel.Used = ChannelUse.Music;
        }
        _musicRunDelay = 1;
    }

    /// <summary>
    /// Starts the pending effect on the highest free channel among 8 down to 5; channels 0-4 are
    /// never taken. Effect numbers index the table directly, and both the table address and its
    /// entries are shifted by _tunesOffset. The first event runs at once, and the same Update then
    /// also counts down that channel's RunDelay once.
    /// </summary>
    private void StartSoundEffect()
    {
        byte soundEffectIndex = Volatile.Read(in _soundEffectIndex);
        if (soundEffectIndex == 0 || soundEffectIndex >= _soundEffectCount)
        {
            return;
        }
        for (int index = _channels.Length - 1; index > 4; index--)
        {
            ref Channel channel = ref _channels[index];
            if (channel.Used == ChannelUse.None)
            {
                Volatile.Write(ref _soundEffectIndex, 0);
                uint soundEffectsPtr = _soundEffectsOffset - (uint)_tunesOffset;
                uint soundEffectPtr = ReadU16(soundEffectsPtr + (soundEffectIndex * 2u)) - (uint)_tunesOffset;
                channel.PatternPtr = (ushort)soundEffectPtr;
                channel.Used = ChannelUse.SoundEffect;
                channel.NoteSlide = 0;
                RunChannel(ref channel);
                break;
            }
        }
    }

    /// <summary>
    /// Free channels are skipped. A counted tick either runs the next event, once RunDelay reaches
    /// zero, or applies NoteSlide through KeyOn. In that second case it may also release the note
    /// early, when the remaining RunDelay equals the instrument's KeyOffRunDelay and the byte at
    /// PatternPtr is not 130.
    /// </summary>
    private void UpdateChannel(ref Channel channel)
    {
        if (channel.Used == ChannelUse.None)
        {
            return;
        }
        if (channel.Used == ChannelUse.SoundEffect || _musicRunDelay == 0)
        {
            channel.RunDelay--;
            if (channel.RunDelay == 0)
            {
                RunChannel(ref channel);
            }
            else
            {
                if (channel.NoteSlide != 0)
                {
                    channel.Note += channel.NoteSlide;
                    KeyOn(ref channel);
                }
                uint patternPtr = channel.PatternPtr;
                // Example: with KeyOffRunDelay 2 and a fresh RunDelay of 6, the ticks leave 5, 4,
                // 3 and 2, and key-off happens at 2, two ticks before the next event.
                if ((ReadU8(patternPtr) != 130) && (channel.Instrument.KeyOffRunDelay == channel.RunDelay))
                {
                    KeyOff(in channel);
                    channel.NoteSlide = 0;
                }
            }
        }
    }

    /// <summary>
    /// The default branch throws for any version outside 0-2.
    /// </summary>
    private void RunChannel(ref Channel channel)
    {
        switch (_version)
        {
            case 0:
                RunChannelVersion0(ref channel);
                break;
            case 1:
                RunChannelVersion1(ref channel);
                break;
            case 2:
                RunChannelVersion2(ref channel);
                break;
            default:
                throw new UnreachableException();
        }
    }

    /// <summary>
    /// Moves the channel to its next pattern and returns that pattern's pointer. A zero entry is a
    /// jump: the word after it is a new sequence position, whose first entry becomes the pattern.
    /// Example: in a sequence A, B, 0, S where S is the sequence's own start, the calls after A
    /// return B, then A again.
    /// </summary>
    private ushort AdvanceSequence(ref Channel channel)
    {
        ushort patternPtr;
        uint sequencePtr = channel.SequencePtr;
        ushort nextPatternPtr = ReadU16(sequencePtr);
        sequencePtr += 2;
        if (nextPatternPtr == 0)
        {
            sequencePtr = ReadU16(sequencePtr);
            patternPtr = ReadU16(sequencePtr);
            sequencePtr += 2;
            channel.SequencePtr = (ushort)sequencePtr;
            channel.PatternPtr = patternPtr;
        }
        else
        {
            patternPtr = nextPatternPtr;
            channel.SequencePtr = (ushort)sequencePtr;
            channel.PatternPtr = patternPtr;
        }
        return patternPtr;
    }

    /// <summary>
    /// Records the volume in the channel and rewrites the level registers of both operators.
    /// </summary>
    private void SetVolume(ref Channel channel, byte volume)
    {
        channel.LoOpVolume = volume;
        ref Instrument instrument = ref channel.Instrument;
        byte loOpIndex = channel.LoOpIndex;
        byte hiOpIndex = channel.HiOpIndex;
        // The low operator's level comes from bits 4-5 of the scaling byte moved to bits 6-7 of
        // register 0x40; the high operator uses bits 0-1 shifted up.
        byte loOpVolumeOutput = _outputLevels[volume & 127];
        _opl.WriteRegister((byte)(0x40 + loOpIndex), (byte)((instrument.KeyScalingOfLevels << 2 & 0xC0) | loOpVolumeOutput));
        // This level is the instrument's base volume plus the channel's offset, wrapped to a byte
        // and then masked to 7 bits. Example: 100 + 200 = 300 becomes 44.
        byte hiOpVolume = (byte)(channel.HiOpVolumeOffset + instrument.LoOpVolume);
        byte hiOpVolumeOutput = _outputLevels[hiOpVolume & 127];
        _opl.WriteRegister((byte)(0x40 + hiOpIndex), (byte)((instrument.KeyScalingOfLevels << 6) | hiOpVolumeOutput));
    }

    /// <summary>
    /// Loads a 16-byte record, so instrument 3 sits at table + 48. Music channels use the tune's
    /// instrument table; other channels use the effect instrument table converted to a _data
    /// offset.
    /// </summary>
    private void ChangeInstrument(ref Channel channel, byte instrumentIndex)
    {
        ushort instrumentsOffset = channel.Used == ChannelUse.Music ? _musicInstrumentsPtr : (ushort)(_soundEffectInstrumentsOffset - _tunesOffset);
        instrumentsOffset += (ushort)(instrumentIndex * 16);
        ref Instrument instrument = ref channel.Instrument;
        instrument.ReadFrom(_data, instrumentsOffset);
        byte loOpIndex = channel.LoOpIndex;
        byte hiOpIndex = channel.HiOpIndex;
        // OPL2 bases: 0x60 is attack/decay, 0x80 sustain/release, 0xE0 waveform, 0xC0 per-channel
        // feedback/connection, and 0x20 per-operator tremolo, vibrato, sustain, key scaling and
        // multiplier.
        _opl.WriteRegister((byte)(0x60 + loOpIndex), instrument.LoOp60);
        _opl.WriteRegister((byte)(0x60 + hiOpIndex), instrument.HiOp60);
        _opl.WriteRegister((byte)(0x80 + loOpIndex), instrument.LoOp80);
        _opl.WriteRegister((byte)(0x80 + hiOpIndex), instrument.HiOp80);
        _opl.WriteRegister((byte)(0xE0 + loOpIndex), instrument.LoOpE0);
        _opl.WriteRegister((byte)(0xE0 + hiOpIndex), instrument.HiOpE0);
        _opl.WriteRegister((byte)(0xC0 + channel.ChannelIndex), instrument.ChC0);
        _opl.WriteRegister((byte)(0x20 + loOpIndex), instrument.LoOp20);
        _opl.WriteRegister((byte)(0x20 + hiOpIndex), instrument.HiOp20);
        // The channel takes the instrument's note base, base volume and high operator offset. The
        // levels are then written as SetVolume would write them with the instrument's own volume.
        channel.NoteBase = instrument.NoteBase;
        channel.LoOpVolume = instrument.LoOpVolume;
        int loOpVolumeOutput = _outputLevels[channel.LoOpVolume & 127];
        _opl.WriteRegister((byte)(0x40 + loOpIndex), (byte)((instrument.KeyScalingOfLevels << 2 & 0xC0) | loOpVolumeOutput));
        channel.HiOpVolumeOffset = instrument.HiOpVolumeOffset;
        byte hiOpVolume = (byte)(channel.HiOpVolumeOffset + instrument.LoOpVolume);
        byte hiOpVolumeOutput = _outputLevels[hiOpVolume & 127];
        _opl.WriteRegister((byte)(0x40 + hiOpIndex), (byte)((instrument.KeyScalingOfLevels << 6) | hiOpVolumeOutput));
    }

    /// <summary>
    /// Rewrites the cached 0xB0 value without bit 5, so the block and f-number stay and only the
    /// note is released. The cache comes from the last KeyOn, or from the channel record read in
    /// Load.
    /// </summary>
    private void KeyOff(in Channel channel)
    {
        _opl.WriteRegister(channel.KeyOffAddress, channel.KeyOffData);
    }

    private void KeyOn(ref Channel channel)
    {
        // The sum is truncated to a signed byte, so values outside -128..127 wrap.
        sbyte noteValue = (sbyte)(channel.Note + channel.NoteBase + 4);
        int octave = noteValue / 12;
        int noteIndex = noteValue % 12;
        // C# division truncates toward zero. Example: -6 gives octave 0 with remainder -6, which
        // is corrected to octave -1, note 6.
        if (noteIndex < 0)
        {
            // Two's complement modulo done manually 
            octave--;
            noteIndex += 12;
        }
        short fNumber = _fNumbers[noteIndex];
        // When a table entry has its sign bit set, the computed octave is used as the block;
        // otherwise the block is one lower.
        int normalizedOctave = fNumber < 0 ? octave : octave - 1;
        // Below block 0 the 10-bit f-number is halved once per missing octave instead. Example:
        // block -2 shifts it right by 2 and uses block 0.
        if (normalizedOctave < 0)
        {
            fNumber &= 0x3FF;
            fNumber >>= -normalizedOctave;
            normalizedOctave = 0;
        }
        _opl.WriteRegister((byte)(0xA0 + channel.ChannelIndex), (byte)fNumber);
        channel.KeyOffAddress = (byte)(0xB0 + channel.ChannelIndex);
        // Bits 2-4 hold the block, and bits 0-1 hold the top two f-number bits.
        channel.KeyOffData = (byte)((normalizedOctave << 2) | ((fNumber >> 8) & 0x03));
        _opl.WriteRegister(channel.KeyOffAddress, (byte)(0x20 | channel.KeyOffData));  // Only set Key On; keep others
    }

    /// <summary>
    /// Any pointer past the end of _data yields 0.
    /// </summary>
    private byte ReadU8(uint ptr)
    {
        return ptr < _data.Length ? _data[ptr] : default;
    }

    /// <summary>
    /// Little-endian. Past the end it yields 0, and at the last byte only the low byte is returned.
    /// </summary>
    private ushort ReadU16(uint ptr)
    {
        if (ptr < _data.Length)
        {
            byte lo = _data[ptr];
            return ptr + 1 < _data.Length ? (ushort)(_data[ptr + 1] << 8 | lo) : lo;
        }
        else
        {
            return default;
        }
    }

    /// <summary>
    /// Offsets of one layout's header words and tables in the decompressed file. Fields ending in
    /// OffsetOffset locate words that hold further offsets. TunesOffset is both the value the file
    /// must store at TunesOffsetOffset and the point where _data begins.
    /// </summary>
    private readonly struct VersionInfo
    {
        public readonly ushort IdentifierOffset;
        public readonly ushort TunesOffsetOffset;
        public readonly ushort TuneCountOffset;
        public readonly ushort SoundEffectInstrumentsOffsetOffset;
        public readonly ushort SoundEffectsOffsetOffset;
        public readonly ushort SoundEffectCountOffset;
        public readonly ushort ChannelsOffset;
        public readonly ushort OutputLevelsOffset;
        public readonly ushort TunesOffset;
        public readonly byte Version;

        public VersionInfo(ushort identifierOffset,
                           ushort tunesOffsetOffset,
                           ushort tuneCountOffset,
                           ushort soundEffectInstrumentsOffsetOffset,
                           ushort soundEffectsOffsetOffset,
                           ushort soundEffectCountOffset,
                           ushort channelsOffset,
                           ushort outputLevelsOffset,
                           ushort tunesOffset,
                           byte version)
        {
            IdentifierOffset = identifierOffset;
            TunesOffsetOffset = tunesOffsetOffset;
            TuneCountOffset = tuneCountOffset;
            SoundEffectInstrumentsOffsetOffset = soundEffectInstrumentsOffsetOffset;
            SoundEffectsOffsetOffset = soundEffectsOffsetOffset;
            SoundEffectCountOffset = soundEffectCountOffset;
            ChannelsOffset = channelsOffset;
            OutputLevelsOffset = outputLevelsOffset;
            TunesOffset = tunesOffset;
            Version = version;
        }
    }

    /// <summary>
    /// Kept by reference in _channels. LoOpIndex and HiOpIndex are added to operator register
    /// bases, and ChannelIndex to 0xA0, 0xB0 and 0xC0. RunDelay counts ticks until the next event.
    /// </summary>
    private struct Channel
    {
        public sbyte Note;
        public byte RunDelay;
        public Instrument Instrument;
        public byte LoOpIndex;
        public byte HiOpIndex;
        public byte ChannelIndex;
        public byte KeyOffAddress;
        public byte KeyOffData;
        public ushort SequencePtr;
        public ushort PatternPtr;
        public byte LoOpVolume;
        public byte HiOpVolumeOffset;
        public ChannelUse Used;
        public byte RunInterval;
        public sbyte NoteBase;
        public sbyte NoteSlide;

        /// <summary>
        /// Fills the channel from a 20-byte record with direct indexing. The instrument is read
        /// through the pointer at +2, and byte +4 is read but not kept.
        /// </summary>
        public void ReadFrom(byte[] data, ushort ptr)
        {
            Note = (sbyte)data[ptr];
            RunDelay = data[ptr + 1];
            Instrument.ReadFrom(data, BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(ptr + 2)));
            _ = data[ptr + 4];
            LoOpIndex = data[ptr + 5];
            HiOpIndex = data[ptr + 6];
            ChannelIndex = data[ptr + 7];
            KeyOffAddress = data[ptr + 8];
            KeyOffData = data[ptr + 9];
            SequencePtr = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(ptr + 10));
            PatternPtr = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(ptr + 12));
            LoOpVolume = data[ptr + 14];
            HiOpVolumeOffset = data[ptr + 15];
            Used = (ChannelUse)data[ptr + 16];
            RunInterval = data[ptr + 17];
            NoteBase = (sbyte)data[ptr + 18];
            NoteSlide = (sbyte)data[ptr + 19];
        }
    }

    /// <summary>
    /// Register values for both operators and the channel, followed by the note base, base volume,
    /// high operator offset, key-scaling bits and the tick count used for early key-off.
    /// </summary>
    private struct Instrument
    {
        public byte LoOp60;
        public byte HiOp60;
        public byte LoOp80;
        public byte HiOp80;
        public byte LoOp20;
        public byte HiOp20;
        public byte LoOpE0;
        public byte HiOpE0;
        public sbyte NoteBase;
        public byte ChC0;
        public byte LoOpVolume;
        public byte HiOpVolumeOffset;
        public byte KeyScalingOfLevels;
        public byte KeyOffRunDelay;

        /// <summary>
        /// Bytes cut off by the end of the data read as zero; bytes 13 and 15 are read but not
        /// kept.
        /// </summary>
        public void ReadFrom(byte[] data, ushort ptr)
        {
            LoOp60 = ReadU8(data, ptr);
            HiOp60 = ReadU8(data, ptr + 1u);
            LoOp80 = ReadU8(data, ptr + 2u);
            HiOp80 = ReadU8(data, ptr + 3u);
            LoOp20 = ReadU8(data, ptr + 4u);
            HiOp20 = ReadU8(data, ptr + 5u);
            LoOpE0 = ReadU8(data, ptr + 6u);
            HiOpE0 = ReadU8(data, ptr + 7u);
            NoteBase = ReadS8(data, ptr + 8u);
            ChC0 = ReadU8(data, ptr + 9u);
            LoOpVolume = ReadU8(data, ptr + 10u);
            HiOpVolumeOffset = ReadU8(data, ptr + 11u);
            KeyScalingOfLevels = ReadU8(data, ptr + 12u);
            _ = ReadU8(data, ptr + 13u);
            KeyOffRunDelay = ReadU8(data, ptr + 14u);
            _ = ReadU8(data, ptr + 15u);
        }

        internal static byte ReadU8(byte[] data, uint ptr)
        {
            return ptr < data.Length ? data[ptr] : default;
        }

        /// <summary>
        /// Reinterprets the byte as signed, so 0xFF becomes -1.
        /// </summary>
        internal static sbyte ReadS8(byte[] data, uint ptr)
        {
            return (sbyte)ReadU8(data, ptr);
        }
    }

    /// <summary>
    /// Effects only take free channels, while ChangeTune marks its channels as Music whatever their
    /// previous owner.
    /// </summary>
    private enum ChannelUse : byte
    {
        None,
        Music,
        SoundEffect
    }
}
