using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

// ═══════════════════════════════════════════════════════════════════════════
//  Zenith 智醒 · 桌面小组件
// ═══════════════════════════════════════════════════════════════════════════
internal sealed partial class GeniusDesktopWidget : Form
{
    // ── 空状态：大图标 + 主副标题，整块可点击新建 ──
    private void DrawEmptyState(Graphics g, Rectangle area, string icon, string title, string hint, string action)
    {
        // On hover, the whole area gets a faint rounded highlight, which signals that the block is
        // one click target.
        bool hover = IsHover(area);
        if (hover)
            using (var hp = ZenithGlassRenderer.CreateRoundedPath(area, 14))
            using (var hb = new SolidBrush(Color.FromArgb(22, 255, 255, 255)))
                g.FillPath(hb, hp);

        const int discSize = 44;
        // The block is 44 + 10 + 20 + 18 = 92 px tall and is centred vertically. If the area is
        // shorter than that, Math.Max clamps the offset to 0, so the block starts at the top edge
        // and may spill past the bottom.
        int blockH = discSize + 10 + 20 + 18; // 图标 + 间距 + 两行标题总高
        int y0 = area.Y + Math.Max(0, (area.Height - blockH) / 2);
        var disc = new Rectangle(area.X + (area.Width - discSize) / 2, y0, discSize, discSize);

        // 柔光底晕 + 玻璃球
        using (var glow = new SolidBrush(Color.FromArgb(hover ? 70 : 46, Accent)))
            g.FillEllipse(glow, Rectangle.Inflate(disc, 5, 5));
        using (var b = new LinearGradientBrush(
                   new Rectangle(disc.X - 1, disc.Y - 1, disc.Width + 2, disc.Height + 2),
                   Color.FromArgb(120, 255, 255, 255), Color.FromArgb(40, 255, 255, 255), 90f))
            g.FillEllipse(b, disc);
        using (var p = new Pen(Color.FromArgb(120, 255, 255, 255), 1f))
            g.DrawEllipse(p, disc);
        // An 18 px icon inset by 13 px on each side fills 13 + 18 + 13 = 44, so it sits exactly
        // centred in the disc.
        GeniusIcons.Draw(g, icon, new RectangleF(disc.X + 13, disc.Y + 13, 18, 18),
            Color.White, 1.8f);

        // 主副标题直接压在图标下方
        using var fmt = GeniusDraw.Center();
        using var t1 = VelteRix.Prototype.Services.ZenithFontManager.Create(10f, FontStyle.Bold);
        using var t2 = VelteRix.Prototype.Services.ZenithFontManager.Create(8.6f, FontStyle.Regular);
        using var c1 = new SolidBrush(Color.FromArgb(235, 255, 255, 255));
        using var c2 = new SolidBrush(Color.FromArgb(hover ? 220 : 165, 255, 255, 255));
        // The title band (+10, 20 px) and the hint band (+30, 18 px) add up to the height reserved
        // in blockH.
        g.DrawString(title, t1, c1, new RectangleF(area.X, disc.Bottom + 10, area.Width, 20), fmt);
        g.DrawString(hint, t2, c2, new RectangleF(area.X, disc.Bottom + 30, area.Width, 18), fmt);
        // The entire area is registered as one hit region, so a click anywhere on it fires the
        // given action.
        _hits.Add((area, action));
    }

