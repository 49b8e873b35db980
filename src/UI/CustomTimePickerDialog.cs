/*
 * A borderless, topmost modal form for picking a date-time to the second. It offers four
 * quick-time chips and, when a lead value is given, a row of lead-day choices; the current choice
 * lives in _lead and is redrawn through RefreshLead. Confirm reads the picker, closes the form,
 * then invokes the callback with the value and the lead. MakeButton, Style and PaintFrame are
 * static so other dialogs get the same glass look, and Style records a button's on/off state in
 * its Tag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 精确到秒的提醒时间选择框（深色玻璃）：日期时间输入、几个常用时间快捷胶囊，
/// 需要时还有“提前几天提醒”一排选项。确定后回调 (时间, 提前天数)。
/// </summary>
public sealed class CustomTimePickerDialog : Form
{
    /// <summary>
    /// Index i here matches _leadButtons[i], which RefreshLead relies on when it restyles them.
    /// </summary>
    private static readonly int[] LeadOptions = [0, 1, 3, 7];
    private readonly DateTimePicker _picker;
    private readonly Action<DateTime, int> _onPicked;
    /// <summary>
    /// Stays empty when the lead row is not built, so RefreshLead then loops zero times.
    /// </summary>
    private readonly Button[] _leadButtons = [];
    private int _lead;

    /// <param name="initial">打开时的时间。</param>
    /// <param name="initialLeadDays">提前天数；null 表示不显示这一排。</param>
    public CustomTimePickerDialog(DateTime initial, int? initialLeadDays, Action<DateTime, int> onPicked, string title = "⏰ 设置具体时间 (精确到秒)")
    {
        _onPicked = onPicked;
        // Without a lead row, _lead stays 0 and the callback still receives 0.
        _lead = initialLeadDays ?? 0;
        Text = title;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = ZenithUiPalette.Window;
        ForeColor = ZenithUiPalette.TextPrimary;
        Font = ZenithFontManager.Create(9.5f);
        // y is the running top of the next row; 54 leaves room for the title that PaintFrame draws
        // at y 16.
        int w = 400, y = 54;

        _picker = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy-MM-dd   HH:mm:ss",
            Value = initial < DateTimePicker.MinimumDateTime ? DateTime.Now.AddHours(1) : initial,
            Font = ZenithFontManager.Create(11f),
            Location = new Point(20, y),
            Width = w - 40,
            CalendarMonthBackground = ZenithUiPalette.Surface,
            CalendarForeColor = ZenithUiPalette.TextPrimary,
        };
        Controls.Add(_picker);
        y = _picker.Bottom + 14;

        (string Label, Func<DateTime> At)[] quick =
        [
            ("10 分钟后", () => DateTime.Now.AddMinutes(10)),
            ("1 小时后", () => DateTime.Now.AddHours(1)),
            ("今晚 20:00", () => DateTime.Now.Hour < 20 ? DateTime.Today.AddHours(20) : DateTime.Today.AddDays(1).AddHours(20)),
            ("明早 09:00", () => DateTime.Today.AddDays(1).AddHours(9)),
        ];
        // Chips are 84 wide with an 8 gap, so they start at x 20, 112, 204 and 296, and the last
        // ends at 380, leaving the 20-pixel right margin of the 400 width.
        int x = 20;
        foreach (var (label, at) in quick)
        {
            var chip = MakeButton(label, false, 84, 28);
            chip.Location = new Point(x, y);
            // The target time is computed when the chip is clicked, not when the dialog opens.
            chip.Click += (_, _) => _picker.Value = at();
            Controls.Add(chip);
            x += 84 + 8;
        }
        y += 28 + 16;

        if (initialLeadDays != null)
        {
            Controls.Add(new Label { Text = "提前提醒", AutoSize = true, ForeColor = ZenithUiPalette.TextSecondary, BackColor = Color.Transparent, Location = new Point(20, y + 6) });
            _leadButtons = new Button[LeadOptions.Length];
            for (int i = 0; i < LeadOptions.Length; i++)
            {
                // A per-iteration local, so each click handler captures its own day count rather
                // than the shared loop index.
                int days = LeadOptions[i];
                var b = MakeButton(days == 0 ? "当天" : $"{days} 天前", days == _lead, 66, 28);
                // Lead buttons step by 72 (66 wide plus a 6 gap) starting right of the label: 96,
                // 168, 240, 312.
                b.Location = new Point(96 + i * 72, y);
                b.Click += (_, _) => { _lead = days; RefreshLead(); };
                _leadButtons[i] = b;
                Controls.Add(b);
            }
            y += 28 + 16;
        }

        var cancel = MakeButton("取消", false, 84, 34);
        // Right-aligned: OK spans 270 to 380, and Cancel ends 10 pixels left of it, spanning 176
        // to 260.
        cancel.Location = new Point(w - 20 - 110 - 10 - 84, y);
        cancel.Click += (_, _) => Close();
        var ok = MakeButton("确定", true, 110, 34);
        ok.Location = new Point(w - 20 - 110, y);
        ok.Click += (_, _) => Confirm();
        Controls.Add(cancel);
        Controls.Add(ok);
        // Enter confirms through AcceptButton; Escape is handled in OnKeyDown, which KeyPreview
        // lets the form see first.
        AcceptButton = ok;
        ClientSize = new Size(w, y + 34 + 18);
    }

    /// <summary>模态弹出并在确定后回调。</summary>
    public static void ShowDialog(DateTime initial, int? initialLeadDays, Action<DateTime, int> onPicked, string title = "⏰ 设置具体时间 (精确到秒)")
    {
        // The form is disposed once the modal loop returns; by then Confirm has already run the
        // callback.
        using var dlg = new CustomTimePickerDialog(initial, initialLeadDays, onPicked, title);
        dlg.ShowDialog();
    }

    /// <summary>对话框里的玻璃按钮（accent 为强调色）；事件编辑窗与时间对话框共用。</summary>
    internal static Button MakeButton(string text, bool accent, int width, int height)
    {
        var b = new Button
        {
            Text = text,
            Size = new Size(width, height),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            Font = ZenithFontManager.Create(9f, accent ? FontStyle.Bold : FontStyle.Regular),
        };
        Style(b, accent);
        // Hover tints only buttons not marked on; MouseLeave rebuilds the look from Tag.
        b.MouseEnter += (_, _) => { if (b.Tag as string != "on") b.BackColor = ZenithUiPalette.GlassCardHover; };
        b.MouseLeave += (_, _) => Style(b, b.Tag as string == "on");
        return b;
    }

    internal static void Style(Button b, bool on)
    {
        // Tag holding "on" is the only record of the selected state that the hover handlers read
        // back.
        b.Tag = on ? "on" : null;
        b.BackColor = on ? ZenithUiPalette.Accent : ZenithUiPalette.GlassCardBg;
        b.ForeColor = on ? ZenithUiPalette.Window : ZenithUiPalette.TextPrimary;
        b.FlatAppearance.BorderColor = on ? ZenithUiPalette.Accent : ZenithUiPalette.GlassBorder;
    }

    private void RefreshLead()
    {
        for (int i = 0; i < _leadButtons.Length; i++) Style(_leadButtons[i], LeadOptions[i] == _lead);
    }

    private void Confirm()
    {
        // The value is read before closing, and the callback runs after the dialog is dismissed.
        var value = _picker.Value;
        Close();
        _onPicked?.Invoke(value, _lead);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Close();
    }

    /// <summary>
    /// The form paints its whole frame itself without calling base.OnPaint.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) => PaintFrame(this, e.Graphics);

    /// <summary>对话框的深色玻璃底、描边和标题；事件编辑窗与时间对话框共用。</summary>
    internal static void PaintFrame(Form f, Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Fills a vertical gradient, then draws a one-pixel border inset by one so the right and
        // bottom edges stay inside the client area.
        using (var bg = new LinearGradientBrush(f.ClientRectangle, ZenithUiPalette.WindowTop, ZenithUiPalette.Window, LinearGradientMode.Vertical))
            g.FillRectangle(bg, f.ClientRectangle);
        using (var border = new Pen(ZenithUiPalette.GlassBorder, 1f))
            g.DrawRectangle(border, 0, 0, f.ClientSize.Width - 1, f.ClientSize.Height - 1);
        using var titleFont = ZenithFontManager.Create(11.5f, FontStyle.Bold);
        using var tb = new SolidBrush(ZenithUiPalette.TextPrimary);
        // The title is the form's Text, drawn in a 26-high band at (20, 16).
        g.DrawString(f.Text, titleFont, tb, new RectangleF(20, 16, f.ClientSize.Width - 40, 26));
    }
}
