/*
 * Keeps one master AI usage switch and three per-service switches in a JSON file in the config
 * directory. The file is read lazily on first property access and cached in a static field.
 * Setters change only the cached copy. Save writes it back and then calls
 * AiQuotaService.RefreshNow.
 */
namespace VelteRix.Prototype.Services;

using System.Text.Json;
using VelteRix.Prototype.Storage;

/// <summary>
/// AI 用量总开关 + 各服务开关。本地读写，默认全开。
/// </summary>
internal static class AiQuotaSettings
{
    private sealed class Data
    {
        public bool Enabled { get; set; } = true;
        public bool Claude { get; set; } = true;
        public bool ChatGpt { get; set; } = true;
        public bool DeepSeek { get; set; } = true;
    }
    private static Data? _d;
    private static string FilePath => Path.Combine(ConfigurationService.ConfigDir, "ai_quota.json");
    /// <summary>
    /// Loads on first access and reuses the cached instance afterwards, so later edits to the file
    /// are not picked up.
    /// </summary>
    private static Data D => _d ?? (_d = Load());
    private static Data Load()
    {
        // A missing file, unreadable JSON or a JSON null document all give the defaults, with
        // every switch true.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new(); }
        catch { /* 忽略 */ }
        return new Data();
    }
    public static bool Enabled { get => D.Enabled; set => D.Enabled = value; }
    public static bool Claude { get => D.Claude; set => D.Claude = value; }
    public static bool ChatGpt { get => D.ChatGpt; set => D.ChatGpt = value; }
    public static bool DeepSeek { get => D.DeepSeek; set => D.DeepSeek = value; }
    public static void Save()
    {
        // A failed write is swallowed, but the refresh still runs.
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(D)); } catch { /* 忽略 */ }
        AiQuotaService.RefreshNow();
    }
}
