/*
 * Surveys one volume and sorts what it finds into cleanable caches, movable folders, folders
 * already moved, and system files, plus the eight largest folders under the user profile. Scan
 * measures each candidate with NovaSizer and filters it through NovaGuard rules and size
 * thresholds. Only entries on the scanned volume are listed, judged through
 * NovaRelocator.VolumeRoot. Moved entries come from the move records. The closing segments split
 * used space into cleanable, movable, other and free. Nothing on disk is changed.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 空间管家的体检：看一个盘（默认系统盘）的空间都去哪了，列出能一键清的缓存、能搬到别的盘的大文件夹、
/// 已经搬走可以搬回的、以及系统自己占着的（休眠文件、组件库、回收站）。只读，不改任何东西。
/// </summary>
internal static class NovaScanner
{
    /// <summary>软件数据文件夹至少这么大（512 MiB）才值得建议搬走。</summary>
    private const long MoveMin = 512L * 1024 * 1024;
    /// <summary>缓存至少这么大（10 MiB）才列出来。</summary>
    private const long CleanMin = 10L * 1024 * 1024;
    /// <summary>常见的缓存目录名；最终能不能清由 NovaGuard.WhyNotClean 说了算。</summary>
    private static readonly HashSet<string> CacheNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cache", "caches", "code cache", "gpucache", "cachestorage", "scriptcache", "shadercache", "grshadercache",
        "dawncache", "dxcache", "glcache", "inetcache", "cacheddata", "cachedextensionvsixs",
    };

    /// <summary>回收站里有多少（字节数, 项数）。Windows 用系统接口查；其它系统看用户的废纸篓目录。</summary>
    public static (long Bytes, long Items) QueryRecycleBin(string root)
    {
        // Off Windows, the trash is LocalAppData/Trash/files, and its item count is only the
        // top-level entries.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            var trash = Path.Combine(NovaGuard.LocalAppData, "Trash", "files");
            if (!Directory.Exists(trash)) return (0, 0);
            return (NovaSizer.Measure(trash).Bytes, Directory.EnumerateFileSystemEntries(trash).LongCount());
        }
        // cbSize must hold the struct size before the call. A nonzero HRESULT gives (0, 0).
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        return SHQueryRecycleBin(root, ref info) == 0 ? (info.i64Size, info.i64NumItems) : (0, 0);
    }

    /// <summary>体检 root 所在的盘。status 收到「正在看哪里」的文字。</summary>
    public static NovaReport Scan(string root, Action<string>? status, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var drive = new DriveInfo(root);
        // Drive drops the trailing backslash and colon, so C:\ shows as C. The system drive is the
        // one that holds the user profile.
        var report = new NovaReport
        {
            Drive = drive.Name.TrimEnd('\\').TrimEnd(':'),
            IsSystemDrive = NovaGuard.IsSameOrInside(NovaGuard.UserProfile, drive.Name),
            Total = drive.TotalSize,
            Free = drive.AvailableFreeSpace,
        };
        // OnDrive compares a path's deepest mount point with this drive, so folders on other
        // volumes or mounts are left out.
        bool OnDrive(string p) => !string.IsNullOrEmpty(p) && NovaGuard.SamePath(NovaRelocator.VolumeRoot(p), drive.Name);
        // Anything outside the user profile is flagged as needing admin while the process is not
        // elevated.
        bool needsAdmin(string p) => !NovaGuard.IsElevated && !NovaGuard.IsInside(p, NovaGuard.UserProfile);

        // ── 可以清理：临时文件夹 + 软件数据目录里认识的缓存目录（按软件归到一起）──
        status?.Invoke("正在找可以清理的缓存…");
        var temp = NovaGuard.Norm(Path.GetTempPath());
        var tempSize = NovaSizer.Measure(temp);
        // Temp is listed only when it is on this drive and at least 10 MiB. Files changed within
        // the last hour are kept.
        if (OnDrive(temp) && tempSize.Bytes >= CleanMin)
            report.Clean.Add(new NovaEntry
            {
                Kind = NovaKind.Clean, Name = "临时文件", Path = temp, Bytes = tempSize.Bytes, Files = tempSize.Files, Icon = "sparkle",
                Hint = "软件和系统装东西、解压时留下的临时文件", Effect = "一小时内刚改过的先留着，正在用的自动跳过",
                Action = "clean", CleanPaths = { temp }, KeepRecent = TimeSpan.FromHours(1), Recommended = true, Checked = true,
            });
        // Each top-level app folder in Local and Roaming app data yields at most one clean entry,
        // which groups every cache found in it.
        foreach (var baseDir in new[] { NovaGuard.LocalAppData, NovaGuard.RoamingAppData })
        {
            if (!Directory.Exists(baseDir) || !OnDrive(baseDir)) continue;
            foreach (var app in SafeDirs(baseDir))
            {
                ct.ThrowIfCancellationRequested();
                // Skips an app folder that contains the temp folder, since temp already has its
                // own entry.
                if (NovaGuard.IsSameOrInside(temp, app)) continue;
                status?.Invoke("正在看 " + app);
                // Searches up to 4 levels deep: app\User Data\Default\Cache is found at level 3.
                var caches = FindCaches(app, 4);
                long bytes = 0, files = 0;
                foreach (var c in caches) { var m = NovaSizer.Measure(c); bytes += m.Bytes; files += m.Files; }
                // The 10 MiB threshold applies to the app's caches added together.
                if (bytes < CleanMin) continue;
                report.Clean.Add(new NovaEntry
                {
                    Kind = NovaKind.Clean, Name = Path.GetFileName(app) + " 的缓存", Path = app, Bytes = bytes, Files = files, Icon = "sparkle",
                    Hint = $"{caches.Count} 个缓存目录，删了软件下次会自己重新生成", Effect = "文件夹本身保留，正在用的文件自动跳过",
                    Action = "clean", CleanPaths = caches, Recommended = true, Checked = true, NeedsAdmin = needsAdmin(app),
                });
            }
        }

        // ── 可以搬走：软件数据和个人资料里的大文件夹；已经搬走的（有搬家记录的入口）列出来可以搬回 ──
        var candidates = new List<string>();
        // The same app folders are candidates again for moving, together with five standard
        // folders under the profile.
        foreach (var baseDir in new[] { NovaGuard.LocalAppData, NovaGuard.RoamingAppData })
            if (Directory.Exists(baseDir)) candidates.AddRange(SafeDirs(baseDir));
        foreach (var lib in new[] { "Documents", "Downloads", "Videos", "Pictures", "Music" })
            candidates.Add(Path.Combine(NovaGuard.UserProfile, lib));
        foreach (var dir in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // Junctions (already moved), folders NovaGuard refuses to relocate, and folders on
            // other volumes are dropped before measuring.
            if (!Directory.Exists(dir) || !OnDrive(dir) || NovaJunction.IsLink(dir) || NovaGuard.WhyNotRelocate(dir) != null) continue;
            status?.Invoke("正在量 " + dir);
            var m = NovaSizer.Measure(dir);
            // Folders of 512 MiB or more are listed. Those of 2 GiB or more (4 × MoveMin) are
            // marked recommended.
            if (m.Bytes < MoveMin) continue;
            report.Move.Add(new NovaEntry
            {
                Kind = NovaKind.Move, Name = Path.GetFileName(dir), Path = dir, Bytes = m.Bytes, Files = m.Files, Icon = "folder-link",
                Hint = "搬到别的盘，原位置留入口，软件照常能用", Effect = $"{report.Drive} 盘腾出约 {NovaSizer.Format(m.Bytes)}",
                Action = "move", NeedsAdmin = needsAdmin(dir), LastWrite = Directory.GetLastWriteTime(dir), Recommended = m.Bytes >= 4 * MoveMin,
            });
        }
        // Records whose source is no longer a junction are skipped. A missing target marks the
        // size unknown while the recorded bytes are still shown.
        foreach (var rec in NovaRecords.All())
        {
            if (!NovaJunction.IsLink(rec.Source) || !OnDrive(rec.Source)) continue;
            report.Move.Add(new NovaEntry
            {
                Kind = NovaKind.Moved, Name = Path.GetFileName(rec.Source), Path = rec.Source, Bytes = rec.Bytes, Icon = "folder-link",
                MovedTo = rec.Target, Hint = $"{rec.At:yyyy-MM-dd} 搬到了 {rec.Target}", Effect = "搬回后数据回到原位置，另一个盘上的那份删掉",
                Action = "restore", NeedsAdmin = needsAdmin(rec.Source),
                SizeUnknown = !Directory.Exists(rec.Target),
            });
        }

        // ── 系统占用：休眠文件、虚拟内存、组件库（只说明，不在这里动）、回收站 ──
        status?.Invoke("正在看系统占用…");
        // Sys adds an entry only when the path exists, and always flags it as needing admin.
        void Sys(string path, string name, string hint, string action)
        {
            if (!File.Exists(path) && !Directory.Exists(path)) return;
            var m = NovaSizer.Measure(path);
            report.System.Add(new NovaEntry { Kind = NovaKind.System, Name = name, Path = path, Bytes = m.Bytes, Files = m.Files, Icon = "shield", Hint = hint, Action = action, NeedsAdmin = true });
        }
        Sys(Path.Combine(drive.Name, "hiberfil.sys"), "休眠文件", "关掉休眠（管理员运行 powercfg /h off）或改成精简模式可以腾出来", "hibernate");
        Sys(Path.Combine(drive.Name, "pagefile.sys"), "虚拟内存", "系统需要，可以在「高级系统设置」里调小或放到别的盘", "info");
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // WinSxS is checked only when the Windows folder is known and is on this drive.
        if (!string.IsNullOrEmpty(win) && OnDrive(win))
            Sys(Path.Combine(win, "WinSxS"), "系统组件库（WinSxS）", "用「磁盘清理 → 清理系统文件」或 DISM 清理旧版本组件（数字含硬链接，偏大）", "system-cleanup");
        var (rbBytes, rbItems) = QueryRecycleBin(drive.Name);
        // The recycle bin is listed only when it holds at least one item.
        if (rbItems > 0)
            report.System.Add(new NovaEntry { Kind = NovaKind.System, Name = "回收站", Path = drive.Name, Bytes = rbBytes, Files = rbItems, Icon = "trash", Hint = $"{rbItems} 项，清空回收站才会真正腾出空间", Action = "recycle" });

        // ── 占用最多的：用户主目录下面各个文件夹 ──
        foreach (var dir in SafeDirs(NovaGuard.UserProfile))
        {
            ct.ThrowIfCancellationRequested();
            if (!OnDrive(dir)) continue;
            status?.Invoke("正在量 " + dir);
            var m = NovaSizer.Measure(dir);
            report.Top.Add(new NovaEntry { Name = Path.GetFileName(dir), Path = dir, Bytes = m.Bytes, Files = m.Files, Icon = "folder", LastWrite = Directory.GetLastWriteTime(dir) });
        }
        // Keeps the 8 largest folders, largest first.
        var top = report.Top.OrderByDescending(e => e.Bytes).Take(8).ToList();
        report.Top.Clear();
        report.Top.AddRange(top);

        // ── 已用空间分段：可清理 / 可搬走 / 其它已用 / 可用 ──
        long other = Math.Max(0, report.Used - report.CleanBytes - report.MoveBytes);
        // Other used is Used minus cleanable and movable, floored at 0 and marked estimated: 200
        // GB used, 5 GB clean and 30 GB move give 165 GB.
        report.Segments.Add(new NovaSegment { Name = "可以清理", Bytes = report.CleanBytes, Color = Color.FromArgb(74, 201, 140) });
        report.Segments.Add(new NovaSegment { Name = "可以搬走", Bytes = report.MoveBytes, Color = Color.FromArgb(232, 176, 72) });
        report.Segments.Add(new NovaSegment { Name = "其它已用", Bytes = other, Color = Color.FromArgb(96, 165, 250), Estimated = true });
        report.Segments.Add(new NovaSegment { Name = "可用", Bytes = report.Free, Color = Color.FromArgb(60, 64, 74) });

        report.Took = sw.Elapsed;
        report.At = DateTime.Now;
        return report;
    }

    /// <summary>dir 下面一层的普通文件夹（不含链接、读不了就当没有）。</summary>
    private static List<string> SafeDirs(string dir)
    {
        // Reparse-point folders are excluded, and any error listing dir gives an empty list.
        try { return new DirectoryInfo(dir).GetDirectories().Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0).Select(d => d.FullName).ToList(); }
        catch { return new List<string>(); }
    }

    /// <summary>在 dir 里往下最多 depth 层找能一键清空的缓存目录；找到的不再往里找。</summary>
    private static List<string> FindCaches(string dir, int depth)
    {
        var found = new List<string>();
        foreach (var sub in SafeDirs(dir))
        {
            var name = Path.GetFileName(sub);
            // A name in CacheNames, or one NovaGuard knows, counts only if WhyNotClean has no
            // objection. Otherwise, including a rejected match, its children are searched while
            // depth is above 1.
            if ((CacheNames.Contains(name) || NovaGuard.IsKnownCacheFolderName(name)) && NovaGuard.WhyNotClean(sub) == null) found.Add(sub);
            else if (depth > 1) found.AddRange(FindCaches(sub, depth - 1));
        }
        return found;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Returns an HRESULT, where 0 means success.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);
}
