/*
 * Draws a folder icon with GDI+: a darker back panel with a raised tab at its top left, and a
 * front panel in the base colour whose top edge sits lower when the folder is shown open.
 * GetBitmap renders that drawing into square ARGB bitmaps and caches them by size, colour and open
 * state, so repeated requests return the same Bitmap object. Draw can also paint straight onto any
 * Graphics, optionally with a selection highlight. ParseColor, Darken and Lighten supply the
 * colours that Draw derives from one base colour.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VelteRix.Prototype.UI.Files;

public static class FolderGlyph
{
    public static readonly Color DefaultColor = Color.FromArgb(242, 193, 78);
    public const string DefaultColorHex = "#F2C14E";

    public static readonly (string Name, string Hex)[] PresetColors = new[]
    {
        ("默认黄", "#F2C14E"),
        ("蓝",     "#5AC8FA"),
        ("绿",     "#34C759"),
        ("橙",     "#FF9F0A"),
        ("红",     "#FF453A"),
        ("紫",     "#BF5AF2"),
        ("粉",     "#FF375F"),
        ("青",     "#64D2FF"),
        ("黄",     "#FFD60A"),
    };

    /// <summary>
    /// Nothing removes entries, so each distinct size, colour and open-state combination keeps one
    /// bitmap alive for the life of the process, and every caller receives that shared instance.
    /// </summary>
    private static readonly ConcurrentDictionary<(int Size, int ColorArgb, bool Open), Bitmap> _bitmapCache = new();

    public static Color ParseColor(string? hex)
    {
        // Blank or unparseable input falls back to the default hex instead of throwing.
        if (string.IsNullOrWhiteSpace(hex)) return ColorTranslator.FromHtml(DefaultColorHex);
        try { return ColorTranslator.FromHtml(hex); }
        catch { return ColorTranslator.FromHtml(DefaultColorHex); }
    }

    public static Color Darken(Color c, float factor)
    {
        // Scales each channel toward zero and keeps alpha. For example, factor 0.15 turns 242 into
        // (int)(242*0.85) = 205. Clamping keeps factors outside 0..1 in range.
        var r = (int)(c.R * (1 - factor));
        var g = (int)(c.G * (1 - factor));
        var b = (int)(c.B * (1 - factor));
        return Color.FromArgb(c.A, Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }

    public static Color Lighten(Color c, float factor)
    {
        // Moves each channel toward 255 by the given fraction. For example, 193 with factor 0.35
        // gives (int)(193 + 62*0.35) = 214.
        var r = (int)(c.R + (255 - c.R) * factor);
        var g = (int)(c.G + (255 - c.G) * factor);
        var b = (int)(c.B + (255 - c.B) * factor);
        return Color.FromArgb(c.A, Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
    }

    public static Bitmap GetBitmap(int size, Color color, bool isOpen = false)
    {
        // Non-positive sizes become 16 before the cache key is built, so they share the 16-pixel
        // entry.
        if (size <= 0) size = 16;
        return _bitmapCache.GetOrAdd((size, color.ToArgb(), isOpen), key =>
        {
            var (size, _, isOpen) = key;
            var bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(bmp);
            // The margin is one pixel per 16 of size, with a minimum of one. A 32-pixel bitmap
            // gets a 2-pixel margin and a 28x28 drawing rectangle.
            var pad = Math.Max(1, size / 16);
            var rect = new Rectangle(pad, pad, size - pad * 2, size - pad * 2);
            Draw(g, rect, color, isOpen);
            return bmp;
        });
    }

    public static void Draw(Graphics g, Rectangle rect, Color baseColor, bool isOpen = false, bool selected = false)
    {
        // A degenerate rectangle draws nothing and leaves the smoothing mode untouched.
        if (rect.Width <= 0 || rect.Height <= 0) return;
        var oldSmoothing = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        var backColor = Darken(baseColor, 0.15f);
        var frontColor = baseColor;
        var highlightColor = Lighten(baseColor, 0.35f);

        float x = rect.X, y = rect.Y, w = rect.Width, h = rect.Height;
        float tabW = w * 0.42f;
        float tabH = h * 0.22f;
        // The corner radius is 12% of the shorter side, with a 2-pixel floor. A 28-pixel rectangle
        // gives 3.36.
        float r = Math.Max(2f, Math.Min(w, h) * 0.12f);

        using (var backPath = new GraphicsPath())
        {
            backPath.AddArc(x, y, r * 2f, r * 2f, 180f, 90f);
            backPath.AddLine(x + r, y, x + tabW - r, y);
            // The 45-degree arc stops partway round the tab corner. The path then joins it to the
            // tab's right edge at tabH, which gives the tab a sloped shoulder.
            backPath.AddArc(x + tabW - r * 2f, y, r * 2f, r * 2f, 270f, 45f);
            backPath.AddLine(x + tabW, y + tabH, x + w - r, y + tabH);
            backPath.AddArc(x + w - r * 2f, y + tabH, r * 2f, r * 2f, 270f, 90f);
            backPath.AddLine(x + w, y + tabH + r, x + w, y + h - r);
            backPath.AddArc(x + w - r * 2f, y + h - r * 2f, r * 2f, r * 2f, 0f, 90f);
            backPath.AddLine(x + w - r, y + h, x + r, y + h);
            backPath.AddArc(x, y + h - r * 2f, r * 2f, r * 2f, 90f, 90f);
            backPath.CloseFigure();
            using (var backBrush = new SolidBrush(backColor))
                g.FillPath(backBrush, backPath);
        }

        // An open folder starts the front panel at 44% of the height instead of 30%, which exposes
        // more of the back panel.
        var frontTop = isOpen ? y + h * 0.44f : y + h * 0.3f;
        using (var frontPath = new GraphicsPath())
        {
            frontPath.AddArc(x, frontTop, r * 2f, r * 2f, 180f, 90f);
            frontPath.AddLine(x + r, frontTop, x + w - r, frontTop);
            frontPath.AddArc(x + w - r * 2f, frontTop, r * 2f, r * 2f, 270f, 90f);
            frontPath.AddLine(x + w, frontTop + r, x + w, y + h - r);
            frontPath.AddArc(x + w - r * 2f, y + h - r * 2f, r * 2f, r * 2f, 0f, 90f);
            frontPath.AddLine(x + w - r, y + h, x + r, y + h);
            frontPath.AddArc(x, y + h - r * 2f, r * 2f, r * 2f, 90f, 90f);
            frontPath.CloseFigure();
            using (var frontBrush = new SolidBrush(frontColor))
            {
                g.FillPath(frontBrush, frontPath);
                // 选中的行上（深色底）前片的高光线改成白色。
                using (var pen = new Pen(selected ? Color.White : highlightColor, 1.0f))
                    g.DrawLine(pen, x + r, frontTop + 0.5f, x + w - r, frontTop + 0.5f);
            }
        }

        // Restores the caller's smoothing mode so a shared Graphics is left as it was found.
        g.SmoothingMode = oldSmoothing;
    }
}
