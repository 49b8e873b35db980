/*
 * Builds the paint, hover, click and settings handlers for several settings-center pages, and
 * wires them onto controls that are passed in already created. Card painters draw translucent
 * rounded glass shapes, icon chips, badges and measured text straight onto panels during Paint.
 * The wallpaper page creates option rows from tuples and binds each one to a LiveWallpaperSettings
 * property through getter and setter lambdas. Every change goes through LiveWallpaperService, and
 * LayoutWallpaperPage then decides which rows are visible, how tall the canvas is and where it is
 * scrolled. The clipboard handlers write ClipSettings fields and save after each change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 设置中心窗口
/// </summary>
public partial class SettingsCenterWindow : Form
{
    /// <summary>
    /// Gives a panel a feature-card look. The card has a glass background, a 44px icon chip at
    /// (16,16), a bold title to the right of the chip, an optional pill badge after the title and a
    /// two-line description below it.
    /// </summary>
    private static void AttachFeatureCard(DoubleBufferedPanel card, string title, string badge, string description, Color badgeColor, Action<Graphics, Rectangle> drawCustomIcon, int cardW)
    {
        // One hover flag per card, captured by the paint and mouse closures below. They share it,
        // so changing it and calling Invalidate repaints the card with brighter fill and border
        // alphas.
        bool isHovered = false;

        card.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, card.Width - 1, card.Height - 1), 10);
            using (var brush = new SolidBrush(Color.FromArgb(isHovered ? 28 : 18, 255, 255, 255)))
            {
                g.FillPath(brush, path);
            }
            using var pen = new Pen(Color.FromArgb(isHovered ? 60 : 22, 255, 255, 255), 1f);
            g.DrawPath(pen, path);

            // The chip's right edge is 60, so the title starts at x = 72. Everything else on the
            // card is placed relative to the chip and the title.
            var chipRect = new Rectangle(16, 16, 44, 44);
            using var iconPath = ZenithGlassRenderer.CreateRoundedPath(chipRect, 12);
            using (var chipFill = new LinearGradientBrush(chipRect, Color.FromArgb(35, badgeColor.R, badgeColor.G, badgeColor.B), Color.FromArgb(15, 255, 255, 255), LinearGradientMode.ForwardDiagonal))
            {
                g.FillPath(chipFill, iconPath);
            }
            using var chipPen = new Pen(Color.FromArgb(70, badgeColor.R, badgeColor.G, badgeColor.B), 1.2f);
            g.DrawPath(chipPen, iconPath);
            drawCustomIcon(g, chipRect);

            const TextFormatFlags measureFlags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            using var titleFont = ZenithFontManager.Create(10.5f, FontStyle.Bold);
            int titleX = chipRect.Right + 12;
            int firstLineY = chipRect.Y + 1;
            // The title is measured with no size limit, so its width can place the badge right
            // after it.
            var titleSize = PromoText.MeasureText(g, title, titleFont, Size.Empty, measureFlags);
            PromoText.DrawText(g, title, titleFont, new Point(titleX, firstLineY), Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.NoClipping | TextFormatFlags.NoPadding);

            if (!string.IsNullOrWhiteSpace(badge))
            {
                using var badgeFont = ZenithFontManager.Create(7.5f, FontStyle.Bold);
                var badgeTextSize = PromoText.MeasureText(g, badge, badgeFont, Size.Empty, measureFlags);
                // The badge is 18px tall and centred on the title line. For example, a 20px-tall
                // title gives y = firstLineY + 1, and a 12px badge text gives a 26px-wide pill
                // that starts 8px past the title's right edge.
                var badgeRect = new Rectangle(titleX + titleSize.Width + 8, firstLineY + (titleSize.Height - 18) / 2, badgeTextSize.Width + 14, 18);
                using var badgePath = ZenithGlassRenderer.CreateRoundedPath(badgeRect, 9);
                using (var badgeFill = new SolidBrush(Color.FromArgb(38, badgeColor.R, badgeColor.G, badgeColor.B)))
                {
                    g.FillPath(badgeFill, badgePath);
                }
                using var badgePen = new Pen(Color.FromArgb(80, badgeColor.R, badgeColor.G, badgeColor.B), 1f);
                g.DrawPath(badgePen, badgePath);
                PromoText.DrawText(g, badge, badgeFont, badgeRect, GeniusDraw.Mix(badgeColor, Color.White, 0.35f), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }

            using var subFont = ZenithFontManager.Create(8.5f, FontStyle.Regular);
            // A single CJK glyph is measured to get the height of one line. Adding 3px of leading
            // and doubling it makes the description box exactly two lines tall.
            var lineSize = PromoText.MeasureText(g, "国", subFont, Size.Empty, measureFlags);
            int lineHeight = lineSize.Height + 3;
            // The width comes from cardW, not from card.Width, and leaves a 16px right margin.
            // With cardW = 300, the box is 300 - 72 - 16 = 212px wide. WordBreak wraps the text,
            // and EndEllipsis cuts off anything past the second line with an ellipsis.
            var descRect = new Rectangle(titleX, firstLineY + titleSize.Height + 8, cardW - titleX - 16, lineHeight * 2);
            PromoText.DrawText(g, description, subFont, descRect, Color.FromArgb(165, 182, 206), TextFormatFlags.Left | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        };

        card.MouseEnter += (_, __) => { isHovered = true; card.Invalidate(); };
        card.MouseLeave += (_, __) => { isHovered = false; card.Invalidate(); };
        // Sets the flag again whenever the pointer moves over the card while the flag is clear,
        // and invalidates only on that change. Ordinary moves therefore cause no repaints.
        card.MouseMove += (_, __) => { if (!isHovered) { isHovered = true; card.Invalidate(); } };
    }

    /// <summary>
    /// Only the OnClick member of the tuple is used here, and every click on the control calls it.
    /// </summary>
    private static void AttachNavAction(Control card, (string Title, string Badge, Color BadgeColor, Color TintColor, Action OnClick) item)
    {
        card.Click += (s, e) => item.OnClick();
    }

    /// <summary>
    /// Paints the three About cards. It also ties the lifetime of the two payment images to the
    /// page, because the sponsor painter reads them on every repaint.
    /// </summary>
    private static void WireAboutPage(Control page, DoubleBufferedPanel hero, DoubleBufferedPanel sponsor, DoubleBufferedPanel contact, Image? wechatImg, Image? alipayImg)
    {
        const TextFormatFlags lineFlags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        const TextFormatFlags centerFlags = lineFlags | TextFormatFlags.HorizontalCenter;

        hero.Paint += (s, e) =>
        {
            var g = e.Graphics;
            PaintAboutCard(g, new Rectangle(0, 0, hero.Width - 1, hero.Height - 1));
            var iconRect = new Rectangle(18, 18, 64, 64);
            using (var iconPath = ZenithGlassRenderer.CreateRoundedPath(iconRect, 16))
            using (var iconBg = new SolidBrush(Color.FromArgb(18, 255, 255, 255)))
            {
                g.FillPath(iconBg, iconPath);
            }
            // The cat bitmap is built at 104px on every paint and drawn scaled down into a 52x52
            // area inset 6px in the 64px chip. Any failure is swallowed, so the chip is left
            // without the cat image.
            try
            {
                using var cat = PrireNorIconBuilder.BuildCatBitmap(104);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(cat, new Rectangle(iconRect.X + 6, iconRect.Y + 6, 52, 52));
            }
            catch
            {
            }

            using var nameFont = ZenithFontManager.Create(15f, FontStyle.Bold);
            using var versionFont = ZenithFontManager.Create(8.5f, FontStyle.Bold);
            using var sloganFont = ZenithFontManager.Create(9f, FontStyle.Regular);
            var nameSize = PromoText.MeasureText(g, "天才猫桌面", nameFont, Size.Empty, lineFlags);
            PromoText.DrawText(g, "天才猫桌面", nameFont, new Rectangle(98, 22, nameSize.Width + 4, 30), Color.White, lineFlags);

            var accent = GeniusSkins.AccentColor;
            string version = "v2.0.0";
            var versionSize = PromoText.MeasureText(g, version, versionFont, Size.Empty, lineFlags);
            // The version pill starts 10px after the measured app name and is padded 16px wider
            // than the version text. This keeps it next to the name whatever font metrics apply.
            var versionRect = new Rectangle(98 + nameSize.Width + 10, 27, versionSize.Width + 16, 20);
            using (var versionPath = ZenithGlassRenderer.CreateRoundedPath(versionRect, 10))
            using (var versionBg = new SolidBrush(Color.FromArgb(46, accent)))
            {
                g.FillPath(versionBg, versionPath);
            }
            PromoText.DrawText(g, version, versionFont, versionRect, GeniusDraw.Mix(accent, Color.White, 0.45f), centerFlags);
            PromoText.DrawText(g, "桌面整理 · 快捷直达 · 桌面小组件 · 桌面宠物", sloganFont, new Rectangle(98, 56, 380, 20), AboutMuted, lineFlags);
        };

        // The images are disposed only when the page is disposed. The sponsor card is drawn using
        // them, so they must stay alive as long as the page exists.
        page.Disposed += (s, e) =>
        {
            wechatImg?.Dispose();
            alipayImg?.Dispose();
        };

        sponsor.Paint += (s, e) =>
        {
            var g = e.Graphics;
            PaintAboutCard(g, new Rectangle(0, 0, sponsor.Width - 1, sponsor.Height - 1));
            using var titleFont = ZenithFontManager.Create(11f, FontStyle.Bold);
            using var bodyFont = ZenithFontManager.Create(9f, FontStyle.Regular);
            using var labelFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
            using var hintFont = ZenithFontManager.Create(8.5f, FontStyle.Regular);

            GeniusIcons.Draw(g, "heart", new RectangleF(20f, 20f, 16f, 16f), Color.FromArgb(244, 114, 150), 1.6f);
            PromoText.DrawText(g, "支持作者", titleFont, new Rectangle(44, 16, 200, 24), Color.White, lineFlags);
            PromoText.DrawText(g, "天才猫桌面免费使用。觉得好用的话，可以请作者喝杯咖啡，支持它继续更新。", bodyFont, new Rectangle(20, 44, 612, 20), AboutMuted, lineFlags);

            // Two 196px boxes are placed 244px apart starting at x = 106, so the first spans
            // 106–302 and the second 350–546, with a 48px gap between them.
            int left = 106;
            int top = 80;
            var codes = new (Image? Image, Color Color, string Title, string Hint)[]
            {
                (wechatImg, Color.FromArgb(7, 193, 96), "微信赞赏", "打开微信 · 扫一扫"),
                (alipayImg, Color.FromArgb(22, 119, 255), "支付宝", "打开支付宝 · 扫一扫"),
            };
            for (int i = 0; i < codes.Length; i++)
            {
                var code = codes[i];
                var box = new Rectangle(left + i * 244, top, 196, 196);
                using (var boxPath = ZenithGlassRenderer.CreateRoundedPath(box, 16))
                {
                    using (var boxFill = new SolidBrush(Color.White))
                    {
                        g.FillPath(boxFill, boxPath);
                    }
                    using (var boxPen = new Pen(Color.FromArgb(150, code.Color), 2f))
                    {
                        g.DrawPath(boxPen, boxPath);
                    }
                }

                // Insetting by 14px on each side leaves a 168x168 image area inside the white box.
                var imageRect = Rectangle.Inflate(box, -14, -14);
                if (code.Image != null)
                {
                    // The interpolation mode is saved and restored around the scaled draw, so
                    // later drawing on this Graphics is not affected by the high-quality setting.
                    var oldMode = g.InterpolationMode;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(code.Image, imageRect);
                    g.InterpolationMode = oldMode;
                    g.PixelOffsetMode = PixelOffsetMode.Default;
                }
                else
                {
                    PromoText.DrawText(g, "二维码加载失败", hintFont, imageRect, Color.Gray, centerFlags);
                }

                var labelSize = PromoText.MeasureText(g, code.Title, labelFont, Size.Empty, lineFlags);
                // The dot (8px) plus a 6px gap plus the label width is centred as one group. For a
                // 60px label, labelX = box.X + (196 - 74) / 2 = box.X + 61.
                int labelX = box.X + (box.Width - (labelSize.Width + 14)) / 2;
                using (var dot = new SolidBrush(code.Color))
                {
                    // The dot's centre is at Bottom + 22. This lines up with the vertical centre
                    // of the 20px label box that starts at Bottom + 12.
                    g.FillEllipse(dot, labelX, box.Bottom + 18, 8, 8);
                }
                PromoText.DrawText(g, code.Title, labelFont, new Rectangle(labelX + 14, box.Bottom + 12, labelSize.Width + 4, 20), Color.White, lineFlags);
                PromoText.DrawText(g, code.Hint, hintFont, new Rectangle(box.X, box.Bottom + 34, box.Width, 18), AboutMuted, centerFlags);
            }
        };

        contact.Paint += (s, e) =>
            PaintAboutCard(e.Graphics, new Rectangle(0, 0, contact.Width - 1, contact.Height - 1));
    }

    /// <summary>
    /// Returns three closures over the given controls. The first moves the canvas up and down ten
    /// times, forcing a synchronous repaint of the page after each move. The other two draw the
    /// whole window and the row into the given bitmaps.
    /// </summary>
    private (Action Scroll, Action CaptureWindow, Action CaptureRow) CreateRenderProbes(Panel page, Control? canvas, SettingsRowControl rowCtl, Bitmap bmpAll, Bitmap bmpRow)
    {
        Action scroll = () =>
        {
            if (canvas == null) return;
            for (int i = 0; i < 10; i++)
            {
                // Even passes shift the canvas to -56 and odd passes reset it to 0. The last pass
                // is i = 9, so the canvas ends back at Top = 0.
                canvas.Top = -(i % 2 == 0 ? 56 : 0);
                page.Update();
            }
        };
        Action captureWindow = () => DrawToBitmap(bmpAll, new Rectangle(0, 0, Width, Height));
        Action captureRow = () => rowCtl.DrawToBitmap(bmpRow, new Rectangle(0, 0, bmpRow.Width, bmpRow.Height));
        return (scroll, captureWindow, captureRow);
    }

    /// <summary>
    /// Builds the wallpaper option rows, keeps them in sync with LiveWallpaperService, and adds
    /// wheel scrolling for the canvas. It returns an action that resyncs the page with the current
    /// settings from outside.
    /// </summary>
    private Action WireWallpaperPage(
        LiveWallpaperSettings ws,
        Panel panel,
        Panel canvas,
        SettingsCardGroup group1,
        SettingsCardGroup group2,
        WallpaperGalleryControl gallery,
        SettingsRowControl rowOn,
        ZenithToggleSwitch swOn,
        int cardWidth,
        Color btnBg,
        (string Key, string Title, string Desc, string[] Names, double[] Values) speedOption,
        (string Key, string Title, string Desc, string[] Names, double[] Values) intensityOption,
        (string Key, string Title, string Desc, string[] Names, double[] Values) fpsOption,
        (string Key, string Title, string Desc, string[] Names, double[] Values) scaleOption,
        (string Key, string Title, string Desc, string[] Names, double[] Values) monitorOption,
        (string Key, string Title, string Desc) coveredOption,
        (string Key, string Title, string Desc) batteryOption)
    {
        // Rows are recorded in creation order with their option key. LayoutWallpaperPage uses the
        // key to choose which rows to show and stacks them in this order.
        var optionRows = new List<(string Key, SettingsRowControl Row)>();
        // The current scroll offset shared by the wheel handler and Relayout. LayoutWallpaperPage
        // clamps it after every layout.
        int scrollY = 0;

        SettingsRowControl AddRow(string key, string title, string desc, Control ctl)
        {
            var row = new SettingsRowControl(title, desc, ctl, true) { Width = cardWidth - 8 };
            group2.Controls.Add(row);
            optionRows.Add((key, row));
            return row;
        }

        void AddCycle(string key, string title, string desc, string[] names, double[] values, Func<double> get, Action<double> set)
        {
            // Finds the option value closest to the live setting, so a stored value that is not in
            // the list still maps to a button label. With values {0.5, 1, 2} and a setting of 1.2,
            // index 1 is chosen. Ties go to the lower index because the comparison is strict.
            int CurrentIndex()
            {
                int best = 0;
                for (int i = 1; i < values.Length; i++)
                {
                    if (Math.Abs(values[i] - get()) < Math.Abs(values[best] - get()))
                    {
                        best = i;
                    }
                }
                return best;
            }

            var btn = CreateStyledButton(names[CurrentIndex()], btnBg, Color.White, new Point(0, 0), 106, 28, null);
            btn.Click += (s, e) =>
            {
                // Moves to the next value after the nearest one and wraps at the end. From index 2
                // of 3, the next index is (2 + 1) % 3 = 0.
                int next = (CurrentIndex() + 1) % values.Length;
                set(values[next]);
                btn.Text = names[next];
                // The setting is written before ApplySettings is called, so the service sees the
                // new value.
                LiveWallpaperService.ApplySettings();
            };
            AddRow(key, title, desc, btn);
        }

        void AddToggle(string key, string title, string desc, Func<bool> get, Action<bool> set)
        {
            var sw = new ZenithToggleSwitch { Checked = get() };
            sw.CheckedChanged += (s, e) =>
            {
                set(sw.Checked);
                LiveWallpaperService.ApplySettings();
            };
            AddRow(key, title, desc, sw);
        }

        AddCycle(speedOption.Key, speedOption.Title, speedOption.Desc, speedOption.Names, speedOption.Values, () => ws.Speed, v => ws.Speed = v);
        AddCycle(intensityOption.Key, intensityOption.Title, intensityOption.Desc, intensityOption.Names, intensityOption.Values, () => ws.Intensity, v => ws.Intensity = v);
        // The chosen value is cast to int for Fps, so a fractional option such as 29.9 is stored
        // as 29.
        AddCycle(fpsOption.Key, fpsOption.Title, fpsOption.Desc, fpsOption.Names, fpsOption.Values, () => ws.Fps, v => ws.Fps = (int)v);
        AddCycle(scaleOption.Key, scaleOption.Title, scaleOption.Desc, scaleOption.Names, scaleOption.Values, () => ws.RenderScale, v => ws.RenderScale = v);
        // Monitor mode is treated as a number: "primary" reads as 0 and any other string reads as
        // 1. Writing a value above 0.5 stores "all", otherwise "primary". This only works if the
        // option values sit on either side of 0.5.
        AddCycle(monitorOption.Key, monitorOption.Title, monitorOption.Desc, monitorOption.Names, monitorOption.Values, () => ws.MultiMonitor == "primary" ? 0d : 1d, v => ws.MultiMonitor = v > 0.5 ? "all" : "primary");
        AddToggle(coveredOption.Key, coveredOption.Title, coveredOption.Desc, () => ws.PauseWhenCovered, v => ws.PauseWhenCovered = v);
        AddToggle(batteryOption.Key, batteryOption.Title, batteryOption.Desc, () => ws.PauseOnBattery, v => ws.PauseOnBattery = v);

        // Re-runs the layout with the saved scroll offset, keeps the clamped result, and refreshes
        // the status subtitle. The visible rows depend on the current wallpaper.
        void Relayout()
        {
            scrollY = LayoutWallpaperPage(panel, canvas, group1, group2, gallery, optionRows, scrollY);
            rowOn.Subtitle = WallpaperStatusText(ws);
        }

        swOn.CheckedChanged += (s, e) =>
        {
            LiveWallpaperService.SetEnabled(swOn.Checked);
            gallery.Invalidate();
            Relayout();
        };

        // BeginInvoke runs the subtitle update on the thread that owns rowOn. The catch swallows
        // errors such as a row whose handle has already gone after the IsDisposed check.
        Action onStatus = () =>
        {
            if (rowOn.IsDisposed) return;
            try
            {
                rowOn.BeginInvoke(new Action(() => rowOn.Subtitle = WallpaperStatusText(ws)));
            }
            catch
            {
            }
        };
        LiveWallpaperService.StatusChanged += onStatus;
        // StatusChanged is a static event. Removing the handler when the panel is disposed stops
        // the service from keeping this page's controls alive and posting to disposed rows.
        panel.Disposed += (s, e) => LiveWallpaperService.StatusChanged -= onStatus;

        MouseEventHandler onWheel = (s, e) =>
        {
            // Marking the wheel as handled keeps the message from also scrolling a parent control.
            if (e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
            int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            // Each wheel notch moves 56px. For example, with a 900px canvas in a 600px client,
            // maxScroll is 300, so scrolling down from 280 goes to 336 and is clamped to 300.
            scrollY = Math.Clamp(scrollY + (e.Delta > 0 ? -56 : 56), 0, maxScroll);
            canvas.Top = -scrollY;
        };

        // Hooks the handler recursively onto every control present at call time. It runs after all
        // option rows exist, so wheeling over any of them scrolls the page.
        void HookWheel(Control c)
        {
            c.MouseWheel += onWheel;
            foreach (Control child in c.Controls)
            {
                HookWheel(child);
            }
        }
        HookWheel(panel);

        panel.VisibleChanged += (s, e) =>
        {
            if (!panel.Visible) return;
            // Switches the toggle only when it differs from the stored state. Setting it raises
            // CheckedChanged, which calls SetEnabled with the value already stored and relays out
            // the page.
            if (swOn.Checked != ws.Enabled)
            {
                swOn.Checked = ws.Enabled;
            }
            Relayout();
        };

        Relayout();

        return () =>
        {
            if (swOn.Checked != ws.Enabled)
            {
                swOn.Checked = ws.Enabled;
            }
            Relayout();
        };
    }

    // 「使用天才猫壁纸」那一行的说明：没开时教怎么用，开着时写正在用的壁纸和运行状况
    private static string WallpaperStatusText(LiveWallpaperSettings ws)
    {
        if (!ws.Enabled)
        {
            return "点下面任意一张就会换上；动态壁纸放在桌面图标下面播放，全屏游戏、视频时自动暂停";
        }
        var current = LiveWallpaperService.Current();
        return $"正在用：{current?.Name}（{LiveWallpaperService.Status}）。关掉后还原原来的系统壁纸";
    }

    // 画廊量高、只显示当前壁纸用得上的选项行，再定画布高度；返回夹到新范围里的滚动位置
    private static int LayoutWallpaperPage(Panel panel, Panel canvas, SettingsCardGroup group1, SettingsCardGroup group2,
        WallpaperGalleryControl gallery, List<(string Key, SettingsRowControl Row)> optionRows, int scrollY)
    {
        // The gallery is measured first because group1's height, and then group2's position, both
        // depend on its bottom edge.
        gallery.Height = gallery.MeasureHeight(gallery.Width);
        group1.Height = gallery.Bottom + 10;
        var current = LiveWallpaperService.Current();
        string[] options = current?.Options ?? Array.Empty<string>();
        // Option rows show only when there is a current wallpaper whose Kind is not "image". A row
        // shows when its key is "*" or appears in the wallpaper's Options list.
        bool hasOptions = current != null && current.Kind != "image";
        int y = 28;
        SettingsRowControl? last = null;
        foreach (var (key, row) in optionRows)
        {
            bool visible = hasOptions && (key == "*" || Array.IndexOf(options, key) >= 0);
            row.Visible = visible;
            if (visible)
            {
                row.Location = new Point(4, y);
                row.ShowDivider = true;
                last = row;
                y += 48;
            }
        }
        // Only the last visible row loses its divider, so the group has no line under its bottom
        // row.
        if (last != null)
        {
            last.ShowDivider = false;
        }
        group2.Visible = hasOptions;
        group2.Location = new Point(0, group1.Bottom + 8);
        group2.Height = y + 4;
        // With no options, the hidden group2 does not count, and the canvas ends 8px below group1.
        canvas.Height = (hasOptions ? group2.Bottom : group1.Bottom) + 8;
        int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
        // The saved offset is clamped to the new range, because hiding rows can make the canvas
        // shorter than the old scroll position allowed.
        scrollY = Math.Clamp(scrollY, 0, maxScroll);
        canvas.Top = -scrollY;
        return scrollY;
    }

    private static void WireClipboardHandlers(
        ClipSettings s,
        ZenithToggleSwitch swEnabled,
        Button btnLayout,
        int[] retentionOpts,
        Button btnRetention,
        int[] maxItemsOpts,
        Button btnMaxItems,
        ZenithToggleSwitch swText,
        ZenithToggleSwitch swImages,
        ZenithToggleSwitch swFiles,
        ZenithToggleSwitch swRich,
        ZenithToggleSwitch swOcr,
        ZenithToggleSwitch swPlain)
    {
        // The enabled switch goes through ClipboardHistoryService.SetEnabled. The other controls
        // write fields on s and then call SaveSettings.
        swEnabled.CheckedChanged += (_, _) => ClipboardHistoryService.SetEnabled(swEnabled.Checked);

        btnLayout.Click += (_, _) =>
        {
            // Layout flips between "list" and "shelf". Any value other than "list" becomes "list".
            s.Layout = s.Layout == "list" ? "shelf" : "list";
            ClipboardHistoryService.SaveSettings();
            btnLayout.Text = s.Layout == "list" ? "鼠标旁列表" : "底部卡片架";
        };

        btnRetention.Click += (_, _) =>
        {
            // If the current value is not in the list, IndexOf returns -1 and (−1 + 1) % n picks
            // the first option. Otherwise it moves to the next option and wraps around.
            int index = Array.IndexOf(retentionOpts, s.RetentionDays);
            int days = retentionOpts[(index + 1) % retentionOpts.Length];
            s.RetentionDays = days;
            ClipboardHistoryService.SaveSettings();
            btnRetention.Text = FormatRetention(days);
        };

        btnMaxItems.Click += (_, _) =>
        {
            // Uses the same cycling rule as retention: a count not in the list moves to the first
            // option, and the last option wraps back to the first.
            int index = Array.IndexOf(maxItemsOpts, s.MaxItems);
            int count = maxItemsOpts[(index + 1) % maxItemsOpts.Length];
            s.MaxItems = count;
            ClipboardHistoryService.SaveSettings();
            btnMaxItems.Text = $"{count} 条";
        };

        swText.CheckedChanged += (_, _) => { s.RecordText = swText.Checked; ClipboardHistoryService.SaveSettings(); };
        swImages.CheckedChanged += (_, _) => { s.RecordImages = swImages.Checked; ClipboardHistoryService.SaveSettings(); };
        swFiles.CheckedChanged += (_, _) => { s.RecordFiles = swFiles.Checked; ClipboardHistoryService.SaveSettings(); };
        swRich.CheckedChanged += (_, _) => { s.KeepRichText = swRich.Checked; ClipboardHistoryService.SaveSettings(); };
        swOcr.CheckedChanged += (_, _) => { s.OcrIndex = swOcr.Checked; ClipboardHistoryService.SaveSettings(); };
        swPlain.CheckedChanged += (_, _) => { s.PlainTextByDefault = swPlain.Checked; ClipboardHistoryService.SaveSettings(); };
    }
}
