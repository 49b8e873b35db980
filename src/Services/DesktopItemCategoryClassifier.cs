/*
 * Maps a desktop tile item to one of six fixed category names by checking, in order, the directory
 * flag, shell namespace paths, a trailing separator and the file extension. Shortcuts with the
 * .lnk extension are decided by scanning the start of the shortcut file for web markers. Those
 * results are kept per path in a shared thread-safe cache. A second helper makes the same website
 * decision from an already known target path and argument string instead of file contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services;

public static class DesktopItemCategoryClassifier
{
    /// <summary>
    /// 预定义的标准分类列表，所有分类必须属于此列表
    /// </summary>
    public static readonly string[] StandardCategories = { "程序", "文件夹", "图片", "文档", "网站", "其他" };

    /// <summary>
    /// 判断分类是否是标准分类
    /// </summary>
    public static bool IsStandardCategory(string? category)
    {
        // Null, empty or whitespace input is rejected before the lookup, and the comparison
        // ignores letter case, so any other value must equal a list entry apart from case.
        return !string.IsNullOrWhiteSpace(category) &&
               Array.Exists(StandardCategories, c => c.Equals(category, StringComparison.OrdinalIgnoreCase));
    }

    public static string Classify(TileCustomItem item)
    {
        // The directory flag wins over the path, so a directory item is a folder even when its
        // path has an extension.
        if (item.IsDirectory)
        {
            return "文件夹";
        }

        var path = item.FilePath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            return "其他";
        }

        // Paths starting with shell::: or ::{ are shell namespace references rather than files, so
        // they count as programs before any extension parsing.
        if (path.StartsWith("shell:::", StringComparison.OrdinalIgnoreCase) ||
            path.StartsWith("::{", StringComparison.OrdinalIgnoreCase))
        {
            return "程序";
        }

        // A trailing separator marks a folder path; for example C:\Tools\ gives the folder
        // category even though IsDirectory was false.
        if (path.EndsWith(Path.DirectorySeparatorChar) ||
            path.EndsWith(Path.AltDirectorySeparatorChar))
        {
            return "文件夹";
        }

        // GetExtension returns the extension with its dot, or an empty string when there is none,
        // so a path like C:\bin\tool matches no set and ends as the other category.
        var ext = Path.GetExtension(path);

        if (ext.Equals(".url", StringComparison.OrdinalIgnoreCase))
        {
            return "网站";
        }

        // Only .lnk files cause a disk read, through IsWebsiteShortcut and its cache.
        if (ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            return IsWebsiteShortcut(path) ? "网站" : "程序";
        }

        // The three sets compare ignoring case, so photo.JPG matches .jpg; they share no entries,
        // so the order of these checks does not change the result.
        if (ImageExtensions.Contains(ext))
        {
            return "图片";
        }

        if (DocumentExtensions.Contains(ext))
        {
            return "文档";
        }

        if (ProgramExtensions.Contains(ext))
        {
            return "程序";
        }

        return "其他";
    }

    /// <summary>
    /// Entries carry the leading dot, the same form Path.GetExtension returns.
    /// </summary>
    private static readonly HashSet<string> DocumentExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".pdf", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".rtf", ".csv", ".md",
        ".odt", ".ods", ".odp", ".wps", ".et", ".dps", ".epub", ".mobi", ".xps", ".log"
    };

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".svg", ".webp", ".heic", ".heif", ".tif", ".tiff", ".raw"
    };

    private static readonly HashSet<string> ProgramExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".msix", ".appx", ".appxbundle", ".bat", ".cmd", ".ps1", ".com", ".scr", ".appref-ms"
    };

    /// <summary>
    /// 快捷方式目标文件的缓存，避免重复读取文件内容
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> ShortcutCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 判断 .lnk 快捷方式是否指向网站（通过检查文件内容，带缓存）
    /// </summary>
    public static bool IsWebsiteShortcut(string shortcutPath)
    {
        // Besides the .lnk paths Classify sends, this accepts .url as an immediate true and
        // rejects any other extension without touching the disk or the cache.
        if (string.IsNullOrWhiteSpace(shortcutPath))
            return false;

        // .url 文件直接判定为网站
        if (shortcutPath.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
            return true;

        // 仅处理 .lnk 文件
        if (!shortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
            return false;

        // 检查缓存
        if (ShortcutCache.TryGetValue(shortcutPath, out var cached))
            return cached;

        // Any failure while opening or reading leaves the result false, and that false is cached
        // like any other answer.
        var isWebsite = false;
        try
        {
            if (File.Exists(shortcutPath))
            {
                using var fileStream = new FileStream(shortcutPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // At most the first 4096 bytes are read, so markers later in the file are not
                // seen; an empty file gives a zero-length buffer, zero bytes read and false.
                var buffer = new byte[Math.Min(4096, (int)fileStream.Length)];
                var bytesRead = fileStream.Read(buffer, 0, buffer.Length);
                
                if (bytesRead > 0)
                {
                    var ascii = Encoding.ASCII.GetString(buffer, 0, bytesRead);
                    // The same bytes are decoded twice because text in the shortcut may be stored
                    // as single-byte or UTF-16 characters; UTF-16 text decoded as ASCII has a zero
                    // between letters and would not match.
                    var unicode = Encoding.Unicode.GetString(buffer, 0, bytesRead);
                    
                    if (ascii.Contains("http://", StringComparison.OrdinalIgnoreCase) || 
                        ascii.Contains("https://", StringComparison.OrdinalIgnoreCase) ||
                        ascii.Contains("--app=", StringComparison.OrdinalIgnoreCase) ||
                        ascii.Contains("chrome_proxy.exe", StringComparison.OrdinalIgnoreCase) ||
                        ascii.Contains("msedge_proxy.exe", StringComparison.OrdinalIgnoreCase) ||
                        unicode.Contains("http://", StringComparison.OrdinalIgnoreCase) || 
                        unicode.Contains("https://", StringComparison.OrdinalIgnoreCase) ||
                        unicode.Contains("--app=", StringComparison.OrdinalIgnoreCase) ||
                        unicode.Contains("chrome_proxy.exe", StringComparison.OrdinalIgnoreCase) ||
                        unicode.Contains("msedge_proxy.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        isWebsite = true;
                    }
                }
            }
        }
        catch
        {
            isWebsite = false;
        }

        // Stored after the scan, so two concurrent first calls for one path may both scan and the
        // last write stays; keys ignore case, so C:\A.lnk and c:\a.lnk share one entry.
        ShortcutCache[shortcutPath] = isWebsite;
        return isWebsite;
    }

    /// <summary>
    /// 判断 .lnk 快捷方式是否指向网站（基于目标路径和参数）
    /// </summary>
    public static bool IsWebsiteShortcutMetadata(string targetPath, string arguments)
    {
        // The file name is lowercased so it compares exactly with the lowercase proxy executable
        // names; a null target or arguments become empty strings and match nothing.
        var targetFileName = Path.GetFileName(targetPath ?? string.Empty).ToLowerInvariant();
        var args = arguments ?? string.Empty;

        // Unlike the file content scan, this also accepts --app-id= in the arguments.
        var hasWebsiteArgs = args.Contains("http://", StringComparison.OrdinalIgnoreCase) ||
                             args.Contains("https://", StringComparison.OrdinalIgnoreCase) ||
                             args.Contains("--app=", StringComparison.OrdinalIgnoreCase) ||
                             args.Contains("--app-id=", StringComparison.OrdinalIgnoreCase);

        var isProxyTarget = targetFileName == "chrome_proxy.exe" || targetFileName == "msedge_proxy.exe";

        return hasWebsiteArgs || isProxyTarget;
    }
}
