/*
 * The four file operations an undo record can reverse.
 */
namespace VelteRix.Prototype.Services.Files;

/// <summary>可撤销的文件操作种类（UndoRecord.Kind）。</summary>
public enum UndoKind
{
    Create,
    Rename,
    Move,
    Delete
}
