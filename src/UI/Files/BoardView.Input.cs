/*
 * Handles mouse, wheel, keyboard and drag input for the column board. Every mouse event starts
 * with HitTest, which uses the ComputeLay layout to map a client point to a Hit: horizontal bar,
 * add button, splitter, header, item, body or one of the empty-panel buttons. OnMouseDown records
 * the pressed Hit, path and point. OnMouseMove uses that to turn a press into a file drag after a
 * small move, and OnMouseUp uses it to narrow a multi-selection or fire a button. Keyboard moves
 * share FocusColumn and MoveFocusToIndex, which keep _selCol, _focusPath and the shift anchor in
 * step.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.NoticeIsland;

namespace VelteRix.Prototype.UI.Files;

sealed partial class BoardView : Control, IFilesView
{
    /// <summary>
    /// Runs on every drag-over and recomputes the target. When nothing droppable is under the
    /// cursor the effect is None, and both drop indices go back to -1 so painting shows no
    /// highlight.
    /// </summary>
    private void HandleDragOver(DragEventArgs e)
    {
        var tgt = TargetFor(new Point(e.X, e.Y), out int col, out int folderIdx);
        var eff = tgt == null ? DragDropEffects.None : EffectFor(e, tgt);
        e.Effect = eff;
        _dropCol = eff == DragDropEffects.None ? -1 : col;
        _dropFolderIdx = eff == DragDropEffects.None ? -1 : folderIdx;
        // Internal drags reuse the captured _dragFiles list, while external drops read it from the
        // data object. A null list counts as 0 items in the hint.
        var files = _dragFiles ?? FileDropRules.GetFiles(e.Data);
        int count = files?.Length ?? 0;
        // The hint names the move or copy verb, the item count and the target. It becomes null
        // whenever there is no effect, which clears it from the board.
        _dropHint = eff != DragDropEffects.None && tgt != null
            ? $"松手：{(eff == DragDropEffects.Move ? "移动" : "复制")} {count} 项到「{TargetName(tgt)}」"
            : null;
        Invalidate();
    }

    /// <summary>
    /// Drives auto-scroll during a drag. The timer stops itself once neither an incoming nor an
    /// outgoing drag is active, so it doesn't keep ticking idle.
    /// </summary>
    private void OnDragScrollTick()
    {
        if (!_dragIn && !_draggingOut)
        {
            _dragTimer.Stop();
            return;
        }
        var p = PointToClient(Cursor.Position);
        if (!ClientRectangle.Contains(p)) return; // 出窗口那阵不滚，免得误滚

        var lay = ComputeLay();
        // Within margin of the left or right edge, each tick moves the horizontal scroll by one
        // step, clamped to 0..maxH. A step near either end therefore stops exactly at the bound
        // instead of overshooting.
        int margin = P(44);
        bool did = false;

        int maxH = MaxHScroll(in lay);
        if (maxH > 0)
        {
            if (p.X < margin && _hScroll > 0)
            { _hScroll = Math.Max(0, _hScroll - P(16)); did = true; }
            else if (p.X > Width - margin && _hScroll < maxH)
            { _hScroll = Math.Min(maxH, _hScroll + P(16)); did = true; }
        }

        // Vertical auto-scroll applies only to the column under the cursor and never to a header
        // hit. The band is measured from that column's grid body top and bottom, not from the
        // window edges.
        var h = HitTest(p);
        if (h.Col >= 0 && h.Col < _cols.Count && h.Kind != HitKind.Header)
        {
            var col = _cols[h.Col];
            var gr = GridFor(in lay, h.Col);
            int maxV = MaxScroll(in gr, col);
            int top = gr.BodyTop + margin;
            int bottom = gr.BodyTop + gr.BodyH - margin;
            if (p.Y < top && col.Scroll > 0)
            { col.Scroll = Math.Max(0, col.Scroll - P(14)); did = true; }
            else if (p.Y > bottom && col.Scroll < maxV)
            { col.Scroll = Math.Min(maxV, col.Scroll + P(14)); did = true; }
        }
        // Repaints only when one of the two scroll positions actually moved.
        if (did) Invalidate();
    }

    /// <summary>
    /// Shows no menu when nothing is selected or the handle doesn't exist yet. The menu folder is
    /// the selection column's key, or _root when that column can't be found; the first selected
    /// path is passed along as the primary item.
    /// </summary>
    private void ShowItemMenu(Point clientPt)
    {
        var paths = GetSelectedPaths();
        if (paths.Count == 0 || !IsHandleCreated) return;
        var col = ColByKey(_selCol);
        string folder = col?.Key ?? _root;
        FilesContextMenu.ShowForItems(new MenuHost(this, folder, paths), PointToScreen(clientPt), paths[0]);
    }

    /// <summary>
    /// The uncategorized column gets no rename entry. Rename starts through Defer with 150, so it
    /// runs after the menu action returns rather than inside it.
    /// </summary>
    private void ShowHeaderMenu(int ci)
    {
        if (ci < 0 || ci >= _cols.Count) return;
        var col = _cols[ci];
        var pt = Cursor.Position;
        var items = new List<GeniusMenuItem>();
        if (!col.Uncat)
            items.Add(new GeniusMenuItem("重命名分类", "edit", () => Defer(() => BeginRenameHeader(col), 150)));
        items.Add(new GeniusMenuItem("在新标签页打开", "plus", () => OpenInNewTabRequested?.Invoke(col.Key)));
        items.Add(new GeniusMenuItem("在资源管理器中打开", "folder", () => OpenInExplorer(col.Key)));
        GeniusMenuWindow.ShowAt(null, items, pt.X, pt.Y, "other", -1);
    }

    /// <summary>
    /// The background menu gets an empty path list and the column's folder. With no screen point
    /// given, it opens at the current cursor position.
    /// </summary>
    private void ShowBlankMenu(int ci, Point? screenPt = null)
    {
        if (ci < 0 || ci >= _cols.Count) return;
        var col = _cols[ci];
        var host = new MenuHost(this, col.Key, Array.Empty<string>());
        FilesContextMenu.ShowForBackground(host, screenPt ?? Cursor.Position);
    }

    /// <summary>
    /// An empty return from CreateFolder counts as failure. On success, the new folder is queued
    /// for selection and inline rename for 15000 ms of TickCount64, so the reload can pick it up.
    /// The reload runs in both cases.
    /// </summary>
    private void NewFolderIn(string folder)
    {
        string created = FileOps.CreateFolder(folder);
        if (created.Length > 0)
        {
            _pendingSelect = new List<string> { created };
            _pendingRenamePath = created;
            _pendingUntil = Environment.TickCount64 + 15000;
        }
        StartLoad(false);
    }

    /// <summary>
    /// Skips empty or missing targets. The reload is posted back through Post from the paste
    /// completion callback instead of running right away.
    /// </summary>
    private void PasteTo(string folder)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
        FileOps.PasteFromClipboard(folder, () => Post(() => StartLoad(false)));
    }

    /// <summary>
    /// The path is quoted so a path with spaces reaches Explorer as one argument. A failure to
    /// launch is swallowed, and the command then simply does nothing.
    /// </summary>
    private static void OpenInExplorer(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Rejects "." and "..", any character from GetInvalidFileNameChars, and a trailing space or
    /// dot, which Windows strips from folder names. For example, "props." fails while "my props"
    /// passes.
    /// </summary>
    private static bool ValidName(string n)
    {
        if (n == "." || n == "..") return false;
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        return !n.EndsWith(' ') && !n.EndsWith('.');
    }

    /// <summary>
    /// Requires the current root to exist and reports a toast otherwise. Blank names are skipped
    /// silently, and so is a name already used by a file or folder. Names that fail ValidName or
    /// throw on creation are collected into one toast. For example, {"A", " ", "b."} creates A,
    /// skips the blank and reports b.
    /// </summary>
    private void CreateCategories(IEnumerable<string> names)
    {
        if (string.IsNullOrEmpty(_root) || !Directory.Exists(_root))
        {
            ShowToast("当前文件夹不存在");
            return;
        }
        var bad = new List<string>();
        foreach (var raw in names)
        {
            string name = (raw ?? "").Trim();
            if (name.Length == 0) continue;
            if (!ValidName(name))
            {
                bad.Add(name);
                continue;
            }
            string dir = Path.Combine(_root, name);
            if (Directory.Exists(dir) || File.Exists(dir)) continue;
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
                bad.Add(name);
            }
        }
        if (bad.Count > 0)
            ShowToast("这些名字不能用：" + string.Join("、", bad));
        // Reloads after the batch even when some names failed, so the folders that were created
        // still show up.
        StartLoad(false);
    }

    /// <summary>
    /// Lets one prompt create several categories at once.
    /// </summary>
    private void PromptNewCategory()
    {
        try
        {
            SimpleInputDialog.Show("新建分类", "给这一类起个名字（可以一次写几个，用顿号或逗号隔开）", "", text =>
            {
                // Splits on the ideographic comma, ASCII and fullwidth commas, and both slashes.
                // "x、y,z" therefore gives three names, and a slash can never produce a nested
                // path. Empty pieces are dropped.
                var names = (text ?? "").Split(new[] { '、', ',', '，', '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // Creation is posted through Post rather than run inside the dialog callback. Any
                // exception from the dialog is swallowed.
                Post(() => CreateCategories(names));
            });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// While a shell context menu is open, this forwards popup-init, owner-draw and menu-char
    /// messages to the shell's handler. A zero HRESULT means the shell handled the message, so base
    /// processing is skipped.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        const int WM_DRAWITEM = 0x002B;
        const int WM_MEASUREITEM = 0x002C;
        const int WM_INITMENUPOPUP = 0x0117;
        const int WM_MENUCHAR = 0x0120;

        var menu = FileManagerWindow.ActiveShellContextMenu;
        if (menu != null && _menuOpen)
        {
            // IContextMenu3 is checked first because it also takes WM_MENUCHAR and returns its own
            // LRESULT. IContextMenu2 handles the other three messages only, and a handled message
            // gets a zero result.
            if (menu is ShellContextMenu.IContextMenu3 cm3)
            {
                if ((m.Msg == WM_INITMENUPOPUP || m.Msg == WM_DRAWITEM || m.Msg == WM_MEASUREITEM || m.Msg == WM_MENUCHAR)
                    && cm3.HandleMenuMsg2((uint)m.Msg, m.WParam, m.LParam, out nint result) == 0)
                {
                    m.Result = result;
                    return;
                }
            }
            else if (menu is ShellContextMenu.IContextMenu2 cm2)
            {
                if ((m.Msg == WM_INITMENUPOPUP || m.Msg == WM_DRAWITEM || m.Msg == WM_MEASUREITEM)
                    && cm2.HandleMenuMsg((uint)m.Msg, m.WParam, m.LParam) == 0)
                {
                    m.Result = IntPtr.Zero;
                    return;
                }
            }
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Checks targets in a fixed order, and the first match wins. The bottom scrollbar strip comes
    /// first, and only while horizontal scrolling exists. Next come the add button, inflated by
    /// P(2), and the splitters, then the columns. The empty-panel buttons are checked last, only in
    /// NoSub mode.
    /// </summary>
    private Hit HitTest(Point p)
    {
        var lay = ComputeLay();
        if (MaxHScroll(in lay) > 0 && p.Y >= Height - P(18))
            return new Hit { Kind = HitKind.HBar, Col = -1, Idx = -1 };

        if (!lay.NoSub)
        {
            if (AddBtnRect(in lay, out var addRect) && Rectangle.Inflate(addRect, P(2), P(2)).Contains(p))
                return new Hit { Kind = HitKind.AddBtn, Col = -1, Idx = -1 };

            // Splitters exist only between columns (i < Count - 1). The grip half-width is at
            // least 2, so a splitter stays hittable even when P(9) / 2 is smaller.
            int grip = Math.Max(2, P(9) / 2);
            for (int i = 0; i < _cols.Count - 1; i++)
            {
                if (Math.Abs(p.X - SplitX(in lay, i)) <= grip)
                    return new Hit { Kind = HitKind.Splitter, Col = i, Idx = -1 };
            }
        }

        for (int ci = 0; ci < _cols.Count; ci++)
        {
            int x = ColX(in lay, ci);
            if (p.X < x || p.X >= x + lay.W[ci] || p.Y < lay.ColTop || p.Y >= lay.ColTop + lay.ColH) continue;

            if (p.Y < lay.ColTop + lay.HeaderH)
                return new Hit { Kind = HitKind.Header, Col = ci, Idx = -1 };

            var gr = GridFor(in lay, ci);
            var col = _cols[ci];
            // Converts to grid-local coordinates. ly adds the column's own scroll, so rows
            // scrolled off the top still index correctly.
            int ly = p.Y - gr.BodyTop - Inset + col.Scroll;
            int lx = p.X - (x + lay.Pad);
            if (ly >= 0 && lx >= 0)
            {
                // A point that falls in a gap, or in the padding right of the last cell, is
                // reported as Body. For example, with stride 100, CellH 90, CellW 80, Gap 10 and
                // PerRow 4, the point ly=250, lx=185 gives row 2 and cell 2 with offsets 50 and 5.
                // That is idx 10, an Item only if the column has more than 10 items.
                int row = ly / gr.Stride;
                int cell = lx / (gr.CellW + gr.Gap);
                if (cell < gr.PerRow && ly % gr.Stride < gr.CellH && lx % (gr.CellW + gr.Gap) < gr.CellW)
                {
                    int idx = row * gr.PerRow + cell;
                    if (idx < col.Items.Count)
                        return new Hit { Kind = HitKind.Item, Col = ci, Idx = idx };
                }
            }
            // Any other point inside a column, including empty slots past the last item, counts as
            // Body.
            return new Hit { Kind = HitKind.Body, Col = ci, Idx = -1 };
        }

        if (lay.NoSub)
        {
            PanelLayout(in lay, out _, out _, out var primary, out var secondary);
            if (primary.Contains(p))
                return new Hit { Kind = HitKind.BtnPrimary, Col = -1, Idx = -1 };
            if (secondary.Contains(p))
                return new Hit { Kind = HitKind.BtnSecondary, Col = -1, Idx = -1 };
        }
        return new Hit { Kind = HitKind.None, Col = -1, Idx = -1 };
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // When AbMouseDown reports the event as handled, nothing below runs, not even focus or
        // press tracking.
        if (AbMouseDown(e)) return;
        base.OnMouseDown(e);
        if (CanFocus && !Focused) Focus();

        // Press state is reset on every press, so a stale path or select-on-up from an earlier
        // click can't leak into this one.
        var hit = HitTest(e.Location);
        _pressHit = hit;
        _pressPath = null;
        _pressSelectOnUp = false;
        _pressPt = e.Location;

        if (e.Button == MouseButtons.Left)
        {
            if (hit.Kind == HitKind.HBar)
            {
                var lay = ComputeLay();
                HBarRects(in lay, out _, out var thumb);
                // Pressing on the thumb keeps the grab offset. Pressing on the track centres the
                // thumb on the cursor. For example, with the thumb at X 200 and width 60, a press
                // at 220 gives offset 20, while a press at 50 gives offset 30.
                _hbarOffset = e.X >= thumb.X && e.X <= thumb.Right ? e.X - thumb.X : thumb.Width / 2;
                _hbarDrag = true;
                Capture = true;
                ScrollHFromThumb(e.X - _hbarOffset);
                return;
            }
            if (hit.Kind == HitKind.Splitter)
            {
                BeginSplitDrag(hit.Col, e.X);
                return;
            }
            if (hit.Kind == HitKind.Item)
            {
                var col = _cols[hit.Col];
                var item = col.Items[hit.Idx];
                bool ctrl = (ModifierKeys & Keys.Control) != 0;
                bool shift = (ModifierKeys & Keys.Shift) != 0;
                // Ctrl alone toggles. Shift selects a range from the anchor only when the anchor
                // is in this column, and Ctrl+Shift adds that range. Without a usable anchor,
                // Shift acts like a plain click or a Ctrl toggle.
                if (ctrl && !shift)
                {
                    ToggleItem(col, item);
                }
                else if (shift)
                {
                    int anchor = SamePath(_selCol, col.Key) && _anchorPath != null ? IndexOfPath(col, _anchorPath) : -1;
                    if (anchor < 0)
                    {
                        if (ctrl) ToggleItem(col, item);
                        else SelectOnly(col, item);
                    }
                    else
                    {
                        SelectRange(col, anchor, hit.Idx, ctrl);
                    }
                }
                else if (_sel.Contains(item.Path))
                {
                    _selCol = col.Key;
                    _focusPath = item.Path;
                    _pressPath = item.Path;
                    _pressSelectOnUp = _sel.Count > 1;
                    Invalidate();
                }
                else
                {
                    SelectOnly(col, item);
                    _pressPath = item.Path;
                }
                // Modifier clicks clear the press path, so they can never start a file drag.
                if (ctrl || shift) _pressPath = null;
                return;
            }
            if (hit.Kind == HitKind.Header && (ModifierKeys & Keys.Control) != 0 && hit.Col >= 0 && hit.Col < _cols.Count)
            {
                ToggleColumn(_cols[hit.Col]);
                return;
            }
            // A plain click on blank body, header or empty space clears the selection. With Ctrl
            // held, the selection is kept.
            if ((hit.Kind == HitKind.Body || hit.Kind == HitKind.None || hit.Kind == HitKind.Header) && (ModifierKeys & Keys.Control) == 0)
                ClearSelection();
        }
        else if (e.Button == MouseButtons.Right)
        {
            if (hit.Kind == HitKind.Item)
            {
                var col = _cols[hit.Col];
                var item = col.Items[hit.Idx];
                // Right-clicking an unselected item replaces the selection. Right-clicking a
                // selected one keeps it, so the menu acts on every selected item.
                if (!_sel.Contains(item.Path))
                {
                    SelectOnly(col, item);
                }
                else
                {
                    _selCol = col.Key;
                    _focusPath = item.Path;
                }
                ShowItemMenu(e.Location);
                return;
            }
            if (hit.Kind == HitKind.Header)
            {
                ShowHeaderMenu(hit.Col);
                return;
            }
            if (hit.Kind == HitKind.Body)
            {
                // Clears the selection before showing the background menu, so any selection-based
                // commands can't act on old items.
                ClearSelection();
                ShowBlankMenu(hit.Col);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (AbMouseMove(e)) return;
        base.OnMouseMove(e);
        // Scrollbar and splitter drags take priority over hover and over file-drag detection until
        // the button is released.
        if (_hbarDrag)
        {
            ScrollHFromThumb(e.X - _hbarOffset);
            return;
        }
        if (_splitDrag >= 0)
        {
            DragSplitTo(e.X);
            return;
        }
        // A move of more than 4 px on either axis from the press point starts the drag. The press
        // state is cleared first so this fires once. BeginInvoke runs StartFileDrag after this
        // handler returns.
        if (e.Button == MouseButtons.Left && _pressPath != null
            && (Math.Abs(e.X - _pressPt.X) > 4 || Math.Abs(e.Y - _pressPt.Y) > 4))
        {
            _pressPath = null;
            _pressSelectOnUp = false;
            BeginInvoke(new Action(StartFileDrag));
            return;
        }
        // Hover, tooltip and cursor updates only happen with no button held.
        if (e.Button != MouseButtons.None) return;

        var hit = HitTest(e.Location);
        SetHot(hit);
        SetSplitHot(hit.Kind == HitKind.Splitter ? hit.Col : -1);
        Cursor = hit.Kind == HitKind.Splitter
            ? Cursors.VSplit
            : hit.Kind == HitKind.AddBtn || hit.Kind == HitKind.BtnPrimary || hit.Kind == HitKind.BtnSecondary || hit.Kind == HitKind.HBar
                ? Cursors.Hand
                : Cursors.Default;
    }

    private void SetHot(Hit h)
    {
        // A no-op when the hot target is unchanged, so plain pointer movement within one cell
        // doesn't repaint or rebuild the tooltip.
        if (h.Kind == _hotKind && h.Col == _hotCol && h.Idx == _hotIdx) return;
        _hotKind = h.Kind;
        _hotCol = h.Col;
        _hotIdx = h.Idx;
        Invalidate();
        UpdateTip();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // During a captured scrollbar or splitter drag, the hot state is left alone so it doesn't
        // flicker when the pointer leaves the control.
        if (_hbarDrag || _splitDrag >= 0) return;
        SetSplitHot(-1);
        SetHot(new Hit { Kind = HitKind.None, Col = -1, Idx = -1 });
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        if (AbMouseUp(e)) return;
        base.OnMouseUp(e);
        // Ending a splitter drag re-runs HitTest, so the hover state matches where the pointer now
        // rests.
        if (_splitDrag >= 0)
        {
            EndSplitDrag();
            var after = HitTest(e.Location);
            SetHot(after);
            SetSplitHot(after.Kind == HitKind.Splitter ? after.Col : -1);
            return;
        }
        if (_hbarDrag)
        {
            _hbarDrag = false;
            Capture = false;
            Invalidate();
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        // Completes the select-on-up from OnMouseDown. If the item is no longer in the selection
        // column, the selection is left as it is.
        if (_pressPath != null && _pressSelectOnUp)
        {
            var col = ColByKey(_selCol);
            var item = col?.Items.FirstOrDefault(i => SamePath(i.Path, _pressPath));
            if (col != null && item != null) SelectOnly(col, item);
        }
        _pressPath = null;
        _pressSelectOnUp = false;

        var hit = HitTest(e.Location);
        // A button fires only when release lands on the same kind of target as the press, so
        // sliding off a button cancels it. The primary button creates three fixed category names,
        // while the add button and the secondary button both open the prompt.
        if (hit.Kind == _pressHit.Kind)
        {
            if (hit.Kind == HitKind.AddBtn) PromptNewCategory();
            else if (hit.Kind == HitKind.BtnPrimary) CreateCategories(new[] { "人物", "场景", "道具" });
            else if (hit.Kind == HitKind.BtnSecondary) PromptNewCategory();
        }
        _pressHit = new Hit { Kind = HitKind.None, Col = -1, Idx = -1 };
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        var hit = HitTest(e.Location);
        // Double-clicking a splitter restores the default column widths. On an item, a folder
        // navigates and a file opens.
        if (hit.Kind == HitKind.Splitter)
        {
            ResetWidths();
            return;
        }
        if (hit.Kind != HitKind.Item) return;
        var item = _cols[hit.Col].Items[hit.Idx];
        if (item.IsDir) NavigateRequested?.Invoke(item.Path);
        else OpenFileRequested?.Invoke(item.Path);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // An active _rb is submitted with true before any scrolling or thumb resize.
        if (_rb != null && _rb.Active) _rb.Submit(true);
        if ((ModifierKeys & Keys.Control) != 0)
        {
            // Ctrl+wheel resizes by +12 or -12 according to the sign of Delta alone, so a large
            // delta still moves one step.
            ChangeThumb(e.Delta > 0 ? 12 : -12);
            return;
        }

        var lay = ComputeLay();
        var hit = HitTest(e.Location);
        // Scrolling is horizontal with Shift held or when the pointer is outside every column.
        bool horizontal = (ModifierKeys & Keys.Shift) != 0 || hit.Col < 0;
        int delta = e.Delta;
        if (!horizontal && hit.Col >= 0)
        {
            var col = _cols[hit.Col];
            var gr = GridFor(in lay, hit.Col);
            int maxV = MaxScroll(in gr, col);
            int old = col.Scroll;
            // Each 120-unit notch scrolls by P(84), clamped to 0..maxV. The new position is saved
            // in _scrollKeep under the column key.
            col.Scroll = Math.Clamp(col.Scroll - (int)(delta / 120.0 * P(84)), 0, maxV);
            if (col.Scroll != old)
            {
                _scrollKeep[col.Key] = col.Scroll;
                Invalidate();
            }
            else if (MaxHScroll(in lay) > 0 && maxV == 0)
            {
                horizontal = true;
            }
        }
        if (horizontal)
        {
            int old = _hScroll;
            _hScroll = Math.Clamp(_hScroll - (int)(delta / 120.0 * P(120)), 0, MaxHScroll(in lay));
            if (_hScroll != old) Invalidate();
        }
        // Refreshes the hover target, because the content under the cursor may have moved.
        SetHot(HitTest(e.Location));
    }

    /// <summary>
    /// Maps the thumb's left edge linearly onto 0..maxH. The long product avoids overflow, and span
    /// is kept at least 1 so a thumb filling the track can't divide by zero. For example, with
    /// track X 0 and width 500, thumb width 100, maxH 800 and thumbX 200, span is 400 and the
    /// result is 400.
    /// </summary>
    private void ScrollHFromThumb(int thumbX)
    {
        var lay = ComputeLay();
        HBarRects(in lay, out var track, out var thumb);
        int maxH = MaxHScroll(in lay);
        if (maxH <= 0) return;
        int span = Math.Max(1, track.Width - thumb.Width);
        _hScroll = Math.Clamp((int)((long)(thumbX - track.X) * maxH / span), 0, maxH);
        RepositionRename();
        Invalidate();
    }

    protected override bool IsInputKey(Keys keyData)
    {
        var key = keyData & Keys.KeyCode;
        // The PageUp..Down range covers PageUp, PageDown, End, Home and the four arrows. They
        // reach OnKeyDown instead of being used by WinForms focus navigation.
        if (key >= Keys.PageUp && key <= Keys.Down) return true;
        return base.IsInputKey(keyData);
    }

    private Column? FocusColumn()
    {
        // Falls back to the first column that has items. The result is null only when there is no
        // matching selection column and every column is empty.
        return ColByKey(_selCol) ?? _cols.FirstOrDefault(c => c.Items.Count > 0);
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        // Skipped while _rb is active or for Ctrl/Alt chords. The search starts from the focused
        // index only when the selection column is this column, otherwise from -1.
        if (e.Handled || (_rb != null && _rb.Active)) return;
        if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return;
        if (!_ta.Accepts(e.KeyChar)) return;

        var col = FocusColumn();
        if (col != null && col.Items.Count > 0)
        {
            int start = SamePath(_selCol, col.Key) ? IndexOfPath(col, _focusPath) : -1;
            int next = _ta.Next(col.Items.Count, i => col.Items[i].Name, start, e.KeyChar);
            if (next >= 0) MoveFocusToIndex(col, next, false);
        }
        // The key press is marked handled even when no match moved the focus.
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_rb != null && _rb.Active) return;
        bool ctrl = e.Control;
        bool shift = e.Shift;

        // Ctrl+Left/Right hops between columns. Ctrl+Up/Down without Shift moves focus without
        // changing the selection. Shift on the other moves extends from the anchor.
        switch (e.KeyCode)
        {
            case Keys.Left:
                if (ctrl) HopColumn(-1);
                else MoveFocus(-1, 0, shift);
                e.Handled = true;
                break;
            case Keys.Right:
                if (ctrl) HopColumn(1);
                else MoveFocus(1, 0, shift);
                e.Handled = true;
                break;
            case Keys.Up:
                if (ctrl && !shift) MoveFocusOnly(-1);
                else MoveFocus(0, -1, shift);
                e.Handled = true;
                break;
            case Keys.Down:
                if (ctrl && !shift) MoveFocusOnly(1);
                else MoveFocus(0, 1, shift);
                e.Handled = true;
                break;
            case Keys.Home:
                MoveFocusTo(0, shift);
                e.Handled = true;
                break;
            case Keys.End:
                // int.MaxValue is clamped by MoveFocusTo to the last item index.
                MoveFocusTo(int.MaxValue, shift);
                e.Handled = true;
                break;
            // PageUp and PageDown move three rows through MoveFocus.
            case Keys.PageUp:
                MoveFocus(0, -3, shift);
                e.Handled = true;
                break;
            case Keys.PageDown:
                MoveFocus(0, 3, shift);
                e.Handled = true;
                break;
            case Keys.Enter:
                OpenFocused();
                e.Handled = true;
                break;
            case Keys.Space:
                // Plain Space previews only while _ta.Typing is false.
                if (ctrl)
                {
                    ToggleFocused();
                    e.Handled = true;
                }
                else if (!_ta.Typing)
                {
                    PreviewFocused();
                    e.Handled = true;
                }
                break;
            case Keys.Apps:
                ShowMenuFromKeyboard();
                e.Handled = true;
                break;
            // Shift+F10 without Ctrl opens the same menu as the Apps key.
            case Keys.F10 when shift && !ctrl:
                ShowMenuFromKeyboard();
                e.Handled = true;
                break;
            case Keys.Escape:
                ClearSelection();
                e.Handled = true;
                break;
            case Keys.Delete:
                DeleteSelected();
                e.Handled = true;
                break;
            case Keys.F2:
                BeginRename();
                e.Handled = true;
                break;
            case Keys.A when ctrl:
                SelectAllInColumn();
                e.Handled = true;
                break;
            case Keys.C when ctrl:
                CopySelected(false);
                e.Handled = true;
                break;
            case Keys.X when ctrl:
                CopySelected(true);
                e.Handled = true;
                break;
            case Keys.V when ctrl:
                PasteIntoColumn();
                e.Handled = true;
                break;
            case Keys.Z when ctrl:
                UndoLast();
                e.Handled = true;
                break;
        }
    }

    private void MoveFocus(int dx, int dy, bool shift)
    {
        var col = FocusColumn();
        if (col == null || col.Items.Count == 0) return;
        var lay = ComputeLay();
        var gr = GridFor(in lay, _cols.IndexOf(col));
        int cur = IndexOfPath(col, _focusPath);
        int next;
        // Without focus in this column, the first press lands on item 0 instead of moving relative
        // to a stale index.
        if (cur < 0 || !SamePath(_selCol, col.Key))
        {
            next = 0;
        }
        else
        {
            // Left and right step the linear index, so they wrap across row ends. Up and down step
            // by PerRow.
            next = cur + dx + dy * gr.PerRow;
            // Moving down from the last row stays put, while moving down from an earlier row into
            // an empty slot snaps to the last item. For example, with 10 items and PerRow 4, cur 6
            // gives 10, which snaps to 9, and cur 8 stays at 8.
            if (dy > 0 && next >= col.Items.Count)
                next = cur / gr.PerRow == (col.Items.Count - 1) / gr.PerRow ? cur : col.Items.Count - 1;
            // Moving up from the first row keeps the current item rather than clamping to 0.
            if (dy < 0 && next < 0)
                next = cur;
        }
        MoveFocusToIndex(col, Math.Clamp(next, 0, col.Items.Count - 1), shift);
    }

    private void MoveFocusTo(int index, bool shift)
    {
        var col = FocusColumn();
        if (col == null || col.Items.Count == 0) return;
        MoveFocusToIndex(col, Math.Clamp(index, 0, col.Items.Count - 1), shift);
    }

    private void MoveFocusToIndex(Column c, int idx, bool shift)
    {
        var item = c.Items[idx];
        // Shift with an anchor in this column selects the range from the anchor. If the anchor
        // path is gone, the range starts at idx itself. Otherwise the move selects only the
        // target, and in both cases the item is scrolled into view.
        if (shift && SamePath(_selCol, c.Key) && _anchorPath != null)
        {
            int anchor = IndexOfPath(c, _anchorPath);
            SelectRange(c, anchor < 0 ? idx : anchor, idx, false);
        }
        else
        {
            SelectOnly(c, item);
        }
        EnsureVisible(c, item);
    }
}
