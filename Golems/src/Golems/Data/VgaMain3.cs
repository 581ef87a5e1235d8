/*
 * Decodes one fixed-size 61968-byte block of title graphics: a 2-bit 320x104 background, a 4-bit
 * 632x94 logo, six 4-bit 120x61 sign images and two 4-bit 64x31 audio mode images. ReadFrom reads
 * these sections strictly in that order, advancing a running offset by each section's packed size.
 * It then wraps the decoded arrays as immutable and passes them to the private constructor. That
 * makes ReadFrom the only way to create an instance.
 */
using System.Collections.Immutable;
using System.IO;

namespace Golems.Data;

/// <summary>
/// Title background, logo and sign graphical data
/// </summary>
internal sealed class VgaMain3
{
    public const int BackgroundImageWidth = 320;
    public const int BackgroundImageHeight = 104;
    public const int LogoImageWidth = 632;
    public const int LogoImageHeight = 94;
    public const int SignImageWidth = 120;
    public const int SignImageHeight = 61;
    public const int AudioModeImageWidth = 64;
    public const int AudioModeImageHeight = 31;
    public const int AudioModeImageCount = 2;

    public readonly ImmutableArray<byte> BackgroundImage;
    public readonly ImmutableArray<byte> LogoImage;
    /// <summary>
    /// The six sign fields share SignImageWidth and SignImageHeight, and ReadFrom fills them from
    /// consecutive sections in constructor order.
    /// </summary>
    public readonly ImmutableArray<byte> StartLevelSignImage;
    public readonly ImmutableArray<byte> LevelCodeSignImage;
    public readonly ImmutableArray<byte> AudioModeSignImage;
    public readonly ImmutableArray<byte> DifficultySignImage;
    public readonly ImmutableArray<byte> ExitSignImage;
    public readonly ImmutableArray<byte> InputDeviceSignImage;
    public readonly ImmutableArray<ImmutableArray<byte>> AudioModeImages;

    private VgaMain3(
        ImmutableArray<byte> backgroundImage,
        ImmutableArray<byte> logoImage,
        ImmutableArray<byte> startLevelSignImage,
        ImmutableArray<byte> levelCodeSignImage,
        ImmutableArray<byte> audioModeSignImage,
        ImmutableArray<byte> difficultySignImage,
        ImmutableArray<byte> exitSignImage,
        ImmutableArray<byte> inputDeviceSignImage,
        ImmutableArray<ImmutableArray<byte>> audioModeImages)
    {
        BackgroundImage = backgroundImage;
        LogoImage = logoImage;
        StartLevelSignImage = startLevelSignImage;
        LevelCodeSignImage = levelCodeSignImage;
        AudioModeSignImage = audioModeSignImage;
        DifficultySignImage = difficultySignImage;
        ExitSignImage = exitSignImage;
        InputDeviceSignImage = inputDeviceSignImage;
        AudioModeImages = audioModeImages;
    }

    internal static VgaMain3 ReadFrom(byte[] data)
    {
        // The sections total 8320 + 29704 + 6 * 3660 + 2 * 992 = 61968 bytes, which is exactly the
        // length demanded here.
        if (data.Length != 61968)
            throw new InvalidDataException();

        // The offset is a ushort and peaks at 61968, just under the 65535 limit, so a longer
        // layout would wrap it.
        ushort offset = 0;
        var backgroundImage = Vga.DecodeImage(data, offset, BackgroundImageWidth, BackgroundImageHeight, 2);
        // At two bits per pixel, four pixels fit in a byte: 320 * 104 / 4 = 8320. The trailing * 1
        // counts a single image.
        offset += (ushort)(BackgroundImageWidth * BackgroundImageHeight / 4 * 1);
        var logoImage = Vga.DecodeImage(data, offset, LogoImageWidth, LogoImageHeight, 4);
        // The logo takes 632 * 94 / 2 = 29704 bytes, so the first sign starts at offset 38024.
        offset += (ushort)(LogoImageWidth * LogoImageHeight / 2 * 1);
        // Each sign is 120 * 61 / 2 = 3660 bytes. The call order here decides which field gets
        // which image.
        var startLevelSignImage = Vga.DecodeImage(data, offset, SignImageWidth, SignImageHeight, 4);
        offset += (ushort)(SignImageWidth * SignImageHeight / 2 * 1);
        var levelCodeSignImage = Vga.DecodeImage(data, offset, SignImageWidth, SignImageHeight, 4);
        offset += (ushort)(SignImageWidth * SignImageHeight / 2 * 1);
        var audioModeSignImage = Vga.DecodeImage(data, offset, SignImageWidth, SignImageHeight, 4);
        offset += (ushort)(SignImageWidth * SignImageHeight / 2 * 1);
        var difficultySignImage = Vga.DecodeImage(data, offset, SignImageWidth, SignImageHeight, 4);
        offset += (ushort)(SignImageWidth * SignImageHeight / 2 * 1);
        var exitSignImage = Vga.DecodeImage(data, offset, SignImageWidth, SignImageHeight, 4);
        offset += (ushort)(SignImageWidth * SignImageHeight / 2 * 1);
        var inputDeviceSignImage = Vga.DecodeImage(data, offset, SignImageWidth, SignImageHeight, 4);
        offset += (ushort)(SignImageWidth * SignImageHeight / 2 * 1);
        var audioModeImages = Vga.DecodeImages(data, offset,
            AudioModeImageWidth, AudioModeImageHeight, 4, AudioModeImageCount);
        // Two images of 64 * 31 / 2 = 992 bytes bring the offset to 61968, the whole block.
        offset += (ushort)(AudioModeImageWidth * AudioModeImageHeight / 2 * AudioModeImageCount);

        return new(
            backgroundImage.UnsafeAsImmutable(),
            logoImage.UnsafeAsImmutable(),
            startLevelSignImage.UnsafeAsImmutable(),
            levelCodeSignImage.UnsafeAsImmutable(),
            audioModeSignImage.UnsafeAsImmutable(),
            difficultySignImage.UnsafeAsImmutable(),
            exitSignImage.UnsafeAsImmutable(),
            inputDeviceSignImage.UnsafeAsImmutable(),
            audioModeImages.UnsafeAsImmutable());
    }
}
