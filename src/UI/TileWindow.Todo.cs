/*
 * Draws the content of the to-do tile and works out its scroll range. RenderTodoBox is the entry
 * point: it first empties every hit-test rectangle collection so regions from the previous paint
 * cannot be hit. It then either hands off to the home dashboard, or draws the navigation, tag bar
 * and quick-add bar followed by a clipped content area in one of four layouts.
 * GetFilteredTodoItems feeds both the renderer and GetTodoContentTotalHeight, so the scroll range
 * and the drawn items come from the same list. FormatReminderCountdown is a static helper that
 * builds relative or absolute reminder text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow
    {
        /// <summary>
        /// Estimates the content height from fixed per-row sizes for the active layout. For
        /// example, in list mode three items, one of them expanded with two steps, give 10 + 3*42 +
        /// (2*26 + 28) = 216.
        /// </summary>
        private int GetTodoContentTotalHeight()
        {
            var items = GetFilteredTodoItems();
            if (IsAnniversarySection)
            {
                // Countdown cards take 134 px each plus 40 px, so two events give 308.
                return items.Count * 134 + 40;
            }

            if (Config.TodoViewMode == "sticky")
            {
                // Sticky notes flow in 150 px columns after a 24 px margin, with at least one
                // column. At width 324 that is 2 columns, so 5 notes make 3 rows: 3*128 + 10 =
                // 394.
                int cols = Math.Max(1, (Config.Width - 24) / 150);
                return (int)Math.Ceiling((double)items.Count / cols) * 128 + 10;
            }

            int total = 10;
            foreach (var item in items)
            {
                total += 42;
                // Step rows count only when the item is expanded and actually has steps.
                if (item.IsExpanded && item.Steps.Count > 0)
                {
                    total += item.Steps.Count * 26 + 28;
                }
            }
            return total;
        }

        private List<TileCustomItem> GetFilteredTodoItems()
        {
            // A null tag becomes a literal that matches no case below, so it lands in the default
            // branch.
            string tag = Config.ActiveTodoTag ?? "全部";
            // OrderBy on the completion flag puts unfinished items (false) before finished ones.
            // Its sort is stable, so stored order is kept within each group.
            switch (tag)
            {
                case "今日要事":
                    return Config.Items
                        .Where(it => !it.IsEvent() && it.Tag == "今日要事")
                        .OrderBy(it => it.IsCompleted)
                        .ToList();
                // Keeps non-event items that have either a reminder time or a due date.
                case "日程提醒":
                    return Config.Items
                        .Where(it => !it.IsEvent() && (it.ReminderTime.HasValue || it.DueDate.HasValue))
                        .OrderBy(it => it.IsCompleted)
                        .ToList();
                // All three spellings return the same list of events only.
                case "⏳ 倒数":
                case "倒数":
                case "⏳ 倒数纪念":
                    return Config.Items
                        .Where(it => it.IsEvent())
                        .OrderBy(it => it.IsCompleted)
                        .ToList();
                case "工作":
                    return Config.Items
                        .Where(it => !it.IsEvent() && it.Tag == "工作")
                        .OrderBy(it => it.IsCompleted)
                        .ToList();
                case "灵感便签":
                    return Config.Items
                        .Where(it => !it.IsEvent() && it.Tag == "灵感便签")
                        .OrderBy(it => it.IsCompleted)
                        .ToList();
                // Finished items are listed with the most recent CompletedAt first, not grouped by
                // completion.
                case "已完成":
                    return Config.Items
                        .Where(it => !it.IsEvent() && it.IsCompleted)
                        .OrderByDescending(it => it.CompletedAt)
                        .ToList();
                // Every unmatched tag, including the home label, shows all non-event items.
                default:
                    return Config.Items
                        .Where(it => !it.IsEvent())
                        .OrderBy(it => it.IsCompleted)
                        .ToList();
            }
        }

        /// <summary>
        /// Finished items get an absolute time; pending ones get a signed countdown.
        /// </summary>
        internal static string FormatReminderCountdown(DateTime reminderTime, DateTime now, bool isCompleted)
        {
            if (isCompleted)
            {
                // Today and tomorrow are judged by calendar date, not by a 24-hour window.
                if (reminderTime.Date == now.Date)
                {
                    return $"今天 {reminderTime:HH:mm}";
                }
                if (reminderTime.Date == now.Date.AddDays(1d))
                {
                    return $"明天 {reminderTime:HH:mm}";
                }
                return $"{reminderTime:MM/dd HH:mm}";
            }

            var diff = reminderTime - now;
            // The magnitude is rounded up to whole seconds. For example, 90061.2 s becomes 90062
            // s, which is 1 day 01:01:02.
            var span = TimeSpan.FromSeconds((long)Math.Ceiling(Math.Abs(diff.TotalSeconds)));
            string text = span.Days > 0
                ? $"{span.Days}天 {span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}"
                : $"{span.Hours:00}:{span.Minutes:00}:{span.Seconds:00}";
            // A positive difference gets the remaining prefix. A zero or negative difference gets
            // the elapsed prefix, so exactly now reads as elapsed 00:00:00.
            return (diff.TotalSeconds > 0d ? "剩余 " : "已过 ") + text;
        }

        private void RenderTodoBox(Graphics g)
        {
            // All hit-test regions are rebuilt on every paint; anything not drawn this time stays
            // empty and cannot be clicked.
            _todoNavRects.Clear();
            _todoHomeActionRects.Clear();
            _homePageDotRects.Clear();
            _homeBoxPageDotRects.Clear();
            _homeCollectionRect = Rectangle.Empty;
            _homeBoxCarouselRect = Rectangle.Empty;
            _boxCard0Rect = Rectangle.Empty;
            _boxCard1Rect = Rectangle.Empty;
            _todoTagRects.Clear();
            _todoItemRects.Clear();
            _todoListTitleRects.Clear();
            _todoListDetailRects.Clear();
            _todoListPinRects.Clear();
            _todoStickyNoteRects.Clear();
            _todoStepRects.Clear();
            _todoAddStepRects.Clear();
            _todoCountdownCardRects.Clear();
            _todoHomeCountBadgeRect = Rectangle.Empty;
            _todoHomeAddTaskRect = Rectangle.Empty;
            _todoHomeFocusRect = Rectangle.Empty;
            _todoHomePetRect = Rectangle.Empty;

            // A collapsed tile is treated as 42 px high.
            int curH = Config.IsCollapsed ? 42 : Config.Height;
            // Forces the home tag only on the first paint of this panel; the flag stops later
            // paints from resetting the active tag.
            if (IsGeniusHomePanel && !_geniusHomeNormalized)
            {
                _geniusHomeNormalized = true;
                Config.ActiveTodoTag = "主页";
            }

            // The dashboard draws its own layout and gets no scrollbar from this method.
            if (IsTodoHome)
            {
                RenderTodoHomeDashboardModern(g, curH);
                return;
            }

            RenderTodoPrimaryNavigation(g);
            RenderTodoCapsuleTagBar(g);
            RenderTodoQuickAddBar(g);

            int top = GetContentTop();
            // 8 px is kept below the content. If nothing fits, nothing else is drawn.
            int visibleH = curH - top - 8;
            if (visibleH <= 0)
            {
                return;
            }

            var filtered = GetFilteredTodoItems();
            var contentRect = new Rectangle(0, top, Config.Width, visibleH);
            // Restoring the previous clip afterwards lets the scrollbar and any later drawing
            // reach outside the content area.
            var previousClip = g.Clip;
            g.SetClip(contentRect);
            // The countdown page is checked before the empty state, so it renders even with no
            // events.
            if (IsAnniversarySection)
            {
                RenderTodoCountdownNavigationPage(g, filtered, top, visibleH, curH);
            }
            else if (filtered.Count == 0)
            {
                RenderTodoEmptyState(g, contentRect);
            }
            else if (Config.TodoViewMode == "sticky")
            {
                RenderTodoStickyMode(g, filtered, top, visibleH, curH);
            }
            else
            {
                RenderTodoListMode(g, filtered, top, visibleH, curH);
            }
            g.Clip = previousClip;

            int totalH = GetTodoContentTotalHeight();
            int maxScroll = Math.Max(0, totalH - visibleH);
            // Clamping keeps the offset valid after the list shrinks, for example after a filter
            // change.
            _todoScrollOffset = Math.Clamp(_todoScrollOffset, 0, maxScroll);
            if (totalH <= visibleH || maxScroll <= 0)
            {
                return;
            }

            int trackH = visibleH - 8;
            // Thumb height is proportional to the visible fraction, with a 20 px minimum. With
            // visibleH 300 and totalH 600, the track is 292 and the thumb 146; at offset 150 of
            // 300 it sits 73 px down the track.
            int thumbH = Math.Max(20, (int)((float)trackH * visibleH / totalH));
            int thumbY = top + 4 + (int)((trackH - thumbH) * ((float)_todoScrollOffset / maxScroll));
            // A 4 px thumb drawn 6 px from the right edge.
            var thumbRect = new Rectangle(Config.Width - 6, thumbY, 4, thumbH);
            using (var thumbBrush = new SolidBrush(Color.FromArgb(45, 255, 255, 255)))
            {
                FillRoundedRectangle(g, thumbBrush, thumbRect, 2);
            }
        }

        private void RenderTodoPrimaryNavigation(Graphics g)
        {
            // This panel uses its own section tabs and registers no tabs here.
            if (IsGeniusHomePanel)
            {
                DrawGeniusSectionTabs(g);
                return;
            }

            int navY = 45;
            // Three tabs split the width, each at least 80 px, with a 4 px gap between them.
            int tabW = Math.Max(80, (Config.Width - 20) / 3);
            Color theme = ColorTranslator.FromHtml(Config.ThemeColorHex);
            Color hoverText = Color.FromArgb(30, 41, 59);
            Color normalText = Color.FromArgb(100, 116, 139);

            using var font = ZenithFontManager.Create(9f, FontStyle.Bold);
            using var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            var tabs = new (string Key, string Label)[]
            {
                ("home", "主页"),
                ("reminders", "提醒"),
                ("anniversary", "纪念日")
            };

            for (int i = 0; i < tabs.Length; i++)
            {
                var tabRect = new Rectangle(10 + i * tabW, navY, tabW - 4, 28);
                // The key stored with each rectangle is what a click on that tab resolves to.
                _todoNavRects.Add(new ValueTuple<Rectangle, string>(tabRect, tabs[i].Key));
                string key = tabs[i].Key;
                // The reminders tab counts as active whenever the view is neither home nor
                // anniversary.
                bool active = key == "home"
                    ? IsTodoHome
                    : key == "anniversary"
                        ? IsAnniversarySection
                        : !IsTodoHome && !IsAnniversarySection;
                bool hover = tabRect.Contains(_lastHoverPoint);

                using var path = ZenithGlassRenderer.CreateRoundedPath(tabRect, 8);
                using var fill = new SolidBrush(active
                    ? Color.FromArgb(235, theme)
                    : hover ? Color.FromArgb(220, 255, 255, 255) : Color.FromArgb(150, 255, 255, 255));
                using var border = new Pen(active
                    ? Color.FromArgb(220, theme)
                    : hover ? Color.FromArgb(185, 190, 205, 220) : Color.FromArgb(155, 205, 214, 226), active ? 1.4f : 1f);
                g.FillPath(fill, path);
                g.DrawPath(border, path);

                using var textBrush = new SolidBrush(active ? Color.White : hover ? hoverText : normalText);
                g.DrawString(tabs[i].Label, font, textBrush, tabRect, format);
                if (active)
                {
                    using var underline = new Pen(theme, 2f);
                    g.DrawLine(underline, tabRect.X + 20, tabRect.Bottom - 2, tabRect.Right - 20, tabRect.Bottom - 2);
                }
            }
        }

        /// <summary>
        /// Clears the dashboard card regions before RenderGeniusHome fills in the ones it draws.
        /// </summary>
        private void RenderTodoHomeDashboardModern(Graphics g, int curH)
        {
            _customBoxCardRect = Rectangle.Empty;
            _workCardRect = Rectangle.Empty;
            _funcCardRect = Rectangle.Empty;
            _bottomCollectionRect = Rectangle.Empty;
            _homeSplitterRect = Rectangle.Empty;
            _homeCollectionRect = Rectangle.Empty;
            _homeBoxCarouselRect = Rectangle.Empty;
            _todoHomeAddTaskRect = Rectangle.Empty;
            _todoHomeFocusRect = Rectangle.Empty;
            _todoHomePetRect = Rectangle.Empty;
            _todoHomeCountBadgeRect = Rectangle.Empty;
            RenderGeniusHome(g, curH);
        }
    }
}
