/*
 * Runs the self-check suites that exercise workspace tiles, configuration persistence, native
 * windows, icon drawing, search classification and COM probes, and reports pass and fail counts.
 * Each public entry point sets ZENITH_DATA_DIR to a fresh temporary folder, so configuration
 * writes land in a throwaway location, and restores the variable and deletes the folder in a
 * finally block. The Test_ methods report only through Assert, which updates the shared pass and
 * fail counters and the log list. The entry points reset those counters, run their tests in a
 * fixed order, turn the failure count into an exit code (0 or 1), and write the collected log
 * lines to a file.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

public static partial class ZenithFunctionalSelfTest
{
    /// <summary>
    /// Writes to the console and also records the line in the shared log list, so the line appears
    /// in the result file written at the end of a run. The default empty message gives a blank
    /// separator line.
    /// </summary>
    private static void LogLine(string message = "")
    {
        Console.WriteLine(message);
        _logLines.Add(message);
    }

    /// <summary>
    /// Runs only the quick-key checks and returns 0 when no assertion failed, otherwise 1. Unlike
    /// the other entry points, it does not clear the log list, set the console encoding, initialise
    /// OLE or write a log file.
    /// </summary>
    public static int RunQuickKeyTest()
    {
        // A missing variable is stored as "", so the restore in the finally block passes an empty
        // value, which in .NET removes the variable rather than leaving it set.
        string oldDataDir = Environment.GetEnvironmentVariable("ZENITH_DATA_DIR") ?? "";
        // The GUID in "N" format (32 hex digits, no dashes) gives each run its own folder, so
        // earlier or parallel runs cannot leave state that these tests would read.
        string tempDataDir = Path.Combine(Path.GetTempPath(), "ZenithQuickKeyTest_" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", tempDataDir);

        try
        {
            // The counters are reset here because Assert only ever increments them, and counts
            // from a previous run in the same process would otherwise carry over.
            _passedCount = 0;
            _failedCount = 0;
            Test_QuickKeyTargeted();
            LogLine($"快捷键专项验证：通过 {_passedCount}，失败 {_failedCount}");
            return _failedCount == 0 ? 0 : 1;
        }
        finally
        {
            // The variable is restored before the folder is deleted, and a failed delete (for
            // example, a file still locked) is ignored so that cleanup never replaces the real
            // result or exception.
            Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", oldDataDir);
            try { if (Directory.Exists(tempDataDir)) Directory.Delete(tempDataDir, true); } catch { }
        }
    }

    /// <summary>
    /// Runs the focused suite for box drag-out and reorder, embedded merge, quick keys, context
    /// menus, categories, skin rendering, settings and icon scaling. It returns 0 only if no
    /// assertion failed and no test threw.
    /// </summary>
    public static int RunTargetedTest()
    {
        string oldDataDir = Environment.GetEnvironmentVariable("ZENITH_DATA_DIR") ?? "";
        string tempDataDir = Path.Combine(Path.GetTempPath(), "ZenithTargetedTest_" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", tempDataDir);

        // OleInitialize for drag-drop tests
        Win32.OleInitialize(IntPtr.Zero);

        // The exit code starts at 1, so if anything before the summary throws, the method still
        // reports failure after the finally block runs.
        int exitCode = 1;
        try
        {
            // UTF-8 output lets the Chinese log text show correctly on the console.
            Console.OutputEncoding = Encoding.UTF8;
            _logLines.Clear();
            LogLine("==================================================================");
            LogLine("  Project Zenith 专项功能自动化验证 (收纳盒拖拽移出/换位 & 内嵌合并)");
            LogLine("==================================================================");

            _passedCount = 0;
            _failedCount = 0;

            // One try block covers all seven tests, so the first exception skips the rest of them.
            // It is logged and counted as one extra failure, which keeps the total equal to passed
            // plus failed.
            try
            {
                Test_BoxItemDragAndEmbedTargeted();
                Test_QuickKeyTargeted();
                Test_DesktopContextMenuTargeted();
                Test_DesktopItemCategoriesTargeted();
                Test_CinematicSkinStyle_And_TileRendering();
                Test_SettingsCenterAndBrandConsistency();
                Test_PerformanceAndIconScaleOptimization();
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes into the log file as
                // well as the console.
                LogLine($"[CRITICAL EXCEPTION] 专项测试异常: {ex}");
                _failedCount++;
            }

            LogLine("------------------------------------------------------------------");
            LogLine($"  专项验证总结: 共执行 {_passedCount + _failedCount} 项测试 | 通过: {_passedCount} | 失败: {_failedCount}");
            // For example, 12 passes and 0 failures give exit code 0; any single failure,
            // including a caught exception, gives 1.
            exitCode = (_failedCount == 0) ? 0 : 1;
            
            if (exitCode == 0)
            {
                LogLine("  收纳盒与快捷键深度质感/交互/无截断 专项验证 100% 通过！");
            }
            LogLine("==================================================================");
        }
        finally
        {
            try
            {
                // The same log is written next to the executable and to a fixed absolute path. One
                // try block wraps both writes, so if the first throws, the second is skipped, and
                // errors never reach the caller.
                File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "targeted_test_results.log"), _logLines);
                File.WriteAllLines(@"E:\AI\桌面\ProjectZenith\targeted_test_results.log", _logLines);
            }
            catch { }

            // This runs after the log write, so the temporary data directory stays in place while
            // the results are saved.
            Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", oldDataDir);
            try { if (Directory.Exists(tempDataDir)) Directory.Delete(tempDataDir, true); } catch { }
        }
        return exitCode;
    }

    /// <summary>
    /// The full suite runs every basic test in sequence with no catch around them, so an exception
    /// from any test ends the run early. The finally block still restores ZENITH_DATA_DIR and
    /// removes the temporary folder.
    /// </summary>
    public static int RunAllTests()
    {
        string oldDataDir = Environment.GetEnvironmentVariable("ZENITH_DATA_DIR") ?? "";
        string tempDataDir = Path.Combine(Path.GetTempPath(), "ZenithSelfTest_" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", tempDataDir);
        
        // OleInitialize for 100% full drag-drop tests
        Win32.OleInitialize(IntPtr.Zero);

        // OLE is initialised just above, before any tile window exists, so the drag-drop tests
        // further down can register drop targets on this thread.
        try
        {
            Console.OutputEncoding = Encoding.UTF8;
            _logLines.Clear();
            LogLine("==================================================================");
            LogLine("  Project Zenith 基础核心功能全面自动化自检 (Self-Test Runner)");
            LogLine("==================================================================");

            _passedCount = 0;
            _failedCount = 0;

            // The order is significant: later tests construct their own WorkspaceManager against
            // the same temporary data directory, so configuration saved by earlier tests (new
            // tiles, renamed titles) is what later loads see.
            Test_SingleInstanceMutex();
            Test_ConfigurationServiceLoadSave();
            Test_TileCreationAndNoOverlap();
            Test_TileRenaming();
            Test_TodoItemsCrud();
            Test_TileCollapseAndExpand();
            Test_TileResizing();
            Test_TileDeletionAndWindowDestruction();
            Test_ProfileSwitchingAndWindowCleanup();
            Test_NoTofuOrEmojiGlitches();
            Test_VectorIconRenderer();
            Test_EverythingSearchEngineAndCategories();
            Test_DesktopSelectionHelperCOM();
            Test_TileWindowDragDropAndAppLaunch();
            Test_TileWindowResizeLimits();
            Test_360DesktopIconBoxFeatures();
            Test_DesktopItemCategoriesTargeted();
            Test_ModernMenuSystem();
            Test_GlassShaderAnd360Texture();
            Test_MultiSelectionAndLaunchEngine();
            Test_FolderPortalNavigationAndLiveWatcher();
            Test_SmartAutoJanitorRulesEngine();
            Test_ThumbnailAndDesktopCutRestore();
            Test_SettingsCenterAndBrandConsistency();
            Test_OleDropTargetAndDesktopFileCut();
            Test_PrireNorIcon_And_TodoBox();
            Test_PrireNorQuickKey_And_SettingsAppearance();
            Test_PrireNorCountdown_And_MultiSteps();
            Test_TodoBoxResizeGrip_And_DetailedCountdownPage();
            // The Pawste suite reports one overall result through an out list of lines. Only lines
            // that begin with "FAIL" are joined with "; " into the detail, so a passing run has an
            // empty detail.
            Assert(Pawste.PawsteSelfTest.RunAll(out var pawsteLines), "猫抓板 Pawste 自检", string.Join("; ", pawsteLines.Where(l => l.StartsWith("FAIL"))));

            LogLine("------------------------------------------------------------------");
            LogLine($"  测试总结: 共执行 {_passedCount + _failedCount} 项测试 | 通过: {_passedCount} | 失败: {_failedCount}");
            int finalCode;
            // Any failure count above zero selects exit code 1 and the hint to check the failure
            // lines above it.
            if (_failedCount == 0)
            {
                LogLine("  所有基础功能（新建、删除、重命名、待办、工作区切换、无残影、文件夹穿透与重映射）100% 验收通过！");
                LogLine("==================================================================");
                finalCode = 0;
            }
            else
            {
                LogLine("  存在未通过的测试项，请检查上方失败日志！");
                LogLine("==================================================================");
                finalCode = 1;
            }

            try
            {
                // Only the local results file is written here, and any I/O error is swallowed, so
                // the return value depends on the assertions alone.
                string? exeDir = AppDomain.CurrentDomain.BaseDirectory;
                File.WriteAllLines(Path.Combine(exeDir, "test_results.log"), _logLines);
            }
            catch { }

            return finalCode;
        }
        finally
        {
            // As in the other entry points, restoring an empty string removes the variable if it
            // was not set before the run.
            Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", oldDataDir);
            try
            {
                if (Directory.Exists(tempDataDir)) Directory.Delete(tempDataDir, true);
            }
            catch { }
        }
    }

    /// <summary>
    /// Central reporting point: it increments exactly one counter per call, prints a coloured
    /// prefix to the console, and appends a plain-text copy to the log list. A test name therefore
    /// counts once per Assert call, not once per test method.
    /// </summary>
    private static void Assert(bool condition, string testName, string detail = "")
    {
        string prefix = condition ? "[PASS]" : "[FAIL]";
        // Builds the log form of the line, which adds "-> detail" only when detail is non-empty.
        // Without a detail, the line ends in a trailing space.
        string logLine = $"  {prefix} {testName} {(string.IsNullOrEmpty(detail) ? "" : "-> " + detail)}";
        if (condition)
        {
            _passedCount++;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("  [PASS] ");
            Console.ResetColor();
            Console.WriteLine(testName + " " + (string.IsNullOrEmpty(detail) ? "" : "-> " + detail));
        }
        else
        {
            _failedCount++;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write("  [FAIL] ");
            Console.ResetColor();
            Console.WriteLine(testName + " " + (string.IsNullOrEmpty(detail) ? "" : "-> " + detail));
        }
        // The log line is added after the console output, and it holds the prefix as text because
        // the console colour cannot be stored in the file.
        _logLines.Add(logLine);
    }

    // ---------------------------------------------------------
    // 1. 单实例互斥自检 - 验证只能执行单一守护进程实例
    // ---------------------------------------------------------
    private static void Test_SingleInstanceMutex()
    {
        Console.WriteLine("\n[1. 单实例互斥测试]");
        // The GUID suffix keeps the test mutex separate from any mutex a running instance might
        // hold. The "Global\\" prefix places the name in the machine-wide namespace that the real
        // single-instance check would use.
        string mutexName = "Global\\ZenithWorkspace_SingleInstance_Test_" + Guid.NewGuid().ToString("N");
        using Mutex firstMutex = new Mutex(true, mutexName, out bool created1);
        // The first constructor call creates the named mutex, so created1 should be true.
        Assert(created1, "首次获取互斥体成功", "created: " + created1);

        using Mutex secondMutex = new Mutex(true, mutexName, out bool created2);
        // The second Mutex opens the existing object by the same name, so createdNew reports
        // false. Both handles are disposed at the end of the method through using.
        Assert(!created2, "二次尝试获取互斥体被正确拒绝（防止重复多开）", "created: " + created2);
    }

    // ---------------------------------------------------------
    // 2. 配置持久化与状态读写自检
    // ---------------------------------------------------------
    private static void Test_ConfigurationServiceLoadSave()
    {
        Console.WriteLine("\n[2. 配置持久化与状态读取测试]");
        // The configuration must come back with at least one tile, because the lines below write
        // to Tiles[0].
        var config = ConfigurationService.LoadOrCreateDefault();
        bool loadSuccess = config != null && config.Tiles.Count > 0;
        Assert(loadSuccess, "成功加载默认配置并包含初始工作区盒子", "盒子数: " + (config?.Tiles.Count));

        // 测试保存与落盘修改
        string newValue = "自动化测试写入_" + DateTime.UtcNow.Ticks.ToString();
        // The tick count makes the subtitle different on every run, so a matching value after
        // reload proves that this save reached disk.
        config.Tiles[0].Subtitle = newValue;
        ConfigurationService.Save(config);

        // 重新加载比对
        var reloaded = ConfigurationService.LoadOrCreateDefault();
        // The reload goes through the same load path, so the comparison covers both serialization
        // and deserialization of the changed field.
        Assert(reloaded.Tiles[0].Subtitle == newValue, "配置保存与磁盘二次反序列化完全一致", "Subtitle: " + reloaded.Tiles[0].Subtitle);
    }

    // ---------------------------------------------------------
    // 3. 新建工作区与智能防重叠网格排布自检
    // ---------------------------------------------------------
    private static void Test_TileCreationAndNoOverlap()
    {
        Console.WriteLine("\n[3. 新建工作区与防重叠测试]");
        // The manager is disposed at the end of the method through using, as in every test that
        // creates one.
        using var mgr = new WorkspaceManager();
        int oldCount = mgr.Tiles.Count;

        // 创建第 1 个新盒子
        mgr.CreateNewTile();
        // The count must rise by exactly one: with 3 tiles before, 4 are expected.
        Assert(mgr.Tiles.Count == oldCount + 1, "新建工作区成功，内存窗口列表递增", "当前盒子数: " + mgr.Tiles.Count);

        var lastTile = mgr.Tiles.Last();
        Assert(lastTile.Hwnd != IntPtr.Zero && Win32.IsWindow(lastTile.Hwnd), "新建工作区分配有效 Win32 原生句柄", "HWND: " + lastTile.Hwnd);

        // Compares the new tile with the one just before it. This needs at least two tiles, which
        // holds when the default configuration has one or more tiles plus the one just created.
        var tile2 = mgr.Tiles[mgr.Tiles.Count - 2];
        // Passes if either coordinate differs. It checks only against the previous tile, not
        // against every tile.
        bool posChanged = lastTile.Config.X != tile2.Config.X || lastTile.Config.Y != tile2.Config.Y;
        Assert(posChanged, "智能网格排布已规避与已有盒子完全重合", $"新盒子坐标: ({lastTile.Config.X}, {lastTile.Config.Y}), 前盒子: ({tile2.Config.X}, {tile2.Config.Y})");
    }

    // ---------------------------------------------------------
    // 4. 工作区重命名自检
    // ---------------------------------------------------------
    private static void Test_TileRenaming()
    {
        Console.WriteLine("\n[4. 重命名工作区测试]");
        using var mgr = new WorkspaceManager();
        var targetTile = mgr.Tiles.First();
        // A 6-character slice of a GUID keeps the title short while making it differ between runs.
        string newTitle = "重命名核心看板_" + Guid.NewGuid().ToString("N").Substring(0, 6);

        // 模拟重命名操作
        targetTile.Config.Title = newTitle;
        // Saves mgr.Config after changing targetTile.Config, so the tile's config object must be
        // the same one held in the manager's configuration for the rename to persist.
        ConfigurationService.Save(mgr.Config);

        var reloaded = ConfigurationService.LoadOrCreateDefault();
        // Looks the tile up by Id rather than by position, so reordering during save or load does
        // not affect the check.
        var persisted = reloaded.Tiles.FirstOrDefault(t => t.Id == targetTile.Config.Id);
        Assert(persisted?.Title == newTitle, "工作区重命名已成功持久化至状态配置", "新名称: " + persisted?.Title);
    }

    // ---------------------------------------------------------
    // 5. 待办任务与收纳项增删改查 (CRUD) 自检
    // ---------------------------------------------------------
    private static void Test_TodoItemsCrud()
    {
        Console.WriteLine("\n[5. 待办与收纳项 CRUD (增删改查) 测试]");
        using var mgr = new WorkspaceManager();
        // Accepts a Type equal to 0 or ProjectWorkspace. If neither matches, a new tile is created
        // and used.
        var projTile = mgr.Tiles.FirstOrDefault(t => t.Config.Type == 0 || t.Config.Type == TileType.ProjectWorkspace);
        if (projTile == null)
        {
            mgr.CreateNewTile();
            projTile = mgr.Tiles.Last();
        }

        // The starting count is the baseline that both the add check and the remove check compare
        // against.
        int initialItems = projTile.Config.Items.Count;

        // 1. Create / Add Item
        string testItemTitle = "自动化单元测试待办任务";
        // The item is added straight to the config list, not through a tile API, so the test
        // covers the data model and persistence only.
        projTile.Config.Items.Add(new TileCustomItem { Title = testItemTitle, IsCompleted = false });
        ConfigurationService.Save(mgr.Config);
        Assert(projTile.Config.Items.Count == initialItems + 1, "添加项目成功", $"项数: {projTile.Config.Items.Count}");

        // 2. Read / Update Item
        var addedItem = projTile.Config.Items.Last();
        addedItem.IsCompleted = true;
        ConfigurationService.Save(mgr.Config);

        // Reloads from disk and reads the last item, so the check depends on item order being kept
        // through serialization.
        var reloadedCfg = ConfigurationService.LoadOrCreateDefault();
        var reloadedTile = reloadedCfg.Tiles.First(t => t.Id == projTile.Config.Id);
        Assert(reloadedTile.Items.Last().IsCompleted, "状态更新并成功保存", "IsCompleted: true");

        // 3. Delete / Remove Item
        projTile.Config.Items.RemoveAt(projTile.Config.Items.Count - 1);
        ConfigurationService.Save(mgr.Config);
        // This compares the in-memory count after RemoveAt. The save on the line before is not
        // reloaded here.
        Assert(projTile.Config.Items.Count == initialItems, "删除单项成功，数量复原", $"项数: {projTile.Config.Items.Count}");
    }

    // ---------------------------------------------------------
    // 6. 折叠 / 展开功能自检
    // ---------------------------------------------------------
    private static void Test_TileCollapseAndExpand()
    {
        Console.WriteLine("\n[6. 工作区折叠与展开测试]");
        using var mgr = new WorkspaceManager();
        var tile = mgr.Tiles.First();
        // The original height is captured first so that the expand step can be checked against it.
        int originalH = tile.Config.Height;

        // 折叠
        tile.Config.IsCollapsed = true;
        var rectCollapsed = tile.Bounds;
        // Bounds is read right after the flag changes, so the test expects Bounds to be derived
        // from Config on every read. A collapsed tile must report exactly 42.
        bool isShrunk = rectCollapsed.Height == 42;
        Assert(isShrunk, "工作区折叠成功，高度缩小至标题栏 42px", "高度: " + tile.Bounds.Height);

        // 展开
        tile.Config.IsCollapsed = false;
        var rectExpanded = tile.Bounds;
        // Expanding must give back the stored height unchanged. For example, 500 stays 500 after a
        // collapse and expand.
        bool isRestored = rectExpanded.Height == originalH;
        Assert(isRestored, "工作区展开成功，高度恢复至原始尺寸", "高度: " + tile.Bounds.Height);
    }

    // ---------------------------------------------------------
    // 7. 窗口伸展调整大小自检
    // ---------------------------------------------------------
    private static void Test_TileResizing()
    {
        Console.WriteLine("\n[7. 尺寸拉伸调整测试]");
        using var mgr = new WorkspaceManager();
        var tile = mgr.Tiles.First();

        // 调整尺寸
        tile.Config.Width = 420;
        // Only the config values are set. Bounds must reflect them at once: 420 by 500.
        tile.Config.Height = 500;

        bool matched = tile.Bounds.Width == 420 && tile.Bounds.Height == 500;
        Assert(matched, "尺寸拉伸调整成功", "尺寸: " + tile.Bounds.Width + "x" + tile.Bounds.Height);
    }

    // ---------------------------------------------------------
    // 8. 删除窗口与彻底销毁句柄自检 (防残影手段！)
    // ---------------------------------------------------------
    private static void Test_TileDeletionAndWindowDestruction()
    {
        Console.WriteLine("\n[8. 删除工作区与窗口彻底销毁测试 (防残影重影)]");
        using var mgr = new WorkspaceManager();
        // A fresh tile is created so that deleting it does not remove a tile that later tests rely
        // on.
        mgr.CreateNewTile();
        var lastTile = mgr.Tiles.Last();
        IntPtr hwnd = lastTile.Hwnd;
        string tileId = lastTile.Config.Id;

        Assert(Win32.IsWindow(hwnd), "新建待删窗口当前有效存在", "HWND: " + hwnd);

        // 触发删除
        mgr.DeleteTile(lastTile);
        // Matches by Id because the tile object itself has been removed from the list.
        Assert(!mgr.Tiles.Any(t => t.Config.Id == tileId), "工作区已从内存列表中安全移除", "");

        // 验证残影！！底层 HWND 必须完全失活，防止任何遮挡或残影！
        bool windowStillAlive = Win32.IsWindow(hwnd);
        // IsWindow on the saved handle must return false after deletion, showing that the native
        // window was destroyed and not just hidden.
        Assert(!windowStillAlive, "Win32.DestroyWindow 彻底生效，系统确认无残存僵尸窗口 (杜绝幽灵残影)", "IsWindow: " + windowStillAlive);

        // 持久化已同步
        var config = ConfigurationService.LoadOrCreateDefault();
        // Loading again from disk shows that DeleteTile also saved the change.
        Assert(!config.Tiles.Any(t => t.Id == tileId), "磁盘持久化配置中该工作区已彻底移除", "");
    }

    // ---------------------------------------------------------
    // 9. 情境工作区 (Profile) 切换与新旧工作区零重影自检
    // ---------------------------------------------------------
    private static void Test_ProfileSwitchingAndWindowCleanup()
    {
        Console.WriteLine("\n[9. 情境工作区切换与旧窗口零泄漏测试]");
        using var mgr = new WorkspaceManager();

        // The handles are copied before the switch, because the tile list is replaced when the
        // profile changes.
        var initialHwnds = mgr.Tiles.Select(t => t.Hwnd).ToList();

        // 1. 切换至开发冲刺工作区
        mgr.SwitchProfile("dev");
        // The "dev" profile is recognised here only by a tile title that contains the Chinese word
        // for development.
        bool foundDevBoard = mgr.Tiles.Any(t => t.Config.Title.Contains("开发"));
        Assert(foundDevBoard, "成功切换至'极客开发冲刺'工作区", "盒子数: " + mgr.Tiles.Count);

        // 核心校验：原有的旧 HWND 窗口必须被完全物理销毁！
        bool oldWindowsAnyAlive = initialHwnds.Any(h => Win32.IsWindow(h));
        // Fails if any one of the old handles still refers to a live window.
        Assert(!oldWindowsAnyAlive, "工作区切换后，原有一切旧窗口全部被物理销毁 (无任何重叠残影)", "旧窗口遗留: " + oldWindowsAnyAlive);

        // 2. 切回默认工作区
        mgr.ResetToDefault();
        // At least two tiles are expected after returning to the default layout.
        Assert(mgr.Tiles.Count >= 2, "成功恢复默认综合工作区布局", "盒子数: " + mgr.Tiles.Count);
    }

    // ---------------------------------------------------------
    // 10. Emoji 乱码/豆腐块扫描自检
    // ---------------------------------------------------------
    private static void Test_NoTofuOrEmojiGlitches()
    {
        Console.WriteLine("\n[10. 字符乱码与 Emoji 豆腐块检测]");
        // Scans only the predefined profiles, not the user configuration saved by earlier tests.
        var profiles = ProfileManager.GetPredefinedProfiles();
        // 检查已知导致豆腐块的 Emoji 前缀
        var bannedGlyphs = new[] { "📁", "📄", "☐", "☑", "⚡", "🤖", "⏳", "🗑", "✎", "🏢", "💻", "📊", "✨", "🧹", "📦", "📡", "🔒", "🔐", "🧮", "📐", "📝", "✏", "🚀", "🔍" };

        // The flag becomes true at the first match, and the detail text is overwritten by each
        // later match.
        bool foundBannedGlyph = false;
        string glyphDetail = "";

        foreach (var p in profiles)
        {
            foreach (var t in p.Tiles)
            {
                foreach (var glyph in bannedGlyphs)
                {
                    if (t.Title.Contains(glyph) || t.Subtitle.Contains(glyph))
                    {
                        foundBannedGlyph = true;
                        glyphDetail = $"Profile: {p.Name}, Tile: {t.Title}, Char: {glyph}";
                        // This break leaves only the glyph loop for the title. Scanning goes on to
                        // the items and the other tiles, so glyphDetail ends up describing the
                        // last match found.
                        break;
                    }
                }
                foreach (var item in t.Items)
                {
                    foreach (var glyph in bannedGlyphs)
                    {
                        if (item.Title.Contains(glyph))
                        {
                            foundBannedGlyph = true;
                            glyphDetail = $"Item: {item.Title}, Char: {glyph}";
                            // For items, only the title is checked. Unlike the tile check above,
                            // the subtitle is not scanned.
                            break;
                        }
                    }
                }
            }
        }

        // The detail shows a single match, which is the last one found, even if several tiles
        // contain banned glyphs.
        Assert(!foundBannedGlyph, "所有预置配置文件、盒子标题、待办文本已 100% 杜绝 Emoji 乱码源", foundBannedGlyph ? glyphDetail : "无任何乱码源");
    }

    // ---------------------------------------------------------
    // 11. 矢量图标渲染管线自检
    // ---------------------------------------------------------
    private static void Test_VectorIconRenderer()
    {
        Console.WriteLine("\n[11. 纯 GDI+ 矢量图标几何管线测试]");
        using Bitmap bmp = new Bitmap(100, 100);
        using Graphics g = Graphics.FromImage(bmp);

        // The test only checks that drawing does not throw. Pixel output is not inspected.
        bool success = true;
        try
        {
            // The arguments are a target Graphics, an x and y position inside the 100×100 bitmap,
            // a size, and then mode flags.
            VectorIconRenderer.DrawCheckbox(g, 10, 10, 16, true);
            VectorIconRenderer.DrawCheckbox(g, 10, 30, 16, false);
            VectorIconRenderer.DrawFolderIcon(g, 10, 50, 16);
            VectorIconRenderer.DrawDocumentIcon(g, 30, 50, 16);
            VectorIconRenderer.DrawDeleteCross(g, 50, 50, 14, false);
            VectorIconRenderer.DrawCollapseArrow(g, 70, 50, 12, true, false, false);
            VectorIconRenderer.DrawCollapseArrow(g, 70, 70, 12, false, false, false);
            VectorIconRenderer.DrawPencilIcon(g, 10, 70, 12);
        }
        catch (Exception ex)
        {
            success = false;
            Console.WriteLine("  GDI+ 矢量绘制抛出异常: " + ex.Message);
        }

        Assert(success, "GDI+ 矢量图标渲染管线完全正常，几何图形绘制无崩溃", "");
    }

    // ---------------------------------------------------------
    // 12. 搜索分类扩展名引擎与 Everything 调度自检
    // ---------------------------------------------------------
    private static void Test_EverythingSearchEngineAndCategories()
    {
        Console.WriteLine("\n[12. 搜索分类扩展名引擎与 Everything 调度测试]");

        // 分类枚举完整性
        Assert(CategoryHelper.AllCategories.Length == 7, "具备完整的 7 大分类检索体系 (全部/文档/目录/图片/程序/压缩包/影音)", $"分类数: {CategoryHelper.AllCategories.Length}");

        // 分类扩展名智能识别测试
        var (catDoc, badgeDoc, _) = CategoryHelper.Classify("C:\\docs\\report.docx", false);
        // Each call to Classify returns a category and a badge; the third tuple element is
        // ignored. For zip files the badge is shorter than the category name.
        Assert(catDoc == "文档" && badgeDoc == "文档", "Word 文档 (.docx) 精准识别为文档分类", $"Category: {catDoc}, Badge: {badgeDoc}");

        var (catApp, badgeApp, _) = CategoryHelper.Classify("C:\\tools\\app.exe", false);
        Assert(catApp == "程序" && badgeApp == "程序", "可执行程序 (.exe) 精准识别为程序分类", $"Category: {catApp}, Badge: {badgeApp}");

        var (catZip, badgeZip, _) = CategoryHelper.Classify("C:\\backup\\data.zip", false);
        Assert(catZip == "压缩包" && badgeZip == "压缩", "压缩包 (.zip) 精准识别为压缩分类", $"Category: {catZip}, Badge: {badgeZip}");

        var (catImg, badgeImg, _) = CategoryHelper.Classify("C:\\photos\\img.png", false);
        Assert(catImg == "图片" && badgeImg == "图片", "图片文件 (.png) 精准识别为图片分类", $"Category: {catImg}, Badge: {badgeImg}");

        // A true second argument marks the path as a directory, so the path itself is not used to
        // decide the category.
        var (catDir, badgeDir, _) = CategoryHelper.Classify("C:\\Windows", true);
        Assert(catDir == "目录" && badgeDir == "目录", "系统目录精准识别为目录分类", $"Category: {catDir}, Badge: {badgeDir}");

        // 异步 Everything 搜索调度自检 (快速超时测试)
        var task = EverythingSearchEngine.SearchAsync("test", SearchCategory.All, 5, default);
        // Calls the search with the All category, 5 as the numeric argument and a default
        // cancellation token, then waits at most 3000 ms.
        bool waited = false;
        // Wait returns false on timeout. A faulted task throws AggregateException, which is caught
        // so that waited stays false.
        try { waited = task.Wait(3000); } catch (AggregateException) { }
        // Passes only if the task finished within the time limit without faulting or being
        // cancelled.
        bool safeCompletion = waited && task.IsCompletedSuccessfully;
        // task.Result is read only after a successful wait, so reading it cannot block. A null
        // result is reported as 0 items.
        Assert(safeCompletion, "Everything 搜索异步调度在限时内平稳完成 (无死锁/无挂起)", $"结果数: {(waited ? task.Result?.Count ?? 0 : 0)}");
    }

    // ---------------------------------------------------------
    // 13. 桌面选区 COM IShellWindows 探针安全自检
    // ---------------------------------------------------------
    private static void Test_DesktopSelectionHelperCOM()
    {
        Console.WriteLine("\n[13. 桌面与 Explorer 选区 COM 探针测试]");
        bool safeProbe = true;
        List<string>? result = null;
        try
        {
            // Uses the cached selection helper, whose result is expected to be a list even when
            // nothing is selected.
            result = DesktopSelectionHelper.GetDesktopSelectedPathsCached();
        }
        catch (Exception ex)
        {
            safeProbe = false;
            Console.WriteLine("  COM 探针调用异常: " + ex.Message);
        }

        // 无论结果是否存在，探针执行本身必须安全隔离 (无崩溃/无异常穿透)
        bool success = safeProbe && result != null;
        string detail = "返回列表项: " + (result?.Count ?? 0);
        Assert(success, "IShellWindows COM 探针能平稳执行桌面选区扫描 (安全异常隔离)", detail);
    }

    // ---------------------------------------------------------
    // 14. 拖拽收纳应用程序与文件夹自检
    // ---------------------------------------------------------
    private static void Test_TileWindowDragDropAndAppLaunch()
    {
        Console.WriteLine("\n[14. 文件与桌面图标拖拽收纳至工作区测试]");
        using var mgr = new WorkspaceManager();

        // 获取一个工作区
        var tile = mgr.Tiles.FirstOrDefault(t => t.Config.Type == TileType.ProjectWorkspace);
        // A new tile is created if no ProjectWorkspace tile exists, so the test always has a tile
        // to add items to.
        if (tile == null)
        {
            mgr.CreateNewTile();
            tile = mgr.Tiles.Last();
        }

        int oldItemCount = tile.Config.Items.Count;

        // 调用核心 API: 模拟拖入一个文件
        string testFilePath = @"C:\Windows\notepad.exe";
        // Calls the same entry point used for dropped files, so the test runs without real OLE
        // drag-and-drop.
        tile.AddFileItem(testFilePath);
        Assert(tile.Config.Items.Count == oldItemCount + 1, "文件/程序成功加入工作区列表", $"项数: {tile.Config.Items.Count}");

        var addedItem = tile.Config.Items.Last();
        Assert(addedItem.FilePath == testFilePath && !addedItem.IsDirectory, "正确记录文件完整物理路径与文件类型", "FilePath: " + addedItem.FilePath);

        // 测试同名防重复
        tile.AddFileItem(testFilePath);
        // Adding the same path a second time must leave the count at the baseline plus one.
        Assert(tile.Config.Items.Count == oldItemCount + 1, "防重复收纳机制生效，同一程序不重复入盒", "");

        // 测试目录收纳
        string testDirPath = @"C:\Windows";
        // The directory is a different path from the file, so it is expected to be added, which
        // makes Last() point to the new entry.
        tile.AddFileItem(testDirPath);
        var dirItem = tile.Config.Items.Last();
        // The directory flag is taken from the path at add time; only the flag is checked here,
        // and the title is printed for reference.
        Assert(dirItem.IsDirectory, "目录拖入能正确识别 IsDirectory = true", "Title: " + dirItem.Title);
    }
}
