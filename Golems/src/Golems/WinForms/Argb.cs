using System.Runtime.CompilerServices;
using Golems.Data;

namespace Golems.WinForms;

/// <summary>
/// Converts palette entries to 32-bit pixels for the bitmaps.
/// </summary>
internal static class Argb
{
	public static uint[] ToArgb(this ReadOnlySpan<VgaColor> colors)
	{
		var result = new uint[colors.Length];
		for (var i = 0; i < colors.Length; i++)
			result[i] = colors[i].ToArgb();
		return result;
	}

	public static uint ToArgb(this VgaColor color)
		=> 0xff00_0000 | ((uint)color.R8 << 16) | ((uint)color.G8 << 8) | color.B8;

	public static uint ToArgb(this EgaColor color)
		=> 0xff00_0000 | ((uint)EgaComponent(color.Rgb, 2) << 16) | ((uint)EgaComponent(color.Rgb, 1) << 8) | EgaComponent(color.Rgb, 0);

	/// <summary>
	/// Takes the top 6 bits of each component, the inverse of <see cref="VgaColor.R8"/>.
	/// </summary>
	public static VgaColor[] ToVgaColor(ReadOnlySpan<uint> colors)
	{
		var result = new VgaColor[colors.Length];
		for (var i = 0; i < colors.Length; i++)
			result[i] = new((byte)((colors[i] >> 18) & 0x3f), (byte)((colors[i] >> 10) & 0x3f), (byte)((colors[i] >> 2) & 0x3f));
		return result;
	}

	/// <summary>
	/// Takes each component to the nearest of the four EGA levels 0x00, 0x55, 0xaa and 0xff.
	/// </summary>
	public static EgaColor[] ToEgaColor(ReadOnlySpan<uint> colors)
	{
		var result = new EgaColor[colors.Length];
		for (var i = 0; i < colors.Length; i++)
		{
			var rgb = 0;
			for (var bit = 0; bit < 3; bit++)
			{
				// Level 0-3 is two thirds (bit) times 2 plus one third (bit + 3): level 2 is 0xaa.
				var level = ((int)(colors[i] >> (bit * 8) & 0xff) + 42) / 85;
				rgb |= (level >> 1) << bit | (level & 1) << (bit + 3);
			}
			result[i] = new((byte)rgb);
		}
		return result;
	}

	/// <summary>
	/// Finds for each colour the EGA colour whose CGA-compatible form is nearest to it, preferring
	/// a colour that is its own CGA-compatible form, so that white gives 63.
	/// </summary>
	public static EgaColor[] ToEgaColorFromCgaCompatible(ReadOnlySpan<uint> colors)
	{
		var result = new EgaColor[colors.Length];
		for (var i = 0; i < colors.Length; i++)
		{
			var bestScore = int.MaxValue;
			for (var rgb = 0; rgb < 64; rgb++)
			{
				var color = new EgaColor((byte)rgb);
				var cga = color.ToCgaCompatible();
				var score = Distance(cga.ToArgb(), colors[i]) * 2 + (cga.Rgb == rgb ? 0 : 1);
				if (score < bestScore)
				{
					bestScore = score;
					result[i] = color;
				}
			}
		}
		return result;
	}

	/// <summary>
	/// The squared distance between the RGB parts of two colours.
	/// </summary>
	internal static int Distance(uint x, uint y)
	{
		var distance = 0;
		for (var shift = 0; shift < 24; shift += 8)
		{
			var d = (int)(x >> shift & 0xff) - (int)(y >> shift & 0xff);
			distance += d * d;
		}
		return distance;
	}

	// Bit n of the register is two thirds and bit n + 3 one third of a component.
	private static byte EgaComponent(byte rgb, int bit)
		=> (byte)(((rgb >> bit) & 1) * 0xaa + ((rgb >> (bit + 3)) & 1) * 0x55);
}
