using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 收纳盒里取不到系统图标时的矢量兜底图标，以及盒子标题栏上的小工具按钮图标。
/// 坐标 (x, y) 是图标方框左上角，size 是边长；lightSkin 表示浅色皮肤（图标改用深色）。
/// </summary>
public static class VectorIconRenderer
{
    private static readonly Color Accent = Color.FromArgb(0, 220, 160);

    /// <summary>
    /// On the dark skin, the non-hovered color is slightly transparent (alpha 200).
    /// </summary>
    private static Color ToolColor(bool hovered, bool lightSkin) => lightSkin
        ? (hovered ? Color.FromArgb(30, 41, 59) : Color.FromArgb(100, 116, 139))
        : (hovered ? Color.White : Color.FromArgb(200, 226, 232, 240));

    private static RectangleF Box(float x, float y, float size) => new RectangleF(x, y, size, size);

    /// <summary>黄色文件夹。</summary>
    public static void DrawFolderIcon(Graphics g, float x, float y, float size)
    {
        // The folder is 80% as tall as the box and centred vertically. Size 40 gives h = 32, drawn
        // 4 px down.
        float h = size * 0.8f;
        GeniusDraw.DrawFolder(g, Rectangle.Round(new RectangleF(x, y + (size - h) / 2f, size, h)),
            Color.FromArgb(255, 214, 102), Color.FromArgb(226, 152, 32));
    }

    /// <summary>白色文档：折角 + 三行字线。</summary>
    public static void DrawDocumentIcon(Graphics g, float x, float y, float size)
    {
        // The caller's SmoothingMode is saved and restored at the end, leaving the Graphics as it
        // was.
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The page is 72% of the box width, centred; the folded corner is 22% of size.
        float w = size * 0.72f, left = x + (size - w) / 2f, fold = size * 0.22f;
        using (var page = new GraphicsPath())
        {
            // The outline skips the top-right corner, where the fold triangle is drawn later.
            page.AddLine(left, y, left + w - fold, y);
            page.AddLine(left + w - fold, y, left + w, y + fold);
            page.AddLine(left + w, y + fold, left + w, y + size);
            page.AddLine(left + w, y + size, left, y + size);
            page.CloseFigure();
            // The gradient rectangle extends past the page top and bottom, so the page edges fall
            // inside it rather than on its boundary.
            using var fill = new LinearGradientBrush(Box(x, y - 1, size + 2), Color.FromArgb(250, 252, 255), Color.FromArgb(222, 230, 242), LinearGradientMode.Vertical);
            // Outline width grows with size but never drops below 1 px.
            using var edge = new Pen(Color.FromArgb(150, 148, 163, 184), Math.Max(1f, size / 32f));
            g.FillPath(fill, page);
            g.DrawPath(edge, page);
        }
        using (var corner = new SolidBrush(Color.FromArgb(203, 213, 225)))
            g.FillPolygon(corner, new[] { new PointF(left + w - fold, y), new PointF(left + w - fold, y + fold), new PointF(left + w, y + fold) });
        using (var line = new Pen(Color.FromArgb(148, 163, 184), Math.Max(1f, size / 24f)))
            for (int i = 0; i < 3; i++)
            {
                // Text lines sit at 45%, 60% and 75% of the height; the last one ends at 60% of
                // the page width.
                float ly = y + size * (0.45f + i * 0.15f);
                g.DrawLine(line, left + w * 0.2f, ly, left + w * (i == 2 ? 0.6f : 0.8f), ly);
            }
        g.SmoothingMode = sm;
    }

    /// <summary>通用程序：蓝紫渐变圆角方块里四个白格。</summary>
    public static void DrawAppIcon(Graphics g, float x, float y, float size)
    {
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var r = Box(x, y, size);
        using (var path = GeniusIcons.RoundPath(r, size * 0.24f))
        using (var fill = new LinearGradientBrush(new RectangleF(x, y - 1, size, size + 2), Color.FromArgb(96, 165, 250), Color.FromArgb(124, 58, 237), LinearGradientMode.ForwardDiagonal))
            g.FillPath(fill, path);
        // Centres a 2×2 grid. Size 40 gives cell 8, gap 3.2 and start 10.4.
        float cell = size * 0.2f, gap = size * 0.08f, start = (size - cell * 2 - gap) / 2f;
        // Column comes from i % 2 and row from i / 2.
        using (var white = new SolidBrush(Color.FromArgb(235, 255, 255, 255)))
            for (int i = 0; i < 4; i++)
                using (var p = GeniusIcons.RoundPath(new RectangleF(x + start + (i % 2) * (cell + gap), y + start + (i / 2) * (cell + gap), cell, cell), cell * 0.3f))
                    g.FillPath(white, p);
        g.SmoothingMode = sm;
    }

