/*
 * Hosts the shortcut workspace in a borderless window that is dragged by its header. The header
 * holds the action buttons and a close button, and the body is a scrollable panel that the window
 * never fills itself. Action buttons are laid out right to left from the close button, and the
 * layout runs again whenever the header is resized. RefreshWorkspace passes the body to the
 * injected builder inside one suspended layout pass. It runs on Load and can be called again
 * later.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 快捷操作中心（独立窗口）：顶栏放「录入快捷键 / 自定义启动 / 命令模板」，下面是快捷键工作区。
/// 工作区由设置中心的 BuildQuickKeyWorkspace 建到 body 上，窗口只负责外框和刷新。
/// </summary>
public sealed class QuickActionsWindow : Form
{
    /// <summary>
    /// The builder gets the same body panel on every RefreshWorkspace call.
    /// </summary>
    private readonly Action<Panel> _buildWorkspace;
    private readonly DoubleBufferedPanel _body;

    /// <summary>宣传截图用：显示时不抢焦点。</summary>
    public bool PromoNoActivate { get; set; }

    /// <summary>
    /// When PromoNoActivate is true, showing the window does not take focus. The property is read
    /// at show time, so set it before calling Show.
    /// </summary>
    protected override bool ShowWithoutActivation => PromoNoActivate;

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            return cp;
        }
    }

    public QuickActionsWindow(Action<Panel> buildWorkspace, Action openCustomLaunch, Action openTemplates, Action? startQuickKeyCapture)
    {
        _buildWorkspace = buildWorkspace;

        Text = "快捷操作中心";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(790, 470);
        BackColor = ZenithUiPalette.Window;
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(9.5f);
        DoubleBuffered = true;
        // KeyPreview lets the form see Escape even when a header button has focus.
        KeyPreview = true;
        KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        Paint += (s, e) =>
        {
            using var pen = new Pen(ZenithUiPalette.GlassBorder, 1);
            // Width - 1 and Height - 1 keep the 1 px frame inside the form bounds.
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        };

        // 顶栏：标题 + 操作按钮 + 关闭；按住空白处拖动窗口
        var header = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = ZenithUiPalette.Header };
        header.Paint += (a, e) =>
        {
            using var b = new LinearGradientBrush(header.ClientRectangle, ZenithUiPalette.HeaderTop, ZenithUiPalette.Header, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(b, header.ClientRectangle);
            using var sheen = new Pen(ZenithUiPalette.GlassSheen, 1);
            e.Graphics.DrawLine(sheen, 0, 0, header.Width, 0);
            using var border = new Pen(ZenithUiPalette.GlassBorder, 1);
            e.Graphics.DrawLine(border, 0, header.Height - 1, header.Width, header.Height - 1);
        };
        header.MouseDown += (a, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releasing capture and then sending a non-client left-button-down on the caption
                // hands the drag to Windows' own move loop. That is how a window without a title
                // bar can still be moved.
                _ = Win32.ReleaseCapture();
                _ = Win32.SendMessage(Handle, Win32.WM_NCLBUTTONDOWN, Win32.HTCAPTION, IntPtr.Zero);
            }
        };
        var lblTitle = new Label
        {
            Text = "⚡ 快捷操作中心",
            Font = ZenithFontManager.Create(10.5f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(16, 13)
        };
        var btnClose = new Button
        {
            Text = "✕",
            Dock = DockStyle.Right,
            Width = 44,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(180, 200, 220),
            Font = ZenithFontManager.Create(10f),
            Cursor = Cursors.Hand
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 50, 60);
        btnClose.Click += (s, e) => Close();
        header.Controls.Add(lblTitle);

        // 按钮从关闭键左边起往左排；按顶栏的实际宽度排，顶栏停靠撑宽后再排一次
        var actions = new List<Button>();
        void AddAction(string text, Action onClick)
        {
            var btn = new Button
            {
                Text = text,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = ZenithUiPalette.GlassCardBg,
                ForeColor = Color.FromArgb(215, 230, 255),
                Font = ZenithFontManager.Create(8.5f),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // The button width is the measured text width plus 24 px of padding.
            btn.Width = TextRenderer.MeasureText(text, btn.Font).Width + 24;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
            btn.MouseEnter += (s, e) => { btn.BackColor = ZenithUiPalette.GlassCardHover; btn.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorderHover; };
            btn.MouseLeave += (s, e) => { btn.BackColor = ZenithUiPalette.GlassCardBg; btn.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder; };
            btn.Click += (s, e) => onClick();
            actions.Add(btn);
            header.Controls.Add(btn);
        }
        void LayoutActions()
        {
            // Worked example with a header 790 px wide and a 44 px close button: x starts at 736.
            // A first button 80 px wide is placed at 656, and the next button ends at 648.
            int x = header.ClientSize.Width - btnClose.Width - 10;
            foreach (var btn in actions)
            {
                x -= btn.Width;
                btn.Location = new Point(x, 9);
                x -= 8;
            }
        }
        // Buttons are added in this order, so the first one added sits next to the close button.
        // The capture button comes last, at the far left, and only when its callback is non-null.
        AddAction("命令模板", openTemplates);
        AddAction("自定义启动", openCustomLaunch);
        if (startQuickKeyCapture != null) AddAction("＋ 录入快捷键", startQuickKeyCapture);
        header.Controls.Add(btnClose);
        LayoutActions();
        header.Resize += (s, e) => LayoutActions();

        // 工作区：深色渐变底，卡片多了可以滚
        _body = new DoubleBufferedPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ZenithUiPalette.Window };
        _body.Paint += (s, e) =>
        {
            // A zero-size rectangle would make the LinearGradientBrush constructor throw, which
            // can happen while the window is minimised.
            if (_body.ClientSize.Width <= 0 || _body.ClientSize.Height <= 0) return;
            using var bg = new LinearGradientBrush(_body.ClientRectangle, ZenithUiPalette.WindowTop, ZenithUiPalette.Window, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(bg, _body.ClientRectangle);
        };

        // WinForms docks the controls added later first. Adding the body before the header lets
        // the header take the top strip, and the Fill body then takes what is left.
        Controls.Add(_body);
        Controls.Add(header);
        // The workspace is built on Load, after the handle exists, not in the constructor.
        Load += (s, e) => RefreshWorkspace();
    }

    /// <summary>按当前快捷键表重建工作区。</summary>
    public void RefreshWorkspace()
    {
        // Calls made after the window has been disposed are ignored.
        if (IsDisposed) return;
        // Layout is suspended around the builder so its control additions cost one pass.
        // ResumeLayout(true) then performs the pending layout.
        _body.SuspendLayout();
        _buildWorkspace(_body);
        _body.ResumeLayout(true);
    }
}
