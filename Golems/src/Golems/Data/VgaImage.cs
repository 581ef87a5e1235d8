namespace Golems.Data;

/// <summary>
/// An 8-bit indexed image over a caller's pixel array, rows packed with no padding.
/// </summary>
internal sealed class VgaImage
{
    public readonly byte[] Pixels;
    public readonly int Width;
    public readonly int Height;

    public VgaImage(byte[] pixels, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (width < 0 || height < 0 || pixels.Length < width * height)
            throw new ArgumentException("The pixels do not cover the image.", nameof(pixels));

        Pixels = pixels;
        Width = width;
        Height = height;
    }

    public void Clear(byte value)
    {
        Pixels.AsSpan(0, Width * Height).Fill(value);
    }

    /// <summary>
    /// Fills the rectangle clipped to the image.
    /// </summary>
    public void FillRectangle(int x, int y, int width, int height, byte value)
    {
        var left = Math.Max(x, 0);
        var right = Math.Min(x + width, Width);
        for (var row = Math.Max(y, 0); row < Math.Min(y + height, Height) && left < right; row++)
            Pixels.AsSpan(row * Width + left, right - left).Fill(value);
    }
}
