/*
 * Saves and restores the file manager window's placement in DPI-independent units, and fills the
 * limits the window may take when maximized. Remember turns a normal-state rectangle into DIP
 * offsets from the working area of the screen it lies on and saves them in the shared
 * configuration. Resolve reads them back, scales them by that screen's current DPI, clamps size
 * and position, and centres on the primary screen when the recorded screen is gone. FillMaxInfo
 * sizes the maximized window to the working area. The async routines in the second class drive the
 * window, skins and settings page and take snapshots, then put the shared configuration and skin
 * back.
 */
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 文件管理器窗口的位置与大小（修正 25）：记录物理屏、相对工作区的 DIP 位置、DIP 宽高与是否最大化。
/// </summary>
internal static class FilesWindowPlacement
{
    /// <summary>
    /// Default and minimum sizes are used as physical pixels in Resolve, not DIP; KeepVisibleDip is
    /// in DIP and is scaled before use.
    /// </summary>
    public const int DefaultWidthPx = 1100;
    public const int DefaultHeightPx = 680;
    public const int MinWidthPx = 610;
    public const int MinHeightPx = 377;
    public const int KeepVisibleDip = 89;

    /// <summary>
    /// Applied once per auto-hide edge in FillMaxInfo.
    /// </summary>
    private const int AutoHideEdgePx = 2;

