/*
 * Immutable record holding one result's text, command string and colored badge.
 */
using System.Drawing;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// IsDirectFile is false unless a caller passes it.
    /// </summary>
    public record RunnerResult(
        string Title,
        string Subtitle,
        string ActionCmd,
        string BadgeText,
        Color BadgeColor,
        bool IsDirectFile = false
    );
}
