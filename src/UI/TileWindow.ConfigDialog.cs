/*
 * Paints parts of the Genius home panel with GDI+: gradient app icons, the pet toggle card,
 * section labels, quick-key and file icons, and workspace group cards with preview grids. It also
 * builds the "+" and "⋯" popup menus and handles mouse-down and double-click on the panel. While
 * painting, the draw methods record clickable rectangles with action strings in
 * _todoHomeActionRects and _workspaceBoxCardRects. The click handlers hit-test against the
 * rectangles from the last paint and take the first match in list order. So whatever a draw method
 * registers first wins over rectangles it registers later that cover the same spot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
    private static void DrawGeniusAppIcon(Graphics g, Rectangle r, Color light, Color dark,
        string icon, bool hover)
    {
        // The corner radius is 30% of the icon width, rounded. For example, a 40 px icon gets
        // radius 12.
        int radius = (int)Math.Round(r.Width * 0.30);
        // 彩色落影（不是灰黑色）
        using (GraphicsPath sh = ZenithGlassRenderer.CreateRoundedPath(
            new Rectangle(r.X + 1, r.Y + 4, r.Width - 2, r.Height - 1), radius))
        using (var sb = new SolidBrush(Color.FromArgb(hover ? 50 : 34, dark)))
            g.FillPath(sb, sh);
        // A second, neutral dark shadow sits 2 px down and right and is 4 px narrower, under the
        // tinted drop shadow drawn just before it.
        using (GraphicsPath sh = ZenithGlassRenderer.CreateRoundedPath(
            new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height), radius))
        using (var sb = new SolidBrush(Color.FromArgb(40, 0, 0, 0)))
            g.FillPath(sb, sh);

        // One rounded path is reused for the body fill, the shine clip and the edge stroke, so all
        // three line up exactly.
        using var path = ZenithGlassRenderer.CreateRoundedPath(r, radius);
        // The gradient rectangle is 1 px larger on every side so the brush's tiling doesn't show a
        // seam along the path edge. On hover the start colour is mixed 12% toward white.
        using (var lg = new LinearGradientBrush(
            new Rectangle(r.X - 1, r.Y - 1, r.Width + 2, r.Height + 2),
            hover ? GeniusDraw.Mix(light, Color.White, 0.12f) : light, dark, 55f))
            g.FillPath(lg, path);

        // 顶部高光光泽
        var state = g.Save();
        // Clipping to the rounded path keeps the rectangular shine inside the corners. The state
        // is saved first so the clip can be removed again.
        g.SetClip(path);
        // The brush rectangle is one pixel taller than the filled half, which keeps the gradient's
        // wrap row out of the painted area.
        using (var shine = new LinearGradientBrush(
            new Rectangle(r.X, r.Y, r.Width, r.Height / 2 + 1),
            Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
            g.FillRectangle(shine, r.X, r.Y, r.Width, r.Height / 2);
        // The clip is restored before the edge is stroked; otherwise the outer half of the 1 px
        // pen would be cut off.
        g.Restore(state);
        using (var edge = new Pen(Color.FromArgb(90, 255, 255, 255), 1f))
            g.DrawPath(edge, path);

        // The glyph is 45% of the icon width and centred. For a 40x40 icon, s = 18 and the glyph
        // starts 11 px in on each axis.
        float s = r.Width * 0.45f;
        GeniusIcons.Draw(g, icon, new RectangleF(
            r.X + (r.Width - s) / 2f, r.Y + (r.Height - s) / 2f, s, s),
            Color.White, 1.9f);
    }

    /// <summary>「天天」桌面宠物卡：点卡片开关桌面宠物；在线时卡片带光晕、头像彩色显示并亮起在线灯。</summary>
    private void DrawGeniusPetCard(Graphics g, Rectangle card)
    {
        // The pet state is read once, so the glow, avatar, status text and toggle all agree within
        // one paint.
        bool pet = GeniusPetManager.IsPetMode;
        Color accent = GeniusPalette.Accent;

        // ---- 卡片玻璃底；在线态光晕从底部漫起 ----
        using (GraphicsPath cp = ZenithGlassRenderer.CreateRoundedPath(card, 13))
        {
            // Hover is judged from the last recorded hover point, not from a live cursor query.
            bool hover = card.Contains(_lastHoverPoint);
            using (var glass = new LinearGradientBrush(
                new Rectangle(card.X, card.Y - 1, card.Width, card.Height + 2),
                Color.FromArgb(hover ? 64 : 40, 255, 255, 255),
                Color.FromArgb(hover ? 36 : 16, 255, 255, 255), 90f))
                g.FillPath(glass, cp);
            // When the pet is on, the halo runs vertically from transparent at the top to alpha 60
            // accent at the bottom, clipped to the card shape.
            if (pet)
            {
                var stV = g.Save();
                g.SetClip(cp);
                using (var halo = new LinearGradientBrush(
                    new Rectangle(card.X, card.Y, card.Width, card.Height + 1),
                    Color.FromArgb(0, accent), Color.FromArgb(60, accent), 90f))
                    g.FillRectangle(halo, card);
                g.Restore(stV);
            }
            // The edge stroke fades from brighter white at the top to a faint white bottom when
            // off, or an accent tint mixed toward white when on.
            using (var edge = new LinearGradientBrush(
                new Rectangle(card.X, card.Y - 1, card.Width, card.Height + 2),
                Color.FromArgb(hover ? 200 : 120, 255, 255, 255),
                Color.FromArgb(pet ? 140 : 30, pet ? GeniusDraw.Mix(accent, Color.White, 0.3f) : Color.White), 90f))
            using (var pen = new Pen(edge, 1f))
                g.DrawPath(pen, cp);
        }

        // The avatar is a 32x32 square, 10 px from the left edge and centred vertically. For a
        // card 56 high, it starts 12 px down.
        var avatar = new Rectangle(card.X + 10, card.Y + (card.Height - 32) / 2, 32, 32);
        if (pet)
        {
            // The glow ellipse is 3 px larger on every side and is painted before the image so it
            // shows as a ring behind it.
            using (var glow = new SolidBrush(Color.FromArgb(55, accent)))
                g.FillEllipse(glow, Rectangle.Inflate(avatar, 3, 3));
        }
        // If this image lookup returns null, the heart badge further down is drawn instead.
        var petImg = GetModernAppIconImage("cat_avatar.png");
        if (petImg != null)
        {
            using var clipP = new GraphicsPath();
            clipP.AddEllipse(avatar);
            // The saved state is restored after drawing so the circular clip doesn't leak into the
            // ring and status dot drawn next.
            var sP = g.Save();
            g.SetClip(clipP);
            if (pet)
            {
                g.DrawImage(petImg, avatar); // 在线：彩色图原样
            }
            else
            {
                // In this matrix each output R, G and B is 0.33 times the sum of the input
                // channels, alpha is scaled by 0.6, and the offset row adds nothing.
                var gray = new ColorMatrix(new[] // 离线：去色 + 压暗
                {
                    new float[]{0.33f,0.33f,0.33f,0,0}, new float[]{0.33f,0.33f,0.33f,0,0},
                    new float[]{0.33f,0.33f,0.33f,0,0}, new float[]{0,0,0,0.6f,0}, new float[]{0,0,0,0,1f}});
                using var ia = new ImageAttributes();
                ia.SetColorMatrix(gray);
                // This overload takes an explicit pixel source rectangle because that is the form
                // that accepts ImageAttributes.
                g.DrawImage(petImg, avatar, 0, 0, petImg.Width, petImg.Height, GraphicsUnit.Pixel, ia);
            }
            g.Restore(sP);
        }
        else
        {
            GeniusDraw.DrawBadge(g, avatar, pet ? GeniusPalette.Accent : Color.FromArgb(148, 163, 184), pet ? GeniusPalette.AccentStrong : Color.FromArgb(71, 85, 105), "heart", 16);
        }
        // The avatar ring is brighter and 1.6 px wide when on, and faint at 1 px when off.
        using (var acc = new Pen(pet ? Color.FromArgb(230, GeniusDraw.Mix(accent, Color.White, 0.2f)) : Color.FromArgb(90, 255, 255, 255), pet ? 1.6f : 1f))
            g.DrawEllipse(acc, avatar);
        if (pet)
        {
            // 在线灯：绿点 + 白高光环
            var dot = new Rectangle(avatar.Right - 9, avatar.Bottom - 9, 9, 9);
            using (var gem = new SolidBrush(Color.FromArgb(52, 211, 153)))
                g.FillEllipse(gem, dot);
            using var ring = new Pen(Color.FromArgb(230, 255, 255, 255), 1.3f);
            g.DrawEllipse(ring, dot);
        }
        // Text and the toggle share a column starting 8 px right of the avatar.
        int tx = avatar.Right + 8;
        string? themeChip = pet ? GeniusPetManager.StatusText() : null;
        if (themeChip != null)
        {
            // Only text after the first space is kept. No space (-1) or a leading space (0) leaves
            // the status text unchanged. With the pet off there is no chip, and the label falls
            // back to "天天".
            int sp = themeChip.IndexOf(' '); // 「在线 · 专注」→ 专注
            if (sp > 0) themeChip = themeChip[(sp + 1)..];
        }
        // The font drops from 9 to 8.5 pt while a status chip is shown.
        using (var bold = ZenithFontManager.Create(themeChip != null ? 8.5f : 9f, FontStyle.Bold))
        using (var fmt = GeniusDraw.Left(true))
        using (var tbr = new SolidBrush(themeChip != null ? GeniusDraw.Mix(accent, Color.White, 0.45f) : Color.FromArgb(pet ? 255 : 200, 255, 255, 255)))
            g.DrawString(themeChip ?? "天天", bold, tbr, new Rectangle(tx, card.Y + 8, card.Right - tx - 4, 18), fmt);

        // 在线开关：彩色胶囊 + 白球在右端；离线时白球在左端。
        var togg = new Rectangle(tx + 1, card.Y + 31, 28, 15);
        // The capsule is 28x15, placed 31 px below the card top and aligned 1 px right of the text
        // column.
        using (GraphicsPath tp = ZenithGlassRenderer.CreateCapsulePath(togg))
        {
            if (pet)
            {
                using var tg = new LinearGradientBrush(
                    new Rectangle(togg.X - 1, togg.Y - 1, togg.Width + 2, togg.Height + 2),
                    GeniusDraw.Mix(accent, Color.White, 0.15f), GeniusPalette.AccentStrong, 0f);
                g.FillPath(tg, tp);
            }
            else
            {
                using var off = new SolidBrush(Color.FromArgb(46, 255, 255, 255));
                g.FillPath(off, tp);
                using var offE = new Pen(Color.FromArgb(70, 255, 255, 255), 1f);
                g.DrawPath(offE, tp);
            }
        }
        // When on, the knob sits at the right end of the capsule, 13 in from its edge. When off,
        // it sits 2 px in from the left.
        var knob = new Rectangle(pet ? togg.Right - 13 : togg.X + 2, togg.Y + 2, 11, 11);
        // The knob's shadow is the same ellipse moved 1 px down and is drawn first.
        using (var kshadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0)))
            g.FillEllipse(kshadow, new Rectangle(knob.X, knob.Y + 1, knob.Width, knob.Height));
        using (var knobBrush = new SolidBrush(Color.White))
            g.FillEllipse(knobBrush, knob);

        // This is the card's only registered rectangle, so a click anywhere on it resolves to the
        // toggle.
        _todoHomeActionRects.Add((card, "g_pet_toggle")); // 点卡片任意处都能切
    }

    /// <summary>「＋」菜单：新建。</summary>
    private void ShowGeniusPlusMenu(int screenX, int screenY)
    {
        // The menu opens titled "新建" at the given screen point, using the items from
        // BuildGeniusPlusMenuItems.
        GeniusMenuWindow.ShowAt("新建", BuildGeniusPlusMenuItems(), screenX, screenY);
    }

    /// <summary>「＋」菜单的条目。</summary>
    internal List<GeniusMenuItem> BuildGeniusPlusMenuItems() => new()
    {
        new GeniusMenuItem("新建提醒", "clock", () => PromptAddTodoItem()) { Hint = "如“下午3点开会”" },
        new GeniusMenuItem("新建纪念日", "heart", () => OpenGeniusEventEditor(TodoItemType.Anniversary)) { Hint = "每年提醒" },
        new GeniusMenuItem("新建倒数日", "timer", () => OpenGeniusEventEditor(TodoItemType.Countdown)) { Hint = "考试、旅行" },
        GeniusMenuItem.Separator(),
        new GeniusMenuItem("查看全部提醒", "list", () => GeniusShowSection("reminders")),
        new GeniusMenuItem("查看纪念日", "calendar", () => GeniusShowSection("anniversary")),
        GeniusMenuItem.Separator(),
        new GeniusMenuItem("新建炼金盒", "sparkle", null!) { Children = AlchemyBoxManager.BuildCreateMenu },
    };

    /// <summary>「⋯」菜单：非主页时可返回主页。</summary>
    private void ShowGeniusMoreMenu(int screenX, int screenY)
    {
        // The list is rebuilt on every open, so labels, icons and check marks reflect the current
        // config.
        var items = new List<GeniusMenuItem>();
        if (!IsTodoHome)
        {
            items.Add(new GeniusMenuItem("返回主页", "home", () => GeniusShowSection("home")));
            // The sticky/list switch is not offered in the anniversary section.
            if (!IsAnniversarySection)
                items.Add(new GeniusMenuItem(Config.TodoViewMode == "sticky" ? "切换为列表" : "切换为便签", "list", () =>
                {
                    Config.TodoViewMode = Config.TodoViewMode == "sticky" ? "list" : "sticky";
                    Config.ViewMode = Config.TodoViewMode == "sticky" ? TileViewMode.Gallery : TileViewMode.List;
                    _todoScrollOffset = 0;
                    _onStateChanged();
                    Render();
                }));
            items.Add(GeniusMenuItem.Separator());
        }
        // Both the icon and the check mark follow the current lock state; choosing the item
        // inverts it.
        items.Add(new GeniusMenuItem("锁定位置", Config.IsLocked ? "lock" : "unlock", () =>
        {
            Config.IsLocked = !Config.IsLocked;
            _onStateChanged();
            Render();
        }) { Checked = Config.IsLocked, Hint = "防止误拖" });
        items.Add(new GeniusMenuItem("桌面时钟", "clock",
            () => FocusClockWindow.SetDesktopClock(!FocusClockWindow.DesktopClockOn))
            { Checked = FocusClockWindow.DesktopClockOn });
        // This entry has no action of its own; its submenu comes from the Children builder.
        items.Add(new GeniusMenuItem("天天", "heart", null!) { Children = GeniusPetManager.BuildPetControlMenu });
        items.Add(new GeniusMenuItem("喵传 · 手机传文件", "share", () => TransferWindow.Open()));
        // The desktop menu opens at the same screen point as this menu.
        items.Add(new GeniusMenuItem("桌面整理菜单…", "grid", () => GeniusMenus.ShowDesktopMenu(screenX, screenY, false)));
        // A null title shows the menu without a heading.
        GeniusMenuWindow.ShowAt(null, items, screenX, screenY);
    }

    /// <summary>带右侧提示文字的小节标题。</summary>
    private void DrawGeniusSectionLabel(Graphics g, string text, string? hint, int x, int y, int width)
    {
        using var f = ZenithFontManager.Create(9.8f, FontStyle.Bold);
        using var fmt = GeniusDraw.Left(true);
        using var brush = new SolidBrush(Color.White);
        // A 3x12 accent bar sits left of the title, 1 px in and 3 px down.
        using (var bar = new SolidBrush(GeniusPalette.Accent))
        using (GraphicsPath barPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(x + 1, y + 3, 3, 12), 1))
            g.FillPath(bar, barPath);
        // The title gets at least 10 px width, or half the row if that is wider. The hint
        // uses the right half of the row.
        g.DrawString(text, f, brush, new Rectangle(x + 9, y - 1, Math.Max(10, width / 2), 20), fmt);
        // The hint is drawn only when non-empty. For width 200, the title box spans x+9 to x+109
        // and the hint box spans x+100 to x+200, right-aligned.
        if (!string.IsNullOrEmpty(hint))
        {
            using var hf = ZenithFontManager.Create(8.2f, FontStyle.Regular);
            using var hb = new SolidBrush(GeniusPalette.TextMuted);
            using var rf = GeniusDraw.Right();
            g.DrawString(hint, hf, hb, new Rectangle(x + width / 2, y - 1, width / 2, 20), rf);
        }
    }

    /// <summary>快捷键真实图标:URL / 文件夹 / 程序 / 命令。</summary>
    private static void DrawGeniusQuickIcon(Graphics g, QuickKeyItem q, Rectangle rect)
    {
        Bitmap? icon = null;
        try
        {
            // URL and browser-website targets never try icon extraction and fall through to the
            // globe glyph.
            if (q.TargetType == QuickKeyTargetType.Url || q.TargetType == QuickKeyTargetType.BrowserWebsite) { }
            else if (q.TargetType == QuickKeyTargetType.Folder)
                icon = SystemIconExtractor.GetDesktopIcon(q.TargetPath, true);
            else if (!string.IsNullOrWhiteSpace(q.TargetPath))
            {
                // Other non-folder types get a real icon only when the path exists on disk. The
                // directory flag passed along comes from that same existence check.
                if (System.IO.File.Exists(q.TargetPath) || System.IO.Directory.Exists(q.TargetPath))
                    icon = SystemIconExtractor.GetDesktopIcon(q.TargetPath, System.IO.Directory.Exists(q.TargetPath));
            }
        }
        catch { icon = null; }
        // Any exception while extracting counts as no icon, so the glyph badge is drawn instead.
        if (icon != null) { g.DrawImage(icon, rect); return; }
        // Command targets show "code", folders "folder", URLs and websites "globe", and every
        // remaining type "bolt".
        string glyph = q.TargetType == QuickKeyTargetType.Url ? "globe"
            : q.TargetType == QuickKeyTargetType.BrowserWebsite ? "globe"
            : q.TargetType == QuickKeyTargetType.Command ? "code"
            : q.TargetType == QuickKeyTargetType.Folder ? "folder" : "bolt";
        GeniusDraw.DrawBadge(g, rect, GeniusPalette.Accent, GeniusPalette.AccentStrong, glyph, 7);
    }

    /// <summary>
    /// globalIndex picks the folder colour pair cyclically across all group cards.
    /// </summary>
    private void DrawGeniusGroupCard(Graphics g, Rectangle card, TileWindow box, int globalIndex)
    {
        bool hover = card.Contains(_lastHoverPoint);
        GeniusDraw.FillCard(g, card, 14, hover, false);
        // The card is also recorded with its box id in the workspace card list, separate from the
        // click actions.
        _workspaceBoxCardRects.Add((card, box.Config.Id));

        // The modulo wraps the index. With six colour pairs, index 7 would use pair 1.
        var (folderLight, folderDark) = GeniusPalette.FolderColors[globalIndex % GeniusPalette.FolderColors.Length];
        GeniusDraw.DrawFolder(g, new Rectangle(card.X + 12, card.Y + 8, 22, 20), folderLight, folderDark);

        // 标题
        string title = GeniusMenus.CleanTitle(box.Config.Title);
        using (var f = ZenithFontManager.Create(10.2f, FontStyle.Bold))
        using (var fmt = GeniusDraw.Left(true))
        using (var brush = new SolidBrush(Color.White))
            g.DrawString($"{title} ({box.Config.Items.Count})", f, brush,
                new Rectangle(card.X + 42, card.Y + 6, card.Width - 80, 24), fmt);

        // 右上角菜单
        var menuBtn = new Rectangle(card.Right - 30, card.Y + 6, 22, 22);
        bool menuHover = menuBtn.Contains(_lastHoverPoint);
        if (menuHover)
            using (GraphicsPath r = ZenithGlassRenderer.CreateRoundedPath(menuBtn, 6))
            using (var br = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                g.FillPath(br, r);
        GeniusIcons.Draw(g, "dots-v", new RectangleF(menuBtn.X + 7, menuBtn.Y + 5, 8, 12),
            Color.FromArgb(menuHover ? 255 : 190, 255, 255, 255), 1.5f);
        // The menu button is registered before the item cells and the card-wide entry, so clicks
        // on it are not taken by the card.
        _todoHomeActionRects.Add((menuBtn, "g_group_menu:" + box.Config.Id));

        // 预览宫格：文件图标 + 末格省略号入口
        int iconSize = 30, gap = 10;
        int gridY = card.Y + 34;
        // Cards shorter than 66 px get no preview grid; the whole card simply opens the box.
        if (card.Height < 66)
        {
            _todoHomeActionRects.Add((card, "g_open_box:" + box.Config.Id));
            return;
        }
        // Columns are cells of 30 px plus a 10 px gap that fit in the width, with at least 2. For
        // width 240, (240 - 24 + 10) / 40 = 5. One column is kept for the "more" cell, so at most
        // 4 items are shown.
        int cols = Math.Max(2, (card.Width - 24 + gap) / (iconSize + gap));
        var items = box.Config.Items;
        int showCount = Math.Min(items.Count, cols - 1);
        int x0 = card.X + 12;
        // For an empty box the hint text replaces the grid. The loop draws nothing, and the "more"
        // cell is skipped by its Count > 0 check.
        if (items.Count == 0)
        {
            using var f = ZenithFontManager.Create(8.6f, FontStyle.Regular);
            using var fmt = GeniusDraw.Left(true);
            using var brush = new SolidBrush(GeniusPalette.TextMuted);
            g.DrawString("空盒子 · 把桌面图标拖进收纳盒即可收纳", f, brush,
                new Rectangle(x0 + 2, gridY, card.Width - 30, iconSize), fmt);
        }
        for (int i = 0; i < showCount; i++)
        {
            var r = new Rectangle(x0 + i * (iconSize + gap), gridY, iconSize, iconSize);
            if (r.Contains(_lastHoverPoint))
                using (GraphicsPath br = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(r.X - 3, r.Y - 3, r.Width + 6, r.Height + 6), 8))
                using (var brush = new SolidBrush(Color.FromArgb(46, 255, 255, 255)))
                    g.FillPath(brush, br);
            DrawGeniusItemIcon(g, items[i], r);
            // The action encodes the box id and the item's index in Items.
            _todoHomeActionRects.Add((r, $"g_item:{box.Config.Id}:{i}"));
        }
        var more = new Rectangle(x0 + showCount * (iconSize + gap), gridY, iconSize, iconSize);
        // The "more" cell sits right after the last shown item and is drawn only if it ends at
        // least 8 px inside the card. With 4 items shown it spans card.X + 172 to card.X + 202.
        if (items.Count > 0 && more.Right <= card.Right - 8)
        {
            bool mh = more.Contains(_lastHoverPoint);
            using (GraphicsPath br = ZenithGlassRenderer.CreateRoundedPath(more, 8))
            using (var brush = new SolidBrush(Color.FromArgb(mh ? 70 : 32, 255, 255, 255)))
            using (var pen = new Pen(Color.FromArgb(50, 255, 255, 255), 1f))
            {
                g.FillPath(brush, br);
                g.DrawPath(pen, br);
            }
            GeniusIcons.Draw(g, "dots-h", new RectangleF(more.X + 7, more.Y + 11, 16, 8), Color.White, 1.5f);
            _todoHomeActionRects.Add((more, "g_open_box:" + box.Config.Id));
        }

        // The card-wide open action is registered last, so the menu button, item cells and "more"
        // cell match first.
        _todoHomeActionRects.Add((card, "g_open_box:" + box.Config.Id));
    }

    private static void DrawGeniusItemIcon(Graphics g, TileCustomItem item, Rectangle rect)
    {
        Bitmap? icon = null;
        // A null FilePath is treated as empty, so the prefix checks below never see null.
        string path = item.FilePath ?? "";
        try
        {
            // http/https paths skip thumbnailing; image files get a 48x48 thumbnail.
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { }
            else if (ThumbnailCacheService.IsImageFile(path))
                icon = ThumbnailCacheService.GetThumbnail(path, 48, 48);
            // A system icon is tried only when there is no thumbnail, the path is non-empty, and
            // it has no "http", "app:" or "dir:" prefix.
            if (icon == null && path.Length > 0 && !path.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("app:", StringComparison.OrdinalIgnoreCase) && !path.StartsWith("dir:", StringComparison.OrdinalIgnoreCase))
                icon = SystemIconExtractor.GetDesktopIcon(path, item.IsDirectory);
        }
        catch { icon = null; }

        // The fallback badge shows "globe" for http paths, "folder" for directories and "doc" for
        // anything else.
        if (icon != null) g.DrawImage(icon, rect);
        else GeniusDraw.DrawBadge(g, rect, Color.FromArgb(148, 163, 184), Color.FromArgb(71, 85, 105), path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "globe" : item.IsDirectory ? "folder" : "doc", 8);
    }

    /// <summary>Genius 主页内的点击处理（头部按钮 + 区段栏切换 + 拖动 + 动态卡片）。</summary>
    private bool HandleGeniusHomeMouseDown(Point client, Point screen)
    {
        // Returning false lets the caller handle the click when this isn't the home panel or it is
        // collapsed.
        if (!IsGeniusHomePanel || Config.IsCollapsed) return false;

        // In the header strip, the four buttons are hit-tested with 2 px of slack each; anywhere
        // else in the strip starts a window drag.
        if (client.Y < GeniusHeaderZone)
        {
            for (int i = 0; i < 4; i++)
            {
                Rectangle r = GeniusHeaderButton(i);
                if (Rectangle.Inflate(r, 2, 2).Contains(client))
                {
                    HandleGeniusHeaderButton(i);
                    return true;
                }
            }

            BeginGeniusDrag(screen);
            return true;
        }

        foreach (var (rect, action) in _todoNavRects)
        {
            if (rect.Contains(client))
            {
                // "home" maps to the 主页 tag and "anniversary" to the countdown tag; any other nav
                // action selects 全部.
                Config.ActiveTodoTag = action == "home" ? "主页"
                    : action == "anniversary" ? "⏳ 倒数纪念" : "全部";
                _todoScrollOffset = 0;
                _onStateChanged();
                Render();
                return true;
            }
        }

        // Home-card actions apply only on the home page; elsewhere the click goes back to the
        // caller.
        if (!IsTodoHome) return false;

        // The loop runs over a copy, so it is unaffected if the action handler changes the live
        // list.
        foreach (var (rect, action) in _todoHomeActionRects.ToList())
        {
            if (rect.Contains(client))
            {
                // Only the first matching rectangle runs, so the order in which the draw methods
                // registered them decides overlaps.
                HandleGeniusHomeAction(action, rect);
                return true;
            }
        }

        // A click on empty panel space starts a drag, and the click always counts as handled.
        BeginGeniusDrag(screen);
        return true;
    }

    private bool HandleGeniusHomeDoubleClick(Point client, Point screen)
    {
        if (!IsGeniusHomePanel || Config.IsCollapsed) return false;

        if (client.Y < GeniusHeaderZone)
        {
            for (int i = 0; i < 4; i++)
            {
                Rectangle r = GeniusHeaderButton(i);
                // Double-clicks on header buttons are consumed without doing anything more.
                if (Rectangle.Inflate(r, 2, 2).Contains(client))
                    return true;
            }

            // A double-click on empty header space hides the window while the pet is on. Otherwise
            // it returns false so the caller can handle it.
            if (GeniusPetManager.IsPetMode)
            {
                Hide();
                return true;
            }

            return false;
        }

        if (!IsTodoHome) return false;

        foreach (var (rect, action) in _todoHomeActionRects.ToList())
        {
            if (rect.Contains(client))
            {
                // Only the group prev/next actions repeat on a double-click; every other hit is
                // swallowed.
                if (action is "g_group_prev" or "g_group_next")
                    HandleGeniusHomeAction(action, rect);
                return true;
            }
        }

        // Double-clicks that miss every rectangle on the home page are still reported as handled.
        return true;
    }

    private void BeginGeniusDrag(Point screen)
    {
        // A locked panel never drags. The unlock hint is throttled with TickCount64 to at most one
        // every 8000 ms.
        if (Config.IsLocked)
        {
            // 点了没反应?至少告诉一次怎么解锁 —— 节流到 8 秒一次
            if (Environment.TickCount64 - _lockHintAt > 8000)
            {
                _lockHintAt = Environment.TickCount64;
                // _lockHintAt is set before showing the toast, so the throttle still holds even if
                // Show throws and the error is ignored.
                try
                {
                    GeniusNoticeToast.Show(
                        "lock", "主页锁定了位置", "右键主页 →「锁定位置」可以关掉", duration: 7000,
                        actions: new[] { new GeniusNoticeToast.Action2("解锁", () =>
                        {
                            Config.IsLocked = false;
                            _onStateChanged();
                            Render();
                        }, primary: true, dismissOnClick: true) });
                }
                catch { }
            }
            return;
        }
        // The start cursor and window position are stored for later move handling. SetCapture
        // keeps mouse input coming while the cursor is outside the window.
        _isDragging = true;
        _dragStartCursor = screen;
        _dragStartPos = new Point(Config.X, Config.Y);
        Win32.SetCapture(Hwnd);
    }

    /// <summary>头部按钮：收起 / 更多菜单 / 新建菜单 / 快速启动。</summary>
    private void HandleGeniusHeaderButton(int index)
    {
        Rectangle btn = GeniusHeaderButton(index);
        // Menus are anchored 120 logical px left of the button's left edge and 8 px below it, then
        // converted to screen coordinates.
        var pt = LogicalToScreen(btn.X - 120, btn.Bottom + 8);
        int x = pt.X, y = pt.Y;
        switch (index)
        {
            case 0: // 收起：天天在线时直接隐藏，否则折叠
                // While the pet is on, the first button hides the window instead of collapsing it.
                if (GeniusPetManager.IsPetMode) { Hide(); break; }
                ToggleCollapse(); break;
            case 1: ShowGeniusMoreMenu(x, y); break;
            case 2: ShowGeniusPlusMenu(x, y); break;
            // If there is no current workspace, this button does nothing.
            case 3: WorkspaceManager.Current?.ToggleQuickRunner(); break;
        }
    }
}
