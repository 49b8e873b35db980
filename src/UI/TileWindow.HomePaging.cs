/*
 * Draws a to-do home dashboard and handles the home screen's box paging, collection paging and box
 * category prompt. The dashboard is laid out top-down in one pass: a clock panel with an
 * unfinished-count badge, a focus strip, a grid of tool cards and an add-task bar, each placed
 * below the previous one. While drawing, it stores hit rectangles in fields and tints panels whose
 * rectangle contains _lastHoverPoint. The paging methods adjust page indices held in fields and
 * then call Render to redraw.
 */
using System;
using System.Linq;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Sizes depend on Config.Width thresholds (500 and 560), and every y offset is derived
        /// from the block above it. Tool cards are appended to _todoHomeActionRects; this method
        /// does not clear that list.
        /// </summary>
        private void RenderTodoHomeDashboardLegacy(Graphics g, int curH)
        {
            int w = Config.Width;
            Color themeColor = ColorTranslator.FromHtml(Config.ThemeColorHex);
            Color textMain = Color.FromArgb(30, 41, 59);
            Color textMid = Color.FromArgb(100, 116, 139);
            Color textSoft = Color.FromArgb(148, 163, 184);

            DateTime now = DateTime.Now;
            string[] week = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };

            using Font bigTime = ZenithFontManager.CreateNumeric(w < 560 ? 32f : 38f, FontStyle.Bold);
            using Font dateFont = ZenithFontManager.Create(9.5f);
            using Font smallBold = ZenithFontManager.Create(10.5f, FontStyle.Bold);
            using Font emphasis = ZenithFontManager.Create(9.5f, FontStyle.Bold);
            using Font tiny = ZenithFontManager.Create(8.25f);
            using Font microTiny = ZenithFontManager.Create(7.25f);
            using StringFormat topFormat = new()
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoWrap
            };
            using StringFormat leftFormat = new()
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter,
                FormatFlags = StringFormatFlags.NoWrap
            };

            // The content starts 80 pixels down. The clock panel is 112 tall when the width is
            // under 500 and 124 otherwise.
            int y = 80;
            int clockH = w < 500 ? 112 : 124;
            Rectangle clockRect = new(16, y, w - 32, clockH);
            DrawHomeGlassPanel(g, clockRect, themeColor, clockRect.Contains(_lastHoverPoint));
            ZenithGlassRenderer.DrawShadowText(g, now.ToString("HH:mm:ss"), bigTime, new SolidBrush(textMain), new PointF(clockRect.X + 20, clockRect.Y + 16), 26);
            string lunar = GetChineseLunarDateString(now);
            // The lunar date and its two-space separator are added only when
            // GetChineseLunarDateString returns a non-empty string.
            g.DrawString($"{now:yyyy年MM月dd日}  {week[(int)now.DayOfWeek]}{(string.IsNullOrEmpty(lunar) ? "" : "  " + lunar)}",
                dateFont, new SolidBrush(textMid), new Rectangle(clockRect.X + 22, clockRect.Bottom - 32, clockRect.Width - 44, 18), leftFormat);

            using var accentLine = new Pen(Color.FromArgb(190, themeColor), 2f);
            g.DrawLine(accentLine, clockRect.X + 22, clockRect.Bottom - 12, clockRect.X + 84, clockRect.Bottom - 12);

            int unfinishedCount = Config.Items.Count(item => !item.IsCompleted && item.ItemType == TodoItemType.Normal);
            // The badge is 132 wide, with its left edge 156 from the clock panel's right edge, and
            // it is inset 18 at the top and bottom. With a 124-high clock panel, the badge is 88
            // high.
            var countRect = new Rectangle(clockRect.Right - 156, clockRect.Y + 18, 132, clockRect.Height - 36);
            _todoHomeCountBadgeRect = countRect;
            bool hoverCount = countRect.Contains(_lastHoverPoint);
            DrawHomeGlassPanel(g, countRect, themeColor, hoverCount);
            using var successArc = new Pen(Color.FromArgb(hoverCount ? 235 : 180, themeColor), 2.4f);
            // The sweep is a full circle when nothing is pending and shrinks by 42 degrees per
            // pending item, with the shrink capped at 300. For example, 3 items give 360 - 126 =
            // 234 degrees, and 8 items give 360 - 300 = 60.
            g.DrawArc(successArc, countRect.X + 14, countRect.Y + 19, 30, 30, -90, unfinishedCount == 0 ? 360 : Math.Max(34, 360 - Math.Min(300, unfinishedCount * 42)));
            using var successDot = new SolidBrush(Color.FromArgb(235, themeColor));
            g.FillEllipse(successDot, countRect.X + 25, countRect.Y + 30, 8, 8);
            using var countFont = ZenithFontManager.Create(17, FontStyle.Bold);
            g.DrawString(unfinishedCount.ToString(), countFont, new SolidBrush(textMain), new Rectangle(countRect.X + 55, countRect.Y + 16, 56, 27), topFormat);
            g.DrawString(unfinishedCount == 0 ? "今日清空" : "项待处理", tiny, new SolidBrush(textMid), new Rectangle(countRect.X + 52, countRect.Y + 46, 64, 18), topFormat);

            int petY = clockRect.Bottom + 12;
            var focusRect = new Rectangle(16, petY, w - 32, 52);
            _todoHomeFocusRect = focusRect;
            bool focusHover = focusRect.Contains(_lastHoverPoint);
            DrawHomeGlassPanel(g, focusRect, themeColor, focusHover);
            DrawHomeActionIcon(g, "focus", new Rectangle(focusRect.X + 11, focusRect.Y + 12, 28, 28), themeColor, focusHover);
            // This uses the same filter as the count. The first unfinished Normal item in
            // Config.Items order becomes the focus, so the strip and the badge always agree on
            // whether anything is pending.
            var focusTask = Config.Items.FirstOrDefault(item => !item.IsCompleted && item.ItemType == TodoItemType.Normal);
            // The title passes through SanitizeGdiString before it reaches DrawString. The
            // fallback text is a fixed literal and is drawn as is.
            string focusText = focusTask == null ? "今天没有未完成事项" : ZenithGlassRenderer.SanitizeGdiString(focusTask.Title);
            g.DrawString(focusTask == null ? "状态很好" : "今日焦点", microTiny, new SolidBrush(textSoft), new Rectangle(focusRect.X + 50, focusRect.Y + 6, w - 84, 16), leftFormat);
            g.DrawString(focusText, emphasis, new SolidBrush(textMain), new Rectangle(focusRect.X + 50, focusRect.Y + 23, w - 84, 21), leftFormat);

            int toolsY = focusRect.Bottom + 18;
            g.DrawString("常用工具", smallBold, new SolidBrush(textMain), new Rectangle(18, toolsY, 160, 22), leftFormat);
            var tools = (new (string Action, string Label, string Sub)[]
            {
                ("tidy", "桌面整理", "清爽桌面"),
                ("new_box", "新建收纳", "拖拽归档"),
                ("search", "快速搜索", "Alt + Space"),
                ("quick", "快捷操作", "猫爪键"),
                ("files", "文件管理", "打开空间"),
                ("settings", "设置中心", "调整偏好")
            });
            int startY = toolsY + 28;
            // Two columns are used below a width of 560 and three otherwise. The card width
            // divides the inner width (w - 32) minus the gaps, with a floor of 130. For example, w
            // = 600 gives (600 - 32 - 20) / 3 = 182.
            int columns = w < 560 ? 2 : 3;
            int gap = 10;
            int cardW = Math.Max(130, (w - 32 - gap * (columns - 1)) / columns);
            int cardH = w < 560 ? 50 : 56;
            for (int i = 0; i < tools.Length; i++)
            {
                // Cards fill row by row. With 3 columns, index 4 lands on row 1, column 1.
                int row = i / columns;
                int col = i % columns;
                var card = new Rectangle(16 + col * (cardW + gap), startY + row * (cardH + gap), cardW, cardH);
                bool hover = card.Contains(_lastHoverPoint);
                DrawHomeGlassPanel(g, card, themeColor, hover);
                var iconRect = new Rectangle(card.X + 11, card.Y + 11, 32, 32);
                DrawHomeActionIcon(g, tools[i].Action, iconRect, themeColor, hover);
                g.DrawString(tools[i].Label, emphasis, new SolidBrush(textMain), new Rectangle(card.X + 53, card.Y + 8, card.Width - 62, 20), leftFormat);
                g.DrawString(tools[i].Sub, microTiny, new SolidBrush(textSoft), new Rectangle(card.X + 53, card.Y + 28, card.Width - 62, 16), leftFormat);
                _todoHomeActionRects.Add((card, tools[i].Action));
            }

            // The row count is a ceiling division of the tool count by the column count. Six tools
            // give 2 rows at 3 columns or 3 rows at 2 columns, and 14 pixels of spacing are added
            // below the last row.
            int taskY = startY + ((tools.Length + columns - 1) / columns) * (cardH + gap) + 14;
            _todoHomeAddTaskRect = new Rectangle(16, taskY, w - 32, 48);
            bool hoverTask = _todoHomeAddTaskRect.Contains(_lastHoverPoint);
            DrawHomeGlassPanel(g, _todoHomeAddTaskRect, themeColor, hoverTask);
            DrawHomeActionIcon(g, "add", new Rectangle(_todoHomeAddTaskRect.X + 11, _todoHomeAddTaskRect.Y + 8, 30, 30), themeColor, hoverTask);
            g.DrawString("记录待办", emphasis, new SolidBrush(textMain), new Rectangle(_todoHomeAddTaskRect.X + 54, _todoHomeAddTaskRect.Y + 5, 92, 19), leftFormat);
            g.DrawString("输入一句话，自动识别提醒时间", microTiny, new SolidBrush(textSoft), new Rectangle(_todoHomeAddTaskRect.X + 54, _todoHomeAddTaskRect.Y + 24, w - 104, 16), leftFormat);
            using var todoPrompt = ZenithFontManager.Create(8f, FontStyle.Bold);
            g.DrawString("↵", todoPrompt, new SolidBrush(themeColor), new Rectangle(_todoHomeAddTaskRect.Right - 30, _todoHomeAddTaskRect.Y + 15, 18, 18), topFormat);

            // The pet rectangle is reset to Empty, so it contains no point for this layout.
            _todoHomePetRect = Rectangle.Empty;
        }

        /// <summary>
        /// Paging wraps around in both directions. With 3 pages, page 0 and delta -1 give -1 % 3 =
        /// -1, which is corrected to 2. Nothing happens when there is one page or none.
        /// </summary>
        private void ChangeHomeBoxPage(int delta)
        {
            if (_homeBoxPageCount <= 1) return;
            int next = (_homeBoxPage + delta) % _homeBoxPageCount;
            if (next < 0) next += _homeBoxPageCount;
            SetHomeBoxPage(next);
        }

        private void SetHomeBoxPage(int page)
        {
            // Math.Max keeps the upper bound at 0 when the page count is 0, so the clamp cannot
            // receive an inverted range.
            _homeBoxPage = Math.Clamp(page, 0, Math.Max(0, _homeBoxPageCount - 1));
            // In the box section, the selection must lie on the current page. Pages hold two
            // IconBox tiles each, so page 1 skips the first two boxes and takes the third and
            // fourth.
            if (_homeWorkspaceSection == "box")
            {
                var boxIds = (WorkspaceManager.Current?.Tiles ?? Array.Empty<TileWindow>())
                    .Where(t => t.Config.Type == TileType.IconBox)
                    .Skip(_homeBoxPage * 2)
                    .Take(2)
                    .ToList();
                // When a page holds no boxes, the view falls back to the all section and the
                // selection is cleared.
                if (boxIds.Count == 0)
                {
                    _homeSelectedBoxId = "";
                    _homeWorkspaceSection = "all";
                }
                else if (!boxIds.Any(t => t.Config.Id == _homeSelectedBoxId))
                {
                    _homeSelectedBoxId = boxIds[0].Config.Id;
                }
            }
            // Render runs even when the page did not change, unlike collection paging.
            Render();
        }

        /// <summary>
        /// Collection paging clamps at the first and last page instead of wrapping. Pressing past
        /// either edge returns early without a redraw.
        /// </summary>
        private void ChangeHomeCollectionPage(int delta)
        {
            if (_homeCollectionPageCount <= 1) return;
            int next = Math.Clamp(_homeCollectionPage + delta, 0, _homeCollectionPageCount - 1);
            if (next == _homeCollectionPage) return;
            _homeCollectionPage = next;
            Render();
        }

        /// <summary>
        /// Non-IconBox tiles are ignored. The dialog prefills the box's active category, or a
        /// placeholder when the active category is the literal 全部.
        /// </summary>
        private void PromptCustomizeHomeBoxCategory(TileWindow box)
        {
            if (box.Config.Type != TileType.IconBox) return;
            // This runs before ActiveCategory and CustomCategories are read or modified.
            box.Config.EnsureCategoriesInitialized();
            string initial = box.Config.ActiveCategory == "全部" ? "自定义分类" : box.Config.ActiveCategory;
            new SimpleInputDialog("为收纳盒设置分类（回车确认）", initial, category =>
            {
                // The input is trimmed, and a blank entry leaves the box unchanged. The duplicate
                // check ignores case, so entering work when Work exists adds nothing, but
                // ActiveCategory still takes the casing just typed.
                category = category.Trim();
                if (category.Length == 0) return;
                if (!box.Config.CustomCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
                    box.Config.CustomCategories.Add(category);
                box.Config.ActiveCategory = category;
                box.Config.ShowCategoryBar = true;
                // After the config changes, the state-changed callback runs, then the box and this
                // window are both redrawn.
                _onStateChanged();
                box.Render();
                Render();
            });
        }
    }
}
