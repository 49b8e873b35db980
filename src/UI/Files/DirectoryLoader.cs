using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 后台读一个文件夹：边读边交批（第一批 100 ms 或 200 项就交，之后每 250 ms 一批），
/// 每批都是到目前为止的完整列表（文件夹在前、按名字自然排序），最后一批 complete=true。
/// 读不了时交一个空的完成批并带上异常。请求过期（isCurrent 返回 false）或取消就不再交。
/// </summary>
internal static class DirectoryLoader
{
    private const int FirstBatchItems = 200;
    private const int FirstBatchMs = 100;
    private const int BatchEveryMs = 250;

    public static Task LoadAsync(string path, bool showHidden, int req, Func<int, bool> isCurrent,
        Action<List<FileEntry>, bool, Exception> onBatch, CancellationToken token)
    {
        // If the token is canceled before the task starts, it never runs and sends no batch.
        return Task.Run(() =>
        {
            var items = new List<FileEntry>();
            try
            {
                var opt = new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    RecurseSubdirectories = false,
                    ReturnSpecialDirectories = false,
                    AttributesToSkip = showHidden ? 0 : FileAttributes.Hidden | FileAttributes.System,
                };
                var sw = Stopwatch.StartNew();
                long lastBatch = 0;
                bool first = true;
                foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", opt))
                {
                    // Checked for every entry, so a stale or canceled read stops without sending
                    // any further batch.
                    if (token.IsCancellationRequested || !isCurrent(req)) return;
                    items.Add(FileEntry.From(info));
                    long now = sw.ElapsedMilliseconds;
                    // The first batch goes out at 200 items or 100 ms, whichever comes first.
                    // Later batches go out 250 ms after the previous one. A folder that finishes
                    // before the first trigger sends only the final batch.
                    bool due = first ? items.Count >= FirstBatchItems || now >= FirstBatchMs : now - lastBatch >= BatchEveryMs;
                    if (due)
                    {
                        first = false;
                        lastBatch = now;
                        // Each batch is a freshly sorted copy. onBatch runs on the pool thread,
                        // not the UI thread.
                        onBatch(Sorted(items), false, null);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is reported as an empty complete batch, even after partial batches
                // have already been sent.
                if (token.IsCancellationRequested || !isCurrent(req)) return;
                onBatch(new List<FileEntry>(), true, ex);
                return;
            }
            if (token.IsCancellationRequested || !isCurrent(req)) return;
            onBatch(Sorted(items), true, null);
        }, token);
    }

    /// <summary>文件夹在前，同类按名字自然排序（file2 在 file10 前面）；返回新列表，不动原表。</summary>
    internal static List<FileEntry> Sorted(List<FileEntry> src)
    {
        var list = new List<FileEntry>(src);
        list.Sort((a, b) => a.IsDirectory != b.IsDirectory
            ? (a.IsDirectory ? -1 : 1)
            : Win32.StrCmpLogicalW(a.Name, b.Name));
        return list;
    }
}
