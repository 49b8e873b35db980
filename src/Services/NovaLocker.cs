/*
 * Describes one process holding a file open. ProcHolders fills it from /proc and leaves
 * StartTimeUtc at its default value.
 */
namespace VelteRix.Prototype.Services;

/// <summary>正在使用某个文件 / 文件夹的程序（由 NovaLocks 查出）。</summary>
internal sealed class NovaLocker
{
    public int Pid { get; set; }
    public DateTime StartTimeUtc { get; set; }
    public string Name { get; set; } = "";
    public string ExePath { get; set; } = "";
    /// <summary>本软件自己、服务、资源管理器、关键系统进程：不能让用户去关。</summary>
    public bool CannotClose { get; set; }
}
