/*
 * Animates a topmost, click-through layered window that morphs a rounded rectangle between a small
 * pill and a larger search-box rectangle, in either direction. NestMorph keeps one Shell form and
 * passes each Open or Close to its Start. Start retargets five springs (centre x, top y, width,
 * height, corner radius) and sizes the window to cover both rectangles. A background thread waits
 * on DwmFlush and queues Frame onto the UI thread, which integrates the springs, renders
 * crossfaded snapshots into a bitmap and uploads it with UpdateLayeredWindow. Finish or Cancel
 * stops the pump, hides the window and disposes the snapshots, while NestPageSlide separately
 * slides and crossfades two screenshots for 260 ms and then removes itself.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Threading;
using static VelteRix.Prototype.Native.Win32;
using WinForms = System.Windows.Forms;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 灵动岛 <-> 搜索框的形变：在分层窗口上用弹簧在两个矩形之间插值，
/// 开 = 灵动岛展开成搜索框，合 = 搜索框收回灵动岛。
/// </summary>
internal static class NestMorph
{
    /// <summary>
    /// One shell is shared by every Open and Close, so a call made while a morph runs continues
    /// from the current frame instead of opening a second window.
    /// </summary>
    private static Shell? _shell;

    /// <summary>
    /// False when no shell exists yet, and false again after Finish or Cancel.
    /// </summary>
    public static bool Running => _shell is { Busy: true };

    /// <summary>灵动岛 → 搜索框：宽度先跑、高度稍后跑。</summary>
    public static void Open(Rectangle from, Rectangle to, int radius,
        Bitmap snap, Bitmap pillSnap, Point pillAt,
        Color pillColor, Action done)
    {
        // The snapshots passed here are disposed by the shell when a later Start replaces them or
        // when it hides.
        EnsureShell().Start(from, to, radius, snap, pillSnap, pillAt, pillColor, true, done);
    }

    /// <summary>搜索框 → 灵动岛。</summary>
    public static void Close(Rectangle from, Rectangle to, int radius,
        Bitmap snap, Color pillColor, Action done)
    {
        // Start only replaces the pill snapshot when opening, so closing leaves that field as it
        // was.
        EnsureShell().Start(from, to, radius, snap, null, Point.Empty, pillColor, false, done);
    }

    /// <summary>中止正在跑的形变并收起窗口，不再调用完成回调。</summary>
    public static void Cancel()
    {
        // Does nothing before the first Open or Close, or once the shell is disposed; the
        // cancelled run's callback is dropped.
        if (_shell is { IsDisposed: false }) _shell.Cancel();
    }

    private static Shell EnsureShell()
    {
        // A disposed form cannot be shown again, so a fresh one replaces it.
        if (_shell is null || _shell.IsDisposed) _shell = new Shell();
        return _shell;
    }

    /// <summary>
    /// 带延迟的阻尼弹簧，按固定小步长积分；延迟吃完才开始运动。
    /// </summary>
    private sealed class Spring
    {
        /// <summary>
        /// X is the current value, V its velocity per second, Target the rest point, Omega the
        /// angular frequency, Zeta the damping ratio, Delay the seconds left before motion starts.
        /// </summary>
        public double X, V, Target, Omega, Zeta, Delay;

        public void Set(double response, double damping)
        {
            // Response is the undamped period in seconds; for 0.4 s, Omega = 2π/0.4 ≈ 15.7 rad/s.
            Omega = 2 * Math.PI / response;
            Zeta = damping;
        }

        public void Reset(double v)
        {
            // Leaves the spring at rest on v with no pending delay, so Near is true at once.
            X = v;
            V = 0;
            Target = v;
            Delay = 0;
        }

        public void Step(double dt)
        {
            // Leftover delay is not carried into motion: a step that crosses zero is spent
            // entirely waiting.
            if (Delay > 0)
            {
                Delay -= dt;
                return;
            }
            // Pull toward Target plus damping proportional to velocity; Zeta below 1 lets the
            // value overshoot before settling.
            double a = -Omega * Omega * (X - Target) - 2 * Zeta * Omega * V;
            V += a * dt;
            // Position uses the velocity already updated in this step (semi-implicit Euler).
            X += V * dt;
        }

        /// <summary>
        /// Velocity tolerance is twelve times the position tolerance: with eps 2.5 the spring
        /// counts as settled within 2.5 px and under 30 px/s.
        /// </summary>
        public bool Near(double eps) =>
            Delay <= 0 && Math.Abs(X - Target) < eps && Math.Abs(V) < eps * 12;
    }

    /// <summary>
    /// Borderless form that the extended styles below turn into a topmost, click-through,
    /// non-activating tool window whose content is set by Push.
    /// </summary>
    private sealed class Shell : WinForms.Form
    {
        private const int WS_EX_TOPMOST = 0x00000008;
        private const int WS_EX_TRANSPARENT = 0x00000020;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int SW_HIDE = 0;
        private const int SW_SHOWNOACTIVATE = 4;

        private Bitmap? _snap;
        private Bitmap? _pillSnap;
        private Point _pillAt;
        private Rectangle _full;               // 展开态（搜索框）矩形
        /// <summary>
        /// Pill height, the zero point of Progress.
        /// </summary>
        private double _pillH;
        private double _pillCx, _pillY;        // 灵动岛的水平中心与顶边
        /// <summary>
        /// Screen rectangle of the window itself; render coordinates are shape coordinates minus
        /// its X and Y.
        /// </summary>
        private Rectangle _area;
        /// <summary>
        /// _nestColor is sampled from the search-box snapshot in Start.
        /// </summary>
        private Color _pillColor, _nestColor;
        private bool _opening;
        private Action? _done;
        /// <summary>
        /// Backing bitmap reused across frames and recreated only when the _area size changes.
        /// </summary>
        private Bitmap? _work;
        private nint _memDc = nint.Zero;
        private double _last;                  // 上一帧的时钟读数（秒）

        private readonly Spring _x = new(), _y = new(), _w = new(), _h = new(), _r = new();
        private readonly Stopwatch _clock = new();

        /// <summary>
        /// Blocks until the desktop compositor's next frame, pacing the pump thread at the display
        /// refresh.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        /// <summary>
        /// Set by Start, cleared by Finish and Cancel; Frame returns at once while it is false.
        /// </summary>
        public bool Busy { get; private set; }

        public Shell()
        {
            base.FormBorderStyle = WinForms.FormBorderStyle.None;
            base.ShowInTaskbar = false;
            base.StartPosition = WinForms.FormStartPosition.Manual;
            // Forces handle creation in the constructor, so ShowWindow and Push can use Handle
            // before the form is ever shown.
            _ = Handle;
        }

        protected override WinForms.CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // TRANSPARENT lets mouse input fall through, NOACTIVATE keeps focus elsewhere,
                // TOOLWINDOW keeps it off the taskbar, and LAYERED enables per-pixel alpha.
                cp.ExStyle |= WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE;
                return cp;
            }
        }

        protected override bool ShowWithoutActivation => true;

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            int on = 1;
            // Turns off DWM show and hide transitions for this window; a failing call is ignored.
            try { Native.Win32.DwmSetWindowAttribute(Handle, Native.Win32.DWMWA_TRANSITIONS_FORCEDISABLED, ref on, 4); }
            catch { }
        }

        public void Start(Rectangle from, Rectangle to, int radius,
            Bitmap snap, Bitmap? pillSnap, Point pillAt,
            Color pillColor, bool opening, Action done)
        {
            // Decides below whether the springs restart from `from` or keep their current
            // mid-flight state.
            bool was = Busy;
            // Bumping the generation stops any deferred hide queued by an earlier opening Finish.
            _gen++;
            var priorDone = _done;          // 上一轮没走完的完成回调要先执行
            _done = done;
            // The old snapshot is disposed unless the same instance is passed again.
            if (_snap is not null && !ReferenceEquals(_snap, snap)) _snap.Dispose();
            _snap = snap;
            if (opening)
            {
                if (_pillSnap is not null && !ReferenceEquals(_pillSnap, pillSnap)) _pillSnap.Dispose();
                _pillSnap = pillSnap;
                _pillAt = pillAt;
            }
            _pillColor = pillColor;
            // Uses the new snapshot, so the fill colour matches the content being shown.
            _nestColor = SampleBackground(snap);
            _opening = opening;

            // _full is always the search-box rectangle and pill always the pill, whichever
            // direction runs.
            _full = opening ? to : from;
            var pill = opening ? from : to;
            _pillH = pill.Height;
            _pillCx = pill.X + pill.Width / 2.0;
            _pillY = pill.Y;

            // 在跑时从当前中间帧接着走，不重置弹簧
            if (!was)
            {
                _x.Reset(from.X + from.Width / 2.0);
                _y.Reset(from.Y);
                _w.Reset(from.Width);
                _h.Reset(from.Height);
                // Opening starts fully rounded (half the pill height); closing starts at the
                // search-box radius and, per the targets below, ends at half the pill height.
                _r.Reset(opening ? from.Height / 2.0 : radius);
            }
            else
            {
                // Only reached when interrupting a running morph; exceptions are swallowed so the
                // new run still starts.
                try { priorDone?.Invoke(); } catch { }
            }
            _x.Target = to.X + to.Width / 2.0;
            _y.Target = to.Y;
            _w.Target = to.Width;
            _h.Target = to.Height;
            _r.Target = opening ? radius : to.Height / 2.0;

            if (opening)
            {
                // Width, x and radius use a 0.4 s period and height and y 0.46 s, so the box
                // widens before it grows tall; closing uses one stiffer setting for all five.
                _x.Set(0.4, 0.76); _w.Set(0.4, 0.76); _r.Set(0.4, 0.9);
                _y.Set(0.46, 0.84); _h.Set(0.46, 0.84);
                // The 25 ms head start for width only applies from rest; when retargeting
                // mid-flight, height moves at once.
                double dt = was ? 0 : 0.025;
                _x.Delay = 0; _w.Delay = 0; _r.Delay = 0;
                _h.Delay = dt; _y.Delay = dt;
            }
            else
            {
                foreach (var s in new[] { _x, _y, _w, _h, _r }) { s.Set(0.30, 0.92); s.Delay = 0; }
            }

            // 窗口包住起点、终点与当前帧
            var inner = new Rectangle((int)(_x.X - _w.X / 2), (int)_y.X,
                (int)Math.Max(1, _w.X), (int)Math.Max(1, _h.X));
            // Including the current frame keeps an interrupted morph inside the window even where
            // it lies outside both endpoints.
            var span = Rectangle.Union(Rectangle.Union(from, to), inner);
            // Margin for the shadow and spring overshoot: at least 40 px, else 6% of the wider
            // width, e.g. 48 px for an 800 px box.
            int pad = Math.Max(40, (int)(Math.Max(from.Width, to.Width) * 0.06));
            var next = Rectangle.Inflate(span, pad, pad);
            if (next != _area) { _area = next; Bounds = next; }

            Busy = true;
            // With the clock restarted, the first Frame measures dt from here, and Frame's 1.2 s
            // limit also counts from here.
            _last = 0;
            _clock.Restart();
            // Pushes the starting frame before showing, so the window's first visible content is
            // that frame.
            Render();
            if (!Visible) ShowWindow(Handle, SW_SHOWNOACTIVATE);
            // Starts the pump thread only if none is running.
            StartVsync();
        }

        public void Cancel()
        {
            // _stop ends the pump loop, and clearing Busy makes any frame already queued return
            // without drawing.
            _stop = true;
            Busy = false;
            _done = null;
            // Also invalidates a deferred hide from an opening Finish, since HideShell runs right
            // here.
            _gen++;
            HideShell();
        }

        // 取截图第 3 行中部若干点的平均色作为底色
        private static Color SampleBackground(Bitmap b)
        {
            try
            {
                // Images shorter than four rows fall back to their last row.
                int cx = b.Width / 2, y = Math.Min(b.Height - 1, 3);
                long r = 0, g = 0, bl = 0;
                int n = 0;
                // Nine samples from cx−24 to cx+24 in 6 px steps, each clamped to the image edges.
                for (int k = -24; k <= 24; k += 6)
                {
                    int x = Math.Clamp(cx + k, 0, b.Width - 1);
                    var px = b.GetPixel(x, y);
                    r += px.R; g += px.G; bl += px.B; n++;
                }
                return Color.FromArgb(255, (int)(r / n), (int)(g / n), (int)(bl / n));
            }
            catch { return Color.FromArgb(255, 246, 246, 248); }
        }

        // ===== vsync 泵 =====

        private volatile bool _stop = true;

        /// <summary>
        /// 后台线程用 DwmFlush 等下一 vblank，再把一帧投递到 UI 线程。
        /// </summary>
        private void StartVsync()
        {
            // A second Start while the thread still runs reuses it.
            if (!_stop) return;
            _stop = false;
            new Thread(() =>
            {
                try
                {
                    while (!_stop)
                    {
                        DwmFlush();
                        // Rechecked after the wait so no frame is queued once Finish or Cancel ran
                        // during DwmFlush.
                        if (_stop) break;
                        // BeginInvoke 背压：回调慢于 vblank 时不让帧堆到 UI 队列里
                        if (Interlocked.CompareExchange(ref _pending, 1, 0) == 0)
                            BeginInvoke(new Action(() =>
                            {
                                // Cleared before Frame so the next vblank can queue another frame
                                // while this one renders.
                                Interlocked.Exchange(ref _pending, 0);
                                // Covers a Cancel, Finish or disposal between queuing and running.
                                if (!_stop && !IsDisposed) Frame();
                            }));
                    }
                }
                catch { /* 句柄没了或应用退出 */ }
            })
            { IsBackground = true, Name = "NestMorphVsync" }.Start();
        }

        private int _pending, _gen;   // _gen：每次 Start/Cancel 自增，Finish 里延后的收起用它判断是否已开始下一轮

        private void Frame()
        {
            if (!Busy) return;
            double now = _clock.Elapsed.TotalSeconds;
            // Caps the step at 50 ms, so a stalled UI thread advances the animation by at most
            // that much.
            double dt = Math.Clamp(now - _last, 0, 0.05);
            _last = now;
            // 4 ms substeps; a 50 ms gap gives twelve 4 ms steps and one 2 ms step, and the 1e-9
            // margin stops float drift from adding a near-zero extra step.
            for (double rem = 0; rem < dt - 1e-9; rem += 0.004)
            {
                double step = Math.Min(0.004, dt - rem);
                _x.Step(step);
                _y.Step(step);
                _w.Step(step);
                _h.Step(step);
                _r.Step(step);
            }

            // Opening settles with a looser 2.5 px tolerance, closing with 1 px; radius always
            // uses 1.
            double eps = _opening ? 2.5 : 1.0;
            // After 1.2 s since Start the morph ends whatever the springs are doing.
            if ((_x.Near(eps) && _y.Near(eps) && _w.Near(eps) && _h.Near(eps) && _r.Near(1.0)) || now > 1.2)
            {
                // Snaps every spring onto its target so the last render shows the exact end
                // rectangle.
                _x.Reset(_x.Target); _y.Reset(_y.Target); _w.Reset(_w.Target); _h.Reset(_h.Target); _r.Reset(_r.Target);
                Render();
                Finish();
                return;
            }
            Render();
        }

        private void Finish()
        {
            _stop = true;
            Busy = false;                  // 先于完成回调：回调里可能开始下一轮
            var done = _done;
            _done = null;
            // Captured so the deferred hide can tell whether Start or Cancel ran in between.
            int gen = _gen;
            if (_opening)
            {
                // 开：先回调，下一拍再收起；期间若已重新 Start 则不收
                try { done?.Invoke(); } catch { }
                // Checks both Busy and the generation, because Cancel clears Busy yet still bumps
                // _gen.
                BeginInvoke(new Action(() => { if (!Busy && gen == _gen) HideShell(); }));
            }
            else
            {
                // 合：先收起再回调
                HideShell();
                // When closing, the overlay is already hidden when the callback runs.
                try { done?.Invoke(); } catch { }
            }
        }

        private void HideShell()
        {
            // Snapshots are released on every hide; _work and the memory DC stay for the next run.
            if (IsHandleCreated) ShowWindow(Handle, SW_HIDE);
            _snap?.Dispose(); _snap = null;
            _pillSnap?.Dispose(); _pillSnap = null;
        }

        // 高度从灵动岛到展开态的进度
        private double Progress()
        {
            // E.g. a 400 px search box and a 36 px pill give span 364, so a current height of 218
            // yields 0.5; spring overshoot can push it up to 1.2.
            double span = _full.Height - _pillH;
            // Equal heights give a span under 1 and report full progress instead of dividing by
            // zero.
            return span < 1 ? 1 : Math.Clamp((_h.X - _pillH) / span, 0, 1.2);
        }

        private void Render()
        {
            int w = _area.Width, h = _area.Height;
            if (w <= 0 || h <= 0) return;
            if (_work is null || _work.Width != w || _work.Height != h)
            {
                _work?.Dispose();
                _work = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            }

            using (var g = Graphics.FromImage(_work))
            {
                // Transparent clear keeps everything outside the shape see-through in the layered
                // window.
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // Size is floored at 2 px and radius clamped to half the smaller side, keeping the
                // rounded path valid.
                float x = (float)Math.Max(2, _w.X);
                float y = (float)Math.Max(2, _h.X);
                float rx = (float)(_x.X - x / 2) - _area.X;
                float ry = (float)(_y.X) - _area.Y;
                float rr = (float)Math.Clamp(_r.X, 1, Math.Min(x, y) / 2);

                // Overshoot above 1 is ignored for fades and the shadow.
                double t = Math.Min(1, Progress());

                // 阴影随展开进度加深
                int shadow = (int)Math.Round(22 * SmoothStep(0.05, 0.6, t));
                if (shadow > 0)
                {
                    // Seven layers, outermost first, each shifted down and enlarged; at shadow 22
                    // their alphas run 1, 4, … 19 from outer to inner.
                    for (int i = 7; i >= 1; i--)
                    {
                        using var path = RR(rx - i * 1.2f, ry + i * 1.7f, x + i * 2.4f, y + i * 1.6f, rr + i * 1.2f);
                        using var b = new SolidBrush(Color.FromArgb(Math.Max(0, shadow - i * 3), 0, 0, 0));
                        g.FillPath(b, path);
                    }
                }

                using var path2 = RR(rx, ry, x, y, rr);
                // 底色从灵动岛墨色过渡到搜索框底色
                double pillAmb = SmoothStep(0, 0.5, t);
                using (var sb = new SolidBrush(Lerp(_pillColor, _nestColor, pillAmb)))
                    g.FillPath(sb, path2);
                // The clip keeps the snapshots inside the rounded outline; Restore removes it
                // before the border is drawn.
                var gs = g.Save();
                g.SetClip(path2);
                // The pill snapshot fades out over the first quarter of progress and the
                // search-box snapshot fades in from 0.35 to 0.85, so between them only the fill
                // shows.
                double nestA = 1 - SmoothStep(0, 0.25, t);
                if (_pillSnap is not null && nestA > 0.01)
                {
                    // The pill snapshot keeps its original offset from the pill's centre and top,
                    // so it travels with the shape at native size.
                    float px = (float)(_x.X - _pillCx) + _pillAt.X - _area.X;
                    float py = (float)(_y.X - _pillY) + _pillAt.Y - _area.Y;
                    DrawAlpha(g, _pillSnap, new RectangleF(px, py, _pillSnap.Width, _pillSnap.Height), nestA);
                }
                double a = SmoothStep(0.35, 0.85, t);
                if (_snap is not null && a > 0.01)
                {
                    // 搜索框内容按当前宽度缩放
                    float scale = x / Math.Max(1, _full.Width);
                    // Height scales by the same factor as width, keeping the aspect ratio; the
                    // clip trims whatever exceeds the current height.
                    DrawAlpha(g, _snap, new RectangleF(rx, ry, _full.Width * scale, _full.Height * scale), a);
                }
                g.Restore(gs);

                // 1px 发丝边：深底用白、浅底用黑
                using (var pen = new Pen(_nestColor.GetBrightness() < 0.4f
                    ? Color.FromArgb(46, 255, 255, 255) : Color.FromArgb(30, 0, 0, 0), 1f))
                    g.DrawPath(pen, path2);
            }

            Push();
        }

        private static void DrawAlpha(Graphics g, Bitmap b, RectangleF dst, double a)
        {
            // Near-opaque draws skip ImageAttributes.
            if (a >= 0.995) { g.DrawImage(b, dst); return; }
            using var attr = new ImageAttributes();
            // A new ColorMatrix starts as identity, so setting Matrix33 only multiplies source
            // alpha by a.
            attr.SetColorMatrix(new ColorMatrix { Matrix33 = (float)a });
            // The point-array overload (top-left, top-right, bottom-left) allows a fractional
            // destination together with ImageAttributes.
            var pts = new[] { new PointF(dst.Left, dst.Top), new PointF(dst.Right, dst.Top), new PointF(dst.Left, dst.Bottom) };
            g.DrawImage(b, pts, new RectangleF(0, 0, b.Width, b.Height), GraphicsUnit.Pixel, attr);
        }

        private static Color Lerp(Color a, Color b, double t)
        {
            // t of 0 gives a, 1 gives b, each channel rounded.
            int L(int u, int v) => (int)Math.Round(u + (v - u) * t);
            return Color.FromArgb(L(a.A, b.A), L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
        }

        private static double SmoothStep(double a, double b, double v)
        {
            // Zero at or below a and one at or above b; e.g. SmoothStep(0.35, 0.85, 0.6) gives u
            // 0.5 and result 0.5.
            double u = Math.Clamp((v - a) / (b - a), 0, 1);
            return u * u * (3 - 2 * u);
        }

        private static GraphicsPath RR(float x, float y, float w, float h, float r)
        {
            var p = new GraphicsPath();
            // Corner diameter is capped by the shorter side and kept at least 1 so AddArc never
            // gets a zero size.
            float d = Math.Max(1, Math.Min(r * 2, Math.Min(w, h)));
            // Arcs run clockwise from the top-left; GraphicsPath joins consecutive arcs with
            // straight edges.
            p.AddArc(x, y, d, d, 180, 90);
            p.AddArc(x + w - d, y, d, d, 270, 90);
            p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            p.AddArc(x, y + h - d, d, d, 90, 90);
            p.CloseFigure();
            return p;
        }

        // ===== 分层窗口上传 =====

        private void Push()
        {
            if (_work is null || !IsHandleCreated) return;
            // The memory DC is kept across frames, while the screen DC and HBITMAP are per frame
            // and freed in finally.
            if (_memDc == nint.Zero) _memDc = CreateCompatibleDC(nint.Zero);
            nint screen = GetDC(nint.Zero);
            nint hbmp = nint.Zero, old = nint.Zero;
            try
            {
                hbmp = _work.GetHbitmap(Color.FromArgb(0));
                old = SelectObject(_memDc, hbmp);
                var dst = new POINT { x = _area.X, y = _area.Y };
                var size = new SIZE { cx = _work.Width, cy = _work.Height };
                var src = new POINT { x = 0, y = 0 };
                // AlphaFormat 1 is AC_SRC_ALPHA and the final flag 2 is ULW_ALPHA; the call also
                // moves and sizes the window to _area.
                var bf = new BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
                UpdateLayeredWindow(Handle, screen, ref dst, ref size, _memDc, ref src, 0, ref bf, 2);
            }
            catch { /* 偶发的句柄/资源问题，下一帧还会再推 */ }
            finally
            {
                // Restores the previous bitmap into the DC before the HBITMAP is deleted.
                if (old != nint.Zero) SelectObject(_memDc, old);
                if (hbmp != nint.Zero) DeleteObject(hbmp);
                ReleaseDC(nint.Zero, screen);
            }
        }
    }
}

