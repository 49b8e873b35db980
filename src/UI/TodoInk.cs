using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 待办（待办中心、猫窝待办页、桌面待办小组件）的一套墨色，深浅两版由 TodoCenterWindow.InkFor 给出。
/// Sec / Ter 是次要、再次要的字；Ring 是未完成的圆圈；Toast / AccentText 是撤销提示条与其链接字。
/// 是 record：淡入淡出时用 with 换掉 Fill / Text 的透明度。
/// </summary>
internal sealed record TodoInk
{
    public Color Text { get; init; }
    public Color Sec { get; init; }
    public Color Ter { get; init; }
    public Color Fill { get; init; }
    public Color FillHov { get; init; }
    public Color Line { get; init; }
    public Color Card { get; init; }
    public Color Ring { get; init; }
    public Color Accent { get; init; }
    public Color OnAccent { get; init; }
    public Color AccentText { get; init; }
    public Color Overdue { get; init; }
    public Color Done { get; init; }
    public Color Toast { get; init; }
}
