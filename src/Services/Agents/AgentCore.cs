using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>
/// Turns raw signals (Claude Code hook events, desktop-app UI checks) into a single list of agents.
///
/// The one structure underneath: group -> agent -> item. "Group" is the agent's `App`. Each entry
/// walks Working -> (Done | NeedsYou | Idle), backed off by IsForeground once per completion.
///
/// Deliberately UI-free and time-injectable: the event pump marshals results to the WinForms thread.
/// Self-tested headless through SelfTest.
/// </summary>
internal sealed class AgentCore
{
    /// <summary>
    /// Turns shorter than this don't announce completion — the user was likely still waiting on them,
    /// so saying "done" on top of that is just noise.
    /// </summary>
    public static readonly TimeSpan MinWork = TimeSpan.FromSeconds(20);
    /// <summary>Done rows disappear after this, so a day-old completion can't revive the noise.</summary>
    public static readonly TimeSpan DoneKeep = TimeSpan.FromMinutes(10);
    /// <summary>How long "Working" without any event is believed before the row falls back to Idle.</summary>
    public static readonly TimeSpan StaleWorking = TimeSpan.FromMinutes(10);

    private sealed class E
    {
        public string Key = "";
        public string App = "";
        public string? Sub;
        public AgentState State = AgentState.Idle;
        public string? ExePath;
        public string? Ask;
        public DateTime Since;
        public DateTime LastEvent;
        public DateTime? WorkStart;
        public nint Hwnd;
        public bool Desktop;
        /// <summary>
        /// Tool calls revive an Idle row only while a turn is open; Stop closes the turn.
        /// </summary>
        public bool TurnOpen;
        public int Misses;
    }

    /// <summary>
    /// Desktop chat agents' stable identity: one row per product.
    /// </summary>
    public static string DesktopKey(string app) => app switch
    {
        "Claude" => "claude-desktop",
        "ChatGPT" => "chatgpt",
        _ => "antigravity",
    };

    static AgentInfo ToInfo(E e) => new(e.Key, e.App, e.Sub, e.State, e.Since, e.WorkStart, e.Hwnd, e.ExePath, e.Ask);

    readonly Dictionary<string, E> _m = new();

    /// <summary>
    /// Events raised inside the last locked mutation, held until the lock is released, so handlers
    /// never run under _m and a handler can't re-enter a mutation that is still in progress.
    /// </summary>
    readonly List<Action> _q = new();

    void Run(Action body)
    {
        List<Action> pending;
        lock (_m)
        {
            body();
            // The queue is copied and cleared while still holding the lock, so handlers run
            // afterwards on a private snapshot and the next Run always starts with an empty queue.
            pending = new List<Action>(_q);
            _q.Clear();
        }
        foreach (var e in pending)
        {
            // A throwing handler is logged by exception type only and does not stop the remaining
            // queued events from firing.
            try { e(); } catch (Exception ex) { Log("handler fail " + ex.GetType().Name); }
        }
    }

    public event Action<AgentInfo>? Changed;
    public event Action<AgentInfo>? Completed;
    public event Action<string>? Removed;

    /// <summary>
    /// The AgentInfo snapshot is taken now, inside the lock, so a handler sees the row as this
    /// mutation left it, not as a later mutation changed it.
    /// </summary>
    void QChanged(E e) { var d = ToInfo(e); _q.Add(() => Changed?.Invoke(d)); }
    void QCompleted(E e) { var d = ToInfo(e); _q.Add(() => Completed?.Invoke(d)); }
    void QRemoved(string key) => _q.Add(() => Removed?.Invoke(key));

    public IReadOnlyList<AgentInfo> All
    {
        get
        {
            lock (_m)
            {
                var now = Now();
                return _m.Values
                    .Where(e => !Muted(e.App) && !(e.State == AgentState.Done && now - e.Since > DoneKeep))
                    .OrderByDescending(e => e.Since)
                    .Select(ToInfo)
                    .ToList();
            }
        }
    }

