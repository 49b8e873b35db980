/*
 * Keeps one favourites list in memory, backed by a JSON file in the data directory, and loads it
 * lazily on first use. Every public member except the demo paths calls EnsureLoaded before
 * touching `_items`. Each change to the list happens under `_lock` and is written back through
 * SaveInternal while that lock is held. Most changes then raise Changed after the lock is
 * released. Paths are compared after trimming trailing slashes and lower-casing them.
 */
using System.IO;
using System.Text.Json;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 读 / 写数据目录下的一个收藏清单（JSON 文件）
/// </summary>
public sealed class FavList
{
    private readonly string _fileName;
    /// <summary>
    /// Called only when the JSON file does not exist yet; its result is saved at once, so it seeds
    /// the file a single time.
    /// </summary>
    private readonly Func<List<FavItem>> _createInitial;
    /// <summary>
    /// Null means "not loaded yet". Once set, it is replaced only by a reload, and no member here
    /// does that.
    /// </summary>
    private List<FavItem>? _items;
    /// <summary>
    /// Set when the file could not be read; the next save first copies it aside, and while no copy
    /// can be made the file on disk is left untouched.
    /// </summary>
    private bool _keepFile;
    /// <summary>
    /// Raised by the mutators after the lock is released, so handlers run without holding it.
    /// RecordOpen does not raise it.
    /// </summary>
    public event Action? Changed;
    private readonly object _lock = new();

    public FavList(string fileName, Func<List<FavItem>> createInitial)
    {
        _fileName = fileName;
        _createInitial = createInitial;
    }

