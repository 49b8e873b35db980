namespace VelteRix.Prototype.UI.Nest;

/// <summary>顶部灵动岛（TopPill）当前的形态。</summary>
public enum PillMode
{
    Idle,
    Thin,
    Near,
    NearPress,
    Compact,
    Status,
    Card,
    /// <summary>
    /// In this mode, a left click that hits no card action or bubble goes to
    /// NestTopHandle.ToastClicked.
    /// </summary>
    Toast,
    Away,
    Background,
    Ai,
    AiCard,
    AiRest,
    Im,
    ImMini,
    ImRest,
    CodeBig,
    CodeMini,
    CodeRest,
    Tray,
    /// <summary>
    /// In this mode, the wheel scrolls the tray list locally instead of going to NestTopHandle.
    /// </summary>
    TrayCard,
    TrayRest,
    TodoRest,
    Next,
    Countdown,
    DropZone,
    DropHint
}

/// <summary>灵动岛轮播页的种类。</summary>
public enum SlideKind
{
    Todo,
    Next,
    Countdown,
    Ai,
    Im,
    Code,
    Code2,
    Tray,
    Mail,
    Summary,
    Background
}

/// <summary>灵动岛条目左侧的引导图标。</summary>
public enum Lead
{
    None,
    Ring,
    Clock,
    Calendar,
    Check,
    Mail,
    App,
    Tray,
    Thumb
}

/// <summary>灵动岛待办卡片的状态：常态、稍后提醒、已完成。</summary>
public enum CardState
{
    Normal,
    Snooze,
    Done
}
