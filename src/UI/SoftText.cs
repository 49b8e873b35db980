using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 桌面文字的柔和投影：把文字在 blur 半径内按圆盘采样、低透明度叠画成一团软影，
/// 下移 offsetY 后再画正文。比单层硬阴影更像系统桌面图标的字。
/// </summary>
public static class SoftText
{
    public static void Draw(Graphics g, string text, Font font, Rectangle rect, StringFormat format, Color color, int shadowAlpha, int blur, int offsetY)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (shadowAlpha > 0)
        {
            var taps = new List<Point>();
            for (int dy = -blur; dy <= blur; dy++)
                for (int dx = -blur; dx <= blur; dx++)
                    if (dx * dx + dy * dy <= blur * blur) taps.Add(new Point(dx, dy));
            // 每层透明度按层数摊开，叠在一起中心约为 shadowAlpha，边缘自然变淡。
            int each = Math.Max(1, Math.Min(255, (int)Math.Round(shadowAlpha * 2.2 / taps.Count)));
            using var shadow = new SolidBrush(Color.FromArgb(each, 0, 0, 0));
            foreach (var t in taps)
                g.DrawString(text, font, shadow, new Rectangle(rect.X + t.X, rect.Y + offsetY + t.Y, rect.Width, rect.Height), format);
        }
        using var brush = new SolidBrush(color);
        g.DrawString(text, font, brush, rect, format);
    }
}

/// <summary>
/// 文字位图缓存：把“阴影 + 正文”这类开销大的文字先画进一张透明位图，按
/// 键（前缀 + 文字 + 字体 + 尺寸 + 颜色 + 排版）缓存，之后每帧直接贴图。
/// 返回 false 表示这次不能走缓存（矩形过大、文字为空），调用方自己直接画。
/// </summary>
public static class TextBitmapCache
{
    private const int Pad = 4;
    private const int MaxEntries = 600;
    private static readonly Dictionary<string, Bitmap> _cache = new();
    private static readonly Queue<string> _order = new();
    private static readonly object _lock = new();

    public static bool Draw(Graphics g, string keyPrefix, string text, Font font, Rectangle rect, StringFormat format, Color color, Action<Graphics, Rectangle> render)
    {
        if (string.IsNullOrEmpty(text) || rect.Width <= 0 || rect.Height <= 0 || rect.Width > 1024 || rect.Height > 256) return false;
        string key = string.Join("|", keyPrefix, text, font.Name, font.SizeInPoints.ToString("0.##"), (int)font.Style,
            rect.Width, rect.Height, color.ToArgb(), (int)format.Alignment, (int)format.LineAlignment, (int)format.FormatFlags,
            (int)format.Trimming, (int)g.TextRenderingHint);
        Bitmap? bmp;
        lock (_lock)
        {
            if (!_cache.TryGetValue(key, out bmp))
            {
                bmp = new Bitmap(rect.Width + Pad * 2, rect.Height + Pad * 2, PixelFormat.Format32bppPArgb);
                using (var bg = Graphics.FromImage(bmp))
                {
                    bg.SmoothingMode = SmoothingMode.AntiAlias;
                    // 透明底上只能用灰度抗锯齿；ClearType 在透明底上会出彩边。
                    bg.TextRenderingHint = g.TextRenderingHint == TextRenderingHint.ClearTypeGridFit
                        ? TextRenderingHint.AntiAliasGridFit : g.TextRenderingHint;
                    render(bg, new Rectangle(Pad, Pad, rect.Width, rect.Height));
                }
                if (_cache.Count >= MaxEntries)
                {
                    // 先进先出淘汰一半，释放旧位图。
                    for (int i = 0; i < MaxEntries / 2 && _order.Count > 0; i++)
                    {
                        var old = _order.Dequeue();
                        if (_cache.TryGetValue(old, out var ob)) { _cache.Remove(old); ob.Dispose(); }
                    }
                }
                _cache[key] = bmp;
                _order.Enqueue(key);
            }
            g.DrawImage(bmp, new Rectangle(rect.X - Pad, rect.Y - Pad, bmp.Width, bmp.Height));
        }
        return true;
    }
}
