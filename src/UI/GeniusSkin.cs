/*
 * Immutable set of colours and text describing one named visual skin, looked up by its key.
 */
using System.Drawing;

namespace VelteRix.Prototype.UI;

internal sealed record GeniusSkin(
    string Key,
    string Name,
    string Description,
    Color Tint,
    Color Top,
    Color Bottom,
    Color BorderTop,
    Color BorderBottom,
    Color Glow,
    Color Accent,
    Color PreviewA,
    Color PreviewB);
