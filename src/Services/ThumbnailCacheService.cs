/*
 * Keeps decoded, resized thumbnails in a lock-guarded dictionary keyed by kind, lower-cased path,
 * target size, corner radius and background shade. A per-path index of keys serves placeholders,
 * and an insertion-order list drives eviction. Synchronous calls decode on the caller's thread.
 * Async calls queue a request for a single STA worker thread, started on first use, which decodes,
 * stores and bumps LoadedVersion. Failed keys are remembered and not retried until ClearCache.
 * NewRound lets a caller discard queued requests from older rounds, and the oldest entries are
 * dropped once the estimated size passes 256 MB.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VelteRix.Prototype.Services.Imaging;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 图片与视频的缩略图缓存。
/// 同步取（<see cref="GetThumbnail"/>）用于小图标；异步取先返回已缓存的，没有就排进后台队列、
/// 以 pending 告诉调用方稍后重画（<see cref="LoadedVersion"/> 每载入一张加一，供定时器比对）。
/// 图片按格式走 GDI+ 或项目自己的 ImageDecoder（WebP / HEIC / RAW），视频走系统外壳缩略图。
/// 返回的位图是共享的缓存实例，调用方不要释放；淘汰时只丢引用，不在后台线程里释放正被界面绘制的位图。
/// </summary>
public static class ThumbnailCacheService
{
    /// <summary>
    /// Extensions that GDI+ decodes directly. Other previewable image types go through
    /// ImageDecoder.
    /// </summary>
    private static readonly HashSet<string> GdiExt = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".gif", ".tif", ".tiff", ".ico" };
    private static readonly HashSet<string> VideoExt = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".m4v", ".mov", ".mkv", ".avi", ".wmv", ".webm", ".flv", ".mpg", ".mpeg", ".3gp", ".ts", ".mts", ".m2ts" };

    /// <summary>
    /// Usage is estimated as width × height × 4 bytes per entry.
    /// </summary>
    private const long CacheBudgetBytes = 256L * 1024 * 1024;
    private static readonly object _lock = new();
    private static readonly Dictionary<string, Bitmap> _cache = new();
    private static readonly Dictionary<string, List<string>> _byPath = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds insertion order only. A cache hit does not move an entry, so eviction drops whatever
    /// was stored first.
    /// </summary>
    private static readonly LinkedList<string> _order = new();
    /// <summary>
    /// Keys whose decode returned null. Requests for them are refused until ClearCache.
    /// </summary>
    private static readonly HashSet<string> _failed = new();
    private static long _bytes;

    /// <summary>
    /// W and H bound the fitted size. Round ties the request to a caller round, Big picks bicubic
    /// scaling for media, Dark chooses the backing colour, and Media selects the rounded output.
    /// </summary>
    private sealed class Request
    {
        public string Key = "", Path = "";
        public int W, H, Radius, Priority;
        public long Round;
        public bool Big, Dark, Media;
    }

    private static readonly List<Request> _queue = new();
    private static readonly HashSet<string> _queued = new();
    private static Thread? _worker;
    private static int _busy;
    private static int _version;
    /// <summary>
    /// The current round. The worker drops queued requests whose round is nonzero and older than
    /// this.
    /// </summary>
    private static long _round;
    private static int _hits, _misses, _loaded;

    /// <summary>后台还有没载完的缩略图。</summary>
    public static bool HasPending { get { lock (_lock) return _queue.Count > 0 || _busy > 0; } }

    /// <summary>每载入一张加一；界面比对它决定要不要重画。</summary>
    public static int LoadedVersion => Volatile.Read(ref _version);

    /// <summary>开始新一轮请求（换目录 / 大幅滚动）：更早轮次排队中的请求作废。</summary>
    public static long NewRound() => Interlocked.Increment(ref _round);

    /// <summary>
    /// Paths with invalid characters are rejected before the format check.
    /// </summary>
    public static bool IsImageFile(string? path) => !string.IsNullOrEmpty(path) && path!.IndexOfAny(Path.GetInvalidPathChars()) < 0 && PreviewFormats.IsPreviewable(path!);

    public static bool IsVideoFile(string? path) => !string.IsNullOrEmpty(path) && VideoExt.Contains(Path.GetExtension(path));

    /// <summary>能出缩略图的媒体文件：图片或视频。</summary>
    public static bool IsMediaThumbnailFile(string? path) => IsImageFile(path) || IsVideoFile(path);

    /// <summary>同步取图片缩略图（等比缩进 w×h，不放大）；失败返回 null。</summary>
    public static Bitmap? GetThumbnail(string path, int maxWidth, int maxHeight)
    {
        if (!IsImageFile(path)) return null;
        string key = Key("t", path, maxWidth, maxHeight, 0, false);
        if (TryGet(key, out var hit)) return hit;
        // A key that failed before returns null at once instead of being decoded again.
        lock (_lock) if (_failed.Contains(key)) return null;
        var bmp = Load(new Request { Key = key, Path = path, W = maxWidth, H = maxHeight });
        Store(key, path, bmp);
        return bmp;
    }

    /// <summary>异步取图片缩略图：有缓存直接给，没有则排队并 pending = true。</summary>
    public static Bitmap? GetThumbnailAsync(string path, int maxWidth, int maxHeight, out bool pending)
    {
        pending = false;
        if (!IsImageFile(path)) return null;
        string key = Key("t", path, maxWidth, maxHeight, 0, false);
        if (TryGet(key, out var hit)) return hit;
        // Enqueue returns false for a known failure, so the caller gets null with pending false
        // and stops waiting.
        pending = Enqueue(new Request { Key = key, Path = path, W = maxWidth, H = maxHeight });
        return null;
    }

    /// <summary>
    /// 异步取图片 / 视频缩略图：等比缩进 w×h、带 radius 圆角；透明图垫在 dark 对应的底色上。
    /// round 是调用方的请求轮次（0 = 不参与作废），big 表示大图模式（用更细的缩放），
    /// priority 越大越先载。
    /// </summary>
    public static Bitmap? GetMediaThumbnailAsync(string path, int width, int height, int radius, out bool pending,
        long round, bool big, int priority, bool dark)
    {
        pending = false;
        if (!IsMediaThumbnailFile(path)) return null;
        // The "mb" and "m" kinds keep big and normal media thumbnails apart. Both start with "m",
        // which PeekForPath relies on.
        string key = Key(big ? "mb" : "m", path, width, height, radius, dark);
        if (TryGet(key, out var hit)) return hit;
        pending = Enqueue(new Request { Key = key, Path = path, W = width, H = height, Radius = radius, Round = round, Big = big, Priority = priority, Dark = dark, Media = true });
        return null;
    }

    /// <summary>这个文件任意尺寸的已缓存媒体缩略图（同底色、同圆角优先，高度最接近的），用作占位。</summary>
    public static Bitmap? PeekForPath(string path, int height, int radius, bool dark)
    {
        lock (_lock)
        {
            if (!_byPath.TryGetValue(path, out var keys)) return null;
            Bitmap? best = null;
            int bestScore = int.MaxValue;
            foreach (var k in keys)
            {
                if (!k.StartsWith("m", StringComparison.Ordinal) || !_cache.TryGetValue(k, out var b)) continue;
                // The score is the height difference plus 10000 when radius or shade differ.
                // Wanting height 100 with radius 8, a matching entry 96 high scores 4, while one
                // 100 high with another radius scores 10000.
                int score = Math.Abs(b.Height - height) + (k.EndsWith("|" + radius + "|" + (dark ? 1 : 0), StringComparison.Ordinal) ? 0 : 10000);
                if (score < bestScore) { bestScore = score; best = b; }
            }
            return best;
        }
    }

    /// <summary>清空缓存（刷新时用），排队中的请求一并取消。</summary>
    public static void ClearCache()
    {
        lock (_lock)
        {
            _cache.Clear();
            _byPath.Clear();
            _order.Clear();
            _failed.Clear();
            // Queued requests are dropped as well, but a decode already running still stores its
            // result afterwards.
            _queue.Clear();
            _queued.Clear();
            _bytes = 0;
        }
    }

    public static string DebugStats()
    {
        lock (_lock)
            return $"缩略图缓存：{_cache.Count} 张，约 {_bytes / 1048576} MB，排队 {_queue.Count}，命中 {_hits} / 未命中 {_misses}，已载入 {_loaded}，失败 {_failed.Count}";
    }

    // ───────────────────────── 缓存 ─────────────────────────

    private static string Key(string kind, string path, int w, int h, int radius, bool dark)
        => kind + "|" + path.ToLowerInvariant() + "|" + w + "x" + h + "|" + radius + "|" + (dark ? 1 : 0);

    private static bool TryGet(string key, out Bitmap? bmp)
    {
        lock (_lock)
        {
            // Hits and misses are counted for DebugStats. A hit does not change eviction order.
            if (_cache.TryGetValue(key, out bmp)) { _hits++; return true; }
            _misses++;
            return false;
        }
    }

    private static void Store(string key, string path, Bitmap? bmp)
    {
        lock (_lock)
        {
            // A null result is recorded as a failure and not cached.
            if (bmp == null) { _failed.Add(key); return; }
            // An entry already present wins. The new bitmap is not cached, though the synchronous
            // caller still receives it.
            if (_cache.ContainsKey(key)) return;
            _cache[key] = bmp;
            _order.AddLast(key);
            if (!_byPath.TryGetValue(path, out var keys)) _byPath[path] = keys = new List<string>();
            keys.Add(key);
            _bytes += (long)bmp.Width * bmp.Height * 4;
            // Evicts from the oldest end until usage is under budget. For example, a 200×150 entry
            // counts 120000 bytes.
            while (_bytes > CacheBudgetBytes && _order.First != null)
            {
                var old = _order.First.Value;
                _order.RemoveFirst();
                if (!_cache.TryGetValue(old, out var ob)) continue;
                _cache.Remove(old);
                _bytes -= (long)ob.Width * ob.Height * 4;
                // The evicted key is removed from every path's list.
                foreach (var list in _byPath.Values) list.Remove(old);
            }
        }
    }

    private static bool Enqueue(Request r)
    {
        lock (_lock)
        {
            if (_failed.Contains(r.Key)) return false;
            if (_queued.Add(r.Key))
            {
                // The new request goes before the first one with lower priority, so equal
                // priorities keep arrival order. With queued priorities 5, 5, 1, a new 5 lands at
                // index 2.
                int at = _queue.FindIndex(q => q.Priority < r.Priority);
                if (at < 0) _queue.Add(r); else _queue.Insert(at, r);
            }
            if (_worker == null)
            {
                _worker = new Thread(WorkLoop) { IsBackground = true, Name = "ThumbnailCache" };
                _worker.SetApartmentState(ApartmentState.STA);
                _worker.Start();
            }
            Monitor.PulseAll(_lock);
        }
        // Also returns true when the key was already queued, so the caller keeps waiting for that
        // single load.
        return true;
    }

    private static void WorkLoop()
    {
        while (true)
        {
            Request r;
            lock (_lock)
            {
                while (_queue.Count == 0) Monitor.Wait(_lock);
                r = _queue[0];
                _queue.RemoveAt(0);
                _queued.Remove(r.Key);
                // 更早轮次的请求已经离开屏幕，不再载。
                if (r.Round != 0 && r.Round < Volatile.Read(ref _round)) continue;
                // Each continue leaves the lock block and skips the request without counting it as
                // loaded or bumping the version. Keys already cached by an earlier request or a
                // synchronous call are skipped here.
                if (_cache.ContainsKey(r.Key)) continue;
                _busy++;
            }
            Bitmap? bmp = null;
            try { bmp = Load(r); }
            catch { }
            // Store and the version bump run even on failure, so a waiting view redraws and finds
            // nothing.
            Store(r.Key, r.Path, bmp);
            lock (_lock) { _busy--; _loaded++; }
            Interlocked.Increment(ref _version);
        }
    }

    // ───────────────────────── 解码 ─────────────────────────

    private static Bitmap? Load(Request r)
    {
        // Sizes below 1 are raised to 1 so scaling stays valid.
        int w = Math.Max(1, r.W), h = Math.Max(1, r.H);
        Bitmap? src = null;
        try
        {
            // Videos ask the shell for a square of the larger side, and the fit step then shrinks
            // it.
            if (IsVideoFile(r.Path)) src = ShellThumbnail(r.Path, Math.Max(w, h));
            else if (GdiExt.Contains(Path.GetExtension(r.Path))) src = LoadGdi(r.Path);
            else
            {
                using var pi = ImageDecoder.Decode(r.Path, w, h);
                // Copied so the decoder's result can be disposed at the end of the using.
                src = new Bitmap(pi.Bitmap);
            }
            if (src == null) return null;
            // Both output paths draw into a new bitmap, which is why the source can be disposed in
            // finally.
            return r.Media ? Rounded(src, w, h, r.Radius, r.Dark, r.Big) : Fit(src, w, h, true);
        }
        catch { return null; }
        finally { src?.Dispose(); }
    }

    private static Bitmap LoadGdi(string path)
    {
        // The sharing flags let a file that is open elsewhere or being deleted still be read. new
        // Bitmap copies the pixels, so the stream can close.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var img = Image.FromStream(fs, false, false);
        var bmp = new Bitmap(img);
        // 按 EXIF 方向摆正（手机照片常见 6 / 8）。
        if (Array.IndexOf(img.PropertyIdList, 0x0112) >= 0)
        {
            // Reads the first byte of the orientation value. Values outside 2–8 leave the image as
            // it is.
            var t = img.GetPropertyItem(0x0112).Value[0] switch
            {
                2 => RotateFlipType.RotateNoneFlipX,
                3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX,
                5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone,
                7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone,
                _ => RotateFlipType.RotateNoneFlipNone,
            };
            bmp.RotateFlip(t);
        }
        return bmp;
    }

    private static Size FitSize(Size src, int w, int h)
    {
        // The scale is capped at 1 so small images are never enlarged. 4000×3000 into 200×200
        // gives 0.05 and 200×150, while 100×50 stays 100×50.
        double s = Math.Min(1.0, Math.Min((double)w / src.Width, (double)h / src.Height));
        // Each rounded side is kept at least 1 pixel.
        return new Size(Math.Max(1, (int)Math.Round(src.Width * s)), Math.Max(1, (int)Math.Round(src.Height * s)));
    }

    private static Bitmap Fit(Bitmap src, int w, int h, bool highQuality)
    {
        var size = FitSize(src.Size, w, h);
        var dst = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(dst);
        g.InterpolationMode = highQuality ? InterpolationMode.HighQualityBicubic : InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using var ia = new ImageAttributes();
        ia.SetWrapMode(WrapMode.TileFlipXY);   // 边缘不渗出半透明灰边
        g.DrawImage(src, new Rectangle(0, 0, size.Width, size.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
        return dst;
    }

    /// <summary>等比缩放后抗锯齿裁成圆角；透明部分垫上深 / 浅底色。</summary>
    private static Bitmap Rounded(Bitmap src, int w, int h, int radius, bool dark, bool big)
    {
        // Big media thumbnails use bicubic scaling, and the others use bilinear.
        using var fit = Fit(src, w, h, big);
        var dst = new Bitmap(fit.Width, fit.Height, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(dst);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        using var path = GeniusIcons.RoundPath(new RectangleF(0, 0, fit.Width, fit.Height), Math.Max(0, radius));
        // The backing is filled first, then the image is drawn as a texture inside the same path.
        // Transparent pixels show the backing, and corners outside the path stay transparent.
        using (var back = new SolidBrush(dark ? Color.FromArgb(46, 46, 49) : Color.FromArgb(240, 240, 243)))
            g.FillPath(back, path);
        using (var tex = new TextureBrush(fit, WrapMode.Clamp))
            g.FillPath(tex, path);
        return dst;
    }

    // ───────────────────────── 视频：系统外壳缩略图 ─────────────────────────

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out IntPtr phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize { public int cx, cy; }

    private const int SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_THUMBNAILONLY = 0x8;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc,
        [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    private static Bitmap? ShellThumbnail(string path, int size)
    {
        // With PreserveSig off, a failure here throws, and Load catches it and returns null.
        SHCreateItemFromParsingName(path, IntPtr.Zero, typeof(IShellItemImageFactory).GUID, out var factory);
        if (factory == null) return null;
        try
        {
            // THUMBNAILONLY refuses an icon in place of a real thumbnail. BIGGERSIZEOK lets the
            // shell return a larger image.
            if (factory.GetImage(new NativeSize { cx = size, cy = size }, SIIGBF_THUMBNAILONLY | SIIGBF_BIGGERSIZEOK, out var hbm) != 0 || hbm == IntPtr.Zero)
                return null;
            // FromHbitmap builds a GDI+ copy, so the handle is deleted right after.
            try { return Image.FromHbitmap(hbm); }
            finally { DeleteObject(hbm); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }
}
