/*
 * Picks where a detail window of a given size goes around a panel inside a work area. It tries
 * right, left, below and above in that order and takes the first side where the window plus gap
 * fits within the inset margin; otherwise it sits under the row.
 */
using System.Drawing;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>详情窗的放置决策：依次尝试面板右侧、面板左侧、面板下方、面板上方；
/// 都放不下时放在行的下方，并夹在工作区内。</summary>
internal static class NotePlacement
{
    /// <returns>窗口位置；classification 是所用分支的英文名（诊断与测试用）：
    /// <list type="bullet">
    /// <item><term>right</term><description>贴面板右侧，纵向对齐行</description></item>
    /// <item><term>left</term><description>贴面板左侧，纵向对齐行</description></item>
    /// <item><term>below</term><description>放面板下方</description></item>
    /// <item><term>above</term><description>放面板上方</description></item>
    /// <item><term>overlap</term><description>放在行下方，夹在屏内</description></item>
    /// </list></returns>
    public static (Rectangle bounds, string classification) Place(Rectangle panel, Rectangle row,
        Size win, Rectangle work, int gap, int inset)
    {
        int ww = win.Width, wh = win.Height;
        // maxX and maxY are the furthest positions that keep the window inside the inset work
        // area. Math.Max keeps them at or above minX and minY, so a window larger than the area is
        // pinned to the top-left inset rather than giving Clamp an inverted range.
        int minX = work.Left + inset, maxX = Math.Max(minX, work.Right - inset - ww);
        int minY = work.Top + inset, maxY = Math.Max(minY, work.Bottom - inset - wh);
        // The side tests check only the horizontal fit and then clamp the row's top vertically.
        // Example: work right 1920, inset 8, panel.Right 1500, gap 10, width 400 gives 1910 ≤
        // 1912, so the result is "right".
        if (panel.Right + gap + ww <= work.Right - inset)
            return (new Rectangle(panel.Right + gap, Clamp(row.Top, minY, maxY), ww, wh), "right");
        if (panel.Left - gap - ww >= work.Left + inset)
            return (new Rectangle(panel.Left - gap - ww, Clamp(row.Top, minY, maxY), ww, wh), "left");
        int ax = Clamp(panel.Left, minX, maxX);
        if (panel.Bottom + gap + wh <= work.Bottom - inset)
            return (new Rectangle(ax, panel.Bottom + gap, ww, wh), "below");
        if (panel.Top - gap - wh >= work.Top + inset)
            return (new Rectangle(ax, panel.Top - gap - wh, ww, wh), "above");
        return (new Rectangle(ax, Clamp(row.Bottom + inset, minY, maxY), ww, wh), "overlap");
    }
    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
}
