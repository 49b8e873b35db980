/*
 * File and folder search for quick search. SearchAsync runs on a pool thread, trims the query, and
 * uses the Everything SDK when IsEngineAvailable reports the DLL and its database ready; otherwise
 * it runs a bounded breadth-first scan of user folders. Both paths produce EverythingResult
 * records, whose display properties derive size text, time text and category badge from the stored
 * values. DLL presence is cached in _dllPresent after the first probe.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>一条文件搜索结果（Everything 索引或本地检索）。</summary>
public sealed record EverythingResult(string FullPath, bool IsFolder, long SizeBytes, DateTime Modified)
{
    /// <summary>
    /// Trailing separators are trimmed so "C:\Docs\" yields "Docs"; when no name remains, as for a
    /// drive root, the full path is shown.
    /// </summary>
    public string FileName => Path.GetFileName(FullPath.TrimEnd('\\', '/')) is { Length: > 0 } n ? n : FullPath;
    /// <summary>
    /// Thresholds are binary: 1.5 GiB shows "1.5 GB". Below 1 MiB the value is whole KB by integer
    /// division, so 1,500 bytes shows "1 KB" and 500 bytes "0 KB"; negative sizes clamp to 0.
    /// </summary>
    public string FormattedSize => IsFolder ? "文件夹"
        : SizeBytes >= 1L << 30 ? $"{SizeBytes / (double)(1L << 30):0.0} GB"
        : SizeBytes >= 1L << 20 ? $"{SizeBytes / (double)(1L << 20):0.0} MB"
        : $"{Math.Max(0, SizeBytes) / 1024} KB";
    /// <summary>
    /// DateTime.MinValue marks an unknown modification time.
    /// </summary>
    public string FormattedTime => Modified == DateTime.MinValue ? "--" : Modified.ToString("yyyy-MM-dd HH:mm");
    /// <summary>
    /// Each badge property runs the classification again on every read.
    /// </summary>
    public string BadgeText => CategoryHelper.Classify(FullPath, IsFolder).badge;
    public Color BadgeColor => CategoryHelper.Classify(FullPath, IsFolder).color;
}

/// <summary>
/// 快速搜索的文件检索：装了 Everything（Everything64.dll 在程序目录、Everything 服务在跑）时走它的毫秒索引；
/// 否则退回本地检索——在桌面、文档、下载、图片、音乐、视频里按文件名找。
/// </summary>
public static class EverythingSearchEngine
{
    private const string Dll = "Everything64.dll";
    private const uint REQUEST_FULL_PATH_AND_FILE_NAME = 0x4, REQUEST_SIZE = 0x10, REQUEST_DATE_MODIFIED = 0x40;
    private const uint SORT_DATE_MODIFIED_DESCENDING = 14;

    [DllImport(Dll, CharSet = CharSet.Unicode)] private static extern uint Everything_SetSearchW(string search);
    [DllImport(Dll)] private static extern void Everything_SetMax(uint max);
    [DllImport(Dll)] private static extern void Everything_SetRequestFlags(uint flags);
    [DllImport(Dll)] private static extern void Everything_SetSort(uint sort);
    [DllImport(Dll)] private static extern bool Everything_QueryW(bool wait);
    [DllImport(Dll)] private static extern uint Everything_GetNumResults();
    [DllImport(Dll, CharSet = CharSet.Unicode)] private static extern void Everything_GetResultFullPathNameW(uint index, StringBuilder buf, uint size);
    [DllImport(Dll)] private static extern bool Everything_IsFolderResult(uint index);
    [DllImport(Dll)] private static extern bool Everything_GetResultSize(uint index, out long size);
    [DllImport(Dll)] private static extern bool Everything_GetResultDateModified(uint index, out long fileTime);
    [DllImport(Dll)] private static extern bool Everything_IsDBLoaded();

    // Everything 的 SDK 是全局状态：一次只查一个
    private static readonly object QueryLock = new();
    /// <summary>
    /// Null until probed. Once false, later calls return false without touching the DLL; true still
    /// re-checks whether the database is loaded.
    /// </summary>
    private static bool? _dllPresent;

    /// <summary>Everything 能用：SDK 库加载得到，而且服务的索引已经载入。</summary>
    public static bool IsEngineAvailable()
    {
        if (_dllPresent == false) return false;
        try
        {
            bool loaded = Everything_IsDBLoaded();
            _dllPresent = true;
            return loaded;
        }
        catch (DllNotFoundException) { _dllPresent = false; return false; }
        catch (EntryPointNotFoundException) { _dllPresent = false; return false; }
    }

    /// <summary>按名字找文件和文件夹，按分类筛，最多 max 条；取消时尽快返回已有的。</summary>
    public static Task<List<EverythingResult>> SearchAsync(string query, SearchCategory category, int max, CancellationToken token)
        => Task.Run(() =>
        {
            // A blank query or a non-positive max returns an empty list without touching either
            // engine.
            if (string.IsNullOrWhiteSpace(query) || max <= 0) return new List<EverythingResult>();
            // The token is passed only to the local scan; the Everything query runs to completion.
            return IsEngineAvailable() ? QueryEverything(query.Trim(), category, max) : SearchLocal(query.Trim(), category, max, token);
        });

    private static List<EverythingResult> QueryEverything(string query, SearchCategory category, int max)
    {
        // Appends Everything search syntax: "folder:" for folders, or "file: ext:" with a
        // semicolon list of extensions stripped of dots, so ".pdf" and ".docx" become
        // "ext:pdf;docx".
        string filter = category switch
        {
            SearchCategory.All => "",
            SearchCategory.Folder => " folder:",
            _ => " file: ext:" + string.Join(";", ExtsOf(category).Select(e => e.TrimStart('.'))),
        };
        var list = new List<EverythingResult>();
        // The SDK keeps one global query state, so the whole sequence of setting the search, max,
        // flags and sort, querying, and reading results stays under the lock to keep parallel
        // searches from interleaving.
        lock (QueryLock)
        {
            Everything_SetSearchW(query + filter);
            Everything_SetMax((uint)max);
            Everything_SetRequestFlags(REQUEST_FULL_PATH_AND_FILE_NAME | REQUEST_SIZE | REQUEST_DATE_MODIFIED);
            Everything_SetSort(SORT_DATE_MODIFIED_DESCENDING);
            // Waits for the query to finish; if it fails, the empty list is returned.
            if (!Everything_QueryW(true)) return list;
            uint n = Everything_GetNumResults();
            var buf = new StringBuilder(1024);
            for (uint i = 0; i < n && list.Count < max; i++)
            {
                buf.Clear();
                Everything_GetResultFullPathNameW(i, buf, (uint)buf.Capacity);
                bool folder = Everything_IsFolderResult(i);
                Everything_GetResultSize(i, out long size);
                // The date is used only when the call succeeds with a positive FILETIME; otherwise
                // MinValue makes it display as "--".
                var modified = Everything_GetResultDateModified(i, out long ft) && ft > 0 ? DateTime.FromFileTime(ft) : DateTime.MinValue;
                list.Add(new EverythingResult(buf.ToString(), folder, folder ? 0 : size, modified));
            }
        }
        return list;
    }

    private static IEnumerable<string> ExtsOf(SearchCategory c) => c switch
    {
        SearchCategory.Document => CategoryHelper.DocumentExts,
        SearchCategory.Image => CategoryHelper.ImageExts,
        SearchCategory.Program => CategoryHelper.ProgramExts,
        SearchCategory.Archive => CategoryHelper.ArchiveExts,
        SearchCategory.Media => CategoryHelper.MediaExts,
        _ => Array.Empty<string>(),
    };

    /// <summary>本地检索：常用文件夹往下最多 4 层，跳过隐藏目录；最多看 20000 项或 1.5 秒。</summary>
    private static List<EverythingResult> SearchLocal(string query, SearchCategory category, int max, CancellationToken token)
    {
        var list = new List<EverythingResult>();
        // A case-insensitive set of directories already scanned, so a directory reached twice is
        // listed once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var started = DateTime.UtcNow;
        int visited = 0;
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        // Empty or missing roots are dropped and duplicates removed; each root starts at depth 0.
        var queue = new Queue<(string Dir, int Depth)>(roots.Where(r => !string.IsNullOrEmpty(r) && Directory.Exists(r)).Distinct().Select(r => (r, 0)));
        // Stops at the first of: queue empty, max reached, cancellation, 20,000 entries seen, or
        // 1.5 seconds elapsed. Except for max, these are checked only between directories, so one
        // large directory is finished before they apply.
        while (queue.Count > 0 && list.Count < max && !token.IsCancellationRequested
               && visited < 20000 && (DateTime.UtcNow - started).TotalMilliseconds < 1500)
        {
            var (dir, depth) = queue.Dequeue();
            if (!seen.Add(dir)) continue;
            IEnumerable<FileSystemInfo> entries;
            // ToList forces the enumeration inside the try, so a directory that cannot be read is
            // skipped as a whole.
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos().ToList(); }
            catch { continue; }
            foreach (var e in entries)
            {
                visited++;
                bool isDir = (e.Attributes & FileAttributes.Directory) != 0;
                // Subfolders are queued only up to depth 4, and never hidden, system or
                // dot-prefixed ones, though such folders can still match by name below.
                if (isDir && depth < 4 && (e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0 && !e.Name.StartsWith("."))
                    queue.Enqueue((e.FullName, depth + 1));
                // Case-insensitive substring match on the entry name only, not the path.
                if (e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!CategoryHelper.MatchesCategory(e.FullName, isDir, category)) continue;
                // Folders record size 0; any other entry is a FileInfo, whose Length gives the
                // size.
                list.Add(new EverythingResult(e.FullName, isDir, isDir ? 0 : ((FileInfo)e).Length, e.LastWriteTime));
                if (list.Count >= max) break;
            }
        }
        return list;
    }
}
