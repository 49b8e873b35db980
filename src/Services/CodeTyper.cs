/*
 * Two ways to type a string into another window, behind one interface so callers can swap them.
 * SendInput injects real key events into whichever control has focus, while WM_CHAR sends
 * characters straight to one given window.
 */
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services;

/// <summary>把验证码打进输入框（灵动岛的填码热键）。返回 false = 没发出去。</summary>
internal interface ICodeTyper
{
    bool Type(string text);
}

/// <summary>
/// 用 SendInput 的 Unicode 键盘事件逐字发「按下 / 抬起」：落到前台窗口的焦点控件，和真打字一样，
/// 不受输入法与键盘布局影响。
/// </summary>
internal sealed class SendInputCodeTyper : ICodeTyper
{
    private const int INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT 里的联合体：按最大的 MOUSEINPUT 定长，SendInput 靠 cbSize 校验。</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public int type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    public bool Type(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Each character needs a key-down and a key-up, so "42" becomes four inputs: 4 down, 4 up,
        // 2 down, 2 up.
        var inputs = new INPUT[text.Length * 2];
        for (int i = 0; i < text.Length; i++)
        {
            inputs[i * 2] = Key(text[i], KEYEVENTF_UNICODE);
            inputs[i * 2 + 1] = Key(text[i], KEYEVENTF_UNICODE | KEYEVENTF_KEYUP);
        }
        // SendInput returns how many events it inserted. Anything short of all of them counts as
        // failure, even if some characters were typed.
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;
    }

    private static INPUT Key(char c, uint flags) =>
        new() { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = flags } } };
}

/// <summary>向指定窗口逐字送 WM_CHAR：不经键盘、目标不必在前台（诊断用假输入框）。</summary>
internal sealed class WmCharCodeTyper : ICodeTyper
{
    private const int WM_CHAR = 0x0102;
    private readonly nint _hwnd;

    public WmCharCodeTyper(nint hwnd) { _hwnd = hwnd; }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public bool Type(string text)
    {
        if (_hwnd == 0 || string.IsNullOrEmpty(text)) return false;
        // SendMessage results are ignored, so true means only that every character was sent.
        foreach (char c in text) SendMessage(_hwnd, WM_CHAR, c, 0);
        return true;
    }
}
