/*
 * Records one hotkey in three fields: the display label, the modifier flags and the virtual key,
 * where a virtual key of 0 means unassigned. ProcessCmdKey intercepts every keystroke and turns
 * accepted combinations into those fields. UpdateStatus then checks them against the other slots
 * through FindConflictingItem, sets the status text, enables or disables Save, and repaints the
 * key box. Save checks for a conflict again before writing through UpdateSlotHotKey and returning
 * OK. Escape, the close button and Cancel all return Cancel without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 录快捷键的小窗：按下组合键就显示出来，和别的槽位撞了会标红、不让存；
/// 「保存」把键写到 position 那一格（<see cref="PrireNorHotKeyManager.UpdateSlotHotKey"/>），那一格还没有就什么也不写。
/// Backspace 清掉按键（存成未分配），Esc 取消。
/// </summary>
public sealed class QuickKeyCaptureDialog : Form
{
    /// <summary>
    /// The same position goes to the conflict lookup and to the save, so both act on one slot.
    /// </summary>
    private readonly int _position;
    /// <summary>
    /// The three fields start from the slot's current values, so saving without pressing any key
    /// writes the existing combination back.
    /// </summary>
    private string _keyLabel;
    private uint _modifiers;
    private uint _virtualKey;

    private readonly DoubleBufferedPanel _keyBox;
    private readonly Label _lblStatus;
    private readonly Button _btnSave;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    public QuickKeyCaptureDialog(int position, string displayName, string keyLabel, uint modifiers, uint virtualKey)
    {
        _position = position;
        // A null label becomes empty, so the key box shows the prompt text.
        _keyLabel = keyLabel ?? "";
        _modifiers = modifiers;
        _virtualKey = virtualKey;

        Text = "设置快捷键";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(440, 300);
        BackColor = ZenithUiPalette.Window;
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(9.5f);
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;

        Paint += (s, e) =>
        {
            using var bg = new LinearGradientBrush(ClientRectangle, ZenithUiPalette.WindowTop, ZenithUiPalette.Window, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(bg, ClientRectangle);
            using var pen = new Pen(ZenithUiPalette.GlassBorder, 1);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // Header（拖动标题栏移动窗口）
        var header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = ZenithUiPalette.Header };
        header.Paint += (a, e) =>
        {
            using var b = new LinearGradientBrush(header.ClientRectangle, ZenithUiPalette.HeaderTop, ZenithUiPalette.Header, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(b, header.ClientRectangle);
            using var border = new Pen(ZenithUiPalette.GlassBorder, 1);
            e.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        header.MouseDown += (a, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                _ = Win32.ReleaseCapture();
                _ = Win32.SendMessage(Handle, Win32.WM_NCLBUTTONDOWN, Win32.HTCAPTION, IntPtr.Zero);
            }
        };
        var lblTitle = new Label
        {
            Text = "⌨ 设置快捷键",
            Font = ZenithFontManager.Create(10f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(16, 11)
        };
        var btnClose = new Button
        {
            Text = "✕",
            Dock = DockStyle.Right,
            Width = 42,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(180, 200, 220),
            Font = ZenithFontManager.Create(10f),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 50, 60);
        btnClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        header.Controls.AddRange(new Control[] { lblTitle, btnClose });

        var lblFor = new Label
        {
            Text = string.IsNullOrWhiteSpace(displayName) ? "为这个槽位录入快捷键" : $"为「{displayName}」录入快捷键",
            Font = ZenithFontManager.Create(9f, FontStyle.Bold),
            ForeColor = ZenithUiPalette.TextSecondary,
            AutoSize = true,
            Location = new Point(24, 58)
        };

        // 大号按键框：显示当前组合
        _keyBox = new DoubleBufferedPanel { Location = new Point(24, 86), Size = new Size(392, 70), BackColor = Color.Transparent };
        _keyBox.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var r = new Rectangle(0, 0, _keyBox.Width - 1, _keyBox.Height - 1);
            using var path = ZenithGlassRenderer.CreateRoundedPath(r, 12);
            using var fill = new SolidBrush(ZenithUiPalette.GlassCardBg);
            g.FillPath(fill, path);
            // HasConflict runs the lookup again on every paint, which turns the border red while
            // the combination clashes with another slot.
            using var border = new Pen(HasConflict ? Color.FromArgb(235, 55, 65) : ZenithUiPalette.Accent, 1.5f);
            g.DrawPath(border, path);
            // An empty label shows the muted prompt at 11 pt instead of the combination at 16 pt.
            bool empty = string.IsNullOrWhiteSpace(_keyLabel);
            using var font = ZenithFontManager.Create(empty ? 11f : 16f, FontStyle.Bold);
            TextRenderer.DrawText(g, empty ? "请按下组合键…" : _keyLabel, font, r,
                empty ? ZenithUiPalette.TextMuted : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        };

        var lblHint = new Label
        {
            Text = "组合键需带 Ctrl / Alt / Shift（F1~F12 可单独用）· Backspace 清除 · Esc 取消",
            Font = ZenithFontManager.Create(8f),
            ForeColor = ZenithUiPalette.TextMuted,
            AutoSize = true,
            Location = new Point(24, 166)
        };

        _lblStatus = new Label
        {
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(392, 20),
            Location = new Point(24, 190),
            BackColor = Color.Transparent
        };

        var btnCancel = MakeButton("取消", ZenithUiPalette.GlassCardBg, new Point(236, 240));
        btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        _btnSave = MakeButton("保存", Color.FromArgb(0, 150, 112), new Point(330, 240));
        _btnSave.Click += (s, e) => Save();

        Controls.AddRange(new Control[] { lblFor, _keyBox, lblHint, _lblStatus, btnCancel, _btnSave, header });
        // Runs once for the values passed in, so the status line and the Save state match the
        // starting key before any keystroke.
        UpdateStatus();
    }

    /// <summary>
    /// A key of 0 never counts as a conflict, so an unassigned slot can always be saved.
    /// </summary>
    private bool HasConflict => _virtualKey != 0 && PrireNorHotKeyManager.FindConflictingItem(_position, _modifiers, _virtualKey) != null;

    private static Button MakeButton(string text, Color back, Point loc)
    {
        var btn = new Button
        {
            Text = text,
            Location = loc,
            Size = new Size(86, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = Color.White,
            Font = ZenithFontManager.Create(9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TabStop = false
        };
        btn.FlatAppearance.BorderSize = 1;
        btn.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        return btn;
    }

    /// <summary>所有按键都在这里截下（包括 Alt 组合、Tab、回车），不交给按钮和菜单。</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // keyData is split into the main key code and the modifier bits.
        Keys key = keyData & Keys.KeyCode;
        Keys mods = keyData & Keys.Modifiers;
        // Escape only cancels when no modifier is held. Ctrl+Escape falls through and is recorded
        // like any other combination.
        if (key == Keys.Escape && mods == Keys.None) { DialogResult = DialogResult.Cancel; Close(); return true; }
        // Enter goes through Save, which still refuses a conflicting combination.
        if (key == Keys.Enter && mods == Keys.None) { Save(); return true; }
        if ((key == Keys.Back || key == Keys.Delete) && mods == Keys.None)
        {
            // All three fields are reset, and UpdateStatus then reports the slot as unassigned and
            // enables Save.
            _keyLabel = ""; _modifiers = 0; _virtualKey = 0;
            UpdateStatus();
            return true;
        }
        // 只按了修饰键：等主键
        if (key is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin or Keys.None) return true;

        // F1 through F24 are accepted without a modifier.
        bool fKey = key >= Keys.F1 && key <= Keys.F24;
        if (mods == Keys.None && !fKey)
        {
            // The rejected key changes only the status text. The stored combination and the Save
            // state stay as they were.
            _lblStatus.ForeColor = Color.FromArgb(255, 190, 90);
            _lblStatus.Text = "单个按键太容易误触，请配合 Ctrl / Alt / Shift";
            return true;
        }

        uint m = 0;
        var parts = new List<string>();
        // Modifiers are always written in the order Ctrl, Alt, Shift, followed by the key. For
        // example, Ctrl+Shift+K gives MOD_CONTROL | MOD_SHIFT and the label "Ctrl+Shift+K".
        // Keys.Modifiers carries no Windows-key bit, so Win is never recorded.
        if ((mods & Keys.Control) != 0) { m |= Win32.MOD_CONTROL; parts.Add("Ctrl"); }
        if ((mods & Keys.Alt) != 0) { m |= Win32.MOD_ALT; parts.Add("Alt"); }
        if ((mods & Keys.Shift) != 0) { m |= Win32.MOD_SHIFT; parts.Add("Shift"); }
        parts.Add(KeyName(key));
        _modifiers = m;
        // The Keys key-code values are the Win32 virtual-key codes, so a plain cast is enough.
        _virtualKey = (uint)key;
        _keyLabel = string.Join("+", parts);
        UpdateStatus();
        return true;
    }

    /// <summary>主键的显示名：数字行 0~9、小键盘 Num0~9、字母、F 键，其余用按键名。</summary>
    private static string KeyName(Keys key)
    {
        // The digit row maps to its digit, for example D7 gives "7". NumPad3 gives "Num3" on the
        // next line.
        if (key >= Keys.D0 && key <= Keys.D9) return ((int)(key - Keys.D0)).ToString();
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "Num" + (int)(key - Keys.NumPad0);
        // Each punctuation key is shown by its usual character. Any other key falls back to its
        // enum name, for example Keys.A gives "A" and Keys.F5 gives "F5".
        return key switch
        {
            Keys.Space => "Space",
            Keys.Oemtilde => "`",
            Keys.OemMinus => "-",
            Keys.Oemplus => "=",
            Keys.OemOpenBrackets => "[",
            Keys.OemCloseBrackets => "]",
            Keys.OemPipe => "\\",
            Keys.OemSemicolon => ";",
            Keys.OemQuotes => "'",
            Keys.Oemcomma => ",",
            Keys.OemPeriod => ".",
            Keys.OemQuestion => "/",
            _ => key.ToString()
        };
    }

    private void UpdateStatus()
    {
        // The lookup only runs when a key is assigned.
        var other = _virtualKey != 0 ? PrireNorHotKeyManager.FindConflictingItem(_position, _modifiers, _virtualKey) : null;
        if (other != null)
        {
            // A conflicting slot with no display name is shown as "槽位" followed by its position.
            string name = string.IsNullOrWhiteSpace(other.DisplayName) ? $"槽位{other.Position}" : other.DisplayName;
            _lblStatus.ForeColor = Color.FromArgb(235, 80, 90);
            _lblStatus.Text = $"⚠ {_keyLabel} 已被「{name}」占用，换一个组合吧";
        }
        else if (_virtualKey == 0)
        {
            _lblStatus.ForeColor = ZenithUiPalette.TextSecondary;
            _lblStatus.Text = "未分配：保存后这一格不响应任何按键";
        }
        else
        {
            _lblStatus.ForeColor = ZenithUiPalette.Accent;
            _lblStatus.Text = $"✓ {_keyLabel} 可以使用";
        }
        // Save is enabled exactly when there is no conflict, which includes the unassigned case.
        _btnSave.Enabled = other == null;
        // The key box is repainted so its label and border colour follow the new state.
        _keyBox.Invalidate();
    }

    private void Save()
    {
        // This check is repeated because Enter calls Save even while the button is disabled.
        if (HasConflict) return;
        PrireNorHotKeyManager.UpdateSlotHotKey(_position, _keyLabel, _modifiers, _virtualKey);
        DialogResult = DialogResult.OK;
        Close();
    }
}
