/*
 * Provides the borderless, always-on-top control strip for a long screenshot session, placed and
 * clamped around the capture region the same way as the GIF strip. Its only state is
 * IsAutoScrolling. The button and Space toggle it together with a visual update and an
 * AutoScrollToggled event, while SetAutoScrolling changes it without raising the event. The owner
 * reports progress through UpdateProgress from any thread. Enter and Escape raise FinishRequested
 * and CancelRequested without closing the strip.
 */
namespace VelteRix.Prototype.Screenshot.UI;

internal sealed class LongScreenshotBar : Form
{
    /// <summary>
    /// Switches between a green start style and an orange pause style through
    /// UpdateAutoScrollButtonState.
    /// </summary>
    private readonly Button _btnAutoScroll;
    /// <summary>
    /// Written both by UpdateAutoScrollButtonState and by UpdateProgress when it is given a
    /// message, so whichever runs later wins.
    /// </summary>
    private readonly Label _lblHint;
    private readonly Label _lblBadge;
    private readonly Button _btnFinish;
    private readonly Button _btnCancel;

    /// <summary>
    /// Raised after IsAutoScrolling has flipped, so subscribers read the property for the new
    /// state.
    /// </summary>
    public event Action? AutoScrollToggled;
    public event Action? FinishRequested;
    public event Action? CancelRequested;
    public bool IsAutoScrolling { get; private set; }

    public LongScreenshotBar(Rectangle viewport, Rectangle desktopBounds)
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Size = new Size(590, 52);
        BackColor = Color.FromArgb(24, 30, 42);
        DoubleBuffered = true;

        // Same placement rule as the recording strip: centered under the region with a 10 px gap,
        // moved above it when it would come within 8 px of the desktop bottom, then clamped with
        // an 8 px margin.
        int x = viewport.Left + (viewport.Width - Width) / 2;
        int y = viewport.Bottom + 10;
        if (y + Height > desktopBounds.Bottom - 8) y = viewport.Top - Height - 10;
        Location = new Point(
            Math.Clamp(x, desktopBounds.Left + 8, Math.Max(desktopBounds.Left + 8, desktopBounds.Right - Width - 8)),
            Math.Clamp(y, desktopBounds.Top + 8, Math.Max(desktopBounds.Top + 8, desktopBounds.Bottom - Height - 8)));

        _btnAutoScroll = new Button
        {
            Text = "⚡ 自动滚动", Location = new Point(12, 9), Size = new Size(106, 34), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(16, 163, 127), ForeColor = Color.White,
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand
        };
        _btnAutoScroll.FlatAppearance.BorderSize = 0;
        // State, visuals and event run in this order, so handlers see the updated property and
        // button.
        _btnAutoScroll.Click += (_, _) => { IsAutoScrolling = !IsAutoScrolling; UpdateAutoScrollButtonState(); AutoScrollToggled?.Invoke(); };

        _lblHint = new Label
        {
            Text = "👇 向下滚轮可手动长截，或点自动", AutoEllipsis = true, Location = new Point(124, 15), Size = new Size(205, 22),
            ForeColor = Color.FromArgb(215, 225, 238), Font = new Font("Microsoft YaHei UI", 8.8f), TextAlign = ContentAlignment.MiddleLeft
        };

        _lblBadge = new Label
        {
            Text = "1 帧 · 0 px", Location = new Point(334, 13), Size = new Size(116, 26), BackColor = Color.FromArgb(36, 46, 64),
            ForeColor = Color.FromArgb(56, 189, 248), Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter
        };

        _btnFinish = new Button
        {
            Text = "✓ 完成 (Enter)", Location = new Point(458, 9), Size = new Size(96, 34), FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(26, 115, 232), ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand
        };
        _btnFinish.FlatAppearance.BorderSize = 0;
        _btnFinish.Click += (_, _) => FinishRequested?.Invoke();

        _btnCancel = new Button
        {
            Text = "✕", Location = new Point(558, 12), Size = new Size(24, 28), FlatStyle = FlatStyle.Flat, BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(148, 163, 184), Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold), Cursor = Cursors.Hand
        };
        _btnCancel.FlatAppearance.BorderSize = 0;
        _btnCancel.FlatAppearance.MouseOverBackColor = Color.FromArgb(239, 68, 68);
        _btnCancel.Click += (_, _) => CancelRequested?.Invoke();

        Controls.AddRange([_btnAutoScroll, _lblHint, _lblBadge, _btnFinish, _btnCancel]);
    }

    /// <summary>
    /// Changes the state and visuals without raising AutoScrollToggled; it has no thread
    /// marshalling, so call it on the UI thread.
    /// </summary>
    public void SetAutoScrolling(bool running)
    {
        IsAutoScrolling = running;
        UpdateAutoScrollButtonState();
    }

    /// <summary>
    /// Both branches rewrite the hint text, replacing any message set earlier by UpdateProgress.
    /// </summary>
    private void UpdateAutoScrollButtonState()
    {
        if (IsAutoScrolling)
        {
            _btnAutoScroll.Text = "⏸ 暂停滚动";
            _btnAutoScroll.BackColor = Color.FromArgb(234, 88, 12);
            _lblHint.Text = "正在自动向下滚动拼接中…";
            _lblHint.ForeColor = Color.FromArgb(253, 186, 116);
        }
        else
        {
            _btnAutoScroll.Text = "⚡ 自动滚动";
            _btnAutoScroll.BackColor = Color.FromArgb(16, 163, 127);
            _lblHint.Text = "已暂停。可滚轮继续或点完成";
            _lblHint.ForeColor = Color.FromArgb(215, 225, 238);
        }
    }

    /// <summary>
    /// Off the UI thread it re-queues itself with BeginInvoke and returns at once.
    /// </summary>
    public void UpdateProgress(int frameCount, int totalHeight, string? message = null)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => UpdateProgress(frameCount, totalHeight, message)));
            return;
        }
        // Height is shown with group separators, so 12345 becomes 12,345 under an English culture.
        _lblBadge.Text = $"{frameCount} 帧 · {totalHeight:N0} px";
        // A null or empty message leaves the current hint as it is.
        if (!string.IsNullOrEmpty(message))
            _lblHint.Text = message;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter) { FinishRequested?.Invoke(); return true; }
        if (keyData == Keys.Escape) { CancelRequested?.Invoke(); return true; }
        // Space repeats the button's logic inline instead of clicking it; returning true keeps a
        // focused button from also receiving the key.
        if (keyData == Keys.Space) { IsAutoScrolling = !IsAutoScrolling; UpdateAutoScrollButtonState(); AutoScrollToggled?.Invoke(); return true; }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var pen = new Pen(Color.FromArgb(58, 70, 92), 1.5f);
        // The one-pixel inset keeps the antialiased outline inside the client area.
        var rect = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        g.DrawRectangle(pen, rect);
    }
}
