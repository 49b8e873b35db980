/*
 * Paints the content area of a tile window with GDI+ in three modes: a desktop-style icon grid, a
 * compact one-line-per-item list, and a folder portal that lists directory entries as a grid or as
 * rows. Each renderer takes its viewport from GetContentTop and the window height, clamps its
 * scroll offset against the total content height, and clips drawing to the viewport. It skips
 * items outside the viewport, then restores the previous clip and paints a scrollbar thumb. The
 * two normal views read Config.Items through GetVisibleItemIndices and GetItemBoundsBySeq and
 * share _normalScrollOffset. The portal reads _portal.GetItems and uses _portalScrollOffset, and
 * its drawing, GetPortalItemIndexAt and GetPortalContentTotalHeight repeat the same cell sizes and
 * paddings, so all three must change together.
 */
using System.Drawing;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.FileSystem;

namespace VelteRix.Prototype.UI;

public partial class TileWindow
{
    // ==========================================
    // ICON DISPLAY WINDOW DRAWING ROUTINES
    // ==========================================
    private void RenderDesktopGrid(Graphics g)
    {
        // A collapsed window counts as 42 px tall. The viewport height is the window height minus
        // the content top minus an 8 px bottom margin. For example, a height of 300 with a top of
        // 48 gives 244. When collapsed with a top of 48, the result is 42 - 48 - 8 = -14, so
        // nothing is drawn.
        int windowHeight = Config.IsCollapsed ? 42 : Config.Height;
        int top = GetContentTop();
        int bottomLimit = windowHeight - top - 8;
        if (bottomLimit <= 0)
            return;

        // The empty state is drawn before any clip or scroll handling, so the early return has no
        // clip to restore.
        var visibleIndices = GetVisibleItemIndices();
        if (visibleIndices.Count == 0)
        {
            var emptyRect = new Rectangle(12, top, Config.Width - 24, bottomLimit);
            ZenithGlassRenderer.DrawEmptyState(g, emptyRect);
            return;
        }

        // This clamps the shared scroll offset into [0, maxScroll] on every paint, so a stale
        // offset is corrected after items are removed or the window grows. For example, content of
        // 500 in a 244 px viewport gives maxScroll 256. Content that fits gives 0, which resets
        // the offset.
        int contentTotalHeight = GetNormalContentTotalHeight();
        int maxScroll = Math.Max(0, contentTotalHeight - bottomLimit);
        _normalScrollOffset = Math.Clamp(_normalScrollOffset, 0, maxScroll);

        using Font titleFont = ZenithFontManager.Create(9F);

        var viewportRect = new Rectangle(0, top, Config.Width, bottomLimit);
        // The previous clip is kept so it can be put back once the items and rubber band are
        // drawn.
        var oldClip = g.Clip;
        g.SetClip(viewportRect);

        using var stringFormat = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Near,
            Trimming = StringTrimming.EllipsisCharacter
        };

        // The theme colour is parsed once per paint and reused for every selected or hover card.
        Color hexThemeBeforeDraw = ColorTranslator.FromHtml(Config.ThemeColorHex);

