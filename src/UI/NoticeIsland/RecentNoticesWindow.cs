/*
 * Shows NoticeRecents.All in a single borderless, always-on-top window. Open reuses the one live
 * instance, or makes a new one once the old one was disposed. The window subscribes to
 * NoticeRecents.Changed to repaint, and Dispose removes that handler along with the fonts. OnPaint
 * draws a header and then the rows shifted by _scroll, which the wheel changes within MaxScroll.
 * The header also works as a drag handle and holds a close button.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI.NoticeIsland;

/// <summary>
/// 「最近提示」窗口：列出 <see cref="NoticeRecents"/> 里最近 30 条岛，最新的在最上面；
/// 前台全屏时没弹出来的标一句“全屏时没显示”。只开一个，再点就把它提到前面。
/// </summary>
internal sealed class RecentNoticesWindow : Form
{
    private static RecentNoticesWindow? _instance;

    private const int HeaderH = 52, RowH = 54;
    private static readonly Color Bg = Color.FromArgb(28, 28, 30);
    private static readonly Color Ink = Color.FromArgb(245, 245, 247);
    private static readonly Color Sec = Color.FromArgb(161, 161, 166);
    private readonly Font _titleFont = ZenithFontManager.Create(11.5f, FontStyle.Bold);
    private readonly Font _rowFont = ZenithFontManager.Create(9.5f, FontStyle.Bold);
    private readonly Font _subFont = ZenithFontManager.Create(8.5f);
    private readonly Action _onChanged;
    private int _scroll;
    private bool _closeHot;
    private Point _dragFrom;

    public static void Open()
    {
        // Closing a form opened with Show disposes it, so a closed window is replaced rather than
        // shown again.
        if (_instance == null || _instance.IsDisposed) _instance = new RecentNoticesWindow();
        _instance.Show();
        _instance.Activate();
    }

    private RecentNoticesWindow()
    {
        Text = "最近提示";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        BackColor = Bg;
        Size = new Size(400, 520);
        DoubleBuffered = true;
        // Kept in a field so Dispose can unsubscribe the exact same delegate; otherwise the static
        // event would keep calling into this window.
        _onChanged = () => { if (!IsDisposed) Invalidate(); };
        NoticeRecents.Changed += _onChanged;
        // The rounded Region is built once from the fixed 400×520 size and clips the window to
        // that shape.
        using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width, Height), 16);
        Region = new Region(path);
    }

    private Rectangle CloseRect => new(Width - 40, 14, 24, 24);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 16))
        using (var pen = new Pen(Color.FromArgb(30, 255, 255, 255)))
            g.DrawPath(pen, path);

        var all = NoticeRecents.All;
        TextRenderer.DrawText(g, "最近提示", _titleFont, new Rectangle(20, 0, 200, HeaderH), Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        TextRenderer.DrawText(g, all.Count + " 条", _subFont, new Rectangle(110, 0, 120, HeaderH), Sec, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);

        var cr = CloseRect;
        using (var b = new SolidBrush(Color.FromArgb(_closeHot ? 40 : 18, 255, 255, 255))) g.FillEllipse(b, cr);
        using (var x = new Pen(Ink, 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(x, cr.X + 8, cr.Y + 8, cr.Right - 8, cr.Bottom - 8);
            g.DrawLine(x, cr.Right - 8, cr.Y + 8, cr.X + 8, cr.Bottom - 8);
        }
        using (var line = new Pen(Color.FromArgb(20, 255, 255, 255))) g.DrawLine(line, 16, HeaderH, Width - 16, HeaderH);

        if (all.Count == 0)
        {
            TextRenderer.DrawText(g, "还没有提示", _rowFont, new Rectangle(0, HeaderH, Width, Height - HeaderH), Sec,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // Clipping below the header line keeps rows scrolled upward from painting over the header.
        g.SetClip(new Rectangle(0, HeaderH + 1, Width, Height - HeaderH - 1));
        int y = HeaderH + 6 - _scroll;
        foreach (var n in all)
        {
            // Only rows that overlap the visible list are drawn; y still advances for every row so
            // later rows keep their place.
            if (y + RowH > HeaderH && y < Height)
            {
                // A recorded badge colour replaces the kind colour for the icon disc.
                var kc = n.Badge ?? NoticeIslandRenderer.KindColor(n.Kind);
                var ic = new Rectangle(20, y + 13, 28, 28);
                using (var disc = new SolidBrush(Color.FromArgb(40, kc))) g.FillEllipse(disc, ic);
                if (n.Icon.Length > 0) GeniusIcons.Draw(g, n.Icon, new RectangleF(ic.X + 7, ic.Y + 7, 14, 14), kc, 1.6f);
                var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
                TextRenderer.DrawText(g, n.Title, _rowFont, new Rectangle(60, y + 9, Width - 140, 20), Ink, flags);
                // Suppressed entries get a fullscreen note added to their subtitle, or shown alone
                // when the subtitle is empty.
                var sub = n.Suppressed ? (n.Sub.Length > 0 ? n.Sub + " · 全屏时没显示" : "全屏时没显示") : n.Sub;
                TextRenderer.DrawText(g, sub, _subFont, new Rectangle(60, y + 30, Width - 80, 18), Sec, flags);
                // Entries from today show only the time; older ones also show month and day.
                TextRenderer.DrawText(g, n.At.ToString(n.At.Date == DateTime.Today ? "HH:mm" : "M/d HH:mm"), _subFont,
                    new Rectangle(Width - 96, y + 9, 76, 20), Sec, flags | TextFormatFlags.Right);
            }
            y += RowH;
        }
    }

    /// <summary>
    /// Example: 30 rows make 30 × 54 + 12 = 1632, and subtracting the 468-pixel list area gives a
    /// limit of 1164; the limit is 0 while everything fits.
    /// </summary>
    private int MaxScroll => Math.Max(0, NoticeRecents.All.Count * RowH + 12 - (Height - HeaderH));

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // One standard wheel notch of 120 scrolls 60 pixels; scrolling down gives a negative Delta
        // and so raises _scroll.
        _scroll = Math.Clamp(_scroll - e.Delta / 2, 0, MaxScroll);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Point.Empty marks no drag, so a drag starts only on a left press in the header outside
        // the close button.
        if (e.Button == MouseButtons.Left && e.Y < HeaderH && !CloseRect.Contains(e.Location)) _dragFrom = e.Location;
        else _dragFrom = Point.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // 拖标题栏移动窗口
        if (e.Button == MouseButtons.Left && _dragFrom != Point.Empty)
            Location = new Point(Location.X + e.X - _dragFrom.X, Location.Y + e.Y - _dragFrom.Y);
        bool hot = CloseRect.Contains(e.Location);
        if (hot != _closeHot) { _closeHot = hot; Invalidate(CloseRect); }
        Cursor = hot ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button == MouseButtons.Left && CloseRect.Contains(e.Location)) Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            NoticeRecents.Changed -= _onChanged;
            _titleFont.Dispose(); _rowFont.Dispose(); _subFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
