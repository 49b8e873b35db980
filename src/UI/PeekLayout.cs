using System;
using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 顶部速览的排版规则（纯计算，单位 DIP，屏幕坐标用像素）。
///  · 宽度够：全部展开（Mode 0）；不够：只剩图标，保持展开的那个除外（Mode 1）；还不够：横向滚动（Mode 2）。
///  · 2.84 起不再把标签藏进「+n」，Hidden 全是 false，Overflow 为空。
///  · 靠右时右边缘离屏幕右边 150 DIP；灵动岛开着时不能伸进屏幕中线 ± 210 DIP 再加 24 DIP 的间隙。
/// </summary>
internal static class PeekLayout
{
    internal const int ViewStart = 40;     // 猫头 8..36 之后
    internal const int RightChrome = 38;   // 4 间隙 + 28 的「+」+ 6 边距
    internal const int TabY = 4, TabH = 28, IconW = 32, Gap = 2, DividerW = 6;
    const int RightInset = 150, IslandHalf = 210, IslandGap = 24, Margin = 24, FreeMargin = 8, MinBarDip = 160, SnapDip = 24;

    public sealed record TabSpec(int FullWidth, bool IsFixed, bool KeepFull);

    public sealed class BarLayout
    {
        public Rectangle[] Tabs { get; init; } = Array.Empty<Rectangle>();
        /// <summary>0 = 全展开，1 = 只剩图标，2 = 横向滚动。</summary>
        public int Mode { get; init; }
        public int Width { get; init; }
        public int ViewLeft { get; init; }
        public int ViewRight { get; init; }
        public int ContentRight { get; init; }
        /// <summary>固定区与临时区之间分隔线的 x；没有两组时为 -1。</summary>
        public int DividerX { get; init; } = -1;
        public bool[] Hidden { get; init; } = Array.Empty<bool>();
        public int HiddenCount { get; init; }
        public Rectangle Overflow { get; init; }
    }

    /// <summary>
    /// 排一条栏：tabs 按显示顺序（固定的在前），maxWidth 是整条栏（含猫头和「+」）最多能有多宽。
    /// overflowMenu 是旧版「+n」菜单的开关，2.84 起改成横向滚动，不再藏标签。
    /// </summary>
    public static BarLayout Compute(TabSpec[] tabs, int maxWidth, bool overflowMenu)
    {
        int n = tabs.Length;
        int fixedN = 0;
        while (fixedN < n && tabs[fixedN].IsFixed) fixedN++;
        // A divider appears only when both groups are non-empty.
        bool divider = fixedN > 0 && fixedN < n;

        int ContentWidth(bool icons)
        {
            int w = 0;
            for (int i = 0; i < n; i++)
                w += icons && !tabs[i].KeepFull ? IconW : tabs[i].FullWidth;
            // n tabs need n-1 gaps, and an empty bar adds none.
            return w + Math.Max(0, n - 1) * Gap + (divider ? DividerW : 0);
        }

        // Mode 0 when every tab fits at full width between the cat head and the right chrome, else
        // mode 1 when icon widths fit, else mode 2. Example: three 100-wide tabs with no divider
        // need 40 + 304 + 38 = 382.
        int mode = ViewStart + ContentWidth(false) + RightChrome <= maxWidth ? 0
                 : ViewStart + ContentWidth(true) + RightChrome <= maxWidth ? 1 : 2;

        var rects = new Rectangle[n];
        int x = ViewStart, dividerX = -1;
        for (int i = 0; i < n; i++)
        {
            if (divider && i == fixedN)
            {
                // 上一个标签后已经留了 Gap，分隔线画在再往右 2 的位置。
                dividerX = x + 1;
                x += DividerW;
            }
            // Modes 1 and 2 both use icon width. KeepFull tabs stay full in every mode.
            int w = mode == 0 || tabs[i].KeepFull ? tabs[i].FullWidth : IconW;
            rects[i] = new Rectangle(x, TabY, w, TabH);
            x += w + Gap;
        }

        int contentRight = n == 0 ? ViewStart : rects[n - 1].Right;
        // In mode 2 the view takes the whole budget, but never less than one icon, and content
        // past ViewRight scrolls.
        int viewRight = mode < 2 ? contentRight : Math.Max(ViewStart + IconW, maxWidth - RightChrome);
        return new BarLayout
        {
            Tabs = rects,
            Mode = mode,
            Width = viewRight + RightChrome,
            ViewLeft = ViewStart,
            ViewRight = viewRight,
            ContentRight = contentRight,
            DividerX = dividerX,
            Hidden = new bool[n],
            HiddenCount = 0,
            Overflow = Rectangle.Empty,
        };
    }

