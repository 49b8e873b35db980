/*
 * Exercises the event editor without ever showing it. Each scenario builds a
 * PrireNorEventEditorWindow or a ModernEventTimeDialog, sets its fields and calls Save. It then
 * inspects either the TileCustomItem handed to the save callback or the item that was edited in
 * place. Every result goes through the local Check, which prints one PASS or FAIL line and counts
 * failures. An exception anywhere skips the remaining scenarios and adds one failure. Run returns
 * 0 only when nothing failed.
 */
using System;
using System.Collections.Generic;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// --event-editor-test：不上屏地驱动事项编辑窗，新建一个倒数日和一个纪念日、改一条已有事项、
    /// 空标题拒绝保存，再核对倒数天数。每项打印一行 PASS/FAIL，全过返回 0。
    /// </summary>
    internal static class EventEditorSelfTest
    {
        public static int Run()
        {
            int fail = 0;
            // Check captures fail from Run, so every call feeds the exit code, including the one
            // in the catch block. The detail text is appended only when it is non-empty.
            void Check(string name, bool ok, string detail = "")
            {
                if (!ok) fail++;
                Console.WriteLine((ok ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? " — " + detail : ""));
            }

            // Read once so that every expected date below shares one baseline, even if the run
            // crosses midnight.
            var today = DateTime.Today;
            try
            {
                // 1. 倒数日：45 天后
                var got = new List<TileCustomItem>();
                // Passing no existing item and got.Add as the callback means a successful Save
                // should deliver exactly one new item into got.
                using (var w = new PrireNorEventEditorWindow(null, got.Add, null, TodoItemType.Countdown))
                {
                    w.TitleText = "[测试] 项目上线";
                    // The second argument is the reminder lead in days; it is checked later as
                    // ReminderLeadDays == 1.
                    w.SetTime(today.AddDays(45), 1);
                    w.AddStep("写发布说明");
                    Check("countdown saved", w.Save() && got.Count == 1);
                }
                // This guard keeps a failed save from throwing on got[0]; only the earlier FAIL
                // line is shown.
                if (got.Count == 1)
                {
                    var c = got[0];
                    var (days, _, isToday, isPast) = c.GetCountdownInfo(today);
                    Check("countdown type", c.ItemType == TodoItemType.Countdown && !c.IsAnniversaryRepeatYearly, c.ItemType.ToString());
                    Check("countdown date", c.TargetDate == today.AddDays(45), c.TargetDate?.ToString("yyyy-MM-dd") ?? "null");
                    Check("countdown days", days == 45 && !isToday && !isPast, $"days={days}");
                    Check("countdown lead + steps", c.ReminderLeadDays == 1 && c.Steps.Count == 1 && c.ReminderEnabled && c.IsEvent());
                }

                // 2. 纪念日：去年的今天往后 10 天，每年重复 → 还有 10 天，且算作第 1 年
                got.Clear();
                // Example: one year back plus ten days. With yearly repeat, the next occurrence
                // falls on that same calendar day this year, ten days from today, so it is not
                // past.
                var first = today.AddYears(-1).AddDays(10);
                using (var w = new PrireNorEventEditorWindow(null, got.Add, null, TodoItemType.Anniversary))
                {
                    w.TitleText = "[测试] 结婚纪念日";
                    w.SetTime(first, 3);
                    Check("anniversary saved", w.Save() && got.Count == 1);
                }
                if (got.Count == 1)
                {
                    var a = got[0];
                    var (days, _, _, isPast) = a.GetCountdownInfo(today);
                    int expect = (today.AddDays(10) - today).Days;
                    Check("anniversary type", a.ItemType == TodoItemType.Anniversary && a.IsAnniversaryRepeatYearly && a.IsEvent());
                    Check("anniversary next occurrence", days == expect && !isPast, $"days={days} expect={expect}");
                }

                // 3. 改已有事项：原地改，回调拿到同一个对象
                var existing = new TileCustomItem { Title = "[测试] 旧标题", ItemType = TodoItemType.Normal };
                TileCustomItem? edited = null;
                // In edit mode the existing item goes in and the callback stores what it receives.
                // ReferenceEquals therefore proves the window changed the original item, not
                // another instance.
                using (var w = new PrireNorEventEditorWindow(existing, x => edited = x))
                {
                    w.TitleText = "[测试] 新标题";
                    // The lead is 0 and the time is tomorrow at 09:00. The check still expects
                    // ReminderEnabled to be set.
                    w.SetTime(today.AddDays(1).AddHours(9), 0);
                    w.Save();
                }
                Check("edit in place", ReferenceEquals(edited, existing) && existing.Title == "[测试] 新标题"
                    && existing.ReminderTime == today.AddDays(1).AddHours(9) && existing.ReminderEnabled);

                // 4. 纪念日改回待办：不再按年重复
                var ann = new TileCustomItem { Title = "[测试] 纪念", ItemType = TodoItemType.Anniversary, IsAnniversaryRepeatYearly = true, TargetDate = today };
                using (var w = new PrireNorEventEditorWindow(ann, _ => { }))
                {
                    // Kind index 0 is expected to turn the item back into a Normal to-do and clear
                    // the yearly repeat.
                    w.SelectKind(0);
                    w.Save();
                }
                Check("anniversary to todo", ann.ItemType == TodoItemType.Normal && !ann.IsAnniversaryRepeatYearly && !ann.IsEvent());

                // 5. 空标题不保存
                bool called = false;
                // The callback only flips called, so a refused save must return false and also
                // leave called false.
                using (var w = new PrireNorEventEditorWindow(null, _ => called = true, null, TodoItemType.Countdown))
                {
                    // A whitespace-only title counts as empty.
                    w.TitleText = "   ";
                    Check("empty title refused", !w.Save() && !called);
                }

                // 6. 时间框的结果
                using (var d = new ModernEventTimeDialog(today.AddDays(3).AddHours(14).AddMinutes(30), 7, TodoItemType.Countdown))
                    Check("time dialog value", d.SelectedTime == today.AddDays(3).AddHours(14).AddMinutes(30) && d.LeadDays == 7,
                        d.SelectedTime.ToString("yyyy-MM-dd HH:mm"));
            }
            catch (Exception ex)
            {
                Check("no exception", false, ex.GetType().Name + ": " + ex.Message);
            }

            Console.WriteLine(fail == 0 ? "event editor self-test: all passed" : $"event editor self-test: {fail} failed");
            // The exit code is 0 when everything passed and 1 otherwise, however many checks
            // failed.
            return fail == 0 ? 0 : 1;
        }
    }
}
