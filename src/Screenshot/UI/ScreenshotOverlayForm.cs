using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using VelteRix.Prototype.Screenshot.Core;
using VelteRix.Prototype.Screenshot.Models;
using Tool = VelteRix.Prototype.Screenshot.UI.ScreenshotToolbarControl.Item;

namespace VelteRix.Prototype.Screenshot.UI;

/// <summary>
/// 全屏截图遮罩：打开时冻结整个虚拟桌面，悬停自动嗅探窗口 / 控件，拖动框选，松手后在选区下方弹出工具栏。
/// 选区可拖动控制柄调整；标注图元的坐标与冻结画面同一原点（即本窗体客户区坐标）。
/// Esc 直接关闭、不留下任何结果；Enter / 双击选区完成（复制到剪贴板，或交给 <see cref="ResultSink"/>）。
/// </summary>
internal sealed partial class ScreenshotOverlayForm : Form
{
    private enum Phase { Picking, Dragging, Selected }

    private const int HandleSize = 7;

    private readonly CaptureMode _mode;
    private readonly Rectangle _virtual;
    private readonly Bitmap _screen;
    private readonly WindowSniffer.Snapshot _snapshot;
    private readonly List<AnnotationElement> _elements = new();
    private readonly ScreenshotToolbarControl _toolbar;

    private Phase _phase = Phase.Picking;
    private Rectangle _hover;
    private Rectangle _sel;
    private Point _dragOrigin;
    private Point _cursor;

    // 调整选区：0–7 为八个控制柄（左上起顺时针），8 为整体移动，-1 表示没有在调整
    private int _adjust = -1;
    private Rectangle _selAtAdjust;

    private AnnotationElement? _drawing;
    private PointF _drawStart;
    private TextBox? _textBox;

    /// <summary>
    /// 设置后，完成截图时把位图交给它（调用方接管），不写剪贴板、不贴图。
    /// </summary>
    public Action<Bitmap>? ResultSink { get; set; }

    public ScreenshotOverlayForm(CaptureMode mode)
    {
        _mode = mode;
        _virtual = ScreenGrabber.GetVirtualScreenBounds();
        // 先冻结画面、记下窗口布局，再显示遮罩，遮罩本身不会出现在截图里
        _screen = ScreenGrabber.CaptureFullScreen();
        _snapshot = WindowSniffer.Snapshot.Capture(_virtual, IntPtr.Zero);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        Text = "截图";
        Cursor = Cursors.Cross;
        Bounds = _virtual;

        _toolbar = new ScreenshotToolbarControl { Visible = false };
        _toolbar.ItemClicked += OnToolbarItem;
        Controls.Add(_toolbar);

        _cursor = PointToClientVirtual(Cursor.Position);
        _hover = SniffAt(_cursor);
    }

    private Point PointToClientVirtual(Point screen) => new(screen.X - _virtual.X, screen.Y - _virtual.Y);

    private Rectangle ToScreen(Rectangle client) => new(client.X + _virtual.X, client.Y + _virtual.Y, client.Width, client.Height);

    /// <summary>光标下的窗口或控件矩形（客户区坐标），裁到屏幕范围内。</summary>
    private Rectangle SniffAt(Point client)
    {
        Rectangle hit = _snapshot.HitTest(new Point(client.X + _virtual.X, client.Y + _virtual.Y));
        hit.Offset(-_virtual.X, -_virtual.Y);
        return Rectangle.Intersect(hit, new Rectangle(Point.Empty, _virtual.Size));
    }

