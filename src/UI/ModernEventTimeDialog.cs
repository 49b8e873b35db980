/*
 * A modal, borderless dark dialog for picking an event's date and time of day, plus how many days
 * ahead to remind. The constructor lays the controls out top to bottom, moving a running y offset
 * down past each row, then sizes the client area to the last row. The date picker supplies only
 * the calendar day and the time picker only the time of day. SelectedTime joins the two each time
 * it is read. LeadDays starts from the caller's value and changes only when one of the four lead
 * buttons is clicked. OK and Cancel close the form with the matching DialogResult.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using static VelteRix.Prototype.UI.CustomTimePickerDialog;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 事件编辑里的「日期与时间」框（深色玻璃）：日期、钟点分开选，外加「提前几天提醒」。
/// 纪念日只看月日，每年都算；确定后 DialogResult = OK，结果在 SelectedTime / LeadDays。
/// </summary>
public sealed class ModernEventTimeDialog : Form
{
    /// <summary>
    /// Each entry gets one button. If the incoming leadDays is not in this list (for example 2), no
    /// button starts highlighted, and LeadDays stays 2 unless a button is clicked.
    /// </summary>
    private static readonly int[] LeadOptions = [0, 1, 3, 7];
    private readonly DateTimePicker _date;
    private readonly DateTimePicker _time;
    private readonly Button[] _leadButtons;
    private readonly TodoItemType _type;

    /// <summary>
    /// The date picker's midnight is added to the time picker's time of day. A date of some day at
    /// 00:00 plus 09:30 gives that day at 09:30. Seconds carried in from target survive even though
    /// the format shows only HH:mm.
    /// </summary>
    public DateTime SelectedTime => _date.Value.Date + _time.Value.TimeOfDay;
    public int LeadDays { get; private set; }

    public ModernEventTimeDialog(DateTime target, int leadDays, TodoItemType type)
    {
        _type = type;
        LeadDays = leadDays;
        Text = type switch
        {
            TodoItemType.Anniversary => "🎂 纪念日（每年）",
            TodoItemType.Countdown => "⏳ 倒数日",
            _ => "⏰ 提醒时间",
        };
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = ZenithUiPalette.Window;
        ForeColor = ZenithUiPalette.TextPrimary;
        Font = ZenithFontManager.Create(9.5f);
        // w is the fixed client width, and every x position and width below is derived from it. y
        // is the running top of the current row.
        int w = 400, y = 54;
        // DateTimePicker rejects values below its minimum, so a default or too-early target falls
        // back to today at 09:00. Only the lower bound is checked.
        if (target < DateTimePicker.MinimumDateTime) target = DateTime.Today.AddHours(9);

        AddLabel("日期", y);
        _date = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "yyyy 年 M 月 d 日   dddd",
            Value = target.Date,
            Font = ZenithFontManager.Create(11f),
            Location = new Point(96, y),
            Width = w - 116,
            CalendarMonthBackground = ZenithUiPalette.Surface,
            CalendarForeColor = ZenithUiPalette.TextPrimary,
        };
        Controls.Add(_date);
        // Each row starts 12 px below the bottom of the previous control. The lead row gets 16 px.
        y = _date.Bottom + 12;

        AddLabel("时间", y);
        _time = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "HH:mm",
            ShowUpDown = true,
            Value = DateTime.Today + target.TimeOfDay,
            Font = ZenithFontManager.Create(11f),
            Location = new Point(96, y),
            Width = 110,
        };
        Controls.Add(_time);
        y = _time.Bottom + 16;

        // The label is shifted a further 6 px, on top of AddLabel's own 4 px, so its text sits
        // level with the 28 px buttons.
        AddLabel("提前提醒", y + 6);
        _leadButtons = new Button[LeadOptions.Length];
        for (int i = 0; i < LeadOptions.Length; i++)
        {
            int days = LeadOptions[i];
            // MakeButton and Style are not members of Form, so they come from the statically
            // imported CustomTimePickerDialog.
            var b = MakeButton(days == 0 ? "当天" : $"{days} 天前", days == LeadDays, 66, 28);
            // The 66 px buttons sit 72 px apart, leaving 6 px gaps. The fourth button ends at 96 +
            // 3·72 + 66 = 378, inside the 400 px width.
            b.Location = new Point(96 + i * 72, y);
            // days is a per-iteration local, so each handler captures its own option value rather
            // than the loop index.
            b.Click += (_, _) => { LeadDays = days; RefreshLead(); };
            _leadButtons[i] = b;
            Controls.Add(b);
        }
        y += 28 + 20;

        var cancel = MakeButton("取消", false, 84, 34);
        // The Cancel button's x is 400 − 20 − 110 − 10 − 84 = 176, ending 10 px before OK. OK
        // starts at 270 and ends 20 px from the right edge.
        cancel.Location = new Point(w - 20 - 110 - 10 - 84, y);
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        var ok = MakeButton("确定", true, 110, 34);
        ok.Location = new Point(w - 20 - 110, y);
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        Controls.Add(cancel);
        Controls.Add(ok);
        // Together with KeyPreview, Enter triggers OK and Esc triggers Cancel.
        AcceptButton = ok;
        CancelButton = cancel;
        // The height covers the 34 px button row plus an 18 px bottom margin.
        ClientSize = new Size(w, y + 34 + 18);
    }

    private void AddLabel(string text, int y) =>
        Controls.Add(new Label { Text = text, AutoSize = true, ForeColor = ZenithUiPalette.TextSecondary, BackColor = Color.Transparent, Location = new Point(20, y + 4) });

    private void RefreshLead()
    {
        for (int i = 0; i < _leadButtons.Length; i++) Style(_leadButtons[i], LeadOptions[i] == LeadDays);
    }

    /// <summary>
    /// PaintFrame draws the shared dialog frame. Anniversaries also get a small muted hint in the
    /// top-right corner, in a 110 px box ending 20 px from the right edge.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        PaintFrame(this, g);
        if (_type == TodoItemType.Anniversary)
        {
            using var hint = ZenithFontManager.Create(8.5f);
            using var hb = new SolidBrush(ZenithUiPalette.TextMuted);
            g.DrawString("按月日每年重复", hint, hb, new RectangleF(ClientSize.Width - 130, 20, 110, 20));
        }
    }
}
