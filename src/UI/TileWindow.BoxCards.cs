/*
 * Paints two dashboard cards with GDI+: a custom storage-box card and a two-tab work card. The box
 * card shows a four-column icon grid of the box's items and, below it, a pager across all custom
 * boxes. The work card shows either time reminders or countdowns, depending on the active tab.
 * Both methods take the target Graphics, the card rectangle, fonts, formats and the current hover
 * point. They add every clickable area to the caller's actionRects list as a rectangle paired with
 * an action string such as open:<path>, custom_box_page:<n> or work_tab:<n>. GetDashboardItemTitle
 * supplies the label under each grid icon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using WeChatOcr;
using RapidOcrNet;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using Accessibility;
using VelteRix.Prototype.Assets;


namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
        /// <summary>
        /// Picks a grid label in three steps: a non-blank Title (sanitized for GDI), else the file
        /// name of FilePath, else a fixed "unnamed item" placeholder.
        /// </summary>
        private static string GetDashboardItemTitle(TileCustomItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.Title))
            {
                return ZenithGlassRenderer.SanitizeGdiString(item.Title);
            }

            if (!string.IsNullOrWhiteSpace(item.FilePath))
            {
                // Path.GetFileName can throw on a malformed path string, so the catch falls back
                // to showing the raw path instead of failing the paint.
                try
                {
                    return Path.GetFileName(item.FilePath) ?? item.FilePath;
                }
                catch
                {
                    return item.FilePath;
                }
            }

            return "未命名项目";
        }


        /// <summary>
        /// Draws one custom box as a card. The grid shows only the first page of box.Items, capped
        /// by how many rows fit. The footer pager uses pageIndex to mark which entry of
        /// allCustomBoxes is current. Hit areas for item cells, the prev/next arrows and the page
        /// dots go into actionRects in paint order.
        /// </summary>
        private void DrawWorkspaceCustomBoxCard(
            Graphics g,
            Rectangle rect,
            Color accent,
            Font bodyFont,
            Font smallFont,
            StringFormat left,
            StringFormat center,
            TileConfig box,
            IReadOnlyList<TileConfig> allCustomBoxes,
            int pageIndex,
            Point hoverPoint,
            List<(Rectangle Rect, string Action)> actionRects)
        {
            // Hover is worked out from hoverPoint on every paint, so the highlight only moves when
            // the card is repainted with a new point.
            bool isHover = rect.Contains(hoverPoint);
            // 状态驱动阴影悬浮
            DrawWorkspaceGlassPanel(g, rect, accent, isHover, false);

            var textMain = Color.FromArgb(15, 23, 42);

            // 1. 标题行 (20px 字体，左上角)
            DrawDashboardIcon(g, new Rectangle(rect.X + 12, rect.Y + 9, 20, 20), "folders", accent, false, false);

            string boxTitle = string.IsNullOrWhiteSpace(box.Title) ? "自定义收纳盒" : ZenithGlassRenderer.SanitizeGdiString(box.Title);
            // The title width reserves 96 px on the right, enough for the 42 px count capsule and
            // its margins.
            g.DrawString(boxTitle, bodyFont, new SolidBrush(textMain), new Rectangle(rect.X + 36, rect.Y + 9, rect.Width - 96, 20), left);

            // 绘制数量提示胶囊 (位于右上角)
            var countText = $"{box.Items.Count} 项";
            // The count capsule is anchored 54 px from the right edge, so it stays put however
            // wide the card is.
            var countRect = new Rectangle(rect.Right - 54, rect.Y + 10, 42, 18);
            using (var countPath = ZenithGlassRenderer.CreateRoundedPath(countRect, 7))
            using (var countBrush = new SolidBrush(Color.FromArgb(214, 236, 240, 250)))
            using (var countPen = new Pen(Color.FromArgb(145, 193, 202, 220), 1f))
            {
                g.FillPath(countBrush, countPath);
                g.DrawPath(countPen, countPath);
            }
            g.DrawString(countText, smallFont, new SolidBrush(Color.FromArgb(37, 99, 235)), countRect, center);

            // 2. 玻璃分割线
            using var dividerPen = new Pen(Color.FromArgb(60, 215, 217, 223), 1f);
            // The divider at Y+34 separates the header from the grid, which starts 4 px below it
            // at gridTop.
            g.DrawLine(dividerPen, rect.X + 8, rect.Y + 34, rect.Right - 8, rect.Y + 34);

            int cols = 4;
            int gridTop = rect.Y + 38;

            // 系统化留白布局
            int footerHeight = 24; // 预留左右切换区 + 较小分页圆点
            // The footer takes 24 px, and the grid is given at least 60 px even on a very short
            // card. The grid may then run into the footer.
            int availableGridHeight = Math.Max(60, rect.Bottom - gridTop - footerHeight);
            int margin = 6, gap = 4;
            // Cell width splits the inner width into four columns with 4 px gaps and never drops
            // below 48 px. Example: a 300 px card gives (300 - 12 - 12) / 4 = 69 px per cell.
            int cellWidth = Math.Max(48, (rect.Width - margin * 2 - gap * (cols - 1)) / cols);
            int cellHeight = 68;
            int rowGap = 2;
            // Rows are counted by stride (68 + 2), with the trailing gap added back, and there are
            // always at least two. Example: a 200 px tall card has 200 - 38 - 24 = 138 px of grid,
            // so (138 + 2) / 70 = 2 rows and 8 items per page.
            int visibleRows = Math.Max(2, (availableGridHeight + rowGap) / (cellHeight + rowGap));
            int capacityPerPage = cols * visibleRows;

            if (box.Items.Count == 0)
            {
                // 空状态优雅文字
                DrawWorkspaceEmptyState(g, new Rectangle(rect.X + 10, gridTop, rect.Width - 20, availableGridHeight),
                    accent, "暂无收纳项", "将桌面图标或文件拖入此处");
            }
            else
            {
                // Only the first capacityPerPage items are drawn. Items beyond that are counted in
                // the header capsule but get no cell or hit area.
                var pageItems = box.Items.Take(capacityPerPage).ToList();
                for (int itemIndex = 0; itemIndex < pageItems.Count; itemIndex++)
                {
                    // Items fill row by row: item index 5 with 4 columns lands in row 1, column 1.
                    int row = itemIndex / cols;
                    int col = itemIndex % cols;
                    var cellRect = new Rectangle(rect.X + margin + col * (cellWidth + gap),
                                                   gridTop + row * (cellHeight + rowGap),
                                                   cellWidth, cellHeight);

                    bool isCellHover = cellRect.Contains(hoverPoint);

                    // 霓虹悬停背颈绘制
                    if (isCellHover)
                    {
                        using var hPath = ZenithGlassRenderer.CreateRoundedPath(cellRect, 6);
                        using var hBrush = new SolidBrush(Color.FromArgb(45, accent));
                        using var hPen = new Pen(Color.FromArgb(120, accent), 1f);
                        g.FillPath(hBrush, hPath);
                        g.DrawPath(hPen, hPath);
                    }

                    // 绘制图标 (34x34，水平居中)
                    var iconSize = 34;
                    // The 34 px icon sits centred in the cell 3 px from its top. The two-line
                    // title area below starts at Y+39.
                    var iconRect = new Rectangle(cellRect.X + (cellRect.Width - iconSize) / 2, cellRect.Y + 3, iconSize, iconSize);
                    DrawDashboardNativeIcon(g, iconRect, pageItems[itemIndex].FilePath, pageItems[itemIndex].IsDirectory, accent, pageItems[itemIndex].Title);

                    // 绘制项目标题
                    var itemTitle = GetDashboardItemTitle(pageItems[itemIndex]);
                    var textRect = new Rectangle(cellRect.X + 1, cellRect.Y + 39, cellRect.Width - 2, 26);
                    using var itemBrush = new SolidBrush(isCellHover ? Color.FromArgb(15, 23, 42) : Color.FromArgb(51, 65, 85));

                    g.DrawString(itemTitle, smallFont, itemBrush, textRect, center);

                    // Items without a FilePath are still drawn but get no action, so clicking them
                    // produces nothing in actionRects.
                    string action = !string.IsNullOrWhiteSpace(pageItems[itemIndex].FilePath)
                        ? $"open:{pageItems[itemIndex].FilePath}"
                        : "";

                    if (!string.IsNullOrEmpty(action))
                    {
                        actionRects.Add((cellRect, action));
                    }
                }
            }

            // =========================================================
            // 绘制自定义收纳盒统一分页控制区
            // =========================================================
            int total = allCustomBoxes.Count;
            // Clamping keeps the highlighted dot in range. Math.Max guards the upper bound when
            // the list is empty, because Math.Clamp throws if max is below min.
            int activeIdx = Math.Clamp(pageIndex, 0, Math.Max(0, total - 1));
            int indicatorY = rect.Bottom - 18;

            // The pager appears only when more than one box exists. With one box or none, the
            // footer shows a drag-and-drop hint instead.
            if (total > 1)
            {
                // 左切换框
                var leftBtn = new Rectangle(rect.X + 6, indicatorY - 2, 16, 16);
                // The previous arrow is drawn and made clickable only when the active box is not
                // the first.
                if (activeIdx > 0)
                {
                    g.DrawString("‹", smallFont, new SolidBrush(Color.FromArgb(180, accent)), leftBtn, center);
                    actionRects.Add((leftBtn, $"custom_box_prev"));
                }

                // 中心分页小圆点 (可点击)
                int dotSize = 6, dotGap = 5;
                // The dot row's width is its dots plus the gaps between them. Example: 3 boxes
                // give 3 * 6 + 2 * 5 = 28 px, centred in the card.
                int totalDotsWidth = total * dotSize + (total - 1) * dotGap;
                int startX = rect.X + (rect.Width - totalDotsWidth) / 2;

                for (int i = 0; i < total; i++)
                {
                    bool isActive = (i == activeIdx);
                    // Each dot's hit area is 12 by 12 px, centred on the 6 px dot, which makes
                    // small dots easier to click.
                    var dotRect = new Rectangle(startX + i * (dotSize + dotGap) - 3, indicatorY - 3, dotSize + 6, dotSize + 6);

                    // The active box is drawn as a 12 by 6 px rounded pill, shifted 3 px left,
                    // instead of a round dot. Inactive dots create no path, and a null resource in
                    // a using statement is simply not disposed.
                    using (var dotPath = isActive ? ZenithGlassRenderer.CreateRoundedPath(new Rectangle(startX + i * (dotSize + dotGap) - 3, indicatorY, dotSize + 6, dotSize), 3) : null)
                    using (var dotBrush = new SolidBrush(isActive ? Color.FromArgb(235, 79, 70, 229) : Color.FromArgb(80, 140, 160, 180)))
                    {
                        if (isActive && dotPath != null)
                            g.FillPath(dotBrush, dotPath);
                        else
                            g.FillEllipse(dotBrush, startX + i * (dotSize + dotGap), indicatorY, dotSize, dotSize);

                        // Every dot, including the active one, adds a custom_box_page action
                        // carrying its zero-based index.
                        actionRects.Add((dotRect, $"custom_box_page:{i}"));
                    }
                }

                // 右切换框
                var rightBtn = new Rectangle(rect.Right - 22, indicatorY - 2, 16, 16);
                // The next arrow appears only when the active box is not the last.
                if (activeIdx < total - 1)
                {
                    g.DrawString("›", smallFont, new SolidBrush(Color.FromArgb(180, accent)), rightBtn, center);
                    actionRects.Add((rightBtn, $"custom_box_next"));
                }

                // 底部页码提示
                g.DrawString($"{activeIdx + 1}/{total}", smallFont, new SolidBrush(Color.FromArgb(140, 150, 165)),
                    new Rectangle(rect.Right - 54, indicatorY - 2, 28, 16), center);
            }
            else
            {
                // 单盒时直接给出极简提示
                g.DrawString("拖拽文件可放入此盒", smallFont, new SolidBrush(Color.FromArgb(120, 140, 160)),
                    new Rectangle(rect.X + 10, indicatorY - 2, rect.Width - 20, 16), center);
            }
        }

        /// <summary>
        /// Draws the work card. activePage selects the tab: 0 shows up to four time reminders and
        /// any other value shows up to three countdowns. Both tabs end with an add button. When no
        /// items match the selected tab, built-in sample entries are drawn so the card is never
        /// empty.
        /// </summary>
        private void DrawWorkspaceWorkCard(
            Graphics g,
            Rectangle rect,
            Color accent,
            Font bodyFont,
            Font smallFont,
            StringFormat left,
            StringFormat center,
            StringFormat right,
            int activePage,
            List<TileCustomItem> allItems,
            Point hoverPoint,
            List<(Rectangle Rect, string Action)> actionRects)
        {
            bool isHover = rect.Contains(hoverPoint);
            DrawWorkspaceGlassPanel(g, rect, accent, isHover, false);

            var textMain = Color.FromArgb(15, 23, 42);

            // 1. 标题 "工作"
            DrawDashboardIcon(g, new Rectangle(rect.X + 12, rect.Y + 9, 20, 20), "task", accent, false, false);
            // The fixed 44 px title width only fits the short two-character heading.
            g.DrawString("工作", bodyFont, new SolidBrush(textMain), new Rectangle(rect.X + 36, rect.Y + 9, 44, 20), left);

            // 2. 右侧双Tab胶囊 (时间提醒 / 倒计时)
            int tabHeight = 22;
            // The two tab capsules are placed right to left from the card's edge: 146 and 74 px
            // in, 68 and 62 px wide, leaving a 4 px gap between them.
            var tab1Rect = new Rectangle(rect.Right - 146, rect.Y + 8, 68, tabHeight); // 时间提醒
            var tab2Rect = new Rectangle(rect.Right - 74, rect.Y + 8, 62, tabHeight);  // 倒计时

            // A value other than 0 or 1 highlights neither tab, although the content below still
            // takes the countdown branch.
            bool isTab1Active = activePage == 0;
            bool isTab2Active = activePage == 1;

            // 绘制时间提醒 Tab
            using (var t1Path = ZenithGlassRenderer.CreateRoundedPath(tab1Rect, 6))
            {
                if (isTab1Active)
                {
                    using (var activeBrush = new SolidBrush(Color.FromArgb(235, 37, 99, 235)))
                    {
                        g.FillPath(activeBrush, t1Path);
                        g.DrawString("时间提醒", smallFont, Brushes.White, tab1Rect, center);
                    }
                }
                else
                {
                    // Inactive tabs get a faint fill only while the pointer is over them. The
                    // active tab keeps its solid colour regardless of hover.
                    if (tab1Rect.Contains(hoverPoint))
                    {
                        using (var hoverBrush = new SolidBrush(Color.FromArgb(140, 235, 242, 252)))
                            g.FillPath(hoverBrush, t1Path);
                    }
                    g.DrawString("时间提醒", smallFont, new SolidBrush(Color.FromArgb(100, 116, 139)), tab1Rect, center);
                }
            }
            // Both tabs are always clickable, including the one already active.
            actionRects.Add((tab1Rect, "work_tab:0"));

            // 绘制倒计时 Tab
            using (var t2Path = ZenithGlassRenderer.CreateRoundedPath(tab2Rect, 6))
            {
                if (isTab2Active)
                {
                    using (var activeBrush = new SolidBrush(Color.FromArgb(235, 79, 70, 229)))
                    {
                        g.FillPath(activeBrush, t2Path);
                        g.DrawString("倒计时", smallFont, Brushes.White, tab2Rect, center);
                    }
                }
                else
                {
                    if (tab2Rect.Contains(hoverPoint))
                    {
                        using (var hoverBrush = new SolidBrush(Color.FromArgb(140, 235, 242, 252)))
                            g.FillPath(hoverBrush, t2Path);
                    }
                    g.DrawString("倒计时", smallFont, new SolidBrush(Color.FromArgb(100, 116, 139)), tab2Rect, center);
                }
            }
            actionRects.Add((tab2Rect, "work_tab:1"));

            // 3. 分割线
            using var dividerPen = new Pen(Color.FromArgb(60, 215, 217, 223), 1f);
            g.DrawLine(dividerPen, rect.X + 8, rect.Y + 34, rect.Right - 8, rect.Y + 34);

            // Content starts 4 px below the divider, matching the box card's grid top.
            int contentTop = rect.Y + 38;

            // 4. 根据二级 Tab 渲染主体内容
            if (activePage == 0)
            {
                // ================= 时间提醒 Tab =================
                var reminders = allItems.Where(it => it.ReminderEnabled || it.ReminderTime.HasValue || it.Tag == "日程提醒" || it.ItemType == TodoItemType.Normal)
                                        .Take(4).ToList();

                // The three sample reminders exist only for this paint. They are set for today at
                // 09:30, 14:00 and 17:30, and their rem_ ids still produce check actions.
                if (reminders.Count == 0)
                {
                    reminders.Add(new TileCustomItem { Id = "rem_1", Title = "晨会沟通与工作推进", ReminderTime = DateTime.Today.AddHours(9).AddMinutes(30), ReminderEnabled = true });
                    reminders.Add(new TileCustomItem { Id = "rem_2", Title = "核心方案评审与发布", ReminderTime = DateTime.Today.AddHours(14), ReminderEnabled = true });
                    reminders.Add(new TileCustomItem { Id = "rem_3", Title = "代码交付与每日总结", ReminderTime = DateTime.Today.AddHours(17).AddMinutes(30), ReminderEnabled = true });
                }

                int rowH = 32;
                for (int i = 0; i < Math.Min(4, reminders.Count); i++)
                {
                    var rem = reminders[i];
                    // Rows use a 34 px stride (32 + 2), so four rows take 134 px below contentTop.
                    int rowY = contentTop + i * (rowH + 2);
                    var rowRect = new Rectangle(rect.X + 8, rowY, rect.Width - 16, rowH);
                    bool isRowHover = rowRect.Contains(hoverPoint);

                    using (var rowPath = ZenithGlassRenderer.CreateRoundedPath(rowRect, 6))
                    using (var rowBrush = new SolidBrush(isRowHover ? Color.FromArgb(140, 235, 243, 253) : Color.FromArgb(70, 255, 255, 255)))
                    {
                        g.FillPath(rowBrush, rowPath);
                    }

                    // 复选框圆圈
                    var checkRect = new Rectangle(rowRect.X + 6, rowRect.Y + 7, 18, 18);
                    // The paw checkbox shows hover only when the pointer is inside both the row
                    // and the checkbox itself. Its action carries the item Id.
                    PrireNorIconBuilder.DrawCatPaw(g, checkRect, rem.IsCompleted, isRowHover && checkRect.Contains(hoverPoint), accent);
                    actionRects.Add((checkRect, $"work_reminder_check:{rem.Id}"));

                    // 时间段胶囊
                    string timeStr = rem.ReminderTime?.ToString("HH:mm") ?? "今天";
                    // The time capsule starts 28 px into the row, just past the 18 px checkbox.
                    // Its width comes from V3TimeBox.
                    var timeRect = new Rectangle(rowRect.X + 10 + 18, rowRect.Y + 6, V3TimeBox, 20);
                    using (var timePath = ZenithGlassRenderer.CreateRoundedPath(timeRect, 5))
                    using (var timeBrush = new SolidBrush(Color.FromArgb(30, accent)))
                    {
                        g.FillPath(timeBrush, timePath);
                    }
                    g.DrawString(timeStr, smallFont, new SolidBrush(accent), timeRect, center);

                    // 事件标题
                    var titleRect = new Rectangle(rowRect.X + 76, rowRect.Y + 1, rowRect.Width - 80, rowRect.Height - 2);
                    var rowTextCol = rem.IsCompleted ? Color.FromArgb(140, 150, 165) : Color.FromArgb(30, 41, 59);
                    g.DrawString(ZenithGlassRenderer.SanitizeGdiString(rem.Title), smallFont, new SolidBrush(rowTextCol), titleRect, left);

                    // 如果已完成，绘制删除线
                    if (rem.IsCompleted)
                    {
                        using (var strikePen = new Pen(Color.FromArgb(140, 150, 165), 1.2f))
                        {
                            // The strike-through runs across the vertical middle of the row and is
                            // capped at 120 px, so it does not cover the full title width on wide
                            // cards.
                            g.DrawLine(strikePen, titleRect.X, rowRect.Y + rowRect.Height / 2,
                                       titleRect.X + Math.Min(120, titleRect.Width), rowRect.Y + rowRect.Height / 2);
                        }
                    }
                }

                // 底部添加时间提醒按钮
                var addBtn1 = new Rectangle(rect.X + 10, rect.Bottom - 24, rect.Width - 20, 20);
                bool isAddHover = addBtn1.Contains(hoverPoint);
                using (var addPath = ZenithGlassRenderer.CreateRoundedPath(addBtn1, 6))
                using (var addBrush = new SolidBrush(isAddHover ? Color.FromArgb(40, accent) : Color.FromArgb(16, accent)))
                {
                    g.FillPath(addBrush, addPath);
                }
                g.DrawString("+ 添加时间提醒", smallFont, new SolidBrush(accent), addBtn1, center);
                actionRects.Add((addBtn1, "work_add_reminder"));
            }
            else
            {
                // ================= 倒计时 Tab =================
                var countdowns = allItems.Where(it => it.ItemType == TodoItemType.Countdown || it.ItemType == TodoItemType.Daily || it.Tag == "⏳ 倒数" || it.TargetDate.HasValue)
                                         .Take(3).ToList();

                if (countdowns.Count == 0)
                {
                    // The sample countdowns fall 5 and 18 days from today, plus January 1 of next
                    // year. Like the reminder samples, they are built fresh on each paint.
                    countdowns.Add(new TileCustomItem { Title = "效率新版全量上线", TargetDate = DateTime.Today.AddDays(5), ItemType = TodoItemType.Countdown });
                    countdowns.Add(new TileCustomItem { Title = "季度项目架构复盘", TargetDate = DateTime.Today.AddDays(18), ItemType = TodoItemType.Countdown });
                    countdowns.Add(new TileCustomItem { Title = "跨年年度目标对齐", TargetDate = new DateTime(DateTime.Today.Year + 1, 1, 1), ItemType = TodoItemType.Countdown });
                }

                int cardH = 40;
                for (int i = 0; i < Math.Min(3, countdowns.Count); i++)
                {
                    var cd = countdowns[i];
                    // Cards use a 46 px stride (40 + 6), so three cards take 132 px.
                    int cardY = contentTop + i * (cardH + 6);
                    var cardRect = new Rectangle(rect.X + 8, cardY, rect.Width - 16, cardH);
                    bool isCardHover = cardRect.Contains(hoverPoint);

                    using (var cdPath = ZenithGlassRenderer.CreateRoundedPath(cardRect, 8))
                    using (var cdBrush = new SolidBrush(isCardHover ? Color.FromArgb(180, 235, 242, 252) : Color.FromArgb(90, 255, 255, 255)))
                    using (var cdBorder = new Pen(Color.FromArgb(isCardHover ? 140 : 80, accent), 1f))
                    {
                        g.FillPath(cdBrush, cdPath);
                        g.DrawPath(cdBorder, cdPath);
                    }

                    // 计算倒计时天数
                    var (days, _, isToday, isOverdue) = cd.GetCountdownInfo();
                    // The today flag wins over the overdue flag. An overdue item has a negative
                    // day count that is negated for display. Example: days = -2 reads as overdue
                    // by 2 days, while days = 7 reads "7 天".
                    string daysText = isToday ? "今天" : (isOverdue ? $"逾期{-days}天" : $"{days} 天");

                    // 右侧天数胶囊
                    var daysCapsuleRect = new Rectangle(cardRect.Right - 66, cardRect.Y + 8, 58, 24);
                    using (var dPath = ZenithGlassRenderer.CreateRoundedPath(daysCapsuleRect, 6))
                    using (var dBrush = new SolidBrush(isOverdue ? Color.FromArgb(239, 68, 68) : Color.FromArgb(235, 79, 70, 229)))
                    {
                        g.FillPath(dBrush, dPath);
                    }
                    // The bold font is created for each card and disposed after that card's text
                    // is drawn. The title and date are drawn inside the same using block, but they
                    // use smallFont.
                    using (var boldFont = VelteRix.Prototype.Services.ZenithFontManager.Create(9.5f, FontStyle.Bold))
                    {
                        g.DrawString(daysText, boldFont, Brushes.White, daysCapsuleRect, center);

                        // 左侧事件标题
                        g.DrawString(ZenithGlassRenderer.SanitizeGdiString(cd.Title), smallFont, new SolidBrush(textMain),
                            new Rectangle(cardRect.X + 10, cardRect.Y + 4, cardRect.Width - 78, 18), left);

                        // 左侧目标日期
                        string dateStr = cd.TargetDate?.ToString("yyyy-MM-dd") ?? "未设目标日";
                        g.DrawString(dateStr, smallFont, new SolidBrush(Color.FromArgb(100, 116, 139)),
                            new Rectangle(cardRect.X + 10, cardRect.Y + 20, cardRect.Width - 78, 16), left);
                    }
                }

                // 底部新建倒计时按钮
                var addBtn2 = new Rectangle(rect.X + 10, rect.Bottom - 24, rect.Width - 20, 20);
                bool isAddHover2 = addBtn2.Contains(hoverPoint);
                using (var addPath = ZenithGlassRenderer.CreateRoundedPath(addBtn2, 6))
                using (var addBrush = new SolidBrush(isAddHover2 ? Color.FromArgb(40, accent) : Color.FromArgb(16, accent)))
                {
                    g.FillPath(addBrush, addPath);
                }
                g.DrawString("+ 新建倒计时", smallFont, new SolidBrush(accent), addBtn2, center);
                actionRects.Add((addBtn2, "work_add_countdown"));
            }
        }
    }
