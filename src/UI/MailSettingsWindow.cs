using System.Drawing.Imaging;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Mail;
using NoteStore = VelteRix.Prototype.UI.Notes.NoteStore;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 「管理邮箱」：添加、停用、删除要收验证码的邮箱。
/// 普通邮箱先用授权码真连一次 IMAP，通过了才把授权码存进 CredentialStore；微软邮箱走 MsOAuth 登录。
/// 每次改动都写 mail_accounts.json 并让 MailCodeWatcher 重连。
/// </summary>
internal sealed class MailSettingsWindow : Form
{
    /// <summary>
    /// Single-instance window. ShowWindow reuses it, and it is cleared when the window closes.
    /// </summary>
    private static MailSettingsWindow? _open;

    private static readonly Color Bg = Color.FromArgb(30, 34, 46);
    private static readonly Color CardBg = Color.FromArgb(40, 45, 60);
    private static readonly Color FieldBg = Color.FromArgb(44, 50, 66);
    private static readonly Color Muted = Color.FromArgb(160, 165, 175);
    private static readonly Color Good = Color.FromArgb(48, 176, 80);
    private static readonly Color Bad = Color.FromArgb(255, 69, 58);
    private static readonly Color Accent = Color.FromArgb(59, 130, 246);

    private readonly Panel _list = new() { Location = new Point(20, 78), Size = new Size(440, 168), AutoScroll = true, BackColor = CardBg };
    private readonly TextBox _addr = Field(new Point(20, 290), 440);
    private readonly TextBox _host = Field(new Point(20, 346), 340);
    private readonly TextBox _port = Field(new Point(370, 346), 90);
    private readonly TextBox _code = Field(new Point(20, 402), 440);
    private readonly Label _codeLabel;
    private readonly Label _hint;
    private readonly Label _status;
    private readonly Button _add;
    /// <summary>
    /// Token for the add in progress. Closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _busy;
    /// <summary>
    /// Kept in a field so the exact same delegate can be unsubscribed on close.
    /// </summary>
    private readonly Action<string, string> _onState;

    public static void ShowWindow()
    {
        // A disposed window is replaced rather than activated.
        if (_open is { IsDisposed: false }) { _open.Activate(); return; }
        _open = new MailSettingsWindow();
        _open.FormClosed += (_, _) => _open = null;
        _open.Show();
    }

    private MailSettingsWindow()
    {
        Text = "管理邮箱 — 天才猫";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 520);
        BackColor = Bg;
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(9.5f);

        Controls.Add(Text0("邮箱验证码", new Point(20, 14), 13f, FontStyle.Bold, Color.White));
        Controls.Add(Text0("收到验证码邮件时，灵动岛上会显示这串码。只看新邮件里的验证码，不保存邮件。", new Point(20, 44), 9f, FontStyle.Regular, Muted, 440));
        Controls.Add(_list);

        Controls.Add(Text0("添加邮箱", new Point(20, 260), 10.5f, FontStyle.Bold, Color.White));
        _addr.PlaceholderText = "邮箱地址，例如 name@qq.com";
        Controls.Add(_addr);
        Controls.Add(Text0("IMAP 服务器 / 端口", new Point(20, 324), 9f, FontStyle.Regular, Muted));
        _port.Text = "993";
        Controls.Add(_host);
        Controls.Add(_port);
        _codeLabel = Text0("授权码（不是邮箱登录密码）", new Point(20, 380), 9f, FontStyle.Regular, Muted);
        Controls.Add(_codeLabel);
        _code.UseSystemPasswordChar = true;
        Controls.Add(_code);
        _hint = Text0("", new Point(20, 432), 8.5f, FontStyle.Regular, Muted, 440);
        _hint.Height = 36;
        Controls.Add(_hint);
        _status = Text0("", new Point(20, 478), 9f, FontStyle.Regular, Muted, 320);
        _status.Height = 34;
        Controls.Add(_status);
        _add = new Button
        {
            Text = "测试并添加", Location = new Point(350, 476), Size = new Size(110, 30),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Cursor = Cursors.Hand,
            Font = ZenithFontManager.Create(9f, FontStyle.Bold),
        };
        _add.FlatAppearance.BorderSize = 0;
        _add.Click += (_, _) => OnAdd();
        Controls.Add(_add);
        // Pressing Enter runs the test-and-add step.
        AcceptButton = _add;

