using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 设置页的单选框（深色玻璃）：一列选项，当前项前面是点亮的圆点；点一项即选定并关闭
/// （DialogResult.OK，结果在 <see cref="Selected"/>），Esc / 点“取消”放弃。上下键 + 回车也可选。
/// </summary>
public sealed class ZenithChoiceDialog : Form
{
    private const int W = 340, RowH = 40, Top0 = 52;
    private readonly string _title;
    private readonly string[] _options;
    private Rectangle _cancelRect;
    private int _hover = -1;
    private bool _hoverCancel;

    /// <summary>选中的序号（打开时为传入的初值）。</summary>
    public int Selected { get; private set; }

    public ZenithChoiceDialog(string title, string[] options, int selected)
    {
        _title = title ?? "";
        _options = options ?? [];
        Selected = selected;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = ZenithUiPalette.Window;
        Font = ZenithFontManager.Create(10f);
        int bottom = Top0 + _options.Length * RowH + 12;
        _cancelRect = new Rectangle(W - 20 - 84, bottom, 84, 32);
        ClientSize = new Size(W, _cancelRect.Bottom + 16);
        using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, ClientSize.Width, ClientSize.Height), 12);
        Region = new Region(path);
    }

    private Rectangle Row(int i) => new(12, Top0 + i * RowH, W - 24, RowH - 4);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (var bg = new LinearGradientBrush(ClientRectangle, ZenithUiPalette.WindowTop, ZenithUiPalette.Window, LinearGradientMode.Vertical))
            g.FillRectangle(bg, ClientRectangle);
        using (var edge = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1), 12))
        using (var pen = new Pen(ZenithUiPalette.GlassBorder, 1f))
            g.DrawPath(pen, edge);
        using (var tf = ZenithFontManager.Create(11.5f, FontStyle.Bold))
        using (var tb = new SolidBrush(ZenithUiPalette.TextPrimary))
            g.DrawString(_title, tf, tb, new RectangleF(22, 16, W - 44, 26));

        using var left = GeniusDraw.Left(true);
        for (int i = 0; i < _options.Length; i++)
        {
            var r = Row(i);
            bool sel = i == Selected;
            if (i == _hover || sel)
            {
                using var path = ZenithGlassRenderer.CreateRoundedPath(r, 8);
                using var fill = new SolidBrush(i == _hover ? ZenithUiPalette.GlassCardHover : ZenithUiPalette.GlassCardBg);
                g.FillPath(fill, path);
                if (sel)
                {
                    using var ring = new Pen(Color.FromArgb(110, ZenithUiPalette.Accent), 1f);
                    g.DrawPath(ring, path);
                }
            }
            var dot = new Rectangle(r.X + 12, r.Y + (r.Height - 16) / 2, 16, 16);
            using (var pen = new Pen(sel ? ZenithUiPalette.Accent : ZenithUiPalette.TextMuted, 1.6f)) g.DrawEllipse(pen, dot);
            if (sel) using (var b = new SolidBrush(ZenithUiPalette.Accent)) g.FillEllipse(b, Rectangle.Inflate(dot, -4, -4));
            using var tb2 = new SolidBrush(sel ? ZenithUiPalette.TextPrimary : ZenithUiPalette.TextSecondary);
            g.DrawString(_options[i], Font, tb2, new RectangleF(dot.Right + 12, r.Y, r.Right - dot.Right - 20, r.Height), left);
        }

        using (var path = ZenithGlassRenderer.CreateRoundedPath(_cancelRect, 8))
        using (var fill = new SolidBrush(_hoverCancel ? ZenithUiPalette.GlassCardHover : ZenithUiPalette.GlassCardBg))
        using (var pen = new Pen(_hoverCancel ? ZenithUiPalette.GlassBorderHover : ZenithUiPalette.GlassBorder, 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(pen, path);
        }
        TextRenderer.DrawText(g, "取消", Font, _cancelRect, ZenithUiPalette.TextPrimary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int h = -1;
        for (int i = 0; i < _options.Length; i++) if (Row(i).Contains(e.Location)) h = i;
        bool hc = _cancelRect.Contains(e.Location);
        if (h == _hover && hc == _hoverCancel) return;
        _hover = h; _hoverCancel = hc;
        Cursor = h >= 0 || hc ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; _hoverCancel = false; Invalidate(); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (_cancelRect.Contains(e.Location)) { DialogResult = DialogResult.Cancel; Close(); return; }
        for (int i = 0; i < _options.Length; i++)
            if (Row(i).Contains(e.Location)) { Choose(i); return; }
    }

    private void Choose(int i)
    {
        Selected = i;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_options.Length == 0) return;
        switch (e.KeyCode)
        {
            case Keys.Escape: DialogResult = DialogResult.Cancel; Close(); break;
            case Keys.Up: Selected = (Math.Max(0, Selected) - 1 + _options.Length) % _options.Length; Invalidate(); break;
            case Keys.Down: Selected = (Selected + 1) % _options.Length; Invalidate(); break;
            case Keys.Enter: Choose(Math.Max(0, Math.Min(Selected, _options.Length - 1))); break;
        }
    }
}
