/*
 * Draws a small translucent capsule holding an optional coloured dot and one line of status text.
 * Callers change what it shows only through Set, which stores the three values and invalidates so
 * OnPaint redraws. The font is created on first use and shared by every chip.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>连接状态小胶囊：一个状态圆点（可无）+ 一句状态文字，例如「● 已连接」。</summary>
public class ExtStatusChip : Control
{
    private static Font? _font;
    private static Font ChipFont => _font ??= ZenithFontManager.Create(8.5f);

    private Color? _dot;
    private string _text = "";
    private Color _textColor = Color.FromArgb(200, 200, 208);

    public ExtStatusChip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(96, 24);
    }

    /// <summary>换状态：dot = 圆点颜色（null 不画点），text = 文字，textColor = 文字颜色。</summary>
    public void Set(Color? dot, string text, Color textColor)
    {
        _dot = dot;
        _text = text ?? "";
        _textColor = textColor;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = ZenithGlassRenderer.CreateCapsulePath(new Rectangle(0, 0, Width - 1, Height - 1)))
        {
            using var fill = new SolidBrush(Color.FromArgb(16, 255, 255, 255));
            g.FillPath(fill, path);
            using var pen = new Pen(Color.FromArgb(24, 255, 255, 255));
            g.DrawPath(pen, path);
        }
        const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter;
        int textW = TextRenderer.MeasureText(_text, ChipFont, Size.Empty, flags).Width;
        // The dot takes 14 pixels of the group: 8 for the circle and 6 of gap before the text.
        // Example: in a 96-wide chip, text 60 wide with a dot gives groupW 74 and x = (96-74)/2 =
        // 11. Text 90 wide gives (96-104)/2 = -4, which the next step raises to 8.
        int groupW = textW + (_dot != null ? 14 : 0);
        // 圆点和文字作为一组居中；放不下时靠左
        int x = Math.Max(8, (Width - groupW) / 2);
        if (_dot is { } d)
        {
            using var b = new SolidBrush(d);
            g.FillEllipse(b, x, (Height - 8) / 2f, 8, 8);
            x += 14;
        }
        // The text box runs from x to 6 pixels short of the right edge, and EndEllipsis cuts off
        // text that would overflow it.
        TextRenderer.DrawText(g, _text, ChipFont, new Rectangle(x, 0, Width - x - 6, Height), _textColor, flags | TextFormatFlags.EndEllipsis);
    }
}
