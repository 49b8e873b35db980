using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>
/// 箭头标注：杆身从起点画到箭头底部，终点处是一个实心三角箭头，箭头大小随线宽变化。
/// </summary>
public sealed class ArrowElement : AnnotationElement
{
    public PointF Start { get; set; }
    public PointF End { get; set; }
    public float Thickness { get; }

    public ArrowElement(PointF start, PointF end, Color color, float thickness)
    {
        Start = start;
        End = end;
        Color = color;
        Thickness = thickness;
    }

    public override void Draw(Graphics g)
    {
        float dx = End.X - Start.X, dy = End.Y - Start.Y;
        float len = (float)Math.Sqrt(dx * dx + dy * dy);
        if (len < 2) return;
        float ux = dx / len, uy = dy / len;

        // 箭头长度约为线宽的 4.5 倍（至少 12px），但不超过整根箭头的 60%
        float headLen = Math.Min(Math.Max(12f, Thickness * 4.5f), len * 0.6f);
        float headHalf = headLen * 0.55f;
        var baseCenter = new PointF(End.X - ux * headLen, End.Y - uy * headLen);
        var head = new[]
        {
            End,
            new PointF(baseCenter.X - uy * headHalf, baseCenter.Y + ux * headHalf),
            new PointF(baseCenter.X + uy * headHalf, baseCenter.Y - ux * headHalf)
        };

        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Color, Thickness) { StartCap = LineCap.Round, EndCap = LineCap.Flat })
        using (var brush = new SolidBrush(Color))
        {
            // 杆身伸进三角一小段，避免接缝处露出缝隙
            var shaftEnd = new PointF(baseCenter.X + ux * 2, baseCenter.Y + uy * 2);
            g.DrawLine(pen, Start, shaftEnd);
            g.FillPolygon(brush, head);
        }
        g.SmoothingMode = sm;
    }
}
