// Pattern commands. A channel's pattern is a run of bytes read from its PatternPtr. Each run reads
// commands until one of them leaves the channel waiting (a note, a rest or a hold), then stores
// the position of the next byte back in PatternPtr, where UpdateChannel looks for a hold.
//
//   0..127   note: the previous note is released, Note = the byte, key on; wait RunInterval ticks
//   128      end of pattern: music goes on with the next pattern of the channel's sequence; an
//            effect is released and its channel freed
//   129      rest: key off; wait RunInterval ticks
//   130      hold: the note sounds on for another RunInterval ticks (UpdateChannel does not
//            release a note whose next byte is a hold)
//   131 i    instrument i: the tune's instrument table for music, the effect table for effects
//   132 v    volume v
//   133 t    RunInterval = t: the length of the following notes, rests and holds, in music ticks
//            for music and in updates for effects
//   134 s    NoteSlide = s (signed): the note moves by s on every tick until it is released
//
// Any other byte is skipped. All three driver versions read this one format.

namespace Golems.Audio;

internal sealed partial class SoundImagesAudioDriver
{
    private void RunChannelVersion0(ref Channel channel) => RunPattern(ref channel);

    private void RunChannelVersion1(ref Channel channel) => RunPattern(ref channel);

    private void RunChannelVersion2(ref Channel channel) => RunPattern(ref channel);

    private void RunPattern(ref Channel channel)
    {
        uint ptr = channel.PatternPtr;
        while (true)
        {
            byte command = ReadU8(ptr++);
            switch (command)
            {
                case < 128:
                    KeyOff(in channel);
                    channel.Note = (sbyte)command;
                    KeyOn(ref channel);
                    break;
                case 128:
                    if (channel.Used == ChannelUse.Music)
                    {
                        ptr = AdvanceSequence(ref channel);
                        continue;
                    }
                    KeyOff(in channel);
                    channel.Used = ChannelUse.None;
                    return;
                case 129:
                    KeyOff(in channel);
                    channel.NoteSlide = 0;
                    break;
                case 130:
                    break;
                case 131:
                    ChangeInstrument(ref channel, ReadU8(ptr++));
                    continue;
                case 132:
                    SetVolume(ref channel, ReadU8(ptr++));
                    continue;
                case 133:
                    channel.RunInterval = ReadU8(ptr++);
                    continue;
                case 134:
                    channel.NoteSlide = (sbyte)ReadU8(ptr++);
                    continue;
                default:
                    continue;
            }
            channel.RunDelay = channel.RunInterval;
            channel.PatternPtr = (ushort)ptr;
            return;
        }
    }
}
