/*
 * Holds one undoable file action, its source and target paths, when it was recorded, and an
 * optional batch id.
 */
namespace VelteRix.Prototype.Services.Files;

public sealed class UndoRecord
{
    public UndoKind Kind { get; set; }
    public string SourcePath { get; set; } = "";
    public string TargetPath { get; set; } = "";
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string? BatchId { get; set; }
}
