using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 玻璃面板：从自己的位置一直铺到父控件右下角，画一层圆角磨砂玻璃（底色 + 顶部高光 + 细边）。
/// 玻璃的样子由 <see cref="ApplyGeniusGlassSkin"/> 选的皮肤和浓度决定。
/// </summary>
public class GlassPanel : DoubleBufferedPanel
{
    private Color _tint = Color.FromArgb(40, 255, 255, 255);
    private Color _rim = Color.FromArgb(36, 255, 255, 255);

    public GlassPanel()
    {
        BackColor = Color.Transparent;
    }

    /// <summary>套用玻璃皮肤；density 是玻璃浓度（0 最透 ‒ 60 最实，同设置页的玻璃浓度滑块）。</summary>
    public void ApplyGeniusGlassSkin(GlassSkinKey skin, float density)
    {
        // Density 0 gives alpha 10 and density 60 gives alpha 100. The clamp keeps out-of-range
        // densities within 0 to 255.
        int a = (int)Math.Clamp(10 + density * 1.5f, 0, 255);
        // Any other skin leaves the previous tint and rim unchanged, but the panel still repaints.
        switch (skin)
        {
            case GlassSkinKey.WhiteNight:
                // 白夜：深蓝夜色底上一层白色磨砂
                _tint = Color.FromArgb(a, 214, 226, 255);
                _rim = Color.FromArgb(Math.Min(255, a + 20), 255, 255, 255);
                break;
        }
        Invalidate();
    }

    protected override void OnParentChanged(EventArgs e)
    {
        base.OnParentChanged(e);
        if (Parent == null) return;
        // Refit whenever the parent resizes, so the panel keeps reaching the parent's bottom-right
        // corner.
        Parent.Resize += (_, _) => FillParent();
        FillParent();
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        FillParent();
    }

    private void FillParent()
    {
        if (Parent == null) return;
        // Max(0, …) keeps the size non-negative when the panel sits past the parent's client area.
        Size = new Size(Math.Max(0, Parent.ClientSize.Width - Left), Math.Max(0, Parent.ClientSize.Height - Top));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The inset is 8px on the left and top and 9px on the right and bottom, so the 1px rim
        // stays inside. A panel 17px or smaller paints nothing.
        var r = new Rectangle(8, 8, Width - 17, Height - 17);
        if (r.Width <= 0 || r.Height <= 0) return;
        using var path = ZenithGlassRenderer.CreateRoundedPath(r, 14);
        using (var fill = new SolidBrush(_tint)) g.FillPath(fill, path);
        using (var sheen = new LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width, 60), Color.FromArgb(28, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
        {
            // Clip to the rounded path so the 60px sheen does not spill past the corners.
            g.SetClip(path);
            g.FillRectangle(sheen, r.X, r.Y, r.Width, 60);
            g.ResetClip();
        }
        using var rim = new Pen(_rim, 1f);
        g.DrawPath(rim, path);
        base.OnPaint(e);
    }
}
