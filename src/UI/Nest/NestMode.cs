namespace VelteRix.Prototype.UI.Nest;

/// <summary>猫窝的打开方式：点开即收的弹出面板，或钉住常驻。</summary>
public enum NestMode
{
    Popover,
    Pinned
}

/// <summary>猫窝列表行的种类。</summary>
public enum RowKind
{
    Program,
    Folder,
    File,
    Box,
    Fav,
    SearchAll
}
