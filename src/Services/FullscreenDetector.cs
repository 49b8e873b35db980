/*
 * Decides whether a full-screen app occupies a screen. The foreground window's center must lie on
 * that screen; then either the shell reports D3D full-screen or presentation mode, or the window
 * rectangle covers the whole screen.
 */
using System.Runtime.InteropServices;
using System.Text;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 全屏判定：前台窗口铺满它所在的屏（桌面和任务栏本身不算），或系统报告 D3D 全屏 / 演示模式。
/// </summary>
public static class FullscreenDetector
{
    // QUERY_USER_NOTIFICATION_STATE：3 = D3D 全屏，4 = 演示模式，6 = 勿扰（专注/通话/录屏）。
    private const int QUNS_RUNNING_D3D_FULL_SCREEN = 3;
    private const int QUNS_PRESENTATION_MODE = 4;

    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>前台窗口所在的屏上是否有全屏应用。</summary>
    public static bool IsFullscreenAppRunning()
    {
        nint fg = Win32.GetForegroundWindow();
        if (fg == 0) return false;
        // Checks whichever screen holds the foreground window and discards the diagnostic outputs.
        return IsFullscreenForScreen(Screen.FromHandle(fg).Bounds, out _, out _);
    }

    /// <summary>
    /// 指定屏上是否有全屏应用。via 为系统通知状态（QUNS_*，取不到为 0）；foregroundOnScreen 表示前台窗口是否在这块屏上。
    /// </summary>
    public static bool IsFullscreenForScreen(Rectangle screenBounds, out int via, out bool foregroundOnScreen)
    {
        // A non-zero HRESULT means the query failed, so via is reported as 0.
        if (SHQueryUserNotificationState(out via) != 0) via = 0;
        foregroundOnScreen = false;
        nint fg = Win32.GetForegroundWindow();
        if (fg == 0 || !Win32.GetWindowRect(fg, out var r)) return false;
        var rect = Rectangle.FromLTRB(r.left, r.top, r.right, r.bottom);
        foregroundOnScreen = screenBounds.Contains(new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
        if (!foregroundOnScreen) return false;
        if (via == QUNS_RUNNING_D3D_FULL_SCREEN || via == QUNS_PRESENTATION_MODE) return true;

        var cls = new StringBuilder(64);
        Win32.GetClassName(fg, cls, cls.Capacity);
        // Desktop and taskbar windows also span the screen, so their classes are excluded before
        // the size test.
        if (cls.ToString() is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd") return false;
        // The window only has to cover the screen. On a 0,0–1920,1080 screen, a window from -8,-8
        // to 1928,1088 counts as full screen.
        return rect.Contains(screenBounds);
    }
}
