/*
 * Shows a borderless, top-most text-input popup built from a title, an optional hint, initial text
 * and a callback that receives the trimmed input. The constructor stores the options and calls
 * LayoutDialog once. LayoutDialog computes every hit rectangle and the window size. OnPaint draws
 * from those rectangles and the mouse handlers test the pointer against the same ones, so layout
 * has to run before any painting or clicks. Enter, the OK button, or a chip click with
 * auto-confirm go through Confirm, which closes the window and then calls the callback at most
 * once; Escape, Cancel and the close glyph only close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 自定义输入对话框：无边框深色视觉，可附带一键填入的候选胶囊与图标预览。
/// </summary>
internal sealed class GeniusInputDialog : Form
{
    /// <summary>
    /// Fixed client width in pixels that all horizontal layout derives from; for example, the input
    /// card spans DialogWidth - 40 = 380 px starting at x = 20.
    /// </summary>
    private const int DialogWidth = 420;

    private readonly string _title;
    private readonly string? _hint;
    private readonly Action<string> _onConfirmed;
    private readonly bool _boxPreview;
    private readonly string _confirmText;
    /// <summary>
    /// Non-blank suggestion labels in caller order. Duplicates are kept, and each one becomes its
    /// own chip.
    /// </summary>
    private readonly List<string> _suggestions;
    /// <summary>
    /// Chip hit boxes paired with their labels. LayoutDialog rebuilds them, and painting, cursor
    /// selection and click handling all share them.
    /// </summary>
    private readonly List<(Rectangle Rect, string Label)> _chipRects = new();

    private readonly TextBox _input;
    private Rectangle _inputCard;
    private Rectangle _closeRect;
    private Rectangle _okRect;
    private Rectangle _cancelRect;
    private int _hintHeight;
    /// <summary>
    /// Set once a value is accepted, so repeated Enter presses or clicks cannot invoke the callback
    /// a second time.
    /// </summary>
    private bool _confirmed;
    private readonly bool _autoConfirm;
    /// <summary>
    /// Last pointer position in client coordinates; (-1, -1) lies outside every rectangle and
    /// therefore means nothing is hovered.
    /// </summary>
    private Point _hover = new(-1, -1);

    /// <summary>
    /// 建立对话框。placeholder 为未输入时的占位提示文字；suggestions 显示为可一键填入的候选胶囊。
    /// </summary>
    public GeniusInputDialog(string title, string? hint, string initialText, Action<string> onConfirmed,
        IEnumerable<string>? suggestions = null, bool boxPreview = false, string confirmText = "确定",
        string? placeholder = null, IEnumerable<string>? quickTags = null, IEnumerable<string>? quickPick = null,
        string? okText = null, bool autoConfirm = false)
    {
        // quickTags / quickPick are the chips under the names callers use; okText is the confirm button's text.
        suggestions ??= quickTags ?? quickPick;
        // When okText is given, it overrides confirmText as the OK button's label.
        confirmText = okText ?? confirmText;
        _autoConfirm = autoConfirm;
        _title = string.IsNullOrWhiteSpace(title) ? "请输入" : title;
        _hint = string.IsNullOrWhiteSpace(hint) ? null : hint;
        _onConfirmed = onConfirmed;
        _boxPreview = boxPreview;
        _confirmText = confirmText;
        // A null or all-blank suggestion source gives an empty list, so LayoutDialog reserves no
        // chip rows.
        _suggestions = (suggestions?.Where(x => !string.IsNullOrWhiteSpace(x)) ?? Enumerable.Empty<string>()).ToList();

        FormBorderStyle = FormBorderStyle.None;
        // Manual positioning lets ShowCentered's Location take effect.
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(30, 34, 46);
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(10f);

        _input = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(44, 50, 66),
            ForeColor = Color.White,
            Font = ZenithFontManager.Create(11.5f),
            Text = initialText ?? ""
        };
        if (!string.IsNullOrEmpty(placeholder))
        {
            _input.PlaceholderText = placeholder;
        }
        // 回车确认放在 TextBox 的 KeyDown
        _input.KeyDown += OnInputKeyDown;
        _input.TextChanged += (_, _) => Invalidate(); // 图标预览随文字变化
        Controls.Add(_input);

        LayoutDialog();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            cp.ExStyle |= 0x00000080;
            return cp;
        }
    }

    private void LayoutDialog()
    {
        int y = 54; // 标题与输入框之间

        _hintHeight = 0;
        if (_hint is not null)
        {
            using var graphics = CreateGraphics();
            using var hintFont = ZenithFontManager.Create(9f);
            // Measures the hint wrapped to 376 px, the same width OnPaint draws it in, and adds 4
            // px. For example, a measured height of 31.2 rounds up to 32, plus 4 gives 36, which
            // moves the input card down to y = 54 + 36 + 6 = 96.
            _hintHeight = (int)Math.Ceiling(graphics.MeasureString(_hint, hintFont, DialogWidth - 44).Height) + 4;
            y += _hintHeight + 6;
        }

        _inputCard = new Rectangle(20, y, DialogWidth - 40, 46);
        // Reserves 52 px on the left for the preview badge when it is enabled, otherwise 14 px of
        // padding; the text box then ends 12 px before the card's right edge.
        var inputLeft = _inputCard.X + (_boxPreview ? 52 : 14);
        // Centers the borderless text box vertically inside the 46 px card, shifted 1 px lower.
        _input.Location = new Point(inputLeft, _inputCard.Y + (_inputCard.Height - _input.PreferredHeight) / 2 + 1);
        _input.Width = _inputCard.Right - 12 - inputLeft;
        y = _inputCard.Bottom + 12;

        _chipRects.Clear();
        if (_suggestions.Count > 0)
        {
            using var graphics = CreateGraphics();
            using var chipFont = ZenithFontManager.Create(9f);
            const int chipHeight = 28;
            const int chipGap = 8;
            var left = 20;
            foreach (var label in _suggestions)
            {
                var width = (int)Math.Ceiling(graphics.MeasureString(label, chipFont).Width) + (_boxPreview ? 40 : 22);
                // Wraps a chip to a new row when it would pass the card's right edge at x = 400.
                // For example, chips 150 px wide sit at left 20 and 178; the next starts at 336,
                // and 336 + 80 = 416 > 400 moves an 80 px chip to a row 36 px lower.
                if (left + width > 20 + (DialogWidth - 40))
                {
                    left = 20;
                    y += chipHeight + chipGap;
                }
                _chipRects.Add((new Rectangle(left, y, width, chipHeight), label));
                left += width + chipGap;
            }
            // Closes the last chip row with its 28 px height plus a 14 px gap before the buttons.
            y += chipHeight + 14;
        }

        _closeRect = new Rectangle(DialogWidth - 40, 14, 24, 24);
        var buttonY = y + 4;
        _okRect = new Rectangle(DialogWidth - 116, buttonY, 96, 34);
        // Cancel sits 10 px to the left of OK on the same baseline.
        _cancelRect = new Rectangle(_okRect.X - 10 - 80, buttonY, 80, 34);

        // Window height follows the content: OK button bottom plus an 18 px margin.
        Size = new Size(DialogWidth, _okRect.Bottom + 18);
    }

    public void ShowCentered()
    {
        var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Centers horizontally on the work area of the monitor under the cursor and lifts the
        // dialog 80 px above vertical center, but keeps it at least 40 px below the top.
        Location = new Point(screen.Left + (screen.Width - Width) / 2,
                             screen.Top + Math.Max(40, (screen.Height - Height) / 2 - 80));
        Show();
        Activate();
        try
        {
            // Failures to force the window to the foreground are ignored, and focusing the input
            // is still attempted.
            Win32.SetForegroundWindow(Handle);
        }
        catch { }
        _input.Focus();
        _input.SelectAll();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int dark = 2; // 圆角窗口
            Win32.DwmSetWindowAttribute(Handle, 33, ref dark, sizeof(int));
        }
        catch { /* 旧系统忽略 */ }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _input.Focus();
        _input.SelectAll();
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Marks the key as handled so the TextBox does not also process Enter.
            e.SuppressKeyPress = true;
            Confirm();
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            Close();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            Close();
        }
    }

    private void Confirm()
    {
        // Guards against a second confirmation after the first one has already closed the dialog.
        if (_confirmed)
        {
            return;
        }
        var value = _input.Text.Trim();
        // Blank or whitespace-only input keeps the dialog open and returns focus to the text box.
        if (value.Length == 0)
        {
            _input.Focus();
            return;
        }
        // The flag is set before Close and the callback runs after it. Exceptions from the
        // callback are caught and discarded, so they never reach the key or mouse handler that
        // triggered confirmation.
        _confirmed = true;
        Close();
        try
        {
            _onConfirmed(value);
        }
        catch (Exception)
        {
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        using (var bgBrush = new LinearGradientBrush(
            new Rectangle(0, -1, Width, Height + 2),
            Color.FromArgb(40, 46, 62),
            Color.FromArgb(28, 32, 44),
            90f))
        {
            g.FillRectangle(bgBrush, ClientRectangle);
        }
        using (var borderPen = new Pen(Color.FromArgb(70, 82, 104)))
        {
            g.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
        }

        using var leftFormat = GeniusDraw.Left(true);
        using var centerFormat = GeniusDraw.Center();

        // 标题
        using (var titleFont = ZenithFontManager.Create(12.5f, FontStyle.Bold))
        using (var titleBrush = new SolidBrush(Color.White))
        {
            // The title area is 70 px narrower than the dialog, leaving room for the close glyph
            // at x = 380.
            g.DrawString(_title, titleFont, titleBrush, new Rectangle(20, 12, DialogWidth - 70, 30), leftFormat);
        }

        // 关闭
        var closeActive = _closeRect.Contains(_hover);
        if (closeActive)
        {
            using var path = ZenithGlassRenderer.CreateRoundedPath(_closeRect, 7);
            using var hoverBrush = new SolidBrush(Color.FromArgb(40, 255, 255, 255));
            g.FillPath(hoverBrush, path);
        }
        GeniusIcons.Draw(g, "close",
            new RectangleF(_closeRect.X + 7, _closeRect.Y + 7, 10, 10),
            Color.FromArgb(closeActive ? 255 : 170, 255, 255, 255), 1.6f);

        // 提示
        if (_hint is not null)
        {
            using var hintFont = ZenithFontManager.Create(9f);
            using var hintBrush = new SolidBrush(Color.FromArgb(160, 172, 194));
            // Draws in the band LayoutDialog reserved from y = 50, with the same wrap width used
            // for measuring.
            g.DrawString(_hint, hintFont, hintBrush, new RectangleF(21, 50, DialogWidth - 44, _hintHeight + 4));
        }

        // 输入框
        var active = _input.Focused;
        // The input card gets a thicker accent border while the text box has focus.
        using (var path = ZenithGlassRenderer.CreateRoundedPath(_inputCard, 10))
        using (var fill = new SolidBrush(Color.FromArgb(44, 50, 66)))
        using (var border = new Pen(active ? GeniusPalette.Accent : Color.FromArgb(70, 82, 104), active ? 1.6f : 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(border, path);
        }

        if (_boxPreview)
        {
            var text = _input.Text.Trim();
            // Badge colors and icon are picked from the trimmed text, so the preview updates as
            // typing triggers repaints. Chips use the same "preview" prefix, so a chip and
            // matching typed text get the same color.
            var (colorA, colorB) = GeniusPalette.PickFolderColor("preview" + text);
            GeniusDraw.DrawBadge(g, new Rectangle(_inputCard.X + 10, _inputCard.Y + 8, 30, 30),
                colorA, colorB, GeniusIcons.PickBoxIcon(text), iconSize: 9);
        }

        // 候选建议胶囊
        if (_chipRects.Count > 0)
        {
            using var chipFont = ZenithFontManager.Create(9f);
            foreach (var (rect, label) in _chipRects)
            {
                var hover = rect.Contains(_hover);
                // A chip shows as selected when its label matches the trimmed input exactly, using
                // ordinal comparison.
                var selected = string.Equals(_input.Text.Trim(), label, StringComparison.Ordinal);
                using (var path = ZenithGlassRenderer.CreateCapsulePath(rect))
                using (var fill = new SolidBrush(selected ? Color.FromArgb(150, GeniusPalette.AccentStrong)
                                                          : Color.FromArgb(hover ? 44 : 22, 255, 255, 255)))
                using (var border = new Pen(selected ? GeniusPalette.Accent
                                                     : Color.FromArgb(hover ? 110 : 50, 255, 255, 255)))
                {
                    g.FillPath(fill, path);
                    g.DrawPath(border, path);
                }
                var textRect = rect;
                if (_boxPreview)
                {
                    var (colorA, _) = GeniusPalette.PickFolderColor("preview" + label);
                    GeniusIcons.Draw(g, GeniusIcons.PickBoxIcon(label),
                        new RectangleF(rect.X + 11, rect.Y + 7, 14, 14), colorA, 1.5f);
                    // With preview enabled, the label area shifts right past the 14 px icon so the
                    // text does not overlap it.
                    textRect = new Rectangle(rect.X + 22, rect.Y, rect.Width - 26, rect.Height);
                }
                using var chipTextBrush = new SolidBrush(Color.White);
                g.DrawString(label, chipFont, chipTextBrush, textRect, centerFormat);
            }
        }

        // 按钮
        using (var buttonFont = ZenithFontManager.Create(10f, FontStyle.Bold))
        {
            var cancelHover = _cancelRect.Contains(_hover);
            using (var path = ZenithGlassRenderer.CreateRoundedPath(_cancelRect, 10))
            using (var fill = new SolidBrush(Color.FromArgb(cancelHover ? 46 : 22, 255, 255, 255)))
            using (var border = new Pen(Color.FromArgb(60, 255, 255, 255)))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }
            using (var cancelBrush = new SolidBrush(Color.FromArgb(225, 230, 240)))
            {
                g.DrawString("取消", buttonFont, cancelBrush, _cancelRect, centerFormat);
            }

            var okHover = _okRect.Contains(_hover);
            using (var path = ZenithGlassRenderer.CreateRoundedPath(_okRect, 10))
            using (var fill = new LinearGradientBrush(
                new Rectangle(_okRect.X, _okRect.Y - 1, _okRect.Width, _okRect.Height + 2),
                okHover ? Color.FromArgb(125, 185, 255) : GeniusPalette.Accent,
                GeniusPalette.AccentStrong, 90f))
            {
                g.FillPath(fill, path);
            }
            using (var okBrush = new SolidBrush(Color.White))
            {
                g.DrawString(_confirmText, buttonFont, okBrush, _okRect, centerFormat);
            }
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _hover = e.Location;
        // Shows the hand cursor over any button, the close glyph or a chip, and repaints so hover
        // styles follow the pointer.
        var interactive = _okRect.Contains(e.Location) || _cancelRect.Contains(e.Location)
                          || _closeRect.Contains(e.Location) || _chipRects.Any(c => c.Rect.Contains(e.Location));
        Cursor = interactive ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = new Point(-1, -1);
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left)
        {
            return;
        }
        if (_okRect.Contains(e.Location))
        {
            Confirm();
            return;
        }
        if (_cancelRect.Contains(e.Location) || _closeRect.Contains(e.Location))
        {
            Close();
            return;
        }
        var chip = _chipRects.FirstOrDefault(c => c.Rect.Contains(e.Location));
        // FirstOrDefault on the tuple list returns a default tuple whose Label is null when no
        // chip was hit.
        if (chip.Label is not null)
        {
            _input.Text = chip.Label;
            // With auto-confirm, picking a chip submits its label at once; otherwise the label is
            // only filled in.
            if (_autoConfirm) { Confirm(); return; }
            _input.Focus();
            // Places the caret at the end of the inserted label.
            _input.SelectionStart = _input.Text.Length;
            Invalidate();
            return;
        }
        // Presses in the top 48 px start a window drag. This check comes after the button tests,
        // so the close glyph (y 14–38) still closes the dialog.
        if (e.Y < 48)
        {
            // 在标题区域按下时拖动（无边框窗口手动移动）
            Win32.ReleaseCapture();
            Win32.SendMessage(Handle, 0xA1 /* WM_NCLBUTTONDOWN */, 0x2 /* HTCAPTION */, IntPtr.Zero);
            return;
        }
        // Clicks on the card's padding around the text box still move focus into it.
        if (_inputCard.Contains(e.Location))
        {
            _input.Focus();
        }
    }
}
