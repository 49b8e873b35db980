/*
 * A WinForms control that shows one box's items as a four-column grid of icon cells, filtered by a
 * search query. It reports opens, right-clicks and drag-hover changes to its host window through
 * events. SetBox fills _shown, and Relayout turns the item count and width into cell sizes and a
 * scroll range. Painting, hit testing and keyboard selection all use the same row pitch, which is
 * the cell height plus the row gap. Scroll position lives in _scroller, whose Changed event
 * repaints the control. Dropped files go straight to the box and are never kept here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

// ============================================================================
// Nest 盒子页：4 列图标网格，无顶栏。
//
// 盒子的内容是一张装饰图标网格 —— 只能点击打开、右键菜单、拖入文件，不能
// 重命名、拖排、跨盒搬运。
//
// 通讯：用户打开一项/一个路径 → ItemOpened / PathOpened 报给窗口。
// ============================================================================
internal sealed class NestBoxPage : Control
{
    /// <summary>
    /// All sizes below are in 96-DPI units and pass through S at each use.
    /// </summary>
    private const int Cols = 4;
    private const int CellPadDip = 8;
    private const int IconDip = 44;
    private const int NameGapDip = 8;
    private const int NameHDip = 28;
    private const int RowGapDip = 5;
    private const int CellRadiusDip = 13;
    private const int FadeDip = 21;
    private const int BarWDip = 3;
    private const int BarInsetDip = 3;
    private const int WheelStepDip = 102;

    private TileWindow? _box;
    /// <summary>
    /// The filtered items; _hover and _selected index into this list, not into the box's full
    /// contents.
    /// </summary>
    private List<NestItem> _shown = new();
    private string _query = "";
    private int _contentH;
    private readonly NestTokens.Scroller _scroller = new();
    /// <summary>
    /// These start at 1 so HitIndex never divides by zero before the first Relayout.
    /// </summary>
    private int _cellW = 1, _cellH = 1;
    /// <summary>
    /// -1 means no item.
    /// </summary>
    private int _hover = -1, _selected = -1;
    /// <summary>
    /// Holds the last reported drag state, so DragHoverChanged fires only when it changes.
    /// </summary>
    private bool _dragIn;

    /// <summary>用户点了盒子里的一个积木/图标：窗口收壳并打开它。</summary>
    public event Action<TileWindow, TileCustomItem>? ItemOpened;

    /// <summary>用户点了盒子里的一个本地路径项：窗口打开该路径。</summary>
    public event Action<string, bool>? PathOpened;

    /// <summary>右键一项：报指针的屏幕坐标，窗口拿去弹菜单。</summary>
    public event Action<TileWindow, TileCustomItem, Point>? ItemRightClicked;

    /// <summary>拖入悬停变化：报给窗口。</summary>
    public event Action<bool>? DragHoverChanged;

    public NestBoxPage()
    {
        // SupportsTransparentBackColor is required for the Color.Transparent assignment below to
        // be accepted.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.SupportsTransparentBackColor, true);
        UpdateStyles();
        BackColor = Color.Transparent;
        AllowDrop = true;
        _scroller.Changed += () => Invalidate();
    }

    /// <summary>
    /// A debug scale overrides the monitor DPI ratio; for example, at 144 DPI, S(44) = 66.
    /// </summary>
    private int S(int v) => (int)Math.Round(v * (NestWindow.DebugUiScale() ?? MonoDpi.Of(this) / 96.0));
    private Font NF(int px, bool bold) => NestTokens.NestFont(px, bold, NestTokens.FontK(this));

    public TileWindow? Box => _box;

    /// <summary>换盒 / 换搜索词：重算可见项；盒子内容未加载时异步加载后再重算。</summary>
    public void SetBox(TileWindow? box, string query)
    {
        _box = box;
        _query = query ?? "";
        var list = box == null ? null : NestItems.Of(box);
        // When the contents are not cached yet, this starts a load whose callback reruns SetBox
        // with the current fields, so a box switched meanwhile is recomputed. Until then the grid
        // is empty.
        if (box != null && list == null && box.Portal != null)
            NestItems.LoadAsync(box.Portal, this, () => SetBox(_box, _query));
        var all = list ?? new List<NestItem>();
        // An empty query shows every item and skips filtering.
        _shown = _query.Length == 0 ? all : all.Where(i => NestItems.Contains(i.Title, _query)).ToList();
        _hover = -1;
        // Each new box or query resets the selection to the first item, or to none.
        _selected = _shown.Count > 0 ? 0 : -1;
        Relayout();
        Invalidate();
    }

    public int ItemCount => _shown.Count;

    private void Relayout()
    {
        // Integer division leaves the leftover pixels right of the fourth column outside the grid;
        // for example, width 350 gives 87-pixel cells covering 348.
        _cellW = Math.Max(1, Width / Cols);
        // At 96 DPI this is 8+44+8+28+8 = 96, giving a pitch of 101.
        _cellH = S(CellPadDip) + S(IconDip) + S(NameGapDip) + S(NameHDip) + S(CellPadDip);
        int pitch = _cellH + S(RowGapDip);
        int rows = (_shown.Count + Cols - 1) / Cols;
        // The last row carries no trailing gap: 5 items make 2 rows, so 2*101-5 = 197.
        _contentH = rows == 0 ? 0 : rows * pitch - S(RowGapDip);
        _scroller.SetMax(Math.Max(0, _contentH - Height));
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); Invalidate(); }

    /// <summary>方向键：网格移动选中项；首次按方向从第一项起。</summary>
    public void MoveSelection(int dx, int dy)
    {
        if (_shown.Count == 0) return;
        // The first press lands on item 0 whatever the direction. After that, moves are linear
        // indexes, so stepping right off a row's end continues on the next row.
        int target = _selected < 0 ? 0 : _selected + dx + dy * Cols;
        // Clamping makes a move down past the last row stop on the last item.
        _selected = Math.Clamp(target, 0, _shown.Count - 1);
        // 选中行滚入视口。
        int pitch = _cellH + S(RowGapDip);
        int row = _selected / Cols;
        int top = row * pitch;
        int view = _scroller.Target;
        int want = view;
        // Scrolls only as far as needed to show the whole row, whether it lies above or below the
        // view.
        if (top < view) want = top;
        else if (top + _cellH > view + Height) want = top + _cellH - Height;
        _scroller.ScrollTo(want);
        Invalidate();
    }

    /// <summary>回车：打开选中项。</summary>
    public void ActivateSelected()
    {
        if (_selected >= 0 && _selected < _shown.Count) Open(_shown[_selected]);
    }

    /// <summary>滚轮：按固定步长滚动。</summary>
    public void ScrollByWheel(int wheelDelta) => _scroller.Wheel(wheelDelta, S(WheelStepDip));

    private void Open(NestItem item)
    {
        if (_box == null) return;
        // A custom item takes priority over a path; an item with neither opens nothing.
        if (item.Custom is { } c) { ItemOpened?.Invoke(_box, c); return; }
        if (item.Path is { } p) PathOpened?.Invoke(p, item.IsDir);
    }

    private int HitIndex(Point p)
    {
        if (p.X < 0 || p.X >= _cellW * Cols) return -1;
        // Adds the scroll offset to turn the view Y into a content Y.
        int y = p.Y + _scroller.Offset, pitch = _cellH + S(RowGapDip);
        int row = y / pitch;
        if (y - row * pitch >= _cellH) return -1;          // 落在行间隔上
        int col = p.X / _cellW;
        int idx = row * Cols + col;
        // Empty cells in a partial last row return -1.
        return idx >= _shown.Count ? -1 : idx;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = HitIndex(e.Location);
        if (i != _hover) { _hover = i; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        int i = HitIndex(e.Location);
        if (i < 0) return;
        _selected = i;
        var item = _shown[i];
        // Right-click only raises the menu event for custom items, but any hit item still becomes
        // selected.
        if (e.Button == MouseButtons.Left) Open(item);                       // 单击直接开
        else if (e.Button == MouseButtons.Right && _box != null && item.Custom is { } c)
            ItemRightClicked?.Invoke(_box, c, PointToScreen(e.Location));    // 右键：菜单
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var b = ClientRectangle;

        // Returns before the scrollbar is drawn, so an empty page shows no bar.
        if (_shown.Count == 0) { DrawEmpty(g); return; }

        // 底样由窗口统一采一张清底图：本页按自己在窗口里的位置从中裁取。
        var backdrop = (Parent as NestWindow)?.BaseBackdrop;
        // The window's backdrop is offset by this control's position to line up with it. The top
        // fade shows only once scrolled, and the bottom fade only while more content lies below.
        NestTokens.DrawFadedList(g, backdrop,
            new Rectangle(-Left, -Top, backdrop?.Width ?? 0, backdrop?.Height ?? 0),
            b, S(FadeDip), _scroller.Offset > 0, _scroller.Offset < _scroller.Max, lg =>
        {
            int pitch = _cellH + S(RowGapDip);
            for (int i = 0; i < _shown.Count; i++)
            {
                int top = (i / Cols) * pitch - _scroller.Offset;
                // Skips cells entirely outside the view.
                if (top >= Height || top + _cellH <= 0) continue;
                DrawCell(lg, i, top);
            }
        });

        // Draws the scrollbar over the faded list, using the same content height that Relayout
        // computed.
        _scroller.DrawBar(g, b, _contentH, S(BarWDip), S(BarInsetDip), 64);
    }

    /// <summary>一格：hover/selected 圆角底 + 居中图标 + 名字(截断)。</summary>
    private void DrawCell(Graphics g, int index, int top)
    {
        var item = _shown[index];
        int x = (index % Cols) * _cellW;
        // Insets the highlight by 2 units on each side so neighbouring highlights do not touch.
        var cell = new Rectangle(x + S(2), top, _cellW - S(4), _cellH);
        if (index == _hover || index == _selected)
            FinderTheme.FillRound(g, cell, S(CellRadiusDip), index == _hover ? NestTokens.FillStrong : NestTokens.Fill);

        int iconX = x + (_cellW - S(IconDip)) / 2;
        var iconRect = new Rectangle(iconX, top + S(CellPadDip), S(IconDip), S(IconDip));
        if (_box != null) NestItems.DrawIcon(g, _box, item, iconRect, S(8), this);

        // The name sits below the icon and is narrowed by 4 units on each side; WordBreak with
        // EndEllipsis allows two lines within 28 units.
        var nameRect = new Rectangle(x + S(4), top + S(CellPadDip) + S(IconDip) + S(NameGapDip), _cellW - S(8), S(NameHDip));
        TextRenderer.DrawText(g, item.Title, NF(11, false), nameRect, NestTokens.TextPrimary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.EndEllipsis |
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }

    private void DrawEmpty(Graphics g)
    {
        int y = Height / 2;
        // A non-empty query means the filter matched nothing. Otherwise the box has no items,
        // which is also the case while its contents are still loading.
        if (_query.Length > 0)
            TextRenderer.DrawText(g, "没有匹配的项目", NF(13, false),
                new Rectangle(0, y - S(20), Width, S(20)), NestTokens.TextTertiary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        else
        {
            TextRenderer.DrawText(g, "这个盒子还是空的", NF(13, false),
                new Rectangle(0, y - S(24), Width, S(20)), NestTokens.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, "把文件拖到这里", NF(11, false),
                new Rectangle(0, y, Width, S(18)), NestTokens.TextTertiary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    // ---- 外部文件拖入 → 转发给所属盒子 ----
    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        // Only file drops are accepted, and they are accepted as copies.
        bool ok = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
        SetDragIn(ok);
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        // The effect is set again on every DragOver, because the check is repeated for each move.
        bool ok = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
    }

    protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); SetDragIn(false); }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        // Clears the hover state before the early returns, so the window always hears that the
        // drag ended.
        SetDragIn(false);
        if (_box == null) return;
        // Data that is not a string array of paths, or an empty one, is ignored.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length == 0) return;
        _box.AcceptFilesFromNest(paths);
    }

    private void SetDragIn(bool on)
    {
        if (_dragIn == on) return;
        _dragIn = on;
        DragHoverChanged?.Invoke(on);
    }
}
