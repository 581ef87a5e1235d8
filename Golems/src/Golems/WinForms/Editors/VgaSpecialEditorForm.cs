/*
 * Edits a special file made of four stacked images plus the custom colors of its VGA view, EGA
 * view and EGA preview palettes, shown through whichever palette the combo box selects. Every edit
 * replaces the immutable _vgaSpecial as a whole, then runs UpdatePalettes, UpdateColors and
 * UpdateImage in that order, because each step reads what the previous one built: the palettes,
 * then the 16 ARGB values in _colors, then the redrawn bitmap. AddUndo then pushes a snapshot of
 * the document and the panel's selections. The undo stack's count also serves as the
 * saved/modified marker. File commands and closing go through SaveIfUnsaved first, so unsaved work
 * can be saved before it is replaced.
 */
namespace Golems.WinForms.Editors;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Data;
using Drawing;
using IO;

internal partial class VgaSpecialEditorForm : Form
{
    /// <summary>
    /// Snapshot of one undo step: the document, both checkbox states, the palette combo and list
    /// selections, and the control to refocus on restore (null for steps recorded from menus or
    /// resets).
    /// </summary>
    private readonly struct Undo
    {
        public readonly VgaSpecial VgaSpecial;
        public readonly bool AutoGeneratePreviewPalettesCheckBoxChecked;
        public readonly bool HolidayCheckBoxChecked;
        public readonly object? PaletteComboBoxSelectedItem;
        public readonly int PaletteListBoxSelectedIndex;
        public readonly Control? Control;

        public Undo(
            VgaSpecial vgaSpecial,
            bool autoGeneratePreviewPalettesCheckBoxChecked,
            bool holidayCheckBoxChecked,
            object? paletteComboBoxSelectedItem,
            int paletteListBoxSelectedIndex,
            Control? control)
        {
            VgaSpecial = vgaSpecial;
            AutoGeneratePreviewPalettesCheckBoxChecked = autoGeneratePreviewPalettesCheckBoxChecked;
            HolidayCheckBoxChecked = holidayCheckBoxChecked;
            PaletteComboBoxSelectedItem = paletteComboBoxSelectedItem;
            PaletteListBoxSelectedIndex = paletteListBoxSelectedIndex;
            Control = control;
        }
    }

    /// <summary>
    /// The top of _undos is the latest recorded state and the bottom is the baseline pushed by
    /// ClearUndo, which is why CanUndo needs more than one entry. _redos holds popped entries until
    /// the next recorded edit clears it.
    /// </summary>
    private readonly Stack<Undo> _undos = [];
    private readonly Stack<Undo> _redos = [];
    /// <summary>
    /// Key of the latest step; a following AddUndo with an equal key replaces that step instead of
    /// adding one. The undo timer, ApplyUndo and MarkSaved clear it, which ends merging.
    /// </summary>
    private object?[]? _undoKey;
    /// <summary>
    /// Starts true so that handlers run by the constructor record nothing; ApplyUndo also sets it
    /// while it restores controls.
    /// </summary>
    private bool _suppressUndo = true;
    /// <summary>
    /// Holds _undos.Count at the last save, load or new; IsModified is true whenever the count
    /// differs. AddUndo resets it to 0 once the saved entry has been undone past, a value no
    /// non-empty stack can match.
    /// </summary>
    private int _savedMarker = -1;

    private VgaSpecial _vgaSpecial;
    /// <summary>
    /// ARGB values of the 16 entries of the selected palette. UpdateColors fills it, and the list
    /// box, image drawing and GIF export read it. Entry 0 has its top byte cleared after the list
    /// box is filled.
    /// </summary>
    private readonly uint[] _colors = new uint[16];
    /// <summary>
    /// Null until a file is loaded or saved; while null, Save prompts for a path and the title
    /// shows the placeholder name.
    /// </summary>
    private string? _directoryPath;
    private byte _specialId;
    /// <summary>
    /// The four palettes UpdatePalettes builds from _vgaSpecial, the holiday setting and the shared
    /// color tables below.
    /// </summary>
    private VgaColor[] _vgaViewPalette;
    private VgaColor[] _vgaPreviewPalette;
    private EgaColor[] _egaViewPalette;
    private EgaColor[] _egaPreviewPalette;
    /// <summary>
    /// Set while HandlePaletteListBoxSelectedIndexChanged loads the spinners, so their ValueChanged
    /// handlers do not write the loaded values back as an edit.
    /// </summary>
    private bool _ignoreColorValueChanged;

    /// <summary>
    /// True while the palette drop-down is open, so SelectionChangeCommitted is ignored; the close
    /// handler applies the final choice once.
    /// </summary>
    private bool _ignoreSelectionChangeCommitted;

