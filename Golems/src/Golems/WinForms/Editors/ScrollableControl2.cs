using System.ComponentModel;

namespace Golems.WinForms.Editors;

/// <summary>
/// A control that paints a virtual area larger than itself: <see cref="VirtualSize"/> is the size
/// of the area, <see cref="ScrollPosition"/> the virtual point at the client's top-left corner.
/// Subclasses paint translated by the scroll position. Scroll bars appear as needed, and the
/// mouse wheel scrolls unless a subclass marks the event handled.
/// </summary>
internal class ScrollableControl2 : Control
{
    private readonly HScrollBar _hScrollBar;
    private readonly VScrollBar _vScrollBar;
    private readonly Control _corner;
    private Point _scrollPosition;
    private Size _virtualSize;
    private bool _updatingScrollBars;

    public ScrollableControl2()
    {
        _hScrollBar = new HScrollBar { Visible = false, Cursor = Cursors.Default };
        _vScrollBar = new VScrollBar { Visible = false, Cursor = Cursors.Default };
        _hScrollBar.ValueChanged += HandleScrollBarValueChanged;
        _vScrollBar.ValueChanged += HandleScrollBarValueChanged;
        // Covers the square between the two bars, which the subclass would paint over.
        _corner = new Control { Visible = false, BackColor = SystemColors.Control };
        Controls.Add(_hScrollBar);
        Controls.Add(_vScrollBar);
        Controls.Add(_corner);
    }

    /// <summary>
    /// Gets or sets the virtual point shown at the top-left corner, clamped so that the view stays
    /// within the virtual area.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Point ScrollPosition
    {
        get => _scrollPosition;

        set
        {
            var max = MaxScrollPosition;
            value = new Point(int.Clamp(value.X, 0, max.X), int.Clamp(value.Y, 0, max.Y));

            if (_scrollPosition == value)
            {
                return;
            }

            _scrollPosition = value;
            UpdateScrollBars();
            Invalidate();
        }
    }

    /// <summary>
    /// Gets or sets the size of the virtual area.
    /// </summary>
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Size VirtualSize
    {
        get => _virtualSize;

        set
        {
            if (_virtualSize == value)
            {
                return;
            }

            _virtualSize = new Size(int.Max(0, value.Width), int.Max(0, value.Height));
            UpdateLayout();
        }
    }

    /// <summary>
    /// Gets the client size less the scroll bars shown over it.
    /// </summary>
    private Size ViewSize
        => new(ClientSize.Width - (_vScrollBar.Visible ? _vScrollBar.Width : 0), ClientSize.Height - (_hScrollBar.Visible ? _hScrollBar.Height : 0));

    private Point MaxScrollPosition
    {
        get
        {
            var viewSize = ViewSize;
            return new Point(int.Max(0, _virtualSize.Width - viewSize.Width), int.Max(0, _virtualSize.Height - viewSize.Height));
        }
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        UpdateLayout();
        base.OnClientSizeChanged(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);

        if (e is HandledMouseEventArgs { Handled: true })
        {
            return;
        }

        // Vertical when there is something to scroll vertically (and Shift is not held),
        // otherwise horizontal; a notch of 120 moves three small steps.
        var step = e.Delta * 3 * 16 / 120;
        var vertical = _vScrollBar.Visible && (ModifierKeys & Keys.Shift) == 0;
        ScrollPosition = vertical
            ? new Point(_scrollPosition.X, _scrollPosition.Y - step)
            : new Point(_scrollPosition.X - step, _scrollPosition.Y);

        if (e is HandledMouseEventArgs handledArgs)
        {
            handledArgs.Handled = true;
        }
    }

    private void UpdateLayout()
    {
        var clientSize = ClientSize;
        var barWidth = SystemInformation.VerticalScrollBarWidth;
        var barHeight = SystemInformation.HorizontalScrollBarHeight;

        // A bar takes room from the other direction, which can call for the other bar in turn.
        var needH = _virtualSize.Width > clientSize.Width;
        var needV = _virtualSize.Height > clientSize.Height;
        needH |= needV && _virtualSize.Width > clientSize.Width - barWidth;
        needV |= needH && _virtualSize.Height > clientSize.Height - barHeight;

        _hScrollBar.Visible = needH;
        _vScrollBar.Visible = needV;
        _hScrollBar.SetBounds(0, clientSize.Height - barHeight, int.Max(0, clientSize.Width - (needV ? barWidth : 0)), barHeight);
        _vScrollBar.SetBounds(clientSize.Width - barWidth, 0, barWidth, int.Max(0, clientSize.Height - (needH ? barHeight : 0)));
        _corner.Visible = needH && needV;
        _corner.SetBounds(clientSize.Width - barWidth, clientSize.Height - barHeight, barWidth, barHeight);

        // Re-clamp the position to the new range.
        var max = MaxScrollPosition;
        var position = new Point(int.Clamp(_scrollPosition.X, 0, max.X), int.Clamp(_scrollPosition.Y, 0, max.Y));

        if (position != _scrollPosition)
        {
            _scrollPosition = position;
            Invalidate();
        }

        UpdateScrollBars();
    }

    private void UpdateScrollBars()
    {
        var viewSize = ViewSize;
        _updatingScrollBars = true;

        try
        {
            UpdateScrollBar(_hScrollBar, _virtualSize.Width, viewSize.Width, _scrollPosition.X);
            UpdateScrollBar(_vScrollBar, _virtualSize.Height, viewSize.Height, _scrollPosition.Y);
        }
        finally
        {
            _updatingScrollBars = false;
        }
    }

    private static void UpdateScrollBar(ScrollBar scrollBar, int virtualLength, int viewLength, int position)
    {
        // The largest reachable Value is Maximum - LargeChange + 1, which is the largest position.
        var largeChange = int.Max(1, viewLength);
        scrollBar.Minimum = 0;
        scrollBar.Maximum = int.Max(0, virtualLength - 1);
        scrollBar.LargeChange = largeChange;
        scrollBar.SmallChange = 16;
        scrollBar.Value = int.Clamp(position, 0, scrollBar.Maximum);
    }

    private void HandleScrollBarValueChanged(object? sender, EventArgs e)
    {
        if (_updatingScrollBars)
        {
            return;
        }

        ScrollPosition = new Point(_hScrollBar.Visible ? _hScrollBar.Value : _scrollPosition.X, _vScrollBar.Visible ? _vScrollBar.Value : _scrollPosition.Y);
    }
}
