using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Peek;

/// <summary>某块屏的有效 DPI（按屏幕中心取显示器），取不到按 96。</summary>
internal static class PeekDpi
{
    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(Point pt, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint hMonitor, int dpiType, out uint dpiX, out uint dpiY);

    public static int At(Screen screen)
    {
        // The catch covers shcore.dll or its export not being loadable.
        try
        {
            var b = screen.Bounds;
            // 2 = MONITOR_DEFAULTTONEAREST，0 = MDT_EFFECTIVE_DPI
            nint mon = MonitorFromPoint(new Point(b.Left + b.Width / 2, b.Top + b.Height / 2), 2);
            // A zero monitor, a failed result or a zero DPI all fall through to 96.
            if (mon != 0 && GetDpiForMonitor(mon, 0, out uint dx, out _) == 0 && dx > 0) return (int)dx;
        }
        catch { }
        return 96;
    }
}
