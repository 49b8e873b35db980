/*
 * Draws the individual cards of a static workspace preview image with GDI+: a paged custom-box
 * card, a work card that switches between reminders and countdowns, a console of category tabs
 * with two buttons, a bottom tab strip over an item grid, and a folder-mapping card. Each method
 * receives a Graphics, a bounding rectangle and the fonts, string formats and colors chosen by the
 * caller, and places everything at fixed pixel offsets from that rectangle. Every card first
 * paints its background with DrawLightGlassPanel, then builds rounded shapes with GetRoundRectPath
 * and icons with DrawWorkspaceIcon. Text is fixed sample content apart from the custom-box title;
 * only the page numbers and the active tab name change what is highlighted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace VelteRix.Prototype.Services;

public static partial class ZenithPreviewGenerator
{
    /// <summary>
    /// Lays out a header row (icon, title, page badge, plus button), a divider, a fixed 4-column
    /// grid of eight boxes and a centered dot pager with arrows. Here page is 1-based, since dot d
    /// is highlighted when d == page - 1.
    /// </summary>
    private static void DrawPreviewCustomBoxCard(Graphics g, Rectangle rect, string title, int page, int totalPages, Font bold, Font small, Font tiny, StringFormat left, StringFormat center, Color accent, Color ink, Color muted, Color blue)
    {
        DrawLightGlassPanel(g, rect, Color.FromArgb(160, 255, 255, 255), Color.FromArgb(175, 255, 255, 255), 12, false);
        DrawWorkspaceIcon(g, new Rectangle(rect.X + 12, rect.Y + 9, 20, 20), "folder", accent, false);
        // The title box stops 110 px short of the width so it does not run under the 42 px badge
        // at Right - 72 or the 18 px plus button at Right - 26.
        g.DrawString(title, bold, new SolidBrush(ink), new Rectangle(rect.X + 36, rect.Y + 9, rect.Width - 110, 20), left);
        using (var pageBadge = GetRoundRectPath(new Rectangle(rect.Right - 72, rect.Y + 10, 42, 18), 6))
        using (var badgeFill = new SolidBrush(Color.FromArgb(210, 235, 242, 252)))
        using (var badgePen = new Pen(Color.FromArgb(140, 195, 220, 245), 1f))
        {
            g.FillPath(badgeFill, pageBadge);
            g.DrawPath(badgePen, pageBadge);
        }
        // Badge text is centered inside the same rectangle as the rounded badge path, so the two
        // stay aligned if the rectangle is moved.
        g.DrawString($"{page}/{totalPages} 盒", tiny, new SolidBrush(Color.FromArgb(37, 99, 235)), new Rectangle(rect.Right - 72, rect.Y + 10, 42, 18), center);
        var plusRect = new Rectangle(rect.Right - 26, rect.Y + 10, 18, 18);
        using (var plusPath = GetRoundRectPath(plusRect, 5))
        using (var plusFill = new SolidBrush(Color.FromArgb(180, 240, 244, 250)))
        {
            g.FillPath(plusFill, plusPath);
        }
        g.DrawString("+", small, new SolidBrush(Color.FromArgb(37, 99, 235)), plusRect, center);
        // The divider sits at Y + 34, the same height used by the work and console cards, so their
        // headers line up when drawn side by side.
        using var innerLine = new Pen(Color.FromArgb(60, 215, 217, 223), 1f);
        g.DrawLine(innerLine, rect.X + 8, rect.Y + 34, rect.Right - 8, rect.Y + 34);

        var boxes = new[] { "工作计划", "设计素材", "需求报表", "发布清单", "会议纪要", "开发脚本", "数据分析", "归档目录" };
        int cols = 4, startY = rect.Y + 39, padX = 6, gapX = 4;
        // Integer division spreads the width over four cells; for a 300 px card, (300 - 12 - 12) /
        // 4 = 69, and any remainder is left as extra space at the right.
        int itemW = (rect.Width - padX * 2 - gapX * (cols - 1)) / cols;
        int itemH = 58;
        for (int i = 0; i < boxes.Length; i++)
        {
            // Row and column come from the index; i = 5 gives row 1, column 1, so eight boxes fill
            // two rows stepped by itemH + 2 = 60 px.
            int r = i / cols, col = i % cols;
            var ir = new Rectangle(rect.X + padX + col * (itemW + gapX), startY + r * (itemH + 2), itemW, itemH);
            // The 24 px icon is centered horizontally in its cell, and even indices get the app
            // icon while odd ones get the file icon.
            DrawWorkspaceIcon(g, new Rectangle(ir.X + (itemW - 24) / 2, ir.Y + 2, 24, 24), i % 2 == 0 ? "app" : "file", blue, false);
            g.DrawString(boxes[i], tiny, new SolidBrush(ink), new Rectangle(ir.X + 1, ir.Y + 28, itemW - 2, 26), center);
        }

        int dotY = rect.Bottom - 18;
        int dotSize = 5, dotGap = 5;
        // At least three dots are drawn even when totalPages is 0 or 1; if page is 0 or larger
        // than numDots, no dot is highlighted.
        int numDots = Math.Max(3, totalPages);
        // Width of the dot row used for centering; with three dots it is 3 * 5 + 2 * 5 = 25, so
        // dotStartX = X + (Width - 25) / 2.
        int totalDotsW = numDots * dotSize + (numDots - 1) * dotGap;
        int dotStartX = rect.X + (rect.Width - totalDotsW) / 2;
        for (int d = 0; d < numDots; d++)
        {
            using var dotBrush = new SolidBrush(d == page - 1 ? Color.FromArgb(235, 37, 99, 235) : Color.FromArgb(80, 140, 160, 180));
            g.FillEllipse(dotBrush, dotStartX + d * (dotSize + dotGap), dotY, dotSize, dotSize);
        }
        // The arrows hang outside the dot row, 18 px left of the first dot and 4 px right of the
        // last, and move with it as numDots changes.
        using var hintFont = ZenithFontManager.Create(7.5f, FontStyle.Bold);
        using var hintBrush = new SolidBrush(Color.FromArgb(140, 37, 99, 235));
        g.DrawString("‹", hintFont, hintBrush, new Rectangle(dotStartX - 18, dotY - 5, 14, 14), center);
        g.DrawString("›", hintFont, hintBrush, new Rectangle(dotStartX + totalDotsW + 4, dotY - 5, 14, 14), center);
    }
    /// <summary>
    /// Draws a two-segment switch and one of two lists. Here page is 0-based: 0 highlights the left
    /// segment and shows reminders, 1 highlights the right segment; any value other than 0 shows
    /// the countdown list, and values other than 0 or 1 highlight neither segment.
    /// </summary>
    private static void DrawPreviewWorkCard(Graphics g, Rectangle rect, int page, Font bold, Font small, Font tiny, StringFormat left, StringFormat center, StringFormat right, Color accent, Color ink, Color muted, Color blue)
    {
        DrawLightGlassPanel(g, rect, Color.FromArgb(160, 255, 255, 255), Color.FromArgb(175, 255, 255, 255), 12, false);
        // Splits the width into two segments with 8 px margins and a 4 px gap; for width 300,
        // halfW = 140, the left segment spans 8 to 148 and the right 152 to 292.
        int halfW = (rect.Width - 20) / 2;
        var leftArea = new Rectangle(rect.X + 8, rect.Y + 7, halfW, 23);
        var rightArea = new Rectangle(rect.X + 12 + halfW, rect.Y + 7, halfW, 23);
        using (var lp = GetRoundRectPath(leftArea, 6))
        using (var lb = new SolidBrush(page == 0 ? Color.FromArgb(235, 37, 99, 235) : Color.FromArgb(140, 240, 244, 250)))
        { g.FillPath(lb, lp); g.DrawString("⏰ 时间提醒", tiny, page == 0 ? Brushes.White : new SolidBrush(muted), leftArea, center); }
        using (var rp = GetRoundRectPath(rightArea, 6))
        using (var rb = new SolidBrush(page == 1 ? Color.FromArgb(235, 37, 99, 235) : Color.FromArgb(140, 240, 244, 250)))
        { g.FillPath(rb, rp); g.DrawString("⏳ 倒计时", tiny, page == 1 ? Brushes.White : new SolidBrush(muted), rightArea, center); }

        using var innerLine = new Pen(Color.FromArgb(60, 215, 217, 223), 1f);
        g.DrawLine(innerLine, rect.X + 8, rect.Y + 34, rect.Right - 8, rect.Y + 34);
        if (page == 0)
        {
            // Each tuple is (time, text, done); a done item gets a filled green dot and muted
            // text, the others a hollow dot and ink text.
            var items = new[] { ("10:30", "猫爪早会与需求对齐", true), ("14:00", "核心收纳引擎交付评审", false), ("18:30", "同步备份并生成发布包", false) };
            int afY = rect.Y + 40;
            int beH = 38;
            for (int idx = 0; idx < items.Length; idx++)
            {
                // Rows are 38 px tall and stepped by 42, so the three rows end at Y + 162 and stay
                // above the add bar at Bottom - 26 on a tall enough card.
                var r = new Rectangle(rect.X + 8, afY + idx * (beH + 4), rect.Width - 16, beH);
                using var rp = GetRoundRectPath(r, 6);
                using var rFill = new SolidBrush(Color.FromArgb(140, 250, 252, 255));
                using var rPen = new Pen(Color.FromArgb(90, 220, 228, 240), 1f);
                g.FillPath(rFill, rp); g.DrawPath(rPen, rp);
                var timeBg = new Rectangle(r.X + 6, r.Y + 9, 44, 20);
                using (var tp = GetRoundRectPath(timeBg, 4)) using (var tb = new SolidBrush(Color.FromArgb(200, 235, 244, 255))) { g.FillPath(tb, tp); }
                g.DrawString(items[idx].Item1, tiny, new SolidBrush(Color.FromArgb(37, 99, 235)), timeBg, center);
                g.DrawString(items[idx].Item3 ? "●" : "○", small, new SolidBrush(items[idx].Item3 ? Color.FromArgb(16, 185, 129) : muted), new Rectangle(r.X + 54, r.Y + 9, 16, 20), center);
                g.DrawString(items[idx].Item2, tiny, new SolidBrush(items[idx].Item3 ? muted : ink), new Rectangle(r.X + 72, r.Y + 9, r.Width - 76, 20), left);
            }
            // The add bar is pinned 26 px above the bottom edge, independent of how many rows are
            // drawn above it.
            var addRect = new Rectangle(rect.X + 8, rect.Bottom - 26, rect.Width - 16, 20);
            using (var ap = GetRoundRectPath(addRect, 5))
            using (var ab = new SolidBrush(Color.FromArgb(22, 37, 99, 235)))
            using (var ap2 = new Pen(Color.FromArgb(110, 37, 99, 235), 1f))
            {
                g.FillPath(ab, ap); g.DrawPath(ap2, ap);
                g.DrawString("+ 添加时间提醒 (滚轮切换倒计时)", tiny, new SolidBrush(Color.FromArgb(37, 99, 235)), addRect, center);
            }
        }
        else
        {
            // Each tuple is (remaining time shown in the badge, event title, target date appended
            // after the label).
            var tasks = new[] { ("3天", "V1.8.21 全功能正式发布", "10月5日"), ("12天", "团队季度复盘大会", "10月14日") };
            int bppY = rect.Y + 42;
            int bppH = 54;
            for (int idx = 0; idx < tasks.Length; idx++)
            {
                // Countdown rows are taller (54 px, stepped by 60) to fit a title line at +8 and a
                // date line at +28 beside the 48 x 34 badge.
                var r = new Rectangle(rect.X + 8, bppY + idx * (bppH + 6), rect.Width - 16, bppH);
                using var rp = GetRoundRectPath(r, 6);
                using var rFill = new SolidBrush(Color.FromArgb(140, 250, 252, 255));
                using var rPen = new Pen(Color.FromArgb(90, 220, 228, 240), 1f);
                g.FillPath(rFill, rp); g.DrawPath(rPen, rp);
                var badgeRect = new Rectangle(r.X + 8, r.Y + 10, 48, 34);
                using (var bp = GetRoundRectPath(badgeRect, 6)) using (var bb = new SolidBrush(Color.FromArgb(235, 37, 99, 235))) g.FillPath(bb, bp);
                g.DrawString(tasks[idx].Item1, small, Brushes.White, badgeRect, center);
                g.DrawString(tasks[idx].Item2, small, new SolidBrush(ink), new Rectangle(r.X + 62, r.Y + 8, r.Width - 66, 20), left);
                g.DrawString("目标日期: " + tasks[idx].Item3, tiny, new SolidBrush(muted), new Rectangle(r.X + 62, r.Y + 28, r.Width - 66, 16), left);
            }
            var addRect = new Rectangle(rect.X + 8, rect.Bottom - 26, rect.Width - 16, 20);
            using (var ap = GetRoundRectPath(addRect, 5))
            using (var ab = new SolidBrush(Color.FromArgb(22, 37, 99, 235)))
            using (var ap2 = new Pen(Color.FromArgb(110, 37, 99, 235), 1f))
            {
                g.FillPath(ab, ap); g.DrawPath(ap2, ap);
                g.DrawString("+ 新建倒计时 (滚轮切换提醒)", tiny, new SolidBrush(Color.FromArgb(37, 99, 235)), addRect, center);
            }
        }
    }
    /// <summary>
    /// Draws six category tabs in a two-column, three-row grid, then two buttons and a hint line. A
    /// tab is highlighted when activeTab equals its label ignoring case, including the "+" tab.
    /// </summary>
    private static void DrawPreviewFeatureConsoleCard(Graphics g, Rectangle rect, string activeTab, Font bold, Font small, Font tiny, StringFormat left, StringFormat center, Color accent, Color ink, Color muted, Color blue)
    {
        DrawLightGlassPanel(g, rect, Color.FromArgb(160, 255, 255, 255), Color.FromArgb(175, 255, 255, 255), 12, false);
        DrawWorkspaceIcon(g, new Rectangle(rect.X + 12, rect.Y + 9, 20, 20), "settings", blue, false);
        g.DrawString("整理控制台", bold, new SolidBrush(ink), new Rectangle(rect.X + 36, rect.Y + 9, rect.Width - 100, 20), left);
        g.DrawString("联动下方", tiny, new SolidBrush(Color.FromArgb(37, 99, 235)), new Rectangle(rect.Right - 58, rect.Y + 11, 48, 16), center);

        using var innerLine = new Pen(Color.FromArgb(60, 215, 217, 223), 1f);
        g.DrawLine(innerLine, rect.X + 8, rect.Y + 34, rect.Right - 8, rect.Y + 34);

        var tabs = new[] { "程序", "文件夹", "文档", "图片", "网站", "+ 新建盒子" };
        int padX = 8, startY = rect.Y + 40, gapX = 5;
        // Two columns share the width minus padding and one gap; for width 300, (300 - 16 - 5) / 2
        // = 139.
        int tabW = (rect.Width - padX * 2 - gapX) / 2;
        int tabH = 26;
        for (int i = 0; i < tabs.Length; i++)
        {
            // Here r holds the column (i % 2) and c the row (i / 2); i = 3 lands in column 1, row
            // 1, and gapX also serves as the vertical gap.
            int r = i % 2, c = i / 2;
            var tr = new Rectangle(rect.X + padX + r * (tabW + gapX), startY + c * (tabH + gapX), tabW, tabH);
            bool active = string.Equals(activeTab, tabs[i], StringComparison.OrdinalIgnoreCase);
            using (var tp = GetRoundRectPath(tr, 6))
            {
                if (active)
                {
                    using var ab = new SolidBrush(Color.FromArgb(235, 37, 99, 235));
                    g.FillPath(ab, tp);
                    g.DrawString(tabs[i], tiny, Brushes.White, tr, center);
                }
                else
                {
                    using var tb = new SolidBrush(Color.FromArgb(140, 255, 255, 255));
                    using var tpen = new Pen(Color.FromArgb(90, 180, 200, 225), 1f);
                    g.FillPath(tb, tp);
                    g.DrawPath(tpen, tp);
                    // An inactive tab whose label starts with "+" is drawn in blue to set it apart
                    // from the category tabs.
                    g.DrawString(tabs[i], tiny, new SolidBrush(tabs[i].StartsWith("+") ? Color.FromArgb(37, 99, 235) : ink), tr, center);
                }
            }
        }

        // The buttons sit below the three tab rows: startY + 3 * (26 + 5) + 4 = startY + 97.
        int btnY = startY + 3 * (tabH + gapX) + 4;
        var selBtn = new Rectangle(rect.X + padX, btnY, tabW, 28);
        using (var sp = GetRoundRectPath(selBtn, 6))
        using (var sb = new SolidBrush(Color.FromArgb(230, 238, 246, 255)))
        using (var spw = new Pen(Color.FromArgb(110, 37, 99, 235), 1f))
        {
            g.FillPath(sb, sp); g.DrawPath(spw, sp);
            DrawWorkspaceIcon(g, new Rectangle(selBtn.X + 6, selBtn.Y + 6, 16, 16), "tidy", accent, false);
            g.DrawString("一键整理", tiny, new SolidBrush(Color.FromArgb(37, 99, 235)), new Rectangle(selBtn.X + 24, selBtn.Y + 1, selBtn.Width - 26, selBtn.Height - 2), left);
        }

        // The second button starts at the same x as the right tab column, so both buttons align
        // with the grid above.
        var manBtn = new Rectangle(rect.X + padX + tabW + gapX, btnY, tabW, 28);
        using (var mp = GetRoundRectPath(manBtn, 6))
        using (var mb = new SolidBrush(Color.FromArgb(140, 255, 255, 255)))
        using (var mpw = new Pen(Color.FromArgb(90, 180, 200, 225), 1f))
        {
            g.FillPath(mb, mp); g.DrawPath(mpw, mp);
            DrawWorkspaceIcon(g, new Rectangle(manBtn.X + 6, manBtn.Y + 6, 16, 16), "settings", muted, false);
            g.DrawString("快捷键", tiny, new SolidBrush(ink), new Rectangle(manBtn.X + 24, manBtn.Y + 1, manBtn.Width - 26, manBtn.Height - 2), left);
        }

        // The hint is pinned 24 px above the bottom edge regardless of how much room the tabs and
        // buttons used.
        var hintRect = new Rectangle(rect.X + padX, rect.Bottom - 24, rect.Width - padX * 2, 18);
        g.DrawString("⚡ 分类直达联动下方横向收纳盒", tiny, new SolidBrush(muted), hintRect, center);
    }
    /// <summary>
    /// Draws a row of tabs sized to their measured text, a right-aligned item counter, a divider
    /// and a 4 x 4 grid of items whose row height stretches to fill the panel.
    /// </summary>
    private static void DrawPreviewBottomOrganizedBox(Graphics g, Rectangle rect, string activeTab, Font sectionFont, Font small, Font tiny, StringFormat left, StringFormat center, StringFormat right, Color accent, Color ink, Color muted, Color blue)
    {
        DrawLightGlassPanel(g, rect, Color.FromArgb(146, 252, 255, 255), Color.FromArgb(178, 255, 255, 255), 12, false);

        var tabs = new[] { "程序", "文件夹", "文档", "图片", "网站", "自定义收纳盒 1", "+" };
        int tabX = rect.X + 12, tabY = rect.Y + 8, tabH = 22;
        foreach (var tab in tabs)
        {
            // "+" is fixed at 24 px; other tabs take the measured text width plus 14 px of
            // padding, never below 46. A label measuring 30 px therefore gets 46, and one
            // measuring 50 gets 64.
            int tabW = tab == "+" ? 24 : Math.Max(46, (int)g.MeasureString(tab, tiny).Width + 14);
            var tr = new Rectangle(tabX, tabY, tabW, tabH);
            // Only a label present in this list can be highlighted; a value such as "+ 新建盒子" from
            // the console card matches no tab here, so none is drawn active.
            bool active = string.Equals(tab, activeTab, StringComparison.OrdinalIgnoreCase);
            using (var tp = GetRoundRectPath(tr, 6))
            {
                if (active)
                {
                    using var ab = new SolidBrush(Color.FromArgb(235, 37, 99, 235));
                    g.FillPath(ab, tp);
                    g.DrawString(tab, tiny, Brushes.White, tr, center);
                }
                else
                {
                    using var tb = new SolidBrush(Color.FromArgb(160, 245, 248, 255));
                    using var tpen = new Pen(Color.FromArgb(80, 200, 215, 235), 1f);
                    g.FillPath(tb, tp);
                    g.DrawPath(tpen, tp);
                    g.DrawString(tab, tiny, new SolidBrush(tab == "+" ? Color.FromArgb(37, 99, 235) : muted), tr, center);
                }
            }
            // Tabs are laid out left to right by advancing x with a 6 px gap; the x position is
            // not checked against the panel width.
            tabX += tabW + 6;
        }
        // The counter is right-aligned in a 166 px box ending 14 px inside the right edge, on the
        // same line as the tabs.
        g.DrawString("92 个项目 · 第 1 / 6 页   ‹  ›", tiny, new SolidBrush(muted), new Rectangle(rect.Right - 180, tabY + 2, 166, 18), right);

        using var innerLine = new Pen(Color.FromArgb(50, 205, 218, 230), 1f);
        g.DrawLine(innerLine, rect.X + 8, tabY + tabH + 6, rect.Right - 8, tabY + tabH + 6);
        var items = new[] { ("Google Chrome", "程序"), ("Visual Studio Code", "程序"), ("Adobe Photoshop", "程序"), ("微信", "程序"), ("剪映专业版", "程序"), ("Kimi 智能助手", "程序"), ("LosslessCut 极速剪辑", "程序"), ("Microsoft Edge", "程序"), ("Telegram 桌面端", "程序"), ("Everything 全盘搜索", "程序"), ("FastCopy 拷贝加速", "程序"), ("网易云音乐", "程序"), ("百度网盘客户端", "程序"), ("阿里云盘小白羊", "程序"), ("WeGame 游戏平台", "程序"), ("Wise Hotkey 快捷键", "程序") };
        // The grid is fixed at 4 columns and 4 rows, so at most 16 items are shown.
        int cols = 4, rows = 4, padX = 12, gapX = 6, startY = tabY + tabH + 10;
        int itemW = (rect.Width - padX * 2 - gapX * (cols - 1)) / cols;
        // Row height fills the remaining height, never below 32; with a panel 200 px tall and
        // startY 40 px below the top, (200 - 40 - 10 - 18) / 4 = 33.
        int itemH = Math.Max(32, (rect.Height - (startY - rect.Y) - 10 - gapX * (rows - 1)) / rows);
        // Math.Min keeps the loop inside the 16 grid cells even if the item list grows longer.
        for (int i = 0; i < Math.Min(items.Length, cols * rows); i++)
        {
            int r = i / cols, c = i % cols;
            var ir = new Rectangle(rect.X + padX + c * (itemW + gapX), startY + r * (itemH + gapX), itemW, itemH);
            using var ip = GetRoundRectPath(ir, 6);
            using var ib = new SolidBrush(Color.FromArgb(130, 255, 255, 255));
            using var ipen = new Pen(Color.FromArgb(90, 218, 224, 233), 1f);
            g.FillPath(ib, ip); g.DrawPath(ipen, ip);
            // The 18 px icon is centered vertically in the cell, so it follows the stretched row
            // height.
            DrawWorkspaceIcon(g, new Rectangle(ir.X + 8, ir.Y + (itemH - 18) / 2, 18, 18), "app", blue, false);
            // The name line (top + 2) and the category line (top + 17) stay at fixed offsets, so
            // taller cells gain space only below the text.
            g.DrawString(items[i].Item1, small, new SolidBrush(ink), new Rectangle(ir.X + 30, ir.Y + 2, ir.Width - 34, 15), left);
            g.DrawString(items[i].Item2, tiny, new SolidBrush(muted), new Rectangle(ir.X + 30, ir.Y + 17, ir.Width - 34, 13), left);
        }
    }
    /// <summary>
    /// Draws a title, a subtitle and three icon rows 27 px apart starting at Y + 58; the third row
    /// is drawn in the accent color and the first two in a fixed gray-blue and muted text.
    /// </summary>
    private static void DrawMappingCard(Graphics g, Rectangle rect, Font body, Font bold, Font small, StringFormat left, Color accent, Color ink, Color muted)
    {
        DrawLightGlassPanel(g, rect, Color.FromArgb(160, 255, 255, 255), Color.FromArgb(175, 255, 255, 255), 12, false);
        g.DrawString("映射文件夹", bold, new SolidBrush(ink), new Rectangle(rect.X + 13, rect.Y + 10, rect.Width - 26, 20), left);
        g.DrawString("把本地目录放进工作台", small, new SolidBrush(muted), new Rectangle(rect.X + 13, rect.Y + 31, rect.Width - 26, 16), left);
        var mapItems = new[] { "本地目录", "桌面入口", "添加映射" };
        var mapIcons = new[] { "folder", "mapped", "plus" };
        for (int i = 0; i < mapItems.Length; i++)
        {
            int y = rect.Y + 58 + i * 27;
            DrawWorkspaceIcon(g, new Rectangle(rect.X + 14, y + 3, 18, 18), mapIcons[i], i == 2 ? accent : Color.FromArgb(102, 151, 174), false);
            // Text starts 27 px past the icon column at X + 14, and its width subtracts both 14 px
            // margins and that offset so it ends 14 px inside the right edge.
            g.DrawString(mapItems[i], small, new SolidBrush(i == 2 ? accent : muted), new Rectangle(rect.X + 14 + 27, y, rect.Width - 14 - 14 - 27, 24), left);
        }
    }

}
