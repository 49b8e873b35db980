/*
 * Draws and runs a custom pop-up menu chain: a root menu from ShowAt and nested submenus opened by
 * hovering or choosing items that provide a Children factory. Each level measures its rows in
 * LayoutRows, places itself with ShowNear and paints rows, icons, checks, hints and segment
 * buttons in OnPaint, which also records segment hit rectangles for OnMouseUp. Levels link through
 * _parent and _child; CloseChain on the root closes the whole chain, and Fire always does that
 * before running an item's action. A static _root ensures a new ShowAt first closes any chain
 * still open, and losing focus to anything outside the chain closes it too.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 待办 / 笔记 / 猫窝一族的弹出菜单：自绘的圆角卡片，配色随待办皮肤深浅。支持分隔线、小标题、
/// 图标、勾选、提示、危险项、分段按钮和子菜单（悬停展开）。点中一项先收起整串菜单再执行。
/// </summary>
internal sealed class TodoMenuWindow : Form
{
    private const int RowH = 32, SepH = 9, HeadH = 26, Pad = 6, MinW = 180, MaxW = 360;

    /// <summary>
    /// The root of the chain currently open, if any; cleared by CloseChain on that root.
    /// </summary>
    private static TodoMenuWindow? _root;

    private readonly List<GeniusMenuItem> _items;
    private readonly TodoMenuWindow? _parent;
    private readonly TodoInk _ink;
    private readonly bool _dark;
    private readonly List<Rectangle> _rows = new();
    /// <summary>
    /// Rebuilt on every paint, so segment clicks hit only what was last drawn.
    /// </summary>
    private readonly List<(Rectangle R, GeniusMenuSegment Seg)> _segs = new();
    private TodoMenuWindow? _child;
    /// <summary>
    /// Index of the highlighted row, or -1; separators and headers are never hover targets.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Set when this level is being closed on purpose, so its OnDeactivate does not close the whole
    /// chain in response.
    /// </summary>
    private bool _closingChain;

    public static void ShowAt(List<GeniusMenuItem> items, int x, int y)
    {
        // Closing the previous chain can fail if its windows are already gone; that is ignored so
        // the new menu still opens.
        try { _root?.CloseChain(); } catch { }
        var m = new TodoMenuWindow(items, null);
        _root = m;
        m.ShowNear(new Point(x, y), null);
    }

    private TodoMenuWindow(List<GeniusMenuItem> items, TodoMenuWindow? parent)
    {
        _items = items ?? new List<GeniusMenuItem>();
        _parent = parent;
        _dark = NoteStore.Skin() == "dark";
        _ink = TodoCenterWindow.InkFor(_dark);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = _dark ? Color.FromArgb(40, 40, 42) : Color.FromArgb(250, 250, 252);
        Font = Services.ZenithFontManager.Create(9.5f);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            // WS_EX_TOOLWINDOW keeps the menu out of the taskbar and Alt+Tab.
            cp.ExStyle |= 0x00000080;    // WS_EX_TOOLWINDOW
            return cp;
        }
    }

    private int S(double dip) => (int)Math.Round(dip * MonoDpi.Of(this) / 96.0);

    private void ShowNear(Point at, Rectangle? besideRow)
    {
        // Layout comes first because the placement below depends on the measured Width and Height.
        LayoutRows();
        var wa = Screen.FromPoint(at).WorkingArea;
        int x = at.X, y = at.Y;
        // 子菜单放在行的右边，放不下翻到父菜单左边；根菜单在点的右下，放不下往回收
        if (besideRow is { } row && x + Width > wa.Right) x = row.Left - Width;
        x = Math.Max(wa.Left, Math.Min(x, wa.Right - Width));
        // A submenu that would run past the bottom is pinned to the bottom edge; a root menu flips
        // to open upward from the point.
        if (y + Height > wa.Bottom) y = besideRow.HasValue ? wa.Bottom - Height : Math.Max(wa.Top, y - Height);
        Location = new Point(x, Math.Max(wa.Top, y));
        using (var path = TodoCenterWindow.RR(new RectangleF(0, 0, Width, Height), S(12)))
            Region = new Region(path);
        // Submenus are shown owned by their parent menu.
        if (_parent != null) Show(_parent); else Show();
        Activate();
    }

    private void LayoutRows()
    {
        _rows.Clear();
        using var g = CreateGraphics();
        // Width starts at the minimum and grows to the widest row; e.g. at 96 DPI a 100 px label
        // with an icon needs 160 px, so the 180 px minimum wins.
        int w = S(MinW), y = S(Pad);
        foreach (var it in _items)
        {
            int h = S(it.IsSeparator ? SepH : it.IsHeader ? HeadH : RowH);
            _rows.Add(new Rectangle(S(Pad), y, 0, h));
            y += h;
            if (it.IsSeparator) continue;
            // Horizontal room reserved beside the label: 60 DIP with an icon, 36 without, plus the
            // hint, chevron or check if present.
            int tw = (int)g.MeasureString(it.Text ?? "", Font).Width + S(it.HasIcon ? 60 : 36);
            if (!string.IsNullOrEmpty(it.Hint)) tw += (int)g.MeasureString(it.Hint, Font).Width + S(16);
            if (it.HasChildren || it.Checked) tw += S(18);
            if (it.HasSegments) tw = Math.Max(tw, it.Segments!.Sum(s => (int)g.MeasureString(s.Label, Font).Width + S(20)) + S(24));
            w = Math.Max(w, tw);
        }
        // Capped at MaxW, and each row rectangle is then widened to the final width minus padding
        // on both sides.
        w = Math.Min(w, S(MaxW));
        for (int i = 0; i < _rows.Count; i++) _rows[i] = new Rectangle(_rows[i].X, _rows[i].Y, w - S(Pad) * 2, _rows[i].Height);
        ClientSize = new Size(w, y + S(Pad));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (var border = new Pen(_ink.Line, 1f))
        using (var path = TodoCenterWindow.RR(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), S(12)))
            g.DrawPath(border, path);
        _segs.Clear();
        using var hintFont = Services.ZenithFontManager.Create(8.5f);
        using var headFont = Services.ZenithFontManager.Create(8.5f, FontStyle.Bold);
        for (int i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            var r = _rows[i];
            if (it.IsSeparator)
            {
                using var line = new Pen(_ink.Line, 1f);
                g.DrawLine(line, r.Left + S(6), r.Top + r.Height / 2, r.Right - S(6), r.Top + r.Height / 2);
                continue;
            }
            if (it.IsHeader)
            {
                TextRenderer.DrawText(g, it.Text, headFont, new Rectangle(r.Left + S(10), r.Top, r.Width - S(20), r.Height), _ink.Ter,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                continue;
            }
            bool hot = i == _hover && it.Enabled && !it.HasSegments;
            // The row that owns an open submenu stays highlighted while the pointer is in that
            // submenu.
            if (hot || (_child != null && i == _hover))
                using (var b = new SolidBrush(_ink.FillHov))
                using (var hp = TodoCenterWindow.RR(r, S(8))) g.FillPath(b, hp);
            // Disabled items use the tertiary colour, danger items the overdue colour.
            var fg = !it.Enabled ? _ink.Ter : it.Danger ? _ink.Overdue : _ink.Text;
            int tx = r.Left + S(10);
            if (it.IconImage != null) { g.DrawImage(it.IconImage, tx, r.Top + (r.Height - S(16)) / 2, S(16), S(16)); tx += S(24); }
            else if (!string.IsNullOrEmpty(it.Icon)) { GeniusIcons.Draw(g, it.Icon, new RectangleF(tx + S(1), r.Top + (r.Height - S(14)) / 2f, S(14), S(14)), fg, 1.5f); tx += S(24); }
            if (it.HasSegments)
            {
                int sx = tx;
                foreach (var seg in it.Segments!)
                {
                    int sw = TextRenderer.MeasureText(seg.Label, Font).Width + S(14);
                    var sr = new Rectangle(sx, r.Top + S(4), sw, r.Height - S(8));
                    using (var sb = new SolidBrush(seg.Selected ? TodoCenterWindow.SmartYellow : _ink.Fill))
                    using (var sp = TodoCenterWindow.RR(sr, S(7))) g.FillPath(sb, sp);
                    TextRenderer.DrawText(g, seg.Label, Font, sr, seg.Selected ? Color.FromArgb(29, 29, 31) : _ink.Text,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                    _segs.Add((sr, seg));
                    sx += sw + S(4);
                }
                continue;
            }
            // Right-side elements are laid out leftwards from the row's right edge: chevron or
            // check, then the hint; the label gets what remains, at least 10 px.
            int right = r.Right - S(10);
            if (it.HasChildren)
            {
                GeniusIcons.Draw(g, "chevron-right", new RectangleF(right - S(6), r.Top + (r.Height - S(10)) / 2f, S(6), S(10)), _ink.Sec, 1.6f);
                right -= S(18);
            }
            else if (it.Checked)
            {
                GeniusIcons.Draw(g, "check", new RectangleF(right - S(11), r.Top + (r.Height - S(9)) / 2f, S(11), S(9)), _ink.Accent, 1.8f);
                right -= S(18);
            }
            if (!string.IsNullOrEmpty(it.Hint))
            {
                int hw = TextRenderer.MeasureText(it.Hint, hintFont).Width;
                TextRenderer.DrawText(g, it.Hint, hintFont, new Rectangle(right - hw, r.Top, hw, r.Height), _ink.Ter, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                right -= hw + S(10);
            }
            TextRenderer.DrawText(g, ZenithGlassRenderer.SanitizeGdiString(it.Text ?? ""), Font, new Rectangle(tx, r.Top, Math.Max(10, right - tx), r.Height), fg,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    private int RowAt(Point p)
    {
        for (int i = 0; i < _rows.Count; i++)
            if (_rows[i].Contains(p) && !_items[i].IsSeparator && !_items[i].IsHeader) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SetHover(RowAt(e.Location), true);
    }

    private void SetHover(int i, bool openChild)
    {
        if (i == _hover) return;
        _hover = i;
        Cursor = i >= 0 && _items[i].Enabled ? Cursors.Hand : Cursors.Default;
        Invalidate();
        // Keyboard moves and mouse-leave only change the highlight; pointer moves also replace the
        // open submenu.
        if (!openChild) return;
        CloseChild();
        // The Children factory is called each time, so a submenu always reflects current state.
        if (i >= 0 && _items[i].Enabled && _items[i].Children is { } make) OpenChild(i, make());
    }

    private void OpenChild(int i, List<GeniusMenuItem> items)
    {
        if (items.Count == 0) return;
        var r = RectangleToScreen(_rows[i]);
        _child = new TodoMenuWindow(items, this);
        // The submenu starts at this menu's right edge, with its first row level with the hovered
        // row; the row rectangle spans this menu's width so a flip lands on its left side.
        _child.ShowNear(new Point(Right - S(2), r.Top - S(Pad)), new Rectangle(Left, r.Top, Width, r.Height));
    }

    private void CloseChild()
    {
        var c = _child;
        _child = null;
        // Closes the whole sub-chain below first, marking each level as closing on purpose so its
        // OnDeactivate does not react.
        if (c != null && !c.IsDisposed) { c._closingChain = true; c.CloseChild(); c.Close(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // While a submenu is open the highlight stays, so moving the pointer into it keeps its
        // parent row lit.
        if (_child == null) SetHover(-1, false);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        foreach (var (sr, seg) in _segs)
            if (sr.Contains(e.Location)) { Fire(seg.OnClick); return; }
        int i = RowAt(e.Location);
        if (i < 0) return;
        Choose(i);
    }

    private void Choose(int i)
    {
        var it = _items[i];
        if (!it.Enabled || it.HasSegments) return;
        if (it.HasChildren)
        {
            // Choosing a parent item opens its submenu if needed and gives it focus instead of
            // running an action.
            if (_child == null && it.Children is { } make) OpenChild(i, make());
            _child?.Activate();
            return;
        }
        Fire(it.OnClick);
    }

    /// <summary>先收起整串菜单，再执行动作（动作里常会再开窗口）。</summary>
    private void Fire(Action? a)
    {
        // The chain closes before the action runs, so windows the action opens aren't closed by
        // the menu losing focus; action exceptions are logged, not thrown.
        RootOf().CloseChain();
        if (a == null) return;
        try { a(); }
        catch (Exception ex) { NoteStore.Log("todo menu action failed: " + ex.Message); }
    }

    private TodoMenuWindow RootOf()
    {
        var m = this;
        while (m._parent != null) m = m._parent;
        return m;
    }

    private void CloseChain()
    {
        _closingChain = true;
        CloseChild();
        if (!IsDisposed) Close();
        if (ReferenceEquals(_root, this)) _root = null;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        switch (e.KeyCode)
        {
            case Keys.Escape:
                if (_parent != null) { _parent.CloseChild(); _parent.Activate(); } else CloseChain();
                break;
            case Keys.Left:
                if (_parent != null) { _parent.CloseChild(); _parent.Activate(); }
                break;
            case Keys.Down:
            case Keys.Up:
            {
                int step = e.KeyCode == Keys.Down ? 1 : -1, j = _hover;
                // Moves one step at a time with wrap-around, skipping separators, headers and
                // disabled items; from no highlight, Down lands on the first selectable row. The
                // loop is bounded by the item count.
                for (int n = 0; n < _items.Count; n++)
                {
                    j = (j + step + _items.Count) % _items.Count;
                    if (!_items[j].IsSeparator && !_items[j].IsHeader && _items[j].Enabled) break;
                }
                SetHover(j, false);
                break;
            }
            case Keys.Right:
            case Keys.Enter:
                if (_hover >= 0) Choose(_hover);
                break;
            // Other keys return here, so they are not marked handled.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        if (_closingChain || IsDisposed) return;
        // 焦点交给了自己这一串里的另一层（子菜单 / 父菜单）就不收
        BeginInvoke(() =>
        {
            if (_closingChain || IsDisposed) return;
            for (var f = ActiveForm as TodoMenuWindow; f != null; f = f._parent)
                if (ReferenceEquals(f.RootOf(), RootOf())) return;
            // Reached only when the newly active form is not a menu of this chain.
            RootOf().CloseChain();
        });
    }
}