        // seq is the position among visible items and drives layout through GetItemBoundsBySeq.
        // itemIndex indexes Config.Items and is what the selection set stores.
        for (int seq = 0; seq < visibleIndices.Count; seq++)
        {
            int itemIndex = visibleIndices[seq];
            var rect = GetItemBoundsBySeq(seq);

            // Cull items wholly outside the viewport. The upper test allows a 10 px
            // margin so a partly scrolled-off row still draws under the clip.
            if (rect.Bottom < top - 10 || rect.Top > windowHeight)
                continue;

            // Selection wins over hover, so a selected item under the cursor still shows the
            // selected card. Hover is tested against the last recorded mouse point, so it only
            // changes on a repaint.
            bool isSelected = _selectedIndices.Contains(itemIndex);
            bool isItemHovered = rect.Contains(_lastHoverPoint);

            // Skin names are compared exactly. "modern" and "apple" share one card style, and any
            // other value falls back to the capsule. The default hover capsule takes no theme
            // colour.
            if (isSelected)
            {
                if (Config.SkinStyle == "softui")
                {
                    ZenithGlassRenderer.DrawSoftUiItemSelectedCard(g, rect, hexThemeBeforeDraw);
                }
                else if (Config.SkinStyle == "mineradio")
                {
                    ZenithGlassRenderer.DrawMineradioItemSelectedCard(g, rect, hexThemeBeforeDraw);
                }
                else if (Config.SkinStyle == "cinematic")
                {
                    ZenithGlassRenderer.DrawCinematicItemSelectedCard(g, rect, hexThemeBeforeDraw);
                }
                else if (Config.SkinStyle == "modern"
                    || Config.SkinStyle == "apple")
                {
                    ZenithGlassRenderer.DrawModernItemSelectedCard(g, rect, hexThemeBeforeDraw);
                }
                else
                {
                    ZenithGlassRenderer.DrawItemSelectedCapsule(g, rect, hexThemeBeforeDraw);
                }
            }
            else if (isItemHovered)
            {
                if (Config.SkinStyle == "softui")
                {
                    ZenithGlassRenderer.DrawSoftUiItemHoverCard(g, rect, hexThemeBeforeDraw);
                }
                else if (Config.SkinStyle == "mineradio")
                {
                    ZenithGlassRenderer.DrawMineradioItemHoverCard(g, rect, hexThemeBeforeDraw);
                }
                else if (Config.SkinStyle == "cinematic")
                {
                    ZenithGlassRenderer.DrawCinematicItemHoverCard(g, rect, hexThemeBeforeDraw);
                }
                else if (Config.SkinStyle == "modern"
                    || Config.SkinStyle == "apple")
                {
                    ZenithGlassRenderer.DrawModernItemHoverCard(g, rect, hexThemeBeforeDraw);
                }
                else
                {
                    ZenithGlassRenderer.DrawItemHoverCapsule(g, rect);
                }
            }

            var item = Config.Items[itemIndex];

            // Dimming applies only to items that are neither selected nor hovered, so pointing at
            // or selecting a stale item shows it at full strength.
            bool staleDim = !isSelected && !isItemHovered && UsageTracker.IsStale(Config, item);

            // Image files ask ThumbAsync for a 48×48 thumbnail, which reports through thumbPending
            // whether one is still being produced. If no image comes back and nothing is pending,
            // a shell icon is requested instead. Empty paths and paths prefixed "app:" or "dir:"
            // never reach IconAsync and end up with the built-in fallback art.
            bool isSquareImageFile = ThumbnailCacheService.IsImageFile(item.FilePath);
            bool thumbPending = false;
            Bitmap? itemIcon = isSquareImageFile
                ? ThumbAsync(item.FilePath, 48, 48, out thumbPending)
                : null;

            if (itemIcon is null && !thumbPending)
            {
                if (!string.IsNullOrEmpty(item.FilePath) && !item.FilePath.StartsWith("app:") && !item.FilePath.StartsWith("dir:"))
                {
                    itemIcon = IconAsync(item.FilePath, item.IsDirectory, out thumbPending);
                }
            }

            // The icon square is centred horizontally in the card, 7 px below its top. For
            // example, an 80 px card puts it at rect.X + 16.
            int iconX = rect.X + (rect.Width - 48) / 2;
            int iconY = rect.Y + 7;
            // There are three outcomes. A pending load draws a placeholder. A loaded bitmap draws
            // at 0.42 opacity when stale. If nothing is available, the item gets folder or app
            // art, which is never dimmed.
            if (itemIcon is null && thumbPending)
            {
                DrawIconPlaceholder(g, new Rectangle(iconX, iconY, 48, 48));
            }
            else if (itemIcon != null)
            {
                if (staleDim)
                {
                    DrawImageFaded(g, itemIcon, new Rectangle(iconX, iconY, 48, 48), 0.42f);
                }
                else
                {
                    // The whole source bitmap is scaled into the 48×48 square, whatever its pixel
                    // size.
                    g.DrawImage(itemIcon,
                        new Rectangle(iconX, iconY, 48, 48),
                        0, 0, itemIcon.Width, itemIcon.Height, GraphicsUnit.Pixel);
                }
            }
            else
            {
                if (item.IsDirectory)
                {
                    // The folder image, when available, is inset to 44×40 inside the 48 px square
                    // at offset (2, 4).
                    var v3Img = GetModernAppIconImage("folder_yellow.png");
                    if (v3Img != null)
                    {
                        g.DrawImage(v3Img, new Rectangle(iconX + 2, iconY + 4, 44, 40));
                    }
                    else
                    {
                        VectorIconRenderer.DrawFolderIcon(g, iconX, iconY, 48);
                    }
                }
                else
                {
                    VectorIconRenderer.DrawAppIcon(g, iconX, iconY, 48);
                }
            }

            // The title box overhangs the card by 1 px on each side. That full width is also the
            // limit TruncateIconTitle works against.
            int titleBoxW = rect.Width + 2;
            int titleBoxX = rect.X - 1;
            float titleMaxW = titleBoxW;
            string cleanedTitle = CleanDisplayTitle(item.Title);
            string displayIconTitle = TruncateIconTitle(cleanedTitle, titleFont, titleMaxW, g);

            // The title starts 4 px below the 48 px icon, in a box 32 px tall.
            int titleY = iconY + 48 + 4;
            var titleRect = new Rectangle(titleBoxX, titleY, titleBoxW, 32);
            // For Box tiles, the shadowed label is drawn through TextBitmapCache. The stale state
            // is folded into the cache key through LabelShadowAlpha, so dim and normal labels do
            // not share a bitmap. The lambda paints onto the cache's own surface. When Draw
            // returns false, the same helper paints straight onto g instead.
            if (Config.Type == TileType.Box)
            {
                // Pre-rendered shadow+text bitmap (cached by title+font+width).
                bool staleNow = staleDim;
                // Stale labels use white at alpha 150 instead of opaque white.
                Color col = staleNow ? Color.FromArgb(150, 255, 255, 255) : Color.White;
                string cacheKey = "boxlabel" + LabelShadowAlpha(staleNow);
                if (!TextBitmapCache.Draw(g, cacheKey, displayIconTitle, titleFont, titleRect, stringFormat, col,
                    (bg, r) => DrawIconLabel(bg, displayIconTitle, titleFont, r, stringFormat, staleNow)))
                {
                    DrawIconLabel(g, displayIconTitle, titleFont, titleRect, stringFormat, staleNow);
                }
            }
            else
            {
                // Other tile types draw haloed text: dark slate on the softui skin, white on every
                // other skin.
                ZenithGlassRenderer.DrawDesktopTextWithHalo(g, displayIconTitle, titleFont, titleRect, stringFormat,
                    Config.SkinStyle == "softui"
                        ? Color.FromArgb(30, 41, 59) : Color.White);
            }
        }

