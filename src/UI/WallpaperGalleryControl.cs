using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 壁纸画廊：每张壁纸一块圆角卡（名字 + 动态 / 静态角标），四列往下排；正在用的那张描强调色边。
/// 点一张就换上（壁纸没开就顺手打开），然后发 <see cref="Changed"/>。
/// </summary>
public class WallpaperGalleryControl : Control
{
    private const int Cols = 4, CardH = 92, Gap = 10;
    private int _hover = -1;

    public event Action? Changed;

    public WallpaperGalleryControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(644, MeasureHeight(644));
    }

    /// <summary>给定宽度下排完所有壁纸要多高。</summary>
    public int MeasureHeight(int width)
    {
        int rows = Math.Max(1, (LiveWallpaperService.Catalog.Count + Cols - 1) / Cols);
        return rows * (CardH + Gap) - Gap + 8;
    }

    private Rectangle CellRect(int i)
    {
        int cw = (Width - 8 - Gap * (Cols - 1)) / Cols;
        return new Rectangle(4 + i % Cols * (cw + Gap), 4 + i / Cols * (CardH + Gap), cw, CardH);
    }

    private int HitTest(Point p)
    {
        for (int i = 0; i < LiveWallpaperService.Catalog.Count; i++)
            if (CellRect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var ws = LiveWallpaperService.Settings;
        var items = LiveWallpaperService.Catalog;
        var accent = GeniusSkins.AccentColor;
        using var nameFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
        using var badgeFont = ZenithFontManager.Create(7.5f, FontStyle.Bold);
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var r = CellRect(i);
            bool current = ws.Enabled && string.Equals(ws.Id, it.Id, StringComparison.OrdinalIgnoreCase);
            using var path = ZenithGlassRenderer.CreateRoundedPath(r, 12);
            // 每张壁纸按名字取一个固定色相，做成斜向渐变的小预览
            int hue = ((it.Id ?? "").GetHashCode() & 0x7fffffff) % 360;
            var c1 = GeniusDraw.Mix(ColorFromHue(hue), Color.Black, 0.35f);
            var c2 = GeniusDraw.Mix(ColorFromHue((hue + 40) % 360), Color.Black, 0.65f);
            using (var fill = new LinearGradientBrush(r, c1, c2, LinearGradientMode.ForwardDiagonal))
                g.FillPath(fill, path);
            if (i == _hover)
                using (var hl = new SolidBrush(Color.FromArgb(30, 255, 255, 255))) g.FillPath(hl, path);
            using (var border = new Pen(current ? accent : Color.FromArgb(i == _hover ? 90 : 40, 255, 255, 255), current ? 2f : 1f))
                g.DrawPath(border, path);

            string badge = it.Kind == "image" ? "静态" : "动态";
            var badgeSize = TextRenderer.MeasureText(badge, badgeFont);
            var badgeRect = new Rectangle(r.X + 8, r.Y + 8, badgeSize.Width + 8, 18);
            using (var bp = ZenithGlassRenderer.CreateCapsulePath(badgeRect))
            using (var bb = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
                g.FillPath(bb, bp);
            TextRenderer.DrawText(g, badge, badgeFont, badgeRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, current ? "✓ " + it.Name : it.Name, nameFont, new Rectangle(r.X + 10, r.Bottom - 30, r.Width - 20, 22), Color.White,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    private static Color ColorFromHue(int hue)
    {
        // HSV(h, 0.6, 0.95) → RGB
        double h = hue / 60.0, c = 0.95 * 0.6, x = c * (1 - Math.Abs(h % 2 - 1)), m = 0.95 - c;
        var (r, g, b) = (int)h switch { 0 => (c, x, 0d), 1 => (x, c, 0d), 2 => (0d, c, x), 3 => (0d, x, c), 4 => (x, 0d, c), _ => (c, 0d, x) };
        return Color.FromArgb((int)((r + m) * 255), (int)((g + m) * 255), (int)((b + m) * 255));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int h = HitTest(e.Location);
        if (h != _hover) { _hover = h; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int i = HitTest(e.Location);
        if (e.Button != MouseButtons.Left || i < 0) return;
        var ws = LiveWallpaperService.Settings;
        ws.Id = LiveWallpaperService.Catalog[i].Id;
        if (ws.Enabled) LiveWallpaperService.ApplySettings();
        else LiveWallpaperService.SetEnabled(true);
        Invalidate();
        Changed?.Invoke();
    }
}
