namespace VelteRix.Prototype;

/// <summary>
/// 进程间通道的单实例保证：本进程持有一个会话内命名互斥体，重复调用只建一次。
/// 返回 false 表示同一会话里已有别的进程持有它。
/// </summary>
internal static class IpcService
{
    private const string MutexName = "Local\\ZenithWorkspace.Ipc";
    private static Mutex? _mutex;

    public static bool EnsureSingleInstance()
    {
        if (_mutex != null) return true;
        var m = new Mutex(true, MutexName, out bool created);
        if (!created) { m.Dispose(); return false; }
        _mutex = m;
        return true;
    }
}
