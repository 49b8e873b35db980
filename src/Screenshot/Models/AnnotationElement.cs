using System.Drawing;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>
/// 截图标注图元的基类。坐标与被标注的位图同一原点；导出选区时由调用方平移 Graphics。
/// </summary>
public abstract class AnnotationElement
{
    public Color Color { get; protected set; }

    public abstract void Draw(Graphics g);

    /// <summary>两个拖拽端点围成的矩形，任意方向拖动都得到正宽高。</summary>
    public static RectangleF FromPoints(PointF a, PointF b) =>
        RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
}
