/*
 * Handles pointer input for the docked panel: painting the grabber pill and the "recent" title
 * band, hover tracking, clicks, wheel scrolling, and the hover-to-switch ("dwell") mechanism.
 * OnMouseMove recomputes every hover index from rectangles stored by the paint code, so
 * hit-testing only works once a paint has filled those rectangles. UpdateDwell starts a timed
 * dwell on a page tab, group tab or recent segment, and AnimTick later fires ApplyDwellSwitch. The
 * paint helpers draw the dwell progress, and the one 16 ms timer from EnsureAnim drives both
 * button hover fades and dwell progress. It stops itself when idle. The menu helpers and the
 * Debug* entry points reuse this state to open menus or fake a hover before a delayed screenshot.
 */
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.Threading;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>猫窝：停靠在屏幕一侧的常驻窗口。</summary>
public sealed partial class NestWindow : Form
{
    /// <summary>
    /// Draws the handle pill centred horizontally near the top edge. It is orange when pinned,
    /// otherwise a faint white or black depending on the dark theme.
    /// </summary>
    private void DrawGrabber(Graphics g)
    {
        // iOS 式 handlebar：短胶囊药丸。
        int gw = S(34);
        // The height is floored at 2 px so the pill never vanishes at small scales. The corner
        // radius gh/2 then turns it into a full capsule.
        int gh = Math.Max(2, S(5));
        var r = new Rectangle((Width - gw) / 2, S(5), gw, gh);
        var col = _mode == NestMode.Pinned
            ? Color.FromArgb(200, 255, 159, 10)
            : (NestTokens.Dark ? Color.FromArgb(70, 255, 255, 255) : Color.FromArgb(38, 0, 0, 0));
        // Antialiasing is turned on only for this fill, and the caller's smoothing mode is
        // restored afterwards.
        var saved = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        FinderTheme.FillRound(g, r, gh / 2f, col);
        g.SmoothingMode = saved;
    }

