namespace VelteRix.Prototype.UI.NoticeIsland;

/// <summary>通知的性质：Auto 由 NoticeKinds.Resolve 推断；Success/Progress 绿，Info 黄，Error 红。</summary>
public enum NoticeKind
{
    Auto,
    Info,
    Success,
    Error,
    Progress
}
