/*
 * Wraps a pinned byte array as an 8-bit indexed GDI+ Bitmap that shares that memory, so each byte
 * in Pixels is a palette index shown without copying. Lifetime handling follows the 32-bit
 * wrapper: a weak table ties the array to the Bitmap, and Dispose or the finalizer frees the pin.
 */
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Golems.WinForms.Drawing;

internal sealed class ManagedBitmap8 : IDisposable
{
    private static readonly ConditionalWeakTable<Bitmap, Array> _keepAliveTable = new();

    public readonly byte[] Pixels;
    public readonly Bitmap Bitmap;

    private GCHandle _pixelsHandle;

    public ManagedBitmap8(int width, int height)
    {
        Pixels = GC.AllocateArray<byte>(width * height, pinned: true);
        _pixelsHandle = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
        var pixelsAddress = _pixelsHandle.AddrOfPinnedObject();

        // Stride equals width in bytes, so rows are packed with no padding and there is no
        // separate pitch.
        Bitmap = new(width, height, width, PixelFormat.Format8bppIndexed, pixelsAddress);
        _keepAliveTable.Add(Bitmap, Pixels);
    }

    ~ManagedBitmap8()
    {
        Dispose(disposing: false);
    }

    public static implicit operator Bitmap(ManagedBitmap8 value) => value.Bitmap;

    public int Width => Bitmap.Width;

    public int Height => Bitmap.Height;

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        if (!_pixelsHandle.IsAllocated)
            return;

        if (disposing)
            Bitmap.Dispose();
        _pixelsHandle.Free();
        _pixelsHandle = default;
    }
}