    /// <summary>
    /// Lays out and draws the row above the recent list, storing hit rectangles in
    /// _recentTitleRect, _segRects and _allRect for the mouse handlers.
    /// </summary>
    private void DrawRecentTitle(Graphics g, int pad, int y)
    {
        int h = S(RecentTitleH);
        _recentTitleRect = new Rectangle(pad, y, ContentW, h);
        // 收藏页（非搜索）吃掉「最近」页：小节头，真正的入口在下面。
        if (FavPage && !_searching)
        {
            // In this branch no segmented control is drawn. Emptying the segment rectangles stops
            // hover, dwell and click tests from hitting stale cells left by an earlier layout.
            for (int i = 0; i < _segRects.Length; i++) _segRects[i] = Rectangle.Empty;
            Font tf = NF(13, true);
            TextRenderer.DrawText(g, "刚用过", tf, new Rectangle(pad, y, ContentW / 2, h),
                NestTokens.TextSecondary, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            string leading = "全部在「最近」 ›";
            Font lf = NF(11);
            // The link is right-aligned against the right padding. Its width is the measured text
            // plus S(4), so _allRect matches the clickable text.
            int rw = TextRenderer.MeasureText(leading, lf).Width + S(4);
            _allRect = new Rectangle(Width - pad - rw, y, rw, h);
            TextRenderer.DrawText(g, leading, lf, _allRect, _hoverAll ? NestTokens.TextPrimary : NestTokens.Accent,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            return;
        }
        Font tf0 = NF(13, true);
        bool showBand = FavPage || _searching;
        // Without the "最近" label, leftW is negative so that it cancels the S(4)+S(8) gap added
        // when segX is computed, and the track starts near pad instead of after a label.
        int leftW = showBand ? TextRenderer.MeasureText("最近", tf0).Width : -S(12);
        if (showBand)
        {
            TextRenderer.DrawText(g, "最近", tf0, new Rectangle(pad, y, leftW + S(4), h),
                NestTokens.TextSecondary, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        string[] names = { "文件夹", "文件", "程序" };
        Font segFont = NF(11);
        int segOuterPad = S(2);
        int segPillH = S(RecentTitleH);
        // Each cell is as wide as its text plus S(16) of padding. The track is the sum of the
        // cells plus S(2) on each side.
        int[] segW = names.Select(n => TextRenderer.MeasureText(n, segFont).Width + S(16)).ToArray();
        int segX = pad + leftW + S(4) + S(8);
        int segTotalW = segW.Sum() + segOuterPad * 2;
        var track = new Rectangle(segX, y + (h - segPillH) / 2, segTotalW, segPillH);
        DrawTrack(g, track, S(7));
        int cx = segX + segOuterPad;
        // Cell i is stored in _segRects[i] and compared with _recentKind, so segment index, recent
        // kind and dwell key 200+i all refer to the same entry.
        for (int i = 0; i < 3; i++)
        {
            var cell = new Rectangle(cx, track.Y + segOuterPad, segW[i], segPillH - segOuterPad * 2);
            _segRects[i] = cell;
            bool sel = _recentKind == i;
            // The selected cell never shows dwell fill. Otherwise hover gets the strong fill, and
            // the dwell fill is painted first so hover and text sit on top of it.
            if (!sel) DrawDwellFill(g, cell, 200 + i, S(6));
            if (sel) DrawSegSelected(g, cell, S(6), true);
            else if (_hoverSeg == i)
                FinderTheme.FillRound(g, cell, S(6), NestTokens.FillStrong);
            TextRenderer.DrawText(g, names[i], segFont, cell,
                sel ? NestTokens.TextPrimary : NestTokens.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            // The dwell progress line is drawn after the text so the bar stays visible over the
            // label.
            DrawDwellLine(g, cell, 200 + i);
            cx += segW[i];
        }

        // Kind 2 has no "全部" link. An empty _allRect makes the hover and click tests on it fail.
        if (_recentKind == 2) { _allRect = Rectangle.Empty; return; }

        string txt = "全部 ›";
        Font tf2 = NF(11);
        int w = TextRenderer.MeasureText(txt, tf2).Width + S(4);
        _allRect = new Rectangle(Width - pad - w, y, w, h);
        TextRenderer.DrawText(g, txt, tf2, _allRect, NestTokens.TextSecondary,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    /// <summary>
    /// Scrolls the page just enough that row i is fully visible below the sticky band. Out-of-range
    /// indices are ignored.
    /// </summary>
    private void EnsureRowVisible(int i)
    {
        if (i < 0 || i >= _rowTop.Length) return;
        // While searching there is no sticky band, so rows may sit right at the top of the
        // viewport.
        int stickyH = _searching ? 0 : S(BandDip);
        // Converts the row's offset within the list into page-scroll coordinates by adding the
        // list's offset below the page top.
        int top = _listY - _pageTop + _rowTop[i];
        int bottom = top + S(RecentRowH);
        // The animation's target, not its current position, is used, so repeated calls during a
        // running scroll do not undershoot.
        int scroll = _pageScroll.Target;
        int vis = Math.Max(1, Height - _pageTop);
        int target = scroll;
        // Example: scroll 100, stickyH 20, row top 110 → 110 < 120, so the target becomes 90 and
        // the row lands just under the band. A row below the viewport is scrolled so its bottom
        // meets the viewport's bottom.
        if (top < scroll + stickyH) target = Math.Max(0, top - stickyH);
        else if (bottom > scroll + vis) target = bottom - vis;
        _pageScroll.ScrollTo(target);
    }

    /// <summary>
    /// Recomputes every hover index from the stored layout rectangles and repaints only when one
    /// changes. It then feeds the dwell timer and picks the cursor.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var p = e.Location;
        bool pin = _hoverPin;
        // The pin tooltip is shown once, on the transition into hover, not on every move inside
        // the rectangle.
        _hoverPin = !_pinHeaderRect.IsEmpty && _pinHeaderRect.Contains(p);
        if (pin != _hoverPin)
        {
            Invalidate();
            if (_hoverPin) _tip.Show("已固定 · 点一下取消", this, _pinHeaderRect.X - S(40), _pinHeaderRect.Bottom + S(4), 1500);
        }
        int hp = _hoverPage;
        _hoverPage = -1;
        for (int i = 0; i < _pageRects.Length; i++)
            if (_pageRects[i].Contains(p)) { _hoverPage = i; break; }

        // 搜索中隐藏。
        int ho = _hoverHeader;
        _hoverHeader = -1;
        // The search button counts only when search is closed and its open/close animation has
        // fully settled. The order gives the search button priority over the files and menu
        // buttons.
        if (!_searching && _searchT <= 0.001f && _searchBtnRect.Contains(p)) _hoverHeader = 0;
        else if (!_filesHeaderRect.IsEmpty && _filesHeaderRect.Contains(p)) _hoverHeader = 1;
        else if (_menuRect.Contains(p)) _hoverHeader = 2;
        if (_hoverHeader != ho)
        {
            // Tooltips fire only on a change of hovered header button. The menu button (index 2)
            // has none.
            if (_hoverHeader == 1) _tip.Show("在天才猫文件中打开（Ctrl Alt E）", this, _filesHeaderRect.X - S(60), _filesHeaderRect.Bottom + S(4), 1500);
            else if (_hoverHeader == 0) _tip.Show("搜索（Ctrl+F）", this, _searchBtnRect.X - S(20), _searchBtnRect.Bottom + S(4), 1500);
        }

        // Previous values are kept so the single Invalidate below runs only if something actually
        // changed.
        int hg = _hoverGroup, hr = _hoverRow, hs = _hoverSeg; bool hall = _hoverAll;
        _hoverGroup = -1;
        if (!_showBoxes && _tabContainer.Contains(p))
        {
            for (int i = 0; i < _groupTabRects.Count; i++)
                if (_groupTabRects[i].Contains(p)) { _hoverGroup = i; break; }
            // The "+" tab overrides any group tab under the pointer and reports itself with
            // PlusIndex.
            if (!_plusRect.IsEmpty && _plusRect.Contains(p))
                _hoverGroup = PlusIndex;
        }
        _hoverSeg = -1;
        if (!_showBoxes && !_searching)
            for (int i = 0; i < 3; i++)
                if (_segRects[i].Contains(p)) { _hoverSeg = i; break; }
        _hoverAll = !_showBoxes && !_searching && _allRect.Contains(p);
        _hoverRow = -1;
        if (!_showBoxes)
        {
            // A row counts only if the pointer is inside both the list viewport and the row, so
            // rows scrolled out of the list cannot be hovered.
            var rows = ShownRows();
            for (int i = 0; i < rows.Count; i++)
                if (_listRect.Contains(p) && RowRect(i).Contains(p))
                {
                    // 吸顶带内的行被遮住：不给 hover（否则会变成点击飞行）。
                    if (_stickyTitle && p.Y < _pageTop + S(BandDip)) continue;
                    _hoverRow = i; break;
                }
        }

        _pageScroll.Hover = !_showBoxes && _listRect.Contains(p);

        if (hg != _hoverGroup || hr != _hoverRow || ho != _hoverHeader || hs != _hoverSeg || hall != _hoverAll
            || hp != _hoverPage)
            Invalidate();
        // The header hover fade is animated in AnimTick, so the timer must be running whenever the
        // hovered button changes.
        if (ho != _hoverHeader) EnsureAnim();

        // 悬停切换：页卡 / 分组 / 分段。真正切换在 AnimTick 到点后。
        UpdateDwell(p);

        // The pin button is kept out of the hand flag and added separately, since it is tracked
        // apart from the other hover indices.
        bool hand = _hoverPage >= 0 || _hoverGroup >= 0 || _hoverRow >= 0
            || _hoverHeader >= 0 || _hoverSeg >= 0 || _hoverAll;
        Cursor = (hand || _hoverPin) ? Cursors.Hand : Cursors.Default;
    }

    /// <summary>悬停切换延时（毫秒），设置→猫窝里调；0 = 关闭。</summary>
    private static int HoverSwitchMs()
    {
        try { return Storage.ConfigurationService.CurrentConfig.NestHoverSwitchMs; }
        catch { return 1000; }
    }

    /// <summary>
    /// Maps header index 0/1/2 to the search, files and menu rectangles, matching _hoverHeader and
    /// the _btnHoverT slots animated in AnimTick.
    /// </summary>
    private Rectangle ButtonRect(int i)
        => i == 1 ? _filesHeaderRect : i == 0 ? _searchBtnRect : _menuRect;

    /// <summary>
    /// Uses the same priority and search gating as the header hover test in OnMouseMove, so the
    /// pressed button matches the hovered one.
    /// </summary>
    private int ButtonIndexAt(Point p)
    {
        if (!_searching && _searchT <= 0.001f && _searchBtnRect.Contains(p)) return 0;
        if (!_filesHeaderRect.IsEmpty && _filesHeaderRect.Contains(p)) return 1;
        if (_menuRect.Contains(p)) return 2;
        return -1;
    }

    //  ===== 悬停切换 =====
    // 键约定：0..3 = 页卡（UiPage）；100+n = 分组条；200+n = 「最近」分段。

    private Rectangle RectForKey(int key)
    {
        if (key is >= 0 and < 4) return _pageRects[key];
        if (key is >= 100 and < 200)
        {
            int n = key - 100;
            return n < _groupTabRects.Count ? _groupTabRects[n] : Rectangle.Empty;
        }
        if (key is >= 200 and < 203) return _segRects[key - 200];
        return Rectangle.Empty;
    }

    /// <summary>
    /// Reports whether a key already names the current page, active group (compared
    /// case-insensitively) or recent kind, so dwelling on it is pointless.
    /// </summary>
    private bool IsSelectedKey(int key)
    {
        if (key is >= 0 and < 4) return (int)_page == key;
        if (key is >= 100 and < 200)
        {
            int n = key - 100;
            return n < _groupTabNames.Count && string.Equals(_groupTabNames[n], _activeGroup, StringComparison.OrdinalIgnoreCase);
        }
        return _recentKind == key - 200;
    }

    /// <summary>
    /// Order matters: page tabs win over group tabs, which win over segments. Page tabs are skipped
    /// during search, and group tabs only count on the favourites page outside the boxes view.
    /// </summary>
    private int HoverKeyAt(Point p)
    {
        if (!_searching && _searchT <= 0.001f)
            for (int i = 0; i < _pageRects.Length; i++)
                if (_pageRects[i].Contains(p)) return i;
        if (FavPage && !_showBoxes)
            for (int i = 0; i < _groupTabRects.Count; i++)
                if (_groupTabRects[i].Contains(p)) return 100 + i;
        if (!_showBoxes && !_searching)
            for (int i = 0; i < 3; i++)
                if (_segRects[i].Contains(p)) return 200 + i;
        return -1;
    }

    /// <summary>到点后真正切换（与对应的直接点击逻辑一致）。</summary>
    private void ApplyDwellSwitch(int key)
    {
        // Keys below 100 are page tabs and are cast directly to NestPage. This relies on keys 0..3
        // matching the page enum's order.
        if (key < 100) { SetPage((NestPage)key); return; }
        if (key < 200)
        {
            // Same steps as a direct click on a group tab in OnMouseDown: reset scroll and
            // selection, reload, then relayout.
            int n = key - 100;
            if (n >= 0 && n < _groupTabNames.Count)
            {
                _activeGroup = _groupTabNames[n];
                _pageScroll.Reset();
                _selRow = -1;
                ReloadData();
                UpdateLayoutAndSize();
            }
            return;
        }
        SetRecentKind(key - 200);
    }

    /// <summary>
    /// Starts, keeps or cancels the dwell timer for the element under the pointer.
    /// </summary>
    private void UpdateDwell(Point p)
    {
        int key = HoverSwitchMs() > 0 ? HoverKeyAt(p) : -1;
        if (key >= 0 && IsSelectedKey(key)) key = -1;   // 已是当前项：无事可做
        if (key < 0) { CancelDwell(); return; }
        // Moving to a different element restarts from zero. CancelDwell first lets the old element
        // leave a fading tail.
        if (key != _dwellKey)
        {
            CancelDwell();
            _dwellKey = key; _dwellAnchor = p;
            _dwellStartTick = Environment.TickCount;
            EnsureAnim();
            return;
        }
        // 同一个元素：只有移动超过 4px 才重置计时（疑似瞄准时的小颤不算）。
        double dx = p.X - _dwellAnchor.X, dy = p.Y - _dwellAnchor.Y;
        if (Math.Sqrt(dx * dx + dy * dy) >= S(4))
        {
            _dwellAnchor = p;
            _dwellStartTick = Environment.TickCount;
        }
    }

    /// <summary>
    /// Ends the active dwell. If the visible phase had begun, the current progress is frozen into
    /// the fade fields so the line fades out instead of vanishing.
    /// </summary>
    private void CancelDwell()
    {
        if (_dwellKey < 0) return;
        int cancelled = _dwellKey;
        int elapsed = Environment.TickCount - _dwellStartTick;
        // The total is forced above DwellLeadMs so the divisor below is at least 1, even when the
        // configured delay is shorter than the lead.
        int total = Math.Max(HoverSwitchMs(), DwellLeadMs + 1);
        // 已经走过引导段时，留一道尾巴跟着鼠标退场。
        if (elapsed >= DwellLeadMs)
        {
            // Example: a 1000 ms delay, a 200 ms lead and 600 ms elapsed give (600-200)/(1000-200)
            // = 0.5, so half the line stays and fades.
            _dwellFadeProg = Math.Clamp((elapsed - (float)DwellLeadMs) / (total - DwellLeadMs), 0f, 1f);
            _dwellFade = 1f;
            _dwellFadeKey = cancelled;
            EnsureAnim();
        }
        _dwellKey = -1;
        // Only the cancelled element plus a S(3) margin is repainted, which covers the rounded
        // fill's edge.
        Invalidate(Rectangle.Inflate(RectForKey(cancelled), S(3), S(3)));
    }

    /// <summary>
    /// Paints the dwell background only for the current dwell key, and only after the lead time has
    /// passed, so brief passes across an element show nothing.
    /// </summary>
    private void DrawDwellFill(Graphics g, Rectangle r, int key, int radius)
    {
        if (_dwellKey < 0 || key != _dwellKey) return;
        if (Environment.TickCount - _dwellStartTick < DwellLeadMs) return;
        FinderTheme.FillRound(g, r, radius, NestTokens.DwellFill);
    }

    /// <summary>
    /// Draws the progress underline, either live for the current dwell or frozen at _dwellFadeProg
    /// with fading alpha for the element just left.
    /// </summary>
    private void DrawDwellLine(Graphics g, Rectangle r, int key)
    {
        float prog, alpha;
        if (_dwellKey >= 0 && key == _dwellKey)
        {
            int elapsed = Environment.TickCount - _dwellStartTick;
            if (elapsed < DwellLeadMs) return;
            int total = Math.Max(HoverSwitchMs(), DwellLeadMs + 1);
            prog = Math.Clamp((elapsed - (float)DwellLeadMs) / (total - DwellLeadMs), 0f, 1f);
            alpha = 1f;
        }
        else if (_dwellFade > 0f && key == _dwellFadeKey) { prog = _dwellFadeProg; alpha = _dwellFade; }
        else return;
        // The bar spans the cell minus S(8) on each side. Example: a 96 px cell with S(16)=16 at
        // prog 0.5 gives a 40 px bar.
        int w = (int)Math.Round(Math.Max(0, r.Width - S(16)) * prog);
        if (w <= 0) return;
        using var b = new SolidBrush(Color.FromArgb((int)Math.Round(255 * alpha), NestTokens.Accent));
        g.FillRectangle(b, r.X + S(8), r.Bottom - S(4), w, S(2));
    }

    /// <summary>
    /// The timer is created lazily and shared by all animations. Tick runs on the UI thread, so
    /// AnimTick can touch the fields directly.
    /// </summary>
    private void EnsureAnim()
    {
        if (_animTimer is null)
        {
            _animTimer = new System.Windows.Forms.Timer { Interval = 16 };
            _animTimer.Tick += (_, _) => AnimTick();
        }
        if (!_animTimer.Enabled) _animTimer.Start();
    }

    /// <summary>
    /// One animation frame: eases the button hover values, advances or fires the dwell, fades the
    /// dwell tail, and stops the timer when nothing is moving.
    /// </summary>
    private void AnimTick()
    {
        bool anyActive = false;
        for (int i = 0; i < 3; i++)
        {
            float target = _hoverHeader == i ? 1f : 0f;
            float cur = _btnHoverT[i];
            if (Math.Abs(cur - target) < 0.001f) { _btnHoverT[i] = target; continue; }
            // Each tick moves 16/120 toward the target, about 8 ticks for a full fade, or roughly
            // 120 ms at a 16 ms interval.
            _btnHoverT[i] = cur < target ? Math.Min(target, cur + 16f / 120f) : Math.Max(target, cur - 16f / 120f);
            anyActive = true;
            Invalidate(Rectangle.Inflate(ButtonRect(i), S(3), S(3)));
        }
        if (_dwellKey >= 0)
        {
            int to = HoverSwitchMs();
            int elapsed = Environment.TickCount - _dwellStartTick;
            // If the delay is switched off in settings mid-dwell, the pending dwell is cancelled
            // instead of firing.
            if (to <= 0) { CancelDwell(); }
            else if (elapsed >= to)
            {
                // The key is cleared before switching, so later ticks cannot fire the same switch
                // again. The tail is set to a full bar that then fades.
                int flip = _dwellKey;
                _dwellKey = -1;
                _dwellFadeKey = flip; _dwellFadeProg = 1f; _dwellFade = 1f;   // 直接满格，直接淡出
                ApplyDwellSwitch(flip);
                Invalidate(Rectangle.Inflate(RectForKey(flip), S(3), S(3)));
            }
            else Invalidate(Rectangle.Inflate(RectForKey(_dwellKey), S(3), S(3)));
        }
        if (_dwellFade > 0f)
        {
            Invalidate(Rectangle.Inflate(RectForKey(_dwellFadeKey), S(3), S(3)));
            // Uses the same 16/120 step as the hover fade, so the tail disappears in about 8
            // frames.
            _dwellFade -= 16f / 120f;
            if (_dwellFade <= 0f) { _dwellFade = 0f; _dwellFadeKey = -1; }
        }
        // 空闲时在这里停钟，否则会一直转到猫窝关闭。
        if (!anyActive && _dwellKey < 0 && _dwellFade <= 0f)
            _animTimer?.Stop();
    }

    /// <summary>
    /// Only clears the pressed-button visual. Click actions happen on mouse down.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_pressBtn >= 0)
        {
            _pressBtn = -1;
            Invalidate();
        }
    }

    /// <summary>deploy-preview --shot hover_&lt;target&gt;_&lt;delay&gt; 的入口。</summary>
    public static void DebugHoverShot(string dir, string target, int ms)
    {
        var nest = _instance;
        if (nest is null || nest.IsDisposed || !nest.IsHandleCreated)
        {
            FrameLog($"[hover] 猫窝还没有创建，没有截图");
            return;
        }
        nest.DebugHover(target);
        // The one-shot timer stops and disposes itself on its first tick. Screenshot failures are
        // swallowed.
        var t = new System.Windows.Forms.Timer { Interval = Math.Max(1, ms) };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); try { DebugScreenShot(dir, $"hover_{target}_{ms}"); } catch { } };
        t.Start();
    }

    /// <summary>
    /// "search" only lights the search button. The other targets start a dwell as if the pointer
    /// rested on the element's centre. "group" maps to key 101, the second group tab.
    /// </summary>
    private void DebugHover(string target)
    {
        if (target == "search") { _hoverHeader = 0; EnsureAnim(); Invalidate(); return; }
        int key = target switch
        {
            "fav" => 0,
            "boxes" => 1,
            "group" => 101,
            "recentfolders" => 200, "recentfiles" => 201, "recentprograms" => 202,
            _ => -1,
        };
        // A target that is already selected is rejected, since UpdateDwell would never dwell on it
        // either.
        if (key < 0 || IsSelectedKey(key))
        {
            FrameLog($"[hover] 目标 {target} 不可用（未找到或已选中）");
            return;
        }
        var rc = RectForKey(key);
        _dwellKey = key;
        _dwellAnchor = new Point(rc.X + rc.Width / 2, rc.Y + rc.Height / 2);
        _dwellStartTick = Environment.TickCount;
        EnsureAnim();
        Invalidate();
    }

    /// <summary>
    /// Resets every hover and press flag, so nothing stays highlighted or pressed after the pointer
    /// leaves. CancelDwell may still leave a fading tail.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverGroup = -1;
        _hoverRow = -1;
        _hoverHeader = -1;
        _hoverSeg = -1;
        _hoverAll = false;
        _hoverSearch = false;
        _hoverPage = -1;
        _hoverPin = false;
        CancelDwell();
        _pressBtn = -1;
        _pageScroll.Hover = false;
        Cursor = Cursors.Default;
        Invalidate();
    }

    // 这个面板不吃活动窗口的滚动——鼠标一在它上面就必须自己滚，
    // 否则用户只会觉得「猫窝不让我往下翻」。
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Activates the window first so it keeps receiving wheel input while the pointer is over
        // it.
        if (ActiveForm != this) Activate();
        // Wheel targets are tried in order: open box page, box list, recent list, then the tab
        // strip. The first match consumes the event.
        if (_showBoxes && _openBox is not null && _boxPage.Bounds.Contains(e.Location))
        {
            _boxPage.ScrollByWheel(e.Delta);
            return;
        }
        if (_showBoxes && _boxList.Visible && _boxList.Bounds.Contains(e.Location))
        {
            _boxList.ScrollByWheel(e.Delta);
            return;
        }
        if (!_showBoxes && _listRect.Contains(e.Location))
        {
            // One notch scrolls by a row height plus the gap, in the same units RowRect uses.
            _pageScroll.Wheel(e.Delta, S(RecentRowH + RowGap));
            return;
        }
        // tab 条是横向滚动。
        if (_tabContainer.Contains(e.Location))
        {
            // Example: one notch up (Delta +120) lowers _tabScroll by 60. The value is not clamped
            // here.
            _tabScroll -= e.Delta / 2;
            Invalidate();
        }
    }

    /// <summary>
    /// Left and right clicks only. The left button runs one hit-test chain, where the first match
    /// acts and returns. The right button only opens a row menu.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right) return;
        var p = e.Location;

        _pressBtn = ButtonIndexAt(p);
        // Any press cancels a pending dwell, so a click and a timed switch cannot both fire.
        CancelDwell();
        if (_pressBtn >= 0) Invalidate();

        if (e.Button == MouseButtons.Left)
        {
            // Unlike hover, page tabs are clickable even during search.
            for (int i = 0; i < _pageRects.Length; i++)
                if (_pageRects[i].Contains(p)) { SetPage((NestPage)i); return; }
            if (!_searching && _searchT <= 0.001f && _searchBtnRect.Contains(p)) { OpenSearch(); return; }

            if (_searching)
            {
                // The clear button's hit area is enlarged by S(6) on each side. The empty-text
                // check keeps clicks there from being swallowed when nothing is typed.
                if (_txtSearch.Text.Length > 0 && !_clearRect.IsEmpty
                    && Rectangle.Inflate(_clearRect, S(6), S(6)).Contains(p))
                { _txtSearch.Text = ""; _txtSearch.Focus(); return; }
                if (_searchRect.Contains(p)) { _txtSearch.Focus(); return; }
            }

            // 搜索中点右侧按钮：先关闭搜索。
            if (_searching && (_menuRect.Contains(p)
                || (!_filesHeaderRect.IsEmpty && _filesHeaderRect.Contains(p))
                || (!_pinHeaderRect.IsEmpty && _pinHeaderRect.Contains(p))))
            {
                // Search is closed but the method does not return, so the same click still reaches
                // the button's own handler below.
                CloseSearch();
            }

            if (_showBoxes && _openBox is not null)
            {
                if (_pageBackRect.Contains(p)) { CloseBoxPage(); return; }
                if (_menuRect.Contains(p)) { ShowBoxMoreMenu(null); return; }
                // Clicks on the box page title are swallowed, so they do not fall through to the
                // list handling below.
                if (_pageTitleRect.Contains(p)) return;
            }
            if (!_pinHeaderRect.IsEmpty && _pinHeaderRect.Contains(p)) { TogglePin(); return; }
            if (_menuRect.Contains(p)) { if (_showBoxes && _openBox is not null) ShowBoxMoreMenu(null); else ShowMainMenu(); return; }
            if (!_filesHeaderRect.IsEmpty && _filesHeaderRect.Contains(p))
            {
                // The panel is hidden before the file location opens. The button's screen
                // rectangle is passed as an anchor.
                HideNest();
                VelteRix.Prototype.UI.Files.FileManager.OpenConfiguredLocation(
                    _filesHeaderRect.IsEmpty ? null : RectangleToScreen(_filesHeaderRect));
                return;
            }
            // Everything below needs rows on screen.
            if (!RowsVisible) return;

            if (_tabContainer.Contains(p))
            {
                for (int i = 0; i < _groupTabRects.Count; i++)
                    if (_groupTabRects[i].Contains(p)) { _activeGroup = _groupTabNames[i]; _pageScroll.Reset(); _selRow = -1; ReloadData(); UpdateLayoutAndSize(); return; }
            }
            // Hitting "+" requires the point to be in the tab container too, since the plus
            // rectangle can lie outside the visible strip.
            if (!_plusRect.IsEmpty && _plusRect.Contains(p) && _tabContainer.Contains(p))
            {
                // Blank or whitespace-only names are ignored, and accepted names are trimmed
                // before becoming the active group.
                var nd = new GeniusInputDialog("新建分组", "输入新的分组名称", "", newGrp =>
                {
                    if (!string.IsNullOrWhiteSpace(newGrp))
                    {
                        _activeGroup = newGrp.Trim();
                        _pageScroll.Reset();
                        ReloadData();
                        UpdateLayoutAndSize();
                    }
                }, null, false, "确定", null);
                nd.ShowDialog(this);
                return;
            }

            if (!_searching)
            {
                for (int i = 0; i < 3; i++)
                    if (_segRects[i].Contains(p)) { SetRecentKind(i); return; }
                if (_allRect.Contains(p))
                {
                    // On the favourites page the link leads to the recent page. Elsewhere the
                    // panel hides and opens recent changes for kind 1, or recent folders
                    // otherwise.
                    if (FavPage) SetPage(NestPage.Recent);   // 收藏页的「去『最近』页看全部」
                    else { HideNest(); if (_recentKind == 1) Files.FileManager.ShowRecentChanges(); else Files.FileManager.ShowRecentFolders(); }
                    return;
                }
            }

            var rows = ShownRows();
            for (int i = 0; i < rows.Count; i++)
                if (_listRect.Contains(p) && RowRect(i).Contains(p))
                {
                    // Rows under the sticky band are skipped with continue, so a row further down
                    // that truly holds the point can still match.
                    if (_stickyTitle && p.Y < _pageTop + S(BandDip)) continue;  // 被吸顶牌子遮住的行不点
                    _selRow = i;
                    ActivateRow(rows[i]);
                    return;
                }
            return;
        }

        // 右键：先把该行设为当前选中，再出行菜单。
        if (!RowsVisible) return;
        var rows2 = ShownRows();
        for (int i = 0; i < rows2.Count; i++)
            if (_listRect.Contains(p) && RowRect(i).Contains(p))
            {
                if (_stickyTitle && p.Y < _pageTop + S(BandDip)) continue;
                _selRow = i;   // 先设当前行，否则菜单里 _selRow 指向无关的行 → 「打开」空转
                ShowRowContextMenu(rows2[i], p);
                return;
            }
    }

