using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace VelteRix.Prototype.Assets;

/// <summary>
/// 天才猫的品牌图形全部现场绘制：极光渐变圆底上的白猫头像、托盘 / 窗口用的多尺寸 ICO、
/// 以及事项打卡用的猫爪肉垫。
/// </summary>
public static class PrireNorIconBuilder
{
    private static readonly Color AuroraA = Color.FromArgb(0, 220, 160);
    private static readonly Color AuroraB = Color.FromArgb(99, 102, 241);
    private static readonly Color PawPink = Color.FromArgb(255, 170, 190);
    private static Icon? _icon;

    /// <summary>size×size 的头像位图（调用方负责释放）。</summary>
    public static Bitmap BuildCatBitmap(int size)
    {
        size = Math.Max(8, size);
        var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);
        float s = size;
        var disc = new RectangleF(s * 0.02f, s * 0.02f, s * 0.96f, s * 0.96f);
        using (var aurora = new LinearGradientBrush(disc, AuroraA, AuroraB, 45f))
            g.FillEllipse(aurora, disc);
        using (var sheen = new LinearGradientBrush(disc, Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
            g.FillEllipse(sheen, disc.X, disc.Y, disc.Width, disc.Height * 0.6f);

        // 白猫头：两只尖耳 + 宽脸
        using (var white = new SolidBrush(Color.White))
        using (var head = new GraphicsPath())
        {
            head.AddPolygon(new[] { new PointF(s * 0.22f, s * 0.48f), new PointF(s * 0.25f, s * 0.17f), new PointF(s * 0.45f, s * 0.33f) });
            head.AddPolygon(new[] { new PointF(s * 0.78f, s * 0.48f), new PointF(s * 0.75f, s * 0.17f), new PointF(s * 0.55f, s * 0.33f) });
            head.AddEllipse(s * 0.18f, s * 0.30f, s * 0.64f, s * 0.50f);
            head.FillMode = FillMode.Winding;
            g.FillPath(white, head);
        }
        using (var inner = new SolidBrush(Color.FromArgb(150, PawPink)))
        {
            g.FillPolygon(inner, new[] { new PointF(s * 0.265f, s * 0.40f), new PointF(s * 0.275f, s * 0.24f), new PointF(s * 0.38f, s * 0.33f) });
            g.FillPolygon(inner, new[] { new PointF(s * 0.735f, s * 0.40f), new PointF(s * 0.725f, s * 0.24f), new PointF(s * 0.62f, s * 0.33f) });
        }
        using (var eye = new SolidBrush(Color.FromArgb(40, 44, 60)))
        {
            g.FillEllipse(eye, s * 0.33f, s * 0.48f, s * 0.09f, s * 0.12f);
            g.FillEllipse(eye, s * 0.58f, s * 0.48f, s * 0.09f, s * 0.12f);
        }
        using (var nose = new SolidBrush(PawPink))
            g.FillPolygon(nose, new[] { new PointF(s * 0.46f, s * 0.61f), new PointF(s * 0.54f, s * 0.61f), new PointF(s * 0.50f, s * 0.66f) });
        if (size >= 24)
        {
            using var whisker = new Pen(Color.FromArgb(120, 120, 130, 150), Math.Max(1f, s / 48f));
            g.DrawLine(whisker, s * 0.20f, s * 0.62f, s * 0.38f, s * 0.64f);
            g.DrawLine(whisker, s * 0.20f, s * 0.69f, s * 0.38f, s * 0.67f);
            g.DrawLine(whisker, s * 0.80f, s * 0.62f, s * 0.62f, s * 0.64f);
            g.DrawLine(whisker, s * 0.80f, s * 0.69f, s * 0.62f, s * 0.67f);
        }
        return bmp;
    }

    /// <summary>
    /// 多尺寸（16/24/32/48/64）ICO 图标，进程内只生成一次；返回共享实例，不要释放。
    /// </summary>
    public static Icon GetCatIcon()
    {
        if (_icon != null) return _icon;
        int[] sizes = [16, 24, 32, 48, 64];
        var images = new byte[sizes.Length][];
        for (int i = 0; i < sizes.Length; i++)
        {
            using var bmp = BuildCatBitmap(sizes[i]);
            images[i] = ToIconDib(bmp);
        }
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);   // ICONDIR
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)                                 // ICONDIRENTRY
        {
            w.Write((byte)sizes[i]); w.Write((byte)sizes[i]);
            w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32);
            w.Write(images[i].Length); w.Write(offset);
            offset += images[i].Length;
        }
        foreach (var img in images) w.Write(img);
        w.Flush();
        ms.Position = 0;
        _icon = new Icon(ms);
        return _icon;
    }

    /// <summary>一张 32 位 ICO 图像：BITMAPINFOHEADER（高度×2）+ 自下而上的 BGRA 像素 + 全零 AND 掩码。</summary>
    private static byte[] ToIconDib(Bitmap bmp)
    {
        int n = bmp.Width;
        int maskStride = ((n + 31) / 32) * 4;
        using var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(40); w.Write(n); w.Write(n * 2);
        w.Write((short)1); w.Write((short)32);
        w.Write(0); w.Write(n * n * 4 + maskStride * n);
        w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        for (int y = n - 1; y >= 0; y--)
            for (int x = 0; x < n; x++)
            {
                var c = bmp.GetPixel(x, y);
                w.Write(c.B); w.Write(c.G); w.Write(c.R); w.Write(c.A);
            }
        w.Write(new byte[maskStride * n]);
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// 猫爪打卡：未完成是一只线框猫爪；悬停时淡淡填上强调色；完成后整只填色、肉球变成粉色。
    /// color 缺省为极光青。
    /// </summary>
    public static void DrawCatPaw(Graphics g, Rectangle r, bool completed, bool hover, Color? color = null)
    {
        if (r.Width <= 2 || r.Height <= 2) return;
        var c = color ?? AuroraA;
        var sm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = Math.Min(r.Width, r.Height);
        float ox = r.X + (r.Width - s) / 2f, oy = r.Y + (r.Height - s) / 2f;
        RectangleF E(float x, float y, float w, float h) => new RectangleF(ox + x * s, oy + y * s, w * s, h * s);
        RectangleF[] toes = [E(0.10f, 0.30f, 0.19f, 0.24f), E(0.29f, 0.10f, 0.19f, 0.25f), E(0.52f, 0.10f, 0.19f, 0.25f), E(0.71f, 0.30f, 0.19f, 0.24f)];
        var palm = E(0.24f, 0.44f, 0.52f, 0.44f);
        using var pen = new Pen(Color.FromArgb(c.A == 255 ? (hover ? 255 : 200) : c.A, c), Math.Max(1.1f, s / 16f));
        if (completed)
        {
            using var body = new SolidBrush(c);
            using var pink = new SolidBrush(PawPink);
            g.FillEllipse(body, palm);
            foreach (var t in toes) g.FillEllipse(body, t);
            var bean = E(0.34f, 0.56f, 0.32f, 0.24f);
            g.FillEllipse(pink, bean);
            foreach (var t in toes) g.FillEllipse(pink, RectangleF.Inflate(t, -t.Width * 0.25f, -t.Height * 0.25f));
        }
        else
        {
            if (hover)
            {
                using var wash = new SolidBrush(Color.FromArgb(60, c));
                g.FillEllipse(wash, palm);
                foreach (var t in toes) g.FillEllipse(wash, t);
            }
            g.DrawEllipse(pen, palm);
            foreach (var t in toes) g.DrawEllipse(pen, t);
        }
        g.SmoothingMode = sm;
    }
}
