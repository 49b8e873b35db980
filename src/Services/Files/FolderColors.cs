/*
 * Keeps a per-folder colour map keyed by the path lower-cased with trailing slashes trimmed. The
 * map is loaded lazily from colors.json and rewritten in full after every change. Map reads and
 * writes happen under one lock. ColorChanged is raised after the lock is released, carrying each
 * path as the caller passed it. ToggleTag sets or clears one colour across a selection, and
 * ParseColor turns stored six-digit hex into drawing colours.
 */
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Files;

public static class FolderColors
{
    /// <summary>设置文件夹颜色时的默认值（暖黄）。</summary>
    public const string DefaultFolderColorHex = "#F2C14E";

    public static readonly (string Name, string Hex)[] Palette = new[]
    {
        ("蓝色", "#5AC8FA"),
        ("绿色", "#34C759"),
        ("橙色", "#FF9F0A"),
        ("红色", "#FF453A"),
        ("紫色", "#BF5AF2"),
        ("粉色", "#FF375F"),
        ("青色", "#64D2FF"),
        ("黄色", "#FFD60A"),
    };

    /// <summary>
    /// Null until EnsureLoaded runs and never reset afterwards, so changes made to the file
    /// elsewhere are not picked up.
    /// </summary>
    private static Dictionary<string, string>? _colors;
    private static readonly object _lock = new();

    public static event Action<string, string?>? ColorChanged;

    private static string GetFilePath()
    {
        var baseDir = Path.Combine(ConfigurationService.ConfigDir, "files");
        if (!Directory.Exists(baseDir))
        {
            Directory.CreateDirectory(baseDir);
        }
        return Path.Combine(baseDir, "colors.json");
    }

    private static void EnsureLoaded()
    {
        // The unlocked check skips locking once loaded; the second check stops two racing threads
        // from both reading the file.
        if (_colors != null) return;
        lock (_lock)
        {
            if (_colors != null) return;
            var filePath = GetFilePath();
            if (File.Exists(filePath))
            {
                try
                {
                    var json = File.ReadAllText(filePath);
                    // Corrupt JSON, or JSON that deserialises to null, yields an empty map rather
                    // than an error.
                    _colors = JsonSerializer.Deserialize<Dictionary<string, string>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new Dictionary<string, string>();
                }
                catch
                {
                    _colors = new Dictionary<string, string>();
                }
            }
            else
            {
                _colors = new Dictionary<string, string>();
            }
        }
    }

    public static void Preload()
    {
        EnsureLoaded();
    }

    public static string? GetColor(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        EnsureLoaded();
        // Normalising makes C:\Foo\ and c:\foo hit the same entry.
        var key = path.TrimEnd('\\', '/').ToLowerInvariant();
        lock (_lock)
        {
            if (_colors!.TryGetValue(key, out var color))
                return color;
        }
        return null;
    }

    public static void SetColor(string path, string? hex)
    {
        if (string.IsNullOrEmpty(path)) return;
        EnsureLoaded();
        var key = path.TrimEnd('\\', '/').ToLowerInvariant();
        lock (_lock)
        {
            // A null or blank hex removes the entry, and the event then passes that same raw hex.
            if (string.IsNullOrWhiteSpace(hex))
            {
                _colors!.Remove(key);
            }
            else
            {
                _colors![key] = hex.Trim();
            }
            SaveInternal();
        }
        ColorChanged?.Invoke(path, hex);
    }

    public static bool SameHex(string? a, string? b)
    {
        // A blank value on either side counts as different, so an uncoloured folder never matches.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
        return string.Equals(
            a.Trim().TrimStart('#'),
            b.Trim().TrimStart('#'),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 多选设文件夹颜色：如果选中集合里所有项都已带上同一个 hex，再点一次会全部清除；
    /// 否则把 hex 覆盖到所有项。返回新的状态（true=已设色，false=已清除）。
    /// </summary>
    public static bool ToggleTag(IReadOnlyList<string> paths, string hex)
    {
        if (paths == null || paths.Count == 0 || string.IsNullOrWhiteSpace(hex)) return false;
        EnsureLoaded();

        // Decided before the lock is taken, with GetColor locking per path: if both paths hold
        // #F2C14E and hex is "f2c14e", both are cleared; if one is unset, both receive the hex.
        bool currentlyAllSame = paths.All(p => SameHex(GetColor(p), hex));
        var newHex = currentlyAllSame ? null : hex.Trim();

        lock (_lock)
        {
            foreach (var p in paths)
            {
                var key = p.TrimEnd('\\', '/').ToLowerInvariant();
                if (newHex == null)
                    _colors!.Remove(key);
                else
                    _colors![key] = newHex;
            }
            SaveInternal();
        }
        foreach (var p in paths)
            ColorChanged?.Invoke(p, newHex);
        return newHex != null;
    }

    /// <summary>
    /// Always called while _lock is held, so the map cannot change mid-serialisation; write errors
    /// are swallowed, leaving memory and the file out of step.
    /// </summary>
    private static void SaveInternal()
    {
        try
        {
            var filePath = GetFilePath();
            var json = JsonSerializer.Serialize(_colors, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }
        catch (Exception) { }
    }

    public static System.Drawing.Color ParseColor(string? hex, System.Drawing.Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        try
        {
            hex = hex.Trim().TrimStart('#');
            // Only RRGGBB is parsed and other lengths fall back: "#5AC8FA" gives R 90, G 200, B
            // 250.
            if (hex.Length == 6)
            {
                var r = Convert.ToInt32(hex.Substring(0, 2), 16);
                var g = Convert.ToInt32(hex.Substring(2, 2), 16);
                var b = Convert.ToInt32(hex.Substring(4, 2), 16);
                return System.Drawing.Color.FromArgb(r, g, b);
            }
        }
        catch { }
        return fallback;
    }
}
