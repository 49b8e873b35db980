/*
 * Flags naming which task fields a sync pushes, plus the three Feishu connection states.
 */
namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>外部待办需要同步的字段（可组合）。</summary>
[Flags]
public enum ExtField
{
    None = 0,
    Title = 1,
    Completed = 2,
    Due = 4
}

/// <summary>飞书账号的连接状态。</summary>
public enum FeishuState
{
    NotConnected,
    Connected,
    NeedReauth
}
