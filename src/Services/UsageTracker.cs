/*
 * Decides which file items in plain file boxes count as untouched for 30 days and moves their
 * records into an attic box. EnsureStarted must have stamped UsageTrackingSince before anything is
 * judged stale. MarkOpened stamps LastOpenedAt and clears the cached write time. IsStale takes the
 * latest of the start stamp, creation, open and disk-write times. MaybeSuggest asks about one
 * crowded box at most once per 30 days and hands off to MoveStaleToAttic, which moves records and
 * offers an undo. WriteCache and wm.Config are the shared state.
 */
using System.Collections.Concurrent;
using System.Linq;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 文件就地归档（主题盒子：旧物）。
/// 只用两个信号判定“没人碰过”：item.LastOpenedAt（应用内打开时打时间戳）与 Windows 自身的
/// 文件日期（createdAt / lastWriteUtc）。绝不碰 atime / 读取时间戳：Defender、索引器、任何
/// 扫描都会把它刷新，用它会让判断毫无意义。
/// 整条链路包在 try/catch 里：文件系统出任何问题都直接跳过，不打扰用户。
/// </summary>
public static class UsageTracker
{
    /// <summary>超过这么老不碰的文件才算进旧物（天）。</summary>
    public const int StaleDays = 30;

    /// <summary>一个小盒子起码要有这么多旧文件，才值得冒出「要不要归一归」的询问。</summary>
    private const int SuggestThreshold = 8;

    /// <summary>时段起算：第一次需要判定时盖上，之后不动。</summary>
    public static void EnsureStarted(WorkspaceManager wm)
    {
        // Only the first call stamps the start. Later calls keep it, so the 30-day window never
        // restarts.
        if (wm.Config.UsageTrackingSince == null)
        {
            wm.Config.UsageTrackingSince = DateTime.UtcNow;
            wm.SaveState();
        }
    }

    /// <summary>应用内打开了某个文件路径（无论它当前在哪个盒子）时调用。</summary>
    public static void MarkOpened(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var wm = WorkspaceManager.Current;
        if (wm == null) return;
        try
        {
            // Trailing separators are stripped on both sides and case is ignored, so "C:\a\"
            // matches "c:\A". Every matching item in every box is stamped, not only the first.
            var key = path.TrimEnd('\\', '/');
            bool any = false;
            foreach (var box in wm.Config.Tiles)
                foreach (var item in box.Items)
                    if (item.FilePath != null
                        && string.Equals(item.FilePath.TrimEnd('\\', '/'), key, StringComparison.OrdinalIgnoreCase))
                    {
                        item.LastOpenedAt = DateTime.UtcNow;
                        any = true;
                    }
            if (any)
            {
                // Dropping the cached write time makes the next IsStale read the disk date again.
                WriteCache.TryRemove(key, out _);   // 「打开算用过」
                wm.SaveState();
            }
        }
        catch { }
    }

    /// <summary>文件/文件夹最近一次的 Windows 改动时间戳（带十分钟缓存）。</summary>
    private static readonly ConcurrentDictionary<string, (DateTime utc, long tick)> WriteCache
        = new(StringComparer.OrdinalIgnoreCase);

    private static DateTime LastWriteUtc(string path, bool isDir)
    {
        var now = Environment.TickCount64;
        // Entries younger than 600,000 ms of TickCount64 are reused. For example, a value cached
        // at tick 1,000,000 is hit at 1,500,000 and re-read at 1,700,000.
        if (WriteCache.TryGetValue(path, out var hit) && now - hit.tick < 600_000)
            return hit.utc;
        var d = DateTime.MinValue;
        try
        {
            // The Directory.Exists check lets a folder whose item is not flagged IsDirectory still
            // use the directory timestamp.
            d = (isDir || Directory.Exists(path))
                ? Directory.GetLastWriteTimeUtc(path)
                : File.GetLastWriteTimeUtc(path);
        }
        catch { }
        WriteCache[path] = (d, now);    // 成功失败都记（失败记 MinValue，同样缓存住，别反复 stat 网络盘）
        return d;
    }

