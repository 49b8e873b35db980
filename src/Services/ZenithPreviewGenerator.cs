/*
 * Renders a fixed 1000×600 PNG mockup of two context menus side by side, plus a rounded text panel
 * explaining how they differ, and saves it to disk. The method paints the background and headings
 * first, then draws each menu. Each menu is a frame from DrawMenuContainer, filled from a tuple
 * array whose rows are stacked downward by one shared cursor. Fonts come from ZenithFontManager
 * and are disposed through using declarations once the method returns, after the bitmap has been
 * saved.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

public static partial class ZenithPreviewGenerator
{
    private static void GenerateHomeMenuPreview(string outputPath)
    {
        int width = 1000;
        int height = 600;
        // The 32-bit ARGB format lets the semi-transparent separator pens and rounded panels blend
        // over the gradient instead of being flattened.
        using var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // The gradient runs at 45 degrees, from the lighter colour at the top-left to the darker
        // one at the bottom-right.
        using (var bgBrush = new LinearGradientBrush(new Rectangle(0, 0, width, height), Color.FromArgb(20, 24, 34), Color.FromArgb(12, 14, 20), 45f))
        {
            g.FillRectangle(bgBrush, 0, 0, width, height);
        }

        using var titleFont = ZenithFontManager.Create(13, FontStyle.Bold);
        using var subFont = ZenithFontManager.Create(8.5f, FontStyle.Regular);

        g.DrawString("Project Zenith 天才猫桌面 — 首页菜单与收纳盒菜单解耦架构对比", titleFont, Brushes.White, 30, 20);
        g.DrawString("彻底解决首页 ≡ 误弹'收纳盒/解散'菜单的问题 · 首页打造为全盘控制中心 · 普通收纳盒专注本仓整理", subFont, new SolidBrush(Color.FromArgb(140, 165, 195)), 32, 48);

        // Draw Home Main Menu panel
        using var menuFont = ZenithFontManager.Create(9, FontStyle.Regular);
        using var shortcutFont = ZenithFontManager.Create(9, FontStyle.Bold);

        // The panels sit left to right: home spans x 35–335, the tile box menu 365–625 and the
        // info column 650–970, all inside the 1000-pixel width with gaps between them.
        int homeX = 35;
        int homeY = 82;
        int homeWidth = 300;
        int homeHeight = 490;
        DrawMenuContainer(g, new Rectangle(homeX, homeY, homeWidth, homeHeight), "天才猫桌面 · 全局控制中心 (首页 ≡)");

        // Each tuple is label, icon, four flags and an optional shortcut text; the flags are
        // passed to DrawMenuItem by position, so their order must match its parameters. A label of
        // "---" marks a separator row and is never drawn as an item.
        var homeItems = new (string, Image, bool, bool, bool, bool, string)[]
        {
            ("全局快速搜索与启动", ZenithMenuIcons.Search, false, false, true, false, "Alt+Space"),
            ("快捷键直达中心", ZenithMenuIcons.Lightning, false, false, false, false, "Alt+1~9"),
            ("新建待办事项与提醒...", ZenithMenuIcons.Plus, false, false, false, false, "Ctrl+N"),
            ("新建目标倒计时 / 纪念日...", ZenithMenuIcons.Pin, false, false, false, false, null),
            ("---", null, false, false, false, false, null),
            ("一键智能整理桌面散落文件", ZenithMenuIcons.Tidy, false, false, false, false, null),
            ("打开冷归档沙盒仓目录", ZenithMenuIcons.Archive, false, false, false, false, null),
            ("新建桌面收纳盒", ZenithMenuIcons.Plus, false, true, false, false, null),
            ("规整所有收纳盒排列", ZenithMenuIcons.Arrange, false, false, false, false, null),
            ("锁定全部收纳盒位置", ZenithMenuIcons.Lock, true, false, false, false, null),
            ("---", null, false, false, false, false, null),
            ("隐藏 Windows 原生桌面图标", ZenithMenuIcons.Display, true, false, false, false, null),
            ("收纳盒外观主题色", ZenithMenuIcons.Profiles, false, true, false, false, null),
            ("外观与系统设置...", ZenithMenuIcons.Properties, false, false, false, false, null),
            ("---", null, false, false, false, false, null),
            ("退出天才猫桌面", ZenithMenuIcons.Exit, false, false, false, true, null)
        };

        // The first row starts 30 pixels below the panel top, below the container's heading. For
        // this list, 13 items at 28 pixels and 3 separators at 7 pixels take 385 pixels, ending at
        // y 497, inside the panel bottom at 572.
        int itemY = homeY + 30;
        foreach (var item in homeItems)
        {
            if (item.Item1 == "---")
            {
                // The separator is white at alpha 28, so it shows only as a faint line on the dark
                // panel.
                using var pen = new Pen(Color.FromArgb(28, 255, 255, 255), 1);
                // The line is drawn at itemY + 3, roughly centred in the 7-pixel slot it reserves,
                // and inset 12 pixels from both panel edges.
                g.DrawLine(pen, homeX + 12, itemY + 3, homeX + homeWidth - 12, itemY + 3);
                itemY += 7;
                continue;
            }

            // Each row is 26 pixels tall but the cursor advances 28, leaving a 2-pixel gap between
            // highlighted rows; the 4-pixel side inset keeps rows inside the container border.
            var rect = new Rectangle(homeX + 4, itemY, homeWidth - 8, 26);
            DrawMenuItem(g, rect, item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, menuFont, shortcutFont, item.Item7, false);
            itemY += 28;
        }

        // Draw Tile Box Menu panel
        int tileX = 365;
        int tileY = 82;
        int tileWidth = 260;
        int tileHeight = 430;
        DrawMenuContainer(g, new Rectangle(tileX, tileY, tileWidth, tileHeight), "收纳盒专属配置菜单 (普通收纳盒 ≡)");

        var tileItems = new (string, Image, bool, bool, bool, bool, string)[]
        {
            ("查看 (网格/列表)", ZenithMenuIcons.Arrange, false, true, false, false, null),
            ("排序方式 (名称/时间/类型)", ZenithMenuIcons.Arrange, false, true, false, false, null),
            ("刷新 (F5)", ZenithMenuIcons.Reset, false, false, false, false, "F5"),
            ("---", null, false, false, false, false, null),
            ("新建...", ZenithMenuIcons.Plus, false, true, false, false, null),
            ("粘贴 (P)", ZenithMenuIcons.Copy, false, false, false, false, "Ctrl+V"),
            ("---", null, false, false, false, false, null),
            ("分类标签栏 (可选)", null, true, false, false, false, null),
            ("锁定收纳盒 (防误移)", ZenithMenuIcons.Lock, true, false, false, false, null),
            ("重命名此收纳盒...", ZenithMenuIcons.Rename, false, false, false, false, null),
            ("导入桌面文件或快捷方式...", ZenithMenuIcons.Plus, false, false, false, false, null),
            ("新建桌面收纳盒", ZenithMenuIcons.Plus, false, false, false, false, null),
            ("外观与桌面设置...", ZenithMenuIcons.Properties, false, false, false, false, null),
            ("---", null, false, false, false, false, null),
            ("解散收纳盒 (放回桌面)", ZenithMenuIcons.Trash, false, false, false, true, null)
        };

        // The shared cursor is reset for the second panel. Here 12 items and 3 separators take 336
        // + 21 = 357 pixels, so the last row ends at y 469, inside the bottom edge at 512.
        itemY = tileY + 30;
        foreach (var item in tileItems)
        {
            if (item.Item1 == "---")
            {
                using var pen = new Pen(Color.FromArgb(28, 255, 255, 255), 1);
                g.DrawLine(pen, tileX + 12, itemY + 3, tileX + tileWidth - 12, itemY + 3);
                itemY += 7;
                continue;
            }

            var rect = new Rectangle(tileX + 4, itemY, tileWidth - 8, 26);
            DrawMenuItem(g, rect, item.Item1, item.Item2, item.Item3, item.Item4, item.Item5, item.Item6, menuFont, shortcutFont, item.Item7, false);
            itemY += 28;
        }

        // Info column
        int infoX = 650;
        int infoY = 82;
        int infoWidth = 320;
        int infoHeight = 430;
        using (var infoBrush = new SolidBrush(Color.FromArgb(24, 28, 38)))
        using (var infoPen = new Pen(Color.FromArgb(50, 60, 80), 1))
        {
            // The panel is filled before it is outlined, so the 1-pixel border stays visible on
            // top of the fill.
            FillRoundedRect(g, infoBrush, new Rectangle(infoX, infoY, infoWidth, infoHeight), 8);
            DrawRoundedRect(g, infoPen, new Rectangle(infoX, infoY, infoWidth, infoHeight), 8);
        }

        using var infoTitleFont = ZenithFontManager.Create(10, FontStyle.Bold);
        using var infoSubFont = ZenithFontManager.Create(8.5f, FontStyle.Regular);
        using var infoTextBrush = new SolidBrush(Color.FromArgb(220, 230, 245));
        using var infoDescBrush = new SolidBrush(Color.FromArgb(140, 160, 185));
        using var infoSuccessBrush = new SolidBrush(Color.FromArgb(0, 220, 160));

        g.DrawString("💡 解耦架构设计解析", infoTitleFont, infoSuccessBrush, infoX + 16, infoY + 16);

        // Newlines in the string split the text into paragraphs, and the indented lines rely on
        // leading spaces because no other formatting is applied.
        string infoText = "【问题根因】\n" +
                          "此前首页（待办与便签综合盒）与普通收纳盒共用了 CreateTileBoxMenu()，导致用户在首页点击 ≡ 按钮时出现'解散收纳盒'、'排序'等冲突菜单项。\n\n" +
                          "【新版改进】\n" +
                          "1. 独立 CreateHomeMainMenu()：\n   首页 ≡ 彻底晋升为「全局指挥控制中心」，聚合全盘搜索、快捷键面板、事项新建、一键自洁归档、排列锁定及桌面原生图标隐藏等核心系统能力。\n\n" +
                          "2. 职责清晰分离：\n   普通收纳盒 ≡ 专注负责格子内部的视图（网格/列表）、排序、导入及解散操作。\n\n" +
                          "3. 视觉与交互统一：\n   统一采用高保真纯深色暗黑质感、像素级矢量图标与标准对齐的快捷键胶囊。";

        // Passing a RectangleF makes DrawString wrap the text to the 288-pixel inner width; any
        // text past the 370-pixel height is clipped rather than overflowing the panel.
        g.DrawString(infoText, infoSubFont, infoTextBrush, new RectangleF(infoX + 16, infoY + 48, infoWidth - 32, infoHeight - 60));

        // The bitmap is saved only after every panel is drawn, because anything drawn after Save
        // would not appear in the file.
        bmp.Save(outputPath, ImageFormat.Png);
        Console.WriteLine($"Saved Home Menu Preview: {outputPath}");
    }
}
