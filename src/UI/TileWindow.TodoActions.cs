/*
 * Draws the to-do sticky-card grid and its empty state, and carries out the to-do actions: adding
 * items from typed text, adding steps, toggling completion, deleting, and setting reminders
 * through menus and dialogs. The mutations here change a TileCustomItem or Config.Items first,
 * then call _onStateChanged, then Render. Card drawing records each drawn card's rectangle and
 * paw-checkbox rectangle in _todoStickyNoteRects, together with its item. The file also turns an
 * opacity percentage into alpha values, lists the visible item indices and their existing file
 * paths, and picks a preview target from the hover point or the selection.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using System.Windows.Forms;
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.FileSystem;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using System.Linq;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

public partial class TileWindow
{
    /// <summary>
    /// Lays the items out row by row in a grid of fixed-height cards, shifted up by
    /// _todoScrollOffset, and paints only the cards that overlap the content area.
    /// </summary>
    private void RenderTodoStickyMode(Graphics g, List<TileCustomItem> items, int contentTop, int contentHeight, int curH)
    {
        // One column per 150 px of width left after a 24 px margin, and never fewer than one; with
        // Width 344, cols = 320 / 150 = 2.
        int cols = Math.Max(1, (Config.Width - 24) / 150);
        // The columns share the width left after a 10 px margin on each side and 8 px gaps between
        // columns; with Width 344 and 2 columns, cardWidth = (344 - 20 - 8) / 2 = 158.
        int cardWidth = (Config.Width - 20 - (cols - 1) * 8) / cols;
        int cardHeight = 120;

        // Each tuple holds, in order, the gradient start, the gradient end, the border color and
        // the accent color; they are read back as Item1 to Item4.
        var gradients = new[]
        {
            (Color.FromArgb(75, 18, 28, 44), Color.FromArgb(55, 30, 38, 26), Color.FromArgb(120, 110, 150, 245), Color.FromArgb(80, 175, 255)),
            (Color.FromArgb(75, 14, 48, 28), Color.FromArgb(55, 8, 20, 30), Color.FromArgb(120, 0, 210, 140), Color.FromArgb(0, 235, 160)),
            (Color.FromArgb(75, 38, 28, 30), Color.FromArgb(55, 22, 30, 34), Color.FromArgb(120, 235, 155, 45), Color.FromArgb(255, 185, 60)),
            (Color.FromArgb(75, 32, 18, 42), Color.FromArgb(55, 18, 24, 24), Color.FromArgb(120, 185, 85, 245), Color.FromArgb(215, 125, 255)),
            (Color.FromArgb(75, 40, 20, 26), Color.FromArgb(55, 24, 12, 30), Color.FromArgb(120, 245, 85, 115), Color.FromArgb(255, 120, 145))
        };

        using var fontTitle = ZenithFontManager.Create(9.0f, FontStyle.Regular);
        using var fontCompleted = ZenithFontManager.Create(9.0f, FontStyle.Strikeout);
        using var fontNotes = ZenithFontManager.Create(8.5f, FontStyle.Regular);

        using var sfLeft = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisCharacter };
        using var sfCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            int c = i % cols;
            int r = i / cols;

            int cardX = 10 + c * (cardWidth + 8);
            // Each row sits 128 px (card plus gap) below the previous one; with a scroll offset of
            // 100, row 1 starts at contentTop + 4 + 128 - 100 = contentTop + 32.
            int cardY = contentTop + 4 + r * (cardHeight + 8) - _todoScrollOffset;

            // 剔除视口之外的便签（支持流畅滚轮响应）
            if (cardY + cardHeight < contentTop || cardY > curH) continue;

            var cardRect = new Rectangle(cardX, cardY, cardWidth, cardHeight);
            // Hovering a card thickens its border from 1.0 to 1.5.
            bool isHover = cardRect.Contains(_lastHoverPoint);

            // A string hash code can be negative, so the remainder falls between -4 and 4;
            // Math.Abs maps it into the valid range 0 to 4.
            int colorIdx = Math.Abs(item.Id.GetHashCode() % gradients.Length);
            var g_col = gradients[colorIdx];

            // The shadow is painted first and 2 px lower, so the card painted over it leaves only
            // a strip along the bottom edge showing.
            using (var pathShadow = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(cardX, cardY + 2, cardWidth, cardHeight), 8))
            using (var brShadow = new SolidBrush(Color.FromArgb(35, 0, 0, 0)))
            {
                g.FillPath(brShadow, pathShadow);
            }

            using (var cardPath = ZenithGlassRenderer.CreateRoundedPath(cardRect, 8))
            {
                using (var brush = new LinearGradientBrush(cardRect, g_col.Item1, g_col.Item2, 90f))
                using (var pen = new Pen(g_col.Item3, isHover ? 1.5f : 1.0f))
                {
                    g.FillPath(brush, cardPath);
                    g.DrawPath(pen, cardPath);
                }

                // 贴纸顶部高光边缘
                var reflectRect = new Rectangle(cardX + cardWidth / 2 - 18, cardY - 2, 36, 8);
                // The 36 × 8 highlight is centered on the card and starts 2 px above its top, so
                // it sticks out over the top edge.
                using (var reflectPath = ZenithGlassRenderer.CreateRoundedPath(reflectRect, 3))
                using (var refBrush = new LinearGradientBrush(reflectRect, Color.FromArgb(90, 255, 255, 255), Color.FromArgb(35, 255, 255, 255), 90f))
                using (var refPen = new Pen(Color.FromArgb(120, 255, 255, 255), 1.0f))
                {
                    g.FillPath(refBrush, reflectPath);
                    g.DrawPath(refPen, reflectPath);
                }

                // 1. 猫爪复选框
                var catRect = new Rectangle(cardX + 8, cardY + 12, 22, 22);
                // The paw has its own hover test, separate from the card hover, and is drawn with
                // the card's accent color.
                bool isCatHover = catRect.Contains(_lastHoverPoint);
                PrireNorIconBuilder.DrawCatPaw(g, catRect, item.IsCompleted, isCatHover, g_col.Item4);

                // 2. 便签标题
                var titleRect = new Rectangle(cardX + 36, cardY + 12, cardWidth - 42, 38);
                // Completed items get a dimmer text color and the strikeout font.
                using (var txtBrush = new SolidBrush(item.IsCompleted ? Color.FromArgb(145, 160, 175) : Color.FromArgb(255, 255, 255)))
                {
                    g.DrawString(item.Title, item.IsCompleted ? fontCompleted : fontTitle, txtBrush, titleRect, sfLeft);
                }

                // 3. 便签备注 / 分类
                var descRect = new Rectangle(cardX + 10, cardY + 54, cardWidth - 20, 36);
                // Notes take precedence; without notes the card shows its category, falling back
                // to the default tag text when Tag is null.
                string descText = string.IsNullOrEmpty(item.Notes) ? $"分类: {item.Tag ?? "今日要事"}" : item.Notes;
                using (var descBrush = new SolidBrush(Color.FromArgb(170, 195, 215)))
                {
                    g.DrawString(descText, fontNotes, descBrush, descRect, sfLeft);
                }

                // 4. 底部配色染色提醒 (顶层精致极光胶囊)
                if (item.ReminderTime.HasValue)
                {
                    var remDate = item.ReminderTime.Value;
                    // A reminder due today shows only the time; any other day also shows the month
                    // and day.
                    string remText = remDate.Date == DateTime.Today ? $"⏰ {remDate:HH:mm}" : $"⏰ {remDate:MM/dd HH:mm}";
                    // The reminder pill is 16 px high and sits 22 px above the card's bottom edge,
                    // inset 8 px on each side.
                    var remRect = new Rectangle(cardX + 8, cardY + cardHeight - 22, cardWidth - 16, 16);
                    using var remPath = ZenithGlassRenderer.CreateRoundedPath(remRect, 8);
                    using var remBrush = new LinearGradientBrush(remRect, Color.FromArgb(60, g_col.Item4), Color.FromArgb(25, g_col.Item4), 90f);
                    using var remPen = new Pen(Color.FromArgb(100, g_col.Item4), 1.0f);
                    using var remTxt = new SolidBrush(g_col.Item4);

                    g.FillPath(remBrush, remPath);
                    g.DrawPath(remPen, remPath);
                    g.DrawString(remText, fontNotes, remTxt, remRect, sfCenter);
                }

                // Only cards that survived the viewport check reach this line, so the recorded hit
                // areas cover just the painted cards.
                _todoStickyNoteRects.Add((cardRect, catRect, item));
            }
        }
    }

    /// <summary>
    /// Centers a 48 px paw slightly above the middle of the bounds and places the hint text just
    /// below it.
    /// </summary>
    private void RenderTodoEmptyState(Graphics g, Rectangle bounds)
    {
        using var fontHint = ZenithFontManager.Create(9.5f, FontStyle.Regular);
        using var br = new SolidBrush(Color.FromArgb(160, 205, 225));
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        var catRect = new Rectangle(bounds.X + bounds.Width / 2 - 24, bounds.Y + bounds.Height / 2 - 40, 48, 48);
        PrireNorIconBuilder.DrawCatPaw(g, catRect, false, false, Color.FromArgb(70, 0, 220, 160));

        var textRect = new Rectangle(bounds.X + 20, bounds.Y + bounds.Height / 2 + 14, bounds.Width - 40, 40);
        g.DrawString("暂无该分类事项\n点击上方输入框即可快速记录事项或便签", fontHint, br, textRect, sf);
    }

    /// <summary>
    /// Alias that forwards to PromptAddTodoItem.
    /// </summary>
    public void PromptAddTodo() => PromptAddTodoItem();

    /// <summary>
    /// Opens a text dialog; the callback first tries to read the text as a countdown or event and,
    /// only if that fails, as an ordinary to-do with an optional natural-language time.
    /// </summary>
    public void PromptAddTodoItem()
    {
        SimpleInputDialog.Show(
            "🐱 天才猫灵动事项 · 新增事项",
            "输入内容（支持待办如“下午3点开会”，或倒数日如“倒数: 过年 2027-02-06”、“妈妈生日 10-25”）：",
            "",
            text =>
            {
                // Empty or whitespace-only input adds nothing.
                if (string.IsNullOrWhiteSpace(text)) return;
                text = text.Trim();

                // 1. 尝试解析倒数日 / 事件
                if (PrireNorScheduler.TryParseCountdownOrEvent(text, out var parsedTitle, out var itemType, out var parsedTargetDate, out var parsedYearly))
                {
                    // Countdown items get a 3-day reminder lead with reminders on, and the early
                    // return below keeps the natural-language parse from running on the same text.
                    var item = new TileCustomItem
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Title = parsedTitle,
                        ItemType = itemType,
                        TargetDate = parsedTargetDate,
                        IsAnniversaryRepeatYearly = parsedYearly,
                        ReminderLeadDays = 3,
                        ReminderEnabled = true,
                        CreatedAt = DateTime.UtcNow,
                        Tag = "⏳ 倒数",
                        PriorityColor = "#00DCA0"
                    };
                    Config.Items.Add(item);
                    _onStateChanged();
                    Render();
                    // The sound is wrapped in a catch so that a failure to play it cannot escape
                    // the callback; the item is already stored and drawn by then.
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                    return;
                }

                // 2. 自然语言 / 一般待办
                bool hasReminder = PrireNorScheduler.TryParseNaturalLanguageTime(text, out var remindTitle, out var remindTime);
                // When the parser yields no title, the whole trimmed input becomes the title.
                string cleanTitle = string.IsNullOrWhiteSpace(remindTitle) ? text : remindTitle;

                // The tag is the default tag when no active tag is set or the active tag is one of
                // the two listed values, otherwise the active tag; reminders are enabled only when
                // parsing succeeded and produced a time.
                var normalItem = new TileCustomItem
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Title = cleanTitle,
                    CreatedAt = DateTime.UtcNow,
                    IsCompleted = false,
                    Tag = string.IsNullOrEmpty(Config.ActiveTodoTag) || Config.ActiveTodoTag == "全部" || Config.ActiveTodoTag == "已完成" ? "今日要事" : Config.ActiveTodoTag,
                    ReminderTime = remindTime,
                    ReminderEnabled = hasReminder && remindTime.HasValue,
                    PriorityColor = "#00DCA0"
                };

                // 如果用户在“⏳ 倒数纪念”分类下新增，强制转为倒数日
                if (Config.ActiveTodoTag == "⏳ 倒数纪念" || Config.ActiveTodoTag == "⏳ 倒数" || Config.ActiveTodoTag == "倒数")
                {
                    // Under any of the three listed countdown tags the item becomes a countdown; a
                    // missing TargetDate becomes noon seven days from today, so an item added on a
                    // Monday targets the next Monday at 12:00.
                    normalItem.ItemType = TodoItemType.Countdown;
                    normalItem.TargetDate ??= DateTime.Today.AddDays(7).AddHours(12);
                    normalItem.Tag = "⏳ 倒数";
                }

                Config.Items.Add(normalItem);
                _onStateChanged();
                Render();
                try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            });
    }

    /// <summary>
    /// The editor's callback ignores its argument; it only saves state and redraws.
    /// </summary>
    private void PromptEditTodoItem(TileCustomItem item)
    {
        var editor = new PrireNorEventEditorWindow(item, edited =>
        {
            _onStateChanged();
            Render();
        });
        editor.Show();
    }

    private void PromptAddSubStep(TileCustomItem parent)
    {
        SimpleInputDialog.Show(
            "🐱 天才猫 · 追加步骤细项",
            $"为【{parent.Title}】追加步骤：",
            "",
            stepText =>
            {
                if (!string.IsNullOrWhiteSpace(stepText))
                {
                    // The step title is trimmed, and the parent is expanded so the new step is
                    // visible at once.
                    parent.Steps.Add(new TodoStepItem { Title = stepText.Trim() });
                    parent.IsExpanded = true;
                    _onStateChanged();
                    Render();
                }
            });
    }

    /// <summary>
    /// An unfinished repeating item is moved to its next cycle instead of being completed; if
    /// AdvanceIfRepeating returns false, control falls through to the plain toggle below.
    /// </summary>
    private void ToggleTodoItemCompleted(TileCustomItem item)
    {
        // 周期性事项（IsRepeating）点击勾选：自动顺延到下一个周期 + 记账，
        // 不标记为已完成 —— 它要永远出现在当前/未来，直到用户删除才停止。
        if (!item.IsCompleted && TodoRepeat.AdvanceIfRepeating(item, DateTime.Now))
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            _onStateChanged();
            Render();
            return;
        }

        item.IsCompleted = !item.IsCompleted;
        // Unchecking clears CompletedAt.
        item.CompletedAt = item.IsCompleted ? DateTime.UtcNow : null;
        // Completing an item also turns its reminder off and completes every step; unchecking it
        // later does not turn the reminder back on or reopen the steps.
        if (item.IsCompleted)
        {
            // 标记为已完成时，顺带完成所有步骤
            item.ReminderEnabled = false;
            foreach (var sub in item.Steps)
            {
                sub.IsCompleted = true;
                // Each step receives a fresh timestamp, overwriting any earlier CompletedAt.
                sub.CompletedAt = DateTime.UtcNow;
            }
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }
        _onStateChanged();
        Render();
    }

    private void DeleteTodoItem(TileCustomItem item)
    {
        // The note store is told about the item's id before the item leaves Config.Items.
        NoteStore.OnTodoRemoved(item.Id);
        Config.Items.Remove(item);
        _onStateChanged();
        Render();
    }

    /// <summary>
    /// Each preset sets the reminder time, enables the reminder and clears LastRemindedAt, so no
    /// earlier reminder record stays attached to the new time.
    /// </summary>
    private void PromptSetReminderTime(TileCustomItem item, int screenX, int screenY)
    {
        var menu = new ZenithContextMenuStrip(useGeniusChrome: true);
        menu.AddHeaderItem("设置提醒时间");
        menu.Items.Add(new ToolStripSeparator());

        menu.AddCustomItem("10 分钟后", () =>
        {
            item.ReminderTime = DateTime.Now.AddMinutes(10);
            item.ReminderEnabled = true;
            item.LastRemindedAt = null;
            _onStateChanged(); Render();
        });

        menu.AddCustomItem("30 分钟后", () =>
        {
            item.ReminderTime = DateTime.Now.AddMinutes(30);
            item.ReminderEnabled = true;
            item.LastRemindedAt = null;
            _onStateChanged(); Render();
        });

        menu.AddCustomItem("1 小时后", () =>
        {
            item.ReminderTime = DateTime.Now.AddHours(1);
            item.ReminderEnabled = true;
            item.LastRemindedAt = null;
            _onStateChanged(); Render();
        });

        menu.AddCustomItem("今晚 20:00", () =>
        {
            var today20 = DateTime.Today.AddHours(20);
            // If 20:00 has already passed today, the reminder moves to tomorrow; at 21:15 it
            // becomes 20:00 on the next day.
            if (today20 <= DateTime.Now) today20 = today20.AddDays(1);
            item.ReminderTime = today20;
            item.ReminderEnabled = true;
            item.LastRemindedAt = null;
            _onStateChanged(); Render();
        });

        menu.AddCustomItem("明天上午 09:00", () =>
        {
            // Always tomorrow at 09:00, whatever the current time.
            item.ReminderTime = DateTime.Today.AddDays(1).AddHours(9);
            item.ReminderEnabled = true;
            item.LastRemindedAt = null;
            _onStateChanged(); Render();
        });

        menu.AddCustomItem("输入自然语言时间…", () =>
        {
            SimpleInputDialog.Show("设定提醒时间", "输入时间（如“下午3点开会”或“明天10点”）：", "", txt =>
            {
                // If parsing fails or yields no time, the item stays unchanged and nothing is
                // reported; the parsed title is discarded.
                if (PrireNorScheduler.TryParseNaturalLanguageTime(txt, out _, out var parsedTime) && parsedTime.HasValue)
                {
                    item.ReminderTime = parsedTime;
                    item.ReminderEnabled = true;
                    item.LastRemindedAt = null;
                    _onStateChanged();
                    Render();
                }
            });
        });

        menu.AddCustomItem("选择具体时间…", () =>
        {
            ShowCustomReminderTimeDialog(item);
        });

        // The cancel entry appears only when a reminder time is already set.
        if (item.ReminderTime.HasValue)
        {
            menu.Items.Add(new ToolStripSeparator());
            menu.AddCustomItem("取消提醒", () =>
            {
                item.ReminderTime = null;
                item.ReminderEnabled = false;
                item.LastRemindedAt = null;
                _onStateChanged();
                Render();
            });
        }

        GeniusMenuWindow.ShowStrip(menu, screenX, screenY);
    }

    private void ShowCustomReminderTimeDialog(TileCustomItem item)
    {
        // The picker starts at the reminder time, else the target date, else one hour from now.
        var current = item.ReminderTime ?? item.TargetDate ?? DateTime.Now.AddHours(1);
        var initialLead = item.ReminderLeadDays;

        CustomTimePickerDialog.ShowDialog(current, initialLead, (selectedTime, leadDays) =>
        {
            item.ReminderTime = selectedTime;
            // For events the target date follows the chosen time; for any other item the target
            // date is cleared.
            item.TargetDate = item.IsEvent() ? selectedTime : null;
            item.ReminderLeadDays = leadDays;
            item.ReminderEnabled = true;
            item.LastRemindedAt = null;
            _onStateChanged();
            Render();
        }, "⏰ 设置具体时间 (精确到秒)");
    }

    private void ShowTodoItemContextMenu(TileCustomItem item, int screenX, int screenY)
    {
        var menu = ZenithMenuFactory.CreateTodoItemMenu(item, this, _onStateChanged);
        // The tile's window is brought to the foreground before its menu is shown.
        Win32.SetForegroundWindow(Hwnd);
        GeniusMenuWindow.ShowStrip(menu, screenX, screenY);
    }

    private void ShowTodoBlankContextMenu(int screenX, int screenY)
    {
        var menu = ZenithMenuFactory.CreateTodoBoxBlankMenu(
            this, _onStateChanged, _onDeleteRequested,
            () => WorkspaceManager.Current?.OpenSettingsCenter());

        Win32.SetForegroundWindow(Hwnd);
        GeniusMenuWindow.ShowStrip(menu, screenX, screenY);
    }

    /// <summary>
    /// Zero or a negative value means 50%, and the result is clamped to 25–95% before scaling to
    /// 0–255; 80 gives 204, and 10 clamps to 25, which gives 64.
    /// </summary>
    private static int GetSurfaceAlpha(int opacityPercent)
    {
        int percent = Math.Clamp(opacityPercent <= 0 ? 50 : opacityPercent, 25, 95);
        return (int)Math.Round(percent * 2.55f);
    }

    /// <summary>
    /// Same clamping as GetSurfaceAlpha with a smaller factor, so the tint tops out at 209 (95%)
    /// and 80 gives 176.
    /// </summary>
    private static int GetAcrylicTintAlpha(int opacityPercent)
    {
        int percent = Math.Clamp(opacityPercent <= 0 ? 50 : opacityPercent, 25, 95);
        return (int)Math.Round(percent * 2.2f);
    }

    /// <summary>
    /// Returns indices into Config.Items in list order: all of them when there is no category bar,
    /// otherwise only those whose item matches the active category. The categories are initialized
    /// before ActiveCategory is read.
    /// </summary>
    internal List<int> GetVisibleItemIndices()
    {
        var result = new List<int>(Config.Items.Count);
        if (!HasCategoryBar)
        {
            for (int i = 0; i < Config.Items.Count; i++)
                result.Add(i);
            return result;
        }

        Config.EnsureCategoriesInitialized();
        string activeCategory = Config.ActiveCategory;
        for (int i = 0; i < Config.Items.Count; i++)
        {
            if (MatchesCategory(Config.Items[i], activeCategory))
                result.Add(i);
        }
        return result;
    }

    /// <summary>
    /// Returns nothing while the tile is collapsed, hidden at the edge, or nested without an open
    /// flyout. Otherwise it prefers the hovered item, then a selected one, and accepts only a path
    /// that exists as a file or folder, with its bounds converted to screen coordinates. Any
    /// exception yields null.
    /// </summary>
    public (string, Rectangle)? GetPreviewTarget()
    {
        try
        {
            if (Config.IsCollapsed || Config.EdgeHidden || (Config.InNest && !_flyoutActive))
                return null;

            if (Config.Type == TileType.FolderPortal && _portal != null)
            {
                var portalItems = _portal.GetItems();
                if (portalItems == null || portalItems.Count == 0)
                    return null;

                // 优先取鼠标悬停的条目
                if (_lastHoverPoint.X >= 0 && _lastHoverPoint.Y >= 0)
                {
                    // The hover test runs only when both hover coordinates are non-negative.
                    int hoverIndex = GetPortalItemIndexAt(_lastHoverPoint.X, _lastHoverPoint.Y, portalItems.Count);
                    if (hoverIndex >= 0 && hoverIndex < portalItems.Count)
                    {
                        string hoverPath = portalItems[hoverIndex].FullPath;
                        if (!string.IsNullOrEmpty(hoverPath) && (File.Exists(hoverPath) || Directory.Exists(hoverPath)))
                            return (hoverPath, ClientToScreenRect(GetPortalItemBounds(hoverIndex, portalItems.Count)));
                    }
                }

                // 其次取第一个选中的条目
                if (_portalSelectedIndices.Count > 0)
                {
                    // Takes the lowest selected index, not the first one selected.
                    int selectedIndex = _portalSelectedIndices.OrderBy(x => x).FirstOrDefault();
                    if (selectedIndex >= 0 && selectedIndex < portalItems.Count)
                    {
                        string selectedPath = portalItems[selectedIndex].FullPath;
                        if (!string.IsNullOrEmpty(selectedPath) && (File.Exists(selectedPath) || Directory.Exists(selectedPath)))
                            return (selectedPath, ClientToScreenRect(GetPortalItemBounds(selectedIndex, portalItems.Count)));
                    }
                }

                // Portal tiles never fall back to Config.Items.
                return null;
            }

            var visible = GetVisibleItemIndices();
            if (visible.Count == 0)
                return null;

            if (_lastHoverPoint.X >= 0 && _lastHoverPoint.Y >= 0)
            {
                for (int seq = 0; seq < visible.Count; seq++)
                {
                    // seq is the position among the visible items and sets the bounds;
                    // visible[seq] maps it back to an index in Config.Items.
                    var itemBounds = GetItemBoundsBySeq(seq);
                    if (!itemBounds.Contains(_lastHoverPoint)) continue;

                    int index = visible[seq];
                    if (index < 0 || index >= Config.Items.Count) continue;

                    string path = Config.Items[index].FilePath;
                    if (!string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)))
                        return (path, ClientToScreenRect(itemBounds));
                }
            }

            // Scans in display order and returns the first selected visible item whose path
            // exists; selected items with missing paths are skipped.
            if (_selectedIndices.Count > 0)
            {
                for (int seq = 0; seq < visible.Count; seq++)
                {
                    int index = visible[seq];
                    if (!_selectedIndices.Contains(index)) continue;

                    string path = Config.Items[index].FilePath;
                    if (!string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)))
                        return (path, ClientToScreenRect(GetItemBoundsBySeq(seq)));
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Collects the existing paths of the portal's items, or of the visible items for other tiles.
    /// An exception ends the scan, and the paths gathered up to that point are still returned.
    /// </summary>
    public List<string> GetVisiblePaths()
    {
        var paths = new List<string>();
        try
        {
            if (Config.Type == TileType.FolderPortal && _portal != null)
            {
                var portalItems = _portal.GetItems();
                if (portalItems != null)
                {
                    foreach (var portalItem in portalItems)
                    {
                        if (!string.IsNullOrEmpty(portalItem.FullPath) && (File.Exists(portalItem.FullPath) || Directory.Exists(portalItem.FullPath)))
                            paths.Add(portalItem.FullPath);
                    }
                }
            }
            else
            {
                foreach (int index in GetVisibleItemIndices())
                {
                    if (index < 0 || index >= Config.Items.Count) continue;

                    string path = Config.Items[index].FilePath;
                    if (!string.IsNullOrEmpty(path) && (File.Exists(path) || Directory.Exists(path)))
                        paths.Add(path);
                }
            }
        }
        catch { }

        return paths;
    }
}