    public AgentInfo? Get(string key) { lock (_m) return _m.TryGetValue(key, out var e) ? ToInfo(e) : null; }

    E Make(string key, string app, bool desktop, DateTime now)
    {
        var e = new E { Key = key, App = app, Desktop = desktop, Since = now, LastEvent = now };
        _m[key] = e;
        return e;
    }

    /// <summary>
    /// Backoff rule: a desktop app is foreground when ANY of its windows is (compared by process id).
    /// Hook-based rows compare the exact window. An unknown window counts as not watching.
    /// </summary>
    bool IsForeground(E e)
    {
        var fg = Foreground();
        // An unknown foreground window or a row with no window both count as "not watching", so
        // the completion is announced.
        if (fg == IntPtr.Zero || e.Hwnd == IntPtr.Zero) return false;
        if (e.Desktop)
        {
            var p = PidOf(fg);
            var o = PidOf(e.Hwnd);
            // Pid 0 means the lookup failed, so two failed lookups never match each other.
            return p != 0 && p == o;
        }
        return fg == e.Hwnd;
    }

    /// <summary>
    /// Keeps log lines short; keys of 20 characters or fewer are logged whole.
    /// </summary>
    static string Short(string key) => key.Length <= 20 ? key : key[..20];

    // -------- Claude Code hooks --------

