using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 细滚动条：贴在目标控件右边缘内侧的 6 px 圆角滑块，只在目标内容比可视区高时出现；
/// 拖滑块或在目标里滚轮都会滚动目标。
/// </summary>
public class ThinScrollBar : Control
{
    private const int W = 6;
    private readonly Control _target;
    private bool _hover;
    /// <summary>
    /// -1 means no drag is in progress; otherwise it holds the distance from the thumb's top to the
    /// grab point.
    /// </summary>
    private int _dragOffset = -1;

    /// <summary>给 target 挂上一条细滚动条（放在 target 的父控件里，跟着 target 移动和改尺寸）。</summary>
    public static ThinScrollBar Attach(Control target)
    {
        var bar = new ThinScrollBar(target);
        // The bar lives in the target's parent, so it has to be added again whenever the target
        // moves to another parent.
        target.ParentChanged += (_, _) => bar.Mount();
        target.LocationChanged += (_, _) => bar.Sync();
        target.SizeChanged += (_, _) => bar.Sync();
        target.VisibleChanged += (_, _) => bar.Sync();
        target.Layout += (_, _) => bar.Sync();
        if (target is ScrollableControl sc) sc.Scroll += (_, _) => bar.Sync();
        // Wheel scrolling moves the content without any move or size event, so the bar syncs here
        // as well.
        target.MouseWheel += (_, _) => bar.Sync();
        target.Disposed += (_, _) => bar.Dispose();
        bar.Mount();
        return bar;
    }

    private ThinScrollBar(Control target)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        _target = target;
        Visible = false;
    }

    private void Mount()
    {
        // Adds the bar only when it isn't already in that parent, so repeated ParentChanged events
        // don't add it twice.
        if (_target.Parent != null && Parent != _target.Parent) _target.Parent.Controls.Add(this);
        Sync();
    }

    /// <summary>内容高、可视高、当前滚动位置；目标不能滚时内容高 = 可视高。</summary>
    private (int content, int view, int pos) Measure()
    {
        int view = _target.ClientSize.Height;
        if (_target is ScrollableControl sc && sc.AutoScroll)
            return (Math.Max(view, sc.DisplayRectangle.Height), view, -sc.AutoScrollPosition.Y);
        return (view, view, 0);
    }

    private void Sync()
    {
        if (Parent == null) return;
        var (content, view, _) = Measure();
        // Inset 2 px from the target's right, top and bottom edges; a target shorter than 4 px
        // gives a zero-height bar.
        Bounds = new Rectangle(_target.Right - W - 2, _target.Top + 2, W, Math.Max(0, _target.Height - 4));
        Visible = _target.Visible && content > view;
        // The bar is a sibling of the target, so it has to be brought in front of it to stay
        // visible.
        if (Visible) { BringToFront(); Invalidate(); }
    }

    private Rectangle Thumb
    {
        get
        {
            var (content, view, pos) = Measure();
            // Thumb height is view/content of the track, with a 24 px floor; e.g. track 200, view
            // 200, content 800 gives 50, and at pos 600 of max 600 the thumb sits at y 150.
            int h = Math.Max(24, Height * view / Math.Max(1, content));
            int y = (Height - h) * pos / Math.Max(1, content - view);
            return new Rectangle(0, y, W, h);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        var t = Thumb;
        // A press off the thumb centres the thumb under the cursor before jumping there.
        _dragOffset = t.Contains(e.Location) ? e.Y - t.Y : t.Height / 2;
        ScrollTo(e.Y);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragOffset >= 0 && e.Button == MouseButtons.Left) ScrollTo(e.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragOffset = -1;
    }

    private void ScrollTo(int mouseY)
    {
        if (_target is not ScrollableControl sc) return;
        var (content, view, _) = Measure();
        int track = Math.Max(1, Height - Thumb.Height);
        // Maps the thumb top back onto 0..content-view across the free track length.
        int pos = Math.Clamp((mouseY - _dragOffset) * (content - view) / track, 0, content - view);
        // AutoScrollPosition reads back negative but is set with positive values, hence the
        // negated X.
        sc.AutoScrollPosition = new Point(-sc.AutoScrollPosition.X, pos);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = ZenithGlassRenderer.CreateCapsulePath(Thumb);
        using var b = new SolidBrush(Color.FromArgb(_hover || _dragOffset >= 0 ? 140 : 80, 255, 255, 255));
        g.FillPath(b, path);
    }
}
