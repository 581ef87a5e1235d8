using System.Buffers.Binary;

namespace Golems.Data;

/// <summary>
/// One 28-byte gadget record of a ground file, little-endian:
/// <code>
///  0 ImageOffset (2)    absolute, in the gadget section of the VGA ground file
///  2 MaskOffset (2)     from the start of the image, the same for every frame
///  4 FramesOffset (2)   absolute; frame i starts at FramesOffset + i * FrameLength
///  6 FrameLength (2)
///  8 FrameCount (1)
///  9 StartFrameIndex (1)
/// 10 Animation (1)      GadgetAnimation
/// 11 Width (1)
/// 12 Height (1)
/// 13 Effect (1)
/// 14 EffectX (1)        the effect area, in 4-pixel units from the gadget's position
/// 15 EffectY (1)
/// 16 EffectWidth (1)
/// 17 EffectHeight (1)
/// 18 TrapSound (1)      Sound
/// 19 unused (9)
/// </code>
/// </summary>
internal readonly struct GadgetInfo
{
	public readonly ushort ImageOffset;
	public readonly ushort MaskOffset;
	public readonly ushort FramesOffset;
	public readonly ushort FrameLength;
	public readonly byte FrameCount;
	public readonly byte StartFrameIndex;
	public readonly GadgetAnimation Animation;
	public readonly byte Width;
	public readonly byte Height;
	public readonly Effect Effect;
	public readonly byte EffectX;
	public readonly byte EffectY;
	public readonly byte EffectWidth;
	public readonly byte EffectHeight;
	public readonly Sound TrapSound;

	private GadgetInfo(ReadOnlySpan<byte> source)
	{
		ImageOffset = BinaryPrimitives.ReadUInt16LittleEndian(source);
		MaskOffset = BinaryPrimitives.ReadUInt16LittleEndian(source[2..]);
		FramesOffset = BinaryPrimitives.ReadUInt16LittleEndian(source[4..]);
		FrameLength = BinaryPrimitives.ReadUInt16LittleEndian(source[6..]);
		FrameCount = source[8];
		StartFrameIndex = source[9];
		Animation = (GadgetAnimation)source[10];
		Width = source[11];
		Height = source[12];
		Effect = (Effect)source[13];
		EffectX = source[14];
		EffectY = source[15];
		EffectWidth = source[16];
		EffectHeight = source[17];
		TrapSound = (Sound)source[18];
	}

	public static GadgetInfo ReadFrom(ReadOnlySpan<byte> source)
	{
		return new(source);
	}
}
