/*
 * A plain record for one large file found by a scan: it holds no logic, and every field is set by
 * the code that builds it.
 */
using System.Drawing;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 大文件雷达（巨鲸）里的一条：一个超过门槛的大文件，按扩展名分类；内容相同的副本共享 DuplicateGroup。
/// Bounds 是它在列表里的行位置（内容坐标），由窗口布局时写入。
/// </summary>
public class BigFileItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Extension { get; set; } = "";
    public long SizeBytes { get; set; }
    /// <summary>
    /// SizeMB, SizeGB and SizeFormatted are not computed from SizeBytes here, so whoever fills the
    /// item must set all four together.
    /// </summary>
    public double SizeMB { get; set; }
    public double SizeGB { get; set; }
    public string SizeFormatted { get; set; } = "";
    public DateTime LastModified { get; set; }
    public string Category { get; set; } = "OTHER";
    public string CategoryName { get; set; } = "";
    public Color CategoryColor { get; set; }
    public string Icon { get; set; } = "📄";
    public bool IsDuplicate { get; set; }
    public string DuplicateGroup { get; set; } = "";
    public Rectangle Bounds { get; set; }
}
