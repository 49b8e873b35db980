/*
 * Paints the scrollable countdown/anniversary page of the tile window as a column of glass-style
 * cards, one per item, or a single dashed placeholder when the list is empty. Each card is placed
 * at a fixed vertical stride shifted by `_todoScrollOffset`. Cards outside the visible band are
 * skipped. Cards that are drawn get a badge, the target date, hover-only edit and delete buttons,
 * a cat-paw button, the title, a day/hour/minute/second clock and a steps or notes footer. Their
 * rectangles are then appended to `_todoCountdownCardRects` alongside the item. `RowScreenRect`
 * maps an item back to its row on screen through the list-page rectangle caches, and
 * `OpenTodoDetail` hands that position to the note view.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Assets;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Renders every card from `items` into `g`. `contentTop` and `contentHeight` bound the
        /// content area, and `curH` is the lower visibility limit used for culling. Fonts and
        /// string formats are created once per call and disposed when the method returns.
        /// </summary>
        private void RenderTodoCountdownNavigationPage(Graphics g, List<TileCustomItem> items, int contentTop, int contentHeight, int curH)
        {
            using var titleFont = ZenithFontManager.Create(12f, FontStyle.Bold);
            using var cardTitleFont = ZenithFontManager.Create(12f, FontStyle.Bold | FontStyle.Strikeout);
            using var timerLabelFont = ZenithFontManager.Create(8f, FontStyle.Bold);
            using var tinyFont = ZenithFontManager.Create(8f, FontStyle.Regular);
            using var timerValFont = ZenithFontManager.Create(13.5f, FontStyle.Bold);
            using var unitFont = ZenithFontManager.Create(8.5f, FontStyle.Bold);

            using var cf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var lf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

            // Reset on each render; this page never assigns a new value, so the add-countdown
            // button has no hit area while it is shown.
            _todoAddCountdownBtnRect = Rectangle.Empty;

            // The first card starts 4 pixels below the content top, minus the scroll offset. With
            // `contentTop` 40 and offset 0, the first card is at 44.
            int y = contentTop + 4 - _todoScrollOffset;
            if (items.Count == 0)
            {
                // The placeholder height is capped at 220 but shrinks with the area. For example,
                // `contentHeight` 200 gives min(220, 155) = 155.
                Rectangle emptyRect = new Rectangle(12, y + 10, Config.Width - 24, Math.Min(220, contentHeight - 45));
                using var cantoPath = ZenithGlassRenderer.CreateRoundedPath(emptyRect, 10);
                using var cBrush = new SolidBrush(Color.FromArgb(25, 255, 255, 255));
                using var cBorder = new Pen(Color.FromArgb(60, 255, 255, 255), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                g.FillPath(cBrush, cantoPath);
                g.DrawPath(cBorder, cantoPath);

                Rectangle catRect = new Rectangle(emptyRect.X + emptyRect.Width / 2 - 24, emptyRect.Y + 28, 48, 48);
                PrireNorIconBuilder.DrawCatPaw(g, catRect, false, false, Color.FromArgb(0, 220, 160));

                var plusRect = new Rectangle(emptyRect.X + 20, emptyRect.Y + 86, emptyRect.Width - 40, 50);
                using var plusBrush = new SolidBrush(Color.FromArgb(200, 225, 245));
                g.DrawString("暂无倒数日或纪念日\n支持记录妈妈生日、春节过年、恋爱纪念日、项目截止等", tinyFont, plusBrush, plusRect, cf);
                return;
            }

            foreach (var item in items)
            {
                int cardHeight = 126;
                int cardWidth = Config.Width - 20;
                int cardX = 10;
                int cardY = y;
                // Each card advances `y` by 126 + 8 = 134, so cards start at 44, 178, 312 and so
                // on in the example above. The advance happens before culling, so skipped cards
                // still hold their place.
                y += cardHeight + 8;

                // Skips cards that lie entirely above `contentTop` or start below `curH`. Skipped
                // cards are not added to `_todoCountdownCardRects` either.
                if (cardY + cardHeight < contentTop || cardY > curH) continue;

                var cardRect = new Rectangle(cardX, cardY, cardWidth, cardHeight);
                bool isHover = cardRect.Contains(_lastHoverPoint);

                // An item without a target date is given one 15 days from today and turned into a
                // countdown. This changes the item itself during painting, so later renders keep
                // that date.
                if (item.TargetDate == null)
                {
                    item.TargetDate = DateTime.Today.AddDays(15);
                    item.ItemType = TodoItemType.Countdown;
                }

                // Days, hours, minutes, seconds, the today flag and the passed flag all come from
                // the item; `label` is not used on this page.
                var (days, hs, mins, secs, label, isToday, isPassed) = item.GetDetailedCountdownInfo(null);
                bool isBirthday = item.Title.Contains("生日");

                Color accentColor;
                string badgeLabel;
                // Anniversary items and yearly-repeating ones get a pink accent, or gold when the
                // title contains the birthday substring. Every other item gets the green "target
                // countdown" style.
                if (item.ItemType == TodoItemType.Anniversary || item.IsAnniversaryRepeatYearly)
                {
                    if (isBirthday) { accentColor = Color.FromArgb(255, 195, 45); badgeLabel = "每年生辰"; }
                    else { accentColor = Color.FromArgb(255, 110, 165); badgeLabel = "每年纪念"; }
                }
                else
                {
                    accentColor = Color.FromArgb(0, 225, 165); badgeLabel = "目标倒数";
                }

                using var cardPath = ZenithGlassRenderer.CreateRoundedPath(cardRect, 10);
                int bgAlpha = isHover ? 45 : 28;
                // Hover raises the background alpha from 28 to 45. The gradient runs from the
                // accent colour at the top to a dark tone at the bottom.
                using (var bgB = new LinearGradientBrush(cardRect, Color.FromArgb(bgAlpha + 10, accentColor), Color.FromArgb(bgAlpha, 18, 24, 32), 90f))
                    g.FillPath(bgB, cardPath);

                // A 20-pixel white-to-transparent gradient across the top edge gives the card its
                // gloss.
                var hRect = new Rectangle(cardRect.X, cardRect.Y, cardRect.Width, 20);
                using (var hPath = ZenithGlassRenderer.CreateRoundedPath(hRect, 10))
                using (var hB = new LinearGradientBrush(hRect, Color.FromArgb(30, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                    g.FillPath(hB, hPath);

                using (var bP = new Pen(Color.FromArgb(isHover ? 190 : 95, accentColor), isHover ? 1.5f : 1f))
                    g.DrawPath(bP, cardPath);

                var typeRect = new Rectangle(cardX + 12, cardY + 9, 84, 18);
                using (var typePath = ZenithGlassRenderer.CreateRoundedPath(typeRect, 9))
                using (var typeBg = new SolidBrush(Color.FromArgb(45, accentColor)))
                using (var typePen = new Pen(Color.FromArgb(130, accentColor), 1f))
                {
                    g.FillPath(typeBg, typePath);
                    g.DrawPath(typePen, typePath);
                    using var typeText = new SolidBrush(Color.FromArgb(245, 250, 255));
                    g.DrawString(badgeLabel, timerLabelFont, typeText, typeRect, cf);
                }

                // This branch always runs, because a missing target date was filled in above.
                if (item.TargetDate.HasValue)
                {
                    string targetDesc = $"目标: {item.TargetDate.Value:yyyy-MM-dd}";
                    var tdRect = new Rectangle(cardX + 102, cardY + 9, 120, 18);
                    using var tdB = new SolidBrush(Color.FromArgb(170, 205, 230));
                    g.DrawString(targetDesc, tinyFont, tdB, tdRect, lf);
                }

                // Three 20×20 buttons sit at the right edge, spaced 24 pixels apart: edit, then
                // cat paw, then delete.
                var btnCircleEditRect = new Rectangle(cardX + cardWidth - 74, cardY + 8, 20, 20);
                var btnCatOpenRect = new Rectangle(cardX + cardWidth - 50, cardY + 8, 20, 20);
                var btnCircleDelRect = new Rectangle(cardX + cardWidth - 26, cardY + 8, 20, 20);

                // The edit and delete icons appear only while the pointer is over the card. Each
                // icon's circle is filled only when the pointer is over that particular button.
                if (isHover)
                {
                    if (btnCircleEditRect.Contains(_lastHoverPoint))
                    {
                        using var eb = new SolidBrush(Color.FromArgb(60, 255, 255, 255));
                        g.FillEllipse(eb, btnCircleEditRect);
                    }
                    VectorIconRenderer.DrawPencilIcon(g, btnCircleEditRect.X + 4, btnCircleEditRect.Y + 4, 12f);

                    if (btnCircleDelRect.Contains(_lastHoverPoint))
                    {
                        using var db = new SolidBrush(Color.FromArgb(80, 255, 80, 80));
                        g.FillEllipse(db, btnCircleDelRect);
                    }
                    VectorIconRenderer.DrawDeleteCross(g, btnCircleDelRect.X + 4, btnCircleDelRect.Y + 4, 12f, btnCircleDelRect.Contains(_lastHoverPoint));
                }

                // 右侧导航小按键：绘制傻萌猫爪导航按钮
                PrireNorIconBuilder.DrawCatPaw(g, btnCatOpenRect, item.IsCompleted, isHover && btnCatOpenRect.Contains(_lastHoverPoint), accentColor);

                // 标题题目（位于上部，无复选框，极简高级排版）
                var titleRect = new Rectangle(cardX + 12, cardY + 31, cardWidth - 90, 25);
                // Completed items use a fixed muted colour and the strikeout font instead of the
                // resolved title colour.
                Color titleColor = ResolveTodoTitleColor(item, Color.White);
                using var titleBrush = new SolidBrush(item.IsCompleted ? Color.FromArgb(140, 180, 200) : titleColor);
                string tText = ZenithGlassRenderer.SanitizeGdiString(item.Title);
                g.DrawString(tText, item.IsCompleted ? cardTitleFont : titleFont, titleBrush, titleRect, lf);

                // 大时钟排版：四个拼接小胶囊（天、小时、分、秒）
                int clockY = cardY + 54; 
                // On the target day itself, the clock is replaced by a single celebration banner.
                if (isToday)
                {
                    var jubilantRect = new Rectangle(cardX + 12, clockY, cardWidth - 24, 38);
                    using var celebratePath = ZenithGlassRenderer.CreateRoundedPath(jubilantRect, 8);
                    using var celebrateBrush = new LinearGradientBrush(jubilantRect, Color.FromArgb(230, 255, 195, 45), Color.FromArgb(230, 255, 130, 30), 45f);
                    g.FillPath(celebrateBrush, celebratePath);
                    using var celebratePen = new Pen(Color.FromArgb(255, 255, 255), 1.2f);
                    g.DrawPath(celebratePen, celebratePath);
                    using var celebrateFont = ZenithFontManager.Create(10.5f, FontStyle.Bold);
                    g.DrawString("★ 今日盛典 ★ HAPPY DAY！祝平安喜乐、顺遂无忧！", celebrateFont, Brushes.Black, jubilantRect, cf);
                }
                else
                {
                    string clockLabel = isPassed ? "已过：" : "还剩：";
                    var lblLabelRect = new Rectangle(cardX + 10, clockY + 8, 42, 22);
                    using var lblClockBrush = new SolidBrush(Color.FromArgb(180, 215, 240));
                    using var lfv = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                    using var cfv = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
                    g.DrawString(clockLabel, tinyFont, lblClockBrush, lblLabelRect, lfv);

                    int capX = cardX + 54;
                    int capY = clockY;
                    int capH = 34;

                    // Each segment carries its value, unit, capsule width and unit-label width.
                    // The day capsule widens from 36 to 46 once the count reaches 100, to fit
                    // three digits.
                    var segments = new (int Val, string Unit, int W, int LabelW)[]
                    {
                        (days, "天", days >= 100 ? 46 : 36, 14),
                        (hs,   "小时", 32, 32),
                        (mins, "分", 32, 14),
                        (secs, "秒", 32, 14)
                    };

                    using var numFont = ZenithFontManager.Create(11.5f, FontStyle.Bold);
                    int curX = capX;
                    // Capsules are laid out left to right, each advancing by width + label width +
                    // 5. For 5 days the x positions are 64, 119, 188 and 239 relative to a card at
                    // x 10.
                    for (int i = 0; i < segments.Length; i++)
                    {
                        var seg = segments[i];
                        var segRect = new Rectangle(curX, capY + 2, seg.W, capH);
                        using var segPath = ZenithGlassRenderer.CreateRoundedPath(segRect, 6);
                        using var segBg = new SolidBrush(Color.FromArgb(90, 10, 16, 26));
                        g.FillPath(segBg, segPath);
                        
                        // The same for every segment. When fewer than 3 days remain before a
                        // future date, all borders and numbers turn red.
                        bool isCriticalTime = !isPassed && !isToday && days < 3;
                        using var segBorder = new Pen(isCriticalTime ? Color.FromArgb(200, 255, 92, 92) : Color.FromArgb(90, accentColor), isCriticalTime ? 1.4f : 1f);
                        g.DrawPath(segBorder, segPath);

                        // Days are printed unpadded, while the other units are zero-padded to two
                        // digits, so 7 minutes reads "07".
                        string numStr = seg.Unit == "天" ? seg.Val.ToString() : seg.Val.ToString("D2");
                        using var numText = new SolidBrush(isPassed ? Color.FromArgb(200, 215, 230) : (isCriticalTime ? Color.FromArgb(255, 99, 99) : accentColor));
                        // Three-digit day counts switch to the smaller 11.5pt font so they fit the
                        // 46-pixel capsule.
                        var currentNumFont = (seg.Unit == "天" && seg.Val >= 100) ? numFont : timerValFont;
                        g.DrawString(numStr, currentNumFont, numText, segRect, cfv);

                        var segUnitRect = new Rectangle(curX + seg.W + 3, clockY + 8, seg.LabelW, 22);
                        using var unitText = new SolidBrush(Color.FromArgb(210, 235, 255));
                        g.DrawString(seg.Unit, unitFont, unitText, segUnitRect, lfv);

                        curX += seg.W + seg.LabelW + 5;
                    }
                }

                // 底层详情内容绘制（备注或筹备清单）
                int subY = cardY + 98;
                // The footer prefers step progress over notes. Notes are shown only when the item
                // has no steps.
                if (item.Steps.Count > 0)
                {
                    int done = item.Steps.Count(todoStepItem => todoStepItem.IsCompleted);
                    var catIconRect = new Rectangle(cardX + 12, subY + 2, 14, 14);
                    PrireNorIconBuilder.DrawCatPaw(g, catIconRect, false, false, Color.FromArgb(0, 220, 160));

                    string text = $"筹备清单: {done}/{item.Steps.Count} 步已完成";
                    var stepTextRect = new Rectangle(cardX + 30, subY, 135, 18);
                    using var stepBrush = new SolidBrush(Color.FromArgb(0, 220, 160));
                    g.DrawString(text, tinyFont, stepBrush, stepTextRect, lf);

                    var barRect = new Rectangle(cardX + 170, subY + 6, 75, 5);
                    using var barPath = ZenithGlassRenderer.CreateRoundedPath(barRect, 2);
                    using var barBg = new SolidBrush(Color.FromArgb(40, 255, 255, 255));
                    g.FillPath(barBg, barPath);
                    // The bar width is proportional to completed steps: 2 of 3 gives (int)(75 ×
                    // 0.667) = 50. Because `Steps.Count` is above zero here, the division is
                    // always defined.
                    int fillW = (int)(barRect.Width * ((float)done / item.Steps.Count));
                    // Widths of 2 pixels or less, including 0 done, are not drawn. This leaves
                    // only the background track.
                    if (fillW > 2)
                    {
                        var fillRect = new Rectangle(barRect.X, barRect.Y, fillW, barRect.Height);
                        using var fillPath = ZenithGlassRenderer.CreateRoundedPath(fillRect, 2);
                        using var fillBrush = new SolidBrush(Color.FromArgb(0, 220, 160));
                        g.FillPath(fillBrush, fillPath);
                    }
                }
                else if (!string.IsNullOrEmpty(item.Notes))
                {
                    var noteTextRect = new Rectangle(cardX + 12, subY, cardWidth - 24, 18);
                    using var noteBrush = new SolidBrush(Color.FromArgb(160, 195, 220));
                    g.DrawString("备注: " + item.Notes, tinyFont, noteBrush, noteTextRect, lf);
                }

                // Stores the card, edit, delete and cat-paw rectangles together with the item.
                // Only cards that were actually painted this pass are recorded.
                _todoCountdownCardRects.Add((cardRect, btnCircleEditRect, btnCircleDelRect, btnCatOpenRect, item));
            }
        }

        /// <summary>
        /// Opens the item's detail view with `quiet` set to true.
        /// </summary>
        internal void DebugOpenTodoDetail(TileCustomItem item) { OpenTodoDetail(item, quiet: true); }
        /// <summary>
        /// Searches the task rows first, then the list title rows, matching the item by reference.
        /// A title match is widened to the full width `PW` at that row's vertical extent. Returns
        /// null when the item is in neither cache.
        /// </summary>
        internal Rectangle? RowScreenRect(TileCustomItem item)
        {
            foreach (var it in _todoItemRects)
                if (ReferenceEquals(it.Item6, item)) return ClientToScreenRect(it.Item1);
            foreach (var it in _todoListTitleRects)
                if (ReferenceEquals(it.Item2, item)) return ClientToScreenRect(new Rectangle(0, it.Item1.Top, PW, it.Item1.Height));
            return null;
        }
        /// <summary>
        /// Passes the item's on-screen row rectangle (possibly null) and this window's `Bounds` to
        /// the note view.
        /// </summary>
        private void OpenTodoDetail(TileCustomItem item, bool quiet = false)
            => VelteRix.Prototype.UI.Notes.NoteWindows.OpenView(item, this, RowScreenRect(item), quiet, Bounds);
    }
}
