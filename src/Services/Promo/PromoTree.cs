using System.Drawing;
using System.Drawing.Imaging;

namespace VelteRix.Prototype.Services.Promo;

/// <summary>
/// 窗口树渲染：按层级把控件逐个画进一张位图——先画自己的背景和前景，再按 Z 序由下到上画子控件，
/// 整体可放大（矢量缩放，字不糊）。没有画到的像素保留洋红，供 PromoFrame.Probe 统计。
/// </summary>
internal static class PromoTree
{
    public static Bitmap Render(Control root, double scale)
    {
        var bmp = new Bitmap(Math.Max(1, (int)Math.Round(root.Width * scale)),
            Math.Max(1, (int)Math.Round(root.Height * scale)), PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(255, 255, 0, 255)); // 洋红 = 未画到
        g.ScaleTransform((float)scale, (float)scale);
        Painter.Instance.Draw(root, g);
        return bmp;
    }

    /// <summary>借 Control 的受保护方法 InvokePaintBackground / InvokePaint，让任意控件画到给定的 Graphics 上。</summary>
    private sealed class Painter : Control
    {
        public static readonly Painter Instance = new();

        public void Draw(Control c, Graphics g)
        {
            var state = g.Save();
            var own = new Rectangle(Point.Empty, c.Size);
            g.IntersectClip(own);
            using (var e = new PaintEventArgs(g, own))
            {
                InvokePaintBackground(c, e);
                InvokePaint(c, e);
            }
            // Controls[0] 在最上层，所以倒着画
            for (int i = c.Controls.Count - 1; i >= 0; i--)
            {
                var child = c.Controls[i];
                if (!child.Visible || child.Width <= 0 || child.Height <= 0) continue;
                var s = g.Save();
                g.TranslateTransform(child.Left, child.Top);
                Draw(child, g);
                g.Restore(s);
            }
            g.Restore(state);
        }
    }
}
