/*
 * Detects when keyboard focus in another process lands on a password box, and has
 * GeniusPetManager.CoverEyes cover while focus stays there. Start runs a background STA thread
 * that registers an out-of-context focus event hook and pumps messages, because such callbacks
 * arrive through that thread's queue. Stop posts WM_QUIT to end that thread and lifts the cover.
 * Each focus event goes through IsPasswordField and then SetState, which updates the shared static
 * state under a lock and starts or stops an 800 ms timer. The timer's CheckStillThere clears the
 * state once the initiating root window closes or the foreground leaves it.
 */
using System.Runtime.InteropServices;
using System.Text;
using Accessibility;
using VelteRix.Prototype.UI;
using Timer = System.Threading.Timer;

namespace VelteRix.Prototype.Hooks;

/// <summary>
/// 密码输入框感知
///
/// 全局监听「焦点落到某窗口」事件（SetWinEventHook EVENT_OBJECT_FOCUS），
/// 判定焦点是不是密码输入框（ES_PASSWORD 旧控件 / STATE_SYSTEM_PROTECTED 自绘框），
/// 并取其根窗口作为「发起对话框窗口」。
///
/// 判定为密码框后：
///   - GeniusPetManager.CoverEyes(true)
///   - 启动 0.8s 轮询：root 销毁 / 前台窗口离开发起窗口 → CoverEyes(false)
/// </summary>
public static class PasswordFocusWatcher
{
    private const uint EVENT_OBJECT_FOCUS = 0x00008005;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const uint WINEVENT_SKIPOWNPROCESS = 0x0002;
    /// <summary>
    /// Accessibility state bit set on protected text, which is how custom-drawn password boxes
    /// report themselves.
    /// </summary>
    private const int STATE_SYSTEM_PROTECTED = 0x20000000;
    /// <summary>
    /// Edit-control style bit that marks a classic password box.
    /// </summary>
    private const int ES_PASSWORD = 0x0020;
    private const int GWL_STYLE = -16;
    private const int OBJID_CLIENT = -4;

    // ---- P/Invoke ----
    [DllImport("user32.dll")]
    private static extern nint SetWinEventHook(uint evtMin, uint evtMax, nint hmod,
        WinEventProc callback, uint pid, uint tid, uint flags);

