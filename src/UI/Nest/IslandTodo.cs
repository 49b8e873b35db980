/*
 * Builds the island's to-do section from the home tile's items in NoteStore. It filters them into
 * reminders due soon or today's event, and turns each match into an IslandTodoItem with a cleaned
 * title, a category without its symbol prefix and a dot colour. Row actions (mark reminded,
 * complete, snooze, open) find the stored item again by id through NoteStore.FindItem, so they
 * change the stored item rather than the record. Apart from IsTodayPending, each method catches
 * every exception and returns an empty, false or null result instead of throwing.
 */
using System.Globalization;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>岛上临近待办的数据。</summary>
internal sealed record IslandTodoItem(
    string Id, string Title, DateTime When, string Category, System.Drawing.Color Dot);

/// <summary>岛上"待办"段的提供者：临近提醒、今天的事件，以及打勾、延后、打开。</summary>
internal static class IslandTodo
{
    /// <summary>一条待办是否"今天待办"：不是事件、没完成、没置顶，
    /// 且提醒时间（没有则截止日期）为空或已到今天。</summary>
    internal static bool IsTodayPending(Storage.TileCustomItem i, DateTime today)
    {
        if (i.IsEvent() || i.IsCompleted || i.IsPinned) return false;
        // The reminder time takes precedence over the due date, and only the date part is
        // compared, so an item reminding at 23:00 today already counts as pending today.
        var due = (i.ReminderTime ?? i.DueDate)?.Date;
        return due is null || due.Value <= today.Date;
    }