    private void DrawTodo(Graphics g, Rectangle rect)
    {
        var list = TodayTodos;
        // Every item is counted as either done or pending, so done + pending always equals
        // list.Count.
        int done = list.Count(i => i.IsCompleted), pending = list.Count - done;

        // ── 上半区——完成度进度环 ──
        var ringR = new Rectangle(rect.X + 16, rect.Y + 14, 38, 38);
        using (var track = new Pen(Color.FromArgb(46, 255, 255, 255), 4))
            g.DrawEllipse(track, Rectangle.Inflate(ringR, -2, -2));
        // The arc starts at -90 degrees (the top) and its sweep follows the completed share: 3 of
        // 4 gives 270 degrees. The 6-degree minimum keeps a tiny share visible, so 1 of 100 would
        // be 3.6 and is raised to 6.
        if (list.Count > 0 && done > 0)
            using (var bar = new Pen(Accent, 4) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(bar, Rectangle.Inflate(ringR, -2, -2), -90, Math.Max(6f, 360f * done / list.Count));
        // The ring centre shows the pending count, a check when everything is done, or a dimmed
        // list icon when there are no items.
        using (var f = VelteRix.Prototype.Services.ZenithFontManager.CreateNumeric(11.5f, FontStyle.Bold))
        using (var sf = GeniusDraw.Center())
        using (var bb = new SolidBrush(Color.White))
            if (pending > 0) g.DrawString(pending.ToString(), f, bb, ringR, sf);
            else if (list.Count > 0)
                GeniusIcons.Draw(g, "check", new RectangleF(ringR.X + 12, ringR.Y + 12, 14, 14), Color.White, 2f);
            else
                GeniusIcons.Draw(g, "list", new RectangleF(ringR.X + 12, ringR.Y + 12, 14, 14), Color.FromArgb(200, 255, 255, 255), 1.8f);

        // The subtitle covers four cases: no items, all done, none done, and mixed.
        string secondary = list.Count == 0 ? "今天还没有安排"
            : pending == 0 ? $"全部完成 · 共 {list.Count} 项"
            : done == 0 ? $"还有 {pending} 项" : $"还有 {pending} 项 · 已完成 {done} 项";
        DrawTitleBlock(g, rect, ringR.Right + 12, "今日待办", secondary, "todo_add");
// The ring ends at rect.Y + 52, so the hairline at + 62 separates the header from the list.
DrawHairline(g, rect, rect.Y + 62);
        // ── 待办列表：放不下的行不再绘制，由底部链接提示剩余项数 ──
        using var text = new SolidBrush(Color.White);
                using var muted = new SolidBrush(Color.FromArgb(150, 255, 255, 255));
        using var wrap = GeniusDraw.Left(true);
                wrap.Trimming = StringTrimming.EllipsisCharacter; // 放不下的文字以省略号截断
                wrap.FormatFlags |= StringFormatFlags.NoWrap;    // 不换行
        using var center = GeniusDraw.Center();

        int y = rect.Y + 68; // 文字区顶
        // The bottom 34 px are kept free for the footer link. Rows may not extend past maxLimit.
        int maxLimit = rect.Bottom - 34;

        // The map is rebuilt on every paint, so ids that are no longer drawn lose their
        // rectangles.
        _todoRowRects.Clear();
        // With an empty list, the empty state takes the list area and the loop below draws
        // nothing.
        if (list.Count == 0) DrawEmptyState(g, new Rectangle(rect.X + 12, y + 2, rect.Width - 24, rect.Bottom - 36 - y), "sparkle", "今天没有待办，轻松一下", "点这里记一条，比如“下午3点开会”", "todo_add");

        using var body = VelteRix.Prototype.Services.ZenithFontManager.Create(10.2f, FontStyle.Regular);
        using var done2 = VelteRix.Prototype.Services.ZenithFontManager.Create(10.2f, FontStyle.Strikeout);
        using var chip = VelteRix.Prototype.Services.ZenithFontManager.CreateNumeric(8.6f, FontStyle.Bold);
        using var note = VelteRix.Prototype.Services.ZenithFontManager.Create(7.8f, FontStyle.Regular);

        var today = DateTime.Today;
        var sy = y;
        int rendered = 0;
        foreach (var item in list)
        {
            bool expanded = NoteStore.HasDetail(item);
            // 有笔记详情时整行加高到 48；否则保持 34。
            int rowH = expanded ? 48 : 34;
            // Drawing stops at the first row that does not fit, even if later, shorter rows would.
            // For example, with rect.Y = 0 and Bottom = 300, maxLimit is 266 and 34 px rows start
            // at 68, 102, 136, 170 and 204. The next row would start at 238 and end at 270, so
            // only five rows are drawn.
            if (sy + rowH - 2 > maxLimit) break; // 剩余放不下——停止绘制
            var rr = new Rectangle(rect.X + 10, sy, rect.Width - 20, rowH - 2);
            sy += rowH;
            rendered++;
            // The map is keyed by Id, so a duplicate Id overwrites the earlier row's rectangle.
            _todoRowRects[item.Id] = rr;
            if (IsHover(rr))
                using (var hb = new SolidBrush(Color.FromArgb(32, 255, 255, 255)))
                using (var rp = ZenithGlassRenderer.CreateRoundedPath(rr, 10))
                    g.FillPath(hb, rp);
            _hits.Add((rr, "todo_edit:" + item.Id)); // 点文字区打开编辑弹窗

            int textY = expanded ? rr.Y + 5 : rr.Y;
            int textH = expanded ? 22 : rr.Height;
            // A collapsed row is 32 px tall, so (32 - 18) / 2 = 7 and the box lands at + 7 in both
            // states.
            var box = new Rectangle(rr.X + 9, expanded ? rr.Y + 7 : rr.Y + (rr.Height - 18) / 2, 18, 18);
            // Pinned items show a pin icon instead of a checkbox and get no toggle region.
            if (item.IsPinned)
                GeniusIcons.Draw(g, "pin", new RectangleF(box.X - 1, box.Y - 1, 20, 20), Accent, 1.6f);
            else
            {
                DrawCheck(g, box, item.IsCompleted, IsHover(box));
                // The toggle strip is the box widened by 6 px on each side and spans the full row
                // height. It overlaps the row's edit region.
                _hits.Add((new Rectangle(box.X - 6, rr.Y, box.Width + 12, rr.Height), "todo_toggle:" + item.Id));
            }

            // 右侧时间胶囊（待办的"闹钟/截止"钉在这里，不挤占标题）
            var at = item.ReminderTime ?? item.DueDate;
            string chipText = "";
            bool overdue = false;
            if (at != null)
            {
                // A time today shows as HH:mm, and a future date shows as M/d. A past date shows
                // the overdue label, but it is coloured red only while the item is still
                // incomplete.
                if (at.Value.Date == today) chipText = at.Value.ToString("HH:mm");
                else if (at.Value.Date < today) { chipText = "已逾期"; overdue = !item.IsCompleted; }
                else chipText = at.Value.ToString("M/d");
            }
            // The repeat marker is appended only when a chip is already being shown.
            if (chipText.Length > 0 && !string.IsNullOrEmpty(item.RepeatRule)) chipText += " ↻";
            // Expanded rows reserve 16 px on the right for the chevron drawn below.
            int rightEdge = expanded ? 16 : 0;   // 展开态右侧给▸留位
            int chipW = 0;
            if (chipText.Length > 0)
            {
                // The chip width is the measured text plus 14 px of padding, and it sits 8 px in
                // from the row's right edge.
                chipW = (int)g.MeasureString(chipText, chip).Width + 14;
                var cr = new Rectangle(rr.Right - chipW - 8 - rightEdge, rr.Y + (expanded ? 6 : (rr.Height - 20) / 2), chipW, 20);
                var hue = overdue ? Color.FromArgb(248, 113, 113) : Accent;
                // Completed items get a fainter chip fill (alpha 24 instead of 56).
                using (var cb = new SolidBrush(Color.FromArgb(item.IsCompleted ? 24 : 56, hue)))
                using (var cp = ZenithGlassRenderer.CreateCapsulePath(cr)) g.FillPath(cb, cp);
                using var ct = new SolidBrush(item.IsCompleted ? Color.FromArgb(150, 255, 255, 255) : overdue ? Color.FromArgb(254, 202, 202) : Color.White);
                g.DrawString(chipText, chip, ct, cr, center);
            }

            var plainText = ZenithGlassRenderer.SanitizeGdiString(item.Title);
            // The title width subtracts the chip, a 14 px gap and the chevron space. chipW is 0
            // when there is no chip, so the title can use that space.
            var textRect = new Rectangle(box.Right + 11, textY, rr.Right - box.Right - 11 - chipW - 14 - rightEdge, textH);
            // Completed items use the strikeout font and the muted brush.
            g.DrawString(plainText, item.IsCompleted ? done2 : body, item.IsCompleted ? muted : text, textRect, wrap);
            if (expanded)
            {
                var summary = NoteStore.SummaryFor(item);
                // The summary line is drawn at rr.Y + 25 only when it has text.
                if (summary.Length > 0)
                {
                    var srect = new Rectangle(box.Right + 11, rr.Y + 25, rr.Right - box.Right - 11 - rightEdge - 8, 16);
                    g.DrawString(summary, note, muted, srect, wrap);
                }
                // 右侧明示「有关联笔记」——点行已能打开编辑弹窗，▸即「关联详情」入口
                GeniusIcons.Draw(g, "chevron-right", new RectangleF(rr.Right - 13, rr.Y + rr.Height / 2 - 5, 6, 10),
                    Color.FromArgb(170, 255, 255, 255), 1.6f);
            }
        }

        // When rows were cut off, the footer names how many remain. Both footer variants fire the
        // same action.
        if (rendered < list.Count)
            DrawFooterLink(g, rect, "open_reminders", $"还有 {list.Count - rendered} 项");
        else
            DrawFooterLink(g, rect, "open_reminders", "查看全部");
    }

    // 复选框：未完成=空心圈+悬停高亮；已完成=天蓝实心+白勾
    private static void DrawCheck(Graphics g, Rectangle r, bool done, bool hover)
    {
        // A completed marker is a gradient disc with a white check. An open marker is an outline
        // that brightens on hover, and on hover a translucent fill is also painted over it.
        if (done)
        {
            using (var b = new LinearGradientBrush(new Rectangle(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2),
                       GeniusDraw.Mix(Accent, Color.White, .15f), AccentStrong, 60f))
            {
                g.FillEllipse(b, r);
                GeniusIcons.Draw(g, "check", new RectangleF(r.X + 4.5f, r.Y + 5, 9, 8), Color.White, 1.9f);
            }
        }
        else
            using (var outline = new Pen(hover ? Color.FromArgb(230, GeniusDraw.Mix(Accent, Color.White, .3f)) : Color.FromArgb(150, 255, 255, 255), 1.6f))
            {
                g.DrawEllipse(outline, r);
                if (hover)
                    using (var glow = new SolidBrush(Color.FromArgb(40, Accent))) g.FillEllipse(glow, r);
            }
    }
}
