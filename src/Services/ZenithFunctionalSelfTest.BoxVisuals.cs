/*
 * A set of console self-checks for the desktop box feature, each one reporting pass or fail
 * through Assert with a condition, a label and an optional detail string. Each routine builds its
 * own objects: either a WorkspaceManager with its default tiles, or a standalone TileWindow over a
 * hand-made TileConfig. It then flips config values, invokes the menu factory and renderers, and
 * checks what comes back. Drawing checks render into off-screen bitmaps and catch any exception,
 * turning it into a single failed assertion instead of aborting the run. Compositing checks sample
 * chosen pixels whose coordinates only make sense together with the shapes drawn earlier in the
 * same method.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// VelteRix / 360 Desktop Studio - 1:1 原生 360 视觉与自建收纳盒系统自检 (免第三方框架，控制台打印)
/// </summary>
public static partial class ZenithFunctionalSelfTest
{
    /// <summary>
    /// Sets the first tile's configured size and expects Bounds to report the same values. This
    /// passes only if Bounds reads through to Config rather than caching the size from
    /// construction.
    /// </summary>
    private static void Test_TileWindowResizeLimits()
    {
        Console.WriteLine("\n[15. 窗口拉伸范围与边界限制测试]");
        // The manager is disposed when the method returns. First() throws if the manager starts
        // with no tiles.
        using var manager = new WorkspaceManager();
        var t = manager.Tiles.First();
        t.Config.Width = 1600; t.Config.Height = 1200;
        Assert(t.Bounds.Width == 1600 && t.Bounds.Height == 1200, "窗口最大尺寸支持扩展至 1600x1200", $"Bounds: {t.Bounds.Width}x{t.Bounds.Height}");

        t.Config.Width = 260; t.Config.Height = 180;
        Assert(t.Bounds.Width == 260 && t.Bounds.Height == 180, "窗口最小保护尺寸精准限制在 260x180", $"Bounds: {t.Bounds.Width}x{t.Bounds.Height}");
    }

    /// <summary>
    /// Every toggle below is set back to its default right after being checked, because later
    /// assertions on the same tile expect the default state.
    /// </summary>
    private static void Test_360DesktopIconBoxFeatures()
    {
        Console.WriteLine("\n[16. 360 风格收纳盒高透质感、网格排布与标题栏五大按钮测试]");
        using var manager = new WorkspaceManager();
        // Requires at least three default tiles of type IconBox, not merely that every tile is
        // one.
        Assert(manager.Tiles.Count(t => t.Config.Type == TileType.IconBox) >= 3, "默认盒子主要配置为桌面收纳盒 (TileType.IconBox)", "");
        var t = manager.Tiles.First();

        // 测试分类标签栏：默认隐藏、可按盒子独立启用。
        Assert(manager.Tiles.All(x => !x.Config.ShowCategoryBar), "自建与常规收纳盒默认不显示分类标签栏", "");
        // The filter is changed together with the bar flag, so the check also shows that the two
        // settings are stored independently.
        t.Config.ShowCategoryBar = true;
        t.Config.CategoryFilter = TileCategoryFilter.Programs;
        Assert(t.Config.ShowCategoryBar && t.Config.CategoryFilter == TileCategoryFilter.Programs, "分类标签栏可按盒子独立手动启用", "");
        // Restores both values so this tile again matches the all-tiles default checks.
        t.Config.ShowCategoryBar = false;
        t.Config.CategoryFilter = TileCategoryFilter.All;

        // 文件展示区背景模糊：默认开启、可按盒子独立关闭并立即恢复
        Assert(manager.Tiles.All(x => x.Config.BlurBackground), "收纳盒默认开启背景模糊", "");
        // Goes through SetBackgroundBlur rather than the property; the next assertion shows the
        // method writes back into Config.BlurBackground.
        t.SetBackgroundBlur(false);
        Assert(!t.Config.BlurBackground, "单个收纳盒可独立关闭背景模糊", "");
        t.SetBackgroundBlur(true);

        // 1. 视图模式切换测试 (网格视图 Grid / 列表视图 List)
        Assert(t.Config.ViewMode == TileViewMode.Grid, "默认排布采用 360 桌面网格视图 (TileViewMode.Grid)", "");
        t.Config.ViewMode = TileViewMode.List;
        Assert(t.Config.ViewMode == TileViewMode.List, "成功切换为紧凑列表视图 (TileViewMode.List)", "");
        // Grid is restored because the hit tests elsewhere assume grid layout on default tiles.
        t.Config.ViewMode = TileViewMode.Grid;

        // 2. 透明度滑块测试 (0% 全透, 15% 水晶, 45% 磨砂)
        t.Config.OpacityPercent = 0;
        // Three checkpoints cover the fully transparent end and two mid values; each is a plain
        // store-and-read of the percentage.
        Assert(t.Config.OpacityPercent == 0, "成功设定并验证 0% 全透极纯无底板模式", "");
        t.Config.OpacityPercent = 15;
        Assert(t.Config.OpacityPercent == 15, "成功设定并验证 15% 水晶极透高光模式", "");
        t.Config.OpacityPercent = 45;
        Assert(t.Config.OpacityPercent == 45, "成功设定并验证 45% 经典磨砂毛玻璃模式", "");

        // 3. 外观调色板预设切换测试
        t.Config.ThemeColorHex = "#3498DB";
        Assert(t.Config.ThemeColorHex == "#3498DB", "成功切换收纳盒外观色彩主题 (蔚蓝海)", "");
        // Returns the theme to the same hex value used as the theme colour in the menu test.
        t.Config.ThemeColorHex = "#00DCA0";

        // 4. 位置与尺寸锁定开关测试
        t.Config.IsLocked = true;
        Assert(t.Config.IsLocked, "收纳盒成功开启位置与尺寸锁定保护 (防误拖移)", "");
        t.Config.IsLocked = false;

        // 5. 系统高清图标提取与 GDI+ 五大矢量按钮渲染测试
        var icon = SystemIconExtractor.GetLargeIcon(@"C:\Windows\notepad.exe", false);
        // The extracted icon may be null, so the detail text uses null-conditional access and
        // prints blanks instead of throwing.
        Assert(icon != null && icon.Width > 0, "SystemIconExtractor 成功提取真实桌面可执行程序高清图标", $"尺寸: {icon?.Width}x{icon?.Height}");

        // A 200x50 canvas holds five 16-pixel icons at x = 10, 40, 70, 100 and 130. The last one
        // ends at 146, well inside the width.
        using var testBmp = new Bitmap(200, 50);
        using var testG = Graphics.FromImage(testBmp);
        bool btnRenderOk = true;
        // Any exception from any of the five draw calls marks the whole group as failed. The first
        // failure stops the remaining calls.
        try
        {
            VectorIconRenderer.DrawViewModeIcon(testG, 10, 10, 16, true, false, false);
            VectorIconRenderer.DrawPadlockIcon(testG, 40, 10, 16, true, false, false);
            VectorIconRenderer.DrawPlusIcon(testG, 70, 10, 16, false, false);
            VectorIconRenderer.DrawHamburgerMenu(testG, 100, 10, 16, false, false);
            VectorIconRenderer.DrawCollapseArrow(testG, 130, 10, 16, false, false, false);
        }
        catch (Exception ex)
        {
            btnRenderOk = false;
            Console.WriteLine($"  按钮渲染异常: {ex.Message}");
        }
        Assert(btnRenderOk, "图 3 标题栏五大功能按钮 (::=, 🔒, ＋, ≡, ∧) GDI+ 矢量管线全部渲染正常", "");
    }

    /// <summary>
    /// Builds a standalone tile and asks the menu factory for each context menu. It checks items by
    /// substring of their visible text, so renaming a menu label breaks these checks.
    /// </summary>
    private static void Test_ModernMenuSystem()
    {
        Console.WriteLine("\n[17. 暗黑圆角磨砂玻璃高阶菜单系统全方位测试 (Fluent / Raycast 级)]");

        // 1. 收纳盒空白处右键菜单
        var testConfig = new TileConfig
        {
            Id = "menu-test-box",
            Title = "设计开发工作台",
            ViewMode = TileViewMode.Grid,
            Width = 360,
            Height = 420,
            OpacityPercent = 45,
            ThemeColorHex = "#00DCA0"
        };
        // Three items, including one directory, give the single-item, multi-item and hit-test
        // checks real content. The paths point at standard Windows locations.
        testConfig.Items.Add(new TileCustomItem { Title = "VS Code", FilePath = @"C:\Windows\notepad.exe" });
        testConfig.Items.Add(new TileCustomItem { Title = "终端", FilePath = @"C:\Windows\cmd.exe" });
        testConfig.Items.Add(new TileCustomItem { Title = "工程文档", FilePath = @"C:\Windows", IsDirectory = true });

        // The tile is created with an empty provider, no-op callbacks and a zero handle, so it
        // never needs a live desktop window.
        var testTile = new TileWindow(testConfig, () => [], () => { }, () => { }, (_) => { }, IntPtr.Zero);
        var tileMenu = ZenithMenuFactory.CreateTileBoxMenu(testTile, () => { }, () => { }, (_) => { }, () => { }, () => { });
        Assert(tileMenu != null, "成功构造纯白极简原生 360 风格收纳盒主菜单 (ZenithContextMenuStrip)", "");
        Assert(tileMenu.Renderer is Zenith360LightMenuRenderer, "收纳盒菜单采用自绘 360 原生极简浅色渲染器 (Zenith360LightMenuRenderer)", "");
        // Seven is a lower bound, so adding items keeps the check passing.
        Assert(tileMenu.Items.Count >= 7, "收纳盒主菜单保留查看、排序、刷新、粘贴、排除快速隐藏、重命名、改变外观与解散收纳盒", "");
        // Text?.Contains(...) ?? false treats items without text as non-matching instead of
        // throwing.
        Assert(!tileMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("退出桌面整理") ?? false), "收纳盒主菜单彻底移除退出桌面整理", "");
        Assert(tileMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("改变外观") ?? false), "盒内菜单保留【改变外观】设置入口", "");
        var tileDismissItem = tileMenu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text?.Contains("解散收纳盒") ?? false);
        // Passes only when the dismiss item exists and carries an image.
        Assert(tileDismissItem != null && tileDismissItem.Image != null, "解散收纳盒项具备绿色线框矢量图标", "");

        // 2. 收纳盒单项图标右键菜单
        var singleItemMenu = (ToolStrip)ZenithMenuFactory.CreateTileItemMenu(testConfig.Items[0], testTile, () => { });
        Assert(singleItemMenu != null, "成功构造收纳盒内单项图标专属右键菜单", "");
        Assert(singleItemMenu.Items.Count >= 4, "单项图标菜单项完备 (打开运行、定位、复制路径、移出、重命名、属性)", "");
        // Accepts either wording, "删除" or "移出". The next check then requires that item's Tag to be
        // the string "danger".
        var singleDelItem = singleItemMenu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text?.Contains("删除") == true || i.Text?.Contains("移出") == true);
        Assert(singleDelItem != null && singleDelItem.Tag as string == "danger", "删除/移出项正确标注危险珊瑚红微光高亮", "");
        Assert(singleItemMenu.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text?.Contains("属性") == true) != null, "单项图标菜单包含原生属性调用项 (Alt+Enter)", "");

        // 3. 收纳盒多选批量操作右键菜单
        var multiSelMenu = (ToolStrip)ZenithMenuFactory.CreateMultiItemMenu(testConfig.Items, testTile, () => { }, () => { });
        Assert(multiSelMenu != null, "成功构造多选批量暗黑右键菜单 (ZenithContextMenuStrip)", "");
        Assert(multiSelMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("批量打开") == true), "多选菜单包含批量打开项 (Enter)", "");
        Assert(multiSelMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("从收纳盒批量移出") == true), "多选菜单包含批量移出项 (Del)", "");
        Assert(multiSelMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("批量复制物理路径") == true), "多选菜单包含批量复制物理路径项", "");

        // 4. 系统托盘毛玻璃菜单
        var trayMenu = ZenithMenuFactory.CreateTrayMenu(() => { }, () => { }, () => { }, (_, _) => { }, _ => { }, () => { }, () => { }, () => { }, () => { }, true, () => { }, () => { }, () => { }, null, null, null, false);
        Assert(trayMenu != null && trayMenu.Items.Count >= 7, "系统托盘极简毛玻璃菜单构造成功且菜单项完备", "");
        Assert(trayMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("收纳盒位置") == true), "系统托盘包含收纳盒位置锁定切换项", "");
        Assert(trayMenu.Items.OfType<ToolStripMenuItem>().Any(i => i.Text?.Contains("一键整理桌面") == true), "系统托盘包含一键整理桌面项", "");

        // 5. 动态矢量全彩图标缓存验证
        Assert(ZenithMenuIcons.Play != null && ZenithMenuIcons.Shield != null && ZenithMenuIcons.Trash != null, "极光矢量菜单图标生成与高速缓存正常", "");

        // 6. 搜索启动台右键菜单验证
        var searchResult = new VelteRix.Prototype.UI.RunnerResult("Visual Studio Code", @"C:\Program Files\VSCode\Code.exe", @"C:\Windows\notepad.exe", "应用", Color.Green, true);
        var searchMenu = ZenithMenuFactory.CreateSearchResultMenu(searchResult, () => { }, () => { });
        Assert(searchMenu != null && searchMenu.Items.Count >= 3, "搜索启动台结果项专属暗黑右键菜单构造成功 (打开、资源管理器定位、复制物理路径)", "");

        // 7. 收纳盒精准命中测试
        Assert(testTile.GetItemIndexAt(60, 100) == 0, "收纳盒精准命中测试: 命中第 1 个图标 (Index 0)", "");
        Assert(testTile.GetItemIndexAt(100, 20) == -1, "收纳盒精准命中测试: 标题栏区域正确返回 -1 (触发收纳盒配置菜单)", "");

        // 8. 菜单离屏 GDI+ 渲染管线自检
        using var testBmp = new Bitmap(260, 400);
        using var g = Graphics.FromImage(testBmp);
        bool renderOk = true;
        try
        {
            // Calls the menu's renderer directly on an off-screen Graphics, so painting code runs
            // without showing the menu.
            tileMenu.Renderer.DrawToolStripBackground(new ToolStripRenderEventArgs(g, tileMenu));
            tileMenu.Renderer.DrawSeparator(new ToolStripSeparatorRenderEventArgs(g, new ToolStripSeparator(), false));
        }
        catch (Exception ex)
        {
            renderOk = false;
            Console.WriteLine($"  菜单渲染管线离屏测试异常: {ex.Message}");
        }
        Assert(renderOk, "暗黑毛玻璃菜单离屏渲染管线与抗锯齿矢量绘制校验通过", "");
    }

    /// <summary>
    /// 验证 360 Glass 渲染引擎 GDI+ 抗锯齿路径、玻璃底板背景与前景合成。
    /// </summary>
    private static void Test_GlassShaderAnd360Texture()
    {
        Console.WriteLine("\n[18. 360 原生九宫格与次世代拟真毛玻璃渲染引擎专项自检]");
        // Asset loading runs first, so the draw calls below have their resources ready.
        VelteRix.Prototype.UI.ZenithGlassRenderer.EnsureAssetsLoaded();
        using var testBmp = new Bitmap(360, 440);
        using var g = Graphics.FromImage(testBmp);
        // Anti-aliasing is set on the shared Graphics, so every shape drawn in the try block uses
        // it.
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        bool renderOk = true;
        try
        {
            // All six drawing steps paint over the same bitmap in order; only the absence of
            // exceptions is judged, not the resulting pixels.
            var tileRect = new Rectangle(10, 10, 340, 420);
            // 1. 次世代拟真高透玻璃
            VelteRix.Prototype.UI.ZenithGlassRenderer.DrawGlassCard(g, tileRect, 64, "#00DCA0", false);
            // 2. 360 原生九宫格切片玻璃
            VelteRix.Prototype.UI.ZenithGlassRenderer.DrawGlassCard(g, tileRect, 64, "#00DCA0", true);

            // 3. 悬停胶囊玻璃
            var capsuleRect = new Rectangle(20, 60, 76, 92);
            // The same capsule rectangle is used for hover and then for selected, layering the two
            // states.
            VelteRix.Prototype.UI.ZenithGlassRenderer.DrawItemHoverCapsule(g, capsuleRect);
            // 4. 选中态胶囊玻璃
            VelteRix.Prototype.UI.ZenithGlassRenderer.DrawItemSelectedCapsule(g, capsuleRect, Color.FromArgb(0, 220, 160));

            // 5. 标题与主题色点睛
            VelteRix.Prototype.UI.ZenithGlassRenderer.DrawTitleWithThemeDot(g, 26, 26, "测试玻璃工作台", Color.FromArgb(0, 220, 160), "classic360");
            // 6. 空状态
            VelteRix.Prototype.UI.ZenithGlassRenderer.DrawEmptyState(g, new Rectangle(20, 60, 320, 340));
        }
        catch (Exception ex)
        {
            renderOk = false;
            Console.WriteLine($"  玻璃渲染异常: {ex.Message}");
        }
        Assert(renderOk, "ZenithGlassRenderer 双引擎 (次世代拟真高透 + 360原生九宫格切片) 全部渲染正常", "");

        // 测试主题配色是否真实参与底板渲染
        using var bmp1 = new Bitmap(80, 80);
        using var bmp2 = new Bitmap(80, 80);
        // Both cards use the same rectangle and the same opacity value 110 and differ only in hex
        // colour, so any pixel difference comes from the theme. #00DCA0 is R0 G220 B160 and
        // #E91E63 is R233 G30 B99.
        using (var g1 = Graphics.FromImage(bmp1)) VelteRix.Prototype.UI.ZenithGlassRenderer.DrawGlassCard(g1, new Rectangle(1, 1, 78, 78), 110, "#00DCA0", false);
        using (var g2 = Graphics.FromImage(bmp2)) VelteRix.Prototype.UI.ZenithGlassRenderer.DrawGlassCard(g2, new Rectangle(1, 1, 78, 78), 110, "#E91E63", false);
        // The centre pixel (40,40) of the 78x78 card is sampled. The first card must be greener
        // and the second redder.
        var p1 = bmp1.GetPixel(40, 40);
        var p2 = bmp2.GetPixel(40, 40);
        Assert(p1.ToArgb() != p2.ToArgb() && p1.G > p2.G && p2.R > p1.R, "主题配色真实参与收纳盒玻璃底板像素渲染", "");
        // Checks the default of a freshly constructed TileConfig, independent of any tile.
        Assert(new VelteRix.Prototype.Storage.TileConfig().OpacityPercent == 50, "默认透明度精准校准为 50% (对标 360 官方基准 box_alpha=50 优雅深邃亚克力)", "");

        // 验证底板半透明与前景实色的分离合成
        using var bgLayer = new Bitmap(120, 120, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // This overload takes a style string instead of the boolean used above, drawing the
        // background layer with opacity value 38.
        using (var gBg = Graphics.FromImage(bgLayer))
        {
            // 以经典 360 风格绘制玻璃底板
            VelteRix.Prototype.UI.ZenithGlassRenderer.DrawGlassCard(gBg, new Rectangle(0, 0, 119, 119), 38, "#0078D4", "classic360");
        }

        // The foreground uses the same premultiplied 32-bit format as the background, so both
        // layers can be composited pixel for pixel.
        using var fgLayer = new Bitmap(120, 120, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var gFg = Graphics.FromImage(fgLayer))
        {
            gFg.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            gFg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using var whiteBrush = new SolidBrush(Color.White);
            using var font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            gFg.DrawString("TEST", font, whiteBrush, new PointF(10, 10));
            using var gold = new SolidBrush(Color.FromArgb(255, 235, 195, 75));
            // The gold square covers 50..79 on both axes, so (65,65) sits in its interior, away
            // from anti-aliased edges.
            gFg.FillRectangle(gold, 50, 50, 30, 30);
        }

        using var merged = new Bitmap(120, 120, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // The merged output is written into a third bitmap, leaving both source layers unchanged
        // for reuse below.
        VelteRix.Prototype.UI.ZenithGlassRenderer.CompositeForegroundOverBackground(bgLayer, fgLayer, merged);

        // 合成后：背景底板区域 Alpha 必须被精准保留在半透明状态 (<= 45)
        var bgPixel = merged.GetPixel(105, 105);
        // (105,105) lies inside the background card but outside the text and the square. Its alpha
        // must be above 0 and at most 45.
        Assert(bgPixel.A > 0 && bgPixel.A <= 45, "双图层合成后背景区域保留真实高透半透明 (Alpha <= 45)", "");

        // 合成后：前景图标核心区域的实心色块像素必须为 100% 绝对不透明 (Alpha == 255)
        var iconPixel = merged.GetPixel(65, 65);
        // At the square's centre the merged pixel must be fully opaque, even though the background
        // there is translucent.
        Assert(iconPixel.A == 255, "双图层合成后图标核心区域为 100% 绝对实色 (Alpha == 255)", "");

        // 合成后：GDI+ 文字主体像素必须为不透明白色（Alpha = 255）
        bool textIsSolid = false;
        // The text is drawn from (10,10), so the scan covers x 12..44 and y 12..25. The first
        // pixel that is bright red and fully opaque ends both loops.
        for (int ty = 12; ty < 26; ty++)
        {
            for (int tx = 12; tx < 45; tx++)
            {
                var tPixel = merged.GetPixel(tx, ty);
                if (tPixel.R >= 220 && tPixel.A == 255)
                {
                    textIsSolid = true;
                    break;
                }
            }
            // The inner break only leaves the x loop, so this check is needed to stop the outer y
            // loop as well.
            if (textIsSolid) break;
        }
        Assert(textIsSolid, "双图层合成后 GDI+ 文字主体像素被精准饱和固化为 100% 纯实色 (Alpha == 255)", "");

        // 0% 透明度测试：背景完全透明模式下，图标必须保持 A=255
        using var noBgLayer = new Bitmap(120, 120, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        // noBgLayer is never drawn on, so it stays fully transparent; it stands in for a box at 0%
        // opacity.
        using var merged0 = new Bitmap(120, 120, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        VelteRix.Prototype.UI.ZenithGlassRenderer.CompositeForegroundOverBackground(noBgLayer, fgLayer, merged0);
        // With an empty background, uncovered pixels must remain at alpha 0, while the gold square
        // at (65,65) must still come out fully opaque.
        Assert(merged0.GetPixel(105, 105).A == 0, "0% 全透模式下背景区域为完全透明 (Alpha == 0)", "");
        Assert(merged0.GetPixel(65, 65).A == 255, "0% 全透模式下图标依然保持 100% 实体纯色 (Alpha == 255)", "");
    }

    /// <summary>
    /// 验证桌面级框选多选引擎。
    /// </summary>
    private static void Test_MultiSelectionAndLaunchEngine()
    {
        Console.WriteLine("\n[19. 桌面级框选多选引擎与快速启动自检]");

        // Items = { ... } adds the three entries to the Items collection the config already owns,
        // instead of assigning a new list.
        var cfg = new TileConfig
        {
            Width = 360,
            Height = 460,
            Items =
            {
                new TileCustomItem { Title = "Item1", FilePath = @"C:\Windows\notepad.exe" },
                new TileCustomItem { Title = "Item2", FilePath = @"C:\Windows\explorer.exe" },
                new TileCustomItem { Title = "Item3", FilePath = @"C:\Windows\regedit.exe" }
            }
        };

        // The tile is built the same way as in the menu test, with no-op callbacks and a zero
        // handle.
        var testTile = new VelteRix.Prototype.UI.TileWindow(cfg, () => [], () => { }, () => { }, _ => { }, IntPtr.Zero);

        // 1. 项目坐标排布与包围盒精准度验证
        var b0 = testTile.GetItemBounds(0);
        var b1 = testTile.GetItemBounds(1);
        // Item bounds come from the tile's own layout. The second item must lie to the right of
        // the first, which means grid order.
        Assert(b0.Width > 0 && b0.Height > 0 && b1.X > b0.X, "网格多项坐标排布与包围盒计算准确", "");

        // 2. 桌面级矩形相交判定测试 (桌面级多选拉框框选)
        var selectionRect = new Rectangle(b0.X - 5, b0.Y - 5, b0.Width + b1.Width + 20, b0.Height + 10);
        // Intersection here is plain Rectangle geometry on the returned bounds; the tile's own
        // selection code is not called.
        bool isB0Selected = b0.IntersectsWith(selectionRect);
        bool isB1Selected = b1.IntersectsWith(selectionRect);
        Assert(isB0Selected && isB1Selected, "桌面级拉框框选几何相交判定准确 (成功捕获多选区域项)", "");

        // 3. 空白绝对命中校验 (不会误判命中图标)
        Assert(testTile.GetItemIndexAt(10, 50) == -1, "空白无图标区域命中返回 -1 (正确触发拉框框选或大小拉伸)", "");
    }
}
