using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services;

/// <summary>本地桌面洞察的结果：要跟进的事、可以清理的建议。</summary>
public sealed class DesktopInsight
{
    public List<string> KeyActionItems { get; } = new();
    public List<string> CleanupRecommendations { get; } = new();
}

/// <summary>
/// 本地 AI 桌面洞察：不联网，只看本机——桌面上的文件（最近在改的、放久了的、安装包、重复副本、大文件）
/// 和首页里没做完的待办，整理成「要跟进」与「可清理」两张清单。
/// </summary>
public static class LocalAiAssistant
{
    /// <summary>
    /// Tested against the name without its extension and anchored at the end: "报告 (2)" and "报告 -
    /// 副本" match, while "2023报告" does not, because the digits must sit in brackets at the very end.
    /// </summary>
    private static readonly Regex CopySuffix = new(@"\s*(\(\d+\)|（\d+）|- 副本|- Copy|副本)$", RegexOptions.IgnoreCase);

    public static Task<DesktopInsight> AnalyzeDesktopAsync() => Task.Run(() =>
    {
        var result = new DesktopInsight();
        // One timestamp serves the whole pass, so every age and due-date test compares against the
        // same moment.
        var now = DateTime.Now;

        // 待办：先过期的，再有日期的，最后没日期的
        var todos = WorkspaceManager.Current?.Config.Tiles
            .Where(t => t.Type == TileType.TodoBox)
            .SelectMany(t => t.Items)
            .Where(i => !i.IsCompleted && string.IsNullOrEmpty(i.FilePath) && !string.IsNullOrWhiteSpace(i.Title))
            .OrderBy(i => i.DueDate ?? DateTime.MaxValue)
            .ToList() ?? new List<TileCustomItem>();
        // Only the first five items after sorting are shown; an undated item sorts as
        // DateTime.MaxValue, so it lands after every dated one.
        foreach (var t in todos.Take(5))
        {
            // Compares dates only. With today 3月10日, a due date of 3月8日 gives （已过期）, 3月10日 at any
            // hour gives （今天）, and 3月12日 gives （3月12日）. No due date adds nothing.
            string when = t.DueDate is { } d ? (d.Date < now.Date ? "（已过期）" : d.Date == now.Date ? "（今天）" : $"（{d:M月d日}）") : "";
            result.KeyActionItems.Add("待办：" + t.Title + when);
        }

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        List<FileInfo> files;
        // Only top-level files are listed, not subfolders. Any failure while listing leaves an
        // empty list, so the rest of the analysis still runs.
        try { files = Directory.Exists(desktop) ? new DirectoryInfo(desktop).GetFiles().Where(f => (f.Attributes & FileAttributes.Hidden) == 0 && !f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)).ToList() : new List<FileInfo>(); }
        catch { files = new List<FileInfo>(); }

        // 最近三天改过的文档：大概率是手头的活
        foreach (var f in files.Where(f => CategoryHelper.DocumentExts.Contains(f.Extension) && (now - f.LastWriteTime).TotalDays <= 3)
                               .OrderByDescending(f => f.LastWriteTime).Take(3))
            result.KeyActionItems.Add($"继续处理：{f.Name}（{f.LastWriteTime:M月d日 HH:mm} 改过）");

        // The count covers all installers, but only the first three names are shown.
        var installers = files.Where(f => f.Extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".msi", StringComparison.OrdinalIgnoreCase)).ToList();
        if (installers.Count > 0)
            result.CleanupRecommendations.Add($"桌面上有 {installers.Count} 个安装包（{string.Join("、", installers.Take(3).Select(f => f.Name))}），装好后可以删掉");

        var copies = files.Where(f => CopySuffix.IsMatch(Path.GetFileNameWithoutExtension(f.Name))).ToList();
        if (copies.Count > 0)
            result.CleanupRecommendations.Add($"有 {copies.Count} 个像是重复的副本（{string.Join("、", copies.Take(3).Select(f => f.Name))}）");

        // Counts files older than 30 days by last write time, leaving out extensions in
        // ProgramExts and .url shortcuts.
        var stale = files.Where(f => (now - f.LastWriteTime).TotalDays > 30 && !CategoryHelper.ProgramExts.Contains(f.Extension) && !f.Extension.Equals(".url", StringComparison.OrdinalIgnoreCase)).ToList();
        if (stale.Count > 0)
            result.CleanupRecommendations.Add($"{stale.Count} 个文件一个多月没动过，可以整理进收纳盒或归档");

        // 500L << 20 is 524,288,000 bytes. The list is sorted largest first, so big[0] names the
        // biggest file. The total is divided by 2^30, so files of 600 MiB and 1 GiB print as 1.6
        // GB.
        var big = files.Where(f => f.Length >= 500L << 20).OrderByDescending(f => f.Length).ToList();
        if (big.Count > 0)
            result.CleanupRecommendations.Add($"大文件 {big.Count} 个，共 {big.Sum(f => f.Length) / (double)(1L << 30):0.0} GB（最大：{big[0].Name}）");

        var archives = files.Where(f => CategoryHelper.ArchiveExts.Contains(f.Extension)).ToList();
        if (archives.Count > 0)
            result.CleanupRecommendations.Add($"{archives.Count} 个压缩包，解压过的可以删掉原包");

        // These fallback lines keep both lists non-empty for the caller.
        if (result.KeyActionItems.Count == 0) result.KeyActionItems.Add("手头没有待办，桌面上也没有最近在改的文档");
        if (result.CleanupRecommendations.Count == 0) result.CleanupRecommendations.Add($"桌面很整洁（{files.Count} 个文件），暂时不用清理");
        return result;
    });
}
