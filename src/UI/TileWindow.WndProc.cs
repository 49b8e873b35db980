using System.Runtime.InteropServices;
using System.Text;
using VelteRix.Prototype.FileSystem;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
	private const uint WM_SETCURSOR = 0x0020;
	private const uint WM_LBUTTONUP = 0x0202;
	private const uint WM_LBUTTONDBLCLK = 0x0203;
	private const uint WM_MOUSEWHEEL = 0x020A;
	private const uint WM_MOUSELEAVE = 0x02A3;
	private const uint WM_DPICHANGED = 0x02E0;
	private const uint WM_CAPTURECHANGED = 0x0215;
	/// <summary>
	/// A press turns into a drag only after moving more than this many pixels on either axis.
	/// </summary>
	private const int DragStartPx = 4;

	/// <summary>
	/// Layout must match the native TRACKMOUSEEVENT; cbSize is filled from this struct's marshalled
	/// size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private struct TRACKMOUSEEVENT
	{
		public int cbSize;
		public uint dwFlags;
		public nint hwndTrack;
		public uint dwHoverTime;
	}

	[DllImport("user32.dll")]
	private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tme);

	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	private static extern uint DragQueryFile(nint hDrop, uint iFile, StringBuilder? lpszFile, uint cch);

	[DllImport("shell32.dll")]
	private static extern void DragFinish(nint hDrop);

	[DllImport("ole32.dll")]
	private static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM medium);

	/// <summary>条目拖出窗口时发起 OLE 拖放的宿主控件（原生窗口本身没有 DoDragDrop）。</summary>
	private static Control? _dragSource;

	/// <summary>收纳盒窗口过程：猫窝 / 贴边把手先过滤，其余是桌面上的常态交互。</summary>
	private nint CustomWndProc(nint hWnd, uint msg, nint wParam, nint lParam)
	{
		// The nest guard runs first and may consume the message with its own return value.
		if (NestGuardActive && GuardNestMessage(hWnd, msg, wParam, lParam, out var guarded)) return guarded;
		if (HandleEdgeHandleMessage(msg)) return IntPtr.Zero;

		switch (msg)
		{
			case WM_SETCURSOR:
				// 只管客户区（HTCLIENT）：缩放边显示缩放光标，其余为箭头
				if ((lParam.ToInt64() & 0xFFFF) == 1) { UpdateCursor(); return (IntPtr)1; }
				// Other hit areas fall through to DefWindowProc.
				break;

			case WM_MOUSEMOVE:
			{
				// Tracking ends with each WM_MOUSELEAVE, so every move re-arms it.
				TrackMouseLeave();
				// A box hidden at the edge ignores moves here.
				if (Config.EdgeHidden) return IntPtr.Zero;
				// The screen position comes from GetCursorPos; lParam only carries client
				// coordinates.
				Win32.GetCursorPos(out var sp);
				OnMouseMoveAt(ClientToLogical(lParam), new Point(sp.x, sp.y));
				return IntPtr.Zero;
			}

			case Win32.WM_LBUTTONDOWN:
			{
				Win32.GetCursorPos(out var sp);
				OnLeftDown(ClientToLogical(lParam), new Point(sp.x, sp.y));
				return IntPtr.Zero;
			}

			case WM_LBUTTONUP:
			{
				Win32.GetCursorPos(out var sp);
				OnLeftUp(ClientToLogical(lParam), new Point(sp.x, sp.y));
				return IntPtr.Zero;
			}

			case WM_LBUTTONDBLCLK:
			{
				Win32.GetCursorPos(out var sp);
				OnDoubleClick(ClientToLogical(lParam), new Point(sp.x, sp.y));
				return IntPtr.Zero;
			}

			case Win32.WM_RBUTTONUP:
			{
				Win32.GetCursorPos(out var sp);
				OnRightClick(ClientToLogical(lParam), new Point(sp.x, sp.y));
				return IntPtr.Zero;
			}

			case WM_MOUSEWHEEL:
			{
				// 滚轮的 lParam 是屏幕坐标
				int sx = (short)(lParam.ToInt64() & 0xFFFF), sy = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
				// The high word of wParam is the signed wheel delta, 120 per notch.
				OnWheel(ScreenToLogical(sx, sy), (short)((wParam.ToInt64() >> 16) & 0xFFFF));
				return IntPtr.Zero;
			}

			case WM_MOUSELEAVE:
				// Cleared so the next WM_MOUSEMOVE registers tracking again.
				_isTrackingMouseLeave = false;
				// With capture held during a drag or resize, leaving the window keeps the hover
				// state.
				if (_isDragging || _isResizing) return IntPtr.Zero;
				_lastHoverPoint = new Point(-1, -1);
				_lastHoverTarget = int.MinValue;
				_edgeHandleHover = false;
				HoverItemPublisher.ClearHover();
				Render();
				return IntPtr.Zero;

			case WM_CAPTURECHANGED:
				// 拖动中被别的窗口抢走捕获（自己 ReleaseCapture 时 lParam 为 0）：按松手收尾，别让窗口粘在鼠标上
				if (lParam != IntPtr.Zero && lParam != hWnd && (_isDragging || _isResizing || _isRubberBandSelecting))
				{
					Win32.GetCursorPos(out var sp);
					OnLeftUp(ScreenToLogical(sp.x, sp.y), new Point(sp.x, sp.y));
				}
				break;

			case Win32.WM_DROPFILES:
			{
				var files = new List<string>();
				// Index 0xFFFFFFFF returns the file count instead of a name.
				uint count = DragQueryFile(wParam, 0xFFFFFFFF, null, 0);
				for (uint i = 0; i < count; i++)
				{
					// Room for 1023 characters plus the terminator.
					var sb = new StringBuilder(1024);
					DragQueryFile(wParam, i, sb, (uint)sb.Capacity);
					files.Add(sb.ToString());
				}
				// DragFinish releases the drop handle, so wParam is not used after this.
				DragFinish(wParam);
				// Only queued here; the WM_PROCESS_FILE_DROP case drains the queue.
				EnqueueFilesDropped(files);
				return IntPtr.Zero;
			}

			case WM_PROCESS_FILE_DROP:
				while (_pendingFileDrops.TryDequeue(out var batch)) HandleFilesDropped(batch);
				return IntPtr.Zero;

			case WM_PORTAL_CHANGED:
				// The flag is cleared before rendering, so a change arriving during Render gets a
				// fresh message.
				Interlocked.Exchange(ref _portalRefreshPosted, 0);
				Render();
				return IntPtr.Zero;

			case WM_PORTAL_ROOT_PICKED:
				ApplyPendingPortalRoot();
				return IntPtr.Zero;

			case Win32.WM_DISPLAYCHANGE:
			case WM_DPICHANGED:
				// Redraws after a display or DPI change.
				Render();
				return IntPtr.Zero;
		}
		return Win32.DefWindowProc(hWnd, msg, wParam, lParam);
	}

	/// <summary>客户区物理坐标（lParam）→ 逻辑坐标。</summary>
	private Point ClientToLogical(nint lParam)
	{
		long v = lParam.ToInt64();
		// The short casts keep the sign; under capture the cursor can be outside the client area
		// with negative coordinates.
		var p = ToLogical(new Win32.POINT((short)(v & 0xFFFF), (short)((v >> 16) & 0xFFFF)));
		return new Point(p.x, p.y);
	}

	private void TrackMouseLeave()
	{
		if (_isTrackingMouseLeave) return;
		var tme = new TRACKMOUSEEVENT { cbSize = Marshal.SizeOf<TRACKMOUSEEVENT>(), dwFlags = 0x2 /* TME_LEAVE */, hwndTrack = Hwnd };
		// Stays false if registration fails, so the next move tries again.
		_isTrackingMouseLeave = TrackMouseEvent(ref tme);
	}

	private void UpdateCursor()
	{
		// During a drag or resize the cursor shown at its start is kept.
		if (_isDragging || _isResizing) return;
		Win32.GetCursorPos(out var sp);
		Point c = ScreenToLogical(sp.x, sp.y);
		var dir = CanResize ? GetResizeDirection(c.X, c.Y) : ResizeDirection.None;
		int id = dir switch
		{
			ResizeDirection.BottomRight => 32642, // IDC_SIZENWSE
			ResizeDirection.Right => 32644,       // IDC_SIZEWE
			ResizeDirection.Bottom => 32645,      // IDC_SIZENS
			_ => Win32.IDC_ARROW,
		};
		Win32.SetCursor(Win32.LoadCursor(IntPtr.Zero, id));
	}

	private bool CanResize => !Config.IsLocked && !Config.IsCollapsed && !IsGeniusHomePanel;

	private bool IsBoxContent => Config.Type != TileType.TodoBox && Config.Type != TileType.FolderPortal;

	// ════════════════════ 鼠标移动 ════════════════════

	private void OnMouseMoveAt(Point client, Point screen)
	{
		// States are checked in priority order: pill, resize, window drag, tab drag, rubber band,
		// item drag-out, then hover.
		if (IsCompactHomePill)
		{
			if (_isDragging) MoveWindowWithCursor(screen);
			CompactClockMouseMove(client, screen);
			return;
		}

		if (_isResizing)
		{
			// The screen delta is divided by _ui and rounded; e.g. 150 px with _ui 1.5 adds 100.
			int dw = (int)Math.Round((screen.X - _dragStartCursor.X) / _ui);
			int dh = (int)Math.Round((screen.Y - _dragStartCursor.Y) / _ui);
			// Minimum width 220; minimum height is the title bar plus 80, i.e. 122.
			if (_resizeDir != ResizeDirection.Bottom) Config.Width = Math.Max(220, _dragStartSize.Width + dw);
			if (_resizeDir != ResizeDirection.Right) Config.Height = Math.Max(TileRenderer.TITLE_H + 80, _dragStartSize.Height + dh);
			Render();
			return;
		}

		if (_isDragging)
		{
			MoveWindowWithCursor(screen);
			return;
		}

		if (_dragCategoryIndex >= 0)
		{
			// A tab press becomes a tab drag only past DragStartPx.
			if (!_isDraggingCategory && Moved(_dragCategoryStartScreenPt, screen)) _isDraggingCategory = true;
			if (_isDraggingCategory) UpdateCategoryGhost(screen);
			return;
		}

		if (_isRubberBandSelecting)
		{
			_rubberBandCurrent = client;
			Rectangle band = Rectangle.FromLTRB(Math.Min(_rubberBandStart.X, client.X), Math.Min(_rubberBandStart.Y, client.Y),
				Math.Max(_rubberBandStart.X, client.X), Math.Max(_rubberBandStart.Y, client.Y));
			// Rebuilt from the pre-band selection on every move, so items that leave the band are
			// deselected again.
			_selectedIndices.Clear();
			_selectedIndices.UnionWith(_preRubberBandSelected);
			foreach (int idx in GetVisibleItemIndices())
				if (GetItemBounds(idx).IntersectsWith(band)) _selectedIndices.Add(idx);
			Render();
			return;
		}

		if (_dragItemIndex >= 0 && Moved(_dragItemStartScreenPt, screen))
		{
			BeginItemDragOut(_dragItemIndex);
			return;
		}

		// 悬停：命中目标或悬停点变了才重画
		int target = GetHoverTarget(client.X, client.Y);
		if (client == _lastHoverPoint) return;
		bool targetChanged = target != _lastHoverTarget;
		_lastHoverPoint = client;
		_lastHoverTarget = target;
		if (targetChanged || Config.Type == TileType.TodoBox) Render();
		if (targetChanged) UpdateHoverPublication();
	}

	private static bool Moved(Point from, Point to)
		=> Math.Abs(to.X - from.X) > DragStartPx || Math.Abs(to.Y - from.Y) > DragStartPx;

	private void MoveWindowWithCursor(Point screen)
	{
		// New position is the start position plus the cursor delta, both in screen pixels.
		Config.X = _dragStartPos.X + screen.X - _dragStartCursor.X;
		Config.Y = _dragStartPos.Y + screen.Y - _dragStartCursor.Y;
		Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
		UpdateEdgeBridge();
		// The dock hint uses CanLiveInNest in nest mode and SupportsEdgeHide otherwise.
		if (!IsCompactHomePill && (IsNestStowMode ? CanLiveInNest : SupportsEdgeHide))
		{
			bool near = IsNearEdgeWhileDragging(screen);
			SetDockPreview(near, near ? StowHintText : null);
		}
	}

	private void BeginDrag(Point screen)
	{
		// Locked boxes don't move and take no capture.
		if (Config.IsLocked) return;
		_isDragging = true;
		_dragStartCursor = screen;
		_dragStartPos = new Point(Config.X, Config.Y);
		// Capture keeps moves and the release coming when the cursor leaves the window.
		Win32.SetCapture(Hwnd);
	}

	// ════════════════════ 左键按下 ════════════════════

	private void OnLeftDown(Point client, Point screen)
	{
		if (Config.EdgeHidden) return;
		if (IsCompactHomePill)
		{
			if (!CompactClockSwallowsDoubleClick()) CompactClockMouseDown(screen);
			return;
		}
		if (HandleGeniusHomeMouseDown(client, screen)) return;
		// Home panel, tuck and stow buttons win over the resize edges checked next.
		if (TryHandleEdgeTuckClick(client) || TryHandleStowClick(client)) return;

		// 右 / 下边缘：缩放
		var dir = CanResize ? GetResizeDirection(client.X, client.Y) : ResizeDirection.None;
		if (dir != ResizeDirection.None)
		{
			_isResizing = true;
			_resizeDir = dir;
			_dragStartCursor = screen;
			_dragStartSize = new Size(Config.Width, Config.Height);
			Win32.SetCapture(Hwnd);
			return;
		}

		if (client.Y < HeaderHeight)
		{
			// On a collapsed box the expand button takes the press before the more menu or a drag.
			if (IsBoxHeaderType && Config.IsCollapsed && CollapsedExpandButtonRect().Contains(client)) { ToggleCollapse(); return; }
			var more = _todoHomeActionRects.FirstOrDefault(r => r.Action == "box_more_menu" && r.Bounds.Contains(client));
			if (more.Action != null)
			{
				Point pt = LogicalToScreen(more.Bounds.X, more.Bounds.Bottom + 4);
				ShowMoreMenu(pt.X, pt.Y);
				return;
			}
			if (InlineTabs && !Config.IsCollapsed)
			{
				int tab = GetCategoryTabAt(client.X, client.Y);
				if (tab >= 0) { PressCategoryTab(tab, screen); return; }
			}
			// Any other press in the header drags the window.
			BeginDrag(screen);
			return;
		}

		if (Config.Type == TileType.FolderPortal && _portal != null) { PortalLeftDown(client, screen); return; }
		if (Config.Type == TileType.TodoBox) { TodoLeftDown(client, screen); return; }

		if (HasCategoryBar && client.Y < GetContentTop())
		{
			int tab = GetCategoryTabAt(client.X, client.Y);
			if (tab >= 0) PressCategoryTab(tab, screen);
			return;
		}

		int index = GetItemIndexAt(client.X, client.Y);
		bool ctrl = (Control.ModifierKeys & Keys.Control) != 0;
		bool shift = (Control.ModifierKeys & Keys.Shift) != 0;
		if (index >= 0)
		{
			if (ctrl)
			{
				// Ctrl toggles the item and moves the anchor to it.
				if (!_selectedIndices.Remove(index)) _selectedIndices.Add(index);
				_anchorIndex = index;
			}
			else if (shift && _anchorIndex >= 0)
			{
				var visible = GetVisibleItemIndices();
				// The shift range follows visible order, not raw indices; if either end isn't
				// visible the selection stays as it was, and the anchor never moves.
				int a = visible.IndexOf(_anchorIndex), b = visible.IndexOf(index);
				if (a >= 0 && b >= 0)
				{
					_selectedIndices.Clear();
					for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) _selectedIndices.Add(visible[i]);
				}
			}
			else if (_selectedIndices.Contains(index) && _selectedIndices.Count > 1)
			{
				// 按在多选中的一项上：松开时若没拖动再收成单选
				_collapseSelectionOnUp = index;
			}
			else
			{
				_selectedIndices.Clear();
				_selectedIndices.Add(index);
				_anchorIndex = index;
			}
			_selectedItemIndex = index;
			_lastClickedIndex = index;
			_dragItemIndex = index;
			_dragItemStartScreenPt = screen;
			_dragPathsCache = null;
			// Capture so a drag-out past the window edge still reports moves.
			Win32.SetCapture(Hwnd);
			Render();
			return;
		}

		// 空白处：橡皮筋框选（锁定的盒子也能选）
		_isRubberBandSelecting = true;
		_rubberBandStart = _rubberBandCurrent = client;
		// With Ctrl the current selection is the base the band adds to; without it the band starts
		// from nothing.
		_preRubberBandSelected = ctrl ? new HashSet<int>(_selectedIndices) : new HashSet<int>();
		if (!ctrl) { _selectedIndices.Clear(); _selectedItemIndex = -1; }
		Win32.SetCapture(Hwnd);
		Render();
	}

	private void PressCategoryTab(int tab, Point screen)
	{
		var cats = Config.GetEffectiveCategories();
		// A tab index past the category count is ignored.
		if (tab >= cats.Count) return;
		Config.ActiveCategory = cats[tab];
		_normalScrollOffset = 0;
		_selectedIndices.Clear();
		_selectedItemIndex = -1;
		_dragCategoryIndex = tab;
		_dragCategoryStartScreenPt = screen;
		Win32.SetCapture(Hwnd);
		_onStateChanged();
		Render();
	}

	private void PortalLeftDown(Point client, Point screen)
	{
		var portal = _portal!;
		if (_btnPortalBackRect.Contains(client)) { if (!portal.IsAtRoot) { portal.GoUp(); _portalScrollOffset = 0; _portalSelectedIndices.Clear(); Render(); } return; }
		if (_btnPortalExplorerRect.Contains(client)) { Files.FileManager.Open(portal.CurrentPath); return; }
		if (_btnPortalSortRect.Contains(client)) { ShowPortalSortMenu(_btnPortalSortRect); return; }
		foreach (var (rect, path) in _portalBreadcrumbRects.ToList())
			if (rect.Contains(client)) { portal.NavigateTo(path); _portalScrollOffset = 0; _portalSelectedIndices.Clear(); Render(); return; }
		if (_portalStateActionRect.Contains(client)) { PromptChangeFolderPortal(); return; }
		if (_portalStateAction2Rect.Contains(client)) { portal.Refresh(); Render(); return; }

		var items = portal.GetItems();
		int idx = GetPortalItemIndexAt(client.X, client.Y, items.Count);
		if (idx < 0)
		{
			_portalSelectedIndices.Clear();
			// A press on empty area clears the selection and drags the window.
			BeginDrag(screen);
			Render();
			return;
		}
		if ((Control.ModifierKeys & Keys.Control) != 0)
		{
			if (!_portalSelectedIndices.Remove(idx)) _portalSelectedIndices.Add(idx);
		}
		else if ((Control.ModifierKeys & Keys.Shift) != 0 && _portalAnchorIndex >= 0)
		{
			_portalSelectedIndices.Clear();
			// Here the shift range uses raw indices from the anchor, and the anchor stays put.
			for (int i = Math.Min(_portalAnchorIndex, idx); i <= Math.Max(_portalAnchorIndex, idx); i++) _portalSelectedIndices.Add(i);
		}
		else
		{
			_portalSelectedIndices.Clear();
			_portalSelectedIndices.Add(idx);
			_portalAnchorIndex = idx;
		}
		_portalLastClickedIndex = idx;
		Render();
	}

	private void TodoLeftDown(Point client, Point screen)
	{
		foreach (var (rect, tag) in _todoTagRects.ToList())
			if (rect.Contains(client)) { Config.ActiveTodoTag = tag; _todoScrollOffset = 0; _onStateChanged(); Render(); return; }
		if (_todoQuickAddRect.Contains(client) || _todoAdvancedPlanRect.Contains(client)) { PromptAddTodoItem(); return; }
		if (_todoAddCountdownBtnRect.Contains(client)) { GeniusAddAnniversary(); return; }
		foreach (var (rect, check, del, step, item) in _todoStepRects.ToList())
		{
			if (check.Contains(client))
			{
				step.IsCompleted = !step.IsCompleted;
				step.CompletedAt = step.IsCompleted ? DateTime.UtcNow : null;
				_onStateChanged(); Render(); return;
			}
			if (del.Contains(client)) { item.Steps.Remove(step); _onStateChanged(); Render(); return; }
		}
		foreach (var (rect, item) in _todoAddStepRects.ToList())
			if (rect.Contains(client)) { PromptAddSubStep(item); return; }
		foreach (var (rect, item) in _todoListPinRects.ToList())
			if (rect.Contains(client)) { item.IsPinned = !item.IsPinned; _onStateChanged(); Render(); return; }
		foreach (var (rect, item) in _todoListDetailRects.Concat(_todoListTitleRects).ToList())
			if (rect.Contains(client)) { OpenTodoDetail(item); return; }
		foreach (var (content, check, notify, del, expand, item) in _todoItemRects.ToList())
		{
			if (check.Contains(client)) { ToggleTodoItemCompleted(item); return; }
			if (notify.Contains(client)) { PromptSetReminderTime(item, screen.X, screen.Y); return; }
			if (del.Contains(client)) { DeleteTodoItem(item); return; }
			if (!expand.IsEmpty && expand.Contains(client)) { item.IsExpanded = !item.IsExpanded; _onStateChanged(); Render(); return; }
			// Remembers the item and time for the double-click check in OnDoubleClick.
			if (content.Contains(client)) { _lastClickedTodoItem = item; _lastClickedTodoTime = Environment.TickCount64; return; }
		}
		foreach (var (card, edit, del, open, item) in _todoCountdownCardRects.ToList())
		{
			if (edit.Contains(client)) { PromptEditTodoItem(item); return; }
			if (del.Contains(client)) { DeleteTodoItem(item); return; }
			if (open.Contains(client) || card.Contains(client)) { OpenTodoDetail(item); return; }
		}
		foreach (var (body, paw, item) in _todoStickyNoteRects.ToList())
		{
			if (paw.Contains(client)) { ToggleTodoItemCompleted(item); return; }
			if (body.Contains(client)) { OpenTodoDetail(item); return; }
		}
		if (HandleUnifiedHomeClick(client)) return;
		BeginDrag(screen);
	}

	// ════════════════════ 左键松开 ════════════════════

	private void OnLeftUp(Point client, Point screen)
	{
		// If the compact clock takes the release, capture is not released here.
		bool compactHandled = CompactClockMouseUp();
		if (compactHandled) return;
		Win32.ReleaseCapture();

		if (_isResizing)
		{
			_isResizing = false;
			_resizeDir = ResizeDirection.None;
			InvalidateWindowShape();
			_onStateChanged();
			Render();
			return;
		}

		if (_isDragging)
		{
			_isDragging = false;
			SetDockPreview(false);
			// No movement: nothing is saved or redrawn.
			if (new Point(Config.X, Config.Y) == _dragStartPos) return;
			if (IsCompactHomePill)
			{
				Config.HomeCollapsedX = Config.X;
				Config.HomeCollapsedY = Config.Y;
			}
			else if (!TryHideToEdgeAfterDrag(screen) && Config.IsCollapsed && Config.DockToScreenEdge)
			{
				// A collapsed, edge-docked box recomputes its edge from the new position and keeps
				// it as its collapsed spot.
				Config.DockEdge = DetectDockEdge(Config.X, Config.Y, PW, P(TileRenderer.TITLE_H));
				Config.CollapsedX = Config.X;
				Config.CollapsedY = Config.Y;
			}
			_onStateChanged();
			Render();
			return;
		}

		if (_dragCategoryIndex >= 0)
		{
			int cat = _dragCategoryIndex;
			bool dragged = _isDraggingCategory;
			_dragCategoryIndex = -1;
			_isDraggingCategory = false;
			_dragGhostWindow?.Hide();
			if (dragged)
			{
				TileWindow? target = CategoryDropTarget(screen);
				// Dropped on another box merges into it; outside this box it splits into a new
				// box; back inside it does nothing.
				if (target != null) TransferCategoryToTargetBox(cat, target);
				else if (!Bounds.Contains(screen)) SplitCategoryToNewBox(cat, screen.X, screen.Y);
			}
			return;
		}

		if (_isRubberBandSelecting)
		{
			_isRubberBandSelecting = false;
			Render();
			return;
		}

		// A press on a multi-selected item that never became a drag collapses to that item now.
		if (_collapseSelectionOnUp >= 0)
		{
			_selectedIndices.Clear();
			_selectedIndices.Add(_collapseSelectionOnUp);
			_anchorIndex = _collapseSelectionOnUp;
			_collapseSelectionOnUp = -1;
			Render();
		}
		_dragItemIndex = -1;
	}

	/// <summary>分类拖到了另一个（展开的）图标盒子上：并入它。</summary>
	private TileWindow? CategoryDropTarget(Point screen)
		=> WorkspaceManager.Current?.Tiles.FirstOrDefault(t => t != this && t.Config.Type == TileType.IconBox
			&& !t.Config.IsCollapsed && t.IsShownOnDesktop && t.Bounds.Contains(screen));

	private void UpdateCategoryGhost(Point screen)
	{
		var cats = Config.GetEffectiveCategories();
		if (_dragCategoryIndex >= cats.Count) return;
		TileWindow? target = CategoryDropTarget(screen);
		string hint = target != null ? $"📥 松开内嵌至「{GeniusMenus.CleanTitle(target.Config.Title)}」"
			: Bounds.Contains(screen) ? "拖出收纳盒，拆成独立的新盒子" : "📦 松开拆分为新收纳盒";
		if (_dragGhostWindow == null || _dragGhostWindow.IsDisposed) _dragGhostWindow = new CategoryDragGhostWindow();
		_dragGhostWindow.UpdateGhost(cats[_dragCategoryIndex], hint, target != null ? Color.FromArgb(0, 220, 160) : GeniusSkins.AccentColor, screen);
		_dragGhostWindow.ShowGhost();
	}

	/// <summary>把选中的条目（或按下的这一项）当文件拖出去：放到别的盒子、桌面或资源管理器。</summary>
	private void BeginItemDragOut(int index)
	{
		// Press state is cleared first, because DoDragDrop runs its own modal loop and the release
		// never reaches OnLeftUp.
		_dragItemIndex = -1;
		_collapseSelectionOnUp = -1;
		var paths = GetDragItemPaths(index);
		if (paths.Count == 0) return;
		// Capture is released before OLE takes over the mouse.
		Win32.ReleaseCapture();
		_isDraggingItem = true;
		// One hidden control serves every window as the drag source.
		_dragSource ??= new Control();
		_dragSource.DoDragDrop(new DataObject(DataFormats.FileDrop, paths.ToArray()), DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
		_isDraggingItem = false;
		Render();
	}

	// ════════════════════ 双击 / 右键 / 滚轮 ════════════════════

	private void OnDoubleClick(Point client, Point screen)
	{
		if (Config.EdgeHidden) return;
		if (IsCompactHomePill)
		{
			// 双击的第二下：按第一下的按下处理（药丸单击即展开）
			if (!CompactClockSwallowsDoubleClick()) CompactClockMouseDown(screen);
			return;
		}
		if (HandleGeniusHomeDoubleClick(client, screen)) return;
		if (client.Y < HeaderHeight)
		{
			// A double click on an inline tab doesn't collapse the box.
			if (InlineTabs && GetCategoryTabAt(client.X, client.Y) >= 0) return;
			ToggleCollapse();
			return;
		}
		if (Config.Type == TileType.FolderPortal && _portal != null)
		{
			var items = _portal.GetItems();
			int idx = GetPortalItemIndexAt(client.X, client.Y, items.Count);
			if (idx < 0) return;
			PortalItem item = items[idx];
			if (item.IsDirectory) { _portal.NavigateTo(item.FullPath); _portalScrollOffset = 0; _portalSelectedIndices.Clear(); Render(); }
			else DesktopIconManager.LaunchPathAsync(item.FullPath);
			return;
		}
		if (Config.Type == TileType.TodoBox)
		{
			// Edits only the item clicked within twice the system double-click time.
			if (_lastClickedTodoItem != null && Environment.TickCount64 - _lastClickedTodoTime < SystemInformation.DoubleClickTime * 2)
				PromptEditTodoItem(_lastClickedTodoItem);
			return;
		}
		int index = GetItemIndexAt(client.X, client.Y);
		if (index >= 0) LaunchSelectionOrItem(index);
	}

	private void OnRightClick(Point client, Point screen)
	{
		if (Config.EdgeHidden) return;
		if (IsCompactHomePill) { ShowCompactClockMenu(screen.X, screen.Y); return; }
		if (IsGeniusHomePanel && !Config.IsCollapsed) { HandleGeniusHomeRightClick(client, screen); return; }

		if (Config.Type == TileType.FolderPortal && _portal != null)
		{
			var items = _portal.GetItems();
			int idx = GetPortalItemIndexAt(client.X, client.Y, items.Count);
			if (idx >= 0)
			{
				if (!_portalSelectedIndices.Contains(idx)) { _portalSelectedIndices.Clear(); _portalSelectedIndices.Add(idx); Render(); }
				Win32.SetForegroundWindow(Hwnd);
				GeniusMenuWindow.ShowStrip(ZenithMenuFactory.CreatePortalItemMenu(items[idx], _portal, this, Render), screen.X, screen.Y);
				return;
			}
			ShowMoreMenu(screen.X, screen.Y);
			return;
		}

		if (Config.Type == TileType.TodoBox)
		{
			var hit = _todoItemRects.FirstOrDefault(r => r.ContentRect.Contains(client)).Item
				?? _todoStickyNoteRects.FirstOrDefault(r => r.BodyRect.Contains(client)).Item
				?? _todoCountdownCardRects.FirstOrDefault(r => r.Rect.Contains(client)).Item;
			if (hit != null) ShowTodoItemContextMenu(hit, screen.X, screen.Y);
			else ShowTodoBlankContextMenu(screen.X, screen.Y);
			return;
		}

		// Right clicks in the header never hit items.
		int index = client.Y >= HeaderHeight ? GetItemIndexAt(client.X, client.Y) : -1;
		if (index < 0) { ShowMoreMenu(screen.X, screen.Y); return; }
		if (_selectedIndices.Contains(index) && _selectedIndices.Count > 1)
		{
			// Indices past the item list are dropped; the menu lists items in index order.
			var items = _selectedIndices.OrderBy(i => i).Where(i => i < Config.Items.Count).Select(i => Config.Items[i]).ToList();
			ShowMultiItemContextMenu(items, screen.X, screen.Y);
			return;
		}
		_selectedIndices.Clear();
		_selectedIndices.Add(index);
		_selectedItemIndex = index;
		Render();
		ShowItemContextMenu(Config.Items[index], screen.X, screen.Y);
	}

	private void OnWheel(Point client, int delta)
	{
		if (Config.EdgeHidden || Config.IsCollapsed) return;
		if (HandleGeniusHomeWheel(client, delta)) return;
		// Integer division: each 120-unit notch scrolls 40 px, and deltas below 120, e.g. 60,
		// scroll nothing.
		int step = delta / 120 * 40;
		int viewH = Config.Height - GetContentTop();
		if (Config.Type == TileType.FolderPortal && _portal != null)
		{
			int max = Math.Max(0, GetPortalContentTotalHeight(_portal.GetItems().Count) - viewH);
			// Clamped to 0..content minus view, so content shorter than the view never scrolls.
			_portalScrollOffset = Math.Clamp(_portalScrollOffset - step, 0, max);
		}
		else if (Config.Type == TileType.TodoBox)
		{
			int max = Math.Max(0, GetTodoContentTotalHeight() - viewH);
			_todoScrollOffset = Math.Clamp(_todoScrollOffset - step, 0, max);
		}
		else
		{
			int max = Math.Max(0, GetNormalContentTotalHeight() - viewH);
			_normalScrollOffset = Math.Clamp(_normalScrollOffset - step, 0, max);
		}
		Render();
	}

	// ════════════════════ OLE 拖放目标 ════════════════════

	/// <summary>资源管理器等拖进来的文件：悬停时亮起吸附光晕，松手后排进本窗的投放队列。</summary>
	private sealed class TileDropTarget : Win32.IDropTarget
	{
		private const short CF_HDROP = 15;
		private readonly TileWindow _tile;

		public TileDropTarget(TileWindow tile) => _tile = tile;

		public int DragEnter(ComTypes.IDataObject pDataObj, int grfKeyState, Win32.POINT pt, ref int pdwEffect)
		{
			// Only HDROP data is accepted; anything else refuses the drop.
			pdwEffect = HasFiles(pDataObj) ? Effect(pdwEffect) : 0;
			if (pdwEffect != 0) _tile.SetDockPreview(true, null);
			return 0;
		}

		public int DragOver(int grfKeyState, Win32.POINT pt, ref int pdwEffect)
		{
			// DragOver repeats the DragEnter verdict, read back from the preview flag.
			pdwEffect = _tile._isDockPreviewActive ? Effect(pdwEffect) : 0;
			return 0;
		}

		public int DragLeave()
		{
			_tile.SetDockPreview(false);
			return 0;
		}

		public int Drop(ComTypes.IDataObject pDataObj, int grfKeyState, Win32.POINT pt, ref int pdwEffect)
		{
			_tile.SetDockPreview(false);
			var files = ReadFiles(pDataObj);
			// Key state and allowed effects are stored on the window before the batch is queued.
			_tile._lastDropKeyState = (uint)grfKeyState;
			_tile._lastDropAllowed = (uint)pdwEffect;
			// With allowed 7 the result is copy (1), with 6 link (4), with only move (2) move.
			pdwEffect = files.Count > 0 ? Effect(pdwEffect) : 0;
			if (files.Count > 0) _tile.EnqueueFilesDropped(files);
			return 0;
		}

		// 文件由本窗自己收纳或搬运，不让拖出方再删源文件：优先复制，其次链接
		private static int Effect(int allowed) => (allowed & 1) != 0 ? 1 : (allowed & 4) != 0 ? 4 : allowed & 2;

		/// <summary>
		/// CF_HDROP in global memory, whole content, every index.
		/// </summary>
		private static ComTypes.FORMATETC HDrop() => new()
		{
			cfFormat = CF_HDROP, dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT, lindex = -1, tymed = ComTypes.TYMED.TYMED_HGLOBAL
		};

		private static bool HasFiles(ComTypes.IDataObject data)
		{
			var f = HDrop();
			return data.QueryGetData(ref f) == 0;
		}

		private static List<string> ReadFiles(ComTypes.IDataObject data)
		{
			var files = new List<string>();
			var f = HDrop();
			if (data.QueryGetData(ref f) != 0) return files;
			// The medium is released in finally even if reading the names throws.
			data.GetData(ref f, out var medium);
			try
			{
				uint count = DragQueryFile(medium.unionmember, 0xFFFFFFFF, null, 0);
				for (uint i = 0; i < count; i++)
				{
					var sb = new StringBuilder(1024);
					DragQueryFile(medium.unionmember, i, sb, (uint)sb.Capacity);
					files.Add(sb.ToString());
				}
			}
			finally { ReleaseStgMedium(ref medium); }
			return files;
		}
	}
}
