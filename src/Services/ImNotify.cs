/*
 * Turns taskbar-flash signals from a fixed set of messaging apps into one pending-reply entry per
 * app, and drops the entry once the user turns to that app. ImProbe registers a shell-hook window,
 * resolves each window to its process and a display name (cached per process id), and raises flash
 * or activation events. ImNotify subscribes to these in Start, debounces flashes per app and keeps
 * the records in a static dictionary with no locking. Tick must be called periodically to drop
 * entries whose app is in front or has been switched off in settings. Open, RemindLater and Mute
 * are user actions that each end by removing the entry.
 */
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.UI.Nest;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 收信通知：微信/QQ/钉钉闪图标 → 记一条「待响应」。
/// 没有任何角标/未读 API 可读，所以用闪烁当信号，源头防闪烁风暴。
/// </summary>
internal sealed record ImPending(string App, string ExePath, nint Hwnd, DateTime FirstAt, DateTime LastAt, int Bursts);

internal static class ImNotify
{
    /// <summary>
    /// Keyed by display name, so a repeat flash replaces the app's record instead of adding a
    /// second one.
    /// </summary>
    private static readonly Dictionary<string, ImPending> _p = new();
    /// <summary>
    /// Last flash time per app in TickCount64 milliseconds, written on every flash, including ones
    /// that are then ignored.
    /// </summary>
    private static readonly Dictionary<string, long> _lastFlash = new();
    /// <summary>
    /// Guards Start so the probe handlers are subscribed only once.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Time of the last Tick that did work, used to throttle it to one pass per 400 ms.
    /// </summary>
    private static long _tickAt;

    /// <summary>新增一条待响应时触发</summary>
    public static event Action<ImPending>? Arrived;

    /// <summary>
    /// Returns a fresh list sorted with the newest LastAt first, so callers can keep it while
    /// entries are cleared.
    /// </summary>
    public static IReadOnlyList<ImPending> Pending
        => _p.Values.OrderByDescending(x => x.LastAt).ToList();

    public static void Start()
    {
        if (_started) return;
        _started = true;
        ImProbe.Flashed += OnFlash;
        // An activation event clears the app's entry at once, without waiting for the next Tick.
        ImProbe.Activated += (app, _) => Clear(app, "activated");
        ImProbe.Start();
    }

    private static void OnFlash(string app, nint hwnd)
    {
        var now = Environment.TickCount64;
        // Example: flashes at 0 s, 3 s and 8 s make only the first one hot, because each gap (3000
        // ms, then 5000 ms) is measured from the previous flash, not from the first.
        var hot = !_lastFlash.TryGetValue(app, out var prev) || now - prev > 6000; // 这个 App 刚安静超过6s才算热起来
        // Stored before the checks below, so a continuous flash storm keeps extending the quiet
        // window even while it is being ignored.
        _lastFlash[app] = now;
        if (!hot) return;
        if (!IslandSettings.ImNotify || !IslandSettings.ImAppOn(app)) return;
        // A flash from the app already in front is dropped, and no entry is made for it.
        if (ImProbe.ForegroundApp() == app) return; // 眼睛本来就盯着它，不打扰

        var t = DateTime.Now;
        // Empty when the process path could not be read.
        var exe = ImProbe.ExePathOf(hwnd);
        // A repeat keeps FirstAt, adds one to Bursts and keeps the older exe path if the new
        // lookup came back empty.
        var next = _p.TryGetValue(app, out var old)
            ? old with { Hwnd = hwnd, LastAt = t, Bursts = old.Bursts + 1, ExePath = exe.Length > 0 ? exe : old.ExePath }
            : new ImPending(app, exe, hwnd, t, t, 1);
        _p[app] = next;
        ImProbe.Log($"arrived {app} bursts={next.Bursts}");
        // Subscriber exceptions are swallowed so one failing handler cannot break the shell-hook
        // callback.
        try { Arrived?.Invoke(next); } catch { }
    }

