using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Screenshot.Models;

/// <summary>
/// 马赛克：把 source 上 Bounds 范围内的像素按 blockSize 见方分块取平均色后铺回。
/// Bounds 与 source 同一坐标系；结果按区域缓存，区域不变时重绘不再取样。
/// </summary>
public sealed class MosaicElement : AnnotationElement
{
    private readonly Bitmap _source;
    private Bitmap? _cache;
    private Rectangle _cacheRect;

    public RectangleF Bounds { get; set; }
    public int BlockSize { get; }

    public MosaicElement(RectangleF bounds, Bitmap source, int blockSize)
    {
        Bounds = bounds;
        _source = source;
        BlockSize = Math.Max(2, blockSize);
    }

    public override void Draw(Graphics g)
    {
        Rectangle area = Rectangle.Intersect(Rectangle.Round(Bounds), new Rectangle(0, 0, _source.Width, _source.Height));
        if (area.Width < 1 || area.Height < 1) return;

        if (_cache == null || area != _cacheRect)
        {
            _cache?.Dispose();
            _cache = Pixelate(area);
            _cacheRect = area;
        }

        var im = g.InterpolationMode;
        var pom = g.PixelOffsetMode;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(_cache, area);
        g.InterpolationMode = im;
        g.PixelOffsetMode = pom;
    }

    /// <summary>每个色块一个像素：返回的位图按 NearestNeighbor 放大回 area 即成马赛克。</summary>
    private Bitmap Pixelate(Rectangle area)
    {
        // 先复制出这一块，源位图可能正被别的 Graphics 绘制，不直接锁它的像素
        using Bitmap crop = Core.ScreenGrabber.Crop(_source, area);
        int cols = (crop.Width + BlockSize - 1) / BlockSize;
        int rows = (crop.Height + BlockSize - 1) / BlockSize;
        var result = new Bitmap(cols, rows, PixelFormat.Format32bppArgb);

        var data = crop.LockBits(new Rectangle(0, 0, crop.Width, crop.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        byte[] px = new byte[data.Stride * crop.Height];
        Marshal.Copy(data.Scan0, px, 0, px.Length);
        int stride = data.Stride;
        crop.UnlockBits(data);

        for (int by = 0; by < rows; by++)
        {
            for (int bx = 0; bx < cols; bx++)
            {
                long b = 0, gr = 0, r = 0;
                int n = 0;
                int x1 = Math.Min(crop.Width, (bx + 1) * BlockSize), y1 = Math.Min(crop.Height, (by + 1) * BlockSize);
                for (int y = by * BlockSize; y < y1; y++)
                {
                    for (int x = bx * BlockSize; x < x1; x++)
                    {
                        int o = y * stride + x * 4;
                        b += px[o];
                        gr += px[o + 1];
                        r += px[o + 2];
                        n++;
                    }
                }
                result.SetPixel(bx, by, Color.FromArgb((int)(r / n), (int)(gr / n), (int)(b / n)));
            }
        }
        return result;
    }
}
