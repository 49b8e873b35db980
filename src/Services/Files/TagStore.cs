/*
 * Keeps user-chosen names for the palette's colour tags, plus sidebar preferences, in one JSON
 * document under the configuration directory. Data loads that file once into _data, and every read
 * goes through it under _lock. Every write goes through Mutate, which changes the in-memory
 * object, rewrites the whole file and may raise Changed. Colour values are normalized by TagHexOf
 * against the Tags palette before being used as keys. Tagged files come from a separate
 * colors.json map that is rebuilt on each query, with paths resolved to their on-disk spelling.
 */
using System.IO;
using System.Text.Json;
using VelteRix.Prototype.Storage;
using static VelteRix.Prototype.UI.Files.FinderTheme;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 用户为颜色标签起的名字，以及侧边栏的几项偏好（分组折叠、隐藏的默认项、宽度），
/// 存在配置目录下的 files/tags.json。
///
/// 口径跟 Finder 一致：名字挂在颜色上，不挂在项上。
/// 同一种颜色无论打在哪张图片上，都显示同一个名字。
/// </summary>
public static class TagStore
{
    /// <summary>
    /// Missing sections stay null after deserialization and are created on first write.
    /// </summary>
    private sealed class TagsFile
    {
        public Dictionary<string, string>? Names { get; set; }
        public Dictionary<string, bool>? Collapsed { get; set; }
        public List<string>? HiddenDefaults { get; set; }
        public int? SidebarWidth { get; set; }
    }

    /// <summary>
    /// Longer names are cut to this many characters.
    /// </summary>
    private const int MaxNameLength = 12;

    private static readonly object _lock = new();
    private static TagsFile? _data;

    /// <summary>
    /// Creates the files directory as a side effect, so the later write has somewhere to go.
    /// </summary>
    private static string GetFilePath()
    {
        var dir = Path.Combine(ConfigurationService.ConfigDir, "files");
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        return Path.Combine(dir, "tags.json");
    }

