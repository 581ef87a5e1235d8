/*
 * Draws a level into an 8-bit pixel buffer and builds its effect map, a grid with one
 * AscribedEffect per cell. Terrain comes either from stacked special images or from the level's
 * pieces, each blitted with a blit mode derived from its stored flags. Gadgets are blitted on top
 * from their base image or a chosen frame. Effects are painted as clipped rectangles: metal areas
 * first as Indestructible, then the first 16 gadgets, so a gadget's effect overwrites metal where
 * they overlap. All drawing is offset by the caller's x and y.
 */
using Golems.Data;
using System;

namespace Golems;

internal static class LevelRenderer
{
	/// <summary>
	/// Draws the special images one under another, starting 320 pixels right of x; image i lands at
	/// y plus i times VgaSpecial.ImageHeight.
	/// </summary>
	public static void RenderSpecial(VgaSpecial vgaSpecial, byte[] image, int imageWidth, int imageHeight, int x, int y)
	{
		x += 320;
		for (int i = 0; i < vgaSpecial.Images.Length; ++i)
		{
			Vga.Blit(vgaSpecial.Images[i].AsSpan(), VgaSpecial.ImageWidth, VgaSpecial.ImageHeight, image, imageWidth, imageHeight, x, y);
			y += VgaSpecial.ImageHeight;
		}
	}

	/// <summary>
	/// Draws the terrain as the game builds it (the special graphics when given, else the pieces),
	/// then the gadgets' base images over it.
	/// </summary>
	public static void Render(ReadOnlySpan<LevelPiece> levelPieces, ReadOnlySpan<LevelGadget> levelGadgets, VgaGround vgaGround, VgaSpecial? vgaSpecial, VgaImage image, int x, int y)
	{
		if (vgaSpecial != null)
		{
			RenderSpecial(vgaSpecial, image.Pixels, image.Width, image.Height, x, y);
		}
		else
		{
			foreach (var levelPiece in levelPieces)
			{
				// A piece list ends at its first unused entry, so pieces after it are never drawn;
				// gadget lists instead skip unused entries and keep going.
				if (levelPiece.Unused)
					break;

				RenderPiece(in vgaGround.PieceInfos.ItemRef(levelPiece.Id), levelPiece, image.Pixels, image.Width, image.Height, x, y);
			}
		}

		foreach (var levelGadget in levelGadgets)
		{
			if (levelGadget.Unused)
				continue;

			RenderGadget(in vgaGround.GadgetInfos.ItemRef(levelGadget.Id), levelGadget, image.Pixels, image.Width, image.Height, x, y);
		}
	}

	public static void RenderPieces(VgaGround vgaGround, Level level, byte[] image, int imageWidth, int imageHeight, int x, int y)
	{
		RenderPieces(vgaGround.PieceInfos.AsSpan(), level, image, imageWidth, imageHeight, x, y);
	}

	public static void RenderPieces(ReadOnlySpan<VgaPieceInfo> vgaPieceInfos, Level level, byte[] image, int imageWidth, int imageHeight, int x, int y)
	{
		foreach (var levelPiece in level.Pieces)
		{
			if (levelPiece.Unused)
				break;

			// Rejects piece ids past the end of the info table before indexing it.
			if (levelPiece.Id >= vgaPieceInfos.Length)
				throw new ArgumentException();

			ref readonly var vgaPieceInfo = ref vgaPieceInfos[levelPiece.Id];
			RenderPiece(in vgaPieceInfo, levelPiece, image, imageWidth, imageHeight, x, y);
		}
	}

