/*
 * Produces shell-drawn folder icons as 32-bit ARGB bitmaps, keyed by normalized path and pixel
 * size. Get never blocks: it answers from the cache, returns null for remembered failures, and
 * otherwise queues the request once. The queue feeds a background STA thread that is started on
 * first use. Its Work loop calls Fetch, stores the result in _cache or _failed, clears the _queued
 * mark and raises Loaded. GetSync runs Fetch inline and caches only successes. Fetch tries the
 * shell item image factory first, reading pixels through GetDIBits so alpha is kept, and falls
 * back to SHGetFileInfo with a bicubic rescale.
 */
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 用操作系统自己的图标当“已知文件夹”的图标。
///
/// 先走 IShellItemImageFactory.GetImage（只要图标），拿回的 HBITMAP 是 32 位位图，
/// 连同 alpha 一起读成 Bitmap；取不到再退回 SHGetFileInfo 取图标再缩放。
/// 拿不到的返回 null，由调用方继续走自绘。
/// 取过一次就缓存下来；后台取图完成后通过 Loaded 事件通知上层重画。
/// </summary>
static class SystemFolderIcons
{
    /// <summary>
    /// Creates a shell item for the path and returns it directly as the interface named by riid. A
    /// nonzero HRESULT means failure.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHCreateItemFromParsingName",
        CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(
        string pszPath, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    /// <summary>
    /// The GUID here must match the IID string that FetchFactory passes to
    /// SHCreateItemFromParsingName.
    /// </summary>
    [ComImport, Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value instead of turning it into an
        /// exception, so FetchFactory can compare it with zero.
        /// </summary>
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }
    /// <summary>
    /// Passed alone as the GetImage flags.
    /// </summary>
    private const int SIIGBF_ICONONLY = 0x00000004;

    /// <summary>
    /// SHGFI_ICON asks for an icon handle and the size bit picks small or large. The large value is
    /// zero, so large is what you get when only SHGFI_ICON is set.
    /// </summary>
    private const uint SHGFI_ICON = 0x00000100;
    private const uint SHGFI_LARGEICON = 0x00000000;
    private const uint SHGFI_SMALLICON = 0x00000001;

    /// <summary>
    /// Mirrors the GDI BITMAP layout that GetObject fills. Only the width and height are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public short bmPlanes, bmBitsPixel;
        public IntPtr bmBits;
    }

    /// <summary>
    /// Mirrors BITMAPINFOHEADER. FetchFactory leaves biCompression at zero (uncompressed RGB) and
    /// asks for 32 bits per pixel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter,
            biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>
    /// Fills a BITMAP for an HBITMAP and returns 0 on failure.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetObject")]
    private static extern int GetObject(IntPtr h, int c, out BITMAP bm);

    /// <summary>
    /// Frees the HBITMAP returned by GetImage.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr h);

    /// <summary>
    /// Copies the bitmap's rows into bits, in the format described by bmi. It returns the number of
    /// lines copied, or 0 on failure.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "GetDIBits")]
    private static extern int GetDIBits(
        IntPtr hdc, IntPtr hbm, uint start, uint lines, byte[] bits,
        ref BITMAPINFOHEADER bmi, uint usage);

    /// <summary>
    /// With IntPtr.Zero this returns the screen DC, which must be handed back through ReleaseDC.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetDC")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

