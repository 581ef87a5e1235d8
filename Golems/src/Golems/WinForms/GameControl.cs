/*
 * Hosts a game in a WinForms control. A thread-pool timer marshals each tick onto the UI thread,
 * where the nested Game turns keyboard snapshots into game key presses and then advances one step.
 * Painting builds the control panel, the viewport and the pointer sprite into a managed bitmap at
 * the game's scale, then copies the clip rectangle to the screen. Load checks its inputs, unloads
 * any previous game, hands the new game the current size, pause flag and mouse state, and starts
 * the timer. While the pointer is inside, the system cursor is hidden and confined to the
 * control's horizontal span.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Golems.Data;
using Windows.Win32;
using static Windows.Win32.UI.Input.KeyboardAndMouse.VIRTUAL_KEY;

namespace Golems.WinForms;

internal sealed partial class GameControl : Control
{
	/// <summary>
	/// Created with no due time, so it fires only after Load sets a period; Unload sets it back to
	/// infinite.
	/// </summary>
	private readonly System.Threading.Timer _timer;

	private Game? _game;
	/// <summary>
	/// Kept outside the game so a flag set while nothing is loaded still reaches the next loaded
	/// game.
	/// </summary>
	private bool _paused;

	/// <summary>
	/// The last known mouse state is tracked even with no game, so Load can pass it on to a new
	/// game.
	/// </summary>
	private bool _mouseInside;
	private Point _mousePoint;

	/// <summary>
	/// Two buffers that swap roles on each successful UpdateKeyState: _keyState holds the newest
	/// snapshot and _oldKeyState the one before, which lets a fresh press be told apart from a held
	/// key.
	/// </summary>
	private byte[] _oldKeyState = new byte[256];
	private byte[] _keyState = new byte[256];

	/// <summary>
	/// The key for each Game.Key code: F1 to F12 follow the control panel cells from the release
	/// rate to nuke.
	/// </summary>
	internal static readonly Keys[] GameKeys =
	[
		(Keys)VK_F1, (Keys)VK_F2, (Keys)VK_F3, (Keys)VK_F4, (Keys)VK_F5, (Keys)VK_F6, (Keys)VK_F7, (Keys)VK_F8,
		(Keys)VK_F9, (Keys)VK_F10, (Keys)VK_F11, (Keys)VK_F12, (Keys)VK_X, (Keys)VK_SPACE, (Keys)VK_LEFT, (Keys)VK_RIGHT,
	];

	public GameControl()
	{
		DoubleBuffered = true;
		// Opaque together with the empty OnPaintBackground leaves every pixel to OnPaint, which
		// either clears to black or copies the game bitmap.
		SetStyle(ControlStyles.Opaque, true);
		SetStyle(ControlStyles.StandardDoubleClick, false);

		// A callback that finds the previous one still inside Invoke returns without ticking, so a
		// busy UI thread drops steps instead of queueing them.
		var canTick = true;
		_timer = new System.Threading.Timer(_ =>
		{
			if (canTick)
			{
				canTick = false;
				try
				{
					// Invoke blocks this thread until Tick has run on the UI thread, which keeps
					// canTick false for the whole tick.
					Invoke(Tick);
				}
				catch (InvalidOperationException) when (!IsHandleCreated)
				{
					// The handle is already destroyed (the control is being disposed), so the tick
					// is dropped.
				}
				canTick = true;
			}
		});
	}

	[Browsable(true)]
	public event Action<GameControl, GameControl.GameResults>? GameEnded;

	[Browsable(true)]
	public event Action<GameControl>? MusicStarted;

	[Browsable(true)]
	public event Action<GameControl, Sound>? SoundPlayed;

	public bool Paused
	{
		// While a game is loaded its own flag is the one reported.
		get => _game?.Paused ?? _paused;
		set
		{
			_paused = value;
			if (_game != null)
				_game.Paused = _paused;
		}
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		if (disposing)
		{
			_timer.Dispose();
			// The game's Dispose shows the system pointer again if it was hidden and lifts the
			// cursor clip.
			_game?.Dispose();
		}
	}

	/// <summary>
	/// vgaSpecial must be given exactly when the level has a nonzero SpecialId; every other
	/// argument must be non-null.
	/// </summary>
	public void Load(ReplayableGameState gameState, Level level, VgaGround vgaGround, VgaSpecial? vgaSpecial,
		VgaMain0 vgaMain0, VgaMain1 vgaMain1, VgaMain2 vgaMain2, bool holiday)
	{
		if (gameState is null)
			throw new ArgumentNullException(nameof(gameState));
		if (level is null)
			throw new ArgumentNullException(nameof(level));
		if (vgaGround is null)
			throw new ArgumentNullException(nameof(vgaGround));
		if (level.SpecialId != 0 && vgaSpecial is null)
			throw new ArgumentNullException(nameof(vgaSpecial));
		if (level.SpecialId == 0 && vgaSpecial is not null)
			throw new ArgumentException("Unexpected value.", nameof(vgaSpecial));
		if (vgaMain0 is null)
			throw new ArgumentNullException(nameof(vgaMain0));
		if (vgaMain1 is null)
			throw new ArgumentNullException(nameof(vgaMain1));
		if (vgaMain2 is null)
			throw new ArgumentNullException(nameof(vgaMain2));

		// Stops ticks and releases the old game's pointer and clip before the game is replaced.
		Unload();
		_game = new Game(this, gameState, level, vgaGround, vgaSpecial, vgaMain0, vgaMain1, vgaMain2, holiday)
		{
			Paused = _paused,
		};

		// No mouse event arrives until the pointer moves, so a pointer already inside gets a
		// synthetic enter and move at its last position.
		_game.OnResize(Width, Height);
		if (_mouseInside)
		{
			_game.OnMouseEnter();
			_game.OnMouseMove(_mousePoint.X, _mousePoint.Y);
		}

		// Rounds 1000 / StepsPerSecond to the nearest millisecond: at 17 steps per second, (1000 +
		// 8) / 17 = 59 ms.
		var stepMilliseconds = (1000 + (int)_game.StepsPerSecond / 2) / (int)_game.StepsPerSecond;
		_timer.Change(stepMilliseconds, stepMilliseconds);
		Invalidate();
	}

	public void Unload()
	{
		// Timer callbacks stop before the game is dropped; with no game, OnPaint clears to black.
		_timer.Change(Timeout.Infinite, Timeout.Infinite);
		_game?.Dispose();
		_game = null;
		Invalidate();
	}

	public GameState? GetInitialGameState() => _game?.GetInitialGameState();

	public Replay? GetReplay() => _game?.GetReplay();

	public void StopReplaying() => _game?.StopReplaying();

	public void Restart() => _game?.Restart();

	/// <summary>
	/// Left empty so nothing is erased before OnPaint draws the whole clip rectangle.
	/// </summary>
	protected override void OnPaintBackground(PaintEventArgs e)
	{
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		if (_game != null)
		{
			_game.OnPaint(e.ClipRectangle, e.Graphics);
		}
		else
		{
			e.Graphics.Clear(Color.Black);
		}
		base.OnPaint(e);
	}

	protected override void OnResize(EventArgs e)
	{
		_game?.OnResize(Width, Height);
		base.OnResize(e);
	}

	protected override void OnGotFocus(EventArgs e)
	{
		// A fresh snapshot on focus means a key already held when focus arrives is seen as held,
		// not as a new press, on the next tick.
		UpdateKeyState();
		base.OnGotFocus(e);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		// A click gives the keys to the game, which Mono does not do for a plain control.
		Focus();
		_game?.OnMouseDown(e.X, e.Y, e.Button);
		base.OnMouseDown(e);
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		_game?.OnMouseUp(e.X, e.Y, e.Button);
		base.OnMouseUp(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		_mousePoint = new Point(e.X, e.Y);
		_game?.OnMouseMove(e.X, e.Y);
		base.OnMouseMove(e);
	}

	protected override void OnMouseEnter(EventArgs e)
	{
		_mouseInside = true;
		_game?.OnMouseEnter();
		base.OnMouseEnter(e);
	}

	protected override void OnMouseLeave(EventArgs e)
	{
		_mouseInside = false;
		_game?.OnMouseLeave();
		base.OnMouseLeave(e);
	}

	private void Tick() => _game?.Tick();

	private static Rectangle ToRectangle(Golems.Game.Rectangle rectangle) =>
		new(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);

	private bool UpdateKeyState()
	{
		// Fills the older buffer and, on success, swaps it in as the newest, so the former newest
		// becomes the old one. On failure both buffers stay as they were and the caller skips key
		// handling.
		var oldKeyState = _oldKeyState;
		var success = PInvoke.GetKeyboardState(oldKeyState);
		if (success)
		{
			_oldKeyState = _keyState;
			_keyState = oldKeyState;
		}
		return success;
	}

	public sealed class GameResults
	{
		public GameResults(bool replayed, byte savedCount, byte requiredCount, byte totalCount, uint stepCount, bool hasTimeRemaining)
		{
			Replayed = replayed;
			SavedCount = savedCount;
			RequiredCount = requiredCount;
			TotalCount = totalCount;
			StepCount = stepCount;
			HasTimeRemaining = hasTimeRemaining;
		}

		public bool Replayed { get; }

		public byte SavedCount { get; }

		public byte RequiredCount { get; }

		public byte TotalCount { get; }

		public uint StepCount { get; }

		public bool HasTimeRemaining { get; }

		public string GetFormattedStepCount()
		{
			// Counts 17 steps as one second. For 1043 steps: 61 seconds and 6 frames, then 1
			// minute and 1 second, giving "1m 01s 06∿"; 1020 steps give just "1m" and 0 steps give
			// "0∿".
			var seconds = StepCount / 17;
			var frames = StepCount - (seconds * 17);
			var minutes = seconds / 60;
			seconds -= minutes * 60;

			string result;
			if (minutes > 0)
			{
				result = $"{minutes}m";
				if (seconds > 0 || frames > 0)
				{
					result += $" {seconds:D2}s";
					if (frames > 0)
						result += $" {frames:D2}∿";
				}
			}
			else if (seconds > 0)
			{
				result = $"{seconds}s";
				if (frames > 0)
					result += $" {frames:D2}∿";
			}
			else
			{
				result = $"{frames}∿";
			}
			return result;
		}
	}

	private sealed partial class Game : Golems.Game, IDisposable
	{
		private readonly GameControl _gameControl;
		private readonly uint[] _viewPalette;
		private readonly uint[] _xrayViewPalette;
		private readonly uint[] _controlPanelPalette;
		/// <summary>
		/// Which of the 16 game keys this wrapper has reported down, indexed by Key code, so a
		/// key-up is only sent after a matching key-down.
		/// </summary>
		private readonly bool[] _gameKeysDown = new bool[16];
		/// <summary>
		/// Pointer sprites pre-scaled to the current Scale and rebuilt whenever it changes.
		/// </summary>
		private ManagedBitmap _crosshairPointerBitmap;
		private ManagedBitmap _selectionPointerBitmap;

		private int _width;
		private int _height;
		/// <summary>
		/// Dropped on resize and created at the new size on the next paint.
		/// </summary>
		private ManagedBitmap? _bitmap;
		/// <summary>
		/// Mouse position snapped to the scale grid; the pointer sprite is centred on it.
		/// </summary>
		private Point _snappedMousePoint;
		private bool _mousePointerHidden;

		public Game(GameControl gameControl, ReplayableGameState gameState, Level level, VgaGround vgaGround, VgaSpecial? vgaSpecial, VgaMain0 vgaMain0, VgaMain1 vgaMain1, VgaMain2 vgaMain2, bool holiday)
			: base(gameState, level, vgaGround, vgaSpecial, vgaMain0, vgaMain1, vgaMain2, holiday)
		{
			_gameControl = gameControl;
			_viewPalette = ViewPalette.ToArgb();
			_xrayViewPalette = XrayViewPalette.ToArgb();
			_controlPanelPalette = ControlPanelPalette.ToArgb();
			// Needs _viewPalette, so it must come after the palette conversion above.
			ResizePointerBitmaps(Scale);
		}

		public void Dispose()
		{
			UnclipMouse();
			if (_mousePointerHidden)
			{
				Cursor.Show();
				_mousePointerHidden = false;
			}
		}

		public void Tick()
		{
			// Key handling runs only when a new keyboard snapshot was taken; the game still steps
			// either way.
			if (_gameControl.UpdateKeyState())
			{
				var oldKeyState = _gameControl._oldKeyState;
				var keyState = _gameControl._keyState;

				// A press counts only on the tick it goes from up to down, with neither Ctrl nor
				// Alt held and the control focused, so a combination such as Alt+F4 is not sent to
				// the game.
				bool GetKeyWentDown(Keys key) => GetKeyIsDown(key) && !GetKeyWasDown(key) &&
					!GetKeyIsDown(Keys.ControlKey) && !GetKeyIsDown(Keys.Menu) && _gameControl.Focused;
				// GetKeyboardState sets the high bit for a key that is down, so a negative signed
				// byte means down.
				bool GetKeyWasDown(Keys key) => (sbyte)oldKeyState[(int)key] < 0;
				bool GetKeyIsDown(Keys key) => (sbyte)keyState[(int)key] < 0;

				for (var code = 0; code < _gameKeysDown.Length; code++)
				{
					var gameKey = (Key)code;
					var key = GameKeys[code];
					ref var down = ref _gameKeysDown[(int)gameKey];
					// A held key is released as soon as it is up, whatever Ctrl, Alt or focus are
					// doing; only a new press uses the stricter test.
					if (down)
					{
						if (!GetKeyIsDown(key))
						{
							OnKeyUp(gameKey);
							down = false;
						}
					}
					else
					{
						if (GetKeyWentDown(key))
						{
							OnKeyDown(gameKey);
							down = true;
						}
					}
				}
			}
			base.Tick();
		}

		public override void Invalidate(Golems.Game.Rectangle rectangle) => _gameControl.Invalidate(ToRectangle(rectangle));

		public override void Update() => _gameControl.Update();

		public override void InvalidateMouse() => _gameControl.Invalidate();

		protected override void OnGameEnded() => _gameControl.GameEnded?.Invoke(_gameControl,
			new GameResults(ReplayStepCount is not null, SavedCount, MinSavedCount, MaxReleasedCount, StepCount, TimeTotalStepsRemaining != 0));

		protected override void OnMusicStarted() => _gameControl.MusicStarted?.Invoke(_gameControl);

		protected override void OnSoundPlayed(Sound sound) => _gameControl.SoundPlayed?.Invoke(_gameControl, sound);

		internal void OnResize(int width, int height)
		{

			// The size is clamped to the game's minimum, and an unchanged size returns early
			// without dropping the bitmap.
			if (width < MinWidth) width = MinWidth;
			if (height < MinHeight) height = MinHeight;

			if (width == _width && height == _height) return;

			_width = width;
			_height = height;
			_bitmap = null;

			var oldScale = Scale;
			base.OnResize(width, height);
			// Pointer bitmaps are rebuilt only when base.OnResize changes Scale.
			if (Scale != oldScale)
				ResizePointerBitmaps(Scale);
			_gameControl.Invalidate();

			// The control's screen span may have changed, so the cursor clip is set again.
			if (MouseInside)
				ClipMouse();
		}

		internal void OnPaint(System.Drawing.Rectangle clipRectangle, Graphics graphics)
		{
			_bitmap ??= new ManagedBitmap(_width, _height);

			// The clip area is cleared first, so any pixel no image covers still gets a defined
			// value.
			_bitmap.Clear(clipRectangle);

			// Each image is drawn only if it meets the clip rectangle, and then drawn whole.
			if (clipRectangle.IntersectsWith(ToRectangle(ControlPanelRectangle)))
			{
				var panelImage = GetControlPanelImage(out _);
				_bitmap.BlitUnclipped(panelImage, ControlPanelImageWidth, ControlPanelImageHeight,
					_controlPanelPalette, ControlPanelRectangle.X, ControlPanelRectangle.Y, Scale);
			}

			if (clipRectangle.IntersectsWith(ToRectangle(ViewportRectangle)))
			{
				// The xray flag picks which palette the view indexes are mapped through.
				var viewImage = GetViewImage(out _, out var xray);
				var viewPalette = xray ? _xrayViewPalette : _viewPalette;
				_bitmap.BlitUnclipped(viewImage, ViewImageWidth, ViewImageHeight,
					viewPalette, ViewportRectangle.X, ViewportRectangle.Y, Scale);
			}

			if (MouseInside)
			{
				var mouseBitmap = MouseHasSelection ? _selectionPointerBitmap : _crosshairPointerBitmap;
				var left = _snappedMousePoint.X - (mouseBitmap.Width / 2);
				var top = _snappedMousePoint.Y - (mouseBitmap.Height / 2);
				_bitmap.Blit(mouseBitmap, left, top);
			}

			// SourceCopy writes the bitmap's pixels as they are instead of blending them with the
			// screen.
			graphics.CompositingMode = CompositingMode.SourceCopy;
			graphics.DrawImage(_bitmap.Bitmap, clipRectangle, clipRectangle, GraphicsUnit.Pixel);
		}

		internal void OnMouseEnter()
		{
			ClipMouse();
			// The hidden flag keeps Cursor.Hide and Cursor.Show paired, since the system keeps a
			// count of each.
			if (!_mousePointerHidden)
			{
				Cursor.Hide();
				_mousePointerHidden = true;
			}
			base.OnMouseEnter();
		}

		internal void OnMouseLeave()
		{
			// Undoes OnMouseEnter in reverse order: the game is told first, then the pointer is
			// shown and unclipped.
			base.OnMouseLeave();
			if (_mousePointerHidden)
			{
				Cursor.Show();
				_mousePointerHidden = false;
			}
			UnclipMouse();
		}

		internal void OnMouseMove(int x, int y)
		{
			base.OnMouseMove(x, y);

			// Snaps to the scale grid anchored at the viewport origin. C# % keeps the sign of the
			// dividend, so a negative remainder gets one Scale added. With Scale 3 and viewport X
			// 10, mouse X 15 snaps to 13, mouse X 8 snaps to 7 and mouse X 7 stays at 7.
			var snappedX = MousePoint.X - ViewportRectangle.X;
			var extraPixels = snappedX % Scale;
			if (extraPixels < 0)
				extraPixels += Scale;
			snappedX = snappedX - extraPixels + ViewportRectangle.X;

			var snappedY = MousePoint.Y - ViewportRectangle.Y;
			extraPixels = snappedY % Scale;
			if (extraPixels < 0)
				extraPixels += Scale;
			snappedY = snappedY - extraPixels + ViewportRectangle.Y;

			// Repaints at once only when the snapped point moves, so motion within one scaled
			// pixel costs no paint.
			if (snappedX != _snappedMousePoint.X || snappedY != _snappedMousePoint.Y)
			{
				_snappedMousePoint = new Golems.Game.Point(snappedX, snappedY);
				_gameControl.Invalidate();
				_gameControl.Update();
			}
		}

		internal void OnMouseDown(int x, int y, MouseButtons button)
		{
			// Buttons other than left, right and middle map to null and are ignored.
			if (ToMouseButton(button) is { } mouseButton)
				OnMouseDown(x, y, mouseButton);
		}

		internal void OnMouseUp(int x, int y, MouseButtons button)
		{
			if (ToMouseButton(button) is { } mouseButton)
				OnMouseUp(x, y, mouseButton);
		}

		private static Golems.Game.MouseButton? ToMouseButton(MouseButtons button) => button switch
		{
			MouseButtons.Left => Golems.Game.MouseButton.Left,
			MouseButtons.Right => Golems.Game.MouseButton.Right,
			MouseButtons.Middle => Golems.Game.MouseButton.Middle,
			_ => null,
		};

		// The pointer sprites are rendered into bitmaps at the current scale.
		// Rebuilt on scale change (and at construction).
		private void ResizePointerBitmaps(int scale)
		{
			// Each 16 by 16 sprite is drawn through the view palette, enlarged by whole pixels to
			// the given scale.
			_crosshairPointerBitmap = new ManagedBitmap(16 * scale, 16 * scale);
			_crosshairPointerBitmap.BlitUnclipped(Pointers.CrosshairPointerImage.AsSpan(), 16, 16,
				_viewPalette, 0, 0, scale);
			_selectionPointerBitmap = new ManagedBitmap(16 * scale, 16 * scale);
			_selectionPointerBitmap.BlitUnclipped(Pointers.SelectionPointerImage.AsSpan(), 16, 16,
				_viewPalette, 0, 0, scale);
		}

		private void ClipMouse()
		{
			// Only the clip's left edge and width are set to the control's screen span; the
			// current vertical bounds are kept, so the pointer can still leave above or below.
			var clip = Cursor.Clip;
			var rect = _gameControl.RectangleToScreen(new System.Drawing.Rectangle(0, 0, Width, 0));
			clip.X = rect.X;
			clip.Width = rect.Width;
			Cursor.Clip = clip;
		}

		private static void UnclipMouse()
		{
			// An empty rectangle lifts the clip.
			Cursor.Clip = default;
		}
	}
}
