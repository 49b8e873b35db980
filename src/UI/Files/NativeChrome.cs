using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.UI.Files;

/// <summary>文件管理窗口的原生窗框操作：拖动标题、最大化状态、DWM 属性。</summary>
internal static class NativeChrome
{
    [DllImport("user32.dll")]
    public static extern bool IsZoomed(IntPtr hWnd);

    [DllImport("dwmapi.dll")]
    public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    /// <summary>把一次按下交给系统当作按住标题栏：之后的拖动、贴边、双击还原都由系统处理。</summary>
    public static void BeginCaptionDrag(Control c)
    {
        var form = c.FindForm();
        if (form == null) return;
        Win32.ReleaseCapture();
        Win32.SendMessage(form.Handle, Win32.WM_NCLBUTTONDOWN, Win32.HTCAPTION, IntPtr.Zero);
    }
}
