/*
 * Keeps a single desktop pet window in step with the workspace configuration and is the one entry
 * point other code uses to drive it. Apply must run first: it records the workspace manager, then
 * either creates the pet or closes it and shows the home to-do box, depending on the saved home
 * mode. Every setting change writes into the shared settings object and saves through the
 * workspace, so the next Apply reads the same choice back. Focus and stopwatch state are static
 * timestamps that Tick, StatusText and the menu builders read, and the menu builders wrap these
 * actions as menu items.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Cursor = System.Windows.Forms.Cursor;
using Font = System.Drawing.Font;
using Point = System.Drawing.Point;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// 顶级桌宠：自己的窗口+自己的精灵，完全脱离标题栏/铁栏。
    /// </summary>
    internal static class GeniusPetManager
    {
        /// <summary>
        /// Returned when no workspace exists, so callers can always read settings; changes made to
        /// it are never saved.
        /// </summary>
        static readonly GeniusPetSettings Fallback = new();

        /// <summary>
        /// The live pet window, or null; it may also be disposed, which is why most members check
        /// IsDisposed before using it.
        /// </summary>
        private static GeniusPetWindow? _pet;
        /// <summary>
        /// Set by Apply; members fall back to WorkspaceManager.Current while it is still null.
        /// </summary>
        private static WorkspaceManager? _wm;
        /// <summary>
        /// Guards the delayed desktop clock so repeated Apply calls queue it at most once per
        /// process.
        /// </summary>
        private static bool _desktopClockStartupQueued;

        /// <summary>
        /// Non-null while a focus session runs; Tick clears it once the current time reaches it.
        /// </summary>
        public static DateTime? FocusEndsAt { get; private set; }
        /// <summary>
        /// Non-null while the stopwatch runs; the elapsed time is measured from this value when it
        /// stops.
        /// </summary>
        public static DateTime? StopwatchStartedAt { get; private set; }

        public static GeniusPetSettings Settings
        {
            get
            {
                // Prefers the manager passed to Apply, so settings follow that workspace even if
                // Current changes.
                var wm = _wm ?? WorkspaceManager.Current;
                if (wm is null) return Fallback;
                // Creates and attaches an empty settings object on first read; this only changes
                // the config in memory, and nothing is saved until some caller saves.
                return wm.Config.Pet ??= new GeniusPetSettings();
            }
            set
            {
                // 整份写回配置并落盘；没有工作区时无处可存
                var wm = _wm ?? WorkspaceManager.Current;
                // With no workspace the assignment is dropped, and the Fallback object stays as it
                // was.
                if (wm is null) return;
                wm.Config.Pet = value;
                wm.SaveState();
            }
        }

        /// <summary>默认桌宠模式；旧用户如果之前存成 panel 就保持原样。</summary>
        public static bool IsPetMode => !string.Equals(Settings.HomeMode, "panel", StringComparison.OrdinalIgnoreCase);

        internal static GeniusPetWindow? Pet => _pet;

        /// <summary>主页所在的待办盒：优先取带桌面助手主页的那个。</summary>
        public static TileWindow? HomeTile
        {
            get
            {
                // Tiles flagged as the desktop assistant home win; otherwise the first to-do box
                // is used, and with neither (or no workspace) the result is null.
                var wm = _wm ?? WorkspaceManager.Current;
                var home = wm?.Tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox && t.Config.HasDesktopAssistantHome);
                return home ?? wm?.Tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox);
            }
        }

        /// <summary>
        /// IsPetMode treats any HomeMode other than "panel" (case-insensitive), including null, as
        /// pet mode, so a fresh config starts with the pet.
        /// </summary>
        public static void Apply(WorkspaceManager wm)
        {
            _wm = wm;
            // Queued before the mode switch so the desktop clock still comes back even when the
            // switch below throws.
            QueueDesktopClockOnStartup();
            try
            {
                if (IsPetMode)
                {
                    // The home box is shown or hidden from the startup preference before the pet
                    // appears.
                    if (Settings.ShowHomeOnStartup) HomeTile?.Show();
                    else HomeTile?.Hide();
                    EnsurePet();
                    try
                    {
                        // The other mascot is hidden so two desktop characters never show at once;
                        // failures here are ignored so they cannot stop the pet.
                        if (Services.DesktopMascotManager.IsOpen) Services.DesktopMascotManager.Hide();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Panel mode closes only the pet; the home box is then shown explicitly.
                    ClosePet();
                    // 切回旧模式时把主页正常露出来，不留下一只看不见的桌宠。
                    HomeTile?.Show();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so startup continues without a pet rather
                // than aborting.
                DiagLog.Info("GeniusPet.Apply failed: " + ex.Message);
            }
        }

        /// <summary>
        /// 桌面时钟开着时，启动后延迟一次再打开，只排队一次。
        /// </summary>
        private static void QueueDesktopClockOnStartup()
        {
            // Does nothing unless the desktop clock setting is on, and the flag keeps later calls
            // from adding a second timer.
            if (_desktopClockStartupQueued || !FocusClockWindow.DesktopClockOn)
                return;
            _desktopClockStartupQueued = true;
            // A one-shot WinForms timer: the tick runs on the UI thread 1.5 seconds later, then
            // stops and disposes itself so it fires only once.
            var timer = new System.Windows.Forms.Timer { Interval = 1500 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                // A clock that fails to open is logged and skipped instead of surfacing an error
                // during startup.
                try { FocusClockWindow.ShowClock(); }
                catch (Exception ex) { DiagLog.Info("desktop clock startup skipped: " + ex.Message); }
            };
            timer.Start();
        }

        /// <summary>切换主页模式并保存，随即重新应用。</summary>
        public static void SetHomeMode(string mode)
        {
            // The mode is written and saved before Apply re-reads it, because Apply decides purely
            // from Settings.HomeMode.
            Settings.HomeMode = mode;
            _wm?.SaveState();
            var wm = _wm ?? WorkspaceManager.Current;
            if (wm is not null) Apply(wm);
            // Only the exact string "panel" also opens the home panel on its home section.
            if (mode == "panel") ShowHomePanel("home");
        }

        /// <summary>
        /// 打开普通主页面板；点了提醒就去 Todo 中心（TodoCenterWindow）。
        /// </summary>
        public static void ShowHomePanel(string section = "home")
        {
            // The reminders section opens the to-do center window instead of the home box.
            if (section == "reminders")
            {
                TodoCenterWindow.OpenFromAnywhere();
                return;
            }
            var home = HomeTile;
            // Nothing happens when there is no to-do box to host the home.
            if (home is null) return;
            home.Show();
            home.GeniusShowSection(section);
        }

        /// <summary>
        /// A no-op when there is no home box.
        /// </summary>
        public static void HideHomePanel() => HomeTile?.Hide();

        /// <summary>
        /// Reuses a pet that is still alive, so calling this twice never creates a second window.
        /// </summary>
        private static void EnsurePet()
        {
            if (_pet is not null && !_pet.IsDisposed) return;
            _pet = new GeniusPetWindow();
            _pet.Show();
            // The password watcher runs only while a pet exists and the password-shy setting is
            // on; ClosePet stops it.
            if (Settings.PasswordShy) Hooks.PasswordFocusWatcher.Start();
        }

        /// <summary>关掉桌宠但不连带关主页。</summary>
        private static void ClosePet()
        {
            // The field is cleared before closing, so anything the close triggers already sees
            // that no pet exists; the old window saves its state first so its position survives.
            var old = _pet;
            Hooks.PasswordFocusWatcher.Stop();
            _pet = null;
            if (old is not null && !old.IsDisposed)
            {
                old.SaveState();
                old.Close();
            }
        }

        /// <summary>
        /// Errors are swallowed so that shutting down the pet cannot block the rest of application
        /// shutdown.
        /// </summary>
        public static void Shutdown()
        {
            try { ClosePet(); } catch { }
        }

        /// <summary>
        /// Saves the whole workspace state, which includes the pet settings held in its config.
        /// </summary>
        public static void Save()
        {
            var wm = _wm ?? WorkspaceManager.Current;
            wm?.SaveState();
        }

        /// <summary>气泡吐字。</summary>
        public static void Say(string text, int durationMs = 3500)
        {
            // Silently does nothing when there is no pet.
            _pet?.ShowBubble(text, durationMs);
        }

        /// <summary>播一段专属动作；只在桌宠可见时生效。</summary>
        public static void Act(string kind, int durationMs = 0)
        {
            // Requires a pet that is alive and visible; exceptions from the action are swallowed.
            try
            {
                if (_pet is not null && !_pet.IsDisposed && _pet.Visible)
                    _pet.PlayAction(kind, durationMs);
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // 情绪/思考/导引——所有外部触发只走这里，不动 GeniusPetWindow 细节。
        // ---------------------------------------------------------------

        /// <summary>临时表情 + 气泡；只在桌宠可见时生效，主页模式直接安静地吞掉。</summary>
        public static void Express(string kind, string? say = null)
        {
            // Takes a local copy so the later UI-thread callback uses the same window even if the
            // field changes, and requires a created handle because BeginInvoke needs one.
            var pet = _pet;
            if (pet is null || pet.IsDisposed || !pet.IsHandleCreated) return;
            // Visibility is checked again inside the callback, because the window may be hidden or
            // disposed before a queued call runs.
            Action show = () =>
            {
                try
                {
                    if (pet.IsDisposed || !pet.Visible) return;
                    pet.PlayAction(kind, 0);
                    if (!string.IsNullOrEmpty(say)) pet.ShowBubble(say, 2600);
                }
                catch { }
            };
            try
            {
                // Calls from other threads are marshalled to the window's UI thread; calls on that
                // thread run at once.
                if (pet.InvokeRequired) pet.BeginInvoke(show);
                else show();
            }
            catch { }
        }

        /// <summary>捂眼睛/睁眼；<paramref name="on"/>=true 时需开启“输密码时捂眼睛”。</summary>
        public static void CoverEyes(bool on)
        {
            // Same handle and thread rules as Express.
            var pet = _pet;
            if (pet is null || pet.IsDisposed || !pet.IsHandleCreated) return;
            // Covering needs the password-shy setting, but uncovering is always allowed, so the
            // eyes still open after the setting is turned off.
            if (on && !Settings.PasswordShy) return;
            try
            {
                if (pet.InvokeRequired) pet.BeginInvoke(new Action(() =>
                {
                    if (!pet.IsDisposed && pet.Visible) pet.CoverEyes(on);
                }));
                else if (pet.Visible) pet.CoverEyes(on);
            }
            catch { }
        }

        /// <summary>
        /// Starts 120000 ms in the past, so the first file is noticed even when the tick count is
        /// still small: at tick 0 the gap is exactly 120000.
        /// </summary>
        private static long _lastNewFileAt = -120000;
        /// <summary>桌面出现新文件/文件夹，探脑袋说"这是什么？"（限速 2 分钟，隐藏/系统项过滤）。</summary>
        public static void NoticeNewDesktopFile(string path)
        {
            long now = Environment.TickCount64;
            // Rate limit: with the last notice at tick 500000, calls before tick 620000 return
            // here.
            if (now - _lastNewFileAt < 120_000) return;
            try
            {
                // Trailing backslashes are removed first so a folder path still yields its own
                // name.
                string name = Path.GetFileName(path.TrimEnd('\\'));
                if (string.IsNullOrEmpty(name) || name.StartsWith('~') || name.StartsWith('.')) return;
                string ext = Path.GetExtension(name).ToLowerInvariant();
                if (ext is ".tmp" or ".crdownload" or ".part" or ".partial" or ".download" or ".ini") return;
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) return;
                var attr = File.GetAttributes(path);
                // If reading the attributes fails (for example the item is already gone), the
                // catch returns without reacting.
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Temporary)) != 0) return;
            }
            catch { return; }
            // The timestamp is updated only after every filter passes, so filtered temp files do
            // not use up the two-minute window.
            _lastNewFileAt = now;
            Express("neck", "这是什么？");
        }

        /// <summary>
        /// A set keyed by caller, so thinking stays on until every key that turned it on has turned
        /// it off.
        /// </summary>
        static readonly HashSet<string> _thinking = new(StringComparer.Ordinal);
        /// <summary>"思考中"：调用方只报开关，多个调用共用——完成最后一个才归位。</summary>
        public static void SetThinking(string key, bool on)
        {
            // Adding a key twice counts once, and removing an absent key does nothing, so
            // unbalanced calls cannot drive a count negative.
            if (on) _thinking.Add(key); else _thinking.Remove(key);
        }
        public static bool IsThinking => _thinking.Count > 0;

        /// <summary>
        /// 有新东西想让用户看：蹦跳 + 气泡（可点击）。
        /// 不调 Show() 自己，由调用方决定要不要显示宠物。
        /// </summary>
        public static void Attention(string text, Action? onClick = null, int seconds = 20)
        {
            // Unlike Act and Express, this does not check visibility, so a hidden pet still
            // receives the attention request.
            try
            {
                if (_pet is not null && !_pet.IsDisposed)
                    _pet.StartAttention(text, onClick, seconds);
            }
            catch (Exception ex)
            {
                DiagLog.Info("Attention failed: " + ex.Message);
            }
        }

        /// <summary>桌宠是否正在显示。</summary>
        public static bool IsPetShown => _pet is not null && !_pet.IsDisposed && _pet.Visible;

        /// <summary>诊断：DebugSide。</summary>
        internal static void DebugSide(string dir)
        {
            // The diagnostic members below do nothing unless the pet is alive and visible.
            if (_pet is not null && !_pet.IsDisposed && _pet.Visible) _pet.DebugSide(dir);
        }

        /// <summary>诊断：DebugFace。</summary>
        internal static void DebugFace(string dir)
        {
            if (_pet is not null && !_pet.IsDisposed && _pet.Visible) _pet.DebugFace(dir);
        }

        /// <summary>诊断：DebugNew。</summary>
        internal static void DebugNew(string dir)
        {
            if (_pet is not null && !_pet.IsDisposed && _pet.Visible) _pet.DebugNew(dir);
        }

        /// <summary>诊断：DebugDemo。</summary>
        internal static void DebugDemo(string dir)
        {
            if (_pet is not null && !_pet.IsDisposed && _pet.Visible) _pet.DebugDemo(dir);
        }

        /// <summary>
        /// When the pet is absent, a log file is written into the given folder instead, so the test
        /// run still leaves a result.
        /// </summary>
        internal static void DebugClimbTest(string dir)
        {
            if (_pet is not null && !_pet.IsDisposed && _pet.Visible) _pet.DebugClimbFront(dir);
            else
            {
                try
                {
                    // A failure to write the log is ignored.
                    File.WriteAllText(Path.Combine(dir, "pet_climb_test.log"), "小猫没在桌面上\n");
                }
                catch
                {
                }
            }
        }

        /// <summary>桌宠窗口句柄；桌宠不在时为 0。</summary>
        public static nint PetHwnd =>
            _pet is null || _pet.IsDisposed || !_pet.IsHandleCreated ? 0 : _pet.Handle;

        /// <summary>托盘区 Geniuspet：叫出 / 收起 桌宠。</summary>
        public static void TogglePetVisible()
        {
            // Visibility decides the branch, so a pet that exists but is hidden is shown, not
            // closed.
            if (IsPetShown) HidePet();
            else ShowPet();
        }

        /// <summary>设置页「桌面宠物」开关：同托盘的叫出 / 收起。</summary>
        public static void TogglePet() => TogglePetVisible();

        /// <summary>托盘「收起」：关掉桌宠，不销毁主页。
        /// 必须持久化，否则下次启动 Apply 读回的仍是 pet，「收起」等于没点。
        /// </summary>
        public static void HidePet()
        {
            // The mode is saved before closing; otherwise the next Apply would read pet mode and
            // bring the pet back.
            Settings.HomeMode = "panel";
            Save();
            ClosePet();
        }

        /// <summary>托盘「启动时打开主页」复选框。</summary>
        public static void ToggleShowHomeOnStartup()
        {
            // The new value is saved straight away; the home box is not shown or hidden until the
            // next Apply.
            Settings.ShowHomeOnStartup = !Settings.ShowHomeOnStartup;
            Save();
        }

        /// <summary>
        /// Mirrors HidePet: persists pet mode, creates the window if needed and hides the other
        /// mascot, but leaves the home box as it is.
        /// </summary>
        public static void ShowPet()
        {
            Settings.HomeMode = "pet";
            Save();
            EnsurePet();
            try
            {
                if (Services.DesktopMascotManager.IsOpen) Services.DesktopMascotManager.Hide();
            }
            catch
            {
            }
        }

        public static int FocusMinutes
        {
            get
            {
                // Only the four offered durations are accepted when read; any other stored value,
                // such as 30 or 0, reads as 25.
                int m = Settings.FocusMinutes;
                return m is 15 or 25 or 45 or 60 ? m : 25;
            }
            // The setter stores the value unchecked; the getter applies the limits on the next
            // read.
            set
            {
                Settings.FocusMinutes = value;
                Save();
            }
        }

        /// <summary>换专注时钟的数字样式并保存，开着的时钟立即换上。</summary>
        public static void SetClockStyle(string style)
        {
            Settings.FocusClockStyle = style;
            Save();
            // Called after saving so a clock that is already open picks up the new style.
            FocusClockWindow.ApplySettings();
        }

        /// <summary>开始/结束专注——开始时按设置弹全屏时钟。</summary>
        public static void ToggleFocus()
        {
            // The same call ends a session that is running and starts one that is not.
            if (FocusEndsAt.HasValue)
            {
                FocusEndsAt = null;
                Say("专注已结束，辛苦啦~", 3500);
                FocusClockWindow.ClockStateChanged();
            }
            else
            {
                // Example: with 45 minutes at 10:00, FocusEndsAt becomes 10:45, and Tick raises
                // the alert on its first run at or after that time.
                int m = FocusMinutes;
                FocusEndsAt = DateTime.Now.AddMinutes(m);
                Act("laptop");
                Say($"专注 {m} 分钟，开始！我在旁边打坐陪你~", 4000);
                if (Settings.FocusFullscreenClock) FocusClockWindow.ShowClock();
                else FocusClockWindow.ClockStateChanged();
            }
            // The pet is redrawn in both branches so its look matches the new focus state.
            _pet?.RenderPet();
        }

        /// <summary>开始/停止计时器——开始时按设置弹全屏时钟。</summary>
        public static void ToggleStopwatch()
        {
            // The elapsed time is taken before the start value is cleared.
            if (StopwatchStartedAt.HasValue)
            {
                // Example: started at 9:00:00 and stopped at 10:02:05 gives a span of 1:02:05 in
                // the bubble.
                var span = DateTime.Now - StopwatchStartedAt.Value;
                StopwatchStartedAt = null;
                Say("计时结束：" + FormatSpan(span), 5000);
                FocusClockWindow.ClockStateChanged();
            }
            else
            {
                // Starting only records the time; nothing else counts it, and StatusText derives
                // the elapsed time on demand.
                StopwatchStartedAt = DateTime.Now;
                Say("开始计时！", 3500);
                if (Settings.StopwatchShowClock) FocusClockWindow.ShowClock();
                else FocusClockWindow.ClockStateChanged();
            }
            _pet?.RenderPet();
        }

        /// <summary>定时回调：专注到点提醒。</summary>
        public static void Tick()
        {
            // Clearing the end time first makes the alert fire once, even though Tick keeps
            // running afterwards.
            if (FocusEndsAt is DateTime end && DateTime.Now >= end)
            {
                FocusEndsAt = null;
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
                Attention("专注完成！站起来活动一下吧~", null, 15);
                // An open clock is not notified here; otherwise the clock is told that the state
                // changed.
                if (!FocusClockWindow.IsOpen) FocusClockWindow.ClockStateChanged();
            }
        }

        /// <summary>专注/计时的右键菜单状态行（如“专注 24:56”）；没开则 null。</summary>
        public static string? StatusText()
        {
            // Focus takes priority: while both run, only the focus line is returned.
            DateTime now = DateTime.Now;
            if (FocusEndsAt is DateTime end)
            {
                var left = end - now;
                // Between the end time and the next Tick the remaining time would be negative, so
                // it shows 00:00 instead.
                if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                return "专注 " + FormatSpan(left);
            }
            if (StopwatchStartedAt is DateTime start)
                return "计时 " + FormatSpan(now - start);
            return null;
        }

        /// <summary>时间格式：<60min → mm:ss；≥60min → h:mm:ss。</summary>
        public static string FormatSpan(TimeSpan span)
        {
            // Example: 24 min 56 s gives "24:56"; 1 h 5 min 3 s gives "1:05:03". Whole hours come
            // from TotalHours, so 26 hours shows as "26:…".
            if (span.TotalHours >= 1)
                return $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
            return $"{span.Minutes:00}:{span.Seconds:00}";
        }

        /// <summary>按当前时段 + 手上还有几项待办，给一段打招呼/陪伴语。</summary>
        public static (string Greeting, string Companion) Greeting()
        {
            // Bands are start-inclusive: hour 13 gives the noon greeting and hour 23 wraps to the
            // late-night one, the same as hours 0 to 4.
            int h = DateTime.Now.Hour;
            string greeting =
                h < 5 ? "夜深啦！" :
                h < 9 ? "早上好！" :
                h < 12 ? "上午好！" :
                h < 14 ? "中午好！" :
                h < 18 ? "下午好！" :
                h < 23 ? "晚上好！" : "夜深啦！";

            // A failure in counting to-dos leaves the count at 0, so the greeting still comes
            // back.
            int pending = 0;
            try { pending = (_wm ?? WorkspaceManager.Current)?.GetPendingTodoCount() ?? 0; }
            catch { /* 待办统计失败不影响问候 */ }

            // Pending to-dos win over the time of day; with none, hours 23 to 4 give the
            // go-to-rest line.
            string companion =
                pending > 0 ? $"今天还有 {pending} 项待办，一起加油~" :
                (h < 5 || h >= 23) ? "早点休息，明天见~" :
                "今天也是元气满满的一天~";

            return (greeting, companion);
        }

        /// <summary>桌宠右键菜单。</summary>
        public static List<GeniusMenuItem> BuildPetMenu(bool clinging)
        {
            // These eight fixed items take indexes 0 to 7; the focus item appended next lands at
            // index 8.
            var items = new List<GeniusMenuItem>
            {
                new("打开主页", "home", () => ShowHomePanel("home")),
                new("猫窝", "grid", () => Nest.NestWindow.ToggleFromTaskbar(Cursor.Position.X, Cursor.Position.Y))
                {
                    Hint = ConfigurationService.CurrentConfig.NestHotkey
                },
                new("天才猫文件", "folder", () => Files.FileManager.Open(Services.Files.NestOpenPlaces.Resolve(ConfigurationService.CurrentConfig))),
                new("新建收纳盒", "folder-plus", GeniusMenus.PromptCreateBox),
                new("放一个炼金盒", "sparkle", null)
                {
                    Children = AlchemyBoxManager.BuildCreateMenu
                },
                new("记录待办", "plus", () => HomeTile?.PromptAddTodoItem()),
                new("剪贴板历史", "copy", ClipboardHistoryWindow.ShowPanel)
                {
                    Hint = ClipboardHistoryWindow.HotkeyLabel
                },
                new("喵传 · 手机传文件", "share", () => TransferWindow.Open()),
            };

            // The label and hint show the running state: while a session runs the hint is the
            // countdown from StatusText.
            var pomo = FocusEndsAt.HasValue ? "结束专注" : $"专注 {FocusMinutes} 分钟";
            items.Add(new GeniusMenuItem(pomo, "timer", ToggleFocus)
            {
                Hint = FocusEndsAt.HasValue ? StatusText() : null
            });
            items.Add(GeniusMenuItem.Separator());
            items.Add(new("顶部窗口速览", "monitor", Program.ToggleTopPeekDockFromMenu)
            {
                Checked = Program.IsTopPeekDockEnabled
            });
            items.Add(new("小猫设置", "gear", null) { Children = BuildPetSettingsMenu });

            // Inserting at index 8 places the full-screen clock item just before the focus item
            // added above.
            if (FocusEndsAt is not null)
            {
                items.Insert(8, new("全屏时钟", "monitor", FocusClockWindow.ShowClock));
            }

            // Only a pet clinging to something gets the item that drops it back to the floor.
            if (clinging)
            {
                items.Add(new("回到地面", "chevron-down", () => _pet?.DropToFloor()));
            }
            items.Add(GeniusMenuItem.Separator());
            items.Add(new("隐藏宠物", "eye", HidePet) { Hint = "托盘可找回" });
            return items;
        }

        /// <summary>右键「大小/行为」直接可改的设置子菜单——从小猫身上就能调。</summary>
        public static List<GeniusMenuItem> BuildPetSettingsMenu()
        {
            // The toggles below capture this settings object as it is now, so they flip and save
            // that same instance.
            var s = Settings;
            return new List<GeniusMenuItem>
            {
                new("大小", "resize", null)
                {
                    // A size counts as selected within 0.05 of its preset: a scale of 1.02 checks
                    // "中", while 0.9 checks none.
                    Segments = new()
                    {
                        new("小", Math.Abs(s.Scale - 0.80f) < 0.05f, () => SetScale(0.80f)),
                        new("中", Math.Abs(s.Scale - 1.00f) < 0.05f, () => SetScale(1.00f)),
                        new("大", Math.Abs(s.Scale - 1.25f) < 0.05f, () => SetScale(1.25f)),
                    }
                },
                GeniusMenuItem.Separator(),
                new("自己走动、爬窗口", "sparkle", () => { s.Roam = !s.Roam; Save(); }) { Checked = s.Roam },
                new("启动时打开主页", "home", ToggleShowHomeOnStartup) { Checked = s.ShowHomeOnStartup },
                new("保持在最前面", "pin", () =>
                {
                    // Top-most is applied to the live window at once, while the other toggles take
                    // effect wherever their setting is read.
                    s.TopMost = !s.TopMost;
                    if (_pet is not null && !_pet.IsDisposed) _pet.ApplyTopMost();
                    Save();
                }) { Checked = s.TopMost },
                new("显示对话气泡", "eye", () => { s.ShowBubbles = !s.ShowBubbles; Save(); }) { Checked = s.ShowBubbles },
                new("专注时全屏时钟", "monitor", () => { s.FocusFullscreenClock = !s.FocusFullscreenClock; Save(); }) { Checked = s.FocusFullscreenClock },
                new("记录剪贴板历史", "copy", () => Services.ClipboardHistoryService.SetEnabled(
                    !Services.ClipboardHistoryService.Enabled)) { Checked = Services.ClipboardHistoryService.Enabled },
                new("输密码时捂眼睛", "lock", () => {
                    // Besides saving, the password watcher is started or stopped right away to
                    // match the new value.
                    s.PasswordShy = !s.PasswordShy;
                    Save();
                    Hooks.PasswordFocusWatcher.Apply(s.PasswordShy);
                }) { Checked = s.PasswordShy },
                new("伸懒腰提醒", "heart", () => { s.RestReminder = !s.RestReminder; Save(); }) {
                    Checked = s.RestReminder,
                    Hint = $"已连续 {Services.RestReminderService.ContinuousMinutes} 分钟"
                },
                new(FormatTodayRest(Services.RestReminderService.TodayActive, Services.RestReminderService.TodayBreaks),
                    "clock", null) { Enabled = false },
            };
        }

        /// <summary>
        /// Builds the disabled status line at the bottom of the settings submenu.
        /// </summary>
        static string FormatTodayRest(TimeSpan active, int breaks)
        {
            // Hours are truncated from the total and minutes are the remainder: 2 h 37 min gives 2
            // and 37.
            int h = (int)active.TotalHours, mi = active.Minutes;
            return $"今天用电脑 {h} 小时 {mi} 分 · 休息了 {breaks} 次";
        }

        /// <summary>主页菜单里的“桌宠”切换。</summary>
        public static void TogglePetFromHome()
        {
            // Leaving pet mode goes through SetHomeMode, which re-applies and opens the home
            // panel; entering goes through ShowPet.
            if (IsPetMode) SetHomeMode("panel");
            else ShowPet();
        }

        /// <summary>
        /// The control menu shown from the home box; the items after the first are disabled unless
        /// the pet is in use.
        /// </summary>
        public static List<GeniusMenuItem> BuildPetControlMenu()
        {
            // Read once, so every item's enabled and checked state reflects the mode when the menu
            // was built.
            bool isPet = IsPetMode;
            var items = new List<GeniusMenuItem>
            {
                new("显示天天", "eye", () =>
                {
                    TogglePetFromHome();
                    HomeTile?.Render();
                }) { Checked = isPet },
                GeniusMenuItem.Separator(),
            };

            // Each action re-renders the home box after toggling, so its display shows the new
            // focus or stopwatch state.
            var pomo = FocusEndsAt.HasValue ? "结束专注" : $"专注 {FocusMinutes} 分钟";
            items.Add(new(pomo, "timer", () => { ToggleFocus(); HomeTile?.Render(); })
            {
                Enabled = isPet, Hint = "到点提醒"
            });
            var watch = StopwatchStartedAt.HasValue ? "停止计时" : "开始计时";
            items.Add(new(watch, "clock", () => { ToggleStopwatch(); HomeTile?.Render(); })
            { Enabled = isPet });
            items.Add(GeniusMenuItem.Separator());
            items.Add(new("小猫设置", "gear", null)
            {
                Enabled = isPet,
                Children = BuildPetSettingsMenu
            });
            return items;
        }

        /// <summary>
        /// The scale is saved, then applied to the live pet, if there is one.
        /// </summary>
        private static void SetScale(float scale)
        {
            Settings.Scale = scale;
            Save();
            _pet?.ApplyScale();
        }

    }
}
