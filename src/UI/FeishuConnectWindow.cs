/*
 * Shows a modeless window where the user enters an app ID and secret, then runs the browser
 * authorization through ExternalTodoHub.Feishu.ConnectAsync. ShowWindow keeps at most one live
 * instance in a static field, which is cleared when the form closes. While a connect is pending,
 * _cts holds its cancellation source. The Cancel button, closing the form and a repeated Connect
 * all check it, and Connect clears it in finally. On success the window calls
 * ExternalTodoHub.AfterConnect and closes. An error string from ConnectAsync is shown in the
 * status label instead.
 */
using System.Drawing.Imaging;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.ExternalTodo;
using NoteStore = VelteRix.Prototype.UI.Notes.NoteStore;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 「连接飞书」：用户填自己建的飞书应用的 App ID / App Secret，点「去授权」后在浏览器里同意，
/// 飞书跳回本机监听口（FeishuProvider.ConnectAsync）。重新授权时 Secret 可以留空，沿用已存的那把。
/// </summary>
internal sealed class FeishuConnectWindow : Form
{
    private static FeishuConnectWindow? _open;

    private static readonly Color Bg = Color.FromArgb(30, 34, 46);
    private static readonly Color FieldBg = Color.FromArgb(44, 50, 66);
    private static readonly Color Muted = Color.FromArgb(160, 165, 175);
    private static readonly Color Bad = Color.FromArgb(255, 69, 58);
    private static readonly Color Accent = Color.FromArgb(51, 112, 255);   // 飞书蓝

    private readonly TextBox _appId;
    private readonly TextBox _secret;
    private readonly Label _status;
    private readonly Button _go;
    /// <summary>
    /// Non-null only while Connect is awaiting ConnectAsync, so it also acts as the busy flag.
    /// </summary>
    private CancellationTokenSource? _cts;

    public static void ShowWindow(bool reauth)
    {
        if (_open is { IsDisposed: false }) { _open.Activate(); return; }
        _open = new FeishuConnectWindow(reauth);
        _open.FormClosed += (_, _) => _open = null;
        _open.Show();
    }

    private FeishuConnectWindow(bool reauth)
    {
        var p = ExternalTodoHub.Feishu;
        Text = (reauth ? "重新授权飞书" : "连接飞书") + " — 天才猫";
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 430);
        BackColor = Bg;
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(9.5f);

        Controls.Add(Label0(reauth ? "飞书的授权失效了" : "连接飞书清单", new Point(20, 16), 13f, FontStyle.Bold, Color.White, 420, 28));
        Controls.Add(Label0(reauth
                ? "再授权一次就能接着同步。App Secret 没换的话留空即可。"
                : "飞书里「我负责的」任务会和待办双向同步。先用自己的账号建一个飞书应用：",
            new Point(20, 50), 9f, FontStyle.Regular, Muted, 420, 36));
        Controls.Add(Label0(
            "1. 在 open.feishu.cn 开发者后台创建「企业自建应用」\n" +
            "2. 权限管理里开通任务的读取、编辑，以及 offline_access\n" +
            "3. 安全设置 → 重定向 URL 加上 " + FeishuApi.RedirectUri + "\n" +
            "4. 发布应用，把「凭证与基础信息」里的 App ID、App Secret 填到下面",
            new Point(20, 90), 9f, FontStyle.Regular, Color.FromArgb(210, 214, 222), 420, 90));

        Controls.Add(Label0("App ID", new Point(20, 190), 9f, FontStyle.Regular, Muted, 420, 20));
        _appId = Field(new Point(20, 212), p.AppId);
        _appId.PlaceholderText = "cli_ 开头的一串";
        Controls.Add(_appId);
        Controls.Add(Label0("App Secret", new Point(20, 248), 9f, FontStyle.Regular, Muted, 420, 20));
        // The stored secret is never put back into the box. When one exists, the placeholder says
        // a blank field reuses it, and ConnectAsync then receives the empty text.
        _secret = Field(new Point(20, 270), "");
        _secret.UseSystemPasswordChar = true;
        _secret.PlaceholderText = p.HasSecret ? "留空 = 沿用已存的" : "";
        Controls.Add(_secret);

        _status = Label0("授权时会打开浏览器；Secret 只存在这台电脑上。", new Point(20, 312), 9f, FontStyle.Regular, Muted, 420, 52);
        Controls.Add(_status);

