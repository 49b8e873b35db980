using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using static VelteRix.Prototype.UI.CustomTimePickerDialog;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 「天才猫」事项编辑窗（深色玻璃）：标题、种类（待办 / 倒数日 / 纪念日）、时间与提前提醒
/// （ModernEventTimeDialog）、到点提醒开关、步骤清单和备注。item 为空 = 新建，保存时才造条目；
/// 不为空就原地改这一条。保存后回调 onSaved（新建的由调用方放进自己的磁贴）。
/// </summary>
public sealed class PrireNorEventEditorWindow : Form
{
    private const int W = 440;
    private static readonly string[] TypeNames = { "待办", "倒数日", "纪念日" };

    private readonly TileCustomItem? _item;
    private readonly Action<TileCustomItem> _onSaved;
    private readonly TodoItemType _baseType;
    private readonly TextBox _title;
    private readonly Button[] _typeButtons = new Button[3];
    private readonly Label _timeLabel;
    private readonly Button _clearTime;
    private readonly CheckBox _remind;
    private readonly CheckedListBox _steps;
    private readonly TextBox _newStep;
    private readonly TextBox _notes;
    private readonly List<TodoStepItem> _stepItems;
    private int _kind;          // 0 待办 · 1 倒数日 · 2 纪念日
    private DateTime? _time;
    private int _lead;

