/*
 * Paints the tray-related parts of the top pill window and then pushes the finished frame to the
 * screen. The draw methods read shared state such as Tray, _traySel, _trayScroll, _hover and
 * _dropSide. The card and button painters also append clickable rectangles, tagged with action
 * strings, to _hits, mapping card units to window units with the ox, oy offset and the s scale. RR
 * builds the rounded and capsule shapes, and DrawThumbOrIcon is the tile painter shared by the
 * compact stack, the bubble and the card. Push copies the _work bitmap to the layered window, so
 * it runs after a frame has been drawn into _work.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.UI.Nest {

internal sealed partial class TopPill : Form {
    /// <summary>
    /// Draws a thumbnail cropped to the rounded rect, or a tinted placeholder with a file icon when
    /// no thumbnail comes back or missing is set; in the missing case the icon is faded to 35% of
    /// a.
    /// </summary>
    private void DrawThumbOrIcon(Graphics g, string path, RectangleF r, float radius, double a, bool dark, bool missing = false) {
        var t = missing ? null : ThumbOf(path);        // 坏空位不画预览
        using (var p = RR(r.X, r.Y, r.Width, r.Height, radius)) {
            if (t != null) {
                var gs = g.Save();
                g.SetClip(p, CombineMode.Intersect);
                // Cover fit: the larger ratio makes the image fill both sides, and the clip trims
                // the overflow. Example: a 200×100 thumbnail in a 55×55 tile gives s = 0.55, a
                // 110×55 image shifted 27.5 left.
                float s = Math.Max(r.Width / t.Width, r.Height / t.Height);
                var w = t.Width * s; var h = t.Height * s;
                DrawImageA(g, t, new RectangleF(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h), a);
                // The clip is restored before the border is stroked, so the outline is drawn
                // without the path clip.
                g.Restore(gs);
                using var bd = new Pen(dark ? Color.FromArgb(C(a * 0.14), 255, 255, 255) : Color.FromArgb(C(a * 0.10), 0, 0, 0), 1);
                g.DrawPath(bd, p);
            } else {
                using (var bg = new SolidBrush(dark ? Color.FromArgb(C(a * 0.10), 255, 255, 255) : Color.FromArgb(C(a * 0.05), 0, 0, 0)))
                    g.FillPath(bg, p);
                // Tiles wider than 30 ask for a 48 icon and draw it at 62% of the width; smaller
                // ones ask for 32 and use 80%, so a 15-wide tile gets a 12-unit icon.
                var ic = IconFor(path, Dip(r.Width > 30 ? 48 : 32));
                float d = r.Width > 30 ? r.Width * 0.62f : r.Width * 0.8f;
                if (ic != null) DrawImageA(g, ic, new RectangleF(r.X + (r.Width - d) / 2, r.Y + (r.Height - d) / 2, d, d), a * (missing ? 0.35 : 1));
            }
        }
    }

    // ---------------- 中转气泡（收缩态）：缩略小图 + 数字 ----------------

    private void DrawTrayCompact(Graphics g, double wd, double hd, double a, bool dark) {
        int n = Tray.Count;
        if (n == 0) return;
        // 一叠缩略小图（≤3 张）露一点左下角；张数外露——这是整个形态的全部信息
        int show = Math.Min(3, n);
        const float padL = 7;
        // Centres the 15-unit thumbnails vertically in the pill height.
        float my = (float)((hd - 15) / 2);
        var ring = dark ? Color.FromArgb(C(a), 44, 44, 48) : Color.FromArgb(C(a), 250, 250, 252);
        // Drawn from the last shown item down to index 0, so the first tray item is painted last
        // and sits on top. Each thumb is shifted 7 units right and sits on a ring-coloured pad 1.5
        // wider on every side, which separates it from the one beneath.
        for (int k = show - 1; k >= 0; k--) {
            var er = new RectangleF(padL + k * 7f, my, 15, 15);
            using (var ep = RR(er.X - 1.5f, er.Y - 1.5f, er.Width + 3, er.Height + 3, 5.5f))
            using (var eb = new SolidBrush(ring)) g.FillPath(eb, ep);
            DrawThumbOrIcon(g, Tray[k].Path, er, 4f, a, dark, !TrayStore.Exists(Tray[k]));
        }
        // The count starts 7 units after the right edge of the last thumb: with three thumbs, 7 +
        // 15 + 14 + 7 = 43.
        double numX = padL + 15 + (show - 1) * 7 + 7;
        // The text width is clamped at 0 so a narrow pill never gets a negative width.
        T(g, n.ToString(), IFont(13, FontStyle.Bold, true), Ink(dark, a),
          numX, 0, Math.Max(0, wd - numX - 4), hd, StringAlignment.Near);
    }

    // ---------------- 气泡（对齐灵动岛）----------------

    private void DrawBubble(Graphics g, float bx, float by, float s, double a, bool dark, SlideKind kind) {
        // 胶囊气泡圆形，直径近收缩态
        float d = 21f * s;
        // The diameter scales with s, and the on-screen bubble rectangle is kept in _bubbleRect
        // for use outside this method.
        _bubbleRect = new RectangleF(bx, by, d, d);

        using var bp = RR(bx, by, d, d, d / 2);
        using (var bb = new SolidBrush(dark ? Color.FromArgb(C(a * 0.95), 44, 44, 48) : Color.FromArgb(C(a * 0.96), 250, 250, 252)))
            g.FillPath(bb, bp);
        using (var bd = new Pen(dark ? Color.FromArgb(C(a * 0.16), 255, 255, 255) : Color.FromArgb(C(a * 0.12), 0, 0, 0), 1))
            g.DrawPath(bd, bp);

        var gs = g.Save();
        // After translating and scaling, the contents are drawn in an unscaled 21-unit box: a
        // 16-unit icon at 2.5 is centred, and 10.5 is the middle of the ring.
        g.TranslateTransform(bx, by); g.ScaleTransform(s, s);
        if (kind == SlideKind.Tray && Tray.Count > 0) {
            // 气泡里是中转收纳盒的缓存标：首张中转件的小图
            DrawThumbOrIcon(g, Tray[0].Path, new RectangleF(2.5f, 2.5f, 16, 16), 8, a, dark);
        } else if (kind == SlideKind.Todo) {
            // 干尽了：气泡里一枚空心对勾
            DrawLead(g, Lead.Ring, 0, 0, a, dark);
        } else if (kind is SlideKind.Mail or SlideKind.Code2) {
            DrawMail(g, 2.5f, 2.5f, 16, a, dark);      // 两界面气泡皆“新邮件”图标
        } else if (kind == SlideKind.Ai && AiQ is { } aq) {
            // 气泡是折叠态（没有字可读）：用完时按 0 画
            DrawAiRing(g, 10.5d, 10.5d, 15, 9, 1.6f, aq.Color, aq.Out ? 0 : aq.SessionLeft, aq.WeekLeft, a, dark, aq.Out);
        }
        g.Restore(gs);
    }

    // ---------------- 扩展态·拖文件悬停：左取右放两格，覆盖铭牌-仪表盘交界（不让重心偏左）----------------
    private void DrawDropZone(Graphics g, double wd, double hd, double a, bool dark) {
        var small = IFont(11f, FontStyle.Regular, false);
        var strong = IFont(13f, FontStyle.Bold, false);
        float rh = (float)hd - 16;
        // _dropSide picks which cell is highlighted. A value of 1 fills the left cell from x 8 to
        // 233, and 2 fills the right cell from 241 to 8 units short of the right edge; any other
        // value leaves both cells unfilled.
        if (_dropSide == 1) using (var p = RR(8, 8, 225, rh, 13)) using (var b = new SolidBrush(Color.FromArgb(C(a * 0.16), 255, 159, 10))) g.FillPath(b, p);
        if (_dropSide == 2) using (var p = RR(241, 8, (float)wd - 249, rh, 13)) using (var b = new SolidBrush(dark ? Color.FromArgb(C(a * 0.12), 255, 255, 255) : Color.FromArgb(C(a * 0.06), 0, 0, 0))) g.FillPath(b, p);
        // The divider sits in the 8-unit gap between the cells and is inset 21 from the top and
        // bottom.
        using (var br = new SolidBrush(dark ? Color.FromArgb(C(a * 0.14), 255, 255, 255) : Color.FromArgb(C(a * 0.08), 0, 0, 0))) g.FillRectangle(br, 237, 21, 1, (float)hd - 42);   // 两格之间的分隔线

        // Titles sit in the 21 units above the vertical midline, and subtitles start just below
        // it.
        double ty = hd / 2;
        T(g, "放进中转", strong, _dropSide == 1 ? AccText(dark, a) : Ink(dark, a), 21, ty - 21, 205, 21, StringAlignment.Near);
        string sub1 = Tray.Count > 0 ? $"已有 {Tray.Count} 个，松手加进去" : "松手先放着，待会儿再拖走";
        T(g, sub1, small, Sec(dark, a), 21, ty + 1, 205, 18, StringAlignment.Near);
        T(g, "收纳盒", strong, Ink(dark, a), 254, ty - 21, wd - 262, 21, StringAlignment.Near);
        T(g, "停一下打开", small, Sec(dark, a), 254, ty + 1, wd - 262, 18, StringAlignment.Near);
    }

    // ---------------- 统一按钮画法（第二界面用）----------------

    private void Btn2(Graphics g, double a, bool dark, float ox, float oy, float s,
                      double bx, double by, double bw, double bh, string label, string act, bool primary) {
        // _hover is compared with the action string, so hover styling and the hit entry share one
        // key.
        var hov = _hover == act;
        var bg = primary
            ? (hov ? Color.FromArgb(C(a), 242, 148, 0) : Acc(a))
            : (dark ? Color.FromArgb(C(a * (hov ? 0.16 : 0.09)), 255, 255, 255)
                    : Color.FromArgb(C(a * (hov ? 0.09 : 0.055)), 0, 0, 0));
        using (var p = RR((float)bx, (float)by, (float)bw, (float)bh, 13))
        using (var b = new SolidBrush(bg)) g.FillPath(b, p);
        var fg = primary ? Color.FromArgb(C(a), 29, 29, 31) : Ink(dark, a);
        var font = IFont(13f, primary ? FontStyle.Bold : FontStyle.Regular, false);
        // 固定槽位：长文案放不下时改用 11px 字
        if (Measure(g, label, font) > bw - 12)
            font = IFont(11f, primary ? FontStyle.Bold : FontStyle.Regular, false);
        T(g, label, font, fg, bx + 2, by, bw - 4, bh, StringAlignment.Center);
        // Hits are registered only once the fade value passes 0.5, so a mostly faded card cannot
        // be clicked. The rectangle is mapped from card units to window units by scaling by s and
        // adding ox, oy.
        if (a > 0.5) _hits.Add((new RectangleF(ox + (float)(bx * s), oy + (float)(by * s), (float)(bw * s), (float)(bh * s)), act));
    }

    // ---------------- 第二界面 A：中转收纳盒 ----------------

    private void DrawTrayCard(Graphics g, double a, bool dark, float ox, float oy, float s) {
        // Tiles are 55 square on a 68 pitch starting at x 21, so five tiles span 21 to 348.
        const double colW = 55, step = 68, top = 55;
        const double barY = 165, barH = 34;          // 底栏（复制 / 收纳盒 / 清空）对称 34px
        var small = IFont(11f, FontStyle.Regular, false);     // 小字 11px
        int n = Tray.Count;
        // Counts only tray items whose path is in the selection, so selected paths that are no
        // longer in Tray are not counted.
        int selN = Tray.Count(t => _traySel.Contains(t.Path));
        string head = _trayPanel == TrayPanel.Boxes ? "放进哪个收纳盒？" : "中转";

        var hc = IFont(14f, FontStyle.Bold, false);
        T(g, head, hc, Ink(dark, a), 21, 21, 220, 21, StringAlignment.Near);
        if (_trayPanel == TrayPanel.Tray) {
            // The count label is placed 10 units after the measured width of the heading.
            double tw = Measure(g, head, hc);   // 说明压头部的右栏：不再单独占第三行高度
            T(g, selN > 0 ? $"已选 {selN} / {n}" : $"{n} 个", IFont(12f, FontStyle.Regular, true), Sec(dark, a), 21 + tw + 10, 22, 120, 21, StringAlignment.Near);
            var expire = TrayStore.LastTouched.AddHours(24) - DateTime.UtcNow;   // 最后一次改动后 24 小时清空
            // Hours are rounded up, so 5.2 hours left reads as 6. Anything under one hour,
            // including a time already past, falls to the within-one-hour text.
            string hint = expire.TotalHours >= 1 ? $"{(int)Math.Ceiling(expire.TotalHours)} 小时后清空" : "1 小时内清空";
            T(g, "双击预览 · " + hint, small, Sec(dark, a), 21, 22, 335, 21, StringAlignment.Far);
        }

        // 固定 5 格视口。右上角 × 在整格之前登记 = 命中优先于整格预览。
        _trayScroll = Math.Clamp(_trayScroll, 0, Math.Max(0, n - 5));
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // 只画视口内可见的至多 5 格
        int vis = Math.Min(5, n);
        // With the clamp, the last visible index never passes n - 1: for n = 8 the scroll stays in
        // 0..3, and scroll 3 shows items 3 to 7.
        for (int k = 0; k < vis; k++) {
            int i = _trayScroll + k;
            var it = Tray[i];
            double cx = 21 + k * step;
            bool exists = TrayStore.Exists(it);
            bool sel = _traySel.Contains(it.Path);
            // A cell counts as hovered when either its tile or its close button is under the
            // pointer, which keeps the × visible while the pointer moves onto it.
            bool over = _hover == "t:" + i || _hover == "x:" + i;

            var r = new RectangleF((float)cx, (float)top, (float)colW, (float)colW);
            DrawThumbOrIcon(g, it.Path, r, 13f, a, dark, !exists);
            if (over) using (var rp = RR(r.X, r.Y, r.Width, r.Height, 13)) using (var fb = new SolidBrush(dark ? Color.FromArgb(C(a * 0.10), 255, 255, 255) : Color.FromArgb(C(a * 0.06), 0, 0, 0))) g.FillPath(fb, rp);
            // 视频：缩略图左下角播放徽
            if (exists && IsVideo(it.Path)) {
                // The play badge is drawn only for files that still exist.
                using (var db = new SolidBrush(Color.FromArgb(C(a * 0.55), 0, 0, 0))) g.FillEllipse(db, r.X + 5, r.Bottom - 18, 13, 13);
                using (var tri = new SolidBrush(Color.FromArgb(C(a), 255, 255, 255)))
                    g.FillPolygon(tri, new[] { new PointF(r.X + 10f, r.Bottom - 14.5f), new PointF(r.X + 10f, r.Bottom - 8.5f), new PointF(r.X + 14.5f, r.Bottom - 11.5f) });
            }
            // The selection ring is inset by 1 with a slightly smaller corner, so the 2.5 stroke
            // follows the tile edge.
            if (sel) using (var sp = RR(r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2, 12)) using (var sd = new Pen(Acc(a), 2.5f)) g.DrawPath(sd, sp);
            T(g, exists ? NameOf(it.Path) : "已不在原处", small, exists ? Ink(dark, a) : Sec(dark, a),
                cx - 6, top + colW + 3, colW + 12, 16, StringAlignment.Center);
            // 右上角 ×：只在鼠标悬停那一格出现；命中区贴住小圆（不比看到的更大）
            if (over && a > .5) {
                const float xd = 13f;                    // 显示直径
                const float eps = 3f;                    // 命中外扩
                // The 13-unit circle hangs 5 units past the top and right edges of the tile.
                float xx = r.Right - xd + 5f;            // 悬在缩略图右上角
                float xy = r.Y - 5f;
                bool overX = _hover == "x:" + i;
                using (var bd = new SolidBrush(dark ? Color.FromArgb(C(a), overX ? 110 : 85, overX ? 110 : 85, overX ? 116 : 90)
                                                    : Color.FromArgb(C(a), overX ? 60 : 100, overX ? 60 : 100, overX ? 66 : 106)))
                    g.FillEllipse(bd, xx, xy, xd, xd);
                using (var xk = new Pen(Color.FromArgb(C(a), 255, 255, 255), 1.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    g.DrawLine(xk, xx + 4.3f, xy + 4.3f, xx + 8.7f, xy + 8.7f);
                    g.DrawLine(xk, xx + 8.7f, xy + 4.3f, xx + 4.3f, xy + 8.7f);
                }
                // The hit square is the 13-unit circle grown by 3 on each side, 19 units in all,
                // then scaled like the other hits.
                _hits.Add((new RectangleF(ox + (xx - eps) * s, oy + (xy - eps) * s, 19f * s, 19f * s), "x:" + i));   // 命中外扩 ±3
            }
            // The tile hit includes the 19-unit caption below the image. It is keyed by the
            // absolute tray index, not the visible slot.
            if (a > .5) _hits.Add((new RectangleF(ox + (float)(cx * s), oy + (float)(top * s), (float)(colW * s), (float)((colW + 19) * s)), "t:" + i));
        }
        // The range is 1-based: scroll 3 with 8 items reads 4–8.
        if (n > 5) T(g, $"第 {_trayScroll + 1}–{Math.Min(n, _trayScroll + 5)} 个，共 {n} 个 · 滚轮翻看",
                     small, Sec(dark, a), 21, top + colW + 24, 335, 18, StringAlignment.Center);

        // 底栏：复制 / 收纳盒 / 清空
        const double wM = 143, wO = 88, gap = 8, x0 = 21;
        // The copy, box and clear widths plus two gaps add to 335, the same width the box-list
        // buttons share, so both bars span x 21 to 356.
        double x1 = x0 + wM + gap, x2 = x1 + wO + gap;
        if (_trayPanel == TrayPanel.Boxes) {
            // 直接列名；超过 5 个时列前 4 个，再加「更多…」
            var boxes = NestTopHandle.ChipBoxes();
            var btns = new List<(string Label, string Act)>();
            // Up to five boxes are all listed; six or more show the first four plus a more button,
            // so there are never more than five buttons. With no boxes, a single button carries
            // the back action.
            int show = boxes.Count <= 5 ? boxes.Count : 4;
            for (int i = 0; i < show; i++) btns.Add((boxes[i].Config.Title, "box:" + boxes[i].Config.Id));
            if (boxes.Count > 5) btns.Add(("更多…", "more"));
            if (btns.Count == 0) btns.Add(("还没有收纳盒", "back"));
            // Example: three buttons get (335 − 16) / 3 ≈ 106.3 each.
            double w2 = (335 - (btns.Count - 1) * gap) / btns.Count;   // 335 宽平分给 N 个按钮
            for (int i = 0; i < btns.Count; i++)
                Btn2(g, a, dark, ox, oy, s, x0 + i * (w2 + gap), barY, w2, barH, btns[i].Label, btns[i].Act, false);
        } else {
            string tcopy = selN > 0 ? $"复制 {selN} 个" : "复制";
            Btn2(g, a, dark, ox, oy, s, x0, barY, wM, barH, tcopy, "copy", true);
            Btn2(g, a, dark, ox, oy, s, x1, barY, wO, barH, "收纳盒", "boxes", false);
            Btn2(g, a, dark, ox, oy, s, x2, barY, wO, barH, "清空", "clear", false);
        }

        // 底部：收纳条
        bool hn = _hover == "nest";
        // The 34-wide bar at 171.5 is centred on x 188.5. Its hit area, 89 by 28 starting at x
        // 144, shares that centre and is much larger than the bar.
        using (var p = RR(171.5f, 220, 34, 5, 2.5f))
        using (var b = new SolidBrush(dark ? Color.FromArgb(C(a * (hn ? 0.45 : 0.28)), 255, 255, 255) : Color.FromArgb(C(a * (hn ? 0.32 : 0.16)), 0, 0, 0))) g.FillPath(b, p);   // 横向居中
        if (a > .5) _hits.Add((new RectangleF(ox + 144 * s, oy + 205 * s, 89 * s, 28 * s), "nest"));
    }

    // ---------------- 通用绘图 ----------------

    private static GraphicsPath RR(float x, float y, float w, float h, float r) {
        var p = new GraphicsPath();
        // 推挤过界时会短暂出现 0（或更小）的宽高；GraphicsPath.AddArc 不接受 <=0，会在这里抛异常直接退出。
        if (w <= 0.5f || h <= 0.5f) {
            p.AddRectangle(new RectangleF(x, y, Math.Max(w, 0.5f), Math.Max(h, 0.5f)));
            return p;
        }
        // The arc size is a diameter, so r is doubled and capped by the shorter side. Radius 13 on
        // a 55 square gives 26-unit corner arcs, and radius d/2 on a d square becomes a full
        // circle.
        r = Math.Max(0.5f, Math.Min(r * 2, Math.Min(w, h)));
        p.AddArc(x, y, r, r, 180, 90);
        p.AddArc(x + w - r, y, r, r, 270, 90);
        p.AddArc(x + w - r, y + h - r, r, r, 0, 90);
        p.AddArc(x, y + h - r, r, r, 90, 90);
        p.CloseFigure();
        return p;
    }

    // ---------------- per-pixel alpha 出图（WS_EX_LAYERED）----------------

    private void Push() {
        // Nothing is sent until a frame exists in _work. The memory DC is created once and kept in
        // _memDc across calls, while the screen DC and the bitmap are fetched and released on each
        // call.
        if (_work == null) return;
        if (_memDc == IntPtr.Zero) _memDc = Win32.CreateCompatibleDC(IntPtr.Zero);
        var screenDc = Win32.GetDC(IntPtr.Zero);
        IntPtr hBmp = IntPtr.Zero, old = IntPtr.Zero;
        try {
            hBmp = _work.GetHbitmap(Color.FromArgb(0));
            old = Win32.SelectObject(_memDc, hBmp);
            var pos = new Win32.POINT { x = Left, y = Top };
            var size = new Win32.SIZE { cx = _work.Width, cy = _work.Height };
            var src = new Win32.POINT { x = 0, y = 0 };
            // AlphaFormat 1 makes the blend use each pixel's own alpha, and a constant alpha of
            // 255 adds no extra fading. The same call also moves the window to Left, Top.
            var bf = new Win32.BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
            Win32.UpdateLayeredWindow(Handle, screenDc, ref pos, ref size, _memDc, ref src, 0, ref bf, 2 /*ULW_ALPHA*/);
        } catch { } finally {
            // The previous object is selected back before the bitmap is deleted, so the DC never
            // holds a deleted handle.
            if (old != IntPtr.Zero) Win32.SelectObject(_memDc, old);
            if (hBmp != IntPtr.Zero) Win32.DeleteObject(hBmp);
            Win32.ReleaseDC(IntPtr.Zero, screenDc);
        }
    }

    // ---------------- 调试数据 ----------------

    private static List<AiQuota> DebugAi() {
        // Sample data: the first two entries carry session and weekly percentages with reset
        // times, and the third has only a balance string.
        var now = DateTime.Now;
        var list = new List<AiQuota> {
            new("claude", "Claude", AiQuotaService.ClaudeColor,
                62, now.AddHours(3).AddMinutes(20),   // 已用 62%
                71, now.AddDays(3),
                null, "", true, now, ""),
            new("chatgpt", "ChatGPT", AiQuotaService.ChatGptColor,
                40, now.AddHours(1).AddMinutes(5),    // 已用 40%
                85, now.AddDays(5),
                null, "", true, now, ""),
        };
        // DeepSeek 是按量计费，不返回百分比，只有余额
        list.Add(new AiQuota("deepseek", "DeepSeek", AiQuotaService.DeepSeekColor,
            null, null, null, null, "¥18.40", "API 余额", true, now, ""));
        return list;
    }

    // 从正在运行的进程里找出各 IM 的 exe 路径
    private static List<ImPending> DebugIm() {
        var now = DateTime.Now;
        // Returns the file path of the first process with that name whose main module can be read,
        // or an empty string. The inner try lets one unreadable process be skipped instead of
        // ending the search.
        static string Exe(string n) {
            try { foreach (var p in System.Diagnostics.Process.GetProcessesByName(n)) try { var f = p.MainModule?.FileName; if (!string.IsNullOrEmpty(f)) return f; } catch { } } catch { }
            return "";
        }
        return new List<ImPending> {
            new("微信", Exe("Weixin") is { Length: > 0 } a0 ? a0 : Exe("WeChat"), IntPtr.Zero, now.AddMinutes(-4), now.AddSeconds(-8), 1),
            new("QQ",   Exe("QQ"),   IntPtr.Zero, now.AddMinutes(-9), now.AddMinutes(-3), 1),
        };
    }
}
}
