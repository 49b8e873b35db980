/*
 * Paints the board's columns and handles their resizing, sizing, saved state and test hooks. Each
 * column gets a header (colour dot, title, item count, selection badge), a clipped body that draws
 * only the rows in view, and a vertical scroll thumb. The same file draws the add button, the
 * empty-folder panel, the horizontal bar and the drop-hint pill. Splitter hover and drag feed a
 * timer-driven fade, and a drag must run BeginSplitDrag, DragSplitTo, EndSplitDrag in that order.
 * Column widths and thumbnail size are saved to BoardViewLayoutStore, while saved scroll and
 * selection are held until the columns exist. All of it reads the shared _cols, _sel and scroll
 * fields through the ComputeLay layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.UI.Files;

// 看板视图 = 横向分栏浏览器：当前文件夹下的每个子文件夹是一栏。
sealed partial class BoardView : Control, IFilesView
{
    // ===================== 绘制 =====================

    private void DrawColumn(Graphics g, in Lay l, int ci, int x)
    {
        var col = _cols[ci];
        int w = l.W[ci];
        // Per-column cell geometry (body top, body height, row stride, cells per row) that the
        // body, cells and scroll thumb below all rely on.
        var grid = GridFor(in l, ci);
        var rect = new Rectangle(x, l.ColTop, w, l.ColH);

        using (var bg = new SolidBrush(FinderTheme.LaneBg)) g.FillRectangle(bg, rect);

        // The orange tint marks the column under an incoming drag, and only that column.
        bool dropHere = _dragIn && _dropCol == ci;
        if (dropHere)
        {
            using var hb = new SolidBrush(Color.FromArgb(FinderTheme.Dark ? 38 : 30, DropOrange));
            g.FillRectangle(hb, rect);
        }

        // While the inline rename box edits this column's header, the title and count are left
        // undrawn so the box is not painted over text.
        bool renamingHeader = _rb != null && _rb.Active && _renameHeaderKey != null && SamePath(_renameHeaderKey, col.Key);

        int tx = x + P(16);
        // The uncategorised column never gets a dot. SafeColor turns a failed colour lookup into
        // no dot instead of an exception during paint.
        string? color = col.Uncat ? null : SafeColor(col.Key);
        if (color != null)
        {
            int dot = P(8);
            using var db = new SolidBrush(FolderColors.ParseColor(color, FinderTheme.Accent));
            // Centres the dot in the header. With HeaderH 40 and an 8 px dot, it sits 16 px below
            // ColTop.
            g.FillEllipse(db, tx, l.ColTop + (l.HeaderH - dot) / 2, dot, dot);
            tx += dot + P(8);
        }

        const TextFormatFlags measure = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

        // The count stays empty until the column has loaded, which also hides the selection badge.
        // A truncated listing shows e.g. "500+".
        string count = col.Loaded ? col.Items.Count.ToString() + (col.Truncated ? "+" : "") : "";
        // The last column keeps a wider right margin whenever NoSub is false. Every other case
        // keeps P(16).
        int rightPad = ci == _cols.Count - 1 && !l.NoSub ? P(42) : P(16);
        int avail = Math.Max(10, x + w - rightPad - tx);
        int countW = count.Length > 0
            ? TextRenderer.MeasureText(g, count, FinderTheme.Small, new Size(P(200), P(30)), measure).Width + P(6)
            : 0;
        // The title gets its measured width plus 2, capped so the count still fits. Example: avail
        // 200, countW 30, measured 250 gives titleW 170, and the ellipsis cuts the rest.
        int titleW = Math.Min(
            TextRenderer.MeasureText(g, col.Title, FinderTheme.BodyBold, new Size(P(2000), P(30)), measure).Width + P(2),
            Math.Max(10, avail - countW));
        Color titleColor = dropHere ? DropOrange : FinderTheme.Text;

        if (!renamingHeader)
            TextRenderer.DrawText(g, col.Title, FinderTheme.BodyBold, new Rectangle(tx, l.ColTop, titleW, l.HeaderH), titleColor,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

        // The count is drawn only when title plus count fit in avail, with 6 px of slack. A capped
        // title always fits (170 + 30 = 200). With avail 30 and countW 30, titleW floors at 10 and
        // 40 > 36 hides the count.
        if (count.Length > 0 && !renamingHeader && titleW + countW <= avail + P(6))
        {
            TextRenderer.DrawText(g, count, FinderTheme.Small, new Rectangle(tx + titleW + P(6), l.ColTop, P(60), l.HeaderH), FinderTheme.TextTertiary,
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // Only computed when there is a selection, because it scans every item in the column.
            int selCount = _sel.Count == 0 ? 0 : col.Items.Count(i => _sel.Contains(i.Path));
            if (selCount > 0)
            {
                string selText = $"已选 {selCount}";
                int sx = tx + titleW + countW + P(4);
                int sw = TextRenderer.MeasureText(g, selText, FinderTheme.Small, new Size(P(200), P(30)), measure).Width + P(4);
                // The badge may run up to 8 px into the right margin. Past that it is skipped
                // rather than clipped.
                if (sx + sw <= x + w - rightPad + P(8))
                    TextRenderer.DrawText(g, selText, FinderTheme.Small, new Rectangle(sx, l.ColTop, sw, l.HeaderH), FinderTheme.Accent,
                        TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }

        var body = new Rectangle(x, grid.BodyTop, w, l.ColH - l.HeaderH);
        // The clip is saved and restored so it does not cut off the scroll hairline and thumb
        // drawn after the body.
        GraphicsState state = g.Save();
        try
        {
            g.SetClip(body);
            if (col.Items.Count == 0)
            {
                // Priority is error, then still loading, then an empty loaded column that invites
                // a drop.
                string hint = col.Error ? "打不开这个分类" : !col.Loaded ? "正在读取…" : "拖到这里归类";
                TextRenderer.DrawText(g, hint, FinderTheme.Small, new Rectangle(body.X, body.Y + P(24), body.Width, P(24)), FinderTheme.TextTertiary,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            }
            else
            {
                // Visible rows only. Subtracting Inset keeps a partly scrolled first row, and
                // lastRow + 1 adds the row below. Example: Stride 100, Scroll 250, Inset 10, BodyH
                // 400, PerRow 3 gives rows 2 to 6, so indices 6 up to min(Count-1, 20).
                int firstRow = Math.Max(0, (col.Scroll - Inset) / grid.Stride);
                int lastRow = (col.Scroll + grid.BodyH) / grid.Stride;
                int first = firstRow * grid.PerRow;
                int last = Math.Min(col.Items.Count - 1, (lastRow + 1) * grid.PerRow - 1);
                for (int i = first; i <= last; i++)
                    DrawCell(g, in l, in grid, col, ci, i, CellRect(in l, in grid, x, col, i));
            }
        }
        finally
        {
            g.Restore(state);
        }

        // The hairline under the header appears only once the body has scrolled away from the top.
        if (col.Scroll > 0)
        {
            using var pen = new Pen(FinderTheme.Hairline, 1f);
            g.DrawLine(pen, x, grid.BodyTop - 1, x + w - 1, grid.BodyTop - 1);
        }

        int max = MaxScroll(in grid, col);
        if (max > 0)
        {
            int content = ContentH(in grid, col);
            // Thumb length is BodyH squared over content height, never under P(28). BodyH 400 with
            // content 1600 gives 100.
            int th = Math.Max(P(28), grid.BodyH * grid.BodyH / Math.Max(1, content));
            // Computed in long so the product cannot overflow. The thumb moves linearly from
            // BodyTop at scroll 0 to BodyTop + BodyH - th at max.
            int ty = grid.BodyTop + (int)((long)(grid.BodyH - th) * col.Scroll / max);
            var bar = new Rectangle(rect.Right - P(8), ty, P(3), th);
            FinderTheme.FillRound(g, bar, P(2), Color.FromArgb(_hotCol == ci ? 120 : 70, FinderTheme.TextSecondary));
        }
    }

    /// <summary>
    /// Any exception from the colour store becomes null, meaning no dot.
    /// </summary>
    private static string? SafeColor(string path)
    {
        try { return FolderColors.GetColor(path); }
        catch { return null; }
    }

    private void DrawCell(Graphics g, in Lay l, in Grid grid, Column c, int ci, int idx, Rectangle cell)
    {
        // Skips cells wholly outside the body, such as those in the extra row that DrawColumn
        // includes.
        if (cell.Bottom < grid.BodyTop || cell.Top > grid.BodyTop + grid.BodyH) return;

        var it = c.Items[idx];
        bool selected = _sel.Contains(it.Path);
        Rectangle thumb = ThumbRect(in grid, cell);
        Rectangle shown = thumb;

        if (it.IsDir)
        {
            // Folders draw as a glyph of at most 72 px, centred in the thumb area. A failed colour
            // lookup keeps the default colour.
            int s = Math.Min(Math.Min(thumb.Width, thumb.Height), P(72));
            shown = new Rectangle(thumb.X + (thumb.Width - s) / 2, thumb.Y + (thumb.Height - s) / 2, s, s);
            Color folderColor = FolderGlyph.DefaultColor;
            try { folderColor = FolderColors.ParseColor(FolderColors.GetColor(it.Path), FolderGlyph.DefaultColor); }
            catch { }
            FolderGlyph.Draw(g, shown, folderColor, false);
        }
        else if (it.Media)
        {
            Bitmap? bmp = null;
            bool pending = false;
            try
            {
                // Three outcomes: a ready bitmap is drawn, a pending load shows a rounded
                // placeholder, and otherwise the file's shell icon is used. A throw counts as
                // neither ready nor pending.
                bmp = ThumbnailCacheService.GetMediaThumbnailAsync(it.Path, thumb.Width, thumb.Height, P(6), out pending, 0L, false, 0, FinderTheme.Dark);
            }
            catch { }

            if (bmp != null)
            {
                // The bitmap is centred at its own size, and `shown` tracks it so the selection
                // ring hugs the real image.
                shown = new Rectangle(thumb.X + (thumb.Width - bmp.Width) / 2, thumb.Y + (thumb.Height - bmp.Height) / 2, bmp.Width, bmp.Height);
                g.DrawImage(bmp, shown);
                StrokeRound(g, shown, P(6), FinderTheme.ThumbEdge, 1f);
            }
            else if (pending)
            {
                FinderTheme.FillRound(g, thumb, P(6), FinderTheme.ThumbPlaceholder);
            }
            else
            {
                DrawFileIcon(g, it, thumb);
            }
        }
        else
        {
            DrawFileIcon(g, it, thumb);
        }

        // A selected cell gets a solid ring of at least 2 px. A focus ring appears only when the
        // control has focus and both the item and its column match the focus path and selection
        // column.
        if (selected)
            StrokeRound(g, Rectangle.Inflate(shown, P(2), P(2)), P(8), FinderTheme.Accent, Math.Max(2f, P(2)));
        else if (Focused && SamePath(_focusPath, it.Path) && SamePath(_selCol, c.Key))
            StrokeRound(g, Rectangle.Inflate(shown, P(2), P(2)), P(8), Color.FromArgb(140, FinderTheme.Accent), 1f);

        // The name is hidden for the item being renamed inline.
        bool renaming = _rb != null && _rb.Active && SamePath(_renamePath, it.Path);
        if (!renaming)
            TextRenderer.DrawText(g, it.Name, FinderTheme.Body, NameRect(in grid, cell), selected ? FinderTheme.Accent : FinderTheme.TextSecondary,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter);

        // A folder under the drag gets a full-cell orange fill and outline, marking it as the drop
        // target.
        if (_dragIn && it.IsDir && _dropCol == ci && _dropFolderIdx == idx)
        {
            FinderTheme.FillRound(g, cell, P(8), Color.FromArgb(FinderTheme.Dark ? 50 : 36, DropOrange));
            StrokeRound(g, cell, P(8), DropOrange, 1f);
        }
    }

    private void DrawFileIcon(Graphics g, Item it, Rectangle tb)
    {
        // Icon side is at most 64 px. Under 8 px nothing is drawn.
        int s = Math.Min(Math.Min(tb.Width, tb.Height), P(64));
        if (s < 8) return;
        var r = new Rectangle(tb.X + (tb.Width - s) / 2, tb.Y + (tb.Height - s) / 2, s, s);
        try
        {
            // The shell icon index is looked up once and kept on the Item, with -1 meaning not yet
            // looked up.
            if (it.IconIndex < 0)
                it.IconIndex = ShellIcons.GetFileIconAndType(it.Name).Item1;
            // Requests at least a 32 px bitmap, and falls back to ShellIcons.DrawLarge when none
            // comes back. Any exception leaves the cell without an icon.
            Bitmap? icon = ShellIcons.GetIconBitmap(it.IconIndex, Math.Max(32, s));
            if (icon != null) g.DrawImage(icon, r);
            else ShellIcons.DrawLarge(g, it.IconIndex, r);
        }
        catch { }
    }

    private void DrawAddBtn(Graphics g, in Lay l)
    {
        // Nothing is drawn when the layout has no add button or the button is scrolled fully off
        // either side.
        if (!AddBtnRect(in l, out var r)) return;
        if (r.Right < 0 || r.Left > Width) return;
        bool hot = _hotKind == HitKind.AddBtn;
        if (hot)
        {
            using var b = new SolidBrush(FinderTheme.FieldSelected);
            g.FillEllipse(b, r);
        }
        TextRenderer.DrawText(g, "\uE710", FinderTheme.Icon12, r, hot ? FinderTheme.Text : FinderTheme.TextSecondary,
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    private void DrawEmptyPanel(Graphics g, in Lay l)
    {
        // Title, text and both button rectangles come from PanelLayout, so drawing follows its
        // geometry.
        PanelLayout(in l, out var title, out var sub, out var primary, out var secondary);
        TextRenderer.DrawText(g, "把这里的文件分成几类", FinderTheme.Title, title, FinderTheme.Text,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, "每一类是这个文件夹里的一个子文件夹，\n在系统的“打开 / 上传”对话框里也是分好的。", FinderTheme.Small, sub, FinderTheme.TextSecondary,
            TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);

        bool hotPrimary = _hotKind == HitKind.BtnPrimary;
        bool hotSecondary = _hotKind == HitKind.BtnSecondary;
        Color accent = FinderTheme.Accent;
        // On hover, the primary button darkens 12% toward black.
        FinderTheme.FillRound(g, primary, P(10), hotPrimary ? FinderTheme.Blend(accent, Color.Black, 0.12f) : accent);
        TextRenderer.DrawText(g, "人物 / 场景 / 道具", FinderTheme.BodyBold, primary, Color.White,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
        FinderTheme.FillRound(g, secondary, P(10), hotSecondary ? FinderTheme.FieldSelected : FinderTheme.Field);
        TextRenderer.DrawText(g, "自己起名…", FinderTheme.Body, secondary, FinderTheme.Text,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    private void DrawHBar(Graphics g, in Lay l)
    {
        // The horizontal bar is drawn only when the columns are wider than the view.
        if (MaxHScroll(in l) <= 0) return;
        HBarRects(in l, out var track, out var thumb);
        FinderTheme.FillRound(g, track, track.Height / 2, Color.FromArgb(30, FinderTheme.TextSecondary));
        // The thumb is brighter while hovered or dragged.
        FinderTheme.FillRound(g, thumb, thumb.Height / 2,
            Color.FromArgb(_hotKind == HitKind.HBar || _hbarDrag ? 150 : 100, FinderTheme.TextSecondary));
    }

    private void DrawPills(Graphics g)
    {
        // The pill shows only during an incoming drag with a non-empty hint.
        string? text = _dragIn ? _dropHint : null;
        if (string.IsNullOrEmpty(text)) return;
        Size sz = TextRenderer.MeasureText(g, text, FinderTheme.Small, new Size(Math.Max(40, Width - P(60)), P(30)),
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        // Width is the text width plus 28, capped at Width - P(40), and the pill is centred 24 px
        // above the bottom edge.
        int w = Math.Min(Width - P(40), sz.Width + P(28));
        int h = P(30);
        var r = new Rectangle((Width - w) / 2, Height - h - P(24), w, h);
        FinderTheme.FillRound(g, r, h / 2, Color.FromArgb(214, 30, 31, 34));
        TextRenderer.DrawText(g, text, FinderTheme.Small, r, Color.White,
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Clamps scroll only once columns exist, then keeps the rename box aligned with its cell
        // after the resize.
        if (_cols.Count > 0) ClampScroll();
        RepositionRename();
    }

    // ===================== 分隔线 / 列宽 / 格子大小 =====================

    private int CurThumbDip => _thumbOverride ?? BoardViewLayoutStore.ThumbDip;

    private void InitSplit()
    {
        // Hooks the fade timer once, and TickFade drives splitter brightness from then on.
        _fadeTimer.Tick += (_, _) => TickFade();
    }

    private void DisposeSplit()
    {
        _fadeTimer.Dispose();
        // The pending thumbnail size is written here because disposing the debounce timer would
        // drop a save that has not fired yet.
        _saveThumbTimer?.Dispose();
        _tip?.Dispose();
        if (_thumbOverride is int t) BoardViewLayoutStore.SetThumbDip(t);
    }

    private void StartFade()
    {
        if (!IsDisposed && !_fadeTimer.Enabled) _fadeTimer.Start();
    }

    private float FadeOf(int i)
    {
        // _splitForce pins one splitter to full brightness regardless of hover.
        if (i == _splitForce) return 1f;
        // 「减弱动态效果」：分隔线不渐变，只有亮和不亮。
        if (!SystemInformation.UIEffectsEnabled)
            return i < 0 || i >= _reduceOn.Count || !_reduceOn[i] ? 0f : 1f;
        // An index with no fade entry yet, or -1, is dark.
        if (i < 0 || i >= _fades.Count) return 0f;
        return _fades[i].Fade;
    }

    private void TickFade()
    {
        if (IsDisposed) { _fadeTimer.Stop(); return; }

        // One splitter per gap, so n = column count - 1, and zero when there are no columns.
        int n = Math.Max(0, _cols.Count - 1);
        while (_fades.Count < n)
        {
            _fades.Add(new FinderTheme.SplitterFade());
            _reduceOn.Add(false);
        }

        bool reduce = !SystemInformation.UIEffectsEnabled;
        bool active = false;
        bool dirty = false;
        for (int i = 0; i < n; i++)
        {
            bool hot = i == _splitHot;
            bool drag = i == _splitDrag;
            // Update runs every tick even in reduced mode, so the fade state stays in step if
            // effects are turned back on.
            bool changed = _fades[i].Update(hot, drag);
            if (reduce)
            {
                // 悬停 150ms 才亮，拖动时立刻亮
                bool on = drag || hot && !(Environment.TickCount64 - _splitHotSince < 150);
                if (on != _reduceOn[i])
                {
                    _reduceOn[i] = on;
                    dirty = true;
                }
            }
            else
            {
                dirty |= changed;
            }
            // The timer keeps running while any splitter is hovered, dragged or still above 0.001
            // fade, and stops itself afterwards.
            if (hot || drag || _fades[i].Fade > 0.001f) active = true;
        }

        if (dirty) Invalidate();
        if (!active) _fadeTimer.Stop();
    }

    private void SetSplitHot(int i)
    {
        if (i == _splitHot) return;
        _splitHot = i;
        // Records when hovering began, for the 150 ms delay in reduced-motion mode.
        _splitHotSince = Environment.TickCount64;
        StartFade();
    }

    private void BeginSplitDrag(int idx, int x)
    {
        // Start width is the laid-out pixel width, so the drag is relative even for columns with
        // no saved width.
        var lay = ComputeLay();
        if (idx < 0 || idx >= lay.W.Length) return;
        _splitDrag = idx;
        _splitStartX = x;
        _splitStartW = lay.W[idx];
        // Capture keeps mouse moves coming while the pointer leaves the control mid-drag.
        Capture = true;
        StartFade();
        Invalidate();
    }

    private void DragSplitTo(int x)
    {
        if (_splitDrag < 0 || _splitDrag >= _cols.Count) return;
        // New width is the start width plus the pointer delta, clamped in pixels, then divided by
        // K and rounded. Example: start 300, moved +50, K 1.5 gives 350 px and 233.
        int dip = (int)Math.Round(Math.Clamp(_splitStartW + x - _splitStartX, P(MinColDip), P(MaxColDip)) / (double)K);
        var col = _cols[_splitDrag];
        // Unchanged widths skip the reclamp and repaint.
        if (col.WidthDip == dip) return;
        col.WidthDip = dip;
        ClampScroll();
        RepositionRename();
        Invalidate();
    }

    private void EndSplitDrag()
    {
        _splitDrag = -1;
        Capture = false;
        // Widths are written once at the end of a drag, not on every move.
        SaveWidths();
        StartFade();
        Invalidate();
    }

    private void SaveWidths()
    {
        // Saved per root and keyed by column title, case-insensitive. Columns with WidthDip 0 are
        // left out, and of duplicate titles the last one wins.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _cols)
            if (c.WidthDip > 0) map[c.Title] = c.WidthDip;
        BoardViewLayoutStore.SetWidths(_root, map);
    }

    private void ResetWidths()
    {
        // WidthDip 0 marks a column as having no explicit width. The stored map for this root is
        // emptied as well.
        foreach (var c in _cols) c.WidthDip = 0;
        BoardViewLayoutStore.SetWidths(_root, new Dictionary<string, int>());
        ClampScroll();
        RepositionRename();
        Invalidate();
    }

    private void ApplySavedWidths()
    {
        var map = BoardViewLayoutStore.GetWidths(_root);
        // Only columns without an explicit width take a stored value, and each stored value is
        // clamped to the allowed range.
        if (map.Count == 0) return;
        foreach (var c in _cols)
            if (c.WidthDip <= 0 && map.TryGetValue(c.Title, out int w))
                c.WidthDip = Math.Clamp(w, MinColDip, MaxColDip);
    }

    private void ChangeThumb(int deltaDip)
    {
        int cur = CurThumbDip;
        // Thumbnail size is clamped to 88 to 240. Steps that hit the limit return early and change
        // nothing.
        int next = Math.Clamp(cur + deltaDip, 88, 240);
        if (next == cur) return;
        _thumbOverride = next;
        ClampScroll();
        RepositionRename();
        Invalidate();

        // 连续调整时只在停下 500ms 后写一次
        if (_saveThumbTimer == null)
        {
            _saveThumbTimer = new System.Windows.Forms.Timer { Interval = 500 };
            _saveThumbTimer.Tick += (_, _) =>
            {
                _saveThumbTimer.Stop();
                if (_thumbOverride is int t) BoardViewLayoutStore.SetThumbDip(t);
            };
        }
        // Each call restarts the 500 ms timer, so a run of changes causes one write with the final
        // value.
        _saveThumbTimer.Stop();
        _saveThumbTimer.Start();
    }

    private void UpdateTip()
    {
        try
        {
            if (_hotKind == HitKind.AddBtn)
            {
                var lay = ComputeLay();
                if (AddBtnRect(in lay, out var r))
                {
                    // The tooltip is created lazily, shown for 2500 ms left of and below the add
                    // button, and hidden once when hover leaves it.
                    _tip ??= new ToolTip { ShowAlways = true };
                    _tip.Show("新建分类", this, r.Left - P(20), r.Bottom + P(6), 2500);
                    _tipShown = true;
                }
            }
            else if (_tipShown)
            {
                _tip?.Hide(this);
                _tipShown = false;
            }
        }
        catch { }
    }

    // ===================== 测试 / 演示入口 =====================

    internal int ColumnCount => _cols.Count;

    internal void PromoHoverSplitter(int i)
    {
        // Pins a splitter on through FadeOf, where -1 releases the pin.
        _splitForce = i;
        Invalidate();
    }

    internal void PromoSetWidths(params int[] dips)
    {
        for (int i = 0; i < _cols.Count && i < dips.Length; i++)
            _cols[i].WidthDip = dips[i] > 0 ? Math.Clamp(dips[i], MinColDip, MaxColDip) : 0;
        ClampScroll();
        Invalidate();
    }

    internal int DebugSplitterX(int i)
    {
        var lay = ComputeLay();
        // Returns -1 when there is no such splitter, including whenever NoSub is set.
        if (!lay.NoSub && i >= 0 && i < _cols.Count - 1) return SplitX(in lay, i);
        return -1;
    }

    internal int DebugColumnWidthDip(int i)
    {
        var lay = ComputeLay();
        // Converts the laid-out pixel width back with K and rounds it.
        if (i >= 0 && i < lay.W.Length) return (int)Math.Round(lay.W[i] / (double)K);
        return -1;
    }

    // ===================== 状态保存 / 恢复 =====================

    internal FileTabViewState CaptureState()
    {
        var s = new FileTabViewState { Folder = _root, ViewKind = "board", HScroll = _hScroll };
        // Vertical scroll is saved by column key, so it can be matched to rebuilt columns later.
        foreach (var c in _cols) s.ColumnScroll[c.Key] = c.Scroll;
        s.Selected.AddRange(SelectionSnapshot());
        s.Focused = FocusedPath;
        return s;
    }

    internal void RestoreState(FileTabViewState s)
    {
        // Any state not saved from the board view is ignored.
        if (s == null || s.ViewKind != "board") return;
        // 栏没建出来先记着，建出来再补回去
        _stPending = s;
        // A newer call replaces the pending state. It is retried every 80 ms for up to 15 s, and
        // the first attempt runs at once.
        _stUntil = Environment.TickCount64 + 15000;
        if (_stTimer == null)
        {
            _stTimer = new System.Windows.Forms.Timer { Interval = 80 };
            _stTimer.Tick += (_, _) => StateTick();
        }
        _stTimer.Start();
        StateTick();
    }

    private void StateTick()
    {
        var s = _stPending;
        if (s == null || IsDisposed) { _stTimer?.Stop(); return; }
        if (Environment.TickCount64 > _stUntil)
        {
            _stPending = null;
            _stTimer?.Stop();
            return;
        }
        // Keeps waiting until columns exist, loading has finished, and the control has a handle,
        // is visible and has width.
        if (_cols.Count == 0 || IsLoading || !IsHandleCreated || !Visible || Width <= 0) return;

        _stPending = null;
        _stTimer?.Stop();
        // State is applied once. It is dropped if the tab now shows another folder, comparing
        // paths without trailing separators.
        if (!SamePath(_root.TrimEnd('\\', '/'), s.Folder.TrimEnd('\\', '/'))) return;
        try { ApplyState(s); }
        catch (Exception) { }
    }

    private void ApplyState(FileTabViewState s)
    {
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in _cols)
            foreach (var it in c.Items)
                present.Add(it.Path);

        // Keeps only selected paths that still exist in some column. The old focus survives only
        // if it is among them, otherwise the first kept path takes focus.
        var sel = s.Selected.Where(present.Contains).ToList();
        if (sel.Count > 0)
        {
            string focus = s.Focused != null && sel.Contains(s.Focused, StringComparer.OrdinalIgnoreCase) ? s.Focused : sel[0];
            ApplySelection(sel, focus);
        }

        foreach (var c in _cols)
            if (s.ColumnScroll.TryGetValue(c.Key, out int v)) c.Scroll = v;

        _hScroll = s.HScroll;
        ClampScroll();
        RepositionRename();
        Invalidate();
    }

    internal List<string> DebugColumnKeys() => _cols.Select(c => c.Key).ToList();

    internal int DebugHScroll() => _hScroll;

    /// <summary>
    /// -1 when no column has that key.
    /// </summary>
    internal int DebugColScroll(string key) => ColByKey(key)?.Scroll ?? -1;

    internal void DebugSetScroll(int h, string key, int v)
    {
        var c = ColByKey(key);
        if (c != null) c.Scroll = v;
        _hScroll = h;
        ClampScroll();
        Invalidate();
    }

    // ---------- 数据 ----------
    private sealed class Item
    {
        public string Name = "", Path = "";
        public bool IsDir, Media;
        public long Length;
        public DateTime Time;
        /// <summary>
        /// -1 means the shell icon index has not been looked up yet.
        /// </summary>
        public int IconIndex = -1;
    }
    private sealed class Column
    {
        public string Key = "", Title = "";
        public List<Item> Items = new();
        public bool Uncat, Loaded, Error, Truncated;
        public int Scroll;
        /// <summary>
        /// Zero means the column has no explicit width.
        /// </summary>
        public int WidthDip;
    }


    // 只负责把「在哪里干活」固定成这个视图。菜单项所有分支共用，别在上层再包一层判断。
    private sealed class MenuHost : IFilesMenuHost
    {
        private readonly BoardView _v;
        private readonly string _folder;
        private readonly IReadOnlyList<string> _paths;
        /// <summary>
        /// Binds a menu to this view, the folder it acts in and a fixed list of selected paths.
        /// </summary>
        public MenuHost(BoardView v, string folder, IReadOnlyList<string> paths)
        { _v = v; _folder = folder; _paths = paths; }

        public Control Owner => _v;
        public string CurrentFolder => _folder;
        public IReadOnlyList<string> SelectedPaths => _paths;
        public bool IsTestInstance => TestGuard.IsTest(_v);
        public bool IsSearchMode => false;
        public void AfterTagChange() => _v.Invalidate();
        public bool AddViewSortItems(ZenithContextMenuStrip menu) => false;
        public void OpenPaths(IReadOnlyList<string> paths)
        {
            foreach (var p in paths)
            {
                // Decides per path at call time: existing directories navigate, everything else is
                // opened as a file.
                if (System.IO.Directory.Exists(p)) _v.NavigateRequested?.Invoke(p);
                else _v.OpenFileRequested?.Invoke(p);
            }
        }
        public void OpenInNewTab(string folder) => _v.OpenInNewTabRequested?.Invoke(folder);
        /// <summary>
        /// The path argument is unused. Rename starts 150 ms later on the view's current selection.
        /// </summary>
        public void BeginRename(string path) => _v.Defer(() => _v.BeginRename(), delayMs: 150);
        public void NewFolder() => _v.NewFolderIn(_folder);
        public void RefreshAfterChange() => _v.Post(() => _v.StartLoad(restoreSelection: false));
        public void Status(string message) => _v.ShowToast(message);

        // 看板：作用于完整路径。
        public IReadOnlyList<(string path, string title)> SiblingFolders => _v.AbSiblingFolders();
        public void MoveTo(string folder) => _v.MoveSelectionTo(folder);
        public void CopyTo(string folder) => _v.CopySelectionTo(folder);

        /// <summary>
        /// The new item is queued for selection after the posted reload, for up to 15 s.
        /// </summary>
        public void AfterNewItem(string newPath)
        {
            _v._pendingSelect = new List<string>(1) { newPath };
            _v._pendingUntil = Environment.TickCount64 + 15000;
            _v.Post(() => _v.StartLoad(restoreSelection: false));
        }

        public void BeforeShellMenu() => _v._menuOpen = true;
        /// <summary>
        /// Restarting the debounce timer schedules its next run after the shell menu closes.
        /// </summary>
        public void AfterShellMenu() { _v._menuOpen = false; _v._debounce.Stop(); _v._debounce.Start(); }
    }

    // ---------- 看板专属标签 ----------
    private static readonly string[] AbLabels = { "移到", "复制到", "移到回收站" };
    /// <summary>
    /// Matches AbLabels by index.
    /// </summary>
    private static readonly string[] AbIcons  = { "folder", "copy", "trash" };

    private static readonly Color DropOrange = Color.FromArgb(255, 159, 10);

    // ===================== 测试辅助：截图与像素摘要 =====================

    internal static int FrameHash(Bitmap b) // 隔点取样的像素摘要
    {
        // Samples every 13th column and every 11th row from (3,3) into a 31-multiplier hash.
        // Overflow wraps under unchecked, so equal frames give equal values.
        int h = 17;
        for (int y = 3; y < b.Height; y += 11)
            for (int x = 3; x < b.Width; x += 13)
                h = unchecked(h * 31 + b.GetPixel(x, y).ToArgb());
        return h;
    }

    internal static Bitmap CaptureControl(Control c)
    {
        var _o = new Bitmap(c.Width, c.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The white fill sits behind the control's paint, and the caller owns and must dispose the
        // bitmap.
        using (var g = Graphics.FromImage(_o)) g.Clear(Color.White);
        c.Refresh(); // 等它真画出来
        c.DrawToBitmap(_o, new Rectangle(0, 0, c.Width, c.Height));
        return _o;
    }

    internal static async Task WaitUntil(Func<bool> cond, int ms = 10000)
    { for (int i = 0; i < ms/100 && !cond(); i++) await Task.Delay(100); }
}
