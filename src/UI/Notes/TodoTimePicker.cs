using System.Drawing.Drawing2D;
using System.Drawing.Text;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>
/// 「推迟 → 自定义时间…」的小窗：输入框里写「20:30」「明天 9 点」「45」「2 小时」，下面实时预览
/// （TodoTimeInput 的解析），或点一个快捷胶囊；回车 / 确定把提醒挪过去。
/// </summary>
internal sealed class TodoTimePicker : Form
{
    private const int W = 340, H = 214;
    /// <summary>
    /// Each pill's label is what is drawn; its text is what goes into the box and the parser when
    /// clicked.
    /// </summary>
    private static readonly (string Label, string Text)[] Quick =
    {
        ("30 分钟", "30"), ("2 小时", "2小时"), ("今晚 8 点", "今晚8点"), ("明早 9 点", "明天9点"), ("周一 9 点", "周一9点"),
    };
    private static TodoTimePicker? _open;

    private readonly TileCustomItem _item;
    private readonly Action? _after;
    private readonly TextBox _box;
    private readonly TodoInk _ink;
    private readonly bool _dark;
    /// <summary>
    /// Hit areas in DIP with action keys: "q:" plus a quick text, "cancel" or "ok"; rebuilt on each
    /// render.
    /// </summary>
    private readonly List<(RectangleF R, string Act)> _hits = new();
    private DateTime? _when;
    private string _preview = "";
    /// <summary>
    /// Action key under the pointer, or empty; used for hover colours and the cursor.
    /// </summary>
    private string _hover = "";

    public static void Show(TileCustomItem item, Action? after)
    {
        // Closing an earlier picker is allowed to fail; the new one still opens.
        try { _open?.Close(); } catch { }
        var p = new TodoTimePicker(item, after);
        var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Horizontally centred on the cursor and 20 px above it, clamped into the working area.
        p.Location = new Point(Math.Max(wa.Left, Math.Min(Cursor.Position.X - p.Width / 2, wa.Right - p.Width)),
                               Math.Max(wa.Top, Math.Min(Cursor.Position.Y - 20, wa.Bottom - p.Height)));
        _open = p;
        p.Show();
        p.Activate();
        p._box.Focus();
    }

    /// <summary>调试：在屏外用 text 试一次解析，把这一帧存成 snapshot_timepicker.png。</summary>
    public static void DebugShot(string text, string dir)
    {
        var item = new TileCustomItem { Title = "[测试] 推迟到…", ReminderTime = DateTime.Now.AddMinutes(5) };
        using var p = new TodoTimePicker(item, null);
        // Setting Text fires TextChanged, so the preview shown in the shot is already parsed.
        p._box.Text = text;
        using var bmp = new Bitmap(p.Width, p.Height);
        // The picker is never shown, so the text is drawn by Render instead of by the TextBox.
        using (var g = Graphics.FromImage(bmp)) p.Render(g, true);
        var path = Path.Combine(dir, "snapshot_timepicker.png");
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        NoteStore.Log($"timepicker shot '{text}' -> {(p._when.HasValue ? p._preview : "invalid")} {path}");
    }

