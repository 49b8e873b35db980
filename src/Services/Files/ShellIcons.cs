/*
 * Resolves Windows shell icon indices and type names for files and folders, and renders those
 * icons either straight from the shell's system image lists into a GDI device context or as cached
 * 32-bit bitmaps. The small and large list handles are fetched lazily under _initLock, and
 * SystemImageList fetches the extra-large and jumbo lists the same way. Per-extension results are
 * cached in _extCache and the folder result in _folderCache, so repeated lookups skip the shell
 * call. GetIconBitmap picks the closest native list for a requested pixel size, rescales the
 * result and keeps up to IconCacheLimit bitmaps, dropping the oldest half when full.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.Services.Files;

public static class ShellIcons
{
    /// <summary>
    /// Handles returned by SHGetFileInfo for the small and large lists. Zero means they have not
    /// been fetched yet or the call failed, and either case makes EnsureInit try again.
    /// </summary>
    private static nint _hSmall = nint.Zero, _hLarge = nint.Zero;
    private static readonly object _initLock = new();
    private const uint ILD_TRANSPARENT = 0x00000001;
    private const uint ILD_SCALE = 0x00002000;
    private const uint CLR_NONE = 0xFFFFFFFF;

    [DllImport("comctl32.dll")]
    private static extern bool ImageList_Draw(nint himl, int i, nint hdcDst, int x, int y, uint fStyle);

    [DllImport("comctl32.dll")]
    private static extern bool ImageList_DrawEx(nint himl, int i, nint hdcDst, int x, int y, int dx, int dy,
        uint rgbBk, uint rgbFg, uint fStyle);

    [DllImport("comctl32.dll")]
    private static extern bool ImageList_GetIconSize(nint himl, out int cx, out int cy);

    public static nint SmallListHandle { get { EnsureInit(); return _hSmall; } }
    public static nint LargeListHandle { get { EnsureInit(); return _hLarge; } }

    private static void EnsureInit()
    {
        lock (_initLock)
        {
            // Refetches both handles if either is still zero, so a failed first lookup is retried
            // on the next property read.
            if (_hSmall == nint.Zero || _hLarge == nint.Zero)
            {
                var shfi = new Win32.SHFILEINFO();
                int sz = Marshal.SizeOf(shfi);
                _hSmall = Win32.SHGetFileInfo(@"C:\", 0u, ref shfi, (uint)sz, 0x004001u);
                _hLarge = Win32.SHGetFileInfo(@"C:\", 0u, ref shfi, (uint)sz, 0x004000u);
            }
        }
    }

    public static void AttachSystemImageLists(nint listViewHandle)
    {
        EnsureInit();
    }

    public static void DrawSmall(Graphics g, int iconIndex, Rectangle slot)
    {
        var himl = SmallListHandle;
        if (himl == nint.Zero || iconIndex < 0) return;
        try
        {
            // Centres the icon in the slot: with a 20-pixel-wide slot at X=100 and a 16-pixel
            // icon, x = 100 + (20-16)/2 = 102. A slot smaller than the icon gives a negative
            // offset, and the icon overhangs the slot.
            ImageList_GetIconSize(himl, out var cx, out var cy);
            int x = slot.X + (slot.Width - cx) / 2;
            int y = slot.Y + (slot.Height - cy) / 2;
            // The Graphics is locked until ReleaseHdc, so the finally releases it even if drawing
            // throws; the outer catch then discards the error so painting continues.
            var hdc = g.GetHdc();
            try { ImageList_Draw(himl, iconIndex, hdc, x, y, ILD_TRANSPARENT); }
            finally { g.ReleaseHdc(hdc); }
        }
        catch { /* noop */ }
    }

    public static void DrawLarge(Graphics g, int iconIndex, Rectangle rect)
    {
        var himl = LargeListHandle;
        // Unlike DrawSmall, the icon is stretched to fill rect rather than centred, and empty
        // rectangles are skipped before any HDC is taken.
        if (himl == nint.Zero || iconIndex < 0 || rect.Width <= 0 || rect.Height <= 0) return;
        try
        {
            var hdc = g.GetHdc();
            try { ImageList_DrawEx(himl, iconIndex, hdc, rect.X, rect.Y, rect.Width, rect.Height, CLR_NONE, CLR_NONE, ILD_TRANSPARENT | ILD_SCALE); }
            finally { g.ReleaseHdc(hdc); }
        }
        catch { /* noop */ }
    }

    /// <summary>
    /// Maps an extension (case-insensitive, with "." standing for none) to its icon index and type
    /// name; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (int icon, string type)> _extCache
        = new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] _specialExtensions =
    [
        ".exe",
        ".lnk",
        ".ico",
        ".url"
    ];

    private static readonly Guid IID_IUnknown = new("00000000-0000-0000-C000-000000000046");
    private static nint _hExtraLarge = nint.Zero;
    private static nint _hJumbo = nint.Zero;
    private static readonly object _bitmapLock = new();
    /// <summary>
    /// Bitmaps keyed by icon index and pixel size. _bitmapOrder records insertion order for
    /// eviction, and both collections are only touched under _bitmapLock.
    /// </summary>
    private static readonly Dictionary<(int icon, int size), Bitmap> _bitmapCache = [];
    private static readonly Queue<(int icon, int size)> _bitmapOrder = new();
    private const int SHIL_EXTRALARGE = 0x2;
    private const int SHIL_JUMBO = 0x4;
    private const int IconCacheLimit = 512;

    [DllImport("shell32.dll", EntryPoint = "#727")]
    private static extern int SHGetImageList(int iImageList, ref Guid riid, out nint ppv);

    [DllImport("comctl32.dll")]
    private static extern nint ImageList_GetIcon(nint himl, int i, uint flags);

    public static Bitmap? GetIconBitmap(int iconIndex, int sizePx)
    {
        if (iconIndex < 0 || sizePx <= 0) return null;
        var key = (iconIndex, sizePx);
        // The lock is released while the bitmap is built, so shell calls do not block other
        // readers. A failed or null build is not cached and is retried on the next request.
        lock (_bitmapLock)
            if (_bitmapCache.TryGetValue(key, out var hit))
                return hit;
        Bitmap? bmp;
        try { bmp = BuildIconBitmap(iconIndex, sizePx); }
        catch { bmp = null; }
        if (bmp == null) return null;
        lock (_bitmapLock)
        {
            // At 512 entries, EvictOldestHalf runs before the insert; for example, 512 queued keys
            // leave 256 plus the new one.
            if (_bitmapCache.Count >= IconCacheLimit) EvictOldestHalf();
            _bitmapCache[key] = bmp;
            _bitmapOrder.Enqueue(key);
        }
        return bmp;
    }

    private static void EvictOldestHalf()
    {
        // Removes the first half of the queue in insertion order and disposes each removed bitmap;
        // keys already missing from the dictionary are just dequeued.
        int toRemove = _bitmapOrder.Count / 2;
        for (int i = 0; i < toRemove && _bitmapOrder.Count > 0; i++)
        {
            var victim = _bitmapOrder.Dequeue();
            if (_bitmapCache.TryGetValue(victim, out var bmp))
            {
                _bitmapCache.Remove(victim);
                bmp.Dispose();
            }
        }
    }

    private static Bitmap? BuildIconBitmap(int iconIndex, int sizePx)
    {
        // Each tier reads the smallest native list that covers the request and scales from it: 24
        // px reads the 32 px large list and shrinks it, while 40 px reads the 48 px extra-large
        // list.
        if (sizePx <= 16)
        {
            return ScaledFromList(SmallListHandle, iconIndex, 16, sizePx);
        }
        if (sizePx <= 32)
        {
            return ScaledFromList(LargeListHandle, iconIndex, 32, sizePx);
        }
        if (sizePx <= 48)
        {
            return ScaledFromList(SystemImageList(SHIL_EXTRALARGE), iconIndex, 48, sizePx);
        }

        // Above 48 px, the 256 px jumbo image is used only when GetAlphaBounds reports a width or
        // height above 48. Otherwise, as with a missing jumbo or a zero-width bound, the 48 px
        // image is scaled up, for example to 96 px.
        using (var jumbo = IconFromList(SystemImageList(SHIL_JUMBO), iconIndex, 256))
        {
            if (jumbo != null)
            {
                var b = SystemIconExtractor.GetAlphaBounds(jumbo);
                if (b.Width > 0 && (b.Width > 48 || b.Height > 48))
                    return ScaleIcon(jumbo, sizePx);
            }
        }
        return ScaledFromList(SystemImageList(SHIL_EXTRALARGE), iconIndex, 48, sizePx);
    }

    private static Bitmap? ScaledFromList(nint himl, int iconIndex, int size, int sizePx)
    {
        // The native bitmap is disposed after scaling. ScaleIcon returns a new bitmap, or null
        // when the list gave nothing.
        using var native = IconFromList(himl, iconIndex, size);
        return ScaleIcon(native, sizePx);
    }

    private static Bitmap? IconFromList(nint himl, int iconIndex, int size)
    {
        if (himl == nint.Zero) return null;
        // The HICON from ImageList_GetIcon is destroyed in the finally after conversion, so the
        // returned bitmap does not depend on it.
        var hicon = ImageList_GetIcon(himl, iconIndex, ILD_TRANSPARENT);
        if (hicon == nint.Zero) return null;
        try { return SystemIconExtractor.HIconTo32bppBitmap(hicon, size, size); }
        finally { Win32.DestroyIcon(hicon); }
    }

    private static Bitmap? ScaleIcon(Bitmap? src, int sizePx)
    {
        if (src == null) return null;
        // Draws into a premultiplied-alpha canvas cleared to transparent, stretching the source to
        // a sizePx square with bicubic filtering.
        var scaled = new Bitmap(sizePx, sizePx, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(scaled))
        {
            g.Clear(Color.Transparent);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(src, new Rectangle(0, 0, sizePx, sizePx));
        }
        return scaled;
    }

    private static nint SystemImageList(int shil)
    {
        // Shares _initLock with EnsureInit. A zero result is stored too, so a failed or throwing
        // SHGetImageList is tried again on the next call. Any shil other than SHIL_JUMBO uses the
        // extra-large slot.
        lock (_initLock)
        {
            bool jumbo = shil == SHIL_JUMBO;
            nint cached = jumbo ? _hJumbo : _hExtraLarge;
            if (cached == nint.Zero)
            {
                try
                {
                    var iid = IID_IUnknown;
                    if (SHGetImageList(shil, ref iid, out nint himl) == 0)
                        cached = himl;
                }
                catch { cached = nint.Zero; }
                if (jumbo) _hJumbo = cached; else _hExtraLarge = cached;
            }
            return cached;
        }
    }

    /// <summary>
    /// Holds the folder icon and type once fetched, and _folderCacheInit marks it valid. A thrown
    /// shell call leaves both unset, so the next call retries.
    /// </summary>
    private static (int icon, string type)? _folderCache;
    private static bool _folderCacheInit;

    public static (int icon, string type) GetFolderIconAndType()
    {
        if (_folderCacheInit) return _folderCache!.Value;
        try
        {
            var shfi = new Win32.SHFILEINFO();
            uint cb = (uint)Marshal.SizeOf(shfi);
            Win32.SHGetFileInfo("dummy", 0x10u, ref shfi, cb, 0x4410u);
            // An empty shell type name falls back to a fixed folder label.
            _folderCache = (shfi.iIcon, string.IsNullOrEmpty(shfi.szTypeName) ? "文件夹" : shfi.szTypeName);
            _folderCacheInit = true;
            return _folderCache.Value;
        }
        catch
        {
            return (0, "文件夹");
        }
    }

    public static (int icon, string typeName) GetFileIconAndType(string fileName)
    {
        string ext = Path.GetExtension(fileName);
        // Files without an extension share the "." cache key and get a generic file label if the
        // shell returns no type name.
        if (string.IsNullOrEmpty(ext)) ext = ".";

        if (_extCache.TryGetValue(ext, out var cached))
            return cached;

        try
        {
            var shfi = new Win32.SHFILEINFO();
            uint cb = (uint)Marshal.SizeOf(shfi);
            Win32.SHGetFileInfo(ext, 0x00000080u, ref shfi, cb, 0x4410u);
            // When the shell gives no type name, the label is built from the extension; for
            // example, ".pdf" becomes "PDF 文件".
            string type = string.IsNullOrEmpty(shfi.szTypeName)
                ? (ext == "." ? "文件" : ext.TrimStart('.').ToUpperInvariant() + " 文件")
                : shfi.szTypeName;
            var result = (shfi.iIcon, type);
            _extCache[ext] = result;
            return result;
        }
        catch
        {
            // An exception returns index 0 and a generic label without caching, so the shell is
            // asked again next time.
            return (0, "文件");
        }
    }

    /// <summary>
    /// True only for the four extensions in _specialExtensions, compared case-insensitively; a name
    /// with no extension gives false.
    /// </summary>
    public static bool RequiresExactPathIcon(string fileName)
    {
        string ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext)) return false;
        foreach (var e in _specialExtensions)
            if (ext.Equals(e, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static int GetExactIconIndex(string fullPath)
    {
        try
        {
            var shfi = new Win32.SHFILEINFO();
            uint cb = (uint)Marshal.SizeOf(shfi);
            // Queries the actual path rather than just its extension; a zero return or an
            // exception yields index 0.
            if (Win32.SHGetFileInfo(fullPath, 0u, ref shfi, cb, 0x4000u) != nint.Zero)
                return shfi.iIcon;
        }
        catch { /* noop */ }
        return 0;
    }

    /// <summary>
    /// Reports the largest native size the icon fills. It returns 256 when the jumbo image's alpha
    /// bounds exceed 48 on a side, otherwise 32 or 48 from the 48 px image's bounds (30×28 gives
    /// 32, 40×40 gives 48), or 0 for a negative index, no image or empty bounds.
    /// </summary>
    public static int GetNativeIconSize(int iconIndex)
    {
        if (iconIndex < 0) return 0;

        using (var jumbo = IconFromList(SystemImageList(SHIL_JUMBO), iconIndex, 256))
        {
            if (jumbo != null)
            {
                var jb = SystemIconExtractor.GetAlphaBounds(jumbo);
                if (jb.Width > 48 || jb.Height > 48) return 256;
            }
        }

        using var big = IconFromList(SystemImageList(SHIL_EXTRALARGE), iconIndex, 48);
        if (big == null) return 0;
        var bounds = SystemIconExtractor.GetAlphaBounds(big);
        if (bounds.Width == 0 && bounds.Height == 0) return 0;
        return Math.Max(bounds.Width, bounds.Height) <= 32 ? 32 : 48;
    }

    /// <summary>
    /// Returns a bitmap copy of the icon handle the shell gives for the path, or null when the call
    /// result or handle is zero or anything throws.
    /// </summary>
    public static Bitmap? GetLargeIcon(string path)
    {
        try
        {
            var shfi = new Win32.SHFILEINFO();
            uint cb = (uint)Marshal.SizeOf(shfi);
            if (Win32.SHGetFileInfo(path, 0u, ref shfi, cb, 0x100u) != nint.Zero
                && shfi.hIcon != nint.Zero)
            {
                using var icon = Icon.FromHandle(shfi.hIcon);
                var bmp = icon.ToBitmap();
                Win32.DestroyIcon(shfi.hIcon);
                return bmp;
            }
        }
        catch { /* noop */ }
        return null;
    }
}
