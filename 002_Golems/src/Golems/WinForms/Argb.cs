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
}
