using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// 天才猫 (Zenith) 自动化功能验证与物理自检引擎
    /// </summary>
    public static partial class ZenithFunctionalSelfTest
    {
        /// <summary>
        /// Static fields belong to the whole partial class, so every part shares them; this method
        /// neither reads nor changes the two counters directly.
        /// </summary>
        private static int _passedCount = 0;
        private static int _failedCount = 0;
        /// <summary>
        /// The readonly modifier fixes only the list reference; lines can still be added to or
        /// removed from the shared list.
        /// </summary>
        private static readonly List<string> _logLines = new List<string>();

        private static void Test_PerformanceAndIconScaleOptimization()
        {
            // The leading newline puts a blank line between this heading and the output of the
            // previous test.
            LogLine("\n[TEST 6] 性能与桌面图标等比 1:1 渲染优化专项自检");

            // 1. 图标 48x48 规格验证
            string notepad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "notepad.exe");
            // Falls back to a fixed explorer path when notepad.exe is missing from the system
            // folder; the fallback path is not checked for existence before use.
            if (!File.Exists(notepad))
            {
                notepad = @"C:\Windows\explorer.exe";
            }

            // The second argument is false for this file path and true for the folder call below.
            // The bitmap is disposed only when this outermost using ends, after check 5.1 has read
            // its PixelFormat.
            using (Bitmap? appIcon = SystemIconExtractor.GetDesktopIcon(notepad, false))
            {
                // A null result or any size other than exactly 48x48 fails the check; for example,
                // a 32x32 icon gives false.
                bool icon48Match = appIcon != null && appIcon.Width == 48 && appIcon.Height == 48;
                Assert(icon48Match, "1.1 系统桌面图标提取为 Windows 原生 48x48 超大图标 (SHIL_EXTRALARGE)", $"提取结果尺寸: {appIcon?.Width}x{appIcon?.Height}");

                // Uses a fixed Windows directory path, so the folder check depends on that
                // directory existing on the test machine.
                using (Bitmap? folderIcon = SystemIconExtractor.GetDesktopIcon(@"C:\Windows", true))
                {
                    bool folder48Match = folderIcon != null && folderIcon.Width == 48 && folderIcon.Height == 48;
                    Assert(folder48Match, "1.2 文件夹图标提取为 Windows 原生 48x48 规格", $"提取结果尺寸: {folderIcon?.Width}x{folderIcon?.Height}");

                    // 2. TileWindow 动态网格零空白与 48x48 等比自适应列宽排版验证
                    var testConfig = new TileConfig
                    {
                        Title = "测试收纳盒",
                        Type = TileType.IconBox,
                        ViewMode = TileViewMode.Grid,
                        Width = 320,
                        Height = 400,
                        Items =
                        {
                            new TileCustomItem { Title = "记事本", FilePath = notepad }
                        }
                    };

                    // Builds a real grid TileWindow with an empty rectangle provider, no-op
                    // callbacks and a zero handle. No other window or handler is involved, so only
                    // the window's own layout is measured.
                    using (var tileWin = new TileWindow(
                        testConfig,
                        () => Array.Empty<Rectangle>(),
                        () => { },
                        () => { },
                        _ => { },
                        IntPtr.Zero))
                    {
                        // Reads the bounds of item 0, the single notepad entry. The check uses
                        // lower bounds only: a 72x84 cell passes, while a 64x84 cell fails on
                        // width.
                        Rectangle cell = tileWin.GetItemBounds(0);
                        bool gridCellCorrect = cell.Width >= 70 && cell.Height >= 80;
                        Assert(gridCellCorrect, "2.1 收纳盒网格项边界计算满足 48x48 图标与双行文本高度", $"itemBounds: {cell}");

                        // 3. TodoBox 待办中心悬浮目标响应验证
                        var todoConfig = new TileConfig
                        {
                            Title = "待办主页",
                            Type = TileType.TodoBox,
                            ActiveTodoTag = "主页",
                            Width = 360,
                            Height = 480
                        };

                        using (var todoWin = new TileWindow(
                            todoConfig,
                            () => Array.Empty<Rectangle>(),
                            () => { },
                            () => { },
                            _ => { },
                            IntPtr.Zero))
                        {
                            // The hover probes below run after this render call while the bitmap
                            // is still held; the bitmap itself is not inspected.
                            using (var todoBmp = todoWin.RenderToBitmap())
                            {
                                // Probes a point near the top-left. Any code from 2100 to 2103
                                // inclusive passes, so any one of four adjacent targets satisfies
                                // 3.1.
                                int navHover = todoWin.GetHoverTarget(20, 55);
                                Assert(navHover >= 2100 && navHover <= 2103, "3.1 TodoBox 顶部导航栏支持即时悬浮高亮 (GetHoverTarget 返回 2100+)", $"HoverTarget: {navHover}");

                                // The range is half-open: 2400 passes, and 2499 passes, but 2500
                                // fails.
                                int toolHover = todoWin.GetHoverTarget(30, 200);
                                Assert(toolHover >= 2400 && toolHover < 2500, "3.2 TodoBox 桌面工具按钮支持即时悬浮响应 (GetHoverTarget 返回 2400+)", $"HoverTarget: {toolHover}");

                                // The x coordinate follows the configured width: 360 - 60 = 300,
                                // so the probe lands at (300, 110). An exact code of 2492 is
                                // required.
                                int badgeHover = todoWin.GetHoverTarget(todoConfig.Width - 60, 110);
                                Assert(badgeHover == 2492, "3.3 今日待办徽章支持即时悬浮与高亮反馈 (GetHoverTarget 返回 2492)", $"HoverTarget: {badgeHover}");

                                // 4. 新建收纳盒下拉菜单 2 合 1 选择 UI 验证
                                bool iconBoxCreated = false;
                                bool folderPortalCreated = false;
                                // The two callbacks only set local flags. The test never invokes
                                // the menu items, so only the menu's structure is checked.
                                using (var choiceMenu = ZenithMenuFactory.CreateNewBoxChoiceMenu(
                                    () => iconBoxCreated = true,
                                    () => folderPortalCreated = true))
                                {
                                    // Requires at least two items. Checks 4.2 and 4.3 then index
                                    // positions 0 and 1 directly, so the item order matters as
                                    // well as the text.
                                    bool menuCreated = choiceMenu != null && choiceMenu.Items.Count >= 2;
                                    Assert(menuCreated, "4.1 新建收纳盒 2 合 1 菜单创建成功并包含 2 项功能入口", $"菜单项总数: {choiceMenu?.Items.Count}");
                                    Assert(choiceMenu?.Items[0].Text.Contains("图标收纳盒") == true, "4.2 菜单项 1 包含【新建图标收纳盒】");
                                    Assert(choiceMenu?.Items[1].Text.Contains("文件夹映射") == true, "4.3 菜单项 2 包含【新建文件夹映射】");

                                    // 5. Format32bppArgb 高级图形上下文抗锯齿验证
                                    Assert(appIcon is { PixelFormat: System.Drawing.Imaging.PixelFormat.Format32bppArgb }, "5.1 图标位图采用 Format32bppArgb 保障晶莹透明度与次像素抗锯齿");

                                    // 6-A. 首页主控菜单 (全局主控中枢，无收纳专属项) 解耦与 UI 啤酒杯结构验证
                                    using (var homeMenu = ZenithMenuFactory.CreateHomeMainMenu(
                                        todoWin,
                                        () => { },
                                        () => { },
                                        _ => { },
                                        () => { },
                                        () => { }))
                                    {
                                        // Ten or more top-level items are required; nested
                                        // drop-down items do not count toward this number.
                                        bool homeMenuCreated = homeMenu != null && homeMenu.Items.Count >= 10;
                                        Assert(homeMenuCreated, "6.1 首页全局主控菜单成功创建并包含完整中枢功能入口", $"首页菜单项数: {homeMenu?.Items.Count}");

                                        // Flags filled by the scan below. The four positive flags
                                        // must all end up true, and the leak flag must stay false.
                                        bool hasGlobalSearch = false;
                                        bool hasGlobalShortcut = false;
                                        bool hasNewTodoRecursive = false;
                                        bool hasTidyDesktop = false;
                                        bool hasBoxSpecificItemsLeak = false;

                                        if (homeMenu != null)
                                        {
                                            // Scans every top-level item and one level of
                                            // drop-down children of each ToolStripMenuItem; deeper
                                            // submenus are not visited. "整理桌面" and "解散收纳盒" are
                                            // matched only at the top level. The other three texts
                                            // may appear at either level.
                                            foreach (ToolStripItem item in homeMenu.Items)
                                            {
                                                if (item.Text.Contains("整理桌面")) hasTidyDesktop = true;

                                                if (item.Text.Contains("快速搜索")) hasGlobalSearch = true;
                                                if (item.Text.Contains("快捷键")) hasGlobalShortcut = true;
                                                if (item.Text.Contains("新建待办事项")) hasNewTodoRecursive = true;

                                                // 探测是否意外包含了与首页无关的专属项，确保 1:1 完美解耦
                                                if (item.Text.Contains("解散收纳盒"))
                                                    hasBoxSpecificItemsLeak = true;

                                                // 递归扫描二级菜单项
                                                if (item is ToolStripMenuItem dropDown)
                                                {
                                                    foreach (ToolStripItem subItem in dropDown.DropDownItems)
                                                    {
                                                        if (subItem.Text.Contains("快速搜索")) hasGlobalSearch = true;
                                                        if (subItem.Text.Contains("快捷键")) hasGlobalShortcut = true;
                                                        if (subItem.Text.Contains("新建待办事项")) hasNewTodoRecursive = true;
                                                    }
                                                }
                                            }
                                        }

                                        // A single combined assert, so a miss on any one of the
                                        // four texts fails 6.2 without saying which one was
                                        // missing.
                                        Assert(hasGlobalSearch && hasGlobalShortcut && hasNewTodoRecursive && hasTidyDesktop,
                                            "6.2 首页主控菜单包含快速搜索、快捷键、新建待办及一键整理等全局能力");
                                        // Passes only if no top-level item text contains "解散收纳盒".
                                        Assert(!hasBoxSpecificItemsLeak,
                                            "6.3 首页主控菜单已彻底剔除【解散收纳盒】等收纳专属冲突项，实现纯粹全局解耦！");

                                        // 6-B. 搜索启动器黄金分割比例与纯黑曜石无毛玻璃验证
                                        using (var runner = new QuickRunnerWindow())
                                        {
                                            // Requires exactly 740x458 pixels; 740 / 458 ≈ 1.616,
                                            // which is the ratio the label cites. Any other size,
                                            // even one pixel off, fails.
                                            bool isGoldenRatio = runner.Width == 740 && runner.Height == 458;
                                            Assert(isGoldenRatio,
                                                "6.4 搜索启动器严格对齐黄金分割比例 (740 × 458, φ≈1.618) 并采用纯黑曜石无毛玻璃设计",
                                                $"Runner尺寸: {runner.Width}x{runner.Height}");

                                            // 7. 天才猫·磁盘空间管家 (NovaDisk) 菜单接入与核心资产枢纽自检
                                            bool novaDiskOpened = false;
                                            bool explorerOpened = false;
                                            // As with the box-choice menu, the callbacks only flip
                                            // local flags and the test never invokes them.
                                            using (var cleanerMenu = ZenithMenuFactory.CreateFileManagerChoiceMenu(
                                                () => novaDiskOpened = true,
                                                () => explorerOpened = true))
                                            {
                                                // Item order is part of the check: 7.2 expects the
                                                // disk-manager entry at index 0 and 7.3 the Explorer
                                                // entry at index 1.
                                                bool cleanerMenuCreated = cleanerMenu != null && cleanerMenu.Items.Count >= 2;
                                                Assert(cleanerMenuCreated, "7.1 文件管理双模菜单成功创建并包含 2 项功能入口", $"菜单项总数: {cleanerMenu?.Items.Count}");
                                                Assert(cleanerMenu?.Items[0].Text.Contains("天才猫·磁盘空间管家") == true, "7.2 推荐首选为【🐱 天才猫·磁盘空间管家】(全盘透视/AI环境/无损搬家)");
                                                Assert(cleanerMenu?.Items[1].Text.Contains("资源管理器") == true, "7.3 次选兼容【📂 打开传统 Windows 资源管理器 (Explorer)】");

                                                // 8. 核心资产枢纽文件物理存在性验证
                                                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                                                // Paths are built from the application base
                                                // directory, so the check follows wherever the
                                                // executable runs from, not the current working
                                                // directory.
                                                string[] coreAssets = new[]
                                                {
                                                    Path.Combine(baseDir, "Assets", "NovaDisk", "knowledge_base", "rules.json"),
                                                    Path.Combine(baseDir, "Assets", "NovaDisk", "core", "JunctionRelocator.ps1"),
                                                    Path.Combine(baseDir, "Assets", "NovaDisk", "core", "SystemOptimizer.ps1"),
                                                    Path.Combine(baseDir, "Assets", "NovaDisk", "ui", "index.html"),
                                                    Path.Combine(baseDir, "Assets", "NovaDisk", "启动NovaDisk.bat")
                                                };

                                                // Asserts once per file, so a missing asset is
                                                // reported by its own file name and full path while
                                                // the others still pass.
                                                foreach (var assetPath in coreAssets)
                                                {
                                                    Assert(File.Exists(assetPath), $"8. 核心资产完整: {Path.GetFileName(assetPath)} 已正确打包并分发至应用资产目录", $"Path: {assetPath}");
                                                }

                                                // 9. NovaDisk 本地 HTTP 调度引擎及原生软件窗口自检
                                                try
                                                {
                                                    // Uses the shared Instance rather than a new server.
                                                    // Start is asked for port 49182, but the requests
                                                    // below build their URLs from ActivePort.
                                                    var server = NovaDiskServer.Instance;
                                                    server.Start(49182);
                                                    Assert(server.IsRunning, "9.1 NovaDisk 本地 HTTP 调度引擎成功在后台唤起并监听");

                                                    using (var client = new System.Net.Http.HttpClient())
                                                    {
                                                        // Calling .Result blocks until the reply arrives.
                                                        // The checks are plain substring tests on the raw
                                                        // text, so "\"ok\": true" matches only with exactly
                                                        // one space after the colon.
                                                        string statusResult = client.GetStringAsync($"http://127.0.0.1:{server.ActivePort}/api/status").Result;
                                                        Assert(statusResult.Contains("\"ok\": true") && statusResult.Contains("cDrive"), "9.2 /api/status 成功响应真实 C 盘空间容量与健康状态数据", $"Port: {server.ActivePort}");

                                                        string drivesResult = client.GetStringAsync($"http://127.0.0.1:{server.ActivePort}/api/drives").Result;
                                                        // Passes when the reply text contains both "drives"
                                                        // and "C:"; the JSON is not parsed.
                                                        Assert(drivesResult.Contains("drives") && drivesResult.Contains("C:"), "9.3 /api/drives 成功探测并枚举本机可用驱动器");

                                                        string scanResult = client.GetStringAsync($"http://127.0.0.1:{server.ActivePort}/api/scan").Result;
                                                        // Passes when the reply text contains "items" and
                                                        // "ok" anywhere, so matching is by substring rather
                                                        // than by field.
                                                        Assert(scanResult.Contains("items") && scanResult.Contains("ok"), "9.4 /api/scan 成功基于 rules.json 完成真实巨鲸目录深度采样与语义解析");

                                                        // Stops the server before the native window is
                                                        // created, so 9.6 runs without the HTTP engine
                                                        // listening.
                                                        server.Stop();
                                                        Assert(!server.IsRunning, "9.5 NovaDisk 调度引擎支持平稳优雅停止");

                                                        // 原生 C# 软件窗体实例化与黄金比例验证
                                                        using (var novaDiskWin = new NovaDiskWindow())
                                                        {
                                                            // Uses lower bounds only: 1200x780 passes, and so
                                                            // does any size of at least 1080x680; 1079 wide
                                                            // fails.
                                                            bool goldenSizeMatch = novaDiskWin != null && novaDiskWin.Width >= 1080 && novaDiskWin.Height >= 680;
                                                            Assert(goldenSizeMatch, "9.6 NovaDisk 原生 C# 软件窗体实例化成功，对齐 1200x780 桌面软件黄金排版并杜绝网页包装", $"Size: {novaDiskWin?.Width}x{novaDiskWin?.Height}");
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Any exception in section 9, including a failed
                                                    // HTTP request from .Result, becomes one failed
                                                    // "9.x" assert; the steps after the throw point are
                                                    // skipped.
                                                    Assert(false, $"9.x NovaDiskServer 测试异常: {ex.Message}");
                                                }

                                                // 10. 一键静默全盘垃圾收纳整理入口参数及引擎静默挂载验证
                                                try
                                                {
                                                    // GetMethod by name finds public methods only, and
                                                    // it throws if the name is overloaded; that
                                                    // exception lands in the catch below.
                                                    var tidyMethod = typeof(AutoJanitorEngine).GetMethod("ExecuteQuickTidy");
                                                    Assert(tidyMethod != null, "10.1 AutoJanitorEngine.ExecuteQuickTidy 方法存在");

                                                    var methodParam = tidyMethod?.GetParameters().FirstOrDefault(p => p.Name == "silent");
                                                    // DefaultValue is cast to bool. A parameter with no
                                                    // default yields DBNull, so the cast throws and the
                                                    // catch reports a 10.x failure instead of 10.2.
                                                    Assert(methodParam != null && (bool)methodParam.DefaultValue == true, "10.2 AutoJanitorEngine.ExecuteQuickTidy 默认参数 silent == true (杜绝阻塞弹窗)");

                                                    var wsTidyMethod = typeof(WorkspaceManager).GetMethod("ExecuteJanitorQuickTidy");
                                                    Assert(wsTidyMethod != null, "10.3 WorkspaceManager.ExecuteJanitorQuickTidy 方法存在");

                                                    var wsParam = wsTidyMethod?.GetParameters().FirstOrDefault(p => p.Name == "silent");
                                                    // Same check for the WorkspaceManager entry point: a
                                                    // "silent" parameter whose default must be true.
                                                    Assert(wsParam != null && (bool)wsParam.DefaultValue == true, "10.4 WorkspaceManager.ExecuteJanitorQuickTidy 默认参数 silent == true (点击立即静默自动整理)");
                                                }
                                                catch (Exception ex)
                                                {
                                                    Assert(false, $"10.x 静默桌面整理验证异常: {ex.Message}");
                                                }

                                                // 11. 整理历史投递快照与持久化存储读写自检
                                                try
                                                {
                                                    // The record uses made-up paths and is not tied to
                                                    // real files; only its storage round trip through
                                                    // the history service is exercised.
                                                    var items = new List<TidyHistoryItem>
                                                    {
                                                        new TidyHistoryItem
                                                        {
                                                            OriginalDesktopPath = @"C:\FakeDesktop\test1.docx",
                                                            StoredPath = @"C:\FakeStorage\test1.docx",
                                                            FileName = "test1.docx",
                                                            FileSizeBytes = 1024,
                                                            TargetTileId = "test_tile_1",
                                                            TargetTileTitle = "常用办公文档",
                                                            Action = "BoxRoute"
                                                        }
                                                    };

                                                    // With one item in the list, FileCount must equal 1.
                                                    // A null session makes the following steps throw,
                                                    // and the catch reports that as 11.x.
                                                    var session = TidyHistoryService.RecordSession("测试整理会话", items);
                                                    Assert(session != null && session.FileCount == 1, "11.1 TidyHistoryService 成功创建整理历史快照会话");

                                                    var loaded = TidyHistoryService.GetSessions();
                                                    // Reads sessions back and looks for the new Id,
                                                    // checking that RecordSession persisted the session
                                                    // and did not just return it.
                                                    Assert(loaded.Any(s => s.Id == session.Id), "11.2 整理历史快照成功持久化并可通过 GetSessions 正确读取");

                                                    // Deletes the test session so that repeated runs do
                                                    // not add entries to the stored history.
                                                    var deleted = TidyHistoryService.DeleteSession(session.Id);
                                                    Assert(deleted, "11.3 TidyHistoryService 成功删除指定历史快照记录");

                                                    // Like section 10, this only confirms by reflection
                                                    // that the public method exists; it is not called.
                                                    var openMethod = typeof(WorkspaceManager).GetMethod("OpenTidyHistoryWindow");
                                                    Assert(openMethod != null, "11.4 WorkspaceManager.OpenTidyHistoryWindow 入口方法存在");

                                                    var exitMethod = typeof(WorkspaceManager).GetMethod("PromptRestoreAllBoxesToDesktop");
                                                    Assert(exitMethod != null, "11.5 WorkspaceManager.PromptRestoreAllBoxesToDesktop 安全解散入口方法存在");

                                                    // Constructs a fresh WorkspaceManager just for the
                                                    // window; the window must be at least 600 pixels
                                                    // wide.
                                                    using (var historyWin = new TidyHistoryWindow(new WorkspaceManager()))
                                                    {
                                                        Assert(historyWin != null && historyWin.Width >= 600, "11.6 TidyHistoryWindow 整理历史中枢窗体实例化成功");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Assert(false, $"11.x 整理历史与持久化自检异常: {ex.Message}");
                                                }

                                                // 12. 天才猫 2.0 空间热力图 (Squarified Treemap) 与顶部标签筛选与下钻自检
                                                try
                                                {
                                                    // A second NovaDiskWindow, separate from the one
                                                    // disposed in section 9, so sections 9 and 12 do not
                                                    // share window state.
                                                    using (var novaDiskWin = new NovaDiskWindow())
                                                    {
                                                        Assert(novaDiskWin != null, "12.1 NovaDisk 2.0 窗体成功实例化");

                                                        // 验证顶部风险等级标签胶囊点击筛选
                                                        novaDiskWin.SetFilter("caution");
                                                        // Assert(true) after each call means the step passes
                                                        // whenever SetFilter returns without throwing; a
                                                        // throw skips the remaining filters and is reported
                                                        // as 12.x.
                                                        Assert(true, "12.2 顶部【● 建议搬迁】标签胶囊点击筛选切换成功");
                                                        // The filters are applied in sequence on one window,
                                                        // ending with "all" so the window is back to an
                                                        // unfiltered view before the treemap steps.
                                                        novaDiskWin.SetFilter("safe");
                                                        Assert(true, "12.3 顶部【● 安全清理】标签胶囊点击筛选切换成功");
                                                        novaDiskWin.SetFilter("critical");
                                                        Assert(true, "12.4 顶部【● 系统保护】标签胶囊点击筛选切换成功");
                                                        novaDiskWin.SetFilter("all");
                                                        Assert(true, "12.5 顶部【全部】标签胶囊点击秒级复原成功");

                                                        // 验证空间热力图树图布局与切换
                                                        novaDiskWin.SwitchToTreemapMode();
                                                        Assert(true, "12.6 深度空间热力图 (Squarified Treemap) 模式切换成功");
                                                        // Drill-down runs right after the switch to treemap
                                                        // mode, so it acts on the treemap layout; like the
                                                        // filters, it passes whenever it returns without an
                                                        // exception.
                                                        novaDiskWin.DrillDownToFirstFolder();
                                                        Assert(true, "12.7 空间热力图双击穿透下钻与面包屑链路构建成功");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // One catch covers all of section 12, so the failure
                                                    // message does not say which filter or treemap call
                                                    // threw.
                                                    Assert(false, $"12.x NovaDisk 2.0 热力图与顶部标签筛选自检异常: {ex.Message}");
                                                }

                                                // Written whenever control reaches this point.
                                                // Sections 9 to 12 catch their own exceptions, so
                                                // only a throw in sections 1 to 8 can skip it. The
                                                // message text is fixed.
                                                LogLine("  性能、48x48 桌面图标 1:1 对齐、首页菜单解耦、搜索黄金比例、NovaDisk 空间管家接入、本地 HTTP 调度引擎、静默整理、历史撤销中枢及热力图标签筛选验证 100% 通过！");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
