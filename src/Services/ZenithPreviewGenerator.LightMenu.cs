/*
 * Renders three static PNG mockups with GDI+ and saves each to the path it is given. The menu
 * preview draws three context menus side by side, plus an overlapping submenu and two note panels,
 * all at hand-placed absolute coordinates. The dialog preview paints a real
 * ZenithProcessLockDialog into a bitmap by invoking its protected OnPaint through reflection,
 * using two sample process records. The glow preview composes a mock desktop and then lays the
 * bitmap from ZenithScreenGlowAlert.RenderGlowBitmap over it. Each method keeps its bitmap and
 * drawing objects in using blocks and writes a console line after saving. The two public methods
 * catch and print every exception, while the private menu method lets failures propagate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    public static partial class ZenithPreviewGenerator
    {
        /// <summary>
        /// Lays the panels out left to right on a 980×500 canvas. The left menu sits at x=26, the
        /// desktop menu at 26+204+20=250, the icon menu at 250+204+20=474 and the dark note panel
        /// at 474+204+22=700, whose 256 px width ends at 956, inside the canvas. Every position is
        /// absolute, so changing w or a 20 px gap means shifting every later column by hand.
        /// </summary>
        private static void Generate360LightMenuPreview(string outputPath)
        {
            int width = 980;
            int height = 500;
            // Using blocks dispose the bitmap, the graphics and every pen, brush and font, even
            // when a draw call throws.
            using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // Anti-aliasing smooths the chevron strokes and the rectangle edges; the text
                    // hint applies to every DrawString call below.
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                    // Background gradient
                    using (LinearGradientBrush bgBrush = new LinearGradientBrush(new Rectangle(0, 0, width, height), Color.FromArgb(36, 48, 68), Color.FromArgb(18, 24, 36), 45f))
                    {
                        // The 45 degree gradient runs from the lighter slate at the top-left to
                        // the darker one at the bottom-right.
                        g.FillRectangle(bgBrush, 0, 0, width, height);
                    }

                    // These fonts and brushes live for the whole drawing, because the note panel
                    // at the very end reuses titleBrush and subBrush for its list.
                    using (Font titleFont = ZenithFontManager.Create(11f, FontStyle.Bold))
                    using (Font subFont = ZenithFontManager.Create(8.5f, FontStyle.Regular))
                    using (SolidBrush titleBrush = new SolidBrush(Color.White))
                    using (SolidBrush subBrush = new SolidBrush(Color.FromArgb(160, 185, 215)))
                    using (SolidBrush mutedBrush = new SolidBrush(Color.FromArgb(120, 145, 175)))
                    {
                        g.DrawString("Project Zenith 全局右键菜单系统 (黄金长宽比 · 自研专属矢量标 · 风格全面统一)", titleFont, titleBrush, 24, 14);
                        g.DrawString("204px 宽 × 29px 行高舒适黄金比例 · 自主设计极光微晶与斜切笔尖图标 · 彻底清理不可点击「系统功能区」 · 主页与收纳盒全域统一", subFont, subBrush, 26, 37);

                        // Shared by all three menus: itemTextBrush draws enabled labels,
                        // hotkeyBrush draws both shortcut text and the labels shown greyed out,
                        // and the border pen outlines each menu.
                        using (Font itemFont = ZenithFontManager.Create(9f, FontStyle.Regular))
                        using (Font hotkeyFont = ZenithFontManager.Create(8.5f, FontStyle.Regular))
                        using (Pen arrowPen = new Pen(Color.FromArgb(110, 115, 125), 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        using (SolidBrush itemTextBrush = new SolidBrush(Color.FromArgb(36, 40, 48)))
                        using (SolidBrush hotkeyBrush = new SolidBrush(Color.FromArgb(170, 175, 185)))
                        using (Pen separatorPen = new Pen(Color.FromArgb(235, 236, 239), 1f))
                        using (SolidBrush whiteBgBrush = new SolidBrush(Color.White))
                        using (Pen whiteBorderPen = new Pen(Color.FromArgb(218, 222, 229), 1f))
                        {
                            // All three menus and the highlight width derive from this one w, so
                            // the menus stay equal in width.
                            int w = 204; // 黄金长宽比
                            // Every row advances its cursor by itemH and every separator by 7.
                            // Text sits 6 px below a row's top, and a 16 px icon spans offsets 6
                            // to 22, leaving 6 px above and 7 below.
                            int itemH = 29; // 29px 标准行高
                            int startX = 26;
                            int startY = 66;
                            // Tracing the rows: 70 + 3×29 + 7 + 2×29 + 7 + 5×29 + 7 = 381 is the
                            // top of the highlighted row. That row ends at 410, so 38 px stay
                            // blank above the menu bottom at 66+382=448.
                            int h = 382;

                            // 1. Left Context Menu (Folder Context Menu)
                            g.FillRectangle(whiteBgBrush, startX, startY, w, h);
                            // The outline is drawn at w−1 by h−1 because a 1 px GDI+ rectangle
                            // outline covers one pixel past its width and height; this keeps it on
                            // the last filled column and row.
                            g.DrawRectangle(whiteBorderPen, startX, startY, w - 1, h - 1);

                            // Adds 4 px of top padding; from here curY always holds the top of the
                            // row being drawn.
                            int curY = startY + 4;
                            g.DrawString("查看", itemFont, itemTextBrush, startX + 34, curY + 6);
                            // Two strokes form a right-pointing chevron 4 px wide and 8 px tall,
                            // spanning offsets 11 to 19 and pointing at offset 15, about the
                            // middle of the 29 px row.
                            g.DrawLine(arrowPen, startX + w - 14, curY + 11, startX + w - 10, curY + 15);
                            g.DrawLine(arrowPen, startX + w - 10, curY + 15, startX + w - 14, curY + 19);
                            curY += itemH;

                            g.DrawString("排序方式", itemFont, itemTextBrush, startX + 34, curY + 6);
                            g.DrawLine(arrowPen, startX + w - 14, curY + 11, startX + w - 10, curY + 15);
                            g.DrawLine(arrowPen, startX + w - 10, curY + 15, startX + w - 14, curY + 19);
                            curY += itemH;

                            g.DrawString("刷新", itemFont, itemTextBrush, startX + 34, curY + 6);
                            // Shortcut text uses the smaller font, 1 px lower than labels, and
                            // starts 30 px in from the right edge; the longer Ctrl+V below starts
                            // 46 px in so that it still fits.
                            g.DrawString("F5", hotkeyFont, hotkeyBrush, startX + w - 30, curY + 7);
                            curY += itemH;

                            // A separator takes 7 px rather than a row: the line is 3 px below the
                            // cursor and inset 8 px on both sides.
                            g.DrawLine(separatorPen, startX + 8, curY + 3, startX + w - 8, curY + 3);
                            curY += 7;

                            // This label and the next one use hotkeyBrush instead of
                            // itemTextBrush, so they render greyed out.
                            g.DrawString("粘贴", itemFont, hotkeyBrush, startX + 34, curY + 6);
                            g.DrawString("Ctrl+V", hotkeyFont, hotkeyBrush, startX + w - 46, curY + 7);
                            curY += itemH;

                            g.DrawString("粘贴快捷方式", itemFont, hotkeyBrush, startX + 34, curY + 6);
                            curY += itemH;

                            g.DrawLine(separatorPen, startX + 8, curY + 3, startX + w - 8, curY + 3);
                            curY += 7;

                            g.DrawString("从快速隐藏中排除", itemFont, itemTextBrush, startX + 34, curY + 6);
                            curY += itemH;

                            // Icons go into a 16×16 box 10 px in. Labels start 34 px in on every
                            // row, so rows with and without an icon stay aligned.
                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Appearance, new Rectangle(startX + 10, curY + 6, 16, 16));
                            g.DrawString("改变外观", itemFont, itemTextBrush, startX + 34, curY + 6);
                            curY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Rename, new Rectangle(startX + 10, curY + 6, 16, 16));
                            g.DrawString("重命名", itemFont, itemTextBrush, startX + 34, curY + 6);
                            g.DrawString("F2", hotkeyFont, hotkeyBrush, startX + w - 30, curY + 7);
                            curY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.DissolveCategory, new Rectangle(startX + 10, curY + 6, 16, 16));
                            // Drawn in the grey hotkey colour, like the paste rows, even though it
                            // has an icon.
                            g.DrawString("解散当前分类", itemFont, hotkeyBrush, startX + 34, curY + 6);
                            curY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.DissolveBox, new Rectangle(startX + 10, curY + 6, 16, 16));
                            g.DrawString("解散收纳盒", itemFont, itemTextBrush, startX + 34, curY + 6);
                            curY += itemH;

                            g.DrawLine(separatorPen, startX + 8, curY + 3, startX + w - 8, curY + 3);
                            curY += 7;

                            // New item highlighted
                            Rectangle newRect = new Rectangle(startX + 3, curY, w - 6, itemH);
                            // The hover highlight is inset 3 px on each side (width w−6=198) and
                            // covers the full 29 px row starting at curY=381. It is filled before
                            // the label so the text lies on top.
                            using (SolidBrush newHoverBrush = new SolidBrush(Color.FromArgb(235, 244, 253)))
                            using (Pen newHoverBorderPen = new Pen(Color.FromArgb(204, 228, 249), 1f))
                            {
                                g.FillRectangle(newHoverBrush, newRect);
                                g.DrawRectangle(newHoverBorderPen, newRect);
                            }
                            g.DrawString("新建(W)", itemFont, itemTextBrush, startX + 34, curY + 6);
                            g.DrawLine(arrowPen, startX + w - 14, curY + 11, startX + w - 10, curY + 15);
                            g.DrawLine(arrowPen, startX + w - 10, curY + 15, startX + w - 14, curY + 19);

                            // 2. Right Context Menu (Desktop Empty Area)
                            int rightX = startX + w + 20;
                            // With rightX=250 the two menus leave a 20 px gap, and both tops align
                            // at y=66.
                            int rightY = 66;
                            // The content here fills 257 px: 4 padding, 7 rows and three
                            // separators. The rest of the 340 stays blank except where the
                            // "新建" submenu, drawn after this menu, lies over it.
                            int rightH = 340;
                            g.FillRectangle(whiteBgBrush, rightX, rightY, w, rightH);
                            g.DrawRectangle(whiteBorderPen, rightX, rightY, w - 1, rightH - 1);

                            // Tracing the same steps, the last row here starts at 294 and ends at
                            // 323.
                            int rCurY = rightY + 4;
                            // The first two rows reuse the Arrange icon.
                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Arrange, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("切换为便签视图", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            rCurY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Arrange, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("筛选事项", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            g.DrawLine(arrowPen, rightX + w - 14, rCurY + 11, rightX + w - 10, rCurY + 15);
                            g.DrawLine(arrowPen, rightX + w - 10, rCurY + 15, rightX + w - 14, rCurY + 19);
                            rCurY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Trash, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("待办归档与清理", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            g.DrawLine(arrowPen, rightX + w - 14, rCurY + 11, rightX + w - 10, rCurY + 15);
                            g.DrawLine(arrowPen, rightX + w - 10, rCurY + 15, rightX + w - 14, rCurY + 19);
                            rCurY += itemH;

                            g.DrawLine(separatorPen, rightX + 8, rCurY + 3, rightX + w - 8, rCurY + 3);
                            rCurY += 7;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Pin, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("新建事项…", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            rCurY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Plus, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("快速添加待办…", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            rCurY += itemH;

                            g.DrawLine(separatorPen, rightX + 8, rCurY + 3, rightX + w - 8, rCurY + 3);
                            rCurY += 7;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Check, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("置顶显示", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            rCurY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Lock, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("锁定位置", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            rCurY += itemH;

                            g.DrawLine(separatorPen, rightX + 8, rCurY + 3, rightX + w - 8, rCurY + 3);
                            rCurY += 7;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Properties, new Rectangle(rightX + 10, rCurY + 6, 16, 16));
                            g.DrawString("桌面全局设置…", itemFont, itemTextBrush, rightX + 34, rCurY + 6);
                            rCurY += itemH;

                            // Overlapping child menu (Submenu of New), drawn after the desktop
                            // menu so that it lies on top of that menu's white fill.
                            int subX = startX + w - 1;
                            // subY = curY − 65 makes the submenu's bottom meet the highlighted
                            // row's bottom: with curY=381, subY=316 and 316+94=410=381+29.
                            // subX=26+204−1=229 puts its left edge on the left menu's border
                            // column, and its 168 px width runs to 396, across the desktop menu
                            // that starts at 250.
                            int subY = curY - 65;
                            int subW = 168;
                            // 4 px of padding plus 3×29 = 91, so 3 px remain below the last of the
                            // three rows.
                            int subH = 94;
                            g.FillRectangle(whiteBgBrush, subX, subY, subW, subH);
                            g.DrawRectangle(whiteBorderPen, subX, subY, subW - 1, subH - 1);
                            int subCurY = subY + 4;
                            // Submenu labels start 28 px in, 6 px less than the menus' 34, and no
                            // icons or chevrons are drawn in it.
                            g.DrawString("收纳盒", itemFont, itemTextBrush, subX + 28, subCurY + 6);
                            subCurY += itemH;
                            g.DrawString("文件夹", itemFont, itemTextBrush, subX + 28, subCurY + 6);
                            subCurY += itemH;
                            g.DrawString("文本文档", itemFont, itemTextBrush, subX + 28, subCurY + 6);

                            // 3. Right Context Menu (Desktop Icon)
                            int iconX = rightX + w + 20;
                            // iconX works out to 474, with the top again at y=66.
                            int iconY = 66;
                            // The content takes 4 + 2×29 + 7 + 2×29 + 7 + 2×29 + 7 + 29 = 228 px,
                            // so the last row ends at 294 and 54 px stay blank above the bottom at
                            // 348.
                            int iconH = 282;
                            g.FillRectangle(whiteBgBrush, iconX, iconY, w, iconH);
                            g.DrawRectangle(whiteBorderPen, iconX, iconY, w - 1, iconH - 1);

                            int iCurY = iconY + 4;
                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Pin, new Rectangle(iconX + 10, iCurY + 6, 16, 16));
                            g.DrawString("新建事项…", itemFont, itemTextBrush, iconX + 34, iCurY + 6);
                            iCurY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Plus, new Rectangle(iconX + 10, iCurY + 6, 16, 16));
                            g.DrawString("快速添加待办…", itemFont, itemTextBrush, iconX + 34, iCurY + 6);
                            iCurY += itemH;

                            g.DrawLine(separatorPen, iconX + 8, iCurY + 3, iconX + w - 8, iCurY + 3);
                            iCurY += 7;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Arrange, new Rectangle(iconX + 10, iCurY + 6, 16, 16));
                            g.DrawString("切换为便签视图", itemFont, itemTextBrush, iconX + 34, iCurY + 6);
                            iCurY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Arrange, new Rectangle(iconX + 10, iCurY + 6, 16, 16));
                            g.DrawString("筛选事项", itemFont, itemTextBrush, iconX + 34, iCurY + 6);
                            g.DrawLine(arrowPen, iconX + w - 14, iCurY + 11, iconX + w - 10, iCurY + 15);
                            g.DrawLine(arrowPen, iconX + w - 10, iCurY + 15, iconX + w - 14, iCurY + 19);
                            iCurY += itemH;

                            g.DrawLine(separatorPen, iconX + 8, iCurY + 3, iconX + w - 8, iCurY + 3);
                            iCurY += 7;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Check, new Rectangle(iconX + 10, iCurY + 6, 16, 16));
                            g.DrawString("置顶显示", itemFont, itemTextBrush, iconX + 34, iCurY + 6);
                            iCurY += itemH;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Lock, new Rectangle(iconX + 10, iCurY + 6, 16, 16));
                            g.DrawString("锁定位置", itemFont, itemTextBrush, iconX + 34, iCurY + 6);
                            iCurY += itemH;

                            g.DrawLine(separatorPen, iconX + 8, iCurY + 3, iconX + w - 8, iCurY + 3);
                            iCurY += 7;

                            g.DrawImage(VelteRix.Prototype.UI.ZenithMenuIcons.Properties, new Rectangle(iconX + 10, iCurY + 6, 16, 16));
                            g.DrawString("桌面全局设置…", itemFont, itemTextBrush, iconX + 34, iCurY + 6);

                            // Notes
                            using (var noteBgBrush = new SolidBrush(Color.FromArgb(240, 248, 255)))
                            using (var noteBorderPen = new Pen(Color.FromArgb(180, 215, 250), 1f) { DashStyle = DashStyle.Dash })
                            using (Font noteFont = ZenithFontManager.Create(8f, FontStyle.Regular))
                            using (SolidBrush noteTextBrush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                            {
                                // The box starts 10 px below the icon menu at y=358 and ends at
                                // 400. Its two text lines sit at 362 and 378, 16 px apart, and
                                // share the menu's x and width.
                                Rectangle noteRect = new Rectangle(iconX, iconY + iconH + 10, w, 42);
                                g.FillRectangle(noteBgBrush, noteRect);
                                g.DrawRectangle(noteBorderPen, noteRect);
                                g.DrawString("🛡️ 已彻底清除灰色死项", noteFont, noteTextBrush, iconX + 8, iconY + iconH + 14);
                                g.DrawString("原不可点击的「系统功能区」已拔除", noteFont, noteTextBrush, iconX + 8, iconY + iconH + 30);

                                // 4. Note Panel
                                int noteX = iconX + w + 22;
                                int noteY = 66;
                                int noteW = 256;
                                // The panel ends at 66+416=482, 18 px above the canvas bottom, so
                                // it is taller than all three menus.
                                int noteH = 416;
                                using (SolidBrush noteMainBg = new SolidBrush(Color.FromArgb(26, 32, 46)))
                                using (Pen noteMainBorder = new Pen(Color.FromArgb(50, 62, 85), 1f))
                                {
                                    g.FillRectangle(noteMainBg, noteX, noteY, noteW, noteH);
                                    g.DrawRectangle(noteMainBorder, noteX, noteY, noteW - 1, noteH - 1);
                                }

                                using (Font noteMainFont = ZenithFontManager.Create(9.5f, FontStyle.Bold))
                                using (SolidBrush noteMainTitleBrush = new SolidBrush(Color.FromArgb(0, 220, 160)))
                                {
                                    // The heading is drawn with the panel-local font and colour;
                                    // the list below falls back to the outer subFont and brushes.
                                    g.DrawString("✨ 黄金比例与自研图标设计规范", noteMainFont, noteMainTitleBrush, noteX + 14, noteY + 16);

                                    // Empty strings add a blank 17 px step between groups.
                                    // Indented continuation lines begin with spaces, so they never
                                    // match the heading test below.
                                    string[] lines = {
                                        "1. 黄金长宽比 (204px × 29px)",
                                        "   彻底告别 175px 窄长干瘪感；",
                                        "   单项行高扩大至 29px，文字",
                                        "   呼吸感与点击容错率显著提升。",
                                        "",
                                        "2. 自研专属矢量图标体系",
                                        "   摆脱 360 单调生硬的绿色线框；",
                                        "   外观(双层极光微晶卡片)、",
                                        "   重命名(斜切笔尖+下划线)、",
                                        "   解散(向外舒展平滑极光箭头)。",
                                        "",
                                        "3. 彻底清除不可点击死项",
                                        "   待办盒底部的不可点击残余项",
                                        "   「系统功能区」已 100% 连根拔除。",
                                        "",
                                        "4. 全域右键交互体系统一",
                                        "   收纳盒、主页控制中心、待办盒、",
                                        "   单项、多选均统一采用原生白底、",
                                        "   4px微圆角浅天蓝 Hover 胶囊。"
                                    };
                                    // Starting at noteY+44=110, the 19 entries at 17 px steps put
                                    // the last line's top at 110+18×17=416, well inside the panel
                                    // bottom at 482.
                                    int lineY = noteY + 44;
                                    foreach (string line in lines)
                                    {
                                        // Only entries starting with "1." to "4." get the white
                                        // titleBrush; every other line, blank ones included, uses
                                        // subBrush.
                                        SolidBrush br = (line.StartsWith("1.") || line.StartsWith("2.") || line.StartsWith("3.") || line.StartsWith("4.")) ? titleBrush : subBrush;
                                        g.DrawString(line, subFont, br, noteX + 14, lineY);
                                        lineY += 17;
                                    }
                                }
                            }
                        }
                    }
                    // Saved as PNG while the Graphics is still in scope. This method has no
                    // try/catch, so a failing draw or save reaches the caller.
                    bmp.Save(outputPath, ImageFormat.Png);
                    Console.WriteLine($"Saved 360 Light Menu Preview: {outputPath}");
                }
            }
        }

        /// <summary>
        /// Renders the dialog without showing it. It builds two sample process records, constructs
        /// the dialog with a folder path and that list, and paints it into a bitmap the size of the
        /// dialog. Any exception, from construction through saving, is caught and printed, so the
        /// caller sees no failure apart from the console line.
        /// </summary>
        public static void GenerateProcessLockDialogPreview(string outputPath)
        {
            try
            {
                // The sample records fill only ProcessId, ProcessName, DisplayTitle and
                // MainExecutablePath.
                var items = new List<RunningProcessInfo>
                {
                    new RunningProcessInfo { ProcessId = 14220, ProcessName = "WeChat.exe", DisplayTitle = "微信 (WeChat 电脑版)", MainExecutablePath = @"C:\Program Files\Tencent\WeChat\WeChat.exe" },
                    new RunningProcessInfo { ProcessId = 8936, ProcessName = "WeChatAppEx.exe", DisplayTitle = "微信小程序与内置浏览器组件", MainExecutablePath = @"C:\Program Files\Tencent\WeChat\WeChatAppEx.exe" }
                };
                using (var dialog = new ZenithProcessLockDialog(@"C:\Users\demo\Documents\WeChat Files", items))
                {
                    // The bitmap size is read from the dialog after construction, so the image
                    // matches whatever Width and Height the dialog has then.
                    using (Bitmap bmp = new Bitmap(dialog.Width, dialog.Height))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            // Clearing first means any pixel the dialog's painting leaves
                            // untouched comes out dark rather than transparent.
                            g.Clear(Color.FromArgb(16, 20, 28));
                            // OnPaint is protected on Control, so it needs the NonPublic and
                            // Instance flags to be found. Invoking it through reflection
                            // dispatches virtually, so an override in the dialog runs. If the
                            // lookup returns null, the ?. skips painting and only the cleared
                            // background is saved.
                            var onPaintMethod = dialog.GetType().GetMethod("OnPaint", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                            onPaintMethod?.Invoke(dialog, new object[] { new PaintEventArgs(g, new Rectangle(0, 0, dialog.Width, dialog.Height)) });
                            bmp.Save(outputPath, ImageFormat.Png);
                            Console.WriteLine($"Saved Process Lock Dialog Preview: {outputPath}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error generating preview: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds a 960×540 mock desktop with two dark window rectangles, overlays the amber alert
        /// bitmap across the whole frame and adds a caption. Failures are caught and printed in the
        /// same way as the dialog preview.
        /// </summary>
        public static void GenerateScreenGlowPreview(string outputPath)
        {
            try
            {
                int width = 960;
                int height = 540;
                using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        // Bicubic interpolation governs DrawImage scaling; the glow bitmap is
                        // requested at exactly width×height, so it is drawn 1:1.
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                        // 1. Dark desktop simulation
                        using (LinearGradientBrush bgBrush = new LinearGradientBrush(
                            new Rectangle(0, 0, width, height),
                            Color.FromArgb(16, 22, 34),
                            Color.FromArgb(8, 12, 18),
                            LinearGradientMode.Vertical))
                        {
                            g.FillRectangle(bgBrush, 0, 0, width, height);
                        }

                        // 2. Background Publish Center window (on the left)
                        using (SolidBrush winBrush = new SolidBrush(Color.FromArgb(24, 32, 48)))
                        using (Pen winBorder = new Pen(Color.FromArgb(40, 56, 82), 1f))
                        {
                            // The left window spans x 50 to 530 and the right one 550 to 910,
                            // leaving a 20 px gap and matching 50 px side margins; both end at
                            // y=450.
                            var winRect = new Rectangle(50, 90, 480, 360);
                            g.FillRectangle(winBrush, winRect);
                            g.DrawRectangle(winBorder, winRect);
                            using (Font lith = ZenithFontManager.Create(9f, FontStyle.Regular))
                            {
                                // The label is drawn through TextRenderer, 14 px in from the
                                // window's left edge and 12 px below its top.
                                TextRenderer.DrawText(g, "📱 抖音直播中控后台 · 1号链接秒杀就绪", lith, new Point(64, 102), Color.FromArgb(180, 200, 230));
                            }
                        }

                        // 3. Background broadcast viewer (on the right)
                        using (SolidBrush winBrush = new SolidBrush(Color.FromArgb(24, 32, 48)))
                        using (Pen winBorder = new Pen(Color.FromArgb(40, 56, 82), 1f))
                        {
                            var winRect = new Rectangle(550, 90, 360, 360);
                            g.FillRectangle(winBrush, winRect);
                            g.DrawRectangle(winBorder, winRect);
                            using (Font lith = ZenithFontManager.Create(9f, FontStyle.Regular))
                            {
                                TextRenderer.DrawText(g, "🎥 OBS Studio / 直播推流监视器 (隐形滤除)", lith, new Point(564, 102), Color.FromArgb(180, 200, 230));
                            }
                        }

                        // 4. Draw the Amber Glow Alert
                        Rectangle dimmed, card;
                        // Gets the canvas size, the message and the Amber theme, and returns its
                        // bitmap along with two rectangles through the out parameters; the bitmap
                        // is disposed once it has been drawn.
                        using (Bitmap glowBmp = VelteRix.Prototype.UI.ZenithScreenGlowAlert.RenderGlowBitmap(width, height, "⚡ 19:15 准时上1号链接福利秒杀 · 憋单节奏完成", VelteRix.Prototype.UI.ScreenGlowTheme.Amber, out dimmed, out card))
                        {
                            // Drawn after both windows so that it lies over them.
                            g.DrawImage(glowBmp, 0, 0, width, height);

                            using (Font lith = ZenithFontManager.Create(9f, FontStyle.Regular))
                            {
                                // The caption goes 28 px above the bottom edge, at y=512, and is
                                // drawn after the glow so the overlay does not cover it.
                                TextRenderer.DrawText(g, "✨ CODEX 级屏幕边缘脉冲光晕 · 0KB 额外依赖 · 100% 穿透不抢焦点 · 直播伴侣/OBS 自动隐形滤除", lith, new Point(30, height - 28), Color.FromArgb(245, 180, 50));
                            }
                        }
                    }
                    // Saved after the Graphics using block has closed, unlike the menu preview,
                    // which saves inside it.
                    bmp.Save(outputPath, ImageFormat.Png);
                    Console.WriteLine($"Saved Screen Glow Preview: {outputPath}");
                }
            }
            catch (Exception ex)
            {
                // Prints the full exception text, stack trace included, and returns normally.
                Console.WriteLine("Error generating glow preview: " + ex.ToString());
            }
        }
    }
}
