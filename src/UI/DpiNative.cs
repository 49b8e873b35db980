/*
 * Two Win32 imports for per-monitor DPI: MonitorFromPoint maps a screen point to a monitor handle,
 * which GetDpiForMonitor then takes to report that monitor's horizontal and vertical DPI.
 */
using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.UI;

/// <summary>按显示器取 DPI（Per-Monitor DPI）。</summary>
internal static class DpiNative
{
    [DllImport("user32.dll")]
    public static extern IntPtr MonitorFromPoint(Win32.POINT pt, uint dwFlags);

    /// <summary>dpiType 0 = MDT_EFFECTIVE_DPI；成功返回 0 (S_OK)。</summary>
    [DllImport("shcore.dll")]
    public static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
}
