/*
 * Two self-painted pickers for appearance settings. The skin card previews one GeniusSkin's
 * colours beside its name and description. The accent chip shows a colour dot and a name, with an
 * optional second dot for a pet colour. Both keep only hover and IsSelected state and repaint when
 * either changes. Neither handles clicks itself, so the caller attaches its own handler and sets
 * IsSelected. A chip with no accent of its own reads the current skin's accent on every paint.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>皮肤卡：左边一块皮肤预览色板，右边皮肤名 + 一句介绍；选中时描强调色边。</summary>
internal class SkinOptionCard : Control
{
    private static Font? _nameFont, _descFont;
    private static Font NameFont => _nameFont ??= ZenithFontManager.Create(9.5f, FontStyle.Bold);
    private static Font DescFont => _descFont ??= ZenithFontManager.Create(8f);

    private readonly GeniusSkin _skin;
    private bool _selected, _hover;

    public SkinOptionCard(GeniusSkin skin)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(200, 64);
        _skin = skin;
    }

    /// <summary>
    /// The setter repaints even when the value does not change.
    /// </summary>
    public bool IsSelected { get => _selected; set { _selected = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var card = new Rectangle(0, 0, Width - 1, Height - 1);
        using (var path = ZenithGlassRenderer.CreateRoundedPath(card, 10))
        {
            // Fill alpha is 26 when selected, 22 when hovered, otherwise 12; selection wins over
            // hover.
            using var fill = new SolidBrush(Color.FromArgb(_selected ? 26 : _hover ? 22 : 12, 255, 255, 255));
            g.FillPath(fill, path);
            // The selected border is 1.5 px in the accent colour, read at paint time, so a changed
            // accent shows on the next repaint.
            using var pen = _selected ? new Pen(GeniusSkins.AccentColor, 1.5f) : new Pen(Color.FromArgb(_hover ? 40 : 22, 255, 255, 255), 1f);
            g.DrawPath(pen, path);
        }

        // 预览：两色渐变底 + 皮肤自己的玻璃层 + 顶边高光
        int side = Height - 20;
        // The swatch is a square with side Height − 20 (44 px at the default height of 64), inset
        // 10 px from the top-left.
        var sw = new Rectangle(10, 10, side, side);
        using (var path = ZenithGlassRenderer.CreateRoundedPath(sw, 8))
        {
            // Layers are painted in order: a diagonal PreviewA→PreviewB base, then the skin's
            // vertical Top→Bottom gradient over it, then a BorderTop rim.
            using (var bg = new LinearGradientBrush(sw, _skin.PreviewA, _skin.PreviewB, 45f)) g.FillPath(bg, path);
            using (var tint = new LinearGradientBrush(sw, _skin.Top, _skin.Bottom, LinearGradientMode.Vertical)) g.FillPath(tint, path);
            using var rim = new Pen(_skin.BorderTop, 1f);
            g.DrawPath(rim, path);
        }
        // The accent dot is 8 px across and sits 4 px in from the swatch's bottom-right corner.
        using (var dot = new SolidBrush(_skin.Accent)) g.FillEllipse(dot, sw.Right - 12, sw.Bottom - 12, 8, 8);

        // Text starts 10 px right of the swatch and stops 10 px before the card edge. At the
        // default 200×64 size, tx = 64 and tw = 126.
        int tx = sw.Right + 10, tw = Width - tx - 10;
        const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        // Name (20 px), a 1 px gap and description (17 px) form a 38 px block centred vertically,
        // the same layout as in SettingsRowControl.
        int top = (Height - 38) / 2;
        TextRenderer.DrawText(g, _skin.Name, NameFont, new Rectangle(tx, top, tw, 20), ZenithGlassCapsuleRenderer.TextPrimary, flags);
        TextRenderer.DrawText(g, _skin.Description, DescFont, new Rectangle(tx, top + 21, tw, 17), ZenithGlassCapsuleRenderer.TextSecondary, flags);
    }
}

/// <summary>强调色小胶囊：色点 + 名字；成对预设时色点旁再带一个萌宠色。空 hex = 跟随皮肤。</summary>
internal class AccentChip : Control
{
    private static Font? _font;
    private static Font ChipFont => _font ??= ZenithFontManager.Create(8.5f);

    private readonly string _name;
    private readonly Color? _accent, _pet;
    private bool _selected, _hover;

    /// <summary>
    /// A null or empty hex leaves the accent unset, so the chip follows the current skin. Otherwise
    /// the hex is parsed with ColorTranslator.FromHtml. This path never has a pet colour.
    /// </summary>
    public AccentChip(string name, string hex) : this(name, string.IsNullOrEmpty(hex) ? (Color?)null : ColorTranslator.FromHtml(hex), (Color?)null) { }

    /// <summary>
    /// Paired preset: both the accent and the pet colour are fixed.
    /// </summary>
    public AccentChip(string name, Color accent, Color petTone) : this(name, (Color?)accent, petTone) { }

    private AccentChip(string name, Color? accent, Color? pet)
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(72, 30);
        _name = name;
        _accent = accent;
        _pet = pet;
    }

    public bool IsSelected { get => _selected; set { _selected = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The fallback is read on every paint, so a chip that follows the skin changes with it.
        var accent = _accent ?? GeniusSkins.Current.Accent;
        using (var path = ZenithGlassRenderer.CreateCapsulePath(new Rectangle(0, 0, Width - 1, Height - 1)))
        {
            // The selected fill is the accent colour at alpha 44. Unselected chips use white at 24
            // when hovered and 14 otherwise.
            using var fill = new SolidBrush(_selected ? Color.FromArgb(44, accent) : Color.FromArgb(_hover ? 24 : 14, 255, 255, 255));
            g.FillPath(fill, path);
            using var pen = _selected ? new Pen(accent, 1.5f) : new Pen(Color.FromArgb(_hover ? 40 : 22, 255, 255, 255), 1f);
            g.DrawPath(pen, path);
        }
        int d = 12, x = 10, cy = (Height - d) / 2;
        // The pet dot is drawn first, 7 px right of where the accent dot goes, so the accent dot
        // overlaps it. A dark ring separates the pet dot from the background.
        if (_pet is { } pet)
        {
            using (var pb = new SolidBrush(pet)) g.FillEllipse(pb, x + 7, cy, d, d);
            using var ring = new Pen(Color.FromArgb(80, 0, 0, 0));
            g.DrawEllipse(ring, x + 7, cy, d, d);
        }
        using (var ab = new SolidBrush(accent)) g.FillEllipse(ab, x, cy, d, d);
        // The text start moves right to clear the pet dot. It is 34 px with a pet dot, which ends
        // at 29, and 28 px without one.
        int tx = x + d + (_pet != null ? 12 : 6);
        TextRenderer.DrawText(g, _name, ChipFont, new Rectangle(tx, 0, Width - tx - 6, Height),
            _selected ? Color.White : ZenithGlassCapsuleRenderer.TextSecondary,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
    }
}
