/*
 * Paints the to-do list mode of a tile window with GDI+. Each item becomes a rounded card that can
 * show a priority accent strip, a check glyph, an expand arrow, countdown and step badges, a
 * title, tag and reminder pills, a detail summary, hover-only notify and delete glyphs, and an
 * expanded step list. Cards stack downward from contentTop, shifted by _todoScrollOffset, and
 * cards outside the visible band are skipped without drawing anything. While drawing, the method
 * adds each visible card's hit rectangles, paired with the item, to the _todoItemRects,
 * _todoStepRects, _todoAddStepRects, _todoListDetailRects, _todoListTitleRects and
 * _todoListPinRects collections, so hit-testing depends on the most recent paint. This method only
 * appends to those collections and never clears them. ResolveTodoTitleColor turns an item's
 * optional hex title colour into a Color and falls back when the value is blank or cannot be
 * parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Draws every item in list order. curH is the bottom limit used for culling, and hover
        /// styling compares rectangles against the stored _lastHoverPoint rather than a live mouse
        /// position.
        /// </summary>
        private void RenderTodoListMode(System.Drawing.Graphics g, List<Storage.TileCustomItem> items, int contentTop, int contentHeight, int curH)
        {
            // The fonts are created once per paint and disposed when the method returns. font is
            // used for titles and steps, strikeFont for completed ones, tagFont for pills and
            // small glyphs, prioFont for badges, and stepFont for the expand arrow.
            using var font = Services.ZenithFontManager.Create(11.5f, System.Drawing.FontStyle.Bold);
            using var strikeFont = Services.ZenithFontManager.Create(11.5f, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Strikeout);
            using var tagFont = Services.ZenithFontManager.Create(8.25f, System.Drawing.FontStyle.Bold);
            using var prioFont = Services.ZenithFontManager.Create(8.0f, System.Drawing.FontStyle.Bold);
            using var stepFont = Services.ZenithFontManager.Create(7.5f, System.Drawing.FontStyle.Bold);
            
            // sfLeft draws a single line, centred vertically and cut off with an ellipsis; titles,
            // summaries and step text use it. sfCenter centres badge text and glyphs in both
            // directions.
            using var sfLeft = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Near, LineAlignment = System.Drawing.StringAlignment.Center, Trimming = System.Drawing.StringTrimming.EllipsisCharacter, FormatFlags = System.Drawing.StringFormatFlags.NoWrap };
            using var sfCenter = new System.Drawing.StringFormat { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center };

            // The first card starts 4 px below the content top, moved up by the scroll offset. For
            // example, contentTop 40 and offset 100 put the first card at -56, above the visible
            // band.
            int curY = contentTop + 4 - _todoScrollOffset;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                bool hasSteps = item.Steps.Count > 0;
                bool showSteps = item.IsExpanded && hasSteps;
                // A collapsed card is 56 px tall. Expanding adds 26 px per step plus 28 px for the
                // separator gap and the add-step row. With 3 steps that is 3*26+28 = 106, so
                // itemHeight is 162 and the next card starts 168 px lower, counting the 6 px gap.
                int stepsHeight = showSteps ? (item.Steps.Count * 26 + 28) : 0;
                int itemHeight = 56 + stepsHeight;

                int drawY = curY;
                // curY moves forward before the cull test, so skipped cards still take up their
                // space and later cards keep their correct scrolled positions.
                curY += itemHeight + 6;

                // A card is skipped when it ends above contentTop or starts below curH. A skipped
                // card adds no hit rectangles, so only cards drawn in this pass can be matched by
                // hit-testing.
                if (drawY + itemHeight < contentTop || drawY > curH) continue;

                // The card spans the window width minus a 10 px margin on each side.
                var rowRect = new System.Drawing.Rectangle(10, drawY, Config.Width - 20, itemHeight);
                bool rowHover = rowRect.Contains(_lastHoverPoint);
                
                // The card fill is a vertical gradient (90°). Hovering brightens both gradient
                // colours and thickens the border from 1 to 1.5 px.
                using (var path = ZenithGlassRenderer.CreateRoundedPath(rowRect, 9))
                using (var rowBrush = new System.Drawing.Drawing2D.LinearGradientBrush(rowRect, 
                            rowHover ? System.Drawing.Color.FromArgb(65, 40, 120, 200) : System.Drawing.Color.FromArgb(38, 30, 90, 160), 
                            rowHover ? System.Drawing.Color.FromArgb(45, 20, 60, 120) : System.Drawing.Color.FromArgb(18, 15, 45, 80), 
                            90f))
                using (var rowBorderPen = new System.Drawing.Pen(rowHover ? System.Drawing.Color.FromArgb(160, 80, 180, 255) : System.Drawing.Color.FromArgb(68, 100, 160, 220), rowHover ? 1.5f : 1f))
                {
                    g.FillPath(rowBrush, path);
                    g.DrawPath(rowBorderPen, path);

                    // An item with no PriorityColor uses the default mint hex. The resulting
                    // colour drives the accent strip, the check glyph, the expanded arrow and
                    // completed step circles.
                    var prioCol = System.Drawing.ColorTranslator.FromHtml(item.PriorityColor ?? "#00DCA0");
                    using var accentBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, prioCol));
                    // The 4 px wide, 34 px tall accent strip
                    // at x = 12 sits inside the card's 10 px left margin.
                    g.FillRectangle(accentBrush, 12, drawY + 10, 4, 34);

                    // On hover, a faint 8×38 band in the priority colour (alpha 40) widens the
                    // accent area behind the strip.
                    if (rowHover)
                    {
                        using var handleBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, prioCol));
                        g.FillRectangle(handleBrush, 10, drawY + 8, 8, 38);
                    }

                    // The 24 px check area at x = 20 is drawn by DrawCatPaw from the completion
                    // state, hover state and priority colour, and its rectangle is saved with the
                    // card entry.
                    var checkRect = new System.Drawing.Rectangle(20, drawY + 15, 24, 24);
                    bool checkHover = checkRect.Contains(_lastHoverPoint);
                    VelteRix.Prototype.Assets.PrireNorIconBuilder.DrawCatPaw(g, checkRect, item.IsCompleted, checkHover, prioCol);

                    // Without steps, expandRect stays Rectangle.Empty. Its zero size means a
                    // Contains test on the stored entry always returns false.
                    var expandRect = System.Drawing.Rectangle.Empty;
                    int leftTitleX = 50;
                    // With steps, an arrow at x = 46 shows ▼ when expanded and ▶ when collapsed,
                    // and the title start moves from 50 to 64 to make room.
                    if (hasSteps)
                    {
                        expandRect = new System.Drawing.Rectangle(46, drawY + 13, 16, 16);
                        string arrow = showSteps ? "▼" : "▶";
                        using var arrowBrush = new System.Drawing.SolidBrush(showSteps ? prioCol : System.Drawing.Color.FromArgb(170, 195, 220));
                        g.DrawString(arrow, stepFont, arrowBrush, expandRect, sfCenter);
                        leftTitleX = 64;
                    }

                    bool isEvent = item.IsEvent();
                    bool hasDetail = Notes.NoteStore.HasDetail(item);
                    bool isPinned = item.IsPinned;
                    // rightModuleReserved tracks how much width at the right edge is taken, so the
                    // title and summary stay clear of it. The base is 66 for the notify/delete
                    // zone, plus 24 for a detail chevron and 22 for a pin. With both, it is 112
                    // before any badges.
                    int rightModuleReserved = 66 + (hasDetail ? 24 : 0) + (isPinned ? 22 : 0);

                    if (isEvent)
                    {
                        // An event with no TargetDate shows a fixed placeholder label with both
                        // flags false, so it gets the mint style. Otherwise GetCountdownInfo
                        // supplies the text and flags, and its first value is ignored.
                        var (_, cdText, isImminent, isCompletedFlag) = item.TargetDate == null ? (0, "目标倒数", false, false) : item.GetCountdownInfo(null);
                        string badgeText = cdText;
                        
                        // Each badge is placed just left of the space already reserved, then grows
                        // the reservation by its width plus a gap. For example, Width 400 with
                        // reserved 66 puts this badge at x 252–332 and raises the reservation to
                        // 152.
                        var countBadgeRect = new System.Drawing.Rectangle(Config.Width - rightModuleReserved - 82, drawY + 11, 80, 20);
                        rightModuleReserved += 86;

                        using (var badgePath = ZenithGlassRenderer.CreateRoundedPath(countBadgeRect, 10))
                        {
                            // Style priority: imminent (gold) wins over completed (grey), and
                            // anything else is mint.
                            if (isImminent)
                            {
                                using (var gold = new System.Drawing.Drawing2D.LinearGradientBrush(countBadgeRect, System.Drawing.Color.FromArgb(240, 255, 200, 0), System.Drawing.Color.FromArgb(240, 255, 120, 0), 45f))
                                {
                                    g.FillPath(gold, badgePath);
                                    g.DrawString(badgeText, prioFont, System.Drawing.Brushes.Black, countBadgeRect, sfCenter);
                                }
                            }
                            else if (isCompletedFlag)
                            {
                                using (var greyBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(80, 90, 110)))
                                {
                                    g.FillPath(greyBrush, badgePath);
                                    g.DrawString(badgeText, prioFont, System.Drawing.Brushes.LightGray, countBadgeRect, sfCenter);
                                }
                            }
                            else
                            {
                                using (var mint = new System.Drawing.Drawing2D.LinearGradientBrush(countBadgeRect, System.Drawing.Color.FromArgb(220, 0, 220, 160), System.Drawing.Color.FromArgb(220, 0, 160, 240), 45f))
                                {
                                    g.FillPath(mint, badgePath);
                                    g.DrawString(badgeText, prioFont, System.Drawing.Brushes.Black, countBadgeRect, sfCenter);
                                }
                            }
                        }
                    }

                    if (hasSteps)
                    {
                        // Counts completed steps, for example "★ 2/5 步". The badge sits left of
                        // whatever is already reserved, such as the countdown badge, and reserves
                        // 76 px (70 width + 6 gap).
                        int completedCount = item.Steps.Count(ts => ts.IsCompleted);
                        string stepText = $"★ {completedCount}/{item.Steps.Count} 步";
                        var stepRectBadge = new System.Drawing.Rectangle(Config.Width - rightModuleReserved - 72, drawY + 11, 70, 20);
                        rightModuleReserved += 76;
                        
                        using (var stepBadgePath = ZenithGlassRenderer.CreateRoundedPath(stepRectBadge, 10))
                        using (var stepBg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(40, 255, 255, 255)))
                        using (var stepBorder = new System.Drawing.Pen(System.Drawing.Color.FromArgb(80, 255, 255, 255), 1f))
                        {
                            g.FillPath(stepBg, stepBadgePath);
                            g.DrawPath(stepBorder, stepBadgePath);
                            using var stepTextBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(210, 235, 255));
                            g.DrawString(stepText, prioFont, stepTextBrush, stepRectBadge, sfCenter);
                        }
                    }

                    // The title gets whatever width remains between leftTitleX and the reserved
                    // zone, minus 6, with a floor of 60. For example, Width 400, leftTitleX 64 and
                    // reserved 228 give 102.
                    int titleMaxWidth = System.Math.Max(60, Config.Width - leftTitleX - rightModuleReserved - 6);
                    var titleRect = new System.Drawing.Rectangle(leftTitleX, drawY + 5, titleMaxWidth, 24);
                    var customTitleColor = ResolveTodoTitleColor(item, System.Drawing.Color.White);
                    // A completed item ignores its custom title colour and is drawn in muted
                    // blue-grey with the strikeout font.
                    using var titleBrush = new System.Drawing.SolidBrush(item.IsCompleted ? System.Drawing.Color.FromArgb(145, 170, 195) : customTitleColor);
                    string safeTitle = ZenithGlassRenderer.SanitizeGdiString(item.Title);
                    g.DrawString(safeTitle, item.IsCompleted ? strikeFont : font, titleBrush, titleRect, sfLeft);

                    // footerX is a running x position for the pills on the second line (y + 32):
                    // the tag first, then the reminder, then the summary.
                    int footerX = leftTitleX;
                    if (!string.IsNullOrEmpty(item.Tag))
                    {
                        string tag = ZenithGlassRenderer.SanitizeGdiString(item.Tag);
                        string tagStr = "#" + tag;
                        var tagSize = g.MeasureString(tagStr, tagFont);
                        // The tag pill is the measured text width plus 12 px of padding, never
                        // below 46. The footer position then moves past it plus a 6 px gap.
                        int tagW = System.Math.Max(46, (int)System.Math.Ceiling(tagSize.Width) + 12);
                        var tagRect = new System.Drawing.Rectangle(footerX, drawY + 32, tagW, 18);
                        
                        using var tagPath = ZenithGlassRenderer.CreateRoundedPath(tagRect, 9);
                        // The sanitized tag text is matched exactly. The listed names each get
                        // their own background, border and text colours, and any other tag uses
                        // the neutral last case.
                        var (tBg, tBord, tText) = tag switch
                        {
                            "今日要事" => (System.Drawing.Color.FromArgb(55, 255, 170, 0), System.Drawing.Color.FromArgb(140, 255, 180, 0), System.Drawing.Color.FromArgb(255, 220, 90)),
                            "日程提醒" => (System.Drawing.Color.FromArgb(55, 0, 200, 255), System.Drawing.Color.FromArgb(140, 0, 220, 255), System.Drawing.Color.FromArgb(110, 235, 255)),
                            "灵感便签" => (System.Drawing.Color.FromArgb(55, 180, 120, 255), System.Drawing.Color.FromArgb(140, 195, 130, 255), System.Drawing.Color.FromArgb(225, 185, 255)),
                            "工作" => (System.Drawing.Color.FromArgb(55, 70, 160, 255), System.Drawing.Color.FromArgb(140, 90, 180, 255), System.Drawing.Color.FromArgb(150, 205, 255)),
                            "倒数" => (System.Drawing.Color.FromArgb(55, 0, 230, 160), System.Drawing.Color.FromArgb(140, 0, 245, 170), System.Drawing.Color.FromArgb(120, 250, 205)),
                            "已完成" => (System.Drawing.Color.FromArgb(45, 100, 220, 120), System.Drawing.Color.FromArgb(120, 110, 230, 130), System.Drawing.Color.FromArgb(160, 245, 180)),
                            _ => (System.Drawing.Color.FromArgb(45, 130, 160, 190), System.Drawing.Color.FromArgb(100, 150, 180, 210), System.Drawing.Color.FromArgb(215, 235, 250))
                        };
                        using (var fillBrush = new System.Drawing.SolidBrush(tBg)) g.FillPath(fillBrush, tagPath);
                        using (var borderPen = new System.Drawing.Pen(tBord, 1f)) g.DrawPath(borderPen, tagPath);
                        using (var textBrush = new System.Drawing.SolidBrush(tText)) g.DrawString(tagStr, tagFont, textBrush, tagRect, sfCenter);
                        footerX += tagW + 6;
                    }

                    // reminderMaxX marks where the summary may begin: after the reminder pill if
                    // there is one, otherwise right after the tag.
                    int reminderMaxX = footerX;
                    if (item.ReminderTime != null)
                    {
                        var remindTime = item.ReminderTime.Value;
                        // The current time is read once so the countdown text and the missed and
                        // today flags all agree.
                        var nowTime = System.DateTime.Now;
                        string remindText = FormatReminderCountdown(remindTime, nowTime, item.IsCompleted);
                        // A reminder is missed when its time has passed and the item is not
                        // completed; it then shows red with a warning icon. Otherwise, a reminder
                        // on the same calendar day shows amber, and any other shows blue.
                        // Completed items are never missed or today, so they always show blue.
                        bool missed = remindTime <= nowTime && !item.IsCompleted;
                        bool isToday = remindTime.Date == nowTime.Date && !item.IsCompleted;
                        string icon = missed ? "⚠️ " : "⏰ ";
                        string labelStr = icon + remindText;
                        
                        var remindSize = g.MeasureString(labelStr, tagFont);
                        // The reminder pill is at least 72 px wide, with 12 px of padding around
                        // the measured label.
                        int rmW = System.Math.Max(72, (int)System.Math.Ceiling(remindSize.Width) + 12);
                        var timeRect = new System.Drawing.Rectangle(footerX, drawY + 32, rmW, 18);
                        reminderMaxX = footerX + rmW + 6;

                        using var tPath = ZenithGlassRenderer.CreateRoundedPath(timeRect, 9);
                        var tBg = missed ? System.Drawing.Color.FromArgb(65, 255, 60, 60) : isToday ? System.Drawing.Color.FromArgb(60, 255, 170, 0) : System.Drawing.Color.FromArgb(50, 0, 180, 240);
                        var tBorder = missed ? System.Drawing.Color.FromArgb(150, 255, 80, 80) : isToday ? System.Drawing.Color.FromArgb(140, 255, 190, 0) : System.Drawing.Color.FromArgb(120, 0, 210, 255);
                        var tText = missed ? System.Drawing.Color.FromArgb(255, 150, 150) : isToday ? System.Drawing.Color.FromArgb(255, 220, 100) : System.Drawing.Color.FromArgb(170, 235, 255);
                        using (var bg = new System.Drawing.SolidBrush(tBg)) g.FillPath(bg, tPath);
                        using (var border = new System.Drawing.Pen(tBorder, 1f)) g.DrawPath(border, tPath);
                        using (var text = new System.Drawing.SolidBrush(tText)) g.DrawString(labelStr, tagFont, text, timeRect, sfCenter);
                    }

                    if (hasDetail)
                    {
                        // The summary fills the gap between the footer pills and the reserved
                        // right zone. It is drawn only when that gap is at least 40 px, and the
                        // chevron is drawn either way.
                        int summaryWidth = Config.Width - rightModuleReserved - reminderMaxX - 6;
                        if (summaryWidth >= 40)
                        {
                            using var sumFont = Services.ZenithFontManager.Create(7.8f, System.Drawing.FontStyle.Regular);
                            using var sumBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(190, 218, 240));
                            g.DrawString(
                                Notes.NoteStore.SummaryFor(item),
                                sumFont,
                                sumBrush,
                                new System.Drawing.Rectangle(reminderMaxX, drawY + 32, summaryWidth, 18),
                                sfLeft);
                        }

                        // The detail chevron sits at Width - 84, left of the notify slot. A title
                        // rectangle is saved only for items that have detail, paired with that
                        // item.
                        var detailRect = new System.Drawing.Rectangle(Config.Width - 84, drawY + 11, 20, 20);
                        GeniusIcons.Draw(
                            g,
                            "chevron-right",
                            new System.Drawing.RectangleF(detailRect.X + 7f, detailRect.Y + 5.5f, 6f, 9f),
                            System.Drawing.Color.FromArgb(170, 195, 220),
                            1.6f);
                        _todoListDetailRects.Add((detailRect, item));
                        _todoListTitleRects.Add((titleRect, item));
                    }

                    if (isPinned)
                    {
                        // The pin takes the Width - 84 slot, or moves 22 px further left when a
                        // detail chevron already occupies it.
                        var pinRect = new System.Drawing.Rectangle(Config.Width - 84 - (hasDetail ? 22 : 0), drawY + 11, 20, 20);
                        GeniusIcons.Draw(
                            g,
                            "pin",
                            new System.Drawing.RectangleF(pinRect.X + 4f, pinRect.Y + 3f, 12f, 14f),
                            System.Drawing.Color.FromArgb(255, 205, 90),
                            1.5f);
                        _todoListPinRects.Add((pinRect, item));
                    }

                    // The notify and delete rectangles are computed on every paint and saved with
                    // the card entry, even though their glyphs appear only while the card is
                    // hovered.
                    var notifyRect = new System.Drawing.Rectangle(Config.Width - 62, drawY + 11, 20, 20);
                    var deleteRect = new System.Drawing.Rectangle(Config.Width - 36, drawY + 11, 20, 20);
                    if (rowHover)
                    {
                        if (notifyRect.Contains(_lastHoverPoint))
                        {
                            // The circular highlight appears only when the pointer is over that
                            // exact button, not merely over the card.
                            using (var hoverBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(60, 255, 255, 255))) g.FillEllipse(hoverBrush, notifyRect);
                        }
                        using (var hoverFont = Services.ZenithFontManager.Create(8.0f, System.Drawing.FontStyle.Regular))
                        {
                            g.DrawString("⏰", hoverFont, System.Drawing.Brushes.White, new System.Drawing.PointF(notifyRect.X + 2, notifyRect.Y + 2));
                        }
                        
                        if (deleteRect.Contains(_lastHoverPoint))
                        {
                            using (var hoverBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(80, 255, 80, 80))) g.FillEllipse(hoverBrush, deleteRect);
                        }
                        g.DrawString("✕", font, System.Drawing.Brushes.White, new System.Drawing.PointF(deleteRect.X + 4, deleteRect.Y + 1));
                    }

                    if (showSteps)
                    {
                        // A faint separator at drawY + 56 marks the bottom of the collapsed card,
                        // inset 24 px on each side.
                        using var separator = new System.Drawing.Pen(System.Drawing.Color.FromArgb(35, 255, 255, 255), 1f);
                        g.DrawLine(separator, 24, drawY + 56, Config.Width - 24, drawY + 56);

                        // Steps start 4 px below the separator and are spaced 26 px apart (a 24 px
                        // row plus a 2 px gap), which matches the 26 per step counted in
                        // stepsHeight.
                        int stepY = drawY + 60;
                        for (int j = 0; j < item.Steps.Count; j++)
                        {
                            var step = item.Steps[j];
                            // stepArea covers the whole step row and is used for hover. The check
                            // and delete sub-rectangles are saved alongside it for the same step
                            // and item.
                            var stepArea = new System.Drawing.Rectangle(30, stepY, Config.Width - 46, 24);
                            
                            var stepCheckRect = new System.Drawing.Rectangle(36, stepY + 3, 16, 16);
                            var stepDeleteRect = new System.Drawing.Rectangle(Config.Width - 46, stepY + 3, 18, 18);
                            bool stepHover = stepArea.Contains(_lastHoverPoint);

                            using (var sChk = new System.Drawing.Pen(step.IsCompleted ? prioCol : System.Drawing.Color.FromArgb(160, 180, 205), 1.5f))
                            {
                                // A completed step is a filled circle in the priority colour with
                                // a black ✓. An open step is only an outlined circle.
                                if (step.IsCompleted)
                                {
                                    using (var sFill = new System.Drawing.SolidBrush(prioCol)) g.FillEllipse(sFill, stepCheckRect);
                                    using (var checkFont = Services.ZenithFontManager.Create(7f, System.Drawing.FontStyle.Bold))
                                    {
                                        g.DrawString("✓", checkFont, System.Drawing.Brushes.Black, stepCheckRect, sfCenter);
                                    }
                                }
                                else
                                {
                                    g.DrawEllipse(sChk, stepCheckRect);
                                }
                            }

                            var stepTextRect = new System.Drawing.Rectangle(58, stepY + 2, Config.Width - 110, 20);
                            using (var sTitleBrush = new System.Drawing.SolidBrush(step.IsCompleted ? System.Drawing.Color.FromArgb(120, 155, 185) : System.Drawing.Color.FromArgb(230, 240, 255)))
                            {
                                // Numbers come from the step's position in the list (j + 1), so
                                // they change when steps are reordered or removed.
                                g.DrawString($"{j + 1}. {step.Title}", step.IsCompleted ? strikeFont : font, sTitleBrush, stepTextRect, sfLeft);
                                
                                if (stepHover)
                                {
                                    // The step's ✕ appears only while its row is hovered, but its
                                    // rectangle is saved on every paint.
                                    g.DrawString("✕", tagFont, System.Drawing.Brushes.Gray, stepDeleteRect, sfCenter);
                                }
                            }

                            _todoStepRects.Add((stepArea, stepCheckRect, stepDeleteRect, step, item));
                            stepY += 26;
                        }

                        // The add-step row goes directly after the last step, because stepY now
                        // points just past it.
                        var addStepRect = new System.Drawing.Rectangle(36, stepY + 2, Config.Width - 58, 22);
                        bool addHover = addStepRect.Contains(_lastHoverPoint);

                        using (var addPath = ZenithGlassRenderer.CreateRoundedPath(addStepRect, 4))
                        using (var addBg = new System.Drawing.SolidBrush(addHover ? System.Drawing.Color.FromArgb(40, 255, 255, 255) : System.Drawing.Color.FromArgb(18, 255, 255, 255)))
                        using (var addBorder = new System.Drawing.Pen(System.Drawing.Color.FromArgb(45, 255, 255, 255), 1f))
                        {
                            g.FillPath(addBg, addPath);
                            g.DrawPath(addBorder, addPath);
                            using (var addTextBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(160, 200, 230)))
                            {
                                g.DrawString("➕ 点击原地追加步骤细项...", tagFont, addTextBrush, addStepRect, sfCenter);
                            }
                        }
                        // One add-step rectangle is saved per expanded item, paired with that
                        // item.
                        _todoAddStepRects.Add((addStepRect, item));
                    }

                    // The card entry is saved last, after the item's detail, pin, step and
                    // add-step entries. It holds the card, check, notify, delete and expand
                    // rectangles, where expand may be Empty.
                    _todoItemRects.Add((rowRect, checkRect, notifyRect, deleteRect, expandRect, item));
                }
            }
        }

        /// <summary>
        /// Returns the fallback when TitleColorHex is null, empty or whitespace. A value that
        /// ColorTranslator.FromHtml cannot parse throws inside the try, and the catch also returns
        /// the fallback, so the caller always gets a usable colour.
        /// </summary>
        private static System.Drawing.Color ResolveTodoTitleColor(Storage.TileCustomItem item, System.Drawing.Color fallback)
        {
            if (string.IsNullOrWhiteSpace(item.TitleColorHex)) return fallback;
            try { return System.Drawing.ColorTranslator.FromHtml(item.TitleColorHex); }
            catch { return fallback; }
        }
    }
}
