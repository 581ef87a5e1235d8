namespace Golems.Data;

/// <summary>
/// An EGA palette register value, rgbRGB: bits 0-2 are blue, green and red at two thirds, bits 3-5
/// blue, green and red at one third.
/// </summary>
internal readonly struct EgaColor
{
	public readonly byte Rgb;

	public EgaColor(byte rgb)
	{
		Rgb = rgb;
	}

	/// <summary>
	/// The colour as a 200-line display shows it: the one-third green bit is taken as intensity for
	/// all three components, and dark yellow shows as brown.
	/// </summary>
	public EgaColor ToCgaCompatible()
	{
		var rgb = Rgb & 0b000111;
		if ((Rgb & 0b010000) != 0) {
			return new((byte)(rgb | 0b111000));
		}
		return new((byte)(rgb == 0b110 ? 0b010100 : rgb));
	}

	/// <summary>
	/// Reads 8 colours of one byte each.
	/// </summary>
	public static EgaColor[] Read8ColorsFrom(ReadOnlySpan<byte> source)
	{
		var colors = new EgaColor[8];
		for (var i = 0; i < colors.Length; i++) {
			colors[i] = new(source[i]);
		}
		return colors;
	}
}
