using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

public partial class TileWindow : IDisposable
{
	private const uint WM_MOUSEMOVE = 0x0200;

	// 窗口过程委托：原生窗口回调期间必须一直被引用，不能让 GC 收走
	private static readonly List<Win32.WndProc> _delegateKeepAlive = new();

	// ── 图标 / 文字缓存（进程内共享，位图不释放）──
	private static readonly Dictionary<string, Bitmap> _scaledIconCache = new(StringComparer.OrdinalIgnoreCase);
	private static readonly Dictionary<string, string> _truncatedTitleCache = new();
	private static readonly Dictionary<string, Image> _modernIconCache = new();
	private static readonly Dictionary<(int, bool, bool), Font> CompactFontCache = new();
	/// <summary>
	/// Unlike the static caches above, this one belongs to a single window.
	/// </summary>
	private readonly Dictionary<string, Bitmap> _nestIconCache = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>有图标 / 缩略图还在后台提取的窗口，提取完统一重画一次。</summary>
	private static readonly HashSet<TileWindow> _iconWaiters = new();

	/// <summary>
	/// Sunday comes first, matching the numbering of DayOfWeek.
	/// </summary>
	private static readonly string[] CompactWeekdays = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

	/// <summary>边缘滑入 / 滑出动画进行中。</summary>
	internal bool IsEdgeAnimating => _edgeAnimating;

	// ── 映射文件夹排序 ──

	/// <summary>当前排序键（name_asc / time_desc / time_asc / size_desc / type …）。</summary>
	public string PortalSortKey => _portal?.SortKey ?? Config.SortBy;

	/// <summary>
	/// Saves the key to the config and applies it to the open folder; scroll and selection are
	/// reset because the selected indices refer to the old order.
	/// </summary>
	public void SetPortalSort(string key)
	{
		Config.SortBy = key;
		_portal?.SetSort(key);
		_portalScrollOffset = 0;
		_portalSelectedIndices.Clear();
		_onStateChanged();
		Render();
	}

	private void ShowPortalSortMenu(Rectangle button)
	{
		Point pt = LogicalToScreen(button.X, button.Bottom + 4);
		string cur = PortalSortKey;
		// Checks the entry whose key was active when the menu opened.
		GeniusMenuItem Item(string text, string key) => new(text, "", () => SetPortalSort(key)) { Checked = cur == key };
		GeniusMenuWindow.ShowAt("排序方式", new List<GeniusMenuItem>
		{
			Item("按名称", "name_asc"), Item("最新的在前", "time_desc"), Item("最早的在前", "time_asc"),
			Item("大文件在前", "size_desc"), Item("按类型", "type"),
		}, pt.X, pt.Y);
	}

	/// <summary>映射文件夹的悬停命中：工具栏按钮 11xx、路径段 12xx、空状态按钮 13xx、条目 4000+序号。</summary>
	private int GetPortalHoverTarget(int clientX, int clientY)
	{
		var p = new Point(clientX, clientY);
		if (_btnPortalBackRect.Contains(p)) return 1100;
		if (_btnPortalExplorerRect.Contains(p)) return 1101;
		if (_btnPortalSortRect.Contains(p)) return 1102;
		for (int i = 0; i < _portalBreadcrumbRects.Count; i++)
			if (_portalBreadcrumbRects[i].Rect.Contains(p)) return 1200 + i;
		if (_portalStateActionRect.Contains(p)) return 1300;
		if (_portalStateAction2Rect.Contains(p)) return 1301;
		// Uses the cached item count, or 0 when nothing is cached yet.
		int idx = GetPortalItemIndexAt(clientX, clientY, _portal?.PeekCachedItems()?.Count ?? 0);
		return idx >= 0 ? 4000 + idx : -1;
	}

	// ── 「收进猫窝」按钮：悬停在桌面上的盒子时出现在标题栏右侧 ──

	private bool ShowsStowButton => IsNestStowMode && Config.Type != TileType.TodoBox
		&& !Config.InNest && !Config.IsCollapsed && !Config.EdgeHidden;

