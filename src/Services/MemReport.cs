/*
 * Appends one timestamped block of memory and handle figures for the current process to
 * memreport.log in the given folder, so growth can be traced to one area. Write gathers
 * process-wide counters first, then runs each area's report through Section, which stops one
 * failing reporter from losing the rest. Browsers walks a Toolhelp process snapshot to sum the
 * working sets of WebView2 browser processes started by this process and their descendants, and
 * Windows lists the open forms by size.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Imaging;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 内存自证：往指定目录的 memreport.log 追加一段数字。
/// 让别人自己看增长发生在哪个地方（内存页、预览缓存、WebView2、某个窗口），而不是我们再猜。
/// </summary>
internal static class MemReport
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W pe);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W pe);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("user32.dll")]
    private static extern int GetGuiResources(IntPtr hProcess, int flags);

    public static void Write(string dir)
    {
        // The report is built in memory first, so whatever was collected before an exception is
        // still written, followed by the error text.
        var sb = new StringBuilder();
        try
        {
            using var self = Process.GetCurrentProcess();
            sb.AppendLine($"==== {DateTime.Now:yyyy-MM-dd HH:mm:ss}  已运行 {(DateTime.Now - self.StartTime).TotalHours:F1} 小时 ====");
            // Sizes use integer division by 1048576, so they are whole megabytes rounded down:
            // 1,572,864 bytes prints as 1 MB.
            sb.AppendLine($"主进程：专用 {self.PrivateMemorySize64 / 1048576} MB，工作集 {self.WorkingSet64 / 1048576} MB，句柄 {self.HandleCount}，线程 {self.Threads.Count}，GDI {GetGuiResources(self.Handle, 0)}，USER {GetGuiResources(self.Handle, 1)}");
            var gc = GC.GetGCMemoryInfo();
            // GetTotalMemory(false) reads the heap size without forcing a collection first.
            sb.AppendLine($"托管堆：在用 {GC.GetTotalMemory(false) / 1048576} MB，已提交 {gc.TotalCommittedBytes / 1048576} MB");

            Section(sb, () => PreviewCache.DebugStats());
            Section(sb, () => ThumbnailCacheService.DebugStats());
            Section(sb, () => LiveWallpaperService.DebugStats());
            Section(sb, () => NoteWindows.DebugStats());
            Section(sb, () => Browsers((uint)self.Id));
            Section(sb, Windows);
        }
        catch (Exception ex)
        {
            sb.AppendLine($"出错：{ex}");
        }

        try
        {
            // Writing has its own try, so a locked or unwritable log is ignored instead of
            // throwing out of Write. The encoding is UTF-8 with a byte-order mark.
            File.AppendAllText(System.IO.Path.Combine(dir, "memreport.log"), sb.ToString(), new UTF8Encoding(true));
        }
        catch
        {
        }
    }

    private static void Section(StringBuilder sb, Func<string> f)
    {
        try
        {
            // TrimEnd drops a reporter's trailing line breaks, so AppendLine leaves a single break
            // between sections. On failure, only the exception message is kept, on one line.
            sb.AppendLine(f().TrimEnd());
        }
        catch (Exception ex)
        {
            sb.AppendLine($"（这一项出错：{ex.Message}）");
        }
    }

    /// <summary>
    /// 找出由当前进程直接启动的 WebView2 浏览器进程，
    /// 按「进程树」分开算工作集
    /// </summary>
    private static string Browsers(uint self)
    {
        var parents = new Dictionary<uint, uint>();
        var name = new Dictionary<uint, string>();
        // A zero handle or INVALID_HANDLE_VALUE (-1) means the snapshot failed, and the section
        // then reports only that.
        var snap = CreateToolhelp32Snapshot(0x00000002, 0);
        if (snap == IntPtr.Zero || snap == new IntPtr(-1))
        {
            return "WebView2 子进程：取不到进程列表";
        }

        try
        {
            // dwSize must hold the marshaled struct size before Process32FirstW reads any entry.
            var pe = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (Process32FirstW(snap, ref pe))
            {
                do
                {
                    parents[pe.th32ProcessID] = pe.th32ParentProcessID;
                    name[pe.th32ProcessID] = pe.szExeFile;
                } while (Process32NextW(snap, ref pe));
            }
        }
        finally
        {
            CloseHandle(snap);
        }

        // Only direct children of this process named msedgewebview2.exe (case-insensitive) become
        // tree roots. Their helper processes are collected in the loop below.
        var browsers = parents
            .Where(kv => kv.Value == self && name[kv.Key].Equals("msedgewebview2.exe", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Key)
            .ToList();
        var sb = new StringBuilder();
        long total = 0;
        foreach (var b in browsers)
        {
            var tree = new List<uint> { b };
            // tree grows while it is scanned, so index i reaches children added in earlier passes
            // and the walk covers every descendant. The Contains check keeps an id from being
            // added twice, so the list stays finite even if parent links form a cycle.
            for (var i = 0; i < tree.Count; i++)
            {
                tree.AddRange(parents.Where(kv => kv.Value == tree[i] && !tree.Contains(kv.Key)).Select(kv => kv.Key));
            }

            long ws = 0;
            foreach (var id in tree)
            {
                // A process can exit between the snapshot and this lookup. GetProcessById then
                // throws, and that process is left out of the sum.
                try
                {
                    using var p = Process.GetProcessById((int)id);
                    ws += p.WorkingSet64;
                }
                catch
                {
                }
            }

            total += ws;
            sb.AppendLine($"    进程树 {b}：{tree.Count} 个进程，工作集合计 {ws / 1048576} MB");
        }

        return $"WebView2 子进程：{browsers.Count} 棵进程树，合计 {total / 1048576} MB\r\n" + sb;
    }

    private static string Windows()
    {
        // Areas are compared as long to avoid int overflow. Only the 15 largest forms are listed,
        // while the counts cover every open form.
        var forms = Application.OpenForms.Cast<Form>().ToList();
        var sb = new StringBuilder();
        sb.AppendLine($"窗口：{forms.Count} 个（可见 {forms.Count(f => f.Visible)} 个），按面积列前 15 个：");
        foreach (var f in forms.OrderByDescending(f => (long)f.Width * f.Height).Take(15))
        {
            sb.AppendLine($"    {f.Width}x{f.Height}  {(f.Visible ? "可见" : "隐藏")}  {f.GetType().Name}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Field order and types follow the native PROCESSENTRY32W for sequential marshaling.
    /// th32DefaultHeapID is pointer-sized, so the layout fits both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }
}
