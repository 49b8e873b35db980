using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace VelteRix.Prototype.Screenshot.Pin;

/// <summary>
/// 贴图窗口：把一张图钉在屏幕最前面。拖动移动，滚轮缩放（10%–400%），双击或 Esc 关闭，
/// 右键菜单可复制、另存、恢复原始大小。窗体接管传入的位图，关闭时释放。
/// </summary>
internal sealed class PinnedWindowForm : Form
{
    private const int Border = 1;
    private readonly Bitmap _image;
    private float _zoom = 1f;
    private Point _dragStart;
    private bool _dragging;

    public PinnedWindowForm(Bitmap image, Point location)
    {
        ArgumentNullException.ThrowIfNull(image);
        _image = image;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(26, 115, 232);
        Text = "贴图";
        Location = location;
        ApplyZoom(1f, null);

        var menu = new ContextMenuStrip { ShowImageMargin = false };
        menu.Items.Add("复制", null, (_, _) => Clipboard.SetImage(_image));
        menu.Items.Add("另存为…", null, (_, _) => SaveAs());
        menu.Items.Add("原始大小", null, (_, _) => ApplyZoom(1f, null));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("关闭贴图", null, (_, _) => Close());
        ContextMenuStrip = menu;
    }

    /// <summary>按缩放比例调整窗口大小；anchor 给出时保持该客户区点下的图像位置不动。</summary>
    private void ApplyZoom(float zoom, Point? anchor)
    {
        float old = _zoom;
        _zoom = Math.Max(0.1f, Math.Min(4f, zoom));
        var size = new Size(
            Math.Max(8, (int)Math.Round(_image.Width * _zoom)) + Border * 2,
            Math.Max(8, (int)Math.Round(_image.Height * _zoom)) + Border * 2);
        Point loc = Location;
        if (anchor is Point a)
        {
            float k = _zoom / old;
            loc = new Point(Left + a.X - (int)Math.Round(a.X * k), Top + a.Y - (int)Math.Round(a.Y * k));
        }
        Bounds = new Rectangle(loc, size);
        Invalidate();
    }

    private void SaveAs()
    {
        using var dialog = new SaveFileDialog { Filter = "PNG 图像 (*.png)|*.png", DefaultExt = "png", AddExtension = true, FileName = $"贴图_{DateTime.Now:yyyyMMdd_HHmmss}.png" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _image.Save(dialog.FileName, ImageFormat.Png);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.InterpolationMode = _zoom < 1f ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(_image, new Rectangle(Border, Border, ClientSize.Width - Border * 2, ClientSize.Height - Border * 2));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _dragging = true;
        _dragStart = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging) Location = new Point(Left + e.X - _dragStart.X, Top + e.Y - _dragStart.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // 每一格滚轮放大或缩小 10%
        ApplyZoom(_zoom * (e.Delta > 0 ? 1.1f : 1f / 1.1f), e.Location);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left) Close();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) { Close(); return true; }
        if (keyData == (Keys.Control | Keys.C)) { Clipboard.SetImage(_image); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ContextMenuStrip?.Dispose();
            _image.Dispose();
        }
        base.Dispose(disposing);
    }
}