	public Rectangle StowButtonRect()
	{
		Rectangle more = BoxMoreButtonRect();
		// 28 px wide, ending 6 px left of the more button, with the same top and height.
		return new Rectangle(more.X - 34, more.Y, 28, more.Height);
	}

	private void DrawStowButton(Graphics g)
	{
		// Drawn only while the pointer is inside the box.
		if (!ShowsStowButton || !new Rectangle(0, 0, Config.Width, Config.Height).Contains(_lastHoverPoint)) return;
		Rectangle rect = StowButtonRect();
		bool hover = rect.Contains(_lastHoverPoint);
		using (var path = ZenithGlassRenderer.CreateRoundedPath(rect, 8))
		using (var fill = new SolidBrush(hover ? Color.FromArgb(80, 255, 255, 255) : Color.FromArgb(40, 255, 255, 255)))
		using (var pen = new Pen(Color.FromArgb(hover ? 140 : 90, 255, 255, 255), 1f))
		{
			g.FillPath(fill, path);
			g.DrawPath(pen, path);
		}
		GeniusIcons.Draw(g, "box", new RectangleF(rect.X + 8, rect.Y + 5, 12, 12), Color.White, 1.6f);
	}

	/// <summary>点在「收进猫窝」上：盒子收进猫窝（带收纳动效）。</summary>
	public bool TryHandleStowClick(Point client)
	{
		if (!ShowsStowButton || !StowButtonRect().Contains(client)) return false;
		MoveToNest(true);
		return true;
	}

	// ── 绘制小件 ──

	/// <summary>图标还在后台提取时的占位：一块半透明圆角方片。</summary>
	private static void DrawIconPlaceholder(Graphics g, Rectangle rect)
	{
		var r = Rectangle.Inflate(rect, -6, -6);
		using var path = ZenithGlassRenderer.CreateRoundedPath(r, 9);
		using var fill = new SolidBrush(Color.FromArgb(46, 255, 255, 255));
		using var pen = new Pen(Color.FromArgb(60, 255, 255, 255), 1f);
		g.FillPath(fill, path);
		g.DrawPath(pen, path);
	}

	/// <summary>按不透明度画图（久未使用的条目淡显）。</summary>
	private static void DrawImageFaded(Graphics g, Bitmap image, Rectangle rect, float opacity)
	{
		// Matrix33 scales alpha, so an opacity of 0.5 halves every pixel's alpha.
		var cm = new ColorMatrix { Matrix33 = opacity };
		using var ia = new ImageAttributes();
		ia.SetColorMatrix(cm);
		g.DrawImage(image, rect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, ia);
	}

	/// <summary>丢掉拖动 / 缩放期间用的移动层。</summary>
	private void DropMoveLayer()
	{
		_moveLayer?.Dispose();
		_moveLayer = null;
		_moveSurface?.Dispose();
		_moveSurface = null;
		_moveLayerKey = "";
		_edgeMask = null;
	}

	/// <summary>图标提取全部完成后，把登记等待的窗口各重画一次。</summary>
	private static void RefreshWaitingTiles()
	{
		// Returns early while either extractor still has work, leaving the timer running.
		if (SystemIconExtractor.HasPending || ThumbnailCacheService.HasPending) return;
		_iconRefreshTimer?.Stop();
		// Iterates over a copy and clears the set first, so windows can register again during
		// Render.
		var tiles = _iconWaiters.ToList();
		_iconWaiters.Clear();
		foreach (var t in tiles)
		{
			// Skips windows whose native window is gone or that no longer wait for icons.
			if (t.Hwnd == IntPtr.Zero || !t._iconsPending) continue;
			t._iconsPending = false;
			t.Render();
		}
	}

	// ── 旧版仪表盘的调用形状（标题字体 + 正文字体 + 小字 + 一个右对齐格式）──

