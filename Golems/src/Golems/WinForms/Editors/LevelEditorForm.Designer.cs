namespace Golems.WinForms.Editors;

partial class LevelEditorForm
{
    private System.ComponentModel.IContainer? components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private MenuStrip _menuStrip = null!;

    private ToolStripMenuItem _fileMenu = null!;
    private ToolStripMenuItem _newMenuItem = null!;
    private ToolStripMenuItem _loadMenuItem = null!;
    private ToolStripMenuItem _saveMenuItem = null!;
    private ToolStripMenuItem _saveAsMenuItem = null!;
    private ToolStripSeparator _fileMenuSeparator1 = null!;
    private ToolStripMenuItem _closeMenuItem = null!;

    private ToolStripMenuItem _editMenu = null!;
    private ToolStripMenuItem2 _undoMenuItem = null!;
    private ToolStripMenuItem2 _redoMenuItem = null!;
    private ToolStripSeparator _editMenuSeparator1 = null!;
    private ToolStripMenuItem2 _cutMenuItem = null!;
    private ToolStripMenuItem2 _copyMenuItem = null!;
    private ToolStripMenuItem2 _pasteMenuItem = null!;
    private ToolStripMenuItem2 _deleteMenuItem = null!;
    private ToolStripSeparator _editMenuSeparator2 = null!;
    private ToolStripMenuItem _selectAllMenuItem = null!;
    private ToolStripMenuItem _deselectMenuItem = null!;
    private ToolStripMenuItem _selectPreviousMenuItem = null!;
    private ToolStripMenuItem _selectNextMenuItem = null!;
    private ToolStripSeparator _editMenuSeparator3 = null!;
    private ToolStripMenuItem2 _moveBackwardMenuItem = null!;
    private ToolStripMenuItem2 _moveForwardMenuItem = null!;
    private ToolStripSeparator _editMenuSeparator4 = null!;
    private ToolStripMenuItem2 _addPieceGadgetMenuItem = null!;
    private ToolStripMenuItem2 _addMetalMenuItem = null!;

    private ToolStripMenuItem _viewMenu = null!;
    private ToolStripMenuItem _metalMenuItem = null!;
    private ToolStripMenuItem _xrayMenuItem = null!;
    private ToolStripMenuItem _initialViewMenuItem = null!;
    private ToolStripSeparator _viewMenuSeparator1 = null!;
    private ToolStripMenuItem _zoomInMenuItem = null!;
    private ToolStripMenuItem _zoomOutMenuItem = null!;

    private ToolStripMenuItem _levelsMenu = null!;
    private ToolStripMenuItem _importMenuItem = null!;
    private ToolStripMenuItem _exportMenuItem = null!;
    private ToolStripSeparator _levelsMenuSeparator1 = null!;
    private ToolStripMenuItem _manageMenuItem = null!;
    private ToolStripSeparator _levelsMenuSeparator2 = null!;

    private ToolStripMenuItem _toolsMenu = null!;
    private ToolStripMenuItem _playMenuItem = null!;

    private ToolStripMenuItem _gameMenu = null!;
    private ToolStripMenuItem _officialMenuItem = null!;
    private ToolStripMenuItem _customizedMenuItem = null!;
    private ToolStripMenuItem _golemsMenuItem = null!;
    private ToolStripSeparator _gameMenuSeparator1 = null!;
    private ToolStripMenuItem _locateMenuItem = null!;