        _addr.TextChanged += (_, _) => UpdateForm();
        // StateChanged can arrive after disposal, so the list is rebuilt only while the form is
        // alive.
        _onState = (_, _) => { if (!IsDisposed) RenderList(); };
        MailCodeWatcher.StateChanged += _onState;
        // Unsubscribe from the static event so a closed form is no longer called.
        FormClosed += (_, _) => { MailCodeWatcher.StateChanged -= _onState; _busy?.Cancel(); };

        UpdateForm();
        RenderList();
    }

    private static TextBox Field(Point at, int width) => new()
    {
        Location = at, Width = width, BorderStyle = BorderStyle.FixedSingle,
        BackColor = FieldBg, ForeColor = Color.White, Font = ZenithFontManager.Create(10f),
    };

    /// <summary>
    /// Width 0 means an auto-sized label 20px tall. A given width makes a fixed label 30px tall
    /// that wraps.
    /// </summary>
    private static Label Text0(string text, Point at, float size, FontStyle style, Color color, int width = 0) => new()
    {
        Text = text, Location = at, AutoSize = width == 0, Width = width == 0 ? 100 : width, Height = width == 0 ? 20 : 30,
        Font = ZenithFontManager.Create(size, style), ForeColor = color, BackColor = Color.Transparent,
    };

    private void Say(string text, Color color)
    {
        if (IsDisposed) return;
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>按地址的域名带出服务器和提示；微软邮箱换成登录。</summary>
    private void UpdateForm()
    {
        var addr = _addr.Text.Trim();
        var ms = MailProviders.IsMicrosoft(addr);
        var p = MailProviders.ForAddress(addr);
        // A recognised domain overwrites host and port, even hand-typed ones. Unknown domains
        // leave them as typed.
        if (p != null) { _host.Text = p.Host; _port.Text = p.Port.ToString(); }
        _hint.Text = ms && MsOAuth.LoadClientId() == null
            ? "微软邮箱用微软账号登录，不需要授权码。第一次要先把微软应用的 Client ID 填在上面这一栏"
            : p?.Hint ?? (addr.Contains('@') ? "没认出这个邮箱：填它的 IMAP 服务器和端口（一般是 993），再填授权码 / 应用专用密码" : "常见邮箱会自动带出服务器");
        // 微软邮箱：授权码这一栏只在还没有 Client ID 时用来填 Client ID
        var needClientId = ms && MsOAuth.LoadClientId() == null;
        _codeLabel.Text = ms ? "微软应用的 Client ID" : "授权码（不是邮箱登录密码）";
        // For Microsoft addresses the field only collects the Client ID, and it is hidden once an
        // ID is stored.
        _code.Visible = _codeLabel.Visible = !ms || needClientId;
        _code.UseSystemPasswordChar = !ms;
        _add.Text = ms ? "登录并添加" : "测试并添加";
    }

    private void RenderList()
    {
        var accounts = MailAccounts.Load();
        _list.SuspendLayout();
        // Copy the controls first, because disposing a child removes it from the collection being
        // enumerated.
        foreach (Control c in _list.Controls.Cast<Control>().ToList()) c.Dispose();
        if (accounts.Count == 0)
            _list.Controls.Add(Text0("还没有邮箱。在下面添加一个。", new Point(12, 12), 9f, FontStyle.Regular, Muted));
        int y = 6;
        foreach (var a in accounts)
        {
            var st = a.Enabled ? MailCodeWatcher.StateOf(a.Address) : "已停用";
            // Colour comes from exact state text. Any string not listed here is shown muted.
            var col = st == "已连接" ? Good : st is "授权码不对" or "需要重新登录" or "没有授权码" or "连不上，稍后重试" ? Bad : Muted;
            _list.Controls.Add(Text0(a.Address, new Point(12, y + 8), 9.5f, FontStyle.Regular, Color.White, 200));
            _list.Controls.Add(Text0(st, new Point(214, y + 9), 8.5f, FontStyle.Regular, col, 96));
            var on = new CheckBox { Text = "启用", Checked = a.Enabled, Location = new Point(312, y + 6), Size = new Size(56, 24), ForeColor = Muted, BackColor = Color.Transparent };
            var acc = a;
            on.CheckedChanged += (_, _) => SetEnabled(acc, on.Checked);
            var del = new Button
            {
                Text = "删除", Location = new Point(370, y + 4), Size = new Size(52, 26), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(46, 53, 70), ForeColor = Color.White, Cursor = Cursors.Hand,
            };
            del.FlatAppearance.BorderSize = 0;
            del.Click += (_, _) => Remove(acc);
            _list.Controls.Add(on);
            _list.Controls.Add(del);
            y += 38;
        }
        _list.ResumeLayout();
    }

    private void SetEnabled(MailAccount a, bool on)
    {
        var list = MailAccounts.Load();
        // Match on KeyOf rather than the raw address, the same key used for credentials.
        var x = list.FirstOrDefault(i => MailAccounts.KeyOf(i.Address) == MailAccounts.KeyOf(a.Address));
        // A missing account or an unchanged flag skips the save and the watcher restart.
        if (x == null || x.Enabled == on) return;
        x.Enabled = on;
        MailAccounts.Save(list);
        MailCodeWatcher.Restart();
        // Deferred because this runs inside the checkbox's own event, and RenderList disposes that
        // checkbox.
        BeginInvoke(new Action(RenderList));
    }

    private async void Remove(MailAccount a)
    {
        // Cancelling the dialog leaves the list and the stored code untouched.
        if (MessageBox.Show(this, "不再收 " + a.Address + " 的验证码？\n存下的授权码也会一起删掉。", "删除邮箱", MessageBoxButtons.OKCancel) != DialogResult.OK) return;
        var key = MailAccounts.KeyOf(a.Address);
        var list = MailAccounts.Load();
        list.RemoveAll(i => MailAccounts.KeyOf(i.Address) == key);
        MailAccounts.Save(list);
        // Same key that CredentialStore.Write uses when an account is added.
        CredentialStore.Delete(key);
        if (a.IsMs) await MsOAuth.RemoveAccountAsync(a);
        MailCodeWatcher.Restart();
        NoteStore.Log("mail account removed");
        // The window may have closed during the Microsoft sign-out await.
        if (!IsDisposed) RenderList();
    }

    private async void OnAdd()
    {
        var address = _addr.Text.Trim();
        // Values of 0 or below reject both a missing '@' and an address starting with '@'.
        if (address.IndexOf('@') <= 0) { Say("先填邮箱地址", Bad); return; }
        var list = MailAccounts.Load();
        // Duplicates by KeyOf are rejected before any network test.
        if (list.Any(i => MailAccounts.KeyOf(i.Address) == MailAccounts.KeyOf(address))) { Say("这个邮箱已经在列表里了", Bad); return; }
        var ms = MailProviders.IsMicrosoft(address);
        // 微软登录要等用户在浏览器里点完，给 5 分钟；授权码测试 30 秒
        using var cts = new CancellationTokenSource(ms ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30));
        // Published so that closing the form can cancel this test.
        _busy = cts;
        _add.Enabled = false;
        try
        {
            MailAccount acc;
            if (ms)
            {
                // The Client ID is saved before login. A bad format stops here, and finally
                // re-enables the button.
                if (_code.Visible && !MsOAuth.SaveClientId(_code.Text)) { Say("Client ID 格式不对：应该是 xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx", Bad); return; }
                Say("在浏览器里登录微软账号…", Muted);
                var r = await MsOAuth.LoginAsync(address,
                    (code, url) => { try { BeginInvoke(new Action(() => Say("打开 " + url + " ，输入代码 " + code, Accent))); } catch { } },
                    cts.Token);
                if (r.Error != null) { Say(r.Error, Bad); return; }
                acc = new MailAccount { Address = address, Host = MailProviders.OutlookHost, Port = 993, Auth = "oauth-ms", MsHomeId = r.HomeId ?? "" };
                Say("登录好了，正在连邮箱…", Muted);
                var err = await MailCodeWatcher.TestMsAsync(acc, cts.Token);
                if (err != null) { Say(err, Bad); return; }
            }
            else
            {
                var pwd = _code.Text.Trim();
                var host = _host.Text.Trim();
                if (host.Length == 0) { Say("先填 IMAP 服务器", Bad); return; }
                if (pwd.Length == 0) { Say("先填授权码", Bad); return; }
                // A port that does not parse or is not positive falls back to 993. For example,
                // "abc" and "0" both become 993.
                if (!int.TryParse(_port.Text.Trim(), out var port) || port <= 0) port = 993;
                Say("正在连接 " + host + "…", Muted);
                var err = await MailCodeWatcher.TestAsync(address, host, port, pwd, cts.Token);
                if (err != null) { Say(err, Bad); return; }
                // The code is stored only after the connection test succeeded.
                if (!CredentialStore.Write(MailAccounts.KeyOf(address), address, pwd)) { Say("授权码没能存下来，再试一次", Bad); return; }
                acc = new MailAccount { Address = address, Host = host, Port = port };
            }
            // 测试期间列表可能被别处改过：重新读一次再加
            list = MailAccounts.Load();
            list.Add(acc);
            MailAccounts.Save(list);
            MailCodeWatcher.Restart();
            NoteStore.Log("mail account added " + (ms ? "ms" : "imap"));
            // Save and restart have already happened, so a window closed mid-await skips only the
            // UI updates.
            if (IsDisposed) return;
            _addr.Clear();
            _code.Clear();
            Say("已添加。收到验证码会显示在灵动岛上", Good);
            RenderList();
        }
        finally
        {
            // Clear only if the field still holds this token.
            if (_busy == cts) _busy = null;
            // Every early return inside try passes through here, so the button is always
            // re-enabled.
            if (!IsDisposed) _add.Enabled = true;
        }
    }

    /// <summary>调试：在屏幕外开窗截一张图（state = empty / add / outlook / other 预填不同的地址）。</summary>
    internal static void DebugShot(string state, string dir)
    {
        MailSettingsWindow? w = null;
        try
        {
            // Placed off-screen and kept out of the taskbar so the capture never shows to the
            // user.
            w = new MailSettingsWindow { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
            // Setting the text fires UpdateForm, which fills host, hint and labels before the
            // capture.
            w._addr.Text = state switch
            {
                "add" => "name@qq.com",
                "outlook" => "name@outlook.com",
                "other" => "name@example.org",
                _ => "",
            };
            w.Show();
            // Lets layout and painting run before DrawToBitmap.
            Application.DoEvents();
            using var bmp = new Bitmap(w.Width, w.Height);
            w.DrawToBitmap(bmp, new Rectangle(0, 0, w.Width, w.Height));
            // A file with the same state name is replaced.
            bmp.Save(Path.Combine(dir, "snapshot_mail_settings_" + state + ".png"), ImageFormat.Png);
            NoteStore.Log("mail settings shot " + state);
        }
        catch (Exception ex) { NoteStore.Log("mail settings shot fail " + ex.GetType().Name); }
        finally { try { w?.Close(); } catch { } }
    }
}
