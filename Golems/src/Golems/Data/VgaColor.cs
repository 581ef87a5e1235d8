namespace Golems.Data;

/// <summary>
/// A VGA DAC colour: three 6-bit components, 0 to 63.
/// </summary>
internal readonly struct VgaColor
{
	public readonly byte R6;
	public readonly byte G6;
	public readonly byte B6;

	public VgaColor(byte r, byte g, byte b)
	{
		R6 = r;
		G6 = g;
		B6 = b;
	}

	/// <summary>
	/// The components scaled to 8 bits, with the top bits repeated below so that 63 gives 255.
	/// </summary>
	public byte R8 => (byte)((R6 << 2) | (R6 >> 4));

	public byte G8 => (byte)((G6 << 2) | (G6 >> 4));

	public byte B8 => (byte)((B6 << 2) | (B6 >> 4));

	/// <summary>
	/// Reads 8 colours of 3 bytes each, red, green, blue.
	/// </summary>
	public static VgaColor[] Read8ColorsFrom(ReadOnlySpan<byte> source)
	{
		var colors = new VgaColor[8];
		for (var i = 0; i < colors.Length; i++) {
			colors[i] = new(source[i * 3], source[i * 3 + 1], source[i * 3 + 2]);
		}
		return colors;
	}
}
