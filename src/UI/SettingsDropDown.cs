/*
 * A self-painted drop-down. The box shows the selected item's text and a chevron. A click builds a
 * new context menu listing every item, with a tick on the current one. Choosing an entry goes
 * through the SelectedIndex setter, which turns out-of-range values into −1, ignores no-op changes
 * and raises both change events in order. Each menu is disposed after it closes.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 设置页的下拉框：圆角浅玻璃框里显示当前项和一个向下箭头，点一下在下面弹出选项菜单。
/// 改 SelectedIndex（点选或代码）会触发 SelectedIndexChanged 和 SelectedChanged。
/// </summary>
public class SettingsDropDown : Control
{
    private static Font? _font;
    /// <summary>
    /// One font shared by all instances, created the first time it is needed.
    /// </summary>
    private static Font BoxFont => _font ??= ZenithFontManager.Create(9f);

    /// <summary>
    /// −1 means nothing is selected; the box then paints empty text.
    /// </summary>
    private int _selected = -1;
    private bool _hover;

    /// <summary>选项（按 ToString() 显示）。</summary>
    public List<object> Items { get; } = new();

    public event EventHandler? SelectedIndexChanged;
    public event EventHandler? SelectedChanged;

    public SettingsDropDown()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(160, 28);
        Cursor = Cursors.Hand;
    }

    public SettingsDropDown(int width, int height) : this() => Size = new Size(width, height);

    public SettingsDropDown(string[] items, int width) : this()
    {
        Width = width;
        SetItems(items);
    }

    public void SetItems(string[] items)
    {
        Items.Clear();
        Items.AddRange(items);
        // The index is kept if it is still in range, even though the item at that index may now be
        // different. No change event is raised here.
        if (_selected >= Items.Count) _selected = -1;
        Invalidate();
    }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range values, such as 5 with 3 items, clear the selection to −1 instead of
            // throwing.
            if (value < -1 || value >= Items.Count) value = -1;
            // Setting the current index again raises no events.
            if (value == _selected) return;
            _selected = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (!Enabled || Items.Count == 0) return;
        var menu = new ZenithContextMenuStrip(false);
        for (int i = 0; i < Items.Count; i++)
        {
            // The loop variable is copied so that each menu action sets its own index rather than
            // the final value of i.
            int idx = i;
            // Unselected entries are indented with spaces so their labels line up with the ticked
            // one.
            menu.AddText((i == _selected ? "✓ " : "    ") + Items[i], () => SelectedIndex = idx);
        }
        // Dispose is queued to the message loop with BeginInvoke rather than run inside the Closed
        // handler.
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
        // The menu opens 2 px below the box's bottom edge, aligned to its left side.
        menu.Show(this, new Point(0, Height + 2));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 7))
        {
            using var fill = new SolidBrush(Color.FromArgb(_hover && Enabled ? 34 : 22, 255, 255, 255));
            g.FillPath(fill, path);
            using var pen = new Pen(Color.FromArgb(_hover && Enabled ? 54 : 32, 255, 255, 255));
            g.DrawPath(pen, path);
        }
        // Null items show as empty text.
        var text = _selected >= 0 ? Items[_selected]?.ToString() ?? "" : "";
        var fg = Enabled ? ZenithGlassCapsuleRenderer.TextPrimary : ZenithGlassCapsuleRenderer.TextMuted;
        // The text area starts 10 px in and ends 24 px before the right edge, which leaves room
        // for the chevron centred 16 px from the right.
        TextRenderer.DrawText(g, text, BoxFont, new Rectangle(10, 0, Width - 34, Height), fg,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        // 向下的小箭头
        float cx = Width - 16, cy = Height / 2f;
        using var chevron = new Pen(fg, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The three points form a V 8 px wide and 4 px tall, centred on (cx, cy).
        g.DrawLines(chevron, new[] { new PointF(cx - 4, cy - 2), new PointF(cx, cy + 2), new PointF(cx + 4, cy - 2) });
    }
}
