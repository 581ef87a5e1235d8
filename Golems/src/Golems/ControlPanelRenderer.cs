/*
 * Draws the 320-by-40 control panel into a caller's byte buffer, using images from VgaMain2 and
 * values read from ReplayableGameState. Render copies the base panel, overlays the counters and
 * the selection, pause and nuke frames, then rebuilds the minimap from terrain and golem positions
 * and frames the visible view on it. The status overload formats a 40-character line and hands it
 * to the glyph overload, which draws it along the top. Only the scratch buffers for digits and
 * minimap persist between calls.
 */
namespace Golems;

using System;
using System.Collections.Immutable;
using Golems.Data;

internal sealed class ControlPanelRenderer
{
	private readonly ReplayableGameState _gameState;
	private readonly ImmutableArray<byte> _controlPanelImage;
	private readonly ImmutableArray<ImmutableArray<byte>> _controlDigitImages;
	private readonly ImmutableArray<ImmutableArray<byte>> _statusCharImages;
	private readonly byte[] _controlDigitsImage = new byte[8 * 8];
	private readonly byte[] _minimapImage = new byte[104 * 20];

	public ControlPanelRenderer(ReplayableGameState gameState, VgaMain2 vgaMain2)
	{
		_gameState = gameState;
		_controlPanelImage = vgaMain2.ControlPanelImage;
		_controlDigitImages = vgaMain2.ControlDigitImages;
		_statusCharImages = vgaMain2.StatusCharImages;
	}

	public void Render(byte[] image, StepAction selectedSkill, bool paused, byte marchingAntsProgress, int viewX, int viewWidth)
	{
		// The base panel must be copied first, since every later step draws over it.
		_controlPanelImage.CopyTo(image);
		RenderDigits(image, 0, _gameState.MinReleaseRate);
		RenderDigits(image, 1, _gameState.ReleaseRate);
		RenderDigits(image, 2, _gameState.ClimbSkillCount);
		RenderDigits(image, 3, _gameState.FloatSkillCount);
		RenderDigits(image, 4, _gameState.BombSkillCount);
		RenderDigits(image, 5, _gameState.BlockSkillCount);
		RenderDigits(image, 6, _gameState.BuildSkillCount);
		RenderDigits(image, 7, _gameState.BashSkillCount);
		RenderDigits(image, 8, _gameState.MineSkillCount);
		RenderDigits(image, 9, _gameState.DigSkillCount);
		// Slots are 16 pixels wide, so slot n starts at x = 16n; the pause frame uses slot 10 and
		// the nuke frame slot 11.
		Vga.DrawRectangle(image, 320, 40, 16 * (byte)selectedSkill, 16, 16, 24, 3);
		if (paused)
		{
			Vga.DrawDashedRectangle(image, 320, 40, 160, 16, 16, 24, 0, 3, marchingAntsProgress);
		}
		if (_gameState.Nuking)
		{
			Vga.DrawRectangle(image, 320, 40, 176, 16, 16, 24, 3);
		}
		RenderMinimap(image);
		int viewLeftX = viewX + 16, viewRightX = viewX + viewWidth + 16;
		// Scales each edge by 104/1664, i.e. 1/16, rounded to nearest: an edge at 40 gives
		// (4160 + 832) / 1664 = 3.
		int minimapViewLeftX = ((viewLeftX << 6) + (viewLeftX << 5) + (viewLeftX << 3) + 832) / 1664;
		int minimapViewRightX = ((viewRightX << 6) + (viewRightX << 5) + (viewRightX << 3) + 832) / 1664;
		// The frame is one pixel wider on each side of the scaled view and spans rows 17 to 38
		// around the minimap: edges 40 and 360 scale to 3 and 23, giving left 210 and width 22.
		int left = 208 + minimapViewLeftX - 1, top = 17;
		int width = minimapViewRightX - minimapViewLeftX + 2, height = 22;
		Vga.DrawRectangle(image, 320, 40, left, top, width, height, 3);
	}

