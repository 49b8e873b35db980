using System;
using System.Collections.Generic;
using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>
/// One entry of the Pallet context menu. A separator is an item with
/// <see cref="IsSeparator"/>.
/// </summary>
internal sealed class GeniusMenuItem
{
    /// <summary>
    /// Defaults to empty rather than null, so renderers can measure text without null checks.
    /// </summary>
    public string Text { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary>Icon name for the entry; empty = no named icon.</summary>
    public string Icon { get; set; } = "";
    /// <summary>Ready-made icon image; counts as an icon alongside <see cref="Icon"/>.</summary>
    public Image? IconImage { get; set; }
    /// <summary>
    /// Null means the entry shows no hint.
    /// </summary>
    public string? Hint { get; set; }
    public bool Checked { get; set; }
    /// <summary>Destructive entry.</summary>
    public bool Danger { get; set; }
    /// <summary>Segmented options rendered as a compact button group.</summary>
    public List<GeniusMenuSegment>? Segments { get; set; }
    /// <summary>Submenu items, built on demand. Null = flat row.</summary>
    public Func<List<GeniusMenuItem>>? Children { get; set; }

    /// <summary>
    /// A non-null factory makes a submenu even if it later returns an empty list.
    /// </summary>
    public bool HasChildren => Children != null;
    /// <summary>
    /// An empty segment list counts as none, so the row renders flat.
    /// </summary>
    public bool HasSegments => Segments is { Count: > 0 };
    public bool HasIcon => !string.IsNullOrEmpty(Icon) || IconImage != null;
    public Action? OnClick { get; set; }
    /// <summary>
    /// Only the Separator and Header factories can set these flags.
    /// </summary>
    public bool IsSeparator { get; private set; }
    /// <summary>Section label, not clickable.</summary>
    public bool IsHeader { get; private set; }

    /// <summary>
    /// Used with an initializer for entries that need more than text, icon and click.
    /// </summary>
    public GeniusMenuItem() { }
    public GeniusMenuItem(string text, string icon, Action? onClick = null)
    {
        Text = text;
        Icon = icon;
        OnClick = onClick;
    }

    /// <summary>Divider row.</summary>
    public static GeniusMenuItem Separator() => new() { IsSeparator = true };
    /// <summary>Section label, not clickable.</summary>
    public static GeniusMenuItem Header(string text) => new() { Text = text, IsHeader = true, Enabled = false };
}

/// <summary>One option of a segmented menu row.</summary>
internal sealed class GeniusMenuSegment(string label, bool selected, Action onClick)
{
    /// <summary>
    /// Settable, so the selection mark can be moved to another segment without rebuilding the row.
    /// </summary>
    public string Label { get; set; } = label;
    public bool Selected { get; set; } = selected;
    public Action OnClick { get; set; } = onClick;
}