    /// <summary>
    /// Same layout as the Win32 RECT (four ints), so it can be passed by ref to the native calls.
    /// </summary>
    private struct WinRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Mirrors the shell APPBARDATA layout; cbSize is set to the marshalled size on each call.
    /// </summary>
    private struct APPBARDATA
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public WinRect rc;
        public IntPtr lParam;
    }

    /// <summary>
    /// With MONITOR_DEFAULTTONEAREST, MonitorFromRect returns the closest monitor instead of none
    /// when the rectangle touches no screen.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint ABM_GETAUTOHIDEBAREX = 11;
    private const int MDT_EFFECTIVE_DPI = 0;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref WinRect rc, uint flags);

    [DllImport("shell32.dll")]
    private static extern IntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

    private static WinRect ToWin(Rectangle r) => new WinRect { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };

    /// <summary>
    /// Divides the monitor's effective DPI by 96, so 144 DPI gives 1.5; an exception, a non-zero
    /// HRESULT or a zero DPI all yield 1.0, so callers never divide by zero.
    /// </summary>
    public static double ScaleOf(Screen s)
    {
        try
        {
            var r = ToWin(s.Bounds);
            var h = MonitorFromRect(ref r, MONITOR_DEFAULTTONEAREST);
            if (GetDpiForMonitor(h, MDT_EFFECTIVE_DPI, out var dx, out _) == 0 && dx > 0)
                return dx / 96.0;
        }
        catch { }
        return 1.0;
    }

    /// <summary>各边（左、上、右、下）是否有自动隐藏任务栏。</summary>
    private static bool[] AutoHideEdges(IntPtr hwnd, Rectangle mon)
    {
        // Indices 0 to 3 are left, top, right and bottom, the same order as the edge values passed
        // in uEdge; an exception leaves the remaining entries false.
        var edges = new bool[4];
        try
        {
            var mr = ToWin(mon);
            var hmon = MonitorFromRect(ref mr, MONITOR_DEFAULTTONEAREST);
            for (uint e = 0; e < 4; e++)
            {
                var b = new APPBARDATA { cbSize = Marshal.SizeOf<APPBARDATA>(), hWnd = hwnd, uEdge = e, rc = mr, lParam = hmon };
                // The query is limited to the monitor passed in lParam and returns the auto-hide
                // bar's window on that edge, or zero when there is none.
                edges[e] = SHAppBarMessage(ABM_GETAUTOHIDEBAREX, ref b) != IntPtr.Zero;
            }
        }
        catch { }
        return edges;
    }

    public static string AutoHideEdgeNames(IntPtr hwnd)
    {
        var edges = AutoHideEdges(hwnd, Screen.FromHandle(hwnd).Bounds);
        // Keeps only the names whose flag is set; with just the bottom flag set, the result is the
        // single bottom name.
        var names = new[] { "左", "上", "右", "下" }.Where((_, i) => edges[i]).ToArray();
        return names.Length == 0 ? "无" : string.Join("/", names);
    }

    public static string Describe(IntPtr hwnd)
    {
        var s = Screen.FromHandle(hwnd);
        return $"屏={s.DeviceName} 监视器={s.Bounds} 工作区={s.WorkingArea} 缩放={ScaleOf(s):0.00}";
    }

    /// <summary>
    /// 最大化时的范围（修正 25）：贴着工作区，有自动隐藏任务栏的那条边让出 2 像素，
    /// 好让任务栏弹得出来。lParam 是 MINMAXINFO 结构的指针。
    /// </summary>
    public static void FillMaxInfo(IntPtr hwnd, IntPtr lParam)
    {
        var s = Screen.FromHandle(hwnd);
        var mon = s.Bounds;
        var wa = s.WorkingArea;
        var edges = AutoHideEdges(hwnd, mon);
        // Starts from the working area and moves inward on each auto-hide edge; a 1920×1080
        // working area with an auto-hide bottom bar gives 1920×1078.
        var l = wa.Left;
        var t = wa.Top;
        var r = wa.Right;
        var b = wa.Bottom;
        if (edges[0]) l += AutoHideEdgePx;
        if (edges[1]) t += AutoHideEdgePx;
        if (edges[2]) r -= AutoHideEdgePx;
        if (edges[3]) b -= AutoHideEdgePx;
        // Clamped at zero so a degenerate working area never writes a negative size.
        var mw = Math.Max(0, r - l);
        var mh = Math.Max(0, b - t);
        // MINMAXINFO：ptMaxSize 偏移 8、ptMaxPosition 偏移 16（相对监视器左上）、ptMaxTrackSize 偏移 32
        Marshal.WriteInt32(lParam, 8, mw);
        Marshal.WriteInt32(lParam, 12, mh);
        // Max position is relative to the monitor's origin; on a screen at x=1920 whose working
        // area also starts at 1920, the written x is 0.
        Marshal.WriteInt32(lParam, 16, l - mon.Left);
        Marshal.WriteInt32(lParam, 20, t - mon.Top);
        // Max track size gets the same values, so resizing cannot grow the window past the
        // maximized size.
        Marshal.WriteInt32(lParam, 32, mw);
        Marshal.WriteInt32(lParam, 36, mh);
    }

    /// <summary>
    /// Takes the screen holding most of the rectangle and stores offsets from its working area
    /// divided by its scale, rounded to one decimal: Left = wa.Left + 300 at scale 1.5 stores
    /// 200.0. Rectangles with zero or negative size are ignored.
    /// </summary>
    public static void Remember(Rectangle normal, bool maximized)
    {
        if (normal.Width <= 0 || normal.Height <= 0) return;
        var s = Screen.FromRectangle(normal);
        var scale = ScaleOf(s);
        var wa = s.WorkingArea;
        var cfg = ConfigurationService.CurrentConfig;
        cfg.FilesWinScreen = s.DeviceName;
        cfg.FilesWinXDip = Math.Round((normal.Left - wa.Left) / scale, 1);
        cfg.FilesWinYDip = Math.Round((normal.Top - wa.Top) / scale, 1);
        cfg.FilesWinWDip = Math.Round(normal.Width / scale, 1);
        cfg.FilesWinHDip = Math.Round(normal.Height / scale, 1);
        cfg.FilesWinMaximized = maximized;
        // The fields are written on the shared CurrentConfig object itself, so other readers of it
        // see the new values before and after the save.
        ConfigurationService.Save(cfg);
    }

    /// <summary>
    /// 打开时用什么范围（物理像素）。没记录时按默认 1100×680 屏中，记录了就按记录的屏算：
    /// 那块屏不在了就在主屏居中。
    /// </summary>
    public static Rectangle Resolve(ZenithConfig cfg, out Screen screen, out bool maximized)
    {
        maximized = cfg.FilesWinMaximized;
        // Both offsets must be recorded for the record to count; otherwise the default size is
        // centred on the primary screen.
        var hasSpot = cfg.FilesWinXDip != null && cfg.FilesWinYDip != null;
        // A stored device name matching no connected screen leaves target null, so the window is
        // centred on the primary screen while still using the recorded size.
        var target = hasSpot ? Screen.AllScreens.FirstOrDefault(x => x.DeviceName == cfg.FilesWinScreen) : null;
        // Falls back to the first screen when there is no primary screen.
        screen = target ?? Screen.PrimaryScreen ?? Screen.AllScreens[0];
        var scale = ScaleOf(screen);
        var wa = screen.WorkingArea;
        var w = DefaultWidthPx;
        var h = DefaultHeightPx;
        if (hasSpot)
        {
            w = (int)Math.Round(cfg.FilesWinWDip * scale);
            h = (int)Math.Round(cfg.FilesWinHDip * scale);
        }
        // At least the minimum, at most the working area, but the minimum wins when the working
        // area is smaller: 1200 px on a 1000 px wide area becomes 1000, on a 500 px area 610.
        w = Math.Min(Math.Max(w, MinWidthPx), Math.Max(MinWidthPx, wa.Width));
        h = Math.Min(Math.Max(h, MinHeightPx), Math.Max(MinHeightPx, wa.Height));
        int x, y;
        // Recorded offsets apply only when the recorded screen was found.
        if (target != null)
        {
            x = wa.Left + (int)Math.Round(cfg.FilesWinXDip!.Value * scale);
            y = wa.Top + (int)Math.Round(cfg.FilesWinYDip!.Value * scale);
        }
        else
        {
            x = wa.Left + (wa.Width - w) / 2;
            y = wa.Top + (wa.Height - h) / 2;
        }
        // At scale 1.5 this is 134 px, since 133.5 rounds to the even number.
        var keep = (int)Math.Round(KeepVisibleDip * scale);
        // At least keep pixels stay inside the working area horizontally on either side; the top
        // may not rise above the working area and may sit no lower than keep pixels above its
        // bottom.
        x = Math.Min(Math.Max(x, wa.Left - w + keep), wa.Right - keep);
        y = Math.Min(Math.Max(y, wa.Top), wa.Bottom - keep);
        return new Rectangle(x, y, w, h);
    }
}