    public void ApplyHook(HookEvent ev, nint fg)
    {
        // The mute check runs before taking the lock, so a muted app creates no row at all.
        if (Muted("Claude Code")) return;
        // Events with an empty session id all share one "claude-code:unknown" row.
        var key = "claude-code:" + (ev.SessionId.Length > 0 ? ev.SessionId : "unknown");
        Run(() =>
        {
            var now = Now();
            _m.TryGetValue(key, out var e);

            switch (ev.Event)
            {
                case "SessionEnd":
                    if (e != null)
                    {
                        _m.Remove(key);
                        QRemoved(key);
                        Log("remove " + Short(key) + " (SessionEnd)");
                    }
                    return;
            }

            bool changed = false;
            if (e == null)
            {
                // A Stop for a session we never saw says nothing.
                if (ev.Event == "Stop") return;
                // Any first event other than Stop or SessionEnd opens a turn in Working, with the
                // turn timed from this event.
                e = Make(key, "Claude Code", false, now);
                e.TurnOpen = true;
                e.State = AgentState.Working;
                e.WorkStart = now;
                changed = true;
                Log("new " + Short(key) + " via " + ev.Event);
            }
            // LastEvent moves on every hook event, including ones that change nothing; Tick's
            // stale and expiry rules depend on it.
            e.LastEvent = now;

            // A null folder leaves the existing Sub as it was.
            var folder = ClaudeCodeHooks.LastSegment(ev.Cwd);
            if (folder != null && e.Sub != folder) { e.Sub = folder; changed = true; }

            switch (ev.Event)
            {
                case "UserPromptSubmit":
                    // Refresh the foreground-window capture each turn: a stale hwnd from an earlier
                    // window would misjudge whether the user is looking at this session.
                    if (fg != IntPtr.Zero && PidOf(fg) != OwnPid && e.Hwnd != fg)
                    {
                        // The window is taken only if it is not this program's own process, so a
                        // click in our own UI never becomes the session's window.
                        e.Hwnd = fg;
                        e.ExePath = ExeOf(fg);
                        changed = true;
                    }
                    e.TurnOpen = true;
                    // WorkStart restarts on every prompt, so MinWork measures only the latest
                    // turn.
                    e.WorkStart = now; e.Misses = 0;
                    // A Working row that still carries an Ask is also reset, so an answered
                    // request leaves no stale text on the row.
                    if (e.State != AgentState.Working || e.Ask != null)
                    {
                        e.State = AgentState.Working; e.Since = now; e.Ask = null;
                        changed = true;
                        Log("state " + Short(key) + " -> Working (prompt)");
                    }
                    break;

                case "PreToolUse":
                case "PostToolUse":
                    // The 1.5 s grace means a tool event arriving right after the row entered
                    // NeedsYou is taken as part of the same request, not as the user's answer.
                    if (e.State == AgentState.NeedsYou && now - e.Since > TimeSpan.FromSeconds(1.5))
                    {
                        // A tool call after a wait means the user answered: back to Working.
                        e.State = AgentState.Working; e.Since = now; e.Ask = null;
                        changed = true;
                        Log($"state {Short(key)} -> Working ({ev.Event} after confirm)");
                    }
                    else if (e.State == AgentState.Idle && e.TurnOpen)
                    {
                        // If UserPromptSubmit got swallowed, a tool call inside an open turn is
                        // already proof of busyness.
                        e.State = AgentState.Working; e.Since = now; e.WorkStart ??= now; e.Ask = null;
                        changed = true;
                        Log($"state {Short(key)} -> Working ({ev.Event} revive)");
                    }
                    break;

                case "PermissionRequest":
                case "Notification":
                    // Notifications such as idle_prompt are not a user wait state.
                    if (ev.Event == "Notification" && !NotifyNeedsYou(ev.NotifType)) break;
                    var ask = ClaudeCodeHooks.AskOf(ev);
                    if (e.State == AgentState.NeedsYou)
                    {
                        // A later Notification must not erase the command detail already gathered
                        // for the row.
                        if (e.Ask == null && ask != null)
                        {
                            e.Ask = ask;
                            changed = true;
                        }
                    }
                    else if (e.State != AgentState.Done)
                    {
                        e.TurnOpen = true;
                        e.Ask = ask;
                        e.Since = now;
                        // If the user is already on the session's window, the request is shown as
                        // Idle instead of NeedsYou, because the user can see it.
                        if (IsForeground(e)) { e.State = AgentState.Idle; Log($"state {Short(key)} -> Idle ({ev.Event}, foreground)"); }
                        else
                        {
                            e.State = AgentState.NeedsYou;
                            Log($"state {Short(key)} -> NeedsYou ({ev.Event} askLen={ask?.Length ?? 0})");
                        }
                        changed = true;
                    }
                    break;

                case "Stop":
                    Finish(e, now);
                    // Finish queues its own Changed, so it is cleared here to avoid sending a
                    // second Changed.
                    changed = false;
                    break;
            }

            if (changed) QChanged(e);
        });
    }

    // -------- shared completion rule --------

    /// <summary>
    /// Notifications that mean Claude is actually WAITING ON THE USER. A notification without a type
    /// counts as such; idle_prompt and other types don't. Internal+static for the self-test.
    /// </summary>
    internal static bool NotifyNeedsYou(string? type) =>
        string.IsNullOrEmpty(type)
        || (type == "permission_prompt" || type == "elicitation_dialog" || type == "elicitation_url_dialog"
                                        || type == "agent_needs_input");

    void Finish(E e, DateTime now)
    {
        // A turn with no recorded start counts as zero work and so is never announced.
        var work = e.WorkStart != null ? now - e.WorkStart.Value : TimeSpan.Zero;
        var seen = IsForeground(e);
        // Misses, Ask and TurnOpen are reset on both branches, so the next turn starts clean
        // whether or not it was seen.
        e.Misses = 0; e.Ask = null; e.TurnOpen = false; e.Since = now;
        if (seen)
        {
            // The user is already looking at it: nothing to announce.
            e.State = AgentState.Idle;
            Log($"finish {Short(e.Key)} -> Idle (foreground) work={(int)work.TotalSeconds}s");
            QChanged(e);
            return;
        }
        e.State = AgentState.Done;
        // For example, a turn of 25 s is announced and a turn of 8 s is not, with MinWork at 20 s;
        // both still end as Done.
        var announce = work >= MinWork;
        Log($"finish {Short(e.Key)} -> Done work={(int)work.TotalSeconds}s announce={announce}");
        QChanged(e);
        if (announce) QCompleted(e);
    }

