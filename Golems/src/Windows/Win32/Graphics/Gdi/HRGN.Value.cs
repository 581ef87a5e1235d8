/*
 * Holds a region handle's raw pointer-sized value, set only at construction.
 */
namespace Windows.Win32.Graphics.Gdi;

internal readonly partial struct HRGN
{
    internal readonly nint Value;

    internal HRGN(nint value) => Value = value;
}
