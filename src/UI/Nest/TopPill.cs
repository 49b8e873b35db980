/*
 * Paints the contents of the top pill window in several modes: a system status event, an AI quota
 * alert, a row of up to three quota rings, and pending chat messages shown as a pill, a mini strip
 * or a corner bubble. Each draw method reads shared state (StatusEv, Im, ImQ, ImSummary, Ai, AiQ,
 * AiKind) and draws into the given width and height, with every colour scaled by the opacity a and
 * switched by dark. Most layouts put an icon on the left, measure any right-aligned secondary text
 * first, and give the main text whatever width is left. DrawAiRing and DrawAppIcon are the shared
 * building blocks for the quota and message modes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using VelteRix.Prototype.Services;
using static VelteRix.Prototype.UI.Fluent.FluentUi;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>顶部药丸（TopPill.jsx）：系统状态提示 / AI 额度 / 会话消息 / 后台任务的轻量独立窗口。
/// 先显示窗、后画内容；字号名 × 系统缩放（Win11 字号分级）。</summary>
internal sealed partial class TopPill : Form
{
    private void DrawStatus(Graphics g, double wd, double hd, double a, bool dark)
    {
        // With no event nothing is drawn; both IME kinds are handed entirely to DrawImeSwitch and
        // return early.
        var ev = StatusEv; if (ev is null) return;
        if (ev.Kind is StatusKind.ImeChinese or StatusKind.ImeEnglish) { DrawImeSwitch(g, wd, hd, a, dark, ev); return; }
        // cy centres a 21-unit icon box vertically and leftBox/leftBoxCy is that box's centre;
        // with hd = 36, cy = 7.5, leftBox = 20.5 and leftBoxCy = 18.
        float pad = 10, cy = (float)((hd - 21) / 2), leftBox = pad + 10.5f, leftBoxCy = cy + 10.5f;
        AccText(dark, a); var muted = Ink(dark, a);
        switch (ev.Kind)
        {
            case StatusKind.CapsOn:
            case StatusKind.CapsOff:
            {
                // Caps on fills the rounded square with the accent colour and draws the letter in
                // a fixed dark colour; off only outlines it and uses the secondary colour.
                bool on = ev.Kind == StatusKind.CapsOn;
                using (var path = RR(pad + 1, cy + 1, 19, 19, 6))
                {
                    if (on) { using var fill = new SolidBrush(Acc(a)); g.FillPath(fill, path); }
                    else { using var pen = new Pen(Sec(dark, a), 1.5f); g.DrawPath(pen, path); }
                }
                T(g, "A", IFont(12, FontStyle.Bold), on ? Color.FromArgb(C(a), 29, 29, 31) : Sec(dark, a), pad, cy - 0.5, 21, 21, StringAlignment.Center);
                break;
            }
            case StatusKind.ImeChinese:
            case StatusKind.ImeEnglish:
                using (var path = RR(pad + 1, cy + 1, 19, 19, 6))
                using (var fill = new SolidBrush(ev.Kind == StatusKind.ImeChinese ? Acc(a) : dark ? Color.FromArgb(C(a * 0.22), 255, 255, 255) : Color.FromArgb(C(a * 0.10), 0, 0, 0)))
                    g.FillPath(fill, path);
                T(g, ev.Kind == StatusKind.ImeChinese ? "中" : "英", IFont(12, FontStyle.Bold), ev.Kind == StatusKind.ImeChinese ? Color.FromArgb(C(a), 29, 29, 31) : muted, pad, cy - 0.5, 21, 21, StringAlignment.Center);
                break;
            case StatusKind.InputLang:
            {
                using var pen = new Pen(Sec(dark, a), 1.4f);
                using (var key = RR(leftBox - 8, leftBoxCy - 5.5f, 16, 11, 2.5f)) g.DrawPath(pen, key);
                // Three 0.6-long strokes spaced 4 apart form the upper key row, above a single
                // wider stroke.
                for (int i = 0; i < 3; i++) g.DrawLine(pen, leftBox - 5 + i * 4, leftBoxCy - 2, leftBox - 4.4f + i * 4, leftBoxCy - 2);
                g.DrawLine(pen, leftBox - 4, leftBoxCy + 2, leftBox + 4, leftBoxCy + 2);
                break;
            }
            case StatusKind.PowerPlugged:
            case StatusKind.PowerUnplugged:
            case StatusKind.BatteryLow:
            {
                // Sub is read as a percentage after trimming a trailing '%', so "35%" gives 35;
                // null or unparsable text falls back to 50.
                int pctV = int.TryParse((ev.Sub ?? "").TrimEnd('%'), out var pn) ? pn : 50;
                // Red for a low battery, green when plugged in, otherwise the muted ink.
                Color fillC = ev.Kind == StatusKind.BatteryLow ? Color.FromArgb(C(a), 255, 69, 58)
                             : ev.Kind == StatusKind.PowerPlugged ? Color.FromArgb(C(a), 48, 176, 80) : muted;
                using (var pen = new Pen(Sec(dark, a), 1.3f))
                using (var body = RR(leftBox - 8.5f, leftBoxCy - 5, 15, 10, 2.5f)) g.DrawPath(pen, body);
                using (var nub = new SolidBrush(Sec(dark, a))) g.FillRectangle(nub, leftBox + 7f, leftBoxCy - 2, 1.8f, 4);
                // The charge bar is 12 units at 100 percent, e.g. 35 gives 4.2, with a 1.5 floor
                // so 0 still leaves a sliver.
                using (var fill = new SolidBrush(fillC)) g.FillRectangle(fill, leftBox - 7f, leftBoxCy - 3.5f, Math.Max(1.5f, 12 * pctV / 100f), 7);
                break;
            }
            case StatusKind.NetOff:
            case StatusKind.NetOn:
            {
                // Two arcs from 225° sweeping 90° form the signal waves above a dot; the off state
                // uses the secondary colour and adds a diagonal strike.
                using var pen = new Pen(ev.Kind == StatusKind.NetOff ? Sec(dark, a) : muted, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawArc(pen, leftBox - 8, leftBoxCy - 5, 16, 16, 225, 90);
                g.DrawArc(pen, leftBox - 5, leftBoxCy - 2, 10, 10, 225, 90);
                using (var dot = new SolidBrush(pen.Color)) g.FillEllipse(dot, leftBox - 1.6f, leftBoxCy + 4, 3.2f, 3.2f);
                if (ev.Kind == StatusKind.NetOff) g.DrawLine(pen, leftBox - 7, leftBoxCy - 6, leftBox + 7, leftBoxCy + 7);
                break;
            }
            case StatusKind.MailBroken:
                DrawMail(g, pad, cy, 21, a, dark);
                // A red dot in the lower-right corner marks the broken state, at the same spot as
                // for ExtBroken.
                using (var dot = new SolidBrush(Color.FromArgb(C(a), 255, 69, 58))) g.FillEllipse(dot, pad + 14.5f, cy + 12.5f, 6.5f, 6.5f);
                break;
            case StatusKind.ExtBroken:
            {
                using (var box = new Pen(Sec(dark, a), 1.4f))
                using (var path = RR(pad + 2, cy + 2, 17, 17, 5)) g.DrawPath(box, path);
                using (var mark = new Pen(muted, 1.7f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(mark, new[] { new PointF(pad + 6.5f, cy + 10.5f), new PointF(pad + 9.5f, cy + 13.5f), new PointF(pad + 14.5f, cy + 7.5f) });
                using (var dot = new SolidBrush(Color.FromArgb(C(a), 255, 69, 58))) g.FillEllipse(dot, pad + 14.5f, cy + 12.5f, 6.5f, 6.5f);
                break;
            }
            default:
            {
                // Every other kind draws this six-point zigzag glyph, blue only when the kind is
                // BtConnected.
                using (var pen = new Pen(ev.Kind == StatusKind.BtConnected ? Color.FromArgb(C(a), 10, 132, 255) : Sec(dark, a), 1.5f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                    g.DrawLines(pen, new[] { new PointF(leftBox - 4, leftBoxCy - 3.5f), new PointF(leftBox + 4, leftBoxCy + 3.5f), new PointF(leftBox, leftBoxCy + 7), new PointF(leftBox, leftBoxCy - 7), new PointF(leftBox + 4, leftBoxCy - 3.5f), new PointF(leftBox - 4, leftBoxCy + 3.5f) });
                break;
            }
        }
        // Text starts at 39 to clear the icon box.
        double textX = 39;
        var f = IFont(13); var sf = IFont(12, FontStyle.Regular, true);
        // Sub is measured and placed first, right-aligned 13 from the edge, so the main text gets
        // what remains; with wd = 260 and subW = 40 the main width is 260 - 39 - 13 - 46 = 162,
        // floored at zero.
        double subW = string.IsNullOrEmpty(ev.Sub) ? 0 : Measure(g, ev.Sub, sf) + 6;
        if (subW > 0) T(g, ev.Sub, sf, Sec(dark, a), wd - 13 - subW, 0, subW + 4, hd, StringAlignment.Far);
        T(g, ev.Text, f, muted, textX, 0, Math.Max(0, wd - textX - 13 - (subW > 0 ? subW + 6 : 0)), hd, StringAlignment.Near);
    }

    /// <summary>
    /// Keeps the RGB of c and replaces only its alpha.
    /// </summary>
    private static Color WithA(Color c, double a)
        => Color.FromArgb(C(a), c.R, c.G, c.B);

    /// <summary>Codex 风双环额度环。singleOuter：无会话窗口，只画一圈（额度池用）。</summary>
    private static void DrawAiRing(Graphics g, double cx, double cy,
        double dOut, double dIn, float sw, Color col,
        double? session, double? week, double a, bool dark,
        bool dashedInner = false, bool singleOuter = false)
    {
        var track = dark ? Color.FromArgb(C(a * 0.16), 255, 255, 255) : Color.FromArgb(C(a * 0.07), 0, 0, 0);
        // The radius is (d - sw) / 2 so the stroke stays inside diameter d; d = 21 and sw = 2 give
        // 9.5.
        void Ring(double d, double? left, double alpha, bool dashed)
        {
            float rr = (float)((d - sw) / 2); var r = new RectangleF((float)(cx - rr), (float)(cy - rr), rr * 2, rr * 2);
            // The faint track ring is always drawn; a dashed ring ignores left and is drawn full.
            using (var tk = new Pen(track, sw)) g.DrawEllipse(tk, r);
            if (dashed)
            {
                using Pen dp = new(WithA(col, a * 0.35), sw) { DashPattern = new float[] { 0.6f, 1.1f } };
                g.DrawEllipse(dp, r);
                return;
            }
            // Values at or below 0.3 show only the track, and values at or above 99.7 draw a
            // closed ellipse instead of an arc.
            if (left is null || left <= 0.3) return;
            using var pen = new Pen(WithA(col, a * alpha), sw) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            if (left >= 99.7) g.DrawEllipse(pen, r);
            else g.DrawArc(pen, r, -90, (float)(360 * left.Value / 100));
        }
        // A single ring shows week at full alpha; otherwise week sits on the outer ring at 0.45
        // alpha and session on the inner ring at full alpha.
        if (singleOuter) { Ring(dOut, week, 1, false); return; }
        Ring(dOut, week, 0.45, false);
        Ring(dIn, session, 1, dashedInner);
    }

    /// <summary>
    /// Null gives an empty string, and a time already passed gives "0:00:00" or "马上".
    /// </summary>
    private static string AiLeftText(DateTime? at, bool seconds)
    {
        if (at is null) return "";
        var left = at.Value - DateTime.Now;
        if (left <= TimeSpan.Zero) return seconds ? "0:00:00" : "马上";
        // Seconds mode uses total hours, so 26 h 5 m 3 s gives "26:05:03"; otherwise an hour or
        // more gives "h:mm" and less rounds minutes up with a floor of 1, so 90 seconds gives "2
        // 分钟".
        return seconds ? $"{(int)left.TotalHours}:{left.Minutes:00}:{left.Seconds:00}"
            : left.TotalHours >= 1 ? $"{(int)left.TotalHours}:{left.Minutes:00}"
            : $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} 分钟";
    }

    internal static string ImAgo(DateTime t)
    {
        // A time in the future gives a negative span and so shows "刚刚"; spans of an hour or more
        // show only the clock time, without a date.
        var span = DateTime.Now - t;
        if (span.TotalSeconds < 60) return "刚刚";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} 分钟前";
        return t.ToString("HH:mm");
    }

    /// <summary>会话消息的应用图标（聊天气泡风格）：系统图标，取不到退回色块字头。</summary>
    private void DrawAppIcon(Graphics g, ImPending p, float x, float y, float size, double a)
    {
        // An empty ExePath skips the lookup; the icon is requested at 32 for sizes above 16,
        // otherwise at 24.
        var icon = p.ExePath.Length > 0 ? IconFor(p.ExePath, Dip(size > 16 ? 32 : 24)) : null;
        if (icon is not null) { DrawImageA(g, icon, new RectangleF(x, y, size, size), a); return; }
        // The fallback tile uses the app's colour from ImColors or a grey, a corner radius of 28%
        // of size, and the first character of App.
        var c = ImColors.TryGetValue(p.App, out var col) ? col : Color.FromArgb(0x8E, 0x8E, 0x93);
        using (var path = RR(x, y, size, size, size * 0.28f)) using (var fill = new SolidBrush(Color.FromArgb(C(a), c))) g.FillPath(fill, path);
        var f = IFont(size > 16 ? 11 : 8, FontStyle.Bold);
        T(g, p.App.Substring(0, 1), f, Color.FromArgb(C(a), 255, 255, 255), x, y, size, size, StringAlignment.Center);
    }

    private void DrawImPill(Graphics g, double wd, double hd, double a, bool dark)
    {
        var head = ImQ; if (head is null) return;
        // Summary mode shows up to three icons from Im, and falls back to the head entry when Im
        // is empty.
        var icons = ImSummary ? Im.Take(3).ToList() : new List<ImPending> { head };
        if (icons.Count == 0) icons.Add(head);
        float iconY = (float)(hd / 2 - 10.5);
        for (int i = 0; i < icons.Count; i++) DrawAppIcon(g, icons[i], 8 + i * 26, iconY, 21, a);
        // Icons are 21 wide with a 5 gap; three icons put the text at 8 + 63 + 10 + 8 = 89.
        double x = 8 + icons.Count * 21 + (icons.Count - 1) * 5 + 8;
        var f = IFont(13, FontStyle.Bold); var sf = IFont(13);
        // The elapsed-time label appears only for a single message; it is placed at the right
        // first, and right keeps an 8 gap before it.
        var ago = ImSummary ? "" : ImAgo(head.LastAt);
        double agoW = ago.Length > 0 ? Measure(g, ago, IFont(12, FontStyle.Regular, true)) + 6 : 0;
        if (agoW > 0) T(g, ago, IFont(12, FontStyle.Regular, true), Sec(dark, a), wd - 13 - agoW, 0, agoW + 4, hd, StringAlignment.Far);
        double right = Math.Max(0, wd - x - 13 - (agoW > 0 ? agoW + 8 : 0));
        if (ImSummary)
        {
            // Up to three app names are joined, with " 等" added when more than three are waiting.
            var names = string.Join("、", Im.Take(3).Select(p => p.App)) + (Im.Count > 3 ? " 等" : "");
            T(g, names + " 刚才来过消息", sf, Ink(dark, a), x, 0, right, hd, StringAlignment.Near);
            return;
        }
        // The bold app name is capped at the available width, and its suffix changes once Bursts
        // exceeds 1.
        var nw = Math.Min(right, Measure(g, head.App, f) + 2);
        T(g, head.App, f, Ink(dark, a), x, 0, nw + 4, hd, StringAlignment.Near);
        T(g, head.Bursts > 1 ? " · 又来了新消息" : " · 新消息", sf, Ink(dark, a), x + nw, 0, Math.Max(0, right - nw), hd, StringAlignment.Near);
    }

    private void DrawImMini(Graphics g, double wd, double hd, double a, bool dark)
    {
        if (Im.Count == 0) return;
        // Up to two 13-unit icons are spaced 16 apart; the label is the app name for one message,
        // otherwise a count.
        var icons = Im.Take(2).ToList();
        float iconY = (float)(hd / 2 - 6.5);
        for (int i = 0; i < icons.Count; i++) DrawAppIcon(g, icons[i], 8 + i * 16, iconY, 13, a);
        double x = 8 + icons.Count * 13 + (icons.Count - 1) * 3 + 5;
        var sf = IFont(11, FontStyle.Bold);
        var label = Im.Count == 1 ? Im[0].App : $"{Im.Count} 个";
        // The label width is capped so the label, the 5-unit dot and the margins still fit in wd.
        double labelW = Math.Min(wd - x - 8 - 5 - 4, Measure(g, label, sf) + 1);
        T(g, label, sf, Ink(dark, a), x, 0, labelW + 4, hd, StringAlignment.Near);
        // The dot follows the label but is clamped to at most 13 from the right edge.
        float dotX = (float)Math.Min(wd - 8 - 5, x + labelW + 4), dotY = (float)(hd / 2 - 2.5);
        using (var dot = new SolidBrush(Acc(a))) g.FillEllipse(dot, dotX, dotY, 5, 5);
    }

    /// <summary>会话翻新后：外圈底盘一角的消息气泡胶囊（缩放由收拢动画统一驱动）。</summary>
    private void DrawImBubble(Graphics g, float bx, float by, float s, double a, bool dark)
    {
        // The scaled bounds (21 × s) are stored in _imBubbleRect each time the bubble is drawn.
        float sz = 21 * s; _imBubbleRect = new RectangleF(bx, by, sz, sz);
        using (var path = RR(bx, by, sz, sz, sz / 2))
        {
            using (var fill = new SolidBrush(dark ? Color.FromArgb(C(a * 0.95), 0x2C, 0x2C, 0x30) : Color.FromArgb(C(a * 0.96), 0xFA, 0xFA, 0xFC))) g.FillPath(fill, path);
            using var border = new Pen(dark ? Color.FromArgb(C(a * 0.16), 255, 255, 255) : Color.FromArgb(C(a * 0.12), 0, 0, 0));
            g.DrawPath(border, path);
        }
        // Translate and scale let the icon and badge use unscaled 21-unit coordinates; the saved
        // state is restored afterwards. Im must hold at least one entry.
        var st = g.Save(); g.TranslateTransform(bx, by); g.ScaleTransform(s, s);
        DrawAppIcon(g, Im[0], 4, 4, 13, a);
        // A background-coloured circle, slightly larger than the accent dot, separates the dot
        // from the icon beneath it.
        using (var cut = new SolidBrush(dark ? Color.FromArgb(C(a), 0x2C, 0x2C, 0x30) : Color.FromArgb(C(a), 0xFA, 0xFA, 0xFC))) g.FillEllipse(cut, 14, -0.5f, 8, 8);
        using (var accent = new SolidBrush(Acc(a))) g.FillEllipse(accent, 15, 0.5f, 6, 6);
        g.Restore(st);
    }

    private void DrawAiPill(Graphics g, double wd, double hd, double a, bool dark)
    {
        var q = AiQ; if (q is null) return;
        double cy = hd / 2;
        // AiKind 2 means the quota is back; AiKind 1 or q.Out means it is used up.
        bool done = AiKind == 2, noCost = AiKind == 1 || q.Out;
        double boost = 1.0;
        // When the quota is back, the rings pulse between 1.00× and 1.08× with a 1220 ms period
        // taken from TickCount64, changing only when the pill is repainted.
        if (done) { double phase = Environment.TickCount64 % 1220 / 1220.0; boost = 1.04 + 0.04 * Math.Sin(phase * Math.PI * 2); }
        // Done forces both rings full; used up shows an empty, dashed inner ring.
        DrawAiRing(g, 18.5, cy, 21 * boost, 13 * boost, 2f, q.Color,
            done ? 100 : noCost ? 0 : q.SessionLeft, done ? 100 : q.WeekLeft, a, dark,
            dashedInner: noCost && !done);
        var f = IFont(13); var sub = IFont(11, FontStyle.Regular, true);
        string name = done ? q.Name + " 额度回来了" : noCost ? q.Name + " 用完了" : $"{q.Name} 还剩 {q.SessionLeft:0}%";
        // With no SessionResetsAt the countdown text is empty, so the non-exhausted label reduces
        // to " 后回满".
        string ago = done ? "满" : noCost ? AiLeftText(q.SessionResetsAt, true) : AiLeftText(q.SessionResetsAt, false) + " 后回满";
        var agoFont = noCost && !done ? IFont(13, FontStyle.Bold, true) : sub;
        // The right-hand text is measured first, and the name from x = 37 gets the rest minus an 8
        // gap.
        double agoW = Measure(g, ago, agoFont) + 6;
        var agoCol = noCost && !done ? Ink(dark, a) : done ? Sec(dark, a) : AccText(dark, a);
        T(g, ago, agoFont, agoCol, wd - 13 - agoW, 0, agoW + 4, hd, StringAlignment.Far);
        double left = 37;
        T(g, name, f, Ink(dark, a), left, 0, Math.Max(0, wd - left - 13 - agoW - 8), hd, StringAlignment.Near);
    }

    private void DrawAiGlance(Graphics g, double wd, double hd, double a, bool dark)
    {
        // Only quotas with Ok are shown, at most three.
        var list = Ai.Where(q => q.Ok).Take(3).ToList();
        if (list.Count == 0) return;
        float sz = 21, sw = 2; double inner = 5;
        var f = IFont(12, FontStyle.Bold, true);
        var items = list.Select(q => new
        {
            q,
            pct = q.Balance != null ? q.Balance.Replace(".00", "")
                : q.Out ? "0" : (q.SessionLeft ?? q.WeekLeft ?? 0).ToString("0"),
        }).ToList();
        double gap = 13;
        // Each item takes the ring, a 5-unit gap and its text, plus 13 between items; the row is
        // centred but never starts before 13, e.g. wd = 200 and totalW = 150 start at 25.
        double totalW = items.Sum(it => 21 + inner + Measure(g, it.pct, f) + 2) + gap * (items.Count - 1);
        double pos = Math.Max(13, (wd - totalW) / 2);
        foreach (var it in items)
        {
            var q = it.q; string pct = it.pct;
            // A quota with a Balance draws one full outer ring instead of two.
            bool noCost = it.q.Balance != null;
            DrawAiRing(g, pos + sz / 2, hd / 2, sz, 13, sw, q.Color,
                it.q.SessionLeft, noCost ? 100 : it.q.WeekLeft, a, dark,
                dashedInner: q.Out, singleOuter: noCost);
            pos += sz + inner;
            // Low or exhausted quotas use the accent text colour.
            var col = q.Low || q.Out ? AccText(dark, a) : Ink(dark, a);
            double pctW = Measure(g, pct, f) + 2;
            T(g, pct, f, col, pos, 0, pctW + 6, hd, StringAlignment.Near);
            pos += pctW + gap;
        }
    }
}
