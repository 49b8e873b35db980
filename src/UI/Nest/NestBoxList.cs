/*
 * A custom-drawn control that lays box tiles out in a wrapping grid, scrolls them itself, and
 * turns mouse, keyboard and drag-drop input into events for its host window. SetBoxes builds the
 * cell list, filtered by the query, with a trailing "new" cell only when not searching. Relayout
 * gives each cell a content-space position, and OnPaint draws only the cells that meet the
 * viewport, shifted by the scroller offset. Hit testing, selection, hover lift and drop
 * highlighting all hold indexes into the same _cells list, so a rebuild can shift what they point
 * at. A left press becomes an activation on release or, past a small movement threshold, a drag
 * with a floating ghost window; releasing outside the owning form raises BoxDraggedOut.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.UI.Files;
using Timer = System.Windows.Forms.Timer;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 收纳盒列表 —— 收纳容器。
/// 主列表流水排盒子：标题 + N 项 + 新建单元；搜索空时末位「新建」单元，有搜索词时
/// 仅列出标题/内含项匹配的盒子，新建在搜索期隐藏。
/// 有内容：近方形圆角玻璃卡，内部 2×2 mini 图标格（core.js .nest-cell-box）。
/// 空盒：「盒子」线稿图标。
/// 自管滚动（NestTokens.Scroller）+ 滑动条；宽度变化时按列数重排。
/// </summary>
internal sealed class NestBoxList : Control
{
    /// <summary>
    /// Sizes below are in device-independent pixels and always go through S() before use; a cell is
    /// a TileDip square card followed by a label block of LabelGap + NameH + CountGap + CountH.
    /// </summary>
    private const int TileDip = 89;
    private const int TileRadiusDip = 21;
    private const int PreviewDip = 34;
    private const int PreviewGapDip = 5;
    private const int PreviewPadDip = 8;
    private const int PreviewRadiusDip = 8;
    private const int LabelGapDip = 8;
    private const int NameHDip = 17;
    private const int CountGapDip = 2;
    private const int CountHDip = 14;
    /// <summary>
    /// RowGapDip is both the vertical spacing between rows and the minimum horizontal gap used when
    /// counting columns.
    /// </summary>
    private const int RowGapDip = 21;
    private const int FadeDip = 21;
    private const int BarWDip = 3;
    private const int BarInsetDip = 3;
    private const int WheelStepDip = 102;
    /// <summary>
    /// How long a drag must stay over one tile before OnDwellElapsed opens that tile.
    /// </summary>
    private const int DwellMs = 500;

    /// <summary>
    /// Shared by the label lines and the empty-state text: one centered line, '&amp;' shown
    /// literally, overflow cut with an ellipsis.
    /// </summary>
    private const TextFormatFlags CenterFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
        | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

    /// <summary>
    /// Column count set by Relayout; it never drops below 3, even when the control is too narrow
    /// for three tiles.
    /// </summary>
    private int _cols = 3;

    private int Cols => _cols;

    public event Action<TileWindow>? BoxClicked;

    /// <summary>
    /// The point is in screen coordinates, ready for placing a context menu.
    /// </summary>
    public event Action<TileWindow, System.Drawing.Point>? BoxRightClicked;

    /// <summary>末位「新建」单元被点击</summary>
    public event Action? NewBoxRequested;

    /// <summary>
    /// 悬停的盒子变了；NestWindow 用它驱动包容光晕环（nest.js glowAura()）。
    /// </summary>
    public event Action<TileWindow?>? HoverTileChanged;

    /// <summary>
    /// 盒子拖出主窗口——抛「松手那刻的左上角屏幕点」，撕下者以它托起自己。
    /// </summary>
    public event Action<TileWindow, System.Drawing.Point>? BoxDraggedOut;

    // ---- 拖拽重排 / 跨窗口捕获（core.js initBoxReorder + BoxIPC.attachDropCapture）----

    private int _pressIndex = -1;

    /// <summary>
    /// Client-space point of the left press, used for the drag threshold and to derive _grab.
    /// </summary>
    private System.Drawing.Point _pressPt;

    /// <summary>
    /// True once the pointer has moved past the threshold; it decides whether release activates the
    /// cell or ends a drag.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// Offset of the press point from the tile's top-left corner, so the ghost and a torn-off
    /// window keep the cursor at the same spot on the tile.
    /// </summary>
    private System.Drawing.Point _grab;

    /// <summary>
    /// Top-most window that shows the tile image while dragging; it stays null if building it
    /// failed.
    /// </summary>
    private Form? _ghost;

    // ---- 布局（自绘流水单列，列可变）----

    private readonly List<Cell> _cells = new();

    /// <summary>
    /// The full, unfiltered list from the last SetBoxes call, kept so an async item load can
    /// rebuild with the same inputs.
    /// </summary>
    private List<TileWindow> _boxes = new();

    private string _query = "";

    private readonly NestTokens.Scroller _scroller = new();

    /// <summary>
    /// Content height in pixels (the last row without its trailing gap); it sets the scroll maximum
    /// and the scrollbar size.
    /// </summary>
    private int _contentH;

    public NestBoxList()
    {
        // Double buffering with user paint sends all drawing through OnPaint, and the transparent
        // style lets the parent's backdrop show through.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        UpdateStyles();
        BackColor = Color.Transparent;
        // Needed for the OnDrag* overrides to receive file and box-item drops.
        AllowDrop = true;
        // Scrolling only repaints; cell positions stay in content space, and painting and hit
        // testing subtract the offset.
        _scroller.Changed += () => Invalidate();
        _dwell.Tick += (_, _) => OnDwellElapsed();
        _lift.Tick += (_, _) => LiftTick();
    }

    /// <summary>
    /// Converts DIP to device pixels, and a debug scale override wins over the monitor DPI; at 144
    /// DPI, S(89) = round(89 × 1.5) = 134.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * (NestWindow.DebugUiScale() ?? MonoDpi.Of(this) / 96.0));

    private Font NF(int px, bool bold) => NestTokens.NestFont(px, bold, NestTokens.FontK(this));

    /// <summary>
    /// Counts every box passed in, not just the filtered cells, and excludes the "new" cell.
    /// </summary>
    public int Count => _boxes.Count;

    /// <summary>当前选中的盒子</summary>
    public TileWindow? SelectedTile => _selected >= 0 && _selected < _cells.Count ? _cells[_selected].Tile : null;

    /// <summary>
    /// Returns null for an index out of range and also for the "new" cell.
    /// </summary>
    public TileWindow? TileAt(int index) => index >= 0 && index < _cells.Count ? _cells[index].Tile : null;

    /// <summary>
    /// 盒子在列表客户区内的矩形；不在可视范围内时返回 false。
    /// </summary>
    public bool TryGetTileRect(TileWindow tile, out System.Drawing.Rectangle rect)
    {
        // A linear search by reference; the out rectangle is filled for any matching tile, and the
        // return value only tells whether it overlaps the client area vertically.
        foreach (var c in _cells)
        {
            if (!ReferenceEquals(c.Tile, tile))
            {
                continue;
            }

            var side = S(TileDip);
            var top = c.RowTop - _scroller.Offset;
            rect = new System.Drawing.Rectangle(c.Left, top, side, side);
            return top + side > 0 && top < Height;
        }

        rect = System.Drawing.Rectangle.Empty;
        return false;
    }

    /// <summary>设置全部盒子（按<see cref="NestWindow"/>的排序过）+ 搜索词。</summary>
    public void SetBoxes(IEnumerable<TileWindow> boxes, string query)
    {
        // Copies the sequence so that later rebuilds do not depend on the caller's enumerable.
        _boxes = [.. boxes];
        _query = query ?? "";
        var searching = _query.Length > 0;
        _cells.Clear();
        foreach (var t in _boxes)
        {
            var items = NestItems.Of(t);
            // When items are not cached and the box has a portal, a load starts; its callback
            // re-runs SetBoxes with whatever _boxes and _query hold at that time, and until then
            // Items is null and the label shows "…".
            if (items is null && t.Portal is not null)
            {
                NestItems.LoadAsync(t.Portal, this, () => SetBoxes(_boxes, _query));
            }

            // While searching, a box stays if its title or any loaded item's title matches; a box
            // whose items have not loaded can match by title only.
            if (searching && !NestItems.Contains(t.Config.Title, _query)
                          && (items is null || !items.Any(i => NestItems.Contains(i.Title, _query))))
            {
                continue;
            }

            _cells.Add(new Cell { Tile = t, Items = items });
        }

        if (!searching)
        {
            _cells.Add(new Cell { Tile = null }); // 新建单元恒位末
        }

        // Keeps the index in range after the list shrinks; with no cells this gives -1. The index
        // is kept as a number, not followed to the same tile.
        if (_selected >= _cells.Count)
        {
            _selected = _cells.Count - 1;
        }

        Relayout();
        Invalidate();
    }

    private void Relayout()
    {
        var side = S(TileDip);
        // Counts how many tile-plus-gap widths fit, crediting one extra gap for the last column;
        // at 96 DPI, width 400 gives (400+21)/110 = 3 columns and width 600 gives 621/110 = 5.
        _cols = Math.Max(3, (Width + S(RowGapDip)) / (side + S(RowGapDip)));
        // Spreads the leftover width evenly between columns, so the outer columns touch both
        // edges; at width 400 with 3 columns, gap = (400−267)/2 = 66. A control narrower than
        // three tiles gets gap 0.
        var gap = Cols > 1 ? Math.Max(0, (Width - Cols * side) / (Cols - 1)) : 0;
        var rowH = side + S(LabelGapDip) + S(NameHDip) + S(CountGapDip) + S(CountHDip)
                   + S(RowGapDip);
        for (var i = 0; i < _cells.Count; i++)
        {
            var col = i % Cols;
            var row = i / Cols;
            _cells[i].Left = col * (side + gap);
            _cells[i].RowTop = row * rowH;
        }

        var rows = (_cells.Count + Cols - 1) / Cols;
        // The last row has no gap after it; 4 cells in 3 columns at 96 DPI give rowH 151, 2 rows,
        // and 302 − 21 = 281.
        _contentH = rows == 0 ? 0 : rows * rowH - S(RowGapDip);
        _scroller.SetMax(Math.Max(0, _contentH - Height));
    }

    /// <summary>
    /// One cell's tile plus its labels, without the row gap; hit testing, culling and
    /// ScrollIntoView all use it.
    /// </summary>
    private int CellBlockH => S(TileDip) + S(LabelGapDip) + S(NameHDip) + S(CountGapDip) + S(CountHDip);

    protected override void OnResize(EventArgs e)
    {
        // The column count depends on width and the scroll maximum depends on height, so both are
        // recomputed on every resize.
        base.OnResize(e);
        Relayout();
        Invalidate();
    }

    public void SetFlyout(TileWindow? tile)
    {
    }

    public bool TryGetCardScreenTop(TileWindow tile, out int screenTop)
    {
        screenTop = 0;
        return false;
    }

    public void SelectTile(TileWindow tile)
    {
        // An unknown tile leaves the selection as it is, but the control still repaints.
        var idx = _cells.FindIndex(c => ReferenceEquals(c.Tile, tile));
        if (idx >= 0)
        {
            _selected = idx;
            ScrollIntoView(idx);
        }

        Invalidate();
    }

    public void ScrollIntoView(TileWindow tile)
    {
        var idx = _cells.FindIndex(c => ReferenceEquals(c.Tile, tile));
        if (idx >= 0)
        {
            ScrollIntoView(idx);
        }
    }

    /// <summary>
    /// Scrolls as little as possible: a cell above the viewport is aligned to the top, one whose
    /// label block runs past the bottom is aligned to the bottom, and anything else stays put.
    /// </summary>
    private void ScrollIntoView(int index)
    {
        var c = _cells[index];
        // Starting from the target means repeated calls during an animation build on where the
        // scroll is heading, not on a stale position.
        var off = _scroller.Target; // settle from the motion target, not _scroller.Offset
        var want = off;
        if (c.RowTop < off)
        {
            want = c.RowTop;
        }
        else if (c.RowTop + CellBlockH > off + Height)
        {
            want = c.RowTop + CellBlockH - Height;
        }

        _scroller.ScrollTo(want);
        Invalidate();
    }

    public void MoveSelection(int dx, int dy)
    {
        if (_cells.Count == 0)
        {
            return;
        }

        // dx steps by cells and dy by whole rows of Cols cells, so with Cols = 3, moving right
        // from index 2 lands on 3 in the next row. With no selection, any move selects index 0.
        var next = _selected < 0 ? 0 : _selected + dx + dy * Cols;
        // Clamping stops movement at the first and last cells, and the last cell may be the "new"
        // cell.
        _selected = Math.Clamp(next, 0, _cells.Count - 1);
        ScrollIntoView(_selected);
    }

    public void ActivateSelected()
    {
        if (_selected >= 0 && _selected < _cells.Count)
        {
            Activate(_selected);
        }
    }

    /// <summary>数字键激活第 n 个盒子。</summary>
    public void ActivateNumbered(int n)
    {
        var idx = n - 1;
        // n is 1-based and indexes the visible cells, so while searching it counts only matching
        // boxes; the "new" cell is never activated this way.
        if (idx >= 0 && idx < _boxes.Count && idx < _cells.Count && _cells[idx].Tile is not null)
        {
            Activate(idx);
        }
    }

    /// <summary>滚轮滚动——给<see cref="NestWindow"/>做 overlay 转发用。</summary>
    public void ScrollByWheel(int wheelDelta) => _scroller.Wheel(wheelDelta, S(WheelStepDip));

    /// <summary>
    /// The "new" cell, marked by a null tile, raises NewBoxRequested; any other cell raises
    /// BoxClicked.
    /// </summary>
    private void Activate(int index)
    {
        var tile = _cells[index].Tile;
        if (tile is null)
        {
            NewBoxRequested?.Invoke();
            return;
        }

        BoxClicked?.Invoke(tile);
    }

    // ---- 命中 ----

    private int _hover = -1;

    /// <summary>
    /// Index into _cells, with -1 meaning no selection; it is drawn as the accent outline.
    /// </summary>
    private int _selected = -1;

    /// <summary>跨窗口拖入捕获的高亮格（core.js capture-match）。</summary>
    private int _dropIndex = -1;

    /// <summary>
    /// Restarted each time the drag target changes, so it times how long the drag stays over one
    /// tile.
    /// </summary>
    private readonly Timer _dwell = new() { Interval = DwellMs };

    private int HitIndex(System.Drawing.Point p)
    {
        // Converts the pointer's Y into content space; gaps between cells hit nothing and return
        // -1.
        var cy = p.Y + _scroller.Offset;
        var side = S(TileDip);
        for (var i = 0; i < _cells.Count; i++)
        {
            var c = _cells[i];
            var rect = new System.Drawing.Rectangle(c.Left, c.RowTop, side, CellBlockH);
            if (rect.Contains(p.X, cy))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The cell whose lift is animating; it stays set after the pointer leaves so the lift can ease
    /// back down.
    /// </summary>
    private int _liftIndex = -1;

    /// <summary>
    /// Drives the hover lift animation about every 15 ms until LiftTick stops it.
    /// </summary>
    private readonly Timer _lift = new() { Interval = 15 };

    private void SetHoverIndex(int h)
    {
        _hover = h;
        if (h >= 0)
        {
            _liftIndex = h;
            _liftT = 0f;
        }

        StartLift();
        Invalidate();
        // core.js glowAura（nest.js:380）：悬停变化驱动包容光晕环（离开=undefined 隐藏）
        HoverTileChanged?.Invoke(h >= 0 && h < _cells.Count ? _cells[h].Tile : null);
    }

    /// <summary>自动化钩子：同 MouseMove 悬停路径。</summary>
    internal void DebugSetHover(int index) => SetHoverIndex(index);

    /// <summary>截图校验钩子：直接离屏调用控件绘制路径。</summary>
    public bool WarmDraw()
    {
        // Returns false without drawing when the control has no size or no cells, so the
        // empty-state text is never drawn here.
        if (Width <= 0 || Height <= 0 || _cells.Count == 0)
        {
            return false;
        }

        using var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);
        OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, Width, Height)));
        return true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Only a left press that began on a box tile (set in OnMouseDown) can turn into a drag.
        if (_pressIndex >= 0 && (e.Button & MouseButtons.Left) != 0)
        {
            // The threshold uses Manhattan distance; at 96 DPI, moving 4 right and 3 down gives 7
            // > 6 and starts the drag.
            if (!_dragging && Math.Abs(e.X - _pressPt.X) + Math.Abs(e.Y - _pressPt.Y) > S(6))
            {
                BeginBoxDrag();
            }

            if (_dragging)
            {
                MoveGhost();
                // While dragging, hover tracking is skipped so the hover glow does not follow the
                // ghost.
                return;
            }
        }

        var h = HitIndex(e.Location);
        if (h != _hover)
        {
            SetHoverIndex(h);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1)
        {
            SetHoverIndex(-1);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var idx = HitIndex(e.Location);
        if (idx < 0)
        {
            return;
        }

        // A press with any button on a cell selects it.
        _selected = idx;
        if (e.Button == MouseButtons.Left)
        {
            // The "new" cell acts on press, not release, and cannot be dragged.
            if (_cells[idx].Tile is null)
            {
                Activate(idx);
            }
            else
            {
                _pressIndex = idx;
                _pressPt = e.Location;
                _dragging = false;
                // Capture keeps mouse events coming outside the control, which a drop outside the
                // form needs.
                Capture = true;
            }
        }
        else if (e.Button == MouseButtons.Right && _cells[idx].Tile is { } tile)
        {
            BoxRightClicked?.Invoke(tile, PointToScreen(e.Location));
        }

        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left || _pressIndex < 0)
        {
            return;
        }

        // State is cleared before any event is raised; releasing capture then reaches
        // OnMouseCaptureChanged with _dragging already false, so the ghost is not torn down twice.
        var press = _pressIndex;
        var wasDragging = _dragging;
        _pressIndex = -1;
        _dragging = false;
        Capture = false;
        if (!wasDragging)
        {
            // A click counts only when released over the same cell; the count check guards against
            // the list having shrunk during the press.
            if (HitIndex(e.Location) == press && press < _cells.Count)
            {
                Activate(press);
            }

            return;
        }

        // 拖拽松手：松在主窗口外 = 撕下
        EndGhost();
        var tile = press < _cells.Count ? _cells[press].Tile : null;
        var form = FindForm();
        var pos = Cursor.Position;
        // Release outside the form's screen bounds tears the box off; a release inside the form
        // only removes the ghost.
        if (tile is not null && form is not null && !form.Bounds.Contains(pos))
        {
            // The reported top-left keeps the grab offset, capped at 60 × 18 DIP; a grab at (80,
            // 10) with the cursor at (500, 300) at 96 DPI gives (440, 290).
            BoxDraggedOut?.Invoke(tile, new System.Drawing.Point(
                pos.X - Math.Min(_grab.X, S(60)), pos.Y - Math.Min(_grab.Y, S(18))));
        }

        Invalidate();
    }

    protected override void OnMouseCaptureChanged(EventArgs e)
    {
        base.OnMouseCaptureChanged(e);
        // Losing capture by some other means during a drag cancels it without raising
        // BoxDraggedOut.
        if (!Capture && _dragging)
        {
            _dragging = false;
            _pressIndex = -1;
            EndGhost();
            Invalidate();
        }
    }

    private void BeginBoxDrag()
    {
        _dragging = true;
        var c = _cells[_pressIndex];
        var side = S(TileDip);
        // The pressed tile in client coordinates, scroll offset already applied.
        var rect = new System.Drawing.Rectangle(c.Left, c.RowTop - _scroller.Offset, side, side);
        _grab = new System.Drawing.Point(_pressPt.X - rect.X, _pressPt.Y - rect.Y);
        try
        {
            // Renders the whole control and copies the tile region, so the ghost shows the tile
            // with its hover and selection look at that moment.
            using var full = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            DrawToBitmap(full, new System.Drawing.Rectangle(0, 0, Width, Height));
            var key = Color.FromArgb(255, 1, 254, 1); // 绿幕，透明区露出桌面
            // Ownership of this bitmap passes to the ghost form, which disposes it.
            var bmp = new Bitmap(side, side);
            using (var g = Graphics.FromImage(bmp))
            {
                // Filling with the key color first makes everything outside the rounded clip
                // transparent through the form's TransparencyKey.
                g.Clear(key);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = new GraphicsPath();
                var d = S(TileRadiusDip) * 2;
                // Four quarter arcs, clockwise from the top-left, form a rounded square with the
                // card's corner radius.
                path.AddArc(0, 0, d, d, 180f, 90f);
                path.AddArc(side - d, 0, d, d, 270f, 90f);
                path.AddArc(side - d, side - d, d, d, 0f, 90f);
                path.AddArc(0, side - d, d, d, 90f, 90f);
                path.CloseFigure();
                g.SetClip(path);
                g.DrawImage(full, new System.Drawing.Rectangle(0, 0, side, side), rect, GraphicsUnit.Pixel);
            }

            _ghost = new DragGhostForm(bmp, key);
            MoveGhost();
            _ghost.Show();
        }
        catch
        {
            // If building the ghost fails, the drag goes on without one; MoveGhost and EndGhost
            // handle a null ghost.
            _ghost = null;
        }

        NestLog($"box drag start {c.Tile?.Config.Title}");
    }

    private void MoveGhost()
    {
        if (_ghost is null || _ghost.IsDisposed)
        {
            return;
        }

        var cur = Cursor.Position;
        // Keeps the same point of the tile under the cursor.
        _ghost.Location = new System.Drawing.Point(cur.X - _grab.X, cur.Y - _grab.Y);
    }

    private void EndGhost()
    {
        // Close or Dispose errors are ignored, and the field is cleared either way.
        try
        {
            _ghost?.Close();
            _ghost?.Dispose();
        }
        catch
        {
        }

        _ghost = null;
    }

    private static void NestLog(string s)
    {
        try
        {
            // Logging failures are swallowed so they cannot break input handling.
            VelteRix.Prototype.UI.Notes.NoteStore.Log($"nest {s}");
        }
        catch
        {
        }
    }

    #region Orbital settle (NestMotion.cs OrbitalSettle)

    // 落定反馈：整盒缩放 1.04→1，0.12 秒，10 ms 一帧

    private const double SettleSec = 0.12;

    /// <summary>
    /// Only one tile settles at a time; a new Settle call replaces the previous one.
    /// </summary>
    private TileWindow? _settleTile;
    private double _settleT0;
    private readonly Stopwatch _settleClock = Stopwatch.StartNew();    // 单调时钟：墙钟回拨会把 (now-t0) 拽负
    private Timer? _settleTimer;

    /// <summary>
    /// Records the start time and starts a 10 ms repaint timer, created once on first use;
    /// SettleScale computes the actual scale.
    /// </summary>
    public void Settle(TileWindow tile)
    {
        _settleTile = tile;
        _settleT0 = _settleClock.Elapsed.TotalSeconds;
        if (_settleTimer is null)
        {
            _settleTimer = new Timer { Interval = 10 };
            _settleTimer.Tick += (_, _) => OnSettleTick();
        }

        _settleTimer.Start();
        Invalidate();
    }

    private void OnSettleTick()
    {
        // Progress comes from elapsed time, not tick count, so late ticks do not lengthen the
        // animation. At p ≥ 1 the timer stops, but one more repaint draws the final scale of 1.
        var p = (_settleClock.Elapsed.TotalSeconds - _settleT0) / SettleSec;
        if (p >= 1 || _settleTile is null)
        {
            _settleTile = null;
            _settleTimer?.Stop();
        }

        Invalidate();
    }

    /// <summary>悬停浮起进度（0..1）。</summary>
    private float _liftT;

    private float SettleScale(TileWindow? tile)
    {
        if (tile is null || !ReferenceEquals(tile, _settleTile))
        {
            return 1f;
        }

        // Ease-out cubic from 1.04 down to 1; at t = 0.5, ease = 0.875 and the scale is 1.005.
        var t = Math.Clamp((_settleClock.Elapsed.TotalSeconds - _settleT0) / SettleSec, 0, 1);
        var ease = 1 - Math.Pow(1 - t, 3);
        return (float)(1.04 - 0.04 * ease);
    }

    private void StartLift()
    {
        if (!_lift.Enabled)
        {
            _lift.Start();
        }
    }

    private void LiftTick()
    {
        var target = _hover >= 0 ? 1f : 0f;
        // Each tick closes a fixed share of the remaining distance, k ≈ 0.239, so from 0 the first
        // tick reaches about 0.239. The value snaps to the target within 0.005 and the timer
        // stops.
        var k = 1f - (float)Math.Exp(-3.0 / 11);
        _liftT += (target - _liftT) * k;
        if (Math.Abs(target - _liftT) < 0.005f)
        {
            _liftT = target;
            _lift.Stop();
        }

        Invalidate();
    }

    #endregion

    #region Draw

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var cr = ClientRectangle;
        // With no cells at all, only the empty-state message is drawn.
        if (_cells.Count == 0)
        {
            DrawEmpty(g);
            return;
        }

        // The parent's backdrop is placed at minus the control's position so it lines up with the
        // window behind it.
        var baseBmp = (Parent as NestWindow)?.BaseBackdrop; // 底衣随窗口，按控件位置偏移
        // The top fade is shown only when scrolled down, and the bottom fade only when more
        // content lies below.
        NestTokens.DrawFadedList(g, baseBmp, new Rectangle(-Left, -Top, baseBmp?.Width ?? 0, baseBmp?.Height ?? 0), cr, S(FadeDip),
            _scroller.Offset > 0,
            _scroller.Offset < _scroller.Max,
            lg =>
            {
                for (var i = 0; i < _cells.Count; i++)
                {
                    var c = _cells[i];
                    var top = c.RowTop - _scroller.Offset;
                    // Skips cells whose tile and label block lie wholly outside the viewport.
                    if (top >= Height || top + CellBlockH <= 0)
                    {
                        continue;
                    }

                    DrawCell(lg, i, c, top);
                }
            });
        // The scrollbar is drawn after the faded layer, so the fade does not touch it.
        _scroller.DrawBar(g, cr, _contentH, S(BarWDip), S(BarInsetDip), 64);
    }

    private void DrawCell(Graphics g, int index, Cell c, int top)
    {
        var side = S(TileDip);
        var tr = new Rectangle(c.Left, top, side, side);
        var radius = S(TileRadiusDip);
        // The hot state is used only by the "new" cell; box tiles show hover through lift.
        var hot = index == _hover || index == _dropIndex;
        if (c.Tile is null)
        {
            DrawNewCell(g, tr, hot);
            DrawLabel(g, tr, "新建", null);
            return;
        }

        var lift = index == _liftIndex ? _liftT : 0f;
        // Settle scale times lift scale; a fully lifted tile that is not settling draws at 1.04.
        var scale = SettleScale(c.Tile) * (1f + 0.04f * lift);

        var save = g.Save();
        if (scale != 1f || lift > 0f)
        {
            var cx = tr.X + tr.Width / 2f;
            var cy = tr.Y + tr.Height / 2f;
            // Shifts the tile up by up to 2 DIP as it lifts, then scales it about its center.
            g.TranslateTransform(0, -S(2) * lift);
            g.TranslateTransform(cx, cy);
            g.ScaleTransform(scale, scale);
            g.TranslateTransform(-cx, -cy);
        }

        DrawBoxCard(g, tr, radius, c.Tile, lift);

        // Both the selected cell and the current drop target get the accent outline.
        if (index == _dropIndex || index == _selected) // 捕获命中 outline := Accent
        {
            using var path = FinderTheme.Round(new RectangleF(tr.X + 1f, tr.Y + 1f, tr.Width - 2f, tr.Height - 2f), radius - 1);
            using var p = new Pen(NestTokens.Accent, 2f * S(100) / 100f);
            g.DrawPath(p, path);
        }

        // mini 图标格：2×2（core.js .nest-cell-box）
        var items = c.Items ?? [];
        // A box with no loaded items, or no items, shows a centered box icon.
        if (items.Count == 0)
        {
            var es = S(21);
            GeniusIcons.Draw(g, "box", new RectangleF(tr.X + (tr.Width - es) / 2f, tr.Y + (tr.Height - es) / 2f, es, es), NestTokens.TextTertiary, 1.6f);
        }
        else
        {
            var cell = S(PreviewDip);
            var gap = S(PreviewGapDip);
            var pad = S(PreviewPadDip);
            // Shows at most four previews, filled row by row; the third item (k = 2) goes to
            // column 0, row 1.
            for (var k = 0; k < Math.Min(4, items.Count); k++)
            {
                var col = k % 2;
                var row = k / 2;
                var cr = new Rectangle(tr.X + pad + col * (cell + gap), tr.Y + pad + row * (cell + gap), cell, cell);
                NestItems.DrawIcon(g, c.Tile, items[k], cr, S(PreviewRadiusDip), this);
            }
        }

        // Adds a small monitor badge at the top-right for boxes that are not in the nest.
        if (!c.Tile.IsInNest)
        {
            var s = S(13);
            GeniusIcons.Draw(g, "monitor", new RectangleF(tr.Right - S(8) - s, tr.Y + S(8), s, s), NestTokens.TextTertiary, 1.6f); // 屏幕盒子
        }

        // Restoring before the label keeps the title and count from scaling or lifting with the
        // card.
        g.Restore(save);

        // "…" stands for items that are still loading.
        var count = c.Items is null ? "…" : $"{c.Items.Count} 项";
        DrawLabel(g, tr, c.Tile.Config.Title, count);
    }

    /// <summary>
    /// 盒子卡片：投影 + 玻璃底 + 盒色着色 + 悬停提亮 + 顶部高光边 + 细描边。
    /// </summary>
    private void DrawBoxCard(Graphics g, Rectangle tr, int radius, TileWindow? tile, float lift)
    {
        var dk = NestTokens.Dark;

        // Four shadow layers, largest first, each grown by 3 × off DIP and moved 8 DIP down; their
        // low alphas stack darker toward the card.
        for (var off = 4; off >= 1; off--)
        {
            var cr = Rectangle.Inflate(tr, S(off * 3), S(off * 3));
            cr.Offset(0, S(8));
            using var path = FinderTheme.Round(new RectangleF(cr.X, cr.Y, cr.Width, cr.Height), radius + S(off * 3));
            using var br = new SolidBrush(Color.FromArgb(dk ? 16 : 6, 0, 0, 0));
            g.FillPath(br, path);
        }

        using var glass = FinderTheme.Round(new RectangleF(tr.X, tr.Y, tr.Width, tr.Height), radius);
        var glassHi = dk ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(217, 255, 255, 255);
        var glassLo = dk ? Color.FromArgb(13, 255, 255, 255) : Color.FromArgb(140, 255, 255, 255);
        using (var grad = new LinearGradientBrush(tr, glassHi, glassLo, 45f))
        {
            g.FillPath(grad, glass);
        }

        // 玻璃着色 = 盒子自身取色
        var tint = BoxColor(tile);
        // The box's own color fades from the top-left to transparent over the glass.
        var tintTop = Color.FromArgb(dk ? 66 : 46, tint);
        var tintBot = Color.FromArgb(0, tint);
        using (var grad = new LinearGradientBrush(tr, tintTop, tintBot, 45f))
        {
            g.FillPath(grad, glass);
        }

        if (lift > 0f)
        {
            // The hover brightening grows with lift up to alpha 20.
            using var lb = new SolidBrush(Color.FromArgb((int)Math.Round(20 * lift), 255, 255, 255));
            g.FillPath(lb, glass);
        }

        var state = g.Save();
        // The bright edge is clipped to the top third of the card.
        g.SetClip(new Rectangle(tr.X, tr.Y, tr.Width, Math.Max(1, tr.Height / 3)));
        using (var hp = FinderTheme.Round(new RectangleF(tr.X + 0.5f, tr.Y + 0.5f, tr.Width - 1f, tr.Height - 1f), radius))
        {
            using var pen = new Pen(dk ? Color.FromArgb(36, 255, 255, 255) : Color.FromArgb(255, 255, 255, 255), 1f * S(100) / 100f);
            g.DrawPath(pen, hp);
        }

        g.Restore(state);

        // A hairline outline around the whole card.
        using (var hp = FinderTheme.Round(new RectangleF(tr.X + 0.25f, tr.Y + 0.25f, tr.Width - 0.5f, tr.Height - 0.5f), radius))
        {
            using var pen = new Pen(dk ? Color.FromArgb(41, 255, 255, 255) : Color.FromArgb(15, 0, 0, 0), 0.5f * S(100) / 100f);
            g.DrawPath(pen, hp);
        }

    }

    private static Color BoxColor(TileWindow? tile)
    {
        try
        {
            // A null tile or a color string that cannot be parsed falls back to mid gray.
            return ColorTranslator.FromHtml(tile!.Config.ThemeColorHex ?? "");
        }
        catch
        {
            return Color.FromArgb(128, 128, 128);
        }
    }

    private void DrawLabel(Graphics g, Rectangle tr, string title, string? count)
    {
        // The label box is wider than the tile by LabelGap on each side and starts LabelGap below
        // it; the count line sits under the name.
        var bx = tr.X - S(LabelGapDip);
        var bw = tr.Width + S(LabelGapDip * 2);
        var by = tr.Bottom + S(LabelGapDip);
        TextRenderer.DrawText(g, GeniusMenus.CleanTitle(title), NF(13, false),
            new Rectangle(bx, by, bw, S(NameHDip)), NestTokens.TextPrimary, CenterFlags);
        if (count is not null)
        {
            TextRenderer.DrawText(g, count, NF(11, false),
                new Rectangle(bx, by + S(NameHDip) + S(CountGapDip), bw, S(CountHDip)), NestTokens.TextTertiary, CenterFlags);
        }
    }

    private void DrawNewCell(Graphics g, Rectangle tr, bool hot)
    {
        var radius = S(TileRadiusDip);
        // The fill appears only while hot; the outline and plus icon are always drawn.
        if (hot)
        {
            FinderTheme.FillRound(g, tr, radius, NestTokens.Fill);
        }

        using (var path = FinderTheme.Round(new RectangleF(tr.X + 0.75f, tr.Y + 0.75f, tr.Width - 1.5f, tr.Height - 1.5f), radius))
        {
            using var p = new Pen(hot ? NestTokens.TextSecondary : NestTokens.Separator, 1.5f * S(100) / 100f);
            g.DrawPath(p, path);
        }

        var s = S(28);
        GeniusIcons.Draw(g, "plus", new RectangleF(tr.X + (tr.Width - s) / 2f, tr.Y + (tr.Height - s) / 2f, s, s), NestTokens.TextSecondary, 1.6f);
    }

    private void DrawEmpty(Graphics g)
    {
        TextRenderer.DrawText(g, _query.Length > 0 ? "没有匹配的收纳盒" : "还没有收纳盒", NF(13, false),
            ClientRectangle, NestTokens.TextTertiary, CenterFlags);
    }

    #endregion

    #region Drop capture (NestMotion.cs DropCapture)

    /// <summary>DropCapture — 捕获引擎：盒内项移到目标盒 / 文件落进盒 / 拒绝。</summary>
    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        e.Effect = DropEffect(e);
        UpdateDrop(e);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        e.Effect = DropEffect(e);
        UpdateDrop(e);
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        _dwell.Stop();
        _dropIndex = -1;
        Invalidate();
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        _dwell.Stop();
        var pt = PointToClient(new System.Drawing.Point(e.X, e.Y));
        var idx = HitIndex(pt);
        _dropIndex = -1;
        Invalidate();
        var target = idx >= 0 ? _cells[idx].Tile : null;
        if (target is null)
        {
            return;
        }

        // An in-process box-item drag, or the named box-item format, takes precedence over files.
        if (BoxOps.CurrentDrag is not null || (e.Data?.GetDataPresent("ZenithBoxItem") ?? false))
        {
            var item = BoxOps.CurrentDrag ?? BoxOps.Resolve(e.Data?.GetData("ZenithBoxItem") as string);
            // Dropping an item on the box it already belongs to does nothing.
            if (item is { } it && !ReferenceEquals(it.Item1, target))
            {
                BoxOps.MoveItem(it.Item1, it.Item2, target);
            }

            return;
        }

        // Files dropped on a tile are handed to that box.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            target.AcceptFilesFromNest(files);
        }
    }

    private static bool HasFiles(DragEventArgs e) => e.Data is not null && e.Data.GetDataPresent(DataFormats.FileDrop);

    /// <summary>
    /// Box items move and files copy; anything else is refused, so no drop reaches OnDragDrop.
    /// </summary>
    private static DragDropEffects DropEffect(DragEventArgs e)
        => BoxOps.CurrentDrag is not null || (e.Data?.GetDataPresent("ZenithBoxItem") ?? false)
            ? DragDropEffects.Move
            : HasFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;

    private void UpdateDrop(DragEventArgs e)
    {
        var pt = PointToClient(new System.Drawing.Point(e.X, e.Y));
        var idx = HitIndex(pt);
        // The "new" cell is never a drop target.
        var target = idx >= 0 && _cells[idx].Tile is not null ? idx : -1;
        // An unchanged target leaves the dwell timer running, so it measures uninterrupted time
        // over one tile.
        if (target == _dropIndex)
        {
            return;
        }

        _dropIndex = target;
        Invalidate();
        _dwell.Stop();
        if (target >= 0)
        {
            _dwell.Start();
        }
    }

    /// <summary>core.js dropDwellMs = 500：悬停 0.5s 不松手 → 打开目标盒子。</summary>
    private void OnDwellElapsed()
    {
        // Fires once: clearing _dropIndex removes the highlight, and the next DragOver over the
        // same tile sets it again and restarts the timer.
        _dwell.Stop();
        if (_dropIndex < 0 || _dropIndex >= _cells.Count)
        {
            return;
        }

        var target = _cells[_dropIndex].Tile;
        _dropIndex = -1;
        if (target is not null)
        {
            BoxClicked?.Invoke(target);
        }
    }

    protected override void Dispose(bool disposing)
    {
        _lift.Dispose();
        if (disposing)
        {
            // The dwell and settle timers are disposed along with the control.
            _dwell.Dispose();
            _settleTimer?.Dispose();
        }

        base.Dispose(disposing);
    }

    #endregion

    /// <summary>
    /// One grid slot: position in content coordinates, a null Tile for the "new" cell, and null
    /// Items until they have loaded.
    /// </summary>
    private sealed class Cell
    {
        public TileWindow? Tile;

        public List<NestItem>? Items;

        public int Left;

        public int RowTop;
    }

    /// <summary>
    /// A borderless, top-most window that turns the key color transparent and shows the tile image
    /// at 85% opacity.
    /// </summary>
    private sealed class DragGhostForm : Form
    {
        public DragGhostForm(Bitmap bmp, Color key)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            BackColor = key;
            TransparencyKey = key;
            Opacity = 0.85;
            Size = bmp.Size;
            BackgroundImage = bmp;
            BackgroundImageLayout = ImageLayout.None;
        }

        /// <summary>
        /// Showing the ghost does not take focus from the main window.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                // ToolWindow（不进 Alt-Tab）+ NoActivate + 鼠标穿透：拖拽幽灵不参与焦点与命中。
                var cp = base.CreateParams;
                cp.ExStyle |= 0x080000A0;
                return cp;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposes the bitmap it was given in the constructor.
                BackgroundImage?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
