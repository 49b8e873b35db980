/*
 * Computes the board's geometry: column positions and widths, per-column thumbnail grids, scroll
 * limits, the horizontal scrollbar, the add-category button and the empty-state panel. The helpers
 * here recompute it through ComputeLay and GridFor on each call rather than caching it. Between
 * calls the scroll offsets (_hScroll and each column's Scroll) persist, and ClampScroll and
 * EnsureVisible pull them back into range. The rest handles drop-to-copy or move, in-place
 * renaming through one shared RenameEditBox that follows the layout, keyboard actions on focus and
 * selection, and small self-test entry points.
 */
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI.Files;

// 看板的排布、绘制入口、改名、键盘动作与测试入口。
internal sealed partial class BoardView : Control, IFilesView
{
    // ===================== 尺度 =====================

    /// <summary>点到像素的倍率（96 DPI = 1）。</summary>
    internal float K => (float)FinderTheme.Ui(MonoDpi.Of(this));

    /// <summary>DIP → 像素，四舍五入。</summary>
    internal int P(double dip) => (int)Math.Round(dip * K);

    /// <summary>栏体内容上下各留的空。</summary>
    private int Inset => P(CellGapDip);

    /// <summary>看板所在的文件夹（监听器用）。</summary>
    private string CurrentPath => _root;

    /// <summary>
    /// Upper bound for columns without a remembered width. A dragged width may go up to MaxColDip
    /// instead.
    /// </summary>
    private const int AutoColMaxDip = 320;
    /// <summary>
    /// Height reserved at the bottom for the horizontal scrollbar when the columns overflow.
    /// </summary>
    private const int HBarStripDip = 18;

    // ===================== 排布 =====================

    /// <summary>
    /// 每栏的位置和宽度：拖过宽的栏用记住的宽，其余平分剩下的宽度（夹在 200..320 DIP）。
    /// 只有「未分类」一栏（没有子文件夹）时右边留给引导面板。内容比控件宽时底部让出横向滚动条。
    /// </summary>
    private Lay ComputeLay()
    {
        int n = _cols.Count;
        var l = new Lay
        {
            HeaderH = P(HeaderDip),
            Pad = P(PadDip),
            ColTop = 0,
            X = new int[n],
            W = new int[n],
            NoSub = !_cols.Any(c => !c.Uncat),
        };
        // The first pass totals the clamped remembered widths and counts the auto columns.
        int fixedSum = 0, auto = 0;
        foreach (var c in _cols)
        {
            if (c.WidthDip > 0) fixedSum += Math.Clamp(P(c.WidthDip), P(MinColDip), P(MaxColDip));
            else auto++;
        }
        // The auto == 0 guard avoids dividing by zero. Example at 96 DPI: width 1000, one dragged
        // column of 300 and three auto columns gives (1000-300)/3 = 233 each. At width 500 the
        // quotient 66 is raised to the MinColDip floor, so the content gets wider than the
        // control.
        int autoW = auto == 0 ? 0 : Math.Clamp((Math.Max(0, Width) - fixedSum) / auto, P(MinColDip), P(AutoColMaxDip));
        int x = 0;
        for (int i = 0; i < n; i++)
        {
            var c = _cols[i];
            l.W[i] = c.WidthDip > 0 ? Math.Clamp(P(c.WidthDip), P(MinColDip), P(MaxColDip)) : autoW;
            l.X[i] = x;
            x += l.W[i];
        }
        l.ContentW = x;
        // The strip is subtracted under the same condition that makes MaxHScroll positive.
        l.ColH = Math.Max(0, Height - l.ColTop - (l.ContentW > Width ? P(HBarStripDip) : 0));
        // With no subfolders, the panel starts at the right edge of the first column as currently
        // scrolled, is clamped at 0, and fills the remaining width.
        int px = l.NoSub && n > 0 ? l.W[0] - _hScroll : 0;
        l.Panel = new Rectangle(Math.Max(0, px), l.ColTop, Math.Max(0, Width - Math.Max(0, px)), l.ColH);
        return l;
    }

    private int ColX(in Lay l, int ci) => l.X[ci] - _hScroll;

