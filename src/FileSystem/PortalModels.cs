/*
 * Immutable records: one file-system entry with preformatted size and time text, and one
 * breadcrumb path segment.
 */
namespace VelteRix.Prototype.FileSystem;

public record PortalItem(
    string FullPath,
    string Name,
    bool IsDirectory,
    string Extension,
    long SizeBytes,
    DateTime LastModified,
    string FormattedSize,
    string FormattedTime);

public record BreadcrumbSegment(
    string Title,
    string FullPath,
    bool IsCurrent);
