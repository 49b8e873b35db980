/*
 * Declares the four groups that sort entries in a space report.
 */
namespace VelteRix.Prototype.Services;

/// <summary>空间管家报告里一条的种类：可清理的缓存、可搬走的文件夹、已经搬走（可搬回）的、系统占用。</summary>
internal enum NovaKind
{
    Clean,
    Move,
    Moved,
    System,
}
