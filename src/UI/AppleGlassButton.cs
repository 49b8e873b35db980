using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>玻璃按钮落在什么样的底面上（决定底色深浅）。</summary>
public enum AppleGlassSurface
{
    Button,
}

/// <summary>
/// 空间管家的玻璃胶囊按钮：普通 = 半透明玻璃；IsPrimary = 两色竖向渐变（颜色由 Primary/SecondaryColorProvider 提供，
/// 没给时用天蓝）；IsDestructive = 红色描边与红字；Dropdown = 右侧带向下箭头。悬停提亮、按下压暗，禁用变灰。
/// </summary>
public class AppleGlassButton : Control
{
    private bool _hover, _pressed;

    public bool IsPrimary { get; set; }
    public bool IsDestructive { get; set; }
    /// <summary>是否有悬停 / 按下的反馈。</summary>
    public bool IsInteractive { get; set; } = true;
    public bool Dropdown { get; set; }
    public AppleGlassSurface Surface { get; set; } = AppleGlassSurface.Button;
    public Func<Color>? PrimaryColorProvider { get; set; }
    public Func<Color>? SecondaryColorProvider { get; set; }

    /// <summary>字号（磅），保留当前字形。</summary>
    public float FontSize
    {
        get => Font.Size;
        set => Font = ZenithFontManager.Create(value, Font.Style);
    }

    public AppleGlassButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        ForeColor = ZenithGlassCapsuleRenderer.TextPrimary;
        Font = ZenithFontManager.Create(9f);
        Size = new Size(120, 30);
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool hot = IsInteractive && Enabled && _hover, down = IsInteractive && Enabled && _pressed;
        var r = new Rectangle(0, 0, Width - 1, Height - 1);
        int radius = Math.Min(10, Height / 2);
        Color text;
        using (var path = ZenithGlassCapsuleRenderer.CreateRoundedPath(r, radius))
        {
            if (IsPrimary && Enabled)
            {
                var top = PrimaryColorProvider?.Invoke() ?? ZenithGlassCapsuleRenderer.Sky;
                var bottom = SecondaryColorProvider?.Invoke() ?? ZenithGlassCapsuleRenderer.SkyDark;
                if (hot) { top = ZenithGlassCapsuleRenderer.BlendColor(top, Color.White, 0.12f); bottom = ZenithGlassCapsuleRenderer.BlendColor(bottom, Color.White, 0.12f); }
                if (down) { top = ZenithGlassCapsuleRenderer.BlendColor(top, Color.Black, 0.18f); bottom = ZenithGlassCapsuleRenderer.BlendColor(bottom, Color.Black, 0.18f); }
                using (var fill = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), top, bottom, LinearGradientMode.Vertical))
                    g.FillPath(fill, path);
                // 顶部一道玻璃高光
                using (var sheen = new LinearGradientBrush(new Rectangle(0, 0, Width, Height / 2 + 1), ZenithGlassCapsuleRenderer.GlassHighlightSheen, Color.FromArgb(0, 255, 255, 255), LinearGradientMode.Vertical))
                {
                    g.SetClip(path);
                    g.FillRectangle(sheen, 0, 0, Width, Height / 2 + 1);
                    g.ResetClip();
                }
                text = Color.White;
            }
            else
            {
                var baseFill = Surface == AppleGlassSurface.Button ? ZenithGlassCapsuleRenderer.GlassCapsuleFill : ZenithGlassCapsuleRenderer.PanelFill;
                var fill = down ? ZenithGlassCapsuleRenderer.BlendColor(baseFill, Color.Black, 0.2f) : hot ? ZenithGlassCapsuleRenderer.GlassCapsuleFillHover : baseFill;
                using (var b = new SolidBrush(fill)) g.FillPath(b, path);
                var border = IsDestructive ? Color.FromArgb(hot ? 150 : 90, ZenithGlassCapsuleRenderer.RoseDark)
                                           : (hot ? ZenithGlassCapsuleRenderer.GlassCapsuleBorderHighlight : ZenithGlassCapsuleRenderer.GlassCapsuleBorder);
                using (var pen = new Pen(border, 1f)) g.DrawPath(pen, path);
                text = !Enabled ? ZenithGlassCapsuleRenderer.TextMuted : IsDestructive ? ZenithGlassCapsuleRenderer.Rose : ForeColor;
            }
        }

        var textRect = new Rectangle(Dropdown ? 12 : 0, 0, Width - (Dropdown ? 36 : 0), Height);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | (Dropdown ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
        TextRenderer.DrawText(g, Text, Font, textRect, text, flags);
        if (Dropdown)
        {
            float cx = Width - 18, cy = Height / 2f;
            using var chevron = new Pen(text, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawLines(chevron, new[] { new PointF(cx - 4, cy - 2), new PointF(cx, cy + 2), new PointF(cx + 4, cy - 2) });
        }
        base.OnPaint(e);
    }
}

/// <summary>空间管家的目标磁盘下拉框：深色、平面、自绘项（项由调用方的 DrawItem 画）。</summary>
public class AppleGlassComboBox : ComboBox
{
    public AppleGlassComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        IntegralHeight = false;
        ItemHeight = 32;
        DropDownHeight = 32 * 8;
        BackColor = Color.FromArgb(30, 31, 38);
        ForeColor = ZenithGlassCapsuleRenderer.TextPrimary;
        Font = ZenithFontManager.Create(9.5f);
    }
}

/// <summary>目标磁盘下拉框里的一项：盘符、显示名、是否是系统盘这类要警示的盘。</summary>
public class ComboBoxItemInfo
{
    public string Letter { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public bool IsCritical { get; set; }

    public override string ToString() => DisplayName;
}
