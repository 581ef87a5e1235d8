/*
 * Describes each supported game release as a value that bundles a game mode, a holiday flag, an
 * ordered level id table, the UseOddTable flag and two tune index tables, and exposes the releases
 * as static presets. The presets wrap private static byte arrays with
 * ImmutableCollectionsMarshal.AsImmutableArray, which shares the array rather than copying it, so
 * those arrays must never be written to. Static initializers run in textual order: the arrays
 * first, then Original and OhNo. The later presets read tables from those two, so moving them
 * above would hand them default arrays.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Golems;

internal readonly struct GameVersionInfo
{
	private static readonly byte[] _defaultGolemLevelIds =
		 [
		147, 155, 157, 149, 151, 153, 159, 14, 22, 54, 70, 16, 29, 32, 38,
42, 48, 72, 84, 104, 138, 23, 68, 96, 98, 116, 78, 100, 108, 134, 1,
30, 36, 50, 52, 56, 58, 80, 102, 120, 128, 130, 136, 5, 148, 152, 154,
156, 160, 7, 11, 13, 15, 17, 19, 21, 25, 27, 33, 31, 37, 39, 41, 43,
45, 47, 49, 51, 53, 55, 57, 59, 61, 63, 3, 65, 67, 69, 71, 73, 75, 77,
79, 81, 83, 85, 87, 89, 35, 111, 91, 93, 95, 97, 99, 101, 103, 105, 107,
109, 112, 113, 115, 117, 119, 121, 123, 125, 127, 150, 129, 9, 131,
133, 135, 137, 139, 141, 143, 145,
	];

	private static readonly byte[] _ohNoGolemLevelIds =
		 [
		81, 82, 83, 84, 85, 86, 87, 88, 89, 90, 91, 92, 93, 94, 95, 96, 97,
98, 99, 100, 2, 9, 13, 17, 18, 25, 26, 30, 42, 45, 48, 56, 5, 14,
15, 23, 29, 32, 36, 53, 75, 57, 58, 59, 60, 62, 71, 8, 19, 22, 28,
31, 33, 35, 37, 41, 52, 54, 55, 40, 79, 39, 73, 74, 6, 77, 50, 7,
11, 72, 34, 46, 49, 51, 64, 66, 80, 76, 65, 63, 61, 44, 27, 24, 21,
20, 43, 16, 10, 4, 3, 1, 38, 70, 12, 67, 68, 47, 69, 78,
	];

	private static readonly byte[] _defaultTuneIndexes = [6, 7, 8, 10, 11, 4, 12, 13, 14, 15, 5, 16, 17, 18, 19, 20, 21,];
	private static readonly byte[] _defaultSpecialTuneIndexes = [1, 9, 3, 2,];

	public GameMode GameMode { get; }
	public bool Holiday { get; }
	public ImmutableArray<byte> LevelIds { get; }
	public bool UseOddTable { get; }
	public ImmutableArray<byte> TuneIndexes { get; }
	public ImmutableArray<byte> SpecialTuneIndexes { get; }

	private GameVersionInfo(GameMode gameMode, bool holiday, ImmutableArray<byte> levelIds, bool useOddTable, ImmutableArray<byte> tuneIndexes, ImmutableArray<byte> specialTuneIndexes)
	{
		GameMode = gameMode;
		Holiday = holiday;
		LevelIds = levelIds;
		UseOddTable = useOddTable;
		TuneIndexes = tuneIndexes;
		SpecialTuneIndexes = specialTuneIndexes;
	}

	public static GameVersionInfo Original = new GameVersionInfo(GameMode.Original, false, ImmutableCollectionsMarshal.AsImmutableArray(_defaultGolemLevelIds), true, ImmutableCollectionsMarshal.AsImmutableArray(_defaultTuneIndexes), ImmutableCollectionsMarshal.AsImmutableArray(_defaultSpecialTuneIndexes));
	/// <summary>
	/// A table passed as default is a default ImmutableArray (IsDefault is true), meaning the
	/// release has no such table; callers must check IsDefault before reading Length or items.
	/// </summary>
	public static GameVersionInfo OhNo = new GameVersionInfo(GameMode.OhNo, false, ImmutableCollectionsMarshal.AsImmutableArray(_ohNoGolemLevelIds), false, default, default);
	public static GameVersionInfo Xmas1991Or1992 = new GameVersionInfo(GameMode.Holiday, true, default, false, default, default);
	public static GameVersionInfo Holiday1993Or1994 = new GameVersionInfo(GameMode.Holiday, true, default, false, default, Original.SpecialTuneIndexes);

	/// <summary>
	/// The CD presets reuse the same ImmutableArray instances as Original and OhNo, so they share
	/// storage as well as contents.
	/// </summary>
	public static GameVersionInfo OriginalCD = new GameVersionInfo(GameMode.Holiday, false, Original.LevelIds, true, Original.TuneIndexes, Original.SpecialTuneIndexes);
	public static GameVersionInfo OhNoCD = new GameVersionInfo(GameMode.Holiday, false, OhNo.LevelIds, false, default, default);
}
