/*
 * Reads, writes and deletes a single string value under the current user's Run key. The value
 * holds the quoted path of the running executable.
 */
using Microsoft.Win32;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 开机自动启动：当前用户 Run 键下的一项登记（HKCU\Software\Microsoft\Windows\CurrentVersion\Run）。
/// </summary>
public static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "PrireNorDesktop";

    /// <summary>
    /// Quoted so that a path containing spaces stays one command.
    /// </summary>
    private static string CurrentCommand => "\"" + Application.ExecutablePath + "\"";

    public static bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Any non-empty string counts as enabled, even one that names a different path.
        return key?.GetValue(ValueName) is string s && s.Length > 0;
    }

    public static void EnableStartup() => SetStartup(true);

    public static void DisableStartup() => SetStartup(false);

    public static void SetStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (key == null) return;
        // CreateSubKey opens the key for writing or creates it. On disable, DeleteValue with false
        // does not throw if the value is already gone.
        if (enabled) key.SetValue(ValueName, CurrentCommand, RegistryValueKind.String);
        else key.DeleteValue(ValueName, false);
    }

    /// <summary>已登记自启、但程序换了位置时，把登记改成当前路径；返回一行启动日志。</summary>
    public static string EnsureRegisteredPathIsCurrent()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (key?.GetValue(ValueName) is not string registered || registered.Length == 0)
            return "Startup: 未登记开机自启";
        // Compared without regard to case, so a path that differs only in letter case is left
        // alone and only a real change is rewritten.
        if (string.Equals(registered, CurrentCommand, StringComparison.OrdinalIgnoreCase))
            return "Startup: 自启登记路径一致 " + registered;
        key.SetValue(ValueName, CurrentCommand, RegistryValueKind.String);
        return $"Startup: 自启登记路径已更新 {registered} → {CurrentCommand}";
    }
}
