using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 看板的排布偏好：格子大小（全局一份，DIP）和每个文件夹下各栏的宽度（按栏标题记，DIP）。
/// 存在配置目录下的 files/board_layout.json。
/// </summary>
internal static class BoardViewLayoutStore
{
    private sealed class LayoutFile
    {
        public int ThumbDip { get; set; } = DefaultThumbDip;
        public Dictionary<string, Dictionary<string, int>> Widths { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private const int DefaultThumbDip = 120;
    private static readonly object _lock = new();
    private static LayoutFile? _data;

    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(ConfigurationService.ConfigDir, "files");
            // Creates the folder on every access, so the first Save works on a fresh machine.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "board_layout.json");
        }
    }

    private static LayoutFile Data()
    {
        // Loaded once and cached, so later calls never read the disk. A missing, unreadable or
        // unparsable file falls back to defaults, and the next Save overwrites it.
        if (_data != null) return _data;
        try
        {
            var p = FilePath;
            _data = File.Exists(p)
                ? JsonSerializer.Deserialize<LayoutFile>(File.ReadAllText(p), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new LayoutFile()
                : new LayoutFile();
        }
        catch { _data = new LayoutFile(); }
        // 读回来的字典按路径不分大小写查。
        _data.Widths = new Dictionary<string, Dictionary<string, int>>(_data.Widths ?? new(), StringComparer.OrdinalIgnoreCase);
        return _data;
    }

    private static void Save()
    {
        // Write failures are ignored. The in-memory values stay in effect for the rest of the
        // process.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true })); }
        catch { }
    }

    /// <summary>文件夹的键：去掉末尾斜杠。</summary>
    private static string Key(string root) => (root ?? "").TrimEnd('\\', '/');

    /// <summary>格子大小（DIP）；没存过是 120。</summary>
    public static int ThumbDip
    {
        // A stored 0 or negative value reads as the 120 default.
        get { lock (_lock) return Data().ThumbDip > 0 ? Data().ThumbDip : DefaultThumbDip; }
    }

    public static void SetThumbDip(int dip)
    {
        lock (_lock)
        {
            // An unchanged value skips the write.
            if (Data().ThumbDip == dip) return;
            Data().ThumbDip = dip;
            Save();
        }
    }

    /// <summary>这个文件夹下记住的栏宽（栏标题 → DIP）；没有返回空表。</summary>
    public static Dictionary<string, int> GetWidths(string root)
    {
        lock (_lock)
        {
            // Returns a copy, so callers can edit it without changing the cache.
            return Data().Widths.TryGetValue(Key(root), out var m)
                ? new Dictionary<string, int>(m, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>整份替换这个文件夹的栏宽；空表 = 全部恢复自动宽度。</summary>
    public static void SetWidths(string root, Dictionary<string, int> widths)
    {
        lock (_lock)
        {
            if (widths == null || widths.Count == 0) Data().Widths.Remove(Key(root));
            else Data().Widths[Key(root)] = new Dictionary<string, int>(widths, StringComparer.OrdinalIgnoreCase);
            Save();
        }
    }
}
