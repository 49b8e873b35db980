namespace VelteRix.Prototype.Services;

/// <summary>整理历史里记录的桌面决策动作（以名字存进 TidyHistoryService 的记录）。</summary>
public enum DesktopDecisionAction
{
    /// <summary>按规则把桌面文件送进收纳盒。</summary>
    BoxRoute
}
