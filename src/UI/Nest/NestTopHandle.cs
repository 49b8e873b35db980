using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 贴在主屏顶中的灵动岛。
///
/// 鼠标进顶端的带子就展开（<see cref="PillMode.Near"/>），列出验证码、待办、消息、
/// 中转区和 AI 用量这些候选行；离开 0.35 秒后自己收回去。点击打开卡片或大家族。
///
/// 生灭动画的做法见 <see cref="NestMorph"/>。
/// </summary>
internal static class NestTopHandle
{
    private static List<IslandTodoItem> _live = new();
    /// <summary>
    /// Starting at -(2^62) makes the first `now - _liveAt` huge, so the first RefreshData reads at
    /// once. The subtraction cannot overflow because TickCount64 stays far below 2^62. The other
    /// `-(1L &lt;&lt; 62)` stamps in this class follow the same pattern.
    /// </summary>
    private static long _liveAt = -(1L << 62);            // 待办读一次盘，别每 33 毫秒来一次
    /// <summary>
    /// Throttle stamp for today's event; RefreshData rereads it at most every 3000 ms.
    /// </summary>
    private static long _eventAt = -(1L << 62);
    private static readonly HashSet<string> _alerted = new();
    private static DateTime _eventCardDay = DateTime.MinValue;  // 生日/活动自动弹卡，一天一回

    // 滚轮最后一次挪动选中行的时刻
    private static long _selAt = -(1L << 62);
    private static long _ambAt = -(1L << 62);                  // 环境项读一次盘，别每 33 毫秒来一次
        /// <summary>
        /// Received codes, newest first, never more than two entries (OnCode trims it). PruneCodes
        /// removes entries whose Expire tick has passed.
        /// </summary>
        private static readonly List<CodeEntry> _codes = new();
    /// <summary>
    /// One received code with its account, arrival and expiry ticks and the two display flags that
    /// decide between the big card, the thin strip and the next code.
    /// </summary>
    internal sealed class CodeEntry
    {
        public required Services.Mail.MailCode C;
        public required string Account;      // 收到这条码的账户
        /// <summary>
        /// Both values are TickCount64 milliseconds. Expire = At + the code's validity window, or
        /// At + 600000 when the code reports no positive validity.
        /// </summary>
        public long At, Expire;
        public bool Copied;                   // 自动复制过了，或者用户点过哪个都算
        public long BigShownAt;               // 首次进大卡时记下,用来算大卡逗留时长
        public bool BigDone;                  // 大卡逗留够了或者用户点过——之后自己是瘦条
    }

    // 邮箱地址 → 出问题的起始时刻和原因（地址不分大小写）
    private static readonly Dictionary<string, (long At, string Why)> _mailBad =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Addresses already announced as broken. Each is removed only when OnMailState sees that
    /// address connected again, which re-arms one more alert for a later break.
    /// </summary>
    private static readonly HashSet<string> _mailAlerted = new(StringComparer.OrdinalIgnoreCase);

    // 全屏检测节流：一秒最多量一次
    private static long _fsAt = -(1L << 62);
    /// <summary>
    /// The last logged "via|fori" pair; RefreshQuiet writes a log line only when this pair changes.
    /// </summary>
    private static string _fsLogKey = "";
    /// <summary>
    /// Last fullscreen result from RefreshQuiet. It drives the fullscreen hide in Tick and blocks
    /// the mail and ext alerts.
    /// </summary>
    private static bool _fsNow;
    /// <summary>
    /// Set in RefreshQuiet from the detector's via value. While true, status strips, IM moments and
    /// alerts stay off the island.
    /// </summary>
    private static bool _quietNow;

    // 首次露出时间 + 曾被选中过的"退潮时刻"。
    // 去重只去项目身份（code:/todo:<id>），不去条目,所以验证码不同或待办是新建的才能顶上去显示。
    private static readonly Dictionary<string, long> _firstSeen = new();
    /// <summary>
    /// Row key → tick until which the row counts as already seen. Tick sets it to now + 300000 for
    /// the rows visible in a settled Near view, and LiveActs subtracts 20 from the row's score
    /// until then.
    /// </summary>
    private static readonly Dictionary<string, long> _seenUntil = new();
    private static List<Act> _acts = new(); // 这一 tick 算出的候选行（轮播的全部机会）

    /// <summary>
    /// One candidate row: which slide it renders, an identity key used for freshness and seen
    /// tracking, and a score. Higher scores sort first.
    /// </summary>
    internal readonly record struct Act(SlideKind Kind, string Key, int Score);

    private static TopPill? _pill;
    /// <summary>
    /// Created once in Refresh and then reused; its Interval is switched between 33 and 200 by
    /// SetTickInterval.
    /// </summary>
    private static WinFormsTimer? _timer;
    /// <summary>
    /// Written by Refresh and read by Tick and by the watcher callbacks.
    /// </summary>
    private static volatile bool _on;
    /// <summary>
    /// Tick until which the island stays expanded. Tick extends it while the cursor is in the top
    /// band, and Wheel extends it by 1500 ms.
    /// </summary>
    private static long _nearUntil;
    /// <summary>
    /// Tick when the cursor first touched the top hot strip while a maximized window was in front;
    /// 0 means not dwelling.
    /// </summary>
    private static long _dwellSince;
    /// <summary>
    /// Tick when the cursor entered the top band; 0 while outside. It drives the 120 ms hover delay
    /// before expanding.
    /// </summary>
    private static long _zoneSince;
    private static bool _openedByDrag;               // 拖文件进来开的大家族，移开就自己收
    /// <summary>
    /// Tick when the cursor left the drag-opened Nest area; 0 while inside or after the Nest was
    /// hidden.
    /// </summary>
    private static long _leaveTick;
    /// <summary>
    /// Index in Slides() of the first visible row. It is clamped so the visible window of
    /// StackVisible rows never runs past the end, and reset to 0 whenever the island is collapsed.
    /// </summary>
    private static int _sel;
    private static (string Id, string Title, DateTime When)? _next;
    private static (string Id, string Title, int Days)? _countdown;
    private static (string Id, string Title, int Days)? _event;
    private static int _todayLeft;
    /// <summary>
    /// Key of the row shown while collapsed; it changes only under the 10-point margin rule in
    /// Tick.
    /// </summary>
    private static string? _restKey;                  // 没展开时停着显示的那行
    /// <summary>
    /// Tick when Near mode first reported Settled; 0 outside Near. Used for the 800 ms seen delay.
    /// </summary>
    private static long _nearShownAt;
    private static bool _seenMarked;

    // 待办/活动卡
    private static bool _cardOn;
    private static bool _cardAuto;
    /// <summary>
    /// Once true, the card closes only by a click outside or 800 ms after the cursor leaves, not by
    /// the auto timeout.
    /// </summary>
    private static bool _cardHovered;
    /// <summary>
    /// Left-button state from the previous Tick. Only a fresh press (up → down) outside a card
    /// closes it, so a press that began on the island does not.
    /// </summary>
    private static bool _btnPrev;
    private static string? _cardId;
    private static bool _cardIsEvent;
    /// <summary>
    /// Tick when the current card opened, used for the 4000 / 8000 ms auto-card timeout.
    /// </summary>
    private static long _cardShownAt;
    /// <summary>
    /// Tick when the cursor left the card zone; 0 while the cursor is inside.
    /// </summary>
    private static long _cardLeaveAt;
    /// <summary>
    /// Nonzero while the Done animation plays after "done"; Tick closes the card with a data
    /// refresh once this tick is reached.
    /// </summary>
    private static long _cardCloseAt;

    // 中转卡
    private static bool _trayCardOn;
    /// <summary>
    /// Tick when the cursor left the tray-card zone; 0 while inside.
    /// </summary>
    private static long _trayLeaveAt;
    /// <summary>
    /// Tick of the last TrayStore.Sweep; Tick sweeps at most every 5000 ms.
    /// </summary>
    private static long _traySweepAt;

    // 填码热键
    private const int FillHotkeyId = 31347;
    /// <summary>
    /// True only while RegisterHotKey has succeeded for the pill's handle.
    /// </summary>
    private static bool _fillRegistered;
    /// <summary>
    /// The setting string currently registered. ReRegisterFillHotkey compares it with the setting
    /// to skip work when nothing changed.
    /// </summary>
    private static string _fillRegisteredAs = "";
    /// <summary>
    /// The typer used by the fill hotkey. It is a static field, so it can be replaced before a
    /// press.
    /// </summary>
    internal static Services.ICodeTyper Typer = new Services.SendInputCodeTyper();

    private static string? _extAlertText;


    #region win32native
    /// <summary>
    /// user32 imports used by MaximizedForegroundOn: IsZoomed tests for a maximized window, and the
    /// two Monitor calls let it compare monitors.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsZoomed(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(Native.Win32.POINT pt, uint flags);
    #endregion
    /// <summary>当前显示着的那条码——没复制过的排最前。标 Copied 之后下一条自己顶上来。</summary>
    private static CodeEntry? CurCode =>
        _codes.FirstOrDefault(c => !c.Copied) ?? _codes.FirstOrDefault();
    /// <summary>
    /// The first entry other than CurCode. Because _codes holds at most two entries, this is the
    /// remaining one; it is null with fewer than two entries.
    /// </summary>
    private static CodeEntry? OtherCode =>
        _codes.Count > 1 ? _codes.FirstOrDefault(c => c != CurCode) : null;
    /// <summary>
    /// True while any code is queued, copied or not, until it expires or is removed.
    /// </summary>
    private static bool HasCode => _codes.Count > 0;

    public static bool Enabled => _on;
    internal static bool CardOpen => _cardOn;
    internal static bool IslandIdle =>
        _on && _pill is { Visible: true } && !_cardOn && !_trayCardOn && !HasCode
        && _toast == null && _live.Count == 0
        && (TrayStore.Count == 0 || !IslandSettings.ShowTray)
        && !NestWindow.Instance.IsPopoverOpen && !OleDragOver
        && _im.Count == 0;   // 有未读消息时不算闲

    /// <summary>
    /// Returns Rectangle.Empty when there is no pill or it is hidden or disposed, so callers can
    /// test for an empty rectangle instead of handling null.
    /// </summary>
    internal static Rectangle IslandRect()
    {
        var p = _pill;
        if (p == null || !p.Visible || p.IsDisposed) return Rectangle.Empty;
        return p.CurrentRect();
    }

    /// <summary>岛强制置顶（贴边缩放一闪后被别的窗盖过就找不到了）。</summary>
    internal static void RaisePill()
    {
        // HWND_TOPMOST (-1) with SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE re-asserts the z-order
        // only: the pill keeps its size and position and does not take focus. Any exception is
        // swallowed.
        try { if (_pill is { IsDisposed: false } p) Native.Win32.SetWindowPos(p.Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0002 | 0x0001 | 0x0010); }
        catch { }
    }
    #region 入口 / 事件
    /// <summary>Settings → Behaviors 切换时调用。</summary>
    public static void Refresh(bool on)
    {
        // Stored first so Tick and the callbacks that check _on see the new state at once.
        _on = on;

        if (!on)                       // 关着时白占一个顶端窗口位置没有意义
        {
            // Turning off stops the timer, frees the hotkey and hides the pill but keeps the pill
            // and the watcher hooks; OnStatus, OnCode and OnIm return early while _on is false.
            _timer?.Stop();
            UnregisterFillHotkey();
            if (_pill is { IsDisposed: false }) _pill.Hide();
            return;
        }

        // The pill is created once and reused. PlaceOn runs on every enable so it snaps to the
        // current primary screen.
        _pill ??= new TopPill();
        _pill.PlaceOn(TargetScreen());
        if (!_pill.Visible) _pill.ShowNoActivate();

        // The Tick handler is attached only when the timer is first created, so repeated
        // Refresh(true) calls never attach it twice.
        if (_timer == null)
        {
            _timer = new WinFormsTimer { Interval = 33 };
            _timer.Tick += (_, _) => Tick();
        }
        _timer.Start();
        // HookWatchers runs its body only once, guarded by _hooked.
        HookWatchers(_pill);
        // Needed after every enable, because Refresh(false) unregistered the hotkey.
        ReRegisterFillHotkey();
        Log("top handle on");
    }

