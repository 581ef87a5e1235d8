using System;
using System.Collections.Immutable;
using Golems.Data;

namespace Golems;

internal sealed partial class ViewRenderer
{
	/// <summary>
	/// The countdown digits are drawn in palette entry 3, one of the common colours.
	/// </summary>
	private const byte _countDownDigitValue = 3;

	public ViewRenderer(ReplayableGameState gameState, Level level, VgaGround vgaGround, VgaMain0 vgaMain0, VgaMain1 vgaMain1)
	{
		_gameState = gameState;
		_vgaMain0 = vgaMain0;
		_countDownDigits = vgaMain1.CountDownDigitMasks;
		// One entry per level gadget slot, so that entry i goes with the game state's gadget i.
		_gameGadgets = new GameGadget[level.Gadgets.Length];

		for (var i = 0; i < _gameGadgets.Length; i++)
		{
			var levelGadget = level.Gadgets[i];
			_gameGadgets[i].LevelGadget = levelGadget;

			if (!levelGadget.Unused)
				_gameGadgets[i].VgaGadgetInfo = vgaGround.GadgetInfos[levelGadget.Id];
		}
	}

	/// <summary>
	/// Values of a golem's sbyte Direction.
	/// </summary>
	internal static class FlipDirection
	{
		public const sbyte Left = -1;
		public const sbyte Right = 1;
	}

	private void RenderGolems(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		foreach (var golem in _gameState.Golems)
		{
			if (golem.Nonexistent)
				continue;

			var (golemImage, width, height, x, y) = GetGolemImage(in golem, viewX);
			Vga.BlitKeyed(golemImage.AsSpan(), width, height, image, imageWidth, imageHeight, x, y);

			// The bomb countdown shows 5 down to 1 above the head, one digit per 16 steps.
			if (golem.BombingStepsRemaining != 0)
			{
				var digitMask = _countDownDigits[(golem.BombingStepsRemaining >> 4) + 1];
				Vga.BlitSolid(digitMask.AsSpan(), VgaMain1.CountDownDigitMaskWidth, VgaMain1.CountDownDigitMaskHeight,
					image, imageWidth, imageHeight, x + 4, y - VgaMain1.CountDownDigitMaskHeight, _countDownDigitValue);
			}
		}
	}

	private void RenderGadgets(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		var gadgets = _gameState.Gadgets;

		for (var i = 0; i < _gameGadgets.Length; i++)
		{
			ref readonly var gameGadget = ref _gameGadgets[i];

			if (gameGadget.LevelGadget.Unused)
				continue;

			// A gadget shows its still image until it first animates.
			if (gadgets[i].HasRun)
				LevelRenderer.RenderGadget(in gameGadget.VgaGadgetInfo, gameGadget.LevelGadget, gadgets[i].FrameIndex,
					image, imageWidth, imageHeight, -viewX - TerrainImageViewXOffset, 0);
			else
				LevelRenderer.RenderGadget(in gameGadget.VgaGadgetInfo, gameGadget.LevelGadget,
					image, imageWidth, imageHeight, -viewX - TerrainImageViewXOffset, 0);
		}
	}

	private void RenderSelectedGolemIndex(byte golemIndex, byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		ref readonly var golem = ref _gameState.Golems[golemIndex];

		if (golem.Nonexistent)
			return;

		var (golemImage, width, height, x, y) = GetGolemImage(in golem, viewX);
		BlitSelectedGolem(golemImage.AsSpan(), width, height, image, imageWidth, imageHeight, x, y);
	}

	private void RenderXrayGadgets(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		var gadgets = _gameState.Gadgets;

		for (var i = 0; i < _gameGadgets.Length; i++)
		{
			ref readonly var gameGadget = ref _gameGadgets[i];
			var levelGadget = gameGadget.LevelGadget;

			if (levelGadget.Unused)
				continue;

			var vgaGadgetInfo = gameGadget.VgaGadgetInfo;
			var gadgetImage = gadgets[i].HasRun ? vgaGadgetInfo.Frames[gadgets[i].FrameIndex] : vgaGadgetInfo.Image;

			// Placed as LevelRenderer.RenderGadget places it, X rounded down to a multiple of 8.
			BlitXrayGadget(gadgetImage.AsSpan(), vgaGadgetInfo.Info.Width, vgaGadgetInfo.Info.Height, image, imageWidth, imageHeight,
				(levelGadget.X & ~0b00000111) - viewX - TerrainImageViewXOffset, levelGadget.Y, levelGadget.BlitMode);
		}
	}

	/// <summary>
	/// Puts the effect of each 4x4 effect map cell into the high nibble of its pixels, which picks
	/// the hue ring of XrayColors; cells with no effect keep the grey base entries.
	/// </summary>
	private void RenderXrayHoles(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		var effectMap = _gameState.EffectMap;
		var dstIndex = 0;

		for (var y = 0; y < imageHeight; y++)
		{
			var effectRow = (GameState.EffectMapTop + (y >> 2)) * GameState.EffectMapWidth;

			for (var x = 0; x < imageWidth; x++)
			{
				var effect = effectMap[effectRow + ((x + viewX + TerrainImageViewXOffset) >> 2)].Effect;
				image[dstIndex] |= (byte)((byte)effect << 4);
				dstIndex++;
			}
		}
	}

	private void RenderXrayGolems(byte[] image, int imageWidth, int imageHeight, int viewX)
	{
		foreach (var golem in _gameState.Golems)
		{
			if (golem.Nonexistent)
				continue;

			var (golemImage, width, height, x, y) = GetGolemImage(in golem, viewX);
			BlitXrayGolem(golemImage.AsSpan(), width, height, image, imageWidth, imageHeight, x, y);
		}
	}

	/// <summary>
	/// The golem's frame and size, and where it goes in the view: the golem's offsets place the
	/// frame's top left corner.
	/// </summary>
	private (ImmutableArray<byte>, int, int, int, int) GetGolemImage(in GameState.ReadOnlyGolem golem, int viewX)
	{
		var (image, width, height) = GetGolemImage(_vgaMain0, in golem);
		return (image, width, height, golem.X + golem.LeftOffset - viewX - TerrainImageViewXOffset, golem.Y + golem.TopOffset);
	}
}
