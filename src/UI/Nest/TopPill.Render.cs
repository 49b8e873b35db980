using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>灵动岛：一帧的绘制——胶囊底、按内容状态分派的画法，推到分层窗。</summary>
internal sealed partial class TopPill : Form
{
    /// <summary>按当前弹簧值画一帧并上屏。</summary>
    private void Render()
    {
        if (!IsHandleCreated || IsDisposed || Width <= 0 || Height <= 0) return;
        if (_work == null || _work.Width != Width || _work.Height != Height)
        {
            _work?.Dispose();
            _work = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        }
        // Hit areas are re-registered by this frame's drawing.
        _hits.Clear();
        _bubbleRect = _imBubbleRect = RectangleF.Empty;
        using (var g = Graphics.FromImage(_work))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            double s = _scale, w = Math.Max(1, _w.X), h = Math.Max(1, _h.X);
            double a = Math.Max(0, Math.Min(1, _a));
            if (a > 0.003)
            {
                bool dark = GeniusSkins.BreatheDark;
                float ox = (float)((Width - w * s) / 2), oy = (float)(_top.X * s);
                float W = (float)(w * s), H = (float)(h * s), r = (float)(Math.Min(h / 2, 21) * s);
                // 几圈渐淡的影子，高度够了才画（细线态不要影子）。
                if (h > 12)
                    for (int i = 4; i >= 1; i--)
                        using (var sp = RR(ox - i, oy + i * 0.8f, W + i * 2, H + i * 0.6f, r + i))
                        using (var sb = new SolidBrush(Color.FromArgb(C(a * (0.05 - i * 0.009)), 0, 0, 0)))
                            g.FillPath(sb, sp);
                using var body = RR(ox, oy, W, H, r);
                var fill = FillColor;
                using (var fb = new SolidBrush(Color.FromArgb(C(a * fill.A / 255.0), fill.R, fill.G, fill.B))) g.FillPath(fb, body);
                using (var edge = new Pen(dark ? Color.FromArgb(C(a * 0.14), 255, 255, 255) : Color.FromArgb(C(a * 0.10), 0, 0, 0), 1f))
                    g.DrawPath(edge, body);

                double ca = a * Math.Max(0, Math.Min(1, _contentA));
                if (ca > 0.003)
                {
                    var st = g.Save();
                    g.SetClip(body);
                    g.TranslateTransform(ox, oy);
                    g.ScaleTransform((float)s, (float)s);
                    DrawContent(g, _content, w, h, ca, dark, ox, oy, (float)s);
                    g.Restore(st);
                    // 气泡挂在胶囊右侧外面（不受胶囊裁剪）。
                    if (_content is PillMode.Compact or PillMode.TodoRest)
                        DrawSideBubble(g, ox + W + (float)(5 * s), oy + (H - (float)(21 * s)) / 2, (float)s, ca, dark);
                }
            }
        }
        Push();
    }

    private void DrawContent(Graphics g, PillMode m, double w, double h, double a, bool dark, float ox, float oy, float s)
    {
        switch (m)
        {
            case PillMode.Status: DrawStatus(g, w, h, a, dark); break;
            case PillMode.Im: DrawImPill(g, w, h, a, dark); break;
            case PillMode.ImMini: case PillMode.ImRest: DrawImMini(g, w, h, a, dark); break;
            case PillMode.Ai: case PillMode.AiRest: DrawAiPill(g, w, h, a, dark); break;
            case PillMode.AiCard: DrawAiCard(g, a, dark, ox, oy, s); break;
            case PillMode.Card: DrawCard(g, a, dark, ox, oy, s); break;
            case PillMode.TrayCard: DrawTrayCard(g, a, dark, ox, oy, s); break;
            case PillMode.DropZone: DrawDropZone(g, w, h, a, dark); break;
            case PillMode.Tray: case PillMode.TrayRest: DrawTrayCompact(g, w, h, a, dark); break;
            case PillMode.CodeBig: DrawCode(g, w, h, a, dark, true); break;
            case PillMode.CodeMini: case PillMode.CodeRest: DrawCode(g, w, h, a, dark, false); break;
            case PillMode.Near: case PillMode.NearPress: DrawStack(g, w, a, dark); break;
            case PillMode.Compact: case PillMode.TodoRest: DrawCompact(g, w, h, a, dark); break;
            case PillMode.Next: DrawGlanceRow(g, 0, w, h, a, dark, GlanceOf(m, SlideKind.Next)); break;
            case PillMode.Countdown: DrawGlanceRow(g, 0, w, h, a, dark, GlanceOf(m, SlideKind.Countdown)); break;
            case PillMode.Toast:
            case PillMode.DropHint:
            {
                var (time, text, act) = GlanceText(m);
                DrawGlanceRow(g, 0, w, h, a, dark, (m == PillMode.DropHint ? Lead.Tray : Lead.None, text, time, act));
                break;
            }
            case PillMode.Thin: case PillMode.Background: DrawThin(g, w, h, a, dark); break;
        }
    }

    /// <summary>展开态：从当前选中行起露出几行候选（验证码 / 待办 / 消息 / 中转 / 下一件事 …）。</summary>
    private void DrawStack(Graphics g, double w, double a, bool dark)
    {
        int n = NearRows;
        for (int i = 0; i < n; i++)
        {
            var kind = i == 0 ? _shownSlide : Slides[Math.Min(Slides.Count - 1, Sel + i)];
            double y = 8 + i * RowH;
            if (i > 0)
                using (var pen = new Pen(dark ? Color.FromArgb(C(a * 0.08), 255, 255, 255) : Color.FromArgb(C(a * 0.06), 0, 0, 0), 1f))
                    g.DrawLine(pen, 21f, (float)y, (float)(w - 21), (float)y);
            if (kind == SlideKind.Ai)
            {
                var st = g.Save();
                g.TranslateTransform(0, (float)y);
                DrawAiGlance(g, w, RowH, a, dark);
                g.Restore(st);
            }
            else DrawGlanceRow(g, y, w, RowH, a, dark, GlanceOf(_content, kind));
        }
        // 下面还有没露出来的行：右下角一个小提示。
        int rest = Slides.Count - Sel - n;
        if (rest > 0) T(g, "还有 " + rest + " 条 · 滚轮", IFont(10), Sec(dark, a * 0.8), w - 120, 8 + n * RowH - 4, 107, 12, StringAlignment.Far);
    }

    /// <summary>一眼态的一行：左边图标，正文，右边小字；可点的行副字用强调色。</summary>
    private void DrawGlanceRow(Graphics g, double y, double w, double h, double a, bool dark,
        (Lead Icon, string Text, string Sub, bool Act) row)
    {
        double x = 16;
        if (row.Icon != Lead.None)
        {
            DrawLead(g, row.Icon, 13, (int)Math.Round(y + (h - 21) / 2), a, dark);
            x = 44;
        }
        var sf = IFont(12, FontStyle.Regular, true);
        double subW = string.IsNullOrEmpty(row.Sub) ? 0 : Math.Min(w / 2, Measure(g, row.Sub, sf) + 6);
        if (subW > 0) T(g, row.Sub, sf, row.Act ? AccText(dark, a) : Sec(dark, a), w - 16 - subW, y, subW + 4, h, StringAlignment.Far);
        T(g, row.Text, IFont(13, FontStyle.Bold), Ink(dark, a), x, y, Math.Max(0, w - x - 16 - (subW > 0 ? subW + 8 : 0)), h, StringAlignment.Near);
    }

    /// <summary>收缩态：临近待办的圆环、标题和倒计时；没有待办时退回一句话（下一件事 / 中转 / 纪念日）。</summary>
    private void DrawCompact(Graphics g, double w, double h, double a, bool dark)
    {
        if (Live is not { } live)
        {
            var (time, text, act) = GlanceText(PillMode.Compact);
            DrawGlanceRow(g, 0, w, h, a, dark, (Lead.None, text, time, act));
            return;
        }
        DrawLead(g, Lead.Ring, 7, (int)Math.Round((h - 21) / 2), a, dark);
        var left = live.When - DateTime.Now;
        bool due = left <= TimeSpan.Zero;
        string tail = due ? "到点了" : IslandTodo.Short(left);
        var tf = IFont(12, FontStyle.Bold, true);
        double tw = Measure(g, tail, tf) + 6;
        T(g, tail, tf, due ? AccText(dark, a) : Sec(dark, a), w - 12 - tw, 0, tw + 4, h, StringAlignment.Far);
        T(g, live.Title, IFont(13, FontStyle.Bold), Ink(dark, a), 35, 0, Math.Max(0, w - 35 - 12 - tw - 6), h, StringAlignment.Near);
    }

    /// <summary>收缩态右侧的气泡：第二条候选（消息 / 中转 / 验证码 / 用量）；再多的写「+N」。</summary>
    private void DrawSideBubble(Graphics g, float bx, float by, float s, double a, bool dark)
    {
        var k = Second ?? (Im.Count > 0 ? SlideKind.Im : Tray.Count > 0 ? SlideKind.Tray : (SlideKind?)null);
        if (k is not { } kind) return;
        if (kind == SlideKind.Im)
        {
            if (Im.Count == 0) return;
            DrawImBubble(g, bx, by, s, a, dark);
        }
        else DrawBubble(g, bx, by, s, a, dark, kind == SlideKind.Code ? SlideKind.Mail : kind);
        if (MoreCount > 0)
        {
            var st = g.Save();
            g.TranslateTransform(bx + 24 * s, by);
            g.ScaleTransform(s, s);
            T(g, "+" + MoreCount, IFont(11, FontStyle.Bold, true), Sec(dark, a), 0, 0, 28, 21, StringAlignment.Near);
            g.Restore(st);
        }
    }

    /// <summary>细线态：最大化窗口在前台时让路；有没复制的验证码时线上露出码，轻轻呼吸。</summary>
    private void DrawThin(Graphics g, double w, double h, double a, bool dark)
    {
        if (!ThinCode || Code is not { } code || h < 12) return;
        double k = NoteMotion.ReducedMotion() ? 1 : 0.78 + 0.22 * Math.Sin(Environment.TickCount64 / 420.0);
        DrawMail(g, 8, (float)((h - 13) / 2), 13, a, dark);
        T(g, Spaced(code.Code), IFont(12, FontStyle.Bold, true), Ink(dark, a * k), 26, 0, w - 26 - 60, h, StringAlignment.Near);
        T(g, NestTopHandle.LeftText(CodeExpire).Replace("还剩 ", ""), IFont(10), Sec(dark, a), w - 66, 0, 58, h, StringAlignment.Far);
    }

    /// <summary>行首的小图标，画在 21×21 的格子里。</summary>
    private void DrawLead(Graphics g, Lead lead, int x, int y, double a, bool dark)
    {
        float cx = x + 10.5f, cy = y + 10.5f;
        switch (lead)
        {
            case Lead.Ring:
            {
                using var track = new Pen(dark ? Color.FromArgb(C(a * 0.16), 255, 255, 255) : Color.FromArgb(C(a * 0.08), 0, 0, 0), 2.2f);
                g.DrawEllipse(track, cx - 8, cy - 8, 16, 16);
                if (Live is { } live)
                {
                    double p = Progress(live);
                    using var arc = new Pen(Acc(a), 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                    if (p >= 0.997) g.DrawEllipse(arc, cx - 8, cy - 8, 16, 16);
                    else if (p > 0.003) g.DrawArc(arc, cx - 8, cy - 8, 16, 16, -90, (float)(360 * p));
                }
                else
                {
                    // 没有临近待办：空心圆里一枚对勾（都做完了）。
                    using var ck = new Pen(Acc(a), 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    g.DrawLines(ck, new[] { new PointF(cx - 4, cy), new PointF(cx - 1, cy + 3), new PointF(cx + 4.5f, cy - 3.5f) });
                }
                break;
            }
            case Lead.Check:
            {
                using (var disc = new SolidBrush(Acc(a))) g.FillEllipse(disc, cx - 9, cy - 9, 18, 18);
                using var ck = new Pen(Color.FromArgb(C(a), 29, 29, 31), 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                g.DrawLines(ck, new[] { new PointF(cx - 4, cy), new PointF(cx - 1, cy + 3), new PointF(cx + 4.5f, cy - 3.5f) });
                break;
            }
            case Lead.Mail:
                DrawMail(g, x, y, 21, a, dark);
                break;
            case Lead.Clock:
            {
                using var pen = new Pen(Sec(dark, a), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawEllipse(pen, cx - 8, cy - 8, 16, 16);
                g.DrawLine(pen, cx, cy, cx, cy - 5);
                g.DrawLine(pen, cx, cy, cx + 3.5f, cy + 2);
                break;
            }
            case Lead.Calendar:
            {
                using var pen = new Pen(Sec(dark, a), 1.5f) { LineJoin = LineJoin.Round };
                using (var body = RR(cx - 8, cy - 7, 16, 15, 3)) g.DrawPath(pen, body);
                using (var bar = new SolidBrush(Acc(a))) g.FillRectangle(bar, cx - 7.2f, cy - 6.2f, 14.4f, 3.5f);
                g.DrawLine(pen, cx - 4, cy - 9, cx - 4, cy - 5.5f);
                g.DrawLine(pen, cx + 4, cy - 9, cx + 4, cy - 5.5f);
                break;
            }
            case Lead.App:
                if (Im.Count > 0) DrawAppIcon(g, Im[0], x, y, 21, a);
                break;
            case Lead.Tray:
            {
                using var pen = new Pen(AccText(dark, a), 1.6f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLines(pen, new[] { new PointF(cx - 8, cy), new PointF(cx - 5, cy - 6), new PointF(cx + 5, cy - 6), new PointF(cx + 8, cy),
                                         new PointF(cx + 8, cy + 6), new PointF(cx - 8, cy + 6), new PointF(cx - 8, cy) });
                g.DrawLines(pen, new[] { new PointF(cx - 8, cy), new PointF(cx - 3, cy), new PointF(cx - 1.5f, cy + 2.5f), new PointF(cx + 1.5f, cy + 2.5f), new PointF(cx + 3, cy), new PointF(cx + 8, cy) });
                break;
            }
            case Lead.Thumb:
                if (Tray.Count > 0) DrawThumbOrIcon(g, Tray[0].Path, new RectangleF(x, y, 21, 21), 6, a, dark, !TrayStore.Exists(Tray[0]));
                break;
        }
    }

    /// <summary>输入法切换：「中 | 英」两格的小开关，滑块从旧的一格滑到新的一格（约 220ms）。</summary>
    private void DrawImeSwitch(Graphics g, double wd, double hd, double a, bool dark, StatusEvent ev)
    {
        bool chinese = ev.Kind == StatusKind.ImeChinese;
        double k = ReferenceEquals(_imeEv, ev) ? Math.Min(1, (Environment.TickCount64 - _imeAt) / 220.0) : 1;
        if (NoteMotion.ReducedMotion()) k = 1;
        double e = 1 - Math.Pow(1 - k, 3);
        float tw = 64, th = 24, tx = (float)((wd - tw) / 2), ty = (float)((hd - th) / 2), cell = tw / 2;
        using (var track = RR(tx, ty, tw, th, th / 2))
        using (var tb = new SolidBrush(dark ? Color.FromArgb(C(a * 0.14), 255, 255, 255) : Color.FromArgb(C(a * 0.07), 0, 0, 0)))
            g.FillPath(tb, track);
        // 滑块位置：0 = 左格（中），1 = 右格（英）；从另一格出发。
        double from = chinese ? 1 : 0, to = chinese ? 0 : 1;
        float kx = (float)(tx + 2 + (from + (to - from) * e) * (cell - 2));
        using (var knob = RR(kx, ty + 2, cell - 2, th - 4, (th - 4) / 2))
        using (var kb = new SolidBrush(chinese ? Acc(a) : (dark ? Color.FromArgb(C(a * 0.9), 99, 99, 102) : Color.FromArgb(C(a), 255, 255, 255))))
            g.FillPath(kb, knob);
        var f = IFont(12, FontStyle.Bold);
        T(g, "中", f, chinese ? Color.FromArgb(C(a), 29, 29, 31) : Sec(dark, a), tx, ty, cell, th, StringAlignment.Center);
        T(g, "英", f, !chinese ? Ink(dark, a) : Sec(dark, a), tx + cell, ty, cell, th, StringAlignment.Center);
    }
}