    /// <summary>岛上的临近待办：未完成、非事件、未置顶、开着提醒，
    /// 且提醒时间落在现在之前 30 分钟到之后 15 分钟之间，按提醒时间排序。</summary>
    internal static List<IslandTodoItem> Live(DateTime now)
    {
        try
        {
            var items = NoteStore.HomeTile()?.Config.Items;
            if (items is null) return [];
            // Both ends of the window are inclusive: at 10:00, reminders from 9:30 to 10:15
            // qualify, so an overdue reminder stays on the island for half an hour.
            var from = now.AddMinutes(-30);
            var to = now.AddMinutes(15);
            return items
                .Where(i => !i.IsCompleted && !i.IsEvent() && !i.IsPinned && i.ReminderEnabled
                         && i.ReminderTime is { } r && r >= from && r <= to)
                .OrderBy(i => i.ReminderTime)
                .Select(i => new IslandTodoItem(i.Id, Title(i), i.ReminderTime!.Value, Category(i), DotOf(i)))
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>岛上"今天的事件"：今天是某个纪念日/特别日子（周年按月日判，不看年份）。</summary>
    internal static (string Id, string Title, int Years)? EventToday(DateTime now)
    {
        try
        {
            var today = now.Date;
            var items = NoteStore.HomeTile()?.Config.Items;
            if (items is null) return null;
            // The first matching event in item order wins, and any later event today is ignored.
            foreach (var i in items)
            {
                if (!i.IsEvent() || i.TargetDate is null) continue;
                var date = i.TargetDate.Value;
                if (i.ItemType == Storage.TodoItemType.Anniversary || i.IsAnniversaryRepeatYearly)
                {
                    if (date.Month != today.Month || date.Day != today.Day) continue;
                    // Years is the plain difference in years, so a target ten years back gives 10.
                    // A target on February 29 matches only in leap years.
                    return (i.Id, Title(i), today.Year - date.Year);
                }
                // An event that does not repeat yearly matches only on its exact date and reports
                // 0 years.
                if (date.Date == today) return (i.Id, Title(i), 0);
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>标记已弹过：同一条待办同一次提醒只弹一次。走 NoteStore.Persist 落盘。</summary>
    internal static void MarkReminded(string id)
    {
        try
        {
            var it = NoteStore.FindItem(id);
            // An existing timestamp is kept as it is; Snooze clears it so that the next reminder
            // can be marked again.
            if (it is null || it.LastRemindedAt.HasValue) return;
            it.LastRemindedAt = DateTime.Now;
            NoteStore.Persist(it);
        }
        catch { }
    }

    /// <summary>岛上行打勾：走便签窗的 GeniusToggleTodo。
    /// 成功 = 已完成，或提醒时间已被改动。</summary>
    internal static bool Complete(string id)
    {
        try
        {
            var it = NoteStore.FindItem(id);
            if (it is null) return false;
            // 置顶项不可完成。
            if (it.IsPinned) return false;
            if (it.IsCompleted) return true;                // 已完成直接算成功

            // If neither the item's own tile nor the home tile is found, the toggle is skipped and
            // the item's state is unchanged, so the method returns false.
            var tile = NoteStore.TileOf(it) ?? NoteStore.HomeTile();
            // This snapshot lets a changed reminder time count as success even when the toggle
            // leaves the item incomplete.
            var reminder = it.ReminderTime;
            tile?.GeniusToggleTodo(id);
            return it.IsCompleted || it.ReminderTime != reminder;
        }
        catch { return false; }
    }

    /// <summary>延后：把提醒推到现在 + by，打开提醒并允许再弹一次。</summary>
    internal static bool Snooze(string id, TimeSpan by)
    {
        try
        {
            var it = NoteStore.FindItem(id);
            if (it is null) return false;
            // This uses the local clock, not the time passed to Live.
            it.ReminderTime = DateTime.Now + by;
            it.ReminderEnabled = true;
            it.LastRemindedAt = null;
            it.ReminderLeadDays = 0;
            NoteStore.Persist(it);
            return true;
        }
        catch { return false; }
    }

    /// <summary>打开：弹出这条待办的便签视图。</summary>
    internal static void Open(string id)
    {
        try
        {
            var it = NoteStore.FindItem(id);
            if (it is null) return;
            NoteWindows.OpenView(it, NoteStore.TileOf(it), null);
        }
        catch { }
    }

    /// <summary>倒计时短文本：已过时不足 1 分钟说"刚刚"，否则"X 分前"；未到时按时分秒显示。</summary>
    internal static string Short(TimeSpan untilDue)
    {
        try
        {
            if (untilDue < TimeSpan.Zero)
            {
                var late = -untilDue;
                // Lateness is truncated to whole minutes: 90 seconds late shows "1 分前".
                return late.TotalMinutes < 1 ? "刚刚" : $"{(int)late.TotalMinutes} 分前";
            }
            // Rounding up to whole seconds makes 59.2 s show as "1分00秒", and a pending time above
            // zero never shows "0秒".
            var u = TimeSpan.FromSeconds(Math.Ceiling(untilDue.TotalSeconds));
            // Hours are not wrapped at a day, so 26 hours shows "26时…".
            if (u.TotalHours >= 1) return $"{(int)u.TotalHours}时{u.Minutes:00}分{u.Seconds:00}秒";
            if (u.TotalMinutes >= 1) return $"{(int)u.TotalMinutes}分{u.Seconds:00}秒";
            return $"{u.Seconds}秒";
        }
        catch { return ""; }
    }

    /// <summary>经 SanitizeGdiString 清理过的标题。</summary>
    private static string Title(Storage.TileCustomItem i) =>
        ZenithGlassRenderer.SanitizeGdiString(i.Title ?? "");

    /// <summary>分类名 = TodoRowPainter.CatName 去掉开头的非字母数字标记；去完为空则用原名。</summary>
    private static string Category(Storage.TileCustomItem i)
    {
        var name = TodoRowPainter.CatName(i);
        int k;
        // This skips leading symbols such as an emoji prefix: "★ 工作" becomes "工作", and a name made
        // only of symbols falls back to the original.
        for (k = 0; k < name.Length && !char.IsLetterOrDigit(name, k); k++) { }
        var rest = name[k..].Trim();
        return rest.Length > 0 ? rest : name;
    }

    private static readonly System.Drawing.Color Grey = System.Drawing.Color.FromArgb(0x8E, 0x8E, 0x93);

    /// <summary>色块用便签颜色——#rrggbb 直接取；其它键经 TodoRowPainter.ColorOfKey，取不到就灰。</summary>
    private static System.Drawing.Color DotOf(Storage.TileCustomItem i)
    {
        try
        {
            var key = i.ItemColor?.Trim();
            // Only the exact seven-character #rrggbb form is parsed here; a short form such as
            // "#abc" goes to ColorOfKey. The three-argument FromArgb gives a fully opaque colour.
            if (key is not null && key.Length == 7 && key[0] == '#'
                && int.TryParse(key[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                return System.Drawing.Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            // A null or empty colour key is passed on to ColorOfKey as it is.
            return TodoRowPainter.ColorOfKey(key) ?? Grey;
        }
        catch { return Grey; }
    }
}
