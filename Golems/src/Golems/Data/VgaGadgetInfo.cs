using System.Collections.Immutable;

namespace Golems.Data;

/// <summary>
/// Pairs a gadget's ground info with its decoded images, as the level editor reads them.
/// </summary>
internal readonly struct VgaGadgetInfo
{
    public readonly ImmutableArray<MaskedPixel> Image;
    /// <summary>
    /// One masked pixel array per animation frame, indexed by frame number.
    /// </summary>
    public readonly ImmutableArray<ImmutableArray<MaskedPixel>> Frames;
    public readonly GadgetInfo Info;

    public VgaGadgetInfo(GadgetInfo info, ImmutableArray<MaskedPixel> image, ImmutableArray<ImmutableArray<MaskedPixel>> frames)
    {
        Info = info;
        Image = image;
        Frames = frames;
    }
}
