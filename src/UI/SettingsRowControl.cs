/*
 * A settings row that paints its own title, optional subtitle, hover highlight and divider, and
 * hosts action controls inside the Body panel. When a Body child changes size, position or
 * visibility, or when the row resizes, LayoutBody sizes Body to the bounding box of its children
 * and pins it to the right, centred vertically. Painting narrows the text so it stops 12 px short
 * of the leftmost visible child. Hover is rechecked against the cursor when the mouse leaves the
 * row or a child, because moving onto a child raises a leave on the row.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 设置行：左边标题 + 一行说明，右边放操作控件（开关、按钮、下拉……），底下一条细分隔线。
/// 操作控件放进 <see cref="Body"/>：Body 跟着内容定大小，贴右边 14 px、垂直居中。
/// 鼠标移上去整行微微提亮；Dimmed / 禁用时文字变灰。
/// </summary>
public class SettingsRowControl : Control
{
    /// <summary>
    /// One padding value serves as the left text inset, the gap to the right of Body, and the inset
    /// at both ends of the divider.
    /// </summary>
    private const int Pad = 14;
    private static Font? _titleFont, _subFont;
    private static Font TitleFont => _titleFont ??= ZenithFontManager.Create(10f);
    private static Font SubFont => _subFont ??= ZenithFontManager.Create(8.5f);

    private string _title = "", _subtitle = "";
    /// <summary>
    /// _hover follows the mouse; _forceHover paints the hover look whatever the mouse does.
    /// </summary>
    private bool _showDivider = true, _dimmed, _hover, _forceHover;

    /// <summary>右侧操作区。</summary>
    public Panel Body { get; } = new() { BackColor = Color.Transparent, Size = Size.Empty };

    public SettingsRowControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(380, 48);
        // ControlAdded fires only for direct children of Body, and each of them gets the layout
        // and hover handlers from Watch.
        Body.ControlAdded += (_, e) => { Watch(e.Control); LayoutBody(); };
        Body.ControlRemoved += (_, _) => LayoutBody();
        Controls.Add(Body);
    }

    public SettingsRowControl(string title, string subtitle, Control? action, bool sep = true) : this()
    {
        // Null title or subtitle becomes an empty string, the same as in the property setters.
        _title = title ?? "";
        _subtitle = subtitle ?? "";
        _showDivider = sep;
        if (action != null)
        {
            // The action is moved to Body's origin so that Body's bounding box equals the action's
            // own size.
            action.Location = Point.Empty;
            Body.Controls.Add(action);
        }
    }

    public string Title { get => _title; set { _title = value ?? ""; Invalidate(); } }
    public string Subtitle { get => _subtitle; set { _subtitle = value ?? ""; Invalidate(); } }
    public bool ShowDivider { get => _showDivider; set { _showDivider = value; Invalidate(); } }
    /// <summary>整行文字变灰（功能暂不可用，但控件还能看）。</summary>
    public bool Dimmed { get => _dimmed; set { _dimmed = value; Invalidate(); } }
    /// <summary>不管鼠标在不在，按悬停样子画（量重画耗时用）。</summary>
    public bool ForceHover { get => _forceHover; set { _forceHover = value; Invalidate(); } }

    /// <summary>圆角路径（设置页画圆角底框用）。</summary>
    public static GraphicsPath RoundRect(Rectangle r, int radius) => ZenithGlassRenderer.CreateRoundedPath(r, radius);

    private void Watch(Control c)
    {
        c.SizeChanged += (_, _) => LayoutBody();
        c.LocationChanged += (_, _) => LayoutBody();
        c.VisibleChanged += (_, _) => LayoutBody();
        c.MouseLeave += (_, _) => RecheckHover();
    }

    private void LayoutBody()
    {
        int w = 0, h = 0;
        foreach (Control c in Body.Controls)
        {
            // Right and Bottom include each child's offset inside Body. Hidden children are
            // counted too, because this loop does not check visibility.
            w = Math.Max(w, c.Right);
            h = Math.Max(h, c.Bottom);
        }
        // Example: a 380×48 row holding one 44×24 switch puts Body at (380 − 14 − 44, (48 − 24) /
        // 2) = (322, 12).
        Body.Bounds = new Rectangle(Width - Pad - w, (Height - h) / 2, w, h);
        Invalidate();
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        base.OnControlAdded(e);
        // Children added directly to the row rather than to Body also get a leave handler for the
        // hover recheck; Body's own children get theirs in Watch.
        if (e.Control != Body) e.Control.MouseLeave += (_, _) => RecheckHover();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        LayoutBody();
    }

    private void RecheckHover()
    {
        // A cursor over a child still counts as inside, because only the row's client rectangle is
        // tested.
        bool h = ClientRectangle.Contains(PointToClient(Cursor.Position));
        if (h != _hover) { _hover = h; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); RecheckHover(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e) => DrawTo(e.Graphics, 0, 0);

    /// <summary>把这一行画到 g 的 (x, y) 处（不含子控件）。</summary>
    public void DrawTo(Graphics g, int x, int y)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A disabled row never shows the hover fill, even when ForceHover is set.
        if ((_hover || _forceHover) && Enabled)
        {
            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(x, y, Width - 1, Height - 1), 8);
            using var b = new SolidBrush(Color.FromArgb(10, 255, 255, 255));
            g.FillPath(b, path);
        }

        // 文字右边界：让开右侧所有子控件
        int right = x + Width - Pad;
        // Every visible child with non-zero width, Body included, pulls the text limit to 12 px
        // left of that child. An empty Body has width 0 and is skipped.
        foreach (Control c in Controls)
            if (c.Visible && c.Width > 0) right = Math.Min(right, x + c.Left - 12);
        bool grey = _dimmed || !Enabled;
        var titleColor = grey ? Color.FromArgb(120, ZenithGlassCapsuleRenderer.TextPrimary) : ZenithGlassCapsuleRenderer.TextPrimary;
        // The subtitle colour is a fixed RGB value; a greyed row only lowers its alpha from 255 to
        // 100.
        var subColor = Color.FromArgb(grey ? 100 : 255, 150, 156, 168);
        const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        // Text width is the space from the left pad to that limit, clamped to 0 on very narrow
        // rows.
        int w = Math.Max(0, right - x - Pad);
        if (_subtitle.Length == 0)
            TextRenderer.DrawText(g, _title, TitleFont, new Rectangle(x + Pad, y, w, Height), titleColor, flags);
        else
        {
            // Title (20 px), a 1 px gap and subtitle (17 px) form a 38 px block that is centred
            // vertically; in a 48 px row, top is y + 5.
            int top = y + (Height - 38) / 2;
            TextRenderer.DrawText(g, _title, TitleFont, new Rectangle(x + Pad, top, w, 20), titleColor, flags);
            TextRenderer.DrawText(g, _subtitle, SubFont, new Rectangle(x + Pad, top + 21, w, 17), subColor, flags);
        }

        if (_showDivider)
        {
            using var pen = new Pen(Color.FromArgb(14, 255, 255, 255));
            // The divider sits on the last pixel row, inset by Pad at both ends.
            g.DrawLine(pen, x + Pad, y + Height - 1, x + Width - Pad, y + Height - 1);
        }
    }
}

/// <summary>同款设置行（导出设置那一类）；设置页画圆角框时用它的 RoundRect。</summary>
public class ExportSettingsRowControl : SettingsRowControl
{
}
