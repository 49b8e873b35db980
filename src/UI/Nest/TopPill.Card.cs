/*
 * Lays out and paints the reminder card, and supplies the parsed sub-steps, countdown text, icons
 * and thumbnails it relies on. CardLayout measures the title and picks a detail mode, either a
 * sub-step checklist or a memo summary. It returns the vertical positions that both CardHeight and
 * DrawCard read, so the window size and the painting come from the same numbers. DrawCard paints
 * the ring, the right-aligned countdown, the title, meta line, detail area, buttons and nest bar,
 * and records clickable rectangles into _hits. Sub-steps come from the memo Markdown through a
 * single-entry 3-second cache. Thumbnails are fetched on one background STA thread, which raises
 * ThumbReady as each one finishes.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;
using TSIZE = VelteRix.Prototype.Native.Win32.SIZE;

namespace VelteRix.Prototype.UI.Nest;

internal sealed partial class TopPill : Form {
    /// <summary>
    /// Returns the layout for the current card state. Example with a one-line title: head = max(34,
    /// 22+3+16) = 41 and y0 = 59. With three or more steps, TextY = 71 and TextH = 12 + 3*26 = 90,
    /// plus 18 more when steps overflow. Without that overflow, BtnY = 71 + 90 + 14 = 175 and
    /// Bottom = 235. With no detail, BtnY = 73 and Bottom = 133. With a memo summary, BtnY = 121
    /// and Bottom = 181.
    /// </summary>
    private (int TitleLines, int Mode, double TextY, double TextH, double BtnY, double Bottom,
        List<(string Step, bool Done)> Steps, string Detail) CardLayout() {   // 卡头的 HUD / 待办子步骤 / 内容, 用同一个算法排这一遍
        // 标题按可用宽度 (289 - 右列 122 - 内边距 10) 量一次, 高于 30 就按两行排,
        // 下面的各区随之下移.
        string title = CardIsEvent && Event is { } ev ? ev.Item2 : CardItem?.Title ?? "";
        // The wrap width is 289 minus the right column minus padding, floored at 40 when measured.
        double rw = CardRightW;
        int titleLines = 1;
        try {
            using var bm = new Bitmap(1, 1);      // 测量器
            using var gr = Graphics.FromImage(bm);
            double textW = 289 - rw - 10;
            float h = gr.MeasureString(title, IFont(17f, FontStyle.Bold), (int)Math.Max(40, textW)).Height;
            // Measured on a throwaway 1x1 bitmap. Anything taller than 30 px in 17pt bold is
            // treated as two lines; the title never gets more than two.
            titleLines = h > 30 ? 2 : 1;
        } catch { }
        // The head is at least 34 px, so a one-line title (41) or a two-line title (63) always
        // sets it.
        double head = Math.Max(34, titleLines * 22 + 3 + 16);
        double y0 = 18 + head;
        var steps = !CardIsEvent && CardItem is { } item ? StepsOf(item.Id)
            : new List<(string Step, bool Done)>();
        string detail = "";
        int mode = 0;                      // 0=无详情, 1=子步骤, 2=详情摘要
        double ty = y0, th = 0;
        // StepsOf returns an empty list when it finds fewer than two steps, so this branch means a
        // real checklist exists. Events never have steps.
        if (steps.Count >= 2) {
            mode = 1;
            // At most ChildRows rows are shown; the extra 18 px leaves room for the "more steps"
            // hint line.
            int n = Math.Min(ChildRows, steps.Count);
            ty = y0 + 12;
            th = 12 + n * ChildRow + (steps.Count > ChildRows ? 18 : 0);
        } else if (!CardIsEvent) {             // 无子步骤, 有备忘时用第一段摘要
            var detailItem = CardItem;
            if (detailItem is not null) {
                // Only the second element of DetailOf is used as the summary text; an empty string
                // keeps mode 0.
                detail = DetailOf(detailItem.Id).Item2;
                if (detail.Length > 0) {
                    mode = 2;
                    ty = y0 + 10; th = 38;
                }
            }
        }
        double bly = (mode == 0 ? y0 : ty + th) + 14;
        // The 60 px after BtnY is the 36 px button, the 10 px gap, the 5 px nest bar and 9 px of
        // margin; DrawCard places the bar at BtnY + 46 to match.
        return (titleLines, mode, ty, th, bly, bly + 36 + 10 + 5 + 9, steps, detail);
    }

    /// <summary>
    /// The layout is rebuilt on every call. If anything inside throws, the stored CardH is returned
    /// unchanged.
    /// </summary>
    private double CardHeight() {          // 由 CardLayout 决定, 夹在 120..253 之间
        try { return Math.Clamp(CardLayout().Bottom, 120, 253); }
        catch { return CardH; }
    }

    private void DrawCard(Graphics g, double a, bool dark,
        float ox, float oy, float s) {
        // Computed again here rather than passed in, so the drawing matches CardHeight only while
        // the item, steps and title stay the same between the two calls.
        var L = CardLayout();
        var f = IFont(11f);
        var fl = IFont(12f);
        var fr = IFont(13f);
        var f14 = IFont(14f);
        var f14k = IFont(14f, FontStyle.Bold);
        var fj = IFont(17f, FontStyle.Bold);  // 标题
        var red = dark ? Color.FromArgb(C(a), 255, 107, 94)
                       : Color.FromArgb(C(a), 224, 54, 44);
        string title, cat;
        Color dot;
        double p = -1;       // 圆环进度弧, <0 为不画弧
        bool done = false, overdue = false, tight = false;
        List<(string Val, string Unit)> segs;
        string suf;
        // Event tuple: the title comes from Item2, and the third value is a year count. A positive
        // count shows "N 年" with a suffix; zero or less shows just "今天" with no suffix.
        if (CardIsEvent && Event is { } ev) {
            var (_, etitle, yn) = ev;
            title = etitle; dot = Color.FromArgb(255, 159, 10);
            cat = "纪念日 · 今天";
            segs = yn > 0
                ? new() { (yn.ToString(), "年") }
                : new() { ("今天", "") };
            suf = yn > 0 ? "就是今天" : "";
        } else if (CardItem is { } it) {
            title = it.Title; dot = it.Dot;
            cat = (string.IsNullOrWhiteSpace(it.Category) ? "待办" : it.Category) + " · "
                + it.When.ToString("HH:mm");
            // 带子步骤时告诉用户现在完成了几步, 底部「完成」只会结束剩余部分
            if (L.Mode == 1) {
                cat += " · "
                    + L.Steps.Count(x => x.Done) + "/" + L.Steps.Count + " 步";
            }
            // Extra is the number of other pending items, added to the meta line only when
            // positive.
            if (Extra > 0) cat += " · 另有 " + Extra + " 件";
            var rem = it.When - DateTime.Now;
            // A due time in the past marks the card done. The first 60 s show "到点"; after that it
            // counts upward. For example, 1h05m over gives ("1","时"),("05","分"), and 90 s over
            // gives ("1","分"),("30","秒").
            if (rem <= TimeSpan.Zero) {
                done = true;
                var over = -rem;
                if (over.TotalSeconds < 60) {   // 刚到点的一分钟内显示「到点」
                    segs = new() { ("到点", "") }; suf = "就是现在";
                } else {                         // 其后再跳到「已过…」, 但圆环仍填满
                    overdue = true;
                    segs = over.TotalHours >= 1
                        ? new() { (((int)over.TotalHours).ToString(), "时"), (over.Minutes.ToString("00"), "分") }
                        : new() { (((int)over.TotalMinutes).ToString(), "分"), (over.Seconds.ToString("00"), "秒") };
                    suf = "已过";
                }
            } else {
                // Still pending: the countdown rounds up, the last minute turns on the accent
                // colour through tight, and p feeds the progress arc.
                segs = CountdownSegs(rem);
                tight = rem.TotalSeconds <= 60;
                suf = "后到点";
                p = Progress(it);
            }
        } else { return; }
        float cx = 38, cy = 35f;  // 圆环, 在标题左侧

        // Three segments only happen for hour/minute/second countdowns; they use smaller fonts and
        // a shorter row to fit.
        bool longNum = segs.Count >= 3;
        var numF = IFont(longNum ? 21 : 28, FontStyle.Bold, true);
        var unitF = IFont(longNum ? 11 : 13, FontStyle.Bold);
        // Colour priority is overdue red first, then the accent for done or the final minute, then
        // normal ink.
        Color seg = overdue ? red
            : tight || done ? AccText(dark, a)
            : Ink(dark, a);
        // 环: 已完成 / 已到点 / 纪念日画实心圆, 否则画进度环
        if (_card == CardState.Done || done || CardIsEvent) {
            using var disc = new SolidBrush(overdue ? red : Acc(a));
            g.FillEllipse(disc, cx - 15, cy - 15, 30, 30);
            if (_card == CardState.Done) {
                using var ck = new Pen(Color.FromArgb(C(a), 29, 29, 31), 2.4f) {
                    StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round
                };
                g.DrawLines(ck, new[] {
                    new PointF(cx - 6, cy), new PointF(cx - 1.5f, cy + 4.5f),
                    new PointF(cx + 6.5f, cy - 4.5f) });
            } else {   // 还没点完成: 不画打钩, 中心画一个小白点
                using var bd = new SolidBrush(Color.FromArgb(C(a * .9), 255, 255, 255));
                g.FillEllipse(bd, cx - 4, cy - 4, 8, 8);
            }
        } else {
            using var trk = new Pen(dark
                ? Color.FromArgb(C(a * .14), 255, 255, 255)
                : Color.FromArgb(C(a * .08), 0, 0, 0), 3.2f);
            g.DrawEllipse(trk, cx - 14, cy - 14, 28, 28);
            // Arcs below 0.3% are skipped, and p is capped at one full turn. The arc starts at 12
            // o'clock (-90°) and sweeps clockwise.
            if (p > .003) {
                using var pen = new Pen(Acc(a), 3.2f) {
                    StartCap = LineCap.Round, EndCap = LineCap.Round
                };
                g.DrawArc(pen, cx - 14, cy - 14, 28, 28, -90,
                          (float)(360 * Math.Min(1, p)));   // 进度封顶为一整圈
            }
        }

        // —— 倒计时数字: 先量出总宽, 再右对齐到 356
        double need = 0;
        // This is a two-pass layout. The first pass sums the advances (text width +1 for numbers,
        // +4 for units); vx then starts at 356 minus that total, so the last glyph ends at x =
        // 356.
        var items = new List<(string Txt, Font Fn, double Adv)>();
        foreach (var (v, u) in segs) {
            var adv = Measure(g, v, numF) + 1;
            items.Add((v, numF, adv));
            need += adv;
            if (u.Length > 0) {
                var adu = Measure(g, u, unitF) + 4;
                items.Add((u, unitF, adu)); need += adu;
            }
        }
        double vx = 356 - need;
        double rowH = longNum ? 26 : 32;
        double sl = 15;
        foreach (var (txt, fn, adv) in items) {
            bool unit = fn == unitF;
            double w = g.MeasureString(txt, fn).Width + 4f;
            // Each draw box is wider than its advance, so it is shifted left by half the
            // difference to keep the text centred on its slot.
            var ix = vx - (w - adv) / 2;
            // Units sit in an 18 px box near the bottom of the number row so they line up under
            // the large digits.
            if (unit) T(g, txt, fn, Sec(dark, a), ix, sl + rowH - (longNum ? 17 : 21), w, 18, StringAlignment.Center);
            else T(g, txt, fn, seg, ix, sl, w, rowH, StringAlignment.Center);
            vx += adv;
        }
        // The suffix is right-aligned in the 21..356 band directly under the countdown row.
        if (suf.Length > 0)
            T(g, suf, f, overdue ? red : Sec(dark, a), 21, sl + rowH + 1, 335, 15,
              StringAlignment.Far);

        // —— 标题: 只占左侧文字带, 超长以省略号收尾
        const double titleW = 157;
        // LineLimit drops any partially visible line, so a title longer than TitleLines lines ends
        // with an ellipsis instead of being clipped mid-glyph.
        using (var b = new SolidBrush(Ink(dark, a)))
        using (var fmt = new StringFormat { Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.LineLimit })
            g.DrawString(title, fj, b,
                new RectangleF(67, 16, (float)titleW, L.TitleLines * 23 + 2), fmt);

        // meta 排在标题下方
        double ft = 16 + L.TitleLines * 22 + 3;
        // The category dot is redrawn with the card alpha, keeping the item colour's RGB.
        using (var db = new SolidBrush(Color.FromArgb(C(a), (int)dot.R, (int)dot.G, (int)dot.B)))
            g.FillEllipse(db, 67, (float)(ft + 4.5), 7, 7);
        T(g, cat, fl, Sec(dark, a), 79, ft, Math.Max(60, titleW - 12), 16, StringAlignment.Near);

        // —— 详情区: 有子步骤时展开清单, 否则显示备忘摘要
        if (L.Mode == 1) {   // 把备忘里的子步骤展开成轻量清单
            var steps = L.Steps;
            // cur is -1 when every step is done.
            int cur = steps.FindIndex(x => !x.Done);      // 正在做的是第一条没做完的
            int n = Math.Min(ChildRows, steps.Count);
            // The visible window starts one row before the current step so the last finished step
            // stays visible, clamped to the list bounds. With 6 steps: cur = 4 gives rows 3..5,
            // cur = 0 gives rows 0..2, and all done gives rows 3..5.
            int first = Math.Clamp((cur < 0 ? steps.Count - n : cur - 1), 0, steps.Count - n);
            using (var pr = RR(21, (float)L.TextY, 335, (float)L.TextH, 13))
            using (var pb = new SolidBrush(dark
                ? Color.FromArgb(C(a * .06), 255, 255, 255)
                : Color.FromArgb(C(a * .035), 0, 0, 0)))
                g.FillPath(pb, pr);                        // 清单底板
            for (int ie = 0; ie < n; ie++) {
                var (step, stepDone) = steps[first + ie];
                // Only the first unfinished step gets an accent ring and bold text; later
                // unfinished steps get a grey ring.
                bool isTask = first + ie == cur;
                var fy = L.TextY + 6 + ie * ChildRow;
                var rx = 40.5f; var my = (float)(fy + 13);
                if (stepDone) {
                    using var bd = new SolidBrush(Acc(a));
                    g.FillEllipse(bd, rx - 7.5f, my - 7.5f, 15, 15);
                    using var ck = new Pen(Color.FromArgb(C(a), 29, 29, 31), 1.6f) {
                        StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                    g.DrawLines(ck, new[] {   // 圆点上画勾
                        new PointF(rx - 3.5f, my), new PointF(rx - 1, my + 2.6f),
                        new PointF(rx + 3.6f, my - 2.6f) });
                } else {
                    using var cir = new Pen(isTask ? Acc(a) : dark
                        ? Color.FromArgb(C(a * .35), 255, 255, 255)
                        : Color.FromArgb(C(a), 199, 199, 204), 1.6f);
                    g.DrawEllipse(cir, rx - 6.7f, my - 6.7f, 13.4f, 13.4f);
                }
                var tf = stepDone ? IFont(13, FontStyle.Strikeout)
                    : isTask ? IFont(13, FontStyle.Bold)  // 正在做的那一条最重要
                    : fr;
                var tIv = stepDone ? Color.FromArgb(C(a), 161, 161, 166) : Ink(dark, a);
                T(g, step, tf, tIv, 58, fy, 286, ChildRow, StringAlignment.Near); // 一条子步骤
            }
            // The hint counts the steps outside the window, steps.Count - n, and is drawn in the
            // 18 px reserved by CardLayout.
            if (steps.Count > ChildRows)   // 放不下的步数提示
                T(g, "还有 " + (steps.Count - n) + " 步 · 点「打开」看全部",
                  IFont(11), Sec(dark, a), 58, L.TextY + 6 + n * ChildRow - 2, 295, 16, StringAlignment.Near);
        } else if (L.Mode == 2) { // 无子步骤, 有备忘: 显示第一段摘要
            using var db = new SolidBrush(Sec(dark, a));
            using var fmt = new StringFormat { Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.LineLimit };
            // The 39 px box holds about two lines of 13pt text; more text ends in an ellipsis.
            g.DrawString(L.Detail, fr, db, new RectangleF(21, (float)L.TextY, 335, 39), fmt);
        }

        // —— 底栏按钮
        double ry = L.BtnY;
        const double bh = 36;
        // Converts card-local coordinates to window space using scale s and offset (ox, oy).
        // Nothing is registered while a <= 0.5, so a fading card cannot be clicked.
        void Hit(double rx, double ry, double lp, double rh, string act) {
            if (a <= .5) return;                 // 半透明以下不再可点
            _hits.Add((new RectangleF(ox + (float)(rx * s), oy + (float)(ry * s),
                (float)(lp * s), (float)(rh * s)), act));
        }
        // _hover holds the action string under the pointer, so hover colouring and hit testing
        // share the act key.
        void Btn(double rx, double lp, string lab, string act, bool primary) {
            bool hit = _hover == act;
            var col = primary
                ? (hit ? Color.FromArgb(C(a), 242, 148, 0) : Acc(a))
                : (dark ? Color.FromArgb(C(a * (hit ? .16 : .09)), 255, 255, 255)
                        : Color.FromArgb(C(a * (hit ? .09 : .055)), 0, 0, 0));
            using (var pth = RR((float)rx, (float)ry, (float)lp, (float)bh, (float)(bh / 2)))
            using (var b = new SolidBrush(col))
                g.FillPath(b, pth);
            var tint = primary ? Color.FromArgb(C(a), 29, 29, 31) : Ink(dark, a);   // 强调色上用深色字
            T(g, lab, primary ? f14k : f14, tint, rx, ry, lp, bh, StringAlignment.Center);
            Hit(rx, ry, lp, bh, act);
        }
        const double GAP = 8;   // 按钮之间的间距
        // The three buttons fill 335 px: sm = (335 - 16) / 3.618 ≈ 88.2 and big ≈ 142.7, so big +
        // 2*sm + 2*GAP = 335.
        double sm = (335 - 2 * GAP) / (1.618 + 2);  // 小按钮
        double big = sm * 1.618;                      // 大按钮 = 小按钮 × 黄金比
        // The snooze row replaces the normal buttons with 5 × 62.2 + 4 × 6 = 335 px. Events never
        // show it.
        if (_card == CardState.Snooze && !CardIsEvent) {
            var tags = new[] { "5 分钟", "10 分钟", "30 分钟", "1 小时", "明天" };
            var acts = new[] { "s5", "s10", "s30", "s60", "s1d" };
            const double gap = 6, w = 62.2;   // 5 个按钮的宽度和间距
            for (int i = 0; i < 5; i++) {
                double xx = 21 + i * (w + gap);
                var hit = _hover == acts[i];
                using (var path = RR((float)xx, (float)ry, (float)w, (float)bh, (float)(bh / 2)))
                using (var b = new SolidBrush(dark
                        ? Color.FromArgb(C(a * (hit ? .16 : .09)), 255, 255, 255)
                        : Color.FromArgb(C(a * (hit ? .09 : .055)), 0, 0, 0)))
                    g.FillPath(b, path);
                T(g, tags[i], fr, Ink(dark, a), xx, ry, w, bh, StringAlignment.Center);
                Hit(xx, ry, w, bh, acts[i]);
            }
        } else if (_card == CardState.Done) {
            // The done state keeps a full-width primary pill whose action is "none".
            Btn(21, 335, "✓  已完成", "none", true);
        } else if (CardIsEvent) {      // 纪念日: 只有一个确认按钮
            Btn(21, 335, "知道了", "ok", true);
        } else {
            Btn(21,            big, "完成", "done", true);
            Btn(21 + big + GAP, sm, "稍后", "later", false);
            Btn(21 + big + GAP + sm + GAP, sm, "打开", "open", false);
        }

        // —— 底部小横条, 点按区域比横条本身大
        bool hn = _hover == "nest";
        // The nest bar is 34×5 centred at x = 188.5. Its hit box (144..233, 20 px tall) shares
        // that centre.
        double nyb = ry + bh + 10;
        using (var pth = RR(171.5f, (float)nyb, 34, 5, 2.5f))
        using (var b = new SolidBrush(dark
                ? Color.FromArgb(C(a * (hn ? .45 : .28)), 255, 255, 255)
                : Color.FromArgb(C(a * (hn ? .32 : .16)), 0, 0, 0)))
            g.FillPath(b, pth);
        Hit(144, nyb - 8, 89, 20, "nest");
    }

    // —— 备忘子步骤: 从备忘 Markdown 里取标题 / 复选框 / 列表项,
    //    同一条在 3 秒内直接用缓存
    private const int ChildRows = 3;          // 卡片里最多显示几条子步骤
    private const double ChildRow = 26;       // 每条子步骤的行高
    /// <summary>
    /// Parses the memo Markdown into (text, done) pairs. Headings become steps. Checkbox and bullet
    /// or numbered items form a fallback list. At least two headings win; otherwise at least two
    /// list items; otherwise the result is empty. A single static cache entry keyed by id is reused
    /// for 3000 ms of TickCount64 time, and empty results are cached too.
    /// </summary>
    private static List<(string Step, bool Done)> StepsOf(string id) {
        // Clean keeps group 1 of each link match, removes bold and code markers, and passes the
        // result through the GDI string sanitiser.
        static string Clean(string s) => ZenithGlassRenderer.SanitizeGdiString(
            MdLink.Replace(s, "$1").Replace("**", "").Replace("__", "").Replace("`", "")).Trim();
        long now = Environment.TickCount64;
        if (_stepsCache.Id == id && now - _stepsCache.At < 3000) return _stepsCache.Steps;
        // 标题够两条就用标题, 否则用列表项
        var tasks = new List<(string Step, bool Done)>();
        var all = new List<(string Step, bool Done)>();
        try {
            var it = NoteStore.FindItem(id);
            if (it is not null && NoteStore.HasDetail(it)) {
                var md = NoteStore.ReadMarkdown(it) ?? "";
                bool inFence = false;
                int lastStep = -1;               // 等待补全内容的「步骤」标题
                foreach (var raw in md.Split('\n')) {
                    var line = raw.Trim();
                    // Fence lines toggle skipping, so Markdown inside code blocks is never read as
                    // steps.
                    if (line.StartsWith("```")) { inFence = !inFence; continue; }
                    if (inFence || line.Length == 0 || line.StartsWith("<")
                        || line.StartsWith("![") || line == "---") continue;
                    var hm = MdHead.Match(line);              // 标题 = 一个子步骤
                    if (hm.Success) {
                        var step = Clean(hm.Groups[1].Value);
                        if (step.Length > 0) {
                            tasks.Add((step, false));
                            // A heading matching GenericStep stays open so that the next content
                            // line is joined to it with " · ". Any other heading closes it.
                            lastStep = GenericStep.IsMatch(step) ? tasks.Count - 1 : -1;
                        }
                        continue;
                    }
                    var cm = MdCheck.Match(line);             // 复选框
                    bool chk = false, list = false;
                    string txt;
                    if (cm.Success) { txt = Clean(cm.Groups[2].Value);
                        // Any checkbox mark other than a space counts as done.
                        chk = cm.Groups[1].Value != " "; list = true; }
                    else { var lm = MdList.Match(line);       // -/*/1.
                        if (lm.Success) { txt = Clean(lm.Groups[1].Value); list = true; }
                        else txt = Clean(line.TrimStart('>', ' ')); } // 引用
                    if (txt.Length == 0) continue;
                    if (list) all.Add((txt, chk));
                    // 泛称「步骤」标题后的第一行内容拼进该标题
                    if (lastStep >= 0) {
                        tasks[lastStep] = (tasks[lastStep].Step + " · " + txt,
                                           tasks[lastStep].Done);
                        lastStep = -1;
                    }
                }
            }
        } catch { }
        var steps = tasks.Count >= 2 ? tasks : all.Count >= 2 ? all
            : new List<(string, bool)>();
        _stepsCache = (id, now, steps);
        return steps;
    }

    // —— 倒计时分段: 时 / 分 / 秒, 秒数向上取整,
    //    到点前最后一秒仍显示 1 秒而不是 0
    internal static List<(string Val, string Unit)> CountdownSegs(TimeSpan span) {
        // Seconds are rounded up and negatives clamp to zero. For example, 59.2 s becomes 60 s,
        // giving ("1","分"),("00","秒"). 3725.4 s becomes 1h02m06s, giving three segments. 0.3 s
        // gives ("1","秒").
        var a = TimeSpan.FromSeconds(Math.Max(0, Math.Ceiling(span.TotalSeconds)));
        var o = new List<(string, string)>();
        if (a.TotalHours >= 1) {
            o.Add((((int)a.TotalHours).ToString(), "时"));   // 整数小时
            o.Add((a.Minutes.ToString("00"), "分"));
            o.Add((a.Seconds.ToString("00"), "秒"));
        } else if (a.TotalMinutes >= 1) {
            o.Add((((int)a.TotalMinutes).ToString(), "分"));
            o.Add((a.Seconds.ToString("00"), "秒"));
        } else o.Add((a.Seconds.ToString(), "秒"));
        return o;
    }

    /// <summary>
    /// Trailing slashes are trimmed first so a folder path yields its own name. When nothing
    /// follows the last separator, the trimmed path itself is returned.
    /// </summary>
    private static string NameOf(string path) {  // 取路径末段作名称, 取不到时用原路径
        var t = path.TrimEnd('\\', '/');
        var n = Path.GetFileName(t);
        return string.IsNullOrEmpty(n) ? t : n;
    }

    /// <summary>
    /// Failed lookups are cached as null, so they are not retried for that size and path. Folders
    /// use the shared folder icon, paths flagged by RequiresExactPathIcon use their own icon, and
    /// all others are looked up by file name only.
    /// </summary>
    private static Bitmap? IconFor(string path, int px) {    // 系统图标, 按尺寸和路径缓存
        var key = px + "|" + path;
        if (_iconCache.TryGetValue(key, out var hit)) return hit;
        Bitmap? bmp = null;
        try {
            int idx;
            if (Directory.Exists(path)) idx = ShellIcons.GetFolderIconAndType().Item1;
            else if (ShellIcons.RequiresExactPathIcon(path)) idx = ShellIcons.GetExactIconIndex(path);
            else idx = ShellIcons.GetFileIconAndType(Path.GetFileName(path)).Item1;
            bmp = ShellIcons.GetIconBitmap(idx, px);
        } catch { }
        // When the cache holds more than 200 entries, every cached bitmap is disposed and the
        // cache is emptied before the new entry is stored.
        if (_iconCache.Count > 200) {    // 超过 200 个就整体清空
            foreach (var v in _iconCache.Values) v?.Dispose();
            _iconCache.Clear();
        }
        _iconCache[key] = bmp;
        return bmp;
    }

    private static void DrawImageA(Graphics g, Image img, RectangleF r, double a) { // 按透明度画图: 用 ImageAttributes 的颜色矩阵设 alpha
        if (a >= .995) { g.DrawImage(img, r); return; }
        using var ia = new System.Drawing.Imaging.ImageAttributes();
        // The matrix starts as identity, so setting Matrix33 only scales the alpha channel by a.
        ia.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix { Matrix33 = (float)a });
        // DrawImage takes three points here: upper-left, upper-right and lower-left of the target.
        var dst = new[] { new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
            new PointF(r.Left, r.Bottom) };
        g.DrawImage(img, dst, new RectangleF(0, 0, img.Width, img.Height),
            GraphicsUnit.Pixel, ia);
    }

    // —— 缩图: 取 shell 缩略图, 在后台 STA 线程里排队取, 不卡 UI
    private static event Action? ThumbReady;
    internal static bool IsMedia(string p) => MediaExt.Contains(Path.GetExtension(p));
    internal static bool IsVideo(string p) => VideoExt.Contains(Path.GetExtension(p));
    /// <summary>
    /// Returns a thumbnail only once it is ready. The first request stores a null placeholder and
    /// enqueues the path; later calls return that null until the worker replaces it.
    /// </summary>
    private static Bitmap? ThumbOf(string path) {
        if (!IsMedia(path)) return null;
        if (_thumbs.TryGetValue(path, out var hit)) return hit;
        if (_thumbs.TryAdd(path, null)) {       // 只入队一次
            if (_thumbThread is null) {
                // The worker thread is created lazily and runs for the life of the process over
                // the blocking queue. Each result, including null for a missing file or a failure,
                // is stored and ThumbReady is raised so listeners can repaint.
                _thumbThread = new Thread(() => {
                    foreach (var p in _thumbQ.GetConsumingEnumerable()) {
                        Bitmap? b = null;
                        try { if (File.Exists(p)) b = ShellThumb(p, 160); } catch { }
                        _thumbs[p] = b;
                        try { ThumbReady?.Invoke(); } catch { }
                    }
                }) { IsBackground = true, Name = "IslandThumbs" };
                // The shell image calls run in COM, so the worker uses a single-threaded
                // apartment.
                _thumbThread.SetApartmentState(ApartmentState.STA);
                _thumbThread.Start();
            }
            _thumbQ.Add(path);
        }
        return null;
    }

    private static Bitmap? ShellThumb(string path, int px) {
        Guid iid = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");
        // Creates a shell item for the path with the interface given by iid; a non-zero result or
        // a null object means no thumbnail.
        if (SHCreateItemFromParsingName(path, 0, ref iid, out var face) != 0 || face is null) return null;
        try {
            if (face.GetImage(new TSIZE { cx = px, cy = px }, 0x1 | 0x8 /*BIGGERSIZEOK|THUMBNAILONLY*/,
                              out var hbm) != 0 || hbm == 0) return null;
            try {
                // Copied into a new 32bpp premultiplied bitmap so the HBITMAP can be deleted in
                // the finally block while the copy stays valid. The COM object is released in the
                // outer finally.
                using var tmp = Image.FromHbitmap(hbm);
                var bmp = new Bitmap(tmp.Width, tmp.Height,
                                     System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var gg = Graphics.FromImage(bmp))
                    gg.DrawImage(tmp, 0, 0, tmp.Width, tmp.Height);  // 拷一份, 与 HBITMAP 脱钩
                return bmp;
            }
            finally { Win32.DeleteObject(hbm); }
        }
        finally { Marshal.ReleaseComObject(face); }
    }
}
