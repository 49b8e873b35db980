/*
 * These types hold a disk-usage report: NovaReport keeps drive totals, per-category lists of
 * NovaEntry items and NovaSegment chart slices. Its byte totals are recomputed from those lists on
 * every read.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text.Json;

namespace VelteRix.Prototype.Services;

internal sealed class NovaEntry
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long Bytes { get; set; }
    public long Files { get; set; }
    public NovaKind Kind { get; set; }
    public string Icon { get; set; } = "folder";
    public string Hint { get; set; } = "";
    public string Effect { get; set; } = "";
    public string Action { get; set; } = "";
    public string Group { get; set; } = "";
    public string? Blocked { get; set; }
    public bool NeedsAdmin { get; set; }
    public string MovedTo { get; set; } = "";
    public bool Recommended { get; set; }
    public bool Checked { get; set; }
    public List<string> CleanPaths { get; set; } = [];
    public TimeSpan KeepRecent { get; set; }
    public DateTime LastWrite { get; set; }
    public bool SizeUnknown { get; set; }
    public bool HasVirtualDisk { get; set; }
}

internal sealed class NovaSegment
{
    public string Name { get; init; } = "";
    public long Bytes { get; set; }
    public Color Color { get; init; }
    public bool Estimated { get; init; }
}

internal sealed class NovaReport
{
    public string Drive { get; init; } = "C";
    public bool IsSystemDrive { get; init; }
    public long Total { get; set; }
    public long Free { get; set; }
    /// <summary>
    /// Used is clamped to zero, so Free greater than Total gives 0 rather than a negative value.
    /// </summary>
    public long Used => Math.Max(0, Total - Free);
    public List<NovaEntry> Clean { get; } = [];
    public List<NovaEntry> Move { get; } = [];
    public List<NovaEntry> System { get; } = [];
    public List<NovaEntry> BigFiles { get; } = [];
    public List<NovaEntry> Top { get; } = [];
    public List<NovaSegment> Segments { get; } = [];
    public TimeSpan Took { get; set; }
    /// <summary>
    /// At takes the local time when the report is constructed unless it is set later.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    /// <summary>
    /// Entries flagged SizeUnknown are left out, so their Bytes never inflate the total.
    /// </summary>
    public long CleanBytes => Clean.Where(e => !e.SizeUnknown).Sum(e => e.Bytes);
    /// <summary>
    /// Only entries whose Kind is Move count, even though the Move list may hold other kinds.
    /// </summary>
    public long MoveBytes => Move.Where(e => e.Kind == NovaKind.Move).Sum(e => e.Bytes);
    /// <summary>
    /// Only entries whose Action is "hibernate" or "system-cleanup" are summed; other System
    /// entries add nothing.
    /// </summary>
    public long SystemBytes => System.Where(e => e.Action is "hibernate" or "system-cleanup").Sum(e => e.Bytes);
}