/// <summary>
/// 页面转场：新旧两张截图叠在原位，旧的滑走淡出、新的滑入淡现。
/// </summary>
internal sealed class NestPageSlide : WinForms.Control
{
    /// <summary>
    /// Transition length in milliseconds.
    /// </summary>
    const double Ms = 260;

    readonly Bitmap _old, _new;
    readonly Rectangle _src;          // 截屏区域
    readonly int _dir;                // +1 新内容从右进；-1 从左进
    readonly System.Diagnostics.Stopwatch _sw = new();
    readonly WinForms.Timer _t = new() { Interval = 10 };
    /// <summary>
    /// Guards Finish against the timer and a click both calling it.
    /// </summary>
    bool _done;

    public NestPageSlide(Bitmap oldShot, Bitmap newShot, Rectangle area, int dir)
    {
        _old = oldShot; _new = newShot; _src = area; _dir = dir;
        // Opaque is possible because OnPaint always covers the whole client area with the new
        // image first.
        SetStyle(WinForms.ControlStyles.Opaque | WinForms.ControlStyles.OptimizedDoubleBuffer
            | WinForms.ControlStyles.UserPaint | WinForms.ControlStyles.AllPaintingInWmPaint, true);
        // Placed over the same area it captured, so the first frame lines up with the content
        // underneath.
        Bounds = area;
        _t.Tick += (_, _) =>
        {
            // Past 260 ms the control removes itself instead of painting a last frame.
            if (_sw.Elapsed.TotalMilliseconds >= Ms) Finish();
            else Invalidate();
        };
    }

