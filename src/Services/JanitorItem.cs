namespace VelteRix.Prototype.Services;

/// <summary>待整理的桌面条目：完整路径、名称、大小与剩余小时数。</summary>
public record JanitorItem(string FullPath, string Name, long SizeBytes, double RemainingHours);
