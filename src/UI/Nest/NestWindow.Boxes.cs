/*
 * Runs the boxes side of the Nest window. It refreshes favorites, recent folders and the box list
 * under the current search text, and switches pages with an optional slide overlay. It shows and
 * hides a box's flyout, opens a box's contents as a folder or page, renames boxes, and moves boxes
 * between the desktop and the Nest. It also routes arrow, Enter and digit keys. The shared state
 * is the page flags (_page, _showBoxes), _openBox, _flyoutTile, _folder and _renameBox. Most
 * handlers change that state first, then call ReloadBoxes, UpdateLayoutAndSize or Invalidate so
 * the view catches up.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Files;
using VelteRix.Prototype.UI.Notes;
using VelteRix.Prototype.Services.ExternalTodo;

namespace VelteRix.Prototype.UI.Nest;

public sealed partial class NestWindow : Form
{
    public void ReloadData()
    {
        // With no search text, the grid shows only the active group's favorites and up to 30
        // recent folders. With text, favorites from every group match on display name, path, or
        // (for box paths) box title, and up to 50 recents are filtered.
        var all = FavStore.GetAll();
        // The textbox only filters while _searching is set, so leftover text is otherwise treated
        // as an empty query.
        var q = _searching ? _txtSearch.Text.Trim() : "";
        if (q.Length == 0)
        {
            _grid.CurrentGroup = _activeGroup;
            _grid.Items = all.Where(x => string.Equals(x.Group, _activeGroup, StringComparison.OrdinalIgnoreCase)).ToList();
            _recentFolders = RecentFolders.GetRecents(30).ToList();
        }
        else
        {
            // If BoxFav.Find returns null the title becomes "", which never contains a non-empty
            // query, so that favorite matches only by name or path.
            _grid.Items = all.Where(x =>
                x.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Path.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                (BoxFav.IsBoxPath(x.Path) && (BoxFav.Find(x.Path)?.Config.Title ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))).ToList();
            // Trailing separators are trimmed so GetFileName yields the last folder name, e.g.
            // "C:\Work\Docs\" gives "Docs", not "".
            _recentFolders = RecentFolders.GetRecents(50).Where(x =>
                Path.GetFileName(x.Path.TrimEnd('\\', '/')).Contains(q, StringComparison.OrdinalIgnoreCase) ||
                x.Path.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        RebuildRows(q);
        ReloadBoxes();
        Invalidate();
    }

    /// <summary>
    /// The fonts are static and lazily created on first use, so one instance of each is shared by
    /// every NestWindow.
    /// </summary>
    private static Font SegFont => _segFont ??= new Font(FinderTheme.Body.FontFamily, 10.5f, FontStyle.Regular, GraphicsUnit.Point);
    private static Font SegFontBold => _segFontBold ??= new Font(FinderTheme.Body.FontFamily, 10.5f, FontStyle.Bold, GraphicsUnit.Point);
    private static Font BoxBottomFont => _boxBottomFont ??= new Font(FinderTheme.Body.FontFamily, 10.5f, FontStyle.Bold, GraphicsUnit.Point);

    private void SetPage(bool box) => SetPage(box ? NestPage.Boxes : NestPage.Fav);

    private void SetPage(NestPage p)
    {
        // Only skip when both the page and the _showBoxes flag already agree with the target.
        if (_page == p && _showBoxes == (p == NestPage.Boxes)) return;
        // dir is -1, 0 or 1 from the enum order and sets the slide direction; 0 means no slide.
        int dir = Math.Sign((int)p - (int)_page);
        // 滑动只做左右：其余切换瞬时；正运行的旧过渡被下一次切换接管。
        Bitmap? snap = Visible && !_fadingOut && _vsync == null ? CaptureWindow() : null;
        // The folder view is always closed at once, and the flyout is closed unless the target is
        // the Boxes page itself.
        CloseFolderNow();
        if (p != NestPage.Boxes) CloseFlyout();
        _page = p; _showBoxes = p == NestPage.Boxes;
        _pageScroll.Reset();
        // Segment rectangles, the all-rect and the selected and hover indices are cleared so
        // nothing from the old page stays selected or hovered.
        for (int i = 0; i < _segRects.Length; i++) _segRects[i] = Rectangle.Empty;
        _allRect = Rectangle.Empty;
        _selRow = _hoverRow = _hoverGroup = -1;
        // 「最近文件」每次切过来都重新请求，不停留在上次关窗时那一页。
        if (p == NestPage.Recent && _recentKind == 1) RequestRecentFiles(false);
        ReloadData();
        UpdateLayoutAndSize(null);
        if (p == NestPage.Todo && _todoPage != null)
        {
            _todoPage.Reload();
            if (!_searching) _todoPage.FocusInput();
            // Sync errors are swallowed so a failing external sync cannot break the page switch.
            try { ExternalTodoHub.SyncSoon("nest todo"); } catch { /* todo sync must not block Nest */ }
        }
        if (p != NestPage.Todo && !_searching && !_showBoxes) _grid.Focus();
        Invalidate(true);
        // A slide needs both the old snapshot and a nonzero direction. Otherwise the snapshot, if
        // any, is disposed and the switch is instant.
        if (snap != null && dir != 0)
        {
            // Update paints synchronously so the second capture shows the new page rather than the
            // old one.
            Update();
            Bitmap? now = CaptureWindow();
            if (now != null)
            {
                // Only the area below the header slides. The header height is the sum of the
                // scaled 13, 34 and 3, and the overlay height is clamped to at least 1. The
                // overlay receives both bitmaps; snap is disposed here only when no overlay is
                // made.
                int headerH = S(13) + S(34) + S(3);
                var overlay = new NestPageSlide(snap, now, new Rectangle(0, headerH, Width, Math.Max(1, Height - headerH)), dir);
                Controls.Add(overlay);
                overlay.Start();
            }
            else snap.Dispose();
        }
        else snap?.Dispose();
    }

    private Bitmap? CaptureWindow()
    {
        try
        {
            // Returns null for a zero-sized window or when drawing throws; the caller owns and
            // must dispose a returned bitmap.
            if (Width <= 0 || Height <= 0) return null;
            var bmp = new Bitmap(Width, Height);
            DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    private void OnTrayChanged()
    {
        // Calls from other threads are posted to the UI thread. If posting fails the notification
        // is dropped. Work is only done while the boxes page is visible.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired)
        {
            try { BeginInvoke(OnTrayChanged); } catch { return; }
            return;
        }
        if (!_showBoxes || !Visible) return;
        UpdateLayoutAndSize(null);
        _trayStrip?.Invalidate();
    }

    /// <summary>同步收纳盒列表，并把本次搜索词下推（首页与收纳盒页同一条搜索线）。</summary>
    private void ReloadBoxes()
    {
        _folder.DropPrepared();
        string q = _searching ? _txtSearch.Text.Trim() : "";
        TileWindow? ft = _folder.Tile;
        // Membership is checked against NestBoxes.All() each time, so a deleted box's folder view
        // and page are closed here.
        if (ft != null && !NestBoxes.All().Contains(ft)) CloseFolderNow();  // 删除盒等：无盒可还原，直接丢弃
        if (_openBox != null && !NestBoxes.All().Contains(_openBox))
        {
            _openBox = null;
            UpdateLayoutAndSize(null);
        }
        // While a box page is open only that page gets the query, and the box list is left as it
        // is.
        if (_openBox != null)
        {
            _boxPage.SetBox(_openBox, q);
            return;
        }
        _boxList.SetBoxes(NestBoxes.All(), q);
    }

    /// <summary>收纳盒增减后刷新列表。</summary>
    private void OnBoxesChanged()
    {
        if (IsDisposed) return;
        // Before the handle exists there is no UI thread to post to, so the reload runs directly
        // on the caller.
        if (IsHandleCreated && InvokeRequired) { BeginInvoke(OnBoxesChanged); return; }
        ReloadBoxes();
        Invalidate();
    }

    /// <summary>桌面盒请求在猫窝中显示：切到盒页并打开该盒。</summary>
    private void OnRevealRequested(TileWindow tile)
    {
        if (IsDisposed) return;
        if (IsHandleCreated && InvokeRequired)
        {
            BeginInvoke(() => OnRevealRequested(tile));
            return;
        }
        // 盒即页面：从别的页（最近/常用/Todo）点过来也要回到盒页。
        _showBoxes = true;
        _page = NestPage.Boxes;
        if (IsOpen)
        {
            ReloadData();
            UpdateLayoutAndSize(null);
            OpenFolder(tile);
            return;
        }
        // 猫窝没开：先显示，显示后再打开对应的盒。
        _pendingFlyoutTile = tile;
        ShowFromHotkey();
    }

    /// <summary>猫窝显示后执行 OnRevealRequested 排队的盒内文件夹打开。</summary>
    private void FlushPendingFlyout()
    {
        var tile = _pendingFlyoutTile;
        if (tile == null) return;
        // The tile is cleared before OpenFolder, so it is used at most once even if OpenFolder
        // refuses because the window is not yet visible.
        _pendingFlyoutTile = null;
        OpenFolder(tile);
    }

    private void ShowBoxFlyout(TileWindow tile)
    {
        if (IsDisposed || !IsHandleCreated || !Visible) return;
        CloseFlyout();
        // The card is scrolled into view first because the flyout is anchored to the card's screen
        // top. If that top can't be found, no flyout opens.
        _boxList.ScrollIntoView(tile);
        if (!_boxList.TryGetCardScreenTop(tile, out int boxScreenTop)) return;

        // A box hidden at the screen edge is revealed on the desktop and the Nest is hidden,
        // instead of showing a flyout.
        if (tile.Config.EdgeHidden)
        {
            tile.Reveal();
            HideNest();
            return;
        }
        // Unsubscribing before subscribing keeps exactly one handler, however often the flyout is
        // shown.
        tile.FlyoutClosed -= OnTileFlyoutClosed;
        tile.FlyoutClosed += OnTileFlyoutClosed;
        tile.ShowFlyout(Handle, Bounds, boxScreenTop);
        // If ShowFlyout did not actually show it, no state is recorded and the watch timer stays
        // off.
        if (!tile.IsFlyoutShown) return;
        _flyoutTile = tile;
        // The watch starts disarmed; FlyoutWatch_Tick arms it only after the foreground has been
        // the Nest or the flyout.
        _flyoutWatchArmed = false;
        _boxList.SelectTile(tile);
        _boxList.SetFlyout(tile);
        _flyoutWatch.Start();
    }

    private void ToggleFlyout(TileWindow tile)
    {
        if (ReferenceEquals(_flyoutTile, tile)) CloseFlyout();
        else ShowBoxFlyout(tile);
    }

    private void CloseFlyout()
    {
        // The reference is cleared before HideFlyout, so if hiding raises FlyoutClosed,
        // OnTileFlyoutClosed sees a different tile and does nothing.
        _flyoutWatch.Stop();
        var tile = _flyoutTile;
        _flyoutTile = null;
        if (!IsDisposed) _boxList.SetFlyout(null);
        if (tile != null)
            try { tile.HideFlyout(); } catch { /* flyout 可能已被删除 */ }
    }

    /// <summary>flyout 被猫窝之外的途径关掉：清掉引用并停止监视。</summary>
    private void OnTileFlyoutClosed(TileWindow tile)
    {
        // Ignores close events from a flyout other than the one currently tracked.
        if (!ReferenceEquals(_flyoutTile, tile)) return;
        _flyoutTile = null;
        _flyoutWatch.Stop();
        if (!IsDisposed) _boxList.SetFlyout(null);
    }

    private void OnBoxPathOpened(string path, bool isDir)
    {
        // Directories go through OpenRecentFolder with no origin rectangle; files open directly.
        if (isDir) OpenRecentFolder(path, null);
        else OpenFile(path);
    }

    private void OnBoxClicked(TileWindow tile)
    {
        OpenFolder(tile);
    }

    private void OnBoxItemOpened(TileWindow tile, VelteRix.Prototype.Storage.TileCustomItem item)
    {
        // Open errors are swallowed and the Nest is hidden either way.
        try { tile.OpenItemFromNest(item); }
        catch { /* item may have been deleted */ }
        HideNest();
    }

    private void OnBoxRightClicked(TileWindow tile, Point screen)
    {
        var items = new List<GeniusMenuItem>();
        // The first entry flips by placement: boxes in the Nest offer the desktop, boxes on the
        // desktop offer the Nest.
        if (tile.IsInNest)
            items.Add(new GeniusMenuItem("显示在桌面", "monitor", () => PlaceBoxOnDesktop(tile)));
        else
            items.Add(new GeniusMenuItem("只放在猫窝", "box", () => MoveBoxToNest(tile)));
        items.Add(GeniusMenuItem.Separator());
        AddBoxFavItem(items, tile);
        items.Add(GeniusMenuItem.Separator());
        items.Add(new GeniusMenuItem("删除收纳盒…", "trash", () => DeleteBox(tile)) { Danger = true });
        TodoMenuWindow.ShowAt(items, screen.X, screen.Y);
    }

    private static void AddBoxFavItem(List<GeniusMenuItem> items, TileWindow tile)
    {
        // The favorite is keyed by the box's BoxFav path, so the item toggles between remove and
        // add. Adding stores the box title in the "常用" group.
        string path = BoxFav.PathFor(tile);
        if (FavStore.IsFavorite(path)) items.Add(new GeniusMenuItem("从常用移除", "trash", () => FavStore.Remove(path)));
        else items.Add(new GeniusMenuItem("添加到常用", "star", () => FavStore.Add(path, tile.Config.Title, null, "常用")));
    }

    private void OnBoxDraggedOut(TileWindow tile, Point topLeft)
    {
        if (ReferenceEquals(_flyoutTile, tile)) CloseFlyout();
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Config width is in 96-DPI units and is scaled to pixels, e.g. 300 at 144 DPI gives 450.
        int w = (int)Math.Round(tile.Config.Width * MonoDpi.Of(this) / 96.0);
        // The box is clamped to the working area of the screen under the cursor. Math.Max keeps
        // the range valid when the box is wider than the area, and y stays at least 80 px above
        // the bottom.
        int x = Math.Clamp(topLeft.X, wa.Left, Math.Max(wa.Left, wa.Right - w));
        int y = Math.Clamp(topLeft.Y, wa.Top, Math.Max(wa.Top, wa.Bottom - 80));
        tile.PlaceOnDesktop(new Point(x, y));
        tile.Reveal(); // 拖回桌面算显式放置 —— 别在视野里自动藏起来
        if (ReferenceEquals(_openBox, tile)) _openBox = null;
        ReloadBoxes();
        Invalidate();
        HideNest();
        // Logging failures are ignored so they can't undo a move that already succeeded.
        try { NoteStore.Log("nest box dragged to desktop " + tile.Config.Title + " at " + x + "," + y); }
        catch { }
    }

    private void PlaceBoxOnDesktop(TileWindow tile)
    {
        if (ReferenceEquals(_flyoutTile, tile)) CloseFlyout();
        var saved = RememberedDesktopPoint(tile);
        // The stored X,Y is reused only if it lies inside some screen's working area. Otherwise
        // DefaultDesktopPoint centers the box horizontally, a fifth of the way down.
        Point point = saved ?? DefaultDesktopPoint(tile);
        tile.PlaceOnDesktop(point);
        tile.Reveal();
        if (ReferenceEquals(_openBox, tile)) _openBox = null;
        ReloadBoxes();
        Invalidate();
        HideNest();
    }

    private static Point? RememberedDesktopPoint(TileWindow tile)
    {
        var p = new Point(tile.Config.X, tile.Config.Y);
        foreach (var s in Screen.AllScreens)
            if (s.WorkingArea.Contains(p)) return p;
        return null;
    }

    private Point DefaultDesktopPoint(TileWindow tile)
    {
        var wa = Screen.FromControl(this).WorkingArea;
        int w = (int)Math.Round(tile.Config.Width * MonoDpi.Of(this) / 96.0);
        // Example: working area 1920x1040 at (0,0) with w=450 gives (735, 208).
        return new Point(wa.Left + (wa.Width - w) / 2, wa.Top + wa.Height / 5);
    }

    private void MoveBoxToNest(TileWindow tile)
    {
        if (ReferenceEquals(_flyoutTile, tile)) CloseFlyout();
        tile.MoveToNest(true);
        ReloadBoxes();
        Invalidate();
    }

    private void DeleteBox(TileWindow tile)
    {
        // Nothing happens unless the user confirms with OK.
        var confirm = MessageBox.Show(
            "删除「" + tile.Config.Title + "」？\n里面的项目会放回桌面，不会丢失。",
            "删除收纳盒", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (confirm != DialogResult.OK) return;
        if (ReferenceEquals(_flyoutTile, tile)) CloseFlyout();
        try
        {
            if (ReferenceEquals(_openBox, tile)) _openBox = null;
            // Deletion errors are ignored and the list is reloaded anyway, which also drops a
            // vanished box.
            WorkspaceManager.Current?.DeleteTile(tile);
        }
        catch { /* tile may already be gone */ }
        ReloadBoxes();
        Invalidate();
    }

    /// <summary>在猫窝内「+」：建一个图标盒放进猫窝，建完直接打开并进入重命名。</summary>
    private void CreateBoxInNest()
    {
        var wm = WorkspaceManager.Current;
        if (wm == null) return;
        // The new tile is found by comparing the tile set before and after creation. If none
        // appears, nothing is moved or opened.
        var before = new HashSet<TileWindow>(wm.Tiles);
        wm.CreateNewTile(VelteRix.Prototype.Storage.TileType.IconBox, "新建收纳盒");
        var newTile = wm.Tiles.FirstOrDefault(t => !before.Contains(t));
        newTile?.MoveToNest(false);
        ReloadBoxes();
        Invalidate();
        if (newTile != null) OpenFolder(newTile, renameAfter: true);
    }

    /// <summary>从盒卡片位置展开该盒的内容页。</summary>
    private void OpenFolder(TileWindow tile, bool renameAfter = false, bool animate = true)
    {
        // Does nothing while hidden or fading out. Any open or closing folder is closed
        // immediately before the new one opens.
        if (IsDisposed || !Visible || _fadingOut) return;
        CloseFlyout();
        if (_folder.IsOpen || _folder.IsClosing) _folder.CloseNow();
        _boxList.ScrollIntoView(tile);
        var originRect = FolderOriginRect(tile);
        // A folder prepared for this tile at the current window size opens without a snapshot.
        // Otherwise the whole window is drawn into a bitmap, which is disposed when this method
        // returns.
        if (_folder.IsPreparedFor(tile, Size))
        {
            _folder.OpenFor(tile, null, originRect, renameAfter, animate);
            return;
        }
        using var snap = new Bitmap(Width, Height);
        DrawToBitmap(snap, new Rectangle(0, 0, Width, Height));
        _folder.OpenFor(tile, snap, originRect, renameAfter, animate);
    }

    private void CloseFolder()
    {
        // Animated close that shrinks back to the card's current rectangle; CloseFolderNow skips
        // the animation.
        if (!_folder.IsOpen) return;
        _folder.BeginClose(FolderOriginRect(_folder.Tile));
        Invalidate();
    }

    private void CloseFolderNow()
    {
        if (!_folder.IsOpen && !_folder.IsClosing) return;
        _folder.CloseNow();
        Invalidate();
    }

    /// <summary>盒子当前在网格里的矩形 —— 内容盒回缩的起点。</summary>
    private Rectangle FolderOriginRect(TileWindow? tile)
    {
        if (tile != null && _boxList.TryGetTileRect(tile, out var r))
        {
            // The tile rectangle is relative to _boxList, so it is shifted by the list's location
            // into window coordinates.
            r.Offset(_boxList.Location);
            return r;
        }
        // Fallback when the card isn't found: a square of scaled 89 centered in the box list.
        return new Rectangle(_boxList.Left + _boxList.Width / 2 - S(44),
            _boxList.Top + _boxList.Height / 2 - S(44), S(89), S(89));
    }

    private void OnFolderItemActivated(NestItem item)
    {
        var tile = _folder.Tile;
        if (tile == null) return;
        // Custom items open through the tile, which also hides the Nest. Path items open as a
        // folder, passing the icon's screen rectangle, or as a file.
        if (item.Custom != null) OnBoxItemOpened(tile, item.Custom);
        else if (item.Path != null)
        {
            if (item.IsDir) OpenRecentFolder(item.Path, _folder.IconScreenRect(item));
            else OpenFile(item.Path);
            HideNest();
        }
    }

    private void OnFolderItemRightClicked(NestItem item, Point screen)
    {
        var tile = _folder.Tile;
        // Only custom items have a context menu here; plain path items get none.
        if (tile != null && item.Custom != null) OnPageItemRightClicked(tile, item.Custom, screen);
    }

    /// <summary>打开盒子页：切到盒页并显示该盒内容，可选立即重命名。</summary>
    private void OpenBoxPage(TileWindow tile, bool rename = false, bool animate = true)
    {
        if (IsDisposed) return;
        CloseFlyout();
        // Sets the page flags directly, like OnRevealRequested, and pushes the current search text
        // to the page.
        _showBoxes = true; _page = NestPage.Boxes;
        _openBox = tile;
        _pageDragOver = false;
        _boxPage.SetBox(tile, _searching ? _txtSearch.Text.Trim() : "");
        UpdateLayoutAndSize(null);
        Invalidate();
        if (rename) BeginRename();
    }

    /// <summary>收起盒子页：提交未完成的重命名，并刷新首页卡片。</summary>
    private void CloseBoxPage()
    {
        if (_openBox == null) return;
        // The rename is committed before _openBox is cleared because CommitRename renames whatever
        // _openBox holds.
        CommitRename();
        _openBox = null;
        _pageDragOver = false;
        ReloadBoxes();
        UpdateLayoutAndSize(null);
        Invalidate();
    }

    private void OnPageItemRightClicked(TileWindow tile, VelteRix.Prototype.Storage.TileCustomItem item, Point screen)
    {
        tile.ShowItemMenuFromNest(item, screen.X, screen.Y);
    }

    private void OnPageDragHover(bool on)
    {
        _pageDragOver = on;
        Invalidate();
    }

    private void BeginRename()
    {
        if (_openBox == null) return;
        // Any earlier rename box is discarded without saving before a new one is created.
        CancelRename();
        var r = _pageTitleRect;
        int h = S(22);
        var box = new TextBox
        {
            Text = _openBox.Config.Title,
            BorderStyle = BorderStyle.None,
            Font = NF(17, true),
            ForeColor = NestTokens.TextPrimary,
            BackColor = NestTokens.Dark ? Color.FromArgb(48, 48, 52) : Color.FromArgb(236, 236, 240),
            TextAlign = HorizontalAlignment.Center
        };
        // The textbox is centered vertically in _pageTitleRect at a scaled height of 22.
        box.SetBounds(r.X, r.Y + (r.Height - h) / 2, r.Width, h);
        box.KeyDown += (_, ke) =>
        {
            if (ke.KeyCode == Keys.Enter) { ke.Handled = true; ke.SuppressKeyPress = true; CommitRename(); }
            else if (ke.KeyCode == Keys.Escape) { ke.Handled = true; ke.SuppressKeyPress = true; CancelRename(); }
        };
        // Losing focus commits, so clicking elsewhere keeps the edit.
        box.LostFocus += (_, _) => CommitRename();
        _renameBox = box;
        Controls.Add(box);
        box.BringToFront();
        box.Focus();
        box.SelectAll();
        Invalidate();
    }

    private void CommitRename()
    {
        var box = _renameBox;
        if (box == null) return;
        // _renameBox is cleared first, so a LostFocus fired while the box is being removed returns
        // at the null check instead of committing twice.
        _renameBox = null;
        string title = box.Text.Trim();
        var tile = _openBox;
        Controls.Remove(box);
        // Dispose is posted rather than called, so the textbox isn't disposed while its own event
        // is still running.
        BeginInvoke(box.Dispose);
        // Empty or unchanged titles are ignored.
        if (tile != null && title.Length > 0 && title != tile.Config.Title)
            tile.RenameFromNest(title);
        Invalidate();
    }

    private void CancelRename()
    {
        var box = _renameBox;
        if (box == null) return;
        _renameBox = null;
        Controls.Remove(box);
        BeginInvoke(box.Dispose);
        Invalidate();
    }

    private void ShowBoxMoreMenu(TileWindow? box = null, Point? anchor = null)
    {
        // Without an explicit box the menu targets the open box page; with neither it shows
        // nothing.
        var tile = box ?? _openBox;
        if (tile == null) return;
        var colors = new (string Name, string Hex)[]
        {
            ("蓝", "#3B82F6"), ("紫", "#8B5CF6"), ("粉", "#EC4899"), ("橙", "#F59E0B"),
            ("绿", "#10B981"), ("红", "#EF4444"), ("灰", "#6B7280")
        };
        // The color submenu is built once per menu, and each entry captures the same tile.
        var colorItems = colors.Select(c => new GeniusMenuItem(c.Name, "", () =>
        {
            tile.SetThemeColor(c.Hex);
            Invalidate();
        })).ToList();
        var items = new List<GeniusMenuItem>();
        if (tile.IsInNest)
            items.Add(new GeniusMenuItem("放到桌面", "monitor", () => PlaceBoxOnDesktop(tile)) { Hint = "常驻在桌面上，双击就开" });
        else
            items.Add(new GeniusMenuItem("只放在猫窝", "box", () => MoveBoxToNest(tile)));
        items.Add(new GeniusMenuItem("重命名", "edit", () =>
        {
            // If the folder view shows this tile, it renames in place; otherwise the page's rename
            // box is used.
            if (ReferenceEquals(_folder.Tile, tile)) _folder.BeginRename();
            else BeginRename();
        }));
        items.Add(new GeniusMenuItem("换颜色", "palette", null) { Children = () => colorItems });
        AddBoxFavItem(items, tile);
        items.Add(GeniusMenuItem.Separator());
        items.Add(new GeniusMenuItem("删除收纳盒…", "trash", () => DeleteBox(tile)) { Danger = true });
        // With no anchor, the menu opens just below the files header.
        var p = anchor ?? PointToScreen(new Point(_filesHeaderRect.Left, _filesHeaderRect.Bottom + S(4)));
        TodoMenuWindow.ShowAt(items, p.X, p.Y);
    }

    private void OnNestShouldHide()
    {
        if (IsDisposed) return;
        if (IsHandleCreated && InvokeRequired)
        {
            BeginInvoke(OnNestShouldHide);
            return;
        }
        HideNest();
    }

    /// <summary>flyout 弹着期间监视前台窗口：焦点先到过猫窝或 flyout 之后，
    /// 若移去了别的窗口（且没有弹出菜单），就收起猫窝。</summary>
    private void FlyoutWatch_Tick(object? sender, EventArgs e)
    {
        var tile = _flyoutTile;
        // The timer stops itself once the tracked flyout is gone.
        if (tile == null || !tile.IsFlyoutShown)
        {
            _flyoutWatch.Stop();
            return;
        }
        // While the Nest is closed the tick does nothing but keeps running.
        if (!IsOpen) return;
        IntPtr fg = Win32.GetForegroundWindow();
        if (fg == IntPtr.Zero) return;
        if (fg == Handle || fg == tile.Hwnd)
        {
            _flyoutWatchArmed = true;
            return;
        }
        // Genius popup menu and WebView2 HTML context menu are owned popup surfaces, not independent user focus.
        if (!_flyoutWatchArmed || GeniusMenuWindow.IsAnyMenuOpen || ContextMenuIsActive())
            return;
        HideNest();
    }

    /// <summary>flyout 是独立顶层窗：ContainsFocus 覆盖不到，得直接看前台窗口。</summary>
    private bool IsFlyoutFocused()
    {
        var tile = _flyoutTile;
        // True only while the tracked flyout is shown and is the foreground window.
        return tile != null && tile.IsFlyoutShown && Win32.GetForegroundWindow() == tile.Hwnd;
    }

    private static bool TryDigit(Keys key, out int n)
    {
        // Key codes D0..D9 and NumPad0..NumPad9 are contiguous, so subtracting the zero key gives
        // 1..9. Zero is never accepted.
        if (key >= Keys.D1 && key <= Keys.D9) { n = key - Keys.D0; return true; }   // 1..9
        if (key >= Keys.NumPad1 && key <= Keys.NumPad9) { n = key - Keys.NumPad0; return true; }
        n = 0;
        return false;
    }

    private bool HandleBoxesKey(KeyEventArgs e)
    {
        // Returns false for keys it doesn't consume; a true return also marks the event handled
        // and suppresses the key press.
        if (_renameBox != null) return false;   // 重命名框自己吃键
        int dx = 0, dy = 0;
        switch (e.KeyCode)
        {
            case Keys.Left: dx = -1; break;
            case Keys.Right: dx = 1; break;
            case Keys.Up: dy = -1; break;
            case Keys.Down: dy = 1; break;
        }
        if (_openBox != null)
        {
            // On an open box page, Escape closes it. Backspace also closes it, but only when not
            // searching, so it can still edit the search text.
            if (e.KeyCode == Keys.Escape || (e.KeyCode == Keys.Back && !_searching))
                CloseBoxPage();
            else if (dx != 0 || dy != 0)
                _boxPage.MoveSelection(dx, dy);
            else if (e.KeyCode == Keys.Enter)
                _boxPage.ActivateSelected();
            else
                return false;
        }
        else if (dx != 0 || dy != 0)
            _boxList.MoveSelection(dx, dy);
        else if (e.KeyCode == Keys.Enter)
            _boxList.ActivateSelected();
        else if (!_searching && TryDigit(e.KeyCode, out int n))
            _boxList.ActivateNumbered(n);
        else
            return false;
        e.Handled = true;
        e.SuppressKeyPress = true;
        return true;
    }
}