    public void Start()
    {
        _sw.Restart();
        _t.Start();
        // Raised above its siblings so it covers the live content while it runs.
        BringToFront();
    }

    void Finish()
    {
        if (_done) return;
        _done = true;
        _t.Stop();
        var parent = Parent;
        // Parent is read first because removal clears it.
        parent?.Controls.Remove(this);
        Dispose();
        // Repaints the parent and the children now uncovered.
        parent?.Invalidate(true);
    }

    protected override void OnPaint(WinForms.PaintEventArgs e)
    {
        var g = e.Graphics;
        double p = Math.Min(1.0, _sw.Elapsed.TotalMilliseconds / Ms);
        // Cubic ease-out: halfway through, p 0.5 gives ease 0.875.
        double ease = 1 - Math.Pow(1 - p, 3);
        // 21 px at 96 DPI, scaled by the value MonoDpi.Of returns, e.g. 31.5 px at 144.
        float travel = (float)(21 * MonoDpi.Of(this) / 96.0);    // 滑动距离
        g.InterpolationMode = InterpolationMode.Bilinear;
        g.DrawImage(_new, ClientRectangle, _src, GraphicsUnit.Pixel);   // 底：新内容静止铺满
        Draw(g, _old, (float)(-_dir * travel * ease), 1 - ease);     // 顶：旧内容滑走淡出
        Draw(g, _new, (float)(_dir * travel * (1 - ease)), ease);     // 新：滑入淡现
    }

    private void Draw(Graphics g, Bitmap b, float dx, double a)
    {
        if (a <= 0.01) return;
        // Full control size, shifted horizontally by dx.
        var rect = new Rectangle((int)Math.Round((double)dx), 0, Width, Height);
        if (a >= 0.99) { g.DrawImage(b, rect, _src, GraphicsUnit.Pixel); return; }
        using var attr = new ImageAttributes();
        attr.SetColorMatrix(new ColorMatrix { Matrix33 = (float)a });
        g.DrawImage(b, rect, _src.X, _src.Y, _src.Width, _src.Height, GraphicsUnit.Pixel, attr);
    }

    protected override void OnMouseDown(WinForms.MouseEventArgs e) => Finish();   // 转场中点一下=即刻就位

    protected override void Dispose(bool disposing)
    {
        // Both screenshots are disposed with the control.
        if (disposing) { _t.Dispose(); _old.Dispose(); _new.Dispose(); }
        base.Dispose(disposing);
    }
}
