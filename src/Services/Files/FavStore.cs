/*
 * Exposes one shared favourites list, stored in "favorites.json", through static members that pass
 * straight through to FavList. The list is first filled with DefaultFolders only when that file
 * does not exist.
 */
namespace VelteRix.Prototype.Services.Files;

/// <summary>目录收藏的静态门面（底层见 <see cref="FavList"/>）</summary>
public static class FavStore
{
    /// <summary>
    /// Built when the type is first used. No file is read until the first call that loads the list.
    /// </summary>
    private static readonly FavList _list = new FavList("favorites.json", DefaultFolders);

    public static event Action? Changed
    {
        // Subscriptions are attached directly to the underlying list's event, so handlers see
        // every Changed that the list raises.
        add => _list.Changed += value;
        remove => _list.Changed -= value;
    }

    public static IReadOnlyList<FavItem> GetAll() => _list.GetAll();

    public static bool IsFavorite(string path) => _list.IsFavorite(path);

    public static FavItem Add(string path, string? name = null, string? color = null, string group = "常用")
        => _list.Add(path, name, color, group);

    public static bool Remove(string idOrPath) => _list.Remove(idOrPath);

    /// <summary>按路径移除（不区分大小写、尾部斜杠无关）。</summary>
    public static bool RemoveByPath(string path) => _list.Remove(path);

    public static int RemoveTestData() => _list.RemoveTestData();

    public static void RecordOpen(string path) => _list.RecordOpen(path);

    public static void UpdateOrder(IReadOnlyList<string> itemIdsInOrder) => _list.UpdateOrder(itemIdsInOrder);

    public static List<string> GetGroups() => _list.GetGroups();

    public static void RenameItem(string id, string newLabel) => _list.RenameItem(id, newLabel);

    public static void SetItemGroup(string id, string newGroup) => _list.SetItemGroup(id, newGroup);

    public static void SetItemColor(string id, string? color) => _list.SetItemColor(id, color);

    public static void MigrateColorsOnce() => _list.MigrateColorsOnce();

    /// <summary>默认收藏清单（新版：ProjectZenith + 常用用户文件夹，带颜色）</summary>
    internal static List<FavItem> DefaultFolders()
    {
        // Only folders that exist are added, and their orders run from 0 with no gaps. If none
        // exists, an empty list is saved.
        var list = new List<FavItem>();
        int order = 0;

        // This fixed folder is added only when it exists on this machine.
        var zenith = @"E:\AI\桌面\ProjectZenith";
        if (Directory.Exists(zenith))
            list.Add(new FavItem { Path = zenith, Label = "ProjectZenith", Color = "#5AC8FA", Group = "项目", Order = order++ });

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (Directory.Exists(desktop))
            list.Add(new FavItem { Path = desktop, Label = "桌面", Color = "#34C759", Group = "常用", Order = order++ });

        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads))
            list.Add(new FavItem { Path = downloads, Label = "下载", Color = "#FF9F0A", Group = "常用", Order = order++ });

        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (Directory.Exists(docs))
            list.Add(new FavItem { Path = docs, Label = "文档", Color = "#BF5AF2", Group = "常用", Order = order++ });

        return list;
    }
}
