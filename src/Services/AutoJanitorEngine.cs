/*
 * Tidies the desktop in two ways: rule-driven passes and a one-click move of everything into a
 * single main box. Rules are read from a JSON file in the config directory and tried in order
 * against each top-level entry of the user and common desktops, and the first one that matches
 * decides what happens. That can be protecting the entry, recycling it, moving it to a monthly
 * archive folder, or cutting it into an icon-box tile. Outcomes collect in a
 * JanitorExecutionResult, real runs append to a capped JSON audit log and record an undo session
 * with TidyHistoryService, and a separate sandbox folder is aged into the same monthly archive.
 * The directory paths and the _quickTidyRunning guard are the only state shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// 智能桌面自动整理引擎
    /// 内置清理规则、安全沙箱与操作审计日志系统
    /// </summary>
    public static class AutoJanitorEngine
    {
        /// <summary>
        /// Root for every path below; the sandbox, archive, rules file and audit log all live under
        /// the application's config directory.
        /// </summary>
        private static readonly string BaseDir = ConfigurationService.ConfigDir;
        /// <summary>
        /// Public so callers can point at the same folder; the static constructor creates it before
        /// any member is used.
        /// </summary>
        public static readonly string SandboxDir = Path.Combine(BaseDir, "Sandbox");
        /// <summary>
        /// Archived items go into "yyyy-MM" subfolders of this directory, named from local time
        /// when the move happens.
        /// </summary>
        public static readonly string ArchiveDir = Path.Combine(BaseDir, "Archive");
        /// <summary>
        /// Written by SaveConfig, and also by LoadConfig when the file is missing, holds no rules,
        /// or needed normalizing.
        /// </summary>
        private static readonly string RulesConfigPath = Path.Combine(BaseDir, "janitor_rules.json");
        /// <summary>
        /// A JSON array of JanitorAuditRecord that AppendAuditLogs rewrites whole on each append,
        /// keeping at most 500 entries.
        /// </summary>
        private static readonly string AuditLogPath = Path.Combine(BaseDir, "janitor_audit_log.json");
        /// <summary>
        /// One options instance is used for reading and writing both files; indented output keeps
        /// the JSON easy to hand-edit.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

        /// <summary>
        /// The main box is found by a case-insensitive exact title match, while rule routing in
        /// Execute matches tile titles by substring.
        /// </summary>
        internal const string MainOrganizeBoxTitle = "桌面整理";

        /// <summary>
        /// Set and cleared only by ExecuteQuickTidy, so a quick tidy started while another is still
        /// in progress gets an empty result instead of a second pass.
        /// </summary>
        private static bool _quickTidyRunning;

        // 下载中 / 临时文件扩展名，整理时跳过
        private static readonly HashSet<string> InProgressExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".crdownload", ".part", ".partial", ".download", ".opdownload", ".td", ".td.cfg",
            ".!ut", ".!qb", ".tmp", ".temp", ".xltd", ".bc!"
        };

        /// <summary>
        /// CreateDirectory also creates missing parents, so the base config directory exists after
        /// these two calls as well.
        /// </summary>
        static AutoJanitorEngine()
        {
            if (!Directory.Exists(SandboxDir)) Directory.CreateDirectory(SandboxDir);
            if (!Directory.Exists(ArchiveDir)) Directory.CreateDirectory(ArchiveDir);
        }

        // ─── 规则配置读写 ───────────────────────────────────────

        public static JanitorConfig LoadConfig()
        {
            // A file that reads and parses is used only when it yields a config with at least one
            // rule. Any exception returns defaults without touching the file, so a damaged file
            // survives for manual repair.
            try
            {
                if (File.Exists(RulesConfigPath))
                {
                    var json = File.ReadAllText(RulesConfigPath);
                    var config = JsonSerializer.Deserialize<JanitorConfig>(json, JsonOpts);
                    // A parsed config with zero rules counts as absent and falls through to the
                    // default path below, which overwrites it.
                    if (config != null && config.Rules.Count > 0)
                    {
                        // 配置升级时落盘一次。
                        if (config.Normalize())
                            SaveConfig(config);
                        return config;
                    }
                }
            }
            catch
            {
                // 读取或解析失败时使用默认规则，但不覆盖已有文件。
                return JanitorConfig.CreateDefault();
            }

            // Reached when the file is missing, deserializes to null, or has an empty rule list;
            // the defaults are persisted so the next load finds them.
            var defaultConfig = JanitorConfig.CreateDefault();
            SaveConfig(defaultConfig);
            return defaultConfig;
        }

        /// <summary>
        /// Failures are only written to the debug output, so callers cannot tell whether the write
        /// succeeded.
        /// </summary>
        public static void SaveConfig(JanitorConfig config)
        {
            try
            {
                if (!Directory.Exists(BaseDir)) Directory.CreateDirectory(BaseDir);
                string json = JsonSerializer.Serialize(config, JsonOpts);
                File.WriteAllText(RulesConfigPath, json);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[Janitor] 配置保存失败: {ex.Message}");
            }
        }

        // ─── 安全沙箱 ───────────────────────────────────────────

        public static List<JanitorItem> GetSandboxFiles(int maxRetentionHours = 72)
        {
            // Lists only the top-level files of the sandbox, each with the hours left before
            // PerformArchival would move it. Any exception ends the scan and returns what was
            // gathered so far.
            var items = new List<JanitorItem>();
            if (!Directory.Exists(SandboxDir))
                return items;

            try
            {
                var files = new DirectoryInfo(SandboxDir).GetFiles();
                var now = DateTime.UtcNow;
                foreach (var file in files)
                {
                    // The age comes from the creation time. With the default 72 hours, a file
                    // created 30.25 hours ago gets 41.75, which rounds to 41.8; anything older
                    // than 72 hours is clamped to 0.
                    double elapsedHours = (now - file.CreationTimeUtc).TotalHours;
                    double remainingHours = Math.Max(0d, maxRetentionHours - elapsedHours);
                    items.Add(new JanitorItem(file.FullName, file.Name, file.Length, Math.Round(remainingHours, 1)));
                }
            }
            catch { }

            return items;
        }

        /// <summary>
        /// Returns how many sandbox files were moved into the current month's archive folder; files
        /// that fail to move are not counted.
        /// </summary>
        public static int PerformArchival(int maxRetentionHours = 72)
        {
            int archived = 0;
            if (!Directory.Exists(SandboxDir))
                return 0;

            try
            {
                // The month folder is named from local time but only created once a file actually
                // qualifies.
                string monthDir = Path.Combine(ArchiveDir, DateTime.Now.ToString("yyyy-MM"));
                var files = new DirectoryInfo(SandboxDir).GetFiles();
                var now = DateTime.UtcNow;
                foreach (var file in files)
                {
                    // A retention of 0 archives every file whatever its timestamps; otherwise a
                    // file must be at least maxRetentionHours old by creation time.
                    if ((now - file.CreationTimeUtc).TotalHours >= maxRetentionHours || maxRetentionHours == 0)
                    {
                        if (!Directory.Exists(monthDir)) Directory.CreateDirectory(monthDir);

                        string destPath = Path.Combine(monthDir, file.Name);
                        // On a name clash the current tick count goes before the extension, e.g.
                        // "report.pdf" becomes "report_<ticks>.pdf".
                        if (File.Exists(destPath))
                            destPath = Path.Combine(monthDir, $"{Path.GetFileNameWithoutExtension(file.Name)}_{DateTime.Now.Ticks}{file.Extension}");

                        // A failed move leaves the file in the sandbox, so the next run tries it
                        // again.
                        try
                        {
                            file.MoveTo(destPath);
                            archived++;
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch { }

            return archived;
        }

        // ─── 规则执行 ───────────────────────────────────────────

        // 按指定整理方式执行一次（菜单「按类型整理▸」用）
        public static JanitorExecutionResult Execute(WorkspaceManager manager, JanitorOrganizeMode mode) => Execute(manager, modeOverride: mode);

        /// <summary>
        /// With no arguments this loads the saved config and scans both desktops. A custom config
        /// skips loading, a custom scan path replaces the desktops, and isPreview counts what would
        /// happen without moving anything or writing logs.
        /// </summary>
        public static JanitorExecutionResult Execute(WorkspaceManager manager = null, JanitorConfig customConfig = null,
            string customScanPath = null, bool isPreview = false, JanitorOrganizeMode? modeOverride = null)
        {
            var result = new JanitorExecutionResult();
            var config = customConfig ?? LoadConfig();
            // A disabled config returns an empty result even when a mode override is supplied.
            if (!config.Enabled)
                return result;

            // Precedence is the explicit override, then ByCategory whenever a custom path is
            // scanned, then the configured mode.
            var mode = modeOverride ?? (customScanPath != null ? JanitorOrganizeMode.ByCategory : config.OrganizeMode);

            // SingleBox bypasses rules entirely, but only when there is a manager and no custom
            // path. A SingleBox config with no manager falls through and runs all enabled rules.
            if (mode == JanitorOrganizeMode.SingleBox && manager != null && customScanPath == null)
            {
                var desktopRoots = new[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                    }
                    .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                return OrganizeDesktopIntoMainBox(manager, desktopRoots, isPreview);
            }

            // Blank or missing folders are dropped, and the two desktop paths are deduplicated in
            // case they resolve to the same folder.
            var scanRoots = (customScanPath != null
                    ? new[] { customScanPath }
                    : new[]
                    {
                        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                    })
                .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (scanRoots.Length == 0)
                return result;

            // Rules keep their configured order. AgingOnly keeps Protect rules beside archive
            // rules so that protections placed earlier in the list still shield entries from
            // archiving.
            IEnumerable<JanitorRule> activeRules = config.Rules.Where(r => r.Enabled);
            if (mode == JanitorOrganizeMode.AgingOnly)
                activeRules = activeRules.Where(r => r.Action == JanitorActionType.MoveToArchive || r.Action == JanitorActionType.Protect);
            // Materialized once because the list is walked again for every entry.
            activeRules = activeRules.ToArray();

            // Computed once, so every item archived in this run lands in the same month folder
            // even if the run crosses midnight at month end.
            string monthArchiveDir = Path.Combine(ArchiveDir, DateTime.Now.ToString("yyyy-MM"));
            var auditRecords = new List<JanitorAuditRecord>();
            var historyItems = new List<TidyHistoryItem>();
            var touchedTiles = new List<TileWindow>();
            // Local time, to match LastWriteTime, which is also local.
            var now = DateTime.Now;

            // Normalized full paths of every item already held by any tile; matching entries are
            // skipped so a tidy never re-routes something already boxed.
            var alreadyManaged = manager == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : manager.Tiles
                    .SelectMany(tile => tile.Config.Items)
                    .Where(item => !string.IsNullOrWhiteSpace(item.FilePath))
                    .Select(item => SafeFullPath(item.FilePath))
                    .Where(path => path != null)
                    .Select(path => path)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Only top-level entries are scanned, and an unreadable root contributes nothing.
                // Hidden, system, desktop.ini and "~$" lock files are dropped. DistinctBy on name
                // keeps the first entry of each name, so a user-desktop entry hides a
                // common-desktop entry with the same name.
                var entries = scanRoots
                    .SelectMany(root =>
                    {
                        try
                        {
                            return new DirectoryInfo(root).GetFileSystemInfos();
                        }
                        catch (Exception)
                        {
                            return Array.Empty<FileSystemInfo>();
                        }
                    })
                    .Where(e => (e.Attributes & FileAttributes.Hidden) == 0)
                    .Where(e => (e.Attributes & FileAttributes.System) == 0)
                    .Where(e => !e.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    .Where(e => !e.Name.StartsWith("~$", StringComparison.OrdinalIgnoreCase))
                    .Where(e => alreadyManaged.Count == 0 || !alreadyManaged.Contains(SafeFullPath(e.FullName) ?? e.FullName))
                    .DistinctBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Counts entries after filtering, whether or not any rule later acts on them.
                result.TotalScanned = entries.Length;

                foreach (var entry in entries)
                {
                    bool isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
                    // Lower-cased for the comparison below; directories get an empty extension.
                    string ext = isDirectory ? string.Empty : entry.Extension.ToLowerInvariant();
                    bool isShortcut = !isDirectory && (ext == ".lnk" || ext == ".url");
                    // Age is measured from the last write, not from creation as in the sandbox
                    // code.
                    double ageDays = (now - entry.LastWriteTime).TotalDays;

                    // Each action branch ends in break, so the first rule that matches an entry
                    // decides its fate; rules that fail a filter only continue to the next.
                    foreach (var rule in activeRules)
                    {
                        if (isDirectory && !rule.MatchDirectories) continue;
                        if (!isDirectory && !rule.MatchFiles) continue;
                        if (rule.MatchOnlyNonShortcuts && isShortcut) continue;
                        // A MinAgingDays of 0 disables the age check. With 30, an entry last
                        // written 12 days ago is passed over by this rule.
                        if (rule.MinAgingDays > 0 && ageDays < rule.MinAgingDays) continue;
                        // An empty extension list matches any entry. Since directories carry an
                        // empty extension, a rule with a non-empty list matches a folder only if
                        // that list contains "".
                        if (rule.Extensions.Count > 0 && !rule.Extensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        // A matching Protect rule leaves the entry untouched and stops later rules
                        // from seeing it.
                        if (rule.Action == JanitorActionType.Protect)
                            break;

                        // Non-directory entries from GetFileSystemInfos are FileInfo instances, so
                        // the cast yields the byte size; directories are recorded as 0.
                        long size = isDirectory ? 0L : ((FileInfo)entry).Length;

                        if (rule.Action == JanitorActionType.SendToRecycleBin)
                        {
                            if (!isPreview)
                            {
                                // If the recycle call reports failure the entry is neither counted
                                // nor logged, and no later rule is tried.
                                if (!Win32.SendToRecycleBin(entry.FullName))
                                    break;
                                result.RecycledCount++;
                                result.Details.Add($"[回收站] {entry.Name} ({rule.Name})");
                                // Recycled entries have no destination path, so the audit record
                                // stores null there.
                                auditRecords.Add(new JanitorAuditRecord(entry.FullName, null, entry.Name, size, rule.Name, "RecycleBin", now));
                                break;
                            }
                            // Preview counts the recycle without touching the file.
                            result.RecycledCount++;
                            break;
                        }

                        if (rule.Action == JanitorActionType.MoveToArchive)
                        {
                            if (!isPreview)
                            {
                                try
                                {
                                    if (!Directory.Exists(monthArchiveDir)) Directory.CreateDirectory(monthArchiveDir);

                                    string destPath = Path.Combine(monthArchiveDir, entry.Name);
                                    // Both a file and a folder of the same name count as a clash,
                                    // because either would make the move fail.
                                    if (File.Exists(destPath) || Directory.Exists(destPath))
                                    {
                                        string baseName = isDirectory ? entry.Name : Path.GetFileNameWithoutExtension(entry.Name);
                                        string extension = isDirectory ? string.Empty : entry.Extension;
                                        // Files keep their extension after the tick suffix, e.g.
                                        // "notes.txt" becomes "notes_<ticks>.txt", while a folder
                                        // "Photos" becomes "Photos_<ticks>".
                                        destPath = Path.Combine(monthArchiveDir, $"{baseName}_{DateTime.Now.Ticks}{extension}");
                                    }

                                    // Any exception from either move lands in the catch below,
                                    // leaving the entry in place and uncounted.
                                    if (isDirectory)
                                        Directory.Move(entry.FullName, destPath);
                                    else
                                        ((FileInfo)entry).MoveTo(destPath);

                                    result.ArchivedCount++;
                                    result.Details.Add("[冷沉淀] " + entry.Name + " -> " + monthArchiveDir);
                                    auditRecords.Add(new JanitorAuditRecord(entry.FullName, destPath, entry.Name, size, rule.Name, "Archive", now));
                                    // The history entry keeps the original and stored paths so the
                                    // session can later restore the item; "archive" stands in for
                                    // a tile id.
                                    historyItems.Add(new TidyHistoryItem
                                    {
                                        OriginalDesktopPath = entry.FullName,
                                        StoredPath = destPath,
                                        FileName = entry.Name,
                                        FileSizeBytes = size,
                                        TargetTileId = "archive",
                                        TargetTileTitle = "冷沉淀仓库",
                                        Action = "Archive"
                                    });
                                    break;
                                }
                                catch (Exception)
                                {
                                    break;
                                }
                            }
                            // Preview counts the archive without creating folders or moving
                            // anything.
                            result.ArchivedCount++;
                            break;
                        }

                        if (rule.Action == JanitorActionType.MoveToTileBox)
                        {
                            // Without a manager or a target title the rule still claims the entry
                            // and stops evaluation, but nothing is moved or counted, in preview
                            // too.
                            if (manager == null || string.IsNullOrEmpty(rule.TargetTileTitle))
                                break;

                            if (!isPreview)
                            {
                                try
                                {
                                    // Takes the first icon box whose title contains the rule's
                                    // target title, ignoring case; a target of "图片" would match a
                                    // tile titled "我的图片".
                                    var targetTile = manager.Tiles.FirstOrDefault(t =>
                                        t.Config.Type == TileType.IconBox &&
                                        t.Config.Title.Contains(rule.TargetTileTitle, StringComparison.OrdinalIgnoreCase));

                                    if (targetTile == null)
                                    {
                                        // CreateNewTile's return value is not used, so the new
                                        // tile is found as the one whose id was not present before
                                        // the call.
                                        var idsBefore = manager.Tiles.Select(t => t.Config.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                                        manager.CreateNewTile(TileType.IconBox, rule.TargetTileTitle);
                                        targetTile = manager.Tiles.FirstOrDefault(t => !idsBefore.Contains(t.Config.Id));
                                    }

                                    if (targetTile != null)
                                    {
                                        // On failure the entry stays on the desktop and the
                                        // reason, or a default message, is recorded in Skipped.
                                        if (!WorkspaceManager.TryCutFileToBox(targetTile, entry.FullName, out var storedPath, out var reason))
                                        {
                                            result.Skipped.Add((entry.Name, reason ?? "无法从桌面隐去"));
                                            break;
                                        }

                                        // The tile records the path the cut produced, not the
                                        // original desktop path.
                                        targetTile.AddFileItem(storedPath);
                                        // Counts are keyed by the rule's target title, which can
                                        // differ from the matched tile's full title.
                                        result.CategoryCounts[rule.TargetTileTitle] =
                                            result.CategoryCounts.TryGetValue(rule.TargetTileTitle, out int count) ? count + 1 : 1;
                                        // The desktop is notified after each successful cut.
                                        DesktopIconManager.NotifyDesktopChanged(null);

                                        // Tiles are gathered here so each one is rendered only
                                        // once, after all entries are processed.
                                        if (!touchedTiles.Contains(targetTile))
                                            touchedTiles.Add(targetTile);

                                        result.RoutedCount++;
                                        result.Details.Add($"[自动归集] {entry.Name} -> 【{rule.TargetTileTitle}】收纳盒");
                                        // For routed items the audit record's destination holds
                                        // the tile title rather than a path.
                                        auditRecords.Add(new JanitorAuditRecord(entry.FullName, targetTile.Config.Title, entry.Name, size, rule.Name, "TileRoute", now));
                                        historyItems.Add(new TidyHistoryItem
                                        {
                                            OriginalDesktopPath = entry.FullName,
                                            StoredPath = storedPath,
                                            FileName = entry.Name,
                                            FileSizeBytes = size,
                                            TargetTileId = targetTile.Config.Id,
                                            TargetTileTitle = targetTile.Config.Title,
                                            Action = "BoxRoute"
                                        });
                                    }
                                    // If no tile could be found or created the entry is left alone
                                    // and uncounted, and evaluation still stops here.
                                    break;
                                }
                                catch (Exception)
                                {
                                    break;
                                }
                            }
                            // Preview counts the route even when no matching tile exists yet; a
                            // real run would create one.
                            result.RoutedCount++;
                            break;
                        }
                    }
                }

                // A render failure on one tile does not stop the others. The workspace is saved
                // once at the end, and only after a real run that routed something.
                if (!isPreview && touchedTiles.Count > 0)
                {
                    foreach (var tile in touchedTiles)
                    {
                        try
                        {
                            tile.Render();
                        }
                        catch (Exception) { }
                    }

                    try
                    {
                        manager?.SaveState();
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            // Runs outside the main try, so records gathered before an unexpected exception are
            // still written. Preview never adds records.
            if (auditRecords.Count > 0)
                AppendAuditLogs(auditRecords);

            // One history session covers every archive and route of the run; its id goes back to
            // the caller for undo.
            if (!isPreview && historyItems.Count > 0)
            {
                var session = TidyHistoryService.RecordSession("智能自洁规则整理", historyItems);
                result.HistorySessionId = session.Id;
            }

            // Archived and recycled totals join the per-box counts under fixed labels. This also
            // happens in preview, since those counters are raised there too.
            if (result.ArchivedCount > 0)
                result.CategoryCounts["冷仓"] = result.ArchivedCount;
            if (result.RecycledCount > 0)
                result.CategoryCounts["回收站"] = result.RecycledCount;

            return result;
        }

        // ─── 一键整理到主收纳盒 ─────────────────────────────────

        internal static JanitorExecutionResult OrganizeDesktopIntoMainBox(WorkspaceManager manager, string desktop, bool isPreview)
        {
            // Convenience overload for a single desktop folder.
            return OrganizeDesktopIntoMainBox(manager, new[] { desktop }, isPreview);
        }

        /// <summary>
        /// Moves every eligible top-level desktop entry into the main box without consulting any
        /// rule. The manager must be non-null because its tiles are read at once.
        /// </summary>
        internal static JanitorExecutionResult OrganizeDesktopIntoMainBox(WorkspaceManager manager, IEnumerable<string> desktopRoots, bool isPreview)
        {
            var result = new JanitorExecutionResult();

            var roots = desktopRoots
                .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Same normalized set as in Execute: items already held by any tile are left out of
            // the candidates.
            var alreadyManaged = manager.Tiles
                .SelectMany(tile => tile.Config.Items)
                .Where(item => !string.IsNullOrWhiteSpace(item.FilePath))
                .Select(item => SafeFullPath(item.FilePath))
                .Where(path => path != null)
                .Select(path => path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Besides the filters used by Execute, files with in-progress download extensions are
            // skipped. Deduplication here is by full path, so same-named entries from the user and
            // common desktops are both kept.
            var candidates = roots
                .SelectMany(root =>
                {
                    try
                    {
                        return new DirectoryInfo(root).EnumerateFileSystemInfos();
                    }
                    catch (Exception)
                    {
                        return Array.Empty<FileSystemInfo>();
                    }
                })
                .Where(entry => (entry.Attributes & FileAttributes.Hidden) == 0)
                .Where(entry => (entry.Attributes & FileAttributes.System) == 0)
                .Where(entry => !entry.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                .Where(entry => !entry.Name.StartsWith("~$", StringComparison.OrdinalIgnoreCase))
                .Where(entry => (entry.Attributes & FileAttributes.Directory) != 0 || !IsInProgressFile(entry.Name))
                .Select(entry => entry.FullName)
                .Where(path => !alreadyManaged.Contains(SafeFullPath(path) ?? path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Counts the filtered candidates, including any that vanish before the move loop runs.
            result.TotalScanned = candidates.Length;

            if (isPreview)
            {
                // Preview counts only candidates that still exist and moves nothing.
                result.RoutedCount = candidates.Count(p => File.Exists(p) || Directory.Exists(p));
                // Same-named candidates are reported largest group first; two "readme.txt" entries
                // give "重名 readme.txt × 2".
                foreach (var group in candidates.GroupBy(Path.GetFileName).OrderByDescending(g => g.Count()))
                {
                    if (group.Count() > 1)
                        result.Details.Add($"重名 {group.Key} × {group.Count()}");
                }
                return result;
            }

            // Called only in real runs, before the main box is looked up or created.
            manager.DeduplicateHistoricalShortcuts();

            // Exact, case-insensitive title match, unlike the substring match used by rule
            // routing.
            var box = manager.Tiles.FirstOrDefault(tile =>
                tile.Config.Type == TileType.IconBox &&
                tile.Config.Title.Equals(MainOrganizeBoxTitle, StringComparison.OrdinalIgnoreCase));

            bool created = false;
            if (box == null)
            {
                created = true;
                // The new box is identified by the id that did not exist before CreateNewTile.
                var idsBefore = manager.Tiles.Select(tile => tile.Config.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                manager.CreateNewTile(TileType.IconBox, MainOrganizeBoxTitle);
                box = manager.Tiles.FirstOrDefault(tile => !idsBefore.Contains(tile.Config.Id));
            }

            // Nothing has moved yet, so returning here leaves the desktop unchanged.
            if (box == null)
            {
                result.Details.Add("创建收纳盒失败，已中止整理");
                return result;
            }

            // A new box starts with the category bar, blur and the standard category list. An
            // existing box only gets the missing standard categories appended, so the user's own
            // categories and their order stay intact.
            if (created)
            {
                box.Config.ShowCategoryBar = true;
                box.Config.CategoryFilter = TileCategoryFilter.All;
                box.Config.CustomCategories = DesktopItemCategoryClassifier.StandardCategories.ToList();
                box.Config.BlurBackground = true;
            }
            else
            {
                box.Config.CustomCategories ??= new List<string>();
                foreach (var category in DesktopItemCategoryClassifier.StandardCategories)
                {
                    if (!box.Config.CustomCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
                        box.Config.CustomCategories.Add(category);
                }
            }

            result.TargetTitle = box.Config.Title;

            // The box is expanded and brought to the front before items arrive, so the user sees
            // the result land.
            if (box.Config.IsCollapsed)
                box.ToggleCollapse();
            Win32.SetForegroundWindow(box.Hwnd);

            var historyItems = new List<TidyHistoryItem>();
            long totalBytes = 0L;

            foreach (var path in candidates)
            {
                // Entries can disappear between the scan and this loop; those are skipped
                // silently.
                if (!File.Exists(path) && !Directory.Exists(path))
                    continue;

                try
                {
                    // A failed cut leaves the entry on the desktop and records the reason in
                    // Skipped.
                    if (!WorkspaceManager.TryCutFileToBox(box, path, out var dest, out var reason))
                    {
                        result.Skipped.Add((Path.GetFileName(path), reason ?? "无法从桌面隐去"));
                        continue;
                    }

                    box.AddFileItem(dest);
                    // The newest box item whose path equals dest with trailing slashes trimmed is
                    // used for classification; if none matches, the item is counted under "其他".
                    var addedItem = box.Config.Items.LastOrDefault(i =>
                        string.Equals(i.FilePath, dest.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
                    string category = addedItem != null ? DesktopItemCategoryClassifier.Classify(addedItem) : "其他";
                    result.CategoryCounts[category] = result.CategoryCounts.TryGetValue(category, out int count) ? count + 1 : 1;

                    // Only files contribute to the byte total; folders count as 0, and a failed
                    // size lookup also counts as 0.
                    long size = 0L;
                    try
                    {
                        if (File.Exists(dest))
                            size = new FileInfo(dest).Length;
                    }
                    catch { }
                    totalBytes += size;

                    historyItems.Add(new TidyHistoryItem
                    {
                        OriginalDesktopPath = path,
                        StoredPath = dest,
                        FileName = Path.GetFileName(path),
                        FileSizeBytes = size,
                        TargetTileId = box.Config.Id,
                        TargetTileTitle = box.Config.Title,
                        Action = "BoxRoute"
                    });
                }
                catch (Exception ex)
                {
                    // An unexpected error on one entry is logged in Details and the loop moves on
                    // to the next.
                    result.Details.Add("跳过 " + Path.GetFileName(path) + "：" + ex.Message);
                }
            }

            // Chosen after all moves, so the box opens on the category that received the most new
            // items.
            box.Config.ActiveCategory = PickLandingCategory(box.Config, result.CategoryCounts);
            box.Render();

            // The box is revealed only when something was moved and it is edge-hidden or nested.
            if (historyItems.Count > 0 && (box.Config.EdgeHidden || box.Config.InNest))
            {
                try
                {
                    box.Reveal();
                }
                catch { }
            }

            // Hidden state is synced and the workspace saved before the history session is
            // recorded.
            manager.SyncAllBoxedItemsHiddenState();
            result.RoutedCount = historyItems.Count;
            // The summary goes first in Details, e.g. three items totalling 1536 bytes give "归入 3
            // 项，共 1.5 KB".
            result.Details.Insert(0, $"归入 {historyItems.Count} 项，共 {FormatBytes(totalBytes)}");
            manager.SaveState();

            if (historyItems.Count > 0)
            {
                var session = TidyHistoryService.RecordSession("一键桌面整理 · 归入【" + box.Config.Title + "】", historyItems);
                result.HistorySessionId = session.Id;
            }

            return result;
        }

        /// <summary>
        /// Picks, in order: the most-added category of this run, if the box has it; else the
        /// category holding the most items in the box; else the first category. With no categories
        /// at all it returns "程序".
        /// </summary>
        private static string PickLandingCategory(TileConfig config, IReadOnlyDictionary<string, int> justAdded = null)
        {
            // Categories are initialized before being read, so a box whose list was never set is
            // not read as empty.
            config.EnsureCategoriesInitialized();
            var categories = config.CustomCategories;
            if (categories.Count == 0)
                return "程序";

            if (justAdded != null && justAdded.Count > 0)
            {
                // OrderByDescending is stable, so on a tie the category counted first wins; with
                // {文档: 3, 图片: 3} and 文档 inserted first, 文档 is chosen.
                string topAdded = justAdded.OrderByDescending(kv => kv.Value).First().Key;
                if (categories.Contains(topAdded, StringComparer.OrdinalIgnoreCase))
                    return topAdded;
            }

            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in config.Items)
            {
                string category = DesktopItemCategoryClassifier.Classify(item);
                counts[category] = counts.TryGetValue(category, out int count) ? count + 1 : 1;
            }

            // The strict greater-than means that among equal counts the category earliest in the
            // box's own order wins.
            string best = "";
            int bestCount = 0;
            foreach (var category in categories)
            {
                if (counts.TryGetValue(category, out int count) && count > bestCount)
                {
                    best = category;
                    bestCount = count;
                }
            }

            // Falls back to the first category when no item classifies into any listed category.
            return !string.IsNullOrEmpty(best) ? best : categories[0];
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the TB unit is reached. 500 gives
        /// "500 B", 1536 gives "1.5 KB", and 5 GB gives "5.0 GB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = bytes;
            int unitIndex = 0;
            while (value >= 1024d && unitIndex < units.Length - 1)
            {
                value /= 1024d;
                unitIndex++;
            }

            return unitIndex == 0 ? $"{bytes} B" : $"{value:F1} {units[unitIndex]}";
        }

        /// <summary>
        /// Returns null for blank paths or ones GetFullPath rejects. Normalizing lets differently
        /// written paths to the same item compare equal in the managed-item sets.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;

            try
            {
                return Path.GetFullPath(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Moves items that already sit in another tile into the main box. Nothing moves on disk,
        /// so each item keeps its path and the history records the same path as both origin and
        /// destination.
        /// </summary>
        internal static JanitorExecutionResult MoveItemsIntoMainBox(WorkspaceManager manager, TileWindow source,
            IReadOnlyList<TileCustomItem> items, string headline)
        {
            var result = new JanitorExecutionResult { Headline = headline };
            // An empty list returns before the main box is looked up or created.
            if (items.Count == 0)
                return result;

            var box = manager.Tiles.FirstOrDefault(tile =>
                tile.Config.Type == TileType.IconBox &&
                tile.Config.Title.Equals(MainOrganizeBoxTitle, StringComparison.OrdinalIgnoreCase));

            if (box == null)
            {
                var idsBefore = manager.Tiles.Select(t => t.Config.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                manager.CreateNewTile(TileType.IconBox, MainOrganizeBoxTitle);
                box = manager.Tiles.FirstOrDefault(t => !idsBefore.Contains(t.Config.Id));
                // If creation fails, no item has been removed from the source yet.
                if (box == null)
                    return result;

                box.Config.ShowCategoryBar = true;
                box.Config.CategoryFilter = TileCategoryFilter.All;
                box.Config.CustomCategories = DesktopItemCategoryClassifier.StandardCategories.ToList();
                box.Config.BlurBackground = true;
            }
            else
            {
                box.Config.CustomCategories ??= new List<string>();
                foreach (var category in DesktopItemCategoryClassifier.StandardCategories)
                {
                    if (!box.Config.CustomCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
                        box.Config.CustomCategories.Add(category);
                }
            }

            result.TargetTitle = box.Config.Title;
            var historyItems = new List<TidyHistoryItem>();

            // A copy is iterated because items may be the source's own list, which is modified in
            // the loop. Every item leaves the source, including those with empty or missing paths,
            // which are not added to the box.
            foreach (var item in items.ToList())
            {
                source.Config.Items.Remove(item);
                if (string.IsNullOrEmpty(item.FilePath))
                    continue;

                if (!File.Exists(item.FilePath) && !Directory.Exists(item.FilePath))
                    continue;

                // The box receives the original path, since the file stays where it is.
                box.AddFileItem(item.FilePath);
                var addedItem = box.Config.Items.LastOrDefault(i =>
                    string.Equals(i.FilePath, item.FilePath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
                // The last-opened time carries over, so the moved item keeps its usage history.
                if (addedItem != null)
                    addedItem.LastOpenedAt = item.LastOpenedAt;

                string category = addedItem != null ? DesktopItemCategoryClassifier.Classify(addedItem) : "其他";
                result.CategoryCounts[category] = result.CategoryCounts.TryGetValue(category, out int count) ? count + 1 : 1;

                // Folders and failed lookups record 0 bytes.
                long size = 0L;
                try
                {
                    if (File.Exists(item.FilePath))
                        size = new FileInfo(item.FilePath).Length;
                }
                catch { }

                historyItems.Add(new TidyHistoryItem
                {
                    OriginalDesktopPath = item.FilePath,
                    StoredPath = item.FilePath,
                    FileName = Path.GetFileName(item.FilePath),
                    FileSizeBytes = size,
                    TargetTileId = box.Config.Id,
                    TargetTileTitle = box.Config.Title,
                    Action = "BoxRoute"
                });
            }

            // Counts only items that were actually added to the box, not the dropped ones.
            result.RoutedCount = historyItems.Count;
            box.Config.ActiveCategory = PickLandingCategory(box.Config, result.CategoryCounts);
            box.Render();
            source.Render();
            // Both boxes are rendered before hidden state is synced and the workspace saved.
            manager.SyncAllBoxedItemsHiddenState();
            manager.SaveState();

            if (historyItems.Count > 0)
            {
                var session = TidyHistoryService.RecordSession("今日新增 · 归入【" + box.Config.Title + "】", historyItems);
                result.HistorySessionId = session.Id;
            }

            return result;
        }

        /// <summary>
        /// Runs the full Execute with the saved config and the desktop roots as a real, non-preview
        /// run, then shows the result toast. A toast failure is ignored, and the guard is cleared
        /// in finally even if Execute throws.
        /// </summary>
        public static JanitorExecutionResult ExecuteQuickTidy(WorkspaceManager manager, bool silent = true)
        {
            if (_quickTidyRunning)
                return new JanitorExecutionResult();

            _quickTidyRunning = true;
            try
            {
                var result = Execute(manager);
                try
                {
                    TidyResultToast.Show(manager, result);
                }
                catch (Exception) { }
                return result;
            }
            finally
            {
                _quickTidyRunning = false;
            }
        }

        /// <summary>
        /// Path.GetExtension returns only the last segment, ".cfg" for "x.td.cfg", so the two-part
        /// suffix is checked separately with EndsWith.
        /// </summary>
        internal static bool IsInProgressFile(string name)
        {
            string ext = Path.GetExtension(name);
            if (!string.IsNullOrEmpty(ext) && InProgressExtensions.Contains(ext))
                return true;
            return name.EndsWith(".td.cfg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A narrower list than InProgressExtensions: ".tmp", ".temp" and ".td.cfg" are absent, so
        /// "a.tmp" is false here but true for IsInProgressFile.
        /// </summary>
        internal static bool IsDownloadTempName(string name)
        {
            string ext = Path.GetExtension(name);
            return ext.Equals(".crdownload", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".part", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".partial", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".download", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".opdownload", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".td", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".!ut", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".!qb", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".xltd", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".bc!", StringComparison.OrdinalIgnoreCase);
        }

        // ─── 操作审计日志 ───────────────────────────────────────

        private static void AppendAuditLogs(IEnumerable<JanitorAuditRecord> records)
        {
            // Rewrites the whole log on each call: the existing array is read, the new records
            // added, and the result written back. Any failure, including a log that no longer
            // parses, abandons the append and leaves the file as it was.
            try
            {
                var currentLogs = new List<JanitorAuditRecord>();
                if (File.Exists(AuditLogPath))
                {
                    string json = File.ReadAllText(AuditLogPath);
                    var existing = JsonSerializer.Deserialize<List<JanitorAuditRecord>>(json, JsonOpts);
                    if (existing != null) currentLogs.AddRange(existing);
                }

                // With 490 stored and 20 new records the list reaches 510, and the cap below drops
                // the 10 oldest.
                currentLogs.AddRange(records);

                // 仅保留最近 500 条审计记录
                if (currentLogs.Count > 500)
                    currentLogs = currentLogs.Skip(currentLogs.Count - 500).ToList();

                string outJson = JsonSerializer.Serialize(currentLogs, JsonOpts);
                File.WriteAllText(AuditLogPath, outJson);
            }
            catch { }
        }

        /// <summary>
        /// The folder is created if needed and opened through the shell's default handler.
        /// </summary>
        public static void OpenArchiveFolder()
        {
            if (!Directory.Exists(ArchiveDir))
                Directory.CreateDirectory(ArchiveDir);
            Process.Start(new ProcessStartInfo { FileName = ArchiveDir, UseShellExecute = true });
        }

        /// <summary>
        /// With a log present it opens in the default handler for JSON files; otherwise an
        /// information box says there is no record yet.
        /// </summary>
        public static void OpenAuditLog()
        {
            if (File.Exists(AuditLogPath))
            {
                Process.Start(new ProcessStartInfo { FileName = AuditLogPath, UseShellExecute = true });
            }
            else
            {
                MessageBox.Show("暂无自洁操作记录。\n\n执行过智能自洁或冷沉淀归档后，将在此生成详细溯源日志。",
                    "自洁审计日志", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
