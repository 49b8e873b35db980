/*
 * Sorts a search result into a category by its extension alone, while folders are decided by the
 * isDir flag instead. CategoryOf is the one place the decision is made, and Classify and
 * MatchesCategory both go through it. Adding an extension to one of the sets therefore changes the
 * filter and the badge together. The sets compare without regard to case and hold extensions with
 * their leading dot, matching what Path.GetExtension returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 快速搜索的分类：7 个分类药丸（全部 / 文档 / 目录 / 图片 / 程序 / 压缩包 / 影音），
/// 按扩展名给一条结果定分类、角标文字和角标颜色。
/// </summary>
public static class CategoryHelper
{
    /// <summary>分类药丸的顺序就是这里的顺序。</summary>
    public static readonly (SearchCategory cat, string name)[] AllCategories =
    {
        (SearchCategory.All, "全部"),
        (SearchCategory.Document, "文档"),
        (SearchCategory.Folder, "目录"),
        (SearchCategory.Image, "图片"),
        (SearchCategory.Program, "程序"),
        (SearchCategory.Archive, "压缩包"),
        (SearchCategory.Media, "影音"),
    };

    /// <summary>
    /// Folder and All have no set: Folder comes from isDir, and All is never returned.
    /// </summary>
    internal static readonly HashSet<string> DocumentExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".pdf", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".csv", ".md",
        ".odt", ".ods", ".odp", ".wps", ".et", ".dps", ".epub", ".xps", ".log", ".json", ".xml"
    };

    internal static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".svg", ".webp", ".heic", ".heif", ".tif", ".tiff", ".psd", ".raw"
    };

    internal static readonly HashSet<string> ProgramExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".lnk", ".bat", ".cmd", ".ps1", ".com", ".appx", ".msix", ".appref-ms"
    };

    internal static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".gz", ".tgz", ".bz2", ".xz", ".iso", ".cab", ".001", ".arj"
    };

    internal static readonly HashSet<string> MediaExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".3gp", ".webm", ".mp3", ".wav", ".flac", ".aac", ".m4a", ".ogg", ".wma"
    };

    /// <summary>一条结果属于哪个分类（不会返回 All）；认不出的文件归 null。</summary>
    public static SearchCategory? CategoryOf(string path, bool isDir)
    {
        // A directory is Folder whatever its name, so a folder called "x.zip" is never Archive.
        if (isDir) return SearchCategory.Folder;
        // A null path is treated as empty. A name with no extension yields an empty string, which
        // is in no set and so falls through to null.
        string ext = Path.GetExtension(path ?? "");
        // The first set that contains the extension wins. For example, "Report.PDF" gives ".PDF",
        // which matches the document set despite the case, and "a.tar.gz" is judged by ".gz" only,
        // giving Archive.
        if (DocumentExts.Contains(ext)) return SearchCategory.Document;
        if (ImageExts.Contains(ext)) return SearchCategory.Image;
        if (ProgramExts.Contains(ext)) return SearchCategory.Program;
        if (ArchiveExts.Contains(ext)) return SearchCategory.Archive;
        if (MediaExts.Contains(ext)) return SearchCategory.Media;
        return null;
    }

    /// <summary>分类名、角标文字、角标颜色。认不出的文件：「文件」、灰色。</summary>
    public static (string category, string badge, Color color) Classify(string path, bool isDir) => CategoryOf(path, isDir) switch
    {
        SearchCategory.Folder => ("目录", "目录", Color.FromArgb(241, 196, 15)),
        SearchCategory.Document => ("文档", "文档", Color.FromArgb(52, 152, 219)),
        SearchCategory.Image => ("图片", "图片", Color.FromArgb(155, 89, 182)),
        SearchCategory.Program => ("程序", "程序", Color.FromArgb(0, 220, 160)),
        SearchCategory.Archive => ("压缩包", "压缩", Color.FromArgb(230, 126, 34)),
        SearchCategory.Media => ("影音", "影音", Color.FromArgb(231, 76, 60)),
        _ => ("文件", "文件", Color.FromArgb(127, 140, 141)),
    };

    /// <summary>All 什么都收；其它分类只收同类。</summary>
    public static bool MatchesCategory(string path, bool isDir, SearchCategory cat)
        => cat == SearchCategory.All || CategoryOf(path, isDir) == cat;
}
