using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>矩形框标注，cornerRadius 大于 0 时画圆角。</summary>
public sealed class RectElement : AnnotationElement
{
    public RectangleF Bounds { get; set; }
    public float Thickness { get; }
    public float CornerRadius { get; }

    public RectElement(RectangleF bounds, Color color, float thickness, float cornerRadius = 0)
    {
        Bounds = bounds;
        Color = color;
        Thickness = thickness;
        CornerRadius = cornerRadius;
    }

    public override void Draw(Graphics g)
    {
        if (Bounds.Width < 1 || Bounds.Height < 1) return;
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Color, Thickness) { LineJoin = LineJoin.Round })
        {
            if (CornerRadius > 0)
            {
                using var path = Prototype.UI.GeniusIcons.RoundPath(Bounds, CornerRadius);
                g.DrawPath(pen, path);
            }
            else
            {
                g.DrawRectangle(pen, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
            }
        }
        g.SmoothingMode = sm;
    }
}
