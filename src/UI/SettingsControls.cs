/*
 * Builds settings pages in a flowing layout. Helpers add labels, toggle rows, links and ghost
 * buttons at a y value the caller holds, and the ref-y helpers move that y down by fixed row
 * heights so the next call lands below. Place lays out cards in a grid. It remembers, for each
 * parent and each starting y, how many controls it has already put there, so repeated calls with
 * the same y fill the cells left to right, then row by row. KeyMessageFilter tells whether a
 * control sits inside a given panel by walking up its parent links.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 流式设置页的小工具：左边距 22 px，从 y 往下一条条排标签、开关、链接、幽灵按钮，
/// 或把一组卡片按列铺成网格。带 ref y 的方法排完把 y 推到下一行。
/// </summary>
internal static class SettingsControls
{
    /// <summary>
    /// Left margin used by every helper; Toggle also uses it as the right margin when it places the
    /// switch.
    /// </summary>
    private const int Left = 22;

    /// <summary>每个父控件里 Place 已经在各个起始 y 放了几个（决定下一个的行列）。</summary>
    private static readonly ConditionalWeakTable<Control, Dictionary<int, int>> _placed = new();

    /// <summary>一行说明文字。bold 的是小节标题（亮色），否则是灰色说明。</summary>
    public static Label Label(Control parent, string text, int y, float size, bool bold = false)
    {
        var l = new Label
        {
            Text = text,
            AutoSize = true,
            BackColor = Color.Transparent,
            Font = ZenithFontManager.Create(size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = bold ? ZenithGlassCapsuleRenderer.TextPrimary : ZenithGlassCapsuleRenderer.TextSecondary,
            Location = new Point(Left, y),
        };
        parent.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// 开关行：标题（可带一行说明）在左，开关贴右。先定好初始状态再挂 changed，
    /// 所以建页时不会触发；y 推进 38（有说明时 58）。
    /// </summary>
    public static void Toggle(Control parent, string title, bool on, ref int y, EventHandler changed, out ZenithToggleSwitch sw, string? desc = null)
    {
        Label(parent, title, y + 4, 9.5f);
        // The description sits 22 px below the title. It is recoloured to the muted tone after
        // Label has given it the secondary colour.
        if (!string.IsNullOrEmpty(desc)) Label(parent, desc!, y + 26, 8.2f).ForeColor = ZenithGlassCapsuleRenderer.TextMuted;
        // Anchored top-right so the switch stays flush right when the parent widens; its x comes
        // from the parent's client width at the time of the call.
        sw = new ZenithToggleSwitch { Checked = on, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        sw.Location = new Point(parent.ClientSize.Width - Left - sw.Width, y + 3);
        sw.CheckedChanged += changed;
        parent.Controls.Add(sw);
        y += string.IsNullOrEmpty(desc) ? 38 : 58;
    }

    /// <summary>透明底、细边的圆角按钮（悬停提亮）。</summary>
    public static Button MakeGhostButton(string text, int w = 100)
    {
        var btn = new SelfPaintButton
        {
            Text = text,
            ForeColor = ZenithGlassCapsuleRenderer.TextPrimary,
            Font = ZenithFontManager.Create(9f),
            Size = new Size(w, 30),
            Cursor = Cursors.Hand,
        };
        // The event handlers and the paint lambda capture this local, so each button keeps its own
        // hover state without a field.
        bool hover = false;
        btn.MouseEnter += (_, _) => { hover = true; btn.Invalidate(); };
        btn.MouseLeave += (_, _) => { hover = false; btn.Invalidate(); };
        // Repaint on an enable change so the text switches between its own colour and the muted
        // one.
        btn.EnabledChanged += (_, _) => btn.Invalidate();
        btn.CustomPaint = e =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Hover brightens the button only while it is enabled, so a disabled button always
            // keeps the resting look.
            bool hot = hover && btn.Enabled;
            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, btn.Width - 1, btn.Height - 1), 7);
            using (var fill = new SolidBrush(Color.FromArgb(hot ? 34 : 14, 255, 255, 255))) g.FillPath(fill, path);
            using (var pen = new Pen(Color.FromArgb(hot ? 64 : 36, 255, 255, 255))) g.DrawPath(pen, path);
            // Text is centred in the full button rectangle; NoPrefix shows & literally, and
            // EndEllipsis trims labels that are too long for width w.
            TextRenderer.DrawText(g, btn.Text, btn.Font, new Rectangle(0, 0, btn.Width, btn.Height),
                btn.Enabled ? btn.ForeColor : ZenithGlassCapsuleRenderer.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        };
        return btn;
    }

    /// <summary>一行蓝色文字链接，放在 y + 4；返回下一行的 y。</summary>
    public static int Link(Control parent, int y, string text, EventHandler click)
    {
        var l = Label(parent, text, y + 4, 9f);
        l.ForeColor = Color.FromArgb(10, 132, 255);
        l.Cursor = Cursors.Hand;
        l.Click += click;
        // The step is a fixed 30 px, whatever the font size.
        return y + 30;
    }

    /// <summary>
    /// 把控件放进从 y 开始、总宽 width、每行 columns 列、行高 rowHeight 的网格：
    /// 同一父控件同一 y 上第 n 次放的落在第 n 格（列间距 8，宽度均分）。
    /// </summary>
    public static void Place(Control parent, Control c, int y, int width, int rowHeight, int columns)
    {
        // n is the number of controls already placed at this y in this parent, or 0 the first
        // time. The count is bumped before the layout step, so the next call takes the following
        // cell.
        var counts = _placed.GetOrCreateValue(parent);
        counts.TryGetValue(y, out int n);
        counts[y] = n + 1;
        // Example: width 400 with 3 columns gives (400 − 16) / 3 = 128 px per cell. Integer
        // division can leave a few pixels unused on the right.
        int cellW = (width - 8 * (columns - 1)) / columns;
        // Cell n goes to column n % columns and row n / columns. With 3 columns and 128 px cells,
        // the fifth call (n = 4) lands at x = 22 + 136, y + rowHeight. Height is the control's
        // own, capped at rowHeight − 8 to leave a gap between rows.
        c.Bounds = new Rectangle(Left + n % columns * (cellW + 8), y + n / columns * rowHeight, cellW, Math.Min(c.Height, rowHeight - 8));
        parent.Controls.Add(c);
    }

    /// <summary>往下推一段：下一个控件从上一个的底边再下 h 处开始。</summary>
    public static void AlignFromBottom(ref int y, int h) => y += h;
}

/// <summary>设置页滚轮分派用：判断某个控件是否在某个面板里面（不含面板自己）。</summary>
internal static class KeyMessageFilter
{
    public static bool IsDescendantOf(Panel root, Control? c)
    {
        // The walk starts at c's parent, so passing root itself returns false; a null c also
        // returns false.
        for (var p = c?.Parent; p != null; p = p.Parent)
            if (p == root) return true;
        return false;
    }
}