    // 把手吸到哪条边：主菜单 ▸ 把手位置。
    private static List<GeniusMenuItem> HandleEdgeItems()
    {
        // A missing edge setting reads as "off", which matches none of the three tags, so no item
        // is checked.
        string cur = (VelteRix.Prototype.Storage.ConfigurationService.CurrentConfig.NestEdge ?? "off").ToLowerInvariant();
        var items = new List<GeniusMenuItem>();
        foreach (var (tag, label) in new[] { ("top", "顶部（推荐）"), ("left", "左边"), ("right", "右边") })
        {
            // Each lambda captures its own copy of the tag.
            string t = tag;
            items.Add(new GeniusMenuItem(label, "", () => SetHandleEdge(t)) { Checked = cur == t });
        }
        return items;
    }

    /// <summary>
    /// Saves the new edge and asks the edge trigger to refresh. A refresh failure is ignored
    /// because the setting is already saved.
    /// </summary>
    private static void SetHandleEdge(string edge)
    {
        var cfg = VelteRix.Prototype.Storage.ConfigurationService.CurrentConfig;
        cfg.NestEdge = edge;
        VelteRix.Prototype.Storage.ConfigurationService.Save(cfg);
        try { NestEdgeTrigger.Refresh(); } catch { }
    }

    /// <summary>
    /// Builds the main menu, with the pin item's label and hint based on the current mode, and
    /// opens it anchored under the menu button.
    /// </summary>
    private void ShowMainMenu()
    {
        bool pinned = _mode == NestMode.Pinned;
        var items = new List<GeniusMenuItem>
        {
            new(pinned ? "取消固定" : "固定在屏幕上", "pin", () => TogglePin())
                { Hint = pinned ? "点别处自动收回" : "点别处不会收回" },
            GeniusMenuItem.Separator(),
            new("在天才猫文件中打开", "folder", () => { HideNest(); VelteRix.Prototype.UI.Files.FileManager.OpenConfiguredLocation(); }),
            GeniusMenuItem.Separator(),
            new("添加收藏文件夹…", "folder-plus", () => { SetPage(false); AddFolderToGroup(); }),
            new("新建收纳盒", "box", () => { SetPage(true); CreateBoxInNest(); }),
            GeniusMenuItem.Separator(),
            new("把手位置", "") { Children = HandleEdgeItems },
            new("猫窝设置…", "gear", () => SettingsCenterWindow.OpenSection("猫窝")),
        };
        var rect = RectangleToScreen(_menuRect);
        GeniusMenuWindow.ShowAt("猫窝", items, rect.Right, rect.Bottom + S(5));
        // ShowAt places the menu first, then PlaceMenuUnder moves it to fit the screen.
        PlaceMenuUnder(rect);
    }

