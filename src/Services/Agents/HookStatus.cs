namespace VelteRix.Prototype.Services.Agents;

/// <summary>接入状态（诊断 + 提示）。</summary>
internal sealed record HookStatus(bool Installed, int? Port, DateTime? LastEvent, int ListenPort, string? ListenError, bool GitBash);
