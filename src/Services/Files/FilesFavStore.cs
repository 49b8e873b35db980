/*
 * Exposes a folder favourites list as static methods that all forward to one FavList bound to
 * files_favorites.json. CreateInitial seeds that list. A fresh install gets FavStore's default
 * folders. An install with a legacy favorites.json has it backed up once, read in Order order and
 * filtered to folder-like entries, which are renumbered into one group. The result is logged.
 */
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Files;

public static class FilesFavStore
{
    private static readonly FavList _list = new("files_favorites.json", CreateInitial);

    /// <summary>
    /// Subscriptions go directly onto the FavList's event, so this class keeps no handler list of
    /// its own.
    /// </summary>
    public static event Action? Changed
    {
        add => _list.Changed += value;
        remove => _list.Changed -= value;
    }

    public static IReadOnlyList<FavItem> GetAll() => _list.GetAll();
    public static bool IsFavorite(string path) => _list.IsFavorite(path);
    public static FavItem Add(string path, string? name = null, string? color = null, string group = "常用") => _list.Add(path, name, color, group);
    public static bool Remove(string idOrPath) => _list.Remove(idOrPath);
    public static int RemoveTestData() => _list.RemoveTestData();
    public static void RecordOpen(string path) => _list.RecordOpen(path);

    public static void UpdateOrder(IReadOnlyList<string> itemIdsInOrder) => _list.UpdateOrder(itemIdsInOrder);
    public static List<string> GetGroups() => _list.GetGroups();
    public static void RenameItem(string id, string newLabel) => _list.RenameItem(id, newLabel);
    public static void SetItemGroup(string id, string newGroup) => _list.SetItemGroup(id, newGroup);
    public static void SetItemColor(string id, string color) => _list.SetItemColor(id, color);
    public static void MigrateColorsOnce() => _list.MigrateColorsOnce();

    /// <summary>
    /// 首次迁移 2.44：猫窝 files_favorites.json（文件夹） + 旧 favorites.json（已下线）。
    /// 迁移时过滤掉文件/快捷方式（只保留真实文件夹与盘符）。
    /// </summary>
    private static List<FavItem> CreateInitial()
    {
        var dir = FavList.DataDir;
        var legacy = Path.Combine(dir, "favorites.json");

        if (!File.Exists(legacy)) return FavStore.DefaultFolders(); // 全新安装，使用默认收藏

        var migrated = new List<FavItem>();
        var skipped = new List<string>();
        try
        {
            var bak = Path.Combine(dir, "favorites.before_2.44.json");
            // The backup is created only if absent, so a later run never overwrites the first
            // copy.
            if (!File.Exists(bak)) File.Copy(legacy, bak);

            var raw = File.ReadAllText(legacy);
            var old = JsonSerializer.Deserialize<List<FavItem>>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                      ?? new List<FavItem>();
            // Order is renumbered from migrated.Count, so skipped entries leave no gaps: legacy
            // orders 3, 5, 9, where 5 is a file, become 0 and 1.
            foreach (var o in old.OrderBy(x => x.Order))
            {
                if (string.IsNullOrWhiteSpace(o.Path)) continue;
                if (!IsFolderLike(o.Path)) { skipped.Add(o.DisplayName); continue; }
                migrated.Add(new FavItem
                {
                    Path = o.Path,
                    Label = o.Label,
                    Color = o.Color,
                    Group = "常用",
                    Order = migrated.Count,
                    Added = o.Added,
                    OpenCount = o.OpenCount,
                    LastOpened = o.LastOpened
                });
            }
        }
        catch (Exception ex)
        {
            // Any read or parse error discards the partial results and seeds the defaults instead.
            WriteMigrateLog("迁移失败，改用默认收藏：" + ex.Message);
            return FavStore.DefaultFolders();
        }
        WriteMigrateLog($"迁移 {migrated.Count} 项（文件夹/盘）：{string.Join("、", migrated.Select(x => x.DisplayName))}；"
            + $"未迁移（文件/快捷方式，留在猫窝）{skipped.Count} 项：{string.Join("、", skipped)}");
        return migrated;
    }

    /// <summary>无扩展名或目录存在 → 文件夹；有扩展名的文件 → 文件。</summary>
    private static bool IsFolderLike(string path)
    {
        // A path that exists is judged by the filesystem and a missing one by its name: a missing
        // D:\Work\ counts as a folder once the slash is trimmed, while a missing report.pdf does
        // not.
        if (Directory.Exists(path)) return true;
        if (File.Exists(path)) return false;
        return string.IsNullOrEmpty(Path.GetExtension(path.TrimEnd('\\', '/')));
    }

    private static void WriteMigrateLog(string msg)
    {
        try
        {
            // Logging errors are ignored so they cannot abort the migration.
            File.AppendAllText(Path.Combine(ConfigurationService.ConfigDir, "files_fav_migrate.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [2.44] {msg}{Environment.NewLine}");
        }
        catch { }
    }
}
