/*
 * Turns shell icons into 32-bit bitmaps with alpha and keeps them in one lock-guarded dictionary
 * keyed by size, kind and lower-cased path. The synchronous getters extract on the calling thread
 * and store the result, including null when extraction fails. The async desktop getter queues the
 * path for a single STA background thread, started on first use, which calls the synchronous 48px
 * getter, so the finished bitmap lands in the same cache for the next request. Paths that do not
 * exist fall back to a generic icon looked up by extension or folder attribute.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 系统外壳图标：小（16）、大（32）与桌面同款超大（48，系统图像列表 SHIL_EXTRALARGE）三档，
/// 按路径缓存；桌面档另有异步版本（后台 STA 线程提取，<see cref="HasPending"/> 供界面等待）。
/// 返回共享的缓存位图，调用方不要长期持有已释放的实例（释放过的会在下次取用时重新提取）。
/// 路径不存在时按扩展名 / 文件夹属性取通用图标。
/// </summary>
public static class SystemIconExtractor
{
    private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0, SHGFI_SMALLICON = 0x1,
        SHGFI_USEFILEATTRIBUTES = 0x10, SHGFI_SYSICONINDEX = 0x4000;
    private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10, FILE_ATTRIBUTE_NORMAL = 0x80;
    private const int MaxEntries = 2048;

    private static readonly object _lock = new();
    /// <summary>
    /// A null value records a failed extraction. It counts as a hit, so the failure is not retried
    /// until the table is cleared.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _cache = new();
    private static readonly Queue<(string Path, bool IsDir)> _queue = new();
    /// <summary>
    /// Holds the keys now waiting in the queue, so a path is queued only once.
    /// </summary>
    private static readonly HashSet<string> _queued = new();
    private static Thread? _worker;
    /// <summary>
    /// The number of jobs being extracted right now; HasPending counts these along with the queue.
    /// </summary>
    private static int _busy;

    /// <summary>异步提取还没做完。</summary>
    public static bool HasPending { get { lock (_lock) return _queue.Count > 0 || _busy > 0; } }

    public static Bitmap? GetSmallIcon(string path, bool isDirectory) => Cached(path, isDirectory, 16, () => ShellIcon(path, isDirectory, SHGFI_SMALLICON, 16));

    public static Bitmap? GetLargeIcon(string path, bool isDirectory) => Cached(path, isDirectory, 32, () => ShellIcon(path, isDirectory, SHGFI_LARGEICON, 32));

    /// <summary>桌面同款 48px 图标（系统超大图像列表）。</summary>
    public static Bitmap? GetDesktopIcon(string path, bool isDirectory) => Cached(path, isDirectory, 48, () => DesktopIcon(path, isDirectory));

    /// <summary>有缓存直接给；没有则交给后台提取并 pending = true。</summary>
    public static Bitmap? GetDesktopIconAsync(string path, bool isDirectory, out bool pending)
    {
        pending = false;
        if (string.IsNullOrEmpty(path)) return null;
        string key = Key(path, isDirectory, 48);
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out var hit) && Alive(hit)) return hit;
            // A key that is already waiting is not queued again, but the caller is still told to
            // wait.
            if (_queued.Add(key)) _queue.Enqueue((path, isDirectory));
            if (_worker == null)
            {
                _worker = new Thread(WorkLoop) { IsBackground = true, Name = "SystemIconExtractor" };
                _worker.SetApartmentState(ApartmentState.STA);   // 外壳图标接口要求 STA
                _worker.Start();
            }
            // Wakes the worker if it is blocked waiting for jobs.
            Monitor.PulseAll(_lock);
        }
        pending = true;
        return null;
    }

    /// <summary>位图里不透明像素（Alpha &gt; 0）的外接矩形；全透明时为空矩形。</summary>
    public static Rectangle GetAlphaBounds(Bitmap bmp)
    {
        int minX = bmp.Width, minY = bmp.Height, maxX = -1, maxY = -1;
        var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // Rows are copied one at a time using Stride, which can be wider than Width × 4. Byte
            // 3 of each pixel is its alpha.
            var row = new byte[data.Width * 4];
            for (int y = 0; y < data.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < data.Width; x++)
                {
                    if (row[x * 4 + 3] == 0) continue;
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        // The right and bottom edges are exclusive. Opaque pixels in columns 4–11 and rows 2–13
        // give X 4, Y 2, width 8, height 12.
        return maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
    }

    /// <summary>
    /// HICON → 保留 Alpha 的 32 位位图（Icon.ToBitmap 会按 32 位图标的真实透明度取像素），
    /// 再缩放到 w×h。句柄仍归调用方释放。
    /// </summary>
    public static Bitmap? HIconTo32bppBitmap(nint hIcon, int width, int height)
    {
        if (hIcon == IntPtr.Zero) return null;
        using var icon = Icon.FromHandle(hIcon);
        var full = icon.ToBitmap();
        // If the size already matches, the converted bitmap goes straight to the caller. Otherwise
        // it is drawn scaled into a new bitmap and then disposed.
        if (full.Width == width && full.Height == height) return full;
        using (full)
        {
            var dst = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using var g = Graphics.FromImage(dst);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(full, new Rectangle(0, 0, width, height));
            return dst;
        }
    }

    // ───────────────────────── 内部 ─────────────────────────

    private static string Key(string path, bool isDir, int size) => size + "|" + (isDir ? "d|" : "f|") + path.ToLowerInvariant();

    /// <summary>缓存里的位图可能被某个调用方释放过；读一下宽度就知道。</summary>
    private static bool Alive(Bitmap? b)
    {
        // A cached null stands for a failed lookup and is kept as a valid hit.
        if (b == null) return true;
        try { return b.Width > 0; } catch { return false; }
    }

    private static Bitmap? Cached(string path, bool isDir, int size, Func<Bitmap?> extract)
    {
        if (string.IsNullOrEmpty(path)) return null;
        string key = Key(path, isDir, size);
        // The lock is released during extraction, so two threads can extract the same key; the
        // later Put simply overwrites the earlier result.
        lock (_lock)
            if (_cache.TryGetValue(key, out var hit) && Alive(hit)) return hit;
        Bitmap? bmp = null;
        try { bmp = extract(); }
        catch { }
        Put(key, bmp);
        return bmp;
    }

    private static void Put(string key, Bitmap? bmp)
    {
        lock (_lock)
        {
            // 满了整表清空重来；被丢掉的位图交给 GC，界面可能还在画它们。
            if (_cache.Count >= MaxEntries) _cache.Clear();
            _cache[key] = bmp;
        }
    }

    private static (string Path, uint Attr, uint Flags) Query(string path, bool isDir)
    {
        // For example, a missing "C:\x\report.docx" queries ".docx" with the normal-file
        // attribute, and a missing folder queries "folder" with the directory attribute. A name
        // without an extension uses ".".
        bool exists = isDir ? Directory.Exists(path) : File.Exists(path);
        return exists
            ? (path, 0u, 0u)
            : (isDir ? "folder" : Path.GetExtension(path) is { Length: > 0 } ext ? ext : ".",
               isDir ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL, SHGFI_USEFILEATTRIBUTES);
    }

    private static Bitmap? ShellIcon(string path, bool isDir, uint sizeFlag, int size)
    {
        var (p, attr, extra) = Query(path, isDir);
        var shfi = new Win32.SHFILEINFO();
        uint cb = (uint)Marshal.SizeOf(shfi);
        // A zero return or a missing icon handle gives no bitmap. The handle is destroyed after
        // conversion because the bitmap is separate from it.
        if (Win32.SHGetFileInfo(p, attr, ref shfi, cb, SHGFI_ICON | sizeFlag | extra) == nint.Zero || shfi.hIcon == nint.Zero)
            return null;
        try { return HIconTo32bppBitmap(shfi.hIcon, size, size); }
        finally { Win32.DestroyIcon(shfi.hIcon); }
    }

    private static Bitmap? DesktopIcon(string path, bool isDir)
    {
        var (p, attr, extra) = Query(path, isDir);
        var shfi = new Win32.SHFILEINFO();
        uint cb = (uint)Marshal.SizeOf(shfi);
        // SYSICONINDEX asks only for the icon's index in the system image list, not for an icon
        // handle.
        if (Win32.SHGetFileInfo(p, attr, ref shfi, cb, SHGFI_SYSICONINDEX | extra) == nint.Zero)
            return null;
        // ShellIcons 的位图归它自己的缓存管（会被淘汰释放），这里复制一份。
        var shared = ShellIcons.GetIconBitmap(shfi.iIcon, 48);
        // If no 48px image is available, the 32px shell icon is scaled up to 48.
        return shared == null ? ShellIcon(path, isDir, SHGFI_LARGEICON, 48) : new Bitmap(shared);
    }

    private static void WorkLoop()
    {
        while (true)
        {
            (string Path, bool IsDir) job;
            lock (_lock)
            {
                while (_queue.Count == 0) Monitor.Wait(_lock);
                job = _queue.Dequeue();
                // The key leaves _queued as its job leaves the queue, so the same path can be
                // requested again while it is being extracted.
                _queued.Remove(Key(job.Path, job.IsDir, 48));
                _busy++;
            }
            // Going through the cached getter means a key already filled by a synchronous call is
            // not extracted again. _busy is decremented in finally even if extraction throws.
            try { GetDesktopIcon(job.Path, job.IsDir); }
            finally { lock (_lock) _busy--; }
        }
    }
}