    /// <summary>
    /// Monitor locks are reentrant, so Mutate and the readers can call Data while already holding
    /// _lock.
    /// </summary>
    private static TagsFile Data()
    {
        lock (_lock)
        {
            if (_data != null) return _data;
            try
            {
                var path = GetFilePath();
                // A missing, unreadable or malformed file, or a JSON null, all yield an empty
                // TagsFile. Whatever is loaded stays in _data for later calls.
                _data = !File.Exists(path)
                    ? new TagsFile()
                    : JsonSerializer.Deserialize<TagsFile>(File.ReadAllText(path),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? new TagsFile();
            }
            catch { _data = new TagsFile(); }
            return _data;
        }
    }

    /// <summary>标签数据变了（改名、改默认值），侧边栏监听这个重绘。</summary>
    public static event Action? Changed;

    /// <summary>改数据并写回文件；notify 为真时触发 Changed。</summary>
    private static void Mutate(Action<TagsFile> change, bool notify)
    {
        // Rewrites the whole file on every change. A failed write is ignored, but the in-memory
        // change stays.
        lock (_lock)
        {
            var d = Data();
            change(d);
            try
            {
                File.WriteAllText(GetFilePath(),
                    JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
        // Raised after the lock is released, and subscriber exceptions are swallowed.
        if (notify) { try { Changed?.Invoke(); } catch { } }
    }

    /// <summary>
    /// 把颜色值规整成调色板里的标签色。
    /// 不在调色板里的返回 null。
    /// </summary>
    public static string? TagHexOf(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var k = hex.Trim();
        // For example, "4a9df8" becomes "#4a9df8" and then matches a palette entry ignoring case.
        if (!k.StartsWith("#")) k = "#" + k;
        // 旧的青色值按现在的青色认。
        if (string.Equals(k, "#5AC8FA", StringComparison.OrdinalIgnoreCase)) k = "#4A9DF8";
        // Returns the palette's own spelling, so every stored key is written the same way.
        foreach (var (h, _) in Tags)
            if (string.Equals(h, k, StringComparison.OrdinalIgnoreCase)) return h;
        // 别的色不是标签。
        return null;
    }

    /// <summary>整张表：每个颜色一个名字（没起名就显示本来的名字）。</summary>
    public static IReadOnlyList<(string Tag, string Name)> GetTags()
    {
        lock (_lock)
        {
            var names = Data().Names;
            var list = new List<(string, string)>();
            foreach (var (t, d) in Tags)
            {
                string shown = d;
                // A blank custom name falls back to the palette's default name.
                if (names != null && names.TryGetValue(t, out var n) && !string.IsNullOrWhiteSpace(n))
                    shown = n;
                list.Add((t, shown));
            }
            return list;
        }
    }

    public static string GetName(string hex)
    {
        // An unknown colour is looked up as given and, when not found, returned unchanged.
        var t = TagHexOf(hex) ?? hex;
        foreach (var (tg, name) in GetTags())
            if (string.Equals(tg, t, StringComparison.OrdinalIgnoreCase)) return name;
        return hex;
    }

    /// <summary>
    /// 改名。<para/>
    ///   空串 = 恢复成默认名。
    ///   名字只在本机有效。
    /// </summary>
    public static void Rename(string hex, string? name)
    {
        var key = TagHexOf(hex);
        // Colours outside the palette cannot be renamed.
        if (key == null) return;
        var n = (name ?? "").Trim();
        // For example, a 15-character name keeps its first 12 characters.
        if (n.Length > MaxNameLength) n = n[..MaxNameLength];

        Mutate(d =>
        {
            d.Names ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Removing the entry makes GetTags show the default name again.
            if (n.Length == 0) d.Names.Remove(key);
            else d.Names[key] = n;
        }, notify: true);
    }

    /// <summary>
    /// 读 files/colors.json（路径 → 颜色）。文件不存在或读失败返回空表。
    /// </summary>
    public static Dictionary<string, string> ReadColorMap()
    {
        try
        {
            var file = Path.Combine(ConfigurationService.ConfigDir, "files", "colors.json");
            if (!File.Exists(file)) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new Dictionary<string, string>();
        }
        catch { return new Dictionary<string, string>(); }
    }

    /// <summary>标签 → 文件列表。一次遍历把所有登记过颜色的文件都收了。</summary>
    private static Dictionary<string, List<string>> BuildTagMap()
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Keys are paths and values are colours. Entries with non-palette colours or missing files
        // are skipped, and paths that differ only in case collapse into one.
        foreach (var kv in ReadColorMap())
        {
            var tag = TagHexOf(kv.Value);
            if (tag == null) continue;
            var path = ResolveRealPath(kv.Key);     // 按磁盘上的实际写法取路径，已不存在的跳过
            if (path == null) continue;
            if (!result.TryGetValue(tag, out var list)) { list = new(); result[tag] = list; }
            if (!list.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                list.Add(path);
        }
        // Sorted ignoring case so each list has a stable order.
        foreach (var l in result.Values) l.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>有起码一个文件的标签，顺序跟调色板一致。</summary>
    public static IReadOnlyList<string> GetUsedTagHexes()
    {
        // Reads colors.json and probes the disk on every call.
        var map = BuildTagMap();
        return Tags.Select(t => t.Item1).Where(h => map.ContainsKey(h)).ToList();
    }

    public static IReadOnlyList<string> GetPathsForTag(string hex)
    {
        var t = TagHexOf(hex) ?? hex;
        return BuildTagMap().TryGetValue(t, out var l) ? l : new List<string>();
    }

    /// <summary>
    /// 登记的路径大小写和盘符都可能不对，这里逐段按磁盘上的实际名字还原。
    /// 查失败返回 null。
    /// </summary>
    public static string? ResolveRealPath(string path)
    {
        try
        {
            var p = Path.GetFullPath(path);
            // Keeps a bare root such as "C:\" intact and trims trailing separators from longer
            // paths.
            if (p.Length > 3) p = p.TrimEnd('\\', '/');
            var root = Path.GetPathRoot(p) ?? "";
            if (root.Length == 0) return null;
            // Uppercases the drive letter, then replaces each segment with the spelling found in
            // its parent's listing. For example, "c:\data\a.txt" becomes "C:\Data\A.txt" when
            // those are the names on disk.
            var cur = char.ToUpperInvariant(root[0]) + root[1..];
            foreach (var seg in p[root.Length..].Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string? hit = null;
                foreach (var e in Directory.EnumerateFileSystemEntries(cur))
                {
                    var name = Path.GetFileName(e);
                    if (string.Equals(name, seg, StringComparison.OrdinalIgnoreCase)) { hit = name; break; }
                }
                // If any segment cannot be found, the whole path resolves to null.
                if (hit == null) return null;
                cur = Path.Combine(cur, hit);
            }
            return Directory.Exists(cur) || File.Exists(cur) ? cur : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// 路径是不是落在配置目录（含其本身）之下。
    /// </summary>
    public static bool IsWorkspacePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var root = ConfigurationService.ConfigDir.TrimEnd('\\', '/');
        var p = path.TrimEnd('\\', '/');
        if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        // The boundary check stops a sibling such as "...\cfg2" from counting as inside "...\cfg".
        return p.Length == root.Length || p[root.Length] == '\\' || p[root.Length] == '/';
    }

    #region 分组折叠（这是操作偏好，不是数据）

    public static bool IsGroupCollapsed(string key)
    {
        lock (_lock)
        {
            var d = Data().Collapsed;
            return d != null && d.TryGetValue(key, out var v) && v;
        }
    }

    public static void SetGroupCollapsed(string key, bool collapsed)
    {
        Mutate(d =>
        {
            d.Collapsed ??= new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // A layout preference, so no Changed event is raised.
            d.Collapsed[key] = collapsed;
        }, notify: false);
    }

    #endregion

    #region 默认项的显示状态

    /// <summary>
    /// 侧边栏里的默认项是否被用户隐藏了（按键名，不区分大小写）。
    /// </summary>
    public static bool IsDefaultHidden(string key)
    {
        lock (_lock)
        {
            var d = Data().HiddenDefaults;
            return d != null && d.Contains(key, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static void SetDefaultHidden(string key, bool hidden)
    {
        Mutate(d =>
        {
            d.HiddenDefaults ??= new List<string>();
            // Removing before adding keeps at most one entry per key, ignoring case.
            d.HiddenDefaults.RemoveAll(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
            if (hidden) d.HiddenDefaults.Add(key);
        }, notify: true);
    }

    public static void ClearHiddenDefaults(string prefix)
    {
        // Removes every key starting with the prefix. With no list this changes nothing, yet the
        // file is still rewritten and Changed still raised.
        Mutate(d => d.HiddenDefaults?.RemoveAll(x =>
            x.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)), notify: true);
    }

    #endregion

    #region 侧边栏宽度

    public const int MinSidebarWidth = 144;
    public const int MaxSidebarWidth = 377;

    public static int SidebarWidth
    {
        // Uses 233 when no width is stored. The value is clamped both on read and on write, so
        // setting 500 stores 377.
        get { lock (_lock) { return Math.Clamp(Data().SidebarWidth ?? 233, MinSidebarWidth, MaxSidebarWidth); } }
        set
        {
            var w = Math.Clamp(value, MinSidebarWidth, MaxSidebarWidth);
            Mutate(d => d.SidebarWidth = w, notify: false);
        }
    }

    #endregion
}