	public static void RenderPiece(in VgaPieceInfo vgaPieceInfo, LevelPiece levelPiece, byte[] image, int imageWidth, int imageHeight, int x, int y)
	{
		x += levelPiece.X;
		y += levelPiece.Y;

		var blitMode = levelPiece.BlitMode;
		// Keeps Behind (bit 15), moves bits 13-14 down to bits 6-7, and forces the PlanesMask and
		// Masked bits on. Example: 0x6000 becomes 0x0FC2.
		blitMode = (BlitMode)(((ushort)blitMode & (ushort)BlitMode.Behind) | (((ushort)blitMode >> 7) & 0b1100_0000) | (ushort)BlitMode.PlanesMask | (ushort)BlitMode.Masked);
		Vga.Blit(vgaPieceInfo.Image.AsSpan(), vgaPieceInfo.Info.Width, vgaPieceInfo.Info.Height, image, imageWidth, imageHeight, x, y, blitMode);
	}

	public static void RenderGadgets(VgaGround vgaGround, Level level, byte[] image, int imageWidth, int imageHeight, int x, int y)
	{
		foreach (var levelGadget in level.Gadgets)
		{
			if (levelGadget.Unused)
				continue;

			if (levelGadget.Id >= vgaGround.GadgetInfos.Length)
				throw new ArgumentException();

			var vgaGadgetInfo = vgaGround.GadgetInfos[levelGadget.Id];
			RenderGadget(in vgaGadgetInfo, levelGadget, image, imageWidth, imageHeight, x, y);
		}
	}

	public static void RenderGadget(in VgaGadgetInfo vgaGadgetInfo, LevelGadget levelGadget, byte[] image, int imageWidth, int imageHeight, int x, int y)
	{
		var vgaGadgetImage = vgaGadgetInfo.Image;
		RenderGadget(in vgaGadgetInfo.Info, vgaGadgetImage.AsSpan(), levelGadget, image, imageWidth, imageHeight, x, y);
	}

	/// <summary>
	/// Draws one animation frame instead of the base image; frameIndex must be a valid index into
	/// Frames.
	/// </summary>
	public static void RenderGadget(in VgaGadgetInfo vgaGadgetInfo, LevelGadget levelGadget, byte frameIndex, byte[] image, int imageWidth, int imageHeight, int x, int y)
	{
		var vgaGadgetImage = vgaGadgetInfo.Frames[frameIndex];
		RenderGadget(in vgaGadgetInfo.Info, vgaGadgetImage.AsSpan(), levelGadget, image, imageWidth, imageHeight, x, y);
	}

	public static void RenderEffects(VgaGround vgaGround, Level level, AscribedEffect[] effectMap, int effectMapWidth, int effectMapHeight, int x, int y)
	{
		foreach (var levelMetal in level.Metals)
		{
			if (levelMetal.Unused)
				continue;

			RenderMetalEffect(levelMetal, effectMap, effectMapWidth, effectMapHeight, x, y);
		}

		// Only gadget slots 0 to 15 are scanned, so Level.Gadgets must hold at least 16 entries;
		// the slot number is stored in each painted cell so the map records which gadget owns it.
		for (int i = 0; i < 16; ++i)
		{
			var levelGadget = level.Gadgets[i];
			if (levelGadget.Unused)
				continue;

			if (levelGadget.Id >= vgaGround.GadgetInfos.Length)
				throw new ArgumentException();
			var gadgetInfo = vgaGround.GadgetInfos[levelGadget.Id].Info;

			RenderGadgetEffect(in gadgetInfo, (byte)i, levelGadget, effectMap, effectMapWidth, effectMapHeight, x, y);
		}
	}

	public static void RenderEffects(ReadOnlySpan<GadgetInfo> gadgetInfos, Level level, AscribedEffect[] effectMap, int effectMapWidth, int effectMapHeight, int x, int y)
	{
		foreach (var levelMetal in level.Metals)
		{
			if (levelMetal.Unused)
				continue;

			RenderMetalEffect(levelMetal, effectMap, effectMapWidth, effectMapHeight, x, y);
		}

		for (int i = 0; i < 16; ++i)
		{
			if (level.Gadgets[i].Unused)
				continue;

			if (level.Gadgets[i].Id >= gadgetInfos.Length)
				throw new ArgumentException();
			var gadgetInfo = gadgetInfos[level.Gadgets[i].Id];

			RenderGadgetEffect(in gadgetInfo, (byte)i, level.Gadgets[i], effectMap, effectMapWidth, effectMapHeight, x, y);
		}
	}

