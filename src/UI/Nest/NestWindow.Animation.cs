/*
 * Handles the nest window's motion and scrolling: warming a folder card on hover, the show and
 * hide animations, placing the scrolled grid, and a screenshot routine driven by flags. The
 * prewarm calls BeginPrepare on the UI thread. It then captures the screen and builds a backdrop
 * on a thread-pool task, and hands both images to AdoptPrewarmBackdrop through BeginInvoke along
 * with the token BeginPrepare returned. Meanwhile _prepTimer runs PrepStep slices of about 6ms per
 * tick. The show and hide ticks measure time on their own clocks and end by calling StopVsync, and
 * _fadingOut keeps a second hide from starting. ApplyPageScroll turns _pageScroll.Offset into grid
 * bounds, the sticky-title flag and the scroll maximum.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Media;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

public sealed partial class NestWindow
{
    /// <summary>卡片预热：抓帧与背景在后台算完再上屏；自绘拆 6ms 切片。点卡片只需换图，不白屏。</summary>
    private void PrewarmHoveredBox()
    {
        // Stopping the hover timer makes each hover fire this once. It then returns when there is
        // no hovered tile, the window is disposed or hidden, boxes are not shown, a box page is
        // open, a fade-out is running, or a vsync-driven animation is active.
        _folderHoverTimer.Stop();
        if (_hoverBoxTile is not { } tile || IsDisposed || !Visible || !_showBoxes || _openBox != null || _fadingOut || _vsync != null) return;
        // Skips work when the folder is open or closing, or is already prepared or preparing for
        // this tile at the current window Size, so repeated hovers do not restart it.
        if (_folder.IsOpen || _folder.IsClosing || _folder.IsPreparedFor(tile, Size) || _folder.IsPreparingFor(tile, Size)) return;

        try
        {
            // Resets the per-prewarm counters that NoteBlock, PrepTimerTick and
            // MaybeLogPrewarmDone accumulate. _prepLogged limits the completion line to one entry.
            _prepMaxBlockMs = 0;
            _prepSliceCount = 0;
            _prepLogged = false;
            var swBegin = System.Diagnostics.Stopwatch.StartNew();
            // BeginPrepare blocks the UI thread, so its time counts toward the longest block and
            // is logged above 4ms. The token travels with the images to AdoptPrewarmBackdrop.
            int token = _folder.BeginPrepare(tile, Size);
            double beginMs = swBegin.Elapsed.TotalMilliseconds;
            NoteBlock(beginMs);
            if (beginMs > 4) FeelLog($"卡片预热 开始（Reload 等）{beginMs:F2}ms");
            // Slicing starts at once and runs alongside the background capture.
            _prepTimer.Start();

            // Location, size, inset, radius and theme are read here on the UI thread, so the task
            // below touches no form state.
            var loc = Location;
            var size = Size;
            int inset = _folder.PanelInsetPx;
            int radius = _folder.PanelRadiusPx;
            bool dark = NestTokens.Dark;
            _ = Task.Run(() =>
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The screen copy at the window's own bounds is the sharp image, and BuildBackdrop
                // derives the backdrop from it. Neither bitmap is disposed in the task, because
                // both are handed on.
                var sharp = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(sharp))
                    g.CopyFromScreen(loc, Point.Empty, size);
                var backdrop = NestFolder.BuildBackdrop(sharp, inset, radius, dark);
                return (sharp, backdrop, bgMs: sw.Elapsed.TotalMilliseconds);
            }).ContinueWith(t =>
            {
                // The continuation runs on the thread pool, so it only logs a fault and must
                // marshal the adoption through BeginInvoke.
                if (t.IsFaulted) { FeelLog("卡片预热 后台失败：" + t.Exception?.GetBaseException().Message); return; }
                var (sharp, backdrop, bgMs) = t.Result;
                // BeginInvoke throws when the window handle is gone. Nothing would then own the
                // two bitmaps, so they are disposed here.
                try { BeginInvoke(new Action(() => AdoptPrewarmBackdrop(token, tile, sharp, backdrop, bgMs))); }
                catch (Exception) { sharp.Dispose(); backdrop.Dispose(); }
            }, TaskScheduler.Default);
        }
        catch (Exception ex) { FeelLog("卡片预热失败：" + ex.Message); }
    }

    private void AdoptPrewarmBackdrop(int token, TileWindow tile, Bitmap sharp, Bitmap backdrop, double bgMs)
    {
        var swAdopt = System.Diagnostics.Stopwatch.StartNew();
        // The return value only chooses the log wording between taken and dropped. The time spent
        // on the UI thread still counts as a block.
        bool adopted = _folder.AdoptBackdrop(token, tile, sharp, backdrop);
        double adoptMs = swAdopt.Elapsed.TotalMilliseconds;
        NoteBlock(adoptMs);
        FeelLog($"卡片预热 背景{(adopted ? "换上" : "丢弃")} 后台={bgMs:F1}ms UI={adoptMs:F2}ms");
        // Preparation can finish either here or in PrepTimerTick, whichever comes last, so both
        // places ask for the completion log.
        MaybeLogPrewarmDone();
    }

    private void PrepTimerTick()
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool more = true;
        // Runs slices until PrepStep reports no more work or 6ms have passed. With 2ms slices,
        // three run (ending at 2, 4 and 6ms) and the loop stops. A single slice can still run
        // longer, and any slice over 4ms is logged.
        while (more && sw.Elapsed.TotalMilliseconds < 6)
        {
            var sliceSw = System.Diagnostics.Stopwatch.StartNew();
            more = _folder.PrepStep();
            double ms = sliceSw.Elapsed.TotalMilliseconds;
            NoteBlock(ms);
            if (ms > 4) FeelLog($"卡片预热 切片 {_folder.LastSliceLabel} {ms:F2}ms");
            _prepSliceCount++;
        }
        // The timer stops only when PrepStep returns false. Otherwise the next tick continues the
        // work.
        if (!more) { _prepTimer.Stop(); MaybeLogPrewarmDone(); }
    }

    private void MaybeLogPrewarmDone()
    {
        // Logs once per prewarm, and only after the folder reports PrepReady, so calls from both
        // paths are harmless.
        if (_prepLogged || !_folder.PrepReady) return;
        _prepLogged = true;
        FeelLog($"卡片预热 完成 UI 最长一次阻塞={_prepMaxBlockMs:F2}ms 切片={_prepSliceCount}");
    }

    private void ShowTimer_Tick(object? sender, EventArgs e)
    {
        _showFrames++;
        _feelTicks?.Add(FeelClock.Elapsed.TotalMilliseconds);
        if (_showFrames == _debugStallTick) Thread.Sleep(80); // P0.17 体感自测：人为卡一帧（DEV）
        // t counts milliseconds since the show began. Once it reaches ShowSettleMs, every animated
        // value snaps to its final state.
        double t = _showClock.Elapsed.TotalMilliseconds;
        if (t >= ShowSettleMs)
        {
            StopVsync();
            Opacity = 1.0;
            _chrome?.SetAlpha(1);
            // The exact final position is set because each spring step rounds the offsets
            // separately.
            Location = new Point(_showToX, _showToY);  // 终点精确对齐（吸附同款）
            // P2.44 定稿：演示刷新的吸顶标题/右滑面板在窗口展开完成后再切（最棘手的"面板覆盖物理层"会话已修复）
            _dbgShowMs = t;
            // A pending flyout is shown only after the window has settled.
            FlushPendingFlyout();
            return;
        }
        // P0.17：弹跳——透明度弹簧超调真过冲（回弹点钳回手感区），位移跟随同一弹簧
        double raw = SpringStep(t, ShowSpringOmega);
        SetAlphaFast(Math.Clamp(raw, 0.02, 1.0));
        double pos = 1 - raw;
        MoveNoRedraw(_showToX + (int)Math.Round(_slideDx * pos), _showToY + (int)Math.Round(_slideDy * pos));
    }

    public void HideNest()
    {
        // Pinned mode ignores this request. HideNestNow hides regardless of mode.
        if (_mode == NestMode.Pinned) return;
        HideNestNow();
    }

    public void HideNestNow()
    {
        CloseFlyout();
        _pendingFlyoutTile = null;
        // When the window is already hidden or fading, only the hide time is recorded. Every path
        // updates _lastHideTick.
        if (!Visible || _fadingOut) { _lastHideTick = Environment.TickCount64; return; }
        StopVsync();
        _fadingOut = true;
        // 变形收起（滴答成型反转，解析手感校准）：来源是顶条带+顶部停靠+九宫绘制可用
        if (_fromTop && _mode == NestMode.Popover && !Notes.NoteMotion.ReducedMotion()
            && NestTopHandle.RestForMorph(out var rect, out var color, out var pm))
            try
            {
                // Snapshots the current window for NestMorph.Close, which morphs from Bounds
                // toward the handle rect, and the callback lands the handle. The window is then
                // made nearly invisible. Any exception clears _morphHide, so the plain fade runs
                // instead.
                var snap = new Bitmap(Width, Height);
                DrawToBitmap(snap, new Rectangle(0, 0, Width, Height));
                NestMorph.Close(Bounds, rect, MorphRadius(), snap, color, () => NestTopHandle.LandAfterMorph(pm));
                _morphHide = true;
                Opacity = 0.02; _chrome?.SetAlpha(0.02);
                SetAlphaFast(0);
                FeelLog($"变形 收起 → {pm} {rect}");
            }
            catch { _morphHide = false; }
        // Both paths restart the hide clock and drive HideTimer_Tick from vsync. In morph mode the
        // tick only holds alpha at 0.
        _hideClock.Restart();
        StartVsync(() => HideTimer_Tick(null, EventArgs.Empty));
        _lastHideTick = Environment.TickCount64;
    }

    /// <summary>P0.17 收起：透明度按二次曲线在 160ms 内淡出；变形收起时直接隐去。</summary>
    private void HideTimer_Tick(object? sender, EventArgs e)
    {
        _feelTicks?.Add(FeelClock.Elapsed.TotalMilliseconds);
        double t = _hideClock.Elapsed.TotalMilliseconds;
        // Progress reaches 1 at 160ms and alpha is 1 - prog². At 80ms prog is 0.5, giving alpha
        // 0.75, and the floor is 0.02.
        double prog = Math.Min(1.0, t / 160.0);
        if (_morphHide) SetAlphaFast(0);
        else
        {
            SetAlphaFast(Math.Clamp(1 - prog * prog, 0.02, 1.0));
        }
        // When the fade completes, the flags are cleared, the window is hidden, and the folder is
        // closed. Opacity and chrome alpha are restored, and the hover and selection indices are
        // reset.
        if (prog >= 1.0)
        {
            StopVsync();
            _hideClock.Stop();
            _dbgHideMs = t;
            _fadingOut = false;
            _morphHide = false;
            Hide();
            CloseFolderNow();
            Opacity = 1.0;
            _chrome?.SetAlpha(1);
            _hoverRow = -1; _hoverGroup = -1; _hoverHeader = -1; _hoverSeg = -1; _hoverAll = false; _hoverSearch = false; _selRow = -1;
        }
    }

    private void ApplyPageScroll()
    {
        // With no rows visible, the grid is hidden, the sticky title is cleared and the scroll
        // range is zeroed.
        if (_grid == null || IsDisposed) return;
        int vh = Height;
        int pad = PadPx;
        int cw = ContentW;
        int scroll = _pageScroll.Offset;
        if (!RowsVisible)
        {
            _grid.Visible = false;
            _stickyTitle = false;
            _pageScroll.SetMax(0);
            return;
        }
        if (_searching || !FavPage)
            _grid.Visible = false;
        else
        {
            // gTop is the grid's scrolled top, and the visible span is clipped to [_pageTop, vh].
            // Shift records how far the content starts above the visible top. For example, _gridY
            // 300, scroll 200 and _pageTop 150 give gTop 100, show 150 and Shift -50.
            int gTop = _gridY - scroll;
            int show = Math.Max(_pageTop, gTop);
            int showEnd = Math.Min(vh, gTop + _gridContentH);
            if (showEnd <= show) _grid.Visible = false;
            else
            {
                _grid.SetBounds(pad, show, cw, showEnd - show);
                _grid.Shift = gTop - show;
                _grid.Visible = true;
            }
        }
        // 上吸顶：组标题走到表头下方就切吸顶条带，分组操作在顶部常驻（大厅自动隐藏逻辑搬来）
        _stickyTitle = !_searching && (_recentTitleY - scroll <= _pageTop + S(9));
        // The range is the list bottom plus an S(21) margin minus the window height, floored at 0
        // when the content fits.
        int maxScroll = _listY + _rowsContentH + S(21) - vh;
        _pageScroll.SetMax(Math.Max(0, maxScroll));
    }

    /// <summary>拖拽停留在列表可视区边缘时自动滚动（大厅同款，相邻分组直接在窗里搬运）。</summary>
    private void AutoScrollForDrag(int screenY)
    {
        // Only the y value matters. Within S(34) of the page top or the window bottom, the view
        // scrolls S(12) from Target rather than Offset, so repeated calls accumulate.
        if (_showBoxes || _searching) return;
        var cpt = PointToClient(new Point(0, screenY));
        int edge = S(34), step = S(12);
        if (cpt.Y < _pageTop + edge) _pageScroll.ScrollTo(_pageScroll.Target - step);
        else if (cpt.Y > Height - edge) _pageScroll.ScrollTo(_pageScroll.Target + step);
    }

    /// <summary>页级滚动（滚轮）。</summary>
    private void HandlePageWheel(int delta)
    {
        if (!RowsVisible) return;
        // Each wheel delta is scaled with a step of S(102).
        _pageScroll.Wheel(delta, S(102));
    }

    private void EnsureGridRowVisible(int row)
    {
        // The row's top is measured in scroll coordinates relative to _pageTop. A row above the
        // view scrolls to its top, and a row below aligns its bottom with the viewport bottom.
        // Otherwise the view stays put. vh is at least 1.
        int yTop = _gridY + row * _grid!.CellHeight - _pageTop;
        int yBot = yTop + _grid.CellHeight;
        int vh = Math.Max(1, Height - _pageTop);
        int cur = _pageScroll.Target;
        int want = cur;
        if (yTop < cur) want = yTop;
        else if (yBot > cur + vh) want = yBot - vh;
        _pageScroll.ScrollTo(want);
    }

    /// <summary>页级滚动露出的顶部背景。Clip 区会跳过背景图层，位移后这里会穿出前一帧残影。</summary>
    private void EraseAbovePage(Graphics g)
    {
        // Repaints the strip above _pageTop from the cached background so scrolled content does
        // not show through.
        if (_baseBg == null || _pageTop <= 0) return;
        var r = new Rectangle(0, 0, Width, _pageTop);
        g.DrawImage(_baseBg, r, r, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// 分组吸顶条带（P2.38）：滚过页顶后代替开始列的组标题，面板材质不透视（原画只画表格时开始列在背景图里，
    /// 现在分组横栏 + 页面滚动会露出图层叠放问题，大厅 ListView 里同款）。色调用不透明度，不用 Clear，防玻璃外圈断层。
    /// </summary>
    private void DrawStickyBand(Graphics g)
    {
        // The band is S(BandDip) tall at _pageTop. It is painted as background, then tint, then a
        // half-pixel separator on its last row.
        var band = new Rectangle(0, _pageTop, Width, S(BandDip));
        if (_baseBg != null) g.DrawImage(_baseBg, band, band, GraphicsUnit.Pixel);
        using (var wash = new SolidBrush(NestTokens.BandTint)) g.FillRectangle(wash, band);
        using var pen = new Pen(NestTokens.Separator, 0.5f);
        g.DrawLine(pen, band.X, band.Bottom - 1, band.Right, band.Bottom - 1);
    }

    /// <summary>平均亮度（稀疏采样）。</summary>
    private static double AverageLuma(Bitmap b)
    {
        double sum = 0;
        // Samples about a 16×16 grid, with steps of at least 1 for tiny images, using Rec.601
        // weights. A 1600×900 image gives sx 100 and sy 56, for 16×17 = 272 samples. A zero-sized
        // image returns 128.
        int n = 0, sx = Math.Max(1, b.Width / 16), sy = Math.Max(1, b.Height / 16);
        for (int y = 0; y < b.Height; y += sy)
            for (int x = 0; x < b.Width; x += sx)
            { var c = b.GetPixel(x, y); sum += 0.299 * c.R + 0.587 * c.G + 0.114 * c.B; n++; }
        return n == 0 ? 128 : sum / n;
    }

    // ---------- P0.20 自测：卷动状态截图（nestscroll=像素 可与 nestgroup=分组名/nesthome/nestlight/nestdark/nestboxshot 同条用） ----------

    /// <summary>P2.48n 冒烟多场景：nestscroll=px + nestgroup=分组|nesthome + nestlight/nestdark + nestboxshot（卡总览）；每帧切分组/外观，结束恢复。</summary>
    public static void DebugScrollShot(string dir, string flagText)
    {
        // Accepts nestscroll=N or nestscroll:N and defaults to 0. The group name runs until
        // whitespace or one of ; | , characters.
        var sm = System.Text.RegularExpressions.Regex.Match(flagText, @"nestscroll[=:](\d+)");
        int px = sm.Success ? int.Parse(sm.Groups[1].Value) : 0;
        var gm = System.Text.RegularExpressions.Regex.Match(flagText, @"nestgroup[=:]([^\s;|,]+)");
        string? group = gm.Success ? gm.Groups[1].Value : null;
        string? appearance = flagText.Contains("nestlight") ? "light" : flagText.Contains("nestdark") ? "dark" : null;
        bool boxes = flagText.Contains("nestboxshot");
        var inst = Instance;
        var cfg = ConfigurationService.CurrentConfig;
        // The starting appearance, defaulting to "home", is kept so it can be restored after the
        // shot.
        string startAppearance = cfg.NestAppearance ?? "home";
        FrameLog($"[2.48n] 开始：分组={group ?? "(当前)"} 滚动={px} 外观={startAppearance}->{appearance ?? "(不改)"}");
        // Shows and activates the window, then closes any box page and folder, so each shot starts
        // from the same state.
        if (!inst.Visible) inst.ShowFromHotkey();
        if (inst.Visible) inst.Activate();   // 底层截图会被墙纸预览反客为主——必须拿到前台再截（源头规治自测夹具）
        if (inst._openBox != null) inst.CloseBoxPage();
        inst.CloseFolderNow();   // P2.47z 夹具：截图前清文件夹——盒子页头互换是背景链例外的"S 型问题"，不能让它污染状态
        if (boxes) DebugShowBoxesTab();   // 走真实入口（切页 + 展开当前组 + 入动）——不自造状态
        else inst.SetPage(false);
        // The group name matches case-insensitively but is stored with the store's casing. Unknown
        // names are ignored, and groups are not applied in boxes mode.
        if (!boxes && group != null && FavStore.GetGroups().Any(x => string.Equals(x, group, StringComparison.OrdinalIgnoreCase)))
            inst._activeGroup = FavStore.GetGroups().First(x => string.Equals(x, group, StringComparison.OrdinalIgnoreCase));
        // The appearance is switched and saved only when it differs, and the restore below uses
        // the same test.
        if (appearance != null && appearance != startAppearance)
        {
            cfg.NestAppearance = appearance;
            try { ConfigurationService.Save(cfg); } catch { }
            NotifyAppearanceChanged();   // 走真实换肤链（背景+配置同帧换，鲁棒性：直接写 cfg 不触发系统重绘）
        }
        inst.ReloadData();
        inst.UpdateLayoutAndSize();   // 卡总览下 ShownRows() 是自由元——切分组后怪高，显式重排才有真实高度可夹
        // Two chained one-shot timers: 700ms before scrolling and 600ms more before capture. Each
        // timer stops and disposes itself in its tick.
        var t1 = new System.Windows.Forms.Timer { Interval = 700 };
        t1.Tick += (_, _) =>
        {
            t1.Stop(); t1.Dispose();
            if (!boxes)
            {
                inst._pageScroll.Reset();
                inst._pageScroll.ScrollTo(px);   // 标尺 62 锁定：自由元高度把尾部自然露出，不再需要切分夹住
            }
            var t = new System.Windows.Forms.Timer { Interval = 600 };
            t.Tick += (_, _) =>
            {
                t.Stop(); t.Dispose();
                try
                {
                    using var bmp = new Bitmap(inst.Width, inst.Height);
                    using (var gg = Graphics.FromImage(bmp))
                    {
                        // Renders the window into the bitmap's device context. ReleaseHdc sits in
                        // finally because the Graphics cannot be used or disposed while the HDC is
                        // held.
                        IntPtr hdc = gg.GetHdc();
                        try { DbgPrintWindow(inst.Handle, hdc, 2 /*PW_RENDERFULLCONTENT*/); }
                        finally { gg.ReleaseHdc(hdc); }
                    }
                    // For example, px 300, group Work and appearance dark give
                    // snapshot_nest_scroll_300_Work_dark.png. Boxes mode uses snapshot_nest_boxes
                    // plus any appearance suffix.
                    string name = (boxes ? "snapshot_nest_boxes" : $"snapshot_nest_scroll_{px}" + (group != null ? "_" + group : "")) + (appearance != null ? "_" + appearance : "") + ".png";
                    bmp.Save(Path.Combine(dir, name), ImageFormat.Png);
                    FrameLog($"[2.48n] 截图 {name}：偏移={inst._pageScroll.Offset} 最大={inst._pageScroll.Max} 吸顶={inst._stickyTitle} 网格顶={inst._gridY - inst._pageScroll.Offset} 网格高={inst._gridContentH} 分组页高={inst._pageTop}");
                    FrameLog($"[2.48n] 自适应：壁纸亮度={inst._glassLum:F1} 额外色调不透明度={inst._glassExtra}（其中玻璃浓度 {NestTokens.GlassDensityOffset()}） 估算文字对比度={NestTokens.EstimateContrast(inst._glassLum, inst._glassExtra):F2}:1（主文字需 ≥7）");
                }
                catch (Exception ex) { FrameLog("[2.48n] 截图失败：" + ex.Message); }
                // This runs even when the capture failed, because the catch above swallows the
                // error.
                if (appearance != null && appearance != startAppearance)
                {
                    cfg.NestAppearance = startAppearance;
                    try { ConfigurationService.Save(cfg); } catch { }
                    NotifyAppearanceChanged();   // 恢复也走真实换肤链
                    FrameLog("[2.48n] 外观已恢复：" + startAppearance);
                }
            };
            t.Start();
        };
        t1.Start();
    }
}
