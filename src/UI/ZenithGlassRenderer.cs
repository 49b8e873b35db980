/*
 * Paints a desktop widget's card surfaces, item hover and selection highlights, title markers and
 * haloed text with GDI+, and fixes pixel alpha for layered-window output. DrawGlassCard turns a
 * skin style string into one of five card painters. The painters share CreateRoundedPath and
 * Blend. Bitmap skins are loaded once, lazily, into static fields by EnsureAssetsLoaded;
 * DrawGlassCard and DrawItemHoverCapsule call it before they read those fields. The last two
 * methods work on raw 32bpp ARGB memory: one premultiplies a bitmap in place, the other composites
 * a straight-alpha foreground over an optional background into premultiplied output.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// Holds no state apart from the lazily loaded bitmaps. The drawing methods dispose the pens,
/// brushes and paths they create, and the caller keeps ownership of the Graphics.
/// </summary>
public static class ZenithGlassRenderer
{
    /// <summary>
    /// Becomes true once the first load attempt finishes, whether it found files, found none or
    /// threw. Later calls therefore never search the disk again.
    /// </summary>
    private static bool _assetsLoaded = false;
    /// <summary>
    /// Guards the one-time load so concurrent first callers do not create duplicate bitmaps.
    /// </summary>
    private static readonly object _lock = new object();
    /// <summary>
    /// Each bitmap stays null when its file was not found in any searched folder; the drawing
    /// methods test for null and fall back to vector drawing.
    /// </summary>
    private static Bitmap? _native360BkBmp;
    private static Bitmap? _native360HoverBmp;
    private static Bitmap? _native360ItemBkgBmp;

    /// <summary>
    /// Uses double-checked locking: the unlocked check makes the call cheap after the first load,
    /// and the second check inside the lock stops a thread that waited on the lock from loading
    /// again.
    /// </summary>
    public static void EnsureAssetsLoaded()
    {
        if (_assetsLoaded) return;
        lock (_lock)
        {
            if (_assetsLoaded) return;

            try
            {
                // Folders are tried in this order: Assets under the application base directory,
                // Assets under the current working directory, then two fixed absolute folders.
                string currentDir = AppDomain.CurrentDomain.BaseDirectory;
                string[] possibleDirs = new string[]
                {
                    Path.Combine(currentDir, "Assets"),
                    Path.Combine(Directory.GetCurrentDirectory(), "Assets"),
                    @"C:\Users\talreto\.gemini\antigravity\brain\7e37bb3b-6154-4179-af7e-7b7afaddcb92\scratch\360ui",
                    @"e:\AI\桌面\ProjectZenith\src\VelteRix.Prototype\Assets"
                };

                // Every existing folder is scanned, and a bitmap found in an earlier folder is
                // never replaced, so the three images may come from different folders.
                foreach (var dir in possibleDirs)
                {
                    if (!Directory.Exists(dir)) continue;

                    string bk = Path.Combine(dir, "desktop_widget_bk.png");
                    if (_native360BkBmp == null && File.Exists(bk))
                    {
                        // A Bitmap built from a file path keeps that file locked for as long as
                        // the Bitmap lives; these live for the whole process.
                        _native360BkBmp = new Bitmap(bk);
                    }

                    string hover = Path.Combine(dir, "item_hover.png");
                    if (_native360HoverBmp == null && File.Exists(hover))
                    {
                        _native360HoverBmp = new Bitmap(hover);
                    }

                    string itemBkg = Path.Combine(dir, "item_bkg.png");
                    if (_native360ItemBkgBmp == null && File.Exists(itemBkg))
                    {
                        _native360ItemBkgBmp = new Bitmap(itemBkg);
                    }
                }
            }
            catch { }
            finally
            {
                // Runs even when an exception was swallowed, for example from a corrupt PNG, so
                // any bitmap not yet loaded stays null for good.
                _assetsLoaded = true;
            }
        }
    }
    /// <summary>
    /// Draws the text twice: first a black copy shifted one pixel right and down at shadowAlpha,
    /// then the real text on top. Drawing the real text last keeps it above its shadow. An empty or
    /// null string draws nothing. A shadowAlpha outside 0 to 255 makes Color.FromArgb throw.
    /// </summary>
    public static void DrawShadowText(Graphics g, string text, Font font, Brush textBrush, Rectangle rect, StringFormat format, int shadowAlpha = 180)
    {
        if (string.IsNullOrEmpty(text)) return;
        using var shadowBrush = new SolidBrush(Color.FromArgb(shadowAlpha, 0, 0, 0));
        // Only the position moves and the size is kept, so wrapping and alignment inside the
        // shadow rectangle match the real text exactly.
        var shadowRect = new Rectangle(rect.X + 1, rect.Y + 1, rect.Width, rect.Height);
        g.DrawString(text, font, shadowBrush, shadowRect, format);
        g.DrawString(text, font, textBrush, rect, format);
    }

    /// <summary>
    /// Point-based variant of the same two-pass shadow. It has no layout rectangle, so the text is
    /// neither wrapped nor aligned.
    /// </summary>
    public static void DrawShadowText(Graphics g, string text, Font font, Brush textBrush, PointF pt, int shadowAlpha = 180)
    {
        if (string.IsNullOrEmpty(text)) return;
        using var shadowBrush = new SolidBrush(Color.FromArgb(shadowAlpha, 0, 0, 0));
        g.DrawString(text, font, shadowBrush, new PointF(pt.X + 1f, pt.Y + 1f));
        g.DrawString(text, font, textBrush, pt);
    }

    /// <summary>
    /// Parses the theme colour, normalises the style name, and sends the card to a painter chosen
    /// by style. A null or blank style counts as classic360. Any style name not listed below goes
    /// to the cinematic painter.
    /// </summary>
    public static void DrawGlassCard(Graphics g, Rectangle cardRect, int baseAlpha, string themeHex, string skinStyle = "classic360")
    {
        EnsureAssetsLoaded();

        Color themeColor;
        try
        {
            // Accepts HTML colour notation such as "#0078D4" or a named colour. Malformed input
            // throws, and the catch replaces it with RGB 0,120,212.
            themeColor = ColorTranslator.FromHtml(themeHex);
        }
        catch
        {
            themeColor = Color.FromArgb(0, 120, 212);
        }

        string style = string.IsNullOrWhiteSpace(skinStyle) ? "classic360" : skinStyle.ToLowerInvariant();

        // Checked after EnsureAssetsLoaded, so even a fully transparent card triggers the one-time
        // asset load.
        if (baseAlpha <= 0) return;

        // Each painter accepts several alias names. The comparison uses the lower-cased style, so
        // it ignores case.
        if (style == "classic360" || style == "360" || style == "classic_glow" || style == "glow")
        {
            DrawClassic360Card(g, cardRect, baseAlpha, themeColor);
        }
        else if (style == "modern" || style == "apple")
        {
            DrawModernAcrylicCard(g, cardRect, baseAlpha, themeColor);
        }
        else if (style == "mineradio" || style == "slate" || style == "minimal")
        {
            DrawMineradioMasterpieceCard(g, cardRect, baseAlpha, themeColor);
        }
        else if (style == "softui" || style == "light" || style == "fluent")
        {
            DrawSoftUiCard(g, cardRect, baseAlpha, themeColor);
        }
        else
        {
            DrawCinematicMasterpieceCard(g, cardRect, baseAlpha, themeColor);
        }
    }
    /// <summary>
    /// Paints the header band of a tile: the whole card when collapsed, otherwise the top 42 pixels
    /// or less. Cards under 24 pixels in either dimension are skipped. The band alpha is
    /// surfaceAlpha times 0.78, rounded and clamped to 35 to 205. For example, 200 gives 156, and
    /// 20 gives 16, which is raised to 35.
    /// </summary>
    public static void DrawUnifiedTileHeader(Graphics g, Rectangle cardRect, bool collapsed, int surfaceAlpha, string skinStyle = "")
    {
        if (cardRect.Width < 24 || cardRect.Height < 24)
            return;

        Rectangle band = new Rectangle(cardRect.Left, cardRect.Top, cardRect.Width, collapsed ? cardRect.Height : Math.Min(42, cardRect.Height));
        int bandAlpha = Math.Clamp((int)Math.Round(surfaceAlpha * 0.78), 35, 205);

        using GraphicsPath clip = CreateRoundedPath(cardRect, 9);
        var save = g.Save();
        // Clipping to the rounded card stops the rectangular band fill from spilling past the
        // 9-pixel corners.
        g.SetClip(clip);
        // SourceCopy writes the band's colour and alpha directly, so earlier pixels under the band
        // are replaced rather than blended.
        g.CompositingMode = CompositingMode.SourceCopy;

        // Compares the raw skinStyle while ignoring case. Only the three light style names switch
        // the band to the white palette.
        bool isLight = string.Equals(skinStyle, "softui", StringComparison.OrdinalIgnoreCase)
            || string.Equals(skinStyle, "light", StringComparison.OrdinalIgnoreCase)
            || string.Equals(skinStyle, "fluent", StringComparison.OrdinalIgnoreCase);

        // The header is a separate glass slab: stronger than the body, but
        // still clearly owned by the same tile rather than a second window.
        using (var bandBrush = new LinearGradientBrush(
            band,
            isLight ? Color.FromArgb(Math.Min(238, bandAlpha + 34), 255, 255, 255) : Color.FromArgb(bandAlpha, 38, 49, 61),
            isLight ? Color.FromArgb(Math.Min(230, bandAlpha + 20), 239, 245, 251) : Color.FromArgb(Math.Min(215, bandAlpha + 8), 24, 31, 41),
            LinearGradientMode.Vertical))
        {
            g.FillRectangle(bandBrush, band);
        }
        g.Restore(save);

        // Inset alignment keeps the 1-pixel edge on the inside of the rounded outline.
        using var glassEdge = new Pen(isLight ? Color.FromArgb(168, 202, 214, 229) : Color.FromArgb(118, 180, 194, 204), 1f)
        {
            Alignment = PenAlignment.Inset
        };
        // The clip path is reused as the outline. Normal blending is back in force here because
        // the state was restored.
        g.DrawPath(glassEdge, clip);
        using var topLight = new Pen(isLight ? Color.FromArgb(210, 255, 255, 255) : Color.FromArgb(92, 235, 242, 245), 1f);
        // Inset 11 pixels from each side, so the highlight starts and ends clear of the 9-pixel
        // corner arcs.
        g.DrawLine(topLight, cardRect.Left + 11, cardRect.Top + 1, cardRect.Right - 11, cardRect.Top + 1);
        if (!collapsed)
        {
            using var headerLine = new Pen(isLight ? Color.FromArgb(90, 196, 208, 222) : Color.FromArgb(52, 160, 176, 188), 1f);
            // Drawn only when expanded: a separator on the band's last row, where the header meets
            // the body.
            g.DrawLine(headerLine, cardRect.Left + 2, band.Bottom - 1, cardRect.Right - 2, band.Bottom - 1);
        }
    }
    /// <summary>
    /// Light card that is almost opaque. The top alpha is baseAlpha plus 46, clamped to 180 to 250,
    /// and the bottom alpha is the top plus 8, clamped to 180 to 255. For example, baseAlpha 100
    /// gives 146, raised to 180, with a bottom of 188; baseAlpha 220 gives 250 and 255.
    /// </summary>
    public static void DrawSoftUiCard(Graphics g, Rectangle cardRect, int baseAlpha, Color themeColor)
    {
        using var path = CreateRoundedPath(cardRect, 12);
        
        int topAlpha = Math.Clamp(baseAlpha + 46, 180, 250);
        int bottomAlpha = Math.Clamp(topAlpha + 8, 180, 255);

        // Both gradient stops are near-white tinted toward the theme by only 3.5% and 4.5%, so any
        // theme stays pale.
        Color topGlass = Blend(Color.FromArgb(250, 253, 255), themeColor, 0.035f);
        Color bottomGlass = Blend(Color.FromArgb(232, 239, 248), themeColor, 0.045f);

        using (var background = new LinearGradientBrush(
            cardRect,
            Color.FromArgb(topAlpha, topGlass),
            Color.FromArgb(bottomAlpha, bottomGlass),
            LinearGradientMode.Vertical))
        {
            g.FillPath(background, path);
        }

        using var topPen = new Pen(Color.FromArgb(210, 255, 255, 255), 1f);
        // The top highlight and bottom shadow lines are inset 14 pixels, past the 12-pixel corner
        // radius.
        g.DrawLine(topPen, cardRect.X + 14, cardRect.Y + 1, cardRect.Right - 14, cardRect.Y + 1);

        using var bottomPen = new Pen(Color.FromArgb(80, 146, 165, 190), 1f);
        g.DrawLine(bottomPen, cardRect.X + 14, cardRect.Bottom - 1, cardRect.Right - 14, cardRect.Bottom - 1);

        using var edgePen = new Pen(Color.FromArgb(176, 199, 214, 232), 1f);
        g.DrawPath(edgePen, path);
    }

    /// <summary>
    /// With the background skin loaded, stretches it as a nine-slice and adds a tinted overlay.
    /// Otherwise it paints a vector gradient. This method reads _native360BkBmp without loading it;
    /// DrawGlassCard loads it first.
    /// </summary>
    public static void DrawClassic360Card(Graphics g, Rectangle cardRect, int baseAlpha, Color themeColor)
    {
        if (_native360BkBmp != null)
        {
            // The skin reaches full opacity at baseAlpha 64. For example, 32 gives 0.5, and
            // anything at or below about 3 gives the 0.05 floor.
            float opacity = Math.Clamp(baseAlpha / 64f, 0.05f, 1.0f);
            Draw360NineSlice(g, _native360BkBmp, cardRect, 16, opacity);

            if (baseAlpha > 64)
            {
                // Only the alpha above 64 darkens the card further. The excess is scaled by 1.05
                // and capped at 205. For example, baseAlpha 164 gives (100 × 1.05) = 105.
                int extraAlpha = Math.Clamp((int)((baseAlpha - 64) * 1.05f), 0, 205);
                using var extraPath = CreateRoundedPath(cardRect, 8);
                Color topColor = Blend(Color.FromArgb(28, 38, 54), themeColor, 0.22f);
                Color bottomColor = Blend(Color.FromArgb(16, 24, 38), themeColor, 0.16f);
                using var extraBrush = new LinearGradientBrush(cardRect, Color.FromArgb(extraAlpha, topColor), Color.FromArgb(extraAlpha, bottomColor), 90f);
                g.FillPath(extraBrush, extraPath);
            }

            // The edge alpha is 18 plus a quarter of baseAlpha, clamped to 20 to 95. For example,
            // 100 gives 43. The colour is the theme moved 55% toward white.
            using var edgePen = new Pen(Color.FromArgb(Math.Clamp(18 + (int)(baseAlpha * 0.25f), 20, 95), Blend(themeColor, Color.White, 0.55f)), 1f);
            using var path = CreateRoundedPath(cardRect, 8);
            g.DrawPath(edgePen, path);
            if (cardRect.Width > 16)
            {
                using var topHighlight = new Pen(Color.FromArgb(60, Blend(Color.White, themeColor, 0.25f)), 1f);
                g.DrawLine(topHighlight, cardRect.X + 8, cardRect.Y + 1, cardRect.Right - 8, cardRect.Y + 1);
            }
        }
        else
        {
            // Vector fallback used when the skin bitmap is missing. The top alpha is baseAlpha
            // clamped to 10 to 250, and the bottom is 1.15 times baseAlpha clamped to 15 to 255.
            // For example, 200 gives 200 at the top and 230 at the bottom.
            using var path = CreateRoundedPath(cardRect, 8);
            Color topColor = Blend(Color.FromArgb(28, 38, 54), themeColor, 0.20f);
            Color bottomColor = Blend(Color.FromArgb(16, 24, 38), themeColor, 0.15f);
            int topAlpha = Math.Clamp(baseAlpha, 10, 250);
            int bottomAlpha = Math.Clamp((int)(baseAlpha * 1.15f), 15, 255);
            using (var background = new LinearGradientBrush(cardRect, Color.FromArgb(topAlpha, topColor), Color.FromArgb(bottomAlpha, bottomColor), 90f))
            {
                g.FillPath(background, path);
            }

            using var tExt = new Pen(Color.FromArgb(65, Blend(themeColor, Color.White, 0.55f)), 1f);
            using var tInt = new Pen(Color.FromArgb(70, 255, 255, 255), 1f);
            g.DrawPath(tExt, path);
            g.DrawLine(tInt, cardRect.X + 8, cardRect.Y + 1, cardRect.Right - 8, cardRect.Y + 1);
        }
    }

    /// <summary>
    /// Forwards to the string overload using the classic360 style.
    /// </summary>
    public static void DrawGlassCard(Graphics g, Rectangle cardRect, int baseAlpha, string themeHex, bool force360Native) {
        DrawGlassCard(g, cardRect, baseAlpha, themeHex, force360Native ? "classic360" : "classic360");
    }

    /// <summary>
    /// Slate gradient card. The top alpha is 0.72 × baseAlpha clamped to 18 to 175, and the bottom
    /// is 0.84 × baseAlpha clamped to 22 to 205. For example, 200 gives 144 and 168.
    /// </summary>
    public static void DrawModernAcrylicCard(Graphics g, Rectangle cardRect, int baseAlpha, Color themeColor)
    {
        using var path = CreateRoundedPath(cardRect, 12);

        Color slate = Color.FromArgb(27, 57, 84);
        Color deepSlate = Color.FromArgb(15, 39, 62);
        int topAlpha = Math.Clamp((int)(baseAlpha * 0.72f), 18, 175);
        int bottomAlpha = Math.Clamp((int)(baseAlpha * 0.84f), 22, 205);

        using (var background = new LinearGradientBrush(
            cardRect,
            Color.FromArgb(topAlpha, slate),
            Color.FromArgb(bottomAlpha, deepSlate),
            90f))
        {
            g.FillPath(background, path);
        }

        // The sheen covers the top third of the card, at most 36 pixels. It is drawn only when
        // that height exceeds 5, which means the card is at least 18 pixels tall.
        int reservedHeaderHeight = Math.Min(36, cardRect.Height / 3);
        if (reservedHeaderHeight > 5)
        {
            // Inset 2 pixels on each side and 1 pixel from the top. The white sheen fades to fully
            // transparent toward its bottom.
            Rectangle surfaceRect = new Rectangle(cardRect.X + 2, cardRect.Y + 1, cardRect.Width - 4, reservedHeaderHeight);
            using var surfacePath = CreateRoundedPath(surfaceRect, 10);
            using var surface = new LinearGradientBrush(
                surfaceRect,
                Color.FromArgb(30, 255, 255, 255),
                Color.FromArgb(0, 255, 255, 255),
                90f);
            g.FillPath(surface, surfacePath);
        }

        using var edgePen = new Pen(Color.FromArgb(92, 225, 238, 255), 1f);
        g.DrawPath(edgePen, path);

        if (cardRect.Width > 20)
        {
            using var topHighlight = new Pen(Color.FromArgb(128, 255, 255, 255), 1f);
            g.DrawLine(topHighlight, cardRect.X + 12, cardRect.Y + 1, cardRect.Right - 12, cardRect.Y + 1);
        }
    }

    /// <summary>
    /// Near-black gradient card. The top alpha is baseAlpha plus 10, clamped to 25 to 250; the
    /// bottom is 1.2 times that sum, clamped to 30 to 255. For example, baseAlpha 100 gives 110 and
    /// 132.
    /// </summary>
    public static void DrawCinematicMasterpieceCard(Graphics g, Rectangle cardRect, int baseAlpha, Color themeColor)
    {
        using var path = CreateRoundedPath(cardRect, 8);

        Color anthracite = Color.FromArgb(15, 16, 20);
        Color obsidian = Color.FromArgb(8, 9, 12);
        int topAlpha = Math.Clamp(baseAlpha + 10, 25, 250);
        int bottomAlpha = Math.Clamp((int)((baseAlpha + 10) * 1.20f), 30, 255);

        using (var background = new LinearGradientBrush(
            cardRect,
            Color.FromArgb(topAlpha, anthracite),
            Color.FromArgb(bottomAlpha, obsidian),
            90f))
        {
            g.FillPath(background, path);
        }

        // A neutral grey with 25% of the theme mixed in, so the border changes only a little
        // between themes.
        Color borderColor = Blend(Color.FromArgb(85, 92, 105), themeColor, 0.25f);
        using var borderPen = new Pen(Color.FromArgb(115, borderColor), 1.1f);
        g.DrawPath(borderPen, path);

        if (cardRect.Width > 24)
        {
            int centerX = cardRect.X + cardRect.Width / 2;
            int lineY = cardRect.Y + 1;
            using var etchPen = new Pen(Color.FromArgb(70, 255, 255, 255), 1f);
            // The top etched line is split into two segments, leaving a 12-pixel gap centred on
            // the card. The diamond sits in that gap.
            g.DrawLine(etchPen, cardRect.X + 8, lineY, centerX - 6, lineY);
            g.DrawLine(etchPen, centerX + 6, lineY, cardRect.Right - 8, lineY);

            // A diamond 4 pixels across centred on the line. Its top point lies one pixel above
            // the card's top edge.
            Point[] diamond = new Point[]
            {
                new Point(centerX, lineY - 2),
                new Point(centerX + 2, lineY),
                new Point(centerX, lineY + 2),
                new Point(centerX - 2, lineY)
            };
            using var diamondBrush = new SolidBrush(Color.FromArgb(200, Blend(themeColor, Color.White, 0.6f)));
            g.FillPolygon(diamondBrush, diamond);
        }
    }

    /// <summary>
    /// Flat single-colour card with a 6-pixel radius. The fill alpha is baseAlpha plus 8, clamped
    /// to 20 to 245. The border colour is fixed.
    /// </summary>
    public static void DrawMineradioMasterpieceCard(Graphics g, Rectangle cardRect, int baseAlpha, Color themeColor)
    {
        using var path = CreateRoundedPath(cardRect, 6);

        // Deep flat graphite background
        Color graphite = Color.FromArgb(24, 27, 32);
        int surfaceAlpha = Math.Clamp(baseAlpha + 8, 20, 245);
        using (var bgBrush = new SolidBrush(Color.FromArgb(surfaceAlpha, graphite)))
        {
            g.FillPath(bgBrush, path);
        }

        // Ultra-thin desaturated border
        Color borderColor = Color.FromArgb(85, 68, 76, 88);
        using var borderPen = new Pen(borderColor, 1f);
        g.DrawPath(borderPen, path);
    }

    /// <summary>
    /// Interpolates each RGB channel linearly by amount, which is clamped to 0 to 1. The int cast
    /// truncates. The result is always opaque because both inputs' alpha is ignored, so callers
    /// reapply alpha with Color.FromArgb(alpha, colour). For example, from 28,38,54 toward
    /// 0,120,212 at 0.22 gives 21,56,88.
    /// </summary>
    public static Color BlendColor(Color from, Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return Color.FromArgb(
            (int)(from.R + ((to.R - from.R) * amount)),
            (int)(from.G + ((to.G - from.G) * amount)),
            (int)(from.B + ((to.B - from.B) * amount)));
    }

    /// <summary>
    /// Short alias used throughout the painters.
    /// </summary>
    private static Color Blend(Color from, Color to, float amount)
    {
        return BlendColor(from, to, amount);
    }

    /// <summary>
    /// Cuts src into a 3×3 grid with margin m. The four corners are drawn at their natural size,
    /// the edges are stretched along one axis and the centre along both. For example, a 100×40
    /// target with m 16 gets four 16×16 corners, top and bottom edges 68×16, side edges 16×8 and a
    /// 68×8 centre.
    /// </summary>
    public static void Draw360NineSlice(Graphics g, Bitmap src, Rectangle dst, int m, float opacity = 1.0f)
    {
        // A near-zero opacity returns before any ImageAttributes are created.
        if (opacity <= 0.001f)
            return;

        using var attr = new ImageAttributes();

        if (opacity < 0.999f)
        {
            // A new ColorMatrix starts as the identity. Setting only Matrix33 scales the alpha
            // channel and leaves the colours untouched.
            var matrix = new ColorMatrix { Matrix33 = Math.Clamp(opacity, 0f, 1f) };
            attr.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        }

        int srcWidth = src.Width;
        int srcHeight = src.Height;

        // Skips any piece with a non-positive size. When the target is narrower or shorter than
        // 2m, the edges and centre disappear but the corners are still drawn and may overlap. The
        // same happens when the source is smaller than 2m.
        void DrawPart(Rectangle dRect, int sX, int sY, int sW, int sH)
        {
            if (dRect.Width <= 0 || dRect.Height <= 0 || sW <= 0 || sH <= 0)
                return;

            g.DrawImage(
                src,
                dRect,
                sX,
                sY,
                sW,
                sH,
                GraphicsUnit.Pixel,
                attr);
        }

        DrawPart(new Rectangle(dst.X, dst.Y, m, m), 0, 0, m, m);
        DrawPart(new Rectangle(dst.Right - m, dst.Y, m, m), srcWidth - m, 0, m, m);
        DrawPart(new Rectangle(dst.X, dst.Bottom - m, m, m), 0, srcHeight - m, m, m);
        DrawPart(new Rectangle(dst.Right - m, dst.Bottom - m, m, m), srcWidth - m, srcHeight - m, m, m);

        DrawPart(new Rectangle(dst.X + m, dst.Y, dst.Width - 2 * m, m), m, 0, srcWidth - 2 * m, m);
        DrawPart(new Rectangle(dst.X + m, dst.Bottom - m, dst.Width - 2 * m, m), m, srcHeight - m, srcWidth - 2 * m, m);
        DrawPart(new Rectangle(dst.X, dst.Y + m, m, dst.Height - 2 * m), 0, m, m, srcHeight - 2 * m);
        DrawPart(new Rectangle(dst.Right - m, dst.Y + m, m, dst.Height - 2 * m), srcWidth - m, m, m, srcHeight - 2 * m);

        DrawPart(new Rectangle(dst.X + m, dst.Y + m, dst.Width - 2 * m, dst.Height - 2 * m), m, m, srcWidth - 2 * m, srcHeight - 2 * m);
    }

    // Item card art
    public static void DrawItemHoverCapsule(Graphics g, Rectangle bounds)
    {
        // When the hover skin is loaded, it is stretched whole over the bounds, not nine-sliced,
        // and the vector fallback below is skipped.
        EnsureAssetsLoaded();
        if (_native360HoverBmp != null)
        {
            g.DrawImage(_native360HoverBmp, bounds);
            return;
        }

        // Vector fallback. A faint shadow path shifted 1 pixel down is filled first, so only its
        // bottom row shows past the translucent fill drawn over it.
        using var path = CreateRoundedPath(bounds, 6);
        using var shadow = new SolidBrush(Color.FromArgb(20, 0, 0, 0));
        using var shadowPath = CreateRoundedPath(new Rectangle(bounds.X, bounds.Y + 1, bounds.Width, bounds.Height), 6);
        g.FillPath(shadow, shadowPath);

        using var hoverBrush = new SolidBrush(Color.FromArgb(38, 225, 244, 255));
        using var hoverPen = new Pen(Color.FromArgb(95, 232, 248, 255), 1);
        g.FillPath(hoverBrush, path);
        g.DrawPath(hoverPen, path);
    }

    /// <summary>
    /// Fills with a fixed translucent blue and draws a brighter 1-pixel outline at a 5-pixel
    /// radius. The colours are constants.
    /// </summary>
    public static void DrawItemSelectedCapsule(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 5);
        using var water = new SolidBrush(Color.FromArgb(62, 70, 173, 238));
        using var edge = new Pen(Color.FromArgb(205, 155, 222, 255), 1);
        g.FillPath(water, path);
        g.DrawPath(edge, path);
    }

    /// <summary>
    /// Layers are drawn in order: a shadow 2 pixels lower, a dark gradient fill, a top gloss band,
    /// then a border tinted 45% from the theme toward white.
    /// </summary>
    public static void DrawCinematicItemHoverCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 9);
        using (var shadowPath = CreateRoundedPath(new Rectangle(bounds.X, bounds.Y + 2, bounds.Width, bounds.Height), 9))
        using (var shadow = new SolidBrush(Color.FromArgb(35, 0, 0, 0)))
            g.FillPath(shadow, shadowPath);

        using (var fill = new LinearGradientBrush(bounds, Color.FromArgb(90, 40, 52, 72), Color.FromArgb(50, 20, 28, 40), 90f))
            g.FillPath(fill, path);

        // The gloss band is a third of the height, at most 16 pixels. It is drawn only when it is
        // over 2 pixels tall and over 4 pixels wide, so very small items skip it.
        Rectangle highlight = new Rectangle(bounds.X + 2, bounds.Y, bounds.Width - 4, Math.Min(16, bounds.Height / 3));
        if (highlight.Height > 2 && highlight.Width > 4)
        {
            using var hiPath = CreateRoundedPath(highlight, 8);
            using var hiBrush = new LinearGradientBrush(highlight, Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
            g.FillPath(hiBrush, hiPath);
        }

        using (var borderPen = new Pen(Color.FromArgb(130, Blend(themeColor, Color.White, 0.45f)), 1.1f))
            g.DrawPath(borderPen, path);
    }

    /// <summary>
    /// The 3-pixel glow stroke is centred on the outline. The fill drawn afterwards overlaps its
    /// inner half, so mostly the outer halo remains visible. A 1.2-pixel bright border goes on
    /// last.
    /// </summary>
    public static void DrawCinematicItemSelectedCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 9);
        using (var glow = new Pen(Color.FromArgb(45, themeColor), 3f))
            g.DrawPath(glow, path);
        using (var fill = new SolidBrush(Color.FromArgb(90, 0, 110, 210)))
            g.FillPath(fill, path);
        using (var border = new Pen(Color.FromArgb(220, 140, 220, 255), 1.2f))
            g.DrawPath(border, path);
    }

    /// <summary>
    /// Like the cinematic hover, with a darker fill and a 14-pixel gloss cap. It adds a 45-degree
    /// gradient border and a vertical accent bar on the left.
    /// </summary>
    public static void DrawMineradioItemHoverCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 8);
        using (var shadowPath = CreateRoundedPath(new Rectangle(bounds.X, bounds.Y + 2, bounds.Width, bounds.Height), 8))
        using (var shadow = new SolidBrush(Color.FromArgb(45, 0, 0, 0)))
            g.FillPath(shadow, shadowPath);

        using (var fill = new LinearGradientBrush(bounds, Color.FromArgb(115, 20, 24, 32), Color.FromArgb(75, 12, 14, 18), 90f))
            g.FillPath(fill, path);

        Rectangle highlight = new Rectangle(bounds.X + 2, bounds.Y, bounds.Width - 4, Math.Min(14, bounds.Height / 3));
        if (highlight.Height > 2 && highlight.Width > 4)
        {
            using var hiPath = CreateRoundedPath(highlight, 7);
            using var hiBrush = new LinearGradientBrush(highlight, Color.FromArgb(80, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f);
            g.FillPath(hiBrush, hiPath);
        }

        Color accent = Blend(themeColor, Color.White, 0.45f);
        // The border brush runs diagonally from a brighter accent at alpha 170 to a dimmer accent
        // at alpha 70, so one corner of the outline stands out.
        using (var borderBrush = new LinearGradientBrush(bounds, Color.FromArgb(170, Blend(accent, Color.White, 0.4f)), Color.FromArgb(70, Blend(accent, Color.White, 0.15f)), 45f))
        using (var borderPen = new Pen(borderBrush, 1.1f))
            g.DrawPath(borderPen, path);

        // A bar 3 pixels wide, inset 5 pixels at the top and bottom. It is drawn only when its
        // height exceeds 4, which means the bounds are taller than 14.
        Rectangle leftAccentLine = new Rectangle(bounds.X + 2, bounds.Y + 5, 3, bounds.Height - 10);
        if (leftAccentLine.Height > 4)
        {
            using var laPath = CreateCapsulePath(leftAccentLine);
            using var laBrush = new SolidBrush(accent);
            g.FillPath(laBrush, laPath);
        }
    }

    /// <summary>
    /// The accent is the theme 35% toward white. The fill mixes a dark navy 35% toward the theme,
    /// at alpha 115.
    /// </summary>
    public static void DrawMineradioItemSelectedCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 8);
        Color accent = Blend(themeColor, Color.White, 0.35f);
        using (var glow = new Pen(Color.FromArgb(60, accent), 3f))
            g.DrawPath(glow, path);

        Color baseAccent = Blend(Color.FromArgb(20, 30, 48), themeColor, 0.35f);
        using (var fill = new SolidBrush(Color.FromArgb(115, baseAccent)))
            g.FillPath(fill, path);

        using (var border = new Pen(Color.FromArgb(235, Blend(accent, Color.White, 0.5f)), 1.2f))
            g.DrawPath(border, path);
    }

    /// <summary>
    /// White frosted hover: a soft shadow, a pale translucent fill, a white border and a top
    /// highlight inset 6 pixels.
    /// </summary>
    public static void DrawModernItemHoverCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 10);
        using (var shadowPath = CreateRoundedPath(new Rectangle(bounds.X, bounds.Y + 2, bounds.Width, bounds.Height), 10))
        using (var shadow = new SolidBrush(Color.FromArgb(28, 0, 0, 0)))
            g.FillPath(shadow, shadowPath);

        using (var fill = new SolidBrush(Color.FromArgb(45, 240, 245, 255)))
            g.FillPath(fill, path);

        using (var border = new Pen(Color.FromArgb(135, 255, 255, 255), 1.1f))
            g.DrawPath(border, path);

        using var topHighlight = new Pen(Color.FromArgb(160, 255, 255, 255), 1f);
        g.DrawLine(topHighlight, bounds.X + 6, bounds.Y + 1, bounds.Right - 6, bounds.Y + 1);
    }

    public static void DrawModernItemSelectedCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 10);
        // The accent is 60% theme and 40% white. The fill then moves it another 20% toward white,
        // so the fill ends up about 48% theme and 52% white, before truncation.
        Color accent = Blend(themeColor, Color.White, 0.4f);
        using (var glow = new Pen(Color.FromArgb(100, Color.White), 2.5f))
            g.DrawPath(glow, path);

        using (var fill = new SolidBrush(Color.FromArgb(85, Blend(accent, Color.White, 0.2f))))
            g.FillPath(fill, path);

        using (var border = new Pen(Color.FromArgb(240, Color.White), 1.2f))
            g.DrawPath(border, path);
    }

    /// <summary>
    /// Fills a 12-pixel rounded shape with faint white mist and outlines it in semi-transparent
    /// white.
    /// </summary>
    public static void DrawSoftUiItemHoverCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        using var path = CreateRoundedPath(bounds, 12);
        using var whiteMist = new SolidBrush(Color.FromArgb(46, 255, 255, 255));
        using var borderPen = new Pen(Color.FromArgb(90, 255, 255, 255), 1f);
        g.FillPath(whiteMist, path);
        g.DrawPath(borderPen, path);
    }

    public static void DrawSoftUiItemSelectedCard(Graphics g, Rectangle bounds, Color themeColor)
    {
        // Takes its colour from GeniusSkins.AccentColor rather than from the themeColor argument.
        Color accent = GeniusSkins.AccentColor;
        using var path = CreateRoundedPath(bounds, 12);
        using var fill = new SolidBrush(Color.FromArgb(78, accent));
        using var border = new Pen(Color.FromArgb(210, accent), 1.2f);
        g.FillPath(fill, path);
        g.DrawPath(border, path);
    }

    public static void DrawMineradioEtchedLine(Graphics g, int x1, int y, int x2, Color themeColor = default)
    {
        // The parameter's default is Color.Empty, whose IsEmpty is true. In that case the fallback
        // blue is used. Color.Black is not empty and is kept.
        if (themeColor.IsEmpty) themeColor = Color.FromArgb(0, 120, 212);
        using var shadowPen = new Pen(Color.FromArgb(60, 0, 0, 0), 1f);
        using var highlightPen = new Pen(Color.FromArgb(38, Blend(themeColor, Color.White, 0.45f)), 1f);
        // A dark line on row y over a lighter line on row y + 1 gives an engraved groove.
        g.DrawLine(shadowPen, x1, y, x2, y);
        g.DrawLine(highlightPen, x1, y + 1, x2, y + 1);

        // The diamond is centred with integer division. For example, x1 10 and x2 25 put it at 17.
        int centerX = (x1 + x2) / 2;
        Point[] diamond = new Point[]
        {
            new Point(centerX, y - 2),
            new Point(centerX + 2, y),
            new Point(centerX, y + 2),
            new Point(centerX - 2, y)
        };
        using var diamondBrush = new SolidBrush(Color.FromArgb(170, Blend(themeColor, Color.White, 0.5f)));
        g.FillPolygon(diamondBrush, diamond);
    }

    public static void DrawCinematicEtchedLine(Graphics g, int x1, int y, int x2, Color themeColor = default)
    {
        using var shadowPen = new Pen(Color.FromArgb(60, 0, 0, 0), 1f);
        // With no theme colour, the highlight is plain white at alpha 28. Otherwise it is the
        // theme 50% toward white at alpha 35.
        using var highlightPen = new Pen(themeColor.IsEmpty ? Color.FromArgb(28, 255, 255, 255) : Color.FromArgb(35, Blend(themeColor, Color.White, 0.5f)), 1f);
        g.DrawLine(shadowPen, x1, y, x2, y);
        g.DrawLine(highlightPen, x1, y + 1, x2, y + 1);
    }

    public static void DrawTitleWithThemeDot(Graphics g, int x, int y, string title, Color themeColor, string skinStyle = "classic360")
    {
        // The cat is a surrogate pair, two UTF-16 chars long. Substring(3) therefore strips the
        // cat and a following space, and Substring(2) strips the cat alone. The cat icon then
        // replaces the ordinary marker.
        if (title.StartsWith("🐱 ") || title.StartsWith("🐱"))
        {
            title = title.StartsWith("🐱 ") ? title.Substring(3) : title.Substring(2);
            // An 18-pixel bitmap is built and disposed on every call. The title then moves right
            // by 22 pixels: the icon plus a 4-pixel gap.
            using var catIcon = Assets.PrireNorIconBuilder.BuildCatBitmap(18);
            g.DrawImage(catIcon, x, y + 1, 18, 18);
            x += 22;
        }
        else if (skinStyle == "mineradio")
        {
            // Vertical title accent bar
            using var bar = CreateCapsulePath(new Rectangle(x, y + 4, 3, 12));
            using var barBrush = new SolidBrush(Blend(themeColor, Color.White, 0.35f));
            g.FillPath(barBrush, bar);
            // The title shifts past the 3-pixel bar plus a 7-pixel gap.
            x += 10;
        }
        else if (skinStyle == "modern")
        {
            // Crisp glass capsule for mac style
            using var capsuleBorder = new Pen(Color.FromArgb(200, Color.White), 1.2f);
            // A 12-pixel white ring starting 2 pixels left of x, holding a 6-pixel theme-tinted
            // dot.
            g.DrawEllipse(capsuleBorder, x - 2, y + 2, 12, 12);
            using var capsuleFill = new SolidBrush(Blend(themeColor, Color.White, 0.4f));
            g.FillEllipse(capsuleFill, x + 1, y + 5, 6, 6);
            x += 16;
        }
        else
        {
            // Crisp backlit halo dot for classic360/cinematic
            using var auraBrush = new SolidBrush(Color.FromArgb(45, themeColor));
            // Concentric layers are drawn from largest to smallest so each covers the previous
            // one: a 14-pixel aura, a 10-pixel glow with an edge, a 6-pixel core and a 2-pixel
            // highlight.
            g.FillEllipse(auraBrush, x - 3, y + 1, 14, 14);

            using var outerGlow = new SolidBrush(Color.FromArgb(95, themeColor));
            g.FillEllipse(outerGlow, x - 1, y + 3, 10, 10);

            using var dotEdge = new Pen(Color.FromArgb(170, Blend(themeColor, Color.White, 0.45f)), 1.0f);
            g.DrawEllipse(dotEdge, x - 1, y + 3, 10, 10);

            using var dotCore = new SolidBrush(Blend(themeColor, Color.White, 0.2f));
            g.FillEllipse(dotCore, x + 1, y + 5, 6, 6);

            // Tiny center white highlight for realistic crisp glass dot
            using var innerHighlight = new SolidBrush(Color.FromArgb(220, Color.White));
            g.FillEllipse(innerHighlight, x + 2, y + 6, 2, 2);

            x += 16;
        }

        // The font is created per call and disposed at the end of the method.
        using var titleFont = Services.ZenithFontManager.Create(9.5f, FontStyle.Bold);
        // Dark slate text for the light styles, off-white for mineradio, and pure white for
        // everything else.
        Color titleTextColor = skinStyle == "softui" || skinStyle == "light" || skinStyle == "fluent"
            ? Color.FromArgb(30, 41, 59)
            : skinStyle == "mineradio"
                ? Color.FromArgb(232, 236, 239)
                : Color.White;
        // Uses the point-based halo overload, which draws straight onto g without the text cache.
        DrawDesktopTextWithHalo(g, title, titleFont, new PointF(x, y), titleTextColor);
    }

    /// <summary>
    /// Draws a 44-pixel rounded placeholder tile with a plus sign, 20 pixels in and 12 pixels down,
    /// and a hint line to its right.
    /// </summary>
    public static void DrawEmptyState(Graphics g, Rectangle bounds)
    {
        int placeholderSize = 44;
        int px = bounds.X + 20;
        int py = bounds.Y + 12;
        Rectangle placeholderRect = new Rectangle(px, py, placeholderSize, placeholderSize);

        using var path = CreateRoundedPath(placeholderRect, 10);
        using var fill = new SolidBrush(Color.FromArgb(35, 255, 255, 255));
        using var border = new Pen(Color.FromArgb(70, 255, 255, 255), 1.2f);
        g.FillPath(fill, path);
        g.DrawPath(border, path);

        using var plusPen = new Pen(Color.FromArgb(200, 255, 255, 255), 2f);
        int cx = placeholderRect.X + placeholderSize / 2;
        int cy = placeholderRect.Y + placeholderSize / 2;
        // Each plus arm is 8 pixels long, so the plus spans 16 pixels inside the 44-pixel tile.
        int s = 8;
        g.DrawLine(plusPen, cx - s, cy, cx + s, cy);
        g.DrawLine(plusPen, cx, cy - s, cx, cy + s);

        using var txtFont = Services.ZenithFontManager.Create(9f, FontStyle.Regular);
        using var txtBrush = new SolidBrush(Color.FromArgb(180, 255, 255, 255));
        using var sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
        // The text starts 12 pixels past the placeholder, at X + 76. Its width is Width − 80, with
        // a minimum of 10, so it ends 4 pixels before the right edge. It spans the full bounds
        // height, so it is vertically centred on the whole area.
        Rectangle txtRect = new Rectangle(placeholderRect.Right + 12, bounds.Y, Math.Max(10, bounds.Width - placeholderSize - 36), bounds.Height);
        // The hint text is a fixed literal.
        g.DrawString("拖拽桌面图标至此即可收纳", txtFont, txtBrush, txtRect, sf);
    }

    /// <summary>
    /// Returns an empty string for null or blank input. Otherwise it removes every surrogate char,
    /// which drops every character outside the Basic Multilingual Plane, and removes a fixed set of
    /// symbol characters. It then trims leading whitespace. For example, "🐱 Notes" becomes " Notes"
    /// and then "Notes". Trailing whitespace is kept.
    /// </summary>
    public static string SanitizeGdiString(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c) || char.IsLowSurrogate(c))
            {
                continue;
            }

            if (c == '⌚' || c == '⌛' || c == '⏰' || c == '⏳' ||
                c == '☀' || c == '☁' || c == '☔' ||
                c == '⚠' || c == '✅' || c == '✨' || c == '❌')
            {
                continue;
            }

            sb.Append(c);
        }

        // Trimming only the start clears the space left behind when a leading emoji is removed.
        return sb.ToString().TrimStart();
    }

    /// <summary>
    /// Builds the outline clockwise from the top-left arc. The caller owns the returned path and
    /// must dispose it. The diameter is at least 1, so radius 0 gives nearly square corners. For
    /// example, bounds 10,10,100,40 with radius 8 put 16×16 arcs at 10,10, 94,10, 94,34 and 10,34.
    /// </summary>
    public static GraphicsPath CreateRoundedPath(Rectangle bounds, int cornerRadius)
    {
        GraphicsPath path = new GraphicsPath();
        int diameter = Math.Max(1, cornerRadius * 2);
        Rectangle arc = new Rectangle(bounds.Location, new Size(diameter, diameter));

        path.AddArc(arc, 180, 90);
        // The single arc rectangle is moved in place. The order of moves (right, then down, then
        // left) walks it through the corners in clockwise order.
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();

        return path;
    }

    public static GraphicsPath CreateCapsulePath(Rectangle bounds)
    {
        // The radius is half the shorter side in integer pixels. For example, a 3×12 bar gets
        // radius 1, and a 40×10 capsule gets 5.
        int radius = Math.Max(1, Math.Min(bounds.Width, bounds.Height) / 2);
        return CreateRoundedPath(bounds, radius);
    }


    /// <summary>
    /// Splits a label into at most two centred lines of 16 pixels each, then draws each through the
    /// cached halo renderer. Explicit newlines win. Otherwise, text that fits stays on one line.
    /// Longer text is split at a break character, or cut by measured width for non-ASCII text.
    /// NoWrap with ellipsis trimming shortens any line that is still too wide.
    /// </summary>
    public static void DrawCrispIconLabel(Graphics g, string text, Font font, Rectangle bounds, Color textColor)
    {
        if (string.IsNullOrEmpty(text))
            return;

        string[] lines;
        if (text.Contains('\n'))
        {
            lines = text.Split('\n');
        }
        else
        {
            if (g.MeasureString(text, font).Width <= bounds.Width)
                lines = new string[] { text };
            else
            {
                int splitIdx = -1;
                // Starts at index 1 so the first line is never empty. It keeps the last break
                // whose trimmed prefix fits, allowing 6 pixels of slack, so the first line holds
                // as much as possible.
                for (int i = 1; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == ' ' || c == '-' || c == '_' || c == '(' || c == '（' || c == '[' || c == '【')
                    {
                        string prefix = text.Substring(0, i).Trim();
                        if (g.MeasureString(prefix, font).Width <= bounds.Width + 6f)
                            splitIdx = i;
                    }
                }

                if (splitIdx > 0)
                {
                    // The split happens before the break character, so a bracket such as "(" opens
                    // the second line. A split space is trimmed away.
                    string l1 = text.Substring(0, splitIdx).Trim();
                    string l2 = text.Substring(splitIdx).Trim();
                    lines = new string[] { l1, l2 };
                }
                else
                {
                    // A single unbroken ASCII token, with no spaces and every char at or below
                    // 127, stays on one line and gets an ellipsis rather than being cut mid-word.
                    bool isAsciiWord = true;
                    for (int i = 0; i < text.Length; i++)
                    {
                        if (text[i] > 127 || text[i] == ' ')
                        {
                            isAsciiWord = false;
                            break;
                        }
                    }

                    if (isAsciiWord)
                    {
                        lines = new string[] { text };
                    }
                    else
                    {
                        // len starts at 1, so at least one character goes on the first line even
                        // when that character alone is too wide. The loop stops at the first
                        // prefix that no longer fits.
                        int len = 1;
                        for (int charLen = 1; charLen <= text.Length; charLen++)
                        {
                            string sub = text.Substring(0, charLen);
                            if (g.MeasureString(sub, font).Width <= bounds.Width)
                                len = charLen;
                            else
                                break;
                        }

                        string l2 = text.Substring(len).Trim();
                        // When only one character or none would remain, the text is kept on one
                        // line. For example, with 5 of 6 characters fitting, the whole label is
                        // drawn with an ellipsis instead of leaving a single orphaned character.
                        if (l2.Length <= 1)
                            lines = new string[] { text };
                        else
                            lines = new string[] { text.Substring(0, len), l2 };
                    }
                }
            }
        }

        using StringFormat sf = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };

        int lineHeight = 16;
        int totalTextH = Math.Min(lines.Length, 2) * lineHeight;
        // Centres the block vertically. For example, a 40-pixel-tall box gives Y + 4 for two lines
        // and Y + 12 for one. Boxes shorter than the text are pinned to the top.
        int textY = bounds.Y + Math.Max(0, (bounds.Height - totalTextH) / 2);

        for (int i = 0; i < lines.Length && i < 2; i++)
        {
            string ln = lines[i];
            // Empty lines are skipped but still use their slot, so "\nName" draws Name in the
            // second row.
            if (string.IsNullOrEmpty(ln)) continue;

            Rectangle lineRect = new Rectangle(bounds.X, textY + (i * lineHeight), bounds.Width, lineHeight);
            DrawDesktopTextWithHalo(g, ln, font, lineRect, sf, textColor);
        }
    }

    /// <summary>
    /// Tries TextBitmapCache first, keyed by "halo" with the text, font, bounds, format and colour.
    /// It passes a callback that renders directly into whatever graphics and rectangle the cache
    /// supplies. When the cache returns false, the text is drawn straight onto g.
    /// </summary>
    public static void DrawDesktopTextWithHalo(Graphics g, string text, Font font, Rectangle bounds, StringFormat sf, Color textColor)
    {
        if (string.IsNullOrEmpty(text))
            return;

        if (TextBitmapCache.Draw(
            g,
            "halo",
            text,
            font,
            bounds,
            sf,
            textColor,
            (bg, rect) => DrawDesktopTextWithHaloDirect(bg, text, font, rect, sf, textColor)))
            return;

        DrawDesktopTextWithHaloDirect(g, text, font, bounds, sf, textColor);
    }

    /// <summary>
    /// All halo rendering for the rectangle path goes through SoftText with fixed arguments.
    /// </summary>
    private static void DrawDesktopTextWithHaloDirect(Graphics g, string text, Font font, Rectangle bounds, StringFormat sf, Color textColor)
    {
        SoftText.Draw(g, text, font, bounds, sf, textColor, 170, 2, 1);
    }

    /// <summary>
    /// Draws a hard outline in four passes: black copies at the 8 one-pixel neighbour offsets at
    /// alpha 110, two drop shadows 1 and 2 pixels down at alpha 140, then the text itself on top.
    /// </summary>
    private static void DrawDesktopTextWithHardHalo(Graphics g, string text, Font font, Rectangle bounds, StringFormat sf, Color textColor)
    {
        using (var shadowBrush = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
        {
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X - 1, bounds.Y, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X + 1, bounds.Y, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X, bounds.Y - 1, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X, bounds.Y + 1, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X - 1, bounds.Y - 1, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X + 1, bounds.Y - 1, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X - 1, bounds.Y + 1, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, shadowBrush, new Rectangle(bounds.X + 1, bounds.Y + 1, bounds.Width, bounds.Height), sf);
        }

        using (var dropShadowBrush = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
        {
            g.DrawString(text, font, dropShadowBrush, new Rectangle(bounds.X, bounds.Y + 1, bounds.Width, bounds.Height), sf);
            g.DrawString(text, font, dropShadowBrush, new Rectangle(bounds.X, bounds.Y + 2, bounds.Width, bounds.Height), sf);
        }

        using (var textBrush = new SolidBrush(textColor))
        {
            g.DrawString(text, font, textBrush, bounds, sf);
        }
    }

    /// <summary>
    /// Point-based halo with the same layering as the hard-halo method. It bypasses both the bitmap
    /// cache and SoftText and draws 11 shadow passes plus the text on every call.
    /// </summary>
    public static void DrawDesktopTextWithHalo(Graphics g, string text, Font font, PointF pt, Color textColor)
    {
        if (string.IsNullOrEmpty(text)) return;

        using (var shadowBrush = new SolidBrush(Color.FromArgb(110, 0, 0, 0)))
        {
            g.DrawString(text, font, shadowBrush, new PointF(pt.X - 1f, pt.Y));
            g.DrawString(text, font, shadowBrush, new PointF(pt.X + 1f, pt.Y));
            g.DrawString(text, font, shadowBrush, new PointF(pt.X, pt.Y - 1f));
            g.DrawString(text, font, shadowBrush, new PointF(pt.X, pt.Y + 1f));
            g.DrawString(text, font, shadowBrush, new PointF(pt.X - 1f, pt.Y - 1f));
            g.DrawString(text, font, shadowBrush, new PointF(pt.X + 1f, pt.Y - 1f));
            g.DrawString(text, font, shadowBrush, new PointF(pt.X - 1f, pt.Y + 1f));
            g.DrawString(text, font, shadowBrush, new PointF(pt.X + 1f, pt.Y + 1f));
        }

        using (var dropShadowBrush = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
        {
            g.DrawString(text, font, dropShadowBrush, new PointF(pt.X, pt.Y + 1f));
            g.DrawString(text, font, dropShadowBrush, new PointF(pt.X, pt.Y + 2f));
        }

        using (var textBrush = new SolidBrush(textColor))
        {
            g.DrawString(text, font, textBrush, pt);
        }
    }

    /// <summary>
    /// Converts GDI/double-buffer straight alpha into premultiplied alpha required
    /// by UpdateLayeredWindow(ULW_ALPHA).  Without this, anti-aliased GDI edges
    /// produce "white-edge halo" and dark-line artifacts.
    /// </summary>
    public static unsafe void FixupAlphaForLayeredWindow(Bitmap bmp)
    {
        // Bitmaps in any other pixel format are returned untouched.
        if (bmp == null || bmp.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
            return;

        var data = bmp.LockBits(
            new Rectangle(0, 0, bmp.Width, bmp.Height),
            ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int w = bmp.Width;
            int h = bmp.Height;
            int stride = data.Stride;
            byte* ptr = (byte*)data.Scan0;
            // Rows are reached through the stride, because a row may be padded beyond Width × 4
            // bytes.
            for (int y = 0; y < h; y++)
            {
                byte* row = ptr + y * stride;
                for (int x = 0; x < w; x++)
                {
                    byte b = row[0];
                    byte gr = row[1];
                    byte r = row[2];
                    byte a = row[3];

                    // A pixel with colour but zero alpha is given an alpha equal to its brightest
                    // channel, so it stays visible instead of being cleared.
                    if (a == 0)
                    {
                        byte maxRGB = Math.Max(r, Math.Max(gr, b));
                        if (maxRGB > 0)
                        {
                            a = maxRGB;
                        }
                    }

                    if (a == 0)
                    {
                        row[0] = 0;
                        row[1] = 0;
                        row[2] = 0;
                        row[3] = 0;
                    }
                    else if (a < 255)
                    {
                        row[0] = (byte)((b * a + 127) / 255);
                        row[1] = (byte)((gr * a + 127) / 255);
                        row[2] = (byte)((r * a + 127) / 255);
                        row[3] = a;
                    }
                    else
                    {
                        // Opaque pixels already equal their premultiplied form, so their colour
                        // bytes are kept.
                        row[3] = 255;
                    }
                    row += 4;
                }
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }
    }

    /// <summary>
    /// Composites foreground over background using exact integer premultiplied alpha blending.
    /// Straight alpha blending is completely bypassed to ensure no matte dark lines or highlight halos.
    /// </summary>
    public static unsafe void CompositeForegroundOverBackground(Bitmap? bgBmp, Bitmap fgBmp, Bitmap destBmp)
    {
        // The output size is taken from fgBmp, so destBmp must be at least that large for LockBits
        // to succeed. A background of any other size is ignored and treated as fully transparent.
        // Both inputs are read as straight alpha, and the output is premultiplied, so neither
        // input should already be premultiplied.
        if (fgBmp == null || destBmp == null) return;

        int width = fgBmp.Width;
        int height = fgBmp.Height;

        var fgData = fgBmp.LockBits(
            new Rectangle(0, 0, width, height),
            ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        BitmapData? bgData = null;
        if (bgBmp != null && bgBmp.Width == width && bgBmp.Height == height)
        {
            bgData = bgBmp.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        var destData = destBmp.LockBits(
            new Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        try
        {
            byte* fgPtr = (byte*)fgData.Scan0;
            int fgStride = fgData.Stride;

            byte* bgPtr = bgData != null ? (byte*)bgData.Scan0 : null;
            int bgStride = bgData?.Stride ?? 0;

            byte* destPtr = (byte*)destData.Scan0;
            int destStride = destData.Stride;

            for (int y = 0; y < height; y++)
            {
                byte* fgRow = fgPtr + y * fgStride;
                byte* bgRow = bgPtr != null ? (bgPtr + y * bgStride) : null;
                byte* destRow = destPtr + y * destStride;

                for (int x = 0; x < width; x++)
                {
                    // fgBmp is straight alpha (GDI);
                    // Layout in 32bppArgb memory: Blue, Green, Red, Alpha
                    byte fb = fgRow[0];
                    byte fg = fgRow[1];
                    byte fr = fgRow[2];
                    byte fa = fgRow[3];

                    byte bb = 0, bg = 0, br = 0, ba = 0;
                    if (bgRow != null)
                    {
                        bb = bgRow[0];
                        bg = bgRow[1];
                        br = bgRow[2];
                        ba = bgRow[3];
                    }

                    // A transparent foreground lets the background show through, premultiplied the
                    // same way as in FixupAlphaForLayeredWindow.
                    if (fa == 0)
                    {
                        if (ba == 0)
                        {
                            destRow[0] = 0;
                            destRow[1] = 0;
                            destRow[2] = 0;
                            destRow[3] = 0;
                        }
                        else
                        {
                            destRow[0] = (byte)((bb * ba + 127) / 255);
                            destRow[1] = (byte)((bg * ba + 127) / 255);
                            destRow[2] = (byte)((br * ba + 127) / 255);
                            destRow[3] = ba;
                        }
                    }
                    else if (fa == 255)
                    {
                        destRow[0] = fb;
                        destRow[1] = fg;
                        destRow[2] = fr;
                        destRow[3] = 255;
                    }
                    else
                    {
                        // Pure premultiplied alpha composition, entirely bypasses straight-alpha dark matte artifacts!
                        int invFa = 255 - fa;
                        // Standard "over" alpha: fa plus ba scaled by the uncovered fraction. For
                        // example, fa 128 over ba 255 gives 128 + 127 = 255.
                        int alphaOut = fa + (ba * invFa + 127) / 255;
                        destRow[3] = (byte)Math.Clamp(alphaOut, 0, 255);

                        // Premultiply foreground
                        int preB = (fb * fa + 127) / 255;
                        int preG = (fg * fa + 127) / 255;
                        int preR = (fr * fa + 127) / 255;

                        // Premultiply background
                        int preBbg = (bb * ba + 127) / 255;
                        int preGbg = (bg * ba + 127) / 255;
                        int preRbg = (br * ba + 127) / 255;

                        // Composite in premultiplied space
                        int outB = preB + (preBbg * invFa + 127) / 255;
                        int outG = preG + (preGbg * invFa + 127) / 255;
                        int outR = preR + (preRbg * invFa + 127) / 255;

                        destRow[0] = (byte)Math.Clamp(outB, 0, 255);
                        destRow[1] = (byte)Math.Clamp(outG, 0, 255);
                        destRow[2] = (byte)Math.Clamp(outR, 0, 255);
                    }

                    // Every pointer advances 4 bytes (B, G, R, A) per pixel. The background
                    // pointer moves only when a background is being read.
                    fgRow += 4;
                    if (bgRow != null) bgRow += 4;
                    destRow += 4;
                }
            }
        }
        finally
        {
            // Releases every lock taken above, including the optional background lock.
            fgBmp.UnlockBits(fgData);
            if (bgData != null && bgBmp != null)
            {
                bgBmp.UnlockBits(bgData);
            }
            destBmp.UnlockBits(destData);
        }
    }
}