        _go = new Button
        {
            Text = reauth ? "重新授权" : "去授权", Location = new Point(230, 380), Size = new Size(110, 32),
            FlatStyle = FlatStyle.Flat, BackColor = Accent, ForeColor = Color.White, Cursor = Cursors.Hand,
            Font = ZenithFontManager.Create(9.5f, FontStyle.Bold),
        };
        _go.FlatAppearance.BorderSize = 0;
        _go.Click += (_, _) => Connect();
        var cancel = new Button
        {
            Text = "取消", Location = new Point(350, 380), Size = new Size(90, 32),
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(46, 53, 70), ForeColor = Color.White, Cursor = Cursors.Hand,
        };
        cancel.FlatAppearance.BorderSize = 0;
        // 正在等浏览器回跳时，「取消」先停掉等待，再点一次才关窗
        cancel.Click += (_, _) => { if (_cts != null) _cts.Cancel(); else Close(); };
        Controls.Add(_go);
        Controls.Add(cancel);
        AcceptButton = _go;
        // Closing during the wait cancels the token so ConnectAsync stops waiting for the browser
        // callback.
        FormClosed += (_, _) => _cts?.Cancel();
    }

    private static TextBox Field(Point at, string text) => new()
    {
        Location = at, Width = 420, Text = text, BorderStyle = BorderStyle.FixedSingle,
        BackColor = FieldBg, ForeColor = Color.White, Font = ZenithFontManager.Create(10f),
    };

    private static Label Label0(string text, Point at, float size, FontStyle style, Color color, int w, int h) => new()
    {
        Text = text, Location = at, Size = new Size(w, h), Font = ZenithFontManager.Create(size, style),
        ForeColor = color, BackColor = Color.Transparent,
    };

    private void Say(string text, Color color)
    {
        // Say can run after the await in Connect finishes, when the form may already be closed and
        // disposed, so it does nothing then.
        if (IsDisposed) return;
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>
    /// The early return makes repeated clicks, including Enter through AcceptButton, do nothing
    /// while an attempt is pending.
    /// </summary>
    private async void Connect()
    {
        if (_cts != null) return;
        // The using scope encloses the try, so finally clears _cts before the source is disposed,
        // and the Cancel button never reaches a disposed source.
        using var cts = new CancellationTokenSource();
        _cts = cts;
        _go.Enabled = false;
        Say("已打开浏览器，在飞书里点「授权」…（最多等 5 分钟）", Muted);
        try
        {
            var err = await ExternalTodoHub.Feishu.ConnectAsync(_appId.Text, _secret.Text, cts.Token);
            // On error the window stays open with the message in red, and finally re-enables the
            // button for a retry.
            if (err != null) { Say(err, Bad); return; }
            ExternalTodoHub.AfterConnect();
            NoteStore.Log("feishu connect window ok");
            // The user may already have closed the window during the wait.
            if (!IsDisposed) Close();
        }
        finally
        {
            _cts = null;
            if (!IsDisposed) _go.Enabled = true;
        }
    }

    /// <summary>调试：屏幕外开窗截图。what = connect / connect_reauth / connect_err。</summary>
    internal static void DebugShot(string what, string dir)
    {
        // Builds the window off screen at (-4000,-4000), optionally puts it into the error state
        // through Say, pumps messages once so it paints, and saves a PNG named after what into
        // dir. A failure is only logged by its exception type.
        FeishuConnectWindow? w = null;
        try
        {
            w = new FeishuConnectWindow(what.Contains("reauth")) { StartPosition = FormStartPosition.Manual, Location = new Point(-4000, -4000), ShowInTaskbar = false };
            if (what.Contains("err")) w.Say("App ID 格式不对：应该是 cli_ 开头的一串", Bad);
            w.Show();
            Application.DoEvents();
            using var bmp = new Bitmap(w.Width, w.Height);
            w.DrawToBitmap(bmp, new Rectangle(0, 0, w.Width, w.Height));
            bmp.Save(Path.Combine(dir, "snapshot_exttodo_" + what + ".png"), ImageFormat.Png);
            NoteStore.Log("feishu connect shot " + what);
        }
        catch (Exception ex) { NoteStore.Log("feishu connect shot fail " + ex.GetType().Name); }
        finally { try { w?.Close(); } catch { } }
    }
}
