/*
 * Remembers, for each folder, whether it is shown as "column" or "board", in a JSON file under the
 * local application data folder. The map is read from disk once, on the first Get or Set, then
 * kept in memory. Every lookup and change runs under one lock. Each change rewrites the whole
 * file, and only the 500 most recently set folders are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 每个文件夹的显示方式（「column」或「board」）。按文件夹全路径记，最近 500 个。
/// </summary>
internal static class ColumnViewPrefs
{
    /// <summary>
    /// k holds the view kind, and t holds the UTC ticks of the last Set, used to find the oldest
    /// entries.
    /// </summary>
    private sealed class Entry { public string k { get; set; } = ""; public long t { get; set; } }
    private static Dictionary<string, Entry> _map;
    private static readonly object _lk = new object();

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelviDex", "files_view_kinds.json");

    internal static string Key(string path)
    {
        try { path = Path.GetFullPath(path); } catch { }
        // Unlike Norm, every trailing slash is trimmed, drive roots included, and the result is
        // lower-cased. So "D:\资料\" and "d:\资料" share one key.
        return path.TrimEnd('\\', '/').ToLowerInvariant();
    }

    /// <summary>
    /// Get and Set call this only while holding _lk. An unreadable or malformed file gives an empty
    /// map. Since that map is cached, the file is not read again.
    /// </summary>
    private static Dictionary<string, Entry> Map()
    {
        if (_map != null) return _map;
        var m = new Dictionary<string, Entry>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(FilePath))
            {
                var d = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(FilePath, Encoding.UTF8));
                // Entries whose kind is anything other than "column" or "board" are dropped while
                // loading.
                if (d != null) foreach (var kv in d) if (kv.Value != null && (kv.Value.k == "column" || kv.Value.k == "board")) m[kv.Key] = kv.Value;
            }
        }
        catch { }
        _map = m;
        return m;
    }

    /// <summary>这个文件夹记过的显示方式。没记过返回空字。</summary>
    public static string Get(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        lock (_lk) { return Map().TryGetValue(Key(path), out var e) ? e.k : ""; }
    }

    /// <summary>记下来；kind 为空就取消。推广模式不记。</summary>
    public static void Set(string path, string kind)
    {
        if (string.IsNullOrEmpty(path) || VelteRix.Prototype.Services.Promo.PromoDemo.Active) return;
        lock (_lk)
        {
            var m = Map();
            string k = Key(path);
            // Removing a key that is not stored returns early, so the file is not rewritten.
            if (string.IsNullOrEmpty(kind)) { if (!m.Remove(k)) return; }
            else
            {
                m[k] = new Entry { k = kind, t = DateTime.UtcNow.Ticks };
                // When the count passes 500, the entries with the smallest timestamps are removed
                // until 500 remain.
                if (m.Count > 500) foreach (string old in m.OrderBy(kv => kv.Value.t).Take(m.Count - 500).Select(kv => kv.Key).ToList()) m.Remove(old);
            }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Write failures are ignored. The in-memory map keeps the change for the rest of
                // the run. The file is written as UTF-8 without a byte-order mark.
                File.WriteAllText(FilePath, JsonSerializer.Serialize(m), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