    // -------- desktop apps --------

    /// <summary>
    /// Called every UIA poll: was the app's visible chat busy with the "stop generating" style
    /// control, plus whatever metadata came with it (any window's hwnd, the executable path, the
    /// folder under the title).
    /// </summary>
    public void ApplyDesktop(string app, bool working, nint hwnd, string? exe, string? sub)
    {
        if (Muted(app)) return;
        Run(() =>
        {
            var now = Now();
            var key = DesktopKey(app);
            _m.TryGetValue(key, out var e);

            if (working)
            {
                bool changed = false;
                // Antigravity rows carry no Sub; the other desktop apps get a fixed label until
                // the poll reports a folder.
                if (e == null) { e = Make(key, app, true, now); e.Sub = app == "Antigravity" ? null : "桌面版"; changed = true; }
                // WorkStart is reset only when the row enters Working, so repeated busy polls
                // during one reply keep the original start time.
                if (e.State != AgentState.Working) { e.State = AgentState.Working; e.Since = now; e.WorkStart = now; e.Ask = null; changed = true; Log("state " + key + " -> Working (uia)"); }
                // Any busy poll clears the miss count, so two misses must be consecutive.
                e.Misses = 0;
                e.LastEvent = now;
                if (hwnd != IntPtr.Zero && e.Hwnd != hwnd) { e.Hwnd = hwnd; changed = true; }
                if (exe != null && e.ExePath != exe) { e.ExePath = exe; changed = true; }
                if (sub != null && e.Sub != sub) { e.Sub = sub; changed = true; }
                if (changed) QChanged(e);
            }
            else if (e != null && e.State == AgentState.Working)
            {
                // Two consecutive misses before finishing, so a single flaky poll doesn't end a reply.
                if (++e.Misses >= 2) Finish(e, now);
            }
            else if (e != null)
            {
                // Already finished: keep learning which window holds that reply.
                if (hwnd != IntPtr.Zero) e.Hwnd = hwnd;
                if (exe != null) e.ExePath = exe;
            }
        });
    }

    /// <summary>
    /// Called when a window belonging to a desktop app asks for attention. While it wasn't Working,
    /// that reads as "the app wants attention"; a Working reply completes instead.
    /// </summary>
    public void ApplyFlash(string app, nint hwnd, string? exe)
    {
        if (Muted(app)) return;
        Run(() =>
        {
            var now = Now();
            var key = DesktopKey(app);
            _m.TryGetValue(key, out var e);
            if (e == null) { e = Make(key, app, true, now); e.Sub = app == "Antigravity" ? null : "桌面版"; }
            if (hwnd != IntPtr.Zero) e.Hwnd = hwnd;
            if (exe != null) e.ExePath = exe;
            // A flash from the window the user is on changes no state, but the window and
            // executable learned above are still kept.
            if (IsForeground(e)) return;

            e.LastEvent = now;
            if (e.State == AgentState.Working)
            {
                Log("flash " + key + ": Working -> finish");
                Finish(e, now);   // Finish queues the Changed itself
                return;
            }
            else if (e.State == AgentState.NeedsYou) return;
            else if (e.State == AgentState.Done && now - e.Since < TimeSpan.FromSeconds(15)) return;

            // The flash has no timed turn, so WorkStart is cleared; the Ask text is a fixed label.
            e.State = AgentState.NeedsYou; e.Since = now; e.Ask = "想让你看一下"; e.WorkStart = null;
            Log("flash " + key + ": -> NeedsYou");
            QChanged(e);
        });
    }

    public void AppGone(string app)
    {
        Run(() =>
        {
            var key = DesktopKey(app);
            if (_m.Remove(key)) { QRemoved(key); Log("remove " + key + " (not running)"); }
        });
    }

