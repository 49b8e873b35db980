/*
 * Appends one timestamped line per message to fm.log under the local application data folder,
 * creating the folder first; every exception is swallowed, so a call never throws to its caller.
 */
namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 文件管理器诊断日志。
/// <para>
/// 写在 %LocalAppData%\ZenithWorkspace\files\fm.log，无条件追加，每条一行、带时间戳。
/// 和 <c>FilesPaintLog</c> 是两件事：那个要 <c>files_paint.on</c> 开关点亮（或测试启动）才写。
/// </para>
/// </summary>
internal static class FilesDiag
{
    private static readonly object _gate = new();

    internal static void Write(string message)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenithWorkspace", "files");
            Directory.CreateDirectory(dir);
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [2.48f] {message}{Environment.NewLine}";
            // The lock serialises appends from threads in this process so lines do not interleave.
            lock (_gate) File.AppendAllText(Path.Combine(dir, "fm.log"), line, System.Text.Encoding.UTF8);
        }
        catch { }
    }
}
