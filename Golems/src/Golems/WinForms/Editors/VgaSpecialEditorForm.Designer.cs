namespace Golems.WinForms.Editors;

partial class VgaSpecialEditorForm
{
    /// <summary>
    ///  Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    ///  Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    ///  Required method for Designer support - do not modify
    ///  the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
            components = new System.ComponentModel.Container();
            _menuStrip = new System.Windows.Forms.MenuStrip();
            _fileMenu = new System.Windows.Forms.ToolStripMenuItem();
            _newMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _loadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _saveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _fileMenuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            _closeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _editMenu = new System.Windows.Forms.ToolStripMenuItem();
            _undoMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _redoMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _viewMenu = new System.Windows.Forms.ToolStripMenuItem();
            _zoomInMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _zoomOutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _specialMenu = new System.Windows.Forms.ToolStripMenuItem();
            _importSpecialMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _exportSpecialMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _paletteMenu = new System.Windows.Forms.ToolStripMenuItem();
            _importPaletteMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _exportPaletteMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            _linePanel = new System.Windows.Forms.Panel();
            _imageView = new VgaImageView();
            _holidayCheckBox = new System.Windows.Forms.CheckBox();
            _paletteComboBox = new System.Windows.Forms.ComboBox();
            _paletteListBox = new PaletteListBox();
            _vgaRLabel = new System.Windows.Forms.Label();
            _vgaRUpDown = new System.Windows.Forms.NumericUpDown();
            _vgaBLabel = new System.Windows.Forms.Label();
            _vgaGUpDown = new System.Windows.Forms.NumericUpDown();
            _vgaGLabel = new System.Windows.Forms.Label();
            _vgaBUpDown = new System.Windows.Forms.NumericUpDown();
            _egaLabel = new System.Windows.Forms.Label();
            _egaUpDown = new System.Windows.Forms.NumericUpDown();
            _autoGeneratePreviewPalettesCheckBox = new System.Windows.Forms.CheckBox();
            _undoTimer = new System.Windows.Forms.Timer(components);
            _statusStrip = new System.Windows.Forms.StatusStrip();
            _springStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            _zoomStatusButton = new System.Windows.Forms.ToolStripButton();
            _menuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_vgaRUpDown).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_vgaGUpDown).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_vgaBUpDown).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_egaUpDown).BeginInit();
            _statusStrip.SuspendLayout();
            SuspendLayout();
            // 
            // _menuStrip
            // 
            _menuStrip.AutoSize = false;
            _menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { _fileMenu, _editMenu, _viewMenu, _specialMenu, _paletteMenu });
            _menuStrip.Location = new System.Drawing.Point(0, 0);
            _menuStrip.Name = "_menuStrip";
            _menuStrip.Padding = new System.Windows.Forms.Padding(0);
            _menuStrip.Size = new System.Drawing.Size(800, 22);
            _menuStrip.TabIndex = 0;
            // 
            // _fileMenu
            // 
            _fileMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { _newMenuItem, _loadMenuItem, _saveMenuItem, _saveAsMenuItem, _fileMenuSeparator1, _closeMenuItem });
            _fileMenu.Name = "_fileMenu";
            _fileMenu.Size = new System.Drawing.Size(37, 22);
            _fileMenu.Text = "&File";
            // 
            // _newMenuItem
            // 
            _newMenuItem.Name = "_newMenuItem";
            _newMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.N;
            _newMenuItem.Size = new System.Drawing.Size(195, 22);
            _newMenuItem.Text = "&New";
            _newMenuItem.Click += HandleNewMenuItemClicked;
            // 
            // _loadMenuItem
            // 
            _loadMenuItem.Name = "_loadMenuItem";
            _loadMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.O;
            _loadMenuItem.Size = new System.Drawing.Size(195, 22);
            _loadMenuItem.Text = "&Load...";
            _loadMenuItem.Click += HandleLoadMenuItemClicked;
            // 
            // _saveMenuItem
            // 
            _saveMenuItem.Name = "_saveMenuItem";
            _saveMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.S;
            _saveMenuItem.Size = new System.Drawing.Size(195, 22);
            _saveMenuItem.Text = "&Save";
            _saveMenuItem.Click += HandleSaveMenuItemClicked;
            // 
            // _saveAsMenuItem
            // 
            _saveAsMenuItem.Name = "_saveAsMenuItem";
            _saveAsMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.S;
            _saveAsMenuItem.Size = new System.Drawing.Size(195, 22);
            _saveAsMenuItem.Text = "Save &As...";
            _saveAsMenuItem.Click += HandleSaveAsMenuItemClicked;
            // 
            // _fileMenuSeparator1
            // 
            _fileMenuSeparator1.Name = "_fileMenuSeparator1";
            _fileMenuSeparator1.Size = new System.Drawing.Size(192, 6);
            // 
            // _closeMenuItem
            // 
            _closeMenuItem.Name = "_closeMenuItem";
            _closeMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Alt | System.Windows.Forms.Keys.F4;
            _closeMenuItem.Size = new System.Drawing.Size(195, 22);
            _closeMenuItem.Text = "&Close";
            _closeMenuItem.Click += HandleCloseMenuItemClicked;
            // 
            // _editMenu
            // 
            _editMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { _undoMenuItem, _redoMenuItem });
            _editMenu.Name = "_editMenu";
            _editMenu.Size = new System.Drawing.Size(39, 22);
            _editMenu.Text = "&Edit";
            // 
            // _undoMenuItem
            // 
            _undoMenuItem.Enabled = false;
            _undoMenuItem.Name = "_undoMenuItem";
            _undoMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Z;
            _undoMenuItem.Size = new System.Drawing.Size(174, 22);
            _undoMenuItem.Text = "&Undo";
            _undoMenuItem.Click += HandleUndoMenuItemClicked;
            // 
            // _redoMenuItem
            // 
            _redoMenuItem.Enabled = false;
            _redoMenuItem.Name = "_redoMenuItem";
            _redoMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Z;
            _redoMenuItem.Size = new System.Drawing.Size(174, 22);
            _redoMenuItem.Text = "&Redo";
            _redoMenuItem.Click += HandleRedoMenuItemClicked;
            // 
            // _viewMenu
            // 
            _viewMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { _zoomInMenuItem, _zoomOutMenuItem });
            _viewMenu.Name = "_viewMenu";
            _viewMenu.Size = new System.Drawing.Size(44, 22);
            _viewMenu.Text = "&View";
            // 
            // _zoomInMenuItem
            // 
            _zoomInMenuItem.Name = "_zoomInMenuItem";
            _zoomInMenuItem.ShortcutKeyDisplayString = "Ctrl++";
            _zoomInMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.Oemplus;
            _zoomInMenuItem.Size = new System.Drawing.Size(172, 22);
            _zoomInMenuItem.Text = "&Zoom In";
            _zoomInMenuItem.Click += HandleZoomInMenuItemClicked;
            // 
            // _zoomOutMenuItem
            // 
            _zoomOutMenuItem.Name = "_zoomOutMenuItem";
            _zoomOutMenuItem.ShortcutKeyDisplayString = "Ctrl+-";
            _zoomOutMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.OemMinus;
            _zoomOutMenuItem.Size = new System.Drawing.Size(172, 22);
            _zoomOutMenuItem.Text = "Zoom &Out";
            _zoomOutMenuItem.Click += HandleZoomOutMenuItemClicked;
            // 
            // _specialMenu
            // 
            _specialMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { _importSpecialMenuItem, _exportSpecialMenuItem });
            _specialMenu.Name = "_specialMenu";
            _specialMenu.Size = new System.Drawing.Size(56, 22);
            _specialMenu.Text = "&Special";
            // 
            // _importSpecialMenuItem
            // 
            _importSpecialMenuItem.Name = "_importSpecialMenuItem";
            _importSpecialMenuItem.Size = new System.Drawing.Size(119, 22);
            _importSpecialMenuItem.Text = "&Import...";
            _importSpecialMenuItem.Click += HandleImportSpecialMenuItemClicked;
            // 
            // _exportSpecialMenuItem
            // 
            _exportSpecialMenuItem.Name = "_exportSpecialMenuItem";
            _exportSpecialMenuItem.Size = new System.Drawing.Size(119, 22);
            _exportSpecialMenuItem.Text = "&Export...";
            _exportSpecialMenuItem.Click += HandleExportSpecialMenuItemClicked;
            // 
            // _paletteMenu
            // 
            _paletteMenu.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { _importPaletteMenuItem, _exportPaletteMenuItem });
            _paletteMenu.Name = "_paletteMenu";
            _paletteMenu.Size = new System.Drawing.Size(55, 22);
            _paletteMenu.Text = "Pa&lette";
            // 
            // _importPaletteMenuItem
            // 
            _importPaletteMenuItem.Name = "_importPaletteMenuItem";
            _importPaletteMenuItem.Size = new System.Drawing.Size(119, 22);
            _importPaletteMenuItem.Text = "&Import...";
            _importPaletteMenuItem.Click += HandleImportPaletteMenuItemClicked;
            // 
            // _exportPaletteMenuItem
            // 
            _exportPaletteMenuItem.Name = "_exportPaletteMenuItem";
            _exportPaletteMenuItem.Size = new System.Drawing.Size(119, 22);
            _exportPaletteMenuItem.Text = "&Export...";
            _exportPaletteMenuItem.Click += HandleExportPaletteMenuItemClicked;
            // 
            // _linePanel
            // 
            _linePanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _linePanel.BackColor = System.Drawing.SystemColors.ControlDark;
            _linePanel.Location = new System.Drawing.Point(0, 22);
            _linePanel.Name = "_linePanel";
            _linePanel.Size = new System.Drawing.Size(800, 1);
            _linePanel.TabIndex = 0;
            // 
            // _imageView
            // 
            _imageView.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _imageView.Location = new System.Drawing.Point(2, 25);
            _imageView.Name = "_imageView";
            _imageView.Size = new System.Drawing.Size(595, 401);
            _imageView.TabIndex = 1;
            _imageView.TabStop = false;
            _imageView.ZoomChanged += HandleImageViewZoomChanged;
            // 
            // _holidayCheckBox
            // 
            _holidayCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _holidayCheckBox.AutoSize = true;
            _holidayCheckBox.Location = new System.Drawing.Point(713, 28);
            _holidayCheckBox.Name = "_holidayCheckBox";
            _holidayCheckBox.Size = new System.Drawing.Size(67, 19);
            _holidayCheckBox.TabIndex = 2;
            _holidayCheckBox.Text = "&Holiday";
            _holidayCheckBox.UseVisualStyleBackColor = true;
            _holidayCheckBox.CheckedChanged += HandleHolidayCheckedChanged;
            // 
            // _paletteComboBox
            // 
            _paletteComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _paletteComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            _paletteComboBox.FormattingEnabled = true;
            _paletteComboBox.Location = new System.Drawing.Point(599, 25);
            _paletteComboBox.Name = "_paletteComboBox";
            _paletteComboBox.Size = new System.Drawing.Size(105, 23);
            _paletteComboBox.TabIndex = 3;
            _paletteComboBox.DropDown += HandlePaletteComboBoxDropDownOpened;
            _paletteComboBox.SelectionChangeCommitted += HandlePaletteComboBoxSelectionChangeCommitted;
            _paletteComboBox.DropDownClosed += HandlePaletteComboBoxDropDownClosed;
            // 
            // _paletteListBox
            // 
            _paletteListBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _paletteListBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            _paletteListBox.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            _paletteListBox.Location = new System.Drawing.Point(599, 51);
            _paletteListBox.Name = "_paletteListBox";
            _paletteListBox.Size = new System.Drawing.Size(105, 260);
            _paletteListBox.TabIndex = 4;
            _paletteListBox.SelectedIndexChanged += HandlePaletteListBoxSelectedIndexChanged;
            // 
            // _vgaRLabel
            // 
            _vgaRLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _vgaRLabel.AutoSize = true;
            _vgaRLabel.Location = new System.Drawing.Point(713, 53);
            _vgaRLabel.Name = "_vgaRLabel";
            _vgaRLabel.Size = new System.Drawing.Size(17, 15);
            _vgaRLabel.TabIndex = 5;
            _vgaRLabel.Text = "R:";
            // 
            // _vgaRUpDown
            // 
            _vgaRUpDown.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _vgaRUpDown.Location = new System.Drawing.Point(733, 51);
            _vgaRUpDown.Maximum = new decimal(new int[] { 63, 0, 0, 0 });
            _vgaRUpDown.Name = "_vgaRUpDown";
            _vgaRUpDown.Size = new System.Drawing.Size(37, 23);
            _vgaRUpDown.TabIndex = 6;
            _vgaRUpDown.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            _vgaRUpDown.ValueChanged += HandleVgaUpDownValueChanged;
            // 
            // _vgaBLabel
            // 
            _vgaBLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _vgaBLabel.AutoSize = true;
            _vgaBLabel.Location = new System.Drawing.Point(713, 105);
            _vgaBLabel.Name = "_vgaBLabel";
            _vgaBLabel.Size = new System.Drawing.Size(17, 15);
            _vgaBLabel.TabIndex = 9;
            _vgaBLabel.Text = "B:";
            // 
            // _vgaGUpDown
            // 
            _vgaGUpDown.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _vgaGUpDown.Location = new System.Drawing.Point(733, 77);
            _vgaGUpDown.Maximum = new decimal(new int[] { 63, 0, 0, 0 });
            _vgaGUpDown.Name = "_vgaGUpDown";
            _vgaGUpDown.Size = new System.Drawing.Size(37, 23);
            _vgaGUpDown.TabIndex = 8;
            _vgaGUpDown.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            _vgaGUpDown.ValueChanged += HandleVgaUpDownValueChanged;
            // 
            // _vgaGLabel
            // 
            _vgaGLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _vgaGLabel.AutoSize = true;
            _vgaGLabel.Location = new System.Drawing.Point(713, 79);
            _vgaGLabel.Name = "_vgaGLabel";
            _vgaGLabel.Size = new System.Drawing.Size(18, 15);
            _vgaGLabel.TabIndex = 7;
            _vgaGLabel.Text = "G:";
            // 
            // _vgaBUpDown
            // 
            _vgaBUpDown.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _vgaBUpDown.Location = new System.Drawing.Point(733, 103);
            _vgaBUpDown.Maximum = new decimal(new int[] { 63, 0, 0, 0 });
            _vgaBUpDown.Name = "_vgaBUpDown";
            _vgaBUpDown.Size = new System.Drawing.Size(37, 23);
            _vgaBUpDown.TabIndex = 10;
            _vgaBUpDown.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            _vgaBUpDown.ValueChanged += HandleVgaUpDownValueChanged;
            // 
            // _egaLabel
            // 
            _egaLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _egaLabel.AutoSize = true;
            _egaLabel.Location = new System.Drawing.Point(713, 53);
            _egaLabel.Name = "_egaLabel";
            _egaLabel.Size = new System.Drawing.Size(17, 15);
            _egaLabel.TabIndex = 11;
            _egaLabel.Text = "#:";
            // 
            // _egaUpDown
            // 
            _egaUpDown.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _egaUpDown.Location = new System.Drawing.Point(733, 51);
            _egaUpDown.Maximum = new decimal(new int[] { 63, 0, 0, 0 });
            _egaUpDown.Name = "_egaUpDown";
            _egaUpDown.Size = new System.Drawing.Size(37, 23);
            _egaUpDown.TabIndex = 12;
            _egaUpDown.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            _egaUpDown.ValueChanged += HandleEgaUpDownValueChanged;
            // 
            // _autoGeneratePreviewPalettesCheckBox
            // 
            _autoGeneratePreviewPalettesCheckBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            _autoGeneratePreviewPalettesCheckBox.AutoSize = true;
            _autoGeneratePreviewPalettesCheckBox.Checked = true;
            _autoGeneratePreviewPalettesCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            _autoGeneratePreviewPalettesCheckBox.Location = new System.Drawing.Point(605, 320);
            _autoGeneratePreviewPalettesCheckBox.Name = "_autoGeneratePreviewPalettesCheckBox";
            _autoGeneratePreviewPalettesCheckBox.Size = new System.Drawing.Size(191, 19);
            _autoGeneratePreviewPalettesCheckBox.TabIndex = 13;
            _autoGeneratePreviewPalettesCheckBox.Text = "&Auto-generate Preview Palettes";
            _autoGeneratePreviewPalettesCheckBox.UseVisualStyleBackColor = true;
            _autoGeneratePreviewPalettesCheckBox.CheckedChanged += HandleAutoGeneratePreviewPaletteCheckBoxCheckedChanged;
            // 
            // _undoTimer
            // 
            _undoTimer.Interval = 2000;
            _undoTimer.Tick += HandleUndoTimerTicked;
            // 
            // _statusStrip
            // 
            _statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { _springStatusLabel, _zoomStatusButton });
            _statusStrip.Location = new System.Drawing.Point(0, 428);
            _statusStrip.Name = "_statusStrip";
            _statusStrip.Size = new System.Drawing.Size(800, 22);
            _statusStrip.TabIndex = 15;
            _statusStrip.Text = "statusStrip1";
            // 
            // _springStatusLabel
            // 
            _springStatusLabel.Name = "_springStatusLabel";
            _springStatusLabel.Size = new System.Drawing.Size(762, 17);
            _springStatusLabel.Spring = true;
            _springStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // _zoomStatusButton
            // 
            _zoomStatusButton.Name = "_zoomStatusButton";
            _zoomStatusButton.Size = new System.Drawing.Size(23, 20);
            _zoomStatusButton.Text = "1x";
            // 
            // VgaSpecialEditorForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(_statusStrip);
            Controls.Add(_linePanel);
            Controls.Add(_imageView);
            Controls.Add(_paletteListBox);
            Controls.Add(_paletteComboBox);
            Controls.Add(_holidayCheckBox);
            Controls.Add(_vgaRLabel);
            Controls.Add(_vgaRUpDown);
            Controls.Add(_vgaBLabel);
            Controls.Add(_vgaGUpDown);
            Controls.Add(_vgaGLabel);
            Controls.Add(_vgaBUpDown);
            Controls.Add(_egaLabel);
            Controls.Add(_egaUpDown);
            Controls.Add(_autoGeneratePreviewPalettesCheckBox);
            Controls.Add(_menuStrip);
            Icon = Properties.Resources.icon;
            MainMenuStrip = _menuStrip;
            MinimumSize = new System.Drawing.Size(680, 440);
            Name = "VgaSpecialEditorForm";
            Text = "Golems Special Editor";
            _menuStrip.ResumeLayout(false);
            _menuStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_vgaRUpDown).EndInit();
            ((System.ComponentModel.ISupportInitialize)_vgaGUpDown).EndInit();
            ((System.ComponentModel.ISupportInitialize)_vgaBUpDown).EndInit();
            ((System.ComponentModel.ISupportInitialize)_egaUpDown).EndInit();
            _statusStrip.ResumeLayout(false);
            _statusStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
    }

    #endregion

    private System.Windows.Forms.MenuStrip _menuStrip;
    private System.Windows.Forms.ToolStripMenuItem _fileMenu;
    private System.Windows.Forms.ToolStripMenuItem _newMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _loadMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _saveMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _saveAsMenuItem;
    private System.Windows.Forms.ToolStripSeparator _fileMenuSeparator1;
    private System.Windows.Forms.ToolStripMenuItem _closeMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _editMenu;
    private System.Windows.Forms.ToolStripMenuItem _undoMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _redoMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _viewMenu;
    private System.Windows.Forms.ToolStripMenuItem _zoomInMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _zoomOutMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _specialMenu;
    private System.Windows.Forms.ToolStripMenuItem _importSpecialMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _exportSpecialMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _paletteMenu;
    private System.Windows.Forms.ToolStripMenuItem _importPaletteMenuItem;
    private System.Windows.Forms.ToolStripMenuItem _exportPaletteMenuItem;
    private System.Windows.Forms.Panel _linePanel;
    private VgaImageView _imageView;
    private System.Windows.Forms.CheckBox _holidayCheckBox;
    private System.Windows.Forms.ComboBox _paletteComboBox;
    private PaletteListBox _paletteListBox;
    private System.Windows.Forms.Label _vgaRLabel;
    private System.Windows.Forms.NumericUpDown _vgaRUpDown;
    private System.Windows.Forms.Label _vgaBLabel;
    private System.Windows.Forms.NumericUpDown _vgaGUpDown;
    private System.Windows.Forms.Label _vgaGLabel;
    private System.Windows.Forms.NumericUpDown _vgaBUpDown;
    private System.Windows.Forms.Label _egaLabel;
    private System.Windows.Forms.NumericUpDown _egaUpDown;
    private System.Windows.Forms.CheckBox _autoGeneratePreviewPalettesCheckBox;
    private System.Windows.Forms.StatusStrip _statusStrip;
    private System.Windows.Forms.ToolStripStatusLabel _springStatusLabel;
    private System.Windows.Forms.ToolStripButton _zoomStatusButton;
    private System.Windows.Forms.Timer _undoTimer;
}
