/*
 * Shows the current group's favourites as a grid of icon cells, four per row. The host sizes the
 * control to the full content height from ComputeDesiredHeight and scrolls by setting Shift, so
 * painting and hit-testing both add or remove that offset. The Items setter caches a folder flag
 * per item, so painting needs no disk check for that. Paint goes through CellRect and IconRect,
 * and mouse and arrow keys map to item indices. Wheel scrolling, row visibility, activation and
 * context menus are handed to the host through events.
 */
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 「常用」页的收藏网格：当前分组的收藏（文件夹 / 文件 / 收纳盒快捷方式）排成 4 列图标格。
/// 高度由窗口按内容定（<see cref="ComputeDesiredHeight"/>），页面滚动时窗口只露出其中一段：
/// <see cref="Shift"/> 是内容相对控件顶边的偏移（≤ 0）。单击打开、右键菜单、方向键 + 回车。
/// </summary>
internal sealed class NestFavGrid : Control
{
    /// <summary>
    /// The column count drives layout, hit-testing and keyboard movement, where Up and Down move by
    /// a whole row of Cols items.
    /// </summary>
    private const int Cols = 4;
    private const int CellPadDip = 8;
    private const int IconDip = 40;
    private const int NameGapDip = 6;
    private const int NameHDip = 17;
    private const int CellRadiusDip = 13;

    private List<FavItem> _items = new();
    /// <summary>
    /// Parallel to _items: entry i tells whether item i is drawn as a folder, so both arrays must
    /// always have the same length.
    /// </summary>
    private bool[] _isDir = Array.Empty<bool>();
    private int _shift;
    /// <summary>
    /// -1 means no hovered or no selected item.
    /// </summary>
    private int _hover = -1, _selected = -1;

    /// <summary>打开一项：附带图标的屏幕矩形（打开动画的起点）。</summary>
    public event Action<FavItem, Rectangle?>? ItemActivated;
    public event Action<FavItem, Point>? ItemRightClicked;
    /// <summary>滚轮交给窗口做整页滚动。</summary>
    public event Action<int>? WheelScrolled;
    /// <summary>键盘选中换了行：窗口把这一行滚进视野。</summary>
    public event Action<int>? SelectedRowChanged;

    public NestFavGrid()
    {
        // Selectable together with TabStop lets the grid take focus and receive keys; the
        // selection highlight is painted only while focused.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
    }

    /// <summary>
    /// Converts design units to pixels, by the debug scale if set, else by DPI; at 144 DPI, S(40) =
    /// 60.
    /// </summary>
    private int S(double v) => (int)Math.Round(v * (NestWindow.DebugUiScale() ?? MonoDpi.Of(this) / 96.0));
    private Font NF(int px, bool bold) => NestTokens.NestFont(px, bold, NestTokens.FontK(this));

    public string CurrentGroup { get; set; } = "";

    public List<FavItem> Items
    {
        get => _items;
        set
        {
            // A null list becomes empty; box shortcuts are never checked against the file system.
            _items = value ?? new List<FavItem>();
            // 文件夹判断按项缓存一次，绘制时不再碰磁盘。
            _isDir = _items.Select(f => !BoxFav.IsBoxPath(f.Path) && Directory.Exists(f.Path)).ToArray();
            // Hover is always dropped because cell contents may have moved, while a selection
            // survives if its index is still in range.
            _hover = -1;
            if (_selected >= _items.Count) _selected = -1;
            Invalidate();
        }
    }

    /// <summary>内容相对控件顶边的偏移（页面滚走的那一段，≤ 0）。</summary>
    public int Shift
    {
        get => _shift;
        // Equal values return early so scrolling by zero does not repaint.
        set { if (_shift == value) return; _shift = value; Invalidate(); }
    }

    /// <summary>
    /// Each part is rounded separately; at 96 DPI this is 8+40+6+17+8 = 79 px.
    /// </summary>
    public int CellHeight => S(CellPadDip) + S(IconDip) + S(NameGapDip) + S(NameHDip) + S(CellPadDip);

    /// <summary>给定宽度下整张网格的高；空组留一行放提示。</summary>
    public int ComputeDesiredHeight(int width)
    {
        // Ceiling division: 9 items give 3 rows, 8 give 2, and 0 items still give one row for the
        // empty hint.
        int rows = Math.Max(1, (_items.Count + Cols - 1) / Cols);
        return rows * CellHeight;
    }

    private Rectangle CellRect(int i)
    {
        // Integer division leaves any remainder as a strip on the right; Max(1) keeps later
        // divisions by cw from dividing by zero.
        int cw = Math.Max(1, Width / Cols);
        // Adding _shift moves cells up as the page scrolls, since Shift is zero or negative.
        return new Rectangle((i % Cols) * cw, (i / Cols) * CellHeight + _shift, cw, CellHeight);
    }

    private Rectangle IconRect(Rectangle cell) =>
        new(cell.X + (cell.Width - S(IconDip)) / 2, cell.Y + S(CellPadDip), S(IconDip), S(IconDip));

    public Rectangle? IconScreenRect(int index)
    {
        // Null means no usable start point for the opening animation: the index is invalid, the
        // control is hidden, or it has no handle yet.
        if (index < 0 || index >= _items.Count || !Visible || !IsHandleCreated) return null;
        var r = IconRect(CellRect(index));
        // An icon scrolled out of the visible part also yields null.
        if (!ClientRectangle.IntersectsWith(r)) return null;
        return RectangleToScreen(r);
    }

