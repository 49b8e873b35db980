/*
 * Plain record of a recent program: path, display name and last run time.
 */
namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// "最近常用"数据项：路径、名称与最近启动时间。
/// </summary>
internal sealed class RecentProgramItem
{
    public string Path { get; init; } = "";
    public string Name { get; init; } = "";
    public DateTime LastRun { get; init; }
}
