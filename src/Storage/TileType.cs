namespace VelteRix.Prototype.Storage;

/// <summary>
/// 收纳盒类型。按数值存进 zenith_state.json（TileConfig.Type），只能在末尾追加。
/// 未写 Type 的配置（0）按普通图标收纳盒处理。
/// </summary>
public enum TileType
{
    IconBox,
    TodoBox,
    FolderPortal,
    FileFocus,
    ProjectWorkspace,
    PortalBox,
    TileBox,
    Launcher,
    Custom,
    Box,
    DefaultIcon,
    Collection,
    Cluster
}

/// <summary>收纳盒显示模式（TileConfig.ViewMode，按数值存盘；0 = 图标网格）。</summary>
public enum TileViewMode
{
    Grid,
    List,
    Icon,
    Rich,
    Gallery,
    Compact,
    DesktopGrid
}

/// <summary>收纳盒分类栏的类型筛选（TileConfig.CategoryFilter，0 = 全部）。</summary>
public enum TileCategoryFilter
{
    All,
    Programs,
    Documents,
    Folders,
    Images
}
