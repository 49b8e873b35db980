/*
 * Defines the stored shape of a to-do tile and its sub-steps, with defaults so that a new item
 * already has a unique id, a UTC creation time, a tag and a priority colour. The tile also works
 * out countdowns to its TargetDate. GetCountdownInfo counts whole calendar days, and
 * GetDetailedCountdownInfo splits the gap into days, hours, minutes and seconds. Both treat
 * anniversaries and yearly-repeating items as recurring: the target moves to this year's or next
 * year's occurrence, and those items are never reported as overdue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteRix.Prototype.Storage
{
    public class TodoStepItem
    {
        /// <summary>
        /// Each new step gets a GUID in the "N" format, which is 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "";
        public bool IsCompleted { get; set; }
        public DateTime? CompletedAt { get; set; }
    }

    public class TileCustomItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "";
        /// <summary>
        /// Creation time is stored in UTC, while both countdown methods measure against local time.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string Tag { get; set; } = "今日要事";
        public string PriorityColor { get; set; } = "#0078D4";
        public List<TodoStepItem> Steps { get; set; } = new();

        public string? FilePath { get; set; }
        public bool KeepVisibleOnDesktop { get; set; }
        public bool IsDirectory { get; set; }
        public bool IsCompleted { get; set; }
        public DateTime? CompletedAt { get; set; }
        public DateTime? LastOpenedAt { get; set; }
        public DateTime? InboxedAt { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ReminderTime { get; set; }
        public bool ReminderEnabled { get; set; }
        public DateTime? LastRemindedAt { get; set; }
        public string? TitleColorHex { get; set; }
        public string? Notes { get; set; }
        public string? DetailFile { get; set; }
        public bool IsPinned { get; set; }
        public string? ItemColor { get; set; }
        public double? SortOrder { get; set; }
        public TodoItemType ItemType { get; set; }
        public DateTime? TargetDate { get; set; }          // 节日/纪念日/经期起始日的目标日期
        public bool IsAnniversaryRepeatYearly { get; set; } = false;  // 倒数按每年重复计算
        public int ReminderLeadDays { get; set; } = 0;   // 结束前几天开始提醒（0=仅当天）
        public string? RepeatRule { get; set; }            // 预留：none/yearly

        /// <summary>
        /// True for exactly three item types: Holiday, Anniversary and Countdown.
        /// </summary>
        public bool IsEvent() => ItemType == TodoItemType.Holiday
                              || ItemType == TodoItemType.Anniversary
                              || ItemType == TodoItemType.Countdown;
        public bool IsExpanded { get; set; }
        /// <summary>
        /// Anniversaries, and items marked as repeating yearly, count down to the next occurrence,
        /// so isOverdue is never true for them; other items count whole days to or from the target
        /// date.
        /// </summary>
        public (int days, string text, bool isToday, bool isOverdue) GetCountdownInfo(DateTime? relativeToday = null)
        {
            if (!TargetDate.HasValue) return (0, "", false, false);
            DateTime today = (relativeToday ?? DateTime.Today).Date;

            // 每年循环：计算下一个纪念日
            if (ItemType == TodoItemType.Anniversary || IsAnniversaryRepeatYearly)
            {
                int month = TargetDate.Value.Month;
                int day = TargetDate.Value.Day;

                // The day is clamped to the month's length so the DateTime constructor cannot
                // throw. For example, a Feb 29 target in a non-leap year becomes Feb 28.
                int actualDay = Math.Min(day, DateTime.DaysInMonth(today.Year, month));
                var thisYearTarget = new DateTime(today.Year, month, actualDay);

                DateTime nextAnniversary;
                // The >= keeps a target that falls today in this year, giving 0 days and the today
                // result.
                if (thisYearTarget >= today)
                {
                    nextAnniversary = thisYearTarget;
                }
                else
                {
                    // Example: today is Dec 31 and the target is Jan 1. This year's Jan 1 has
                    // passed, so next year's Jan 1 is used, which gives 1 day.
                    int nextYear = today.Year + 1;
                    int nextActualDay = Math.Min(day, DateTime.DaysInMonth(nextYear, month));
                    nextAnniversary = new DateTime(nextYear, month, nextActualDay);
                }

                int days = (nextAnniversary - today).Days;
                if (days == 0) return (0, "★ 就是今天！", true, false);
                return (days, $"还有 {days} 天", false, false);
            }
            else
            {
                var targetDay = TargetDate.Value.Date;
                // Both sides are midnight dates, so Days is an exact whole-day difference.
                int days = (targetDay - today).Days;

                if (days > 0) return (days, $"还有 {days} 天", false, false);
                if (days == 0) return (0, "★ 就是今天！", true, false);
                // A date in the past returns a positive day count, with isOverdue telling the caller
                // which way the count runs.
                return (-days, $"已过 {-days} 天", false, true);
            }
        }

        // 精确到秒的倒数拆解
        public (int days, int hours, int minutes, int seconds, string text, bool isToday, bool isOverdue) GetDetailedCountdownInfo(DateTime? nowTime = null)
        {
            if (!TargetDate.HasValue) return (0, 0, 0, 0, "", false, false);
            // Unlike GetCountdownInfo, the current time keeps its time of day, so the result
            // includes hours, minutes and seconds.
            DateTime now = nowTime ?? DateTime.Now;

            if (ItemType == TodoItemType.Anniversary || IsAnniversaryRepeatYearly)
            {
                int month = TargetDate.Value.Month;
                int day = TargetDate.Value.Day;
                int hour = TargetDate.Value.Hour;
                int minute = TargetDate.Value.Minute;
                int second = TargetDate.Value.Second;

                int actualDay = Math.Min(day, DateTime.DaysInMonth(now.Year, month));
                // This year's target carries the hour, minute and second of TargetDate.
                var thisYearTarget = new DateTime(now.Year, month, actualDay, hour, minute, second);

                // A matching calendar date returns the today result before the times are compared.
                // This keeps a target whose hour has already passed today from jumping to next
                // year.
                if (thisYearTarget.Date == now.Date) return (0, 0, 0, 0, "★ 就是今天！", true, false);

                DateTime nextAnniversary;
                if (thisYearTarget > now)
                {
                    nextAnniversary = thisYearTarget;
                }
                else
                {
                    int nextYear = now.Year + 1;
                    int nextActualDay = Math.Min(day, DateTime.DaysInMonth(nextYear, month));
                    nextAnniversary = new DateTime(nextYear, month, nextActualDay, hour, minute, second);
                }

                var duration = nextAnniversary - now;
                // TotalDays is truncated to whole days, and Hours, Minutes and Seconds are the
                // remaining components. For example, 1.5 days gives d=1, h=12.
                int d = (int)duration.TotalDays;
                int h = duration.Hours;
                int m = duration.Minutes;
                int s = duration.Seconds;
                return (d, h, m, s, $"还有 {d} 天 {h} 小时 {m} 分 {s} 秒", false, false);
            }
            else
            {
                var targetFull = TargetDate.Value;
                // The same-date check comes before the sign test, so the whole target day reads as
                // today whatever the time.
                if (targetFull.Date == now.Date) return (0, 0, 0, 0, "★ 就是今天！", true, false);

                var duration = targetFull - now;
                // A non-negative gap counts down. Otherwise the gap is reversed so that every
                // component is positive, and isOverdue gives the direction. Example: target two
                // days ago at 10:00, now 12:00, gives 2 days 2 hours elapsed.
                if (duration.TotalSeconds >= 0)
                {
                    int d = (int)duration.TotalDays;
                    int h = duration.Hours;
                    int m = duration.Minutes;
                    int s = duration.Seconds;
                    return (d, h, m, s, $"还有 {d} 天 {h} 小时 {m} 分 {s} 秒", false, false);
                }
                else
                {
                    var elapsed = now - targetFull;
                    int d = (int)elapsed.TotalDays;
                    int h = elapsed.Hours;
                    int m = elapsed.Minutes;
                    int s = elapsed.Seconds;
                    return (d, h, m, s, $"已过 {d} 天 {h} 小时 {m} 分 {s} 秒", false, true);
                }
            }
        }
    }
}
