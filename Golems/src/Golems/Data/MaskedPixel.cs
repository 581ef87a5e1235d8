namespace Golems.Data;

/// <summary>
/// A palette index with its mask: 0xFF opaque, 0x00 transparent.
/// </summary>
internal readonly struct MaskedPixel
{
	public readonly byte Value;
	public readonly byte Mask;

	public MaskedPixel(byte value, byte mask)
	{
		Value = value;
		Mask = mask;
	}
}
