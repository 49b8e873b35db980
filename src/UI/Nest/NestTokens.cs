/*
 * Supplies the shared shape, color, font and scrolling primitives for the Nest surfaces, with
 * every color resolved on read against a dark-or-light decision. That decision comes from the
 * NestAppearance config setting, and otherwise from the current skin. The glass helpers work as a
 * group: GlassExtraAlpha turns backdrop brightness and the density setting into an alpha boost,
 * and FillGlass paints with that boost. DrawFadedList fades list content at the top and bottom
 * edges, either over a backdrop bitmap or with a Panel-colored overlay. Scroller owns a timer that
 * eases the scroll offset and fades the scrollbar, raising Changed so its host can repaint.
 */
using System.Drawing.Drawing2D;

namespace VelteRix.Prototype.UI.Nest;

// Nest 外形 token —— 色 + 圆角 + 间距。皮肤只换 Tint 色(GeniusSkins),
// 外形 token(圆角 / 间距 / 字号)两套皮肤共享。本类只产绘制原语。
//
// 两个量纲, 不要混用:
//  · 圆角 / 间距 传像素。
//  · 字号 传 Pt, 走 NestFont() 按缩放系数缩放。
internal static class NestTokens {
    // ── 外形 token(px)──
    public const int Space3 = 3;
    public const int Space5 = 5;
    public const int Space8 = 8;
    public const int Space13 = 13;
    public const int Space21 = 21;
    public const int Radius5 = 5; // 胶囊弧半径
    public const int Radius8 = 8;
    public const int Radius13 = 13;
    public const int Radius21 = 21; // 壳板
    /// <summary>
    /// Aliases Radius21, so changing Radius21 also reshapes the window shell.
    /// </summary>
    public const int CornerRadius = Radius21; // 猫窝窗口外壳圆角

    // ── 字号(Pt)──
    public const int Font11 = 11;
    public const int Font13 = 13;
    public const int Font17 = 17;
    public const int Font21 = 21;
    // true=深色。显式按当前外观偏好取; 否则跟随当前皮肤。
    public static bool Dark => ResolveDark();

