/*
 * Hands out 16-pixel outline icons for context menus: each is drawn on first request and cached
 * after that. Each public property asks Get for a glyph name. Get returns the bitmap already
 * stored under that name, or draws one with GeniusIcons in a single green ink and stores it. Every
 * later caller therefore receives the same Image instance for that glyph.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 右键菜单的极光绿线框矢量图标（16px）：首次取用时用 GeniusIcons 现画，之后缓存复用。
/// 图标被多个菜单共享，调用方不要释放。
/// </summary>
public static class ZenithMenuIcons
{
    private const int Size = 16;
    private static readonly Color Ink = Color.FromArgb(16, 185, 129);
    /// <summary>
    /// Keyed by glyph name. Entries are never removed, so each glyph bitmap lives as long as the
    /// process and stays valid for every menu holding it.
    /// </summary>
    private static readonly Dictionary<string, Image> _cache = new();

    private static Image Get(string glyph)
    {
        // The whole lookup-and-draw runs under the lock, so two threads asking for a new glyph at
        // the same moment still produce only one bitmap.
        lock (_cache)
        {
            if (_cache.TryGetValue(glyph, out var hit)) return hit;
            var bmp = new Bitmap(Size, Size, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                GeniusIcons.Draw(g, glyph, new RectangleF(0.5f, 0.5f, Size - 1, Size - 1), Ink, 1.5f);
            }
            _cache[glyph] = bmp;
            return bmp;
        }
    }

    /// <summary>
    /// Every property read goes through Get: the first use of an icon pays the drawing cost, and
    /// later uses are a dictionary lookup returning the same object.
    /// </summary>
    public static Image Properties => Get("gear");
    public static Image Arrange => Get("grid");
    public static Image View => Get("list");
    public static Image Plus => Get("plus");
    public static Image Folder => Get("folder");
    public static Image Explorer => Get("folder-link");
    public static Image Copy => Get("copy");
    public static Image Trash => Get("trash");
    public static Image Rename => Get("edit");
    public static Image Lock => Get("lock");
    public static Image Pin => Get("pin");
    public static Image Play => Get("play");
    public static Image App => Get("app");
    public static Image MultiOpen => Get("category");
    public static Image Tidy => Get("sparkle");
    public static Image Appearance => Get("palette");
    public static Image Profiles => Get("layers");
    public static Image Lightning => Get("bolt");
    public static Image Search => Get("search");
    public static Image Check => Get("check");
    public static Image Remove => Get("restore");
    public static Image Archive => Get("archive");
    public static Image Shield => Get("shield");
    public static Image Reset => Get("refresh");
    public static Image Display => Get("desktop");
    public static Image Eye => Get("eye");
    public static Image History => Get("history");
    public static Image Exit => Get("power");
    public static Image DissolveBox => Get("box");
    public static Image DissolveCategory => Get("tag");
}