    /// <summary>第 i 栏右边那条分隔线的横坐标（控件坐标）。</summary>
    private int SplitX(in Lay l, int i) => ColX(in l, i) + l.W[i] - 1;

    private int MaxHScroll(in Lay l) => Math.Max(0, l.ContentW - Width);

    private void HBarRects(in Lay l, out Rectangle track, out Rectangle thumb)
    {
        track = new Rectangle(P(8), Height - P(12), Math.Max(1, Width - P(16)), P(6));
        int max = MaxHScroll(in l);
        // The thumb is the visible fraction of the content times the track width, at least 40 DIP
        // and at most the whole track. The long casts keep the products from overflowing. Example:
        // track 984, Width 1000, ContentW 2000 gives a 492-wide thumb.
        int tw = Math.Min(track.Width, Math.Max(P(40), (int)((long)track.Width * Width / Math.Max(1, l.ContentW))));
        // Maps _hScroll 0..max linearly onto the free track length. With nothing to scroll, the
        // thumb sits at the start.
        int tx = track.X + (max <= 0 ? 0 : (int)((long)(track.Width - tw) * _hScroll / max));
        thumb = new Rectangle(tx, track.Y, tw, track.Height);
    }

    /// <summary>「新建分类」按钮：最后一栏栏头右侧留出的 42 DIP 里。没有子文件夹时没有它（面板上有大按钮）。</summary>
    private bool AddBtnRect(in Lay l, out Rectangle r)
    {
        r = Rectangle.Empty;
        int n = _cols.Count;
        if (l.NoSub || n == 0) return false;
        int s = P(AddBtnDip);
        int right = ColX(in l, n - 1) + l.W[n - 1];
        // The square is centred in the rightmost 42 DIP of the last column's header, both
        // horizontally and vertically.
        r = new Rectangle(right - P(42) + (P(42) - s) / 2, l.ColTop + (l.HeaderH - s) / 2, s, s);
        return true;
    }

    private Grid GridFor(in Lay l, int ci)
    {
        int gap = P(CellGapDip);
        int usable = Math.Max(1, l.W[ci] - l.Pad * 2);
        int thumb = P(CurThumbDip);
        // Counts how many thumb-plus-gap cells fit, adding one gap to usable because n cells need
        // only n-1 gaps. Example: usable 280, thumb 80, gap 8 gives 288/88 = 3 per row, then cellW
        // = (280-16)/3 = 88.
        int perRow = Math.Max(1, (usable + gap) / (thumb + gap));
        int cellW = Math.Max(1, (usable - (perRow - 1) * gap) / perRow);
        // Cells stretch to fill the row, but the thumbnail never exceeds the CurThumbDip size. In
        // a narrow column it shrinks with the cell.
        int thumbH = Math.Min(cellW, thumb);
        int cellH = thumbH + P(4) + P(NameDip);
        return new Grid
        {
            PerRow = perRow, CellW = cellW, CellH = cellH, Stride = cellH + gap, Gap = gap,
            BodyTop = l.ColTop + l.HeaderH, BodyH = Math.Max(0, l.ColH - l.HeaderH), ThumbH = thumbH,
        };
    }

    private Rectangle CellRect(in Lay l, in Grid g, int x, Column col, int i)
    {
        int row = i / g.PerRow, c = i % g.PerRow;
        // Rows start at the body top plus Inset and shift up by the column's own scroll. The x
        // argument already includes the horizontal scroll.
        return new Rectangle(x + l.Pad + c * (g.CellW + g.Gap), g.BodyTop + Inset + row * g.Stride - col.Scroll, g.CellW, g.CellH);
    }

    private static Rectangle ThumbRect(in Grid g, Rectangle cell) => new Rectangle(cell.X, cell.Y, cell.Width, g.ThumbH);

    private Rectangle NameRect(in Grid g, Rectangle cell) => new Rectangle(cell.X, cell.Y + g.ThumbH + P(4), cell.Width, P(NameDip));

