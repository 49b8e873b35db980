/*
 * Maps six fixed library keys to a display name, a sidebar icon name and a path from KnownFolders,
 * and builds the list of libraries whose directories exist. Every switch sends keys it does not
 * list, including unknown ones, to the videos branch.
 */
namespace VelteRix.Prototype.Services.Files;

/// <summary>The six default Windows libraries (桌面/下载/文档/图片/音乐/视频),
/// resolved through <see cref="KnownFolders"/>. A folder that does not exist
/// is left out.</summary>
internal static class SystemFolders
{
    /// <summary>
    /// This order sets the order of the list that Existing returns.
    /// </summary>
    internal static readonly string[] Keys = { "desktop", "downloads", "documents", "pictures", "music", "videos" };

    internal static string NameOf(string key) => key switch
    {
        "desktop" => "桌面", "downloads" => "下载", "documents" => "文档",
        "pictures" => "图片", "music" => "音乐", _ => "视频",
    };

    // Line-style sidebar icon.
    internal static string LineIconOf(string key) => key switch
    {
        "desktop" => "desktop", "downloads" => "download", "documents" => "doc",
        "pictures" => "image", "music" => "music", _ => "folder",
    };

    internal static string RawPath(string key) => key switch
    {
        "desktop" => KnownFolders.Desktop, "downloads" => KnownFolders.Downloads,
        "documents" => KnownFolders.Documents, "pictures" => KnownFolders.Pictures,
        "music" => KnownFolders.Music, _ => KnownFolders.Videos,
    };

    // Resolved path for the library, or null when it is empty or missing.
    internal static string? PathOf(string key)
    {
        // Any exception from KnownFolders or Directory.Exists is treated as a missing folder.
        try
        {
            string raw = RawPath(key);
            return !string.IsNullOrWhiteSpace(raw) && Directory.Exists(raw) ? raw : null;
        }
        catch { return null; }
    }

    // 六个库中真实存在的那些，不存在的跳过。
    internal sealed record Item(string Key, string Name, string Path);
    /// <summary>
    /// Keeps the Keys order and skips keys whose PathOf is null, so the list may have fewer than
    /// six items or be empty.
    /// </summary>
    internal static List<Item> Existing()
    {
        var items = new List<Item>();
        foreach (string key in Keys)
        {
            string? path = PathOf(key);
            if (path is not null) items.Add(new Item(key, NameOf(key), path));
        }
        return items;
    }

    // 演示环境中「下载」库的路径。
    internal static string DemoIconPath()
    {
        // Demo setup failures are ignored, so the returned path is built from NavRoot whether or
        // not that folder exists.
        try { VelteRix.Prototype.Services.Promo.PromoData.EnsureDemoNav(); } catch { /* ignored */ }
        return Path.Combine(VelteRix.Prototype.Services.Promo.PromoData.NavRoot, "下载");
    }
}
