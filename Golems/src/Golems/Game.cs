/*
 * Turns keyboard and mouse input into game steps and keeps a rendered view image and control panel
 * image in step with a replayable game state. Input handlers only record what happened, in held
 * flags, latched key presses and queued actions. Each call to Tick then applies that input, moves
 * the game forward or backward, and scrolls the view. Dirty flags shared by all methods are turned
 * into Invalidate calls on the subclass by InvalidateIfOutdated. GetViewImage and
 * GetControlPanelImage re-render and clear those flags when the subclass draws, and OnResize sets
 * the scale and the layout rectangles.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Golems.Data;

namespace Golems;

internal abstract class Game
{
	/// <summary>
	/// The eight skill keys must stay consecutive from ClimbSkill to DigSkill. OnKeyDown and
	/// OnKeyUp index _skillKeyStates by subtracting ClimbSkill, and Tick adds that same index to
	/// StepAction.AssignClimbSkill.
	/// </summary>
	internal enum Key
	{
		ReleaseRateDecrease = 0,
		ReleaseRateIncrease = 1,
		ClimbSkill = 2,
		FloatSkill = 3,
		BombSkill = 4,
		BlockSkill = 5,
		BuildSkill = 6,
		BashSkill = 7,
		MineSkill = 8,
		DigSkill = 9,
		Pause = 10,
		Nuke = 11,
		XrayView = 12,
		Faster = 13,
		FastBackward = 14,
		FastForward = 15,
	}
	internal enum MouseButton
	{
		Left = 0,
		Middle = 1,
		Right = 2,
	}
	/// <summary>
	/// Down tracks whether the key is held now. Pressed latches on a fresh key-down and is cleared
	/// only when Tick consumes it, so a press released before the next Tick is still acted on.
	/// </summary>
	[Flags]
	private enum KeyState : byte
	{
		None = 0,
		Down = 1 << 0,
		Pressed = 1 << 1,
	}
	internal readonly struct Point(int x, int y) : IEquatable<Point>
	{
		public int X { get; } = x;
		public int Y { get; } = y;
		public static bool operator ==(Point left, Point right)
			=> left.Equals(right);
		public static bool operator !=(Point left, Point right)
			=> !(left == right);
		public override bool Equals(
			[NotNullWhen(true)] object? obj) =>
			(obj is Point other)
			&& Equals(other);
		public bool Equals(Point other)
			=> (X == other.X)
			&& (Y == other.Y);
		public override int GetHashCode()
			=> HashCode.Combine(X, Y);
	}
	/// <summary>
	/// Contains is half-open: Left and Top are inside, Right and Bottom are not. For example,
	/// Rectangle(0, 160, 320, 40) contains y from 160 to 199.
	/// </summary>
	internal readonly struct Rectangle(int x, int y, int width, int height) :
		IEquatable<Rectangle>
	{
		public int X { get; } = x;
		public int Y { get; } = y;
		public int Width { get; } = width;
		public int Height { get; } = height;
		public int Left => X;
		public int Top => Y;
		public int Right => X + Width;
		public int Bottom => Top + Height;
		public static bool operator ==(Rectangle left, Rectangle right)
			=> left.Equals(right);
		public static bool operator !=(Rectangle left, Rectangle right)
			=> !(left == right);
		public bool Contains(int x, int y)
			=> (x >= Left)
			&& (x < Right)
			&& (y >= Top)
			&& (y < Bottom);
		public bool Contains(Point point)
			=> Contains(point.X, point.Y);
		public override bool Equals(
			[NotNullWhen(true)] object? obj) =>
			(obj is Rectangle other)
			&& Equals(other);
		public bool Equals(Rectangle other)
			=> (X == other.X)
			&& (Y == other.Y)
			&& (Width == other.Width)
			&& (Height == other.Height);
		public override int GetHashCode()
			=> HashCode.Combine(X, Y, Width, Height);
	}
	/// <summary>
	/// At scale 1 the layout is a 320-pixel view row, 160 high, over a 40-high control panel, which
	/// gives 320 by 200 in total.
	/// </summary>
	public const int MinWidth = 320;
	public const int MinHeight = 200;
	private const int _minViewWidth = 320;
	private const int _viewHeight = 160;

	/// <summary>
	/// Every step, rewind, release rate change and golem selection query goes through this state.
	/// </summary>
	private readonly ReplayableGameState _gameState;
	private readonly ViewRenderer _viewRenderer;
	private readonly ReplayCalloutRenderer _replayCalloutRenderer;
	private readonly ControlPanelRenderer _controlPanelRenderer;

	private int _width = MinWidth;
	private int _height = MinHeight;
	private int _scale = 1;
	/// <summary>
	/// Starts true so the first GetViewImage call renders.
	/// </summary>
	private bool _updateView = true;
	/// <summary>
	/// Set by mouse, view and step changes. UpdateSelection runs lazily before invalidating or
	/// before rendering the panel.
	/// </summary>
	private bool _updateSelection;
	private bool _xrayView;
	private readonly VgaColor[] _viewPalette;
	/// <summary>
	/// Width of the view image in unscaled pixels, kept between _minViewWidth and ViewImageMaxWidth
	/// by OnResize.
	/// </summary>
	private int _viewWidth = MinWidth;
	private int _viewX;
	/// <summary>
	/// Advances only while paused. Tick redraws the ants on every second tick, and the renderer
	/// receives this count shifted right by one.
	/// </summary>
	private byte _marchingAntsTickCount;
	/// <summary>
	/// One palette index per pixel. OnResize replaces it whenever the view width changes.
	/// </summary>
	private byte[] _viewImage = new byte[MinWidth * _viewHeight];
	/// <summary>
	/// Rectangles are in window pixels, so they already include _scale.
	/// </summary>
	private Rectangle _viewportRectangle = new(0, 0, MinWidth, _viewHeight);
	private bool _updateControlPanel = true;
	private bool _updateMarchingAnts = true;
	private readonly VgaColor[] _controlPanelPalette;
	private readonly byte[] _controlPanelImage = new byte[ControlPanelImageWidth * ControlPanelImageHeight];
	private Rectangle _controlPanelRectangle = new(0, _viewHeight, MinWidth, ControlPanelImageHeight);
	private Rectangle _gameRectangle;
	private bool _updateMouse;
	private StepAction _selectedSkill = StepAction.AssignClimbSkill;
	/// <summary>
	/// Unscaled game coordinates under the mouse, computed by UpdateSelection. A left click in the
	/// view uses them together with _selectedSkill.
	/// </summary>
	private int _selectionX = 0;
	private int _selectionY = 0;
	private bool _selectionIdle = false;
	private byte _selectedGolemIndex = GameState.NoGolemIndex;
	private byte _assignedGolemIndex = GameState.NoGolemIndex;
	private byte _selectionGolemCount = 0;
	/// <summary>
	/// An action queued by a click or key while running. Tick passes it to the next forward step
	/// and resets it after every step iteration, so it is applied at most once.
	/// </summary>
	private StepAction _action = StepAction.NoAction;
	private int _actionX = 0;
	private int _actionY = 0;
	private bool _actionIdle = false;
	private bool _releaseRateDecreaseKeyDown;
	private bool _releaseRateIncreaseKeyDown;
	private readonly KeyState[] _skillKeyStates = new KeyState[8];
	private KeyState _pauseKeyState;
	private KeyState _nukeKeyState;
	/// <summary>
	/// Shift register: each fresh nuke key-down shifts in a 1. Both low bits set means two presses
	/// have been recorded, so both timestamps hold real values.
	/// </summary>
	private byte _nukeKeyPressValid;
	/// <summary>
	/// Timestamp0 is the latest fresh nuke key-down; Timestamp1 is the one before it.
	/// </summary>
	private long _nukeKeyPressTimestamp0;
	private long _nukeKeyPressTimestamp1;
	private bool _xrayViewKeyDown;
	private bool _fasterKeyDown;
	private KeyState _fastBackwardKeyState;
	/// <summary>
	/// Reference time for key repeat while the fast backward key is held; Tick moves it forward
	/// each time a repeat fires.
	/// </summary>
	private long _fastBackwardKeyTimestamp;
	private KeyState _fastForwardKeyState;
	private long _fastForwardKeyTimestamp;
	private bool _mouseInside;
	private Point _mousePoint;
	private bool _selectIdleRightMouseButtonDown;
	private bool _releaseRateDecreaseLeftMouseButtonDown;
	private bool _releaseRateIncreaseLeftMouseButtonDown;
	/// <summary>
	/// Null until the nuke button is first clicked. The lifted subtraction then gives null and the
	/// comparison is false, so a first click never counts as a double click.
	/// </summary>
	private long? _nukeLeftMouseButtonClickTimestamp;
	private bool _minimapLeftMouseButtonDown;
	private bool _paused;
	/// <summary>
	/// Step count seen at the end of the previous Tick. Tick compares it with the current count so
	/// OnGameEnded fires only on the tick where the game ends.
	/// </summary>
	private uint _stepCount;

	protected Game(
		ReplayableGameState gameState,
		Level level,
		VgaGround vgaGround,
		VgaSpecial? vgaSpecial,
		VgaMain0 vgaMain0,
		VgaMain1 vgaMain1,
		VgaMain2 vgaMain2,
		bool holiday)
	{
		ArgumentNullException.ThrowIfNull(gameState);
		ArgumentNullException.ThrowIfNull(level);
		ArgumentNullException.ThrowIfNull(vgaGround);
		// vgaSpecial must be supplied exactly when the level has a nonzero SpecialId. When it is
		// supplied, its palette is used instead of the ground palette.
		if (level.SpecialId != 0) {
			ArgumentNullException.ThrowIfNull(vgaSpecial, nameof(vgaSpecial));
		} else if (vgaSpecial != null) {
			throw new ArgumentException("Unexpected value.", nameof(vgaSpecial));
		}
		ArgumentNullException.ThrowIfNull(vgaMain0);
		ArgumentNullException.ThrowIfNull(vgaMain1);
		ArgumentNullException.ThrowIfNull(vgaMain2);
		_gameState = gameState;
		_gameState.MusicStarted += OnMusicStarted;
		_gameState.SoundPlayed += OnSoundPlayed;
		_viewRenderer = new(_gameState, level, vgaGround, vgaMain0, vgaMain1);
		_replayCalloutRenderer = new(_gameState, vgaMain0);
		_controlPanelRenderer = new(_gameState, vgaMain2);
		_selectedSkill = StepAction.AssignClimbSkill;
		_selectionX = 0;
		_selectionY = 0;
		_selectionIdle = false;
		_selectedGolemIndex = GameState.NoGolemIndex;
		_assignedGolemIndex = GameState.NoGolemIndex;
		_selectionGolemCount = 0;
		_action = StepAction.NoAction;
		_actionX = 0;
		_actionY = 0;
		_actionIdle = false;
		// Taking the current count means a state that is already done at construction does not
		// raise OnGameEnded until a step is taken.
		_stepCount = _gameState.StepCount;
		// Goes through SetViewX so the level's initial position is clamped to the range allowed
		// for the default 320-pixel view.
		SetViewX(level.InitialViewX);
		_viewPalette = vgaSpecial != null
			? vgaSpecial.GetVgaViewPalette(holiday)
			: vgaGround.GetVgaViewPalette(holiday);
		_controlPanelPalette = VgaMain2.GetVgaControlPanelPalette(
			_viewPalette,
			holiday);
	}

	public double StepsPerSecond
		=> _gameState.StepsPerSecond;
	/// <summary>
	/// Besides storing the value, this marks the panel dirty and invalidates at once, so the pause
	/// button redraws without waiting for Tick.
	/// </summary>
	public bool Paused {
		get => _paused;
		set {
			_paused = value;
			_updateControlPanel = true;
			InvalidateIfOutdated();
		}
	}
	public uint? ReplayStepCount {
		get => _gameState.ReplayStepCount;
		set {
			_gameState.ReplayStepCount = value;
			_updateControlPanel = true;
			InvalidateIfOutdated();
		}
	}
	public bool Done
		=> _gameState.Done;
	public uint StepCount
		=> _gameState.StepCount;
	public byte MaxReleasedCount
		=> _gameState.MaxReleasedCount;
	public byte MinSavedCount
		=> _gameState.MinSavedCount;
	public byte SavedCount
		=> _gameState.SavedCount;
	public uint TimeTotalStepsRemaining
		=> _gameState.TimeTotalStepsRemaining;

	public abstract void Invalidate(Rectangle rectangle);
	public abstract void Update();
	public abstract void InvalidateMouse();
	protected abstract void OnGameEnded();
	protected abstract void OnMusicStarted();
	protected abstract void OnSoundPlayed(Sound sound);

	protected int Width
		=> _width;
	protected int Height
		=> _height;
	protected int Scale
		=> _scale;
	protected int ViewImageWidth
		=> _viewWidth;
	protected static int ViewImageMaxWidth
		=> 1584;
	protected static int ViewImageHeight
		=> _viewHeight;
	protected ReadOnlySpan<VgaColor> ViewPalette
		=> _viewPalette;
	protected static ReadOnlySpan<VgaColor> XrayViewPalette
		=> ViewRenderer.XrayColors.AsSpan();
	/// <summary>
	/// The setter clamps through SetViewX and then invalidates whatever became dirty.
	/// </summary>
	protected int ViewX {
		get => _viewX;
		set {
			SetViewX(value);
			InvalidateIfOutdated();
		}
	}
	/// <summary>
	/// The centre is the left edge plus half the view width. For example, with a 320-wide view,
	/// setting the centre to 500 sets ViewX to 340, before clamping.
	/// </summary>
	protected int ViewCenterX {
		get => ViewX + (_viewWidth / 2);
		set => ViewX = value - (_viewWidth / 2);
	}
	protected Rectangle ViewportRectangle
		=> _viewportRectangle;
	protected static int ControlPanelImageWidth
		=> 320;
	protected static int ControlPanelImageHeight
		=> 40;
	protected ReadOnlySpan<VgaColor> ControlPanelPalette
		=> _controlPanelPalette;
	protected Rectangle ControlPanelRectangle
		=> _controlPanelRectangle;
	protected Rectangle GameRectangle
		=> _gameRectangle;
	protected bool MouseInside
		=> _mouseInside;
	protected Point MousePoint
		=> _mousePoint;
	protected bool MouseHasSelection
		=> _selectedGolemIndex != GameState.NoGolemIndex;

	public GameState GetInitialGameState()
		=> _gameState.GetInitialGameState();

	public Replay GetReplay()
		=> _gameState.GetReplay();

	public void StopReplaying()
	{
		_gameState.StopReplaying();
		_updateControlPanel = true;
		InvalidateIfOutdated();
	}

	/// <summary>
	/// The order matters. Latched input is applied first, then steps are taken, then the view
	/// scrolls at the edges. Last come invalidation, the subclass Update and the game-end check, so
	/// the whole tick's changes are drawn at once.
	/// </summary>
	public void Tick()
	{
		var stepBackward = false;
		var stepForward = false;
		// X-ray view follows the held key; a redraw is requested only when the mode changes.
		if (_xrayView != _xrayViewKeyDown) {
			_xrayView = _xrayViewKeyDown;
			_updateView = true;
		}
		// A held key changes the release rate once per tick. With Faster held, it jumps straight
		// to the minimum or maximum.
		if (_releaseRateDecreaseKeyDown) {
			if (_fasterKeyDown) {
				_gameState.SetReleaseRate(_gameState.MinReleaseRate);
			} else {
				_gameState.TryDecreaseReleaseRate();
			}
			_updateControlPanel = true;
		}
		if (_releaseRateIncreaseKeyDown) {
			if (_fasterKeyDown) {
				_gameState.SetReleaseRate(GameState.MaxReleaseRate);
			} else {
				_gameState.TryIncreaseReleaseRate();
			}
			_updateControlPanel = true;
		}
		// Each latched skill press selects its skill and plays a sound. If several are latched in
		// one tick, the highest index ends up selected.
		for (int keyIndex = 0; keyIndex < _skillKeyStates.Length; keyIndex++) {
			ref KeyState keyState = ref _skillKeyStates[keyIndex];
			if ((keyState & KeyState.Pressed) != 0) {
				_selectedSkill = (StepAction)((int)StepAction.AssignClimbSkill + keyIndex);
				OnSoundPlayed(Sound.SelectSkill);
				_updateControlPanel = true;
				keyState &= ~KeyState.Pressed;
			}
		}
		// A fresh press gives one backward step. A held key repeats after 0.375 s, and the
		// timestamp is then set exactly 0.375 s behind now. That makes every later tick pass the
		// check, so the key steps on each tick while it stays down.
		if ((_fastBackwardKeyState & KeyState.Pressed) != 0) {
			stepBackward = true;
			_fastBackwardKeyTimestamp = Stopwatch.GetTimestamp();
			_fastBackwardKeyState &= ~KeyState.Pressed;
		} else if ((_fastBackwardKeyState & KeyState.Down) != 0) {
			long timestamp = Stopwatch.GetTimestamp();
			// For example, with a Frequency of 10,000,000 ticks per second, elapsedMaximum is
			// 3,750,000.
			ulong elapsedMaximum = (ulong)(Stopwatch.Frequency * 3) / 8u; // 0.375 second
			if ((ulong)(timestamp - _fastBackwardKeyTimestamp) >= elapsedMaximum) {
				stepBackward = true;
				_fastBackwardKeyTimestamp = timestamp - (long)elapsedMaximum;
			}
		}
		// Same press-then-repeat scheme as fast backward, for forward steps.
		if ((_fastForwardKeyState & KeyState.Pressed) != 0) {
			stepForward = true;
			_fastForwardKeyTimestamp = Stopwatch.GetTimestamp();
			_fastForwardKeyState &= ~KeyState.Pressed;
		} else if ((_fastForwardKeyState & KeyState.Down) != 0) {
			long timestamp = Stopwatch.GetTimestamp();
			ulong elapsedMaximum = (ulong)(Stopwatch.Frequency * 3) / 8u; // 0.375 second
			if ((ulong)(timestamp - _fastForwardKeyTimestamp) >= elapsedMaximum) {
				stepForward = true;
				_fastForwardKeyTimestamp = timestamp - (long)elapsedMaximum;
			}
		}
		if ((_pauseKeyState & KeyState.Pressed) != 0) {
			_paused = !_paused;
			_updateControlPanel = true;
			_pauseKeyState &= ~KeyState.Pressed;
		}
		// Nuke needs two fresh key presses less than 0.375 s apart. Pressed is cleared only when
		// such a double press qualifies.
		if ((_nukeKeyState & KeyState.Pressed) != 0
		&& ((_nukeKeyPressValid & 3) == 3)) {
			ulong elapsedMaximum = (ulong)(Stopwatch.Frequency * 3) / 8u; // 0.375 second
			if ((ulong)(_nukeKeyPressTimestamp0 - _nukeKeyPressTimestamp1) < elapsedMaximum) {
				_action = StepAction.Nuke;
				_actionX = 0;
				_actionY = 0;
				_actionIdle = false;
				// When paused and not stepping to a replay target, one forward step is forced so
				// the nuke takes effect at once. This overrides any backward step asked for in
				// this tick.
				if (_paused && _gameState.ReplayStepCount == null) {
					stepBackward = false;
					stepForward = true;
				}
				_nukeKeyState &= ~KeyState.Pressed;
			}
		}
		// Holding the left button on a panel button repeats it each tick. Coordinates are unscaled
		// panel pixels: the rate buttons are 16 wide in rows 16 to 39, and the minimap spans x 208
		// to 311 and y 18 to 37. A held rate key takes precedence over the mouse.
		if (_controlPanelRectangle.Contains(_mousePoint)) {
			int x = (_mousePoint.X - _controlPanelRectangle.X) / _scale;
			int y = (_mousePoint.Y - _controlPanelRectangle.Y) / _scale;
			if (!_releaseRateDecreaseKeyDown && _releaseRateDecreaseLeftMouseButtonDown
			&& (x >= 0) && (x < 16) && (y >= 16) && (y < 40)) {
				_gameState.TryDecreaseReleaseRate();
				_updateControlPanel = true;
			}
			if (!_releaseRateIncreaseKeyDown && _releaseRateIncreaseLeftMouseButtonDown
			&& (x >= 16) && (x < 32) && (y >= 16) && (y < 40)) {
				_gameState.TryIncreaseReleaseRate();
				_updateControlPanel = true;
			}
			if (_minimapLeftMouseButtonDown
			&& (x >= 208) && (x < 208 + 104) && (y >= 18) && (y < 18 + 20)) {
				// The window-pixel offset into the minimap is scaled to terrain width and then
				// divided by _scale. For example, at scale 2, 52 window pixels is 26 minimap
				// pixels, a quarter of 104, so the view centres at TerrainImageWidth / 4.
				int minimapX = _mousePoint.X - _controlPanelRectangle.X - 208 * _scale;
				minimapX = minimapX * GameState.TerrainImageWidth / 104;
				ViewCenterX = minimapX / _scale;
			}
		}
		// Expired callouts must be erased from the view, so a redraw is requested.
		if (_replayCalloutRenderer.ExpireCallouts()) {
			_updateView = true;
		}
		int stepCount;
		bool stepBackwardAlternate;
		// While paused, a step is taken only when exactly one direction was requested. Both or
		// neither cancel out.
		if (_paused) {
			if (stepForward != stepBackward) {
				stepCount = 1;
				stepBackwardAlternate = stepBackward;
			} else {
				stepCount = 0;
				stepBackwardAlternate = false;
			}
			++_marchingAntsTickCount;
			_updateMarchingAnts = (_marchingAntsTickCount & 1) == 0;
		} else if ((_fastBackwardKeyState & KeyState.Down) != (_fastForwardKeyState & KeyState.Down)) {
			stepCount = _fasterKeyDown ? 16 : 4;
			stepBackwardAlternate = (_fastBackwardKeyState & KeyState.Down) != 0;
		} else {
			stepCount = 1;
			stepBackwardAlternate = false;
		}
		// Backward steps add a callout for each assignment undone, and forward steps stop once the
		// game is done. A forward callout is shown only when no local action was passed in, so
		// assignments made by this input get none.
		for (int stepIndex = 0; stepIndex < stepCount; stepIndex++) {
			if (stepBackwardAlternate) {
				var replayStep = _gameState.StepBackward();
				// Every action at or above AssignClimbSkill is treated as an assignment that
				// deserves a callout.
				if (replayStep.Action >= StepAction.AssignClimbSkill) {
					_replayCalloutRenderer?.AddCallout(
						replayStep.Action,
						replayStep.GolemIndex);
				}
			} else if (!_gameState.Done) {
				var replayStep = _gameState.StepForward(
					_action, _actionX, _actionY, _actionIdle);
				if ((replayStep.Action >= StepAction.AssignClimbSkill)
				&& (_action == StepAction.NoAction)) {
					_replayCalloutRenderer?.AddCallout(
						replayStep.Action,
						replayStep.GolemIndex);
				}
			}
			_action = StepAction.NoAction;
			_actionX = 0;
			_actionY = 0;
			_actionIdle = false;
		}
		// Any step can move golems under the cursor, so the selection, view and panel are all
		// refreshed.
		if (stepCount != 0) {
			_updateSelection = true;
			_updateView = true;
			_updateControlPanel = true;
		}
		// When the mouse is within one scaled pixel of the viewport's left or right edge, the view
		// scrolls 8 pixels per tick. This works over the view and over the top 16 scaled pixels of
		// the panel.
		if (_mouseInside) {
			if ((_mousePoint.Y >= _viewportRectangle.Top)
			&& (_mousePoint.Y < _viewportRectangle.Bottom + (16 * _scale))) {
				if (_mousePoint.X < _viewportRectangle.Left + _scale) {
					SetViewX(ViewX - 8);
				} else if (_mousePoint.X >= _viewportRectangle.Right - _scale) {
					SetViewX(ViewX + 8);
				}
			}
		}
		InvalidateIfOutdated();
		Update();
		// OnGameEnded fires once: on the tick where Done is true and the step count moved since
		// the previous tick.
		if (_gameState != null) {
			if (_gameState.Done && (_stepCount != _gameState.StepCount)) {
				OnGameEnded();
			}
			_stepCount = _gameState.StepCount;
		}
	}

	/// <summary>
	/// Rewinds the game state to step 0 and redraws everything that depends on it.
	/// </summary>
	public void Restart()
	{
		_gameState.StepTo(0);
		_updateSelection = true;
		_updateView = true;
		_updateControlPanel = true;
		InvalidateIfOutdated();
	}

	/// <summary>
	/// Example: for a 1000 by 450 window the scale is min(3, 2) = 2 and the view width is 500. The
	/// viewport is 1000 by 320 at (0, 25). The panel is 640 by 80 at (180, 345), centred under the
	/// view, and the game rectangle is (0, 25, 1000, 400).
	/// </summary>
	protected void OnResize(int width, int height)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(width, MinWidth, nameof(width));
		ArgumentOutOfRangeException.ThrowIfLessThan(height, MinHeight, nameof(height));
		// Same size: the layout and image buffers are kept, and nothing is invalidated.
		if ((width == _width) && (height == _height)) {
			return;
		}
		_width = width;
		_height = height;
		int widthScale = width / MinWidth;
		int heightScale = height / MinHeight;
		_scale = Math.Max(Math.Min(widthScale, heightScale), 1);
		_updateSelection = true;
		// The centre is read with the old width and written with the new one. This keeps the same
		// terrain column in the middle, with clamping done by SetViewX.
		int oldViewCenterX = ViewCenterX;
		_viewWidth = Math.Min(Math.Max(_minViewWidth, width / _scale), ViewImageMaxWidth);
		ViewCenterX = oldViewCenterX;
		_viewImage = new byte[_viewWidth * _viewHeight];
		_updateView = true;
		int viewportWidth = _viewWidth * _scale;
		int viewportHeight = _viewHeight * _scale;
		int viewportX = Math.Max(0, width - viewportWidth) / 2;
		// Centres the view and panel together vertically; any leftover pixels are split above and
		// below.
		int viewportY = (height - (viewportHeight + (ControlPanelImageHeight * _scale))) / 2;
		_viewportRectangle = new(viewportX, viewportY, viewportWidth, viewportHeight);
		_updateControlPanel = true;
		int controlPanelWidth = ControlPanelImageWidth * _scale;
		int controlPanelHeight = ControlPanelImageHeight * _scale;
		int controlPanelX = viewportX + ((_viewWidth - ControlPanelImageWidth) / 2) * _scale;
		int controlPanelY = viewportY + viewportHeight;
		_controlPanelRectangle = new(controlPanelX, controlPanelY, controlPanelWidth, controlPanelHeight);
		_gameRectangle = new(viewportX, viewportY, viewportWidth, viewportHeight + controlPanelHeight);
		InvalidateIfOutdated();
	}
	/// <summary>
	/// Only records state; Tick acts on it. For nuke, only a fresh down, not a key repeat, shifts
	/// in a valid bit and rotates the timestamps used for the double-press check. Unknown keys
	/// throw.
	/// </summary>
	protected void OnKeyDown(Key key)
	{
		switch (key) {
		case Key.ReleaseRateDecrease:
			_releaseRateDecreaseKeyDown = true;
			break;
		case Key.ReleaseRateIncrease:
			_releaseRateIncreaseKeyDown = true;
			break;
		case Key.ClimbSkill:
		case Key.FloatSkill:
		case Key.BombSkill:
		case Key.BlockSkill:
		case Key.BuildSkill:
		case Key.BashSkill:
		case Key.MineSkill:
		case Key.DigSkill:
		{
			ref KeyState keyState = ref _skillKeyStates[(int)key - (int)Key.ClimbSkill];
			keyState = Update(keyState);
			break;
		}
		case Key.Pause:
			_pauseKeyState = Update(_pauseKeyState);
			break;
		case Key.Nuke:
			if ((_nukeKeyState & KeyState.Down) == 0) {
				_nukeKeyPressValid = (byte)((_nukeKeyPressValid << 1) | 1);
				_nukeKeyPressTimestamp1 = _nukeKeyPressTimestamp0;
				_nukeKeyPressTimestamp0 = Stopwatch.GetTimestamp();
			}
			_nukeKeyState = Update(_nukeKeyState);
			break;
		case Key.XrayView:
			_xrayViewKeyDown = true;
			break;
		case Key.Faster:
			_fasterKeyDown = true;
			break;
		case Key.FastBackward:
			_fastBackwardKeyState = Update(_fastBackwardKeyState);
			break;
		case Key.FastForward:
			_fastForwardKeyState = Update(_fastForwardKeyState);
			break;
		default:
			throw new ArgumentException("Invalid value.", nameof(key));
		}
	}

	/// <summary>
	/// Clears Down but leaves Pressed, so a press released before the next Tick is still consumed.
	/// </summary>
	protected void OnKeyUp(Key key)
	{
		switch (key) {
		case Key.ReleaseRateDecrease:
			_releaseRateDecreaseKeyDown = false;
			break;
		case Key.ReleaseRateIncrease:
			_releaseRateIncreaseKeyDown = false;
			break;
		case Key.ClimbSkill:
		case Key.FloatSkill:
		case Key.BombSkill:
		case Key.BlockSkill:
		case Key.BuildSkill:
		case Key.BashSkill:
		case Key.MineSkill:
		case Key.DigSkill:
		{
			ref KeyState keyState = ref _skillKeyStates[(int)key - (int)Key.ClimbSkill];
			keyState = keyState & ~KeyState.Down;
			break;
		}
		case Key.Pause:
			_pauseKeyState &= ~KeyState.Down;
			break;
		case Key.Nuke:
			_nukeKeyState &= ~KeyState.Down;
			break;
		case Key.XrayView:
			_xrayViewKeyDown = false;
			break;
		case Key.Faster:
			_fasterKeyDown = false;
			break;
		case Key.FastBackward:
			_fastBackwardKeyState &= ~KeyState.Down;
			break;
		case Key.FastForward:
			_fastForwardKeyState &= ~KeyState.Down;
			break;
		default:
			throw new ArgumentException("Invalid value.", nameof(key));
		}
	}
	/// <summary>
	/// Entering or leaving changes whether a golem can be under the cursor, so the selection is
	/// recomputed through InvalidateIfOutdated.
	/// </summary>
	protected void OnMouseEnter()
	{
		_mouseInside = true;
		_updateSelection = true;
		_updateMouse = true;
		InvalidateIfOutdated();
	}
	protected void OnMouseLeave()
	{
		_mouseInside = false;
		_updateSelection = true;
		_updateMouse = true;
		InvalidateIfOutdated();
	}
	/// <summary>
	/// Records the window-pixel position; the selection is recomputed for the new point.
	/// </summary>
	protected void OnMouseMove(int x, int y)
	{
		_mousePoint = new(x, y);
		_updateSelection = true;
		_updateMouse = true;
		InvalidateIfOutdated();
	}
	/// <summary>
	/// Moving first runs InvalidateIfOutdated, which updates the selection. _assignedGolemIndex
	/// therefore matches the click point before it is checked.
	/// </summary>
	protected void OnMouseDown(int x, int y, MouseButton button)
	{
		OnMouseMove(x, y);
		switch (button) {
		case MouseButton.Left:
			if (_viewportRectangle.Contains(x, y)) {
				// Clicking the view stops a running replay, unless a replay step target is set.
				if (_gameState.Replaying) {
					if (_gameState.ReplayStepCount == null) {
						_gameState.StopReplaying();
						_updateControlPanel = true;
					}
				}
				// There must be a golem that can take the skill. When paused, the assignment is
				// applied at once as a step; otherwise it is queued for the next Tick.
				if (!_gameState.Done && (_assignedGolemIndex != GameState.NoGolemIndex)) {
					if (_paused) {
						var replayStep = _gameState.TryStepForward(
							_selectedSkill, _selectionX, _selectionY, _selectionIdle);
						if (replayStep.Action != StepAction.NoAction) {
							_updateSelection = true;
							_updateView = true;
							_updateControlPanel = true;
						}
					} else {
						_action = _selectedSkill;
						_actionX = _selectionX;
						_actionY = _selectionY;
						_actionIdle = _selectionIdle;
					}
				}
			} else if (_controlPanelRectangle.Contains(x, y)) {
				int controlPanelX = (x - _controlPanelRectangle.X) / _scale;
				int controlPanelY = (y - _controlPanelRectangle.Y) / _scale;
				// The button row holds 12 buttons 16 pixels wide: 0 and 1 are the release rate
				// buttons, 2 to 9 the skills in Key order, 10 pause, and 11 nuke. For example,
				// controlPanelX 75 is button 4, AssignClimbSkill plus 2.
				if ((controlPanelX >= 0) && (controlPanelX < 16 * 12) && (controlPanelY >= 16) && (controlPanelY < 40)) {
					int xMultiple = controlPanelX / 16;
					if (xMultiple == 0) {
						_releaseRateDecreaseLeftMouseButtonDown = true;
					} else if (xMultiple == 1) {
						_releaseRateIncreaseLeftMouseButtonDown = true;
					} else if (xMultiple < 10) {
						_selectedSkill = (StepAction)((int)StepAction.AssignClimbSkill + xMultiple - 2);
						OnSoundPlayed(Sound.SelectSkill);
						_updateControlPanel = true;
					} else if (xMultiple == 10) {
						_paused = !_paused;
						_updateControlPanel = true;
					} else if (xMultiple == 11) {
						// Nuke needs a double click within 0.375 s. The timestamp is stored on
						// every click, so each click starts a new window.
						long timestamp = Stopwatch.GetTimestamp();
						ulong elapsedMaximum = (ulong)(Stopwatch.Frequency * 3) / 8u; // 0.375 second
						if (!_gameState.Done
						&& ((ulong?)(timestamp - _nukeLeftMouseButtonClickTimestamp) < elapsedMaximum)) {
							if (_paused) {
								var stepResult = _gameState.TryStepForward(StepAction.Nuke, 0, 0, false);
								if (stepResult.Action != StepAction.NoAction) {
									_updateSelection = true;
									_updateView = true;
									_updateControlPanel = true;
								}
							} else {
								_action = StepAction.Nuke;
								_actionX = 0;
								_actionY = 0;
								_actionIdle = false;
							}
						}
						_nukeLeftMouseButtonClickTimestamp = timestamp;
					}
				} else if ((controlPanelX >= 208) && (controlPanelX < 208 + 104) && (controlPanelY >= 18) && (controlPanelY < 18 + 20)) {
					_minimapLeftMouseButtonDown = true;
					int minimapX = x - _controlPanelRectangle.X - 208 * _scale;
					minimapX = minimapX * GameState.TerrainImageWidth / 104;
					// Same mapping as the drag in Tick, but rounded to the nearest view pixel
					// instead of truncated.
					ViewCenterX = (minimapX + (_scale / 2)) / _scale;
				}
			}
			break;
		case MouseButton.Right:
			// Holding right in the view makes the selection prefer idle golems until release.
			// Right-clicking a rate button jumps to the minimum or maximum.
			if (_viewportRectangle.Contains(x, y)) {
				_selectIdleRightMouseButtonDown = true;
				_updateSelection = true;
			} else if (_controlPanelRectangle.Contains(x, y)) {
				int controlPanelX = (x - _controlPanelRectangle.X) / _scale;
				int controlPanelY = (y - _controlPanelRectangle.Y) / _scale;
				if ((controlPanelX >= 0) && (controlPanelX < 16 * 12) && (controlPanelY >= 16) && (controlPanelY < 40)) {
					int xMultiple = controlPanelX / 16;
					if (xMultiple == 0) {
						_gameState.SetReleaseRate(_gameState.MinReleaseRate);
						_updateControlPanel = true;
					} else if (xMultiple == 1) {
						_gameState.SetReleaseRate(GameState.MaxReleaseRate);
						_updateControlPanel = true;
					}
				}
			}
			break;
		}
		InvalidateIfOutdated();
	}
	/// <summary>
	/// Any left release ends all held-button repeats. A right release ends idle selection, and the
	/// selection is recomputed.
	/// </summary>
	protected void OnMouseUp(int x, int y, MouseButton button)
	{
		OnMouseMove(x, y);
		switch (button) {
		case MouseButton.Left:
			_releaseRateDecreaseLeftMouseButtonDown = false;
			_releaseRateIncreaseLeftMouseButtonDown = false;
			_minimapLeftMouseButtonDown = false;
			break;
		case MouseButton.Right:
			_selectIdleRightMouseButtonDown = false;
			_updateSelection = true;
			break;
		}
		InvalidateIfOutdated();
	}
	/// <summary>
	/// Renders only when dirty and reports through updated whether the pixels changed. X-ray skips
	/// the callouts and the selection; the normal path draws terrain, then callouts, then the
	/// selection on top. The returned buffer is replaced by OnResize.
	/// </summary>
	protected ReadOnlySpan<byte> GetViewImage(out bool updated, out bool xray)
	{
		updated = _updateView;
		xray = _xrayView;
		if (_updateView) {
			_updateView = false;
			if (_xrayView) {
				_viewRenderer.RenderXray(
					_viewImage, _viewWidth, _viewHeight, _viewX);
			} else {
				_viewRenderer.Render(
					_viewImage, _viewWidth, _viewHeight, _viewX);
				_replayCalloutRenderer.Render(
					_viewImage, _viewWidth, _viewHeight, _viewX);
				_viewRenderer.RenderSelection(
					_viewImage, _viewWidth, _viewHeight, _viewX,
					_selectedGolemIndex, _assignedGolemIndex);
			}
		}
		return _viewImage;
	}

	/// <summary>
	/// Selection is brought up to date first because the status text depends on it. A full render
	/// covers the marching ants too; otherwise only the ants are redrawn when their flag is set.
	/// </summary>
	protected ReadOnlySpan<byte> GetControlPanelImage(out bool updated)
	{
		if (_updateSelection) {
			UpdateSelection();
		}
		updated = _updateControlPanel || _updateMarchingAnts;
		if (_updateControlPanel) {
			_updateControlPanel = false;
			_updateMarchingAnts = false;
			byte marchingAntsStep = (byte)(_marchingAntsTickCount >> 1);
			_controlPanelRenderer.Render(
				_controlPanelImage, _selectedSkill, _paused, marchingAntsStep,
				_viewX, _viewWidth);
			_controlPanelRenderer.RenderStatusText(
				_controlPanelImage,
				_selectedGolemIndex, _selectionGolemCount);
		}
		if (_updateMarchingAnts) {
			_updateMarchingAnts = false;
			byte marchingAntsStep = (byte)(_marchingAntsTickCount >> 1);
			_controlPanelRenderer.RenderMarchingAnts(
				_controlPanelImage, _paused, marchingAntsStep);
		}
		return _controlPanelImage;
	}

	/// <summary>
	/// Clamps to the range 0 to ViewImageMaxWidth minus _viewWidth; for a 500-wide view that is 0
	/// to 1084. It only marks things dirty, and callers invalidate. The panel is marked too because
	/// its renderer receives _viewX.
	/// </summary>
	private void SetViewX(int value)
	{
		value = Math.Min(Math.Max(0, value), ViewImageMaxWidth - _viewWidth);
		if (_viewX != value) {
			_viewX = value;
			_updateSelection = true;
			_updateView = true;
			_updateControlPanel = true;
		}
	}
	/// <summary>
	/// A repeated down event keeps the existing Pressed bit, so key repeat never latches a new
	/// press; a fresh down sets both bits.
	/// </summary>
	private KeyState Update(KeyState keyState)
	{
		if ((keyState & KeyState.Down) != 0) {
			// NOTE: Multiple down events for the same key are caused by
			// keyboard repetition.
			return keyState | KeyState.Down;
		} else {
			return KeyState.Down | KeyState.Pressed;
		}
	}
	/// <summary>
	/// Selection runs first because it can set the view, panel and mouse flags. View and panel
	/// flags stay set until the matching Get image call clears them; the mouse flag is cleared
	/// here.
	/// </summary>
	private void InvalidateIfOutdated()
	{
		if (_updateSelection) {
			UpdateSelection();
		}
		if (_updateView) {
			Invalidate(_viewportRectangle);
		}
		if (_updateControlPanel || _updateMarchingAnts) {
			Invalidate(_controlPanelRectangle);
		}
		if (_updateMouse) {
			_updateMouse = false;
			InvalidateMouse();
		}
	}
	private void UpdateSelection()
	{
		_updateSelection = false;
		byte prevSelectedGolemIndex = _selectedGolemIndex;
		byte prevAssignedGolemIndex = _assignedGolemIndex;
		byte prevSelectionGolemCount = _selectionGolemCount;
		if (_mouseInside && _viewportRectangle.Contains(_mousePoint)) {
			int x = (_mousePoint.X - _viewportRectangle.X) / _scale;
			int y = (_mousePoint.Y - _viewportRectangle.Y) / _scale;
			// Maps the unscaled viewport position into selection space by adding _viewX and 16.
			// For example, _viewX 100 with the mouse 40 pixels in gives 156.
			_selectionX = 16 + _viewX + x;
			_selectionY = y;
			_selectionIdle = _selectIdleRightMouseButtonDown;
			_gameState.GetSelectedGolems(
				_selectedSkill, _selectionX, _selectionY, _selectionIdle,
				out var results, out _selectionGolemCount);
			_selectedGolemIndex = results.SelectedGolemIndex;
			_assignedGolemIndex = results.AssignedGolemIndex;
		} else {
			_selectionX = 0;
			_selectionY = 0;
			_selectionIdle = false;
			_selectedGolemIndex = GameState.NoGolemIndex;
			_assignedGolemIndex = GameState.NoGolemIndex;
			_selectionGolemCount = 0;
		}
		// A change of selected or assigned golem changes the highlight, so the view, panel and
		// cursor redraw. A change in count alone affects only the panel text.
		if ((_selectedGolemIndex != prevSelectedGolemIndex)
		|| (_assignedGolemIndex != prevAssignedGolemIndex)) {
			_updateView = true;
			_updateControlPanel = true;
			_updateMouse = true;
		} else {
			if (_selectionGolemCount != prevSelectionGolemCount) {
				_updateControlPanel = true;
			}
		}
	}
}
