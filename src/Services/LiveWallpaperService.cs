/*
 * Runs the desktop wallpaper feature from a fixed catalog and a settings object loaded once from
 * JSON. Start tears down existing hosts first. It then either renders a still image to a BMP and
 * hands it to the system as the desktop wallpaper, or creates one borderless WallpaperHost per
 * screen, parented under the desktop's WorkerW window. Each host's timer calls Frame, which checks
 * PauseReason, renders DrawScene into a scaled canvas and repaints. All hosts report through
 * SetStatus and add to shared static frame counters. Enabling records the previous system
 * wallpaper in the settings, and disabling restores it.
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
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services
{
    /// <summary>画廊里的一张壁纸。Kind：scene = 动态（实时画），image = 静态（设成系统壁纸）；Options 是这张用得上的选项行。</summary>
    public sealed record WallpaperEntry(string Id, string Name, string Kind, string[] Options);

    /// <summary>
    /// 天才猫壁纸：动态的放进桌面图标下面那层 WorkerW（Lively 的找法），按帧率实时画；
    /// 静态的画成一张图设成系统壁纸。开启时记下原来的系统壁纸，关掉时还原。
    /// 全屏应用在前台、用电池时按设置暂停。设置存在数据目录的 live_wallpaper.json。
    /// </summary>
    public static class LiveWallpaperService
    {
        /// <summary>
        /// These are the Win32 action codes to set and get the desktop wallpaper. Flag 3 combines
        /// updating the user profile with broadcasting the change.
        /// </summary>
        private const int SPI_SETDESKWALLPAPER = 0x0014, SPI_GETDESKWALLPAPER = 0x0073, SPIF_UPDATE_AND_SEND = 0x03;

        [DllImport("user32.dll")]
        private static extern nint SetParent(nint child, nint newParent);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int action, int param, StringBuilder value, int winIni);

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfoW", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int action, int param, string value, int winIni);

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            /// <summary>
            /// The field order matches the Win32 SYSTEM_POWER_STATUS layout; only ACLineStatus is
            /// read.
            /// </summary>
            public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
            public int BatteryLifeTime, BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        /// <summary>
        /// These option rows are shared by the two water scenes; the aurora entry leaves out
        /// intensity.
        /// </summary>
        private static readonly string[] SceneOptions = { "speed", "intensity", "fps", "quality" };

        public static IReadOnlyList<WallpaperEntry> Catalog { get; } = new[]
        {
            new WallpaperEntry("stingray", "深海鳐鱼", "scene", SceneOptions),
            new WallpaperEntry("lagoon", "浅海光斑", "scene", SceneOptions),
            new WallpaperEntry("aurora", "极光", "scene", new[] { "speed", "fps", "quality" }),
            new WallpaperEntry("deepsea-still", "深海", "image", Array.Empty<string>()),
            new WallpaperEntry("aurora-still", "极光夜", "image", Array.Empty<string>()),
        };

        private static string FilePath => Path.Combine(ConfigurationService.ConfigDir, "live_wallpaper.json");
        /// <summary>
        /// Hosts holds the live wallpaper windows. _frames and _renderMs are summed over all hosts
        /// and feed the per-frame average in DebugStats.
        /// </summary>
        private static readonly List<WallpaperHost> Hosts = new();
        private static long _frames;
        private static double _renderMs;

        /// <summary>
        /// Loaded on first use of the class and kept for the life of the process; changes are
        /// persisted through Save.
        /// </summary>
        public static LiveWallpaperSettings Settings { get; } = Load();

        /// <summary>运行状况，设置页写在开关那行的说明里。</summary>
        public static string Status { get; private set; } = "未开启";

        public static event Action? StatusChanged;

        /// <summary>
        /// Matches the Id case-insensitively. An unknown Id returns null, and Start then falls back
        /// to the first catalog entry.
        /// </summary>
        public static WallpaperEntry? Current()
            => Catalog.FirstOrDefault(e => string.Equals(e.Id, Settings.Id, StringComparison.OrdinalIgnoreCase));

        /// <summary>开机后 2 秒调：开着就接着播。</summary>
        public static void Init()
        {
            if (Settings.Enabled) Start();
        }

        public static void SetEnabled(bool on)
        {
            // The original wallpaper is recorded only on the off-to-on transition. Turning the
            // feature on again while it is already on therefore cannot overwrite the record with
            // this feature's own BMP.
            if (on && !Settings.Enabled) RememberSystemWallpaper();
            Settings.Enabled = on;
            Save();
            if (on) Start();
            else
            {
                Stop();
                // Hosts are removed before the old wallpaper is restored; the restore does nothing
                // if no wallpaper was recorded.
                RestoreSystemWallpaper();
                SetStatus("未开启");
            }
        }

        /// <summary>改了选项或换了壁纸：存盘，开着就按新设置重来。</summary>
        public static void ApplySettings()
        {
            Save();
            if (Settings.Enabled) Start();
        }

        /// <summary>
        /// Runs the caller's settings change, then saves and restarts, so the new value takes
        /// effect at once.
        /// </summary>
        public static void SetOption(Action set)
        {
            set();
            ApplySettings();
        }

        /// <summary>程序退出：撤掉桌面上的播放窗（设置保留，下次开机接着放）。</summary>
        public static void Shutdown() => Stop();

        private static void Start()
        {
            // Stopping first keeps repeated Start calls from stacking extra windows on the
            // desktop.
            Stop();
            var entry = Current() ?? Catalog[0];
            if (entry.Kind == "image")
            {
                // Writes one BMP per image id in the config directory. It is rendered at the
                // primary screen size, or 1920 × 1080 when there is no primary screen, with t = 0
                // and intensity 1.
                string path = Path.Combine(ConfigurationService.ConfigDir, "wallpaper_" + entry.Id + ".bmp");
                var b = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1920, 1080);
                using (var bmp = new Bitmap(b.Width, b.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) DrawScene(g, entry.Id, b.Width, b.Height, 0, 1.0);
                    Directory.CreateDirectory(ConfigurationService.ConfigDir);
                    bmp.Save(path, ImageFormat.Bmp);
                }
                SetDesktopStyle("10", "0");
                SetStatus(SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATE_AND_SEND) ? "静态壁纸" : "系统没接受这张壁纸");
                return;
            }
            nint workerW = LivelyDesktopWorker.GetWallpaperWorkerW();
            // Without a WorkerW there is nothing to attach to, so no window is shown and only the
            // status changes.
            if (workerW == nint.Zero)
            {
                SetStatus("找不到桌面宿主（WorkerW）");
                return;
            }
            var virt = SystemInformation.VirtualScreen;
            foreach (var screen in Screen.AllScreens)
            {
                // With MirrorStatic, only the primary screen animates; the other screens draw one
                // frame when shown and then stay still.
                bool animate = screen.Primary || !Settings.MirrorStatic;
                var host = new WallpaperHost(entry.Id, animate);
                var bounds = screen.Bounds;
                // Screen bounds are shifted by the virtual-screen origin to get coordinates inside
                // WorkerW. With a monitor at -1920,0 to the left of the primary, the primary's
                // host goes to 1920,0.
                host.Bounds = new Rectangle(bounds.X - virt.X, bounds.Y - virt.Y, bounds.Width, bounds.Height);
                SetParent(host.Handle, workerW);
                host.Show();
                Hosts.Add(host);
            }
            SetStatus("播放中");
        }

        private static void Stop()
        {
            // Disposing a host stops its timer, frees its canvas and destroys its window.
            foreach (var h in Hosts) h.Dispose();
            Hosts.Clear();
        }

        private static void SetStatus(string s)
        {
            // Repeated identical statuses are dropped, so StatusChanged fires only on real changes
            // even though Frame calls this on every tick.
            if (Status == s) return;
            Status = s;
            StatusChanged?.Invoke();
        }

        /// <summary>这一帧该不该停：全屏应用在前台、或者在用电池。</summary>
        private static string? PauseReason()
        {
            // The checks run in this order, so a covered screen while on battery reports the
            // full-screen reason.
            if (Settings.PauseWhenCovered && FullscreenDetector.IsFullscreenAppRunning()) return "已暂停：全屏应用在前台";
            // ACLineStatus 0 means offline; the unknown value 255 does not pause.
            if (Settings.PauseOnBattery && GetSystemPowerStatus(out var ps) && ps.ACLineStatus == 0) return "已暂停：正在用电池";
            return null;
        }

        // ---------- 系统壁纸的记录与还原 ----------

        private static void RememberSystemWallpaper()
        {
            // The get call takes the buffer size in characters as its second argument.
            var sb = new StringBuilder(520);
            if (SystemParametersInfo(SPI_GETDESKWALLPAPER, sb.Capacity, sb, 0)) Settings.PrevWallpaper = sb.ToString();
            using var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop");
            // Style and tile are read as strings. A missing value or missing key leaves null,
            // which SetDesktopStyle later skips.
            Settings.PrevStyle = key?.GetValue("WallpaperStyle") as string;
            Settings.PrevTile = key?.GetValue("TileWallpaper") as string;
        }

        private static void RestoreSystemWallpaper()
        {
            if (Settings.PrevWallpaper == null) return;
            SetDesktopStyle(Settings.PrevStyle, Settings.PrevTile);
            SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, Settings.PrevWallpaper, SPIF_UPDATE_AND_SEND);
            Settings.PrevWallpaper = Settings.PrevStyle = Settings.PrevTile = null;
            Save();
        }

        private static void SetDesktopStyle(string? style, string? tile)
        {
            // CreateSubKey opens the key or creates it. A null argument leaves the existing
            // registry value untouched.
            using var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop");
            if (style != null) key.SetValue("WallpaperStyle", style);
            if (tile != null) key.SetValue("TileWallpaper", tile);
        }

        // ---------- 存取 ----------

        private static LiveWallpaperSettings Load()
        {
            try
            {
                // A missing file, unreadable JSON or a JSON null all end in default settings.
                if (File.Exists(FilePath)) return JsonSerializer.Deserialize<LiveWallpaperSettings>(File.ReadAllText(FilePath)) ?? new();
            }
            catch { }
            return new LiveWallpaperSettings();
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(ConfigurationService.ConfigDir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        // ---------- 调试 ----------

        public static string DebugStats()
        {
            // The canvas size comes from the first host only; with no hosts it reports 0×0.
            var size = Hosts.FirstOrDefault()?.CanvasSize ?? Size.Empty;
            // The average frame time is total render milliseconds divided by frames, and 0 before
            // anything has been drawn.
            return $"动态壁纸：{(Settings.Enabled ? Current()?.Name ?? Settings.Id : "未开启")}，{Status}，播放窗 {Hosts.Count} 个，画布 {size.Width}×{size.Height}，" +
                   $"已画 {_frames} 帧，平均每帧 {(_frames > 0 ? _renderMs / _frames : 0):0.0} ms";
        }

        /// <summary>把设置、状况和播放窗位置写进数据目录的 livewallpaper_debug.log。</summary>
        public static void DebugDump()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss} ====");
            sb.AppendLine(DebugStats());
            sb.AppendLine(JsonSerializer.Serialize(Settings));
            foreach (var h in Hosts) sb.AppendLine($"播放窗 {h.Bounds} 动画={h.Animate} 句柄={h.Handle}");
            try { File.AppendAllText(Path.Combine(ConfigurationService.ConfigDir, "livewallpaper_debug.log"), sb.ToString(), new UTF8Encoding(true)); }
            catch { }
        }

        // ---------- 画面 ----------

        /// <summary>t 为秒（已乘速度），intensity 为水面效果强弱；所有动画都是 t 的周期函数，循环无缝。</summary>
        internal static void DrawScene(Graphics g, string id, int w, int h, double t, double intensity)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Both aurora ids draw the aurora scene. Lagoon changes only the colors and the spot
            // count, and every other id gets the deep-sea palette.
            bool aurora = id.StartsWith("aurora");
            bool lagoon = id == "lagoon";
            var top = aurora ? Color.FromArgb(6, 12, 30) : lagoon ? Color.FromArgb(40, 170, 190) : Color.FromArgb(14, 52, 96);
            var bottom = aurora ? Color.FromArgb(14, 30, 52) : lagoon ? Color.FromArgb(8, 84, 118) : Color.FromArgb(2, 12, 32);
            var full = new Rectangle(0, 0, w, h);
            using (var bg = new LinearGradientBrush(full, top, bottom, LinearGradientMode.Vertical)) g.FillRectangle(bg, full);

            if (aurora)
            {
                // A fixed seed puts the stars in the same places on every frame, so they do not
                // jump around; they stay in the top two thirds of the height.
                var rnd = new Random(11);
                using (var star = new SolidBrush(Color.FromArgb(170, 255, 255, 255)))
                    for (int i = 0; i < 120; i++)
                    {
                        float s = 1 + rnd.Next(2);
                        g.FillEllipse(star, rnd.Next(w), rnd.Next(h * 2 / 3), s, s);
                    }
                for (int band = 0; band < 3; band++)
                {
                    using var path = new GraphicsPath();
                    var pts = new List<PointF>();
                    // Each band samples its top edge every w/60 pixels, but at least every 8; at
                    // width 1920 that is every 32 px.
                    for (int x = 0; x <= w; x += Math.Max(8, w / 60))
                        pts.Add(new PointF(x, (float)(h * (0.25 + band * 0.08) + Math.Sin(x * 0.004 + t * 0.4 + band * 1.7) * h * 0.06)));
                    path.AddLines(pts.ToArray());
                    // The bottom edge is the same curve shifted down by 0.22 h and walked
                    // backwards, so the points form one closed ribbon.
                    path.AddLines(pts.AsEnumerable().Reverse().Select(p => new PointF(p.X, p.Y + h * 0.22f)).ToArray());
                    path.CloseFigure();
                    var c = band == 1 ? Color.FromArgb(120, 140, 90, 230) : Color.FromArgb(110, 60, 230, 160);
                    using var fill = new LinearGradientBrush(new RectangleF(0, h * 0.1f, w, h * 0.6f), c, Color.FromArgb(0, c), LinearGradientMode.Vertical);
                    g.FillPath(fill, path);
                }
                return;
            }

            // 水底光斑：一圈圈慢慢游走的亮斑，强弱跟着水面效果
            int alpha = (int)Math.Min(90, 26 * intensity);
            // Spot opacity is 26 × intensity capped at 90. Intensity 1 gives 26, while intensity 4
            // would give 104 and is capped.
            using (var spot = new SolidBrush(Color.FromArgb(alpha, 200, 240, 255)))
            {
                int n = lagoon ? 60 : 28;
                // Seeded so each spot keeps its base position, phase and speed across frames. Each
                // spot draws five NextDouble values in a fixed order, so changing the order or
                // number of calls rearranges every spot.
                var rnd = new Random(5);
                for (int i = 0; i < n; i++)
                {
                    double ph = rnd.NextDouble() * Math.PI * 2, sp = 0.2 + rnd.NextDouble() * 0.3;
                    float cx = (float)(rnd.NextDouble() * w + Math.Sin(t * sp + ph) * w * 0.04 * intensity);
                    float cy = (float)(rnd.NextDouble() * h + Math.Cos(t * sp * 0.8 + ph) * h * 0.04 * intensity);
                    float r = (float)(h * (0.02 + rnd.NextDouble() * 0.05) * (1 + 0.25 * Math.Sin(t * 0.7 + ph)));
                    g.FillEllipse(spot, cx - r, cy - r * 0.6f, r * 2, r * 1.2f);
                }
            }
            // 水面的光带：从顶上斜射下来
            using (var ray = new LinearGradientBrush(new Rectangle(0, 0, w, h), Color.FromArgb((int)Math.Min(60, 22 * intensity), 255, 255, 255), Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                for (int i = 0; i < 4; i++)
                {
                    // Four rays start at 0.15 w and are spaced 0.22 w apart, each swaying by up to
                    // 3% of the width.
                    float x0 = (float)(w * (0.15 + i * 0.22) + Math.Sin(t * 0.3 + i) * w * 0.03);
                    g.FillPolygon(ray, new[] { new PointF(x0, 0), new PointF(x0 + w * 0.05f, 0), new PointF(x0 + w * 0.16f, h), new PointF(x0 + w * 0.08f, h) });
                }
            // Only stingray and deepsea-still go on to draw the ray-fish; lagoon and any other id
            // stop here.
            if (lagoon || id != "stingray" && id != "deepsea-still") return;

            // 鳐鱼：一个菱形身子，翼尖上下扇，慢慢从左游到右（一个来回 60 秒）
            double loop = t / 60.0 % 1.0;
            // The position repeats every 60 seconds of t. loop runs from 0 to 1 and bx from -0.2 w
            // to 1.2 w, so t = 30 puts the body at mid-width.
            float bx = (float)((loop * 1.4 - 0.2) * w), by = (float)(h * (0.55 + 0.08 * Math.Sin(loop * Math.PI * 2))), s2 = h * 0.09f;
            // The wing tips move up and down by up to 0.35 s2 with sin(1.6 t). flap pushes the
            // upper tip up and the lower tip down together, so the two mirror each other.
            float flap = (float)Math.Sin(t * 1.6) * s2 * 0.35f;
            using var body = new GraphicsPath();
            body.AddBezier(bx + s2 * 1.2f, by, bx + s2 * 0.4f, by - s2 * 0.5f, bx - s2 * 0.2f, by - s2 * 1.1f - flap, bx - s2 * 0.6f, by - s2 * 1.4f - flap);
            body.AddBezier(bx - s2 * 0.6f, by - s2 * 1.4f - flap, bx - s2 * 0.7f, by - s2 * 0.6f, bx - s2, by, bx - s2, by);
            body.AddBezier(bx - s2, by, bx - s2 * 0.7f, by + s2 * 0.6f, bx - s2 * 0.6f, by + s2 * 1.4f + flap, bx - s2 * 0.6f, by + s2 * 1.4f + flap);
            body.AddBezier(bx - s2 * 0.6f, by + s2 * 1.4f + flap, bx - s2 * 0.2f, by + s2 * 1.1f + flap, bx + s2 * 0.4f, by + s2 * 0.5f, bx + s2 * 1.2f, by);
            using (var ink = new SolidBrush(Color.FromArgb(150, 4, 14, 30))) g.FillPath(ink, body);
            // The tail is a thin curve trailing back to bx - 3 s2, and its middle swings with sin
            // t.
            using (var tail = new Pen(Color.FromArgb(130, 4, 14, 30), Math.Max(1f, s2 * 0.06f)))
                g.DrawBezier(tail, bx - s2, by, bx - s2 * 1.8f, by + (float)Math.Sin(t) * s2 * 0.2f, bx - s2 * 2.4f, by, bx - s2 * 3f, by + s2 * 0.1f);
        }

        /// <summary>一块屏上的播放窗：挂在 WorkerW 下，按帧率在缩小的画布上画一帧，再放大贴满。</summary>
        private sealed class WallpaperHost : Form
        {
            private readonly string _id;
            private readonly System.Windows.Forms.Timer _timer = new();
            /// <summary>
            /// The clock starts when the host is built, so every restart begins the animation again
            /// from t = 0.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private Bitmap? _canvas;

            public bool Animate { get; }
            public Size CanvasSize => _canvas?.Size ?? Size.Empty;

            public WallpaperHost(string id, bool animate)
            {
                _id = id;
                Animate = animate;
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                BackColor = Color.Black;
                // Opaque plus user painting means the background is never erased; OnPaint draws
                // the whole client area itself.
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Opaque, true);
                // The interval in ms comes from Fps: 30 gives 33, 0 is treated as 1 and gives
                // 1000, and anything above 100 bottoms out at 10.
                _timer.Interval = Math.Max(10, 1000 / Math.Max(1, Settings.Fps));
                _timer.Tick += (_, _) => Frame();
                // The first frame is drawn as soon as the window shows. Non-animated hosts never
                // start the timer and keep that frame.
                Shown += (_, _) => { Frame(); if (Animate) _timer.Start(); };
            }

            private void Frame()
            {
                var pause = PauseReason();
                SetStatus(pause ?? "播放中");
                // While paused, the last canvas stays on screen. If no canvas exists yet, one
                // frame is still drawn so the host is never blank.
                if (pause != null && _canvas != null) return;
                // RenderScale is clamped to 0.25–1.0. At 0.5, a 1920 × 1080 host renders a 960 ×
                // 540 canvas that OnPaint stretches back with bilinear filtering.
                double scale = Math.Max(0.25, Math.Min(1.0, Settings.RenderScale));
                var size = new Size(Math.Max(1, (int)(Width * scale)), Math.Max(1, (int)(Height * scale)));
                if (_canvas == null || _canvas.Size != size)
                {
                    _canvas?.Dispose();
                    _canvas = new Bitmap(size.Width, size.Height);
                }
                var sw = Stopwatch.StartNew();
                using (var g = Graphics.FromImage(_canvas))
                    DrawScene(g, _id, size.Width, size.Height, _clock.Elapsed.TotalSeconds * Settings.Speed, Settings.Intensity);
                _renderMs += sw.Elapsed.TotalMilliseconds;
                _frames++;
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                if (_canvas == null) return;
                e.Graphics.InterpolationMode = InterpolationMode.Bilinear;
                e.Graphics.DrawImage(_canvas, ClientRectangle);
            }

            protected override void Dispose(bool disposing)
            {
                // The timer and canvas are freed only on explicit disposal; the base class then
                // destroys the window.
                if (disposing)
                {
                    _timer.Dispose();
                    _canvas?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
