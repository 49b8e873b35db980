using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>盒子条目：普通格子的自定义项（Custom）或文件夹传送门扫描出的文件/目录（Path）。</summary>
internal readonly record struct NestItem(string Title, string? Path, bool IsDir, TileCustomItem? Custom);