    // -------- housekeeping --------

    public void Tick()
    {
        Run(() =>
        {
            // An empty map skips the clock read and the foreground checks.
            if (_m.Count == 0) return;
            var now = Now();
            // Iterates over a copy because rows are removed from _m inside the loop.
            foreach (var e in _m.Values.ToList())
            {
                // A completion or request already on screen has been seen.
                if ((e.State == AgentState.Done || e.State == AgentState.NeedsYou) && IsForeground(e))
                {
                    e.State = AgentState.Idle; e.Since = now; e.Ask = null;
                    Log("seen " + Short(e.Key) + " -> Idle");
                    QChanged(e);
                    continue;
                }

                if (e.State == AgentState.Done && now - e.Since > DoneKeep)
                    { _m.Remove(e.Key); QRemoved(e.Key); Log("remove " + Short(e.Key) + " (done >10min)"); }
                else if (e.Desktop) { /* UIA poll re-decides each pass; nothing else expires */ }
                else
                {
                    // A hook-based Terminal row can outlive its window.
                    if (e.State == AgentState.Working && now - e.LastEvent > StaleWorking)
                    {
                        e.State = AgentState.Idle; e.Since = now;
                        Log("stale " + Short(e.Key) + " -> Idle (no event >10min)");
                        QChanged(e);
                    }
                    else if (e.Hwnd != IntPtr.Zero && !Alive(e.Hwnd) && now - e.LastEvent > TimeSpan.FromMinutes(2))
                        { _m.Remove(e.Key); QRemoved(e.Key); Log("remove " + Short(e.Key) + " (window gone)"); }
                    else if (now - e.LastEvent > TimeSpan.FromHours(12))
                        { _m.Remove(e.Key); QRemoved(e.Key); Log("remove " + Short(e.Key) + " (idle >12h)"); }
                }
            }
        });
    }

    public void MarkSeen(string key)
    {
        Run(() =>
        {
            // Only Done and NeedsYou are cleared; a Working or Idle row is left untouched.
            if (_m.TryGetValue(key, out var e) && e.State is AgentState.Done or AgentState.NeedsYou)
            {
                e.State = AgentState.Idle; e.Since = Now(); e.Ask = null;
                QChanged(e);
            }
        });
    }

    public void Remove(string key)
    {
        Run(() => { if (_m.Remove(key)) { QRemoved(key); Log("remove " + Short(key) + " (cleared)"); } });
    }

    public void RemoveApp(string app)
    {
        Run(() =>
        {
            // Uses a copy for the same reason as in Tick: removing while enumerating _m would
            // throw.
            foreach (var e in _m.Values.Where(x => x.App == app).ToList()) { _m.Remove(e.Key); QRemoved(e.Key); }
        });
    }

    /// <summary>Debug aid: drop an entry's window and/or move its turn start back by some seconds.</summary>
    internal void DebugAdjust(string key, bool zeroHwnd, int shiftWorkStartSeconds)
    {
        lock (_m)
        {
            if (!_m.TryGetValue(key, out var e)) return;
            if (zeroHwnd) e.Hwnd = IntPtr.Zero;
            if (e.WorkStart != null) e.WorkStart = e.WorkStart.Value.AddSeconds(-shiftWorkStartSeconds);
        }
    }

    /// <summary>
    /// These hooks replace the clock and the Win32 lookups, so the state machine can run headless.
    /// </summary>
    public Func<DateTime> Now = () => DateTime.Now;
    /// <summary>
    /// By default nothing counts as foreground, so every long enough turn is announced.
    /// </summary>
    public Func<nint> Foreground = () => IntPtr.Zero;
    public Func<nint, uint> PidOf = _ => 0;
    public Func<nint, string?> ExeOf = _ => null;
    public Func<nint, bool> Alive = _ => true;
    /// <summary>True when the row is muted in Settings → Agents — the one shared predicate in production.</summary>
    public Func<string, bool> Muted = _ => false;
    public Action<string> Log = _ => { };
    /// <summary>
    /// Used to skip windows owned by this process when capturing a session's window.
    /// </summary>
    public uint OwnPid = (uint)Environment.ProcessId;

