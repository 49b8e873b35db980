/*
 * Paints the workspace dashboard of the tile window: a 2x2 grid of app-box cards, a sidebar, a
 * dock bar, an info rail and a small header button pair, all placed from a 1024x536 reference
 * layout scaled to the current size. Each render clears and refills _workspaceBoxCardRects and
 * _todoHomeActionRects, pairing screen rectangles with action strings such as "open:", "box_menu:"
 * and "box_add:", so the lists describe only what the latest paint drew. Hover effects are decided
 * from _lastHoverPoint during the same pass. Box cards page their items eight at a time and fall
 * back to built-in presets picked by box title when a box has no items. App icons come from a
 * resource image, a shell icon kept in _scaledIconCache, or a vector fallback.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Timer = System.Windows.Forms.Timer;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;
namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
    /// <summary>
    /// Returns the starter items shown in a box that has no items of its own, chosen by the box
    /// title. The four titles match the fallback titles in the dashboard's boxesData. Entries
    /// marked IsDirectory use a "dir:" path and the rest use an "app:" path. Any other title,
    /// including a renamed box, yields an empty list, so such a box shows only the add cell.
    /// </summary>
    private static List<TileCustomItem> GetDefaultPresetItems(string boxTitle)
    {
        return boxTitle switch
        {
            "工作" => new()
            {
                new() { Title = "Chrome", FilePath = "app:chrome" },
                new() { Title = "微信", FilePath = "app:wechat" },
                new() { Title = "VS Code", FilePath = "app:vscode" },
                new() { Title = "Figma", FilePath = "app:figma" },
                new() { Title = "飞书", FilePath = "app:feishu" },
                new() { Title = "钉钉", FilePath = "app:dingtalk" },
                new() { Title = "WPS", FilePath = "app:wps" },
                new() { Title = "项目文件", FilePath = "dir:project", IsDirectory = true }
            },
            "设计" => new()
            {
                new() { Title = "Photoshop", FilePath = "app:photoshop" },
                new() { Title = "Illustrator", FilePath = "app:illustrator" },
                new() { Title = "Sketch", FilePath = "app:sketch" },
                new() { Title = "Figma", FilePath = "app:figma" },
                new() { Title = "素材库", FilePath = "dir:materials", IsDirectory = true },
                new() { Title = "设计参考", FilePath = "dir:ref", IsDirectory = true },
                new() { Title = "灵感收集", FilePath = "dir:inspo", IsDirectory = true }
            },
            "娱乐" => new()
            {
                new() { Title = "Steam", FilePath = "app:steam" },
                new() { Title = "Bilibili", FilePath = "app:bilibili" },
                new() { Title = "Spotify", FilePath = "app:spotify" },
                new() { Title = "网易云音乐", FilePath = "app:cloudmusic" },
                new() { Title = "视频", FilePath = "dir:video", IsDirectory = true },
                new() { Title = "游戏", FilePath = "dir:game", IsDirectory = true },
                new() { Title = "音乐", FilePath = "dir:music", IsDirectory = true }
            },
            "学习" => new()
            {
                new() { Title = "Notion", FilePath = "app:notion" },
                new() { Title = "Obsidian", FilePath = "app:obsidian" },
                new() { Title = "OneNote", FilePath = "app:onenote" },
                new() { Title = "百度网盘", FilePath = "app:baidupan" },
                new() { Title = "学习资料", FilePath = "dir:study", IsDirectory = true },
                new() { Title = "课程", FilePath = "dir:course", IsDirectory = true },
                new() { Title = "电子书", FilePath = "dir:ebook", IsDirectory = true }
            },
            _ => new()
        };
    }

    /// <summary>
    /// Paints the whole dashboard for one frame. curH is the current height, but the layout uses at
    /// least Config.Height, so a shorter window does not squeeze the reference layout vertically.
    /// Both hit-test lists are rebuilt from scratch: they are cleared first, then each section
    /// appends its rectangles as it draws.
    /// </summary>
    private void RenderUnifiedWorkspaceDashboard(System.Drawing.Graphics g, int curH)
    {
        int canvasW = Config.Width;
        int canvasH = Math.Max(curH, Config.Height);
        // Cleared every frame so rectangles from an earlier layout do not linger as click targets.
        _workspaceBoxCardRects.Clear();
        _todoHomeActionRects.Clear();

        System.Drawing.Color textDark = System.Drawing.Color.White;
        System.Drawing.Color textSecondary = System.Drawing.Color.FromArgb(240, 245, 255);
        System.Drawing.Color textMuted = System.Drawing.Color.FromArgb(190, 215, 245);
        System.Drawing.Color tagsFill = System.Drawing.Color.FromArgb(160, 200, 235);
        System.Drawing.Color accent = System.Drawing.Color.FromArgb(37, 99, 235);

        using System.Drawing.Font dateFont = ZenithFontManager.CreateNumeric(40f, System.Drawing.FontStyle.Bold);
        using System.Drawing.Font titleFont = ZenithFontManager.Create(13f, System.Drawing.FontStyle.Bold);
        using System.Drawing.Font appFont = ZenithFontManager.Create(8.5f, System.Drawing.FontStyle.Regular);
        using System.Drawing.Font labelFont = ZenithFontManager.Create(9f, System.Drawing.FontStyle.Regular);
        using System.Drawing.Font smallFont = ZenithFontManager.Create(8.5f, System.Drawing.FontStyle.Regular);
        using System.Drawing.Font buttonFont = ZenithFontManager.Create(8f, System.Drawing.FontStyle.Bold);
        using System.Drawing.StringFormat left = new() { Alignment = System.Drawing.StringAlignment.Near, LineAlignment = System.Drawing.StringAlignment.Center, Trimming = System.Drawing.StringTrimming.EllipsisCharacter, FormatFlags = System.Drawing.StringFormatFlags.NoWrap };
        using System.Drawing.StringFormat center = new() { Alignment = System.Drawing.StringAlignment.Center, LineAlignment = System.Drawing.StringAlignment.Center, Trimming = System.Drawing.StringTrimming.EllipsisCharacter };
        using System.Drawing.StringFormat right = new() { Alignment = System.Drawing.StringAlignment.Far, LineAlignment = System.Drawing.StringAlignment.Center, Trimming = System.Drawing.StringTrimming.EllipsisCharacter, FormatFlags = System.Drawing.StringFormatFlags.NoWrap };

        DateTime now = DateTime.Now;
        // Only IconBox tiles become cards, and with no current workspace the list starts empty.
        // The order of the tiles list decides which box lands in which grid slot.
        var config = (WorkspaceManager.Current?.Config.Tiles ?? new List<TileConfig>()).Where(t => t.Type == TileType.IconBox).ToList();
        
        // When there are no boxes, one titled "工作" is created through the workspace manager during
        // the paint, and it is added to this frame's list when creation returns a box.
        if (config.Count == 0)
        {
            var p = WorkspaceManager.Current?.CreateCustomBox("工作");
            if (p != null) config.Add(p);
        }
        
        // Per-slot defaults indexed by grid position: the fallback title, the badge fill color
        // (alpha 235), and the badge key used both for the "badge_{key}.png" image name and for
        // DrawBadgeVectorIcon.
        var boxesData = new[]
        {
            ("工作", System.Drawing.Color.FromArgb(235, 168, 85, 247), "work"),
            ("设计", System.Drawing.Color.FromArgb(235, 147, 51, 234), "design"),
            ("娱乐", System.Drawing.Color.FromArgb(235, 59, 130, 246), "media"),
            ("学习", System.Drawing.Color.FromArgb(235, 16, 185, 129), "study")
        };

        // Every position below is written against a 1024x536 reference canvas and multiplied by
        // these factors. At exactly 1024x536 both factors are 1 and the numbers apply as written.
        float scaleX = canvasW / 1024f;
        float scaleY = canvasH / 536f;
        
        // Card grid metrics. At scaleX 1 the left column starts at x 169 and the right column at
        // 169 + 252 + 17 = 438. The top row is 160 high and the bottom row 154.
        int left2x = (int)(169* scaleX), gapX = (int)(17* scaleX), w = (int)(252* scaleX);
        int row1Y = (int)(32 * scaleY), row2Y = (int)(212* scaleY);
        int row1H = (int)(160 * scaleY), row2H = (int)(154 * scaleY);
        int dateBoxW = (int)(739 * scaleX), dateBoxH = (int)(244 * scaleX);

        // Always four slots in a 2x2 grid: index i maps to column i % 2 and row i / 2, so i = 3 is
        // the bottom-right card. Boxes past the fourth are not drawn.
        for (int i = 0; i < 4; i++)
        {
            int col = i % 2;
            int row = i / 2;
            int cardX = left2x + col * (w + gapX);
            int cardY = row == 0 ? row1Y : row2Y;
            int cardH = row == 0 ? row1H : row2H;
            var r = new System.Drawing.Rectangle(cardX, cardY, w, cardH);
            // A missing box gets a throwaway TileConfig with id "box_virtual_{i}", so the slot
            // still draws and its menu and add actions carry that id. This config is not added to
            // the workspace here.
            TileConfig cfg = i < config.Count ? config[i] : new TileConfig { Id = $"box_virtual_{i}", Title = boxesData[i].Item1 };
            string title = string.IsNullOrWhiteSpace(cfg.Title) ? boxesData[i].Item1 : cfg.Title;
            // The card rectangle is recorded before the card draws, so entries in this list follow
            // slot order.
            _workspaceBoxCardRects.Add((r, cfg.Id));
            DrawModernWorkspaceBoxCard(g, r, cfg, title, boxesData[i].Item2, boxesData[i].Item3, titleFont, appFont, smallFont, left, center, right, textDark, textSecondary, textMuted, accent, _lastHoverPoint, _todoHomeActionRects);
        }

        // The sidebar, dock and info rail each get their own scaled rectangle or sizes, together
        // with the same hover point and action list as the cards.
        int sidebarX = (int)(11 * scaleX), sidebarY = (int)(346 * scaleY), sidebarW = (int)(138 * scaleX), sidebarH = (int)(154 * scaleY);
        System.Drawing.Rectangle sidebarRect = new System.Drawing.Rectangle(sidebarX, sidebarY, sidebarW, sidebarH);
        DrawModernWorkspaceSidebarMenu(g, sidebarRect, smallFont, left, center, textDark, textSecondary, textMuted, accent, _lastHoverPoint, _todoHomeActionRects);

        int dockX = (int)(255 * scaleX), dockY = (int)(462 * scaleY), dockW = (int)(325 * scaleX), dockH = (int)(52 * scaleY);
        System.Drawing.Rectangle dockRect = new System.Drawing.Rectangle(dockX, dockY, dockW, dockH);
        DrawModernWorkspaceDockBar(g, dockRect, smallFont, center, textDark, textSecondary, textMuted, accent, _lastHoverPoint, _todoHomeActionRects);

        // The info rail receives the date box size and scaleY rather than a ready rectangle, along
        // with the current time taken once at the start of the frame.
        DrawModernWorkspaceInfoRail(g, dateBoxW, dateBoxH, scaleY, now, dateFont, titleFont, labelFont, smallFont, buttonFont, left, center, right, textDark, textSecondary, textMuted, tagsFill, accent, _lastHoverPoint, _todoHomeActionRects);

        // The header pill sits at a fixed, unscaled offset from the right edge. For canvasW 1024
        // it spans x 968 to 1016, settings covers 970 to 992 and collapse covers 992 to 1014.
        System.Drawing.Rectangle headerGearRect = new System.Drawing.Rectangle(canvasW - 56, 6, 48, 18);
        System.Drawing.Rectangle headerSettingsRect = new System.Drawing.Rectangle(headerGearRect.X + 2, headerGearRect.Y, 22, 18);
        System.Drawing.Rectangle headerCollapseRect = new System.Drawing.Rectangle(headerGearRect.X + 24, headerGearRect.Y, 22, 18);
        bool isHoverS = headerSettingsRect.Contains(_lastHoverPoint);
        bool isHoverC = headerCollapseRect.Contains(_lastHoverPoint);
        // The pill and both glyphs are painted only while either half is hovered. Otherwise the
        // header looks empty, yet the two click targets below are still registered.
        if (isHoverS || isHoverC)
        {
            using System.Drawing.Drawing2D.GraphicsPath path = ZenithGlassRenderer.CreateRoundedPath(headerGearRect, 9);
            using System.Drawing.SolidBrush bgBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(90, 255, 255, 255));
            using System.Drawing.Pen borderPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(140, 255, 255, 255), 1);
            g.FillPath(bgBrush, path);
            g.DrawPath(borderPen, path);
            g.DrawString("⚙", smallFont, new System.Drawing.SolidBrush(isHoverS ? accent : System.Drawing.Color.White), headerSettingsRect, center);
            g.DrawString("―", smallFont, new System.Drawing.SolidBrush(isHoverC ? accent : System.Drawing.Color.White), headerCollapseRect, center);
        }
        // Added after every other section, so these two entries end the action list.
        _todoHomeActionRects.Add((headerSettingsRect, "workspace_settings"));
        _todoHomeActionRects.Add((headerCollapseRect, "workspace_collapse"));
    }

    /// <summary>
    /// Draws one glass card in three parts. First come the shadow, the translucent fill, the border
    /// and the top highlight. Next come the badge, the title and the "•••" menu button. Last comes
    /// one page of up to eight item cells plus an add cell, with page dots when there is more than
    /// one page. Every clickable part is appended to actionRects with an action string naming the
    /// box id or the item path.
    /// </summary>
    private void DrawModernWorkspaceBoxCard(System.Drawing.Graphics g, System.Drawing.Rectangle rect, TileConfig boxConfig, string title, System.Drawing.Color badgeColor, string badgeIcon, System.Drawing.Font titleFont, System.Drawing.Font appFont, System.Drawing.Font smallFont, System.Drawing.StringFormat left, System.Drawing.StringFormat center, System.Drawing.StringFormat right, System.Drawing.Color textDark, System.Drawing.Color textSecondary, System.Drawing.Color textMuted, System.Drawing.Color accent, System.Drawing.Point hoverPoint, List<(System.Drawing.Rectangle Rect, string Action)> actionRects)
    {
        using var path = ZenithGlassRenderer.CreateRoundedPath(rect, 22);
        // The shadow is the same rounded shape shifted 1 px right and 3 px down at low alpha. It
        // is drawn first, so the card covers all of it except the lower-right edge.
        using (System.Drawing.SolidBrush shadow = new(System.Drawing.Color.FromArgb(28, 0, 0, 0)))
        using (System.Drawing.Drawing2D.GraphicsPath shadowPath = ZenithGlassRenderer.CreateRoundedPath(new System.Drawing.Rectangle(rect.X + 1, rect.Y + 3, rect.Width, rect.Height), 22))
        {
            g.FillPath(shadow, shadowPath);
        }

        // Vertical gradient (angle 90) in white, fading from alpha 70 at the top to 35 at the
        // bottom.
        using (System.Drawing.Drawing2D.LinearGradientBrush fill = new(rect, System.Drawing.Color.FromArgb(70, 255, 255, 255), System.Drawing.Color.FromArgb(35, 255, 255, 255), 90f))
            g.FillPath(fill, path);
        using (System.Drawing.Pen border = new(System.Drawing.Color.FromArgb(125, 255, 255, 255), 1f))
            g.DrawPath(border, path);
        // The highlight line is inset 22 px on each side, the same as the corner radius, so it
        // stays on the straight part of the top edge.
        using (System.Drawing.Pen topLight = new(System.Drawing.Color.FromArgb(180, 255, 255, 255), 1.2f))
            g.DrawLine(topLight, rect.X + 22, rect.Y + 1, rect.Right - 22, rect.Y + 1);

        System.Drawing.Rectangle badgeRect = new System.Drawing.Rectangle(rect.X + 14, rect.Y + 10, 24, 24);
        // A resource image named after the badge key takes priority. Without one, a rounded square
        // in the slot color is filled and a stroked glyph is drawn over it.
        System.Drawing.Image badgeIconImg = GetModernAppIconImage($"badge_{badgeIcon}.png");
        if (badgeIconImg != null)
        {
            g.DrawImage(badgeIconImg, badgeRect);
        }
        else
        {
            using (System.Drawing.Drawing2D.GraphicsPath badgePath = ZenithGlassRenderer.CreateRoundedPath(badgeRect, 7))
            using (System.Drawing.SolidBrush badgeBrush = new(badgeColor))
                g.FillPath(badgeBrush, badgePath);
            DrawBadgeVectorIcon(g, badgeRect, badgeIcon);
        }
        // The title is drawn twice, first in dark translucent text one pixel right and down as a
        // drop shadow. The width leaves 90 px for the badge and the menu button, and longer titles
        // are trimmed with an ellipsis.
        using (System.Drawing.SolidBrush titleShadow = new(System.Drawing.Color.FromArgb(80, 0, 0, 0)))
            g.DrawString(title, titleFont, titleShadow, new System.Drawing.Rectangle(badgeRect.Right + 9, rect.Y + 11, rect.Width - 90, 24), left);
        g.DrawString(title, titleFont, System.Drawing.Brushes.White, new System.Drawing.Rectangle(badgeRect.Right + 8, rect.Y + 10, rect.Width - 90, 24), left);

        // The menu button sits 36 px in from the right edge. It only gets a hover fill, and its
        // action string carries the box id.
        System.Drawing.Rectangle gearRect = new System.Drawing.Rectangle(rect.Right - 36, rect.Y + 11, 24, 22);
        if (gearRect.Contains(hoverPoint))
        {
            using System.Drawing.Drawing2D.GraphicsPath hoverPath = ZenithGlassRenderer.CreateRoundedPath(gearRect, 6);
            using System.Drawing.SolidBrush hoverBrush = new(System.Drawing.Color.FromArgb(50, 255, 255, 255));
            g.FillPath(hoverBrush, hoverPath);
        }
        g.DrawString("•••", smallFont, new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(200, 255, 255, 255)), gearRect, center);
        actionRects.Add((gearRect, $"box_menu:{boxConfig.Id}"));

        // A box with its own items uses them. A null or empty list falls back to the presets for
        // the displayed title, which may be the slot's default title.
        var items = boxConfig.Items != null && boxConfig.Items.Count > 0 ? boxConfig.Items : GetDefaultPresetItems(title);
        // The stored page can exceed the current page count after items are removed, so it is
        // clamped to the last page.
        int pg = GetBoxItemPage(boxConfig.Id);
        const int itemsPerPage = 8;
        // There is always at least one page, so an empty item list still lays out a page and the
        // clamp below cannot go negative. The add cell also needs a slot, so a full last page adds
        // one more page. For example, 9 items give 9 / 8 + 1 = 2 pages, 8 items give 2 pages,
        // and 0 items give 1 page.
        int totalPages = Math.Max(1, items.Count / itemsPerPage + 1);
        if (pg >= totalPages) pg = totalPages - 1;
        // Example: 9 items on page 1 give Skip(8).Take(8), which is one item, so the add cell
        // lands in slot 1.
        var currentItems = items.Skip(pg * itemsPerPage).Take(itemsPerPage).ToList();

        int marginX = 6;
        // Four columns share the card width minus the 6 px side margins, so a 252 px card gives
        // (252 - 12) / 4 = 60 px cells. Rows start 38 and 98 px below the card top, and each cell
        // is 56 high.
        int cellW = (rect.Width - marginX * 2) / 4;
        int rowY1 = rect.Y + 38;
        int rowY2 = rect.Y + 98;

        // Slots fill left to right along the top row first: j 0 to 3 sit on the first row and 4 to
        // 7 on the second.
        for (int j = 0; j < 8; j++)
        {
            int col = j % 4;
            int row = j / 4;
            int cx = rect.X + marginX + col * cellW;
            int cy = row == 0 ? rowY1 : rowY2;
            int cellH = 56;
            System.Drawing.Rectangle cellRect = new System.Drawing.Rectangle(cx, cy, cellW, cellH);
            bool isHover = cellRect.Contains(hoverPoint);

            // Filled slots draw an item, and the first slot after the items draws the add cell,
            // after which the break leaves later slots empty. A page holding eight items has no
            // free slot, which is why the page count reserves a further page for the add cell.
            if (j < currentItems.Count)
            {
                var item = currentItems[j];
                if (isHover)
                {
                    using System.Drawing.Drawing2D.GraphicsPath cellPath = ZenithGlassRenderer.CreateRoundedPath(new System.Drawing.Rectangle(cellRect.X + 2, cellRect.Y + 1, cellRect.Width - 4, cellRect.Height - 2), 8);
                    using System.Drawing.SolidBrush cellBrush = new(System.Drawing.Color.FromArgb(50, 255, 255, 255));
                    g.FillPath(cellBrush, cellPath);
                }

                int imgSize = 36;
                System.Drawing.Rectangle iconRect = new System.Drawing.Rectangle(cellRect.X + (cellRect.Width - imgSize) / 2, cellRect.Y + 2, imgSize, imgSize);
                DrawModernAppIcon(g, iconRect, item);

                // The label is 10 px wider than the cell and overlaps each neighbour by 5 px, so
                // longer titles trim later. It is centered and shadowed like the card title.
                System.Drawing.Rectangle labelRect = new System.Drawing.Rectangle(cellRect.X - 5, cellRect.Y + imgSize + 3, cellRect.Width + 10, 15);
                using (System.Drawing.SolidBrush labelShadow = new(System.Drawing.Color.FromArgb(90, 0, 0, 0)))
                    g.DrawString(item.Title, appFont, labelShadow, new System.Drawing.Rectangle(labelRect.X + 1, labelRect.Y + 1, labelRect.Width, labelRect.Height), center);
                using (System.Drawing.SolidBrush labelBrush = new(System.Drawing.Color.White))
                    g.DrawString(item.Title, appFont, labelBrush, labelRect, center);

                // An item without a path still draws but registers no click target.
                if (!string.IsNullOrWhiteSpace(item.FilePath))
                    actionRects.Add((cellRect, $"open:{item.FilePath}"));
            }
            else if (j == currentItems.Count && j < itemsPerPage)
            {
                if (isHover)
                {
                    using System.Drawing.Drawing2D.GraphicsPath cellPath = ZenithGlassRenderer.CreateRoundedPath(new System.Drawing.Rectangle(cellRect.X + 2, cellRect.Y + 1, cellRect.Width - 4, cellRect.Height - 2), 8);
                    using System.Drawing.SolidBrush cellBrush = new(System.Drawing.Color.FromArgb(50, 255, 255, 255));
                    g.FillPath(cellBrush, cellPath);
                }

                int imgSize = 36;
                System.Drawing.Rectangle iconRect = new System.Drawing.Rectangle(cellRect.X + (cellRect.Width - imgSize) / 2, cellRect.Y + 2, imgSize, imgSize);
                // Uses the plus button image from resources when present, otherwise a translucent
                // rounded square with a "+" glyph.
                System.Drawing.Image plusImg = GetModernAppIconImage("btn_plus.png");
                if (plusImg != null)
                {
                    g.DrawImage(plusImg, iconRect.X, iconRect.Y, imgSize, imgSize);
                }
                else
                {
                    using System.Drawing.Drawing2D.GraphicsPath iconPath = ZenithGlassRenderer.CreateRoundedPath(iconRect, 8);
                    using System.Drawing.SolidBrush iconBrush = new(System.Drawing.Color.FromArgb(40, 255, 255, 255));
                    using System.Drawing.Pen iconPen = new(System.Drawing.Color.FromArgb(80, 255, 255, 255), 1);
                    g.FillPath(iconBrush, iconPath);
                    g.DrawPath(iconPen, iconPath);
                    g.DrawString("+", titleFont, System.Drawing.Brushes.White, iconRect, center);
                }
                // The add action carries the box id, including virtual ids.
                actionRects.Add((cellRect, $"box_add:{boxConfig.Id}"));
                break;
            }
        }
        // The dots are centered along the bottom edge. For example, 2 pages give 2 * 5 + 5 = 15 px
        // in total, starting 118 px in on a 252 px card. The dot for the current page uses the
        // accent color.
        if (totalPages > 1)
        {
            int dotY = rect.Bottom - 8;
            int dotSize = 5;
            int dotGap = 5;
            int totalDotsW = totalPages * dotSize + (totalPages - 1) * dotGap;
            int dotStartX = rect.X + (rect.Width - totalDotsW) / 2;
            for (int p = 0; p < totalPages; p++)
            {
                using System.Drawing.SolidBrush dotBrush = new(p == pg ? accent : System.Drawing.Color.FromArgb(120, 255, 255, 255));
                g.FillEllipse(dotBrush, dotStartX + p * (dotSize + dotGap), dotY, dotSize, dotSize);
            }
        }
    }

    /// <summary>
    /// Fallback badge glyphs, drawn as white round-capped strokes around the badge center. A key
    /// other than the four known ones leaves the badge as a plain colored square.
    /// </summary>
    private void DrawBadgeVectorIcon(System.Drawing.Graphics g, System.Drawing.Rectangle rect, string badgeIcon)
    {
        int centerX = rect.X + rect.Width / 2;
        int centerY = rect.Y + rect.Height / 2;
        using (System.Drawing.Pen iconPen = new(System.Drawing.Color.White, 1.4f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
        {
            if (badgeIcon == "work")
            {
                g.DrawRectangle(iconPen, centerX - 6, centerY - 4, 12, 9);
                // An arc starting at 180 and sweeping 180 degrees is the upper half of a 6 px
                // circle centered on the rectangle's top edge, so it sits on top as a handle.
                g.DrawArc(iconPen, centerX - 3, centerY - 7, 6, 6, 180, 180);
            }
            else if (badgeIcon == "design")
            {
                // A 12 px ring with a 4 px filled dot at its center.
                g.DrawEllipse(iconPen, centerX - 6, centerY - 6, 12, 12);
                using (System.Drawing.SolidBrush whiteBrush = new(System.Drawing.Color.White))
                    g.FillEllipse(whiteBrush, centerX - 2, centerY - 2, 4, 4);
            }
            else if (badgeIcon == "media")
            {
                // A triangle pointing right, centered slightly right of the badge middle.
                g.DrawPolygon(iconPen, new[] { new System.Drawing.Point(centerX - 3, centerY - 5), new System.Drawing.Point(centerX + 5, centerY), new System.Drawing.Point(centerX - 3, centerY + 5) });
            }
            else if (badgeIcon == "study")
            {
                // Two upright sides are joined at the bottom to a point 2 px above their lower
                // ends, with a center spine between them, giving an open-book outline.
                g.DrawLine(iconPen, centerX - 6, centerY - 4, centerX - 6, centerY + 5);
                g.DrawLine(iconPen, centerX + 6, centerY - 4, centerX + 6, centerY + 5);
                g.DrawLine(iconPen, centerX - 6, centerY + 5, centerX, centerY + 3);
                g.DrawLine(iconPen, centerX + 6, centerY + 5, centerX, centerY + 3);
                g.DrawLine(iconPen, centerX, centerY - 5, centerX, centerY + 3);
            }
        }
    }

    /// <summary>
    /// Tries icon sources in order and draws only the first that works. The order is a resource
    /// image matched by item title, then a folder icon for directories, then a cached or freshly
    /// extracted shell icon for the path, then a vector document icon. Each branch returns once it
    /// draws.
    /// </summary>
    private void DrawModernAppIcon(System.Drawing.Graphics g, System.Drawing.Rectangle rect, TileCustomItem item)
    {
        // 优先从资源文件中绘制自定义 36x36 高清 UI 图标
        System.Drawing.Image img = GetModernAppIconImage(item.Title);
        if (img != null)
        {
            // Drawn at a fixed 36x36, centered in rect, whatever the image's own size.
            g.DrawImage(img, rect.X + (rect.Width - 36) / 2, rect.Y + (rect.Height - 36) / 2, 36, 36);
            return;
        }

        // 文件夹自动绘制
        if (item.IsDirectory)
        {
            System.Drawing.Image folderImg = GetModernAppIconImage("folder_yellow.png");
            if (folderImg != null)
            {
                g.DrawImage(folderImg, rect.X + (rect.Width - 36) / 2, rect.Y + (rect.Height - 36) / 2, 36, 36);
            }
            else
            {
                VectorIconRenderer.DrawFolderIcon(g, rect.X, rect.Y, rect.Width);
            }
            return;
        }

        // 从系统 Shell 拿真实图标
        if (!string.IsNullOrWhiteSpace(item.FilePath))
        {
            // The cache is keyed by FilePath, so items sharing a path share one bitmap. The cached
            // bitmap is already 36x36, so it is drawn unscaled and centered by its own size.
            if (_scaledIconCache.TryGetValue(item.FilePath, out System.Drawing.Bitmap cacheBmp) && cacheBmp != null)
            {
                g.DrawImageUnscaled(cacheBmp, rect.X + (rect.Width - cacheBmp.Width) / 2, rect.Y + (rect.Height - cacheBmp.Height) / 2);
                return;
            }

            // Directory items have already returned above, so IsDirectory is false on this call.
            System.Drawing.Bitmap icon = VelteRix.Prototype.Services.SystemIconExtractor.GetLargeIcon(item.FilePath, item.IsDirectory);
            if (icon != null)
            {
                // The shell icon is resized once to 36x36 with bicubic filtering and stored in the
                // cache, so later frames skip extraction for this path.
                System.Drawing.Bitmap scaled = new System.Drawing.Bitmap(36, 36, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (System.Drawing.Graphics iconG = System.Drawing.Graphics.FromImage(scaled))
                {
                    iconG.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    iconG.DrawImage(icon, 0, 0, 36, 36);
                }
                _scaledIconCache[item.FilePath] = scaled;
                g.DrawImageUnscaled(scaled, rect.X + (rect.Width - 36) / 2, rect.Y + (rect.Height - 36) / 2);
                return;
            }
        }

        // Reached when the path is blank or extraction returns null. Nothing is cached in that
        // case, so a non-blank path is looked up again on the next paint.
        VectorIconRenderer.DrawDocumentIcon(g, rect.X, rect.Y, rect.Width);
    }
}
