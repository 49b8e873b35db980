/*
 * Draws a blue frame just outside the long screenshot region without covering it, taking neither
 * clicks nor focus, so the window underneath can still be scrolled and captured.
 */
namespace VelteRix.Prototype.Screenshot.UI;

internal sealed class LongScreenshotBorderForm : Form
{
    private const int WS_EX_TOPMOST = 0x00000008, WS_EX_TRANSPARENT = 0x00000020, WS_EX_LAYERED = 0x00080000, WS_EX_NOACTIVATE = 0x08000000;
    private readonly Rectangle _originalViewport;

    public LongScreenshotBorderForm(Rectangle viewport)
    {
        _originalViewport = viewport;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        // Bounds grow by 3 px on each side, so a region at (100,100) sized 800×600 gives a form at
        // (97,97) sized 806×606.
        Bounds = new Rectangle(viewport.X - 3, viewport.Y - 3, viewport.Width + 6, viewport.Height + 6);
        BackColor = Color.Magenta;
        TransparencyKey = Color.Magenta;
        DoubleBuffered = true;
        var region = new Region(new Rectangle(0, 0, Width, Height));
        // Cutting out the inner rectangle leaves only a 3 px ring, so the captured area itself
        // never belongs to this window.
        region.Exclude(new Rectangle(3, 3, viewport.Width, viewport.Height));
        Region = region;
    }

    /// <summary>
    /// Transparent plus layered lets mouse input fall through to the windows beneath, and
    /// no-activate keeps focus on the window being captured.
    /// </summary>
    protected override CreateParams CreateParams { get { var c = base.CreateParams; c.ExStyle |= WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_LAYERED | WS_EX_NOACTIVATE; return c; } }
    protected override bool ShowWithoutActivation => true;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.FromArgb(26, 115, 232), 2f);
        // A 2 px pen on a rectangle starting at 1 px stays within the 3 px ring.
        g.DrawRectangle(pen, 1, 1, ClientSize.Width - 3, ClientSize.Height - 3);
    }
}
