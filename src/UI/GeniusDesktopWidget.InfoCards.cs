/*
 * Paints two cards of the desktop widget onto a supplied Graphics: an anniversary card that
 * features one event in a large panel with up to two more rows below, and a status card with CPU,
 * memory, optional network and disk rows and a battery or uptime line. Both methods read shared
 * state from the partial class (UpcomingEvents, _manager.Settings, the accent colours, IsHover)
 * and from the static SystemStatsService. As they paint, they append rectangle and action-string
 * pairs to _hits, so clickable regions are a by-product of drawing. The status card's last entry
 * spans the whole card and is added after its smaller buttons and disk row.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI;


namespace VelteRix.Prototype.UI;

internal sealed partial class GeniusDesktopWidget : Form
{
    /// <summary>
    /// Vertical layout: a 38 px icon and title block at the top, an 84 px hero panel from rect.Y +
    /// 64, then 26 px rows spaced 28 apart. Content stops 30 px above the bottom so the footer link
    /// has room.
    /// </summary>
    private void DrawAnniversary(Graphics g, Rectangle rect)
    {
        // events[0] is always treated as the featured entry. Every later index shown is rendered
        // as a compact row.
        var events = UpcomingEvents;
        var iconRect = new Rectangle(rect.X + 16, rect.Y + 14, 38, 38);
        using (var path = ZenithGlassRenderer.CreateRoundedPath(iconRect, 11))
        {
            using var fill = new LinearGradientBrush(new Rectangle(iconRect.X - 1, iconRect.Y - 1, iconRect.Width + 2, iconRect.Height + 2), Color.FromArgb(249, 168, 212), GeniusDraw.Mix(Accent, Color.FromArgb(219, 39, 119), 0.5f), 55f);
            g.FillPath(fill, path);
            using var edge = new Pen(Color.FromArgb(110, 255, 255, 255));
            g.DrawPath(edge, path);
        }
        GeniusIcons.Draw(g, "gift", new RectangleF(iconRect.X + 10, iconRect.Y + 10, 18, 18), Color.White, 1.8f);
        // The subtitle has three cases: no events gives a fixed hint, a first event that is today
        // gives its sanitized title, and otherwise it gives the count and the first event's days.
        // For example, 4 events with the first in 5 days produce "共 4 个 · 最近还有 5 天".
        var sub = events.Count == 0
            ? "生日、纪念日、倒数日"
            : (events[0].IsToday ? "今天是「" + ZenithGlassRenderer.SanitizeGdiString(events[0].Item.Title) + "」" : $"共 {events.Count} 个 · 最近还有 {events[0].Days} 天");
        DrawTitleBlock(g, rect, iconRect.Right + 12, "纪念日", sub, "anniv_add");
        using var tW = new SolidBrush(Color.White);
        using var tSecondary = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
        using var pillText = new SolidBrush(Color.FromArgb(170, 255, 255, 255));
        using var left = GeniusDraw.Left(true);
        left.Trimming = StringTrimming.EllipsisCharacter;
        left.FormatFlags |= StringFormatFlags.NoWrap;
        using var right = GeniusDraw.Right();
        using var center = GeniusDraw.Center();
        int y = rect.Y + 64;
        if (events.Count == 0)
        {
            // The height rect.Bottom - 36 - y keeps the empty state clear of the footer. The
            // footer is drawn here as well because the early return skips the call at the end of
            // the method.
            DrawEmptyState(g, new Rectangle(rect.X + 12, y + 2, rect.Width - 24, rect.Bottom - 36 - y), "heart", "还没有纪念日", "生日、恋爱纪念、倒数日，点这里添加", "anniv_add");
            DrawFooterLink(g, rect, "open_anniversary", "查看全部");
            return;
        }
        var first = events[0];
        var heroRect = new Rectangle(rect.X + 12, y, rect.Width - 24, 84);
        // With a target date the detailed countdown supplies days, hours, minutes and seconds.
        // Without one, a fallback tuple reuses Days and zeroes the time parts, so the pill reads
        // "N 天 00:00:00".
        var cd = first.Item.TargetDate.HasValue ? first.Item.GetDetailedCountdownInfo() : (first.Days, 0, 0, 0, "", first.IsToday, first.IsPast);
        // Urgent means still in the future, not today, and fewer than 3 days away. Days = 2
        // qualifies, and it turns the pill red and puts a white backing behind the day count.
        bool urgent = !first.IsPast && !first.IsToday && first.Days < 3;
        bool heroHover = IsHover(heroRect);
        using (var path = ZenithGlassRenderer.CreateRoundedPath(heroRect, 16))
        {
            // Hover raises both gradient alphas from 170 to 200. The brush rectangle is one pixel
            // larger on every side than the path, so the path's edge pixels fall inside the
            // gradient span and not on its wrap-around boundary.
            using var fill = new LinearGradientBrush(new Rectangle(heroRect.X - 1, heroRect.Y - 1, heroRect.Width + 2, heroRect.Height + 2), Color.FromArgb(heroHover ? 200 : 170, GeniusDraw.Mix(Accent, Color.White, 0.1f)), Color.FromArgb(heroHover ? 200 : 170, GeniusDraw.Mix(AccentStrong, Color.FromArgb(219, 39, 119), 0.35f)), 20f);
            g.FillPath(fill, path);
            // The decorative blobs and gloss are clipped to the rounded shape. Restoring the state
            // before the border is drawn keeps the border itself, and all later drawing,
            // unclipped.
            var state = g.Save();
            g.SetClip(path);
            using (var blob = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
            {
                // Both circles start beyond the panel's top and right edges, so only the clipped
                // inner arcs show.
                g.FillEllipse(blob, heroRect.Right - 90, heroRect.Y - 34, 130, 130);
                g.FillEllipse(blob, heroRect.Right - 60, heroRect.Y - 8, 80, 80);
            }
            // The gloss covers the top half only and fades from alpha 50 to transparent going
            // downward, because the 90° angle runs top to bottom.
            using (var gloss = new LinearGradientBrush(new Rectangle(heroRect.X, heroRect.Y, heroRect.Width, heroRect.Height / 2 + 1), Color.FromArgb(50, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                g.FillRectangle(gloss, heroRect.X, heroRect.Y, heroRect.Width, heroRect.Height / 2);
            g.Restore(state);
            using var border = new Pen(Color.FromArgb(heroHover ? 190 : 120, 255, 255, 255), 1f);
            g.DrawPath(border, path);
        }
        using var eventTitle = VelteRix.Prototype.Services.ZenithFontManager.Create(11.5f, FontStyle.Bold);
        using var eventDate = VelteRix.Prototype.Services.ZenithFontManager.Create(8.6f, FontStyle.Regular);
        using var datePill = VelteRix.Prototype.Services.ZenithFontManager.CreateNumeric(9.5f, FontStyle.Bold);
        // The width reserves 130 px on the right for the large day count. The title is trimmed
        // with an ellipsis and does not wrap, so a long title cannot overlap it.
        g.DrawString(ZenithGlassRenderer.SanitizeGdiString(first.Item.Title), eventTitle, tW, new Rectangle(heroRect.X + 16, heroRect.Y + 11, heroRect.Width - 130, 24), left);
        using var subBrush = new SolidBrush(Color.FromArgb(215, 255, 255, 255));
        g.DrawString(first.DateText, eventDate, subBrush, new Rectangle(heroRect.X + 16, heroRect.Y + 35, heroRect.Width - 130, 18), left);
        // Today, past and future each get their own wording. Only the future case uses the
        // countdown tuple, with hours, minutes and seconds zero-padded to two digits.
        string pill = first.IsToday ? "就在今天" : first.IsPast ? $"已经过去 {first.Days} 天" : $"{cd.Item1} 天 {cd.Item2:00}:{cd.Item3:00}:{cd.Item4:00}";
        // The pill width is the measured text plus 30 px, covering the 22 px icon offset and right
        // padding, capped at heroRect.Width - 140. Text measuring 80 gives 110 unless the cap is
        // smaller.
        var pillRect = new Rectangle(heroRect.X + 14, heroRect.Y + 56, Math.Min(heroRect.Width - 140, (int)g.MeasureString(pill, datePill).Width + 30), 20);
        using (var path = ZenithGlassRenderer.CreateCapsulePath(pillRect))
        using (var fb = new SolidBrush(urgent ? Color.FromArgb(215, 239, 68, 68) : Color.FromArgb(46, 0, 0, 0)))
            g.FillPath(fb, path);
        GeniusIcons.Draw(g, "timer", new RectangleF(pillRect.X + 7, pillRect.Y + 4, 12, 12), Color.White, 1.5f);
        g.DrawString(pill, datePill, tW, new Rectangle(pillRect.X + 22, pillRect.Y, pillRect.Width - 24, pillRect.Height), left);
        if (first.IsToday)
        {
            using var todayText = VelteRix.Prototype.Services.ZenithFontManager.Create(13f, FontStyle.Bold);
            g.DrawString("就是今天", todayText, tW, new Rectangle(heroRect.Right - 120, heroRect.Y, 104, heroRect.Height), right);
        }
        else
        {
            using var count = VelteRix.Prototype.Services.ZenithFontManager.CreateNumeric(30f, FontStyle.Bold);
            using var countLabel = VelteRix.Prototype.Services.ZenithFontManager.Create(8.8f, FontStyle.Bold);
            string dayText = first.Days.ToString();
            SizeF dayTextSize = g.MeasureString(dayText, count);
            // The number's right edge sits 30 px from the panel's right edge, which leaves the
            // slot at Right - 28 for the "天" label. The number is vertically centred in the panel
            // and then nudged down 2 px.
            float dayTextX = heroRect.Right - 30 - dayTextSize.Width;
            float dayTextY = heroRect.Y + (heroRect.Height - dayTextSize.Height) / 2f + 2f;
            if (urgent)
            {
                // The white backing spans 16% to 88% of the number's text height. It extends 26 px
                // past the number so it also sits behind the "天" label, and both are then drawn in
                // red.
                var pillRect2 = Rectangle.Round(new RectangleF(dayTextX - 2, dayTextY + dayTextSize.Height * 0.16f, dayTextSize.Width + 26, dayTextSize.Height * 0.72f));
                using (var path = ZenithGlassRenderer.CreateRoundedPath(pillRect2, 12))
                using (var fill = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
                {
                    g.FillPath(fill, path);
                    using var b = new SolidBrush(Color.FromArgb(220, 38, 38));
                    g.DrawString(dayText, count, b, dayTextX, dayTextY);
                    g.DrawString("天", countLabel, b, heroRect.Right - 28, heroRect.Y + 46);
                }
            }
            else
            {
                g.DrawString(dayText, count, tW, dayTextX, dayTextY);
                using var labelBrush = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
                g.DrawString("天", countLabel, labelBrush, heroRect.Right - 28, heroRect.Y + 46);
            }
            using var prefixBrush = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
            // The prefix is right-aligned in a 40 px box ending 4 px left of the number, so it
            // follows the number's measured width.
            g.DrawString(first.IsPast ? "已过" : "还有", countLabel, prefixBrush, new RectangleF(dayTextX - 44, heroRect.Y + 46, 40, 18), right);
        }
        // This hit entry is added only after the hero is drawn. It encodes the item Id so the
        // whole panel maps to editing that event.
        _hits.Add((heroRect, "event_edit:" + first.Item.Id));
        using var smallTitle = VelteRix.Prototype.Services.ZenithFontManager.Create(9.8f, FontStyle.Regular);
        using var smallDay = VelteRix.Prototype.Services.ZenithFontManager.Create(8.4f, FontStyle.Bold);
        int rowY = heroRect.Bottom + 6;
        // The loop starts at index 1 because index 0 is the hero, so at most two rows appear. It
        // also breaks early when a row would reach into the 30 px footer band.
        for (int i = 1; i < Math.Min(events.Count, 3); i++)
        {
            var item = events[i];
            var row = new Rectangle(rect.X + 10, rowY, rect.Width - 20, 26);
            if (row.Bottom > rect.Bottom - 30)
                break;
            if (IsHover(row))
                using (var path = ZenithGlassRenderer.CreateRoundedPath(row, 9))
                using (var b = new SolidBrush(Color.FromArgb(30, 255, 255, 255)))
                    g.FillPath(b, path);
            using (var accentBrush = new SolidBrush(GeniusDraw.Mix(Accent, Color.FromArgb(249, 168, 212), 0.5f)))
                g.FillEllipse(accentBrush, row.X + 12, row.Y + 10, 6, 6);
            string itemDay = item.IsToday ? "今天" : item.IsPast ? $"已过 {item.Days} 天" : $"{item.Days} 天";
            bool rowUrgent = !item.IsPast && !item.IsToday && item.Days < 3;
            // The pill width is the measured text plus 14 px. The title's width of row.Width - pw
            // - 40 ends its ellipsis before the pill.
            int pw = (int)g.MeasureString(itemDay, smallDay).Width + 14;
            var dayPill = new Rectangle(row.Right - pw - 6, row.Y + 3, pw, 20);
            using (var path = ZenithGlassRenderer.CreateCapsulePath(dayPill))
            using (var fb = new SolidBrush(rowUrgent ? Color.FromArgb(225, 239, 68, 68) : item.IsToday ? Color.FromArgb(220, 245, 158, 11) : Color.FromArgb(46, 255, 255, 255)))
                g.FillPath(fb, path);
            g.DrawString(itemDay, smallDay, tW, dayPill, center);
            g.DrawString(ZenithGlassRenderer.SanitizeGdiString(item.Item.Title), smallTitle, tSecondary, new Rectangle(row.X + 26, row.Y, row.Width - pw - 40, row.Height), left);
            _hits.Add((row, "event_edit:" + item.Item.Id));
            rowY += 28;
        }
        // The add row appears only when fewer than 3 events exist and its 26 px still fit above
        // the footer band. With 3 or more events the slots are full and no add row is offered.
        if (events.Count < 3 && rowY + 26 <= rect.Bottom - 30)
        {
            var addRow = new Rectangle(rect.X + 12, rowY, rect.Width - 24, 26);
            bool addHover = IsHover(addRow);
            using (var path = ZenithGlassRenderer.CreateRoundedPath(addRow, 9))
            using (var pen = new Pen(Color.FromArgb(addHover ? 170 : 90, 255, 255, 255), 1f) { DashStyle = DashStyle.Dash })
            {
                if (addHover)
                    using (var b = new SolidBrush(Color.FromArgb(26, 255, 255, 255))) g.FillPath(b, path);
                g.DrawPath(pen, path);
            }
            using var addText = VelteRix.Prototype.Services.ZenithFontManager.Create(8.8f, FontStyle.Regular);
            using var plusBrush = new SolidBrush(Color.FromArgb(addHover ? 240 : 190, 255, 255, 255));
            // The plus icon sits 44 px left of the row centre. The centred text box is shifted 8
            // px right so the icon and label read as one group.
            GeniusIcons.Draw(g, "plus", new RectangleF(addRow.X + addRow.Width / 2f - 44, addRow.Y + 9, 8, 8), Color.FromArgb(addHover ? 240 : 190, 255, 255, 255), 1.6f);
            g.DrawString("再添加一个", addText, plusBrush, new Rectangle(addRow.X + 8, addRow.Y, addRow.Width, addRow.Height), center);
            _hits.Add((addRow, "anniv_add"));
        }
        DrawFooterLink(g, rect, "open_anniversary", "查看全部");
    }

    /// <summary>
    /// Layout: a 36 px header ending in a hairline, then rows starting at rect.Y + 42 and advancing
    /// by rowH + 2 = 30 px. Each optional row that is shown pushes the rows below it down.
    /// </summary>
    private void DrawSystemInfo(Graphics g, Rectangle rect)
    {
        var settings = _manager.Settings;
        using var tW = new SolidBrush(Color.White);
        using var tL = new SolidBrush(Color.FromArgb(230, 255, 255, 255));
        using var tD = new SolidBrush(Color.FromArgb(170, 255, 255, 255));
        using var left = GeniusDraw.Left(true);
        using var right = GeniusDraw.Right();
        using var center = GeniusDraw.Center();

        using (var titleFont = VelteRix.Prototype.Services.ZenithFontManager.Create(10.5f, FontStyle.Bold))
            g.DrawString("天才猫 · 电脑状态", titleFont, tW, new Rectangle(rect.X + 18, rect.Y + 12, 200, 22), left);

        // There are two 24 px header buttons. The chevron at Right - 62 registers "sysinfo_dock",
        // and the dots at Right - 34 register "sysinfo_menu".
        var taskMgrRect = new Rectangle(rect.Right - 62, rect.Y + 11, 24, 22);
        bool tmHover = IsHover(taskMgrRect);
        if (tmHover) { using (var path = ZenithGlassRenderer.CreateCapsulePath(taskMgrRect)) using (var sb = new SolidBrush(Color.FromArgb(35, 255, 255, 255))) g.FillPath(sb, path); }
        {
            float tmDotCx = taskMgrRect.X + taskMgrRect.Width / 2f;
            float tmDotCy = taskMgrRect.Y + taskMgrRect.Height / 2f;
            using var pen = new Pen(tmHover ? Color.White : tL.Color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // Three points form a downward V centred in the button, 9 px wide, with rounded caps
            // and joins.
            g.DrawLines(pen, new[]
            {
                new PointF(tmDotCx - 4.5f, tmDotCy - 2f),
                new PointF(tmDotCx, tmDotCy + 2.5f),
                new PointF(tmDotCx + 4.5f, tmDotCy - 2f),
            });
        }
        _hits.Add((taskMgrRect, "sysinfo_dock"));

        var btnRect = new Rectangle(rect.Right - 34, rect.Y + 11, 24, 22);
        bool hover = IsHover(btnRect);
        if (hover)
        {
            using var path = ZenithGlassRenderer.CreateCapsulePath(btnRect);
            using var fill = new SolidBrush(Color.FromArgb(35, 255, 255, 255));
            g.FillPath(fill, path);
        }
        using (var titleFont = VelteRix.Prototype.Services.ZenithFontManager.Create(11f, FontStyle.Bold))
            g.DrawString("···", titleFont, hover ? tW : tL, btnRect, center);

        _hits.Add((btnRect, "sysinfo_menu"));
        DrawHairline(g, rect, rect.Y + 36);

        int y = rect.Y + 42;
        int rowH = 28;
        int barH = 7;
        int barW = 86;
        int labelW = 38;
        int sparkW = 76;
        int sparkH = 16;
        int x1 = rect.X + 18;
        int x2 = rect.Right - 18;

        using var smallFont = VelteRix.Prototype.Services.ZenithFontManager.Create(9f, FontStyle.Bold);
        using var valueFont = VelteRix.Prototype.Services.ZenithFontManager.CreateNumeric(9f, FontStyle.Bold);
        using var valueFontRight = VelteRix.Prototype.Services.ZenithFontManager.Create(8.5f, FontStyle.Regular);

        // The local function shares x1, labelW, the fonts and the brushes. It returns the load
        // colour so the CPU sparkline can match the bar.
        Color drawBarRow(int rowY, string label, float percent)
        {
            g.DrawString(label, smallFont, tL, new Rectangle(x1, rowY + 2, labelW, 20), left);
            var color = GetLoadColor(percent);
            var barRect = new Rectangle(x1 + labelW + 4, rowY + 8, barW, barH);
            DrawProgressBar(g, barRect, percent, color);
            // The percentage is rounded before it is truncated to int, so 42.6 shows as "43%".
            var valText = $"{(int)Math.Round(percent)}%";
            g.DrawString(valText, valueFont, tW, new Rectangle(barRect.Right + 6, rowY + 2, 38, 20), left);
            return color;
        }

        var cpuColor = drawBarRow(y, "CPU", SystemStatsService.Cpu);
        var cpuSparkRect = new Rectangle(x2 - sparkW, y + 4, sparkW, sparkH);
        // CPU history is scaled against a fixed maximum of 100, which matches its percentage
        // units.
        DrawSparkline(g, cpuSparkRect, SystemStatsService.CpuHistory, 100f, cpuColor);
        y += rowH + 2;
        drawBarRow(y, "内存", SystemStatsService.MemPercent);
        string memText = SystemStatsService.FormatBytesGb(SystemStatsService.MemUsed) + "/" + SystemStatsService.FormatBytesGb(SystemStatsService.MemTotal);
        g.DrawString(memText, valueFontRight, tD, new Rectangle(x2 - 90, y + 2, 90, 20), right);
        y += rowH + 2;

        if (settings.SystemInfoShowNet)
        {
            g.DrawString("网络", smallFont, tL, new Rectangle(x1, y + 2, labelW, 20), left);
            string down = "↓ " + SystemStatsService.FormatNetSpeed(SystemStatsService.NetDownBps);
            string up = "↑ " + SystemStatsService.FormatNetSpeed(SystemStatsService.NetUpBps);
            string combined = down + "  " + up;
            // The speed text's width ends exactly where the sparkline begins, so the two never
            // overlap.
            g.DrawString(combined, valueFontRight, tW, new Rectangle(x1 + labelW + 4, y + 3, x2 - sparkW - (x1 + labelW + 4), 20), left);
            var sparkRect = new Rectangle(x2 - sparkW, y + 4, sparkW, sparkH);
            float maxNet = 100f;
            // The scale is 100 when the history is empty, and otherwise the history peak with a
            // floor of 50, so light traffic is not stretched to full height. A peak of 20 scales
            // to 50, and a peak of 300 scales to 300.
            if (SystemStatsService.NetHistory.Count > 0) maxNet = Math.Max(50f, SystemStatsService.NetHistory.Max());
            var sparkColor = GeniusDraw.Mix(GeniusSkins.AccentColor, Color.Cyan, 0.4f);
            DrawSparkline(g, sparkRect, SystemStatsService.NetHistory, maxNet, sparkColor);
            y += rowH + 2;
        }

        if (settings.SystemInfoShowDisk)
        {
            // The hover highlight and the "sysinfo_disk" hit both use this full-width row
            // rectangle.
            var rowRect = new Rectangle(x1, y, x2 - x1, rowH);
            if (IsHover(rowRect))
            {
                using var path = ZenithGlassRenderer.CreateRoundedPath(rowRect, 6);
                using var sb = new SolidBrush(Color.FromArgb(24, 255, 255, 255));
                g.FillPath(sb, path);
            }
            g.DrawString("磁盘", smallFont, tL, new Rectangle(x1 + 2, y + 2, labelW, 20), left);
            var dfree = SystemStatsService.DiskFree;
            var dtotal = SystemStatsService.DiskTotal;
            string diskStr = "C: 剩 " + SystemStatsService.FormatBytesGb(dfree) + " / " + SystemStatsService.FormatBytesGb(dtotal);
            g.DrawString(diskStr, valueFontRight, tW, new Rectangle(x1 + labelW + 4, y + 3, 160, 20), left);
            // Used percent is (total - free) / total * 100, computed in double. A total of 0 gives
            // 0 and avoids a division by zero. For example, total 500 and free 125 give 75.
            float percent = dtotal > 0 ? (float)((double)(dtotal - dfree) / dtotal * 100) : 0;
            var barRect = new Rectangle(x2 - sparkW, y + 8, sparkW, barH);
            DrawProgressBar(g, barRect, percent, GetLoadColor(percent));
            _hits.Add((rowRect, "sysinfo_disk"));
            y += rowH + 2;
        }

        {
            var battery = SystemStatsService.BatteryPercent;
            // Battery text appears only when a value exists and the setting is on; otherwise the
            // line shows only the uptime.
            string tail = battery.HasValue && settings.SystemInfoShowBattery
                ? $"电池 {battery.Value}%{(SystemStatsService.Charging ? " 充电中" : "")} · {SystemStatsService.FormatUptime(SystemStatsService.Uptime)}"
                : SystemStatsService.FormatUptime(SystemStatsService.Uptime);
            var rowRect = new Rectangle(x1, y + 2, x2 - x1, 22);
            g.DrawString(tail, valueFontRight, tD, rowRect, left);
            // This entry covers the whole card and is added after every other entry, so it
            // overlaps the header buttons and the disk row.
            _hits.Add((new Rectangle(rect.X, rect.Y, rect.Width, rect.Height), "sysinfo_taskmgr"));
        }
    }
}