    private TodoTimePicker(TileCustomItem item, Action? after)
    {
        _item = item;
        _after = after;
        _dark = NoteStore.Skin() == "dark";
        _ink = TodoCenterWindow.InkFor(_dark);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        DoubleBuffered = true;
        BackColor = _dark ? Color.FromArgb(40, 40, 42) : Color.FromArgb(250, 250, 252);
        ClientSize = new Size(S(W), S(H));
        _box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Font = Services.ZenithFontManager.Create(12f),
            BackColor = _dark ? Color.FromArgb(58, 58, 60) : Color.FromArgb(236, 236, 239),
            ForeColor = _ink.Text,
        };
        _box.TextChanged += (_, _) => Reparse();
        Controls.Add(_box);
        // The box is centred vertically inside the 34-DIP field that Render draws at y 56, and
        // inset 10 DIP from the field's sides.
        _box.SetBounds(S(30), S(56) + (S(34) - _box.PreferredHeight) / 2, S(W - 60), _box.PreferredHeight);
        using (var path = TodoCenterWindow.RR(new RectangleF(0, 0, Width, Height), S(14))) Region = new Region(path);
        Reparse();
    }

    private int S(double dip) => (int)Math.Round(dip * MonoDpi.Of(this) / 96.0);

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
            cp.ExStyle |= 0x00000080;    // WS_EX_TOOLWINDOW
            return cp;
        }
    }

    private void Reparse()
    {
        _when = TodoTimeInput.TryParse(_box.Text, DateTime.Now, out var when, out var preview) ? when : null;
        // An empty box gets a prompt and unparseable text an error line; both leave _when null,
        // which greys out the OK button.
        _preview = _when.HasValue ? preview : _box.Text.Trim().Length == 0 ? "写一个时间，或点下面的快捷项" : "看不懂这个时间";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Render(e.Graphics, false);
    }

    /// <summary>整张小窗；withText = 连输入框里的文字一起画（截图时没有真 TextBox）。</summary>
    private void Render(Graphics g, bool withText)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // From here on all coordinates are DIP; W and H are drawn at the monitor's scale and the
        // transform is reset at the end.
        g.ScaleTransform(MonoDpi.Of(this) / 96f, MonoDpi.Of(this) / 96f);
        _hits.Clear();
        using (var bg = new SolidBrush(BackColor)) g.FillRectangle(bg, 0, 0, W, H);
        using (var border = new Pen(_ink.Line, 1f))
        using (var path = TodoCenterWindow.RR(new RectangleF(0.5f, 0.5f, W - 1, H - 1), 14f)) g.DrawPath(border, path);
        GeniusDesktopWidget.TodoText(g, "提醒时间", GeniusDesktopWidget.TodoFont(15f, FontStyle.Bold), _ink.Text, 20, 14, 200, 24);
        GeniusDesktopWidget.TodoText(g, ZenithGlassRenderer.SanitizeGdiString(_item.Title ?? ""), GeniusDesktopWidget.TodoFont(11.5f), _ink.Ter, 20, 36, W - 40, 18);
        var field = new RectangleF(20, 56, W - 40, 34);
        using (var fp = TodoCenterWindow.RR(field, 10f))
        using (var fb = new SolidBrush(_box.BackColor)) g.FillPath(fb, fp);
        if (withText)
            GeniusDesktopWidget.TodoText(g, _box.Text, GeniusDesktopWidget.TodoFont(14f), _ink.Text, field.X + 10, field.Y, field.Width - 20, field.Height);
        GeniusDesktopWidget.TodoText(g, _preview, GeniusDesktopWidget.TodoFont(12f), _when.HasValue ? _ink.Accent : _ink.Ter, 22, 96, W - 44, 20);
        float x = 20;
        foreach (var (label, text) in Quick)
        {
            // Pills are laid out left to right from x 20, each as wide as its label plus 14, with
            // 6 DIP gaps.
            float w = g.MeasureString(label, GeniusDesktopWidget.TodoFont(11.5f)).Width + 14;
            var r = new RectangleF(x, 126, w, 26);
            using (var cp = TodoCenterWindow.RR(r, 13f))
            using (var cb = new SolidBrush(_hover == "q:" + text ? _ink.FillHov : _ink.Fill)) g.FillPath(cb, cp);
            GeniusDesktopWidget.TodoText(g, label, GeniusDesktopWidget.TodoFont(11.5f), _ink.Sec, r.X, r.Y, r.Width, r.Height, StringAlignment.Center);
            _hits.Add((r, "q:" + text));
            x += w + 6;
        }
        var cancel = new RectangleF(W - 188, 168, 80, 32);
        var ok = new RectangleF(W - 100, 168, 80, 32);
        using (var cp = TodoCenterWindow.RR(cancel, 16f))
        using (var cb = new SolidBrush(_hover == "cancel" ? _ink.FillHov : _ink.Fill)) g.FillPath(cb, cp);
        GeniusDesktopWidget.TodoText(g, "取消", GeniusDesktopWidget.TodoFont(13f), _ink.Text, cancel.X, cancel.Y, cancel.Width, cancel.Height, StringAlignment.Center);
        using (var op = TodoCenterWindow.RR(ok, 16f))
        using (var ob = new SolidBrush(_when.HasValue ? TodoCenterWindow.SmartYellow : _ink.Fill)) g.FillPath(ob, op);
        GeniusDesktopWidget.TodoText(g, "确定", GeniusDesktopWidget.TodoFont(13f, FontStyle.Bold), _when.HasValue ? Color.FromArgb(29, 29, 31) : _ink.Ter, ok.X, ok.Y, ok.Width, ok.Height, StringAlignment.Center);
        _hits.Add((cancel, "cancel"));
        _hits.Add((ok, "ok"));
        g.ResetTransform();
    }

    private string? HitAt(Point p)
    {
        // Pointer pixels are converted to DIP to match _hits; e.g. at 144 DPI pixel (300, 210)
        // becomes (200, 140).
        var d = new PointF(p.X * 96f / MonoDpi.Of(this), p.Y * 96f / MonoDpi.Of(this));
        foreach (var (r, a) in _hits) if (r.Contains(d)) return a;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var h = HitAt(e.Location) ?? "";
        Cursor = h.Length > 0 ? Cursors.Hand : Cursors.Default;
        if (h != _hover) { _hover = h; Invalidate(); }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        var h = HitAt(e.Location);
        if (h == "cancel") Close();
        else if (h == "ok") Commit();
        else if (h != null && h.StartsWith("q:", StringComparison.Ordinal)) { _box.Text = h[2..]; Commit(); }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Commit(); }
        else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Deferred so focus can settle; focus moving to the text box inside keeps the window open.
        if (!IsDisposed) BeginInvoke(() => { if (!IsDisposed && !ContainsFocus) Close(); });
    }

    private void Commit()
    {
        // Parsing again against the current time keeps relative entries such as "45" measured from
        // the moment of confirming.
        Reparse();
        if (_when is not { } when) { System.Media.SystemSounds.Beep.Play(); _box.Focus(); return; }
        _item.ReminderTime = when;
        _item.ReminderEnabled = true;
        // The last-reminded mark is cleared so the moved reminder can fire again.
        _item.LastRemindedAt = null;
        NoteStore.Persist(_item);
        NoteStore.Log($"todo2 postpone custom {_item.Id} -> {when:yyyy-MM-dd HH:mm}");
        // The picker closes before the callback, so the callback runs with it already gone.
        Close();
        _after?.Invoke();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // Only clears the static slot if a newer picker hasn't already taken it.
        if (ReferenceEquals(_open, this)) _open = null;
    }
}