	/// <summary>
	/// Metal position and size are added unchanged, with no shift, so they are taken to be in
	/// effect-map units already, unlike gadget positions.
	/// </summary>
	public static void RenderMetalEffect(LevelMetal levelMetal, AscribedEffect[] effectMap, int effectMapWidth, int effectMapHeight, int x, int y)
	{
		x += levelMetal.X;
		y += levelMetal.Y;
		RenderEffect(new AscribedEffect(Effect.Indestructible, 0), levelMetal.Width, levelMetal.Height, effectMap, effectMapWidth, effectMapHeight, x, y);
	}

	public static void RenderGadgetEffect(in GadgetInfo gadgetInfo, byte gadgetIndex, LevelGadget levelGadget, AscribedEffect[] effectMap, int effectMapWidth, int effectMapHeight, int x, int y)
	{
		// The index must fit the 16 gadget slots that RenderEffects scans.
		if (gadgetIndex > 15)
			throw new ArgumentException();

		// Effect coordinates are in 4-pixel units, hence the shift by 2. X is cast to ushort
		// first so it shifts as unsigned, while Y keeps an arithmetic shift.
		x += ((ushort)levelGadget.X >> 2) + gadgetInfo.EffectX;
		y += (levelGadget.Y >> 2) + gadgetInfo.EffectY;
		RenderEffect(new AscribedEffect(gadgetInfo.Effect, gadgetIndex), gadgetInfo.EffectWidth, gadgetInfo.EffectHeight, effectMap, effectMapWidth, effectMapHeight, x, y);
	}

	private static void RenderGadget(in GadgetInfo gadgetInfo, ReadOnlySpan<MaskedPixel> srcImage, LevelGadget levelGadget, byte[] dstImage, int dstWidth, int dstHeight, int x, int y)
	{
		// Clearing the low three bits aligns the gadget to an 8-pixel column, rounding down: X =
		// 13 gives 8 and X = -3 gives -8.
		x += levelGadget.X & ~0b00000111;
		y += levelGadget.Y;
		Vga.Blit(srcImage, gadgetInfo.Width, gadgetInfo.Height, dstImage, dstWidth, dstHeight, x, y, levelGadget.BlitMode);
	}

	private static void RenderEffect(AscribedEffect effect, int effectWidth, int effectHeight, AscribedEffect[] effectMap, int effectMapWidth, int effectMapHeight, int x, int y)
	{
		// Clips the rectangle to the map, rows first and then columns, and returns early when it
		// lies wholly outside on either axis.
		if (y >= effectMapHeight || y + effectHeight <= 0)
			return;

		// Example: with map height 50, y = 45 and height 10, extraBottomHeight is 5, so only 5
		// rows are filled.
		int extraBottomHeight = (y + effectHeight) - effectMapHeight;
		if (extraBottomHeight > 0)
			effectHeight -= extraBottomHeight;
		if (y < 0)
		{
			effectHeight += y;
			y = 0;
		}

		if (x >= effectMapWidth || x + effectWidth <= 0)
			return;

		int extraRightWidth = (x + effectWidth) - effectMapWidth;
		if (extraRightWidth > 0)
			effectWidth -= extraRightWidth;
		// Example: with map width 100, x = -3 and width 10, the rectangle trims to width 7
		// starting at column 0.
		if (x < 0)
		{
			effectWidth += x;
			x = 0;
		}

		int mapOffset = (y * effectMapWidth) + x;
		// After effectWidth cells of a row are filled, adding the leftover width moves mapOffset
		// to the same column one row down; in the example above that is 93.
		int extraOffset = effectMapWidth - effectWidth;
		while (effectHeight > 0)
		{
			for (int ii = 0; ii < effectWidth; ++ii)
			{
				effectMap[mapOffset] = effect;
				++mapOffset;
			}
			mapOffset += extraOffset;

			--effectHeight;
		}
	}
}
