/*
 * Provides the shared shell for note windows: a borderless, rounded, drop-shadowed form hosting a
 * NoteWebView and a NoteBridge. A subclass calls LoadPage, which retries navigation and then calls
 * Reveal; a 1.2-second timer calls Reveal anyway if loading stalls or fails. Reveal and
 * FadeOutAndClose share one 15 ms timer and stopwatch that drive an eased opacity fade, plus an
 * optional bounds morph set earlier through MorphFrom. IsOpened becomes true only when the fade-in
 * ends, and Closing guards against repeated closes.
 */
using System.Runtime.InteropServices;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 详情窗与编辑窗共用的外壳：无边框圆角窗 + NoteWebView + NoteBridge。页面就绪（或等满 1.2 秒）后
/// 淡入，可从一个矩形形变到目标位置；拖动交给系统标题栏拖动。
/// </summary>
internal abstract class NoteWindowBase : Form
{
    private const double FadeMs = 160;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    protected TileCustomItem _item;
    protected TileWindow? _tile;
    protected bool _quiet;
    protected readonly bool _persist;
    /// <summary>
    /// Set when closing starts, whether by fade-out, ForceClose or form close, so later focus or
    /// animation callbacks can bail out.
    /// </summary>
    protected bool Closing;

    /// <summary>
    /// Drives both fade-in and fade-out; _fadeOut says which, and _fxClock measures progress from
    /// the start of the current animation.
    /// </summary>
    private readonly System.Windows.Forms.Timer _fx = new() { Interval = 15 };
    /// <summary>
    /// Fallback reveal: fires once after 1.2 s in case the page never reports ready.
    /// </summary>
    private readonly System.Windows.Forms.Timer _readyT = new() { Interval = 1200 };
    private readonly System.Diagnostics.Stopwatch _fxClock = new();
    private Rectangle _fxFrom, _fxTo;
    private bool _fadeOut;

    public NoteWebView WebView { get; }
    public NoteBridge Bridge { get; }
    /// <summary>静默预热窗或调试钩子开的窗：不挡调试命令，也不因失焦收起。</summary>
    public bool IsDebugQuiet => _quiet || _persist;
    public bool PageReady => WebView.IsPageReady;
    /// <summary>淡入 / 形变结束。</summary>
    public bool IsOpened { get; private set; }
    public string ItemId => _item.Id;

    protected NoteWindowBase(TileCustomItem item, TileWindow? tile, bool editor, bool isNew, bool quiet, bool persist)
    {
        _item = item;
        _tile = tile;
        _quiet = quiet;
        _persist = persist;
        bool dark = NoteStore.Skin() == "dark";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // 编辑窗进任务栏；详情窗是贴在列表旁的浮窗，不进
        ShowInTaskbar = editor && !quiet;
        KeyPreview = true;
        BackColor = dark ? Color.FromArgb(30, 31, 34) : Color.FromArgb(247, 247, 249);
        Text = string.IsNullOrEmpty(item.Title) ? "待办详情" : item.Title;
        Opacity = 0;
        WebView = new NoteWebView();
        Controls.Add(WebView);
        Bridge = new NoteBridge(this, WebView, item, editor, isNew);
        Bridge.DragRequested = BeginDrag;
        _fx.Tick += (_, _) => FxTick();
        _readyT.Tick += (_, _) => { _readyT.Stop(); Reveal(); };
    }

    /// <summary>
    /// Converts DIP to device pixels for this window's monitor; e.g. 14 DIP at 144 DPI is 21 px.
    /// </summary>
    protected int S(double dip) => (int)Math.Round(dip * MonoDpi.Of(this) / 96.0);

