using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>文字标注：location 为文字左上角，字号按像素计，带一圈浅色描边以便压在任意底色上都可读。</summary>
public sealed class TextElement : AnnotationElement
{
    public PointF Location { get; set; }
    public string Text { get; }
    public float FontSize { get; }
    public bool Bold { get; }

    public TextElement(PointF location, string text, Color color, float fontSize, bool bold = false)
    {
        Location = location;
        Text = text ?? "";
        Color = color;
        FontSize = fontSize;
        Bold = bold;
    }

    public override void Draw(Graphics g)
    {
        if (Text.Length == 0) return;
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var family = new Font("Microsoft YaHei UI", FontSize, Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
        using (var path = new GraphicsPath())
        {
            path.AddString(Text, family.FontFamily, (int)family.Style, FontSize, Location, StringFormat.GenericTypographic);
            using (var halo = new Pen(Color.FromArgb(200, 255, 255, 255), 3f) { LineJoin = LineJoin.Round })
            {
                g.DrawPath(halo, path);
            }
            using (var fill = new SolidBrush(Color))
            {
                g.FillPath(fill, path);
            }
        }
        g.SmoothingMode = sm;
    }
}
