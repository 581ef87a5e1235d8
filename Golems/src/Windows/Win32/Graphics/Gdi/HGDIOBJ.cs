namespace Windows.Win32.Graphics.Gdi;

/// <summary>
/// A handle to a GDI object.
/// </summary>
internal readonly struct HGDIOBJ
{
    internal readonly nint Value;

    internal HGDIOBJ(nint value) => Value = value;
}
