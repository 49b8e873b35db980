using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>椭圆圈选标注。</summary>
public sealed class EllipseElement : AnnotationElement
{
    public RectangleF Bounds { get; set; }
    public float Thickness { get; }

    public EllipseElement(RectangleF bounds, Color color, float thickness)
    {
        Bounds = bounds;
        Color = color;
        Thickness = thickness;
    }

    public override void Draw(Graphics g)
    {
        if (Bounds.Width < 1 || Bounds.Height < 1) return;
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Color, Thickness))
        {
            g.DrawEllipse(pen, Bounds);
        }
        g.SmoothingMode = sm;
    }
}