    /// <summary>应用到了前台 → 清掉；关掉的应用也一并清掉</summary>
    public static void Tick()
    {
        var now = Environment.TickCount64;
        // Skips the work when less than 400 ms has passed since the last pass or nothing is
        // pending.
        if (now - _tickAt < 400 || _p.Count == 0) return;
        _tickAt = now;
        var fg = ImProbe.ForegroundApp();
        if (fg is not null && _p.ContainsKey(fg)) Clear(fg, "foreground");
        // With the global switch off, every entry is dropped after the foreground check.
        if (!IslandSettings.ImNotify) { _p.Clear(); return; }
        // Copies the keys first because removing from the dictionary while enumerating it would
        // throw.
        foreach (var app in _p.Keys.ToList())
            if (!IslandSettings.ImAppOn(app)) _p.Remove(app);
    }

    public static void Clear(string app, string why)
    {
        // Logs only when an entry was really removed, so clearing an absent app stays silent.
        if (_p.Remove(app)) ImProbe.Log($"clear {app} ({why})");
    }

    /// <summary>激活应用浮到前台；记的窗口句柄失效了就按 exe 路径激活</summary>
    public static void Open(string app)
    {
        if (!_p.TryGetValue(app, out var p)) return;
        // Cleared before activation, so the entry is gone even if activation throws.
        Clear(app, "open");
        try
        {
            // Uses the stored window only while it still exists and is visible, otherwise falls
            // back to launching by exe path; with neither, nothing is activated but "open" is
            // still logged.
            if (p.Hwnd != nint.Zero && IsWindow(p.Hwnd) && IsWindowVisible(p.Hwnd))
                PrireNorHotKeyManager.BringToFront(p.Hwnd);
            else if (p.ExePath.Length > 0)
                PrireNorHotKeyManager.ActivateApp(p.ExePath);
            ImProbe.Log($"open {app}");
        }
        catch (Exception e) { ImProbe.Log("open fail " + e.Message); }
    }

    /// <summary>稍后再提醒 → 写一条带提醒时间的待办贴纸</summary>
    public static void RemindLater(string app, int minutes = 20)
    {
        try
        {
            var home = NoteStore.HomeTile();
            // Without a home tile it returns early and the pending entry stays.
            if (home is null) return;
            const string N = "回复";
            var when = DateTime.Now.AddMinutes(minutes);
            // Zeroes the seconds, so 14:03:27 plus 20 minutes becomes 14:23:00; milliseconds are
            // left unchanged.
            when = when.AddSeconds(-when.Second);
            var item = new TileCustomItem
            {
                Id = Guid.NewGuid().ToString("N"),
                Title = N + app + "消息",
                CreatedAt = DateTime.UtcNow,
                Tag = "今日要事",
                PriorityColor = "#00DCA0",
                ReminderTime = when,
                ReminderEnabled = true
            };
            home.Config.Items.Add(item);
            NoteStore.Persist(item);
            // Reached only if adding and persisting did not throw; on failure the entry stays
            // pending.
            Clear(app, "remind");
            ImProbe.Log($"remind later {app} {when:HH:mm}");
        }
        catch (Exception e) { ImProbe.Log("remind fail " + e.Message); }
    }

    public static void Mute(string app)
    {
        // Turning the app off makes the ImAppOn check in OnFlash ignore its future flashes, and
        // Save persists that choice.
        IslandSettings.SetImApp(app, false);
        IslandSettings.Save();
        Clear(app, "mute");
    }

