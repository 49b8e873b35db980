/*
 * Caches decoded preview bitmaps per file, target box, full-size flag and scale cap, with one
 * decode task shared by all callers of the same key. GetOrStart records an entry under Gate and
 * decodes it on the thread pool, where foreground and prefetch work wait on separate semaphores;
 * TryGetReady returns only finished bitmaps. A generation counter lets CancelPrefetch void queued
 * prefetches. A stamp counter orders entries for Trim, which evicts the oldest first against
 * CapBytes, and ClearIdle drops every finished bitmap, disposing them outside the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelteRix.Prototype.Services.Imaging;
// 看图解码缓存：键 = 路径+修改时间+大小+目标尺寸+全尺寸标志+放大上限。
internal static class PreviewCache
{
    private static readonly object Gate = new();
    /// <summary>
    /// Maps each key to its entry, whether still decoding or finished, and is guarded by Gate.
    /// </summary>
    private static readonly Dictionary<string, Entry> Map = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Increasing use counter: an entry's Stamp records its last access, so the lowest Stamp is
    /// evicted first.
    /// </summary>
    private static long _stamp;
    /// <summary>
    /// Sum of Bytes over finished entries still in Map, guarded by Gate.
    /// </summary>
    private static long _bytes;
    /// <summary>
    /// At most two foreground decodes and one prefetch decode run at once.
    /// </summary>
    private static readonly SemaphoreSlim Foreground = new(2, 2);
    private static readonly SemaphoreSlim Prefetch = new(1, 1);
    /// <summary>
    /// CancelPrefetch increments this; a prefetch that captured an older value is abandoned when
    /// its turn comes.
    /// </summary>
    private static long _prefetchGen;

    private sealed class Entry
    {
        public string Key = "";
        public string Path = "";
        public PreviewImage? Result;
        public Task<PreviewImage>? Task;
        public bool IsPrefetch;
        public long Bytes;
        public long Stamp;
    }

    private static long CapBytes
    {
        get
        {
            // Capped at 160 MiB and at an eighth of the memory the GC reports: 1 GiB available
            // gives 128 MiB, while 8 GiB still gives 160 MiB. A reported value of zero falls back
            // to 160 MiB.
            var avail = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
            long dyn = avail > 0 ? avail / 8 : 160L << 20;
            return Math.Min(160L << 20, dyn);
        }
    }

    public static string KeyOf(string path, int w, int h, bool full, float maxScale)
    {
        var fi = new FileInfo(path);
        long mt = fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0;
        long len = fi.Exists ? fi.Length : 0;
        // The scale cap is keyed in thousandths, so 1.5 becomes 1500; full-size requests ignore
        // it. A changed file gets a new key, leaving its old entry for Trim.
        int scaleKey = full ? 0 : (int)Math.Round(maxScale * 1000);
        return $"{path}|{mt}|{len}|{w}x{h}|{(full ? 1 : 0)}|{scaleKey}";
    }

    // UI 线程同步取已解码图（命中即零延迟，不碰后台任务）
    public static PreviewImage? TryGetReady(string path, int w, int h, bool full = false, float maxScale = 1f)
    {
        string key = KeyOf(path, w, h, full, maxScale);
        lock (Gate)
        {
            if (Map.TryGetValue(key, out var e) && e.Result is not null)
            {
                e.Stamp = Interlocked.Increment(ref _stamp);
                return e.Result;
            }
            return null;
        }
    }

    public static Task<PreviewImage> GetOrStart(string path, int w, int h, bool full = false, float maxScale = 1f, bool prefetch = false)
    {
        string key = KeyOf(path, w, h, full, maxScale);
        // The generation is read before the lock, so a CancelPrefetch issued after this point
        // voids this prefetch.
        long gen = Interlocked.Read(ref _prefetchGen);
        lock (Gate)
        {
            if (Map.TryGetValue(key, out var e))
            {
                if (e.Result is not null) { e.Stamp = Interlocked.Increment(ref _stamp); return Task.FromResult(e.Result); }
                // Concurrent callers for the same key share one in-flight task, except that a
                // foreground caller replaces a prefetch still waiting for its turn with its own decode.
                if (e.Task is not null && (prefetch || !e.IsPrefetch)) return e.Task;
            }
            // The entry is stored in Map before Gate is released, so StartIfCurrent, which also
            // takes Gate, finds it unless it has been replaced. A replaced prefetch keeps waiting
            // and is abandoned when its turn comes.
            var entry = new Entry { Key = key, Path = path, IsPrefetch = prefetch, Stamp = Interlocked.Increment(ref _stamp) };
            entry.Task = Task.Run(() => DecodeOne(entry, w, h, full, maxScale, prefetch, gen));
            Map[key] = entry;
            return entry.Task;
        }
    }

    public static void CancelPrefetch() => Interlocked.Increment(ref _prefetchGen);

    public static void PrefetchFit(IEnumerable<string> paths, int w, int h, float maxScale)
    {
        // Starts a fit-size prefetch for each path and discards the tasks; paths already cached or
        // decoding reuse their entry.
        foreach (var p in paths)
            _ = GetOrStart(p, w, h, false, maxScale, true).ContinueWith(_ => { },
                TaskContinuationOptions.ExecuteSynchronously);
    }

    private static PreviewImage DecodeOne(Entry entry, int w, int h, bool full, float maxScale, bool prefetch, long gen)
    {
        var gate = prefetch ? Prefetch : Foreground;
        gate.Wait();
        try
        {
            // A queued prefetch is dropped if the generation moved or its entry is gone. Otherwise
            // StartIfCurrent marks it foreground, so later foreground callers share this decode.
            if (prefetch && (Interlocked.Read(ref _prefetchGen) != gen || !StartIfCurrent(entry)))
            {
                RemoveEntry(entry);
                throw new OperationCanceledException("预读已作废");
            }
            var img = ImageDecoder.DecodeDisplay(entry.Path, w, h, full, maxScale);
            // Result and byte count are set together under Gate; a 1920×1080 bitmap adds 8,294,400
            // bytes.
            lock (Gate)
            {
                entry.Result = img;
                entry.Bytes = (long)img.Bitmap.Width * img.Bitmap.Height * 4;            // 位图像素 = 内存体积
                _bytes += entry.Bytes;
            }
            WritePerf($"解码 {(prefetch ? "预读" : "当前")} 格式={img.Format}{(img.IsRawPreview ? "(内嵌JPEG)" : "")} 原图={img.OriginalWidth}x{img.OriginalHeight} 框={w}x{h} 放大上限={(full ? "-" : maxScale.ToString("0.00"))} 位图={img.Bitmap.Width}x{img.Bitmap.Height} 全尺寸={img.Full} 耗时={img.DecodeMs}ms 文件={Path.GetFileName(entry.Path)}");
            return img;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Dropping the failed entry lets the next GetOrStart retry instead of getting the
            // faulted task; the exception still reaches awaiting callers.
            RemoveEntry(entry);
            WritePerf($"失败 {ex.GetType().Name}: {ex.Message} 文件={Path.GetFileName(entry.Path)}");
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    // 预读轮到自己时仍在表里才解码；从此前台调用方共用它，不再另起一份
    private static bool StartIfCurrent(Entry entry)
    {
        lock (Gate)
        {
            if (!Map.TryGetValue(entry.Key, out var cur) || !ReferenceEquals(cur, entry)) return false;
            entry.IsPrefetch = false;
            return true;
        }
    }

    /// <summary>
    /// Removes the entry only if it is still the one stored under its key, so a replacement is left
    /// alone.
    /// </summary>
    private static void RemoveEntry(Entry entry)
    {
        lock (Gate)
            if (Map.TryGetValue(entry.Key, out var cur) && ReferenceEquals(cur, entry))
                Map.Remove(entry.Key);
    }

    // 超上限时修剪最旧的图，但绝不释放当前显示的图（exclude）
    public static void Trim(params PreviewImage?[] exclude)
    {
        // Entries still decoding hold no counted bytes and are never evicted. If every finished
        // entry is excluded, usage can stay above the cap.
        var keep = new HashSet<PreviewImage>(exclude.Where(x => x != null)!);
        long cap = CapBytes;
        var dispose = new List<Entry>();
        lock (Gate)
        {
            if (_bytes <= cap) return;
            foreach (var e in Map.Values.Where(x => x.Result is not null && !keep.Contains(x.Result))
                         .OrderBy(x => x.Stamp))
            {
                if (_bytes <= cap) break;
                dispose.Add(e);
                _bytes -= e.Bytes;
                Map.Remove(e.Key);
            }
        }
        foreach (var e in dispose) e.Result?.Dispose();
    }

    // 看图器空转：释放全部已解码位图，让 working set 回到基线
    public static void ClearIdle()
    {
        var freed = new List<Entry>();
        lock (Gate)
        {
            // The values are copied with ToList before Map changes inside the loop; entries still
            // decoding remain.
            foreach (var e in Map.Values.Where(x => x.Result is not null).ToList())
            {
                freed.Add(e);
                _bytes -= e.Bytes;
                Map.Remove(e.Key);
            }
        }
        foreach (var e in freed) e.Result?.Dispose();
        if (freed.Count > 0) WritePerf($"2.82 预览窗全部关闭：释放 {freed.Count} 张");
    }

    public static string DebugStats()
    {
        lock (Gate)
        {
            // The in-flight count is Map.Count minus the finished entries; only the eight largest
            // bitmaps are listed.
            var ready = Map.Values.Where(x => x.Result is not null).OrderByDescending(x => x.Bytes).ToList();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"看图缓存：{ready.Count} 张，{_bytes / 1048576.0:F1} MB，上限 {CapBytes / 1048576.0:F0} MB，解码中 {Map.Count - ready.Count} 张");
            foreach (var e in ready.Take(8)) sb.AppendLine($"    {e.Bytes / 1048576.0:F1} MB  {e.Result!.Bitmap.Width}x{e.Result.Bitmap.Height}  {Path.GetFileName(e.Path)}");
            return sb.ToString();
        }
    }

    public static void WritePerf(string line)
    {
        try
        {
            // Appends a timestamped line to a log under local application data; any I/O failure is
            // swallowed, so logging never breaks a decode.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelviDex");
            Directory.CreateDirectory(dir);
            // 多线程并发写同一文件；加锁串行化
            lock (LogGate)
                File.AppendAllText(Path.Combine(dir, "preview_perf.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}");
        }
        catch { }
    }
    /// <summary>
    /// Static initializers run before any member is used, so LogGate is ready even though it is
    /// declared last.
    /// </summary>
    private static readonly object LogGate = new();
}
