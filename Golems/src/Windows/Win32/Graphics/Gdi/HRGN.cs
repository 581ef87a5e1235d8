namespace Windows.Win32.Graphics.Gdi;

/// <summary>
/// A handle to the region.
/// </summary>
internal readonly partial struct HRGN
{
    /// <summary>
    /// Lets a region handle be passed where a general GDI object handle is required, wrapping the
    /// same underlying value.
    /// </summary>
    public static unsafe implicit operator HGDIOBJ(HRGN value) => new(value.Value);
}
