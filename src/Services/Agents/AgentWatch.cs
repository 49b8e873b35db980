/*
 * Connects the UI-free AgentCore to Windows and to the rest of the app. Init builds a hidden
 * Control whose handle lets Post run hook events, UIA samples and user actions on the UI thread.
 * It also gives the core its Win32 lookups and mute rule as delegates, forwards core events
 * outward, and starts the flash probe, the hook server, the UIA poller and a 500 ms tick. User
 * actions such as mute or UIA toggles change AgentSettings and save them at once. The class also
 * wraps Claude Code hook install and status, with a debug override, and holds a rotating log, a
 * self-test and a full end-to-end fake run.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>
/// 读取侧的外壳。<b>所有状态机逻辑在 AgentCore，那里是无 UI 的</b>，能被测试直接调；这里只剩：
/// 把各来源的调用整到 UI 线程、拿前台窗口句柄/PID/EXE、Control.Invoke 到 UI 线程发事件。
/// </summary>
internal static class AgentWatch
{
    public static readonly string[] AppNames = ["Claude Code", "Claude", "ChatGPT", "Antigravity"];

    /// <summary>
    /// The single state machine; card state lives here, and this class only feeds it inputs and
    /// reads from it.
    /// </summary>
    private static readonly AgentCore _core = new();
    /// <summary>
    /// Keyed by exe path without regard to case; a failed extraction is cached as null so it is not
    /// retried.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _icons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _logLk = new();
    private static Control? _ui;
    private static System.Windows.Forms.Timer? _tick;
    private static bool _inited;
    /// <summary>
    /// When set, GetHookStatus, InstallClaudeCode and UninstallClaudeCode report this fake state
    /// and touch no files.
    /// </summary>
    private static (bool, DateTime?)? _dbgHook;   // 调试假状态
    /// <summary>
    /// Starts at MinValue so the first hook after startup is always written to disk.
    /// </summary>
    private static DateTime _lastHookSaved = DateTime.MinValue;
    /// <summary>
    /// Updated on every hook, unlike the persisted time, which is throttled; GetHookStatus prefers
    /// this value.
    /// </summary>
    private static DateTime? _lastHook;

    public static event Action<AgentInfo>? Changed;
    public static event Action<AgentInfo>? Completed;
    public static event Action<string>? Removed;
    public static IReadOnlyList<AgentInfo> All => _core.All;
    public static AgentInfo? Get(string key) => _core.Get(key);

    // ---------------- 生命周期 ----------------

    public static void Init()
    {
        // The flag is set before the try block, so a failed Init is not retried by a later call.
        if (_inited) return;
        _inited = true;
        try
        {
            _ui = new Control();
            // Reading Handle forces the window handle to be created on the calling thread, which
            // ties Post's marshalling to that thread; Init therefore has to run on the UI thread.
            _ = _ui.Handle;
            // Foreground/PidOf/ExeOf/Alive/Muted 整成可赋值委托 —— core 不直接依赖任何 P/Invoke。
            _core.Foreground = GetForegroundWindow;
            _core.PidOf = h => { GetWindowThreadProcessId(h, out uint p); return p; };
            // An empty path from the probe becomes null for the core.
            _core.ExeOf = h => { var e = ImProbe.ExePathOf(h); return e.Length > 0 ? e : null; };
            _core.Alive = IsWindow;
            // When the feature is disabled as a whole, every app counts as muted.
            _core.Muted = app => !AgentSettings.Enabled || AgentSettings.IsMuted(app);
            _core.Log = Log;
            // Each forwarder catches and logs exceptions from subscribers, so a failing handler
            // does not throw back into the core.
            _core.Changed += i => { try { Changed?.Invoke(i); } catch (Exception e) { Log("Changed handler fail " + e.GetType().Name); } };
            _core.Completed += i => { try { Completed?.Invoke(i); } catch (Exception e) { Log("Completed handler fail " + e.GetType().Name); } };
            _core.Removed += k => { try { Removed?.Invoke(k); } catch (Exception e) { Log("Removed handler fail " + e.GetType().Name); } };
            // The probe's exe lookup is passed through when it is non-empty and as null otherwise.
            ImProbe.AgentFlashed += (app, hwnd) => _core.ApplyFlash(app, hwnd, ImProbe.ExePathOf(hwnd) is { Length: > 0 } e ? e : null!);
            ImProbe.Start();
            AgentHookServer.Start();
            AgentPoller.OnSample += OnUiaSample;
            AgentPoller.Ensure();
            // A WinForms timer ticks on the UI thread, so _core.Tick runs every 500 ms without
            // needing Post.
            _tick = new System.Windows.Forms.Timer { Interval = 500 };
            _tick.Tick += (_, _) => { try { _core.Tick(); } catch (Exception e) { Log("tick fail " + e.GetType().Name); } };
            _tick.Start();
            Log($"init ok (listen port {AgentHookServer.Port}, uia apps [{string.Join(",", AgentSettings.UiaApps)}])");
        }
        catch (Exception e) { Log("init fail " + e.GetType().Name + " " + e.Message); }
    }

    private static void Post(Action a)
    {
        var c = _ui;
        // Before Init or after the control is gone, actions are silently dropped.
        if (c is null || c.IsDisposed || !c.IsHandleCreated) return;
        // Runs inline when already on the UI thread; otherwise it is queued with BeginInvoke, and
        // the caller does not wait.
        try { if (c.InvokeRequired) c.BeginInvoke(a); else a(); } catch { }
    }

    internal static void OnHook(HookEvent ev, nint fg)
    {
        Post(() =>
        {
            // 收到一次就记，节流到每 30 秒写一次盘（不是每条都写）
            var now = DateTime.Now;
            // Example: hooks at 0 s, 10 s and 31 s save at 0 s (MinValue start) and at 31 s, but
            // skip 10 s.
            if (now - _lastHookSaved > TimeSpan.FromSeconds(30))
            {
                _lastHookSaved = now;
                AgentSettings.SetLastHook(now);
                AgentSettings.Save();
            }
            _lastHook = now;
            _core.ApplyHook(ev, fg);
        });
    }

    private static void OnUiaSample(UiaSample s)
    {
        Post(() =>
        {
            // A missing app removes its cards; a present but unreadable sample leaves the current
            // state unchanged.
            if (!s.Present) { _core.AppGone(s.App); return; }
            if (!s.Readable) return;
            // Antigravity 的窗口标题第一段当卡片的副标题
            var ws = s.App == "Antigravity" ? WorkspaceOf(s.Title) : null;
            _core.ApplyDesktop(s.App, s.Working, s.Hwnd, s.ExePath, ws);
        });
    }

    /// <summary>标题里 " - " 前的第一段；为空或就是 "Antigravity" 时返回 null，超过 40 字截断。</summary>
    internal static string? WorkspaceOf(string? title)
    {
        if (string.IsNullOrWhiteSpace(title)) return null;
        // For example, "MyProj - Antigravity" gives "MyProj", a title of just "Antigravity" gives
        // null, and a 50-character first segment is cut to 40.
        return title.Split(" - ")[0].Trim() is { Length: > 0 } s && !s.Equals("Antigravity", StringComparison.OrdinalIgnoreCase) ? (s.Length <= 40 ? s : s[..40]) : null;
    }

    // ---------------- 外部动作 ----------------

    public static void Clear(string key) => Post(() => _core.Remove(key));

    /// <summary>跳到那个会话所在的窗口。进程死了就静默忽略（卡片本来也该消失了）。</summary>
    public static void Open(string key) => Post(() =>
    {
        var i = _core.Get(key);
        if (i is null) return;
        try
        {
            // Prefers the session's still-valid window; otherwise it activates the app by exe
            // path, except for claude-code keys.
            if (i.Hwnd != IntPtr.Zero && IsWindow(i.Hwnd)) PrireNorHotKeyManager.BringToFront(i.Hwnd);
            else if (!string.IsNullOrEmpty(i.ExePath) && !key.StartsWith("claude-code:", StringComparison.Ordinal)) PrireNorHotKeyManager.ActivateApp(i.ExePath);
            // Logs only the key prefix before the first colon.
            Log("open " + key.Split(':')[0]);
        }
        catch (Exception e) { Log("open fail " + e.GetType().Name); }
        // The session is marked seen even when activation threw.
        _core.MarkSeen(key);
    });

    public static bool IsMuted(string app) => AgentSettings.IsMuted(app);
    /// <summary>
    /// Muting also drops the app's current cards; Unmute only clears the flag.
    /// </summary>
    public static void Mute(string app) { AgentSettings.SetMuted(app, true); AgentSettings.Save(); Post(() => _core.RemoveApp(app)); }
    public static void Unmute(string app) { AgentSettings.SetMuted(app, false); AgentSettings.Save(); }
    public static bool Enabled { get => AgentSettings.Enabled; set { AgentSettings.Enabled = value; AgentSettings.Save(); } }
    public static void Save() => AgentSettings.Save();
    /// <summary>
    /// Ensure runs after the save, so the poller sees the updated app list.
    /// </summary>
    public static void SetUia(string app, bool on) { AgentSettings.SetUia(app, on); AgentSettings.Save(); AgentPoller.Ensure(); Log("uia " + app + " " + (on ? "on" : "off")); }

    public static Bitmap? IconFor(string exePath)
    {
        if (string.IsNullOrEmpty(exePath)) return null;
        if (_icons.TryGetValue(exePath, out var b)) return b;
        try { using var ic = Icon.ExtractAssociatedIcon(exePath); b = ic?.ToBitmap(); } catch { b = null; }
        // Once the cache grows past 40 entries it is emptied completely before the new entry is
        // added.
        if (_icons.Count > 40) _icons.Clear();
        return _icons[exePath] = b;
    }

    /// <summary>"ToolName: detail"（冒号前是不含冒号的词元，其余整段当文字）拆开。</summary>
    public static bool TryParseAsk(string ask, out string tool, out string detail)
    {
        tool = detail = "";
        if (string.IsNullOrEmpty(ask)) return false;
        var i = ask.IndexOf(": ", StringComparison.Ordinal);
        // i <= 0 rejects a missing separator (-1) and an empty tool name, and i > 41 caps the name
        // at 41 characters. For example, "Bash: npm test" gives tool "Bash" and detail "npm test",
        // while "run it: x" fails on the space.
        if (i <= 0 || i > 41) return false;
        var t = ask[..i];
        if (t.Any(ch => !(char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_'))) return false;
        tool = t; detail = ask[(i + 2)..];
        return true;
    }

    // ---------------- Claude Code 钩子接入 ----------------

    public static HookStatus GetHookStatus()
    {
        // Debug state reports port 53691 as configured and uses the live listen port when there is
        // one.
        if (_dbgHook is { } d)
            return new HookStatus(d.Item1, 53691, d.Item2, AgentHookServer.Port > 0 ? AgentHookServer.Port : 53691, null, true);
        var (ok, port) = ClaudeCodeHooks.ReadStatus();
        // Falls back to the persisted hook time, so a hook from an earlier run is still shown
        // after a restart.
        return new HookStatus(ok > 0, port, _lastHook ?? AgentSettings.LastHook, AgentHookServer.Port, AgentHookServer.Error, ClaudeCodeHooks.HasGitBash());
    }

    public static (bool ok, string Message) InstallClaudeCode()
    {
        if (_dbgHook is not null) return (true, "（调试：假状态，没有改任何文件）");
        // Port 0 means the hook server never started listening.
        if (AgentHookServer.Port == 0) return (false, "本机接口没能启动（端口 53691–53695 都被占用），先处理端口再接入");
        return ClaudeCodeHooks.Install(AgentHookServer.Port);
    }

    public static (bool ok, string Message) UninstallClaudeCode()
    {
        if (_dbgHook is not null) return (true, "（调试：假状态，没有改任何文件）");
        return ClaudeCodeHooks.Uninstall();
    }

    /// <summary>刚接入成功：岛上闪一句，告诉用户从哪一刻起生效。</summary>
    public static void FlashHook()
    {
        Log("hook flash port=" + AgentHookServer.Port);
        VelteRix.Prototype.UI.Nest.NestTopHandle.ExtToast("Claude Code 已接入 · 新开的会话会在岛上显示状态");
    }

    /// <summary>
    /// Passing null for installed clears the debug override.
    /// </summary>
    internal static void DebugSetHook(bool? installed, DateTime? last) => _dbgHook = installed is { } v ? (v, last) : null;

    // ---------------- 自检 ----------------

    internal static void Log(string s)
    {
        try
        {
            lock (_logLk)
            {
                Directory.CreateDirectory(ConfigurationService.ConfigDir);
                var p = Path.Combine(ConfigurationService.ConfigDir, "agent_watch.log");
                // Beyond 512 KB the log is renamed to .old, overwriting any previous one, so at
                // most two files exist.
                try { if (File.Exists(p) && new FileInfo(p).Length > 512 * 1024) File.Move(p, p + ".old", true); } catch { }
                File.AppendAllText(p, DateTime.Now.ToString("MM-dd HH:mm:ss.fff ") + s + Environment.NewLine);
            }
        }
        catch { }
    }

    public static string SelfTest()
    {
        var log = new List<string>();
        int bad = 0;
        try
        {
            ClaudeCodeHooks.SelfTest(log, ref bad);
            AgentCore.SelfTest(log, ref bad);
        }
        catch (Exception e)
        {
            log.Add("FAIL exception " + e.GetType().Name + " " + e.Message);
            bad++;
        }
        // total counts the lines written by both self-tests, before the summary line is added.
        int total = log.Count;
        log.Add(bad == 0 ? $"ALL PASS ({total} checks)" : $"{bad} FAILED of {total}");
        return string.Join(Environment.NewLine, log);
    }

    internal static void DebugTest(string what)
    {
        // The fake run goes to the thread pool because it sleeps and calls Invoke synchronously on
        // the UI thread. "poll:App:on" or "poll:App:off" toggles UIA polling for that app.
        if (what == "fake")
            System.Threading.Tasks.Task.Run(FakeRun);
        else if (what.StartsWith("poll:", StringComparison.Ordinal))
        {
            var p = what["poll:".Length..].Split(':');
            if (p.Length == 2) SetUia(p[0], p[1] == "on");
        }
    }

    /// <summary>
    /// Shows only whether a window handle is set, never its value.
    /// </summary>
    private static string State(AgentInfo? i) => i is null ? "(none)"
        : $"{i.State} sub={i.Sub} ask={i.Ask ?? "-"} hwnd={(i.Hwnd == IntPtr.Zero ? "0" : "set")}";

    // -------- Claude Code 钩子全链路假跑（调试项：真 HTTP，不读不发不落盘任何具体值）--------

    private static void FakeRun()
    {
        var sb = new System.Text.StringBuilder();
        const string key = "claude-code:zenith-fake";
        void Line(string s) { sb.AppendLine(s); Log("fake: " + s); }
        // 只读状态、永不改动任何字段
        AgentInfo? State2() { AgentInfo? r = null; try { _ui!.Invoke(new Action(() => r = _core.Get(key))); } catch { } return r; }
        int completedN = 0;
        Action<AgentInfo> onC = i => { if (i.Key == key) completedN++; };
        // Counts Completed events for the fake key only; the handler is removed again in finally.
        try { _ui!.Invoke(new Action(() => Completed += onC)); } catch { }
        try
        {
            if (AgentHookServer.Port == 0) { Line("listener not running"); return; }
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var baseUrl = $"http://127.0.0.1:{AgentHookServer.Port}/agent/claude-code/";
            var cwd = "C:\\\\fake\\\\ProjectZenith";

            int Send(string evt, string body, string ct = "application/json", string? origin = null, bool get = false)
            {
                try
                {
                    var req = new System.Net.Http.HttpRequestMessage(get ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post, baseUrl + evt);
                    if (!get) req.Content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, ct);
                    if (origin is not null) req.Headers.TryAddWithoutValidation("Origin", origin);
                    // Returns -1 on any transport failure instead of the status code.
                    return (int)http.Send(req).StatusCode;
                }
                catch (Exception) { return -1; }   // 只记状态码，不记异常里可能带的内容
            }
            string Obj(string evt, string extra = "")
                => "{\"session_id\":\"zenith-fake\",\"cwd\":\"" + cwd + "\",\"hook_event_name\":\"" + evt + "\"" + extra + "}";

            Line($"port={AgentHookServer.Port}");
            // 探针：以下每种非法输入都必须被丢掉，且之后状态全不变
            Line("GET -> " + Send("Stop", "", ct: "application/json", origin: null, get: true) + " (expect 405)");
            Line("POST text/plain -> " + Send("Stop", "{}", "text/plain") + " (expect 415)");
            Line("POST with Origin -> " + Send("Stop", "{}", "application/json", "http://evil.example") + " (expect 403)");
            Line("POST unknown event -> " + Send("Bogus", "{}") + " (expect 404)");
            Line("POST 70KB body -> " + Send("Stop", new string('x', 70000)) + " (expect 413)");
            Line("Stop before any prompt -> " + Send("Stop", Obj("Stop")) + ", state " + State(State2()) + " (expect none)");
            Line("UserPromptSubmit -> " + Send("UserPromptSubmit", Obj("UserPromptSubmit", ",\"prompt\":\"FAKE-PROMPT-DO-NOT-LOG\"")));
            // Each pause gives the server and the posted UI action time to apply before the state
            // is read back.
            System.Threading.Thread.Sleep(400);
            Line("state: " + State(State2()) + " (expect Working)");
            Line("PreToolUse -> " + Send("PreToolUse", Obj("PreToolUse", ",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"npm test\"}")));
            System.Threading.Thread.Sleep(2000);
            Line("PermissionRequest -> " + Send("PermissionRequest", Obj("PermissionRequest", ",\"tool_name\":\"Bash\",\"tool_input\":{\"command\":\"npm test -- --watch=false --token=abc123456\"}")));
            System.Threading.Thread.Sleep(400);
            Line("state: " + State(State2()) + " (expect NeedsYou, token redacted)");
            System.Threading.Thread.Sleep(2000);
            Line("PostToolUse -> " + Send("PostToolUse", Obj("PostToolUse", ",\"tool_name\":\"Bash\"")));
            System.Threading.Thread.Sleep(400);
            Line("state: " + State(State2()) + " (expect Working)");
            try { _ui!.Invoke(new Action(() => _core.DebugAdjust(key, true, 25))); } catch { }
            Line("Stop -> " + Send("Stop", Obj("Stop", ",\"last_assistant_message\":\"FAKE-REPLY-DO-NOT-LOG\"")));
            System.Threading.Thread.Sleep(400);
            Line("state: " + State(State2()) + " (expect Done), Completed events=" + completedN + " (expect 1)");
            Line("SessionEnd -> " + Send("SessionEnd", Obj("SessionEnd", ",\"reason\":\"other\"")));
            System.Threading.Thread.Sleep(400);
            Line("state: " + State(State2()) + " (expect none)");
        }
        catch (Exception ex) { Line("fake failed: " + ex.GetType().Name + " " + ex.Message); }
        finally
        {
            // The transcript is also written to agenttest_fake.txt, whether the run succeeded or
            // not.
            try { _ui!.Invoke(new Action(() => Completed -= onC)); } catch { }
            try { File.WriteAllText(Path.Combine(ConfigurationService.ConfigDir, "agenttest_fake.txt"), sb.ToString()); } catch { }
        }
    }

    // ---------------- Win32 ----------------

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    /// <summary>
    /// Used to check that a stored session window still exists before bringing it to front.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool IsWindow(nint h);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
}
