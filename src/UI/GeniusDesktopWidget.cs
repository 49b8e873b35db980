/*
 * Paints the clock-and-weather card and small shared chrome (title rows with a round add button,
 * hairline dividers, footer links) onto a supplied Graphics for the desktop widget. Each painter
 * takes a target rectangle, derives every position from fixed offsets inside it, and creates and
 * disposes its own fonts, brushes and paths per call. The interactive painters also append a
 * rectangle and an action string to the shared _hits list while drawing, so the clickable areas
 * are rebuilt on every paint. Weather content comes from the static GeniusWeatherService state,
 * read once per paint.
 */
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

internal sealed partial class GeniusDesktopWidget : Form
{
    /// <summary>
    /// The card has two bands split at splitY. The top left holds the date chip, clock and lunar
    /// line, and the top right holds the weather summary. The bottom band holds either a location
    /// note or the weather hint. A single DateTime.Now snapshot feeds the clock, date, lunar text
    /// and hint, so they cannot disagree within one paint.
    /// </summary>
    private void DrawClockWeather(Graphics g, Rectangle rect)
    {
        var now = DateTime.Now;
        using var primary = new SolidBrush(Color.White);
        using var section = new SolidBrush(Color.FromArgb(230, 255, 255, 255));
        using var muted = new SolidBrush(Color.FromArgb(170, 255, 255, 255));
        using var left = GeniusDraw.Left(true);
        using var right = GeniusDraw.Right();
        using var center = GeniusDraw.Center();

        // The top band is a fixed 130 px tall regardless of rect height, so a rect shorter than
        // 130 px leaves the lower band with a negative height.
        var splitY = rect.Y + 130;

        using (var dateFont = ZenithFontManager.Create(8.5f, FontStyle.Bold))
        using (var weekFont = ZenithFontManager.Create(9.5f, FontStyle.Bold))
        {
            var weekday = Weekday(now);
            var chip = g.MeasureString(weekday, dateFont);
            // The chip width is the measured weekday text plus 14 px padding. The month/day text
            // then starts 8 px to the right of the chip's right edge.
            var weekRect = new Rectangle(rect.X + 18, rect.Y + 16, (int)chip.Width + 14, 20);
            using (var path = ZenithGlassRenderer.CreateCapsulePath(weekRect))
            using (var brush = new LinearGradientBrush(new Rectangle(weekRect.X - 1, weekRect.Y - 1, weekRect.Width + 2, weekRect.Height + 2), GeniusDraw.Mix(Accent, Color.White, 0.15f), AccentStrong, 0f))
                g.FillPath(brush, path);
            g.DrawString(weekday, dateFont, primary, weekRect, center);
            g.DrawString($"{now:M月d日}", weekFont, section, new Rectangle(weekRect.Right + 8, weekRect.Y - 1, 120, 22), left);
        }

        using (var bigClock = ZenithFontManager.CreateNumeric(38f, FontStyle.Bold))
        using (var tinyClock = ZenithFontManager.CreateNumeric(17f, FontStyle.Bold))
        {
            var timeText = now.ToString("HH:mm");
            float cx = rect.X + 19;
            var cy = rect.Y + 40;
            // The shadow is the same string drawn first at a (+1, +2) offset in low-alpha black,
            // so the white text painted next sits on top of it.
            using (var shadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
                g.DrawString(timeText, bigClock, shadow, cx + 1f, cy + 2f, StringFormat.GenericTypographic);
            g.DrawString(timeText, bigClock, primary, cx, cy, StringFormat.GenericTypographic);
            // GenericTypographic is used for both drawing and measuring, which keeps the measured
            // width free of the default padding. Because of that, the seconds can sit exactly 5 px
            // after the last minute digit.
            var mainWidth = g.MeasureString(timeText, bigClock, PointF.Empty, StringFormat.GenericTypographic).Width;
            // Shifting down by the difference in ascents puts both fonts on one baseline. For
            // example, at 96 dpi with an ascent/em ratio of 0.9, the 38 pt font gives 45.6 px and
            // the 17 pt font gives 20.4 px, so the seconds start 25.2 px below cy.
            var ssY = cy + Ascent(g, bigClock) - Ascent(g, tinyClock);
            using var second = new SolidBrush(Color.FromArgb(235, GeniusDraw.Mix(Accent, Color.White, 0.55f)));
            g.DrawString(now.ToString("ss"), tinyClock, second, cx + mainWidth + 5f, ssY, StringFormat.GenericTypographic);
        }

        using (var lunarFont = ZenithFontManager.Create(8.8f))
        {
            var lunarText = LunarText(now);
            using var dotBrush = new SolidBrush(Color.FromArgb(200, GeniusDraw.Mix(Accent, Color.White, 0.3f)));
            // The 5 px dot at y+111 sits beside the vertical middle of the 20 px lunar text row,
            // which starts at y+103.
            var dot = new Rectangle(rect.X + 19, rect.Y + 111, 5, 5);
            g.FillEllipse(dotBrush, dot);
            g.DrawString(lunarText, lunarFont, muted, new Rectangle(rect.X + 29, rect.Y + 103, 160, 20), left);
        }

        var divideX = rect.X + 196;
        // The vertical divider runs from y+18 for splitY−rect.Y−30 = 100 px. Its blend fades from
        // transparent to alpha 70 at the midpoint and back to transparent.
        using (var divide = new LinearGradientBrush(new Rectangle(divideX, rect.Y + 18, 1, splitY - rect.Y - 30), Color.FromArgb(0, 255, 255, 255), Color.FromArgb(70, 255, 255, 255), 90f))
        {
            divide.InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(0, 255, 255, 255), Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)],
                Positions = [0f, 0.5f, 1f]
            };
            g.FillRectangle(divide, divideX, rect.Y + 18, 1, splitY - rect.Y - 30);
        }

        DrawHairline(g, rect, splitY);

        // The lower band starts 5 px below the hairline and keeps 12 px side margins. It is both
        // the location-note area and the hint area.
        var cityArea = new Rectangle(rect.X + 12, splitY + 5, rect.Width - 24, rect.Bottom - splitY - 10);
        var snap = GeniusWeatherService.Current;

        // The right-hand weather panel starts 12 px past the divider and stops 14 px short of the
        // card's right edge. For a 420 px wide card that gives a width of 198 px and a height of
        // 112 px.
        var changeCity = new Rectangle(divideX + 12, rect.Y + 12, rect.Right - divideX - 26, splitY - rect.Y - 18);
        // Both weather rectangles are registered before the snapshot is checked. The early return
        // in the no-data branch therefore still leaves them clickable.
        _hits.Add((changeCity, "weather"));
        _hits.Add((cityArea, "weather"));

        using var hintFont = ZenithFontManager.Create(8.8f);

        if (snap == null)
        {
            DrawWeatherIcon(g, new RectangleF(changeCity.X + (changeCity.Width - 56) / 2f, changeCity.Y + 8, 56, 48), "partly", true);
            using var askFont = ZenithFontManager.Create(8.8f, FontStyle.Bold);
            // A non-empty LastError is taken to mean location failed, so the panel asks the user
            // to pick a city instead of showing the loading text.
            var unLocated = !string.IsNullOrEmpty(GeniusWeatherService.LastError);
            var ask = unLocated ? "点这里选城市" : "天气加载中…";
            g.DrawString(ask, askFont, section, new Rectangle(changeCity.X, changeCity.Y + 64, changeCity.Width, 20), center);

            // The untrusted-location note is checked first and overrides the plain failure note.
            // When neither applies, the empty string suppresses the note row entirely.
            var note = GeniusWeatherService.LocationUntrusted
                ? "定位到「" + GeniusWeatherService.IpGuessCity + "」，和本机时区不符，可能开了代理"
                : unLocated ? "没能自动定位，选一下所在城市就好" : "";
            if (note.Length > 0)
            {
                using var noteFormat = GeniusDraw.Left(true);
                noteFormat.Trimming = StringTrimming.EllipsisCharacter;
                noteFormat.FormatFlags |= StringFormatFlags.NoWrap;
                GeniusIcons.Draw(g, "location", new RectangleF(cityArea.X + 6, cityArea.Y + 5, 12, 13), Color.FromArgb(200, 255, 255, 255), 1.5f);
                g.DrawString(note, hintFont, muted, new Rectangle(cityArea.X + 24, cityArea.Y, cityArea.Width - 28, cityArea.Height), noteFormat);
            }
            return;
        }

        // The icon kind is computed once here and reused below as the hint icon when the hint kind
        // has no mapping of its own.
        var iconKind = GeniusWeatherService.IconKind(snap.WeatherCode);
        DrawWeatherIcon(g, new RectangleF(changeCity.X - 2, changeCity.Y + 4, 54, 46), iconKind, snap.IsDay);

        // Math.Round defaults to banker's rounding, so 22.5 shows as 22° and 23.5 shows as 24°.
        using (var tempFont = ZenithFontManager.CreateNumeric(26f, FontStyle.Bold))
            g.DrawString($"{Math.Round(snap.TemperatureC):0}°", tempFont, primary, new Rectangle(changeCity.X + 46, changeCity.Y + 2, changeCity.Width - 46, 46), right);

        using (var cityFont = ZenithFontManager.Create(9.5f, FontStyle.Bold))
        using (var condFont = ZenithFontManager.Create(8.8f))
        {
            g.DrawString(snap.City, cityFont, section, new Rectangle(changeCity.X, changeCity.Y + 56, changeCity.Width, 20), right);
            // The condition text shares the city row, but its box is narrowed by the measured city
            // width plus 4 px. Right-aligning it places the condition just left of the city name.
            g.DrawString(snap.ConditionText, condFont, muted, new Rectangle(changeCity.X, changeCity.Y + 56, changeCity.Width - (int)g.MeasureString(snap.City, cityFont).Width - 4, 20), right);
        }

        if (snap.Aqi is { } aqi)
        {
            // The chip colour is picked by band: up to 50, up to 100, up to 150, and anything
            // higher. For example, an AQI of 120 falls in the third band and gets the orange tone.
            var aqiColor = aqi <= 50 ? Color.FromArgb(52, 211, 153)
                : aqi <= 100 ? Color.FromArgb(250, 204, 21)
                : aqi <= 150 ? Color.FromArgb(251, 146, 60)
                : Color.FromArgb(248, 113, 113);
            using var aqiFont = ZenithFontManager.Create(8.2f, FontStyle.Bold);
            var aqiText = snap.AqiText;
            var aqiSize = g.MeasureString(aqiText, aqiFont);
            // The capsule is sized to the text plus 20 px and right-aligned to the panel. The 6 px
            // dot sits 8 px in, and the text is centred in the remainder that starts 16 px in.
            var aqiRect = new Rectangle(changeCity.Right - (int)aqiSize.Width - 20, changeCity.Y + 84, (int)aqiSize.Width + 20, 20);
            using (var aqiPath = ZenithGlassRenderer.CreateCapsulePath(aqiRect))
            using (var aqiFill = new SolidBrush(Color.FromArgb(46, aqiColor)))
            using (var aqiPen = new Pen(Color.FromArgb(120, aqiColor)))
            {
                g.FillPath(aqiFill, aqiPath);
                g.DrawPath(aqiPen, aqiPath);
            }
            using (var aqiDot = new SolidBrush(aqiColor))
                g.FillEllipse(aqiDot, aqiRect.X + 8, aqiRect.Y + 7, 6, 6);
            g.DrawString(aqiText, aqiFont, primary, new Rectangle(aqiRect.X + 16, aqiRect.Y, aqiRect.Width - 18, aqiRect.Height), center);
        }

        // An empty hint string skips the whole lower band, leaving it blank apart from its hit
        // region.
        var (hint, hintKind) = snap.GetHint(now);
        if (hint.Length > 0)
        {
            // Only the four listed kinds count as strong. They get a tinted rounded backdrop, bold
            // text and accent-mixed text colour; every other kind is drawn in plain
            // semi-transparent white.
            var strong = hintKind is "rain" or "snow" or "cold" or "hot";
            var accent = hintKind switch
            {
                "rain" => Color.FromArgb(125, 211, 252),
                "snow" => Color.FromArgb(224, 242, 254),
                "cold" => Color.FromArgb(147, 197, 253),
                "hot" => Color.FromArgb(253, 186, 116),
                _ => Color.White
            };
            if (strong)
                using (var bar = ZenithGlassRenderer.CreateRoundedPath(cityArea, 10))
                using (var barFill = new SolidBrush(Color.FromArgb(34, accent)))
                    g.FillPath(barFill, bar);

            var hintIcon = hintKind switch { "rain" => "rain", "snow" => "snow", "cold" => "cloud", "hot" => "sun", _ => iconKind };
            // A "hot" hint always draws the daytime sun, even at night. Other hints follow the
            // snapshot's day flag, so they can show a moon.
            DrawWeatherIcon(g, new RectangleF(cityArea.X + 4, cityArea.Y + 2, 22, 19), hintIcon, hintKind == "hot" || snap.IsDay);

            using var hintText = GeniusDraw.Left(true);
            hintText.Trimming = StringTrimming.EllipsisCharacter;
            hintText.FormatFlags |= StringFormatFlags.NoWrap;
            using var hintFontBold = ZenithFontManager.Create(8.8f, strong ? FontStyle.Bold : FontStyle.Regular);
            using var hintBrush = new SolidBrush(strong ? Color.FromArgb(245, GeniusDraw.Mix(accent, Color.White, 0.55f)) : Color.FromArgb(200, 255, 255, 255));
            g.DrawString(hint, hintFontBold, hintBrush, new Rectangle(cityArea.X + 30, cityArea.Y, cityArea.Width - 34, cityArea.Height), hintText);
        }
    }

    /// <summary>
    /// Converts the font's design-unit cell ascent to device pixels. Points become pixels through
    /// DpiY/72, and the result is scaled by ascent/em height. A 38 pt font at 96 dpi has a 50.67 px
    /// em.
    /// </summary>
    private static float Ascent(Graphics g, Font font)
    {
        var family = font.FontFamily;
        return font.SizeInPoints * g.DpiY / 72f * family.GetCellAscent(font.Style) / family.GetEmHeight(font.Style);
    }

    /// <summary>
    /// Draws the icon inside the square side = min(width, height) of r. "sun" draws only a disc.
    /// "partly" draws a smaller disc at the top left, then falls through to the cloud. Every other
    /// kind, including unrecognised ones, draws a cloud, and the switch adds drops, flakes, a bolt
    /// or fog bands.
    /// </summary>
    private static void DrawWeatherIcon(Graphics g, RectangleF r, string kind, bool isDay)
    {
        var side = Math.Min(r.Width, r.Height);

        if (kind is "sun" or "partly")
        {
            // With a 56×48 box, side is 48, so the lone sun is 37.44 px and centred. The
            // partly-cloudy sun is 29.76 px, offset 8% from the left.
            var size = kind == "sun" ? side * 0.78f : side * 0.62f;
            var sunRect = new RectangleF(kind == "sun" ? r.X + (r.Width - size) / 2f : r.X + r.Width * 0.08f,
                kind == "sun" ? r.Y + (r.Height - size) / 2f : r.Y + r.Height * 0.02f, size, size);
            if (isDay)
            {
                using (var glow = new SolidBrush(Color.FromArgb(70, 253, 224, 71)))
                    g.FillEllipse(glow, sunRect.X - 3, sunRect.Y - 3, sunRect.Width + 6, sunRect.Height + 6);
                using var gold = new LinearGradientBrush(sunRect, Color.FromArgb(254, 240, 138), Color.FromArgb(251, 146, 60), 45f);
                g.FillEllipse(gold, sunRect);
            }
            else
            {
                // At night the disc becomes a moon. A dark ellipse is laid over its upper right,
                // offset 32% across and 10% up, to cut a crescent shape.
                using var moon = new LinearGradientBrush(sunRect, Color.FromArgb(254, 249, 195), Color.FromArgb(203, 213, 225), 45f);
                g.FillEllipse(moon, sunRect);
                using var shade = new SolidBrush(Color.FromArgb(150, 82, 98, 140));
                g.FillEllipse(shade, sunRect.X + sunRect.Width * 0.32f, sunRect.Y - sunRect.Height * 0.10f, sunRect.Width * 0.8f, sunRect.Height * 0.8f);
            }
            if (kind == "sun") return;
        }

        // The cloud is right-aligned with a 2% margin. For "partly" it is narrower and sits lower,
        // at 40% of the height, so the sun behind it stays visible.
        var cloudW = r.Width * (kind == "partly" ? 0.78f : 0.9f);
        var cloudH = r.Height * 0.52f;
        var cloudX = r.X + r.Width - cloudW - r.Width * 0.02f;
        var cloudY = r.Y + r.Height * (kind == "partly" ? 0.40f : 0.22f);
        using (var cloud = new GraphicsPath())
        {
            // Three overlapping ellipses form the puffs, and the rectangle fills the flat base
            // between them. They are painted together as one region with one gradient.
            cloud.AddEllipse(cloudX, cloudY + cloudH * 0.35f, cloudW * 0.42f, cloudH * 0.65f);
            cloud.AddEllipse(cloudX + cloudW * 0.20f, cloudY, cloudW * 0.50f, cloudH * 0.90f);
            cloud.AddEllipse(cloudX + cloudW * 0.50f, cloudY + cloudH * 0.22f, cloudW * 0.48f, cloudH * 0.78f);
            cloud.AddRectangle(new RectangleF(cloudX + cloudW * 0.18f, cloudY + cloudH * 0.55f, cloudW * 0.62f, cloudH * 0.45f));
            using var region = new Region(cloud);
            using var fill = new LinearGradientBrush(new RectangleF(cloudX, cloudY - 1, cloudW, cloudH + 2), Color.White, kind is "thunder" or "rain" ? Color.FromArgb(203, 213, 225) : Color.FromArgb(226, 232, 240), 90f);
            g.FillRegion(fill, region);
        }

        // All precipitation marks start 3 px below the cloud's bottom edge.
        var bottom = cloudY + cloudH + 3;
        switch (kind)
        {
            case "rain":
                using (var drop = new Pen(Color.FromArgb(125, 211, 252), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    for (var i = 0; i < 3; i++)
                    {
                        // The three marks fall at 30%, 50% and 70% of the cloud width. Each
                        // raindrop slants 3 px left over its 8 px length.
                        var x = cloudX + cloudW * (0.30f + i * 0.20f);
                        g.DrawLine(drop, x, bottom, x - 3, bottom + 8);
                    }
                break;
            case "snow":
                using (var flake = new SolidBrush(Color.White))
                    for (var i = 0; i < 3; i++)
                    {
                        var x = cloudX + cloudW * (0.30f + i * 0.20f);
                        g.FillEllipse(flake, x - 2.5f, bottom + 1, 5f, 5f);
                    }
                break;
            case "thunder":
                using (var bolt = new SolidBrush(Color.FromArgb(253, 224, 71)))
                {
                    var bx = cloudX + cloudW * 0.48f;
                    // The six points form a zigzag bolt centred near 48% of the cloud width,
                    // reaching 14 px below the cloud.
                    g.FillPolygon(bolt, [new PointF(bx + 2, bottom - 2), new PointF(bx - 5, bottom + 7), new PointF(bx, bottom + 7), new PointF(bx - 3, bottom + 14), new PointF(bx + 6, bottom + 4), new PointF(bx + 1, bottom + 4)]);
                }
                break;
            case "fog":
                using (var band = new Pen(Color.FromArgb(220, 255, 255, 255), 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    // The second fog band is shorter and drawn 6 px lower, so the bands taper
                    // downward.
                    g.DrawLine(band, cloudX + cloudW * 0.15f, bottom + 1, cloudX + cloudW * 0.85f, bottom + 1);
                    g.DrawLine(band, cloudX + cloudW * 0.25f, bottom + 7, cloudX + cloudW * 0.75f, bottom + 7);
                }
                break;
        }
    }

    /// <summary>
    /// Title and subtitle text is ellipsis-trimmed on one line. The add button's rectangle is
    /// registered under addAction, so clicks reach whichever action the caller passes.
    /// </summary>
    private void DrawTitleBlock(Graphics g, Rectangle rect, int x, string title, string subtitle, string addAction)
    {
        using (var titleFont = ZenithFontManager.Create(12f, FontStyle.Bold))
        using (var subFont = ZenithFontManager.Create(8.6f))
        using (var left = GeniusDraw.Left(true))
        using (var primary = new SolidBrush(Color.White))
        using (var secondary = new SolidBrush(Color.FromArgb(185, 255, 255, 255)))
        {
            left.Trimming = StringTrimming.EllipsisCharacter;
            left.FormatFlags |= StringFormatFlags.NoWrap;
            // The text width stops 56 px before the right edge, clearing the 28 px button plus
            // margins. For rect.Right 400 and x 20, the text ends at 344 and the button starts at
            // 356.
            var textW = rect.Right - 56 - x;
            g.DrawString(title, titleFont, primary, new Rectangle(x, rect.Y + 13, textW, 24), left);
            g.DrawString(subtitle, subFont, secondary, new Rectangle(x, rect.Y + 36, textW, 18), left);
        }

        var addRect = new Rectangle(rect.Right - 16 - 28, rect.Y + 17, 28, 28);
        // Hover adds a 3 px halo and lightens the gradient's start colour from 12% to 28% white.
        var hover = IsHover(addRect);
        if (hover)
            using (var halo = new SolidBrush(Color.FromArgb(70, Accent)))
                g.FillEllipse(halo, Rectangle.Inflate(addRect, 3, 3));
        using (var brush = new LinearGradientBrush(new Rectangle(addRect.X - 1, addRect.Y - 1, addRect.Width + 2, addRect.Height + 2), GeniusDraw.Mix(Accent, Color.White, hover ? 0.28f : 0.12f), AccentStrong, 60f))
            g.FillEllipse(brush, addRect);
        using (var sheen = new LinearGradientBrush(new Rectangle(addRect.X, addRect.Y, addRect.Width, addRect.Height / 2 + 1), Color.FromArgb(80, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            g.FillEllipse(sheen, new Rectangle(addRect.X + 3, addRect.Y + 2, addRect.Width - 6, addRect.Height / 2));
        using (var pen = new Pen(Color.FromArgb(150, 255, 255, 255), 1f))
            g.DrawEllipse(pen, addRect);
        GeniusIcons.Draw(g, "plus", new RectangleF(addRect.X + 9, addRect.Y + 9, 10f, 10f), Color.White, 2f);
        _hits.Add((addRect, addAction));
    }

    private static void DrawHairline(Graphics g, Rectangle rect, int y)
    {
        // The blend fades in over the first 15%, holds at alpha 60 and fades out over the last
        // 15%. The two Transparent colours passed to the constructor are replaced by it.
        using var line = new LinearGradientBrush(new Rectangle(rect.X + 16, y, rect.Width - 32, 1), Color.Transparent, Color.Transparent, 0f)
        {
            InterpolationColors = new ColorBlend
            {
                Colors = [Color.FromArgb(0, 255, 255, 255), Color.FromArgb(60, 255, 255, 255), Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255)],
                Positions = [0f, 0.15f, 0.85f, 1f]
            }
        };
        g.FillRectangle(line, rect.X + 16, y, rect.Width - 32, 1);
    }

    private void DrawFooterLink(Graphics g, Rectangle rect, string action, string text = "查看全部")
    {
        // The link box is 84×20, anchored 100 px from the right and 28 px from the bottom, so it
        // ends 16 px inside the card.
        var link = new Rectangle(rect.Right - 100, rect.Bottom - 28, 84, 20);
        var hover = IsHover(link);
        using var font = ZenithFontManager.Create(8.6f, FontStyle.Bold);
        using var center = GeniusDraw.Right();
        var color = hover ? Color.White : Color.FromArgb(200, 255, 255, 255);
        using var brush = new SolidBrush(color);
        // The text is right-aligned within the box minus 12 px, which leaves room for the chevron
        // drawn 8 px from the link's right edge in the same hover colour.
        g.DrawString(text, font, brush, new Rectangle(link.X, link.Y, link.Width - 12, link.Height), center);
        GeniusIcons.Draw(g, "chevron-right", new RectangleF(link.Right - 8, link.Y + 6, 6, 9), color, 1.6f);
        _hits.Add((link, action));
    }
}