    /// <summary>
    /// 菜单右缘对齐按钮、放在按钮下方；
    /// 下方放不下时翻到按钮上方，并夹在工作区内。
    /// </summary>
    private void PlaceMenuUnder(Rectangle btn)
    {
        System.Windows.Forms.Form? m = null;
        foreach (Form f in Application.OpenForms)
            if (f.GetType().Name == "GeniusMenuWindow" && f.Visible) m = f;
        if (m is null) return;
        var wa = Screen.FromRectangle(btn).WorkingArea;
        int x = btn.Right - m.Width;
        int y = btn.Bottom + S(5);
        // Example: a work area bottom at 1040, a button bottom at 1000 and a 300 px menu overflow,
        // so the menu flips to sit S(5) above the button.
        if (y + m.Height > wa.Bottom - 6) y = btn.Top - S(5) - m.Height;
        // The final clamp keeps a 6 px margin inside the work area on every side, even after
        // flipping.
        x = Math.Max(wa.Left + 6, Math.Min(x, wa.Right - 6 - m.Width));
        y = Math.Max(wa.Top + 6, Math.Min(y, wa.Bottom - 6 - m.Height));
        m.Location = new Point(x, y);
    }

    /// <summary>deploy-preview 截图：打开主菜单后截图。</summary>
    public static void DebugMenuShot(string dir, string name)
    {
        var nest = _instance;
        if (nest is null || nest.IsDisposed || !nest.IsHandleCreated)
        {
            FrameLog($"[{name}] 猫窝还没有创建，没有截图");
            return;
        }
        nest.ShowMainMenu();
        var t = new System.Windows.Forms.Timer { Interval = 900 };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); try { DebugScreenShot(dir, name); } catch { } };
        t.Start();
    }

    /// <summary>deploy-preview --shot searching / --shot empty 的入口。</summary>
    public static void DebugSearchShot(string dir, string name)
    {
        var nest = _instance;
        if (nest is null || nest.IsDisposed || !nest.IsHandleCreated)
        {
            FrameLog($"[{name}] 猫窝还没有创建，没有截图");
            return;
        }
        // A name containing "empty" opens search with an empty query. Any other name searches for
        // "ai".
        nest.OpenSearch(name.Contains("empty") ? "" : "ai");
        var t = new System.Windows.Forms.Timer { Interval = 900 };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); try { DebugScreenShot(dir, name); } catch { } };
        t.Start();
    }
}
