/*
 * Shows a box's contents as a paged four-column icon grid that grows out of the box card's
 * rectangle to cover the whole control. OpenFor takes a snapshot of the window or prepared
 * bitmaps, builds a blurred backdrop, and a single timer moves _t from 0 to 1, or back on close,
 * while PaintFrame interpolates the content layer between the card rectangle and the panel. Pages
 * are cached as transparent bitmaps, and page changes slide the old and new page across the grid.
 * Preparation runs as BeginPrepare, repeated PrepStep calls and AdoptBackdrop, guarded by a token,
 * after which a matching OpenFor takes the prepared bitmaps over. Clicking the title opens an
 * inline text box for renaming.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using VelteRix.Prototype.UI.Files;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 收纳盒内容页：从盒卡片的位置展开成盖住整个猫窝的分页图标网格。
/// 背景是猫窝当时画面的模糊版（内容板已烤在上面）；点板外 / 右键收回，点标题改名，滚轮或 ←/→ 翻页。
/// 悬停在盒卡片上时可先分片预备：背景在后台线程算好后由 <see cref="AdoptBackdrop"/> 接手，
/// 首页网格在 UI 线程每片画一行（<see cref="PrepStep"/>），点开时只换图不白屏。
/// </summary>
internal sealed class NestFolder : Control
{
    /// <summary>非空时把开合动画逐帧存成 PNG（自测 nestfolderframes）。</summary>
    public static string? DebugFrameDir;

    /// <summary>非空时把每次打开的耗时写进猫窝调试日志，带上这个标签（自测 nestperf）。</summary>
    public static string? DebugPerfTag;

    private const int Cols = 4;
    private const int IconDip = 44;
    private const int CellPadDip = 8;
    private const int NameGapDip = 8;
    private const int NameHDip = 28;
    private const int HeadDip = 55;
    private const int DotsDip = 34;
    private const int CardRadiusDip = 21;
    /// <summary>
    /// Durations in milliseconds for opening, closing and a page slide.
    /// </summary>
    private const double OpenMs = 260, CloseMs = 200, PageMs = 240;

    public event Action<NestItem>? ItemActivated;
    public event Action<NestItem, Point>? ItemRightClicked;

    private TileWindow? _tile;
    private List<NestItem> _items = new();
    /// <summary>
    /// _sharp is the unblurred snapshot drawn underneath; _backdrop is its blurred version, faded
    /// in by _t.
    /// </summary>
    private Bitmap? _sharp, _backdrop;
    /// <summary>
    /// Cached page bitmaps keyed by page index and owned here; ClearPages disposes them whenever
    /// size, items or skin change.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _pages = new();
    /// <summary>
    /// Card rectangle that opening grows from and closing shrinks back to.
    /// </summary>
    private Rectangle _origin;
    private bool _open, _closing;
    private double _t;                         // 0 = 缩在盒卡片上，1 = 完全展开
    private double _tFrom, _tTo;
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// _pageFrom is the page sliding out, or -1 when no slide is running.
    /// </summary>
    private int _page, _pageFrom = -1;
    private readonly Stopwatch _pageClock = new();
    private int _hover = -1;
    private TextBox? _rename;
    private bool _renameAfterOpen;
    private int _frameNo;
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 15 };

    // 悬停预备
    private TileWindow? _prepTile;
    private Size _prepSize;
    /// <summary>
    /// Bumped by DropPrepared, so backdrops finished for an earlier preparation are refused by
    /// AdoptBackdrop.
    /// </summary>
    private int _prepToken;
    private List<NestItem>? _prepItems;
    private Bitmap? _prepSharp, _prepBackdrop, _prepGrid;
    /// <summary>
    /// Next row of page 0 that PrepStep will draw.
    /// </summary>
    private int _prepRow;
    private bool _prepBackdropReady, _prepSlicesDone;

    public NestFolder()
    {
        // Opaque because PaintFrame covers every pixel itself, with the snapshot or a
        // panel-coloured clear.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw, true);
        // One timer drives both the open and close animation and page slides; AnimTick stops it
        // once neither is running.
        _anim.Tick += (_, _) => AnimTick();
    }

    private int S(double v) => (int)Math.Round(v * (NestWindow.DebugUiScale() ?? MonoDpi.Of(this) / 96.0));
    private Font NF(int px, bool bold) => NestTokens.NestFont(px, bold, NestTokens.FontK(this));

    public TileWindow? Tile => _tile;
    public bool IsOpen => _open && !_closing;
    public bool IsClosing => _closing;
    public bool IsRenaming => _rename != null;
    /// <summary>窗口正在拖拽改尺寸：只拉伸现有画面，不重排。</summary>
    public bool Resizing { get; set; }
    public int PanelInsetPx => S(13);
    public int PanelRadiusPx => S(CardRadiusDip);
    public string LastSliceLabel { get; private set; } = "";
    /// <summary>
    /// Ready only once the backdrop is adopted and every first-page row is drawn; the two finish in
    /// either order.
    /// </summary>
    public bool PrepReady => _prepTile != null && _prepBackdropReady && _prepSlicesDone;

    /// <summary>
    /// Size must match too, because the prepared grid bitmap was laid out for _prepSize.
    /// </summary>
    public bool IsPreparedFor(TileWindow tile, Size size) => PrepReady && ReferenceEquals(tile, _prepTile) && size == _prepSize;
    public bool IsPreparingFor(TileWindow tile, Size size) => !PrepReady && ReferenceEquals(tile, _prepTile) && size == _prepSize;

    // ---------- 几何 ----------

    private Rectangle PanelRect(Size size) =>
        new(PanelInsetPx, PanelInsetPx, Math.Max(1, size.Width - PanelInsetPx * 2), Math.Max(1, size.Height - PanelInsetPx * 2));

    /// <summary>
    /// The grid sits below the header band and above the page-dot strip, inset horizontally on both
    /// sides.
    /// </summary>
    private Rectangle GridRect(Rectangle p) =>
        new(p.X + S(13), p.Y + S(HeadDip), Math.Max(1, p.Width - S(26)), Math.Max(1, p.Height - S(HeadDip) - S(DotsDip)));

    private Rectangle TitleRect(Rectangle p) => new(p.X + S(34), p.Y + S(13), Math.Max(1, p.Width - S(68)), S(30));

    private int CellH => S(CellPadDip) + S(IconDip) + S(NameGapDip) + S(NameHDip) + S(CellPadDip);
    private int RowsPerPage(Rectangle g) => Math.Max(1, g.Height / CellH);
    private int PerPage(Rectangle g) => Cols * RowsPerPage(g);
    /// <summary>
    /// At 96 DPI CellH is 96, so a 400 px grid holds 4 rows of 16 items; 37 items then give 3
    /// pages, and 0 items still give 1 page.
    /// </summary>
    private int PageCount => Math.Max(1, (_items.Count + PerPage(GridRect(PanelRect(Size))) - 1) / PerPage(GridRect(PanelRect(Size))));

    private Rectangle CellRect(Rectangle g, int slot)
    {
        int cw = g.Width / Cols;
        return new Rectangle(g.X + (slot % Cols) * cw, g.Y + (slot / Cols) * CellH, cw, CellH);
    }

    private Rectangle IconRect(Rectangle cell) =>
        new(cell.X + (cell.Width - S(IconDip)) / 2, cell.Y + S(CellPadDip), S(IconDip), S(IconDip));

    // ---------- 内容 ----------

    private List<NestItem> LoadItems(TileWindow tile)
    {
        // An unscanned portal returns an empty list at once; the callback swaps in real items only
        // if the same tile is still open, and clears cached pages.
        var list = NestItems.Of(tile);
        if (list == null && tile.Portal is { } portal)
        {
            // 传送门首次打开：后台扫完再换上真实内容。
            NestItems.LoadAsync(portal, this, () =>
            {
                if (!ReferenceEquals(_tile, tile)) return;
                _items = NestItems.Of(tile) ?? new List<NestItem>();
                ClearPages();
                Invalidate();
            });
        }
        return list ?? new List<NestItem>();
    }

    private void ClearPages()
    {
        foreach (var b in _pages.Values) b.Dispose();
        _pages.Clear();
    }

    /// <summary>一页网格（透明底）；整页缓存，悬停底色另画。</summary>
    private Bitmap PageBitmap(int page)
    {
        // The cache key is only the page number, so any change of layout or items must clear
        // _pages first.
        if (_pages.TryGetValue(page, out var hit)) return hit;
        var g0 = GridRect(PanelRect(Size));
        var bmp = new Bitmap(g0.Width, g0.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            int rows = RowsPerPage(g0);
            // Coordinates are relative to the grid's top-left, matching how pages are drawn at
            // grid.X, grid.Y.
            for (int r = 0; r < rows; r++) DrawRow(g, _tile, _items, g0, page, r);
        }
        _pages[page] = bmp;
        return bmp;
    }

    /// <summary>画一页里的一行格子（坐标相对网格左上角）。</summary>
    private void DrawRow(Graphics g, TileWindow? tile, List<NestItem> items, Rectangle grid, int page, int row)
    {
        // Shared by PageBitmap and PrepStep; the tile and items are passed in because preparation
        // uses its own rather than the open ones.
        if (tile == null) return;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var local = new Rectangle(0, 0, grid.Width, grid.Height);
        int per = PerPage(grid);
        using var brush = new SolidBrush(NestTokens.TextPrimary);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        for (int c = 0; c < Cols; c++)
        {
            int slot = row * Cols + c;
            int i = page * per + slot;
            // Stops at the first slot past the end, leaving the rest of the bitmap transparent.
            if (i >= items.Count) return;
            var cell = CellRect(local, slot);
            NestItems.DrawIcon(g, tile, items[i], IconRect(cell), S(8), this);
            var nameRect = new RectangleF(cell.X + S(4), cell.Y + S(CellPadDip) + S(IconDip) + S(NameGapDip), cell.Width - S(8), S(NameHDip));
            g.DrawString(NestItems.DisplayName(items[i].Title), NF(11, false), brush, nameRect, sf);
        }
    }

    // ---------- 打开 / 收起 ----------

    public void OpenFor(TileWindow tile, Bitmap? snap, Rectangle origin, bool renameAfter, bool animate = true)
    {
        var sw = Stopwatch.StartNew();
        // Prepared data is used only when no snapshot is passed and preparation matches this tile
        // and the current size.
        bool prepared = snap == null && IsPreparedFor(tile, Size);
        // Clears the previous open state but leaves preparation data untouched, so it can still be
        // taken over below.
        CloseNow();
        _tile = tile;
        if (prepared)
        {
            // 预备好的背景和首页直接接手，不再截图、不再重画。
            _items = _prepItems ?? LoadItems(tile);
            _sharp = _prepSharp; _backdrop = _prepBackdrop;
            // The prepared grid becomes the page 0 cache; the fields are nulled before
            // DropPrepared so it does not dispose bitmaps now owned by the open state.
            if (_prepGrid != null) _pages[0] = _prepGrid;
            _prepSharp = _prepBackdrop = _prepGrid = null;
            DropPrepared();
        }
        else
        {
            _items = LoadItems(tile);
            // With neither a snapshot nor preparation there is no backdrop, and PaintFrame clears
            // to the panel colour.
            if (snap != null)
            {
                // A copy is taken, so the caller still owns the passed snapshot.
                _sharp = new Bitmap(snap);
                _backdrop = BuildBackdrop(_sharp, PanelInsetPx, PanelRadiusPx, NestTokens.Dark);
            }
        }
        _origin = origin;
        _page = 0; _pageFrom = -1; _hover = -1;
        _open = true; _closing = false;
        _renameAfterOpen = renameAfter;
        Visible = true;
        BringToFront();
        // With reduced motion or no animation the page opens fully at once, and a requested rename
        // starts immediately.
        if (animate && !NoteMotion.ReducedMotion()) StartAnim(0, 1);
        else { _t = 1; FinishOpen(); }
        Invalidate();
        if (DebugPerfTag != null)
            NestWindow.DebugLogLine($"perf[{DebugPerfTag}] 打开「{tile.Config.Title}」 {_items.Count} 项 预备={(prepared ? "是" : "否")} 准备={sw.Elapsed.TotalMilliseconds:F1}ms");
    }

    /// <summary>收回到 origin（盒卡片当前的矩形）。</summary>
    public void BeginClose(Rectangle origin)
    {
        // Ignored when not open or already closing, so repeated clicks don't restart the close.
        if (!_open || _closing) return;
        // A pending rename is committed, not discarded, before closing.
        CommitRename();
        _origin = origin;
        _closing = true;
        if (NoteMotion.ReducedMotion()) { CloseNow(); return; }
        StartAnim(_t, 0);
    }

    public void CloseNow()
    {
        _anim.Stop();
        CommitRename();
        _open = false; _closing = false; _t = 0;
        _tile = null;
        _items = new List<NestItem>();
        _hover = -1;
        ClearPages();
        _sharp?.Dispose(); _sharp = null;
        _backdrop?.Dispose(); _backdrop = null;
        Visible = false;
    }

    private void StartAnim(double from, double to)
    {
        _tFrom = from; _tTo = to; _t = from;
        _frameNo = 0;
        _clock.Restart();
        _anim.Start();
    }

    private void FinishOpen()
    {
        if (_renameAfterOpen) { _renameAfterOpen = false; BeginRename(); }
    }

    private void AnimTick()
    {
        bool busy = false;
        if (_clock.IsRunning)
        {
            // Easing is cubic ease-out: halfway through the time, e = 1 - 0.5³ = 0.875 of the
            // distance.
            double ms = _tTo > _tFrom ? OpenMs : CloseMs;
            double p = Math.Min(1, _clock.Elapsed.TotalMilliseconds / ms);
            double e = 1 - Math.Pow(1 - p, 3);
            _t = _tFrom + (_tTo - _tFrom) * e;
            if (p >= 1)
            {
                _clock.Reset();
                _t = _tTo;
                // At the end of a close the last frame is dumped, everything is released, and the
                // parent repaints what the overlay covered.
                if (_closing) { DumpFrame(); CloseNow(); Parent?.Invalidate(); return; }
                FinishOpen();
            }
            else busy = true;
        }
        if (_pageFrom >= 0)
        {
            // A slide ends 240 ms after it starts; until then the timer keeps running.
            if (_pageClock.Elapsed.TotalMilliseconds >= PageMs) { _pageFrom = -1; _pageClock.Reset(); }
            else busy = true;
        }
        Invalidate();
        DumpFrame();
        if (!busy) _anim.Stop();
    }

    private void DumpFrame()
    {
        var dir = DebugFrameDir;
        if (dir == null || Width <= 0 || Height <= 0) return;
        try
        {
            using var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) PaintFrame(g);
            // Frames are numbered per animation; any error while saving is swallowed so debugging
            // never breaks the animation.
            bmp.Save(Path.Combine(dir, $"folder_{(_closing ? "close" : "open")}_{_frameNo++:000}.png"), ImageFormat.Png);
        }
        catch { }
    }

    // ---------- 翻页 ----------

    public void Step(int dir) => GoToPage(_page + dir, true);

    public void GoToEdge(bool end) => GoToPage(end ? PageCount - 1 : 0, true);

    public void DebugGoToPage(int page) => GoToPage(page, false);

    private void GoToPage(int page, bool animate)
    {
        // Out-of-range pages are clamped, so Step past either end does nothing.
        page = Math.Clamp(page, 0, PageCount - 1);
        if (page == _page) return;
        // With reduced motion or a jump request, _pageFrom stays -1 and the new page is drawn
        // without a slide.
        _pageFrom = animate && !NoteMotion.ReducedMotion() ? _page : -1;
        _page = page;
        _hover = -1;
        if (_pageFrom >= 0) { _pageClock.Restart(); _anim.Start(); }
        Invalidate();
    }

    // ---------- 预备 ----------

    public int BeginPrepare(TileWindow tile, Size size)
    {
        // Any earlier preparation is released and the token bumped; the returned token must be
        // passed back to AdoptBackdrop.
        DropPrepared();
        _prepTile = tile;
        _prepSize = size;
        _prepItems = LoadItems(tile);
        return _prepToken;
    }

    /// <summary>预备一片：首页的一行。返回 true = 还有下一片。</summary>
    public bool PrepStep()
    {
        if (_prepTile == null || _prepSlicesDone) return false;
        var grid = GridRect(PanelRect(_prepSize));
        // The bitmap is sized from _prepSize, not the control's current size, to match the size
        // checked in IsPreparedFor.
        _prepGrid ??= new Bitmap(grid.Width, grid.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(_prepGrid)) DrawRow(g, _prepTile, _prepItems ?? new List<NestItem>(), grid, 0, _prepRow);
        LastSliceLabel = $"第 1 页 第 {_prepRow + 1} 行";
        _prepRow++;
        // Returns true while rows remain; after the last row the slices count as done.
        if (_prepRow < RowsPerPage(grid)) return true;
        _prepSlicesDone = true;
        return false;
    }

    /// <summary>后台算好的背景：令牌与盒子都对得上才收下，否则丢弃（调用方交出所有权）。</summary>
    public bool AdoptBackdrop(int token, TileWindow tile, Bitmap sharp, Bitmap backdrop)
    {
        // A stale token or another tile means the preparation has moved on; the passed bitmaps are
        // disposed since ownership was handed over.
        if (token != _prepToken || !ReferenceEquals(tile, _prepTile))
        {
            sharp.Dispose();
            backdrop.Dispose();
            return false;
        }
        // A second adoption for the same preparation replaces and disposes the first.
        _prepSharp?.Dispose(); _prepBackdrop?.Dispose();
        _prepSharp = sharp; _prepBackdrop = backdrop;
        _prepBackdropReady = true;
        return true;
    }

    public void DropPrepared()
    {
        // Incrementing the token makes every token handed out before this call invalid.
        _prepToken++;
        _prepTile = null;
        _prepItems = null;
        _prepSharp?.Dispose(); _prepSharp = null;
        _prepBackdrop?.Dispose(); _prepBackdrop = null;
        _prepGrid?.Dispose(); _prepGrid = null;
        _prepRow = 0;
        _prepBackdropReady = _prepSlicesDone = false;
    }

    /// <summary>模糊背景：十分之一缩放再放大 = 大半径模糊，按深浅压一层色，再把内容板烤上去。</summary>
    public static Bitmap BuildBackdrop(Bitmap sharp, int inset, int radius, bool dark)
    {
        int w = sharp.Width, h = sharp.Height;
        var result = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        // Scaling to a tenth and back blurs broadly: a 1200×800 snapshot passes through 120×80;
        // Max(1) keeps tiny sources valid.
        using var small = new Bitmap(Math.Max(1, w / 10), Math.Max(1, h / 10), PixelFormat.Format32bppArgb);
        using (var gs = Graphics.FromImage(small))
        {
            gs.InterpolationMode = InterpolationMode.HighQualityBilinear;
            gs.DrawImage(sharp, new Rectangle(0, 0, small.Width, small.Height));
        }
        using var g = Graphics.FromImage(result);
        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(small, new Rectangle(0, 0, w, h));
        // A translucent dark or light wash is chosen by theme, before the content plate is drawn.
        using (var wash = new SolidBrush(dark ? Color.FromArgb(110, 0, 0, 0) : Color.FromArgb(96, 255, 255, 255)))
            g.FillRectangle(wash, 0, 0, w, h);
        // The plate uses the same inset as PanelRect, so live content lands exactly on it.
        var plate = new RectangleF(inset, inset, w - inset * 2, h - inset * 2);
        if (plate.Width > 0 && plate.Height > 0)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = FinderTheme.Round(plate, radius);
            using (var fill = new SolidBrush(dark ? Color.FromArgb(170, 44, 44, 48) : Color.FromArgb(190, 252, 252, 253)))
                g.FillPath(fill, path);
            using var pen = new Pen(dark ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(30, 0, 0, 0), 1f);
            g.DrawPath(pen, path);
        }
        return result;
    }

    public void InvalidateSkin()
    {
        ClearPages();
        Invalidate();
    }

    public void ResizeSettled()
    {
        ClearPages();
        Invalidate();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // While Resizing, cached pages are kept; ResizeSettled clears them once the drag ends.
        if (!Resizing) ClearPages();
    }

    // ---------- 绘制 ----------

    protected override void OnPaint(PaintEventArgs e) => PaintFrame(e.Graphics);

    private void PaintFrame(Graphics g)
    {
        var full = new Rectangle(0, 0, Width, Height);
        if (_sharp != null) g.DrawImage(_sharp, full);
        else g.Clear(NestTokens.Panel);
        double a = Math.Clamp(_t, 0, 1);
        if (_backdrop != null) DrawAlpha(g, _backdrop, full, a);
        if (_tile == null) return;
        var p = PanelRect(Size);
        // Fully open draws content straight onto the control in live mode, which enables hover and
        // hides the title under the rename box.
        if (a >= 0.999) { DrawContent(g, p, true); return; }
        // 动画中：内容整层从盒卡片的矩形长到整页，透明度跟着进度。
        using var layer = new Bitmap(p.Width, p.Height, PixelFormat.Format32bppArgb);
        using (var lg = Graphics.FromImage(layer))
        {
            // Content is drawn into a panel-sized layer, shifted so panel coordinates land at the
            // layer's origin.
            lg.TranslateTransform(-p.X, -p.Y);
            DrawContent(lg, p, false);
        }
        // Linear interpolation from the card to the panel: origin (100,200,80,80) toward panel
        // (13,13,774,574) at a = 0.5 gives (56.5,106.5,427,327).
        var r = new RectangleF(
            (float)(_origin.X + (p.X - _origin.X) * a), (float)(_origin.Y + (p.Y - _origin.Y) * a),
            (float)(_origin.Width + (p.Width - _origin.Width) * a), (float)(_origin.Height + (p.Height - _origin.Height) * a));
        float radius = (float)(S(CardRadiusDip) + (PanelRadiusPx - S(CardRadiusDip)) * a);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = FinderTheme.Round(r, radius))
        {
            // A tint behind the layer fades as it grows: alpha 90 at a = 0, 45 at a = 0.5, 0 when
            // open.
            using var fill = new SolidBrush(Color.FromArgb((int)(90 * (1 - a)), NestTokens.Fill));
            g.FillPath(fill, path);
            var st = g.Save();
            g.SetClip(path);
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            DrawAlpha(g, layer, r, a);
            g.Restore(st);
        }
    }

    private void DrawContent(Graphics g, Rectangle p, bool live)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var title = TitleRect(p);
        if (!(live && _rename != null))
            TextRenderer.DrawText(g, GeniusMenus.CleanTitle(_tile?.Config.Title ?? ""), NF(17, true), title, NestTokens.TextPrimary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        var grid = GridRect(p);
        if (_items.Count == 0)
        {
            TextRenderer.DrawText(g, "这个盒子还是空的", NF(13, false), grid, NestTokens.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            return;
        }
        var st = g.Save();
        g.SetClip(grid);
        if (_pageFrom >= 0)
        {
            // Forward moves slide the old page left and bring the new one in from the right; at e
            // = 0.5 each is shifted half the grid width.
            double k = Math.Min(1, _pageClock.Elapsed.TotalMilliseconds / PageMs);
            double e = 1 - Math.Pow(1 - k, 3);
            int dir = Math.Sign(_page - _pageFrom);
            int shift = (int)Math.Round(grid.Width * e);
            g.DrawImage(PageBitmap(_pageFrom), grid.X - dir * shift, grid.Y);
            g.DrawImage(PageBitmap(_page), grid.X + dir * (grid.Width - shift), grid.Y);
        }
        else
        {
            if (live && _hover >= 0)
                FinderTheme.FillRound(g, Rectangle.Inflate(CellRect(grid, _hover - _page * PerPage(grid)), -S(2), 0), S(13), NestTokens.FillStrong);
            g.DrawImage(PageBitmap(_page), grid.X, grid.Y);
        }
        g.Restore(st);

        int n = PageCount;
        if (n <= 1) return;
        int d = S(6), gap = S(8);
        // The dots are centred: three 6 px dots with 8 px gaps span 34 px.
        int x = p.X + (p.Width - (n * d + (n - 1) * gap)) / 2, y = p.Bottom - S(DotsDip) / 2 - d / 2;
        for (int i = 0; i < n; i++)
            using (var b = new SolidBrush(i == _page ? NestTokens.TextPrimary : NestTokens.TextTertiary))
                g.FillEllipse(b, x + i * (d + gap), y, d, d);
    }

    private static void DrawAlpha(Graphics g, Bitmap b, RectangleF dst, double a)
    {
        // Near-zero alpha draws nothing and near-full draws plainly; otherwise a colour matrix
        // scales alpha, and the three points map the image onto dst.
        if (a <= 0.01) return;
        if (a >= 0.995) { g.DrawImage(b, dst); return; }
        using var attr = new ImageAttributes();
        attr.SetColorMatrix(new ColorMatrix { Matrix33 = (float)a });
        g.DrawImage(b, new[] { new PointF(dst.Left, dst.Top), new PointF(dst.Right, dst.Top), new PointF(dst.Left, dst.Bottom) },
            new RectangleF(0, 0, b.Width, b.Height), GraphicsUnit.Pixel, attr);
    }

    // ---------- 命中 / 鼠标 ----------

    private int ItemAt(Point pt)
    {
        var grid = GridRect(PanelRect(Size));
        // No hits during a page slide, so a click never lands on a cell that is still moving.
        if (!grid.Contains(pt) || _pageFrom >= 0) return -1;
        int cw = grid.Width / Cols;
        int col = (pt.X - grid.X) / Math.Max(1, cw), row = (pt.Y - grid.Y) / CellH;
        // A point in the right-hand remainder strip or below the last full row yields col or row
        // out of range and is rejected.
        if (col >= Cols || row >= RowsPerPage(grid)) return -1;
        int i = _page * PerPage(grid) + row * Cols + col;
        return i < _items.Count ? i : -1;
    }

    public Rectangle? IconScreenRect(NestItem item)
    {
        int i = _items.IndexOf(item);
        var grid = GridRect(PanelRect(Size));
        int per = PerPage(grid);
        // Null when the item is not on the current page.
        if (i < 0 || i / per != _page) return null;
        return RectangleToScreen(IconRect(CellRect(grid, i % per)));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover works only while fully open, not during the open or close animation.
        if (!IsOpen || _t < 0.999) return;
        int i = ItemAt(e.Location);
        if (i != _hover) { _hover = i; Invalidate(); }
        Cursor = i >= 0 || TitleRect(PanelRect(Size)).Contains(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!IsOpen) return;
        // Clicking anywhere outside the rename box commits the edit before the click is handled.
        if (_rename != null && !_rename.Bounds.Contains(e.Location)) CommitRename();
        var panel = PanelRect(Size);
        int i = ItemAt(e.Location);
        if (e.Button == MouseButtons.Right)
        {
            if (i >= 0) ItemRightClicked?.Invoke(_items[i], PointToScreen(e.Location));
            else BeginClose(_origin);          // 右键空白 / 标题 / 板外都收回
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        if (i >= 0) { ItemActivated?.Invoke(_items[i]); return; }
        if (TitleRect(panel).Contains(e.Location)) { BeginRename(); return; }
        if (!panel.Contains(e.Location)) BeginClose(_origin);   // 板内空白不动
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel down moves to the next page, wheel up to the previous.
        if (IsOpen && e.Delta != 0) Step(e.Delta < 0 ? 1 : -1);
    }

    // ---------- 改名 ----------

    public void BeginRename()
    {
        // Only one rename box can exist at a time.
        if (!IsOpen || _tile == null || _rename != null) return;
        var r = TitleRect(PanelRect(Size));
        int h = S(24);
        var box = new TextBox
        {
            Text = _tile.Config.Title,
            BorderStyle = BorderStyle.None,
            Font = NF(17, true),
            ForeColor = NestTokens.TextPrimary,
            BackColor = NestTokens.Dark ? Color.FromArgb(48, 48, 52) : Color.FromArgb(236, 236, 240),
            TextAlign = HorizontalAlignment.Center,
        };
        box.SetBounds(r.X, r.Y + (r.Height - h) / 2, r.Width, h);
        box.KeyDown += (_, ke) =>
        {
            if (ke.KeyCode == Keys.Enter) { ke.Handled = ke.SuppressKeyPress = true; CommitRename(); }
            else if (ke.KeyCode == Keys.Escape) { ke.Handled = ke.SuppressKeyPress = true; CancelRename(); }
        };
        // Losing focus commits, as Enter does; only Escape discards the edit.
        box.LostFocus += (_, _) => CommitRename();
        _rename = box;
        Controls.Add(box);
        box.Focus();
        box.SelectAll();
        Invalidate();
    }

    private void CommitRename()
    {
        var box = _rename;
        if (box == null) return;
        // _rename is cleared before the box is removed, so a LostFocus raised by removal finds
        // null and returns at once.
        _rename = null;
        string title = box.Text.Trim();
        Controls.Remove(box);
        // Disposal is deferred because this can run inside the box's own KeyDown or LostFocus
        // handler.
        if (IsHandleCreated) BeginInvoke(new Action(box.Dispose)); else box.Dispose();
        // Empty or unchanged titles are ignored; otherwise the tile does the renaming.
        if (_tile != null && title.Length > 0 && title != _tile.Config.Title) _tile.RenameFromNest(title);
        Invalidate();
    }

    private void CancelRename()
    {
        var box = _rename;
        if (box == null) return;
        _rename = null;
        Controls.Remove(box);
        if (IsHandleCreated) BeginInvoke(new Action(box.Dispose)); else box.Dispose();
        Invalidate();
    }

    // ---------- 自测 ----------

    /// <summary>板内不落在格子、标题、页点上的一点（左下角）。</summary>
    public Point DebugFindCardBlank()
    {
        var p = PanelRect(Size);
        // Left-bottom corner of the panel, below the dots row's centre, used by self-tests as a
        // blank point.
        return new Point(p.X + S(13), p.Bottom - S(8));
    }

    public Point DebugOutsidePoint() => new(Math.Max(1, PanelInsetPx / 2), Height / 2);

    public Point DebugTitleBoxCenter()
    {
        var t = TitleRect(PanelRect(Size));
        return new Point(t.X + t.Width / 2, t.Y + t.Height / 2);
    }

    /// <summary>改名走一遍：弹出改名框、写入新名、提交、核对，再改回原名。</summary>
    public void DebugRenameTest(Action<string> log)
    {
        // Renames through the real box, checks the new title, then restores the old name directly
        // on the tile.
        var tile = _tile;
        if (!IsOpen || tile == null) { log("没有打开的文件夹"); return; }
        string old = tile.Config.Title;
        log("开始 原名=" + old);
        BeginRename();
        log("改名框 " + (_rename != null ? "已出现" : "没出现"));
        if (_rename == null) return;
        _rename.Text = old + " 改";
        CommitRename();
        log("提交后 标题=" + tile.Config.Title + (tile.Config.Title == old + " 改" ? " ✓" : " ✗"));
        tile.RenameFromNest(old);
        Invalidate();
        log("已改回 标题=" + tile.Config.Title);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposes the timer, cached pages, open bitmaps and any prepared bitmaps;
            // DropPrepared also bumps the token.
            _anim.Dispose();
            ClearPages();
            _sharp?.Dispose(); _backdrop?.Dispose();
            DropPrepared();
        }
        base.Dispose(disposing);
    }
}
