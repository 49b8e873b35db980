/*
 * Draws and drives a single-row file-browser toolbar as one owner-painted control. The row holds
 * back and forward buttons, a title that turns into a path editor, a split toggle, a three- or
 * four-cell view switcher with a sliding thumb, a sort button and a search field whose width
 * animates. LayoutItems turns the control's current width into rectangles; OnPaint draws from
 * those rectangles, and HitPart maps mouse points back to a Part, so any change to size, text or
 * focus must re-run layout before the next paint. Mouse handlers only raise events, and the owner
 * answers by setting ViewIndex, SplitOn or the enabled flags. One 15 ms timer drives both the
 * thumb and search-width tweens, a second timer delays hover tips shown in a layered window, and a
 * static promo path renders the toolbar offscreen to bitmaps.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 对标 Finder 的单行工具栏（整条背景，非按钮条）。
/// 元素：后退 | 前进 | 标题 | 并排 | 图标｜列表｜分栏｜看板（一体视图切换）| ≡ | 搜索框。
/// 点标题进入路径编辑，拖动标题则拖动窗口。
/// 布局按控件实宽计算；焦点时搜索框加宽（动效 150ms ease-out）。
/// </summary>
internal sealed class FinderToolbar : Control
{
    /// <summary>
    /// Read by ReducedMotion with SPI_GETCLIENTAREAANIMATION; the call writes the system's
    /// client-area animation setting into the bool passed by ref.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    private static extern bool SystemParametersInfo(int uiAction, int uiParam, ref bool pvParam, int fWinIni);

    /// <summary>
    /// GetFocus and GetClassName let OnFormKeyDown see whether keyboard focus sits in some other
    /// edit control before it takes Ctrl+F.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetFocus")]
    private static extern nint GetFocus();

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder buf, int max);

    private const int SPI_GETCLIENTAREAANIMATION = 0x1042;

    /// <summary>
    /// Raised on mouse-down over the split button; the toolbar does not flip SplitOn itself, so the
    /// highlight only changes once the owner sets SplitOn.
    /// </summary>
    public event Action? SplitRequested;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SplitOn
    {
        get => _splitOn;
        // Only repaints; the split highlight is drawn from this flag in OnPaint.
        set { if (_splitOn != value) { _splitOn = value; Invalidate(); } }
    }

    /// <summary>
    /// Raised on mouse-down, and only while the matching BackEnabled or ForwardEnabled flag is
    /// true; a disabled button swallows the click.
    /// </summary>
    public event Action? BackRequested, ForwardRequested;
    public event Action<bool>? ViewModeRequested;      // true = 图标，false = 列表
    /// <summary>
    /// Raised on mouse-up, and only when the release lands on the same cell that was pressed;
    /// ViewModeRequested is also raised, but only for indices 0 and 1.
    /// </summary>
    public event Action<int>? ViewIndexRequested;      // 0 图标 1 列表 2 分栏 3 看板
    public event Action<Point>? MoreRequested;         // 屏幕坐标，弹排列菜单
    /// <summary>
    /// Receives the trimmed text after PathBar.ResolvePath; blank input closes the editor without
    /// raising it.
    /// </summary>
    public event Action<string>? PathSubmitted;        // 地址栏回车
    public event Action? DoubleClickBlank;             // 双击空白区（缩放）
    // 右键标题：给「复制路径」等标题上下文操作，参数为屏幕坐标。
    public event Action<Point>? TitleContextRequested;

    /// <summary>
    /// _search is re-positioned inside _rSearch by every layout pass; _pathEdit stays hidden until
    /// BeginPathEdit, and its Visible flag serves as the edit-mode switch that paint, hit testing
    /// and tips all check.
    /// </summary>
    private readonly TextBox _search, _pathEdit;

    public TextBox SearchBox => _search;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool BackEnabled
    {
        get => _backEnabled;
        set { if (_backEnabled == value) return; _backEnabled = value; Invalidate(); }
    }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ForwardEnabled
    {
        get => _forwardEnabled;
        set { if (_forwardEnabled == value) return; _forwardEnabled = value; Invalidate(); }
    }

    /// <summary>兼容旧调用：等价于 ViewIndex 0/1。</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool GridView
    {
        get => _viewIndex == 0;
        // Setting false always selects list (1), even when the current view is column or board;
        // for example ViewIndex 3 followed by GridView = false gives 1.
        set => ViewIndex = value ? 0 : 1;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public int ViewIndex
    {
        get => _viewIndex;
        set
        {
            // Out-of-range values are clamped, so 7 becomes 3 and -2 becomes 0. Index 3 is
            // accepted even when the board cell is hidden; paint then skips the thumb and
            // StartThumbAnim snaps instead of sliding.
            value = Math.Clamp(value, 0, 3);
            if (_viewIndex == value) return;
            _viewIndex = value;
            _gridView = value == 0;
            StartThumbAnim(value);
            Invalidate();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool BoardAvailable
    {
        get => _boardAvailable;
        // The segment width depends on the cell count, so the whole row is laid out again: at
        // scale 1 it is 2*2 + 32*3 = 100 with three cells and 132 with four.
        set { if (_boardAvailable == value) return; _boardAvailable = value; LayoutItems(); }
    }

    private int SegCount => _boardAvailable ? 4 : 3;

    /// <summary>
    /// Pressed visuals need both _down and _hover to equal the same part, so dragging off a held
    /// button drops its pressed look until the pointer returns.
    /// </summary>
    private Part _hover, _down;
    private int _viewIndex = 1;       // 0 图标 1 列表 2 分栏 3 看板
    private bool _gridView;           // 兼容
    private bool _backEnabled, _forwardEnabled;
    private bool _boardAvailable;
    private bool _splitOn;
    /// <summary>
    /// Set by a left press on the title; OnMouseMove turns it into a window drag past the drag
    /// threshold, and OnMouseUp turns it into path editing.
    /// </summary>
    private bool _titlePending;                       // 标题单击点下（可能转拖动）
    private Point _downPt;
    private string _title = "", _path = "";
    /// <summary>
    /// Set only by the promo render; it hides the Ctrl F keycap and keeps the field wide without
    /// taking real focus.
    /// </summary>
    private bool _promoFocus;        // 演示态：搜索框外观聚焦，不抢真实键盘焦点
    /// <summary>
    /// The form whose KeyDown is hooked for Ctrl+F, kept so the handler can be removed when the
    /// parent changes or the control is disposed.
    /// </summary>
    private Form? _hookForm;

    private Rectangle _rBack, _rForward, _rTitleText, _rTitleArea, _rEditField, _rSeg, _rMore,
                      _rSearch, _rKeycap, _rSplit;
    /// <summary>
    /// Always four slots; cells past SegCount stay Rectangle.Empty, so hit testing never matches a
    /// hidden board cell.
    /// </summary>
    private readonly Rectangle[] _rCells = new Rectangle[4];
    /// <summary>
    /// A single timer serves both tweens; AnimTick stops it once neither is running.
    /// </summary>
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 15 };       // 约 60Hz
    private readonly System.Windows.Forms.Timer _tipTimer = new() { Interval = TipDelayMs };  // 悬停延迟
    private TipWindow? _tipWin;
    private Part _tipPart;
    /// <summary>
    /// Clock time until which a new hover shows its tip at once, so sweeping across the row after
    /// one tip skips the 500 ms delay.
    /// </summary>
    private long _tipWarmUntil;                                     // 刚关掉一个 tip 时的预热窗口

    // 拇指位置：从 _thumbFrom 缓动到 _thumbTo，_thumbPos 为当前值。
    private float _thumbPos = 1, _thumbFrom = 1, _thumbTo = 1;
    /// <summary>
    /// -1 means no thumb tween is running; AnimTick and OnPaint both test for a non-negative start
    /// time.
    /// </summary>
    private long _thumbT0 = -1;
    /// <summary>
    /// Search width in design units; LayoutItems multiplies it by K, so a width of 180 becomes 270
    /// pixels at scale 1.5.
    /// </summary>
    private float _searchWdip = SearchW, _searchFrom = SearchW, _searchTo = SearchW;
    private long _searchT0 = -1;
    /// <summary>
    /// One static clock shared by every toolbar and by the tip warm window, so all time values
    /// compare in the same milliseconds.
    /// </summary>
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>
    /// SegGlyphs and SegParts are parallel arrays indexed by view index: 0 grid, 1 list, 2 column,
    /// 3 board.
    /// </summary>
    private static readonly string[] SegGlyphs = ["grid", "list", "column", "board"];
    private static readonly Part[] SegParts = [Part.Grid, Part.List, Part.Column, Part.Board];

    public FinderToolbar()
    {
        // Every pixel is painted in OnPaint with double buffering, and ResizeRedraw repaints the
        // whole row on a size change because every rectangle moves.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        _search = new TextBox { BorderStyle = BorderStyle.None, PlaceholderText = "搜索" };
        // Escape clears the text; the TextChanged handler below then shrinks the field again if it
        // no longer has focus.
        _search.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _search.Text = ""; } };
        // Finder 行为：焦点到来加宽；失焦且为空时收回
        _search.GotFocus  += (s, e) => { AnimateSearch(SearchWFocused); LayoutItems(); };
        // The field shrinks on focus loss only when empty; with text in it, it stays at the
        // focused width.
        _search.LostFocus += (s, e) => { if (_search.Text.Length == 0) AnimateSearch(SearchW); LayoutItems(); };
        _search.TextChanged += (s, e) =>
        {
            // 有文字就保持加宽
            if (_search.Text.Length > 0) AnimateSearch(SearchWFocused);
            else if (!_search.Focused) AnimateSearch(SearchW);
            // Showing or hiding the keycap changes the text box's right edge, so layout runs on
            // every text change.
            LayoutItems();  // Ctrl F 角标随之显隐
        };

        _pathEdit = new TextBox { BorderStyle = BorderStyle.None, Visible = false };
        _pathEdit.KeyDown += (s, e) =>
        {
            // The text is read before EndPathEdit hides the box. Blank input just closes the
            // editor, while other input is resolved and then submitted.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                var p = _pathEdit.Text.Trim();
                EndPathEdit();
                if (p.Length > 0)
                    PathSubmitted?.Invoke(PathBar.ResolvePath(p));
            }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; EndPathEdit(); }
        };
        // Any focus loss closes the editor and discards the text; only Enter submits.
        _pathEdit.LostFocus += (s, e) => EndPathEdit();
        _anim.Tick += (s, e) => AnimTick();
        // One-shot timer: it stops itself, and ShowTip re-checks that the pointer is still on a
        // part.
        _tipTimer.Tick += (s, e) => { _tipTimer.Stop(); ShowTip(_hover); };
        Controls.Add(_search);
        Controls.Add(_pathEdit);
        // Sets colors and fonts and runs a first layout; the layout returns early until the
        // control has a non-zero size.
        ApplyTheme();
    }

    /// <summary>
    /// The form's KeyDown handler is detached here, so the form no longer keeps a reference to a
    /// disposed toolbar.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _anim.Dispose();
            _tipTimer.Dispose();
            try { _tipWin?.Dispose(); } catch { }
            _tipWin = null;
            if (_hookForm is not null) { _hookForm.KeyDown -= OnFormKeyDown; _hookForm = null; }
        }
        base.Dispose(disposing);
    }

    private static readonly object _fontLock = new();
    /// <summary>
    /// Fonts are shared by every toolbar for the life of the process and are never disposed here,
    /// so callers must not dispose what UiFont returns. The key is the size times 100, the style
    /// and the promo scale times 100, so 10.5 px maps to 1050.
    /// </summary>
    private static readonly Dictionary<(int Size100, FontStyle St, int Mode), Font> _fonts = new();
    // 演示倍率下按像素出字；平时把设计 px 折成 pt，交给系统按 DPI 缩放。
    private float K => (float)FinderTheme.Ui(MonoDpi.Of(this));
    /// <summary>
    /// Rounds a design-pixel value at the control's DPI scale; at scale 1.25, S(14) = 17.5, which
    /// rounds to 18.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * FinderTheme.Ui(MonoDpi.Of(this)));

    /// <summary>
    /// With a promo scale the font is built in exact pixels (13 px at scale 2 gives 26 px).
    /// Otherwise px * 0.75 gives points at 96 DPI (13 px gives 9.75 pt), and the system scales
    /// points for DPI itself.
    /// </summary>
    private static Font UiFont(float px, FontStyle st)
    {
        var scale = FinderTheme.PromoScale;
        var key = ((int)Math.Round(px * 100), st, (int)Math.Round(scale * 100));
        lock (_fontLock)
        {
            if (_fonts.TryGetValue(key, out var f)) return f;
            var fam = FinderTheme.Body.FontFamily.Name;
            f = scale > 0
                ? new Font(fam, (float)(px * scale), st, GraphicsUnit.Pixel)
                : new Font(fam, px * 0.75f, st, GraphicsUnit.Point);
            _fonts[key] = f;
            return f;
        }
    }
    // 标题 15 粗 / 字段文字 13 / keycap 10.5。缓存复用，
    // DrawString 每帧不再新建 Font
    private static Font TitleFont   => UiFont(15, FontStyle.Bold);
    /// <summary>
    /// Each access goes through the cache lookup under the lock, so calling these during paint
    /// creates no new Font objects.
    /// </summary>
    private static Font FieldFont   => UiFont(13, FontStyle.Regular);
    private static Font KeycapFont  => UiFont(10.5f, FontStyle.Regular);

    // ——— 布局几何（全部来自控件实宽）———
    private const int RowH = 28;        // 工具栏行高
    /// <summary>
    /// All geometry constants are in design pixels and go through S() or K before use.
    /// </summary>
    private const int CellW = 32;       // 视图分段格宽
    private const int SlotPad = 2;
    private const int SlotRadius = 8;
    private const int ThumbRadius = 6;
    private const int BtnRadius = 7;
    private const int FieldRadius = 8;
    private const int Glyph = 16;       // 图标
    private const float Stroke = 1.5f;  // 描边宽
    private const int SearchW = 180;
    private const int SearchWFocused = 260;  // 聚焦加宽
    /// <summary>
    /// Shared by the thumb and search tweens, and used as the settle delay in the promo render.
    /// </summary>
    private const int AnimMs = 150;          // focus/thumb 动效时长
    private const int TipDelayMs = 500;      // 悬停延迟
    private const int TipWarmMs = 400;       // tip 关闭后的预热，扫过工具栏整行不重复等待

    /// <summary>
    /// Both text boxes take the field colors and font. Layout then runs again because a new font
    /// changes PreferredHeight, which sets the text box bounds.
    /// </summary>
    public void ApplyTheme()
    {
        foreach (var tb in new[] { _search, _pathEdit })
        { tb.BackColor = FinderTheme.Field; tb.ForeColor = FinderTheme.Text; tb.Font = FieldFont; }
        BackColor = FinderTheme.Content;
        LayoutItems();
        Invalidate();
    }

    /// <summary>
    /// Null turns into an empty string; layout re-measures the title, and with an empty title
    /// neither the title capsule nor its hit area exist.
    /// </summary>
    public void SetLocation(string title, string path)
    {
        _title = title ?? "";
        _path = path ?? "";
        LayoutItems();
    }

    /// <summary>
    /// 进入路径编辑：标题胶囊原地变为处于编辑状态的地址栏。
    /// </summary>
    public void BeginPathEdit()
    {
        // A second call while already editing only refocuses, keeping whatever the user has typed.
        if (_pathEdit.Visible) { _pathEdit.Focus(); return; }
        HideTip(warm: false);
        _pathEdit.Text = _path;
        var padH = S(8);    // 左右文字内缩
        // The editor is 377 design px wide, capped at the title area with a floor of 144. A 500 px
        // area gives 377 and a 100 px area gives 144, which then overhangs the right cluster.
        int editW = Math.Min(S(377), _rTitleArea.Width);
        if (editW < S(144)) editW = S(144);    // 最小宽度
        _rEditField = new Rectangle(_rTitleArea.X, _rTitleArea.Y, editW, _rTitleArea.Height);
        var ph = _pathEdit.PreferredHeight;
        // The text box is inset by padH on each side and centered vertically in the capsule; paint
        // fills the capsule behind it.
        _pathEdit.Bounds = new Rectangle(
            _rEditField.X + padH, _rEditField.Y + (_rEditField.Height - ph) / 2,
            Math.Max(0, editW - padH * 2), ph);
        _pathEdit.Visible = true;
        _pathEdit.Focus();
        _pathEdit.SelectAll();
        Invalidate();
    }

    private void EndPathEdit()
    {
        // Guarded because hiding the focused text box can raise LostFocus, which calls here again.
        if (!_pathEdit.Visible) return;
        _pathEdit.Visible = false;
        Invalidate();
    }

    public void FocusSearch()
    {
        // The field is hidden when the window is too narrow, and then Ctrl+F and clicks do
        // nothing.
        if (!_search.Visible) return;
        _search.Focus();
        _search.SelectAll();
    }

    /// <summary>Ctrl F 角标：聚焦 / 演示聚焦 / 非空时隐藏。</summary>
    private bool KeycapVisible =>
        !_search.Focused && !_promoFocus && _search.Text.Length == 0;

    /// <summary>
    /// 按控件实宽计算各部件矩形：左锚 后退/前进、标题随后，右锚 并排|视图|≡|搜索。
    /// 窗口变窄时搜索框先收窄，放不下就隐藏；标题保留最小宽度。
    /// </summary>
    private void LayoutItems()
    {
        int W = Width, H = Height;
        // Layout runs before the control has a size, for example from the constructor; the early
        // return keeps the old rectangles.
        if (W <= 0 || H <= 0) return;
        int rowH = S(RowH);
        int midY = (H - rowH) / 2;
        int group = S(14);

        // Back and forward are anchored at the left; everything else is measured from leftEdge and
        // rightEdge.
        _rBack = new Rectangle(group, midY, rowH, rowH);
        _rForward = new Rectangle(_rBack.Right + S(2), midY, rowH, rowH);
        int leftEdge = _rForward.Right + S(4);          // 标题左锚
        int rightEdge = W - S(8);                       // 内容右缘

        int tgap = S(8);
        int segCount = SegCount;
        int pad = S(2);
        int cellW = S(CellW);
        int segW = pad * 2 + cellW * segCount;
        int cellH = rowH;
        int splitW = rowH, moreW = rowH;
        int editMin = S(120);
        // 留给搜索框的宽度：总宽减去标题最小宽与右簇其余部件
        int remainW = rightEdge - leftEdge - editMin - S(13) - (segW + tgap + splitW + tgap + moreW + tgap);
        int searchW = (int)Math.Round(_searchWdip * K);
        // Below 120 px the field hides entirely rather than shrinking further.
        bool showSearch = remainW >= S(120);
        int sw2 = showSearch ? Math.Min(searchW, remainW) : 0;

        var cap = rightEdge;
        // Visible is written only when it changes, to avoid extra focus and layout churn in the
        // child control.
        if (_search.Visible != showSearch) _search.Visible = showSearch;
        if (showSearch)
        {
            _rSearch = new Rectangle(cap - sw2, midY, sw2, rowH);
            cap = _rSearch.Left - tgap;
            // Ctrl F 角标：按展示串 "Ctrl F" 量宽
            var keyW = TextRenderer.MeasureText("Ctrl F", KeycapFont,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width + S(8);
            int glyphS = S(Glyph);
            _rKeycap = new Rectangle(
                _rSearch.Right - S(6) - keyW, _rSearch.Y + (rowH - glyphS) / 2, keyW, glyphS);
            bool narrow = sw2 < S(150);
            // The keycap shows only when the field is unfocused, not promo-focused, empty and at
            // least 150 px wide.
            bool showKey = KeycapVisible && !narrow;  // 搜索框太窄时隐掉给输入文字让位
            if (!showKey) _rKeycap = Rectangle.Empty;
            // The text box starts 30 px in, past the magnifier, and ends 6 px before the keycap or
            // 10 px from the field's right edge.
            int ix = _rSearch.X + S(30), ix2 = showKey ? _rKeycap.Left - S(6) : _rSearch.Right - S(10);
            int fh = _search.PreferredHeight;
            _search.Bounds = new Rectangle(ix, _rSearch.Y + (rowH - fh) / 2, Math.Max(0, ix2 - ix), fh);
        }
        else { _rSearch = Rectangle.Empty; _rKeycap = Rectangle.Empty; }

        // The right cluster is placed right to left from cap: sort button, segments, then split,
        // each followed by a gap, with 13 px kept before the title.
        _rMore = new Rectangle(cap - moreW, midY, moreW, rowH);
        cap = _rMore.Left - tgap;
        _rSeg = new Rectangle(cap - segW, midY, segW, cellH);
        cap = _rSeg.Left - tgap;
        _rSplit = new Rectangle(cap - splitW, midY, splitW, rowH);
        cap = _rSplit.Left - S(13);

        for (int i = 0; i < 4; i++)
            _rCells[i] = i < segCount
                ? new Rectangle(_rSeg.X + pad + cellW * i, _rSeg.Y + pad, cellW, cellH - pad * 2)
                : Rectangle.Empty;

        // The title area takes whatever remains and can be zero width on a very narrow control.
        int titleL = leftEdge, titleR = cap;   // 标题再右不得越过右簇左缘
        _rTitleArea = new Rectangle(titleL, midY, Math.Max(0, titleR - titleL), rowH);
        var titleW = _title.Length > 0 ? TextRenderer.MeasureText(_title, TitleFont).Width : 0;
        // The title capsule is the text width plus 16, covering 8 px insets on both sides, capped
        // at the area. Clicks past it count as blank space and drag the window.
        _rTitleText = new Rectangle(titleL, midY, Math.Min(_rTitleArea.Width, titleW + S(Glyph)), rowH);
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutItems();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // A tip bitmap rendered at the old scale would sit in the wrong place, so it is dropped
        // before the new layout.
        HideTip(warm: false);  // 旧倍率位图几何会错位
        ApplyTheme();          // 字体与布局按新倍率重算
    }

    // ========= 动画 =========

    private static long NowMs => _clock.ElapsedMilliseconds;
    private static float EaseOut(float t)
    {
        // Cubic ease-out: t = 0.5 gives 1 − 0.5³ = 0.875, so most of the motion happens early.
        t = 1 - t;
        return 1 - t * t * t;
    }

    /// <summary>减弱动效（系统设置或演示渲染）：直接到位，不逐帧动画。</summary>
    private static bool ReducedMotion()
    {
        // Promo rendering always counts as reduced motion, so captured frames never catch a tween
        // halfway.
        if (FinderTheme.PromoScale > 0) return true;
        try
        {
            if (!SystemInformation.UIEffectsEnabled) return true;
            var pvParam = true;
            // If the call fails, pvParam keeps its value and the method falls through to false, so
            // animation stays on.
            if (SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref pvParam, 0))
                return !pvParam;
        }
        catch { }
        return false;
    }

    private bool CanAnimate => IsHandleCreated && Visible && !ReducedMotion();

    private void StartThumbAnim(int to)
    {
        // Snaps instead of sliding when animation is off, or when the start or target lies outside
        // the drawn cells, for example when moving to index 3 while the board cell is hidden.
        if (!CanAnimate || to >= SegCount || _thumbPos >= SegCount)
        { _thumbPos = _thumbFrom = _thumbTo = to; _thumbT0 = -1; return; }
        _thumbFrom = _thumbPos; _thumbTo = to;
        _thumbT0 = NowMs;
        _anim.Start();
    }

    private void AnimateSearch(int targetDip)
    {
        // Repeated focus and text events for the same target return here, so they neither restart
        // a running tween nor re-trigger one that has already arrived.
        if (Math.Abs(_searchTo - targetDip) < 0.01f
            && (_searchT0 >= 0 || Math.Abs(_searchWdip - targetDip) < 0.01f)) return;
        _searchTo = targetDip;
        // The snap path lays out directly because no timer tick will follow.
        if (!CanAnimate) { _searchWdip = _searchFrom = targetDip; _searchT0 = -1; LayoutItems(); return; }
        _searchFrom = _searchWdip; _searchT0 = NowMs;
        _anim.Start();
    }

    private void AnimTick()
    {
        var now = NowMs;
        bool live = false;
        if (_thumbT0 >= 0)
        {
            // Progress runs over 150 ms: after 75 ms raw = 0.5, the eased value is 0.875, and a
            // thumb moving from 1 to 2 sits at 1.875.
            float raw = Math.Clamp((now - _thumbT0) / (float)AnimMs, 0, 1);
            _thumbPos = _thumbFrom + (_thumbTo - _thumbFrom) * EaseOut(raw);
            if (raw >= 1) { _thumbPos = _thumbTo; _thumbT0 = -1; }
            else live = true;
            // Only the segment strip is repainted, grown by 3 px so the thumb's offset shadow is
            // included.
            var r = _rSeg; r.Inflate(S(3), S(3));
            Invalidate(r);
        }
        if (_searchT0 >= 0)
        {
            float raw = Math.Clamp((now - _searchT0) / (float)AnimMs, 0, 1);
            _searchWdip = _searchFrom + (_searchTo - _searchFrom) * EaseOut(raw);
            if (raw >= 1) { _searchWdip = _searchTo; _searchT0 = -1; }
            else live = true;
            // A changing search width moves the whole right cluster and the title, so each tick
            // runs a full layout.
            LayoutItems();
        }
        // The timer stops only when neither tween is still running.
        if (!live) _anim.Stop();
    }

    // ========= 图元 =========

    /// <summary>
    /// 按 16 单位坐标矢量绘制（stroke 1.5，round cap/join）。
    /// ox/oy 是图元左上角，u 是单位长度。
    /// </summary>
    private static void DrawGlyph(Graphics g, string kind, float ox, float oy, float u, Color c)
    {
        // The caller's smoothing mode is saved and restored in finally, so glyph drawing never
        // leaks antialiasing into later text drawing.
        var smOld = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(c, Stroke * u)
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
        };
        // Maps a 16-unit glyph coordinate to pixels; with u = 1.5, the point (10, 3.5) lands at ox
        // + 15, oy + 5.25.
        PointF P(float x, float y) => new(ox + x * u, oy + y * u);
        void Line(float x1, float y1, float x2, float y2) => g.DrawLine(pen, P(x1, y1), P(x2, y2));
        void Box(float x, float y, float w, float h, float rad)
        {
            using var p = FinderTheme.Round(new RectangleF(ox + x * u, oy + y * u, w * u, h * u), rad * u);
            g.DrawPath(pen, p);
        }

        try
        {
        // An unrecognized kind draws nothing.
        switch (kind)
        {
            case "back": g.DrawLines(pen, [P(10, 3.5f), P(5.5f, 8), P(10, 12.5f)]); break;
            case "forward": g.DrawLines(pen, [P(6, 3.5f), P(10.5f, 8), P(6, 12.5f)]); break;
            case "grid":
                Box(2, 2, 5, 5, 1.5f); Box(9, 2, 5, 5, 1.5f);
                Box(2, 9, 5, 5, 1.5f); Box(9, 9, 5, 5, 1.5f);
                break;
            case "list":
                // SF Symbol "list.bullet"：小实心点 + 文本线
                using (var dot = new SolidBrush(c))
                    foreach (var ly in new[] { 4f, 8f, 12f })
                        g.FillEllipse(dot, ox + 1.35f * u, oy + (ly - 1.15f) * u, 2.3f * u, 2.3f * u);
                Line(6, 4, 14, 4); Line(6, 8, 14, 8); Line(6, 12, 14, 12);
                break;
            case "column":
                // SF Symbol "rectangle.split.3x1"：外框 + 两根竖分隔
                Box(1.75f, 2.5f, 12.5f, 11, 2);
                Line(6, 2.5f, 6, 13.5f);
                Line(10, 2.5f, 10, 13.5f);
                break;
            case "board":
                // 看板：三列高低不一的卡片
                Box(1.75f, 2.25f, 3.5f, 11.5f, 1.25f);
                Box(6.25f, 2.25f, 3.5f, 7.5f, 1.25f);
                Box(10.75f, 2.25f, 3.5f, 9.75f, 1.25f);
                break;
            // Same outer frame as the column glyph, with one divider at the center.
            case "split":
                Box(1.75f, 2.5f, 12.5f, 11, 2);
                Line(8, 2.5f, 8, 13.5f);
                break;
            case "sort":
                Line(2.5f, 4.5f, 13.5f, 4.5f);
                Line(4.75f, 8, 11.25f, 8);
                Line(6.75f, 11.5f, 9.25f, 11.5f);
                break;
            case "search":
                g.DrawEllipse(pen, ox + 2.5f * u, oy + 2.5f * u, 8.5f * u, 8.5f * u);
                Line(10.3f, 10.3f, 13.5f, 13.5f);
                break;
        }
        }
        finally { g.SmoothingMode = smOld; }
    }

    /// <summary>把图元放进给定矩形（已归一在 16 坐标系里），y 偏移供按压位移。</summary>
    private void DrawGlyphIn(Graphics g, Rectangle rect, string kind, Color color,
                             float dy = 0, int sizeDip = Glyph)
    {
        // The glyph square is centered in rect, and u = size / 16 scales the whole 16-unit
        // drawing; the search icon passes 14 to draw slightly smaller.
        var sz = S(sizeDip);
        var ox = rect.X + (rect.Width - sz) / 2;
        var oy = rect.Y + (rect.Height - sz) / 2;
        DrawGlyph(g, kind, ox, oy + dy, sz / 16f, color);
    }
    private void DrawIconButton(Graphics g, Rectangle rect, string key, Part part, bool enabled)
    {
        var col = enabled ? FinderTheme.Icon : FinderTheme.TextTertiary;
        // Disabled buttons never show hover or pressed fills, only the tertiary glyph color.
        var pressed = enabled && _down == part && _hover == part;
        if (pressed)
            FinderTheme.FillRound(g, rect, S(BtnRadius), FinderTheme.SidebarSelected);
        else if (enabled && _hover == part)
            FinderTheme.FillRound(g, rect, S(BtnRadius), FinderTheme.SidebarHover);
        // A pressed button nudges its glyph down by half a scaled pixel.
        DrawGlyphIn(g, rect, key, col, pressed ? 0.5f * K : 0, Glyph);
    }

    // ========= 拇指（选中分段的玻璃胶囊）=========

    /// <summary>
    /// 选中分段的拇指：扩散投影 → 填充 → 极细描边。
    /// </summary>
    private static void DrawThumb(Graphics g, RectangleF r, float k)
    {
        float corner = 6 * k;
        var shadow = FinderTheme.SegThumbShadow;
        // 扩散投影（y+1，三圈递减）
        float[] spread = [0, .75f, 1.5f], spreadA = [.5f, .3f, .2f];
        // Shadow rings are painted from the outermost inward, each offset 1 px down, so the
        // strongest ring ends up closest to the thumb.
        for (int i = spread.Length - 1; i >= 0; i--)
        {
            var rr = r; rr.Offset(0, 1 * k); rr.Inflate(spread[i] * k, spread[i] * k);
            // Ring alpha is the theme shadow alpha times 0.5, 0.3 or 0.2; a shadow alpha of 40
            // gives 20, 12 and 8.
            FinderTheme.FillRound(g, rr, corner + spread[i] * k, Color.FromArgb((int)Math.Round(shadow.A * spreadA[i]), shadow));
        }
        FinderTheme.FillRound(g, r, corner, FinderTheme.SegThumb);

        // The border path is inset by half the line width so the hairline stays inside the filled
        // shape.
        float lw = 0.5f * k;
        var rc = r; rc.Inflate(-lw / 2, -lw / 2);
        using var border = FinderTheme.Round(rc, Math.Max(0.5f, corner - lw / 2));
        using var bp = new Pen(FinderTheme.SegThumbEdge, lw);
        var smOld = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
        g.DrawPath(bp, border);
        g.SmoothingMode = smOld;
    }

    // ========= 绘制 =========

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // Painting order matters: background, title, search, segment strip, hover fills, thumb,
        // cell glyphs, then the right buttons, and finally the bottom divider.
        g.Clear(FinderTheme.Content);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var k = K;

        // 后退/前进
        DrawIconButton(g, _rBack, "back", Part.Back, _backEnabled);
        DrawIconButton(g, _rForward, "forward", Part.Forward, _forwardEnabled);

        // 标题/地址栏胶囊：编辑态是输入框，非编辑态是可点按钮（悬停出胶囊）
        if (_pathEdit.Visible)
        {
            // In edit mode only the capsule is painted; the child text box draws the text over it.
            FinderTheme.FillRound(g, _rEditField, S(FieldRadius), FinderTheme.Field);
        }
        else if (_title.Length > 0 && _rTitleText.Width > 0)
        {
            if (_hover == Part.Title)
                FinderTheme.FillRound(g, _rTitleText, S(BtnRadius), FinderTheme.SidebarHover);
            // The text rectangle is the capsule inset by 8 on the left with width minus 16,
            // matching the padding added in LayoutItems.
            var r = new Rectangle(_rTitleText.X + S(8), _rTitleText.Y,
                                  Math.Max(0, _rTitleText.Width - S(Glyph)), _rTitleText.Height);
            TextRenderer.DrawText(g, _title, TitleFont, r, FinderTheme.Text,
                                  TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                                  | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        // 搜索框
        if (_rSearch.Width > 0)
        {
            FinderTheme.FillRound(g, _rSearch, S(FieldRadius), FinderTheme.Field);
            DrawGlyphIn(g, new Rectangle(_rSearch.X + S(8), _rSearch.Y, S(Glyph), _rSearch.Height),
                        "search", FinderTheme.TextTertiary, 0, 14);
            if (_rKeycap.Width > 0)
            {
                // The keycap outline is never thinner than one device pixel, and its rectangle is
                // inset by half that width so the stroke stays inside.
                float bw = Math.Max(1, k);   // 至少 1 设备像素
                using var bp = FinderTheme.Round(
                    new RectangleF(_rKeycap.X + bw / 2, _rKeycap.Y + bw / 2,
                                   _rKeycap.Width - bw, _rKeycap.Height - bw),
                    4 * K);
                using var pen = new Pen(FinderTheme.KeycapEdge, bw);
                g.DrawPath(pen, bp);
                TextRenderer.DrawText(g, "Ctrl F", KeycapFont, _rKeycap,
                                      FinderTheme.TextTertiary,
                                      TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                      | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            }
        }

        // 分段容器；格按钮悬停
        int n = SegCount;
        FinderTheme.FillRound(g, _rSeg, S(FieldRadius), FinderTheme.Field);
        // While the thumb slides, the selected cell is not fully covered, so its hover fill is
        // still drawn.
        bool thumbAnimating = _thumbT0 >= 0;
        for (int i = 0; i < n; i++)
        {
            var seg = SegParts[i];
            if (_hover != seg) continue;
            bool pressed = _down == seg;
            if (i == _viewIndex && !thumbAnimating) continue;  // 选中格由拇指覆盖，不画悬停底
            FinderTheme.FillRound(g, _rCells[i], S(ThumbRadius), pressed ? FinderTheme.SegPressed : FinderTheme.SegHover);
        }
        // 拇指画在悬停底之上、图标之下
        if (_viewIndex < n && _rCells[0].Width > 0)
        {
            // Cells sit edge to edge, so a fractional position lands between them: pos 1.5 with 32
            // px cells puts the thumb 48 px right of cell 0.
            float pos = Math.Clamp(_thumbPos, 0, n - 1);
            var thumb = new RectangleF(_rCells[0].X + pos * _rCells[0].Width, _rCells[0].Y,
                                       _rCells[0].Width, _rCells[0].Height);
            DrawThumb(g, thumb, k);
        }
        // Glyphs are drawn last so they sit above the thumb; the selected cell uses the primary
        // text color.
        for (int i = 0; i < n; i++)
        {
            bool selected = i == _viewIndex;
            // 按下：图标 y+0.5pt
            var pressed = _down == SegParts[i] && _hover == SegParts[i];
            DrawGlyphIn(g, _rCells[i], SegGlyphs[i],
                        selected ? FinderTheme.Text : FinderTheme.TextSecondary,
                        pressed ? 0.5f * k : 0);
        }

        DrawIconButton(g, _rMore, "sort", Part.More, true);

        if (_splitOn)
        {
            // While the split button is held, DrawIconButton paints the same fill itself, so the
            // fill is skipped here to avoid painting it twice.
            if (_down != Part.Split || _hover != Part.Split)
                FinderTheme.FillRound(g, _rSplit, S(BtnRadius), FinderTheme.SidebarSelected);
        }
        DrawIconButton(g, _rSplit, "split", Part.Split, true);

        // The one-pixel divider runs along the bottom row of the control.
        using (var divider = new Pen(FinderTheme.Separator))
            g.DrawLine(divider, 0, Height - 1, Width, Height - 1);
    }

    // ========= 交互 =========

    // Finder 同款提示：名称 + 快捷键两段，快捷键颜色减淡。
    private static (string Name, string? Keys) TipFor(Part p) => p switch
    {
        Part.Back => ("后退", "Alt+←"),
        Part.Forward => ("前进", "Alt+→"),
        Part.Grid => ("图标", "Ctrl+1"),
        Part.List => ("列表", "Ctrl+2"),
        Part.Column => ("分栏", "Ctrl+3"),
        Part.Board => ("看板", "Ctrl+4"),
        Part.More => ("排列方式", null),
        Part.Split => ("并排", "Ctrl+\\"),
        Part.Title => ("点击编辑路径 · 右键复制路径", null),
        _ => ("", null),
    };

    /// <summary>
    /// Used only for tip placement; a part with no rectangle gives Rectangle.Empty.
    /// </summary>
    private Rectangle PartRect(Part p) => p switch
    {
        Part.Back => _rBack,
        Part.Forward => _rForward,
        Part.Title => _rTitleText,
        Part.Grid => _rCells[0],
        Part.List => _rCells[1],
        Part.Column => _rCells[2],
        Part.Board => _rCells[3],
        Part.More => _rMore,
        Part.Split => _rSplit,
        Part.Search => _rSearch,
        _ => Rectangle.Empty,
    };

    /// <summary>
    /// Transparent border around the tip pill that holds its shadow; 6 * k rounded, so k = 2.5
    /// gives 15.
    /// </summary>
    private static int TipMargin(float k) => (int)Math.Round(6 * k);  // 15@250,12@200,9@150

    /// <summary>
    /// Mac 标准 tooltip 胶囊（名称 + 快捷键；单行固定 24pt）。
    /// 外圈 6pt 位图外边距容纳扩散投影。
    /// </summary>
    internal static Bitmap RenderTip(string name, string? keys, float k)
    {
        // A fresh pixel-sized font, 12 * k, is made for each tip in the cached UI font's family,
        // and disposed when rendering ends.
        using var font = new Font(UiFont(12, FontStyle.Regular).FontFamily, 12f * k, FontStyle.Regular, GraphicsUnit.Pixel);
        // A typographic format measures without GDI+ padding, so measured widths match what
        // DrawString lays down with the same format.
        using var sf = (StringFormat)StringFormat.GenericTypographic.Clone();
        sf.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.NoWrap;
        float wName, wKeys = 0;
        // Measuring on a throwaway 1×1 bitmap with the same rendering hint keeps the measured and
        // drawn widths equal.
        using (var tmp = new Bitmap(1, 1))
        using (var mg = Graphics.FromImage(tmp))
        {
            mg.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;             // 与绘制一致，画面=度量
            wName = mg.MeasureString(name, font, int.MaxValue, sf).Width;
            if (!string.IsNullOrEmpty(keys))
                wKeys = mg.MeasureString(keys, font, int.MaxValue, sf).Width;
        }

        float padX = 8 * k, gap = 10 * k;
        int h = (int)Math.Round(24 * k);
        // Pill width is the padding on both sides plus the name, plus a gap and the keys when
        // there are any. At k = 1 with name 30 and keys 40: 16 + 30 + 10 + 40 = 96.
        float w = (float)Math.Ceiling(padX * 2 + wName + (wKeys > 0 ? gap + wKeys : 0));
        int m = TipMargin(k);
        // The bitmap is the pill plus the margin on every side; ShowTip and the promo path
        // subtract that margin again to line up the pill, not the bitmap.
        var bw = (int)w + m * 2; var bh = h + m * 2;

        var bmp = new Bitmap(bw, bh, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Transparent);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var pill = new RectangleF(m, m, w, h);

        // 投影叠层：下移 1.5pt，三层逐级外扩。
        float cor = 6 * k;
        // Three shadow layers, drawn outermost first, all shifted 1.5k down and spread by 2.4k,
        // 1.2k and 0; dark themes use a darker alpha.
        for (int i = 2; i >= 0; i--)
        {
            var sr = pill; sr.Offset(0, 1.5f * k); sr.Inflate(i * 1.2f * k, i * 1.2f * k);
            FinderTheme.FillRound(g, sr, cor + i * 1.2f * k, Color.FromArgb(FinderTheme.Dark ? 34 : 16, 0, 0, 0));
        }

        FinderTheme.FillRound(g, pill, 6 * k, FinderTheme.TipBack);

        // 深色下加一圈淡白内描边。
        if (FinderTheme.Dark)
        {
            RectangleF inner = pill;
            inner.Inflate(-0.5f * k, -0.5f * k);
            using var hp = FinderTheme.Round(inner, 6 * k);
            using var pen = new Pen(Color.FromArgb(30, 255, 255, 255), Math.Max(1f, k * 0.75f));
            g.DrawPath(pen, hp);
        }

        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // Text is centered vertically using the font's line height in this Graphics.
        var ty = pill.Y + (h - font.GetHeight(g)) / 2f;
        var fg = FinderTheme.TipText;
        using (var fb = new SolidBrush(fg))
        {
            g.DrawString(name, font, fb, pill.X + padX, ty, sf);
            if (wKeys > 0)
                using (var kb = new SolidBrush(Color.FromArgb(178, fg)))
                    g.DrawString(keys, font, kb, pill.X + padX + wName + gap, ty, sf);
        }

        // The caller owns and disposes the returned bitmap.
        return bmp;
    }

    private void OnHoverChanged(Part h)
    {
        // If a tip was visible when the hover moved, the warm window starts, so the next part's
        // tip appears at once.
        bool wasShowing = _tipWin is not null && _tipWin.Visible;
        HideTip(warm: wasShowing);
        _tipTimer.Stop();
        // No tip for parts without a name (None, Search), while a button is held, or during path
        // editing.
        if (TipFor(h).Name.Length == 0 || _down != Part.None || _pathEdit.Visible) return;
        if (NowMs < _tipWarmUntil) { ShowTip(h); return; }
        _tipTimer.Start();
    }

    private void ShowTip(Part p)
    {
        // The delay timer can fire after the pointer moved, a press started or the control went
        // away, so every condition is checked again here.
        if (p == Part.None || p != _hover || _down != Part.None || IsDisposed || !IsHandleCreated || !Visible) return;
        // Promo rendering never opens real tip windows; PromoRenderCore draws the tip itself.
        if (FinderTheme.PromoScale > 0) return;
        var (name, keys) = TipFor(p);
        if (name.Length == 0) return;
        try
        {
            var k = K;
            using var bmp = RenderTip(name, keys, k);
            var r = PartRect(p);
            var m = TipMargin(k);
            // The pill, not the whole bitmap, is centered under the part and placed 6 px below it;
            // subtracting the margin shifts the bitmap so its shadow border hangs outside.
            var at = PointToScreen(new Point(r.X + r.Width / 2 - (bmp.Width - m * 2) / 2 - m, r.Bottom + S(6) - m));
            var wa = Screen.FromPoint(at).WorkingArea;
            // Only the horizontal position is kept inside the screen's working area; if the bitmap
            // is wider than the area, it sticks to the left edge.
            at.X = Math.Clamp(at.X, wa.Left, Math.Max(wa.Left, wa.Right - bmp.Width));
            // One tip window is created on first use and reused for every later tip.
            _tipWin ??= new TipWindow();
            _tipWin.ShowBitmap(bmp, at);
            _tipPart = p;
        }
        catch { }
    }

    private void HideTip(bool warm)
    {
        _tipTimer.Stop();
        if (_tipWin is not null && _tipWin.Visible)
        {
            try { _tipWin.Hide(); } catch { }
        }
        _tipPart = Part.None;
        // Passing warm: false clears the window, so tips after clicks, drags or leaving the
        // control wait the full delay again.
        _tipWarmUntil = warm ? NowMs + TipWarmMs : 0;
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        // FindForm can change or still be null at this point, so hooking is retried here and on
        // handle creation.
        HookForm();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        HookForm();
    }

    // 挂到所在窗体的 KeyDown，接管 Ctrl+F
    private void HookForm()
    {
        // Only one form is hooked at a time. The previous form's handler is removed first, so
        // moving the toolbar between forms never doubles the handler. Form KeyDown only sees keys
        // meant for child controls when the form has KeyPreview set.
        var form = FindForm();
        if (form == _hookForm) return;
        if (_hookForm is not null) _hookForm.KeyDown -= OnFormKeyDown;
        _hookForm = form;
        if (form is not null) form.KeyDown += OnFormKeyDown;
    }

    private void OnFormKeyDown(object? sender, KeyEventArgs e)
    {
        // Only plain Ctrl+F that no other handler has marked Handled.
        if (!e.Control || e.Alt || e.Shift || e.KeyCode != Keys.F || e.Handled) return;
        if (!_search.Visible || !_search.Enabled) return;
        try
        {
            // 焦点在别的输入框里时不抢
            var focus = GetFocus();
            // If focus is in another window whose class name contains "EDIT" (case-insensitive, so
            // "Edit" matches), that control keeps the keystroke.
            if (focus != IntPtr.Zero && (!_search.IsHandleCreated || focus != _search.Handle))
            {
                var cls = new StringBuilder(128);
                GetClassName(focus, cls, cls.Capacity);
                if (cls.ToString().IndexOf("EDIT", StringComparison.OrdinalIgnoreCase) >= 0) return;
            }
        }
        catch { }
        e.Handled = true;
        e.SuppressKeyPress = true;
        FocusSearch();
    }

    /// <summary>
    /// Order matters only for precedence; empty rectangles contain no point. The title is tested
    /// last and ignored while editing, so clicks on the editor area fall through to None.
    /// </summary>
    private Part HitPart(Point p)
    {
        if (_rBack.Contains(p)) return Part.Back;
        if (_rForward.Contains(p)) return Part.Forward;
        if (_rSearch.Width > 0 && _rSearch.Contains(p)) return Part.Search;
        if (_rMore.Contains(p)) return Part.More;
        if (_rSplit.Contains(p)) return Part.Split;
        for (int i = 0; i < SegCount; i++)
            if (_rCells[i].Contains(p)) return SegParts[i];
        if (_pathEdit.Visible) return Part.None;
        if (_rTitleText.Width > 0 && _rTitleText.Contains(p)) return Part.Title;
        return Part.None;
    }

    private static int SegIndex(Part p) => p switch
    {
        Part.Grid => 0,
        Part.List => 1,
        Part.Column => 2,
        Part.Board => 3,
        _ => -1,
    };

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // With a 4 by 4 system drag size, moving more than 2 px in either direction turns a title
        // press into a window drag.
        if (_titlePending)
        {
            // 标题按下后移动超过拖动阈值：转为拖动窗口
            if (Math.Abs(e.X - _downPt.X) > SystemInformation.DragSize.Width / 2
                || Math.Abs(e.Y - _downPt.Y) > SystemInformation.DragSize.Height / 2)
            {
                // Clearing the pending flag and _down before the drag starts keeps the later
                // mouse-up from opening the path editor.
                _titlePending = false;
                _down = Part.None;
                HideTip(warm: false);
                NativeChrome.BeginCaptionDrag(this);
                return;
            }
        }
        var hit = HitPart(e.Location);
        if (hit != _hover)
        {
            _hover = hit;
            // The I-beam cursor appears only over the search field.
            Cursor = hit == Part.Search ? Cursors.IBeam : Cursors.Default;
            Invalidate();
            OnHoverChanged(hit);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = Part.None;
        // While a button is still held, _down is kept, so returning over the same part brings back
        // its pressed look and lets a release complete the click.
        if (MouseButtons == MouseButtons.None) _down = Part.None;
        HideTip(warm: false);
        Invalidate();
    }

    /// <summary>
    /// The right button only matters on the title, where it raises the context event anchored 4 px
    /// below the title's left edge.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        HideTip(warm: false);
        if (e.Button == MouseButtons.Right)
        {
            if (HitPart(e.Location) == Part.Title)
                TitleContextRequested?.Invoke(PointToScreen(new Point(_rTitleText.Left, _rTitleText.Bottom + S(4))));
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        var hit = HitPart(e.Location);
        _downPt = e.Location;
        switch (hit)
        {
            // Back, forward, sort, search and split act on mouse-down; only view cells and the
            // title wait for mouse-up.
            case Part.Back:
                if (_backEnabled) BackRequested?.Invoke();
                return;
            case Part.Forward:
                if (_forwardEnabled) ForwardRequested?.Invoke();
                return;
            case Part.Grid:
            case Part.List:
            case Part.Column:
            case Part.Board:
                // Only the segment strip repaints to show the press; the view change is decided in
                // OnMouseUp.
                _down = hit;
                Invalidate(_rSeg);
                return;
            case Part.More:
                _down = Part.More;
                Invalidate();
                // The menu anchor is 4 px below the sort button's left edge, in screen
                // coordinates.
                MoreRequested?.Invoke(PointToScreen(new Point(_rMore.Left, _rMore.Bottom + S(4))));
                return;
            case Part.Search:
                FocusSearch();
                return;
            case Part.Split:
                SplitRequested?.Invoke();
                return;
            case Part.Title:
                // Whether this press is an edit click or a window drag is settled later by
                // OnMouseMove or OnMouseUp.
                _titlePending = true;
                return;
            default:
                // 空白区：拖动窗口
                NativeChrome.BeginCaptionDrag(this);
                return;
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // _down is captured and cleared first, so every release ends the pressed state even when
        // no action follows.
        var down = _down;
        _down = Part.None;
        if (e.Button == MouseButtons.Left)
        {
            int idx = SegIndex(down);
            // Releasing over a different cell, or off the strip, cancels the view change.
            if (idx >= 0 && HitPart(e.Location) == down)
            {
                ViewIndexRequested?.Invoke(idx);
                if (idx <= 1) ViewModeRequested?.Invoke(idx == 0);
            }
            if (_titlePending)
            {
                _titlePending = false;
                // Path editing starts only when the release is still on the title; a release
                // elsewhere just drops the pending click.
                if (HitPart(e.Location) == Part.Title) BeginPathEdit();
            }
        }
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // Only double clicks on blank space raise the event; buttons, cells, the title and the
        // search field ignore them.
        if (e.Button == MouseButtons.Left && HitPart(e.Location) == Part.None)
            DoubleClickBlank?.Invoke();
    }

    /// <summary>
    /// A borderless, taskbar-less form placed by hand, used only to show a prerendered tip bitmap.
    /// </summary>
    private sealed class TipWindow : Form
    {
        public TipWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }
        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                const int WS_EX_LAYERED = 0x00080000, WS_EX_NOACTIVATE = 0x08000000,
                          WS_EX_TOOLWINDOW = 0x00000080, WS_EX_TRANSPARENT = 0x00000020,
                          WS_EX_TOPMOST = 0x00000008;
                var cp = base.CreateParams;
                // Layered lets UpdateLayeredWindow supply per-pixel alpha. No-activate keeps focus
                // in the main window, tool window keeps it out of the task switcher, transparent
                // lets the mouse pass through, and topmost keeps it above other windows.
                cp.ExStyle |= WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_TOPMOST;
                return cp;
            }
        }
        private const int WM_MOUSEACTIVATE = 0x0021, WM_NCHITTEST = 0x0084,
                          HTTRANSPARENT = -1, MA_NOACTIVATE = 3;
        private const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
        private const uint ULW_ALPHA = 2;
        protected override void WndProc(ref Message m)
        {
            // Hit tests answer transparent and mouse activation answers no-activate, so the tip
            // never takes clicks or focus.
            if (m.Msg == WM_NCHITTEST) { m.Result = (IntPtr)HTTRANSPARENT; return; }
            if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        public void ShowBitmap(Bitmap bmp, Point at)
        {
            // Bounds are set before Show so the window first appears at the right place and size.
            Bounds = new Rectangle(at, bmp.Size);
            if (!Visible) Show();
            var screen = Win32.GetDC(IntPtr.Zero);
            var mem = Win32.CreateCompatibleDC(screen);
            var hBmp = bmp.GetHbitmap(Color.FromArgb(0));
            var old = Win32.SelectObject(mem, hBmp);
            try
            {
                var dest = new Win32.POINT(at.X, at.Y);
                var size = new Win32.SIZE(bmp.Width, bmp.Height);
                var src = new Win32.POINT(0, 0);
                var blend = new Win32.BLENDFUNCTION
                {
                    BlendOp = AC_SRC_OVER, BlendFlags = 0,
                    SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA,
                };
                // The bitmap's alpha channel is blended with full constant alpha, so the shadow
                // margin stays see-through.
                Win32.UpdateLayeredWindow(Handle, screen, ref dest, ref size, mem, ref src,
                                          0u, ref blend, ULW_ALPHA);
            }
            finally { Win32.SelectObject(mem, old); Win32.DeleteObject(hBmp); Win32.DeleteDC(mem); Win32.ReleaseDC(IntPtr.Zero, screen); }
        }
    }

    private enum Part
    {
        /// <summary>
        /// None is the default and means blank space, no hover and no press.
        /// </summary>
        None = 0,
        Back = 1,
        Forward = 2,
        Title = 3,
        Grid = 4,
        List = 5,
        Column = 6,
        Board = 7,
        More = 8,
        Search = 9,
        Split = 10,
    }

    /// <summary>
    /// 演示用：按变体名（_dpi100/_dpi150、_hover、_press、_slide、_search）
    /// 只渲染工具栏局部位图。
    /// </summary>
    internal static Task<Bitmap> PromoRender(string n) =>
        PromoUiThread.Run(() => PromoRenderCore(n));

    /// <summary>
    /// Sets the global promo scale from the variant name: "_dpi100" gives 1, "_dpi150" gives 1.5,
    /// anything else 2. That scale switches UiFont to pixel sizes, turns on reduced motion and
    /// disables tip windows, then a toolbar in a host is laid out, forced into the requested state
    /// and captured.
    /// </summary>
    private static async Task<Bitmap> PromoRenderCore(string n)
    {
        double scale = n.Contains("_dpi100") ? 1 :
                       n.Contains("_dpi150") ? 1.5 : 2;
        FinderTheme.PromoScale = scale;
        float k = (float)scale;
        bool hover = n.Contains("_hover"), press = n.Contains("_press"),
             slide = n.Contains("_slide"), search = n.Contains("_search");

        // The strip is 820 by 48 design px, so scale 2 gives 1640 by 96, plus 80 px below for the
        // tip.
        int w = (int)Math.Round(820 * k);
        int h = (int)Math.Round(48 * k);

        int extra = (int)Math.Round(40 * k);  // 局部工具栏 tooltip 下方留白
        using var host = new PromoHost(new Size(w, h + extra));
        host.BackColor = FinderTheme.Content;

        var tb = new FinderToolbar { Bounds = new Rectangle(0, 0, w, h) };
        host.Controls.Add(tb);
        tb.BoardAvailable = true;
        tb.BackEnabled = true;
        tb.ForwardEnabled = true;
        tb.SetLocation("项目资料", "");
        tb.ViewIndex = 1;
        host.Show();
        // Waits one animation length so the host's first layout and paint have settled.
        await Task.Delay(AnimMs);  // 等首帧布局稳定
        // The focused search width is set directly, with no tween, and the promo focus flag hides
        // the keycap.
        if (search) { tb._promoFocus = true; tb._searchWdip = tb._searchTo = SearchWFocused; }
        if (hover) tb._hover = Part.Column;
        if (press) { tb._hover = Part.Column; tb._down = Part.Column; }
        // Halfway between list and column: a thumb position of 1.5 with a non-negative start time
        // makes paint treat the thumb as moving, and since the timer is never started the frame
        // stays still.
        if (slide) { tb._viewIndex = 2; tb._thumbPos = 1.5f; tb._thumbT0 = 0; }
        tb.LayoutItems();
        // Layout runs again and Refresh paints now, so the field changes made above are in the
        // control before capture.
        tb.Refresh();
        await Task.Delay(100);

        var bmp = new Bitmap(w, h + extra, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(FinderTheme.Content);
            using (var frame = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                // Only the toolbar's own area is captured; the tip is drawn separately because tip
                // windows are off under a promo scale.
                tb.DrawToBitmap(frame, new Rectangle(0, 0, w, h));
                g.DrawImageUnscaled(frame, 0, 0);
                if (hover)
                {
                    using var tip = RenderTip("分栏", "Ctrl+3", k);
                    var cell = tb._rCells[2];
                    var mg = TipMargin(k);
                    // Uses the same placement as ShowTip, centering the pill under the column cell
                    // 6k below the strip, but in bitmap coordinates.
                    g.DrawImageUnscaled(tip,
                        cell.X + cell.Width / 2 - (tip.Width - mg * 2) / 2 - mg,
                        tb._rSeg.Bottom + (int)Math.Round(6 * k) - mg);
                }
            }
        }

        PromoDemo.Log($"files_toolbar {n}: {w}x{h} 倍率={scale} 槽={tb._rSeg} 格={tb._rCells[0]} 搜索={tb._rSearch} 标题字={TitleFont.Size}{TitleFont.Unit}");
        // The toolbar is disposed here and the host by its using; the caller owns the returned
        // bitmap.
        tb.Dispose();
        return bmp;
    }
}
