using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;
using Win32 = VelteRix.Prototype.Native.Win32;

namespace VelteRix.Prototype.UI;

internal sealed partial class TodoCenterWindow : Form
{
    // 圆钮:collapse = 下箭头,其余 = 上下箭头(排序)
    private void DrawCircleBtn(Graphics g, TodoInk ink, double cx, double cy, string kind)
    {
        using (var fill = new SolidBrush(ink.Fill))
            g.FillEllipse(fill, (float)(cx - 14), (float)(cy - 14), 28f, 28f);
        using var pen = new Pen(ink.Text, 1.6f);
        float x = (float)cx, y = (float)cy;
        if (kind == "collapse")
        {
            g.DrawLine(pen, x - 5, y - 2, x, y + 3);
            g.DrawLine(pen, x, y + 3, x + 5, y - 2);
        }
        else
        {
            g.DrawLine(pen, x - 4, y - 5, x - 4, y + 5);
            g.DrawLine(pen, x - 7, y + 2, x - 4, y + 5);
            g.DrawLine(pen, x - 1, y + 2, x - 4, y + 5);
            g.DrawLine(pen, x + 4, y + 5, x + 4, y - 5);
            g.DrawLine(pen, x + 1, y - 2, x + 4, y - 5);
            g.DrawLine(pen, x + 7, y - 2, x + 4, y - 5);
        }
        _sideHits.Add((new RectangleF((float)(cx - 14), (float)(cy - 14), 28f, 28f), kind));
    }

    /// <summary>
    /// Tests the point against the list viewport in DIP. On the events card page there is no list,
    /// so it always returns false there.
    /// </summary>
    private bool InList(Point p)
    {
        if (_smart == Smart.Events) return false;
        var d = ToDip(p);
        return d.X >= ListX && d.X <= ListX + MainW && d.Y >= ListTop && d.Y <= ListBottom;
    }

