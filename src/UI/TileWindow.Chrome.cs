/*
 * Draws and hit-tests a tile window's chrome. This covers the edge handle shown while the tile is
 * hidden at a screen edge, the header buttons for tucking, "more" and expanding a collapsed box,
 * and two layouts of category tabs. Button rectangles and header insets come from the same Config
 * fields (EdgeSide, EdgeDocked, EdgeHidden, IsCollapsed, Type), so drawing and click tests agree.
 * Several results are memoized in instance fields under a string key built from their inputs, and
 * GlassCacheKey builds such a key for the glass material. Mouse messages for the hidden handle go
 * through HandleEdgeHandleMessage, which shows the tile, opens a menu, or marks hover and
 * re-renders.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;
using static VelteRix.Prototype.Native.Win32;
using static VelteRix.Prototype.UI.ZenithGlassRenderer;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
    /// <summary>
    /// Renders the edge handle off-screen and pushes it as a layered bitmap at the handle's
    /// rectangle. It does nothing until a window handle exists.
    /// </summary>
    private void RenderEdgeHandle()
    {
        if (Hwnd == IntPtr.Zero) return;
        var localHandleRect = GetEdgeHandleRect();
        // A top handle lies horizontally, so the two size constants swap roles: EdgeHandleHeight
        // becomes the logical width and EdgeHandleWidth the height.
        int width = EdgeIsTop ? EdgeHandleHeight : EdgeHandleWidth;
        int height = EdgeIsTop ? EdgeHandleWidth : EdgeHandleHeight;
        using var frame = GeniusDraw.NewCanvas(localHandleRect.Width, localHandleRect.Height);
        using (var g = Graphics.FromImage(frame))
        {
            GeniusDraw.PrepareHighQuality(g);
            // The canvas is sized from GetEdgeHandleRect, and everything drawn below uses logical
            // units scaled up by _ui.
            g.ScaleTransform(_ui, _ui);
            var hideRight = Config.EdgeSide == "left";
            var onTop = EdgeIsTop;
            // The flat side of the shape is "top" for a top handle, "left" when EdgeSide is
            // "left", and "right" otherwise.
            var handleSide = onTop ? "top" : hideRight ? "left" : "right";
            // The shape spans 0 to width-1 and 0 to height-1 logical units, so its far edges stay
            // inside the canvas.
            var rr = new Rectangle(0, 0, width - 1, height - 1);
            using (var path = GeniusDraw.FlatSidePath(rr, 13, handleSide))
            {
                if (Config.BlurBackground)
                {
                    // The captured wallpaper matches the handle rectangle. Its texture brush is
                    // scaled by 1/_ui to undo the Graphics scale, so wallpaper pixels map one to
                    // one. If capture returns null, only the skin glass is drawn.
                    using var blur = WallpaperGlass.Render(
                        new Rectangle(localHandleRect.X, localHandleRect.Y, localHandleRect.Width, localHandleRect.Height));
                    if (blur != null)
                    {
                        using var brush = new TextureBrush(blur, WrapMode.Clamp);
                        brush.ScaleTransform(1f / _ui, 1f / _ui);
                        g.FillPath(brush, path);
                    }
                }
                GeniusDraw.FillSkinGlass(g, rr, 13, GeniusSkins.Boxes, handleSide);
                if (_edgeHandleHover)
                {
                    using var hover = new SolidBrush(Color.FromArgb(34, 255, 255, 255));
                    g.FillPath(hover, path);
                }
            }
            var cleanName = GeniusMenus.CleanTitle(Config.Title);
            // The colour pair is derived from Id plus the cleaned title, so a given tile keeps the
            // same badge colour on every render.
            var (bg, fg) = GeniusPalette.PickFolderColor(Config.Id + cleanName, 0);
            // Top layout puts an 18-unit badge at the left, the name on one line, and a down
            // chevron at the right. It pushes the frame and returns here, so the push at the end
            // runs only for the side layout.
            if (onTop)
            {
                var bx = new Rectangle(8, (height - 18) / 2, 18, 18);
                GeniusDraw.DrawBadge(g, bx, bg, fg, GeniusIcons.PickBoxIcon(cleanName), 5);
                using var afont = ZenithFontManager.Create(8.5f, FontStyle.Bold);
                using var fmt = GeniusDraw.Left(true);
                using var textBrush = new SolidBrush(Color.White);
                g.DrawString(cleanName, afont, textBrush,
                    new RectangleF(bx.Right + 6, 0, width - bx.Right - EdgeHandleWidth, height), fmt);
                GeniusIcons.Draw(g, "chevron-down",
                    new RectangleF(width - 20, (height - 10) / 2f, 12, 10),
                    Color.White, 2f);
                GeniusDraw.PushLayered(Hwnd, frame, localHandleRect.X, localHandleRect.Y);
                return;
            }
            else
            {
                // Side layout is a vertical stack. A 20-unit badge is centred horizontally at y 9,
                // so its bottom is 29, and letters start at 35 and step by 14: 35, 49, 63, 77.
                var cx = (width - 20) / 2;
                var bx = new Rectangle(cx, 9, 20, 20);
                GeniusDraw.DrawBadge(g, bx, bg, fg, GeniusIcons.PickBoxIcon(cleanName), 6);
                // Whitespace is dropped and at most four characters are kept, so a title "My Box"
                // yields "MyBo".
                var vChars = new string(cleanName.Where(ch => !char.IsWhiteSpace(ch)).Take(4).ToArray());
                using (var vfont = ZenithFontManager.Create(8.5f, FontStyle.Bold))
                using (var fmt = GeniusDraw.Center())
                using (var textBrush = new SolidBrush(Color.White))
                {
                    int vy = bx.Bottom + 6;
                    foreach (var ch in vChars)
                    {
                        g.DrawString(ch.ToString(), vfont, textBrush, new Rectangle(0, vy, width, 15), fmt);
                        vy += 14;
                    }
                }
                // The chevron points right when EdgeSide is "left" and left otherwise. It sits 22
                // units above the bottom edge.
                GeniusIcons.Draw(g, hideRight ? "chevron-right" : "chevron-left",
                    new RectangleF((width - 10) / 2f, height - 22, 10, 12), Color.White, 2f);
            }
        }
        GeniusDraw.PushLayered(Hwnd, frame, localHandleRect.X, localHandleRect.Y);
    }
    /// <summary>
    /// The tuck button sits in the top-left corner when docked left. Otherwise it sits 40 units
    /// from the right edge. Both are 28×22 at y 11.
    /// </summary>
    private Rectangle EdgeTuckButtonRect()
    {
        return Config.EdgeSide == "left"
            ? new Rectangle(10, 11, 28, 22)
            : new Rectangle(Config.Width - 40, 11, 28, 22);
    }

    /// <summary>
    /// The "more" button moves from Width-40 to Width-74 whenever that right slot is taken. That
    /// happens when the tuck button is on the right, or when a collapsed header type shows its
    /// expand button at Width-40.
    /// </summary>
    private Rectangle BoxMoreButtonRect()
    {
        return (ShowsEdgeTuckButton && Config.EdgeSide != "left") || (IsBoxHeaderType && Config.IsCollapsed)
            ? new Rectangle(Config.Width - 74, 11, 28, 22)
            : new Rectangle(Config.Width - 40, 11, 28, 22);
    }

    /// <summary>
    /// Only TileBox and FolderPortal count as header types for the collapse and "more" layout.
    /// </summary>
    private bool IsBoxHeaderType =>
        Config.Type == TileType.TileBox || Config.Type == TileType.FolderPortal;

    private Rectangle CollapsedExpandButtonRect()
        => new(Config.Width - 40, 10, 28, 22);

    /// <summary>
    /// Drawn only for a collapsed header type. Hover tinting (blue fill, brighter border) applies
    /// only when isInteractive is true and the last hover point is inside.
    /// </summary>
    private void DrawCollapsedExpandButton(Graphics g, bool isInteractive)
    {
        if (!IsBoxHeaderType || !Config.IsCollapsed) return;
        var rect = CollapsedExpandButtonRect();
        var hover = isInteractive && rect.Contains(_lastHoverPoint);
        using var path = CreateRoundedPath(rect, 8);
        using var fill = new SolidBrush(hover
            ? Color.FromArgb(150, 96, 165, 250)
            : Color.FromArgb(46, 255, 255, 255));
        using var border = new Pen(Color.FromArgb(hover ? 170 : 90, 255, 255, 255), 1);
        g.FillPath(fill, path);
        g.DrawPath(border, path);
        GeniusIcons.Draw(g, "chevron-down",
            new RectangleF(rect.X + 8, rect.Y + 6, 12, 10), Color.White, 1.8f);
    }

    /// <summary>清除窗口 Region；同一状态只应用一次。</summary>
    private void ApplyWindowShape(int width, int height, bool rounded)
    {
        // The key is the constant "none", so after the first call this returns at once until
        // InvalidateWindowShape resets _windowShapeKey. The next call then clears the blur region
        // again.
        if (Hwnd == IntPtr.Zero) return;
        const string key = "none";
        if (key == _windowShapeKey) return;
        _windowShapeKey = key;
        GlassEffectHelper.ClearBlurRegion(Hwnd);
    }

    /// <summary>是否需要在玻璃材质下绘制实时墙纸实底。
    /// Genius 首页本体不用（它的底是独立磨砂层）；收起胶囊、小窗、弹层小窗用真实墙纸。</summary>
    private bool UsesWallpaperUnderlay
        => (Config.BlurBackground || (IsBreatheSkin && !IsGeniusHomePanel))
           && !Config.EdgeHidden && !_flyoutActive
           && (!Config.IsCollapsed || IsBoxHeaderType);

    /// <summary>
    /// The key combines skin style, skin version and flat side, with a flyout suffix. When the
    /// wallpaper underlay is used it adds the origin, e.g. "…|wp100,200", because the underlay's
    /// pixels depend on where the window sits.
    /// </summary>
    private string GlassCacheKey
    {
        get
        {
            var key = Config.SkinStyle + "|" + GeniusSkins.Version + "|" + AttachedFlatSide;
            if (_flyoutActive) key += "|flyout";
            if (UsesWallpaperUnderlay)
            {
                // A set _underlayOrigin takes precedence over the configured window position, here
                // and in DrawWallpaperUnderlay, so the key and the captured area agree.
                var origin = _underlayOrigin ?? new Point(Config.X, Config.Y);
                key += $"|wp{origin.X},{origin.Y}";
            }
            return key;
        }
    }

    /// <summary>
    /// Skips collapsed tiles and cards under 4 units in either dimension. It fills a nearly opaque
    /// dark shape and then strokes a border inset by 1 unit with radius 21, so it follows the outer
    /// radius of 22.
    /// </summary>
    private void DrawFlyoutSolidPanel(Graphics g, Rectangle cardRect)
    {
        if (Config.IsCollapsed || cardRect.Width < 4 || cardRect.Height < 4) return;
        using var outer = GeniusDraw.FlatSidePath(cardRect, 22, AttachedFlatSide);
        using var fill = new SolidBrush(Color.FromArgb(245, 30, 30, 32));
        g.FillPath(fill, outer);
        using var inner = GeniusDraw.FlatSidePath(Rectangle.Inflate(cardRect, -1, -1), 21, AttachedFlatSide);
        using var border = new Pen(Color.FromArgb(26, 255, 255, 255), 1);
        g.DrawPath(border, inner);
    }

    /// <summary>半透明材质下绘制真实桌面墙纸底。
    /// 特殊路径被 DPI Region 限制时，窗口会透出桌面背景墙纸；这里只画当前窗口区域，
    /// 再由上层 Genius 磨砂材质提供玻璃色，避免收起胶囊或小窗变成空白。</summary>
    private void DrawWallpaperUnderlay(Graphics g, Rectangle cardRect)
    {
        // Any exception while capturing or drawing skips the underlay for this frame without
        // propagating.
        try
        {
            var origin = _underlayOrigin ?? new Point(Config.X, Config.Y);
            // Promo mode takes a prepared wallpaper image of the requested size. Otherwise the
            // live wallpaper is captured at the underlay origin.
            using var wallpaper = _promoUi
                ? PromoData.WallpaperFor(P(cardRect.Width + 1), P(cardRect.Height + 1))
                : WallpaperGlass.Render(new Rectangle(origin.X, origin.Y,
                    P(cardRect.Width + 1), P(cardRect.Height + 1)));
            if (wallpaper == null) return;
            // A collapsed tile only shows its 41-unit header capsule (radius 16), so only that
            // area gets wallpaper. An expanded tile gets the full card shape.
            using var path = Config.IsCollapsed
                ? CreateRoundedPath(new Rectangle(0, 0, cardRect.Width, 41), 16)
                : GeniusDraw.FlatSidePath(cardRect, 22, AttachedFlatSide);
            using var brush = new TextureBrush(wallpaper, WrapMode.Clamp);
            // 截图坐标是物理像素；Graphics 已按 DPI 缩放，画刷必须补正同样比例。
            brush.ScaleTransform(1f / _ui, 1f / _ui);
            g.FillPath(brush, path);
        }
        catch { }
    }

    /// <summary>
    /// Writes a PNG of the frame when a snapshot.request file exists in
    /// LocalApplicationData\ZenithWorkspace. The check runs at most once per 1000 ms of
    /// TickCount64.
    /// </summary>
    private void TrySaveDebugSnapshot(Bitmap frame)
    {
        var now = Environment.TickCount64;
        if (now - _lastSnapshotCheck < 1000) return;
        _lastSnapshotCheck = now;
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
            var request = Path.Combine(dir, "snapshot.request");
            if (!File.Exists(request)) return;
            var name = IsGeniusHomePanel ? "home"
                : Config.EdgeHidden ? "edge"
                : "box";
            // The name combines the window kind with up to six characters of Id, or "x" when Id is
            // null. For example, Id "a1b2c3d4" on a box gives snapshot_box_a1b2c3.png.
            var path = Path.Combine(dir, $"snapshot_{name}_{(Config.Id ?? "x")[..Math.Min(6, (Config.Id ?? "x").Length)]}.png");
            // An existing snapshot at least as new as the request file is kept. Touching the
            // request again produces one fresh snapshot per window.
            if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= File.GetLastWriteTimeUtc(request)) return;
            frame.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            // A .txt file beside the PNG records title, geometry, skin, blur and edge settings.
            File.WriteAllText(Path.ChangeExtension(path, ".txt"),
                $"{Config.Title}\nX={Config.X} Y={Config.Y} W={Config.Width} H={Config.Height}\nskin={GeniusSkins.Current.Key} blur={Config.BlurBackground} edge={Config.EdgeSide} docked={Config.EdgeDocked}\n");
        }
        catch { }
    }

    /// <summary>
    /// An empty key can never equal "none", so the next ApplyWindowShape call runs in full.
    /// </summary>
    private void InvalidateWindowShape() => _windowShapeKey = "";

    /// <summary>边缘按钮（收纳/更多）会占用 headerRect 左右两端，
    /// 标题与图标必须整体右移避让，否则标题会压到按钮下面。</summary>
    private int BoxHeaderLeftInset
        => ShowsEdgeTuckButton && Config.EdgeSide == "left" ? 32 : 0;

    /// <summary>
    /// The reserve mirrors BoxMoreButtonRect: 82 clears a "more" button moved to Width-74, and 48
    /// clears one at Width-40, each with 8 units of slack.
    /// </summary>
    private int BoxHeaderRightReserve
        => (ShowsEdgeTuckButton && Config.EdgeSide != "left") || (IsBoxHeaderType && Config.IsCollapsed)
            ? 82 : 48;

    /// <summary>
    /// The tuck button shows only when edge hiding is supported and the tile is docked, not hidden
    /// and not collapsed.
    /// </summary>
    private bool ShowsEdgeTuckButton
        => SupportsEdgeHide && Config.EdgeDocked && !Config.EdgeHidden && !Config.IsCollapsed;

    private void DrawEdgeTuckButton(Graphics g, bool isInteractive)
    {
        if (!ShowsEdgeTuckButton) return;
        var rect = EdgeTuckButtonRect();
        var hover = isInteractive && rect.Contains(_lastHoverPoint);
        using var path = CreateRoundedPath(rect, 8);
        using var fill = new SolidBrush(hover
            ? Color.FromArgb(80, 255, 255, 255)
            : Color.FromArgb(40, 255, 255, 255));
        using var border = new Pen(Color.FromArgb(hover ? 140 : 90, 255, 255, 255), 1);
        g.FillPath(fill, path);
        g.DrawPath(border, path);
        // The chevron points toward the docking edge: left, up for "top", and right for anything
        // else.
        var icon = Config.EdgeSide switch { "left" => "chevron-left", "top" => "chevron-up", _ => "chevron-right" };
        GeniusIcons.Draw(g, icon, new RectangleF(rect.X + 9, rect.Y + 6, 10, 10), Color.White, 1.8f);
    }
    /// <summary>
    /// Consumes the click only inside the tuck button. The working area passed to HideToEdge comes
    /// from the screen under a point derived from the window's position.
    /// </summary>
    private bool TryHandleEdgeTuckClick(Point client)
    {
        if (!ShowsEdgeTuckButton || !EdgeTuckButtonRect().Contains(client)) return false;
        var work = Screen.FromPoint(new Point(Config.X + PW / 2, Config.Y + P(20))).WorkingArea;
        HideToEdge(Config.EdgeSide, work);
        return true;
    }

    /// <summary>
    /// Inline tabs apply only to the softui skin on an expanded header type with a category bar,
    /// and only when the tabs fit.
    /// </summary>
    private bool InlineTabs => Config.SkinStyle == "softui" && IsBoxHeaderType
        && !Config.IsCollapsed && HasCategoryBar && InlineTabRects() != null;

    /// <summary>2-3 个分类直接并在标题行：无长标题时一行同时显示名称与分类。</summary>
    private List<Rectangle>? InlineTabRects()
    {
        // Results are cached under a key of width, insets and the joined category names, so layout
        // is recomputed only when one of them changes. A null result is cached too.
        var cats = Config.GetEffectiveCategories();
        var key = $"{Config.Width}|{BoxHeaderLeftInset}|{BoxHeaderRightReserve}|{string.Join("/", cats)}";
        if (key == _inlineTabsKey) return _inlineTabRects;
        _inlineTabsKey = key;
        _inlineTabRects = null;
        // With fewer than two categories there is nothing to inline, and the null result stays
        // cached for this key.
        if (cats.Count < 2) return null;
        // Tabs start 50 units in, plus any left inset, and must end 4 units before the right
        // reserve.
        var left = 14 + BoxHeaderLeftInset + 26 + 10;
        var maxX = Config.Width - BoxHeaderRightReserve - 4;
        using var tf = ZenithFontManager.Create(10.5f, FontStyle.Bold);
        // Tries a 16-unit gap first, then 10. For example, with width 260 and reserve 48, the
        // limit is 208. Three 40-unit tabs with gap 16 end at 50+3×56-16 = 202, so they fit.
        foreach (var gap in new[] { 16, 10 })
        {
            var trial = new List<Rectangle>();
            var x = left;
            foreach (var c in cats)
            {
                var w = TextRenderer.MeasureText(c, tf, new Size(int.MaxValue, 40),
                    TextFormatFlags.NoPadding).Width + 6;
                trial.Add(new Rectangle(x, 8, w, 28));
                x += w + gap;
            }
            // Subtracting one gap removes the trailing gap after the last tab. If neither gap
            // fits, the result stays null and InlineTabs is false.
            if (x - gap <= maxX) { _inlineTabRects = trial; break; }
        }
        return _inlineTabRects;
    }

    /// <summary>
    /// Pairs category names with cached rectangles up to the shorter list. The hover test uses each
    /// rectangle inflated by 4 units.
    /// </summary>
    private void DrawInlineCategoryTabs(Graphics g)
    {
        var cats = Config.GetEffectiveCategories();
        var rects = InlineTabRects();
        if (rects == null) return;
        using var titleFont = ZenithFontManager.Create(10.5f, FontStyle.Regular);
        using var tabFont = ZenithFontManager.Create(10.5f, FontStyle.Bold);
        using var fmt = GeniusDraw.Center();
        var accent = GeniusSkins.AccentColor;
        for (int i = 0; i < cats.Count && i < rects.Count; i++)
        {
            var rect = rects[i];
            var active = string.Equals(Config.ActiveCategory, cats[i], StringComparison.OrdinalIgnoreCase);
            var hoverTab = Rectangle.Inflate(rect, 4, 4).Contains(_lastHoverPoint);
            // The tab being dragged is drawn as a dashed outline with faded text in place of its
            // normal look.
            if (_isDraggingCategory && i == _dragCategoryIndex)
            {
                using var ghost = new Pen(Color.FromArgb(150, Color.White), 1.2f) { DashStyle = DashStyle.Dash };
                using var p = CreateRoundedPath(Rectangle.Inflate(rect, 4, -2), 8);
                g.DrawPath(ghost, p);
                using var gb = new SolidBrush(Color.FromArgb(110, Color.White));
                g.DrawString(cats[i], titleFont, gb, rect, fmt);
                continue;
            }
            if (hoverTab && !active)
            {
                using var hip = CreateRoundedPath(Rectangle.Inflate(rect, 5, -2), 8);
                using var hb = new SolidBrush(Color.FromArgb(30, 255, 255, 255));
                g.FillPath(hb, hip);
            }
            // The active tab gets bold white text over a 1-unit black shadow at alpha 60, plus an
            // accent bar 3 units high. The bar is at most 18 wide and centred under the text.
            if (active)
            {
                using (var sb = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                    g.DrawString(cats[i], tabFont, sb,
                        new Rectangle(rect.X + 1, rect.Y + 1, rect.Width, rect.Height - 4), fmt);
                g.DrawString(cats[i], tabFont, Brushes.White,
                    new Rectangle(rect.X, rect.Y, rect.Width, rect.Height - 4), fmt);
                var dotW = Math.Min(18, rect.Width - 4);
                using var dot = CreateRoundedPath(
                    new Rectangle(rect.X + (rect.Width - dotW) / 2, rect.Bottom - 4, dotW, 3), 1);
                using var dotBrush = new SolidBrush(GeniusDraw.Mix(accent, Color.White, 0.25f));
                g.FillPath(dotBrush, dot);
            }
            else
            {
                // Inactive tabs use the regular font, at alpha 245 on hover and 200 otherwise.
                using var tb = new SolidBrush(Color.FromArgb(hoverTab ? 245 : 200, 255, 255, 255));
                g.DrawString(cats[i], titleFont, tb,
                    new Rectangle(rect.X, rect.Y, rect.Width, rect.Height - 4), fmt);
            }
        }
    }

    /// <summary>
    /// Draws categories as equal-width tabs on a track at y 46, 26 units high. Each tab gets at
    /// least 36 units.
    /// </summary>
    private void DrawPrireNoregoryBar(Graphics g, List<string> categories)
    {
        var margin = 10;
        // Width 300 with 4 categories gives (300-20)/4 = 70 per tab. With 10 categories the share
        // is 28, so it is raised to 36.
        var tabWidth = Math.Max(36, (Config.Width - margin * 2) / categories.Count);
        // The track width is capped at Width-20 even when tabs at their 36-unit minimum add up to
        // more.
        var track = new Rectangle(margin, 46, Math.Min(Config.Width - margin * 2, tabWidth * categories.Count), 26);
        using (var trackPath = CreateRoundedPath(track, 10))
        using (var trackFill = new SolidBrush(Color.FromArgb(26, 255, 255, 255)))
        using (var trackEdge = new Pen(Color.FromArgb(46, 255, 255, 255), 1))
        {
            g.FillPath(trackFill, trackPath);
            g.DrawPath(trackEdge, trackPath);
        }
        using var font = ZenithFontManager.Create(9, FontStyle.Regular);
        using var boldFont = ZenithFontManager.Create(9, FontStyle.Bold);
        using var fmt = GeniusDraw.Center();
        for (var i = 0; i < categories.Count; i++)
        {
            var name = categories[i];
            var rect = new Rectangle(margin + i * tabWidth + 2, track.Y + 2, tabWidth - 4, track.Height - 4);
            // A dragged tab is drawn as a dashed ghost outline, with normal styling skipped.
            if (_isDraggingCategory && i == _dragCategoryIndex)
            {
                using var ghost = new Pen(Color.FromArgb(150, Color.White), 1.2f)
                { DashStyle = DashStyle.Dash };
                using var gp = CreateRoundedPath(rect, 8);
                g.DrawPath(ghost, gp);
                using var gb = new SolidBrush(Color.FromArgb(110, Color.White));
                g.DrawString(name, font, gb, rect, fmt);
                continue;
            }
            var active = string.Equals(Config.ActiveCategory, name, StringComparison.OrdinalIgnoreCase);
            var hover = rect.Contains(_lastHoverPoint);
            // The active tab gets an accent fill at alpha 150 and a lightened border. A hovered,
            // inactive tab gets only a faint white fill.
            if (active || hover)
            {
                var tabAccent = GeniusSkins.AccentColor;
                using var path = CreateRoundedPath(rect, 8);
                using var fill = new SolidBrush(active
                    ? Color.FromArgb(150, tabAccent)
                    : Color.FromArgb(34, 255, 255, 255));
                g.FillPath(fill, path);
                if (active)
                {
                    using var pen = new Pen(Color.FromArgb(220, GeniusDraw.Mix(tabAccent, Color.White, 0.35f)), 1);
                    g.DrawPath(pen, path);
                }
            }
            using var text = new SolidBrush(active ? Color.White : Color.FromArgb(225, 255, 255, 255));
            g.DrawString(name, active ? boldFont : font, text, rect, fmt);
        }
    }

    /// <summary>
    /// 0x0203 is the Win32 left-button double-click message.
    /// </summary>
    private const uint WmLButtonDoubleClick = 0x0203;

    /// <summary>
    /// Acts only while the tile is hidden at the edge. Returning true marks the message as
    /// consumed.
    /// </summary>
    private bool HandleEdgeHandleMessage(uint msg)
    {
        if (!Config.EdgeHidden) return false;
        switch (msg)
        {
            case WM_LBUTTONDOWN: ShowFromEdge(); return true;
            // A double-click is consumed with no action of its own.
            case WmLButtonDoubleClick: return true;
            case WM_RBUTTONUP:
            {
                GetCursorPos(out var pt);
                // Captures this in a local for use by the menu callbacks.
                var me = this;
                var title = GeniusMenus.CleanTitle(Config.Title);
                var menu = new List<GeniusMenuItem>
                {
                    new("滑出收纳盒", Config.EdgeSide switch
                    {
                        "left" => "chevron-right",
                        "top" => "chevron-down",
                        _ => "chevron-left"
                    }, () => me.ShowFromEdge()),
                    new("取消侧边收纳", "restore", () =>
                    {
                        // Shows the tile first, then undocks it. It then places the tile 40 units
                        // inside the working area: Y for a top edge, X otherwise, with the right
                        // case also subtracting the window width.
                        me.ShowFromEdge();
                        me.Config.EdgeDocked = false;
                        var work = Screen.FromPoint(
                            new Point(me.Config.X + 10, me.Config.Y + 10)).WorkingArea;
                        if (me.Config.EdgeSide == "top")
                            me.Config.Y = work.Top + P(40);
                        else
                            me.Config.X = me.Config.EdgeSide == "left"
                                ? work.Left + P(40) : work.Right - me.PW - P(40);
                        // Flags 0x0014 are SWP_NOZORDER and SWP_NOACTIVATE: the window moves and
                        // resizes without changing z-order or focus. A state-change notification
                        // and a re-render follow.
                        SetWindowPos(me.Hwnd, IntPtr.Zero, me.Config.X, me.Config.Y, me.PW, me.P(me.Config.Height), 0x0014u);
                        me._onStateChanged();
                        me.Render();
                    })
                };
                GeniusMenuWindow.ShowAt(title, menu, pt.x, pt.y, "other");
                return true;
            }
            // Hover is set and rendered only on the first move. The message still returns false,
            // so default handling continues.
            case WM_MOUSEMOVE:
                if (!_edgeHandleHover)
                {
                    _edgeHandleHover = true;
                    Render();
                }
                return false;
            default:
                return false;
        }
    }

    private bool IsGeniusHomePanel =>
        Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome;

    /// <summary>
    /// Index 0 is the rightmost button, and higher indexes step left. On the breathe skin the
    /// buttons are 28-unit squares 8 apart, 21 units from the right and top, so index 1 sits at
    /// Width-85.
    /// </summary>
    private Rectangle GeniusHeaderButton(int index)
    {
        if (IsBreatheSkin)
        {
            const int d = 28;
            const int gap = 8;
            var x = Config.Width - 21 - d - index * (d + gap);
            return new Rectangle(x, 21, d, d);
        }
        var w = 26;
        // Other skins use 26-unit buttons with a 31-unit step, inset by GPad from the right and
        // top.
        return new Rectangle(Config.Width - GPad - w - index * 31, GPad, w, 26);
    }

    private string GeniusHomeTitle
    {
        get
        {
            // The title is sanitized for GDI drawing and trimmed. A blank result falls back to the
            // default home name.
            var title = ZenithGlassRenderer.SanitizeGdiString(Config.Title).Trim();
            return string.IsNullOrWhiteSpace(title) ? "天才猫桌面" : title;
        }
    }
}
