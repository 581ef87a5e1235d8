/*
 * A scrollable control that draws a bitmap scaled by an integer zoom, centred over a checkerboard
 * background and framed by a one-pixel border. It can also outline a rectangle given in bitmap
 * pixels. Setting the bitmap or the zoom first recomputes the scrollable virtual size and then the
 * bitmap's placement, which depends on that size. Resizing the client recomputes only the
 * placement. Ctrl plus the mouse wheel collects wheel movement into whole notches that step the
 * zoom, and the zoom setter moves the scroll position so the image point under the cursor stays
 * put.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace Golems.WinForms.Editors;

using Golems.WinForms.Drawing;

/// <summary>
/// Represents a control responsible for displaying a <see cref="ManagedBitmap"/>.
/// </summary>
internal sealed class VgaImageView : ScrollableControl2
{
    private const int DefaultZoom = 1;
    private const int MaxZoom = 50;
    private const int _checkerboardSize = 4;
    /// <summary>
    /// Wheel delta reported for one notch of a standard mouse wheel.
    /// </summary>
    private const int _mouseDeltaUnit = 120;

    private ManagedBitmap? _bitmap;
    private Rectangle _bitmapRect;
    private Rectangle? _effectArea;
    /// <summary>
    /// Wheel movement not yet worth a full notch, kept so wheels that report small deltas still
    /// zoom once enough accumulates.
    /// </summary>
    private int _mouseDelta;
    private int _zoom = DefaultZoom;

    public VgaImageView()
    {
        DoubleBuffered = true;
        // Together with the empty OnPaintBackground, this leaves OnPaint to fill every pixel
        // itself.
        SetStyle(ControlStyles.Opaque, true);
    }

    /// <summary>
    /// Gets or sets the bitmap being displayed.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public ManagedBitmap? Bitmap
    {
        get => _bitmap;

        set
        {
            _bitmap = value;
            UpdateVirtualSize();
            // Must follow UpdateVirtualSize, because the placement reads VirtualSize.
            UpdateBitmapRect();
            Invalidate();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Rectangle? EffectArea
    {
        get => _effectArea;

        set
        {
            _effectArea = value;
            Invalidate();
        }
    }

    [DefaultValue(DefaultZoom)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int Zoom
    {
        get => _zoom;

        set
        {
            if (_zoom == value)
            {
                return;
            }

            // Values below 1 throw, while values above MaxZoom are clamped further down rather
            // than rejected.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);

            var savedScrollPosition = ScrollPosition;
            var cursorPos = PointToClient(Cursor.Position);

            if (!ClientRectangle.Contains(cursorPos))
            {
                // Use center of view
                cursorPos = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
            }

            // Point under the cursor in unzoomed image units. With scroll 100, cursor 50 and zoom
            // 2 it is 75; at zoom 3 the new scroll is 225 - 50 = 175, so that point stays under
            // the cursor.
            var zoomFocusX = ((float)savedScrollPosition.X + cursorPos.X) / _zoom;
            var zoomFocusY = ((float)savedScrollPosition.Y + cursorPos.Y) / _zoom;

            _zoom = int.Min(value, MaxZoom);

            UpdateVirtualSize();
            UpdateBitmapRect();

            ScrollPosition = new Point((int)float.Round(zoomFocusX * _zoom) - cursorPos.X, (int)float.Round(zoomFocusY * _zoom) - cursorPos.Y);
            Invalidate();

            OnZoomChanged(EventArgs.Empty);
        }
    }

    /// <summary>
    /// Occurs when <see cref="Zoom"/> has changed.
    /// </summary>
    public event EventHandler? ZoomChanged
    {
        add => Events.AddHandler(_zoomChangedEvent, value);
        remove => Events.RemoveHandler(_zoomChangedEvent, value);
    }

    /// <summary>
    /// Scrolls the viewport to the center of the image.
    /// </summary>
    public void ScrollToCenter()
    {
        var scrollX = int.Max(0, (_bitmapRect.Width - ClientSize.Width) / 2);
        var scrollY = int.Max(0, (_bitmapRect.Height - ClientSize.Height) / 2);
        ScrollPosition = new Point(scrollX, scrollY);
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        UpdateBitmapRect();
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Suppress default background paint
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TranslateTransform(-ScrollPosition.X, -ScrollPosition.Y);

        // The paint area is never smaller than the client, so the checkerboard covers the view
        // even when the image is small.
        var paintWidth = int.Max(ClientSize.Width, VirtualSize.Width);
        var paintHeight = int.Max(ClientSize.Height, VirtualSize.Height);

        // Align checkerboard tiles to the center of the paint area
        var brushOriginX = paintWidth / 2 % _checkerboardSize - _checkerboardSize;
        var brushOriginY = paintHeight / 2 % _checkerboardSize - _checkerboardSize;
        _checkerboardBrush.ResetTransform();
        _checkerboardBrush.TranslateTransform(brushOriginX, brushOriginY);
        e.Graphics.FillRectangle(_checkerboardBrush, new Rectangle(0, 0, paintWidth, paintHeight));

        if (_bitmap is not null)
        {
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(_bitmap.Bitmap, _bitmapRect);

            e.Graphics.PixelOffsetMode = PixelOffsetMode.Default;
            // One pixel outside the image on each side. DrawRectangle covers Width+1 pixels, so an
            // image at x=10 and 20 wide gets border columns 9 and 30.
            var bitmapBorderBounds = new Rectangle(_bitmapRect.X - 1, _bitmapRect.Y - 1, _bitmapRect.Width + 1, _bitmapRect.Height + 1);
            e.Graphics.DrawRectangle(Pens.Black, bitmapBorderBounds);
            using var dashPen = new Pen(Color.Gray) { DashStyle = DashStyle.Dash, DashPattern = [2, 2] };
            // Gray dashes over the solid black line give a black and gray dashed frame.
            DrawRect(e.Graphics, dashPen, bitmapBorderBounds);
        }

        if (_effectArea is { } effectArea)
        {
            // Scales bitmap-pixel coordinates by the zoom and offsets them by the image origin.
            // The -1 offsets DrawRectangle's extra pixel, keeping the outline inside the area.
            var effectAreaBounds = new Rectangle(_bitmapRect.X + effectArea.X * _zoom, _bitmapRect.Y + effectArea.Y * _zoom, effectArea.Width * _zoom - 1, effectArea.Height * _zoom - 1);
            e.Graphics.DrawRectangle(Pens.Black, effectAreaBounds);
            using var dashPen = new Pen(Color.White) { DashStyle = DashStyle.Dash, DashPattern = [2, 2] };
            DrawRect(e.Graphics, dashPen, effectAreaBounds);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Ctrl+Wheel zooms and marks the event as handled
        if (e is not HandledMouseEventArgs { Handled: true })
        {
            if (ModifierKeys.HasFlag(Keys.Control))
            {
                _mouseDelta += e.Delta;
                if (int.Abs(_mouseDelta) >= _mouseDeltaUnit)
                {
                    // Division truncates toward zero and % keeps the sign: 250 gives 2 notches
                    // with 10 left, and -130 gives -1 with -10 left.
                    var notches = _mouseDelta / _mouseDeltaUnit;
                    _mouseDelta %= _mouseDeltaUnit;
                    // Clamped to 1 so zooming out past the minimum doesn't make the setter throw.
                    Zoom = int.Max(1, Zoom + notches);
                }
                if (e is HandledMouseEventArgs m)
                {
                    m.Handled = true;
                }
            }
        }
        // Called in every case, so wheel handlers still run.
        base.OnMouseWheel(e);
    }

    private void OnZoomChanged(EventArgs e)
    {
        ((EventHandler?)Events[_zoomChangedEvent])?.Invoke(this, e);
    }

    private void UpdateVirtualSize()
    {
        if (_bitmap is not null)
        {
            // Adds a one-pixel margin on each side for the border.
            VirtualSize = new Size(1 + _bitmap.Width * _zoom + 1, 1 + _bitmap.Height * _zoom + 1);
        }
        else
        {
            VirtualSize = new Size(0, 0);
        }
    }

    private void UpdateBitmapRect()
    {
        var paintWidth = int.Max(ClientSize.Width, VirtualSize.Width);
        var paintHeight = int.Max(ClientSize.Height, VirtualSize.Height);

        if (_bitmap is not null)
        {
            var bitmapWidth = _bitmap.Width * _zoom;
            var bitmapHeight = _bitmap.Height * _zoom;
            // Centres the image in the paint area. A bitmap 10 wide at zoom 3 in a 20-wide client
            // gives paint width 32 and x = (32 - 30) / 2 = 1.
            _bitmapRect = new Rectangle((paintWidth - bitmapWidth) / 2, (paintHeight - bitmapHeight) / 2, bitmapWidth, bitmapHeight);
        }
        else
        {
            // With no bitmap, a zero-size rectangle at the centre gives the effect area an origin.
            _bitmapRect = new Rectangle(paintWidth / 2, paintHeight / 2, 0, 0);
        }
    }

    // Events
    private static readonly object _zoomChangedEvent = new();

    /// <summary>
    /// Shared by every instance, which is why OnPaint resets its transform before translating it.
    /// </summary>
    private static readonly TextureBrush _checkerboardBrush = Brushes.CreateCheckerboardBrush(_checkerboardSize);

    /// <summary>
    /// Draws the outline of a rectangle as two polylines, top-right and bottom-left.
    /// </summary>
    internal static void DrawRect(Graphics g, Pen pen, Rectangle rect)
    {
        // Both polylines start at the top-left corner, so the dash pattern runs from that corner
        // along both halves.
        g.DrawLines(pen, [new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom)]);
        g.DrawLines(pen, [new Point(rect.Left, rect.Top), new Point(rect.Left, rect.Bottom), new Point(rect.Right, rect.Bottom)]);
    }
}
