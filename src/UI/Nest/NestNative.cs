using System.Runtime.InteropServices;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>猫窝窗口的 DWM 属性（Win11 圆角）。</summary>
internal static class NestNative
{
    public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);
}