	private void DrawWorkspaceCustomBoxCard(Graphics g, Rectangle rect, Color accent, Font titleFont, Font bodyFont, Font smallFont,
		StringFormat right, TileConfig box, IReadOnlyList<TileConfig> allCustomBoxes, int pageIndex, Point hoverPoint,
		List<(Rectangle Rect, string Action)> actionRects)
	{
		// Builds the left and center formats the other overload takes and disposes them after the
		// call.
		using var left = GeniusDraw.Left(true);
		using var center = GeniusDraw.Center();
		DrawWorkspaceCustomBoxCard(g, rect, accent, bodyFont, smallFont, left, center, box, allCustomBoxes, pageIndex, hoverPoint, actionRects);
	}

	private void DrawWorkspaceWorkCard(Graphics g, Rectangle rect, Color accent, Font titleFont, Font bodyFont, Font smallFont,
		StringFormat right, Font glyphFont, int activePage, List<TileCustomItem> allItems, Point hoverPoint,
		List<(Rectangle Rect, string Action)> actionRects)
	{
		using var left = GeniusDraw.Left(true);
		using var center = GeniusDraw.Center();
		DrawWorkspaceWorkCard(g, rect, accent, bodyFont, smallFont, left, center, right, activePage, allItems, hoverPoint, actionRects);
	}

	private static void DrawWorkspaceFeatureCard(Graphics g, Rectangle rect, Color accent, Font titleFont, Font bodyFont,
		Font smallFont, StringFormat right, string currentTab, Point hoverPoint, List<(Rectangle rect, string action)> actionRects)
	{
		using var left = GeniusDraw.Left(true);
		using var center = GeniusDraw.Center();
		DrawWorkspaceFeatureCard(g, rect, accent, bodyFont, smallFont, left, center, currentTab, hoverPoint, actionRects);
	}

	private void DrawWorkspaceBottomOrganizedBox(Graphics g, Rectangle rect, Color accent, Font sectionFont, Font bodyFont,
		Font smallFont, StringFormat right, Font glyphFont, string activeTab, IReadOnlyList<string> tabs,
		IReadOnlyList<TileCustomItem> items, Point hoverPoint, List<(Rectangle rect, string action)> actionRects)
	{
		using var left = GeniusDraw.Left(true);
		using var center = GeniusDraw.Center();
		DrawWorkspaceBottomOrganizedBox(g, rect, accent, sectionFont, bodyFont, smallFont, left, center, right, activeTab, tabs, items, hoverPoint, actionRects);
	}

	private static void DrawWorkspaceMetric(Graphics g, Rectangle card, int y, string label, string value, Color ink, Color muted, StringFormat left, Font font)
	{
		using var right = GeniusDraw.Right();
		DrawWorkspaceMetric(g, card, y, label, value, ink, muted, left, right);
	}

	// ── 调试与宣传图 ──

	/// <summary>模拟鼠标停在 / 离开盒子标题栏。</summary>
	internal void DebugSetHover(bool on)
	{
		// y 21 is half of the 42 px title bar; int.MinValue makes the next hover test count as a
		// change.
		_lastHoverPoint = on ? new Point(Config.Width / 2, 21) : new Point(-1, -1);
		_lastHoverTarget = int.MinValue;
		Render();
	}

	/// <summary>盒子窗口自己的画面（PrintWindow，取不到时按当前状态离屏重画）。</summary>
	internal Bitmap DebugCaptureSelf() => CaptureTileForStow() ?? RenderToBitmap();

	internal void SaveDebugFullSnapshot(string path)
	{
		using var bmp = RenderToBitmap();
		bmp.Save(path, ImageFormat.Png);
	}

	/// <summary>贴边隐藏时屏幕边上那只把手的截图。</summary>
	internal void DebugEdgeHandleShot(string path)
	{
		Rectangle r = GetEdgeHandleRect();
		// At least 1x1, since Bitmap rejects a zero width or height.
		using var bmp = new Bitmap(Math.Max(1, r.Width), Math.Max(1, r.Height), PixelFormat.Format32bppArgb);
		using (var g = Graphics.FromImage(bmp))
		{
			IntPtr hdc = g.GetHdc();
			// Flag 0x2 asks PrintWindow to render the full window content.
			try { PrintWindow(Hwnd, hdc, 0x2); }
			finally { g.ReleaseHdc(hdc); }
		}
		bmp.Save(path, ImageFormat.Png);
	}

