/*
 * Keeps the agent notification settings in one lazily loaded object for the whole process, backed
 * by agent_settings.json in the config directory. The first read of D loads the file under the
 * lock and falls back to defaults when the file is missing or unreadable. Later reads reuse that
 * same instance. Setters only change memory, so callers must call Save to write the JSON back.
 */
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>首页提醒的几个开关和柜子几个应用的 UIA 开关。</summary>
internal static class AgentSettings
{
    /// <summary>
    /// Guards the lazy load, the list edits, the snapshot reads and serialization, so list changes
    /// never overlap with Save.
    /// </summary>
    private static readonly object _lk = new();
    private static Data? _d;
    private static string FilePath => Path.Combine(ConfigurationService.ConfigDir, "agent_settings.json");

    private sealed class Data
    {
        public bool Enabled { get; set; } = true;
        public List<string> Muted { get; set; } = [];
        public List<string> UiaApps { get; set; } = [];
        /// <summary>
        /// These defaults apply only when the JSON has no StopNames property; a saved list replaces
        /// them rather than adding to them.
        /// </summary>
        public List<string> StopNames { get; set; } = ["停止", "Stop", "取消", "Cancel", "中止", "Interrupt"];
        public long LastHookUtcTicks { get; set; }   // 上次收到 Claude Code 钩子的时间，进程外可读
    }

    private static Data D
    {
        get
        {
            lock (_lk)
            {
                if (_d is not null) return _d;
                // Any read or parse error is swallowed; a file holding JSON null also leaves _d
                // null, so the next line falls back to defaults.
                try { if (File.Exists(FilePath)) _d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)); } catch { }
                return _d ??= new Data();
            }
        }
    }

    public static bool Enabled { get => D.Enabled; set => D.Enabled = value; }

    public static bool IsMuted(string app) => D.Muted.Contains(app);
    public static void SetMuted(string app, bool muted)
    {
        lock (_lk)
        {
            // Removing before adding means repeated calls with true do not add duplicate entries.
            D.Muted.Remove(app);
            if (muted) D.Muted.Add(app);
        }
    }

    public static bool UiaOn(string app) => D.UiaApps.Contains(app);
    public static void SetUia(string app, bool on)
    {
        lock (_lk)
        {
            D.UiaApps.Remove(app);
            if (on) D.UiaApps.Add(app);
        }
    }
    public static string[] UiaApps { get { lock (_lk) return D.UiaApps.ToArray(); } }
    /// <summary>
    /// Returns a filtered copy, so empty names are dropped and callers cannot change the stored
    /// list.
    /// </summary>
    public static string[] StopNames { get { lock (_lk) return [.. D.StopNames.Where(s => s.Length > 0)]; } }

    /// <summary>null=没收到过，非 null=上次收到的本地时间。</summary>
    public static DateTime? LastHook => D.LastHookUtcTicks > 0 ? new DateTime(D.LastHookUtcTicks, DateTimeKind.Utc).ToLocalTime() : null;
    /// <summary>
    /// Stored as UTC ticks and turned back into local time by LastHook; zero ticks means no hook
    /// was ever recorded.
    /// </summary>
    public static void SetLastHook(DateTime local) => D.LastHookUtcTicks = local.ToUniversalTime().Ticks;
    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(ConfigurationService.ConfigDir);
            string json;
            // Only serialization runs under the lock; the write itself is outside it, and any IO
            // failure is silently ignored.
            lock (_lk) json = JsonSerializer.Serialize(D, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }
}
