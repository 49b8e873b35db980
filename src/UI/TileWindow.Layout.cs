/*
 * Positions the tile window, lays out and hit-tests its items, fits their labels, and opens its
 * menus and file import. The docking methods work out a position and write it into Config: X/Y
 * always, plus either the collapsed copies or the home copies. ApplyHomeDockZOrder then pushes
 * Config.X/Y and the size to the native window. Item layout is shared by
 * GetNormalContentTotalHeight, GetItemBoundsBySeq and GetItemIndexAt, which all go through
 * GetVisibleItemIndices, so an index into Config.Items and a position in the visible sequence are
 * kept apart. The appearance setters, the rename prompt and the file import end by calling
 * _onStateChanged and then Render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;
namespace VelteRix.Prototype.UI{
public unsafe partial class TileWindow : IDisposable {
    #region 折叠态收纳盒 / 侧边吸附小窗
    /// <summary>
    /// Places the collapsed title strip on a screen edge without overlapping sibling windows. It
    /// starts from the saved collapsed position, or from X/Y when none is saved. A stored DockEdge
    /// is used as it is; otherwise the nearest edge is chosen. Slots are then tried along that
    /// edge, and the first free one is written to X/Y, to CollapsedX/Y and to DockEdge.
    /// </summary>
    void DockCollapsedToNearestEdge() {
        if (Hwnd == IntPtr.Zero) return;
        int left = Config.CollapsedX >= 0 ? Config.CollapsedX : Config.X;
        int top = Config.CollapsedY >= 0 ? Config.CollapsedY : Config.Y;
        Rectangle current = new Rectangle(left, top, PW, P(TileRenderer.TITLE_H));
        Rectangle work = Screen.FromRectangle(current).WorkingArea;
        int gap = P(12);
        // Any DockEdge value other than the four names, including null, maps to -1 and triggers
        // the nearest-edge search.
        int edge = Config.DockEdge switch { "left" => 0, "right" => 1, "top" => 2, "bottom" => 3, _ => -1 };
        if (edge < 0) {
            // 初次创建或从旧配置迁移：按当前位置最近屏幕边缘吸附。
            int dLeft = Math.Abs(current.Left - work.Left);
            int dRight = Math.Abs(work.Right - current.Right);
            int dTop = Math.Abs(current.Top - work.Top);
            int dBottom = Math.Abs(work.Bottom - current.Bottom);
            // OrderBy is stable, so on equal distances the list order decides: left, then right,
            // then top, then bottom.
            edge = new[] { (0, dLeft), (1, dRight), (2, dTop), (3, dBottom) }.OrderBy(x => x.Item2).First().Item1;
        }
        int width = PW;
        int height = P(TileRenderer.TITLE_H);
        bool verticalEdge = edge == 0 || edge == 1;
        // The starting slot keeps the current coordinate along the edge, clamped so the strip
        // stays a gap away from both ends of the working area.
        int start = verticalEdge
            ? Math.Clamp(current.Top, work.Top + gap, work.Bottom - height - gap)
            : Math.Clamp(current.Left, work.Left + gap, work.Right - width - gap);
        // Empty sibling rectangles are dropped, so they can never block a slot.
        var siblings = _getSiblingBounds().Where(r => !r.IsEmpty).ToList();
        int max = verticalEdge ? work.Bottom - height - gap : work.Right - width - gap;
        int min = verticalEdge ? work.Top + gap : work.Left + gap;
        // Candidate slots are one step apart, where a step is height + gap + 1. They run forward
        // from start up to max, then up to 24 steps backward from start. For example, with height
        // 40, gap 12, start 100 and max 1000 the step is 53, giving (900 / 53) + 1 = 17 forward
        // slots (100 … 948) and then 47, -6 and so on. Distinct drops any repeats.
        foreach (int offset in Enumerable.Range(0, Math.Max(1, (max - start) / (height + gap + 1) + 1))
            .Select(i => start + i * (height + gap + 1))
            .Concat(Enumerable.Range(1, 24).Select(i => start - i * (height + gap + 1)))
            .Distinct()) {
            // The coordinate across the edge is fixed to the edge itself, and only the coordinate
            // along the edge moves through the candidates.
            int x = edge switch { 0 => work.Left + gap, 1 => work.Right - width - gap, _ => offset };
            int y = edge switch { 2 => work.Top + gap, 3 => work.Bottom - height - gap, _ => offset };
            Rectangle candidate = new Rectangle(x, y, width, height);
            // A slot is rejected if it touches any sibling, which leads to the next offset.
            if (siblings.Any(s => candidate.IntersectsWith(s))) continue;
            Config.X = x;
            Config.Y = y;
            Config.CollapsedX = x;
            Config.CollapsedY = y;
            Config.DockEdge = edge switch { 0 => "left", 1 => "right", 2 => "top", _ => "bottom" };
            return;
        }
        // Fallback when every slot is taken: the window goes to the clamped start position on the
        // same edge. DockEdge is not written on this path.
        Config.X = edge switch { 0 => work.Left + gap, 1 => work.Right - width - gap, _ => Math.Clamp(start, min, max) };
        Config.Y = edge switch { 2 => work.Top + gap, 3 => work.Bottom - height - gap, _ => Math.Clamp(start, min, max) };
        Config.CollapsedX = Config.X;
        Config.CollapsedY = Config.Y;
    }

    /// <summary>
    /// Returns the name of the screen edge nearest to the given rectangle on the screen that
    /// contains its top-left point. The distances are absolute, so a rectangle hanging past an edge
    /// still counts as near it.
    /// </summary>
    static string DetectDockEdge(int x, int y, int width, int height) {
        Rectangle work = Screen.FromPoint(new Point(x, y)).WorkingArea;
        int dLeft = Math.Abs(x - work.Left);
        int dRight = Math.Abs(work.Right - (x + width));
        int dTop = Math.Abs(y - work.Top);
        int dBottom = Math.Abs(work.Bottom - (y + height));
        int nearest = Math.Min(Math.Min(dLeft, dRight), Math.Min(dTop, dBottom));
        // On equal distances the order of these checks decides: left, then right, then top, then
        // bottom.
        if (nearest == dLeft) return "left";
        if (nearest == dRight) return "right";
        if (nearest == dTop) return "top";
        return "bottom";
    }

    /// <summary>
    /// Copies back the saved expanded size and position of the home box. A width or height of zero
    /// or less, and a negative X or Y, mean "not saved" and leave the current value in place.
    /// </summary>
    void RestoreHomeExpandedGeometry() {
        if (Config.HomeExpandedWidth > 0) Config.Width = Config.HomeExpandedWidth;
        if (Config.HomeExpandedHeight > 0) Config.Height = Config.HomeExpandedHeight;
        if (Config.HomeExpandedX >= 0) Config.X = Config.HomeExpandedX;
        if (Config.HomeExpandedY >= 0) Config.Y = Config.HomeExpandedY;
    }

    void DockHomeToTaskbarEdge() {
        if (Config.Type != TileType.TodoBox || Hwnd == IntPtr.Zero) return;
        // The probe rectangle is at least P(120) wide, so the screen is picked from a reasonable
        // area even when PW is small.
        Rectangle work = Screen.FromRectangle(new Rectangle(Config.X, Config.Y, Math.Max(P(120), PW), P(TileRenderer.TITLE_H))).WorkingArea;

        // The shell taskbar window is looked up by class name. If it is not found, the top-taskbar
        // adjustment is skipped.
        IntPtr tray = Win32.FindWindow("Shell_TrayWnd", null);
        Win32.RECT trayRc = default;
        bool foundTray = tray != IntPtr.Zero && Win32.GetWindowRect(tray, out trayRc);

        // 隐藏态默认放在当前屏幕顶部并水平居中；任务栏在顶部时放到任务栏下方。
        int x = Config.HomeCollapsedX >= 0 ? Config.HomeCollapsedX : work.Left + Math.Max(0, (work.Width - PW) / 2);
        int y = Config.HomeCollapsedY >= 0 ? Config.HomeCollapsedY : work.Top + P(8);
        // Treats the taskbar as top-docked when its top is within 2 of the working area's top and
        // its bottom reaches into the working area. The strip is then pushed to P(6) below the
        // taskbar.
        if (foundTray && trayRc.top <= work.Top + 2 && trayRc.bottom > work.Top) {
            y = Math.Max(y, trayRc.bottom + P(6));
        }

        // In the default case x is centred. For example, with a working area at left 0 and 1920
        // wide and PW 360, x = (1920 - 360) / 2 = 780.
        int maxX = work.Right - PW;
        // Math.Clamp throws when min is greater than max, so the upper bound is raised to
        // work.Left when the window is wider than the working area.
        x = Math.Clamp(x, work.Left, Math.Max(work.Left, maxX));
        y = Math.Clamp(y, work.Top, work.Bottom - P(TileRenderer.TITLE_H));

        Config.X = x;
        Config.Y = y;
        Config.HomeCollapsedX = x;
        Config.HomeCollapsedY = y;
    }
    /// <summary>
    /// Applies Config.X/Y and the size to the window. The height argument is a logical value that
    /// is passed through P, and it defaults to the title height when collapsed or to Config.Height
    /// otherwise.
    /// </summary>
    void ApplyHomeDockZOrder(int? height = null) {
        if (Hwnd == IntPtr.Zero) return;
        int h = P(height ?? (Config.IsCollapsed ? TileRenderer.TITLE_H : Config.Height));
        bool dockedHomeCollapsed = Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome && Config.DockToTaskbarEdge && Config.IsCollapsed;
        // Windows that are not the desktop-assistant home box are only moved and resized;
        // SWP_NOZORDER keeps their stacking order.
        if (Config.Type != TileType.TodoBox || !Config.HasDesktopAssistantHome) {
            Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, PW, h, Win32.SWP_NOACTIVATE | Win32.SWP_NOZORDER);
            return;
        }
        // Both branches make the same two calls. The first call removes the window from the
        // topmost band. The second, with an insert-after of zero (the top of the order), raises it
        // above the other normal windows. Both calls also show it without activating it.
        if (dockedHomeCollapsed) {
            // 折叠态：先退出置顶层（HWND_NOTOPMOST），再提到普通窗口的最前面。
            Win32.SetWindowPos(Hwnd, new IntPtr(-2), Config.X, Config.Y, PW, h, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
            Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, PW, h, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
        } else {
            // 展开态或未停靠到任务栏边缘：同样退出置顶层并提到普通窗口的最前面。
            Win32.SetWindowPos(Hwnd, new IntPtr(-2), Config.X, Config.Y, PW, h, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
            Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, PW, h, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
        }
    }

    /// <summary>
    /// Maps a point in logical client coordinates to a resize handle. When collapsed, only the
    /// title height counts as the window height.
    /// </summary>
    public ResizeDirection GetResizeDirection(int clientX, int clientY) {
        int logicalHeight = Config.IsCollapsed ? TileRenderer.TITLE_H : Config.Height;
        // The corner zone reaches from 20 inside to 4 outside both the right and bottom edges. For
        // example, with a width of 300 and a height of 200, the point (290, 190) gives
        // BottomRight.
        bool nearRight = clientX >= Config.Width - 20 && clientX <= Config.Width + 4 && clientY >= logicalHeight - 20 && clientY <= logicalHeight + 4;
        if (nearRight) return ResizeDirection.BottomRight;

        // The right-edge band is 14 wide and starts below the title bar, so the title bar never
        // offers a horizontal resize. With a width of 300, the point (295, 100) gives Right.
        bool nearEast = clientX >= Config.Width - 10 && clientX <= Config.Width + 4 && clientY > TileRenderer.TITLE_H;
        bool nearSouth = clientY >= logicalHeight - 10 && clientY <= logicalHeight + 4;
        if (nearEast && nearSouth) return ResizeDirection.BottomRight;
        if (nearEast) return ResizeDirection.Right;
        if (nearSouth) return ResizeDirection.Bottom;
        return ResizeDirection.None;
    }

    #endregion

    #region 智能化区域布局 Hit-Testing
    /// <summary>
    /// Total scrollable height of the visible items. It uses the same column count as
    /// GetItemBoundsBySeq, plus 8 of padding above and below. An empty list gives 0.
    /// </summary>
    int GetNormalContentTotalHeight() {
        var visible = GetVisibleItemIndices();
        if (visible.Count == 0) return 0;
        const int pad = 8;
        if (Config.ViewMode == TileViewMode.Grid) {
            int tW = 80; int rH = IconGridRowHeight;
            int avail = Math.Max(1, Config.Width - pad * 2);
            // Each column is 80 wide. For example, with a width of 300: avail = 284 and cols = 3,
            // so 7 items give ceil(7/3) = 3 rows and a height of 3 * rH + 16.
            int cols = Math.Max(1, avail / tW);
            int rows = (visible.Count + cols - 1) / cols;
            return rows * rH + pad * 2;
        } else {
            int rH = 36; // 稳定高度基线
            return visible.Count * rH + pad * 2;
        }
    }

    /// <summary>
    /// Memoised front to FormatIconTitleSmart. The key is the title plus the width rounded to a
    /// whole number, so widths of 71.6 and 72.4 share the entry for 72.
    /// </summary>
    static string TruncateIconTitle(string title, Font font, float maxWidth, Graphics g) {
        if (string.IsNullOrEmpty(title)) return "";
        int wInt = (int)Math.Round(maxWidth);
        string cacheKey = $"{title}_{wInt}";
        if (_truncatedTitleCache.TryGetValue(cacheKey, out var cached)) return cached;
        
        string res = FormatIconTitleSmart(title, font, maxWidth, g);
        _truncatedTitleCache[cacheKey] = res;
        return res;
    }

    /// <summary>
    /// Fits a title into at most two lines joined by '\n'. It tries, in order, a single line, a
    /// split at the last separator whose left part fits, a split at the last bracket, one truncated
    /// line for space-free ASCII, and finally a character-by-character split of the first line.
    /// </summary>
    static string FormatIconTitleSmart(string title, Font font, float maxWidth, Graphics g) {
        if (string.IsNullOrWhiteSpace(title)) return "";
        title = title.Trim();

        // 1. 单行能放下则直接单行显示。
        if (g.MeasureString(title, font).Width <= maxWidth) return title;

        // 2. 智能拆分：寻找逻辑分隔点（空格、连字符、下划线、括号前）
        int bestSplit = -1;
        // The scan keeps overwriting bestSplit, so the last qualifying separator wins and the
        // first line holds as much as it can. The separator itself moves to the second line.
        for (int i = 1; i < title.Length; i++) {
            char c = title[i];
            if (c == ' ' || c == '-' || c == '_' || c == '(' || c == '（' || c == '[' || c == '【') {
                string left = title.Substring(0, i).Trim();
                float leftW = g.MeasureString(left, font).Width;
                // The left part may be up to 6 wider than maxWidth. The check below then truncates
                // it if it still overflows.
                if (leftW <= maxWidth + 6f) {
                    // 寻找能尽可能塞满一行的分割点
                    bestSplit = i;
                }
            }
        }

        if (bestSplit > 0) {
            string l = title.Substring(0, bestSplit).Trim();
            string r = title.Substring(bestSplit).Trim();
            if (string.IsNullOrEmpty(r)) return l;

            // Each line is measured on its own and gets an ellipsis only if it overflows.
            if (g.MeasureString(l, font).Width > maxWidth) {
                l = TruncateToFit(l, font, maxWidth, g);
            }
            if (g.MeasureString(r, font).Width > maxWidth) {
                r = TruncateToFit(r, font, maxWidth, g);
            }
            return $"{l}\n{r}";
        }

        // 3. 没有合适的分隔点：在最后一个括号处拆分，两行各自截断
        int lastSep = title.LastIndexOfAny(new[] { '(', '（', '[', '【' });
        // Reached only when no separator left a short enough first part. The split happens at the
        // last opening bracket, and both lines are truncated.
        if (lastSep > 0) {
            string l = title.Substring(0, lastSep).Trim();
            string r = title.Substring(lastSep).Trim();

            string leftFormatted = TruncateToFit(l, font, maxWidth, g);
            string rightFormatted = TruncateToFit(r, font, maxWidth, g);
            return $"{leftFormatted}\n{rightFormatted}";
        }

        // 4. 纯 ASCII 且不含空格：单行截断
        bool isChineseOnly = true;
        // The flag stays true only when every character is 127 or below and there is no space.
        for (int i = 0; i < title.Length; i++) {
            if (title[i] > 127 || title[i] == ' ') {
                isChineseOnly = false;
                break;
            }
        }
        // A string like that has no natural break, so it stays on one line with an ellipsis.
        if (isChineseOnly) {
            return TruncateToFit(title, font, maxWidth, g);
        }

        // 5. 其他情况：寻找第一个能填满首行的最大字符数
        int splitPoint = 1;
        // Greedily grows the first line one character at a time until it would overflow.
        // splitPoint stays at least 1 even when the first character alone is too wide.
        for (int i = 1; i <= title.Length; i++) {
            float w = g.MeasureString(title.Substring(0, i), font).Width;
            if (w <= maxWidth) splitPoint = i;
            else break;
        }
        string f = title.Substring(0, splitPoint);
        string rr = title.Substring(splitPoint).Trim();
        // If the second line would hold one character or none, the whole title becomes a single
        // truncated line instead.
        if (rr.Length <= 1) {
            return TruncateToFit(title, font, maxWidth, g);
        }
        float rrW = g.MeasureString(rr, font).Width;
        string fd = rrW <= maxWidth ? rr : TruncateToFit(rr, font, maxWidth, g);
        return $"{f}\n{fd}";
    }

    /// <summary>
    /// Returns the text unchanged if it fits. Otherwise it shortens the text from the end, trimming
    /// trailing spaces, until the text plus "..." fits. For example, with maxWidth 50 and a suffix
    /// width of 12, the prefix must measure 38 or less. If even one character doesn't fit, only
    /// "..." is returned.
    /// </summary>
    static string TruncateToFit(string text, Font font, float maxWidth, Graphics g) {
        if (string.IsNullOrEmpty(text)) return "";
        if (g.MeasureString(text, font).Width <= maxWidth) return text;
        const string suffix = "...";
        float suffixW = g.MeasureString(suffix, font).Width;
        float limit = maxWidth - suffixW;
        if (limit <= 0) return suffix;
        for (int i = text.Length - 1; i >= 1; i--) {
            string sub = text.Substring(0, i).TrimEnd();
            if (g.MeasureString(sub, font).Width <= limit) {
                return sub + suffix;
            }
        }
        return suffix;
    }

    // 图标模式标题：正面文字 + 单层柔和阴影。
    static void DrawIconLabel(Graphics g, string text, Font font, Rectangle textRect, StringFormat format, bool stale) {
        // A stale label is drawn in white at alpha 150, and its shadow alpha is halved by
        // LabelShadowAlpha.
        SoftText.Draw(g, text, font, textRect, format,
            stale ? Color.FromArgb(150, 255, 255, 255) : Color.White,
            LabelShadowAlpha(stale), 2, 1);
    }

    /// <summary>
    /// The alpha is 95 at a density of 50 or more, and rises to 195 at a density of 0.
    /// </summary>
    static int LabelShadowAlpha(bool stale) {
        // 主题越深越需要阴影托底；浅色主题保留一点质感即可。
        int density = GeniusSkins.BoxDensity;
        // Below the threshold, each step of density adds 2 to the alpha. A density 10 under
        // 50 gives 115, and a stale label halves that to 57.
        int alpha = density >= 50 ? 95 : 95 + (50 - density) * 2;
        return stale ? alpha / 2 : alpha;
    }

    /// <summary>
    /// Removes an executable extension for display. For example, "Notepad.exe" becomes "Notepad"
    /// and "app.exe (2)" becomes "app (2)". Blank or null input gives "".
    /// </summary>
    static string CleanDisplayTitle(string? title) {
        if (string.IsNullOrWhiteSpace(title)) return "";
        string trimmed = title.Trim();
        // Only one of the two rules applies; the plain suffix is checked first.
        if (trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) {
            trimmed = trimmed.Substring(0, trimmed.Length - 4);
        } else if (trimmed.Contains(".exe (", StringComparison.OrdinalIgnoreCase)) {
            trimmed = trimmed.Replace(".exe (", " (", StringComparison.OrdinalIgnoreCase);
        }
        return trimmed;
    }

    /// <summary>
    /// 通过逻辑物理索引获取逻辑物理坐标 Rect
    /// </summary>
    public Rectangle GetItemBounds(int index) {
        // Converts an index into Config.Items to its position in the visible order. Hidden or
        // unknown items give Rectangle.Empty.
        var visible = GetVisibleItemIndices();
        int seqIdx = visible.IndexOf(index);
        if (seqIdx < 0) return Rectangle.Empty;
        return GetItemBoundsBySeq(seqIdx);
    }

    /// <summary>
    /// 直接命中顺序索引坐标
    /// </summary>
    public Rectangle GetItemBoundsBySeq(int seqIndex) {
        // Grid cells are 80 wide, and the columns are centred within Config.Width. Both layouts
        // move up by _normalScrollOffset.
        if (seqIndex < 0) return Rectangle.Empty;
        int contentTop = GetContentTop();
        const int pad = 12;

        // Grid cells are inset by 2 on every side. List rows are 36 high and 2 shorter than their
        // pitch, with 12 of side padding, which leaves gaps that hit-testing treats as empty.
        if (Config.ViewMode == TileViewMode.Grid) {
            int tW = 80; int rH = IconGridRowHeight;
            int avail = Math.Max(1, Config.Width - 16);
            int cols = Math.Max(1, avail / tW);
            // For example, with a width of 300: cols = 3 and startX = (300 - 240) / 2 = 30.
            // Sequence 4 is then at column 1, row 1, so the cell is at x = 30 + 80 + 2 = 112 and y
            // = contentTop + rH - scroll + 2.
            int startX = (Config.Width - (cols * tW)) / 2;
            
            int col = seqIndex % cols;
            int row = seqIndex / cols;
            int w = startX + col * tW;
            int y = contentTop + row * rH - _normalScrollOffset;
            return new Rectangle(w + 2, y + 2, tW - 4, rH - 4);
        } else {
            int rH = 36;
            int y = contentTop + seqIndex * rH - _normalScrollOffset;
            return new Rectangle(pad, y, Config.Width - pad * 2, rH - 2);
        }
    }

    /// <summary>
    /// An item without a path is ignored. While the flyout is active, the nest is also told to hide
    /// after the launch starts.
    /// </summary>
    void LaunchItem(TileCustomItem item) {
        if (string.IsNullOrEmpty(item.FilePath)) return;

        // 异步启动，不阻塞窗口线程
        Services.DesktopIconManager.LaunchPathAsync(item.FilePath);

        // 点击过程中强隐藏
        if (_flyoutActive) UI.Nest.NestBoxes.RaiseNestShouldHide();
    }

    /// <summary>
    /// If the clicked item belongs to a selection of two or more, every selected item is launched
    /// in ascending index order. Otherwise only the clicked item is launched, after its index is
    /// checked.
    /// </summary>
    void LaunchSelectionOrItem(int clickedIndex) {
        if (_selectedIndices.Contains(clickedIndex) && _selectedIndices.Count > 1) {
            var toLaunch = _selectedIndices.OrderBy(idx => idx).Select(idx => Config.Items[idx]).ToList();
            foreach (var it in toLaunch) LaunchItem(it);
        } else if (clickedIndex >= 0 && clickedIndex < Config.Items.Count) {
            LaunchItem(Config.Items[clickedIndex]);
        }
    }

    /// <summary>
    /// Builds the file paths for a drag. The result is cached by the dragged index and reused while
    /// that index stays the same.
    /// </summary>
    List<string> GetDragItemPaths(int draggedIdx) {
        if (_dragPathsCache != null && _dragPathsCacheIdx == draggedIdx) return _dragPathsCache;

        List<int> indices;
        // With a multi-selection that includes the dragged item, only the selected items that are
        // currently visible are dragged, plus the dragged item itself, in index order.
        if (_selectedIndices.Count > 1 && _selectedIndices.Contains(draggedIdx)) {
            var visible = new HashSet<int>(GetVisibleItemIndices());
            indices = _selectedIndices.Where(i => i == draggedIdx || visible.Contains(i)).OrderBy(i => i).ToList();
        } else {
            indices = new() { draggedIdx };
        }
        var paths = new List<string>();
        foreach (int i in indices) {
            if (i >= 0 && i < Config.Items.Count) {
                string p = Config.Items[i].FilePath;
                // Paths that are blank or no longer exist as a file or folder are left out, so the
                // list can be empty.
                if (!string.IsNullOrWhiteSpace(p) && (File.Exists(p) || Directory.Exists(p))) {
                    paths.Add(p);
                }
            }
        }
        _dragPathsCache = paths;
        _dragPathsCacheIdx = draggedIdx;
        return paths;
    }
    #endregion

    #region 托盘收纳 / 堆叠 / 右键菜单操作
    /// <summary>
    /// Adds a file or folder as a new item. The path is trimmed and loses trailing slashes, and a
    /// path already present is skipped, compared without regard to case.
    /// </summary>
    public void AddFileItem(string path) {
        if (string.IsNullOrWhiteSpace(path)) return;
        path = path.Trim().TrimEnd('\\', '/');
        if (Config.Items.Any(it => it.FilePath != null && it.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase))) return;

        // Title fallbacks: "C:\Docs\report.pdf" gives "report". A name such as ".gitignore" has an
        // empty stem, so it falls back to the full file name, and after that to the whole path.
        string title = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrEmpty(title)) title = Path.GetFileName(path);
        if (string.IsNullOrEmpty(title)) title = path;

        var newItem = new TileCustomItem { Title = title, FilePath = path, IsDirectory = Directory.Exists(path), IsCompleted = false };
        // Classification runs after FilePath and IsDirectory are set, so the classifier gets the
        // complete item.
        newItem.Tag = Services.DesktopItemCategoryClassifier.Classify(newItem);
        Config.Items.Add(newItem);
    }
    void ImportDesktopFile() {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // The dialog runs on a background thread so the window thread stays responsive.
        // The picked files are posted back to the calling window thread, where CutFileToBox,
        // AddFileItem, _onStateChanged and Render run.
        var ui = SynchronizationContext.Current;
        // The native open dialog runs on a background thread, owned by this window.
        new Thread(() => {
            var ofn = new Win32.OPENFILENAME { lStructSize = Marshal.SizeOf<Win32.OPENFILENAME>(), hwndOwner = Hwnd, lpstrFilter = "桌面文件与快捷方式 (*.lnk;*.exe;*.*)\0*.lnk;*.exe;*.*\0所有文件 (*.*)\0*.*\0\0" };
            // 8192 bytes hold 4096 UTF-16 characters, which matches nMaxFile. The buffer is zeroed
            // first so that the unused tail reads as empty entries.
            IntPtr p = Marshal.AllocHGlobal(8192);
            Marshal.Copy(new char[4096], 0, p, 4096);
            ofn.lpstrFile = p; ofn.nMaxFile = 4096; ofn.lpstrInitialDir = desktop; ofn.lpstrTitle = "选择要收纳到本收纳盒的桌面文件或快捷方式"; ofn.Flags = 0x00080000 | 0x00001000 | 0x00000800 | 0x00000200;
            if (Win32.GetOpenFileName(ofn)) {
                // All 4096 characters are read, and the empty entries are removed. One pick gives
                // a single full path. Several picks give the folder first, followed by the bare
                // file names.
                var files = (Marshal.PtrToStringUni(p, 4096) ?? "").Split('\0', StringSplitOptions.RemoveEmptyEntries);
                // Each chosen file goes through CutFileToBox, and the path it returns becomes the
                // item's path.
                ui.Post(_ => {
                    if (files.Length == 1) {
                        string movedPath = WorkspaceManager.CutFileToBox(this, files[0]);
                        AddFileItem(movedPath);
                    } else if (files.Length > 1) {
                        // For a multi-selection, entry 0 is the folder, so the loop starts at 1
                        // and joins each name to it.
                        string dir = files[0];
                        for (int i = 1; i < files.Length; i++) {
                            string movedPath = WorkspaceManager.CutFileToBox(this, Path.Combine(dir, files[i]));
                            AddFileItem(movedPath);
                        }
                    }
                    _onStateChanged(); Render();
                }, null);
            }
            // Freeing here is fine because the file names were already copied into managed strings
            // before the post.
            Marshal.FreeHGlobal(p);
        }) { IsBackground = true }.Start();
    }
    /// <summary>
    /// Opens a rename dialog whose caption depends on the tile type. A blank name leaves the title
    /// unchanged.
    /// </summary>
    public void PromptRename() => new SimpleInputDialog(Config.Type == TileType.FolderPortal ? "重命名文件夹门户" : "重命名收纳盒", Config.Title, (newName) => { if (!string.IsNullOrWhiteSpace(newName)) { Config.Title = newName; _onStateChanged(); Render(); } });

    /// <summary>
    /// Returns the Config.Items index under a point, or -1. It gives -1 when the window is
    /// collapsed, when the point is above the content, or when no items are visible.
    /// </summary>
    public int GetItemIndexAt(int clientX, int clientY) {
        const int pad = 8;
        int contentTop = GetContentTop();
        if (Config.IsCollapsed || clientY < contentTop) return -1;

        var visible = GetVisibleItemIndices();
        if (visible.Count == 0) return -1;

        if (Config.ViewMode == TileViewMode.Grid) {
            int tW = 80; int rH = IconGridRowHeight;
            int avail = Math.Max(1, Config.Width - pad * 2);
            int cols = Math.Max(1, avail / tW);
            int startX = (Config.Width - (cols * tW)) / 2;
            
            // Integer division truncates toward zero, so a point slightly left of startX still
            // gives column 0. For example, (-10) / 80 = 0.
            int cx = (clientX - startX) / tW;
            int cy = (clientY - contentTop + _normalScrollOffset) / rH;
            if (cx < 0 || cx >= cols || cy < 0) return -1;
            
            int seqIndex = cy * cols + cx;
            if (seqIndex >= 0 && seqIndex < visible.Count) {
                // The bounds check rejects that case and the 2-wide gutters between cells, so only
                // a point inside a drawn cell returns an item.
                var r = GetItemBoundsBySeq(seqIndex);
                if (r.Contains(clientX, clientY)) return visible[seqIndex];
            }
            return -1;
        } else {
            int rH = 36;
            int seqIndex = (clientY - contentTop + _normalScrollOffset) / rH;
            if (seqIndex >= 0 && seqIndex < visible.Count) {
                if (GetItemBoundsBySeq(seqIndex).Contains(clientX, clientY)) return visible[seqIndex];
            }
            return -1;
        }
    }

    /// <summary>
    /// Opens the new-box choice menu 4 below the button's bottom-left corner, converted to screen
    /// coordinates. The two entries create an icon box or a folder portal through the current
    /// workspace.
    /// </summary>
    void ShowCreateBoxChoiceMenu(Rectangle buttonRect) {
        var screenPos = LogicalToScreen(buttonRect.X, buttonRect.Bottom + 4);
        int x = screenPos.X;
        int y = screenPos.Y;

        var menu = ZenithMenuFactory.CreateNewBoxChoiceMenu(
            () => WorkspaceManager.Current?.CreateNewTile(TileType.IconBox, "新建收纳盒"),
            () => WorkspaceManager.Current?.CreateNewTile(TileType.FolderPortal)
        );

        Win32.SetForegroundWindow(Hwnd);
        GeniusMenuWindow.ShowStrip(menu, x, y);
    }

    void ShowFileManagerChoiceMenu(Rectangle buttonRect) {
        var screenPos = LogicalToScreen(buttonRect.X, buttonRect.Bottom + 4);
        int x = screenPos.X;
        int y = screenPos.Y;

        var menu = ZenithMenuFactory.CreateFileManagerChoiceMenu(
            () => WorkspaceManager.Current?.OpenFileManager(true),
            () => WorkspaceManager.Current?.OpenFileManager(false)
        );

        Win32.SetForegroundWindow(Hwnd);
        GeniusMenuWindow.ShowStrip(menu, x, y);
    }

    void ShowMoreMenu(int screenX = -1, int screenY = -1) {
        if (screenX < 0 || screenY < 0) {
            Win32.GetCursorPos(out var pt);
            screenX = pt.x;
            screenY = pt.y;
        }

        var menu = Config.Type == TileType.TodoBox
            ? ZenithMenuFactory.CreateHomeMainMenu(this, _onStateChanged, _onNewTileRequested, _onDeleteRequested, PromptRename, ImportDesktopFile)
            : (Config.Type == TileType.FolderPortal && _portal != null
                ? ZenithMenuFactory.CreatePortalBlankMenu(_portal, this, Render, _onStateChanged, _onDeleteRequested)
                : ZenithMenuFactory.CreateTileBoxMenu(this, _onStateChanged, _onNewTileRequested, _onDeleteRequested, PromptRename, ImportDesktopFile));

        Win32.SetForegroundWindow(Hwnd);
        GeniusMenuWindow.ShowStrip(menu, screenX, screenY);
    }

    void ShowItemContextMenu(TileCustomItem item, int screenX, int screenY) {
        var menu = ZenithMenuFactory.CreateTileItemMenu(item, this, _onStateChanged);
        Win32.SetForegroundWindow(Hwnd);
        GeniusMenuWindow.ShowStrip(menu, screenX, screenY);
    }

    /// <summary>
    /// The callback clears both the multi-selection and the single selection.
    /// </summary>
    void ShowMultiItemContextMenu(IReadOnlyList<TileCustomItem> items, int screenX, int screenY) {
        var menu = ZenithMenuFactory.CreateMultiItemMenu(items, this, _onStateChanged, () => {
            _selectedIndices.Clear();
            _selectedItemIndex = -1;
        });

        Win32.SetForegroundWindow(Hwnd);
        GeniusMenuWindow.ShowStrip(menu, screenX, screenY);
    }

    /// <summary>
    /// Each setter stores the value, reapplies the background, saves the state and re-renders. The
    /// theme colour is also passed to the workspace together with this window.
    /// </summary>
    public void SetThemeColor(string hex) { Config.ThemeColorHex = hex; ApplyBackgroundEffect(); _onStateChanged(); Render(); WorkspaceManager.Current?.ApplyGlobalThemeColor(hex, this); }
    public void SetSkinStyle(string style) { Config.SkinStyle = style; ApplyBackgroundEffect(); _onStateChanged(); Render(); }
    /// <summary>
    /// The opacity is clamped to the range 0 to 100. For example, 140 is stored as 100.
    /// </summary>
    public void SetOpacity(int percent) { Config.OpacityPercent = Math.Clamp(percent, 0, 100); ApplyBackgroundEffect(); _onStateChanged(); Render(); }
    public void SetBackgroundBlur(bool enabled) { Config.BlurBackground = enabled; ApplyBackgroundEffect(); _onStateChanged(); Render(); }

    /// <summary>
    /// Invalidates the window shape first, then turns off the glass effect on every path. Only the
    /// normal expanded path also clears the blur region.
    /// </summary>
    void ApplyBackgroundEffect() {
        if (Hwnd == IntPtr.Zero) return;
        InvalidateWindowShape();
        if (Config.EdgeHidden) { Native.GlassEffectHelper.Disable(Hwnd); return; }     // 贴边隐藏态不绘制也不参与模糊
        if (Config.IsCollapsed) { Native.GlassEffectHelper.Disable(Hwnd); return; }
        Native.GlassEffectHelper.Disable(Hwnd); Native.GlassEffectHelper.ClearBlurRegion(Hwnd);
    }
    /// <summary>
    /// When expanded, the desktop-assistant home box draws its whole-page panel and other boxes
    /// draw the glass card. When collapsed, the home box draws nothing here, and the others draw a
    /// pill one less than the title height.
    /// </summary>
    void DrawTileSurface(Graphics g, Rectangle cardRect, int surfaceAlpha) {
        if (!Config.IsCollapsed) {
            // Figure5 是桌助独有的整体页面外形；其余保持普通收纳盒原样。
            if (Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome) {
                DrawFigure5OrganizePanelSurface(g, cardRect);
            } else {
                DrawFigure2BoxGlassCard(g, cardRect, AttachedFlatSide);
            }
        } else {
            if (Config.Type != TileType.TodoBox || !Config.HasDesktopAssistantHome) DrawCollapsedBoxPill(g, new Rectangle(0, 0, cardRect.Width, TileRenderer.TITLE_H - 1), UsesWallpaperUnderlay);
        }
    }
    #endregion
}
}
