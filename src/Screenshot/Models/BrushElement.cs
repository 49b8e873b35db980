using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>
/// 手绘笔迹。荧光笔模式下用半透明颜色、平头笔触，压在文字上仍能看清底下的内容。
/// </summary>
public sealed class BrushElement : AnnotationElement
{
    private readonly List<PointF> _points = new();

    public float Width { get; }
    public bool IsHighlighter { get; }

    public BrushElement(Color color, float width, bool isHighlighter = false)
    {
        // 荧光笔统一取约 40% 的不透明度
        Color = isHighlighter ? Color.FromArgb(100, color) : color;
        Width = width;
        IsHighlighter = isHighlighter;
    }

    public void AddPoint(PointF point)
    {
        // 与上一点重合的采样不记录
        if (_points.Count > 0 && _points[_points.Count - 1] == point) return;
        _points.Add(point);
    }

    public override void Draw(Graphics g)
    {
        if (_points.Count == 0) return;
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        LineCap cap = IsHighlighter ? LineCap.Square : LineCap.Round;
        using (var pen = new Pen(Color, Width) { StartCap = cap, EndCap = cap, LineJoin = LineJoin.Round })
        {
            if (_points.Count == 1)
            {
                using var dot = new SolidBrush(Color);
                g.FillEllipse(dot, _points[0].X - Width / 2, _points[0].Y - Width / 2, Width, Width);
            }
            else
            {
                // 一次画完整条折线：半透明的荧光笔在拐角处不会因重叠而出现深色斑块
                g.DrawLines(pen, _points.ToArray());
            }
        }
        g.SmoothingMode = sm;
    }
}
