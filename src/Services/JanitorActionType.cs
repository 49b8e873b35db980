namespace VelteRix.Prototype.Services;

/// <summary>整理规则命中后的动作（JanitorRule.Action，按数值存盘）。</summary>
public enum JanitorActionType
{
    MoveToTileBox,
    MoveToArchive,
    SendToRecycleBin,
    Protect
}

/// <summary>桌面整理模式（JanitorConfig.OrganizeMode）。</summary>
public enum JanitorOrganizeMode
{
    /// <summary>全部收进一个收纳盒。</summary>
    SingleBox,
    /// <summary>按类型分到各收纳盒。</summary>
    ByCategory,
    /// <summary>旧版：只处理闲置满 N 天的文件（加载时迁回 SingleBox）。</summary>
    AgingOnly,
    /// <summary>设置页里「统一收纳」的叫法，与 SingleBox 同一个模式。</summary>
    Unified = SingleBox
}