    // -------- self test --------

    /// <summary>
    /// Headless state-machine replay (no WinForms, no UIA).
    /// </summary>
    public static void SelfTest(List<string> log, ref int fails)
    {
        // Counts into a local because a ref parameter cannot be captured by the local functions
        // below; it is written back at the end.
        int f = fails;
        HookEvent H(string ev, string sid = "s1", string? tool = null, string? detail = null, string? msg = null, string? nt = null)
            => new(ev, sid, @"E:\AI\ProjectZenith", tool, detail, msg, nt);
        void check(string name, bool ok, string extra = "")
        {
            log.Add((ok ? "PASS " : "FAIL ") + name + (ok || extra.Length == 0 ? "" : "  <" + extra + ">"));
            if (!ok) f++;
        }

        // A fixed clock that the steps below move forward by hand, so durations are exact.
        var t = new DateTime(2026, 11, 7, 12, 0, 0);
        var fgNow = IntPtr.Zero;
        var changed = new List<AgentInfo>();
        var completed = new List<AgentInfo>();
        var removed = new List<string>();

        AgentCore Make()
        {
            var c = new AgentCore { Now = () => t, Foreground = () => fgNow };
            // Fake pid = hwnd/100, so "foreground is another window of the same app" is expressible.
            c.PidOf = h => (uint)(h / 100);
            c.ExeOf = _ => @"C:\fake\term.exe";
            // The terminal window T1 = 1100 maps to pid 11, which differs from this fake own pid,
            // so it is captured.
            c.OwnPid = 999;   // keeps hwnd=1100's pid distinct in the tests below
            c.Changed += i => changed.Add(i);
            c.Completed += i => completed.Add(i);
            c.Removed += k => removed.Add(k);
            return c;
        }
        const nint T1 = 1100;    // a terminal window of its own
        const nint MY = 2200;    // foreground stays elsewhere by default (pid 22)
        // ---- Claude Code hooks ----
        var core = Make();
        fgNow = MY;
        core.ApplyHook(H("UserPromptSubmit"), T1);
        var s = core.Get("claude-code:s1");
        check("prompt: Working、WorkStart、Hwnd=提交时的前台窗口、Sub=项目文件夹名",
              s is { State: AgentState.Working, Sub: "ProjectZenith", WorkStart: var ws } && ws == t && s.Hwnd == T1 && s.ExePath != null);

        t = t.AddSeconds(5);
        core.ApplyHook(H("PreToolUse", tool: "Bash"), 0);
        // Only the first prompt queued a Changed; a tool call while already Working queues none.
        check("pretool: 保持 Working（只是心跳，不触发变化）", core.Get("claude-code:s1")?.State == AgentState.Working && changed.Count == 1);

        t = t.AddSeconds(20);
        core.ApplyHook(H("Stop"), 0);
        s = core.Get("claude-code:s1");
        check("stop(25s，人在别处): Done 并发出 Completed", s?.State == AgentState.Done && completed.Count == 1 && completed[0].Key == "claude-code:s1");
        check("done: 还在 All 里", core.All.Count == 1);

        // Short run (<20s): still Done, but no announcement.
        completed.Clear();
        t = t.AddSeconds(1);
        core.ApplyHook(H("UserPromptSubmit"), T1);
        t = t.AddSeconds(8);
        core.ApplyHook(H("Stop"), 0);
        check("stop(8s): Done 但不发 Completed", core.Get("claude-code:s1")?.State == AgentState.Done && completed.Count == 0);

        // Long run, but the user is looking at it: back to Idle, no announcement.
        t = t.AddSeconds(1);
        core.ApplyHook(H("UserPromptSubmit"), T1);
        t = t.AddSeconds(40);
        fgNow = T1;
        core.ApplyHook(H("Stop"), 0);
        check("stop(正看着该窗口): 直接 Idle、不发 Completed", core.Get("claude-code:s1")?.State == AgentState.Idle && completed.Count == 0);

        // Permission request.
        fgNow = MY;
        t = t.AddSeconds(1);
        core.ApplyHook(H("UserPromptSubmit"), T1);
        t = t.AddSeconds(3);
        core.ApplyHook(H("PermissionRequest", tool: "Bash", detail: "npm test -- --watch=false"), 0);
        s = core.Get("claude-code:s1");
        check("permission: NeedsYou，Ask=「Bash: npm test -- --watch=false」",
              s is { State: AgentState.NeedsYou, Ask: "Bash: npm test -- --watch=false" }, s?.Ask ?? "null");

        // A second notification a bit later must not clobber the real ask with its generic message.
        t = t.AddSeconds(0.5);
        core.ApplyHook(H("Notification", nt: "permission_prompt", msg: "Claude needs your permission to use Bash"), 0);
        check("notification(permission_prompt)在 NeedsYou 时不覆盖已有 Ask", core.Get("claude-code:s1")?.Ask == "Bash: npm test -- --watch=false");

        // Confirmed → released.
        t = t.AddSeconds(5);
        core.ApplyHook(H("PostToolUse", tool: "Bash"), 0);
        check("posttool(确认之后): 回到 Working", core.Get("claude-code:s1")?.State == AgentState.Working);

        // idle_prompt is noise, not an ask.
        core.ApplyHook(H("Notification", nt: "idle_prompt", msg: "Claude is waiting for your input"), 0);
        check("notification(idle_prompt): 忽略", core.Get("claude-code:s1")?.State == AgentState.Working);

        // A notification without a type counts as needing input.
        core.ApplyHook(H("Notification", msg: "Claude Code needs your attention"), 0);
        s = core.Get("claude-code:s1");
        check("notification(没有类型): NeedsYou，Ask=message", s?.State == AgentState.NeedsYou && s?.Ask == "Claude Code needs your attention");

        // Switching to its window → Idle.
        fgNow = T1;
        core.Tick();
        check("tick: 切到该窗口（到了前台）→ Idle", core.Get("claude-code:s1")?.State == AgentState.Idle);
        fgNow = MY;

        // Done while away, then came back: Done → Idle on the next tick.
        t = t.AddSeconds(1);
        core.ApplyHook(H("UserPromptSubmit"), T1);
        t = t.AddSeconds(30);
        core.ApplyHook(H("Stop"), 0);
        fgNow = T1;
        core.Tick();
        check("tick: Done 之后切到该窗口 → Idle", core.Get("claude-code:s1")?.State == AgentState.Idle);

        // SessionEnd removes just that entry.
        removed.Clear();
        core.ApplyHook(H("SessionEnd"), 0);
        check("SessionEnd: 移除这一条并发 Removed", core.Get("claude-code:s1") == null && removed.Contains("claude-code:s1"));

        // ---- Stop arriving for a session never seen ----
        var orph = Make();
        fgNow = MY;
        orph.ApplyHook(H("Stop", sid: "zz"), 0);
        check("没见过的会话收到 Stop: 不凭空造条目", orph.All.Count == 0);

        // ---- two sessions don't interfere ----
        orph.ApplyHook(H("UserPromptSubmit", "a"), T1);
        orph.ApplyHook(H("UserPromptSubmit", "b"), 3300);
        orph.ApplyHook(H("Stop", "a"), 0);
        // With the foreground elsewhere and no real work time, "a" ends as Done without an
        // announcement. Idle is accepted too; the point is that "b" stays Working.
        check("两个会话互不影响", orph.Get("claude-code:a")?.State is AgentState.Idle or AgentState.Done && orph.Get("claude-code:b") is { State: AgentState.Working });

        // Orphans: done >10 min disappears; should-be-working-but-silent times out to idle.
        t = t.AddMinutes(11);
        // 11 minutes passes both DoneKeep and StaleWorking, so one tick checks both expiry rules.
        orph.Tick();
        check("done 超过 10 分钟: 不在 All 里", orph.All.All(x => x.Key != "claude-code:a"));
        check("工作中 10 分钟没有任何事件: 当作被打断 → Idle", orph.Get("claude-code:b")?.State == AgentState.Idle);

        // And it comes back on the next event.
        orph.ApplyHook(H("PostToolUse", "b", "Bash"), 0);
        // This works only because the stale rule left TurnOpen set.
        check("被判 Idle 之后又来了 PostToolUse: 回到 Working", orph.Get("claude-code:b")?.State == AgentState.Working);

        // ---- desktop apps via the UIA result (ApplyDesktop) ----
        var d = Make();
        completed.Clear();
        fgNow = MY;
        const nint LL = 5500;
        d.ApplyDesktop("Claude", true, LL, @"C:\fake\claude.exe", null);
        check("uia: 出现停止按钮 → Working，Sub=桌面版", d.Get("claude-desktop") is { State: AgentState.Working, Sub: "桌面版" });

        t = t.AddSeconds(30);
        // One miss: still Working (debounce).
        d.ApplyDesktop("Claude", false, LL, null, null);
        check("uia: 按钮消失 1 次还是 Working（防抖）", d.Get("claude-desktop")?.State == AgentState.Working);

        // The second consecutive miss after 30 s of work finishes the row and announces it.
        d.ApplyDesktop("Claude", false, LL, null, null);
        check("uia: 连续 2 次没有 → Done + Completed", d.Get("claude-desktop")?.State == AgentState.Done && completed.Count == 1);

        // While it's just Done, the attention flash is ignored (it's the same completion).
        d.ApplyFlash("Claude", LL, null);
        check("flash: 刚完成 15 秒内的闪烁忽略", d.Get("claude-desktop")?.State == AgentState.Done);

        // Working + an attention flash: read as finished.
        const nint G = 6600;
        d.ApplyDesktop("ChatGPT", true, G, null, null);
        t = t.AddSeconds(30);
        completed.Clear();
        // A flash while Working completes the row; 30 s of work passes MinWork, so Completed
        // fires.
        d.ApplyFlash("ChatGPT", G, null);
        check("flash: Working 时闪烁 → 当作 Done（Completed）", d.Get("chatgpt")?.State == AgentState.Done && completed.Count == 1);

        t = t.AddSeconds(30);
        d.ApplyFlash("Antigravity", 7700, null);
        check("flash: 不是 Working → NeedsYou，Ask=想让你看一下",
              d.Get("antigravity") is { State: AgentState.NeedsYou, Ask: "想让你看一下", Sub: null });

        // And Idle when you've moved there.
        fgNow = (nint)7701;   // same app (pid 77), different window: still counts as you're on it
        d.Tick();
        check("tick: 桌面软件按进程算，切到它的任意窗口 → Idle", d.Get("antigravity")?.State == AgentState.Idle);

        // Process gone → entry gone.
        d.AppGone("Claude");
        check("进程没了: 条目拿掉", d.Get("claude-desktop") == null);

        // Mute hides it without touching anything else.
        var m = Make();
        m.Muted = a => a == "ChatGPT";
        // Hwnds 1 and 2 map to pid 0 here; these rows only test muting.
        m.ApplyDesktop("ChatGPT", true, 1, null, null);
        m.ApplyDesktop("Claude", true, 2, null, null);
        check("静音: 被静音的软件不出现在 All 里", m.All.Count == 1 && m.All[0].App == "Claude");

        fails = f;
    }
}
