using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>待办中心相对锚点的摆放：优先从锚点向右下展开，放不下的方向翻到锚点另一侧，最终夹在工作区内。</summary>
internal static class TodoCenterPlacement
{
    /// <summary>
    /// Example: work 0,0,1920×1040, inset 8, window 400×600, anchor at 1700,100 sized 200×100; 2100
    /// exceeds 1912, so x = 1900-400 = 1500; 700 fits, so y = 100; corner 左下.
    /// </summary>
    public static (Rectangle Bounds, string Corner) Place(Rectangle anchor, Size win, Rectangle work, int inset)
    {
        int w = win.Width, h = win.Height;
        var minX = work.Left + inset;
        var maxX = Math.Max(minX, work.Right - inset - w);
        var minY = work.Top + inset;
        var maxY = Math.Max(minY, work.Bottom - inset - h);
        var right = anchor.Left + w <= work.Right - inset;
        var down = anchor.Top + h <= work.Bottom - inset;
        var x = Math.Clamp(right ? anchor.Left : anchor.Right - w, minX, maxX);
        var y = Math.Clamp(down ? anchor.Top : anchor.Bottom - h, minY, maxY);
        var corner = (right ? "右" : "左") + (down ? "下" : "上");
        return (new Rectangle(x, y, w, h), corner);
    }

    /// <summary>把期望尺寸收进工作区：宽度扣两侧留边，高度不超过工作区的 85%。</summary>
    public static Size Fit(Size desired, Rectangle work, int inset)
    {
        var maxW = Math.Max(1, work.Width - inset * 2);
        var maxH = Math.Max(1, (int)(work.Height * 0.85));
        return new Size(Math.Min(desired.Width, maxW), Math.Min(desired.Height, maxH));
    }
}
