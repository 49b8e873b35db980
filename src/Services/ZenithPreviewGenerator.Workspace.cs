/*
 * Builds one 1024×536 PNG preview of a desktop workspace and writes it to the given path. Two
 * tiles come from real `TileWindow` renders, which are copied onto the canvas. The organize menu
 * and the information rail are painted by hand with GDI+. The rail's three cards share one
 * glass-card helper, and both hand-drawn panels fetch their icons through a single loader that
 * returns null when nothing loads. Paint order matters because each later layer covers earlier
 * pixels: backdrop first, then the two tiles, then the menu and the rail.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    public static partial class ZenithPreviewGenerator
    {
        /// <summary>
        /// 生成集成化桌面工作台效果图 (TileWindow, OrganizeMenuWindow, DesktopInfoRailWindow)
        /// </summary>
        public static void GenerateUnifiedWorkspacePreview(string outputPath)
        {
            using var bmp = new Bitmap(1024, 536);
            using var g = Graphics.FromImage(bmp);
            // These quality settings stay on the Graphics object, so they also govern the later
            // `DrawImage` calls that scale and blend the tile bitmaps and icons.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The backdrop must be drawn first; every later call paints over it.
            DrawWorkspaceBackdrop(g, bmp.Width, bmp.Height);

            // 1. 待办盒 (todo-box)
            var todoConfig = new TileConfig
            {
                Title = "🐱 天才猫桌面",
                Type = TileType.TodoBox,
                Width = 320,
                Height = 506,
                ThemeColorHex = "#2563EB",
                SkinStyle = "softui",
                OpacityPercent = 50,
                BlurBackground = true,
                ActiveTodoTag = "主页",
                HasDesktopAssistantHome = true,
                IsCollapsed = false
            };
            // The window is built only to produce pixels. Its rectangle provider returns an empty
            // array, the three callbacks do nothing, and the handle argument is `IntPtr.Zero`.
            using (var todoWindow = new TileWindow(todoConfig, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero))
            using (var todoBmp = todoWindow.RenderToBitmap())
            {
                // Drawn at x 24 with its 320 px width, the tile ends at 344, which leaves a 20 px
                // gap before the icon tile at 364. The tile bitmap is disposed when this block
                // ends, after its pixels have been drawn.
                g.DrawImage(todoBmp, 24, 15);
            }

            // 2. 图标栏 (icon_box: 工作)
            var workConfig = new TileConfig
            {
                Title = "工作",
                Type = TileType.IconBox,
                Width = 380,
                Height = 240,
                ThemeColorHex = "#2563EB",
                SkinStyle = "softui",
                OpacityPercent = 92,
                BlurBackground = true,
                ViewMode = TileViewMode.Grid,
                IsCollapsed = false,
                Items = new List<TileCustomItem>
                {
                    new TileCustomItem { Title = "Chrome", FilePath = "app:chrome" },
                    new TileCustomItem { Title = "微信", FilePath = "app:wechat" },
                    new TileCustomItem { Title = "VS Code", FilePath = "app:vscode" },
                    new TileCustomItem { Title = "Figma", FilePath = "app:figma" },
                    new TileCustomItem { Title = "飞书", FilePath = "app:feishu" },
                    new TileCustomItem { Title = "钉钉", FilePath = "app:dingtalk" },
                    new TileCustomItem { Title = "WPS", FilePath = "app:wps" },
                    new TileCustomItem { Title = "项目文件", FilePath = "dir:project", IsDirectory = true }
                }
            };
            // The icon tile is built with the same do-nothing arguments; only `workConfig`
            // differs. Its eight items include one directory entry, marked by `IsDirectory`.
            using (var workWindow = new TileWindow(workConfig, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero))
            {
                using (var workBmp = workWindow.RenderToBitmap())
                {
                    // With its 380 px width, the tile runs from 364 to 744, which leaves 10 px
                    // before the rail starts at 754.
                    g.DrawImage(workBmp, 364, 15);
                }
            }

            // 3. 桌面整理菜单悬浮窗 (OrganizeMenuWindow：玻璃/圆角菜单)
            var organizeRect = new Rectangle(438, 252, 220, 252);
            // The menu is painted after both tile bitmaps, so it covers them wherever its
            // rectangle overlaps their pixels.
            DrawFigure4OrganizeMenu(g, organizeRect);

            // 4. 信息轨道 DesktopInfoRailWindow (玻璃卡片)
            var railRect = new Rectangle(754, 15, 246, 506);
            // The rail's cards stack to 96 + 10 + 194 + 10 + 194 = 504 px, which fits inside this
            // 506 px rectangle.
            DrawFigure3InformationRail(g, railRect);

            // For a bare file name, the directory part comes back empty, so no folder is created
            // and the file is saved relative to the working directory.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(outputDir))
            {
                // `CreateDirectory` does nothing when the folder already exists, and it creates
                // any missing parent folders.
                Directory.CreateDirectory(outputDir);
            }
            bmp.Save(outputPath, ImageFormat.Png);
            Console.WriteLine($"Saved Unified Workspace Preview: {outputPath}");
        }

        /// <summary>
        /// Paints a dark rounded menu card: title, close glyph, then six icon-and-label rows. Rows
        /// flagged with a submenu also get a trailing arrow.
        /// </summary>
        private static void DrawFigure4OrganizeMenu(Graphics g, Rectangle rect)
        {
            // Glassmorphism rounded tool card panel
            using var path = ZenithGlassRenderer.CreateRoundedPath(rect, 18);
            // shadow
            using (var shadowBrush = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
            using (var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(rect.X + 2, rect.Y + 4, rect.Width, rect.Height), 18))
            {
                // The shadow path is offset by 2 px right and 4 px down and filled before the
                // card. The card then hides most of it, so only a sliver shows along the right and
                // bottom edges.
                g.FillPath(shadowBrush, shadowPath);
            }
            // background
            using (var bgBrush = new SolidBrush(Color.FromArgb(220, 26, 32, 42)))
            {
                // Alpha 220 keeps the dark fill mostly opaque, so the tile beneath only faintly
                // shows through.
                g.FillPath(bgBrush, path);
            }
            using (var borderPen = new Pen(Color.FromArgb(75, 255, 255, 255), 1.1f))
            {
                g.DrawPath(borderPen, path);
            }

            using var titleFont = ZenithFontManager.Create(12.5f, FontStyle.Bold);
            using var closeFont = ZenithFontManager.Create(13f, FontStyle.Regular);
            using var leftFmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            using var centerFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            g.DrawString("桌面整理", titleFont, Brushes.White, new Rectangle(rect.X + 16, rect.Y + 14, 100, 22), leftFmt);
            // The close glyph's 22 px box is anchored 36 px in from the right edge, so it follows
            // the card if `rect` moves or widens.
            g.DrawString("×", closeFont, new SolidBrush(Color.FromArgb(200, 255, 255, 255)), new Rectangle(rect.Right - 36, rect.Y + 12, 22, 22), centerFmt);

            // menu items
            var items = new (string Icon, string Label, bool HasSub)[]
            {
                ("sidebar_icon_classify.png", "按类型整理", true),
                ("sidebar_ai.png", "智能收纳", false),
                ("sidebar_create_box.png", "创建收纳盒", false),
                ("sidebar_folder_map.png", "映射文件夹", true),
                ("dock_desktop.png", "图标分类", true),
                ("sidebar_settings.png", "桌面设置", true)
            };

            using var itemFont = ZenithFontManager.Create(10f, FontStyle.Regular);
            using var subArrowFont = ZenithFontManager.Create(11f, FontStyle.Regular);
            // Rows start 46 px below the card top, clearing the title row. With a 32 px pitch, the
            // sixth row starts at 46 + 5 × 32 = 206 and ends at 236, inside the 252 px card.
            int currentY = rect.Y + 46;
            int rowH = 32;

            for (int i = 0; i < items.Length; i++)
            {
                // Each row is inset 10 px on both sides, giving 200 px of width here. Its height
                // of `rowH` − 2 = 30 leaves a 2 px gap between rows.
                var rowRect = new Rectangle(rect.X + 10, currentY + i * rowH, rect.Width - 20, rowH - 2);
                var (icon, label, hasSub) = items[i];

                // icon modern drawing
                var img = LoadPreviewModernIcon(icon);
                // If an icon does not load, only the image is skipped; the label keeps its fixed
                // 28 px offset, so rows stay aligned.
                if (img != null)
                {
                    // The 16 px icon is centred vertically in the 30 px row: (30 − 16) / 2 = 7 px
                    // from the row top.
                    g.DrawImage(img, new Rectangle(rowRect.X + 6, rowRect.Y + (rowRect.Height - 16) / 2, 16, 16));
                }

                // text
                g.DrawString(label, itemFont, Brushes.White, new Rectangle(rowRect.X + 28, rowRect.Y, rowRect.Width - 50, rowRect.Height), leftFmt);

                // arrow sub menu
                if (hasSub)
                {
                    // The arrow box starts 20 px from the row's right edge. The label box, which
                    // runs from +28 to +178 on a 200 px row, stops 2 px short of it, so the two
                    // never overlap.
                    g.DrawString(">", subArrowFont, new SolidBrush(Color.FromArgb(140, 255, 255, 255)), new Rectangle(rowRect.Right - 20, rowRect.Y, 18, rowRect.Height), centerFmt);
                }
            }
        }

        /// <summary>
        /// Paints three glass cards down the rail: time and weather, today's tasks, and recent
        /// files. Each card's top is the previous card's `Bottom` + 10, so changing one height
        /// shifts every card below it.
        /// </summary>
        private static void DrawFigure3InformationRail(Graphics g, Rectangle rail)
        {
            using var leftFmt = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            using var centerFmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var rightFmt = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

            // 1. 天气 / 时间卡片 (balanced height 96px)
            var dtRect = new Rectangle(rail.X, rail.Y, rail.Width, 96);
            // The card is painted before its text so the text sits on top of the translucent fill.
            DrawFigure3GlassCard(g, dtRect);
            
            using var timeFont = ZenithFontManager.CreateNumeric(34f, FontStyle.Bold);
            using var dayFont = ZenithFontManager.Create(10.5f, FontStyle.Bold);
            using var tempFont = ZenithFontManager.CreateNumeric(22f, FontStyle.Bold);
            using var weatherFont = ZenithFontManager.Create(8.5f, FontStyle.Regular);

            // The date, time and weather values are literal strings. The left block is anchored to
            // the card's left edge, and the right-aligned column to the card's right edge.
            g.DrawString("17:57", timeFont, Brushes.White, new Rectangle(dtRect.X + 16, dtRect.Y + 12, 140, 42), leftFmt);
            g.DrawString("10月4日 星期日", dayFont, Brushes.White, new Rectangle(dtRect.X + 16, dtRect.Y + 58, 130, 22), leftFmt);
            // The temperature box is 52 px wide and starts 66 px from the right, so right-aligned
            // text ends 14 px inside the card.
            g.DrawString("22°", tempFont, Brushes.White, new Rectangle(dtRect.Right - 66, dtRect.Y + 14, 52, 28), rightFmt);
            g.DrawString("上海 多云", weatherFont, Brushes.White, new Rectangle(dtRect.Right - 76, dtRect.Y + 44, 62, 16), rightFmt);
            g.DrawString("空气优 32", weatherFont, Brushes.White, new Rectangle(dtRect.Right - 76, dtRect.Y + 62, 62, 16), rightFmt);

            // 2. 今日待办卡片 (balanced height 194px)
            var todoRect = new Rectangle(rail.X, dtRect.Bottom + 10, rail.Width, 194);
            // This card starts 10 px below the time card's bottom: 15 + 96 + 10 = 121.
            DrawFigure3GlassCard(g, todoRect);

            var todayIconRect = new Rectangle(todoRect.X + 14, todoRect.Y + 10, 22, 22);
            // A null result skips only the badge image. The title is placed from
            // `todayIconRect.Right`, so it lands in the same spot either way.
            var calendarBadge = LoadPreviewModernIcon("badge_calendar.png");
            if (calendarBadge != null)
            {
                g.DrawImage(calendarBadge, todayIconRect);
            }

            using (var title = ZenithFontManager.Create(11f, FontStyle.Bold))
            {
                g.DrawString("今日待办", title, Brushes.White, new Rectangle(todayIconRect.Right + 8, todoRect.Y + 10, 80, 22), leftFmt);
                g.DrawString("+", title, new SolidBrush(Color.FromArgb(180, 255, 255, 255)), new Rectangle(todoRect.Right - 30, todoRect.Y + 8, 20, 22), centerFmt);

                var tasks = new (bool Done, string Text, string Time)[]
                {
                    (true, "完成产品设计稿", "09:00"),
                    (false, "项目需求评审", "14:00"),
                    (false, "健身房锻炼", "19:00"),
                    (false, "阅读 30 分钟", "21:00")
                };

                // Tasks start 40 px below the card top, with a 32 px pitch. The fourth row ends at
                // 40 + 96 + 28 = 164, before the "more" link at `Bottom` − 22 = 172.
                int taskStartY = todoRect.Y + 40;
                using var taskFont = ZenithFontManager.Create(9.5f, FontStyle.Regular);

                for (int i = 0; i < tasks.Length; i++)
                {
                    var itemRect = new Rectangle(todoRect.X + 14, taskStartY + i * 32, todoRect.Width - 28, 28);
                    // The 16 px check box is offset 5 px inside each 28 px row. A corner radius of
                    // 8, half the side, turns it into a circle.
                    var checkRect = new Rectangle(itemRect.X, itemRect.Y + 5, 16, 16);

                    // Completed tasks get a filled blue circle with a tick drawn in `weatherFont`;
                    // open tasks get only a faint outline.
                    if (tasks[i].Done)
                    {
                        using (var path = ZenithGlassRenderer.CreateRoundedPath(checkRect, 8))
                        using (var fillBrush = new SolidBrush(Color.FromArgb(230, 37, 99, 235)))
                        {
                            g.FillPath(fillBrush, path);
                            g.DrawString("✓", weatherFont, Brushes.White, checkRect, centerFmt);
                        }
                    }
                    else
                    {
                        using (var path = ZenithGlassRenderer.CreateRoundedPath(checkRect, 8))
                        using (var pen = new Pen(Color.FromArgb(140, 255, 255, 255), 1.2f))
                        {
                            g.DrawPath(pen, path);
                        }
                    }

                    // The task text is 75 px narrower than the row, which reserves the right side
                    // for the 46 px time column.
                    g.DrawString(tasks[i].Text, taskFont, Brushes.White, new Rectangle(itemRect.X + 26, itemRect.Y, itemRect.Width - 75, itemRect.Height), leftFmt);
                    g.DrawString(tasks[i].Time, weatherFont, new SolidBrush(Color.FromArgb(160, 255, 255, 255)), new Rectangle(itemRect.Right - 46, itemRect.Y, 46, itemRect.Height), rightFmt);
                }

                g.DrawString("查看更多 >", weatherFont, new SolidBrush(Color.FromArgb(160, 255, 255, 255)), new Rectangle(todoRect.Right - 80, todoRect.Bottom - 22, 70, 16), rightFmt);
            }

            // 3. 最近使用卡片 (balanced height 194px)
            var recRect = new Rectangle(rail.X, todoRect.Bottom + 10, rail.Width, todoRect.Height);
            DrawFigure3GlassCard(g, recRect);

            var recIconRect = new Rectangle(recRect.X + 14, recRect.Y + 10, 20, 20);
            var clockBadge = LoadPreviewModernIcon("badge_clock.png");
            if (clockBadge != null)
            {
                g.DrawImage(clockBadge, recIconRect);
            }

            using (var title = ZenithFontManager.Create(11f, FontStyle.Bold))
            {
                g.DrawString("最近使用", title, Brushes.White, new Rectangle(recIconRect.Right + 8, recRect.Y + 10, 80, 22), leftFmt);
                // Unlike the task card, this card puts its "more" link in the top-right corner,
                // level with the title.
                g.DrawString("查看更多 >", weatherFont, new SolidBrush(Color.FromArgb(160, 255, 255, 255)), new Rectangle(recRect.Right - 80, recRect.Y + 12, 70, 16), rightFmt);

                var files = new (string Badge, Color BadgeCol, string Name, string Time)[]
                {
                    ("Ps", Color.FromArgb(235, 15, 23, 42), "项目设计稿.psd", "2分钟前"),
                    ("W", Color.FromArgb(235, 37, 99, 235), "会议记录.docx", "12分钟前"),
                    ("PDF", Color.FromArgb(235, 225, 29, 72), "产品需求文档.pdf", "1小时前"),
                    ("IMG", Color.FromArgb(235, 16, 185, 129), "截图 2026-10-04.png", "2小时前")
                };

                int fileStartY = recRect.Y + 40;
                using var fileNameFont = ZenithFontManager.Create(9.5f, FontStyle.Regular);

                for (int i = 0; i < files.Length; i++)
                {
                    var rowRect = new Rectangle(recRect.X + 14, fileStartY + i * 32, recRect.Width - 28, 28);
                    // Each file badge is a 20×18 rounded tag with a 4 px radius. Its short label,
                    // up to three letters such as "PDF", is drawn in a 7 pt bold font to fit that
                    // width.
                    var badgeRect = new Rectangle(rowRect.X, rowRect.Y + 5, 20, 18);

                    using (var path = ZenithGlassRenderer.CreateRoundedPath(badgeRect, 4))
                    using (var fillBrush = new SolidBrush(files[i].BadgeCol))
                    {
                        g.FillPath(fillBrush, path);
                        using var badgeFont = ZenithFontManager.Create(7f, FontStyle.Bold);
                        g.DrawString(files[i].Badge, badgeFont, Brushes.White, badgeRect, centerFmt);
                    }

                    // The name and time columns reuse the task rows' layout: a 26 px text indent,
                    // 75 px reserved on the right, and a 46 px right-aligned time box.
                    g.DrawString(files[i].Name, fileNameFont, Brushes.White, new Rectangle(rowRect.X + 26, rowRect.Y, rowRect.Width - 75, rowRect.Height), leftFmt);
                    g.DrawString(files[i].Time, weatherFont, new SolidBrush(Color.FromArgb(150, 255, 255, 255)), new Rectangle(rowRect.Right - 46, rowRect.Y, 46, rowRect.Height), rightFmt);
                }
            }
        }

        /// <summary>
        /// Paints one glass card in four passes. First a faint shadow offset by 1 px right and 3 px
        /// down, then a translucent white fill, then a border, then a bright line along the top
        /// edge.
        /// </summary>
        private static void DrawFigure3GlassCard(Graphics g, Rectangle rect)
        {
            using var path = ZenithGlassRenderer.CreateRoundedPath(rect, 20);
            // subtle shadow
            using (var shadowBrush = new SolidBrush(Color.FromArgb(25, 0, 0, 0)))
            using (var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(rect.X + 1, rect.Y + 3, rect.Width, rect.Height), 20))
            {
                // At alpha 25, the shadow only slightly darkens the backdrop along the card's
                // lower and right edges.
                g.FillPath(shadowBrush, shadowPath);
            }

            // light glass background
            using (var fillBrush = new SolidBrush(Color.FromArgb(68, 255, 255, 255)))
            using (var borderPen = new Pen(Color.FromArgb(120, 255, 255, 255), 1.0f))
            {
                g.FillPath(fillBrush, path);
                g.DrawPath(borderPen, path);
            }

            // top highlight reflection
            using (var highlightPen = new Pen(Color.FromArgb(180, 255, 255, 255), 1.2f))
            {
                // The highlight is inset 20 px at each end, equal to the corner radius, so it lies
                // only on the straight part of the top edge and never crosses the rounded corners.
                g.DrawLine(highlightPen, rect.X + 20, rect.Y + 1, rect.Right - 20, rect.Y + 1);
            }
        }

        /// <summary>
        /// Tries candidate files in array order and returns the first one that exists and loads as
        /// an image. A file that exists but fails to load is skipped, and the result is null when
        /// no candidate succeeds; every caller checks for that.
        /// </summary>
        private static Image? LoadPreviewModernIcon(string iconName)
        {
            // Array order sets the lookup priority: the two application base directory paths come
            // first, then two fixed absolute directories.
            string[] paths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "modern_icons", iconName),
                Path.Combine(AppContext.BaseDirectory, "Assets", "modern_icons", iconName),
                Path.Combine(@"E:\AI\桌面\ProjectZenith\src\VelteRix.Prototype\Assets\modern_icons", iconName),
                Path.Combine(@"E:\AI\桌面\ProjectZenith\release\v1.8.22\Assets\modern_icons", iconName)
            };

            foreach (var p in paths)
            {
                // Checking for the file first avoids an exception for the usual case of a missing
                // candidate.
                if (File.Exists(p))
                {
                    try
                    {
                        return Image.FromFile(p);
                    }
                    catch
                    {
                        // Any load failure, for example an unreadable or non-image file, moves on
                        // to the next candidate instead of aborting the preview.
                        continue;
                    }
                }
            }
            return null;
        }
    }
}