    private int ContentH(in Grid g, Column c)
    {
        int rows = (c.Items.Count + g.PerRow - 1) / g.PerRow;
        // Height is rows times stride minus the trailing gap, plus Inset above and below. An empty
        // column has height 0 and cannot scroll.
        return rows == 0 ? 0 : rows * g.Stride - g.Gap + Inset * 2;
    }

    private int MaxScroll(in Grid g, Column c) => Math.Max(0, ContentH(in g, c) - g.BodyH);

    /// <summary>横向和每栏纵向的滚动都夹回合法范围（栏数、宽度、格子大小变了之后）。</summary>
    private void ClampScroll()
    {
        var l = ComputeLay();
        _hScroll = Math.Clamp(_hScroll, 0, MaxHScroll(in l));
        for (int i = 0; i < _cols.Count; i++)
        {
            var g = GridFor(in l, i);
            _cols[i].Scroll = Math.Clamp(_cols[i].Scroll, 0, MaxScroll(in g, _cols[i]));
        }
    }

    /// <summary>把一项滚进可见区：栏内纵向，必要时整板横向。</summary>
    private void EnsureVisible(Column c, Item it)
    {
        int ci = _cols.IndexOf(c);
        int idx = c.Items.IndexOf(it);
        if (ci < 0 || idx < 0 || Width <= 0) return;
        var l = ComputeLay();
        var g = GridFor(in l, ci);
        // top is the row's offset inside the column content. The column scrolls just enough to
        // keep the row plus an Inset margin inside the body, upward if the row is above and
        // downward if it is below.
        int top = Inset + idx / g.PerRow * g.Stride;
        if (top - Inset < c.Scroll) c.Scroll = top - Inset;
        else if (top + g.CellH + Inset > c.Scroll + g.BodyH) c.Scroll = top + g.CellH + Inset - g.BodyH;
        c.Scroll = Math.Clamp(c.Scroll, 0, MaxScroll(in g, c));
        _scrollKeep[c.Key] = c.Scroll;
        // The whole column is brought into view horizontally: its left edge is aligned if it lies
        // off to the left, otherwise its right edge.
        if (l.X[ci] < _hScroll) _hScroll = l.X[ci];
        else if (l.X[ci] + l.W[ci] > _hScroll + Width) _hScroll = l.X[ci] + l.W[ci] - Width;
        _hScroll = Math.Clamp(_hScroll, 0, MaxHScroll(in l));
        // Scrolling can move the item being renamed, so the edit box follows it.
        RepositionRename();
        Invalidate();
    }

    /// <summary>没有子文件夹时的引导面板：标题、说明、两个按钮，整体居中在面板里。</summary>
    private void PanelLayout(in Lay l, out Rectangle title, out Rectangle sub, out Rectangle primary, out Rectangle secondary)
    {
        var p = l.Panel;
        int cx = p.X + p.Width / 2, cy = p.Y + p.Height / 2;
        // The block is at most 420 DIP wide with 12 DIP margins, and sits above the centre, with
        // the title starting 86 DIP above the midpoint.
        int w = Math.Min(p.Width - P(24), P(420));
        title = new Rectangle(cx - w / 2, cy - P(86), w, P(32));
        sub = new Rectangle(cx - w / 2, title.Bottom + P(6), w, P(44));
        int bw1 = P(172), bw2 = P(112), bh = P(36), gap = P(10);
        // Both buttons and the 10 DIP gap are centred as one row below the subtitle.
        int bx = cx - (bw1 + gap + bw2) / 2, by = sub.Bottom + P(16);
        primary = new Rectangle(bx, by, bw1, bh);
        secondary = new Rectangle(bx + bw1 + gap, by, bw2, bh);
    }

