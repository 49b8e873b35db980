/*
 * Saves the open tab paths and the active tab index as indented JSON in the config directory's
 * files folder, and reads them back on load. Both methods swallow every exception. A missing,
 * unreadable or empty session falls back to a single tab at the configured open location.
 */
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Files;

public sealed class FileSessionModel
{
    public List<string> TabPaths { get; set; } = new();
    public int ActiveTabIndex { get; set; }
}

public static class FileSessionStore
{
    private static string GetFilePath()
    {
        // Creates the folder on demand so the write in SaveSession cannot fail because the
        // directory is missing.
        var baseDir = Path.Combine(ConfigurationService.ConfigDir, "files");
        if (!Directory.Exists(baseDir))
        {
            Directory.CreateDirectory(baseDir);
        }
        return Path.Combine(baseDir, "session.json");
    }

    public static void SaveSession(IEnumerable<string> paths, int activeIndex)
    {
        try
        {
            // Blank paths are dropped and a negative index is clamped to 0, but the index is not
            // re-based after filtering: paths [a, "", b] with index 2 store [a, b] and 2.
            var model = new FileSessionModel
            {
                TabPaths = paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToList(),
                ActiveTabIndex = Math.Max(0, activeIndex)
            };
            
            var filePath = GetFilePath();
            var json = JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, json);
        }
        catch (Exception) { }
    }

    public static FileSessionModel LoadSession()
    {
        try
        {
            var filePath = GetFilePath();
            if (File.Exists(filePath))
            {
                var json = File.ReadAllText(filePath);
                var model = JsonSerializer.Deserialize<FileSessionModel>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (model != null && model.TabPaths != null && model.TabPaths.Count > 0)
                {
                    return model;
                }
            }
        }
        catch (Exception) { }

        // 默认回退到「打开:」设定的位置
        return new FileSessionModel
        {
            TabPaths = new List<string> { NestOpenPlaces.Resolve(ConfigurationService.CurrentConfig) },
            ActiveTabIndex = 0
        };
    }
}
