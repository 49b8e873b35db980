/*
 * Shows a borderless, always-on-top control strip beside a GIF recording region. The strip sits
 * below the region, or above it when there is no room, and is clamped onto the desktop. It holds
 * no recording logic. Its buttons, its scale menu and the Enter, Escape and Space keys only flip
 * local state and raise PauseToggled, FinishRequested, CancelRequested or ScaleChanged for the
 * owner to act on. The owner pushes elapsed time and frame counts back through UpdateStatus, which
 * may be called from a worker thread. IsPaused and CurrentScale hold what the strip last showed,
 * so event handlers can read them.
 */
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.Screenshot.UI;

internal sealed class GifRecordingBar : Form
{
    /// <summary>
    /// Turns gray while paused and red again when recording resumes; only the pause handler changes
    /// its color.
    /// </summary>
    private readonly Label _lblRecordingDot;
    private readonly Label _lblTimer;
    private readonly Label _lblFrames;
    private readonly Button _btnScale; // 🏎️ 占比缩放下拉按钮
    private readonly Button _btnPause;
    private readonly Button _btnFinish;
    private readonly Button _btnCancel;

    /// <summary>
    /// Used only from OnHandleCreated, once the window handle exists.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hWnd, uint dwAffinity);

    /// <summary>
    /// Carries no argument, so subscribers read IsPaused, which is flipped before the event is
    /// raised.
    /// </summary>
    public event Action? PauseToggled;
    public event Action? FinishRequested;
    public event Action? CancelRequested;
    /// <summary>
    /// Raised on every menu pick, even when the picked value equals CurrentScale.
    /// </summary>
    public event Action<float>? ScaleChanged; // 🚀 占比缩放切换委托事件

    public bool IsPaused { get; private set; }
    public float CurrentScale { get; private set; } = 1.0f;

    public GifRecordingBar(Rectangle viewport, Rectangle desktopBounds)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;

        // 🎨 控制条 (660 x 50)
        Size = new Size(660, 50);
        BackColor = Color.FromArgb(24, 30, 42);
        DoubleBuffered = true;

        // The strip is centered under the region with a 10 px gap: a region at (100,100) sized
        // 800×600 gives x = 100 + (800 − 660) / 2 = 170 and y = 700 + 10 = 710.
        int x = viewport.Left + (viewport.Width - Width) / 2;
        int y = viewport.Bottom + 10;
        // If the strip would pass 8 px above the desktop bottom, it moves above the region with
        // the same 10 px gap, at viewport.Top − 60.
        if (y + Height > desktopBounds.Bottom - 8) y = viewport.Top - Height - 10;
        // Math.Max keeps each clamp's upper bound at or above its lower bound, because Math.Clamp
        // throws when min exceeds max, as on a desktop narrower than 676 px.
        Location = new Point(
            Math.Clamp(x, desktopBounds.Left + 8, Math.Max(desktopBounds.Left + 8, desktopBounds.Right - Width - 8)),
            Math.Clamp(y, desktopBounds.Top + 8, Math.Max(desktopBounds.Top + 8, desktopBounds.Bottom - Height - 8)));

        // 1. 红色录制标识
        _lblRecordingDot = new Label
        {
            Text = "●",
            Location = new Point(14, 13),
            Size = new Size(20, 24),
            ForeColor = Color.FromArgb(239, 68, 68),
            Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };

        // 2. 实时动态计时器 (00:00) - 字体放大加粗
        _lblTimer = new Label
        {
            Text = "00:00",
            Location = new Point(36, 15),
            Size = new Size(56, 22),
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };

        // 3. 实时帧数与 FPS (0 帧 · 10 FPS) - 视觉高亮胶囊
        _lblFrames = new Label
        {
            Text = "0 帧 · 10 FPS",
            Location = new Point(96, 13),
            Size = new Size(110, 25),
            BackColor = Color.FromArgb(36, 46, 64),
            ForeColor = Color.FromArgb(56, 189, 248),
            Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };

        // 🚀 初始缩放设定:
        // 如果区域宽>=1200px或高>=800px，默认选中50%占比
        float defaultScale = viewport.Width >= 1200 || viewport.Height >= 800 ? 0.5f : 1.0f;
        // A 1280×720 region picks 0.5 because its width reaches 1200, while a 1000×700 region
        // keeps 1.0; the button label below is chosen from the same value.
        CurrentScale = defaultScale;

