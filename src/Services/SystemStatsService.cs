/*
 * Reads CPU, memory, network, system-disk and battery figures through Win32 calls and framework
 * APIs, keeps them in static properties and two 60-entry trend lists, and separately changes how
 * taskbar windows look through a window-composition call. Panels call SetActive to start or stop a
 * one-second Forms timer. Each tick skips all work while a fullscreen app runs; otherwise it calls
 * Sample and then raises Updated so subscribers can read the properties. CPU and network rates are
 * deltas against the previous sample, so the first sample only stores a baseline. TaskbarStyler
 * finds the primary and secondary taskbar windows and applies an accent mode to each, and RunTest
 * steps through the modes, saving screenshots and a log.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// 系统监视器的数据来源：CPU、内存、网速、磁盘容量、电池。
    /// 全部用系统 API 读取，不要求管理员权限，不装额外依赖。
    ///
    /// 采样在一个 1 秒定时器里做（跟托盘动画同一个节奏，不额外开线程）。
    /// 不可见时停止采样：监视器面板没开的时候，这里一行代码都不执行。
    /// 全屏占用时 tick 里的那个判断会把整个采样跳过。
    /// </summary>
    public static class SystemStatsService
    {
        /// <summary>
        /// Null whenever sampling is stopped; StartTimer and StopTimer both check it, so at most
        /// one timer exists.
        /// </summary>
        static System.Windows.Forms.Timer? _timer;
        /// <summary>
        /// Number of callers currently wanting data; the timer runs only while this is above zero.
        /// </summary>
        static int _activeCount;

        // GlobalMemoryStatusEx 结构体
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        // GetSystemTimes 结构体（CPU 占用率）
        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME
        {
            public uint dwLowDateTime;
            public uint dwHighDateTime;

            /// <summary>
            /// Joins the two 32-bit halves into one 64-bit tick count, e.g. high 1 and low 5 give
            /// 4294967301.
            /// </summary>
            public ulong ToUlong() => ((ulong)dwHighDateTime << 32) | dwLowDateTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FILETIME lpIdleTime, out FILETIME lpKernelTime, out FILETIME lpUserTime);

        // 最近 60 秒的 CPU 和网速趋势
        static readonly List<float> _cpuHistory = new(60);
        /// <summary>
        /// Sample caps both lists at 60 by adding one entry per call and removing the oldest from
        /// the front.
        /// </summary>
        static readonly List<float> _netHistory = new(60);

        // CPU 占用率计算
        static bool _firstCpu = true;
        /// <summary>
        /// Raw counters from the previous GetSystemTimes call; SampleCpu subtracts them from the
        /// current ones to get the busy share since then.
        /// </summary>
        static ulong _prevIdle;
        static ulong _prevKernel;
        static ulong _prevUser;

        // 网速计算
        static System.Net.NetworkInformation.NetworkInterface[] _cachedNics = Array.Empty<System.Net.NetworkInformation.NetworkInterface>();
        /// <summary>
        /// Time the NIC list was last rebuilt; MinValue forces a rebuild on the first sample.
        /// </summary>
        static DateTime _lastNicRefresh = DateTime.MinValue;
        static DateTime _prevNetTime = DateTime.MinValue;
        static bool _firstNet = true;
        /// <summary>
        /// Byte totals, summed over the cached NICs, at the last rate computation.
        /// </summary>
        static long _prevBytesReceived;
        static long _prevBytesSent;

        // 磁盘
        static DateTime _lastDiskRefresh = DateTime.MinValue;

        // 内存连续高位提醒
        static int _highMemSeconds;
        /// <summary>
        /// MinValue lets the first warning fire as soon as the 120-sample condition is met.
        /// </summary>
        static DateTime _lastHighMemWarning = DateTime.MinValue;

        /// <summary>数据每秒更新一次，UI 订阅这个事件自行刷新界面。</summary>
        public static event Action? Updated;

        /// <summary>CPU 占用率（0-100）。</summary>
        public static float Cpu { get; private set; }

        /// <summary>内存占用率（0-100）。</summary>
        public static float MemPercent { get; private set; }

        /// <summary>已用内存，字节。</summary>
        public static ulong MemUsed { get; private set; }

        /// <summary>总内存，字节。</summary>
        public static ulong MemTotal { get; private set; }

        /// <summary>当前下载速度，字节/秒。</summary>
        public static double NetDownBps { get; private set; }

        /// <summary>当前上传速度，字节/秒。</summary>
        public static double NetUpBps { get; private set; }

        /// <summary>系统盘剩余空间，字节。</summary>
        public static long DiskFree { get; private set; }

        /// <summary>系统盘总空间，字节。</summary>
        public static long DiskTotal { get; private set; }

        /// <summary>电池电量 0-100；台式机或没有电池时为 null。</summary>
        public static int? BatteryPercent { get; private set; }

        /// <summary>是否正在充电。</summary>
        public static bool Charging { get; private set; }

        /// <summary>已开机时长，取自系统滴答计数。</summary>
        public static TimeSpan Uptime => TimeSpan.FromMilliseconds(Environment.TickCount64);

        /// <summary>最近 60 秒 CPU 占用率（0-100），供趋势图使用。</summary>
        public static IReadOnlyList<float> CpuHistory => _cpuHistory;

        /// <summary>最近 60 秒网速历史（KB/s），供趋势图使用。</summary>
        public static IReadOnlyList<float> NetHistory => _netHistory;

        /// <summary>
        /// 启用/禁用采集。监视器显示时调 true，隐藏时调 false。
        /// 这样监视器没开的时候完全不采样。
        /// </summary>
        public static void SetActive(bool on)
        {
            // Reference counted so two panels share one timer: show, show, hide leaves the count
            // at 1 and keeps sampling.
            if (on)
            {
                _activeCount++;
                if (_activeCount == 1) StartTimer();
            }
            else
            {
                // Clamped at zero so an extra hide cannot push the count negative and stop a later
                // show from starting the timer.
                _activeCount = Math.Max(0, _activeCount - 1);
                if (_activeCount == 0) StopTimer();
            }
        }

        static void StartTimer()
        {
            // Guards against creating a second timer when one already exists.
            if (_timer != null) return;
            // A Forms timer raises Tick on the UI thread through the message loop, so sampling and
            // Updated handlers run there without locking.
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += (_, _) =>
            {
                // A skipped tick adds no history entry and raises no Updated; the next real sample
                // measures CPU and network over the whole gap.
                if (FullscreenDetector.IsFullscreenAppRunning()) return; // 全屏玩游戏/看视频时不采样不刷新，省 CPU 和电
                Sample();
                // Keeps an exception thrown by a subscriber from escaping the tick handler.
                try { Updated?.Invoke(); } catch { }
            };
            // Samples once right away so the properties are filled before the first tick; Updated
            // is not raised for this sample, and Cpu stays 0 until a second sample gives a delta.
            Sample();
            _timer.Start();
        }

        static void StopTimer()
        {
            // Stopped, disposed and nulled, so the next StartTimer builds a fresh timer.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }

        /// <summary>
        /// 采样一次。由定时器调用，也可被外部手动调用。
        /// 每个采样器独立 try/catch，一个读不到不影响其他项。
        /// CPU、内存和电池每秒采；网卡列表/磁盘内部各自限频。
        /// </summary>
        public static void Sample()
        {
            // One timestamp is shared by the network and disk samplers and the memory warning.
            DateTime now = DateTime.Now;
            try { SampleCpu(); } catch { }
            try { SampleMemory(); } catch { }
            // SampleNetwork and SampleDisk catch their own failures internally, so they are called
            // without a wrapper.
            SampleNetwork(now);
            SampleDisk(now);
            try { SampleBattery(); } catch { }
            // History receives the current Cpu even when SampleCpu failed or only primed, so such
            // entries repeat the previous value or 0.
            _cpuHistory.Add(Cpu);
            if (_cpuHistory.Count > 60) _cpuHistory.RemoveAt(0);
            // Net history is stored in KB/s, e.g. 2,097,152 B/s becomes 2048.
            float downKb = (float)(NetDownBps / 1024.0);
            _netHistory.Add(downKb);
            if (_netHistory.Count > 60) _netHistory.RemoveAt(0);

            // 内存连续高位 2 分钟提醒一次（10 分钟冷却）
            if (MemPercent >= 92f)
            {
                // Counts consecutive samples, not wall-clock seconds; at one sample per second,
                // 120 means two minutes at or above 92%, and any lower sample resets it.
                _highMemSeconds++;
                // The counter is not reset after a warning, so if memory stays high the next
                // warning fires once 10 minutes have passed since the last one.
                if (_highMemSeconds >= 120 && (now - _lastHighMemWarning).TotalMinutes >= 10)
                {
                    _lastHighMemWarning = now;
                    GeniusPetManager.Say("内存快满了，要不要看看谁在占？", 6000);
                }
            }
            else { _highMemSeconds = 0; }
        }

        static void SampleCpu()
        {
            // On failure the previous baseline and Cpu stay unchanged.
            if (!GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user)) return;

            ulong i = idle.ToUlong();
            ulong k = kernel.ToUlong();
            ulong u = user.ToUlong();

            // The first call only stores the baseline, because a percentage needs two readings.
            if (_firstCpu)
            {
                _prevIdle = i;
                _prevKernel = k;
                _prevUser = u;
                _firstCpu = false;
                return;
            }

            // kernel 时间包含 idle 时间，所以空闲帧数单独算
            ulong dk = k - _prevKernel;
            ulong du = u - _prevUser;
            ulong di = i - _prevIdle;
            _prevIdle = i;
            _prevKernel = k;
            _prevUser = u;

            // Busy is kernel plus user minus idle: a kernel delta of 800, user 200 and idle 600
            // give total 1000, busy 400 and Cpu 40.
            ulong total = dk + du;
            // A zero total leaves Cpu at its previous value and avoids dividing by zero.
            if (total > 0)
            {
                // Guards the unsigned subtraction: if idle exceeds total, busy is 0 instead of
                // wrapping around.
                double busy = total > di ? total - di : 0;
                Cpu = (float)Math.Clamp(busy / total * 100.0, 0.0, 100.0);
            }
        }

        static void SampleMemory()
        {
            // GlobalMemoryStatusEx requires dwLength to hold the structure size before the call.
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref status))
            {
                // dwMemoryLoad is the system's own load percentage, not a figure computed from the
                // byte counts.
                MemPercent = (float)status.dwMemoryLoad;
                MemTotal = status.ullTotalPhys;
                // Falls back to 0 if available memory ever exceeds total, avoiding unsigned
                // wraparound.
                MemUsed = status.ullTotalPhys > status.ullAvailPhys
                    ? status.ullTotalPhys - status.ullAvailPhys
                    : 0;
            }
        }

        static void SampleNetwork(DateTime now)
        {
            // NIC 列表 30 秒刷新一次（vEthernet 虚拟网卡太多 + 升级需求说缓存 30 秒）。
            if ((now - _lastNicRefresh).TotalSeconds >= 30 || _cachedNics.Length == 0)
            {
                // Stamped before the query, so a failed enumeration keeps the old list; while the
                // list is empty, the refresh condition repeats on every sample.
                _lastNicRefresh = now;
                try
                {
                    // Keeps only interfaces that are up, are not loopback or tunnel, and are not
                    // matched by IsVirtualNic.
                    _cachedNics = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                        .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                   && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                                   && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel
                                   && !IsVirtualNic(nic))
                        .ToArray();
                }
                catch { }
            }

            // The counters are cumulative, so summing across NICs gives one machine-wide running
            // total.
            long bytesIn = 0;
            long bytesOut = 0;
            foreach (System.Net.NetworkInformation.NetworkInterface nic in _cachedNics)
            {
                try
                {
                    // Only IPv4 statistics are read; a NIC that throws is skipped for this sample.
                    System.Net.NetworkInformation.IPv4InterfaceStatistics s = nic.GetIPv4Statistics();
                    bytesIn += s.BytesReceived;
                    bytesOut += s.BytesSent;
                }
                catch { }
            }

            // The first call only stores the baseline totals and time.
            if (_firstNet)
            {
                _prevBytesReceived = bytesIn;
                _prevBytesSent = bytesOut;
                _prevNetTime = now;
                _firstNet = false;
                return;
            }

            double seconds = (now - _prevNetTime).TotalSeconds;
            // Rates are computed only after more than 0.1 s, so a manual Sample right after a tick
            // does not divide by a tiny interval; until then the baseline is kept.
            if (seconds > 0.1)
            {
                long dl = bytesIn - _prevBytesReceived;
                long dup = bytesOut - _prevBytesSent;
                _prevBytesReceived = bytesIn;
                _prevBytesSent = bytesOut;
                _prevNetTime = now;
                // Bytes divided by elapsed seconds, e.g. 3,000,000 bytes over 2 s give 1,500,000
                // B/s; Math.Max turns negative deltas, seen when the NIC list shrinks, into 0.
                NetDownBps = Math.Max(0, dl / seconds);
                NetUpBps = Math.Max(0, dup / seconds);
            }
        }

        /// <summary>VPN/Hyper-V/WSL/蓝牙RDS 等虚拟或低相关网卡，不计入速度（升级需求拍板）。</summary>
        static bool IsVirtualNic(System.Net.NetworkInformation.NetworkInterface nic)
        {
            string name = nic.Name;
            string desc = nic.Description;
            // Each marker is matched as a case-insensitive substring of both the name and the
            // description.
            string[] markers = { "Virtual", "VMware", "Hyper-V", "vEthernet", "WSL", "Bluetooth", "TAP", "Npcap" };
            foreach (string m in markers)
            {
                if (name.Contains(m, StringComparison.OrdinalIgnoreCase) || desc.Contains(m, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        static void SampleDisk(DateTime now)
        {
            // 磁盘容量变化很慢，30 秒读一次够了，没必要每秒查盘。
            if ((now - _lastDiskRefresh).TotalSeconds < 30 && DiskTotal != 0) return;
            // The early return applies only after a successful read within the last 30 s; a
            // failing read leaves DiskTotal at 0 and retries on the next sample.
            _lastDiskRefresh = now;

            try
            {
                // Takes the root of the volume holding the system directory; the literal is used
                // only when no root is returned.
                string systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";
                var drive = new DriveInfo(systemRoot);
                // AvailableFreeSpace is the space available to the current user, which can be less
                // than the volume's total free space.
                DiskFree = drive.AvailableFreeSpace;
                DiskTotal = drive.TotalSize;
            }
            catch { }
        }

        static void SampleBattery()
        {
            PowerStatus power = SystemInformation.PowerStatus;

            // HasFlag is used because the charge status is a flags value that can combine with
            // others.
            if (power.BatteryChargeStatus.HasFlag(BatteryChargeStatus.NoSystemBattery))
            {
                BatteryPercent = null;
            }
            else
            {
                // BatteryLifePercent is a fraction; it is clamped to 0–1, scaled and rounded, e.g.
                // 0.874 gives 87.
                BatteryPercent = (int)Math.Round(Math.Clamp(power.BatteryLifePercent, 0f, 1f) * 100f);
            }

            // Reflects only whether AC power is online, so a full battery on AC still reports
            // true.
            Charging = power.PowerLineStatus == PowerLineStatus.Online;
        }

        // ------- 格式化辅助，方便 UI 直接用 -------

        /// <summary>把字节/秒的网速格式化成 "1.2 MB/s" 或 "512 KB/s"。</summary>
        public static string FormatNetSpeed(double bps)
        {
            // Anything under 1 KB/s shows as "0 KB/s". KB values are truncated, e.g. 1536 B/s
            // gives "1 KB/s", and from 1 MB/s one decimal is shown, e.g. 1,536,000 gives "1.5
            // MB/s".
            if (bps < 1024) return "0 KB/s";
            if (bps < 1024 * 1024) return $"{(int)(bps / 1024.0)} KB/s";
            return $"{bps / (1024.0 * 1024.0):F1} MB/s";
        }

        /// <summary>把字节数格式化成 "248 GB" 或 "1.0 TB"（磁盘/内存用大数）。</summary>
        public static string FormatBytesGb(long bytes)
        {
            double gb = bytes / (1024.0 * 1024.0 * 1024.0);
            // From 100 GB up, whole numbers are shown, e.g. 256.4 gives "256 GB"; below that, one
            // decimal, e.g. "15.8 GB".
            if (gb >= 100) return $"{(int)Math.Round(gb)} GB";
            return $"{gb:F1} GB";
        }

        /// <summary>
        /// Memory totals are ulong, so they are cast to long for the shared formatter.
        /// </summary>
        public static string FormatBytesGb(ulong bytes) => FormatBytesGb((long)bytes);

        /// <summary>把已开机时长格式化成 "已开机 12 小时 41 分钟"。</summary>
        public static string FormatUptime(TimeSpan uptime)
        {
            // Days are truncated from TotalDays while Hours and Minutes are the remainders, so 1
            // day 3 h 20 min shows only days and hours.
            int days = (int)uptime.TotalDays;
            int hours = uptime.Hours;
            int minutes = uptime.Minutes;
            if (days > 0) return $"已开机 {days} 天 {hours} 小时";
            if (hours > 0) return $"已开机 {hours} 小时 {minutes} 分钟";
            return $"已开机 {minutes} 分钟";
        }
    }

    /// <summary>
    /// 任务栏外观：让多个任务栏同时清透/模糊/亚克力，并支持自定义颜色。
    /// 原理是微软图片编辑应用用过的 user32 未文档化接口 SetWindowCompositionAttribute——
    /// 它还没消失，Windows 11 25H2 上实测仍然可用。
    ///
    /// 关键一点：不要用 WindowAccentCompositor 这类现成封装库。它假设"只有一个任务栏"
    /// （构造时只找 Shell_TrayWnd），辅屏上的任务栏收不到设置。这里自己枚举所有
    /// Shell_TrayWnd / Shell_SecondaryTrayWnd，逐个设置。
    /// </summary>
    public static class TaskbarStyler
    {
        /// <summary>
        /// Each value is cast directly into AccentPolicy.AccentState, so the numbers are native
        /// accent states rather than a running sequence.
        /// </summary>
        public enum Mode
        {
            Normal = 0,       // ACCENT_DISABLED：恢复系统默认
            Clear = 2,        // ACCENT_ENABLE_TRANSPARENTGRADIENT
            Blur = 3,         // ACCENT_ENABLE_BLURBEHIND
            Acrylic = 4,      // ACCENT_ENABLE_ACRYLICBLURBEHIND
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WinCompAttrData data);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string cls, string? title);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string? title);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT r);

        /// <summary>所有任务栏窗口的句柄：主任务栏 + 辅屏任务栏。</summary>
        public static List<IntPtr> Taskbars()
        {
            // When found, the primary taskbar is added first, so it is index 0.
            var list = new List<IntPtr>();
            IntPtr main = FindWindow("Shell_TrayWnd", null);
            if (main != IntPtr.Zero) list.Add(main);
            IntPtr second = IntPtr.Zero;
            // Passing the last handle as the starting point continues the search among top-level
            // windows until the call returns zero.
            while ((second = FindWindowEx(IntPtr.Zero, second, "Shell_SecondaryTrayWnd", null)) != IntPtr.Zero)
                list.Add(second);
            return list;
        }

        /// <summary>给一个任务栏窗口设置外观。abgr 是 ABGR 顺序，0 表示不用自定义色。</summary>
        public static int Apply(IntPtr hwnd, Mode mode, uint abgr = 0)
        {
            // AnimationId stays 0; GradientColor is ABGR, e.g. 0x66000000 is black with alpha
            // 0x66.
            var policy = new AccentPolicy
            {
                AccentState = (int)mode,
                // 2 = 让窗口自己画背景；Normal 模式填 0
                AccentFlags = mode == Mode.Normal ? 0 : 2,
                GradientColor = abgr,
            };
            // The policy is copied into unmanaged memory because the attribute data carries only a
            // pointer and a byte size.
            int size = Marshal.SizeOf(policy);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(policy, ptr, false);
                var data = new WinCompAttrData
                {
                    Attribute = 19,      // WCA_ACCENT_POLICY
                    Data = ptr,
                    SizeOfData = size,
                };
                // Returns the native result unchanged; the buffer is freed in finally after the
                // call returns.
                return SetWindowCompositionAttribute(hwnd, ref data);
            }
            finally { Marshal.FreeHGlobal(ptr); }
        }

        /// <summary>窗口外接矩形，取色定位用。</summary>
        public static Rectangle RectOf(IntPtr hwnd)
        {
            // On failure this returns Rectangle.Empty, which RunTest's width and height check then
            // skips.
            if (!GetWindowRect(hwnd, out RECT r)) return Rectangle.Empty;
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }

        /// <summary>
        /// 开发验证：对所有任务栏依次设置各种模式，每步截图留证据。
        /// </summary>
        public static void RunTest(string dir)
        {
            List<IntPtr> bars = Taskbars();
            var log = new System.Text.StringBuilder();
            log.AppendLine($"[{DateTime.Now:HH:mm:ss}] Windows {Environment.OSVersion.Version}，任务栏 {bars.Count} 个");
            // With no taskbar found, only the header line is written and no timer starts.
            if (bars.Count == 0) { File.WriteAllText(Path.Combine(dir, "taskbartest.log"), log.ToString()); return; }
            // Rectangle logging and screenshots use only this first handle.
            IntPtr main = bars[0];
            log.AppendLine($"主任务栏位置 {RectOf(main)}");

            // 0xAABBGGRR：AA 是透明度，BB/GG/RR 是颜色
            var steps = new[] {
                (Mode.Normal, 0u, "0_原样"),
                (Mode.Clear, 0u, "1_全透明"),
                (Mode.Clear, 0x66000000u, "2_半透明黑"),
                (Mode.Blur, 0u, "3_毛玻璃"),
                (Mode.Acrylic, 0x10202020u, "4_亚克力"),
            };
            int step = 0;
            long stepStart = Environment.TickCount64;
            bool shot = false;
            // Driven by a Forms timer, so the test runs on the UI thread without blocking it, and
            // this method returns at once.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (_, _) =>
            {
                try
                {
                    long elapsed = Environment.TickCount64 - stepStart;
                    var s = steps[step];
                    // Non-Normal modes are reapplied on every 50 ms tick for the whole step; the
                    // Normal step applies nothing and captures the taskbar as it was.
                    if (s.Item1 != Mode.Normal)
                        foreach (IntPtr h in bars)
                        {
                            int r = Apply(h, s.Item1, s.Item2);
                            // Only ticks in the first 60 ms of a step log return codes, so each
                            // step logs about one round.
                            if (elapsed < 60) log.AppendLine($"{s.Item3}：0x{h.ToInt64():X} 返回 {r}");
                        }

                    // One screenshot per step, taken 2.5 s in.
                    if (!shot && elapsed >= 2500)
                    {
                        shot = true;
                        Rectangle rc = RectOf(main);
                        if (rc.Width > 0 && rc.Height > 0)
                        {
                            using var bmp = new Bitmap(rc.Width, rc.Height);
                            using (Graphics g = Graphics.FromImage(bmp))
                                g.CopyFromScreen(rc.Location, Point.Empty, rc.Size);
                            bmp.Save(Path.Combine(dir, $"snapshot_taskbar_{s.Item3}.png"));
                            var samples = new StringBuilder();
                            // Reads four pixels along the middle row, e.g. a width of 1920 gives x
                            // = 96, 480, 960 and 1440.
                            foreach (float fx in new[] { 0.05f, 0.25f, 0.5f, 0.75f })
                            {
                                Color c = bmp.GetPixel((int)(rc.Width * fx), rc.Height / 2);
                                samples.Append($" ({c.R},{c.G},{c.B})");
                            }
                            log.AppendLine($"{s.Item3} 截图取色：{samples}");
                        }
                    }
                    // After 4 s the next step starts with a fresh clock and a cleared screenshot
                    // flag.
                    if (elapsed >= 4000)
                    {
                        step++;
                        stepStart = Environment.TickCount64;
                        shot = false;
                        // Past the last step, the timer stops, every taskbar is reset to Normal
                        // and the log is written once.
                        if (step >= steps.Length)
                        {
                            timer.Stop(); timer.Dispose();
                            foreach (IntPtr h in bars) Apply(h, Mode.Normal);
                            log.AppendLine($"[{DateTime.Now:HH:mm:ss}] 已还原");
                            File.WriteAllText(Path.Combine(dir, "taskbartest.log"), log.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the test, restores Normal on every taskbar and writes the
                    // log with the exception text.
                    timer.Stop();
                    foreach (IntPtr h in bars) Apply(h, Mode.Normal);
                    log.AppendLine($"出错：{ex}"); File.WriteAllText(Path.Combine(dir, "taskbartest.log"), log.ToString());
                }
            };
            timer.Start();
        }

        // ------- 结构体 -------

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            /// <summary>
            /// Field order and types follow the native accent policy; Sequential layout keeps that
            /// order for marshalling.
            /// </summary>
            public int AccentState;
            public int AccentFlags;
            public uint GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinCompAttrData
        {
            /// <summary>
            /// Attribute id, data pointer and byte size, in the order the native call reads them.
            /// </summary>
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        /// <summary>
        /// Matches the native RECT layout: four ints for left, top, right and bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }
    }
}
