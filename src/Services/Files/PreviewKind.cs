/*
 * Maps file extensions to preview categories through a case-insensitive table built once, and
 * turns a category into the kind string the web preview page expects. IsOpenable decides which
 * paths may enter the preview at all.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VelteRix.Prototype.Services.Files;

/// <summary>
/// 按扩展名把文件分到预览的几类（图片 / 文本 / Markdown / 代码 / 表格文本 / PDF / 视频 / 音频），
/// 以及网页预览壳认的 kind 名。
/// </summary>
internal static class PreviewKind
{
    internal enum Kind { None, Image, Markdown, Text, Code, Csv, Pdf, Video, Audio }

    /// <summary>
    /// Built once at type initialization; the keys include the leading dot, e.g. ".md".
    /// </summary>
    private static readonly Dictionary<string, Kind> ByExt = Build();

    private static Dictionary<string, Kind> Build()
    {
        // Case-insensitive, so "a.PDF" and "a.pdf" both resolve to Pdf.
        var d = new Dictionary<string, Kind>(StringComparer.OrdinalIgnoreCase);
        // Using assignment instead of Add means an extension listed twice keeps the category of
        // its later listing rather than throwing.
        void Add(Kind k, params string[] exts) { foreach (var e in exts) d["." + e] = k; }
        Add(Kind.Image, "jpg", "jpeg", "jfif", "png", "gif", "bmp", "webp", "tif", "tiff", "ico", "heic", "heif", "avif",
            "cr2", "cr3", "nef", "arw", "dng", "orf", "rw2", "raf");
        Add(Kind.Markdown, "md", "markdown", "mdown");
        Add(Kind.Text, "txt", "log", "ini", "cfg", "conf", "nfo", "srt", "ass", "lrc", "env", "gitignore", "editorconfig");
        Add(Kind.Code, "cs", "js", "ts", "tsx", "jsx", "json", "xml", "xaml", "html", "htm", "css", "scss", "less", "py", "java",
            "c", "h", "cpp", "hpp", "cc", "go", "rs", "rb", "php", "sh", "ps1", "bat", "cmd", "sql", "yaml", "yml", "toml",
            "kt", "swift", "lua", "vue", "csproj", "sln", "props", "targets", "config", "gradle", "dart", "r", "m");
        Add(Kind.Csv, "csv", "tsv");
        Add(Kind.Pdf, "pdf");
        Add(Kind.Video, "mp4", "m4v", "mov", "webm", "mkv", "avi", "wmv", "flv", "3gp", "ts2");
        Add(Kind.Audio, "mp3", "wav", "flac", "m4a", "aac", "ogg", "opus", "wma");
        return d;
    }

    /// <summary>这个文件属于哪一类；认不出的是 None（只出信息卡）。</summary>
    public static Kind Of(string path)
    {
        if (string.IsNullOrEmpty(path)) return Kind.None;
        string ext = Path.GetExtension(path);
        // 没有扩展名的点文件（.gitignore）按整个名字当扩展名认。
        if (string.IsNullOrEmpty(ext)) ext = Path.GetFileName(path).StartsWith(".") ? Path.GetFileName(path) : "";
        // Anything not in the table, such as "x.bin" or a bare "Makefile" whose extension is
        // empty, falls back to None.
        return ByExt.TryGetValue(ext, out var k) ? k : Kind.None;
    }

    /// <summary>网页预览壳（viewer.html）的 kind：文本类按类细分，其余给 pdf / video / audio。</summary>
    public static string WebKind(Kind kind, string path) => kind switch
    {
        Kind.Markdown => "markdown",
        Kind.Code => "code",
        Kind.Csv => string.Equals(Path.GetExtension(path), ".tsv", StringComparison.OrdinalIgnoreCase) ? "tsv" : "csv",
        Kind.Pdf => "pdf",
        Kind.Video => "video",
        Kind.Audio => "audio",
        _ => "text",
    };

    /// <summary>空格预览能打开的：存在的文件（文件夹不进预览，进去就是导航）。</summary>
    public static bool IsOpenable(string path)
    {
        // File.Exists is false for directories and missing paths, so folders are excluded; any
        // exception also yields false.
        try { return !string.IsNullOrEmpty(path) && File.Exists(path); }
        catch { return false; }
    }
}