        // Opens the scale menu instead of acting directly; the label with the recommended tag
        // appears only here at startup, and menu picks use the plainer wording.
        _btnScale = new Button
        {
            Text = defaultScale < 0.99f ? "📐 50% 推荐 ▾" : "📐 100% 原画 ▾",
            Location = new Point(212, 8),
            Size = new Size(120, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(51, 65, 85),
            ForeColor = Color.FromArgb(224, 231, 255),
            Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnScale.FlatAppearance.BorderSize = 0;

        // The menu is not added to Controls; it is reached only through the closures below and
        // shown under the scale button on demand.
        var scaleMenu = new ContextMenuStrip();
        scaleMenu.BackColor = Color.FromArgb(30, 41, 59);
        scaleMenu.ForeColor = Color.White;
        scaleMenu.ShowImageMargin = false;

        // Builds one menu entry per scale; each click handler captures its own val and sets
        // CurrentScale before raising ScaleChanged, so handlers already see the new value.
        void Add(string title, float val)
        {
            var item = new ToolStripMenuItem(title) { ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9f), BackColor = Color.FromArgb(30, 41, 59) };
            item.Click += (_, _) =>
            {
                CurrentScale = val;
                // Any value at or above 0.99 reads as full size; other values show their
                // percentage truncated to an integer, so 0.75 gives 75%.
                _btnScale.Text = val >= 0.99f ? "📐 100% 原画 ▾" : $"📐 {(int)(val * 100)}% ▾";
                ScaleChanged?.Invoke(val);
            };
            scaleMenu.Items.Add(item);
        }

        Add("100% 原画尺寸 (无损物理分辨率)", 1.0f);
        Add("75%  高清轻量 (体积缩减约 44%)", 0.75f);
        Add("50%  黄金推荐 (体积缩减 75% · 微信秒传)", 0.50f);
        Add("33%  紧凑表情 (超小体积 · 适合低网速)", 0.33f);

        // Pops the menu 2 px below the button's bottom edge, aligned with its left side.
        _btnScale.Click += (_, _) => scaleMenu.Show(_btnScale, new Point(0, _btnScale.Height + 2));

        // 5. 暂停/继续按钮
        _btnPause = new Button
        {
            Text = "⏸ 暂停",
            Location = new Point(338, 8),
            Size = new Size(82, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(51, 65, 85),
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            Cursor = Cursors.Hand
        };
        _btnPause.FlatAppearance.BorderSize = 0;
        // Space reaches this same handler through PerformClick, so keyboard and mouse toggles
        // behave identically.
        _btnPause.Click += (_, _) =>
        {
            // The state flips first, so the caption, dot color and event all reflect the new
            // value.
            IsPaused = !IsPaused;
            _btnPause.Text = IsPaused ? "▶ 继续" : "⏸ 暂停";
            _lblRecordingDot.ForeColor = IsPaused ? Color.FromArgb(148, 163, 184) : Color.FromArgb(239, 68, 68);
            PauseToggled?.Invoke();
        };

        // 6. 完成制作 GIF 按钮
        _btnFinish = new Button
        {
            Text = "⏹ 完成录制 (Enter)",
            Location = new Point(426, 8),
            Size = new Size(184, 34),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(26, 115, 232),
            ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnFinish.FlatAppearance.BorderSize = 0;
        // Only raises the event; the strip does not close or hide itself here.
        _btnFinish.Click += (_, _) => FinishRequested?.Invoke();

        // 7. 取消关闭条
        _btnCancel = new Button
        {
            Text = "✕",
            Location = new Point(618, 11),
            Size = new Size(28, 28),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(148, 163, 184),
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnCancel.FlatAppearance.BorderSize = 0;
        _btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 68, 68);
        _btnCancel.Click += (_, _) => CancelRequested?.Invoke();

        Controls.AddRange([_lblRecordingDot, _lblTimer, _lblFrames, _btnScale, _btnPause, _btnFinish, _btnCancel]);
    }

    /// <summary>
    /// Callable from a capture thread: off the UI thread it re-queues itself with BeginInvoke and
    /// returns at once, so the labels update asynchronously.
    /// </summary>
    public void UpdateStatus(TimeSpan elapsed, int frameCount, int fps)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => UpdateStatus(elapsed, frameCount, fps)));
            return;
        }
        // Only the Minutes and Seconds parts are shown, so 1:02:05 elapsed displays as 02:05.
        _lblTimer.Text = $"{elapsed.Minutes:D2}:{elapsed.Seconds:D2}";
        _lblFrames.Text = $"{frameCount} 帧 · {fps} FPS";
    }

    /// <summary>
    /// Returning true consumes the key before a focused button sees it, so Enter or Space on a
    /// focused button does not fire a second time.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            FinishRequested?.Invoke();
            return true;
        }
        if (keyData == Keys.Escape)
        {
            CancelRequested?.Invoke();
            return true;
        }
        if (keyData == Keys.Space)
        {
            _btnPause.PerformClick();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Handle is valid only after base.OnHandleCreated. The call applies display affinity 0x11
        // to this window, and any exception from the interop call, such as a missing entry point,
        // is swallowed so the strip still appears.
        try { SetWindowDisplayAffinity(Handle, 0x00000011u); } catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.FromArgb(58, 70, 92), 1.5f);
        // Shrinking the width and height by one keeps the antialiased 1.5 px outline inside the
        // client area.
        var rect = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        g.DrawRectangle(pen, rect);
    }
}
