/*
 * Loads a desktop pet's frame PNGs and meta.json lazily from the first asset folder that has
 * meta.json, then serves frames by action name and slot index. Root parses bounding boxes and slot
 * aliases once. Load scans one action's files into slot arrays and is cached per action. Get,
 * CanonOf and MassCenterX all map a requested slot to the nearest existing slot and then to its
 * canonical slot. Get keeps only its most recent decoded bitmap and fills the alpha centre cache
 * that MassCenterX reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 桌宠的帧材料。
///
/// 每个动作是 Assets/Pet/&lt;动作&gt;/ 下按序号命名的 PNG 序列;meta.json 给出每个动作的
/// 内容包围框(bbox)和槽位引用表(alias)。被引用的槽位共用同一张规范块。
/// 缺失的槽位回退到最近的已有帧;材料不在盘上时各接口返回空/默认值。
/// </summary>
internal static class PetFrames
{
    /// <summary>每个动作的逐帧 PNG 数据,下标即槽位。</summary>
    private static readonly Dictionary<string, byte[][]> Data = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>图集引用表:槽位下标 → 规范块下标。</summary>
    private static readonly Dictionary<string, Dictionary<int, int>> Alias = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>加载时生成的槽位 → 规范块下标表。</summary>
    private static readonly Dictionary<string, int[]> Canon = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>每个动作的内容包围框(来自 meta.json)。</summary>
    private static readonly Dictionary<string, Rectangle> Bbox = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>每块的 alpha 质心 X 缓存。</summary>
    private static readonly Dictionary<string, float> Mass = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>渲染缓存:最近一次取出的帧位图。</summary>
    private static string _lastKey = "";
    /// <summary>
    /// The class owns this bitmap and disposes it when a different frame is decoded, so a bitmap
    /// returned by Get stays valid only until Get decodes another key.
    /// </summary>
    private static Bitmap? _last;

    /// <summary>资产根目录;解析一次。候选含编译输出内的副本与开发树副本。</summary>
    private static string? _root;
    /// <summary>
    /// A separate flag lets a null result, when no folder is found, be cached as well.
    /// </summary>
    private static bool _rootResolved;

    private static string? Root
    {
        get
        {
            if (_rootResolved) return _root;
            // This is set before searching and parsing, so a failed search or parse is never
            // retried; entries parsed before an exception stay in Bbox and Alias.
            _rootResolved = true;
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "Assets", "Pet"),
                @"E:\AI\桌面\ProjectZenith\src\VelteRix.Prototype\Assets\Pet",
            };
            // Candidates are tried in order, and the first one holding meta.json wins.
            _root = candidates.FirstOrDefault(c => File.Exists(Path.Combine(c, "meta.json")));
            if (_root is not null)
            {
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(_root, "meta.json")));
                    foreach (var a in doc.RootElement.GetProperty("actions").EnumerateObject())
                    {
                        var b = a.Value.GetProperty("bbox");
                        // The bbox array holds left, top, right and bottom.
                        Bbox[a.Name] = Rectangle.FromLTRB(b[0].GetInt32(), b[1].GetInt32(), b[2].GetInt32(), b[3].GetInt32());
                        if (a.Value.TryGetProperty("alias", out var al) && al.ValueKind == JsonValueKind.Object)
                        {
                            var map = new Dictionary<int, int>();
                            foreach (var e in al.EnumerateObject())
                                if (int.TryParse(e.Name, out var slot) && e.Value.TryGetInt32(out var tgt)) map[slot] = tgt;
                            Alias[a.Name] = map;
                        }
                    }
                }
                catch { /* 元数据缺失仍可回退到无 bbox 偏移 */ }
            }
            return _root;
        }
    }

    /// <summary>帧材料是否在盘上。</summary>
    public static bool Available => Root is not null;

    /// <summary>某动作帧的内容包围框(像素)。无记录时回整幅 240×180。</summary>
    public static Rectangle Bounds(string action)
    {
        // Root is read only so that meta.json is parsed into Bbox before the lookup.
        _ = Root;
        return Bbox.TryGetValue(action, out var r) ? r : new Rectangle(0, 0, Width, Height);
    }

    /// <summary>内容底边到画布底边的距离。</summary>
    public static int BottomPad(string action) => Height - Bounds(action).Bottom;

    public const int Width = 240;
    public const int Height = 180;

    private static byte[][] Load(string action)
    {
        if (Data.TryGetValue(action, out var hit)) return hit;
        var raw = new SortedDictionary<int, byte[]>();
        // Reading Root before the Alias lookup below ensures the alias table is already loaded.
        var root = Root;
        if (root is not null)
        {
            try
            {
                foreach (var f in Directory.GetFiles(Path.Combine(root, action), "*.png"))
                {
                    // Only files named with an integer from 0 to 4095 are accepted; other PNGs are
                    // ignored.
                    if (int.TryParse(Path.GetFileNameWithoutExtension(f), out var ix) && ix >= 0 && ix < 4096)
                        raw[ix] = File.ReadAllBytes(f);
                }
            }
            catch { /* 文件被清理时回退到空槽位 */ }
        }
        // Example: files 0, 1 and 3 plus alias {5: 1} give a length of 6, with slots 2 and 4 left
        // null and slot 5 sharing the bytes of slot 1.
        var canonLen = raw.Count == 0 ? 0 : raw.Keys.Last() + 1;
        if (Alias.TryGetValue(action, out var amap))
            foreach (var slot in amap.Keys) canonLen = Math.Max(canonLen, slot + 1);
        var frames = new byte[canonLen][];
        foreach (var (k, v) in raw) frames[k] = v;
        var canon = new int[canonLen];
        for (var i = 0; i < canonLen; i++) canon[i] = i;
        if (amap is not null)
        {
            foreach (var (slot, target) in amap)
            {
                // An alias applies only if its target already holds data when it is processed;
                // otherwise the slot keeps its own file or stays null.
                if (slot < canonLen && target >= 0 && target < canonLen && frames[target] is not null)
                {
                    frames[slot] = frames[target];
                    canon[slot] = target;
                }
            }
        }
        // Empty results are cached too, so a missing action folder is not scanned again.
        Canon[action] = canon;
        Data[action] = frames;
        return frames;
    }

    /// <summary>某动作的槽位数(最大序号 + 1);无材料时为 0。</summary>
    public static int Count(string action) => Load(action).Length;

    /// <summary>离 index 最近的非空槽位;全空时返回 -1。</summary>
    private static int Nearest(byte[][] frames, int index)
    {
        index = Math.Clamp(index, 0, frames.Length - 1);
        // The search widens outward and checks the lower slot first at equal distance. Example:
        // with data only at 1 and 3, index 2 returns 1. An index past the end is clamped first, so
        // 10 on a length of 4 starts at 3.
        for (var r = 0; r < frames.Length; r++)
        {
            if (index - r >= 0 && frames[index - r] is not null) return index - r;
            if (index + r < frames.Length && frames[index + r] is not null) return index + r;
        }
        return -1;
    }

    /// <summary>请求槽位折叠到规范块下标;无材料时原样返回。</summary>
    public static int CanonOf(string action, int index)
    {
        var frames = Load(action);
        if (frames.Length == 0) return index;
        var canon = Nearest(frames, index);
        if (canon < 0) return index;
        // Slots in the array are normally within the Canon map's range, so the request folds to
        // the canonical slot that holds the shared bytes.
        return Canon.TryGetValue(action, out var map) && canon < map.Length ? map[canon] : canon;
    }

    /// <summary>某动作第 index 槽位的帧位图(240×180)。无材料时返回 null。</summary>
    public static Bitmap? Get(string action, int index)
    {
        var frames = Load(action);
        if (frames.Length == 0) return null;
        index = Nearest(frames, index);
        if (index < 0) return null;
        if (Canon.TryGetValue(action, out var map) && index < map.Length) index = map[index];
        // The key uses the canonical index, so aliased slots hit the same cached bitmap and mass
        // entry.
        var key = action + "#" + index;
        if (key == _lastKey && _last is not null) return _last;
        try
        {
            using var ms = new MemoryStream(frames[index]);
            using var img = Image.FromStream(ms);
            var bmp = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                // SourceCopy writes the source's alpha directly instead of blending it. The image
                // is stretched to 240×180 whatever its own size.
                g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                g.DrawImage(img, 0, 0, Width, Height);
            }
            _last?.Dispose();
            _lastKey = key;
            _last = bmp;
            // The alpha centre is computed once per canonical frame, when that frame is first
            // decoded.
            if (!Mass.ContainsKey(key)) Mass[key] = ComputeMassCenter(bmp);
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>某帧的 alpha² 加权 X 质心(像素列),-1 表示无材料/已破坏。</summary>
    public static float MassCenterX(string action, int index)
    {
        var frames = Load(action);
        if (frames.Length == 0) return -1;
        var canon = Nearest(frames, index);
        if (canon < 0) return -1;
        if (Canon.TryGetValue(action, out var map) && canon < map.Length) canon = map[canon];
        var key = action + "#" + canon;
        if (!Mass.TryGetValue(key, out var x))
        {
            // Get resolves the same index to the same key, so it fills the cache. A decode failure
            // leaves no entry and -1 is returned.
            Get(action, index); // 触发质心缓存
            if (!Mass.TryGetValue(key, out x)) return -1;
        }
        return x;
    }

    private static float ComputeMassCenter(Bitmap bmp)
    {
        try
        {
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                var cols = new double[bmp.Width];
                var buf = new byte[bmp.Width * 4];
                for (var y = 0; y < bmp.Height; y++)
                {
                    // Rows are copied using Stride, because each row may be padded beyond four
                    // bytes per pixel.
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, buf, 0, buf.Length);
                    // Byte 3 of each pixel is alpha in this format's in-memory byte order.
                    for (var x = 0; x < bmp.Width; x++) cols[x] += buf[x * 4 + 3] / 255.0;
                }
                var m0 = 0.0; var m1 = 0.0;
                for (var x = 0; x < cols.Length; x++)
                {
                    // Example: column 10 with total 2 and column 20 with total 1 get weights 4 and
                    // 1, so (40 + 20) / 5 = 12, which is pulled toward the denser column compared
                    // with the unweighted 13.3.
                    var w = cols[x] * cols[x]; // 按列 alpha 总量的平方加权
                    m0 += w; m1 += w * x;
                }
                // A fully transparent frame has zero total weight and yields -1.
                return m0 > 0 ? (float)(m1 / m0) : -1f;
            }
            finally { bmp.UnlockBits(data); }
        }
        catch { return -1; }
    }
}
