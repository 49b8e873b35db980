/*
 * Moves a folder to another volume, leaves a directory junction at the old path, and can move it
 * back. Relocate and Restore each take the single-permit gate first. They then run their checks,
 * try every file for exclusive access through CheckInUse, and copy through CopyVerified, which
 * counts files and bytes again before the original is touched. After a verified copy, the original
 * is renamed to a backup, or the junction is deleted, and each later failure undoes the earlier
 * steps. RunJobProcessAsync starts this same executable with --nova-job so that RunJob does the
 * work in a child process, with progress and the JSON result passed back through temp files.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 文件夹搬家：整个搬到另一个盘，原位置留一个入口（目录联接），软件照常按老路径找到数据；
/// 以后可以一键搬回。
///
/// 每一步都能原样退回：先查有没有程序在用 → 复制到目标 → 核对 → 原文件夹改名成备份 → 建入口 →
/// 删备份。任何一步失败都把目标那半截删掉、原文件夹放回原处。
/// 同一时间只做一件事（<see cref="BeginExclusive"/>）。需要管理员权限时由界面拉起一个
/// <c>--nova-job</c> 子进程（<see cref="RunJobProcessAsync"/> / <see cref="RunJob"/>）跑同一段流程。
/// </summary>
internal static class NovaRelocator
{
    private const string Busy = "另一个搬迁 / 清理正在进行，请等它完成再试。";
    /// <summary>只选了盘时，文件夹放到这个目录下面，不直接堆在盘根。</summary>
    private const string RelocatedFolder = "PrireNor_Relocated";
    /// <summary>目标盘在放下这批数据之后至少还要留的空间（512 MiB）。</summary>
    private const long Reserve = 512L * 1024 * 1024;
    /// <summary>
    /// Extensions are compared after lowercasing, and one match anywhere in the walked tree blocks
    /// the move.
    /// </summary>
    private static readonly string[] VirtualDiskExts = { ".vhdx", ".vhd", ".avhdx", ".vmdk", ".vdi" };
    /// <summary>
    /// One permit, taken with a zero timeout by BeginExclusive, so a second caller gets null at
    /// once rather than waiting.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Chooses the runas elevation path in RunJobProcessAsync. On other platforms the child is
    /// started directly without elevation.
    /// </summary>
    private static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>
    /// 用户挑的是「放到哪里」，不是新名字：F:\bf → F:\bf\原名；只挑了盘 F: → F:\PrireNor_Relocated\原名；
    /// 已经以原名结尾的完整路径原样用。
    /// </summary>
    public static string ResolveFinalTarget(string source, string target)
    {
        // The source's last path segment is the folder name that the destination keeps.
        var name = Path.GetFileName(NovaGuard.Norm(source));
        var t = NovaGuard.Norm(target);
        // When the target is its own volume root, for example F:\, the folder goes to
        // F:\PrireNor_Relocated\<name>.
        if (NovaGuard.SamePath(t, VolumeRoot(t))) return Path.Combine(t, RelocatedFolder, name);
        // Otherwise source C:\data\Foo with target D:\bf gives D:\bf\Foo. Target D:\bf\foo is kept
        // as it is, because the name matches case-insensitively.
        return string.Equals(Path.GetFileName(t), name, StringComparison.OrdinalIgnoreCase) ? t : Path.Combine(t, name);
    }

    /// <summary>
    /// 占住「正在搬迁 / 清理」。已经有别的操作占着时返回 null；用完 Dispose 放开。
    /// </summary>
    public static IDisposable? BeginExclusive() => _gate.Wait(0) ? new Exclusive() : null;

    private sealed class Exclusive : IDisposable
    {
        private int _done;
        /// <summary>
        /// Interlocked.Exchange flips _done from 0 to 1 only once, so a second Dispose adds no
        /// extra permit. SemaphoreSlim with a maximum of 1 would throw on that extra release.
        /// </summary>
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) _gate.Release(); }
    }

    /// <summary>把 source 整个搬到 finalTarget（用 <see cref="ResolveFinalTarget"/> 算好的完整路径），原位置留入口。</summary>
    public static NovaMoveResult Relocate(string source, string finalTarget, Action<int, string>? progress, CancellationToken ct = default)
    {
        // Cancellation is checked before the gate, so a cancelled call reports that nothing
        // changed without contending for it.
        if (ct.IsCancellationRequested) return new NovaMoveResult { Cancelled = true, Message = "已取消，什么都没动。" };
        // Disposed when the method exits, so the gate stays held on every return path, failures
        // included.
        using var gate = BeginExclusive();
        if (gate == null) return Fail(Busy);

        // Both paths are normalized first so that the later same-path, inside and volume checks
        // compare one form.
        source = NovaGuard.Norm(source);
        finalTarget = NovaGuard.Norm(finalTarget);
        // Moving a junction would move only the link, not the data, so it is refused and its
        // target is named.
        if (NovaJunction.IsLink(source))
            return Fail($"这个文件夹已经搬过了，这里只是指向 {NovaJunction.GetTarget(source)} 的入口。");
        if (!Directory.Exists(source)) return Fail("文件夹不存在：" + source);
        var why = NovaGuard.WhyNotRelocate(source);
        if (why != null) return Fail(why + "，不能搬。");
        // Refuses a destination inside the source, where the copy would keep walking into its own
        // output.
        if (NovaGuard.IsSameOrInside(finalTarget, source)) return Fail("不能搬到它自己里面，请选别的位置。");
        // A copy on the same volume plus a junction would free no space there.
        if (NovaGuard.SamePath(VolumeRoot(source), VolumeRoot(finalTarget)))
            return Fail("目标和原文件夹在同一个盘上，搬过去不会腾出空间。");
        // An existing file, or a non-empty directory, at the destination refuses the move. An
        // empty directory there is accepted and filled.
        if (File.Exists(finalTarget) || Directory.Exists(finalTarget) && Directory.EnumerateFileSystemEntries(finalTarget).Any())
            return Fail("目标位置已经有同名的东西：" + finalTarget + "。请换一个位置。");

        // Only the unknown list is used. Directory links are rebuilt by CopyVerified, while file
        // links and cloud placeholders are refused below.
        var (_, unknown) = NovaSizer.FindLinks(source);
        string? vdisk = null;
        // Walk gets no onLink callback, so linked subdirectories are not searched. Only the first
        // virtual disk found is kept for the message.
        NovaSizer.Walk(source, f => { if (vdisk == null && VirtualDiskExts.Contains(f.Extension.ToLowerInvariant())) vdisk = f.FullName; }, null);
        if (vdisk != null)
            return Fail($"里面有虚拟硬盘（{Path.GetFileName(vdisk)}），直接搬走虚拟机 / WSL / Docker 会打不开。请在对应软件里改存放位置。");
        if (unknown.Count > 0)
            return Fail($"里面有 {unknown.Count} 个文件链接 / 云端占位文件（比如 {unknown[0]}），不能自动搬。");

        // Measured once and reused for the free-space check, the copy's progress, and the final
        // file and byte verification.
        var size = NovaSizer.Measure(source);
        // Needs size plus the 512 MiB reserve: a 3 GiB folder needs at least 3.5 GiB free.
        // FreeSpace gives 0 for an unreadable drive, which fails this check.
        if (FreeSpace(finalTarget) < size.Bytes + Reserve)
            return Fail($"目标盘空间不够：要放 {NovaSizer.Format(size.Bytes)}，那边只剩 {NovaSizer.Format(FreeSpace(finalTarget))}。");

        progress?.Invoke(2, "检查有没有程序正在使用…");
        // Runs before any copying, so a locked folder fails with nothing created on the target.
        var check = CheckInUse(source);
        if (check != null) return check;
        // Last cancellation check before writing. From here on, cancellation is caught inside
        // CopyVerified, which deletes its partial copy.
        if (ct.IsCancellationRequested) return new NovaMoveResult { Cancelled = true, Message = "已取消，什么都没动。" };

        // A non-null result means the copy failed or was cancelled, and the partial target is
        // already gone.
        var copied = CopyVerified(source, finalTarget, size, progress, ct);
        if (copied != null) return copied;

        progress?.Invoke(94, "原位置换成入口…");
        // The original is renamed next to itself instead of deleted, so a failed junction step can
        // rename it back.
        var bak = source + ".novadisk_bak";
        // If the backup name is taken, a timestamp suffix makes a new name instead of touching the
        // existing one.
        if (Directory.Exists(bak) || File.Exists(bak)) bak += "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        // The rename fails while a process holds a handle inside the folder. That is why a failure
        // other than access denied is reported as Locked.
        try { Directory.Move(source, bak); }
        catch (Exception ex)
        {
            // Undo: only the copy is removed. The source was never renamed and stays as it was.
            NovaCleaner.DeleteTree(finalTarget, out _);
            return ex is UnauthorizedAccessException
                ? new NovaMoveResult { NeedsAdmin = true, Message = "需要管理员权限才能改动这个位置，什么都没动。" }
                : new NovaMoveResult { Locked = true, Message = "复制完了，但原文件夹这时有程序在用，没法换成入口。已原样退回，关掉相关程序再试。" };
        }
        // The junction takes the original path and points at the copy, so software using the old
        // path reaches the new location.
        try { NovaJunction.Create(source, finalTarget); }
        catch (Exception ex)
        {
            // The original gets its name back before the copy is removed, so one complete copy
            // exists at each step.
            Directory.Move(bak, source);
            NovaCleaner.DeleteTree(finalTarget, out _);
            return Fail("建立入口失败，已原样退回：" + ex.Message);
        }

        progress?.Invoke(97, "更新环境变量、删掉旧副本…");
        // User environment variables that refer to the old path are rewritten. The names that
        // changed go into the message.
        var envNote = EnvNote(NovaEnv.RewriteUser(source, finalTarget));
        // A backup that can't be fully deleted is kept and recorded rather than treated as a
        // failure, because the move has already succeeded.
        string? leftover = NovaCleaner.DeleteTree(bak, out _) ? null : bak;
        // Restore later looks up this record before it will touch the junction.
        NovaRecords.Add(source, finalTarget, size.Bytes, leftover);
        progress?.Invoke(100, "完成");
        return new NovaMoveResult
        {
            Ok = true,
            FinalTarget = finalTarget,
            Bytes = size.Bytes,
            Files = size.Files,
            EnvNote = envNote,
            LeftoverBackup = leftover,
            Message = $"已搬到 {finalTarget}（{NovaSizer.Format(size.Bytes)}，{size.Files} 个文件）。原位置留了入口，软件照常能用。"
                + (leftover != null ? $"旧副本没删干净，还在 {leftover}，可以稍后手动删掉。" : "")
                + (envNote ?? ""),
        };
    }

    /// <summary>把搬走的文件夹搬回原位：入口换回真文件夹，另一个盘上的那份删掉。只认本软件搬家记录里的入口。</summary>
    public static NovaMoveResult Restore(string link, Action<int, string>? progress, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return new NovaMoveResult { Cancelled = true, Message = "已取消，什么都没动。" };
        using var gate = BeginExclusive();
        if (gate == null) return Fail(Busy);

        link = NovaGuard.Norm(link);
        if (!NovaJunction.IsLink(link)) return Fail("这里不是搬家留下的入口，不需要搬回。");
        var target = NovaJunction.GetTarget(link);
        // The link path must match a record, and the record's target must equal the junction's
        // real target. So only junctions made here and not repointed since are restored.
        var rec = NovaRecords.All().FirstOrDefault(e => NovaGuard.SamePath(e.Source, link));
        if (target == null || rec == null || !NovaGuard.SamePath(rec.Target, target))
            return Fail("这个入口不是天才猫搬家时建的，为了安全不动它。");
        // A missing target, such as an unplugged drive, stops the restore before anything changes.
        if (!Directory.Exists(target)) return Fail("另一个盘上的数据找不到了：" + target + "。请先接上那块盘再搬回。");

        var size = NovaSizer.Measure(target);
        // Free space is checked on the original volume, where the data will land.
        if (FreeSpace(link) < size.Bytes + Reserve)
            return Fail($"原来的盘空间不够：要放回 {NovaSizer.Format(size.Bytes)}，只剩 {NovaSizer.Format(FreeSpace(link))}。");
        progress?.Invoke(2, "检查有没有程序正在使用…");
        // The data on the other volume is checked, because that is what gets copied and then
        // deleted.
        var check = CheckInUse(target);
        if (check != null) return check;

        // 先复制到旁边的临时目录，核对无误再把入口换掉
        var tmp = link + ".novadisk_restore";
        // A leftover .novadisk_restore folder is cleared first, because CopyVerified creates each
        // file with CreateNew and would fail on existing ones.
        if (Directory.Exists(tmp)) NovaCleaner.DeleteTree(tmp, out _);
        // linkTo: link makes inner links that pointed into the moved data point under the original
        // path, not under the temp folder that is renamed next.
        var copied = CopyVerified(target, tmp, size, progress, ct, linkTo: link);
        if (copied != null) return copied;

        progress?.Invoke(94, "入口换回文件夹…");
        try
        {
            // A non-recursive delete removes only the junction, not the data behind it. Then the
            // verified copy is renamed into place.
            Directory.Delete(link, false);
            Directory.Move(tmp, link);
        }
        catch (Exception ex)
        {
            // If the junction was already deleted but the rename failed, the junction is recreated
            // toward the target so the old path still works.
            if (!Directory.Exists(link)) NovaJunction.Create(link, target);
            NovaCleaner.DeleteTree(tmp, out _);
            return Fail("换回文件夹失败，入口保持原样：" + ex.Message);
        }

        progress?.Invoke(97, "更新环境变量、删掉另一个盘上的那份…");
        var envNote = EnvNote(NovaEnv.RewriteUser(target, link));
        // The other volume's copy is deleted only after the original path holds real data. A
        // partial delete is reported, not treated as a failure.
        bool removed = NovaCleaner.DeleteTree(target, out _);
        // The record is removed either way, because the path is no longer a junction.
        NovaRecords.Remove(link);
        progress?.Invoke(100, "完成");
        return new NovaMoveResult
        {
            Ok = true,
            FinalTarget = link,
            Bytes = size.Bytes,
            Files = size.Files,
            EnvNote = envNote,
            LeftoverBackup = removed ? null : target,
            Message = $"已搬回 {link}（{NovaSizer.Format(size.Bytes)}）。"
                + (removed ? "另一个盘上的那份已删除。" : $"另一个盘上的 {target} 没删干净，可以稍后手动删掉。")
                + (envNote ?? ""),
        };
    }

    /// <summary>
    /// <c>--nova-job 任务 路径 参数 结果文件</c>：在子进程里做一次搬迁（relocate 路径 目标）、搬回（restore 路径 ""）
    /// 或清理（clean 路径 保留最近几小时）。进度写到「结果文件.progress」，结果以 JSON 写进结果文件。
    /// 返回进程退出码：0 成功，1 没做成，2 参数不对。
    /// </summary>
    public static int RunJob(string[] args)
    {
        // args[0] is the --nova-job flag itself. Fewer than five entries gives exit code 2.
        if (args.Length < 5) return 2;
        string op = args[1], path = args[2], arg = args[3], resultFile = args[4];
        // 进度只是给界面看的：父进程正读着这个文件时写不进去就算了，不能因此打断搬迁
        Action<int, string> report = (p, s) => { try { File.WriteAllText(resultFile + ".progress", p + "|" + s); } catch (IOException) { } };
        NovaMoveResult r;
        // For relocate, arg goes to Relocate unchanged as the final target, without passing
        // through ResolveFinalTarget.
        switch (op)
        {
            case "relocate": r = Relocate(path, arg, report); break;
            case "restore": r = Restore(path, report, CancellationToken.None); break;
            case "clean":
                // arg is the number of hours to keep, parsed with the invariant culture so that
                // 1.5 reads the same on every locale.
                var c = NovaCleaner.CleanContents(path, TimeSpan.FromHours(double.Parse(arg, CultureInfo.InvariantCulture)));
                r = new NovaMoveResult { Ok = true, Message = c.Describe(), Bytes = c.FreedBytes, Files = c.Deleted };
                break;
            default: return 2;
        }
        // The result file is written only when a case ran. The parent treats a missing file as
        // abnormal termination.
        File.WriteAllText(resultFile, JsonSerializer.Serialize(r));
        return r.Ok ? 0 : 1;
    }

    /// <summary>
    /// 拉起本程序的 <c>--nova-job</c> 子进程做 op（useElevation 时在 Windows 上请求管理员授权），
    /// 把它的进度转给 progress，等它结束后读回结果。
    /// </summary>
    public static async Task<NovaMoveResult> RunJobProcessAsync(string op, string path, string arg, Action<int, string>? progress, bool useElevation)
    {
        // A fresh GUID name for each job keeps result files apart. The progress file uses the same
        // name plus .progress.
        var resultFile = Path.Combine(Path.GetTempPath(), "nova-job-" + Guid.NewGuid().ToString("N") + ".json");
        var exe = Assembly.GetEntryAssembly()!.Location;
        var host = Process.GetCurrentProcess().MainModule!.FileName;
        // Each argument goes through Quote, so paths with spaces reach the child as single
        // arguments.
        var jobArgs = string.Join(" ", new[] { "--nova-job", op, path, arg, resultFile }.Select(Quote));
        // Mono 下跑的是 mono 本体，要把 exe 作为第一个参数交给它
        var psi = NovaGuard.SamePath(host, exe) ? new ProcessStartInfo(exe, jobArgs) : new ProcessStartInfo(host, Quote(exe) + " " + jobArgs);
        // runas requires UseShellExecute. Otherwise the child runs directly with no window.
        if (useElevation && OnWindows) { psi.UseShellExecute = true; psi.Verb = "runas"; }
        else { psi.UseShellExecute = false; psi.CreateNoWindow = true; }

        Process proc;
        // Any Win32Exception from starting, a declined elevation prompt included, is reported as
        // nothing changed.
        try { proc = Process.Start(psi)!; }
        catch (Win32Exception) { return Fail("没有拿到管理员授权，什么都没动。"); }

        int code;
        using (proc)
        {
            // Only changes of percent are forwarded, so polling every 200 ms does not repeat the
            // same progress.
            int last = -1;
            void Poll()
            {
                string[] p;
                // A missing file, or one being written, throws an IOException
                // (FileNotFoundException included), which is ignored until the next poll.
                try { p = File.ReadAllText(resultFile + ".progress").Split(new[] { '|' }, 2); }
                catch (IOException) { return; }
                // The split stops at two parts, so a status that contains '|' stays whole.
                if (p.Length == 2 && int.TryParse(p[0], out var pct) && pct != last) { last = pct; progress?.Invoke(pct, p[1]); }
            }
            while (!proc.HasExited) { Poll(); await Task.Delay(200); }
            // One last poll after exit picks up the final progress, such as 100.
            Poll();
            code = proc.ExitCode;
        }

        NovaMoveResult? r = null;
        // A missing result file leaves r null, which becomes a failure message carrying the exit
        // code.
        if (File.Exists(resultFile)) r = JsonSerializer.Deserialize<NovaMoveResult>(File.ReadAllText(resultFile));
        // File.Delete does nothing for a file that does not exist, so both deletes are fine when
        // the child wrote nothing.
        File.Delete(resultFile);
        File.Delete(resultFile + ".progress");
        return r ?? Fail($"搬迁助手没有正常结束（退出码 {code}），请看 zenith_fatal.log。");
    }

    /// <summary>
    /// 这个路径所在的盘（挂载点）的根：Windows 上就是 C:\ 这种；其它系统上是包含它的最深的挂载点。
    /// </summary>
    internal static string VolumeRoot(string path)
    {
        // Starts from the path's root and replaces it with any longer drive name that contains the
        // path. A path under a /home mount gives that mount, not /.
        var best = Path.GetPathRoot(NovaGuard.Norm(path)) ?? "";
        foreach (var d in DriveInfo.GetDrives())
            if (d.Name.Length > best.Length && NovaGuard.IsSameOrInside(path, d.Name)) best = d.Name;
        return best;
    }

    private static long FreeSpace(string path)
    {
        // Any error reading the drive counts as 0 bytes free, so the space checks fail instead of
        // going ahead.
        try { return new DriveInfo(VolumeRoot(path)).AvailableFreeSpace; }
        catch { return 0; }
    }

    private static NovaMoveResult Fail(string message) => new() { Message = message };

    /// <summary>
    /// Null when no variable changed, so nothing is appended to the message.
    /// </summary>
    private static string? EnvNote(List<string> names) =>
        names.Count == 0 ? null : "已把环境变量 " + string.Join("、", names) + " 改到新位置。";

    /// <summary>独占地打开每个文件试一次：有打不开的，就查是谁在用，返回「被占用」的结果；都能打开返回 null。</summary>
    private static NovaMoveResult? CheckInUse(string folder)
    {
        var locked = new List<string>();
        bool denied = false;
        NovaSizer.Walk(folder, f =>
        {
            // FileShare.None fails with an IOException while another handle is open. Access denied
            // is tracked separately as needing elevation.
            try { using (new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.None)) { } }
            catch (UnauthorizedAccessException) { denied = true; }
            catch (IOException) { locked.Add(f.FullName); }
        }, null);
        // Denied wins over locked: a single unreadable file asks for admin, even if other files
        // are locked.
        if (denied) return new NovaMoveResult { NeedsAdmin = true, Message = "有文件需要管理员权限才能读，什么都没动。" };
        if (locked.Count == 0) return null;

        // FindLockers is tried first. An empty answer falls back to scanning /proc for the locked
        // paths.
        var lockers = NovaLocks.FindLockers(folder);
        if (lockers.Count == 0) lockers = ProcHolders(locked);
        return new NovaMoveResult
        {
            Locked = true,
            Lockers = lockers,
            LockerNames = lockers.Select(l => l.Name).Distinct().ToList(),
            Message = $"有 {locked.Count} 个文件正在被使用（比如 {Path.GetFileName(locked[0])}），什么都没动。" + NovaLocks.Describe(lockers),
        };
    }

    /// <summary>没有 Restart Manager 的系统上，从 /proc/*/fd 找开着这些文件的进程。</summary>
    private static List<NovaLocker> ProcHolders(List<string> files)
    {
        var found = new List<NovaLocker>();
        // Without /proc/self/fd there is no procfs, so an empty list is returned.
        if (!Directory.Exists("/proc/self/fd")) return found;
        // Matches are exact strings: fd link targets must equal the full paths that CheckInUse
        // collected.
        var wanted = new HashSet<string>(files);
        int self = Process.GetCurrentProcess().Id;
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            // Only numeric entries under /proc are processes.
            if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
            string[] fds;
            // Processes whose fd list can't be read are skipped.
            try { fds = Directory.GetFiles(Path.Combine(dir, "fd")); }
            catch (Exception) { continue; }
            // GetTarget on each fd link gives the path of the open file.
            if (!fds.Any(fd => NovaJunction.GetTarget(fd) is { } t && wanted.Contains(t))) continue;
            string name = "", exe = "";
            try { name = File.ReadAllText(Path.Combine(dir, "comm")).Trim(); exe = NovaJunction.GetTarget(Path.Combine(dir, "exe")) ?? ""; }
            catch (Exception) { }
            // This process itself gets the app's own name and CannotClose.
            found.Add(new NovaLocker
            {
                Pid = pid,
                Name = pid == self ? "天才猫桌面（本软件）" : string.IsNullOrEmpty(name) ? $"进程 {pid}" : name,
                ExePath = exe,
                CannotClose = pid == self,
            });
        }
        return found;
    }

    /// <summary>
    /// 把 from 整棵复制到 to（属性、时间、空文件夹都保留），再核对文件数和总大小。里面指回 from 自己的目录链接
    /// 改指到 linkTo（默认就是 to）下的同一位置，指到外面的照原样重建。成功返回 null；否则删掉 to 那半截、返回原因。
    /// </summary>
    private static NovaMoveResult? CopyVerified(string from, string to, (long Bytes, long Files, bool IsLink) size,
        Action<int, string>? progress, CancellationToken ct, string? linkTo = null)
    {
        // linkTo defaults to the destination. Restore passes the final path because its temp
        // folder is renamed afterwards.
        linkTo ??= to;
        long done = 0;
        int lastPct = -1;
        void Report(string status)
        {
            // 复制占 5%–90%
            int pct = 5 + (int)(85 * (size.Bytes == 0 ? 1 : (double)done / size.Bytes));
            // The callback fires only when the percent changes, so the 1 MiB loop does not flood
            // it.
            if (pct != lastPct) { lastPct = pct; progress?.Invoke(pct, status); }
        }
        try
        {
            // One 1 MiB buffer is reused for every file.
            var buffer = new byte[1 << 20];
            // An explicit stack replaces recursion. made remembers each created directory for the
            // attribute pass at the end.
            var dirs = new Stack<(DirectoryInfo From, string To)>();
            var made = new List<(DirectoryInfo From, string To)>();
            dirs.Push((new DirectoryInfo(from), to));
            while (dirs.Count > 0)
            {
                var (src, dst) = dirs.Pop();
                Directory.CreateDirectory(dst);
                made.Add((src, dst));
                foreach (var e in src.GetFileSystemInfos())
                {
                    // Cancellation is checked for each entry and each buffer, and lands in the
                    // catch below as OperationCanceledException.
                    ct.ThrowIfCancellationRequested();
                    var dstPath = Path.Combine(dst, e.Name);
                    if (e is DirectoryInfo d)
                    {
                        // Ordinary subdirectories are queued. Reparse-point directories are
                        // recreated as links rather than copied through.
                        if ((d.Attributes & FileAttributes.ReparsePoint) == 0) { dirs.Push((d, dstPath)); continue; }
                        var t = NovaJunction.GetTarget(d.FullName)!;
                        // A link inside from is rebased: from D:\a, a link to D:\a\b\c and linkTo
                        // C:\a give C:\a\b\c. Links that point elsewhere keep their target.
                        if (NovaGuard.IsSameOrInside(t, from)) t = NovaGuard.Norm(linkTo) + NovaGuard.Norm(t).Substring(NovaGuard.Norm(from).Length);
                        NovaJunction.Create(dstPath, t);
                        continue;
                    }
                    var f = (FileInfo)e;
                    // The source allows other readers, writers and deletes, so files open
                    // elsewhere still copy. CreateNew on the output aborts if a file already
                    // exists there.
                    using (var input = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.SequentialScan))
                    using (var output = new FileStream(dstPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16))
                    {
                        int n;
                        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, n);
                            done += n;
                            Report("复制 " + f.Name);
                        }
                    }
                    // A per-file length check catches a source that changed size during the copy.
                    if (new FileInfo(dstPath).Length != f.Length) throw new IOException("复制后大小不一致：" + f.FullName);
                    File.SetCreationTimeUtc(dstPath, f.CreationTimeUtc);
                    File.SetLastWriteTimeUtc(dstPath, f.LastWriteTimeUtc);
                    File.SetAttributes(dstPath, f.Attributes);
                }
            }
            // 文件夹的属性和时间最后设，免得里面写文件时又被改掉
            foreach (var (src, dst) in made)
            {
                // Directories get back only their last-write time and attributes, not their
                // creation time.
                Directory.SetLastWriteTimeUtc(dst, src.LastWriteTimeUtc);
                File.SetAttributes(dst, src.Attributes);
            }

            progress?.Invoke(91, "核对复制结果…");
            // Measure walks the copy the same way as the source, without entering links, so the
            // counts compare like for like.
            var check = NovaSizer.Measure(to);
            if (check.Files != size.Files || check.Bytes != size.Bytes)
                throw new IOException($"核对不一致：原来 {size.Files} 个文件 {size.Bytes} 字节，复制后 {check.Files} 个 {check.Bytes} 字节");
            return null;
        }
        catch (Exception ex)
        {
            // Every failure, cancellation included, removes the partial destination before the
            // result is built.
            NovaCleaner.DeleteTree(to, out _);
            if (ex is OperationCanceledException) return new NovaMoveResult { Cancelled = true, Message = "已取消，复制了一半的已删掉，原文件夹没动。" };
            if (ex is UnauthorizedAccessException) return new NovaMoveResult { NeedsAdmin = true, Message = "需要管理员权限才能复制这里的文件，什么都没动。" };
            return Fail("复制时出错，已原样退回：" + ex.Message);
        }
    }

    /// <summary>
    /// A trailing backslash is doubled so it does not escape the closing quote: F:\ becomes "F:\\".
    /// </summary>
    private static string Quote(string s) => "\"" + s + (s.EndsWith("\\") ? "\\" : "") + "\"";
}
