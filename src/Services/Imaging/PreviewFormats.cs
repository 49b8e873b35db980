/*
 * Classifies paths by extension, compared case-insensitively. It decides which files the viewer
 * can preview, which are camera RAW and handled through their embedded JPEG, and what short type
 * name to show. A path without an extension matches no set.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VelteRix.Prototype.Services.Imaging;
// HEIC/AVIF 由系统解码器；RAW 走内嵌 JPEG；其余格式 .NET 原生覆盖。
internal static class PreviewFormats
{
    private static readonly HashSet<string> Standard = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif",
        ".tif", ".tiff", ".ico", ".webp",
        ".heic", ".heif", ".avif",           // 走系统解码器
        ".jxr", ".wdp",                      // 内置 WIC JXR 解码器
    };

    private static readonly HashSet<string> Raw = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".srf", ".sr2",
        ".raf", ".orf", ".rw2", ".pef", ".dng", ".srw", ".3fr", ".iiq", ".x3f",
    };

    public static bool IsPreviewable(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var ext = Path.GetExtension(path);
        return Standard.Contains(ext) || Raw.Contains(ext);
    }

    public static bool IsRaw(string path) => Raw.Contains(Path.GetExtension(path));
    public static bool IsGif(string path) => string.Equals(Path.GetExtension(path), ".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// scan.tiff gives TIFF; a path without an extension gives an empty string.
    /// </summary>
    public static string ExtUpper(string path) => Path.GetExtension(path).TrimStart('.').ToUpperInvariant();

    // HUD 显示用种类名（纯展示）
    private static readonly HashSet<string> NeedsCodec = new(StringComparer.OrdinalIgnoreCase)
    { ".heic", ".heif", ".avif" };

    /// <summary>
    /// photo.heif gives HEIC, x.avif gives AVIF, a.nef gives RAW and b.png gives PNG.
    /// </summary>
    public static string CodecKind(string path)
    {
        var ext = Path.GetExtension(path);
        if (NeedsCodec.Contains(ext))
            return ext.Equals(".avif", StringComparison.OrdinalIgnoreCase) ? "AVIF" : "HEIC";
        if (Raw.Contains(ext)) return "RAW";
        return ext.TrimStart('.').ToUpperInvariant();
    }

    public static string? StoreProductId(string kind)
    {
        return null;
    }
}
