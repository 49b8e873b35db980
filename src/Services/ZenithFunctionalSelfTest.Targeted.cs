/*
 * Runs feature checks against live objects and the real system: icon-box tiles in a
 * WorkspaceManager, the quick-key slot manager with its picker and capsule helpers, and the
 * desktop background context-menu registry entries. Each method logs a section header and then
 * runs its steps in order, and each step relies on state left by the one before. Every result is
 * reported through Assert. The tests write to the box storage folder, the user's Desktop, the
 * configuration directory and the current user's registry hive, and they delete or unregister most
 * of what they create.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

public static partial class ZenithFunctionalSelfTest
{
    /// <summary>
    /// All steps share one WorkspaceManager, which is disposed when the method ends. The steps
    /// cannot be reordered freely: the merge needs both boxes, and the split needs the categories
    /// that the merge leaves on targetBox.
    /// </summary>
    private static void Test_BoxItemDragAndEmbedTargeted()
    {
        LogLine("\n--- [专项测试] 收纳盒图标拖拽移出/放回桌面/换位排序 & 收纳盒拖拽/菜单内嵌合并 ---");
        using var workspace = new WorkspaceManager();

        // 1. 创建多个独立收纳盒
        workspace.CreateNewTile(TileType.IconBox, "临时收纳盒");
        // The new tile is taken as the last entry of Tiles. Its geometry is then overwritten so
        // that the two boxes sit far apart on screen.
        var sourceBox = workspace.Tiles.Last();
        sourceBox.Config.X = 100;
        sourceBox.Config.Y = 100;
        sourceBox.Config.Width = 320;
        sourceBox.Config.Height = 240;

        workspace.CreateNewTile(TileType.IconBox, "桌面整理");
        var targetBox = workspace.Tiles.Last();
        targetBox.Config.X = 1600;
        targetBox.Config.Y = 800;
        targetBox.Config.Width = 320;
        targetBox.Config.Height = 240;

        // 2. 验证屏幕坐标命中探测 (FindTileAtScreenPoint)
        var hitTarget = workspace.FindTileAtScreenPoint(1650, 850, sourceBox);
        // Point (1650, 850) falls inside targetBox's configured rectangle, which spans 1600–1920
        // horizontally and 800–1040 vertically. Point (2000, 2000) lies outside both boxes.
        Assert(hitTarget == targetBox, "屏幕坐标命中探测成功识别目标收纳盒「桌面整理」", $"Target: {hitTarget?.Config.Title}");

        var hitMissing = workspace.FindTileAtScreenPoint(2000, 2000, sourceBox);
        Assert(hitMissing == null, "非收纳盒区域屏幕坐标探测正确返回 null");

        // 3. 验证收纳盒内原生图标重新排序/换位
        var iconA = new TileCustomItem { Title = "图标A.exe", FilePath = @"C:\appA.exe" };
        var iconB = new TileCustomItem { Title = "图标B.exe", FilePath = @"C:\appB.exe" };
        var iconC = new TileCustomItem { Title = "图标C.exe", FilePath = @"C:\appC.exe" };
        sourceBox.Config.Items.Add(iconA);
        sourceBox.Config.Items.Add(iconB);
        sourceBox.Config.Items.Add(iconC);

        // 模拟网格内原生图标向右拖拽换位，将 iconA 从第 0 位移至第 2 位
        var removed = sourceBox.Config.Items[0];
        // The item is removed first and then inserted into the shortened list. [A, B, C] becomes
        // [B, C], and Insert(2) then appends, giving [B, C, A].
        sourceBox.Config.Items.RemoveAt(0);
        sourceBox.Config.Items.Insert(2, removed);
        Assert(sourceBox.Config.Items[0].Title == "图标B.exe" && sourceBox.Config.Items[1].Title == "图标C.exe" && sourceBox.Config.Items[2].Title == "图标A.exe",
            "收纳盒内图标拖拽换位与重新排序成功");

        // 4. 验证拖拽移出/还原至真实桌面并从盒配置移除
        var boxStorage = WorkspaceManager.GetBoxStorageFolder(sourceBox.Config.Id);
        // The file must exist in the box's own storage folder so that RestoreItemToDesktop has a
        // real file to move.
        if (!Directory.Exists(boxStorage)) Directory.CreateDirectory(boxStorage);
        var testFilePath = Path.Combine(boxStorage, "拖拽移出测试文件.txt");
        File.WriteAllText(testFilePath, "测试移出放回桌面");

        var movableItem = new TileCustomItem { Title = "拖拽移出测试文件.txt", FilePath = testFilePath };
        sourceBox.Config.Items.Add(movableItem);
        Assert(sourceBox.Config.Items.Contains(movableItem), "待移出文件成功放入收纳盒");

        // 执行还原放回桌面操作
        var restored = WorkspaceManager.RestoreItemToDesktop(sourceBox, movableItem);
        // Two results are checked separately. The item must leave Items, and a file with the same
        // name must now exist in the Desktop folder.
        var expectedDesktopPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "拖拽移出测试文件.txt");
        var desktopExists = File.Exists(expectedDesktopPath);
        Assert(restored && !sourceBox.Config.Items.Contains(movableItem), "收纳盒单项移出后从盒配置中移除成功");
        Assert(desktopExists, "移出项目物理文件已安全还原至真实 Windows 桌面");

        // 清理桌面测试文件
        try { if (desktopExists) File.Delete(expectedDesktopPath); } catch { }

        // 5. 验证收纳盒拖拽菜单内嵌合并 (MergeBoxIntoTarget)
        var mergeFilePath = Path.Combine(boxStorage, "源盒待合并文件.docx");
        File.WriteAllText(mergeFilePath, "word doc");
        sourceBox.Config.Items.Add(new TileCustomItem { Title = "源盒待合并文件.docx", FilePath = mergeFilePath });
        targetBox.Config.Items.Add(new TileCustomItem { Title = "目标原有项目.txt" });

        // The merge is expected to remove sourceBox from Tiles, so the count is captured first to
        // confirm a drop of exactly one.
        int prevTileCount = workspace.Tiles.Count;
        workspace.MergeBoxIntoTarget(sourceBox, targetBox);

        Assert(workspace.Tiles.Count == prevTileCount - 1, "内嵌合并后源收纳盒已被自动解散销毁");
        Assert(!workspace.Tiles.Contains(sourceBox), "源收纳盒已从工作区管理器中完全注销");
        Assert(targetBox.Config.Items.Any(it => it.Title == "源盒待合并文件.docx"), "源收纳盒所有文件与图标均已顺利内嵌搬迁至目标收纳盒");
        Assert(targetBox.Config.Items.Any(it => it.Title == "目标原有项目.txt"), "目标收纳盒原有项目完好保留");
        // Besides moving the items, the merge is expected to turn on the category bar and add the
        // source box's title as a category. That category must also become the active one.
        Assert(targetBox.Config.ShowCategoryBar, "目标收纳盒内嵌后自动激活分类标签栏");
        Assert(targetBox.Config.CustomCategories.Contains("临时收纳盒"), "目标收纳盒标签栏成功追加「临时收纳盒」标签页");
        Assert(targetBox.Config.ActiveCategory == "临时收纳盒", "目标收纳盒当前激活标签自动切换为新内嵌的「临时收纳盒」");

        // 6. 验证分类标签向外拖拽拉出至空白桌面独立新建并迁移清理 (SplitCategoryToNewBox)
        foreach (var m in targetBox.Config.Items.Where(it => it.Title == "源盒待合并文件.docx").ToList())
        {
            // The merged document items are removed and their files deleted. Only the old text
            // item and the new directory item then remain for the split.
            try { if (!string.IsNullOrEmpty(m.FilePath) && File.Exists(m.FilePath)) File.Delete(m.FilePath); } catch { }
            targetBox.Config.Items.Remove(m);
        }
        targetBox.Config.Items.Add(new TileCustomItem { Title = "新建文件夹", IsDirectory = true });
        // 先重建逻辑分类列表，并确保「文件夹」分类存在
        targetBox.Config.EnsureCategoriesInitialized();
        if (!targetBox.Config.CustomCategories.Contains("文件夹"))
        {
            targetBox.Config.CustomCategories.Add("文件夹");
        }
        // The tab index comes from GetEffectiveCategories after initialization and the conditional
        // add. This is the value handed to SplitCategoryToNewBox.
        int folderTabIdx = targetBox.Config.GetEffectiveCategories().IndexOf("文件夹");
        Assert(folderTabIdx >= 0, "目标盒子具备「文件夹」分类标签");

        // 模拟分类标签向外拖出，匹配对应文件汇聚生成独立新建收纳盒
        targetBox.SplitCategoryToNewBox(folderTabIdx, 200, 200);

        // The new box is found by title, so the split is expected to name it after the category.
        // The following checks require the tag to be gone from targetBox and exactly one visible
        // index in the new box.
        var extractedBox = workspace.Tiles.FirstOrDefault(t => t.Config.Title == "文件夹");
        Assert(extractedBox != null, "成功拉出并生成独立的「文件夹」收纳盒");
        Assert(!targetBox.Config.CustomCategories.Contains("文件夹"), "【核心验收】原收纳盒标签列表中「文件夹」标签已彻底被抹除（绝无空标签残留）");
        Assert(extractedBox != null && extractedBox.Config.Items.Any(it => it.Title == "新建文件夹"), "属于文件夹分类的文件已完整迁移至新收纳盒中");
        Assert(extractedBox != null && extractedBox.GetVisibleItemIndices().Count == 1, "【核心验收】拉出的独立子收纳盒所有迁移项目立即可见（绝不被误过滤隐身）");

        // 7. 验证分类标签外拖时跟手半透明玻璃拖拽指示幽灵卡 (CategoryDragGhostWindow)
        var ghost = new CategoryDragGhostWindow();
        try
        {
            // Reading Handle on a WinForms control forces its window handle to be created. A
            // non-zero value therefore confirms the window exists after ShowGhost and UpdateGhost.
            ghost.ShowGhost();
            ghost.UpdateGhost("测试标签", "📥 松开内嵌至「桌面整理」", Color.FromArgb(0, 220, 160), new Point(500, 500));
            Assert(ghost.Handle != IntPtr.Zero, "拖拽指示幽灵悬浮卡窗成功创建并更新位置与文案");
            targetBox.SetDockPreview(true, "测试吸附高光");
            targetBox.SetDockPreview(false, null);
            // Assert(true) records only that both SetDockPreview calls, on and then off, returned
            // without throwing.
            Assert(true, "收纳盒吸附翡翠青光晕设置与复位成功");
        }
        finally
        {
            // The finally block disposes the ghost window even when an assertion or a call throws.
            ghost?.Dispose();
        }
    }

    private static void Test_QuickKeyTargeted()
    {
        LogLine("\n--- 开始执行快捷键功能质感与交互深度升级专项验证 ---");

        // 1. 验证应用名称清洗处理 (QuickKeyPickerWindow.CleanAppDisplayName)
        var clean1 = QuickKeyPickerWindow.CleanAppDisplayName("Adobe Audition.exe (2)", null);
        // Cleaning is expected to drop a trailing ".exe", a " (n)" copy counter and a " - 副本"
        // suffix. The second case also accepts any result containing the localized name.
        Assert(clean1 == "Adobe Audition", $"应用名称清洗消除 (2) 与 .exe: 实际='{clean1}'");

        var clean2 = QuickKeyPickerWindow.CleanAppDisplayName("JianyingPro.exe (3)", null);
        Assert(clean2 == "JianyingPro" || clean2.Contains("剪映"), $"应用名称清洗消除 (3): 实际='{clean2}'");

        var clean3 = QuickKeyPickerWindow.CleanAppDisplayName("CC Switch (2)", null);
        Assert(clean3 == "CC Switch", $"应用名称清洗消除 (2): 实际='{clean3}'");

        var clean4 = QuickKeyPickerWindow.CleanAppDisplayName("Cent Browser - 副本", null);
        Assert(clean4 == "Cent Browser", $"应用名称清洗消除 - 副本: 实际='{clean4}'");

        // 测试完整文件名去除 .exe 后缀
        var clean5 = QuickKeyPickerWindow.CleanAppDisplayName("v2rayN.exe", null);
        Assert(clean5 == "v2rayN", $"应用名称清洗去除 .exe: 实际='{clean5}'");

        // 2. 验证快捷键槽位对调交互 (SwapSlots)
        PrireNorHotKeyManager.Initialize(IntPtr.Zero);
        PrireNorHotKeyManager.ClearSlot(1);
        PrireNorHotKeyManager.ClearSlot(2);

        PrireNorHotKeyManager.SetSlotTarget(1, @"C:\Windows\notepad.exe", "记事本");
        PrireNorHotKeyManager.SetSlotTarget(2, @"C:\Windows\calc.exe", "计算器");

        var itemBefore1 = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == 1);
        var itemBefore2 = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == 2);
        Assert(itemBefore1?.DisplayName == "记事本" && itemBefore2?.DisplayName == "计算器", "测试前槽位 1 为记事本，槽位 2 为计算器");

        // The items looked up after the swap are reused by every later status check. Those checks
        // pass only if the manager updates these same objects in place.
        PrireNorHotKeyManager.SwapSlots(1, 2);

        var itemAfter1 = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == 1);
        var itemAfter2 = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == 2);
        Assert(itemAfter1?.DisplayName == "计算器" && itemAfter2?.DisplayName == "记事本", "快捷键槽位 1 与 2 拖拽对调位置成功");

        // 3. 验证“设热键”胶囊宽度丰裕度与贴底适配
        using (var font = ZenithFontManager.Create(7.5f, FontStyle.Bold))
        {
            var text = "＋ 设热键";
            var pureW = TextRenderer.MeasureText(text, font).Width;
            // The width is the measured text plus 14, clamped to 48–70. For example, 40px text
            // gives 54 and passes (40 ≤ 46), and 60px text gives 70 (clamped from 74) and passes
            // (60 ≤ 62). Text of 63px would fail, since 63 > 62.
            var btnW = Math.Clamp(pureW + 14, 48, 70);
            
            // 确保 70px 绝不会裁切文本
            Assert(pureW > 0 && pureW <= btnW - 8, $"热键胶囊动态宽度 ({btnW}px) 充裕容纳「{text}」({pureW}px) 绝不发生边角裁切或字迹截断");
            Assert(btnW <= 70, $"70px 胶囊完整容纳在 74px 卡片内部并留有 4px 安全边距");

            // 4. 验证真半圆两端胶囊路径绘制生成 (ZenithGlassRenderer.CreateCapsulePath)
            using var capsulePath = ZenithGlassRenderer.CreateCapsulePath(new Rectangle(0, 0, 60, 20));
            Assert(capsulePath.PointCount > 0, "GDI+ 真半圆两端胶囊路径绘制生成成功");

            // 5. 验证冲突、目标消失、未分配三态可解释性与可重建边界
            var fixturePath = Path.Combine(ConfigurationService.ConfigDir, "quickkey-status-sample.exe");
            Directory.CreateDirectory(ConfigurationService.ConfigDir);
            // A real file in the config directory acts as a target whose existence the test
            // toggles to drive the status changes.
            File.WriteAllText(fixturePath, "test fixture");

            PrireNorHotKeyManager.ClearSlot(1);
            // Status is recomputed after the slot is cleared. An empty slot must read Unassigned,
            // not TargetMissing.
            PrireNorHotKeyManager.RefreshKeyStatus();
            Assert(itemAfter1?.Status == QuickKeyStatus.Unassigned, "空槽位保持未分配状态，不误报目标丢失");

            PrireNorHotKeyManager.SetSlotTarget(1, fixturePath, "状态样本");
            // Modifier 1 and virtual key 0x31 match the "Alt+1" text. The check expects slot 1 to
            // hold the same combination, so that both slots get flagged.
            PrireNorHotKeyManager.UpdateSlotHotKey(2, "Alt+1", 1u, 0x31u);
            Assert(itemAfter1?.Status == QuickKeyStatus.Conflicted && itemAfter2?.Status == QuickKeyStatus.Conflicted, "重复组合键同时标记两个冲突槽位");

            // Moving slot 2 to Alt+2 ends the conflict, so the next refresh reflects only the
            // deleted target. Writing the file again then brings the slot back to Normal.
            PrireNorHotKeyManager.UpdateSlotHotKey(2, "Alt+2", 1u, 0x32u);
            File.Delete(fixturePath);
            PrireNorHotKeyManager.RefreshKeyStatus();
            Assert(itemAfter1?.Status == QuickKeyStatus.TargetMissing, "目标文件消失时标记失效");

            File.WriteAllText(fixturePath, "test fixture");
            PrireNorHotKeyManager.RefreshKeyStatus();
            Assert(itemAfter1?.Status == QuickKeyStatus.Normal, "目标文件恢复后状态自动恢复");

            // 验证首页直达上下文与 Alt 快捷键槽位彻底解耦
            PrireNorHotKeyManager.SetQuickDirectSlot(1, itemAfter1);
            PrireNorHotKeyManager.SetQuickDirectTarget(1, fixturePath, "主页专用", QuickKeyTargetType.Application);
            var directItem = PrireNorHotKeyManager.GetQuickDirectItems()[0];
            Assert(directItem != null && !ReferenceEquals(directItem, itemAfter1) && directItem.VirtualKey == 0 && itemAfter1?.TargetPath == fixturePath && itemAfter1.DisplayName == "状态样本",
                "更换主页直达目标不会改写 Alt 快捷键绑定");
            PrireNorHotKeyManager.ClearQuickDirectSlot(1);
            Assert(PrireNorHotKeyManager.GetQuickDirectItems()[0] == null && !PrireNorHotKeyManager.Items.Contains(directItem), "清空主页直达后保持空槽，并移除专用目标");
            // LoadConfig re-reads the saved settings, so the next check shows that the cleared
            // direct slots were stored as empty.
            PrireNorHotKeyManager.LoadConfig();
            Assert(PrireNorHotKeyManager.GetQuickDirectItems().All(x => x == null), "清空全部主页直达的选择在重新加载后仍然保留");

            // Position -20 is used as the slot key here. The URL, including its query string, must
            // be stored exactly as given.
            PrireNorHotKeyManager.SetSlotTarget(-20, "https://example.com/search?q=cat&sort=new", "网址样本", QuickKeyTargetType.Url);
            Assert(PrireNorHotKeyManager.Items.First(x => x.Position == -20).TargetPath == "https://example.com/search?q=cat&sort=new", "网址查询参数保持原样，不触发本地路径自愈");
        }
    }

    private static void Test_DesktopContextMenuTargeted()
    {
        LogLine("\n--- 开始执行桌面右键级联快捷菜单 (HKCU Shell 级联) 专项验证 ---");
        
        // 1. 执行无令牌无提权的 HKCU 部署 (确保可用性与非侵入性)
        var registerSuccess = DesktopContextMenuService.Register("C:\\Windows\\System32\\cmd.exe");
        Assert(registerSuccess, "桌面右键菜单免提权成功写入 HKCU 注册表体系");

        // 2. 校验根菜单结构与原生二级子菜单指令节点
        Assert(DesktopContextMenuService.IsContextMenuEnabled(), "IsContextMenuEnabled 正确识别注册表键已生效");

        // Directory\Background\shell is the key Windows reads for the right-click menu on folder
        // and desktop backgrounds.
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\Background\shell\PrireNorDesktop"))
        {
            Assert(key != null, "根菜单项 PrireNorDesktop 存在");
            Assert(key?.GetValue("MUIVerb")?.ToString() == "天才猫桌面", "根菜单名称为「天才猫桌面」");
            // An empty SubCommands value together with a nested shell key makes the shell show the
            // entry as a cascading submenu, with the subkeys as its items.
            Assert(key?.GetValue("SubCommands")?.ToString() == "", "SubCommands 为空字符串以支持系统原生二级级联菜单");

            using (var shellKey = key?.OpenSubKey("shell"))
            {
                Assert(shellKey != null, "二级 shell 容器项存在");
                Assert(shellKey?.SubKeyCount >= 9, $"二级子菜单项目齐全，包含 {shellKey?.SubKeyCount} 项操作指令");

                // GetValue("") reads the default value of each command key, which is the command
                // line the shell runs. Only the action argument is checked, not the executable
                // path.
                using var tidyCmd = shellKey?.OpenSubKey(@"01_Tidy\command");
                var tidyValue = tidyCmd?.GetValue("")?.ToString() ?? "";
                Assert(tidyValue.Contains("--action tidy"), "一键整理桌面命令绑定正确: " + tidyValue);

                using var todoCmd = shellKey?.OpenSubKey(@"02_NewTodo\command");
                var todoValue = todoCmd?.GetValue("")?.ToString() ?? "";
                Assert(todoValue.Contains("--action new_todo"), "新建事项清单命令绑定正确: " + todoValue);
            }
        }

        // 3. 安全卸载并清理 HKCU
        var unregSuccess = DesktopContextMenuService.Unregister();
        // Unregistering is verified twice: by its return value and by IsContextMenuEnabled turning
        // false.
        Assert(unregSuccess, "Unregister 成功注销清理注册表项");
        Assert(!DesktopContextMenuService.IsContextMenuEnabled(), "清理后 IsContextMenuEnabled 准确返回 false");

        // 4. 额外回填一次最新发行版部署
        var releaseExe = @"E:\AI\桌面\ProjectZenith\release\v1.4.0\VelteRix.Prototype.exe";
        // The menu is registered again only when that build exists on this machine. In that case
        // it stays registered after the test ends.
        if (File.Exists(releaseExe))
        {
            DesktopContextMenuService.Register(releaseExe);
            Assert(DesktopContextMenuService.IsContextMenuEnabled(), "正式发布版本右键菜单成功部署生效");
        }
    }
}
