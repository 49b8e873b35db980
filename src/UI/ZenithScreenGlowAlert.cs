/*
 * Shows a full-screen, click-through glow over the monitor under the cursor, with a clickable card
 * near the top that completes the reminder. The constructor renders one static frame bitmap
 * holding the edge glow, top dimming and card. OnShown copies that frame into a memory DC and
 * pushes it to a layered window, then a 33 ms timer re-pushes the same pixels with a
 * cosine-varying constant alpha. The glow window ignores the mouse, so a separate small GlowCard
 * window sits exactly over the card area to take the click. A static field tracks the alert
 * currently shown, so Trigger can close it before opening the next.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 屏幕呼吸灯提醒：整块屏幕边缘一圈主题色光晕随呼吸明暗（鼠标完全穿透、不抢焦点），
/// 顶部居中一张提示卡写着事项与「✓ 点击完成」，点卡片即完成并收起。持续模式一直呼吸到点击为止，
/// 否则呼吸三次后淡出。开了「录屏时隐藏」就不进截图和直播画面。
/// </summary>
internal sealed class ZenithScreenGlowAlert : Form
{
    /// <summary>
    /// One breath lasts 2.4 s, so a non-continuous alert closes after Breaths * BreathMs = 7.2 s.
    /// </summary>
    private const double BreathMs = 2400;
    private const int Breaths = 3;

    public static ScreenGlowTheme DefaultTheme { get; set; } = ScreenGlowTheme.Amber;
    public static bool DefaultContinuous { get; set; } = true;
    /// <summary>
    /// Each alert copies this into its own _exclude when constructed, so LoadFromConfig only
    /// affects alerts created afterwards.
    /// </summary>
    private static bool _defaultExclude = true;
    /// <summary>
    /// Set in OnShown rather than at construction. Cleared by DismissCurrent or by the alert's own
    /// close.
    /// </summary>
    private static ZenithScreenGlowAlert? _current;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint affinity);

    private readonly bool _continuous;
    private readonly Action? _onPrimaryClick;
    private readonly Action? _onDismissed;
    private readonly Bitmap _frame;
    private readonly Rectangle _cardRect;
    private readonly GlowCard _card;
    /// <summary>
    /// Roughly 30 frames per second. Each tick changes only the constant alpha, never the pixels.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pulse = new() { Interval = 33 };
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Memory DC and GDI bitmap used by UpdateLayeredWindow. Both stay zero if the DC could not be
    /// created, which makes Present report failure.
    /// </summary>
    private nint _dc, _hbm;
    /// <summary>
    /// True when the per-pixel-alpha path works; otherwise the form falls back to Opacity and
    /// OnPaint.
    /// </summary>
    private bool _layered;
    private bool _exclude = _defaultExclude;
    private bool _done;

    public ZenithScreenGlowAlert(string text, ScreenGlowTheme theme, bool continuous, Action? onPrimaryClick, Action? onDismissed)
    {
        _continuous = continuous;
        _onPrimaryClick = onPrimaryClick;
        _onDismissed = onDismissed;
        // The alert covers the whole screen where the cursor currently is, which need not be the
        // primary screen.
        var scr = Screen.FromPoint(Cursor.Position).Bounds;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.Black;
        Bounds = scr;
        // The dimmed rectangle is discarded here. Only the card rectangle is kept, so the GlowCard
        // window can be placed and painted from the same frame.
        _frame = RenderGlowBitmap(scr.Width, scr.Height, text, theme, out _, out _cardRect);
        _card = new GlowCard(this);
        _pulse.Tick += (_, _) => PulseTick();
    }

    public static void LoadFromConfig(ZenithConfig cfg)
    {
        if (Enum.TryParse<ScreenGlowTheme>(cfg.ScreenGlowTheme, true, out var t)) DefaultTheme = t;
        DefaultContinuous = cfg.ScreenGlowContinuous;
        _defaultExclude = cfg.ScreenGlowExcludeFromCapture;
    }

    /// <summary>亮起一次（先收掉正在亮的那个）。没给的参数用设置里的默认值。</summary>
    public static void Trigger(string text, ScreenGlowTheme? theme = null, bool? excludeFromCapture = null, bool? continuous = null, Action? onPrimaryClick = null)
    {
        DismissCurrent();
        // _exclude is assigned in the initializer, after the constructor but before Show, so
        // OnShown already sees the caller's choice. No dismissal callback is passed from this
        // path.
        var a = new ZenithScreenGlowAlert(text, theme ?? DefaultTheme, continuous ?? DefaultContinuous, onPrimaryClick, null)
        {
            _exclude = excludeFromCapture ?? _defaultExclude,
        };
        a.Show();
    }

    public static void DismissCurrent()
    {
        var c = _current;
        _current = null;
        if (c == null || c.IsDisposed) return;
        // _current is cleared first, so a repeated call while this alert is closing does nothing.
        // When called off the UI thread, the close is marshalled with BeginInvoke.
        if (c.InvokeRequired) c.BeginInvoke(new Action(c.Close));
        else c.Close();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // WS_EX_LAYERED | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST：光晕层对鼠标完全透明
            cp.ExStyle |= 0x00080000 | 0x00000020 | 0x00000080 | 0x08000000 | 0x00000008;
            return cp;
        }
    }

    protected override bool ShowWithoutActivation => true;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Registered only once shown, so DismissCurrent can only close an alert that has reached
        // this point.
        _current = this;
        // Applied to the glow window here and to the card below, so when enabled both stay out of
        // screenshots and screen capture.
        if (_exclude) SetWindowDisplayAffinity(Handle, 0x11 /*WDA_EXCLUDEFROMCAPTURE*/);
        // A memory DC compatible with the screen holds the frame's GDI bitmap. The screen DC
        // itself is released at once because only the compatible DC is needed later.
        var screen = Win32.GetDC(0);
        _dc = Win32.CreateCompatibleDC(screen);
        Win32.ReleaseDC(0, screen);
        if (_dc != 0)
        {
            _hbm = _frame.GetHbitmap(Color.FromArgb(0));
            Win32.SelectObject(_dc, _hbm);
        }
        // The first push uses alpha 0, so the window starts invisible and the timer brings it in.
        // If the layered push fails, Opacity 0 hides the window instead.
        _layered = Present(0);
        if (!_layered) Opacity = 0;
        // _cardRect is in frame pixels and the frame starts at the form's top-left, so adding Left
        // and Top puts the card window over the painted card.
        _card.Bounds = new Rectangle(Left + _cardRect.X, Top + _cardRect.Y, _cardRect.Width, _cardRect.Height);
        // Owned by the alert, so the card stays above the glow window in z-order.
        _card.Show(this);
        if (_exclude) SetWindowDisplayAffinity(_card.Handle, 0x11);
        _clock.Start();
        _pulse.Start();
    }

    /// <summary>按 alpha 把整帧推上分层窗；推不上去（没有分层窗的环境）就退回普通绘制。</summary>
    private bool Present(byte alpha)
    {
        if (_dc == 0) return false;
        var dst = new Win32.POINT(Left, Top);
        var size = new Win32.SIZE(Width, Height);
        var src = new Win32.POINT(0, 0);
        // AC_SRC_ALPHA uses the bitmap's own per-pixel alpha, and SourceConstantAlpha scales it.
        // The same frame can therefore be dimmed and brightened without redrawing.
        var blend = new Win32.BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = alpha, AlphaFormat = Win32.AC_SRC_ALPHA };
        return Win32.UpdateLayeredWindow(Handle, 0, ref dst, ref size, _dc, ref src, 0, ref blend, Win32.ULW_ALPHA);
    }

    private void PulseTick()
    {
        double ms = _clock.Elapsed.TotalMilliseconds;
        // 0.35 ~ 1 之间的余弦呼吸；非持续模式三次之后淡出
        double a = 0.35 + 0.65 * (0.5 - 0.5 * Math.Cos(2 * Math.PI * ms / BreathMs));
        if (ms < BreathMs / 2) a = Math.Max(a, ms / (BreathMs / 2));
        // The close check runs before any push. At 7200 ms, the third return to the 0.35 trough,
        // the alert closes instead of starting a fourth breath.
        if (!_continuous && ms >= Breaths * BreathMs) { Close(); return; }
        // a = 0.35 becomes alpha 89 and a = 1 becomes 255.
        byte alpha = (byte)Math.Round(255 * Math.Clamp(a, 0, 1));
        // Without a layered window the whole form pulses through Opacity instead, capped at 0.9.
        if (_layered) Present(alpha);
        else Opacity = alpha / 255.0 * 0.9;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Only the fallback path paints the frame here; the layered path gets its pixels through
        // Present.
        if (!_layered) e.Graphics.DrawImageUnscaled(_frame, 0, 0);
    }

    /// <summary>点了提示卡：完成这件事并收起。</summary>
    private void Complete()
    {
        // Guard so that repeated clicks on the card run the callback only once.
        if (_done) return;
        _done = true;
        // A failing callback is logged and the alert still closes.
        try { _onPrimaryClick?.Invoke(); }
        catch (Exception ex) { DiagLog.Info("screen glow action failed: " + ex.Message); }
        Close();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // The timer stops before the DC is deleted, so no tick pushes through a freed DC. The
        // card, which paints from _frame, is closed before the frame is disposed. The dismissal
        // callback runs last.
        _pulse.Stop();
        _pulse.Dispose();
        if (ReferenceEquals(_current, this)) _current = null;
        try { if (!_card.IsDisposed) _card.Close(); } catch { }
        if (_dc != 0) { Win32.DeleteDC(_dc); _dc = 0; }
        if (_hbm != 0) { Win32.DeleteObject(_hbm); _hbm = 0; }
        _frame.Dispose();
        _onDismissed?.Invoke();
    }

    /// <summary>
    /// Themes not listed here, such as Amber, get the last colour.
    /// </summary>
    private static Color ThemeColor(ScreenGlowTheme t) => t switch
    {
        ScreenGlowTheme.Cyan => Color.FromArgb(56, 189, 248),
        ScreenGlowTheme.Rose => Color.FromArgb(244, 63, 94),
        ScreenGlowTheme.Emerald or ScreenGlowTheme.EmeraldArc => Color.FromArgb(16, 185, 129),
        ScreenGlowTheme.Purple => Color.FromArgb(168, 85, 247),
        ScreenGlowTheme.AmberGlow => Color.FromArgb(255, 168, 35),
        ScreenGlowTheme.AbyssPurple => Color.FromArgb(191, 90, 242),
        ScreenGlowTheme.FarewellMagenta => Color.FromArgb(236, 72, 153),
        ScreenGlowTheme.OceanBlue => Color.FromArgb(6, 182, 212),
        ScreenGlowTheme.SlateUltra => Color.FromArgb(161, 161, 170),
        _ => Color.FromArgb(245, 158, 11),
    };

    /// <summary>
    /// 一整屏的光晕帧（32 位带 alpha）：四边向内渐隐的主题色光带，顶部一条压暗的过渡带（dimmed），
    /// 其中居中放提示卡（card，含「✓ 点击完成」）。两个矩形都是帧内像素坐标。
    /// </summary>
    public static Bitmap RenderGlowBitmap(int width, int height, string text, ScreenGlowTheme theme, out Rectangle dimmed, out Rectangle card)
    {
        // Sizes below 64 pixels are raised to 64.
        width = Math.Max(64, width);
        height = Math.Max(64, height);
        double s;
        // Uses the desktop DPI. S converts 96-dpi design units to pixels, e.g. S(24) is 36 at 144
        // dpi.
        using (var sg = Graphics.FromHwnd(IntPtr.Zero)) s = sg.DpiX / 96.0;
        int S(double v) => (int)Math.Round(v * s);
        var c = ThemeColor(theme);
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.Clear(Color.Transparent);

        // 边缘光带：越靠边越亮，平方衰减
        int band = Math.Max(S(24), Math.Min(width, height) / 16);
        for (int i = 0; i < band; i++)
        {
            double f = 1 - i / (double)band;
            // Each one-pixel ring is inset by i. Alpha is 210 at the outer edge and falls with the
            // square of the distance, to about 52 halfway in.
            using var pen = new Pen(Color.FromArgb((int)Math.Round(210 * f * f), c), 1f);
            g.DrawRectangle(pen, i, i, width - 1 - 2 * i, height - 1 - 2 * i);
        }

        using var titleFont = ZenithFontManager.Create(14f, FontStyle.Bold);
        using var btnFont = ZenithFontManager.Create(11f, FontStyle.Bold);
        var safe = ZenithGlassRenderer.SanitizeGdiString(text ?? "");
        var textSize = g.MeasureString(safe, titleFont);
        const string btnText = "✓ 点击完成";
        var btnSize = g.MeasureString(btnText, btnFont);
        int cardH = S(64), btnW = (int)btnSize.Width + S(32);
        // Card width fits the text, button and padding, with a floor of S(420) and a ceiling of 80
        // % of the screen width. Past the ceiling the text is ellipsised instead of widening the
        // card.
        int cardW = Math.Min((int)(width * 0.8), Math.Max(S(420), (int)textSize.Width + btnW + S(64)));
        card = new Rectangle((width - cardW) / 2, band + S(20), cardW, cardH);
        // The dim strip runs from the top edge to 48 scaled pixels below the card. Its gradient
        // goes from alpha-70 black at the top to fully clear at the bottom.
        dimmed = new Rectangle(0, 0, width, card.Bottom + S(48));

        using (var dim = new LinearGradientBrush(dimmed, Color.FromArgb(70, 0, 0, 0), Color.FromArgb(0, 0, 0, 0), 90f))
            g.FillRectangle(dim, dimmed);
        // 卡片外一圈主题色柔光
        for (int i = 6; i >= 1; i--)
        {
            var halo = Rectangle.Inflate(card, S(3) * i, S(3) * i);
            using var hp = ZenithGlassRenderer.CreateRoundedPath(halo, cardH / 2 + S(3) * i);
            using var hb = new SolidBrush(Color.FromArgb(10, c));
            g.FillPath(hb, hp);
        }
        using (var path = ZenithGlassRenderer.CreateRoundedPath(card, cardH / 2))
        {
            using (var fill = new LinearGradientBrush(card, Color.FromArgb(240, 28, 32, 44), Color.FromArgb(240, 16, 19, 28), 90f))
                g.FillPath(fill, path);
            using var border = new Pen(Color.FromArgb(210, c), S(2));
            g.DrawPath(border, path);
        }
        using (var tb = new SolidBrush(Color.White))
            g.DrawString(safe, titleFont, tb, new RectangleF(card.X + S(28), card.Y + (cardH - textSize.Height) / 2f, cardW - btnW - S(56), textSize.Height),
                new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap });
        // The button is right-aligned with a scaled 14-pixel margin on the top, right and bottom,
        // so its height is cardH minus S(28).
        var btn = new Rectangle(card.Right - btnW - S(14), card.Y + S(14), btnW, cardH - S(28));
        using (var bp = ZenithGlassRenderer.CreateRoundedPath(btn, btn.Height / 2))
        using (var bb = new SolidBrush(c))
            g.FillPath(bb, bp);
        using (var bt = new SolidBrush(Color.FromArgb(24, 24, 28)))
            g.DrawString(btnText, btnFont, bt, btn, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        return bmp;
    }

    /// <summary>可点的提示卡：光晕层对鼠标透明，点击由盖在卡片位置的这个小窗接住。</summary>
    private sealed class GlowCard : Form
    {
        private readonly ZenithScreenGlowAlert _owner;

        public GlowCard(ZenithScreenGlowAlert owner)
        {
            _owner = owner;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(20, 24, 34);
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Unlike the glow window it has neither WS_EX_TRANSPARENT nor WS_EX_LAYERED, so it
                // receives mouse input while still never taking focus.
                cp.ExStyle |= 0x00000080 | 0x08000000; // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                return cp;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (Width <= 0 || Height <= 0) return;
            // Clips the window to a capsule the same shape as the painted card, so the square
            // corners neither show nor catch clicks. The previous region is disposed before it is
            // replaced.
            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width, Height), Height / 2);
            Region?.Dispose();
            Region = new Region(path);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Copies the card area of the shared frame into this window, so the card looks
            // identical to the glow's own drawing.
            e.Graphics.DrawImage(_owner._frame, ClientRectangle, _owner._cardRect, GraphicsUnit.Pixel);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left-button release completes the reminder; other buttons are ignored.
            if (e.Button == MouseButtons.Left) _owner.Complete();
        }
    }
}
