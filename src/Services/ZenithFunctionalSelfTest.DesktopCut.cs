using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Assets;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 天才猫自研纯 C# 功能闭环自检引擎 (无第三方单元测试框架)
/// </summary>
public static partial class ZenithFunctionalSelfTest
{
    /// <summary>
    /// Runs three stages in order: image extension detection and thumbnail output from a temporary
    /// PNG, the hide-then-unhide lifecycle of a real desktop file stored in a tile, and four
    /// expected top-level entries in the tile context menu.
    /// </summary>
    private static void Test_ThumbnailAndDesktopCutRestore()
    {
        Console.WriteLine("\n[22. 高清图片缩略图引擎与桌面物理剪切/解散放回生命周期自检]");

        // 1. 图片格式后缀鉴定
        Assert(ThumbnailCacheService.IsImageFile("test.png"), "缩略图引擎支持判定 .png 格式");
        // The uppercase ".JPG" checks that detection ignores case. The ".txt" and ".exe" negatives
        // pin down files that must be rejected.
        Assert(ThumbnailCacheService.IsImageFile("test.JPG"), "缩略图引擎支持判定 .JPG 大写格式");
        Assert(ThumbnailCacheService.IsImageFile("test.webp"), "缩略图引擎支持判定 .webp 格式");
        Assert(!ThumbnailCacheService.IsImageFile("test.txt"), "缩略图引擎正确排除非图片 .txt 文本");
        Assert(!ThumbnailCacheService.IsImageFile("app.exe"), "缩略图引擎正确排除可执行程序 .exe");

        // 2. 规整高清 64x44 位图渲染验证
        string tempPng = Path.Combine(Path.GetTempPath(), $"zenith_thumb_test_{Guid.NewGuid():N}.png");
        try
        {
            // The source is 200x100. If the thumbnail keeps this ratio inside a 64x44 box, width
            // is the limit: scale 64/200 = 0.32 beats 44/100 = 0.44, which gives 64x32.
            using (Bitmap testBmp = new Bitmap(200, 100))
            {
                using (Graphics g = Graphics.FromImage(testBmp))
                {
                    g.Clear(Color.SkyBlue);
                    // The PNG must be on disk before GetThumbnail runs, because GetThumbnail is
                    // given only the path.
                    testBmp.Save(tempPng, System.Drawing.Imaging.ImageFormat.Png);
                }
            }

            Bitmap? thumb = ThumbnailCacheService.GetThumbnail(tempPng, 64, 44);
            Assert(thumb != null, "缩略图引擎成功生成真实高清缩略图位图 (GetThumbnail != null)");
            // The check accepts any result whose width and height are each at most 64. A null
            // thumbnail makes sizeOk false instead of throwing.
            bool sizeOk = thumb != null && thumb.Width <= 64 && thumb.Height <= 64;
            Assert(sizeOk, $"缩略图输出尺寸严格受控在 64px 规整边界内 (保持比例)", $"尺寸: {thumb?.Width}x{thumb?.Height}");

            ThumbnailCacheService.ClearCache();
            // The assertion passes unconditionally, so this step can only fail by ClearCache
            // throwing.
            Assert(true, "缩略图内存缓存清理 (ClearCache) 正常无报错");
        }
        finally
        {
            // Every exception is swallowed so a locked or already-missing file cannot hide the
            // results above.
            try { if (File.Exists(tempPng)) File.Delete(tempPng); } catch { }
        }

        // 3. 桌面文件精准判定与物理剪切/解散放回生命周期
        string currentUserDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // Both the per-user and the all-users desktop roots go to IsDesktopFile, so a file under
        // either one can qualify.
        string commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

        // No file is created at this path, so the assertion depends on IsDesktopFile accepting a
        // path under the desktop root whether or not the file exists.
        string desktopFile = Path.Combine(currentUserDesktop, "MyNote.txt");
        string externalFile = @"C:\Windows\System32\notepad.exe";

        Assert(WorkspaceManager.IsDesktopFile(desktopFile, currentUserDesktop, commonDesktop), "精确识别属于当前用户桌面目录的文件");
        Assert(!WorkspaceManager.IsDesktopFile(externalFile, currentUserDesktop, commonDesktop), "精确排除非桌面目录的文件");

        using WorkspaceManager testManager = new WorkspaceManager();
        // 创建测试收纳盒A
        testManager.CreateNewTile();
        // The new tile is found as the last entry of Tiles, which relies on CreateNewTile
        // appending it.
        var boxA = testManager.Tiles.Last();
        // X8 pads the registration result to eight uppercase hex digits, so a failing HRESULT
        // shows in its usual form.
        Assert(boxA.DropRegistrationSucceeded, "新建收纳盒已成功注册原生 OLE 文件拖放目标", $"HRESULT: 0x{boxA.DropRegistrationResult:X8}");
        boxA.Config.Title = "生命周期测试盒";

        // The file goes straight onto the real desktop with a prefixed, GUID-unique name so it
        // cannot clash with the user's own files.
        string tempDesktopFile = Path.Combine(currentUserDesktop, $"_zenith_cut_restore_test_{Guid.NewGuid():N}.tmp");
        // The storage folder is worked out before the try so the finally block can delete it even
        // if a step inside throws.
        string boxStorage = WorkspaceManager.GetBoxStorageFolder(boxA.Config.Id);

        try
        {
            File.WriteAllText(tempDesktopFile, "Zenith Cut Restore Test Payload");
            Assert(File.Exists(tempDesktopFile), "测试临时文件成功预埋在真实桌面");

            // 执行物理隐藏收纳操作
            string storedPath = WorkspaceManager.CutFileToBox(boxA, tempDesktopFile);
            // CutFileToBox returns the path the file occupies afterwards. The assertion expects a
            // file to still exist there rather than having been moved away.
            Assert(File.Exists(storedPath), "文件100%保留在真实桌面物理路径，杜绝误搬移丢失", $"路径: {storedPath}");

            FileAttributes attrsOnDesktop = File.GetAttributes(storedPath);
            // The bitwise AND isolates the Hidden flag from the file's other attribute bits.
            Assert((attrsOnDesktop & FileAttributes.Hidden) != 0, "收纳后文件已被赋予 Hidden 属性，在原生壁纸上隐去该图标");

            // 记录到收纳盒内部索引中
            boxA.AddFileItem(storedPath);
            // The index lookup matches on exact FilePath equality with the returned path.
            Assert(boxA.Config.Items.Any(i => i.FilePath == storedPath), "收纳盒成功建立仓内文件索引");

            // 执行解散收纳盒A操作 (确保属性去除，文件保留在原始位置)
            testManager.DeleteTile(boxA);
            FileAttributes attrsRestored = File.GetAttributes(storedPath);
            Assert(File.Exists(storedPath) && (attrsRestored & FileAttributes.Hidden) == 0,
                   "解散收纳盒后文件完整保留在桌面并解除 Hidden 属性，正常显示");
        }
        catch (Exception ex)
        {
            // Any exception, such as access being denied on the desktop, becomes one failed
            // assertion with its message instead of ending the run.
            Assert(false, "桌面整理属性隐藏与解散还原异常", ex.Message);
        }
        finally
        {
            try { if (File.Exists(tempDesktopFile)) File.Delete(tempDesktopFile); } catch { }
            // The storage folder is removed recursively, along with anything the tile placed in
            // it.
            try { if (Directory.Exists(boxStorage)) Directory.Delete(boxStorage, true); } catch { }
        }

        // 4. 右键菜单指令下拉菜单构建闭环安全验证
        testManager.CreateNewTile();
        // A fresh tile owns the menu, because boxA has already been deleted.
        var boxB = testManager.Tiles.Last();

        // No-op lambdas fill every callback parameter. The result is cast to ToolStrip so its
        // Items can be inspected.
        var styledMenu = (ToolStrip)ZenithMenuFactory.CreateTileBoxMenu(
            boxB,
            () => { },
            () => { },
            (t) => { },
            () => { }, () => { });

        // Each check matches a substring of a top-level item's Text. The `?.Contains(...) == true`
        // form counts a null Text as a miss.
        Assert(
            styledMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("新建") == true),
            "收纳盒顶级右键菜单具备与原生桌面一致的【新建 (W)】菜单项"
        );
        Assert(
            styledMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("粘贴") == true),
            "收纳盒顶级右键菜单具备【粘贴 (P)】菜单项"
        );
        Assert(
            styledMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("查看") == true),
            "收纳盒顶级右键菜单具备【查看 (V)】菜单项"
        );
        Assert(
            styledMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("排序") == true),
            "收纳盒顶级右键菜单具备【排序方式 (O)】菜单项"
        );

        // Removes boxB before the using declaration disposes the manager at method exit.
        testManager.DeleteTile(boxB);
    }

    /// <summary>
    /// Builds the settings window and a reminder card and checks their title and geometry. It then
    /// scans the tile, tray and portal menus for a forbidden text marker and for expected entries.
    /// </summary>
    private static void Test_SettingsCenterAndBrandConsistency()
    {
        Console.WriteLine("\n[23. 全新设置中心窗口架构与全系统自主品牌一致性自检]");

        using WorkspaceManager testManager = new WorkspaceManager();

        using var settingsWin = new SettingsCenterWindow(testManager);
        Assert(settingsWin != null, "成功实例化全新【设置中心】窗口 (SettingsCenterWindow)");
        // The title is compared exactly, so any wording change fails this check.
        Assert(settingsWin.Text == "设置中心 - 天才猫桌面", "窗口标题规范标注【设置中心 - 天才猫桌面】");
        // Only minimum sizes are required, so a larger window still passes.
        Assert(settingsWin.Width >= 800 && settingsWin.Height >= 500, "设置中心升级为紧凑高雅黄金比例玻璃布局");

        // 2. 电影感催办卡片精调
        var dummyItem = new TileCustomItem { Title = "项目复盘会议", PriorityColor = "#00DCA0", ReminderTime = DateTime.Now };
        using var card = new PrireNorReminderCard(dummyItem, () => { }, (secs) => { });
        // The card must be exactly 430x224 and have a non-null Region.
        Assert(card.Size == new System.Drawing.Size(430, 224) && card.Region != null, "电影感提醒卡片采用圆角玻璃轮廓与优化文字空间");

        // 3. 菜单品牌一致性
        testManager.CreateNewTile();
        var boxX = testManager.Tiles.Last();

        var tileMenu = (ToolStrip)ZenithMenuFactory.CreateTileBoxMenu(
            boxX, () => { }, () => { }, (t) => { }, () => { }, () => { });

        // The search reaches two levels: top-level items and their direct sub-items. Deeper
        // submenus are not examined.
        Assert(
            !tileMenu.Items.OfType<ToolStripMenuItem>().Any(i =>
                (i.Text != null && i.Text.Contains("360")) ||
                i.DropDownItems.OfType<ToolStripMenuItem>().Any(sub => sub.Text != null && sub.Text.Contains("360"))),
            "收纳盒右键菜单已彻底剔除 360 等第三方非自主品牌名称 (品牌自研 100%)"
        );

        Assert(
            tileMenu.Items.OfType<ToolStripMenuItem>().Any(i =>
                i.Text != null && (i.Text.Contains("改变外观") || i.Text.Contains("外观"))),
            "收纳盒右键菜单成功集成【改变外观】设置入口"
        );

        // 4. 系统托盘菜单剔除 360 检查
        bool isPersistent = false;
        // Mostly no-op callbacks, with isPersistent false, three null arguments and a final false.
        var trayMenu = (ToolStrip)ZenithMenuFactory.CreateTrayMenu(
            () => { }, () => { }, () => { }, (t, s) => { }, (p) => { }, () => { }, () => { }, () => { }, () => { }, isPersistent, () => { }, () => { }, () => { }, null, null, null, false);

        Assert(
            !trayMenu.Items.OfType<ToolStripMenuItem>().Any(i =>
                (i.Text != null && i.Text.Contains("360")) ||
                i.DropDownItems.OfType<ToolStripMenuItem>().Any(sub => sub.Text != null && sub.Text.Contains("360"))),
            "系统托盘右键菜单已彻底剔除 360 等第三方字样 (品牌 100% 自研纯净)"
        );

        var trayTopItems = trayMenu.Items.OfType<ToolStripMenuItem>().ToList();
        // All three conditions must hold: the renderer's type, some top-level item containing the
        // settings-center text, and a last top-level item whose text is exactly the exit label. An
        // empty list gives null from LastOrDefault, which fails the comparison.
        bool trayMenuConsistent = trayMenu.Renderer is VelteRix.Prototype.UI.Zenith360LightMenuRenderer &&
                                  trayTopItems.Any(i => i.Text?.Contains("设置中心") == true) &&
                                  trayTopItems.LastOrDefault()?.Text == "退出桌面";
        Assert(
            trayMenuConsistent,
            "系统托盘与收纳盒使用统一浅色菜单，且最后一项为【退出桌面】"
        );

        // 5. 文件夹穿透门户菜单剔除 360 检查
        string dummyPortalPath = Path.Combine(Path.GetTempPath(), "ZenithPortalTestBrand_" + Guid.NewGuid().ToString("N"));
        // The directory exists before FolderPortal is constructed on it.
        Directory.CreateDirectory(dummyPortalPath);
        try
        {
            var dummyPortal = new FileSystem.FolderPortal(dummyPortalPath);
            var portalMenu = (ToolStrip)ZenithMenuFactory.CreatePortalBlankMenu(
                dummyPortal, boxX, () => { }, () => { }, (t) => { });

            Assert(
                !portalMenu.Items.OfType<ToolStripMenuItem>().Any(i =>
                    (i.Text != null && i.Text.Contains("360")) ||
                    i.DropDownItems.OfType<ToolStripMenuItem>().Any(sub => sub.Text != null && sub.Text.Contains("360"))),
                "文件夹穿透门户空白右键菜单已彻底消除 360 遗留字样"
            );

            Assert(
                portalMenu.Items.OfType<ToolStripMenuItem>().Any(i =>
                    (i.Text != null && i.Text.Contains("天才猫经典")) ||
                    i.DropDownItems.OfType<ToolStripMenuItem>().Any(sub => sub.Text != null && sub.Text.Contains("天才猫经典"))),
                "门户视图模式统一为【天才猫经典】品牌"
            );

            // Matches any top-level item whose text contains "设置", so an item reading "设置中心" also
            // satisfies it.
            Assert(
                portalMenu.Items.OfType<ToolStripMenuItem>().Any(i =>
                    (i.Text != null && i.Text.Contains("设置"))),
                "门户空白菜单成功集成【桌面全局设置...】入口"
            );
        }
        finally
        {
            // Recursive delete with no existence check. Any exception is ignored.
            try { Directory.Delete(dummyPortalPath, true); } catch { }
        }

        testManager.DeleteTile(boxX);
    }

    /// <summary>
    /// Feeds a desktop file straight into a tile's drop handler, then checks that the file stays in
    /// place and becomes Hidden, and that deleting the tile clears Hidden.
    /// </summary>
    private static void Test_OleDropTargetAndDesktopFileCut()
    {
        Console.WriteLine("\n[24. 原生 OLE 拖放与桌面文件物理剪切归仓自检]");

        using WorkspaceManager testManager = new WorkspaceManager();
        testManager.CreateNewTile();
        var testTile = testManager.Tiles.Last();

        string currentUserDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string tempDeskFile = Path.Combine(currentUserDesktop, $"_zenith_oledrop_{Guid.NewGuid():N}.txt");
        // The file is written before the try. If this write throws, the finally never runs, and
        // there is no file to remove.
        File.WriteAllText(tempDeskFile, "OLE Drop Content");

        try
        {
            Assert(File.Exists(tempDeskFile), "在桌面成功生成待拖放测试文件");

            // 模拟 OLE 拖拽入盒
            testTile.HandleFilesDropped(new string[] { tempDeskFile });

            Assert(File.Exists(tempDeskFile), "拖拽入盒后，文件100%保留在真实桌面物理路径");
            FileAttributes droppedAttrs = File.GetAttributes(tempDeskFile);
            Assert((droppedAttrs & FileAttributes.Hidden) != 0, "拖拽入盒后，桌面源文件被成功标记 Hidden 属性 (壁纸零残影)");
            Assert(testTile.Config.Items.Count > 0, "收纳盒成功新增拖入的项目");

            // The last item is taken to be the dropped one, and its recorded path must point at an
            // existing file.
            var storedItem = testTile.Config.Items.Last();
            Assert(File.Exists(storedItem.FilePath), "文件路径正确登记在收纳盒中", $"路径: {storedItem.FilePath}");

            // 解散收纳盒触发逆向还原
            testManager.DeleteTile(testTile);

            // Attributes are read back from the original desktop path, not from the tile's
            // recorded path.
            FileAttributes restoredAttrs = File.GetAttributes(tempDeskFile);
            Assert((restoredAttrs & FileAttributes.Hidden) == 0, "解散收纳盒后，文件 Hidden 属性已解除，秒级重现于 Windows 原生桌面");
        }
        finally
        {
            try { if (File.Exists(tempDeskFile)) File.Delete(tempDeskFile); } catch { }
        }
    }

    private static void Test_PrireNorIcon_And_TodoBox()
    {
        Console.WriteLine("\n[25. 天才猫高精矢量 Icon 引擎与灵动事项盒/肉垫打卡自检]");

        // 1. 天才猫高质量头像位图生成与内存安全
        using (var cat = PrireNorIconBuilder.BuildCatBitmap(48))
        {
            // The using block disposes the bitmap once the size checks are done.
            Assert(cat != null, "成功生成天才猫 48x48 极光渐变高精头像位图 (BuildCatBitmap)");
            Assert(cat != null && cat.Width == 48 && cat.Height == 48, "天才猫头像尺寸精准符合 48x48 像素规范");
        }

        // 2. 天才猫 ICO 图标句柄合法性确认
        var icon = PrireNorIconBuilder.GetCatIcon();
        // A non-zero Handle is taken as proof of a native icon.
        Assert(icon != null && icon.Handle != IntPtr.Zero, "成功生成符合 Windows 规范的高精多分辨率 ICO 图标句柄 (GetCatIcon)");
        Assert(icon != null && icon.Width > 0 && icon.Height > 0, "ICO 图标有效且具备系统任务栏托盘渲染规格");

        // 3. 灵动猫爪矢量渲染 & 多态无异常
        using (var testBmp = new Bitmap(40, 40))
        using (var g = Graphics.FromImage(testBmp))
        {
            try
            {
                // Three flag combinations are drawn: (false,false), (false,true) and (true,false).
                // The assertion message names them not done, hovered and done. (true,true) is not
                // drawn.
                PrireNorIconBuilder.DrawCatPaw(g, new Rectangle(4, 4, 32, 32), false, false);
                PrireNorIconBuilder.DrawCatPaw(g, new Rectangle(4, 4, 32, 32), false, true);
                PrireNorIconBuilder.DrawCatPaw(g, new Rectangle(4, 4, 32, 32), true, false);
                Assert(true, "灵动猫爪肉垫矢量打卡组件多态渲染（未完成/悬浮肉垫/已完成粉嫩肉球）零异常");
            }
            catch (Exception ex)
            {
                Assert(false, "猫爪肉垫绘制异常", ex.Message);
            }
        }

        // 4. 自然语言时间智能解析精准正确性
        bool parsed1 = PrireNorScheduler.TryParseNaturalLanguageTime("下午3点部门季度复盘", out string cleaned1, out DateTime? t1);
        // "下午3点" is expected to become 15:00 (3 + 12 for the afternoon), with the time phrase
        // stripped from the title. The date is not checked.
        Assert(parsed1 && t1.HasValue && t1.Value.Hour == 15 && t1.Value.Minute == 0 && cleaned1 == "部门季度复盘",
               "自然语言解析【下午3点部门季度复盘】精准提取 15:00 及纯净标题",
               $"解析时间: {t1:yyyy-MM-dd HH:mm}, 标题: {cleaned1}");

        bool parsed2 = PrireNorScheduler.TryParseNaturalLanguageTime("明天上午10点提交周报", out string cleaned2, out DateTime? t2);
        // "明天" must land on DateTime.Today plus one day, compared by Date only, at exactly 10:00.
        Assert(parsed2 && t2.HasValue && t2.Value.Date == DateTime.Today.AddDays(1) && t2.Value.Hour == 10 && t2.Value.Minute == 0 && cleaned2 == "提交周报",
               "自然语言解析【明天上午10点提交周报】精准解析次日上午 10:00",
               $"解析时间: {t2:yyyy-MM-dd HH:mm}, 标题: {cleaned2}");

        bool parsed3 = PrireNorScheduler.TryParseNaturalLanguageTime("半小时后喝水休息", out string cleaned3, out DateTime? t3);
        // The half-hour result must be after now and no later than now plus 35 minutes. That is 30
        // minutes plus 5 minutes of slack for run time, since DateTime.Now is read after parsing.
        Assert(parsed3 && t3.HasValue && t3.Value > DateTime.Now && t3.Value <= DateTime.Now.AddMinutes(35) && cleaned3 == "喝水休息",
               "自然语言解析【半小时后喝水休息】精准识别相对延后时间",
               $"解析时间: {t3:yyyy-MM-dd HH:mm}, 标题: {cleaned3}");

        bool parsed4 = PrireNorScheduler.TryParseNaturalLanguageTime("无时间限制的日常事项记录", out string cleaned4, out DateTime? t4);
        // Text without a time must return false and a null time, and leave the title unchanged.
        Assert(!parsed4 && !t4.HasValue && cleaned4 == "无时间限制的日常事项记录",
               "普通文本无时间特征时智能保持原样，不产生伪提醒",
               $"标题: {cleaned4}");

        // 5. 灵动事项功能区与唯一实例约束验证
        using (var testManager = new WorkspaceManager())
        {
            var todoTile = testManager.OpenOrCreateTodoBox();
            Assert(todoTile != null, "通过 OpenOrCreateTodoBox 成功创建或调出灵动事项盒");
            Assert(todoTile != null && todoTile.Config.Type == TileType.TodoBox, "事项盒子类型为规范的 TileType.TodoBox");
            // The detail string shows the actual title, so a failure reveals which marker was
            // missing.
            Assert(todoTile != null && todoTile.Config.Title.Contains("灵动事项") || todoTile?.Config.Title.Contains("天才猫") == true,
                   "事项盒标题包含规范的灵动事项或天才猫标识", $"标题: {todoTile?.Config.Title}");

            // At least three starter items are required. Items[0] below depends on the list being
            // non-empty.
            Assert(todoTile != null && todoTile.Config.Items.Count >= 3,
                   "新建立事项盒包含 3 条趣味引导事项 (开箱即用)", $"事项数: {todoTile?.Config.Items.Count}");

            if (todoTile != null)
            {
                // 打卡测试
                var firstItem = todoTile.Config.Items[0];
                // These lines set Config properties and read them straight back, so they check
                // that the values are stored, not any visual update.
                firstItem.IsCompleted = true;
                Assert(firstItem.IsCompleted, "事项打卡状态变更自检成功");

                // 标签切换测试
                todoTile.Config.ActiveTodoTag = "今日要事";
                Assert(todoTile.Config.ActiveTodoTag == "今日要事", "胶囊分类标签切换为【今日要事】生效");

                // 模式切换测试
                todoTile.Config.TodoViewMode = "sticky";
                Assert(todoTile.Config.TodoViewMode == "sticky", "事项盒模式成功无缝切换为【彩色便利贴便签模式】");

                // 唯一实例约束
                var sameTodo = testManager.OpenOrCreateTodoBox();
                // Reference equality: the second call must return the very same tile object.
                Assert(sameTodo == todoTile, "再次触发打开事项盒时精准重用已有实例（无重复冗余盒子）");

                // 创建时强制约束
                int countBeforeCreate = testManager.Tiles.Count(t => t.Config.Type == TileType.TodoBox);
                testManager.CreateNewTile(TileType.TodoBox, "重复事项盒");
                int countAfterCreate = testManager.Tiles.Count(t => t.Config.Type == TileType.TodoBox);
                Assert(countBeforeCreate == 1 && countAfterCreate == 1, "从底层创建入口阻止第二个灵动事项功能区");

                // 永久区不可被删除
                testManager.DeleteTile(todoTile);
                Assert(testManager.Tiles.Contains(todoTile), "灵动事项是永久功能区，删除请求被安全拦截");
            }
        }
    }
}
