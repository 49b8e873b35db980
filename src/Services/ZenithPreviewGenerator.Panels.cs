using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    public static partial class ZenithPreviewGenerator
    {
        /// <summary>
        /// Paints a mock folder window from primitives only: a 380x460 card inset by 24 px on every
        /// side, so the bitmap is 428x508. Layers go back to front (backdrop, glow, glass card,
        /// title icons, navigation bar, breadcrumb, rows, scroll thumb), so each later step
        /// overlays the earlier ones and reordering changes what is visible.
        /// </summary>
        private static void GenerateFolderPortalPreview(string outputPath)
        {
            int winW = 380;
            int winH = 460;
            int padding = 24;

            // Premultiplied ARGB keeps the translucent fills that follow blending correctly when
            // they are stacked on one another.
            using (Bitmap bmp = new Bitmap(winW + padding * 2, winH + padding * 2, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // Anti-aliasing smooths the glow ellipse, the refresh arc and the rounded pen
                // caps; ClearTypeGridFit controls how the breadcrumb and row text are rasterised
                // into the bitmap.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                // 深邃极光背景
                using (LinearGradientBrush bgBrush = new LinearGradientBrush(new Rectangle(0, 0, bmp.Width, bmp.Height), Color.FromArgb(28, 48, 85), Color.FromArgb(145, 50, 70), 38f))
                {
                    g.FillRectangle(bgBrush, 0, 0, bmp.Width, bmp.Height);
                }
                // Alpha 50 makes this a faint glow. It spans 120..380 by 100..360, inside the
                // bitmap, and is drawn before the card so the glass card sits over it.
                using (SolidBrush orbBrush = new SolidBrush(Color.FromArgb(50, 0, 220, 160)))
                {
                    g.FillEllipse(orbBrush, 120, 100, 260, 260);
                }

                // The card rectangle is the bitmap minus the padding; every later coordinate is an
                // offset from padding, so changing padding moves the whole mock-up together.
                Rectangle cardRect = new Rectangle(padding, padding, winW, winH);

                // The accent hex here and the RGB (0,220,160) used for the title dot, breadcrumb,
                // selection and glow are the same colour, so a theme change must touch each of
                // them.
                ZenithGlassRenderer.DrawGlassCard(g, cardRect, 38, "#00DCA0", "classic360");
                ZenithGlassRenderer.DrawTitleWithThemeDot(g, padding + 16, padding + 14, "本地工程目录 (穿透门户)", Color.FromArgb(0, 220, 160), "classic360");

                // 标题栏按钮图标
                int titleBtnX = padding + winW;
                // Title icons are right-aligned from titleBtnX = 404, the card's right edge,
                // stepping 24 px leftward: 14 px icons at x = 378, 354, 330, 306 and 282, all at y
                // = 37.
                VectorIconRenderer.DrawCollapseArrow(g, titleBtnX - 26, padding + 13, 14, false, false, false);
                VectorIconRenderer.DrawHamburgerMenu(g, titleBtnX - 50, padding + 13, 14, false, false);
                VectorIconRenderer.DrawPlusIcon(g, titleBtnX - 74, padding + 13, 14, false, false);
                VectorIconRenderer.DrawPadlockIcon(g, titleBtnX - 98, padding + 13, 14, false, false, false);
                VectorIconRenderer.DrawViewModeIcon(g, titleBtnX - 122, padding + 13, 14, false, false, false);

                // With padding 24 the bar starts at y = 66 and is 32 px tall, so its bottom rule
                // is drawn at y = 98.
                int navY = padding + 42;
                Rectangle navRect = new Rectangle(padding, navY, winW, 32);
                using (SolidBrush navBrush = new SolidBrush(Color.FromArgb(22, 255, 255, 255)))
                {
                    g.FillRectangle(navBrush, navRect);
                }
                using (Pen navLinePen = new Pen(Color.FromArgb(30, 255, 255, 255), 1.0f))
                {
                    g.DrawLine(navLinePen, padding, navY + 32, padding + winW, navY + 32);
                }

                // 矢量向后按钮与向上按钮
                Pen arrowPen = new Pen(Color.White, 1.5f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                // The using block takes over disposal of arrowPen, so the pen is released once the
                // four navigation glyphs are drawn.
                using (var ap = arrowPen)
                {
                    // Back arrow: a shaft from x 40 to 48 at y 82, with two 3 px barbs meeting at
                    // its left tip.
                    g.DrawLine(ap, padding + 16, navY + 16, padding + 24, navY + 16);
                    g.DrawLine(ap, padding + 16, navY + 16, padding + 19, navY + 12);
                    g.DrawLine(ap, padding + 16, navY + 16, padding + 19, navY + 20);

                    // Up arrow: a vertical shaft from y 86 up to 78 at x 64, with barbs meeting at
                    // the top point.
                    g.DrawLine(ap, padding + 40, navY + 20, padding + 40, navY + 12);
                    g.DrawLine(ap, padding + 40, navY + 12, padding + 37, navY + 15);
                    g.DrawLine(ap, padding + 40, navY + 12, padding + 43, navY + 15);

                    // 刷新
                    g.DrawArc(ap, padding + 56, navY + 11, 10, 10, 45f, 270f);
                    // The arc starts at 45° and sweeps 270° clockwise, leaving a 90° gap on the
                    // right side; this short diagonal at the upper end serves as the refresh
                    // arrowhead.
                    g.DrawLine(ap, padding + 63, navY + 11, padding + 66, navY + 14);

                    // Right-aligned glyph: a 7 px box at x 380..387, y 80..87, with a diagonal out
                    // of its top-right corner and two strokes forming a corner at (390,77).
                    g.DrawRectangle(ap, padding + winW - 24, navY + 14, 7, 7);
                    g.DrawLine(ap, padding + winW - 19, navY + 16, padding + winW - 14, navY + 11);
                    g.DrawLine(ap, padding + winW - 17, navY + 11, padding + winW - 14, navY + 11);
                    g.DrawLine(ap, padding + winW - 14, navY + 11, padding + winW - 14, navY + 14);
                }

                // Windows 面包屑路径
                using (Font crumbFont = ZenithFontManager.Create(8.5f, FontStyle.Regular))
                using (SolidBrush crumbArrowBrush = new SolidBrush(Color.FromArgb(40, 0, 220, 160)))
                using (SolidBrush crumbTextBrush = new SolidBrush(Color.FromArgb(0, 220, 160)))
                using (SolidBrush sepBrush = new SolidBrush(Color.FromArgb(190, 205, 220)))
                using (SolidBrush symbolBrush = new SolidBrush(Color.FromArgb(100, 120, 145)))
                {
                    // Breadcrumb positions are fixed advances, not measured text widths: x = 100
                    // first segment, 134 chevron, 146 second segment, 226 chevron, 238 last
                    // segment. Changing any label or the font size needs these steps retuned or
                    // the text will overlap.
                    int curX = padding + 76;
                    g.DrawString("桌面", crumbFont, sepBrush, curX, navY + 8);
                    curX += 34;
                    g.DrawString("›", crumbFont, symbolBrush, curX, navY + 7);
                    curX += 12;
                    g.DrawString("ProjectZenith", crumbFont, sepBrush, curX, navY + 8);
                    curX += 80;
                    g.DrawString("›", crumbFont, symbolBrush, curX, navY + 7);
                    curX += 12;
                    // The highlight box is filled before the last segment's text so the text lands
                    // on top; the -3 offset gives a small left margin, and its 34 px width suits
                    // only this short label.
                    g.FillRectangle(crumbArrowBrush, curX - 3, navY + 5, 34, 22);
                    g.DrawString("src", crumbFont, crumbTextBrush, curX, navY + 8);
                }

                // Each row is an object array: index 0 is the display name, 2 is the right-hand
                // label, and 3 must be a bool folder flag, which the loop unboxes with a cast that
                // throws if the value is not a bool. The loop reads indexes 0, 2 and 3.
                object[][] files = new object[][]
                {
                    new object[] { "VelteRix.Prototype", "<DIR>", "文件夹", true },
                    new object[] { "Native", "<DIR>", "文件夹", true },
                    new object[] { "FileSystem", "<DIR>", "文件夹", true },
                    new object[] { "UI", "<DIR>", "文件夹", true },
                    new object[] { "Program.cs", ".CS", "8.2 KB", false },
                    new object[] { "WorkspaceManager.cs", ".CS", "12.4 KB", false },
                    new object[] { "ProjectZenith.sln", ".SLN", "2.1 KB", false },
                    new object[] { "README.md", ".MD", "5.6 KB", false }
                };

                using (Font rowFont = ZenithFontManager.Create(9.0f, FontStyle.Regular))
                using (Font sizeFont = ZenithFontManager.Create(8.0f, FontStyle.Regular))
                using (SolidBrush sizeBrush = new SolidBrush(Color.FromArgb(135, 155, 175)))
                using (StringFormat rightFmt = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center })
                {
                    // Rows start at y = 104 and are spaced 36 px with a 34 px height, leaving a 2
                    // px gap; the eighth row (i = 7) spans 356..390, well inside the card's bottom
                    // at 484.
                    int headerY = navY + 38;

                    for (int i = 0; i < files.Length; i++)
                    {
                        int rowY = headerY + i * 36;
                        Rectangle rowRect = new Rectangle(padding + 8, rowY, winW - 16, 34);

                        // Row 0 gets a filled selection box with an outline and row 1 gets the
                        // hover capsule. Both are drawn before the icon and text so those stay
                        // readable on top.
                        if (i == 0)
                        {
                            using (SolidBrush selBrush = new SolidBrush(Color.FromArgb(45, 0, 220, 160)))
                            using (Pen selPen = new Pen(Color.FromArgb(180, 0, 220, 160), 1.2f))
                            {
                                g.FillRectangle(selBrush, rowRect);
                                g.DrawRectangle(selPen, rowRect);
                            }
                        }
                        else if (i == 1)
                        {
                            ZenithGlassRenderer.DrawItemHoverCapsule(g, rowRect);
                        }

                        // Folders and files share the same 18 px icon slot at x = 40, so switching
                        // the flag changes only the glyph, not the layout.
                        if ((bool)files[i][3])
                        {
                            VectorIconRenderer.DrawFolderIcon(g, padding + 16, rowY + 8, 18);
                        }
                        else
                        {
                            VectorIconRenderer.DrawDocumentIcon(g, padding + 16, rowY + 8, 18);
                        }

                        // The name is drawn left-aligned at x = 64; the label goes into a 76 px
                        // box from x = 316 to 392, right-aligned and vertically centred by
                        // rightFmt.
                        g.DrawString(files[i][0].ToString(), rowFont, Brushes.White, new PointF(padding + 40, rowY + 7));
                        g.DrawString(files[i][2].ToString(), sizeFont, sizeBrush, new RectangleF(padding + winW - 88, rowY + 7, 76, 20), rightFmt);
                    }

                    // The 4x60 scroll thumb at x = 398, y = 110 is fixed and does not depend on
                    // the number of rows.
                    using (SolidBrush scrollBrush = new SolidBrush(Color.FromArgb(100, 255, 255, 255)))
                    {
                        g.FillRectangle(scrollBrush, padding + winW - 6, navY + 44, 4, 60);
                    }
                }

                // Saving happens inside the using blocks, while the bitmap is still alive.
                bmp.Save(outputPath, ImageFormat.Png);
                Console.WriteLine("Saved Folder Portal Preview: " + outputPath);
            }
        }

        /// <summary>
        /// Captures a live settings window. The window, backed by a new WorkspaceManager, is shown
        /// at (50,50), the message queue is pumped, the thread sleeps 400 ms and the queue is
        /// pumped again, then the form is drawn into a bitmap the size of the window. Unlike the
        /// tab variants, it does not call LoadConfig first.
        /// </summary>
        private static void GenerateSettingsCenterPreview(string outputPath)
        {
            using (var ws = new WorkspaceManager())
            using (var form = new VelteRix.Prototype.UI.SettingsCenterWindow(ws))
            {
                // Manual start position is what makes the Location assignment take effect;
                // otherwise the form would be placed by the system.
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(50, 50);
                form.Show();
                // The DoEvents, sleep, DoEvents sequence lets pending layout and paint messages
                // run before capture. Messages queued during the sleep are handled by the second
                // DoEvents.
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(400);
                System.Windows.Forms.Application.DoEvents();

                // The bitmap uses the form's outer Width and Height, and DrawToBitmap renders the
                // whole form into that full rectangle.
                using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    // Close runs before the using blocks dispose the form and workspace; the log
                    // line follows once the file is written.
                    form.Close();
                    Console.WriteLine("Saved Settings Center Preview: " + outputPath);
                }
            }
        }

        /// <summary>
        /// Same capture sequence as the plain settings preview, but loads the hotkey configuration
        /// before building the window and calls SwitchTab before Show, so the window opens on that
        /// tab. The accepted range of tabIndex is whatever SwitchTab allows; the index is only
        /// passed through and printed.
        /// </summary>
        private static void GenerateSettingsTabPreview(string outputPath, int tabIndex)
        {
            PrireNorHotKeyManager.LoadConfig();
            using (var ws = new WorkspaceManager())
            using (var form = new VelteRix.Prototype.UI.SettingsCenterWindow(ws))
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(50, 50);
                form.SwitchTab(tabIndex);
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(400);
                System.Windows.Forms.Application.DoEvents();

                using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    form.Close();
                    Console.WriteLine($"Saved Settings Tab {tabIndex} Preview: " + outputPath);
                }
            }
        }

        /// <summary>
        /// Identical to the tab preview with the index fixed at 4, differing only in its log
        /// message.
        /// </summary>
        private static void GenerateSettingsShortcutsPreview(string outputPath)
        {
            PrireNorHotKeyManager.LoadConfig();

            using (var ws = new WorkspaceManager())
            using (var form = new VelteRix.Prototype.UI.SettingsCenterWindow(ws))
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(50, 50);
                form.SwitchTab(4);
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(400);
                System.Windows.Forms.Application.DoEvents();

                using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    form.Close();
                    Console.WriteLine("Saved Settings Shortcuts Preview: " + outputPath);
                }
            }
        }

        /// <summary>
        /// The settings window is built but never shown; it only supplies the three callbacks
        /// handed to QuickActionsWindow, the third wrapping a call with null, null and false. Using
        /// blocks dispose in reverse order (the quick-actions form first, then settings, then the
        /// workspace), so the callback targets outlive the form that holds them.
        /// </summary>
        private static void GenerateQuickActionsPreview(string outputPath)
        {
            PrireNorHotKeyManager.LoadConfig();

            using (var ws = new WorkspaceManager())
            using (var settings = new VelteRix.Prototype.UI.SettingsCenterWindow(ws))
            using (var form = new VelteRix.Prototype.UI.QuickActionsWindow(
                settings.BuildQuickKeyWorkspace,
                settings.OpenCustomLaunchEditor,
                () => settings.OpenWebsiteLaunchEditor(null, null, false),
                null))
            {
                // Same show, pump, sleep and pump sequence as the settings captures before
                // DrawToBitmap.
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(50, 50);
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(400);
                System.Windows.Forms.Application.DoEvents();

                using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    form.Close();
                    Console.WriteLine("Saved Quick Actions Preview: " + outputPath);
                }
            }
        }

        /// <summary>
        /// Builds the picker with the arguments 3, a no-op callback, null and 0, with no workspace
        /// or config load. It waits 500 ms instead of 400 before capture.
        /// </summary>
        private static void GenerateQuickKeyPickerPreview(string outputPath)
        {
            using (var form = new VelteRix.Prototype.UI.QuickKeyPickerWindow(3, (path, name, type, args) => { }, null, 0))
            {
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(50, 50);
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(500);
                System.Windows.Forms.Application.DoEvents();

                using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    form.Close();
                    Console.WriteLine("Saved Quick Key Picker Preview: " + outputPath);
                }
            }
        }

        /// <summary>
        /// Prepares a sample item with EnableCdp set and port 9222 so the editor opens with those
        /// fields filled. The editor is given a no-op eight-argument callback, false and null.
        /// </summary>
        private static void GenerateWebsiteCdpEditorPreview(string outputPath)
        {
            var item = new QuickKeyItem
            {
                DisplayName = "抖音直播中控台 · 旗舰店",
                WebsiteUrl = "https://buyin.jinritemai.com/dashboard/live/control",
                EnableCdp = true,
                CdpPort = 9222,
                BrowserProfile = "Profile 11"
            };

            using (var form = new VelteRix.Prototype.UI.WebsiteLaunchEditorWindow(item, (b, n, p, u, i, cdp, port, dir) => { }, false, null))
            {
                // Same fixed placement and pump, 500 ms sleep and pump sequence before capture.
                form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                form.Location = new System.Drawing.Point(50, 50);
                form.Show();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(500);
                System.Windows.Forms.Application.DoEvents();

                using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    form.Close();
                    Console.WriteLine("Saved Website CDP Editor Preview: " + outputPath);
                }
            }
        }

        private static void GenerateTodoCountdownPreview(string outputPath)
        {
            var config = new global::VelteRix.Prototype.Storage.TileConfig
            {
                Title = "🐱 天才猫桌面",
                Type = global::VelteRix.Prototype.Storage.TileType.TodoBox,
                Width = 400,
                Height = 520,
                ThemeColorHex = "#00DCA0",
                OpacityPercent = 15,
                BlurBackground = true,
                ActiveTodoTag = "⏳ 倒数纪念"
            };

            // 1. 倒数纪念日
            var anniv1 = new global::VelteRix.Prototype.Storage.TileCustomItem
            {
                // The target is 40 days ahead at 14:38, repeats yearly with a 3-day reminder lead,
                // and has two of its three steps marked complete.
                Title = "妈妈生日",
                ItemType = global::VelteRix.Prototype.Storage.TodoItemType.Anniversary,
                TargetDate = DateTime.Today.AddDays(40).AddHours(14).AddMinutes(38),
                IsAnniversaryRepeatYearly = true,
                ReminderLeadDays = 3
            };
            anniv1.Steps.Add(new global::VelteRix.Prototype.Storage.TodoStepItem { Title = "订购双层祝寿水果蛋糕", IsCompleted = true });
            anniv1.Steps.Add(new global::VelteRix.Prototype.Storage.TodoStepItem { Title = "挑选鲜花康乃馨礼盒", IsCompleted = true });
            anniv1.Steps.Add(new global::VelteRix.Prototype.Storage.TodoStepItem { Title = "预定晚间特色家庭餐厅包厢", IsCompleted = false });
            config.Items.Add(anniv1);

            // 2. 倒数计时日
            var anniv2 = new global::VelteRix.Prototype.Storage.TileCustomItem
            {
                // February 6 of next year is always in the future: from 37 days ahead when run on
                // December 31 to 402 days ahead when run on January 1 of a leap year.
                Title = "春节除夕过年倒计时",
                ItemType = global::VelteRix.Prototype.Storage.TodoItemType.Countdown,
                TargetDate = new DateTime(DateTime.Today.Year + 1, 2, 6),
                ReminderLeadDays = 7,
                Notes = "提前购置腊味年货、春联福字，给父母备新年大红包"
            };
            config.Items.Add(anniv2);

            // 3. 今日纪念日 (周年)
            var anniv3 = new global::VelteRix.Prototype.Storage.TileCustomItem
            {
                // The target is today at midnight, so this item's date coincides with the run
                // date.
                Title = "★ 天才猫灵动桌面 2.0 发布盛典",
                ItemType = global::VelteRix.Prototype.Storage.TodoItemType.Anniversary,
                TargetDate = DateTime.Today
            };
            config.Items.Add(anniv3);

            // 4. 正在进行的日子
            var anniv4 = new global::VelteRix.Prototype.Storage.TileCustomItem
            {
                // A countdown item whose target lies 1000 days in the past.
                Title = "相识相恋纪念日",
                ItemType = global::VelteRix.Prototype.Storage.TodoItemType.Countdown,
                TargetDate = DateTime.Today.AddDays(-1000)
            };
            config.Items.Add(anniv4);

            // The tile gets an empty-rectangle provider, no-op callbacks and IntPtr.Zero. The
            // content bitmap is disposed only after the composite canvas, since using blocks
            // unwind in reverse.
            using (var tileWin = new VelteRix.Prototype.UI.TileWindow(config, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero))
            using (var contentBmp = tileWin.RenderToBitmap())
            {
                // The canvas adds 24 px to every side of the configured tile size, and the content
                // is drawn at that offset.
                int padding = 24;
                using (var finalBmp = new Bitmap(config.Width + padding * 2, config.Height + padding * 2, PixelFormat.Format32bppPArgb))
                using (var g = Graphics.FromImage(finalBmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // A dark 45° gradient with a faint glow ellipse placed under the tile gives
                    // contrast for the translucent tile at 15 % opacity.
                    using (var bgBrush = new LinearGradientBrush(new Rectangle(0, 0, finalBmp.Width, finalBmp.Height), Color.FromArgb(20, 32, 55), Color.FromArgb(80, 40, 65), 45f))
                    {
                        g.FillRectangle(bgBrush, 0, 0, finalBmp.Width, finalBmp.Height);
                    }
                    using (var orbBrush = new SolidBrush(Color.FromArgb(40, 0, 220, 160)))
                    {
                        g.FillEllipse(orbBrush, 50, 50, 300, 300);
                    }
                    // The content is drawn at its own size without scaling, so anything wider or
                    // taller than the configured tile plus padding is cut off at the canvas edge.
                    g.DrawImage(contentBmp, padding, padding);
                    finalBmp.Save(outputPath, ImageFormat.Png);
                    Console.WriteLine("Saved Todo Countdown Preview: " + outputPath);
                }
            }
        }

        private static void GenerateTodoHomePreview(string outputPath)
        {
            var config = new global::VelteRix.Prototype.Storage.TileConfig
            {
                Title = "🐱 天才猫桌面",
                Type = global::VelteRix.Prototype.Storage.TileType.TodoBox,
                Width = 360,
                Height = 430,
                ThemeColorHex = "#2563EB",
                SkinStyle = "softui",
                OpacityPercent = 92,
                BlurBackground = true,
                ActiveTodoTag = "主页",
                HasDesktopAssistantHome = true
            };
            // The two items carry different tags and the second is marked completed, so the home
            // view has one open and one done entry to show.
            config.Items.Add(new global::VelteRix.Prototype.Storage.TileCustomItem { Title = "整理本周直播计划", Tag = "今日要事" });
            config.Items.Add(new global::VelteRix.Prototype.Storage.TileCustomItem { Title = "复盘昨日数据", Tag = "工作", IsCompleted = true });

            using (var tileWin = new VelteRix.Prototype.UI.TileWindow(config, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero))
            using (var contentBmp = tileWin.RenderToBitmap())
            {
                int padding = 24;
                using (var finalBmp = new Bitmap(config.Width + padding * 2, config.Height + padding * 2, PixelFormat.Format32bppPArgb))
                using (var g = Graphics.FromImage(finalBmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    // A pale gradient and a white glow replace the dark backdrop because this tile
                    // uses the lighter skin.
                    using (var bgBrush = new LinearGradientBrush(new Rectangle(0, 0, finalBmp.Width, finalBmp.Height), Color.FromArgb(231, 239, 248), Color.FromArgb(198, 215, 234), 45f))
                    {
                        g.FillRectangle(bgBrush, 0, 0, finalBmp.Width, finalBmp.Height);
                    }
                    using (var orbBrush = new SolidBrush(Color.FromArgb(95, 255, 255, 255)))
                    {
                        g.FillEllipse(orbBrush, 80, 140, 320, 220);
                    }
                    
                    // The shadow is a rounded rectangle the size of the tile, radius 12, shifted 6
                    // px down; it is filled before the tile is drawn, so mainly its lower edge
                    // shows beneath the content.
                    using (var shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(padding, padding + 6, config.Width, config.Height), 12))
                    using (var shadowBrush = new SolidBrush(Color.FromArgb(42, 80, 100, 125)))
                    {
                        g.FillPath(shadowBrush, shadowPath);
                    }

                    // Drawing after the shadow keeps the tile on top, with only the 6 px offset of
                    // the shadow visible below it.
                    g.DrawImage(contentBmp, padding, padding);
                    finalBmp.Save(outputPath, ImageFormat.Png);
                    Console.WriteLine("Saved Todo Home Preview: " + outputPath);
                }
            }
        }
    }
}
