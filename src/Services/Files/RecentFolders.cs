/*
 * Keeps a most-recent-first list of opened folders, capped at fifty and stored as indented JSON
 * under the configuration directory. The list is loaded lazily on first use. Every change runs
 * under one lock and saves the whole list, then raises Changed outside the lock, and only when
 * something actually changed. Paths are compared case-insensitively with trailing separators
 * ignored, and workspace paths are rejected on record, filtered on read and purged on request.
 */
using System.Text.Json;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Files;

public static class RecentFolders
{
    /// <summary>
    /// Upper bound on stored entries; RecordOpen trims anything past it after each insert.
    /// </summary>
    private const int MaxItems = 50;
    private static readonly object _lock = new();
    /// <summary>
    /// Null until EnsureLoaded runs; no code here sets it back to null, so the unlocked null check
    /// there can skip the lock once loaded.
    /// </summary>
    private static List<RecentFolderItem>? _items;

    /// <summary>
    /// Raised after a successful change and outside the lock, so handlers run without the lock
    /// held.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Creates the files subfolder on every call if it is missing, so both loading and saving can
    /// rely on it existing.
    /// </summary>
    private static string GetFilePath()
    {
        var dir = Path.Combine(ConfigurationService.ConfigDir, "files");
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        return Path.Combine(dir, "recent.json");
    }

    /// <summary>
    /// A missing file, unreadable or malformed JSON, or a JSON null all leave an empty list instead
    /// of failing; the second null check inside the lock stops two threads from both loading.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (_items != null)
        {
            return;
        }

        lock (_lock)
        {
            if (_items != null)
            {
                return;
            }

            var file = GetFilePath();
            if (File.Exists(file))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    _items = JsonSerializer.Deserialize<List<RecentFolderItem>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                        ?? new List<RecentFolderItem>();
                }
                catch
                {
                    _items = new List<RecentFolderItem>();
                }
            }
            else
            {
                _items = new List<RecentFolderItem>();
            }
        }
    }

    public static void RecordOpen(string path)
    {
        // Blank paths, folders that no longer exist and workspace paths are ignored, with no save
        // and no event.
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path) || TagStore.IsWorkspacePath(path))
        {
            return;
        }
        EnsureLoaded();
        lock (_lock)
        {
            // Normalising makes C:\Data\ and c:\data count as one entry, while the stored entry
            // keeps the caller's own spelling.
            var norm = path.TrimEnd('\\', '/').ToLowerInvariant();
            _items!.RemoveAll(x => x.Path.TrimEnd('\\', '/').ToLowerInvariant() == norm);
            _items.Insert(0, new RecentFolderItem { Path = path, LastOpened = DateTime.Now });
            // Example: with 50 entries, inserting a new one gives 51, so RemoveRange(50, 1) drops
            // the oldest.
            if (_items.Count > MaxItems)
            {
                _items.RemoveRange(MaxItems, _items.Count - MaxItems);
            }
            SaveInternal();
        }
        Changed?.Invoke();
    }

    public static IReadOnlyList<RecentFolderItem> GetRecents(int maxCount = 10)
    {
        // In promo scope the stored list is neither loaded nor read.
        if (PromoDemo.InScope)
        {
            return PromoData.RecentFolders().Take(maxCount).ToList();
        }
        EnsureLoaded();
        lock (_lock)
        {
            // Workspace paths are filtered again on read because a loaded file may still contain
            // them; ToList hands back a copy taken under the lock.
            return _items!.Where(x => !TagStore.IsWorkspacePath(x.Path)).Take(maxCount).ToList();
        }
    }

    public static void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        EnsureLoaded();
        // Same normalisation as RecordOpen, so any casing or trailing slash matches the stored
        // entry.
        var normalized = path.TrimEnd('\\', '/').ToLowerInvariant();
        bool changed;
        lock (_lock)
        {
            changed = _items!.RemoveAll(x => x.Path.TrimEnd('\\', '/').ToLowerInvariant() == normalized) > 0;
            if (changed)
            {
                SaveInternal();
            }
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Returns how many workspace-path entries were removed; saving and raising Changed happen only
    /// when that count is above zero.
    /// </summary>
    public static int RemoveTestData()
    {
        EnsureLoaded();
        int removed;
        lock (_lock)
        {
            removed = _items!.RemoveAll(x => TagStore.IsWorkspacePath(x.Path));
            if (removed > 0)
            {
                SaveInternal();
            }
        }

        if (removed > 0)
        {
            Changed?.Invoke();
        }

        return removed;
    }

    /// <summary>
    /// Callers hold the lock, so the list can't change mid-serialise; any I/O or serialisation
    /// error is swallowed and leaves the file behind memory until the next successful save.
    /// </summary>
    private static void SaveInternal()
    {
        try
        {
            var file = GetFilePath();
            var json = JsonSerializer.Serialize(_items!, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(file, json);
        }
        catch (Exception)
        {
            // Recent-folder persistence must never crash the host.
        }
    }
}
