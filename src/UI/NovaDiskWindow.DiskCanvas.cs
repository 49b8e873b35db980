/*
 * Paints the disk window's left sidebar and central content area with GDI+, reading window state
 * rather than changing it, except for hit rectangles. DrawSidebar lays out navigation buttons from
 * the top and drive cards from the bottom up. It writes each rectangle into _sidebarNavItems and
 * each drive card's Bounds, so click hit-testing uses whatever the last paint produced.
 * DrawDiskDataCanvas draws the header (breadcrumb or drive name), the filter pills and the view
 * switch. It then draws either the flattened list, shifted by _scrollOffsetY, or the treemap from
 * precomputed TreemapBounds, clipped to _treemapRect, followed by the tooltip and the scrollbar.
 * Hover comes from _lastMousePos and the hovered-item fields, and selection from _selectedItem.
 */
using VelteRix.Prototype.Services;
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI
{
    public partial class NovaDiskWindow : Form
    {
        /// <summary>
        /// Runs on every paint: it rebuilds the nav hit list and recomputes drive card positions,
        /// so the layout follows the current window height and drive count.
        /// </summary>
        private void DrawSidebar(Graphics g)
        {
            // The panel spans from below the header to above the reclaim bucket; the hairline sits
            // at SIDEBAR_WIDTH - 1 so it stays inside the panel's right edge.
            var rect = new Rectangle(0, HEADER_HEIGHT, SIDEBAR_WIDTH, Height - HEADER_HEIGHT - RECLAIM_BUCKET_HEIGHT);
            using (var br = new SolidBrush(C_PANEL)) g.FillRectangle(br, rect);
            using (var p = new Pen(ZenithGlassCapsuleRenderer.Hairline)) g.DrawLine(p, SIDEBAR_WIDTH - 1, HEADER_HEIGHT, SIDEBAR_WIDTH - 1, Height - RECLAIM_BUCKET_HEIGHT);

            // Cleared first so the list holds only this paint's six rectangles; without it,
            // entries from earlier paints would pile up and old rectangles would keep matching
            // clicks.
            _sidebarNavItems.Clear();

            // 两组导航按钮:空间分析(目录列表 / 空间热力图 / 大文件)和专项整理
            var groups = new (string title, (string nav, string icon, string label, string badge)[] items)[]
            {
                ("空间分析", new[] {
                    ("TREE",    "list",    "目录列表",   ""),
                    ("TREEMAP", "grid",    "空间热力图", ""),
                    ("WHALE",   "archive", "大文件",     _countWhaleAll > 0 ? $"{_countWhaleAll}" : ""),
                }),
                ("专项整理", new[] {
                    ("WECHAT",   "chat",   "微信 / QQ",     ""),
                    ("USERDATA", "folder", "个人资料搬家",   ""),
                    ("DEVENV",   "code",   "AI 开发环境",    ""),
                }),
            };

            // Each group uses 22 px for its title, 36 px per item (34 tall plus a 2 px gap) and 10
            // px after the group. Traced: items at 92, 128, 164, then the second title at 210 and
            // items at 232, 268, 304, leaving y at 350.
            int y = 70;
            foreach (var group in groups)
            {
                DrawText(g, group.title, 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
                    new Rectangle(20, y, 170, 18), TextFormatFlags.Default);
                y += 22;

                foreach (var item in group.items)
                {
                    var r = new Rectangle(10, y, SIDEBAR_WIDTH - 20, 34);
                    // Added before painting, so the hit-test tuple carries exactly the rectangle
                    // drawn for this item.
                    _sidebarNavItems.Add((r, item.nav, item.icon, item.label, item.badge));

                    bool isSelected = _currentNav == item.nav;
                    // Hover is judged from the last recorded mouse position at paint time;
                    // selection is checked first, so a selected item never shows the hover tint.
                    bool isHovered = r.Contains(_lastMousePos);
                    if (isSelected)
                        FillRound(g, r, 8, Color.FromArgb(52, Accent), null);
                    else if (isHovered)
                        FillRound(g, r, 8, Color.FromArgb(12, 255, 255, 255), null);

                    var tc = isSelected ? Color.White : ZenithGlassCapsuleRenderer.TextSecondary;
                    GeniusIcons.Draw(g, item.icon,
                        new RectangleF(r.X + 12, r.Y + 9, 16, 16),
                        isSelected ? Color.White : ZenithGlassCapsuleRenderer.TextMuted, 1.5f);
                    // The label width leaves 80 px free on the right, which covers the 40 px badge
                    // column that starts 52 px from the right edge.
                    DrawText(g, item.label, 9.5f, isSelected ? FontStyle.Bold : FontStyle.Regular,
                        tc, new Rectangle(r.X + 38, r.Y, r.Width - 80, r.Height), TextFormatFlags.Default);

                    // Only the WHALE entry can carry a badge, and only while _countWhaleAll is
                    // above zero; every other badge is an empty string.
                    if (!string.IsNullOrEmpty(item.badge))
                    {
                        DrawText(g, item.badge, 8.5f, FontStyle.Regular,
                            ZenithGlassCapsuleRenderer.TextMuted,
                            new Rectangle(r.Right - 52, r.Y, 40, r.Height), TextFormatFlags.Right);
                    }
                    y += 36;
                }
                y += 10;
            }

            // 磁盘列表压在底部,紧挨下方的回收区。从下往上布:
            // 先量出磁盘列表总长度,再算出最顶那张的 y。
            int driveCount = _driveCards.Count;
            // With more than three drives, each card shrinks from 52 to 46 px so the list fits
            // above the reclaim area.
            int driveSmall = driveCount > 3 ? 46 : 52;
            int driveGap = 6;
            // The total counts a 6 px gap after every card, including the last, so for two drives
            // it is 2 × 58 = 116.
            int driveTotalH = driveCount * (driveSmall + driveGap);
            // The bottom-up start is the client height minus the reclaim bucket, the list height
            // and a 10 px margin, so the last card ends just above the bucket.
            int driveBottomY = ClientSize.Height - RECLAIM_BUCKET_HEIGHT - driveTotalH - 10;
            // If the window is too short, Math.Max keeps the list at least 18 px below the final
            // nav y (350 with the current groups), and cards then run downward from there.
            int driveStartY = Math.Max(y + 18, driveBottomY); // 别压到上面的导航按钮

            // The caption sits 22 px above the first card, in the space that driveStartY leaves.
            DrawText(g, "磁盘", 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
                new Rectangle(20, driveStartY - 22, 170, 18), TextFormatFlags.Default);

            int cy = driveStartY;
            for (int i = 0; i < _driveCards.Count; i++)
            {
                var drive = _driveCards[i];
                var r = new Rectangle(10, cy, SIDEBAR_WIDTH - 20, driveSmall);
                // The card object is updated during paint, so drive clicks depend on at least one
                // paint having placed the cards.
                drive.Bounds = r; // 存回去给点击命中用
                // The letter comparison ignores case, so "c" and "C" both mark the current source
                // drive.
                bool isCurrent = drive.Letter.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase);
                bool isHover = r.Contains(_lastMousePos);
                FillRound(g, r, 8,
                    isCurrent ? Color.FromArgb(34, Accent)
                        : Color.FromArgb(isHover ? 14 : 8, 255, 255, 255),
                    isCurrent ? Color.FromArgb(90, Accent) : null);

                GeniusIcons.Draw(g, "drive", new RectangleF(r.X + 10, r.Y + 9, 16, 16),
                    isCurrent ? Color.White : ZenithGlassCapsuleRenderer.TextMuted, 1.5f);
                DrawText(g, drive.Letter + ":  " + drive.Label, 9f, FontStyle.Bold,
                    isCurrent ? Color.White : ZenithGlassCapsuleRenderer.TextPrimary,
                    new Rectangle(r.X + 32, r.Y + 7, r.Width - 110, 20), TextFormatFlags.Default);
                DrawText(g, $"剩 {drive.FreeGB:0.0} GB", 8.5f, FontStyle.Regular,
                    ZenithGlassCapsuleRenderer.TextMuted,
                    new Rectangle(r.Right - 84, r.Y + 7, 74, 20), TextFormatFlags.Right);

                // The usage bar is a 4 px track inset 10 px on each side, with its top 13 px above
                // the card's bottom.
                int barW = r.Width - 20, barY = r.Bottom - 13;
                var track = new Rectangle(r.X + 10, barY, barW, 4);
                FillRound(g, track, 2, Color.FromArgb(20, 255, 255, 255), null);
                // UsedPct is clamped to 0..100 before scaling, and the fill never drops below 4
                // px, so an empty drive still shows a stub. Example: barW 160 and UsedPct 75 give
                // 120 px; 130% gives 160.
                int fill = Math.Max(4, (int)(barW * Math.Clamp(drive.UsedPct / 100.0, 0, 1)));
                // Above 90% the bar turns rose whether or not the drive is current; otherwise the
                // current drive uses Accent and the others a neutral grey.
                var fillColor = drive.UsedPct > 90
                    ? ZenithGlassCapsuleRenderer.Rose
                    : (isCurrent ? Accent : Color.FromArgb(120, 130, 146));
                FillRound(g, new Rectangle(track.X, track.Y, fill, 4), 2, fillColor, null);
                cy += driveSmall + driveGap;
            }
        }

        // 画上方的磁盘名/面包屑、分类过滤概览、列表/热力图视图切换,以及主内容画布
        private void DrawDiskDataCanvas(Graphics g)
        {
            // All header elements share this baseline at y = 62.
            const int topY = 62;

            // A non-null drill parent means the treemap is showing one folder's children, so the
            // header shows the path instead of the drive name.
            if (_treemapDrillParent != null)
            {
                // 级联返回按钮上方的全路径面包屑
                int curX = _treemapRect.X;
                using (var crumbFont = VelteRix.Prototype.Services.ZenithFontManager.Create(8.0f, FontStyle.Bold))
                using (var brushSky = new SolidBrush(ZenithGlassCapsuleRenderer.Sky))
                using (var brushGray = new SolidBrush(ZenithGlassCapsuleRenderer.TextMuted))
                {
                    // The drive root is drawn first, and the cursor then moves a fixed 20 px
                    // rather than a measured width.
                    g.DrawString(_currentSourceDrive + ":\\", crumbFont, brushSky, curX, topY + 5);
                    curX += 20;
                    for (int i = 0; i < _treemapDrillStack.Count; i++)
                    {
                        var crumbItem = _treemapDrillStack[i];
                        // Anything from the first '(' onward is dropped, then names over 12
                        // characters are cut. Example: "Users (12.3 GB)" becomes "Users", and
                        // "LongFolderNameHere" becomes "LongFolderNa..".
                        var cleanName = crumbItem.Name.Split('(')[0].Trim();
                        if (cleanName.Length > 12) cleanName = cleanName.Substring(0, 12) + "..";
                        // Only the deepest crumb is highlighted in sky blue like the root; the
                        // middle crumbs stay grey.
                        bool isLast = i == _treemapDrillStack.Count - 1;
                        g.DrawString(" > ", crumbFont, brushGray, curX, topY + 5);
                        curX += 12;
                        g.DrawString(cleanName, crumbFont, isLast ? brushSky : brushGray, curX, topY + 5);
                        // The separator advances a fixed 12 px, but each name advances by its
                        // measured width, so later crumbs follow names of any length.
                        curX += (int)g.MeasureString(cleanName, crumbFont).Width;
                    }
                }

                // 右侧绘制返回上一级快捷胶囊
                ZenithGlassCapsuleRenderer.DrawPillButton(g, _btnBreadcrumbUpRect, "返回上一级",
                    ZenithGlassCapsuleRenderer.Sky, _btnBreadcrumbUpRect.Contains(_lastMousePos),
                    isActive: false, fontSize: 7.5f);
            }
            else
            {
                // The drive label gets a 70 px box at the left of the content rectangle.
                DrawText(g, _currentSourceDrive + " 盘", 10.5f, FontStyle.Bold,
                    ZenithGlassCapsuleRenderer.TextPrimary,
                    new Rectangle(_treemapRect.X + 2, topY, 70, 26), TextFormatFlags.Default);
            }

            // 顶部的分类过滤胶囊(全部/可搬迁/可清理/系统保护)
            DrawTopFilterPills(g);

            // 列表/热力图切换是一个两段式切换条
            var viewSwitchBounds = Rectangle.Union(_btnViewTreeRect, _btnViewTreemapRect);
            // One rounded backdrop covers both segment rectangles so they read as a single
            // two-part control.
            FillRound(g, viewSwitchBounds, 8, Color.FromArgb(12, 255, 255, 255), Color.FromArgb(16, 255, 255, 255));
            (Rectangle rect, string label, string viewKey)[] viewSegments =
            {
                (_btnViewTreeRect, "列表", "TREE"),
                (_btnViewTreemapRect, "热力图", "TREEMAP"),
            };
            foreach (var segment in viewSegments)
            {
                // _centerViewType is matched against the string keys "TREE" and "TREEMAP".
                bool selected = _centerViewType == segment.viewKey;
                // The highlight is inset 2 px so the outer backdrop's border stays visible around
                // the chosen segment.
                var inner = Rectangle.Inflate(segment.rect, -2, -2);
                if (selected)
                    FillRound(g, inner, 6, Color.FromArgb(40, 255, 255, 255), null);
                else if (segment.rect.Contains(_lastMousePos))
                    FillRound(g, inner, 6, Color.FromArgb(14, 255, 255, 255), null);
                DrawText(g, segment.label, 9f, selected ? FontStyle.Bold : FontStyle.Regular,
                    selected ? Color.White : ZenithGlassCapsuleRenderer.TextSecondary, segment.rect, TextFormatFlags.HorizontalCenter);
            }

            // 绘制主内容画布数据（列表或热力图）
            var oldClip = g.Clip;
            // Clipping to _treemapRect cuts off rows and tiles that are only partly visible; the
            // clip saved just above is restored once the content is drawn.
            g.SetClip(_treemapRect);

            // The filtered list is fetched once and shared by both views.
            var filteredItems = GetFilteredItems();

            if (_centerViewType == "TREE")
            {
                // 扁平化列举以支持纯粹的 Canvas Y-轴虚拟滚动
                var flatItems = new List<NovaDiskItem>();
                // Each top-level item is followed by whatever GetFilteredItemsForChildren returns,
                // but only when that item is expanded and has children, giving one list to cull by
                // scroll position.
                foreach (var item in filteredItems)
                {
                    flatItems.Add(item);
                    if (item.IsExpanded && item.Children.Count > 0)
                        flatItems.AddRange(GetFilteredItemsForChildren(item));
                }

                // Positions come from each item's precomputed Bounds in content coordinates, not
                // from this loop's order; _scrollOffsetY converts them to screen y.
                foreach (var item in flatItems)
                {
                    var renderR = new Rectangle(item.Bounds.X, item.Bounds.Y - _scrollOffsetY, item.Bounds.Width, item.Bounds.Height);
                    // Rows lying wholly above or below the view are skipped, so only visible rows
                    // cost drawing work.
                    if (renderR.Bottom < _treemapRect.Top || renderR.Top > _treemapRect.Bottom)
                        continue;

                    // Selection and hover are matched by object reference, not by path or name.
                    bool isSelected = item == _selectedItem;
                    bool isHovered = item == _hoveredItem;

                    // 1. 悬浮柔和胶囊框
                    var tileRect = new Rectangle(renderR.X + 2, renderR.Y + 1, renderR.Width - 4, renderR.Height - 2);
                    if (isSelected)
                        FillRound(g, tileRect, 8, Color.FromArgb(40, Accent), Color.FromArgb(110, Accent));
                    else if (isHovered)
                        FillRound(g, tileRect, 8, Color.FromArgb(12, 255, 255, 255), null);

                    // 2. 复选框绘制
                    var checkboxR = new Rectangle(item.CheckBoxBounds.X, item.CheckBoxBounds.Y - _scrollOffsetY, item.CheckBoxBounds.Width, item.CheckBoxBounds.Height);
                    // Checkbox bounds are shifted by the same scroll offset as the row so the box
                    // stays aligned with it.
                    if (item.IsChecked)
                    {
                        FillRound(g, checkboxR, 4, Accent, null);
                        GeniusIcons.Draw(g, "check", new RectangleF(checkboxR.X + 3, checkboxR.Y + 3, checkboxR.Width - 6, checkboxR.Height - 6), Color.White, 1.8f);
                    }
                    else
                    {
                        // An unchecked box is drawn as an outline only; its border brightens from
                        // alpha 70 to 110 when the row is hovered or selected.
                        FillRound(g, checkboxR, 4, Color.Transparent, Color.FromArgb(isHovered || isSelected ? 110 : 70, 255, 255, 255));
                    }

                    // 3. 层级缩进与树状展开按钮
                    int iconStartX = renderR.X + 30 + item.Level * 18;
                    // The chevron appears only for items with children. The down chevron gets a
                    // 10×7 box and the right chevron a 7×10 box inside ExpandBtnBounds.
                    if (item.Children.Count > 0)
                    {
                        var expR = new Rectangle(item.ExpandBtnBounds.X, item.ExpandBtnBounds.Y - _scrollOffsetY, item.ExpandBtnBounds.Width, item.ExpandBtnBounds.Height);
                        GeniusIcons.Draw(g, item.IsExpanded ? "chevron-down" : "chevron-right",
                            item.IsExpanded ? new RectangleF(expR.X + 3, expR.Y + 5, 10, 7) : new RectangleF(expR.X + 5, expR.Y + 3, 7, 10),
                            ZenithGlassCapsuleRenderer.TextMuted, 1.5f);
                    }

                    // 4. 右侧读数列布局:体积/占比/风险标签,名称列占剩余宽度
                    int colRight = tileRect.Right - 10;
                    // The columns are laid out right to left: a 64 px badge, a 12 px gap, 46 px
                    // for the percentage, an 8 px gap and 66 px for the size. Example:
                    // tileRect.Right 800 puts the badge at 726, the percentage at 668 and the size
                    // at 594.
                    var badgeRect = new Rectangle(colRight - 64, renderR.Y + (renderR.Height - 22) / 2, 64, 22);
                    var pctRect = new Rectangle(badgeRect.X - 12 - 46, renderR.Y, 46, renderR.Height);
                    var sizeRect = new Rectangle(pctRect.X - 8 - 66, renderR.Y, 66, renderR.Height);

                    // Indentation is 18 px per Level, starting 30 px in; the icon sits 16 px past
                    // that, after the chevron column.
                    GeniusIcons.Draw(g, IconKeyFor(item.Icon), new RectangleF(iconStartX + 16, renderR.Y + (renderR.Height - 16) / 2f, 16, 16),
                        isSelected ? Color.White : ZenithGlassCapsuleRenderer.TextSecondary, 1.5f);

                    // The name fills the space up to 12 px before the size column, with a 40 px
                    // minimum. Example: X 20 at level 0 gives nameLeft 92 and width 594 - 12 - 92
                    // = 490.
                    int nameLeft = iconStartX + 42;
                    DrawText(g, item.Name, 9.5f, isSelected ? FontStyle.Bold : FontStyle.Regular, isSelected ? Color.White : ZenithGlassCapsuleRenderer.TextPrimary,
                        new Rectangle(nameLeft, renderR.Y, Math.Max(40, sizeRect.X - 12 - nameLeft), renderR.Height), TextFormatFlags.Default);
                    DrawText(g, FormatSize(item.SizeGB), 9.5f, FontStyle.Bold, isSelected ? Color.White : ZenithGlassCapsuleRenderer.TextPrimary,
                        sizeRect, TextFormatFlags.Right);
                    DrawText(g, $"{item.PctOfUsed:0.0}%", 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
                        pctRect, TextFormatFlags.Right);

                    // 三色风险标签
                    Color bg1 = item.RiskLevel == "SAFE" ? ZenithGlassCapsuleRenderer.Emerald
                               : item.RiskLevel == "CAUTION" ? ZenithGlassCapsuleRenderer.Amber : ZenithGlassCapsuleRenderer.Rose;
                    // Any RiskLevel other than SAFE or CAUTION, including CRITICAL, unknown values
                    // and null, gets the rose colour and the system-protected label here, unlike
                    // RiskColor, which maps unknown values to TextSecondary.
                    string riskLabel = item.RiskLevel == "SAFE" ? "可清理"
                                    : item.RiskLevel == "CAUTION" ? "可搬迁" : "系统保护";
                    ZenithGlassCapsuleRenderer.DrawCapsuleBadge(g, badgeRect, riskLabel, bg1, 7.5f);
                }
            }
            else
            {
                // When drilled in, only the drill parent's filtered direct children are drawn,
                // each as a flat tile at its own TreemapBounds.
                if (_treemapDrillParent != null)
                {
                    // 级联视图：平铺渲染该节点的直接子项矩形
                    var children = GetFilteredItemsForChildren(_treemapDrillParent);
                    foreach (var child in children)
                        DrawTreemapTile(g, child, child.TreemapBounds, isNested: false);
                }
                else
                {
                    // 根视图：渲染顶层项
                    foreach (var item in filteredItems)
                    {
                        // 有子项且足够大的块画成容器,其余画成单个方格
                        if (item.Children.Count > 0 && item.TreemapBounds.Width >= 110 && item.TreemapBounds.Height >= 80)
                        {
                            // Containers need both children and at least 110×80 px so that their
                            // title bar and nested tiles have room.
                            DrawTreemapContainer(g, item);
                        }
                        else
                        {
                            // Leaf items and blocks too small for a container become single tiles,
                            // even if they have children.
                            DrawTreemapTile(g, item, item.TreemapBounds, isNested: false);
                        }
                    }
                }
            }

            // The saved clip is restored, so the tooltip and scrollbar are drawn without the
            // content clip.
            g.Clip = oldClip;

            // 绘制悬浮提示卡片
            if (_centerViewType == "TREEMAP")
            {
                // Drawn after all tiles so the card sits on top of them; it does nothing when no
                // treemap item is hovered.
                DrawTreemapTooltip(g);
            }

            // 绘制右侧细滚动条
            if (_maxScrollY > 0)
            {
                // The scrollbar shows only when there is content to scroll; it is 3 px wide and 2
                // px in from the right edge.
                int scrollBarW = 3;
                int barX = _treemapRect.Right - scrollBarW - 2;
                int barH = _treemapRect.Height;
                // The thumb length is the visible share of the total content height, with a 20 px
                // minimum. Example: view 400 and _maxScrollY 600 give ratio 0.4 and a 160 px
                // thumb.
                float thumbRatio = (float)_treemapRect.Height / (_treemapRect.Height + _maxScrollY);
                int thumbH = Math.Max(20, (int)(barH * thumbRatio));
                // The thumb travels over barH - thumbH in proportion to the offset. With the
                // example above and an offset of 300, it sits 120 px below the top.
                int thumbY = _treemapRect.Top + (int)((float)_scrollOffsetY / _maxScrollY * (barH - thumbH));

                using (var scrollBrush = new SolidBrush(Color.FromArgb(90, 140, 150, 165)))
                using (var thumbPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(barX, thumbY, scrollBarW, thumbH), 1))
                {
                    // The rounded path is disposed with the brush once the thumb is filled.
                    g.FillPath(scrollBrush, thumbPath);
                }
            }
        }

        // 顶部过滤胶囊(全部/可搬迁/可清理/系统保护),各带计数
        private void DrawTopFilterPills(Graphics g)
        {
            // Each pill's active state comes from comparing _currentFilter with a fixed key. The
            // "all" pill passes TextSecondary, which DrawFilterPill treats as the sign to draw no
            // colour dot.
            DrawFilterPill(g, _btnFilterAllRect, "全部", _countAll, _currentFilter == "all", ZenithGlassCapsuleRenderer.TextSecondary);
            DrawFilterPill(g, _btnFilterCautionRect, "可搬迁", _countCaution, _currentFilter == "caution", ZenithGlassCapsuleRenderer.Amber);
            DrawFilterPill(g, _btnFilterSafeRect, "可清理", _countSafe, _currentFilter == "safe", ZenithGlassCapsuleRenderer.Emerald);
            DrawFilterPill(g, _btnFilterCriticalRect, "系统保护", _countCritical, _currentFilter == "critical", ZenithGlassCapsuleRenderer.Rose);
        }

        // 单个过滤按钮的绘制
        private void DrawFilterPill(Graphics g, Rectangle rect, string text, int count, bool isActive, Color color)
        {
            // An active pill gets a tint and border in its own colour; an inactive one gets a
            // faint white fill that brightens on hover.
            bool isHover = rect.Contains(_lastMousePos);
            FillRound(g, rect, 8,
                isActive ? Color.FromArgb(38, color) : Color.FromArgb(isHover ? 16 : 10, 255, 255, 255),
                isActive ? Color.FromArgb(90, color) : (Color?)null);

            var xStart = rect.X + 10;
            // The dot is drawn only when the colour is not TextSecondary, and the text then starts
            // 12 px further right.
            if (color != ZenithGlassCapsuleRenderer.TextSecondary)
            {
                using (var brush = new SolidBrush(color))
                {
                    g.FillEllipse(brush, xStart, rect.Y + rect.Height / 2 - 3, 6, 6);
                    xStart += 12;
                }
            }

            // 标签与计数数字
            var useRect = new Rectangle(xStart, rect.Y, rect.Right - 8 - xStart, rect.Height);
            // Both fonts are created and disposed on each call.
            using (var fontLabel = VelteRix.Prototype.Services.ZenithFontManager.Create(9f, isActive ? FontStyle.Bold : FontStyle.Regular))
            using (var fontCount = VelteRix.Prototype.Services.ZenithFontManager.Create(8.5f, FontStyle.Regular))
            {
                var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
                // The label is measured with the same flags used to draw it, so the count can
                // start exactly 5 px after the label's real width.
                var labelSize = TextRenderer.MeasureText(g, text, fontLabel, Size.Empty, flags);
                TextRenderer.DrawText(g, text, fontLabel, useRect, isActive ? ZenithGlassCapsuleRenderer.TextPrimary : ZenithGlassCapsuleRenderer.TextSecondary, flags);
                // The count gets a fixed 40 px box in the muted colour.
                TextRenderer.DrawText(g, count.ToString(), fontCount, new Rectangle(useRect.X + labelSize.Width + 5, useRect.Y, 40, useRect.Height),
                    ZenithGlassCapsuleRenderer.TextMuted, flags);
            }
        }

        // 风险色全走 ZenithGlassCapsuleRenderer 的同一套常量(三色)
        private static Color RiskColor(string risk) => risk switch
        {
            "SAFE" => ZenithGlassCapsuleRenderer.Emerald,
            "CAUTION" => ZenithGlassCapsuleRenderer.Amber,
            "CRITICAL" => ZenithGlassCapsuleRenderer.Rose,
            _ => ZenithGlassCapsuleRenderer.TextSecondary,
        };

        // 顶级容器框:标题栏显示名称与大小,内部平铺直接子项
        private void DrawTreemapContainer(Graphics g, NovaDiskItem item)
        {
            // Frames a top-level folder with a title bar and then draws its filtered children
            // inside it, reusing each child's TreemapBounds.
            var tBounds = item.TreemapBounds;
            // Blocks of 8 px or less in either dimension are skipped entirely.
            if (tBounds.Width <= 8 || tBounds.Height <= 8) return;

            var r = new Rectangle(tBounds.X + 1, tBounds.Y + 1, Math.Max(2, tBounds.Width - 2), Math.Max(2, tBounds.Height - 2));

            bool isSelected = item == _selectedItem;
            // Hover here uses _hoveredTreemapItem, separate from the list view's _hoveredItem.
            bool isHovered = item == _hoveredTreemapItem;
            FillRound(g, r, 8,
                Color.FromArgb(isHovered ? 12 : 7, 255, 255, 255),
                isSelected ? Color.FromArgb(160, Accent) : (isHovered ? Color.FromArgb(40, 255, 255, 255) : (Color?)null));

            var titleBarRect = new Rectangle(r.X + 8, r.Y + 2, r.Width - 16, 22);
            // The "double-click to enter" hint appears only when the frame is at least 200 px
            // wide, and it reserves 60 px on the right of the title text.
            bool showHint = r.Width >= 200;
            int hintWidth = showHint ? 60 : 0;
            DrawText(g, item.Name + "  " + FormatSize(item.SizeGB), 8.5f, FontStyle.Bold,
                ZenithGlassCapsuleRenderer.TextSecondary,
                new Rectangle(titleBarRect.X, titleBarRect.Y, titleBarRect.Width - hintWidth, titleBarRect.Height), TextFormatFlags.Default);

            if (showHint)
            {
                DrawText(g, "双击进入", 8f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
                    new Rectangle(titleBarRect.Right - hintWidth, titleBarRect.Y, hintWidth, titleBarRect.Height), TextFormatFlags.Right);
            }

            // 内部平铺直接子项
            foreach (var child in GetFilteredItemsForChildren(item))
            {
                // Children with empty TreemapBounds are skipped; the rest are drawn as nested
                // tiles over the container's fill.
                if (!child.TreemapBounds.IsEmpty)
                {
                    DrawTreemapTile(g, child, child.TreemapBounds, isNested: true);
                }
            }
        }

        // 单个热力图方格
        private void DrawTreemapTile(Graphics g, NovaDiskItem item, Rectangle bounds, bool isNested)
        {
            // Tiles of 3 px or less in either dimension are not drawn; larger ones are inset 1 px,
            // with each side kept at 2 px or more.
            if (bounds.Width <= 3 || bounds.Height <= 3) return;

            var r = new Rectangle(bounds.X + 1, bounds.Y + 1, Math.Max(2, bounds.Width - 2), Math.Max(2, bounds.Height - 2));

            bool isSelected = item == _selectedItem;
            bool isHovered = item == _hoveredTreemapItem;

            // The fill blends the risk colour into a dark base at 12%, 20% on hover and 26% when
            // selected, so risk stays visible without heavy saturation.
            var baseColor = RiskColor(item.RiskLevel);

            // The corner radius is 4 px for nested tiles and 6 px otherwise, capped at a third of
            // the shorter side and never below 1. Example: a 9×30 tile gets min(6, 3) = 3.
            int cornerR = Math.Min(isNested ? 4 : 6, Math.Min(r.Width, r.Height) / 3);
            var darkBg = Color.FromArgb(25, 26, 31);
            float intensity = isSelected ? 0.26f : (isHovered ? 0.20f : 0.12f);
            FillRound(g, r, Math.Max(1, cornerR),
                ZenithGlassCapsuleRenderer.BlendColor(darkBg, baseColor, intensity),
                isSelected ? Color.FromArgb(220, Accent) : (isHovered ? Color.FromArgb(70, 255, 255, 255) : (Color?)null));

            // 方格太小时不画文字
            if (r.Width < 60 || r.Height < 30) return;

            // Text rows sit at textY, textY + 18 and textY + 38, for the name, size and
            // percentage.
            int textX = r.X + 8;
            int textW = r.Width - 14;
            int textY = r.Y + 6;

            // 标题文本 - 原始名称
            DrawText(g, item.Name, r.Width < 100 ? 8f : 8.5f, isSelected ? FontStyle.Bold : FontStyle.Regular, ZenithGlassCapsuleRenderer.TextPrimary,
                new Rectangle(textX, textY, textW, 18), TextFormatFlags.Default);

            // 字节大小 - 加重白文体现
            if (r.Height >= 50)
            {
                // The size line needs at least 50 px of height, and its font drops to 9 pt below
                // 100 px of width.
                DrawText(g, FormatSize(item.SizeGB), r.Width < 100 ? 9f : 10f, FontStyle.Bold, Color.White,
                    new Rectangle(textX, textY + 18, textW, 20), TextFormatFlags.Default);
            }

            // 降调占比
            if (r.Height >= 72 && r.Width >= 80)
            {
                // The percentage line needs at least 72×80 px so it does not overlap the two rows
                // above it.
                DrawText(g, $"{item.PctOfUsed:0.0}%", 8f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
                    new Rectangle(textX, textY + 38, textW, 16), TextFormatFlags.Default);
            }
        }

        // TREEMAP 视图里悬浮看到的提示框
        private void DrawTreemapTooltip(Graphics g)
        {
            // Nothing is drawn unless the treemap has a hovered item.
            if (_hoveredTreemapItem == null) return;
            var item = _hoveredTreemapItem;

            int tooltipW = 280;
            int tooltipH = 112;
            // The card starts 16 px below and to the right of the cursor.
            int tx = _lastMousePos.X + 16;
            int ty = _lastMousePos.Y + 16;

            // It flips to the left or above the cursor when it would pass the right or bottom
            // edge, then is kept at least 8 px inside the top-left corner. Example: right edge 900
            // and mouse x 700 give 716, which overflows, so x becomes 412.
            if (tx + tooltipW > _treemapRect.Right) tx = _lastMousePos.X - tooltipW - 8;
            if (ty + tooltipH > _treemapRect.Bottom) ty = _lastMousePos.Y - tooltipH - 8;
            tx = Math.Max(_treemapRect.X + 8, tx);
            ty = Math.Max(_treemapRect.Y + 8, ty);

            var rectTooltip = new Rectangle(tx, ty, tooltipW, tooltipH);
            FillRound(g, rectTooltip, 10,
                Color.FromArgb(248, 34, 35, 41), Color.FromArgb(30, 255, 255, 255));

            // The rows step down by 21, 19, 20 and 20 px, so the last 16 px row ends at ty + 106,
            // inside the 112 px card.
            int lineY = ty + 10;
            int textContentLeft = tx + 14;
            int lineWidth = tooltipW - 28;

            DrawText(g, item.Name, 9.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary,
                new Rectangle(textContentLeft, lineY, lineWidth, 20), TextFormatFlags.Default);

            lineY += 21;
            DrawText(g, item.Path, 8f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
                new Rectangle(textContentLeft, lineY, lineWidth, 16), TextFormatFlags.Default);

            lineY += 19;
            DrawText(g, $"{FormatSize(item.SizeGB)}  ·  占已用 {item.PctOfUsed:0.0}%", 9f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextSecondary,
                new Rectangle(textContentLeft, lineY, lineWidth, 18), TextFormatFlags.Default);

            lineY += 20;
            var riskColor = RiskColor(item.RiskLevel);
            // Unknown risk levels get a generic folder label, and RiskColor gives them the
            // TextSecondary dot.
            string riskLabel = item.RiskLevel switch
            {
                "SAFE" => "可清理：临时文件和缓存",
                "CAUTION" => "可搬迁：搬到别的盘，原路径照常能用",
                "CRITICAL" => "系统保护：Windows 需要，不要动",
                _ => "普通文件夹"
            };
            using (var brush = new SolidBrush(riskColor))
            {
                g.FillEllipse(brush, textContentLeft, lineY + 6, 6, 6);
            }
            DrawText(g, riskLabel, 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextSecondary,
                new Rectangle(textContentLeft + 12, lineY, lineWidth - 12, 18), TextFormatFlags.Default);

            lineY += 20;
            // The double-click hint is listed only for items with children, since only those can
            // be entered.
            DrawText(g, item.Children.Count > 0 ? "单击看详情 · 双击进入 · 右键更多" : "单击看详情 · 右键更多", 8f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted,
                new Rectangle(textContentLeft, lineY, lineWidth, 16), TextFormatFlags.Default);
        }
    }
}
