/*
 * Defines the data kept by the sync: a snapshot of a remote task, a per-item link record holding
 * the values last seen on both sides, the map that holds those records along with a flag for
 * whether the first full reconciliation has succeeded, and the counters for one sync pass. The map
 * is stored as indented JSON in the config directory, one file per provider key, written through a
 * temp file. An in-memory store with the same Load and Save shape keeps the map as a plain field.
 */
using System.Text.Json;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>飞书这一侧的任务。</summary>
internal sealed class ExtTask
{
    public string Id { get; set; } = "";              // 远端 guid
    public string Title { get; set; } = "";
    public DateTime? Due { get; set; }
    public bool AllDay { get; set; }
    public bool Completed { get; set; }
    public DateTime? CompletedAt { get; set; }
    public long UpdatedAtMs { get; set; }             // 远端 updated_at
    public string? Description { get; set; }
}

/// <summary>一条本地待办的映射状态。</summary>
internal sealed class ExtMapEntry
{
    public string ExtId { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime? Due { get; set; }
    public bool Completed { get; set; }
    public long RemoteUpdatedMs { get; set; }         // 上次看到的远端 updated_at；拉取基线
    public long LocalChangedMs { get; set; }          // 上次本地改动时间
}

/// <summary>链接表顶层。FirstSyncDone：第一次全量对账有没有成功过。</summary>
internal sealed class ExtMap
{
    public bool FirstSyncDone { get; set; }
    /// <summary>
    /// A freshly created map starts with an empty dictionary, so it can be enumerated straight
    /// away.
    /// </summary>
    public Dictionary<string, ExtMapEntry> Items { get; set; } = new();
}

internal sealed class FileExtMapStore : IExtMapStore
{
    private readonly string _path;
    public FileExtMapStore(string key)
    {
        // Example: key "abc" is stored as ext_todo_abc.json in the config directory.
        _path = Path.Combine(Storage.ConfigurationService.ConfigDir, "ext_todo_" + key + ".json");
    }

    public string FilePath => _path;

    public ExtMap Load()
    {
        try
        {
            // A missing file, unreadable JSON or a literal null all yield an empty map with
            // FirstSyncDone false.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<ExtMap>(File.ReadAllText(_path)) ?? new ExtMap();
        }
        catch { }
        return new ExtMap();
    }

    public void Save(ExtMap m)
    {
        try
        {
            // The map is written to a side file first and then moved over the real one, so a
            // failed write leaves the previous map file untouched.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { NoteStore.Log("ext map save failed " + ex.GetType().Name); }
    }
}

internal sealed class MemoryExtMapStore : IExtMapStore
{
    /// <summary>
    /// The field is public so the map can be read directly. Save stores the same instance it is
    /// given.
    /// </summary>
    public ExtMap Map = new();
    public ExtMap Load() => Map;
    public void Save(ExtMap m) => Map = m;
}

internal sealed class ExtSyncResult
{
    public int Pulled;                // 远端任务条数
    public int Imported;
    public int AppliedRemote;
    public int Linked;
    public int Pushed;
    public int Created;
    public int RemoteDeleted;         // 远端已删，本地摘掉链接
    public int LocalDeletedUnlinked;
    public int Conflicts;
    public int Skipped;
    public bool FirstSync;

    /// <summary>
    /// A single-line summary of every counter, used for logging.
    /// </summary>
    public override string ToString()
        => $"pulled={Pulled} imported={Imported} linked={Linked} applied={AppliedRemote} pushed={Pushed} " +
           $"created={Created} remoteDeleted={RemoteDeleted} localDeleted={LocalDeletedUnlinked} " +
           $"conflicts={Conflicts} skipped={Skipped} first={FirstSync}";
}