    /// <summary>
    /// Quiet windows are shown without taking focus from the current window.
    /// </summary>
    protected override bool ShowWithoutActivation => _quiet;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (Width <= 0 || Height <= 0) return;
        using var path = TodoCenterWindow.RR(new RectangleF(0, 0, Width, Height), S(14));
        // The old region is disposed before being replaced on every resize, so rounded clipping
        // follows the new size.
        Region?.Dispose();
        Region = new Region(path);
    }

    /// <summary>载入页面；导航失败重试两次（DebugFailNav 可以人为制造失败）。</summary>
    protected async void LoadPage(string page)
    {
        _readyT.Start();
        // Three attempts in total (attempt 0 to 2), 400 ms apart; after the last failure it
        // returns without revealing, leaving the ready timer to show the window.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (NoteWindows.DebugFailNav > 0)
                {
                    NoteWindows.DebugFailNav--;
                    throw new InvalidOperationException("debug failnav");
                }
                await WebView.NavigateAsync(page);
                break;
            }
            catch (Exception ex)
            {
                NoteStore.Log($"{page} navigate failed (try {attempt + 1}): {ex.Message}");
                if (attempt >= 2 || IsDisposed) return;
                await Task.Delay(400);
                if (IsDisposed) return;
            }
        }
        if (IsDisposed) return;
        Bridge.SendLoad();
        Reveal();
    }

    /// <summary>淡入；设了 from 就同时从 from 形变到当前位置。静默窗不上屏。</summary>
    protected void Reveal()
    {
        _readyT.Stop();
        // A fade-in already running is left alone, while a running fade-out is taken over and
        // turned back into a fade-in.
        if (IsOpened || IsDisposed || _quiet || _fx.Enabled && !_fadeOut) return;
        _fxTo = Bounds;
        _fadeOut = false;
        // With reduced motion the window appears at full opacity at its target bounds immediately
        // and counts as opened.
        if (NoteMotion.ReducedMotion()) { _fxFrom = Rectangle.Empty; Opacity = 1; Opened(); return; }
        if (!_fxFrom.IsEmpty) Bounds = _fxFrom;
        _fxClock.Restart();
        _fx.Start();
    }

    protected void MorphFrom(Rectangle? from) => _fxFrom = from ?? Rectangle.Empty;

    private void Opened()
    {
        IsOpened = true;
        OnOpened();
    }

    protected virtual void OnOpened() { }

    public void FadeOutAndClose()
    {
        if (Closing || IsDisposed) return;
        Closing = true;
        // A window that never finished opening, or any window under reduced motion, closes at once
        // without fading.
        if (!IsOpened || NoteMotion.ReducedMotion()) { Close(); return; }
        _fxFrom = Rectangle.Empty;
        _fadeOut = true;
        _fxClock.Restart();
        _fx.Start();
    }

    private void FxTick()
    {
        if (IsDisposed) { _fx.Stop(); return; }
        double t = Math.Min(1, _fxClock.Elapsed.TotalMilliseconds / FadeMs);
        // Cubic ease-out: t = 0.5 gives e = 0.875, so most of the change happens early.
        double e = 1 - Math.Pow(1 - t, 3);
        Opacity = _fadeOut ? 1 - e : e;
        if (!_fadeOut && !_fxFrom.IsEmpty)
        {
            // Interpolates each bounds component from _fxFrom to _fxTo by the eased fraction,
            // during fade-in only.
            int L(int a, int b) => (int)Math.Round(a + (b - a) * e);
            Bounds = new Rectangle(L(_fxFrom.X, _fxTo.X), L(_fxFrom.Y, _fxTo.Y), L(_fxFrom.Width, _fxTo.Width), L(_fxFrom.Height, _fxTo.Height));
        }
        if (t < 1) return;
        _fx.Stop();
        if (_fadeOut) { Close(); return; }
        _fxFrom = Rectangle.Empty;
        Opened();
    }

    private void BeginDrag()
    {
        ReleaseCapture();
        // Releasing capture and posting a caption click hands the drag to the system's own
        // window-move loop.
        SendMessage(Handle, 0xA1 /*WM_NCLBUTTONDOWN*/, 2 /*HTCAPTION*/, 0);
    }

    public void BringToFrontReliably()
    {
        if (IsDisposed) return;
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Before the open animation ends, FxTick owns the opacity, so it is forced to 1 only
        // afterwards.
        if (IsOpened) Opacity = 1;
        Activate();
        BringToFront();
        SetForegroundWindow(Handle);
    }

    /// <summary>工作区中央或贴着 anchor 放一个 size 大小的窗口（夹在工作区内）。</summary>
    protected static Rectangle CenterOn(Rectangle anchor, Size size)
    {
        var wa = Screen.FromRectangle(anchor).WorkingArea;
        // Centres on the anchor, then clamps into its screen's working area; e.g. a 400-wide
        // window on an anchor at x 0 to 200 starts at -100 and is pushed to the working-area left
        // edge.
        int x = anchor.X + (anchor.Width - size.Width) / 2, y = anchor.Y + (anchor.Height - size.Height) / 2;
        x = Math.Max(wa.Left, Math.Min(x, wa.Right - size.Width));
        y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - size.Height));
        return new Rectangle(x, y, size.Width, size.Height);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        Closing = true;
        _fx.Stop(); _fx.Dispose();
        _readyT.Stop(); _readyT.Dispose();
        // Timers are stopped and disposed and the bridge detached so no tick or page message
        // reaches a closed form.
        Bridge.Detach();
    }
}
