namespace System.Windows.Forms;

/// <summary>
/// 拖放时 <see cref="DragEventArgs.KeyState"/> 的各个位（与 Windows 的 MK_* 一致）。
/// Windows Forms 只给了整数，这里给这些位起名字，和 <c>FileDropRules.KeyShift / KeyCtrl</c> 同值。
/// </summary>
[Flags]
internal enum DragDropKeyStates
{
    None = 0,
    LeftMouseButton = 1,
    RightMouseButton = 2,
    ShiftKey = 4,
    ControlKey = 8,
    MiddleMouseButton = 16,
    AltKey = 32,
}
