/*
 * A button that hands all of its painting to an optional callback, drawn over the parent's
 * background. With no callback it paints as an ordinary button.
 */
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

/// <summary>自绘按钮：设了 CustomPaint 就整块交给它画（透明底，先画父控件背景），没设按普通按钮画。</summary>
public class SelfPaintButton : Button
{
    public Action<PaintEventArgs>? CustomPaint { get; set; }

    public SelfPaintButton()
    {
        // UserPaint sends all painting through OnPaint. SupportsTransparentBackColor is what lets
        // BackColor be set to Transparent below without an exception.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.SupportsTransparentBackColor, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.Transparent;
        UseVisualStyleBackColor = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (CustomPaint == null) { base.OnPaint(e); return; }
        // 透明底：先让父控件把背后画出来
        base.OnPaintBackground(e);
        CustomPaint(e);
    }
}
