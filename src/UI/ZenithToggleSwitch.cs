/*
 * A two-state switch control whose knob slides between off and on. The Checked setter is the
 * single place the state changes. It raises CheckedChanged and either starts a timer that steps
 * the knob position toward the new state or, before the control is shown, jumps straight there.
 * OnPaint derives the track colour and knob position from that position.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 设置页的开关：开 = 强调色轨道，关 = 半透明白轨道；白色圆钮滑过去（约 120 ms）。
/// 点击或空格切换；代码改 Checked 也会触发 CheckedChanged。
/// </summary>
public class ZenithToggleSwitch : Control
{
    private bool _checked;
    private float _pos;          // 0 = 关，1 = 开（动画中间值）
    private bool _hover;
    /// <summary>
    /// Each 15 ms tick moves the knob position by 0.125 toward the target.
    /// </summary>
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 15 };

    public event EventHandler? CheckedChanged;

    public ZenithToggleSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        Size = new Size(40, 22);
        Cursor = Cursors.Hand;
        _anim.Tick += (_, _) =>
        {
            float target = _checked ? 1f : 0f;
            _pos += Math.Sign(target - _pos) * 0.125f;
            // Going from 0 to 1, after seven ticks the position is 0.875, within 0.126 of the
            // target. It then snaps to 1 and the timer stops, about 105 ms in all.
            if (Math.Abs(target - _pos) < 0.126f) { _pos = target; _anim.Stop(); }
            Invalidate();
        };
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            // Assigning the current value does nothing and raises no event.
            if (_checked == value) return;
            _checked = value;
            // 还没显示出来时不播动画，直接到位
            if (IsHandleCreated && Visible) _anim.Start();
            else _pos = value ? 1f : 0f;
            Invalidate();
            // Raised alike for clicks, Space and assignments from code.
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Enabled) Checked = !Checked;
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Handled on key release. Selectable, set in the constructor, lets the control take focus
        // so it receives the key at all.
        if (e.KeyCode == Keys.Space && Enabled) Checked = !Checked;
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var track = new Rectangle(0, 0, Width - 1, Height - 1);
        var on = GeniusSkins.AccentColor;
        var off = Color.FromArgb(_hover ? 70 : 52, 255, 255, 255);
        // The track colour blends from the off colour to the accent colour by knob position, so it
        // changes along with the slide. When disabled, its alpha is halved.
        var fill = ZenithGlassCapsuleRenderer.BlendColor(off, on, _pos);
        if (!Enabled) fill = Color.FromArgb(fill.A / 2, fill);
        using (var path = ZenithGlassRenderer.CreateCapsulePath(track))
        using (var b = new SolidBrush(fill))
            g.FillPath(b, path);

        int d = Height - 4;
        // At the default 40x22 size the knob is 18 pixels across and its x runs from 2 when off to
        // 20 when on. The shadow is the same circle one pixel lower.
        float x = 2 + _pos * (Width - 4 - d);
        using (var shadow = new SolidBrush(Color.FromArgb(40, 0, 0, 0))) g.FillEllipse(shadow, x, 3, d, d);
        using (var knob = new SolidBrush(Enabled ? Color.White : Color.FromArgb(150, 255, 255, 255))) g.FillEllipse(knob, x, 2, d, d);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _anim.Dispose();
        base.Dispose(disposing);
    }
}
