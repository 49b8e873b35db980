/*
 * Holds display data for one developer-tool entry: name, icon, status text and colour, version,
 * paths, storage size and summary, an action title and command, and a redirect flag. Every string
 * property starts non-null.
 */
using System.Drawing;

namespace VelteRix.Prototype.Services;

public class AiDevToolItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Icon { get; set; } = "⚡";
    public string Status { get; set; } = "待检测";
    public Color StatusColor { get; set; } = Color.FromArgb(16, 185, 129);
    public string Version { get; set; } = "--";
    public string MainPath { get; set; } = "";
    public string Details { get; set; } = "";
    public double StorageGB { get; set; } = 0;
    public string StoragePath { get; set; } = "";
    public string StorageSummary { get; set; } = "";
    /// <summary>
    /// Bounds has no initializer, so it is Rectangle.Empty until a caller assigns it.
    /// </summary>
    public Rectangle Bounds { get; set; }
    public string ActionTitle { get; set; } = "";
    public string ActionCommand { get; set; } = "";
    public bool CanRedirect { get; set; } = false;
}
