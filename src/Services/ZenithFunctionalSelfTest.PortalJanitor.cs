/*
 * Two self-test routines of the partial ZenithFunctionalSelfTest class drive the folder portal and
 * the auto-janitor rules engine against throwaway directories under the system temp path, passing
 * each expectation to Assert with a description and an optional detail string. The portal test
 * builds a three-level tree, then walks navigation, history, the change event, root remapping and
 * tile creation in a WorkspaceManager. The janitor test first checks the default and upgraded rule
 * configs, then runs Execute and OrganizeDesktopIntoMainBox repeatedly against one shared
 * WorkspaceManager, so later steps rely on tiles and items left by earlier runs. Each temp tree is
 * deleted at the end, with delete errors swallowed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.FileSystem;

namespace VelteRix.Prototype.Services
{
    public static partial class ZenithFunctionalSelfTest
    {
        /// <summary>
        /// Builds root/ProjectZenith/src with one file per level, then checks that FolderPortal
        /// lists, navigates, keeps history, raises its change event and rebinds its root as the
        /// assertions describe.
        /// </summary>
        private static void Test_FolderPortalNavigationAndLiveWatcher()
        {
            Console.WriteLine("\n[20. 文件夹穿透与实时目录门户 (FolderPortal) 自检]");
            // The "N" GUID format is 32 hex digits without hyphens, so each run gets its own root
            // and leftovers from an earlier run cannot satisfy the assertions.
            string tempRootName = Path.Combine(Path.GetTempPath(), "ZenithPortalTest_" + Guid.NewGuid().ToString("N"));
            string projectDir = Path.Combine(tempRootName, "ProjectZenith");
            string srcDir = Path.Combine(projectDir, "src");
            // CreateDirectory also creates every missing parent, so this one call makes the temp
            // root, ProjectZenith and src.
            Directory.CreateDirectory(srcDir);

            File.WriteAllText(Path.Combine(tempRootName, "root_file.txt"), "hello root");
            File.WriteAllText(Path.Combine(projectDir, "proj_file.txt"), "hello proj");
            File.WriteAllText(Path.Combine(srcDir, "code.cs"), "Console.WriteLine();");

            // The portal is disposed when the method returns, which is after the directory
            // deletion at the end.
            using var portal = new FolderPortal(tempRootName);
            Assert(portal.CurrentPath == tempRootName, "FolderPortal 初始定位到目标根目录", "");

            var items = portal.GetItems();
            Assert(items.Any(i => i.Name == "ProjectZenith" && i.IsDirectory), "根目录正确列出子文件夹", "");
            Assert(items.Any(i => i.Name == "root_file.txt" && !i.IsDirectory), "根目录正确列出文件", "");
            Assert(!portal.CanGoBack, "初始状态下不可后退", "");

            // 1. 穿透进入第一级子目录
            Assert(portal.NavigateTo(projectDir) && portal.CurrentPath == projectDir, "双击穿透进入第一级子目录成功", "");
            // History only exists once a navigation has happened, so this must follow NavigateTo.
            Assert(portal.CanGoBack, "穿透后后退栈可用 (CanGoBack == true)", "");

            var breadcrumbs = portal.GetBreadcrumbs();
            // After one step down, the chain should hold at least the root and ProjectZenith, with
            // the current folder as its last entry.
            Assert(breadcrumbs.Count >= 2 && breadcrumbs.Last().FullPath == projectDir, "面包屑导航链正确生成当前节点", "");

            // 2. 继续多级穿透
            Assert(portal.NavigateTo(srcDir) && portal.CurrentPath == srcDir, "多级穿透进入深层目录成功", "");
            // Listing srcDir after navigating checks that GetItems reads the current folder rather
            // than the root.
            var srcItems = portal.GetItems();
            Assert(srcItems.Any(i => i.Name == "code.cs"), "深层目录正确提取文件元数据", "");

            // 3. GoUp 返回上一级
            Assert(portal.GoUp() && portal.CurrentPath == projectDir, "GoUp 返回上一级目录正常", "");

            // 4. GoBack 后退
            Assert(portal.GoBack(), "GoBack 后退回溯历史成功", "");

            // 5. 动态毫秒级文件夹实时监控检测 (外部增删文件触发观察者)
            bool contentChanged = false;
            // Subscribing after all navigation means only the file written next can set the flag.
            portal.OnContentChanged += () => contentChanged = true;

            // 外部动态新建文件
            File.WriteAllText(Path.Combine(portal.CurrentPath, "new_file.txt"), "new content");
            // The 350 ms pause must outlast the portal's debounce delay; if that delay is longer,
            // the assertion below fails even though the event still fires later.
            Thread.Sleep(350); // 等待观察者去抖防抖
            Assert(contentChanged, "外部文件改动时 FileSystemWatcher 毫秒级动态回调成功", "");

            // 6. 动态重新定向映射挂载文件夹路径
            string remappedDir = Path.Combine(tempRootName, "RemappedTarget");
            Directory.CreateDirectory(remappedDir);
            File.WriteAllText(Path.Combine(remappedDir, "remapped_doc.pdf"), "pdf content");

            // ChangeRoot is expected to reset both RootPath and CurrentPath to the new folder,
            // dropping the previous location.
            Assert(portal.ChangeRoot(remappedDir) && portal.RootPath == remappedDir && portal.CurrentPath == remappedDir, "动态重新映射指定物理文件夹 (ChangeRoot) 成功", "");
            var remappedItems = portal.GetItems();
            Assert(remappedItems.Any(i => i.Name == "remapped_doc.pdf"), "重新映射后目录内容与文件元数据即时刷新", "");

            // 7. 工作区 WorkspaceManager 磁贴化集成
            using var testWm = new WorkspaceManager();
            // The manager may start with tiles already in it, so the check compares against this
            // count instead of an absolute number.
            int oldTiles = testWm.Tiles.Count;
            testWm.CreateNewTile(TileType.FolderPortal, "我的映射目录", remappedDir);
            Assert(testWm.Tiles.Count == oldTiles + 1, "工作区成功创建文件夹镜像门户磁贴", "");
            var portalTile = testWm.Tiles.Last();
            Assert(portalTile.Config.Type == TileType.FolderPortal && portalTile.Config.FolderPath == remappedDir, "新磁贴正确配置指定映射文件夹路径", "");
            // Removes the tile added here, bringing the count back to the value read before.
            testWm.DeleteTile(portalTile);

            // Cleanup failures, such as a file still held open, are ignored so they cannot fail
            // the self-test.
            try { Directory.Delete(tempRootName, true); } catch { }
        }

        /// <summary>
        /// Checks the janitor's default and upgraded rule tables, then runs the engine and the
        /// one-click desktop organizer on temp folders and checks what was recycled, archived,
        /// routed, protected or left in place.
        /// </summary>
        private static void Test_SmartAutoJanitorRulesEngine()
        {
            Console.WriteLine("\n[21. 智能自洁规则引擎 (Auto-Janitor) 全方位自检]");
            // LoadConfig may return a saved configuration, so the checks below use "at least"
            // counts and look rules up by Id rather than by position.
            var config = AutoJanitorEngine.LoadConfig();
            Assert(config.Enabled, "自洁规则引擎配置加载成功且默认启用", "");
            Assert(config.Rules.Count >= 4, "开箱即用具备 4 大核心自洁规则 (垃圾清理、冷沉淀、文档归集、安装包分流)", $"规则数: {config.Rules.Count}");

            Assert(config.Rules.Any(r => r.Id == "rule_clean_junk"), "包含垃圾缓存安全清理规则", "");
            Assert(config.Rules.Any(r => r.Id == "rule_aging_archive"), "包含陈旧滞留文件冷沉淀规则", "");
            Assert(config.Rules.Any(r => r.Id == "rule_route_docs"), "包含办公文档自动归集规则", "");
            Assert(config.Rules.Any(r => r.Id == "rule_route_installers"), "包含安装包与临时压缩分流规则", "");

            // 默认配置的规则优先级契约 (插入序 = 执行序)
            var defaultConfig = JanitorConfig.CreateDefault();
            // This reads the built-in defaults, not the loaded config, so it holds even when the
            // saved rule order differs.
            Assert(defaultConfig.Rules.FirstOrDefault()?.Id == "rule_protect_shortcuts", "快捷方式白名单规则位于规则表首位 (Protect 短路才能生效)", "");
            Assert(defaultConfig.Rules.First().Action == JanitorActionType.Protect, "表头规则的动作是 Protect 而非归档", "");

            // Folder routing must claim directories only; if it also matched files it would take
            // files that belong to the document and installer rules.
            var dirRouteRule = defaultConfig.Rules.FirstOrDefault(r => r.Id == "rule_route_dirs");
            Assert(dirRouteRule != null && !dirRouteRule.MatchFiles && dirRouteRule.MatchDirectories,
                "目录归集规则仅作用于目录 (MatchFiles=false, MatchDirectories=true)", "");

            // 升级场景: 模拟旧配置 (无快捷方式白名单 + 文件夹规则误匹配文件)
            var legacyConfig = new JanitorConfig
            {
                Rules = new List<JanitorRule>
                {
                    new JanitorRule { Id = "rule_aging_archive", Name = "陈旧滞留文件冷沉淀", MinAgingDays = 7, Extensions = new List<string>(), Action = JanitorActionType.MoveToArchive },
                    new JanitorRule { Id = "rule_route_dirs", Name = "桌面文件夹归集入盒", Extensions = new List<string>(), Action = JanitorActionType.MoveToTileBox, TargetTileTitle = "文件夹", MatchDirectories = true, MatchFiles = true }
                }
            };
            // The legacy table lacks the shortcut rule and lets the folder rule match files, so
            // Normalize should report a change by returning true.
            Assert(legacyConfig.Normalize(), "老配置缺少白名单时 Normalize 报告已发生补齐", "");
            // The shortcut rule is inserted at index 0, ahead of the aging rule that would
            // otherwise match an old shortcut first.
            Assert(legacyConfig.Rules[0].Id == "rule_protect_shortcuts", "升级补齐后白名单占据规则表首位 (排在归档规则之前)", "");
            Assert(!legacyConfig.Rules.First(r => r.Id == "rule_route_dirs").MatchFiles, "升级补齐后目录归集规则不再认领文件", "");
            // A second pass finds nothing to change and returns false, and the count check below
            // confirms it added no second protect rule.
            Assert(!legacyConfig.Normalize(), "配置已合规时 Normalize 幂等，不产生重复规则", "");
            Assert(legacyConfig.Rules.Count(r => r.Id == "rule_protect_shortcuts") == 1, "反复 Normalize 不会插入多条白名单", "");

            // 智能自洁引擎全自动运行核心路径
            string tempDir = Path.Combine(Path.GetTempPath(), "ZenithJanitorTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            // 1. 临时垃圾缓存文件 (.tmp)
            File.WriteAllText(Path.Combine(tempDir, "cache_temp.tmp"), "temp junk data");

            // 2. 陈旧滞留沉淀文件 (.txt, 10天前修改)
            string agingFile = Path.Combine(tempDir, "old_project_notes.txt");
            File.WriteAllText(agingFile, "old project notes from 10 days ago");
            // Backdating by ten days puts the file past the seven-day age named in the assertion,
            // so the aging rule should take it.
            File.SetLastWriteTime(agingFile, DateTime.Now.AddDays(-10));

            // 3. 常规常用文档 (.docx)
            File.WriteAllText(Path.Combine(tempDir, "2026年Q3财务规划.docx"), "word document content");

            // 4. 安装包与临时下载 (.msi)
            File.WriteAllText(Path.Combine(tempDir, "VSCodeSetup.msi"), "installer data");

            // 5. 桌面快捷方式 (.lnk, 20天前修改): 既是垃圾规则的老人，又是冷沉淀规则的老人，
            //    必须被白名单规则短路保护 —— 快捷方式零损耗铁律。
            string shortcutFile = Path.Combine(tempDir, "WeChat.lnk");
            File.WriteAllText(shortcutFile, "fake shortcut target");
            // At twenty days the shortcut is old enough for the aging rule as well, so it only
            // survives if the protect rule stops it first.
            File.SetLastWriteTime(shortcutFile, DateTime.Now.AddDays(-20));

            using var testWm = new WorkspaceManager();
            var executionResult = AutoJanitorEngine.Execute(testWm, config, tempDir, false, null);

            // Five entries are created above, so the scan count should be at least five; the other
            // counts use ">=" because the loaded config may hold extra rules.
            Assert(executionResult.TotalScanned >= 5, "自洁引擎全量扫描模拟桌面散落文件", $"扫描数: {executionResult.TotalScanned}");
            Assert(executionResult.RecycledCount >= 1, "临时垃圾文件 (.tmp) 安全移入系统回收站 (RecycledCount >= 1)", "");
            Assert(executionResult.ArchivedCount >= 1, "超期滞留文件 (.txt, >7天) 安全冷沉淀移动至归档仓 (ArchivedCount >= 1)", "");
            Assert(executionResult.RoutedCount >= 2, "文档 (.docx) 与安装包 (.msi) 自动分流归集至对应收纳盒 (RoutedCount >= 2)", "");
            Assert(File.Exists(shortcutFile), "桌面快捷方式 (.lnk) 受到绝对保护，严禁被误移动或删除 (快捷方式零损耗)", "");

            // 6. 校验目标收纳盒是否存在并成功接收
            var officeTile = testWm.Tiles.FirstOrDefault(t => t.Config.Title.Contains("常用办公文档"));
            // Routing creates the target tiles on demand, so they are found by title substring
            // after the run.
            Assert(officeTile != null && officeTile.Config.Items.Any(i => i.Title.Contains("2026年Q3财务规划")), "【常用办公文档】收纳盒已成功接收并呈现分流文档", "");

            var downloadTile = testWm.Tiles.FirstOrDefault(t => t.Config.Title.Contains("安装包与下载"));
            Assert(downloadTile != null && downloadTile.Config.Items.Any(i => i.Title.Contains("VSCodeSetup")), "【安装包与下载】收纳盒已成功接收并呈现安装包", "");

            // 7. 文件夹规则作用域验证 (MatchDirectories + 默认 MatchFiles=false)
            var dirConfig = JanitorConfig.CreateDefault();
            string looseFolder = Path.Combine(tempDir, "散落项目资料");
            Directory.CreateDirectory(looseFolder);
            Directory.SetLastWriteTime(looseFolder, DateTime.Now.AddDays(-30)); // 同时命中冷沉淀规则
            // A fresh default config is used here, so the protect rule comes first and the folder
            // rule has MatchFiles=false whatever the saved config holds.
            AutoJanitorEngine.Execute(testWm, dirConfig, tempDir, false, null);
            Assert(Directory.Exists(looseFolder), "桌面文件夹未被全格式冷沉淀规则误搬进冷仓 (MatchDirectories 作用域生效)", "");
            // Exact title match on the folder box, which the folder routing rule creates when it
            // first routes a directory.
            var routedTile = testWm.Tiles.FirstOrDefault(t => t.Config.Title == "文件夹");
            Assert(routedTile != null && routedTile.Config.Items.Any(i => i.Title == "散落项目资料"), "桌面散落文件夹被【文件夹】收纳盒正确接收 (目录进入规则引擎)", "");

            // 8. 已收纳文件幂等性: 登记过的文件一键整理不得被二次搬运
            string registeredFile = Path.Combine(tempDir, "已收纳但仍可见.txt");
            File.WriteAllText(registeredFile, "should be skipped by alreadyManaged");
            File.SetLastWriteTime(registeredFile, DateTime.Now.AddDays(-30));
            // The null-forgiving operator assumes the office tile was found above. Registering the
            // 30-day-old file in that box should make the next Execute skip it as already managed,
            // although it is old enough to archive.
            officeTile!.Config.Items.Add(new TileCustomItem { Title = "已收纳但仍可见", FilePath = registeredFile });
            var repeatResult = AutoJanitorEngine.Execute(testWm, dirConfig, tempDir, false, null);
            Assert(File.Exists(registeredFile), "收纳盒已持有的文件被跳过，不再被规则引擎二次搬运", "");
            // Details holds one text line per action, so any mention of the file name would mean
            // it was processed a second time.
            Assert(!repeatResult.Details.Any(d => d.Contains("已收纳但仍可见")), "已收纳文件不产生重复的审计/历史记录", "");

            // 9. 一键整理回退路径: 模拟用户手动删除主收纳盒后，应新建“桌面整理”承接
            string organizeDir = Path.Combine(Path.GetTempPath(), "ZenithOrganizeTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(organizeDir);
            File.WriteAllText(Path.Combine(organizeDir, "design.png"), "image");
            Directory.CreateDirectory(Path.Combine(organizeDir, "ProjectFolder"));
            string publicDesktopDir = Path.Combine(Path.GetTempPath(), "ZenithPublicDesktopTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(publicDesktopDir);
            File.WriteAllText(Path.Combine(publicDesktopDir, "PublicApp.lnk"), "shortcut");

            // The two sources hold design.png and ProjectFolder in one and PublicApp.lnk in the
            // other, so three items should reach the main box: a file, a folder and a shortcut.
            var organizeResult = AutoJanitorEngine.OrganizeDesktopIntoMainBox(testWm, new[] { organizeDir, publicDesktopDir }, false);
            var organizeTile = testWm.Tiles.FirstOrDefault(t => t.Config.Title == "桌面整理");
            Assert(organizeResult.RoutedCount == 3, "一键整理同时接收个人桌面与公共桌面的文件、文件夹和快捷方式", $"归盒数: {organizeResult.RoutedCount}");
            Assert(organizeTile?.Config.Items.Any(i => i.Title == "PublicApp") == true, "公共桌面快捷方式不再被扫描遗漏", "");
            Assert(organizeTile?.Config.ShowCategoryBar == true, "自动整理主收纳盒自动启用分类标签栏", "");
            Assert(organizeTile?.Config.BlurBackground == true, "自动整理主收纳盒默认启用背景模糊", "");

            // 无效路径容错: 模拟旧库/手编 JSON 写入不可解析路径后，整理流程必须照常完成 (单条记录不得崩溃整个分类过滤)
            organizeTile?.Config.Items.Add(new TileCustomItem { Title = "坏路径-空字符", FilePath = "C:\\Zenith\0Bad\\x.txt" });
            // The NUL character in the item added just above is not a valid path character; a new
            // folder with one clean file checks that organizing still routes it.
            string dirtyDir = Path.Combine(Path.GetTempPath(), "ZenithDirtyPathTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dirtyDir);
            File.WriteAllText(Path.Combine(dirtyDir, "干净文件.txt"), "ok");
            var dirtyResult = AutoJanitorEngine.OrganizeDesktopIntoMainBox(testWm, new[] { dirtyDir }, false);
            Assert(dirtyResult.RoutedCount == 1, "收纳盒含无效路径时一键整理仍照常完成 (不因单条坏记录整体崩溃)", $"归盒数: {dirtyResult.RoutedCount}");

            // The bad item is removed so it does not affect the runs that follow.
            organizeTile?.Config.Items.RemoveAll(i => i.Title == "坏路径-空字符");
            // 应用隐藏入盒节制: Hidden 属性的条目不得被整理进主收纳盒 (隐藏文件隐私不可泄漏)
            string hiddenSrc = Path.Combine(dirtyDir, "我自己藏起来的.txt");
            File.WriteAllText(hiddenSrc, "hidden by user");
            File.SetAttributes(hiddenSrc, File.GetAttributes(hiddenSrc) | FileAttributes.Hidden);
            // The one visible file in dirtyDir was routed in the previous run and the new file is
            // hidden, so zero is routed: 0 + 0.
            var hiddenResult = AutoJanitorEngine.OrganizeDesktopIntoMainBox(testWm, new[] { dirtyDir }, false);
            Assert(hiddenResult.RoutedCount == 0, "带 Hidden 属性的条目被跳过，仅剩的可见文件已在前一轮归盒", $"归盒数: {hiddenResult.RoutedCount}");
            Assert(File.Exists(hiddenSrc) && (File.GetAttributes(hiddenSrc) & FileAttributes.Hidden) != 0, "用户自行隐藏的文件保持原状，未被整理逻辑触碰", "");
            try { Directory.Delete(dirtyDir, true); } catch { }

            // 盒外源文件零损耗
            if (organizeTile != null && testWm.Tiles.Contains(organizeTile))
                testWm.DeleteTile(organizeTile);
            // Deleting the box must not move its referenced files anywhere, so design.png should
            // still be in organizeDir.
            Assert(File.Exists(Path.Combine(organizeDir, "design.png")), "删除盒子不会把盒外引用文件错误搬到桌面", "");
            try { Directory.Delete(organizeDir, true); } catch { }
            try { Directory.Delete(publicDesktopDir, true); } catch { }

            // 10. 主收纳盒不存在时一键整理新建盒子并接收文件
            string claimDir = Path.Combine(Path.GetTempPath(), "ZenithBoxClaimTest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(claimDir);
            File.WriteAllText(Path.Combine(claimDir, "新建盒子验证.txt"), "ok");
            // The main box was deleted just above, so this run has to create a new one and put the
            // file in it.
            var claimResult = AutoJanitorEngine.OrganizeDesktopIntoMainBox(testWm, new[] { claimDir }, false);
            var claimTile = testWm.Tiles.FirstOrDefault(t => t.Config.Title == "桌面整理");
            // The new box is found by its exact title, and its items should include the file name
            // without extension.
            Assert(claimTile != null && claimTile.Config.Items.Any(i => i.Title == "新建盒子验证"), "主收纳盒不存在时一键整理能新建盒子并接收文件 (按创建前后差集认领，不靠标题反查)", $"归盒数: {claimResult.RoutedCount}");
            Assert(claimResult.RoutedCount == 1, "新建盒子那条路径下归盒数如实回报", $"归盒数: {claimResult.RoutedCount}");
            if (claimTile != null && testWm.Tiles.Contains(claimTile))
                testWm.DeleteTile(claimTile);
            try { Directory.Delete(claimDir, true); } catch { }

            // Deletes the tiles created by the routing runs above so the shared manager ends
            // without them.
            if (routedTile != null)
                testWm.DeleteTile(routedTile);
            if (officeTile != null)
                testWm.DeleteTile(officeTile);
            if (downloadTile != null)
                testWm.DeleteTile(downloadTile);

            // Deletes tempDir with the leftover test files and the loose folder, ignoring errors
            // as the other cleanups do.
            try { Directory.Delete(tempDir, true); } catch { }
        }
    }
}