    internal static void DebugArrive(string app)
    {
        var t = DateTime.Now;
        // Skips the debounce and settings checks and overwrites any existing entry with Bursts 1.
        _p[app] = new ImPending(app, "", nint.Zero, t, t, 1);
        try { Arrived?.Invoke(_p[app]); } catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindow(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
}

/// <summary>
/// 收信通知探测：shell hook 收 HSHELL_FLASH / 窗口激活，零轮询。
/// </summary>
internal static class ImProbe
{
    /// <summary>exe(不带扩展名) → 展示名</summary>
    private static readonly Dictionary<string, string> Apps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["WeChat"] = "微信", ["Weixin"] = "微信", ["WeChatAppEx"] = "微信",
        ["QQ"] = "QQ", ["QQNT"] = "QQ", ["TIM"] = "QQ",
        ["DingTalk"] = "钉钉", ["DingtalkLauncher"] = "钉钉",
        ["WXWork"] = "企业微信",
        ["Feishu"] = "飞书", ["Lark"] = "飞书"
    };

    /// <summary>
    /// Display names, the same values the exe map above produces; several exe names map to one
    /// name, so they share one pending entry.
    /// </summary>
    public static readonly string[] AppNames = { "微信", "QQ", "钉钉", "企业微信", "飞书" };
    /// <summary>
    /// Process id to lookup result, reused for 600000 ms (10 minutes).
    /// </summary>
    private static readonly Dictionary<uint, ProcInfo> _procs = new();
    /// <summary>
    /// Last log time per key; the G, F and A prefixes throttle assistant flashes, flashes and
    /// activations separately.
    /// </summary>
    private static readonly Dictionary<string, long> _logAt = new();
    private static HookWindow? _win;

    /// <summary>收信应用闪烁任务栏图标</summary>
    public static event Action<string, nint>? Flashed;
    /// <summary>有应用浮到前台</summary>
    public static event Action<string, nint>? Activated;

    /// <summary>AI 助手(Claude/ChatGPT/Antigravity)窗口闪烁</summary>
    public static event Action<string, nint>? AgentFlashed;

    /// <summary>
    /// Exe names whose flashes go to AgentFlashed instead of the pending list.
    /// </summary>
    private static readonly Dictionary<string, string> AgentApps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["claude"] = "Claude",
        ["ChatGPT"] = "ChatGPT",
        ["Antigravity"] = "Antigravity",
    };

    public static void Start()
    {
        // If the constructor threw, _win stays null and a later Start tries again.
        if (_win is not null) return;
        try
        {
            _win = new HookWindow();
            Log("probe start (shell hook " + (_win.Ok ? "ok" : "FAILED") + ")");
        }
        catch (Exception e) { Log("probe start failed " + e.Message); }
    }

    private sealed record ProcInfo(string Exe, string? App, string Path, long At);

    /// <summary>窗口 → 进程（exe 名 + 展示名 + 完整路径）；查不到路径就退回进程名</summary>
    private static ProcInfo? Info(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return null;
        GetWindowThreadProcessId(hwnd, out var pid);
        // Windows of this process, or with no resolvable process id, are ignored.
        if (pid == 0 || pid == Environment.ProcessId) return null;
        var now = Environment.TickCount64;
        if (_procs.TryGetValue(pid, out var c) && now - c.At < 600_000) return c;
        var exe = "";
        var path = "";
        try
        {
            var h = OpenProcess(0x1000, false, pid);
            if (h != 0)
            {
                try
                {
                    var sb = new System.Text.StringBuilder(1024);
                    // Passed in as the buffer capacity and returned as the number of characters
                    // written.
                    var n = sb.Capacity;
                    if (QueryFullProcessImageName(h, 0, sb, ref n)) path = sb.ToString();
                }
                finally { CloseHandle(h); }
            }
            exe = path.Length > 0 ? System.IO.Path.GetFileNameWithoutExtension(path) : "";
            // Falls back to the process name when the full path is unavailable; an exe name that
            // is not in the map leaves App null.
            if (exe.Length == 0)
                using (var p = System.Diagnostics.Process.GetProcessById((int)pid)) exe = p.ProcessName;
        }
        catch { }
        // The whole cache is wiped once it exceeds 200 entries, rather than evicting single ones.
        if (_procs.Count > 200) _procs.Clear();
        // Failed lookups are cached too, so they are retried only after the 10-minute expiry.
        c = new ProcInfo(exe, Apps.TryGetValue(exe, out var app) ? app : null, path, now);
        _procs[pid] = c;
        return c;
    }

