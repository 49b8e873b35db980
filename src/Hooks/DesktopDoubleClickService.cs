/*
 * Watches global left-button presses on a dedicated background thread and raises
 * OnDesktopDoubleClicked when two presses form a double click on blank desktop. The constructor
 * starts that thread, which installs the low-level mouse hook and pumps messages so the hook gets
 * called. Dispose posts WM_QUIT to end the pump, and the thread then unhooks. MouseHookCallback
 * keeps the last press time and point as state shared between calls. Only when two presses pair up
 * does it run the window-class checks, the cross-process list-view hit test and the fullscreen
 * check.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.Hooks;

/// <summary>
/// 双击桌面切换收纳盒（旧版「双击桌面显示隐藏」功能）。
///
/// 在独立后台线程挂低级鼠标全局钩子（WH_MOUSE_LL）；
/// 钩子回调先按系统双击时间 / 5 px 自己判双击，只有双击才继续做“桌面空白处”判定，
/// 所以单击、拖拽、微移几乎零开销。判定通过后抛 OnDesktopDoubleClicked，
/// 由调用方 BeginInvoke 回 UI 线程去切换。
///
/// 判定规则（沿用旧版 DesktopIconsHelper.IsDesktopEmptyArea）：
///   WindowFromPoint 找窗口，必须是桌面相关窗口（WorkerW / Progman /
///   SHELLDLL_DefView / 桌面 SysListView32）；点在图标 item 上则不触发。
/// </summary>
public class DesktopDoubleClickService : IDisposable
{
    /// <summary>
    /// Returns an empty string for a null handle without calling the API, so every class comparison
    /// against it simply fails; longer class names are truncated to fit the 256-character buffer.
    /// </summary>
    static string ClassOf(nint hwnd)
    {
        if (hwnd == nint.Zero) return "";
        var sb = new StringBuilder(256);
        Win32.GetClassName(hwnd, sb, 256);
        return sb.ToString();
    }

    /// <summary>
    /// Accepts only a list view whose parent is SHELLDLL_DefView and whose grandparent is Progman
    /// or WorkerW, which excludes list views inside ordinary application windows.
    /// </summary>
    static bool IsDesktopListView(nint lv)
    {
        var parent = GetParent(lv); // GetParentHandle(ListView) == hDefView
        if (ClassOf(parent) != "SHELLDLL_DefView") return false;
        var grand = ClassOf(GetParent(parent));
        return grand is "Progman" or "WorkerW";
    }

    /// <summary>用 LVM_HITTEST 读回点下的 item 索引（LVHITTESTINFO.iItem），-1 = 空白。
    /// 这样双击桌面图标时不会误触收纳切换。</summary>
    static bool HitsIcon(nint lv, Win32.POINT screenPt)
    {
        // LVM_HITTEST expects client coordinates, so the screen point is converted first; a failed
        // conversion counts as no icon.
        var pt = screenPt;
        if (!Win32.ScreenToClient(lv, ref pt)) return false;

        GetWindowThreadProcessId(lv, out var pid);
        // The list view lives in another process, so the hit-test structure has to sit in that
        // process's memory; the handle is opened with rights to allocate, write and read there.
        var hProcess = OpenProcess(0x0038 /*PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE*/, false, pid);
        if (hProcess == nint.Zero) return false;
        nint remotePt = nint.Zero;
        try
        {
            // The 24 bytes hold the hit-test structure: bytes 0–7 are the point and bytes 12–15
            // the item index read back below.
            remotePt = VirtualAllocEx(hProcess, nint.Zero, (nuint)24, 0x3000 /*MEM_COMMIT | MEM_RESERVE*/, 0x04 /*PAGE_READWRITE*/);
            if (remotePt == nint.Zero) return false;
            var buf = new byte[24];
            BitConverter.GetBytes(pt.x).CopyTo(buf, 0);
            BitConverter.GetBytes(pt.y).CopyTo(buf, 4);
            // Pre-sets the item index to -1, so if the list view never answers within the timeout
            // the read-back still reports blank space.
            BitConverter.GetBytes(-1).CopyTo(buf, 12);
            if (!WriteProcessMemory(hProcess, remotePt, buf, (nuint)24, out _)) return false;
            // SMTO_ABORTIFHUNG with a 200 ms limit keeps a hung desktop process from stalling the
            // hook thread, and therefore mouse input.
            SendMessageTimeout(lv, 0x1012 /*LVM_HITTEST*/, 0, remotePt, 0x0002 /*SMTO_ABORTIFHUNG*/, 200, out _);
            if (!ReadProcessMemory(hProcess, remotePt, buf, (nuint)24, out _)) return false;
            // Example: a hit on the third icon leaves 2 at offset 12 and returns true; blank space
            // leaves -1 and returns false.
            return BitConverter.ToInt32(buf, 12) >= 0;
        }
        catch { return false; }
        finally
        {
            // Frees the remote block and closes the process handle on every path, including the
            // early returns and the caught exception.
            if (remotePt != nint.Zero) VirtualFreeEx(hProcess, remotePt, nuint.Zero, 0x8000 /*MEM_RELEASE*/);
            CloseHandle(hProcess);
        }
    }

    /// <summary>
    /// The system double-click interval in milliseconds, read once in the constructor and used as
    /// the pairing window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint hWnd, uint min, uint max);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam,
        uint flags, uint timeout, out nint result);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint VirtualAllocEx(nint hProcess, nint addr, nuint size, uint type, uint protect);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool VirtualFreeEx(nint hProcess, nint addr, nuint size, uint type);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteProcessMemory(nint hProcess, nint addr, byte[] buffer, nuint size, out nuint written);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(nint hProcess, nint addr, byte[] buffer, nuint size, out nuint read);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("user32.dll")]
    private static extern nint GetParent(nint hWnd);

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

    /// <summary>
    /// Invoked synchronously inside the hook callback, so a slow handler delays every mouse press
    /// routed through the hook.
    /// </summary>
    public event Action? OnDesktopDoubleClicked;

    /// <summary>
    /// Holding the delegate in a field keeps it reachable for the garbage collector while native
    /// code calls it through the hook.
    /// </summary>
    private readonly Win32.HookProc _hookProc;
    private nint _hHook = nint.Zero;
    private readonly Thread _thread;
    private uint _threadId;

    /// <summary>
    /// Tick of the last unpaired press, or 0 after a pair; starting at 0 means a first press
    /// compares against the full time since boot and in practice cannot pair.
    /// </summary>
    private long _lastClickTick;
    private Win32.POINT _lastClickPt;
    private readonly uint _dblTime;

    public DesktopDoubleClickService()
    {
        _hookProc = MouseHookCallback;
        _dblTime = GetDoubleClickTime();

        // Lets the constructor wait until the hook thread has stored its id and tried to install
        // the hook, so Dispose can reach that thread; the wait is capped at 2 seconds.
        using var ready = new ManualResetEventSlim(false);
        _thread = new Thread(() =>
        {
            // Written here and read by Dispose, which can only post WM_QUIT once this id is set.
            _threadId = GetCurrentThreadId();
            _hHook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, _hookProc,
                Win32.GetModuleHandle(null), 0);
            Log(_hHook != nint.Zero ? "双击桌面：鼠标钩子已挂好（后台线程）" :
                $"双击桌面：鼠标钩子挂载失败 err={Marshal.GetLastWin32Error()}");
            ready.Set();
            // A low-level mouse hook is called through this thread's message loop; GetMessage
            // returns 0 on WM_QUIT, or -1 on error, and either ends the loop.
            while (GetMessage(out _, nint.Zero, 0, 0) > 0) { }
            // Unhooks on the same thread that installed the hook, once the pump has stopped.
            if (_hHook != nint.Zero)
            {
                Win32.UnhookWindowsHookEx(_hHook);
                _hHook = nint.Zero;
            }
        })
        { IsBackground = true, Name = "DesktopDoubleClickHook" };
        _thread.Start();
        ready.Wait(2000);
    }

    /// <summary>
    /// Example with a 500 ms interval: a press at tick 1000 at (100,100) is stored; a press at tick
    /// 1400 at (103,98) is within 500 ms and within 5 px on both axes, so it counts as the double
    /// click.
    /// </summary>
    private nint MouseHookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && wParam.ToInt64() == Win32.WM_LBUTTONDOWN)
        {
            try
            {
                var mouse = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(lParam);
                var now = Environment.TickCount64;
                // 只在双击（系统双击时间 / 5 px 内）时做桌面判定
                if (now - _lastClickTick <= _dblTime &&
                    Math.Abs(mouse.pt.x - _lastClickPt.x) <= 5 &&
                    Math.Abs(mouse.pt.y - _lastClickPt.y) <= 5)
                {
                    // Clearing the tick makes a quick third press start a new pair instead of
                    // pairing again with the second.
                    _lastClickTick = 0;
                    var hwnd = Win32.WindowFromPoint(mouse.pt);
                    var cls = ClassOf(hwnd);
                    // Any of the four desktop window classes qualifies at first; a SysListView32
                    // must then also pass the two list-view checks below.
                    var isDesktop = cls is "SysListView32" or "SHELLDLL_DefView" or "WorkerW" or "Progman";
                    if (isDesktop && cls == "SysListView32" && !IsDesktopListView(hwnd))
                        isDesktop = false; // 只认真正的桌面 ListView
                    // 点在图标 item 上 → 不触发（LVM_HITTEST）
                    if (isDesktop && cls == "SysListView32" && HitsIcon(hwnd, mouse.pt))
                        isDesktop = false;
                    // 全屏应用（游戏等）运行时不触发，避免把收纳盒叠到全屏应用上面
                    if (isDesktop && FullscreenDetector.IsFullscreenAppRunning())
                        isDesktop = false;
                    Log($"双击 ({mouse.pt.x},{mouse.pt.y}) 窗口 {cls} → {(isDesktop ? "桌面空白处，切换收纳盒" : "不是桌面空白处")}");
                    if (isDesktop)
                        OnDesktopDoubleClicked?.Invoke();
                }
                else
                {
                    // A press that does not complete a pair becomes the new first press.
                    _lastClickTick = now;
                    _lastClickPt = mouse.pt;
                }
            }
            catch { }
        }

        // Every press, paired or not, is passed on so other hooks and the target window still
        // receive it.
        return Win32.CallNextHookEx(_hHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Appends one timestamped line to a log file under the local application data folder; any I/O
    /// failure is swallowed so logging cannot break the hook.
    /// </summary>
    private static void Log(string text)
    {
        try
        {
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenithWorkspace", "zenith_desktop.log");
            File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}\n");
        }
        catch { }
    }

    /// <summary>
    /// Ends the hook thread's message loop; clearing the id makes a second call do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_threadId != 0) PostThreadMessage(_threadId, 0x0012 /*WM_QUIT*/, 0, 0);
        _threadId = 0;
    }
}