    public PrireNorEventEditorWindow(TileCustomItem? item, Action<TileCustomItem> onSaved, Form? owner = null, TodoItemType? type = null)
    {
        _item = item;
        _onSaved = onSaved;
        // An existing item's type wins over the type argument. With neither, the type is Normal.
        _baseType = item?.ItemType ?? type ?? TodoItemType.Normal;
        _kind = _baseType == TodoItemType.Countdown ? 1 : _baseType == TodoItemType.Anniversary ? 2 : 0;
        // New items: a to-do has no time, except TimeTip, which starts at the next whole hour. A
        // countdown starts 30 days out and an anniversary today. Existing events read TargetDate,
        // others ReminderTime.
        _time = item == null
            ? _kind == 0 ? (_baseType == TodoItemType.TimeTip ? DateTime.Today.AddHours(DateTime.Now.Hour + 1) : null)
              : _kind == 1 ? DateTime.Today.AddDays(30) : DateTime.Today
            : item.IsEvent() ? item.TargetDate : item.ReminderTime;
        // A new anniversary defaults to a 3-day lead, other kinds to 0.
        _lead = item?.ReminderLeadDays ?? (_kind == 2 ? 3 : 0);
        // Steps are copied into new objects, so Cancel leaves the item's own steps unchanged.
        _stepItems = item?.Steps.Select(s => new TodoStepItem { Id = s.Id, Title = s.Title, IsCompleted = s.IsCompleted, CompletedAt = s.CompletedAt }).ToList() ?? new List<TodoStepItem>();

        Text = item == null ? (_kind switch { 1 => "⏳ 新建倒数日", 2 => "🎂 新建纪念日", _ => "🐱 新建待办" }) : "🐱 编辑事项";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
        if (owner != null) Owner = owner;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = ZenithUiPalette.Window;
        ForeColor = ZenithUiPalette.TextPrimary;
        Font = ZenithFontManager.Create(9.5f);

        int y = 54;
        _title = new TextBox
        {
            Text = item?.Title ?? "",
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ZenithUiPalette.Surface,
            ForeColor = ZenithUiPalette.TextPrimary,
            Font = ZenithFontManager.Create(12f),
            Location = new Point(20, y),
            Width = W - 40,
        };
        Controls.Add(_title);
        y = _title.Bottom + 14;

        for (int i = 0; i < 3; i++)
        {
            // Copy the loop variable so each handler captures its own index.
            int k = i;
            var b = MakeButton(TypeNames[i], false, 84, 28);
            b.Location = new Point(20 + i * 92, y);
            b.Click += (_, _) => SelectKind(k);
            _typeButtons[i] = b;
            Controls.Add(b);
        }
        y += 28 + 14;

        _timeLabel = new Label { AutoSize = false, Size = new Size(W - 40 - 170, 28), Location = new Point(20, y), ForeColor = ZenithUiPalette.TextPrimary, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(_timeLabel);
        var pick = MakeButton("选择时间…", false, 84, 28);
        pick.Location = new Point(W - 20 - 84 - 6 - 70, y);
        pick.Click += (_, _) => PickTime();
        Controls.Add(pick);
        _clearTime = MakeButton("不设时间", false, 70, 28);
        _clearTime.Location = new Point(W - 20 - 70, y);
        _clearTime.Click += (_, _) => { _time = null; RefreshTime(); };
        Controls.Add(_clearTime);
        y += 28 + 10;

        _remind = new CheckBox { Text = "到点提醒（天才猫提醒卡）", Checked = item?.ReminderEnabled ?? true, AutoSize = true, Location = new Point(20, y), ForeColor = ZenithUiPalette.TextSecondary, BackColor = Color.Transparent };
        Controls.Add(_remind);
        y = _remind.Bottom + 14;

        Controls.Add(new Label { Text = "步骤", AutoSize = true, Location = new Point(20, y), ForeColor = ZenithUiPalette.TextSecondary, BackColor = Color.Transparent });
        y += 22;
        _steps = new CheckedListBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = ZenithUiPalette.Surface,
            ForeColor = ZenithUiPalette.TextPrimary,
            CheckOnClick = true,
            IntegralHeight = false,
            Location = new Point(20, y),
            Size = new Size(W - 40, 104),
        };
        foreach (var s in _stepItems) _steps.Items.Add(s.Title, s.IsCompleted);
        // _stepItems and the list box items share indices. AddStep and RemoveStep change both
        // together.
        _steps.ItemCheck += (_, e) =>
        {
            var s = _stepItems[e.Index];
            s.IsCompleted = e.NewValue == CheckState.Checked;
            // Checking stamps the UTC completion time, and unchecking clears it.
            s.CompletedAt = s.IsCompleted ? DateTime.UtcNow : null;
        };
        _steps.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete && _steps.SelectedIndex >= 0) RemoveStep(_steps.SelectedIndex); };
        Controls.Add(_steps);
        y = _steps.Bottom + 6;
        _newStep = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = ZenithUiPalette.Surface,
            ForeColor = ZenithUiPalette.TextPrimary,
            Location = new Point(20, y),
            Width = W - 40,
        };
        _newStep.PlaceholderText = "添加步骤，回车确认";
        _newStep.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // Suppressing the key press stops the beep a single-line box gives on Enter.
            e.SuppressKeyPress = true;
            AddStep(_newStep.Text);
            _newStep.Clear();
        };
        Controls.Add(_newStep);
        y = _newStep.Bottom + 14;

        Controls.Add(new Label { Text = "备注", AutoSize = true, Location = new Point(20, y), ForeColor = ZenithUiPalette.TextSecondary, BackColor = Color.Transparent });
        y += 22;
        _notes = new TextBox
        {
            Text = item?.Notes ?? "",
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = ZenithUiPalette.Surface,
            ForeColor = ZenithUiPalette.TextPrimary,
            Location = new Point(20, y),
            Size = new Size(W - 40, 64),
        };
        Controls.Add(_notes);
        y = _notes.Bottom + 18;

        var cancel = MakeButton("取消", false, 84, 34);
        cancel.Location = new Point(W - 20 - 110 - 10 - 84, y);
        cancel.Click += (_, _) => Close();
        var ok = MakeButton("保存", true, 110, 34);
        ok.Location = new Point(W - 20 - 110, y);
        ok.Click += (_, _) => Save();
        Controls.Add(cancel);
        Controls.Add(ok);
        ClientSize = new Size(W, y + 34 + 18);
        // Runs after every control exists. It styles the kind buttons, fills a default date for
        // events and sets the time label.
        SelectKind(_kind);
    }

    /// <summary>标题（自测也从这里填）。</summary>
    internal string TitleText { get => _title.Text; set => _title.Text = value; }

    /// <summary>切换种类：0 待办 · 1 倒数日 · 2 纪念日；事件没有「不设时间」。</summary>
    internal void SelectKind(int kind)
    {
        _kind = Math.Clamp(kind, 0, 2);
        for (int i = 0; i < 3; i++) Style(_typeButtons[i], i == _kind);
        // Events always need a date, so switching from a to-do without a time fills in the kind's
        // default.
        if (_kind != 0 && _time == null) _time = _kind == 1 ? DateTime.Today.AddDays(30) : DateTime.Today;
        _clearTime.Visible = _kind == 0;
        RefreshTime();
    }

    internal void SetTime(DateTime when, int leadDays)
    {
        _time = when;
        _lead = leadDays;
        _remind.Checked = true; // 选了时间就到点提醒，同 TodoTimePicker
        RefreshTime();
    }

    private void PickTime()
    {
        var type = _kind switch { 1 => TodoItemType.Countdown, 2 => TodoItemType.Anniversary, _ => TodoItemType.Normal };
        // With no time set, the picker opens at the next whole hour. At 23:xx that is midnight
        // tomorrow.
        using var dlg = new ModernEventTimeDialog(_time ?? DateTime.Today.AddHours(DateTime.Now.Hour + 1), _lead, type);
        if (dlg.ShowDialog(this) == DialogResult.OK) SetTime(dlg.SelectedTime, dlg.LeadDays);
    }

    private void RefreshTime()
    {
        string lead = _lead > 0 ? $" · 提前 {_lead} 天提醒" : "";
        if (_time is not { } t) { _timeLabel.Text = "🕒 不设时间"; return; }
        if (_kind == 0) { _timeLabel.Text = $"🕒 {t:yyyy-MM-dd HH:mm}{lead}"; return; }
        // A throwaway item gives the label the same countdown numbers as the item itself. Only
        // anniversaries repeat yearly.
        var probe = new TileCustomItem { ItemType = _kind == 2 ? TodoItemType.Anniversary : TodoItemType.Countdown, TargetDate = t, IsAnniversaryRepeatYearly = _kind == 2 };
        var (days, label, isToday, isPast) = probe.GetCountdownInfo(DateTime.Today);
        // Today or past shows the computed label instead of a day count.
        _timeLabel.Text = $"📅 {t:yyyy-MM-dd} · {(isToday || isPast ? label : $"还有 {days} 天")}{lead}";
    }

    internal void AddStep(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        _stepItems.Add(new TodoStepItem { Title = text });
        _steps.Items.Add(text, false);
    }

    private void RemoveStep(int index)
    {
        _stepItems.RemoveAt(index);
        _steps.Items.RemoveAt(index);
    }

    /// <summary>写回条目并回调；没有标题时不保存。返回是否保存了。</summary>
    internal bool Save()
    {
        var title = _title.Text.Trim();
        if (title.Length == 0)
        {
            // Tints the box as the empty-title cue.
            _title.BackColor = Color.FromArgb(90, 40, 48);
            _title.Focus();
            return false;
        }
        bool isEvent = _kind != 0;
        // A new item is built only on a successful save, so cancelling never creates one.
        var it = _item ?? new TileCustomItem
        {
            Id = Guid.NewGuid().ToString("N"),
            CreatedAt = DateTime.UtcNow,
            Tag = isEvent ? "⏳ 倒数" : "今日要事",
            PriorityColor = isEvent ? "#FFC32D" : "#00DCA0",
        };
        // Compare against the field the current kind writes, so changing kind with a different
        // time counts as a change.
        var oldTime = isEvent ? it.TargetDate : it.ReminderTime;
        it.Title = title;
        // A to-do keeps a non-event base type such as TimeTip. An event base type falls back to
        // Normal.
        it.ItemType = _kind switch { 1 => TodoItemType.Countdown, 2 => TodoItemType.Anniversary, _ => IsEventType(_baseType) ? TodoItemType.Normal : _baseType };
        it.ReminderLeadDays = _lead;
        if (isEvent)
        {
            it.TargetDate = _time;
            it.IsAnniversaryRepeatYearly = _kind == 2;
            it.ReminderEnabled = _remind.Checked;
        }
        else
        {
            it.ReminderTime = _time;
            it.IsAnniversaryRepeatYearly = false;
            // A to-do without a time never has its reminder enabled.
            it.ReminderEnabled = _remind.Checked && _time.HasValue;
        }
        // 时间改了就重新提醒
        if (oldTime != _time) it.LastRemindedAt = null;
        // The item takes the editor's own step list, not a copy.
        it.Steps = _stepItems;
        it.Notes = string.IsNullOrWhiteSpace(_notes.Text) ? null : _notes.Text.Trim();
        // The window closes before the callback runs.
        Close();
        _onSaved?.Invoke(it);
        return true;
    }

    private static bool IsEventType(TodoItemType t) => t is TodoItemType.Countdown or TodoItemType.Anniversary or TodoItemType.Holiday;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape) Close();
        else if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; Save(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        PaintFrame(this, g);
        using var hint = ZenithFontManager.Create(8.5f);
        using var hb = new SolidBrush(ZenithUiPalette.TextMuted);
        g.DrawString("Ctrl+Enter 保存 · Esc 关闭", hint, hb, new RectangleF(20, ClientSize.Height - 40, 200, 20));
    }
}
