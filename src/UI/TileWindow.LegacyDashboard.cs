/*
 * Paints a three-column workspace dashboard onto a Graphics surface: a navigation column on the
 * left, a search bar, three cards and a tabbed item box in the center, and a clock, counts and
 * open to-dos on the right. Item lists are built from the current workspace's tiles and kept in
 * _cachedDashboardData. That cache is rebuilt when it is older than 2500 ms or when the section or
 * selected box changes. Every clickable area is appended to _todoHomeActionRects with a key
 * string, and hover highlights come from _lastHoverPoint. Painting also writes back state:
 * _homeSelectedBoxId, _customBoxPageIndex and _bottomActiveTab, and it can create a custom box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

public partial class TileWindow
{
    /// <summary>
    /// curH is the current height; the layout uses the larger of curH and Config.Height, so it
    /// never shrinks below the configured height.
    /// </summary>
    private void RenderUnifiedWorkspaceDashboardLegacy(Graphics g, int curH)
        {
            // Hit rectangles are cleared before anything is drawn, so only areas painted in this
            // pass can take clicks; areas not drawn this pass stay Empty.
            _todoHomeActionRects.Clear();
            _todoHomeAddTaskRect = Rectangle.Empty;
            _todoHomeFocusRect = Rectangle.Empty;
            _todoHomePetRect = Rectangle.Empty;
            _homeSplitterRect = Rectangle.Empty;
            _bottomCollectionRect = Rectangle.Empty;
            int bw = Config.Width;
            int bh = Math.Max(curH, Config.Height);
            Color accent = Color.FromArgb(37, 99, 235);
            Color dark = Color.FromArgb(15, 23, 42);
            Color sub = Color.FromArgb(100, 116, 139);
            Color muted = Color.FromArgb(148, 163, 184);
            using Font titleFont = ZenithFontManager.Create(13, FontStyle.Bold);
            using Font cardFont = ZenithFontManager.Create(11.5f, FontStyle.Bold);
            using Font labelFont = ZenithFontManager.Create(10.2f);
            using Font smallFont = ZenithFontManager.Create(8.6f);
            using Font checkGlyphFont = ZenithFontManager.CreateNumeric(10.5f, FontStyle.Bold);
            using Font clockFont = ZenithFontManager.CreateNumeric(31, FontStyle.Bold);
            using StringFormat left = new() { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.NoWrap };
            using StringFormat leftTop = new() { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Near, Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.NoWrap };
            using StringFormat right = new() { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord, FormatFlags = StringFormatFlags.NoWrap };

            // Rebuilds the lists only when needed. For example, a repaint one second after the
            // last build, with the same section and box, reuses the lists; one at 2.5 s or after a
            // section switch rebuilds them. The comparison is ordinal, so two null ids count as
            // equal.
            if (_cachedDashboardData == null
                || (DateTime.UtcNow - _cachedDashboardData.CachedAt).TotalMilliseconds >= 2500
                || !string.Equals(_cachedDashboardData.Section, _homeWorkspaceSection, StringComparison.Ordinal)
                || !string.Equals(_cachedDashboardData.SelectedBoxId, _homeSelectedBoxId, StringComparison.Ordinal))
            {
                var tiles = (WorkspaceManager.Current?.Tiles ?? Array.Empty<TileWindow>())
                    .Where(t => t.Config.Type != TileType.TodoBox)
                    .ToList();
                var boxTiles = tiles.Where(t => t.Config.Type == TileType.IconBox).ToList();
                // 内置默认置顶：桌面整理 / 网站
                var hardcodedDeskBox = boxTiles.FirstOrDefault(b => string.Equals(b.Config.Title, "桌面整理", StringComparison.Ordinal));
                // A second built-in box is matched by its exact title, in the same way as the
                // first.
                var hardcodedWebBox = boxTiles.FirstOrDefault(b => string.Equals(b.Config.Title, "网站", StringComparison.Ordinal));
                // Moves the two title-matched boxes to the front and keeps the rest in their
                // original order. For example, [A, 网站, B, 桌面整理] becomes [桌面整理, 网站, A, B].
                if (hardcodedDeskBox != null || hardcodedWebBox != null)
                {
                    var ordered = new List<TileWindow>();
                    if (hardcodedDeskBox != null) ordered.Add(hardcodedDeskBox);
                    if (hardcodedWebBox != null) ordered.Add(hardcodedWebBox);
                    foreach (var b in boxTiles)
                        if (!ReferenceEquals(b, hardcodedDeskBox) && !ReferenceEquals(b, hardcodedWebBox)) ordered.Add(b);
                    boxTiles = ordered;
                }
                // Runs on each box tile during a rebuild, before any entry lists are built from
                // those tiles.
                foreach (var cwd in boxTiles)
                    cwd.Config.EnsureCategoriesInitialized();
                // Only folder portals that have a non-blank FolderPath count as mapped entries.
                var mapped = tiles.Where(t => t.Config.Type == TileType.FolderPortal && !string.IsNullOrWhiteSpace(t.Config.FolderPath)).ToList();
                var storedList = new List<(TileWindow tile, TileCustomItem item, string category, bool isFile)>();
                // Only default-icon, icon-box and folder-portal tiles contribute items. Each
                // contributes at most its first 80, so a tile with 200 items adds 80, and every
                // count shown later reflects that cap.
                foreach (var tile in tiles.Where(t => t.Config.Type is TileType.DefaultIcon or TileType.IconBox or TileType.FolderPortal))
                {
                    foreach (var item in tile.Config.Items.Take(80))
                    {
                        // A directory always gets the "文件夹" category without calling the
                        // classifier. isFile is true whenever FilePath is non-blank, directories
                        // included.
                        string category = item.IsDirectory ? "文件夹" : DesktopItemCategoryClassifier.Classify(item);
                        bool isFile = !string.IsNullOrWhiteSpace(item.FilePath);
                        storedList.Add((tile, item, category, isFile));
                    }
                }
                // Items flagged KeepVisibleOnDesktop form the fixed/pinned list, used for the
                // "pinned" section and for both fixed-item counters.
                var stored = storedList.Where(x => x.item.KeepVisibleOnDesktop).ToList();
                // Counts items for each standard category name, ignoring case. Categories with
                // zero items stay in the list; the navigation subtitle counts only those above
                // zero.
                var categories = DesktopItemCategoryClassifier.StandardCategories
                    .Select(name => (name, storedList.Count(x => string.Equals(x.category, name, StringComparison.OrdinalIgnoreCase))))
                    .ToList();
                // Builds one synthetic directory entry per mapped tile. Its title falls back to
                // the folder path and then to a literal when the tile title is blank.
                var mappedEntries = mapped.Select(tile => (tile, new TileCustomItem { Title = string.IsNullOrWhiteSpace(tile.Config.Title) ? (tile.Config.FolderPath ?? "映射目录") : tile.Config.Title, FilePath = tile.Config.FolderPath, IsDirectory = true }, "映射文件夹", true)).ToList();
                // Builds one synthetic entry per box tile, using the box's FolderPath and a
                // literal title fallback.
                var boxEntries = boxTiles.Select(tile => (tile, new TileCustomItem { Title = string.IsNullOrWhiteSpace(tile.Config.Title) ? "收纳盒" : tile.Config.Title, FilePath = tile.Config.FolderPath, IsDirectory = true }, "收纳盒", true)).ToList();
                // When the "box" section is open and the stored id matches no box, the first box
                // is selected. Its id is written back, so the cache built below records the same
                // id and the next paint's comparison matches.
                var selBox = boxTiles.FirstOrDefault(t => t.Config.Id == _homeSelectedBoxId);
                if (selBox == null && boxTiles.Count > 0 && _homeWorkspaceSection == "box")
                {
                    selBox = boxTiles[0];
                    _homeSelectedBoxId = selBox.Config.Id;
                }
                // Program entries are items categorised as "程序", any .exe, and any .lnk that the
                // classifier does not treat as a website shortcut.
                var iconEntries = storedList
                    .Where(x => string.Equals(x.category, "程序", StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(x.item.FilePath) && (x.item.FilePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || (x.item.FilePath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && !DesktopItemCategoryClassifier.IsWebsiteShortcut(x.item.FilePath)))))
                    .ToList();
                // Website entries match on category, the owning tile's title, the item tag, a .url
                // path, a website shortcut, or an http/https path. An item can therefore appear in
                // both the program and website lists.
                var websiteEntries = storedList
                    .Where(x => string.Equals(x.category, "网站", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.tile.Config.Title, "网站", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.item.Tag, "网站", StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(x.item.FilePath) && (x.item.FilePath.EndsWith(".url", StringComparison.OrdinalIgnoreCase)
                            || DesktopItemCategoryClassifier.IsWebsiteShortcut(x.item.FilePath)
                            || x.item.FilePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                            || x.item.FilePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))))
                    .ToList();
                // Chooses the list for the center collection from the section. "categories" sorts
                // by category and then by title, ignoring case. "box" with no selected box gives
                // an empty list, and any other section, such as "all", falls back to every stored
                // item.
                List<(TileWindow tile, TileCustomItem item, string category, bool isFile)> collectionEntries = _homeWorkspaceSection switch
                {
                    "mapped" => mappedEntries,
                    "pinned" => stored,
                    "boxes" => boxEntries,
                    "icons" => iconEntries,
                    "websites" => websiteEntries,
                    "categories" => storedList.OrderBy(x => x.category).ThenBy(x => GetDashboardItemTitle(x.item), StringComparer.CurrentCultureIgnoreCase).ToList(),
                    "box" when selBox != null => selBox.Config.Items
                        .Where(item => !selBox.Config.ShowCategoryBar || MatchesCategory(item, selBox.Config.ActiveCategory))
                        .Select(item => {
                            // In a box, the item's Tag takes priority over the classifier; when
                            // the box shows its category bar, only items matching ActiveCategory
                            // pass the filter above.
                            string category = !string.IsNullOrWhiteSpace(item.Tag) ? item.Tag : DesktopItemCategoryClassifier.Classify(item);
                            bool isFile = !string.IsNullOrWhiteSpace(item.FilePath);
                            return (selBox, item, category, isFile);
                        })
                        .ToList(),
                    "box" => new List<(TileWindow, TileCustomItem, string, bool)>(),
                    _ => storedList
                };
                // The cache records the section and box id it was built for, along with a UTC
                // timestamp, which the freshness check above compares against.
                _cachedDashboardData = new WorkspaceDashboardData
                {
                    CachedAt = DateTime.UtcNow,
                    Section = _homeWorkspaceSection,
                    SelectedBoxId = _homeSelectedBoxId,
                    BoxTiles = boxTiles,
                    Mapped = mapped,
                    Stored = storedList,
                    Categories = categories,
                    MappedEntries = mappedEntries,
                    BoxEntries = boxEntries,
                    FixedItems = stored,
                    CollectionEntries = collectionEntries,
                    SelectedBox = selBox
                };
            }

            // From here on, all data is read from the cache, whether it was just rebuilt or
            // reused.
            var boxTilesCache = _cachedDashboardData.BoxTiles;
            var mappedCache = _cachedDashboardData.Mapped;
            var storedCache = _cachedDashboardData.Stored;
            var categoriesCache = _cachedDashboardData.Categories;
            var mappedEntriesCache = _cachedDashboardData.MappedEntries;
            var boxEntriesCache = _cachedDashboardData.BoxEntries;
            var fixedCache = _cachedDashboardData.FixedItems;
            var collectionEntriesCache = _cachedDashboardData.CollectionEntries;
            var selBoxCache = _cachedDashboardData.SelectedBox;

            // Column layout. At a width of 1400, leftW is 203 clamped to 194 and rightW is 252
            // clamped to 238, so centerX is 240, rightX is 1144 and centerW is 876. At a width of
            // 1000, leftW is 168, rightW is 216 and centerW is 524.
            const int margin = 18;
            const int top = 56;
            // The bottom edge stays at least 250 px below the top, whatever the window height.
            int bottom = Math.Max(top + 250, bh - 12);
            int leftW = Math.Clamp((int)(bw * 0.145f), 168, 194);
            int rightW = Math.Clamp((int)(bw * 0.180f), 216, 238);
            const int gapPx = 28;
            int centerX = margin + leftW + gapPx;
            int rightX = bw - margin - rightW;
            int centerW = rightX - gapPx - centerX;
            // The center column never drops below 370 px wide.
            centerW = Math.Max(370, centerW);

            Rectangle leftRect = new(margin, top, leftW, bottom - top);
            // The left panel is highlighted whenever the hover point lies anywhere inside it.
            DrawWorkspaceGlassPanel(g, leftRect, accent, leftRect.Contains(_lastHoverPoint));
            using (Font brandFont = ZenithFontManager.Create(12, FontStyle.Bold))
                g.DrawString("ZENITH", brandFont, new SolidBrush(dark), new Rectangle(leftRect.X + 14, leftRect.Y + 14, leftRect.Width - 28, 22), left);
            g.DrawString("WORKSPACE", smallFont, new SolidBrush(muted), new Rectangle(leftRect.X + 15, leftRect.Y + 36, leftRect.Width - 30, 18), left);
            using (Pen divider = new(Color.FromArgb(88, accent), 1f))
                g.DrawLine(divider, leftRect.X + 14, leftRect.Y + 70, leftRect.Right - 14, leftRect.Y + 70);
            // Each navigation row carries its hit key, title and a count subtitle taken from the
            // cached lists.
            var navItems = new (string section, string title, string sub)[]
            {
                ("all_items", "全部项目", $"{storedCache.Count} 个项目"),
                ("folders", "收纳盒", $"{boxTilesCache.Count} 个收纳盒"),
                ("mapped", "映射文件夹", $"{mappedCache.Count} 个入口"),
                ("categories", "图标分类", $"{categoriesCache.Count(x => x.Item2 > 0)} 类项目"),
                ("pinned", "固定项", $"{fixedCache.Count} 个固定图标")
            };
            // Rows are 36 px tall at a 39 px pitch starting 78 px below the panel top, so five
            // rows end at 270.
            for (int i = 0; i < navItems.Length; i++)
            {
                Rectangle item = new(leftRect.X + 9, leftRect.Y + 78 + i * 39, leftRect.Width - 18, 36);
                string nav = navItems[i].section;
                // The keys recorded for navigation rows differ from the section values they light
                // up for: "all_items" lights for "all" and "folders" for "boxes". "categories"
                // also lights for the icon and website sections.
                bool active = nav switch
                {
                    "all_items" => _homeWorkspaceSection == "all",
                    "folders" => _homeWorkspaceSection == "boxes",
                    "mapped" => _homeWorkspaceSection == "mapped",
                    "categories" => _homeWorkspaceSection is "categories" or "icons" or "websites",
                    "pinned" => _homeWorkspaceSection == "pinned",
                    _ => false,
                };
                bool hot = item.Contains(_lastHoverPoint);
                DrawWorkspaceGlassPanel(g, item, accent, hot, active);
                DrawDashboardIcon(g, new Rectangle(item.X + 9, item.Y + 7, 20, 20), navItems[i].section, accent, hot, active);
                // Text is white on the active row, dark on a hovered row, and grey otherwise.
                g.DrawString(navItems[i].title, labelFont, new SolidBrush(active ? Color.White : hot ? dark : Color.FromArgb(72, 77, 86)), new Rectangle(item.X + 36, item.Y + 3, item.Width - 42, 17), left);
                g.DrawString(navItems[i].sub, smallFont, new SolidBrush(active ? Color.FromArgb(202, 207, 218) : hot ? Color.FromArgb(75, 86, 104) : sub), new Rectangle(item.X + 36, item.Y + 17, item.Width - 42, 14), left);
                // The hit rectangle is stored under the row's navigation key, not under the
                // section value.
                _todoHomeActionRects.Add((item, navItems[i].section));
            }
            // The settings button is anchored 48 px above the panel's bottom edge, so it follows
            // the panel height.
            Rectangle settingsRect = new(leftRect.X + 9, leftRect.Bottom - 48, leftRect.Width - 18, 34);
            bool hotSettings = settingsRect.Contains(_lastHoverPoint);
            DrawWorkspaceGlassPanel(g, settingsRect, accent, hotSettings);
            DrawDashboardIcon(g, new Rectangle(settingsRect.X + 9, settingsRect.Y + 7, 20, 20), "settings", accent, hotSettings);
            g.DrawString("工作台设置", smallFont, new SolidBrush(hotSettings ? dark : sub), new Rectangle(settingsRect.X + 36, settingsRect.Y, settingsRect.Width - 42, settingsRect.Height), left);
            _todoHomeActionRects.Add((settingsRect, "settings"));

            int contentTop = top + 4;
            int contentX = centerX;
            int contentW = centerW;
            Rectangle search = new(contentX, contentTop, contentW, 38);
            bool hotSearch = search.Contains(_lastHoverPoint);
            DrawWorkspaceGlassPanel(g, search, accent, hotSearch);
            DrawDashboardIcon(g, new Rectangle(search.X + 12, search.Y + 9, 20, 20), "search", accent, hotSearch);
            // The placeholder text is 120 px narrower than the bar, leaving room for the
            // right-aligned shortcut label.
            g.DrawString("搜索收纳盒、映射目录与图标", labelFont, new SolidBrush(hotSearch ? dark : sub), new Rectangle(search.X + 40, search.Y + 2, search.Width - 120, search.Height - 4), left);
            g.DrawString("Alt + Space", smallFont, new SolidBrush(muted), new Rectangle(search.Right - 84, search.Y + 2, 70, search.Height - 4), right);
            // Only a hit area is recorded for the search bar; no text input is drawn here.
            _todoHomeActionRects.Add((search, "search"));

            // 工作台 3 张收纳盒卡片式分页
            var workCfg = WorkspaceManager.Current?.Config.Tiles ?? new List<TileConfig>();
            // Custom boxes are all icon boxes except the two fixed ids for desktop apps and
            // websites.
            var customBoxes = workCfg.Where(t => t.Type == TileType.IconBox
                && t.Id != "box_desktop_apps" && t.Id != "box_websites").ToList();
            // With no custom box, one is created through the workspace during painting. It is
            // created only when a workspace exists.
            if (customBoxes.Count == 0)
            {
                TileConfig? made = WorkspaceManager.Current?.CreateCustomBox("自定义收纳盒 1");
                if (made != null) customBoxes.Add(made);
            }
            // Keeps the page index in range: with 3 boxes, an index of 5 becomes 2, and with none
            // it becomes 0. In that case a new unsaved TileConfig stands in as the page.
            _customBoxPageIndex = Math.Clamp(_customBoxPageIndex, 0, Math.Max(0, customBoxes.Count - 1));
            TileConfig pageCfg = customBoxes.Count > 0 ? customBoxes[_customBoxPageIndex] : new TileConfig { Title = "自定义收纳盒 1" };
            TileConfig? deskBoxCfg = workCfg.FirstOrDefault(t => t.Id == "box_desktop_apps");
            TileConfig? webBoxCfg = workCfg.FirstOrDefault(t => t.Id == "box_websites");
            // Most bottom tabs filter the desktop-apps box's items; when that box is missing, the
            // tabs are empty.
            var boxItemsSource = deskBoxCfg?.Items ?? new List<TileCustomItem>();

            // 底部分类 TAB (程序/文件夹/文档/图片/网站/自定义收纳盒)
            var bottomTabNames = new List<string> { "程序", "文件夹", "文档", "图片", "网站" };
            // The tab list is the five fixed names plus each custom box title not already present.
            foreach (var cb in customBoxes) if (!bottomTabNames.Contains(cb.Title)) bottomTabNames.Add(cb.Title);
            // An active tab that no longer exists, for example after a custom box is renamed,
            // falls back to "程序".
            if (!bottomTabNames.Contains(_bottomActiveTab)) _bottomActiveTab = "程序";
            List<TileCustomItem> bottomOrganizedItems;
            // The program tab takes tagged items, .exe paths, and .lnk paths that are not
            // directories. The folder tab takes tagged items and directories. The document and
            // image tabs match on Tag only.
            if (_bottomActiveTab == "程序")
                bottomOrganizedItems = boxItemsSource.Where(it => it.Tag == "程序" || (it.FilePath?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ?? false) || ((it.FilePath?.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ?? false) && !it.IsDirectory)).ToList();
            else if (_bottomActiveTab == "文件夹")
                bottomOrganizedItems = boxItemsSource.Where(it => it.Tag == "文件夹" || it.IsDirectory).ToList();
            else if (_bottomActiveTab == "文档")
                bottomOrganizedItems = boxItemsSource.Where(it => it.Tag == "文档").ToList();
            else if (_bottomActiveTab == "图片")
                bottomOrganizedItems = boxItemsSource.Where(it => it.Tag == "图片").ToList();
            else if (_bottomActiveTab == "网站")
                bottomOrganizedItems = webBoxCfg?.Items.ToList() ?? new List<TileCustomItem>();
            else
            {
                // A custom tab shows the first custom box with that exact title, so boxes sharing
                // a title show only the first.
                var btn = customBoxes.FirstOrDefault(cb => cb.Title == _bottomActiveTab);
                bottomOrganizedItems = btn?.Items.ToList() ?? new List<TileCustomItem>();
            }

            // ── 工作台三卡渲染 (自定义收纳盒 / 快速访问 / 功能) ──
            int bdCardsTop = search.Bottom + 6;
            int bdCardsGap = 14;
            // Three cards share the center width minus two 14 px gaps, and none is narrower than
            // 108 px. With centerW 876, each card is 282 px.
            int bdCardW = Math.Max(108, (centerW - bdCardsGap * 2) / 3);
            int bdCardH = 224;

            // -- 自定义收纳盒
            _customBoxCardRect = new Rectangle(contentX, bdCardsTop, bdCardW, bdCardH);
            // Each card draw receives _todoHomeActionRects and records its own hit areas in it.
            DrawWorkspaceCustomBoxCard(g, _customBoxCardRect, accent, cardFont, labelFont, smallFont, right, pageCfg, customBoxes, _customBoxPageIndex, _lastHoverPoint, _todoHomeActionRects);

            // -- 快速访问
            _workCardRect = new Rectangle(contentX + (bdCardW + bdCardsGap), bdCardsTop, bdCardW, bdCardH);
            // The quick-access card pages through this tile's own Config.Items using
            // _workCardPage.
            DrawWorkspaceWorkCard(g, _workCardRect, accent, cardFont, labelFont, smallFont, right, checkGlyphFont, _workCardPage, Config.Items, _lastHoverPoint, _todoHomeActionRects);

            // -- 功能
            _funcCardRect = new Rectangle(contentX + 2 * (bdCardW + bdCardsGap), bdCardsTop, bdCardW, bdCardH);
            DrawWorkspaceFeatureCard(g, _funcCardRect, accent, cardFont, labelFont, smallFont, right, _bottomActiveTab, _lastHoverPoint, _todoHomeActionRects);

            // The splitter hit band is 4 px tall and centered on the drawn line.
            int bottomY = bdCardsTop + bdCardH + 6;
            _homeSplitterRect = new Rectangle(contentX, bottomY - 2, centerW, 4);
            using (Pen splitGlow = new(Color.FromArgb(160, 205, 215, 228), 1f))
            {
                g.DrawLine(splitGlow, contentX + 8, bottomY, contentX + centerW - 8, bottomY);
            }

            // The bottom item box fills the remaining height but is never shorter than 160 px.
            int bottomH = Math.Max(160, bottom - bottomY - 6);
            Rectangle bottomOrgRect = new(contentX, bottomY + 4, centerW, bottomH);
            _bottomCollectionRect = bottomOrgRect;
            DrawWorkspaceBottomOrganizedBox(g, bottomOrgRect, accent, cardFont, labelFont, smallFont, right, checkGlyphFont, _bottomActiveTab, bottomTabNames, bottomOrganizedItems, _lastHoverPoint, _todoHomeActionRects);

            // The clock uses local time, while the cache timestamps use UTC.
            DateTime now = DateTime.Now;
            Rectangle time = new(rightX, top, rightW, 104);
            DrawWorkspaceGlassPanel(g, time, accent, time.Contains(_lastHoverPoint));
            g.DrawString(now.ToString("HH:mm"), clockFont, new SolidBrush(dark), new Rectangle(time.X + 14, time.Y + 12, time.Width - 28, 40), left);
            g.DrawString($"{now:yyyy年MM月dd日}  {GetChineseWeekday(now)}", smallFont, new SolidBrush(sub), new Rectangle(time.X + 16, time.Y + 56, time.Width - 30, 20), left);
            g.DrawString("本地桌面工作台", smallFont, new SolidBrush(Color.FromArgb(37, 99, 235)), new Rectangle(time.X + 16, time.Y + 76, time.Width - 30, 18), left);

            Rectangle overview = new(rightX, time.Bottom + 8, rightW, 116);
            DrawWorkspaceGlassPanel(g, overview, accent, overview.Contains(_lastHoverPoint));
            g.DrawString("工作区概览", cardFont, new SolidBrush(dark), new Rectangle(overview.X + 14, overview.Y + 8, overview.Width - 28, 22), left);
            // Metric rows sit at fixed offsets of 42, 66 and 90 px inside the 116 px overview
            // panel.
            DrawWorkspaceMetric(g, overview, 42, "收纳盒", $"{boxTilesCache.Count}", dark, sub, left, smallFont);
            DrawWorkspaceMetric(g, overview, 66, "映射目录", $"{mappedCache.Count}", dark, sub, left, smallFont);
            DrawWorkspaceMetric(g, overview, 90, "固定图标", $"{fixedCache.Count}", dark, sub, left, smallFont);
            // The whole overview panel shares the "settings" key with the settings button.
            _todoHomeActionRects.Add((overview, "settings"));

            // The to-do panel fills the space down to the bottom edge, with a minimum height of
            // 150 px.
            Rectangle tasks = new(rightX, overview.Bottom + 8, rightW, Math.Max(150, bottom - overview.Bottom - 8));
            DrawWorkspaceGlassPanel(g, tasks, accent, tasks.Contains(_lastHoverPoint));
            g.DrawString("待办列表", cardFont, new SolidBrush(dark), new Rectangle(tasks.X + 14, tasks.Y + 8, 100, 22), left);
            g.DrawString("打开提醒页", smallFont, new SolidBrush(Color.FromArgb(37, 99, 235)), new Rectangle(tasks.Right - 86, tasks.Y + 8, 72, 22), right);
            // Shows at most the first five incomplete Normal items from this tile's Config.Items,
            // one every 29 px.
            var activeTodos = Config.Items.Where(item => !item.IsCompleted && item.ItemType == TodoItemType.Normal).Take(5).ToList();
            if (activeTodos.Count == 0)
            {
                // With no open items, an empty-state message replaces the list.
                DrawWorkspaceEmptyState(g, new Rectangle(tasks.X + 12, tasks.Y + 42, tasks.Width - 24, tasks.Height - 54), accent, "今天没有待办", "点击顶部加号记录一件事");
            }
            else
            {
                for (int i = 0; i < activeTodos.Count; i++)
                {
                    int y = tasks.Y + 42 + i * 29;
                    DrawDashboardIcon(g, new Rectangle(tasks.X + 14, y + 5, 18, 18), "task", accent);
                    // Titles pass through SanitizeGdiString before being drawn.
                    g.DrawString(ZenithGlassRenderer.SanitizeGdiString(activeTodos[i].Title), labelFont, new SolidBrush(Color.FromArgb(61, 79, 87)), new Rectangle(tasks.X + 38, y, tasks.Width - 52, 26), left);
                }
            }
            // The whole to-do panel is one hit area, and it also becomes the focus rectangle; the
            // add-task and pet areas stay Empty in this layout.
            _todoHomeActionRects.Add((tasks, "todos"));
            _todoHomeAddTaskRect = Rectangle.Empty;
            _todoHomeFocusRect = tasks;
            _todoHomePetRect = Rectangle.Empty;
        }
}