    public VgaSpecialEditorForm()
    {
        this.InitializeComponent();
        // UpdatePalettes must run before anything reads the palette fields; its MemberNotNull
        // attributes also cover them for the constructor.
        _vgaSpecial = CreateNewVgaSpecial();
        this.UpdatePalettes();
        // Fills the combo box items, since none exist yet and the auto-generate box starts
        // checked. No item is selected at this point, so UpdateColors returns early here.
        this.HandleAutoGeneratePreviewPaletteCheckBoxCheckedChanged(this, EventArgs.Empty);

        // The list box gets its 16 items before any palette is selected, because UpdateColors only
        // replaces existing items by index.
        for (int i = 0; i < _colors.Length; ++i)
        {
            _paletteListBox.Items.Add(_colors[i]);
        }

        // Index 8 is the first custom color entry; list entries 8 to 15 map to custom slots 0 to
        // 7.
        _paletteListBox.SelectedIndex = 8;
        // Setting SelectedIndex in code does not raise SelectionChangeCommitted, so the handler is
        // called directly to show the right spinners and fill _colors.
        _paletteComboBox.SelectedIndex = 0;
        this.HandlePaletteComboBoxSelectionChangeCommitted(this, EventArgs.Empty);

        // Recording starts only now. ClearUndo pushes the initial state as the baseline, and
        // MarkSaved sets the marker to that count of one, so a fresh form is unmodified.
        _suppressUndo = false;
        this.ClearUndo();
        this.MarkSaved();
    }

    /// <summary>
    /// The combo box holds these same string instances, and SelectedItem is compared to them with
    /// == on object, which tests reference identity.
    /// </summary>
    private const string _vgaViewPaletteItem = "VGA";
    private const string _vgaPreviewPaletteItem = "VGA Preview";
    private const string _egaViewPaletteItem = "EGA";
    private const string _egaPreviewPaletteItem = "EGA Preview";
    private const string _unknownFileName = "VGASPEC?.DAT";

    private bool IsModified
    {
        get
        {
            return _savedMarker != _undos.Count;
        }
    }

    private bool CanUndo
    {
        get
        {
            return _undos.Count > 1;
        }
    }

