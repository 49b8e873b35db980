/*
 * Shows a borderless warning, centred on its parent, that lists the processes holding a folder and
 * lets the user continue or cancel. The constructor fixes the whole layout from the item count.
 * OnPaint draws the background, header, one glass row per process and two pill buttons. The mouse
 * and key handlers turn clicks, Enter and Escape into DialogResult.OK or Cancel and then close the
 * form. The mouse position is kept only to highlight the hovered button on the next repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 搬迁 / 清理前的“文件夹被占用”提示（空间管家深色玻璃）：列出正在使用该文件夹的程序
/// （图标、名称、进程名与 PID），请用户先关掉它们。
/// “已关闭，继续” = DialogResult.OK，“取消” = Cancel。全部内容在 OnPaint 里画。
/// </summary>
public sealed class ZenithProcessLockDialog : Form
{
    /// <summary>
    /// W is the fixed client width. Rows start ListTop pixels down and each takes RowH, of which
    /// the bottom 8 pixels are the gap between capsules.
    /// </summary>
    private const int W = 500, RowH = 52, ListTop = 84;
    private readonly string _path;
    private readonly List<RunningProcessInfo> _items;
    private Rectangle _okRect, _cancelRect;
    /// <summary>
    /// Starts at (-1,-1) so neither button draws as hovered until the mouse actually moves over the
    /// form.
    /// </summary>
    private Point _mouse = new(-1, -1);

    public ZenithProcessLockDialog(string path, List<RunningProcessInfo> items)
    {
        // Null arguments become an empty path and an empty list, so painting and the count in the
        // title never see null.
        _path = path ?? "";
        _items = items ?? new List<RunningProcessInfo>();
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = ZenithGlassCapsuleRenderer.BgGradientMid;
        // At least one row height is reserved even with no items. With three items the buttons sit
        // at y = 84 + 3*52 + 16 = 256, OK at x = 500-24-132 = 344 and Cancel at 344-10-88 = 246.
        // The client height becomes 256+34+20 = 310.
        int y = ListTop + Math.Max(1, _items.Count) * RowH + 16;
        _okRect = new Rectangle(W - 24 - 132, y, 132, 34);
        _cancelRect = new Rectangle(_okRect.X - 10 - 88, y, 88, 34);
        ClientSize = new Size(W, _okRect.Bottom + 20);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var full = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
        ZenithGlassCapsuleRenderer.DrawObsidianBackground(g, full);
        // The border is traced on a rectangle one pixel smaller than the client, so the pen's
        // right and bottom edges fall inside the window.
        using (var edge = ZenithGlassCapsuleRenderer.CreateRoundedPath(new Rectangle(0, 0, full.Width - 1, full.Height - 1), 14))
        using (var pen = new Pen(ZenithGlassCapsuleRenderer.GlassCapsuleBorder, 1f))
            g.DrawPath(pen, edge);

        var badge = new Rectangle(22, 20, 34, 34);
        using (var halo = new SolidBrush(Color.FromArgb(40, ZenithGlassCapsuleRenderer.Amber))) g.FillEllipse(halo, badge);
        GeniusIcons.Draw(g, "lock", new RectangleF(badge.X + 8, badge.Y + 8, 18, 18), ZenithGlassCapsuleRenderer.Amber, 1.7f);

        // One shared left-aligned format with path-style ellipsis and no wrapping. A long folder
        // or executable path is shortened in the middle instead of spilling onto a second line.
        using var left = GeniusDraw.Left(true);
        left.Trimming = StringTrimming.EllipsisPath;
        left.FormatFlags |= StringFormatFlags.NoWrap;
        using (var tf = ZenithFontManager.Create(12f, FontStyle.Bold))
        using (var tb = new SolidBrush(ZenithGlassCapsuleRenderer.TextPrimary))
            g.DrawString($"有 {_items.Count} 个程序正在使用这个文件夹", tf, tb, new RectangleF(68, 16, W - 92, 24));
        using (var sf = ZenithFontManager.Create(8.5f))
        using (var sb = new SolidBrush(ZenithGlassCapsuleRenderer.TextSecondary))
            g.DrawString(_path + "  ·  请先关掉它们再继续", sf, sb, new RectangleF(68, 42, W - 92, 22), left);

        using var nameFont = ZenithFontManager.Create(10f, FontStyle.Bold);
        using var metaFont = ZenithFontManager.Create(8.5f);
        using var nameBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextPrimary);
        using var metaBrush = new SolidBrush(ZenithGlassCapsuleRenderer.TextMuted);
        for (int i = 0; i < _items.Count; i++)
        {
            var it = _items[i];
            var row = new Rectangle(20, ListTop + i * RowH, W - 40, RowH - 8);
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, row, null, false, 10);
            // The 28-pixel icon is vertically centred in the 44-pixel capsule, 8 pixels from its
            // top. Processes without an icon get the generic app glyph instead.
            var icon = new Rectangle(row.X + 12, row.Y + (row.Height - 28) / 2, 28, 28);
            if (it.ProcessIcon != null) g.DrawIcon(it.ProcessIcon, icon);
            else GeniusIcons.Draw(g, "app", icon, ZenithGlassCapsuleRenderer.TextSecondary, 1.5f);
            // Falls back to the raw process name when the display title is empty or blank.
            string title = string.IsNullOrWhiteSpace(it.DisplayTitle) ? it.ProcessName : it.DisplayTitle;
            g.DrawString(title, nameFont, nameBrush, new RectangleF(icon.Right + 12, row.Y + 4, row.Width - 64, 20), left);
            // Produces e.g. "notepad · PID 1234", followed by " · " and the executable path only
            // when that path is known.
            string meta = $"{it.ProcessName} · PID {it.ProcessId}" + (string.IsNullOrEmpty(it.MainExecutablePath) ? "" : " · " + it.MainExecutablePath);
            g.DrawString(meta, metaFont, metaBrush, new RectangleF(icon.Right + 12, row.Y + 22, row.Width - 64, 18), left);
        }

        // Hover state comes from the last mouse position, which OnMouseMove stores before
        // invalidating the whole form.
        ZenithGlassCapsuleRenderer.DrawPillButton(g, _okRect, "已关闭，继续", ZenithGlassCapsuleRenderer.Amber, _okRect.Contains(_mouse));
        ZenithGlassCapsuleRenderer.DrawPillButton(g, _cancelRect, "取消", Color.FromArgb(70, 80, 95), _cancelRect.Contains(_mouse));
    }

    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); _mouse = e.Location; Invalidate(); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only clicks inside a button rectangle close the dialog; clicks anywhere else do nothing.
        if (_okRect.Contains(e.Location)) { DialogResult = DialogResult.OK; Close(); }
        else if (_cancelRect.Contains(e.Location)) { DialogResult = DialogResult.Cancel; Close(); }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // KeyPreview, set in the constructor, lets the form see these keys first. Enter confirms
        // like the OK button and Escape cancels.
        if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); }
        else if (e.KeyCode == Keys.Enter) { DialogResult = DialogResult.OK; Close(); }
    }
}
