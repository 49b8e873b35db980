/*
 * Reads a claude.ai account's usage quota by running a script inside an embedded WebView2 browser
 * whose profile holds the login session. A background caller uses FetchUsage, which hands the work
 * to the UI thread. There a headless controller is created on a hidden off-screen form, the site
 * is loaded, the script is injected and its posted message is awaited. Results update a small
 * JSON-persisted state record. A login window shares the same environment and profile folder and
 * keeps checking until the script succeeds. Logout deletes that profile's cookies, and Changed
 * fires when login or expiry status shifts.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 在 Microsoft WebView2 里登录 claude.ai，网页里同源调
/// /api/organizations/&lt;uuid&gt;/usage 读 Claude 账号的额度。
/// 登录态存在自己的 user-data 目录里，真浏览器里发请求，脚本打在 claude.ai 源上一样同源。
/// </summary>
internal static class ClaudeWeb
{
    // 主窗体的控件：读数据时切到它的线程上跑。
    private static Control? _ui;

    // 共用一个 WebView2 环境，别各建一次。
    private static Task<CoreWebView2Environment>? _env;

    /// <summary>
    /// Cached state record; null until S first loads it from disk.
    /// </summary>
    private static State? _s;

    // 藏起来的窗体，无界面的 WebView2 控制器要挂一个句柄。
    private static Form? _host;

    /// <summary>
    /// Fetches the organization list and scores each by capabilities (max 3, pro 2, chat 1, else
    /// 0), then tries each org's usage endpoint from highest score down. It posts the first success
    /// with org id and score, otherwise the last HTTP status. A thrown error posts status -1.
    /// Example: orgs with ['chat'] and ['claude_pro'] are tried pro first (2 before 1).
    /// </summary>
    private const string Script = "(async()=>{const post=o=>chrome.webview.postMessage(JSON.stringify(o));\n" +
        // 页面不是 claude.ai 的话同源取不到，报 error（fetch 会抛）。
        "try{let r=await fetch('/api/organizations',{credentials:'include',headers:{accept:'application/json'}});\n" +
        "if(!r.ok){let t='';try{t=(await r.text()).slice(0,160)}catch(e){}post({ok:false,status:r.status,body:t});return;}\n" +
        "const orgs=await r.json();const list=(Array.isArray(orgs)?orgs:[]).map(o=>({id:o.uuid,caps:o.capabilities||[]}));\n" +
        // 个人套餐写在有付费能力的那个 org 上，按 claude_max/pro 排序，chat-only 的排到末尾。
        "const sc=o=>o.caps.includes('claude_max')?3:o.caps.includes('claude_pro')?2:o.caps.includes('chat')?1:0;\n" +
        "list.sort((a,b)=>sc(b)-sc(a));if(!list.length){post({ok:false,status:0,body:'no org'});return;}\n" +
        "let last=0;for(const o of list){const u=await fetch('/api/organizations/'+o.id+'/usage',{credentials:'include',headers:{accept:'application/json'}});\n" +
        "last=u.status;if(u.ok){post({ok:true,org:o.id,plan:sc(o),usage:await u.json()});return;}}\n" +
        "post({ok:false,status:last,body:'usage'});}catch(e){post({ok:false,status:-1,body:String(e)})}})();";

    /// <summary>
    /// Profile folder shared by the headless controller and the login window, so cookies set while
    /// logging in are visible when fetching.
    /// </summary>
    private static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenithWorkspace", "ClaudeWeb");

    private static string StateFile => Path.Combine(ConfigurationService.ConfigDir, "claude_web.json");

    /// <summary>
    /// LoggedIn is set only by a successful login window and cleared by Logout. Expired is set when
    /// a fetch gets 401/403 without challenge markers, and cleared by the next success.
    /// </summary>
    private sealed class State
    {
        public bool LoggedIn { get; set; }
        public string? Org { get; set; }
        public DateTime? At { get; set; }
        public bool Expired { get; set; }
    }

    /// <summary>
    /// Loads lazily. A missing file, unreadable JSON or a literal null all leave a fresh default
    /// State, and write errors never reach callers.
    /// </summary>
    private static State S
    {
        get
        {
            if (_s is not null) return _s;
            try
            {
                if (File.Exists(StateFile))
                    _s = JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile))
                         ?? new State();
            }
            catch { /* 坏档 */ }
            return _s ?? (_s = new State());
        }
    }

    /// <summary>
    /// Failures are ignored, so state may then live only in memory until the next successful save.
    /// </summary>
    private static void SaveState()
    {
        try { File.WriteAllText(StateFile, JsonSerializer.Serialize(S)); }
        catch { /* 坏档 */ }
    }

    public static bool HasLogin => S.LoggedIn;
    /// <summary>
    /// A leftover Expired flag is not reported while logged out.
    /// </summary>
    public static bool Expired => S.LoggedIn && S.Expired;

    /// <summary>记下主窗体的控件，读数据时在它的线程上跑。</summary>
    public static void Init(Control ui)
    {
        // First call wins; later calls keep the original control.
        if (_ui is null) _ui = ui;
    }

    /// <summary>
    /// Environment creation is started once and the same task is returned to every later caller.
    /// </summary>
    private static Task<CoreWebView2Environment> Env()
    {
        if (_env is not null) return _env;
        Directory.CreateDirectory(Dir);
        return _env = CoreWebView2Environment.CreateAsync(null, Dir);
    }

    /// <summary>读 claude.ai 的额度。在后台线程上调用，等结果回来。</summary>
    public static (bool ok, string json, string why) FetchUsage()
    {
        var ui = _ui;
        // The tuple is (ok, usage JSON, user-facing reason); the reason is empty on success.
        if (ui is null || ui.IsDisposed || !ui.IsHandleCreated) return (false, "", "还没准备好");
        // 在 UI 线程上调用会自己等自己，直接返回。
        if (!ui.InvokeRequired) return (false, "", "读取中…");
        // 登录窗体开着时不读。
        if (LoginOpen) return (false, "", "正在登录…");
        // Continuations run asynchronously, so completing this from the UI thread never runs
        // waiting code inline there.
        var tcs = new TaskCompletionSource<(bool, string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        try { ui.BeginInvoke(async () =>
        {
            try   { tcs.TrySetResult(await FetchOnUi()); }
            catch (Exception e) { tcs.TrySetResult((false, "", "读取失败：" + e.Message)); }
        }); }
        catch (Exception e) { return (false, "", "读取失败：" + e.Message); }
        // Blocks only the calling background thread. On timeout the UI-side fetch may still finish
        // later, and its result is then dropped.
        if (!tcs.Task.Wait(TimeSpan.FromSeconds(45))) return (false, "", "读取超时");
        return tcs.Task.Result;
    }

    /// <summary>
    /// Runs on the UI thread. Each call builds a new controller and closes it in finally, while the
    /// hidden host form is reused.
    /// </summary>
    private static async Task<(bool, string, string)> FetchOnUi()
    {
        var env = await Env();
        if (_host is null || _host.IsDisposed)
        {
            _host = new Form
            {
                ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None,
                Size = new Size(400, 300),
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000),
            };
            // Reading Handle forces the window to be created without showing it, since the
            // controller needs a window handle.
            _ = _host.Handle;
        }
        CoreWebView2Controller? controller = null;
        try
        {
            controller = await env.CreateCoreWebView2ControllerAsync(_host.Handle);
            controller.IsVisible = false;
            var wv = controller.CoreWebView2;
            wv.Settings.AreDefaultContextMenusEnabled = false;
            wv.Settings.AreDevToolsEnabled = false;
            wv.Settings.IsStatusBarEnabled = false;

            // 没数据时打 claude.ai 过 Cloudflare 偶尔要等好几秒：打一次不行就等一会儿重试。
            const int attempts = 2;
            for (int a = 0; a < attempts; a++)
            {
                // Loading a URL on the site makes the page origin claude.ai, so the script's
                // relative fetches are same-origin and carry the session cookies.
                if (!await Navigate(wv, "https://claude.ai/api/organizations", 25))
                    return (false, "", "连不上 claude.ai");
                // 第二次先等一会儿再读。
                if (a == 1) await Task.Delay(4000);
                var (got, body, status) = await RunScript(wv, 20);
                if (got)
                {
                    // On success, body is the full posted JSON; only its usage object is returned,
                    // or "{}" if absent.
                    using var doc = JsonDocument.Parse(body);
                    var usage = doc.RootElement.TryGetProperty("usage", out var u)
                        ? u.GetRawText() : "{}";
                    if (doc.RootElement.TryGetProperty("org", out var orgId))
                        S.Org = orgId.GetString();
                    // Changed fires only on the expired-to-working transition, not on every
                    // successful read.
                    var wasExpired = S.Expired;
                    S.Expired = false;
                    S.At = DateTime.Now;
                    SaveState();
                    if (wasExpired) Raise();     // 之前报了过期，这次读着了
                    return (true, usage, "");
                }
                // 401/403 且不是 Cloudflare 校验页才算登录过期。
                bool upstreamRejected = status is 401 or 403;
                // A 401/403 whose body looks like a challenge page is treated as a retryable
                // failure, not as a lost login. Changed fires only the first time expiry is
                // detected.
                if (upstreamRejected && !LooksLikeChallenge(body))
                {
                    if (!S.Expired) { S.Expired = true; SaveState(); Raise(); }
                    return (false, "", "Claude 登录过期了 · 点这里重新登录");
                }
                // 最后一次还是不行就直接报错，不白等
                if (a == attempts - 1)
                    return (false, "", status > 0 ? $"接口返回 {status}" : "读取失败");
            }
            return (false, "", "读取失败");
        }
        finally
        {
            // Closing happens on every return path; errors from Close are ignored.
            try { controller?.Close(); } catch { /* */ }
        }
    }

    /// <summary>Cloudflare 校验页的特征。</summary>
    private static bool LooksLikeChallenge(string body)
        => body.Contains("Just a moment", StringComparison.OrdinalIgnoreCase)
        || body.Contains("challenge", StringComparison.OrdinalIgnoreCase)
        || body.Contains("cf-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true when navigation succeeded or any HTTP status arrived, so a 403 page still
    /// counts as reached. Returns false on network failure or after the timeout.
    /// </summary>
    private static async Task<bool> Navigate(CoreWebView2 wv, string url, int seconds)
    {
        var tcs = new TaskCompletionSource<bool>();
        EventHandler<CoreWebView2NavigationCompletedEventArgs> h = (_, e) =>
            tcs.TrySetResult(e.IsSuccess || e.HttpStatusCode > 0);
        // The handler is detached in finally so repeated attempts on the same view don't stack
        // handlers.
        wv.NavigationCompleted += h;
        try
        {
            wv.Navigate(url);
            return await Task.WhenAny(tcs.Task, Task.Delay(seconds * 1000)) == tcs.Task && tcs.Task.Result;
        }
        finally { wv.NavigationCompleted -= h; }
    }

    /// <summary>打在 claude.ai 源上，结果由页面经 WebMessageReceived 发回来。</summary>
    private static async Task<(bool ok, string body, int status)> RunScript(CoreWebView2 wv, int seconds)
    {
        // ExecuteScriptAsync returns once the async function has started, so the real result
        // arrives through WebMessageReceived. The script sends a JSON string, hence
        // TryGetWebMessageAsString.
        var tcs = new TaskCompletionSource<string>();
        EventHandler<CoreWebView2WebMessageReceivedEventArgs> h = (_, e) =>
        {
            try { tcs.TrySetResult(e.TryGetWebMessageAsString()); }
            catch { tcs.TrySetResult(""); }
        };
        wv.WebMessageReceived += h;
        try
        {
            await wv.ExecuteScriptAsync(Script);
            // Timeout yields (false, "", 0), the same shape as a parse failure below.
            if (await Task.WhenAny(tcs.Task, Task.Delay(seconds * 1000)) != tcs.Task)
                return (false, "", 0);
            var text = tcs.Task.Result;
            // An empty message parses as {}, giving ok false, status 0 and an empty body.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
            bool ok = doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            int status = doc.RootElement.TryGetProperty("status", out var st)
                         && st.ValueKind == JsonValueKind.Number ? st.GetInt32() : 0;
            string body = doc.RootElement.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.String
                          ? b.GetString() ?? "" : "";
            // On success the whole message text is returned so callers can read org and usage; on
            // failure only the script's body excerpt is returned.
            return (ok, ok ? text : body, status);
        }
        catch { return (false, "", 0); }
        finally { wv.WebMessageReceived -= h; }
    }

    /// <summary>
    /// Subscriber exceptions are swallowed so a faulty handler can't break a fetch or login.
    /// </summary>
    private static void Raise()
    {
        try { Changed?.Invoke(); } catch { /* */ }
    }

    /// <summary>登录窗体开着。</summary>
    public static bool LoginOpen
        => _login is not null && !_login.IsDisposed;

    public static event Action? Changed;

    /// <summary>
    /// Current login window; the FormClosed handler resets it to null.
    /// </summary>
    private static LoginForm? _login;

    /// <summary>
    /// 登录窗体。就是一个真窗体，和读数据共用同一个 user-data 目录；登录成功后提示「已登录」并自己关掉。
    /// </summary>
    private sealed class LoginForm : Form
    {
        /// <summary>
        /// The timer is stopped first so no tick calls Check on a closing form.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _poll.Stop();
            _poll.Dispose();
            base.OnFormClosed(e);
        }

        private readonly WebView2 _wv = new() { Dock = DockStyle.Fill };
        private readonly Label _bar = new()
        {
            Dock = DockStyle.Top, Height = 34,
            TextAlign = ContentAlignment.MiddleCenter,
        };
        private readonly System.Windows.Forms.Timer _poll = new() { Interval = 3000 };
        /// <summary>
        /// _done ends checking after success. _checking prevents overlapping checks, because
        /// navigation, source changes and the 3 s timer can all fire while one check is awaiting.
        /// </summary>
        private bool _done, _checking;

        public LoginForm()
        {
            Text = "登录 Claude — 天才猫";
            StartPosition = FormStartPosition.CenterScreen;
            // Scale relative to 96 DPI; at 144 DPI the factor is 1.5 and the client size becomes
            // 720×1080.
            var dpi = MonoDpi.Of(this) / 96f;
            ClientSize = new Size((int)(480 * dpi), (int)(720 * dpi));
            MinimumSize = new Size((int)(380 * dpi), (int)(520 * dpi));
            BackColor = Color.FromArgb(250, 249, 245);

            _bar.Font = new Font("Microsoft YaHei UI", 9F);
            _bar.ForeColor = Color.FromArgb(92, 92, 97);
            _bar.BackColor = Color.FromArgb(240, 238, 230);
            _bar.Text = "登录你的 Claude 账号（和桌面版同一个）。建议用邮箱登录";

            Controls.Add(_wv);
            Controls.Add(_bar);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { /* */ }
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                // Uses the shared environment, so cookies from this login land in the profile the
                // headless fetch uses.
                await _wv.EnsureCoreWebView2Async(await Env());
                _wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _wv.CoreWebView2.NavigationCompleted += async (_, _) => await Check();
                _wv.CoreWebView2.SourceChanged += async (_, _) => await Check();
                _poll.Tick += async (_, _) => await Check();
                _poll.Start();
                _wv.CoreWebView2.Navigate("https://claude.ai/login");
            }
            catch (Exception e2)
            {
                _bar.Text = "打不开浏览器内核：" + e2.Message;
                AiQuotaService.Log("claude web login init fail " + e2.Message);
            }
        }

        private async Task Check()
        {
            if (_done || _checking || IsDisposed) return;
            var src = _wv.Source;
            // Ignores pages off the site and the sign-in or email-link pages, since the script
            // can't succeed there yet.
            if (src is null || !src.Host.EndsWith("claude.ai", StringComparison.OrdinalIgnoreCase)) return;
            // 还在登录页或邮箱链接页上就算没登上。
            if (src.AbsolutePath.StartsWith("/login", StringComparison.OrdinalIgnoreCase)
                || src.AbsolutePath.StartsWith("/magic-link", StringComparison.OrdinalIgnoreCase))
                return;
            _checking = true;
            try
            {
                // Login counts as done only when the same usage script works, which proves the
                // session can read quota.
                var (ok, body, _) = await RunScript(_wv.CoreWebView2, 15);
                // A failed check leaves _done false, so the next trigger tries again.
                if (!ok || IsDisposed) return;          // 没登上，继续等
                _done = true;
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("org", out var org))
                        S.Org = org.GetString();
                }
                catch { /* */ }
                S.LoggedIn = true;
                S.Expired = false;
                S.At = DateTime.Now;
                SaveState();
                AiQuotaService.Log("claude web login ok");
                _bar.Text = "已登录 ✓  以后在灵动岛上就能看到 Claude 的额度了";
                _bar.ForeColor = Color.FromArgb(30, 122, 60);
                Raise();
                // Leaves the confirmation visible briefly before the window closes itself.
                await Task.Delay(1400);
                if (!IsDisposed) Close();
            }
            catch { /* 等下一次 */ }
            finally { _checking = false; }
        }
    }

    /// <summary>
    /// 开登录窗体。已经开着就把它提到前面。关掉后立刻刷新一次额度。
    /// </summary>
    public static void ShowLogin()
    {
        // Only one login window exists at a time.
        if (_login is { IsDisposed: false })
        {
            _login.Activate();
            return;
        }
        _login = new LoginForm();
        _login.FormClosed += (_, _) =>
        {
            _login = null;
            // Closing for any reason, successful or not, triggers an immediate quota refresh.
            AiQuotaService.RefreshNow();
        };
        _login.Show();
    }

    /// <summary>
    /// 登出：在藏起来的窗体上建一个无界面的 WebView2 控制器，清掉它的全部 cookie，再清本地登录状态。
    /// </summary>
    public static async void Logout()
    {
        try
        {
            var env = await Env();
            if (_host is null || _host.IsDisposed)
            {
                _host = new Form
                {
                    ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    Location = new Point(-32000, -32000),
                };
                _ = _host.Handle;
            }
            // Deletes every cookie in the shared profile, signing out the login window's session
            // as well.
            var controller = await env.CreateCoreWebView2ControllerAsync(_host.Handle);
            try { controller.CoreWebView2.CookieManager.DeleteAllCookies(); }
            finally { controller.Close(); }
        }
        catch (Exception e)
        {
            AiQuotaService.Log("claude web logout fail " + e.Message);
        }
        // Local state is cleared even if cookie deletion failed, and subscribers and the quota
        // display are then refreshed.
        S.LoggedIn = false;
        S.Org = null;
        S.Expired = false;
        SaveState();
        Raise();
        AiQuotaService.RefreshNow();
    }
}
