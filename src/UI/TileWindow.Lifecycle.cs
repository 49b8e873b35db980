using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.FileSystem;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
	private void CompactClockTick()
	{
		// Skips the tick during a drag or resize so the pill's width and position are not changed
		// under the cursor; _compactKey stays the same, so a later tick still sees the change.
		if (_isDragging || _isResizing) return;
		CompactClockModel m = BuildCompactClockModel(DateTime.Now);
		string key = m.Key;
		int width = MeasureCompactClockWidth(m);
		// If neither the drawn text key nor the measured width changed, nothing is redrawn; only
		// the interval is recomputed, which keeps a minute-aligned sleep aligned.
		if (key == _compactKey && width == _compactTargetWidth) { RefreshCompactTimerInterval(); return; }

		// 只在「已有先前状态」时触发动画 —— 首次 tick 不该误动画
		bool anim = _compactKey.Length > 0 && CompactAnimationsOn();
		// Warm counts only when the model has a next entry, and the breath starts only on a
		// not-warm to warm transition, never on every warm tick.
		bool warm = m.HasNext && m.NextWarm;
		bool prevWarm = _compactWarm;
		string prevHm = _compactLastHm;

		// The new state is stored first; the previous HH:mm was saved in prevHm so the roll can
		// still start from the old string.
		_compactKey = key;
		_compactTargetWidth = width;
		_compactWarm = warm;
		_compactLastHm = m.Hm;

		if (anim)
		{
			// Rolls only when an earlier HH:mm exists and differs, e.g. "09:59" to "10:00".
			if (prevHm.Length > 0 && prevHm != m.Hm) StartCompactRoll(prevHm);
			if (warm && !prevWarm) StartCompactBreath();
		}

		// Config.Width 是逻辑宽度，P() 负责换算成物理像素
		if (Config.Width != width) { if (anim) StartCompactWidthAnim(width); else ApplyCompactWidthNow(width); }

		// Renders after the width has been applied or its animation armed; refreshing the interval
		// afterwards keeps one-second ticks while any animation just started is running.
		Render();
		RefreshCompactTimerInterval();
	}

	/// <summary>按活画面调整 tick 节奏：显示秒 / 有动画时按秒走；否则睡到下一分钟边界</summary>
	private void RefreshCompactTimerInterval()
	{
		if (_liveCountdownTimer == null) return;
		int target = 1000;
		bool animating = _rollActive || _widthAnimActive || _breathActive;
		// A minute-aligned sleep is used only for the home pill with seconds hidden and no
		// animation running; every other case ticks once a second.
		if (IsCompactHomePill && !Config.CompactClockSeconds && !animating)
		{
			DateTime n = DateTime.Now;
			// Example: at 12:34:20.500 the target is 60000 - (20000 + 500) + 30 = 39530 ms, so the
			// timer fires 30 ms after the next minute begins and the new minute is already
			// current.
			target = 60 * 1000 - (n.Second * 1000 + n.Millisecond) + 30;
		}
		// The interval is reassigned only when it differs, not on every tick.
		if (_liveCountdownTimer.Interval != target) _liveCountdownTimer.Interval = target;
	}

	/// <summary>动画关闭时直接改宽、并把整串锚在药丸原宽度的中心</summary>
	private void ApplyCompactWidthNow(int width)
	{
		int oldX = Config.X; int oldW = PW;
		// The screen is found from the pill's current centre; P(42) is the collapsed pill height
		// in pixels.
		Rectangle work = Screen.FromPoint(new Point(oldX + oldW / 2, Config.Y + P(42) / 2)).WorkingArea;
		Config.Width = width;
		int newW = P(width);
		// Keeps the centre fixed: going from 200 to 240 physical pixels moves X left by 20.
		int newX = oldX + (oldW - newW) / 2;
		// Clamps into the working area; Math.Max keeps the upper bound from falling below Left
		// when the pill is wider than the area.
		Config.X = Math.Clamp(newX, work.Left, Math.Max(work.Left, work.Right - newW));
		// Records the adjusted spot as the collapsed position so the next collapse returns here.
		Config.HomeCollapsedX = Config.X; Config.HomeCollapsedY = Config.Y;
		ApplyHomeDockZOrder(42);
		_onStateChanged();
	}

	/// <summary>收起/展开切换后清空时钟状态，下一次 tick 直接按新宽度落位、不做动画</summary>
	private void CompactClockOnToggled()
	{
		// Stops any running animation so none keeps resizing the window across the toggle.
		StopCompactAnims();
		_compactLastHm = "";
		if (!Config.IsCollapsed && Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome)
		{
			// 刚从药丸展开 —— 记下时刻，随后的双击余波被吞掉
			_expandedFromPillAt = Environment.TickCount64;
		}
		// An empty key makes the anim test in CompactClockTick false, so the first tick after a
		// toggle sets the width directly.
		_compactKey = "";
		RefreshCompactTimerInterval();
	}

	/// <summary>药丸位时钟是 App 自画的图标按钮而非标准标题栏 —— 拖动必须自己做，否则药丸不能移动。单击 = 展开主页</summary>
	private void CompactClockMouseDown(Point screen)
	{
		// A running width animation is finished first, so the drag start position below reads the
		// final X.
		if (FinishCompactWidthAnim()) Render();
		_compactPressActive = true;
		_compactPressScreen = screen;
		_dragStartCursor = screen;
		_dragStartPos = new Point(Config.X, Config.Y);
		// A locked pill still records the press, so a click can expand it, but it does not start a
		// drag.
		_isDragging = !Config.IsLocked;
		// Captures the mouse so the move and up messages still arrive if the cursor leaves the
		// pill.
		Win32.SetCapture(Hwnd);
	}

	private bool CompactClockMouseUp()
	{
		// Returns false when no pill press is pending or the window is no longer the home pill, so
		// the caller handles the release itself.
		if (!_compactPressActive) return false;
		_compactPressActive = false;
		if (!IsCompactHomePill) return false;

		Win32.GetCursorPos(out var p);
		int dx = p.x - _compactPressScreen.X, dy = p.y - _compactPressScreen.Y;
		// Movement at or past the threshold on an unlocked pill counts as a drag, and false is
		// returned; when locked, any movement still counts as a click.
		if (dx * dx + dy * dy >= CompactDragThresholdSq && !Config.IsLocked) return false;

		_isDragging = false; _isResizing = false; _resizeDir = ResizeDirection.None;
		Win32.ReleaseCapture();
		// Puts back the position from before the press, so small jitter under the threshold does
		// not move the pill before it expands.
		Config.X = _dragStartPos.X; Config.Y = _dragStartPos.Y;
		ToggleCollapse();
		return true;
	}

	private void CompactClockMouseMove(Point client, Point screen)
	{
		if (_isDragging)
		{
			int dx = screen.X - _compactPressScreen.X, dy = screen.Y - _compactPressScreen.Y;
			// Only the cursor shape changes here, to the move arrows once the threshold is passed;
			// this method does not change the window position.
			if (dx * dx + dy * dy >= CompactDragThresholdSq) Win32.SetCursor(Win32.LoadCursor(IntPtr.Zero, Win32.IDC_SIZEALL));
			return;
		}
		Win32.SetCursor(Win32.LoadCursor(IntPtr.Zero, Win32.IDC_ARROW));
		// Hover is tested against the pill rectangle in logical width and height 42, and a redraw
		// happens only when the result differs from what was last drawn.
		bool rim = new Rectangle(0, 0, Config.Width, 42).Contains(client);
		if (rim != _compactHoverDrawn) Render();
	}

	/// <summary>药丸收进主页之后，它原地留下的（小得多的）药丸窗收的那一下 MouseDown/MouseUp 是同一次物理双击的余波</summary>
	private bool CompactClockSwallowsDoubleClick()
	{
		if (Config.Type != TileType.TodoBox || !Config.HasDesktopAssistantHome) return false;
		// Example: with a 500 ms double-click time, presses within 600 ms of the expansion are
		// swallowed.
		return Environment.TickCount64 - _expandedFromPillAt < SystemInformation.DoubleClickTime + 100;
	}

	/// <summary>系统关闭客户区动画时，时钟不做动画</summary>
	private static bool CompactAnimationsOn() { try { int on = 1; CompactNative.SystemParametersInfo(0x1042, 0, ref on, 0); return on != 0; } catch { return true; } }

	// ── 药丸位时钟的动画 tick —— 翻牌 / 宽度 / 呼吸 ──────────────────────────────

	private void EnsureCompactAnimTimer()
	{
		// The timer is created once, and its Tick handler is attached only at creation so repeated
		// starts never add it twice; 16 ms gives about 60 frames per second.
		if (_compactAnimTimer == null)
		{
			_compactAnimTimer = new System.Windows.Forms.Timer { Interval = 16 };
			_compactAnimTimer.Tick += (_, _) => CompactAnimStep();
		}
		if (!_compactAnimTimer.Enabled) _compactAnimTimer.Start();
	}

	private void StopCompactAnims()
	{
		_rollActive = false; _widthAnimActive = false; _breathActive = false;
		// The timer is stopped but kept for reuse; CompactClockDispose releases it.
		_compactAnimTimer?.Stop();
	}

	private void CompactAnimStep()
	{
		// If the window is no longer the home pill, for example after expanding, every animation
		// ends at once.
		if (!IsCompactHomePill) { StopCompactAnims(); return; }
		long now = Environment.TickCount64;
		// The roll lasts 280 ms, the width change 260 ms and the breath 1800 ms; each flag clears
		// on its own.
		if (_rollActive && now - _rollStart >= 280) _rollActive = false;
		if (_widthAnimActive)
		{
			if (now - _widthAnimStart >= 260) FinishCompactWidthAnim();
			else
			{
				float t = (now - _widthAnimStart) / 260f;
				// Cubic ease-out: t = 0.5 gives 1 - 0.125 = 0.875, so most of the change happens
				// early.
				float eased = 1 - (1 - t) * (1 - t) * (1 - t);
				// Example: from 180 to 220 at t = 0.5 the width is 180 + 40 * 0.875 = 215.
				int nw = (int)Math.Round(_widthAnimFrom + (_widthAnimTo - _widthAnimFrom) * eased);
				SetCompactWidthAround(_widthAnimCenter, nw);
			}
		}
		if (_breathActive && now - _breathStart >= 1800) _breathActive = false;

		bool anyActive = _rollActive || _widthAnimActive || _breathActive;
		Render();
		// The last frame is drawn with every flag clear, then the timer stops and the clock tick
		// returns to its minute-aligned interval.
		if (!anyActive) { _compactAnimTimer?.Stop(); RefreshCompactTimerInterval(); }
	}

	/// <summary>
	/// Calling this again while a roll is running restarts it from the given string and the current
	/// time.
	/// </summary>
	private void StartCompactRoll(string fromHm) { _rollFrom = fromHm; _rollStart = Environment.TickCount64; _rollActive = true; EnsureCompactAnimTimer(); }

	private void StartCompactBreath() { _breathStart = Environment.TickCount64; _breathActive = true; EnsureCompactAnimTimer(); }

	/// <summary>以药丸原宽度的中线为轴心动宽</summary>
	private void StartCompactWidthAnim(int target)
	{
		_widthAnimFrom = Config.Width;
		_widthAnimTo = target;
		// The centre, in physical pixels, is fixed for the whole animation, so the rounding on
		// each step does not make the pill drift.
		_widthAnimCenter = Config.X + PW / 2.0;
		_widthAnimStart = Environment.TickCount64;
		_widthAnimActive = true;
		EnsureCompactAnimTimer();
	}

	private void SetCompactWidthAround(double centerX, int width)
	{
		// The screen is looked up from the centre on each step, and the clamp keeps every frame
		// inside that working area.
		Rectangle work = Screen.FromPoint(new Point((int)centerX, Config.Y + P(42) / 2)).WorkingArea;
		Config.Width = width;
		int newW = P(width);
		int newX = (int)Math.Round(centerX - newW / 2.0);
		Config.X = Math.Clamp(newX, work.Left, Math.Max(work.Left, work.Right - newW));
	}

	/// <summary>立即完成进行中的宽度动画并保存药丸位置；没有动画时返回 false</summary>
	private bool FinishCompactWidthAnim()
	{
		if (!_widthAnimActive) return false;
		_widthAnimActive = false;
		// Jumps straight to the target width around the same centre, then saves the final position
		// like ApplyCompactWidthNow.
		SetCompactWidthAround(_widthAnimCenter, _widthAnimTo);
		Config.HomeCollapsedX = Config.X; Config.HomeCollapsedY = Config.Y;
		ApplyHomeDockZOrder(42);
		_onStateChanged();
		return true;
	}

	/// <summary>无翻牌时整串绘制；翻牌时逐字绘制，变化的字旧字上移淡出、新字下落淡入</summary>
	private void DrawCompactTime(Graphics g, CompactClockModel m, Font font, Color primary, float x, float top, int w)
	{
		if (!_rollActive)
		{
			using var pb = new SolidBrush(primary);
			DrawCompactTextAt(g, m.Hm, font, pb, x, top);
			return;
		}
		// t is clamped, so frames drawn after 280 ms show the finished state.
		float t = Math.Clamp((Environment.TickCount64 - _rollStart) / 280f, 0f, 1f);
		float ease = 1 - (1 - t) * (1 - t) * (1 - t);
		var st = g.Save();
		// The clip is inset by one pixel inside the 42-tall pill, so sliding glyphs stay inside
		// the capsule.
		g.SetClip(new Rectangle(1, 1, w - 2, 40));    // 不越出药丸胶囊
		string hh = m.Hm;
		for (int i = 0; i < hh.Length; i++)
		{
			// Each character's x is the measured width of the prefix before it, so the characters
			// line up with the whole-string draw used when no roll is running.
			float cx = x + MeasureCompactText(g, hh.Substring(0, i), font);
			char ch = hh[i];
			// Characters that match the old string are drawn still; in "09:59" to "10:00" the
			// colon does not move.
			if (i < _rollFrom.Length && _rollFrom[i] == ch)
			{
				using var pb = new SolidBrush(primary);
				DrawCompactTextAt(g, ch.ToString(), font, pb, cx, top);
			}
			else
			{
				// If the new string is longer than the old one, the extra characters only fade in,
				// since there is no old glyph to move out.
				if (i < _rollFrom.Length)
				{
					// The old glyph's alpha falls from 255 to 0 while it rises up to 8 px; the new
					// glyph's alpha rises from 0 to 255 as it drops from 8 px below into place.
					using var ob = new SolidBrush(Color.FromArgb((int)Math.Round(255 * (1 - ease)), primary));
					DrawCompactTextAt(g, _rollFrom[i].ToString(), font, ob, cx, top - 8f * ease);
				}
				using var nb = new SolidBrush(Color.FromArgb((int)Math.Round(255 * ease), primary));
				DrawCompactTextAt(g, ch.ToString(), font, nb, cx, top + 8f * (1 - ease));
			}
		}
		g.Restore(st);
	}

	// ── 药丸位时钟的动画（以上）───────────────────────────────────────────────────

	private void CompactClockDispose()
	{
		// Releases the animation timer and the cached pill background; the null assignments make a
		// second call do nothing.
		_compactAnimTimer?.Stop(); _compactAnimTimer?.Dispose(); _compactAnimTimer = null;
		_compactBg?.Dispose(); _compactBg = null;
	}

	private void ShowCompactClockMenu(int screenX, int screenY)
	{
		// Toggling seconds clears _compactKey so the next tick rebuilds the pill, and it
		// recomputes the interval so seconds start ticking, or minute sleep resumes, at once.
		var items = new List<GeniusMenuItem>
		{
			new("展开主页", "chevron-down", () => ToggleCollapse()),
			new("显示秒", "clock", () => { Config.CompactClockSeconds = !Config.CompactClockSeconds; _compactKey = ""; RefreshCompactTimerInterval(); Render(); _onStateChanged(); }) { Checked = Config.CompactClockSeconds },
			GeniusMenuItem.Separator(),
			new("桌面菜单…", "grid", () => GeniusMenus.ShowDesktopMenu(screenX, screenY)),
		};
		GeniusMenuWindow.ShowAt(null, items, screenX, screenY);
	}
	#region Dock Preview

	public void SetDockPreview(bool active, string? hint = null)
	{
		// Redraws only when the active flag or the hint actually changes.
		if (_isDockPreviewActive != active || _dockPreviewHint != hint)
		{
			_isDockPreviewActive = active;
			_dockPreviewHint = hint;
			Render();
		}
	}
	#endregion

	private int GetBoxItemPage(string boxId)
	{
		// A box with no stored page reads as page 0.
		return _boxItemPageIndices.TryGetValue(boxId, out var p) ? p : 0;
	}

	private void SetBoxItemPage(string boxId, int page)
	{
		// Negative pages are stored as 0; no upper bound is applied here.
		_boxItemPageIndices[boxId] = Math.Max(0, page);
	}

	public nint Hwnd { get; private set; }

	public TileConfig Config { get; }

	public Rectangle Bounds
	{
		get
		{
			// 贴边隐藏时返回屏幕边缘实际露出的把手矩形
			if (Config.EdgeHidden) return GetEdgeHandleRect();
			// A collapsed window is always 42 logical units tall, whatever Config.Height holds.
			return new Rectangle(Config.X, Config.Y, PW, P(Config.IsCollapsed ? 42 : Config.Height));
		}
	}

	public FolderPortal? Portal => _portal;

	public int DropRegistrationResult { get; private set; }
	/// <summary>
	/// RegisterDragDrop returns an HRESULT, so any non-negative value counts as success.
	/// </summary>
	public bool DropRegistrationSucceeded => DropRegistrationResult >= 0;

	/// <summary>只有集合类型且分类多于一个时显示分类栏</summary>
	private bool HasCategoryBar => Config.Type == TileType.Collection && Config.ShowCategoryBar && Config.GetEffectiveCategories().Count > 1;
	private bool HasPortalToolbar => Config.Type == TileType.FolderPortal;
	private bool HasTodoToolbar => Config.Type == TileType.TodoBox;
	private bool IsTodoHome => Config.ActiveTodoTag == "主页";
	/// <summary>
	/// Any of the three tag spellings selects the anniversary countdown page.
	/// </summary>
	private bool IsAnniversarySection => Config.ActiveTodoTag is "⏳ 倒数纪念" or "⏳ 倒数" or "倒数";

	/// <summary>最近一次 tick 算出、药丸位时钟实际画在窗口里的值（空 = 还没画出来）</summary>
	private string _compactKey = "";

	/// <summary>Whether the compact clock pill is drawn in dark tone.</summary>
	private bool _compactIsDark = true;

	/// <summary>Cache key for the background behind the compact clock pill (changes when the pill size changes).</summary>
	private string _compactBgKey = "";

	// ── 药丸位时钟的动画 ──────────────────────────────

	/// <summary>翻牌的旧串（动画期间才有值）</summary>
	private string _rollFrom = "";

	/// <summary>上一次 tick 的 HH:mm（用于翻牌动画）</summary>
	private string _compactLastHm = "";

	private Color _borderGlowColor = Color.FromArgb(60, 255, 255, 255);
	/// <summary>同一点的重复 WM_MOUSEMOVE 不重绘</summary>
	private Point _lastHoverPoint = new(-1, -1);
	/// <summary>
	/// int.MinValue never matches a real target, so the first hover always counts as a change.
	/// </summary>
	private int _lastHoverTarget = int.MinValue;
	/// <summary>
	/// -1 means no item is selected.
	/// </summary>
	private int _selectedItemIndex = -1;
	private readonly HashSet<int> _selectedIndices = new();
	private int _anchorIndex = -1;
	private HashSet<int> _preRubberBandSelected = new();
	private int _dragCategoryIndex = -1;
	private int _dragItemIndex = -1;
	/// <summary>多选按下一个已选中的项时，延迟到松开处理(松开无拖动则清空其余)</summary>
	private int _collapseSelectionOnUp = -1;
	/// <summary>拖拽路径缓存所对应的项索引</summary>
	private int _dragPathsCacheIdx = -1;
	private int _lastClickedIndex = -1;
	private readonly HashSet<int> _portalSelectedIndices = new();
	private int _portalAnchorIndex = -1;
	private int _portalLastClickedIndex = -1;
	private readonly List<(Rectangle Rect, string Path)> _portalBreadcrumbRects = new();
	private readonly List<(Rectangle Rect, string Tag)> _todoNavRects = new();
	private readonly List<(Rectangle Bounds, string Action)> _todoHomeActionRects = new();
	/// <summary>自定义画面底部两联 tab 的当前选中（程序 / 实体文件夹）</summary>
	private string _bottomActiveTab = "程序";
	private readonly List<(Rectangle Rect, string PinboardId)> _workspaceBoxCardRects = new();
	/// <summary>底部「实体文件夹」页当前分页的总页数（> 1 才有翻页圆点）</summary>
	private int _bottomCollectionPageCount = 1;
	/// <summary>主页盒子小方格的翻页圆点命中区</summary>
	private readonly List<Rectangle> _homeBoxPageDotRects = new();
	private int _homeBoxPageCount = 1;
	/// <summary>主页盒子区「点了哪个」（= 工作集合）。「」空 = 全部显示</summary>
	private string _homeSelectedBoxId = "";
	/// <summary>主页盒子区的类型筛选（全部 / 网址 / 文件 / 应用程序 / 媒体 / 代码）</summary>
	private string _homeWorkspaceCategory = "全部";

	/// <summary>每个工作集合各自的翻页状态，只保存在内存里</summary>
	private readonly Dictionary<string, int> _boxItemPageIndices = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>主页盒子区左右两格各自摆的集合 id 与页数</summary>
	private string _boxCard0Id = "";
	private int _boxCard0PageCount = 1;
	private string _boxCard1Id = "";
	private int _boxCard1PageCount = 1;
	/// <summary>主页的圆点分页命中区</summary>
	private readonly List<Rectangle> _homePageDotRects = new();
	/// <summary>主页项目区当前算出来的总页数（> 1 才有圆点）</summary>
	private int _homeCollectionPageCount = 1;
	/// <summary>主页面板当前的分类 tab（默认 all）</summary>
	private string _homeWorkspaceSection = "all";
	private readonly List<(Rectangle Rect, string Tag)> _todoTagRects = new();
	private readonly List<(Rectangle ContentRect, Rectangle CheckRect, Rectangle ActionRect, Rectangle PinRect, Rectangle DragRect, TileCustomItem Item)> _todoItemRects = new();
	private readonly List<(Rectangle Rect, TileCustomItem Item)> _todoListTitleRects = new();
	/// <summary>清单项详情按钮的命中区</summary>
	private readonly List<(Rectangle Rect, TileCustomItem Item)> _todoListDetailRects = new();
	private readonly List<(Rectangle Rect, TileCustomItem Item)> _todoListPinRects = new();
	private readonly List<(Rectangle BodyRect, Rectangle DelRect, TileCustomItem Item)> _todoStickyNoteRects = new();
	private readonly List<(Rectangle Rect, Rectangle CheckRect, Rectangle DelRect, TodoStepItem Step, TileCustomItem Item)> _todoStepRects = new();
	private readonly List<(Rectangle Rect, TileCustomItem Item)> _todoAddStepRects = new();
	private readonly List<(Rectangle Rect, Rectangle DetailRect, Rectangle RefreshRect, Rectangle DelRect, TileCustomItem Item)> _todoCountdownCardRects = new();
	/// <summary>
	/// A fresh GUID gives every window its own class name, so RegisterClassEx never meets a name
	/// that is already registered.
	/// </summary>
	private readonly string _className = $"ZenithTile_{Guid.NewGuid():N}";
	/// <summary>
	/// A ConcurrentQueue lets drops be added and taken without an explicit lock.
	/// </summary>
	private readonly ConcurrentQueue<string[]> _pendingFileDrops = new();
	/// <summary>
	/// -1 never matches a real minute, so the first dashboard tick always renders.
	/// </summary>
	private int _lastDashboardMinute = -1;
	private string _cachedGlassSkin = "";
	private string _cachedGlassTheme = "";
	private float _ui = 1f;
	private string _windowShapeKey = "";
	private string _inlineTabsKey = "";

	/// <summary>入口群组的总页数</summary>
	private int _geniusGroupPageCount = 1;

	/// <summary>入口群组整块的命中区（圆点分页点在此之外，不算点中这群入口本身）</summary>
	private Rectangle _geniusGroupArea = Rectangle.Empty;

	/// <summary>挪窗口层的参数键（拖动/缩放期间只挪不重算）</summary>
	private string _moveLayerKey = "";

	/// <summary>边缘形状遮罩的缓存键</summary>
	private string _edgeMaskKey = "";

	/// <summary>最近投放到文件夹的路径 → 时刻（Environment.TickCount64）</summary>
	private readonly Dictionary<string, long> _recentPortalDrops = new(StringComparer.OrdinalIgnoreCase);

	#region Constructor
	public TileWindow(TileConfig config, Func<IEnumerable<Rectangle>> getEdgePositions, Action saveCurrentConfig, Action refreshExtSites, Action<TileWindow> setInteractive, nint workerWHwnd)
	{
		_promoUi = PromoCtor; PromoCtor = false;
		Config = config;
		_getSiblingBounds = getEdgePositions;
		_onStateChanged = saveCurrentConfig;
		_onNewTileRequested = refreshExtSites;
		_onDeleteRequested = setInteractive;

		if (Config.Type == TileType.FolderPortal)
		{
			// A blank folder path falls back to the user's desktop folder.
			string portalPath = string.IsNullOrWhiteSpace(Config.FolderPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : Config.FolderPath;
			_portal = new FolderPortal(portalPath);
			_portal.SetSort(Config.SortBy);
			_portal.OnContentChanged += () =>
			{
				nint h = Hwnd;
				// Until the native window exists, change events are dropped, since there is no
				// handle to post to.
				if (h == IntPtr.Zero) return;                  // 窗口尚未创建时忽略
				// 已有一条 WM_PORTAL_CHANGED 在途时不再重复投递
				if (Interlocked.CompareExchange(ref _portalRefreshPosted, 1, 0) == 0)
					Win32.PostMessage(h, WM_PORTAL_CHANGED, IntPtr.Zero, IntPtr.Zero);
			};
		}

		// The delegate is kept in a field and added to _delegateKeepAlive under its lock, so the
		// garbage collector cannot collect it while the native window still calls it.
		_wndProcDelegate = CustomWndProc;

		lock (_delegateKeepAlive)
		{
			_delegateKeepAlive.Add(_wndProcDelegate);
		}

		// 倒数 tick 器：收起时刷新药丸时钟，主页 / 倒数纪念页每次刷新，其余页面按分钟刷新
		if (Config.Type == TileType.TodoBox)
		{
			_liveCountdownTimer = new System.Windows.Forms.Timer { Interval = 1000 };
			_liveCountdownTimer.Tick += (_, _) =>
			{
				// Skips the tick while no window exists or the window has been hidden with Hide.
				if (Hwnd == IntPtr.Zero || _geniusHidden) return;
				// 收起时只刷新药丸
				if (Config.IsCollapsed)
				{
					// While collapsed, only the home pill takes the clock path; any other
					// collapsed window just redraws.
					if (IsCompactHomePill) CompactClockTick(); else Render();
					return;
				}
				if (IsTodoHome || IsAnniversarySection)
				{
					if (!_isDragging && !_isResizing) Render();
					return;
				}
				// Other pages redraw only when the minute changes, although the timer fires every
				// second.
				int m = DateTime.Now.Minute;
				if (m != _lastDashboardMinute) { _lastDashboardMinute = m; Render(); }
			};
			_liveCountdownTimer.Start();
		}

		CreateNativeWindow(workerWHwnd);
		// Starting up already collapsed as the home pill: expanded size is kept only if none was
		// saved before, and Width is set to the measured clock width.
		if (Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome && Config.IsCollapsed && Config.DockToTaskbarEdge)
		{
			Config.HomeExpandedWidth = Config.HomeExpandedWidth > 0 ? Config.HomeExpandedWidth : Config.Width;
			Config.HomeExpandedHeight = Config.HomeExpandedHeight > 0 ? Config.HomeExpandedHeight : Config.Height;
			Config.Width = MeasureCompactClockWidthNow();
			_compactTargetWidth = Config.Width;
			// A saved pill position, with both coordinates zero or more, is reused and clamped
			// into its screen's working area; otherwise the pill is docked afresh.
			if (Config.HomeCollapsedX >= 0 && Config.HomeCollapsedY >= 0)
			{
				Rectangle work = Screen.FromPoint(new Point(Config.HomeCollapsedX, Config.HomeCollapsedY)).WorkingArea;
				Config.X = Math.Clamp(Config.HomeCollapsedX, work.Left, Math.Max(work.Left, work.Right - PW));
				Config.Y = Math.Clamp(Config.HomeCollapsedY, work.Top, Math.Max(work.Top, work.Bottom - P(42)));
			}
			else DockHomeToTaskbarEdge();
		}
		else if (Config.IsCollapsed && Config.DockToScreenEdge)
		{
			Config.ExpandedWidth = Config.ExpandedWidth > 0 ? Config.ExpandedWidth : Config.Width;
			Config.ExpandedHeight = Config.ExpandedHeight > 0 ? Config.ExpandedHeight : Config.Height;
			// An edge pill is held between 190 and 280 logical units wide.
			Config.Width = Math.Clamp(Config.Width, 190, 280);
			DockCollapsedToNearestEdge();
		}
		ApplyHomeDockZOrder();
		Render();
		// A nested window is created hidden; Show leaves it hidden unless a flyout is active.
		if (!Config.InNest) Win32.ShowWindow(Hwnd, Win32.SW_SHOWNA);
		else Win32.ShowWindow(Hwnd, Win32.SW_HIDE);
	}
	#endregion

	/// <summary>是否已被 Hide() 隐藏</summary>
	public bool IsHiddenByMode => _geniusHidden;

	/// <summary>Hides this window; <see cref="Show"/> brings it back.</summary>
	public void Hide()
	{
		// The flag is set before hiding so the countdown tick stops drawing at once.
		_geniusHidden = true;
		if (Hwnd != IntPtr.Zero) Win32.ShowWindow(Hwnd, Win32.SW_HIDE);
		// 贴边桥随之更新
		UpdateEdgeBridge();
	}

	public void Show()
	{
		_geniusHidden = false;
		// The flag is cleared even when no handle exists yet; the edge bridge is updated either
		// way.
		if (Hwnd != IntPtr.Zero)
		{
			// 嵌套时由外层控制可见性，除非弹出层正在显示
			if (!Config.InNest || _flyoutActive)
			{
				Win32.ShowWindow(Hwnd, Win32.SW_SHOWNA);
				// 重新显示时重新应用背景效果
				ApplyBackgroundEffect();
			}
		}
		UpdateEdgeBridge();
	}

	/// <summary>把展开中的主页重新置于正确的 Z 序</summary>
	public void BringWorkspaceToFront()
	{
		if (Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome && !Config.IsCollapsed)
			ApplyHomeDockZOrder();
	}

	#region Native Window
	private void CreateNativeWindow(nint workerWHwnd)
	{
		// The UI scale is refreshed first because PW and P() set the creation size below.
		RefreshUiScale();

		nint hInstance = Win32.GetModuleHandle(null);
		string className = _className;

		var wndClass = new Win32.WNDCLASSEX
		{
			cbSize = (uint)Marshal.SizeOf<Win32.WNDCLASSEX>(),
			style = Win32.CS_DBLCLKS,
			lpfnWndProc = _wndProcDelegate,
			hInstance = hInstance,
			lpszClassName = className
		};

		// RegisterClassEx returns 0 on failure, and the Win32 error code goes into the exception.
		if (Win32.RegisterClassEx(ref wndClass) == 0)
		{
			int lastError = Marshal.GetLastWin32Error();
			throw new InvalidOperationException($"RegisterClassEx failed with error {lastError}");
		}

		// Tool window keeps it off the taskbar and Alt+Tab, layered allows per-pixel drawing,
		// no-activate stops clicks from taking focus, and accept-files enables WM_DROPFILES.
		int exStyle = Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_ACCEPTFILES | Win32.WS_EX_LAYERED | Win32.WS_EX_NOACTIVATE;
		// Nested windows leave out WS_VISIBLE so they are created hidden.
		int style = Config.InNest ? unchecked((int)Win32.WS_POPUP) : unchecked((int)(Win32.WS_POPUP | Win32.WS_VISIBLE));

		Hwnd = Win32.CreateWindowEx(
			exStyle,
			className,
			Config.Title,
			style,
			Config.X,
			Config.Y,
			PW,
			P(Config.Height),
			IntPtr.Zero,
			IntPtr.Zero,
			hInstance,
			IntPtr.Zero);

		if (Hwnd == IntPtr.Zero)
		{
			int lastError = Marshal.GetLastWin32Error();
			throw new InvalidOperationException($"CreateWindowEx failed with error {lastError}");
		}

		if (workerWHwnd != IntPtr.Zero)
		{
			// GWLP_HWNDPARENT sets the owner window, not a child parent, so the tile stays a
			// top-level popup owned by the given handle.
			Win32.SetWindowLongPtr64(Hwnd, Win32.GWLP_HWNDPARENT, workerWHwnd);
		}

		const int DWMWA_EXCLUDED_FROM_PEEK = 12;
		int excludeFromPeek = 1;
		// Excludes the window from the desktop peek preview, so it stays visible when the desktop
		// is peeked.
		Win32.DwmSetWindowAttribute(Hwnd, DWMWA_EXCLUDED_FROM_PEEK, ref excludeFromPeek, sizeof(int));

		// UIPI：进程提权运行时，来自低权限进程的拖放消息会被系统过滤 ——
		// 显式放行 WM_DROPFILES(0x233)、WM_COPYDATA(0x4A)、WM_COPYGLOBALDATA(0x49)。
		Win32.ChangeWindowMessageFilterEx(Hwnd, Win32.WM_DROPFILES, Win32.MSGFLT_ALLOW, IntPtr.Zero);
		Win32.ChangeWindowMessageFilterEx(Hwnd, Win32.WM_COPYDATA, Win32.MSGFLT_ALLOW, IntPtr.Zero);
		Win32.ChangeWindowMessageFilterEx(Hwnd, Win32.WM_COPYGLOBALDATA, Win32.MSGFLT_ALLOW, IntPtr.Zero);

		// Drops are accepted both as WM_DROPFILES and through an OLE drop target; the OLE
		// registration result is stored and not thrown.
		Win32.DragAcceptFiles(Hwnd, true);

		_dropTarget = new TileDropTarget(this);
		DropRegistrationResult = Win32.RegisterDragDrop(Hwnd, _dropTarget);

		ApplyBackgroundEffect();
	}
	#endregion

	#region Collapse / Expand
	public void ToggleCollapse()
	{
		// 贴边隐藏时点击 = 从边缘显出
		if (Config.EdgeHidden) { ShowFromEdge(); return; }
		if (!Config.IsCollapsed)
		{
			// The home-pill path saves expanded geometry in the Home* fields, then sets Width to
			// the clock width and docks by the taskbar edge.
			if (Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome && Config.DockToTaskbarEdge)
			{
				Config.HomeExpandedX = Config.X;
				Config.HomeExpandedY = Config.Y;
				Config.HomeExpandedWidth = Config.Width;
				Config.HomeExpandedHeight = Config.Height;
				Config.Width = MeasureCompactClockWidthNow();          // 之后 Width 只运载 Compact
				_compactTargetWidth = Config.Width;
				Config.IsCollapsed = true;
				DockHomeToTaskbarEdge();
			}
			else if (Config.DockToScreenEdge)
			{
				// 收起为药丸时宽度夹在药丸范围内
				Config.ExpandedX = Config.X;
				Config.ExpandedY = Config.Y;
				Config.ExpandedWidth = Config.Width;
				Config.ExpandedHeight = Config.Height;
				// The edge pill keeps its expanded geometry in the Expanded* fields and limits the
				// width to 190 to 280.
				Config.Width = Math.Clamp(Config.Width, 190, 280);
				Config.IsCollapsed = true;
				DockCollapsedToNearestEdge();
			}
			else Config.IsCollapsed = true;
		}
		else
		{
			Config.IsCollapsed = false;
			// Expanding the assistant home restores the Home* geometry; every other window
			// restores the Expanded* values.
			if (Config.Type == TileType.TodoBox && Config.HasDesktopAssistantHome) RestoreHomeExpandedGeometry();
			else RestoreExpandedGeometry();
		}
		// Clock state is reset after the geometry changes, so the first tick in the new state
		// applies its width directly.
		CompactClockOnToggled();
		// The z-order is applied using the collapsed height of 42 or the restored full height.
		int toggleHeight = Config.IsCollapsed ? 42 : Config.Height;
		ApplyHomeDockZOrder(toggleHeight);
		ApplyBackgroundEffect();
		_onStateChanged();
		Render();
	}

	private void RestoreExpandedGeometry()
	{
		// Each saved value is applied only if it passes its check; otherwise the current Config
		// value is kept.
		if (Config.ExpandedWidth > 0) Config.Width = Config.ExpandedWidth;
		if (Config.ExpandedHeight > 0) Config.Height = Config.ExpandedHeight;
		if (Config.ExpandedX >= 0) Config.X = Config.ExpandedX;
		if (Config.ExpandedY >= 0) Config.Y = Config.ExpandedY;
	}
	#endregion
}
