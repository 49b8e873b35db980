using System.Runtime.InteropServices;
using System.Text;

namespace VelteRix.Prototype.Native
{
    /// <summary>
    /// 桌面宿主层：所有桌面窗口（收纳盒、小组件、炼金收纳箱、桌宠）都以壁纸层 WorkerW 为 owner，
    /// 这样「显示桌面」(Win+D) 不会把它们收起。资源管理器重启后旧宿主失效，这里定时复核并重新挂靠。
    /// </summary>
    public static class DesktopLayer
    {
        private const int GW_OWNER = 4;
        private const int CheckIntervalMs = 2000;

        [DllImport("user32.dll")]
        private static extern nint GetWindow(nint hWnd, int uCmd);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(nint hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(nint hWnd);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, nuint dwExtraInfo);

        private const byte VK_LWIN = 0x5B;
        private const byte VK_D = 0x44;
        private const uint KEYEVENTF_KEYUP = 0x0002;
        // Shell_TrayWnd 的「显示桌面」命令（与任务栏右下角按钮同一路径）
        private const int TRAY_CMD_TOGGLE_DESKTOP = 407;

        private static Func<IEnumerable<nint>>? _windows;
        private static System.Windows.Forms.Timer? _timer;

        /// <summary>当前选定的宿主窗口（WorkerW，取不到时为 Progman）；尚未选定时为 0。</summary>
        public static nint Owner { get; private set; }

        /// <summary>桌宠窗口句柄的来源；桌宠也挂在同一宿主下。</summary>
        public static Func<nint>? PetHandle { get; set; }

        /// <summary>选定宿主：优先用给定的壁纸层窗口，失效时退回 Progman。返回选定的句柄。</summary>
        public static nint ChooseOwner(nint workerW)
        {
            nint owner = workerW != 0 && Win32.IsWindow(workerW) ? workerW : Win32.FindWindow("Progman", null);
            Owner = owner;
            return owner;
        }

        /// <summary>开始托管：windows 每次复核时重新读取，后建的窗口自动纳入。</summary>
        public static void Start(Func<IEnumerable<nint>> windows)
        {
            _windows = windows;
            if (Owner == 0) ChooseOwner(LivelyDesktopWorker.GetWallpaperWorkerW());
            Stop();
            _timer = new System.Windows.Forms.Timer { Interval = CheckIntervalMs };
            _timer.Tick += (_, _) =>
            {
                try { Reattach(); } catch { }
            };
            _timer.Start();
            Reattach();
        }

        public static void Stop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        private static IEnumerable<nint> Managed()
        {
            if (_windows != null)
                foreach (var h in _windows()) yield return h;
            nint pet = 0;
            try { pet = PetHandle?.Invoke() ?? 0; } catch { }
            if (pet != 0) yield return pet;
        }

        /// <summary>宿主失效（资源管理器重启）时重选；owner 被改走的桌面窗口重新挂回宿主。</summary>
        private static void Reattach()
        {
            if (Owner == 0 || !Win32.IsWindow(Owner))
                ChooseOwner(LivelyDesktopWorker.GetWallpaperWorkerW());
            if (Owner == 0) return;
            foreach (var h in Managed())
            {
                if (h == 0 || !Win32.IsWindow(h)) continue;
                if (GetWindow(h, GW_OWNER) != Owner)
                    Win32.SetWindowLongPtr64(h, Win32.GWLP_HWNDPARENT, Owner);
            }
        }

        /// <summary>
        /// 调试自测：记录托管窗口状态 → 触发「显示桌面」→ 再记录 → 再触发一次还原 → 记录。
        /// viaTray=false 模拟 Win+D，true 走任务栏「显示桌面」命令。结果写入 dir/snapshot_showdesk.log。
        /// </summary>
        public static void RunShowDesktopTest(string dir, bool viaTray)
        {
            string log = Path.Combine(dir, "snapshot_showdesk.log");
            void L(string s) => File.AppendAllText(log, $"[{DateTime.Now:HH:mm:ss.fff}] {s}{Environment.NewLine}", Encoding.UTF8);
            void Snapshot(string stage)
            {
                int n = 0, visible = 0;
                foreach (var h in Managed())
                {
                    n++;
                    bool vis = Win32.IsWindow(h) && IsWindowVisible(h) && !IsIconic(h);
                    if (vis) visible++;
                    L($"  {stage} hwnd=0x{h.ToInt64():X} 可见={vis} owner=0x{GetWindow(h, GW_OWNER).ToInt64():X}");
                }
                L($"{stage}：托管窗口 {n} 个，可见 {visible} 个（宿主 0x{Owner.ToInt64():X}）");
            }
            void Toggle()
            {
                if (viaTray)
                {
                    Win32.PostMessage(Win32.FindWindow("Shell_TrayWnd", null), Win32.WM_COMMAND, TRAY_CMD_TOGGLE_DESKTOP, 0);
                    return;
                }
                keybd_event(VK_LWIN, 0, 0, 0);
                keybd_event(VK_D, 0, 0, 0);
                keybd_event(VK_D, 0, KEYEVENTF_KEYUP, 0);
                keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, 0);
            }

            L($"== 显示桌面自测开始（{(viaTray ? "任务栏命令" : "Win+D")}）==");
            Snapshot("之前");
            int step = 0;
            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (_, _) =>
            {
                try
                {
                    switch (++step)
                    {
                        case 1: Toggle(); break;
                        case 2: Snapshot("显示桌面后"); Toggle(); break;
                        case 3: Snapshot("还原后"); L("== 结束 =="); t.Stop(); t.Dispose(); break;
                    }
                }
                catch (Exception ex) { L("异常：" + ex.Message); t.Stop(); t.Dispose(); }
            };
            t.Start();
        }
    }
}
