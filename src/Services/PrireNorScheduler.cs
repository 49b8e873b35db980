namespace VelteRix.Prototype.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;
    using VelteRix.Prototype.Storage;
    using VelteRix.Prototype.UI;
    using VelteRix.Prototype.UI.Nest;

    /// <summary>
    /// 「天才小猫咪 (红宝石猫)」 独立事件监听与桌面弹窗推送
    /// </summary>
    public static class PrireNorScheduler
    {
        /// <summary>
        /// System.Threading.Timer callbacks run on pool threads and can overlap if one runs longer
        /// than the period, so per-item state is checked under _lock.
        /// </summary>
        private static System.Threading.Timer? _timer;
        private static WorkspaceManager? _manager;

        public static void Initialize(WorkspaceManager manager)
        {
            _manager = manager;
            // A second Initialize swaps in the new manager but keeps the running timer.
            if (_timer == null)
            {
                // The first tick comes after 3000 ms, then one comes every 5000 ms.
                _timer = new System.Threading.Timer(Tick, null, 3000, 5000);
            }
        }

        public static void Stop()
        {
            _timer?.Dispose();
            // Nulling the field lets a later Initialize create a fresh timer.
            _timer = null;
        }

        private static void Tick(object? state)
        {
            if (_manager == null) return;

            // Due items are gathered during the scan and shown afterwards. started counts how many
            // were handed off, so the catch block knows which ids it still owns.
            var dueItems = new List<(TileCustomItem item, TileWindow tile)>();
            int started = 0;
            try
            {
                var now = DateTime.Now;

                foreach (var tile in _manager.Tiles)
                {
                    if (tile.Config.Type != TileType.TodoBox) continue;

                    foreach (var item in tile.Config.Items)
                    {
                        if (item.IsCompleted || !item.ReminderEnabled)
                            continue;

                        // 检查倒数日或纪念日
                        if (item.ItemType == TodoItemType.Countdown || item.ItemType == TodoItemType.Anniversary)
                        {
                            (int daysLeft, string text, bool isToday, bool isOverdue) countdownInfo = item.GetCountdownInfo(now.Date);
                            int daysLeft = countdownInfo.daysLeft;
                            bool isOverdueEvent = countdownInfo.isOverdue;

                            // 剩余天数不超过提前提醒天数，且事件未过期
                            if (daysLeft <= item.ReminderLeadDays && !isOverdueEvent)
                            {
                                lock (_lock)
                                {
                                    // continue inside the lock leaves the lock and moves on to the
                                    // next item.
                                    if (_activeNotifiedItemIds.Contains(item.Id))
                                        continue;

                                    // 检查今天是否已经推送过了（防止当天重复推送弹窗）
                                    if (item.LastRemindedAt.HasValue && item.LastRemindedAt.Value.Date == now.Date)
                                        continue;

                                    _activeNotifiedItemIds.Add(item.Id);
                                }

                                dueItems.Add((item, tile));
                                // A countdown or anniversary item outside its window fails the
                                // Normal check below, so nothing fires for it.
                                continue; // 倒数日精准触发，跳过具体时间点触发检查
                            }
                        }

                        // 具体日程检查 (Normal 类型)
                        if (item.ItemType == TodoItemType.Normal)
                        {
                            if (item.ReminderTime.HasValue)
                            {
                                // A 09:00 reminder with one lead day triggers at 09:00 on the
                                // previous day.
                                DateTime triggerTime = item.ReminderTime.Value.AddDays(-item.ReminderLeadDays);

                                // 无提前提醒(0天)、非置顶且开启了下落提醒与待办显示的日程，
                                // 到点后预留 2 分钟缓冲期，先让下落提醒完成，再弹出小猫提醒卡
                                if (triggerTime <= now && 
                                    item.ReminderLeadDays == 0 && 
                                    !item.IsPinned && 
                                    NestTopHandle.Enabled && 
                                    IslandSettings.ShowTodo &&
                                    (now - triggerTime) <= TimeSpan.FromMinutes(2))
                                {
                                    continue;
                                }

                                if (triggerTime <= now)
                                {
                                    lock (_lock)
                                    {
                                        // 检查是否已经在屏幕上弹窗
                                        if (_activeNotifiedItemIds.Contains(item.Id))
                                            continue;

                                        // 检查是否已经推送过（如果是单次任务，只需要推送过一次）
                                        if (item.LastRemindedAt.HasValue)
                                            continue;

                                        _activeNotifiedItemIds.Add(item.Id);
                                    }

                                    dueItems.Add((item, tile));
                                }
                            }
                        }
                    }
                }

                if (dueItems.Count > 0)
                {
                    foreach (var (item, tile) in dueItems)
                    {
                        TriggerReminderCard(item, tile);
                        started++;
                    }
                }
            }
            catch
            {
                // Ids that were marked but never got a card are released for a later tick.
                lock (_lock)
                {
                    // Ids from the first item whose hand-off failed onward are released. Ids
                    // already handed off stay marked until their card closes.
                    for (int i = started; i < dueItems.Count; i++)
                        _activeNotifiedItemIds.Remove(dueItems[i].item.Id);
                }
            }
        }

        /// <summary>
        /// Ids of items whose card is queued or open. The set is only touched under _lock.
        /// </summary>
        private static readonly HashSet<string> _activeNotifiedItemIds = new();
        private static readonly object _lock = new();

        private static void TriggerReminderCard(TileCustomItem item, TileWindow tile)
        {
            // 有窗体时切回其 UI 线程显示；否则单独开一个 STA 线程承载弹窗
            if (Application.OpenForms.Count > 0)
            {
                // BeginInvoke queues the card on the first open form's UI thread and returns at
                // once, so Tick does not wait for the UI.
                Application.OpenForms[0]?.BeginInvoke(new Action(() => ShowCardCore(item, tile)));
                return;
            }

            // With no forms open, the card needs its own STA thread with a message loop. The
            // thread is a background thread, so it does not keep the process alive.
            var uiThread = new Thread(() =>
            {
                ShowCardCore(item, tile);
                Application.Run();
            });
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.IsBackground = true;
            uiThread.Start();
        }

        private static void ShowCardCore(TileCustomItem item, TileWindow tile)
        {
            // Setting this when the card shows is what stops a Normal item from firing again on
            // later ticks.
            item.LastRemindedAt = DateTime.Now;

            // The variable is declared first so the callbacks can capture it and close this card.
            PrireNorReminderCard? card = null;
            card = new PrireNorReminderCard(item, onComplete: () =>
            {
                CloseReminderAndRestoreTimed(card, item, tile, markCompleted: true, snoozeMinutes: null);
            }, onSnooze: (minutes) =>
            {
                CloseReminderAndRestoreTimed(card, item, tile, markCompleted: false, snoozeMinutes: minutes);
            });

            // 关闭时移除活跃标记并撤下屏幕光效
            card.FormClosed += (_, __) =>
            {
                // This runs however the card closes, including the Close call in
                // CloseReminderAndRestoreTimed. Removing an id that is already gone is a no-op.
                lock (_lock)
                {
                    _activeNotifiedItemIds.Remove(item.Id);
                }

                ZenithScreenGlowAlert.DismissCurrent();
            };

            // 独立顶层弹出显示
            card.Show();

            try
            {
                // 情绪化播报
                GeniusPetManager.Attention($"该「{item.Title}」了！");
            }
            catch
            {
            }

            try
            {
                ZenithScreenGlowAlert.Trigger($"⚡ {item.Title}",
                    onPrimaryClick: () =>
                    {
                        // The glow callback may arrive on a thread other than the form's, so it is
                        // routed to the first form's thread when InvokeRequired says so.
                        if (Application.OpenForms.Count > 0 && Application.OpenForms[0]!.InvokeRequired)
                        {
                            Application.OpenForms[0]!.BeginInvoke(() => CloseReminderAndRestoreTimed(card, item, tile, markCompleted: true, snoozeMinutes: null));
                        }
                        else
                        {
                            CloseReminderAndRestoreTimed(card, item, tile, markCompleted: true, snoozeMinutes: null);
                        }
                    });
            }
            catch
            {
            }
        }

        private static void CloseReminderAndRestoreTimed(PrireNorReminderCard? card, TileCustomItem item, TileWindow tile, bool markCompleted, int? snoozeMinutes)
        {
            ZenithScreenGlowAlert.DismissCurrent();

            if (markCompleted)
            {
                // 周期循环：到点完成则推进下一周期（清 LastRemindedAt，滚动进入新窗口）；
                // 推进不了（单次/过期）才标记完成
                if (!TodoRepeat.AdvanceIfRepeating(item, DateTime.Now))
                {
                    item.IsCompleted = true;
                    item.CompletedAt = DateTime.Now;
                    item.ReminderEnabled = false;
                }
            }
            else if (snoozeMinutes.HasValue)
            {
                // 推迟到指定分钟之后
                item.ReminderTime = DateTime.Now.AddMinutes(snoozeMinutes.Value);
                
                // 清空提前提醒天数，防止推迟门槛判定被提前提醒天数绕过
                item.ReminderLeadDays = 0; 
                item.ReminderEnabled = true;
                item.LastRemindedAt = null; // 清空上次通知状态，让推迟的通知在这次正常触发
            }

            lock (_lock)
            {
                _activeNotifiedItemIds.Remove(item.Id);
            }

            // State is saved and the tile redrawn before the card closes, so the tile reflects the
            // change first.
            _manager?.SaveState();
            tile.Render();

            // The card may already be gone, for example when the glow was clicked after the card
            // closed.
            if (card != null && !card.IsDisposed)
            {
                try
                {
                    card.Close();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 解析输入标题中的中文自然语言时间，分离出纯净标题和到期时间
        /// 例如："下午2点半开会" -> ("开会", 当日 14:30)
        /// </summary>
        public static bool TryParseNaturalLanguageTime(string rawText, out string cleanTitle, out DateTime? reminderTime)
        {
            cleanTitle = rawText.Trim();
            reminderTime = null;
            if (string.IsNullOrWhiteSpace(cleanTitle))
                return false;

            DateTime now = DateTime.Now;

            // 1. 匹配相对时间：X分钟后、半小时后、1小时后
            var relativeMatch = Regex.Match(cleanTitle, @"(\d+)\s*(?:分钟|min|mins)后", RegexOptions.IgnoreCase);
            if (relativeMatch.Success && int.TryParse(relativeMatch.Groups[1].Value, out int minutes))
            {
                reminderTime = now.AddMinutes(minutes);
                cleanTitle = cleanTitle.Replace(relativeMatch.Value, "").Trim();
                return true;
            }
            else if (cleanTitle.Contains("半小时后"))
            {
                reminderTime = now.AddMinutes(30);
                cleanTitle = cleanTitle.Replace("半小时后", "").Trim();
                return true;
            }
            else if (cleanTitle.Contains("1小时后") || cleanTitle.Contains("一小时后"))
            {
                reminderTime = now.AddHours(1);
                // Both spellings are removed, whichever one matched.
                cleanTitle = cleanTitle.Replace("1小时后", "").Replace("一小时后", "").Trim();
                return true;
            }

            // 2. 匹配日期偏移：明天、后天
            bool isTomorrow = cleanTitle.Contains("明天");
            bool isDayAfter = cleanTitle.Contains("后天");
            // Day words are stripped before the time regex runs. This happens even if no time is
            // found, so on a false return the title can differ from the trimmed input.
            cleanTitle = cleanTitle.Replace("明天", "").Replace("后天", "").Replace("今天", "");

            DateTime targetDate = isDayAfter ? now.Date.AddDays(2) : (isTomorrow ? now.Date.AddDays(1) : now.Date);

            // 3. 匹配阿拉伯数字时间：[上午/中午/下午/晚上] [X点][X分]
            var timeMatch = Regex.Match(cleanTitle, @"(上午|中午|下午|晚上|今晚)?\s*(\d{1,2})(?:点|:)(\d{1,2})?(?:分|半)?");
            if (timeMatch.Success)
            {
                string period = timeMatch.Groups[1].Value;
                int hour = int.Parse(timeMatch.Groups[2].Value);
                int minute = 0;

                if (timeMatch.Groups[3].Success)
                {
                    // For "9:5", the minute is 5.
                    int.TryParse(timeMatch.Groups[3].Value, out minute);
                }
                else if (timeMatch.Value.Contains("半"))
                {
                    minute = 30;
                }

                // 调整 12 小时制到 24 小时制
                if ((period == "下午" || period == "晚上" || period == "今晚") && hour < 12)
                {
                    hour += 12;
                }
                else if (period == "中午" && hour < 11)
                {
                    hour += 12;
                }

                // An hour or minute outside the clock range, such as "25点", is not a valid time.
                if (hour > 23 || minute > 59)
                    return false;
                var finalDateTime = new DateTime(targetDate.Year, targetDate.Month, targetDate.Day, hour, minute, 0);

                // 如果没说日期（今天），且此时推算的时间已经过去了，说明用户说的是明天
                if (!isTomorrow && !isDayAfter && finalDateTime <= now)
                {
                    finalDateTime = finalDateTime.AddDays(1);
                }

                reminderTime = finalDateTime;

                // 移除命中时间词，保留纯净标题
                cleanTitle = cleanTitle.Replace(timeMatch.Value, "").Trim();

                return true;
            }

            // No time was found, so reminderTime stays null.
            return false;
        }

        /// <summary>
        /// 解析输入标题中的倒数日或纪念日，分离出纯净标题和目标日期。
        /// 例如："倒数日 10.2" -> ("重要日子"), targetDate = 当年 10-02
        /// 例如："倒计时 12-25 圣诞节" -> ("圣诞节"), targetDate = 当年 12-25
        /// </summary>
        public static bool TryParseCountdownOrEvent(string rawText, out string cleanTitle, out TodoItemType itemType, out DateTime? targetDate, out bool isRepeatYearly)
        {
            cleanTitle = rawText.Trim();
            itemType = TodoItemType.Normal;
            targetDate = null;
            isRepeatYearly = false;

            if (string.IsNullOrWhiteSpace(cleanTitle))
                return false;

            // 识别是否带有倒数、倒计时、距离、生日、纪念日等关键词
            bool hasCountdownKeyword = cleanTitle.StartsWith("倒数") || cleanTitle.StartsWith("倒计时") || cleanTitle.Contains("距离");
            bool hasAnniversaryKeyword = cleanTitle.Contains("生日") || cleanTitle.Contains("纪念日");

            if (!hasCountdownKeyword && !hasAnniversaryKeyword)
                return false;

            // 匹配日期： \d{4}[-/.]\d{1,2}[-/.]\d{1,2} 或者 \d{1,2}[-/.]\d{1,2}
            var dateMatch = Regex.Match(cleanTitle, @"(\d{4}[-/.]\d{1,2}[-/.]\d{1,2})|(\d{1,2}[-/.]\d{1,2})");
            if (dateMatch.Success)
            {
                string dateStr = dateMatch.Value.Replace('.', '-').Replace('/', '-');
                var parts = dateStr.Split('-');

                if (parts.Length == 3 && int.TryParse(parts[0], out int year) && int.TryParse(parts[1], out int month) && int.TryParse(parts[2], out int day))
                {
                    try
                    {
                        // An impossible year, month or day makes the constructor throw. The error
                        // is swallowed, targetDate stays null and the method returns false.
                        targetDate = new DateTime(year, month, day);
                    }
                    catch { }
                }
                else if (parts.Length == 2 && int.TryParse(parts[0], out int m) && int.TryParse(parts[1], out int d))
                {
                    int currentYear = DateTime.Today.Year;
                    try
                    {
                        // The current year is used even if that day has already passed this year.
                        targetDate = new DateTime(currentYear, m, d);
                    }
                    catch { }
                }

                if (targetDate.HasValue)
                {
                    // 提取目标日期后，把标题中的具体日期字符串及特殊关键词抹除，获取最干净的标题
                    cleanTitle = cleanTitle.Replace(dateMatch.Value, "").Trim();
                    // A keyword is stripped only at the start of the title, after the date is
                    // removed. 距离 is left in place.
                    cleanTitle = Regex.Replace(cleanTitle, @"^(倒数日|倒计时|倒数|纪念日|生日)[:：\s]*", "");
                    cleanTitle = cleanTitle.Trim();

                    if (string.IsNullOrWhiteSpace(cleanTitle))
                    {
                        cleanTitle = hasAnniversaryKeyword ? "纪念日" : "重要日子";
                    }

                    // If both kinds of keyword appear, the item becomes a yearly anniversary.
                    if (hasAnniversaryKeyword)
                    {
                        itemType = TodoItemType.Anniversary;
                        isRepeatYearly = true;
                    }
                    else
                    {
                        itemType = TodoItemType.Countdown;
                        isRepeatYearly = false;
                    }

                    return true;
                }
            }
            else if (cleanTitle.Contains("过年") || cleanTitle.Contains("春节"))
            {
                // 春节倒数：固定目标日期 2027-02-06
                itemType = TodoItemType.Countdown;
                targetDate = new DateTime(2027, 2, 6);
                // The whole title becomes 过年, whatever else the text held.
                cleanTitle = "过年";
                return true;
            }

            return false;
        }
    }
}
