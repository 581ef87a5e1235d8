using System;
using Golems.Data;

namespace Golems
{
    internal static class Vga
    {
        /// <summary>
        /// Draws a pixel on a byte array representing
        /// a 1bpp image of `dstWidth` x `dstHeight` size
        /// It is possible to specify coordinates within such an image
        /// and it will be written to. It is also possible to provide
        /// coordinates outside the bounds of the image, and this overload
        /// will ignore them.
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">Coordinate X</param>
        /// <param name="y">Coordinate Y</param>
        /// <param name="value">A single byte value</param>
        public static void SetPixel(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y,
            byte value)
        {
            // Negative coordinates fail the first test, so the computed index always lies inside
            // the image when the array holds at least dstWidth * dstHeight bytes.
            if (x < 0 || x >= dstWidth) return;
            if (y < 0 || y >= dstHeight) return;

            // set the value
            int i = (y * dstWidth) + x;
            dstImage[i] = value;
        }

        /// <summary>
        /// Writes 0 to all of the bytes of a section of an image of specified size,
        /// at specified coordinates in said image.
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">X coordinate in the image to write</param>
        /// <param name="y">Y coordinate in the image to write</param>
        /// <param name="width">Width of the section to write</param>
        /// <param name="height">Height of the section to write</param>
        public static void Clear(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y,
            int width,
            int height)
        {
            // check for a complete OOB
            if (y >= dstHeight || y + height <= 0)
                return;

            // clamp maximum height
            int heightDiff = y + height - dstHeight;
            // Clipping the bottom edge first and then the top keeps both steps independent. For
            // example, y = -3, height = 10, dstHeight = 5 gives height 8 and then 5, starting at
            // row 0.
            if (heightDiff > 0)
                height -= heightDiff;

            // clamp minimum height
            if (y < 0)
            {
                height += y;
                y = 0;
            }

            // check for a complete OOB
            if (x >= dstWidth || x + width <= 0)
                return;

            // clamp maximum width
            int widthDiff = x + width - dstWidth;
            if (widthDiff > 0)
                width -= widthDiff;

            // clamp minimum width
            if (x < 0)
            {
                // After the out-of-bounds test, x + width > 0, so the clipped width stays at least
                // 1. The same holds for height above.
                width += x;
                x = 0;
            }

            // calculate the destination index
            int di = (y * dstWidth) + x;

            // calculate the skipping of the destination index
            int dt = dstWidth - width;

            // blit
            for (; height > 0; height--)
            {
                for (int j = 0; j < width; j++)
                {
                    dstImage[di] = 0;
                    di++;
                }

                // dt moves from the end of the clipped run to the same column on the next row. For
                // example, dstWidth 10 and width 4 gives dt 6.
                di += dt;
            }
        }

        /// <summary>
        /// Draws a thin 1bpp horizontal line on the image.
        /// Bounds are obeyed, meaning that only the part of the line inside the bounds of
        /// the image will be drawn, everything else will be skipped.
        /// Values can be any 8-bit unsigned integers
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x1">A coordinate X0</param>
        /// <param name="x2">A coordinate X1</param>
        /// <param name="y">Y coordinate at which the horizontal line will be</param>
        /// <param name="value">Value of each pixel on the line</param>
        public static void DrawHLine(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x1,
            int x2,
            int y,
            byte value)
        {
            // check for a complete OOB
            if (x1 >= dstWidth || x2 < 0 || (uint)y >= dstHeight)
                return;

            // clamp minimum x1 and maximum x2
            x1 = Math.Max(0, x1);
            // The x1 >= dstWidth and x2 < 0 tests run before clamping, so both ends are now within
            // 0..dstWidth-1. If x1 > x2 (a reversed line) nothing is drawn. The (uint) casts in
            // the loop act the same as signed ones here.
            x2 = Math.Min(x2, dstWidth - 1);

            // calculate the destination index for x1
            int di1 = (y * dstWidth) + x1;

            // blit
            for (; (uint)x1 <= (uint)x2; x1++)
            {
                dstImage[di1] = value;
                di1++;
            }
        }