    private Panel _linePanel = null!;
    private LevelEditorControl _levelEditor = null!;
    private ComboBox _comboBox = null!;
    private PropertyGrid _propertyGrid = null!;
    private StatusStrip _statusStrip = null!;
    private ToolStripStatusLabel _statusLabel = null!;
    private ToolStripStatusLabel _pointerStatusLabel = null!;
    private ToolStripButton _zoomStatusButton = null!;
    private ContextMenuStrip _levelEditorContextMenu = null!;
    private System.Windows.Forms.Timer _undoTimer = null!;

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this._menuStrip = new System.Windows.Forms.MenuStrip();
        this._fileMenu = new System.Windows.Forms.ToolStripMenuItem();
        this._newMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._loadMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._saveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._saveAsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._fileMenuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        this._closeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._editMenu = new System.Windows.Forms.ToolStripMenuItem();
        this._undoMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._redoMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._editMenuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        this._cutMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._copyMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._pasteMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._deleteMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._editMenuSeparator2 = new System.Windows.Forms.ToolStripSeparator();
        this._selectAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._deselectMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._selectPreviousMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._selectNextMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._editMenuSeparator3 = new System.Windows.Forms.ToolStripSeparator();
        this._moveBackwardMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._moveForwardMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._editMenuSeparator4 = new System.Windows.Forms.ToolStripSeparator();
        this._addPieceGadgetMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._addMetalMenuItem = new Golems.WinForms.Editors.ToolStripMenuItem2();
        this._viewMenu = new System.Windows.Forms.ToolStripMenuItem();
        this._metalMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._xrayMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._initialViewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._viewMenuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        this._zoomInMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._zoomOutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._levelsMenu = new System.Windows.Forms.ToolStripMenuItem();
        this._importMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._exportMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._levelsMenuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        this._manageMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._levelsMenuSeparator2 = new System.Windows.Forms.ToolStripSeparator();
        this._toolsMenu = new System.Windows.Forms.ToolStripMenuItem();
        this._playMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._gameMenu = new System.Windows.Forms.ToolStripMenuItem();
        this._officialMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._customizedMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._golemsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._gameMenuSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        this._locateMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this._linePanel = new System.Windows.Forms.Panel();
        this._levelEditor = new LevelEditorControl();
        this._comboBox = new System.Windows.Forms.ComboBox();
        this._propertyGrid = new System.Windows.Forms.PropertyGrid();
        this._statusStrip = new System.Windows.Forms.StatusStrip();
        this._statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
        this._pointerStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
        this._zoomStatusButton = new System.Windows.Forms.ToolStripButton();
        this._levelEditorContextMenu = new System.Windows.Forms.ContextMenuStrip(this.components);
        this._undoTimer = new System.Windows.Forms.Timer(this.components);
        this._menuStrip.SuspendLayout();
        this._statusStrip.SuspendLayout();
        this.SuspendLayout();
        //
        // _menuStrip
        //
        this._menuStrip.AutoSize = false;
        this._menuStrip.Location = new System.Drawing.Point(0, 0);
        this._menuStrip.Name = "_menuStrip";
        this._menuStrip.TabIndex = 0;
        this._menuStrip.Padding = new System.Windows.Forms.Padding(0);
        this._menuStrip.Size = new System.Drawing.Size(800, 22);
        //
        // File menu
        //
        this._menuStrip.Items.AddRange(new ToolStripItem[] {
            this._fileMenu,
            this._editMenu,
            this._viewMenu,
            this._levelsMenu,
            this._toolsMenu,
            this._gameMenu});
        this._fileMenu.DropDownItems.AddRange(new ToolStripItem[] {
            this._newMenuItem,
            this._loadMenuItem,
            this._saveMenuItem,
            this._saveAsMenuItem,
            this._fileMenuSeparator1,
            this._closeMenuItem});
        this._fileMenu.Name = "_fileMenu";
        this._fileMenu.Size = new System.Drawing.Size(37, 22);
        this._fileMenu.Text = "&File";
        //
        // _newMenuItem
        //
        this._newMenuItem.Name = "_newMenuItem";
        this._newMenuItem.ShortcutKeys = ((Keys)(Keys.Control | Keys.N));
        this._newMenuItem.Size = new System.Drawing.Size(195, 22);
        this._newMenuItem.Text = "&New";
        this._newMenuItem.Click += new System.EventHandler(this.HandleNewMenuItemClicked);
        //
        // _loadMenuItem
        //
        this._loadMenuItem.Name = "_loadMenuItem";
        this._loadMenuItem.ShortcutKeys = ((Keys)(Keys.Control | Keys.O));
        this._loadMenuItem.Size = new System.Drawing.Size(195, 22);
        this._loadMenuItem.Text = "&Load...";
        this._loadMenuItem.Click += new System.EventHandler(this.HandleLoadMenuItemClicked);
        //
        // _saveMenuItem
        //
        this._saveMenuItem.Name = "_saveMenuItem";
        this._saveMenuItem.ShortcutKeys = ((Keys)(Keys.Control | Keys.S));
        this._saveMenuItem.Size = new System.Drawing.Size(195, 22);
        this._saveMenuItem.Text = "&Save";
        this._saveMenuItem.Click += new System.EventHandler(this.HandleSaveMenuItemClicked);
        //
        // _saveAsMenuItem
        //
        this._saveAsMenuItem.Name = "_saveAsMenuItem";
        this._saveAsMenuItem.ShortcutKeys = ((Keys)((Keys.Control | Keys.Shift | Keys.S)));
        this._saveAsMenuItem.Size = new System.Drawing.Size(195, 22);
        this._saveAsMenuItem.Text = "Save &As...";
        this._saveAsMenuItem.Click += new System.EventHandler(this.HandleSaveAsMenuItemClicked);
        //
        // _fileMenuSeparator1
        //
        this._fileMenuSeparator1.Name = "_fileMenuSeparator1";
        this._fileMenuSeparator1.Size = new System.Drawing.Size(192, 6);
        //
        // _closeMenuItem
        //
        this._closeMenuItem.Name = "_closeMenuItem";
        this._closeMenuItem.ShortcutKeys = ((Keys)(Keys.Alt | Keys.F4));
        this._closeMenuItem.Size = new System.Drawing.Size(195, 22);
        this._closeMenuItem.Text = "&Close";
        this._closeMenuItem.Click += new System.EventHandler(this.HandleCloseMenuItemClicked);
        //
        // Edit menu
        //
        this._editMenu.DropDownItems.AddRange(new ToolStripItem[] {
            this._undoMenuItem,
            this._redoMenuItem,
            this._editMenuSeparator1,
            this._cutMenuItem,
            this._copyMenuItem,
            this._pasteMenuItem,
            this._deleteMenuItem,
            this._editMenuSeparator2,
            this._selectAllMenuItem,
            this._deselectMenuItem,
            this._selectPreviousMenuItem,
            this._selectNextMenuItem,
            this._editMenuSeparator3,
            this._moveBackwardMenuItem,
            this._moveForwardMenuItem,
            this._editMenuSeparator4,
            this._addPieceGadgetMenuItem,
            this._addMetalMenuItem});
        this._editMenu.Name = "_editMenu";
        this._editMenu.Size = new System.Drawing.Size(39, 22);
        this._editMenu.Text = "&Edit";
        //
        // _undoMenuItem
        //
        this._undoMenuItem.Enabled = false;
        this._undoMenuItem.Name = "_undoMenuItem";
        this._undoMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.Z);
        this._undoMenuItem.Size = new System.Drawing.Size(221, 22);
        this._undoMenuItem.Text = "&Undo";
        this._undoMenuItem.Click += new System.EventHandler(this.HandleUndoMenuItemClicked);
        //
        // _redoMenuItem
        //
        this._redoMenuItem.Enabled = false;
        this._redoMenuItem.Name = "_redoMenuItem";
        this._redoMenuItem.ShortcutKeys = (Keys)((Keys.Control | Keys.Shift | Keys.Z));
        this._redoMenuItem.Size = new System.Drawing.Size(221, 22);
        this._redoMenuItem.Text = "&Redo";
        this._redoMenuItem.Click += new System.EventHandler(this.HandleRedoMenuItemClicked);
        //
        // _editMenuSeparator1
        //
        this._editMenuSeparator1.Name = "_editMenuSeparator1";
        this._editMenuSeparator1.Size = new System.Drawing.Size(218, 6);
        //
        // _cutMenuItem
        //
        this._cutMenuItem.Enabled = false;
        this._cutMenuItem.Name = "_cutMenuItem";
        this._cutMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.X);
        this._cutMenuItem.Size = new System.Drawing.Size(221, 22);
        this._cutMenuItem.Text = "Cu&t";
        this._cutMenuItem.Click += new System.EventHandler(this.HandleCutMenuItemClicked);
        //
        // _copyMenuItem
        //
        this._copyMenuItem.Enabled = false;
        this._copyMenuItem.Name = "_copyMenuItem";
        this._copyMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.C);
        this._copyMenuItem.Size = new System.Drawing.Size(221, 22);
        this._copyMenuItem.Text = "&Copy";
        this._copyMenuItem.Click += new System.EventHandler(this.HandleCopyMenuItemClicked);
        //
        // _pasteMenuItem
        //
        this._pasteMenuItem.Enabled = false;
        this._pasteMenuItem.Name = "_pasteMenuItem";
        this._pasteMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.V);
        this._pasteMenuItem.Size = new System.Drawing.Size(221, 22);
        this._pasteMenuItem.Text = "&Paste";
        this._pasteMenuItem.Click += new System.EventHandler(this.HandlePasteMenuItemClicked);
        //
        // _deleteMenuItem
        //
        this._deleteMenuItem.Enabled = false;
        this._deleteMenuItem.Name = "_deleteMenuItem";
        this._deleteMenuItem.ShortcutKeys = (Keys)Keys.Delete;
        this._deleteMenuItem.Size = new System.Drawing.Size(221, 22);
        this._deleteMenuItem.Text = "D&elete";
        this._deleteMenuItem.Click += new System.EventHandler(this.HandleDeleteMenuItemClicked);
        //
        // _editMenuSeparator2
        //
        this._editMenuSeparator2.Name = "_editMenuSeparator2";
        this._editMenuSeparator2.Size = new System.Drawing.Size(218, 6);
        //
        // _selectAllMenuItem
        //
        this._selectAllMenuItem.Enabled = false;
        this._selectAllMenuItem.Name = "_selectAllMenuItem";
        this._selectAllMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.A);
        this._selectAllMenuItem.Size = new System.Drawing.Size(221, 22);
        this._selectAllMenuItem.Text = "Select &All";
        this._selectAllMenuItem.Click += new System.EventHandler(this.HandleSelectAllMenuItemClicked);
        //
        // _deselectMenuItem
        //
        this._deselectMenuItem.Enabled = false;
        this._deselectMenuItem.Name = "_deselectMenuItem";
        this._deselectMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.D);
        this._deselectMenuItem.Size = new System.Drawing.Size(221, 22);
        this._deselectMenuItem.Text = "&Deselect";
        this._deselectMenuItem.Click += new System.EventHandler(this.HandleDeselectMenuItemClicked);
        //
        // _selectPreviousMenuItem
        //
        this._selectPreviousMenuItem.Name = "_selectPreviousMenuItem";
        this._selectPreviousMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.Oemcomma);
        this._selectPreviousMenuItem.ShortcutKeyDisplayString = "Ctrl+,";
        this._selectPreviousMenuItem.Size = new System.Drawing.Size(221, 22);
        this._selectPreviousMenuItem.Text = "Select P&revious";
        this._selectPreviousMenuItem.Click += new System.EventHandler(this.HandleSelectPreviousMenuItemClicked);
        //
        // _selectNextMenuItem
        //
        this._selectNextMenuItem.Name = "_selectNextMenuItem";
        this._selectNextMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.OemPeriod);
        this._selectNextMenuItem.ShortcutKeyDisplayString = "Ctrl+.";
        this._selectNextMenuItem.Size = new System.Drawing.Size(221, 22);
        this._selectNextMenuItem.Text = "Select &Next";
        this._selectNextMenuItem.Click += new System.EventHandler(this.HandleSelectNextMenuItemClicked);
        //
        // _editMenuSeparator3
        //
        this._editMenuSeparator3.Name = "_editMenuSeparator3";
        this._editMenuSeparator3.Size = new System.Drawing.Size(218, 6);
        //
        // _moveBackwardMenuItem
        //
        this._moveBackwardMenuItem.Enabled = false;
        this._moveBackwardMenuItem.Name = "_moveBackwardMenuItem";
        this._moveBackwardMenuItem.ShortcutKeys = (Keys)(Keys.Alt | Keys.PageUp);
        this._moveBackwardMenuItem.Size = new System.Drawing.Size(221, 22);
        this._moveBackwardMenuItem.Text = "Move &Backward";
        this._moveBackwardMenuItem.Click += new System.EventHandler(this.HandleMoveBackwardMenuItemClicked);
        //
        // _moveForwardMenuItem
        //
        this._moveForwardMenuItem.Enabled = false;
        this._moveForwardMenuItem.Name = "_moveForwardMenuItem";
        this._moveForwardMenuItem.ShortcutKeys = (Keys)(Keys.Alt | Keys.PageDown);
        this._moveForwardMenuItem.Size = new System.Drawing.Size(221, 22);
        this._moveForwardMenuItem.Text = "Move &Forward";
        this._moveForwardMenuItem.Click += new System.EventHandler(this.HandleMoveForwardMenuItemClicked);
        //
        // _editMenuSeparator4
        //
        this._editMenuSeparator4.Name = "_editMenuSeparator4";
        this._editMenuSeparator4.Size = new System.Drawing.Size(218, 6);
        //
        // _addPieceGadgetMenuItem
        //
        this._addPieceGadgetMenuItem.Name = "_addPieceGadgetMenuItem";
        this._addPieceGadgetMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.G);
        this._addPieceGadgetMenuItem.Size = new System.Drawing.Size(221, 22);
        this._addPieceGadgetMenuItem.Text = "Add Piece/&Gadget...";
        this._addPieceGadgetMenuItem.Click += new System.EventHandler(this.HandleAddPieceGadgetMenuItemClicked);
        //
        // _addMetalMenuItem
        //
        this._addMetalMenuItem.Name = "_addMetalMenuItem";
        this._addMetalMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.M);
        this._addMetalMenuItem.Size = new System.Drawing.Size(221, 22);
        this._addMetalMenuItem.Text = "Add &Metal Area";
        this._addMetalMenuItem.Click += new System.EventHandler(this.HandleAddMetalMenuItemClicked);
        //
        // View menu
        //
        this._viewMenu.DropDownItems.AddRange(new ToolStripItem[] {
            this._metalMenuItem,
            this._xrayMenuItem,
            this._initialViewMenuItem,
            this._viewMenuSeparator1,
            this._zoomInMenuItem,
            this._zoomOutMenuItem});
        this._viewMenu.Name = "_viewMenu";
        this._viewMenu.Size = new System.Drawing.Size(44, 22);
        this._viewMenu.Text = "&View";
        //
        // _metalMenuItem
        //
        this._metalMenuItem.CheckOnClick = true;
        this._metalMenuItem.Name = "_metalMenuItem";
        this._metalMenuItem.ShortcutKeys = (Keys)((Keys.Control | Keys.Shift | Keys.M));
        this._metalMenuItem.Size = new System.Drawing.Size(181, 22);
        this._metalMenuItem.Text = "&Metal";
        this._metalMenuItem.CheckedChanged += new System.EventHandler(this.HandleMetalMenuItemCheckedChanged);
        //
        // _xrayMenuItem
        //
        this._xrayMenuItem.CheckOnClick = true;
        this._xrayMenuItem.Name = "_xrayMenuItem";
        this._xrayMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.R);
        this._xrayMenuItem.Size = new System.Drawing.Size(181, 22);
        this._xrayMenuItem.Text = "&X-ray";
        this._xrayMenuItem.CheckedChanged += new System.EventHandler(this.HandleXrayMenuItemCheckedChanged);
        //
        // _initialViewMenuItem
        //
        this._initialViewMenuItem.CheckOnClick = true;
        this._initialViewMenuItem.Name = "_initialViewMenuItem";
        this._initialViewMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.I);
        this._initialViewMenuItem.Size = new System.Drawing.Size(181, 22);
        this._initialViewMenuItem.Text = "&Initial View";
        this._initialViewMenuItem.CheckedChanged += new System.EventHandler(this.HandleInitialViewMenuItemCheckedChanged);
        //
        // _viewMenuSeparator1
        //
        this._viewMenuSeparator1.Name = "_viewMenuSeparator1";
        this._viewMenuSeparator1.Size = new System.Drawing.Size(178, 6);
        //
        // _zoomInMenuItem
        //
        this._zoomInMenuItem.Name = "_zoomInMenuItem";
        this._zoomInMenuItem.ShortcutKeys = (Keys)((Keys.Control | Keys.Oemplus));
        this._zoomInMenuItem.ShortcutKeyDisplayString = "Ctrl++";
        this._zoomInMenuItem.Size = new System.Drawing.Size(181, 22);
        this._zoomInMenuItem.Text = "&Zoom In";
        this._zoomInMenuItem.Click += new System.EventHandler(this.HandleZoomInMenuItemClicked);
        //
        // _zoomOutMenuItem
        //
        this._zoomOutMenuItem.Name = "_zoomOutMenuItem";
        this._zoomOutMenuItem.ShortcutKeys = (Keys)((Keys.Control | Keys.OemMinus));
        this._zoomOutMenuItem.ShortcutKeyDisplayString = "Ctrl+-";
        this._zoomOutMenuItem.Size = new System.Drawing.Size(181, 22);
        this._zoomOutMenuItem.Text = "Zoom &Out";
        this._zoomOutMenuItem.Click += new System.EventHandler(this.HandleZoomOutMenuItemClicked);
        //
        // Levels menu
        //
        this._levelsMenu.DropDownItems.AddRange(new ToolStripItem[] {
            this._importMenuItem,
            this._exportMenuItem,
            this._levelsMenuSeparator1,
            this._manageMenuItem,
            this._levelsMenuSeparator2});
        this._levelsMenu.Name = "_levelsMenu";
        this._levelsMenu.Size = new System.Drawing.Size(51, 22);
        this._levelsMenu.Text = "Levels";
        this._levelsMenu.DropDownOpening += new System.EventHandler(this.HandleLevelsMenuOpening);
        //
        // _importMenuItem
        //
        this._importMenuItem.Name = "_importMenuItem";
        this._importMenuItem.Size = new System.Drawing.Size(157, 22);
        this._importMenuItem.Text = "&Import...";
        this._importMenuItem.Click += new System.EventHandler(this.HandleImportMenuItemClicked);
        //
        // _exportMenuItem
        //
        this._exportMenuItem.Name = "_exportMenuItem";
        this._exportMenuItem.Size = new System.Drawing.Size(157, 22);
        this._exportMenuItem.Text = "&Export...";
        this._exportMenuItem.Click += new System.EventHandler(this.HandleExportMenuItemClicked);
        //
        // _levelsMenuSeparator1
        //
        this._levelsMenuSeparator1.Name = "_levelsMenuSeparator1";
        this._levelsMenuSeparator1.Size = new System.Drawing.Size(154, 6);
        //
        // _manageMenuItem
        //
        this._manageMenuItem.Name = "_manageMenuItem";
        this._manageMenuItem.ShortcutKeys = (Keys)(Keys.Control | Keys.L);
        this._manageMenuItem.Size = new System.Drawing.Size(157, 22);
        this._manageMenuItem.Text = "&Manage";
        this._manageMenuItem.Click += new System.EventHandler(this.HandleManageMenuItemClicked);
        //
        // _levelsMenuSeparator2
        //
        this._levelsMenuSeparator2.Name = "_levelsMenuSeparator2";
        this._levelsMenuSeparator2.Size = new System.Drawing.Size(154, 6);
        //
        // Tools menu
        //
        this._toolsMenu.DropDownItems.AddRange(new ToolStripItem[] {
            this._playMenuItem});
        this._toolsMenu.Name = "_toolsMenu";
        this._toolsMenu.Size = new System.Drawing.Size(46, 22);
        this._toolsMenu.Text = "&Tools";
        //
        // _playMenuItem
        //
        this._playMenuItem.Name = "_playMenuItem";
        this._playMenuItem.ShortcutKeys = (Keys)Keys.F5;
        this._playMenuItem.Size = new System.Drawing.Size(124, 22);
        this._playMenuItem.Text = "&Play...";
        this._playMenuItem.Click += new System.EventHandler(this.HandlePlayMenuItemClicked);
        //
        // Game menu
        //
        this._gameMenu.DropDownItems.AddRange(new ToolStripItem[] {
            this._officialMenuItem,
            this._customizedMenuItem,
            this._golemsMenuItem,
            this._gameMenuSeparator1,
            this._locateMenuItem});
        this._gameMenu.Name = "_gameMenu";
        this._gameMenu.Size = new System.Drawing.Size(50, 22);
        this._gameMenu.Text = "&Game";
        //
        // _officialMenuItem
        //
        this._officialMenuItem.Name = "_officialMenuItem";
        this._officialMenuItem.Size = new System.Drawing.Size(180, 22);
        this._officialMenuItem.Text = "&Official";
        this._officialMenuItem.Click += new System.EventHandler(this.HandleOfficialMenuItemClicked);
        //
        // _customizedMenuItem
        //
        this._customizedMenuItem.Name = "_customizedMenuItem";
        this._customizedMenuItem.Size = new System.Drawing.Size(180, 22);
        this._customizedMenuItem.Text = "&Customized";
        this._customizedMenuItem.Click += new System.EventHandler(this.HandleCustomizedMenuItemClicked);
        //
        // _golemsMenuItem
        //
        this._golemsMenuItem.Name = "_golemsMenuItem";
        this._golemsMenuItem.Size = new System.Drawing.Size(180, 22);
        this._golemsMenuItem.Text = "&Golems";
        this._golemsMenuItem.Click += new System.EventHandler(this.HandleGolemsMenuItemClicked);
        //
        // _gameMenuSeparator1
        //
        this._gameMenuSeparator1.Name = "_gameMenuSeparator1";
        this._gameMenuSeparator1.Size = new System.Drawing.Size(177, 6);
        //
        // _locateMenuItem
        //
        this._locateMenuItem.Name = "_locateMenuItem";
        this._locateMenuItem.Size = new System.Drawing.Size(180, 22);
        this._locateMenuItem.Text = "&Locate...";
        this._locateMenuItem.Click += new System.EventHandler(this.HandleLocateMenuItemClicked);
        //
        // _linePanel
        //
        this._linePanel.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
        this._linePanel.BackColor = System.Drawing.SystemColors.ControlDark;
        this._linePanel.Location = new System.Drawing.Point(0, 22);
        this._linePanel.Name = "_linePanel";
        this._linePanel.Size = new System.Drawing.Size(800, 1);
        this._linePanel.TabIndex = 0;
        //
        // _levelEditor
        //
        this._levelEditor.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
        this._levelEditor.Location = new System.Drawing.Point(2, 25);
        this._levelEditor.Name = "_levelEditor";
        this._levelEditor.Text = "levelEditor1";
        this._levelEditor.Size = new System.Drawing.Size(593, 401);
        this._levelEditor.TabIndex = 1;
        this._levelEditor.ContextMenuStrip = this._levelEditorContextMenu;
        this._levelEditor.LevelChanging += new System.EventHandler(this.HandleLevelEditorLevelChanging);
        this._levelEditor.LevelChanged += new System.EventHandler<LevelEditorControl.LevelChangedEventArgs>(this.HandleLevelEditorLevelChanged);
        this._levelEditor.PointerMoved += new System.EventHandler<PointerMovedEventArgs>(this.HandleLevelEditorPointerMoved);
        this._levelEditor.SelectionChanged += new System.EventHandler<LevelEditorControl.SelectionChangedEventArgs>(this.HandleLevelEditorSelectionChanged);
        this._levelEditor.SelectedItemsChanged += new System.EventHandler(this.HandleLevelEditorSelectedItemsChanged);
        this._levelEditor.ZoomChanged += new System.EventHandler(this.HandleLevelEditorZoomChanged);
        this._levelEditor.Enter += new System.EventHandler(this.HandleLevelEditorEntered);
        this._levelEditor.Leave += new System.EventHandler(this.HandleLevelEditorLeft);
        //
        // _levelEditorContextMenuStrip
        //
        this._levelEditorContextMenu.Name = "_levelEditorContextMenuStrip";
        this._levelEditorContextMenu.Size = new System.Drawing.Size(61, 4);
        this._levelEditorContextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.HandleLevelEditorContextMenuOpening);
        this._levelEditorContextMenu.Closed += new System.Windows.Forms.ToolStripDropDownClosedEventHandler(this.HandleLevelEditorContextMenuClosed);
        //
        // _comboBox
        //
        this._comboBox.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Right);
        this._comboBox.FormattingEnabled = true;
        this._comboBox.Location = new System.Drawing.Point(597, 25);
        this._comboBox.Name = "_comboBox";
        this._comboBox.Size = new System.Drawing.Size(201, 23);
        this._comboBox.TabIndex = 2;
        this._comboBox.DropDown += new System.EventHandler(this.HandleComboBoxDropDownOpened);
        this._comboBox.SelectionChangeCommitted += new System.EventHandler(this.HandleComboBoxSelectionChangeCommitted);
        this._comboBox.DropDownClosed += new System.EventHandler(this.HandleComboBoxDropDownClosed);
        //
        // _propertyGrid
        //
        this._propertyGrid.Anchor = (AnchorStyles)(AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right);
        this._propertyGrid.BackColor = System.Drawing.SystemColors.Control;
        this._propertyGrid.Location = new System.Drawing.Point(597, 50);
        this._propertyGrid.Name = "_propertyGrid";
        this._propertyGrid.PropertySort = System.Windows.Forms.PropertySort.Categorized;
        this._propertyGrid.Size = new System.Drawing.Size(201, 376);
        this._propertyGrid.TabIndex = 3;
        this._propertyGrid.ToolbarVisible = false;
        this._propertyGrid.SelectedGridItemChanged += new System.Windows.Forms.SelectedGridItemChangedEventHandler(this.HandlePropertyGridSelectedGridItemChanged);
        //
        // _statusStrip
        //
        this._statusStrip.Location = new System.Drawing.Point(0, 428);
        this._statusStrip.Items.AddRange(new ToolStripItem[] {
            this._statusLabel,
            this._pointerStatusLabel,
            this._zoomStatusButton});
        this._statusStrip.Name = "_statusStrip";
        this._statusStrip.Size = new System.Drawing.Size(800, 22);
        this._statusStrip.TabIndex = 4;
        this._statusStrip.Text = "statusStrip1";
        //
        // _statusLabel
        //
        this._statusLabel.Name = "_statusLabel";
        this._statusLabel.Size = new System.Drawing.Size(662, 17);
        this._statusLabel.Spring = true;
        this._statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        //
        // _pointerStatusLabel
        //
        this._pointerStatusLabel.Name = "_pointerStatusLabel";
        this._pointerStatusLabel.AutoSize = false;
        this._pointerStatusLabel.Size = new System.Drawing.Size(100, 17);
        this._pointerStatusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        //
        // _zoomStatusButton
        //
        this._zoomStatusButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        this._zoomStatusButton.Name = "_zoomStatusButton";
        this._zoomStatusButton.Size = new System.Drawing.Size(23, 20);
        this._zoomStatusButton.Text = "1x";
        this._zoomStatusButton.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
        //
        // _undoTimer
        //
        this._undoTimer.Interval = 2000;
        this._undoTimer.Tick += new System.EventHandler(this.HandleUndoTimerTicked);
        //
        // LevelEditorForm
        //
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(800, 450);
        this.Controls.Add(this._linePanel);
        this.Controls.Add(this._levelEditor);
        this.Controls.Add(this._comboBox);
        this.Controls.Add(this._propertyGrid);
        this.Controls.Add(this._statusStrip);
        this.Controls.Add(this._menuStrip);
        this.Icon = Properties.Resources.icon;
        this.MainMenuStrip = this._menuStrip;
        this.MinimumSize = new System.Drawing.Size(600, 400);
        this.Name = "LevelEditorForm";
        this.Text = "Golems Level Editor";
        this._menuStrip.ResumeLayout(false);
        this._menuStrip.PerformLayout();
        this._statusStrip.ResumeLayout(false);
        this._statusStrip.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
