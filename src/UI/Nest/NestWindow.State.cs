using System.Diagnostics;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>猫窝：单例、页面状态、子视图与计时器的装配。</summary>
public sealed partial class NestWindow : Form
{
    // ---------- 设计口径（dip / 毫秒）----------
    /// <summary>悬停切换的引导段：停够这么久才开始走进度线。</summary>
    private const int DwellLeadMs = 300;
    /// <summary>默认面板高（dip），与配置里的默认弹出/固定高度一致。</summary>
    private const int HeightDip = 610;
    /// <summary>
    /// This width is also the floor in CurWidthDip. A configured width below it is raised to it.
    /// </summary>
    private const int WidthDip = 377;
    private const int RecentRowH = 44;
    private const int RowGap = 0;
    /// <summary>「最近」标题行高（dip）。</summary>
    private const double RecentTitleH = 24;
    /// <summary>吸顶条带高（dip）。</summary>
    private const int BandDip = 34;
    /// <summary>贴边时至少露在工作区内的宽度（dip）。</summary>
    private const int MinCaptionVisibleDip = 55;
    /// <summary>分组条末尾「+」的悬停序号（与页签序号不相交）。</summary>
    private const int PlusIndex = 9999;
    private const double ToastMs = 1600;
    /// <summary>弹出弹簧的角频率：2.5π / 0.2s。</summary>
    private const double ShowSpringOmega = 2.5 * Math.PI / 0.2;
    private const double ShowSettleMs = 220;

    // ---------- 单例 ----------
    private static NestWindow? _instance;

    /// <summary>全局唯一的猫窝窗口；关掉或释放后下次取用时重建。</summary>
    public static NestWindow Instance
    {
        get
        {
            // The window is rebuilt once the old one is disposed. Promo windows are never stored
            // here.
            if (_instance == null || _instance.IsDisposed) _instance = new NestWindow();
            return _instance;
        }
    }

    internal static ZenithConfig NestCfg => ConfigurationService.CurrentConfig;

    private void SaveNestConfig()
    {
        // A failed save is only logged. The in-memory config keeps the change.
        try { ConfigurationService.Save(NestCfg); }
        catch (Exception ex) { FeelLog("猫窝配置保存失败：" + ex.Message); }
    }

    // ---------- 页面状态（跨实例共享：重建窗口后仍回到上次的页）----------
    private static bool _showBoxes;
    private static int _recentKind;           // 0 = 文件夹 1 = 文件 2 = 程序
    private static (bool Pinned, bool Visible, int PopW, int PopH, int PinW, int PinH, int PinX, int PinY, string? Screen)? _startSnap;
    private static bool _rowLogOn;
    private static Bitmap? _filesIcon;
    private static Font? _pillBold, _segFont, _segFontBold, _boxBottomFont;
    private static List<double>? _feelPaints, _feelTicks;
    /// <summary>
    /// This field is static, so while it is set it overrides the scale of every NestWindow,
    /// including the singleton.
    /// </summary>
    private static double? _promoScale;
    private static double? _forcedScale;
    /// <summary>
    /// A separate flag is needed because a null _forcedScale is a valid result meaning "not
    /// forced".
    /// </summary>
    private static bool _forcedScaleLoaded;

    private NestMode _mode = NestMode.Popover;
    private bool _promo;

    // ---------- 子视图 ----------
    private readonly NestFolder _folder;
    private readonly NestFavGrid _grid;
    private readonly NestBoxList _boxList;
    private readonly NestBoxPage _boxPage;
    private readonly NestTodoPage? _todoPage;
    private readonly NestTrayStrip? _trayStrip;
    private readonly TextBox _txtSearch;
    private readonly ToolTip _tip = new();
    private NestChrome? _chrome;
    private TextBox? _renameBox;

    // ---------- 数据 ----------
    private string _activeGroup = "常用";
    private readonly List<NestRow> _rows = new();
    private List<RecentFolderItem> _recentFolders = new();
    private List<FileEntry>? _recentFilesCache;
    private List<RecentProgramItem>? _recentProgramsCache;
    private long _recentFilesAt, _recentProgramsAt;
    private bool _filesLoading, _programsLoading;
    private TileWindow? _openBox, _flyoutTile, _pendingFlyoutTile, _hoverBoxTile, _debugCreated;