        /// <summary>
        /// Draws a thin 1bpp "dashed" horizontal line on the image.
        /// There are 2 possible colors provided.
        /// The line is sized at 1 pixel in its height, width is dynamic and can be
        /// provided as input parameters.
        /// Bounds are obeyed, meaning that only the part of the line inside the bounds of
        /// the image will be drawn, everything else will be skipped.
        ///
        /// Progress is a byte value representing how "advanced" the dash animation is.
        /// Any integer works, underflow is expected and is not a bug, so use what fits
        /// your usecase
        ///
        /// Values can be any 8-bit unsigned integers.
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x1">A coordinate X0</param>
        /// <param name="x2">A coordinate X1</param>
        /// <param name="y">Y coordinate at which the horizontal line will be</param>
        /// <param name="value1">A first value to put on the image</param>
        /// <param name="value2">A second value to put on the image</param>
        /// <param name="progress">Represents the dash offset</param>
        public static void DrawDashedHLine(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x1,
            int x2,
            int y,
            byte value1,
            byte value2,
            byte progress)
        {
            // check for a complete OOB
            if (x1 >= dstWidth || x2 < 0 || (uint)y >= dstHeight)
                return;

            // clamp minimum x1 and maximum x2
            x1 = Math.Max(0, x1);
            // The clamping matches DrawHLine. Only the dash pattern differs.
            x2 = Math.Min(x2, dstWidth - 1);

            // calculate the destination index for x1
            int di1 = (y * dstWidth) + x1;

            // blit
            for (; (uint)x1 <= (uint)x2; x1++)
            {
                // this is a branchless way to select either value1 or value2,
                // switching every 2 pixels depending on the dash offset.
                int mask = (((-progress + y + x1) >> 1 & 1) - 1);

                // The mask is -1 when bit 1 of (x + y - progress) is 0, which picks value1, and 0
                // otherwise, which picks value2. With progress 0 on row 0, x 0-1 get value1, x 2-3
                // get value2, and so on. Raising progress by 1 shifts the pattern one pixel, and
                // it wraps every 4. The arithmetic shift keeps the 2-on/2-off period across
                // negative sums.
                dstImage[di1] = (byte)(mask & value1 | ~mask & value2);
                di1++;
            }
        }

        /// <summary>
        /// Draws a thin 1bpp vertical line on the image.
        /// Bounds are obeyed, meaning that only the part of the line inside the bounds of
        /// the image will be drawn, everything else will be skipped.
        /// Values can be any 8-bit unsigned integers
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">Coordinate X</param>
        /// <param name="y1">Coordinate Y0</param>
        /// <param name="y2">Coordinate Y1</param>
        /// <param name="value">A single byte value</param>
        public static void DrawVLine(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y1,
            int y2,
            byte value)
        {
            // check for a complete OOB
            if ((uint)x >= dstWidth || y1 >= dstHeight || y2 < 0)
                return;

            // clamp minimum y1 and maximum y2
            y1 = Math.Max(0, y1);
            // (uint)x rejects negative columns. The y range is clamped the same way DrawHLine
            // clamps x, and a reversed range draws nothing.
            y2 = Math.Min(y2, dstHeight - 1);

            // calculate the destination index for y1
            int di = (y1 * dstWidth) + x;

            // blit
            for (; (uint)y1 <= (uint)y2; y1++)
            {
                dstImage[di] = value;
                // Stepping by dstWidth moves down one row in the same column.
                di += dstWidth; // apply skip
            }
        }

