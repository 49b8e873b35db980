namespace VelteRix.Prototype.Services;

/// <summary>动作状态的种类。</summary>
internal enum StatusKind { Ok, Busy, Error, Info }

/// <summary>动作状态事件：种类、短字、完整说明。</summary>
internal sealed record StatusEvent(StatusKind Kind, string Text, string Sub);
