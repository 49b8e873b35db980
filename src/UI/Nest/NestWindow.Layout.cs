/*
 * Lays out and paints the nest window: row positions grouped by day, the animated search box, and
 * the OnPaint pipeline. OnPaint bakes the wallpaper glass into a cached _baseBg and rebuilds it
 * only when the skin version, size or dirty flag changes. It then draws that image and layers
 * rows, header, search, toast, grabber, tabs, sticky band, title and scrollbar on top.
 * RelayoutRows fills _rowTop and _rowHeader for RowRect, and _rowsContentH for the scroll range.
 * SearchTimer_Tick advances _searchT, which drives SearchRectAt, LayoutSearchBox and ChromeAlpha.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

public sealed partial class NestWindow
{
    /// <summary>主列表左右缩进（大厅页面边距，按用户裁定一致）。</summary>
    private int PadPx => S(21);
    private int ContentW => Width - PadPx * 2;   // 列表/页头共用的内容宽（PagePad 21×2）

    // ---- 几何缓存（设计口径 → DPI）----
    private Rectangle RowRect(int i)
    {
        // An out-of-range index returns Rectangle.Empty. The rectangle extends S(8) beyond the
        // padding on each side and moves with the scroll offset.
        if (i < 0 || i >= _rowTop.Length) return Rectangle.Empty;
        return new Rectangle(PadPx - S(8), _listY + _rowTop[i] - _pageScroll.Offset, ContentW + S(16), S(RecentRowH));
    }

    /// <summary>搜索栏宽随进度补间：收起时是右上长条，展开向左长成大框（icon 位置不动，Spotlight 式联动）。</summary>
    private Rectangle SearchRectAt(float t)
    {
        var btn = _searchBtnRect;   // icon 区（展开框的左锚点）
        // Both edges interpolate from the button toward the target span. With button 600–630,
        // right 700 and left 323, t 0.5 gives a 462 and b 665. The width never drops below 1.
        int right = (_filesHeaderRect.IsEmpty ? _menuRect.Left : _filesHeaderRect.Left) - S(8), left = Math.Max(S(21), right - S(377)); // 信标栏加宽至 377
        t = Math.Clamp(t, 0f, 1f);
        int a = (int)Math.Round(btn.Left + (left - btn.Left) * t);
        int b = (int)Math.Round(btn.Right + (right - btn.Right) * t);
        return Rectangle.FromLTRB(a, btn.Y, Math.Max(a + 1, b), btn.Bottom);
    }

    private void LayoutSearchBox()
    {
        if (_searchBtnRect.IsEmpty || _menuRect.IsEmpty) return;
        // Does nothing until both the button and menu rectangles exist.
        _searchRect = SearchRectAt(_searchT);
        // 右锚：无输入时 "Esc 取消" 点击区（连同输入框一起淡出）；有输入时 × 清除
        int escW = _txtSearch.Text.Length == 0 ? TextRenderer.MeasureText("Esc 取消", NF(11, false)).Width : S(13);
        int xsz = S(13);
        _clearRect = new Rectangle(_searchRect.Right - S(8) - xsz, _searchRect.Y + (_searchRect.Height - xsz) / 2, xsz, xsz);
        int left = _searchRect.X + S(26);
        int right = _searchRect.Right - S(8) - escW - S(8);   // 收起态右侧 Esc/× 区；展开态从输入框右边起一并隐藏
        int h = S(20);   // 输入框净高：给满字形，防削顶
        _txtSearch.Font = NF(13, false);
        _txtSearch.ForeColor = NestTokens.TextPrimary;
        _txtSearch.BackColor = SearchBackColor();
        // The input is vertically centred at height S(20) and is at least S(20) wide.
        _txtSearch.SetBounds(left, _searchRect.Y + (_searchRect.Height - h) / 2, Math.Max(S(20), right - left), h);
    }

    private void AnimateSearch(bool open)
    {
        // Starting from the current _searchT lets a reversal mid-animation continue without a
        // jump. The timer starts only if it is not already running.
        _searchFrom = _searchT;
        _searchTarget = open ? 1f : 0f;
        _searchAnimStart = Environment.TickCount64;
        if (!_searchTimer.Enabled) _searchTimer.Start();
    }

    private void SearchTimer_Tick(object? sender, EventArgs e)
    {
        // At 100ms p is 0.5, so ease is 0.875 and the box sits 87.5% of the way to the target. At
        // the end it snaps exactly to the target.
        double p = Math.Min(1.0, (Environment.TickCount64 - _searchAnimStart) / 200.0);
        double ease = 1 - Math.Pow(1 - p, 3);   // easeOutCubic（口径 200ms）
        _searchT = (float)(_searchFrom + (_searchTarget - _searchFrom) * ease);
        if (p >= 1.0) { _searchT = _searchTarget; _searchTimer.Stop(); }
        LayoutSearchBox();
        Invalidate();   // 进度变化必须重画
    }

    /// <summary>按钮绘制透明度：搜索框展开时整组淡出，收起时淡入。</summary>
    private float ChromeAlpha() => 1f - Math.Clamp(_searchT / 0.6f, 0f, 1f);

    /// <summary>按时间分组布局（今天/昨天/更早；组间 8dip）。</summary>
    private void RelayoutRows()
    {
        // A day header takes S(21), each later group adds an S(8) gap first, and each row takes
        // S(RecentRowH). With rows of 40, two today rows and one from yesterday give tops 21, 61
        // and 130, and a height of 170. Groups are compared with the previous row only, so rows
        // must arrive in group order.
        var shown = ShownRows();
        int n = shown.Count;
        _rowTop = new int[n];
        _rowHeader = new string[n];
        int rowH = S(RecentRowH), hh = S(21), gap = S(8);
        int acc = 0;
        string? last = null;
        for (int i = 0; i < n; i++)
        {
            var row = shown[i];
            if (!_searching && row.Kind != RowKind.SearchAll)
            {
                string g = GroupOf(row.Stamp);
                if (!string.Equals(g, last, StringComparison.Ordinal))
                {
                    if (last != null) acc += gap;
                    _rowHeader[i] = g;
                    acc += hh;
                    last = g;
                }
            }
            _rowTop[i] = acc;
            acc += rowH;
        }
        _rowsContentH = acc;
    }

    private static string GroupOf(DateTime t)
    {
        // Any date other than today or yesterday, including a future one, falls into 更早.
        if (t.Date == DateTime.Today) return "今天";
        if (t.Date == DateTime.Today.AddDays(-1)) return "昨天";
        return "更早";
    }

    /// <summary>文件图标（懒加载）。</summary>
    private static Bitmap? FilesIcon
    {
        get
        {
            // A failed load leaves the icon null, so the next access tries again.
            if (_filesIcon == null)
                try
                {
                    using var ico = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "files.ico"), new Size(32, 32));
                    _filesIcon = ico.ToBitmap();
                }
                catch { }
            return _filesIcon;
        }
    }

    private static Font PillBold => _pillBold ??= new Font(FinderTheme.Body.FontFamily, 9f, FontStyle.Bold, GraphicsUnit.Point);

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _baseBg?.Dispose();
        _baseBg = null;
        base.OnFormClosed(e);
    }

    /// <summary>皮肤版本同步：换肤后 NestWindow 自己的 _baseBg 也要重烤。</summary>
    private void SyncSkin()
    {
        // When the skin version changes, dropping _baseBg makes the next OnPaint rebuild it, and
        // the folder is told to refresh its skin.
        if (_skinVersionSeen == GeniusSkins.Version) return;
        _skinVersionSeen = GeniusSkins.Version;
        _baseBg?.Dispose();
        _baseBg = null;          // → 重烤；顶条带/浮动头跟 _baseBg 走
        _folder.InvalidateSkin();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        _feelPaints?.Add(FeelClock.Elapsed.TotalMilliseconds);    // P0.17 体感自测：卡顿裁定用的逐帧时钟（DEV 钩子，非 DEV 空指针判不记）
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int padX = PadPx, radius = 0;   // 平底：直角（统一裸玻璃平底）
        SyncSkin();

        // 背景图缓存：静止时用缓存（无闪烁、省 CPU），尺寸/皮肤/脏标记变化时重烤；拖拽尺寸中沿用旧图
        bool isResizing = _sizeMoving && _baseBg != null;   // Sizing 转场中：沿用旧背景，不重烤
        // While resizing with an existing cache, the old image is stretched instead of rebuilt.
        // Otherwise a dirty flag, missing cache or size change triggers a rebuild into a new
        // bitmap.
        bool needsBgRedraw = !isResizing && (_baseDirty || _baseBg == null || _baseSize != Size);
        var src = isResizing || !needsBgRedraw ? _baseBg! : new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        if (needsBgRedraw)
        {
            using var bg = Graphics.FromImage(src);
            bg.SmoothingMode = SmoothingMode.AntiAlias;
            // Uses the density offset unless the wallpaper renders, in which case the value comes
            // from its luma. If rendering throws, the glass fill still runs with gd.
            int gd = NestTokens.GlassDensityOffset();
            try
            {
                using var wall = WallpaperGlass.Render(new Rectangle(Left, Top, Width, Height), _sizeMoving);
                if (wall != null)
                {
                    // 壁纸降饱和（保留 45%）
                    using var ia = new ImageAttributes();
                    ia.SetColorMatrix(new ColorMatrix(new float[][]
                    {
                        new float[] {0.566930f, 0.116930f, 0.116930f, 0, 0},
                        new float[] {0.393360f, 0.843360f, 0.393360f, 0, 0},
                        new float[] {0.039710f, 0.039710f, 0.489710f, 0, 0},
                        new float[] {0, 0, 0, 1, 0},
                        new float[] {0, 0, 0, 0, 1},
                    }));
                    bg.DrawImage(wall, new Rectangle(0, 0, Width, Height), 0, 0, wall.Width, wall.Height, GraphicsUnit.Pixel, ia);
                    // Luma is measured on the unfiltered wallpaper, not the desaturated copy.
                    _glassLum = AverageLuma(wall);
                    gd = NestTokens.GlassExtraAlpha(_glassLum);
                }
                _glassExtra = gd;
            }
            catch { /* 退回背景块 */ }
            var rc = FinderTheme.Round(new RectangleF(0, 0, Width - 1, Height - 1), radius);
            try
            {
                // Fills the glass, then a one-unit highlight across the top clipped to the shape.
                // Save and Restore limit the clip to that highlight.
                NestTokens.FillGlass(bg, rc, new Rectangle(0, 0, Width, Height), gd);
                var st = bg.Save();
                bg.SetClip(rc);
                using (var hl = new SolidBrush(NestTokens.GlassHighlight)) bg.FillRectangle(hl, radius, 0, Math.Max(0, Width - radius * 2), Math.Max(1, S(1)));
                bg.Restore(st);
            }
            finally { rc.Dispose(); }
            // The old cache is disposed only after the new one is fully built.
            _baseBg?.Dispose();
            _baseBg = src;
            _baseSize = Size;
            _baseDirty = false;
            _chrome?.Refresh();   // 浮动标题条带跟随背景重烤（滚动/尺寸/皮肤同款）
        }

        // 拽窗垫背景色：尺寸调整时先铺面板色，防边缘露底。
        if (isResizing) g.Clear(NestTokens.Panel);
        // 拽窗期用 Bilinear 降低逐帧重采样开销，静止时用 HighQualityBilinear
        g.InterpolationMode = isResizing ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBilinear;
        // During a resize the cached image may not match the client size, which is why the panel
        // colour is cleared underneath first.
        g.DrawImage(src, ClientRectangle);

        using (var rcb = FinderTheme.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), radius))
        using (var pen = new Pen(NestTokens.PanelBorder, 0.5f * S(100) / 100f))
            g.DrawPath(pen, rcb);

        // Rows are drawn before EraseAbovePage so the strip above the page covers rows scrolled up
        // into it.
        if (RowsVisible)
        {
            DrawRows(g, padX);
            EraseAbovePage(g);   // P0.18：卷动出的顶部背景（含 Clip 跳过的那部分）
        }
        // When a box is open on the boxes page its page header replaces the main header.
        if (_showBoxes && _openBox != null) DrawPageHeader(g, padX);
        else DrawHeader(g, padX);
        DrawSearch(g);
        if (_txtSearch.Visible) _txtSearch.BackColor = SearchBackColor();   // 输入框底色跟玻璃同步
        if (_toastOn) DrawToast(g);
        DrawGrabber(g);   // 底部拖拽把手（常驻）：贴下缘居中，送文件入容器
        if (RowsVisible)
        {
            if (FavPage) DrawGroupTabs(g, padX);   // 搜索态与系统收藏页都不画
            if (!_searching)
            {
                // 吸顶条带：只在开始列的组标题上内容时出（选区条带本就自带淡化）。
                if (_stickyTitle && (FavPage || _pageScroll.Offset > 0)) DrawStickyBand(g);
                // When sticky, the title is pinned at _pageTop + S(9). Otherwise it follows the
                // scroll.
                DrawRecentTitle(g, padX, _stickyTitle ? _pageTop + S(9) : _recentTitleY - _pageScroll.Offset);
            }
            int vh = Math.Max(0, Height - _pageTop);
            // The scrollbar track lies below _pageTop, and its content length is the viewport plus
            // Max.
            _pageScroll.DrawBar(g, new Rectangle(0, _pageTop, Width, vh), vh + _pageScroll.Max, S(4), S(3), 89);
        }
    }

    // ---------- 绘制小件 ----------
    private Font NF(int px, bool bold = false) => NestTokens.NestFont(px, bold, NestTokens.FontK(this));

    /// <summary>
    /// 1.5 design units scaled by S.
    /// </summary>
    private float LineW() => 1.5f * S(100) / 100f;
    private static void FillCircle(Graphics g, Rectangle r, Color c) { using var b = new SolidBrush(c); g.FillEllipse(b, r); }

    private void DrawFolderLine(Graphics g, RectangleF r, Color color)
    {
        // The points are fractions of r tracing a folder with a tab. The figure stays open along
        // the bottom edge.
        float x = r.X, y = r.Y, w = r.Width, h = r.Height;
        using var p = new GraphicsPath();
        p.AddLines(new[]
        {
            new PointF(x + w * 0.040f, y + h * 0.850f),
            new PointF(x + w * 0.040f, y + h * 0.120f),
            new PointF(x + w * 0.420f, y + h * 0.120f),
            new PointF(x + w * 0.500f, y + h * 0.280f),
            new PointF(x + w * 0.960f, y + h * 0.280f),
            new PointF(x + w * 0.960f, y + h * 0.850f)
        });
        using var pen = new Pen(color, LineW()) { LineJoin = LineJoin.Round };
        g.DrawPath(pen, p);
    }
}