        // The rectangle is normalised from the drag's start and current corners, so any drag
        // direction works. For example, a start of (100,50) and a current point of (40,90) give x
        // 40, y 50, w 60, h 40. It only appears once the drag exceeds 1 px on an axis, and it is
        // still under the viewport clip.
        if (_isRubberBandSelecting)
        {
            int x = Math.Min(_rubberBandStart.X, _rubberBandCurrent.X);
            int y = Math.Min(_rubberBandStart.Y, _rubberBandCurrent.Y);
            int w = Math.Abs(_rubberBandCurrent.X - _rubberBandStart.X);
            int h = Math.Abs(_rubberBandCurrent.Y - _rubberBandStart.Y);
            if (w > 1 || h > 1)
            {
                var rubberband = new Rectangle(x, y, w, h);
                using var fillBrush = new SolidBrush(Color.FromArgb(45, 0, 120, 215));
                using var borderPen = new Pen(Color.FromArgb(190, 0, 120, 215));
                g.FillRectangle(fillBrush, rubberband);
                g.DrawRectangle(borderPen, rubberband);
            }
        }

        // Scroll clip ends after rubber-band only — do not re-clip scrollbar to list height
        g.Clip = oldClip;

        // The thumb's length follows the visible fraction of the content, with a minimum of 20 px.
        // Its position follows offset/maxScroll across the track. For example, with bottomLimit
        // 244, content 500 and offset 128: the track is 236, the thumb is max(20, 115) = 115, and
        // barTop = top + 4 + (121 × 0.5 → 60).
        if (contentTotalHeight > bottomLimit && maxScroll > 0)
        {
            int scrollBarH = bottomLimit - 8;
            int barHeight = Math.Max(20, (int)(scrollBarH * (float)bottomLimit / contentTotalHeight));
            int barTop = top + 4 + (int)((scrollBarH - barHeight) * ((float)_normalScrollOffset / maxScroll));
            var barRect = new Rectangle(Config.Width - 6, barTop, 4, barHeight);
            using var barBrush = new SolidBrush(Color.FromArgb(45, 255, 255, 255));
            FillRoundedRectangle(g, barBrush, barRect, 2);
        }
    }

    // ==========================================
    // COMPACT LIST WINDOW DRAWING ROUTINE
    // ==========================================
    private void RenderCompactList(Graphics g)
    {
        // This uses the same viewport, 8 px margin and clamp as the icon grid, on the same
        // _normalScrollOffset. There is no empty-state drawing here.
        int windowHeight = Config.IsCollapsed ? 42 : Config.Height;
        int top = GetContentTop();
        int bottomLimit = windowHeight - top - 8;
        if (bottomLimit <= 0) return;

        int contentTotalHeight = GetNormalContentTotalHeight();
        int maxScroll = Math.Max(0, contentTotalHeight - bottomLimit);
        _normalScrollOffset = Math.Clamp(_normalScrollOffset, 0, maxScroll);

        var viewportRect = new Rectangle(0, top, Config.Width, bottomLimit);
        var oldClip = g.Clip;
        g.SetClip(viewportRect);

        using Font titleFont = ZenithFontManager.Create(9F);
        using Font extFont = ZenithFontManager.Create(7.5F, FontStyle.Bold);
        using var textBrush = new SolidBrush(Color.FromArgb(190, 0, 0, 0));

        Color hexThemeContent = ColorTranslator.FromHtml(Config.ThemeColorHex);

        // The counter is incremented before culling, so it always equals seq + 1. The first, third
        // and later odd items are tinted whatever the scroll position, which keeps the stripes
        // attached to the items.
        int overlayFrameIdx = 0;
        var visibleIndices = GetVisibleItemIndices();
        for (int seq = 0; seq < visibleIndices.Count; seq++)
        {
            int itemIndex = visibleIndices[seq];
            overlayFrameIdx++;
            var rect = GetItemBoundsBySeq(seq);

            if (rect.Bottom < top - 10 || rect.Top > windowHeight)
                continue;

            if (overlayFrameIdx % 2 == 1)
            {
                using var rowTint = new SolidBrush(Color.FromArgb(10, 255, 255, 255));
                // The stripe spans the window width minus 6 px on each side, not the item
                // rectangle.
                g.FillRectangle(rowTint, new Rectangle(6, rect.Y, Config.Width - 12, rect.Height));
            }

            var item = Config.Items[itemIndex];

            bool isSelected = _selectedIndices.Contains(itemIndex);
            bool isItemHovered = rect.Contains(_lastHoverPoint);

            if (isSelected)
            {
                if (Config.SkinStyle == "softui")
                {
                    ZenithGlassRenderer.DrawSoftUiItemSelectedCard(g, rect, hexThemeContent);
                }
                else if (Config.SkinStyle == "mineradio")
                {
                    ZenithGlassRenderer.DrawMineradioItemSelectedCard(g, rect, hexThemeContent);
                }
                else if (Config.SkinStyle == "cinematic")
                {
                    ZenithGlassRenderer.DrawCinematicItemSelectedCard(g, rect, hexThemeContent);
                }
                else if (Config.SkinStyle == "modern"
                    || Config.SkinStyle == "apple")
                {
                    ZenithGlassRenderer.DrawModernItemSelectedCard(g, rect, hexThemeContent);
                }
                else
                {
                    ZenithGlassRenderer.DrawItemSelectedCapsule(g, rect, hexThemeContent);
                }
            }
            else if (isItemHovered)
            {
                if (Config.SkinStyle == "softui")
                {
                    ZenithGlassRenderer.DrawSoftUiItemHoverCard(g, rect, hexThemeContent);
                }
                else if (Config.SkinStyle == "mineradio")
                {
                    ZenithGlassRenderer.DrawMineradioItemHoverCard(g, rect, hexThemeContent);
                }
                else if (Config.SkinStyle == "cinematic")
                {
                    // In the list, the cinematic hover is drawn inline. It is a translucent
                    // rounded fill with a border tinted from the theme colour blended with white
                    // at 0.40, plus a 3 px theme-coloured capsule at the left edge, inset 5 px top
                    // and bottom.
                    using var hoverShadow = ZenithGlassRenderer.CreateRoundedPath(rect, 6);
                    using var softShadow = new SolidBrush(Color.FromArgb(45, 35, 48, 68));
                    using var softBorder = new Pen(Color.FromArgb(85, ZenithGlassRenderer.BlendColor(hexThemeContent, Color.White, 0.40f)));
                    g.FillPath(softShadow, hoverShadow);
                    g.DrawPath(softBorder, hoverShadow);
                    using var glowStrip = ZenithGlassRenderer.CreateCapsulePath(new Rectangle(rect.X + 2, rect.Y + 5, 3, rect.Height - 10));
                    using var glowBrush = new SolidBrush(hexThemeContent);
                    g.FillPath(glowBrush, glowStrip);
                }
                else if (Config.SkinStyle == "modern"
                    || Config.SkinStyle == "apple")
                {
                    ZenithGlassRenderer.DrawModernItemHoverCard(g, rect, hexThemeContent);
                }
                else
                {
                    ZenithGlassRenderer.DrawItemHoverCapsule(g, rect);
                }
            }

            // List icons are fetched directly, without the async helpers, so there is no
            // placeholder state. The thumbnail comes first, then the small shell icon, then vector
            // art. There is no "app:"/"dir:" filter here, unlike the grid.
            var icon = ThumbnailCacheService.IsImageFile(item.FilePath)
                ? ThumbnailCacheService.GetThumbnail(item.FilePath, 18, 18)
                : null;
            
            if (icon == null)
            {
                icon = SystemIconExtractor.GetSmallIcon(item.FilePath, item.IsDirectory);
            }

            if (icon != null)
            {
                g.DrawImage(icon, new Rectangle(20, rect.Y + 8, 18, 18));
            }
            else
            {
                if (item.IsDirectory)
                {
                    VectorIconRenderer.DrawFolderIcon(g, 20, rect.Y + 8, 18);
                }
                else
                {
                    VectorIconRenderer.DrawAppIcon(g, 20, rect.Y + 8, 18);
                }
            }

            // Titles over 22 characters are cut to 20 characters plus "...". A 25-character title
            // becomes 23 characters, while a 22-character title is kept whole.
            string cleanedTitle = item.Title;
            if (cleanedTitle.Length > 22)
                cleanedTitle = cleanedTitle.Substring(0, 20) + "...";

            ZenithGlassRenderer.DrawDesktopTextWithHalo(g, cleanedTitle, titleFont, new PointF(46, rect.Y + 7),
                Config.SkinStyle == "softui"
                    ? Color.FromArgb(30, 41, 59) : Color.White);

            // Only files with a path get an extension tag. The extension is taken without its dot
            // and upper-cased, and it is shown only when it is 1 to 5 characters. For example,
            // "report.xlsx" gives "XLSX", which is tagged green, while a path with no extension
            // gets no tag.
            if (!item.IsDirectory && !string.IsNullOrEmpty(item.FilePath))
            {
                string ext = Path.GetExtension(item.FilePath).TrimStart('.').ToUpperInvariant();
                if (!string.IsNullOrEmpty(ext) && ext.Length <= 5)
                {
                    var extSize = g.MeasureString(ext, extFont);
                    // The tag is the measured text width plus 8 px of padding. It is right-aligned
                    // 28 px from the window's right edge, and it is 16 px tall, centred vertically
                    // in the row.
                    int tagW = (int)extSize.Width + 8;
                    int rightX = Config.Width - 28 - tagW;
                    var tagRect = new Rectangle(rightX, rect.Y + (rect.Height - 16) / 2, tagW, 16);

                    // Extensions are grouped by kind into colours, and anything unlisted gets a
                    // muted grey-blue.
                    Color tagColor = ext switch
                    {
                        "EXE" or "MSI" or "BAT" or "CMD" => Color.FromArgb(70, 160, 245),
                        "PDF" => Color.FromArgb(245, 100, 90),
                        "CSV" or "XLS" or "XLSX" => Color.FromArgb(60, 210, 130),
                        "DOC" or "TXT" or "DOCX" => Color.FromArgb(60, 155, 245),
                        "ZIP" or "RAR" or "7Z" => Color.FromArgb(195, 115, 245),
                        "PNG" or "JPG" or "GIF" or "WEBP" => Color.FromArgb(245, 180, 50),
                        _ => Color.FromArgb(145, 175, 195)
                    };

                    using var tagPath = ZenithGlassRenderer.CreateRoundedPath(tagRect, 4);
                    // One colour drives the tag at three strengths: a faint fill at alpha 28, a
                    // border at 90, and opaque text.
                    using var tagFillBrush = new SolidBrush(Color.FromArgb(28, tagColor));
                    using var tagBorderPen = new Pen(Color.FromArgb(90, tagColor));
                    g.FillPath(tagFillBrush, tagPath);
                    g.DrawPath(tagBorderPen, tagPath);

                    using var extBrush = new SolidBrush(tagColor);
                    using var extFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(ext, extFont, extBrush, tagRect, extFormat);
                }
            }
        }

        if (_isRubberBandSelecting)
        {
            int x = Math.Min(_rubberBandStart.X, _rubberBandCurrent.X);
            int y = Math.Min(_rubberBandStart.Y, _rubberBandCurrent.Y);
            int w = Math.Abs(_rubberBandCurrent.X - _rubberBandStart.X);
            int h = Math.Abs(_rubberBandCurrent.Y - _rubberBandStart.Y);
            if (w > 1 || h > 1)
            {
                var rubberband = new Rectangle(x, y, w, h);
                using var fillBrush = new SolidBrush(Color.FromArgb(45, 0, 120, 215));
                using var borderPen = new Pen(Color.FromArgb(190, 0, 120, 215));
                g.FillRectangle(fillBrush, rubberband);
                g.DrawRectangle(borderPen, rubberband);
            }
        }

        // The clip is restored before the scrollbar, which uses the same thumb formula as the icon
        // grid.
        g.Clip = oldClip;

        if (contentTotalHeight > bottomLimit && maxScroll > 0)
        {
            int scrollBarH = bottomLimit - 8;
            int barHeight = Math.Max(20, (int)(scrollBarH * (float)bottomLimit / contentTotalHeight));
            int barTop = top + 4 + (int)((scrollBarH - barHeight) * ((float)_normalScrollOffset / maxScroll));
            var barRect = new Rectangle(Config.Width - 6, barTop, 4, barHeight);
            using var barBrush = new SolidBrush(Color.FromArgb(45, 255, 255, 255));
            FillRoundedRectangle(g, barBrush, barRect, 2);
        }
    }

    private void RenderFolderPortal(Graphics g)
    {
        // Without a portal, nothing is drawn at all, not even the toolbar.
        if (_portal == null) return;

        // The toolbar is drawn before the viewport clip is set, so it is not cut by it. The portal
        // keeps only a 4 px bottom margin, where the normal views keep 8.
        RenderFolderPortalToolbar(g);

        int top = GetContentTop();
        int windowHeight = Config.IsCollapsed ? 42 : Config.Height;
        int bottomLimit = windowHeight - top - 4;
        if (bottomLimit <= 0) return;

        // The item list is read once per paint. The index i into it is the key used by
        // _portalSelectedIndices and returned by GetPortalItemIndexAt.
        var items = _portal.GetItems();
        var viewportRect = new Rectangle(0, top, Config.Width, bottomLimit);
        var oldClip = g.Clip;
        g.SetClip(viewportRect);

        // When DrawPortalState reports true, the item pass is skipped. The clip is already
        // narrowed at that point, so it is restored before returning.
        if (DrawPortalState(g, viewportRect, items.Count))
        {
            g.Clip = oldClip;
            return;
        }

        int contentTotalHeight = GetPortalContentTotalHeight(items.Count);
        int maxScroll = Math.Max(0, contentTotalHeight - bottomLimit);
        _portalScrollOffset = Math.Clamp(_portalScrollOffset, 0, maxScroll);

        if (Config.ViewMode == TileViewMode.Grid)
        {
            // Cells are laid out on an 80×88 pitch, with columns = (Width - 16) / 80 and at least
            // one column. For example, a width of 340 gives 4 columns, a 320 px grid and a left
            // offset of (340 - 320) / 2 = 10. GetPortalItemIndexAt and GetPortalContentTotalHeight
            // use the same numbers.
            int cellWidth = 80;
            int cellHeight = 88;
            int maxIconsPerRow = Math.Max(1, (Config.Width - 16) / cellWidth);

            using Font nameFont = ZenithFontManager.Create(9F);
            using var stringFormat = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                     int col = i % maxIconsPerRow;
                int row = i / maxIconsPerRow;

                int x = (Config.Width - maxIconsPerRow * cellWidth) / 2 + col * cellWidth;
                // Rows start 6 px below the content top and move up by the portal scroll offset.
                int y = top + 6 + row * cellHeight - _portalScrollOffset;

                if (y + cellHeight < top || y > windowHeight) continue;

                // Each drawn cell is 4 px smaller than its pitch, which leaves visible gaps
                // between highlights.
                var rect = new Rectangle(x, y, cellWidth - 4, cellHeight - 4);
                bool isSelected = _portalSelectedIndices.Contains(i);
                bool isHovered = rect.Contains(_lastHoverPoint);

                if (isSelected)
                {
                    // The portal selection uses GeniusSkins.AccentColor with a fixed rounded card,
                    // not the configured theme colour or skin style.
                    using var b = new SolidBrush(Color.FromArgb(70, GeniusSkins.AccentColor));
                    FillRoundedRectangle(g, b, rect, 8);
                    using var bp = new Pen(Color.FromArgb(200, GeniusDraw.Mix(GeniusSkins.AccentColor, Color.White, 0.35f)), 1.2F);
                    DrawRoundedRectangle(g, bp, rect, 8);
                }
                else if (isHovered)
                {
                    ZenithGlassRenderer.DrawItemHoverCapsule(g, rect);
                }

                // Icons load the same way as in the icon grid, with no path-prefix filter. Files
                // without an icon fall back to document art rather than app art.
                bool isSquareImageFile = ThumbnailCacheService.IsImageFile(item.FullPath);
                bool thumbPending = false;
                var icon = isSquareImageFile
                    ? ThumbAsync(item.FullPath, 48, 48, out thumbPending)
                    : null;

                if (icon == null && !thumbPending)
                {
                    icon = IconAsync(item.FullPath, item.IsDirectory, out thumbPending);
                }

                if (icon is null && thumbPending) DrawIconPlaceholder(g, new Rectangle(x + (cellWidth - 48) / 2, y + 4, 48, 48));
                else if (icon != null)
                {
                    if (isSquareImageFile)
                    {
                        int ix = x + (cellWidth - 48) / 2;
                        g.DrawImage(icon, new Rectangle(ix, y + 4, 48, 48));
                    }
                    else
                    {
                        g.DrawImage(icon, new Rectangle(x + (cellWidth - 48) / 2, y + 4, 48, 48));
                    }
                }
                else if (item.IsDirectory) VectorIconRenderer.DrawFolderIcon(g, x + (cellWidth - 48) / 2, y + 4, 48);
                else VectorIconRenderer.DrawDocumentIcon(g, x + (cellWidth - 48) / 2, y + 4, 48);

                
                // The name sits 55 px below the cell top, under the icon, in a 32 px box trimmed
                // with an ellipsis.
                var labelRect = new Rectangle(x + 2, y + 55, cellWidth - 4, 32);
                ZenithGlassRenderer.DrawDesktopTextWithHalo(g, item.Name, nameFont, labelRect, stringFormat, isSelected ? Color.White : Color.FromArgb(245, 248, 252));
            }
        }
        else
        {
            // Rows are on a 36 px pitch, each drawn 32 px tall, starting 4 px below the content
            // top. GetPortalItemIndexAt and GetPortalContentTotalHeight assume the same values.
            int rowHeight = 36;
            using Font nameFont = ZenithFontManager.Create(9F);
            using Font sizeFont = ZenithFontManager.Create(8F);
            using var stringFormat = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                     int y = top + 4 + i * rowHeight - _portalScrollOffset;

                if (y + rowHeight < top || y > windowHeight) continue;

                var rect = new Rectangle(8, y, Config.Width - 16, 32);
                bool isSelected = _portalSelectedIndices.Contains(i);
                bool isHovered = rect.Contains(_lastHoverPoint);

                if (isSelected)
                {
                    using var b = new SolidBrush(Color.FromArgb(70, GeniusSkins.AccentColor));
                    FillRoundedRectangle(g, b, rect, 8);
                    using var bp = new Pen(Color.FromArgb(200, GeniusDraw.Mix(GeniusSkins.AccentColor, Color.White, 0.35f)), 1.2F);
                    DrawRoundedRectangle(g, bp, rect, 8);
                }
                else if (isHovered)
                {
                    ZenithGlassRenderer.DrawItemHoverCapsule(g, rect);
                }

                var icon = ThumbnailCacheService.IsImageFile(item.FullPath)
                    ? ThumbnailCacheService.GetThumbnail(item.FullPath, 18, 18)
                    : null;
                
                if (icon == null)
                {
                    icon = SystemIconExtractor.GetSmallIcon(item.FullPath, item.IsDirectory);
                }

                if (icon != null) g.DrawImage(icon, new Rectangle(12, y + 8, 18, 18));
                else if (item.IsDirectory) VectorIconRenderer.DrawFolderIcon(g, 16, y + 8, 18);
                else VectorIconRenderer.DrawDocumentIcon(g, 16, y + 8, 18);

                // The name runs from x 40 over a width of Width - 130. The size column sits 88 px
                // from the right edge, 76 px wide and right-aligned through stringFormat.
                int textSizeW = Config.Width - 130;
                var namesRect = new Rectangle(40, y + 8, textSizeW, 20);
                using var nfmt = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, LineAlignment = StringAlignment.Center };
                ZenithGlassRenderer.DrawDesktopTextWithHalo(g, item.Name, nameFont, namesRect, nfmt, isSelected ? Color.White : Color.FromArgb(245, 248, 252));

                using var sizeBrush = new SolidBrush(Color.FromArgb(170, 195, 215));
                var sizeRect = new RectangleF(Config.Width - 88, (float)(y + 8), 76f, 20f);
                g.DrawString(item.FormattedSize, sizeFont, sizeBrush, sizeRect, stringFormat);
            }
        }

        // The clip is restored before the scrollbar. The portal thumb uses the same formula as the
        // normal views, on _portalScrollOffset, and is drawn more opaque at alpha 100.
        g.Clip = oldClip;

        if (contentTotalHeight > bottomLimit && maxScroll > 0)
        {
            int scrollBarH = bottomLimit - 8;
            int barHeight = Math.Max(20, (int)(scrollBarH * (float)bottomLimit / contentTotalHeight));
            int barTop = top + 4 + (int)((scrollBarH - barHeight) * ((float)_portalScrollOffset / maxScroll));
            var barRect = new Rectangle(Config.Width - 6, barTop, 4, barHeight);
            using var barBrush = new SolidBrush(Color.FromArgb(100, 255, 255, 255));
            FillRoundedRectangle(g, barBrush, barRect, 2);
        }
    }

    /// <summary>
    /// Top offset of the content area, depending on which toolbar is shown.
    /// </summary>
    private int GetContentTop()
    {
        if (HasCategoryBar)
        {
            return InlineTabs ? 48 : 80;
        }
        if (HasPortalToolbar)
        {
            return 78;
        }
        if (HasTodoToolbar)
        {
            return IsTodoHome ? 82 : IsAnniversarySection ? 114 : 144;
        }
        return 48;
    }

    // ===========================================================
    // PORTAL SCROLL CALIBRATION UTILITIES
    // ===========================================================
    private int GetPortalItemIndexAt(int clientX, int clientY, int totalItems)
    {
        // Returns -1 when there are no items or the point is above the content area.
        if (totalItems == 0 || clientY < GetContentTop())
        {
            return -1;
        }

        if (Config.ViewMode == TileViewMode.Grid)
        {
            int cellWidth = 80;
            int cellHeight = 88;
            int maxIconsPerRow = Math.Max(1, (Config.Width - 16) / cellWidth);

            // This inverts the grid drawing: it subtracts the content top and the 6 px padding,
            // adds the scroll offset, and removes the centring offset. For example, with a width
            // of 340 (4 columns, offset 10), scroll 0, and a click at (175, top + 106), localX is
            // 165 (column 2) and localY is 100 (row 1), giving index 6. The 4 px gaps between
            // drawn cells map to the neighbouring cell.
            int localY = clientY - GetContentTop() - 6 + _portalScrollOffset;
            int localX = clientX - ((Config.Width - maxIconsPerRow * cellWidth) / 2);

            if (localX < 0 || localY < 0) return -1;

            int col = localX / cellWidth;
            int row = localY / cellHeight;

            // Clicks right of the last column return -1 rather than wrapping into the next row.
            if (col >= maxIconsPerRow) return -1;

            int pos = row * maxIconsPerRow + col;
            // Points past the last item of a partial final row return -1.
            if (pos < 0 || pos >= totalItems) return -1;
            return pos;
        }
        else
        {
            int rowHeight = 36;
            // In list mode only Y is used. The 4 px below each 32 px row counts as part of that
            // row.
            int localY = clientY - GetContentTop() - 4 + _portalScrollOffset;
            if (localY < 0) return -1;

            int pos = localY / rowHeight;
            if (pos < 0 || pos >= totalItems) return -1;
            return pos;
        }
    }

    private int GetPortalContentTotalHeight(int totalItems)
    {
        // An empty portal has zero height, which makes maxScroll 0 and hides the scrollbar.
        if (totalItems == 0) return 0;

        if (Config.ViewMode == TileViewMode.Grid)
        {
            int cellWidth = 80;
            int cellHeight = 88;
            int maxIconsPerRow = Math.Max(1, (Config.Width - 16) / cellWidth);
            // Rows are rounded up, and 16 px of padding is added beyond the rows. For example, 10
            // items at 4 per row give 3 rows, so the height is 3 × 88 + 16 = 280.
            int rows = (totalItems + maxIconsPerRow - 1) / maxIconsPerRow;
            return rows * cellHeight + 16;
        }
        else
        {
            // In list mode each item takes its 36 px pitch plus the same 16 px of padding. For
            // example, 10 items give 376.
            return totalItems * 36 + 16;
        }
    }
}
