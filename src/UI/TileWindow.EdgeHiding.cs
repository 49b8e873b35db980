/*
 * Handles the card window's file drops, teardown, DPI scaling and edge hiding. Dropped paths are
 * either queued and posted back to the window, or filed straight into a box, a folder portal or
 * the card's own list. Drawing uses 96-dpi logical units multiplied by `_ui`, while
 * `Config.X`/`Config.Y` and the edge fields hold physical screen pixels. Hiding and showing share
 * one animation timer and the `_edgeAnimating` flag, so a new slide is refused while one is
 * running. The `EdgeSide`, `EdgeX` and `EdgeY` fields persist where the handle sits, and the
 * bridge window is resynced on every animation tick.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using VelteRix.Prototype.FileSystem;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
    /// <summary>
    /// Routes a batch of dropped paths by card type and ends with a re-render. `desktopChanged`
    /// collects whether any desktop item was moved or filed, so the shell is notified only once per
    /// batch.
    /// </summary>
    public void HandleFilesDropped(IEnumerable<string> files)
    {
        bool desktopChanged = false;
        string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string commonDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

        if (Config.Type == TileType.TodoBox)
        {
            // With no current workspace this is an empty list, so no target can be found and the
            // drop is ignored.
            var workspaceTiles = WorkspaceManager.Current?.Config.Tiles ?? new List<TileConfig>();
            List<TileConfig> customCategories = workspaceTiles
                .Where(t => t.Type == TileType.PortalBox && t.Id.StartsWith("box_custom_"))
                .ToList();

            TileConfig? targetBox = null;

            // 1. 检查是否拖入了工作区分类框内的某个具体卡片
            Win32.POINT cursor;
            // The cursor is read at handling time and turned into client logical units, so it is
            // compared in the same space as the stored card rectangles.
            Win32.GetCursorPos(out cursor);
            Win32.POINT clientCursor = cursor;
            Win32.ScreenToClient(Hwnd, ref clientCursor);
            clientCursor = ToLogical(clientCursor);
            foreach (var (rect, bId) in _workspaceBoxCardRects)
            {
                if (rect.Contains(clientCursor.x, clientCursor.y))
                {
                    targetBox = workspaceTiles.FirstOrDefault(b => b.Id == bId);
                    break;
                }
            }

            // 2. 未命中分类卡片时，检查是否落在底栏收纳区
            if (targetBox == null && _bottomCollectionRect.Contains(clientCursor.x, clientCursor.y))
            {
                // In the bottom strip the custom box whose title matches the active tab wins; with
                // no such box the desktop-apps box is used.
                targetBox = customCategories.FirstOrDefault(b => b.Title == _bottomActiveTab);
                if (targetBox == null)
                {
                    targetBox = workspaceTiles.FirstOrDefault(b => b.Id == "box_desktop_apps");
                }
            }
            else if (targetBox == null && customCategories.Count > 0)
            {
                // Otherwise the custom box on the currently shown page is used; the clamp keeps a
                // stale page index inside the list.
                int displayIndex = Math.Clamp(_customBoxPageIndex, 0, customCategories.Count - 1);
                targetBox = customCategories[displayIndex];
            }

            // 兜底分配
            if (targetBox == null && customCategories.Count > 0)
            {
                targetBox = customCategories[0];
            }
            if (targetBox == null)
            {
                targetBox = workspaceTiles.FirstOrDefault(b => b.Id == "box_desktop_apps");
            }

            if (targetBox != null)
            {
                foreach (var file in files)
                {
                    // Blank entries are skipped here as well, because callers other than
                    // `EnqueueFilesDropped` may pass unfiltered paths.
                    if (string.IsNullOrWhiteSpace(file)) continue;

                    // 自动隐藏桌面快捷方式（剪切整理）
                    DesktopIconManager.HideDesktopItem(file, out string? hiddenPath);
                    string finalPath = string.IsNullOrWhiteSpace(hiddenPath) ? file : hiddenPath;

                    string fileName = Path.GetFileNameWithoutExtension(finalPath);
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        // A name such as ".gitignore" has an empty name without extension, so the
                        // full file name is used as the title.
                        fileName = Path.GetFileName(finalPath);
                    }

                    bool isDir = Directory.Exists(finalPath);

                    // Duplicates are matched on path, ignoring case, so dropping the same file
                    // twice adds one entry and does not set `desktopChanged`.
                    if (targetBox.Items.FirstOrDefault(i => string.Equals(i.FilePath, finalPath, StringComparison.OrdinalIgnoreCase)) == null)
                    {
                        targetBox.Items.Add(new TileCustomItem
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            Title = fileName,
                            FilePath = finalPath,
                            IsDirectory = isDir,
                            CreatedAt = DateTime.UtcNow
                        });
                        desktopChanged = true;
                    }
                }

                // State is saved even when nothing was added; the desktop is refreshed only if an
                // entry was actually added.
                WorkspaceManager.Current?.SaveState();
                if (desktopChanged)
                {
                    DesktopIconManager.NotifyDesktopChanged();
                }
                _onStateChanged();
                Render();
            }
            return;
        }

        if (Config.Type == TileType.FolderPortal && _portal != null)
        {
            // A folder portal reports through the return value whether it changed anything on
            // disk.
            if (HandlePortalDrop(files))
            {
                desktopChanged = true;
            }
        }
        else
        {
            foreach (var file in files)
            {
                if (string.IsNullOrWhiteSpace(file)) continue;
                // `CutFileToBox` returns the path after the move; if it equals the input (ignoring
                // case), nothing moved and the desktop is left alone.
                string movedPath = WorkspaceManager.CutFileToBox(this, file);
                if (!string.Equals(movedPath, file, StringComparison.OrdinalIgnoreCase))
                {
                    desktopChanged = true;
                }
                AddFileItem(movedPath);
            }
            _onStateChanged();
        }

        if (desktopChanged)
        {
            DesktopIconManager.NotifyDesktopChanged();
        }
        Render();
    }

    public void EnqueueFilesDropped(IEnumerable<string> files)
    {
        // Nonexistent paths and duplicates (ignoring case) are dropped up front, so an empty batch
        // never reaches the queue.
        string[] normalized = files
            .Where(path => !string.IsNullOrWhiteSpace(path) && (File.Exists(path) || Directory.Exists(path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalized.Length == 0 || Hwnd == IntPtr.Zero)
        {
            return;
        }

        // `PostMessage` returns without waiting, so the batch waits in `_pendingFileDrops` until
        // the window handles `WM_PROCESS_FILE_DROP`. With no window handle the batch is discarded
        // rather than queued.
        _pendingFileDrops.Enqueue(normalized);
        Win32.PostMessage(Hwnd, WM_PROCESS_FILE_DROP, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Formats a date as a lunar month and day label. Any calendar error, such as a date outside
    /// the supported range, yields an empty string.
    /// </summary>
    private static string GetChineseLunarDateString(DateTime dt)
    {
        try
        {
            var lunar = new System.Globalization.ChineseLunisolarCalendar();
            int y = lunar.GetYear(dt);
            int m = lunar.GetMonth(dt);
            int d = lunar.GetDayOfMonth(dt);

            // `GetMonth` counts the leap month as its own month (1–13), and `GetLeapMonth` returns
            // that month's index. Example: with leap index 5, m=5 becomes a leap 4th month and m=6
            // is shown as month 5.
            int leapMonth = lunar.GetLeapMonth(y);
            bool isLeap = leapMonth > 0 && m == leapMonth;
            if (leapMonth > 0 && m >= leapMonth) m -= 1;

            // Index 0 is blank so that month numbers 1–12 can index the array directly.
            string[] chineseMonths = { "", "正", "二", "三", "四", "五", "六", "七", "八", "九", "十", "冬", "腊" };
            string[] chineseDaysHead = { "初", "十", "廿", "三" };
            string[] chineseDaysTail = { "日", "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };

            string monthName = (isLeap ? "闰" : "") + (m <= 12 ? chineseMonths[m] : m.ToString()) + "月";
            string dayName;

            // Tens day numbers get fixed labels. Other days combine a tens prefix (d/10) with a
            // units character (d%10); day 15, for example, takes head[1] and tail[5].
            if (d == 10) dayName = "初十";
            else if (d == 20) dayName = "二十";
            else if (d == 30) dayName = "三十";
            else dayName = chineseDaysHead[d / 10] + (d % 10 == 0 ? "十" : chineseDaysTail[d % 10]);

            return $"农历{monthName}{dayName}";
        }
        catch
        {
            return "";
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Managed helpers are released only on an explicit `Dispose`. The native window and class are
    /// released on every path that still holds a handle.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (_dragGhostWindow != null && !_dragGhostWindow.IsDisposed)
            {
                _dragGhostWindow.Hide();
                _dragGhostWindow.Dispose();
                _dragGhostWindow = null;
            }
            _liveCountdownTimer?.Stop();
            _liveCountdownTimer?.Dispose();
            _liveCountdownTimer = null;
            CompactClockDispose();
            DisposeEdgeBridge();
            _cachedGlassCard?.Dispose();
            _cachedGlassCard = null;
            _portal?.Dispose();
        }

        if (Hwnd != IntPtr.Zero)
        {
            try
            {
                // Drag-drop revocation errors are ignored so that they cannot stop the window from
                // being destroyed.
                _ = Win32.RevokeDragDrop(Hwnd);
            }
            catch (Exception)
            {
            }

            // The window procedure pointer is cleared after DestroyWindow, so the messages sent
            // during destruction still reach the managed delegate, which is kept alive below.
            Win32.DestroyWindow(Hwnd);
            Win32.SetWindowLongPtr64(Hwnd, Win32.GWLP_WNDPROC, IntPtr.Zero);
            Hwnd = IntPtr.Zero;
        }

        if (!string.IsNullOrEmpty(_className))
        {
            // The class can only be unregistered after its window is gone, so this comes after
            // `DestroyWindow`.
            _ = Win32.UnregisterClass(_className, Win32.GetModuleHandle(null));
        }

        // Keeps the window procedure delegate reachable until this point, so the collector cannot
        // free it while destruction messages are still coming in.
        GC.KeepAlive(_wndProcDelegate);
    }

    // ── 缩放/DPI ──
    // 所有绘制坐标都是 96dpi 逻辑单位，乘 _ui 得到物理像素。_ui 随窗口当前所在
    // 显示器更新，多屏混合缩放时跟随当前屏。
    internal float Ui => _ui;

    /// <summary>
    /// Reads the override file once per process; later calls return the cached value, even if the
    /// file changes.
    /// </summary>
    private static float ForcedUiScale()
    {
        if (_forcedUiLoaded) return _forcedUi;
        _forcedUiLoaded = true;
        try
        {
            string cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "ui_scale.txt");
            // Only values from 0.5 to 4, parsed with the invariant culture, are accepted; anything
            // else leaves `_forcedUi` unchanged.
            if (File.Exists(cfg)
                && float.TryParse(File.ReadAllText(cfg).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)
                && v >= 0.5f && v <= 4f) _forcedUi = v;
        }
        catch { }
        return _forcedUi;
    }

    // 以卡片中心所在显示器的 PerMonitorV2 DPI 为基准计算 ui 倍率，不写死 125%。
    // 例：100% 屏 = 1.0，125% = 1.25，150% = 1.5；配置文件强制值优先于 DPI。
    private float ComputeUiScale()
    {
        // The probe point is the card's physical centre; a collapsed card counts as 42 logical
        // units high.
        return ComputeUiScaleAt(
            Config.X + (int)(Config.Width * _ui / 2f),
            Config.Y + (int)((Config.IsCollapsed ? 42 : Config.Height) * _ui / 2f));
    }

    private float ComputeUiScaleAt(int cx, int cy)
    {
        // 宣传卡版渲染时固定使用 2 倍。
        if (_promoUi) return 2f;

        float forced = ForcedUiScale();
        if (forced > 0f) return forced;
        try
        {
            // Flag 2 picks the nearest monitor, so a point in the gap between screens still
            // resolves to a monitor.
            IntPtr mon = DpiNative.MonitorFromPoint(new Win32.POINT(cx, cy), 2u);
            uint dpiX, dpiY;
            if (mon != IntPtr.Zero && DpiNative.GetDpiForMonitor(mon, 0, out dpiX, out dpiY) == 0 && dpiX > 0)
                // 按 0.25 步进取整（100%/125%/150% 标准，也容许 175%/200% 等），下限 1。
                return Math.Max(1f, (float)Math.Round((dpiX / 96.0) * 4.0) / 4.0f);
        }
        catch { }
        return 1f;
    }

    private bool RefreshUiScale()
    {
        float next = ComputeUiScale();
        // Returns true only when the scale really changed, so callers re-lay out only on a monitor
        // change.
        if (Math.Abs(next - _ui) < 0.001f) return false;
        _ui = next;
        return true;
    }

    private bool RefreshUiScaleAt(int screenX, int screenY)
    {
        float next = ComputeUiScaleAt(screenX, screenY);
        if (Math.Abs(next - _ui) < 0.001f) return false;
        _ui = next;
        return true;
    }

    // 逻辑坐标/像素 -> 物理坐标（按当前 ui）。
    private int P(int logical) => (int)Math.Round(logical * _ui);
    /// <summary>
    /// Float version of `P` without rounding, for geometry that keeps sub-pixel precision.
    /// </summary>
    private float Pf(float logical) => logical * _ui;

    /// <summary>
    /// Card width in physical pixels; the edge code adds it to the physical `Config.X`.
    /// </summary>
    private int PW => P(Config.Width);

    // 窗口客户区物理坐标 -> 逻辑坐标（命中检测用）
    private Win32.POINT ToLogical(Win32.POINT client)
        => new Win32.POINT((int)Math.Floor(client.x / _ui), (int)Math.Floor(client.y / _ui));

    /// <summary>
    /// Flooring maps every physical pixel of a logical cell to that cell. Example: with `_ui` 1.25,
    /// x=100 maps to 80 and x=101 also maps to 80.
    /// </summary>
    private Point ScreenToLogical(int sx, int sy)
        => new Point((int)Math.Floor((sx - Config.X) / _ui), (int)Math.Floor((sy - Config.Y) / _ui));

    private Point LogicalToScreen(int lx, int ly)
        => new Point(Config.X + P(lx), Config.Y + P(ly));

    // 物理尺寸：边缘区 HitTest 和吸附动画比较物理像素，必须按 ui 缩放。
    internal int PhysicalWidth => PW;
    /// <summary>
    /// Full expanded height, unlike `PhysicalBoxHeight`, which uses 42 logical units when
    /// collapsed.
    /// </summary>
    internal int PhysicalHeight => P(Config.Height);
    internal int PhysicalBoxHeight => P(Config.IsCollapsed ? 42 : Config.Height);

    // ── 边缘吸附隐藏几何（handle 常驻、窗口滑到工作区外，滑动动画） ──
    private bool SupportsEdgeHide => Config.Type == TileType.PortalBox || Config.Type == TileType.FolderPortal;

    // "top" = 顶端边缘区；"left"/"right" = 左右边缘区
    private bool EdgeIsTop => Config.EdgeSide == "top";

    /// <summary>
    /// Handle size in physical pixels. On the top edge the two values are swapped, so the handle
    /// lies horizontally.
    /// </summary>
    private int EdgeHandleW => P(EdgeHandleWidth);
    private int EdgeHandleH => P(EdgeHandleHeight);

    /// <summary>
    /// Picks the working area of the monitor that holds the handle. For the top edge, `EdgeY`
    /// stores the horizontal position and `EdgeX` the top, so the probe point swaps them.
    /// </summary>
    private Rectangle EdgeArea()
    {
        Point probe = Config.EdgeSide switch
        {
            "left" => new Point(Config.EdgeX + 2, Config.EdgeY + EdgeHandleH / 2),
            "top" => new Point(Config.EdgeY + EdgeHandleH / 2, Config.EdgeX + 2),
            _ => new Point(Config.EdgeX - 2, Config.EdgeY + EdgeHandleH / 2),
        };
        return Screen.FromPoint(probe).WorkingArea;
    }

    // 常驻把手条的屏幕矩形。
    public Rectangle GetEdgeHandleRect()
    {
        Rectangle area = EdgeArea();
        int hw = EdgeHandleW;
        int hh = EdgeHandleH;
        if (EdgeIsTop)
        {
            // The handle is clamped inside the area; `Math.Max` keeps the clamp range valid when
            // the area is narrower than the handle.
            return new Rectangle(Math.Clamp(Config.EdgeY, area.Left, Math.Max(area.Left, area.Right - hh)), area.Top, hh, hw);
        }
        int top = Math.Clamp(Config.EdgeY, area.Top, Math.Max(area.Top, area.Bottom - hh));
        return new Rectangle(Config.EdgeSide == "left" ? area.Left : area.Right - hw, top, hw, hh);
    }

    // 拖放结束时判断是否拖进边缘区，是则收起到该边。
    private bool TryHideToEdgeAfterDrag(Point cursor)
    {
        if (IsNestStowMode)
        {
            // In nest mode the edge zones are not used. A drag that misses the nest clears the
            // docked flag instead.
            if (TryMoveToNestAfterDrag(cursor)) return true;
            if (Config.EdgeDocked)
            {
                Config.EdgeDocked = false;
                _onStateChanged();
                Render();
            }
            return false;
        }

        if (!SupportsEdgeHide || Config.IsCollapsed || Config.EdgeHidden)
        {
            return false;
        }

        Rectangle area = Screen.FromPoint(cursor).WorkingArea;
        // The margin is 8 logical units; at `_ui` 1.5 that is 12 pixels. Either the card's own
        // edge or the cursor can trigger it. Left is checked before right, and right before top.
        bool nearLeft = Config.X <= area.Left + P(8) || (cursor.X <= area.Left + P(8));
        bool nearRight = Config.X + PW >= area.Right - P(8) || (cursor.X >= area.Right - 1 - P(8));

        if (nearLeft)
        {
            HideToEdge("left", area);
            return true;
        }
        if (nearRight)
        {
            HideToEdge("right", area);
            return true;
        }
        // The top zone uses a fixed 3 physical pixels and only looks at the cursor.
        if (cursor.Y <= area.Top + 3)
        {
            HideToEdge("top", area);
            return true;
        }

        // A drop away from every edge clears the docked state, so the bridge and flat-side look
        // stop.
        if (Config.EdgeDocked)
        {
            Config.EdgeDocked = false;
            _onStateChanged();
            Render();
        }
        return false;
    }

    // 拖动中实时判断是否靠近边缘
    private bool IsNearEdgeWhileDragging(Point cursor)
    {
        // Uses the same zones as `TryHideToEdgeAfterDrag`, without changing any state, for live
        // feedback during the drag.
        if (IsNestStowMode) return IsNearNestEdge(cursor);
        if (!SupportsEdgeHide || Config.IsCollapsed)
        {
            return false;
        }
        Rectangle area = Screen.FromPoint(cursor).WorkingArea;
        return Config.X <= area.Left + P(8) || cursor.X <= area.Left + P(8)
            || Config.X + PW >= area.Right - P(8) || cursor.X >= area.Right - 1 - P(8)
            || cursor.Y <= area.Top + 3;
    }

    // 收起：窗口整体滑到工作区外，把手条常驻
    public void HideToEdge(string side, Rectangle area)
    {
        if (_edgeAnimating) return;
        // Frees any space held for this card by the widget manager; failures there must not block
        // hiding.
        try { GeniusWidgetManager.Instance?.RestoreRoomFor(Config.Id); } catch { }
        // Any side that is not "left" or "top" is treated as "right".
        string safeSide = side is "left" or "top" ? side : "right";
        int physicalBoxH = P(Config.IsCollapsed ? 42 : Config.Height);
        // Only a visible card slides. A card that is already hidden, or hidden by the widget
        // manager, jumps straight to the final state.
        if (Hwnd != IntPtr.Zero && !Config.EdgeHidden && !_geniusHidden)
        {
            Point from = new Point(Config.X, Config.Y);
            Point to = safeSide switch
            {
                "left" => new Point(area.Left - PW, Config.Y),
                "top" => new Point(Config.X, area.Top - physicalBoxH),
                _ => new Point(area.Right, Config.Y),
            };
            if (CanSlideOffEdge(area, new Rectangle(to, new Size(PW, physicalBoxH))))
            {
                // Ease-in over 180 ms; the persisted edge state is written only once the slide
                // ends.
                AnimateWindow(from, to, 180, false, () => HideToEdgeCore(safeSide, area));
                return;
            }
        }
        HideToEdgeCore(safeSide, area);
    }

    private void HideToEdgeCore(string side, Rectangle area)
    {
        Config.EdgeSide = side is "left" or "top" ? side : "right";
        if (EdgeIsTop)
        {
            // 水平边缘区：窗口顶端贴上边框，把手条横置在窗口顶部
            Config.EdgeX = area.Top;
            // On the top edge, `EdgeX` holds the area top and `EdgeY` the handle's left edge. The
            // handle is centred on the card, then moved to a free slot, and the card is re-centred
            // under that slot.
            Config.EdgeY = FindFreeEdgeSlot("top", area, Config.X + PW / 2 - EdgeHandleH / 2);
            Config.Y = area.Top;
            Config.X = Math.Clamp(Config.EdgeY + EdgeHandleH / 2 - PW / 2, area.Left, Math.Max(area.Left, area.Right - PW));
        }
        else
        {
            Config.EdgeX = Config.EdgeSide == "left" ? area.Left : area.Right;
            // On the sides, the handle sits 24 logical units below the card top, and the card is
            // placed back at that offset from the chosen slot.
            Config.EdgeY = FindFreeEdgeSlot(Config.EdgeSide, area, Config.Y + P(24));
            Config.X = Config.EdgeSide == "left" ? area.Left : area.Right - PW;
            // The `Math.Max` keeps the clamp range valid when the card is taller than the working
            // area.
            Config.Y = Math.Clamp(Config.EdgeY - P(24), area.Top, Math.Max(area.Top, area.Bottom - P(Config.Height)));
        }
        Config.EdgeHidden = true;
        Config.EdgeDocked = true;
        _edgeHandleHover = false;
        _isDockPreviewActive = false;
        // The glass effect is switched off while the card is off screen; `ShowFromEdge` applies it
        // again.
        GlassEffectHelper.Disable(Hwnd);
        _onStateChanged();
        Render();
    }

    // 显示：窗口从边外滑回把手处展开，把手条原地不动
    public void ShowFromEdge()
    {
        if (!Config.EdgeHidden || _edgeAnimating) return;
        Rectangle area = EdgeArea();
        // The handle stays where it is; the card's final position is worked out from it, mirroring
        // `HideToEdgeCore`.
        Rectangle stickyHandle = GetEdgeHandleRect();
        Config.EdgeHidden = false;
        if (EdgeIsTop)
        {
            Config.Y = area.Top;
            Config.X = Math.Clamp(stickyHandle.X + stickyHandle.Width / 2 - PW / 2, area.Left, Math.Max(area.Left, area.Right - PW));
        }
        else
        {
            Config.X = Config.EdgeSide == "left" ? area.Left : area.Right - PW;
            Config.Y = Math.Clamp(stickyHandle.Y - P(24), area.Top, Math.Max(area.Top, area.Bottom - P(Config.Height)));
        }
        _edgeShownTick = Environment.TickCount64;

        int physicalBoxHeight = P(Config.IsCollapsed ? 42 : Config.Height);
        Point finalWin = new Point(Config.X, Config.Y);
        Point offscreenWin = Config.EdgeSide switch
        {
            "left" => new Point(area.Left - PW, Config.Y),
            "top" => new Point(Config.X, area.Top - physicalBoxHeight),
            _ => new Point(area.Right, Config.Y),
        };
        bool animate = CanSlideOffEdge(area, new Rectangle(offscreenWin, new Size(PW, physicalBoxHeight)));
        // Asks the widget manager to make room for the final rectangle before the card appears;
        // errors are ignored.
        try { GeniusWidgetManager.Instance?.MakeRoomFor(Config.Id, new Rectangle(finalWin, new Size(PW, physicalBoxHeight))); } catch { }
        Point start = animate ? offscreenWin : finalWin;
        Config.X = start.X;
        Config.Y = start.Y;
        // The window is first shown at the slide start (off screen when animating), at full
        // physical size.
        Win32.SetWindowPos(Hwnd, Win32.HWND_TOP, Config.X, Config.Y, PW, physicalBoxHeight,
            Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
        // Reapply the background effect before the bridge underlay is painted/moved.
        ApplyBackgroundEffect();
        // While the window is still at its start position, the render uses `finalWin` as the
        // underlay origin, so the backdrop is drawn for the final spot. `Config` is then set to
        // the final position before the slide begins.
        _underlayOrigin = finalWin;
        Render();
        _underlayOrigin = null;
        Config.X = finalWin.X;
        Config.Y = finalWin.Y;
        _onStateChanged();
        if (animate)
        {
            // Ease-out over 240 ms, with one render at the end.
            AnimateWindow(offscreenWin, finalWin, 240, true, () => Render());
        }
    }

    // 避让滑动：平滑移动到指定位置
    public void DodgeTo(Point to, int durationMs = 240)
    {
        // Skipped for hidden cards and when the target equals the current position.
        if (Hwnd == IntPtr.Zero || Config.EdgeHidden) return;
        Point from = new Point(Config.X, Config.Y);
        if (from == to) return;
        // Same ordering as `ShowFromEdge`: render at the destination, store it, then slide the
        // window there.
        _underlayOrigin = to;
        Render();
        _underlayOrigin = null;
        Config.X = to.X;
        Config.Y = to.Y;
        AnimateWindow(from, to, durationMs, true, () => Render());
    }

    /// <summary>
    /// Shows a hidden card and hides it again after 3 seconds, using a one-shot WinForms timer that
    /// disposes itself.
    /// </summary>
    internal void DebugEdgeCycle()
    {
        if (!Config.EdgeHidden) return;
        ShowFromEdge();
        var t = new System.Windows.Forms.Timer { Interval = 3000 };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); HideToEdge(Config.EdgeSide, EdgeArea()); };
        t.Start();
    }

    // Whether the card is actually displayed (mirrors the geniusHidden checks in
    // Render()) — status collectors must not count hidden cards.
    public bool IsShownOnDesktop => Hwnd != IntPtr.Zero && EdgeBridgeWindow.IsWindowVisible(Hwnd) && !Config.EdgeHidden && !_geniusHidden;

    // 滑出安全检查：离屏位置若与其它显示器相交，则不做滑动动画。
    private static bool CanSlideOffEdge(Rectangle area, Rectangle offscreen)
    {
        // Ignores the monitor that owns the edge. If the off-screen rectangle overlaps any other
        // monitor, the slide would be visible there, so the move happens without animation.
        // Example: hiding on the right edge of the left screen of two side-by-side screens.
        Screen edgeScreen = Screen.FromRectangle(area);
        foreach (var screen in Screen.AllScreens)
        {
            if (screen.DeviceName == edgeScreen.DeviceName) continue;
            if (screen.Bounds.IntersectsWith(offscreen)) return false;
        }
        return true;
    }

    private void AnimateWindow(Point from, Point to, int duration, bool easeOut, Action onDone)
    {
        // Any running slide is cancelled, so its `onDone` never runs and only the newest target is
        // reached.
        _edgeAnimTimer?.Stop();
        _edgeAnimTimer?.Dispose();
        _edgeAnimating = true;
        var clock = Stopwatch.StartNew();
        var timer = new System.Windows.Forms.Timer { Interval = 10 };
        _edgeAnimTimer = timer;
        timer.Tick += (_, _) =>
        {
            double ratio = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / duration);
            // Cubic easing. At the halfway point, ease-out has covered 0.875 of the distance and
            // ease-in 0.125.
            double eased = easeOut ? 1.0 - Math.Pow(1.0 - ratio, 3) : ratio * ratio * ratio;
            int ex = (int)Math.Round(from.X + (to.X - from.X) * eased);
            int ey = (int)Math.Round(from.Y + (to.Y - from.Y) * eased);
            // Only the position changes; size and z-order stay, and the window is not activated.
            Win32.SetWindowPos(Hwnd, IntPtr.Zero, ex, ey, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            // The bridge follows the card on every frame.
            UpdateEdgeBridge();
            if (ratio >= 1.0)
            {
                timer.Stop();
                timer.Dispose();
                // The field is cleared only if no newer timer has replaced this one.
                if (ReferenceEquals(_edgeAnimTimer, timer)) _edgeAnimTimer = null;
                _edgeAnimating = false;
                // The animating flag is cleared before `onDone`, so the callback may start another
                // slide.
                onDone();
            }
        };
        timer.Start();
    }

    // 卡片某一侧边缘正好贴着屏幕工作区该侧边缘时返回该侧边名，否则 null
    private string? AttachedFlatSide
    {
        get
        {
            // A card that is hidden, undocked or collapsed never counts as attached.
            if (!SupportsEdgeHide || !Config.EdgeDocked || Config.EdgeHidden || Config.IsCollapsed) return null;
            Rectangle area = EdgeArea();
            int gap = Config.EdgeSide switch
            {
                "left" => Config.X - area.Left,
                "top" => Config.Y - area.Top,
                _ => area.Right - (Config.X + PW),
            };
            // A gap of up to 1 pixel still counts as flush against the edge.
            return gap > 1 ? null : Config.EdgeSide;
        }
    }

    // 同步卡片与边缘之间的连接带。
    private void UpdateEdgeBridge()
    {
        try
        {
            // Hides the bridge unless a docked, expanded card is actually visible; it also hides
            // it if the window rectangle cannot be read.
            if (Hwnd == IntPtr.Zero || !SupportsEdgeHide || !Config.EdgeDocked || Config.EdgeHidden
                || Config.IsCollapsed || _geniusHidden || !EdgeBridgeWindow.IsWindowVisible(Hwnd)
                || !Win32.GetWindowRect(Hwnd, out var wr))
            {
                _edgeBridge?.HideBridge();
                return;
            }

            Rectangle cardBounds = new(wr.left, wr.top, wr.right - wr.left, wr.bottom - wr.top);
            Rectangle handle = EdgeArea();
            // The bridge is created on first use and then reused; it gets the monitor's working
            // area as the handle region.
            _edgeBridge ??= new EdgeBridgeWindow();
            _edgeBridge.UpdateFor(Hwnd, cardBounds, Config.EdgeSide, handle, Config.BlurBackground, _ui);
        }
        catch (Exception)
        {
            // The card keeps its existing DWM glass even if the companion bridge is temporarily busy.
        }
    }

    private void DisposeEdgeBridge()
    {
        // The animation timer is stopped as well, so no tick can call `UpdateEdgeBridge` after the
        // bridge is disposed.
        _edgeAnimTimer?.Stop();
        _edgeAnimTimer?.Dispose();
        _edgeAnimTimer = null;
        _edgeBridge?.Dispose();
        _edgeBridge = null;
    }

    // 边缘分槽：同侧边的把手避开其它藏起的把手
    private int FindFreeEdgeSlot(string side, Rectangle area, int desiredY)
    {
        bool horizontal = side == "top";
        int lo = (horizontal ? area.Left : area.Top) + P(8);
        int hi = Math.Max(lo, (horizontal ? area.Right : area.Bottom) - EdgeHandleH - P(8));
        int desired = Math.Clamp(desiredY, lo, hi);
        List<(int Start, int End)> taken = new();
        foreach (TileWindow other in WorkspaceManager.Current?.Tiles ?? Array.Empty<TileWindow>())
        {
            if (other == this || !other.Config.EdgeHidden || other.Config.EdgeSide != side) continue;
            Rectangle r = other.GetEdgeHandleRect();
            if (horizontal)
            {
                // Only handles on this same area count; the tolerance of 2 pixels accepts handles
                // drawn right at the boundary.
                if (r.Y >= area.Top - 2 && r.Y <= area.Bottom) taken.Add((r.Left, r.Right));
            }
            else if (r.X >= area.Left - 2 && r.X <= area.Right + 2)
            {
                taken.Add((r.Top, r.Bottom));
            }
        }
        bool Free(int start) => taken.All(iv => start + EdgeHandleH + P(8) <= iv.Start || start >= iv.End + P(8));
        int span = horizontal ? area.Width : area.Height;
        // Searches outward in 4-pixel steps, trying forward before back at each distance. Example:
        // desired 300, handle 60, one taken interval 280–360, gap 8: forward succeeds first at
        // 368, while back would need 212 or less. If nothing is free, the clamped desired value is
        // returned.
        for (int d = 0; d <= span; d += 4)
        {
            int forward = desired + d;
            if (forward <= hi && Free(forward)) return forward;
            int back = desired - d;
            if (back >= lo && Free(back)) return back;
        }
        return desired;
    }
}
