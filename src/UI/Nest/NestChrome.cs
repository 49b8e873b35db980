/*
 * Gives a host form a rounded window Region and hides that region's jagged edges. A companion
 * layered, click-through Rim window is kept exactly over the host. Refresh draws an offscreen
 * premultiplied bitmap that is transparent except for the four corner arcs and a one-pixel border.
 * The arcs are filled with colours sampled from just inside each corner. Push copies that bitmap
 * onto Rim at the host's screen position with UpdateLayeredWindow, scaled by the shell alpha. Host
 * Move only re-pushes, Resize rebuilds the region and bitmap, and VisibleChanged hides Rim or
 * redraws it. The callbacks are read again on every redraw, so theme or scale changes need only a
 * Refresh.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using VelteRix.Prototype.UI.Files;
using static VelteRix.Prototype.Native.Win32;
using WinForms = System.Windows.Forms;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 猫窝外壳：窗口按圆角裁形（Region 只能裁出锯齿边），再贴一层不吃鼠标的分层窗，
/// 用窗口自己的底色把四个角的锯齿盖成平滑的弧、描一圈发丝边。外壳的整体透明度跟着窗口走。
/// </summary>
internal sealed class NestChrome : IDisposable
{
    /// <summary>
    /// The host form is not owned here, and Dispose does not dispose it. The callbacks give radius,
    /// the host colour at a point, the border colour, the dark-mode flag and the pixel scale.
    /// </summary>
    private readonly WinForms.Form _host;
    private readonly Func<int> _radius;
    private readonly Func<int, int, Color> _baseColorAt;
    private readonly Func<Color> _border;
    private readonly Func<bool> _dark;
    private readonly Func<double> _scale;
    private readonly Rim _rim = new();
    /// <summary>
    /// _work is reused while the host size is unchanged. _memDc is created lazily on the first push
    /// and kept until Dispose.
    /// </summary>
    private Bitmap? _work;
    private nint _memDc;
    private double _alpha = 1;

    public NestChrome(WinForms.Form host, Func<int> radius, Func<int, int, Color> baseColorAt,
        Func<Color> border, Func<bool> dark, Func<double> scale)
    {
        _host = host;
        _radius = radius;
        _baseColorAt = baseColorAt;
        _border = border;
        _dark = dark;
        _scale = scale;
        // A move changes only the position, so the existing bitmap is re-pushed without redrawing.
        host.Move += (_, _) => Push();
        host.Resize += (_, _) => ApplyRegion();
        host.VisibleChanged += (_, _) => SyncVisible();
    }

    /// <summary>按当前尺寸和圆角重设窗口形状，并重画外壳。</summary>
    public void ApplyRegion()
    {
        // A zero-sized or disposed host, such as while minimised, is skipped.
        if (_host.IsDisposed || _host.Width <= 0 || _host.Height <= 0) return;
        int r = _radius();
        using (var path = FinderTheme.Round(new RectangleF(0, 0, _host.Width, _host.Height), r))
            _host.Region = new Region(path);
        Refresh();
    }

    /// <summary>底色变了（重烤背景 / 换肤）：重画四角与边。</summary>
    public void Refresh()
    {
        int w = _host.Width, h = _host.Height;
        if (w <= 0 || h <= 0 || _host.IsDisposed) return;
        // The bitmap is reallocated only when the host size differs from the current bitmap.
        if (_work == null || _work.Width != w || _work.Height != h)
        {
            _work?.Dispose();
            _work = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        }
        int r = _radius();
        float k = (float)_scale();
        using (var g = Graphics.FromImage(_work))
        {
            // Clearing to transparent leaves everything except the corner fills and the border
            // showing the host through.
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = FinderTheme.Round(new RectangleF(0, 0, w, h), r);
            // 每个角用该角内侧的底色把弧线画平；角外保持全透明。
            var corners = new[]
            {
                (new Rectangle(0, 0, r + 2, r + 2), new Point(r, r)),
                (new Rectangle(w - r - 2, 0, r + 2, r + 2), new Point(w - r - 1, r)),
                (new Rectangle(0, h - r - 2, r + 2, r + 2), new Point(r, h - r - 1)),
                (new Rectangle(w - r - 2, h - r - 2, r + 2, r + 2), new Point(w - r - 1, h - r - 1)),
            };
            // Each box is an (r+2)-pixel square in one corner, and its probe point sits just
            // inside the arc. For w=300, h=200, r=12, the top-right box spans x 286..299 and is
            // probed at (287, 12).
            foreach (var (box, probe) in corners)
            {
                var c = _baseColorAt(probe.X, probe.Y);
                // An empty sampled colour falls back to near-black in dark mode or near-white in
                // light mode.
                if (c.IsEmpty) c = _dark() ? Color.FromArgb(255, 30, 30, 32) : Color.FromArgb(255, 248, 248, 250);
                var st = g.Save();
                g.SetClip(box);
                // Clipping to the box means only the corner part of the rounded path is filled.
                // The antialiased arc edge then blends against transparency. Alpha is forced to
                // 255 so the fill is opaque.
                using (var b = new SolidBrush(Color.FromArgb(255, c))) g.FillPath(b, path);
                g.Restore(st);
            }
            // The border width follows the scale, with a minimum of 1 px.
            using var pen = new Pen(_border(), Math.Max(1f, k));
            // The path is inset by half a pixel so the stroke lands on pixel centres and isn't cut
            // off at the bitmap edge.
            using var edge = FinderTheme.Round(new RectangleF(0.5f, 0.5f, w - 1, h - 1), r);
            g.DrawPath(pen, edge);
        }
        Push();
    }

    /// <summary>外壳透明度（0..1），与窗口的分层透明度同步。</summary>
    public void SetAlpha(double a)
    {
        // The value is clamped so that, for example, 1.4 becomes 1 and −0.2 becomes 0.
        _alpha = Math.Max(0, Math.Min(1, a));
        Push();
    }

    private void SyncVisible()
    {
        // When the host is hidden, Rim is hidden too. Otherwise Refresh redraws, and its Push
        // shows Rim again.
        if (_rim.IsDisposed) return;
        if (!_host.Visible) { if (_rim.Visible) _rim.Hide(); return; }
        Refresh();
    }

    private void Push()
    {
        // Nothing is pushed before the first Refresh has built _work, or while the host is hidden.
        if (_work == null || _host.IsDisposed || !_host.Visible || _rim.IsDisposed) return;
        if (_memDc == 0) _memDc = CreateCompatibleDC(0);
        nint screen = GetDC(0);
        nint hbmp = 0, old = 0;
        try
        {
            // A fresh GDI bitmap is made on every push and deleted in finally. SourceConstantAlpha
            // scales the whole shell; for example, alpha 0.5 gives 128. AlphaFormat 1 selects
            // per-pixel alpha, matching the premultiplied bitmap, and flag 2 is ULW_ALPHA.
            // Show(_host) makes the host Rim's owner.
            hbmp = _work.GetHbitmap(Color.FromArgb(0));
            old = SelectObject(_memDc, hbmp);
            var dst = new POINT { x = _host.Left, y = _host.Top };
            var size = new SIZE { cx = _work.Width, cy = _work.Height };
            var src = new POINT { x = 0, y = 0 };
            var bf = new BLENDFUNCTION { BlendOp = 0, BlendFlags = 0, SourceConstantAlpha = (byte)Math.Round(_alpha * 255), AlphaFormat = 1 };
            // The content goes up first and the shell is shown only once the layered update took,
            // so the window never appears with nothing in it.
            if (UpdateLayeredWindow(_rim.Handle, screen, ref dst, ref size, _memDc, ref src, 0, ref bf, 2) && !_rim.Visible)
                _rim.Show(_host);
        }
        catch { /* 外壳只是装饰：这一帧推不上去，下一帧再推 */ }
        finally
        {
            // The previous bitmap is selected back into the DC before the pushed one is deleted,
            // because GDI will not delete a bitmap still selected into a DC. The screen DC is
            // released on every push.
            if (old != 0) SelectObject(_memDc, old);
            if (hbmp != 0) DeleteObject(hbmp);
            ReleaseDC(0, screen);
        }
    }

    /// <summary>
    /// After disposal, Push and SyncVisible return early because _rim.IsDisposed is true.
    /// </summary>
    public void Dispose()
    {
        _rim.Dispose();
        _work?.Dispose();
        if (_memDc != 0) { DeleteDC(_memDc); _memDc = 0; }
    }

    /// <summary>外壳窗：分层、点击穿透、不进任务栏、不抢焦点。</summary>
    private sealed class Rim : WinForms.Form
    {
        public Rim()
        {
            FormBorderStyle = WinForms.FormBorderStyle.None;
            ShowInTaskbar = false;
            // Manual start position, because UpdateLayeredWindow sets the real position and size
            // on every push.
            StartPosition = WinForms.FormStartPosition.Manual;
        }

        /// <summary>
        /// Showing Rim never takes focus from the host.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override WinForms.CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE
                cp.ExStyle |= 0x20 | 0x80 | 0x80000 | 0x08000000;
                return cp;
            }
        }
    }
}
