namespace VelteRix.Prototype.Services.Agents;

/// <summary>编码助手会话的状态：空闲、工作中、等你回复、已完成。</summary>
public enum AgentState
{
    Idle,
    Working,
    NeedsYou,
    Done
}
