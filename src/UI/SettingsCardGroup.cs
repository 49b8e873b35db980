/*
 * Draws a translucent rounded settings card with a bold title in its top-left corner. Callers
 * position their row controls inside the card, below the title.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 设置卡片：一块圆角 12 的浅玻璃底（白 16 / 边 24），左上角 (14, 7) 是小标题，
/// 行从 y = 28 往下排（由调用方摆放）。
/// </summary>
public class SettingsCardGroup : DoubleBufferedPanel
{
    private static Font? _titleFont;
    /// <summary>
    /// The title font is created on first use and then shared by every card, so no single card owns
    /// or disposes it.
    /// </summary>
    private static Font TitleFont => _titleFont ??= ZenithFontManager.Create(9.5f, FontStyle.Bold);

    public string Title { get; }

    public SettingsCardGroup(string title)
    {
        Title = title ?? "";
        BackColor = Color.Transparent;
        Size = new Size(652, 100);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The path uses Width - 1 and Height - 1 so the 1-pixel border stays inside the client
        // area instead of being clipped on the right and bottom.
        using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 12))
        {
            using var fill = new SolidBrush(Color.FromArgb(16, 255, 255, 255));
            g.FillPath(fill, path);
            using var border = new Pen(Color.FromArgb(24, 255, 255, 255), 1f);
            g.DrawPath(border, path);
        }
        TextRenderer.DrawText(g, Title, TitleFont, new Point(14, 7), Color.FromArgb(180, 180, 188),
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        // base.OnPaint runs last, so any attached Paint handlers draw on top of the card
        // background and title.
        base.OnPaint(e);
    }
}
