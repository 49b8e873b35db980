using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 设计预览生成引擎：自动渲染 4 种格子外观透明度方案对比图、4 种皮肤对比图与成品定格预览图
/// </summary>
public static partial class ZenithPreviewGenerator
{
    private static void GenerateOpacityComparisonPreview(string outputPath)
    {
        // Opacity values and captions are matched by index, so both arrays must keep the same
        // length and order; a shorter captions array would make captions[i] throw inside the loop.
        int[] opacities = { 0, 15, 40, 80 };
        string[] captions = {
            "0% 全透桌面 (背景透明，图标文字实色)",
            "15% 经典微光 (大厂官方推荐)",
            "40% 拟真亚克力 (次世代半透毛玻璃)",
            "80% 深曜水晶 (高密度磨砂)"
        };

        int tileW = 280;
        int tileH = 340;
        int gap = 20;
        int padding = 24;
        int topTitleH = 50;

        // Canvas width is both paddings plus every tile plus the gaps between them, for example
        // 24*2 + 280*4 + 20*3 = 1228, while the height of 50 + 340 + 40 = 430 leaves room for the
        // caption row under the tiles.
        int totalW = padding * 2 + tileW * opacities.Length + gap * (opacities.Length - 1);
        int totalH = topTitleH + tileH + 40;

        using var bmp = new Bitmap(totalW, totalH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // 绘制模拟壁纸背景：深蓝渐变，彰显真正的玻璃通透感
        using (var wallpaperBrush = new LinearGradientBrush(
            new Rectangle(0, 0, totalW, totalH),
            Color.FromArgb(20, 36, 70), Color.FromArgb(14, 20, 32), 45f))
        {
            // The gradient covers the whole canvas, so the ARGB bitmap has no transparent pixels
            // left and the tile's own transparency shows against this backdrop.
            g.FillRectangle(wallpaperBrush, 0, 0, totalW, totalH);
        }
        
        // 增加一些光晕点缀
        using (var orbBrush1 = new SolidBrush(Color.FromArgb(60, 255, 180, 80)))
        {
            g.FillEllipse(orbBrush1, 100, 20, 420, 420);
        }
        using (var orbBrush2 = new SolidBrush(Color.FromArgb(45, 0, 120, 215)))
        {
            // Anchored from the right edge so it follows the canvas width; with totalW of 1228 the
            // ellipse starts at x = 748.
            g.FillEllipse(orbBrush2, totalW - 480, 60, 440, 440);
        }
        using (var orbBrush3 = new SolidBrush(Color.FromArgb(235, 10, 14, 22)))
        {
            // Starts at x = -40, so part of this nearly opaque dark ellipse is clipped off the
            // left edge.
            g.FillEllipse(orbBrush3, -40, 180, 460, 300);
        }

        using var titleFont = ZenithFontManager.Create(13f, FontStyle.Bold);
        using var titleBrush = new SolidBrush(Color.White);
        g.DrawString("Project Zenith 次世代双图层分离渲染 — 背景透明度自由调节，图标与文字 100% 纯实色高对比", titleFont, titleBrush, padding, 14f);

        for (int i = 0; i < opacities.Length; i++)
        {
            int op = opacities[i];
            // Tiles step by width plus gap, so tile 2 starts at 24 + 2 * 300 = 624.
            int x = padding + i * (tileW + gap);
            int y = topTitleH;

            // Only OpacityPercent differs between the four windows; title, size, skin, colour and
            // items are identical, so the differences in the output come from opacity alone.
            var previewWin = new TileWindow(new TileConfig
            {
                Title = "常用工具",
                Width = tileW,
                Height = tileH,
                SkinStyle = "classic360",
                ThemeColorHex = "#0078D4",
                OpacityPercent = op,
                BlurBackground = true,
                ViewMode = TileViewMode.Grid,
                Items =
                {
                    new TileCustomItem { Title = "微信", FilePath = @"C:\Windows\notepad.exe" },
                    new TileCustomItem { Title = "FinalShell (2)", FilePath = @"C:\Windows\explorer.exe" },
                    new TileCustomItem { Title = "项目资料库", IsDirectory = true },
                    new TileCustomItem { Title = "架构规划.pdf", FilePath = @"C:\dummy.pdf" },
                    new TileCustomItem { Title = "剪映专业版", FilePath = @"C:\Windows\regedit.exe" },
                    new TileCustomItem { Title = "Docker Desktop", FilePath = @"C:\Windows\cmd.exe" }
                }
            }, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);

            // The try/finally disposes each preview window even when rendering or drawing throws,
            // so one failed tile does not leave the window undisposed.
            try
            {
                using var tileBmp = previewWin.RenderToBitmap();
                g.DrawImage(tileBmp, x, y);

                // 绘制下方大字白色说明文字
                var captionRect = new Rectangle(x, y + tileH + 8, tileW, 24);
                using var capBrush = new SolidBrush(Color.FromArgb(225, 240, 255));
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                using var capFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
                g.DrawString(captions[i], capFont, capBrush, captionRect, sf);
            }
            finally
            {
                previewWin.Dispose();
            }
        }

        // The PNG is written only after all four tiles are composited, so a failure partway
        // through writes no file.
        bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
        Console.WriteLine($"Saved Opacity Comparison Preview: {outputPath}");
    }

    private static void GenerateModernTileBoxPreview(string outputPath)
    {
        // 设计一个典型的 Modern (macOS Acrylic) 交互格子
        var cfg = new TileConfig
        {
            Title = "🐱 办公协同空间",
            Width = 380,
            Height = 460,
            SkinStyle = "modern",
            ThemeColorHex = "#0078D4",
            OpacityPercent = 15,
            BlurBackground = true,
            ViewMode = TileViewMode.Grid,
            ShowCategoryBar = true
        };

        // Items are added to the Items collection after construction here, which has the same
        // effect as the collection initialiser used in the other two methods.
        cfg.Items.Add(new TileCustomItem { Title = "微信", FilePath = @"C:\Windows\notepad.exe" });
        cfg.Items.Add(new TileCustomItem { Title = "Google Chrome", FilePath = @"C:\Windows\notepad.exe" });
        cfg.Items.Add(new TileCustomItem { Title = "钉钉办公", FilePath = @"C:\Windows\notepad.exe" });
        cfg.Items.Add(new TileCustomItem { Title = "飞书文档", FilePath = @"C:\Windows\notepad.exe" });
        cfg.Items.Add(new TileCustomItem { Title = "财务凭证.xlsx", FilePath = @"C:\dummy.xlsx" });
        cfg.Items.Add(new TileCustomItem { Title = "产品需求.docx", FilePath = @"C:\dummy.docx" });

        // Rendering happens before the canvas exists because the canvas size below is derived from
        // cfg.Width and cfg.Height, not from the rendered bitmap.
        using var win = new TileWindow(cfg, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);
        using var tileBmp = win.RenderToBitmap();

        int padding = 28;
        // The canvas is the tile size plus padding on every side, giving 436 by 516 pixels for a
        // 380 by 460 tile.
        using var bmp = new Bitmap(cfg.Width + padding * 2, cfg.Height + padding * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using var wallpaperBrush = new LinearGradientBrush(
            new Rectangle(0, 0, bmp.Width, bmp.Height),
            Color.FromArgb(40, 60, 95), Color.FromArgb(18, 25, 40), 45f);
        g.FillRectangle(wallpaperBrush, 0, 0, bmp.Width, bmp.Height);

        // 背后贴一个清新光晕感，彰显半透明玻璃质感
        using var lightPath = new SolidBrush(Color.FromArgb(50, 180, 220, 255));
        g.FillEllipse(lightPath, 100, 80, 280, 280);

        // The shadow uses the tile's rectangle shifted 6 pixels down with corner radius 12 and is
        // filled before the tile is drawn, so the tile lands on top and the offset leaves a dark
        // strip along the bottom.
        using (var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(padding, padding + 6, cfg.Width, cfg.Height), 12))
        using (var shadowBrush = new SolidBrush(Color.FromArgb(90, 0, 0, 0)))
        {
            g.FillPath(shadowBrush, shadowPath);
        }

        // Drawn at the padding offset, matching the shadow's horizontal position.
        g.DrawImage(tileBmp, padding, padding);

        bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
        Console.WriteLine($"Saved Modern Acrylic Preview: {outputPath}");
    }

    private static void GenerateSkinsComparisonPreview(string outputPath)
    {
        // Each tuple holds the skin id passed to SkinStyle, the caption shown under the tile and
        // the accent colour passed to ThemeColorHex.
        var skins = new[] 
        {
            ("classic360", "360 经典微光 (旗舰水晶切片)", "#0078D4"),
            ("modern", "苹果亚克力 (双层高折射外沿)", "#00A8FF"),
            ("cinematic", "电影黑曜 (钛金切角微晶刻线)", "#00DCA0"),
            ("mineradio", "北欧极简 (哑光板岩发丝描边)", "#E0E0E0")
        };

        int tileW = 310;
        int tileH = 430;
        int gap = 24;
        int padding = 28;
        int titleH = 60;

        // With four skins the canvas is 28*2 + 310*4 + 24*3 = 1368 pixels wide and 60 + 430 + 60 =
        // 550 tall.
        int totalW = padding * 2 + tileW * skins.Length + gap * (skins.Length - 1);
        int totalH = titleH + tileH + 60;

        using var bmp = new Bitmap(totalW, totalH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        // 统一使用渐变背景底图
        using (var wallpaperBrush = new LinearGradientBrush(
            new Rectangle(0, 0, totalW, totalH),
            Color.FromArgb(28, 48, 82), Color.FromArgb(14, 20, 32), 45f))
        {
            g.FillRectangle(wallpaperBrush, 0, 0, totalW, totalH);
        }
        
        // 点缀星云与远景光效，烘托透明玻璃
        using (var orbBrush1 = new SolidBrush(Color.FromArgb(140, 240, 248, 255)))
        {
            g.FillEllipse(orbBrush1, 280, 120, 520, 320);
        }
        using (var orbBrush2 = new SolidBrush(Color.FromArgb(110, 255, 255, 255)))
        {
            g.FillEllipse(orbBrush2, 700, 80, 480, 300);
        }
        using (var orbBrush3 = new SolidBrush(Color.FromArgb(60, 0, 180, 255)))
        {
            g.FillEllipse(orbBrush3, 80, 60, 360, 360);
        }

        using var titleFont = ZenithFontManager.Create(14f, FontStyle.Bold);
        // 主标题清晰阴影
        ZenithGlassRenderer.DrawShadowText(g, "固定 15% 通透毛玻璃基准 — 对齐 Windows 原生实体高亮清晰度与 4 大商业外观横向实机对比", 
            titleFont, Brushes.White, new PointF(padding, 18), 200);

        for (int i = 0; i < skins.Length; i++)
        {
            var skinTuple = skins[i];
            string skinId = skinTuple.Item1;
            string skinName = skinTuple.Item2;
            string accentHex = skinTuple.Item3;

            int x = padding + i * (tileW + gap);
            int y = titleH;

            // Opacity is fixed at 15 for every skin so that only the skin and accent colour change
            // across the row; the cinematic skin alone gets a different title.
            var previewWin = new TileWindow(new TileConfig
            {
                Title = skinId == "cinematic" ? "🐱 极客工具箱" : "🐱 常用软件",
                Width = tileW,
                Height = tileH,
                SkinStyle = skinId,
                ThemeColorHex = accentHex,
                OpacityPercent = 15,
                BlurBackground = true,
                ViewMode = TileViewMode.Grid,
                ShowCategoryBar = true,
                Items =
                {
                    new TileCustomItem { Title = "微信", FilePath = @"C:\Windows\notepad.exe" },
                    new TileCustomItem { Title = "Google Chrome", FilePath = @"C:\Windows\explorer.exe" },
                    new TileCustomItem { Title = "项目资料库", IsDirectory = true },
                    new TileCustomItem { Title = "VS Code", FilePath = @"C:\Windows\regedit.exe" },
                    new TileCustomItem { Title = "Docker Desktop", FilePath = @"C:\Windows\cmd.exe" },
                    new TileCustomItem { Title = "财务规划.xlsx", FilePath = @"C:\dummy.xlsx" }
                }
            }, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero);

            try
            {
                // The bitmap is rendered before the shadow is painted, but it is drawn only after
                // the shadow so the tile sits above it.
                using var tileBmp = previewWin.RenderToBitmap();
                
                // 绘制轻量投影
                using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(x, y + 6, tileW, tileH), 10))
                using (var brush = new SolidBrush(Color.FromArgb(85, 0, 0, 0)))
                {
                    g.FillPath(brush, path);
                }

                g.DrawImage(tileBmp, x, y);

                // 绘制皮肤名称标注（白色文字带阴影）
                var textRect = new Rectangle(x, y + tileH + 10, tileW, 22);
                using var capBrush = new SolidBrush(Color.White);
                using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                using var capFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
                ZenithGlassRenderer.DrawShadowText(g, skinName, capFont, capBrush, textRect, sf, 180);
            }
            finally
            {
                // Disposal runs after tileBmp and the caption resources, which are released when
                // the try block ends.
                previewWin.Dispose();
            }
        }

        // The file is written once, after every skin tile and caption is on the canvas.
        bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
        Console.WriteLine($"Saved Skins Comparison Preview: {outputPath}");
    }
}
