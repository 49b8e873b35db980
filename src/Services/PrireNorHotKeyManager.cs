/*
 * Keeps a static, ordered list of quick-key slots and persists it as JSON. The list holds fixed
 * Alt+1 to Alt+9 positions and floating entries at negative positions. Each usable key combination
 * is registered as a global hotkey on a message window. A press then launches or brings forward
 * the bound target. Initialize runs LoadConfig and RegisterAllHotKeys; WM_HOTKEY IDs then reach
 * HandleHotKey, which queues ExecuteQuickKey on a background task. Edit methods change _items,
 * then call SaveConfig and usually RegisterAllHotKeys. Browser helpers build and parse
 * Chromium-style command lines, and QuickDirectSlot maps up to four items onto Quick Direct slots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services
{
    public static class PrireNorHotKeyManager
    {
        #region Windows APIs

        /// <summary>
        /// Window and input imports from user32 and kernel32, used by the foreground-switching and
        /// window-scoring code further down.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(nint hWnd);

        [DllImport("user32.dll")]
        private static extern void SwitchToThisWindow(nint hWnd, bool fUnknown);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(nint hWnd, uint Msg, nint wParam, nint lParam);

        /// <summary>
        /// Declared with SetLastError so IsWindowHung can read the timeout error code after a zero
        /// return.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern nint SendMessageTimeout(nint hWnd, uint Msg, nuint wParam, nint lParam, uint fuFlags, uint uTimeout, out nuint lpdwResult);

        /// <summary>
        /// Callback shape for EnumWindows; returning true from it lets the enumeration move on to
        /// the next top-level window.
        /// </summary>
        private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsWindow(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hWnd, out Native.Win32.RECT lpRect);

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(nint hWnd, int nIndex);

        /// <summary>
        /// Hotkey IDs are handed out upward from this base during RegisterAllHotKeys.
        /// UnregisterAllHotKeys also sweeps the 64 IDs from here to 8163.
        /// </summary>
        private const int BASE_HOTKEY_ID = 8100;
        private const int SW_RESTORE = 9;
        private const int SW_MINIMIZE = 6;
        private const int SW_SHOW = 5;
        private const int ASFW_ANY = -1;
        private const byte VK_MENU = 0x12;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_ASYNCWINDOWPOS = 0x4000;

        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_RESTORE = 0xF120;
        private const int SC_MINIMIZE = 0xF020;

        private const uint SMTO_ABORTIFHUNG = 0x0002;

        /// <summary>
        /// A zero handle passed to SetWindowPos places the window at the top of the ordinary
        /// Z-order, not the topmost band.
        /// </summary>
        private static readonly nint HWND_TOP = nint.Zero;

        #endregion

        /// <summary>
        /// Shared slot list that every method reads and rewrites in place. Only SaveConfig takes a
        /// lock, so callers are expected to edit from one thread. Positions 1 to 9 are the fixed
        /// slots and negative positions are floating entries.
        /// </summary>
        private static readonly List<QuickKeyItem> _items = [];
        /// <summary>
        /// Maps an execution key (type, path and arguments) to the Environment.TickCount64 of its
        /// last accepted run, compared case-insensitively. Concurrent because background tasks
        /// remove entries while hotkey handling adds them.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _executingTargetTimestamps = new(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Handle of the window that owns the hotkey registrations and receives WM_HOTKEY. While it
        /// is zero, the register, unregister and health-check methods return without touching the
        /// system.
        /// </summary>
        private static nint _msgHwnd = nint.Zero;
        /// <summary>
        /// Serialises SaveConfig so two saves cannot interleave their temp-file, backup and move
        /// steps.
        /// </summary>
        private static readonly object _saveLock = new();

        // 上一次热键不见了、补登记的时间（防抖）
        private static DateTime _lastHealthRetryUtc = DateTime.MinValue;

        // 快捷键配置文件路径
        public static string ConfigFilePath => Path.Combine(ConfigurationService.ConfigDir, "prirenor_quickkeys.json");

        // 获取当前列表的只读视图
        public static IReadOnlyList<QuickKeyItem> Items => _items;

        // 当配置发生增删、排序或录入变更时触发的事件
        public static event Action? OnQuickKeysChanged;
        /// <summary>
        /// The handle must be stored before LoadConfig, because LoadConfig registers hotkeys only
        /// when it is non-zero.
        /// </summary>
        public static void Initialize(nint msgHwnd)
        {
            _msgHwnd = msgHwnd;
            // Loads slots, fills in missing fixed slots and, with the handle now set, already
            // registers once.
            LoadConfig();

            // 如果配置文件中没有任何有效的条目，则尝试自动从 Wise Hotkey 导入
            if (_items.All(x => string.IsNullOrEmpty(x.TargetPath)))
            {
                // Runs the external TaskKeys.ini import only when no loaded item has a target, so
                // a configured list is not overwritten by it.
                TryImportFromWiseHotKey();
            }

            // Registers again so the final registration reflects whatever the import step added or
            // changed.
            RegisterAllHotKeys();
        }

        // 刷新所有快捷键项的状态（未分配 / 冲突 / 目标失效 / 正常）
        public static void RefreshKeyStatus()
        {
            // Group items by Modifiers and VirtualKey to detect duplicates
            Dictionary<(uint Modifiers, uint VirtualKey), List<QuickKeyItem>> groups = new();

            // First of three passes. This pass sets disabled, key-less or target-less items to
            // Unassigned and groups the rest by (Modifiers, VirtualKey). The second pass marks
            // every group larger than one as Conflicted, and the third checks targets and sets the
            // final message for the remaining items.
            foreach (var item in _items)
            {
                // The message reports the first applicable reason, checked in this order:
                // disabled, then no target, then no key.
                if (item.VirtualKey == 0 || !item.Enabled || string.IsNullOrWhiteSpace(item.TargetPath))
                {
                    item.Status = QuickKeyStatus.Unassigned;
                    item.StatusMessage = !item.Enabled ? "快捷键已停用" :
                                         string.IsNullOrWhiteSpace(item.TargetPath) ? "未分配目标" : "未指定快捷键";
                    continue;
                }

                // A RegisterFailed status survives this reset so the third pass can decide whether
                // it still stands.
                if (item.Status != QuickKeyStatus.RegisterFailed)
                {
                    item.Status = QuickKeyStatus.Normal;
                }

                // Modifier flags are part of the key, so Alt+1 and Ctrl+1 fall into different
                // groups and do not conflict.
                var key = (item.Modifiers, item.VirtualKey);
                if (!groups.ContainsKey(key))
                {
                    groups[key] = new List<QuickKeyItem>();
                }
                groups[key].Add(item);
            }

            // Mark all colliding items as conflicted
            foreach (var group in groups)
            {
                var (_, items) = group;
                // Example: slots 1 and -2 both set to Alt+1 with targets form a group of two. Both
                // become Conflicted, and each message names the other slot.
                if (items.Count > 1)
                {
                    foreach (var item in items)
                    {
                        item.Status = QuickKeyStatus.Conflicted;
                        // A slot with no display name is shown by its position, so an unnamed slot
                        // at -2 appears as 槽位-2.
                        var otherSlotNames = items.Where(x => x != item).Select(x => string.IsNullOrWhiteSpace(x.DisplayName) ? $"槽位{x.Position}" : x.DisplayName);
                        item.StatusMessage = $"快捷键冲突：{item.KeyLabel} 与 [{string.Join(", ", otherSlotNames)}] 重复设置";
                    }
                }
            }

            // Refine status and message for non-conflicted items
            foreach (var item in _items)
            {
                // Mirrors the first pass's skip rule so Unassigned items keep the message already
                // set for them.
                if (!item.Enabled || item.VirtualKey == 0 || string.IsNullOrWhiteSpace(item.TargetPath)) continue;
                // Conflicted items keep the message from the second pass and never get path
                // checks.
                if (item.Status == QuickKeyStatus.Conflicted) continue;

                // Path validity check
                if (item.TargetType == QuickKeyTargetType.Application || item.TargetType == QuickKeyTargetType.BrowserWebsite)
                {
                    // Application and website targets pass if the path exists as either a file or
                    // a directory. Url and Command targets are not checked at all.
                    if (!File.Exists(item.TargetPath) && !Directory.Exists(item.TargetPath))
                    {
                        item.Status = QuickKeyStatus.TargetMissing;
                        item.StatusMessage = $"目标失效：启动文件不存在 ({Path.GetFileName(item.TargetPath)})";
                        continue;
                    }
                }
                else if (item.TargetType == QuickKeyTargetType.Folder && !Directory.Exists(item.TargetPath))
                {
                    // Folder targets must exist as a directory; a file at that path still counts
                    // as missing.
                    item.Status = QuickKeyStatus.TargetMissing;
                    item.StatusMessage = $"目标失效：系统文件夹不存在 ({item.TargetPath})";
                    continue;
                }

                // Keep a registration failure that has not been retried yet
                if (item.Status != QuickKeyStatus.RegisterFailed || item.HotkeyId != 0)
                {
                    // A RegisterFailed item with HotkeyId 0 keeps its failure until the next
                    // registration attempt. Any other item becomes Normal, with the message chosen
                    // by whether it currently holds a hotkey ID. Because RegisterAllHotKeys
                    // refreshes before unregistering, the IDs seen here are from the previous
                    // registration pass.
                    item.Status = QuickKeyStatus.Normal;
                    item.StatusMessage = item.HotkeyId > 0 ? $"快捷键正常生效 ({item.KeyLabel})" : $"待注册 ({item.KeyLabel})";
                }
            }
        }

        /// <summary>
        /// Rebuilds every registration from scratch. It refreshes statuses, drops all of this
        /// class's hotkeys, then registers each eligible item in list order with a fresh ID.
        /// </summary>
        public static void RegisterAllHotKeys()
        {
            // Must come first: the loop below skips items this marks Conflicted or TargetMissing.
            RefreshKeyStatus();

            if (_msgHwnd == nint.Zero)
            {
                return;
            }

            // Clears old IDs so that stale registrations cannot keep the same combination occupied
            // and make RegisterHotKey fail below.
            UnregisterAllHotKeys();

            // IDs are consumed in list order, and an ID is used up even when registration fails.
            // Example: three eligible items, where the second fails, end up with 8100, 0 and 8102.
            // Skipped items consume nothing.
            int nextId = BASE_HOTKEY_ID;

            // 防御“同一组合注册第二次”——那是经典的“热键注册失败”根因
            HashSet<(uint Mod, uint Vk)> takenCombos = new();

            foreach (var item in _items)
            {
                // 检查是否需要真正注册
                if (!item.Enabled || item.VirtualKey == 0 || string.IsNullOrWhiteSpace(item.TargetPath) ||
                    item.Status == QuickKeyStatus.Conflicted || item.Status == QuickKeyStatus.TargetMissing)
                {
                    continue;
                }

                var combo = (item.Modifiers, item.VirtualKey);
                // Guards within this one pass against registering the same combination twice,
                // independent of the grouping in RefreshKeyStatus.
                if (takenCombos.Contains(combo))
                {
                    item.Status = QuickKeyStatus.Conflicted;
                    item.StatusMessage = $"快捷键冲突：{item.KeyLabel} 与其它槽位重复设置";
                    continue;
                }

                item.HotkeyId = nextId++;
                
                // 全局禁止自动重复，避免按住时连续切换或启动
                uint mods = item.Modifiers | Native.Win32.MOD_NOREPEAT;

                // Registers on the stored message window, so WM_HOTKEY for this ID is posted to
                // that window's thread.
                bool registered = Native.Win32.RegisterHotKey(_msgHwnd, item.HotkeyId, mods, item.VirtualKey);

                // 兼容兜底：带 MOD_NOREPEAT 注册失败时，退回不带该标志注册
                if (!registered)
                {
                    // The retry uses the same ID and only drops the no-repeat flag. Holding the
                    // key may then fire repeated WM_HOTKEY messages, which the 500 ms check in
                    // ExecuteQuickKey absorbs.
                    registered = Native.Win32.RegisterHotKey(_msgHwnd, item.HotkeyId, item.Modifiers, item.VirtualKey);
                }

                if (!registered)
                {
                    // The Win32 error code is kept only in the status message and the log.
                    int err = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
                    // Resetting the ID to 0 stops HandleHotKey from matching this item. It also
                    // makes the item a retry candidate for EnsureHotkeysHealthy.
                    item.HotkeyId = 0;
                    item.Status = QuickKeyStatus.RegisterFailed;
                    item.StatusMessage = $"快捷键失效：{item.KeyLabel} 已被系统或第三方应用占用 (Win32Error {err})";
                    HkLog($"热键注册失败: {item.KeyLabel} -> {item.DisplayName}（Win32Error {err}，可能被别的程序占用）");
                    continue;
                }
                
                // A combination is recorded only after it registered successfully, so a failed
                // combination does not block a later item that uses it.
                takenCombos.Add(combo);
                item.Status = QuickKeyStatus.Normal;
                item.StatusMessage = $"快捷键正常生效 ({item.KeyLabel})";
                // 诊断：每条热键的真实 ID（日志里看这里，才能定位“按键到底发没发到东西”）
                try { HkLog($"热键注册: id={item.HotkeyId}, {item.KeyLabel} -> {item.DisplayName}"); } catch { }
            }
        }

        /// <summary>
        /// Does nothing without a message window. Otherwise it frees each item's known ID and then
        /// the whole ID range.
        /// </summary>
        public static void UnregisterAllHotKeys()
        {
            if (_msgHwnd == nint.Zero)
            {
                return;
            }

            // 1. 先注销掉自己名下所有（一项一项有 ID 的）
            foreach (var item in _items)
            {
                // Zeroing the ID here is what lets RefreshKeyStatus show "待注册" until the next
                // registration.
                if (item.HotkeyId > 0)
                {
                    Native.Win32.UnregisterHotKey(_msgHwnd, item.HotkeyId);
                    item.HotkeyId = 0;
                }
            }

            // 2. 再扫一遍整段分配范围，保证不留下任何游离按键
            const int MaxIds = 64;
            // Also frees IDs in 8100–8163 that no current item holds, for example after items were
            // removed from the list.
            for (int id = BASE_HOTKEY_ID; id < BASE_HOTKEY_ID + MaxIds; id++)
            {
                Native.Win32.UnregisterHotKey(_msgHwnd, id);
            }
        }
        // 健康检查自愈（只处理登记不上去的热键）
        public static void EnsureHotkeysHealthy()
        {
            // Re-registration can only happen when a message window exists to own the hotkeys.
            if (_msgHwnd == nint.Zero)
            {
                return;
            }

            // 至少有一条“本来有 ID 却不该没 ID”的？ 才动手；否则无事可干
            bool needRetry = _items.Any(x =>
                x.Enabled && x.VirtualKey > 0 && !string.IsNullOrWhiteSpace(x.TargetPath) &&
                x.HotkeyId == 0 // 理论上有 VK+目标 且启用，就该有 ID
                && (x.Status == QuickKeyStatus.Normal || x.Status == QuickKeyStatus.RegisterFailed));

            // 30 秒防抖
            if (DateTime.UtcNow - _lastHealthRetryUtc < TimeSpan.FromSeconds(30)) return;

            // The 30-second gate is checked before needRetry is used. The timestamp moves only
            // when a retry actually runs, so calls with nothing to retry never delay a later real
            // retry.
            if (needRetry)
            {
                _lastHealthRetryUtc = DateTime.UtcNow;
                // 完整的重新注册一轮 —— 重注册会把失败状态也一起验证一遍
                RegisterAllHotKeys();
            }
        }

        // 底层收到 WM_HOTKEY 时触发此方法
        public static bool HandleHotKey(int hotkeyId)
        {
            // IDs handed out by RegisterAllHotKeys start at 8100, so zero and negative values
            // cannot belong to any item.
            if (hotkeyId <= 0)
            {
                return false;
            }

            // Logging is wrapped so that a logging failure cannot stop the hotkey from being
            // handled.
            try { HkLog($"收到热键 id={hotkeyId}"); } catch {}
            // Matches by the ID assigned in the latest registration pass; the first item holding
            // that ID wins.
            var item = _items.FirstOrDefault(x => x.HotkeyId == hotkeyId);
            if (item != null)
            {
                // Execution is queued on a background task, so true means "matched", not "target
                // started".
                ExecuteQuickKey(item);
                return true;
            }

            // 收到了按键信号，但 ID 不在当前注册表内：热键表可能已失效，先自愈
            EnsureHotkeysHealthy();

            // 重新查一次，如果补上了就顺势执行
            item = _items.FirstOrDefault(x => x.HotkeyId == hotkeyId);
            // EnsureHotkeysHealthy may have re-registered and handed out new IDs, so the lookup is
            // repeated with the same incoming ID.
            if (item != null)
            {
                ExecuteQuickKey(item);
                return true;
            }

            // A false result tells the caller that no slot claimed this ID.
            return false;
        }

        public static void ExecuteQuickKey(QuickKeyItem item)
        {
            // Slots without a target, such as empty fixed slots, do nothing when pressed.
            if (string.IsNullOrWhiteSpace(item.TargetPath))
            {
                return;
            }

            // Items with the same type, path and arguments share one debounce entry. Example: two
            // slots both bound to the same exe with no arguments produce one key ending in "|" and
            // throttle each other.
            string executionKey = $"{item.TargetType}|{item.TargetPath}|{item.CustomArgs}";
            long now = Environment.TickCount64;

            // A run is dropped if the last accepted run was under 500 ms ago. Example: accepted at
            // 1000, pressed again at 1300, the press is ignored and the stored time stays 1000. A
            // press at 1600 runs.
            if (_executingTargetTimestamps.TryGetValue(executionKey, out long lastTime))
            {
                // Dedup resident double-bounce or rapid multiple triggers within 500ms
                if (now - lastTime < 500) return;
            }
            // The timestamp is written before the background work starts, so a repeat press
            // arriving during launch is already throttled.
            _executingTargetTimestamps[executionKey] = now;

            // Launching and window switching sleep and wait on other processes, so they run on a
            // background task. The hotkey handler then returns without waiting. Exceptions inside
            // are swallowed.
            _ = Task.Run(() =>
            {
                try
                {
                    ExecuteQuickKeyCore(item);
                }
                catch (Exception)
                {
                }
                finally
                {
                    // The entry is dropped 3 seconds after the run ends. The next press after that
                    // is always accepted, and the table does not grow without limit.
                    _ = Task.Delay(3000).ContinueWith(_ => _executingTargetTimestamps.TryRemove(executionKey, out long _));
                }
            });
        }

        /// <summary>
        /// Dispatches on the target type; any exception from launching or activating is swallowed
        /// here.
        /// </summary>
        private static void ExecuteQuickKeyCore(QuickKeyItem item)
        {
            try
            {
                switch (item.TargetType)
                {
                    case QuickKeyTargetType.BrowserWebsite:
                        // Website items with a stored URL get arguments rebuilt from the stored
                        // browser fields on each press. Items without one fall back to the stored
                        // CustomArgs.
                        string arguments = !string.IsNullOrWhiteSpace(item.WebsiteUrl)
                            ? BuildBrowserWebsiteArguments(item.BrowserProfile, item.WebsiteUrl, item.IgnoreMissingProfile, item.EnableCdp, item.CdpPort, item.CdpUserDataDir)
                            : item.CustomArgs;
                        StartApplication(item.TargetPath, arguments);
                        break;
                    case QuickKeyTargetType.Url:
                        ExecuteUrl(item.TargetPath);
                        break;
                    case QuickKeyTargetType.Folder:
                        ExecuteFolder(item.TargetPath);
                        break;
                    case QuickKeyTargetType.Command:
                        ExecuteCommand(item.TargetPath, item.CustomArgs);
                        break;
                    case QuickKeyTargetType.Application:
                    default:
                        // Application, and any type value not listed above, goes through the
                        // activate-or-launch logic.
                        ExecuteApplicationWiseRule(item.TargetPath, item.CustomArgs);
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        // 供外部直接调用的激活入口（用于无快捷键时点击按钮激活前台窗口）
        internal static void ActivateApp(string exePath)
        {
            // Empty arguments force the activate-existing-window path instead of a fresh launch.
            ExecuteApplicationWiseRule(exePath, "");
        }

        // 将指定的窗口句柄直接呼起到桌面最前端
        internal static void BringToFront(nint hwnd)
        {
            BringWindowToForeground(hwnd);
        }

        // 激活或启动目标应用，不会造成重复启动进程，且会直接激活窗口本身而不受桌面隐藏窗口干扰
        private static void ExecuteApplicationWiseRule(string targetPath, string args)
        {
            // Repairs a renamed or moved shortcut path before any process lookup, using the same
            // rules that LoadConfig applies.
            targetPath = SmartResolvePath(targetPath);

            // Non-empty arguments always start a new instance, because an existing window could
            // not be given those arguments.
            if (!string.IsNullOrWhiteSpace(args))
            {
                // 带自定义参数（如浏览器 Profile 或网址）时直接启动，不去激活已有窗口
                StartApplication(targetPath, args);
                return;
            }

            // The process name comes from the shortcut's real target when it resolves. Example: a
            // .lnk pointing at D:\Apps\foo.exe gives "foo".
            string resolvedTarget = ResolveShortcutTarget(targetPath);
            string processName = Path.GetFileNameWithoutExtension(resolvedTarget);
            if (string.IsNullOrEmpty(processName))
            {
                processName = Path.GetFileNameWithoutExtension(targetPath);
            }

            // ── 智能选定目标进程和窗口（解决 Telegram 界面切换和 Cent Browser 托盘问题） ──
            System.Diagnostics.Process? bestProcess = null;
            nint bestWindowHandle = nint.Zero;

            try
            {
                // Candidates are every running process with that name; when there are none, the
                // code goes straight to launching.
                var processes = System.Diagnostics.Process.GetProcessesByName(processName);
                if (processes.Length > 0)
                {
                    // Path filtering is used only when the resolved target is a file that exists.
                    bool hasResolvedTarget = !string.IsNullOrWhiteSpace(resolvedTarget) && File.Exists(resolvedTarget);
                    int bestOverallScore = -1;

                    foreach (var p in processes)
                    {
                        if (hasResolvedTarget)
                        {
                            // 路径校验：严格匹配真实启动路径，防止误选同名但无关的进程
                            string? procPath = GetProcessExecutablePath(p.Id);
                            // A process whose image path cannot be read is kept rather than
                            // skipped. Only a readable, different path excludes it.
                            if (!string.IsNullOrEmpty(procPath) &&
                                !string.Equals(procPath, resolvedTarget, System.StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }

                        // The first process passing the path filter is remembered even without a
                        // usable window. A later process with a window replaces it.
                        if (bestProcess == null)
                            bestProcess = p;

                        // 对当前进程枚举所有窗口，根据类名、状态和面积打分挑选最佳窗口
                        var candidateHwnd = FindBestWindowForProcess(p.Id, processName);

                        // When window scoring finds nothing visible, the process's main window
                        // handle is used, but only if it is still a window and visible.
                        if (candidateHwnd == nint.Zero || !IsWindow(candidateHwnd) || !IsWindowVisible(candidateHwnd))
                        {
                            if (p.MainWindowHandle != nint.Zero && IsWindow(p.MainWindowHandle) && IsWindowVisible(p.MainWindowHandle))
                            {
                                candidateHwnd = p.MainWindowHandle;
                            }
                            else
                            {
                                candidateHwnd = nint.Zero;
                            }
                        }

                        if (candidateHwnd != nint.Zero)
                        {
                            // 跨进程窗口评分计算
                            bool isMax = IsIconic(candidateHwnd);
                            Native.Win32.RECT rect;
                            GetWindowRect(candidateHwnd, out rect);
                            int width = rect.right - rect.left;
                            int height = rect.bottom - rect.top;

                            // The base score is 800 when IsIconic reports the window minimized and
                            // 600 otherwise. Area adds width×height/1000, capped at 500. Example:
                            // a 1920×1080 window adds min(2073, 500) = 500, so a minimized one
                            // scores 1300.
                            int score = isMax ? 800 : 600;

                            if (width > 0 && height > 0)
                            {
                                score += Math.Min((width * height) / 1000, 500);
                            }

                            // The comparison is strict, so on equal scores the earlier process
                            // keeps the slot.
                            if (score > bestOverallScore)
                            {
                                bestOverallScore = score;
                                bestWindowHandle = candidateHwnd;
                                bestProcess = p;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Both outcomes are logged: whether a same-named process matched, and the chosen
            // handle (0 when none).
            HkLog($"应用 {processName}：同名进程 {(bestProcess != null ? "有" : "无")}，可见窗口 0x{bestWindowHandle.ToInt64():X}");
            // Activation needs both a process and a window. A matched process without a visible
            // window, for example one sitting in the tray, falls through to launching.
            if (bestProcess != null && bestWindowHandle != nint.Zero)
            {
                // 如果是已经运行中的，则呼起其主窗口。注意：必须直接传 hwnd，不能再 ExecuteQuickKey 递归
                BringWindowToForeground(bestWindowHandle);
                return;
            }

            // ── 特殊处理 Telegram 隐藏在系统托盘（未激活）下无法直接启动/激活的问题 ──
            if (processName.Equals("telegram", System.StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // For one special-cased process name, a protocol URI is shell-executed first,
                    // and success ends here. If it fails, the code falls through to a normal
                    // launch.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "tg://",
                        UseShellExecute = true
                    });
                    return;
                }
                catch
                {
                    // 如果通过协议激活失败，依然后续降级为直接启动 Telegram 客户端
                }
            }

            // 没找到运行中的进程与可见窗口（例如在托盘里驻留），则通过 ShellExecute 直接启动
            HkLog($"没找到可见窗口（没运行 / 在托盘里），启动：{targetPath}");
            // Waits for Alt to be released first, so the launched program does not see Alt still
            // held down from the hotkey.
            WaitForModifierKeysReleased();
            // Args is empty on this path, so the target is started without arguments.
            StartApplication(targetPath, args);
        }

        // 传统直接启动系统执行文件或路径的接口
        private static void StartApplication(string targetPath, string args)
        {
            // The working directory is the shortcut target's folder when that exists, then the
            // given path's folder, then the user's Desktop. Example: D:\Desk\app.lnk pointing at
            // C:\Tools\app.exe runs in C:\Tools.
            string resolvedTarget = ResolveShortcutTarget(targetPath);
            string workingDir = "";
            if (!string.IsNullOrEmpty(resolvedTarget))
            {
                bool isValid = Directory.Exists(Path.GetDirectoryName(resolvedTarget) ?? "");
                if (isValid)
                {
                    workingDir = Path.GetDirectoryName(resolvedTarget) ?? "";
                }
            }

            if (string.IsNullOrEmpty(workingDir))
            {
                if (Directory.Exists(Path.GetDirectoryName(targetPath) ?? ""))
                {
                    workingDir = Path.GetDirectoryName(targetPath) ?? "";
                }
                else
                {
                    workingDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }
            }

            try
            {
                // The original path, which may be a .lnk, is shell-executed, so the shell applies
                // the shortcut's own settings.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = targetPath,
                    Arguments = args ?? "",
                    UseShellExecute = true,
                    WorkingDirectory = workingDir
                });
            }
            catch (Exception)
            {
                // 如果直接启动出问题（比如 .lnk 文件路径指向陈旧或 ShellExecute 解析有问题），降级尝试解析真实 exe 启动
                if (!targetPath.Equals(resolvedTarget, StringComparison.OrdinalIgnoreCase) && File.Exists(resolvedTarget))
                {
                    // Only when the original start throws, and a different resolved executable
                    // exists, is that executable started directly. A failure here is swallowed.
                    try
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = resolvedTarget,
                            Arguments = args ?? "",
                            UseShellExecute = true,
                            WorkingDirectory = workingDir
                        });
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Builds a Chromium-style argument string. Example: profile "Profile 1", URL u, ignore
        /// flag set, CDP off gives: --profile-directory="Profile 1"
        /// --ignore-profile-directory-if-not-exists "u".
        /// </summary>
        internal static string BuildBrowserWebsiteArguments(string? profile, string? url, bool ignoreMissingProfile, bool enableCdp = false, int cdpPort = 9222, string cdpUserDataDir = "")
        {
            // Quotes are removed from the profile and encoded as %22 in the URL. Either one would
            // otherwise end the quoted argument early.
            string safeProfile = (profile ?? string.Empty).Replace("\"", string.Empty).Trim();
            string safeUrl = (url ?? string.Empty).Replace("\"", "%22").Trim();

            List<string> parts = new();

            // CDP flags are added only when enabled with a positive port. A port of 0 silently
            // falls back to the normal-mode flags.
            if (enableCdp && cdpPort > 0)
            {
                // CDP mode: a dedicated --user-data-dir keeps Chrome from being
                // blocked by the main profile's singleton lock.
                parts.Add($"--remote-debugging-port={cdpPort}");
                // Binds the debugging endpoint to the loopback interface only.
                parts.Add("--remote-debugging-address=127.0.0.1");

                if (!string.IsNullOrWhiteSpace(cdpUserDataDir))
                {
                    // Ensure the dedicated CDP profile directory exists
                    try { Directory.CreateDirectory(cdpUserDataDir); } catch { }
                    // The directory is created first, then passed quoted. Unlike the profile, the
                    // directory string is not stripped of quotes.
                    parts.Add("--user-data-dir=\"" + cdpUserDataDir + "\"");
                }

                // Tell Chrome which profile directory to use
                if (!string.IsNullOrWhiteSpace(safeProfile))
                {
                    parts.Add("--profile-directory=\"" + safeProfile + "\"");
                }

                if (ignoreMissingProfile)
                {
                    parts.Add("--ignore-profile-directory-if-not-exists");
                }

                // These flags suppress popup dialogs that block automation
                parts.Add("--no-first-run");
                // Included only in CDP mode, together with the flag above and the one below.
                parts.Add("--no-default-browser-check");
                parts.Add("--disable-features=Translate");
            }
            else
            {
                // Normal mode: just profile directory
                if (!string.IsNullOrWhiteSpace(safeProfile))
                {
                    parts.Add("--profile-directory=\"" + safeProfile + "\"");
                }

                if (ignoreMissingProfile)
                {
                    parts.Add("--ignore-profile-directory-if-not-exists");
                }
            }

            if (!string.IsNullOrWhiteSpace(safeUrl))
            {
                // The URL is added last and quoted, so it follows every flag.
                parts.Add("\"" + safeUrl + "\"");
            }

            // Parts are joined with single spaces; with nothing set, the result is an empty
            // string.
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Result of ParseBrowserShortcutOrCommand. SourceLnkPath is empty unless the input was an
        /// existing .lnk file.
        /// </summary>
        public record ParsedBrowserTarget(
            string BrowserPath,
            string DisplayName,
            string Profile,
            string Url,
            bool IgnoreMissingProfile,
            bool EnableCdp,
            int CdpPort,
            string SourceLnkPath
        );

        public static ParsedBrowserTarget ParseBrowserShortcutOrCommand(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                // Empty input yields defaults: the found browser executable, the "Default"
                // profile, no URL, both flags on and port 9222.
                return new ParsedBrowserTarget(FindDefaultChromeExecutable(), "", "Default", "", true, true, 9222, "");
            }

            // Removes surrounding whitespace and then single quotes, so a pasted 'C:\path\x.lnk'
            // is still recognised.
            string raw = input.Trim().Trim('\'');
            string sourceLnk = "";
            string cmd = raw;

            // An existing .lnk is read through the WScript.Shell COM object. Its target and
            // arguments are turned into one command line for the regexes below. A COM failure
            // leaves cmd as the raw input.
            if (raw.EndsWith(".lnk", System.StringComparison.OrdinalIgnoreCase) && File.Exists(raw))
            {
                sourceLnk = raw;
                try
                {
                    var shellType = System.Type.GetTypeFromProgID("WScript.Shell");
                    if (shellType != null)
                    {
                        dynamic shell = System.Activator.CreateInstance(shellType)!;
                        dynamic? lnk = shell.CreateShortcut(raw);
                        if (lnk != null)
                        {
                            string targetPath = (string)lnk.TargetPath;
                            string args = (string)lnk.Arguments;
                            cmd = $"\"{targetPath}\" {args}";
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Parse executable path
            string browserPath = "";
            // The executable is either the first double-quoted token or an unquoted first token
            // ending in .exe. Example: "C:\B\b.exe" --x gives C:\B\b.exe.
            var exeMatch = Regex.Match(cmd, @"^(?:""([^""]+)""|(\S+\.exe))", RegexOptions.IgnoreCase);
            if (exeMatch.Success)
            {
                browserPath = exeMatch.Groups[1].Success ? exeMatch.Groups[1].Value : exeMatch.Groups[2].Value;
            }

            // Redirect chrome_proxy.exe to chrome.exe to prevent UserDataDir lock exit
            if (browserPath.EndsWith("chrome_proxy.exe", System.StringComparison.OrdinalIgnoreCase))
            {
                // Swaps the proxy executable for chrome.exe in the same folder, but only if that
                // file exists.
                string realChromePath = Path.Combine(Path.GetDirectoryName(browserPath) ?? "", "chrome.exe");
                if (File.Exists(realChromePath))
                {
                    browserPath = realChromePath;
                }
            }

            // Redirect null or inaccessible paths to default browser
            if (string.IsNullOrWhiteSpace(browserPath) || !File.Exists(browserPath))
            {
                // An unparsed or missing executable is replaced with the first installed browser
                // found by FindDefaultChromeExecutable.
                browserPath = FindDefaultChromeExecutable();
            }

            // Parse profile directory
            string profile = "Default";
            // Reads the profile as a quoted value or as the run of characters up to the next
            // space. Without the flag, the profile stays "Default".
            var profileMatch = Regex.Match(cmd, @"--profile-directory=(?:""([^""]+)""|(\S+))", RegexOptions.IgnoreCase);
            if (profileMatch.Success)
            {
                profile = profileMatch.Groups[1].Success ? profileMatch.Groups[1].Value : profileMatch.Groups[2].Value;
            }

            // Parse CDP port
            int cdpPort = 9222;
            var cdpPortMatch = Regex.Match(cmd, @"--remote-debugging-port=(\d+)", RegexOptions.IgnoreCase);
            // Non-numeric, zero or overflowing port values keep the default 9222.
            if (cdpPortMatch.Success && int.TryParse(cdpPortMatch.Groups[1].Value, out int port) && port > 0)
            {
                cdpPort = port;
            }

            // Parse URL
            string url = "";
            // Takes the first http or https URL, stopping at whitespace, a double quote, a single
            // quote or '>'.
            var urlMatch = Regex.Match(cmd, @"https?://[^\s""'>]+", RegexOptions.IgnoreCase);
            if (urlMatch.Success)
            {
                url = urlMatch.Value;
            }

            // Both flags come back true whatever the command contains, so the check below does not
            // change the result.
            bool enableCdp = true;
            bool ignoreMissingProfile = true;

            if (cmd.Contains("--ignore-profile-directory-if-not-exists", System.StringComparison.OrdinalIgnoreCase))
            {
                ignoreMissingProfile = true;
            }

            // A shortcut's file name, without extension, takes priority as the display name.
            string displayName = !string.IsNullOrEmpty(sourceLnk) ? Path.GetFileNameWithoutExtension(sourceLnk) : "";

            // Derive a display name from the URL when there is no shortcut name
            if (string.IsNullOrWhiteSpace(displayName))
            {
                if (url.Contains("buyin.jinritemai.com") || url.Contains("jinritemai.com"))
                {
                    // URLs on one specific host family get a fixed console label. A non-Default
                    // profile is put in front of it.
                    displayName = (!string.IsNullOrEmpty(profile) && profile != "Default") ? $"{profile} · 抖音直播中控台" : "抖音直播中控台";
                }
                else if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    // Other parseable URLs use their host name. Unparseable or empty URLs get a
                    // generic console label.
                    displayName = uri.Host;
                }
                else
                {
                    displayName = "直播中控台";
                }
            }

            return new ParsedBrowserTarget(browserPath, displayName, profile, url, ignoreMissingProfile, enableCdp, cdpPort, sourceLnk);
        }

        // Modify an existing .lnk shortcut directly to add CDP port arguments
        public static bool UpdateShortcutLnkWithCdp(string lnkPath, int port = 9222)
        {
            // Returns false for a blank or missing path, a missing COM class or any exception.
            // True means the shortcut was saved.
            if (string.IsNullOrWhiteSpace(lnkPath) || !File.Exists(lnkPath)) return false;
            try
            {
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return false;

                dynamic shell = Activator.CreateInstance(shellType)!;
                if (shell == null) return false;
                dynamic lnk = shell.CreateShortcut(lnkPath);

                string targetPath = lnk.TargetPath;
                string currentArgs = lnk.Arguments;

                // Redirect chrome_proxy.exe to real chrome.exe
                if (targetPath.EndsWith("chrome_proxy.exe", StringComparison.OrdinalIgnoreCase))
                {
                    string realChrome = Path.Combine(Path.GetDirectoryName(targetPath) ?? "", "chrome.exe");
                    if (File.Exists(realChrome))
                    {
                        // The proxy-to-chrome.exe swap is only applied when the real chrome.exe
                        // sits beside the proxy.
                        lnk.TargetPath = realChrome;
                    }
                }

                // Strip old debugging flags
                currentArgs = Regex.Replace(currentArgs, @"--remote-debugging-port=\d+", "").Trim();
                // Old port and address flags are removed first, so repeated calls do not pile up
                // duplicates.
                currentArgs = Regex.Replace(currentArgs, @"--remote-debugging-address=\S+", "").Trim();

                // Prepend CDP flags
                string newArgs = $"--remote-debugging-port={port} --remote-debugging-address=127.0.0.1 " + currentArgs;
                lnk.Arguments = newArgs.Trim();
                lnk.Save();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Kill all background Google Chrome instances to release single profile locking
        public static void KillRunningChromeInstances()
        {
            try
            {
                // Kills every process named chrome the caller can reach; individual failures are
                // skipped so the rest are still tried.
                var procs = System.Diagnostics.Process.GetProcessesByName("chrome");
                foreach (var p in procs)
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Candidates are checked in array order, so Chrome installs are preferred over the other
        /// Chromium builds and Edge comes last.
        /// </summary>
        public static string FindDefaultChromeExecutable()
        {
            string[] possibleChromePaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CentBrowser", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe")
            };

            // If none exists, the first candidate path is returned anyway, so callers may get a
            // path to a file that is not there.
            return possibleChromePaths.FirstOrDefault(File.Exists) ?? possibleChromePaths[0];
        }

        /// <summary>
        /// Probes the loopback port with a TCP connect limited to 200 ms. Any exception or timeout
        /// counts as inactive.
        /// </summary>
        public static bool IsCdpPortActive(int port = 9222)
        {
            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                var result = client.BeginConnect("127.0.0.1", port, null, null);
                // The wait only bounds how long this call blocks; a connect still in progress is
                // discarded when the client is disposed.
                bool success = result.AsyncWaitHandle.WaitOne(200);
                if (success && client.Connected)
                {
                    client.EndConnect(result);
                    return true;
                }
            }
            catch { }
            return false;
        }

        public static bool IsLiveAssistantRunning()
        {
            try
            {
                // Reports whether any process with this fixed name is running; lookup errors count
                // as not running.
                return System.Diagnostics.Process.GetProcessesByName("TianCaiMao.LiveAssistant").Length > 0;
            }
            catch { }
            return false;
        }

        private static void ExecuteUrl(string url)
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }
            // Shell-executing a URL hands it to the system's registered handler for that scheme.
            System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private static void ExecuteFolder(string folder)
        {
            if (Directory.Exists(folder))
            {
                // Opens Explorer on the folder with the path quoted, so spaces are kept. A missing
                // folder does nothing.
                System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true });
            }
        }

        private static void ExecuteCommand(string cmd, string args)
        {
            // The path and arguments are appended to "/c" without quoting, so a path containing
            // spaces must already carry its own quotes. No console window is shown.
            System.Diagnostics.Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + cmd + " " + args,
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        // 无响应判断：250ms 超时探测，不会被挂起的窗口拖住
        private static bool IsWindowHung(nint hwnd)
        {
            // Sends WM_NULL with a 250 ms limit. The window counts as hung only when the call
            // returns 0 and the last error is the timeout code. Any other failure counts as
            // responsive.
            nuint result;
            nint ret = SendMessageTimeout(hwnd, 0 /* WM_NULL */, nuint.Zero, nint.Zero, SMTO_ABORTIFHUNG, 250, out result);
            return ret == nint.Zero && System.Runtime.InteropServices.Marshal.GetLastWin32Error() == 1460; // ERROR_TIMEOUT = 1460
        }

        // 把目标窗口切到前台
        private static void BringWindowToForeground(nint hwnd)
        {
            // Handles that are zero or no longer windows are ignored; all errors inside are
            // swallowed.
            if (hwnd == nint.Zero || !IsWindow(hwnd)) return;
            try
            {
                var fg = Native.Win32.GetForegroundWindow();
                HkLog($"切到前台：目标 0x{hwnd.ToInt64():X}，当前前台 0x{fg.ToInt64():X}");

                // A hung window is left alone, because forcing it to the foreground would stall on
                // it.
                if (IsWindowHung(hwnd))
                {
                    HkLog($"目标窗口没响应，跳过");
                    return;
                }
                // When the target is already in front, only a WM_ACTIVATEAPP is posted, after Alt
                // is released.
                if (fg == hwnd)
                {
                    HkLog($"目标已经在前台");
                    // 已经是前台，只补发一个 WM_ACTIVATEAPP
                    WaitForModifierKeysReleased();
                    PostMessage(hwnd, 0x001F /* WM_ACTIVATEAPP */, nint.Zero, nint.Zero);
                    return;
                }

                uint targetPid;
                GetWindowThreadProcessId(hwnd, out targetPid);
                uint fgPid;
                GetWindowThreadProcessId(fg, out fgPid);

                // Same process as the current foreground window: raising it in the Z-order and
                // calling SetForegroundWindow is enough, with no input attachment.
                if (targetPid != 0 && targetPid == fgPid)
                {
                    // 同进程不会被窗口保护拦截、也不会被当成焦点劫持 —— 只是 Z-order 不对
                    WaitForModifierKeysReleased();
                    Native.Win32.AllowSetForegroundWindow(ASFW_ANY);
                    // Moves to the top with no size or position change and without the topmost
                    // flag.
                    Native.Win32.SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE);
                    SetForegroundWindow(hwnd);
                    PostMessage(hwnd, 0x001F /* WM_ACTIVATEAPP */, nint.Zero, nint.Zero);
                    return;
                }

                // 跨进程切前台，系统有焦点保护，需要先附着到前台线程的输入队列再切
                WaitForModifierKeysReleased();

                // Across processes, this thread's input is attached to the foreground window's
                // thread. That way the SetForegroundWindow call below is treated as coming from
                // the active input queue.
                var myThread = GetCurrentThreadId();
                var fgThread = GetWindowThreadProcessId(fg, out var _);
                bool attachedFg = false;
                if (fgThread != 0 && fgThread != myThread)
                {
                    // Attachment is skipped when there is no foreground thread or when it is this
                    // thread.
                    attachedFg = AttachThreadInput(myThread, fgThread, true);
                }

                try
                {
                    AllowSetForegroundWindow(ASFW_ANY);
                    // 放到最上面，而不是 HWND_TOPMOST 永久劫持 Z-order
                    Native.Win32.SetWindowPos(hwnd, HWND_TOP, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE);
                    SetForegroundWindow(hwnd);
                }
                finally
                {
                    // Detached in finally, so input queues are not left joined if the raise
                    // throws.
                    if (attachedFg) AttachThreadInput(myThread, fgThread, false);
                }

                // 最小化的窗口先还原
                if (IsIconic(hwnd))
                {
                    // Posted rather than sent, so a slow target cannot block this thread while it
                    // restores.
                    PostMessage(hwnd, WM_SYSCOMMAND, SC_RESTORE, nint.Zero);
                }

                // The 60 ms pause gives the switch time to settle before IsForegroundOf checks it.
                System.Threading.Thread.Sleep(60);

                // If the target's process is still not in front, SwitchToThisWindow is tried,
                // followed by another 60 ms pause.
                if (!IsForegroundOf(hwnd))
                {
                    HkLog($"SetForegroundWindow 没生效，改用 SwitchToThisWindow");
                    SwitchToThisWindow(hwnd, true);
                    System.Threading.Thread.Sleep(60);
                }

                // Logs the final outcome, including the current foreground handle on failure.
                HkLog(IsForegroundOf(hwnd) ? $"已切到前台" : $"还是没切过去（前台 0x{Native.Win32.GetForegroundWindow().ToInt64():X}）");
                // 顺手告诉对方窗口它已被激活
                PostMessage(hwnd, 0x001F /* WM_ACTIVATEAPP */, nint.Zero, nint.Zero);
            }
            catch (Exception)
            {
            }
        }

        // 判断指定窗口是否就是当前前台（同进程另一个窗口也算，别的进程不算）
        private static bool IsForegroundOf(nint hwnd)
        {
            // Counts as in front when the foreground window is the target itself or any window of
            // the same process. Example: a dialog of the target app in front returns true.
            var fg = Native.Win32.GetForegroundWindow();
            if (fg == hwnd) return true;
            uint a, b;
            GetWindowThreadProcessId(hwnd, out a);
            GetWindowThreadProcessId(fg, out b);
            return a != 0 && a == b;
        }

        // 诊断日志：记录每一次热键触发的真实路径与失败原因
        private static void HkLog(string text)
        {
            // Writes to a fixed file under LocalApplicationData. Once the file is over 512 KB it
            // is emptied before the next append. Every exception is swallowed, so logging cannot
            // interrupt hotkey handling.
            try
            {
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "zenith_hotkey.log");
                // 超过 512KB 清空重写
                var info = new FileInfo(logPath);
                if (info.Exists && info.Length > 512 * 1024)
                {
                    File.WriteAllText(logPath, "");
                }
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {text}\n");
            }
            catch { }
        }

        // 等 Alt 键松开再动手（最多约 150ms）
        private static void WaitForModifierKeysReleased()
        {
            // Polls the Alt key's high bit (key held) every 10 ms for at most 15 polls, about 150
            // ms. It returns sooner once Alt is up.
            for (int i = 0; (Native.Win32.GetAsyncKeyState(VK_MENU) & 0x8000) != 0 && i < 150; i += 10)
            {
                System.Threading.Thread.Sleep(10);
            }
        }
        /// <summary>
        /// Tries a limited-information process query first. If that fails, it reads the main module
        /// path, and it returns null when both fail.
        /// </summary>
        public static string? GetProcessExecutablePath(int pid)
        {
            try
            {
                var hProcess = Native.Win32.OpenProcess(Native.Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (hProcess != nint.Zero)
                {
                    try
                    {
                        // Capacity is passed in as the buffer size, and the call writes back the
                        // length actually used.
                        var sb = new System.Text.StringBuilder(1024);
                        int size = sb.Capacity;
                        if (Native.Win32.QueryFullProcessImageName(hProcess, 0, sb, ref size))
                        {
                            return sb.ToString();
                        }
                    }
                    finally
                    {
                        // The handle is closed in finally, including when the query fails.
                        Native.Win32.CloseHandle(hProcess);
                    }
                }
            }
            catch { }

            try
            {
                using var p = System.Diagnostics.Process.GetProcessById(pid);
                return p.MainModule?.FileName;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Scores every top-level window of the given process and returns the best. It returns zero
        /// when none passes the filters.
        /// </summary>
        private static nint FindBestWindowForProcess(int pid, string processName)
        {
            nint bestCandidate = nint.Zero;
            int bestScore = -1;

            try
            {
                // Each callback returns true so the enumeration visits every top-level window;
                // exclusion is done by returning early.
                EnumWindows((hWnd, lParam) =>
                {
                    uint windowPid;
                    GetWindowThreadProcessId(hWnd, out windowPid);

                    // Windows of other processes are skipped.
                    if ((int)windowPid != pid)
                    {
                        return true;
                    }

                    // 过滤子窗口
                    int style = GetWindowLong(hWnd, -16 /* GWL_STYLE */);
                    // Child windows are skipped.
                    if ((style & 0x40000000 /* WS_CHILD */) != 0)
                    {
                        return true;
                    }

                    // 过滤 IME、Shadow、托盘消息等辅助窗口
                    StringBuilder classNameSb = new StringBuilder(256);
                    Native.Win32.GetClassName(hWnd, classNameSb, 256);
                    string className = classNameSb.ToString();
                    
                    // Helper windows are excluded by class name: input method, shadow, tray and
                    // message windows, media-control windows and similar names.
                    if (className.Contains("IME") || className.Contains("Shadow") || className.Contains("SystemMessage") || 
                        className.Contains("TrayIconMessage") || 
                        className == "Base_PowerMessageWindow" || className.StartsWith("libusb") ||
                        className == "GDI+ Hook Window Class" || className == "DesktopAppSystemMediaControls" ||
                        className.EndsWith("OwnDCIcon"))
                    {
                        return true;
                    }

                    // Invisible windows are skipped; this check runs after the class-name filter.
                    if (!IsWindowVisible(hWnd))
                    {
                        return true;
                    }

                    // 过滤工具窗口
                    int exStyle = GetWindowLong(hWnd, -20 /* GWL_EXSTYLE */);
                    // Tool windows are dropped, since they are usually floating palettes rather
                    // than the main window.
                    if ((exStyle & 0x80 /* WS_EX_TOOLWINDOW */) != 0)
                    {
                        return true;
                    }

                    Native.Win32.RECT rect;
                    GetWindowRect(hWnd, out rect);
                    int windowWidth = rect.right - rect.left;
                    int windowHeight = rect.bottom - rect.top;

                    // Windows 100 pixels or less in either dimension are skipped.
                    if (windowWidth <= 100 || windowHeight <= 100)
                    {
                        return true; 
                    }

                    // Counts as minimized if IsIconic says so or the style carries WS_MINIMIZE.
                    bool isMinimized = IsIconic(hWnd) || (style & 0x20000000 /* WS_MINIMIZE */) != 0;

                    int score = 0;

                    // 针对微信主窗体、Qt 与 Chromium 主窗体类名赋予高权重
                    if (className == "WeChatMainWndForPC" || className == "WeChatLoginWndForPC")
                    {
                        // Certain known main-window class names get large bonuses, so they beat
                        // bigger but generic windows.
                        score += 2000;
                    }
                    else if (className.Contains("QWindowIcon") || className.StartsWith("Qt"))
                    {
                        score += 1000;
                    }
                    else if (className.Contains("Chrome_WidgetWin_1"))
                    {
                        score += 1000;
                    }

                    // 最小化的窗口优先（需要被还原呼出）
                    if (isMinimized)
                    {
                        // Minimized windows get the larger state bonus.
                        score += 800;
                    }
                    else
                    {
                        score += 600;
                    }

                    // 窗口面积权重
                    if (windowWidth > 0 && windowHeight > 0)
                    {
                        // Example: a visible 1280×720 Chromium-class window scores 1000 + 600 +
                        // min(921, 500) = 2100.
                        score += Math.Min((windowWidth * windowHeight) / 1000, 500);
                    }

                    // The comparison is strict, so on a tie the window enumerated first is kept.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestCandidate = hWnd;
                    }

                    return true;
                }, nint.Zero);
            }
            catch
            {
            }

            return bestCandidate;
        }
        /// <summary>
        /// Paths that exist are returned unchanged. Otherwise rules run in order and the first
        /// existing match wins. If none matches, the input comes back as given.
        /// </summary>
        public static string SmartResolvePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path;
            if (File.Exists(path) || Directory.Exists(path)) return path;

            // 1. Try resolving garbled WeChat shortcut names to `微信.lnk`
            if (path.Contains('�') || path.Contains('\u03A2') || path.Contains('□') || path.Contains('?'))
            {
                // Names holding any of these characters are treated as garbled. The fixed shortcut
                // name is then looked for on the common desktop before the user's desktop.
                string commonDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "微信.lnk");
                if (File.Exists(commonDesktop)) return commonDesktop;

                string userDesktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "微信.lnk");
                if (File.Exists(userDesktop)) return userDesktop;
            }

            // 2. Try resolving generic Windows "快捷方式" suffix (e.g. "Telegram.lnk" -> "Telegram - 快捷方式.lnk")
            string dir = Path.GetDirectoryName(path) ?? "";
            string filenameWithoutExt = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                // Sibling files in the same folder are tried in this order. Example:
                // D:\Desk\App.lnk tries "App (2).lnk", "App (1).lnk", "App - 快捷方式.lnk" and then
                // "App (3).lnk".
                string[] suffixes = new[] { $"{filenameWithoutExt} (2){ext}", $"{filenameWithoutExt} (1){ext}", $"{filenameWithoutExt} - 快捷方式{ext}", $"{filenameWithoutExt} (3){ext}" };
                foreach (var suffix in suffixes)
                {
                    string combined = Path.Combine(dir, suffix);
                    if (File.Exists(combined)) return combined;
                }
            }

            // 3. Scan desktop or all desktop directories for matching name prefixes
            string[] targetDirs = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            };

            foreach (var dtDir in targetDirs)
            {
                if (Directory.Exists(dtDir))
                {
                    try
                    {
                        // Next, the same file name is looked for on the user's desktop and then
                        // the common desktop.
                        var suffixed = Path.Combine(dtDir, Path.GetFileName(path));
                        if (File.Exists(suffixed)) return suffixed;

                        // Then any desktop file whose name starts with the base name and has the
                        // same extension. The first entry returned by GetFiles is taken.
                        var matches = Directory.GetFiles(dtDir, filenameWithoutExt + "*" + ext);
                        if (matches.Length > 0) return matches[0];
                    }
                    catch { }
                }
            }

            // 4. Explicit fallback paths for browsers (e.g. Cent Browser LOCALAPPDATA fallback)
            if (filenameWithoutExt.Contains("Cent", System.StringComparison.OrdinalIgnoreCase))
            {
                // Last come fixed install locations, used only when the base name contains the
                // matched word.
                string centPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CentBrowser", "Application", "chrome.exe");
                if (File.Exists(centPath)) return centPath;
            }
            if (filenameWithoutExt.Contains("Telegram", System.StringComparison.OrdinalIgnoreCase))
            {
                string tgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Telegram Desktop", "Telegram.exe");
                if (File.Exists(tgPath)) return tgPath;
            }

            // If nothing matched, the original string is returned, so callers can compare to
            // detect a change.
            return path;
        }
        public static string ResolveShortcutTarget(string shortcutPath)
        {
            // Anything that is not an existing .lnk is returned as given.
            if (!shortcutPath.EndsWith(".lnk", System.StringComparison.OrdinalIgnoreCase) || !File.Exists(shortcutPath))
                return shortcutPath;

            try
            {
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType != null)
                {
                    dynamic shell = Activator.CreateInstance(shellType)!;
                    dynamic? lnk = shell.CreateShortcut(shortcutPath);
                    if (lnk != null)
                    {
                        string? targetPath = lnk.TargetPath;
                        if (!string.IsNullOrEmpty(targetPath) && File.Exists(targetPath))
                        {
                            // The shortcut's target is returned only when it exists as a file.
                            // Shortcuts to folders, or to missing files, fall back to the .lnk
                            // path.
                            return targetPath;
                        }
                    }
                }
            }
            catch { }

            return shortcutPath;
        }
        public static void SaveConfig()
        {
            // While the demo mode is active, saving is refused and the attempt is reported
            // instead.
            if (Promo.PromoDemo.Active) { Promo.PromoDemo.Blocked("PrireNorHotKeyManager.SaveConfig"); return; }
            // Everything below runs under the save lock, including the change event raised at the
            // end.
            lock (_saveLock)
            {
                try
                {
                    string filePath = ConfigFilePath;
                    string dir = Path.GetDirectoryName(filePath)!;

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    JsonSerializerOptions options = new() { WriteIndented = true };
                    // The whole list is written, including runtime fields such as status, if
                    // QuickKeyItem exposes them as properties.
                    string jsonStr = JsonSerializer.Serialize(_items, options);

                    // Atomic write with backup
                    string tempPath = filePath + ".tmp";
                    string bakPath = filePath + ".bak";

                    // The new content goes to a temp file first, so an interrupted write cannot
                    // truncate the live config.
                    File.WriteAllText(tempPath, jsonStr, System.Text.Encoding.UTF8);

                    if (File.Exists(filePath))
                    {
                        // The current file is copied to .bak before being replaced; a failed copy
                        // does not stop the save.
                        try { File.Copy(filePath, bakPath, true); } catch { }
                    }

                    // The overwrite-move puts the finished temp file in place in a single step.
                    File.Move(tempPath, filePath, true);

                    // Listeners are notified only after a successful write; any failure above is
                    // swallowed without an event.
                    OnQuickKeysChanged?.Invoke();
                }
                catch (Exception)
                {
                }
            }
        }



        public static void LoadConfig()
        {
            // Must run before the list is cleared, because the registered IDs are stored on the
            // items being discarded.
            UnregisterAllHotKeys();
            _items.Clear();

            string filePath = ConfigFilePath;
            string bakPath = filePath + ".bak";

            // 自愈恢复：如果主配置文件丢失或为空但 .bak 备份文件存在，直接用 .bak 恢复
            if (!File.Exists(filePath) || new FileInfo(filePath).Length == 0)
            {
                // A missing or empty main file is restored from a non-empty .bak before anything
                // is read.
                if (File.Exists(bakPath) && new FileInfo(bakPath).Length > 0)
                {
                    try
                    {
                        File.Copy(bakPath, filePath, true);
                    }
                    catch { }
                }
            }

            if (!File.Exists(filePath))
            {
                // Falls back to copying a file of the same name from a Zenith folder under roaming
                // AppData, used only when the main file still does not exist.
                string oldFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Zenith", "prirenor_quickkeys.json");
                if (File.Exists(oldFilePath))
                {
                    try
                    {
                        string dir = Path.GetDirectoryName(filePath)!;
                        if (!Directory.Exists(dir))
                        {
                            Directory.CreateDirectory(dir);
                        }
                        File.Copy(oldFilePath, filePath, true);
                    }
                    catch { }
                }
            }

            if (File.Exists(filePath))
            {
                try
                {
                    string json = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                    // A "null" document, an empty list or unreadable non-JSON errors leave _items
                    // empty; only JsonException goes on to the .bak recovery below.
                    var loaded = JsonSerializer.Deserialize<List<QuickKeyItem>>(json);
                    // An empty list, or an unreadable one with no readable .bak, leaves _items
                    // empty. The fixed slots added below then give nine blank Alt+N entries.
                    if (loaded != null && loaded.Count > 0)
                    {
                        _items.AddRange(loaded);

                        // 自动纠正失效的应用路径（如桌面快捷方式改名）并补全显示名
                        bool hasUpdate = false;
                        foreach (var item in _items)
                        {
                            if (item.TargetType == QuickKeyTargetType.Application && !string.IsNullOrWhiteSpace(item.TargetPath))
                            {
                                // Application paths are repaired with SmartResolvePath at load, so
                                // a renamed desktop shortcut is picked up.
                                string resolved = SmartResolvePath(item.TargetPath);
                                if (resolved != item.TargetPath)
                                {
                                    item.TargetPath = resolved;
                                    hasUpdate = true;
                                }

                                if (string.IsNullOrWhiteSpace(item.DisplayName) || 
                                    item.DisplayName.Contains('�') || 
                                    item.DisplayName.Contains('\u03A2') || 
                                    item.DisplayName.Contains('□'))
                                {
                                    // Empty names, or names holding garbled characters, are
                                    // replaced by the resolved file name without its extension.
                                    item.DisplayName = Path.GetFileNameWithoutExtension(resolved);
                                    hasUpdate = true;
                                }
                            }
                        }
                        if (hasUpdate)
                        {
                            // Repairs are written straight back, which also raises
                            // OnQuickKeysChanged while loading is still in progress.
                            SaveConfig();
                        }
                    }
                }
                catch (JsonException)
                {
                    // 主配置无法解析：先移到旁边保留，避免下次保存时覆盖 .bak，再尝试从 .bak 读取
                    try
                    {
                        // The unreadable file is renamed to .corrupt. A later save would otherwise
                        // copy it over .bak and lose the last good copy.
                        File.Move(filePath, filePath + ".corrupt", true);
                        if (File.Exists(bakPath))
                        {
                            // The backup is read but not copied back; the next SaveConfig writes a
                            // new main file from these items.
                            var bakItems = JsonSerializer.Deserialize<List<QuickKeyItem>>(File.ReadAllText(bakPath, System.Text.Encoding.UTF8));
                            if (bakItems != null && bakItems.Count > 0)
                            {
                                _items.Clear();
                                _items.AddRange(bakItems);
                            }
                        }
                    }
                    catch { }
                }
                catch
                {
                }
            }

            // 强制保证 Alt+1~9 的九个固定栏位始终存在（如果配置文件中被意外删除，则进行补齐）
            EnsureFixedSlotsExist();

            // Statuses are set even without a message window, so the UI can show them before
            // registration.
            RefreshKeyStatus();

            if (_msgHwnd != nint.Zero)
            {
                // Registration only happens here once Initialize has stored a handle.
                RegisterAllHotKeys();
            }
        }

        private static void EnsureFixedSlotsExist()
        {
            // Adds any of positions 1 to 9 that are missing as empty Alt+N slots. Existing slots,
            // including their keys, are not touched.
            for (int i = 1; i <= 9; i++)
            {
                var item = _items.FirstOrDefault(x => x.Position == i);
                if (item == null)
                {
                    // Digit characters '1' to '9' have the same codes as the virtual keys for the
                    // digit row, 0x31 to 0x39.
                    uint vk = (uint)('0' + i); // VK_0 (0x30) ~ VK_9 (0x39)
                    _items.Add(new QuickKeyItem
                    {
                        Position = i,
                        KeyLabel = $"Alt+{i}",
                        Modifiers = Native.Win32.MOD_ALT,
                        VirtualKey = vk,
                        DisplayName = "",
                        TargetPath = "",
                        TargetType = QuickKeyTargetType.Application,
                        Enabled = true
                    });
                }
            }

            // Fixed positive positions come first in ascending order, followed by all others
            // ascending. Example: positions [-1, 3, -2, 1] become [1, 3, -2, -1].
            _items.Sort((a, b) => 
            {
                if (a.Position > 0 && b.Position > 0) return a.Position.CompareTo(b.Position);
                if (a.Position > 0) return -1; // 固定位 [1..9] 永远固定置顶
                if (b.Position > 0) return 1;
                return a.Position.CompareTo(b.Position);
            });
        }
        /// <summary>
        /// Writes the list as indented JSON to any path, creating its folder if needed. It returns
        /// false on any error.
        /// </summary>
        public static bool ExportConfig(string targetJsonPath)
        {
            try
            {
                string? dir = Path.GetDirectoryName(targetJsonPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                JsonSerializerOptions options = new() { WriteIndented = true };
                string jsonStr = JsonSerializer.Serialize(_items, options);

                File.WriteAllText(targetJsonPath, jsonStr, System.Text.Encoding.UTF8);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole list only when the file holds at least one item. A missing, empty or
        /// unreadable file returns false and leaves the list as it was.
        /// </summary>
        public static bool ImportConfig(string sourceJsonPath)
        {
            try
            {
                if (!File.Exists(sourceJsonPath))
                {
                    return false;
                }

                string json = File.ReadAllText(sourceJsonPath, System.Text.Encoding.UTF8);
                var loadedItems = JsonSerializer.Deserialize<List<QuickKeyItem>>(json);

                if (loadedItems != null && loadedItems.Count > 0)
                {
                    _items.Clear();
                    _items.AddRange(loadedItems);

                    foreach (var item in _items)
                    {
                        if (item.TargetType == QuickKeyTargetType.Application && !string.IsNullOrWhiteSpace(item.TargetPath))
                        {
                            // Imported application paths are rewritten to the resolved path even
                            // when it is unchanged, and blank names are filled in.
                            string resolved = SmartResolvePath(item.TargetPath);
                            item.TargetPath = resolved;
                            if (string.IsNullOrWhiteSpace(item.DisplayName))
                            {
                                item.DisplayName = Path.GetFileNameWithoutExtension(resolved);
                            }
                        }
                    }

                    // Fixed slots are filled in and the list is sorted, then saved and registered,
                    // before the UI refresh event is raised.
                    EnsureFixedSlotsExist();
                    SaveConfig();
                    RegisterAllHotKeys();
                    OnQuickKeysChanged?.Invoke(); // 通知 UI 刷新
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static void PromptBackupConfig(System.Windows.Forms.IWin32Window owner)
        {
            // The suggested file name carries the current date and time to the minute, so repeated
            // backups do not collide.
            using var sfd = new System.Windows.Forms.SaveFileDialog
            {
                Title = "备份快捷键配置",
                Filter = "快捷键备份文件 (*.json)|*.json",
                FileName = "PrireNor_HotKeys_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json"
            };

            if (sfd.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
            {
                // ExportConfig reports failure by return value, which is mapped to an error
                // message box here.
                if (ExportConfig(sfd.FileName))
                {
                    System.Windows.Forms.MessageBox.Show("快捷键配置已成功导出备份！", "备份成功", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("导出备份文件失败，请检查写入权限。", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        public static void PromptImportConfig(System.Windows.Forms.IWin32Window owner, Action onRefreshed)
        {
            // Shows a two-item dark context menu at the mouse position. The menu is built fresh on
            // each call and never disposed here.
            var menu = new System.Windows.Forms.ContextMenuStrip();
            menu.BackColor = System.Drawing.Color.FromArgb(28, 36, 50);
            menu.ForeColor = System.Drawing.Color.White;

            var importJsonItem = new System.Windows.Forms.ToolStripMenuItem("📄 从本地备份文件恢复 (.json)...");
            importJsonItem.Click += (_, _) =>
            {
                using var ofd = new System.Windows.Forms.OpenFileDialog
                {
                    Title = "选择快捷键备份文件",
                    Filter = "快捷键备份文件 (*.json)|*.json|所有文件 (*.*)|*.*"
                };
                if (ofd.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK)
                {
                    // onRefreshed runs only after a successful import, so the caller can reload
                    // its view.
                    if (ImportConfig(ofd.FileName))
                    {
                        System.Windows.Forms.MessageBox.Show("快捷键配置已成功恢复并重新生效！", "恢复成功", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        onRefreshed();
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("读取备份文件失败，文件格式可能不正确。", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
            };

            var importIniItem = new System.Windows.Forms.ToolStripMenuItem("📥 从外部快捷键配置导入 (TaskKeys.ini)...");
            importIniItem.Click += (_, _) =>
            {
                // A false result is reported as "file not found", although it also covers a file
                // that exists but yields no imports.
                if (TryImportFromWiseHotKey())
                {
                    System.Windows.Forms.MessageBox.Show("成功导入快捷键配置方案！", "导入成功", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    onRefreshed();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("未在系统中检测到配置文件 (TaskKeys.ini)。", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            };

            menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { importJsonItem, importIniItem });
            menu.Show(System.Windows.Forms.Cursor.Position);
        }

        public static bool TryImportFromWiseHotKey()
        {
            // Reads TaskKeys.ini from a fixed folder under roaming AppData. It returns false when
            // that file is absent.
            string taskKeysPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Wise Hotkey",
                "TaskKeys.ini"
            );

            if (!File.Exists(taskKeysPath))
            {
                return false;
            }

            try
            {
                // Registering the code-pages provider makes legacy code page 936 available on .NET
                // Core before the file is decoded with it.
                System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
                var chineseEncoding = System.Text.Encoding.GetEncoding(936);
                var lines = File.ReadAllLines(taskKeysPath, chineseEncoding);

                string currentSection = "";

                var iniData = new Dictionary<string, Dictionary<string, string>>();

                // A minimal INI reader. Blank lines and ';' or '#' comments are skipped, and
                // section names are case-sensitive while keys are not. For a repeated key, the
                // last value wins. Lines before the first section are ignored.
                foreach (var rawLine in lines)
                {
                    string line = rawLine.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                        continue;

                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        if (!iniData.ContainsKey(currentSection))
                        {
                            iniData[currentSection] = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                        }
                    }
                    else if (!string.IsNullOrEmpty(currentSection))
                    {
                        int eqIndex = line.IndexOf('=');
                        // A '=' at index 0 leaves no key, so such lines are dropped.
                        if (eqIndex > 0)
                        {
                            string key = line.Substring(0, eqIndex).Trim();
                            string value = line.Substring(eqIndex + 1).Trim();
                            iniData[currentSection][key] = value;
                        }
                    }
                }

                int importCount = 0;

                foreach (var section in iniData)
                {
                    string sectionName = section.Key;
                    var kvPairs = section.Value;

                    // The "Gen" section is skipped; every other section holding a FileName is
                    // treated as one task.
                    if (sectionName.Equals("Gen", System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (kvPairs.TryGetValue("FileName", out string? fileName) && !string.IsNullOrEmpty(fileName))
                    {
                        fileName = SmartResolvePath(fileName);

                        kvPairs.TryGetValue("POS", out string? posStr);
                        kvPairs.TryGetValue("VK", out string? vkStr);

                        // A missing or non-numeric POS gives 0, which sends the entry to the
                        // floating area below.
                        int pos = int.TryParse(posStr, out int p) ? p : 0;
                        
                        int rawVk = int.TryParse(vkStr, out int v) ? v : 0;
                        // Only the low 15 bits are kept as the virtual key. Example: 32817
                        // (0x8031) becomes 0x31, labelled "Alt+1". Modifiers are set to Alt
                        // whatever the file contains.
                        uint virtualKey = (uint)(rawVk & 0x7FFF);
                        uint modifiers = Native.Win32.MOD_ALT;

                        // The label comes from the WinForms Keys name, except that digit keys use
                        // the digit itself, so 0x31 reads "1" rather than "D1".
                        string keyName = ((System.Windows.Forms.Keys)(int)virtualKey).ToString();
                        if (virtualKey >= 0x30 && virtualKey <= 0x39)
                        {
                            keyName = ((char)virtualKey).ToString();
                        }
                        string expectedLabel = "Alt+" + keyName;

                        string displayName = System.IO.Path.GetFileNameWithoutExtension(fileName);

                        // 只将位置匹配到 1-9 的项目自动填入固定位；超出 1-9 的数值直接按独立游离任务栏位（pos < 0）保存，绝对不会自动循环覆盖掉固定栏位 1-9
                        if (pos >= 1 && pos <= 9)
                        {
                            // POS 1 to 9 overwrites that fixed slot's target and resets its key to
                            // Alt+POS. The file's VK value is ignored there.
                            var fixedItem = _items.FirstOrDefault(x => x.Position == pos);
                            if (fixedItem != null)
                            {
                                fixedItem.TargetPath = fileName;
                                fixedItem.DisplayName = displayName;
                                fixedItem.TargetType = QuickKeyTargetType.Application;
                                fixedItem.KeyLabel = $"Alt+{pos}";
                                fixedItem.VirtualKey = (uint)('0' + pos);
                                fixedItem.Modifiers = Native.Win32.MOD_ALT;
                                importCount++;
                            }
                        }
                        else
                        {
                            // 超出 1-9 的外部条目置入游离区 (pos < 0)
                            int externalPos = _items.Where(x => x.Position < 0).Select(x => x.Position).DefaultIfEmpty(0).Min() - 1;

                            // Other entries become new floating slots one below the current lowest
                            // negative position. Example: existing -1 and -3 give -4, and an empty
                            // floating area gives -1.
                            _items.Add(new QuickKeyItem
                            {
                                Position = externalPos,
                                KeyLabel = expectedLabel,
                                Modifiers = modifiers,
                                VirtualKey = virtualKey,
                                TargetPath = fileName,
                                DisplayName = displayName,
                                TargetType = QuickKeyTargetType.Application,
                                Enabled = true
                            });
                            importCount++;
                        }
                    }
                }

                // The list is saved and re-registered only when at least one entry was imported;
                // otherwise false is returned.
                if (importCount > 0)
                {
                    SaveConfig();
                    RegisterAllHotKeys();
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static void SetSlotTarget(int position, string path, string name, QuickKeyTargetType type = QuickKeyTargetType.Application, string args = "", string keyLabel = "", uint modifiers = Native.Win32.MOD_ALT, uint virtualKey = 0)
        {
            // Only application and website paths go through SmartResolvePath; URLs, folders and
            // commands are stored as given.
            if (type == QuickKeyTargetType.Application || type == QuickKeyTargetType.BrowserWebsite)
            {
                path = SmartResolvePath(path);
            }

            // The slot is found by exact position, and only the first item at that position is
            // updated.
            var existing = _items.FirstOrDefault(x => x.Position == position);
            if (existing != null)
            {
                existing.TargetPath = path;
                existing.DisplayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name;
                existing.TargetType = type;
                existing.CustomArgs = args;
                // The key combination changes only when a label is supplied; an empty label keeps
                // the slot's existing key.
                if (!string.IsNullOrWhiteSpace(keyLabel))
                {
                    existing.KeyLabel = keyLabel;
                    existing.Modifiers = modifiers;
                    existing.VirtualKey = virtualKey;
                }
                // 切换为普通类型时，彻底清除浏览器专属字段
                if (type != QuickKeyTargetType.BrowserWebsite)
                {
                    // Any non-website type clears the browser profile and URL, so a later switch
                    // back does not revive stale browser data.
                    existing.BrowserProfile = "";
                    existing.WebsiteUrl = "";
                    existing.IgnoreMissingProfile = true;
                }
                // Binding a target re-enables a slot that was switched off.
                existing.Enabled = true;
            }
            else
            {
                // 仅当真正新建游离槽位时才在 -1, -2, -3 等递减分配重新编号
                int newPos = position < 0 ? position : _items.Where(x => x.Position < 0).Select(x => x.Position).DefaultIfEmpty(0).Min() - 1;
                // A new item keeps a negative requested position. A requested position of zero or
                // above that did not exist gets the next free floating position instead. Example:
                // asking for 12 with floating -1 and -2 present creates -3.
                var newItem = new QuickKeyItem
                {
                    Position = newPos,
                    TargetPath = path,
                    DisplayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(path) : name,
                    TargetType = type,
                    CustomArgs = args,
                    KeyLabel = keyLabel,
                    Modifiers = modifiers,
                    VirtualKey = virtualKey,
                    Enabled = true
                };
                _items.Add(newItem);
            }

            // Saves first, then re-registers so the new key takes effect straight away.
            SaveConfig();
            RegisterAllHotKeys();
        }

        public static void SetWebsiteTarget(int position, string browserPath, string name, string profile, string url, bool ignoreMissingProfile, bool enableCdp = false, int cdpPort = 9222, string cdpUserDataDir = "")
        {
            // The arguments are stored as CustomArgs, which are used when the item has no
            // WebsiteUrl.
            string args = BuildBrowserWebsiteArguments(profile, url, ignoreMissingProfile, enableCdp, cdpPort, cdpUserDataDir);
            // Existence is checked before SetSlotTarget, because that call may add a new item
            // under a different position.
            bool existed = _items.Any(x => x.Position == position);
            SetSlotTarget(position, browserPath, name, QuickKeyTargetType.BrowserWebsite, args);

            // 写入浏览器专属字段（新建的项追加在列表末尾）
            var item = existed ? _items.First(x => x.Position == position) : _items[^1];
            // A new item is found at the end of the list, where SetSlotTarget appended it. An
            // existing one is looked up by position.
            item.BrowserProfile = profile;
            item.WebsiteUrl = url;
            item.IgnoreMissingProfile = ignoreMissingProfile;
            item.EnableCdp = enableCdp;
            item.CdpPort = cdpPort;
            item.CdpUserDataDir = cdpUserDataDir;
            // The first save inside SetSlotTarget lacks these browser fields, so a second save is
            // needed to store them.
            SaveConfig(); // 第二次写盘，补全浏览器字段
        }

        // 解绑快捷槽位
        public static void ClearSlot(int position)
        {
            // Nothing happens, and nothing is saved, when no item holds the position.
            var item = _items.FirstOrDefault(x => x.Position == position);
            if (item != null)
            {
                // Fixed slots 1 to 9 keep their Alt+N key and enabled state while target data is
                // blanked. Any other position is removed from the list.
                if (position >= 1 && position <= 9)
                {
                    // 固定 1~9 快捷位：保留数据结构，清空路径和名称，保留 Alt+数字 快捷键
                    item.TargetPath = "";
                    item.DisplayName = "";
                    item.CustomArgs = "";
                    item.BrowserProfile = "";
                    item.WebsiteUrl = "";
                    // The Quick Direct binding is cleared as well, so the emptied slot does not
                    // stay bound to a Quick Direct slot.
                    item.QuickDirectSlot = 0; // 同步清除闪切位绑定
                }
                else
                {
                    // 游离独立任务栏位（Position < 0）彻底从列表删除
                    _items.Remove(item);
                }

                // Saved and re-registered so the emptied or removed slot's hotkey is released.
                SaveConfig();
                RegisterAllHotKeys();
            }
        }

        // 栏内拖拽互换
        public static void SwapSlots(int posA, int posB)
        {
            // Swapping a position with itself, or two empty positions, returns without saving.
            if (posA == posB) return;

            var itemA = _items.FirstOrDefault(x => x.Position == posA);
            var itemB = _items.FirstOrDefault(x => x.Position == posB);

            if (itemA == null && itemB == null) return;

            // When both exist, only targets, names, types, arguments and browser and CDP fields
            // trade places. Positions, keys, enabled flags and Quick Direct bindings stay with
            // their slots.
            if (itemA != null && itemB != null)
            {
                // 互换目标、名称及参数
                (itemA.TargetPath, itemB.TargetPath) = (itemB.TargetPath, itemA.TargetPath);
                (itemA.DisplayName, itemB.DisplayName) = (itemB.DisplayName, itemA.DisplayName);
                (itemA.TargetType, itemB.TargetType) = (itemB.TargetType, itemA.TargetType);
                (itemA.CustomArgs, itemB.CustomArgs) = (itemB.CustomArgs, itemA.CustomArgs);
                (itemA.BrowserProfile, itemB.BrowserProfile) = (itemB.BrowserProfile, itemA.BrowserProfile);
                (itemA.WebsiteUrl, itemB.WebsiteUrl) = (itemB.WebsiteUrl, itemA.WebsiteUrl);
                (itemA.IgnoreMissingProfile, itemB.IgnoreMissingProfile) = (itemB.IgnoreMissingProfile, itemA.IgnoreMissingProfile);
                // 浏览器 CDP 配置同步互换
                (itemA.EnableCdp, itemB.EnableCdp) = (itemB.EnableCdp, itemA.EnableCdp);
                (itemA.CdpPort, itemB.CdpPort) = (itemB.CdpPort, itemA.CdpPort);
                (itemA.CdpUserDataDir, itemB.CdpUserDataDir) = (itemB.CdpUserDataDir, itemA.CdpUserDataDir);
            }
            else if (itemA != null && itemB == null)
            {
                // When only one exists, that item moves to the other position. Moving into 1 to 9
                // gives it Alt+N there; moving elsewhere keeps its current key.
                itemA.Position = posB;
                if (posB >= 1 && posB <= 9)
                {
                    itemA.KeyLabel = $"Alt+{posB}";
                    itemA.Modifiers = Native.Win32.MOD_ALT;
                    itemA.VirtualKey = (uint)('0' + posB);
                }
            }
            else if (itemA == null && itemB != null)
            {
                itemB.Position = posA;
                if (posA >= 1 && posA <= 9)
                {
                    itemB.KeyLabel = $"Alt+{posA}";
                    itemB.Modifiers = Native.Win32.MOD_ALT;
                    itemB.VirtualKey = (uint)('0' + posA);
                }
            }

            // Saved and re-registered even when only a position changed, so the keys follow the
            // new layout.
            SaveConfig();
            RegisterAllHotKeys();
        }

        // ═══════════════════════════════════════════════════════════
        //  快捷卡片槽位（设置中心 1~9 卡片 / 拖放）— 槽位号 = -Position
        // ═══════════════════════════════════════════════════════════

        /// <summary>按卡片槽位号（-Position）绑定目标；目标串可带 folder:// 前缀，网址按网址、已有文件夹按文件夹，其余按应用。</summary>
        public static void SetQuickSlot(int quickSlot, string target, string? name = null)
        {
            // Card number n maps to position -n. Example: card 3 becomes position -3, which
            // SetSlotTarget keeps as it is negative.
            var (path, type) = ParseQuickTarget(target);
            SetSlotTarget(-quickSlot, path, name ?? "", type);
        }

        /// <summary>两张卡片互换（槽位号同上）。</summary>
        public static void SwapQuickSlots(int quickSlotA, int quickSlotB) => SwapSlots(-quickSlotA, -quickSlotB);

        /// <summary>解除卡片绑定（槽位号同上）：固定位清空保留 Alt+N，游离位删除。</summary>
        public static void RemoveQuickSlot(int quickSlot) => ClearSlot(-quickSlot);

        /// <summary>卡片拖放 / 选择得到的目标串 → (路径, 类型)。</summary>
        internal static (string Path, QuickKeyTargetType Type) ParseQuickTarget(string target)
        {
            target = (target ?? "").Trim();
            if (target.StartsWith("folder://", StringComparison.OrdinalIgnoreCase))
                return (target.Substring("folder://".Length), QuickKeyTargetType.Folder);
            if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return (target, QuickKeyTargetType.Url);
            // The folder check uses the disk at call time, so a path to a folder that does not
            // exist yet is typed Application.
            return (target, Directory.Exists(target) ? QuickKeyTargetType.Folder : QuickKeyTargetType.Application);
        }

        /// <summary>直接更新快捷槽位的快捷键，供列表输入框级的捕获按键使用</summary>
        public static void UpdateSlotHotKey(int position, string keyLabel, uint modifiers, uint virtualKey)
        {
            // The key is stored without any conflict check; the registration that follows marks
            // duplicates as conflicted.
            var item = _items.FirstOrDefault(x => x.Position == position);
            if (item != null)
            {
                item.KeyLabel = keyLabel;
                item.Modifiers = modifiers;
                item.VirtualKey = virtualKey;
                SaveConfig();
                RegisterAllHotKeys();
            }
        }

        /// <summary>查找占用同一快捷键组合的冲突项</summary>
        public static QuickKeyItem? FindConflictingItem(int currentPosition, uint modifiers, uint virtualKey)
        {
            // A zero key cannot conflict. Only enabled items with a target and the exact same
            // modifiers and key count, excluding the given position.
            if (virtualKey == 0) return null;
            return _items.FirstOrDefault(x =>
                x.Position != currentPosition &&
                x.Enabled &&
                x.Modifiers == modifiers &&
                x.VirtualKey == virtualKey &&
                !string.IsNullOrWhiteSpace(x.TargetPath));
        }

        // ═══════════════════════════════════════════════════════════
        //  Quick Direct（天才猫咪专属）— 4 个闪切位
        // ═══════════════════════════════════════════════════════════

        /// 获取 Quick Direct 的 4 个块位，优先读取已绑定的，如果都没有绑定则自动从前 4 个已配置目标的任务填充。
        public static List<QuickKeyItem> GetQuickDirectItems()
        {
            // The list always holds four entries, with null for unbound slots. The null-forgiving
            // operator only silences the compiler warning.
            var results = new List<QuickKeyItem>(4);
            for (int slot = 1; slot <= 4; slot++)
            {
                var item = _items.FirstOrDefault(x => x.QuickDirectSlot == slot && x.Enabled && !string.IsNullOrWhiteSpace(x.TargetPath));
                results.Add(item!);
            }

            // 自动适配：如果任何闪切位均未绑定，尝试从前 4 个已配置目标的任务自动填充
            if (results.All(x => x == null) && !_items.Any(x => x.QuickDirectSlot == -1))
            {
                // Runs only when no slot is bound and no item carries the -1 "cleared by hand"
                // marker. The first four enabled items with targets, in list order, are bound to
                // slots 1 to 4 and saved.
                var floatingItems = _items.Where(x => x.Enabled && !string.IsNullOrWhiteSpace(x.TargetPath)).Take(4).ToList();
                bool hasChange = false;
                for (int j = 0; j < 4; j++)
                {
                    if (j < floatingItems.Count)
                    {
                        floatingItems[j].QuickDirectSlot = j + 1;
                        results[j] = floatingItems[j];
                        hasChange = true;
                    }
                }
                if (hasChange) SaveConfig();
            }

            return results;
        }

        /// 绑定一个任务栏位到 Quick Direct 位（保证 1-4 绝对唯一，一位只放一家）
        public static void SetQuickDirectSlot(int slotIndex, QuickKeyItem item)
        {
            // Slot indexes outside 1 to 4 are ignored.
            if (slotIndex < 1 || slotIndex > 4) return;

            // 先清除“已手动清空”标识
            foreach (var old in _items.Where(x => x.QuickDirectSlot == -1))
                old.QuickDirectSlot = 0;

            // 先清除同槽位上已有的绑定
            foreach (var old in _items)
            {
                // Another item in the same slot is unbound, matched by Id, so exactly one item
                // ends up in each slot.
                if (old.QuickDirectSlot == slotIndex && old.Id != item.Id)
                    old.QuickDirectSlot = 0;
            }

            // Assigning the slot replaces any other slot this item held.
            item.QuickDirectSlot = slotIndex;
            SaveConfig();
        }

        /// 清除 Quick Direct 位的绑定（无快捷键的游离位会直接删掉）
        public static void ClearQuickDirectSlot(int slotIndex)
        {
            // Slot indexes outside 1 to 4 are ignored.
            if (slotIndex < 1 || slotIndex > 4) return;

            bool changed = false;
            // Iterates over a copy because matching items may be removed from _items inside the
            // loop.
            foreach (var item in _items.ToList())
            {
                if (item.QuickDirectSlot == slotIndex)
                {
                    // A floating item with no hotkey exists only for Quick Direct, so it is
                    // deleted. Other items just lose the binding.
                    if (item.Position < 0 && item.VirtualKey == 0)
                    {
                        _items.Remove(item);
                    }
                    else
                    {
                        item.QuickDirectSlot = 0;
                    }
                    changed = true;
                }
            }

            if (changed)
            {
                // When the last binding is cleared, fixed slot 1 gets -1 as a marker, so
                // GetQuickDirectItems does not auto-fill again.
                if (!_items.Any(x => x.QuickDirectSlot >= 1 && x.QuickDirectSlot <= 4))
                {
                    var firstFixed = _items.FirstOrDefault(x => x.Position == 1);
                    if (firstFixed != null) firstFixed.QuickDirectSlot = -1;
                }
                SaveConfig();
            }
        }

        /// 将固定槽位 1~4 依次绑定到闪切位 1~4
        public static void SyncQuickDirectWithFixed1To4()
        {
            // Every binding is cleared first, including the -1 marker, then fixed positions 1 to 4
            // are bound to slots 1 to 4 in order.
            foreach (var item in _items)
                item.QuickDirectSlot = 0;

            for (int i = 1; i <= 4; i++)
            {
                var fixedItem = _items.FirstOrDefault(x => x.Position == i);
                if (fixedItem != null)
                    fixedItem.QuickDirectSlot = i;
            }

            SaveConfig();
        }

        /// 直接为 Quick Direct 位设置目标（覆盖旧游离项，若旧项有快捷键则不覆盖）
        public static QuickKeyItem SetQuickDirectTarget(int slotIndex, string targetPath, string name,
            QuickKeyTargetType type, string args = "")
        {
            // Out-of-range slot indexes fall back to slot 1 rather than being rejected.
            if (slotIndex < 1 || slotIndex > 4) slotIndex = 1;

            // 先清除“已手动清空”标识
            foreach (var old in _items.Where(x => x.QuickDirectSlot == -1))
                old.QuickDirectSlot = 0;

            // 找到该位上已有的绑定项
            var existing = _items.FirstOrDefault(x => x.QuickDirectSlot == slotIndex);

            // 如果该位上已经绑定了带快捷键的项，则不覆盖它（防止误伤原本在快捷键列表里的固定 Alt+X）
            if (existing != null && existing.VirtualKey != 0)
            {
                // An item with a hotkey in this slot is unbound rather than overwritten, so its
                // Alt+N target survives and a new floating item takes the slot.
                existing.QuickDirectSlot = 0; // 取消当前栏位绑定关系
                existing = null;
            }

            // 没有既有项，新建游离项
            if (existing == null)
            {
                // The new item goes one below the lowest negative position, with no key, so it
                // takes no part in registration.
                int newPos = _items.Where(x => x.Position < 0).Select(x => x.Position).DefaultIfEmpty(0).Min() - 1;
                existing = new QuickKeyItem
                {
                    Position = newPos,
                    QuickDirectSlot = slotIndex,
                    KeyLabel = "",
                    Modifiers = 0,
                    VirtualKey = 0,
                    Enabled = true
                };
                // The item is only appended here; sorting happens the next time
                // EnsureFixedSlotsExist runs.
                _items.Add(existing);
            }

            // 填充目标
            existing.TargetPath = targetPath;
            existing.DisplayName = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(targetPath) : name;
            existing.TargetType = type;
            existing.CustomArgs = args;
            // The binding is set again because a reused item already holds it and a new one was
            // built with it; both paths end with the same slot.
            existing.QuickDirectSlot = slotIndex;

            SaveConfig();
            return existing;
        }
    }
}
