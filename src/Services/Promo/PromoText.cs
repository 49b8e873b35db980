using System.Drawing;
using System.Drawing.Text;

namespace VelteRix.Prototype.Services.Promo;

/// <summary>
/// TextRenderer 的替身：平时照常走 TextRenderer；演示截图期（PromoDemo.InScope）改用 GDI+ 的 DrawString——
/// GDI 文字画进 32 位位图时不写 alpha，离屏渲染出来的字是透明的。量尺寸始终走 TextRenderer，排版不变。
/// </summary>
internal static class PromoText
{
    public static void DrawText(Graphics g, string? text, Font font, Rectangle bounds, Color color) =>
        DrawText(g, text, font, bounds, color, TextFormatFlags.Default);

    public static void DrawText(Graphics g, string? text, Font font, Point pt, Color color, TextFormatFlags flags)
    {
        if (!PromoDemo.InScope) { TextRenderer.DrawText(g, text, font, pt, color, flags); return; }
        DrawString(g, text, font, new RectangleF(pt, TextRenderer.MeasureText(g, text, font, Size.Empty, flags)),
            color, flags | TextFormatFlags.NoClipping | TextFormatFlags.SingleLine);
    }

    public static void DrawText(Graphics g, string? text, Font font, Rectangle bounds, Color color, TextFormatFlags flags)
    {
        if (!PromoDemo.InScope) { TextRenderer.DrawText(g, text, font, bounds, color, flags); return; }
        DrawString(g, text, font, bounds, color, flags);
    }

    public static Size MeasureText(string? text, Font font) => TextRenderer.MeasureText(text, font);
    public static Size MeasureText(string? text, Font font, Size proposedSize, TextFormatFlags flags) =>
        TextRenderer.MeasureText(text, font, proposedSize, flags);
    public static Size MeasureText(Graphics g, string? text, Font font, Size proposedSize, TextFormatFlags flags) =>
        TextRenderer.MeasureText(g, text, font, proposedSize, flags);

    private static void DrawString(Graphics g, string? text, Font font, RectangleF bounds, Color color, TextFormatFlags f)
    {
        if (string.IsNullOrEmpty(text)) return;
        using var sf = new StringFormat
        {
            Alignment = (f & TextFormatFlags.HorizontalCenter) != 0 ? StringAlignment.Center
                : (f & TextFormatFlags.Right) != 0 ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = (f & TextFormatFlags.VerticalCenter) != 0 ? StringAlignment.Center
                : (f & TextFormatFlags.Bottom) != 0 ? StringAlignment.Far : StringAlignment.Near,
            Trimming = (f & (TextFormatFlags.EndEllipsis | TextFormatFlags.WordEllipsis)) != 0 ? StringTrimming.EllipsisCharacter
                : (f & TextFormatFlags.PathEllipsis) != 0 ? StringTrimming.EllipsisPath : StringTrimming.None,
            HotkeyPrefix = (f & TextFormatFlags.NoPrefix) != 0 ? HotkeyPrefix.None : HotkeyPrefix.Show,
        };
        // TextRenderer 不带 WordBreak 时不折行
        if ((f & TextFormatFlags.WordBreak) == 0 || (f & TextFormatFlags.SingleLine) != 0) sf.FormatFlags |= StringFormatFlags.NoWrap;
        if ((f & TextFormatFlags.NoClipping) != 0) sf.FormatFlags |= StringFormatFlags.NoClip;
        var hint = g.TextRenderingHint;
        // ClearType 的彩边画在透明底上会发花，改灰度抗锯齿
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (var b = new SolidBrush(color)) g.DrawString(text, font, b, bounds, sf);
        g.TextRenderingHint = hint;
    }
}
