/*
 * Plays the zoom animation that carries a folder from a small source rectangle to the file manager
 * window, using a topmost, click-through layered window as the moving shadow. Play finishes any
 * running animation, then a ZoomRun takes one of two paths. If the window was hidden or minimized,
 * it is shown at zero opacity, the folder opens quietly, and a spring-driven shape grows from the
 * source to the full window, fading from a folder glyph to a captured image of the window before
 * handing over. If the window was already visible, its old contents are captured, the folder
 * opens, and that image flies toward a third-size rectangle at the window centre while fading out.
 * A WinForms timer drives the frames, drawn with GDI+ into a DIB shared with a memory DC and
 * pushed with UpdateLayeredWindow; Finished is raised after each run releases its resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.UI.Files;

// 点猫窝格子打开文件管理器：一个影子从格子长到窗口。
//
// 起点是猫窝格子的矩形，终点是窗口；圆角从格子的 13 px 接到窗口的 8 px。窗口原本隐藏时
// 影子按欠阻尼弹簧长大，抓到真窗口画面后淡入画面再交接；窗口原本可见时只把旧画面从格子
// 飞到窗口中心的三分之一大小，用 0.16 s。
//
// 圆角和阴影都画进一个 32 位 DIB、用 UpdateLayeredWindow 贴到一个层叠窗口上；每帧只做
// 一次 GDI 推送。交接时关掉 DWM 的窗口过渡动画，收尾时再打开。
internal static class OpenZoomAnimator {
    // 弹簧 0.32 s 后到位即可收尾，最长 0.512 s；窗口已可见时只飞 0.16 s。
    private const double Zeta = 0.82, Omega = 19.634954084936208, SettleSec = 0.32, MaxSec = 0.512, FlySec = 0.16;
    /// <summary>
    /// Radii and shadow sizes are in DIPs and are multiplied by the window's scale before use, so
    /// at 150% the shadow sigma becomes 41.25 px.
    /// </summary>
    private const float RadiusFromDip = 13f, RadiusToDip = 8f;
    private const float ShadowAlphaMax = 0.25f, ShadowOffsetDip = 21f, ShadowSigmaDip = 27.5f;
    /// <summary>
    /// Matches the 176×144 master bitmap built by MakeGlyphMaster, so the glyph keeps its
    /// proportions when fitted into the shape.
    /// </summary>
    private const float GlyphAspect = 176f / 144f;
    private const int TimerMs = 15;
    private const int DwmaTransitionsForcedisabled = 3;
    private const uint SpiGetClientAreaAnimation = 0x1042;
    private const uint UlwAlpha = 0x2;
    /// <summary>
    /// Extended styles OR-ed into the ghost window's CreateParams; layered is required for
    /// UpdateLayeredWindow, and transparent lets mouse input fall through to what lies below.
    /// </summary>
    private const int WsExTransparent = 0x20, WsExToolWindow = 0x80, WsExLayered = 0x80000;
    private const int WsExNoActivate = 0x08000000, WsExTopMost = 8;

    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

    /// <summary>
    /// True from Play until the run's Finish clears the static field.
    /// </summary>
    public static bool IsRunning => _current != null;
    /// <summary>
    /// Holds at most one run; Finish clears it only while it still points at that same run.
    /// </summary>
    private static ZoomRun _current;

    // 调试运行时设置：非空时每隔几帧把画面截图存到这个目录。
    public static string DebugDir { get; set; }
    /// <summary>
    /// Raised at the end of every run, including runs that end at once because no window image
    /// could be captured.
    /// </summary>
    public static event Action Finished;     // 一次动画收尾
    public static string DebugTag { get; set; } = "x";

    /// <summary>
    /// Tags debug-run messages so they stand apart from the per-run timing lines in the same log.
    /// </summary>
    internal static void dfo(string m) => Log("[debug] " + m);      // -> the log file
    // 每次运行都留一份耗时记到日志里，出了问题翻日志就能看见。
    internal static void Log(string msg) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {msg}{Environment.NewLine}");
        } catch { }
    }

    /// <summary>
    /// Resolved once, under the user's local application data folder.
    /// </summary>
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelviDex", "open_zoom.log");

    // 系统"在窗口中显示动画"选项（SPI_GETCLIENTAREAANIMATION）；读失败视为开（默认值就是开）
    public static bool AnimationsEnabled() {
        try {
            bool on = true;
            return SystemParametersInfo(SpiGetClientAreaAnimation, 0, ref on, 0) ? on : true;
        } catch { return true; }
    }

    /// <summary>
    /// The previous run is finished first, which hands its window over and raises Finished, before
    /// the new run is stored and started.
    /// </summary>
    public static void Play(FileManagerWindow win, string path, string selectFile, Rectangle src) {
        Abort();
        _current = new ZoomRun(win, path, selectFile, src);
        _current.Begin();
    }

    // 前一段还在跑时不硬切断：先让它收尾交接，再开新的。
    private static void Abort() {
        var live = _current;
        if (live == null) return;
        try { live.Finish(); } catch (Exception e) { Log("中止动画失败: " + e.Message); }
    }

    /// <summary>
    /// Takes the text after "openzoom=" up to the first line break, so "x=1\nopenzoom= C:\\a \r\n"
    /// yields the trimmed path "C:\\a"; without the key or an existing directory, nothing runs.
    /// </summary>
    public static void DebugRun(string dir, string content) {
        const string key = "openzoom=";
        int k = content.IndexOf(key, StringComparison.Ordinal);
        if (k < 0) return;
        string rest = content.Substring(k + key.Length);
        int end = rest.IndexOfAny(new[] { '\r', '\n' });
        string path = (end < 0 ? rest : rest.Substring(0, end)).Trim();
        if (!Directory.Exists(path)) { dfo("路径不存在: " + path); return; }

        var win = FileManager.EnsureWindowForZoom();
        // Remembered so the window's visibility and folder can be restored after both stages.
        bool wasOnScreen = win.Visible && win.WindowState != FormWindowState.Minimized;
        string prevPath = win.CurrentPath;
        // The trailing backslash is trimmed so "C:\\a\\" gives the parent "C:\\"; a root has no
        // parent and falls back to the path itself.
        string parent = Path.GetDirectoryName(path.TrimEnd('\\')) ?? path;

        var nr = NestWindow.DebugSourceRect();
        var screen = Screen.PrimaryScreen.WorkingArea;
        // The first nest cell is used only if it exists and overlaps some screen; otherwise a
        // 44×36 rectangle centred horizontally, 120 px above the bottom of the working area,
        // stands in as the source.
        bool onScreen = nr is { } r && Screen.AllScreens.Any(s => s.Bounds.IntersectsWith(r));
        var src = onScreen ? nr.Value
            : new Rectangle(screen.Left + screen.Width / 2, screen.Bottom - 120, 44, 36);
        string srcSource = onScreen ? "猫窝第一格"
            : nr == null ? "猫窝没有格子，用屏幕底部备用位置"
            : "猫窝隐藏、格子不在屏幕上，用屏幕底部备用位置";
        dfo($"开始：原状态 可见={wasOnScreen} 原文件夹={prevPath} 源矩形={src}（{srcSource}） 系统动画={AnimationsEnabled()}");

        // 两个阶段：先在窗口隐藏时打开，收尾后在窗口可见时打开父文件夹，最后恢复原状态
        int stage = 0;
        Action handler = null;
        handler = () => {
            stage++;
            if (stage == 1) {
                dfo("测试 A 结束，开始测试 B：窗口可见时打开父文件夹 " + parent);
                // ZoomRun copies DebugTag when it is constructed, so the tag must change before
                // the next Open for stage B's snapshots to be labelled differently.
                DebugTag = "v";
                FileManager.Open(parent, null, src);
                return;
            }
            Finished -= handler;
            DebugDir = null;
            try {
                if (!string.IsNullOrEmpty(prevPath)) win.NavigateTo(prevPath, false);
                win.Opacity = 1;
                if (!wasOnScreen) win.Hide();
                dfo($"测试 B 结束，已恢复：可见={wasOnScreen} 文件夹={prevPath}");
            } catch (Exception e) { dfo("恢复失败: " + e.Message); }
        };
        // Order matters: the debug statics are set before Open because the run copies them at
        // construction, the window is hidden so stage A takes the hidden path, and the handler is
        // attached before Open because a run that cannot capture may finish inside that call.
        DebugDir = dir;
        DebugTag = "h";
        if (wasOnScreen) win.Hide();
        Finished += handler;
        FileManager.Open(path, null, src);
    }

    /// <summary>
    /// Returns null for a zero-size window or one without a handle; otherwise the caller owns the
    /// returned bitmap and must dispose it.
    /// </summary>
    private static Bitmap CaptureWin(FileManagerWindow win) {
        int w = win.Width, h = win.Height;
        if (w <= 0 || h <= 0 || !win.IsHandleCreated) return null;
        var bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
        using (var g = Graphics.FromImage(bmp)) {
            IntPtr dc = g.GetHdc();
            try { PrintWindow(win.Handle, dc, 0x2); } finally { g.ReleaseHdc(dc); }  // PW_RENDERFULLCONTENT
        }
        return bmp;
    }

    /// <summary>
    /// Compares the centre pixel with an 8×8 grid at ninths of each side, so a 900×900 image is
    /// sampled at 100, 200 … 800 on each axis; all equal means the window has not painted real
    /// content yet.
    /// </summary>
    private static bool IsUniform(Bitmap b) {
        int c = b.GetPixel(b.Width / 2, b.Height / 2).ToArgb();
        for (int i = 1; i <= 8; i++)
            for (int j = 1; j <= 8; j++)
                if (b.GetPixel(b.Width * i / 9, b.Height * j / 9).ToArgb() != c) return false;
        return true;
    }

    /// <summary>
    /// A folder with no stored color falls back to the default hex color before parsing.
    /// </summary>
    private static Color FolderGlyphColor(string path)
        => FolderColors.ParseColor(FolderColors.GetColor(path) ?? "#F2C14E", FinderTheme.FolderDefault);

    // 归一化欠阻尼弹簧的阶跃响应（ζ=0.82，ω=19.635 rad/s）
    private static double Spring(double t) {
        double omegaD = Omega * Math.Sqrt(1 - Zeta * Zeta);
        double e = Math.Exp(-Zeta * Omega * t);
        return 1.0 - e * (Math.Cos(omegaD * t) + Zeta * Omega / omegaD * Math.Sin(omegaD * t));
    }

    // 按给定宽高比居中放进 box 里的最大矩形。
    private static RectangleF FitAspect(RectangleF box, float aspect) {
        float w = box.Width, h = box.Width / aspect;
        if (h > box.Height) { h = box.Height; w = box.Height * aspect; }
        return new RectangleF(box.X + (box.Width - w) / 2, box.Y + (box.Height - h) / 2, w, h);
    }

    /// <summary>
    /// t is not clamped, so spring overshoot above 1 makes the rectangle briefly larger than the
    /// target.
    /// </summary>
    private static RectangleF Lerp(Rectangle a, Rectangle b, double t) {
        float f = (float)t;
        return new RectangleF(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f,
            a.Width + (b.Width - a.Width) * f, a.Height + (b.Height - a.Height) * f);
    }

    private static float Lerp1(float a, float b, float t) => a + (b - a) * t;
    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    /// <summary>
    /// Clamps to 0..1 first, so negative or overshooting alphas still map to a valid 0..255 byte.
    /// </summary>
    private static int ToByte(float a) => (int)Math.Round(Clamp01(a) * 255f);

    /// <summary>
    /// Scales only the alpha channel by a clamped factor; the caller disposes the returned
    /// attributes.
    /// </summary>
    private static ImageAttributes AlphaAttributes(float a) {
        var m = new ColorMatrix { Matrix00 = 1, Matrix11 = 1, Matrix22 = 1, Matrix33 = Clamp01(a), Matrix44 = 1 };
        var ia = new ImageAttributes();
        ia.SetColorMatrix(m, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
        return ia;
    }

    // 矩形的高斯模糊阴影：二维高斯在两个轴上可分离，每个轴用误差函数算一次，之后每像素一次乘法。
    // skip 里的像素不写（被不透明的窗口本体盖住）。
    private static unsafe void WriteShadow(Bitmap bmp, Rectangle bb, int bx, int by, int bw, int bh,
                                     float sigma, float alpha, Rectangle skip) {
        int W = bb.Width, H = bb.Height;
        double S = sigma * Math.Sqrt(2);
        var fx = new double[W]; var fy = new double[H];
        for (int i = 0; i < W; i++) { double x = bb.X + i + .5; fx[i] = .5 * (Erf((x - bx) / S) - Erf((x - (bx + bw)) / S)); }
        for (int j = 0; j < H; j++) { double y = bb.Y + j + .5; fy[j] = .5 * (Erf((y - by) / S) - Erf((y - (by + bh)) / S)); }

        var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try {
            for (int j = 0; j < H; j++) {
                byte* p = (byte*)(data.Scan0 + j * data.Stride);
                double wy = fy[j] * alpha * 255;
                bool rowSkip = !skip.IsEmpty && j >= skip.Top && j < skip.Bottom;
                for (int i = 0; i < W; i++) {
                    // Jumps to the last skipped column so the loop increment resumes at
                    // skip.Right.
                    if (rowSkip && i >= skip.Left && i < skip.Right) { i = skip.Right - 1; continue; }
                    double v = fx[i] * wy;
                    // Rounds and clamps into a byte, so a product above 255 or at or below 0 does
                    // not wrap.
                    p[i * 4 + 3] = v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + .5);
                }
            }
        } finally { bmp.UnlockBits(data); }
    }

    // 误差函数：Abramowitz & Stegun 7.1.26，最大误差 1.5e-7
    private static double Erf(double x) {
        // The approximation holds for x ≥ 0; the sign is restored afterwards because erf is odd.
        double s = x < 0 ? -1 : 1; x = Math.Abs(x);
        double t = 1 / (1 + 0.3275911 * x);
        double y = 1 - (((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x));
        return s * y;
    }

    /// <summary>
    /// One animation from Begin through timer ticks to Handover and Finish; it owns the ghost
    /// window, the DIB, the DCs and the captured image until Finish releases them.
    /// </summary>
    private sealed class ZoomRun {
        private readonly FileManagerWindow _win;
        private readonly string _path, _selectFile;
        private readonly Rectangle _src;
        private Bitmap _shot;
        private Rectangle _dst, _to;                 // _dst 是真窗口的矩形，_to 是影子的终点
        private Color _glyph;
        /// <summary>
        /// _fly selects the visible-window path; _handedOver, _finished and _gaveUp only ever go
        /// from false to true during a run.
        /// </summary>
        private bool _fly, _handedOver, _finished, _listed, _gaveUp;
        private double _nextShotMs;
        private int _shotIndex;
        private Rectangle _lastBB;
        private ZoomGhost _ghost;
        private System.Windows.Forms.Timer _timer;
        private Action<long> _onListed;

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfoHeader bmi, uint usage,
            out IntPtr ppvBits, IntPtr hSection, uint offset);

        /// <summary>
        /// _total starts at construction and feeds the logged milliseconds, while _clock starts in
        /// StartGhost and supplies the animation time in seconds, so _captureMs and _captureT use
        /// different origins.
        /// </summary>
        private readonly Stopwatch _total = Stopwatch.StartNew();
        private readonly Stopwatch _clock = new Stopwatch();
        private readonly List<double> _frameMs = new List<double>();
        /// <summary>
        /// The debug statics are copied here, so changing them later does not affect a run already
        /// started.
        /// </summary>
        private readonly string _dbgDir = DebugDir;
        private readonly string _tag = DebugTag;
        private string _shotInfo = "无";
        private float _scale = 1f;          // 文件管理器窗口的点到像素比
        private string _mode = "";          // 打开模式
        private double _captureMs = -1;     // 从动画开始算起抓到窗口画面的毫秒数
        private double _captureT = -1;
        private double _handoverMs = -1;
        /// <summary>
        /// One entry per Render call for each phase, reduced to medians in LogStats.
        /// </summary>
        private readonly List<double> _tClear = new List<double>();
        private readonly List<double> _tShadow = new List<double>();
        private readonly List<double> _tDraw = new List<double>();
        private readonly List<double> _tPush = new List<double>();

        public ZoomRun(FileManagerWindow win, string path, string selectFile, Rectangle src) => (_win, _path, _selectFile, _src) =
            (win, path, selectFile, src);

        /// <summary>
        /// The screen DC taken here is released in Finish; a window that is visible and not
        /// minimized takes the fly path.
        /// </summary>
        public void Begin() {
            _scale = MonoDpi.Of(_win) / 96f;
            _glyph = FolderGlyphColor(_path);
            _screenDc = Win32.GetDC(IntPtr.Zero);
            if (_win.Visible && _win.WindowState != FormWindowState.Minimized) BeginVisible();
            else BeginHidden();
        }

        /// <summary>
        /// Opacity is set to 0 before Show so the window is never seen before handover, and
        /// ZoomShowNoActivate is reset in finally even if Show throws. The listing handler is
        /// attached before BeginOpenQuiet, so a completion raised during that call still sets
        /// _listed.
        /// </summary>
        private void BeginHidden() {
            _mode = "hidden";
            _win.Opacity = 0;
            if (!_win.Visible) { _win.ZoomShowNoActivate = true; try { _win.Show(); } finally { _win.ZoomShowNoActivate = false; } }
            if (_win.WindowState == FormWindowState.Minimized) _win.WindowState = FormWindowState.Normal;
            _dst = _win.Bounds;
            _to = _dst;
            _onListed = _ => _listed = true;
            _win.ListingCompleted += _onListed;
            _win.BeginOpenQuiet(_path, _selectFile);
            StartGhost();
        }

        /// <summary>
        /// The old folder must be captured before Open replaces the contents; a missing or blank
        /// capture skips the animation and finishes at once, which raises Finished without a
        /// handover.
        /// </summary>
        private void BeginVisible() {
            _mode = "visible";
            _fly = true;
            // 先抓旧文件夹的画面，再导航
            _shot = CaptureWin(_win);
            if (_shot == null || IsUniform(_shot)) {
                Log($"[{_mode}] 抓不到窗口画面，直接导航，不做动画");
                _shot?.Dispose(); _shot = null;
                _win.Open(_path, _selectFile);
                Finish();
                return;
            }
            _shotInfo = $"{_shot.Width}x{_shot.Height}";
            _captureMs = 0;                             // 窗口在这就已经有内容了
            _win.Open(_path, _selectFile);
            _dst = _win.Bounds;
            // Example: a 1200×800 window gives a 400×266 target placed at (X+400, Y+267).
            int fw = Math.Max(1, _dst.Width / 3), fh = Math.Max(1, _dst.Height / 3);
            _to = new Rectangle(_dst.X + (_dst.Width - fw) / 2, _dst.Y + (_dst.Height - fh) / 2, fw, fh);
            StartGhost();
        }

        /// <summary>
        /// Forcing Handle creates the window before any frame is pushed, and DrawAt(0) runs before
        /// Show so the ghost first appears with content.
        /// </summary>
        private void StartGhost() {
            _ghost = new ZoomGhost();
            _ghost.SetBounds(_src.X, _src.Y, Math.Max(1, _src.Width), Math.Max(1, _src.Height));
            _ = _ghost.Handle;

            // 画布先按 max(src, dst) 的 110% 加阴影余量建一次
            int pad = (int)Math.Ceiling(3 * ShadowSigmaDip * _scale);
            // The 10% margin leaves room for spring overshoot, so Render's EnsureSurface calls
            // rarely have to grow the buffer.
            int bufW = (int)(Math.Max(_dst.Width, _src.Width) * 1.1) + 2 * pad;
            int bufH = (int)(Math.Max(_dst.Height, _src.Height) * 1.1) + 2 * pad;
            EnsureSurface(bufW, bufH);

            _clock.Start();
            DrawAt(0);
            _ghost.Show();
            _timer = new System.Windows.Forms.Timer { Interval = TimerMs };
            _timer.Tick += (_, _) => OnTick();
            _timer.Start();
        }

        private IntPtr _screenDc, _memDc, _hBitmap, _oldBmp, _bits;
        private Bitmap _surface;
        private int _surfW, _surfH;
        private Bitmap _glyphMaster;

        // 画布够大就不再分配，只在变大时重建
        private void EnsureSurface(int w, int h) {
            if (_surface != null && w <= _surfW && h <= _surfH) return;
            FreeSurface();
            w = Math.Max(w, 2); h = Math.Max(h, 2);
            if (_memDc == IntPtr.Zero) _memDc = Win32.CreateCompatibleDC(_screenDc);
            var bi = new BitmapInfoHeader { biSize = Marshal.SizeOf<BitmapInfoHeader>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            _hBitmap = CreateDIBSection(IntPtr.Zero, ref bi, 0, out _bits, IntPtr.Zero, 0);
            if (_hBitmap == IntPtr.Zero) throw new InvalidOperationException("CreateDIBSection 失败");
            _oldBmp = Win32.SelectObject(_memDc, _hBitmap);
            _surface = new Bitmap(w, h, w * 4, PixelFormat.Format32bppPArgb, _bits);
            _surfW = w; _surfH = h;
        }

        /// <summary>
        /// The wrapping Bitmap goes first, then the old bitmap is selected back because GDI cannot
        /// delete a bitmap still selected into a DC; the memory DC itself stays for reuse.
        /// </summary>
        private void FreeSurface() {
            _surface?.Dispose(); _surface = null;                   // 先让 GDI+ 别引着这块内存
            if (_hBitmap != IntPtr.Zero) {
                if (_memDc != IntPtr.Zero) Win32.SelectObject(_memDc, _oldBmp);
                Win32.DeleteObject(_hBitmap); _hBitmap = IntPtr.Zero;
            }
            _bits = IntPtr.Zero; _surfW = 0; _surfH = 0;
        }

        // 只清包围盒那一块，不清整张画布
        private unsafe void ClearRegion(int bw, int bh) {
            byte* bits = (byte*)_bits;
            int stride = _surfW * 4;
            for (int y = 0; y < bh; y++) new Span<byte>(bits + y * stride, bw * 4).Clear();
        }

        private void DrawAt(double t) {
            if (_fly) {
                // Example: t = 0.08 s gives u = 0.5 and e = 0.875, so the shape has covered 87.5%
                // of the way while the whole group, passed as 1 − u, is half faded.
                double u = Math.Min(1, t / FlySec);
                double e = 1 - Math.Pow(1 - u, 3);          // ease-out cubic
                // 圆角是屏幕 DIP，要乘缩放因子变成这块缓冲的像素
                Render(Lerp(_src, _to, e), RadiusToDip * _scale, 1f, 1f, 1f, 0f, (float)(1 - u));
                return;
            }

            double s = Spring(t);                        // 非单调，会略微上冲
            float p = (float)s;
            // Example at p = 0.1: groupA = 0.8, bodyA ≈ 0.67 and shadowA = 0.1; the body is fully
            // opaque from p = 0.15, and the window image can appear only above that, reaching full
            // at p = 0.35.
            float groupA = 0.6f + 0.4f * Clamp01(p / 0.2f);
            float shadowA = Clamp01(p);
            float bodyA = Clamp01(p / 0.15f);
            // 抓到窗口画面后 0.08 s 内淡入画面、淡出图标
            float shotIn = _shot == null ? 0f : Clamp01((float)((t - _captureT) / 0.08));
            float winA = shotIn * Clamp01((p - 0.15f) / 0.2f);
            float glyphA = 1f - shotIn;
            // Clamping p keeps overshoot from shrinking the radius below 8 DIP.
            float radius = Lerp1(RadiusFromDip, RadiusToDip, Clamp01(p)) * _scale;

            Render(Lerp(_src, _to, s), radius, shadowA, bodyA, winA, glyphA, groupA);
        }

        /// <summary>
        /// Handover happens on one tick and Finish on the next, so the ghost stays up one more
        /// timer interval after the real window becomes opaque.
        /// </summary>
        private void OnTick() {
            if (_finished) return;
            var frame = Stopwatch.StartNew();
            try {
                if (_handedOver) { Finish(); return; }      // 只剩下动画窗口撤场

                double tS = _clock.Elapsed.TotalSeconds;
                if (_fly) {
                    DrawAt(tS);
                    _frameMs.Add(frame.Elapsed.TotalMilliseconds);
                    MaybeDebugShot(tS);
                    if (tS >= FlySec) Finish();
                    return;
                }

                double s = Spring(tS);

                // 列表出来且影子长开一些后，或 0.12 s 后开始尝试抓真窗口画面
                if (_shot == null && !_gaveUp) {
                    // A capture is tried once the listing is done and the spring reaches 0.15, or
                    // after 0.12 s regardless; a blank capture is retried on the following ticks.
                    if ((_listed && s >= 0.15) || tS >= 0.12) TryCaptureHidden(tS);
                }
                // 0.5 s 还抓不到就放弃画面，直接交接
                if (_shot == null && !_gaveUp && tS >= 0.5) {
                    _gaveUp = true;
                    Log("[hidden] 0.5 s 内抓不到窗口画面，放弃画面直接交接");
                }

                // Done needs the window image to have faded in for 0.08 s, or capturing to be
                // abandoned, and also the spring to be settled within 1% after 0.32 s or the 0.512
                // s cap to be reached.
                bool done = (_gaveUp || (_shot != null && tS - _captureT >= 0.08))
                            && ((tS >= SettleSec && Math.Abs(s - 1) < 0.01) || tS >= MaxSec);

                // On the last frame, the spring is evaluated far past settling, where the
                // exponential term is about e^-24, so the shape lands on the window rectangle and
                // any captured image is fully faded in.
                DrawAt(done ? 1.512 : tS);

                _frameMs.Add(frame.Elapsed.TotalMilliseconds);
                MaybeDebugShot(tS);

                if (done) Handover();
            } catch (Exception ex) {
                Log($"[{_mode}] 动画出错，直接交给真窗口: {ex}");
                Finish();
            }
        }

        /// <summary>
        /// Update flushes pending paints so PrintWindow sees the listing; once a real image is
        /// held, the listing flag is no longer needed and the handler is detached.
        /// </summary>
        private void TryCaptureHidden(double t) {
            _win.Update();                               // 强制画一帧
            var bmp = CaptureWin(_win);
            if (bmp == null || IsUniform(bmp)) { bmp?.Dispose(); return; }
            _shot = bmp;
            _captureT = t;
            _captureMs = _total.Elapsed.TotalMilliseconds;
            _shotInfo = $"{bmp.Width}x{bmp.Height}";
            if (_onListed != null) { _win.ListingCompleted -= _onListed; _onListed = null; }
        }

        // 交接前关掉 DWM 的窗口过渡动画，收尾时再打开
        private void Handover() {
            _handoverMs = _total.Elapsed.TotalMilliseconds;
            _handedOver = true;
            int forceDisabled = 1;
            NativeChrome.DwmSetWindowAttribute(_win.Handle, DwmaTransitionsForcedisabled, ref forceDisabled, sizeof(int));
            _win.Opacity = 1;
            _win.BringToFront();
            _win.Activate();
        }

        /// <summary>
        /// Safe to call more than once. The timer stops first so no tick re-enters, a hidden-path
        /// run that was aborted still gets its handover, and the ghost hides only after that.
        /// Finished is raised last, after the static field is cleared, so handlers may start
        /// another Play.
        /// </summary>
        public void Finish() {
            if (_finished) return;
            _finished = true;
            if (_timer != null) { _timer.Stop(); _timer.Dispose(); _timer = null; }
            if (_onListed != null) { _win.ListingCompleted -= _onListed; _onListed = null; }
            try { if (!_fly && !_handedOver) Handover(); }
            catch (Exception ex) { Log("交接失败: " + ex.Message); }
            if (_ghost != null) { try { _ghost.Hide(); _ghost.Dispose(); } catch { } _ghost = null; }
            // Only the hidden path ever disables transitions, so only it turns them back on.
            if (!_fly) {
                int forceDisabled = 0;
                try { NativeChrome.DwmSetWindowAttribute(_win.Handle, DwmaTransitionsForcedisabled, ref forceDisabled, sizeof(int)); } catch { }
            }
            if (_dbgDir != null) SaveEndShot();
            _shot?.Dispose(); _shot = null;
            FreeSurface();
            _glyphMaster?.Dispose(); _glyphMaster = null;
            if (_memDc != IntPtr.Zero) { Win32.DeleteDC(_memDc); _memDc = IntPtr.Zero; }
            if (_screenDc != IntPtr.Zero) { Win32.ReleaseDC(IntPtr.Zero, _screenDc); _screenDc = IntPtr.Zero; }
            LogStats();
            if (ReferenceEquals(_current, this)) _current = null;
            Finished?.Invoke();
        }

        /// <summary>
        /// Takes the upper middle element for even counts, and returns 0 for an empty list.
        /// </summary>
        private static double Med(List<double> l) => l.Count > 0 ? l.OrderBy(x => x).ToList()[l.Count / 2] : 0;

        private void LogStats() {
            Log($"[{_mode}] 分段中位 ms：清空 {Med(_tClear):F2} 阴影 {Med(_tShadow):F2} 画 {Med(_tDraw):F2} 推送 {Med(_tPush):F2}");
            var sorted = _frameMs.OrderBy(x => x).ToList();
            double median = sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
            double max = sorted.Count == 0 ? 0 : sorted[^1];
            // A negative value means the step never happened; in a visible-path run the handover
            // stays negative.
            string hand = _handoverMs < 0 ? "无（窗口本来可见）" : $"{_handoverMs:F0} ms（点击到真窗口）";
            string cap = _captureMs < 0 ? "未抓到" : $"{_captureMs:F0} ms";
            Log($"[{_mode}] 源 {_src} 目标 {_dst} 窗口画面 {_shotInfo}（抓到于 {cap}）；" +
                $"帧 {_frameMs.Count} 中位 {median:F2} ms 最大 {max:F2} ms；交接 {hand}；截图 {_shotIndex} 张");
        }

        // 一帧：清包围盒、写阴影、画本体/窗口画面/图标，再推到层叠窗口上；各段耗时分别记下。
        private void Render(RectangleF rect, float radius, float shadowA, float bodyA, float winA, float glyphA, float groupA) {
            // The sprite is kept at least 2×2 so the rounded path and the shadow never get a
            // zero-size rectangle.
            var spr = Rectangle.Round(rect);
            if (spr.Width < 2) spr.Width = 2;
            if (spr.Height < 2) spr.Height = 2;

            int pad = (int)Math.Ceiling(3 * ShadowSigmaDip * _scale);
            int dySheet = (int)Math.Round(ShadowOffsetDip * _scale);
            // Example at scale 1: a 44×36 sprite gives pad 83 and a 210×202 buffer, with the
            // sprite at (83,83) and the shadow shifted down 21 px.
            var bb = new Rectangle(spr.X - pad, spr.Y - pad, spr.Width + pad * 2, spr.Height + pad * 2);
            var local = new RectangleF(pad, pad, spr.Width, spr.Height);
            // The radius cannot exceed half the shorter side, so a 20-px-tall sprite gets at most
            // 10 px.
            float r = Math.Min(radius, Math.Min(spr.Width, spr.Height) / 2f);

            _lastBB = bb;
            var sw = Stopwatch.StartNew();
            EnsureSurface(bb.Width, bb.Height);
            ClearRegion(bb.Width, bb.Height);
            _tClear.Add(sw.Elapsed.TotalMilliseconds); sw.Restart();

            float shadow = ShadowAlphaMax * shadowA * groupA;
            if (shadow > 0.002f) {
                // 本体完全不透明时阴影被盖住的部分不用写
                var skip = bodyA * groupA >= 0.999f ? new Rectangle(pad, pad, spr.Width, spr.Height) : Rectangle.Empty;
                WriteShadow(_surface, bb, spr.X, spr.Y + dySheet, spr.Width, spr.Height, ShadowSigmaDip * _scale, shadow, skip);
            }
            _tShadow.Add(sw.Elapsed.TotalMilliseconds); sw.Restart();

            using (var g = Graphics.FromImage(_surface)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingMode = CompositingMode.SourceOver;

                // The plain body is skipped only when a fully opaque window image will cover it.
                if (!(_shot != null && winA * groupA >= 0.999f) && bodyA * groupA > 0.002f) {
                    using (var path = FinderTheme.Round(local, r))
                    using (var body = new SolidBrush(Color.FromArgb(ToByte(bodyA * groupA), FinderTheme.Content)))
                        g.FillPath(body, path);
                }

                // 窗口画面：等比铺满（中心裁剪），剪在圆角矩形里
                if (winA * groupA > 0.002f && _shot != null) {
                    using (var path = FinderTheme.Round(local, r)) {
                        g.SetClip(path);
                        // Scales to cover and crops the centre: a 1200×800 image in a 400×266
                        // shape gives k ≈ 0.3333, width 400 and height 266.7, so about 0.3 px is
                        // trimmed top and bottom.
                        float k = Math.Max(local.Width / _shot.Width, local.Height / _shot.Height);
                        float iw = _shot.Width * k, ih = _shot.Height * k;
                        var imgRect = Rectangle.Round(new RectangleF(local.X + (local.Width - iw) / 2, local.Y + (local.Height - ih) / 2, iw, ih));
                        float alpha = winA * groupA;
                        // Nearest-neighbour at 1:1 avoids blurring the final frame of the image.
                        g.InterpolationMode = Math.Abs(k - 1) < 0.001f ? InterpolationMode.NearestNeighbor : InterpolationMode.Bilinear;
                        if (alpha >= 0.999f) g.DrawImage(_shot, imgRect, new Rectangle(0, 0, _shot.Width, _shot.Height), GraphicsUnit.Pixel);
                        else using (var ia = AlphaAttributes(alpha))
                            g.DrawImage(_shot, imgRect, 0, 0, _shot.Width, _shot.Height, GraphicsUnit.Pixel, ia);
                        g.ResetClip();
                    }
                }

                // 文件夹图标
                if (glyphA * groupA > 0.002f) {
                    var glyphR = FitAspect(local, GlyphAspect);        // 等比放进影子里，别硬拉扁
                    // Built once per run on first use and disposed in Finish.
                    _glyphMaster ??= MakeGlyphMaster();
                    using (var ia = AlphaAttributes(glyphA * groupA)) {
                        g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                        g.DrawImage(_glyphMaster, Rectangle.Round(glyphR), 0, 0,
                            _glyphMaster.Width, _glyphMaster.Height, GraphicsUnit.Pixel, ia);
                    }
                }
            }
            _tDraw.Add(sw.Elapsed.TotalMilliseconds); sw.Restart();
            PushLayered(bb);
            _tPush.Add(sw.Elapsed.TotalMilliseconds);
        }

        // 图标只画一次到 176×144 的位图，之后每帧缩放贴图
        private Bitmap MakeGlyphMaster() {
            // A transparent background means only the glyph itself contributes alpha when it is
            // scaled onto the shadow.
            var bmp = new Bitmap(176, 144, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp)) {
                g.Clear(Color.Transparent);
                FolderGlyph.Draw(g, new Rectangle(0, 0, 176, 144), _glyph, false);
            }
            return bmp;
        }

        /// <summary>
        /// The ghost is moved and resized to bb and given the buffer's top-left bb-sized block in
        /// one call; an AlphaFormat of 1 (AC_SRC_ALPHA) uses the per-pixel premultiplied alpha the
        /// surface holds.
        /// </summary>
        private void PushLayered(Rectangle bb) {
            if (_ghost == null || _memDc == IntPtr.Zero) return;
            var pos = new Win32.POINT(bb.X, bb.Y);
            var size = new Win32.SIZE(bb.Width, bb.Height);
            var src = new Win32.POINT(0, 0);
            var blend = new Win32.BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
            Win32.UpdateLayeredWindow(_ghost.Handle, _screenDc, ref pos, ref size, _memDc, ref src, 0, ref blend, UlwAlpha);
        }

        /// <summary>
        /// Field order and types follow the Win32 BITMAPINFOHEADER; a zero compression value means
        /// uncompressed RGB.
        /// </summary>
        private struct BitmapInfoHeader {
            public int biSize, biWidth, biHeight; public ushort biPlanes, biBitCount;
            public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;
        }

        /// <summary>
        /// Copies the screen area of the last pushed frame at most once every 48 ms, naming files
        /// with a two-digit index.
        /// </summary>
        private void MaybeDebugShot(double tSec) {
            if (_dbgDir == null || _lastBB.IsEmpty) return;
            double ms = tSec * 1000;
            if (ms < _nextShotMs) return;
            _nextShotMs = ms + 48;                       // ~3 帧一张
            _shotIndex++;
            try {
                using var bmp = new Bitmap(_lastBB.Width, _lastBB.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(_lastBB.X, _lastBB.Y, 0, 0, _lastBB.Size);
                bmp.Save(Path.Combine(_dbgDir, $"snapshot_openzoom_{_tag}{_shotIndex:00}.png"), ImageFormat.Png);
            } catch (Exception ex) { Log("截图失败: " + ex.Message); }
        }

        // 收尾时拍一张窗口所在处
        private void SaveEndShot() {
            try {
                // Uses the real window's rectangle, not the ghost's last position.
                var r = _dst;
                using var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.X, r.Y, 0, 0, r.Size);
                bmp.Save(Path.Combine(_dbgDir, "snapshot_openzoom_" + _tag + "_end.png"), ImageFormat.Png);
            } catch (Exception ex) { Log("结束截图失败: " + ex.Message); }
        }
    }

    // 影子窗口：不抢焦点、不进任务栏、鼠标全部穿透
    private sealed class ZoomGhost : Form {
        public ZoomGhost() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
        }
        protected override bool ShowWithoutActivation => true;
        /// <summary>
        /// These extended styles are fixed when the handle is created, so they must be set here
        /// rather than after the form is shown.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                var cp = base.CreateParams;
                cp.ExStyle |= WsExLayered | WsExToolWindow | WsExNoActivate | WsExTransparent | WsExTopMost;
                return cp;
            }
        }
        protected override void OnPaintBackground(PaintEventArgs e) { }   // 层叠窗口的内容整块交给 UpdateLayeredWindow
        protected override void OnPaint(PaintEventArgs e) { }
    }
}