    /// <summary>
    /// Reads the live cursor for the viewport test but uses the cached content point _mouseC to
    /// find the row. It repaints only the old and new hovered rows, and only when the hovered id
    /// actually changed.
    /// </summary>
    private void UpdateHover()
    {
        string? hit = null;
        if (InList(PointToClient(Cursor.Position))) hit = RowIdAt(_mouseC);
        if (hit == _hoverId) return;
        var old = _hoverId;
        _hoverId = hit;
        RepaintRows(old, hit);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // While a drag or resize is active, the hover, cursor and hit bookkeeping below is
        // skipped; the move only moves or resizes the window.
        NoteWindows.WarmOnIntent();
        if (_dragging) { DragTo(); return; }
        if (_resizing) { ApplyDrag(); return; }
        Cursor = InGrip(e.Location) ? Cursors.SizeNWSE : Cursors.Default;
        _mouseD = ToDip(e.Location);
        _mouseC = ToContent(e.Location);
        UpdateHover();
        // inMain combines both hit tables, list hits in content space and side hits in DIP space.
        // A log line is written only when it flips, so the log shows enter and leave events
        // instead of every move.
        bool inMain = HitAt(_listHits, _mouseC) is not null || HitAt(_sideHits, _mouseD) is not null;
        if (inMain != _clkInMain)
        {
            _clkInMain = inMain;
            Clk($"move {(inMain ? "enter-main" : "leave-main")} px=({e.X},{e.Y}) {DebugHitInfo(e.X, e.Y)}");
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // A title drag ends here. The position is saved and the resize branch is never reached,
        // because the two gestures are started as separate branches in OnMouseDown.
        if (_dragging)
        {
            _dragging = false; Capture = false;
            SavePosition();
            return;
        }
        Clk($"up btn={e.Button} px=({e.X},{e.Y}) resizing={_resizing} editing={_editing is not null} animating={_animating} closing={_closing} capture={Capture}");
        if (!_resizing) return;
        // After a resize, the size is persisted in DIP and the panel is flagged dirty so the next
        // Redraw rebuilds it at the new size.
        _resizing = false; Capture = false;
        SaveSize();
        _panelDirty = true;
        Redraw();
    }

    // 右下脚缩放命中区
    private bool InGrip(Point p)
    {
        var d = ToDip(p);
        return d.X >= PW - GripDip && d.Y >= PH - GripDip;
    }

    /// <summary>
    /// The new size is the size at press time plus the cursor's screen movement in physical pixels.
    /// Using screen coordinates keeps the delta correct even though the window itself moves and
    /// changes size during the drag.
    /// </summary>
    private void ApplyDrag()
    {
        var cur = Cursor.Position;
        ApplySize(_rzSize.Width + cur.X - _rzStart.X, _rzSize.Height + cur.Y - _rzStart.Y);
    }

    /// <summary>
    /// Limits are converted from DIP to physical pixels with _s. The maximum keeps the right and
    /// bottom edges inset from the work area, measured from the window's current top-left, and is
    /// never below the minimum. Unchanged sizes return early so nothing is re-rendered. Otherwise
    /// the steps run in order: window bounds, drawing surface, assets, base render, push to screen,
    /// and last the overlay, so it follows the new geometry.
    /// </summary>
    private void ApplySize(int w, int h)
    {
        var wa = Screen.FromRectangle(_finalScreen).WorkingArea;
        int inset = (int)Math.Round(InsetDip * _s);
        int minW = (int)Math.Round(MinW * _s), minH = (int)Math.Round(MinH * _s);
        int maxW = Math.Max(minW, wa.Right - inset - _finalScreen.X);
        int maxH = Math.Max(minH, wa.Bottom - inset - _finalScreen.Y);
        w = Math.Clamp(w, minW, maxW);
        h = Math.Clamp(h, minH, maxH);
        if (w == _finalScreen.Width && h == _finalScreen.Height) return;
        _finalScreen = new Rectangle(_finalScreen.X, _finalScreen.Y, w, h);
        UpdateCompact();
        SetWindowFor(_finalScreen);
        EnsureDib();
        EnsureAssets();
        RenderBase();
        Push();
        PlaceOverlay();
    }

    private void SaveSize()
    {
        try
        {
            var st = GeniusWidgetManager.Instance?.Settings;
            if (st is null) return;
            // Stored rounded to 0.1 DIP, so the value does not depend on screen scale. A missing
            // settings instance skips saving, and any exception is logged.
            st.TodoCenterW = Math.Round(PW, 1);
            st.TodoCenterH = Math.Round(PH, 1);
            WorkspaceManager.Current?.SaveState();
            NoteStore.Log($"todo center size saved {st.TodoCenterW}x{st.TodoCenterH} dip");
        }
        catch (Exception ex) { NoteStore.Log("todo center save size error " + ex.Message); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // A far-off sentinel point makes every later hit test and row lookup miss until the mouse
        // comes back in.
        _mouseC = new PointF(-1e6f, -1e6f);
        _mouseD = _mouseC;
        _clkInMain = false;
        if (_hoverId is not null)
        {
            var old = _hoverId;
            _hoverId = null;
            RepaintRows(old, null);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One notch (Delta 120) moves the target by 120/120*48*1.5 = 72 DIP, clamped to [0, max].
        // While the animation timer is running, the new step is added to the pending target rather
        // than the current offset, so quick notches add up.
        double max = MaxScroll();
        if (max <= 0) return;
        double from = _wheelT.Enabled ? _scrollTarget : _scroll;
        _scrollTarget = Math.Clamp(from - e.Delta / 120.0 * 48 * 1.5, 0, max);
        // Changes under half a DIP do not start the animation. Otherwise hover is cleared, because
        // rows move under a still cursor.
        if (Math.Abs(_scrollTarget - _scroll) < 0.5) return;
        _hoverId = null;
        _wheelT.Start();
    }

    // 平滑滚动:每步逼近目标 35%
    private void WheelStep()
    {
        // Each tick closes 35% of the remaining gap; a gap of 100 becomes 65, then 42.25, and so
        // on. Once the gap is under 0.6 the offset snaps to the target and the timer stops. Hover
        // is recomputed only on that final tick.
        if (IsDisposed || _closing) { _wheelT.Stop(); return; }
        double diff = _scrollTarget - _scroll;
        if (Math.Abs(diff) < 0.6) { _scroll = _scrollTarget; _wheelT.Stop(); }
        else _scroll += diff * 0.35;
        _mouseC = ToContent(PointToClient(Cursor.Position));
        Redraw();
        if (!_wheelT.Enabled) UpdateHover();
    }

    internal static bool ClkDebugOn
    {
        get
        {
            // The marker-file check runs once per process and the result, false included, is
            // cached. The file is looked for in the parent directory of NoteStore.Root, or in the
            // root itself when there is no parent. I/O errors count as off.
            if (_clkDebugCache is { } v) return v;
            try { _clkDebugCache = File.Exists(Path.Combine(Path.GetDirectoryName(NoteStore.Root) ?? NoteStore.Root, "clk_debug.on")); }
            catch { _clkDebugCache = false; }
            return _clkDebugCache.Value;
        }
    }

    private void Clk(string s)
    {
        if (!ClkDebugOn) return;
        // Logging failures are swallowed so diagnostics can never break input handling.
        try { NoteStore.Log("clk " + s); } catch { }
    }

    // hwnd 自己的窗口类名
    private static string ClkClass(nint h)
    {
        // A zero handle is reported as "none". Otherwise the class name is read into a
        // 128-character buffer.
        if (h == nint.Zero) return "none";
        var sb = new System.Text.StringBuilder(128);
        Win32.GetClassName(h, sb, sb.Capacity);
        return sb.ToString();
    }

    /// <summary>
    /// Polls the global left-button state (virtual key 1, high bit 0x8000 meaning pressed) and logs
    /// only on the transition from up to down, tracked by _clkPrevDown. On a press it records which
    /// window is under the cursor, that window's root, whether either is this window, z-order and
    /// blocker information. All exceptions are swallowed.
    /// </summary>
    private void ClkPoll()
    {
        try
        {
            if (IsDisposed || !IsHandleCreated) return;
            bool down = (Win32.GetAsyncKeyState(1) & 0x8000) != 0;
            if (down && !_clkPrevDown)
            {
                var sp = Cursor.Position;
                nint hwnd = Win32.WindowFromPoint(new Win32.POINT(sp.X, sp.Y));
                nint root = hwnd == nint.Zero ? nint.Zero : GetAncestor(hwnd, 2 /*GA_ROOT*/);
                var cpt = PointToClient(sp);
                bool self = hwnd == Handle || root == Handle;
                Clk($"poll-down scr=({sp.X},{sp.Y}) client=({cpt.X},{cpt.Y}) hwnd=0x{hwnd.ToInt64():X} cls={ClkClass(hwnd)} " +
                    $"root=0x{root.ToInt64():X} rootCls={ClkClass(root)} self={self} activeIsThis={ReferenceEquals(ActiveForm, this)}");
                Clk("zorder " + ZOrderInfo());
                BlockerCheck("press");
            }
            _clkPrevDown = down;
        }
        catch { }
    }

    // _ov 活着 + 落在侧栏矩形 → 这次点击的激活用 MA_NOACTIVATE 吞掉 {不再 Activate,Z 序/顶层/原 owner 链都不动},
    // 点击随后正常送达 _ov,「先点一下只激活不输入」从根上消失。
    protected override void WndProc(ref Message m)
    {
        // Only while an overlay is alive and no card is being edited, a press on the "newbar" or
        // "search" side hit answers the activation query with 3 and skips base.WndProc, so this
        // window is not activated by that click. Every other message and hit goes through the
        // default handling.
        if (m.Msg == WM_MOUSEACTIVATE)
        {
            var ov = _ov;
            if (ov is not null && !ov.IsDisposed && _editing is null)
            {
                string? h = null;
                try { h = HitAt(_sideHits, ToDip(PointToClient(Cursor.Position))); } catch { }
                if (h is "newbar" or "search")
                {
                    Clk("mouseactivate noactivate side=" + h);
                    m.Result = (nint)3; // MA_NOACTIVATE
                    return;
                }
            }
        }
        base.WndProc(ref m);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        string hitDbg = $"down btn={e.Button} px=({e.X},{e.Y}) scr=({Cursor.Position.X},{Cursor.Position.Y}) {DebugHitInfo(e.X, e.Y)}";
        // Right button: a category side item opens its menu with the name after "cat:". Otherwise
        // a list row under the cursor is selected, redrawn and given its context menu. Right
        // clicks never reach the left-button logic below.
        if (e.Button == MouseButtons.Right)
        {
            var sideR = HitAt(_sideHits, ToDip(e.Location));
            if (sideR is not null && sideR.StartsWith("cat:", StringComparison.Ordinal))
            {
                Clk(hitDbg + " branch=right-cat");
                ShowCatMenu(sideR[4..], Cursor.Position);
                return;
            }
            var rowId = InList(e.Location) ? RowIdAt(ToContent(e.Location)) : null;
            Clk(hitDbg + " branch=right row=" + (rowId ?? "none"));
            if (rowId is not null) { _sel = rowId; _selVisible = true; Redraw(); ShowRowMenu(rowId, Cursor.Position); }
            return;
        }

        if (e.Button != MouseButtons.Left) { Clk(hitDbg + " branch=other-button"); return; }

        // 先判定标题拖窗,再落到缩放/按钮/行/卡片
        if (!_dragging && IsDragZone(e.Location))
        {
            Clk(hitDbg + " branch=drag");
            StartDrag();
            return;
        }

        // 右下脚缩放
        if (InGrip(e.Location))
        {
            Clk(hitDbg + " branch=grip");
            // Resizing starts from the cursor's screen position and the current physical window
            // size. Capture keeps mouse-move and mouse-up events coming here even when the cursor
            // leaves the window.
            _resizing = true; _rzStart = Cursor.Position; _rzSize = _finalScreen.Size; Capture = true;
            return;
        }

        // Left-button priority is drag zone, resize grip, pre-card handling, side hits, the events
        // card page and then list hits. The first one that matches takes the click.
        if (PreCardClick(ToContent(e.Location))) { Clk(hitDbg + " branch=precard-consumed"); return; }

        string? side = HitAt(_sideHits, ToDip(e.Location));
        if (side is not null) { Clk(hitDbg + " branch=side=" + side); HandleSide(side); return; }

        // 事件卡片页
        if (_smart == Smart.Events) { Clk(hitDbg + " branch=card-page"); HandleCardPointer(ToContent(e.Location)); return; }

        if (!InList(e.Location)) { Clk(hitDbg + " branch=none"); return; }
        var target = HitAt(_listHits, ToContent(e.Location));
        if (target is null) { Clk(hitDbg + " branch=none"); return; }

        var colon = target.IndexOf(':');
        if (colon < 0) { Clk(hitDbg + " branch=list=" + target + " (no-colon) return"); return; }
        string k = target[..colon], id = target[(colon + 1)..];
        Clk(hitDbg + " branch=list=" + k + ":" + id);
        // Any recognised or unrecognised list kind first selects the row, so the selection follows
        // the click before the action runs.
        _sel = id; _selVisible = true;
        switch (k)
        {
            case "todo_edit":
                Redraw();
                OpenRow(id);
                break;
            case "todo_toggle": Toggle(id); break;
            case "todo_postpone": ShowPostponeMenu(id, Cursor.Position); break;
            case "todo_pencil": EditRow(id); break;
            default: Clk("action unknown kind=" + k); break;
        }
    }

    // 内容坐标下找落点的那一行 id {id 用来驱动 sel/menu/action}
    private string? RowIdAt(PointF c)
    {
        // Returns the first row rectangle containing the point in the order _rowRect enumerates,
        // or null when the point lies between rows or past the end.
        foreach (var (id, r) in _rowRect) if (r.Contains(c)) return id;
        return null;
    }

    private void HandleSide(string tag)
    {
        // "smart:N" expects an integer suffix that is cast straight to Smart, so "smart:2" selects
        // the enum member with value 2. "cat:" tags pass the rest of the tag as the category name.
        // Unknown tags do nothing.
        if (tag.StartsWith("smart:", StringComparison.Ordinal)) SetSmart((Smart)int.Parse(tag[6..]));
        else if (tag == "done") SetSmart(Smart.Done);
        else if (tag == "events") SetSmart(Smart.Events);
        else if (tag.StartsWith("cat:", StringComparison.Ordinal)) SetSmart(Smart.Category, tag[4..]);
        else if (tag == "cat_new") AskNewCategory();
        else if (tag == "collapse") BeginCollapse();
        else if (tag == "sort") ShowSortMenu();
        else if (tag == "search") OpenOverlay(true);
        else if (tag == "newbar") OpenOverlay(false);
        else if (tag == "undo") UndoDelete();
    }

    // ── 键盘 ──

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // When a row is selected, a colour key sets its colour and stops the key before any other
        // binding, digits included, can see it.
        if (_sel is not null && ColorKeyOf(e.KeyCode, out var ck)) { SetItemColor(_sel, ck); e.Handled = true; e.SuppressKeyPress = true; return; }
        if (_debugMade) NoteStore.Log("todocenter key=" + e.KeyCode);
        // On the events page the card handler gets the key first. Only keys it leaves unhandled
        // fall through to the shared bindings.
        if (_smart == Smart.Events && HandleCardKey(e)) { e.Handled = true; return; }
        // ESC 走 BeginCollapse
        if (e.KeyCode == Keys.Escape) { e.Handled = true; BeginCollapse(); return; }
        // Ctrl+F is checked before the switch, so F with Ctrl always opens search. N has no
        // modifier check and opens new-row entry whether or not Ctrl is held.
        if (e.Control && e.KeyCode == Keys.F) { e.Handled = true; e.SuppressKeyPress = true; OpenOverlay(true); return; }
        switch (e.KeyCode)
        {
            case Keys.Down: MoveSel(1); e.Handled = true; break;
            case Keys.Up: MoveSel(-1); e.Handled = true; break;
            case Keys.Enter:
                if (_sel is not null) OpenRow(_sel);
                e.Handled = true; break;
            case Keys.Space:
                if (_sel is not null) Toggle(_sel);
                e.Handled = true; e.SuppressKeyPress = true; break;
            case Keys.Delete:
                if (_sel is not null) DeleteRow(_sel);
                e.Handled = true; e.SuppressKeyPress = true; break;
            case Keys.F2:
                if (_sel is not null) EditRow(_sel);
                e.Handled = true; e.SuppressKeyPress = true; break;
            case Keys.C when e.Control:
                if (_sel is not null && NoteStore.FindItem(_sel) is { } cit) CopyRowTitle(cit);
                e.Handled = true; e.SuppressKeyPress = true; break;
            case Keys.N:
                OpenOverlay(false);
                e.Handled = true; e.SuppressKeyPress = true; break;
            // The digit keys switch views but do not set Handled; they only stop the key-press
            // character.
            case Keys.D1 or Keys.NumPad1:
                SetSmart(Smart.Today); e.SuppressKeyPress = true; break;
            case Keys.D2 or Keys.NumPad2:
                SetSmart(Smart.Plan); e.SuppressKeyPress = true; break;
            case Keys.D3 or Keys.NumPad3:
                SetSmart(Smart.All); e.SuppressKeyPress = true; break;
            case Keys.D4 or Keys.NumPad4:
                SetSmart(Smart.Pinned); e.SuppressKeyPress = true; break;
        }
    }

    /// <summary>
    /// With no current selection (index -1) the first row is chosen whatever the direction.
    /// Otherwise the index moves by dir and is clamped, so Down on the last row stays put. The
    /// offset is then adjusted just enough to bring the row fully into view and is clamped to the
    /// valid range. This jump does not touch _scrollTarget.
    /// </summary>
    private void MoveSel(int dir)
    {
        if (_flat.Count == 0) return;
        int i = _flat.FindIndex(x => x.Item.Id == _sel);
        int j = Math.Clamp(i < 0 ? 0 : i + dir, 0, _flat.Count - 1);
        _sel = _flat[j].Item.Id; _selVisible = true;
        var li = _flat[j];
        double viewH = ListBottom - ListTop;
        if (li.Y < _scroll) _scroll = li.Y;
        if (li.Y + li.H > _scroll + viewH) _scroll = li.Y + li.H - viewH;
        _scroll = Math.Clamp(_scroll, 0, MaxScroll());
        Redraw();
    }

    // ── 失焦收起 ──
    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Auto-collapse is skipped while animating, in the debug no-auto-close mode, or until
        // _suppressUntil has passed.
        if (_animating || _debugNoAutoClose || DateTime.Now < _suppressUntil) return;
        // Taskbar/banner-route note windows own focus now. Do not let the 24-hour
        // center treat that note activation as "user switched away" and collapse
        // back to the sprite.
        if (NoteWindows.ViewerNow is { IsDisposed: false } || NoteWindows.EditorNow is { IsDisposed: false }) return;
        // 等 deactivate 落定且没被新窗口顶上才判
        var timer = new System.Windows.Forms.Timer { Interval = 150 };
        // One-shot 150 ms timer: the tick stops and disposes it before checking, so focus has time
        // to settle on whatever window comes next.
        timer.Tick += (_, _) => { timer.Stop(); timer.Dispose(); CollapseIfFocusLeft(); };
        timer.Start();
    }

    /// <summary>
    /// Collapses only when neither this window, the overlay, a window it owns, one of the listed
    /// helper window types, nor a window owned by a note viewer or editor is active, and no note
    /// viewer or editor is open. Any card edit in progress is saved before collapsing.
    /// </summary>
    private void CollapseIfFocusLeft()
    {
        if (IsDisposed || _closing || Focused || ContainsFocus) return;
        if (ReferenceEquals(ActiveForm, this)) return;
        if (_ov is not null && ReferenceEquals(ActiveForm, _ov)) return;
        var act = ActiveForm;
        if (act is not null && (act.Owner == this
            || act.GetType().Name is "NoteViewerWindow" or "NoteEditorWindow" or "TodoMenuWindow" or "TodoNewRowBox" or "GeniusDesktopWidget"
            || (act.Owner is not null && act.Owner.GetType().Name is "NoteViewerWindow" or "NoteEditorWindow")))
            return;
        if (NoteWindows.ViewerNow is { IsDisposed: false } || NoteWindows.EditorNow is { IsDisposed: false }) return;
        if (_editing is not null) SaveEdit(false);
        BeginCollapse();
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Every activation after the handle exists reloads data, except during the open or close
        // animation.
        if (IsHandleCreated && !_animating) Reload();
    }

    // ── _ov 浮层会话 ──

    private Rectangle OverlayBounds(bool search)
    {
        // Positions are laid out in DIP relative to the list column, then scaled by _s and offset
        // by the window origin plus _mpx to get screen pixels. Search sits at a fixed y of 96 DIP
        // with height 20. The new-row box is anchored NewBarBottom above the bottom edge, with
        // height 22.
        double vx = ListX, w = MainW, hd = PH;
        double cx, cy, cw, ch;
        if (search)
        {
            cx = vx + 32; cy = 28.0 + 68; cw = w - 44; ch = 20;
        }
        else
        {
            cx = vx + 46; cy = hd - NewBarBottom + 14; cw = w - 60; ch = 22.0;
        }
        return new Rectangle(Left + _mpx + (int)Math.Round(cx * _s), Top + _mpx + (int)Math.Round(cy * _s),
            (int)Math.Round(cw * _s), (int)Math.Round(ch * _s));
    }

    private void PlaceOverlay()
    {
        if (_ov is null || _ov.IsDisposed) return;
        // While a card is being edited, the overlay covers the card's name rectangle instead of
        // the search or new-row slot.
        _ov.Bounds = _editing is not null ? ContentRectToScreen(_cardNameRect) : OverlayBounds(_ovIsSearch);
    }

    private void OpenOverlay(bool search)
    {
        // Any failure while opening the overlay is logged rather than passed up to the input
        // handler that triggered it.
        try { OpenOverlayCore(search); }
        catch (Exception ex) { NoteStore.Log("todo center overlay error " + ex.Message); }
    }

    private void OpenOverlayCore(bool search)
    {
        if (_closing || _animating || IsDisposed) return;
        if (_editing is not null) SaveEdit(false);

        // 浮层已开且同类型 → 复用,不关不开,输入框不闪.
        if (_ov is not null && !_ov.IsDisposed && _ovIsSearch == search)
        {
            Clk("overlay reuse search=" + search + " rect=" + _ov.Bounds);
            if (!_offscreen) TodoNewRowFocus.Grab(_ov);
            _ov.FocusBox();
            return;
        }
        // Opening a different overlay kind first closes the current one without refocusing. The
        // new box starts with the text buffered for that kind.
        CloseOverlay(false);
        _ovIsSearch = search;
        var box = new TodoNewRowBox(OverlayBounds(search), GeniusDesktopWidget.TodoFont(search ? 14 : 15), Ink.Text, _offscreen);
        box.Text = search ? _searchText : _newText;       // 浮层生命周期内开关保留输入
        box.KeyPressed += OvKey;
        box.TextEdited += OvEdited;
        box.Lost += OvLost;
        box.Pasted += OvPaste;
        _ov = box;
        // 浮层 = MAIN 的 owned window.
        box.Owner = this;
        box.Show();
        Clk("overlay open search=" + search + " rect=" + box.Bounds + " offscreen=" + _offscreen + " smart=" + _smart);
        // Focus is grabbed only when the window is on screen; when it is offscreen, the box is
        // only told to focus its own field.
        if (!_offscreen) TodoNewRowFocus.Grab(box);
        box.FocusBox();
        Redraw();
    }

    private void CloseOverlay(bool refocus)
    {
        var box = _ov;
        if (box is null) return;
        // _ov is cleared and handlers are removed before hiding. Events the box raises while
        // closing therefore find no overlay and return at once.
        _ov = null;
        box.KeyPressed -= OvKey;
        box.TextEdited -= OvEdited;
        box.Lost -= OvLost;
        box.Pasted -= OvPaste;
        try { box.Hide(); } catch { }
        // 释放推迟到 BeginInvoke,不在当前调用栈里 Dispose.
        BeginInvoke(() => { try { box.Dispose(); } catch { } });
        Redraw();
        if (refocus && !IsDisposed && !_offscreen) { try { Activate(); } catch { } }
    }

    private void OvKey(string key)
    {
        var box = _ov;
        if (box is null) return;
        if (_editing is not null) { CardOvKey(key); return; }
        string text = box.Text;
        // In search mode every key reported by the box commits the search and closes the overlay;
        // Esc clears the search first.
        if (_ovIsSearch)
        {
            _searchText = key == "esc" ? "" : text;
            ApplySearch();
            CloseOverlay(true);
        }
        else if (key == "enter")   // enter = 新建并留着编辑框
        {
            // Enter on blank text only closes. Enter on real text commits through CommitNew(text,
            // false) and does not close here. Tab commits with true and closes.
            if (text.Trim().Length == 0) { _newText = ""; CloseOverlay(true); }
            else CommitNew(text, false);
        }
        else if (key == "tab") { CommitNew(text, true); CloseOverlay(true); }
        else if (key == "esc") { _newText = ""; CloseOverlay(true); }
    }

    private void OvEdited()
    {
        var box = _ov;
        if (box is null) return;
        // While a card is being edited, typing only updates the card name in memory and redraws.
        if (_editing is not null)
        {
            // 卡片名编辑只缓冲文本,确认才写盘.
            _editing.Name = box.Text;
            Redraw();
            return;
        }
        // Search filters on every edit. New-row text is only buffered until a key commits it.
        if (_ovIsSearch) { _searchText = box.Text; ApplySearch(); }
        else _newText = box.Text;
    }

    private void OvLost()
    {
        var box = _ov;
        if (box is null) return;
        // A card edit keeps its overlay when focus is lost. Otherwise the text is buffered so
        // reopening restores it.
        if (_editing is not null) return;
        if (_ovIsSearch) _searchText = box.Text; else _newText = box.Text;
        Clk("overlay lost search=" + _ovIsSearch + " textLen=" + box.Text.Length);
        CloseOverlay(false);
    }

    // 粘贴到浮层 → 只取第一行当作键入.
    private void OvPaste(string t) { var box = _ov; if (box is not null) box.Text = box.Text + t.Split('\n', '\r')[0]; }

    private void ApplySearch()
    {
        // The stored filter is trimmed, so spaces at either end do not change the results.
        _search = _searchText.Trim();
        Rebuild();
        Redraw();
    }

    /// <summary>
    /// Switching views saves any card edit and resets the category, selection, scroll offset,
    /// scroll target and wheel animation before rebuilding. A log line with the rebuild time is
    /// written when the switch takes over 150 ms or happened during an animation.
    /// </summary>
    private void SetSmart(Smart s, string cat = "")
    {
        long sw0 = Stopwatch.GetTimestamp();
        bool wasAnimating = _animating;
        if (_editing is not null) SaveEdit(false);
        _smart = s; _cat = cat; _sel = null; _selVisible = false; _scroll = 0; _scrollTarget = 0; _wheelT.Stop();
        long swRebuild0 = Stopwatch.GetTimestamp();
        Rebuild();
        long swRebuild1 = Stopwatch.GetTimestamp();
        Redraw();
        if (ClkDebugOn) ClkSmartDiag(s);
        double swTotalMs = Stopwatch.GetElapsedTime(sw0).TotalMilliseconds;
        TodoPerf.Tick("center smart", Stopwatch.GetElapsedTime(sw0));
        if (swTotalMs > 150 || wasAnimating)
        {
            NoteStore.Log("todo center smart slow smart=" + s + " total=" + swTotalMs.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                "ms rebuild=" + Stopwatch.GetElapsedTime(swRebuild0, swRebuild1).TotalMilliseconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                "ms animating=" + wasAnimating + " rows=" + _flat.Count);
        }
    }

    // 某行的屏幕物理像素矩形.
    private Rectangle RowScreenRect(string id)
    {
        // Returns Rectangle.Empty for rows that are not laid out. Otherwise it moves the content
        // rectangle into the list viewport, minus the scroll offset, and scales it to screen
        // pixels the same way as OverlayBounds.
        if (!_rowRect.TryGetValue(id, out var cr)) return Rectangle.Empty;
        double x = ListX + cr.X, y = ListTop + cr.Y - _scroll;
        return new Rectangle(Left + _mpx + (int)Math.Round(x * _s), Top + _mpx + (int)Math.Round(y * _s),
            (int)Math.Round(cr.Width * _s), (int)Math.Round(cr.Height * _s));
    }

    // 打开行 = 以行矩形为锚点开 viewer.
    private void OpenRow(string id)
    {
        Clk("OpenRow enter id=" + id);
        var item = NoteStore.FindItem(id);
        if (item is null) { Clk("OpenRow return: item not found id=" + id); return; }
        var row = RowScreenRect(id);
        Clk("OpenRow id=" + id + " row=" + row + " (empty=" + row.IsEmpty + ")");
        // An empty row rectangle is passed as a null anchor. The viewer still opens, with the
        // window's screen bounds as context.
        NoteWindows.OpenView(item, NoteStore.TileOf(item), row.IsEmpty ? null : row, false, _finalScreen);
        NoteStore.Log($"todo center open view {id}");
    }
}
