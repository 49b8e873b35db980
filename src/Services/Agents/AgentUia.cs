/*
 * Finds visible top-level windows of a fixed set of desktop apps and uses Windows UI Automation to
 * check whether any button under them has a stop-like name. EnumTargets walks all top-level
 * windows and drops hidden, owned, small and tool windows. It maps each remaining window's process
 * image name through Targets, caching process lookups per pid. A PollSession keeps one automation
 * object and one combined condition, admits a window only once it shows at least 8 buttons, and
 * then runs a single FindFirst per query. Probe runs on a background MTA thread started by
 * ProbeAsync, is serialized by a lock, and appends per-app button diagnostics to a log file in the
 * configuration directory.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>
/// 直连 UIA 读按钮：按条件用 FindAll / FindFirst 一次取回匹配的按钮，而不是逐节点遍历整棵树。
/// </summary>
internal static partial class AgentUia
{
    /// <summary>
    /// These are property and control-type identifiers passed to CreatePropertyCondition.
    /// ScopeDescendants makes FindFirst and FindAll search the whole subtree under the window's
    /// root element.
    /// </summary>
    private const int PropControlType = 30003;
    private const int PropName = 30005;
    private const int CtButton = 50000;
    private const int ScopeDescendants = 4;

    /// <summary>
    /// Keys are process image names without extension and are compared case-insensitively, so
    /// "claude" also matches an image named Claude.exe. Values are the display names stored in
    /// TopWin.App.
    /// </summary>
    internal static readonly Dictionary<string, string> Targets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["claude"] = "Claude",
        ["ChatGPT"] = "ChatGPT",
        ["Antigravity"] = "Antigravity",
    };

    /// <summary>
    /// This is the order in which Probe reports apps. Each entry must exist as a value in Targets,
    /// because Probe finds its key with First.
    /// </summary>
    internal static readonly string[] AppOrder = ["Claude", "ChatGPT", "Antigravity"];

    /// <summary>
    /// Probe tests button names against these substrings, ignoring case, to pick out stop-like
    /// buttons for the log. Polling does not use them; it matches the exact names given to
    /// PollSession.
    /// </summary>
    private static readonly string[] StopWords = ["停止", "Stop", "取消", "Cancel", "中止", "Interrupt"];

    /// <summary>
    /// Probe holds this lock for its whole run, so overlapping ProbeAsync calls write their log
    /// blocks one after another.
    /// </summary>
    private static readonly object _probeLk = new();

    internal sealed record TopWin(nint Hwnd, uint Pid, string App, string Exe, string Path, bool Minimized);

    /// <summary>
    /// Owns one IUIAutomation instance and the stop condition.
    /// </summary>
    internal sealed class PollSession : IDisposable
    {
        private readonly IUIAutomation _a;
        /// <summary>
        /// Holds Button AND (name1 OR name2 …) as built by StopCond. _namesKey lets SetNames spot
        /// an unchanged list without rebuilding the condition.
        /// </summary>
        private IUIAutomationCondition _cond;
        private string _namesKey;
        /// <summary>
        /// Holds windows that have already shown at least 8 buttons; later queries on them skip the
        /// count.
        /// </summary>
        private readonly HashSet<nint> _ready = [];
        /// <summary>
        /// Exposes the same automation instance as _a, typed as object because the interface type
        /// is private.
        /// </summary>
        public readonly object Automation;

        public PollSession(string[] names)
        {
            _a = NewAutomation();
            Automation = _a;
            // Joining with \x01 gives ["ab"] and ["a","b"] different keys.
            _namesKey = string.Join('\x01', names);
            _cond = StopCond(_a, names);
        }

        /// <summary>
        /// Rebuilds only when the names differ in content or order, and releases the old condition
        /// first. An empty array yields a condition that matches any button.
        /// </summary>
        public void SetNames(string[] names)
        {
            var key = string.Join('\x01', names);
            if (key == _namesKey)
                return;
            _namesKey = key;
            Rel(_cond);
            _cond = StopCond(_a, names);
        }

        /// <summary>Returns (useful, stopped, elapsedMs). A hwnd is proven useful once and then counting costs nothing.</summary>
        public (bool Useful, bool Stopped, int Ms) Query(nint hwnd)
        {
            // For example, a first query on a window with 5 buttons returns (false, false, ms) and
            // leaves the window out of _ready, so it is counted again next time. A window with 12
            // buttons is added and goes on to FindFirst. Once more than 50 windows are held, the
            // set is cleared and those windows are simply recounted.
            if (!_ready.Contains(hwnd))
            {
                var sw = Stopwatch.StartNew();
                if (CountButtons(_a, hwnd) < 8)
                    return (false, false, (int)sw.ElapsedMilliseconds);
                if (_ready.Count > 50)
                    _ready.Clear();
                _ready.Add(hwnd);
            }

            // Even for a known window, Useful comes back false when the root lookup or FindFirst
            // fails.
            return QueryStop(_a, _cond, hwnd);
        }

        public void Dispose()
        {
            Rel(_cond);
            Rel(_a);
        }
    }

    /// <summary>
    /// Methods are bound by vtable position. The numbered placeholder methods fill the slots of
    /// methods not called here, so the declared methods land in their correct slots. Removing or
    /// reordering any entry shifts every slot after it.
    /// </summary>
    [ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomation
    {
        void P0(); void P1(); void P2();
        [PreserveSig] int ElementFromHandle(nint hwnd, out IUIAutomationElement element);
        void P4(); void P5(); void P6(); void P7(); void P8(); void P9(); void P10();
        void P11(); void P12(); void P13(); void P14(); void P15(); void P16(); void P17();
        [PreserveSig] int CreateTrueCondition(out IUIAutomationCondition cond);
        void P19();
        [PreserveSig] int CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value, out IUIAutomationCondition cond);
        [PreserveSig] int CreatePropertyConditionEx(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value, int flags, out IUIAutomationCondition cond);
        [PreserveSig] int CreateAndCondition(IUIAutomationCondition a, IUIAutomationCondition b, out IUIAutomationCondition cond);
        void P23(); void P24();
        [PreserveSig] int CreateOrCondition(IUIAutomationCondition a, IUIAutomationCondition b, out IUIAutomationCondition cond);
    }

    /// <summary>
    /// The same slot rule applies here. SetFocus and GetRuntimeId hold the slots before FindFirst
    /// and FindAll, and the placeholders keep get_CurrentName in its slot.
    /// </summary>
    [ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElement
    {
        void SetFocus();
        void GetRuntimeId();
        // PreserveSig：非零 HRESULT 是 COM 的有效返回值，不能当作异常
        [PreserveSig] int FindFirst(int scope, IUIAutomationCondition cond, out IUIAutomationElement found);
        [PreserveSig] int FindAll(int scope, IUIAutomationCondition cond, out IUIAutomationElementArray found);
        void P4(); void P5(); void P6(); void P7(); void P8(); void P9(); void P10(); void P11();
        void P12(); void P13(); void P14(); void P15(); void P16(); void P17(); void P18(); void P19();
        /// <summary>
        /// The name arrives as a BSTR marshalled to string. A nonzero HRESULT is returned rather
        /// than thrown, and Buttons treats it as an empty name.
        /// </summary>
        [PreserveSig] int get_CurrentName([MarshalAs(UnmanagedType.BStr)] out string name);
    }

    /// <summary>条件对象只在各个 Create*Condition / Find* 之间传递，自身没有要调的方法。</summary>
    [ComImport, Guid("352ffba8-0973-437c-a61f-f64cafd81df9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationCondition
    {
    }

    /// <summary>
    /// Only the length and indexed access are used, and callers release each element they take from
    /// GetElement.
    /// </summary>
    [ComImport, Guid("14314595-b4bc-4055-95f2-58f2e42c9855"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IUIAutomationElementArray
    {
        [PreserveSig] int get_Length(out int length);
        [PreserveSig] int GetElement(int index, out IUIAutomationElement element);
    }

    /// <summary>
    /// EnumWindows calls back synchronously, so the lambda passed in EnumTargets only has to live
    /// for that one call.
    /// </summary>
    private delegate bool EnumWindowsProc(nint h, nint l);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint h);

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint h, uint cmd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint h, out RECT r);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint h, int index);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint h, out uint pid);

    [DllImport("user32.dll")]
    private static extern int GetWindowTextLength(nint h);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint h, StringBuilder sb, int max);

    [DllImport("kernel32.dll")]
    private static extern nint OpenProcess(uint access, bool inherit, uint pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint h, int flags, StringBuilder sb, ref int size);

    // pid 在窗口存活期间不变——缓存进程信息，避免反复 OpenProcess
    private static readonly ConcurrentDictionary<uint, (string Exe, string Path, long Tick)> _pidCache = new();

    /// <summary>
    /// Cached entries expire after 60,000 ms of TickCount64, which bounds how long a reused pid can
    /// map to a stale image. For example, an entry cached at tick 1,000,000 is served until
    /// 1,059,999 and re-resolved at 1,060,000. A failed lookup caches an empty result, so that
    /// window is ignored until the entry expires.
    /// </summary>
    private static (string Exe, string Path) ProcOf(uint pid)
    {
        var now = Environment.TickCount64;
        if (_pidCache.TryGetValue(pid, out var c) && now - c.Tick < 60_000)
            return (c.Exe, c.Path);

        var path = "";
        var h = OpenProcess(0x1000, false, pid); // PROCESS_QUERY_LIMITED_INFORMATION
        if (h != 0)
        {
            try
            {
                var sb = new StringBuilder(1024);
                // The size is passed by reference: it goes in as the buffer capacity in characters
                // and comes back as the number of characters written.
                var cap = sb.Capacity;
                if (QueryFullProcessImageName(h, 0, sb, ref cap))
                    path = sb.ToString();
            }
            finally
            {
                CloseHandle(h);
            }
        }

        // For example, a path ending in \Claude.exe yields exe "Claude", which then matches the
        // "claude" key.
        var exe = path.Length > 0 ? Path.GetFileNameWithoutExtension(path) : "";
        // 上限 300，防止长期运行时堆积
        if (_pidCache.Count > 300)
            _pidCache.Clear();
        _pidCache[pid] = (exe, path, now);
        return (exe, path);
    }

    /// <summary>
    /// Returns matching windows in EnumWindows order. The callback always returns true, so
    /// enumeration never stops early.
    /// </summary>
    internal static List<TopWin> EnumTargets()
    {
        var list = new List<TopWin>();
        EnumWindows((h, _) =>
        {
            try
            {
                if (!IsWindowVisible(h))
                    return true;
                // Skips owned windows, keeping only unowned top-level windows.
                if (GetWindow(h, 4 /*owner*/) != 0)
                    return true;
                // Minimized windows skip the size check. Other windows need a readable rectangle
                // of at least 150 wide and 100 high.
                var min = IsIconic(h);
                if (!min && (!GetWindowRect(h, out var r) || r.Right - r.Left < 150 || r.Bottom - r.Top < 100))
                    return true;
                // Reads the extended style bits that the next test checks.
                var ex = GetWindowLong(h, -20);
                if ((ex & 0x80) != 0 && (ex & 0x40000) == 0)
                    return true; // WS_EX_TOOLWINDOW 且非 AppWindow
                GetWindowThreadProcessId(h, out var pid);
                // Skips windows with no pid and windows belonging to this process.
                if (pid == 0 || pid == Environment.ProcessId)
                    return true;
                var (exe, path) = ProcOf(pid);
                if (exe.Length > 0 && Targets.TryGetValue(exe, out var app))
                    list.Add(new TopWin(h, pid, app, exe, path, min));
            }
            catch
            {
                // 单个窗口读失败不能中断枚举
            }

            return true;
        }, 0);
        return list;
    }

    /// <summary>
    /// The buffer of len + 1 leaves room for the terminating null. A window with no title, or a
    /// failed length call, gives "". Probe only logs the title's length.
    /// </summary>
    internal static string TitleOf(nint h)
    {
        var len = GetWindowTextLength(h);
        if (len <= 0)
            return "";
        var sb = new StringBuilder(len + 1);
        GetWindowText(h, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>
    /// Each call creates a separate automation instance that the caller must pass to Rel.
    /// PollSession keeps one for its lifetime, and Probe creates one lazily per run.
    /// </summary>
    private static IUIAutomation NewAutomation()
    {
        var t = Type.GetTypeFromCLSID(new Guid("ff48dba4-60ef-4201-aa87-54103eef594e"))!;
        // Mono 没有 COM 服务器，CreateInstance 会直接终止进程：按“类未注册”抛出。
        if (Type.GetType("Mono.Runtime") != null) throw new COMException("Class not registered", unchecked((int)0x80040154));
        return (IUIAutomation)Activator.CreateInstance(t)!;
    }

    /// <summary>
    /// Ignores null and non-COM objects and swallows release errors, so it can run in finally
    /// blocks on partly built state.
    /// </summary>
    private static void Rel(object? o)
    {
        try
        {
            if (o != null && Marshal.IsComObject(o))
                Marshal.ReleaseComObject(o);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches any element whose control type is button. A failing HRESULT becomes an exception,
    /// and the caller owns the returned condition.
    /// </summary>
    private static IUIAutomationCondition ButtonCond(IUIAutomation a)
    {
        Marshal.ThrowExceptionForHR(a.CreatePropertyCondition(PropControlType, CtButton, out var cond));
        return cond;
    }

    /// <summary>
    /// Builds Button AND (Name = n1 OR Name = n2 …) with name comparison ignoring case. For
    /// example, ["Stop", "取消"] becomes Or(Stop, 取消), which is then combined with the button
    /// condition by And. These are whole-name matches, unlike the substring test on StopWords.
    /// </summary>
    private static IUIAutomationCondition StopCond(IUIAutomation a, string[] names)
    {
        var btn = ButtonCond(a);
        IUIAutomationCondition? or = null;
        foreach (var w in names)
        {
            Marshal.ThrowExceptionForHR(a.CreatePropertyConditionEx(PropName, w, 1 /*PropertyConditionFlags.IgnoreCase*/, out var c));
            if (or == null)
                or = c;
            else
            {
                Marshal.ThrowExceptionForHR(a.CreateOrCondition(or, c, out var o));
                or = o;
            }
        }

        if (or == null)
            return btn;
        Marshal.ThrowExceptionForHR(a.CreateAndCondition(btn, or, out var and));
        return and;
    }

    /// <summary>
    /// Appends one line and swallows any directory or file error, so logging never throws into the
    /// probe.
    /// </summary>
    internal static void ProbeLog(string s)
    {
        try
        {
            Directory.CreateDirectory(VelteRix.Prototype.Storage.ConfigurationService.ConfigDir);
            var path = Path.Combine(VelteRix.Prototype.Storage.ConfigurationService.ConfigDir, "agentprobe.log");
            File.AppendAllText(path, s + Environment.NewLine);
        }
        catch
        {
        }
    }

    /// <summary>后台 MTA 线程跑探针；不占轮询线程。</summary>
    internal static void ProbeAsync(string tag)
    {
        // Keeps at most 24 letters and digits of the tag. A null tag becomes empty and is logged
        // as "-".
        tag = new string((tag ?? "").Where(char.IsLetterOrDigit).Take(24).ToArray());
        var t = new Thread(() =>
        {
            try
            {
                Probe(tag);
            }
            catch (Exception ex)
            {
                ProbeLog("probe crashed " + ex.GetType().Name + " " + ex.Message);
            }
        })
        {
            IsBackground = true,
            Name = "AgentProbe"
        };
        // The apartment state must be set before Start.
        t.SetApartmentState(ApartmentState.MTA);
        t.Start();
    }

    private static void Probe(string tag)
    {
        lock (_probeLk)
        {
            ProbeLog($"==== {DateTime.Now:MM-dd HH:mm:ss} probe tag={(tag.Length == 0 ? "-" : tag)} ====");
            // Windows are enumerated once, and each app's list below filters this snapshot.
            var top = EnumTargets();
            // 探针自己的 IUIAutomation 留到函数末尾才释放
            IUIAutomation? uiaProbe = null;
            try
            {
                foreach (var app in AppOrder)
                {
                    // 探针读当前 Targets 表，避免进程名与显示名错位时日志说谎
                    var exe = Targets.First(kv => kv.Value == app).Key;
                    var pn = 0;
                    try
                    {
                        // The process count comes from the image name, independently of the window
                        // snapshot. A failure leaves pn at 0, so the app is logged as not running.
                        var ps = Process.GetProcessesByName(exe);
                        pn = ps.Length;
                        foreach (var pp in ps)
                            pp.Dispose();
                    }
                    catch
                    {
                    }

                    var ws = top.Where(t => t.App == app).ToList();
                    if (pn == 0)
                    {
                        ProbeLog(app + ": 未运行");
                        continue;
                    }

                    if (ws.Count == 0)
                    {
                        ProbeLog($"{app}: 进程在运行（{pn} 个），但没有可见的顶层窗口");
                        continue;
                    }

                    ProbeLog($"{app}: 在运行，进程 {pn} 个，可见顶层窗口 {ws.Count} 个，路径 {ws[0].Path}");
                    var k = 0;
                    foreach (var t in ws)
                    {
                        k++;
                        var line = $"  窗口{k}: hwnd=0x{t.Hwnd.ToInt64():X} 最小化={t.Minimized} 标题长度={TitleOf(t.Hwnd).Length}";
                        try
                        {
                            uiaProbe ??= NewAutomation();
                            var sw = Stopwatch.StartNew();
                            // Buttons are read twice, 700 ms apart, and both totals are logged so
                            // a count that is still changing shows up. The logged elapsed time
                            // includes the sleep.
                            var r1 = Buttons(uiaProbe, t.Hwnd).Total;
                            Thread.Sleep(700);
                            var (total, noName, stops, names) = Buttons(uiaProbe, t.Hwnd);
                            ProbeLog(line + $" 耗时={sw.ElapsedMilliseconds}ms");
                            ProbeLog($"    按钮总数={total}（第一次={r1}）无名字={noName}");
                            ProbeLog("    停止类按钮名=[" + string.Join(" | ", stops) + "]");
                            ProbeLog($"    短名字({names.Count})=[" + string.Join(" | ", names) + "]");
                        }
                        catch (Exception ex)
                        {
                            // Logs the exception type and its HRESULT in hex, then moves on to the
                            // next window.
                            ProbeLog(line + " 读取失败 " + ex.GetType().Name + " 0x" + ex.HResult.ToString("X"));
                        }
                    }
                }
            }
            finally
            {
                Rel(uiaProbe);
            }

            ProbeLog("==== end ====");
        }
    }

    /// <summary>
    /// Unlike CountButtons, failures in ElementFromHandle, FindAll and get_Length throw here, while
    /// per-element failures are skipped. Total is the full count even when only the first 600 names
    /// are read. Stops keeps up to 20 distinct entries, and names longer than 30 are replaced by a
    /// length label. Names keeps up to 40 distinct names of at most 10 characters. For example,
    /// "Stop generating" contains "Stop" and, at 15 characters, goes into stops as-is but not into
    /// names.
    /// </summary>
    private static (int Total, int NoName, List<string> Stops, List<string> Names) Buttons(IUIAutomation a, nint hwnd)
    {
        List<string> stops = [], names = [];
        HashSet<string> seen = [];
        int total = 0, nn = 0;
        IUIAutomationElement? root = null;
        IUIAutomationCondition? cond = null;
        IUIAutomationElementArray? arr = null;
        try
        {
            Marshal.ThrowExceptionForHR(a.ElementFromHandle(hwnd, out root));
            if (root == null)
                return (0, 0, stops, names);
            cond = ButtonCond(a);
            Marshal.ThrowExceptionForHR(root.FindAll(ScopeDescendants, cond, out arr));
            if (arr == null)
                return (0, 0, stops, names);
            Marshal.ThrowExceptionForHR(arr.get_Length(out total));
            // 探针最多读 600 个按钮的名字
            var limit = Math.Min(total, 600);
            for (var i = 0; i < limit; i++)
            {
                IUIAutomationElement? e = null;
                try
                {
                    if (arr.GetElement(i, out e) != 0 || e == null)
                        continue;
                    string? raw;
                    if (e.get_CurrentName(out raw) != 0)
                        raw = null;
                    var nm = (raw ?? "").Trim();
                    if (nm.Length == 0)
                    {
                        nn++;
                        continue;
                    }

                    if (StopWords.Any(k => nm.Contains(k, StringComparison.OrdinalIgnoreCase)))
                    {
                        var shown = nm.Length <= 30 ? nm : $"(长度{nm.Length})";
                        if (!stops.Contains(shown) && stops.Count < 20)
                            stops.Add(shown);
                    }

                    if (nm.Length <= 10 && names.Count < 40 && seen.Add(nm))
                        names.Add(nm);
                }
                finally
                {
                    Rel(e);
                }
            }
        }
        finally
        {
            Rel(arr);
            Rel(cond);
            Rel(root);
        }

        return (total, nn, stops, names);
    }

    /// <summary>
    /// Ok is true only when both the root lookup and FindFirst succeed. Stopped is true when
    /// FindFirst returned an element. Any exception yields (false, false, ms), and the elapsed time
    /// includes the root lookup.
    /// </summary>
    private static (bool Ok, bool Stopped, int Ms) QueryStop(IUIAutomation a, IUIAutomationCondition stopCond, nint hwnd)
    {
        var sw = Stopwatch.StartNew();
        IUIAutomationElement? root = null;
        IUIAutomationElement? res = null;
        try
        {
            if (a.ElementFromHandle(hwnd, out root) != 0 || root == null)
                return (false, false, (int)sw.ElapsedMilliseconds);
            var fh = root.FindFirst(ScopeDescendants, stopCond, out res);
            return fh != 0 ? (false, false, (int)sw.ElapsedMilliseconds) : (true, res != null, (int)sw.ElapsedMilliseconds);
        }
        catch
        {
            return (false, false, (int)sw.ElapsedMilliseconds);
        }
        finally
        {
            Rel(res);
            Rel(root);
        }
    }

    /// <summary>
    /// Any failure returns 0, so an unreachable window looks like one with few buttons and Query
    /// keeps recounting it.
    /// </summary>
    private static int CountButtons(IUIAutomation a, nint hwnd)
    {
        IUIAutomationElement? root = null;
        IUIAutomationCondition? cond = null;
        IUIAutomationElementArray? arr = null;
        try
        {
            if (a.ElementFromHandle(hwnd, out root) != 0 || root == null)
                return 0;
            cond = ButtonCond(a);
            if (root.FindAll(ScopeDescendants, cond, out arr) != 0 || arr == null)
                return 0;
            return arr.get_Length(out var n) == 0 ? n : 0;
        }
        catch
        {
            return 0;
        }
        finally
        {
            Rel(arr);
            Rel(cond);
            Rel(root);
        }
    }

    /// <summary>
    /// The layout matches the Win32 rectangle: four ints in left, top, right, bottom order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
