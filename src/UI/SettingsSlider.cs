/*
 * A horizontal slider drawn as a track and a round knob whose diameter is Height − 6. Mouse down,
 * dragging and the arrow keys all go through the Value setter. That setter clamps to 0..MaxValue
 * and raises ValueChanged only when the number changes. Releasing the mouse after a press, and
 * every arrow key press, raise Committed. SetValueSilently changes the value with no events.
 * Lowering MaxValue below the current value clamps it through the setter, so ValueChanged does
 * fire in that case.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 细滑块：0‒MaxValue，已走过的一段用强调色；拖动时每一步触发 ValueChanged，松手触发 Committed。
/// 左右方向键每次 1。SetValueSilently 只改数值不发事件。
/// </summary>
public class SettingsSlider : Control
{
    private int _value, _max = 100;
    private bool _dragging, _hover;

    public event EventHandler? ValueChanged;
    /// <summary>拖完松手（或键盘改完）时触发，适合在这里保存。</summary>
    public event EventHandler? Committed;

    public SettingsSlider()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.Selectable, true);
        BackColor = Color.Transparent;
        Size = new Size(180, 20);
        Cursor = Cursors.Hand;
    }

    public int MaxValue
    {
        get => _max;
        // The maximum is at least 1, which also keeps OnPaint and ValueAt from dividing by zero.
        set { _max = Math.Max(1, value); if (_value > _max) Value = _max; Invalidate(); }
    }

    public int Value
    {
        get => _value;
        set
        {
            value = Math.Clamp(value, 0, _max);
            if (value == _value) return;
            _value = value;
            Invalidate();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void SetValueSilently(int value)
    {
        // Clamped the same way as Value, but with no equality check and no event.
        _value = Math.Clamp(value, 0, _max);
        Invalidate();
    }

    private int Knob => Height - 6;
    /// <summary>
    /// The knob centre travels from Knob/2 to Width − Knob/2. With Width 180 and Height 20, Knob is
    /// 14, so x = 90 gives (90 − 7) / 166 × 100 = 50. An x outside the track gives a value out of
    /// range, which the Value setter clamps.
    /// </summary>
    private int ValueAt(int x) => (int)Math.Round((x - Knob / 2.0) / Math.Max(1, Width - Knob) * _max);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        // Takes focus so the arrow keys reach this control after a click.
        Focus();
        _dragging = true;
        // A plain click also starts a drag, so the mouse up that follows raises Committed.
        Value = ValueAt(e.X);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging) Value = ValueAt(e.X);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging) return;
        _dragging = false;
        Committed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Without this override, Left and Right would be taken for focus navigation and would never
    /// reach OnKeyDown.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is not (Keys.Left or Keys.Right) || !Enabled) return;
        // At either end the setter clamps and raises no ValueChanged, but Committed below still
        // fires.
        Value += e.KeyCode == Keys.Right ? 1 : -1;
        Committed?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int k = Knob;
        float cy = Height / 2f;
        // Uses the same mapping as ValueAt in reverse, so the knob centre lands where a click at
        // that x would set the value.
        float x = k / 2f + (Width - k) * (float)_value / _max;
        var accent = Enabled ? GeniusSkins.AccentColor : Color.FromArgb(110, 116, 128);
        using (var track = new Pen(Color.FromArgb(46, 255, 255, 255), 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            g.DrawLine(track, k / 2f, cy, Width - k / 2f, cy);
        // The accent segment is skipped at 0, so a round cap does not leave a dot at the start.
        if (_value > 0)
            using (var done = new Pen(accent, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(done, k / 2f, cy, x, cy);
        // The shadow is the knob's circle moved 1 px down and drawn first, so it shows only below
        // the knob.
        using (var shadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0))) g.FillEllipse(shadow, x - k / 2f, cy - k / 2f + 1, k, k);
        using (var knob = new SolidBrush(_hover || _dragging ? Color.White : Color.FromArgb(235, 238, 244))) g.FillEllipse(knob, x - k / 2f, cy - k / 2f, k, k);
    }
}