    internal static string? AppOf(nint hwnd) => Info(hwnd)?.App;
    internal static string ExePathOf(nint hwnd) => Info(hwnd)?.Path ?? "";
    internal static string? ForegroundApp() => AppOf(GetForegroundWindow());

    private static void OnShell(int code, nint hwnd)
    {
        // Only these three shell codes are handled; 0x8006 is treated as a flash and the other two
        // as activation.
        if (code is not 4 and not 0x8004 and not 0x8006) return;
        var info = Info(hwnd);
        // 不是收信应用但属于 AI 助手的闪烁，单独发信号
        if (info is not null && info.App is null && code == 0x8006
            && AgentApps.TryGetValue(info.Exe, out var agent))
        {
            var k = "G" + agent;
            var now = Environment.TickCount64;
            // Logs at most once per 5 s per key, and the timestamp is renewed on every event, so
            // events arriving every 2 s are logged only once.
            if (!_logAt.TryGetValue(k, out var t0) || now - t0 > 5000)
                Log($"shell FLASH agent={agent} exe={info.Exe} visible={IsWindowVisible(hwnd)} minimized={IsIconic(hwnd)}");
            _logAt[k] = now;
            try { AgentFlashed?.Invoke(agent, hwnd); } catch (Exception e) { Log("agent handler fail " + e.Message); }
            // Assistant flashes return here and never reach Flashed.
            return;
        }
        var app = info?.App;
        // Windows of apps outside the map are dropped.
        if (app is null) return;
        var flash = code == 0x8006;
        var key = (flash ? "F" : "A") + app;
        var nowT = Environment.TickCount64;
        if (!_logAt.TryGetValue(key, out var t) || nowT - t > 5000)
        {
            var v = IsWindowVisible(hwnd);
            var m = IsIconic(hwnd);
            Log($"shell {(flash ? "FLASH" : "ACTIVATED")} app={app} exe={info!.Exe} visible={v} minimized={m}");
        }
        _logAt[key] = nowT;
        try { if (flash) Flashed?.Invoke(app, hwnd); else Activated?.Invoke(app, hwnd); }
        catch (Exception ex) { Log("handler fail " + ex.Message); }
    }

    internal static void Log(string s)
    {
        try
        {
            // Opens and appends to the file on every call; any I/O failure is swallowed so logging
            // never throws.
            System.IO.File.AppendAllText(System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenithWorkspace", "im_probe.log"),
                DateTime.Now.ToString("MM-dd HH:mm:ss.fff ") + s + Environment.NewLine);
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool RegisterShellHookWindow(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern uint RegisterWindowMessage(string s);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsWindowVisible(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool IsIconic(nint h);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool CloseHandle(nint h);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint h, int flags, System.Text.StringBuilder sb, ref int size);

    private sealed class HookWindow : NativeWindow
    {
        private readonly uint _msg;
        public bool Ok { get; }
        public HookWindow()
        {
            // First tries a window with parent -3.
            CreateHandle(new CreateParams { Caption = "PrireNorImProbe", Parent = new IntPtr(-3) });
            // Id of the message the shell hook will post; 0 means registration failed.
            _msg = RegisterWindowMessage("SHELLHOOK");
            Ok = RegisterShellHookWindow(Handle);
            // If hooking that window fails, recreates it as a top-level tool window and tries
            // again; Ok records the final result.
            if (!Ok)
            {
                DestroyHandle();
                CreateHandle(new CreateParams { Caption = "PrireNorImProbe", Style = 0, ExStyle = 0x80 }); // WS_EX_TOOLWINDOW
                Ok = RegisterShellHookWindow(Handle);
            }
        }
        protected override void WndProc(ref Message m)
        {
            if (_msg != 0 && m.Msg == _msg)
                ImProbe.OnShell(m.WParam.ToInt32(), m.LParam);
            base.WndProc(ref m);
        }
    }
}