    /// <summary>
    /// 一个文件是不是「一个月没碰」：起算点、创建时间、应用内打开时间与 Windows 写入时间，
    /// 取最晚的一个，离现在满 30 天才算。只看普通文件盒子，旧物与收件盒子本身不算。
    /// </summary>
    public static bool IsStale(TileConfig box, TileCustomItem item)
    {
        try
        {
            // Only FileFocus boxes are judged, and not the attic or inbox boxes, so archived items
            // are never re-archived.
            if (box.Type != TileType.FileFocus || box.Role == "attic" || box.Role == "inbox") return false;
            var since = WorkspaceManager.Current?.Config.UsageTrackingSince;
            if (!since.HasValue) return false;                  // 没有起算点就一律不动
            var path = item.FilePath;
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (path.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)) return false;   // 虚拟条目
            if (path.StartsWith("::", StringComparison.Ordinal)) return false;                  // 虚拟条目（::{GUID}）
            if (path.StartsWith("app:", StringComparison.OrdinalIgnoreCase)) return false;     // 应用启动器
            if (path.StartsWith("dir:", StringComparison.OrdinalIgnoreCase)) return false;     // 目录挂件
            if (!item.IsDirectory && LauncherExtensions.Contains(Path.GetExtension(path))) return false; // 快捷方式/程序
            var now = DateTime.UtcNow;

            // 起算点、创建时间、应用内打开时间，取最晚的一个
            var fileDate = since.Value;
            // Example: start on day 0, created on day 10, opened on day 25, now day 50. fileDate
            // becomes day 25, which is 25 days old, so the next line returns false without
            // touching the disk.
            if (item.CreatedAt > fileDate) fileDate = item.CreatedAt;
            var lastOpen = item.LastOpenedAt;
            if (lastOpen.HasValue && lastOpen.Value > fileDate) fileDate = lastOpen.Value;
            if ((now - fileDate).TotalDays < StaleDays) return false;     // 还没满 30 天就不必查磁盘

            var lastWrite = LastWriteUtc(path, item.IsDirectory);
            // The write time can only push the date later. A recent edit outside the app keeps the
            // item fresh, while a failed lookup (MinValue) changes nothing.
            if (lastWrite > fileDate) fileDate = lastWrite;

            // Example: fileDate day 25, last write day 40, now day 65. The item is 25 days old, so
            // it is not stale.
            return (now - fileDate).TotalDays >= StaleDays;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// This set is consulted only for non-directory items. Path.GetExtension includes the dot, and
    /// matching ignores case.
    /// </summary>
    private static readonly HashSet<string> LauncherExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lnk", ".url", ".exe", ".appref-ms", ".bat", ".cmd", ".msc", ".website"
    };

    /// <summary>一个盒子里现在被判定为陈旧的项（顺序不变）。</summary>
    public static List<TileCustomItem> StaleItems(TileWindow tile)
        => tile.Config.Items.Where(i => IsStale(tile.Config, i)).ToList();

    /// <summary>找到「旧物」盒子（角色 attic）。</summary>
    public static TileWindow? FindAttic(WorkspaceManager wm)
        => wm.Tiles.FirstOrDefault(t => (t.Config.Type == TileType.FileFocus || t.Config.Type == TileType.IconBox) && t.Config.Role == "attic");

