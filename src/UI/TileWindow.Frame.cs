/*
 * Draws one TileWindow in two ways, sharing the same foreground routine. RenderToBitmap draws the
 * glass background and the foreground into separate premultiplied-ARGB bitmaps at logical size,
 * composites them, and returns a new bitmap for the caller to own. Render paints the live layered
 * window at physical size. It caches the background glass in _cachedGlassCard and reuses it until
 * the width, height, surface alpha, glass skin key or theme color changes. It then draws the
 * foreground over that cache at the _ui scale on every call and pushes the result with
 * UpdateLayeredWindow. The remaining static and instance helpers paint pill, card, panel and
 * header surfaces for the chosen skin.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RChineseLunisolarCalendar = System.Globalization.ChineseLunisolarCalendar;
using RGregorianCalendar = System.Globalization.GregorianCalendar;
using RJapaneseCalendar = System.Globalization.JapaneseCalendar;
using RKoreanCalendar = System.Globalization.KoreanCalendar;
using RCalendar = System.Globalization.Calendar;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Native;
using CFontManager = VelteRix.Prototype.Services.ZenithFontManager;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Draws the collapsed tile as a radius-16 pill and returns early for rectangles narrower
        /// than 10 px. With an underlay it uses the breathe or Genius skin glass. Otherwise it
        /// stacks three layers: a vertical dark gradient, a white highlight over the top half
        /// clipped to the pill, and a thin white outline.
        /// </summary>
        private static void DrawCollapsedBoxPill(Graphics g, Rectangle r, bool hasUnderlay)
        {
            if (r.Width < 10) return;

            if (hasUnderlay)
            {
                if (IsBreatheSkin) DrawBreatheBoxGlass(g, r, null, 16);
                else GeniusDraw.FillSkinGlass(g, r, 16, GeniusSkins.Boxes);
                return;
            }

            using (var path = ZenithGlassRenderer.CreateRoundedPath(r, 16))
            {
                // 主页语言里的 panel-native 深色毛玻璃。
                using (var b1 = new LinearGradientBrush(
                    new Rectangle(r.X, r.Y - 1, r.Width, r.Height + 2),
                    Color.FromArgb(232, 52, 62, 88),
                    Color.FromArgb(232, 34, 41, 60), 90f))
                    g.FillPath(b1, path);
                // Both gradient rectangles are slightly larger than the areas they fill, so every
                // filled pixel falls inside the brush rectangle and no repeated band of the
                // gradient shows at an edge.
                using (var lb = new LinearGradientBrush(
                    new Rectangle(r.X, r.Y, r.Width, r.Height / 2 + 1),
                    Color.FromArgb(40, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90f))
                {
                    // Clipping to the path keeps the square highlight inside the rounded corners.
                    // Restoring the saved state returns the caller's clip, so later drawing is not
                    // confined to the pill.
                    var st = g.Save(); g.SetClip(path);
                    g.FillRectangle(lb, new Rectangle(r.X, r.Y, r.Width, r.Height / 2));
                    g.Restore(st);
                }
                using (var bp = new Pen(Color.FromArgb(110, 255, 255, 255), 1f))
                    g.DrawPath(bp, path);
            }
        }

        /// <summary>
        /// Paints a radius-22 glass card and skips it if either side is under 10 px. flatSide is
        /// passed unchanged to the breathe or Genius glass painter, and null means every side stays
        /// rounded.
        /// </summary>
        private static void DrawFigure2BoxGlassCard(Graphics g, Rectangle cardRect, string? flatSide = null)
        {
            if (cardRect.Width < 10 || cardRect.Height < 10) return;

            if (IsBreatheSkin)
            {
                DrawBreatheBoxGlass(g, cardRect, flatSide, 22);
                return;
            }

            GeniusDraw.FillSkinGlass(g, cardRect, 22, GeniusSkins.Boxes, flatSide);
        }

        /// <summary>
        /// Uses the same size guard and radius 22 as the box card, but fills with the home-panel
        /// look under the breathe skin and the Genius panel fill otherwise.
        /// </summary>
        private static void DrawFigure5OrganizePanelSurface(Graphics g, Rectangle cardRect)
        {
            if (cardRect.Width < 10 || cardRect.Height < 10) return;
            if (IsBreatheSkin)
            {
                DrawBreatheHomePanel(g, cardRect);
                return;
            }

            GeniusDraw.FillPanel(g, cardRect, 22);
        }

        /// <summary>
        /// Builds a box header from left to right: an icon badge, then either inline category tabs
        /// or the title, then the edge-tuck, expand, more and stow buttons. The badge colors come
        /// from Config.Id joined with the cleaned title, so two boxes with the same title can still
        /// differ.
        /// </summary>
        private void DrawFigure2BoxHeader(Graphics g, int width, bool isInteractive)
        {
            var title = GeniusMenus.CleanTitle(Config.Title);
            var accentPair = GeniusPalette.PickFolderColor(Config.Id + title, 0);
            var badge = new Rectangle(14 + BoxHeaderLeftInset, 9, 26, 26);
            GeniusDraw.DrawBadge(g, badge, accentPair.Item1, accentPair.Item2, GeniusIcons.PickBoxIcon(title), 8);

            if (InlineTabs)
            {
                DrawInlineCategoryTabs(g);
            }
            else
            {
                using (var titleFont = CFontManager.Create(12.5f, FontStyle.Bold))
                using (var sf = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter })
                {
                    // The shadow copy sits 1 px right and below the white title. The text width is
                    // clamped to at least 10. For example, width 120, badge.Right 40 and a reserve
                    // of 80 give 120-40-9-80 = -9, which becomes 10.
                    using (var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                        g.DrawString(title, titleFont, shadow, new Rectangle(badge.Right + 10, 10, Math.Max(10, width - badge.Right - 9 - BoxHeaderRightReserve), 26), sf);
                    g.DrawString(title, titleFont, Brushes.White, new Rectangle(badge.Right + 9, 9, Math.Max(10, width - badge.Right - 9 - BoxHeaderRightReserve), 26), sf);
                }
            }

            DrawEdgeTuckButton(g, isInteractive);
            DrawCollapsedExpandButton(g, isInteractive);

            var moreRect = BoxMoreButtonRect();
            if (IsBreatheSkin)
            {
                // The breathe skin draws its more button as a 28x28 square raised 3 px. The
                // rectangle is replaced before the hover test, so hover uses the drawn shape.
                moreRect = new Rectangle(moreRect.X, moreRect.Y - 3, 28, 28);
            }
            // Hover shows only on interactive passes. RenderToBitmap passes false, so its output
            // never shows a hovered button.
            bool moreHover = isInteractive && moreRect.Contains(_lastHoverPoint);

            if (IsBreatheSkin)
            {
                DrawBreatheMoreButton(g, moreRect, moreHover);
            }
            else
            {
                // The non-breathe more button is a radius-8 plate. Hover raises the fill alpha
                // from 40 to 80 and the border alpha from 90 to 140. A dots icon sits in a 14x8
                // area inset 7 px.
                using (var path = ZenithGlassRenderer.CreateRoundedPath(moreRect, 8))
                using (var fill = new SolidBrush(moreHover ? Color.FromArgb(80, 255, 255, 255) : Color.FromArgb(40, 255, 255, 255)))
                using (var pen = new Pen(Color.FromArgb(moreHover ? 140 : 90, 255, 255, 255), 1f))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(pen, path);
                }
                GeniusIcons.Draw(g, "dots-h", new RectangleF(moreRect.X + 7, moreRect.Y + 7, 14, 8), Color.White, 1.5f);
            }

            DrawStowButton(g);
            // Stores the final more-button rectangle under the key "box_more_menu". This appends
            // one entry each time the header is drawn.
            _todoHomeActionRects.Add((moreRect, "box_more_menu"));
        }

        /// <summary>
        /// Paints a header band up to 42 px tall inside a radius-24 card and does nothing when
        /// either side is under 24. The top alpha is 98 + surfaceAlpha/2, clamped to 150..222. For
        /// example, 200 gives 198, and 40 gives 118, which rises to 150. The lower stop is 24 less.
        /// </summary>
        private static void DrawWorkspaceTileHeaderSurface(Graphics g, Rectangle cardRect, int surfaceAlpha)
        {
            if (cardRect.Width < 24 || cardRect.Height < 24) return;

            int headerH = Math.Min(42, cardRect.Height);
            var headerRect = new Rectangle(cardRect.Left, cardRect.Top, cardRect.Width, headerH);
            int topAlpha = Math.Clamp(98 + (surfaceAlpha / 2), 150, 222);

            using (var clipPath = ZenithGlassRenderer.CreateRoundedPath(cardRect, 24))
            {
                var state = g.Save();
                g.SetClip(clipPath);
                using (var headerBrush = new LinearGradientBrush(
                           headerRect,
                           Color.FromArgb(topAlpha, 253, 254, 255),
                           Color.FromArgb(Math.Max(110, topAlpha - 24), 237, 242, 250),
                           90f))
                {
                    g.FillRectangle(headerBrush, headerRect);
                }
                // The clip is restored before the divider and gloss lines are drawn. The divider
                // spans the card inset 2 px on one row above the header's bottom edge. The gloss
                // line is inset 14 px to stay clear of the rounded corners.
                g.Restore(state);

                using var divider = new Pen(Color.FromArgb(58, 95, 112, 138), 1f);
                g.DrawLine(divider, cardRect.Left + 2, headerRect.Bottom - 1, cardRect.Right - 2, headerRect.Bottom - 1);

                using var gloss = new Pen(Color.FromArgb(108, 255, 255, 255), 1f);
                g.DrawLine(gloss, cardRect.Left + 14, cardRect.Top + 1, cardRect.Right - 14, cardRect.Top + 1);
            }
        }

        /// <summary>
        /// Overlays a faint radius-28 card with a white fill at alpha 24 and an outline at alpha
        /// 32.
        /// </summary>
        private void DrawWorkspaceGlassCard(Graphics g, Rectangle cardRect, int surfaceAlpha)
        {
            using (var path = ZenithGlassRenderer.CreateRoundedPath(cardRect, 28))
            {
                using (var fill = new SolidBrush(Color.FromArgb(24, 255, 255, 255)))
                    g.FillPath(fill, path);

                using (var border = new Pen(Color.FromArgb(32, 255, 255, 255), 1f))
                    g.DrawPath(border, path);
            }
        }

        private void DrawCompactHomeHeader(Graphics g, int width, bool isInteractive)
        {
            DrawCompactClockPill(g, width, isInteractive);
        }

        /// <summary>
        /// Draws everything above the glass in logical coordinates: the header chosen by tile type
        /// and state, the optional category bar, the body chosen by type and view mode, and a
        /// resize grip. Render sets the _ui scale before calling this.
        /// </summary>
        private void RenderForegroundContent(Graphics graphics, int width, int height, bool isInteractive)
        {
            var themeColor = ColorTranslator.FromHtml(Config.ThemeColorHex);

            // This local helper draws the hover plate behind a header button. The "mineradio" skin
            // gets a capsule tinted with the theme color. Other skins get a radius-12 white plate.
            void DrawHeaderBtnHover(Rectangle btnRect)
            {
                using (var path = Config.SkinStyle == "mineradio" ? ZenithGlassRenderer.CreateCapsulePath(btnRect) : ZenithGlassRenderer.CreateRoundedPath(btnRect, 12))
                {
                    Color fillColor = Config.SkinStyle == "mineradio" ? Color.FromArgb(50, themeColor) : Color.FromArgb(48, 255, 255, 255);
                    Color penColor = Config.SkinStyle == "mineradio" ? Color.FromArgb(140, themeColor) : Color.FromArgb(80, 255, 255, 255);
                    using (var fill = new SolidBrush(fillColor))
                    using (var pen = new Pen(penColor, 1f))
                    {
                        graphics.FillPath(fill, path);
                        graphics.DrawPath(pen, path);
                    }
                }
            }

            bool lightSkin = string.Equals(Config.SkinStyle, "softui", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Config.SkinStyle, "light", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Config.SkinStyle, "fluent", StringComparison.OrdinalIgnoreCase);

            string myTitle = Config.Title;
            // Titles longer than 12 characters keep their first 10 characters plus "...". A
            // 15-character title therefore becomes 13 characters.
            if (myTitle.Length > 12) myTitle = myTitle.Substring(0, 10) + "...";

            bool showCollapsedClock = Config.Type == VelteRix.Prototype.Storage.TileType.TodoBox && Config.HasDesktopAssistantHome && Config.IsCollapsed;
            bool showGeniusHomeHeader = Config.Type == VelteRix.Prototype.Storage.TileType.TodoBox && Config.HasDesktopAssistantHome && !Config.IsCollapsed;

            if (showCollapsedClock)
            {
                DrawCompactHomeHeader(graphics, width, isInteractive);
            }
            else if (showGeniusHomeHeader)
            {
                DrawGeniusHomeHeader(graphics, width, isInteractive);
            }
            else
            {
                bool isTodoBoxHeader = Config.Type == VelteRix.Prototype.Storage.TileType.TodoBox;
                if (isTodoBoxHeader)
                {
                    var btnRect = new Rectangle(12, 8, 24, 24);
                    bool headerInteractive = isInteractive && btnRect.Contains(_lastHoverPoint);
                    if (isInteractive && headerInteractive) DrawHeaderBtnHover(btnRect);
                    VectorIconRenderer.DrawSearchIcon(graphics, 16f, 14f, 14f, headerInteractive, lightSkin);

                    using (var font = CFontManager.Create(10f, FontStyle.Bold))
                    using (var brush = new SolidBrush(lightSkin ? Color.FromArgb(30, 41, 59) : Color.White))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        graphics.DrawString(myTitle, font, brush, new Rectangle(40, 8, width - 180, 24), sf);
                }
                else
                {
                    DrawFigure2BoxHeader(graphics, width, isInteractive);
                }
            }

            if (!Config.IsCollapsed && HasCategoryBar && !IsTodoHome && !InlineTabs) DrawCategoryBar(graphics);

            if (!Config.IsCollapsed)
            {
                if (Config.Type == VelteRix.Prototype.Storage.TileType.FolderPortal) RenderFolderPortal(graphics);
                else if (Config.Type == VelteRix.Prototype.Storage.TileType.TodoBox) RenderTodoBox(graphics);
                else if (Config.ViewMode == VelteRix.Prototype.Storage.TileViewMode.Grid) RenderDesktopGrid(graphics);
                else RenderCompactList(graphics);

                if (!Config.IsLocked)
                {
                    if (!IsGeniusHomePanel || !IsTodoHome)
                    {
                        using var gripPen = new Pen(Color.FromArgb(80, 255, 255, 255), 1.2f);
                        graphics.DrawLine(gripPen, width - 14, height - 6, width - 6, height - 14);
                        graphics.DrawLine(gripPen, width - 10, height - 6, width - 6, height - 10);
                    }
                }
            }

        }

        /// <summary>
        /// Height is 42 when collapsed. The card is one pixel smaller than the bitmap so its
        /// outline stays inside. No _ui scale is applied, so the result has the logical size.
        /// </summary>
        public Bitmap RenderToBitmap()
        {
            int height = Config.IsCollapsed ? 42 : Config.Height;
            var cardRect = new Rectangle(0, 0, Config.Width - 1, height - 1);
            int surfaceAlpha = GetSurfaceAlpha(Config.OpacityPercent);

            using var background = new Bitmap(Config.Width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var backgroundGraphics = Graphics.FromImage(background))
            {
                backgroundGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                backgroundGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                backgroundGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                backgroundGraphics.CompositingQuality = CompositingQuality.HighQuality;

                DrawTileSurface(backgroundGraphics, cardRect, surfaceAlpha);
            }

            using var foreground = new Bitmap(Config.Width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var foregroundGraphics = Graphics.FromImage(foreground))
            {
                foregroundGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                foregroundGraphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                foregroundGraphics.TextContrast = 2;
                foregroundGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                foregroundGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                foregroundGraphics.CompositingQuality = CompositingQuality.GammaCorrected;

                RenderForegroundContent(foregroundGraphics, Config.Width, height, isInteractive: false);
            }

            var rendered = new Bitmap(Config.Width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // Background and foreground are composited into a third bitmap. The two sources are
            // disposed when the method returns, and the caller must dispose the returned bitmap.
            ZenithGlassRenderer.CompositeForegroundOverBackground(background, foreground, rendered);
            return rendered;
        }

        /// <summary>
        /// Each early-return guard below stops the frame before any window update.
        /// </summary>
        public void Render()
        {
            if (Hwnd == IntPtr.Zero) return;
            // A tile nested in another is painted only while its flyout is open.
            if (Config.InNest && !_flyoutActive) return;
            // The cache key below does not include _ui, so a change in scale has to drop the
            // cached glass here.
            if (RefreshUiScale()) { _cachedGlassCard?.Dispose(); _cachedGlassCard = null; }
            if (_edgeAnimating) return;
            // Once dragging has ended, any leftover move layer is removed before normal painting.
            if (!_isDragging && _moveLayer != null) DropMoveLayer();

            // An edge-hidden tile gets a zero-size shape and draws its edge handle instead of the
            // card.
            if (Config.EdgeHidden)
            {
                ApplyWindowShape(0, 0, false);
                RenderEdgeHandle();
                UpdateEdgeBridge();
                return;
            }

            // The guard flag makes this run once per window, so a tag the user picks later is not
            // overwritten.
            if (IsGeniusHomePanel && !_geniusHomeNormalized)
            {
                _geniusHomeNormalized = true;
                // 主页面板默认选中「主页」标签。
                Config.ActiveTodoTag = "主页";
            }

            // EnsureGeniusHomeSize runs before the height is read, so any size it sets is used
            // below. PW and P(...) give the physical pixel size, and the last argument is true
            // only when expanded.
            EnsureGeniusHomeSize();
            int height = Config.IsCollapsed ? 42 : Config.Height;
            ApplyWindowShape(PW, P(height), !Config.IsCollapsed);

            var cardRect = new Rectangle(0, 0, Config.Width - 1, height - 1);
            int surfaceAlpha = GetSurfaceAlpha(Config.OpacityPercent);

            // The glass is rebuilt only when a key value differs. Its bitmap has physical size and
            // is drawn under the _ui scale.
            if (_cachedGlassCard == null || _cachedGlassW != Config.Width || _cachedGlassH != height || _cachedGlassAlpha != surfaceAlpha || _cachedGlassSkin != GlassCacheKey || _cachedGlassTheme != Config.ThemeColorHex)
            {
                _cachedGlassCard?.Dispose();
                _cachedGlassCard = new Bitmap(PW, P(height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (var g = Graphics.FromImage(_cachedGlassCard))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.ScaleTransform(_ui, _ui);

                    // Wallpaper underlay takes priority over the flyout solid panel. The tile
                    // surface is skipped only when the flyout panel was drawn for an expanded
                    // tile. A collapsed flyout gets both the panel and the surface.
                    bool flyoutDraw = _flyoutActive && !UsesWallpaperUnderlay && !Config.IsCollapsed;
                    if (UsesWallpaperUnderlay) DrawWallpaperUnderlay(g, cardRect);
                    else if (_flyoutActive) DrawFlyoutSolidPanel(g, cardRect);
                    if (!flyoutDraw) DrawTileSurface(g, cardRect, surfaceAlpha);
                }
                _cachedGlassW = Config.Width; _cachedGlassH = height; _cachedGlassAlpha = surfaceAlpha; _cachedGlassSkin = GlassCacheKey;
                _cachedGlassTheme = Config.ThemeColorHex;
            }

            Bitmap cachedGlass = _cachedGlassCard;
            Bitmap? drawSource = null;
            // The dock preview draws onto a clone, so the green outline and tint never reach the
            // cache. The clone is disposed once the frame is drawn.
            if (_isDockPreviewActive)
            {
                drawSource = (Bitmap)_cachedGlassCard.Clone();
                using var g = Graphics.FromImage(drawSource);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.ScaleTransform(_ui, _ui);
                using var glowPen = new Pen(Color.FromArgb(240, 0, 220, 160), 2.5f);
                using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(1, 1, Config.Width - 3, height - 3), 8);
                g.DrawPath(glowPen, path);
                using var fillBrush = new SolidBrush(Color.FromArgb(35, 0, 220, 160));
                g.FillPath(fillBrush, path);
                cachedGlass = drawSource;
            }

            var gdiBitmap = new Bitmap(PW, P(height), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                using (var g = Graphics.FromImage(gdiBitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.TextContrast = 2;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.GammaCorrected;

                    // The cached glass is already at physical size, so it is drawn before the
                    // scale transform. Only the foreground is scaled.
                    g.DrawImageUnscaled(cachedGlass, 0, 0);
                    g.ScaleTransform(_ui, _ui);
                    RenderForegroundContent(g, Config.Width, height, isInteractive: true);
                }
                drawSource?.Dispose();

                // The debug snapshot and PromoCapture both receive the finished frame. It is
                // disposed in the finally block, so any handler must copy it rather than keep it.
                TrySaveDebugSnapshot(gdiBitmap);
                PromoCapture?.Invoke(gdiBitmap);

                // Sets up the GDI chain: a screen DC, a compatible memory DC, and an HBITMAP made
                // with a fully transparent background color, selected into the memory DC.
                var screenDc = Win32.GetDC(IntPtr.Zero);
                var memDc = Win32.CreateCompatibleDC(screenDc);
                var hBitmap = gdiBitmap.GetHbitmap(Color.FromArgb(0));
                var oldBitmap = Win32.SelectObject(memDc, hBitmap);

                var topPos = new Win32.POINT(Config.X, Config.Y);
                var bitmapSize = new Win32.SIZE(PW, P(height));
                var srcPos = new Win32.POINT(0, 0);
                // Source-over blending with constant alpha 255 and AC_SRC_ALPHA lets each pixel's
                // premultiplied alpha control transparency. The window is moved to Config.X,
                // Config.Y in the same call.
                var blend = new Win32.BLENDFUNCTION
                {
                    BlendOp = Win32.AC_SRC_OVER,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = Win32.AC_SRC_ALPHA
                };

                Win32.UpdateLayeredWindow(Hwnd, screenDc, ref topPos, ref bitmapSize, memDc, ref srcPos, 0, ref blend, Win32.ULW_ALPHA);

                // The old bitmap is selected back before the HBITMAP is deleted, because GDI
                // should not delete an object still selected into a DC. The DCs are then released
                // in reverse order of creation.
                Win32.SelectObject(memDc, oldBitmap);
                Win32.DeleteObject(hBitmap);
                Win32.DeleteDC(memDc);
                Win32.ReleaseDC(IntPtr.Zero, screenDc);

                UpdateEdgeBridge();
            }
            finally
            {
                // The frame bitmap is disposed even when drawing or the layered update throws.
                gdiBitmap.Dispose();
            }
        }
    }
}
