/*
 * Watches global left-button presses through a low-level mouse hook to catch drags that start on
 * the desktop icon list. The hook callback only records the press point and drag state. Slower
 * work is posted to the UI context captured in Start. On press, PrepareSource tests whether the
 * pointer is over the desktop list and warms the selection cache. On release after a drag, Fire
 * reads the selection and raises OnExternalFileDropped with the release point.
 */
using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 从桌面拖来的文件不一定走得到 OLE 拖放（提权运行时被 UIPI 挡掉，分层小窗也可能收不到）。
/// 这里用低级鼠标钩子看住“从桌面图标列表按下 → 拖动 → 松开”，松开时读出桌面选中的文件，
/// 连同松开的屏幕坐标交给订阅者（WorkspaceManager 按坐标找到收纳盒；重复送达由接收方去重）。
/// </summary>
public static class ExternalDragMonitor
{
    private const uint WM_MOUSEMOVE = 0x0200;
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const uint WM_LBUTTONUP = 0x0202;
    /// <summary>
    /// A press becomes a drag once the pointer moves more than 4 units on either axis. For example,
    /// moving 3 across and 4 down still counts as a click.
    /// </summary>
    private const int DragThreshold = 4;

    /// <summary>外部文件在某个屏幕坐标松开。</summary>
    public static event Action<Point, List<string>>? OnExternalFileDropped;

    private static nint _hook;
    /// <summary>
    /// Holding the delegate in a static field keeps it from being garbage-collected while the
    /// native hook still points to it.
    /// </summary>
    private static Win32.HookProc? _proc;
    private static SynchronizationContext? _ui;
    private static bool _down;
    private static bool _dragging;
    private static bool _fromDesktop;
    private static Point _downPt;

    public static void Start()
    {
        if (_hook != 0) return;
        // Callbacks are posted to the caller's context. If none is current, every Post is skipped
        // and no drop is ever reported.
        _ui = SynchronizationContext.Current;
        _proc = HookCallback;
        _hook = Win32.SetWindowsHookEx(Win32.WH_MOUSE_LL, _proc, Win32.GetModuleHandle(null), 0);
    }

    public static void Stop()
    {
        if (_hook != 0) Win32.UnhookWindowsHookEx(_hook);
        _hook = 0;
        _proc = null;
    }

    private static nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var m = Marshal.PtrToStructure<Win32.MSLLHOOKSTRUCT>(lParam);
            var pt = new Point(m.pt.x, m.pt.y);
            switch ((uint)wParam)
            {
                case WM_LBUTTONDOWN:
                    _down = true;
                    _dragging = false;
                    _downPt = pt;
                    // 钩子回调里不做耗时的 COM 调用：回到 UI 线程判定来源并预读选中项。
                    _ui?.Post(_ => PrepareSource(pt), null);
                    break;
                case WM_MOUSEMOVE:
                    if (_down && !_dragging && (Math.Abs(pt.X - _downPt.X) > DragThreshold || Math.Abs(pt.Y - _downPt.Y) > DragThreshold))
                        _dragging = true;
                    break;
                case WM_LBUTTONUP:
                    if (_down && _dragging) _ui?.Post(_ => Fire(pt), null);
                    _down = false;
                    _dragging = false;
                    break;
            }
        }
        // Every path passes the event on, so the hook never swallows mouse input.
        return Win32.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private static void PrepareSource(Point pt)
    {
        nint lv = DesktopIconManager.FindDesktopListView();
        _fromDesktop = lv != 0 && Win32.WindowFromPoint(new Win32.POINT(pt.X, pt.Y)) == lv;
        if (_fromDesktop) DesktopSelectionHelper.GetDesktopSelectedPathsCached();
    }

    private static void Fire(Point dropPt)
    {
        if (!_fromDesktop) return;
        // The flag is cleared before the selection is read, so one press yields at most one drop.
        _fromDesktop = false;
        var files = DesktopSelectionHelper.GetDesktopSelectedPathsCached();
        if (files.Count > 0) OnExternalFileDropped?.Invoke(dropPt, files);
    }
}
