namespace Windows.Win32.Graphics.Gdi;

/// <summary>
/// A handle to the region.
/// </summary>
/// <remarks>
/// <para>
/// These are not generated, because some of the P/Invokes are using the explicit
/// return type which is a derived type from the HGDIOBJ you would expect to use.
/// This is from CreateEllipticRgn not being annotated.
/// </para>
/// </remarks>
internal readonly partial struct HRGN
{
    /// <summary>
    /// Lets a region handle be passed where a general GDI object handle is required, wrapping the
    /// same underlying value.
    /// </summary>
    public static unsafe implicit operator HGDIOBJ(HRGN value) => new(value.Value);
}