        /// <summary>
        /// Draws a thin 1bpp "dashed" vertical line on the image.
        /// There are 2 possible colors provided.
        /// The line is sized at 1 pixel in its width, height is dynamic and can be
        /// provided as input parameters.
        /// Bounds are obeyed, meaning that only the part of the line inside the bounds of
        /// the image will be drawn, everything else will be skipped.
        ///
        /// Progress is a byte value representing how "advanced" the dash animation is.
        /// Any integer works, underflow is expected and is not a bug, so use what fits
        /// your usecase
        ///
        /// Values can be any 8-bit unsigned integers.
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">Coordinate X</param>
        /// <param name="y1">Coordinate Y0</param>
        /// <param name="y2">Coordinate Y1</param>
        /// <param name="value1">A first value to put on the image</param>
        /// <param name="value2">A second value to put on the image</param>
        /// <param name="progress">Represents the dash offset</param>
        public static void DrawDashedVLine(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y1,
            int y2,
            byte value1,
            byte value2,
            byte progress)
        {
            // check for a complete OOB
            if ((uint)x >= dstWidth || y1 >= dstHeight || y2 < 0)
                return;

            // clamp minimum y1 and maximum y2
            y1 = Math.Max(0, y1);
            y2 = Math.Min(y2, dstHeight - 1);

            // calculate the destination index for y1
            int di = (y1 * dstWidth) + x;

            // blit
            for (; (uint)y1 <= (uint)y2; y1++)
            {
                // The pattern depends on x + y, as in DrawDashedHLine, so a shared corner pixel of
                // a dashed rectangle gets the same value from both lines.
                int mask = (((-progress + x + y1) >> 1 & 1) - 1);

                dstImage[di] = (byte)(mask & value1 | ~mask & value2);
                di += dstWidth; // apply skip
            }
        }

        /// <summary>
        /// Draws a rectangle on a 1bpp image. Only the rectangle border is drawn.
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="width">Width of the rectangle</param>
        /// <param name="height">Height of the rectangle</param>
        /// <param name="value">Value to put on the rectangle border</param>
        public static void DrawRectangle(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y,
            int width,
            int height,
            byte value)
        {
            // The right and bottom edges are inclusive, so a width of 4 covers x to x + 3.
            int rx1 = x;
            int rx2 = x + width - 1;
            int ry1 = y;
            int ry2 = y + height - 1;

            // The two vertical lines overlap the ends of the horizontal ones, so the corners are
            // written twice with the same value. With width or height below 1 the horizontal lines
            // draw nothing (rx2 < rx1), but the vertical lines are still drawn at x - 1 and x.
            DrawHLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx1, rx2,
                ry1, value);

            DrawHLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx1, rx2,
                ry2, value);

            DrawVLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx1,
                ry1, ry2, value);

            DrawVLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx2,
                ry1, ry2, value);
        }

        /// <summary>
        /// Draws a dashed rectangle on a 1bpp image. Only the rectangle border is drawn.
        /// </summary>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="width">Width of the rectangle</param>
        /// <param name="height">Height of the rectangle</param>
        /// <param name="value1">First border color</param>
        /// <param name="value2">Second border color</param>
        /// <param name="progress">Dash progress state</param>
        public static void DrawDashedRectangle(
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y,
            int width,
            int height,
            byte value1,
            byte value2,
            byte progress)
        {
            // The edges are computed the same way as in DrawRectangle. The shared x + y dash
            // formula keeps the corners consistent.
            int rx1 = x;
            int rx2 = x + width - 1;
            int ry1 = y;
            int ry2 = y + height - 1;

            DrawDashedHLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx1, rx2,
                ry1, value1, value2, progress);

            DrawDashedHLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx1, rx2,
                ry2, value1, value2, progress);

            DrawDashedVLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx1,
                ry1, ry2, value1, value2, progress);

            DrawDashedVLine(
                dstImage,
                dstWidth,
                dstHeight,
                rx2,
                ry1, ry2, value1, value2, progress);
        }

        /// <summary>
        /// Draws a 1bpp (opaque, single color) image on another 1bpp image at any
        /// offset, obeying the bounds (no enforced clamping)
        /// </summary>
        /// <param name="srcImage">Source image</param>
        /// <param name="srcWidth">Source image width</param>
        /// <param name="srcHeight">Source image height</param>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">X coordinate for the source image</param>
        /// <param name="y">Y coordinate for the source image</param>
        public static void Blit(
            ReadOnlySpan<byte> srcImage,
            int srcWidth,
            int srcHeight,
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y)
        {
            // si starts at the first source pixel. It moves forward when the top or left of the
            // source is clipped off.
            int si = 0; // source image index

            // check for a complete OOB
            if (y >= dstHeight || y + srcHeight <= 0)
                return;

            // clamp maximum height
            int heightDiff = y + srcHeight - dstHeight;
            if (heightDiff > 0)
                srcHeight -= heightDiff;

            // clamp minimum height
            if (y < 0)
            {
                // Rows above the destination are skipped in the source. For example, y = -2 with
                // srcWidth 8 starts at source index 16.
                si -= y * srcWidth;

                srcHeight += y;
                y = 0;
            }

            // check for a complete OOB
            if (x >= dstWidth || x + srcWidth <= 0)
                return;

            // horizontal stuff
            int st = 0; // source image skip

            // clamp maximum width
            int widthDiff = x + srcWidth - dstWidth;
            if (widthDiff > 0)
            {
                srcWidth -= widthDiff;
                // st skips the source columns cut off on the right, so si reaches the start of the
                // next source row after each row.
                st += widthDiff;
            }

            // clamp min width
            if (x < 0)
            {
                // Columns left of the destination are skipped at the start of every row. That is
                // why they are added both to si and to the per-row skip st.
                si -= x;

                srcWidth += x;
                st -= x;

                x = 0;
            }

            // calculate the destination index
            int di = (y * dstWidth) + x;

            // calculate the destination image skip
            int dt = dstWidth - srcWidth;

            // blit
            for (; srcHeight > 0; srcHeight--)
            {
                for (int j = 0; j < srcWidth; j++)
                {
                    // The source must hold at least srcWidth * srcHeight pixels. No bounds are
                    // checked on it here beyond span indexing.
                    dstImage[di] = srcImage[si];
                    di++;
                    si++;
                }

                di += dt;
                si += st;
            }
        }

        /// <summary>
        /// Draws a 2bpp masked image on a 1bpp image given set of coordinates.
        /// Bounds are obeyed, the part of the image outside the bounds of
        /// the destination image will not be drawn.
        ///
        /// Each source pixel holds a color value and a mask; the mask selects
        /// which bits of the destination pixel are replaced.
        /// </summary>
        /// <param name="srcImage">Source image</param>
        /// <param name="srcWidth">Source image width</param>
        /// <param name="srcHeight">Source image height</param>
        /// <param name="dstImage">Destination image</param>
        /// <param name="dstWidth">Destination image width</param>
        /// <param name="dstHeight">Destination image height</param>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        /// <param name="mode">Blit mode flags</param>
        public static void Blit(
            ReadOnlySpan<MaskedPixel> srcImage,
            int srcWidth,
            int srcHeight,
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y,
            BlitMode mode = BlitMode.Masked)
        {
            int si = 0; // source image index

            // check for a complete OOB
            if (y >= dstHeight || y + srcHeight <= 0)
                return;

            // The full source size is taken before the height is clipped, because the Flip branch
            // needs the index of the original last row.
            int srcImageSize = srcHeight * srcWidth;

            // clamp maximum height
            int heightDiff = y + srcHeight - dstHeight;
            if (heightDiff > 0)
                srcHeight -= heightDiff;

            // clamp minimum height
            if (y < 0)
            {
                si -= y * srcWidth;

                srcHeight += y;
                y = 0;
            }

            // check for a complete OOB
            if (x >= dstWidth || x + srcWidth <= 0)
                return;

            // horizontal stuff
            int st;

            if (mode.HasFlag(BlitMode.Flip))
            {
                // Flip draws the source rows bottom to top. si becomes the start of the last row,
                // minus any rows skipped for a negative y. For example, with 4 rows of width 8 and
                // y = -1, si goes from 8 to 24 - 8 = 16.
                si = (srcImageSize - srcWidth) - si;
                // After a row has advanced si by srcWidth, -2 * srcWidth moves it to the start of
                // the row above. This must be set before the width clipping, which adds its own
                // column skips to st.
                st = -2 * srcWidth;
            }
            else st = 0;

            // clamp maximum width
            int widthDiff = x + srcWidth - dstWidth;
            if (widthDiff > 0)
            {
                srcWidth -= widthDiff;
                st += widthDiff;
            }

            // clamp min width
            if (x < 0)
            {
                si -= x;

                srcWidth += x;
                st -= x;

                x = 0;
            }

            // calculate the destination index
            int di = (y * dstWidth) + x;

            // calculate the destination image skip
            int dt = dstWidth - srcWidth;

            // The branches are checked in this order. Without Masked the value is copied straight,
            // and among the masked modes the first matching flag wins.
            if (!mode.HasFlag(BlitMode.Masked))
            {
                for (; srcHeight > 0; srcHeight--)
                {
                    for (int j = 0; j < srcWidth; j++)
                    {
                        // The unmasked copy ignores Mask entirely.
                        dstImage[di] = srcImage[si].Value;
                        di++;
                        si++;
                    }

                    di += dt;
                    si += st;
                }
            }
            else if (mode.HasFlag(BlitMode.WhenOver))
            {
                for (; srcHeight > 0; srcHeight--)
                {
                    for (int j = 0; j < srcWidth; j++)
                    {
                        var spixel = srcImage[si];
                        ref byte dpixel = ref dstImage[di];

                        // Keep the low bit of the source value and set bit 2,
                        // only where the destination pixel has bit 3 set.
                        int value = (spixel.Value & 0x01) | 0b100;
                        // dpixel << 4 moves bit 3 into bit 7. The sbyte cast and >> 7 turn that
                        // into -1 when bit 3 is set and 0 when it is clear. So the source mask
                        // applies only where the destination has bit 3 set.
                        int mask = spixel.Mask & ((sbyte)(dpixel << 4) >> 7);
                        // x ^ ((x ^ s) & m) takes bits from s where m is 1 and keeps the bits of x
                        // elsewhere.
                        dpixel = (byte)(dpixel ^ ((dpixel ^ value) & mask));

                        di++;
                        si++;
                    }

                    di += dt;
                    si += st;
                }
            }
            else if (mode.HasFlag(BlitMode.Behind))
            {
                for (; srcHeight > 0; srcHeight--)
                {
                    for (int j = 0; j < srcWidth; j++)
                    {
                        var spixel = srcImage[si];
                        ref byte dpixel = ref dstImage[di];

                        // Only draw where the destination pixel has bit 3 clear.
                        int mask = spixel.Mask & ~((sbyte)(dpixel << 4) >> 7);
                        // The inverted bit-3 test limits drawing to destination pixels with bit 3
                        // clear. Here the source bits are ORed in, never cleared.
                        dpixel = (byte)(dpixel | (spixel.Value & mask));

                        di++;
                        si++;
                    }

                    di += dt;
                    si += st;
                }
            }
            else if (mode.HasFlag(BlitMode.WithSet))
            {
                // Bits 8-11 of mode become a 4-bit value that is ORed into every source value. For
                // example, 0x0300 gives planeBits = 3.
                int planeBits = ((ushort)mode & (ushort)BlitMode.PlanesMask) >> 8;

                for (; srcHeight > 0; srcHeight--)
                {
                    for (int j = 0; j < srcWidth; j++)
                    {
                        var spixel = srcImage[si];
                        ref byte dpixel = ref dstImage[di];

                        int value = spixel.Value | planeBits;
                        dpixel = (byte)(dpixel ^ ((dpixel ^ value) & spixel.Mask));

                        di++;
                        si++;
                    }

                    di += dt;
                    si += st;
                }
            }
            else if (mode.HasFlag(BlitMode.WithUnset))
            {
                // Inverting before the shift gives a byte with the high nibble set and the low
                // nibble holding the complement of bits 8-11. For example, 0x0300 gives 0xFC, so
                // the AND clears those bits in each source value.
                int keptBits = (ushort)~((ushort)mode & (ushort)BlitMode.PlanesMask) >> 8;

                for (; srcHeight > 0; srcHeight--)
                {
                    for (int j = 0; j < srcWidth; j++)
                    {
                        var spixel = srcImage[si];
                        ref byte dpixel = ref dstImage[di];

                        int value = spixel.Value & keptBits;
                        dpixel = (byte)(dpixel ^ ((dpixel ^ value) & spixel.Mask));

                        di++;
                        si++;
                    }

                    di += dt;
                    si += st;
                }
            }
            else
            {
                for (; srcHeight > 0; srcHeight--)
                {
                    for (int j = 0; j < srcWidth; j++)
                    {
                        var spixel = srcImage[si];
                        ref byte dpixel = ref dstImage[di];

                        // This is the default masked write: Mask bits choose source Value bits,
                        // and the rest of the destination stays.
                        dpixel = (byte)(dpixel ^ ((dpixel ^ spixel.Value) & spixel.Mask));

                        di++;
                        si++;
                    }

                    di += dt;
                    si += st;
                }
            }
        }

        /// <summary>
        /// Copies an image onto another, treating source pixels
        /// with a value of zero as transparent.
        /// </summary>
        public static void BlitKeyed(
            ReadOnlySpan<byte> srcImage,
            int srcWidth,
            int srcHeight,
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y)
        {
            int si = 0; // source image index

            // check for a complete OOB
            if (y >= dstHeight || y + srcHeight <= 0)
                return;

            // clamp maximum height
            int heightDiff = y + srcHeight - dstHeight;
            if (heightDiff > 0)
                srcHeight -= heightDiff;

            // clamp minimum height
            if (y < 0)
            {
                si -= y * srcWidth;

                srcHeight += y;
                y = 0;
            }

            // check for a complete OOB
            if (x >= dstWidth || x + srcWidth <= 0)
                return;

            // horizontal stuff
            int st = 0; // source image skip

            // clamp maximum width
            int widthDiff = x + srcWidth - dstWidth;
            if (widthDiff > 0)
            {
                srcWidth -= widthDiff;
                st += widthDiff;
            }

            // clamp min width
            if (x < 0)
            {
                si -= x;

                srcWidth += x;
                st -= x;

                x = 0;
            }

            // calculate the destination index
            int di = (y * dstWidth) + x;

            // calculate the destination image skip
            int dt = dstWidth - srcWidth;

            // blit
            for (; srcHeight > 0; srcHeight--)
            {
                for (int j = 0; j < srcWidth; j++)
                {
                    byte vs = srcImage[si];
                    // For vs in 1..255, -vs | vs has every bit from 7 upward set. So the mask is
                    // -1 (copy the source), while vs = 0 gives 0 (keep the destination).
                    int mask = (-vs | vs) >> 7;

                    ref byte dpixel = ref dstImage[di];

                    dpixel = (byte)(dpixel ^ ((dpixel ^ vs) & mask));

                    di++;
                    si++;
                }

                di += dt;
                si += st;
            }
        }

        /// <summary>
        /// Basically the masked Blit() but with every source pixel equal to `value`,
        /// which lets us get rid of actual bitmap data.
        ///
        /// To be clear: we only need to care about the mask
        /// </summary>
        /// <param name="srcMask">Source mask</param>
        /// <param name="value">Value written through the mask</param>
        public static void BlitSolid(
            ReadOnlySpan<byte> srcMask,
            int srcWidth,
            int srcHeight,
            byte[] dstImage,
            int dstWidth,
            int dstHeight,
            int x,
            int y,
            byte value)
        {
            // mi indexes the mask the same way si indexes the source in Blit, so the clipping
            // below matches.
            int mi = 0;

            // check for a complete OOB
            if (y >= dstHeight || y + srcHeight <= 0)
                return;

            // clamp maximum height
            int heightDiff = y + srcHeight - dstHeight;
            if (heightDiff > 0)
                srcHeight -= heightDiff;

            // clamp minimum height
            if (y < 0)
            {
                mi -= y * srcWidth;

                srcHeight += y;
                y = 0;
            }

            // check for a complete OOB
            if (x >= dstWidth || x + srcWidth <= 0)
                return;

            // horizontal stuff
            int st = 0;

            // clamp maximum width
            int widthDiff = x + srcWidth - dstWidth;
            if (widthDiff > 0)
            {
                srcWidth -= widthDiff;
                st += widthDiff;
            }

            // clamp min width
            if (x < 0)
            {
                mi -= x;

                srcWidth += x;
                st -= x;

                x = 0;
            }

            // calculate the destination index
            int di = (y * dstWidth) + x;

            // calculate the destination image skip
            int dt = dstWidth - srcWidth;

            // blit
            for (; srcHeight > 0; srcHeight--)
            {
                for (int j = 0; j < srcWidth; j++)
                {
                    int mask = srcMask[mi];

                    ref byte dpixel = ref dstImage[di];

                    // Each mask byte chooses which bits of value replace the destination bits. A
                    // mask of 0xFF writes value whole, and 0 leaves the pixel as it is.
                    dpixel = (byte)(dpixel ^ ((dpixel ^ value) & mask));

                    di++;
                    mi++;
                }

                di += dt;
                mi += st;
            }

        }

        /// <summary>
        /// Decodes a planar image: the planes lie one after another, each width / 8 * height
        /// bytes, bit 7 of a byte is the leftmost of its 8 pixels, and plane j gives bit j of the
        /// pixel value.
        /// </summary>
        public static byte[] DecodeImage(byte[] data, ushort offset, int width, int height, int planes)
        {
            var image = new byte[width * height];
            var planeLength = width / 8 * height;
            for (var j = 0; j < planes; j++)
            {
                var planeOffset = offset + (j * planeLength);
                for (var k = 0; k < image.Length; k++)
                {
                    image[k] |= (byte)(((data[planeOffset + (k >> 3)] >> (7 - (k & 0b111))) & 1) << j);
                }
            }

            return image;
        }

        /// <summary>
        /// Decodes count images stored back to back.
        /// </summary>
        public static byte[][] DecodeImages(byte[] data, ushort offset, int width, int height, int planes, int count)
        {
            var images = new byte[count][];
            for (var i = 0; i < count; i++)
            {
                images[i] = DecodeImage(data, (ushort)(offset + (i * (width / 8 * height * planes))), width, height, planes);
            }

            return images;
        }

        /// <summary>
        /// Decodes a one-plane mask to one byte per pixel, 0xFF where the bit is set and 0x00
        /// elsewhere.
        /// </summary>
        public static byte[] DecodeMask(byte[] data, ushort offset, int width, int height)
        {
            var mask = DecodeImage(data, offset, width, height, 1);
            for (var k = 0; k < mask.Length; k++)
            {
                mask[k] = (byte)-mask[k];
            }

            return mask;
        }

        /// <summary>
        /// Decodes count masks stored back to back.
        /// </summary>
        public static byte[][] DecodeMasks(byte[] data, ushort offset, int width, int height, int count)
        {
            var masks = new byte[count][];
            for (var i = 0; i < count; i++)
            {
                masks[i] = DecodeMask(data, (ushort)(offset + (i * (width / 8 * height))), width, height);
            }

            return masks;
        }

        /// <summary>
        /// Decodes a planar image and its mask, which may lie anywhere in data, into masked pixels.
        /// </summary>
        public static MaskedPixel[] DecodeMaskedImage(byte[] data, ushort imageOffset, ushort maskOffset, int width, int height, int planes)
        {
            var image = DecodeImage(data, imageOffset, width, height, planes);
            var mask = DecodeMask(data, maskOffset, width, height);
            var pixels = new MaskedPixel[image.Length];
            for (var k = 0; k < pixels.Length; k++)
            {
                pixels[k] = new MaskedPixel(image[k], mask[k]);
            }

            return pixels;
        }
    }
}
