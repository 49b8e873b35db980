using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 待办（待办中心、猫窝待办页、桌面待办小组件）的一套墨色，分深浅两版；
/// 与猫窝 / 呼吸皮肤同一家族的苹果式克制配色。强调色跟随皮肤里设的强调色，没设则用琥珀黄。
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

    public TodoInk(bool dark)
    {
        var amber = dark ? Color.FromArgb(255, 194, 61) : Color.FromArgb(245, 176, 30);
        Accent = string.IsNullOrWhiteSpace(GeniusSkins.AccentHex) ? amber : GeniusSkins.AccentColor;
        OnAccent = Color.FromArgb(29, 29, 31);
        // 撤销提示条在深浅两版都是深底，链接字用亮琥珀。
        AccentText = Color.FromArgb(255, 194, 61);
        Toast = dark ? Color.FromArgb(235, 58, 58, 60) : Color.FromArgb(235, 29, 29, 31);
        if (dark)
        {
            Text = Color.FromArgb(242, 255, 255, 255);
            Sec = Color.FromArgb(158, 235, 235, 245);
            Ter = Color.FromArgb(82, 235, 235, 245);
            Fill = Color.FromArgb(18, 255, 255, 255);
            FillHov = Color.FromArgb(31, 255, 255, 255);
            Line = Color.FromArgb(23, 255, 255, 255);
            Card = Color.FromArgb(245, 30, 30, 32);
            Ring = Color.FromArgb(110, 235, 235, 245);
            Overdue = Color.FromArgb(255, 105, 97);
            Done = Color.FromArgb(48, 209, 88);
        }
        else
        {
            Text = Color.FromArgb(29, 29, 31);
            Sec = Color.FromArgb(158, 60, 60, 67);
            Ter = Color.FromArgb(82, 60, 60, 67);
            Fill = Color.FromArgb(11, 0, 0, 0);
            FillHov = Color.FromArgb(20, 0, 0, 0);
            Line = Color.FromArgb(31, 60, 60, 67);
            Card = Color.FromArgb(248, 248, 249, 251);
            Ring = Color.FromArgb(110, 60, 60, 67);
            Overdue = Color.FromArgb(255, 59, 48);
            Done = Color.FromArgb(52, 199, 89);
        }
    }
}