    /// <summary>
    /// Creates the directory on every read, so callers can write into the returned path straight
    /// away.
    /// </summary>
    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Storage.ConfigurationService.ConfigDir, "files");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private string GetFilePath() => Path.Combine(DataDir, _fileName);

    private void EnsureLoaded()
    {
        // The check outside the lock skips locking once the list is loaded. The repeated check
        // inside the lock makes a second thread that was waiting return without loading again.
        if (_items != null) return;

        lock (_lock)
        {
            if (_items != null) return;

            var path = GetFilePath();
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    // Property names are matched case-insensitively, and a JSON `null` yields an
                    // empty list instead of a null `_items`.
                    _items = JsonSerializer.Deserialize<List<FavItem>>(json,
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? new List<FavItem>();
                }
                catch
                {
                    // A corrupt or unreadable file gives an empty list and is not rewritten here;
                    // the first save keeps a copy beside it before overwriting it.
                    _items = new List<FavItem>();
                    _keepFile = true;
                }
            }
            else
            {
                _items = _createInitial();
                // Writes the seeded list at once, so the next start reads the file instead of
                // seeding again. `_keepFile` is still false here, so no backup is made.
                SaveInternal();
            }
        }
    }

    public IReadOnlyList<FavItem> GetAll()
    {
        // 演示模式：返回内置的演示收藏
        if (Services.Promo.PromoDemo.InScope)
            return Services.Promo.PromoData.Favs(_fileName);
        EnsureLoaded();
        lock (_lock)
        {
            // Returns a sorted copy, so callers can enumerate it without the lock. OrderBy is
            // stable, so items with equal Order keep their stored sequence.
            return _items!.OrderBy(x => x.Order).ToList();
        }
    }

    public bool IsFavorite(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        EnsureLoaded();
        // Normalising both sides lets "C:\Work\" match a stored "c:\work".
        var norm = path.TrimEnd('\\', '/').ToLowerInvariant();
        lock (_lock)
        {
            return _items!.Any(x => x.Path.TrimEnd('\\', '/').ToLowerInvariant() == norm);
        }
    }

    public FavItem Add(string path, string? label = null, string? color = null, string group = "常用")
    {
        EnsureLoaded();
        FavItem item;
        lock (_lock)
        {
            var norm = path.TrimEnd('\\', '/').ToLowerInvariant();
            item = _items!.FirstOrDefault(x => x.Path.TrimEnd('\\', '/').ToLowerInvariant() == norm);

            if (item != null)
            {
                if (label != null) item.Label = label;
                if (color != null) item.Color = color;
                // Label and Color are overwritten only when passed, but Group is always replaced,
                // and it falls back to the default group when none is given.
                item.Group = group;
            }
            else
            {
                // The new item goes after the current maximum. For stored orders 0, 1 and 4 it
                // gets 5; in an empty list it gets 1.
                var maxOrder = _items!.Count > 0 ? _items.Max(x => x.Order) : 0;
                item = new FavItem
                {
                    Path = path,
                    Label = label,
                    Color = color ?? FolderColors.GetColor(path),
                    Group = group,
                    Order = maxOrder + 1,
                    Added = DateTime.Now
                };
                _items.Add(item);
            }

            SaveInternal();
        }
        Changed?.Invoke();
        return item;
    }

    public bool Remove(string idOrPath)
    {
        EnsureLoaded();
        var removed = false;
        lock (_lock)
        {
            var norm = idOrPath.TrimEnd('\\', '/').ToLowerInvariant();
            // Accepts either an exact Id or a normalised path. FindIndex removes only the first
            // match.
            var idx = _items!.FindIndex(x => x.Id == idOrPath ||
                x.Path.TrimEnd('\\', '/').ToLowerInvariant() == norm);
            if (idx >= 0)
            {
                _items.RemoveAt(idx);
                SaveInternal();
                removed = true;
            }
        }

        if (removed) Changed?.Invoke();
        return removed;
    }

    /// <summary>
    /// 一次性清旧版本预置的测试条目（项目A、AI测试项目、Zenith源码、工作区占位）。
    /// 不删除新的默认常用夹与用户自己添加的条目。
    /// </summary>
    public int RemoveTestData()
    {
        EnsureLoaded();
        var testNames = new[] { "项目A", "AI测试项目", "Zenith源码" };
        int n;
        lock (_lock)
        {
            // Drops every entry whose DisplayName is in the list or whose path TagStore reports as
            // a workspace path. It saves and notifies only when at least one entry was removed.
            n = _items!.RemoveAll(x =>
                testNames.Contains(x.DisplayName) ||
                TagStore.IsWorkspacePath(x.Path));
            if (n > 0) SaveInternal();
        }
        if (n > 0) Changed?.Invoke();
        return n;
    }

    public void RecordOpen(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        EnsureLoaded();
        lock (_lock)
        {
            var norm = path.TrimEnd('\\', '/').ToLowerInvariant();
            var item = _items!.FirstOrDefault(x => x.Path.TrimEnd('\\', '/').ToLowerInvariant() == norm);
            // Paths that are not favourites are ignored and nothing is written.
            if (item != null)
            {
                item.OpenCount++;
                item.LastOpened = DateTime.Now;
                SaveInternal();
            }
        }
    }

    public void UpdateOrder(IReadOnlyList<string> itemIdsInOrder)
    {
        EnsureLoaded();
        lock (_lock)
        {
            for (int i = 0; i < itemIdsInOrder.Count; i++)
            {
                var item = _items!.FirstOrDefault(x => x.Id == itemIdsInOrder[i]);
                // An item's position in the given list becomes its Order. For ["b","a"], b gets 0
                // and a gets 1. Unknown ids are skipped, and items left out keep their old Order.
                if (item != null) item.Order = i;
            }
            SaveInternal();
        }
        Changed?.Invoke();
    }

    public List<string> GetGroups()
    {
        if (Services.Promo.PromoDemo.InScope)
            return new List<string> { "常用", "工作", "AI" };
        EnsureLoaded();
        lock (_lock)
        {
            // The built-in groups always come first. Other groups follow in stored item order, and
            // exact duplicates are skipped.
            var groups = new List<string> { "常用", "工作", "AI" };
            foreach (var item in _items!)
            {
                if (!string.IsNullOrWhiteSpace(item.Group) && !groups.Contains(item.Group))
                    groups.Add(item.Group);
            }
            return groups;
        }
    }

    public void RenameItem(string id, string newLabel)
    {
        EnsureLoaded();
        lock (_lock)
        {
            var item = _items!.FirstOrDefault(x => x.Id == id);
            if (item != null)
            {
                // A blank label is stored as null. Changed below is raised even when no item has
                // the id.
                item.Label = string.IsNullOrWhiteSpace(newLabel) ? null : newLabel.Trim();
                SaveInternal();
            }
        }
        Changed?.Invoke();
    }

    public void SetItemGroup(string id, string newGroup)
    {
        EnsureLoaded();
        lock (_lock)
        {
            var item = _items!.FirstOrDefault(x => x.Id == id);
            if (item != null)
            {
                // A blank group name falls back to the default group.
                item.Group = string.IsNullOrWhiteSpace(newGroup) ? "常用" : newGroup.Trim();
                SaveInternal();
            }
        }
        Changed?.Invoke();
    }

    /// <summary>设置收藏项的颜色（null = 清除自定义色）。</summary>
    public void SetItemColor(string id, string? color)
    {
        EnsureLoaded();
        lock (_lock)
        {
            var item = _items!.FirstOrDefault(x => x.Id == id);
            if (item != null)
            {
                item.Color = color;
                SaveInternal();
            }
        }
        Changed?.Invoke();
    }

    /// <summary>一次性：旧版的收藏色迁入 FolderColors，之后清掉收藏项上的颜色。</summary>
    public void MigrateColorsOnce()
    {
        var marker = Path.Combine(DataDir, "migrations.json");
        try
        {
            if (File.Exists(marker))
            {
                var f = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(marker));
                // A missing or unreadable marker falls through, and the migration runs.
                if (f?.GetValueOrDefault("ColorMigrated") == true) return;
            }
        }
        catch { }

        EnsureLoaded();
        // 先收集要迁移的（锁外去做 I/O）
        var pending = new List<(string Path, string Color)>();
        lock (_lock)
        {
            foreach (var x in _items!)
            {
                // Only colours for folders that FolderColors has no colour for are copied, so an
                // existing folder colour wins.
                if (!string.IsNullOrWhiteSpace(x.Color) && FolderColors.GetColor(x.Path) == null)
                    pending.Add((x.Path, x.Color));
            }
        }
        foreach (var (p, c) in pending)
            FolderColors.SetColor(p, c);

        lock (_lock)
        {
            // Clears every item's colour, including colours that were not copied because
            // FolderColors already had one.
            foreach (var x in _items!) x.Color = null;
            SaveInternal();
        }
        // If the marker cannot be written, the next call runs again. It then finds no colours left
        // and copies nothing.
        try { File.WriteAllText(marker, "{\n  \"ColorMigrated\": true\n}"); } catch { }
        Changed?.Invoke();
    }

    /// <summary>
    /// Callers hold `_lock`, either directly or through EnsureLoaded. Failures are only written to
    /// debug output, so the in-memory list can be ahead of the file.
    /// </summary>
    private void SaveInternal()
    {
        try
        {
            var path = GetFilePath();
            // A failed copy skips this save, and the next save tries again.
            if (_keepFile) { File.Copy(path, path + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak"); _keepFile = false; }
            var json = JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[FavList] 保存 {_fileName} 失败: {ex.Message}");
        }
    }
}