    /// <summary>
    /// The explicit values "dark" and "light" win. Any other value, including the "home" default,
    /// defers to the skin.
    /// </summary>
    public static bool ResolveDark() {
        string appearance = "home";
        // A config read that throws leaves appearance at "home", so the skin decides.
        try { appearance = Storage.ConfigurationService.CurrentConfig.NestAppearance ?? "home"; } catch { }
        if (appearance == "dark") return true;
        if (appearance == "light") return false;
        var skin = GeniusSkins.Current;
        // Breathe skins carry their own dark flag instead of being judged by tint brightness.
        if (GeniusSkins.IsBreathe(skin.Key))
            return GeniusSkins.BreatheDark;
        var t = skin.Tint;
        // Weighted luma below the midpoint counts as dark. For example, tint (40,60,80) gives
        // 11.96+35.22+9.12≈56.3, which is dark; a gray of 200 gives 200, which is light.
        return 0.299 * t.R + 0.587 * t.G + 0.114 * t.B < 128;
    }
    // ── 浮层面 ──
    public static Color Panel => Dark ? Color.FromArgb(245, 30, 30, 32) : Color.FromArgb(248, 248, 249, 251);
    public static Color PanelBorder => Dark ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(179, 255, 255, 255);
    public static Color TextPrimary => Dark ? Color.FromArgb(242, 255, 255, 255) : Color.FromArgb(29, 29, 31);
    public static Color TextSecondary => Dark ? Color.FromArgb(158, 235, 235, 245) : Color.FromArgb(158, 60, 60, 67);
    public static Color TextTertiary => Dark ? Color.FromArgb(82, 235, 235, 245) : Color.FromArgb(82, 60, 60, 67);
    public static Color Fill => Dark ? Color.FromArgb(18, 255, 255, 255) : Color.FromArgb(11, 0, 0, 0);
    // 填充强态: 条目 hover / 选中
    public static Color FillStrong => Dark ? Color.FromArgb(31, 255, 255, 255) : Color.FromArgb(20, 0, 0, 0);
    public static Color Separator => Dark ? Color.FromArgb(23, 255, 255, 255) : Color.FromArgb(31, 60, 60, 67);
    // ── 分段器 / 按钮 / 内阴影 token ──
    // 轨道必须比玻璃壳板明显: 浅底色的图标按钮必须仍能看出可点击边界。
    public static Color SegSelected => Dark ? Color.FromArgb(41, 255, 255, 255) : Color.White;
    public static Color SegShadow => Color.FromArgb(31, 0, 0, 0); // 悬浮白团投影
    public static Color Track => Dark ? Color.FromArgb(61, 118, 118, 128) : Color.FromArgb(31, 118, 118, 128);
    public static Color TrackInset => Dark ? Color.FromArgb(64, 0, 0, 0) : Color.FromArgb(15, 0, 0, 0);
    public static Color SegStroke => Dark ? Color.FromArgb(102, 0, 0, 0) : Color.FromArgb(15, 0, 0, 0);
    public static Color SegSelTop => Dark ? Color.FromArgb(51, 255, 255, 255) : Color.White;
    public static Color SegSelBottom => Dark ? Color.FromArgb(36, 255, 255, 255) : Color.White;
    public static Color SegHighlight => Dark ? Color.FromArgb(36, 255, 255, 255) : Color.White; // hover 高光
    public static Color BtnFill => Dark ? Color.FromArgb(56, 118, 118, 128) : Color.FromArgb(26, 118, 118, 128);
    public static Color BtnFillHover => Dark ? Color.FromArgb(82, 118, 118, 128) : Color.FromArgb(41, 118, 118, 128);
    public static Color BtnStroke => Dark ? Color.FromArgb(15, 255, 255, 255) : Color.FromArgb(13, 0, 0, 0);
    public static Color DwellFill => Dark ? Color.FromArgb(18, 255, 255, 255) : Color.FromArgb(13, 0, 0, 0);
    // 玻璃表面高光的受光色
    public static Color GlassHighlight => Dark ? Color.FromArgb(51, 255, 255, 255) : Color.FromArgb(255, 255, 255, 255);
    // 顶壳板填充色带
    public static Color BandTint => Dark ? Color.FromArgb(51, 0, 0, 0) : Color.FromArgb(102, 255, 255, 255);

    /// <summary>
    /// Cache of fonts built by NestFont. The key holds the scale rounded to thousandths, so scales
    /// within rounding of each other share one Font instance.
    /// </summary>
    private static readonly Dictionary<(int size, bool bold, int k1000), Font> _fonts = new();
    // 玻璃填充 —— 竖向渐变, 叠加 extraA 后 alpha 钳到 0..255。密度见 GlassDensityOffset。
    public static void FillGlass(Graphics g, GraphicsPath path, Rectangle r, int extraA) {
        // extraA shifts both gradient stops, and each alpha is clamped. In light mode with extraA
        // 51, the top stop is 214+51=265, clamped to 255, and the bottom stop is also 255.
        Color c0, c1;
        if (Dark) { c0 = Color.FromArgb(Math.Clamp(196 + extraA, 0, 255), 34, 34, 37); c1 = Color.FromArgb(Math.Clamp(214 + extraA, 0, 255), 26, 26, 28); }
        else { c0 = Color.FromArgb(Math.Clamp(214 + extraA, 0, 255), 248, 248, 250); c1 = Color.FromArgb(Math.Clamp(226 + extraA, 0, 255), 244, 244, 247); }
        // Width and height are kept at least 1 because LinearGradientBrush rejects an empty
        // rectangle. At 90° the gradient runs from c0 at the top to c1 at the bottom.
        using var br = new LinearGradientBrush(new Rectangle(r.X, r.Y, Math.Max(1, r.Width), Math.Max(1, r.Height)), c0, c1, 90f);
        g.FillPath(br, path);
    }

    // 透底补偿随背景亮度变化, 再叠加密度滑杆偏移。
    public static int GlassExtraAlpha(double lum) {
        // t grows as the backdrop works against the theme: bright backdrops in light mode, dark
        // ones in dark mode. For lum 255 in light mode, t=1 gives round(30.6)=31, and a density of
        // 70 adds 20, for 51.
        double t = Math.Clamp(Dark ? 1 - lum / 255.0 : lum / 255.0, 0, 1);
        return (int)Math.Round(t * 0.12 * 255) + GlassDensityOffset();
    }