    /// <summary>没有就新建一个「旧物」盒子。</summary>
    private static TileWindow? EnsureAttic(WorkspaceManager wm)
    {
        var existing = FindAttic(wm);
        if (existing != null) return existing;
        // The new tile is identified as the one whose Id was absent before CreateNewTile. If none
        // appears, null makes MoveStaleToAttic move nothing.
        var before = wm.Tiles.Select(t => t.Config.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        wm.CreateNewTile(TileType.IconBox, "旧物");
        var created = wm.Tiles.FirstOrDefault(t => !before.Contains(t.Config.Id));
        if (created == null) return null;

        // FindAttic looks for Role "attic". Without it, every call here would create another box.
        created.Config.Role = "attic";
        created.Config.Subtitle = "一个月没打开过的文件";
        created.Config.ShowCategoryBar = true;
        created.Config.CustomCategories = DesktopItemCategoryClassifier.StandardCategories.ToList();
        return created;
    }

    /// <summary>
    /// 把 source 里陈旧的项移进「旧物」（没有就建）；只移动记录，文件本身一个字节不动。
    /// 返回实际移走了几项。
    /// </summary>
    public static int MoveStaleToAttic(WorkspaceManager wm, TileWindow source, bool showToast = true)
    {
        // This returns 0 if the source box is no longer in the workspace.
        if (!wm.Tiles.Contains(source)) return 0;
        var stale = StaleItems(source);
        if (stale.Count == 0) return 0;

        var attic = EnsureAttic(wm);
        if (attic == null) return 0;

        foreach (var item in stale)
        {
            // Each stale item always leaves the source. It is added to the attic only if no attic
            // item has the same path, so duplicates are dropped, yet they still count in the
            // returned total.
            source.Config.Items.Remove(item);
            if (!attic.Config.Items.Any(i => string.Equals(i.FilePath, item.FilePath, StringComparison.OrdinalIgnoreCase)))
                attic.Config.Items.Add(item);
        }
        // The active category resets to the first effective category, or stays as it was if there
        // are none.
        attic.Config.ActiveCategory = attic.Config.GetEffectiveCategories().FirstOrDefault() ?? attic.Config.ActiveCategory;

        source.Render();
        attic.Render();
        wm.SaveState();

        if (showToast)
        {
            // The snapshot fixes exactly which records undo will restore.
            var moved = stale.ToList();
            var title = GeniusMenus.CleanTitle(source.Config.Title);
            GeniusNoticeToast.Show("archive",
                $"已把 {moved.Count} 个收进「旧物」",
                $"来自「{title}」，文件还在原处，想用随时打开",
                new GeniusNoticeToast.Action2[]
                {
                    new GeniusNoticeToast.Action2("撤销", () =>
                    {
                        // Undo does nothing if either box has since been removed. Restored items
                        // are appended to the end of the source list, not put back in their old
                        // positions.
                        if (!wm.Tiles.Contains(source) || !wm.Tiles.Contains(attic)) return;
                        foreach (var item in moved)
                        {
                            attic.Config.Items.Remove(item);
                            // The Contains check keeps a repeated undo from adding an item twice.
                            if (!source.Config.Items.Contains(item)) source.Config.Items.Add(item);
                        }
                        source.Render();
                        attic.Render();
                        wm.SaveState();
                    }, false, true),
                    new GeniusNoticeToast.Action2("查看", () =>
                    {
                        if (!wm.Tiles.Contains(attic)) return;
                        attic.Reveal();                                     // 自己显示出来
                        // The attic is expanded only when it is collapsed and not inside a nest.
                        if (!attic.Config.InNest && attic.Config.IsCollapsed) attic.ToggleCollapse();
                        GeniusMenus.BringTileToFront(attic);
                    }, true, true)
                },
                8000, null, "attic", null, UI.NoticeIsland.NoticeKind.Auto, null, null
            );
        }
        return stale.Count;
    }

    /// <summary>
    /// 问一句：有没有哪个普通盒子攒下了很多很久没碰的文件，要不要归到「旧物」。
    /// 三十天内最多问一次，只问旧文件最多的那个盒子。
    /// </summary>
    public static void MaybeSuggest(WorkspaceManager wm)
    {
        try
        {
            var config = wm.Config;
            // A suggestion made less than 30 days ago ends the call here, whatever the user
            // answered to it.
            if (config.StaleSuggestedAt != null
                && (DateTime.UtcNow - config.StaleSuggestedAt.Value).TotalDays < StaleDays) return;
            // Only FileFocus boxes with an empty Role qualify, and each needs at least 8 stale
            // items. For example, boxes with 12, 9 and 5 stale items leave 12 and 9, and the box
            // with 12 is asked about.
            var boxes = wm.Tiles.Where(t => t.Config.Type == TileType.FileFocus && t.Config.Role == "")
                .Select(t => (tile: t, count: StaleItems(t).Count))
                .Where(x => x.count >= SuggestThreshold)
                .OrderByDescending(x => x.count)
                .ToList();
            var biggest = boxes.Count > 0 ? boxes[0].tile : null;
            if (biggest == null) return;

            // The stamp is saved before the toast appears, so an ignored or declined prompt still
            // blocks another one for 30 days.
            config.StaleSuggestedAt = DateTime.UtcNow;
            wm.SaveState();

            var tile = biggest;
            // The count shown is taken now. MoveStaleToAttic recomputes the stale items at click
            // time, so the number it moves may differ.
            var count = boxes[0].count;
            GeniusNoticeToast.Show("clock",
                $"「{GeniusMenus.CleanTitle(tile.Config.Title)}」里有 {count} 个文件一个月没打开过",
                "收进「旧物」盒子，平时更清爽；文件不动，想用随时找得到",
                new GeniusNoticeToast.Action2[]
                {
                    new GeniusNoticeToast.Action2("不用了", () => { }, false, true),
                    new GeniusNoticeToast.Action2("收进旧物", () => MoveStaleToAttic(wm, tile), true, true)
                },
                0, null, "stale_suggest", null, UI.NoticeIsland.NoticeKind.Auto, null, null);
        }
        catch { }
    }
}
