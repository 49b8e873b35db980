/*
 * Draws a home dashboard with GDI+ onto a given Graphics. From top to bottom it shows a clock, a
 * date line with an optional lunar date, a badge counting unfinished Normal to-do items, a grid of
 * six tool cards with painted icons, and a wide panel for adding a task. Layout flows down from
 * one content offset, and each block is placed from the bottom of the one before it. Each element
 * is tested against _lastHoverPoint to choose brighter hover colours, and the badge, card and
 * add-task rectangles are written to instance fields as they are placed. Two static helpers paint
 * the cube and keyboard glyphs inside a given rectangle.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;
using System.Net.Http;
using System.Text.Json;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Paints the whole dashboard in one pass. The field writes happen during drawing, so those
        /// fields describe the layout of the latest call. Hover state for every element comes from
        /// comparing its rectangle with _lastHoverPoint, which this method only reads and never
        /// updates.
        /// </summary>
        private void RenderTodoHomeDashboard(System.Drawing.Graphics g, int curH)
        {
            // Content starts 32 + 48 = 80 pixels down; every later block is placed from
            // this value.
            int contentTop = 32 + 48;
            // All horizontal layout comes from the configured width, and elements keep a 12-pixel
            // margin on each side, which is why drawW - 24 recurs.
            int drawW = Config.Width;
            System.Drawing.Color panelBack = ColorTranslator.FromHtml(Config.ThemeColorHex);
            DateTime now = DateTime.Now;
            // Indexed by (int)DayOfWeek, whose values run from Sunday = 0 to Saturday = 6, so this
            // array must stay in Sunday-first order.
            string[] dayNames = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };

            using Font timeFont = ZenithFontManager.Create(27f, FontStyle.Regular);
            using Font dateFont = ZenithFontManager.Create(9f, FontStyle.Regular);
            using Font sectionFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
            using Font rowFont = ZenithFontManager.Create(9.25f, FontStyle.Regular);
            using StringFormat center = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };
            using StringFormat left = new()
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };

            // Only the Bottom of this rectangle (80 + 70 = 150) is used later, to put the tools
            // heading under the clock.
            Rectangle timeRect = new(12, contentTop, drawW - 24, 70);
            using Font numericFont = ZenithFontManager.CreateNumeric(26f, FontStyle.Bold);
            // The time text starts at (18, 86) and the date line below it at y = 129, so both stay
            // inside the 70-pixel time block.
            ZenithGlassRenderer.DrawDesktopTextWithHalo(g, now.ToString("HH:mm:ss"), numericFont, new PointF(18, contentTop + 6), Color.White);
            string lunar = GetChineseLunarDateString(now);
            // When the lunar string is null or empty, both it and its two-space separator are
            // dropped, so the line ends at the weekday.
            string dateLine = now.ToString("MM月dd日") + "  " + dayNames[(int)now.DayOfWeek] + (string.IsNullOrEmpty(lunar) ? "" : "  " + lunar);
            ZenithGlassRenderer.DrawDesktopTextWithHalo(g, dateLine, dateFont, new PointF(19, contentTop + 49), Color.FromArgb(240, 246, 255));

            // Only items that are not completed and are of type Normal are counted, so other item
            // types never change the badge.
            int pendingCount = Config.Items.Count(x => !x.IsCompleted && x.ItemType == TodoItemType.Normal);
            // The badge is 110 by 48, and its right edge sits 16 pixels in from the window edge
            // (drawW - 126 + 110).
            Rectangle countBadge = new(drawW - 126, contentTop + 12, 110, 48);
            // The rectangle is stored before anything is drawn, so the field is set even on the
            // branch that shows no count.
            _todoHomeCountBadgeRect = countBadge;
            bool countHover = countBadge.Contains(_lastHoverPoint);
            using (GraphicsPath badgePath = ZenithGlassRenderer.CreateRoundedPath(countBadge, 8))
            {
                // With one or more pending items the badge uses an amber gradient and shows the
                // number. At zero it switches to a blue gradient and a done mark. Both branches
                // use the same two-row layout.
                if (pendingCount > 0)
                {
                    using LinearGradientBrush badgeBrush = new(countBadge,
                        countHover ? Color.FromArgb(70, 255, 180, 50) : Color.FromArgb(50, 255, 170, 40),
                        countHover ? Color.FromArgb(45, 255, 140, 30) : Color.FromArgb(30, 255, 120, 20),
                        90f);
                    using Pen badgePen = new(countHover ? Color.FromArgb(220, 255, 200, 90) : Color.FromArgb(120, 255, 190, 70), 1f);
                    g.FillPath(badgeBrush, badgePath);
                    g.DrawPath(badgePen, badgePath);
                    using SolidBrush labelBrush = new(Color.FromArgb(240, 240, 245));
                    using SolidBrush valueBrush = new(Color.FromArgb(255, 220, 65));
                    using Font valueFont = ZenithFontManager.Create(9.2f, FontStyle.Bold);
                    // The title row sits 6 pixels below the badge top and the value row 24 pixels
                    // down; both span the full badge width and are centred.
                    Rectangle lt = new(countBadge.X, countBadge.Y + 6, countBadge.Width, 16);
                    Rectangle lv = new(countBadge.X, countBadge.Y + 24, countBadge.Width, 18);
                    g.DrawString("今日待办", dateFont, labelBrush, lt, center);
                    g.DrawString($"{pendingCount} 项未完成", valueFont, valueBrush, lv, center);
                }
                else
                {
                    using LinearGradientBrush badgeBrush = new(countBadge,
                        countHover ? Color.FromArgb(65, 0, 120, 215) : Color.FromArgb(45, 0, 120, 215),
                        countHover ? Color.FromArgb(35, 0, 80, 180) : Color.FromArgb(25, 0, 80, 180),
                        90f);
                    using Pen badgePen = new(countHover ? Color.FromArgb(180, 100, 180, 255) : Color.FromArgb(90, 100, 180, 255), 1f);
                    g.FillPath(badgeBrush, badgePath);
                    g.DrawPath(badgePen, badgePath);
                    using SolidBrush labelBrush = new(Color.FromArgb(240, 240, 245));
                    using SolidBrush doneBrush = new(Color.FromArgb(120, 210, 255));
                    using Font doneFont = ZenithFontManager.Create(9f, FontStyle.Bold);
                    Rectangle lt = new(countBadge.X, countBadge.Y + 6, countBadge.Width, 16);
                    Rectangle lv = new(countBadge.X, countBadge.Y + 24, countBadge.Width, 18);
                    g.DrawString("今日待办", dateFont, labelBrush, lt, center);
                    g.DrawString("全部已完成 ✓", doneFont, doneBrush, lv, center);
                }
            }

            // The section heading sits 10 pixels below the time block, and the cards begin 22
            // pixels under the heading.
            int sectionY = timeRect.Bottom + 10;
            // The heading is drawn at y = 160 (150 + 10), and the cards then start at 182.
            ZenithGlassRenderer.DrawDesktopTextWithHalo(g, "桌面工具", sectionFont, new PointF(14f, sectionY), Color.White);
            sectionY += 22;

            // The first item of each tuple is the action key: it chooses the icon branch and the
            // chevron, and it is recorded with the card. The second item is the visible label.
            var actions = new[]
            {
                ("tidy", "桌面整理", "整理"),
                ("new_box", "新建收纳", "双功能"),
                ("search", "快速搜索", "搜索"),
                ("quick", "快捷操作", "热键"),
                ("files", "文件管理", "双模式"),
                ("settings", "设置中心", "配置")
            };

            int innerW = drawW - 24;
            int gap = 6;
            // Narrow windows under 320 pixels get two columns with 40-pixel cards; wider
            // ones get three columns with 44-pixel cards.
            int cols = drawW < 320 ? 2 : 3;
            // At width 360 there are three columns, innerW is 336, and cardW = (336 - 12) / 3 =
            // 108. At width 300 there are two, innerW is 276, and cardW = (276 - 6) / 2 = 135.
            // Integer division can leave a pixel or two spare on the right.
            int cardW = (innerW - gap * (cols - 1)) / cols;
            int cardH = cols == 2 ? 40 : 44;
            // Ceiling division: six actions make 2 rows in three columns and 3 rows in two
            // columns, and the count adjusts if actions are added.
            int rows = (actions.Length + cols - 1) / cols;

            using Font iconFont = ZenithFontManager.Create(9f, FontStyle.Regular);
            using Font menuFont = ZenithFontManager.Create(8.5f, FontStyle.Bold);
            using Font chevronFont = ZenithFontManager.Create(7.5f, FontStyle.Bold);
            for (int i = 0; i < actions.Length; i++)
            {
                // Cards fill row by row, so with three columns index 4 lands in row 1, column 1.
                int rowIdx = i / cols;
                int colIdx = i % cols;
                // Rows step by the card height plus the gap: with three columns the second row
                // starts at 182 + 50 = 232.
                Rectangle cardRect = new(12 + colIdx * (cardW + gap), sectionY + rowIdx * (cardH + gap), cardW, cardH);
                bool hover = cardRect.Contains(_lastHoverPoint);
                string action = actions[i].Item1;
                using GraphicsPath cardPath = ZenithGlassRenderer.CreateRoundedPath(cardRect, 8);
                Color cardBack = hover ? Color.FromArgb(120, 32, 46, 68) : Color.FromArgb(75, 18, 26, 38);
                Color cardBorder = hover ? Color.FromArgb(160, 255, 255, 255) : Color.FromArgb(55, 255, 255, 255);
                using (SolidBrush cardBrush = new(cardBack))
                    g.FillPath(cardBrush, cardPath);
                // The gloss line is inset 5 pixels from each side to clear the rounded corners and
                // sits 1 pixel below the top. It is drawn before the border, so the border paints
                // over its ends.
                if (hover)
                {
                    using Pen topGloss = new(Color.FromArgb(150, 255, 255, 255), 1f);
                    g.DrawLine(topGloss, cardRect.X + 5, cardRect.Y + 1, cardRect.Right - 5, cardRect.Y + 1);
                }
                using (Pen cardPen = new(cardBorder, 1f))
                    g.DrawPath(cardPen, cardPath);

                // Two-column cards are shorter (40) but get the larger icon (24 instead of 22).
                // The icon is centred vertically, for example (44 - 22) / 2 = 11 pixels from the
                // card top.
                int iconSize = cols == 2 ? 24 : 22;
                Rectangle iconRect = new(cardRect.X + 6, cardRect.Y + (cardH - iconSize) / 2, iconSize, iconSize);
                using (GraphicsPath iconPath = ZenithGlassRenderer.CreateRoundedPath(iconRect, 6))
                {
                    // Each listed key gets its own gradient and glyph. Any other key, including
                    // "settings", falls through to the last branch, which draws a gear.
                    if (action == "new_box")
                    {
                        using LinearGradientBrush ib = new(iconRect,
                            Color.FromArgb(hover ? 245 : 195, 0, 225, 165),
                            Color.FromArgb(hover ? 220 : 165, 0, 155, 225),
                            45f);
                        using Pen ip = new(Color.FromArgb(220, 180, 255, 225), 1f);
                        g.FillPath(ib, iconPath);
                        g.DrawPath(ip, iconPath);
                        DrawNewBoxJewelIcon(g, iconRect);
                    }
                    else if (action == "quick")
                    {
                        using LinearGradientBrush ib = new(iconRect,
                            Color.FromArgb(hover ? 245 : 200, 120, 85, 255),
                            Color.FromArgb(hover ? 220 : 170, 45, 135, 255),
                            45f);
                        using Pen ip = new(Color.FromArgb(220, 205, 185, 255), 1f);
                        g.FillPath(ib, iconPath);
                        g.DrawPath(ip, iconPath);
                        DrawQuickActionsJewelIcon(g, iconRect);
                    }
                    else if (action == "tidy")
                    {
                        using LinearGradientBrush ib = new(iconRect,
                            Color.FromArgb(hover ? 210 : 150, 255, 175, 45),
                            Color.FromArgb(hover ? 180 : 120, 255, 115, 25),
                            45f);
                        using Pen ip = new(Color.FromArgb(200, 255, 220, 130), 1f);
                        g.FillPath(ib, iconPath);
                        g.DrawPath(ip, iconPath);
                        // The white polygon is laid out around the icon centre, reaching 6 pixels
                        // above and below it and 4 pixels to each side.
                        int wcx = iconRect.X + iconRect.Width / 2;
                        int wcy = iconRect.Y + iconRect.Height / 2;
                        PointF[] wand = new[]
                        {
                            new PointF(wcx + 1f, wcy - 6f),
                            new PointF(wcx - 4f, wcy),
                            new PointF(wcx - 0.5f, wcy),
                            new PointF(wcx - 1f, wcy + 6f),
                            new PointF(wcx + 4f, wcy - 0.5f),
                            new PointF(wcx + 0.5f, wcy - 0.5f)
                        };
                        using SolidBrush wb = new(Color.White);
                        g.FillPolygon(wb, wand);
                    }
                    else if (action == "search")
                    {
                        using LinearGradientBrush ib = new(iconRect,
                            Color.FromArgb(hover ? 210 : 150, 30, 165, 255),
                            Color.FromArgb(hover ? 180 : 120, 0, 120, 225),
                            45f);
                        using Pen ip = new(Color.FromArgb(200, 170, 225, 255), 1f);
                        g.FillPath(ib, iconPath);
                        g.DrawPath(ip, iconPath);
                        // The lens centre is moved 2 pixels up and left of the icon centre so the
                        // diagonal handle, running from +3 to +7, stays inside the icon box.
                        int scx = iconRect.X + iconRect.Width / 2 - 2;
                        int scy = iconRect.Y + iconRect.Height / 2 - 2;
                        using Pen sp = new(Color.White, 1.8f);
                        g.DrawEllipse(sp, scx - 4, scy - 4, 8, 8);
                        g.DrawLine(sp, scx + 3, scy + 3, scx + 7, scy + 7);
                    }
                    else if (action == "files")
                    {
                        using LinearGradientBrush ib = new(iconRect,
                            Color.FromArgb(hover ? 210 : 150, 0, 205, 180),
                            Color.FromArgb(hover ? 180 : 120, 0, 155, 145),
                            45f);
                        using Pen ip = new(Color.FromArgb(200, 160, 255, 240), 1f);
                        g.FillPath(ib, iconPath);
                        g.DrawPath(ip, iconPath);
                        // The folder is inset 3 pixels from the left and 4 from the top, and its
                        // size is the icon width minus 6, which keeps it inside the rounded frame.
                        VectorIconRenderer.DrawFolderIcon(g, iconRect.X + 3, iconRect.Y + 4, iconRect.Width - 6);
                    }
                    else
                    {
                        using LinearGradientBrush ib = new(iconRect,
                            Color.FromArgb(hover ? 190 : 130, 110, 140, 185),
                            Color.FromArgb(hover ? 170 : 110, 75, 95, 140),
                            45f);
                        using Pen ip = new(Color.FromArgb(200, 190, 215, 250), 1f);
                        g.FillPath(ib, iconPath);
                        g.DrawPath(ip, iconPath);
                        int gcx = iconRect.X + iconRect.Width / 2;
                        int gcy = iconRect.Y + iconRect.Height / 2;
                        using Pen gp = new(Color.White, 1.6f);
                        g.DrawEllipse(gp, gcx - 3, gcy - 3, 6, 6);
                        // Eight spokes at 45-degree steps run from radius 3.5 to 6.5, just outside
                        // the ring of radius 3, so the gear teeth don't overlap the ring stroke.
                        for (int k = 0; k < 8; k++)
                        {
                            double ang = k * Math.PI / 4.0;
                            float x1 = (float)(gcx + Math.Cos(ang) * 3.5);
                            float y1 = (float)(gcy + Math.Sin(ang) * 3.5);
                            float x2 = (float)(gcx + Math.Cos(ang) * 6.5);
                            float y2 = (float)(gcy + Math.Sin(ang) * 6.5);
                            g.DrawLine(gp, x1, y1, x2, y2);
                        }
                    }
                }

                // The icon starts 6 pixels into the card, so adding iconSize + 8 leaves a 2-pixel
                // gap between the icon and the label.
                int labelX = cardRect.X + iconSize + 8;
                // Cards with a dropdown chevron reserve 13 on the right; others keep only 4
                // pixels.
                int chevronX = (action == "new_box" || action == "files") ? cardRect.Right - 13 : cardRect.Right - 4;
                // In a 108-wide card with a 22 icon, labelX is X + 30, so labelW is 65 with a
                // chevron and 74 without. The floor of 20 stops very narrow windows from producing
                // a zero or negative text width.
                int labelW = Math.Max(20, chevronX - labelX);
                using SolidBrush textBrush = new(hover ? Color.White : (action == "new_box" || action == "quick"
                    ? Color.FromArgb(250, 252, 255)
                    : Color.FromArgb(235, 242, 250)));
                g.DrawString(actions[i].Item2, iconFont, textBrush, new Rectangle(labelX, cardRect.Y, labelW, cardRect.Height), left);
                // Only the new_box and files cards show the dropdown chevron, which matches the
                // wider right reserve above.
                if (action == "new_box" || action == "files")
                {
                    using SolidBrush chevronBrush = new(hover ? Color.FromArgb(0, 245, 185) : Color.FromArgb(140, 180, 210));
                    // The chevron box is fixed at 14 pixels from the right edge, independent of
                    // the 13 reserved for it above.
                    g.DrawString("▾", chevronFont, chevronBrush, new Rectangle(cardRect.Right - 14, cardRect.Y, 12, cardH), center);
                }
                // Each call appends every card's rectangle and key to the list in the same order
                // as the actions array.
                _todoHomeActionRects.Add((cardRect, action));
            }

            // With three columns, blankY = 182 + 2 * (44 + 6) + 12 = 294, so the panel sits 18
            // pixels under the last card row. With two columns it is 182 + 3 * 46 + 12 = 332.
            int blankY = sectionY + rows * (cardH + gap) + 12;
            _todoHomeAddTaskRect = new Rectangle(12, blankY, drawW - 24, 48);
            bool blankHover = _todoHomeAddTaskRect.Contains(_lastHoverPoint);
            using (GraphicsPath blankPath = ZenithGlassRenderer.CreateRoundedPath(_todoHomeAddTaskRect, 8))
            {
                // The panel reuses the tool cards' idle and hover colours, so it reads as one more
                // card.
                Color bb = blankHover ? Color.FromArgb(120, 32, 46, 68) : Color.FromArgb(75, 18, 26, 38);
                Color bd = blankHover ? Color.FromArgb(160, 255, 255, 255) : Color.FromArgb(55, 255, 255, 255);
                using (SolidBrush blankBrush = new(bb))
                using (Pen blankPen = new(bd, 1f))
                {
                    g.FillPath(blankBrush, blankPath);
                    g.DrawPath(blankPen, blankPath);
                }
            }
            // The label box starts 16 pixels in and is 96 wide. The hint starts at +116, leaving a
            // 4-pixel gap, and stops 10 pixels before the panel's right edge.
            ZenithGlassRenderer.DrawDesktopTextWithHalo(g, "＋ 记录待办", sectionFont, new Rectangle(_todoHomeAddTaskRect.X + 16, _todoHomeAddTaskRect.Y, 96, _todoHomeAddTaskRect.Height), left, Color.White);
            Color hint = blankHover ? Color.FromArgb(240, 250, 255) : Color.FromArgb(200, 225, 250);
            ZenithGlassRenderer.DrawDesktopTextWithHalo(g, "进入提醒页快速添加日常任务与重要日程", dateFont, new Rectangle(_todoHomeAddTaskRect.X + 116, _todoHomeAddTaskRect.Y, _todoHomeAddTaskRect.Width - 126, _todoHomeAddTaskRect.Height), left, hint);

            // Reset on every render and nothing is drawn for it here. Rectangle.Empty contains no
            // point, so any Contains test against this field is false.
            _todoHomePetRect = Rectangle.Empty;
        }
        private static void DrawNewBoxJewelIcon(System.Drawing.Graphics g, Rectangle r)
        {
            // The centre is kept as a float, so odd-sized rectangles keep their half-pixel centre
            // and the cube stays symmetric.
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            using Pen outline = new(Color.White, 1.2f);
            // The top face is a diamond from cy - 5.5 to cy + 0.5. The left and right faces share
            // its lower edges and drop 5 pixels, forming a small isometric cube 11 pixels wide.
            PointF[] top = { new(cx, cy - 5.5f), new(cx + 5.5f, cy - 2.5f), new(cx, cy + 0.5f), new(cx - 5.5f, cy - 2.5f) };
            using (SolidBrush whiteFace = new(Color.FromArgb(250, 255, 255, 255)))
            {
                g.FillPolygon(whiteFace, top);
                g.DrawPolygon(outline, top);
            }
            PointF[] left = { new(cx - 5.5f, cy - 2.5f), new(cx, cy + 0.5f), new(cx, cy + 5.5f), new(cx - 5.5f, cy + 2.5f) };
            // Face alpha falls from top (250) to left (195) to right (155), so the three faces
            // read as differently lit against the gradient behind them.
            using (SolidBrush leftFace = new(Color.FromArgb(195, 240, 255, 250)))
            {
                g.FillPolygon(leftFace, left);
                g.DrawPolygon(outline, left);
            }
            PointF[] right = { new(cx, cy + 0.5f), new(cx + 5.5f, cy - 2.5f), new(cx + 5.5f, cy + 2.5f), new(cx, cy + 5.5f) };
            using (SolidBrush rightFace = new(Color.FromArgb(155, 215, 250, 240)))
            {
                g.FillPolygon(rightFace, right);
                g.DrawPolygon(outline, right);
            }
            using Pen plus = new(Color.FromArgb(0, 160, 115), 1.3f);
            // The plus is centred on (cx, cy - 2.5), the middle of the top face, and is 3 pixels
            // each way. It is drawn last so no face covers it.
            g.DrawLine(plus, cx, cy - 4f, cx, cy - 1f);
            g.DrawLine(plus, cx - 1.5f, cy - 2.5f, cx + 1.5f, cy - 2.5f);
        }
        private static void DrawQuickActionsJewelIcon(System.Drawing.Graphics g, Rectangle r)
        {
            float cx = r.X + r.Width / 2f;
            float cy = r.Y + r.Height / 2f;
            // The keycap is 14 by 9.5 around the centre, and the int casts below truncate it. For
            // example, at cx = cy = 12 the path becomes (5, 7, 14, 9).
            RectangleF rect = new(cx - 7f, cy - 4.5f, 14f, 9.5f);
            using Pen ol = new(Color.White, 1.2f);
            using GraphicsPath keyPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle((int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height), 3);
            using (SolidBrush keyBg = new(Color.FromArgb(65, 255, 255, 255)))
            {
                g.FillPath(keyBg, keyPath);
                g.DrawPath(ol, keyPath);
            }
            using SolidBrush key = new(Color.White);
            // Four small key dots sit in a row 2.5 pixels above the centre, and a 7-pixel bar
            // below the centre acts as the space key.
            g.FillRectangle(key, cx - 5f, cy - 2.5f, 1.8f, 1.5f);
            g.FillRectangle(key, cx - 1.8f, cy - 2.5f, 1.8f, 1.5f);
            g.FillRectangle(key, cx + 1.4f, cy - 2.5f, 1.8f, 1.5f);
            g.FillRectangle(key, cx + 4.2f, cy - 2.5f, 1.5f, 1.5f);
            g.FillRectangle(key, cx - 3.5f, cy + 1f, 7f, 1.5f);
            using SolidBrush bolt = new(Color.FromArgb(255, 235, 75));
            using Pen boltOl = new(Color.FromArgb(210, 130, 0), 0.8f);
            // The bolt covers the right half of the keycap and is filled and then outlined after
            // everything else, so it stays on top of the keys.
            PointF[] b = { new(cx + 3.5f, cy - 5.5f), new(cx + 0.8f, cy - 0.8f), new(cx + 3.2f, cy - 0.8f), new(cx + 0.8f, cy + 5f), new(cx + 5.5f, cy - 0.5f), new(cx + 3.2f, cy - 0.5f) };
            g.FillPolygon(bolt, b);
            g.DrawPolygon(boltOl, b);
        }
    }
}