	/// <summary>
	/// Draws only the dashed pause frame, as Render does, so the dashes can move with
	/// marchingAntsProgress without the rest of the panel being redrawn.
	/// </summary>
	public void RenderMarchingAnts(byte[] image, bool paused, byte marchingAntsProgress)
	{
		if (paused)
		{
			Vga.DrawDashedRectangle(image, 320, 40, 160, 16, 16, 24, 0, 3, marchingAntsProgress);
		}
	}

	public void RenderStatusText(byte[] image, ReadOnlySpan<char> text)
	{
		// Character i fills the 8-by-16 cell at x = 8i, so 40 characters span the full width.
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			int glyphIndex;
			if (c == '%')
			{
				glyphIndex = 0;
			}
			else if ((uint)(c - '0') <= '9' - '0')
			{
				glyphIndex = (c - '0') + 1;
			}
			else if (c == ':')
			{
				glyphIndex = 11;
			}
			else if ((uint)(c - 'A') <= 'Z' - 'A')
			{
				glyphIndex = (c - 'A') + 12;
			}
			else
			{
				// Any other character, space included, blanks its cell.
				Vga.Clear(image, 320, 40, (i << 3) + 0, 0, 8, 16);
				continue;
			}
			Vga.Blit(_statusCharImages[glyphIndex].AsSpan(), 8, 16, image, 320, 40, (i << 3) + 0, 0);
		}
	}

	/// <summary>
	/// Builds the 40-character status line: the activity and count of the golems under the cursor,
	/// then OUT (golems in play), IN (percentage saved) and TIME (minutes:seconds left).
	/// </summary>
	public void RenderStatusText(byte[] image, byte selectedGolemIndex, byte selectionGolemCount)
	{
		Span<char> text = stackalloc char[40];
		text.Fill(' ');
		// An index past the golem list leaves the activity and count columns blank.
		if (selectedGolemIndex < _gameState.Golems.Length)
		{
			string name = _gameState.Golems[selectedGolemIndex].Activity.ToString().ToUpperInvariant();
			name.AsSpan().CopyTo(text);
			Format(text.Slice(name.Length + 1), selectionGolemCount);
		}
		"OUT".AsSpan().CopyTo(text.Slice(14));
		Format(text.Slice(18), _gameState.ExistentCount);
		"IN".AsSpan().CopyTo(text.Slice(22));
		// Integer percentage, 0 when nothing can be released: 7 saved of 20 gives 35.
		int savedPercent = _gameState.MaxReleasedCount == 0 ? 0 : _gameState.SavedCount * 100 / _gameState.MaxReleasedCount;
		Format(text.Slice(25), savedPercent);
		// The '%' goes right after the last digit, over Format's padding; for 35 it lands at
		// column 27.
		text[25 + (savedPercent >= 100 ? 3 : savedPercent >= 10 ? 2 : 1)] = '%';
		"TIME".AsSpan().CopyTo(text.Slice(30));
		// Only the units digit of the minutes is shown, while the seconds always get two digits,
		// so 5 seconds shows as 05.
		text[35] = (char)('0' + _gameState.TimeMinutesRemaining % 10);
		text[36] = ':';
		text[37] = (char)('0' + _gameState.TimeSecondsRemaining / 10);
		text[38] = (char)('0' + _gameState.TimeSecondsRemaining % 10);
		RenderStatusText(image, text);
	}

	private void RenderDigits(byte[] image, int index, byte value)
	{
		if (value != 0)
		{
			// Tens use even glyphs and units odd ones, so 47 picks glyphs 8 and 15; hundreds are
			// dropped by the modulo.
			int tensGlyphIndex = (((value / 10) % 10) << 1) + 0;
			int unitsGlyphIndex = (((value % 10) << 1) + 1);
			ImmutableArray<byte> left = _controlDigitImages[tensGlyphIndex];
			ImmutableArray<byte> right = _controlDigitImages[unitsGlyphIndex];
			// Each row takes columns 4 to 7 of the tens glyph as its left half and columns 0 to 3
			// of the units glyph as its right half, keeping the low two bits.
			for (int k = 0; k < _controlDigitsImage.Length; k += 8)
			{
				for (int l = 0; l < 4; l++)
				{
					int x = k + 0 + l;
					_controlDigitsImage[x] = (byte)(left[x + 4] & 3);
					_controlDigitsImage[x + 4] = (byte)(right[x] & 3);
				}
			}
		}
		else
		{
			// A zero value fills the cell with index 3 instead of digits.
			for (int i = 0; i < _controlDigitsImage.Length; i++)
			{
				_controlDigitsImage[i] = 3;
			}
		}
		Vga.Blit(_controlDigitsImage, 8, 8, image, 320, 40, 4 + (index << 4), 17);
	}

	private void RenderMinimap(byte[] image)
	{
		ReadOnlySpan<byte> terrainImage = _gameState.TerrainImage;
		int minimapImageIndex = 0;
		int terrainImageIndex = 0;
		// Terrain rows are 1664 bytes (104 times 16); each minimap pixel covers a 16-by-8 block.
		for (int h = 20; h > 0; h--)
		{
			for (int w = 104; w > 0; w--)
			{
				int solidCount = 0;
				// Each minimap pixel sums bit 3 over a 16x8 block of terrain, so solidCount counts solid
				// pixels out of 128.
				for (int y = 8; y > 0; y--)
				{
					for (int x = 16; x > 0; x--)
					{
						solidCount += terrainImage[terrainImageIndex] & 8;
						terrainImageIndex++;
					}
					terrainImageIndex += 16 * 104 - 16;
				}
				// Each solid pixel added 8, so this yields 0 to 128; half solid maps to 6, a
				// quarter to 10.
				solidCount >>= 3;
				_minimapImage[minimapImageIndex] = solidCount >= 64 ? (byte)6 : solidCount >= 32 ? (byte)10 : (byte)0;
				// Rewinds the 8 rows just walked and steps 16 columns right, to the next block.
				terrainImageIndex -= 8 * 16 * 104 - 16;
				minimapImageIndex++;
			}
			// After 104 blocks the index sits one row into the band, so this skips the other 7
			// rows.
			terrainImageIndex += 8 * 16 * 104 - 16 * 104;
		}
		ReadOnlySpan<GameState.ReadOnlyGolem> golems = _gameState.Golems;
		for (int i = 0; i < golems.Length; i++)
		{
			GameState.ReadOnlyGolem golem = golems[i];
			// Golem dots are drawn after the terrain so they overwrite it.
			if (!golem.Nonexistent && golem.Activity != GolemActivity.Exploding)
			{
				// The unsigned compares reject negative and too-large cells: a golem at (800, 100)
				// lands on cell (50, 11).
				int minimapY = (golem.Y - 8) / 8;
				if ((uint)minimapY < 20)
				{
					int minimapX = golem.X / 16;
					if ((uint)minimapX < 104)
					{
						_minimapImage[minimapY * 104 + minimapX] = 2;
					}
				}
			}
		}
		Vga.Blit(_minimapImage, 104, 20, image, 320, 40, 208, 18);
	}

	/// <summary>
	/// Writes up to three digits left-aligned, then pads with spaces to three characters: 7 becomes
	/// "7  " and 42 becomes "42 ".
	/// </summary>
	internal static void Format(Span<char> statusText, int value)
	{
		int index = 0, charsWritten = 0;
		if (value >= 100)
		{
			statusText[index] = (char)('0' + (value / 100) % 100);
			index++;
			charsWritten++;
		}
		if (value >= 10)
		{
			statusText[index] = (char)('0' + (value / 10) % 10);
			index++;
			charsWritten++;
		}
		statusText[index] = (char)('0' + value % 10);
		index++;
		charsWritten++;
		for (; charsWritten < 3; charsWritten++)
		{
			statusText[index] = ' ';
			index++;
		}
	}
}
