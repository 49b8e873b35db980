/*
 * Switches a per-user shell command override in the registry on or off to match the config flag.
 * Enable writes a marker value, then writes the command that starts the launcher next to the app
 * with an empty DelegateExecute. It skips the work when the launcher is missing or when the key
 * already exists without the marker. Disable deletes the whole key tree, but only when the marker
 * is present. Each outcome is appended to files_winE.log in the config directory, and exceptions
 * from either path end in that log instead of propagating.
 */
using System;
using System.IO;
using Microsoft.Win32;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 可逆的 Win+E 接管。做法：把
///   HKCU\Software\Classes\CLSID\{52205fd8-5dfb-447d-801a-d0b52f2e83e1}\shell\opennewwindow\command
/// 写成「启动 天才猫文件.exe」。
///
/// 只有功能开关打开时才写这个键；任何异常都吞掉（只记日志）。
/// </summary>
public static class WinEOverride
{
    /// <summary>
    /// The key lives under HKCU, so only the current user is affected.
    /// </summary>
    private const string KeyPath = @"Software\Classes\CLSID\{52205fd8-5dfb-447d-801a-d0b52f2e83e1}";
    private const string CommandPath = @"shell\opennewwindow\command";

    // 标记字段：只有我们创建的键才删除，绝不动用户/系统原有的 52205fd8。
    private const string OwnerValue = "TianCaiMaoOwner";

    public static string LauncherPath => Path.Combine(AppContext.BaseDirectory, "天才猫文件.exe");

    /// <summary>按功能开关启用或撤销接管。</summary>
    public static void Sync(ZenithConfig cfg)
    {
        try
        {
            // Both branches can be repeated: Enable rewrites the same values, and Disable returns
            // when the key is absent.
            if (cfg.FileManagerTakeOverWinE)
                Enable();
            else
                Disable();
        }
        catch (Exception ex) { Log("Sync failed: " + ex.Message); }
    }

    private static void Enable()
    {
        var launcher = LauncherPath;
        if (!File.Exists(launcher))
        {
            Log("Enable skipped, launcher not found: " + launcher);
            return;
        }

        using (var existing = Registry.CurrentUser.OpenSubKey(KeyPath, false))
        {
            // A key that carries our marker is rewritten, for example to pick up a new launcher
            // location.
            if (existing != null && !IsOurs(existing))
            {
                // 别人已经接管了，尊重现状，不抢
                Log("Enable skipped, key exists and was not written by us");
                return;
            }
        }

        // The marker is written before the command, so if the command write throws, Disable can
        // still recognise and remove the partial key.
        using (var k = Registry.CurrentUser.CreateSubKey(KeyPath, true)!)
            k.SetValue(OwnerValue, "1", RegistryValueKind.String);

        using (var k = Registry.CurrentUser.CreateSubKey(KeyPath + @"\" + CommandPath, true)!)
        {
            // The default value holds the quoted path so that paths with spaces still work.
            k.SetValue("", $"\"{launcher}\"", RegistryValueKind.String);
            k.SetValue("DelegateExecute", "", RegistryValueKind.String);
        }

        Log("Enabled: " + DescribeRegistry());
    }

    private static void Disable()
    {
        bool ours;
        using (var k = Registry.CurrentUser.OpenSubKey(KeyPath, false))
        {
            if (k == null) return;
            // The marker is read and the key handle closed before the tree is deleted.
            ours = IsOurs(k);
        }
        if (!ours) return;
        // This removes the CLSID key and everything below it. If the key vanished after the check,
        // nothing is thrown.
        Registry.CurrentUser.DeleteSubKeyTree(KeyPath, throwOnMissingSubKey: false);
        Log("Disabled: removed our key");
    }

    /// <summary>
    /// Only the string "1" counts. A DWORD 1 or any other string is treated as not ours.
    /// </summary>
    private static bool IsOurs(RegistryKey key) => key.GetValue(OwnerValue) as string == "1";

    /// <summary>描述当前注册表状态，启用后也写进日志。</summary>
    public static string DescribeRegistry()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(KeyPath, false);
            if (k == null) return "key=none";
            var owner = k.GetValue(OwnerValue) as string ?? "-";
            using var cmd = Registry.CurrentUser.OpenSubKey(KeyPath + @"\" + CommandPath, false);
            var command = cmd?.GetValue("") as string ?? "-";
            var names = cmd?.GetValueNames();
            // Checks whether the name exists rather than reading it, because the value is stored
            // as an empty string.
            var hasDelegate = names != null && Array.IndexOf(names, "DelegateExecute") >= 0;
            return $"key=yes marker={owner} command={command} delegate={hasDelegate}";
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    private static void Log(string message)
    {
        try
        {
            var dir = ConfigurationService.ConfigDir;
            Directory.CreateDirectory(dir);
            // Each line carries a millisecond local timestamp. Logging failures are swallowed so
            // callers never fail on them.
            File.AppendAllText(Path.Combine(dir, "files_winE.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch { }
    }
}
