/*
 * Draws the rule table itself and places one toggle switch per row as its only child controls. The
 * switches are added in row order, so child i belongs to row i. Flipping a switch writes Enabled
 * back to that row and calls its OnToggle, and the row's text is dimmed when the table is next
 * painted. The column edges are derived from the current width. A resize therefore repositions the
 * switches in OnSizeChanged, and ResizeRedraw repaints the table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>规则表的一行：类型、扩展名、收纳到哪个分区、开没开；开关一拨就回调。</summary>
public sealed class DisplayRuleRow
{
    public string TypeName { get; }
    public string Extensions { get; }
    public string PartitionName { get; }
    /// <summary>
    /// Enabled is settable because the row's switch writes the new state back to it.
    /// </summary>
    public bool Enabled { get; set; }
    public Action<bool> OnToggle { get; }

    public DisplayRuleRow(string typeName, string extensions, string partitionName, bool enabled, Action<bool> onToggle)
    {
        TypeName = typeName;
        Extensions = extensions;
        PartitionName = partitionName;
        Enabled = enabled;
        OnToggle = onToggle;
    }
}

/// <summary>
/// 设置中心「文件分类规则」表：表头一行、每条规则一行（都 26 px 高），
/// 四列「类型 / 扩展名 / 收纳到 / 启用」，最后一列是开关。
/// </summary>
public class RuleTableControl : Control
{
    private const int RowH = 26;
    /// <summary>
    /// Both fonts are static, so every table shares them, and each is created on first use.
    /// </summary>
    private static Font? _headFont, _cellFont;
    private static Font HeadFont => _headFont ??= ZenithFontManager.Create(8.5f, FontStyle.Bold);
    private static Font CellFont => _cellFont ??= ZenithFontManager.Create(9f);
    /// <summary>
    /// The caller's list is stored as is. Switches exist only for the rows present at construction.
    /// </summary>
    private readonly List<DisplayRuleRow> _rows;

    public RuleTableControl(List<DisplayRuleRow> rows)
    {
        _rows = rows;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var sw = new ZenithToggleSwitch { Checked = row.Enabled, Size = new Size(34, 18) };
            // The handler captures this iteration's row and switch.
            sw.CheckedChanged += (_, _) => { row.Enabled = sw.Checked; row.OnToggle(sw.Checked); };
            Controls.Add(sw);
        }
        LayoutSwitches();
    }

    // 列的左边界：类型 | 扩展名 | 收纳到 | 启用
    private int[] Cols => new[] { 12, 96, Width - 230, Width - 70 };

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        LayoutSwitches();
    }

    private void LayoutSwitches()
    {
        // Switch i sits in row i + 1, below the header, centred vertically: (26 - 18) / 2 = 4, so
        // the first switch is at y = 30 and x = Width - 66.
        for (int i = 0; i < Controls.Count; i++)
            Controls[i].Location = new Point(Cols[3] + 4, RowH * (i + 1) + (RowH - 18) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var cols = Cols;
        const TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        var head = Color.FromArgb(150, 156, 168);
        string[] titles = { "类型", "扩展名", "收纳到", "启用" };
        using (var headBg = new SolidBrush(Color.FromArgb(10, 255, 255, 255)))
        using (var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, Width - 1, RowH - 1), 6))
            g.FillPath(headBg, path);
        for (int c = 0; c < 4; c++)
            TextRenderer.DrawText(g, titles[c], HeadFont, new Rectangle(cols[c], 0, (c < 3 ? cols[c + 1] : Width) - cols[c] - 8, RowH), head, flags);

        using var line = new Pen(Color.FromArgb(14, 255, 255, 255));
        for (int i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            int y = RowH * (i + 1);
            // Disabled rows use the primary text colour at alpha 120.
            var text = r.Enabled ? ZenithGlassCapsuleRenderer.TextPrimary : Color.FromArgb(120, ZenithGlassCapsuleRenderer.TextPrimary);
            TextRenderer.DrawText(g, r.TypeName, CellFont, new Rectangle(cols[0], y, cols[1] - cols[0] - 8, RowH), text, flags);
            TextRenderer.DrawText(g, r.Extensions, CellFont, new Rectangle(cols[1], y, cols[2] - cols[1] - 8, RowH), head, flags);
            TextRenderer.DrawText(g, r.PartitionName, CellFont, new Rectangle(cols[2], y, cols[3] - cols[2] - 8, RowH), text, flags);
            // No separator is drawn under the last row.
            if (i < _rows.Count - 1) g.DrawLine(line, 8, y + RowH - 1, Width - 8, y + RowH - 1);
        }
    }
}
