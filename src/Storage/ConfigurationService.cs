/*
 * Loads, repairs and saves the workspace configuration as indented JSON in a data directory. The
 * directory comes from a test override, an environment variable or local application data. Loading
 * tries the main file, then the .bak file, then builds a default from the desktop contents. Before
 * that fallback, a main file that failed to read is copied byte for byte and left as it is on
 * disk. FinishLoad normalizes the tiles and stamps the version, and both FinishLoad and the
 * default path add tiles for unclaimed folders under Boxes. Save writes a .tmp file, copies a
 * readable main file to the daily snapshot and to .bak, then moves the temp file over the main
 * file. Static flags set by LoadOrCreateDefault decide whether the next Save may touch the main
 * file at all.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Storage
{
    public static class ConfigurationService
    {
        /// <summary>
        /// FinishLoad compares a stored Version to this value case-insensitively. Any difference,
        /// including a missing Version, runs the one-time migration pass and, for main-file loads,
        /// a rewrite.
        /// </summary>
        private const string CurrentVersion = "1.4.2";
        /// <summary>
        /// The override wins, then ZENITH_DATA_DIR, then the LocalApplicationData folder. This is
        /// evaluated on every access, so setting TestDirOverride redirects every derived path, log
        /// and backup folder at once.
        /// </summary>
        public static string ConfigDir =>
            TestDirOverride ?? Environment.GetEnvironmentVariable("ZENITH_DATA_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
        private static string ConfigPath => Path.Combine(ConfigDir, "zenith_state.json");
        /// <summary>
        /// Holds the last main file that passed TryReadConfig just before a Save replaced it. A
        /// corrupt main file is never copied here.
        /// </summary>
        private static string BackupPath => Path.Combine(ConfigDir, "zenith_state.json.bak");
        /// <summary>
        /// One options instance is shared by reading and writing. WriteIndented only affects the
        /// output.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { WriteIndented = true };

        // ★ 兼容层：旧调用方仍读 CurrentConfig；WorkspaceManager 未初始化时回退文件（如 Save 期间）
        public static ZenithConfig CurrentConfig =>
            WorkspaceManager.Current?.Config ?? LoadOrCreateDefault();
        /// <summary>设置页取配置：与 CurrentConfig 同一份，改完 Save 不会盖掉工作区里的其它改动。</summary>
        public static ZenithConfig Load() => CurrentConfig;

        /// <summary>
        /// Set true only when FinishLoad returns a config read from the main file. It stays false
        /// for backup and default loads, and every load resets it first.
        /// </summary>
        public static bool LastLoadFromFile { get; private set; }
        private static bool _pendingDefaultSave;   // 默认配置降级：尚未写盘，首次 Save 前需复核损坏副本
        private static string _corruptCopyPath;    // 主配置损坏时保留的副本路径（首次 Save 前复核）
        /// <summary>
        /// Set and restored by SelfTest. Because ConfigDir checks it first, it outranks the
        /// environment variable.
        /// </summary>
        internal static string TestDirOverride { get; set; }

        /// <summary>infra-wave-4：主配置永不被启动路径覆盖。
        ///   · 主配置可解析 → 正常加载并按需迁移/清洗。
        ///   · 主配置损坏/空 → 先用字节级副本保留损坏文件（不依赖 .bak 期间的新文件），
        ///     再尝试 zenith_state.json.bak；
        ///     · 备份可用 → 写入兼容日志，正常使用备份；主文件本身不在此处重写。
        ///     · 备份也不可用 → 仅并入当前工作区的 Config（不触盘），并在首次 Save 前复核损坏副本仍在原位。
        ///   · 主/备份可读时的迁移仍走 Save()，Save 内部始终先备份当前有效主配置。
        ///   · 每天首次 Save 另存 backups/zenith_state_yyyyMMdd.json，保留最近 14 份。
        /// </summary>
        public static ZenithConfig LoadOrCreateDefault()
        {
            // Clearing the state here keeps a pending flag or copy path from an earlier load from
            // gating Saves that belong to this load.
            LastLoadFromFile = false;
            _pendingDefaultSave = false;
            _corruptCopyPath = null;

            // why stays null when the main file simply does not exist. A fresh install therefore
            // skips the recovery block, gets defaults and saves them at once.
            string why = null;
            if (File.Exists(ConfigPath))
            {
                // An empty Tiles list is also rejected, so syntactically valid JSON with no tiles
                // is handled like a corrupt file.
                var loaded = TryReadConfig(ConfigPath, out why);
                if (loaded != null)
                {
                    // A migration exception is turned into a failure reason, so the main file is
                    // then treated as corrupt and the backup is tried.
                    try { return FinishLoad(loaded, fromBackup: false); }
                    catch (Exception ex) { why = "迁移异常：" + ex.Message; }
                }
            }

            // —— 主配置缺失/损坏：先保留损坏副本，再尝试备份 ——
            if (why != null)
            {
                // The copy is taken before the backup is read or anything is written, so the
                // broken bytes survive whatever happens next.
                _corruptCopyPath = PreserveCorruptCopy();
                RecoveryLog("zenith_state.json 读取失败（" + why + "），损坏副本：" + (_corruptCopyPath ?? "(未能创建)"));

                // bakWhy carries the read failure. If the read succeeds but FinishLoad throws, the
                // catch below replaces it with the migration message.
                var baseCfg = TryReadConfig(BackupPath, out var bakWhy);
                if (baseCfg != null)
                {
                    try
                    {
                        RecoveryLog("改用 zenith_state.json.bak 载入（Tiles=" + baseCfg.Tiles.Count + "）");
                        // With fromBackup set, FinishLoad neither saves nor reports a file load,
                        // and the corrupt main file remains. A later Save writes the main file,
                        // and because that file cannot be read, the existing .bak is not
                        // overwritten.
                        return FinishLoad(baseCfg, fromBackup: true);
                    }
                    catch (Exception ex) { bakWhy = "迁移异常：" + ex.Message; }
                }

                RecoveryLog("备份不可用（" + (bakWhy ?? "未知") + "），改用默认配置；第一次 Save 前复核损坏副本");
                // Only this path sets the flag. It stops the default config below from being
                // written and makes the first Save check the corrupt copy again.
                _pendingDefaultSave = true;
            }

            var cfg = CreateDefaultConfig();
            // Leftover Boxes folders become tiles even in the default config. The default is then
            // saved unless pending, so a missing main file is written right away but a corrupt one
            // is not.
            RecoverOrphanBoxes(cfg, ConfigDir);
            // ★ pending 时不写盘：主文件保持损坏原样，首次 Save 前复核副本仍在
            if (!_pendingDefaultSave) Save(cfg);
            return cfg;
        }

        /// <summary>
        /// Never throws. It returns null and sets reason for a missing file, unreadable or invalid
        /// JSON, a null result, or null or empty Tiles. Callers can therefore assume Tiles is
        /// non-empty.
        /// </summary>
        private static ZenithConfig TryReadConfig(string path, out string reason)
        {
            reason = null;
            try
            {
                if (!File.Exists(path)) { reason = "文件不存在"; return null; }
                var json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<ZenithConfig>(json, JsonOpts);
                if (cfg == null) { reason = "反序列化为 null"; return null; }
                if (cfg.Tiles == null || cfg.Tiles.Count == 0) { reason = "Tiles 为 0"; return null; }
                return cfg;
            }
            catch (Exception ex) { reason = "异常：" + ex.Message; return null; }
        }

        /// <summary>把坏掉的主文件原样留一份；若已有内容相同的副本则复用。不触碰原文件。</summary>
        private static string PreserveCorruptCopy()
        {
            // Any I/O error is logged and turned into null. EnsureCorruptCopy and the recovery log
            // treat null as meaning no copy exists.
            try
            {
                if (!File.Exists(ConfigPath)) return null;
                var bad = File.ReadAllBytes(ConfigPath);
                // The names carry a yyyyMMdd_HHmmss stamp, so an ordinal sort puts the newest copy
                // last. Only that copy is compared. Identical bytes mean repeated failed starts
                // reuse one copy instead of piling up duplicates.
                var dst = Directory.GetFiles(ConfigDir, "zenith_state.corrupt_*.json")
                    .OrderBy(p => p, StringComparer.Ordinal).LastOrDefault();
                if (dst != null && File.ReadAllBytes(dst).SequenceEqual(bad)) return dst;

                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                dst = Path.Combine(ConfigDir, "zenith_state.corrupt_" + stamp + ".json");
                // Two failures within the same second would collide on the stamp, so a
                // six-character random suffix is added.
                if (File.Exists(dst)) dst = Path.Combine(ConfigDir, "zenith_state.corrupt_" + stamp + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
                // overwrite false keeps an existing copy from being replaced if a file appears
                // under this name between the check and the copy.
                File.Copy(ConfigPath, dst, overwrite: false);
                return dst;
            }
            catch (Exception ex) { RecoveryLog("保留损坏副本失败：" + ex.Message); return null; }
        }

        /// <summary>pending 期间第一次 Save 前的额外复核：损坏副本仍在原位，否则重新保留。</summary>
        private static bool EnsureCorruptCopy()
        {
            // With no main file there is nothing for Save to overwrite, so no copy is required.
            if (!File.Exists(ConfigPath)) return true;                 // 无主文件可覆盖，副本不存在也无碍
            if (_corruptCopyPath != null && File.Exists(_corruptCopyPath)) { RecoveryLog("首次 Save 前复核：损坏副本仍在 " + _corruptCopyPath); return true; }
            _corruptCopyPath = PreserveCorruptCopy();                  // 副本丢失则重新保留
            RecoveryLog("首次 Save 前复核：损坏副本重新保留为 " + (_corruptCopyPath ?? "(失败)"));
            // Returns false only when a missing copy could not be preserved again. Save then
            // aborts without writing anything.
            return _corruptCopyPath != null;
        }

        private static ZenithConfig FinishLoad(ZenithConfig cfg, bool fromBackup)
        {
            bool versionChanged = !string.Equals(cfg.Version, CurrentVersion, StringComparison.OrdinalIgnoreCase);
            foreach (var t in cfg.Tiles)
            {
                if (t.Type == TileType.TodoBox && t.Height == 490) t.Height = 430;
                if (t.OpacityPercent < 40) t.OpacityPercent = 50;
                // A version change turns on background blur for every tile, whatever it was set to
                // before.
                if (versionChanged) t.BlurBackground = true;

                if (versionChanged)
                {
                    // Drops items whose title starts with one fixed prefix and whose FilePath is
                    // set but no longer exists on disk.
                    t.Items.RemoveAll(item => item.Title.StartsWith("2026年Q3财务规划", StringComparison.Ordinal)
                                              && !string.IsNullOrEmpty(item.FilePath) && !File.Exists(item.FilePath));

                    foreach (var item in t.Items)
                    {
                        item.Title = ZenithGlassRenderer.SanitizeGdiString(item.Title);
                        // Items carrying any of the three countdown tags but no date become
                        // Countdown items due 15 days from today.
                        if ((item.Tag == "倒数" || item.Tag == "⏳ 倒数" || item.Tag == "⏳ 倒数纪念") && !item.TargetDate.HasValue)
                        {
                            item.ItemType = TodoItemType.Countdown;
                            item.TargetDate = DateTime.Today.AddDays(15);
                        }
                        else if ((item.Tag == "倒数" || item.Tag == "⏳ 倒数" || item.Tag == "⏳ 倒数纪念")
                                 && item.ItemType == TodoItemType.Normal && item.TargetDate.HasValue && !item.ReminderTime.HasValue)
                        {
                            // Tagged Normal items that already have a date keep it and become
                            // Countdown items only when no reminder is set. Items with a reminder
                            // stay Normal.
                            item.ItemType = TodoItemType.Countdown;
                        }
                    }

                    if (t.Type == TileType.TodoBox)
                    {
                        bool has = t.Items.Any(it => it.ItemType == TodoItemType.Countdown || it.ItemType == TodoItemType.Anniversary);
                        if (!has)
                        {
                            // The sample date is 40 days from today at 14:38, repeats yearly and
                            // gives 3 days of lead time.
                            var anniversary1 = new TileCustomItem
                            {
                                Title = "妈妈生日",
                                ItemType = TodoItemType.Anniversary,
                                IsAnniversaryRepeatYearly = true,
                                TargetDate = DateTime.Today.AddDays(40).AddHours(14).AddMinutes(38),
                                ReminderLeadDays = 3,
                                Tag = "⏳ 倒数",
                                PriorityColor = "#FFC32D"
                            };
                            // The first two steps start completed, so the sample shows partial
                            // progress.
                            anniversary1.Steps.Add(new TodoStepItem { Title = "订购双层祝寿水果蛋糕", IsCompleted = true });
                            anniversary1.Steps.Add(new TodoStepItem { Title = "挑选鲜花康乃馨礼盒", IsCompleted = true });
                            anniversary1.Steps.Add(new TodoStepItem { Title = "预定晚间特色家庭餐厅包厢", IsCompleted = false });
                            t.Items.Insert(0, anniversary1);

                            // The date is built from today's year plus one, so it always points
                            // into the next calendar year. Insert(1) places it right after the
                            // anniversary.
                            var countdown1 = new TileCustomItem
                            {
                                Title = "春节除夕过年倒计时",
                                ItemType = TodoItemType.Countdown,
                                TargetDate = new DateTime(DateTime.Today.Year + 1, 2, 6),
                                ReminderLeadDays = 7,
                                Tag = "⏳ 倒数",
                                Notes = "提前购置腊味年货、春联福字，给父母备新年大红包",
                                PriorityColor = "#00DCA0"
                            };
                            t.Items.Insert(1, countdown1);
                        }
                        t.ActiveTodoTag = "主页";
                        t.HasDesktopAssistantHome = true;
                        t.IsCollapsed = false;
                        if (string.IsNullOrEmpty(t.Title) || t.Title.Contains("今日灵动事项")) t.Title = "🐱 天才猫桌面";
                    }
                }
            }
            if (!cfg.Tiles.Any(t => t.Type == TileType.TodoBox))
            {
                var defaultTodo = new TileConfig
                {
                    Title = "🐱 天才猫桌面",
                    Subtitle = "待办事项与效率主控",
                    Type = TileType.TodoBox,
                    ViewMode = TileViewMode.Grid,
                    X = 80, Y = 100, Width = 360, Height = 430,
                    OpacityPercent = 50,
                    BlurBackground = true,
                    ThemeColorHex = "#0078D4",
                    ActiveTodoTag = "主页",
                    HasDesktopAssistantHome = true,
                    IsCollapsed = false
                };
                defaultTodo.Items.Add(new TileCustomItem { Title = "🐾 欢迎使用天才猫桌面！双击即可编辑事项", Tag = "今日要事", PriorityColor = "#0078D4", CreatedAt = DateTime.UtcNow });
                defaultTodo.Items.Add(new TileCustomItem { Title = "⏰ 支持自然语言识别时间，如“下午3点开会”", Tag = "日程提醒", ReminderTime = DateTime.Today.AddHours(15), ReminderEnabled = true, PriorityColor = "#FAAD14", CreatedAt = DateTime.UtcNow });
                defaultTodo.Items.Add(new TileCustomItem { Title = "💡 桌面整理、快速搜索与效率快捷键已就绪", Tag = "灵感便签", PriorityColor = "#722ED1", CreatedAt = DateTime.UtcNow });
                cfg.Tiles.Insert(0, defaultTodo);
                versionChanged = true;
            }
            // The version is stamped after migration, so the next load of the saved file skips the
            // migration pass.
            cfg.Version = CurrentVersion;
            RecoverOrphanBoxes(cfg, ConfigDir);
            // Only main-file loads that changed something are written back. Backup loads never
            // save here, which keeps the corrupt main file untouched.
            if (versionChanged && !fromBackup) Save(cfg);
            LastLoadFromFile = !fromBackup;
            return cfg;
        }

        /// <summary>每天首次 Save 才另存一份快照（zenith_state_yyyyMMdd.json），保留最近 14 份。
        /// 更旧的快照移入 _to_delete 子目录，不直接删除。</summary>
        private static void DailyBackupOnce(string sourcePath)
        {
            try
            {
                var dir = Path.Combine(ConfigDir, "backups");
                // CreateDirectory does nothing when the folder already exists, so calling it on
                // every Save costs little.
                Directory.CreateDirectory(dir);
                var today = DateTime.Now.ToString("yyyyMMdd");
                var dst = Path.Combine(dir, "zenith_state_" + today + ".json");
                // The snapshot is taken only when today's file is missing, so it happens on the
                // first Save of the day. Because Save passes the current main file before
                // replacing it, the snapshot holds the state from before that day's first change.
                if (!File.Exists(dst))
                {
                    File.Copy(sourcePath, dst, overwrite: false);
                    RecoveryLog("每日备份：" + dst);
                }
                // yyyyMMdd names sort chronologically under ordinal order, so the oldest come
                // first. With 16 files, the first 2 are moved and 14 remain.
                var all = Directory.GetFiles(dir, "zenith_state_*.json").OrderBy(p => p, StringComparer.Ordinal).ToList();
                if (all.Count > 14)
                {
                    var del = Path.Combine(dir, "_to_delete");
                    Directory.CreateDirectory(del);
                    foreach (var file in all.Take(all.Count - 14))
                    {
                        var target = Path.Combine(del, Path.GetFileName(file));
                        // A name clash inside _to_delete gets a random suffix, so earlier moved
                        // files are never overwritten.
                        if (File.Exists(target)) target = Path.Combine(del, Path.GetFileNameWithoutExtension(file) + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
                        File.Move(file, target);
                    }
                }
            }
            catch (Exception ex) { RecoveryLog("每日备份失败：" + ex.Message); }
        }

        /// <summary>
        /// Appends one timestamped line to config_recovery.log. Every error is swallowed, so
        /// logging never interrupts a load or a save.
        /// </summary>
        private static void RecoveryLog(string msg)
        {
            try
            {
                Directory.CreateDirectory(ConfigDir);
                File.AppendAllText(Path.Combine(ConfigDir, "config_recovery.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>自检：在指定测试目录中执行一次加载与 Save，
        /// 报告加载前后主文件是否变化、损坏副本与每日备份的情况。临时换成测试目录，退出后还原。</summary>
        internal static string SelfTest(string testDir)
        {
            var sb = new System.Text.StringBuilder();
            // The previous override is kept and restored in finally, so the real ConfigDir returns
            // even when the test throws.
            var saveDir = TestDirOverride;
            TestDirOverride = testDir;
            try
            {
                // The main file's bytes are captured before loading to check whether loading
                // itself wrote anything.
                var before = File.Exists(ConfigPath) ? File.ReadAllBytes(ConfigPath) : null;
                var cfg = LoadOrCreateDefault();
                var after = File.Exists(ConfigPath) ? File.ReadAllBytes(ConfigPath) : null;
                sb.AppendLine("load: fromFile=" + LastLoadFromFile + " tiles=" + cfg.Tiles.Count + " pendingDefaultSave=" + _pendingDefaultSave);
                sb.AppendLine("main before load=" + (before == null ? "absent" : before.Length + " bytes"));
                // Absent before and after counts as unchanged. Absent before but present after
                // counts as changed, which is the expected result for a first run, where defaults
                // are saved immediately.
                bool mainUnchanged = before == null ? after == null : (after != null && before.SequenceEqual(after));
                sb.AppendLine("main unchanged by load=" + mainUnchanged);
                sb.AppendLine("corrupt copy=" + (_corruptCopyPath ?? "-"));

                // This Save goes through the pending check, so with a corrupt main file it
                // exercises the corrupt-copy verification.
                Save(cfg);
                var mainCfg = TryReadConfig(ConfigPath, out var why);
                // A value of -1 with a reason means the main file still cannot be read after Save,
                // for example when the first Save aborted.
                sb.AppendLine("after save: main tiles=" + (mainCfg == null ? "-1 (" + why + ")" : mainCfg.Tiles.Count.ToString()) + " pendingDefaultSave=" + _pendingDefaultSave);
                sb.AppendLine("corrupt copies=" + string.Join(", ", Directory.GetFiles(ConfigDir, "zenith_state.corrupt_*.json").Select(p => Path.GetFileName(p))));
                var bdir = Path.Combine(ConfigDir, "backups");
                sb.AppendLine("backups=" + (Directory.Exists(bdir) ? string.Join(", ", Directory.GetFiles(bdir, "zenith_state_*.json").Select(p => Path.GetFileName(p))) : "(none)"));
            }
            catch (Exception ex) { sb.AppendLine("selftest failed: " + ex.Message); }
            finally { TestDirOverride = saveDir; }
            return sb.ToString();
        }

        /// <summary>
        /// Each subfolder of Boxes whose name matches no tile Id (ignoring case) and that has at
        /// least one entry becomes a new IconBox tile. Each tile gets one item per file or folder
        /// inside it. Errors end the scan silently, but tiles already added stay.
        /// </summary>
        private static void RecoverOrphanBoxes(ZenithConfig cfg, string configDir)
        {
            try
            {
                var bxDir = Path.Combine(configDir, "Boxes");
                if (!Directory.Exists(bxDir)) return;
                var dirs = Directory.GetDirectories(bxDir);
                // Recovered tiles are placed left to right, 440 apart, with X capped at 1200.
                // Their X values are 460, 900, 1200, then 1200 again.
                int offsetX = 460;
                foreach (var d in dirs)
                {
                    var boxId = Path.GetFileName(d);
                    bool exists = cfg.Tiles.Any(t => string.Equals(t.Id, boxId, StringComparison.OrdinalIgnoreCase));
                    if (exists) continue;

                    var files = Directory.GetFileSystemEntries(d);
                    if (files.Length == 0) continue;
                    var tile = new TileConfig
                    {
                        Id = boxId,
                        Title = "已整理桌面文件",
                        Subtitle = $"自动找回 · {files.Length} 个项目",
                        Type = TileType.IconBox,
                        ViewMode = TileViewMode.Grid,
                        ShowCategoryBar = true,
                        BlurBackground = true,
                        OpacityPercent = 50,
                        X = Math.Min(1200, offsetX), Y = 100,
                        Width = 420, Height = 520,
                        ThemeColorHex = "#00DCA0"
                    };
                    offsetX += 440;
                    foreach (var f in files)
                    {
                        bool isDir = Directory.Exists(f);
                        var name = Path.GetFileName(f);
                        tile.Items.Add(new TileCustomItem
                        {
                            Title = name,
                            FilePath = f,
                            IsDirectory = isDir,
                            Tag = isDir ? "文件夹" : "文件",
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                    cfg.Tiles.Add(tile);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Promo demo mode returns before any disk access. It leaves the pending flag set, so the
        /// corrupt-copy check still runs on a later real Save.
        /// </summary>
        public static void Save(ZenithConfig config)
        {
            // 宣传 Demo 模式下不写入个人数据
            if (Services.Promo.PromoDemo.Active) { Services.Promo.PromoDemo.Blocked("ConfigurationService.Save"); return; }
            try
            {
                if (!Directory.Exists(ConfigDir)) Directory.CreateDirectory(ConfigDir);

                // infra-wave-4：默认配置降级后的【首次】Save。主文件此前从未被触碰，
                // 这里第一次动手之前复核损坏副本仍在原位——丢了就中止，不再写任何东西。
                if (_pendingDefaultSave)
                {
                    // The pending flag is cleared only after the copy is verified. The check
                    // therefore runs once, and an aborted Save retries it next time.
                    if (!EnsureCorruptCopy())
                    {
                        RecoveryLog("首次 Save 已中止：无法确认损坏副本，zenith_state.json 保持不动");
                        return;
                    }
                    _pendingDefaultSave = false;
                }
                var json = JsonSerializer.Serialize(config, JsonOpts);
                var tmp = ConfigPath + ".tmp";
                // The new content goes to .tmp first, so a failed serialization or write never
                // truncates the main file.
                File.WriteAllText(tmp, json);
                // ★ 换主文件之前补一份 .bak：当前通过读校验的主配置被原样拷走（因为下面就要被
                // 新内容覆盖），而不是只依赖上一路 Save 留下的备份。主文件若已损坏就没有"当前主配置"
                // 可拷，此时旧 .bak 不动（照旧回退到次新备份）。
                if (File.Exists(ConfigPath) && TryReadConfig(ConfigPath, out _) != null)
                {
                    // The daily snapshot and .bak are taken only from a main file that passes
                    // TryReadConfig. When the main file is corrupt, the older .bak stays as the
                    // fallback.
                    DailyBackupOnce(ConfigPath);
                    File.Copy(ConfigPath, BackupPath, overwrite: true);
                }
                // The final move replaces the main file in one step with the fully written temp
                // file.
                File.Move(tmp, ConfigPath, overwrite: true);
            }
            catch (Exception) { }
        }

        public static ZenithConfig CreateDefaultConfig()
        {
            string userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string publicDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            var cfg = new ZenithConfig();

            var desktopLnkFiles = new List<string>();
            var desktopDocFiles = new List<string>();

            // .lnk, .exe and .url go to the app list. Everything else except .ini and .tmp goes to
            // the doc list. Duplicates by file name (ignoring case) are skipped, so a user-desktop
            // entry wins over a public one of the same name because the user desktop is scanned
            // first. GetFiles returns files only, so subfolders are ignored.
            void ScanFolder(string path)
            {
                if (!Directory.Exists(path)) return;
                var files = Directory.GetFiles(path);
                foreach (var f in files)
                {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext == ".lnk" || ext == ".exe" || ext == ".url")
                    {
                        if (!desktopLnkFiles.Any(x => Path.GetFileName(x).Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase)))
                        {
                            desktopLnkFiles.Add(f);
                        }
                    }
                    else if (ext != ".ini" && ext != ".tmp")
                    {
                        if (!desktopDocFiles.Any(x => Path.GetFileName(x).Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase)))
                        {
                            desktopDocFiles.Add(f);
                        }
                    }
                }
            }

            // An exception stops the scan but keeps whatever was collected before it.
            try
            {
                ScanFolder(userDesktop);
                ScanFolder(publicDesktop);
            }
            catch (Exception) { }

            var todoBox = new TileConfig
            {
                Title = "🐱 天才猫桌面",
                Subtitle = "待办事项与效率主控",
                Type = TileType.TodoBox,
                ViewMode = TileViewMode.Grid,
                X = 80, Y = 100, Width = 360, Height = 430,
                OpacityPercent = 50,
                BlurBackground = true,
                ThemeColorHex = "#0078D4",
                ActiveTodoTag = "主页",
                HasDesktopAssistantHome = true,
                IsCollapsed = false
            };
            todoBox.Items.Add(new TileCustomItem { Title = "🐾 欢迎使用天才猫桌面！双击即可编辑事项", Tag = "今日要事", PriorityColor = "#0078D4", CreatedAt = DateTime.UtcNow });
            todoBox.Items.Add(new TileCustomItem { Title = "⏰ 支持自然语言识别时间，如“下午3点开会”", Tag = "日程提醒", ReminderTime = DateTime.Today.AddHours(15), ReminderEnabled = true, PriorityColor = "#FAAD14", CreatedAt = DateTime.UtcNow });
            todoBox.Items.Add(new TileCustomItem { Title = "💡 桌面整理、快速搜索与效率快捷键已就绪", Tag = "灵感便签", PriorityColor = "#722ED1", CreatedAt = DateTime.UtcNow });
            cfg.Tiles.Add(todoBox);

            var appsBox = new TileConfig
            {
                Title = "常用软件",
                Subtitle = "桌面快捷方式",
                Type = TileType.IconBox,
                ViewMode = TileViewMode.Grid,
                X = 460, Y = 100, Width = 360, Height = 490,
                OpacityPercent = 50,
                ThemeColorHex = "#0078D4"
            };
            // At most 9 entries are taken, in scan order. App titles drop the extension, while doc
            // titles below keep it.
            foreach (var f in desktopLnkFiles.Take(9))
            {
                appsBox.Items.Add(new TileCustomItem
                {
                    Title = Path.GetFileNameWithoutExtension(f),
                    FilePath = f,
                    IsDirectory = false
                });
            }
            cfg.Tiles.Add(appsBox);

            var docsBox = new TileConfig
            {
                Title = "办公文件",
                Subtitle = "文档与目录整理",
                Type = TileType.IconBox,
                ViewMode = TileViewMode.Grid,
                X = 840, Y = 100, Width = 360, Height = 490,
                OpacityPercent = 50,
                ThemeColorHex = "#0078D4"
            };
            foreach (var f in desktopDocFiles.Take(9))
            {
                docsBox.Items.Add(new TileCustomItem
                {
                    Title = Path.GetFileName(f),
                    FilePath = f,
                    IsDirectory = false
                });
            }
            cfg.Tiles.Add(docsBox);

            // This box starts with no items; it is the drop target for dragged icons.
            var emptyBox = new TileConfig
            {
                Title = "新建收纳盒",
                Subtitle = "拖拽图标即可收纳",
                Type = TileType.IconBox,
                ViewMode = TileViewMode.Grid,
                X = 1220, Y = 100, Width = 360, Height = 490,
                OpacityPercent = 50,
                ThemeColorHex = "#0078D4"
            };
            cfg.Tiles.Add(emptyBox);

            return cfg;
        }
    }
}
