/*
 * A segmented picker that maps each label to a number. The constructor picks the segment whose
 * value is closest to current. Clicking a different segment selects it and passes its value to the
 * callback, and hovering only tints a segment. Segments split the inner width evenly.
 * SetBoundsCore keeps the control at least as wide as its labels need, so any narrower size the
 * caller sets is widened.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 分段选择（如 慢 ｜ 标准 ｜ 快）：每段对应一个数值，点哪段就选哪段并回调它的数值。
/// 初始选中离 current 最近的一段。宽度至少放得下所有文字。
/// </summary>
public class SettingsSegmented : Control
{
    private static Font? _font;
    private static Font SegFont => _font ??= ZenithFontManager.Create(8.5f);

    private readonly string[] _labels;
    private readonly double[] _values;
    private readonly Action<double> _onChange;
    /// <summary>
    /// _selected starts at segment 0; _hot is −1 while no segment is hovered.
    /// </summary>
    private int _selected, _hot = -1;

    public SettingsSegmented(string[] labels, double[] values, double current, Action<double> onChange)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        _labels = labels;
        _values = values;
        _onChange = onChange;
        // The strict < keeps the earlier segment on a tie. With values 0.5, 1, 1.5 and current
        // 1.25, index 1 wins, because 0.25 is not less than 0.25.
        for (int i = 1; i < values.Length; i++)
            if (Math.Abs(values[i] - current) < Math.Abs(values[_selected] - current)) _selected = i;
        // Width 0 is widened to PreferredWidth by SetBoundsCore, since _labels is set by this
        // point.
        Size = new Size(0, 28);
    }

    /// <summary>每段文字宽 + 左右各 10 像素。</summary>
    private int PreferredWidth
    {
        get
        {
            // The starting 4 px matches the 2 px frame inset on each side that Segment uses.
            int w = 4;
            foreach (var l in _labels) w += TextRenderer.MeasureText(l, SegFont).Width + 20;
            return w;
        }
    }

    protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
    {
        // _labels 为空时是基类构造里的第一次定尺寸
        if (_labels != null) width = Math.Max(width, PreferredWidth);
        base.SetBoundsCore(x, y, width, height, specified);
    }

    private Rectangle Segment(int i)
    {
        int inner = Width - 4;
        // Both edges come from i and i + 1 with integer math, so segments tile without gaps. For
        // example, inner width 100 with 3 labels gives edges 2, 35, 68 and 102.
        int x0 = 2 + inner * i / _labels.Length, x1 = 2 + inner * (i + 1) / _labels.Length;
        return new Rectangle(x0, 2, x1 - x0, Height - 5);
    }

    private int HitTest(Point p)
    {
        for (int i = 0; i < _labels.Length; i++) if (Segment(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int h = HitTest(e.Location);
        // Repaints only when the hovered segment changes.
        if (h != _hot) { _hot = h; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = -1; Invalidate(); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int i = HitTest(e.Location);
        // A click on the already selected segment, outside every segment, or on a disabled control
        // does nothing.
        if (i < 0 || i == _selected || !Enabled) return;
        _selected = i;
        Invalidate();
        // Only clicks call onChange; the initial selection made in the constructor never does.
        _onChange(_values[i]);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 7))
        {
            using var fill = new SolidBrush(Color.FromArgb(16, 255, 255, 255));
            g.FillPath(fill, path);
            using var pen = new Pen(Color.FromArgb(28, 255, 255, 255));
            g.DrawPath(pen, path);
        }
        for (int i = 0; i < _labels.Length; i++)
        {
            var r = Segment(i);
            // The selected segment gets a stronger fill (alpha 58) than a hovered one (alpha 20).
            if (i == _selected || i == _hot)
            {
                using var path = ZenithGlassRenderer.CreateRoundedPath(r, 6);
                using var b = new SolidBrush(Color.FromArgb(i == _selected ? 58 : 20, 255, 255, 255));
                g.FillPath(b, path);
            }
            var fg = i == _selected ? ZenithGlassCapsuleRenderer.TextPrimary : ZenithGlassCapsuleRenderer.TextSecondary;
            TextRenderer.DrawText(g, _labels[i], SegFont, r, fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }
}
