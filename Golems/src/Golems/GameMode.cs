namespace Golems;

/// <summary>
/// Game mode.
/// </summary>
enum GameMode : byte
{
    /// <summary>
    /// Values are stored as bytes, so reordering changes any stored mode.
    /// </summary>
    Original,
    OhNo,
    Holiday,
    Golems,
}
