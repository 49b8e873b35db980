/*
 * Asks the Windows Restart Manager which processes hold a file, or files under a folder, and turns
 * the answer into a message for the user. It also defines the result of a move and an exception
 * that signals the user gave up. FindLockers samples a folder down to its most recently written
 * files and registers them in batches in one session. It then reads the process list with a size
 * probe followed by a fetch, and enriches each entry from the live process. Any failure yields an
 * empty list instead of an exception, and Describe formats whatever list it gets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Enumeration;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 查一个文件/文件夹正被哪个程序用着（Windows 的 Restart Manager）。
///
/// 只认得到、说得出的对象，绝不替用户「一键结束进程」—— 结束错一个进程的代价（丢掉没保存的工作、
/// 关掉别的程序）比占几十 GB 高得多，这是不能替人做的决定。
/// </summary>
internal static class NovaLocks
{
    /// <summary>
    /// The process id together with its start time identifies a process even if the id is later
    /// reused. The sequential layout must match the native struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RM_UNIQUE_PROCESS
    {
        public int dwProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RM_PROCESS_INFO
    {
        public RM_UNIQUE_PROCESS Process;

        /// <summary>
        /// ByValTStr with SizeConst makes these fixed inline UTF-16 buffers, so each array element
        /// has the native size that RmGetList writes into.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string strAppName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strServiceShortName;

        public int ApplicationType;                  // RM_APP_TYPE：0 不明 1 主窗口 2 其它窗口 3 服务 4 资源管理器 5 控制台 1000 关键系统进程
        public uint AppStatus;
        public uint TSSessionId;

        /// <summary>
        /// The native BOOL is four bytes, so without this the fields after it would be misaligned.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bRestartable;
    }

    /// <summary>
    /// The 64-char buffer only receives the session key string, which is not used afterwards.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

    [DllImport("rstrtmgr.dll")]
    private static extern int RmEndSession(uint pSessionHandle);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames,
        uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);

    /// <summary>
    /// Called once with a null array to learn the count, then again with an array of that size.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
        [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

    /// <summary>
    /// 查正使用这些路径的程序；path 是文件夹会把里面（含子目录）所有文件都拿去问（有数量上限，超了
    /// 会用「最近动过的」采样，避免扫几百万个文件）。取不到（无权限等）就返回空表，不往上扔。
    /// </summary>
    public static List<NovaLocker> FindLockers(string path, int maxFiles = 2500)
    {
        // Every early exit returns this list, so callers always get a list, possibly empty.
        var found = new List<NovaLocker>();
        try
        {
            List<string> files;
            if (File.Exists(path)) files = new List<string> { path };
            else if (Directory.Exists(path))
            {
                // 不一次 ToList 全部：一边枚举一边最多留 200k 个候选，再在其中挑最近改动的。
                var acc = new List<(string Path, DateTime When)>();
                // Each entry becomes its full path plus last write time. AttributesToSkip None
                // also includes hidden and system files, which the default options skip.
                var en = new FileSystemEnumerable<(string Path, DateTime When)>(path,
                    (ref FileSystemEntry e) => (e.ToFullPath(), e.LastWriteTimeUtc.UtcDateTime),
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
                {
                    ShouldIncludePredicate = (ref FileSystemEntry e) => !e.IsDirectory,
                    // 重解析点（pnpm/yarn 的 node_modules 副本库靠它）别往里进，不然把整座仓库算进去
                    ShouldRecursePredicate = (ref FileSystemEntry e) => (e.Attributes & FileAttributes.ReparsePoint) == 0
                };
                foreach (var item in en)
                {
                    acc.Add(item);
                    // Entries past the 200,000th are never seen, so the sample covers the
                    // enumeration order up to that point, not the whole folder.
                    if (acc.Count >= 200_000) break;
                }
                // Example: 300,000 files keeps the first 200,000, sorts them newest first, and
                // takes the 2,500 newest.
                files = acc.OrderByDescending(x => x.When).Take(maxFiles).Select(x => x.Path).ToList();
            }
            else return found;
            if (files.Count == 0) return found;

            var key = new StringBuilder(64);
            // This is checked before the try because a failed start leaves no session for
            // RmEndSession to close.
            if (RmStartSession(out var handle, 0, key) != 0) return found;
            try
            {
                // RmRegisterResources 单次吃的文件数别太多，分批注册
                for (var i = 0; i < files.Count; i += 500)
                {
                    // Example: 1,203 files go in as batches of 500, 500 and 203.
                    var batch = files.Skip(i).Take(500).ToArray();
                    // One rejected batch abandons the whole query; the finally still ends the
                    // session.
                    if (RmRegisterResources(handle, (uint)batch.Length, batch, 0, null, 0, null) != 0) return found;
                }

                uint needed = 0, have = 0, reasons = 0;
                if (RmGetList(handle, out needed, ref have, null, ref reasons) != 234 || needed == 0) return found; // 234=ERROR_MORE_DATA 才有列表可取

                var infos = new RM_PROCESS_INFO[needed];
                // This tells the API the buffer capacity. If the list grew between the two calls,
                // the second call does not return 0 and the method gives up.
                have = needed;
                if (RmGetList(handle, out needed, ref have, infos, ref reasons) != 0) return found;

                var self = Environment.ProcessId;
                var seen = new HashSet<int>();
                // After the call, have is the count actually filled, which bounds the loop.
                for (var i = 0; i < have; i++)
                {
                    var it = infos[i];
                    var pid = it.Process.dwProcessId;
                    // Only the first entry for each pid is kept.
                    if (!seen.Add(pid)) continue;

                    var exe = "";
                    var name = it.strAppName ?? "";
                    try
                    {
                        using var p = Process.GetProcessById(pid);
                        try { exe = p.MainModule?.FileName ?? ""; } catch { /* 高权限/受保护进程拿不到路径，用默认名 */ }
                        if (string.IsNullOrWhiteSpace(name)) name = p.ProcessName;
                    }
                    catch { /* 进程刚退出：留着已有的名字 */ }

                    // 本软件自己、服务、资源管理器、关键系统进程：标为不能结束。
                    var cannotClose = pid == self || it.ApplicationType is 3 or 4 or 1000;
                    // Each half is cast to uint first so that a negative low half does not
                    // sign-extend over the high bits.
                    var ft = ((ulong)(uint)it.Process.ProcessStartTime.dwHighDateTime << 32) | (uint)it.Process.ProcessStartTime.dwLowDateTime;
                    DateTime startUtc = DateTime.MinValue;
                    // FromFileTimeUtc throws on out-of-range values; MinValue then stays as the
                    // start time.
                    try { startUtc = DateTime.FromFileTimeUtc((long)ft); } catch { }

                    found.Add(new NovaLocker
                    {
                        Pid = pid,
                        StartTimeUtc = startUtc,
                        Name = pid == self ? "天才猫桌面（本软件）" : string.IsNullOrWhiteSpace(name) ? $"进程 {pid}" : name,
                        ExePath = exe,
                        CannotClose = cannotClose
                    });
                }
            }
            finally { RmEndSession(handle); }
        }
        catch (Exception) { /* 查不到就照常返回空 */ }
        return found;
    }
    /// <summary>
    /// Names are deduplicated before the first six are joined. Example: A, A, B gives "A、B".
    /// </summary>
    public static string Describe(List<NovaLocker> lockers)
    {
        if (lockers.Count == 0) return "没找到具体是哪个程序。常见原因：资源管理器窗口或命令行正停在这个文件夹里、杀毒软件正在扫描、或者程序刚退出还没释放。关掉相关窗口后再试一次。";
        return "正在使用它的程序：" + string.Join("、", lockers.Select(l => l.Name).Distinct().Take(6)) + "。请先退出它们，再试一次。";
    }
}

/// <summary>一次搬动的结果。</summary>
internal sealed class NovaMoveResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    /// <summary>真正生效的目录。</summary>
    public string? FinalTarget { get; set; }
    public long Bytes { get; set; }
    public long Files { get; set; }
    /// <summary>文件被占用搬不动。LockerNames 是占用它的程序名。</summary>
    public bool Locked { get; set; }
    /// <summary>
    /// Initialised empty so callers can append without a null check; this is the serialised
    /// counterpart of Lockers.
    /// </summary>
    public List<string> LockerNames { get; set; } = new();
    /// <summary>查到的具体占用项（不序列化）。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<NovaLocker> Lockers { get; set; } = new();
    /// <summary>要管理员权限时 true。</summary>
    public bool NeedsAdmin { get; set; }
    /// <summary>用户点了「放弃搬动」。</summary>
    public bool Cancelled { get; set; }

    public string? EnvNote { get; set; }
    /// <summary>留下的备份目录；null = 没有该备份。</summary>
    public string? LeftoverBackup { get; set; }
}

/// <summary>用户放弃搬动时用的信号。</summary>
internal sealed class NovaAbortException : Exception
{
    public NovaAbortException(string message) : base(message) { }
}
