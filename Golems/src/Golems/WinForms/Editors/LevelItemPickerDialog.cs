/*
 * Builds a picker that lists every piece and then every gadget of a ground that has a non-empty
 * image, each with a bitmap drawn in the ground's view palette. The list box and _choices are
 * filled in the same order, so a list index is also an index into _choices. OK is enabled only
 * while a row is selected, and a double click on a row closes the dialog with OK. Gadget and Id
 * read the selected row. The dialog owns the bitmaps and frees them when it is disposed.
 */
using System.Collections.Immutable;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Golems.Data;

namespace Golems.WinForms.Editors;

/// <summary>
/// Shows the pieces and gadgets of a ground with their images, to pick one to add to the level.
/// After OK, Gadget tells the kind and Id the type.
/// </summary>
internal sealed class LevelItemPickerDialog : Form
{
    /// <summary>
    /// Row height in pixels; the image in each row is fitted to this height less a 2-pixel margin
    /// at top and bottom.
    /// </summary>
    private const int _itemHeight = 52;

    private readonly ListBox _listBox;
    private readonly Button _okButton;
    private readonly List<Choice> _choices = new();

    public LevelItemPickerDialog(VgaGround vgaGround)
    {
        ArgumentNullException.ThrowIfNull(vgaGround);

        // Palette used by CreateBitmap for every image; the ground's holiday flag picks which view
        // palette it is.
        var palette = Argb.ToArgb(vgaGround.GetVgaViewPalette(vgaGround.Holiday));

        // Slots without an image are left out; they cannot be seen or clicked in the level.
        for (var id = 0; id < vgaGround.PieceInfos.Length; id++)
        {
            var info = vgaGround.PieceInfos[id];

            if (info.Info.Width > 0 && info.Info.Height > 0)
            {
                _choices.Add(new Choice(false, id, CreateBitmap(info.Image, info.Info.Width, info.Info.Height, palette)));
            }
        }

        for (var id = 0; id < vgaGround.GadgetInfos.Length; id++)
        {
            var info = vgaGround.GadgetInfos[id];

            if (info.Info.Width > 0 && info.Info.Height > 0)
            {
                _choices.Add(new Choice(true, id, CreateBitmap(info.Image, info.Info.Width, info.Info.Height, palette)));
            }
        }

        _okButton = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(156, 376),
            Size = new Size(75, 25),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            Enabled = false,
        };

        _listBox = new ListBox
        {
            Location = new Point(8, 8),
            Size = new Size(304, 360),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = _itemHeight,
            IntegralHeight = false,
        };
        _listBox.DrawItem += HandleListBoxDrawItem;
        // Setting DialogResult on a modal form closes it, so a double click on a row acts like OK;
        // a double click on empty space leaves the dialog open.
        _listBox.DoubleClick += (sender, e) =>
        {
            if (_listBox.SelectedIndex >= 0)
            {
                DialogResult = DialogResult.OK;
            }
        };
        _listBox.SelectedIndexChanged += (sender, e) => _okButton.Enabled = _listBox.SelectedIndex >= 0;

        foreach (var choice in _choices)
        {
            _listBox.Items.Add(choice);
        }

        var cancelButton = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(237, 376),
            Size = new Size(75, 25),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };

        Text = "Add Piece/Gadget";
        AcceptButton = _okButton;
        CancelButton = cancelButton;
        ClientSize = new Size(320, 409);
        MinimumSize = new Size(250, 250);
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(_listBox);
        Controls.Add(_okButton);
        Controls.Add(cancelButton);
    }

    /// <summary>
    /// With no row selected, these give false and 0.
    /// </summary>
    public bool Gadget => SelectedChoice?.Gadget ?? false;

    public int Id => SelectedChoice?.Id ?? 0;

    private Choice? SelectedChoice => _listBox.SelectedItem as Choice;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            foreach (var choice in _choices)
            {
                choice.Bitmap.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Turns masked palette pixels into 32-bit ARGB. A pixel with a zero mask becomes 0, which is
    /// fully transparent. Otherwise only the low four bits of its value pick the palette entry, so
    /// the index stays within 0 to 15.
    /// </summary>
    private static Bitmap CreateBitmap(ImmutableArray<MaskedPixel> image, int width, int height, uint[] palette)
    {
        var pixels = new int[width * height];

        for (var i = 0; i < pixels.Length; i++)
        {
            var pixel = image[i];
            pixels[i] = pixel.Mask != 0 ? (int)palette[pixel.Value & 0x0F] : 0;
        }

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

        for (var y = 0; y < height; y++)
        {
            // Copies one row at a time so that each row starts at its Stride offset in the locked
            // bits.
            Marshal.Copy(pixels, y * width, data.Scan0 + y * data.Stride, width);
        }

        bitmap.UnlockBits(data);
        return bitmap;
    }

    private void HandleListBoxDrawItem(object? sender, DrawItemEventArgs e)
    {
        e.DrawBackground();

        if (e.Index >= 0)
        {
            var choice = _choices[e.Index];
            var bounds = e.Bounds;

            // The image keeps its aspect and is scaled by whole steps to fit the row.
            var bitmap = choice.Bitmap;
            // Uses the largest whole zoom that fits a 120 × 48 box, and never less than 1. For
            // example, a 16 × 16 image gives min(48 / 16, 120 / 16) = min(3, 7) = 3 and is drawn
            // at 48 × 48.
            var zoom = int.Max(1, int.Min((_itemHeight - 4) / bitmap.Height, 120 / bitmap.Width));
            // When zoom is 1, an image wider than 120 or taller than 48 is drawn into the capped
            // size.
            var width = int.Min(bitmap.Width * zoom, 120);
            var height = int.Min(bitmap.Height * zoom, _itemHeight - 4);

            e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            // Nearest-neighbour sampling with half-pixel offset keeps each zoomed source pixel a
            // sharp, whole block.
            e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            e.Graphics.DrawImage(bitmap, new Rectangle(bounds.X + 2, bounds.Y + 2, width, height));

            // The label starts at 128, just right of the widest image area (2 + 120 pixels).
            TextRenderer.DrawText(e.Graphics, choice.ToString(), e.Font, new Rectangle(bounds.X + 128, bounds.Y, bounds.Width - 128, bounds.Height), e.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        }

        e.DrawFocusRectangle();
    }

    private sealed class Choice(bool gadget, int id, Bitmap bitmap)
    {
        public bool Gadget { get; } = gadget;

        public int Id { get; } = id;

        public Bitmap Bitmap { get; } = bitmap;

        /// <summary>
        /// Ids are padded to two digits, so "Piece 05" sorts and lines up with "Piece 12".
        /// </summary>
        public override string ToString() => Gadget ? $"Gadget {Id:D2}" : $"Piece {Id:D2}";
    }
}
