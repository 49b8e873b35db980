/*
 * One saved favorite: a path plus its user-facing label, color, group and sort order, with open
 * statistics. DisplayName turns these into the text shown in the list.
 */
using System;
using System.Text.Json.Serialization;

namespace VelteRix.Prototype.Services.Files;

/// <summary>收藏清单（<see cref="FavList"/>）里的一条：路径、显示名、颜色、分组与排序，以及打开记录。</summary>
public sealed class FavItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Path { get; set; } = "";
    /// <summary>用户起的名字；空 = 用路径最后一段。</summary>
    public string? Label { get; set; }
    public string? Color { get; set; }
    public string Group { get; set; } = "常用";
    public int Order { get; set; }
    public DateTime Added { get; set; } = DateTime.Now;
    public DateTime? LastOpened { get; set; }
    public int OpenCount { get; set; }

    /// <summary>列表上显示的名字：有标签用标签，否则取路径末段（盘符根就用整段路径）。</summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Label)) return Label!;
            // Trailing separators are trimmed first, so "D:\Work\" yields "Work". For a drive root
            // "C:\", the trimmed "C:" has no file name, so the full path is shown instead.
            var name = System.IO.Path.GetFileName((Path ?? "").TrimEnd('\\', '/'));
            return string.IsNullOrEmpty(name) ? Path ?? "" : name;
        }
    }
}