    /// <summary>拖动排序时，目标位置夹在被拖标签所在的组（固定 / 临时）里。</summary>
    public static int ClampToGroup(bool[] fixedGroup, int from, int to)
    {
        int lo = from, hi = from;
        while (lo > 0 && fixedGroup[lo - 1] == fixedGroup[from]) lo--;
        while (hi < fixedGroup.Length - 1 && fixedGroup[hi + 1] == fixedGroup[from]) hi++;
        return Math.Max(lo, Math.Min(hi, to));
    }

    /// <summary>
    /// DIP to pixels, rounded: 24 DIP at 144 DPI is 36 px.
    /// </summary>
    static int Px(double dip, int dpi) => (int)Math.Round(dip * dpi / 96d);

    /// <summary>靠右（或岛开着时）与居中两种停靠下，整条栏最多能有多宽（DIP），至少 160。</summary>
    public static int MaxBarWidthDip(Rectangle screen, int dpi, bool island, bool right)
    {
        int room;
        if (right || island)
        {
            int rightEdge = screen.Right - Px(RightInset, dpi);
            int minLeft = island
                ? screen.Left + screen.Width / 2 + Px(IslandHalf, dpi) + Px(IslandGap, dpi)
                : screen.Left + Px(Margin, dpi);
            room = rightEdge - minLeft;
        }
        else
        {
            room = screen.Width - 2 * Px(Margin, dpi);
        }
        // Floor keeps the DIP width within the room. The 160 floor can still exceed the room on a
        // narrow screen.
        return Math.Max(MinBarDip, (int)Math.Floor(room * 96d / dpi));
    }

    /// <summary>栏的左边缘（像素）。岛开着时居中让位给岛，一律靠右。</summary>
    public static int BarLeft(Rectangle screen, int dpi, bool island, bool right, int widthPx)
    {
        if (right || island)
            return screen.Right - Px(RightInset, dpi) - widthPx;
        return screen.Left + (screen.Width - widthPx) / 2;
    }

    /// <summary>
    /// 拖完整条栏松手：离靠右的位置不到 24 DIP 吸成 "right"；岛关着时离居中不到 24 DIP 吸成 "center"；
    /// 否则 "free"，记下贴哪条边（栏中心在屏幕右半边就贴右边）和那条边在屏幕宽度里的比例。
    /// </summary>
    public static (string, double, bool) DecideDrop(Rectangle screen, int dpi, bool island, int leftPx, int widthPx)
    {
        // A bar centred exactly on the screen centre anchors left.
        bool anchorRight = leftPx + widthPx / 2 > screen.Left + screen.Width / 2;
        double frac = ((anchorRight ? leftPx + widthPx : leftPx) - screen.Left) / (double)screen.Width;
        int snap = Px(SnapDip, dpi);
        // Right is tested first, so when both snap targets are in range, right wins.
        if (Math.Abs(leftPx - BarLeft(screen, dpi, island, true, widthPx)) <= snap)
            return ("right", frac, true);
        if (!island && Math.Abs(leftPx - BarLeft(screen, dpi, false, false, widthPx)) <= snap)
            return ("center", frac, anchorRight);
        return ("free", frac, anchorRight);
    }

    /// <summary>
    /// 自由位置：frac 是贴住的那条边在屏幕宽度里的比例。返回那条边的 x（像素）和栏最多能有多宽（像素）。
    /// 离屏幕边至少 8 DIP；岛开着时不能伸进岛区，落在岛区里就按落点在中线哪侧推出去，并至少留 160 DIP。
    /// </summary>
    public static (int, int) FreeSpan(Rectangle screen, int dpi, bool island, double frac, bool anchorRight)
    {
        int lo = screen.Left + Px(FreeMargin, dpi), hi = screen.Right - Px(FreeMargin, dpi);
        int minW = Px(MinBarDip, dpi);
        int x = screen.Left + (int)Math.Round(frac * screen.Width);
        int cx = screen.Left + screen.Width / 2;
        int zoneL = cx - Px(IslandHalf, dpi) - Px(IslandGap, dpi);
        int zoneR = cx + Px(IslandHalf, dpi) + Px(IslandGap, dpi);

        if (anchorRight)
        {
            // The right edge stays at least minW past the left margin.
            int edge = Math.Max(lo + minW, Math.Min(hi, x));
            if (!island || edge <= zoneL) return (edge, edge - lo);
            if (edge >= zoneR + minW) return (edge, edge - zoneR);
            // The edge is inside the island zone or leaves under minW to its right. The bar goes
            // right of the island if the drop was right of centre, else it ends at the zone's left
            // edge.
            return x >= cx ? (zoneR + minW, minW) : (zoneL, zoneL - lo);
        }
        else
        {
            int edge = Math.Max(lo, Math.Min(hi - minW, x));
            if (!island || edge >= zoneR) return (edge, hi - edge);
            if (edge + minW <= zoneL) return (edge, zoneL - edge);
            // The mirror case: the bar goes left of the island with exactly minW, or starts at the
            // zone's right edge.
            return x < cx ? (zoneL - minW, minW) : (zoneR, hi - zoneR);
        }
    }
}
