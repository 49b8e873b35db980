/*
 * Declares the preview modes and a plan record pairing a mode with an optional web file, info
 * rows, title and subtitle.
 */
namespace VelteRix.Prototype.Services.Files;

internal enum PreviewMode
{
    Empty,
    Folder,
    Stats,
    Image,
    Video,
    Web,
    Text,
    File,
    Info,
    None,
    Native
}

internal sealed record PreviewPlan(
    PreviewMode Mode,
    string? WebFile,
    string? WebKind,
    IReadOnlyList<KeyValuePair<string, string>>? Info,
    string? Title,
    string? Subtitle);