/// <summary>
/// 位置与大小实测脚本（修正 25）：开关窗口、还原/最大化、屏不在了、越界记录，读窗口实际范围
/// 与配置。每步等一会儿再读，最后恢复开场状态。
/// </summary>
internal static class FilesWindowPlacementTest
{
    [DllImport("user32.dll", SetLastError = false)]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    /// <summary>
    /// Shows a window without activating it, so the routine does not take focus.
    /// </summary>
    private const int SW_SHOWNOACTIVATE = 4;

    private static string CfgText(ZenithConfig c)
    {
        return $"屏={c.FilesWinScreen} x={c.FilesWinXDip} y={c.FilesWinYDip} w={c.FilesWinWDip} h={c.FilesWinHDip} 最大化={c.FilesWinMaximized}";
    }

    /// <summary>
    /// Capture or save errors are swallowed so a failed snapshot does not stop the routine.
    /// </summary>
    private static void SaveShot(Form f, string file)
    {
        try
        {
            using var bmp = Program.CaptureWindowReal(f, null);
            bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch { }
    }

    /// <summary>
    /// Being async void, nothing can await it or see its exceptions, so all errors are caught and
    /// logged here. Each step waits a fixed delay before reading bounds so window and configuration
    /// changes have time to take effect.
    /// </summary>
    public static async void Run(string dir)
    {
        var log = Path.Combine(dir, "fmwin_test.log");
        // Appends each message with a millisecond timestamp; write errors are ignored.
        Action<string> L = m =>
        {
            try { File.AppendAllText(log, $"[{DateTime.Now:HH:mm:ss.fff}] {m}\r\n"); } catch { }
        };

        var cfg = ConfigurationService.CurrentConfig;
        // Copies the six placement fields before any step, so Restore can write them back after
        // success or after an exception.
        var saved = new { cfg.FilesWinScreen, cfg.FilesWinXDip, cfg.FilesWinYDip, cfg.FilesWinWDip, cfg.FilesWinHDip, cfg.FilesWinMaximized };
        void Restore()
        {
            var c = ConfigurationService.CurrentConfig;
            c.FilesWinScreen = saved.FilesWinScreen;
            c.FilesWinXDip = saved.FilesWinXDip;
            c.FilesWinYDip = saved.FilesWinYDip;
            c.FilesWinWDip = saved.FilesWinWDip;
            c.FilesWinHDip = saved.FilesWinHDip;
            c.FilesWinMaximized = saved.FilesWinMaximized;
            ConfigurationService.Save(c);
        }

        try
        {
            // Starting visibility, state and bounds are kept so the end of the routine can put the
            // window back.
            var startVisible = FileManager.Window is { } w0 && w0.Visible;
            var startState = FileManager.Window?.WindowState ?? FormWindowState.Normal;
            var startBounds = FileManager.Window?.Bounds ?? Rectangle.Empty;
            L($"开始 可见={startVisible} 状态={startState} 窗口={startBounds} 配置[{CfgText(cfg)}]");

            // 1. 打开 → 修改范围 → 隐藏 → 再打开
            FileManager.Open(dir);
            await Task.Delay(1000);
            // If Window is still null here, the next line throws and the catch block logs it and
            // restores the configuration.
            var win = FileManager.Window!;
            L($"打开后 可见={win.Visible} 状态={win.WindowState} 窗口={win.Bounds} {FilesWindowPlacement.Describe(win.Handle)}");

            var wa = Screen.FromHandle(win.Handle).WorkingArea;
            // A 900×560 rectangle inside the working area; after hiding and reopening, the log
            // compares the window against it.
            var want = new Rectangle(wa.Left + 150, wa.Top + 80, 900, 560);
            win.WindowState = FormWindowState.Normal;
            win.Bounds = want;
            await Task.Delay(400);
            L($"1 设置 {want} 实际 {win.Bounds}");
            win.Hide();
            await Task.Delay(300);
            L($"1 隐藏后 配置[{CfgText(ConfigurationService.CurrentConfig)}]");
            FileManager.Open(dir);
            await Task.Delay(1000);
            L($"1 再打开 实际 {win.Bounds} 状态={win.WindowState} 与记录一致={win.Bounds == want}");

            // 2. 还原 ↔ 最大化 往返
            var before = win.Bounds;
            win.ToggleMaximize();
            await Task.Delay(700);
            var waMax = Screen.FromHandle(win.Handle).WorkingArea;
            L($"2 最大化 状态={win.WindowState} IsZoomed={NativeChrome.IsZoomed(win.Handle)} 窗口={win.Bounds} 工作区={waMax} 窗口等于工作区={win.Bounds == waMax} 客户区={win.ClientSize} 自动隐藏边={FilesWindowPlacement.AutoHideEdgeNames(win.Handle)} 配置[{CfgText(ConfigurationService.CurrentConfig)}]");
            SaveShot(win, Path.Combine(dir, "snapshot_fmwin_max.png"));
            win.ToggleMaximize();
            await Task.Delay(700);
            L($"2 还原 状态={win.WindowState} 窗口={win.Bounds} 与最大化前一致={win.Bounds == before}");
            SaveShot(win, Path.Combine(dir, "snapshot_fmwin_restore.png"));

            // 3. 最大化状态下隐藏、再打开 → 记得接着最大化；还原后记得原范围
            win.ToggleMaximize();
            await Task.Delay(600);
            win.Hide();
            await Task.Delay(300);
            L($"3 最大化时隐藏 配置[{CfgText(ConfigurationService.CurrentConfig)}]");
            FileManager.Open(dir);
            await Task.Delay(1000);
            L($"3 再打开 状态={win.WindowState} IsZoomed={NativeChrome.IsZoomed(win.Handle)} 窗口={win.Bounds} 等于工作区={win.Bounds == waMax}");
            win.ToggleMaximize();
            await Task.Delay(600);
            L($"3 还原 窗口={win.Bounds} 与记录一致={win.Bounds == before}");
            win.Hide();
            await Task.Delay(300);

            // 4. 那块屏不在了、越界的记录 → 打开后在主屏居中 / 留在屏内
            var bad = ConfigurationService.CurrentConfig;
            // A device name no screen has; the log reports how far the window's centre lies from
            // the centre of the primary working area.
            bad.FilesWinScreen = @"\\.\DISPLAY_NOT_EXIST";
            bad.FilesWinXDip = 120;
            bad.FilesWinYDip = 60;
            bad.FilesWinWDip = 800;
            bad.FilesWinHDip = 500;
            bad.FilesWinMaximized = false;
            ConfigurationService.Save(bad);
            FileManager.Open(dir);
            await Task.Delay(900);
            var prim = Screen.PrimaryScreen.WorkingArea;
            var ci = new Point(prim.Left + prim.Width / 2, prim.Top + prim.Height / 2);
            L($"4 屏不存在 窗口={win.Bounds} 主屏工作区={prim} 窗口中心偏差=({win.Bounds.X + win.Bounds.Width / 2 - ci.X},{win.Bounds.Y + win.Bounds.Height / 2 - ci.Y})");
            win.Hide();
            await Task.Delay(300);

            var bad2 = ConfigurationService.CurrentConfig;
            bad2.FilesWinScreen = Screen.PrimaryScreen.DeviceName;
            // Far-out offsets on the primary screen exercise the clamps in Resolve; the log
            // records the visible width and top edge to check them.
            bad2.FilesWinXDip = 99999;
            bad2.FilesWinYDip = -5000;
            bad2.FilesWinWDip = 800;
            bad2.FilesWinHDip = 500;
            bad2.FilesWinMaximized = false;
            ConfigurationService.Save(bad2);
            FileManager.Open(dir);
            await Task.Delay(900);
            // Width of the overlap between window and primary working area; negative when they do
            // not overlap.
            var shown = Math.Min(win.Bounds.Right, prim.Right) - Math.Max(win.Bounds.Left, prim.Left);
            L($"4 越界记录 窗口={win.Bounds} 水平可见宽={shown} 顶边={win.Bounds.Top} 工作区顶={prim.Top}");

            // 收尾：恢复开场状态（可见性、状态、范围）
            if (!startVisible)
            {
                win.Hide();
                await Task.Delay(300);
            }
            else
            {
                if (startState == FormWindowState.Maximized)
                    win.WindowState = FormWindowState.Maximized;
                else
                {
                    win.WindowState = FormWindowState.Normal;
                    // Start bounds are empty when no window existed at the start, and then no
                    // bounds are set.
                    if (!startBounds.IsEmpty) win.Bounds = startBounds;
                }
                await Task.Delay(300);
            }
            Restore();
            L($"收尾 可见={win.Visible} 配置[{CfgText(ConfigurationService.CurrentConfig)}]");
        }
        catch (Exception ex)
        {
            L("异常: " + ex);
            // On failure only the configuration is restored; the window stays as the failed step
            // left it.
            Restore();
        }
    }

    /// <summary>
    /// 皮肤快照（修正 26）：深色皮肤下的主页与猫窝。最后恢复开场皮肤。
    /// </summary>
    public static async void RunSkin(string dir)
    {
        var log = Path.Combine(dir, "skindark_test.log");
        Action<string> L = m =>
        {
            try { File.AppendAllText(log, $"[{DateTime.Now:HH:mm:ss.fff}] {m}\r\n"); } catch { }
        };
        // Starting skin and accent are captured so the finally block can switch back even after an
        // exception.
        var startKey = GeniusSkins.Current.Key;
        var startAccent = GeniusSkins.AccentHex;
        var cfgkey = ConfigurationService.CurrentConfig.GlassSkin;
        L($"开始 皮肤={startKey} 配置皮肤={cfgkey} 强调色='{startAccent}' 系统深色={FinderTheme.Dark}");
        try
        {
            GeniusSkins.Set("breathe_dark", startAccent);
            L($"切到 Current={GeniusSkins.Current.Key} BreatheDark={GeniusSkins.BreatheDark} IsBreathe={GeniusSkins.IsBreathe(GeniusSkins.Current.Key)} 猫窝深色={Nest.NestTokens.Dark}");

            // 主页快照：先让各面重绘一遍、等一会儿再要快照
            RenderAll();
            await Task.Delay(600);
            var req = Path.Combine(dir, "snapshot.request");
            var reqAt = DateTime.Now;
            // The routine does not wait on this file; two seconds later it looks for home
            // snapshots written around or after this time.
            File.WriteAllText(req, "homedark");
            // 写完请求再重绘一次
            RenderAll();
            L($"写快照请求 时间={reqAt:HH:mm:ss.fff} 皮肤={GeniusSkins.Current.Key}");
            await Task.Delay(2000);
            string? newest = null;
            var newestT = DateTime.MinValue;
            // Picks the newest snapshot_home_*.png written no earlier than one second before the
            // request; older files are skipped, and each file in that window is logged.
            foreach (var p in Directory.GetFiles(dir, "snapshot_home_*.png"))
            {
                var t = File.GetLastWriteTime(p);
                if (t >= reqAt.AddSeconds(-1)) L($"主页快照 {Path.GetFileName(p)} 写入时间={t:HH:mm:ss.fff}");
                if (t < reqAt.AddSeconds(-1) || t <= newestT) continue;
                newest = p;
                newestT = t;
            }
            if (newest != null)
            {
                // Overwrites any earlier copy with the same name.
                File.Copy(newest, Path.Combine(dir, "snapshot_skin_dark_home.png"), true);
                L($"主页深色截图 = snapshot_skin_dark_home.png（来自 {Path.GetFileName(newest)}，皮肤={GeniusSkins.Current.Key}）");
            }
            else
                L("主页快照没有生成");

            // 猫窝快照：没开就弹出来 → 等一会儿 → 截窗口
            var nest = Nest.NestWindow.Instance;
            // Whether the nest was already open decides whether it is hidden again afterwards.
            var was = nest.Visible;
            if (!was)
                nest.ShowFromHotkey();
            await Task.Delay(900);
            SaveShot(nest, Path.Combine(dir, "snapshot_skin_dark_nest.png"));
            L($"猫窝截图 猫窝原先可见={was} 猫窝深色={Nest.NestTokens.Dark} 系统深色={FinderTheme.Dark}");
            if (!was)
            {
                nest.Hide();
                await Task.Delay(300);
            }
        }
        catch (Exception ex)
        {
            L("异常: " + ex);
        }
        finally
        {
            // Runs whether or not the steps failed, switching the skin back and redrawing.
            GeniusSkins.Set(startKey, startAccent);
            RenderAll();
            L($"切回 皮肤={GeniusSkins.Current.Key} 强调色='{GeniusSkins.AccentHex}' 配置皮肤={ConfigurationService.CurrentConfig.GlassSkin}");
        }
    }

    /// <summary>
    /// 设置页截图：临时开一份设置页放到屏幕外（不激活、不进任务栏），切到第 3 页、等一会儿，
    /// 把整窗存成 PNG。这份是另开的，用完就关。
    /// </summary>
    public static async void RunSettingsShot(string dir, WorkspaceManager manager)
    {
        var log = Path.Combine(dir, "skinlist_test.log");
        Action<string> L = m =>
        {
            try { File.AppendAllText(log, $"[{DateTime.Now:HH:mm:ss.fff}] {m}\r\n"); } catch { }
        };
        SettingsCenterWindow? form = null;
        try
        {
            // A separate settings window placed at −5000,−5000, off screen and kept out of the
            // taskbar.
            form = new SettingsCenterWindow(manager);
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-5000, -5000);
            form.ShowInTaskbar = false;
            // Reading Handle creates the native window before ShowWindow and SwitchTab use it.
            _ = form.Handle;
            ShowWindow(form.Handle, SW_SHOWNOACTIVATE);
            // Index 2 selects the third page.
            form.SwitchTab(2);
            await Task.Delay(800);
            // Invalidate(true) also repaints child controls, and DoEvents processes the queued
            // paint messages before the capture.
            form.Invalidate(true);
            Application.DoEvents();
            await Task.Delay(400);
            using var bmp = Program.CaptureWindowReal(form, null);
            bmp.Save(Path.Combine(dir, "settings_skinlist.png"), System.Drawing.Imaging.ImageFormat.Png);
            L($"设置页截图 大小={bmp.Width}x{bmp.Height} 皮肤={GeniusSkins.Current.Key} 窗口={form.Bounds}");
        }
        catch (Exception ex)
        {
            L("异常: " + ex);
        }
        finally
        {
            try
            {
                if (form != null)
                {
                    ShowWindow(form.Handle, 0); // SW_HIDE，不激活
                    // Disposed in finally, so this extra window is closed even when a step fails.
                    form.Dispose();
                }
            }
            catch { }
            L("设置页已关闭（屏幕外，未激活）");
        }
    }

    /// <summary>
    /// Redraws every workspace tile and all widgets; each tile has its own try so one failing tile
    /// does not stop the rest, and a null workspace or widget manager is skipped.
    /// </summary>
    private static void RenderAll()
    {
        if (WorkspaceManager.Current?.Tiles is { } tiles)
            foreach (var tile in tiles)
                try { tile.Render(); } catch { }
        try { GeniusWidgetManager.Instance?.RenderAll(); } catch { }
    }
}
