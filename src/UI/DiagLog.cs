/*
 * Appends timestamped UTF-8 lines to diag.log in the configuration directory, creating the
 * directory first. A lock serializes writers within this process, and every exception is swallowed
 * so the caller is not disturbed.
 */
using System.Text;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>诊断日志：一行一条追加到数据目录的 diag.log；写失败不打扰调用方。</summary>
internal static class DiagLog
{
    private static readonly object _lk = new();

    public static void Info(string message)
    {
        try
        {
            lock (_lk)
            {
                Directory.CreateDirectory(ConfigurationService.ConfigDir);
                File.AppendAllText(Path.Combine(ConfigurationService.ConfigDir, "diag.log"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { }
    }
}
