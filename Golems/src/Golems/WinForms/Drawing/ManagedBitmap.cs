/*
 * Wraps a pinned array of 32-bit premultiplied-ARGB pixels as a GDI+ Bitmap that shares the same
 * memory, so writes to Pixels appear in the Bitmap without copying. Rows are Pitch pixels apart,
 * and Pitch may exceed Width. Clear wipes all or part of the buffer, BlitUnclipped draws
 * palette-indexed images enlarged by a whole-number factor without bounds checks, and Blit copies
 * another ManagedBitmap with clipping and a one-bit alpha test. Dispose or the finalizer releases
 * the pin.
 */
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using Golems.Data;

namespace Golems.WinForms.Drawing;

internal sealed class ManagedBitmap : IDisposable
{
    /// <summary>
    /// Keeps each pixel array reachable while its Bitmap is, even if the wrapper is dropped and
    /// only the Bitmap from the implicit conversion survives.
    /// </summary>
    private static readonly ConditionalWeakTable<Bitmap, Array> _keepAliveTable = new();

    public readonly uint[] Pixels;
    public readonly Bitmap Bitmap;

    private GCHandle _pixelsHandle;

    public ManagedBitmap(int width, int height)
        : this(width, height, width)
    {
    }

    public ManagedBitmap(int width, int height, int pitch)
    {
        Pixels = GC.AllocateArray<uint>(pitch * height, pinned: true);
        _pixelsHandle = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
        var pixelsAddress = _pixelsHandle.AddrOfPinnedObject();

        // Stride is in bytes, so a pitch of 384 pixels gives 1536, and the Bitmap reads straight
        // from the pinned array.
        Bitmap = new(width, height, pitch * sizeof(uint), PixelFormat.Format32bppPArgb, pixelsAddress);
        _keepAliveTable.Add(Bitmap, Pixels);
        Pitch = pitch;
    }

    ~ManagedBitmap()
    {
        Dispose(disposing: false);
    }

    public static implicit operator Bitmap(ManagedBitmap value) => value.Bitmap;

    public int Width => Bitmap.Width;

    public int Height => Bitmap.Height;

    public int Pitch { get; }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer path skips Bitmap.Dispose because that object may already be finalized, and
    /// resetting the handle makes later calls return early.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!_pixelsHandle.IsAllocated)
            return;

        if (disposing)
            Bitmap.Dispose();
        _pixelsHandle.Free();
        _pixelsHandle = default;
    }

    internal void Clear()
        => Pixels.AsSpan().Clear();

    internal void Clear(Rectangle rectangle)
    {
        // Clipping to the bitmap keeps every slice in range, and a rectangle wholly outside yields
        // height zero, so nothing is cleared.
        rectangle = Rectangle.Intersect(rectangle, new(0, 0, Width, Height));

        var x = rectangle.X;
        var y = rectangle.Y;

        var pixels = Pixels.AsSpan();

        var offset = y * Pitch + x;
        var width = rectangle.Width;
        for (var count = rectangle.Height; count > 0; count--)
        {
            pixels.Slice(offset, width).Clear();
            offset += Pitch;
        }
    }

    /// <summary>
    /// The caller must make sure a block of srcWidth*scale by srcHeight*scale pixels fits at (x,
    /// y); otherwise writes land in later rows or indexing throws.
    /// </summary>
    internal void BlitUnclipped(ReadOnlySpan<byte> srcImage, int srcWidth, int srcHeight, uint[] palette, int x, int y, int scale)
    {
        var src = 0;

        var pixels = Pixels;

        var dst = y * Pitch + x;
        var dpitch = (Pitch - srcWidth * scale);

        for (; srcHeight > 0; srcHeight--)
        {
            for (var yp = scale; yp > 0; yp--)
            {
                for (var count = srcWidth; count > 0; count--)
                {
                    var value = palette[srcImage[src]];
                    for (var xp = scale; xp > 0; xp--)
                    {
                        pixels[dst] = value;
                        dst++;
                    }
                    src++;
                }
                dst += dpitch;
                // Rewinds to the start of the row so it is emitted scale times; with scale 2 and
                // srcWidth 3, each source row fills two destination rows of 6 pixels.
                src -= srcWidth;
            }
            src += srcWidth;
        }
    }

    internal void BlitUnclipped(ReadOnlySpan<MaskedPixel> srcImage, int srcWidth, int srcHeight, uint[] palette, int x, int y, int scale)
    {
        var src = 0;

        var pixels = Pixels;

        var dst = y * Pitch + x;
        var dpitch = (Pitch - srcWidth * scale);

        for (; srcHeight > 0; srcHeight--)
        {
            for (var yp = scale; yp > 0; yp--)
            {
                for (var count = srcWidth; count > 0; count--)
                {
                    var sp = srcImage[src];
                    // Shifting the mask's low byte to the top and back with an arithmetic shift
                    // sign-extends it, so 0xFF becomes 0xFFFFFFFF and keeps the colour, while 0
                    // becomes 0, a transparent pixel.
                    var spm = (uint)((int)((uint)sp.Mask << 24) >> 24);
                    var value = palette[sp.Value] & spm;
                    for (var xp = scale; xp > 0; xp--)
                    {
                        pixels[dst] = value;
                        dst++;
                    }
                    src++;
                }
                dst += dpitch;
                src -= srcWidth;
            }
            src += srcWidth;
        }
    }

    internal void Blit(ManagedBitmap srcBitmap, int x, int y)
    {
        var srcPixels = srcBitmap.Pixels;
        var width = srcBitmap.Width;
        var height = srcBitmap.Height;

        var dstPixels = Pixels;
        var bitmapWidth = Width;
        var bitmapHeight = Height;

        var src = 0;
        if (y >= bitmapHeight || y + height <= 0)
            return;

        // Drops rows past the bottom edge: at y 90 with height 20 on a 100-row bitmap, 10 rows
        // remain.
        var overflow = y + height - bitmapHeight;
        if (overflow > 0)
            height -= overflow;

        if (y < 0)
        {
            // Skips the rows above the top edge, a source pitch each.
            src -= y * srcBitmap.Pitch;
            height += y;
            y = 0;
        }

        if (x >= bitmapWidth || x + width <= 0)
            return;

        var spitch = srcBitmap.Pitch - width;
        // Columns cut on the right are added to spitch so src still reaches the next source row;
        // at x 80 with width 30 on 100 columns, 20 pixels are copied and 10 skipped.
        overflow = x + width - bitmapWidth;
        if (overflow > 0)
        {
            width -= overflow;
            spitch += overflow;
        }

        if (x < 0)
        {
            // Left clipping starts later in each source row and copies fewer pixels, and spitch
            // skips the cut columns.
            src -= x;
            width += x;
            spitch -= x;
            x = 0;
        }

        var dst = y * Pitch + x;
        var dpitch = (Pitch - width);

        for (; height > 0; height--)
        {
            for (var xp = 0; xp < width; xp++)
            {
                var sp = srcPixels[src];
                var a = (uint)((int)sp >> 31);
                ref var dp = ref dstPixels[dst];
                // Copies the source pixel only where the top bit of its alpha is set, i.e. 128..255;
                // a becomes 0xFFFFFFFF or 0, so the XOR picks sp or keeps dp.
                dp ^= (dp ^ sp) & a;
                dst++;
                src++;
            }
            dst += dpitch;
            src += spitch;
        }
    }
}
