/*
 * Builds the control's two pointer images once, when the class is first used, from text pictures
 * read row by row, 16 characters to a row.
 */
using System.Collections.Immutable;
using Golems.Data;

namespace Golems.WinForms;

internal sealed partial class GameControl
{
	/// <summary>
	/// The 16×16 mouse pointers, centred on pixel (8, 8). Drawn pixels take view palette entry 3,
	/// the light common colour; the rest is masked out.
	/// </summary>
	private static class Pointers
	{
		/// <summary>
		/// The arms stop short of the centre, leaving a 5×5 gap around pixel (8, 8).
		/// </summary>
		public static readonly ImmutableArray<MaskedPixel> CrosshairPointerImage = Parse(
			"                " +
			"        #       " +
			"        #       " +
			"        #       " +
			"        #       " +
			"        #       " +
			"                " +
			"                " +
			" #####     #####" +
			"                " +
			"                " +
			"        #       " +
			"        #       " +
			"        #       " +
			"        #       " +
			"        #       ");

		/// <summary>
		/// The same centre gap and shorter arms, inside a square outline from (1, 1) to (15, 15).
		/// </summary>
		public static readonly ImmutableArray<MaskedPixel> SelectionPointerImage = Parse(
			"                " +
			" ###############" +
			" #      #      #" +
			" #      #      #" +
			" #      #      #" +
			" #      #      #" +
			" #             #" +
			" #             #" +
			" #####     #####" +
			" #             #" +
			" #             #" +
			" #      #      #" +
			" #      #      #" +
			" #      #      #" +
			" #      #      #" +
			" ###############");

		/// <summary>
		/// Each character becomes one pixel in row-major order: '#' gives entry 3 with mask 0xFF,
		/// and any other character gives mask 0. So the string's length sets the pixel count, which
		/// is 256 here.
		/// </summary>
		private static ImmutableArray<MaskedPixel> Parse(string image) =>
			[.. image.Select(c => c == '#' ? new MaskedPixel(3, 0xFF) : new MaskedPixel(0, 0))];
	}
}