    // 估算文字与玻璃面(叠在给定背景亮度上)的对比度。
    public static double EstimateContrast(double lum, int extraA) {
        // Composites a panel gray, at base alpha plus extraA, over a uniform gray backdrop of
        // brightness lum. It then compares that result with the primary text gray.
        double a = Math.Clamp((Dark ? 158 : 204) + extraA, 0, 255) / 255.0;
        double r = Dark ? 30 : 246, g = Dark ? 30 : 246, b = Dark ? 34 : 249;
        double fr = r * a + lum * (1 - a), fg = g * a + lum * (1 - a), fb = b * a + lum * (1 - a);
        double L1 = RelLum(fr, fg, fb);
        double tv = Dark ? 242 : 29;
        double L2 = RelLum(tv, tv, tv);
        // Standard contrast ratio of the lighter to the darker luminance, each offset by 0.05. The
        // result runs from 1 (equal) to 21 (black against white).
        double light = Math.Max(L1, L2), darkL = Math.Min(L1, L2);
        return (light + 0.05) / (darkL + 0.05);
    }

    /// <summary>
    /// sRGB relative luminance: each 0..255 channel is linearized, then weighted.
    /// </summary>
    private static double RelLum(double r, double g, double b) {
        static double F(double v) { v /= 255.0; return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4); }
        return 0.2126 * F(r) + 0.7152 * F(g) + 0.0722 * F(b);
    }

    public static int GlassDensityOffset() {
        int d = 50;
        try { d = Storage.ConfigurationService.CurrentConfig.GlassDensity; } catch { }
        // A slider value of 0..100 becomes -50..+50 around its midpoint. Missing or unreadable
        // config acts as 50, which gives 0.
        return Math.Clamp(d, 0, 100) - 50; // 0..100, 50 为中位
    }

    // 选中态跟随皮肤
    public static Color Accent => GeniusSkins.AccentColor;
    // 实体面板填充(不透底)。
    public static void FillPanel(Graphics g, GraphicsPath path, Rectangle r) {
        using var br = new SolidBrush(Panel);
        g.FillPath(br, path);
    }

    // 卡片填充: alpha 以 178 为基准缩放(深色 178 档, 浅色 140 档)。
    public static Color CardFill(int alpha) {
        // alpha is rescaled so that 178 maps to the theme's base. In dark mode 178 stays 178. In
        // light mode 178 becomes 140, and 255 becomes 255*140/178=200.
        int baseA = Dark ? 178 : 140;
        Color tint = Dark ? Color.FromArgb(70, 70, 76) : Color.White;
        return Color.FromArgb(Math.Clamp(alpha * baseA / 178, 0, 255), tint);
    }

    // 表面字体取 FinderTheme Body 家族; 按 (字号, 粗细, 缩放) 缓存。
    public static Font NestFont(int px, bool bold, double k) {
        // The first call per key creates the font, and later calls return the same cached
        // instance.
        var key = (px, bold, (int)Math.Round(k * 1000));
        if (!_fonts.TryGetValue(key, out var f)) {
            // The point size is px×0.75×k. For example, px 13 at k 1 gives 9.75 pt, and at k 1.25
            // it gives about 12.19 pt.
            f = new Font(
                VelteRix.Prototype.UI.Files.FinderTheme.Body.FontFamily,
                (float)(px * 0.75 * k),
                bold ? FontStyle.Bold : FontStyle.Regular,
                GraphicsUnit.Point);
            _fonts[key] = f;
        }
        return f;
    }

    public static double FontK(System.Windows.Forms.Control c) {
        // b is the control's DPI relative to 96. Without a debug scale the ratio is 1. At 144 DPI
        // (b=1.5) with a debug scale of 2, it returns 2/1.5≈1.33.
        double b = MonoDpi.Of(c) / 96.0;
        return (NestWindow.DebugUiScale() ?? b) / b;
    }

    // ------------------------------------------------------------------
    // 滚动列表顶/底淡出。无背景可用时直接绘制后叠加 Panel 色渐变;
    // 有背景时中段直接绘制, 顶/底渐变带逐行按 alpha 淡出。
    public static void DrawFadedList(Graphics g, Bitmap backdrop, Rectangle backdropRect,
        Rectangle view, int fadeH, bool top, bool bottom, Action<Graphics> paint) {
        if (view.Width <= 0 || view.Height <= 0) return;
        // Fallback path: the content is painted clipped to the view, then Panel-colored gradients
        // cover the edges. DrawFades skips the bands itself when the view is too short.
        if (backdrop == null || fadeH <= 0 || view.Height <= fadeH * 2) {
            var state0 = g.Save();
            g.SetClip(view);
            paint(g);
            g.Restore(state0);
            DrawFades(g, view, Panel, fadeH, top, bottom);
            return;
        }
        // Only enabled edges reserve a band. The body paint is clipped so that band rows are drawn
        // once, by FadeBand, instead of twice.
        int t = top ? fadeH : 0, b = bottom ? fadeH : 0;
        var body = new Rectangle(view.X, view.Y + t, view.Width, view.Height - t - b);
        var state = g.Save();
        g.SetClip(body);
        paint(g);
        g.Restore(state);
        // Each band repaints the content again, this time through paint on an off-screen layer.
        if (t > 0) FadeBand(g, backdrop, backdropRect, paint, new Rectangle(view.X, view.Y, view.Width, t), fadeH, true);
        if (b > 0) FadeBand(g, backdrop, backdropRect, paint, new Rectangle(view.X, view.Bottom - b, view.Width, b), fadeH, false);
    }

    /// <summary>背景 + paint 结果合成到离屏层, 再逐行按渐变 alpha 画回。</summary>
    private static void FadeBand(Graphics g, Bitmap backdrop, Rectangle backdropRect,
        Action<Graphics> paint, Rectangle band, int fadeH, bool fromTop)
    {
        // The layer has no alpha channel, so the backdrop is drawn under the content first. That
        // way the faded rows carry what would sit behind the list.
        using var layer = new Bitmap(band.Width, band.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        using (var lg = Graphics.FromImage(layer)) {
            lg.SmoothingMode = g.SmoothingMode;
            lg.TextRenderingHint = g.TextRenderingHint;
            lg.TextContrast = g.TextContrast;
            // Shifting by the band origin lets backdropRect and paint keep using the same
            // coordinates as the target Graphics.
            lg.TranslateTransform(-band.X, -band.Y);
            lg.DrawImage(backdrop, backdropRect);
            lg.SetClip(band);
            paint(lg);
        }
        using var attr = new System.Drawing.Imaging.ImageAttributes();
        var hiQ = g.InterpolationMode;
        // Nearest-neighbor keeps each one-pixel row from being blended with its neighbors while it
        // is copied. The caller's mode is restored afterwards.
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        for (int i = 0; i < band.Height; i++) {
            // Sampling at row centers gives, for fadeH 10 on a top band, row 0 alpha 0.05 and row
            // 9 alpha 0.95. A bottom band mirrors this.
            float alpha = fromTop ? (i + 0.5f) / fadeH : (band.Height - i - 0.5f) / fadeH;
            DrawFadeRow(g, layer, band.X, band.Width, band.Y + i, i, alpha, attr);
        }
        g.InterpolationMode = hiQ;
    }

    private static void DrawFadeRow(Graphics g, Bitmap layer, int x, int width, int destY, int srcRow,
        float alpha, System.Drawing.Imaging.ImageAttributes attr) {
        // An identity color matrix with the alpha term scaled, so the row's colors are kept and
        // its opacity is multiplied by alpha. The shared attr is overwritten for each row.
        var matrix = new System.Drawing.Imaging.ColorMatrix {
            Matrix00 = 1, Matrix11 = 1, Matrix22 = 1, Matrix33 = alpha, Matrix44 = 1
        };
        attr.SetColorMatrix(matrix,
            System.Drawing.Imaging.ColorMatrixFlag.Default,
            System.Drawing.Imaging.ColorAdjustType.Bitmap);
        g.DrawImage(layer, new Rectangle(x, destY, width, 1),
            0, srcRow, width, 1, GraphicsUnit.Pixel, attr);
    }

    public static void DrawFades(Graphics g, Rectangle view, Color panel, int fadeH, bool top, bool bottom) {
        // Nothing is drawn when the two bands would meet or overlap, for example fadeH 20 on a
        // view 40 high.
        if (fadeH <= 0 || view.Height <= fadeH * 2) return;
        var solid = Color.FromArgb(panel.A, panel.R, panel.G, panel.B);
        var clear = Color.FromArgb(0, panel.R, panel.G, panel.B);
        if (top) {
            // At 90°, the top band goes from panel at the view's edge to fully transparent inward.
            // The bottom band reverses the stops so it is also solid at the edge.
            using var br = new LinearGradientBrush(new Rectangle(view.X, view.Y, view.Width, fadeH), solid, clear, 90f);
            g.FillRectangle(br, view.X, view.Y, view.Width, fadeH);
        }
        if (bottom) {
            using var br = new LinearGradientBrush(new Rectangle(view.X, view.Bottom - fadeH, view.Width, fadeH), clear, solid, 90f);
            g.FillRectangle(br, view.X, view.Bottom - fadeH, view.Width, fadeH);
        }
    }

    /// <summary>
    /// 滚动器 —— 120ms 贴滑(靠近目标减速) + 滚动条淡出(滚动/悬浮时显现, 否则 1s 后淡出)。
    /// 宿主在 Changed 里重绘自己。
    /// </summary>
    internal sealed class Scroller : IDisposable {
        private const int AnimMs = 120;
        private const int HoldMs = 1000, FadeMs = 200;
        private readonly System.Windows.Forms.Timer _timer;
        private int _from, _to;
        private long _animStart;
        private bool _animating;
        /// <summary>
        /// Tick time until which the bar stays fully opaque. The fade starts once this time has
        /// passed.
        /// </summary>
        private long _barHoldUntil;
        private int _barAlpha;
        private bool _hover;

        public Scroller() {
            // 15ms 推帧(≈66fps)—— 120ms 只有 ~7 帧,锁 60Hz 嫌粗;Timer 精度扛不住更细。
            _timer = new System.Windows.Forms.Timer { Interval = 15 };
            _timer.Tick += (_, _) => Tick();
        }

        /// <summary>当前偏移(px)。</summary>
        public int Offset { get; private set; }
        /// <summary>目标偏移 —— 动画中连续滚轮从目标累加,不从半程起算。</summary>
        public int Target => _to;
        /// <summary>最大偏移。</summary>
        public int Max { get; private set; }
        /// <summary>动画或滚动条透明度变了 —— 重绘由宿主做。</summary>
        public event Action Changed;

        /// <summary>光标进/出滚动区:悬浮常亮,离开后 1s 再渐隐。</summary>
        public bool Hover {
            get => _hover;
            set {
                // Repeated assignments of the same value do nothing, so hover-move calls do not
                // restart the hold.
                if (_hover == value) return;
                _hover = value;
                // Entering shows the bar immediately. Leaving keeps it for HoldMs, and the timer
                // is started so Tick can run the fade.
                if (value) _barAlpha = 255;
                else _barHoldUntil = Environment.TickCount64 + HoldMs;
                if (!_timer.Enabled) _timer.Start();
                Changed?.Invoke();
            }
        }

        /// <summary>重设最大偏移 —— 越界时钳回。</summary>
        public void SetMax(int max) {
            // Negative maxima become 0. Offset and target are pulled in without raising Changed.
            Max = Math.Max(0, max);
            if (Offset > Max) Offset = Max;
            if (_to > Max) _to = Max;
        }

        /// <summary>归零, 不走动画。</summary>
        public void Reset() {
            // Stops the timer at once, so the bar disappears without a fade.
            _timer.Stop();
            _animating = false;
            Offset = 0;
            _to = 0;
            _barAlpha = 0;
            Changed?.Invoke();
        }

        /// <summary>滚轮: 目标按刻度累加, 动画中连滚向前叠加(见 <see cref="ScrollTo"/>)。</summary>
        public void Wheel(int wheelDelta, int stepPx)
            => ScrollTo(_to - (int)Math.Round(wheelDelta / 120.0 * stepPx));

        /// <summary>
        /// 滚到指定像素偏移(钳到 0..Max)。动画中改道就地换起点。
        /// </summary>
        public void ScrollTo(int px) {
            int target = Math.Clamp(px, 0, Max);
            // Asking again for the destination already being animated toward keeps the current
            // start time, so the animation does not restart.
            if (target == _to && _animating) return;
            // When the target equals the current offset, no animation starts; only the destination
            // is recorded.
            if (target == Offset) {
                _to = target;
                return;
            }
            // A new target starts from the current, possibly mid-flight, offset, so the motion
            // redirects without a jump.
            _from = Offset;
            _to = target;
            _animStart = Environment.TickCount64;
            _animating = true;
            _barAlpha = 255;
            _barHoldUntil = _animStart + AnimMs + HoldMs;
            if (!_timer.Enabled) _timer.Start();
            Changed?.Invoke();
        }

        private void Tick() {
            long now = Environment.TickCount64;
            if (_animating) {
                // Cubic ease-out on elapsed time. Animating from 0 to 200, at 60 ms k is 0.5,
                // eased is 0.875, and the offset is 175.
                double k = Math.Min(1.0, (now - _animStart) / (double)AnimMs);
                double eased = 1 - Math.Pow(1 - k, 3);
                Offset = (int)Math.Round(_from + (_to - _from) * eased);
                if (k >= 1) {
                    Offset = _to;
                    _animating = false;
                    // The bar's hold period restarts from the moment the animation actually ends.
                    _barHoldUntil = now + HoldMs;
                }
            }
            if (!_animating) {
                if (_hover) _barAlpha = 255;
                else {
                    long since = now - _barHoldUntil;
                    // Alpha falls linearly over FadeMs after the hold. For example, 100 ms past
                    // the hold gives 255×0.5=127.
                    _barAlpha = since <= 0 ? 255 : (int)Math.Max(0, 255 * (1 - since / (double)FadeMs));
                }
            }
            Changed?.Invoke();
            // The timer runs only while something is still changing, which is motion, hover or a
            // visible bar.
            if (!_animating && !_hover && _barAlpha == 0) _timer.Stop();
        }

        /// <summary>
        /// 画滚动条 —— 透明度随悬浮/滚动显现, 之后渐隐。圆角取 min(3, barW/2)。
        /// </summary>
        public void DrawBar(Graphics g, Rectangle view, int contentH, int barW, int inset, int baseAlpha = 64) {
            int alpha = _hover ? 255 : _barAlpha;
            if (Max <= 0 || alpha <= 0 || view.Height <= 0 || contentH <= view.Height) return;
            // The thumb is proportional to the visible fraction of the content, with a floor of
            // four widths. For a view of 300, content of 900 and barW 6, h=max(24,100)=100, travel
            // is 200, and at half of Max the thumb starts 100 px down.
            int h = Math.Max(barW * 4, (int)((long)view.Height * view.Height / contentH));
            int travel = view.Height - h;
            int top = view.Y + (int)Math.Round(travel * (double)Offset / Max);
            var rect = new RectangleF(view.Right - inset - barW, top, barW, h);
            // Light thumb on dark surfaces and dark thumb on light ones. baseAlpha is the thumb's
            // opacity at full visibility.
            var t = NestTokens.Dark ? Color.FromArgb(baseAlpha, 255, 255, 255) : Color.FromArgb(baseAlpha, 0, 0, 0);
            using var path = VelteRix.Prototype.UI.Files.FinderTheme.Round(rect, Math.Min(3f, barW / 2f));
            // The animated alpha scales baseAlpha. At the default of 64 and a bar alpha of 127,
            // the fill alpha is 31.
            using var br = new SolidBrush(Color.FromArgb(t.A * alpha / 255, t.R, t.G, t.B));
            g.FillPath(br, path);
        }

        /// <summary>
        /// Releases the animation timer. Any pending tick stops with it.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }

}
