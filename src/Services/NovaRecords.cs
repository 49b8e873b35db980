/*
 * Keeps a JSON log of moves, one entry per source path, recording target, byte count, time and an
 * optional leftover backup path. Every public call reloads the whole file through All, edits the
 * list in memory, and rewrites it through Save. Source paths are matched with NovaGuard.SamePath.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelteRix.Prototype.Services;

internal static class NovaRecords
{
    private static string FilePath => Path.Combine(NovaGuard.LocalAppData, "ZenithWorkspace", "novadisk_moves.json");

    public static List<Entry> All()
    {
        try
        {
            // A missing file, a read or parse error, or a JSON null all give an empty list, so
            // callers never receive null.
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch { return new(); }
    }

    private static void Save(List<Entry> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Replaces the whole file with indented JSON, and any exception here is ignored.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static void Add(string source, string target, long bytes, string? leftover)
    {
        var list = All();
        list.RemoveAll(e => NovaGuard.SamePath(e.Source, source)); // 同一来源只留最新一条
        list.Add(new Entry
        {
            Source = NovaGuard.Norm(source), Target = NovaGuard.Norm(target),
            Bytes = bytes, At = DateTime.Now, LeftoverBackup = leftover,
        });
        Save(list);
    }

    public static void Remove(string source)
    {
        var list = All();
        // The file is rewritten only when at least one entry matched.
        if (list.RemoveAll(e => NovaGuard.SamePath(e.Source, source)) > 0) Save(list);
    }

    /// <summary>只清空备份路径，记录保留。</summary>
    public static void ClearLeftover(string source)
    {
        var list = All();
        // The file is rewritten even when no entry matches.
        foreach (var e in list.Where(e => NovaGuard.SamePath(e.Source, source))) e.LeftoverBackup = null;
        Save(list);
    }

    internal sealed class Entry
    {
        public string Source { get; set; } = "";
        public string Target { get; set; } = "";
        public long Bytes { get; set; }
        public DateTime At { get; set; }
        public string? LeftoverBackup { get; set; }
    }
}
