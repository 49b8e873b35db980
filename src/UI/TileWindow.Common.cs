/*
 * Static GDI+ drawing helpers for the tile window paint its metric rows, a weekday label,
 * dashboard and home action icons, header control glyphs and glass panel backgrounds. Each helper
 * takes a Graphics plus a target rectangle or width. Each creates and disposes its own pens,
 * brushes, fonts and paths, so the helpers share no state and can be called in any order. Rounded
 * shapes come from ZenithGlassRenderer.CreateRoundedPath. Both icon helpers pick a glyph by string
 * key and fall back to a default shape for unknown keys. Hover and selected flags change colors,
 * alpha and, for the glass panel border, line width.
 */
namespace VelteRix.Prototype.UI
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.Drawing.Text;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text.Json;
    using System.Windows.Forms;
    using VelteRix.Prototype.Services;

    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Draws the label left-aligned in a 76 px box 14 px in from the card's left edge. The
        /// value goes in a 56 px box that ends 14 px before the card's right edge. The value box
        /// starts 1 px higher and is 2 px taller than the label box, so both boxes share a midline
        /// at card.Y + y + 9. Actual alignment comes from the StringFormat arguments.
        /// </summary>
        private static void DrawWorkspaceMetric(Graphics g, Rectangle card, int y, string label, string value, Color ink, Color muted, StringFormat left, StringFormat right)
        {
            using Font small = ZenithFontManager.Create(7.8F, FontStyle.Regular);
            using Font big = ZenithFontManager.Create(8.8F, FontStyle.Bold);
            g.DrawString(label, small, new SolidBrush(muted), new Rectangle(card.X + 14, card.Y + y, 76, 18), left);
            g.DrawString(value, big, new SolidBrush(ink), new Rectangle(card.Right - 70, card.Y + y - 1, 56, 20), right);
        }

        /// <summary>
        /// Sunday is reached through the discard arm, so every DayOfWeek value yields a name.
        /// </summary>
        private static string GetChineseWeekday(DateTime date) => date.DayOfWeek switch
        {
            DayOfWeek.Monday => "星期一",
            DayOfWeek.Tuesday => "星期二",
            DayOfWeek.Wednesday => "星期三",
            DayOfWeek.Thursday => "星期四",
            DayOfWeek.Friday => "星期五",
            DayOfWeek.Saturday => "星期六",
            _ => "星期日"
        };

        /// <summary>
        /// Tile fill and frame alpha are 22/54 normally, 54/124 when hovered and 0 when selected. A
        /// selected tile therefore shows only its glyph, drawn in WorkspaceAccent.
        /// </summary>
        private static void DrawDashboardIcon(Graphics g, Rectangle rect, string key, Color accent, bool hovered = false, bool selected = false)
        {
            // If either side is 2 px or less, nothing is drawn.
            if (rect.Width <= 2 || rect.Height <= 2) return;
            // The corner radius is a third of the width, clamped to 3..7. For example, width 16
            // gives 5, width 30 gives 7 (10 clamped) and width 6 gives 3 (2 clamped).
            int radius = Math.Min(7, Math.Max(3, rect.Width / 3));
            using GraphicsPath tile = ZenithGlassRenderer.CreateRoundedPath(rect, radius);
            using SolidBrush soft = new(Color.FromArgb(selected ? 0 : hovered ? 54 : 22, accent));
            using Pen frame = new(Color.FromArgb(selected ? 0 : hovered ? 124 : 54, accent), 1F);
            g.FillPath(soft, tile);
            g.DrawPath(frame, tile);
            using Pen pen = new(
                selected ? ZenithUiPalette.WorkspaceAccent : hovered ? Color.FromArgb(64, 84, 116) : Color.FromArgb(93, 105, 122),
                Math.Clamp(rect.Width / 13F, 1.15F, 1.75F))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            using SolidBrush fill = new(Color.FromArgb(hovered ? 42 : 22, accent));
            // Glyph coordinates are multiples of u, measured from the center, so glyphs scale with
            // the tile. The pen width likewise is width/13 clamped to 1.15..1.75. For example, a
            // 24x20 rect gives u = 5, a pen of about 1.85 clamped to 1.75, and a search ring 8.75
            // px across.
            float cx = rect.X + rect.Width / 2F;
            float cy = rect.Y + rect.Height / 2F;
            float u = Math.Min(rect.Width, rect.Height) * 0.25F;
            switch (key)
            {
                case "search":
                    g.DrawEllipse(pen, cx - u * .95F, cy - u * 1.05F, u * 1.75F, u * 1.75F);
                    // The handle runs at 45 degrees from the ring's lower-right toward the corner,
                    // from 0.35u to 1.05u off center.
                    g.DrawLine(pen, cx + u * .35F, cy + u * .35F, cx + u * 1.05F, cy + u * 1.05F);
                    break;
                case "folders":
                case "mapped":
                    // Consecutive AddLine calls in one figure are joined and CloseFigure closes
                    // the loop. The outline's top edge is higher on the left (-0.48u) than on the
                    // right (-0.1u), which forms the folder tab.
                    using (GraphicsPath folder = new())
                    {
                        folder.AddLine(cx - u * 1.25F, cy - u * .48F, cx - u * .35F, cy - u * .48F);
                        folder.AddLine(cx - u * .08F, cy - u * .1F, cx + u * 1.25F, cy - u * .1F);
                        folder.AddLine(cx + u * 1.05F, cy + u * .95F, cx - u * 1.25F, cy + u * .95F);
                        folder.CloseFigure();
                        g.DrawPath(pen, folder);
                    }
                    // An extra slanted stroke runs from the tab's top-left corner down to the
                    // bottom edge.
                    g.DrawLine(pen, cx - u * 1.25F, cy - u * .48F, cx - u * 1.05F, cy + u * .95F);
                    // Only mapped adds a stroke rising to the upper right, plus a short barb at
                    // its tip.
                    if (key == "mapped")
                    {
                        g.DrawLine(pen, cx + u * .15F, cy + u * .3F, cx + u * .95F, cy - u * .5F);
                        g.DrawLine(pen, cx + u * .95F, cy - u * .5F, cx + u * .72F, cy - u * .48F);
                    }
                    break;
                case "all_items":
                case "categories":
                case "category":
                    // Draws a 2x2 grid of 0.7u squares on a 1.1u pitch, snapped to whole pixels by
                    // Rectangle.Round. The category key fills the squares with the soft accent
                    // brush; the other two keys outline them.
                    for (int row = 0; row < 2; row++)
                        for (int col = 0; col < 2; col++)
                        {
                            using GraphicsPath sq = ZenithGlassRenderer.CreateRoundedPath(Rectangle.Round(new RectangleF(cx - u * 1.05F + col * u * 1.1F, cy - u * 1.05F + row * u * 1.1F, u * .7F, u * .7F)), 2);
                            if (key == "category") g.FillPath(fill, sq); else g.DrawPath(pen, sq);
                        }
                    break;
                case "settings":
                    g.DrawEllipse(pen, cx - u * .78F, cy - u * .78F, u * 1.56F, u * 1.56F);
                    // Eight spokes at 45-degree steps run from 0.9u to 1.25u, so they start just
                    // outside the 0.78u ring. A filled 0.2u hub is drawn afterwards.
                    for (int i = 0; i < 8; i++)
                    {
                        double a = i * Math.PI / 4;
                        g.DrawLine(pen, (float)(cx + Math.Cos(a) * u * .9F), (float)(cy + Math.Sin(a) * u * .9F), (float)(cx + Math.Cos(a) * u * 1.25), (float)(cy + Math.Sin(a) * u * 1.25));
                    }
                    g.FillEllipse(fill, cx - u * .2F, cy - u * .2F, u * .4F, u * .4F);
                    break;
                case "task":
                    g.DrawEllipse(pen, cx - u * 1.05F, cy - u * 1.05F, u * 2.1F, u * 2.1F);
                    // The check mark is a three-point polyline inside a circle of radius 1.05u.
                    g.DrawLines(pen, new[] { new PointF(cx - u * .55F, cy), new PointF(cx - u * .08F, cy + u * .45F), new PointF(cx + u * .75F, cy - u * .55F) });
                    break;
                case "file":
                    using (GraphicsPath sheet = new())
                    {
                        // The second AddLine starts at a different point than the first ends. The
                        // implicit join therefore cuts the top-right corner diagonally, and the
                        // next two lines draw the fold's inner edges.
                        sheet.AddLine(cx - u * .85F, cy - u * 1.25F, cx + u * .35F, cy - u * 1.25F);
                        sheet.AddLine(cx + u * .85F, cy - u * .75F, cx + u * .85F, cy + u * 1.25F);
                        sheet.AddLine(cx - u * .85F, cy + u * 1.25F, cx - u * .85F, cy - u * 1.25F);
                        sheet.CloseFigure();
                        g.DrawPath(pen, sheet);
                    }
                    g.DrawLine(pen, cx + u * .35F, cy - u * 1.25F, cx + u * .35F, cy - u * .75F);
                    g.DrawLine(pen, cx + u * .35F, cy - u * .75F, cx + u * .85F, cy - u * .75F);
                    // Two horizontal strokes stand for text lines on the sheet.
                    g.DrawLine(pen, cx - u * .45F, cy - u * .05F, cx + u * .42F, cy - u * .05F);
                    g.DrawLine(pen, cx - u * .45F, cy + u * .48F, cx + u * .42F, cy + u * .48F);
                    break;
                case "add":
                    g.DrawLine(pen, cx - u * .9F, cy, cx + u * .9F, cy);
                    g.DrawLine(pen, cx, cy - u * .9F, cx, cy + u * .9F);
                    break;
                case "web":
                    g.DrawEllipse(pen, cx - u * .95F, cy - u * .95F, u * 1.9F, u * 1.9F);
                    g.DrawLine(pen, cx - u * .95F, cy, cx + u * .95F, cy);
                    // A narrower ellipse of the same height acts as a meridian over the circle and
                    // equator.
                    g.DrawEllipse(pen, cx - u * .48F, cy - u * .95F, u * .96F, u * 1.9F);
                    break;
                default:
                    // For unknown keys, draws a rounded square 2u wide whose radius is a quarter
                    // of u, but never below 2.
                    using (GraphicsPath gem = ZenithGlassRenderer.CreateRoundedPath(Rectangle.Round(new RectangleF(cx - u, cy - u, u * 2, u * 2)), Math.Max(2, (int)(u * .25F))))
                        g.DrawPath(pen, gem);
                    break;
            }
        }

        /// <summary>
        /// Glyphs are anchored to the right edge: collapse chevron at width-20, menu lines at
        /// width-56..-46, plus centered on width-75, padlock at width-106..-94 and list view at
        /// width-130..-115. Hovered glyphs use the blue from Base; the others are slate.
        /// </summary>
        private static void DrawWorkspaceHeaderControls(Graphics g, int width, bool collapsed, bool locked, bool grid, bool collapseHover, bool menuHover, bool plusHover, bool lockHover, bool viewHover)
        {
            Color Base(bool hover) => hover ? Color.FromArgb(37, 99, 235) : Color.FromArgb(71, 85, 105);
            using (Pen arrow = new(Base(collapseHover), 1.7F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                float x = width - 20F, y = 21F, w = 4.8F;
                // When collapsed, the apex sits 3 px below y and the chevron points down;
                // otherwise it points up.
                if (collapsed)
                    g.DrawLines(arrow, new[] { new PointF(x - w, y - 2F), new PointF(x, y + 3F), new PointF(x + w, y - 2F) });
                else
                    g.DrawLines(arrow, new[] { new PointF(x - w, y + 2F), new PointF(x, y - 3F), new PointF(x + w, y + 2F) });
            }
            using (Pen menu = new(Base(menuHover), 1.4F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                for (int i = 0; i < 3; i++) g.DrawLine(menu, width - 56, 16 + i * 4, width - 46, 16 + i * 4);
            using (Pen plus = new(Base(plusHover), 1.6F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(plus, width - 81, 21, width - 69, 21);
                g.DrawLine(plus, width - 75, 15, width - 75, 27);
            }
            // A locked state keeps the padlock blue whether or not it is hovered.
            using (Pen lockPen = new(locked ? Color.FromArgb(37, 99, 235) : Base(lockHover), 1.4F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawRectangle(lockPen, width - 106, 20, 12, 8);
                // A 180-degree sweep starting at 180 degrees draws the upper half of a 7x9 ellipse
                // as the shackle. Its center at width-99.5 nearly matches the 12 px body's center
                // at width-100.
                g.DrawArc(lockPen, width - 103, 14, 7, 9, 180, 180);
            }
            using (Pen viewPen = new(Base(viewHover), 1.3F) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (SolidBrush dot = new(Base(viewHover)))
            {
                // Three rows sit 4 px apart at y 16, 20 and 24. Each has a 2.5 px dot followed by
                // a 10 px line.
                for (int i = 0; i < 3; i++)
                {
                    int yy = 16 + i * 4;
                    g.FillEllipse(dot, width - 130, yy - 1F, 2.5F, 2.5F);
                    g.DrawLine(viewPen, width - 125, yy, width - 115, yy);
                }
            }
        }

        private static void DrawHomeGlassPanel(Graphics g, Rectangle rect, Color accent, bool hovered)
        {
            using GraphicsPath path = ZenithGlassRenderer.CreateRoundedPath(rect, 9);
            using SolidBrush glass = new(hovered ? Color.FromArgb(235, 255, 255, 255) : Color.FromArgb(178, 255, 255, 255));
            using Pen border = new(hovered ? Color.FromArgb(180, accent) : Color.FromArgb(150, 211, 221, 233), hovered ? 1.3F : 1F);
            // When hovered, the glass fill alpha rises from 178 to 235 and the border switches
            // from a fixed grey-blue at 1 px to the accent at 1.3 px.
            g.FillPath(glass, path);
            g.DrawPath(border, path);
            using Pen highlight = new(Color.FromArgb(hovered ? 230 : 170, Color.White), 1F);
            // The 1 px highlight on the top edge and the shade on the bottom edge are inset by
            // 10 px on both sides so they stay clear of the rounded corners.
            g.DrawLine(highlight, rect.X + 10, rect.Y + 1, rect.Right - 10, rect.Y + 1);
            // Panels 12 px tall or less get no bottom shade line.
            if (rect.Height > 12)
            {
                using Pen shade = new(Color.FromArgb(35, 116, 138, 160), 1F);
                g.DrawLine(shade, rect.X + 10, rect.Bottom - 1, rect.Right - 10, rect.Bottom - 1);
            }
        }

        /// <summary>
        /// Glyphs are white strokes at fixed pixel offsets from the center. Unlike in
        /// DrawDashboardIcon, they do not scale with rect.
        /// </summary>
        private static void DrawHomeActionIcon(Graphics g, string key, Rectangle rect, Color accent, bool hovered)
        {
            using GraphicsPath path = ZenithGlassRenderer.CreateRoundedPath(rect, 7);
            using SolidBrush fill = new(hovered ? Color.FromArgb(225, accent) : Color.FromArgb(190, Color.FromArgb(235, 243, 255)));
            using Pen border = new(Color.FromArgb(hovered ? 235 : 145, accent), 1F);
            g.FillPath(fill, path);
            g.DrawPath(border, path);
            using Pen pen = new(Color.FromArgb(hovered ? 255 : 224, Color.White), 1.45F) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            float cx = rect.X + rect.Width / 2F;
            float cy = rect.Y + rect.Height / 2F;
            switch (key)
            {
                case "quick":
                    // Three text lines of shrinking length sit on the left; a zigzag bolt from
                    // (3,-8) through (-1,1) and (4,0) to (0,8) crosses their right ends.
                    g.DrawLine(pen, cx - 7f, cy - 5f, cx + 1f, cy - 5f);
                    g.DrawLine(pen, cx - 7f, cy, cx + 1f, cy);
                    g.DrawLine(pen, cx - 7f, cy + 5f, cx - 2f, cy + 5f);
                    g.DrawLine(pen, cx + 3f, cy - 8f, cx - 1f, cy + 1f);
                    g.DrawLine(pen, cx - 1f, cy + 1f, cx + 4f, cy);
                    g.DrawLine(pen, cx + 4f, cy, cx, cy + 8f);
                    break;
                case "search":
                    // The search and files glyphs come from VectorIconRenderer with fixed insets
                    // from the rect's top-left rather than from the center. For example, a 14 px
                    // icon at inset 5 is centered only in a 24 px rect.
                    VectorIconRenderer.DrawSearchIcon(g, rect.X + 5, rect.Y + 5, 14f, hovered, false);
                    break;
                case "new_box":
                    g.DrawRectangle(pen, cx - 6f, cy - 5f, 12f, 10f);
                    g.DrawLine(pen, cx, cy - 8f, cx, cy + 8f);
                    g.DrawLine(pen, cx - 8f, cy, cx + 8f, cy);
                    break;
                case "files":
                    VectorIconRenderer.DrawFolderIcon(g, rect.X + 4, rect.Y + 5, 16f);
                    break;
                case "add":
                    g.DrawEllipse(pen, cx - 6f, cy - 6f, 12f, 12f);
                    g.DrawLine(pen, cx - 3f, cy, cx + 3f, cy);
                    g.DrawLine(pen, cx, cy - 3f, cx, cy + 3f);
                    break;
                case "settings":
                    g.DrawEllipse(pen, cx - 4f, cy - 4f, 8f, 8f);
                    // Eight spokes run from radius 5 to 7 around a 4 px ring; there is no hub,
                    // unlike the dashboard settings glyph.
                    for (int i = 0; i < 8; i++)
                    {
                        double angle = i * Math.PI / 4;
                        g.DrawLine(pen, (float)(cx + Math.Cos(angle) * 5), (float)(cy + Math.Sin(angle) * 5), (float)(cx + Math.Cos(angle) * 7), (float)(cy + Math.Sin(angle) * 7));
                    }
                    break;
                case "focus":
                    // A small check is drawn inside a 12 px circle.
                    g.DrawEllipse(pen, cx - 6f, cy - 6f, 12f, 12f);
                    g.DrawLine(pen, cx - 3f, cy, cx - 1f, cy + 2f);
                    g.DrawLine(pen, cx - 1f, cy + 2f, cx + 4f, cy - 3f);
                    break;
                default:
                    // Unknown keys get a 12 px plus sign.
                    g.DrawLine(pen, cx - 6f, cy, cx + 6f, cy);
                    g.DrawLine(pen, cx, cy - 6f, cx, cy + 6f);
                    break;
            }
        }
    }
}