    // ---------- 布局（像素，UpdateLayoutAndSize / OnPaint 每次重算）----------
    private readonly NestTokens.Scroller _pageScroll = new();
    private Rectangle _filesHeaderRect, _pinHeaderRect, _searchRect, _searchBtnRect, _menuRect, _tabContainer,
        _listRect, _allRect, _plusRect, _pageBackRect, _pageTitleRect, _clearRect, _pinGhostRect, _recentTitleRect;
    /// <summary>
    /// Four page rects and three segment rects match pages 0–3 and _recentKind 0–2.
    /// </summary>
    private readonly Rectangle[] _pageRects = new Rectangle[4];
    private readonly Rectangle[] _segRects = new Rectangle[3];
    private readonly List<Rectangle> _groupTabRects = new();
    private readonly List<string> _groupTabNames = new();
    private int _pageTop, _gridY, _gridContentH, _recentTitleY, _listY, _listCap = 30, _rowsContentH, _tabScroll;
    private int[] _rowTop = Array.Empty<int>();
    private string?[] _rowHeader = Array.Empty<string?>();
    private bool _stickyTitle;
    private string? _tabEnsuredFor;
    private string? _dropHint;

    // ---------- 交互 ----------
    private int _selRow = -1, _hoverRow = -1, _hoverGroup = -1, _hoverHeader = -1, _hoverSeg = -1, _hoverPage = -1, _pressBtn = -1;
    private bool _hoverAll, _hoverPin, _hoverSearch, _pageDragOver;
    private readonly float[] _btnHoverT = new float[3];
    private int _dwellKey = -1, _dwellStartTick, _dwellFadeKey = -1;
    private Point _dwellAnchor;
    private float _dwellFade, _dwellFadeProg;
    private float _segL = float.NaN, _segR, _segLV, _segRV;
    private int _segTargetIdx = -1;
    private System.Windows.Forms.Timer? _animTimer, _segTimer;

    // ---------- 搜索 ----------
    private bool _searching;
    private float _searchT, _searchFrom, _searchTarget;
    private long _searchAnimStart;
    private readonly System.Windows.Forms.Timer _searchTimer = new() { Interval = 16 };

    // ---------- 显示 / 收起 / 固定 ----------
    private bool _fadingOut, _fromTop, _morphHide, _noActivateNext;
    private int _showToX, _showToY, _slideDx, _slideDy, _showFrames, _debugStallTick;
    private long _lastHideTick;
    private readonly Stopwatch _showClock = new(), _hideClock = new(), _toastClock = new(), _pinClock = new();
    private VsyncDriver? _vsync;
    private bool _sizeMoving, _moveOnly;
    private Size _moveStartSize;
    private int _ncDownHit;
    private bool _toastOn, _pinFading;
    private string _toastText = "";
    private readonly System.Windows.Forms.Timer _fxTimer = new() { Interval = 16 };

    // ---------- 背景 ----------
    private Bitmap? _baseBg;
    private Size _baseSize;
    private bool _baseDirty = true;
    private int _skinVersionSeen = -1;
    private double _glassLum;
    private int _glassExtra;

    // ---------- 收纳盒：预热 / 悬停预备 / flyout ----------
    private bool _boxWarmDone;
    private int _boxWarmRetry;
    private readonly System.Windows.Forms.Timer _boxWarmTimer = new() { Interval = 900 };
    private readonly System.Windows.Forms.Timer _folderHoverTimer = new() { Interval = 260 };
    private readonly System.Windows.Forms.Timer _prepTimer = new() { Interval = 10 };
    private double _prepMaxBlockMs;
    private int _prepSliceCount;
    private bool _prepLogged;
    private readonly System.Windows.Forms.Timer _flyoutWatch = new() { Interval = 200 };
    private bool _flyoutWatchArmed;

