using System.Diagnostics;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>灵动岛：点击、右键、滚轮、填码热键与文件拖放，全部交给 <see cref="NestTopHandle"/> 决定做什么。</summary>
internal sealed partial class TopPill : Form
{
    private const int WM_HOTKEY = 0x0312;

    private string? _pressAct;
    private Point _pressAt;
    private long _dropSideAt;

    protected override void WndProc(ref Message m)
    {
        // Hotkey messages are consumed and never reach the base WndProc. WParam carries the hotkey
        // id.
        if (m.Msg == WM_HOTKEY) { NestTopHandle.FillHotkeyPressed(m.WParam.ToInt32()); return; }
        base.WndProc(ref m);
    }

    /// <summary>展开态里落在第几行（相对露出的第一行）。</summary>
    private int RowAt(Point p)
    {
        double top = _top.X * _scale + 8 * _scale;
        // A point above the first row is clamped to row 0.
        return Math.Max(0, (int)((p.Y - top) / (RowH * _scale)));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var act = HitAt(e.Location);
        if (act != _hover) { _hover = act; Repaint(); }
        // 中转卡上按住一格拖出去 = 把文件交给别的窗口（选了几个就带几个）。
        if (_pressAct is { } pa && pa.StartsWith("t:", StringComparison.Ordinal) && e.Button == MouseButtons.Left
            && (Math.Abs(e.X - _pressAt.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - _pressAt.Y) > SystemInformation.DragSize.Height))
        {
            // Clearing the press first allows one drag per press and stops OnMouseUp from also
            // toggling the selection.
            _pressAct = null;
            int i = int.Parse(pa.Substring(2));
            // The tray may have shrunk since the press.
            if (i >= Tray.Count) return;
            // If the pressed cell is selected, the whole selection is dragged. Otherwise only that
            // cell is dragged.
            var paths = _traySel.Contains(Tray[i].Path) ? Tray.Where(t => _traySel.Contains(t.Path)).Select(t => t.Path).ToList()
                                                         : new List<string> { Tray[i].Path };
            // Paths that no longer exist are dropped. If none remain, no drag starts.
            paths = paths.Where(p => File.Exists(p) || Directory.Exists(p)).ToList();
            if (paths.Count == 0) return;
            // DoDragDrop blocks until the drop ends. The dragged paths are then deselected
            // whatever the effect.
            var eff = DoDragDrop(new DataObject(DataFormats.FileDrop, paths.ToArray()), DragDropEffects.Copy | DragDropEffects.Move);
            foreach (var p in paths) _traySel.Remove(p);
            NestTopHandle.TrayDragged(paths, eff);
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover != null) { _hover = null; Repaint(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        _pressAct = HitAt(e.Location);
        _pressAt = e.Location;
        if (e.Button == MouseButtons.Right)
        {
            var screen = PointToScreen(e.Location);
            if (IsNear) NestTopHandle.ShowRowMenu(RowAt(e.Location), screen);
            else NestTopHandle.ShowPillMenu(screen);
            return;
        }
        if (e.Button != MouseButtons.Left) return;
        // "t:" cells are handled on move and release, not here. Any other hit action consumes the
        // click.
        if (_pressAct is { } act) { if (!act.StartsWith("t:", StringComparison.Ordinal)) CardClick(act); return; }
        if (!_imBubbleRect.IsEmpty && _imBubbleRect.Contains(e.Location)) { NestTopHandle.BubbleClicked(SlideKind.Im); return; }
        if (!_bubbleRect.IsEmpty && _bubbleRect.Contains(e.Location))
        {
            // With no second slide, the bubble opens the tray if it has items, and the background
            // slide otherwise.
            var k = Second ?? (Tray.Count > 0 ? SlideKind.Tray : SlideKind.Background);
            NestTopHandle.BubbleClicked(k);
            return;
        }
        if (_content == PillMode.Toast) { NestTopHandle.ToastClicked(); return; }
        NestTopHandle.Clicked(IsNear ? RowAt(e.Location) : 0);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // 中转格：松手时还在原格 = 选中 / 取消选中（拖出去的在 OnMouseMove 里已处理）。
        if (_pressAct is { } act && act.StartsWith("t:", StringComparison.Ordinal) && HitAt(e.Location) == act)
        {
            int i = int.Parse(act.Substring(2));
            // Remove returns false when the path was not selected, and then it is added, so each
            // click toggles.
            if (i < Tray.Count && !_traySel.Remove(Tray[i].Path)) _traySel.Add(Tray[i].Path);
            Repaint();
        }
        _pressAct = null;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        // 中转格双击 = 预览（用默认程序打开）。
        if (HitAt(e.Location) is { } act && act.StartsWith("t:", StringComparison.Ordinal))
        {
            int i = int.Parse(act.Substring(2));
            if (i < Tray.Count && TrayStore.Exists(Tray[i]))
                try { Process.Start(new ProcessStartInfo(Tray[i].Path) { UseShellExecute = true }); } catch { }
        }
    }

    /// <summary>卡片上的按钮：待办卡 / 中转卡 / 用量卡各走各的。</summary>
    private void CardClick(string act)
    {
        switch (_content)
        {
            case PillMode.Card:
                NestTopHandle.CardAction(act);
                break;
            case PillMode.AiCard:
                NestTopHandle.AiAction(act);
                break;
            case PillMode.TrayCard:
                if (act.StartsWith("x:", StringComparison.Ordinal))
                {
                    int i = int.Parse(act.Substring(2));
                    if (i < Tray.Count) { _traySel.Remove(Tray[i].Path); TrayStore.Remove(new[] { Tray[i].Path }); }
                    break;
                }
                NestTopHandle.TrayAction(act, Tray.Where(t => _traySel.Contains(t.Path)).Select(t => t.Path).ToList());
                break;
        }
        Repaint();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Wheel down gives +1, wheel up −1.
        int dir = e.Delta < 0 ? 1 : -1;
        switch (_content)
        {
            case PillMode.Card: NestTopHandle.CardWheel(dir); break;
            case PillMode.TrayCard:
                // Five rows are visible, so the scroll stays within 0..Count−5. With 8 items the
                // range is 0–3; with 5 or fewer it is 0.
                _trayScroll = Math.Max(0, Math.Min(Math.Max(0, Tray.Count - 5), _trayScroll + dir));
                Repaint();
                break;
            default: NestTopHandle.Wheel(dir); break;
        }
    }

    // ---------- 文件拖到岛上 ----------

    protected override void OnDragEnter(DragEventArgs e)
    {
        base.OnDragEnter(e);
        bool files = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop);
        e.Effect = files ? DragDropEffects.Copy : DragDropEffects.None;
        if (!files) return;
        NestTopHandle.OleDragOver = true;
        _dropSide = 1;
        _dropSideAt = Environment.TickCount64;
    }

    protected override void OnDragOver(DragEventArgs e)
    {
        base.OnDragOver(e);
        // Once the flag is cleared elsewhere, the rest of this drag is refused.
        if (!NestTopHandle.OleDragOver) { e.Effect = DragDropEffects.None; return; }
        e.Effect = DragDropEffects.Copy;
        // 左格「放进中转」，右格「收纳盒」：在右格停一下就打开只显示收纳盒的猫窝，接着往盒子里拖。
        var p = PointToClient(new Point(e.X, e.Y));
        // lx is the cursor position in unscaled units from the pill's left edge, since the pill is
        // centred in the form. Below 237 is the tray cell; the rest is the box cell.
        double lx = (p.X - (Width - _w.X * _scale) / 2) / _scale;
        int side = lx < 237 ? 1 : 2;
        if (side != _dropSide) { _dropSide = side; _dropSideAt = Environment.TickCount64; Repaint(); }
        else if (side == 2 && Environment.TickCount64 - _dropSideAt >= 600)
        {
            // Resetting to 0 means the next DragOver restarts the 600 ms dwell instead of firing
            // on every move.
            _dropSide = 0;
            NestTopHandle.FilesDraggedIn();
        }
    }

    protected override void OnDragLeave(EventArgs e)
    {
        base.OnDragLeave(e);
        NestTopHandle.OleDragOver = false;
        _dropSide = 0;
    }

    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        _dropSide = 0;
        // With files, TrayDropped takes over and the flag is left as is. Without files, the drag
        // state is cleared here.
        if (e.Data?.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0) NestTopHandle.TrayDropped(paths);
        else NestTopHandle.OleDragOver = false;
    }
}
