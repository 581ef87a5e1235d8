namespace Golems.WinForms.Editors;

/// <summary>
/// The level pixel under the pointer, raised each time the pointer crosses into another one.
/// </summary>
public sealed class PointerMovedEventArgs : EventArgs
{
    public PointerMovedEventArgs(int x, int y)
    {
        X = x;
        Y = y;
    }

    public int X { get; }

    public int Y { get; }
}
