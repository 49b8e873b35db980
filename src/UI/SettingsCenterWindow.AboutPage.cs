/*
 * Builds two pages of the settings window and the owner-drawn helpers they share. The tools page
 * places five fixed-size slot cards in a two-column grid; each card gets its own icon-drawing
 * lambda and buttons that call into other features. The about page stacks a hero banner, a pair of
 * sponsor QR cards, a row of contact chips and a footer, moving a running y offset down after each
 * section. Hover and "copied" state live in locals captured by event lambdas, so every control
 * keeps its own state and shows changes by calling Invalidate. CreateStyledButton supplies the
 * self-painted button used in the hero banner.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    /// <summary>
    /// 为卡片添加悬停高亮效果
    /// </summary>
    private static void SetupSlotCardHover(Panel card, params Control[] children)
    {
        // One flag is captured by every handler below, so the card and all of its children share a
        // single hover state, and the one Paint handler reads it.
        var isHovered = false;
        card.MouseEnter += (_, _) => { isHovered = true; card.Invalidate(); };
        card.MouseLeave += (_, _) => { isHovered = false; card.Invalidate(); };
        card.MouseMove += (_, e) =>
        {
            // The flag is recomputed from the pointer position, so it corrects itself if enter and
            // leave events arrive out of step. Invalidate runs only when the value changes, which
            // avoids a repaint on every mouse move.
            var shouldHover = card.ClientRectangle.Contains(e.Location);
            if (shouldHover != isHovered) { isHovered = shouldHover; card.Invalidate(); }
        };

        foreach (var child in children)
        {
            child.MouseEnter += (_, _) => { isHovered = true; card.Invalidate(); };
            child.MouseLeave += (_, _) => { isHovered = false; card.Invalidate(); };
            child.MouseMove += (_, e) =>
            {
                // e.Location is relative to the child, so both the point and the card's client
                // area are mapped to screen space before the test. For example, a child at (10,20)
                // inside the card and a point at (5,5) inside that child give a card-relative
                // (15,25), which lies inside the card.
                var relative = child.PointToScreen(e.Location);
                var shouldHover = card.RectangleToScreen(card.ClientRectangle).Contains(relative);
                if (shouldHover != isHovered) { isHovered = shouldHover; card.Invalidate(); }
            };
        }

        card.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A radius of 12 matches PaintAboutCard, so hovered cards and plain cards share one
            // shape.
            using var path = ZenithGlassRenderer.CreateRoundedPath(card.ClientRectangle, 12);
            if (isHovered)
            {
                // When hovered, the fill alpha rises from 16 to 24 and the faint 1px border is
                // replaced by a 1.5px accent border.
                using var hoverFill = new SolidBrush(Color.FromArgb(24, 255, 255, 255));
                e.Graphics.FillPath(hoverFill, path);
                // AccentStrong is read at paint time, so a skin change shows on the next repaint
                // without rebuilding the card.
                using var borderPen = new Pen(Color.FromArgb(GeniusSkins.AccentStrong.A, GeniusSkins.AccentStrong.R, GeniusSkins.AccentStrong.G, GeniusSkins.AccentStrong.B), 1.5f);
                e.Graphics.DrawPath(borderPen, path);
            }
            else
            {
                using var normalFill = new SolidBrush(Color.FromArgb(16, 255, 255, 255));
                e.Graphics.FillPath(normalFill, path);
                using var borderPen = new Pen(Color.FromArgb(24, 255, 255, 255), 1);
                e.Graphics.DrawPath(borderPen, path);
            }
        };
    }

    /// <summary>
    /// Builds the card through the two-argument overload and then moves it to loc.
    /// </summary>
    private Panel CreateCustomKeyCard(QuickKeyItem item, Action onRefresh, Point loc, int targetWidth = 720)
    {
        var card = CreateCustomKeyCard(item, onRefresh);
        card.Location = loc;
        return card;
    }
    private Panel CreateToolsPanel()
    {
        // AutoScroll stays off while the cards are added and is switched on once they are all
        // placed.
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        // Grid geometry: the second column starts at x = 320 + 12 = 332, and the rows start at y =
        // 4, 154 and 304.
        int cardW = 320, cardH = 138, gap = 12;

        // ① 猫爪快捷键（双列 Tile 布局）
        var quickCard = CreateSlotCard(
            "猫爪快捷键", "全局直达", Color.FromArgb(96, 165, 250),
            "Alt+1~9 秒开常用程序、切到已开的窗口；还能自定义热键、网页直达。",
            (g, box) =>
            {
                // If the cat bitmap cannot be built, a bolt glyph drawn as centred text fills the
                // same box, so the card still has an icon.
                try
                {
                    using var cat = PrireNorIconBuilder.BuildCatBitmap(34);
                    // The 34px image is centred in the box; for a box 56 wide the x offset is (56
                    // - 34) / 2 = 11.
                    g.DrawImage(cat, box.X + (box.Width - 34) / 2, box.Y + (box.Height - 34) / 2, 34, 34);
                }
                catch
                {
                    using var font = ZenithFontManager.Create(18, FontStyle.Bold);
                    using var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("⚡", font, Brushes.Cyan, box, fmt);
                }
            },
            [("打开直达中心", "bolt", Color.FromArgb(59, 130, 246), Color.White, () => OpenQuickActionsWindow())],
            new Point(0, 4));
        panel.Controls.Add(quickCard);

        // ② 空间管家
        var spaceCard = CreateSlotCard(
            "空间管家", "C 盘体检", Color.FromArgb(46, 204, 113),
            "看清 C 盘空间去哪了：安全清缓存、大文件夹搬到别的盘、系统瘦身。",
            (g, box) =>
            {
                // 硬盘图标
                int cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
                // The drive body is 32x24, centred on the icon box.
                var diskRect = new Rectangle(cx - 16, cy - 12, 32, 24);
                using (var path = ZenithGlassRenderer.CreateRoundedPath(diskRect, 4))
                using (var fill = new SolidBrush(Color.FromArgb(30, 48, 42)))
                {
                    g.FillPath(fill, path);
                    using var border = new Pen(Color.FromArgb(46, 204, 113), 1.5f);
                    g.DrawPath(border, path);
                    using var dot = new SolidBrush(Color.FromArgb(46, 204, 113));
                    // A 3px dot near the lower-right corner acts as the drive light. The arc below
                    // sweeps 300 degrees starting at 30, which leaves a 60-degree gap.
                    g.FillEllipse(dot, diskRect.Right - 7, diskRect.Bottom - 7, 3, 3);
                    // 旋转箭头（暗示扫描）
                    using var arcPen = new Pen(Color.FromArgb(100, 230, 160), 1.2f);
                    g.DrawArc(arcPen, diskRect.X + 5, diskRect.Y + 4, 16, 16, 30, 300);
                }
            },
            [("打开空间管家", "archive", Color.FromArgb(30, 48, 42), Color.FromArgb(140, 255, 180),
                () => NovaSpaceWindow.Open())],
            new Point(cardW + gap, 4));
        panel.Controls.Add(spaceCard);

        // ③ 桌面智能自洁
        var deskCard = CreateSlotCard(
            "桌面智能自洁", "秩序收纳", Color.FromArgb(165, 94, 234),
            "按文件类型自动归进收纳盒，也可以定时自动整理，随时一键撤销。",
            (g, box) =>
            {
                int cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
                using var pen = new Pen(Color.FromArgb(165, 94, 234), 2.5f);
                g.DrawLine(pen, cx - 12, cy + 12, cx + 8, cy - 8);
                using var star = new SolidBrush(Color.FromArgb(220, 180, 255));
                // Ten vertices alternate between outer and inner points to form a five-pointed
                // star at the upper-right end of the wand line.
                var pts = new PointF[]
                {
                    new(cx + 8, cy - 14), new(cx + 10, cy - 9), new(cx + 15, cy - 8), new(cx + 11, cy - 5),
                    new(cx + 12, cy), new(cx + 8, cy - 3), new(cx + 4, cy), new(cx + 5, cy - 5), new(cx + 1, cy - 8), new(cx + 6, cy - 9)
                };
                g.FillPolygon(star, pts);
                g.FillEllipse(star, cx - 8, cy - 6, 3, 3);
                g.FillEllipse(star, cx + 4, cy + 6, 2.5f, 2.5f);
            },
            [
                ("规则设置", "gear", Color.FromArgb(46, 53, 70), Color.White, () => SwitchTab(1)),
                ("一键整理", "sparkle", Color.FromArgb(42, 36, 62), Color.FromArgb(215, 185, 255), () => StartDesktopOrganize())
            ],
            new Point(0, 4 + cardH + gap));
        panel.Controls.Add(deskCard);

        // ④ 配置备份与迁移
        var backupCard = CreateSlotCard(
            "配置备份与迁移", "档案管理", Color.FromArgb(243, 156, 18),
            "快捷键和收纳盒布局导出成一个文件，换电脑后一键导入。",
            (g, box) =>
            {
                int cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
                // A 30x22 case. The line drawn at y + 7 marks off the lid, and the small rectangle
                // below it is the clasp.
                var vr = new Rectangle(cx - 15, cy - 11, 30, 22);
                using var path = ZenithGlassRenderer.CreateRoundedPath(vr, 3);
                using var fill = new SolidBrush(Color.FromArgb(48, 38, 24));
                g.FillPath(fill, path);
                using var pen = new Pen(Color.FromArgb(243, 156, 18), 1.5f);
                g.DrawPath(pen, path);
                g.DrawLine(pen, vr.X, vr.Y + 7, vr.Right, vr.Y + 7);
                var clasp = new Rectangle(cx - 5, vr.Y + 11, 10, 5);
                using var cp = new Pen(Color.FromArgb(255, 205, 110), 1.2f);
                g.DrawRectangle(cp, clasp);
            },
            [
                ("备份配置", "archive", Color.FromArgb(46, 53, 70), Color.White, () => ExportSettingsBackup()),
                ("导入配置", "folder", Color.FromArgb(48, 38, 24), Color.FromArgb(255, 215, 130), () => ImportSettingsBackup())
            ],
            new Point(cardW + gap, 4 + cardH + gap));
        panel.Controls.Add(backupCard);

        // ⑤ 截图与翻译
        var screenshotCard = CreateSlotCard(
            "截图与翻译", "截图工具", Color.FromArgb(26, 115, 232),
            $"{Screenshot.ScreenshotManager.HotKeyLabel} 截图、标注、贴图；" +
            (string.IsNullOrEmpty(Screenshot.ScreenshotManager.TranslateHotKeyLabel)
                ? "翻译快捷键被占用，点下面的“截图翻译”。"
                : $"{Screenshot.ScreenshotManager.TranslateHotKeyLabel} 框选就翻译。"),
            (g, box) =>
            {
                int cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
                // 相机取景框
                using (var pen = new Pen(Color.FromArgb(26, 115, 232), 2f))
                {
                    // Eight short segments draw four L-shaped corner brackets with 4px arms, at
                    // ±18 horizontally and ±14 vertically from the centre.
                    g.DrawLine(pen, cx - 18, cy - 10, cx - 18, cy - 14);
                    g.DrawLine(pen, cx - 18, cy - 14, cx - 14, cy - 14);
                    g.DrawLine(pen, cx + 14, cy - 14, cx + 18, cy - 14);
                    g.DrawLine(pen, cx + 18, cy - 14, cx + 18, cy - 10);
                    g.DrawLine(pen, cx - 18, cy + 10, cx - 18, cy + 14);
                    g.DrawLine(pen, cx - 18, cy + 14, cx - 14, cy + 14);
                    g.DrawLine(pen, cx + 14, cy + 14, cx + 18, cy + 14);
                    g.DrawLine(pen, cx + 18, cy + 14, cx + 18, cy + 10);
                    using var wpen = new Pen(Color.FromArgb(96, 165, 250), 1.5f);
                    g.DrawLine(wpen, cx - 6, cy, cx + 6, cy);
                    g.DrawLine(wpen, cx, cy - 6, cx, cy + 6);
                    // The red arrow runs diagonally across the crosshair, ending at the upper
                    // right.
                    using var sep = new Pen(Color.FromArgb(235, 47, 47), 2f) { EndCap = LineCap.ArrowAnchor };
                    g.DrawLine(sep, cx - 10, cy + 8, cx + 10, cy - 8);
                }
            },
            [
                ("截图", "target", Color.FromArgb(26, 115, 232), Color.White, () => Screenshot.ScreenshotManager.StartCapture(false)),
                ("截图翻译", "globe", Color.FromArgb(40, 52, 70), Color.White, () => Screenshot.ScreenshotManager.StartCaptureWithTranslate()),
                ("贴图", "pin", Color.FromArgb(40, 52, 70), Color.White, () => Screenshot.ScreenshotManager.PinFromClipboardOrCapture())
            ],
            new Point(0, 4 + (cardH + gap) * 2));
        // The screenshot card's description was built once, when the card was created, from the
        // current hotkey labels. An empty translate label switches the text to point at the "截图翻译"
        // button instead.
        panel.Controls.Add(screenshotCard);

        // The third row ends at y = 304 + 138 = 442.
        panel.AutoScroll = true;
        return panel;
    }

    private static Image? LoadSponsorImage(string name)
    {
        try
        {
            var assembly = typeof(SettingsCenterWindow).Assembly;
            // Resources are looked up under the fixed "VelteRix.Prototype.Sponsor." prefix. A
            // missing resource returns null, and the QR slot is then left blank.
            using var stream = assembly.GetManifestResourceStream($"VelteRix.Prototype.Sponsor.{name}");
            if (stream == null)
            {
                return null;
            }
            // An Image created by Image.FromStream keeps reading from its stream, so it is copied
            // into a new Bitmap before both the stream and the source image are disposed. The
            // caller owns the returned copy.
            using var img = Image.FromStream(stream);
            return new Bitmap(img);
        }
        catch
        {
            // A decode error is treated the same way as a missing resource.
            return null;
        }
    }

    private static void OpenOfficialSite()
    {
        // UseShellExecute hands the address to the shell, which opens the default browser. Any
        // failure is swallowed, so the click then does nothing.
        try { Process.Start(new ProcessStartInfo("https://www.rallabex.example") { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// Background shared by the about-page sub-cards. It uses the same alphas and radius as an
    /// unhovered slot card.
    /// </summary>
    private static void PaintAboutCard(Graphics g, Rectangle r)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = ZenithGlassRenderer.CreateRoundedPath(r, 12);
        using (var fill = new SolidBrush(Color.FromArgb(16, 255, 255, 255)))
        {
            g.FillPath(fill, path);
        }
        using var border = new Pen(Color.FromArgb(24, 255, 255, 255), 1f);
        g.DrawPath(border, path);
    }

    private Panel CreateAboutPanel()
    {
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        // y is the top of the next section. The hero occupies 0 to 100, the sponsor cards start at
        // 112, the contact row at 464 and the footer at 546.
        int y = 0;

        // ① 身份 Hero卡：双层动态发光环 + 渐金徽标 + 金色名 + 官网徽章
        var hero = new DoubleBufferedPanel { Location = new Point(0, y), Size = new Size(652, 100), BackColor = Color.Transparent };
        // The glow, pulse and dust values are derived from Environment.TickCount64, so each
        // repaint shows the phase at that moment.
        hero.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Width - 1 and Height - 1 keep the 1px border inside the client area.
            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, hero.Width - 1, hero.Height - 1), 14);
            using (var fill = new SolidBrush(Color.FromArgb(24, 255, 255, 255)))
            {
                g.FillPath(fill, path);
            }
            using var border = new Pen(Color.FromArgb(36, 255, 255, 255), 1f);
            g.DrawPath(border, path);

            // 动态发光环（双层 + 呼吸）
            const int cx = 54, cy = 50;
            // The phase maps a 3200 ms cycle to 0..2π, and pulse maps the sine into 0..1. At 800
            // ms into the cycle, pulse is 1 and the inner, outer and ring alphas are 150, 76 and
            // 230; at 2400 ms, pulse is 0 and they are 70, 36 and 140.
            var phase = ((Environment.TickCount64 % 3200) / (float)3200) * Math.PI * 2;
            var pulse = (float)((Math.Sin(phase) + 1) / 2);
            using (var pathOuter = new GraphicsPath())
            using (var pathInner = new GraphicsPath())
            {
                pathOuter.AddEllipse(cx - 44, cy - 44, 88, 88);
                pathInner.AddEllipse(cx - 36, cy - 36, 72, 72);
                var center = new PointF(cx, cy);
                using (var innerBrush = new PathGradientBrush(pathInner))
                {
                    innerBrush.CenterPoint = center;
                    innerBrush.CenterColor = Color.FromArgb((int)(70 + pulse * 80), 255, 255, 255);
                    // A transparent surround colour makes each glow fade to nothing at the edge of
                    // its ellipse.
                    innerBrush.SurroundColors = [Color.FromArgb(0, 255, 255, 255)];
                    g.FillPath(innerBrush, pathInner);
                }
                using (var outerBrush = new PathGradientBrush(pathOuter))
                {
                    outerBrush.CenterPoint = center;
                    outerBrush.CenterColor = Color.FromArgb((int)(36 + pulse * 40), 255, 255, 255);
                    outerBrush.SurroundColors = [Color.FromArgb(0, 255, 255, 255)];
                    g.FillPath(outerBrush, pathOuter);
                }
                using var coreRing = new Pen(Color.FromArgb((int)(140 + pulse * 90), 255, 255, 255), 3f);
                g.DrawEllipse(coreRing, cx - 28, cy - 28, 56, 56);
                g.DrawEllipse(coreRing, cx - 28, cy - 28, 56, 56);
            }

            // 碎金星尘（逆时针慢转）
            var starBase = Environment.TickCount64 % 12000 / 12000;
            // Eleven specks are spaced 2π/11 apart on a circle of radius 38 around the emblem
            // centre.
            for (var i = 0; i < 11; i++)
            {
                var angle = (starBase + i / 11f) * Math.PI * 2;
                const int dust = 38;
                var sx = cx + Math.Cos(angle) * dust;
                var sy = cy + Math.Sin(angle) * dust;
                // sp follows sin(1.8·angle), so speck size varies between 2 and 4.2 and alpha
                // between 120 and 255 around the ring.
                var sp = (Math.Sin(angle * 1.8) + 1) / 2;
                var sr = 2f + (float)(sp * 2.2);
                using var brush = new SolidBrush(Color.FromArgb((int)(120 + sp * 135), 255, 255, 255));
                // 小星芒
                using var starPath = new GraphicsPath();
                // A tall ellipse and a wide ellipse crossed at the same point form a four-armed
                // sparkle; the 0.35 and 0.7 factors keep the arms thin.
                starPath.AddEllipse((float)(sx - sr * 0.35), (float)(sy - sr), (float)(sr * 0.7), (float)(sr * 2));
                starPath.AddEllipse((float)(sx - sr), (float)(sy - sr * 0.35), (float)(sr * 2), (float)(sr * 0.7));
                g.FillPath(brush, starPath);
            }

            // 回头品牌渐金盾牌徽章（复用品牌Logo）
            using var backPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(cx - 25, cy - 25, 50, 50), 8);
            using var backFill = new SolidBrush(Color.FromArgb(34, 255, 255, 255));
            g.FillPath(backFill, backPath);
            using var backPen = new Pen(Color.FromArgb(60, 255, 255, 255), 1f);
            g.DrawPath(backPen, backPath);
            // The logo is drawn over a 50x50 rounded backing centred at (54,50).
            GlassIcons.DrawBrandLogo(g, cx, cy, 39);
            // 徽章高光环
            for (var i = 0; i < 3; i++)
            {
                // Three halo rings: alphas 36, 26 and 16, thicknesses 1.6, 1.15 and 0.7, radii 52,
                // 56 and 60.
                var alpha = 36 - i * 10;
                if (alpha <= 0) break;
                var thickness = 1.6f - i * 0.45f;
                var radius = 52 + i * 4;
                using var glowPen = new Pen(Color.FromArgb(alpha, 255, 255, 255), thickness);
                g.DrawEllipse(glowPen, cx - radius, cy - radius, radius * 2, radius * 2);
            }

            // 名称与口号
            using (var titleFont = ZenithFontManager.Create(16f, FontStyle.Bold))
            using (var taglineFont = ZenithFontManager.Create(10.5f, FontStyle.Regular))
            {
                // The text begins at x = 112, to the right of the glow and halo area.
                PromoText.DrawText(g, "天 才 猫", titleFont, new Rectangle(112, 24, 420, 28), Color.FromArgb(255, 255, 255));
                PromoText.DrawText(g, "让数字生活更优雅", taglineFont, new Rectangle(113, 54, 410, 20), Color.FromArgb(215, 222, 234));
            }
        };
        // Passing a width of 0 lets CreateStyledButton size the button from its text and icon. The
        // button is then right-aligned 20px from the edge and vertically centred at (100 - 32) / 2
        // = 34.
        var visitBtn = CreateStyledButton(OfficialSite, Color.FromArgb(59, 130, 246), Color.White, new Point(0, 0), 0, 32, "globe");
        visitBtn.Location = new Point(hero.Width - 20 - visitBtn.Width, (hero.Height - 32) / 2);
        visitBtn.Click += (_, _) => OpenOfficialSite();
        hero.Controls.Add(visitBtn);
        panel.Controls.Add(hero);
        y += hero.Height + 12;

        // ② 赞助支持（并排两张大二维码，微信 + 支付宝）
        var wechatImg = LoadSponsorImage("wechat.png");
        // Both QR images are loaded once per panel, and either one may be null.
        var alipayImg = LoadSponsorImage("alipay.png");

        var sponsor = new DoubleBufferedPanel
        {
            Location = new Point(0, y),
            Size = new Size(652, 340),
            BackColor = Color.Transparent
        };
        // The sponsor panel owns both images and disposes them along with itself; the paint
        // handler only reads them.
        sponsor.Disposed += (_, _) => { wechatImg?.Dispose(); alipayImg?.Dispose(); };
        sponsor.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Two columns with a 28px gap: (652 - 28) / 2 = 312 each, so the Alipay card starts at
            // x = 340.
            int cardW = (sponsor.Width - 28) / 2;
            var wechatRect = new Rectangle(0, 0, cardW, sponsor.Height);
            var alipayRect = new Rectangle(cardW + 28, 0, cardW, sponsor.Height);
            PaintAboutCard(g, wechatRect);
            PaintAboutCard(g, alipayRect);

            using (var bold = ZenithFontManager.Create(9f, FontStyle.Bold))
            {
                PromoText.DrawText(g, "微信赞赏", bold, new Rectangle(wechatRect.X, wechatRect.Y + 8, cardW, 18), Color.FromArgb(132, 195, 150), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                PromoText.DrawText(g, "支付宝赞赏", bold, new Rectangle(alipayRect.X, alipayRect.Y + 8, cardW, 18), Color.FromArgb(130, 175, 225), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
            // A missing image leaves the slot blank below its title. Each QR code is 290x290 at y
            // = 32, centred with an offset of (312 - 290) / 2 = 11; the WeChat card's X is 0, so
            // that offset alone places it.
            if (wechatImg != null)
            {
                g.DrawImage(wechatImg, (wechatRect.Width - 290) / 2, 32, 290, 290);
            }
            if (alipayImg != null)
            {
                g.DrawImage(alipayImg, alipayRect.X + (alipayRect.Width - 290) / 2, 32, 290, 290);
            }
        };
        panel.Controls.Add(sponsor);
        y += sponsor.Height + 12;

        // ③ 联系方式（一排）
        var contact = new DoubleBufferedPanel
        {
            Location = new Point(0, y),
            Size = new Size(652, 72),
            BackColor = Color.Transparent
        };
        contact.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
        };
        // Each entry holds an icon key, a title, the shown value, a click action (null means the
        // chip is not clickable) and a tooltip.
        var items = new[]
        {
            ("star", "作者", "示例作者", (Action?)null, ""),
            ("chat", "官方 QQ", "100200", new Action(() => Clipboard.SetText("100200")), "点击复制 QQ 号"),
            ("chat", "官方微信", "100200", new Action(() => Clipboard.SetText("100200")), "点击复制微信号"),
            ("globe", "官方网站", OfficialSite, (Action?)OpenOfficialSite, "打开官方网站")
        };
        // Four chips, 146 wide with an 8px gap, starting at x = 22. The last one ends at 22 + 3 ×
        // 154 + 146 = 630, inside the 652px row.
        int chipWidth = 146, chipHeight = 44, chipGap = 8;
        int left = 22;
        for (int j = 0; j < items.Length; j++)
        {
            var (icon, title, value, action, tooltip) = items[j];
            var chip = new DoubleBufferedPanel
            {
                Location = new Point(left + j * (chipWidth + chipGap), (contact.Height - chipHeight) / 2),
                Size = new Size(chipWidth, chipHeight),
                BackColor = Color.Transparent,
                Cursor = action != null ? Cursors.Hand : Cursors.Default
            };
            // These locals are declared inside the loop body, so each chip's lambdas capture their
            // own hover flag and deadline.
            var hover = false;
            long copiedUntil = 0;
            chip.MouseEnter += (_, _) => { hover = true; chip.Invalidate(); };
            chip.MouseLeave += (_, _) => { hover = false; chip.Invalidate(); };
            chip.Paint += (_, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Hover brightens only chips that have an action, raising the fill alpha from 10
                // to 22.
                using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, chip.Width - 1, chip.Height - 1), 10))
                using (var fill = new SolidBrush(Color.FromArgb(hover && action != null ? 22 : 10, 255, 255, 255)))
                {
                    g.FillPath(fill, path);
                }
                GeniusIcons.Draw(g, icon, new RectangleF(12, 14, 16, 16), AboutMuted, 1.5f);
                using var small = ZenithFontManager.Create(8f);
                using var bold = ZenithFontManager.Create(9.5f, FontStyle.Bold);
                // For 1500 ms after a click, the title is replaced by green "已复制" text; the check
                // is made against the clock on every repaint.
                var copied = Environment.TickCount64 < copiedUntil;
                PromoText.DrawText(g, copied ? "已复制" : title, small, new Rectangle(36, 5, chip.Width - 44, 16), copied ? Color.FromArgb(74, 222, 128) : AboutMuted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                PromoText.DrawText(g, value, bold, new Rectangle(36, 21, chip.Width - 44, 18), Color.White, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            };
            if (action != null)
            {
                // Only chips with an action get a tooltip and a click handler.
                _statusToolTip.SetToolTip(chip, tooltip);
                chip.Click += (_, _) =>
                {
                    // Exceptions from the action, such as a clipboard failure, are swallowed; the
                    // copied feedback below still runs for non-globe chips.
                    try { action.Invoke(); } catch { }
                    // The globe chip opens the website rather than copying text, so it shows no
                    // copied feedback.
                    if (icon != "globe")
                    {
                        // The feedback window lasts 1500 ms, and the timer fires at 1600 ms, so
                        // its repaint lands after the window has closed and restores the title.
                        // The timer stops and disposes itself, and the IsDisposed check skips
                        // chips that were disposed in the meantime.
                        copiedUntil = Environment.TickCount64 + 1500;
                        chip.Invalidate();
                        var resetTimer = new System.Windows.Forms.Timer { Interval = 1600 };
                        resetTimer.Tick += (_, _) =>
                        {
                            resetTimer.Stop();
                            resetTimer.Dispose();
                            if (!chip.IsDisposed) chip.Invalidate();
                        };
                        resetTimer.Start();
                    }
                };
            }
            contact.Controls.Add(chip);
        }
        panel.Controls.Add(contact);
        y += contact.Height + 10;

        // ④ 页脚
        var footer = new Label
        {
            Location = new Point(0, y),
            Size = new Size(652, 20),
            Text = "免费软件，未经授权不得用于商业盈利 · © 2026 示例作者",
            ForeColor = Color.FromArgb(120, 130, 150),
            Font = ZenithFontManager.Create(8.5f),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent
        };
        panel.Controls.Add(footer);

        _toggleSponsorAction = () => { };
        return panel;
    }

    /// <summary>
    /// w is only a minimum width. The actual width is the larger of w and the text width plus 24,
    /// or plus 44 with an icon; 60px of text with an icon gives 104.
    /// </summary>
    private Button CreateStyledButton(string text, Color bg, Color fg, Point loc, int w, int h = 28, string? icon = null)
    {
        var btn = new SelfPaintButton();
        btn.Text = text;
        btn.ForeColor = fg;
        btn.Font = ZenithFontManager.Create(9f, FontStyle.Bold);
        btn.Location = loc;
        // 文本自适应宽度 + 前插图标留白
        var textWidth = PromoText.MeasureText(text, btn.Font, Size.Empty, TextFormatFlags.NoPadding).Width;
        btn.Size = new Size(Math.Max(w, textWidth + (string.IsNullOrEmpty(icon) ? 24 : 44)), h);
        btn.Cursor = Cursors.Hand;

        // 悬停状态跟踪
        var isHovered = false;
        btn.MouseEnter += (_, _) => { isHovered = true; btn.Invalidate(); };
        btn.MouseLeave += (_, _) => { isHovered = false; btn.Invalidate(); };

        // All drawing happens in SelfPaintButton's CustomPaint hook.
        btn.CustomPaint = e =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, btn.Width - 1, btn.Height - 1), 7);
            // A filled look is chosen for an opaque, bluish background, but the fill then uses the
            // skin accent rather than bg. (59,130,246) passes every test; (46,53,70) fails on blue
            // 70 > 180 and gets the translucent fill instead.
            var isFilled = btn.Enabled && bg.A == 255 && bg.B > 180 && bg.R < 120 && bg.G > 90;
            // A disabled button clears its hover flag, so re-enabling it does not show a stale
            // highlight.
            if (!btn.Enabled) isHovered = false;
            var accent = GeniusSkins.AccentColor;
            // A hovered filled button mixes 12% white into the accent; unfilled buttons move from
            // alpha 30 to 46.
            using var fill = new SolidBrush(isFilled ? (isHovered ? GeniusDraw.Mix(accent, Color.White, 0.12f) : accent) : Color.FromArgb(isHovered ? 46 : 30, 255, 255, 255));
            g.FillPath(fill, path);
            using var border = new Pen(Color.FromArgb(isFilled ? 40 : isHovered ? 60 : 30, 255, 255, 255), 1f);
            g.DrawPath(border, path);

            // Disabled text is grey, filled buttons always use white text, and all other buttons
            // use ForeColor.
            var drawTextColor = !btn.Enabled ? Color.FromArgb(120, 126, 138) : isFilled ? Color.White : btn.ForeColor;
            if (string.IsNullOrEmpty(icon))
            {
                PromoText.DrawText(g, btn.Text, btn.Font, new Rectangle(0, 0, btn.Width, btn.Height), drawTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                return;
            }
            // 前置图标，并与文字整体居中
            var labelSize = PromoText.MeasureText(g, btn.Text, btn.Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
            var iconSize = 14; var gap = 6;
            var groupWidth = iconSize + gap + labelSize.Width;
            var groupStart = (btn.Width - groupWidth) / 2;
            GeniusIcons.Draw(g, icon, new RectangleF(groupStart, (btn.Height - iconSize) / 2f, iconSize, iconSize), drawTextColor, 1.6f);
            // The extra 4px and NoClipping keep the last glyph from being cut off at the measured
            // width.
            PromoText.DrawText(g, btn.Text, btn.Font, new Rectangle(groupStart + iconSize + gap, 0, labelSize.Width + 4, btn.Height), drawTextColor, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.NoClipping | TextFormatFlags.VerticalCenter);
        };
        // The fill, border and text colour all depend on Enabled, so a change to it triggers a
        // repaint.
        btn.EnabledChanged += (_, _) => btn.Invalidate();
        return btn;
    }

    /// <summary>
    /// Builds a temporary rounded path, fills it with the caller's brush and disposes the path; the
    /// brush stays owned by the caller.
    /// </summary>
    private static void FillRoundedRectangle(Graphics g, Brush brush, Rectangle rect, int radius)
    {
        using var path = CreateRoundedPath(rect, radius);
        g.FillPath(brush, path);
    }
}
