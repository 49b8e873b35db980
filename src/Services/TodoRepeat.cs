using System;
using System.Globalization;
using System.Text;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services
{
    // Todo 重复规则的纯计算层（2026-11-23）。比较基准全部用 DateTime（提醒触发时刻），绝不用
    // DateOnly+TimeSpan —— .NET 里相加会回到今天 00:00:00，是反复发作的时区坑。
    internal static class TodoRepeat
    {
        /// <summary>
        /// The empty entry means "no repeat". The other four are exactly the strings Next and Label
        /// recognize, matched case-sensitively.
        /// </summary>
        internal static readonly string[] Rules = { "", "daily", "weekdays", "weekly", "monthly" };

        // 规则 → 界面文案；空（或未知）= 不重复。
        internal static string Label(string? rule)
        {
            return rule switch
            {
                "daily" => "每天",
                "weekdays" => "工作日",
                "weekly" => "每周",
                "monthly" => "每月",
                _ => "",
            };
        }

        // prev = 本次触发那一格（上一次提醒时间），now = 当前。返回 prev 之后、严格大于 now 的下一个
        // 整点刻度；不认识的规则返回 null。
        //   日推/周推：闭式直接跳到 now 之后，不逐格循环（否则"久违开机"会补发整年积压）。
        //   整点补齐正确性——提前、当天稍后、隔多日都经过同一条路：
        //     09:00 的项提前一天完成 → prev 09:00 → 下一个严格大于 08:00 的日刻度恰是次日 09:00；
        //     当天 10:00 完成 → 第二天 09:00；
        //     隔 4 天完成 → 直接跳到今天 09:00（不补发中间的刻）。
        internal static DateTime? Next(DateTime prev, string? rule, DateTime now)
        {
            switch (rule)
            {
                case "daily":
                    return StepForward(prev, now, 1);
                case "weekly":
                    return StepForward(prev, now, 7);
                case "weekdays":
                    return NextWeekday(prev, now);
                case "monthly":
                    return NextMonth(prev, now);
                default:
                    return null;
            }
        }

        // 闭式步进到 now 之后：用 (elapsed/step - 1) 取地板，再循环补 1~2 步修正边界；十万年里循环次数也是常数。
        private static DateTime StepForward(DateTime prev, DateTime now, int stepDays)
        {
            // Example with prev at 09:00, now 4 days and 1 hour later, and a step of 1. The floor
            // of 4.04 is 4, minus 1 gives k=3, so next lands one day before now's day at 09:00.
            // The loop then adds two steps, and the result is 09:00 the day after now. The
            // Math.Max(1, …) means a now before prev still yields at least prev plus one step.
            int k = Math.Max(1, (int)Math.Floor((now - prev).TotalDays / stepDays) - 1);
            DateTime next = prev.AddDays((double)k * stepDays);
            while (next <= now) next = next.AddDays(stepDays);
            return next;
        }

        // 下一个工作日刻度：前进一天直到落在周一~周五且 > now（保留原时分秒）。
        private static DateTime NextWeekday(DateTime prev, DateTime now)
        {
            DateTime d = prev;
            // The do-while always moves at least one day, so the result is never prev itself.
            // Example: prev Friday 09:00 and now Sunday 12:00. Saturday and Sunday are skipped,
            // giving Monday 09:00. The loop runs once per calendar day between prev and the
            // answer.
            do { d = d.AddDays(1); }
            while (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday || d <= now);
            return d;
        }

        // 下一个月刻度：从 prev 月起一个月一个月往后看，号数 min(原号, 该月天数)，时分秒照搬 prev；
        // 第一个 > now 的月就是答案 —— 1/31 会落在 2/28，而不是往后徒增月份；久违开机也不补发。
        private static DateTime NextMonth(DateTime prev, DateTime now)
        {
            TimeSpan tod = prev.TimeOfDay;
            int step = 1;
            while (true)
            {
                // Months are added to the first of prev's month, so AddMonths never clamps a day
                // on its own. Clamping happens only in the next line, against prev.Day.
                DateTime firstOfTarget = new DateTime(prev.Year, prev.Month, 1, 0, 0, 0, prev.Kind).AddMonths(step);
                int day = Math.Min(prev.Day, DateTime.DaysInMonth(firstOfTarget.Year, firstOfTarget.Month));
                // The date is built at midnight with prev's Kind, then prev's time of day is added
                // back.
                DateTime candidate = new DateTime(firstOfTarget.Year, firstOfTarget.Month, day, 0, 0, 0, prev.Kind).Add(tod);
                if (candidate > now) return candidate;
                step++;
            }
        }

        // 重复项完成时顺延下一格提醒，并清回完成状态（含子项）。
        // ReminderTime 取 Next 的返回值 —— **绝不用 now**：
        // 半夜完成的"每天"要严格等到次日 09:00，不能半夜提醒。
        internal static bool AdvanceIfRepeating(TileCustomItem item, DateTime now)
        {
            // A missing rule, a missing reminder time or an unknown rule all return false and
            // leave the item untouched.
            if (string.IsNullOrEmpty(item.RepeatRule) || item.ReminderTime == null) return false;
            var next = Next(item.ReminderTime.Value, item.RepeatRule, now);
            if (next == null) return false;
            // ReminderEnabled is switched back on even if the user had turned it off.
            // LastRemindedAt is cleared so the new slot can fire.
            item.ReminderTime = next.Value;
            item.ReminderEnabled = true;
            item.LastRemindedAt = null;
            item.IsCompleted = false;
            item.CompletedAt = null;
            // Steps must not be null here. Each sub-step is reset so the next occurrence starts
            // fresh.
            foreach (var step in item.Steps)
            {
                step.IsCompleted = false;
                step.CompletedAt = null;
            }
            return true;
        }

        // 自检：手算边界锁死（各规则 + 清单整体快进 + 非重复项不变）。
        internal static string SelfTest()
        {
            // Input and output use one fixed invariant format, so expected strings compare
            // exactly. A null result prints as "null".
            DateTime T(string s) => DateTime.ParseExact(s, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            string F(DateTime? d) => d == null ? "null" : d.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            int ok = 0, bad = 0;
            // Records a PASS or FAIL line, with actual and expected values on failure. It also
            // keeps the counts for the summary line.
            void Eq(string name, string actual, string expected)
            {
                bool pass = actual == expected;
                if (pass) ok++; else bad++;
                sb.Append(pass ? "PASS " : "FAIL ").Append(name);
                if (!pass) sb.Append(" actual=").Append(actual).Append(" expected=").Append(expected);
                sb.AppendLine();
            }

            // daily：提前 / 当天稍后 / 隔多日都落到下一次整点刻度。
            Eq("daily early completion", F(Next(T("2026-11-05 09:00"), "daily", T("2026-11-05 08:00"))), "2026-11-06 09:00");
            Eq("daily same day after time", F(Next(T("2026-11-05 09:00"), "daily", T("2026-11-05 10:00"))), "2026-11-06 09:00");
            Eq("daily multi-day gap", F(Next(T("2026-11-01 09:00"), "daily", T("2026-11-05 10:00"))), "2026-11-06 09:00");
            // weekdays：周五 → 下周一。
            Eq("weekdays Fri to Mon", F(Next(T("2026-11-06 09:00"), "weekdays", T("2026-11-06 10:00"))), "2026-11-09 09:00");
            Eq("weekdays Thu to Fri", F(Next(T("2026-11-05 09:00"), "weekdays", T("2026-11-05 10:00"))), "2026-11-06 09:00");
            Eq("weekdays skip weekend", F(Next(T("2026-11-06 09:00"), "weekdays", T("2026-11-08 12:00"))), "2026-11-09 09:00");
            // weekly：同一星期几跳一周。
            Eq("weekly same weekday", F(Next(T("2026-11-05 09:00"), "weekly", T("2026-11-05 10:00"))), "2026-11-12 09:00");
            Eq("weekly multi-week gap", F(Next(T("2026-10-01 09:00"), "weekly", T("2026-11-05 10:00"))), "2026-11-12 09:00");
            // monthly：月底钳制 + 钳制后不回到原号数。
            Eq("monthly clamp to Feb end", F(Next(T("2026-01-31 09:00"), "monthly", T("2026-02-15 12:00"))), "2026-02-28 09:00");
            Eq("monthly keeps day 31", F(Next(T("2026-01-31 09:00"), "monthly", T("2026-02-28 10:00"))), "2026-03-31 09:00");
            Eq("monthly normal", F(Next(T("2026-10-15 08:30"), "monthly", T("2026-11-05 00:00"))), "2026-11-15 08:30");
            // 不识别的值 = 不重复。
            Eq("empty rule returns null", F(Next(T("2026-11-05 09:00"), "", T("2026-11-05 10:00"))) + "/" + F(Next(T("2026-11-05 09:00"), null, T("2026-11-05 10:00"))), "null/null");
            // 标签。
            Eq("labels", Label("daily") + "|" + Label("weekdays") + "|" + Label("weekly") + "|" + Label("monthly") + "|" + Label("") + "|" + Label(null), "每天|工作日|每周|每月||");

            // 快进：清单项顺延 + 清状态 + 子项逐条清。
            var rep = new TileCustomItem
            {
                RepeatRule = "daily", ReminderTime = T("2026-11-05 09:00"), ReminderEnabled = false,
                IsCompleted = true, CompletedAt = DateTime.Now, LastRemindedAt = DateTime.Now,
            };
            // The item starts disabled and completed, with both timestamps set. This shows the
            // reset clears or restores each of those fields.
            bool advanced = AdvanceIfRepeating(rep, T("2026-11-05 10:00"));
            Eq("advance repeating item",
                advanced + "|" + F(rep.ReminderTime) + "|" + rep.IsCompleted + "|" + (rep.CompletedAt == null ? "null" : "set") + "|" + rep.ReminderEnabled + "|" + (rep.LastRemindedAt == null ? "null" : "set"),
                "True|2026-11-06 09:00|False|null|True|null");
            // A null rule must leave the reminder time and completion flag exactly as they were.
            var plain = new TileCustomItem { RepeatRule = null, ReminderTime = T("2026-11-05 09:00"), IsCompleted = true };
            bool notAdvanced = AdvanceIfRepeating(plain, T("2026-11-05 10:00"));
            Eq("non-repeating not advanced", notAdvanced + "|" + F(plain.ReminderTime) + "|" + plain.IsCompleted, "False|2026-11-05 09:00|True");

            // The report ends with the pass and fail counts. The method returns the text and does
            // not throw when a case fails.
            sb.AppendLine("SUMMARY ok=" + ok + " fail=" + bad);
            return sb.ToString();
        }
    }
}
