/*
 * Paints the nest window's header, page switch, group tabs, search box and row list with GDI+ and
 * TextRenderer, and runs the spring that slides the selected page pill. Painting also does layout:
 * DrawPageSwitch fills _pageRects, DrawGroupTabs rebuilds _groupTabRects, _groupTabNames and
 * _plusRect, and DrawGroupTabs adjusts _tabScroll, so these fields hold the geometry of the last
 * paint. SegSpringTick moves _segL/_segR toward _pageRects on a timer and invalidates, and
 * DrawPageSwitch draws the pill wherever the spring currently is. Chrome that fades in and out
 * goes through PaintFaded, which draws into an offscreen copy over the base background and blends
 * it back at a given alpha. Shadows are built from stacked translucent rings rather than a blur.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

public sealed partial class NestWindow
{
    // ---- 基础件：选中柄 / 底板阴影 / 轨道 ------------------------------

    private void DrawSegSelected(Graphics g, Rectangle seg, int radius, bool small = false)
    {
        // Draws the selected-segment pill. Dark mode gets a soft four-ring shadow and a vertical
        // gradient fill with a hairline stroke. Light mode gets a tight shadow under a flat fill.
        if (NestTokens.Dark)
        {
            DrawShadowRings(g, seg, radius, S(1), new[] { S(0), S(1), S(2), S(3) }, 26, false);
            using var path = FinderTheme.Round(new RectangleF(seg.X, seg.Y, seg.Width, seg.Height), radius);
            using var brush = new LinearGradientBrush(seg, NestTokens.SegSelTop, NestTokens.SegSelBottom, 90f);
            g.FillPath(brush, path);
            using var pen = new Pen(NestTokens.SegStroke, 0.5f);
            g.DrawPath(pen, path);
        }
        else
        {
            // The second ring set sits lower and spreads wider at a lower alpha, giving a long
            // faint shadow; small pills skip it.
            DrawShadowRings(g, seg, radius, S(1), new[] { S(0), S(1), S(2) }, 9, false);
            if (!small)
                DrawShadowRings(g, seg, radius, S(3), new[] { S(0), S(2), S(4), S(6), S(8) }, 3, false);
            FinderTheme.FillRound(g, seg, radius, NestTokens.SegSelected);
            // The stroke path is inset a quarter pixel so the half-pixel pen lands inside the
            // filled shape.
            using (var path = FinderTheme.Round(new RectangleF(seg.X + 0.25f, seg.Y + 0.25f, seg.Width - 0.5f, seg.Height - 0.5f), radius))
            using (var pen = new Pen(NestTokens.SegStroke, 0.5f))
                g.DrawPath(pen, path);
        }
        // A 1 px highlight along the top edge, shortened by the radius at each end so it stays off
        // the rounded corners.
        using var hi = new Pen(NestTokens.SegHighlight, 1f);
        g.DrawLine(hi, seg.X + radius, seg.Y + S(1), seg.Right - radius - 1, seg.Y + S(1));
    }

    /// <summary>向外层层扩散的柔光环模拟阴影（无模糊库可用）。</summary>
    private static void DrawShadowRings(Graphics g, Rectangle r, int radius, int dy, int[] spreads, int alpha, bool circle)
    {
        var color = Color.FromArgb(Math.Clamp(alpha, 0, 255), 0, 0, 0);
        // Every ring uses the same black alpha and they overlap, so pixels under the shape collect
        // all rings and the outer band only the widest. For example, spreads {0,1,2} at alpha 9
        // stack three layers near the shape and one at the edge. Each ring is shifted down by dy
        // and grown by d on each side, and its radius grows by d to stay concentric.
        foreach (var d in spreads)
        {
            var target = new Rectangle(r.X - d, r.Y + dy - d, r.Width + d * 2, r.Height + d * 2);
            if (circle) FillCircle(g, target, color);
            else FinderTheme.FillRound(g, target, radius + d, color);
        }
    }

    private void DrawTrack(Graphics g, Rectangle r, int radius)
    {
        // Fills the recessed track and adds a 1 px inset line just below the top edge, kept short
        // of the corners by the radius.
        FinderTheme.FillRound(g, r, radius, NestTokens.Track);
        using var inset = new Pen(NestTokens.TrackInset, 1f);
        g.DrawLine(inset, r.X + radius, r.Y + S(1), r.Right - radius - 1, r.Y + S(1));
    }

    private void DrawKeyCaps(Graphics g, int pad, int centerY, string[] keys)
    {
        var font = NF(11, false);
        var capH = S(21);
        // Keys join with single spaces and right-align in a band spanning the window width minus
        // pad on both sides, vertically centered on centerY.
        var rect = new Rectangle(pad, centerY - capH / 2, Width - pad * 2, capH);
        TextRenderer.DrawText(g, string.Join(" ", keys), font, rect, NestTokens.TextTertiary,
            TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
    }

    // ---- 顶栏 ------------------------------------------------------------

    private void DrawHeader(Graphics g, int pad)
    {
        int rowY = S(13);

        float ca = ChromeAlpha();
        // 标题和页切换随展开折叠淡出。
        if (ca > 0.001f)
        {
            // The fade band runs from pad to S(8) left of the search button and is kept at least 1
            // px wide, so it never inverts when the button sits near pad.
            var fadeRect = Rectangle.FromLTRB(pad, rowY, Math.Max(pad + 1, _searchBtnRect.Left - S(8)), rowY + S(34));
            PaintFaded(g, fadeRect, ca, lg => DrawTitleAndPages(lg, pad, rowY));
        }

        // 功能表按钮静止不动。
        DrawToolbarButtons(g);
    }

    private void DrawTitleAndPages(Graphics g, int pad, int rowY)
    {
        // Centers the S(30)-high page switch inside the S(34) header row, the same row height
        // DrawHeader uses for its fade band.
        int segY = rowY + (S(34) - S(30)) / 2;
        DrawPageSwitch(g, pad, segY);
    }

    private void DrawToolbarButtons(Graphics g)
    {
        float s = S(13);

        // Indices into _btnHoverT are fixed per button: 2 for the menu, 1 for the files button,
        // and 0 for the search button drawn in DrawSearch.
        var mc = DrawRoundBtn(g, _menuRect, 2);
        GeniusIcons.Draw(g, "dots-h", CenterIcon(_menuRect, s), mc, 1.6f);

        if (!_filesHeaderRect.IsEmpty)
        {
            var fc = DrawRoundBtn(g, _filesHeaderRect, 1);
            DrawFolderLine(g, CenterIcon(_filesHeaderRect, s), fc);
        }

        // An empty _pinHeaderRect means the pin is not shown. When it is shown, hover adds a
        // circle behind the solid icon; when it is not, DrawPinFading runs if _pinFading is set.
        if (!_pinHeaderRect.IsEmpty)
        {
            if (_hoverPin)
                FillCircle(g, _pinHeaderRect, NestTokens.BtnFill);
            DrawPinSolid(g, _pinHeaderRect, NestTokens.Accent);
        }
        else if (_pinFading)
            DrawPinFading(g);
    }

    private Color DrawRoundBtn(Graphics g, Rectangle r, int idx)
    {
        // t is this button's hover blend, 0 at rest and 1 fully hovered. It drives the shadow
        // strength (up to alpha 7, light mode only), the fill color and the returned icon color.
        float t = _btnHoverT[idx];
        if (!NestTokens.Dark && t > 0.01f)
            DrawShadowRings(g, r, r.Height / 2, S(1), new[] { S(0), S(1), S(2) }, (int)Math.Round(7f * t), true);
        // A pressed button shrinks by S(1) on each side. Callers still center the icon on the
        // unshrunk rect, so the icon does not move.
        var fill = _pressBtn == idx ? Rectangle.Inflate(r, -S(1), -S(1)) : r;
        FillCircle(g, fill, Mix(NestTokens.BtnFill, NestTokens.BtnFillHover, t));
        using (var pen = new Pen(NestTokens.BtnStroke, 0.5f))
            g.DrawEllipse(pen, fill.X + 0.25f, fill.Y + 0.25f, fill.Width - 0.5f, fill.Height - 0.5f);
        // Returns the icon color for the caller, blended from secondary to primary text by the
        // same t.
        return Mix(NestTokens.TextSecondary, NestTokens.TextPrimary, t);
    }

    private static Color Mix(Color a, Color b, float t)
    {
        // Blends each channel, alpha included, linearly with t clamped to [0,1]. For example,
        // black to white at t=0.5 gives 127.5 per channel, which Math.Round's default
        // round-to-even rule turns into 128.
        t = Math.Clamp(t, 0f, 1f);
        return Color.FromArgb(
            (int)Math.Round(a.A + (b.A - a.A) * t),
            (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>
    /// Places an s-by-s square centered in r using fractional offsets; a 26 px rect with s=13 puts
    /// the icon 6.5 px in from each edge.
    /// </summary>
    private static RectangleF CenterIcon(Rectangle r, float s) =>
        new RectangleF(r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f, s, s);

    /// <summary>顶栏收藏按钮的实心图标。</summary>
    private void DrawPinSolid(Graphics g, Rectangle r, Color color)
    {
        // The pin is measured from its center in fractions of s. The rounded head runs from 0.5s
        // above center to 0.1s below it. The crossbar runs from 0.02s to 0.16s below center, and
        // the needle runs from the bar's lower edge to 0.5s below center.
        float s = S(13);
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        // Graphics state and smoothing are saved and restored so the antialiasing switch does not
        // carry over to the caller's later drawing.
        var state = g.Save();
        var oldSmooth = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        FinderTheme.FillRound(g, new RectangleF(cx - s * 0.28f, cy - s * 0.5f, s * 0.56f, s * 0.6f), s * 0.2f, color);
        using (var brush = new SolidBrush(color))
            g.FillRectangle(brush, cx - s * 0.4f, cy + s * 0.02f, s * 0.8f, s * 0.14f);

        using var lw = new Pen(color, Math.Max(1.5f, S(1) * 1.5f));
        g.DrawLine(lw, cx, cy + s * 0.16f, cx, cy + s * 0.5f);

        g.SmoothingMode = oldSmooth;
        g.Restore(state);
    }

    // ---- 分段控制：页切换 / 组轨道 --------------------------------------

    private int[] PageSegWidths()
    {
        // Every segment is measured in the bold font, so widths stay the same when the selection
        // (and with it the label weight) changes. Each segment gets S(12) of padding per side.
        var bold = NF(13, true);
        var unbounded = new Size(int.MaxValue, int.MaxValue);
        return PageNames
            .Select(n => TextRenderer.MeasureText(n, bold, unbounded,
                TextFormatFlags.NoPadding).Width + S(12) * 2).ToArray();
    }

    /// <summary>页切换的总宽度，供布局用。</summary>
    private int PageSwitchWidth() => PageSegWidths().Sum() + S(2) * 2; // 容器两侧各 2

    private void DrawPageSwitch(Graphics g, int x, int segY)
    {
        int h = S(30);
        int inset = S(2);
        var font = NF(13, false);
        var bold = NF(13, true);
        int[] widths = PageSegWidths();
        // The container width matches PageSwitchWidth: the segment widths plus an S(2) inset on
        // each side.
        var container = new Rectangle(x, segY, widths.Sum() + inset * 2, h);
        DrawTrack(g, container, S(9));

        int sel = (int)_page;
        int segX = container.X + inset;
        for (int i = 0; i < PageNames.Length; i++)
        {
            var seg = new Rectangle(segX, container.Y + inset, widths[i], h - inset * 2);
            // Segment rects are stored on every paint, and SegSpringTick reads them as its target,
            // so they are current before the spring starts.
            _pageRects[i] = seg;
            // Unselected segments get their dwell fill first, so it sits under the sliding pill
            // and the labels.
            if (i != sel)
                DrawDwellFill(g, seg, i, S(7));
            segX += widths[i];
        }
        var selRect = _pageRects[sel];
        // NaN in _segL marks the first paint, and the pill snaps to the selected segment without
        // animating. After that, a change of _page only retargets and starts the spring; the pill
        // is drawn at the spring's current edges.
        if (float.IsNaN(_segL))
        {
            _segL = selRect.Left; _segR = selRect.Right; _segTargetIdx = sel;
        }
        else if (_segTargetIdx != sel)
        {
            _segTargetIdx = sel;
            StartSegSpring();
        }
        // The width is kept at least 1 px so crossed or coincident animated edges never give an
        // empty or negative rectangle.
        var segDraw = new Rectangle((int)Math.Round(_segL), selRect.Y,
            Math.Max(1, (int)Math.Round(_segR) - (int)Math.Round(_segL)), selRect.Height);
        DrawSegSelected(g, segDraw, S(7));
        // Labels are drawn after the pill so they stay on top of it; the selected label is bold
        // and uses the primary color.
        for (int i = 0; i < PageNames.Length; i++)
        {
            bool on = i == sel;
            TextRenderer.DrawText(g, PageNames[i], on ? bold : font, _pageRects[i],
                on ? NestTokens.TextPrimary : NestTokens.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
        // Dwell lines are drawn last, above both the pill and the labels.
        for (int i = 0; i < PageNames.Length; i++)
            if (i != sel)
                DrawDwellLine(g, _pageRects[i], i);
    }

    private void StartSegSpring()
    {
        // The timer is created once and reused, and each 16 ms tick runs SegSpringTick.
        if (_segTimer == null)
        {
            _segTimer = new System.Windows.Forms.Timer { Interval = 16 };
            _segTimer.Tick += (_, _) => SegSpringTick();
        }
        _segTimer.Start();
    }

    /// <summary>选中柄左右两边的弹簧动画，每帧按 1/60 秒积分。</summary>
    private void SegSpringTick()
    {
        // With no target index or an empty target rect there is nothing to move toward, so the
        // timer stops.
        if (_segTargetIdx < 0 || _pageRects[_segTargetIdx].IsEmpty)
        {
            _segTimer?.Stop();
            return;
        }
        var target = _pageRects[_segTargetIdx];
        const float dt = 1f / 60f;
        // Each edge is a damped spring: acceleration is 595.36 times the distance to the target,
        // minus 40.016 times the velocity, integrated with a fixed 1/60 s step whatever the real
        // tick length. An edge 10 px left of its target and at rest gains about 99.2 px/s on the
        // first tick and moves about 1.65 px.
        _segLV += (-595.36f * (_segL - target.Left) - 40.016f * _segLV) * dt;
        _segL += _segLV * dt;
        _segRV += (-595.36f * (_segR - target.Right) - 40.016f * _segRV) * dt;
        _segR += _segRV * dt;
        // Both edges must be within 0.4 px of the target and slower than 2 px/s before they snap
        // exactly onto it. Then the velocities are zeroed and the timer stops.
        if (Math.Abs(_segL - target.Left) < 0.4f && Math.Abs(_segR - target.Right) < 0.4f
            && Math.Abs(_segLV) < 2f && Math.Abs(_segRV) < 2f)
        {
            _segL = target.Left; _segR = target.Right; _segLV = 0f; _segRV = 0f;
            _segTimer?.Stop();
        }
        // Repaints on every tick, including the final snap, so the pill is redrawn at its new
        // edges.
        Invalidate();
    }

    // ---- 搜索 ------------------------------------------------------------

    private void DrawSearch(Graphics g)
    {
        // Without a search button rect there is nothing to draw in either state.
        if (_searchBtnRect.IsEmpty) return;

        // 未搜索：只画搜索按钮，大小与功能表按钮一样。
        if (!_searching && _searchT <= 0.001f)
        {
            var c = DrawRoundBtn(g, _searchBtnRect, 0);
            GeniusIcons.Draw(g, "search", CenterIcon(_searchBtnRect, S(13)), c, 1.6f);
            return;
        }

        // 正在搜索/正在动画，_searchRect 已经是那一帧的展开位置——直接画它。
        var box = _searchRect;
        // The corner radius eases from S(14) when collapsed (_searchT 0) to S(8) when fully open
        // (_searchT 1).
        int r = (int)Math.Round(S(14) + (S(8) - S(14)) * _searchT);
        FinderTheme.FillRound(g, box, r, NestTokens.Fill);
        // The accent border is inset 1 px so the 2 px pen stays inside the box. It shows only
        // while search is active, not during the closing animation.
        if (_searching)
            using (var edge = FinderTheme.Round(new RectangleF(box.X + 1f, box.Y + 1f, box.Width - 2f, box.Height - 2f), r))
            using (var pen = new Pen(NestTokens.Accent, 2f))
                g.DrawPath(pen, edge);

        int si = S(13);
        GeniusIcons.Draw(g, "search", new RectangleF(box.X + S(8), box.Y + (box.Height - si) / 2f, si, si), NestTokens.TextSecondary, 1.6f);
        // While searching, the right side shows a clear icon at _clearRect once text is typed, and
        // an Esc hint otherwise. When not searching but still animating, a placeholder hint fills
        // the space after the icon instead.
        if (_searching && _txtSearch.Text.Length > 0)
            GeniusIcons.Draw(g, "close", new RectangleF(_clearRect.X, _clearRect.Y, _clearRect.Width, _clearRect.Height), NestTokens.TextSecondary, 1.6f);
        else if (_searching)
            TextRenderer.DrawText(g, "Esc 取消", NF(11, false), new Rectangle(box.X, box.Y, box.Width - S(8), box.Height),
                NestTokens.TextTertiary, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        else
        {
            // Inside an open box the hint names that box. Otherwise it refers to boxes in box
            // view, and to favorites and recents outside it.
            string hint = _showBoxes
                ? (_openBox != null ? $"在「{GeniusMenus.CleanTitle(_openBox.Config.Title)}」里搜索" : "搜索收纳盒和里面的东西")
                : "搜索收藏和最近";
            TextRenderer.DrawText(g, hint, NF(13, false), new Rectangle(box.X + S(26), box.Y, box.Width - S(26) - S(8), box.Height),
                NestTokens.TextTertiary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }

    // ---- 按钮 / 图标共用 ------------------------------------------------

    /// <summary>把内容画到临时位图上再整体按 alpha 淡出淡入。</summary>
    private void PaintFaded(Graphics g, Rectangle r, float alpha, Action<Graphics> paint)
    {
        // Full alpha draws straight to g and skips the bitmap. Near-zero alpha or an empty rect
        // draws nothing.
        if (alpha >= 0.999f) { paint(g); return; }
        if (alpha <= 0.001f || r.Width <= 0 || r.Height <= 0) return;

        // The bitmap is window-sized so paint can keep using window coordinates; only r is copied
        // back.
        using var temp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var tg = Graphics.FromImage(temp))
        {
            tg.SmoothingMode = SmoothingMode.AntiAlias;
            tg.TextRenderingHint = g.TextRenderingHint;
            // The bitmap has no alpha channel, so before the matrix is applied the copy is opaque.
            // Painting _baseBg, or the panel color, under the content keeps untouched areas
            // matching the window background instead of black.
            var baseBg = _baseBg;
            if (baseBg != null) tg.DrawImage(baseBg, new Rectangle(0, 0, Width, Height));
            else tg.Clear(NestTokens.Panel);
            paint(tg);
        }
        using var attrs = new System.Drawing.Imaging.ImageAttributes();
        // The matrix keeps RGB and multiplies alpha by the requested value, so the copied region
        // blends over what g already holds.
        attrs.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix
        {
            Matrix00 = 1f, Matrix11 = 1f, Matrix22 = 1f, Matrix33 = alpha, Matrix44 = 1f,
        }, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
        g.DrawImage(temp, r, r.X, r.Y, r.Width, r.Height, GraphicsUnit.Pixel, attrs);
    }

    // ---- 组轨道 ----------------------------------------------------------

    private void DrawGroupTabs(Graphics g, int pad)
    {
        // Tab rects and names are rebuilt in parallel on each paint, index for index, matching the
        // groups as last drawn.
        _groupTabRects.Clear();
        _groupTabNames.Clear();

        var c = _tabContainer;
        int segH = S(26);
        int r = segH / 2;
        int g2 = S(5);
        var font = NF(13, false);
        var bold = NF(13, true);
        var unbounded = new Size(int.MaxValue, int.MaxValue);

        // While a drop hint is shown it replaces the tabs entirely, and _plusRect is cleared so
        // the plus button has no rectangle.
        if (_dropHint != null)
        {
            _plusRect = Rectangle.Empty;
            TextRenderer.DrawText(g, _dropHint, font,
                new Rectangle(c.X + S(8), c.Y, c.Width - S(8), c.Height),
                NestTokens.Accent, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            return;
        }

        var groups = VelteRix.Prototype.Services.Files.FavStore.GetGroups();
        var widths = new int[groups.Count];
        var selected = new bool[groups.Count];
        int contentW = 0;
        for (int i = 0; i < groups.Count; i++)
        {
            // The active group is matched case-insensitively.
            selected[i] = string.Equals(groups[i], _activeGroup, StringComparison.OrdinalIgnoreCase);
            int tw = TextRenderer.MeasureText(groups[i], selected[i] ? bold : font, unbounded,
                TextFormatFlags.NoPadding).Width;
            widths[i] = tw + S(selected[i] ? 13 : 8) * 2; // 普通页签横向 padding 8，选中页签 13
            // contentW sums the tab widths with a gap between neighbors, then adds one more gap
            // and the plus button. For example, tabs of 50, 60 and 40 with a gap of 5 and a
            // 26-wide plus give 191, so a 150-wide container can scroll at most 41.
            contentW += widths[i] + (i > 0 ? g2 : 0);
        }
        int plusW = segH;
        contentW += g2 + plusW;
        int maxScroll = Math.Max(0, contentW - c.Width);

        // 换组时把选中的页签自动滚进可视区：用 _tabEnsuredFor 记录「这一组已经确保过可见」，否则会把用户手动滚走的位置拉回去。
        if (!string.Equals(_tabEnsuredFor, _activeGroup, StringComparison.OrdinalIgnoreCase))
        {
            _tabEnsuredFor = _activeGroup;
            // acc is the selected tab's left offset in content space, and the scroll moves only as
            // far as needed to show the tab. A tab at 115 with width 40, in a 150-wide container
            // at scroll 0, ends at 155, so the scroll becomes 5.
            int acc = 0;
            for (int i = 0; i < groups.Count; i++)
            {
                if (selected[i])
                {
                    if (acc < _tabScroll) _tabScroll = acc;
                    else if (acc + widths[i] > _tabScroll + c.Width) _tabScroll = acc + widths[i] - c.Width;
                    break;
                }
                acc += widths[i] + g2;
            }
        }
        // Clamping runs on every paint, so fewer groups or a wider container cannot leave the
        // strip scrolled past its end.
        _tabScroll = Math.Clamp(_tabScroll, 0, maxScroll);

        // 裁剪到容器。
        g.SetClip(c);
        // Tabs start at the container's left edge shifted by the scroll, and the clip hides
        // whatever falls outside the container until ResetClip.
        int x = c.X - _tabScroll;
        for (int i = 0; i < groups.Count; i++)
        {
            var seg = new Rectangle(x, c.Y, widths[i], segH);
            _groupTabRects.Add(seg);
            _groupTabNames.Add(groups[i]);
            bool hover = i == _hoverGroup;

            // The selected tab gets a track-colored pill; the others get a dwell fill keyed 100+i,
            // which keeps group keys apart from the page switch's bare indices.
            if (selected[i])
                FinderTheme.FillRound(g, seg, r, NestTokens.Track);
            else
                DrawDwellFill(g, seg, 100 + i, r);
            TextRenderer.DrawText(g, groups[i], selected[i] ? bold : font, seg,
                selected[i] || hover ? NestTokens.TextPrimary : NestTokens.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            DrawDwellLine(g, seg, 100 + i);
            x += widths[i] + g2;
        }

        // 末尾的加号。
        _plusRect = new Rectangle(x, c.Y, plusW, segH);
        // The plus icon brightens when _hoverGroup equals PlusIndex.
        int pi = S(13);
        GeniusIcons.Draw(g, "plus", CenterIcon(_plusRect, pi),
            _hoverGroup == PlusIndex ? NestTokens.TextSecondary : NestTokens.TextTertiary, 1.6f);
        g.ResetClip();

        // 右侧渐隐提示还有内容可滚（用容器终点，不是 _listRect.Right）。
        if (maxScroll > 0 && _tabScroll < maxScroll)
        {
            // Drawn after ResetClip, the fade runs from transparent to the panel color over the
            // last S(21) of the container, and only while more content lies to the right.
            var fade = new Rectangle(c.Right - S(21), c.Y, S(21), segH);
            using var grad = new LinearGradientBrush(fade, Color.FromArgb(0, NestTokens.Panel), NestTokens.Panel, 0f);
            g.FillRectangle(grad, fade);
        }
    }

    // ---- 列表 -------------------------------------------------------------

    private void DrawRows(Graphics g, int pad)
    {
        // 数据还没算完：3 行占位条，文字不显示，数据一到就原位换成真实的行。
        bool pending = !_searching && (_recentKind == 1 && _recentFilesCache == null
            || _recentKind == 2 && _recentProgramsCache == null);
        int rowH = S(RecentRowH);
        if (pending)
        {
            // Placeholders use the real row height and scroll offset, each with an icon square and
            // a fixed-width bar.
            for (int i = 0; i < 3; i++)
            {
                int y = _listY + i * rowH - _pageScroll.Offset;
                int x = pad + S(8);
                int ci = S(19);
                FinderTheme.FillRound(g, new Rectangle(x, y + (rowH - ci) / 2, ci, ci), S(5), NestTokens.Fill);
                int bx = x + ci + S(8);
                FinderTheme.FillRound(g, new Rectangle(bx, y + S(11), S(120), S(10)), S(5), NestTokens.Fill);
            }
            return;
        }

        var shown = ShownRows();
        // An empty search shows nothing. Otherwise the empty message follows _recentKind: 1 for
        // files, 2 for programs, and any other value for folders.
        if (shown.Count == 0)
        {
            // 搜索空状态不显示任何提示文字。
            string text = _searching ? "" :
                          _recentKind == 1 ? "最近 24 小时没有改动过文件" :
                          _recentKind == 2 ? "还没有最近打开的程序" : "还没有打开过文件夹";
            if (text.Length > 0)
                TextRenderer.DrawText(g, text, NF(11, false), new Rectangle(pad, _listY, ContentW, rowH),
                    NestTokens.TextTertiary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            return;
        }

        // Row rects are laid out here, before RowRect is read below.
        RelayoutRows();
        var nameFont = NF(13, false);
        var pathFont = NF(11, false);
        var hdrFont = NF(11, true);
        int hdrH = S(21);
        int iconSz = S(19);

        // Rows paint into lg inside DrawFadedList, bounded by _listRect.
        NestTokens.DrawFadedList(g, _baseBg, ClientRectangle, _listRect, 0, false, false, lg =>
        {
        for (int i = 0; i < shown.Count; i++)
        {
            var row = shown[i];
            var rr = RowRect(i);
            // Rows that do not touch the list area are skipped.
            if (!rr.IntersectsWith(_listRect)) continue;
            if (_rowLogOn) FrameLog($"行 {i} {row.Kind} {row.Title} {rr}");   // 取证截图那一帧：记下每个可见行

            // A group header sits directly above its row, bottom-aligned in an S(21) band that
            // ends at the row's top.
            if (_rowHeader[i] != null)
                TextRenderer.DrawText(lg, _rowHeader[i]!, hdrFont,
                    new Rectangle(PadPx + S(8), rr.Y - hdrH, ContentW, hdrH), NestTokens.TextTertiary,
                    TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

            // 行背景只有 hover 有。选中靠行描边（强调色 1.5px 轮廓）。
            if (i == _hoverRow) FinderTheme.FillRound(lg, rr, S(8), NestTokens.Fill);
            // The outline is inset 0.75 px so the 1.5 px pen lies fully inside the row.
            if (i == _selRow)
                using (var pth = FinderTheme.Round(new RectangleF(rr.X + 0.75f, rr.Y + 0.75f, rr.Width - 1.5f, rr.Height - 1.5f), S(8)))
                using (var pen = new Pen(NestTokens.Accent, 1.5f))
                    lg.DrawPath(pen, pth);

            int ix = rr.X + S(16);
            if (row.Kind == RowKind.SearchAll)
            {
                GeniusIcons.Draw(lg, "search", new RectangleF(ix, rr.Y + (rr.Height - iconSz) / 2f, iconSz, iconSz), NestTokens.TextSecondary, 1.6f);
                int tx = ix + iconSz + S(8);
                TextRenderer.DrawText(lg, row.Title, nameFont, new Rectangle(tx, rr.Y, rr.Right - S(16) - tx, rr.Height),
                    NestTokens.TextPrimary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            else
            {
                // 收纳盒用自己颜色的文件夹图标。
                if (row.Kind == RowKind.Box)
                {
                    // Boxes without a stored color fall back to a fixed hex, and ParseColor is
                    // given FolderDefault as its own fallback.
                    string hex = FolderColors.GetColor(row.FullPath) ?? "#F2C14E";
                    VelteRix.Prototype.UI.Files.FolderGlyph.Draw(lg, new Rectangle(ix, rr.Y + (rr.Height - S(15)) / 2, iconSz, S(15)),
                        FolderColors.ParseColor(hex, FinderTheme.FolderDefault), false);
                }
                else if (row.Kind == RowKind.Program)
                {
                    var picon = new Rectangle(ix, rr.Y + (rr.Height - iconSz) / 2, iconSz, iconSz);
                    var bmp = NestRecentPrograms.GetIcon(row.FullPath);
                    // A missing program icon is requested, with OnProgramIconReady as the
                    // callback, and a rounded placeholder fills the slot meanwhile.
                    if (bmp != null)
                    {
                        lg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        lg.DrawImage(bmp, picon);
                    }
                    else
                    {
                        NestRecentPrograms.RequestIcon(row.FullPath, () => OnProgramIconReady());
                        FinderTheme.FillRound(lg, picon, S(5), NestTokens.Fill);
                    }
                }
                else
                {
                    // 其他文件用系统图标。
                    int iconId = Services.Files.ShellIcons.GetFileIconAndType(row.Title).Item1;
                    Services.Files.ShellIcons.DrawSmall(lg, iconId, new Rectangle(ix, rr.Y + (rr.Height - iconSz) / 2, iconSz, iconSz));
                }

                int tx = ix + iconSz + S(10);
                int avail = Math.Max(0, rr.Right - S(16) - tx);
                // File rows show the NestDisplayName form of the path; other kinds show the title
                // as is.
                string t = row.Kind == RowKind.File ? NestDisplayName.For(row.FullPath, row.Title) : row.Title;
                string sub = row.Sub ?? "";
                // A subtitle equal to the shown name or the raw title (ignoring case) is dropped.
                // Subtitle and time are joined with " · " only when both are present.
                if (string.Equals(sub, t, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sub, row.Title, StringComparison.OrdinalIgnoreCase))
                    sub = "";
                string time = row.Time ?? "";
                string line = sub.Length > 0 && time.Length > 0 ? sub + " · " + time : sub + time;
                var nameFlags = TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

                // 没有副标题：名字竖向居中。
                if (line.Length == 0)
                {
                    var nameRect = new Rectangle(tx, rr.Y, avail, rr.Height);
                    TextRenderer.DrawText(lg, t, nameFont, nameRect, NestTokens.TextPrimary, nameFlags);
                }
                else
                {
                    // Two-line layout: the name sits in an S(18) band starting S(17) above the row
                    // center, and the subtitle sits in an S(15) band starting S(19) below the
                    // name's top.
                    int topY = rr.Y + rr.Height / 2 - S(17);
                    var nameRect = new Rectangle(tx, topY, avail, S(18));          // 名字
                    var subRect = new Rectangle(tx, topY + S(19), avail, S(15));  // 路径 · 时间
                    TextRenderer.DrawText(lg, t, nameFont, nameRect, NestTokens.TextPrimary, nameFlags);
                    // The subtitle is trimmed from the front so its end, including any time, stays
                    // visible.
                    TextRenderer.DrawText(lg, TrimStartEllipsis(line, pathFont, avail), pathFont, subRect, NestTokens.TextTertiary,
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                }
            }
        }

        }); // DrawFadedList
    }

    /// <summary>文字太长时从开头截掉，前面补省略号。</summary>
    private static string TrimStartEllipsis(string text, Font font, int maxW)
    {
        var unbounded = new Size(int.MaxValue, int.MaxValue);
        // Text that already fits is returned unchanged.
        if (TextRenderer.MeasureText(text, font, unbounded, TextFormatFlags.NoPadding).Width <= maxW)
            return text;
        // Removes one leading character at a time and remeasures with the ellipsis in front, so
        // the cost grows with the number of characters removed. If even a single character plus
        // the ellipsis is too wide, only the ellipsis is returned.
        for (int i = 1; i < text.Length; i++)
        {
            string candidate = "…" + text.Substring(i);
            if (TextRenderer.MeasureText(candidate, font, unbounded, TextFormatFlags.NoPadding).Width <= maxW)
                return candidate;
        }
        return "…";
    }

    // ---- 页面视图（从收纳盒打开） ------------------------------------------

    private void DrawPageHeader(Graphics g, int pad)
    {
        float ca = ChromeAlpha();
        if (ca > 0.001f)
        {
            // The fade band spans from pad to the title's right edge, over the back button's
            // height, and is at least 1 px wide. The toolbar buttons are drawn after it at full
            // opacity.
            var fadeRect = Rectangle.FromLTRB(pad, _pageBackRect.Y,
                Math.Max(pad + 1, _pageTitleRect.Right), _pageBackRect.Bottom);
            PaintFaded(g, fadeRect, ca, DrawBoxHeaderChrome);
        }
        DrawToolbarButtons(g);
    }

    private void DrawBoxHeaderChrome(Graphics g)
    {
        // 返回胶囊：chevron-left 图标 + 文字，左边距 10、图标右边距 4。
        var back = _pageBackRect;
        FinderTheme.FillRound(g, back, S(13), NestTokens.Fill);
        int iSz = S(13);
        int cx = back.X + S(10);
        GeniusIcons.Draw(g, "chevron-left", new RectangleF(cx, back.Y + (back.Height - iSz) / 2f, iSz, iSz), NestTokens.TextPrimary, 1.6f);

        int titleX = cx + iSz + S(4);

        TextRenderer.DrawText(g, "收纳盒", NF(13, false), new Rectangle(titleX, back.Y, back.Right - titleX - S(6), back.Height),
            NestTokens.TextPrimary, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);

        // Without an open box only the back capsule is drawn, and while _renameBox is set the
        // title is left out.
        if (_openBox == null) return;
        string title = GeniusMenus.CleanTitle(_openBox.Config.Title);
        if (_renameBox != null) return;
        // During a drag over the page, the title area shows a bold accent drop prompt at size 13
        // in place of the size-17 title.
        if (_pageDragOver)
            TextRenderer.DrawText(g, $"松手放进「{title}」", NF(13, true), _pageTitleRect,
                NestTokens.Accent, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        else
            TextRenderer.DrawText(g, title, NF(17, true), _pageTitleRect,
                NestTokens.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}