    private NestWindow()
    {
        // All painting goes through OnPaint into a back buffer, which avoids background-erase
        // flicker. ResizeRedraw repaints the window on every size change.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        // WinForms auto-scaling is off because all sizes come from S().
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        KeyPreview = true;
        AllowDrop = true;
        // This must be set here for the initial Popover mode. EnterMode(Popover) returns early
        // because _mode already equals Popover.
        TopMost = true;
        Text = "猫窝";
        BackColor = Color.FromArgb(255, NestTokens.Panel);
        // At 144 DPI the factor is 1.5, so 377 × 1.5 = 565.5 rounds to even, 566, and 610 × 1.5 =
        // 915.
        Size = new Size(S(WidthDip), S(HeightDip));

        _txtSearch = new TextBox { BorderStyle = BorderStyle.None, Visible = false, TabStop = false };
        // Text changes made while search is closed never trigger a search.
        _txtSearch.TextChanged += (_, _) => { if (_searching) OnSearchChanged(); };
        _txtSearch.KeyDown += TxtSearch_KeyDown;

        _grid = new NestFavGrid { Visible = false };
        _grid.ItemActivated += OnFavActivated;
        _grid.ItemRightClicked += OnFavRightClicked;
        _grid.WheelScrolled += HandlePageWheel;
        _grid.SelectedRowChanged += EnsureGridRowVisible;

        _boxList = new NestBoxList { Visible = false };
        _boxList.BoxClicked += OnBoxClicked;
        _boxList.BoxRightClicked += OnBoxRightClicked;
        _boxList.NewBoxRequested += CreateBoxInNest;
        _boxList.HoverTileChanged += OnBoxHoverTileChanged;
        _boxList.BoxDraggedOut += OnBoxDraggedOut;

        _boxPage = new NestBoxPage { Visible = false };
        _boxPage.ItemOpened += OnBoxItemOpened;
        _boxPage.PathOpened += OnBoxPathOpened;
        _boxPage.ItemRightClicked += OnPageItemRightClicked;
        _boxPage.DragHoverChanged += OnPageDragHover;

        _todoPage = new NestTodoPage { Visible = false };
        _todoPage.PaintBackground = PaintPageBackground;
        _todoPage.OpenTodoCenter += () => { HideNest(); TodoCenterWindow.OpenFromAnywhere(); };

        _trayStrip = new NestTrayStrip { Visible = false };
        _trayStrip.FileOpened += p => { if (Directory.Exists(p)) OpenRecentFolder(p, null); else OpenFile(p); };

        _folder = new NestFolder { Visible = false };
        _folder.ItemActivated += OnFolderItemActivated;
        _folder.ItemRightClicked += OnFolderItemRightClicked;

        // 文件夹详图在最上层，其余按页互斥显示。
        Controls.Add(_folder);
        Controls.Add(_txtSearch);
        Controls.Add(_grid);
        Controls.Add(_boxList);
        Controls.Add(_boxPage);
        Controls.Add(_todoPage);
        Controls.Add(_trayStrip);
        // The folder view was added first, which puts it at the bottom of the z-order.
        // BringToFront lifts it above the page controls.
        _folder.BringToFront();

        _fxTimer.Tick += (_, _) => FxTick();
        _searchTimer.Tick += SearchTimer_Tick;
        _boxWarmTimer.Tick += (_, _) => WarmBoxPage();
        _folderHoverTimer.Tick += (_, _) => PrewarmHoveredBox();
        _prepTimer.Tick += (_, _) => PrepTimerTick();
        _flyoutWatch.Tick += FlyoutWatch_Tick;
        // The scroller can still fire after the window is disposed. This guard prevents layout and
        // invalidation on a dead control.
        _pageScroll.Changed += () => { if (!IsDisposed) { ApplyPageScroll(); Invalidate(); } };

        // These static events hold a reference to this window. Dispose must remove each handler
        // added here.
        FavStore.Changed += OnStoreChanged;
        RecentFolders.Changed += OnStoreChanged;
        NestBoxes.Changed += OnBoxesChanged;
        NestBoxes.RevealRequested += OnRevealRequested;
        NestBoxes.NestShouldHide += OnNestShouldHide;
        TrayStore.Changed += OnTrayChanged;

        // This runs last, after every subview exists, because loading data touches them.
        ReloadData();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            FavStore.Changed -= OnStoreChanged;
            RecentFolders.Changed -= OnStoreChanged;
            NestBoxes.Changed -= OnBoxesChanged;
            NestBoxes.RevealRequested -= OnRevealRequested;
            NestBoxes.NestShouldHide -= OnNestShouldHide;
            TrayStore.Changed -= OnTrayChanged;
            StopVsync();
            _fxTimer.Dispose(); _searchTimer.Dispose(); _boxWarmTimer.Dispose();
            _folderHoverTimer.Dispose(); _prepTimer.Dispose(); _flyoutWatch.Dispose();
            _animTimer?.Dispose(); _segTimer?.Dispose();
            _pageScroll.Dispose();
            _tip.Dispose();
            _chrome?.Dispose();
        }
        base.Dispose(disposing);
    }

    // ---------- 缩放 ----------

    /// <summary>dip → 像素（调试/宣传缩放优先于窗口 DPI）。</summary>
    internal int S(double v) => (int)Math.Round(v * (DebugUiScale() ?? MonoDpi.Of(this) / 96.0));

    /// <summary>强制缩放：宣传截图时的倍率，或与盒子共用的 %LocalAppData%\ZenithWorkspace\ui_scale.txt（0.5~4，进程内只读一次）。</summary>
    internal static double? DebugUiScale()
    {
        // The promo scale wins over the file. The file is read at most once per process, and the
        // flag is set before the read, so a failed or edited file takes effect only after a
        // restart.
        if (_promoScale.HasValue) return _promoScale;
        if (_forcedScaleLoaded) return _forcedScale;
        _forcedScaleLoaded = true;
        try
        {
            string f = Path.Combine(FeelDir, "ui_scale.txt");
            // Invariant culture means "1.5" parses on any locale. A value outside 0.5–4 is ignored
            // and the DPI factor is used.
            if (File.Exists(f)
                && double.TryParse(File.ReadAllText(f).Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v)
                && v >= 0.5 && v <= 4)
                _forcedScale = v;
        }
        catch { }
        return _forcedScale;
    }

    /// <summary>
    /// Before the handle exists, the screen is taken from Location.
    /// </summary>
    private Screen ScreenOfWindow() => IsHandleCreated ? Screen.FromHandle(Handle) : Screen.FromPoint(Location);

    private int CurWidthDip() => Math.Max(WidthDip, _mode == NestMode.Pinned ? NestCfg.NestPinWidthDip : NestCfg.NestPopWidthDip);

    /// <summary>
    /// The height floor is 377 dip, whatever the config says.
    /// </summary>
    private int CurHeightDip() => Math.Max(377, _mode == NestMode.Pinned ? NestCfg.NestPinHeightDip : NestCfg.NestPopHeightDip);

    /// <summary>「常用」页（分组条 + 收藏网格 + 刚用过）。</summary>
    private bool FavPage => !_showBoxes && _page == NestPage.Fav;

    /// <summary>结果行区可见：常用/最近页，或任一非收纳盒页上正在搜索。</summary>
    private bool RowsVisible => !_showBoxes && (_searching || _page != NestPage.Todo);

    /// <summary>窗口的清底背景图：子页按自己的位置从中裁取做淡出底。</summary>
    internal Bitmap? BaseBackdrop => _baseBg;

    private void EnterMode(NestMode mode)
    {
        if (_mode == mode) return;
        _mode = mode;
        // 浮动 = 置顶小窗，点别处收起；固定 = 普通窗口，跟别的窗口一样层叠。
        TopMost = mode == NestMode.Popover;
        _baseDirty = true;
        Invalidate();
    }

    /// <summary>开搜索框（不带起始文字）。</summary>
    private void OpenSearch() => OpenSearch("");

    /// <summary>待办页的底：按页在窗口里的位置从清底背景图裁取。</summary>
    private void PaintPageBackground(Graphics g, Rectangle r)
    {
        if (_baseBg == null || _todoPage == null) { g.Clear(NestTokens.Panel); return; }
        g.DrawImage(_baseBg, r, new Rectangle(_todoPage.Left + r.X, _todoPage.Top + r.Y, r.Width, r.Height), GraphicsUnit.Pixel);
    }

    // ---------- 收藏网格 ----------

    private void OnFavActivated(FavItem fav, Rectangle? iconScreen)
    {
        FavStore.RecordOpen(fav.Path);
        // A box path reveals its tile instead of opening a file. If no tile is found, nothing
        // happens.
        if (BoxFav.IsBoxPath(fav.Path))
        {
            var tile = BoxFav.Find(fav.Path);
            if (tile != null) OnRevealRequested(tile);
            return;
        }
        if (Directory.Exists(fav.Path)) OpenRecentFolder(fav.Path, iconScreen);
        else OpenFile(fav.Path);
    }

    private void OnFavRightClicked(FavItem fav, Point screen)
    {
        var row = new NestRow { Kind = RowKind.Fav, Fav = fav, FullPath = fav.Path, Title = fav.DisplayName };
        ShowRowContextMenu(row, PointToClient(screen));
    }

    // ---------- 拖文件到「常用」：收进当前分组 ----------

    private static string[]? DroppedPaths(DragEventArgs e) =>
        e.Data?.GetData(DataFormats.FileDrop) as string[];

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Drops are accepted only on the Fav page with search closed. The decision made here is
        // kept in _dropHint for DragOver and DragDrop.
        bool ok = FavPage && !_searching && e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effect = ok ? DragDropEffects.Link : DragDropEffects.None;
        _dropHint = ok ? "松手收藏到「" + _activeGroup + "」" : null;
        Invalidate();
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effect = _dropHint != null ? DragDropEffects.Link : DragDropEffects.None;
        if (_dropHint != null) AutoScrollForDrag(e.Y);
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        if (_dropHint == null) return;
        _dropHint = null;
        Invalidate();
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        bool accept = _dropHint != null;
        _dropHint = null;
        // A path is skipped only if it already exists, compared case-insensitively, in the active
        // group. The same path may still sit in other groups.
        if (accept && DroppedPaths(e) is { Length: > 0 } paths)
        {
            foreach (var p in paths)
                if (!FavStore.GetAll().Any(x => string.Equals(x.Path, p, StringComparison.OrdinalIgnoreCase)
                                                && string.Equals(x.Group, _activeGroup, StringComparison.OrdinalIgnoreCase)))
                    FavStore.Add(p, null, null, _activeGroup);
            ReloadData();
            UpdateLayoutAndSize();
        }
        Invalidate();
    }
}
