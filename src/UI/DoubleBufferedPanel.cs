/*
 * A Panel subclass that switches on user painting with optimized double buffering, a full repaint
 * on resize, and support for transparent back colors. The second class adds no members.
 */
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

/// <summary>双缓冲面板：自绘卡片、网格画布用，重画不闪；支持透明底。</summary>
public class DoubleBufferedPanel : Panel
{
    public DoubleBufferedPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        DoubleBuffered = true;
    }
}

/// <summary>空间管家里的叫法，同一个双缓冲面板。</summary>
public class ZenithDoubleBufferedPanel : DoubleBufferedPanel
{
}
