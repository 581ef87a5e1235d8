/*
 * Implements a scrollable, zoomable WinForms editor for one level. It keeps 400 piece slots, 32
 * metal slots and 32 gadget slots as LevelItem objects, and mirrors each one into a mutable
 * builder array that the renderers read and from which the Level property takes immutable
 * snapshots. Edits come from item setters, keys, mouse drags, the clipboard and the Add, Move and
 * Delete methods. They are bracketed by BeginChange and EndChange, which raise LevelChanging and
 * LevelChanged once per outermost change and drop the cached snapshots and rendered image.
 * Painting renders the level lazily into an 8-bit bitmap at 1x, scales it by the zoom, and draws
 * overlays for metals, the viewable frame, selection outlines and the marquee, animated by a 25 ms
 * timer. Selection lives both in a list and in a flag on each item, and SelectedItemCollection
 * routes every change through the control so the two stay in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Golems.Data;
using Golems.WinForms.Drawing;

namespace Golems.WinForms.Editors;

/// <summary>
/// Three coordinate spaces meet here: client (mouse events and Invalidate), virtual (client plus
/// ScrollPosition, used for painting and item areas) and level pixels (virtual minus _levelRect's
/// origin, divided by _zoom). Mouse handlers add ScrollPosition to reach virtual space,
/// LevelToControl maps level pixels to virtual space, and rectangles passed to Invalidate subtract
/// ScrollPosition again.
/// </summary>
internal sealed class LevelEditorControl : ScrollableControl2
{
    /// <summary>
    /// Number of image rows drawn above the level's first row. The level rectangle, the viewable
    /// frame and both renderers start this many rows, times the zoom, below the top of the image.
    /// </summary>
    private const int _levelYOffset = 4;
    /// <summary>
    /// Size of the unzoomed bitmap in pixels. UpdateVirtualSize and UpdateRects multiply both
    /// values by _zoom, so at zoom 2 the image covers 3328 x 328 pixels.
    /// </summary>
    private const int _imageWidth = 1664;
    private const int _imageHeight = 164;
    /// <summary>
    /// One wheel notch in WinForms mouse delta units. Ctrl+wheel zooms by one step for each whole
    /// multiple of this that has accumulated.
    /// </summary>
    private const int _mouseDeltaUnit = 120;

    /// <summary>
    /// Keys into the control's inherited Events list. Each event stores its handlers under its own
    /// object, and the matching On... method looks them up by the same key, so no two events may
    /// share a key.
    /// </summary>
    private static readonly object _levelChangingEvent = new();
    private static readonly object _levelChangedEvent = new();
    private static readonly object _selectedItemsChangedEvent = new();
    private static readonly object _pointerMovedEvent = new();
    private static readonly object _selectionChangedEvent = new();
    private static readonly object _zoomChangedEvent = new();
    /// <summary>
    /// Shared by every instance. OnPaint fills the whole surface with it, so pixels drawn with the
    /// half-transparent palette entry show a checkerboard behind them.
    /// </summary>
    private static readonly TextureBrush _checkerboardBrush = Brushes.CreateCheckerboardBrush(4);

    /// <summary>
    /// The selected items in the order they were selected. Each entry also has its Selected flag
    /// set, and every path that adds or removes an entry updates both. During an item drag, index i
    /// in this list pairs with index i in _draggedItemOrigins.
    /// </summary>
    private readonly List<LevelItem> _selectedItems;
    /// <summary>
    /// Each builder array holds the current records for its kind and is what the renderers read.
    /// The matching ImmutableArray field is a cached copy for the Level property; it is default
    /// while stale and rebuilt on demand.
    /// </summary>
    private readonly LevelPiece[] _levelPiecesBuilder;
    private ImmutableArray<LevelPiece> _levelPieces;
    private readonly LevelMetal[] _levelMetalsBuilder;
    private ImmutableArray<LevelMetal> _levelMetals;
    private readonly LevelGadget[] _levelGadgetsBuilder;
    private ImmutableArray<LevelGadget> _levelGadgets;
    /// <summary>
    /// Cached result of the Level getter. Null means it must be rebuilt from Info and the snapshot
    /// arrays on the next read.
    /// </summary>
    private Level? _level;
    /// <summary>
    /// Graphics sets supplied by the host. They decide item sizes, the palette and whether the
    /// image can be rendered at all. Each is set back to null when the matching id in Info is
    /// changed.
    /// </summary>
    private VgaGround? _vgaGround;
    private VgaSpecial? _vgaSpecial;
    /// <summary>
    /// The rendered level at 1x scale with 8 bits per pixel. _imageValid goes false whenever items,
    /// graphics or x-ray mode change, and OnPaint re-renders on the next paint.
    /// </summary>
    private readonly ManagedBitmap8 _image;
    private bool _imageValid;
    /// <summary>
    /// Layout rectangles in virtual coordinates at the current zoom, recomputed by UpdateRects
    /// after each zoom change. _levelRect's origin is where LevelToControl puts level pixel (0, 0).
    /// </summary>
    private Rectangle _imageRect;
    private Rectangle _levelRect;
    private Rectangle _viewableRect;
    /// <summary>
    /// UpdatePalette edits the normal palette in place, while the x-ray palette is built once from
    /// LevelXrayRenderer.XrayColors. OnPaint assigns whichever applies to the bitmap when it
    /// renders.
    /// </summary>
    private readonly ColorPalette _palette;
    private readonly ColorPalette _xrayPalette;
    /// <summary>
    /// Ticks every 25 ms for the life of the control and only invalidates the animated overlays. It
    /// is disposed with the control.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    private bool _xray;
    private bool _showMetals;
    private bool _showInitialView;
    /// <summary>
    /// Integer scale from level pixels to screen pixels, kept between 1 and 50 by the Zoom setter.
    /// </summary>
    private int _zoom;
    /// <summary>
    /// The level pixel under the mouse at its last move. It is floored, so it can be negative or
    /// lie past the level's edges. Paste and the Add methods place new items here, and PointerMoved
    /// reports it.
    /// </summary>
    private int _pointerX;
    private int _pointerY;
    /// <summary>
    /// Item-drag state, set up by a left press on an item. _draggedItemOrigins is non-null only
    /// while that drag is active, and the two masks snap the drag shift to the clicked item's grid.
    /// </summary>
    private Point _dragOrigin;
    private int _dragAlignXMask;
    private int _dragAlignYMask;
    private List<Point>? _draggedItemOrigins;
    /// <summary>
    /// Marquee state. _previouslySelectedItems is non-null only while a marquee drag is active and
    /// holds the selection it started from. _pendingSelectionArea is in level pixels and is empty
    /// when no marquee is shown.
    /// </summary>
    private Point _pendingSelectionOrigin;
    private Rectangle _pendingSelectionArea;
    private List<LevelItem>? _previouslySelectedItems;
    /// <summary>
    /// Ctrl+wheel delta not yet turned into zoom steps. It keeps its sign between events.
    /// </summary>
    private int _mouseDelta;
    /// <summary>
    /// _changeCount is the nesting depth of BeginChange calls. _changes collects the kinds of data
    /// touched until the outermost EndChange publishes them and resets the value to None.
    /// </summary>
    private int _changeCount;
    private LevelChanges _changes;

    public LevelEditorControl()
    {
        _selectedItems = new List<LevelItem>();
        _levelPiecesBuilder = new LevelPiece[400];
        _levelMetalsBuilder = new LevelMetal[32];
        _levelGadgetsBuilder = new LevelGadget[32];
        // The pixel buffer is allocated once. Only its contents and the assigned palette change
        // afterwards.
        _image = new ManagedBitmap8(_imageWidth, _imageHeight);
        // A palette with alpha and at least 32 entries, which UpdatePalette fills.
        _palette = VgaColorExtensions.ToColorPalette(new VgaColor[32]);
        _xrayPalette = VgaColorExtensions.ToColorPalette(LevelXrayRenderer.XrayColors.AsSpan());
        _zoom = 1;

        // The timer starts at once. Its ticks only invalidate regions, so nothing is drawn until
        // the control is actually painted.
        _timer = new System.Windows.Forms.Timer();
        _timer.Interval = 25;
        _timer.Tick += HandleTimerTicked;
        _timer.Enabled = true;

        DoubleBuffered = true;
        // Opaque, with an empty OnPaintBackground: OnPaint covers the whole client area with the
        // checkerboard first.
        SetStyle(ControlStyles.Opaque, true);
        // With the standard double-click turned off, a quick second click reaches OnMouseDown as
        // an ordinary press, so rapid clicks keep selecting and dragging.
        SetStyle(ControlStyles.StandardDoubleClick, false);
        Cursor = Cursors.Cross;

        // Both calls must come after _zoom is set above, because the virtual size and layout
        // rectangles are multiples of it.
        UpdateVirtualSize();
        UpdateRects();

        // Every slot starts empty. Fixed arrays of 400 pieces, 32 metals and 32 gadgets mirror the
        // level format.
        _levelPiecesBuilder.AsSpan().Fill(LevelPiece.UnusedInstance);
        _levelMetalsBuilder.AsSpan().Fill(LevelMetal.UnusedInstance);
        _levelGadgetsBuilder.AsSpan().Fill(LevelGadget.UnusedInstance);

        // One item object is created per slot and is never replaced. Slot index i stays fixed for
        // the item's life, and its content changes only through the internal Piece, Metal and
        // Gadget setters.
        var pieceItems = new PieceItem[400];

        for (var i = 0; i < pieceItems.Length; i++)
        {
            pieceItems[i] = new PieceItem(this, i);
        }

        var metalItems = new MetalItem[32];

        for (var i = 0; i < metalItems.Length; i++)
        {
            metalItems[i] = new MetalItem(this, i);
        }

        var gadgetItems = new GadgetItem[32];

        for (var i = 0; i < gadgetItems.Length; i++)
        {
            gadgetItems[i] = new GadgetItem(this, i);
        }

        Info = new LevelInfo(this);
        // The local arrays are wrapped as immutable arrays. Nothing else holds a reference to
        // them, so the item list of each kind stays fixed from here on.
        PieceItems = ImmutableCollectionsMarshal.AsImmutableArray(pieceItems);
        MetalItems = ImmutableCollectionsMarshal.AsImmutableArray(metalItems);
        GadgetItems = ImmutableCollectionsMarshal.AsImmutableArray(gadgetItems);
        // Created last, because it captures _selectedItems, the same list the control edits.
        SelectedItems = new SelectedItemCollection(this);
    }

    [Browsable(false)]
    public LevelInfo Info { get; }

    [Browsable(false)]
    public ImmutableArray<PieceItem> PieceItems { get; }

    [Browsable(false)]
    public ImmutableArray<MetalItem> MetalItems { get; }

    [Browsable(false)]
    public ImmutableArray<GadgetItem> GadgetItems { get; }

    [Browsable(false)]
    public SelectedItemCollection SelectedItems { get; }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Level Level
    {
        get
        {
            // The Level is rebuilt lazily from the builder arrays. Each snapshot is reused until
            // EndChange or an Update method resets it.
            if (_level is null)
            {
                if (_levelPieces.IsDefault)
                {
                    // The spread copies the builder, so later edits to the builder do not alter a
                    // Level that was already returned.
                    _levelPieces = [.. _levelPiecesBuilder];
                }

                if (_levelMetals.IsDefault)
                {
                    _levelMetals = [.. _levelMetalsBuilder];
                }

                if (_levelGadgets.IsDefault)
                {
                    _levelGadgets = [.. _levelGadgetsBuilder];
                }

                // CreateLevel takes gadgets, pieces and metals in that order, which differs from
                // the order of the fields above.
                _level = Info.CreateLevel(_levelGadgets, _levelPieces, _levelMetals);
            }

            return _level;
        }
        set
        {
            // BeginChange ends any drag or marquee and raises LevelChanging before anything is
            // replaced. ClearSelectedItems raises SelectedItemsChanged only if something was
            // selected.
            BeginChange();
            ClearSelectedItems();

            // Cached graphics are dropped only when the graphics set actually changes, and
            // Info.Set then stores the new ids.
            if (value.GroundId != Info.GroundId)
            {
                VgaGround = null;
            }

            if (value.SpecialId != Info.SpecialId)
            {
                VgaSpecial = null;
            }

            // Set runs after the id comparisons above, which need the old ids. It also maps
            // invalid ground or special ids to 0.
            Info.Set(value);

            var unused = false;

            // Once one piece is unused, every later piece is forced to unused as well. This keeps
            // the used pieces contiguous at the front, which the loops that stop at the first
            // unused piece rely on.
            for (var i = 0; i < value.Pieces.Length; i++)
            {
                var piece = value.Pieces[i];
                var item = PieceItems[i];
                unused |= piece.Unused;

                if (unused)
                {
                    piece = LevelPiece.UnusedInstance;
                }

                item.Piece = piece;
                _levelPiecesBuilder[i] = piece;
            }

            // Metals are copied as they are, so unused metals may sit between used ones.
            for (var i = 0; i < value.Metals.Length; i++)
            {
                var metal = value.Metals[i];
                MetalItems[i].Metal = metal;
                _levelMetalsBuilder[i] = metal;
            }

            for (var i = 0; i < value.Gadgets.Length; i++)
            {
                var gadget = value.Gadgets[i];
                var item = GadgetItems[i];

                // Invalid gadgets are loaded as empty slots.
                if (gadget.Invalid)
                {
                    gadget = LevelGadget.UnusedInstance;
                }

                item.Gadget = gadget;
                _levelGadgetsBuilder[i] = gadget;
            }

            // All four kinds are flagged, so EndChange drops every cached snapshot and the
            // rendered image.
            _changes |= LevelChanges.Info | LevelChanges.Pieces | LevelChanges.Metals | LevelChanges.Gadgets;
            EndChange();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public VgaGround? VgaGround
    {
        get => _vgaGround;
        set
        {
            // Item sizes come from the ground graphics, so they are recomputed and drop to 0 x 0
            // when the graphics are null.
            _vgaGround = value;

            // UpdateSize reads _vgaGround, which is why the field is assigned before these loops
            // run.
            foreach (var item in PieceItems)
            {
                item.UpdateSize();
            }

            foreach (var item in GadgetItems)
            {
                item.UpdateSize();
            }

            // When no special set is loaded, the palette comes from the ground's colours and
            // holiday flag, so it is rebuilt here as well.
            UpdatePalette();
            _imageValid = false;
            Invalidate();
        }
    }

    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public VgaSpecial? VgaSpecial
    {
        get => _vgaSpecial;
        set
        {
            // Item sizes come only from the ground set, so unlike the VgaGround setter this one
            // recomputes no sizes.
            _vgaSpecial = value;
            UpdatePalette();
            _imageValid = false;
            Invalidate();
        }
    }

    [DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool Xray
    {
        get => _xray;
        set
        {
            _xray = value;
            _imageValid = false;

            // Only the image area is repainted, because x-ray does not change the overlays.
            var rect = _imageRect;
            // _imageRect is in virtual coordinates. Subtracting the scroll position gives the
            // client rectangle that Invalidate expects.
            rect.Offset(-ScrollPosition.X, -ScrollPosition.Y);
            Invalidate(rect);
        }
    }

    [DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool ShowMetals
    {
        get => _showMetals;
        set
        {
            _showMetals = value;
            // The whole control is repainted, because the metal overlay can cover any part of the
            // image.
            Invalidate();
        }
    }

    [DefaultValue(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool ShowInitialView
    {
        get => _showInitialView;
        set
        {
            _showInitialView = value;
            Invalidate();
        }
    }

    [DefaultValue(1)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int Zoom
    {
        get => _zoom;
        set
        {
            // The equality check comes before validation, so assigning the current zoom never
            // throws and raises nothing.
            if (_zoom == value)
            {
                return;
            }

            // Values below 1 throw, and values above 50 are clamped silently.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);

            var scrollPosition = ScrollPosition;
            // Cursor.Position is in screen coordinates, and PointToClient turns it into client
            // coordinates for the anchor.
            var anchor = PointToClient(Cursor.Position);

            // When the cursor is outside the control, the zoom is anchored on the centre of the
            // client area instead.
            if (!ClientRectangle.Contains(anchor))
            {
                anchor = new Point(ClientSize.Width / 2, ClientSize.Height / 2);
            }

            // The level point under the anchor, at the old zoom, is remembered so the scroll
            // position can keep it under the cursor. For example, scroll 100 + anchor 50 at zoom 2
            // is point 75; at zoom 3 the new scroll is 75 x 3 - 50 = 175.
            var anchorX = (float)(scrollPosition.X + anchor.X) / _zoom;
            var anchorY = (float)(scrollPosition.Y + anchor.Y) / _zoom;

            _zoom = int.Min(value, 50);
            // The virtual size and layout are updated before the scroll position is computed, so
            // the new position refers to the layout at the new zoom.
            UpdateVirtualSize();
            UpdateRects();

            scrollPosition = new Point(
                (int)float.Round(anchorX * _zoom) - anchor.X,
                (int)float.Round(anchorY * _zoom) - anchor.Y);
            ScrollPosition = scrollPosition;

            Invalidate();
            // ZoomChanged is raised after the scroll position and the repaint request are in
            // place, so handlers see the final state.
            OnZoomChanged(EventArgs.Empty);
        }
    }

    [Browsable(false)]
    public bool CanPaste => Clipboard.ContainsData(ClipboardData.Format);

    [Browsable(false)]
    public bool CanMoveItemsBackward
    {
        get
        {
            // The three kinds are checked separately, because pieces, metals and gadgets are each
            // ordered only within their own arrays.
            return CanMoveBackward(PieceItems) || CanMoveBackward(MetalItems) || CanMoveBackward(GadgetItems);

            static bool CanMoveBackward<T>(ImmutableArray<T> items) where T : LevelItem
            {
                // This is true when some used, unselected item comes before the first selected
                // item, meaning at least one selected item can move down one step.
                var unselectedFound = false;

                for (var i = 0; i < items.Length; i++)
                {
                    var item = items[i];

                    if (item.Unused)
                    {
                        continue;
                    }

                    if (item.Selected)
                    {
                        // Only the first selected item decides the answer. For example, [A, B*]
                        // gives true and [B*, A] gives false, where * marks a selected item and
                        // unused slots are skipped.
                        return unselectedFound;
                    }

                    unselectedFound = true;
                }

                return false;
            }
        }
    }

    [Browsable(false)]
    public bool CanMoveItemsForward
    {
        get
        {
            return CanMoveForward(PieceItems) || CanMoveForward(MetalItems) || CanMoveForward(GadgetItems);

            static bool CanMoveForward<T>(ImmutableArray<T> items) where T : LevelItem
            {
                // This is the mirror of CanMoveBackward, scanning from the end of the array.
                var unselectedFound = false;

                for (var i = items.Length - 1; i >= 0; i--)
                {
                    var item = items[i];

                    if (item.Unused)
                    {
                        continue;
                    }

                    if (item.Selected)
                    {
                        // For example, [A, B*] gives false and [B*, A] gives true.
                        return unselectedFound;
                    }

                    unselectedFound = true;
                }

                return false;
            }
        }
    }

    public event EventHandler LevelChanging
    {
        // Handlers are kept in the inherited Events list under the keys declared at the top of the
        // class.
        add => Events.AddHandler(_levelChangingEvent, value);
        remove => Events.RemoveHandler(_levelChangingEvent, value);
    }

    public event EventHandler<LevelChangedEventArgs> LevelChanged
    {
        add => Events.AddHandler(_levelChangedEvent, value);
        remove => Events.RemoveHandler(_levelChangedEvent, value);
    }

    public event EventHandler<PointerMovedEventArgs> PointerMoved
    {
        add => Events.AddHandler(_pointerMovedEvent, value);
        remove => Events.RemoveHandler(_pointerMovedEvent, value);
    }

    public event EventHandler<SelectionChangedEventArgs> SelectionChanged
    {
        add => Events.AddHandler(_selectionChangedEvent, value);
        remove => Events.RemoveHandler(_selectionChangedEvent, value);
    }

    public event EventHandler SelectedItemsChanged
    {
        add => Events.AddHandler(_selectedItemsChangedEvent, value);
        remove => Events.RemoveHandler(_selectedItemsChangedEvent, value);
    }

    public event EventHandler ZoomChanged
    {
        add => Events.AddHandler(_zoomChangedEvent, value);
        remove => Events.RemoveHandler(_zoomChangedEvent, value);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer stops its ticks from invalidating a control that is being torn
            // down.
            _timer.Dispose();
        }

        base.Dispose(disposing);
    }

    public void CutItems()
    {
        // Copy runs first, so the clipboard holds the selection before DeleteItems clears it.
        // DeleteItems opens its own change and raises the events.
        CopyItems();
        DeleteItems();
    }

    public void CopyItems()
    {
        // Only selected, used items are encoded. With nothing selected, the clipboard still
        // receives a buffer of unused records, which pastes as nothing.
        var bytes = ClipboardData.Encode(PieceItems, MetalItems, GadgetItems);
        Clipboard.SetData(ClipboardData.Format, bytes);
    }

    public void PasteItems()
    {
        // Absent data, or data of another type, throws InvalidDataException. Decode throws the
        // same exception for a byte array of the wrong length.
        if (Clipboard.GetData(ClipboardData.Format) is not byte[] bytes)
        {
            throw new InvalidDataException();
        }

        ClipboardData.Decode(bytes, out var pieces, out var metals, out var gadgets);

        // The outer change also ends any drag. The old selection is cleared without events, and
        // SelectedItemsChanged is raised once at the end.
        BeginChange();
        ClearSelectedItemsCore();

        // The pasted group keeps its internal layout and is shifted so that its top-left corner
        // lands at the pointer.
        var minX = int.MaxValue;
        var minY = int.MaxValue;
        // A mask of -1 leaves the shift unchanged. Pasted metals and gadgets narrow the masks
        // below.
        var alignXMask = -1;
        var alignYMask = -1;

        // Clipboard items fill the lowest free slots in order. Items that do not fit are dropped
        // silently.
        for (var i = 0; i < PieceItems.Length && pieces.Length > 0; i++)
        {
            var item = PieceItems[i];

            if (item.Unused)
            {
                var piece = pieces[0];
                pieces = pieces.Slice(1);

                item.Piece = piece;
                _levelPiecesBuilder[item.Index] = piece;
                item.Selected = true;
                _selectedItems.Add(item);

                // The minimum is taken over every pasted item, so the group's top-left corner is
                // what moves to the pointer. For example, pointer X 100 with a minimum X of 37
                // gives a shift of 63.
                minX = int.Min(minX, item.Position.X);
                minY = int.Min(minY, item.Position.Y);
                _changes |= LevelChanges.Pieces;
            }
        }

        for (var i = 0; i < MetalItems.Length && metals.Length > 0; i++)
        {
            var item = MetalItems[i];

            if (item.Unused)
            {
                var metal = metals[0];
                metals = metals.Slice(1);

                item.Metal = metal;
                _levelMetalsBuilder[item.Index] = metal;
                item.Selected = true;
                _selectedItems.Add(item);

                minX = int.Min(minX, item.Position.X);
                minY = int.Min(minY, item.Position.Y);
                _changes |= LevelChanges.Metals;

                // Metal positions are multiples of 4, so the shift is rounded down to a multiple
                // of 4. For example, a shift of 11 becomes 8, and -5 becomes -8.
                alignXMask &= -4;
                alignYMask &= -4;
            }
        }

        for (var i = 0; i < GadgetItems.Length && gadgets.Length > 0; i++)
        {
            var item = GadgetItems[i];

            if (item.Unused)
            {
                var gadget = gadgets[0];
                gadgets = gadgets.Slice(1);

                item.Gadget = gadget;
                _levelGadgetsBuilder[item.Index] = gadget;
                item.Selected = true;
                _selectedItems.Add(item);

                minX = int.Min(minX, item.Position.X);
                minY = int.Min(minY, item.Position.Y);
                _changes |= LevelChanges.Gadgets;

                // Gadgets are drawn at X rounded down to a multiple of 8, so the horizontal shift
                // is rounded down to a multiple of 8.
                alignXMask &= -8;
            }
        }

        // MoveItemsX and MoveItemsY clamp the shift so that every pasted item stays within its
        // position limits.
        var dx = _pointerX - minX;
        dx &= alignXMask;
        // Continuing the example, with metals pasted 63 & -4 gives 60. MoveItemsX and MoveItemsY
        // open nested changes, so the whole paste still raises one LevelChanging and LevelChanged
        // pair.
        MoveItemsX(dx);

        var dy = _pointerY - minY;
        dy &= alignYMask;
        MoveItemsY(dy);

        EndChange();
        // The selection was rebuilt silently above, so this single event covers both the cleared
        // old selection and the pasted items.
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    public void DeleteItems()
    {
        // With nothing selected, no change is opened and no event is raised.
        if (_selectedItems.Count == 0)
        {
            return;
        }

        BeginChange();
        // The list is emptied now. The loops below clear each item's Selected flag as they reach
        // it.
        _selectedItems.Clear();

        // Pieces are compacted: surviving pieces slide down over the deleted ones and keep their
        // order. The freed tail from target to source is then marked unused. Metals and gadgets
        // are instead cleared in place.
        var target = 0;
        // For example, slots [A, B*, C, D*, E, unused] with * marking selection: C moves to slot 1
        // and E to slot 2, the scan stops at slot 5 with target 3, and slots 3 and 4 become
        // unused.
        var source = 0;

        for (; source < PieceItems.Length; source++)
        {
            var item = PieceItems[source];

            if (item.Selected)
            {
                item.Selected = false;
            }
            else
            {
                // An unselected, unused piece means no used pieces follow it, so compaction can
                // stop there.
                if (item.Unused)
                {
                    break;
                }

                if (target != source)
                {
                    var piece = item.Piece;
                    PieceItems[target].Piece = piece;
                    _levelPiecesBuilder[target] = piece;
                    _changes |= LevelChanges.Pieces;
                }

                target++;
            }
        }

        // The slots from target up to where the scan stopped held pieces that were deleted or
        // moved down, so they are now emptied.
        for (; target < source; target++)
        {
            PieceItems[target].Piece = LevelPiece.UnusedInstance;
            _levelPiecesBuilder[target] = LevelPiece.UnusedInstance;
            _changes |= LevelChanges.Pieces;
        }

        // Metal and gadget slots are cleared in place, so surviving items keep their slot index
        // and gaps may remain between them.
        for (var i = 0; i < MetalItems.Length; i++)
        {
            var item = MetalItems[i];

            if (item.Selected)
            {
                item.Selected = false;
                item.Metal = LevelMetal.UnusedInstance;
                _levelMetalsBuilder[i] = LevelMetal.UnusedInstance;
                _changes |= LevelChanges.Metals;
            }
        }

        for (var i = 0; i < GadgetItems.Length; i++)
        {
            var item = GadgetItems[i];

            if (item.Selected)
            {
                item.Selected = false;
                item.Gadget = LevelGadget.UnusedInstance;
                _levelGadgetsBuilder[i] = LevelGadget.UnusedInstance;
                _changes |= LevelChanges.Gadgets;
            }
        }

        EndChange();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    public void MoveItemsBackward()
    {
        if (_selectedItems.Count == 0)
        {
            return;
        }

        BeginChange();
        // EnsureVisible runs before the list is cleared, because it scrolls to the items that are
        // currently in the list.
        EnsureVisible(_selectedItems);
        _selectedItems.Clear();

        // Each selected item swaps with the nearest unselected item before it. A selected run at
        // the very start stays where it is. The selection follows the moved content, so it is
        // rebuilt into _selectedItems.
        var previous = -1;

        for (var i = 0; i < PieceItems.Length; i++)
        {
            var item = PieceItems[i];

            // Pieces stop at the first unused slot, because the used pieces are contiguous.
            if (item.Unused)
            {
                break;
            }

            if (!item.Selected)
            {
                previous = i;
            }
            else if (previous >= 0)
            {
                var other = PieceItems[previous];
                // Items stay in their slots and only their contents swap, so the Selected flag is
                // moved by hand to the slot that now holds the selected content.
                SwapItems(item, other);
                item.Selected = false;
                other.Selected = true;
                _selectedItems.Add(other);
                previous = i;
            }
            else
            {
                _selectedItems.Add(item);
            }
        }

        previous = -1;

        // The metal and gadget loops do not skip unused slots, so an empty slot counts as an
        // unselected neighbour and a selected item can move into it.
        for (var i = 0; i < MetalItems.Length; i++)
        {
            var item = MetalItems[i];

            if (!item.Selected)
            {
                previous = i;
            }
            else if (previous >= 0)
            {
                var other = MetalItems[previous];
                SwapItems(item, other);
                item.Selected = false;
                other.Selected = true;
                _selectedItems.Add(other);
                previous = i;
            }
            else
            {
                _selectedItems.Add(item);
            }
        }

        previous = -1;

        for (var i = 0; i < GadgetItems.Length; i++)
        {
            var item = GadgetItems[i];

            if (!item.Selected)
            {
                previous = i;
            }
            else if (previous >= 0)
            {
                var other = GadgetItems[previous];
                SwapItems(item, other);
                item.Selected = false;
                other.Selected = true;
                _selectedItems.Add(other);
                previous = i;
            }
            else
            {
                _selectedItems.Add(item);
            }
        }

        EndChange();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    public void MoveItemsForward()
    {
        if (_selectedItems.Count == 0)
        {
            return;
        }

        BeginChange();
        EnsureVisible(_selectedItems);
        _selectedItems.Clear();

        // This mirrors MoveItemsBackward from the end of the array. Unused pieces are skipped
        // rather than ending the loop, because they form the tail.
        var next = -1;

        for (var i = PieceItems.Length - 1; i >= 0; i--)
        {
            var item = PieceItems[i];

            if (item.Unused)
            {
                continue;
            }

            if (!item.Selected)
            {
                next = i;
            }
            else if (next >= 0)
            {
                var other = PieceItems[next];
                SwapItems(item, other);
                item.Selected = false;
                other.Selected = true;
                _selectedItems.Add(other);
                next = i;
            }
            else
            {
                _selectedItems.Add(item);
            }
        }

        next = -1;

        for (var i = MetalItems.Length - 1; i >= 0; i--)
        {
            var item = MetalItems[i];

            if (!item.Selected)
            {
                next = i;
            }
            else if (next >= 0)
            {
                var other = MetalItems[next];
                SwapItems(item, other);
                item.Selected = false;
                other.Selected = true;
                _selectedItems.Add(other);
                next = i;
            }
            else
            {
                _selectedItems.Add(item);
            }
        }

        next = -1;

        for (var i = GadgetItems.Length - 1; i >= 0; i--)
        {
            var item = GadgetItems[i];

            if (!item.Selected)
            {
                next = i;
            }
            else if (next >= 0)
            {
                var other = GadgetItems[next];
                SwapItems(item, other);
                item.Selected = false;
                other.Selected = true;
                _selectedItems.Add(other);
                next = i;
            }
            else
            {
                _selectedItems.Add(item);
            }
        }

        EndChange();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    public PieceItem? AddPiece(byte id)
    {
        // Ids above 63 throw. A byte cannot be negative, so no lower check is needed.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(id, 63);

        // The new piece is placed at the pointer, clamped into the valid range. It takes the first
        // free slot and becomes the only selected item; null is returned when all 400 slots are
        // used.
        var x = int.Clamp(_pointerX, LevelPiece.MinX, LevelPiece.MaxX);
        var y = int.Clamp(_pointerY, LevelPiece.MinY, LevelPiece.MaxY);

        foreach (var item in PieceItems)
        {
            if (item.Unused)
            {
                // The change is opened only once a free slot is found, so when every slot is used
                // no events are raised.
                BeginChange();
                ClearSelectedItemsCore();

                // The new record starts with X 0 and only the id in its second word. Position then
                // stores the clamped pointer position into it.
                item.Piece = new LevelPiece(0, id);
                item.Position = new Point(x, y);
                // Position writes the builder only when it changes the piece, so it is written here.
                _levelPiecesBuilder[item.Index] = item.Piece;
                _changes |= LevelChanges.Pieces;

                item.Selected = true;
                _selectedItems.Add(item);
                // Scrolling happens inside the change, so the view already shows the new piece
                // when LevelChanged is raised.
                EnsureVisible(item);

                EndChange();
                OnSelectedItemsChanged(EventArgs.Empty);
                return item;
            }
        }

        return null;
    }

    public MetalItem? AddMetal()
    {
        // Metal positions are snapped down to a multiple of 4. The new area is 16 x 16.
        var x = int.Clamp(_pointerX & -4, MetalItem.MinX, MetalItem.MaxX);
        var y = int.Clamp(_pointerY & -4, MetalItem.MinY, MetalItem.MaxY);

        foreach (var item in MetalItems)
        {
            if (item.Unused)
            {
                BeginChange();
                ClearSelectedItemsCore();

                // No explicit builder write is needed. The Size setter below packs 16 x 16 as
                // 0x33, which differs from the 0 in this fresh record, so it calls
                // UpdateLevelMetal and the builder receives the complete record.
                item.Metal = new LevelMetal(0, 0, 0x80);
                item.Position = new Point(x, y);
                item.Size = new Size(16, 16);
                _changes |= LevelChanges.Metals;

                item.Selected = true;
                _selectedItems.Add(item);
                EnsureVisible(item);

                EndChange();
                OnSelectedItemsChanged(EventArgs.Empty);
                return item;
            }
        }

        return null;
    }

    public GadgetItem? AddGadget(byte id)
    {
        // Ids above 15 throw.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(id, 15);

        // Gadget X is snapped down to a multiple of 8, and 0 is bumped to 1 because X cannot be 0.
        var x = int.Clamp(_pointerX & -8, LevelGadget.MinX, LevelGadget.MaxX);

        if (x == 0)
        {
            x = 1;
        }

        var y = int.Clamp(_pointerY, LevelGadget.MinY, LevelGadget.MaxY);

        foreach (var item in GadgetItems)
        {
            if (item.Unused)
            {
                BeginChange();
                ClearSelectedItemsCore();

                // The default blit mode 0x0F matches GadgetItem._defaultMode.
                item.Gadget = new LevelGadget(1, 0, id, (BlitMode)0x0F);
                item.Position = new Point(x, y);
                // The builder is written here because Position returns early without writing it
                // when the clamped position equals the record's initial (1, 0).
                _levelGadgetsBuilder[item.Index] = item.Gadget;
                _changes |= LevelChanges.Gadgets;

                item.Selected = true;
                _selectedItems.Add(item);
                EnsureVisible(item);

                EndChange();
                OnSelectedItemsChanged(EventArgs.Empty);
                return item;
            }
        }

        return null;
    }

    public void EnsureVisible(LevelItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // scrollRect starts as the visible part of the virtual surface and is moved just enough to
        // show each item.
        var scrollRect = new Rectangle(ScrollPosition, ClientSize);

        // Unused items and items belonging to another control leave the rectangle as it was, and
        // ScrollPosition is then assigned its current value.
        if (!item.Unused && item.Owner == this)
        {
            scrollRect = EnsureVisibleCore(scrollRect, item);
        }

        ScrollPosition = scrollRect.Location;
    }

    public void EnsureVisible(IEnumerable<LevelItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        var scrollRect = new Rectangle(ScrollPosition, ClientSize);

        // Items are fitted one after another, so when they cannot all fit, the later ones win.
        // Null entries are skipped rather than throwing.
        foreach (var item in items)
        {
            if (item is not null && !item.Unused && item.Owner == this)
            {
                scrollRect = EnsureVisibleCore(scrollRect, item);
            }
        }

        ScrollPosition = scrollRect.Location;
    }

    public void ResetScrollPosition()
    {
        // Y 80 is the middle of the 160-row level.
        var center = LevelToControl(new Point(Info.InitialViewCenterX, 80));
        // For example, a client width of 600 puts the initial centre 300 pixels from the left edge
        // of the view.
        ScrollPosition = new Point(center.X - ClientSize.Width / 2, center.Y - ClientSize.Height / 2);
    }

    /// <summary>
    /// x and y are client coordinates, as in mouse events.
    /// </summary>
    public LevelItem? HitTest(int x, int y)
    {
        var items = HitTestItems.Pieces | HitTestItems.Gadgets;

        // Metal areas can be clicked only while they are shown.
        if (_xray || _showMetals)
        {
            items |= HitTestItems.Metals;
        }

        return HitTest(x, y, items);
    }

    public LevelItem? HitTest(int x, int y, HitTestItems items)
    {
        // Converting to virtual coordinates lets the areas from LevelToControl be compared
        // directly.
        x += ScrollPosition.X;
        y += ScrollPosition.Y;

        if ((items & HitTestItems.Gadgets) != 0)
        {
            for (var i = GadgetItems.Length - 1; i >= 0; i--)
            {
                var item = GadgetItems[i];

                if (item.Unused)
                {
                    continue;
                }

                // Items are tested from the last slot to the first, because later items draw on
                // top. Gadgets are tested before metals, and metals before pieces.
                var area = LevelToControl(item.Area);

                if (!area.Contains(x, y))
                {
                    continue;
                }

                if (_vgaGround is null)
                {
                    return item;
                }

                // A transparent pixel does not count as a hit. With Flip the image is mirrored
                // vertically, so the row is mirrored before the mask is read.
                var info = _vgaGround.GadgetInfos[item.Id];
                // Dividing by the zoom turns the offset inside the scaled area into an image
                // pixel. For example, at zoom 3 a click 7 pixels into the area reads image column
                // 2. For gadgets the area starts at X rounded down to a multiple of 8, as drawn.
                var imageX = (x - area.X) / _zoom;
                var imageY = (y - area.Y) / _zoom;

                if (item.Flip)
                {
                    imageY = info.Info.Height - 1 - imageY;
                }

                if (info.Image[imageY * info.Info.Width + imageX].Mask != 0)
                {
                    return item;
                }
            }
        }

        if ((items & HitTestItems.Metals) != 0)
        {
            for (var i = MetalItems.Length - 1; i >= 0; i--)
            {
                var item = MetalItems[i];

                if (!item.Unused && LevelToControl(item.Area).Contains(x, y))
                {
                    return item;
                }
            }
        }

        // Pieces are hit-tested only when no special graphics set is chosen.
        if ((items & HitTestItems.Pieces) != 0 && Info.SpecialId == 0)
        {
            for (var i = PieceItems.Length - 1; i >= 0; i--)
            {
                var item = PieceItems[i];

                if (item.Unused)
                {
                    continue;
                }

                var area = LevelToControl(item.Area);

                if (!area.Contains(x, y))
                {
                    continue;
                }

                if (_vgaGround is null)
                {
                    return item;
                }

                // Piece images are tested for transparency the same way as gadget images above.
                var info = _vgaGround.PieceInfos[item.Id];
                var imageX = (x - area.X) / _zoom;
                var imageY = (y - area.Y) / _zoom;

                if (item.Flip)
                {
                    imageY = info.Info.Height - 1 - imageY;
                }

                if (info.Image[imageY * info.Info.Width + imageX].Mask != 0)
                {
                    return item;
                }
            }
        }

        return null;
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // The whole control is repainted, because the checkerboard fill covers the larger of the
        // client area and the virtual surface.
        Invalidate();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Nearest-neighbour scaling keeps each level pixel a sharp block of zoom x zoom screen
        // pixels.
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.None;
        e.Graphics.SmoothingMode = SmoothingMode.None;
        // After this translation everything below is drawn in virtual coordinates.
        e.Graphics.TranslateTransform(-ScrollPosition.X, -ScrollPosition.Y);

        var width = int.Max(ClientSize.Width, VirtualSize.Width);
        var height = int.Max(ClientSize.Height, VirtualSize.Height);
        // The fill covers the larger of the client area and the virtual surface, so a window
        // bigger than the zoomed level has no unpainted margin. With the Opaque style set, this
        // fill is the only background drawn.
        e.Graphics.FillRectangle(_checkerboardBrush, new Rectangle(0, 0, width, height));

        // The image is rendered lazily. Without graphics for the ground, or for the special set
        // when one is chosen, it stays invalid and only the checkerboard shows.
        if (!_imageValid && _vgaGround is not null && (Info.SpecialId == 0 || _vgaSpecial is not null))
        {
            // The renderers draw into _image's Pixels through this VgaImage, and the bitmap then
            // shows the result with whichever palette is assigned below.
            var image = new VgaImage(_image.Pixels, _image.Width, _image.Height);

            if (_xray)
            {
                image.Clear(0);
                // Only the x-ray renderer receives the metal records. In normal mode metals appear
                // through the separate pulsing overlay.
                LevelXrayRenderer.Render(
                    _levelPiecesBuilder, _levelMetalsBuilder, _levelGadgetsBuilder,
                    _vgaGround, _vgaSpecial, image, 0, _levelYOffset);

                // In x-ray mode, the rows above the level keep only the high nibble of each pixel.
                foreach (ref var pixel in _image.Pixels.AsSpan(0, _image.Width * _levelYOffset))
                {
                    pixel &= 0xF0;
                }

                // The palette is assigned on every render, because switching x-ray mode changes
                // which colours the same pixel indices stand for.
                _image.Bitmap.Palette = _xrayPalette;
            }
            else
            {
                // Index 16 is an opaque copy of colour 0, while entry 0 itself is half transparent
                // (see UpdatePalette). Clearing to 16 gives an opaque background, and pixels drawn
                // with index 0 let the checkerboard show through.
                image.Clear(16);
                LevelRenderer.Render(
                    _levelPiecesBuilder, _levelGadgetsBuilder,
                    _vgaGround, _vgaSpecial, image, 0, _levelYOffset);
                // The rows above the level are filled with the opaque background again after
                // rendering.
                image.FillRectangle(0, 0, _image.Width, _levelYOffset, 16);

                _image.Bitmap.Palette = _palette;
            }

            _imageValid = true;
        }

        if (_imageValid)
        {
            // PixelOffsetMode.Half stops nearest-neighbour scaling from shifting the scaled image
            // by half a pixel.
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // _imageRect already holds the zoomed size, so DrawImage does the scaling.
            e.Graphics.DrawImage((Bitmap)_image, _imageRect);
            e.Graphics.PixelOffsetMode = PixelOffsetMode.None;
        }

        // The overlay is skipped in x-ray mode, where the x-ray renderer is given the metal
        // records instead.
        if (!_xray && _showMetals)
        {
            // The phase runs from 0 to 2 over two seconds and the wave from 0 to 1. The alpha
            // follows a triangle that peaks at 0.5 x 192 = 96 and falls back to 0.
            var phase = (float)(Stopwatch.GetTimestamp() % (2L * Stopwatch.Frequency)) / Stopwatch.Frequency;
            var wave = 0.5f * float.SinPi(phase) + 0.5f;

            using (var brush = new SolidBrush(Color.FromArgb((int)((wave > 0.5f ? 1f - wave : wave) * 192f), Color.LightGray)))
            {
                foreach (var item in MetalItems)
                {
                    if (!item.Unused)
                    {
                        e.Graphics.FillRectangle(brush, LevelToControl(item.Area));
                    }
                }
            }
        }

        using (var pen = new Pen(Color.Gray))
        {
            pen.DashPattern = [2f, 2f];

            // The outline sits one pixel outside the area, so it does not cover the level's edge
            // pixels.
            var rect = new Rectangle(_viewableRect.X - 1, _viewableRect.Y - 1, _viewableRect.Width + 1, _viewableRect.Height + 1);
            // Each outline is drawn solid black first and then dashed on top, so the gaps between
            // dashes show black and the outline stands out on light and dark terrain.
            e.Graphics.DrawRectangle(Pens.Black, rect);
            DrawRectangle(e.Graphics, pen, rect);

            if (_showInitialView)
            {
                pen.Color = Color.LightGray;

                // The initial view starts at the stored left edge InitialViewX and is 320 level
                // pixels wide.
                rect = new Rectangle(
                    _viewableRect.Left - 1 + Info.InitialViewX * _zoom, _viewableRect.Top - 1,
                    320 * _zoom + 1, _viewableRect.Height + 1);
                e.Graphics.DrawRectangle(Pens.Black, rect);
                DrawRectangle(e.Graphics, pen, rect);
            }

            // The offset steps from 0 to 7 every 25 ms, with a 200 ms cycle. This matches the
            // 8-pixel dash period (4.125 + 3.875) and the 25 ms timer, so the dashes crawl.
            var dashOffset = (int)(Stopwatch.GetTimestamp() % (Stopwatch.Frequency / 5L) / (Stopwatch.Frequency / 40L));

            // The selection outline is brighter while the control has focus.
            pen.Color = Focused ? Color.White : Color.FromArgb(187, 187, 187);
            pen.DashPattern = [4.125f, 3.875f];
            pen.DashOffset = dashOffset;

            foreach (var item in _selectedItems)
            {
                // Outlines sit one pixel outside each item's area, like the viewable frame.
                rect = LevelToControl(item.Area);
                rect = new Rectangle(rect.X - 1, rect.Y - 1, rect.Width + 1, rect.Height + 1);
                e.Graphics.DrawRectangle(Pens.Black, rect);
                e.Graphics.DrawRectangle(pen, rect);
            }

            if (_pendingSelectionArea.Width != 0 || _pendingSelectionArea.Height != 0)
            {
                pen.Color = Color.White;
                pen.DashOffset = 0f;

                // Width and height are one pixel less than the area, because DrawRectangle
                // includes the right and bottom edges.
                rect = new Rectangle(
                    _levelRect.X + _pendingSelectionArea.X * _zoom, _levelRect.Y + _pendingSelectionArea.Y * _zoom,
                    _pendingSelectionArea.Width * _zoom - 1, _pendingSelectionArea.Height * _zoom - 1);
                e.Graphics.DrawRectangle(Pens.Black, rect);
                e.Graphics.DrawRectangle(pen, rect);
            }
        }

        static void DrawRectangle(Graphics graphics, Pen pen, Rectangle rect)
        {
            // Two polylines from the same corner make the dash pattern start at the top-left on
            // both halves, so the dashes meet symmetrically.
            graphics.DrawLines(pen, [new Point(rect.Left, rect.Top), new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom)]);
            graphics.DrawLines(pen, [new Point(rect.Left, rect.Top), new Point(rect.Left, rect.Bottom), new Point(rect.Right, rect.Bottom)]);
        }
    }

    protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
    {
        // Arrow keys are claimed as input keys, with or without Alt, so focus navigation does not
        // take them.
        if (e.Modifiers == Keys.None || e.Modifiers == Keys.Alt)
        {
            if (e.KeyCode is Keys.Left or Keys.Up or Keys.Right or Keys.Down)
            {
                e.IsInputKey = true;
            }
        }

        base.OnPreviewKeyDown(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Plain keys move the selection or cycle ids, and Alt with arrows resizes metals. Handled
        // is set even when nothing applies, so these keys do not reach later handlers as
        // unhandled.
        if (e.Modifiers == Keys.None)
        {
            switch (e.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                    // The step depends on what is selected, and MoveItemsX clamps it to the items'
                    // limits.
                    MoveItemsX(e.KeyCode == Keys.Left ? -GetDeltaX() : GetDeltaX());
                    EnsureVisible(_selectedItems);
                    e.Handled = true;
                    break;

                case Keys.Up:
                case Keys.Down:
                    MoveItemsY(e.KeyCode == Keys.Up ? -GetDeltaY() : GetDeltaY());
                    EnsureVisible(_selectedItems);
                    e.Handled = true;
                    break;

                case Keys.OemOpenBrackets:
                case Keys.OemCloseBrackets:
                    // Ids are cycled only when a piece or gadget is selected, because metals have
                    // no id.
                    if (AnyPieceSelected() || AnyGadgetSelected())
                    {
                        if (e.KeyCode == Keys.OemOpenBrackets)
                        {
                            DecrementItemIds();
                        }
                        else
                        {
                            IncrementItemIds();
                        }

                        EnsureVisible(_selectedItems);
                    }

                    e.Handled = true;
                    break;
            }
        }
        else if (e.Modifiers == Keys.Alt)
        {
            switch (e.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                    if (AnyMetalSelected())
                    {
                        // Alt+Left shrinks and Alt+Right grows each selected metal by one 4-pixel
                        // unit, clamped by ResizeItemsWidth.
                        ResizeItemsWidth(e.KeyCode == Keys.Left ? -4 : 4);
                        EnsureVisible(_selectedItems);
                    }

                    e.Handled = true;
                    break;

                case Keys.Up:
                case Keys.Down:
                    if (AnyMetalSelected())
                    {
                        ResizeItemsHeight(e.KeyCode == Keys.Up ? -4 : 4);
                        EnsureVisible(_selectedItems);
                    }

                    e.Handled = true;
                    break;
            }
        }

        base.OnKeyDown(e);

        // Arrow-key steps match each kind's alignment. Pieces win over metals, and metals win over
        // gadgets, when the selection is mixed.
        int GetDeltaX()
        {
            // For example, a selection of one piece and one gadget moves by 1, a metal and a
            // gadget by 4, and gadgets alone by 8.
            foreach (var item in PieceItems)
            {
                if (item.Selected)
                {
                    return 1;
                }
            }

            foreach (var item in MetalItems)
            {
                if (item.Selected)
                {
                    return 4;
                }
            }

            return 8;
        }

        int GetDeltaY()
        {
            // For example, a selection of gadgets alone moves by 1, and one of metals alone moves
            // by 4.
            foreach (var item in PieceItems)
            {
                if (item.Selected)
                {
                    return 1;
                }
            }

            foreach (var item in GadgetItems)
            {
                if (item.Selected)
                {
                    return 1;
                }
            }

            // Metals step vertically by 4; gadgets and pieces step by 1.
            return 4;
        }

        bool AnyPieceSelected()
        {
            // Used pieces are contiguous, so the scan can stop at the first unused slot.
            foreach (var item in PieceItems)
            {
                if (item.Unused)
                {
                    break;
                }

                if (item.Selected)
                {
                    return true;
                }
            }

            return false;
        }

        bool AnyMetalSelected()
        {
            foreach (var item in MetalItems)
            {
                if (item.Selected)
                {
                    return true;
                }
            }

            return false;
        }

        bool AnyGadgetSelected()
        {
            foreach (var item in GadgetItems)
            {
                if (item.Selected)
                {
                    return true;
                }
            }

            return false;
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (!Focused)
        {
            // Focus is taken so that the arrow and bracket keys reach this control after a click.
            Focus();
        }

        base.OnMouseDown(e);

        var x = ScrollPosition.X + e.X;
        var y = ScrollPosition.Y + e.Y;
        // Flooring keeps positions left of or above the level negative. For example, at zoom 2 a
        // point one pixel left of the level gives -1, not 0.
        var levelX = DivideRoundToNegativeInfinity(x - _levelRect.X, _zoom);
        var levelY = DivideRoundToNegativeInfinity(y - _levelRect.Y, _zoom);

        if (e.Button == MouseButtons.Left)
        {
            // HitTest includes metal areas only while they are visible, so hidden metals cannot be
            // clicked.
            var item = HitTest(e.X, e.Y);

            if (item is not null)
            {
                // A Ctrl+click still sets up a drag below, using the selection as it stands after
                // the toggle.
                if ((ModifierKeys & Keys.Control) != 0)
                {
                    // Ctrl+click toggles the item: it is removed if it was selected and added
                    // otherwise.
                    if (RemoveFromSelectedItemsCore(item) || AddToSelectedItemsCore(item))
                    {
                        Invalidate();
                        OnSelectedItemsChanged(EventArgs.Empty);
                    }
                }
                else if (!item.Selected && SetSelectedItemsCore(item))
                {
                    Invalidate();
                    OnSelectedItemsChanged(EventArgs.Empty);
                }

                _dragOrigin = new Point(levelX, levelY);

                // Drag alignment depends on the clicked item: gadgets snap to 8 in X, metals to 4
                // in both axes, and pieces are free.
                if (item is GadgetItem)
                {
                    _dragAlignXMask = -8;
                    _dragAlignYMask = -1;
                }
                else if (item is MetalItem)
                {
                    _dragAlignXMask = -4;
                    _dragAlignYMask = -4;
                }
                else
                {
                    _dragAlignXMask = -1;
                    _dragAlignYMask = -1;
                }

                // Origins are recorded in selection order, so index i pairs with _selectedItems[i]
                // for the rest of the drag.
                _draggedItemOrigins = new List<Point>();

                foreach (var selectedItem in _selectedItems)
                {
                    _draggedItemOrigins.Add(selectedItem.Position);
                }
            }
            else
            {
                // Ctrl keeps the existing selection as the base for toggling; without it, the
                // marquee starts from an empty selection.
                _previouslySelectedItems = (ModifierKeys & Keys.Control) != 0
                    ? _selectedItems.ToList()
                    : new List<LevelItem>();
                // The marquee starts as a zero-size rectangle at the pressed level pixel, and
                // OnMouseMove grows it.
                _pendingSelectionOrigin = new Point(levelX, levelY);
                _pendingSelectionArea = new Rectangle(levelX, levelY, 0, 0);

                if ((ModifierKeys & Keys.Control) == 0 && ClearSelectedItemsCore())
                {
                    Invalidate();
                    OnSelectedItemsChanged(EventArgs.Empty);
                }

                // SelectionChanged reports the start of a marquee with this empty rectangle.
                OnSelectionChanged(new SelectionChangedEventArgs(_pendingSelectionArea));
            }
        }
        else if (e.Button == MouseButtons.Right)
        {
            // A right press selects the clicked item if needed, keeps an existing multiple
            // selection when the item belongs to it, and clears the selection on empty space. It
            // sets up no drag or marquee.
            var item = HitTest(e.X, e.Y);

            if (item is not null)
            {
                if (!item.Selected)
                {
                    SetSelectedItems(item);
                }
            }
            else
            {
                ClearSelectedItems();
            }
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);

        if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
        {
            // _pendingSelectionArea is cleared before the event is raised, so listeners receive an
            // empty rectangle when a marquee selection ends.
            var wasSelecting = _previouslySelectedItems is not null;

            _dragOrigin = default;
            _draggedItemOrigins = null;
            _pendingSelectionArea = default;
            _previouslySelectedItems = null;
            Invalidate();

            if (wasSelecting)
            {
                OnSelectionChanged(new SelectionChangedEventArgs(_pendingSelectionArea));
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);

        var x = ScrollPosition.X + e.X;
        var y = ScrollPosition.Y + e.Y;
        var levelX = DivideRoundToNegativeInfinity(x - _levelRect.X, _zoom);
        var levelY = DivideRoundToNegativeInfinity(y - _levelRect.Y, _zoom);

        // Work is done only when the pointer crosses a level pixel, not on every mouse message.
        if (levelX == _pointerX && levelY == _pointerY)
        {
            return;
        }

        _pointerX = levelX;
        _pointerY = levelY;
        OnPointerMoved(new PointerMovedEventArgs(_pointerX, _pointerY));

        // A left press on an item sets up a drag and one on empty space a marquee. The drag branch
        // returns early, so the marquee code below runs only when no item drag is active.
        if (_draggedItemOrigins is not null)
        {
            var dx = levelX - _dragOrigin.X;
            var dy = levelY - _dragOrigin.Y;
            // The drag shift is snapped to the alignment of the item that was clicked. For
            // example, a gadget dragged by 13 moves by 8.
            dx &= _dragAlignXMask;
            dy &= _dragAlignYMask;

            // The shift is first reduced so that no dragged item passes its limits. This keeps the
            // group's relative layout intact at the edges. _draggedItemOrigins lines up index for
            // index with _selectedItems.
            for (var i = 0; i < _selectedItems.Count; i++)
            {
                var item = _selectedItems[i];
                var minPosition = item.MinPosition;
                var maxPosition = item.MaxPosition;
                var origin = _draggedItemOrigins[i];

                // For example, if one dragged piece starts 3 pixels from its minimum X, a drag of
                // -10 is cut to -3 and every dragged item moves by -3.
                if (dx < 0)
                {
                    dx = int.Max(dx, minPosition.X - origin.X);
                }
                else if (dx > 0)
                {
                    dx = int.Min(dx, maxPosition.X - origin.X);
                }

                if (dy < 0)
                {
                    dy = int.Max(dy, minPosition.Y - origin.Y);
                }
                else if (dy > 0)
                {
                    dy = int.Min(dy, maxPosition.Y - origin.Y);
                }
            }

            // drag: true keeps the drag state that BeginChange would otherwise reset through
            // EndDrag.
            BeginChange(drag: true);

            for (var i = 0; i < _selectedItems.Count; i++)
            {
                var item = _selectedItems[i];
                var origin = _draggedItemOrigins[i];
                // Positions come from the origins saved at the press, not from the current
                // positions, so pulling the pointer back undoes a clamped move exactly.
                var newX = origin.X + dx;
                var newY = origin.Y + dy;

                // Gadget X cannot be 0, so the gadget steps past it in the direction of the drag.
                if (newX == 0 && item is GadgetItem)
                {
                    newX = dx < 0 ? -1 : 1;
                }

                // Each Position setter calls its UpdateLevel method, which inside this change only
                // writes the builder and records the kind.
                item.Position = new Point(newX, newY);
            }

            EndChange();
            return;
        }

        if (_previouslySelectedItems is not null)
        {
            // The rectangle spans both corners inclusively. For example, origin (10, 5) and
            // pointer (7, 9) give X 7, Y 5, width 4 and height 5.
            _pendingSelectionArea = new Rectangle(
                int.Min(_pendingSelectionOrigin.X, _pointerX), int.Min(_pendingSelectionOrigin.Y, _pointerY),
                int.Abs(_pointerX - _pendingSelectionOrigin.X) + 1, int.Abs(_pointerY - _pendingSelectionOrigin.Y) + 1);

            var changed = false;

            // The list is walked backwards so that RemoveAt does not skip the entry after a
            // removed one.
            for (var i = _selectedItems.Count - 1; i >= 0; i--)
            {
                var item = _selectedItems[i];

                // A Ctrl+drag toggles: items inside the marquee flip relative to the selection
                // that existed before the drag. An item is removed when its inside-ness equals its
                // old selected state.
                if (item.Area.IntersectsWith(_pendingSelectionArea) == _previouslySelectedItems.Contains(item))
                {
                    item.Selected = false;
                    _selectedItems.RemoveAt(i);
                    changed = true;
                }
            }

            // Items inside the marquee that were not selected before the drag are added.
            // AddToSelectedItemsCore ignores items that are already selected.
            foreach (var item in GetItemsInArea(_pendingSelectionArea))
            {
                if (!_previouslySelectedItems.Contains(item))
                {
                    changed |= AddToSelectedItemsCore(item);
                }
            }

            // Previously selected items that are outside the marquee are restored, which undoes
            // toggles made when the marquee was larger.
            foreach (var item in _previouslySelectedItems)
            {
                if (!item.Area.IntersectsWith(_pendingSelectionArea))
                {
                    changed |= AddToSelectedItemsCore(item);
                }
            }

            Invalidate();

            if (changed)
            {
                OnSelectedItemsChanged(EventArgs.Empty);
            }

            // SelectionChanged reports the new marquee on every pointer step, even when the
            // selected items stay the same.
            OnSelectionChanged(new SelectionChangedEventArgs(_pendingSelectionArea));
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // A wheel event that is already marked handled is passed straight to the base class.
        if (e is not HandledMouseEventArgs { Handled: true })
        {
            if ((ModifierKeys & Keys.Control) != 0)
            {
                // Wheel deltas accumulate until they reach one 120-unit notch, so high-resolution
                // wheels zoom one step per notch. The remainder keeps its sign.
                _mouseDelta += e.Delta;

                if (int.Abs(_mouseDelta) >= _mouseDeltaUnit)
                {
                    // For example, three deltas of 40 add up to 120 and zoom in one step. A total
                    // of -130 zooms out one step and leaves -10, because % keeps the sign of the
                    // dividend.
                    var steps = _mouseDelta / _mouseDeltaUnit;
                    _mouseDelta %= _mouseDeltaUnit;
                    // The Zoom setter throws below 1, so the result is held at 1 here.
                    Zoom = int.Max(1, Zoom + steps);
                }

                // Marking the event handled stops the base class from also scrolling on a
                // Ctrl+wheel.
                if (e is HandledMouseEventArgs handledArgs)
                {
                    handledArgs.Handled = true;
                }
            }
        }

        base.OnMouseWheel(e);
    }

    /// <summary>
    /// C# integer division truncates toward zero, so 1 is taken off for negative dividends that do
    /// not divide evenly. For example, -5 / 2 gives -3, -4 / 2 gives -2, and 5 / 2 gives 2.
    /// </summary>
    private static int DivideRoundToNegativeInfinity(int dividend, int divisor)
        => dividend / divisor - (dividend >= 0 || dividend % divisor == 0 ? 0 : 1);

    /// <summary>
    /// Each raiser looks up the delegate stored under its key and invokes it only when handlers are
    /// attached.
    /// </summary>
    private void OnLevelChanging(EventArgs e)
        => (Events[_levelChangingEvent] as EventHandler)?.Invoke(this, e);

    private void OnLevelChanged(LevelChangedEventArgs e)
        => (Events[_levelChangedEvent] as EventHandler<LevelChangedEventArgs>)?.Invoke(this, e);

    private void OnPointerMoved(PointerMovedEventArgs e)
        => (Events[_pointerMovedEvent] as EventHandler<PointerMovedEventArgs>)?.Invoke(this, e);

    private void OnSelectionChanged(SelectionChangedEventArgs e)
        => (Events[_selectionChangedEvent] as EventHandler<SelectionChangedEventArgs>)?.Invoke(this, e);

    private void OnSelectedItemsChanged(EventArgs e)
        => (Events[_selectedItemsChangedEvent] as EventHandler)?.Invoke(this, e);

    private void OnZoomChanged(EventArgs e)
        => (Events[_zoomChangedEvent] as EventHandler)?.Invoke(this, e);

    private void HandleTimerTicked(object? sender, EventArgs e)
    {
        // Only the animated regions are repainted on each tick: the selection outlines, the
        // marquee and the pulsing metal overlay.
        foreach (var item in _selectedItems)
        {
            // Inflating by 1 covers the outline drawn one pixel outside the item area.
            var rect = Rectangle.Inflate(LevelToControl(item.Area), 1, 1);
            // Invalidate takes client coordinates, so the virtual rectangle is shifted back by the
            // scroll position.
            rect.Offset(-ScrollPosition.X, -ScrollPosition.Y);
            Invalidate(rect);
        }

        if (_pendingSelectionArea.Width != 0 || _pendingSelectionArea.Height != 0)
        {
            var rect = new Rectangle(
                _levelRect.X + _pendingSelectionArea.X * _zoom, _levelRect.Y + _pendingSelectionArea.Y * _zoom,
                _pendingSelectionArea.Width * _zoom, _pendingSelectionArea.Height * _zoom);
            rect.Offset(-ScrollPosition.X, -ScrollPosition.Y);
            Invalidate(rect);
        }

        // The overlay's alpha changes with time, so every used metal area is repainted on each
        // tick while the overlay is switched on.
        if (_showMetals)
        {
            foreach (var item in MetalItems)
            {
                if (!item.Unused)
                {
                    var rect = LevelToControl(item.Area);
                    rect.Offset(-ScrollPosition.X, -ScrollPosition.Y);
                    Invalidate(rect);
                }
            }
        }
    }

    /// <summary>
    /// Maps a level pixel to virtual coordinates. For example, at zoom 2 _levelRect starts at (8,
    /// 16), so level point (10, 3) maps to (28, 22).
    /// </summary>
    private Point LevelToControl(Point point)
        => new(_levelRect.X + point.X * _zoom, _levelRect.Y + point.Y * _zoom);

    /// <summary>
    /// The rectangle version scales the size as well, so a 16 x 8 area at zoom 3 covers 48 x 24
    /// pixels.
    /// </summary>
    private Rectangle LevelToControl(Rectangle rect)
        => new(_levelRect.X + rect.X * _zoom, _levelRect.Y + rect.Y * _zoom, rect.Width * _zoom, rect.Height * _zoom);

    /// <summary>
    /// Changes nest. Only the outermost BeginChange raises LevelChanging, and only the matching
    /// outermost EndChange publishes. A non-drag change also ends any drag or marquee in progress.
    /// </summary>
    private void BeginChange(bool drag = false)
    {
        // A drag passes drag: true so its saved origins survive. Every other change ends the drag
        // first, because moving, deleting or reordering items would leave those origins paired
        // with the wrong list entries.
        if (!drag)
        {
            EndDrag();
        }

        if (_changeCount == 0)
        {
            OnLevelChanging(EventArgs.Empty);
        }

        // Every BeginChange must be matched by exactly one EndChange, because only the count
        // returning to zero publishes the change.
        _changeCount++;
    }

    private void EndChange()
    {
        _changeCount--;

        if (_changeCount == 0)
        {
            // Cached immutable snapshots are dropped only for the kinds that changed. The rendered
            // image is rebuilt only for item changes, because info changes do not alter it.
            if (_changes != LevelChanges.None)
            {
                if ((_changes & LevelChanges.Pieces) != 0)
                {
                    _levelPieces = default;
                }

                if ((_changes & LevelChanges.Metals) != 0)
                {
                    _levelMetals = default;
                }

                if ((_changes & LevelChanges.Gadgets) != 0)
                {
                    _levelGadgets = default;
                }

                // The Level snapshot is dropped for any change, including one that touched only
                // info.
                _level = null;

                if ((_changes & (LevelChanges.Pieces | LevelChanges.Metals | LevelChanges.Gadgets)) != 0)
                {
                    _imageValid = false;
                }

                Invalidate();
            }

            // LevelChanged is raised even when nothing changed, so every LevelChanging has a
            // matching LevelChanged.
            OnLevelChanged(new LevelChangedEventArgs(_changes));
            _changes = LevelChanges.None;
        }
    }

    private void SwapItems(PieceItem item1, PieceItem item2)
    {
        // Both the items and the builder slots are updated, and the items keep their slot indexes,
        // so only the records move. The Selected flags are left for the caller to move.
        var piece1 = item1.Piece;
        var piece2 = item2.Piece;

        item1.Piece = piece2;
        _levelPiecesBuilder[item1.Index] = piece2;
        item2.Piece = piece1;
        _levelPiecesBuilder[item2.Index] = piece1;

        _changes |= LevelChanges.Pieces;
    }

    private void SwapItems(MetalItem item1, MetalItem item2)
    {
        var metal1 = item1.Metal;
        var metal2 = item2.Metal;

        item1.Metal = metal2;
        _levelMetalsBuilder[item1.Index] = metal2;
        item2.Metal = metal1;
        _levelMetalsBuilder[item2.Index] = metal1;

        _changes |= LevelChanges.Metals;
    }

    private void SwapItems(GadgetItem item1, GadgetItem item2)
    {
        var gadget1 = item1.Gadget;
        var gadget2 = item2.Gadget;

        item1.Gadget = gadget2;
        _levelGadgetsBuilder[item1.Index] = gadget2;
        item2.Gadget = gadget1;
        _levelGadgetsBuilder[item2.Index] = gadget1;

        _changes |= LevelChanges.Gadgets;
    }

    private void MoveItemsX(int dx)
    {
        // The first pass shrinks dx until every selected item can take it, so the group keeps its
        // layout. If dx reaches 0, the method returns without opening a change.
        foreach (var item in _selectedItems)
        {
            var position = item.Position;

            if (dx < 0)
            {
                dx = int.Max(dx, item.MinPosition.X - position.X);
            }
            else if (dx > 0)
            {
                dx = int.Min(dx, item.MaxPosition.X - position.X);
            }

            if (dx == 0)
            {
                return;
            }
        }

        // The second pass applies the shift only after the clamp is final, so no item moves by a
        // value that another item could not take.
        BeginChange();

        foreach (var item in _selectedItems)
        {
            var position = item.Position;
            position.X += dx;

            // Gadget X cannot be 0, so the gadget steps past it in the direction of the move.
            if (position.X == 0 && item is GadgetItem)
            {
                position.X = dx < 0 ? -1 : 1;
            }

            // For example, a gadget at X 8 moved by -8 lands on 0 and is placed at -1 instead.
            item.Position = position;
        }

        EndChange();
    }

    private void MoveItemsY(int dy)
    {
        // This uses the same two-pass clamp as MoveItemsX. Y has no forbidden value, so no gadget
        // adjustment is needed.
        foreach (var item in _selectedItems)
        {
            var position = item.Position;

            if (dy < 0)
            {
                dy = int.Max(dy, item.MinPosition.Y - position.Y);
            }
            else if (dy > 0)
            {
                dy = int.Min(dy, item.MaxPosition.Y - position.Y);
            }

            if (dy == 0)
            {
                return;
            }
        }

        BeginChange();

        foreach (var item in _selectedItems)
        {
            var position = item.Position;
            position.Y += dy;
            item.Position = position;
        }

        EndChange();
    }

    private void DecrementItemIds()
    {
        BeginChange();

        foreach (var item in PieceItems)
        {
            if (item.Unused)
            {
                break;
            }

            if (item.Selected)
            {
                // Ids wrap around, 0 to 63 for pieces and 0 to 15 for gadgets.
                item.Id = item.Id > 0 ? item.Id - 1 : 63;
            }
        }

        foreach (var item in GadgetItems)
        {
            if (item.Selected)
            {
                // Gadget ids are ushort, so the arithmetic result is cast back. For example, id 0
                // becomes 15 and id 15 becomes 14.
                item.Id = (ushort)(item.Id > 0 ? item.Id - 1 : 15);
            }
        }

        EndChange();
    }

    private void IncrementItemIds()
    {
        BeginChange();

        foreach (var item in PieceItems)
        {
            if (item.Unused)
            {
                break;
            }

            if (item.Selected)
            {
                // For example, id 63 wraps to 0 and id 10 becomes 11.
                item.Id = item.Id < 63 ? item.Id + 1 : 0;
            }
        }

        foreach (var item in GadgetItems)
        {
            if (item.Selected)
            {
                item.Id = (ushort)(item.Id < 15 ? item.Id + 1 : 0);
            }
        }

        EndChange();
    }

    private void ResizeItemsWidth(int dw)
    {
        BeginChange();

        foreach (var item in MetalItems)
        {
            if (item.Selected)
            {
                // For example, width 16 plus 4 gives 20, which the Size setter packs as 20 / 4 - 1
                // = 4.
                var size = item.Size;
                // The new size is clamped into the valid range rather than rejected.
                var width = int.Clamp(size.Width + dw, MetalItem.MinWidth, MetalItem.MaxWidth);
                item.Size = new Size(width, size.Height);
            }
        }

        EndChange();
    }

    private void ResizeItemsHeight(int dh)
    {
        BeginChange();

        foreach (var item in MetalItems)
        {
            if (item.Selected)
            {
                var size = item.Size;
                // Heights follow the same clamp as widths, in 4-pixel steps.
                var height = int.Clamp(size.Height + dh, MetalItem.MinHeight, MetalItem.MaxHeight);
                item.Size = new Size(size.Width, height);
            }
        }

        EndChange();
    }

    private void EndDrag()
    {
        // Clears both the drag state and the marquee state. SelectionChanged is raised only if a
        // marquee was active, and then with the empty rectangle.
        var wasSelecting = _previouslySelectedItems is not null;

        _dragOrigin = default;
        _draggedItemOrigins = null;
        _pendingSelectionArea = default;
        _previouslySelectedItems = null;
        Invalidate();

        if (wasSelecting)
        {
            OnSelectionChanged(new SelectionChangedEventArgs(_pendingSelectionArea));
        }
    }

    private Rectangle EnsureVisibleCore(Rectangle scrollRect, LevelItem item)
    {
        // The area is inflated by 1 so that the outline drawn around the item is scrolled into
        // view as well.
        var area = Rectangle.Inflate(LevelToControl(item.Area), 1, 1);

        if (area.Left < scrollRect.Left || area.Right > scrollRect.Right)
        {
            // When the area is wider or taller than the view, its left or top edge is aligned.
            // Otherwise the view scrolls just enough to bring the far edge into view.
            if (area.X <= scrollRect.X || area.Width > scrollRect.Width)
            {
                scrollRect.X = area.X;
            }
            else
            {
                // For example, with the view at X 100 and 200 pixels wide, an area from 250 to 330
                // sets X to 330 - 200 = 130.
                scrollRect.X = area.Right - scrollRect.Width;
            }
        }

        if (area.Top < scrollRect.Top || area.Bottom > scrollRect.Bottom)
        {
            if (area.Y <= scrollRect.Y || area.Height > scrollRect.Height)
            {
                scrollRect.Y = area.Y;
            }
            else
            {
                scrollRect.Y = area.Bottom - scrollRect.Height;
            }
        }

        return scrollRect;
    }

    private void UpdateLevelInfo(bool groundIdChanged = false, bool specialIdChanged = false)
    {
        // When called outside BeginChange/EndChange, this acts as its own complete change and
        // raises both events. Inside a change it only records the change kind.
        if (_changeCount == 0)
        {
            OnLevelChanging(EventArgs.Empty);
        }

        if (groundIdChanged)
        {
            // Setting VgaGround to null recomputes every item size as 0 x 0 and marks the image
            // invalid, so no level is drawn until the host supplies new graphics.
            VgaGround = null;
        }

        if (specialIdChanged)
        {
            VgaSpecial = null;
        }

        if (_changeCount == 0)
        {
            _level = null;
            _imageValid = false;
            Invalidate();
            OnLevelChanged(new LevelChangedEventArgs(LevelChanges.Info));
            return;
        }

        _changes |= LevelChanges.Info;
    }

    private void UpdateLevelPiece(PieceItem item)
    {
        // When called outside a change, for example from a property grid edit, this ends any drag,
        // raises LevelChanging and scrolls the item into view before publishing.
        if (_changeCount == 0)
        {
            EndDrag();
            OnLevelChanging(EventArgs.Empty);
            EnsureVisible(item);
        }

        // The builder array is the source the renderer and the Level snapshot read from, so it
        // must always mirror the item.
        _levelPiecesBuilder[item.Index] = item.Piece;

        if (_changeCount == 0)
        {
            // Only the piece snapshot is dropped; the metal and gadget snapshots stay cached.
            _levelPieces = default;
            _level = null;
            _imageValid = false;
            Invalidate();
            OnLevelChanged(new LevelChangedEventArgs(LevelChanges.Pieces));
            return;
        }

        _changes |= LevelChanges.Pieces;
    }

    private void UpdateLevelMetal(MetalItem item)
    {
        if (_changeCount == 0)
        {
            EndDrag();
            OnLevelChanging(EventArgs.Empty);
            EnsureVisible(item);
        }

        // Same pattern as UpdateLevelPiece, for metals.
        _levelMetalsBuilder[item.Index] = item.Metal;

        if (_changeCount == 0)
        {
            _levelMetals = default;
            _level = null;
            _imageValid = false;
            Invalidate();
            OnLevelChanged(new LevelChangedEventArgs(LevelChanges.Metals));
            return;
        }

        _changes |= LevelChanges.Metals;
    }

    private void UpdateLevelGadget(GadgetItem item)
    {
        if (_changeCount == 0)
        {
            EndDrag();
            OnLevelChanging(EventArgs.Empty);
            EnsureVisible(item);
        }

        // Same pattern as UpdateLevelPiece, for gadgets.
        _levelGadgetsBuilder[item.Index] = item.Gadget;

        if (_changeCount == 0)
        {
            _levelGadgets = default;
            _level = null;
            _imageValid = false;
            Invalidate();
            OnLevelChanged(new LevelChangedEventArgs(LevelChanges.Gadgets));
            return;
        }

        _changes |= LevelChanges.Gadgets;
    }

    private void UpdateVirtualSize()
    {
        // An 8-pixel margin surrounds the image on each side. For example, at zoom 2 the virtual
        // size is 3344 x 344.
        VirtualSize = new Size(8 + _imageWidth * _zoom + 8, 8 + _imageHeight * _zoom + 8);
    }

    private void UpdateRects()
    {
        // An 8-pixel margin surrounds the image. The level starts _levelYOffset rows down, and the
        // viewable frame skips 16 pixels on the left and spans 1584 columns.
        _imageRect = new Rectangle(8, 8, _imageWidth * _zoom, _imageHeight * _zoom);
        _levelRect = new Rectangle(_imageRect.X, _imageRect.Y + _levelYOffset * _zoom, _imageWidth * _zoom, GameState.TerrainImageHeight * _zoom);
        _viewableRect = new Rectangle(_imageRect.X + ViewRenderer.TerrainImageViewXOffset * _zoom, _imageRect.Y + _levelYOffset * _zoom, ViewRenderer.MaxWidth * _zoom, ViewRenderer.Height * _zoom);
    }

    /// <summary>
    /// Edits land in _palette's entries and reach the bitmap when OnPaint next assigns the palette.
    /// Both callers also clear _imageValid, so that assignment happens on the next paint.
    /// </summary>
    private void UpdatePalette()
    {
        // When both graphics sets are loaded, the special set's palette is used.
        var holiday = _vgaGround?.Holiday ?? false;

        if (_vgaSpecial is not null)
        {
            var colors = _vgaSpecial.GetVgaViewPalette(holiday);

            // Only as many entries as the source palette holds are copied, and any others keep
            // their earlier values.
            for (var i = 0; i < colors.Length; i++)
            {
                _palette.Entries[i] = Color.FromArgb((int)Argb.ToArgb(colors[i]));
            }
        }
        else if (_vgaGround is not null)
        {
            var colors = _vgaGround.GetVgaViewPalette(holiday);

            for (var i = 0; i < colors.Length; i++)
            {
                _palette.Entries[i] = Color.FromArgb((int)Argb.ToArgb(colors[i]));
            }
        }

        // Entries 16 to 31 are opaque copies of 0 to 15; entry 0 is then made half transparent.
        // The renderer picks between the two ranges.
        for (var i = 0; i < 16; i++)
        {
            _palette.Entries[16 + i] = _palette.Entries[i];
        }

        // Alpha 127 is applied after the copy above, so entry 16 keeps the opaque colour while
        // entry 0 becomes half transparent.
        _palette.Entries[0] = Color.FromArgb(127, _palette.Entries[0]);
    }

    /// <summary>
    /// Every public selection change calls EndDrag first, because a drag pairs its saved origins
    /// with list positions and a marquee toggles against a saved list.
    /// </summary>
    private void AddToSelectedItems(LevelItem item)
    {
        EndDrag();

        // Items of another control are ignored, and nothing is raised when the item was unused or
        // already selected.
        if (item.Owner != this || !AddToSelectedItemsCore(item))
        {
            return;
        }

        Invalidate();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    private bool AddToSelectedItemsCore(LevelItem item)
    {
        // Returns whether the item was added, so callers raise SelectedItemsChanged only for real
        // changes.
        if (item.Unused || item.Selected)
        {
            return false;
        }

        item.Selected = true;
        _selectedItems.Add(item);
        return true;
    }

    private void AddToSelectedItems(IEnumerable<LevelItem> items)
    {
        EndDrag();

        var changed = false;

        foreach (var item in items)
        {
            if (item is not null && item.Owner == this)
            {
                changed |= AddToSelectedItemsCore(item);
            }
        }

        if (!changed)
        {
            return;
        }

        Invalidate();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    private void AddAllToSelectedItems()
    {
        EndDrag();

        var changed = false;

        // CastUp views each typed array as LevelItem elements, so one loop handles all three
        // kinds.
        ReadOnlySpan<ImmutableArray<LevelItem>> allItems =
        [
            ImmutableArray<LevelItem>.CastUp(PieceItems),
            ImmutableArray<LevelItem>.CastUp(MetalItems),
            ImmutableArray<LevelItem>.CastUp(GadgetItems),
        ];

        foreach (var items in allItems)
        {
            foreach (var item in items)
            {
                changed |= AddToSelectedItemsCore(item);
            }
        }

        if (!changed)
        {
            return;
        }

        Invalidate();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    private void ClearSelectedItems()
    {
        EndDrag();

        if (!ClearSelectedItemsCore())
        {
            return;
        }

        Invalidate();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    private bool ClearSelectedItemsCore()
    {
        // Returns false when nothing was selected, which lets callers skip the repaint and the
        // event.
        if (_selectedItems.Count == 0)
        {
            return false;
        }

        foreach (var item in _selectedItems)
        {
            item.Selected = false;
        }

        _selectedItems.Clear();
        return true;
    }

    private bool RemoveFromSelectedItems(LevelItem item)
    {
        EndDrag();

        // Returns false for items of another control and for items that were not selected.
        if (item.Owner != this)
        {
            return false;
        }

        if (!RemoveFromSelectedItemsCore(item))
        {
            return false;
        }

        Invalidate();
        OnSelectedItemsChanged(EventArgs.Empty);
        return true;
    }

    private bool RemoveFromSelectedItemsCore(LevelItem item)
    {
        if (!item.Selected)
        {
            return false;
        }

        item.Selected = false;
        // The flag is cleared before the list removal, and the list result is returned.
        return _selectedItems.Remove(item);
    }

    private void SetSelectedItems(LevelItem item)
    {
        EndDrag();

        if (_selectedItems.Count == 1 && _selectedItems[0] == item)
        {
            return;
        }

        // Selecting a new item clears the old selection first. Nothing is raised if the single
        // selection is unchanged.
        var changed = ClearSelectedItemsCore();

        // An item of another control only clears the selection.
        if (item.Owner == this)
        {
            changed |= AddToSelectedItemsCore(item);
        }

        if (!changed)
        {
            return;
        }

        Invalidate();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    private bool SetSelectedItemsCore(LevelItem item)
    {
        if (_selectedItems.Count == 1 && _selectedItems[0] == item)
        {
            return false;
        }

        // The non-short-circuit | makes sure the add still runs after a successful clear.
        return ClearSelectedItemsCore() | AddToSelectedItemsCore(item);
    }

    private void SetSelectedItems(IEnumerable<LevelItem> items)
    {
        EndDrag();

        var changed = false;

        // The old selection counts as a change whenever it was non-empty, even if the same items
        // are selected again below.
        if (_selectedItems.Count > 0)
        {
            foreach (var item in _selectedItems)
            {
                item.Selected = false;
            }

            _selectedItems.Clear();
            changed = true;
        }

        // Duplicates in items are added once, because AddToSelectedItemsCore rejects items that
        // are already selected.
        foreach (var item in items)
        {
            if (item is not null && item.Owner == this)
            {
                changed |= AddToSelectedItemsCore(item);
            }
        }

        if (!changed)
        {
            return;
        }

        Invalidate();
        OnSelectedItemsChanged(EventArgs.Empty);
    }

    /// <summary>
    /// Yields lazily in slot order: pieces first, then metals, then gadgets. It reads the item
    /// arrays, not _selectedItems, so the marquee loop can add to the selection while iterating.
    /// </summary>
    private IEnumerable<LevelItem> GetItemsInArea(Rectangle selectionArea)
    {
        foreach (var item in PieceItems)
        {
            if (!item.Unused && item.Area.IntersectsWith(selectionArea))
            {
                yield return item;
            }
        }

        foreach (var item in MetalItems)
        {
            if (!item.Unused && item.Area.IntersectsWith(selectionArea))
            {
                yield return item;
            }
        }

        foreach (var item in GadgetItems)
        {
            if (!item.Unused && item.Area.IntersectsWith(selectionArea))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Clipboard payload of fixed-size sections: 400 piece records, 32 metal records and 32 gadget
    /// records, written by each record's WriteTo and read back by its ReadFrom.
    /// </summary>
    private static class ClipboardData
    {
        /// <summary>
        /// Section lengths in bytes, at 4 bytes per piece or metal record and 8 bytes per gadget
        /// record.
        /// </summary>
        private const int _piecesLength = 1600;
        private const int _metalsLength = 128;
        private const int _gadgetsLength = 256;

        /// <summary>
        /// The format name is the nested type's full name, so copying and pasting agree on one
        /// name.
        /// </summary>
        public static string Format => typeof(ClipboardData).FullName!;

        /// <summary>
        /// The output always has a fixed length of 1984 bytes: 400 pieces x 4, 32 metals x 4 and 32
        /// gadgets x 8. Selected items are packed first in each section and the rest is filled with
        /// unused records, which is how Decode finds the end of each section.
        /// </summary>
        public static byte[] Encode(
            ImmutableArray<PieceItem> pieceItems, ImmutableArray<MetalItem> metalItems, ImmutableArray<GadgetItem> gadgetItems)
        {
            var bytes = new byte[_piecesLength + _metalsLength + _gadgetsLength];
            var span = bytes.AsSpan();
            var pieces = span.Slice(0, _piecesLength);
            span = span.Slice(_piecesLength);
            var metals = span.Slice(0, _metalsLength);
            span = span.Slice(_metalsLength);
            var gadgets = span.Slice(0, _gadgetsLength);

            // Selected items are written in slot order, so a paste keeps their drawing order.
            foreach (var item in pieceItems)
            {
                if (item.Selected && !item.Unused)
                {
                    item.Piece.WriteTo(pieces.Slice(0, 4));
                    pieces = pieces.Slice(4);
                }
            }

            // The remaining space is padded with unused records. Each section is an exact multiple
            // of its record size, so the loop ends at 0.
            for (; pieces.Length > 0; pieces = pieces.Slice(4))
            {
                LevelPiece.UnusedInstance.WriteTo(pieces.Slice(0, 4));
            }

            foreach (var item in metalItems)
            {
                if (item.Selected && !item.Unused)
                {
                    item.Metal.WriteTo(metals.Slice(0, 4));
                    metals = metals.Slice(4);
                }
            }

            for (; metals.Length > 0; metals = metals.Slice(4))
            {
                LevelMetal.UnusedInstance.WriteTo(metals.Slice(0, 4));
            }

            foreach (var item in gadgetItems)
            {
                if (item.Selected && !item.Unused)
                {
                    item.Gadget.WriteTo(gadgets.Slice(0, 8));
                    gadgets = gadgets.Slice(8);
                }
            }

            for (; gadgets.Length > 0; gadgets = gadgets.Slice(8))
            {
                LevelGadget.UnusedInstance.WriteTo(gadgets.Slice(0, 8));
            }

            return bytes;
        }

        public static void Decode(
            byte[] bytes,
            out ReadOnlySpan<LevelPiece> pieces, out ReadOnlySpan<LevelMetal> metals, out ReadOnlySpan<LevelGadget> gadgets)
        {
            // Data of any other length is rejected before it is sliced.
            if (bytes.Length != _piecesLength + _metalsLength + _gadgetsLength)
            {
                throw new InvalidDataException();
            }

            ReadOnlySpan<byte> span = bytes;
            var pieceBytes = span.Slice(0, _piecesLength);
            span = span.Slice(_piecesLength);
            var metalBytes = span.Slice(0, _metalsLength);
            span = span.Slice(_metalsLength);
            var gadgetBytes = span.Slice(0, _gadgetsLength);

            // Fresh arrays are used so the returned spans stay valid after this method returns.
            var pieceArray = new LevelPiece[400];
            var metalArray = new LevelMetal[32];
            var gadgetArray = new LevelGadget[32];

            var pieceCount = 0;

            for (; pieceCount < pieceArray.Length; pieceCount++)
            {
                // For example, a payload made from three selected pieces yields a pieces span of
                // length 3.
                var piece = LevelPiece.ReadFrom(pieceBytes.Slice(0, 4));
                pieceBytes = pieceBytes.Slice(4);

                // The first unused record ends a section, so the records after it are ignored.
                if (piece.Unused)
                {
                    break;
                }

                pieceArray[pieceCount] = piece;
            }

            // The span covers only the records read before the first unused one.
            pieces = pieceArray.AsSpan(0, pieceCount);

            var metalCount = 0;

            for (; metalCount < metalArray.Length; metalCount++)
            {
                var metal = LevelMetal.ReadFrom(metalBytes.Slice(0, 4));
                metalBytes = metalBytes.Slice(4);

                if (metal.Unused)
                {
                    break;
                }

                metalArray[metalCount] = metal;
            }

            metals = metalArray.AsSpan(0, metalCount);

            var gadgetCount = 0;

            for (; gadgetCount < gadgetArray.Length; gadgetCount++)
            {
                var gadget = LevelGadget.ReadFrom(gadgetBytes.Slice(0, 8));
                gadgetBytes = gadgetBytes.Slice(8);

                if (gadget.Unused)
                {
                    break;
                }

                gadgetArray[gadgetCount] = gadget;
            }

            gadgets = gadgetArray.AsSpan(0, gadgetCount);
        }
    }

    [DebuggerDisplay("Count = {Count}")]
    public sealed class SelectedItemCollection : IList<LevelItem>
    {
        private readonly LevelEditorControl _owner;
        private readonly List<LevelItem> _selectedItems;

        internal SelectedItemCollection(LevelEditorControl owner)
        {
            _owner = owner;
            _selectedItems = owner._selectedItems;
        }

        public int Count => _selectedItems.Count;

        bool ICollection<LevelItem>.IsReadOnly => false;

        public LevelItem this[int index]
        {
            get => _selectedItems[index];
            // Items cannot be replaced by index; Set, Add and Remove are the supported changes.
            set => throw new NotSupportedException();
        }

        public void Add(LevelItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            _owner.AddToSelectedItems(item);
        }

        public void Add(IEnumerable<LevelItem> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            _owner.AddToSelectedItems(items);
        }

        public void AddAll()
        {
            _owner.AddAllToSelectedItems();
        }

        public void Clear()
        {
            _owner.ClearSelectedItems();
        }

        /// <summary>
        /// Contains is answered from the item's own Selected flag, so it needs no list search.
        /// </summary>
        public bool Contains(LevelItem item)
            => item.Selected && item.Owner == _owner;

        public void CopyTo(LevelItem[] array, int arrayIndex)
        {
            _selectedItems.CopyTo(array, arrayIndex);
        }

        IEnumerator IEnumerable.GetEnumerator()
            => GetEnumerator();

        public IEnumerator<LevelItem> GetEnumerator()
            => _selectedItems.GetEnumerator();

        public bool Remove(LevelItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            return _owner.RemoveFromSelectedItems(item);
        }

        public void Set(LevelItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            _owner.SetSelectedItems(item);
        }

        public void Set(IEnumerable<LevelItem> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            _owner.SetSelectedItems(items);
        }

        /// <summary>
        /// Positional operations are not supported.
        /// </summary>
        int IList<LevelItem>.IndexOf(LevelItem item)
            => throw new NotSupportedException();

        void IList<LevelItem>.Insert(int index, LevelItem item)
            => throw new NotSupportedException();

        void IList<LevelItem>.RemoveAt(int index)
            => throw new NotSupportedException();
    }

    public sealed class LevelChangedEventArgs : EventArgs
    {
        public LevelChangedEventArgs(LevelChanges changes)
        {
            Changes = changes;
        }

        /// <summary>
        /// The kinds touched in the finished change, or None when a change opened and closed
        /// without touching any data.
        /// </summary>
        public LevelChanges Changes { get; }
    }

    public sealed class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(Rectangle selection)
        {
            Selection = selection;
        }

        /// <summary>
        /// The marquee in level pixels; it is empty when the marquee ends.
        /// </summary>
        public Rectangle Selection { get; }
    }

    public sealed class GadgetItem : LevelItem
    {
        /// <summary>
        /// The Mode setter ORs these bits back in, and AddGadget gives new gadgets this blit mode.
        /// </summary>
        private const BlitMode _defaultMode = (BlitMode)0x0F;

        private LevelGadget _gadget;
        private byte _width;
        private byte _height;

        internal GadgetItem(LevelEditorControl owner, int index)
            : base(owner, index)
        {
            _gadget = LevelGadget.UnusedInstance;
        }

        [Category("(None)")]
        [DisplayName("Z")]
        [Description("The order in which gadgets are drawn.")]
        public new int Index => base.Index;

        [Category("(None)")]
        [DisplayName("Type")]
        [Description("The gadget type.")]
        public ushort Id
        {
            get => _gadget.Id;
            set
            {
                // The range is checked before ThrowIfUnused, so an out-of-range id throws
                // ArgumentOutOfRangeException even on an unused slot.
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 15);
                ThrowIfUnused();

                if (value == _gadget.Id)
                {
                    return;
                }

                _gadget = new LevelGadget(_gadget.X, _gadget.Y, value, _gadget.BlitMode);
                // The size is updated before UpdateLevelGadget, which may scroll the item into
                // view and needs its new area.
                UpdateSize();
                Owner.UpdateLevelGadget(this);
            }
        }

        [Category("Area")]
        [Description("The position of the gadget in the level.  The X coordinate is rounded down to a multiple of 8 when drawing.  The coordinates are rounded down to a multiple of 4 when applying the effect.")]
        public override Point Position
        {
            get => new(_gadget.X, _gadget.Y);
            set
            {
                // Positions must fit the record's signed 16-bit fields.
                ArgumentOutOfRangeException.ThrowIfLessThan(value.X, short.MinValue);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.X, short.MaxValue);
                ArgumentOutOfRangeException.ThrowIfLessThan(value.Y, short.MinValue);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.Y, short.MaxValue);

                // An X of 0 is rejected. Every code path that moves a gadget (AddGadget,
                // MoveItemsX, dragging) steps over 0 to ±1 so that it never hits this throw.
                if (value.X == 0)
                {
                    throw new ArgumentException("X cannot be 0.", nameof(value));
                }

                ThrowIfUnused();

                if (value.X == _gadget.X && value.Y == _gadget.Y)
                {
                    return;
                }

                _gadget = new LevelGadget((short)value.X, (short)value.Y, _gadget.Id, _gadget.BlitMode);
                Owner.UpdateLevelGadget(this);
            }
        }

        /// <summary>
        /// Gadgets may be placed anywhere in the signed 16-bit range, including off the level.
        /// Moves and drags clamp against these limits.
        /// </summary>
        public override Point MinPosition => new(short.MinValue, short.MinValue);

        public override Point MaxPosition => new(short.MaxValue, short.MaxValue);

        [Category("Area")]
        [Description("The size of the gadget images.")]
        public Size Size => new(_width, _height);

        [Category("Drawing")]
        [Description("Controls whether the gadget is drawn upside-down.")]
        public bool Flip
        {
            get => (_gadget.BlitMode & BlitMode.Flip) != 0;
            set
            {
                ThrowIfUnused();

                // Only the Flip bit changes, and nothing is raised if it already had the requested
                // value.
                var blitMode = _gadget.BlitMode;

                if (value)
                {
                    blitMode |= BlitMode.Flip;
                }
                else
                {
                    blitMode &= ~BlitMode.Flip;
                }

                if (blitMode == _gadget.BlitMode)
                {
                    return;
                }

                _gadget = new LevelGadget(_gadget.X, _gadget.Y, _gadget.Id, blitMode);
                Owner.UpdateLevelGadget(this);
            }
        }

        [Category("Drawing")]
        [Description("Controls how the gadget is drawn.")]
        public GadgetBlitMode Mode
        {
            get
            {
                var blitMode = (int)_gadget.BlitMode;

                // Checks run in priority order, so a value with several mode bits set reports the
                // first one that matches.
                if ((blitMode & (int)GadgetBlitMode.Filter) != 0)
                {
                    return GadgetBlitMode.Filter;
                }

                if ((blitMode & (int)GadgetBlitMode.Behind) != 0)
                {
                    return GadgetBlitMode.Behind;
                }

                if ((blitMode & (int)GadgetBlitMode.Broken) != 0)
                {
                    return GadgetBlitMode.Broken;
                }

                if ((blitMode & (int)GadgetBlitMode.Solid) != 0)
                {
                    return GadgetBlitMode.Solid;
                }

                return GadgetBlitMode.None;
            }
            set
            {
                // Only the four mode bits are accepted, alone or combined.
                if ((value & ~(GadgetBlitMode.Solid | GadgetBlitMode.Broken | GadgetBlitMode.Behind | GadgetBlitMode.Filter)) != 0)
                {
                    throw new ArgumentException("Invalid value.", nameof(value));
                }

                ThrowIfUnused();

                // Mask 0x3F9F clears the Behind, Filter, Solid and Broken bits before the new mode
                // is applied. The low default bits 0x0F are always set again.
                var blitMode = _gadget.BlitMode & (BlitMode)0x3F9F;
                blitMode |= (BlitMode)value | _defaultMode;

                if (blitMode == _gadget.BlitMode)
                {
                    return;
                }

                _gadget = new LevelGadget(_gadget.X, _gadget.Y, _gadget.Id, blitMode);
                Owner.UpdateLevelGadget(this);
            }
        }

        [Category("Drawing")]
        [DisplayName("Solid Color")]
        [Description("The color of the gadget if the mode is \"Solid\".")]
        public int Color
        {
            // The colour is stored inverted in bits 8 to 11. For example, colour 3 is stored as
            // 0x300 ^ 0xF00 = 0xC00, and reading it back gives (~0xC00 & 0xF00) >> 8 = 3.
            get => (~(int)_gadget.BlitMode & 0x0F00) >> 8;
            set
            {
                ArgumentOutOfRangeException.ThrowIfNegative(value);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 15);
                ThrowIfUnused();

                var blitMode = _gadget.BlitMode & (BlitMode)0xF0FF;
                // For example, colour 0 is stored as 0xF00 and colour 15 as 0.
                blitMode |= (BlitMode)((value << 8) ^ 0x0F00);

                if (blitMode == _gadget.BlitMode)
                {
                    return;
                }

                _gadget = new LevelGadget(_gadget.X, _gadget.Y, _gadget.Id, blitMode);
                Owner.UpdateLevelGadget(this);
            }
        }

        /// <summary>
        /// The gadget is drawn at X rounded down to a multiple of 8, so the hit area uses that
        /// rounded X.
        /// </summary>
        public override Rectangle Area => new(_gadget.X & -8, _gadget.Y, _width, _height);

        /// <summary>
        /// Unlike the public setters, this writes neither the builder array nor the change flags;
        /// every caller in the control does both itself.
        /// </summary>
        internal LevelGadget Gadget
        {
            get => _gadget;
            set
            {
                if (value.Unused)
                {
                    Unused = true;
                    _gadget = LevelGadget.UnusedInstance;
                }
                else
                {
                    Unused = false;
                    _gadget = value;
                }

                // The size is recomputed because it depends on the id.
                UpdateSize();
            }
        }

        public override string ToString() => $"Gadget {Index:D2}";

        internal void UpdateSize()
        {
            // With ground graphics the size comes from the gadget image for the current id.
            // Without them it is 0 x 0, which leaves the area empty.
            var ground = Owner._vgaGround;

            if (ground is not null)
            {
                var info = ground.GadgetInfos[Id].Info;
                _width = info.Width;
                _height = info.Height;
                return;
            }

            _width = 0;
            _height = 0;
        }

        public enum GadgetBlitMode : ushort
        {
            None = 0,
            Solid = 0x0040,
            [Browsable(false)]
            Broken = 0x0020,
            Behind = 0x8000,
            Filter = 0x4000,
        }
    }

    /// <summary>
    /// Holds the level's header values for the property grid. Each setter stores its value and
    /// calls UpdateLevelInfo without comparing it to the old value, so assigning an equal value
    /// still publishes an info change.
    /// </summary>
    public sealed class LevelInfo
    {
        private const int _viewCenterXOffset = 176;
        private const int _centeredViewCenterX = 808;

        private readonly LevelEditorControl _owner;
        private byte _releaseRate;
        private byte _releaseCount;
        private byte _saveCount;
        private byte _timeMinutes;
        private byte _climbSkillCount;
        private byte _floatSkillCount;
        private byte _bombSkillCount;
        private byte _blockSkillCount;
        private byte _buildSkillCount;
        private byte _bashSkillCount;
        private byte _mineSkillCount;
        private byte _digSkillCount;
        private ushort _initialViewX;
        private byte _groundId;
        private byte _specialId;
        private LevelMode _mode;
        private string _name = "";

        public LevelInfo(LevelEditorControl owner)
        {
            _owner = owner;
        }

        [Category("Requirements")]
        [DisplayName("Release Rate")]
        [Description("The minimum (and initial) release rate.")]
        [DefaultValue(0)]
        public byte ReleaseRate
        {
            get => _releaseRate;
            set
            {
                _releaseRate = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Requirements")]
        [DisplayName("To Release")]
        [Description("The number of golems to be released from the entrances.")]
        public byte ReleaseCount
        {
            get => _releaseCount;
            set
            {
                _releaseCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Requirements")]
        [DisplayName("To Save")]
        [Description("The number of golems that must reach an exit to pass the level.")]
        public byte SaveCount
        {
            get => _saveCount;
            set
            {
                _saveCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Requirements")]
        [DisplayName("Time Limit")]
        [Description("The time limit in game-clock minutes.")]
        public byte TimeMinutes
        {
            get => _timeMinutes;
            set
            {
                _timeMinutes = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Climb")]
        [Description("The number of climbing skills available to be assigned.")]
        [DefaultValue(0)]
        public byte ClimbSkillCount
        {
            get => _climbSkillCount;
            set
            {
                _climbSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Float")]
        [Description("The number of floating skills available to be assigned.")]
        [DefaultValue(0)]
        public byte FloatSkillCount
        {
            get => _floatSkillCount;
            set
            {
                _floatSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Bomb")]
        [Description("The number of bombing skills available to be assigned.")]
        [DefaultValue(0)]
        public byte BombSkillCount
        {
            get => _bombSkillCount;
            set
            {
                _bombSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Block")]
        [Description("The number of blocking skills available to be assigned.")]
        [DefaultValue(0)]
        public byte BlockSkillCount
        {
            get => _blockSkillCount;
            set
            {
                _blockSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Build")]
        [Description("The number of building skills available to be assigned.")]
        [DefaultValue(0)]
        public byte BuildSkillCount
        {
            get => _buildSkillCount;
            set
            {
                _buildSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Bash")]
        [Description("The number of bashing skills available to be assigned.")]
        [DefaultValue(0)]
        public byte BashSkillCount
        {
            get => _bashSkillCount;
            set
            {
                _bashSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Mine")]
        [Description("The number of mining skills available to be assigned.")]
        [DefaultValue(0)]
        public byte MineSkillCount
        {
            get => _mineSkillCount;
            set
            {
                _mineSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Skills")]
        [DisplayName("Dig")]
        [Description("The number of digging skills available to be assigned.")]
        [DefaultValue(0)]
        public byte DigSkillCount
        {
            get => _digSkillCount;
            set
            {
                _digSkillCount = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("View")]
        [DisplayName("Initial Center X")]
        [Description("The X coordinate of the center of the initial view.")]
        [DefaultValue(_centeredViewCenterX)]
        public int InitialViewCenterX
        {
            // The stored value is the left edge of the initial view; the public value adds 176.
            // For example, the default center 808 is stored as 632.
            get => _initialViewX + _viewCenterXOffset;
            set
            {
                // The limits keep the stored left edge between 0 and 65183.
                ArgumentOutOfRangeException.ThrowIfLessThan(value, _viewCenterXOffset);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value, ushort.MaxValue - _viewCenterXOffset);

                _initialViewX = (ushort)(value - _viewCenterXOffset);
                _owner.UpdateLevelInfo();
            }
        }

        [Category("Graphics")]
        [DisplayName("VGAGR?.DAT")]
        [Description("The graphics for the terrain pieces and gadgets.")]
        [TypeConverter(typeof(GroundIdConverter))]
        public byte GroundId
        {
            get => _groundId;
            set
            {
                _groundId = value;
                // groundIdChanged is passed even when the id is unchanged, so the ground graphics
                // are dropped on every assignment.
                _owner.UpdateLevelInfo(groundIdChanged: true);
            }
        }

        [Category("Graphics")]
        [DisplayName("VGASPEC?.DAT")]
        [Description("The special terrain graphics.")]
        [TypeConverter(typeof(SpecialIdConverter))]
        [DefaultValue(0)]
        public byte SpecialId
        {
            get => _specialId;
            set
            {
                _specialId = value;
                _owner.UpdateLevelInfo(specialIdChanged: true);
            }
        }

        [Category("Behavior")]
        [Description("Controls the behavior of the game engine.")]
        [TypeConverter(typeof(NonExclusiveEnumConverter))]
        [DefaultValue(default(LevelMode))]
        public LevelMode Mode
        {
            get => _mode;
            set
            {
                _mode = value;
                _owner.UpdateLevelInfo();
            }
        }

        [Category("(None)")]
        [Description("The name of the level.")]
        public string Name
        {
            get => _name;
            set
            {
                ArgumentNullException.ThrowIfNull(value);

                foreach (var c in value)
                {
                    // Only printable ASCII from space to tilde is accepted, so the name encodes as
                    // one byte per character.
                    if (c < ' ' || c > '~')
                    {
                        throw new ArgumentException("The value must only contain ASCII characters.");
                    }
                }

                if (value.Length > 32)
                {
                    // Longer names are cut to 32 characters rather than rejected.
                    value = value.Substring(0, 32);
                }

                _name = value;
                _owner.UpdateLevelInfo();
            }
        }

        internal ushort InitialViewX => _initialViewX;

        /// <summary>
        /// This only copies fields and raises nothing, which is why the Level setter brackets it
        /// with BeginChange and EndChange.
        /// </summary>
        internal void Set(Level level)
        {
            _releaseRate = level.ReleaseRate;
            _releaseCount = level.ReleaseCount;
            _saveCount = level.SaveCount;
            _timeMinutes = level.TimeMinutes;
            _climbSkillCount = level.ClimbSkillCount;
            _floatSkillCount = level.FloatSkillCount;
            _bombSkillCount = level.BombSkillCount;
            _blockSkillCount = level.BlockSkillCount;
            _buildSkillCount = level.BuildSkillCount;
            _bashSkillCount = level.BashSkillCount;
            _mineSkillCount = level.MineSkillCount;
            _digSkillCount = level.DigSkillCount;
            _initialViewX = level.InitialViewX;
            _groundId = FileNames.IsValidGroundId(level.GroundId) ? level.GroundId : (byte)0;
            _specialId = FileNames.IsValidSpecialId(level.SpecialId) ? level.SpecialId : (byte)0;
            _mode = level.Mode;
            // Trailing spaces are trimmed, matching the space padding that CreateLevel adds, so
            // loading and saving round-trips the name.
            _name = new string(level.GetAsciiLevelName()).TrimEnd(' ');
        }

        /// <summary>
        /// Passes the stored left edge rather than InitialViewCenterX, so the 176 offset is not
        /// applied twice.
        /// </summary>
        internal Level CreateLevel(
            ImmutableArray<LevelGadget> gadgets, ImmutableArray<LevelPiece> pieces, ImmutableArray<LevelMetal> metals)
            => new(
                ReleaseRate, ReleaseCount, SaveCount, TimeMinutes,
                ClimbSkillCount, FloatSkillCount, BombSkillCount, BlockSkillCount,
                BuildSkillCount, BashSkillCount, MineSkillCount, DigSkillCount,
                _initialViewX, GroundId, SpecialId, Mode,
                gadgets, pieces, metals,
                [.. Encoding.ASCII.GetBytes(_name.PadRight(32))]);
    }

    public abstract class LevelItem
    {
        /// <summary>
        /// The control that created the item. Public selection and scroll methods ignore items
        /// whose Owner is another control.
        /// </summary>
        internal readonly LevelEditorControl Owner;
        /// <summary>
        /// Packs the slot index and the flags into one int. For example, a new item in slot 5 holds
        /// 0x10005, and selecting it makes 0x30005.
        /// </summary>
        private int _state;

        private protected LevelItem(LevelEditorControl owner, int index)
        {
            Owner = owner;
            // The low 16 bits of _state hold the slot index and the bits above hold the Unused and
            // Selected flags. Every slot starts out unused.
            _state = (int)Flags.Unused | index;
        }

        public abstract Point Position { get; set; }

        [Browsable(false)]
        public abstract Point MinPosition { get; }

        [Browsable(false)]
        public abstract Point MaxPosition { get; }

        [Browsable(false)]
        public abstract Rectangle Area { get; }

        [Browsable(false)]
        public bool Unused
        {
            get => (_state & (int)Flags.Unused) != 0;
            // Only the item classes change this, from their internal content setters, so Unused
            // follows the stored record.
            private protected set
            {
                if (value)
                {
                    _state |= (int)Flags.Unused;
                    return;
                }

                _state &= ~(int)Flags.Unused;
            }
        }

        /// <summary>
        /// Masking with 0xFFFF limits indexes to 16 bits, which covers all 400 piece slots.
        /// </summary>
        protected internal int Index => _state & (int)Flags.Index;

        internal bool Selected
        {
            // Only the control sets this, and it keeps the flag in step with _selectedItems.
            get => (_state & (int)Flags.Selected) != 0;
            set
            {
                if (value)
                {
                    _state |= (int)Flags.Selected;
                    return;
                }

                _state &= ~(int)Flags.Selected;
            }
        }

        /// <summary>
        /// Public setters call this, so edits through the property grid fail on empty slots. The
        /// control fills slots through the internal content setters instead.
        /// </summary>
        protected void ThrowIfUnused()
        {
            if (Unused)
            {
                throw new InvalidOperationException("The item is unused.");
            }
        }

        [Flags]
        private enum Flags
        {
            None = 0,
            Index = 0xFFFF,
            Unused = 0x10000,
            Selected = 0x20000,
        }
    }

    public sealed class MetalItem : LevelItem
    {
        /// <summary>
        /// Limits in level pixels, converted from the record's 4-pixel units. The maxima add 3 so
        /// that any pixel inside the last cell is accepted and rounds down into it; for example, a
        /// unit limit of 10 would allow pixel 43, stored as cell 10.
        /// </summary>
        public static readonly int MinX = LevelMetal.MinX * 4;
        public static readonly int MaxX = LevelMetal.MaxX * 4 + 3;
        public static readonly int MinY = LevelMetal.MinY * 4;
        public static readonly int MaxY = LevelMetal.MaxY * 4 + 3;
        public static readonly int MinWidth = LevelMetal.MinWidth * 4;
        public static readonly int MaxWidth = LevelMetal.MaxWidth * 4;
        public static readonly int MinHeight = LevelMetal.MinHeight * 4;
        public static readonly int MaxHeight = LevelMetal.MaxHeight * 4;

        private LevelMetal _metal;
        /// <summary>
        /// The position as last set, before rounding down to 4-pixel cells.
        /// </summary>
        private ushort _x4;
        private ushort _y4;

        internal MetalItem(LevelEditorControl owner, int index)
            : base(owner, index)
        {
            _metal = LevelMetal.UnusedInstance;
        }

        [Category("(None)")]
        [DisplayName("Z")]
        [Description("The order in which the metal area is applied (which is basically irrelevant).")]
        public new int Index => base.Index;

        [Category("Area")]
        [Description("The position of the metal area in the level.  Each component is rounded down to a multiple of 4.")]
        public override Point Position
        {
            get => new(_x4, _y4);
            set
            {
                ArgumentOutOfRangeException.ThrowIfLessThan(value.X, MinX);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.X, MaxX);
                ArgumentOutOfRangeException.ThrowIfLessThan(value.Y, MinY);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.Y, MaxY);
                ThrowIfUnused();

                // The unrounded position is kept so that dragging and Position round-trip exactly,
                // while Area and the level data use the value rounded down to a multiple of 4.
                _x4 = (ushort)value.X;
                _y4 = (ushort)value.Y;

                // Packs X/4 into the bits from 7 up and Y/4 into the low 7 bits. For example, (20,
                // 8) becomes (5 << 7) | 2 = 642.
                var xAndY = (value.X / 4 << 7) | (value.Y / 4);

                // The comparison uses the packed, rounded value, so a move within the same 4-pixel
                // cell updates only the unrounded position and raises nothing.
                if (xAndY == _metal.XAndY)
                {
                    return;
                }

                // Any edit to the area sets bit 0x80 of Unknown and keeps its other bits.
                var unknown = (byte)(_metal.Unknown | 0x80);
                _metal = new LevelMetal((ushort)xAndY, _metal.WidthMinus1AndHeightMinus1, unknown);
                Owner.UpdateLevelMetal(this);
            }
        }

        public override Point MinPosition => new(MinX, MinY);

        public override Point MaxPosition => new(MaxX, MaxY);

        [Category("Area")]
        [Description("The size of the metal area.  Each component is rounded down to a multiple of 4.")]
        public Size Size
        {
            get => new(_metal.Width * 4, _metal.Height * 4);
            set
            {
                ArgumentOutOfRangeException.ThrowIfLessThan(value.Width, MinWidth);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.Width, MaxWidth);
                ArgumentOutOfRangeException.ThrowIfLessThan(value.Height, MinHeight);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.Height, MaxHeight);
                ThrowIfUnused();

                // Packs width/4 - 1 into the high nibble and height/4 - 1 into the low nibble. For
                // example, 16 x 16 becomes (3 << 4) | 3 = 0x33.
                var widthMinus1AndHeightMinus1 = ((value.Width / 4 - 1) << 4) | (value.Height / 4 - 1);

                if (widthMinus1AndHeightMinus1 == _metal.WidthMinus1AndHeightMinus1)
                {
                    return;
                }

                var unknown = (byte)(_metal.Unknown | 0x80);
                _metal = new LevelMetal(_metal.XAndY, (byte)widthMinus1AndHeightMinus1, unknown);
                Owner.UpdateLevelMetal(this);
            }
        }

        /// <summary>
        /// The area uses the stored, rounded record, so it can differ from Position by up to 3
        /// pixels on each axis.
        /// </summary>
        public override Rectangle Area => new(_metal.X * 4, _metal.Y * 4, _metal.Width * 4, _metal.Height * 4);

        /// <summary>
        /// An unused value resets to the shared unused instance and clears the cached position.
        /// </summary>
        internal LevelMetal Metal
        {
            get => _metal;
            set
            {
                if (value.Unused)
                {
                    Unused = true;
                    _metal = LevelMetal.UnusedInstance;
                    _x4 = 0;
                    _y4 = 0;
                    return;
                }

                Unused = false;
                _metal = value;
                _x4 = (ushort)(_metal.X * 4);
                _y4 = (ushort)(_metal.Y * 4);
            }
        }

        public override string ToString() => $"Metal {Index:D2}";
    }

    public sealed class PieceItem : LevelItem
    {
        private LevelPiece _piece;
        private byte _width;
        private byte _height;

        internal PieceItem(LevelEditorControl owner, int index)
            : base(owner, index)
        {
            _piece = LevelPiece.UnusedInstance;
        }

        [Category("(None)")]
        [DisplayName("Z")]
        [Description("The order in which the pieces are drawn.")]
        public new int Index => base.Index;

        [Category("(None)")]
        [DisplayName("Type")]
        [Description("The piece type.")]
        public int Id
        {
            get => _piece.Id;
            set
            {
                ArgumentOutOfRangeException.ThrowIfNegative(value);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value, 63);
                ThrowIfUnused();

                // Only the low 6 bits hold the id; the Y bits above are preserved.
                var yPlus4AndId = (_piece.YPlus4AndId & 0xFFC0) | value;

                // For example, Y 10 with id 5 stores 1797; setting id 9 gives (1797 & 0xFFC0) | 9
                // = 1801.
                if (yPlus4AndId == _piece.YPlus4AndId)
                {
                    return;
                }

                _piece = new LevelPiece(_piece.BlitModeAndX, (ushort)yPlus4AndId);
                // The size is updated before UpdateLevelPiece, which may scroll the item into view
                // using its area.
                UpdateSize();
                Owner.UpdateLevelPiece(this);
            }
        }

        [Category("Area")]
        [Description("The position of the piece in the level.")]
        public override Point Position
        {
            get => new(_piece.X, _piece.Y);
            set
            {
                ArgumentOutOfRangeException.ThrowIfLessThan(value.X, LevelPiece.MinX);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.X, LevelPiece.MaxX);
                ArgumentOutOfRangeException.ThrowIfLessThan(value.Y, LevelPiece.MinY);
                ArgumentOutOfRangeException.ThrowIfGreaterThan(value.Y, LevelPiece.MaxY);
                ThrowIfUnused();

                // Keeps the three blit-mode bits (0xE000) and puts X in the low 13 bits.
                var blitModeAndX = _piece.BlitModeAndX & 0xE000;
                blitModeAndX |= value.X;

                // Keeps the low 7 bits, which hold the id, and stores Y + 4 from bit 7 up. For
                // example, Y = 10 and id 5 give (14 << 7) | 5 = 1797.
                var yPlus4AndId = _piece.YPlus4AndId & 0x7F;
                yPlus4AndId |= (value.Y + 4) << 7;

                if (blitModeAndX == _piece.BlitModeAndX && yPlus4AndId == _piece.YPlus4AndId)
                {
                    return;
                }

                _piece = new LevelPiece((ushort)blitModeAndX, (ushort)yPlus4AndId);
                Owner.UpdateLevelPiece(this);
            }
        }

        public override Point MinPosition => new(LevelPiece.MinX, LevelPiece.MinY);

        public override Point MaxPosition => new(LevelPiece.MaxX, LevelPiece.MaxY);

        [Category("Area")]
        [Description("The size of the piece image.")]
        public Size Size => new(_width, _height);

        [Category("Drawing")]
        [Description("Controls whether the piece is drawn upside-down.")]
        public bool Flip
        {
            // Flip is bit 0x4000 of the blit mode. The setter sets it with | 0x4000 and clears it
            // with & 0xBFFF, leaving X and the other mode bits as they are.
            get => ((int)_piece.BlitMode & 0x4000) != 0;
            set
            {
                ThrowIfUnused();

                var blitModeAndX = _piece.BlitModeAndX;

                if (value)
                {
                    blitModeAndX |= 0x4000;
                }
                else
                {
                    blitModeAndX &= 0xBFFF;
                }

                if (blitModeAndX == _piece.BlitModeAndX)
                {
                    return;
                }

                _piece = new LevelPiece(blitModeAndX, _piece.YPlus4AndId);
                Owner.UpdateLevelPiece(this);
            }
        }

        [Category("Drawing")]
        [Description("Controls how the piece is drawn.")]
        public PieceBlitMode Mode
        {
            get
            {
                var blitMode = (int)_piece.BlitMode;

                // When both bits are set, Behind is reported.
                if ((blitMode & (int)PieceBlitMode.Behind) != 0)
                {
                    return PieceBlitMode.Behind;
                }

                if ((blitMode & (int)PieceBlitMode.Erase) != 0)
                {
                    return PieceBlitMode.Erase;
                }

                return PieceBlitMode.None;
            }
            set
            {
                // Erase and Behind may be combined, and the getter then reports Behind.
                if ((value & ~(PieceBlitMode.Erase | PieceBlitMode.Behind)) != 0)
                {
                    throw new ArgumentException("Invalid value.", nameof(value));
                }

                ThrowIfUnused();

                // Mask 0x5FFF clears the Behind (0x8000) and Erase (0x2000) bits but keeps Flip
                // (0x4000) and X.
                var blitModeAndX = _piece.BlitModeAndX & 0x5FFF;
                blitModeAndX |= (ushort)value;

                if (blitModeAndX == _piece.BlitModeAndX)
                {
                    return;
                }

                _piece = new LevelPiece((ushort)blitModeAndX, _piece.YPlus4AndId);
                Owner.UpdateLevelPiece(this);
            }
        }

        /// <summary>
        /// Without ground graphics the size is 0 x 0, so the area is empty and HitTest cannot hit
        /// it.
        /// </summary>
        public override Rectangle Area => new(_piece.X, _piece.Y, _width, _height);

        /// <summary>
        /// Like GadgetItem.Gadget, this writes neither the builder array nor the change flags; the
        /// caller does both.
        /// </summary>
        internal LevelPiece Piece
        {
            get => _piece;
            set
            {
                if (value.Unused)
                {
                    Unused = true;
                    _piece = LevelPiece.UnusedInstance;
                }
                else
                {
                    Unused = false;
                    _piece = value;
                }

                UpdateSize();
            }
        }

        public override string ToString() => $"Piece {Index:D3}";

        internal void UpdateSize()
        {
            // The size comes from the piece image for the current id, or is 0 x 0 without ground
            // graphics.
            var ground = Owner._vgaGround;

            if (ground is not null)
            {
                var info = ground.PieceInfos[Id].Info;
                _width = info.Width;
                _height = info.Height;
                return;
            }

            _width = 0;
            _height = 0;
        }

        /// <summary>
        /// The values are the record's blit-mode bits, so the Mode setter can OR them straight into
        /// BlitModeAndX.
        /// </summary>
        public enum PieceBlitMode : ushort
        {
            None = 0,
            Erase = 0x2000,
            Behind = 0x8000,
        }
    }

    [Flags]
    public enum HitTestItems
    {
        None = 0,
        Pieces = 1,
        Metals = 2,
        Gadgets = 4,
    }

    [Flags]
    public enum LevelChanges
    {
        None = 0,
        Info = 1,
        Pieces = 2,
        Metals = 4,
        Gadgets = 8,
    }
}
