using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

internal sealed partial class GeniusDesktopWidget : Form
{
    /// <summary>标题 — 圆底白色光芒徽标 / "今日" / 右侧「⋯」常驻，悬停时出「＋」，否则显示剩余项数。</summary>
    private void DrawTodoTitle(Graphics g, TodoInk ink, TodoPlan p)
    {
        // The badge centre is (33, 35), so the 24px circle spans x 21..45, flush with the 21px
        // left margin used by every section.
        double cx = 21; float tcx = (float)cx + 12, tcy = 35;
        using (var badge = new SolidBrush(TodoTint))
            g.FillEllipse(badge, tcx - 12, tcy - 12, 24, 24);
        using (var core = new SolidBrush(Color.White))
            g.FillEllipse(core, tcx - 3.4f, tcy - 3.4f, 6.8f, 6.8f);
        using var rays = new Pen(Color.White, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Eight rays at 45° steps, each running from radius 5.6 to 7.8, so they start just outside
        // the 6.8px white core (radius 3.4).
        for (int i = 0; i < 8; i++)
        {
            double a = i * Math.PI / 4;
            g.DrawLine(rays, tcx + (float)(Math.Cos(a) * 5.6), tcy + (float)(Math.Sin(a) * 5.6),
                tcx + (float)(Math.Cos(a) * 7.8), tcy + (float)(Math.Sin(a) * 7.8));
        }
        // cx becomes 53, which leaves an 8px gap between the badge's right edge at 45 and the "今日"
        // text.
        cx += 32;
        TodoText(g, "今日", TodoFont(15f, FontStyle.Bold, false), ink.Text, cx, 21, 80, 28);

        // True whenever both hover coordinates are non-negative; no header bounds are tested here.
        bool headHover = _hover.X >= 0 && _hover.Y >= 0;       // 头部悬停（整区）
        // 头部尾：⋯ 圆按钮常驻；悬停时左移 8 出 ＋，否则显示剩余项数
        double rx = 291;
        // The ⋯ button spans x 291..319, so its right edge meets the 319 right edge (21 + 298)
        // shared by the cards and rows.
        DrawRoundButton(g, ink, rx, 21, "dots-h", HoverDip(rx, 21, 28, 28));
        Hit(rx, 21, 28, 28, "todo_more");
        // On hover the ＋ sits at 291 - 8 - 28 = 255, an 8px gap left of ⋯. Otherwise the remaining
        // count Total - DoneCount, clamped at 0, is right-aligned in a 64px box at x 217..281, in
        // tertiary ink when it is zero.
        if (headHover) { double plus = rx - 8 - 28; DrawRoundButton(g, ink, plus, 21, "plus", HoverDip(plus, 21, 28, 28)); Hit(plus, 21, 28, 28, "todo_add"); }
        else { int left = Math.Max(0, p.Total - p.DoneCount); TodoText(g, left.ToString(), TodoFont(22f, FontStyle.Bold, true), left == 0 ? ink.Ter : TodoTint, rx - 10 - 64, 19, 64, 32, StringAlignment.Far); }
    }

    /// <summary>头部 28 圆按钮（dots-h / plus）。</summary>
    private void DrawRoundButton(Graphics g, TodoInk ink, double x, double y, string icon, bool hover)
    {
        // The hover flag only switches the fill between FillHov and Fill; the icon is drawn the
        // same either way.
        using (var b = new SolidBrush(hover ? ink.FillHov : ink.Fill)) g.FillEllipse(b, (float)x, (float)y, 28, 28);
        // The 12px icon is inset 8px, which centres it in the 28px circle.
        GeniusIcons.Draw(g, icon, new RectangleF((float)x + 8, (float)y + 8, 12, 12), ink.Text, 1.5f);
    }

    /// <summary>「下一件」卡 — 圆角 13、相对+绝对时间、周期/清单摘要、到点进度条。</summary>
    private void DrawTodoNext(Graphics g, TodoInk ink, TodoPlan p, double y)
    {
        var it = p.Next;
        // An item with no time falls back to p.Now, so mins is 0: the label reads "现在" and the
        // progress bar is drawn full.
        var due = TodoWhen(it) ?? p.Now;
        double mins = (due - p.Now).TotalMinutes;
        bool overdue = mins < 0;
        const double x = 21, w = 298, h = 100;                  // 卡片尺寸：298×100
        const double padX = 13;                                   // 卡内左右边距
        using (var path = RoundRect(x, y, w, h, 13))
        using (var b = new SolidBrush(ink.Card)) g.FillPath(b, path);
        // The whole 298×100 card is one hit area that opens this item for editing.
        Hit(x, y, w, h, "todo_edit:" + it.Id);

        _todoRowRects[it.Id] = TodoPxRect(x, y, w, h);      // 下一件也注册拖拽矩形

        Color acc = overdue ? ink.Overdue : ink.Accent;
        // Overdue minutes are rounded up, so 0.2 minutes late reads "已过 1 分钟". Under a minute
        // reads "现在", and under an hour is also rounded up (12.3 gives 13). Longer spans truncate:
        // 135.7 minutes gives "还有 2 小时 15 分钟".
        string rel = overdue ? $"已过 {(int)Math.Ceiling(-mins)} 分钟"
                   : mins < 1 ? "现在"
                   : mins < 60 ? $"还有 {(int)Math.Ceiling(mins)} 分钟"
                   : $"还有 {(int)(mins / 60)} 小时 {(int)(mins % 60)} 分钟";
        double halfB = 3.5;                                        // 小圆点半径
        // cy = y + 20 is the dot's vertical centre.
        double cy = y + padX + 7;                                  // 小圆点与首行文字同轴
        // dotX = x + 16.5, so the 7px dot spans x + 13..x + 20, matching the 13px inner padding.
        double dotX = x + padX + halfB;
        using (var dot = new SolidBrush(acc)) g.FillEllipse(dot, (float)(dotX - halfB), (float)(cy - halfB), 7, 7);
        double textX = x + 28;                                     // 首行文字起点
        TodoText(g, "下一件 · " + rel, TodoFont(11f, FontStyle.Regular, false), overdue ? ink.Overdue : ink.Sec, textX, y + 11, 256, 14);
        // The title is passed through SanitizeGdiString before drawing, and its width is 298 - 2 ×
        // 13 = 272.
        TodoText(g, ZenithGlassRenderer.SanitizeGdiString(it.Title), TodoFont(19f, FontStyle.Bold, false), ink.Text, x + padX, y + 31, w - padX * 2, 24);

        // 第二行：始终是绝对 HH:mm（· ↻ 周期 · 清单摘要）
        GeniusIcons.Draw(g, "clock", new RectangleF((float)x + 13, (float)y + 59, 11, 11), ink.Sec, 1.4f);
        // HH:mm is always shown; the repeat label is appended only when RepeatRule is non-empty.
        string sum = due.ToString("HH:mm") + (string.IsNullOrEmpty(it.RepeatRule) ? "" : " · ↻" + TodoRepeat.Label(it.RepeatRule));
        var (_, cl) = TodoDetail(it); if (cl.Length > 0) sum += "  ·  " + cl;
        TodoText(g, sum, TodoFont(12f, FontStyle.Regular, false), ink.Sec, x + 30, y + 57, w - 43, 16);

        // 锚点进度条（到点前 2 小时起算 / 到点或逾期 = 1.0）
        var winStart = due.AddHours(-2);
        // The bar fills over the two hours before due. For example, due 15:00 and now 14:30 gives
        // 30 / 120 = 0.25. Math.Max(1, …) keeps the divisor positive, and any due at or before now
        // gives 1.
        double frac = due <= p.Now ? 1 : Math.Clamp((p.Now - winStart).TotalMinutes / Math.Max(1, (due - winStart).TotalMinutes), 0, 1);
        // 272 = 298 - 2 × 13, so the bar lines up with the text padding on both sides.
        const double barL = 13, barW = 272;                       // 进度条与卡内边距对齐
        // The track is drawn first and the accent fill of width 272 × frac over it, both 3px tall
        // at y + 80.
        using (var track = new SolidBrush(ink.Line)) g.FillRectangle(track, (float)x + (float)barL, (float)y + 80, (float)barW, 3);
        using (var fill = new SolidBrush(acc)) g.FillRectangle(fill, (float)x + (float)barL, (float)y + 80, (float)(barW * frac), 3);
    }

    /// <summary>行级绘制回调 — 悬停、命中、淡入进度、详情、行矩形与完成动画，注入 TodoRowPainter。</summary>
    private TodoRowHost RowHost => _rowHost ??= new TodoRowHost
    {
        Hover = (x, y, w, h) => HoverDip(x, y, w, h),
        Hit = (x, y, w, h, action) => Hit(x, y, w, h, action),
        HoverAlpha = id => TodoHoverAlpha(id),
        Detail = it => TodoDetail(it),
        RowRect = (id, x, y, w, h) => _todoRowRects[id] = TodoPxRect(x, y, w, h),
        DoneAnim = id => TodoDoneAnim(id),
    };

    /// <summary>行级绘制入口 — 委托 TodoRowPainter，行高 44。</summary>
    private void DrawTodoRow(Graphics g, TodoInk ink, TodoPlan p,
                             VelteRix.Prototype.Storage.TileCustomItem it, double y, bool held)
        => TodoRowPainter.DrawRow(g, ink, RowHost, p.Now, it, 21, y, 298,
                                  44);

    /// <summary>26 圆底图标按钮（无悬停态）。</summary>
    internal static void DrawRoundButton2(Graphics g, TodoInk ink, double x, double y, string icon)
    {
        // Same layout as DrawRoundButton but 26px; the 12px icon is inset 7px, which centres it.
        using (var b = new SolidBrush(ink.Fill)) g.FillEllipse(b, (float)x, (float)y, 26, 26);
        GeniusIcons.Draw(g, icon, new RectangleF((float)x + 7, (float)y + 7, 12, 12), ink.Text, 1.5f);
    }

    /// <summary>常驻区 — 展开：1px 分割线 + pin 标头 + 胶囊行；收起：单个计数胶囊。</summary>
    private void DrawTodoPinned(Graphics g, TodoInk ink, TodoPlan p, double y)
    {
        // Collapsed state: only a count capsule is drawn and the method returns early, so no
        // pinned item rectangles are registered.
        if (!p.PinnedOpen)
        {
            // A corner radius of 15 on a 30px height makes both ends fully round.
            const double cw = 70, ch = 30; const int cr = 15;     // 收起：左对齐计数胶囊 70×30
            double cx = 21, cy = y + 8;
            using (var path = RoundRect(cx, cy, cw, ch, cr)) using (var b = new SolidBrush(ink.Fill)) g.FillPath(b, path);
            GeniusIcons.Draw(g, "pin", new RectangleF((float)cx + 13, (float)cy + 9, 12, 12), ink.Accent, 1.5f);
            // The count starts 32px in, after the pin icon, in a 30px-wide box (70 - 40).
            TodoText(g, $"{p.Pinned.Count}", TodoFont(12.5f, FontStyle.Regular, false), ink.Sec, cx + 32, cy, cw - 40, ch);
            Hit(cx, cy, cw, ch, "todo_pinned_open");
            return;
        }
        // Expanded state starts with a 1px divider at y + 8 spanning the full 298px width.
        using (var line = new SolidBrush(ink.Line)) g.FillRectangle(line, 21, (float)y + 8, 298, 1);
        GeniusIcons.Draw(g, "pin", new RectangleF(21, (float)y + 17, 11, 11), ink.Ter, 1.4f);
        TodoText(g, "常驻", TodoFont(11f, FontStyle.Regular, false), ink.Sec, 37, y + 15, 100, 16);
        double py = y + TodoPinCollapsedH + 1;
        for (int i = 0; i < p.PinLines.Count; i++, py += TodoPinCollapsedH)
            foreach (var cap in p.PinLines[i])
            {
                // cap.X is an offset from the 21px left margin, so the layout in PinLines is
                // relative.
                double cx = 21 + cap.X;
                var badge = cap.Item == null ? (Color?)null : TodoRowPainter.ColorOfKey(cap.Item.ItemColor);
                bool ch2 = HoverDip(cx, py, cap.W, 30);
                // Fill alpha: coloured items use their colour at 36, or 56 on hover; uncoloured
                // items use the accent at 31, or 56 on hover; the overflow capsule uses plain
                // Fill.
                Color fill = cap.Item == null ? ink.Fill
                           : badge is { } bc ? Color.FromArgb(ch2 ? 56 : 36, bc) : Color.FromArgb(ch2 ? 56 : 31, ink.Accent);
                using (var path = RoundRect(cx, py, cap.W, 30, 15)) using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                // Coloured items get a 6px dot, uncoloured items a pin icon, and the overflow
                // capsule gets neither.
                if (badge is { } c2) using (var d = new SolidBrush(c2)) g.FillEllipse(d, (float)cx + 11, (float)py + 12, 6, 6);
                else if (cap.Item != null) GeniusIcons.Draw(g, "pin", new RectangleF((float)cx + 10, (float)py + 9, 12, 12), ink.Accent, 1.4f);
                // Item text is left-aligned after a 24px indicator area. The overflow text is
                // centred with a 14px inset on each side (width W - 28).
                TodoText(g, cap.Text, TodoFont(12.5f, FontStyle.Regular, false), ink.Text, cx + (cap.Item != null ? 24 : 14), py, cap.W - (cap.Item != null ? 34 : 28), 30,
                         cap.Item != null ? StringAlignment.Near : StringAlignment.Center);
                if (cap.Item != null) { Hit(cx, py, cap.W, 30, "todo_edit:" + cap.Item.Id); _todoRowRects[cap.Item.Id] = TodoPxRect(cx, py, cap.W, 30); }  // 胶囊可点击，30 高
                else Hit(cx, py, cap.W, 30, "todo_pinned_more");
            }
    }

    /// <summary>已完成列表 — 实心勾选圆 + 删除线标题，行高 24。</summary>
    private void DrawTodoDone(Graphics g, TodoInk ink, TodoPlan p, double y)
    {
        // Only the first DoneShown entries of p.Done are drawn, each 24px tall.
        for (int i = 0; i < p.DoneShown; i++)
        {
            var it = p.Done[i]; double ry = y + i * 24;
            // The circle spans x 27..41 with centre (34, ry + 12); the 8×6 check at x 30..38, ry +
            // 9..15 is centred on it.
            var r = new RectangleF(27, (float)ry + 5, 14, 14);                                            // 完成圆 14
            using (var b = new SolidBrush(ink.Accent)) g.FillEllipse(b, r);
            GeniusIcons.Draw(g, "check", new RectangleF(30, (float)ry + 9, 8, 6), ink.OnAccent, 1.6f);
            TodoText(g, ZenithGlassRenderer.SanitizeGdiString(it.Title), TodoFont(12f, FontStyle.Strikeout, false), ink.Ter, 49, ry, 264, 24);
            // The hit area and drag rectangle use the full 298px width even though the text starts
            // at x 49.
            Hit(21, ry, 298, 24, "todo_edit:" + it.Id);
            _todoRowRects[it.Id] = TodoPxRect(21, ry, 298, 24);
        }
    }
    /// <summary>底部 — 有可撤销项出 Toast 行，否则「已完成 N 项」/「收起」+「全部」。</summary>
    private void DrawTodoFooter(Graphics g, TodoInk ink, TodoPlan p, double y)
    {
        if (p.Toast && TodoToast is { } toast)
        {
            using (var path = RoundRect(21, y, 298, 36, 18)) using (var b = new SolidBrush(ink.Toast)) g.FillPath(b, path);
            TodoText(g, "已完成「" + ZenithGlassRenderer.SanitizeGdiString(toast.Title) + "」", TodoFont(12f, FontStyle.Regular, false), ink.Text, 37, y, 220, 36);
            TodoText(g, "撤销", TodoFont(12f, FontStyle.Bold, false), ink.AccentText, 263, y, 42, 36, StringAlignment.Far);
            Hit(21, y, 298, 36, "todo_undo");
            return;
        }
        if (p.DoneCount > 0)
        {
            // When the done list is open the label reads "收起"; when closed it reads "已完成 N 项",
            // e.g. "已完成 3 项".
            string doneLabel = (TodoDoneOpen ? "收起" : "已完成 ") + (TodoDoneOpen ? "" : p.DoneCount + " 项");
            TodoText(g, doneLabel, TodoFont(12f, FontStyle.Regular, false), ink.Ter, 21, y, 150, 20);
            // The toggle hit area is 120px wide, narrower than the 150px text box.
            Hit(21, y, 120, 20, "todo_done_toggle");
        }
        TodoText(g, "全部", TodoFont(12f, FontStyle.Regular, false), ink.Sec, 255, y, 50, 20, StringAlignment.Far);
        GeniusIcons.Draw(g, "chevron-right", new RectangleF(308, (float)y + 5, 6, 10), ink.Sec, 1.6f);
        Hit(229, y, 90, 20, "open_reminders");                                                                          // 热区 229~319
    }
    /// <summary>「还有 N 项」尾行 — 行高 44。</summary>
    private void DrawTodoMore(Graphics g, TodoInk ink, TodoPlan p, double y)
    {
        // The text starts at x 60 and the row spans the full width, matching the 44px regular
        // rows.
        TodoText(g, "还有 " + p.More + " 项", TodoFont(12.5f, FontStyle.Regular, false), ink.Sec, 60, y + 11, 120, 22);
        GeniusIcons.Draw(g, "chevron-right", new RectangleF(308, (float)y + 17, 6, 10), ink.Ter, 1.6f);
        Hit(21, y, 298, 44, "todo_more_today");
    }
    /// <summary>空状态 — 圆形裁切猫图标 + 标题 + 说明 + 「记一件新的」按钮。</summary>
    private void DrawTodoEmpty(Graphics g, TodoInk ink, TodoPlan p, double y)
    {
        // The state counts as "all done" when anything is completed, so the title reads
        // "今天的事都做完了"; otherwise it reads "今天还没有安排".
        bool allDone = p.DoneCount > 0;
        // 170 = 21 + 298 / 2, the horizontal centre of the content area.
        double cx = 170;
        const double illS = 64;                                  // 猫图标 64
        var cat = TodoCatIcon();
        // If no cat image is available, a plain 64px filled circle is drawn in its place.
        if (cat != null)
        {
            // The graphics state is saved before SetClip and restored afterwards, so the
            // elliptical clip does not affect anything drawn later.
            var gState = g.Save();
            using (var clip = new GraphicsPath())
            { clip.AddEllipse((float)(cx - illS / 2), (float)y + 4, (float)illS, (float)illS); g.SetClip(clip); g.DrawImage(cat, new RectangleF((float)(cx - illS / 2), (float)y + 4, (float)illS, (float)illS)); }
            g.Restore(gState);
        }
        else { using var b = new SolidBrush(ink.Fill); g.FillEllipse(b, (float)(cx - illS / 2), (float)y + 4, (float)illS, (float)illS); }
        TodoText(g, allDone ? "今天的事都做完了" : "今天还没有安排", TodoFont(17f, FontStyle.Bold, false), ink.Text, 21, y + 80, 298, 24, StringAlignment.Center);
        TodoText(g, allDone ? $"完成 {p.DoneCount} 件" : "写下要做的事，就会出现在这里", TodoFont(12f, FontStyle.Regular, false), ink.Sec,
                 21, y + 106, 298, 16, StringAlignment.Center);
        // bx = 170 - 66 = 104, which centres the 132px button under the text.
        double bw = 132, bx = cx - bw / 2, by = y + 130;         // 132×32 圆角 16 胶囊按钮
        bool bh = HoverDip(bx, by, bw, 32);
        using (var path = RoundRect(bx, by, bw, 32, 16)) using (var b = new SolidBrush(bh ? ink.FillHov : ink.Fill)) g.FillPath(b, path);
        GeniusIcons.Draw(g, "plus", new RectangleF((float)bx + 22, (float)by + 11, 10, 10), ink.Text, 1.6f);
        TodoText(g, "记一件新的", TodoFont(12f, FontStyle.Regular, false), ink.Text, bx + 38, by, 90, 32);
        Hit(bx, by, bw, 32, "todo_add");
    }

    /// <summary>淡入淡出进度推进（纯函数）：每步最多走 dtMs/TodoFadeMs。</summary>
    internal static double TodoFadeStep(double a, double target, double dtMs) => a + Math.Clamp(target - a, -dtMs / TodoFadeMs, dtMs / TodoFadeMs);

    /// <summary>把 from 处的项移到 to（夹到合法下标），返回新列表。</summary>
    internal static List<string> TodoMoveId(IList<string> ids, int from, int to)
    {
        // 复制输入，不改原列表；无副作用。
        var list = ids.ToList();
        // An out-of-range from returns an unchanged copy. An empty list always exits here, so
        // Count - 1 below is never negative.
        if (from < 0 || from >= list.Count) return list;
        // to is clamped rather than rejected. For example, [a, b, c] with from 0 and to 5 becomes
        // to 2, giving [b, c, a].
        to = Math.Clamp(to, 0, list.Count - 1);
        var item = list[from]; list.RemoveAt(from); list.Insert(to, item);
        return list;
    }

    /// <summary>颜色透明度乘以 a（夹到 0…1）。</summary>
    internal static Color TodoFadeColor(Color c, double a) => Color.FromArgb((int)Math.Round(c.A * Math.Clamp(a, 0, 1)), c.R, c.G, c.B);

    /// <summary>标题以「[测试]」开头的测试项。</summary>
    private static bool IsRoundTestItem(TileCustomItem t) => (t.Title ?? "").StartsWith("[测试]", StringComparison.Ordinal);

    /// <summary>行的当前悬停淡入值，无记录为 0。</summary>
    private double TodoHoverAlpha(string id) => _todoFade.TryGetValue(id, out var a) ? a : 0;

    /// <summary>鼠标是否在该行矩形内（淡入目标为 1）。</summary>
    private bool TodoFadeTargetOn(string id) => _todoRowRects.TryGetValue(id, out var r) && r.Contains(_hover);

    /// <summary>是否还有行未到达淡入目标值。</summary>
    private bool TodoFadeBusy()
    {
        // Only rows registered during the last paint are checked, and each target is 1 only while
        // the hover point is inside that row.
        foreach (var id in _todoRowRects.Keys)
        {
            double target = TodoFadeTargetOn(id) ? 1 : 0;
            if (Math.Abs(TodoHoverAlpha(id) - target) > 1e-6) return true;
        }
        return false;
    }

    /// <summary>悬停位置变化 — 重置计时，有未完成的淡入时启动定时器。</summary>
    private void TodoHoverChanged()
    {
        if (_kind != GeniusWidgetKind.Todo) return;
        // Resetting the timestamp makes the next fade step measure elapsed time from this hover
        // change.
        _todoFadeAt = DateTime.UtcNow;
        // The timer is only requested while some row still has to move toward its target.
        if (TodoFadeBusy()) TodoEnsureTimer();
    }

    /// <summary>推进所有行的淡入值（单步最多按 250ms 计，首步 40ms），并清掉已不存在的行。</summary>
    private void TodoStepFades()
    {
        var now = DateTime.UtcNow;
        double dt = _todoFadeAt == DateTime.MinValue ? 40 : Math.Min(250, (now - _todoFadeAt).TotalMilliseconds);
        _todoFadeAt = now;
        // The keys are copied because entries are removed inside the loop; fades for rows that
        // were not drawn in the last paint are dropped.
        foreach (var id in _todoFade.Keys.ToList())
            if (!_todoRowRects.ContainsKey(id)) _todoFade.Remove(id);
        foreach (var id in _todoRowRects.Keys.ToList())
        {
            double target = TodoFadeTargetOn(id) ? 1 : 0;
            double a = TodoFadeStep(TodoHoverAlpha(id), target, dt);
            if (Math.Abs(a - target) < 1e-6) a = target;
            if (a <= 0) _todoFade.Remove(id);
            else _todoFade[id] = a;
        }
    }

    /// <summary>视觉状态键 — 拖拽状态 + 各行淡入值（按 1/8 量化），用于判断是否需要重画。</summary>
    private string TodoVisualKey()
    {
        var sb = new StringBuilder();
        // The drag part is present only while dragging, so any change in target or offset forces a
        // repaint.
        if (_rowDragging) sb.Append(_rowDragId).Append(':').Append(_rowDragTo).Append(':').Append(_rowDragDy).Append(';');
        // Sorting by key ordinally makes the string stable regardless of dictionary order.
        foreach (var kv in _todoFade.OrderBy(k => k.Key, StringComparer.Ordinal))
            sb.Append(kv.Key).Append(':').Append(Math.Round(kv.Value * 8)).Append(';');
        return sb.ToString();
    }

    /// <summary>按淡入值调整 Fill / Text 的透明度。</summary>
    internal static TodoInk TodoFadeInk(TodoInk ink, double a) => ink with { Fill = TodoFadeColor(ink.Fill, a), Text = TodoFadeColor(ink.Text, a) };

    /// <summary>按下时记录所按的待办行 id（命中 todo_edit: 才算）。</summary>
    private void TodoRowPressed(Point p)
    {
        // Cleared first, so a press that misses a row (or happens on another kind) leaves no stale
        // id behind.
        _rowPress = "";
        if (_kind != GeniusWidgetKind.Todo) return;
        string action = HitAction(p);
        if (action.StartsWith("todo_edit:", StringComparison.Ordinal)) _rowPress = action.Substring("todo_edit:".Length);
    }

    /// <summary>行拖拽移动 — 纵向超过 4px 且以纵向为主时开始拖拽；返回是否由行拖拽接管。</summary>
    private bool TodoRowDragMove(int dx, int dy)
    {
        if (_kind != GeniusWidgetKind.Todo) return false;
        // Once a drag is under way, every move updates the offset and drop target, repaints, and
        // consumes the move.
        if (_rowDragging)
        {
            _rowDragDy = dy;
            TodoUpdateDropTarget();
            RenderWidget();
            return true;
        }
        // A drag starts only if the window has not already moved, a row was pressed, and |dy| > 4
        // with |dy| ≥ |dx|. So dx 3, dy 5 starts a drag, while dx 6, dy 5 does not.
        if (_dragMoved || _rowPress.Length == 0 || Math.Abs(dy) <= 4 || Math.Abs(dy) < Math.Abs(dx)) return false;
        var plan = _todoPlan;
        if (plan == null) return false;
        int index = plan.Shown.FindIndex(i => i.Id == _rowPress);
        // The first Held.Count rows of Shown and completed rows cannot be dragged. Ids not found
        // in Shown give -1 and are rejected.
        if (index < 0 || index < plan.Held.Count || plan.Shown[index].IsCompleted) return false;
        if (!_todoRowRects.TryGetValue(_rowPress, out var rect)) return false;
        _rowDragging = true;
        _rowDragId = _rowPress;
        _rowDragFrom = index;
        // The row's centre at press time; the live centre is this value plus _rowDragDy.
        _rowDragCenter0 = rect.Top + rect.Height / 2;
        _rowDragDy = dy;
        TodoUpdateDropTarget();
        RenderWidget();
        return true;
    }

    /// <summary>落点 = 拖拽中心之上的可排序行数（不含被拖行）。</summary>
    private void TodoUpdateDropTarget()
    {
        var plan = _todoPlan;
        if (plan == null) return;
        int center = _rowDragCenter0 + _rowDragDy;
        int count = 0;
        // Only sortable rows from Held.Count up to Rows are counted, so the result is an index
        // within that subset.
        for (int i = plan.Held.Count; i < plan.Rows; i++)
        {
            var it = plan.Shown[i];
            // For example, subset midpoints 100, 144 and 188, with the row at 100 dragged down by
            // 60: the centre is 160, only 144 lies above it, so the target is 1.
            if (it.Id != _rowDragId && _todoRowRects.TryGetValue(it.Id, out var r) && r.Top + r.Height / 2 < center) count++;
        }
        _rowDragTo = count;
    }

    /// <summary>拖拽落点指示线。</summary>
    private void TodoDropLine(Graphics g, TodoInk ink, double y)
    {
        using var b = new SolidBrush(ink.Accent);
        // The indicator is inset 8px on each side (x 29..311) and 2px tall, centred on y.
        g.FillRectangle(b, 29, (float)y - 1, 282, 2);
    }

    /// <summary>结束行拖拽 — 位置有变则重排并保存，然后复位拖拽状态。</summary>
    private void TodoRowDragEnd()
    {
        var plan = _todoPlan;
        // Subtracting Held.Count turns the Shown index into a subset index, the same basis
        // _rowDragTo uses.
        int from = _rowDragFrom - (plan?.Held.Count ?? 0);
        // Nothing is saved when no drag was running, the target is still -1, or the row would land
        // where it started.
        bool moved = plan != null && _rowDragging && _rowDragTo >= 0 && _rowDragTo != from;
        _rowDragging = false;
        _rowPress = "";
        if (moved && plan != null)
        {
            // from and _rowDragTo are applied as indexes into the id list of plan.Rest.
            var rest = plan.Rest.ToList();
            var order = TodoMoveId(rest.Select(i => i.Id).ToList(), from, _rowDragTo);
            // ToDictionary throws if Rest contains a duplicate id.
            var byId = rest.ToDictionary(i => i.Id);
            TodoApplySubsetOrder(rest, order.Select(id => byId[id]).ToList());
            NoteStore.Log("todo2 drag rows " + from + "->" + _rowDragTo);
        }
        // Every drag field is reset to its sentinel (empty id, -1 indexes, zero offset) whether or
        // not anything moved.
        _rowDragId = "";
        _rowDragFrom = -1;
        _rowDragTo = -1;
        _rowDragDy = 0;
        RenderWidget();
    }

    /// <summary>把子集的新顺序写回它在 current 中占用的位置（SortOrder = 原下标），只保存有变化的项。</summary>
    private void TodoApplySubsetOrder(IList<TileCustomItem> current, IList<TileCustomItem> subsetNew)
    {
        // slots holds the positions in current that belong to the subset, and the reordered items
        // fill those positions in their new order.
        var ids = new HashSet<string>(subsetNew.Select(i => i.Id));
        var slots = new List<int>();
        for (int i = 0; i < current.Count; i++)
            if (ids.Contains(current[i].Id)) slots.Add(i);
        // For example, current [a, b, c] and subsetNew [c, a, b] give slots [0, 1, 2], so c gets
        // 0, a gets 1 and b gets 2. The loop stops at whichever list is shorter.
        for (int i = 0; i < subsetNew.Count && i < slots.Count; i++)
        {
            var item = subsetNew[i];
            double order = slots[i];
            // Items whose SortOrder already equals their slot within 1e-9 are skipped, so only
            // changed items are persisted.
            if (item.SortOrder.HasValue && Math.Abs(item.SortOrder.Value - order) < 1e-9) continue;
            item.SortOrder = order;
            NoteStore.Persist(item);
        }
    }
}
