/*
 * Holds one file-system item for list views; its core fields are fixed at construction, while the
 * icon index and type name stay settable for the loader to fill in. From builds an entry straight
 * from a FileSystemInfo and does that lookup itself.
 */
using System;
using System.IO;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 列表里的一项：文件或文件夹。目录加载、搜索结果、最近改动都产出它。
/// 图标序号和类型名由加载方顺手填上（-1 = 还没取）。
/// </summary>
public sealed class FileEntry
{
    public FileEntry(string fullPath, string name, long length, DateTime lastWriteTime, bool isDirectory, FileAttributes attributes)
    {
        // A null path or name becomes an empty string, so consumers never see null in these two
        // properties.
        FullPath = fullPath ?? "";
        Name = name ?? "";
        Length = length;
        LastWriteTime = lastWriteTime;
        IsDirectory = isDirectory;
        Attributes = attributes;
    }

    public string FullPath { get; }
    public string Name { get; }
    public long Length { get; }
    public DateTime LastWriteTime { get; }
    public bool IsDirectory { get; }
    public FileAttributes Attributes { get; }

    /// <summary>系统图标序号；-1 表示还没取。</summary>
    public int IconIndex { get; set; } = -1;

    /// <summary>Explorer 的类型名（「文本文档」「文件夹」……）。</summary>
    public string TypeName { get; set; } = "";

    /// <summary>按磁盘上的一项建条目（图标与类型名一起取好）。</summary>
    public static FileEntry From(FileSystemInfo info)
    {
        bool dir = (info.Attributes & FileAttributes.Directory) != 0;
        long len = 0;
        // Size is read only for files. If reading it throws, for example because the file vanished
        // after listing, the length stays 0.
        if (!dir && info is FileInfo fi) { try { len = fi.Length; } catch { } }
        var e = new FileEntry(info.FullName, info.Name, len, info.LastWriteTime, dir, info.Attributes);
        // A failed icon lookup leaves IconIndex at -1 and TypeName empty instead of failing the
        // whole entry.
        try
        {
            var (icon, type) = dir ? ShellIcons.GetFolderIconAndType() : ShellIcons.GetFileIconAndType(info.Name);
            e.IconIndex = icon;
            e.TypeName = type;
        }
        catch { }
        return e;
    }
}
