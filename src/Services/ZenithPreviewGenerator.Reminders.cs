/*
 * Builds sample to-do, anniversary and reminder data and saves PNG previews of the tile, event
 * editor, time dialogs and reminder card. It also holds small painting helpers (info cards,
 * keycaps, a checkbox, a progress ring and line-art icons) that draw straight onto a caller's
 * Graphics using the class's rounded-panel routines. The window previews share one sequence:
 * create the form, set a manual position of (50,50), show it, pump the message queue with
 * DoEvents, capture the form with DrawToBitmap and save it as PNG. The tile preview uses
 * RenderToBitmap instead. The reminder card is composed entirely in memory. Each generator reports
 * the saved path on the console.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Windows.Forms;
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    public static partial class ZenithPreviewGenerator
    {
        /// <summary>
        /// Draws a glass panel with a centered title and subtitle, then a 2x2 grid of category
        /// tiles. For example, with rect.Width 200, the column step is (200-30)/2 = 85 and each
        /// tile is (200-36)/2 = 82 wide, which leaves a 3 px gap between columns. Rows are 39 apart
        /// and tiles are 30 tall, so the gap between rows is 9 px.
        /// </summary>
        private static void DrawCategoryCard(Graphics g, Rectangle rect, Font body, Font small, StringFormat center, Color accent, Color ink, Color muted, Color blue)
        {
            DrawLightGlassPanel(g, rect, Color.FromArgb(160, 255, 255, 255), Color.FromArgb(175, 255, 255, 255), 12, false);
            g.DrawString("图标分类", body, new SolidBrush(ink), new Rectangle(rect.X + 13, rect.Y + 10, rect.Width - 26, 20), center);
            g.DrawString("按类型快速筛选", small, new SolidBrush(muted), new Rectangle(rect.X + 13, rect.Y + 31, rect.Width - 26, 16), center);
            (string Name, string Key, Color Color)[] items =
            {
                ("文档", "file", blue),
                ("程序", "app", accent),
                ("图片", "image", Color.FromArgb(204, 143, 91)),
                ("文件夹", "folder", Color.FromArgb(111, 126, 181))
            };
            for (int i = 0; i < items.Length; i++)
            {
                // Maps index 0..3 to (col,row) = (0,0), (1,0), (0,1), (1,1), filling left to right
                // and then top to bottom.
                int col = i % 2;
                int row = i / 2;
                Rectangle miniRect = new Rectangle(rect.X + 13 + col * ((rect.Width - 30) / 2), rect.Y + 56 + row * 39, (rect.Width - 36) / 2, 30);
                DrawLightGlassPanel(g, miniRect, Color.FromArgb(74, 235, 242, 243), Color.FromArgb(100, 255, 255, 255), 7, false);
                // A 16 px icon offset by 7 inside a 30 px tile has 7 px above and below, so it
                // sits vertically centered. The label starts at X+29, just right of the icon.
                DrawWorkspaceIcon(g, new Rectangle(miniRect.X + 8, miniRect.Y + 7, 16, 16), items[i].Key, items[i].Color, false);
                g.DrawString(items[i].Name, small, new SolidBrush(muted), new Rectangle(miniRect.X + 29, miniRect.Y + 1, miniRect.Width - 32, miniRect.Height - 2), center);
            }
        }

        /// <summary>
        /// Draws a glass panel with a title and subtitle, then one row of four 28 px tiles at y+61.
        /// The step between columns is (rect.Width-28)/4, so a width of 200 gives 43. The loop
        /// count comes from names, and keys and colors are read with the same index, so all three
        /// arrays must have at least as many entries as names.
        /// </summary>
        private static void DrawPinnedCard(Graphics g, Rectangle rect, Font body, Font small, StringFormat center, Color accent, Color ink, Color muted, Color blue)
        {
            DrawLightGlassPanel(g, rect, Color.FromArgb(160, 255, 255, 255), Color.FromArgb(175, 255, 255, 255), 12, false);
            g.DrawString("固定项", body, new SolidBrush(ink), new Rectangle(rect.X + 13, rect.Y + 10, rect.Width - 26, 20), center);
            g.DrawString("常用图标快捷入口", small, new SolidBrush(muted), new Rectangle(rect.X + 13, rect.Y + 31, rect.Width - 26, 16), center);
            string[] names = { "应用", "目录", "文件", "自定义" };
            string[] keys = { "app", "folder", "file", "star" };
            Color[] colors = { blue, accent, Color.FromArgb(204, 143, 91), Color.FromArgb(132, 108, 172) };
            for (int i = 0; i < names.Length; i++)
            {
                int col = i % 4;
                Rectangle itemRect = new Rectangle(rect.X + 13 + col * ((rect.Width - 28) / 4), rect.Y + 61, 28, 28);
                // Each tile is tinted with its own item color at alpha 92 rather than a shared
                // gray.
                DrawLightGlassPanel(g, itemRect, Color.FromArgb(92, colors[i].R, colors[i].G, colors[i].B), Color.FromArgb(105, 255, 255, 255), 8, false);
                DrawWorkspaceIcon(g, new Rectangle(itemRect.X + 6, itemRect.Y + 6, 16, 16), keys[i], colors[i], false);
                // The label box is 42 px wide and starts 7 px left of the 28 px tile (7+28+7 =
                // 42), so the text centers under the tile 4 px below it.
                g.DrawString(names[i], small, new SolidBrush(muted), new Rectangle(itemRect.X - 7, itemRect.Bottom + 4, 42, 14), center);
            }
        }

        /// <summary>
        /// Fills a translucent rounded key shape, outlines it with the same 6 px radius, then
        /// centers the text both ways. The fill comes first so the outline is not painted over.
        /// </summary>
        private static void DrawKeycap(Graphics g, Rectangle rect, string text, Font font, Color color)
        {
            using SolidBrush fill = new SolidBrush(Color.FromArgb(110, 231, 240, 242));
            using Pen pen = new Pen(Color.FromArgb(145, 255, 255, 255), 1f);
            FillRoundedRect(g, fill, rect, 6);
            DrawRoundedRect(g, pen, rect, 6);
            using SolidBrush textBrush = new SolidBrush(color);
            using StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(text, font, textBrush, rect, format);
        }

        /// <summary>
        /// Uses a 3 px rounded path for both the fill and the border. A checked box gets a strong
        /// accent fill and border, while an unchecked one only gets a faint gray fill and border.
        /// </summary>
        private static void DrawCheckbox(Graphics g, Rectangle rect, bool checkedState, Color accent)
        {
            using GraphicsPath path = GetRoundRectPath(rect, 3);
            using SolidBrush fill = new SolidBrush(checkedState ? Color.FromArgb(210, accent) : Color.FromArgb(40, 120, 145, 157));
            using Pen pen = new Pen(checkedState ? accent : Color.FromArgb(150, 136, 157, 163), 1f);
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
            if (checkedState)
            {
                using Pen check = new Pen(Color.White, 1.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                // The tick uses fixed pixel offsets (3,7)→(6,10)→(11,4) from the corner, so it
                // fits a box of about 14 px and does not scale with rect.
                g.DrawLine(check, rect.X + 3, rect.Y + 7, rect.X + 6, rect.Y + 10);
                g.DrawLine(check, rect.X + 6, rect.Y + 10, rect.X + 11, rect.Y + 4);
            }
        }

        /// <summary>
        /// Draws a faint full-circle track at alpha 54, then the progress arc over it. The arc
        /// starts at -90° (twelve o'clock) and sweeps clockwise 360·progress degrees, so progress
        /// 0.25 gives a 90° arc ending at three o'clock.
        /// </summary>
        private static void DrawStatusRing(Graphics g, Point center, int radius, float progress, Color color, string label, Font font, Color ink)
        {
            using Pen track = new Pen(Color.FromArgb(54, color), 4f);
            using Pen progressPen = new Pen(color, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(track, center.X - radius, center.Y - radius, radius * 2, radius * 2, -90, 360);
            g.DrawArc(progressPen, center.X - radius, center.Y - radius, radius * 2, radius * 2, -90, 360f * progress);
            using SolidBrush text = new SolidBrush(ink);
            using StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            // The label sits in a 14 px band centered on the ring, inset 2 px from each side of
            // the diameter.
            g.DrawString(label, font, text, new Rectangle(center.X - radius + 2, center.Y - 7, radius * 2 - 4, 14), format);
        }

        /// <summary>
        /// Chooses a line drawing by matching key against fixed strings, and any unmatched key gets
        /// the default circle. Pen width is Max(1.2, rect.Width/11), so a 16 px rect gives about
        /// 1.45. Several shapes use fixed offsets from the center (home spans ±7 px, search a 9 px
        /// circle), so they are sized for rects of about 16 px. Other shapes follow the rect edges.
        /// </summary>
        private static void DrawWorkspaceIcon(Graphics g, Rectangle rect, string key, Color color, bool active)
        {
            // active only changes the stroke alpha, 255 versus 235. The shape itself is the same
            // either way.
            Color strokeColor = active ? Color.FromArgb(255, color) : Color.FromArgb(235, color);
            using Pen pen = new Pen(strokeColor, Math.Max(1.2f, rect.Width / 11f));
            // Round caps and joins soften the ends and corners of the short strokes that make up
            // every shape.
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            // The center is kept in floats so odd widths center on half pixels instead of being
            // truncated.
            float cx = rect.X + rect.Width / 2f;
            float cy = rect.Y + rect.Height / 2f;
            switch (key)
            {
                case "home":
                    g.DrawLine(pen, cx - 7, cy, cx, cy - 6);
                    g.DrawLine(pen, cx, cy - 6, cx + 7, cy);
                    g.DrawLine(pen, cx - 5, cy - 1, cx - 5, cy + 7);
                    g.DrawLine(pen, cx + 5, cy - 1, cx + 5, cy + 7);
                    g.DrawLine(pen, cx - 5, cy + 7, cx + 5, cy + 7);
                    break;
                case "search":
                    g.DrawEllipse(pen, cx - 6, cy - 6, 9, 9);
                    g.DrawLine(pen, cx + 2, cy + 2, cx + 7, cy + 7);
                    break;
                case "folder":
                // "folder" and "folders" share the same tabbed outline: the tab rises to Y+3
                // between X+7 and X+9.
                case "folders":
                    g.DrawLine(pen, rect.X + 2, rect.Y + 6, rect.X + 7, rect.Y + 6);
                    g.DrawLine(pen, rect.X + 7, rect.Y + 6, rect.X + 9, rect.Y + 3);
                    g.DrawLine(pen, rect.X + 9, rect.Y + 3, rect.Right - 2, rect.Y + 3);
                    g.DrawLine(pen, rect.Right - 2, rect.Y + 3, rect.Right - 2, rect.Bottom - 4);
                    g.DrawLine(pen, rect.Right - 2, rect.Bottom - 4, rect.X + 2, rect.Bottom - 4);
                    g.DrawLine(pen, rect.X + 2, rect.Bottom - 4, rect.X + 2, rect.Y + 6);
                    break;
                case "mapped":
                    g.DrawRectangle(pen, rect.X + 2, rect.Y + 4, rect.Width - 4, rect.Height - 7);
                    g.DrawLine(pen, rect.X + 4, rect.Y + 8, rect.Right - 4, rect.Y + 8);
                    g.DrawLine(pen, cx, rect.Y + 10, cx, rect.Bottom - 4);
                    break;
                case "box":
                    g.DrawRectangle(pen, rect.X + 3, rect.Y + 4, rect.Width - 6, rect.Height - 7);
                    g.DrawLine(pen, rect.X + 3, cy - 1, rect.Right - 3, cy - 1);
                    g.DrawLine(pen, cx, cy - 1, cx, rect.Bottom - 3);
                    break;
                case "file":
                    g.DrawRectangle(pen, rect.X + 4, rect.Y + 2, rect.Width - 7, rect.Height - 4);
                    g.DrawLine(pen, rect.X + 7, rect.Y + 7, rect.Right - 6, rect.Y + 7);
                    g.DrawLine(pen, rect.X + 7, rect.Y + 11, rect.Right - 6, rect.Y + 11);
                    break;
                case "app":
                    g.DrawRectangle(pen, rect.X + 3, rect.Y + 3, rect.Width - 6, rect.Height - 6);
                    g.DrawEllipse(pen, cx - 2, cy - 2, 4, 4);
                    break;
                case "image":
                    g.DrawRectangle(pen, rect.X + 2, rect.Y + 3, rect.Width - 4, rect.Height - 6);
                    g.DrawEllipse(pen, rect.X + 5, rect.Y + 6, 3, 3);
                    g.DrawLine(pen, rect.X + 4, rect.Bottom - 5, cx, cy);
                    g.DrawLine(pen, cx, cy, rect.Right - 4, rect.Bottom - 5);
                    break;
                case "plus":
                    g.DrawLine(pen, cx - 6, cy, cx + 6, cy);
                    g.DrawLine(pen, cx, cy - 6, cx, cy + 6);
                    break;
                case "star":
                    // Builds a 10-point star. Vertices alternate between an outer radius of
                    // 0.42·width and an inner radius of 0.18·width, 36° apart, starting at the top
                    // (-90°). For a 16 px rect that is 6.72 px and 2.88 px.
                    PointF[] points = new PointF[10];
                    for (int i = 0; i < 10; i++)
                    {
                        double angle = -Math.PI / 2 + i * Math.PI / 5;
                        float radius2 = i % 2 == 0 ? rect.Width * 0.42f : rect.Width * 0.18f;
                        points[i] = new PointF(cx + (float)Math.Cos(angle) * radius2, cy + (float)Math.Sin(angle) * radius2);
                    }
                    g.DrawPolygon(pen, points);
                    break;
                case "bell":
                    // The bell body is the top half of an ellipse (from 180°, sweeping 180°). A
                    // rim line sits just below the center, with a small clapper ellipse at the
                    // bottom edge.
                    g.DrawArc(pen, rect.X + 3, rect.Y + 3, rect.Width - 6, rect.Height - 5, 180, 180);
                    g.DrawLine(pen, rect.X + 3, cy + 2, rect.Right - 3, cy + 2);
                    g.DrawEllipse(pen, cx - 2, rect.Bottom - 3, 4, 3);
                    break;
                case "settings":
                    g.DrawEllipse(pen, cx - 5, cy - 5, 10, 10);
                    g.DrawEllipse(pen, cx - 1, cy - 1, 2, 2);
                    // Adds four tick marks at 0°, 90°, 180° and 270°, running from radius 6 to 8
                    // just outside the 10 px ring.
                    for (int i = 0; i < 4; i++)
                    {
                        double angle = i * Math.PI / 2;
                        g.DrawLine(pen, cx + (float)Math.Cos(angle) * 6, cy + (float)Math.Sin(angle) * 6, cx + (float)Math.Cos(angle) * 8, cy + (float)Math.Sin(angle) * 8);
                    }
                    break;
                case "check":
                    g.DrawLine(pen, rect.X + 3, cy, cx - 1, rect.Bottom - 4);
                    g.DrawLine(pen, cx - 1, rect.Bottom - 4, rect.Right - 3, rect.Y + 4);
                    break;
                case "more":
                    // "more" fills three 2 px dots with a brush in the stroke color, 4 px apart,
                    // instead of stroking with the pen.
                    using (SolidBrush dot = new SolidBrush(strokeColor))
                    {
                        g.FillEllipse(dot, cx - 5, cy - 1, 2, 2);
                        g.FillEllipse(dot, cx - 1, cy - 1, 2, 2);
                        g.FillEllipse(dot, cx + 3, cy - 1, 2, 2);
                    }
                    break;
                default:
                    g.DrawEllipse(pen, rect.X + 3, rect.Y + 3, rect.Width - 6, rect.Height - 6);
                    break;
            }
        }

        private static string GetPreviewChineseWeekday(DateTime date)
        {
            string[] weekdays = { "星期日", "星期一", "星期二", "星期三", "星期四", "星期五", "星期六" };
            // DayOfWeek counts Sunday as 0, which is why the array starts with Sunday.
            return weekdays[(int)date.DayOfWeek];
        }

        private static void GenerateTodoReminderSecondsPreview(string outputPath)
        {
            TileConfig config = new TileConfig
            {
                Title = "天才猫桌面",
                Type = TileType.TodoBox,
                Width = 360,
                Height = 430,
                ActiveTodoTag = "全部",
                TodoViewMode = "list",
                BlurBackground = false
            };

            // Both reminder times are relative to DateTime.Now (one hour ahead, and two days three
            // hours ahead), so the countdown text in the image changes on every run.
            config.Items.Add(new TileCustomItem
            {
                Title = "CCC",
                ItemType = TodoItemType.Normal,
                ReminderEnabled = true,
                ReminderTime = DateTime.Now.AddHours(1),
                Tag = "今日要事"
            });

            config.Items.Add(new TileCustomItem
            {
                Title = "CCCA",
                ItemType = TodoItemType.Normal,
                ReminderEnabled = true,
                ReminderTime = DateTime.Now.AddDays(2).AddHours(3),
                Tag = "今日要事"
            });

            // The window gets an empty rectangle provider, no-op callbacks and a zero handle. It
            // is never shown, and RenderToBitmap produces the image directly.
            using (TileWindow window = new TileWindow(
                config,
                () => Array.Empty<Rectangle>(),
                () => { },
                () => { },
                (_) => { },
                IntPtr.Zero))
            {
                using (Bitmap bmp = window.RenderToBitmap())
                {
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    Console.WriteLine("Saved Todo Reminder Seconds Preview: " + outputPath);
                }
            }
        }

        /// <summary>
        /// Writes three PNGs. The default new-event editor goes to outputPath. An anniversary-type
        /// editor and an editor loaded with a sample item go to fixed file names in the same
        /// directory.
        /// </summary>
        private static void GenerateEventEditorPreview(string outputPath)
        {
            using (PrireNorEventEditorWindow win = new PrireNorEventEditorWindow(null, (_) => { }))
            {
                // Manual start position makes the form honor the Location set next, instead of a
                // system-chosen position.
                win.StartPosition = FormStartPosition.Manual;
                win.Location = new Point(50, 50);
                win.Show();
                // Pumping messages, waiting 200 ms and pumping again gives the shown form a chance
                // to handle pending layout and paint messages before it is captured.
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(200);
                System.Windows.Forms.Application.DoEvents();

                // The bitmap is sized to the form's full Width and Height, so the capture includes
                // the whole window area that DrawToBitmap renders.
                using (Bitmap bmp = new Bitmap(win.Width, win.Height))
                {
                    win.DrawToBitmap(bmp, new Rectangle(0, 0, win.Width, win.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                // The form is closed before the using block disposes it.
                win.Close();
            }

            string annPath = Path.Combine(Path.GetDirectoryName(outputPath)!, "preview_event_editor_anniversary.png");
            using (PrireNorEventEditorWindow annWin = new PrireNorEventEditorWindow(null, (_) => { }, null, TodoItemType.Anniversary))
            {
                annWin.StartPosition = FormStartPosition.Manual;
                annWin.Location = new Point(50, 50);
                annWin.Show();
                // This variant pumps messages only once, with no pause, before capturing.
                System.Windows.Forms.Application.DoEvents();
                using (Bitmap bmp = new Bitmap(annWin.Width, annWin.Height))
                {
                    annWin.DrawToBitmap(bmp, new Rectangle(0, 0, annWin.Width, annWin.Height));
                    bmp.Save(annPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                annWin.Close();
            }

            // The anniversary target is today's midnight plus 39 days and 05:39:28. It repeats
            // yearly with a 3-day reminder lead, and its steps show two of three completed.
            TileCustomItem sampleItem = new TileCustomItem
            {
                Title = "妈妈生日宴策划与安排",
                ItemType = TodoItemType.Anniversary,
                IsAnniversaryRepeatYearly = true,
                TargetDate = DateTime.Today.AddDays(39).AddHours(5).AddMinutes(39).AddSeconds(28),
                ReminderLeadDays = 3,
                Tag = "倒数"
            };
            sampleItem.Steps.Add(new TodoStepItem { Title = "预订双层鲜奶祝寿大蛋糕", IsCompleted = true });
            sampleItem.Steps.Add(new TodoStepItem { Title = "挑选特级粉色康乃馨手提花篮", IsCompleted = true });
            sampleItem.Steps.Add(new TodoStepItem { Title = "预定特色花园景观中餐厅大包厢", IsCompleted = false });

            string stepsPath = Path.Combine(Path.GetDirectoryName(outputPath)!, "preview_event_editor_steps.png");
            // Passing sampleItem as the first argument opens the editor on an existing item. The
            // other two editors pass null.
            using (PrireNorEventEditorWindow stepsWin = new PrireNorEventEditorWindow(sampleItem, (_) => { }))
            {
                stepsWin.StartPosition = FormStartPosition.Manual;
                stepsWin.Location = new Point(50, 50);
                stepsWin.Show();
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(200);
                System.Windows.Forms.Application.DoEvents();

                using (Bitmap bmp = new Bitmap(stepsWin.Width, stepsWin.Height))
                {
                    stepsWin.DrawToBitmap(bmp, new Rectangle(0, 0, stepsWin.Width, stepsWin.Height));
                    bmp.Save(stepsPath, System.Drawing.Imaging.ImageFormat.Png);
                }
                stepsWin.Close();
                Console.WriteLine("Saved Event Editor Previews: " + outputPath + " and " + stepsPath);
            }
        }

        private static void GenerateModernEventTimePreview(string outputPath)
        {
            DateTime sampleTarget = DateTime.Today.AddDays(2).AddHours(9).AddMinutes(0);
            using (ModernEventTimeDialog dialog = new ModernEventTimeDialog(sampleTarget, 1, TodoItemType.Normal))
            {
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(50, 50);
                dialog.Show();
                System.Windows.Forms.Application.DoEvents();
                // There is a single message pump with no pause. The dialog is closed inside the
                // bitmap block, after the save.
                using (Bitmap bmp = new Bitmap(dialog.Width, dialog.Height))
                {
                    dialog.DrawToBitmap(bmp, new Rectangle(0, 0, dialog.Width, dialog.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    dialog.Close();
                    Console.WriteLine("Saved Event Time Picker Preview: " + outputPath);
                }
            }
        }

        private static void GenerateTimePickerPreview(string outputPath)
        {
            // The sample time is built from DateTime.Now with seconds added, so the picker shows a
            // non-zero seconds value. The result differs on every run.
            DateTime sampleTarget = DateTime.Now.AddDays(2).AddHours(3).AddMinutes(15).AddSeconds(30);
            // The callback is a no-op, so nothing chosen in the dialog is applied anywhere.
            using (CustomTimePickerDialog dialog = new CustomTimePickerDialog(sampleTarget, 1, (_, __) => { }, "⏰ 设置具体时间 (精确到秒)"))
            {
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.Location = new Point(50, 50);
                dialog.Show();
                System.Windows.Forms.Application.DoEvents();
                // The pause here is 300 ms, longer than the 200 ms the editor previews use.
                System.Threading.Thread.Sleep(300);
                System.Windows.Forms.Application.DoEvents();

                using (Bitmap bmp = new Bitmap(dialog.Width, dialog.Height))
                {
                    dialog.DrawToBitmap(bmp, new Rectangle(0, 0, dialog.Width, dialog.Height));
                    bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                    dialog.Close();
                    Console.WriteLine("Saved Time Picker Preview: " + outputPath);
                }
            }
        }
        /// <summary>
        /// Composes the card preview without any window. It paints a gradient backdrop and a
        /// translucent ellipse, then an offset shadow. The card content is rendered by
        /// PrireNorReminderCard.RenderCardContent into its own bitmap, which is then drawn over the
        /// shadow.
        /// </summary>
        private static void GenerateReminderCardPreview(string outputPath)
        {
            TileCustomItem item = new TileCustomItem
            {
                Title = "🔔 支持自然语言识别时间，如“下午3点开会”",
                ItemType = TodoItemType.Normal,
                ReminderTime = DateTime.Today.AddHours(15),
                Tag = "日程提醒",
                PriorityColor = "#00DCA0"
            };
            // One done and one open step give the card a partly completed step list.
            item.Steps.Add(new TodoStepItem { Title = "准备投影仪与投屏", IsCompleted = true });
            item.Steps.Add(new TodoStepItem { Title = "打印会议纪要与阶段计划", IsCompleted = false });

            // The canvas is the card plus 24 px on every side: 430+48 = 478 by 224+48 = 272.
            int padding = 24;
            int cardWidth = 430;
            int cardHeight = 224;
            using Bitmap composite = new Bitmap(cardWidth + padding * 2, cardHeight + padding * 2, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using Graphics g = Graphics.FromImage(composite);
            // These settings affect only the backdrop and shadow drawn on g. The card content is
            // drawn through its own Graphics.
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            // 1. 绘制桌面背景模拟 (Wallpaper simulation)
            using (LinearGradientBrush bgBrush = new LinearGradientBrush(
                new Rectangle(0, 0, composite.Width, composite.Height),
                Color.FromArgb(90, 160, 230), // Vibrant cool sky blue
                Color.FromArgb(200, 220, 245), // Light airy blue
                65f))
            {
                // The gradient runs at 65°, from a stronger blue to a pale blue, across the whole
                // canvas.
                g.FillRectangle(bgBrush, 0, 0, composite.Width, composite.Height);
            }
            // Simulate some window background objects
            using (SolidBrush objBrush = new SolidBrush(Color.FromArgb(70, 255, 255, 255)))
            {
                // The translucent ellipse gives the glass card something to sit over, so the
                // backdrop is not a flat gradient.
                g.FillEllipse(objBrush, 180, 20, 280, 140);
            }

            // 2. 绘制卡片阴影 (Glass Drop Shadow)
            using (GraphicsPath shadowPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(padding + 2, padding + 6, cardWidth, cardHeight), 16))
            using (SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(80, 0, 0, 0)))
            {
                // The shadow uses the card's rectangle and 16 px radius, shifted 2 px right and 6
                // px down. It is painted before the card, so only its lower and right fringe stays
                // visible.
                g.FillPath(shadowBrush, shadowPath);
            }

            // 3. 绘制卡片本身
            using (Bitmap cardBitmap = new Bitmap(cardWidth, cardHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                // The card gets its own 32-bit ARGB bitmap, so areas the renderer leaves
                // transparent let the backdrop show through when the card is composited.
                using (Graphics cardGraphics = Graphics.FromImage(cardBitmap))
                using (Bitmap catBmp = PrireNorIconBuilder.BuildCatBitmap(40))
                {
                    // The cat bitmap is built at 40 and is disposed together with cardGraphics
                    // once rendering ends. The 45f value and the eight false flags are passed
                    // through unchanged to the renderer.
                    PrireNorReminderCard.RenderCardContent(cardGraphics, cardWidth, cardHeight, item, catBmp, 45f, false, false, false, false, false, false, false, false);
                }

                // The card is placed at (padding, padding), exactly over the unshifted shadow
                // rectangle.
                g.DrawImage(cardBitmap, padding, padding);
            }

            // Only the composite is saved, since the card bitmap has already been disposed.
            composite.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
            Console.WriteLine("Saved Reminder Card Preview: " + outputPath);
        }
    }
}
