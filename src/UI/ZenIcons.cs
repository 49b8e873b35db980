/*
 * Draws a fixed set of line-art UI icons with GDI+ into a caller-supplied rectangle, deriving
 * every length and the pen width from the rectangle's shorter side so one description serves every
 * size. TryDraw returns false for an unknown key without touching the Graphics; for a known key it
 * turns on antialiasing, draws that key's case and restores the caller's smoothing settings.
 * Several cases share helpers for rotated chevrons and arrows, rounded rectangles and filled
 * four-point stars. RenderSheet draws every key at three sizes on a light and a dark panel into a
 * new bitmap for visual checking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI
{
    internal static class ZenIcons
    {
        /// <summary>
        /// Golden ratio; the literals 2.61803398875, 4.23606797749 and 6.854102 used below equal
        /// its square, cube and fourth power, so dividing by them shrinks a length by two, three or
        /// four golden steps.
        /// </summary>
        private const float Phi = 1.61803398875f;
        /// <summary>
        /// Share of the shorter side S taken as the content span L by most icons; chevrons, window
        /// buttons, dots and some details scale from S directly.
        /// </summary>
        private const float Live = 0.764f;

        /// <summary>
        /// The recognised keys; TryDraw returns true for any key here, so a key added without a
        /// matching switch case would report success while drawing nothing. RenderSheet lays icons
        /// out in this set's enumeration order.
        /// </summary>
        private static readonly HashSet<string> Keys = new HashSet<string>
        {
            "back", "forward", "arrow-up", "refresh", "search", "dots-h", "list", "grid", "plus", "close",
            "win-min", "win-max", "win-restore", "win-close",
            "chevron-up", "chevron-down", "chevron-left", "chevron-right",
            "folder", "download", "desktop", "doc", "history", "sparkle", "drive", "tag", "star", "pin", "home"
        };

        /// <summary>
        /// Exact, case-sensitive match under the default string comparer; a null key gives false.
        /// </summary>
        public static bool Has(string key) { return Keys.Contains(key); }

        public static bool TryDraw(Graphics g, string key, RectangleF r, Color color, float stroke)
        {
            // Rejecting first means an unknown key leaves both the caller's smoothing settings and
            // the surface untouched.
            if (!Keys.Contains(key)) return false;
            // Saved so the finally block can put the caller's modes back.
            SmoothingMode sm = g.SmoothingMode; PixelOffsetMode po = g.PixelOffsetMode;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // Using the shorter side keeps every icon square and centred in a non-square
            // rectangle.
            float S = Math.Min(r.Width, r.Height);
            // Pen width scales the requested stroke by S/21 (never below a 0.8 factor) and caps it
            // at S/10; with stroke 1.6, S=16 gives 1.28, S=24 gives about 1.83 and S=48 about
            // 3.66.
            float w = Math.Min(stroke * Math.Max(0.8f, S / 21f), S / 10f);
            using (Pen pen = new Pen(color, w))
            using (SolidBrush fill = new SolidBrush(color))
            {
                pen.StartCap = pen.EndCap = LineCap.Round; pen.LineJoin = LineJoin.Round;
                float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
                // Example: S=24 gives L of about 18.3, rr 2.16 and od about 1.33.
                float L = S * Live;
                float rr = S * 0.09f;               // 单一圆角半径
                float od = rr / Phi;                // 派生小圆角（÷φ）
                // The finally restores the saved modes even if a drawing call throws.
                try
                {
                    switch (key)
                    {
                        // Angles are in screen coordinates where y grows downward, so 90 points
                        // down and 270 up.
                        case "chevron-left": Chevron(g, pen, cx, cy, S, 180); break;
                        case "chevron-right": Chevron(g, pen, cx, cy, S, 0); break;
                        case "chevron-up": Chevron(g, pen, cx, cy, S, 270); break;
                        case "chevron-down": Chevron(g, pen, cx, cy, S, 90); break;
                        case "back": Arrow(g, pen, cx, cy, L, 180); break;
                        case "forward": Arrow(g, pen, cx, cy, L, 0); break;
                        case "arrow-up": Arrow(g, pen, cx, cy, L, 270); break;
                        case "refresh":
                        {
                            float d = L * 0.86f, rad = d / 2f;
                            RectangleF arc = new RectangleF(cx - rad, cy - rad, d, d);
                            // GDI+ sweeps clockwise on screen, so the arc runs from -50 to 240
                            // degrees and leaves a 70-degree opening.
                            g.DrawArc(pen, arc, -50, 290);                               // 缺口
                            // The arrowhead sits at the arc's end point, 240 degrees.
                            double ea = 240 * Math.PI / 180;
                            PointF tip = new PointF(cx + (float)Math.Cos(ea) * rad, cy + (float)Math.Sin(ea) * rad);
                            // Atan2 of (cos, -sin) gives the tangent direction the arc is
                            // travelling at its end, here 330 degrees; adding pi and plus or minus
                            // 0.75 rad turns the two barbs back about 43 degrees either side of
                            // it.
                            double tan = Math.Atan2(Math.Cos(ea), -Math.Sin(ea));
                            float hl = rad / Phi;
                            for (int k = -1; k <= 1; k += 2)
                            {
                                double a = tan + Math.PI + k * 0.75;
                                g.DrawLine(pen, tip, new PointF(tip.X + (float)Math.Cos(a) * hl, tip.Y + (float)Math.Sin(a) * hl));
                            }
                            break;
                        }
                        case "search":
                        {
                            // Lens diameter is about 0.73L, leaving the lower-right of the content
                            // box for the handle.
                            float d = L / Phi * 1.18f;
                            // The lens box starts at the content box's top-left corner, moved in
                            // by a tenth of its diameter on each axis.
                            float x0 = cx - L / 2f + d / 2f * 0.2f, y0 = cy - L / 2f + d / 2f * 0.2f;
                            RectangleF rc = new RectangleF(x0, y0, d, d);
                            g.DrawEllipse(pen, rc);
                            float ccx = rc.X + d / 2f, ccy = rc.Y + d / 2f;
                            // kk is the radius projected onto each axis, the point on the circle
                            // at 45 degrees toward the lower right where the handle begins.
                            float kk = (float)(d / 2f / Math.Sqrt(2));
                            // Handle length d/phi split equally over x and y for a 45-degree line.
                            float hw = (float)(d / Phi / Math.Sqrt(2));
                            g.DrawLine(pen, ccx + kk, ccy + kk, ccx + kk + hw, ccy + kk + hw);
                            break;
                        }
                        case "dots-h":
                        {
                            // Centres are rd+gap = 0.382S apart; at S=24 each dot is about 3.5 px
                            // with centres about 9.2 px apart.
                            float rd = S * 0.146f, gap = S * 0.236f;
                            for (int i2 = -1; i2 <= 1; i2++)
                                g.FillEllipse(fill, cx + i2 * (rd + gap) - rd / 2f, cy - rd / 2f, rd, rd);
                            break;
                        }
                        case "list":
                        {
                            // Three rows 0.33L apart centred on cy; each starts with a filled
                            // bullet of diameter m at the content box's left edge.
                            float firstY = cy - L * 0.33f, step = L * 0.33f, x0 = cx - L / 2f, m = S * 0.11f;
                            float lnStart = x0 + m + S * 0.14f, x1 = cx + L / 2f;
                            // Rows shorten by one golden step each: full length, then /phi, then
                            // /phi squared.
                            float[] lens = new float[] { x1 - lnStart, (x1 - lnStart) / Phi, (x1 - lnStart) / 2.61803398875f };
                            for (int i2 = 0; i2 < 3; i2++)
                            {
                                float yy = firstY + i2 * step;
                                g.FillEllipse(fill, x0, yy - m / 2f, m, m);
                                g.DrawLine(pen, lnStart, yy, lnStart + lens[i2], yy);
                            }
                            break;
                        }
                        case "grid":
                        {
                            // With gap = L/phi cubed, two squares of side (L-gap)/2 plus the gap
                            // fill exactly L on each axis.
                            float gap = L / 4.23606797749f, szG = (L - gap) / 2f, x0 = cx - L / 2f, y0 = cy - L / 2f;
                            for (int j = 0; j < 2; j++)
                                for (int i2 = 0; i2 < 2; i2++)
                                    RoundRect(g, pen, new RectangleF(x0 + i2 * (szG + gap), y0 + j * (szG + gap), szG, szG), od);
                            break;
                        }
                        case "plus":
                        {
                            // Each arm reaches half of L, so the plus spans L both ways.
                            float hgt = L * 0.5f;
                            g.DrawLine(pen, cx - hgt, cy, cx + hgt, cy);
                            g.DrawLine(pen, cx, cy - hgt, cx, cy + hgt);
                            break;
                        }
                        case "close":
                        {
                            // Each diagonal reaches L/2 divided by the square root of phi, about
                            // 0.39L, along each axis from the centre.
                            float p = (float)(L * 0.5f / Math.Sqrt(1.61803398875));
                            g.DrawLine(pen, cx - p, cy - p, cx + p, cy + p);
                            g.DrawLine(pen, cx + p, cy - p, cx - p, cy + p);
                            break;
                        }
                        // Window buttons scale from S rather than L; here each diagonal reaches
                        // about 0.25S per axis.
                        case "win-close": { float p = S * 0.5f / Phi * 0.8f; g.DrawLine(pen, cx - p, cy - p, cx + p, cy + p); g.DrawLine(pen, cx + p, cy - p, cx - p, cy + p); break; }
                        case "win-min":
                        {
                            // Line runs about 0.31S either side of the centre.
                            float half = S * 0.5f / Phi;
                            g.DrawLine(pen, cx - half, cy, cx + half, cy); break;
                        }
                        case "win-max":
                        {
                            // Square side is about 0.49S.
                            float eff = S / Phi * 0.8f;
                            RoundRect(g, pen, new RectangleF(cx - eff / 2, cy - eff / 2, eff, eff), od);
                            break;
                        }
                        case "win-restore":
                        {
                            // Two squares of equal size offset by off: the front one is drawn
                            // whole, moved down-left by off/2, the back one moved up-right by
                            // off/2.
                            float size = S / Phi * 0.7f, off = size / 2.61803398875f;
                            RoundRect(g, pen, new RectangleF(cx - size / 2f - off / 2f, cy - size / 2f + off / 2f, size, size), od);
                            float x0 = cx - size / 2f + off / 2f, y0 = cy - size / 2f - off / 2f;
                            using (GraphicsPath gp = new GraphicsPath())
                            {
                                // Only the back square's top and right edges are traced as an open
                                // path, the top starting off in from its left side and the right
                                // edge stopping off short of its bottom.
                                gp.AddLine(x0 + off, y0, x0 + size - od, y0);
                                gp.AddArc(x0 + size - od * 2, y0, od * 2, od * 2, 270, 90);
                                gp.AddLine(x0 + size, y0 + od, x0 + size, y0 + size - off);
                                g.DrawPath(pen, gp);
                            }
                            break;
                        }
                        case "folder":
                        {
                            // Body is L wide and L/phi tall; the tab is W/phi squared wide and
                            // H/phi cubed tall, and Top is the body's top edge, set so body and
                            // tab together are centred vertically.
                            float W = L * 1.0f, H = W / Phi;
                            float tabW = W / 2.61803398875f, tabH = H / 4.23606797749f;
                            float L0 = cx - W / 2f, Top = cy - (H + tabH) / 2f + tabH;
                            using (GraphicsPath gp = new GraphicsPath())
                            {
                                // The path runs clockwise from the tab's small od corner, across
                                // the tab, down a 45-degree step to the body top, then round the
                                // body's rr corners; CloseFigure adds the left edge.
                                gp.AddArc(L0, Top - tabH, od * 2, od * 2, 180, 90);
                                gp.AddLine(L0 + od, Top - tabH, L0 + tabW, Top - tabH);
                                gp.AddLine(L0 + tabW, Top - tabH, L0 + tabW + tabH, Top);
                                gp.AddLine(L0 + tabW + tabH, Top, L0 + W - rr, Top);
                                gp.AddArc(L0 + W - rr * 2, Top, rr * 2, rr * 2, 270, 90);
                                gp.AddArc(L0 + W - rr * 2, Top + H - rr * 2, rr * 2, rr * 2, 0, 90);
                                gp.AddArc(L0, Top + H - rr * 2, rr * 2, rr * 2, 90, 90);
                                gp.CloseFigure();
                                g.DrawPath(pen, gp);
                            }
                            break;
                        }
                        case "doc":
                        {
                            // Page is L tall and L/phi wide, with a corner cut of w0/phi squared.
                            float h = L, w0 = L / Phi, x0 = cx - w0 / 2f, y0 = cy - h / 2f;
                            float fld = w0 / 2.61803398875f;
                            using (GraphicsPath gp = new GraphicsPath())
                            {
                                gp.AddLine(x0 + od, y0, x0 + w0 - fld, y0);
                                // The dog-ear is a single diagonal across the top-right corner; no
                                // folded flap is drawn.
                                gp.AddLine(x0 + w0 - fld, y0, x0 + w0, y0 + fld);
                                gp.AddLine(x0 + w0, y0 + fld, x0 + w0, y0 + h - od);
                                gp.AddArc(x0 + w0 - od * 2, y0 + h - od * 2, od * 2, od * 2, 0, 90);
                                gp.AddArc(x0, y0 + h - od * 2, od * 2, od * 2, 90, 90);
                                gp.AddArc(x0, y0, od * 2, od * 2, 180, 90);
                                gp.CloseFigure();
                                g.DrawPath(pen, gp);
                                // Two text lines under the page's middle, the second shorter by
                                // phi and placed h/phi^4 * 1.4 below the first.
                                float lp = x0 + w0 * 0.25f, l1 = w0 * 0.5f;
                                g.DrawLine(pen, lp, y0 + h * 0.55f, lp + l1, y0 + h * 0.55f);
                                g.DrawLine(pen, lp, y0 + h * 0.55f + h / 6.854102f * 1.4f, lp + l1 / Phi, y0 + h * 0.55f + h / 6.854102f * 1.4f);
                            }
                            break;
                        }
                        case "download":
                        {
                            // The shaft starts at the content box's top and runs L/phi plus 0.08L
                            // down to the arrow tip yT.
                            float cyT = cy - L / 2f, h = L / Phi;
                            float yT = cyT + h + L * 0.08f;
                            g.DrawLine(pen, cx, cyT, cx, yT);
                            // Each barb is h/phi long, split equally over x and y for 45 degrees.
                            float k = (float)(h / Phi / Math.Sqrt(2));
                            g.DrawLine(pen, cx, yT, cx - k, yT - k);
                            g.DrawLine(pen, cx, yT, cx + k, yT - k);
                            float yT2 = cy + L / 2f, d = L / 4.23606797749f;
                            // Tray is an open-topped U spanning L, with sides L/phi cubed tall on
                            // the content box's bottom edge.
                            g.DrawLines(pen, new[] { new PointF(cx - L / 2f, yT2 - d), new PointF(cx - L / 2f, yT2), new PointF(cx + L / 2f, yT2), new PointF(cx + L / 2f, yT2 - d) });
                            break;
                        }
                        case "desktop":
                        {
                            // dy centres the monitor together with its neck height, so monitor and
                            // stand are balanced around cy.
                            float dW = L, dH = L / Phi, dx = cx - dW / 2f, dy = cy - (dH + dH / 4.23606797749f) / 2f;
                            RoundRect(g, pen, new RectangleF(dx, dy, dW, dH), rr);
                            float dd = dH / 4.23606797749f, ph = dW / 2.61803398875f;
                            g.DrawLine(pen, cx, dy + dH, cx, dy + dH + dd);
                            g.DrawLine(pen, cx - ph / 2f, dy + dH + dd, cx + ph / 2f, dy + dH + dd);
                            break;
                        }
                        case "drive":
                        {
                            float dW = L, dH = L / Phi, dx = cx - dW / 2f, dy = cy - dH / 2f;
                            RoundRect(g, pen, new RectangleF(dx, dy, dW, dH), rr);
                            // The divider sits dH/phi squared above the bottom edge.
                            float lineY = dy + dH - dH / 2.61803398875f;
                            // Inset by the pen width so the line's round caps stay clear of the
                            // side walls.
                            g.DrawLine(pen, dx + w, lineY, dx + dW - w, lineY);
                            float led = S * 0.09f;
                            // The dot is centred vertically in the band below the divider, toward
                            // the right end.
                            g.FillEllipse(fill, dx + dW - dW / 4.23606797749f - led / 2f, lineY + (dy + dH - lineY) / 2f - led / 2f, led, led);
                            break;
                        }
                        case "history":
                        {
                            float rr2 = L, x0 = cx - rr2 / 2f, y0 = cy - rr2 / 2f;
                            g.DrawEllipse(pen, x0, y0, rr2, rr2);
                            float rad = rr2 / 2f;
                            // The upward hand is rad divided by the square root of phi long, about
                            // 0.79 of the radius.
                            g.DrawLine(pen, cx, cy, cx, cy - rad / (float)Math.Sqrt(1.61803398875));
                            g.DrawLine(pen, cx, cy, cx + rad / Phi * 0.85f, cy + rad / Phi * 0.5f);
                            break;
                        }
                        case "sparkle":
                            // The large star is shifted 0.06S down and left; the small one, of
                            // radius L/2 / phi squared, is placed so its top and right tips touch
                            // the content box's top-right edges.
                            Star4(g, fill, cx - S * 0.06f, cy + S * 0.06f, L / 2f * 0.92f);
                            { float r2 = L / 2f / 2.61803398875f; Star4(g, fill, cx + L / 2f - r2, cy - L / 2f + r2, r2); }
                            break;
                        case "tag":
                        {
                            float w0 = L, h = L / Phi, x0 = cx - w0 / 2f, y0 = cy - h / 2f;
                            // A notch of h/2 makes the left point's two edges run at 45 degrees.
                            float notch = h / 2f;
                            using (GraphicsPath gp = new GraphicsPath())
                            {
                                gp.AddLine(x0, cy, x0 + notch, y0);
                                gp.AddLine(x0 + notch, y0, x0 + w0 - od, y0);
                                gp.AddArc(x0 + w0 - od * 2, y0, od * 2, od * 2, 270, 90);
                                gp.AddArc(x0 + w0 - od * 2, y0 + h - od * 2, od * 2, od * 2, 0, 90);
                                gp.AddLine(x0 + w0 - od, y0 + h, x0 + notch, y0 + h);
                                // CloseFigure draws the lower slanted edge back to the point at
                                // (x0, cy).
                                gp.CloseFigure();
                                g.DrawPath(pen, gp);
                                // Hole diameter is h/phi cubed * 1.6, placed just right of where
                                // the point's slopes meet the body.
                                float hD = h / 4.23606797749f * 1.6f;
                                g.DrawEllipse(pen, x0 + notch, cy - hD / 2f, hD, hD);
                            }
                            break;
                        }
                        case "star":
                        {
                            // Outer radius about 0.525L, inner radius R/phi squared.
                            float R = L / 2f * 1.05f, rI = R / 2.61803398875f;
                            PointF[] pts = new PointF[10];
                            for (int i2 = 0; i2 < 10; i2++)
                            {
                                // Ten vertices 36 degrees apart starting straight up, alternating
                                // outer and inner radius; the whole star is moved down by 0.03S.
                                double a = -Math.PI / 2 + i2 * Math.PI / 5;
                                float rr2 = (i2 % 2 == 0) ? R : rI;
                                pts[i2] = new PointF(cx + (float)Math.Cos(a) * rr2, cy + S * 0.03f + (float)Math.Sin(a) * rr2);
                            }
                            g.DrawPolygon(pen, pts);
                            break;
                        }
                        case "pin":
                        {
                            // The head circle of diameter L/phi sits at the top of the content
                            // box, and the needle drops cd/phi * 1.3 from its bottom.
                            float cd = L / Phi;
                            float ccx = cx - cd / 2f, ccy = cy - L / 2f;
                            g.DrawEllipse(pen, ccx, ccy, cd, cd);
                            g.DrawLine(pen, cx, ccy + cd, cx, ccy + cd + cd / Phi * 1.3f);
                            break;
                        }
                        case "home":
                        {
                            // Walls are 0.82L wide and W/phi tall; ridge is the wall top.
                            float W = L * 0.82f, wallH = W / Phi;
                            float bx = cx - W / 2f;
                            float ridge = cy - wallH / 2f + L * 0.16f;
                            // Roof runs from the content box's side edges to the apex at its top,
                            // with its ends a pen width below the wall tops.
                            g.DrawLines(pen, new[] { new PointF(cx - L / 2f, ridge + w), new PointF(cx, cy - L / 2f), new PointF(cx + L / 2f, ridge + w) });
                            // Walls are drawn open at the top, where the roof covers them.
                            g.DrawLines(pen, new[] { new PointF(bx, ridge), new PointF(bx, ridge + wallH), new PointF(bx + W, ridge + wallH), new PointF(bx + W, ridge) });
                            float doorW = W / 4.23606797749f * 1.4f;
                            // Door is W/phi cubed * 1.4 wide and wallH/phi squared tall, standing
                            // on the wall base.
                            g.DrawLines(pen, new[] { new PointF(cx - doorW / 2f, ridge + wallH), new PointF(cx - doorW / 2f, ridge + wallH - wallH / Phi), new PointF(cx + doorW / 2f, ridge + wallH - wallH / Phi), new PointF(cx + doorW / 2f, ridge + wallH) });
                            break;
                        }
                    }
                }
                finally { g.SmoothingMode = sm; g.PixelOffsetMode = po; }
                // Reached for every listed key, after the finally has restored the modes.
                return true;
            }
        }

        /// <summary>
        /// Arm length is s/phi squared * 1.1, split into k per axis. Moving the tip k/2 forward
        /// puts the arm ends k/2 behind the centre, so the chevron is centred on (cx, cy).
        /// </summary>
        private static void Chevron(Graphics g, Pen pen, float cx, float cy, float s, float dirDeg)
        {
            // At s=24 the arms are about 10.1 px long.
            float L = s / 2.61803398875f * 1.1f;
            double a = dirDeg * Math.PI / 180;
            float k = (float)(L / Math.Sqrt(2));
            PointF tip = new PointF(cx + (float)Math.Cos(a) * k / 2f, cy + (float)Math.Sin(a) * k / 2f);
            // The two arm offsets point back from the tip at 45 degrees on either side, rotated
            // into the direction a.
            PointF p1 = Rot(-k, -k, a), p2 = Rot(-k, k, a);
            g.DrawLines(pen, new[] { new PointF(tip.X + p1.X, tip.Y + p1.Y), tip, new PointF(tip.X + p2.X, tip.Y + p2.Y) });
        }

        /// <summary>
        /// Shaft of length L centred on (cx, cy) along the direction, with chevron barbs of length
        /// L/phi squared * 1.15 at its tip.
        /// </summary>
        private static void Arrow(Graphics g, Pen pen, float cx, float cy, float L, float dirDeg)
        {
            double a = dirDeg * Math.PI / 180;
            float h = L / 2f;
            PointF tip = new PointF(cx + (float)Math.Cos(a) * h, cy + (float)Math.Sin(a) * h);
            PointF tail = new PointF(cx - (float)Math.Cos(a) * h, cy - (float)Math.Sin(a) * h);
            g.DrawLine(pen, tail, tip);
            float k = (float)(L / 2.61803398875f * 1.15f / Math.Sqrt(2));
            PointF p1 = Rot(-k, -k, a), p2 = Rot(-k, k, a);
            g.DrawLines(pen, new[] { new PointF(tip.X + p1.X, tip.Y + p1.Y), tip, new PointF(tip.X + p2.X, tip.Y + p2.Y) });
        }

        /// <summary>
        /// Standard rotation by a radians; because screen y points down, a positive angle turns
        /// clockwise on screen.
        /// </summary>
        private static PointF Rot(float x, float y, double a)
        {
            return new PointF((float)(x * Math.Cos(a) - y * Math.Sin(a)), (float)(x * Math.Sin(a) + y * Math.Cos(a)));
        }

        private static void RoundRect(Graphics g, Pen pen, RectangleF rc, float radius)
        {
            using (GraphicsPath gp = new GraphicsPath())
            {
                // The radius is doubled to an arc diameter and held between 0.5 and the
                // rectangle's shorter side, so opposite corner arcs never overlap past the
                // rectangle.
                float rr = Math.Max(0.5f, Math.Min(radius * 2, Math.Min(rc.Width, rc.Height)));
                gp.AddArc(rc.X, rc.Y, rr, rr, 180, 90);
                gp.AddArc(rc.Right - rr, rc.Y, rr, rr, 270, 90);
                gp.AddArc(rc.Right - rr, rc.Bottom - rr, rr, rr, 0, 90);
                gp.AddArc(rc.X, rc.Bottom - rr, rr, rr, 90, 90);
                gp.CloseFigure();
                g.DrawPath(pen, gp);
            }
        }

        private static void Star4(Graphics g, Brush brush, float cx, float cy, float r)
        {
            // Eight vertices alternate between the four tips at distance r and four inner points
            // on the diagonals at r/phi cubed from the centre, giving a concave four-point star.
            float k = r / 4.23606797749f;
            PointF[] p =
            {
                new PointF(cx, cy - r), new PointF(cx + k, cy - k), new PointF(cx + r, cy),
                new PointF(cx + k, cy + k), new PointF(cx, cy + r), new PointF(cx - k, cy + k),
                new PointF(cx - r, cy), new PointF(cx - k, cy - k)
            };
            g.FillPolygon(brush, p);
        }

        // ── 设计图板（验收用）：两套属主色 × 三档渲染尺寸(16/24/48) ──
        public static Bitmap RenderSheet()
        {
            // With the current 29 keys this gives 5 rows, panels 431 px tall, and an 822 by 862
            // bitmap.
            List<string> keys = new List<string>(Keys);
            int[] sizes = new int[] { 16, 24, 48 };
            int per = 6;
            int rowH = 82;
            int rows = (keys.Count + per - 1) / per;
            int panelH = rows * rowH + 21;
            int W = per * 130 + 42;
            int H = panelH * 2;
            // The caller owns the returned bitmap and must dispose of it.
            Bitmap bmp = new Bitmap(W, H, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font cap = new Font("Microsoft YaHei UI", 8f))
            {
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                for (int panel = 0; panel < 2; panel++)
                {
                    // Panel 0 is light, panel 1 dark, stacked vertically.
                    bool dark = panel == 1;
                    int y0 = panel * panelH;
                    using (SolidBrush bg = new SolidBrush(dark ? Color.FromArgb(30, 31, 34) : Color.White))
                        g.FillRectangle(bg, 0, y0, W, panelH);
                    Color iconColor = dark ? Color.FromArgb(0xDC, 0xDE, 0xE2) : Color.FromArgb(0x3E, 0x40, 0x46);
                    Color capColor = dark ? Color.FromArgb(0x82, 0x84, 0x8A) : Color.FromArgb(0x96, 0x98, 0x9E);
                    for (int i = 0; i < keys.Count; i++)
                    {
                        int col = i % per, row = i / per;
                        // Each key gets a cell 130 px wide and 82 px tall, inset 21 px left and 13
                        // px from the panel top.
                        int x0 = 21 + col * 130, y = y0 + 13 + row * rowH;
                        float x = x0;
                        foreach (int sz in sizes)
                        {
                            // Icons are bottom-aligned at y+48 so all three sizes share a
                            // baseline; widths plus gaps, 16+13+24+13+48, total 114 and fit the
                            // 130 px cell.
                            TryDraw(g, keys[i], new RectangleF(x, y + 48 - sz, sz, sz), iconColor, 1.6f);
                            x += sz + 13;
                        }
                        // The caption goes 7 px below the shared icon baseline.
                        TextRenderer.DrawText(g, keys[i], cap, new Point(x0, y + 55), capColor);
                    }
                }
                // Returning inside the using blocks disposes the Graphics and font before the
                // caller receives the bitmap.
                return bmp;
            }
        }
    }
}
