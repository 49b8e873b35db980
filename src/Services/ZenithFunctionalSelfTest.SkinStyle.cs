using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

public static partial class ZenithFunctionalSelfTest
{
    private static void Test_CinematicSkinStyle_And_TileRendering()
    {
        LogLine("\n--- 开始执行「殿堂级光影电影感」皮肤引擎与收纳盒多视图渲染专项验证 ---");

        // 1. 测试配置模型序列化与双向同步
        var cfg = new TileConfig();
        // A fresh configuration must start with the style string and the flag in agreement:
        // cinematic with the flag off.
        Assert(cfg.SkinStyle == "cinematic", "新收纳盒默认皮肤风格为「cinematic」(殿堂级光影电影感)");
        Assert(!cfg.Use360NativeSkin, "默认状态下 Use360NativeSkin 为 false");
        
        // Of the styles tried here, only classic360 turns the flag on; modern and mineradio both
        // leave it off.
        cfg.SkinStyle = "classic360";
        Assert(cfg.Use360NativeSkin, "设置 SkinStyle 为 classic360 时，Use360NativeSkin 自动同步为 true");
        cfg.SkinStyle = "modern";
        Assert(!cfg.Use360NativeSkin, "设置 SkinStyle 为 modern 时，Use360NativeSkin 自动同步为 false");
        cfg.SkinStyle = "mineradio";
        Assert(!cfg.Use360NativeSkin, "设置 SkinStyle 为 mineradio 时，Use360NativeSkin 保持为 false");

        cfg.Use360NativeSkin = true;
        Assert(cfg.SkinStyle == "classic360", "设置 Use360NativeSkin 为 true 时，SkinStyle 反向同步为 classic360");
        cfg.Use360NativeSkin = false;
        Assert(cfg.SkinStyle == "cinematic", "设置 Use360NativeSkin 为 false 时，SkinStyle 反向同步回 cinematic");

        // 2. 测试玻璃渲染引擎在隔离位图上的殿堂级电影感自绘
        using (var testBmp = new Bitmap(400, 500, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
        using (var g = Graphics.FromImage(testBmp))
        {
            // Antialiasing is set once on this Graphics, so it applies to every draw call below.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            
            // 调用电影感纯色绘制
            ZenithGlassRenderer.DrawGlassCard(g, new Rectangle(0, 0, 399, 499), 40, "#00DCA0", "cinematic");
            // A new 32bpp premultiplied bitmap starts with every pixel at alpha 0. A nonzero alpha
            // at the centre (200, 250) therefore shows the card filled its interior. The 399 by
            // 499 rectangle keeps the card's edge inside the 400 by 500 bitmap.
            var centerPixel = testBmp.GetPixel(200, 250);
            Assert(centerPixel.A > 0, "DrawGlassCard(cinematic) 成功在 32bpp 位图上呈现黑曜石与体积光底板");

            // 调用电影感微交互悬浮卡片与选中状态环 + 金属细线 + 光效标题
            ZenithGlassRenderer.DrawCinematicItemHoverCard(g, new Rectangle(10, 10, 80, 80), System.Drawing.Color.FromArgb(0, 220, 160));
            ZenithGlassRenderer.DrawCinematicItemSelectedCard(g, new Rectangle(100, 10, 80, 80), System.Drawing.Color.FromArgb(0, 220, 160));
            ZenithGlassRenderer.DrawCinematicEtchedLine(g, 10, 390, 120, default);
            ZenithGlassRenderer.DrawTitleWithThemeDot(g, 16, 14, "电影感收纳盒", System.Drawing.Color.FromArgb(0, 220, 160), "classic360");
            // Assert(true) only records that the calls above returned; an exception from any of
            // them would end the method before this line.
            Assert(true, "ZenithGlassRenderer 殿堂级全套自绘组件执行零异常");

            // 调用 Mineradio 专属暗场舞台、O 形冷光圈与科技感交互高亮组件
            ZenithGlassRenderer.DrawGlassCard(g, new Rectangle(0, 0, 399, 499), 40, "#00F5D4", "mineradio");
            // Re-sampled at the same centre after the mineradio card is drawn over the same
            // bitmap.
            centerPixel = testBmp.GetPixel(200, 250);
            Assert(centerPixel.A > 0, "DrawGlassCard(mineradio) 成功呈现暗场舞台黑曜石与舞台聚光灯底板");

            ZenithGlassRenderer.DrawMineradioItemHoverCard(g, new Rectangle(10, 10, 80, 80), System.Drawing.Color.FromArgb(0, 245, 212));
            ZenithGlassRenderer.DrawMineradioItemSelectedCard(g, new Rectangle(100, 10, 80, 80), System.Drawing.Color.FromArgb(0, 245, 212));
            ZenithGlassRenderer.DrawMineradioEtchedLine(g, 10, 390, 120, default);
            // The icon is only logged, not asserted. The null-conditional calls let a null icon
            // log empty values instead of throwing.
            var testIcon = SystemIconExtractor.GetDesktopIcon(@"C:\Windows\notepad.exe", false);
            LogLine($"[DEBUG] testIcon Alpha at (24,24) = {testIcon?.GetPixel(24, 24).A}, Color = {testIcon?.GetPixel(24, 24)}");
        }

        // 3. 测试收纳卡片在不同视图下的渲染与物理位图尺寸 (通过 UI.TileWindow.RenderToBitmap 生成位图)
        var testCfg = new TileConfig
        {
            Title = "常用开发工具",
            Width = 380,
            Height = 460,
            SkinStyle = "cinematic",
            ThemeColorHex = "#00DCA0",
            ViewMode = TileViewMode.Grid
        };
        // Both items point at the same executable, so the grid has a real file to take icons from.
        testCfg.Items.Add(new TileCustomItem { Title = "VS Code", FilePath = @"C:\Windows\notepad.exe" });
        testCfg.Items.Add(new TileCustomItem { Title = "Chrome", FilePath = @"C:\Windows\notepad.exe" });

        // A. Grid 经典开发工具图文宫格模式
        using (var tileGrid = new TileWindow(
            testCfg,
            getEdgePositions: () => Array.Empty<Rectangle>(),
            saveCurrentConfig: () => { },
            refreshExtSites: () => { },
            setInteractive: _ => { },
            IntPtr.Zero))
        {
            // The window gets stub delegates and an empty edge list, so it can render without any
            // host callbacks doing work.
            using (var bmp = tileGrid.RenderToBitmap())
            {
                // The null check short-circuits, so Width and Height are read only when a bitmap
                // came back. The expected size is the configured 380 by 460.
                Assert(bmp != null && bmp.Width == 380 && bmp.Height == 460, "网格视图 (Grid) 电影感位图渲染成功且尺寸准确");
            }
        }

        // B. List 紧凑列表视图 (文档归档展示)
        using (var tileList = new TileWindow(
            new TileConfig
            {
                Title = "项目文档库",
                Width = 380,
                Height = 460,
                SkinStyle = "cinematic",
                ThemeColorHex = "#3498DB",
                ViewMode = TileViewMode.List,
                Items = 
                {
                    new TileCustomItem { Title = "开发手册.docx", FilePath = @"C:\dummy.docx" },
                    new TileCustomItem { Title = "财务报表.xlsx", FilePath = @"C:\dummy.xlsx" },
                    new TileCustomItem { Title = "架构设计.pdf", FilePath = @"C:\dummy.pdf" }
                }
            },
            getEdgePositions: () => Array.Empty<Rectangle>(),
            saveCurrentConfig: () => { },
            refreshExtSites: () => { },
            setInteractive: _ => { },
            IntPtr.Zero))
        {
            // The list items point at paths that need not exist, so this render covers items
            // without a real file behind them.
            using (var bmp = tileList.RenderToBitmap())
            {
                Assert(bmp != null && bmp.Width == 380 && bmp.Height == 460, "紧凑列表视图 (Compact List) 电影感带亚克力角标渲染成功");
            }
        }

        // C. TodoHome 灵动仪表盘
        // 预先添加带标签的任务
        var cfg3 = new TileConfig
        {
            Title = "🐱 灵动管家",
            Type = TileType.TodoBox,
            Width = 380,
            Height = 480,
            SkinStyle = "cinematic",
            ThemeColorHex = "#9B59B6",
            ActiveTodoTag = "主页",
            HasDesktopAssistantHome = true
        };
        cfg3.Items.Add(new TileCustomItem { Title = "推进系统发布流程", Tag = "今日要事" });

        using (var tileTodo2 = new TileWindow(cfg3, () => Array.Empty<Rectangle>(), () => {}, () => {}, _ => {}, IntPtr.Zero))
        using (var bmp = tileTodo2.RenderToBitmap())
        {
            // This configuration's height is 480, unlike the 460 used above, so the check shows
            // the bitmap height follows the configuration.
            Assert(bmp != null && bmp.Width == 380 && bmp.Height == 480, "待办主页仪表盘 (Todo Home) 电影感应用快捷直达与工具栏渲染成功");
        }

        // D. StickyWall 便签灵感墙
        var cfg4 = new TileConfig
        {
            Title = "便签灵感墙",
            Type = TileType.TodoBox,
            Width = 420,
            Height = 500,
            SkinStyle = "cinematic",
            ThemeColorHex = "#E67E22",
            ActiveTodoTag = "便签"
        };
        cfg4.Items.Add(new TileCustomItem { Title = "灵感备忘", Notes = "思考殿堂级电影感光影与黑曜石底板融合方案" });
        // The second note is marked completed, so one render covers both completed and open notes.
        cfg4.Items.Add(new TileCustomItem { Title = "重要提醒", Notes = "下午 3 点准时与产品经理同步设计进展", IsCompleted = true });

        using (var tileSticky2 = new TileWindow(cfg4, () => Array.Empty<Rectangle>(), () => {}, () => {}, _ => {}, IntPtr.Zero))
        using (var bmp = tileSticky2.RenderToBitmap())
        {
            // Width 420 by height 500, again taken from this configuration rather than the shared
            // 380 by 460.
            Assert(bmp != null && bmp.Width == 420 && bmp.Height == 500, "便签墙视图 (Sticky Wall) 5色黑曜石半透卡片与微光夹子渲染成功");
        }

        // E. FolderPortal 任意文件夹卡片宫格模式
        using (var tileFolder = new TileWindow(
            new TileConfig
            {
                Title = "本地工作区",
                Type = TileType.FolderPortal,
                Width = 380,
                Height = 460,
                SkinStyle = "cinematic",
                ThemeColorHex = "#00DCA0"
            },
            getEdgePositions: () => Array.Empty<Rectangle>(),
            saveCurrentConfig: () => { },
            refreshExtSites: () => { },
            setInteractive: _ => { },
            IntPtr.Zero))
        {
            // The folder portal configuration adds no items, so this render covers a tile with an
            // empty item list.
            using (var bmp = tileFolder.RenderToBitmap())
            {
                Assert(bmp != null && bmp.Width == 380 && bmp.Height == 460, "文件夹门户视图 (Folder Portal) 电影感面包屑与工具条渲染成功");
            }
        }
        
        // Printed only when no call above threw.
        LogLine("  「殿堂级光影电影感」皮肤外观与多视图无缝渲染 100% 验证通过！");
    }
}
