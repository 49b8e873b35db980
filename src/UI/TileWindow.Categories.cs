/*
 * Handles a tile window's category features: publishing hover state, laying out and hit-testing
 * items and tabs, filtering items by category, moving a category's items into a new or existing
 * box, and drawing the category bar for each skin style. Category membership comes from
 * MatchesCategory, which SplitCategoryToNewBox, TransferCategoryToTargetBox and the filter
 * overload all call. Both move methods change Config's items and categories, then relocate files
 * kept in the source box's storage folder, clear the selection, notify, re-render and save, in
 * that order. GetCategoryTabAt and DrawCategoryBar must use the same bar geometry so that hits
 * match what is drawn.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI.Notes;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
    // ── hover 时发布状态 ──
    private void UpdateHoverPublication()
    {
        try
        {
            // The preview target is a pair of a path (Item1) and a second value (Item2), and both
            // are passed to the publisher unchanged.
            var preview = GetPreviewTarget();
            if (preview is not null)
            {
                var visiblePaths = GetVisiblePaths();
                // IndexOf returns -1 when the previewed path is not among the visible paths, and
                // the next line turns that into 0 so the publisher never gets a negative index.
                int hoverIndex = visiblePaths.IndexOf(preview.Value.Item1);
                if (hoverIndex < 0) hoverIndex = 0;
                // A collapsed box is published with a fixed drawn height of 42 instead of
                // Config.Height. The box origin is the stored Config.X/Y, and only the size goes
                // through PW and P.
                int drawH = Config.IsCollapsed ? 42 : Config.Height;
                var boxBounds = new Rectangle(Config.X, Config.Y, PW, P(drawH));
                HoverItemPublisher.PublishHover(preview.Value.Item1, preview.Value.Item2, boxBounds, hoverIndex, visiblePaths);
            }
            else
            {
                HoverItemPublisher.ClearHover();
            }
        }
        catch { /* non-critical */ }
    }

    // ── FolderPortal hover 点测试 ──
    private Rectangle GetPortalItemBounds(int index, int totalItems)
    {
        // Results are in client coordinates with the portal scroll offset subtracted, so items
        // scrolled above the content top get y values above contentTop.
        int contentTop = GetContentTop();
        if (Config.ViewMode == TileViewMode.Grid)
        {
            int cellW = 80, cellH = 88;
            // The grid uses 80x88 cells and at least one column. Example: Width 340 gives
            // (340-16)/80 = 4 columns, and the 20 leftover pixels are split so x starts at 10.
            // Index 5 is then column 1, row 1, at x 90 and y contentTop+6+88-scroll.
            int cols = Math.Max(1, (Config.Width - 16) / cellW);
            int col = index % cols;
            int row = index / cols;
            int x = ((Config.Width - cols * cellW) / 2) + col * cellW;
            int y = contentTop + 6 + row * cellH - _portalScrollOffset;
            // The returned rectangle is 4 pixels smaller than the cell on the right and bottom,
            // which leaves a gutter between neighbouring hit areas.
            return new Rectangle(x, y, cellW - 4, cellH - 4);
        }
        else
        {
            // List rows are 36 pixels apart but only 34 tall, so a 2 pixel gap between rows
            // belongs to no item.
            int y = contentTop + 4 + index * 36 - _portalScrollOffset;
            return new Rectangle(8, y, Config.Width - 16, 34);
        }
    }

    // ── 坐标转换 ──
    private Rectangle ClientToScreenRect(Rectangle clientRect)
    {
        // The box origin Config.X/Y is added as is, while each client component goes through P
        // before it is added.
        return new Rectangle(
            Config.X + P(clientRect.X),
            Config.Y + P(clientRect.Y),
            P(clientRect.Width),
            P(clientRect.Height));
    }

    // ════════════════════════════════════════════════════════════════════
    // 分类过滤
    // ════════════════════════════════════════════════════════════════════

    /// <summary>
    /// 判断物品是否属于指定分类（标准分类、归属标签或扩展名匹配）。
    /// </summary>
    private static bool MatchesCategory(TileCustomItem item, string catName)
    {
        // An empty name or "全部" matches every item, so the "all" view never filters anything.
        if (string.IsNullOrEmpty(catName) || catName == "全部") return true;

        // For standard categories, an item whose Tag is not already standard is classified and the
        // result is written back to item.Tag. This predicate therefore changes items as a side
        // effect, and later calls skip the classifier.
        if (DesktopItemCategoryClassifier.IsStandardCategory(catName))
        {
            if (!DesktopItemCategoryClassifier.IsStandardCategory(item.Tag))
                item.Tag = DesktopItemCategoryClassifier.Classify(item);
            return string.Equals(item.Tag, catName, StringComparison.OrdinalIgnoreCase);
        }

        // 自定义分类：归属（tag 已匹配）优先。
        if (!string.IsNullOrEmpty(item.Tag) &&
            string.Equals(item.Tag, catName, StringComparison.OrdinalIgnoreCase))
            return true;

        // 「文件夹」分类只看目录条目
        if (catName == "文件夹")
            return item.IsDirectory;

        // 以下都基于文件扩展名
        if (item.IsDirectory) return false;
        // Extension matching needs a file path. Directories and items with a blank path never
        // match 文档, 程序 or 图片 unless their tag matched above.
        if (string.IsNullOrWhiteSpace(item.FilePath)) return false;
        // The extension is lower-cased, so "Report.PDF" becomes ".pdf" and matches 文档.
        var ext = Path.GetExtension(item.FilePath).ToLowerInvariant();

        // 内置顶级视图用扩展名匹配，其余未命中的分类返回 false。
        return catName switch
        {
            "文档" => ext is ".doc" or ".docx" or ".pdf" or ".xls" or ".xlsx"
                                 or ".ppt" or ".pptx" or ".txt" or ".md" or ".rtf" or ".csv",
            "程序" => ext is ".exe" or ".lnk" or ".url" or ".bat" or ".cmd" or ".msi",
            "图片" => ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".ico" or ".webp" or ".svg" or ".heic",
            _ => false,
        };
    }

    /// <summary>
    /// 新过滤：按 TileCategoryFilter 顶级视图过滤。
    /// </summary>
    private static bool MatchesCategory(TileCustomItem item, TileCategoryFilter filter)
    {
        // Each filter value maps to the Chinese name the string overload checks. Unlisted values
        // fall back to "全部", which matches everything.
        string catName = filter switch
        {
            TileCategoryFilter.All => "全部",
            TileCategoryFilter.Documents => "文档",
            TileCategoryFilter.Programs => "程序",
            TileCategoryFilter.Folders => "文件夹",
            TileCategoryFilter.Images => "图片",
            _ => "全部"
        };
        return MatchesCategory(item, catName);
    }

    /// <summary>
    /// 将当前盒子中的某个自定义分类抽离并生成一个全新的分类盒子。
    /// </summary>
    public void SplitCategoryToNewBox(int catIndex, int dropScreenX, int dropScreenY)
    {
        // Categories are initialised first so that catIndex refers to the same effective list the
        // tab hit test and the bar drawing use.
        Config.EnsureCategoriesInitialized();
        var categories = Config.GetEffectiveCategories();
        if (catIndex < 0 || catIndex >= categories.Count) return;

        string catTitle = categories[catIndex];
        // "全部" is a view over every item, so it is never split out.
        if (catTitle == "全部") return; // 不允许拆分"全部"

        var workspace = WorkspaceManager.Current;
        if (workspace == null) return;

        // 1. 生成新的分类盒子
        workspace.CreateNewTile(TileType.IconBox, catTitle);
        // The new tile is found by searching Tiles for the last IconBox with this title. If none
        // is found, the method returns after creating the tile, and no items or categories are
        // moved.
        var newBox = workspace.Tiles.LastOrDefault(t => t.Config.Type == TileType.IconBox && t.Config.Title == catTitle);
        if (newBox == null) return;

        // 2. 调整新盒子的尺寸，并放在落点
        int newWidth = Math.Clamp(Config.Width, 320, 520);
        int newHeight = Math.Clamp(Config.Height, 260, 480);
        int targetX = Math.Max(20, dropScreenX - 100);
        int targetY = Math.Max(20, dropScreenY - 30);
        newBox.Config.X = targetX;
        newBox.Config.Y = targetY;
        newBox.Config.Width = newWidth;
        newBox.Config.Height = newHeight;
        // The new box is set to show only the split category, with its category bar hidden and
        // that category active.
        newBox.Config.BlurBackground = true;
        newBox.Config.ShowCategoryBar = false;
        newBox.Config.ActiveCategory = catTitle;
        newBox.Config.CustomCategories = new List<string> { catTitle };
        // RefreshUiScale runs before SetWindowPos so that the window size given to SetWindowPos is
        // computed by newBox.P after the refresh. The return value of SetWindowPos is ignored.
        newBox.RefreshUiScale();
        _ = Win32.SetWindowPos(newBox.Hwnd, IntPtr.Zero, targetX, targetY, newBox.P(newWidth), newBox.P(newHeight),
            Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);

        // 3. 抽离属于该分类的物品，并将它们的物理文件迁移至新盒子的独立存储空间
        var itemsToSplit = Config.Items.Where(it => MatchesCategory(it, catTitle)).ToList();
        // Only items whose path is inside this box's own storage folder are physically moved.
        // Items pointing elsewhere keep their path and only change boxes in the config.
        string originalFolder = WorkspaceManager.GetBoxStorageFolder(Config.Id);
        string newFolder = WorkspaceManager.GetBoxStorageFolder(newBox.Config.Id);
        if (!Directory.Exists(newFolder)) Directory.CreateDirectory(newFolder);

        foreach (var item in itemsToSplit)
        {
            Config.Items.Remove(item);
            // The tag is set to the category title so that, in the new box, the item matches
            // through the tag check in MatchesCategory even if it first matched by extension or
            // classification.
            item.Tag = catTitle; // Normalize tag to match

            // 如果物品位于该盒子独占存储目录下，物理搬运至新盒子目录
            if (!string.IsNullOrEmpty(item.FilePath) && WorkspaceManager.IsPathInsideDirectory(item.FilePath, originalFolder))
            {
                try
                {
                    string fileName = Path.GetFileName(item.FilePath);
                    string destPath = Path.Combine(newFolder, fileName);

                    // 避免落点重名碰撞
                    int suffix = 2;
                    string baseName = Path.GetFileNameWithoutExtension(fileName);
                    string ext = Path.GetExtension(fileName);
                    // A path that is neither an existing file nor an existing directory is left
                    // unchanged, but the item is still moved in the config.
                    if (File.Exists(item.FilePath))
                    {
                        while (File.Exists(destPath)) destPath = Path.Combine(newFolder, $"{baseName} ({suffix++}){ext}");
                        File.Move(item.FilePath, destPath);
                        item.FilePath = destPath;
                    }
                    else if (Directory.Exists(item.FilePath))
                    {
                        while (Directory.Exists(destPath)) destPath = Path.Combine(newFolder, $"{fileName} ({suffix++})");
                        Directory.Move(item.FilePath, destPath);
                        item.FilePath = destPath;
                    }
                }
                catch { /* 忽略重命名或锁定错误 */ }
            }

            newBox.Config.Items.Add(item);
        }

        // 4. 清理原盒子的侧边栏分类标签
        Config.CustomCategories.Remove(catTitle);
        if (Config.CustomCategories.Count <= 1) Config.ShowCategoryBar = false;
        Config.ActiveCategory = Config.CustomCategories.FirstOrDefault() ?? "全部";

        // Removing items shifts their indices, so the selection is cleared instead of being kept
        // pointing at different items.
        _selectedIndices.Clear();
        _selectedItemIndex = -1;

        // State is notified before both boxes re-render, and the workspace is saved last so it
        // records both boxes' final config.
        _onStateChanged();
        Render();
        newBox.Render();
        workspace.SaveState();
    }

    /// <summary>
    /// 将当前盒子中的某个分类拖拽并转移至目标格子盒子中。
    /// </summary>
    public void TransferCategoryToTargetBox(int catIndex, TileWindow targetTile)
    {
        // A null target or this same box is rejected before anything changes.
        if (targetTile == null || targetTile == this) return;

        Config.EnsureCategoriesInitialized();
        var categories = Config.GetEffectiveCategories();
        if (catIndex < 0 || catIndex >= categories.Count) return;

        string catTitle = categories[catIndex];
        if (catTitle == "全部") return;

        // 1. 在目标盒子中注册该分类
        targetTile.Config.EnsureCategoriesInitialized();
        // The category is added only if it is missing, so repeat transfers add no duplicate tab.
        // The target always shows its bar and switches to the moved category.
        if (!targetTile.Config.CustomCategories.Contains(catTitle))
        {
            targetTile.Config.CustomCategories.Add(catTitle);
        }
        targetTile.Config.ShowCategoryBar = true;
        targetTile.Config.ActiveCategory = catTitle;

        // 2. 查找并抽离属于该分类的物品
        var itemsToTransfer = Config.Items.Where(it => MatchesCategory(it, catTitle)).ToList();
        string originalFolder = WorkspaceManager.GetBoxStorageFolder(Config.Id);
        string targetFolder = WorkspaceManager.GetBoxStorageFolder(targetTile.Config.Id);
        if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);

        foreach (var item in itemsToTransfer)
        {
            Config.Items.Remove(item);
            item.Tag = catTitle; // 归一化分类标签

            // 物理搬运独占物理文件
            if (!string.IsNullOrEmpty(item.FilePath) && WorkspaceManager.IsPathInsideDirectory(item.FilePath, originalFolder))
            {
                try
                {
                    string fileName = Path.GetFileName(item.FilePath);
                    string destPath = Path.Combine(targetFolder, fileName);

                    int suffix = 2;
                    string baseName = Path.GetFileNameWithoutExtension(fileName);
                    string ext = Path.GetExtension(fileName);
                    if (File.Exists(item.FilePath))
                    {
                        while (File.Exists(destPath)) destPath = Path.Combine(targetFolder, $"{baseName} ({suffix++}){ext}");
                        File.Move(item.FilePath, destPath);
                        item.FilePath = destPath;
                    }
                    else if (Directory.Exists(item.FilePath))
                    {
                        while (Directory.Exists(destPath)) destPath = Path.Combine(targetFolder, $"{fileName} ({suffix++})");
                        Directory.Move(item.FilePath, destPath);
                        item.FilePath = destPath;
                    }
                }
                catch { /* 忽略物理搬运锁定错误 */ }
            }

            targetTile.Config.Items.Add(item);
        }

        // 3. 清除原盒子侧边栏分类
        Config.CustomCategories.Remove(catTitle);
        if (Config.CustomCategories.Count <= 1) Config.ShowCategoryBar = false;
        Config.ActiveCategory = Config.CustomCategories.FirstOrDefault() ?? "全部";

        _selectedIndices.Clear();
        _selectedItemIndex = -1;

        _onStateChanged();
        Render();
        targetTile.Render();
        // Unlike the split path, a missing current workspace does not stop the transfer. Only the
        // save is skipped.
        WorkspaceManager.Current?.SaveState();
    }

    /// <summary>
    /// When clientY is left at -1, only the horizontal position is tested. The method returns the
    /// tab index, or -1 when no tab is hit.
    /// </summary>
    private int GetCategoryTabAt(int clientX, int clientY = -1)
    {
        var categories = Config.GetEffectiveCategories();
        if (categories.Count == 0) return -1;
        if (InlineTabs)           // 分类在标题栏那一行，命中由当行坐标决定
        {
            var raw = InlineTabRects();
            for (int n = 0; n < raw.Count && n < categories.Count; n++)
            {
                // Inline tab rectangles are widened by 6 on each side and by 2 vertically. The
                // first match in order wins, so where widened rectangles overlap, the lower index
                // takes the hit.
                var hit = Rectangle.Inflate(raw[n], 6, 2);
                if (clientX >= hit.Left && clientX < hit.Right)
                    if (clientY < 0 || (clientY >= hit.Top && clientY < hit.Bottom))
                        return n;
            }
            return -1;
        }
        int barX = 10;
        // In bar mode the tabs have equal width, with a minimum of 36. Example: Width 300 with 4
        // categories gives 280/4 = 70, so clientX 155 maps to (155-10)/70 = tab 2.
        int barIndicatorW = System.Math.Max(36, (Config.Width - 20) / categories.Count);
        // Any x past the last tab's right edge, or left of 10, is a miss even if it lies inside
        // the window.
        if (clientX < barX || clientX >= barX + (barIndicatorW * categories.Count)) return -1;

        return System.Math.Clamp((clientX - barX) / barIndicatorW, 0, categories.Count - 1);
    }

    public int GetHoverTarget(int clientX, int clientY)
    {
        // On the home panel, the top 44 pixels are taken by four buttons, each widened by 2, and
        // any other point there gives 900.
        if (IsGeniusHomePanel && !Config.IsCollapsed && clientY < 44)
        {
            for (int i = 0; i < 4; i++)
                if (Rectangle.Inflate(GeniusHeaderButton(i), 2, 2).Contains(clientX, clientY))
                    return 1000 + i;          // id 1000-1003 → 新球体标题栏按钮
            return 900;
        }

        // ── 标题栏按钮堆拦截 (y <= 42) ──
        if (clientY <= 42 && (!InlineTabs || GetCategoryTabAt(clientX, clientY) < 0))   // 分类在标题栏时不挡（让出给分类条）
        {
            // Buttons are 24x24 squares placed from the right edge at offsets 32, 58, 84, 110 and
            // 136, 26 pixels apart. With Width 300, button 0 covers x 268 to 291.
            int[] sizes = new int[] { 32, 58, 84, 110, 136 };
            for (int i = 0; i < sizes.Length; i++)
            {
                var rect = new Rectangle(Config.Width - sizes[i], 8, 24, 24);
                if (rect.Contains(clientX, clientY)) return 1000 + i;
            }
            return 900;
        }

        // ── TodoBox 任务面板命中检测 ──
        if (Config.Type == TileType.TodoBox)
        {
            // 底部标签页
            for (int i = 0; i < _todoNavRects.Count; i++)
            {
                var (r, _) = _todoNavRects[i];
                if (r.Contains(clientX, clientY)) return 2100 + i;
            }
            if (IsTodoHome)
            {
                for (int i = 0; i < _todoHomeActionRects.Count; i++)
                {
                    var (r, _) = _todoHomeActionRects[i];
                    if (r.Contains(clientX, clientY)) return 2400 + i;
                }
                // Home ids are checked as 2490, 2493, 2491, 2492 in that order, and an empty
                // rectangle is skipped so it never matches.
                if (!_todoHomeAddTaskRect.IsEmpty && _todoHomeAddTaskRect.Contains(clientX, clientY)) return 2490;
                if (!_todoHomeFocusRect.IsEmpty && _todoHomeFocusRect.Contains(clientX, clientY)) return 2493;
                if (!_todoHomePetRect.IsEmpty && _todoHomePetRect.Contains(clientX, clientY)) return 2491;
                if (!_todoHomeCountBadgeRect.IsEmpty && _todoHomeCountBadgeRect.Contains(clientX, clientY)) return 2492;
            }
            // 快速添加按钮
            if (_todoQuickAddRect.Contains(clientX, clientY)) return 2500;
            // 标签筛选
            for (int i = 0; i < _todoTagRects.Count; i++)
            {
                var (r, _) = _todoTagRects[i];
                if (r.Contains(clientX, clientY)) return 2600 + i;
            }
            // 任务条目
            for (int i = 0; i < _todoItemRects.Count; i++)
            {
                var (r, _, _, _, _, _) = _todoItemRects[i];
                if (r.Contains(clientX, clientY))
                {
                    // 鼠标意图 → 预热笔记窗口
                    NoteWindows.WarmOnIntent();
                    // WarmOnIntent is called each time the hover test finds the pointer over a
                    // task row, not just once.
                    return 2700 + i;
                }
            }
            // 贴纸条目
            for (int i = 0; i < _todoStickyNoteRects.Count; i++)
            {
                var (r, _, _) = _todoStickyNoteRects[i];
                if (r.Contains(clientX, clientY)) return 2800 + i;
            }
            // 空白区域
            return -1;
        }

        // ── V11 Portal 子传送门 hover 检测 ──
        if (Config.Type == TileType.FolderPortal && _portal != null)
            return GetPortalHoverTarget(clientX, clientY);

        // ── 分类标签页拦截 (y < 内容区顶部) ──
        if (HasCategoryBar && clientY < GetContentTop())
        {
            // The result is 2000 plus the index from GetCategoryTabAt, called with both
            // coordinates.
            return 2000 + GetCategoryTabAt(clientX, clientY);
        }

        // ── 物品格子区拦截 ──
        int itemIndex = GetItemIndexAt(clientX, clientY);
        // The item id is 3000 plus the index from GetItemIndexAt.
        if (itemIndex >= 0) return 3000 + itemIndex;

        return -1;
    }

    private void DrawCategoryBar(Graphics g)
    {
        var categories = Config.GetEffectiveCategories();
        // With no categories nothing is drawn, which matches GetCategoryTabAt returning -1 in that
        // case.
        if (categories.Count == 0) return;

        if (Config.SkinStyle == "softui")
        {
            // The softui skin is drawn entirely by DrawPrireNoregoryBar and skips all of the
            // geometry below.
            DrawPrireNoregoryBar(g, categories);
            return;
        }

        int barX = 10;
        int barY = 42;
        // barX 10 and this width must stay the same as in GetCategoryTabAt, or clicks will land on
        // a different tab than the one drawn.
        int indicatorW = System.Math.Max(36, (Config.Width - 20) / categories.Count);

        using Font tabFont = ZenithFontManager.Create(9f, FontStyle.Regular);
        using Font tabFontBold = ZenithFontManager.Create(9f, FontStyle.Regular);

        // The theme hex is parsed on every draw and sets the separator, drag outline and
        // active-tab accents.
        Color accentColor = ColorTranslator.FromHtml(Config.ThemeColorHex);

        // Liquid glass etched separator
        if (Config.SkinStyle == "mineradio")
        {
            ZenithGlassRenderer.DrawMineradioEtchedLine(g, 10, barY, Config.Width - 10, accentColor);
        }
        else
        {
            ZenithGlassRenderer.DrawCinematicEtchedLine(g, 10, barY, Config.Width - 10, accentColor);
        }

        // Draw base bar background
        int tabH = 26;            // Height of inner micro-highlight rectangle
        // The tab strip sits 4 pixels below the separator at y 42, so tabs span y 46 to 72.
        int tabY = barY + 4;
        var barRect = new Rectangle(barX, tabY, Config.Width - 20, tabH);

        // Each skin style gets a different strip background. Styles not named here use the dark
        // translucent fill at the end.
        if (Config.SkinStyle == "mineradio")
        {
            // Transparent, flat with clean divider line below tabs
            using var baseLinePen = new Pen(Color.FromArgb(45, 255, 255, 255), 1f);
            g.DrawLine(baseLinePen, barRect.X, barRect.Bottom, barRect.Right, barRect.Bottom);
        }
        else if (Config.SkinStyle == "modern" || Config.SkinStyle == "apple")
        {
            using var barPath = ZenithGlassRenderer.CreateRoundedPath(barRect, 8);
            using var barBrush = new SolidBrush(Color.FromArgb(22, 255, 255, 255));
            using var barPen = new Pen(Color.FromArgb(40, 255, 255, 255), 1f);
            g.FillPath(barBrush, barPath);
            g.DrawPath(barPen, barPath);
        }
        else if (Config.SkinStyle == "cinematic")
        {
            using var barPath = ZenithGlassRenderer.CreateRoundedPath(barRect, 6);
            using var barBrush = new SolidBrush(Color.FromArgb(120, 10, 11, 14));
            using var barPen = new Pen(Color.FromArgb(65, 80, 88, 100), 1f);
            g.FillPath(barBrush, barPath);
            g.DrawPath(barPen, barPath);
        }
        else
        {
            using var barPath = ZenithGlassRenderer.CreateRoundedPath(barRect, 6);
            using var barBrush = new SolidBrush(Color.FromArgb(30, 16, 24, 36));
            using var barPen = new Pen(Color.FromArgb(18, 255, 255, 255), 1f);
            g.FillPath(barBrush, barPath);
            g.DrawPath(barPen, barPath);
        }

        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        string activeTitle = Config.ActiveCategory;

        for (int i = 0; i < categories.Count; i++)
        {
            string title = categories[i];
            var indicatorRect = new Rectangle(barX + (i * indicatorW), tabY, indicatorW, tabH);

            // Drag split insertion indicator highlight
            if (_isDraggingCategory && i == _dragCategoryIndex)
            {
                using var dragPen = new Pen(Color.FromArgb(140, accentColor), 1.5f) { DashStyle = DashStyle.Dash };
                DrawRoundedRectangle(g, dragPen, new Rectangle(indicatorRect.X + 2, indicatorRect.Y + 2, indicatorRect.Width - 4, indicatorRect.Height - 4), 5);
                
                using var bgBrush = new SolidBrush(Color.FromArgb(80, 200, 220, 240));
                g.DrawString(title, tabFont, bgBrush, indicatorRect, sf);
                continue;
            }

            // Active is compared ignoring case, the same way MatchesCategory compares tags. An
            // active tab wins over hover because hover is tested only in the else branch.
            bool isActive = string.Equals(activeTitle, title, StringComparison.OrdinalIgnoreCase);
            // Hover uses the last pointer point in client coordinates, so the hover state lags
            // until the next render after the pointer moves.
            bool isHover = indicatorRect.Contains(_lastHoverPoint);
            var textRect = new Rectangle(indicatorRect.X + 2, indicatorRect.Y + 2, indicatorRect.Width - 4, indicatorRect.Height - 4);

            if (isActive)
            {
                // ACTIVE GLASS MICRO-HIGHLIGHT
                if (Config.SkinStyle == "mineradio")
                {
                    // Bottom border accent under active tab + white text
                    using var activeBottomLine = new Pen(accentColor, 2.5f);
                    g.DrawLine(activeBottomLine, indicatorRect.X + 6, indicatorRect.Bottom - 1, indicatorRect.Right - 6, indicatorRect.Bottom - 1);
                    using var textBrush = new SolidBrush(Color.White);
                    g.DrawString(title, tabFontBold, textBrush, indicatorRect, sf);
                }
                else if (Config.SkinStyle == "modern" || Config.SkinStyle == "apple")
                {
                    using var activePath = ZenithGlassRenderer.CreateRoundedPath(textRect, 7);
                    using var activeBrush = new SolidBrush(Color.FromArgb(70, 240, 245, 255));
                    using var activeBorder = new Pen(Color.FromArgb(160, 255, 255, 255), 1.1f);
                    g.FillPath(activeBrush, activePath);
                    g.DrawPath(activeBorder, activePath);
                    using var glarePen = new Pen(Color.FromArgb(190, 255, 255, 255), 1.0f);
                    g.DrawLine(glarePen, textRect.X + 4, textRect.Y + 1, textRect.Right - 4, textRect.Y + 1);
                    using var crispBrush = new SolidBrush(Color.White);
                    g.DrawString(title, tabFontBold, crispBrush, indicatorRect, sf);
                }
                else if (Config.SkinStyle == "cinematic")
                {
                    using var activePath = ZenithGlassRenderer.CreateRoundedPath(textRect, 5);
                    using var activeBrush = new SolidBrush(Color.FromArgb(140, 22, 26, 34));
                    using var activeBorder = new Pen(Color.FromArgb(120, 85, 95, 110), 1f);
                    g.FillPath(activeBrush, activePath);
                    g.DrawPath(activeBorder, activePath);
                    
                    using var cinGlowBar = new Pen(Color.FromArgb(240, accentColor), 2.5f);
                    g.DrawLine(cinGlowBar, textRect.X + 4, textRect.Bottom - 1, textRect.Right - 4, textRect.Bottom - 1);
                    using var cinText = new SolidBrush(Color.White);
                    g.DrawString(title, tabFontBold, cinText, indicatorRect, sf);
                }
                else
                {
                    using var activePath = ZenithGlassRenderer.CreateRoundedPath(textRect, 5);
                    // The vertical gradient runs from the accent blended a quarter toward white at
                    // the top to the plain accent at the bottom, on the inset text rectangle.
                    using var activeColor = new LinearGradientBrush(textRect, Color.FromArgb(95, ZenithGlassRenderer.BlendColor(accentColor, Color.White, 0.25f)), Color.FromArgb(55, accentColor), 90f);
                    using var activeBorder = new Pen(Color.FromArgb(145, ZenithGlassRenderer.BlendColor(accentColor, Color.White, 0.5f)), 1f);
                    g.FillPath(activeColor, activePath);
                    g.DrawPath(activeBorder, activePath);
                    
                    using var glarePen = new Pen(Color.FromArgb(140, 255, 255, 255), 1.0f);
                    g.DrawLine(glarePen, textRect.X + 2, textRect.Y + 1, textRect.Right - 2, textRect.Y + 1);
                    using var crispBrush = new SolidBrush(Color.White);
                    g.DrawString(title, tabFontBold, crispBrush, indicatorRect, sf);
                }
            }
            else if (isHover)
            {
                // HOVER MICRO-HIGHLIGHT
                if (Config.SkinStyle == "mineradio")
                {
                    using var textBrush = new SolidBrush(Color.FromArgb(240, 245, 250));
                    g.DrawString(title, tabFont, textBrush, indicatorRect, sf);
                }
                else
                {
                    using var hoverPath = ZenithGlassRenderer.CreateRoundedPath(textRect, 5);
                    Color hoverColor = Config.SkinStyle == "modern" || Config.SkinStyle == "apple" ? Color.FromArgb(40, 255, 255, 255) : Color.FromArgb(32, 255, 255, 255);
                    Color hoverBorder = Color.FromArgb(60, 255, 255, 255);
                    using var hoverBrush = new SolidBrush(hoverColor);
                    using var hoverBorderPen = new Pen(hoverBorder, 1f);
                    g.FillPath(hoverBrush, hoverPath);
                    g.DrawPath(hoverBorderPen, hoverPath);

                    using var crispBrush = new SolidBrush(Color.FromArgb(245, 250, 255));
                    g.DrawString(title, tabFont, crispBrush, indicatorRect, sf);
                }
            }
            else
            {
                // REST STATE
                using var textBrush = new SolidBrush(Config.SkinStyle == "mineradio" ? Color.FromArgb(180, 190, 200) : Color.FromArgb(210, 225, 240));
                g.DrawString(title, tabFont, textBrush, indicatorRect, sf);
            }
        }
    }

    private static void FillRoundedRectangle(Graphics g, Brush brush, Rectangle bounds, int cornerRadius)
    {
        // The path is disposed when the method exits, after filling.
        using var path = CreateRoundedRectanglePath(bounds, cornerRadius);
        g.FillPath(brush, path);
    }

    private static void DrawRoundedRectangle(Graphics g, Pen pen, Rectangle bounds, int cornerRadius)
    {
        using var path = CreateRoundedRectanglePath(bounds, cornerRadius);
        g.DrawPath(pen, path);
    }

    private static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int cornerRadius)
    {
        var path = new GraphicsPath();
        // The corners are quarter arcs in a 2r square, added clockwise from top-left. Example:
        // bounds (0,0,100,26) with r 5 puts arcs at (0,0), (90,0), (90,16) and (0,16). If a radius
        // is larger than half the width or height, the arcs cross.
        int diameter = cornerRadius * 2;
        var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180, 90);
        // The same arc rectangle is moved in place for each corner, so the order of these steps
        // decides which corner each arc forms.
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.Left;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static GraphicsPath CreateTopRoundedPath(Rectangle bounds, int cornerRadius)
    {
        var path = new GraphicsPath();
        int diameter = cornerRadius * 2;
        var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        // Only the top corners are rounded. The bottom is one straight line from right to left,
        // and CloseFigure adds the left side back up to the first arc.
        path.AddLine(bounds.Right, bounds.Bottom, bounds.Left, bounds.Bottom);
        path.CloseFigure();
        return path;
    }
}
