/*
 * Declares the Win32 interop that the dock's window tracking uses: a sequential MSG layout for the
 * key thread's PeekMessage/GetMessage calls, and user32 and dwmapi entry points for enumerating
 * top-level windows and reading their visibility, minimized and maximized state, related windows,
 * styles, title text, owning process and DWM attributes. The window-long and class-long getters
 * bind explicitly to the wide "W" exports, and the text calls marshal as Unicode so titles arrive
 * as UTF-16.
 */
using System.Runtime.InteropServices;
using System.Text;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock
{
    /// <summary>按键线程 PeekMessage/GetMessage 用的 Win32 MSG。</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct KeyThreadMsg
    {
        /// <summary>
        /// Sequential layout marshals fields in declaration order, so the order and sizes here must
        /// match the native MSG exactly; reordering or retyping a field would shift every later
        /// field for the native side.
        /// </summary>
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public Win32.POINT pt;
    }

    /// <summary>窗口标签用到的窗口枚举与状态查询。</summary>
    static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool EnumWindows(Win32.EnumWindowsProc lpEnumFunc, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindow(nint hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(nint hWnd);

        [DllImport("user32.dll")]
        public static extern bool IsIconic(nint hWnd);

        [DllImport("user32.dll")]
        public static extern nint GetWindow(nint hWnd, int uCmd);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        public static extern nint GetWindowLongPtr(nint hWnd, int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowTextLength(nint hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(nint hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern bool IsZoomed(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "GetClassLongPtrW")]
        public static extern nint GetClassLongPtr(nint hWnd, int nIndex);

        /// <summary>
        /// Waits at most timeout milliseconds for the target window to answer; the reply comes back
        /// through result, while the return value only reports whether the call finished in time.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, nint lParam, uint flags, uint timeout, out nint result);

        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(nint hwnd, int dwAttribute, out int pvAttribute, int cbAttribute);
    }
}
