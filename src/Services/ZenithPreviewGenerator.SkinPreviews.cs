/*
 * Builds preview PNG images of tile windows in two skin styles, "cinematic" and "mineradio". Each
 * method follows the same pipeline. It fills a TileConfig with fixed sample items and hands it to
 * a TileWindow with no-op callbacks. It renders that window to a bitmap and pastes it onto a
 * larger canvas painted with a dark gradient, translucent glows and an offset shadow. Finally it
 * saves the canvas as PNG to the caller's path. The methods share no state, so they can be called
 * in any order, and each one overwrites whatever file is at its output path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

public static partial class ZenithPreviewGenerator
{
    /// <summary>
    /// Cinematic skin in grid view with eight launcher items; the final image is 436×516 px, the
    /// 380×460 tile plus 28 px of margin on every side.
    /// </summary>
    private static void GenerateCinematicTileBoxPreview(string outputPath)
    {
        // Width and Height set both the tile's size and the canvas size below, so changing them
        // resizes the whole preview. The glow ellipses use fixed coordinates and do not scale with
        // it.
        var tile = new TileConfig
        {
            Title = "🐱 常用开发套件",
            Width = 380,
            Height = 460,
            SkinStyle = "cinematic",
            ThemeColorHex = "#00DCA0",
            OpacityPercent = 20,
            BlurBackground = true,
            ViewMode = TileViewMode.Grid
        };

        // Most sample entries point at notepad.exe, one at explorer.exe and the last at a folder,
        // so every entry has a path.
        tile.Items.Add(new TileCustomItem { Title = "微信", FilePath = @"C:\Windows\notepad.exe" });
        tile.Items.Add(new TileCustomItem { Title = "Google Chrome", FilePath = @"C:\Windows\notepad.exe" });
        tile.Items.Add(new TileCustomItem { Title = "VS Code", FilePath = @"C:\Windows\notepad.exe" });
        tile.Items.Add(new TileCustomItem { Title = "终端命令行", FilePath = @"C:\Windows\notepad.exe" });
        tile.Items.Add(new TileCustomItem { Title = "资源管理器", FilePath = @"C:\Windows\explorer.exe" });
        tile.Items.Add(new TileCustomItem { Title = "Postman API", FilePath = @"C:\Windows\notepad.exe" });
        tile.Items.Add(new TileCustomItem { Title = "Navicat DB", FilePath = @"C:\Windows\notepad.exe" });
        tile.Items.Add(new TileCustomItem { Title = "项目文档", FilePath = @"C:\Windows" });

        // The window gets an empty rectangle array, three no-op callbacks and IntPtr.Zero, so only
        // the config drives what is rendered.
        using var winForm = new TileWindow(tile, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        // The rendered bitmap must stay alive until DrawImage below. Both using declarations
        // dispose at method end, in reverse order.
        using var renderedBmp = winForm.RenderToBitmap();

        // Margin around the tile that leaves room for the background and shadow: 380 + 28 × 2 =
        // 436 wide, 460 + 56 = 516 high.
        int pad = 28;
        using var finalBmp = new Bitmap(tile.Width + pad * 2, tile.Height + pad * 2, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(finalBmp))
        {
            // Anti-aliasing softens the ellipse and rounded-path edges drawn next; the gradient
            // rectangle is unaffected.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A 45° gradient from a dark blue-grey at the top-left to a near-black at the
            // bottom-right, spanning the full canvas.
            using var bgGrad = new LinearGradientBrush(
                new Rectangle(0, 0, finalBmp.Width, finalBmp.Height),
                Color.FromArgb(20, 28, 44),
                Color.FromArgb(8, 12, 20),
                45f);
            g.FillRectangle(bgGrad, 0, 0, finalBmp.Width, finalBmp.Height);

            // Alpha 40 of 255 on RGB 0,220,160, the same colour as the tile's ThemeColorHex
            // #00DCA0, so the glow matches the tile's accent.
            using var accentGlow1 = new SolidBrush(Color.FromArgb(40, 0, 220, 160));
            g.FillEllipse(accentGlow1, 80, 60, 260, 260);
            using var accentGlow2 = new SolidBrush(Color.FromArgb(30, 0, 120, 215));
            // This ellipse spans x 220–460 on a 436 px canvas, so its right edge is clipped by the
            // bitmap bounds.
            g.FillEllipse(accentGlow2, 220, 200, 240, 240);

            // Shadow
            using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(pad, pad + 6, tile.Width, tile.Height), 12);
            // The shadow is the tile rectangle moved 6 px down, filled with black at alpha 90.
            // Because it is drawn before the tile, only that 6 px strip shows below it.
            using var shadowBrush = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
            g.FillPath(shadowBrush, shadowPath);

            // Order matters: each draw covers the previous ones, so the tile bitmap must come last
            // to sit above the glows and shadow.
            g.DrawImage(renderedBmp, pad, pad);
            // Saved while the Graphics object is still open, after all drawing calls have been
            // issued; PNG keeps the 32-bit alpha channel of the canvas.
            finalBmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Cinematic Grid Preview: {outputPath}");
        }
    }

    /// <summary>
    /// Cinematic skin in list view with seven file-like entries. The layout is the same as the grid
    /// preview but in a blue palette with a single glow.
    /// </summary>
    private static void GenerateCinematicCompactListPreview(string outputPath)
    {
        var tile = new TileConfig
        {
            Title = "🐱 核心文档与资产",
            Width = 380,
            Height = 460,
            SkinStyle = "cinematic",
            ThemeColorHex = "#3498DB",
            OpacityPercent = 20,
            BlurBackground = true,
            ViewMode = TileViewMode.List
        };

        // Most of these paths name files under C:\ by extension only; the titles carry the visible
        // file names for the list rows.
        tile.Items.Add(new TileCustomItem { Title = "ProjectZenith_架构设计规范.docx", FilePath = @"C:\dummy.docx" });
        tile.Items.Add(new TileCustomItem { Title = "Q4财务经营预算汇总.xlsx", FilePath = @"C:\dummy.xlsx" });
        tile.Items.Add(new TileCustomItem { Title = "天才猫桌面UI设计全集.pdf", FilePath = @"C:\dummy.pdf" });
        tile.Items.Add(new TileCustomItem { Title = "发布包_v1.4.0.zip", FilePath = @"C:\dummy.zip" });
        tile.Items.Add(new TileCustomItem { Title = "桌面壁纸_4K超清.png", FilePath = @"C:\dummy.png" });
        tile.Items.Add(new TileCustomItem { Title = "VelteRix.Prototype.exe", FilePath = @"C:\Windows\notepad.exe" });
        tile.Items.Add(new TileCustomItem { Title = "产品需求与迭代排期.md", FilePath = @"C:\dummy.md" });

        // Same no-op wiring as the grid preview; only the config differs.
        using var winForm = new TileWindow(tile, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        using var renderedBmp = winForm.RenderToBitmap();

        int pad = 28;
        // With a 380×460 tile and pad 28, the canvas is again 436×516.
        using var finalBmp = new Bitmap(tile.Width + pad * 2, tile.Height + pad * 2, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(finalBmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The gradient angle is 50° here instead of 45°, which tilts the dark-to-darker sweep
            // slightly steeper.
            using var bgGrad = new LinearGradientBrush(
                new Rectangle(0, 0, finalBmp.Width, finalBmp.Height),
                Color.FromArgb(16, 26, 46),
                Color.FromArgb(10, 16, 28),
                50f);
            g.FillRectangle(bgGrad, 0, 0, finalBmp.Width, finalBmp.Height);

            // RGB 52,152,219 equals ThemeColorHex #3498DB at alpha 45. The ellipse spans x 100–380
            // and y 80–360, so it sits fully inside the canvas.
            using var accentGlow = new SolidBrush(Color.FromArgb(45, 52, 152, 219));
            g.FillEllipse(accentGlow, 100, 80, 280, 280);

            using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(pad, pad + 6, tile.Width, tile.Height), 12);
            using var shadowBrush = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
            // Same 6 px downward shadow at alpha 90 as the other cinematic previews.
            g.FillPath(shadowBrush, shadowPath);

            g.DrawImage(renderedBmp, pad, pad);
            finalBmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Cinematic List Preview: {outputPath}");
        }
    }

    /// <summary>
    /// Cinematic to-do box showing the assistant home view. Three mixed items cover an anniversary,
    /// an open task and a completed task.
    /// </summary>
    private static void GenerateCinematicTodoHomePreview(string outputPath)
    {
        var tile = new TileConfig
        {
            Title = "🐱 灵动管家 · 主页",
            Type = TileType.TodoBox,
            Width = 390,
            Height = 490,
            SkinStyle = "cinematic",
            ThemeColorHex = "#9B59B6",
            OpacityPercent = 20,
            BlurBackground = true,
            ActiveTodoTag = "主页",
            HasDesktopAssistantHome = true
        };

        // TargetDate is DateTime.Today, so this item's date depends on the day the preview is
        // generated and images from different days can differ.
        tile.Items.Add(new TileCustomItem { Title = "★ 天才猫灵动桌面 2.0 旗舰发布", TargetDate = DateTime.Today, ItemType = TodoItemType.Anniversary });
        tile.Items.Add(new TileCustomItem { Title = "推进架构深度升级与光影调校", Tag = "今日要事" });
        // IsCompleted true gives the preview one finished task next to the open ones.
        tile.Items.Add(new TileCustomItem { Title = "上线自动化测试引擎", Tag = "工作", IsCompleted = true });

        using var winForm = new TileWindow(tile, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        // Rendered with the same inert window wiring as the launcher previews.
        using var renderedBmp = winForm.RenderToBitmap();

        int pad = 28;
        using var finalBmp = new Bitmap(tile.Width + pad * 2, tile.Height + pad * 2, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(finalBmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var bgGrad = new LinearGradientBrush(
                new Rectangle(0, 0, finalBmp.Width, finalBmp.Height),
                Color.FromArgb(24, 20, 36),
                Color.FromArgb(12, 10, 20),
                45f);
            // A purple-tinted gradient from 24,20,36 to 12,10,20.
            g.FillRectangle(bgGrad, 0, 0, finalBmp.Width, finalBmp.Height);

            // RGB 155,89,182 is the ThemeColorHex #9B59B6 at alpha 40.
            using var accentGlow = new SolidBrush(Color.FromArgb(40, 155, 89, 182));
            g.FillEllipse(accentGlow, 90, 70, 270, 270);

            using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(pad, pad + 6, tile.Width, tile.Height), 12);
            using var shadowBrush = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
            // The shadow rectangle tracks tile.Width and tile.Height, so it grows with the 390×490
            // size without further changes.
            g.FillPath(shadowBrush, shadowPath);

            g.DrawImage(renderedBmp, pad, pad);
            finalBmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Cinematic Todo Home Preview: {outputPath}");
        }
    }

    /// <summary>
    /// Cinematic to-do box in sticky-note mode, where each item carries Notes text. At 420×520 it
    /// produces a 476×576 image.
    /// </summary>
    private static void GenerateCinematicStickyNotesPreview(string outputPath)
    {
        var tile = new TileConfig
        {
            Title = "🐱 灵感便签墙",
            Type = TileType.TodoBox,
            Width = 420,
            Height = 520,
            SkinStyle = "cinematic",
            ThemeColorHex = "#E67E22",
            OpacityPercent = 20,
            BlurBackground = true,
            ActiveTodoTag = "便签",
            TodoViewMode = "sticky"
        };

        // These items set no Tag; only the third is marked completed.
        tile.Items.Add(new TileCustomItem { Title = "黑曜石光影架构", Notes = "采用多重体积渐变与菲涅尔顶部弧面反光，呈现电影级通透质感" });
        tile.Items.Add(new TileCustomItem { Title = "快捷键一键唤醒", Notes = "全局 Alt+Space 毫秒级极速召唤启动台与应用直达" });
        tile.Items.Add(new TileCustomItem { Title = "下午重要技术会议", Notes = "与架构团队同步 1.4.0 核心引擎与测试流水线", IsCompleted = true });
        tile.Items.Add(new TileCustomItem { Title = "星空紫晶灵感", Notes = "每一扇收纳盒都应当是一件数字艺术品" });

        using var winForm = new TileWindow(tile, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        // Rendering happens before any canvas work, so the window's output does not depend on the
        // backdrop.
        using var renderedBmp = winForm.RenderToBitmap();

        int pad = 28;
        using var finalBmp = new Bitmap(tile.Width + pad * 2, tile.Height + pad * 2, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(finalBmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var bgGrad = new LinearGradientBrush(
                new Rectangle(0, 0, finalBmp.Width, finalBmp.Height),
                Color.FromArgb(28, 22, 20),
                Color.FromArgb(14, 10, 10),
                45f);
            // A warm brown-black gradient that pairs with the orange theme.
            g.FillRectangle(bgGrad, 0, 0, finalBmp.Width, finalBmp.Height);

            // RGB 230,126,34 matches ThemeColorHex #E67E22. The 280 px circle at 100,80 stays
            // inside the 476×576 canvas.
            using var accentGlow = new SolidBrush(Color.FromArgb(40, 230, 126, 34));
            g.FillEllipse(accentGlow, 100, 80, 280, 280);

            using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(pad, pad + 6, tile.Width, tile.Height), 12);
            using var shadowBrush = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
            // Alpha 90 black shadow, drawn before the tile bitmap.
            g.FillPath(shadowBrush, shadowPath);

            g.DrawImage(renderedBmp, pad, pad);
            finalBmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Cinematic Sticky Notes Preview: {outputPath}");
        }
    }

    private static void GenerateCinematicTodoListPreview(string outputPath)
    {
        var tile = new TileConfig
        {
            Title = "🐱 灵感待办墙",
            Type = TileType.TodoBox,
            Width = 420,
            Height = 520,
            SkinStyle = "cinematic",
            ThemeColorHex = "#E67E22",
            OpacityPercent = 20,
            BlurBackground = true,
            ActiveTodoTag = "今日要事",
            TodoViewMode = "list"
        };

        // Each item's Tag equals the ActiveTodoTag value set on the tile above.
        tile.Items.Add(new TileCustomItem { Title = "黑曜石光影架构", Notes = "采用多重体积渐变与菲涅尔顶部弧面反光，呈现电影级通透质感", Tag = "今日要事" });
        tile.Items.Add(new TileCustomItem { Title = "快捷键一键唤醒", Notes = "全局 Alt+Space 毫秒级极速召唤启动台与应用直达", Tag = "今日要事" });
        tile.Items.Add(new TileCustomItem { Title = "下午重要技术会议", Notes = "与架构团队同步 1.4.0 核心引擎与测试流水线", IsCompleted = true, Tag = "今日要事" });
        tile.Items.Add(new TileCustomItem { Title = "星空紫晶灵感", Notes = "每一扇收纳盒都应当是一件数字艺术品", Tag = "今日要事" });

        using var winForm = new TileWindow(tile, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        using var renderedBmp = winForm.RenderToBitmap();

        int pad = 28;
        // 420 + 56 by 520 + 56 gives a 476×576 canvas, identical to the sticky-note image.
        using var finalBmp = new Bitmap(tile.Width + pad * 2, tile.Height + pad * 2, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(finalBmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Gradient, glow and shadow values repeat the sticky-note method exactly, so changing
            // one preview's backdrop does not update the other.
            using var bgGrad = new LinearGradientBrush(
                new Rectangle(0, 0, finalBmp.Width, finalBmp.Height),
                Color.FromArgb(28, 22, 20),
                Color.FromArgb(14, 10, 10),
                45f);
            g.FillRectangle(bgGrad, 0, 0, finalBmp.Width, finalBmp.Height);

            using var accentGlow = new SolidBrush(Color.FromArgb(40, 230, 126, 34));
            g.FillEllipse(accentGlow, 100, 80, 280, 280);

            using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(pad, pad + 6, tile.Width, tile.Height), 12);
            using var shadowBrush = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
            g.FillPath(shadowBrush, shadowPath);

            g.DrawImage(renderedBmp, pad, pad);
            finalBmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Cinematic Todo List Preview: {outputPath}");
        }
    }

    /// <summary>
    /// Mineradio skin in grid view with a category bar. Three custom categories are added and the
    /// first is made active.
    /// </summary>
    private static void GenerateMineradioTileBoxPreview(string outputPath)
    {
        var tile = new TileConfig
        {
            Title = "🐱 暗场舞台 · 常用工具",
            Width = 380,
            Height = 460,
            SkinStyle = "mineradio",
            ThemeColorHex = "#00F5D4",
            OpacityPercent = 25,
            BlurBackground = true,
            ShowCategoryBar = true,
            ViewMode = TileViewMode.Grid
        };
        // Categories are added before ActiveCategory is set; ActiveCategory repeats the first
        // entry's exact string.
        tile.CustomCategories.Add("设计开发");
        tile.CustomCategories.Add("效率办公");
        tile.CustomCategories.Add("影音娱乐");
        tile.ActiveCategory = "设计开发";

        // Every item's Tag equals ActiveCategory, so each of the eight entries belongs to the
        // active category and none belongs to the other two.
        tile.Items.Add(new TileCustomItem { Title = "微信", FilePath = @"C:\Windows\notepad.exe", Tag = "设计开发" });
        tile.Items.Add(new TileCustomItem { Title = "Google Chrome", FilePath = @"C:\Windows\notepad.exe", Tag = "设计开发" });
        tile.Items.Add(new TileCustomItem { Title = "VS Code", FilePath = @"C:\Windows\notepad.exe", Tag = "设计开发" });
        tile.Items.Add(new TileCustomItem { Title = "终端命令行", FilePath = @"C:\Windows\notepad.exe", Tag = "设计开发" });
        tile.Items.Add(new TileCustomItem { Title = "资源管理器", FilePath = @"C:\Windows\explorer.exe", Tag = "设计开发" });
        tile.Items.Add(new TileCustomItem { Title = "Postman API", FilePath = @"C:\Windows\notepad.exe", Tag = "设计开发" });
        tile.Items.Add(new TileCustomItem { Title = "Navicat DB", FilePath = @"C:\Windows\notepad.exe", Tag = "设计开发" });
        tile.Items.Add(new TileCustomItem { Title = "项目文档", FilePath = @"C:\Windows", Tag = "设计开发" });

        using var winForm = new TileWindow(tile, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        // The rendered tile is 380×460 and is drawn at offset 28,28 on a 436×516 canvas.
        using var renderedBmp = winForm.RenderToBitmap();

        int pad = 28;
        using var finalBmp = new Bitmap(tile.Width + pad * 2, tile.Height + pad * 2, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(finalBmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var bgGrad = new LinearGradientBrush(
                new Rectangle(0, 0, finalBmp.Width, finalBmp.Height),
                Color.FromArgb(14, 18, 24),
                Color.FromArgb(6, 8, 10),
                45f);
            // A darker, near-neutral gradient than the cinematic previews.
            g.FillRectangle(bgGrad, 0, 0, finalBmp.Width, finalBmp.Height);

            // RGB 0,245,212 matches ThemeColorHex #00F5D4 at alpha 35.
            using var accentGlow = new SolidBrush(Color.FromArgb(35, 0, 245, 212));
            g.FillEllipse(accentGlow, 100, 40, 240, 240);
            // The second glow uses 244,210,138, the accent of the mineradio list preview. It spans
            // x 200–420 and y 220–440, so it fits inside the canvas.
            using var accentGlow2 = new SolidBrush(Color.FromArgb(25, 244, 210, 138));
            g.FillEllipse(accentGlow2, 200, 220, 220, 220);

            using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(pad, pad + 6, tile.Width, tile.Height), 12);
            // The mineradio previews use alpha 110 for the shadow, darker than the 90 used by the
            // cinematic ones.
            using var shadowBrush = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
            g.FillPath(shadowBrush, shadowPath);

            g.DrawImage(renderedBmp, pad, pad);
            finalBmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Mineradio Grid Preview: {outputPath}");
        }
    }

    /// <summary>
    /// Mineradio skin in list view with two categories and six file entries, all tagged with the
    /// active category.
    /// </summary>
    private static void GenerateMineradioCompactListPreview(string outputPath)
    {
        var tile = new TileConfig
        {
            Title = "🐱 灵动黑胶 · 收藏清单",
            Width = 380,
            Height = 460,
            SkinStyle = "mineradio",
            ThemeColorHex = "#F4D28A",
            OpacityPercent = 25,
            BlurBackground = true,
            ShowCategoryBar = true,
            ViewMode = TileViewMode.List
        };
        // As in the grid version, the categories exist before ActiveCategory points at the first
        // one.
        tile.CustomCategories.Add("主打精选");
        tile.CustomCategories.Add("私人电台");
        tile.ActiveCategory = "主打精选";

        // Every item is tagged "主打精选" to match ActiveCategory; none uses "私人电台".
        tile.Items.Add(new TileCustomItem { Title = "ProjectZenith_架构设计规范.docx", FilePath = @"C:\dummy.docx", Tag = "主打精选" });
        tile.Items.Add(new TileCustomItem { Title = "Q4财务经营预算汇总.xlsx", FilePath = @"C:\dummy.xlsx", Tag = "主打精选" });
        tile.Items.Add(new TileCustomItem { Title = "天才猫桌面UI设计全集.pdf", FilePath = @"C:\dummy.pdf", Tag = "主打精选" });
        tile.Items.Add(new TileCustomItem { Title = "发布包_v1.4.0.zip", FilePath = @"C:\dummy.zip", Tag = "主打精选" });
        tile.Items.Add(new TileCustomItem { Title = "桌面壁纸_4K超清.png", FilePath = @"C:\dummy.png", Tag = "主打精选" });
        tile.Items.Add(new TileCustomItem { Title = "VelteRix.Prototype.exe", FilePath = @"C:\Windows\notepad.exe", Tag = "主打精选" });

        using var winForm = new TileWindow(tile, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        using var renderedBmp = winForm.RenderToBitmap();

        int pad = 28;
        using var finalBmp = new Bitmap(tile.Width + pad * 2, tile.Height + pad * 2, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(finalBmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // 50° gradient from 12,15,20 to 5,7,9, the darkest backdrop in this file.
            using var bgGrad = new LinearGradientBrush(
                new Rectangle(0, 0, finalBmp.Width, finalBmp.Height),
                Color.FromArgb(12, 15, 20),
                Color.FromArgb(5, 7, 9),
                50f);
            g.FillRectangle(bgGrad, 0, 0, finalBmp.Width, finalBmp.Height);

            // RGB 244,210,138 equals ThemeColorHex #F4D28A at alpha 35. The circle spans x
            // 120–380, inside the 436 px width.
            using var accentGlow = new SolidBrush(Color.FromArgb(35, 244, 210, 138));
            g.FillEllipse(accentGlow, 120, 60, 260, 260);

            using var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(pad, pad + 6, tile.Width, tile.Height), 12);
            using var shadowBrush = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
            g.FillPath(shadowBrush, shadowPath);

            // Last draw on the canvas; the save and console message follow in the same block.
            g.DrawImage(renderedBmp, pad, pad);
            finalBmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Mineradio List Preview: {outputPath}");
        }
    }
}
