/*
 * Draws a magnifier box beside the cursor: a 15×15 block of pixels sampled around the cursor from
 * a screen bitmap, each scaled to an 8-pixel cell. Below the grid it shows the centre pixel's
 * colour as a swatch, hex and RGB text, the cursor coordinates and a key hint. Render keeps no
 * state, so the caller passes the graphics, bitmap, cursor point and screen bounds on every call.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.Screenshot.UI;

/// <summary>
/// 放大镜视图绘制
/// 15×15 像素网格放大环绕在光标位置
/// </summary>
public static class MagnifierView
{
    /// <summary>
    /// An odd count gives a single centre cell; with 15 the centre index is 7.
    /// </summary>
    private const int GridCount = 15;
    private const int PixelSize = 8;
    private const int ViewWidth = GridCount * PixelSize; // 120
    /// <summary>
    /// The extra 64 px holds the text rows; the last row starts 171 px below the box top (120 + 4 +
    /// 47).
    /// </summary>
    private const int ViewHeight = ViewWidth + 64;       // 184 (120 + 64 空间放 取色值、坐标、按键提示)

    public static void Render(Graphics g, Bitmap screenBmp, Point cursorPt, Rectangle screenBounds)
    {
        if (screenBmp == null) return;

        // 计算放大镜的放置位置，尽量避开光标和屏幕右/下边缘
        int x = cursorPt.X + 18;
        int y = cursorPt.Y + 18;

        // The box flips to the left of the cursor near the right edge: with cursor X 1850 and
        // Right 1920, 1868 + 120 + 12 = 2000 > 1920, so x becomes 1850 - 120 - 18 = 1712. The
        // bottom check below works the same way.
        if (x + ViewWidth + 12 > screenBounds.Right)
            x = cursorPt.X - ViewWidth - 18;
        if (y + ViewHeight + 12 > screenBounds.Bottom)
            y = cursorPt.Y - ViewHeight - 18;

        Rectangle viewRect = new Rectangle(x, y, ViewWidth, ViewHeight);

        // With smoothing off, cell fills and outlines get hard pixel edges.
        g.SmoothingMode = SmoothingMode.None;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // 绘制阴影
        using (var shadowBrush = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
        {
            Rectangle shadowRect = viewRect;
            // The shadow is filled first and offset, so the background covers all of it except a
            // strip on the right and bottom.
            shadowRect.Offset(2, 3);
            g.FillRectangle(shadowBrush, shadowRect);
        }

        // 绘制边框背景
        using (var bgBrush = new SolidBrush(Color.FromArgb(245, 28, 28, 30)))
        {
            g.FillRectangle(bgBrush, viewRect);
        }

        using (var borderPen = new Pen(Color.FromArgb(180, 255, 255, 255), 1f))
        {
            g.DrawRectangle(borderPen, viewRect);
        }

        // 采样 15x15 网格数据
        int half = GridCount / 2;
        // Starting 7 pixels back puts the cursor pixel in cell (7, 7). The same point is used for
        // sampling and placement, so the cursor must be in bitmap pixel coordinates.
        int startX = cursorPt.X - half;
        int startY = cursorPt.Y - half;

        Color centerColor = Color.Black;

        for (int cy = 0; cy < GridCount; cy++)
        {
            for (int cx = 0; cx < GridCount; cx++)
            {
                // Clamping repeats edge pixels near the border: with cursor X 3, startX is -4 and
                // cells 0 to 4 all read column 0. A zero-width or zero-height bitmap makes the
                // clamp range invalid, and Math.Clamp throws.
                int sampleX = Math.Clamp(startX + cx, 0, screenBmp.Width - 1);
                int sampleY = Math.Clamp(startY + cy, 0, screenBmp.Height - 1);

                Color pixelColor = screenBmp.GetPixel(sampleX, sampleY);
                
                // 标记中心色为真实的停驻点色值
                if (cx == half && cy == half)
                {
                    centerColor = pixelColor;
                }

                int drawX = viewRect.X + cx * PixelSize;
                int drawY = viewRect.Y + cy * PixelSize;

                using (var pBrush = new SolidBrush(pixelColor))
                {
                    g.FillRectangle(pBrush, drawX, drawY, PixelSize, PixelSize);
                }

                // 绘制网格边缘线
                using (var gridPen = new Pen(Color.FromArgb(40, 255, 255, 255), 1f))
                {
                    g.DrawRectangle(gridPen, drawX, drawY, PixelSize, PixelSize);
                }
            }
        }

        // 高亮绘制中心像素格
        int centerDrawX = viewRect.X + half * PixelSize;
        int centerDrawY = viewRect.Y + half * PixelSize;

        using (var highlightPen = new Pen(Color.Cyan, 1.5f))
        {
            // The cyan frame is 1 px larger on each side (10×10), so it surrounds the centre
            // cell's grid outline.
            g.DrawRectangle(highlightPen, centerDrawX - 1, centerDrawY - 1, PixelSize + 2, PixelSize + 2);
        }

        // 绘制底部色值、坐标文字信息
        int textAreaY = viewRect.Y + ViewWidth + 4;

        using (var fontHex = new Font("Consolas", 10f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var fontInfo = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var textBrush = new SolidBrush(Color.White))
        using (var grayBrush = new SolidBrush(Color.FromArgb(200, 200, 200)))
        {
            // 绘制当前色值颜色块预览
            Rectangle colorPreview = new Rectangle(viewRect.X + 8, textAreaY + 2, 14, 14);
            using (var colBrush = new SolidBrush(centerColor))
            {
                g.FillRectangle(colBrush, colorPreview);
            }
            using (var prevBorder = new Pen(Color.White, 1f))
            {
                g.DrawRectangle(prevBorder, colorPreview);
            }

            // HEX 色值
            string hex = $"#{centerColor.R:X2}{centerColor.G:X2}{centerColor.B:X2}";
            g.DrawString(hex, fontHex, textBrush, viewRect.X + 26, textAreaY + 2);

            // RGB 与屏幕坐标
            string rgb = $"RGB: {centerColor.R}, {centerColor.G}, {centerColor.B}";
            g.DrawString(rgb, fontHex, grayBrush, viewRect.X + 8, textAreaY + 18);

            string pos = $"POS: ({cursorPt.X}, {cursorPt.Y})";
            g.DrawString(pos, fontHex, grayBrush, viewRect.X + 8, textAreaY + 32);

            // 按键提示词
            using (var hintBrush = new SolidBrush(Color.FromArgb(255, 215, 0)))
            {
                g.DrawString("按 C 复制色值", fontInfo, hintBrush, viewRect.X + 8, textAreaY + 47);
            }
        }
    }
}