	/// <summary>绘制耗时：整窗 Render 与离屏渲染各取 5 次平均。</summary>
	internal string DebugPerfBench()
	{
		var sw = Stopwatch.StartNew();
		for (int i = 0; i < 5; i++) Render();
		double render = sw.Elapsed.TotalMilliseconds / 5;
		sw.Restart();
		// Each offscreen bitmap is disposed at once so the timing loop doesn't pile up images.
		for (int i = 0; i < 5; i++) RenderToBitmap().Dispose();
		double offscreen = sw.Elapsed.TotalMilliseconds / 5;
		return $"{GeniusMenus.CleanTitle(Config.Title)} [{Config.Type} {Config.Width}x{Config.Height} 条目 {Config.Items.Count}]: Render {render:0.0} ms，离屏 {offscreen:0.0} ms";
	}

	/// <summary>走一遍真实的拖动链路（按下标题栏 → 移动 → 松开），截图并报告落点，最后放回原位。</summary>
	internal string DebugDragTest(string shotPath)
	{
		Point start = new(Config.X, Config.Y);
		// Presses 12 px down at the middle, inside the title bar, so OnLeftDown starts a window
		// drag.
		Point grab = LogicalToScreen(Config.Width / 2, 12);
		OnLeftDown(new Point(Config.Width / 2, 12), grab);
		OnMouseMoveAt(ScreenToLogical(grab.X + 60, grab.Y + 40), new Point(grab.X + 60, grab.Y + 40));
		Point moved = new(Config.X, Config.Y);
		using (var bmp = DebugCaptureSelf()) bmp.Save(shotPath, ImageFormat.Png);
		OnLeftUp(ScreenToLogical(grab.X + 60, grab.Y + 40), new Point(grab.X + 60, grab.Y + 40));
		// Passes only if the window followed the cursor by exactly (60, 40).
		bool ok = moved == new Point(start.X + 60, start.Y + 40);
		Config.X = start.X;
		Config.Y = start.Y;
		// Restores the starting position both in the config and on screen.
		Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, 0, 0, Win32.SWP_NOSIZE | Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
		_onStateChanged();
		Render();
		return $"{GeniusMenus.CleanTitle(Config.Title)}: ({start.X},{start.Y}) → ({moved.X},{moved.Y}) {(ok ? "OK" : "FAIL")}";
	}

	/// <summary>宣传图：按名字离屏建一个示例盒子，等图标就绪后取最后一帧。</summary>
	internal static async Task<Bitmap> PromoRenderAsync(string name)
	{
		TileConfig cfg = PromoData.TileConfigFor(name);
		Bitmap? last = null;
		TileWindow tile;
		// The flag is set only around the constructor and cleared in finally even if it throws.
		PromoCtor = true;
		try { tile = new TileWindow(cfg, () => Array.Empty<Rectangle>(), () => { }, () => { }, _ => { }, IntPtr.Zero); }
		finally { PromoCtor = false; }
		try
		{
			// Copies each captured frame and disposes the previous copy, so only the newest is
			// kept.
			tile.PromoCapture = b => { last?.Dispose(); last = new Bitmap(b); };
			for (int i = 0; i < 8; i++)
			{
				using (PromoDemo.Scope()) tile.Render();
				// Waits 500 ms after the first pass and 300 ms after the rest; stops after the
				// third pass once no icons or thumbnails are pending, with at most 8 passes.
				await Task.Delay(i == 0 ? 500 : 300);
				if (i >= 2 && !SystemIconExtractor.HasPending && !ThumbnailCacheService.HasPending) break;
			}
			// One last render after the wait, so the kept frame includes anything that finished
			// loading.
			using (PromoDemo.Scope()) tile.Render();
		}
		finally
		{
			tile.PromoCapture = null;
			tile.Dispose();
		}
		// Throws when no render ever delivered a frame.
		return last ?? throw new InvalidOperationException("tile produced no frame");
	}
}
