using System.Drawing.Drawing2D;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 收纳盒页顶上的中转条：中转区（<see cref="TrayStore"/>）里的文件排成一行小卡片，
/// 单击打开，拖出去交给别的窗口（交出去了就离开中转区），放不下的显示「+N」。
/// </summary>
internal sealed class NestTrayStrip : Control
{
    private const int IconDip = 34;
    private const int ChipWDip = 123;
    private const int GapDip = 8;

    private int _hover = -1, _press = -1;
    private Point _pressAt;

    /// <summary>单击一张卡片：窗口打开该文件。</summary>
    public event Action<string>? FileOpened;

    public NestTrayStrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw, true);
    }

    private int S(double v) => (int)Math.Round(v * (NestWindow.DebugUiScale() ?? MonoDpi.Of(this) / 96.0));
    private Font NF(int px, bool bold) => NestTokens.NestFont(px, bold, NestTokens.FontK(this));

    /// <summary>一行放得下的卡片数（最后一格留给「+N」）。</summary>
    private int Fit(int count)
    {
        int pitch = S(ChipWDip) + S(GapDip);
        int n = Math.Max(1, (Width + S(GapDip)) / pitch);
        return count <= n ? count : Math.Max(0, n - 1);
    }

    private Rectangle ChipRect(int i) => new(i * (S(ChipWDip) + S(GapDip)), 0, S(ChipWDip), Height);

    private int HitIndex(Point p)
    {
        var items = TrayStore.Items;
        int n = Fit(items.Count);
        for (int i = 0; i < n; i++)
            if (ChipRect(i).Contains(p)) return i;
        return -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var backdrop = (Parent as NestWindow)?.BaseBackdrop;
        if (backdrop != null) g.DrawImage(backdrop, new Rectangle(-Left, -Top, backdrop.Width, backdrop.Height));
        else g.Clear(Color.FromArgb(255, NestTokens.Panel));

        var items = TrayStore.Items;
        int n = Fit(items.Count);
        for (int i = 0; i < n; i++)
        {
            var r = ChipRect(i);
            var it = items[i];
            bool exists = TrayStore.Exists(it);
            FinderTheme.FillRound(g, r, S(13), i == _hover ? NestTokens.FillStrong : NestTokens.Fill);
            var icon = new Rectangle(r.X + S(8), r.Y + (r.Height - S(IconDip) + S(8)) / 2, S(IconDip) - S(8), S(IconDip) - S(8));
            int idx = Directory.Exists(it.Path) ? ShellIcons.GetFolderIconAndType().icon
                : ShellIcons.GetFileIconAndType(Path.GetFileName(it.Path)).Item1;
            var bmp = ShellIcons.GetIconBitmap(idx, icon.Width);
            if (bmp != null) g.DrawImage(bmp, icon);
            string name = Path.GetFileName(it.Path.TrimEnd('\\', '/'));
            TextRenderer.DrawText(g, exists ? name : "已不在原处", NF(11, false),
                new Rectangle(icon.Right + S(6), r.Y, r.Right - icon.Right - S(12), r.Height),
                exists ? NestTokens.TextPrimary : NestTokens.TextTertiary,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
        if (n < items.Count)
        {
            var more = ChipRect(n);
            more.Width = Math.Min(more.Width, Width - more.X);
            FinderTheme.FillRound(g, more, S(13), NestTokens.Fill);
            TextRenderer.DrawText(g, "中转 +" + (items.Count - n), NF(11, true), more, NestTokens.TextSecondary,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int i = HitIndex(e.Location);
        if (i != _hover) { _hover = i; Invalidate(); }
        // 按住拖出一段距离 = 把这个文件交出去。
        if (_press >= 0 && e.Button == MouseButtons.Left
            && (Math.Abs(e.X - _pressAt.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - _pressAt.Y) > SystemInformation.DragSize.Height))
        {
            var items = TrayStore.Items;
            int p = _press;
            _press = -1;
            if (p >= items.Count || !TrayStore.Exists(items[p])) return;
            var path = items[p].Path;
            var data = new DataObject(DataFormats.FileDrop, new[] { path });
            var eff = DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
            NestTopHandle.TrayDragged(new List<string> { path }, eff);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _press = e.Button == MouseButtons.Left ? HitIndex(e.Location) : -1;
        _pressAt = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int p = _press;
        _press = -1;
        if (p < 0 || HitIndex(e.Location) != p) return;
        var items = TrayStore.Items;
        if (p < items.Count && TrayStore.Exists(items[p])) FileOpened?.Invoke(items[p].Path);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != -1) { _hover = -1; Invalidate(); }
    }
}
