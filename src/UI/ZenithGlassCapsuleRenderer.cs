/*
 * Static GDI+ helpers paint a dark, translucent interface: a shared colour palette, rounded and
 * capsule outlines, glass panels, a liquid-fill gauge orb, pill buttons, small badges, and a
 * window header with its own minimize and close buttons. CreateRoundedPath is the outline builder
 * behind the capsule, button and badge shapes, and BlendColor derives the hover, pressed and
 * shaded tints. Each Draw method takes a caller-supplied Graphics and rectangle, and most return
 * early when the rectangle is too small. Each creates and disposes its own brushes and pens, and
 * only DrawLiquidGlassOrb changes Graphics state, restoring the clip before it returns.
 * DrawCleanGlassHeader is built from DrawCapsuleBadge and DrawWindowControlButton.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 玻璃胶囊渲染引擎 (Glassmorphism & Liquid Capsule Renderer)
/// 纯 GDI+ 绘制的深色玻璃风格面板、胶囊按钮、标识与液态球体仪表.
/// </summary>
public static class ZenithGlassCapsuleRenderer
{
    // 深空黑基底色.
    public static readonly Color BgGradientTop = Color.FromArgb(25, 26, 31);
    /// <summary>
    /// The three background stops darken by about two steps per channel from top to bottom;
    /// DrawObsidianBackground blends only the top and bottom stops.
    /// </summary>
    public static readonly Color BgGradientMid = Color.FromArgb(23, 24, 29);
    public static readonly Color BgGradientBottom = Color.FromArgb(21, 22, 27);

    // 旧版设计语言统一颜色 (Legacy Colors Migration).
    public static readonly Color PanelFill = Color.FromArgb(29, 30, 36);
    /// <summary>
    /// Alpha 18 of 255 gives a faint white line that takes its tone from whatever lies underneath.
    /// </summary>
    public static readonly Color Hairline = Color.FromArgb(18, 255, 255, 255);

    // 玻璃一体化配色.
    public static readonly Color GlassCapsuleFill = Color.FromArgb(175, 16, 24, 38); // 浅玻璃浅色半透明填色.
    /// <summary>
    /// The hover fill is both more opaque and lighter than GlassCapsuleFill, so a hovered capsule
    /// stands out on any background.
    /// </summary>
    public static readonly Color GlassCapsuleFillHover = Color.FromArgb(200, 22, 33, 52);
    public static readonly Color GlassCapsuleBorder = Color.FromArgb(45, 255, 255, 255);
    public static readonly Color GlassCapsuleBorderHighlight = Color.FromArgb(80, 255, 255, 255);
    public static readonly Color GlassHighlightSheen = Color.FromArgb(50, 255, 255, 255);

    // 统一语义协调色.
    public static readonly Color Emerald = Color.FromArgb(74, 201, 140);
    /// <summary>
    /// Each semantic hue has a plain and a Dark variant; the Dark variant is generally more
    /// saturated rather than simply darker.
    /// </summary>
    public static readonly Color EmeraldDark = Color.FromArgb(16, 185, 129);
    public static readonly Color Amber = Color.FromArgb(232, 176, 72);
    public static readonly Color AmberDark = Color.FromArgb(245, 158, 11);
    public static readonly Color Sky = Color.FromArgb(96, 165, 250);
    public static readonly Color SkyDark = Color.FromArgb(14, 165, 233);
    public static readonly Color Rose = Color.FromArgb(238, 110, 104);
    public static readonly Color RoseDark = Color.FromArgb(239, 68, 68);
    public static readonly Color Violet = Color.FromArgb(192, 132, 252);
    public static readonly Color VioletDark = Color.FromArgb(168, 85, 247);
    public static readonly Color TextPrimary = Color.FromArgb(236, 238, 242);
    public static readonly Color TextSecondary = Color.FromArgb(166, 172, 184);
    public static readonly Color TextMuted = Color.FromArgb(118, 124, 136);

    // 状态提示与主按钮渐变.
    public static readonly Color StatusCaution = Color.FromArgb(251, 191, 36);
    public static readonly Color ButtonPrimaryTop = Color.FromArgb(59, 130, 246);
    public static readonly Color ButtonPrimaryBottom = Color.FromArgb(37, 99, 235);

    /// <summary>
    /// 生成全视口等比例圆角矩形裁剪路径 (Adaptive Rounded Path).
    /// </summary>
    public static GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        // The caller owns the returned path and must dispose it; every caller in this class wraps
        // it in a using block.
        GraphicsPath path = new GraphicsPath();
        // An empty path is returned for a degenerate rectangle, so filling or stroking it draws
        // nothing instead of failing on a zero-sized arc.
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return path;
        }

        // AddArc takes the bounding square of the arc, so the diameter is twice the radius. It is
        // capped by width and height so that opposite corners never overlap, e.g. radius 10 on a
        // 100x16 rectangle gives a 16-pixel diameter and fully round ends.
        int radiusSafe = radius * 2;
        if (radiusSafe > bounds.Width) radiusSafe = bounds.Width;
        if (radiusSafe > bounds.Height) radiusSafe = bounds.Height;

        Rectangle rect = new Rectangle(bounds.X, bounds.Y, radiusSafe, radiusSafe);
        // The corners run clockwise from top-left (180°), then top-right, bottom-right and
        // bottom-left; AddArc joins consecutive arcs with straight edges.
        path.AddArc(rect, 180, 90);
        rect.X = bounds.Right - radiusSafe;
        path.AddArc(rect, 270, 90);
        rect.Y = bounds.Bottom - radiusSafe;
        path.AddArc(rect, 0, 90);
        rect.X = bounds.X;
        path.AddArc(rect, 90, 90);
        path.CloseFigure();

        return path;
    }

    /// <summary>
    /// 生成药丸/胶囊全半圆路径 (Pill Half-Capsule Path).
    /// </summary>
    public static GraphicsPath CreateCapsulePath(Rectangle bounds)
    {
        // Half the shorter side makes each end a full half circle, e.g. 120x30 gives radius 15, a
        // 30-pixel diameter that equals the height.
        int radius = Math.Min(bounds.Width, bounds.Height) / 2;
        return CreateRoundedPath(bounds, radius);
    }

    /// <summary>
    /// 计算双色混合颜色 (GDI Color Linear Interpolation).
    /// </summary>
    public static Color BlendColor(Color c1, Color c2, float ratio)
    {
        // The ratio is clamped so that every channel stays between its two endpoints, e.g. red 200
        // blended toward 0 at 0.4 gives 200 - 80 = 120; the cast truncates fractions.
        ratio = Math.Clamp(ratio, 0f, 1f);
        int r = (int)(c1.R + (c2.R - c1.R) * ratio);
        int g = (int)(c1.G + (c2.G - c1.G) * ratio);
        int b = (int)(c1.B + (c2.B - c1.B) * ratio);
        return Color.FromArgb((int)(c1.A + (c2.A - c1.A) * ratio), r, g, b);
    }

    /// <summary>
    /// 绘制极简皮肤背景 (Obsidian Background Fill).
    /// </summary>
    public static void DrawObsidianBackground(Graphics g, Rectangle bounds)
    {
        // The brush gradient spans the same rectangle that is filled, so the colour runs from the
        // top edge to the bottom edge.
        using (LinearGradientBrush bgBrush = new LinearGradientBrush(bounds, BgGradientTop, BgGradientBottom, LinearGradientMode.Vertical))
        {
            g.FillRectangle(bgBrush, bounds);
        }
    }

    /// <summary>
    /// 绘制玻璃一体化半透明胶囊 (Glass Flow Integrated Capsule).
    /// </summary>
    public static void DrawGlassCapsule(Graphics g, Rectangle bounds, Color? accentGlow = null, bool isHovered = false, int cornerRadius = 24, float borderAlphaMultiplier = 1.0f)
    {
        // Rectangles 4 pixels or smaller in either dimension are skipped entirely.
        if (bounds.Width <= 4 || bounds.Height <= 4) return;

        // The radius never exceeds 12 whatever cornerRadius is passed, e.g. the default 24 on a
        // 200x40 panel gives min(24, 12, 20) = 12.
        int safeRadius = Math.Min(cornerRadius, Math.Min(12, Math.Min(bounds.Width, bounds.Height) / 2));

        using (GraphicsPath path = CreateRoundedPath(bounds, safeRadius))
        {
            // A Transparent accent counts as no accent, giving the neutral white-tinted look.
            bool hasAccent = accentGlow.HasValue && accentGlow.Value != Color.Transparent;

            // 深层极简本色底板 (Clean Base Fill).
            using (SolidBrush capBrush = new SolidBrush(hasAccent ? Color.FromArgb(isHovered ? 46 : 34, accentGlow.Value) : Color.FromArgb(isHovered ? 18 : 10, 255, 255, 255)))
            {
                // With an accent the fill is the accent colour at alpha 34 (46 when hovered);
                // otherwise it is white at alpha 10 (18 when hovered).
                g.FillPath(capBrush, path);
            }

            // 建筑空间纤维柔光描边 (Premium Fiber Border).
            using (Pen capBorder = new Pen(hasAccent ? Color.FromArgb((int)(Math.Clamp(isHovered ? 110 : 70, 0, 255) * Math.Clamp(borderAlphaMultiplier, 0.2f, 1.0f)), accentGlow!.Value) : Color.FromArgb(isHovered ? 26 : 16, 255, 255, 255), 1f))
            {
                // The accent border alpha is 70 (110 when hovered) times a multiplier clamped to
                // 0.2–1, e.g. 70 × 0.5 = 35; a multiplier of 0 still yields 14.
                g.DrawPath(capBorder, path);
            }
        }
    }

    /// <summary>
    /// 同上, 以 hovered / radius 命名参数调用 (radius 可为小数, 取整后绘制).
    /// </summary>
    public static void DrawGlassCapsule(Graphics g, Rectangle bounds, Color? accentGlow, bool hovered, float radius = 24f, float borderAlphaMultiplier = 1.0f)
        => DrawGlassCapsule(g, bounds, accentGlow, hovered, (int)Math.Round(radius), borderAlphaMultiplier);

    /// <summary>
    /// 绘制新衍玻璃球体实时额度仪表 (Liquid glass orb dashboard).
    /// </summary>
    public static void DrawLiquidGlassOrb(Graphics g, Rectangle bounds, double usedPct, string usedText, string freeText, Color stateColor, float wavePhase = 0f, string driveTitle = "已用")
    {
        // Bounds 10 pixels or smaller in either dimension draw nothing.
        if (bounds.Width <= 10 || bounds.Height <= 10) return;

        int orbSize = Math.Min(bounds.Width, bounds.Height);
        // The orb is the largest circle that fits, centred on both axes in non-square bounds.
        Rectangle orbRect = new Rectangle(bounds.X + (bounds.Width - orbSize) / 2, bounds.Y + (bounds.Height - orbSize) / 2, orbSize, orbSize);

        // 1. 绘制球体外围柔光.
        using (GraphicsPath circlePath = new GraphicsPath())
        {
            circlePath.AddEllipse(orbRect);

            using (PathGradientBrush ambientGlow = new PathGradientBrush(circlePath))
            {
                // The glow fades from alpha 50 at the centre to fully transparent at the rim, and
                // the opaque body drawn next covers most of it.
                ambientGlow.CenterColor = Color.FromArgb(50, stateColor);
                ambientGlow.SurroundColors = new[] { Color.FromArgb(0, stateColor) };
                g.FillPath(ambientGlow, circlePath);
            }
        }

        // 2. 绘制玻璃球体内液态及裁剪.
        using (GraphicsPath circlePath = new GraphicsPath())
        {
            circlePath.AddEllipse(orbRect);

            using (SolidBrush orbBg = new SolidBrush(Color.FromArgb(210, 12, 16, 26)))
            {
                g.FillPath(orbBg, circlePath);
            }

            // usedPct is treated as a fraction; clamping to 0.05–0.98 keeps some liquid visible at
            // empty and a sliver of the surface at full, e.g. a 160-pixel orb at 0.5 puts waveTop
            // 80 pixels above the bottom.
            float actualFillRatio = (float)Math.Clamp(usedPct, 0.05, 0.98);
            int fillWavePixel = (int)(orbSize * actualFillRatio);
            int waveTop = orbRect.Bottom - fillWavePixel;

            // 绘制正弦波动的液面.
            using (GraphicsPath wavePath = new GraphicsPath())
            {
                int steps = 24;
                float dx = (float)orbSize / steps;
                // The polygon uses steps + 3 points: the bottom-left corner, 25 surface points
                // from left to right, and the bottom-right corner.
                PointF[] points = new PointF[steps + 3];
                points[0] = new PointF(orbRect.Left, orbRect.Bottom);
                for (int i = 0; i <= steps; i++)
                {
                    float x = orbRect.Left + i * dx;
                    // One sine cycle spans 12 steps, so two full waves cross the orb with a
                    // 4.5-pixel amplitude; advancing wavePhase between frames makes the surface
                    // move sideways.
                    float y = (float)Math.Sin((float)(wavePhase + i * Math.PI * 2 / 12.0)) * 4.5f;
                    points[i + 1] = new PointF(x, waveTop + y);
                }
                points[steps + 2] = new PointF(orbRect.Right, orbRect.Bottom);
                wavePath.AddPolygon(points);

                // 限制波浪剪切.
                Region oldClip = g.Clip;
                // Clipping to the circle trims the square lower corners of the polygon. Replace
                // discards any clip the caller had set until oldClip is restored below.
                g.SetClip(circlePath, CombineMode.Replace);

                // The gradient rectangle starts 10 pixels above waveTop, clearing the 4.5-pixel
                // crests, and extends 5 pixels below the orb bottom, so the whole liquid is
                // covered.
                using (LinearGradientBrush waterBrush = new LinearGradientBrush(new Rectangle(orbRect.Left, waveTop - 10, orbRect.Width, fillWavePixel + 15),
                    Color.FromArgb(190, stateColor), Color.FromArgb(140, BlendColor(stateColor, Color.Black, 0.4f)), LinearGradientMode.Vertical))
                {
                    g.FillPath(waterBrush, wavePath);
                }

                // 绘制优雅光折射亮边.
                using (Pen lightPen = new Pen(Color.FromArgb(180, 255, 255, 255), 1.5f))
                {
                    // Only segments between surface points 1 and steps + 1 are stroked, which
                    // leaves out the two closing corner points.
                    for (int i = 1; i <= steps; i++)
                    {
                        g.DrawLine(lightPen, points[i], points[i + 1]);
                    }
                }

                // The clip is restored before the highlight and border are drawn, which would
                // otherwise be clipped as well.
                g.Clip = oldClip;
            }

            // 3. 绘制晶透顶缘玻璃高光高光光斑.
            Rectangle highlightSpecular = new Rectangle(orbRect.X + orbSize / 5, orbRect.Y + orbSize / 14, orbSize * 3 / 5, orbSize / 3);
            // The sheen ellipse is centred horizontally (offset one fifth, width three fifths) and
            // fades from alpha 110 at its top to transparent.
            using (LinearGradientBrush topHighlight = new LinearGradientBrush(highlightSpecular, Color.FromArgb(110, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
            {
                g.FillEllipse(topHighlight, highlightSpecular);
            }

            // 4. 绘制玻璃折射耳畔边框及柔光.
            using (Pen orbBorder = new Pen(Color.FromArgb(90, 255, 255, 255), 1.8f))
            {
                g.DrawEllipse(orbBorder, orbRect);
            }
            using (Pen orbGlow = new Pen(Color.FromArgb(40, stateColor), 1f))
            {
                Rectangle glowRect = orbRect;
                // Shrinking by 2 pixels on each side puts the state-coloured ring just inside the
                // white border.
                glowRect.Inflate(-2, -2);
                g.DrawEllipse(orbGlow, glowRect);
            }
        }

        // 5. 绘制内壁文字参数.
        int textCenterY = orbRect.Y + orbSize / 2;
        
        using (Font titleFont = ZenithFontManager.Create(8.0f, FontStyle.Bold))
        using (SolidBrush titleBrush = new SolidBrush(Color.FromArgb(220, 240, 255)))
        {
            StringFormat titleFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(driveTitle, titleFont, titleBrush, new PointF(orbRect.Left + orbSize / 2f, textCenterY - 28), titleFmt);
        }

        using (Font ratioFont = ZenithFontManager.Create(19.0f, FontStyle.Bold))
        using (SolidBrush ratioBrush = new SolidBrush(Color.White))
        {
            StringFormat ratioFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            Rectangle usedBox = new Rectangle(orbRect.Left, textCenterY - 14, orbSize, 32);
            // The used value is drawn through ZenithGlassRenderer.DrawShadowText with 140 as its
            // last argument, unlike the other two rows, which use plain DrawString.
            ZenithGlassRenderer.DrawShadowText(g, usedText, ratioFont, ratioBrush, usedBox, ratioFmt, 140);
        }

        using (Font subFont = ZenithFontManager.Create(8.5f, FontStyle.Regular))
        using (SolidBrush subBrush = new SolidBrush(Color.FromArgb(215, 230, 250)))
        {
            StringFormat subFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(freeText, subFont, subBrush, new PointF(orbRect.Left + orbSize / 2f, textCenterY + 22), subFmt);
        }
    }

    /// <summary>
    /// 绘制极简药丸按钮 (Clean Pill Button).
    /// </summary>
    public static void DrawPillButton(Graphics g, Rectangle bounds, string text, Color accentColor, bool isHovered = false, bool isPressed = false, float fontSize = 9.5f)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        float sat = accentColor.GetSaturation();
        float bri = accentColor.GetBrightness();
        // Greys and very dark accents count as muted, e.g. (128,128,128) has saturation 0 and
        // draws as a translucent white button with a hairline border instead of a solid accent
        // fill.
        bool isMuted = sat < 0.22f || bri < 0.25f;

        using (GraphicsPath path = CreateRoundedPath(bounds, Math.Min(8, bounds.Height / 2)))
        {
            // A solid button darkens 18% toward black when pressed and lightens 12% toward white
            // when hovered; pressed takes precedence over hovered.
            using (SolidBrush btnBrush = new SolidBrush(isMuted ? Color.FromArgb(isPressed ? 30 : (isHovered ? 24 : 14), 255, 255, 255) : (isPressed ? BlendColor(accentColor, Color.Black, 0.18f) : (isHovered ? BlendColor(accentColor, Color.White, 0.12f) : accentColor))))
            {
                g.FillPath(btnBrush, path);
            }

            if (isMuted)
            {
                using (Pen btnBorder = new Pen(Color.FromArgb(isHovered ? 30 : 18, 255, 255, 255), 1f))
                {
                    g.DrawPath(btnBorder, path);
                }
            }

            // Perceived brightness uses the 0.299/0.587/0.114 weights: Amber scores about 181,
            // above 175, and gets dark text, while Sky scores about 154 and gets white text.
            Color textColor = isMuted ? (isHovered ? TextPrimary : TextSecondary) : (accentColor.R * 0.299 + accentColor.G * 0.587 + accentColor.B * 0.114 > 175 ? Color.FromArgb(20, 24, 32) : Color.White);
            // Text is never smaller than 9 points, and solid buttons use bold text.
            using (Font textFont = ZenithFontManager.Create(Math.Max(9.0f, fontSize), isMuted ? FontStyle.Regular : FontStyle.Bold))
            {
                // 居中单行绘制, 超长省略.
                TextRenderer.DrawText(g, text, textFont, bounds, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>
    /// 同上, 以 hover / isActive 命名参数调用; isActive 即按下态.
    /// </summary>
    public static void DrawPillButton(Graphics g, Rectangle bounds, string text, Color accentColor, bool hover, float fontSize, bool isActive = false)
        => DrawPillButton(g, bounds, text, accentColor, hover, isActive, fontSize);

    /// <summary>
    /// 绘制小药丸标识 (Small Pill Badge).
    /// </summary>
    public static void DrawCapsuleBadge(Graphics g, Rectangle bounds, string text, Color color, float fontSize = 7.5f)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // A corner radius of at most 5 keeps badges slightly rounded rather than pill-shaped
        // unless they are 10 pixels tall or less.
        using (GraphicsPath path = CreateRoundedPath(bounds, Math.Min(5, bounds.Height / 2)))
        {
            // The badge fill is the colour at alpha 30 with no border, so it reads as a faint
            // tint.
            using (SolidBrush btnBrush = new SolidBrush(Color.FromArgb(30, color)))
            {
                g.FillPath(btnBrush, path);
            }
        }

        // The text is drawn half a point larger than requested and at least 8 points, so the
        // default 7.5 becomes 8.
        using (Font f = ZenithFontManager.Create(Math.Max(8.0f, fontSize + 0.5f), FontStyle.Regular))
        {
            // The text is the badge colour blended 18% toward white, keeping it readable on the
            // dim fill.
            TextRenderer.DrawText(g, text, f, bounds, BlendColor(color, Color.White, 0.18f), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// 绘制极简抬头栏 (Clean Chassis Header Panel) with minimalist glowing cat icon badge.
    /// </summary>
    public static void DrawCleanGlassHeader(Graphics g, Rectangle bounds, string title, string subtitle, string badge, Rectangle minBtnRect, Rectangle closeBtnRect, bool isMinHovered, bool isCloseHovered)
    {
        // 1. 绘制纯净深黑柔玻璃底栏.
        using (SolidBrush hbBrush = new SolidBrush(Color.FromArgb(180, 11, 16, 27)))
        {
            // The bar is 180-alpha navy, so the window background shows through faintly.
            g.FillRectangle(hbBrush, bounds);
        }

        // 细腻半透明折射底部细线 (Clean Refractive bottom hairline).
        using (Pen bottomLine = new Pen(Color.FromArgb(35, 255, 255, 255), 1f))
        {
            // Rectangle.Bottom is exclusive, so the hairline sits on the last row inside the bar.
            g.DrawLine(bottomLine, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
        }

        int leftMargin = bounds.Left + 16;
        int centerY = bounds.Top + bounds.Height / 2;

        // 2. 绘制圆形薄荷猫徽章底座 (Circular Cat Badge).
        Rectangle silBounds = new Rectangle(leftMargin, centerY - 15, 30, 30);
        using (GraphicsPath silPath = new GraphicsPath())
        {
            silPath.AddEllipse(silBounds);

            using (SolidBrush silBg = new SolidBrush(Color.FromArgb(45, 14, 165, 233))) // Ocean sky subtle background
            {
                g.FillPath(silBg, silPath);
            }

            using (Pen silBorder = new Pen(Color.FromArgb(110, 56, 189, 248), 1.0f))
            {
                g.DrawPath(silBorder, silPath);
            }
        }

        // 绘制薄荷猫徽章 Emoji.
        using (Font emojiFont = new Font("Segoe UI Emoji", 12))
        using (SolidBrush emojiBrush = new SolidBrush(Color.White))
        {
            StringFormat fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("🐱", emojiFont, emojiBrush, silBounds, fmt);
        }

        // Text starts 38 pixels after the margin: the 30-pixel circle plus an 8-pixel gap.
        int textX = leftMargin + 38;

        // 绘制主标题 Title Text.
        using (Font titleFont = ZenithFontManager.Create(10.5f, FontStyle.Bold))
        using (SolidBrush titleBrush = new SolidBrush(TextPrimary))
        {
            // The title's top edge is 18 pixels above the centre line and the subtitle starts 2
            // below it, so the two rows share the bar height.
            g.DrawString(title, titleFont, titleBrush, textX, centerY - 18);
        }

        // 绘制精致药丸版本标记 (Version Badge pill).
        if (!string.IsNullOrEmpty(badge))
        {
            SizeF badgeSz = g.MeasureString(badge, ZenithFontManager.Create(7.5f, FontStyle.Regular));
            using (Font titleFont = ZenithFontManager.Create(10.5f, FontStyle.Bold))
            {
                // The badge is placed 6 pixels after the measured title width and is made 14
                // pixels wider than its measured text.
                Rectangle badgeRect = new Rectangle(
                    textX + (int)g.MeasureString(title, titleFont).Width + 6,
                    centerY - 16, (int)badgeSz.Width + 14, 18);
                DrawCapsuleBadge(g, badgeRect, badge, Sky, 7.5f);
            }
        }

        // 绘制主描述副标题 Subtitle Text.
        if (!string.IsNullOrEmpty(subtitle))
        {
            using (Font subFont = ZenithFontManager.Create(7.5f, FontStyle.Regular))
            using (SolidBrush subBrush = new SolidBrush(TextMuted))
            {
                g.DrawString(subtitle, subFont, subBrush, textX, centerY + 2);
            }
        }

        // 绘制轻玻璃最小化/关闭按钮 (Small Minimize & Close glass buttons).
        DrawWindowControlButton(g, minBtnRect, "—", isMinHovered, false);
        DrawWindowControlButton(g, closeBtnRect, "✕", isCloseHovered, true);
    }

    /// <summary>
    /// 绘制极简小玻璃控制窗体功能按钮 (Minimalist minimize & close glass windows symbols) using standard line icons.
    /// </summary>
    public static void DrawWindowControlButton(Graphics g, Rectangle bounds, string symbol, bool isHovered, bool isClose = false)
    {
        // The button background is a filled ellipse over the full bounds, so square bounds give a
        // circle.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // 小球形底板容器 (smaller elegant circular hovered base).
        using (SolidBrush btnBg = new SolidBrush(isClose && isHovered ? Color.FromArgb(230, 232, 72, 72) : Color.FromArgb(isHovered ? 54 : 22, 255, 255, 255)))
        {
            g.FillEllipse(btnBg, bounds);
        }

        // Any symbol other than the close glyphs, including "—", is drawn as the minus icon.
        string icon = (symbol == "✕" || symbol == "×" || symbol == "X") ? "close" : "minus";
        // The icon is inset by at least 7 pixels or one third of the width, e.g. 24-pixel bounds
        // give an 8-pixel inset and an 8x8 icon box. Bounds under 14 pixels give a zero or
        // negative box.
        int inset = Math.Max(7, bounds.Width / 3);
        // On hover the icon turns white, and the stroke width is fixed at 1.6.
        GeniusIcons.Draw(g, icon, new RectangleF(bounds.X + inset, bounds.Y + inset, bounds.Width - inset * 2, bounds.Height - inset * 2), isHovered ? Color.White : TextSecondary, 1.6f);
    }
}
