/*
 * Draws the game view into a one-byte-per-pixel image, cropped from the wider terrain image at
 * horizontal position viewX. Render copies terrain, then gadgets, then golems. RenderXray builds
 * an x-ray image instead, where each layer sets its own bit of the pixel index and XrayColors
 * turns each combination into a VGA palette entry. RenderSelection draws the selected and
 * assignment golems on top of an existing view, and GetGolemImage supplies the frame for a golem's
 * activity and facing. Every entry point asserts that the image buffer holds exactly width times
 * height bytes, within MaxWidth and Height.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using Golems.Data;

namespace Golems;

internal sealed partial class ViewRenderer
{
	/// <summary>
	/// Upper bound for imageWidth in the asserts. RenderBackground reads viewX + 16 + imageWidth
	/// bytes into each terrain row, so callers must keep viewX small enough for that to stay inside
	/// a row.
	/// </summary>
	public const int MaxWidth = 1584;
	public const int Height = 160;

	// The extra space left of the level image, from which objects peek in when scrolling the view
	internal const int TerrainImageViewXOffset = 16;

	/// <summary>
	/// Each xray layer owns one bit of the pixel index.
	/// </summary>
	private const byte _xrayTerrain = 1 << 3;
	/// <summary>
	/// BlitXrayGolem clears this bit wherever a golem pixel lands, so a golem always hides a gadget
	/// in the x-ray view.
	/// </summary>
	private const byte _xrayGadget = 1 << 2;
	/// <summary>
	/// Together with the terrain and gadget bits this gives the low-nibble layout of XrayColors,
	/// where every odd index maps to _xrayInvalid.
	/// </summary>
	private const byte _xrayGolem = 1 << 1;

	/// <summary>
	/// Hue 60 at full saturation and value converts to RGB 255, 255, 0 in ToRgbColor. It marks
	/// index combinations the tables do not expect, such as gadget and golem bits set together.
	/// </summary>
	private static readonly HsvColor _xrayInvalid = new(60, 1, 1);

	/// <summary>
	/// 176 entries: a grey block of 16, then ten hue rings of 16. Within each block, 0 is empty, 2
	/// golem, 4 gadget, 8 terrain, 10 terrain plus golem and 12 terrain plus gadget. Bits above the
	/// low four select the block.
	/// </summary>
	public static readonly ImmutableArray<VgaColor> XrayColors = [.. CreateXrayColors()];

	/// <summary>
	/// Supplies the terrain image and the golem list read by the renderers.
	/// </summary>
	private readonly ReplayableGameState _gameState;
	private readonly VgaMain0 _vgaMain0;
	private readonly ImmutableArray<ImmutableArray<byte>> _countDownDigits;
	private readonly GameGadget[] _gameGadgets;

	public void Render(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		Debug.Assert(imageWidth is > 0 and <= MaxWidth);
		Debug.Assert(imageHeight is > 0 and <= Height);
		Debug.Assert(image.Length == imageWidth * imageHeight);

		// The background pass writes every pixel of the image, so later passes draw over fully
		// defined content.
		RenderBackground(image, imageWidth, imageHeight, viewX);
		RenderGadgets(image, imageWidth, imageHeight, viewX);
		// Golems are drawn after gadgets, as in the x-ray view, so no gadget hides them.
		RenderGolems(image, imageWidth, imageHeight, viewX);
	}

	public void RenderSelection(
		byte[] image,
		int imageWidth,
		int imageHeight,
		int viewX,
		byte selectedGolemIndex,
		byte assignmentGolemIndex)
	{
		Debug.Assert(imageWidth is > 0 and <= MaxWidth);
		Debug.Assert(imageHeight is > 0 and <= Height);
		Debug.Assert(image.Length == imageWidth * imageHeight);

		// An index at or beyond the golem count means no selection. In that case the assignment
		// golem is not drawn either.
		if (selectedGolemIndex >= _gameState.Golems.Length)
			return;

		RenderSelectedGolemIndex(selectedGolemIndex, image, imageWidth, imageHeight, viewX);

		// The assignment golem is drawn only when it differs from the selected one, so the same
		// golem is never drawn twice.
		if (assignmentGolemIndex < _gameState.Golems.Length && assignmentGolemIndex != selectedGolemIndex)
			RenderSelectedGolemIndex(assignmentGolemIndex, image, imageWidth, imageHeight, viewX);
	}

	public void RenderXray(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		Debug.Assert(imageWidth is > 0 and <= MaxWidth);
		Debug.Assert(imageHeight is > 0 and <= Height);
		Debug.Assert(image.Length == imageWidth * imageHeight);

		// The order matters. The background writes only the terrain bit and clears all others,
		// gadgets then OR in their bit, and golems come last because they clear the gadget bit
		// under them.
		RenderXrayBackground(image, imageWidth, imageHeight, viewX);
		RenderXrayGadgets(image, imageWidth, imageHeight, viewX);
		RenderXrayHoles(image, imageWidth, imageHeight, viewX);
		RenderXrayGolems(image, imageWidth, imageHeight, viewX);
	}

	/// <summary>
	/// Returns the frame, its width and its height. For activities that have a facing, a
	/// per-activity offset is added when facing left, so each frame array holds the right-facing
	/// frames first. For example, Walking at FrameIndex 3 facing left reads WalkingJumpingFrames[3
	/// + WalkingDirectionFrameOffset]. An unlisted activity throws UnreachableException.
	/// </summary>
	internal static (ImmutableArray<byte>, int, int) GetGolemImage(VgaMain0 vgaMain0, in GameState.ReadOnlyGolem golem)
	{
		ImmutableArray<byte> image;
		int imageWidth;
		int imageHeight;

		switch (golem.Activity)
		{
		case GolemActivity.Shrugging:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.ShruggingDirectionFrameOffset : 0;
				image = vgaMain0.ShruggingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.ShruggingFrameWidth;
				imageHeight = VgaMain0.ShruggingFrameHeight;
				break;
			}

		case GolemActivity.Exploding:
			// Only the first explosion frame is visible. Later frames return an empty image with a
			// zero size.
			if (golem.FrameIndex == 0)
			{
				image = vgaMain0.ExplodingFrame;
				imageWidth = VgaMain0.ExplodingFrameWidth;
				imageHeight = VgaMain0.ExplodingFrameHeight;
			}
			else
			{
				image = []; // invisible
				imageWidth = 0;
				imageHeight = 0;
			}

			break;

		case GolemActivity.Writhing:
			image = vgaMain0.WrithingFrames[golem.FrameIndex];
			imageWidth = VgaMain0.WrithingFrameWidth;
			imageHeight = VgaMain0.WrithingFrameHeight;
			break;

		case GolemActivity.Falling:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.FallingDirectionFrameOffset : 0;
				image = vgaMain0.FallingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.FallingFrameWidth;
				imageHeight = VgaMain0.FallingFrameHeight;
				break;
			}

		case GolemActivity.Floating:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.FloatingDirectionFrameOffset : 0;
				image = vgaMain0.FloatingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.FloatingFrameWidth;
				imageHeight = VgaMain0.FloatingFrameHeight;
				break;
			}

		case GolemActivity.Splatting:
			image = vgaMain0.SplattingFrames[golem.FrameIndex];
			imageWidth = VgaMain0.SplattingFrameWidth;
			imageHeight = VgaMain0.SplattingFrameHeight;
			break;

		case GolemActivity.Jumping:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.JumpingDirectionFrameOffset : 0;
				// Jumping shares the walking frame array and picks out its frames through its own
				// direction offset.
				image = vgaMain0.WalkingJumpingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.WalkingJumpingFrameWidth;
				imageHeight = VgaMain0.WalkingJumpingFrameHeight;
				break;
			}

		case GolemActivity.Digging:
			image = vgaMain0.DiggingFrames[golem.FrameIndex];
			imageWidth = VgaMain0.DiggingFrameWidth;
			imageHeight = VgaMain0.DiggingFrameHeight;
			break;

		case GolemActivity.Climbing:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.ClimbingDirectionFrameOffset : 0;
				image = vgaMain0.ClimbingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.ClimbingFrameWidth;
				imageHeight = VgaMain0.ClimbingFrameHeight;
				break;
			}

		case GolemActivity.Vaulting:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.VaultDirectionFrameOffset : 0;
				image = vgaMain0.VaultingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.VaultingFrameWidth;
				imageHeight = VgaMain0.VaultingFrameHeight;
				break;
			}

		case GolemActivity.Building:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.BuildingDirectionFrameOffset : 0;
				image = vgaMain0.BuildingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.BuildingFrameWidth;
				imageHeight = VgaMain0.BuildingFrameHeight;
				break;
			}

		case GolemActivity.Blocking:
			image = vgaMain0.BlockingFrames[golem.FrameIndex];
			imageWidth = VgaMain0.BlockingFrameWidth;
			imageHeight = VgaMain0.BlockingFrameHeight;
			break;

		case GolemActivity.Bashing:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.BashingDirectionFrameOffset : 0;
				image = vgaMain0.BashingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.BashingFrameWidth;
				imageHeight = VgaMain0.BashingFrameHeight;
				break;
			}

		case GolemActivity.Mining:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.MiningDirectionFrameOffset : 0;
				image = vgaMain0.MiningFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.MiningFrameWidth;
				imageHeight = VgaMain0.MiningFrameHeight;
				break;
			}

		case GolemActivity.Drowning:
			image = vgaMain0.DrowningFrames[golem.FrameIndex];
			imageWidth = VgaMain0.DrowningFrameWidth;
			imageHeight = VgaMain0.DrowningFrameHeight;
			break;

		case GolemActivity.Exiting:
			image = vgaMain0.ExitingFrames[golem.FrameIndex];
			imageWidth = VgaMain0.ExitingFrameWidth;
			imageHeight = VgaMain0.ExitingFrameHeight;
			break;

		case GolemActivity.Burning:
			image = vgaMain0.BurningFrames[golem.FrameIndex];
			imageWidth = VgaMain0.BurningFrameWidth;
			imageHeight = VgaMain0.BurningFrameHeight;
			break;

		case GolemActivity.Walking:
			{
				var imageIndex = golem.Direction == FlipDirection.Left ? VgaMain0.WalkingDirectionFrameOffset : 0;
				// Same array as Jumping. Only the left-facing offset constant differs.
				image = vgaMain0.WalkingJumpingFrames[golem.FrameIndex + imageIndex];
				imageWidth = VgaMain0.WalkingJumpingFrameWidth;
				imageHeight = VgaMain0.WalkingJumpingFrameHeight;
				break;
			}

		default:
			throw new UnreachableException();
		}

		return (image, imageWidth, imageHeight);
	}

	private void RenderBackground(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		var srcTerrainImage = _gameState.TerrainImage;
		var srcIndex = viewX + TerrainImageViewXOffset;
		// srcIndex skips the 16-pixel left margin of the terrain image, so viewX 0 shows terrain
		// column 16.
		var dstIndex = 0;

		// Each pass of the loop fills one destination row. The loop ends once every byte of the
		// image is written, which takes imageHeight rows given the asserted length.
		while (dstIndex < image.Length)
		{
			for (var x = 0; x < imageWidth; x++)
			{
				image[dstIndex] = srcTerrainImage[srcIndex];
				dstIndex++;
				srcIndex++;
			}

			// Terrain rows are 1664 bytes apart. With viewX 0 and width 320, the first
			// row reads 16 to 335 and the next starts at 1680.
			srcIndex += GameState.TerrainImageWidth - imageWidth; // advance to next line clipped to view width
		}
	}

	private void RenderXrayBackground(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		var srcTerrainImage = _gameState.TerrainImage;
		var srcIndex = viewX + TerrainImageViewXOffset;
		var dstIndex = 0;

		while (dstIndex < image.Length)
		{
			for (var x = 0; x < imageWidth; x++)
			{
				// Only bit 3 of each terrain byte is kept, so every x-ray background pixel starts
				// as either 0 or the terrain bit.
				image[dstIndex] = (byte)(srcTerrainImage[srcIndex] & _xrayTerrain);
				dstIndex++;
				srcIndex++;
			}

			srcIndex += GameState.TerrainImageWidth - imageWidth; // advance to next line clipped to view width
		}
	}

	/// <summary>
	/// Builds 16 entries of one hue at saturation 0.9, using the index layout of XrayColors. Golem
	/// alone is brightest (value 1), empty is 0.5, gadget 0.4, terrain 0.7, terrain plus golem 0.8
	/// and terrain plus gadget 0.6.
	/// </summary>
	private static HsvColor[] CreateXrayColorRing(float h)
	{
		return
		[
			// Color 0
			new HsvColor(h, 0.9f, 1f / 2),
			_xrayInvalid,

			// Colors 2 to 3
			new HsvColor(h, 0.9f, 1f),
			_xrayInvalid,

			// Colors 4 to 5
			new HsvColor(h, 0.9f, 1f / 5 * 2),
			_xrayInvalid,

			// Colors 6 to 7
			_xrayInvalid,
			_xrayInvalid,

			// Colors 8
			new HsvColor(h, 0.9f, 0.7f),
			_xrayInvalid,

			// Colors 10
			new HsvColor(h, 0.9f, 0.8f),
			_xrayInvalid,

			// Colors 12 to 13
			new HsvColor(h, 0.9f, 1f / 5 * 3),
			_xrayInvalid,

			// Colors 14 to 15
			_xrayInvalid,
			_xrayInvalid
		];
	}

	private static VgaColor[] CreateXrayColors()
	{
		// The first 16 entries are the grey block, with values matching those of the rings but
		// with no saturation.
		var xrayColors = new List<HsvColor>
		{
			// Color 0
			new(0, 0, 0),
			_xrayInvalid,
			new HsvColor(0, 0, 1), // white
			_xrayInvalid,
			new HsvColor(0, 0, 2 / 5f),
			_xrayInvalid,
			_xrayInvalid,
			_xrayInvalid,

			// Colors 8 to 9
			new HsvColor(0, 0, 0.7f), // silver
			_xrayInvalid,
			new HsvColor(0, 0, 1 / 5f * 4), // silver
			_xrayInvalid,
			new HsvColor(0, 0, 1 / 5f * 3), // grey
			_xrayInvalid,
			_xrayInvalid,
			_xrayInvalid
		};

		// The ring order fixes the palette. The first ring is indices 16 to 31, the second 32 to
		// 47, and so on, so reordering these calls changes which colour each high-bit group gets.
		xrayColors.AddRange(CreateXrayColorRing(125));
		xrayColors.AddRange(CreateXrayColorRing(80));
		xrayColors.AddRange(CreateXrayColorRing(50));
		xrayColors.AddRange(CreateXrayColorRing(0));
		xrayColors.AddRange(CreateXrayColorRing(200));
		xrayColors.AddRange(CreateXrayColorRing(20));
		xrayColors.AddRange(CreateXrayColorRing(315));
		xrayColors.AddRange(CreateXrayColorRing(245));
		xrayColors.AddRange(CreateXrayColorRing(280));
		xrayColors.AddRange(CreateXrayColorRing(65));

		var xrayVgaColors = new VgaColor[xrayColors.Count];

		for (var i = 0; i < xrayVgaColors.Length; i++)
			xrayVgaColors[i] = xrayColors[i].ToRgbColor().ToVgaColor();

		return xrayVgaColors;
	}

	private static void BlitSelectedGolem(
		ReadOnlySpan<byte> srcImage,
		int srcWidth,
		int srcHeight,
		byte[] dstImage,
		int dstWidth,
		int dstHeight,
		int x,
		int y)
	{
		var srcIndex = 0;

		// The rectangle is clipped first vertically and then horizontally. A frame lying wholly
		// outside the destination draws nothing.
		if (y >= dstHeight || y + srcHeight <= 0)
			return;

		var heightClip = y + srcHeight - dstHeight;

		if (heightClip > 0)
			srcHeight -= heightClip;

		if (y < 0)
		{
			// For a frame starting above the image, the top source rows are skipped. With y = -3
			// and width 16, srcIndex starts at 48, three fewer rows are drawn and y becomes 0.
			srcIndex -= y * srcWidth;
			srcHeight += y;
			y = 0;
		}

		if (x >= dstWidth || x + srcWidth <= 0)
			return;

		var srcBoundary = 0;
		var widthClip = x + srcWidth - dstWidth;

		if (widthClip > 0)
		{
			srcWidth -= widthClip;
			// srcBoundary is the number of source pixels skipped at the end of each row. Clipping
			// at the right or left adds the clipped columns, so each row still advances by the
			// full source width.
			srcBoundary += widthClip;
		}

		if (x < 0)
		{
			srcIndex -= x;
			srcWidth += x;
			srcBoundary -= x;
			x = 0;
		}

		// dstBoundary moves from the end of the drawn span to the same column on the next
		// destination row.
		var dstIndex = y * dstWidth + x;
		var dstBoundary = dstWidth - srcWidth;

		while (srcHeight > 0)
		{
			for (var i = 0; i < srcWidth; i++)
			{
				var srcPixel = srcImage[srcIndex];

				// For a byte value p, -p | p is negative whenever p is nonzero, so the shift gives
				// all ones for visible pixels and zero for transparent value 0.
				var alphaMask = (-srcPixel | srcPixel) >> 7;
				// Flips bit 2 only when bit 3 and bit 1 are clear and bit 0 is set. That swaps
				// pixels whose low nibble is 1 with those whose low nibble is 5, for example 0x21
				// becomes 0x25 and back.
				srcPixel ^= (byte)(~srcPixel >> 1 & 1 << 2 & ~srcPixel << 1 & srcPixel << 2);
				// A branch-free select. Where the mask is all ones the destination becomes the
				// source pixel, and where it is zero the destination is unchanged.
				dstImage[dstIndex] ^= (byte)((dstImage[dstIndex] ^ srcPixel) & alphaMask);

				dstIndex++;
				srcIndex++;
			}

			dstIndex += dstBoundary;
			srcIndex += srcBoundary;
			srcHeight--;
		}
	}

	private static void BlitXrayGadget(
		ReadOnlySpan<MaskedPixel> srcImage,
		int srcWidth,
		int srcHeight,
		byte[] dstImage,
		int dstWidth,
		int dstHeight,
		int x,
		int y,
		BlitMode mode)
	{
		var srcIndex = 0;

		if (y >= dstHeight || y + srcHeight <= 0)
			return;

		// The full pixel count is taken before clipping because the flipped start index is
		// measured from the unclipped end of the source.
		var srcPixelCount = srcHeight * srcWidth;
		var heightClip = y + srcHeight - dstHeight;

		if (heightClip > 0)
			srcHeight -= heightClip;

		if (y < 0)
		{
			srcIndex -= y * srcWidth;
			srcHeight += y;
			y = 0;
		}

		if (x >= dstWidth || x + srcWidth <= 0)
			return;

		int srcBoundary;

		if (mode.HasFlag(BlitMode.Flip))
		{
			// Flip draws source rows bottom to top. For a 4 by 3 frame with no clip, the start is
			// 8 (last row), and after each row the boundary of -8 steps back two rows, to 4 and
			// then 0. A top clip skips rows from the bottom of the source instead.
			srcIndex = srcPixelCount - srcWidth - srcIndex;
			srcBoundary = -2 * srcWidth;
		}
		else
		{
			srcBoundary = 0;
		}

		var widthClip = x + srcWidth - dstWidth;

		if (widthClip > 0)
		{
			srcWidth -= widthClip;
			srcBoundary += widthClip;
		}

		if (x < 0)
		{
			srcIndex -= x;
			srcWidth += x;
			srcBoundary -= x;
			x = 0;
		}

		var dstIndex = y * dstWidth + x;
		var dstBoundary = dstWidth - srcWidth;

		// Without Masked, the whole clipped rectangle gets the gadget bit and source pixels are
		// not read.
		if (!mode.HasFlag(BlitMode.Masked))
		{
			while (srcHeight > 0)
			{
				for (var i = 0; i < srcWidth; i++)
				{
					dstImage[dstIndex] |= _xrayGadget;
					dstIndex++;
					srcIndex++;
				}

				dstIndex += dstBoundary;
				srcIndex += srcBoundary;
				srcHeight--;
			}
		}
		else if (mode.HasFlag(BlitMode.WhenOver))
		{
			while (srcHeight > 0)
			{
				for (var i = 0; i < srcWidth; i++)
				{
					var srcPixel = srcImage[srcIndex];

					// Shifting left by four moves the terrain bit into the sign of the sbyte.
					// Shifting right by 7 then yields all ones over terrain and zero elsewhere.
					var terrainSign = (sbyte)(dstImage[dstIndex] << 4);
					// Only bit 2 of the pixel's Mask survives the AND with _xrayGadget, so the
					// gadget shows where that bit is set and terrain lies beneath.
					var alphaMask = srcPixel.Mask & terrainSign >> 7;
					dstImage[dstIndex] |= (byte)(_xrayGadget & alphaMask);

					dstIndex++;
					srcIndex++;
				}

				dstIndex += dstBoundary;
				srcIndex += srcBoundary;
				srcHeight--;
			}
		}
		else if (mode.HasFlag(BlitMode.Behind))
		{
			while (srcHeight > 0)
			{
				for (var i = 0; i < srcWidth; i++)
				{
					var srcPixel = srcImage[srcIndex];

					var terrainSign = (sbyte)(dstImage[dstIndex] << 4);
					// The inverted terrain mask keeps the gadget only where no terrain lies
					// beneath.
					var alphaMask = srcPixel.Mask & ~(terrainSign >> 7);
					dstImage[dstIndex] |= (byte)(_xrayGadget & alphaMask);

					dstIndex++;
					srcIndex++;
				}

				dstIndex += dstBoundary;
				srcIndex += srcBoundary;
				srcHeight--;
			}
		}
		else
		{
			while (srcHeight > 0)
			{
				for (var i = 0; i < srcWidth; i++)
				{
					var srcPixel = srcImage[srcIndex];

					// Plain masked mode ignores the terrain bit.
					var alphaMask = srcPixel.Mask;
					dstImage[dstIndex] |= (byte)(_xrayGadget & alphaMask);

					dstIndex++;
					srcIndex++;
				}

				dstIndex += dstBoundary;
				srcIndex += srcBoundary;
				srcHeight--;
			}
		}
	}

	private static void BlitXrayGolem(
		ReadOnlySpan<byte> srcImage,
		int srcWidth,
		int srcHeight,
		byte[] dstImage,
		int dstWidth,
		int dstHeight,
		int x,
		int y)
	{
		var srcIndex = 0;

		if (y >= dstHeight || y + srcHeight <= 0)
			return;

		var heightClip = y + srcHeight - dstHeight;

		if (heightClip > 0)
			srcHeight -= heightClip;

		if (y < 0)
		{
			srcIndex -= y * srcWidth;
			srcHeight += y;
			y = 0;
		}

		if (x >= dstWidth || x + srcWidth <= 0)
			return;

		var srcBoundary = 0;
		var widthClip = x + srcWidth - dstWidth;

		if (widthClip > 0)
		{
			srcWidth -= widthClip;
			srcBoundary += widthClip;
		}

		if (x < 0)
		{
			srcIndex -= x;
			srcWidth += x;
			srcBoundary -= x;
			x = 0;
		}

		var dstIndex = y * dstWidth + x;
		var dstBoundary = dstWidth - srcWidth;

		while (srcHeight > 0)
		{
			for (var i = 0; i < srcWidth; i++)
			{
				var srcPixel = srcImage[srcIndex];

				// Same transparency test as BlitSelectedGolem: any nonzero source pixel counts as
				// golem.
				var alphaMask = (-srcPixel | srcPixel) >> 7;
				var pixelBits = dstImage[dstIndex];
				// Terrain and any other bits are kept, while the gadget bit is replaced by the
				// golem bit. For example, 12 (terrain plus gadget) becomes 10.
				var newPixelBits = (byte)((pixelBits & ~_xrayGadget) | _xrayGolem);

				dstImage[dstIndex] ^= (byte)((pixelBits ^ newPixelBits) & alphaMask);

				dstIndex++;
				srcIndex++;
			}

			dstIndex += dstBoundary;
			srcIndex += srcBoundary;
			srcHeight--;
		}
	}

	// Color conversion

	/// <summary>Hue between 0 and 360, saturation between 0 and 1, value between 0 and 1</summary>
	private readonly struct HsvColor
	{
		public readonly float H;
		public readonly float S;
		public readonly float V;

		public HsvColor(float h, float s, float v)
		{
			H = h;
			S = s;
			V = v;
		}

		public RgbColor ToRgbColor()
		{
			// f picks the 60-degree sector and i is the position within it. Channels are
			// truncated, not rounded, when cast to byte.
			var f = H / 60;
			var i = f - MathF.Floor(f);

			var fValue = V * 255;
			var a = (byte)fValue;
			var b = (byte)(fValue * (1 - S));
			var c = (byte)(fValue * (1 - (i * S)));
			var d = (byte)(fValue * (1 - (1 - i) * S));

			// Sector 5 and above fall to the default arm. Hue 315 gives f of 5.25 and uses red a,
			// green b, blue c.
			return (int)f switch
			{
				0 => new RgbColor(a, d, b),
				1 => new RgbColor(c, a, b),
				2 => new RgbColor(b, a, d),
				3 => new RgbColor(b, c, a),
				4 => new RgbColor(d, b, a),
				_ => new RgbColor(a, b, c)
			};
		}
	}

	private readonly struct RgbColor
	{
		public readonly byte R;
		public readonly byte G;
		public readonly byte B;

		public RgbColor(byte r, byte g, byte b)
		{
			R = r;
			G = g;
			B = b;
		}

		public VgaColor ToVgaColor()
		{
			// VGA colors use six bits per component
			return new VgaColor((byte)(R >> 2), (byte)(G >> 2), (byte)(B >> 2));
		}
	}

	private struct GameGadget
	{
		public VgaGadgetInfo VgaGadgetInfo;
		public LevelGadget LevelGadget;
	}
}
