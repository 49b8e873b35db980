/*
 * Builds a list of recently modified files found under the paths from FilesFavStore.GetAll.
 * GetRecentChangesAsync serves results from a static cache for 60 seconds. Otherwise it runs
 * ScanRecentFiles on the thread pool under a one-slot semaphore, so only one scan runs at a time.
 * A scan collects files changed in the last 3 days, keeps the newest 300 and is bounded by a
 * ScanBudget of 20,000 files or 3 seconds. Callers get that list filtered to their own window, and
 * LastScanPartial and LastScanNote describe the latest scan for all callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelteRix.Prototype.Services.Files;

public static class RecentChanges
{
    /// <summary>
    /// Directory names skipped during recursion, compared without regard to case. Only a
    /// subdirectory's own name is checked, not its full path.
    /// </summary>
    private static readonly HashSet<string> IgnoredDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "bin", "obj", ".vs", "__pycache__", ".idea", ".vscode",
        "dist", "build", "$RECYCLE.BIN", "System Volume Information"
    };

    /// <summary>
    /// Shared cache of the last scan. It always spans 3 days, so a window longer than that still
    /// returns at most 3 days of files.
    /// </summary>
    private static List<FileEntry>? _cachedList;
    private static DateTime _lastScanTime = DateTime.MinValue;
    private static readonly SemaphoreSlim _lock = new(1, 1);

    private const int MaxFilesPerScan = 20_000;
    private static readonly TimeSpan MaxScanDuration = TimeSpan.FromSeconds(3);

    public static bool LastScanPartial { get; private set; }
    public static string? LastScanNote { get; private set; }

    /// <summary>
    /// One budget is shared by every root in a scan, so a large early folder can use up the limit
    /// before later roots are reached. Once Exhausted is set, it stays set.
    /// </summary>
    private sealed class ScanBudget
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private int _filesVisited;

        public bool Exhausted { get; private set; }

        /// <summary>
        /// Checked before each file and each subdirectory. CountFile counts every file visited,
        /// whether or not it is recent enough to keep.
        /// </summary>
        public bool CanContinue()
        {
            if (Exhausted) return false;
            if (_filesVisited >= RecentChanges.MaxFilesPerScan ||
                _watch.Elapsed >= RecentChanges.MaxScanDuration)
            {
                Exhausted = true;
                return false;
            }
            return true;
        }

        public void CountFile() => _filesVisited++;
    }

    public static async Task<List<FileEntry>> GetRecentChangesAsync(TimeSpan? window = null, bool forceRefresh = false, CancellationToken ct = default)
    {
        var targetWindow = window ?? TimeSpan.FromHours(24);
        var now = DateTime.Now;

        // Fast path without the lock. It is repeated after the lock is acquired so that callers
        // who waited on a running scan reuse its result instead of scanning again.
        if (!forceRefresh && _cachedList != null)
        {
            if ((now - _lastScanTime).TotalSeconds < 60)
            {
                var cutoffCached = now - targetWindow;
                return _cachedList.Where(f => f.LastWriteTime >= cutoffCached).ToList();
            }
        }

        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!forceRefresh && _cachedList != null)
            {
                if ((now - _lastScanTime).TotalSeconds < 60)
                {
                    var cutoffCached = now - targetWindow;
                    return _cachedList.Where(f => f.LastWriteTime >= cutoffCached).ToList();
                }
            }

            // The scan uses a fixed 3-day, 300-file limit regardless of targetWindow, so the cache
            // can serve any window up to 3 days.
            var result = await Task.Run(() => ScanRecentFiles(now - TimeSpan.FromDays(3), 300, ct), ct).ConfigureAwait(false);
            // A cancelled scan returns early with a partial list; throwing here keeps that list
            // out of the cache.
            ct.ThrowIfCancellationRequested();

            _cachedList = result;
            _lastScanTime = DateTime.Now;

            // Takes the time after the scan, so this cutoff is slightly later than the one used to
            // collect files.
            var cutoff = DateTime.Now - targetWindow;
            return result.Where(f => f.LastWriteTime >= cutoff).ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    private static List<FileEntry> ScanRecentFiles(DateTime minTime, int maxCount, CancellationToken ct)
    {
        var favs = FilesFavStore.GetAll();
        var accumulator = new List<FileEntry>();
        var budget = new ScanBudget();

        var rootCandidates = new List<(string Original, string Normalized)>();
        var driveRootSkipped = false;

        // Blank or missing paths are dropped. Drive roots such as C:\ are dropped too and reported
        // in LastScanNote.
        foreach (var fav in favs)
        {
            if (string.IsNullOrWhiteSpace(fav.Path) || !Directory.Exists(fav.Path)) continue;
            var normalized = NormalizeDir(fav.Path);
            if (IsDriveRoot(normalized))
            {
                driveRootSkipped = true;
                continue;
            }

            rootCandidates.Add((fav.Path, normalized));
        }

        var roots = new List<string>();
        // Removes duplicates and nested roots. An exact duplicate keeps only its first occurrence,
        // and a path under another candidate is dropped because the outer scan reaches it. The
        // trailing backslash from NormalizeDir keeps D:\Work2\ from counting as inside D:\Work\.
        for (var i = 0; i < rootCandidates.Count; i++)
        {
            var covered = false;
            for (var j = 0; j < rootCandidates.Count && !covered; j++)
            {
                if (i == j) continue;

                if (rootCandidates[i].Normalized.Equals(rootCandidates[j].Normalized, StringComparison.OrdinalIgnoreCase))
                {
                    covered = j < i;
                }
                else if (rootCandidates[i].Normalized.StartsWith(rootCandidates[j].Normalized, StringComparison.OrdinalIgnoreCase))
                {
                    covered = true;
                }
            }

            if (!covered) roots.Add(rootCandidates[i].Original);
        }

        foreach (var root in roots)
        {
            if (ct.IsCancellationRequested) break;
            if (!budget.CanContinue()) break;
            try
            {
                ScanDirectoryRecursive(root, root, 0, 6, minTime, accumulator, maxCount, ct, budget);
            }
            catch
            {
                // 忽略单个文件夹读取失败或权限不足，继续扫描
            }
        }

        // Only an exhausted budget marks the scan as partial; stopping for cancellation does not.
        LastScanPartial = budget.Exhausted;

        var notes = new List<string>();
        if (driveRootSkipped) notes.Add("磁盘根目录不参与最近改动");
        if (budget.Exhausted) notes.Add("只扫描了一部分（已达到 2 万个文件或 3 秒的上限）");
        LastScanNote = notes.Count > 0 ? string.Join("；", notes) : null;

        // 按修改时间倒序，取最近的 maxCount 个
        return accumulator.OrderByDescending(f => f.LastWriteTime).Take(maxCount).ToList();
    }

    private static string NormalizeDir(string path)
    {
        try
        {
            // Example: D:\Docs/ becomes D:\Docs\. If GetFullPath throws, the raw path is returned
            // and compared as it is.
            return Path.GetFullPath(path).TrimEnd('\\', '/') + "\\";
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// A normalized drive root has exactly three characters, such as C:\.
    /// </summary>
    private static bool IsDriveRoot(string normalized)
        => normalized.Length == 3 && normalized[1] == ':';

    private static void ScanDirectoryRecursive(
        string dir,
        string rootFav,
        int currentDepth,
        int maxDepth,
        DateTime minTime,
        List<FileEntry> accumulator,
        int maxCount,
        CancellationToken ct,
        ScanBudget budget)
    {
        // The root is depth 0 and the caller passes 6, so files are read down to depth 6 while
        // subdirectories are entered only from depths 0 to 5.
        if (currentDepth > maxDepth || ct.IsCancellationRequested) return;

        DirectoryInfo di;
        try
        {
            di = new DirectoryInfo(dir);
            if (!di.Exists) return;
        }
        catch { return; }

        // 1. 处理当前目录下的文件
        try
        {
            var files = di.EnumerateFiles();
            foreach (var file in files)
            {
                // Returning here ends only this directory. The loops in the callers also check the
                // budget, so the whole recursion unwinds once the budget is exhausted.
                if (ct.IsCancellationRequested) return;
                if (!budget.CanContinue()) return;
                budget.CountFile();

                try
                {
                    // Only files at or after minTime are kept, and icon and type lookups are done
                    // only for those.
                    if (file.LastWriteTime >= minTime)
                    {
                        var (iconIdx, typeName) = ShellIcons.GetFileIconAndType(file.Name);
                                    var entry = new FileEntry(
                                                                    file.FullName,
                                                                    file.Name,
                                                                    file.Length,
                                                                    file.LastWriteTime,
                                                                    false,
                                                                    file.Attributes)
                                    {
                                                IconIndex = iconIdx,
                                                TypeName = typeName
                                    };

                        lock (accumulator)
                        {
                            accumulator.Add(entry);
                        }
                    }
                }
                catch { /* 忽略权限异常 */ }
            }
        }
        catch { /* 忽略访问拒绝 */ }

        // 2. 递归子目录（扫描预算用尽时停止）
        if (currentDepth < maxDepth)
        {
            try
            {
                var subDirs = di.EnumerateDirectories();
                foreach (var subDir in subDirs)
                {
                    if (ct.IsCancellationRequested) return;
                    if (!budget.CanContinue()) return;

                    // 跳过超链接、隐藏特定配置项以及忽略清单
                    if ((subDir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (IgnoredDirs.Contains(subDir.Name)) continue;
                    // Hidden folders are skipped only when their names start with a dot; other
                    // hidden folders are still scanned.
                    if ((subDir.Attributes & FileAttributes.Hidden) != 0 && subDir.Name.StartsWith(".")) continue;

                    // 递归同步访问
                    ScanDirectoryRecursive(subDir.FullName, rootFav, currentDepth + 1, maxDepth, minTime, accumulator, maxCount, ct, budget);
                }
            }
            catch { /* 忽略访问拒绝 */ }
        }
    }
}
