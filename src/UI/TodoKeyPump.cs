using System.Windows.Forms;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 主消息泵的按键路由：程序自己跑 GetMessage 循环，WinForms 的 PreProcessMessage 不经过，
/// 输入框里的 Enter / Esc / Tab 会被 TextBox 吃掉（还会响一声）。发往待办输入框的这几个键在这里
/// 先交给输入框处理，处理了就不再翻译派发。
/// </summary>
internal static class TodoKeyPump
{
    private const int WM_KEYDOWN = 0x0100;

    public static bool TryPreProcess(ref Win32.MSG msg)
    {
        if (msg.message != WM_KEYDOWN) return false;
        if (Control.FromChildHandle(msg.hwnd)?.FindForm() is not TodoNewRowBox box || box.IsDisposed) return false;
        return box.PreProcessKey((Keys)(int)msg.wParam | Control.ModifierKeys);
    }
}