    private void StrokeRound(Graphics g, Rectangle r, int radius, Color c, float width)
    {
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel offset and one-pixel shrink keep the stroke on pixel centres inside r.
        // The old smoothing mode is restored afterwards.
        using (var path = FinderTheme.Round(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f), radius))
        using (var pen = new Pen(c, width))
            g.DrawPath(pen, path);
        g.SmoothingMode = old;
    }

    // ===================== 绘制入口 =====================

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(FinderTheme.Content);
        // Only a message is drawn on error, or while loading before any column exists. During a
        // reload the existing columns keep being drawn.
        if (_rootError || (_rootLoading && _cols.Count == 0))
        {
            TextRenderer.DrawText(g, _rootError ? "打不开这个文件夹" : "正在读取…", FinderTheme.Small,
                new Rectangle(0, P(40), Width, P(24)), FinderTheme.TextTertiary,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        var l = ComputeLay();
        for (int ci = 0; ci < _cols.Count; ci++)
        {
            int x = ColX(in l, ci);
            // Columns scrolled completely out of view are skipped.
            if (x + l.W[ci] <= 0 || x >= Width) continue;
            DrawColumn(g, in l, ci, x);
        }
        // Splitters go only between columns, so n columns get n-1.
        for (int i = 0; i < _cols.Count - 1; i++)
            FinderTheme.DrawSplitter(g, SplitX(in l, i), l.ColTop, l.ColH, FadeOf(i), K);
        DrawAddBtn(g, in l);
        if (l.NoSub) DrawEmptyPanel(g, in l);
        DrawHBar(g, in l);
        DrawPills(g);
        DrawActionBar(g);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    // ===================== 拖入落地 =====================

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        // Target and effect are re-evaluated from the drop point. Files tracked during the drag
        // take precedence over reading the data object.
        var tgt = TargetFor(new Point(e.X, e.Y), out _, out _);
        var eff = tgt == null ? DragDropEffects.None : EffectFor(e, tgt);
        var files = _dragFiles ?? FileDropRules.GetFiles(e.Data);
        // Drag-in state is cleared before the checks, so it also ends when the drop is rejected.
        EndDragIn();
        // 落地时重新判一次：目标还在、效果不是 None、有有效的源。
        if (tgt == null || eff == DragDropEffects.None || files == null || files.Length == 0 || !Directory.Exists(tgt)) return;
        if (TestGuard.BlockFileOp(this, tgt, "拖放")) return;
        bool move = eff == DragDropEffects.Move;
        // Nothing happens if EffectiveSources leaves no entries for this target and mode.
        var srcs = EffectiveSources(files, tgt, move);
        if (srcs.Count == 0) return;
        e.Effect = eff;
        // The undo depth before the operation lets the callback report how many entries it added.
        // For example, 5 before and 6 after reports 1.
        int before = FileOps.UndoStackCount;
        // 完成回调可能在后台线程，回 UI 线程刷新后把入栈数和落点交给窗口（出结果岛、可撤销）。
        Action done = () => Post(() =>
        {
            StartLoad(false);
            FilesMoved?.Invoke(Math.Max(0, FileOps.UndoStackCount - before), tgt);
        });
        if (move) FileOps.Move(srcs, tgt, done);
        else FileOps.Copy(srcs, tgt, done);
    }

    // ===================== 原地改名 =====================

    private RenameEditBox RenameBox()
    {
        // The box is created on first use and shared by item and header renames. Closing it clears
        // all three rename keys and takes focus back unless the close came from losing focus.
        if (_rb != null) return _rb;
        _rb = new RenameEditBox
        {
            BlurError = msg => ShowToast(msg),
            Closed = fromBlur =>
            {
                _renamePath = _renameHeaderKey = _renameColKey = null;
                if (!fromBlur && CanFocus) Focus();
                Invalidate();
            },
        };
        return _rb;
    }

    /// <summary>改名提交：校验 → 测试护栏 → 落盘 → 刷新后选中新名字。返回 null = 成功。</summary>
    private string CommitRename(string path, string text, bool isHeader)
    {
        // Returns an error message, or null on success. A trimmed name equal to the current one
        // succeeds without touching the disk.
        var err = ColumnLogic.CheckNewName(path, text, p => File.Exists(p) || Directory.Exists(p));
        if (err != null) return err;
        string name = text.Trim();
        if (string.Equals(name, Path.GetFileName(path.TrimEnd('\\', '/')), StringComparison.Ordinal)) return null;
        if (TestGuard.BlockFileOp(this, ParentOf(path) ?? _root, "改名 " + Path.GetFileName(path))) return null;
        if (!FileOps.Rename(path, name, out var newPath)) return "改不了这个名字（可能被占用）";
        // For items, the new path is queued to be selected after the reload for up to 15 seconds.
        // Header renames queue nothing.
        if (!isHeader)
        {
            _pendingSelect = new List<string> { newPath };
            _pendingUntil = Environment.TickCount64 + 15000;
        }
        StartLoad(false);
        return null;
    }

    private bool BeginRenameItem(Column col, Item it)
    {
        // The rename keys must be set before TryRenameRect, which locates the target from them.
        // They are reset if no rectangle is found.
        if (col == null || it == null || !IsHandleCreated) return false;
        if (TestGuard.BlockFileOp(this, col.Key, "改名")) return false;
        EnsureVisible(col, it);
        var rb = RenameBox();
        string path = it.Path;
        rb.Commit = text => CommitRename(path, text, false);
        _renamePath = path;
        _renameColKey = col.Key;
        _renameHeaderKey = null;
        if (!TryRenameRect(out var r)) { _renamePath = _renameColKey = null; return false; }
        rb.Begin(this, r, it.Name, it.IsDir);
        Invalidate();
        return true;
    }

    private void BeginRenameHeader(Column col)
    {
        // Headers of Uncat columns are never renamed.
        if (col == null || col.Uncat || IsDisposed || !IsHandleCreated) return;
        if (TestGuard.BlockFileOp(this, _root, "分类改名")) return;
        var rb = RenameBox();
        string path = col.Key;
        rb.Commit = text => CommitRename(path, text, true);
        _renameHeaderKey = col.Key;
        _renamePath = _renameColKey = null;
        if (!TryRenameRect(out var r)) { _renameHeaderKey = null; return; }
        rb.Begin(this, r, col.Title, true);
        Invalidate();
    }

    /// <summary>改名框该放的位置：栏头改名放在标题上，项改名放在名字那一行。</summary>
    private bool TryRenameRect(out Rectangle r)
    {
        r = Rectangle.Empty;
        var l = ComputeLay();
        int h = Math.Max(RenameBox().PreferredHeight, P(22));
        if (_renameHeaderKey != null)
        {
            int ci = _cols.FindIndex(c => SamePath(c.Key, _renameHeaderKey));
            if (ci < 0) return false;
            int x = ColX(in l, ci) + P(12);
            // The header box starts 12 DIP into the column and stops 60 DIP before its right edge,
            // but is never narrower than 80 DIP.
            r = new Rectangle(x, l.ColTop + (l.HeaderH - h) / 2, Math.Max(P(80), l.W[ci] - P(60)), h);
            return true;
        }
        var col = ColByKey(_renameColKey);
        int idx = col == null ? -1 : IndexOfPath(col, _renamePath);
        if (col == null || idx < 0) return false;
        int cix = _cols.IndexOf(col);
        var g = GridFor(in l, cix);
        var name = NameRect(in g, CellRect(in l, in g, ColX(in l, cix), col, idx));
        // The item box is at least 120 DIP wide, otherwise the name width plus 16. It is centred
        // on the name row, so it may overhang the cell.
        int w = Math.Max(P(120), name.Width + P(16));
        r = new Rectangle(name.X + (name.Width - w) / 2, name.Y + (name.Height - h) / 2, w, h);
        return true;
    }

    /// <summary>布局变了（滚动、拖宽、重载）后让改名框跟着走；改的那一项没了就取消。</summary>
    private void RepositionRename()
    {
        if (_rb == null || !_rb.Active || _rb.Busy) return;
        // If the item or column being renamed can no longer be found, the edit is cancelled.
        if (!TryRenameRect(out var r)) { _rb.Cancel(true); return; }
        if (_rb.Bounds != r) _rb.Bounds = r;
    }

    private void EndRename(bool commit)
    {
        if (_rb == null || !_rb.Active) return;
        if (commit) _rb.Submit(true);
        else _rb.Cancel(true);
    }

    // ===================== 键盘动作 =====================

    private Item? FocusedItem(out Column? col)
    {
        col = FocusColumn();
        if (col == null) return null;
        var c = col;
        // Falls back to the first selected item in the focus column when the focus path is not in
        // it.
        return c.Items.FirstOrDefault(i => SamePath(i.Path, _focusPath))
               ?? c.Items.FirstOrDefault(i => _sel.Contains(i.Path));
    }

    /// <summary>Ctrl+A：先选满当前栏；当前栏已经全选时再按一次选满所有栏。</summary>
    private void SelectAllInColumn()
    {
        var col = FocusColumn();
        if (col == null) return;
        // Example: in a 3-item column with 2 selected, Ctrl+A selects those 3. Pressing again then
        // selects every item in every column. An empty column never counts as full.
        bool colFull = col.Items.Count > 0 && col.Items.All(i => _sel.Contains(i.Path));
        _sel.Clear();
        foreach (var c in colFull ? _cols : new List<Column> { col })
            foreach (var it in c.Items) _sel.Add(it.Path);
        _selCol = col.Key;
        // Focus moves to the column's first item if it is unset or unselected. The anchor is set
        // only when none exists.
        if (_focusPath == null || !_sel.Contains(_focusPath)) _focusPath = col.Items.FirstOrDefault()?.Path;
        _anchorPath ??= _focusPath;
        FireSelection();
    }

    /// <summary>Ctrl+←/→：焦点跳到左右有内容的那一栏，落在同样的行位置上。</summary>
    private void HopColumn(int dir)
    {
        var cur = FocusColumn();
        if (cur == null) return;
        int ci = _cols.IndexOf(cur);
        // A missing focus path gives -1, treated as index 0. The index is clamped to the target's
        // last item, so hopping from index 7 into a 3-item column lands on index 2. Empty columns
        // are skipped, and at the edge nothing happens.
        int idx = Math.Max(0, IndexOfPath(cur, _focusPath));
        for (int k = ci + dir; k >= 0 && k < _cols.Count; k += dir)
        {
            var c = _cols[k];
            if (c.Items.Count == 0) continue;
            MoveFocusToIndex(c, Math.Min(idx, c.Items.Count - 1), false);
            return;
        }
    }

    /// <summary>Ctrl+↑/↓：只挪焦点（虚线框），选中不变。</summary>
    private void MoveFocusOnly(int dy)
    {
        var col = FocusColumn();
        if (col == null || col.Items.Count == 0) return;
        var l = ComputeLay();
        var g = GridFor(in l, _cols.IndexOf(col));
        // The current index counts only when the selection column is the focus column; otherwise
        // focus goes to item 0. dy is scaled by PerRow, so one step moves a whole grid row,
        // clamped to both ends.
        int cur = SamePath(_selCol, col.Key) ? IndexOfPath(col, _focusPath) : -1;
        int next = cur < 0 ? 0 : Math.Clamp(cur + dy * g.PerRow, 0, col.Items.Count - 1);
        FocusOnly(col, col.Items[next]);
    }

    private void ToggleFocused()
    {
        var it = FocusedItem(out var col);
        if (it != null && col != null) ToggleItem(col, it);
    }

    private void OpenFocused()
    {
        var it = FocusedItem(out _);
        if (it == null) return;
        if (it.IsDir) NavigateRequested?.Invoke(it.Path);
        else OpenFileRequested?.Invoke(it.Path);
    }

    /// <summary>空格：把焦点栏里的文件排成一列交给预览，从焦点项开始看。</summary>
    private void PreviewFocused()
    {
        var it = FocusedItem(out var col);
        if (it == null || col == null || it.IsDir) return;
        // The preview list holds only files, so the start index is looked up in that filtered
        // list.
        var files = col.Items.Where(i => !i.IsDir).Select(i => i.Path).ToList();
        int idx = files.FindIndex(p => SamePath(p, it.Path));
        if (idx >= 0) PreviewRequested?.Invoke(files, idx);
    }

    /// <summary>菜单键 / Shift+F10：有选中弹项菜单（挂在焦点项下面），没有弹所在栏的空白处菜单。</summary>
    private void ShowMenuFromKeyboard()
    {
        var it = FocusedItem(out var col);
        var l = ComputeLay();
        if (it != null && col != null && _sel.Count > 0)
        {
            int ci = _cols.IndexOf(col);
            var g = GridFor(in l, ci);
            var cell = CellRect(in l, in g, ColX(in l, ci), col, col.Items.IndexOf(it));
            // Anchors the item menu 24 DIP inside the cell's left edge and just above its bottom,
            // clamped within the control.
            var pt = new Point(Math.Clamp(cell.X + P(24), 0, Math.Max(0, Width - 1)), Math.Clamp(cell.Bottom - P(4), 0, Math.Max(0, Height - 1)));
            ShowItemMenu(pt);
            return;
        }
        // Without a focused selection, the blank menu opens for the focus column, or else the
        // first column. This call takes screen coordinates, unlike ShowItemMenu above.
        int bi = col != null ? _cols.IndexOf(col) : (_cols.Count > 0 ? 0 : -1);
        if (bi >= 0) ShowBlankMenu(bi, PointToScreen(new Point(ColX(in l, bi) + P(24), l.ColTop + l.HeaderH + P(24))));
    }

    private void CopySelected(bool cut)
    {
        var paths = GetSelectedPaths();
        if (paths.Count == 0) return;
        if (TestGuard.Block(this, (cut ? "剪切" : "复制") + "（剪贴板）")) return;
        FileOps.CopyToClipboard(paths, cut);
        ShowToast($"已{(cut ? "剪切" : "复制")} {paths.Count} 项");
    }

    private void PasteIntoColumn()
    {
        // Pastes into the selection column's folder, or the board root when that column is not
        // found.
        string folder = ColByKey(_selCol)?.Key ?? _root;
        if (TestGuard.BlockFileOp(this, folder, "粘贴")) return;
        if (!FileOps.CanPaste()) return;
        PasteTo(folder);
    }

    private void DeleteSelected()
    {
        var paths = GetSelectedPaths();
        if (paths.Count == 0) return;
        if (TestGuard.BlockFileOp(this, ColByKey(_selCol)?.Key ?? _root, "移到回收站（Delete）")) return;
        // The reload is posted back once deletion completes. The toast is shown right away.
        FileOps.DeleteToRecycleBin(paths, () => Post(() => StartLoad(false)));
        ShowToast($"已把 {paths.Count} 项移到回收站，Ctrl+Z 可还原");
    }

    private void UndoLast()
    {
        if (TestGuard.Block(this, "Ctrl+Z 撤销")) return;
        if (!FileOps.CanUndo) return;
        // UndoBatch supplies the toast text, and the board reloads whether or not the undo
        // succeeded.
        FileOps.UndoBatch(out var msg);
        ShowToast(msg);
        StartLoad(false);
    }

    internal IFilesMenuHost CreateMenuHost(string folder, IReadOnlyList<string> paths) => new MenuHost(this, folder, paths);

    // ===================== 测试入口 =====================

    /// <summary>按路径找到栏里的那一项再选（自检用）。</summary>
    private void SelectOnly(Column c, string path)
    {
        // These path overloads resolve the item with SamePath and do nothing if it is absent.
        var it = c.Items.FirstOrDefault(i => SamePath(i.Path, path));
        if (it != null) SelectOnly(c, it);
    }

    private void ToggleItem(Column c, string path)
    {
        var it = c.Items.FirstOrDefault(i => SamePath(i.Path, path));
        if (it != null) ToggleItem(c, it);
    }

    /// <summary>看板跨栏多选自检（结果写 selftest_boardsel.txt 到 dir）。</summary>
    internal static void RunSelfTest(string dir) => _ = SelfTestBoardSel(dir);

    /// <summary>
    /// Aliases that pass through to capture, frame hashing and the multi-select demo render.
    /// </summary>
    private static Bitmap SnapshotView(BoardView v) => CaptureControl(v);

    private static int FrameSignature(Bitmap b) => FrameHash(b);

    private static Task<Bitmap> PromoMultiSelCore() => RenderMultiSelectDemoAsync();
}
