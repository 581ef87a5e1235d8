/*
 * Wraps a pinned uint pixel array as a 32-bit GDI+ Bitmap that reads that memory directly, so
 * writes to Pixels show up in Bitmap with no copy step. Pitch is counted in pixels, and pixel (x,
 * y) is Pixels[y * Pitch + x]. Clear and DrawRectangle clip against Width and Height. The two
 * BlitUnclipped overloads expand palette-indexed sources by an integer scale and do no clipping.
 * Blit copies another ManagedBitmap with clipping and copies only pixels whose top bit is set.
 * Disposal frees the pin, and the Bitmap is disposed only on an explicit Dispose call.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Golems.Data;

namespace Golems.WinForms;

internal sealed class ManagedBitmap : IDisposable
{
    /// <summary>
    /// Keeps each Pixels array reachable for as long as its Bitmap is, because the Bitmap points
    /// into that array's memory even after the wrapper itself is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Bitmap, Array> _table = new();

    public readonly uint[] Pixels;
    public readonly Bitmap Bitmap;
    private GCHandle _pixelsHandle;

    public ManagedBitmap(int width, int height)
        : this(width, height, width)
    {
    }

    /// <summary>
    /// pitch is the row length in pixels and should be at least width; for example width 100, pitch
    /// 128 and height 10 give 1280 elements and a stride of 512 bytes.
    /// </summary>
    public ManagedBitmap(int width, int height, int pitch)
    {
        Pixels = GC.AllocateArray<uint>(pitch * height, pinned: true);

        // The handle supplies the address passed to the Bitmap, and its IsAllocated state also
        // serves as the not-yet-disposed flag in Dispose.
        _pixelsHandle = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
        nint pixels = _pixelsHandle.AddrOfPinnedObject();

        // Format32bppRgb does not display the top byte, which leaves that byte free to carry the
        // mask bit that Blit tests.
        Bitmap = new Bitmap(width, height, pitch * 4, PixelFormat.Format32bppRgb, pixels);

        _table.Add(Bitmap, Pixels);

        Pitch = pitch;
    }

    /// <summary>
    /// The finalizer path only frees the handle and leaves the Bitmap alone, because that object
    /// may already have been finalized.
    /// </summary>
    ~ManagedBitmap() => Dispose(disposing: false);

    public int Width => Bitmap.Width;

    public int Height => Bitmap.Height;

    public int Pitch { get; }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns at once once the handle is freed, and resetting it to default keeps later calls
    /// no-ops.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!_pixelsHandle.IsAllocated)
        {
            return;
        }

        if (disposing)
        {
            Bitmap.Dispose();
        }
        _pixelsHandle.Free();
        _pixelsHandle = default;
    }

    internal void Clear(Rectangle rectangle)
    {
        // Clipping to the bitmap drops off-screen parts; when there is no overlap, Intersect
        // returns an empty rectangle and no rows are written.
        rectangle = Rectangle.Intersect(rectangle, new Rectangle(0, 0, Width, Height));

        int rectWidth = rectangle.Width;
        int remainingRows = rectangle.Height;
        int rectX = rectangle.X;
        int rectY = rectangle.Y;
        uint[] dstImage = Pixels;
        int offset = rectY * Pitch + rectX;
        // Moves from the end of one cleared row to the same column in the next row; for example
        // Pitch 320 and width 50 give a skip of 270.
        int dstSkipIncrement = Pitch - rectWidth;

        while (remainingRows-- > 0)
        {
            for (int drawnPixelInRow = 0; drawnPixelInRow < rectWidth;)
            {
                dstImage[offset++] = 0;
                ++drawnPixelInRow;
            }

            offset += dstSkipIncrement;
        }
    }

    /// <summary>
    /// Draws a one-pixel outline whose right and bottom edges sit at Right - 1 and Bottom - 1, and
    /// clips each edge on its own.
    /// </summary>
    internal void DrawRectangle(Rectangle rectangle, uint value)
    {
        int dstWidth = Width;
        int dstHeight = Height;
        int dstPitch = Pitch;
        uint[] dstImage = Pixels;

        void HLine(int x1, int x2, int y)
        {
            // Casting y to uint makes negative rows fail the same check as rows past the bottom.
            if (x1 >= dstWidth || x2 < 0 || (uint)y >= dstHeight)
            {
                return;
            }

            x1 = Math.Max(0, x1);
            x2 = Math.Min(x2, dstWidth - 1);

            int offset = y * dstPitch + x1;

            for (; (uint)x1 <= (uint)x2; x1++)
            {
                dstImage[offset] = value;
                offset++;
            }
        }

        void VLine(int x, int y1, int y2)
        {
            if ((uint)x >= dstWidth || y1 >= dstHeight || y2 < 0)
            {
                return;
            }

            y1 = Math.Max(0, y1);
            y2 = Math.Min(y2, dstHeight - 1);

            int offset = y1 * dstPitch + x;

            for (; (uint)y1 <= (uint)y2; y1++)
            {
                dstImage[offset] = value;
                offset += dstPitch;
            }
        }

        int x0 = rectangle.Left;
        int x1 = rectangle.Right - 1;
        int y0 = rectangle.Top;
        int y1 = rectangle.Bottom - 1;

        HLine(x0, x1, y0);
        HLine(x0, x1, y1);
        VLine(x0, y0, y1);
        VLine(x1, y0, y1);
    }

    /// <summary>
    /// Each source byte indexes palette and becomes a scale-by-scale block; the caller must keep
    /// the scaled image inside the bitmap, because nothing clips it.
    /// </summary>
    internal void BlitUnclipped(ReadOnlySpan<byte> srcImage, int srcWidth, int srcHeight, uint[] palette, int x, int y, int scale)
    {
        int srcOffset = 0;
        uint[] dstImage = Pixels;
        int dstOffset = y * Pitch + x;
        // For example Pitch 320, srcWidth 16 and scale 2 write 32 pixels per row and then skip
        // 288.
        int dstSkipIncrement = Pitch - srcWidth * scale;

        while (srcHeight-- > 0)
        {
            // Each source row is emitted scale times: srcOffset rewinds by srcWidth after every
            // pass and advances by srcWidth once all passes are done.
            for (int outerScaleLoopIndex = scale; outerScaleLoopIndex > 0; outerScaleLoopIndex--)
            {
                for (int innerLoopIndex = srcWidth; innerLoopIndex > 0; --innerLoopIndex)
                {
                    uint pixel = palette[srcImage[srcOffset]];

                    for (int scaleLoopIndex = scale; scaleLoopIndex > 0; --scaleLoopIndex)
                    {
                        dstImage[dstOffset] = pixel;
                        dstOffset++;
                    }

                    ++srcOffset;
                }

                dstOffset += dstSkipIncrement;
                srcOffset -= srcWidth;
            }

            srcOffset += srcWidth;
        }
    }

    internal void BlitUnclipped(ReadOnlySpan<MaskedPixel> srcImage, int srcWidth, int srcHeight, uint[] palette, int x, int y, int scale)
    {
        int srcOffset = 0;
        uint[] dstImage = Pixels;
        int dstOffset = y * Pitch + x;
        int dstSkipIncrement = Pitch - srcWidth * scale;

        while (srcHeight-- > 0)
        {
            for (int outerScaleLoopIndex = scale; outerScaleLoopIndex > 0; outerScaleLoopIndex--)
            {
                for (int innerLoopIndex = srcWidth; innerLoopIndex > 0; --innerLoopIndex)
                {
                    // The Mask byte is shifted into the top byte and ANDed in, while the low 24
                    // bits are kept; for example palette 0xFF123456 with Mask 0 becomes
                    // 0x00123456, which Blit then skips.
                    MaskedPixel color = srcImage[srcOffset];

                    /* Mask the alpha channel... */
                    uint pixel = palette[color.Value] & (((uint)color.Mask << 24) | 0xFFFFFF);

                    for (int scaleLoopIndex = scale; scaleLoopIndex > 0; --scaleLoopIndex)
                    {
                        dstImage[dstOffset] = pixel;
                        dstOffset++;
                    }

                    ++srcOffset;
                }

                dstOffset += dstSkipIncrement;
                srcOffset -= srcWidth;
            }

            srcOffset += srcWidth;
        }
    }

    /// <summary>
    /// Copies srcBitmap with its top-left corner at (x, y), clipped to this bitmap, and writes only
    /// source pixels whose top bit is set.
    /// </summary>
    internal void Blit(ManagedBitmap srcBitmap, int x, int y)
    {
        uint[] srcImage = srcBitmap.Pixels;
        int srcWidth = srcBitmap.Width;
        int srcHeight = srcBitmap.Height;

        uint[] dstImage = Pixels;
        int dstWidth = Width;
        int dstHeight = Height;

        int srcOffset = 0;

        if (y >= dstHeight || y + srcHeight <= 0)
        {
            return;
        }

        // For example dstHeight 100, y 90 and srcHeight 20 give an overflow of 10, so only 10 rows
        // are copied.
        int overflowY = y + srcHeight - dstHeight;

        if (overflowY > 0)
        {
            srcHeight -= overflowY;
        }

        if (y < 0)
        {
            // A negative y skips -y source rows, using the source's own pitch.
            srcOffset -= y * srcBitmap.Pitch;
            srcHeight += y;
            y = 0;
        }

        if (x >= dstWidth || x + srcWidth <= 0)
        {
            return;
        }

        // This is the number of source elements from the end of the copied span to the start of
        // the next row; it grows by the number of columns clipped on either side.
        int srcSkipIncrement = srcBitmap.Pitch - srcWidth;
        int overflowX = x + srcWidth - dstWidth;

        if (overflowX > 0)
        {
            srcWidth -= overflowX;
            srcSkipIncrement += overflowX;
        }

        if (x < 0)
        {
            srcOffset -= x;
            srcWidth += x;
            srcSkipIncrement -= x;
            x = 0;
        }

        int dstOffset = y * Pitch + x;
        int dstPitch = Pitch;

        while (srcHeight-- > 0)
        {
            for (int i = 0; i < srcWidth; ++i)
            {
                uint color = srcImage[srcOffset];
                // An arithmetic shift spreads the top bit, giving 0xFFFFFFFF when it is set and 0
                // when it is not.
                uint alpha = (uint)((int)color >> 31);
                ref uint outputColor = ref dstImage[dstOffset];

                // This is a branch-free select: an all-ones alpha takes the source color, and a
                // zero alpha leaves the destination as it was.
                outputColor = outputColor ^ ((outputColor ^ color) & alpha);

                ++dstOffset;
                ++srcOffset;
            }

            dstOffset += dstPitch - srcWidth;
            srcOffset += srcSkipIncrement;
        }
    }
}