    [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, nint hWnd, uint min, uint max);
    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder sb, int max);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(nint hWnd, int index);
    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromEvent(nint hwnd, int idObject, int idChild,
        [MarshalAs(UnmanagedType.Interface)] out IAccessible acc,
        [MarshalAs(UnmanagedType.Struct)] out object child);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);

    // ---- 内部状态 ----
    private static readonly WinEventProc Proc = OnFocus;
    /// <summary>
    /// Start returns early while this is set, and Stop clears it.
    /// </summary>
    private static Thread? _thread;
    private static uint _threadId;
    private static readonly object Gate = new();
    /// <summary>
    /// Volatile because the timer callback and InPassword read it without taking the lock.
    /// </summary>
    private static volatile bool _inPassword;
    private static nint _pwRoot;       // 发起对话框窗口 (GA_ROOT)
    private static nint _fgAtStart;    // 焦点落入时的前台窗口
    private static Timer? _poll;

    public static bool InPassword => _inPassword;

    /// <summary>外部开关：用户在设置里关「密码遮眼」时传 false → 立即抬板。</summary>
    public static void Apply(bool on)
    {
        // Calling Start while already running, or Stop while stopped, has no further effect.
        if (on) Start(); else Stop();
    }

    public static void Start()
    {
        // Returns while a watcher thread exists; Stop resets the field so the watcher can be
        // started again.
        if (_thread != null) return;
        using var ready = new ManualResetEventSlim(false);
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            // Receives only focus events, from all processes and threads except this one,
            // delivered out of context to this thread.
            var hook = SetWinEventHook(EVENT_OBJECT_FOCUS, EVENT_OBJECT_FOCUS,
                nint.Zero, Proc, 0, 0, WINEVENT_OUTOFCONTEXT | WINEVENT_SKIPOWNPROCESS);
            ready.Set();
            // Out-of-context callbacks run while this thread waits in GetMessage; WM_QUIT ends the
            // loop, and the hook is then removed on this same thread.
            while (GetMessage(out _, nint.Zero, 0, 0) > 0) { }
            if (hook != nint.Zero) UnhookWinEvent(hook);
        })
        { IsBackground = true, Name = "PasswordFocusWatcher" };
        // STA apartment for the accessibility COM calls made from the focus callback.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waits up to 2 seconds for the thread id to be set, so Stop can post to it.
        ready.Wait(2000);
    }

    public static void Stop()
    {
        // Posts WM_QUIT (0x0012) to end the pump; the thread then unhooks on its own.
        if (_threadId != 0) PostThreadMessage(_threadId, 0x0012, 0, 0);
        _threadId = 0;
        _thread = null;
        // Lifts the cover immediately instead of waiting for the next poll tick.
        if (_inPassword) SetState(false, nint.Zero);
    }

    // ---- 事件回调 ----
    private static void OnFocus(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        bool isPw;
        // Any failure while probing the focused object counts as not a password box.
        try { isPw = IsPasswordField(hwnd, idObject, idChild); }
        catch { isPw = false; }
        // GA_ROOT gives the top-level window that owns the field; it is used later to tell whether
        // the user has left it.
        var root = isPw ? GetAncestor(hwnd, 2 /*GA_ROOT*/) : nint.Zero;
        SetState(isPw, root);
    }

    private static void SetState(bool pw, nint root)
    {
        lock (Gate)
        {
            // Repeated focus events with the same result only move the initiating window to a
            // password field's new root, so the poll timer and CoverEyes fire only on real changes.
            if (pw == _inPassword)
            {
                if (pw && root != _pwRoot)
                {
                    _pwRoot = root;
                    _fgAtStart = GetForegroundWindow();
                }
                return;
            }
            // Example: going from false to true records the root and the current foreground
            // window, then starts the poll after 800 ms, repeating every 800 ms. Going from true
            // to false disposes the timer and clears both windows.
            _inPassword = pw;
            _pwRoot = root;
            _fgAtStart = pw ? GetForegroundWindow() : nint.Zero;
            _poll?.Dispose();
            _poll = null;
            if (pw)
            {
                _poll = new Timer(_ => CheckStillThere(), null, 800, 800);
            }
        }
        // Runs after the lock is released and only on a real state change, because the same-state
        // branch has already returned.
        GeniusPetManager.CoverEyes(pw);
    }

    private static void CheckStillThere()
    {
        // The root is read before the flag is checked, and both are read without the lock.
        var root = _pwRoot;
        if (!_inPassword) return; // 已被 SetState 收掉
        var fg = GetForegroundWindow();
        var rootAlive = root != nint.Zero && IsWindow(root);
        // The cover stays while the root still exists and the foreground is either the window
        // recorded at the start or any window under the same root. Example: switching to an
        // unrelated app fails both tests and uncovers.
        var fgStillForInitiator = rootAlive &&
            (fg == _fgAtStart || GetAncestor(fg, 2 /*GA_ROOT*/) == root);
        if (!fgStillForInitiator) SetState(false, nint.Zero);
    }

    /// <summary>判定 IAccessible 是不是密码输入框。纯只读、在 STA 线程调用，不发线程消息。</summary>
    private static bool IsPasswordField(nint hwnd, int idObject, int idChild)
    {
        if (hwnd == nint.Zero) return false;
        // 1) 旧版 Win32 控件：类名含 EDIT + ES_PASSWORD 样式位
        var sb = new StringBuilder(128);
        GetClassName(hwnd, sb, 128);
        var cls = sb.ToString();
        // Case-insensitive substring match, so any class name containing EDIT is checked for the
        // password style.
        if (cls.Contains("EDIT", StringComparison.OrdinalIgnoreCase) &&
            (GetWindowLong(hwnd, GWL_STYLE) & ES_PASSWORD) != 0)
            return true;

        // 2) STATE_SYSTEM_PROTECTED 自绘密码框（客户区对象或子元素）
        if (idObject <= -1 && idObject >= -9 && idObject != OBJID_CLIENT)
            return false;
        // The filter above lets through only OBJID_CLIENT and ids outside -1..-9. Here the event's
        // object and child are resolved, and a failing HRESULT or a null object counts as not a
        // password box.
        if (AccessibleObjectFromEvent(hwnd, idObject, idChild, out var acc, out var oChild) != 0 || acc is null)
            return false;
        try
        {
            // accState comes back as a VARIANT; only an integer state with the protected bit
            // counts.
            var stateObj = acc.get_accState(oChild);
            return stateObj is int s && (s & STATE_SYSTEM_PROTECTED) != 0;
        }
        finally
        {
            // Releases the COM object even when reading its state throws, and ignores release
            // errors.
            try { Marshal.ReleaseComObject(acc); } catch { }
        }
    }

    /// <summary>
    /// Native WinEventProc callback signature; Proc holds the single instance passed to the hook.
    /// </summary>
    private delegate void WinEventProc(nint hook, uint evt, nint hwnd, int idObject, int idChild, uint thread, uint time);

    /// <summary>
    /// Only receives GetMessage output for the pump, which discards it.
    /// </summary>
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x;
        public int y;
    }
}
