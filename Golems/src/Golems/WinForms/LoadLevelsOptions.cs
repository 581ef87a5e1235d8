namespace Golems.WinForms;

/// <summary>
/// How <see cref="GameForm.LoadLevelsAsync"/> takes a list of levels: the game directory that
/// holds the main file (null: only the levels directory), which main file, the level to select and
/// whether to play it.
/// </summary>
internal sealed record LoadLevelsOptions(string? GameDirectoryPath, GameKind GameKind, int LevelIndex, bool Play);