    private int HitIndex(Point p)
    {
        int cw = Math.Max(1, Width / Cols);
        // Removes the scroll offset to work in content coordinates, so points above the content
        // return -1.
        int y = p.Y - _shift;
        if (p.X < 0 || y < 0) return -1;
        // Min sends clicks in the right-hand remainder strip to the last column: with cw 100, x
        // 401 gives 4, clamped to 3.
        int idx = (y / CellHeight) * Cols + Math.Min(Cols - 1, p.X / cw);
        return idx < _items.Count ? idx : -1;
    }

    // ---------- 绘制 ----------

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var backdrop = (Parent as NestWindow)?.BaseBackdrop;
        // The parent's backdrop is drawn shifted by the control's own position, so the grid shows
        // exactly the pixels behind it.
        if (backdrop != null) g.DrawImage(backdrop, new Rectangle(-Left, -Top, backdrop.Width, backdrop.Height));
        else g.Clear(Color.FromArgb(255, NestTokens.Panel));

        if (_items.Count == 0)
        {
            // The empty hint sits where the first row would be, so it scrolls with Shift like real
            // cells.
            var r = new Rectangle(0, _shift, Width, CellHeight);
            TextRenderer.DrawText(g, "「" + CurrentGroup + "」里还没有收藏", NF(13, false), new Rectangle(r.X, r.Y + r.Height / 2 - S(20), r.Width, S(20)),
                NestTokens.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, "把文件夹拖到这里", NF(11, false), new Rectangle(r.X, r.Y + r.Height / 2 + S(2), r.Width, S(18)),
                NestTokens.TextTertiary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            return;
        }
        for (int i = 0; i < _items.Count; i++)
        {
            var cell = CellRect(i);
            // Cells wholly above or below the control are skipped.
            if (cell.Bottom < 0 || cell.Top > Height) continue;
            // Hover wins over selection and gets the stronger fill; the selection shows only while
            // the grid has focus.
            if (i == _hover || (i == _selected && Focused))
                FinderTheme.FillRound(g, Rectangle.Inflate(cell, -S(2), 0), S(CellRadiusDip), i == _hover ? NestTokens.FillStrong : NestTokens.Fill);
            DrawIcon(g, i, IconRect(cell));
            var nameRect = new Rectangle(cell.X + S(4), cell.Y + S(CellPadDip) + S(IconDip) + S(NameGapDip), cell.Width - S(8), S(NameHDip));
            TextRenderer.DrawText(g, NestDisplayName.For(_items[i].Path, _items[i].Label), NF(11, false), nameRect, NestTokens.TextPrimary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    private void DrawIcon(Graphics g, int i, Rectangle r)
    {
        var fav = _items[i];
        // Box shortcuts and cached folders get the folder glyph, tinted by the box colour or by
        // the item's own colour, falling back to the stored folder colour.
        if (BoxFav.IsBoxPath(fav.Path) || _isDir[i])
        {
            Color col = BoxFav.IsBoxPath(fav.Path)
                ? BoxFav.ColorOf(BoxFav.Find(fav.Path))
                : FolderColors.ParseColor(fav.Color ?? FolderColors.GetColor(fav.Path), FinderTheme.FolderDefault);
            // The glyph keeps a 21:17 shape and is centred vertically: a 40 px icon gives a 32 px
            // high glyph offset by 4.
            int h = (int)Math.Round(r.Width * 17.0 / 21.0);
            FolderGlyph.Draw(g, new Rectangle(r.X, r.Y + (r.Height - h) / 2, r.Width, h), col);
            return;
        }
        // An exact per-file icon is used only when the path needs one and the file exists;
        // otherwise the icon is looked up by file name alone.
        int idx = ShellIcons.RequiresExactPathIcon(fav.Path) && File.Exists(fav.Path)
            ? ShellIcons.GetExactIconIndex(fav.Path)
            : ShellIcons.GetFileIconAndType(Path.GetFileName(fav.Path)).Item1;
        var bmp = ShellIcons.GetIconBitmap(idx, r.Width);
        if (bmp != null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(bmp, r);
        }
        else FinderTheme.FillRound(g, r, S(8), NestTokens.Fill);
    }

    // ---------- 鼠标 / 键盘 ----------

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = HitIndex(e.Location);
        if (i != _hover) { _hover = i; Invalidate(); }
        Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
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
        // Presses on empty space leave the selection and hover unchanged.
        if (i < 0) return;
        _selected = i;
        Invalidate();
        // Left press activates at once, passing the icon's screen rectangle, which may be null
        // when it is off screen.
        if (e.Button == MouseButtons.Left) ItemActivated?.Invoke(_items[i], IconScreenRect(i));
        else if (e.Button == MouseButtons.Right) ItemRightClicked?.Invoke(_items[i], PointToScreen(e.Location));
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // The grid never scrolls itself; the host scrolls the page and updates Shift.
        WheelScrolled?.Invoke(e.Delta);
    }

    /// <summary>
    /// Arrow keys are declared as input so they reach OnKeyDown instead of moving focus to another
    /// control.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || _items.Count == 0) return;
        int d = e.KeyCode switch { Keys.Left => -1, Keys.Right => 1, Keys.Up => -Cols, Keys.Down => Cols, _ => 0 };
        if (d != 0)
        {
            // The first arrow press with nothing selected picks item 0; otherwise the index is
            // clamped, so Down from index 9 of 11 items lands on 10.
            _selected = _selected < 0 ? 0 : Math.Clamp(_selected + d, 0, _items.Count - 1);
            // Row is index / Cols, which the host uses to scroll that row into view.
            SelectedRowChanged?.Invoke(_selected / Cols);
            Invalidate();
            e.Handled = e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Enter && _selected >= 0)
        {
            ItemActivated?.Invoke(_items[_selected], IconScreenRect(_selected));
            e.Handled = e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Both focus changes repaint because the selection highlight depends on Focused.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
