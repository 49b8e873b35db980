using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>Graphics 的圆角填充（net48 的 Graphics 没有 FillRoundedRectangle）。</summary>
internal static class GraphicsExtensions
{
    public static void FillRoundedRectangle(this Graphics g, Brush brush, Rectangle rect, int radius)
    {
        // The path is disposed after the fill. The brush stays owned by the caller.
        using var path = ZenithGlassCapsuleRenderer.CreateRoundedPath(rect, radius);
        g.FillPath(brush, path);
    }
}