    private bool CanRedo
    {
        get
        {
            return _redos.Count > 0;
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A false result means the user cancelled the prompt or the save failed, so the close is
        // cancelled.
        if (!this.SaveIfUnsaved())
        {
            e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    /// <summary>
    /// Builds an empty document with eight custom colors per palette set. Only slot 0 of the VGA
    /// and EGA view sets is given the VgaSpecial color-8 value, and all four images are blank.
    /// </summary>
    private static VgaSpecial CreateNewVgaSpecial()
    {
        // Each builder is created with its exact final count as capacity, which MoveToImmutable
        // requires.
        ImmutableArray<VgaColor>.Builder vgaViewCustomColorsBuilder = ImmutableArray.CreateBuilder<VgaColor>(8);
        vgaViewCustomColorsBuilder.Add(VgaSpecial.VgaColor8);
        for (int i = 1; i < 8; ++i)
        {
            vgaViewCustomColorsBuilder.Add(default);
        }

        // Wraps a new zeroed array without copying, so all eight EGA preview custom colors start
        // at default.
        ImmutableArray<EgaColor> egaPreviewCustomColors = ImmutableCollectionsMarshal.AsImmutableArray(new EgaColor[8]);
        ImmutableArray<EgaColor>.Builder egaViewCustomColorsBuilder = ImmutableArray.CreateBuilder<EgaColor>(8);
        egaViewCustomColorsBuilder.Add(VgaSpecial.EgaColor8);
        for (int i = 1; i < 8; ++i)
        {
            egaViewCustomColorsBuilder.Add(default);
        }

        ImmutableArray<byte>.Builder imageBuilder = ImmutableArray.CreateBuilder<byte>(VgaSpecial.ImageWidth * VgaSpecial.ImageHeight);
        for (int i = 0; i < VgaSpecial.ImageWidth * VgaSpecial.ImageHeight; ++i)
        {
            imageBuilder.Add(0);
        }
        ImmutableArray<byte> imageData = imageBuilder.MoveToImmutable();

        // All four images share one zero-filled array; the ImmutableArray contents cannot change,
        // so nothing can modify them through another entry.
        ImmutableArray<ImmutableArray<byte>>.Builder imagesBuilder = ImmutableArray.CreateBuilder<ImmutableArray<byte>>(4);
        for (int i = 0; i < 4; ++i)
        {
            imagesBuilder.Add(imageData);
        }

        return new(
            vgaViewCustomColorsBuilder.MoveToImmutable(),
            egaPreviewCustomColors,
            egaViewCustomColorsBuilder.MoveToImmutable(),
            imagesBuilder.MoveToImmutable());
    }

    private void HandleNewMenuItemClicked(object? sender, EventArgs e)
    {
        if (!this.SaveIfUnsaved())
        {
            return;
        }

        // Auto-generation is turned on, so UpdatePalettes derives the new document's EGA preview
        // colors from its EGA view colors. Any undo step that its CheckedChanged handler records
        // is discarded by ClearUndo below.
        _autoGeneratePreviewPalettesCheckBox.Checked = true;
        _vgaSpecial = CreateNewVgaSpecial();
        _directoryPath = null;
        _specialId = 0;
        this.UpdatePalettes();
        this.UpdateColors();
        this.UpdateImage();
        this.ClearUndo();
        this.MarkSaved();
    }

    private void HandleLoadMenuItemClicked(object? sender, EventArgs e)
    {
        if (!this.SaveIfUnsaved())
        {
            return;
        }

        string vgaSpecialFilePath;
        using (OpenFileDialog dialog = new())
        {
            dialog.Title = "Load Special";
            dialog.Filter = "Special files|VGASPEC?.DAT";
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            vgaSpecialFilePath = dialog.FileName;
        }

        string vgaSpecialFileName = Path.GetFileName(vgaSpecialFilePath);
        // The special id comes from the file name, and Save later rebuilds the name from that id,
        // so a name that does not parse is refused before any reading.
        if (!FileNames.TryParseVgaSpecialFileName(vgaSpecialFileName, out byte specialId))
        {
            _ = MessageBox.Show(this, "Invalid file name.", "Failed to Load Special", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        string? directoryPath = Path.GetDirectoryName(vgaSpecialFilePath);

        VgaSpecial vgaSpecial;
        try
        {
            vgaSpecial = this.BusyWork(() =>
            {
                using FileStream stream = new(vgaSpecialFilePath, FileMode.Open, FileAccess.Read);
                return VgaSpecial.ReadFrom(stream);
            });
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "Failed to Load " + vgaSpecialFileName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Auto-generation is turned off before the loaded document is installed, so UpdatePalettes
        // keeps the EGA preview colors read from the file instead of regenerating them. ClearUndo
        // discards the step the checkbox handler may record.
        _autoGeneratePreviewPalettesCheckBox.Checked = false;
        _vgaSpecial = vgaSpecial;
        _directoryPath = directoryPath;
        _specialId = specialId;
        this.UpdatePalettes();
        this.UpdateColors();
        this.UpdateImage();
        this.ClearUndo();
        this.MarkSaved();
    }

    private void HandleSaveMenuItemClicked(object? sender, EventArgs e)
    {
        this.Save(false);
    }

    private void HandleSaveAsMenuItemClicked(object? sender, EventArgs e)
    {
        this.Save(true);
    }

    private void HandleCloseMenuItemClicked(object? sender, EventArgs e)
    {
        this.Close();
    }

    private void HandleUndoMenuItemClicked(object? sender, EventArgs e)
    {
        // This is reachable only while UpdateUndoRedo has enabled the item, meaning at least two
        // entries, so Peek after Pop finds the earlier state. The data restored is the new top,
        // but the selections and focus come from the step being undone, which returns the user to
        // where that edit happened.
        Undo redo = _undos.Pop();
        _redos.Push(redo);
        this.ApplyUndo(_undos.Peek(), redo);
        this.UpdateUndoRedo();
        this.UpdateText();
    }

    private void HandleRedoMenuItemClicked(object? sender, EventArgs e)
    {
        Undo undo = _redos.Pop();
        _undos.Push(undo);
        // Redo restores both the data and the selections from the same entry.
        this.ApplyUndo(undo, undo);
        this.UpdateUndoRedo();
        this.UpdateText();
    }

    private void HandleZoomInMenuItemClicked(object? sender, EventArgs e)
    {
        _imageView.Zoom += 1;
    }

    private void HandleZoomOutMenuItemClicked(object? sender, EventArgs e)
    {
        // Zoom never drops below 1.
        _imageView.Zoom = int.Max(1, _imageView.Zoom - 1);
    }

    private void HandleImportSpecialMenuItemClicked(object? sender, EventArgs e)
    {
        string imageFilePath;
        using (OpenFileDialog dialog = new())
        {
            dialog.Title = "Import Special Image";
            dialog.FileName = "Special.gif";
            dialog.Filter = "GIF files|*.gif";
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            imageFilePath = dialog.FileName;
        }

        ImmutableArray<ImmutableArray<byte>> images;
        try
        {
            using FileStream stream = new(imageFilePath, FileMode.Open, FileAccess.Read);
            using Bitmap bitmap = ImageImport.ReadBitmap(stream);
            // The bitmap is read against _colors, so the result depends on which palette is
            // selected at import time.
            images = ImageImport.ReadVgaSpecialImages(bitmap, _colors);
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "Failed to Import Special Image", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Only the images are replaced; all custom colors carry over.
        _vgaSpecial = new(
            _vgaSpecial.VgaViewCustomColors,
            _vgaSpecial.EgaPreviewCustomColors,
            _vgaSpecial.EgaViewCustomColors,
            images);
        this.UpdateImage();
        // A null key never merges, so an import always starts its own undo step.
        this.AddUndo(null, null);
    }

    private void HandleExportSpecialMenuItemClicked(object? sender, EventArgs e)
    {
        string imageFilePath;
        using (SaveFileDialog dialog = new())
        {
            dialog.Title = "Export Special Image";
            dialog.FileName = "Special.gif";
            dialog.Filter = "GIF files|*.gif";
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            imageFilePath = dialog.FileName;
        }

        // The four images are stacked vertically into one buffer of width × 4·height. Image i
        // starts at i·width·height, so image 2 starts at 2·width·height.
        byte[] bitmapPixels = new byte[VgaSpecial.ImageWidth * VgaSpecial.ImageHeight * 4];
        for (int i = 0; i < 4; ++i)
        {
            _vgaSpecial.Images[i].CopyTo(bitmapPixels.AsSpan(VgaSpecial.ImageWidth * VgaSpecial.ImageHeight * i));
        }

        try
        {
            using FileStream stream = new(imageFilePath, FileMode.Create, FileAccess.Write);
            // Index 0 is passed as the key color; _colors[0] already has its top byte cleared.
            GifExport.WriteKeyed(stream, bitmapPixels, VgaSpecial.ImageWidth, VgaSpecial.ImageHeight * 4, _colors, 0);
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "Failed to Export Special Image", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void HandleImportPaletteMenuItemClicked(object? sender, EventArgs e)
    {
        string imageFilePath;
        using (OpenFileDialog dialog = new())
        {
            dialog.Title = "Import " + _paletteComboBox.Text + " Palette";
            dialog.FileName = _paletteComboBox.Text + ".gif";
            dialog.Filter = "GIF files|*.gif";
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            imageFilePath = dialog.FileName;
        }

        try
        {
            uint[] colors;
            using (FileStream stream = new(imageFilePath, FileMode.Open, FileAccess.Read))
            using (Bitmap bitmap = ImageImport.ReadBitmap(stream))
            {
                colors = ImageImport.ReadPalette(bitmap);
            }

            // Only entries 8 to 15 of the imported palette are used, so a GIF palette with fewer
            // than 16 colors makes AsSpan throw, and the catch below reports it.
            ImmutableArray<EgaColor> egaViewCustomColors = _vgaSpecial.EgaViewCustomColors;
            ImmutableArray<EgaColor> egaPreviewCustomColors = _vgaSpecial.EgaPreviewCustomColors;
            ImmutableArray<VgaColor> vgaViewCustomColors = _vgaSpecial.VgaViewCustomColors;
            object? selectedItem = _paletteComboBox.SelectedItem;
            // Both VGA items write the VGA view custom colors, which also feed the VGA preview
            // palette.
            if (selectedItem == _vgaViewPaletteItem || selectedItem == _vgaPreviewPaletteItem)
            {
                vgaViewCustomColors = Argb.ToVgaColor(colors.AsSpan(8, 8)).ToImmutableArray();
            }
            else if (selectedItem == _egaViewPaletteItem)
            {
                // The EGA view goes through the CGA-compatible conversion, which matches how
                // UpdateColors displays it.
                egaViewCustomColors = Argb.ToEgaColorFromCgaCompatible(colors.AsSpan(8, 8)).ToImmutableArray();
            }
            else if (selectedItem == _egaPreviewPaletteItem)
            {
                egaPreviewCustomColors = Argb.ToEgaColor(colors.AsSpan(8, 8)).ToImmutableArray();
            }
            else
            {
                throw new UnreachableException();
            }

            // If auto-generation is on, UpdatePalettes then overwrites the imported EGA preview
            // colors with ones derived from the EGA view.
            _vgaSpecial = new(vgaViewCustomColors, egaPreviewCustomColors, egaViewCustomColors, _vgaSpecial.Images);
            this.UpdatePalettes();
            this.UpdateColors();
            this.UpdateImage();
            this.AddUndo(null, null);
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "Failed to Import Palette", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void HandleExportPaletteMenuItemClicked(object? sender, EventArgs e)
    {
        string imageFilePath;
        using (SaveFileDialog dialog = new())
        {
            dialog.Title = "Export " + _paletteComboBox.Text + " Palette";
            dialog.FileName = _paletteComboBox.Text + ".gif";
            dialog.Filter = "GIF files|*.gif";
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            imageFilePath = dialog.FileName;
        }

        try
        {
            // Builds a 16×1 image whose pixel i is palette index i with mask 0xFF, so the file
            // carries the whole current _colors palette.
            Span<MaskedPixel> pixels = stackalloc MaskedPixel[16];
            for (int i = 0; i < pixels.Length; ++i)
            {
                pixels[i] = new((byte)i, 0xFF);
            }

            ImmutableArray<MaskedPixel> bitmapPixels = ImmutableArray.Create(pixels);
            using FileStream stream = new(imageFilePath, FileMode.Create, FileAccess.Write);
            GifExport.Write(stream, bitmapPixels, 16, 1, _colors);
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "Failed to Export Palette", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void HandleImageViewZoomChanged(object? sender, EventArgs e)
    {
        _zoomStatusButton.Text = $"{_imageView.Zoom}x";
    }


    private void HandleHolidayCheckedChanged(object? sender, EventArgs e)
    {
        this.UpdatePalettes();
        this.UpdateColors();
        this.UpdateImage();
        // Holiday changes the document only while auto-generation is on, because UpdatePalettes
        // then regenerates the EGA preview colors from the holiday view palette; otherwise it only
        // changes the display and no step is recorded. The key holds just the checkbox, so
        // repeated toggles within the timer window merge.
        if (_autoGeneratePreviewPalettesCheckBox.Checked)
        {
            this.AddUndo((Control)sender!, [_holidayCheckBox]);
        }
    }


    private void HandlePaletteComboBoxDropDownOpened(object? sender, EventArgs e)
    {
        _ignoreSelectionChangeCommitted = true;
    }

    private void HandlePaletteComboBoxDropDownClosed(object? sender, EventArgs e)
    {
        _ignoreSelectionChangeCommitted = false;
        this.HandlePaletteComboBoxSelectionChangeCommitted(sender, e);
    }

    private void HandlePaletteComboBoxSelectionChangeCommitted(object? sender, EventArgs e)
    {
        if (_ignoreSelectionChangeCommitted)
        {
            return;
        }

        object? selectedItem = _paletteComboBox.SelectedItem;
        // VGA items show the R, G and B spinners (0 to 63 each); EGA items show only the single
        // EGA spinner.
        bool showVga = selectedItem == _vgaViewPaletteItem || selectedItem == _vgaPreviewPaletteItem;

        _vgaRLabel.Visible = showVga;
        _vgaRUpDown.Visible = showVga;
        _vgaGLabel.Visible = showVga;
        _vgaGUpDown.Visible = showVga;
        _vgaBLabel.Visible = showVga;
        _vgaBUpDown.Visible = showVga;
        _egaLabel.Visible = !showVga;
        _egaUpDown.Visible = !showVga;

        this.UpdateColors();
        this.UpdateImage();
    }

    private void HandlePaletteListBoxSelectedIndexChanged(object? sender, EventArgs e)
    {
        _ignoreColorValueChanged = true;
        try
        {
            object? paletteComboBoxSelectedItem = _paletteComboBox.SelectedItem;
            int selectedIndex = _paletteListBox.SelectedIndex;
            // Returns when nothing is selected, as during construction before the combo box has
            // its first item.
            if (paletteComboBoxSelectedItem == null || selectedIndex == -1)
            {
                return;
            }

            // The color kind not shown keeps its default, so its hidden spinners are set to zero.
            VgaColor vgaColor = default;
            EgaColor egaColor = default;
            bool isCustomColor;
            if (paletteComboBoxSelectedItem == _vgaViewPaletteItem)
            {
                vgaColor = _vgaViewPalette[selectedIndex];
                // In view palettes entry 8 is locked and entries 9 to 15 are editable; in preview
                // palettes entries 8 to 15 are editable. Entries below 8 are never editable.
                isCustomColor = selectedIndex > 8;
            }
            else if (paletteComboBoxSelectedItem == _vgaPreviewPaletteItem)
            {
                vgaColor = _vgaPreviewPalette[selectedIndex];
                isCustomColor = selectedIndex >= 8;
            }
            else if (paletteComboBoxSelectedItem == _egaViewPaletteItem)
            {
                egaColor = _egaViewPalette[selectedIndex];
                isCustomColor = selectedIndex > 8;
            }
            else if (paletteComboBoxSelectedItem == _egaPreviewPaletteItem)
            {
                egaColor = _egaPreviewPalette[selectedIndex];
                isCustomColor = selectedIndex >= 8;
            }
            else
            {
                throw new UnreachableException();
            }

            // These assignments raise ValueChanged, which the flag set above makes the spinner
            // handlers ignore.
            _vgaRUpDown.Value = vgaColor.R6;
            _vgaGUpDown.Value = vgaColor.G6;
            _vgaBUpDown.Value = vgaColor.B6;

            _egaUpDown.Value = egaColor.Rgb;

            _vgaRUpDown.Enabled = isCustomColor;
            _vgaGUpDown.Enabled = isCustomColor;
            _vgaBUpDown.Enabled = isCustomColor;
            _egaUpDown.Enabled = isCustomColor;
        }
        finally
        {
            _ignoreColorValueChanged = false;
        }
    }

    private void HandleVgaUpDownValueChanged(object? sender, EventArgs e)
    {
        if (_ignoreColorValueChanged)
        {
            return;
        }

        ImmutableArray<VgaColor> vgaViewCustomColors = _vgaSpecial.VgaViewCustomColors;
        // All three spinners are read, so a change to any one of them rebuilds the whole color.
        VgaColor vgaColor = new((byte)_vgaRUpDown.Value, (byte)_vgaGUpDown.Value, (byte)_vgaBUpDown.Value);
        object? paletteComboBoxSelectedItem = _paletteComboBox.SelectedItem;
        int selectedIndex = _paletteListBox.SelectedIndex;
        if (paletteComboBoxSelectedItem == _vgaViewPaletteItem || paletteComboBoxSelectedItem == _vgaPreviewPaletteItem)
        {
            // VGA preview shares the VGA view custom colors, so both items edit the same slot.
            // List index 8 to 15 maps to slot 0 to 7; for example, entry 12 writes slot 4.
            vgaViewCustomColors = vgaViewCustomColors.SetItem(selectedIndex - 8, vgaColor);
        }
        else
        {
            // Not reached in use, since these spinners are visible only for VGA items.
            throw new UnreachableException();
        }

        _vgaSpecial = new(vgaViewCustomColors, _vgaSpecial.EgaPreviewCustomColors, _vgaSpecial.EgaViewCustomColors, _vgaSpecial.Images);
        this.UpdatePalettes();
        this.UpdateColors();
        this.UpdateImage();
        // The key leaves out the sender, so R, G and B changes to one entry within the timer
        // window merge into one step. A different palette or entry starts a new step.
        this.AddUndo((Control)sender!, [_paletteComboBox, _paletteComboBox.SelectedIndex, _paletteListBox, _paletteListBox.SelectedIndex]);
    }

    private void HandleEgaUpDownValueChanged(object? sender, EventArgs e)
    {
        if (_ignoreColorValueChanged)
        {
            return;
        }

        ImmutableArray<EgaColor> egaViewCustomColors = _vgaSpecial.EgaViewCustomColors;
        ImmutableArray<EgaColor> egaPreviewCustomColors = _vgaSpecial.EgaPreviewCustomColors;
        EgaColor egaColor = new((byte)_egaUpDown.Value);
        object? paletteComboBoxSelectedItem = _paletteComboBox.SelectedItem;
        int selectedIndex = _paletteListBox.SelectedIndex;
        if (paletteComboBoxSelectedItem == _egaViewPaletteItem)
        {
            // Uses the same slot mapping as the VGA handler, but EGA view and EGA preview have
            // separate custom color arrays.
            egaViewCustomColors = egaViewCustomColors.SetItem(selectedIndex - 8, egaColor);
        }
        else if (paletteComboBoxSelectedItem == _egaPreviewPaletteItem)
        {
            egaPreviewCustomColors = egaPreviewCustomColors.SetItem(selectedIndex - 8, egaColor);
        }
        else
        {
            throw new UnreachableException();
        }

        _vgaSpecial = new(_vgaSpecial.VgaViewCustomColors, egaPreviewCustomColors, egaViewCustomColors, _vgaSpecial.Images);
        this.UpdatePalettes();
        this.UpdateColors();
        this.UpdateImage();
        this.AddUndo((Control)sender!, [_paletteComboBox, _paletteComboBox.SelectedIndex, _paletteListBox, _paletteListBox.SelectedIndex]);
    }

    private void HandleAutoGeneratePreviewPaletteCheckBoxCheckedChanged(object? sender, EventArgs e)
    {
        // The selection is kept here because Items.Clear drops it.
        object? paletteComboBoxSelectedItem = _paletteComboBox.SelectedItem;

        _paletteComboBox.Items.Clear();
        if (_autoGeneratePreviewPalettesCheckBox.Checked)
        {
            _paletteComboBox.Items.AddRange([
                _vgaViewPaletteItem,
                _egaViewPaletteItem,
            ]);
            // Preview items are hidden while auto-generation is on, so a preview selection falls
            // back to its view counterpart.
            if (paletteComboBoxSelectedItem == _vgaPreviewPaletteItem)
            {
                paletteComboBoxSelectedItem = _vgaViewPaletteItem;
            }
            else if (paletteComboBoxSelectedItem == _egaPreviewPaletteItem)
            {
                paletteComboBoxSelectedItem = _egaViewPaletteItem;
            }

            // Regenerating here writes derived EGA preview colors into the document. When the box
            // is unchecked, the document is left as it is and its preview colors become editable.
            this.UpdatePalettes();
            this.UpdateColors();
            this.UpdateImage();
        }
        else
        {
            _paletteComboBox.Items.AddRange([
                _vgaViewPaletteItem,
                _vgaPreviewPaletteItem,
                _egaViewPaletteItem,
                _egaPreviewPaletteItem,
            ]);
        }

        _paletteComboBox.SelectedItem = paletteComboBoxSelectedItem;
        // A selection made in code raises no SelectionChangeCommitted, so the handler runs
        // directly to refresh the spinners, colors and image.
        this.HandlePaletteComboBoxSelectionChangeCommitted(sender, e);
        this.AddUndo((Control)sender!, [_autoGeneratePreviewPalettesCheckBox]);
    }

    private void HandleUndoTimerTicked(object? sender, EventArgs e)
    {
        // The timer fires 2000 ms (the interval set in InitializeComponent) after the latest
        // recorded edit. Clearing the key ends merging, so the next edit starts a new step.
        _undoKey = null;
        _undoTimer.Stop();
    }

    private void AddUndo(Control? control, object?[]? undoKey)
    {
        if (_suppressUndo)
        {
            return;
        }

        // Merging: when the new key equals the previous one, the previous step is dropped and the
        // snapshot below replaces it. A null key on either side never merges.
        if (_undoKey != null && undoKey != null && UndoKeysEqual(_undoKey, undoKey))
        {
            _ = _undos.Pop();
        }
        else
        {
            _undoKey = undoKey;
        }

        // Restarting the timer keeps the merge window open for 2 seconds after each recorded edit.
        _undoTimer.Stop();
        _undoTimer.Start();

        // A stack shorter than the marker means the saved state was undone past or merged away.
        // Redo cannot bring it back, since _redos is cleared below, and 0 keeps IsModified true
        // because the stack holds at least one entry after the push. For example, saved at 3, two
        // undos leave 1, and a new edit sets the marker to 0 and pushes to 2; without the reset, a
        // later edit reaching 3 would look unmodified.
        if (_savedMarker > _undos.Count)
        {
            _savedMarker = 0;
        }

        _undos.Push(new(_vgaSpecial,
            _autoGeneratePreviewPalettesCheckBox.Checked,
            _holidayCheckBox.Checked,
            _paletteComboBox.SelectedItem,
            _paletteListBox.SelectedIndex,
            control));
        // A newly recorded edit ends every redo.
        _redos.Clear();
        this.UpdateUndoRedo();
        this.UpdateText();

        // Compares the elements in order with Equals: controls compare by reference and the boxed
        // indices by value.
        static bool UndoKeysEqual(object?[] undoKey1, object?[] undoKey2)
        {
            if (undoKey1.Length != undoKey2.Length)
            {
                return false;
            }

            for (int i = 0; i < undoKey1.Length; ++i)
            {
                if (!undoKey1[i]!.Equals(undoKey2[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    private void ClearUndo()
    {
        // Leaves exactly one entry, the current state, as the new baseline.
        _undos.Clear();
        this.AddUndo(null, null);
    }

    private void ApplyUndo(Undo data, Undo controls)
    {
        // Setting the checkboxes and selections raises their handlers, which call AddUndo;
        // suppression keeps the restore from recording steps of its own.
        _suppressUndo = true;

        // The checkbox handlers run UpdatePalettes on the old document, so the document is
        // assigned after them and the palettes, colors and image are rebuilt again below.
        _autoGeneratePreviewPalettesCheckBox.Checked = data.AutoGeneratePreviewPalettesCheckBoxChecked;
        _holidayCheckBox.Checked = data.HolidayCheckBoxChecked;
        _vgaSpecial = data.VgaSpecial;
        _paletteComboBox.SelectedItem = controls.PaletteComboBoxSelectedItem;
        _paletteListBox.SelectedIndex = controls.PaletteListBoxSelectedIndex;
        controls.Control?.Focus();
        this.HandlePaletteComboBoxSelectionChangeCommitted(this, EventArgs.Empty);
        this.UpdatePalettes();
        this.UpdateColors();
        this.UpdateImage();

        _suppressUndo = false;
        // Clearing the key stops the next edit from merging into the restored step and popping it.
        _undoKey = null;
    }

    private void UpdateUndoRedo()
    {
        _undoMenuItem.Enabled = _undos.Count > 1;
        _redoMenuItem.Enabled = _redos.Count > 0;
    }

    private void MarkSaved()
    {
        // Clearing the key keeps the next edit from replacing the saved snapshot.
        _undoKey = null;
        _savedMarker = _undos.Count;
        this.UpdateText();
    }

    private void UpdateText()
    {
        string fileName = _directoryPath != null ? FileNames.GetVgaSpecialFileName(_specialId) : _unknownFileName;
        string prefix = this.IsModified ? "*" : "";
        this.Text = prefix + fileName + " - Golems Editor";
    }

    /// <summary>
    /// Builds the view palettes from the document for the current holiday setting. With
    /// auto-generation on, it replaces the EGA preview custom colors with entries 8 to 15 of the
    /// EGA view palette converted to CGA-compatible colors, so every call keeps the preview in step
    /// with the view. The preview palettes then combine the document's custom colors with one of
    /// the fixed shared tables below.
    /// </summary>
    [MemberNotNull(nameof(_vgaViewPalette))]
    [MemberNotNull(nameof(_vgaPreviewPalette))]
    [MemberNotNull(nameof(_egaViewPalette))]
    [MemberNotNull(nameof(_egaPreviewPalette))]
    private void UpdatePalettes()
    {
        bool holiday = _holidayCheckBox.Checked;

        _vgaViewPalette = _vgaSpecial.GetVgaViewPalette(holiday);
        _egaViewPalette = _vgaSpecial.GetEgaViewPalette(holiday);

        if (_autoGeneratePreviewPalettesCheckBox.Checked)
        {
            // Copies into a new array so the conversion leaves _egaViewPalette unchanged.
            Span<EgaColor> cgaCompatibleColors = new ReadOnlySpan<EgaColor>(_egaViewPalette).ToArray();
            for (int i = 0; i < cgaCompatibleColors.Length; ++i)
            {
                cgaCompatibleColors[i] = cgaCompatibleColors[i].ToCgaCompatible();
            }

            ImmutableArray<EgaColor> customColors = ImmutableArray.Create(cgaCompatibleColors.Slice(8, 8));
            _vgaSpecial = new(_vgaSpecial.VgaViewCustomColors, customColors, _vgaSpecial.EgaViewCustomColors, _vgaSpecial.Images);
        }

        ReadOnlySpan<VgaColor> sharedColors = holiday
            ? _defaultVgaHolidayPreviewSharedColors
            : _defaultVgaStandardPreviewSharedColors;
        _vgaPreviewPalette = _vgaSpecial.GetVgaPreviewPalette(sharedColors);

        _egaPreviewPalette = _vgaSpecial.GetEgaPreviewPalette(_defaultEgaPreviewSharedColors);
    }

    /// <summary>
    /// Eight shared entries passed to GetVgaPreviewPalette, with components in the same 0 to 63
    /// range as the spinners. The holiday table swaps entries 1 and 5 of this one and has a
    /// different entry 7.
    /// </summary>
    private static readonly VgaColor[] _defaultVgaStandardPreviewSharedColors =
    [
        new(0, 0, 0),
        new(16, 16, 56),
        new(0, 44, 0),
        new(60, 52, 52),
        new(60, 60, 0),
        new(60, 8, 8),
        new(32, 32, 32),
        new(56, 32, 8),
    ];

    private static readonly VgaColor[] _defaultVgaHolidayPreviewSharedColors =
    [
        new(0, 0, 0),
        new(60, 8, 8),
        new(0, 44, 0),
        new(60, 52, 52),
        new(60, 60, 0),
        new(16, 16, 56),
        new(32, 32, 32),
        new(52, 52, 36),
    ];

    /// <summary>
    /// Shared EGA preview entries, used whatever the holiday setting.
    /// </summary>
    private static readonly EgaColor[] _defaultEgaPreviewSharedColors =
    [
        new(0),
        new(63),
        new(2),
        new(57),
        new(60),
        new(62),
        new(7),
        new(7),
    ];

    private void UpdateColors()
    {
        object? selectedItem = _paletteComboBox.SelectedItem;
        // Returns when no item is selected, as while the combo box is being refilled.
        if (selectedItem == null)
        {
            return;
        }

        if (selectedItem == _vgaViewPaletteItem || selectedItem == _vgaPreviewPaletteItem)
        {
            VgaColor[] palette = selectedItem == _vgaViewPaletteItem ? _vgaViewPalette : _vgaPreviewPalette;
            for (int i = 0; i < palette.Length; ++i)
            {
                _colors[i] = Argb.ToArgb(palette[i]);
            }
        }
        else if (selectedItem == _egaViewPaletteItem)
        {
            for (int i = 0; i < _egaViewPalette.Length; ++i)
            {
                // EGA view colors are displayed in their CGA-compatible form.
                _colors[i] = Argb.ToArgb(_egaViewPalette[i].ToCgaCompatible());
            }
        }
        else if (selectedItem == _egaPreviewPaletteItem)
        {
            for (int i = 0; i < _egaPreviewPalette.Length; ++i)
            {
                _colors[i] = Argb.ToArgb(_egaPreviewPalette[i]);
            }
        }
        else
        {
            throw new UnreachableException();
        }

        // Items are replaced in place, so the list must already hold 16 entries. BeginUpdate stops
        // the list box from redrawing after each item.
        _paletteListBox.BeginUpdate();
        for (int i = 0; i < _colors.Length; ++i)
        {
            _paletteListBox.Items[i] = _colors[i];
        }
        _paletteListBox.EndUpdate();

        // Clears the top byte of entry 0 only after the list box has received the full value;
        // image drawing and GIF export then read the cleared value.
        _colors[0] &= 0x00FFFFFF;
        // Reloads the spinners from the new palette for the current list selection.
        this.HandlePaletteListBoxSelectedIndexChanged(this, EventArgs.Empty);
    }

    private void UpdateImage()
    {
        const int width = VgaSpecial.ImageWidth;
        const int height = VgaSpecial.ImageHeight * 4;

        ManagedBitmap? bitmap = _imageView.Bitmap;
        // The existing bitmap is reused and cleared when it is already width × 4·image height;
        // otherwise a new one is made.
        if (bitmap != null && bitmap.Width == width && bitmap.Height == height)
        {
            bitmap.Clear();
        }
        else
        {
            bitmap = new(width, height);
        }

        for (int i = 0; i < 4; ++i)
        {
            // Image i is drawn at y = i·ImageHeight, stacking the four images the same way as the
            // export.
            bitmap.BlitUnclipped(_vgaSpecial.Images[i].AsSpan(), width, VgaSpecial.ImageHeight, _colors, 0, VgaSpecial.ImageHeight * i, 1);
        }

        _imageView.Bitmap = bitmap;
        _imageView.Invalidate();
    }

    private bool SaveIfUnsaved()
    {
        if (!this.IsModified)
        {
            return true;
        }

        DialogResult result = MessageBox.Show(this, "Save changes?", "Unsaved Changes", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        // Yes returns the save's own result, so cancelling the save dialog or a failed save also
        // stops the calling command.
        return result switch
        {
            DialogResult.Yes => this.Save(false),
            DialogResult.No => true,
            DialogResult.Cancel => false,
            _ => throw new UnreachableException(),
        };
    }

    private bool Save(bool saveAs)
    {
        // A dialog is shown for Save As or when the document has no file yet; otherwise the stored
        // directory and id are reused.
        if (_directoryPath == null || saveAs)
        {
            byte specialId;
            string vgaSpecialFilePath;
            using (SaveFileDialog dialog = new())
            {
                dialog.Title = "Save Special";
                if (_directoryPath != null)
                {
                    dialog.InitialDirectory = _directoryPath;
                }

                dialog.FileName = _directoryPath != null ? FileNames.GetVgaSpecialFileName(_specialId) : _unknownFileName;
                dialog.Filter = "Special files|VGASPEC?.DAT";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }

                vgaSpecialFilePath = dialog.FileName;
            }

            string vgaSpecialFileName = Path.GetFileName(vgaSpecialFilePath);
            // The id parsed from the chosen name decides the final name, because the path is
            // rebuilt below from that id.
            if (!FileNames.TryParseVgaSpecialFileName(vgaSpecialFileName, out specialId))
            {
                _ = MessageBox.Show(this, "Invalid file name.", "Failed to Save Special", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            _directoryPath = Path.GetDirectoryName(vgaSpecialFilePath);
            _specialId = specialId;
        }

        // The file name is regenerated from _specialId rather than taken from the dialog.
        string fileName = FileNames.GetVgaSpecialFileName(_specialId);
        string filePath = Path.Combine(_directoryPath, fileName);

        try
        {
            this.BusyWork(() =>
            {
                using ReplacementFile file = new(filePath);
                // Commit runs only after WriteTo returns, so an exception skips it and the catch
                // below shows the error.
                _vgaSpecial.WriteTo(file.Stream);
                file.Commit();
            });
        }
        catch (Exception ex)
        {
            _ = MessageBox.Show(this, ex.Message, "Failed to Save " + fileName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        // The document is marked saved only on success, so a failure leaves it modified.
        this.MarkSaved();
        return true;
    }
}
