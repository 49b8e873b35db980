/*
 * Measures and paints a notice island in one of two shapes. Measure turns a NoticeModel and a
 * scale into a Layout of client-area rectangles. Draw paints the same model from that Layout, so
 * both calls need the same model, because Draw matches buttons and chips to the model by index.
 * Text sizes come from a shared font cache keyed by scaled pixel size and weight.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI.NoticeIsland;

/// <summary>
/// 通知岛的量尺寸与绘制（胶囊 / 卡片）。
///
/// 胶囊：高 44、圆角 22，宽随内容在 233‒610 之间；卡片（有统计行）：宽 440、圆角 21，高随内容。
/// 所有尺寸乘以 scale（DPI / 96）。
/// </summary>
internal static class NoticeIslandRenderer
{
    public static readonly Color Fill = Color.FromArgb(28, 28, 30);
    private static readonly Color Hairline = Color.FromArgb(30, 255, 255, 255);
    private static readonly Color Ink = Color.FromArgb(245, 245, 247);
    private static readonly Color Sec = Color.FromArgb(161, 161, 166);
    private static readonly Color OnAccent = Color.FromArgb(29, 29, 31);

    /// <summary>
    /// These are unscaled sizes at 96 DPI; Measure multiplies each one by scale.
    /// </summary>
    private const int PillH = 44, PillMinW = 233, PillMaxW = 610, CardW = 440, CardRadius = 21;
    private const TextFormatFlags Line = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    /// <summary>绿：成功 / 进行中；黄：普通；红：出错。</summary>
    public static Color KindColor(NoticeKind kind) => kind switch
    {
        NoticeKind.Error => Color.FromArgb(255, 69, 58),
        NoticeKind.Info => Color.FromArgb(255, 204, 0),
        _ => Color.FromArgb(48, 209, 88),
    };

    /// <summary>量好的尺寸和各块的位置（岛窗口的客户区坐标）。</summary>
    internal sealed class Layout
    {
        public int W, H, Radius;
        public bool Card;
        public double Scale = 1;
        public Rectangle Icon, Title, Sub;
        public readonly List<Rectangle> Buttons = new();
        public readonly List<Rectangle> Chips = new();
    }

    /// <summary>
    /// Shared by every Measure and Draw call; each font is created once per key and then reused.
    /// </summary>
    private static readonly Dictionary<(float, bool), Font> _fonts = new();

    /// <summary>按像素取字体，量出来的宽度不随屏幕 DPI 再放大一次。</summary>
    private static Font F(float px, bool bold, double scale)
    {
        // The key holds the already-scaled size, so the same px at scale 1 and at scale 1.5 gives
        // two separate fonts.
        var key = ((float)(px * scale), bold);
        if (!_fonts.TryGetValue(key, out var f))
        {
            // The basis font is used only for its family; it is disposed right away, and the
            // cached font is built in pixels.
            using var basis = ZenithFontManager.Create(9f, bold ? FontStyle.Bold : FontStyle.Regular);
            f = new Font(basis.FontFamily, key.Item1, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            _fonts[key] = f;
        }
        return f;
    }

    /// <summary>
    /// An empty string measures as zero without calling MeasureText, which lets an empty subtitle
    /// drop out of the pill width.
    /// </summary>
    private static int TextW(string s, Font f) => s.Length == 0 ? 0 : TextRenderer.MeasureText(s, f, Size.Empty, Line).Width;

    private static Font TitleFont(NoticeModel m, double s) => F(m.IsCard ? 15f : 13f, true, s);
    private static Font SubFont(double s) => F(12f, false, s);
    private static Font ButtonFont(double s) => F(12f, true, s);

    public static Layout Measure(NoticeModel m, double scale = 1)
    {
        int S(double v) => (int)Math.Round(v * scale);
        var l = new Layout { Scale = scale, Card = m.IsCard };
        var sub = m.DisplaySub;
        var btnW = new List<int>();
        // Each button is its text width plus 24 (scaled) of padding.
        foreach (var b in m.Buttons) btnW.Add(TextW(b.Text, ButtonFont(scale)) + S(24));

        if (!l.Card)
        {
            // 胶囊：图标 | 标题 副标题 | 按钮
            l.H = S(PillH);
            l.Radius = l.H / 2;
            int titleW = TextW(m.Title, TitleFont(m, scale));
            int subW = TextW(sub, SubFont(scale));
            int buttonsW = 0;
            foreach (var w in btnW) buttonsW += w;
            // With buttons, the block adds 6 between buttons, 14 before the first and 8 after the
            // last; with no buttons it is just a 20 margin.
            if (btnW.Count > 0) buttonsW += S(6) * (btnW.Count - 1) + S(14) + S(8);
            else buttonsW = S(20);
            // Example at scale 1: a title of 100, no subtitle and no buttons gives 46 + 100 + 20 =
            // 166, which the clamp raises to 233.
            int want = S(46) + titleW + (subW > 0 ? S(10) + subW : 0) + buttonsW;
            l.W = Math.Clamp(want, S(PillMinW), S(PillMaxW));

            l.Icon = new Rectangle(S(8), S(8), S(28), S(28));
            int textLeft = S(46), textRight = l.W - buttonsW;
            // When the width hits the 610 cap, the title is cut to the room left between the icon
            // column and the buttons.
            int tw = Math.Min(titleW, Math.Max(0, textRight - textLeft));
            l.Title = new Rectangle(textLeft, 0, tw, l.H);
            int subLeft = textLeft + tw + S(10);
            // 副标题放得下 40 像素以上才显示
            l.Sub = subW > 0 && textRight - subLeft >= S(40) ? new Rectangle(subLeft, 0, Math.Min(subW, textRight - subLeft), l.H) : Rectangle.Empty;
            int x = l.W - S(8);
            // Buttons are placed from the right edge leftward, and Insert(0) keeps Layout.Buttons
            // in the same order as m.Buttons.
            for (int i = btnW.Count - 1; i >= 0; i--)
            {
                x -= btnW[i];
                l.Buttons.Insert(0, new Rectangle(x, S(8), btnW[i], S(28)));
                x -= S(6);
            }
            return l;
        }

        // 卡片：图标 + 标题 / 副标题，下面一行统计，再下面按钮靠右
        l.W = S(CardW);
        l.Radius = S(CardRadius);
        l.Icon = new Rectangle(S(16), S(16), S(32), S(32));
        l.Title = new Rectangle(S(60), S(15), l.W - S(76), S(20));
        l.Sub = sub.Length > 0 ? new Rectangle(S(60), S(37), l.W - S(76), S(18)) : Rectangle.Empty;
        int cx = S(16), cy = S(66);
        // The card branch reads Stats with the null-forgiving operator, so a model measured as a
        // card needs non-null Stats.
        foreach (var (name, count) in m.Stats!)
        {
            int w = TextW(name + " " + count, SubFont(scale)) + S(20);
            // 一行放不下就换行
            if (cx > S(16) && cx + w > l.W - S(16)) { cx = S(16); cy += S(30); }
            l.Chips.Add(new Rectangle(cx, cy, w, S(24)));
            cx += w + S(6);
        }
        // y starts below the last chip row; with no stats it is still 66 + 24.
        int y = cy + S(24);
        if (btnW.Count > 0)
        {
            y += S(12);
            int x = l.W - S(16);
            for (int i = btnW.Count - 1; i >= 0; i--)
            {
                x -= btnW[i];
                l.Buttons.Insert(0, new Rectangle(x, y, btnW[i], S(30)));
                x -= S(8);
            }
            y += S(30);
        }
        // The height is whatever the content reached, plus a 16 bottom margin.
        l.H = y + S(16);
        return l;
    }

    /// <summary>画整个岛。hotButton = 悬停的按钮（-1 = 没有）；hover = 鼠标在岛上（图标换成关闭叉）；spin = 不确定进度的转角。</summary>
    public static void Draw(Graphics g, NoticeModel m, Layout l, int hotButton, bool hover, float spin)
    {
        double s = l.Scale;
        float S(double v) => (float)(v * s);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var kc = KindColor(m.Kind);

        // The path is one pixel smaller than the window so the 1-pixel hairline stays inside the
        // client area.
        using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, l.W - 1, l.H - 1), l.Radius))
        {
            using var fill = new SolidBrush(Fill);
            g.FillPath(fill, path);
            using var pen = new Pen(Hairline, 1f);
            g.DrawPath(pen, path);
        }

        // 图标圆：浅色底 + 线条图标；悬停时换成关闭叉
        var ic = l.Icon;
        using (var disc = new SolidBrush(Color.FromArgb(hover ? 60 : 40, kc)))
            g.FillEllipse(disc, ic);
        if (hover)
        {
            using var x = new Pen(Ink, S(1.8)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            float c = ic.Width * 0.3f;
            g.DrawLine(x, ic.X + c, ic.Y + c, ic.Right - c, ic.Bottom - c);
            g.DrawLine(x, ic.Right - c, ic.Y + c, ic.X + c, ic.Bottom - c);
        }
        else if (m.Icon.Length > 0)
        {
            float pad = ic.Width * 0.24f;
            GeniusIcons.Draw(g, m.Icon, new RectangleF(ic.X + pad, ic.Y + pad, ic.Width - 2 * pad, ic.Height - 2 * pad), kc, S(1.6));
        }
        if (m.Kind == NoticeKind.Progress)
        {
            // 进度环：确定的按百分比画，不确定的转一段 90° 的弧
            using var ring = new Pen(kc, S(2.2)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            var rr = RectangleF.Inflate(ic, -S(1.2), -S(1.2));
            // A known percent is clamped to 0‒100 and drawn clockwise from the top at 3.6 degrees
            // per percent; for example, 25 gives a 90-degree arc, and 0 or less draws nothing.
            // Without a percent, spin rotates a fixed 90-degree arc.
            if (m.Percent is { } p) { if (p > 0) g.DrawArc(ring, rr, -90, (float)(Math.Clamp(p, 0, 100) * 3.6)); }
            else g.DrawArc(ring, rr, spin - 90, 90);
        }
        if (m.Badge is { } badge)
        {
            using var b = new SolidBrush(badge);
            g.FillEllipse(b, ic.Right - S(9), ic.Bottom - S(9), S(9), S(9));
        }

        // Card text hangs from the top of its box; pill text is centred in the full pill height.
        var flags = Line | TextFormatFlags.EndEllipsis | (l.Card ? TextFormatFlags.Top : TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(g, m.Title, TitleFont(m, s), l.Title, Ink, flags);
        if (!l.Sub.IsEmpty) TextRenderer.DrawText(g, m.DisplaySub, SubFont(s), l.Sub, Sec, flags);

        if (m.Stats != null)
        {
            // Both counts bound the loop, so a Layout and a model that disagree draw only the
            // entries they share.
            for (int i = 0; i < l.Chips.Count && i < m.Stats.Count; i++)
            {
                var r = l.Chips[i];
                using (var p = ZenithGlassRenderer.CreateRoundedPath(r, r.Height / 2))
                using (var f = new SolidBrush(Color.FromArgb(22, 255, 255, 255)))
                    g.FillPath(f, p);
                TextRenderer.DrawText(g, m.Stats[i].name + " " + m.Stats[i].count, SubFont(s), r, Ink,
                    Line | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        for (int i = 0; i < l.Buttons.Count && i < m.Buttons.Count; i++)
        {
            var r = l.Buttons[i];
            var a = m.Buttons[i];
            bool hot = i == hotButton;
            // Strong buttons fill with the kind colour and use dark text, and hot ones are mixed
            // with white by 0.15; other buttons are translucent white, brighter when hot.
            var bg = a.Strong ? (hot ? GeniusDraw.Mix(kc, Color.White, 0.15f) : kc)
                              : Color.FromArgb(hot ? 42 : 24, 255, 255, 255);
            using (var p = ZenithGlassRenderer.CreateRoundedPath(r, r.Height / 2))
            using (var f = new SolidBrush(bg))
                g.FillPath(f, p);
            TextRenderer.DrawText(g, a.Text, ButtonFont(s), r, a.Strong ? OnAccent : Ink,
                Line | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