    // ───────────────────────── 鼠标 ─────────────────────────

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        CommitText();
        if (e.Button == MouseButtons.Right)
        {
            // 已有选区时右键回到选取状态，否则退出
            if (_phase == Phase.Selected) ResetSelection();
            else Close();
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        if (_phase == Phase.Picking)
        {
            _phase = Phase.Dragging;
            _dragOrigin = e.Location;
            _sel = Rectangle.Empty;
            return;
        }
        if (_phase != Phase.Selected) return;

        if (_toolbar.ActiveTool is Tool tool && _sel.Contains(e.Location))
        {
            BeginElement(tool, e.Location);
            return;
        }
        _adjust = HitHandle(e.Location);
        _dragOrigin = e.Location;
        _selAtAdjust = _sel;
        if (_adjust >= 0) _toolbar.Visible = false;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _cursor = e.Location;
        switch (_phase)
        {
            case Phase.Picking:
                _hover = SniffAt(e.Location);
                break;
            case Phase.Dragging:
                _sel = Rectangle.Round(AnnotationElement.FromPoints(_dragOrigin, e.Location));
                break;
            case Phase.Selected:
                if (_drawing != null) UpdateElement(ClampToSelection(e.Location));
                else if (_adjust >= 0) AdjustSelection(e.Location);
                else Cursor = CursorFor(e.Location);
                break;
        }
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        if (_phase == Phase.Dragging)
        {
            // 没怎么拖动就松手：当作单击，取嗅探到的窗口 / 控件
            if (_sel.Width < 4 || _sel.Height < 4) _sel = _hover;
            if (_sel.Width < 2 || _sel.Height < 2)
            {
                _phase = Phase.Picking;
                Invalidate();
                return;
            }
            SelectionDone();
            return;
        }
        if (_phase != Phase.Selected) return;
        if (_drawing != null)
        {
            _elements.Add(_drawing);
            _drawing = null;
        }
        if (_adjust >= 0)
        {
            _adjust = -1;
            LayoutToolbar();
        }
        Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && _phase == Phase.Selected && _sel.Contains(e.Location)) Finish();
    }

    private void ResetSelection()
    {
        CloseOcrCard();
        _elements.Clear();
        _drawing = null;
        _sel = Rectangle.Empty;
        _phase = Phase.Picking;
        _toolbar.Visible = false;
        _toolbar.ActiveTool = null;
        Cursor = Cursors.Cross;
        _hover = SniffAt(_cursor);
        Invalidate();
    }

    private void SelectionDone()
    {
        _phase = Phase.Selected;
        Cursor = Cursors.Default;
        if (_mode == CaptureMode.SaveToClipboardAndPin)
        {
            Clipboard.SetImage(RenderResult());
            PinResult();
            return;
        }
        LayoutToolbar();
        if (_mode == CaptureMode.Translate) RunOcr(translate: true);
        Invalidate();
    }

    // ───────────────────────── 选区调整 ─────────────────────────

    private Point[] HandlePoints(Rectangle r) => new[]
    {
        new Point(r.Left, r.Top), new Point(r.Left + r.Width / 2, r.Top), new Point(r.Right, r.Top),
        new Point(r.Right, r.Top + r.Height / 2), new Point(r.Right, r.Bottom), new Point(r.Left + r.Width / 2, r.Bottom),
        new Point(r.Left, r.Bottom), new Point(r.Left, r.Top + r.Height / 2)
    };

    private int HitHandle(Point p)
    {
        Point[] handles = HandlePoints(_sel);
        for (int i = 0; i < handles.Length; i++)
        {
            if (Math.Abs(p.X - handles[i].X) <= HandleSize && Math.Abs(p.Y - handles[i].Y) <= HandleSize) return i;
        }
        return _sel.Contains(p) ? 8 : -1;
    }

    private Cursor CursorFor(Point p)
    {
        if (_toolbar.ActiveTool != null && _sel.Contains(p)) return _toolbar.ActiveTool == Tool.Text ? Cursors.IBeam : Cursors.Cross;
        return HitHandle(p) switch
        {
            0 or 4 => Cursors.SizeNWSE,
            2 or 6 => Cursors.SizeNESW,
            1 or 5 => Cursors.SizeNS,
            3 or 7 => Cursors.SizeWE,
            8 => Cursors.SizeAll,
            _ => Cursors.Default
        };
    }

    private void AdjustSelection(Point p)
    {
        int dx = p.X - _dragOrigin.X, dy = p.Y - _dragOrigin.Y;
        var client = new Rectangle(Point.Empty, ClientSize);
        if (_adjust == 8)
        {
            // 整体移动时保持大小，只限制在屏幕内
            int x = Math.Max(0, Math.Min(client.Width - _selAtAdjust.Width, _selAtAdjust.X + dx));
            int y = Math.Max(0, Math.Min(client.Height - _selAtAdjust.Height, _selAtAdjust.Y + dy));
            _sel = new Rectangle(x, y, _selAtAdjust.Width, _selAtAdjust.Height);
            return;
        }
        int l = _selAtAdjust.Left, t = _selAtAdjust.Top, r = _selAtAdjust.Right, b = _selAtAdjust.Bottom;
        if (_adjust is 0 or 6 or 7) l += dx;
        if (_adjust is 2 or 3 or 4) r += dx;
        if (_adjust is 0 or 1 or 2) t += dy;
        if (_adjust is 4 or 5 or 6) b += dy;
        var rect = Rectangle.FromLTRB(Math.Min(l, r), Math.Min(t, b), Math.Max(l, r), Math.Max(t, b));
        rect = Rectangle.Intersect(rect, client);
        if (rect.Width >= 2 && rect.Height >= 2) _sel = rect;
    }

    /// <summary>工具栏放在选区下方右对齐；下方放不下放上方，都放不下放进选区内底部。</summary>
    private void LayoutToolbar()
    {
        int x = Math.Max(0, Math.Min(ClientSize.Width - _toolbar.Width, _sel.Right - _toolbar.Width));
        int y = _sel.Bottom + 10;
        if (y + _toolbar.Height > ClientSize.Height) y = _sel.Top - _toolbar.Height - 10;
        if (y < 0) y = Math.Max(0, _sel.Bottom - _toolbar.Height - 10);
        _toolbar.Location = new Point(x, y);
        _toolbar.Visible = true;
        _toolbar.BringToFront();
    }

    // ───────────────────────── 标注 ─────────────────────────

    private float Thickness => new[] { 2f, 4f, 6f }[_toolbar.SizeLevel];

    private PointF ClampToSelection(Point p) =>
        new(Math.Max(_sel.Left, Math.Min(_sel.Right, p.X)), Math.Max(_sel.Top, Math.Min(_sel.Bottom, p.Y)));

    private void BeginElement(Tool tool, Point p)
    {
        Color color = _toolbar.CurrentColor;
        _drawStart = p;
        var empty = new RectangleF(p, SizeF.Empty);
        switch (tool)
        {
            case Tool.Rect: _drawing = new RectElement(empty, color, Thickness); break;
            case Tool.Ellipse: _drawing = new EllipseElement(empty, color, Thickness); break;
            case Tool.Arrow: _drawing = new ArrowElement(p, p, color, Thickness); break;
            case Tool.Pen:
            case Tool.Highlighter:
                bool hi = tool == Tool.Highlighter;
                var brush = new BrushElement(color, hi ? new[] { 12f, 16f, 22f }[_toolbar.SizeLevel] : Thickness, isHighlighter: hi);
                brush.AddPoint(p);
                _drawing = brush;
                break;
            case Tool.Mosaic: _drawing = new MosaicElement(empty, _screen, new[] { 8, 12, 16 }[_toolbar.SizeLevel]); break;
            case Tool.Step:
                _elements.Add(new StepBadgeElement(p, _elements.OfType<StepBadgeElement>().Count() + 1));
                break;
            case Tool.Text:
                OpenTextBox(p, color);
                break;
        }
        Invalidate();
    }

    private void UpdateElement(PointF p)
    {
        switch (_drawing)
        {
            case RectElement rect: rect.Bounds = AnnotationElement.FromPoints(_drawStart, p); break;
            case EllipseElement ellipse: ellipse.Bounds = AnnotationElement.FromPoints(_drawStart, p); break;
            case MosaicElement mosaic: mosaic.Bounds = AnnotationElement.FromPoints(_drawStart, p); break;
            case ArrowElement arrow: arrow.End = p; break;
            case BrushElement brush: brush.AddPoint(p); break;
        }
    }

    private float TextSize => new[] { 14f, 18f, 24f }[_toolbar.SizeLevel];

    private void OpenTextBox(Point p, Color color)
    {
        _textBox = new TextBox
        {
            Location = p,
            Width = Math.Max(80, _sel.Right - p.X),
            Font = new Font("Microsoft YaHei UI", TextSize, FontStyle.Bold, GraphicsUnit.Pixel),
            ForeColor = color,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        Controls.Add(_textBox);
        _textBox.BringToFront();
        _textBox.Focus();
    }

    /// <summary>把输入框里的文字落成文字图元并移除输入框；cancel 为 true 时丢弃。</summary>
    private void CommitText(bool cancel = false)
    {
        if (_textBox == null) return;
        var box = _textBox;
        _textBox = null;
        if (!cancel && box.Text.Trim().Length > 0)
        {
            _elements.Add(new TextElement(new PointF(box.Left + 2, box.Top + 2), box.Text, box.ForeColor, TextSize, true));
        }
        Controls.Remove(box);
        box.Dispose();
        Focus();
        Invalidate();
    }

    private void Undo()
    {
        CommitText();
        if (_elements.Count > 0) _elements.RemoveAt(_elements.Count - 1);
        Invalidate();
    }

    // ───────────────────────── 绘制 ─────────────────────────

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // 整个客户区都由 OnPaint 的冻结画面覆盖
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.DrawImageUnscaled(_screen, 0, 0);

        Rectangle focus = _phase == Phase.Picking ? _hover : _sel;
        using (var mask = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
        using (var region = new Region(new Rectangle(Point.Empty, ClientSize)))
        {
            if (focus.Width > 0 && focus.Height > 0) region.Exclude(focus);
            g.FillRegion(mask, region);
        }
        if (focus.Width <= 0 || focus.Height <= 0)
        {
            DrawMagnifier(g);
            return;
        }

        if (_phase == Phase.Selected)
        {
            g.SetClip(_sel);
            foreach (var element in _elements) element.Draw(g);
            _drawing?.Draw(g);
            g.ResetClip();
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var border = new Pen(Color.FromArgb(26, 115, 232), 1.8f))
        {
            g.DrawRectangle(border, focus);

            // 尺寸胶囊画在选区上沿外侧，贴近屏幕顶部时改画在选区内
            string sizeText = $"{focus.Width} × {focus.Height}";
            int tipY = focus.Y - 22 >= 0 ? focus.Y - 22 : focus.Y + 4;
            using (var font = new Font("Microsoft YaHei UI", 11, FontStyle.Regular, GraphicsUnit.Pixel))
            using (var tipBg = new SolidBrush(Color.FromArgb(200, 20, 20, 20)))
            {
                int tipW = (int)g.MeasureString(sizeText, font).Width + 12;
                g.FillRectangle(tipBg, focus.X, tipY, tipW, 20);
                g.DrawString(sizeText, font, Brushes.White, focus.X + 6, tipY + 3);
            }

            if (_phase != Phase.Picking)
            {
                foreach (var h in HandlePoints(focus))
                {
                    g.FillRectangle(Brushes.White, h.X - 3, h.Y - 3, HandleSize, HandleSize);
                    g.DrawRectangle(border, h.X - 3, h.Y - 3, HandleSize, HandleSize);
                }
            }
        }
        g.SmoothingMode = SmoothingMode.None;

        if (_phase != Phase.Selected || _adjust is >= 0 and < 8) DrawMagnifier(g);
    }

    private void DrawMagnifier(Graphics g)
    {
        MagnifierView.Render(g, _screen, _cursor, new Rectangle(Point.Empty, ClientSize));
    }

    // ───────────────────────── 键盘 ─────────────────────────

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (_textBox != null && _textBox.Focused)
        {
            if (keyData == Keys.Enter) { CommitText(); return true; }
            if (keyData == Keys.Escape) { CommitText(cancel: true); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;
            case Keys.Enter when _phase == Phase.Selected:
                Finish();
                return true;
            case Keys.Control | Keys.C when _phase == Phase.Selected:
                CopyAndClose();
                return true;
            case Keys.Control | Keys.S when _phase == Phase.Selected:
                Save();
                return true;
            case Keys.Control | Keys.Z:
                Undo();
                return true;
            case Keys.C when _phase != Phase.Selected:
                // 放大镜提示的“按 C 复制色值”：复制光标处颜色的十六进制值后退出
                Color c = ScreenGrabber.GetPixelSafe(_screen, _cursor.X, _cursor.Y);
                Clipboard.SetText($"#{c.R:X2}{c.G:X2}{c.B:X2}");
                Close();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // ───────────────────────── 结果 ─────────────────────────

    private void OnToolbarItem(Tool item)
    {
        CommitText();
        switch (item)
        {
            case Tool.Undo: Undo(); break;
            case Tool.Ocr: RunOcr(translate: false); break;
            case Tool.Translate: RunOcr(translate: true); break;
            case Tool.LongShot: StartLongScreenshot(); break;
            case Tool.Gif: StartGifRecording(); break;
            case Tool.Pin: PinResult(); break;
            case Tool.Save: Save(); break;
            case Tool.Cancel: Close(); break;
            case Tool.Finish: Finish(); break;
        }
    }

    /// <summary>选区内的冻结画面加上全部标注，新建位图由调用方接管。</summary>
    private Bitmap RenderResult()
    {
        var result = new Bitmap(_sel.Width, _sel.Height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(result);
        g.DrawImage(_screen, new Rectangle(0, 0, _sel.Width, _sel.Height), _sel, GraphicsUnit.Pixel);
        g.TranslateTransform(-_sel.X, -_sel.Y);
        foreach (var element in _elements) element.Draw(g);
        return result;
    }

    private void Finish()
    {
        CommitText();
        if (ResultSink != null)
        {
            ResultSink(RenderResult());
            Close();
            return;
        }
        CopyAndClose();
    }

    private void CopyAndClose()
    {
        CommitText();
        // 剪贴板持有这张位图，不在这里释放
        Clipboard.SetImage(RenderResult());
        Prototype.UI.GeniusNoticeToast.Show("check", "截图已复制到剪贴板", $"{_sel.Width} × {_sel.Height}", duration: 2500);
        Close();
    }

    private void PinResult()
    {
        CommitText();
        var pinned = new Screenshot.Pin.PinnedWindowForm(RenderResult(), ToScreen(_sel).Location);
        Close();
        pinned.Show();
    }

    private void Save()
    {
        CommitText();
        using var dialog = new SaveFileDialog
        {
            Filter = "PNG 图像 (*.png)|*.png",
            DefaultExt = "png",
            AddExtension = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            FileName = $"截图_{DateTime.Now:yyyyMMdd_HHmmss}.png"
        };
        // 取消保存时留在截图界面
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        using (var result = RenderResult()) result.Save(dialog.FileName, ImageFormat.Png);
        Prototype.UI.GeniusNoticeToast.Show("check", "截图已保存", Path.GetFileName(dialog.FileName), duration: 2500);
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopCaptureSessions();
            _screen.Dispose();
        }
        base.Dispose(disposing);
    }
}
