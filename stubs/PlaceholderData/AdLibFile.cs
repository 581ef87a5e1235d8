// Placeholder ADLIB.DAT: an image in the layout of Sound Images driver version 2 as
// SoundImagesAudioDriver.Load reads it. It holds no driver code, only the tables the driver reads,
// two tunes and nineteen sound effects (slots 1 to 19, one for each Sound) written in the pattern
// commands listed at the top of SoundImagesAudioDriver.Patterns.cs.

using System.Buffers.Binary;
using System.Text;
using Golems.Data;

namespace Golems.PlaceholderData;

internal static class AdLibFile
{
    // Version 2's fixed offsets, as in SoundImagesAudioDriver's version table.
    private const int _identifierOffset = 235;
    private const int _soundEffectInstrumentsOffsetOffset = 578;
    private const int _tuneCountOffset = 1054;
    private const int _tunesOffsetOffset = 1110;
    private const int _soundEffectCountOffset = 1220;
    private const int _soundEffectsOffsetOffset = 1256;
    private const int _channelsOffset = 1332;
    private const int _outputLevelsOffset = 1516;
    private const int _tunesOffset = 2226;

    private const byte _end = 128, _rest = 129, _hold = 130, _instrument = 131, _length = 133, _slide = 134;

    private const int _tuneCount = 3;  // Tune 0 stops the music: two tunes
    private const int _soundEffectCount = 20;  // Slot 0 is never played

    /// <summary>
    /// Operator register offsets of the nine channels' lower operators; the higher ones are 3 on.
    /// </summary>
    private static readonly byte[] _operatorOffsets = [0, 1, 2, 8, 9, 10, 16, 17, 18];

    /// <summary>
    /// F-numbers of the twelve semitones from C, for the block below the note's octave.
    /// </summary>
    private static readonly short[] _fNumbers = [0x157, 0x16B, 0x181, 0x198, 0x1B0, 0x1CA, 0x1E5, 0x202, 0x220, 0x241, 0x263, 0x287];

    /// <summary>
    /// 16-byte instruments (lead, bass, effect): 0x60, 0x80, 0x20 and 0xE0 values of the lower and
    /// higher operator, note base, 0xC0 value, lower operator volume, higher operator volume offset,
    /// key scaling, unused, key-off delay, unused.
    /// </summary>
    private static readonly byte[] _instruments =
    [
        0xF3, 0xF3, 0x25, 0x35, 0x21, 0x21, 0, 0, 0, 0x06, 60, 67, 0, 0, 1, 0,
        0xF4, 0xF4, 0x46, 0x46, 0x21, 0x21, 0, 0, 0, 0x08, 70, 57, 0, 0, 1, 0,
        0xF1, 0xF1, 0x13, 0x13, 0x22, 0x21, 0, 0, 0, 0x0C, 80, 47, 0, 0, 2, 0,
    ];

    public static void Write(Stream stream)
    {
        var image = new byte[8192];
        int end = _tunesOffset;

        Encoding.ASCII.GetBytes("AdLib Music by Sound Images (c) 1991").CopyTo(image, _identifierOffset);
        PutU16(_tunesOffsetOffset, _tunesOffset);
        image[_tuneCountOffset] = _tuneCount;
        image[_soundEffectCountOffset] = _soundEffectCount;
        for (int index = 0; index < 128; index++)
        {
            // Register 0x40 attenuation: volume 127 is the loudest.
            image[_outputLevelsOffset + index] = (byte)(63 - (index / 2));
        }
        for (int index = 0; index < _fNumbers.Length; index++)
        {
            PutU16(_outputLevelsOffset + 128 + (index * 32), _fNumbers[index]);
        }

        // From the tunes offset on: the tune table, the effect table, the instruments.
        int tuneTable = Append(new byte[(_tuneCount - 1) * 2]);
        int soundEffectTable = Append(new byte[_soundEffectCount * 2]);
        int instruments = Append(_instruments);
        PutU16(_soundEffectInstrumentsOffsetOffset, instruments);
        PutU16(_soundEffectsOffsetOffset, soundEffectTable);
        for (int index = 0; index < _operatorOffsets.Length; index++)
        {
            int record = _channelsOffset + (index * 20);
            PutU16(record + 2, instruments);
            image[record + 5] = _operatorOffsets[index];
            image[record + 6] = (byte)(_operatorOffsets[index] + 3);
            image[record + 7] = (byte)index;
            image[record + 8] = (byte)(0xB0 + index);
            image[record + 17] = 1;
        }

        PutU16(tuneTable, AppendTune(instruments, 4,
            [
                [[_instrument, 0, _length, 2, 48, 52, 55, 52, 53, 57, 60, 57, _length, 4, 55, _hold, _rest, _end],
                 [_instrument, 0, _length, 2, 50, 53, 57, 53, 48, 52, 55, 52, _length, 8, 48, _end]],
                [[_instrument, 1, _length, 8, 36, 41, 43, 36, _end]],
            ]));
        PutU16(tuneTable + 2, AppendTune(instruments, 3,
            [
                [[_instrument, 0, _length, 3, 60, 64, 67, 72, 67, 64, _end]],
                [[_instrument, 0, _length, 6, 55, 57, 59, 55, _end]],
                [[_instrument, 1, _length, 12, 36, 43, _end]],
            ]));

        PutU16(soundEffectTable, Append([_end]));
        for (int index = 1; index < _soundEffectCount; index++)
        {
            // Three shapes in turn: a rising slide, a falling slide, a two-note chime.
            byte note = (byte)(40 + index);
            PutU16(soundEffectTable + (index * 2), Append((index % 3) switch
            {
                0 => [_instrument, 2, _length, 12, _slide, 1, note, _end],
                1 => [_instrument, 2, _length, 12, _slide, 0xFF, (byte)(note + 24), _end],
                _ => [_instrument, 0, _length, 6, (byte)(note + 12), (byte)(note + 19), _end],
            }));
        }

        using var writer = new DatFileWriter(stream, leaveOpen: true);
        writer.Compress(image.AsSpan(0, end));

        void PutU16(int offset, int value) => BinaryPrimitives.WriteUInt16LittleEndian(image.AsSpan(offset), (ushort)value);

        // Returns the file offset of the bytes.
        int Append(byte[] bytes)
        {
            bytes.CopyTo(image, end);
            end += bytes.Length;
            return end - bytes.Length;
        }

        // A tune header (unused word, instruments, tick interval, channel count, then one sequence
        // per channel), each sequence its patterns, then 0 and the loop target (its start). Returns
        // the header's file offset; every pointer inside a tune is relative to the tunes offset.
        int AppendTune(int instrumentsOffset, byte tickInterval, byte[][][] channels)
        {
            int header = Append(new byte[6 + (channels.Length * 2)]);
            PutU16(header + 2, instrumentsOffset - _tunesOffset);
            image[header + 4] = tickInterval;
            image[header + 5] = (byte)channels.Length;
            for (int channel = 0; channel < channels.Length; channel++)
            {
                byte[][] patterns = channels[channel];
                int sequence = Append(new byte[(patterns.Length + 2) * 2]);
                PutU16(header + 6 + (channel * 2), sequence - _tunesOffset);
                for (int index = 0; index < patterns.Length; index++)
                {
                    PutU16(sequence + (index * 2), Append(patterns[index]) - _tunesOffset);
                }
                PutU16(sequence + ((patterns.Length + 1) * 2), sequence - _tunesOffset);
            }
            return header;
        }
    }
}