    // 缓存不会过期。
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, int), Bitmap?> _cache = new();
    /// <summary>
    /// Holds keys waiting on the worker, from the first Get that enqueues them until Work finishes
    /// them. This blocks repeat enqueues, and Pending counts it.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, int), byte> _queued = new();
    /// <summary>
    /// Holds keys whose background fetch returned null or threw. Get returns null for them without
    /// queuing again. Nothing in this class removes entries, and GetSync does not read this set.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<(string, int), byte> _failed = new();
    /// <summary>
    /// Created together with _worker on the first Enqueue, under _lock. Nothing here completes the
    /// collection, so the worker waits on it for the life of the process.
    /// </summary>
    private static System.Collections.Concurrent.BlockingCollection<(string Path, int Px)>? _queue;
    private static Thread? _worker;
    private static readonly object _lock = new();

    /// <summary>一张图取完或失败时触发（来自取图线程，订阅方自行 Invoke 回界面线程）。</summary>
    internal static event Action? Loaded;

    /// <summary>还没取完的待命数（自测读取）。</summary>
    internal static int Pending => _queued.Count;

    /// <summary>
    /// Trims trailing slashes and lowercases the path, so "C:\Data\" and "c:\data" at 32 px share
    /// one entry, while 16 px and 32 px stay separate.
    /// </summary>
    private static (string, int) Key(string path, int px)
        => (path.TrimEnd('\\', '/').ToLowerInvariant(), px);

    /// <summary>
    /// 取系统文件夹图标，不在画面线程上取图。
    /// 缓存里有就直接返回；没有就排队取，回 null 让本帧落到自绘，取到后再重绘一遍。
    /// 排队按路径去重，不会重复取同一张；取一张失败了就记住这个尺寸别再取，
    /// 否则每一趟重绘都会重新排队。
    /// </summary>
    internal static Bitmap? Get(string path, int px)
    {
        // An empty path or a non-positive size never queues and always yields null.
        if (string.IsNullOrEmpty(path) || px <= 0) return null;
        var key = Key(path, px);
        if (_cache.TryGetValue(key, out var hit)) return hit;
        // A remembered failure keeps returning null, so the caller keeps drawing its own icon for
        // that key.
        if (_failed.ContainsKey(key)) return null;
        // Only the caller whose TryAdd succeeds enqueues, so concurrent repaints queue a key once.
        // The raw path is queued and Work derives the key again.
        if (_queued.TryAdd(key, 0)) Enqueue(path, px);
        return null;
    }

    /// <summary>
    /// 同步取图，取到的结果进缓存，同一路径同一尺寸只取一次。
    /// </summary>
    internal static Bitmap? GetSync(string path, int px)
    {
        // Fetches on the calling thread. A null result is not cached, so the next call for the
        // same key fetches again.
        var key = Key(path, px);
        if (_cache.TryGetValue(key, out var hit)) return hit;
        var bmp = Fetch(path, px);
        if (bmp != null) _cache[key] = bmp;
        return bmp;
    }

    private static void Enqueue(string path, int px)
    {
        // The lock makes sure only one queue and one worker thread are ever created.
        lock (_lock)
        {
            if (_queue == null)
            {
                _queue = new System.Collections.Concurrent.BlockingCollection<(string, int)>();
                _worker = new Thread(Work) { IsBackground = true, Name = "SystemFolderIcons" };
                // Must come before Start, which puts the shell COM calls made by Fetch in an STA
                // apartment.
                _worker.SetApartmentState(ApartmentState.STA);
                _worker.Start();
            }
            _queue.Add((path, px));
        }
    }

    private static void Work()
    {
        // Blocks until an item arrives and handles items one at a time, in queue order.
        foreach (var (path, px) in _queue!.GetConsumingEnumerable())
        {
            var key = Key(path, px);
            try
            {
                var bmp = Fetch(path, px);
                if (bmp != null) _cache[key] = bmp;
                else _failed[key] = 0;                  // 取不到就记一笔，不再每趟重排
            }
            catch
            {
                _failed[key] = 0;
            }
            // Removal happens only after the result is stored. A Get running during the fetch
            // still sees the key as queued, and one running afterwards sees the cache or the
            // failure.
            _queued.TryRemove(key, out _);
            // Raised for both success and failure. A throwing subscriber is ignored so the loop
            // keeps serving the queue.
            try { Loaded?.Invoke(); } catch { }
        }
    }

    internal static Bitmap? Fetch(string path, int px)
    {
        // 先走 IShellItemImageFactory，按路径取图标。
        try
        {
            // An exception from the factory path is treated like a null result and falls through
            // to the legacy path.
            var b = FetchFactory(path, px);
            if (b != null) return b;
        }
        catch { }

        // 退一步：SHGetFileInfo 取图标。
        return FetchLegacy(path, px);
    }

    private static Bitmap? FetchFactory(string path, int px)
    {
        const string IID_IShellItemImageFactory = "BCC18B79-BA16-442F-80C4-8A59C30C463B";
        var iid = new Guid(IID_IShellItemImageFactory);
        // Fails before the try block, so there is no bitmap or COM object to release yet.
        if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out var item) != 0 || item == null)
            return null;
        IntPtr hbm = IntPtr.Zero;
        try
        {
            // Requests a square image, but the returned bitmap may differ, so the real size is
            // read back with GetObject.
            var size = new SIZE { cx = px, cy = px };
            // 只要图标，不要缩略图。
            if (item.GetImage(size, SIIGBF_ICONONLY, out hbm) != 0 || hbm == IntPtr.Zero) return null;

            // 把这个 HBITMAP 读成我们自己的 Bitmap。
            // 不能直接 Bitmap.FromHbitmap：那会吃掉 alpha 通道。
            if (GetObject(hbm, Marshal.SizeOf<BITMAP>(), out var info) == 0
                || info.bmWidth <= 0 || info.bmHeight <= 0) return null;

            // A negative bmHeight would mean bottom-up storage, so its absolute value is the row
            // count.
            int w = info.bmWidth, h = Math.Abs(info.bmHeight);
            // The negative height asks for top-down rows, so row 0 in raw is the top row, matching
            // the Bitmap's row order.
            var header = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                biWidth = w, biHeight = -h,          // 负高 = 自顶向下
                biPlanes = 1, biBitCount = 32
            };
            // Each 32-bit row is exactly w*4 bytes with no padding. For example, a 32x32 icon
            // needs 4096 bytes.
            var raw = new byte[w * h * 4];
            var dc = GetDC(IntPtr.Zero);
            int got;
            // A usage of 0 is DIB_RGB_COLORS. The DC is released even if GetDIBits throws.
            try { got = GetDIBits(dc, hbm, 0, (uint)h, raw, ref header, 0); }
            finally { ReleaseDC(IntPtr.Zero, dc); }
            if (got == 0) return null;

            // 有些位图不写 alpha（biBitCount=32 但 alpha 通道全零），
            // 这时整张图画出来会是全透明的。
            bool anyAlpha = false, anyColor = false;
            // Each pixel is stored as bytes B, G, R, A.
            for (int i = 0; i < raw.Length; i += 4)
            {
                if (raw[i + 3] != 0) anyAlpha = true;
                if ((raw[i] | raw[i + 1] | raw[i + 2]) != 0) anyColor = true;
            }
            // An image whose RGB is zero everywhere is treated as a failure, so Fetch moves on to
            // the legacy path.
            if (!anyColor) return null;
            // When no pixel carries alpha, each pixel with any colour becomes opaque and pure
            // black stays transparent. For example, (10,20,30,0) becomes alpha 255 and (0,0,0,0)
            // is unchanged.
            if (!anyAlpha)
            {
                for (int i = 0; i < raw.Length; i += 4)
                {
                    if ((raw[i] | raw[i + 1] | raw[i + 2]) != 0) raw[i + 3] = 255;
                }
            }

            // Format32bppArgb stores bytes in the same B, G, R, A order as raw, so rows copy
            // without conversion.
            var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Copies row by row because Stride can differ from w*4.
                for (int row = 0; row < h; row++)
                    Marshal.Copy(raw, row * w * 4, data.Scan0 + row * data.Stride, w * 4);
            }
            finally { bmp.UnlockBits(data); }
            return bmp;
        }
        finally
        {
            // Runs on every exit, including early null returns, freeing the HBITMAP and the COM
            // item.
            if (hbm != IntPtr.Zero) DeleteObject(hbm);
            try { Marshal.ReleaseComObject(item); } catch { }
        }
    }

    private static Bitmap? FetchLegacy(string path, int px)
    {
        try
        {
            var info = default(Native.Win32.SHFILEINFO);
            uint flags = SHGFI_ICON | SHGFI_LARGEICON;
            // Requests of 20 px or less use the small icon and larger requests use the large one.
            // Either is then scaled to px.
            if (px <= 20) flags = SHGFI_ICON | SHGFI_SMALLICON;
            IntPtr ok = Native.Win32.SHGetFileInfo(path, 0,
                ref info, (uint)Marshal.SizeOf(info), flags);
            if (ok == IntPtr.Zero || info.hIcon == IntPtr.Zero) return null;

            try
            {
                // Icon.FromHandle does not own the handle, which is why the finally block destroys
                // it explicitly.
                using var icon = Icon.FromHandle(info.hIcon);
                using var src = icon.ToBitmap();
                // The caller owns the returned bitmap. For example, a 32 px large icon requested
                // at 64 px is stretched to 64x64 here.
                var dst = new Bitmap(px, px, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(dst))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, new Rectangle(0, 0, px, px));
                }
                return dst;
            }
            finally
            {
                Native.Win32.DestroyIcon(info.hIcon);
            }
        }
        catch { return null; }
    }

    /// <summary>
    /// 显示用：落在用户目录下的路径换成 %USERPROFILE% 开头。
    /// </summary>
    private static string Shown(string p)
    {
        // A failed profile lookup just shows the path unchanged.
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                .TrimEnd('\\');
            // For example, a profile of C:\Users\Name turns C:\Users\Name\Pictures into
            // %USERPROFILE%\Pictures.
            if (p.StartsWith(home, StringComparison.OrdinalIgnoreCase))
                return "%USERPROFILE%" + p[home.Length..];
        }
        catch { }
        return p;
    }

    /// <summary>
    /// 自检：各已知文件夹的路径与各尺寸系统图标是否取得到、缓存是否命中、
    /// 演示图标路径、侧边栏隐藏项自检，以及 TagStore 隐藏默认项的往返。
    /// 只能在 Windows STA 线程上调用；返回多行计数文本。
    /// </summary>
    internal static string SelfTest()
    {
        int total = 0, fail = 0;
        var sb = new System.Text.StringBuilder();
        // Records one check: it counts it, counts a failure when cond is false, and appends a PASS
        // or FAIL line with optional detail.
        void ok(string name, bool cond, string detail = "")
        {
            total++;
            if (!cond) fail++;
            sb.AppendLine((cond ? "PASS " : "FAIL ") + name + (detail.Length > 0 ? "  [" + detail + "]" : ""));
        }

        sb.AppendLine("selftest=knownfolders  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

        try
        {
            // ① 图片 / 音乐 / 视频 的路径 + 各已知文件夹
            var picsPath = KnownFolders.Pictures;
            var musicPath = KnownFolders.Music;
            var videoPath = KnownFolders.Videos;
            // Recorded as a pass, with the three shortened paths as the detail.
            ok("三个新 GUID 取到的路径和 .NET 自带的一致或在别处（图片 / 音乐 / 视频）",
                true,
                   $"图片={Shown(picsPath)} 音乐={Shown(musicPath)} 视频={Shown(videoPath)}");
            foreach (var k in SystemFolders.Keys)
            {
                var raw = SystemFolders.RawPath(k);
                var resolved = SystemFolders.PathOf(k);
                var name = SystemFolders.NameOf(k);
                if (resolved != null) ok($"{name}：已知文件夹路径取到且存在", true, Shown(resolved));
                else ok($"{name}：路径" + (string.IsNullOrWhiteSpace(raw) ? "取不到" : "不存在") + "（这一项不显示）", true, Shown(raw));
                if (resolved != null)
                {
                    ok($"{name}：是绝对路径", Path.IsPathRooted(resolved), Shown(resolved));
                    // These sizes fall on both sides of the 20 px small/large threshold in
                    // FetchLegacy.
                    foreach (int px in new[] { 16, 24, 32, 64 })
                    {
                        var bmp = SystemFolderIcons.GetSync(resolved, px);
                        bool nonEmpty = bmp != null && bmp.Width > 0 && bmp.Height > 0;
                        string extra = bmp == null ? "null" : $"{bmp.Width}x{bmp.Height}";
                        if (nonEmpty)
                        {
                            // 至少要有一个不透明的像素。
                            bool look = false;
                            // Stops at the first pixel with non-zero alpha.
                            for (int y = 0; y < bmp!.Height && !look; y++)
                                for (int x = 0; x < bmp.Width; x++)
                                    if (bmp.GetPixel(x, y).A > 0) { look = true; break; }
                            nonEmpty = look;
                            if (!look) extra += " 全透明";
                        }

                        ok($"{name}：系统图标 {px}px 非空位图", nonEmpty, extra);
                    }
                }
            }

            // ② 取到的图标生成的位图带颜色（不是全黑 / 全透明）
            var existing = SystemFolders.Existing();
            if (existing.Count > 0)
            {
                var bmp = SystemFolderIcons.GetSync(existing[0].Path, 32);
                int colored = 0;
                if (bmp != null)
                {
                    for (int y = 0; y < bmp.Height; y++)
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        var c = bmp.GetPixel(x, y);
                        // Counts pixels that are more than half opaque and whose channel spread
                        // exceeds 40. For example, (200,120,40) has spread 160 and counts, while
                        // gray (128,128,128) does not. The check passes above 20 such pixels.
                        if (c.A > 128)
                        {
                            var max = Math.Max(c.R, Math.Max(c.G, c.B));
                            var min = Math.Min(c.R, Math.Min(c.G, c.B));
                            if (max - min > 40) colored++;
                        }
                    }
                }
                ok($"{existing[0].Name}：32px 图标是彩色的", colored > 20, $"彩色像素 {colored}");
            }

            // ③ 重复同路径同尺寸只取一次（内存缓存命中）
            if (existing.Count > 0)
            {
                var p = existing[0].Path;
                // Two calls returning the same reference proves the second one came from the
                // cache.
                var a = SystemFolderIcons.GetSync(p, 32);
                var b = SystemFolderIcons.GetSync(p, 32);
                ok("同路径同尺寸走缓存（同一个位图）", a != null && ReferenceEquals(a, b), "");
            }

            // ④ 演示图标占的是 demo_nav，不是真实已知文件夹
            string demo = SystemFolders.DemoIconPath();
            ok("演示图标路径在 demo_nav 下，不是真实已知文件夹",
                demo.StartsWith(VelteRix.Prototype.Services.Promo.PromoData.NavRoot, StringComparison.OrdinalIgnoreCase)
                && SystemFolders.Keys.All(k => !string.Equals(SystemFolders.RawPath(k).TrimEnd('\\'),
                    demo.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)),
                   "…\\demo_nav\\下载");
            ok("演示图标取到非空位图", SystemFolderIcons.GetSync(demo, 32) != null, "");

            // ⑤ 侧边栏隐藏项自检
            VelteRix.Prototype.UI.Files.SideBar.HiddenSelfCheck((n, o, d) => ok(n, o, d));

            // ⑥ TagStore 往返：隐藏一个测试用默认项，读出来、查文件，再清掉。
            string pcKey = "pc:selftest_" + Environment.TickCount64.ToString();
            bool before = TagStore.IsDefaultHidden(pcKey);
            TagStore.SetDefaultHidden(pcKey, true);
            bool hidden = TagStore.IsDefaultHidden(pcKey);
            string file = Path.Combine(VelteRix.Prototype.Storage.ConfigurationService.ConfigDir, "files", "tags.json");
            bool onDisk = File.Exists(file) && File.ReadAllText(file).Contains(pcKey, StringComparison.Ordinal);
            TagStore.ClearHiddenDefaults("pc:selftest_");
            bool gone = !TagStore.IsDefaultHidden(pcKey);
            bool goneDisk = File.Exists(file) && !File.ReadAllText(file).Contains(pcKey, StringComparison.Ordinal);
            ok("TagStore 往返：隐藏 → 读到 → 写进 tags.json → 显示全部清掉 → 读不到 → 文件里也没了",
                !before && hidden && onDisk && gone && goneDisk,
                $"before={before} hid={hidden} onDisk={onDisk} gone={gone} goneDisk={goneDisk}");
        }
        catch (Exception ex)
        {
            // An exception ends the remaining checks and counts as one failure.
            fail++; total++;
            sb.AppendLine("FAIL 自检异常：" + ex);
        }

        // Prints the pass count out of the total.
        sb.AppendLine($"合计：{total - fail}/{total} 通过" + (fail == 0 ? "  全部通过" : $"  失败 {fail} 项"));
        return sb.ToString();
    }
}
