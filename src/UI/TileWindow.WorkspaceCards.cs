/*
 * Paints the workspace dashboard cards of the tile window with GDI+: a category console, a paged
 * grid of organized items, and summary cards for mapped folders, categories and fixed items. Each
 * card first draws the shared rounded glass background, then places text and icons at fixed pixel
 * offsets inside its rectangle. Clickable regions are reported by appending a rectangle and an
 * action string such as "bottom_tab:<name>", "tidy", "new_box", "settings_hotkey", "bottom_prev",
 * "bottom_next" or "open:<path>" to the caller's list. Hover styling comes from testing each
 * rectangle against the hover point passed in. The organized-box drawer also recomputes the page
 * count and clamps the current page stored on the instance, and item icons come from the system
 * shell, scaled per path and size into a static cache with a line-icon fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
        /// <summary>
        /// Draws the category console card: a header, a three-tab row, a two-tab row, two action
        /// buttons, and a full-width hotkey strip pinned to the bottom edge. Everything above the
        /// strip is laid out downward from the top, so the action row ends at rect.Y + 148. The
        /// strip starts at rect.Bottom - 26, so the card needs a height of at least 174 px for the
        /// two to stay apart.
        /// </summary>
        private static void DrawWorkspaceFeatureCard(Graphics g, Rectangle rect, Color accent, Font bodyFont,
            Font smallFont, StringFormat left, StringFormat center, string currentTab, Point hoverPoint,
            List<(Rectangle rect, string action)> actionRects)
        {
            // Whole-card hover only changes the glass panel style; every tab and button below runs
            // its own hit test against the same point.
            var hovered = rect.Contains(hoverPoint);
            DrawWorkspaceGlassPanel(g, rect, accent, hovered);
            var pri = Color.FromArgb(15, 23, 42);

            // 标题轻量排版
            DrawDashboardIcon(g, new Rectangle(rect.X + 14, rect.Y + 11, 20, 20), "categories", accent, hovered);
            g.DrawString(
                "整理控制台",
                bodyFont,
                new SolidBrush(Color.FromArgb(30, 41, 59)),
                new Rectangle(rect.X + 38, rect.Y + 9, rect.Width - 110, 20),
                left);
            g.DrawString("分类直达", smallFont, new SolidBrush(accent),
                new Rectangle(rect.Right - 66, rect.Y + 11, 54, 18), center);
            using var pLine = new Pen(Color.FromArgb(60, 215, 217, 223), 1);
            // The divider is drawn 34 px from the top, independent of the 40 px tab
            // offset below.
            g.DrawLine(pLine, rect.X + 8, rect.Y + 34, rect.Right - 8, rect.Y + 34);

            // 第一行分类栏 (程序 | 文件夹 | 文档)
            var tabPadding = 10;
            // The tab area starts 40 px below the card top, which is 6 px under the header
            // divider.
            var tabY = rect.Y + 40;
            var tabGap = 6;
            string[] row1Tabs = { "程序", "文件夹", "文档" };
            // The card width minus two 10 px paddings and two 6 px gaps is shared by three tabs;
            // for a 300 px card, (300 - 20 - 12) / 3 = 89 px each, with the integer remainder left
            // as extra right margin.
            var row1TabWidth = (rect.Width - tabPadding * 2 - tabGap * 2) / 3;
            var row1TabH = 30;
            for (var i = 0; i < row1Tabs.Length; i++)
            {
                var tRect = new Rectangle(rect.X + tabPadding + i * (row1TabWidth + tabGap), tabY, row1TabWidth, row1TabH);
                // The match is case-insensitive and spans both rows, because the second row uses
                // the same comparison. A currentTab that matches none of the five names leaves
                // every tab unhighlighted.
                var active = string.Equals(currentTab, row1Tabs[i], StringComparison.OrdinalIgnoreCase);
                var isHover = tRect.Contains(hoverPoint);
                using (var path = ZenithGlassRenderer.CreateRoundedPath(tRect, 6))
                {
                    if (active)
                    {
                        using var brush = new SolidBrush(Color.FromArgb(235, 37, 99, 235));
                        g.FillPath(brush, path);
                        g.DrawString(row1Tabs[i], smallFont, Brushes.White, tRect, center);
                    }
                    else
                    {
                        using var brush = new SolidBrush(isHover ? Color.FromArgb(170, 235, 242, 252) : Color.FromArgb(90, 255, 255, 255));
                        using var pen = new Pen(Color.FromArgb(isHover ? 140 : 70, accent), 1);
                        g.FillPath(brush, path);
                        g.DrawPath(pen, path);
                        g.DrawString(row1Tabs[i], smallFont, new SolidBrush(isHover ? Color.FromArgb(37, 99, 235) : pri), tRect, center);
                    }
                    // Every tab registers its rectangle, the active one included, so clicking the
                    // current tab emits the same "bottom_tab:" action again.
                    actionRects.Add((tRect, "bottom_tab:" + row1Tabs[i]));
                }
            }

            // 第二行分类栏 (图片 | 网站)
            string[] row2Tabs = { "图片", "网站" };
            // Two tabs share the width with one gap; for a 300 px card, (300 - 20 - 6) / 2 = 137
            // px each.
            var row2TabWidth = (rect.Width - tabPadding * 2 - tabGap) / 2;
            for (var i = 0; i < row2Tabs.Length; i++)
            {
                // The second row sits one tab height plus one gap below the first, at tabY + 36,
                // and reuses row1TabH so both rows are 30 px tall.
                var tRect = new Rectangle(rect.X + tabPadding + i * (row2TabWidth + tabGap), tabY + row1TabH + tabGap, row2TabWidth, row1TabH);
                var active = string.Equals(currentTab, row2Tabs[i], StringComparison.OrdinalIgnoreCase);
                var isHover = tRect.Contains(hoverPoint);
                using (var path = ZenithGlassRenderer.CreateRoundedPath(tRect, 6))
                {
                    if (active)
                    {
                        using var brush = new SolidBrush(Color.FromArgb(235, 37, 99, 235));
                        g.FillPath(brush, path);
                        g.DrawString(row2Tabs[i], smallFont, Brushes.White, tRect, center);
                    }
                    else
                    {
                        using var brush = new SolidBrush(isHover ? Color.FromArgb(170, 235, 242, 252) : Color.FromArgb(90, 255, 255, 255));
                        using var pen = new Pen(Color.FromArgb(isHover ? 140 : 70, accent), 1);
                        g.FillPath(brush, path);
                        g.DrawPath(pen, path);
                        g.DrawString(row2Tabs[i], smallFont, new SolidBrush(isHover ? Color.FromArgb(37, 99, 235) : pri), tRect, center);
                    }
                    actionRects.Add((tRect, "bottom_tab:" + row2Tabs[i]));
                }
            }

            // 控制操作区
            var actionY = tabY + (row1TabH + tabGap) * 2 + 6;

            // 按钮 1：一键收纳
            var tidyRect = new Rectangle(rect.X + tabPadding, actionY, row2TabWidth, row1TabH);
            // The action row begins at tabY + 2 × (30 + 6) + 6, which is rect.Y + 118. The tidy
            // button reuses the second-row width, so it lines up under the first second-row tab.
            var tidyHover = tidyRect.Contains(hoverPoint);
            using (var path1 = ZenithGlassRenderer.CreateRoundedPath(tidyRect, 6))
            {
                using var brush = new SolidBrush(tidyHover ? Color.FromArgb(170, 235, 242, 252) : Color.FromArgb(90, 255, 255, 255));
                using var pen = new Pen(Color.FromArgb(tidyHover ? 140 : 70, accent), 1);
                g.FillPath(brush, path1);
                g.DrawPath(pen, path1);
            }
            g.DrawString("⚡ 一键收纳", smallFont, new SolidBrush(tidyHover ? Color.FromArgb(37, 99, 235) : pri), tidyRect, center);
            // Only the tidy button maps to the "tidy" action; its hover style matches the inactive
            // tabs.
            actionRects.Add((tidyRect, "tidy"));

            // 按钮 2：新建收纳盒
            var createRect = new Rectangle(rect.X + tabPadding + row2TabWidth + tabGap, actionY, row2TabWidth, row1TabH);
            // The create button is shifted by one second-row width plus the gap, so it lines up
            // under the second second-row tab.
            var createHover = createRect.Contains(hoverPoint);
            using (var path2 = ZenithGlassRenderer.CreateRoundedPath(createRect, 6))
            {
                using var brush = new SolidBrush(createHover ? Color.FromArgb(170, 235, 242, 252) : Color.FromArgb(90, 255, 255, 255));
                using var pen = new Pen(Color.FromArgb(createHover ? 140 : 70, accent), 1);
                g.FillPath(brush, path2);
                g.DrawPath(pen, path2);
            }
            g.DrawString("+ 新建收纳盒", smallFont, new SolidBrush(createHover ? Color.FromArgb(37, 99, 235) : pri), createRect, center);
            // The organized box's "+" button emits the same "new_box" action, so both buttons lead
            // to the same handling.
            actionRects.Add((createRect, "new_box"));

            // 按钮 3：快捷键设置
            var hotkeyRect = new Rectangle(rect.X + tabPadding, rect.Bottom - 26, rect.Width - tabPadding * 2, 20);
            // The hotkey strip is anchored 26 px above the bottom edge and is 20 px high,
            // independent of the tab layout above it.
            var hotkeyHover = hotkeyRect.Contains(hoverPoint);
            using (var path3 = ZenithGlassRenderer.CreateRoundedPath(hotkeyRect, 6))
            {
                // The strip has no border, unlike the other buttons; hover only raises the accent
                // tint's alpha from 16 to 40.
                using var brush = new SolidBrush(hotkeyHover ? Color.FromArgb(40, accent) : Color.FromArgb(16, accent));
                g.FillPath(brush, path3);
            }
            g.DrawString("⚙ 快捷键设置", smallFont, new SolidBrush(accent), hotkeyRect, center);
            actionRects.Add((hotkeyRect, "settings_hotkey"));
        }

        /// <summary>
        /// Draws the organized-items box: category tabs sized to their text, a "+" button, a page
        /// counter with arrows, and one page of items in a grid. This method is not static because
        /// it reads and writes _bottomCollectionPage and _bottomCollectionPageCount.
        /// </summary>
        private void DrawWorkspaceBottomOrganizedBox(Graphics g, Rectangle rect, Color accent, Font sectionFont,
            Font bodyFont, Font smallFont, StringFormat left, StringFormat center, StringFormat right, string activeTab,
            IReadOnlyList<string> tabs, IReadOnlyList<TileCustomItem> items, Point hoverPoint,
            List<(Rectangle rect, string action)> actionRects)
        {
            var hovered = rect.Contains(hoverPoint);
            DrawWorkspaceGlassPanel(g, rect, accent, hovered);
            var pri = Color.FromArgb(15, 23, 42);
            var sec = Color.FromArgb(100, 116, 139);
            var pad = 12;
            var tabH = 24;
            var tabY = rect.Y + 8;
            var x = rect.X + pad;
            // Tabs run left to right without wrapping, so many or long names can run past the
            // right edge and under the page counter.
            for (var i = 0; i < tabs.Count; i++)
            {
                var name = tabs[i];
                // Tab width is the measured text width plus 16, but never less than 52; text 30 px
                // wide gives 52, and text 60 px wide gives 76.
                var w = Math.Max(52, TextRenderer.MeasureText(name, smallFont).Width + 16);
                var tabRect = new Rectangle(x, tabY, w, tabH);
                var active = string.Equals(activeTab, name, StringComparison.OrdinalIgnoreCase);
                var isHover = tabRect.Contains(hoverPoint);
                using (var path = ZenithGlassRenderer.CreateRoundedPath(tabRect, 6))
                {
                    if (active)
                    {
                        using var brush = new SolidBrush(Color.FromArgb(235, 37, 99, 235));
                        g.FillPath(brush, path);
                        g.DrawString(name, smallFont, Brushes.White, tabRect, center);
                    }
                    else
                    {
                        using var brush = new SolidBrush(isHover ? Color.FromArgb(170, 235, 242, 252) : Color.FromArgb(90, 255, 255, 255));
                        using var pen = new Pen(Color.FromArgb(isHover ? 140 : 70, accent), 1);
                        g.FillPath(brush, path);
                        g.DrawPath(pen, path);
                        g.DrawString(name, smallFont, new SolidBrush(isHover ? Color.FromArgb(37, 99, 235) : pri), tabRect, center);
                    }
                    actionRects.Add((tabRect, $"bottom_tab:{name}"));
                }
                // Each tab advances x by its width plus a 6 px gap, which places the "+" button
                // right after the last tab.
                x += w + 6;
            }
            var addRect = new Rectangle(x, tabY, 26, tabH);
            var addHovered = addRect.Contains(hoverPoint);
            using (var path = ZenithGlassRenderer.CreateRoundedPath(addRect, 6))
            {
                using var brush = new SolidBrush(addHovered ? Color.FromArgb(50, accent) : Color.FromArgb(20, accent));
                using var pen = new Pen(Color.FromArgb(addHovered ? 160 : 90, accent), 1);
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            g.DrawString("+", bodyFont, new SolidBrush(accent), addRect, center);
            actionRects.Add((addRect, "new_box"));

            // Despite its name, this value of 4 is the number of rows per page; it feeds pageSize
            // and the row-height formula below.
            var columns = 4;
            var listTopY = tabY + tabH + 8;
            // Because listTopY equals rect.Y + 40, this value works out to rect.Height - 46, the
            // height available below the tab strip.
            var listBottom = rect.Bottom - listTopY - 6;
            // About one column per 112 px of inner width, held between 4 and 7. A 600 px box gives
            // 576 / 112 = 5 columns, so pageSize is 5 × 4 = 20.
            var columnsPerView = Math.Clamp((rect.Width - 24) / 112, 4, 7);
            var pageSize = Math.Max(1, columnsPerView * columns);
            // Pages are rounded up and never fewer than one; 45 items at 20 per page gives
            // ceil(2.25) = 3. With no items the count is still 1, so the clamp below stays valid
            // and the counter reads page 1/1.
            _bottomCollectionPageCount = Math.Max(1, (int)Math.Ceiling(items.Count / (double)pageSize));
            // A page index left over from a longer list, for example after switching to a smaller
            // tab, falls back to the last existing page.
            _bottomCollectionPage = Math.Clamp(_bottomCollectionPage, 0, _bottomCollectionPageCount - 1);
            // The counter box widens from 90 to 140 px only when the page arrows are shown.
            var counterWidth = _bottomCollectionPageCount > 1 ? 140 : 90;
            var counterRect = new Rectangle(rect.Right - counterWidth - 12, tabY, counterWidth, tabH);
            var counterText = $"{items.Count} 项 · 第 {_bottomCollectionPage + 1}/{_bottomCollectionPageCount} 页";
            g.DrawString(counterText, smallFont, new SolidBrush(sec), counterRect, right);
            // The arrows and their actions are drawn only when there is more than one page, so a
            // single page registers no "bottom_prev" or "bottom_next" rectangle.
            if (_bottomCollectionPageCount > 1)
            {
                var prevRect = new Rectangle(rect.Right - counterWidth - 36, tabY + 1, 20, 20);
                var nextRect = new Rectangle(rect.Right - 22, tabY + 1, 20, 20);
                using var pageFont = ZenithFontManager.Create(10, FontStyle.Bold);
                g.DrawString("‹", pageFont, new SolidBrush(Color.FromArgb(140, accent)), prevRect, center);
                g.DrawString("›", pageFont, new SolidBrush(Color.FromArgb(140, accent)), nextRect, center);
                actionRects.Add((prevRect, "bottom_prev"));
                actionRects.Add((nextRect, "bottom_next"));
            }
            using var lineColor = new Pen(Color.FromArgb(50, 215, 217, 223), 1);
            // The divider sits 4 px above the top of the list.
            g.DrawLine(lineColor, rect.X + 8, listTopY - 4, rect.Right - 8, listTopY - 4);

            // When there are no items, the method returns after drawing the hint. The tab, "+" and
            // counter rectangles have already been registered, but no item rectangles are added.
            if (items.Count == 0)
            {
                DrawWorkspaceEmptyState(g, new Rectangle(rect.X + 16, listTopY + 10, rect.Width - 32, listBottom - 20), accent,
                    "该分类暂无项目", "点击右上角【一键收纳】自动整理桌面，或直接拖拽文件到此处");
                return;
            }

            // Only the current page's slice is drawn; page 2 with pageSize 20 skips 40 items and
            // takes the next 20.
            var visible = items.Skip(_bottomCollectionPage * pageSize).Take(pageSize).ToList();
            var gridPadding = 8;
            var gridGap = 8;
            var rowGap = 4;
            // Column width is the inner width split across columnsPerView, with at least 90 px;
            // 600 px and 5 columns gives (600 - 16 - 32) / 5 = 110.
            var colW = Math.Max(90, (rect.Width - gridPadding * 2 - gridGap * (columnsPerView - 1)) / columnsPerView);
            // Row height is the available height minus three 4 px gaps, split across 4 rows and
            // clamped to 46–68. A 220 px box gives (174 - 12) / 4 = 40, which is raised to 46.
            var maxRowsInView = Math.Clamp((listBottom - rowGap * (4 - 1)) / 4, 46, 68);
            for (var i = 0; i < visible.Count; i++)
            {
                var row = i / columnsPerView;
                var col = i % columnsPerView;
                // With 5 columns, item 7 falls in row 1, column 2, so it is drawn at x + 8 + 2 ×
                // 118 and y = listTopY + 50 when rows are 46 px.
                var itemRect = new Rectangle(rect.X + gridPadding + col * (colW + gridGap), listTopY + row * (maxRowsInView + rowGap), colW, maxRowsInView);
                var hover = itemRect.Contains(hoverPoint);
                using (var path = ZenithGlassRenderer.CreateRoundedPath(itemRect, 8))
                {
                    using var brush = new SolidBrush(hover ? Color.FromArgb(170, 235, 243, 253) : Color.FromArgb(120, 255, 255, 255));
                    using var pen = new Pen(hover ? Color.FromArgb(160, accent) : Color.FromArgb(90, 218, 224, 233), 1);
                    g.FillPath(brush, path);
                    g.DrawPath(pen, path);
                }
                // The 32 px icon is vertically centered in the row: (46 - 32) / 2 = 7 px from the
                // top.
                DrawDashboardNativeIcon(g, new Rectangle(itemRect.X + 8, itemRect.Y + (maxRowsInView - 32) / 2, 32, 32),
                    visible[i].FilePath, visible[i].IsDirectory, accent, visible[i].Title);
                g.DrawString(GetDashboardItemTitle(visible[i]), smallFont, new SolidBrush(hover ? pri : Color.FromArgb(51, 65, 85)),
                    new Rectangle(itemRect.X + 46, itemRect.Y + 8, itemRect.Width - 52, 18), left);
                // The label uses the item's Tag if it is set, otherwise the folder label for
                // directories, otherwise the active tab's name.
                var tag = !string.IsNullOrWhiteSpace(visible[i].Tag) ? visible[i].Tag : visible[i].IsDirectory ? "文件夹" : activeTab;
                g.DrawString(tag, smallFont, new SolidBrush(hover ? Color.FromArgb(37, 99, 235) : sec),
                    new Rectangle(itemRect.X + 46, itemRect.Y + 27, itemRect.Width - 52, 15), left);
                // Items with a blank FilePath are drawn but not clickable, because no "open:"
                // rectangle is added for them.
                if (!string.IsNullOrWhiteSpace(visible[i].FilePath))
                {
                    actionRects.Add((itemRect, "open:" + visible[i].FilePath));
                }
            }
        }

        /// <summary>
        /// Draws the mapped-folders card, listing at most three mapped windows, one per 28 px row
        /// below the title. A window whose title is blank falls back to its configured folder path.
        /// </summary>
        private static void DrawWorkspaceMappedCard(Graphics g, Rectangle rect, Color accent, Font bodyFont,
            Font smallFont, StringFormat left, IReadOnlyList<TileWindow> mapped, bool hovered)
        {
            DrawWorkspaceGlassPanel(g, rect, accent, hovered);
            g.DrawString("映射文件夹", bodyFont, new SolidBrush(Color.FromArgb(45, 49, 57)),
                new Rectangle(rect.X + 12, rect.Y + 10, rect.Width - 24, 20), left);
            if (mapped.Count == 0)
            {
                DrawWorkspaceEmptyState(g, new Rectangle(rect.X + 12, rect.Y + 36, rect.Width - 24, rect.Height - 44), accent, "暂无映射目录", "点击打开空间管理");
                return;
            }

            // Windows beyond the first three are left out, with no count or overflow marker.
            for (var i = 0; i < Math.Min(3, mapped.Count); i++)
            {
                var source = mapped[i];
                var y = rect.Y + 37 + i * 28;
                DrawDashboardIcon(g, new Rectangle(rect.X + 12, y + 3, 18, 18), "folders", accent, false);
                var title = string.IsNullOrWhiteSpace(source.Config.Title) ? source.Config.FolderPath : source.Config.Title;
                g.DrawString(ZenithGlassRenderer.SanitizeGdiString(title), smallFont, new SolidBrush(Color.FromArgb(61, 79, 87)), new Rectangle(rect.X + 38, y, rect.Width - 48, 24), left);
            }
        }

        /// <summary>
        /// Draws the category card as a two-column grid of up to six pills, each with its name on
        /// the left and its count right-aligned on the right. Entries beyond six are not shown.
        /// </summary>
        private static void DrawWorkspaceCategoryCard(Graphics g, Rectangle rect, Color accent, Font bodyFont,
            Font smallFont, StringFormat left, IReadOnlyList<(string name, int count)> categories, bool hovered)
        {
            DrawWorkspaceGlassPanel(g, rect, accent, hovered);
            g.DrawString("图标分类", bodyFont, new SolidBrush(Color.FromArgb(45, 49, 57)),
                new Rectangle(rect.X + 12, rect.Y + 10, rect.Width - 24, 20), left);
            for (var i = 0; i < Math.Min(6, categories.Count); i++)
            {
                var column = i % 2;
                var row = i / 2;
                // For a 260 px card, the column step is 236 / 2 = 118 and the pill width is 230 /
                // 2 = 115, so the pills start at x + 10 and x + 128, with rows 27 px apart.
                var tabRect = new Rectangle(rect.X + 10 + column * ((rect.Width - 24) / 2), rect.Y + 38 + row * 27, (rect.Width - 30) / 2, 22);
                using var path = ZenithGlassRenderer.CreateRoundedPath(tabRect, 6);
                using var brush = new SolidBrush(Color.FromArgb(220, 246, 247, 249));
                g.FillPath(brush, path);
                // The name box stops 32 px short of the pill's right edge, leaving room for the 20
                // px right-aligned count box.
                g.DrawString(categories[i].name, smallFont, new SolidBrush(Color.FromArgb(73, 78, 88)), new Rectangle(tabRect.X + 7, tabRect.Y, tabRect.Width - 32, tabRect.Height), left);
                g.DrawString(categories[i].count.ToString(), smallFont, new SolidBrush(Color.FromArgb(37, 99, 235)), new Rectangle(tabRect.Right - 25, tabRect.Y, 20, tabRect.Height), new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
            }
        }

        /// <summary>
        /// Draws the fixed-items card as three tiles per row, showing up to six items with a 20 px
        /// icon and a title each. When the list is empty, it draws a hint and returns instead.
        /// </summary>
        private static void DrawWorkspaceFixedCard(Graphics g, Rectangle rect, Color accent, Font bodyFont,
            Font smallFont, StringFormat left, IReadOnlyList<(TileWindow source, TileCustomItem item, string state, bool wasOpen)> fixedItems, bool hovered)
        {
            DrawWorkspaceGlassPanel(g, rect, accent, hovered);
            g.DrawString("固定项", bodyFont, new SolidBrush(Color.FromArgb(45, 49, 57)),
                new Rectangle(rect.X + 12, rect.Y + 10, rect.Width - 24, 20), left);
            if (fixedItems.Count == 0)
            {
                DrawWorkspaceEmptyState(g, new Rectangle(rect.X + 12, rect.Y + 36, rect.Width - 24, rect.Height - 44), accent, "暂无固定图标", "设为桌面可见后显示");
                return;
            }

            for (var i = 0; i < Math.Min(6, fixedItems.Count); i++)
            {
                var column = i % 3;
                var row = i / 3;
                // For a 300 px card, the column step is 272 / 3 = 90 and the tile width is 266 / 3
                // = 88, with rows 38 px apart and tiles 32 px tall.
                var itemRect = new Rectangle(rect.X + 10 + column * ((rect.Width - 28) / 3), rect.Y + 38 + row * 38, (rect.Width - 34) / 3, 32);
                // A 32 px tile counts as a compact row in the glass panel, so it gets a 14 px
                // radius and never a shadow.
                DrawWorkspaceGlassPanel(g, itemRect, accent, false);
                DrawDashboardNativeIcon(g, new Rectangle(itemRect.X + 5, itemRect.Y + 6, 20, 20), fixedItems[i].item.FilePath, fixedItems[i].item.IsDirectory, accent, fixedItems[i].item.Title);
                g.DrawString(GetDashboardItemTitle(fixedItems[i].item), smallFont, new SolidBrush(Color.FromArgb(61, 79, 87)), new Rectangle(itemRect.X + 28, itemRect.Y + 2, itemRect.Width - 31, 26), left);
            }
        }

        /// <summary>
        /// Draws the rounded glass background shared by every card and tile. It layers an optional
        /// drop shadow, a vertical gradient fill, a one-pixel border and, unless selected, a
        /// top-half white sheen.
        /// </summary>
        private static void DrawWorkspaceGlassPanel(Graphics g, Rectangle rect, Color accent, bool hovered, bool selected = false)
        {
            // Rectangles 2 px or less in either dimension are skipped; this also keeps the
            // highlight rectangle below at least 1 px.
            if (rect.Width <= 2 || rect.Height <= 2)
            {
                return;
            }

            var isCompactRow = rect.Height <= 42;
            // Rows 42 px tall or less get a radius of half their height, held to 8–14, while
            // larger panels use 22. So a 32 px row gives 14, a 12 px row gives 8, and a 100 px
            // panel gives 22.
            var radius = isCompactRow ? Math.Min(14, Math.Max(8, rect.Height / 2)) : 22;
            // The shadow is drawn only on panels wider than 140 px and taller than 80 px that are
            // hovered or selected. It is the same shape shifted 2 px down, with alpha 18 when
            // selected and 12 otherwise.
            if (rect.Width > 140 && rect.Height > 80 && (hovered || selected))
            {
                using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(rect.X, rect.Y + 2, rect.Width, rect.Height), radius);
                var shadow = ZenithUiPalette.WorkspaceShadow;
                using var shadowBrush = new SolidBrush(Color.FromArgb(selected ? 18 : 12, shadow.R, shadow.G, shadow.B));
                g.FillPath(shadowBrush, shadowPath);
            }
            using var path = ZenithGlassRenderer.CreateRoundedPath(rect, radius);
            var top = selected ? ZenithUiPalette.WorkspaceGlassSelected : hovered ? ZenithUiPalette.WorkspaceGlassHover : ZenithUiPalette.WorkspaceGlass;
            // A selected panel fades to a fixed blue tint. Otherwise the bottom color is a pale
            // blue-white whose alpha is 14 below the top color's alpha, but never under 24.
            var bottom = selected ? Color.FromArgb(38, 137, 158, 232) : Color.FromArgb(Math.Max(24, top.A - 14), 243, 247, 253);
            using var gradient = new LinearGradientBrush(rect, top, bottom, 90f);
            g.FillPath(gradient, path);
            using var border = new Pen(selected ? ZenithUiPalette.WorkspaceBorderHover : hovered ? Color.FromArgb(74, accent) : ZenithUiPalette.WorkspaceBorder, 1);
            g.DrawPath(border, path);
            if (!selected)
            {
                // The sheen covers the top half and fades from faint white to transparent; the
                // Math.Max guards keep the gradient rectangle non-empty, which LinearGradientBrush
                // requires.
                using var highlight = new LinearGradientBrush(new Rectangle(rect.X + 1, rect.Y + 1, Math.Max(1, rect.Width - 2), Math.Max(1, rect.Height / 2)), Color.FromArgb(22, Color.White), Color.FromArgb(0, Color.White), 90f);
                g.FillPath(highlight, path);
            }
        }

        /// <summary>
        /// 直接复用系统原生 Shell 图标（文件/文件夹/exe/lnk 快捷方式均自带原生图标），
        /// 解析失败则回退到通用线条图标。
        /// </summary>
        private static void DrawDashboardNativeIcon(Graphics g, Rectangle rect, string? path, bool isDirectory, Color accent, string? fallbackTitle)
        {
            // Any exception from the lookup, extraction or scaling is swallowed, and the generic
            // line icon is drawn instead.
            try
            {
                // The cache key combines path, directory flag and target size, so the same file
                // drawn at 32 px and at 20 px is cached as two separate bitmaps; a null path is
                // stored as the text "null".
                var key = $"{path ?? "null"}:{isDirectory}:{rect.Width}x{rect.Height}";
                if (_scaledIconCache.TryGetValue(key, out var cached) && cached is not null)
                {
                    // Cached bitmaps are already at the target size, so they are drawn unscaled at
                    // the rectangle's origin.
                    g.DrawImageUnscaled(cached, rect.X, rect.Y);
                    return;
                }
                var icon = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(path, isDirectory);
                if (icon is not null)
                {
                    // The bitmap is drawn once with bicubic scaling into premultiplied ARGB and
                    // then kept in the cache for later draws, so it is not disposed here.
                    var scaled = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppPArgb);
                    using (var sg = Graphics.FromImage(scaled))
                    {
                        sg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        sg.DrawImage(icon, 0, 0, rect.Width, rect.Height);
                    }
                    _scaledIconCache[key] = scaled;
                    g.DrawImageUnscaled(scaled, rect.X, rect.Y);
                    return;
                }
            }
            catch { /* 图标解析失败则回退到通用线条图标 */ }

            // Reached when the extractor returns no icon or any step above throws; folders get the
            // folder glyph and everything else gets the file glyph.
            DrawDashboardIcon(g, rect, isDirectory ? "folders" : "file", accent, false);
        }

        /// <summary>
        /// Draws a two-line centered hint, with the title 8 px and the subtitle 32 px below the top
        /// of rect. Both are trimmed with an ellipsis, and the fonts are created and disposed on
        /// each call.
        /// </summary>
        private static void DrawWorkspaceEmptyState(Graphics g, Rectangle rect, Color accent, string title, string subtitle)
        {
            using var titleFont = ZenithFontManager.Create(10f, FontStyle.Bold);
            using var subFont = ZenithFontManager.Create(8.4f);
            using var font = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            g.DrawString(title, titleFont, new SolidBrush(Color.FromArgb(81, 85, 94)),
                new Rectangle(rect.X, rect.Y + 8, rect.Width, 22), font);
            g.DrawString(subtitle, subFont, new SolidBrush(Color.FromArgb(157, 161, 171)),
                new Rectangle(rect.X, rect.Y + 32, rect.Width, 28), font);
        }
    }
