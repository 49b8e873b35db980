/*
 * Maps the stored open-target key to a display label, and to a folder path that exists for
 * opening.
 */
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 猫窝左下角「打开:」目标地点的解析与展示。
/// 存储值：last / home / desktop / downloads / documents / custom
/// </summary>
public static class NestOpenPlaces
{
    public static readonly (string Key, string Label)[] Options =
    {
        ("last", "上次打开的位置"),
        ("home", "用户文件夹"),
        ("desktop", "桌面"),
        ("downloads", "下载"),
        ("documents", "文档"),
        ("custom", "指定文件夹…")
    };

    public static string DisplayName(ZenithConfig cfg)
    {
        // A custom path shows its last segment, so D:\Work\ shows Work; a root like C:\ has no
        // segment and shows in full.
        if (cfg.NestOpenTarget == "custom" && !string.IsNullOrWhiteSpace(cfg.NestOpenCustomPath))
        {
            var name = Path.GetFileName(cfg.NestOpenCustomPath.TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(name) ? cfg.NestOpenCustomPath : name;
        }
        var match = Options.FirstOrDefault(o => o.Key == cfg.NestOpenTarget);
        // An unknown key yields a default tuple with a null Label, so the first option's label is
        // used.
        return match.Label ?? Options[0].Label;
    }

    public static string Resolve(ZenithConfig cfg)
    {
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Any other key, last included, takes the first of the five most recent folders that still
        // exists.
        string? path = cfg.NestOpenTarget switch
        {
            "home" => user,
            "desktop" => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            "downloads" => Path.Combine(user, "Downloads"),
            "documents" => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "custom" => cfg.NestOpenCustomPath,
            _ => RecentFolders.GetRecents(5).Select(r => r.Path).FirstOrDefault(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
        };

        try
        {
            // The chosen path must exist; otherwise the user profile folder is returned.
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                return path;
        }
        catch { }

        // 「上次打开的位置」没有记录时，回落到用户文件夹
        return user;
    }
}
