/*
 * Holds a folder path and when it was last opened, defaulting to creation time.
 */
using System;

namespace VelteRix.Prototype.Services.Files;

public sealed class RecentFolderItem
{
    public string Path { get; set; } = "";
    public DateTime LastOpened { get; set; } = DateTime.Now;
}