    public static void DrawSearchIcon(Graphics g, float x, float y, float size, bool hovered, bool lightSkin)
        => GeniusIcons.Draw(g, "search", Box(x, y, size), ToolColor(hovered, lightSkin), 1.6f);

    public static void DrawPencilIcon(Graphics g, float x, float y, float size)
        => GeniusIcons.Draw(g, "edit", Box(x, y, size), Color.FromArgb(226, 232, 240), 1.5f);

    /// <summary>删除叉；悬停变珊瑚红。</summary>
    public static void DrawDeleteCross(Graphics g, float x, float y, float size, bool hovered)
        => GeniusIcons.Draw(g, "close", Box(x, y, size), hovered ? Color.FromArgb(248, 113, 113) : Color.FromArgb(203, 213, 225), 1.6f);

    /// <summary>视图切换：gridMode 为真画网格，否则画列表。</summary>
    public static void DrawViewModeIcon(Graphics g, float x, float y, float size, bool gridMode, bool hovered, bool lightSkin)
        => GeniusIcons.Draw(g, gridMode ? "grid" : "list", Box(x, y, size), ToolColor(hovered, lightSkin), 1.5f);

    /// <summary>锁：锁住时用强调色。</summary>
    public static void DrawPadlockIcon(Graphics g, float x, float y, float size, bool locked, bool hovered, bool lightSkin)
        => GeniusIcons.Draw(g, "lock", Box(x, y, size), locked ? Accent : ToolColor(hovered, lightSkin), 1.5f);

    public static void DrawPlusIcon(Graphics g, float x, float y, float size, bool hovered, bool lightSkin)
        => GeniusIcons.Draw(g, "plus", Box(x, y, size), ToolColor(hovered, lightSkin), 1.7f);

    /// <summary>三横线菜单按钮。</summary>
    public static void DrawHamburgerMenu(Graphics g, float x, float y, float size, bool hovered, bool lightSkin)
    {
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Stroke width never drops below 1.2 px, so small buttons keep visible lines.
        using var pen = new Pen(ToolColor(hovered, lightSkin), Math.Max(1.2f, size / 10f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        for (int i = 0; i < 3; i++)
        {
            // Lines sit at 25%, 50% and 75% of the box height.
            float ly = y + size * (0.25f + i * 0.25f);
            g.DrawLine(pen, x + size * 0.18f, ly, x + size * 0.82f, ly);
        }
        g.SmoothingMode = sm;
    }

    /// <summary>折叠箭头：收起时朝右，展开时朝下。</summary>
    public static void DrawCollapseArrow(Graphics g, float x, float y, float size, bool collapsed, bool hovered, bool lightSkin)
        => GeniusIcons.Draw(g, collapsed ? "chevron-right" : "chevron-down", Box(x, y, size), ToolColor(hovered, lightSkin), 1.7f);

    /// <summary>圆角复选框：勾选后填强调色并画白勾。</summary>
    public static void DrawCheckbox(Graphics g, float x, float y, float size, bool isChecked)
    {
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Half-pixel inset and one pixel less width keep the outline inside the box.
        var r = Box(x + 0.5f, y + 0.5f, size - 1);
        using (var path = GeniusIcons.RoundPath(r, size * 0.25f))
        {
            if (isChecked)
            {
                using var fill = new SolidBrush(Accent);
                g.FillPath(fill, path);
            }
            else
            {
                using var pen = new Pen(Color.FromArgb(180, 203, 213, 225), Math.Max(1f, size / 14f));
                g.DrawPath(pen, path);
            }
        }
        // The check mark is drawn after the fill so it sits on top of the accent color.
        if (isChecked) GeniusIcons.Draw(g, "check", r, Color.White, 1.8f);
        g.SmoothingMode = sm;
    }
}