    internal static bool ParseHotkey(string s, out uint mods, out uint vk)
    {
        // Splits on '+', trimming parts and dropping empty ones. Modifier names are matched
        // case-insensitively and OR-ed into the MOD_CONTROL, MOD_ALT, MOD_SHIFT and MOD_WIN bits.
        // Example: "Ctrl+Shift+V" → mods 0x6, vk 'V' (0x56).
        mods = 0; vk = 0;
        foreach (var part in (s ?? "").Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": mods |= 0x0002; break;
                case "alt": mods |= 0x0001; break;
                case "shift": mods |= 0x0004; break;
                case "win": mods |= 0x0008; break;
                default:
                    // A key must be one ASCII letter or digit; its upper-case character code is
                    // also its Windows virtual-key code. Any other token rejects the whole string.
                    // A second key part replaces the first.
                    if (part.Length == 1 && char.IsAsciiLetterOrDigit(part[0])) vk = char.ToUpperInvariant(part[0]);
                    else return false;
                    break;
            }
        }
        // Both a key and at least one modifier are required, so "V" alone or "Ctrl+Alt" fails.
        return vk != 0 && mods != 0;
    }

    private static void UnregisterFillHotkey()
    {
        // When the pill's handle is gone there is nothing to unregister through it; the flag is
        // cleared anyway so the next registration starts fresh.
        if (!_fillRegistered || _pill is not { IsHandleCreated: true, IsDisposed: false }) { _fillRegistered = false; return; }
        try { Native.Win32.UnregisterHotKey(_pill.Handle, FillHotkeyId); } catch { }
        _fillRegistered = false;
        _fillRegisteredAs = "";
    }

    internal static bool ReRegisterFillHotkey()
    {
        var p = _pill;
        if (!_on || p is null || p.IsDisposed) return false;
        // The hotkey is bound to the pill's window handle, so the handle must exist before
        // RegisterHotKey.
        if (!p.IsHandleCreated) p.CreateControl();
        var want = IslandSettings.FillHotkey;
        // The same string is already registered, so there is nothing to redo.
        if (_fillRegistered && _fillRegisteredAs == want) return true;
        UnregisterFillHotkey();
        if (!ParseHotkey(want, out var mods, out var vk)) { Log("fill hotkey bad " + want); return false; }
        // MOD_NOREPEAT stops a held key combination from raising repeated hotkey events.
        const uint MOD_NOREPEAT = 0x4000;
        bool ok = false;
        try { ok = Native.Win32.RegisterHotKey(p.Handle, FillHotkeyId, mods | MOD_NOREPEAT, vk); } catch { }
        _fillRegistered = ok;
        _fillRegisteredAs = ok ? want : "";
        Log("fill hotkey " + want + (ok ? " ok" : " busy"));
        // On failure the toast carries an action, so a click on it (through ToastClicked) opens
        // the island settings section to choose another key.
        if (!ok) ShowToast("快捷键 " + want + " 被别的软件占用了，去灵动岛设置里换一个", 3200,
            () => { try { SettingsCenterWindow.OpenSection("灵动岛"); } catch { } });
        return ok;
    }

    /// <summary>
    /// True when the island is on but registration has not succeeded, for example after a "busy"
    /// result.
    /// </summary>
    internal static bool FillHotkeyBusy => _on && !_fillRegistered;

    // 诊断：建一个无边框假窗口，把那条码打进去读回来,顺便看热键有没有抢上(PM §9)
    internal static void DebugType()
    {
        try
        {
            var f = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual, Location = new Point(-30000, -30000),
                Size = new Size(200, 40) };   // 开屏幕外,别闪人脸
            var tb = new TextBox { Dock = DockStyle.Fill };
            f.Controls.Add(tb);
            f.CreateControl();   // 只建句柄不显示——前台期不让它抢焦点,WM_CHAR 照样落在控件上
            _ = tb.Handle;
            // Types a fixed six-digit string into the hidden TextBox through its handle. The
            // result is read back later instead of right away.
            var sent = new Services.WmCharCodeTyper(tb.Handle).Type("482913");
            // The 500 ms one-shot timer lets the queued WM_CHAR messages be processed before Text
            // is read. The timer and the form are disposed inside its own tick, after the match
            // and the hotkey state are logged.
            var t = new WinFormsTimer { Interval = 500 };
            t.Tick += (_, _) => { t.Stop(); t.Dispose();
                Log("mailtest type sent=" + sent + " got=" + (tb.Text == "482913" ? "482913 (match)" : "len " + tb.Text.Length)
                    + " hotkey=" + (_fillRegistered ? _fillRegisteredAs + " registered" : "not registered"));
                f.Dispose(); };
            t.Start();
        }
        catch (Exception ex) { Log("mailtest type fail " + ex.GetType().Name); }
    }

    internal static void FillHotkeyPressed(int id)
    {
        // Ignores any hotkey id other than FillHotkeyId.
        if (id != FillHotkeyId) return;
        // Pruning first ensures an expired code is never typed.
        PruneCodes(Environment.TickCount64);   // 过期的不能填进去(PM §7)
        var c = CurCode;
        if (c == null) { ShowToast("没有可用的验证码", 1400, null); Log("fill hotkey: none"); return; }
        Log("fill hotkey pressed");
        // Starts the key-release wait at 0 ms.
        TypeCodeWhenKeysUp(c, Typer, 0);
    }

    /// <summary>按住的键没松就发字符会被修饰键重解释（ctrl+A+2 全选 …）→ 等松开(PM §9)</summary>
    internal static void TypeCodeWhenKeysUp(CodeEntry c, Services.ICodeTyper typer, int waited)
    {
        // The high bit of GetAsyncKeyState means the key is down right now.
        bool Down(int vk) => (Native.Win32.GetAsyncKeyState(vk) & 0x8000) != 0;
        var stillDown = Down(0x11) || Down(0x12) || Down(0x10) || Down(0x5B) || Down(0x5C); // ctrl alt shift win
        // Polls again through a one-shot 15 ms timer, adding 15 to waited each time. Waits 0, 15 …
        // 990 reschedule, so after 67 retries (waited 1005) it types anyway and the log notes that
        // keys were still down. Real elapsed time can exceed this, since timer intervals are
        // minimums.
        if (stillDown && waited < 1000)
        {
            var t = new WinFormsTimer { Interval = 15 };
            t.Tick += (_, _) => { t.Stop(); t.Dispose(); TypeCodeWhenKeysUp(c, typer, waited + 15); };
            t.Start();
            return;
        }
        // An exception from the typer counts as failure, the same as Type returning false.
        bool ok = false; try { ok = typer.Type(c.C.Code); } catch { }
        Log("fill typed ok=" + ok + (stillDown ? " (keys still down)" : ""));
        if (!ok) { ShowToast("没填进去，点岛上的验证码复制吧", 1800, null); return; }
        // After a successful fill the entry leaves the big card, and CurCode moves to the next
        // uncopied code.
        c.Copied = true; c.BigDone = true;
        ShowToast("已填入", 1200, null);
    }


    /// <summary>岛固定放在主屏；没有主屏时取第一块屏。</summary>
    internal static Screen TargetScreen() =>
        Screen.PrimaryScreen ?? Screen.AllScreens[0];

    // ── 状态变化 / 新验证码 ──────────────────────────────────

    private static bool _hooked;
    /// <summary>
    /// Current status-strip event. Tick clears it once _statusUntil passes, and the fullscreen
    /// branch clears it at once.
    /// </summary>
    private static Services.StatusEvent? _status;
    private static long _statusUntil;
    /// <summary>
    /// Throttle stamp for CheckMailBroken, which scans at most every 5000 ms.
    /// </summary>
    private static long _mailCheckAt = -(1L << 62);

    private static void HookWatchers(TopPill pill)
    {
        // Runs once per process. Each service is hooked in its own try, so a failure in one leaves
        // the others running.
        if (_hooked) return; _hooked = true;
        try { Services.IslandStatusWatcher.Changed += OnStatus; Services.IslandStatusWatcher.Start(pill); }
        catch (Exception ex) { Log("status watcher fail " + ex.Message); }
        try
        {
            Services.Mail.MailCodeWatcher.CodeArrived += OnCode;
            Services.Mail.MailCodeWatcher.StateChanged += OnMailState;
            Services.Mail.MailCodeWatcher.Start(pill);
        }
        catch (Exception ex) { Log("mail watcher fail " + ex.Message); }
        // OnAi is posted to the pill's thread with BeginInvoke, so it runs on the UI thread
        // between Ticks. It is skipped when the pill has no handle or is disposed.
        try { Services.AiQuotaService.Changed += () => { try { if (pill.IsHandleCreated && !pill.IsDisposed) pill.BeginInvoke(OnAi); } catch { } }; Services.AiQuotaService.Start(); }
        catch (Exception ex) { Log("ai quota fail " + ex.Message); }
        try { Services.ImNotify.Arrived += OnIm; Services.ImNotify.Start(); }
        catch (Exception ex) { Log("im fail " + ex.Message); }
        try
        {
            Services.ClaudeWeb.Init(pill);
            // A change in the Claude web session triggers an immediate quota refresh.
            Services.ClaudeWeb.Changed += () => Services.AiQuotaService.RefreshNow();
        }
        catch { }
    }

    // ── AI 额度提示(PM §8:会话快没了时主动告诉你一次) ─────────
    private static IReadOnlyList<Services.AiQuota> _ai = Array.Empty<Services.AiQuota>();
    /// <summary>
    /// Keys "id|reset-time|low" or "id|reset-time|out" already announced. A key repeats only when
    /// the session reset time changes.
    /// </summary>
    private static readonly HashSet<string> _aiWarned = new();
    /// <summary>
    /// Quota id → whether it was low or out at the last update; needed to detect the return to
    /// available.
    /// </summary>
    private static readonly Dictionary<string, bool> _aiWasLow = new();
    private static Services.AiQuota? _aiMomentQ;
    /// <summary>
    /// 0 = low warning, 1 = out, 2 = back to available, as set in OnAi. Tick also passes 1 when
    /// there is no moment.
    /// </summary>
    private static int _aiMomentKind;
    private static long _aiMomentUntil;
    private static bool _aiCardOn;
    private static long _aiLeaveAt;

    /// <summary>
    /// Among readable quotas that are out, the one whose session resets earliest; null when none is
    /// out.
    /// </summary>
    private static Services.AiQuota? AiOut =>
        _ai.Where(q => q.Ok && q.Out).OrderBy(q => q.SessionResetsAt).FirstOrDefault();

    private static void OnAi()
    {
        // Copies the service's list into _ai and the pill so Tick and the cards see the same
        // snapshot.
        var items = Services.AiQuotaService.Items;
        _ai = items;
        if (_pill != null) _pill.Ai = items;
        var now = Environment.TickCount64;
        // 用量低了、归零各报一次,回到 50% 以上报一次可用
        foreach (var q in _ai.Where(q => q.Ok && q.SessionLeft.HasValue))
        {
            bool lowNow = q.Low || q.Out;
            bool wasLow = _aiWasLow.TryGetValue(q.Id, out var w) && w;
            // The reset time, to the minute, is part of the key, so a new session allows new
            // warnings. When SessionResetsAt is null the key is just "id|" and never changes.
            var key = q.Id + "|" + q.SessionResetsAt?.ToString("yyyyMMddHHmm");   // 重置后允许下一轮再报
            // Low is tested before Out: a quota that is both low and out reports low first (5000
            // ms) and out at the next update (3000 ms). "Back" needs a previous low state, neither
            // flag now and at least 50 left. Every branch overwrites the single moment slot, so
            // the last changed quota in the list wins.
            if (q.Low && _aiWarned.Add(key + "|low")) { _aiMomentQ = q; _aiMomentKind = 0; _aiMomentUntil = now + 5000; Log($"ai low {q.Id} {q.SessionLeft:0}"); }
            else if (q.Out && _aiWarned.Add(key + "|out")) { _aiMomentQ = q; _aiMomentKind = 1; _aiMomentUntil = now + 3000; Log("ai out " + q.Id); }
            else if (wasLow && !lowNow && (q.SessionLeft ?? 0) >= 50) { _aiMomentQ = q; _aiMomentKind = 2; _aiMomentUntil = now + 3000; Log("ai back " + q.Id); }
            // Recorded for every readable quota whether or not a moment was raised.
            _aiWasLow[q.Id] = lowNow;
        }
    }

    internal static void OpenAiCard()
    {
        // Refused while the Nest popover is open or no quotas exist.
        if (NestWindow.Instance.IsPopoverOpen || !_ai.Any()) return;
        _cardOn = false; _trayCardOn = false; _aiCardOn = true; _aiLeaveAt = 0; _aiMomentUntil = 0;
        Services.AiQuotaService.RefreshNow(); Log("ai card open");
    }

    internal static void AiAction(string act)
    {
        // For the Claude row, when a login is needed the login window opens instead of a usage
        // page, and the card closes.
        if (act is "row:claude" or "url:claude" && Services.AiQuotaService.ClaudeNeedsLogin) { _aiCardOn = false; try { Services.ClaudeWeb.ShowLogin(); } catch (Exception ex) { Log("claude login fail " + ex.Message); } return; }
        string? url = null;
        // The id follows the four-character "row:" or "url:" prefix. An unknown id or an empty
        // UsageUrl does nothing and leaves the card open.
        if (act.StartsWith("row:", StringComparison.Ordinal) || act.StartsWith("url:", StringComparison.Ordinal))
            url = _ai.FirstOrDefault(q => q.Id == act[4..])?.UsageUrl;
        if (string.IsNullOrEmpty(url)) return;
        // UseShellExecute opens the URL with the system's default handler; launch failures are
        // swallowed and the card still closes.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        _aiCardOn = false;
    }
    /// <summary>
    /// True while the pet manager's focus end time is in the future.
    /// </summary>
    private static bool FocusNow => GeniusPetManager.FocusEndsAt is { } t && t > DateTime.Now;

    // ── 消息提醒(PM 2026-05-25) ────────────────────────────
    private static IReadOnlyList<Services.ImPending> _im = Array.Empty<Services.ImPending>();
    /// <summary>
    /// The message shown as a short moment; Tick clears it when its time runs out or its app is no
    /// longer pending.
    /// </summary>
    private static Services.ImPending? _imMoment;
    private static long _imMomentUntil;
    /// <summary>
    /// True when the moment is a catch-up summary shown after held messages, not a single new
    /// arrival.
    /// </summary>
    private static bool _imSummary;
    private static bool _imHeld;              // 免打扰/全屏时压下的消息,结束后补一次汇总

    private static void OnIm(Services.ImPending p)
    {
        if (!_on) return;
        // Forces a fresh fullscreen reading, because the one-per-second throttle could leave a
        // stale value.
        RefreshQuiet(TargetScreen().Bounds, force: true);   // 通知回调同样先量一次全屏判据
        // During focus, quiet or hidden fullscreen the arrival only sets _imHeld; Tick shows one
        // summary once these end.
        if (FocusNow || _quietNow || (IslandSettings.HideInFullscreen && _fsNow)) { _imHeld = true; Log("im held " + p.App); return; }
        // While a card, a drag or the Nest popover is up, no moment is set and nothing is held.
        if (_cardOn || _trayCardOn || _aiCardOn || OleDragOver || NestWindow.Instance.IsPopoverOpen) return;
        _imMoment = p; _imSummary = false; _imMomentUntil = Environment.TickCount64 + 3000;
        Log("im arrived " + p.App);
    }

    private static void OpenIm(string app)
    {
        // The moment is cleared before the app is opened, so the island does not keep announcing
        // it.
        _imMoment = null;
        Services.ImNotify.Open(app);
    }

    /// <summary>岛菜单顶上的消息条目:打开各应用 + 稍后提醒 + 知道了 + 静音(PM §7)</summary>
    private static List<GeniusMenuItem> ImMenuItems()
    {
        // Returns no items when nothing is pending. Otherwise up to three "open" entries come
        // first, then remind-later, dismiss-all and mute for the first app, and a trailing
        // separator, since ShowPillMenu inserts the list at the top.
        var items = new List<GeniusMenuItem>();
        if (_im.Count == 0) return items;
        foreach (var g in _im.Take(3))
        {
            var app = g.App;
            items.Add(new GeniusMenuItem("打开" + app, "chat", () => OpenIm(app)));
        }
        var top = _im[0].App;
        // The app name is added to the remind-later label only when more than one app is pending;
        // the action always targets the first app.
        items.Add(new GeniusMenuItem("20 分钟后提醒我回复" + (_im.Count > 1 ? top : ""), "clock",
            () => { Services.ImNotify.RemindLater(top, 20); _imMoment = null; ShowToast("20 分钟后提醒你回复" + top, 1800, null); }));
        items.Add(new GeniusMenuItem("知道了", "check",
            () => { foreach (var it in _im.ToList()) Services.ImNotify.Clear(it.App, "dismiss"); _imMoment = null; }));
        items.Add(new GeniusMenuItem(top + "的消息不再提醒", "close",
            () => { Services.ImNotify.Mute(top); _imMoment = null; }));
        items.Add(GeniusMenuItem.Separator());
        return items;
    }

    private static void OnStatus(Services.StatusEvent ev)
    {
        // StatusHud is the master switch; the switch below adds a per-category setting on top of
        // it.
        if (!_on || !IslandSettings.StatusHud) return;
        // 各类有自己的开关(PM §6)
        bool wanted = ev.Kind switch
        {
            Services.StatusKind.CapsOn or Services.StatusKind.CapsOff => IslandSettings.StatusCaps,
            Services.StatusKind.ImeChinese or Services.StatusKind.ImeEnglish or Services.StatusKind.InputLang => IslandSettings.StatusIme,
            Services.StatusKind.PowerPlugged or Services.StatusKind.PowerUnplugged or Services.StatusKind.BatteryLow => IslandSettings.StatusPower,
            Services.StatusKind.NetOff or Services.StatusKind.NetOn => IslandSettings.StatusNet,
            Services.StatusKind.BtConnected or Services.StatusKind.BtDisconnected => IslandSettings.StatusBt,
            _ => true,   // 邮箱断开 / 扩展断开 归现有总开关管
        };
        if (!wanted) return;
        // While a card, a drag or the popover is up, the event is dropped, not queued.
        if (_cardOn || _trayCardOn || OleDragOver || NestWindow.Instance.IsPopoverOpen) return; // 不压人
        RefreshQuiet(TargetScreen().Bounds, force: true);   // 全屏判据不等 33 帧才量
        // RefreshQuiet runs with force just before this, so the quiet test uses a fresh reading.
        if (_quietNow) return;   // 免打扰时不冒状态条
        _status = ev;
        // Input-method switches show for 1200 ms; every other status shows for 1600 ms.
        _statusUntil = Environment.TickCount64 + (ev.Kind is Services.StatusKind.ImeChinese or Services.StatusKind.ImeEnglish ? 1200 : 1600);
    }

    private static void OnCode(Services.Mail.MailCode code, string account)
    {
        if (!_on || !IslandSettings.ShowMail) return;  // 开关是统一的，各条路径都判
        var now = Environment.TickCount64;
        // Pruned first so the duplicate check below ignores codes that have expired.
        PruneCodes(now);
        // Duplicates are matched by code text. A code that returns after it expired or was
        // dismissed counts as new.
        if (_codes.Any(x => x.C.Code == code.Code)) return;   // 同一条刷新/重连会被再判一回
        // A non-positive validity falls back to a ten-minute window.
        var win = code.Valid <= TimeSpan.Zero ? TimeSpan.FromMinutes(10) : code.Valid;
        var ce = new CodeEntry { C = code, Account = account, At = now, Expire = now + (long)win.TotalMilliseconds };
        // Copied codes leave, the new one goes first, and the queue is cut to two. Example: [A, B]
        // both uncopied, C arrives → [C, A]; B is lost.
        _codes.RemoveAll(x => x.Copied);          // 复制过的就算看到过了
        _codes.Insert(0, ce);
        while (_codes.Count > 2) _codes.RemoveAt(_codes.Count - 1);
        // Auto-copy goes through SensitiveClipboard. The entry counts as copied only when SetText
        // succeeds, so a failure leaves it on the big card.
        if (IslandSettings.AutoCopyCode && Services.SensitiveClipboard.SetText(code.Code)) { ce.Copied = true; Log("island code auto-copied"); }   // 显示层的验证码不落 History(PM §7)
        // 自动弹出又没被摸过的卡,新码来了让出去（PM §7）
        if (_cardOn && _cardAuto && !_cardHovered) { CloseCard(); Log("island code: auto card yields"); }
        // The source is logged only when it contains no digits; otherwise "?" is written in its
        // place.
        Log("island code from " + (code.Source.Any(char.IsAsciiDigit) ? "?" : code.Source) + " valid=" + (int)win.TotalMinutes + "m queue=" + _codes.Count);
    }

    private static void PruneCodes(long now)
    {
        // Expiry uses TickCount64, so changes to the wall clock do not shorten or extend a code.
        _codes.RemoveAll(x => now >= x.Expire);   // 过期的自己没了,不用用户关(PM §7)
    }

    /// <summary>
    /// Both copy entry points go through CopyEntry; either does nothing when its code slot is
    /// empty.
    /// </summary>
    internal static void CopyCode() => CopyEntry(CurCode);
    internal static void CopyOtherCode() => CopyEntry(OtherCode);

    private static void CopyEntry(CodeEntry? c)
    {
        if (c == null) return;
        var ok = Services.SensitiveClipboard.SetText(c.C.Code);
        // Copied only becomes true on success, and a failed copy never clears an earlier success.
        c.Copied = ok || c.Copied;                         // 复制失败就别标,岛上还在你再点一次
        // BigDone is set even on failure, so the big card gives way after any click.
        c.BigDone = true;                                 // 不管成没成——用户惦记过了,让出去
        ShowToast(ok ? "已复制 " + c.C.Code : "复制失败，再点一次", 1600, null);   // 反馈照旧
        Log("island code copied ok=" + ok);
    }

    internal static string LeftText(long expire)
    {
        // Minutes round up and seconds round down with a floor of 1. Example: 61000 ms → (61000 +
        // 59999) / 60000 = 2 minutes; exactly 60000 → 1 minute; 500 ms → 1 second.
        var left = expire - Environment.TickCount64;
        if (left <= 0) return "已过期";
        if (left >= 60_000) return $"还剩 {(left + 59999) / 60000} 分";
        return $"还剩 {Math.Max(1, left / 1000)} 秒";
    }

    // ── 邮箱连接状态 ────────────────────────────────────────
    private static void OnMailState(string address, string state)
    {
        // One timestamp is used for a newly broken address; an address already broken keeps its
        // start time.
        var now = Environment.TickCount64;
        // A connected or not-connected state removes the address from the broken list, but only
        // connected re-arms its alert, so closing a mailbox never produces or resets an alert.
        if (state is "已连接" or "未连接") { _mailBad.Remove(address); if (state == "已连接") _mailAlerted.Remove(address); return; } // 未连接=关了,不报
        // Known states become short reasons; the connecting state becomes an empty reason, which
        // never creates or changes an entry. Any other text is kept as the reason.
        var why = state == "没有授权码" ? "没有授权码"
            : state.Contains("授权码") ? "授权码不对"
            : state.Contains("连不上") ? "连不上" : state == "连接中…" ? "" : state;
        // When only the reason changes the original start time is kept, so the ten-minute clock in
        // BrokenEnough keeps running.
        if (_mailBad.TryGetValue(address, out var cur))
        {
            if (why.Length > 0 && cur.Why != why)
                _mailBad[address] = (cur.At, why);   // 原因变了只换原因,起始时刻不动
        }
        else if (why.Length > 0) _mailBad[address] = (now, why);
    }

    /// <summary>
    /// Counts the addresses that pass BrokenEnough right now; the pill menu shows this number in
    /// its mail entry.
    /// </summary>
    internal static int MailBrokenCount =>
        _mailBad.Count(kv => BrokenEnough(kv.Value, Environment.TickCount64));

    /// <summary>
    /// Credential and login reasons count at once; any other reason counts only 600000 ms after its
    /// start. Example: a connection failure first seen at t = 0 counts from t = 600000.
    /// </summary>
    private static bool BrokenEnough((long At, string) v, long now) =>
        v.Item2 == "授权码不对" || v.Item2 == "没有授权码" || v.Item2 == "需要重新登录"
        || now - v.At >= 10 * 60_000;

    /// <summary>授权码/登录问题立刻报,其他断开持续 10 分钟才报,每个邮箱只报一次(PM §7)。
    /// 连一次就好的瞬断不报</summary>
    private static void CheckMailBroken(long now, bool busy)
    {
        // The 5000 ms throttle advances even when the checks below then return early.
        if (now - _mailCheckAt < 5000) return;
        _mailCheckAt = now;
        // Busy, focus, quiet or fullscreen hold the alert back; the address stays unalerted and is
        // tried again at a later check.
        if (busy || FocusNow || _quietNow || _fsNow) return;   // 全屏在播视频时不掏嗓子
        if (_status != null || _cardOn || _trayCardOn || _aiCardOn || OleDragOver || NestWindow.Instance.IsPopoverOpen) return;
        // Iterates a snapshot and returns after the first alert, so at most one mailbox is
        // announced per check and the rest wait for later checks.
        foreach (var (addr, (At, Why)) in _mailBad.ToList())
            if (BrokenEnough((At, Why), now) && !_mailAlerted.Contains(addr))
            {
                _mailAlerted.Add(addr);
                // Prefers the provider's name and falls back to the domain after '@'.
                var name = Services.Mail.MailProviders.ForAddress(addr)?.Name
                    ?? (addr.Contains('@') ? addr[(addr.IndexOf('@') + 1)..] : "邮箱") ?? "邮箱";
                _status = new Services.StatusEvent(Services.StatusKind.MailBroken, name + " 断开了", Why);
                _statusUntil = now + 3000;
                Log("mail broken alert " + name + " " + Why);
                return;
            }
    }

    /// <summary>外部待办出问题时留一句,等岛空下来用状态条报出来</summary>
    internal static void ExtAlert(string text) => _extAlertText = text;
    /// <summary>
    /// Toasts are ignored while the island is off.
    /// </summary>
    internal static void ExtToast(string text) { if (!_on) return; ShowToast(text, 2800, null); }

    /// <summary>
    /// Not throttled: runs every Tick but shows the text only when nothing else is on the island,
    /// then clears it.
    /// </summary>
    private static void CheckExtAlert(long now, bool busy)
    {
        // With nothing pending there is nothing to check.
        if (_extAlertText == null) return;
        if (busy || FocusNow || _quietNow || _fsNow) return;
        if (_status != null || _cardOn || _trayCardOn || _aiCardOn || OleDragOver || NestWindow.Instance.IsPopoverOpen) return;
        // Taken and cleared in one step, so the same text is shown only once.
        var t = _extAlertText; _extAlertText = null;
        _status = new Services.StatusEvent(Services.StatusKind.ExtBroken, t, null);
        _statusUntil = now + 3000;
        Log("ext alert shown");
    }

    private static void RefreshQuiet(Rectangle sb, bool force = false)
    {
        var now = Environment.TickCount64;
        // Without force the detector runs at most once per 1000 ms; the callbacks and the morph
        // methods pass force to get a fresh reading.
        if (!force && now - _fsAt < 1000) return;
        _fsAt = now;
        bool full = Services.FullscreenDetector.IsFullscreenForScreen(sb, out var via, out bool fori);
        _fsNow = full;
        _quietNow = via == 6;   // 专注/通话/录屏里连非模态控件也不动（PM §7）
        var key = via + "|" + fori;
        if (key != _fsLogKey) { _fsLogKey = key; Log($"island quiet state={via} fg-on-screen={fori}"); }
    }

    internal static void ShowRowMenu(int row, Point screen)
    {
        var slides = Slides();
        // The row is counted from the first visible slide; a negative row counts as 0. An index
        // past the end falls back to Background, which opens the pill menu.
        int i = _sel + Math.Max(0, row);
        var kind = i >= 0 && i < slides.Count ? slides[i] : SlideKind.Background;
        var items = new List<GeniusMenuItem>();
        if (kind == SlideKind.Code || kind == SlideKind.Code2)
        {
            // A code row whose entry has gone, for example after it expired, also falls back to
            // the pill menu.
            var c = kind == SlideKind.Code ? CurCode : OtherCode;
            if (c != null)
            {
                items.Add(new GeniusMenuItem("复制 " + c.C.Code, "copy", () => CopyEntry(c)));
                // Dismissing removes the entry outright, and the other code moves up.
                items.Add(new GeniusMenuItem("不用了，拿掉", "close", () => { _codes.Remove(c); Log("island code dismissed"); }));
            }
            else { ShowPillMenu(screen); return; }
        }
        else if (kind == SlideKind.Todo && _live.Count > 0)
        {
            var id = _live[0].Id;
            // Complete and snooze force a data refresh, so the row changes at once instead of
            // after the 1000 ms throttle.
            items.Add(new GeniusMenuItem("完成", "check", () => { IslandTodo.Complete(id); RefreshData(Environment.TickCount64, true); }));
            items.Add(new GeniusMenuItem("10 分钟后再提醒", "clock", () => { IslandTodo.Snooze(id, TimeSpan.FromMinutes(10)); RefreshData(Environment.TickCount64, true); }));
            items.Add(new GeniusMenuItem("打开详情", "doc", () => IslandTodo.Open(id)));
        }
        else { ShowPillMenu(screen); return; }   // 其余的行 → 岛本身的菜单
        // Opens the menu at the screen point given by the caller.
        TodoMenuWindow.ShowAt(items, screen.X, screen.Y);
    }

    /// <summary>岛本身的右键菜单（Near 态下落在空背景也能找到设置入口，PM §7）</summary>
    internal static void ShowPillMenu(Point screen)
    {
        // The mail entry shows the broken-mailbox count when it is above zero. The status toggle
        // flips StatusHud, saves it, and shows as checked while on.
        var items = new List<GeniusMenuItem>
        {
            new(MailBrokenCount > 0 ? $"邮箱验证码…（{MailBrokenCount} 个断开）" : "邮箱验证码…", "mail",
                () => MailSettingsWindow.ShowWindow()),
            new("系统状态提示", "info", () => { IslandSettings.StatusHud = !IslandSettings.StatusHud; IslandSettings.Save(); }) { Checked = IslandSettings.StatusHud },
        };
        // Message items go first, above the settings entries.
        items.InsertRange(0, ImMenuItems());
        // "Clear tray" is offered only when the tray has files; it uses TrayAction, so the undo
        // toast comes with it.
        if (TrayStore.Count > 0)
        {
            items.Add(GeniusMenuItem.Separator());
            items.Add(new GeniusMenuItem("清空中转", "close", () => TrayAction("clear", new List<string>())));
        }
        items.Add(GeniusMenuItem.Separator());
        items.Add(new GeniusMenuItem("灵动岛设置…", "gear", () => { try { SettingsCenterWindow.OpenSection("灵动岛"); } catch { } }));
        TodoMenuWindow.ShowAt(items, screen.X, screen.Y);
    }


    private static void RefreshData(long now, bool force = false)
    {
        if (force || now - _liveAt >= 1000)
        {
            _liveAt = now;
            try { _live = IslandSettings.ShowTodo ? IslandTodo.Live(DateTime.Now) : new(); }
            catch { _live = new(); }
        }
        if (force || now - _eventAt >= 3000)
        {
            _eventAt = now;
            try { _event = IslandTodo.EventToday(DateTime.Now); }
            catch { _event = null; }
        }
        if (force || now - _ambAt >= 20000)
        {
            _ambAt = now;
            // RefreshAmbient resets its fields before it reads, so after an exception they hold
            // whatever it had set up to that point.
            try { RefreshAmbient(DateTime.Now); }
            catch { /* 背景行没有就没有 */ }
        }
    }

    private static void RefreshAmbient(DateTime now)
    {
        // Reset first, so a missing home tile leaves no stale next, countdown or count.
        _next = null; _countdown = null; _todayLeft = 0;
        if (NoteStore.HomeTile()?.Config.Items is not { } items) return;

        var cand = items.Where(i => !i.IsEvent() && !i.IsCompleted && !i.IsPinned).ToList();
        _todayLeft = cand.Count(i => IslandTodo.IsTodayPending(i, now));

        // The next item must be due more than 15 minutes and less than 24 hours ahead; nearer
        // items are not chosen here.
        var todo = cand.Where(i => i.ReminderTime > now.AddMinutes(15)
                                && i.ReminderTime < now.AddHours(24))
                       .OrderBy(i => i.ReminderTime).FirstOrDefault();
        if (todo?.ReminderTime is { } tt)
            _next = (todo.Id, ZenithGlassRenderer.SanitizeGdiString(todo.Title ?? ""), tt);

        // 近期倒计时:没过去的活动里挑最近的一个
        (string Id, string Title, int Days)? best = null;
        // Picks the uncompleted event with the fewest days left. Ties keep the first one found,
        // and an event that throws is skipped.
        foreach (var ev in items.Where(i => i.IsEvent() && !i.IsCompleted))
        {
            try
            {
                var x = ev.GetCountdownInfo(now.Date);
                // Skips entries whose countdown info has its fourth item true or a negative day
                // count.
                if (x.Item4 || x.Item1 < 0) continue;
                if (best is null || x.Item1 < best.Value.Days)
                    best = (ev.Id, ZenithGlassRenderer.SanitizeGdiString(ev.Title ?? ""), x.Item1);
            }
            catch { }
        }

        // Settings are applied after the calculation, so turning one off empties its field without
        // touching the others.
        _countdown = IslandSettings.ShowCountdown ? best : null;
        if (!IslandSettings.ShowTodo) { _next = null; _todayLeft = 0; }
    }

    /// <summary>行的内容。新码优先于待办（PM §8：新出现比常驻的更抢眼）。</summary>
    private static List<Act> LiveActs(long now, DateTime nowDt)
    {
        var cand = new List<Act>();
        var ce = CurCode;
        if (ce != null) cand.Add(new Act(SlideKind.Code, "code:" + ce.C.Code, ce.Copied ? 12 : 100));
        var ce2 = OtherCode;
        if (ce2 != null) cand.Add(new Act(SlideKind.Code2, "code:" + ce2.C.Code, ce2.Copied ? 11 : 98));
        // 只排最近的那条待办:到点前越近分越高,过点越久分越低
        if (_live.Count > 0)
        {
            var it = _live[0];
            var left = it.When - nowDt;
            // Example scores: due up to 2 minutes ago → 95; 10 minutes overdue → max(10, 40 - 10)
            // = 30; 30 or more minutes overdue → 10; due within 60 s → 90; within 5 minutes → 70;
            // later → 50.
            int s = left <= TimeSpan.Zero
                ? (left > TimeSpan.FromMinutes(-2) ? 95 : Math.Max(10, 40 - (int)(-left.TotalMinutes)))
                : left.TotalSeconds <= 60 ? 90 : left.TotalMinutes <= 5 ? 70 : 50;
            cand.Add(new Act(SlideKind.Todo, "todo:" + it.Id + "@" + it.When.Ticks, s));   // 改了提醒时间=新项,按新时间算（踩过一次）
        }
        // 消息未读:有别的 App 在说话,岛上叫一声(PM 2026-05-25)
        if (_im.Count > 0) { var im = _im[0]; cand.Add(new Act(SlideKind.Im, "im:" + im.App + "@" + im.Bursts, (DateTime.Now - im.LastAt).TotalMinutes < 3 ? 60 : 30)); }
        // The tray row needs both files in the tray and the tray setting on.
        if (TrayStore.Count > 0 && IslandSettings.ShowTray) cand.Add(new Act(SlideKind.Tray, "tray", 20));
        // Only one AI row: out wins over low.
        if (AiOut != null) cand.Add(new Act(SlideKind.Ai, "ai:out", 25));   // 用量归零=会话用完
        else if (_ai.Any(q => q.Ok && q.Low)) cand.Add(new Act(SlideKind.Ai, "ai:low", 22));

        var withSeen = new List<Act>(cand.Count);
        foreach (var a in cand)
        {
            // The first sighting of a key starts its freshness window.
            if (!_firstSeen.ContainsKey(a.Key)) _firstSeen[a.Key] = now;
            var s = a.Score;
            // Example: a new uncopied code scores 130 for its first 10 s, then 100, and 80 for
            // five minutes after being seen in Near.
            if (now - _firstSeen[a.Key] < 10000) s += 30;       // 新出现:10 秒"新鲜度"
            if (_seenUntil.TryGetValue(a.Key, out var su) && now < su) s -= 20;   // 被看过:退潮
            withSeen.Add(a with { Score = s });
        }
        // Above 64 keys, first-seen stamps are dropped for keys missing from the previous tick's
        // rows; _acts has not yet been replaced by this call's result.
        if (_firstSeen.Count > 64)
            foreach (var k in _firstSeen.Keys.ToList()) if (_acts.All(r => r.Key != k)) _firstSeen.Remove(k);
        // Above 64 keys, only seen marks that have expired are dropped.
        if (_seenUntil.Count > 64)
            foreach (var k in _seenUntil.Keys.ToList()) if (_seenUntil[k] < now) _seenUntil.Remove(k);
        return withSeen.Select((a, i) => (a, i)).OrderByDescending(x => x.a.Score).ThenBy(x => x.i).Select(x => x.a).ToList();
    }

    /// <summary>没有候选行时显示的背景行:下一件事(或空背景)、倒计时、AI 用量。</summary>
    private static List<SlideKind> BackgroundRows()
    {
        // The first row is always Next or Background, so the background list has one to three
        // rows.
        var rows = new List<SlideKind> { _next.HasValue ? SlideKind.Next : SlideKind.Background };
        if (_countdown.HasValue) rows.Add(SlideKind.Countdown);
        if (_ai.Any(q => q.Ok)) rows.Add(SlideKind.Ai);
        return rows;
    }

    /// <summary>
    /// Background rows appear only when there are no candidate rows; the two kinds are never mixed.
    /// </summary>
    internal static List<SlideKind> Slides()
    {
        // 有候选行就列候选行,没有才退到背景行
        if (_acts.Count <= 0) return BackgroundRows();
        return _acts.Select(a => a.Kind).ToList();
    }
    /// <summary>
    /// The row count the view shows at once; Wheel and Tick clamp _sel against it.
    /// </summary>
    internal static int StackVisible => _acts.Count > 0 ? 3 : 2;   // 有候选行时露三行,只有背景行时露两行

    /// <summary>滚轮翻行（挨边为止）。摸一下算看过,否则瘦岛里轻滚一下就弹回去(PM §8)。</summary>
    internal static void Wheel(int dir)
    {
        // Scrolling keeps the island expanded for another 1500 ms.
        var now = Environment.TickCount64; _nearUntil = now + 1500;
        var n = Slides().Count; var vis = StackVisible;
        // Clamps so the visible window stays full. Example: 5 rows with 3 visible → _sel from 0 to
        // 2.
        _sel = Math.Clamp(_sel + dir, 0, Math.Max(0, n - vis));
        _selAt = now;
    }

    internal static void CardWheel(int dir){
        if (!_cardOn || _cardIsEvent || _live.Count <= 1) return;          // 只有待办多张时才翻
        var ix = _live.FindIndex(t => t.Id == _cardId);
        ix = ((ix + dir) % _live.Count + _live.Count) % _live.Count;       // 首尾相接
        _cardId = _live[ix].Id; _cardHovered = true;                      // 翻过就钉住,别自己关
        if (_pill is not null) _pill.Card = CardState.Normal;             // 换一张,卡面回到常态
    }

    /// <summary>点了某行的气泡:码→复制,用量→用量卡,中转→中转卡,消息→打开应用,待办→开卡</summary>
    internal static void BubbleClicked(SlideKind k)
    {
        if (k == SlideKind.Code || k == SlideKind.Code2) { if (k == SlideKind.Code) CopyCode(); else CopyOtherCode(); return; }
        if (k == SlideKind.Ai) { OpenAiCard(); return; }
        if (k == SlideKind.Tray) { OpenTrayCard(); return; }
        if (k == SlideKind.Im && _im.Count > 0) { var im = _im[0]; OpenIm(im.App); return; }
        if (k == SlideKind.Todo && _live.Count > 0) { ShowCard(_live[0].Id, false, false); _cardHovered = true; return; }
    }
    private static string AlertKey(IslandTodoItem it) => it.Id + "@" + it.When.Ticks;
    /// <summary>没什么在动时把轮询从 33 毫秒放慢到 200 毫秒(PM §12)。</summary>
    private static void SetTickInterval(int ms)
    {
        // Writes the interval only when it differs from the current one.
        if (_timer is not null && _timer.Interval != ms) _timer.Interval = ms;
    }

    // 每分钟记一次轮询次数和 CPU 用量
    private static int _ticks;
    /// <summary>
    /// Tick count of the last perf line; 0 until the first PerfLine, which only records a baseline.
    /// </summary>
    private static long _perfAt;
    private static TimeSpan _perfCpu;

    /// <summary>
    /// Logs ticks and CPU milliseconds per elapsed minute. Example: 1800 ticks over 60000 ms → 1800
    /// per minute. The 0.001-minute floor avoids dividing by zero.
    /// </summary>
    private static void PerfLine(long now)
    {
        try
        {
            var cpu = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
            if (_perfAt != 0)
            {
                var m = Math.Max(0.001, (now - _perfAt) / 60000.0);
                Log($"perf island ticks/min={_ticks / m:0} cpu ms/min={(cpu - _perfCpu).TotalMilliseconds / m:0} interval={_timer?.Interval}");
            }
            _perfCpu = cpu;
        }
        catch { }
        // The counters reset even when reading the process CPU time failed.
        _perfAt = now; _ticks = 0;
    }

    private static void Tick()
    {
        var p = _pill;
        // No work while the island is off or the pill is gone.
        if (p is null || p.IsDisposed || !_on) return;
        // 显示器热插拔/换分辨率：主屏变了就重新贴一次，没变就是空操作
        var screen0 = TargetScreen();
        // A display change or resolution change moves the pill to the new primary bounds.
        if (p.ScreenBounds != screen0.Bounds) p.PlaceOn(screen0);
        var now = Environment.TickCount64;
        var nowDt = DateTime.Now;

        // The cursor is polled every tick instead of waiting for mouse events.
        Native.Win32.GetCursorPos(out var pt);
        var cur = new Point(pt.x, pt.y);
        var nest = NestWindow.Instance;
        // Read once so every decision in this tick uses the same popover state.
        bool nestOpen = nest.IsPopoverOpen;
        RefreshData(now);
        // 超出保留天数/容量上限的文件从中转区消失（PM §8:不让历史压过近期）——每 5 秒扫一次就够了
        if (now - _traySweepAt >= 5000)
        {
            // Sweeps the tray at most every 5000 ms; errors are ignored.
            _traySweepAt = now;
            try { TrayStore.Sweep(DateTime.Now); }
            catch { }
        }

        // 到点的提示收掉
        if (_toast != null && now >= _toastUntil) { _toast = null; _toastAct = null; }
        // Toasts and status strips expire against their own end ticks.
        if (_status != null && now >= _statusUntil) _status = null;
        // Expired codes leave before any row or mode is computed.
        PruneCodes(now);
        _ticks++;
        if (now - _perfAt >= 60000) PerfLine(now);   // 温度自检(PM §12)
        Services.ImNotify.Tick();
        // A fresh snapshot of pending messages after ImNotify's own tick.
        _im = Services.ImNotify.Pending;
        // The message moment closes when its time is up or its app no longer has pending messages.
        if (_imMoment is { } im0 && (now >= _imMomentUntil || _im.All(x => x.App != im0.App))) _imMoment = null;  // 没了或到点就收(PM 2026-05-25)
        RefreshQuiet(screen0.Bounds);
        // 全屏时整岛退场
        if (IslandSettings.HideInFullscreen && _fsNow)
        {
            // 全屏 = 免打扰:到点的事只落库不弹条
            foreach (var it in _live)
                if (it.When <= nowDt && _alerted.Add(AlertKey(it))) IslandTodo.MarkReminded(it.Id);
            // Any open card closes and the status strip is dropped.
            if (_cardOn) CloseCard();
            _status = null;
            // 全屏隐藏整个岛 — 代码浮卡也退场,不留虚假浮层(PM §7)
            if (p.Visible) p.Hide();
            IslandCat.OnIslandTick(false, false);
            // Ticks slow to 200 ms while hidden.
            SetTickInterval(200);   // 全屏里不绘制，慢着点
            return;
        }
        // Shows the pill again after fullscreen ends, without taking focus.
        if (!p.Visible) p.ShowNoActivate();   // 全屏期间被 Hide 掉,退出来自己回
        // 全屏/免打扰结束:挂着的消息补一次汇总(PM 2026-05-25)
        if (_imHeld && !FocusNow && !_quietNow) { _imHeld = false; if (_im.Count > 0 && !_cardOn && !nestOpen) { _imMoment = _im[0]; _imSummary = true; _imMomentUntil = now + 4000; Log("im summary " + _im.Count); } }

        // Horizontal centre of the primary screen; all the hot bands below are measured from it.
        int cx = screen0.Bounds.Left + screen0.Bounds.Width / 2;
        // Raw left-button state, polled rather than taken from click events.
        bool lmb = (Native.Win32.GetAsyncKeyState(0x01) & 0x8000) != 0;
        // A maximized foreground window changes how the island expands and rests, except while the
        // Nest popover is open.
        var maxedFg = MaximizedForegroundOn(screen0) && !nestOpen;

        // 待办到点:自己弹一张卡(PM §8)。Nest 开着时不弹
        foreach (var it in _live)
        {
            if (it.When > nowDt || !_alerted.Add(AlertKey(it))) continue;
            if (nowDt - it.When > TimeSpan.FromMinutes(2)) continue; // 应用晚了一会儿才开也不补叫
            IslandTodo.MarkReminded(it.Id);
            // The reminder is marked even when the Nest, a morph or another card blocks the auto
            // card.
            if (!nestOpen && !NestMorph.Running && !_cardOn) ShowCard(it.Id, auto: true, isEvent: false);
        }

        if (_event is { } ev && nowDt.Hour >= 9 && _eventCardDay != nowDt.Date && !_cardOn && !nestOpen && !NestMorph.Running && _live.Count == 0)
        { _eventCardDay = nowDt.Date; ShowCard(ev.Id, auto: true, isEvent: true); }   // 待办优先，不压自己（PM §9）

        // ── 卡的收回判定 ──
        if (_cardOn)
        {
            if (nestOpen || NestMorph.Running)
            {
                CloseCard();                          // 大家族优先:自动收掉,手动的也是
            }
            else if (_cardCloseAt > 0)                // 「完成」之后的沉底动画在走（PM §8）
            {
                if (now >= _cardCloseAt) CloseCard(refresh: true);
            }
            else if (!_cardIsEvent && _live.All(i => i.Id != _cardId)) CloseCard(); // 待办没了=做完了
            else
            {
                // The hover zone is the pill rectangle grown by 13 DIP on each side.
                var zone = Rectangle.Inflate(p.CurrentRect(), p.Dip(13), p.Dip(13));
                // A press outside closes only on its first frame, because _btnPrev is still false
                // then.
                if (zone.Contains(cur)) { _cardHovered = true; _cardLeaveAt = 0; }
                else if (lmb && !_btnPrev) CloseCard();        // 点到岛外就收起
                else if (_cardAuto && !_cardHovered)
                {
                    // An untouched auto card closes after 4000 ms with a maximized window in
                    // front, or after 8000 ms otherwise; the leave timer does not apply to it.
                    if (now - _cardShownAt >= (maxedFg ? 4000 : 8000)) CloseCard();
                }
                else if (_cardLeaveAt == 0) _cardLeaveAt = now;
                else if (now - _cardLeaveAt >= 800) CloseCard();
            }
        }
        // ── 中转卡:移开或点外面就收（PM §10）────────────────
        if (_trayCardOn)
        {
            // The tray card closes once the tray is empty or the Nest or a morph takes over.
            if (nestOpen || NestMorph.Running || TrayStore.Count == 0) { _trayCardOn = false; }
            else
            {
                var zone = Rectangle.Inflate(p.CurrentRect(), p.Dip(13), p.Dip(13));
                if (zone.Contains(cur)) _trayLeaveAt = 0;
                else if (lmb && !_btnPrev) _trayCardOn = false;
                else if (_trayLeaveAt == 0) _trayLeaveAt = now;
                else if (now - _trayLeaveAt >= 800) _trayCardOn = false;
            }
        }
        // The AI card follows the same rules and also closes when no quotas exist.
        if (_aiCardOn)
        {
            if (nestOpen || NestMorph.Running || !_ai.Any()) { _aiCardOn = false; }
            else
            {
                var zone = Rectangle.Inflate(p.CurrentRect(), p.Dip(13), p.Dip(13));
                if (zone.Contains(cur)) _aiLeaveAt = 0;
                else if (lmb && !_btnPrev) _aiCardOn = false;
                else if (_aiLeaveAt == 0) _aiLeaveAt = now;
                else if (now - _aiLeaveAt >= 800) _aiCardOn = false;
            }
        }
        // Updated after all three cards have checked it, so they share one press edge.
        _btnPrev = lmb;
        // The earliest-resetting quota that is out, or null.
        var quota = AiOut;

        // ── AI 额度提示 ──
        var aiMoment = _aiMomentQ != null && now < _aiMomentUntil;
        // A running AI moment overrides the standing quota shown; without one the pill gets kind 1
        // and the out quota, which may be null.
        p.Ai = _ai; p.AiQ = aiMoment ? _aiMomentQ : quota; p.AiKind = aiMoment ? _aiMomentKind : 1;

        bool nearNow;
        // While already expanded, the grown pill rectangle counts as hovered, so the cursor can
        // move down into the taller expanded island.
        if (p.IsNear)
        {
            var zo = Rectangle.Inflate(p.CurrentRect(), p.Dip(10), p.Dip(10));
            nearNow = zo.Contains(cur);
        }
        else nearNow = false;
        // The trigger band is 44 DIP tall and 180 DIP either side of centre.
        bool inZone = nearNow || (cur.Y >= screen0.Bounds.Top && cur.Y <= screen0.Bounds.Top + p.Dip(44)
                   && Math.Abs(cur.X - cx) <= p.Dip(180)); // 展开时的岛 + 顶端一条带子
        // The wider sticky band, 64 DIP by 230 DIP, lets the 350 ms hold run out instead of
        // cutting it to 120 ms.
        bool inSticky = nearNow || (cur.Y >= screen0.Bounds.Top && cur.Y <= screen0.Bounds.Top + p.Dip(64)
                   && Math.Abs(cur.X - cx) <= p.Dip(230));

        // ── 展开(PM §8) ──
        // 最大化窗口在前台时,要在顶边停住 0.3 秒或按下鼠标才展开;
        // 否则进带子 120 毫秒就展开,离开后 350 毫秒收回。
        bool expanded;
        // With a maximized window in front, only the top 2 DIP within 120 DIP of centre counts.
        // Example: the cursor reaches the edge at t = 1000 and the island expands from t = 1300 if
        // it stays; a press in the band expands it at once.
        if (maxedFg && !p.IsNear)
        {
            bool topHot = cur.Y <= screen0.Bounds.Top + p.Dip(2)
                       && Math.Abs(cur.X - cx) <= p.Dip(120);
            if (topHot) { if (_dwellSince == 0) _dwellSince = now; }
            else _dwellSince = 0;
            expanded = (topHot && now - _dwellSince >= 300) || (lmb && inZone);
        }
        else
        {
            // Elsewhere, after 120 ms in the band (at once when already expanded or pressing),
            // each tick pushes _nearUntil 350 ms ahead. Outside the sticky band the hold is cut to
            // at most 120 ms.
            _dwellSince = 0;
            if (inZone) { if (_zoneSince == 0) _zoneSince = now;
                if (p.IsNear || lmb || now - _zoneSince >= 120) _nearUntil = now + 350; }
            else { _zoneSince = 0; if (!inSticky) _nearUntil = Math.Min(_nearUntil, now + 120); }   // 吸顶区内让 350ms 自己退掉
            // Expanded is a pure time test, so the island collapses on its own once the hold runs
            // out.
            expanded = now < _nearUntil;
        }

        var live = _live.Count > 0 ? _live[0] : null;

        // 候选行这里只算一遍,显示直接用(行顺序跟候选分数走)
        _acts = LiveActs(now, nowDt);
        // Candidate rows are computed once per tick, and Slides reads the result.
        var slides = Slides();
        // Collapsing always returns to the top row.
        if (!expanded) _sel = 0;   // Near 之外回默认行
        // Reclamped because the number of rows can shrink between ticks.
        _sel = Math.Clamp(_sel, 0, Math.Max(0, slides.Count - StackVisible));

        // 展开停稳 0.8 秒后,露出来的那几行才算看过（PM §8）
        if (p.Mode == PillMode.Near && p.Settled)
        {
            // After Near has settled for 800 ms, the rows in the visible window are marked seen
            // for 300000 ms, once per Near session. Leaving Near resets this, while an unsettled
            // Near changes nothing.
            if (_nearShownAt == 0) _nearShownAt = now;
            else if (!_seenMarked && now - _nearShownAt >= 800)
            { _seenMarked = true; foreach (var a in _acts.Skip(_sel).Take(StackVisible)) _seenUntil[a.Key] = now + 300_000; }
        }
        else if (p.Mode != PillMode.Near) { _nearShownAt = 0; _seenMarked = false; }

        var ce = CurCode;

        // ── 行稳定化(PM §9) ──
        // 没展开时停着的那行不轻易换:新的头名要高出 10 分才顶掉它。
        var vis = _acts.Where(a => a.Key != "ai:low").ToList();
        // The AI-low row never becomes the resting row.
        if (vis.Count == 0) _restKey = null;
        else
        {
            // The resting row changes only when it disappears or a new top row beats it by 10
            // points. Example: resting at 90, a top of 95 keeps it and 100 takes over.
            int ki = vis.FindIndex(a => a.Key == _restKey);
            if (ki < 0 || vis[0].Score >= vis[ki].Score + 10) _restKey = vis[0].Key;
        }
        // The resting row's index in the full list; when it is missing the collapsed mode falls
        // through to Background or Idle.
        int ri = _acts.FindIndex(a => a.Key == _restKey);
        var restKind = ri < 0 ? (SlideKind?)null : _acts[ri].Kind;
        // Every row except the resting one: the first is shown as the second row and the rest are
        // counted in MoreCount.
        var second = _acts.Where((a, i) => i != ri).ToList();
        p.Second = second.Count > 0 ? second[0].Kind : null;
        p.MoreCount = Math.Max(0, second.Count - 1);
        p.Slides = slides; p.Sel = _sel; p.StackVis = StackVisible;
        p.Next = _next; p.Countdown = _countdown; p.TodayLeft = _todayLeft;
        p.Live = live; p.Extra = Math.Max(0, _live.Count - 1);   // 一张卡只占一项,多行不能全堆成一排（PM §7）
        p.Event = _event; p.CardItem = _cardOn && !_cardIsEvent ? _live.FirstOrDefault(i => i.Id == _cardId) : null; p.CardIsEvent = _cardOn && _cardIsEvent;
        // Tray items are passed when the tray setting is on or the tray card is open.
        p.Tray = IslandSettings.ShowTray || _trayCardOn ? TrayStore.Items : Array.Empty<TrayEntry>(); // 行的话关了就空,自己正开着的卡照常
        p.ToastText = _toast; p.ToastAction = _toastAct != null;
        p.StatusEv = _status;
        // The pill always gets the current code first and the other code second, independent of
        // the order of the rows.
        p.Code = ce?.C; p.CodeCopied = ce?.Copied ?? false; p.CodeExpire = ce?.Expire ?? 0;
        { var c2 = OtherCode; p.Code2 = c2?.C; p.Code2Copied = c2?.Copied ?? false; p.Code2Expire = c2?.Expire ?? 0; }
        // Message data is passed every tick; whether it shows depends on the mode below.
        p.Im = _im; p.ImQ = _imMoment; p.ImSummary = _imSummary;   // 消息浮层(PM 2026-05-25)
        // A moment counts only until its end tick, even if _imMoment has not been cleared yet.
        var imMoment = _imMoment != null && now < _imMomentUntil;
        // 验证码大卡停够设置的秒数后收成瘦条（PM §8）
        if (ce != null && !ce.BigDone && ce.BigShownAt > 0 && now - ce.BigShownAt >= IslandSettings.CodeSeconds * 1000L) ce.BigDone = true;
        // The big card is wanted until the code is copied or its dwell is done. The dwell ends
        // CodeSeconds after BigShownAt; for example 6 s gives 6000 ms.
        bool codeBigWant = ce != null && !ce.BigDone && !ce.Copied;
        // The thin strip shows any code that has not been copied.
        p.ThinCode = ce != null && !ce.Copied;

        // The first match wins: Away, then the cards, drop zone, toast, big code, status,
        // messages, AI moment and expansion, then resting rows. Resting rows and the AI moment
        // give way to Background while a maximized window is in front; the AI resting row needs an
        // out quota.
        var mode = nestOpen || NestMorph.Running ? PillMode.Away
                 : _cardOn ? PillMode.Card
                 : _trayCardOn ? PillMode.TrayCard
                 : _aiCardOn ? PillMode.AiCard
                 : OleDragOver ? PillMode.DropZone
                 : _toast != null ? PillMode.Toast
                 : codeBigWant ? PillMode.CodeBig
                 : _status != null ? PillMode.Status
                 : imMoment ? PillMode.Im
                 : aiMoment && !maxedFg ? PillMode.Ai
                 : expanded ? (lmb ? PillMode.NearPress : PillMode.Near)
                 : restKind is SlideKind.Code or SlideKind.Code2 ? (maxedFg ? PillMode.Background : PillMode.CodeRest)
                 : restKind == SlideKind.Todo ? (maxedFg ? PillMode.Background : PillMode.TodoRest)
                 : restKind == SlideKind.Im ? (maxedFg ? PillMode.Background : PillMode.ImRest)
                 : restKind == SlideKind.Tray ? (maxedFg ? PillMode.Background : PillMode.TrayRest)
                 : restKind == SlideKind.Ai && quota != null ? (maxedFg ? PillMode.Background : PillMode.AiRest)
                 : maxedFg ? PillMode.Background
                 : PillMode.Idle;

        // The dwell clock starts when the big card first appears, not when the code arrived, so a
        // code queued behind a card still gets its full time.
        if (mode == PillMode.CodeBig && ce!.BigShownAt == 0) ce.BigShownAt = now;   // 首次进大卡 = 验证码真正上岛的时刻
        // Mode changes go through SetMode, and content updates through TickContent afterwards.
        p.SetMode(mode);
        IslandCat.OnIslandTick(_cardOn, _cardAuto);
        p.TickContent();
        // Alert checks run after the mode is set, so a strip they raise appears on the next tick.
        CheckMailBroken(now, nest.IsPopoverOpen || NestMorph.Running);
        CheckExtAlert(now, nest.IsPopoverOpen || NestMorph.Running);
        // 鼠标在顶端附近、动画没停稳、有卡或浮层时 33 毫秒一帧，其余时候 200 毫秒够了(PM §12)
        bool nearTop = cur.Y >= screen0.Bounds.Top && cur.Y <= screen0.Bounds.Top + p.Dip(120)
                    && Math.Abs(cur.X - cx) <= p.Dip(300);
        // The fast 33 ms interval applies near the top (120 DIP tall, 300 DIP either side of
        // centre), while animating, with any card, drop, toast, strip or moment, on the big or
        // thin code, while pressing, or while a drag-opened Nest is open.
        SetTickInterval(nearTop || !p.Settled || _cardOn || _trayCardOn
            || _aiCardOn || OleDragOver || _toast != null || _status != null || imMoment || aiMoment
            || mode == PillMode.CodeBig || (mode == PillMode.Thin && p.ThinCode) || lmb || _openedByDrag ? 33 : 200);

        // The drag flag clears as soon as the Nest is closed by any means.
        if (!nestOpen) _openedByDrag = false;
        // A drag-opened Nest hides by itself once the cursor stays 700 ms outside the Nest bounds
        // (grown 21 DIP) and outside the top band. It only applies while the Nest is not the
        // foreground window and the button is up.
        if (_openedByDrag && nestOpen && Native.Win32.GetForegroundWindow() != nest.Handle && !lmb)
        {
            if (Rectangle.Inflate(nest.Bounds, p.Dip(21), p.Dip(21)).Contains(cur) || inZone) { _leaveTick = 0; return; }
            if (_leaveTick == 0) { _leaveTick = now; return; }
            if (now - _leaveTick >= 700) { _leaveTick = 0; _openedByDrag = false; nest.HideNest(); }
        }
    }

    /// <summary>弹一张展开卡（<see cref="IslandCardRenderer"/>）</summary>
    private static void ShowCard(string id, bool auto, bool isEvent)
    {
        _trayCardOn = false;    // 一个岛上只出一张（PM §8）
        // Every timer and hover field is reset, so an earlier card leaves nothing behind.
        _cardOn = true; _cardId = id; _cardIsEvent = isEvent; _cardAuto = auto; _cardHovered = false;
        _cardShownAt = Environment.TickCount64; _cardLeaveAt = 0; _cardCloseAt = 0;
        // The card face returns to its normal state.
        if (_pill is not null) _pill.Card = CardState.Normal;   // 卡面回到常态
        Log($"island card {(auto ? "auto" : "click")} {(isEvent ? "event" : "todo")} {id}");
    }

    private static void CloseCard(bool refresh = false)
    {
        // Clears the close stamp and id together, so the next Tick does not see stale card state.
        _cardOn = false; _cardCloseAt = 0; _cardId = null;
        // With refresh, a completed or snoozed item disappears at once instead of after up to 1000
        // ms.
        if (refresh) RefreshData(Environment.TickCount64, force: true);   // 完成/不再提醒后数据立刻掉,UI 不用等 1 秒
    }

    /// <summary>卡上按钮:done / later / s5…s1d / open / ok / nest(PM §8)。</summary>
    internal static void CardAction(string act)
    {
        var p = _pill;
        // Ignored when no card is open.
        if (p is null || !_cardOn) return;
        var id = _cardId;
        Log("island card action " + act);
        // Any button counts as touching the card, so the auto timeout no longer applies; an
        // unknown action only does this.
        _cardHovered = true;   // 点了按钮就别自己关
        switch (act)
        {
            case "done":
                // Only a successful Complete starts the Done animation; on failure the card stays
                // as it is.
                if (id == null || !IslandTodo.Complete(id)) break;
                p.Card = CardState.Done;              // 由图标自己淡进去＋沉到底（PM §8）
                // Tick closes the card 650 ms later with a data refresh, after the Done animation.
                _cardCloseAt = Environment.TickCount64 + 650;
                // 重复事项:完成后告诉用户下次是什么时候(PM 2026-05-25)
                var nx = NoteStore.FindItem(id);
                // For a repeating item still uncompleted after Complete, a toast shows its next
                // reminder time.
                if (nx is { IsCompleted: false } && !string.IsNullOrEmpty(nx.RepeatRule) && nx.ReminderTime is { } nt)
                    ShowToast("完成了 · 下次 " + TodoTimeInput.Preview(nt, DateTime.Now), 2200, null);
                break;
            case "later":
                // Shows the snooze choices; the s-actions then pick the delay.
                p.Card = CardState.Snooze;            // 换成延后选项
                break;
            case "s5": Snooze(id, TimeSpan.FromMinutes(5)); break;
            case "s10": Snooze(id, TimeSpan.FromMinutes(10)); break;
            case "s30": Snooze(id, TimeSpan.FromMinutes(30)); break;
            case "s60": Snooze(id, TimeSpan.FromHours(1)); break;
            case "s1d": Snooze(id, TimeSpan.FromDays(1)); break;
            case "open":
                CloseCard();
                if (id != null) IslandTodo.Open(id);
                break;
            case "ok":
                CloseCard();   // 这回不动（PM §8）
                break;
            case "nest":
                // The screen is read before the card closes; the Nest opens at the horizontal
                // centre of the pill's screen.
                var sb = p.ScreenBounds; CloseCard();
                NestWindow.ToggleFromTop(sb.Left + sb.Width / 2);  // 卡内兜底：从卡上直接打开大家族
                break;
        }
    }

    private static void Snooze(string? id, TimeSpan by)
    {
        // A null id only closes the card, with a data refresh.
        if (id != null) IslandTodo.Snooze(id, by);
        CloseCard(true);
    }

    /// <summary>用户真的点在岛上了（岛窗口收到点击时才调）。
    /// 轮询里的 <c>lmb</c> 不喊它——鼠标顶在屏幕正中会自己点出来开一次大家族,就是那个 bug</summary>
    internal static void Clicked(int row = 0)
    {
        var p = _pill;
        if (p is null) return;
        // While a card is open, clicks on the island do nothing, so a row under the card cannot
        // open by accident.
        if (_cardOn || _trayCardOn || _aiCardOn) return;   // 卡在那,点哪都当没点（避免底下那行被顺手打开）
        if (p.Mode == PillMode.Ai) { OpenAiCard(); return; }
        if (p.Mode == PillMode.Status && _status?.Kind == Services.StatusKind.MailBroken)
            { _status = null; MailSettingsWindow.ShowWindow(); return; }
        if (p.Mode == PillMode.Status && _status?.Kind == Services.StatusKind.ExtBroken)
            { _status = null; try { SettingsCenterWindow.OpenSection("外部待办"); } catch { } return; }   // 点=带去修
        if (p.Mode is PillMode.Im or PillMode.ImRest)
        {
            // Prefers the app of the current moment, then the first pending app.
            var app = _imMoment?.App ?? _im.FirstOrDefault()?.App;
            if (app != null) OpenIm(app);
            return;
        }
        var live = _live.FirstOrDefault();

        if (p.Mode == PillMode.Near && !NestWindow.Instance.IsPopoverOpen)
        {
            var slides = Slides();
            // Unlike ShowRowMenu, the row is clamped into range here, so a click below the last
            // row acts on the last row.
            var kind = slides.Count > 0 ? slides[Math.Clamp(_sel + Math.Max(0, row), 0, slides.Count - 1)] : SlideKind.Background;
            if (kind == SlideKind.Code && CurCode != null) { CopyCode(); return; }
            if (kind == SlideKind.Code2 && OtherCode != null) { CopyOtherCode(); return; }
            if (kind == SlideKind.Todo && live != null) { ShowCard(live.Id, false, false); _cardHovered = true; return; }  // 点展开里那一行 = 开卡
            if (kind == SlideKind.Tray && TrayStore.Count > 0) { OpenTrayCard(); return; }   // 展开里点到中转行 = 开中转卡（PM §10）
            if (kind == SlideKind.Ai) { OpenAiCard(); return; }                   // 用量行=开用量卡（PM §6/§7）
            if (kind == SlideKind.Im && _im.Count > 0) { OpenIm(_im[0].App); return; }   // 消息行=打开最前那个(PM 2026-05-25)
            // Background rows open or close the Nest at the screen centre.
            if (kind is SlideKind.Next or SlideKind.Countdown or SlideKind.Background)   // 背景行=开大家族（PM §11）
            { var s0 = p.ScreenBounds; Log("top handle click (glance)"); NestWindow.ToggleFromTop(s0.Left + s0.Width / 2); return; }
        }

        if (live != null && !NestWindow.Instance.IsPopoverOpen)
        {
            ShowCard(live.Id, false, false);      // 点岛本身/背景=开卡（PM §8）
            _cardHovered = true;

            return;                               // 再点一次或离开就收
        }

        // 中转区有东西就开中转卡;没东西才开大家族(PM §6/§9)
        if (TrayStore.Count > 0 && !NestWindow.Instance.IsPopoverOpen) { OpenTrayCard(); return; }
        var sb = p.ScreenBounds;
        Log("top handle click");
        NestWindow.ToggleFromTop(sb.Left + sb.Width / 2);
    }

    /// <summary>文件拖到岛上:直接打开只显示箱子的大家族。</summary>
    internal static void FilesDraggedIn()
    {
        // Does nothing when there is no pill or the Nest popover is already open.
        var p = _pill;
        if (p is null) return;
        var sb = p.ScreenBounds;
        if (NestWindow.Instance.IsPopoverOpen) return;     // Nest 已开就让它自己接
        // Clears any card and the drop highlight before the Nest opens.
        if (_cardOn) CloseCard();
        _trayCardOn = false;
        OleDragOver = false;
        // Marks the Nest as drag-opened so Tick can hide it when the cursor moves away.
        _openedByDrag = true; _leaveTick = 0;
        Log("top handle drag-open boxes");
        NestWindow.Instance.ShowFromTop(sb.Left + sb.Width / 2, false, true);
    }

    /// <summary>外部投递（OLE）:IDropTarget 是 STA 主线程触发,同步收下(PM §10)</summary>
    internal static void TrayDropped(string[] paths)
    {
        // The drop highlight is cleared whether or not any path was added.
        OleDragOver = false;               // 收没收下都得关掉拖放提示
        // n is the number of paths actually added; when it is 0 and paths were dropped, all were
        // already in the tray.
        var n = TrayStore.Add(paths, false);
        Log($"tray drop {paths.Length} → +{n}");
        if (n == 0 && paths.Length != 0) ShowToast("已经在中转里了", 1600, null);
    }

    /// <summary>
    /// The list returned by the last TrayStore.Clear, for the single undo action on the clear
    /// toast.
    /// </summary>
    private static List<TrayEntry>? _undo;              // 清空后一次撤销
    /// <summary>
    /// Set while files hover over the island; it selects DropZone mode and blocks status strips and
    /// message moments.
    /// </summary>
    internal static bool OleDragOver;                   // 文件压在岛上(OLE DragOver 置位)
    /// <summary>
    /// Tick when the current toast appeared, for the 400 ms click guard.
    /// </summary>
    private static long _toastShownAt;
    internal static void TrayDragged(List<string> paths, DragDropEffects eff)
    {
        Log($"tray drag out {paths.Count} eff={eff}");
        // A drag with no effect counts as cancelled, and the files stay in the tray.
        if (eff == DragDropEffects.None) return;      // 没合上目标=取消,原地留着(PM §10)
        TrayStore.Remove(paths);                       // 交出去了=离开中转区
        // An empty tray closes the tray card at once instead of waiting for Tick.
        if (TrayStore.Count == 0) _trayCardOn = false;
    }

    /// <summary>打开中转卡(PM §10)</summary>
    internal static void OpenTrayCard()
    {
        // Refused when the tray is empty or the Nest popover is open.
        if (TrayStore.Count == 0 || NestWindow.Instance.IsPopoverOpen) return;
        _cardOn = false;                               // 一个岛上只出一张
        _trayCardOn = true; _trayLeaveAt = 0;
        _pill?.ResetTray();
        Log("tray card open");
    }

    // ── 底栏轻通知（PM §6） ──────────────────────────────
    private static string? _toast;
    /// <summary>
    /// Tick clears the toast and its action at this tick.
    /// </summary>
    private static long _toastUntil;
    private static Action? _toastAct;

    /// <summary>
    /// There is a single toast slot; a new toast replaces the text, end time and action of any
    /// earlier one.
    /// </summary>
    private static void ShowToast(string text, int ms, Action? act)
    {
        _toast = text; _toastShownAt = Environment.TickCount64; _toastUntil = _toastShownAt + ms; _toastAct = act;
    }

    internal static void ToastClicked()
    {
        // A click within 400 ms of the toast appearing is ignored, so a double click does not also
        // trigger it.
        if (Environment.TickCount64 - _toastShownAt < 400) return;   // 反弹第二击不穿透（PM §8）
        // The toast is cleared before its action runs, so a failing action still leaves no toast.
        var act = _toastAct; _toast = null; _toastAct = null;
        try { act?.Invoke(); } catch { }
    }

    /// <summary>中转卡上可放进去的箱子:收藏的排前面(PM §9)</summary>
    internal static List<TileWindow> ChipBoxes()
    {
        // Keeps folder-portal and launcher tiles with favourites first; the stable sort keeps the
        // order within each group. Any error gives an empty list.
        try
        {
            return NestBoxes.All()
                .Where(t => t.Config.Type == TileType.FolderPortal || t.Config.Type == TileType.Launcher)
                .OrderBy(t => FavStore.IsFavorite(BoxFav.PathFor(t)) ? 0 : 1)
                .ToList();
        }
        catch { return new(); }
    }
    /// <summary>中转卡动作(PM §10):copy/boxes/back/more/clear/nest + 箱子 "box:&lt;id&gt;"</summary>
    internal static void TrayAction(string act, List<string> sel)
    {
        var p = _pill;
        if (p is null) return;
        // With no selection the action covers every tray entry whose file still exists.
        var paths = sel.Count > 0 ? sel : TrayStore.Items.Where(TrayStore.Exists).Select(t => t.Path).ToList();
        var sb = p.ScreenBounds;
        int cx = sb.Left + sb.Width / 2;
        Log("tray action " + act);
        switch (act)
        {
            case "copy":
                // Copy with no paths does nothing and leaves the card open.
                if (paths.Count == 0) break;
                SetClipboard(paths);
                _trayCardOn = false; ShowToast($"已复制 {paths.Count} 个，去粘贴吧", 1800, null); break;
            case "boxes": p.SetTrayPanel(TrayPanel.Boxes); break;   // 箱子面板(PM §10)
            case "back": p.SetTrayPanel(TrayPanel.Normal); break;
            case "more": _trayCardOn = false; NestWindow.Instance.ShowFromTop(cx, true, true); break;   // 整个中转区入场(PM §10)
            case "clear":
                // Clear keeps the removed list for a single undo from the 4000 ms toast; undo
                // restores it and then forgets it.
                _undo = TrayStore.Clear(); _trayCardOn = false;
                ShowToast("已清空中转 · 撤销", 4000, () => { if (_undo != null) TrayStore.Restore(_undo); _undo = null; });
                break;
            case "nest": _trayCardOn = false; NestWindow.ToggleFromTop(cx); break;   // 大家族顶部入口(PM §10)
            default:
                // "box:<id>" moves the paths into that tile and out of the tray; an unknown id or
                // no paths does nothing.
                if (act.StartsWith("box:", StringComparison.Ordinal) && paths.Count > 0)
                {
                    var id = act[4..];
                    var t = NestBoxes.All().FirstOrDefault(x => x.Config.Id == id);
                    if (t != null)
                    {
                        t.AcceptFilesFromNest(paths);   // 走箱子自己的入箱管线(同名复制/忙碌提示/History)
                        TrayStore.Remove(paths);
                        _trayCardOn = false;
                        ShowToast("已放进「" + t.Config.Title + "」", 1800, null);
                    }
                }
                break;
        }
    }

    private static void SetClipboard(List<string> paths)
    {
        try
        {
            // The paths go on the clipboard as a file-drop list.
            var col = new System.Collections.Specialized.StringCollection();
            col.AddRange(paths.ToArray());
            var data = new DataObject();
            data.SetFileDropList(col);
            // "Preferred DropEffect" holds a 4-byte 1 (DROPEFFECT_COPY), so Explorer pastes a copy
            // instead of moving the files.
            data.SetData("Preferred DropEffect", new System.IO.MemoryStream(BitConverter.GetBytes(1)));   // 粘贴=复制
            Clipboard.SetDataObject(data, true);   // 程序退出后仍能粘贴(PM §10 硬约束)
        }
        catch (Exception ex) { Log("tray copy fail " + ex.Message); }
    }

    /// <summary>变形前把当前岛的样子交出去:矩形、快照、位置、底色。交出去了岛就隐去。
    /// 返回 false=没岛可变,调用方照旧</summary>
    internal static bool TakeForMorph(out Rectangle rect, out Bitmap? snap, out Point at, out Color color)
    {
        // Outputs are reset first, so a false return leaves them empty.
        rect = Rectangle.Empty; snap = null; at = default; color = Color.Empty;
        var p = _pill;
        if (!_on || p is null || p.IsDisposed || !p.Visible) return false;
        RefreshQuiet(p.ScreenBounds, force: true);   // 先量一次全屏
        // In fullscreen the pill is hidden, so there is nothing to hand over and a morph would
        // bring it back into view.
        if (_fsNow) return false;   // 全屏不生长:岛是藏着的，动画会把它顶出来（PM §11/§12）
        rect = p.CurrentRect();
        // Rectangle, snapshot, location and colour are taken before Vanish, while the pill still
        // shows its current state.
        snap = p.Snapshot();
        at = p.Location;
        color = p.FillColor;
        // Both cards close, since the morph replaces the island.
        _cardOn = false;   // 交出去时收起卡(PM §12)
        _trayCardOn = false;
        p.Vanish();    // 岛让位给变形动画(PM §12)
        return true;
    }

    /// <summary>变形收尾前算好岛要落成的样子:矩形、底色、模式(PM §12)</summary>
    internal static bool RestForMorph(out Rectangle rect, out Color color, out PillMode mode)
    {
        // Outputs default to an empty rectangle, an empty colour and Idle, which is what a false
        // return leaves.
        rect = Rectangle.Empty; color = Color.Empty; mode = PillMode.Idle;
        var p = _pill;
        if (!_on || p is null || p.IsDisposed || !p.Visible) return false;
        var sscreen = TargetScreen();
        var sbb = sscreen.Bounds;
        // A fresh fullscreen reading; a fullscreen primary screen means the pill stays hidden and
        // nothing lands.
        RefreshQuiet(sbb, force: true);  // 先量一次全屏
        if (_fsNow) return false;   // 主屏全屏:岛藏着,落地时别显影（PM §12）
        Native.Win32.GetCursorPos(out var pt);
        // 鼠标在顶端带子里就落成展开的样子
        bool near = pt.y >= sbb.Top && pt.y <= sbb.Top + p.Dip(44)
                 && Math.Abs(pt.x - (sbb.Left + sbb.Width / 2)) <= p.Dip(180);
        // Unlike Tick, this check does not look at the Nest popover.
        bool maxedFg = MaximizedForegroundOn(sscreen);
        // 数据先量:不然落地的岛会按旧数据的尺寸算(PM §12)
        RefreshData(Environment.TickCount64, true);
        p.Live = _live.Count > 0 ? _live[0] : null;
        p.Event = _event;
        p.Tray = TrayStore.Items;
        mode = near && !maxedFg ? PillMode.Near : maxedFg ? PillMode.Background
             : _live.Count > 0 ? PillMode.TodoRest : TrayStore.Count > 0 ? PillMode.TrayRest : PillMode.Idle;
        // A 250 ms hold keeps the island expanded just after landing.
        if (mode == PillMode.Near) _nearUntil = Environment.TickCount64 + 250;  // 落地后展开态多留一会儿(PM §12)
        rect = p.RectFor(mode);
        color = p.FillColor;
        return true;
    }

    /// <summary>变形收尾:把接力棒递回岛。Nest 这会儿开了就静默,不显影成胶囊（PM §6/§12）</summary>
    internal static void LandAfterMorph(PillMode mode)
    {
        var p = _pill;
        if (p is null || p.IsDisposed || !_on) return;
        // No landing while the Nest popover is open; the pill stays out of sight.
        if (NestWindow.Instance.IsPopoverOpen) return;
        p.Land(mode);
    }

    /// <summary>
    /// True only when the foreground window is maximized and on the same monitor as the point one
    /// pixel below the top centre of the screen. The flag 2 (MONITOR_DEFAULTTONEAREST) maps each to
    /// its nearest monitor; any failure returns false.
    /// </summary>
    private static bool MaximizedForegroundOn(Screen s)
    {
        try
        {
            var h = Native.Win32.GetForegroundWindow();
            if (h == IntPtr.Zero || !IsZoomed(h)) return false;
            var b = s.Bounds;
            var mon = MonitorFromPoint(new Native.Win32.POINT { x = b.Left + b.Width / 2, y = b.Top + 1 }, 2);
            return MonitorFromWindow(h, 2) == mon;
        }
        catch { return false; }
    }

    /// <summary>下一件事那条(紧迫=15 分钟内)。</summary>
    internal static (string Text, bool Soon) NextLine()
    {
        try
        {
            var now = DateTime.Now;
            var pending = NoteStore.HomeTile()?.Config.Items
                .Where(i => !i.IsEvent() && !i.IsCompleted && !i.IsPinned).ToList();
            // With no home tile the line is empty.
            if (pending == null) return ("", false);

            // Unlike RefreshAmbient, items due within the next 15 minutes also count here.
            var next = pending.Where(i => i.ReminderTime > now && i.ReminderTime < now.AddHours(24))
                              .OrderBy(i => i.ReminderTime).FirstOrDefault();
            if (next?.ReminderTime is { } nt)
            {
                var left = nt - now;
                // Under an hour, minutes are rounded up with a minimum of 1 (4.2 minutes → 5);
                // from an hour on, the clock time is shown.
                var when = left.TotalMinutes < 60 ? $"{Math.Max(1, (int)Math.Ceiling(left.TotalMinutes))} 分钟后"
                                                  : nt.ToString("HH:mm");
                var name = ZenithGlassRenderer.SanitizeGdiString(next.Title ?? "");
                // Titles over 16 characters are cut to 15 plus an ellipsis.
                if (name.Length > 16) name = name[..15] + "…";
                // Soon is true when the item is due within 15 minutes.
                return ("下一件 · " + name + " · " + when, left.TotalMinutes <= 15);
            }

            var c = pending.Count(i => IslandTodo.IsTodayPending(i, now));
            return (c > 0 ? $"今天还有 {c} 件待办" : "今天的事都做完了", false);
        }
        catch { return ("", false); }
    }

    internal static void Log(string s)
    {
        // Every island log line gets the "nest " prefix, and a failure to log is ignored.
        try { NoteStore.Log("nest " + s); } catch { /* ignore */ }
    }
    #endregion
}
