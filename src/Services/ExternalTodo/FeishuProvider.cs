using System.Net;
using System.Net.Http.Headers;
using System.Text;
using VelteRix.Prototype.Services.Mail;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;
using static VelteRix.Prototype.Services.ExternalTodo.FeishuApi;

namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>
/// 飞书清单（v5.3）。连接方式是用户自己建一个内部应用，授权时让飞书浏览器
/// 跳回本机一次性监听口（OAuth loopback，和微软一致）。全程不存 Cookie，
/// 不骗页面登录。refresh_token 滚动制：新的一把覆盖旧的。
///
/// 每个状态路径都会退出：需要重新授权就只断飞书，本地 Todo 在，用户那边一个弹窗。
/// </summary>
internal sealed class FeishuProvider : IExternalTodoProvider
{
    public string Key => "feishu";
    public string Name => "飞书";
    public string Tag => "飞书";

    // 凭据复用 v2.75 邮件那套（用户已经开过 zenith-mail-* 的先例）；App ID 是公开标识。
    internal const string SecretKey = "zenith-feishu-secret";
    /// <summary>
    /// Holds the rolling refresh token, which is overwritten on every successful refresh and
    /// deleted by Disconnect.
    /// </summary>
    internal const string RefreshKey = "zenith-feishu-refresh";
    // Access Token 只在进程内存，不落盘。
    private string? _access;
    /// <summary>
    /// MinValue counts as already expired, so the first GetAccessAsync call after startup or
    /// Disconnect always refreshes.
    /// </summary>
    private DateTime _accessExpUtc = DateTime.MinValue;
    private readonly SemaphoreSlim _tokenGate = new(1, 1); // refresh_token 必须串行刷新
    private string _appId = "";
    private string _openId = "";
    private FeishuState _state;
    /// <summary>
    /// Set only for the duration of ConnectAsync, so a second concurrent connect gets a message
    /// instead of a second listener.
    /// </summary>
    private bool _connecting;
    // 已完成且已不在最近完成窗口里的任务，单查之后缓存在这里。
    private readonly Dictionary<string, (ExtTask T, DateTime At)> _doneCache = new();

    /// <summary>
    /// One client is shared by the token endpoint and all task calls, so the 30 s timeout applies
    /// to each of them. A timeout surfaces as a cancellation exception.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    // 开放平台的地址：默认飞书；设了环境变量 ZENITH_FEISHU_URL（如 http://127.0.0.1:8766）就改投本地替身（stubs/FeishuStandIn）
    private static string ApiBase => Environment.GetEnvironmentVariable("ZENITH_FEISHU_URL") is { Length: > 0 } local
        ? local.TrimEnd('/') : "https://open.feishu.cn/open-apis";

    /// <summary>
    /// Stores only AppId and OpenId as JSON; the secret and the refresh token are kept in the
    /// credential store instead.
    /// </summary>
    private static string AppFile =>
        Path.Combine(ConfigurationService.ConfigDir, "ext_feishu_app.json");
    /// <summary>
    /// Disconnect never deletes this file; it renames it to a backup.
    /// </summary>
    internal static string MapFile =>
        Path.Combine(ConfigurationService.ConfigDir, "ext_todo_feishu.json");

    public event Action? StateChanged;

    /// <summary>
    /// Runs Reload so the initial state already reflects whatever credentials are stored.
    /// </summary>
    public FeishuProvider() => Reload();

    public FeishuState State => _state;
    public bool Connected => _state == FeishuState.Connected;
    public string AppId => _appId;
    public bool HasSecret => !string.IsNullOrEmpty(CredentialStore.Read(SecretKey));

    /// <summary>
    /// Does nothing when the state is unchanged, so listeners and the log see only transitions.
    /// Subscriber exceptions are swallowed so they cannot abort a refresh or a connect.
    /// </summary>
    private void SetState(FeishuState s)
    {
        if (_state == s) return;
        _state = s;
        NoteStore.Log("feishu state " + s);
        try { StateChanged?.Invoke(); } catch { }
    }

    public void Reload()
    {
        // The ids are cleared first, so a missing or unparsable file leaves both empty and the
        // state ends up NotConnected.
        _appId = ""; _openId = "";
        try
        {
            if (File.Exists(AppFile))
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(AppFile));
                _appId = FeishuApi.Str(doc.RootElement, "AppId") ?? "";
                _openId = FeishuApi.Str(doc.RootElement, "OpenId") ?? "";
            }
        }
        catch { }
        var hasCred = _appId.Length > 0 &&
                      !string.IsNullOrEmpty(CredentialStore.Read(RefreshKey)) &&
                      !string.IsNullOrEmpty(CredentialStore.Read(SecretKey));
        // The state moves to Connected only from NotConnected. A NeedReauth state survives Reload
        // even with credentials present, and only a successful refresh or connect clears it.
        if (!hasCred) SetState(FeishuState.NotConnected);
        else if (_state == FeishuState.NotConnected) SetState(FeishuState.Connected);
    }

    private void SaveApp()
    {
        try
        {
            // Writes to a temp file and then moves it over the target, so readers never see a
            // half-written file. A failure is only logged, which leaves OpenId unsaved;
            // CreateAsync then fetches it again when it is empty.
            var tmp = AppFile + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(
                new Dictionary<string, string> { ["AppId"] = _appId, ["OpenId"] = _openId },
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, AppFile, overwrite: true);
        }
        catch (Exception ex) { NoteStore.Log("feishu app save failed " + ex.GetType().Name); }
    }

    // ---- Token ----

    // staleToken：调用方上次发出的 Bearer。并发时若别人已经换过新 token，
    // 就直接复用，不再刷新（文档建议的防抖；本地 _accessExpUtc 的两分钟余量
    // 已经让"提前刷新"几乎不触发，这里只是兜住慢请求 401 一次的误判）。
    // Content-Type 只在有 body 的请求上设（GET 设 json 会被严格网关 400，v5.3.1 回归教训）。
    private async Task<string> GetAccessAsync(string? staleToken, CancellationToken ct)
    {
        // Fast path without the gate: used when there is no rejected token to report and the
        // cached token has not expired.
        if (staleToken == null && _access != null && DateTime.UtcNow < _accessExpUtc) return _access;
        await _tokenGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked under the gate. A caller passing the token that was just rejected forces a
            // refresh unless someone else already replaced it. Example: two calls get 401 with
            // token A; the first refreshes to B, and the second then sees B != A and reuses B.
            if (_access != null && DateTime.UtcNow < _accessExpUtc &&
                _access != staleToken) return _access; // 别人刚刷新过
            var refresh = CredentialStore.Read(RefreshKey);
            var secret = CredentialStore.Read(SecretKey);
            if (_appId.Length == 0 || string.IsNullOrEmpty(refresh) || string.IsNullOrEmpty(secret))
            {
                SetState(FeishuState.NeedReauth);
                // An auth exception, unlike the HttpRequestException below, tells callers the user
                // must reconnect.
                throw new FeishuAuthException("missing credential");
            }
            var body = await PostTokenAsync(FeishuApi.RefreshBody(_appId, secret, refresh), ct).ConfigureAwait(false);
            var tok = FeishuApi.ParseToken(body);
            if (!tok.Ok)
            {
                NoteStore.Log("feishu refresh failed code=" + tok.Code);
                if (FeishuApi.NeedsReauth(tok)) { SetState(FeishuState.NeedReauth); throw new FeishuAuthException("refresh code " + tok.Code); }
                // Failures that do not need reauthorization leave the state unchanged and are
                // treated as transient.
                throw new HttpRequestException("feishu refresh failed code=" + tok.Code);
            }
            // 滚动制：新 refresh 先落地，再换内存里的 access（原则 34）
            if (tok.Refresh.Length > 0 &&
                !CredentialStore.Write(RefreshKey, "feishu", tok.Refresh))
                NoteStore.Log("feishu refresh token save failed");
            // If saving the new refresh token fails, that is only logged, and the new access token
            // is used anyway.
            _access = tok.Access;
            // Expiry is ExpiresIn minus a 120 s margin, with a floor of 60 s, and 7200 is assumed
            // when ExpiresIn is missing. For example, 7200 gives 7080 s, and 100 gives max(60,
            // -20) = 60 s.
            _accessExpUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, (tok.ExpiresIn > 0 ? tok.ExpiresIn : 7200) - 120));
            SetState(FeishuState.Connected);
            return _access;
        }
        finally { _tokenGate.Release(); }
    }

    /// <summary>
    /// Returns the body whatever the HTTP status; ParseToken alone decides success. Used both for
    /// refreshes and for the authorization-code exchange.
    /// </summary>
    private static async Task<string> PostTokenAsync(string json, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post,
            ApiBase + "/authen/v2/oauth/token");
        req.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        return await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the top-level "code". A non-JSON body or a missing or non-numeric code yields 0, so
    /// such responses are judged by HTTP status alone.
    /// </summary>
    private static int CodeOf(string body)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            return int.TryParse(FeishuApi.Str(doc.RootElement, "code"), out var c) ? c : 0;
        }
        catch { return 0; }
    }

    // 401 或业务认证码，刷一次重试原请求（原则 34）。
    private static bool TokenInvalid(int status, int code) =>
        status == 401 || code is 99991661 or 99991663 or 99991668 or 99991677;

    // ---- 单个业务调用：Bearer + 刷一次 token 重试 + 429 退避 ----
    private async Task<string> CallAsync(HttpMethod method, string pathAndQuery,
        string? json, CancellationToken ct)
    {
        var token = await GetAccessAsync(null, ct).ConfigureAwait(false);
        // Allows at most one token refresh per call; a second rejection is final.
        var refreshed = false;
        const int maxNetRetries = 3;
        // The refresh and the rate-limit retries share this counter. After a refresh (attempt 1),
        // the first 429 waits 2 s, and only two backoffs remain before the throw.
        var attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // A fresh request is built on every pass, because HttpClient does not send the same
            // request message twice.
            using var req = new HttpRequestMessage(method,
                ApiBase + pathAndQuery);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var status = (int)resp.StatusCode;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = CodeOf(body);
            if (TokenInvalid(status, code))
            {
                // A rejection right after a refresh means the grant itself is no longer accepted,
                // so the state becomes NeedReauth.
                if (refreshed) { SetState(FeishuState.NeedReauth); throw new FeishuAuthException("token rejected after refresh"); }
                refreshed = true;
                // Passing the rejected token makes GetAccessAsync refresh, unless another caller
                // already swapped the token.
                token = await GetAccessAsync(token, ct).ConfigureAwait(false);
                attempt++;
                continue;
            }
            // Rate limiting is recognized by HTTP 429 or by business code 11232.
            if (status == 429 || code == 11232)
            {
                if (attempt >= maxNetRetries) throw new FeishuApiException(status, code);
                // Waits 1 s, 2 s or 4 s for attempt 0, 1 or 2 and throws at attempt 3. A
                // Retry-After delta overrides the wait, clamped to 0.5–15 s.
                int delay = 1000 << attempt; // 1s 2s 4s
                if (resp.Headers.RetryAfter?.Delta is { } ra)
                    delay = (int)Math.Clamp(ra.TotalMilliseconds, 500, 15000);
                NoteStore.Log("feishu 429 backoff " + delay + "ms");
                await Task.Delay(delay, ct).ConfigureAwait(false);
                attempt++;
                continue;
            }
            // Any non-2xx status or nonzero business code throws with both values. Exceptions from
            // SendAsync itself are not retried here.
            if (status < 200 || status >= 300 || code != 0)
                throw new FeishuApiException(status, code);
            return body;
        }
    }

    // ---- Pull：分页；A1：最近完成的顺手拉一次 ----
    public async Task<List<ExtTask>> PullAsync(CancellationToken ct)
    {
        var all = new List<ExtTask>();
        string? page = null;
        int pages = 0;
        // Follows page tokens until HasMore is false or the token is empty, with a cap of 30
        // pages.
        do
        {
            var body = await CallAsync(HttpMethod.Get, BuildListUrl(false, page), null, ct).ConfigureAwait(false);
            var p = FeishuApi.ParseTaskList(body);
            all.AddRange(p.Items);
            page = p.HasMore ? p.PageToken : null;
            pages++;
        } while (!string.IsNullOrEmpty(page) && pages < 30);
        int open = all.Count;
        // A1：顺手拉最近完成的任务，只补列表里没有的
        var doneBody = await CallAsync(HttpMethod.Get, BuildListUrl(true, null), null, ct).ConfigureAwait(false);
        var done = FeishuApi.ParseTaskList(doneBody);
        var now = DateTime.Now;
        foreach (var t in done.Items)
            if (FeishuApi.IsRecentlyDone(t, now) && all.All(x => x.Id != t.Id))
                all.Add(t);
        NoteStore.Log($"feishu pull open={open} recentDone={all.Count - open} pages={pages}");
        return all;
    }

    // A1：单任务补查（已完成任务留存在滚动窗口背后，始终能读到）。
    // 已完成且不在最近完成窗口里的结果缓存 30 分钟。
    public async Task<ExtTask?> GetAsync(string id, CancellationToken ct)
    {
        // A completed task fetched less than 30 minutes ago is returned without any network call.
        if (_doneCache.TryGetValue(id, out var hit) && DateTime.UtcNow - hit.At < TimeSpan.FromMinutes(30))
            return hit.T;
        try
        {
            var body = await CallAsync(HttpMethod.Get, "/task/v2/tasks/" + Uri.EscapeDataString(id), null, ct).ConfigureAwait(false);
            var t = FeishuApi.ParseOneTask(body);
            // Only completed tasks outside the recent window are cached. Any other result evicts
            // the id, so the next call fetches again.
            if (t != null && t.Completed && !FeishuApi.IsRecentlyDone(t, DateTime.Now))
                _doneCache[id] = (t, DateTime.UtcNow);
            else _doneCache.Remove(id);
            return t;
        }
        catch (FeishuApiException e) when (e.Status == 404)
        {
            _doneCache.Remove(id);
            return null; // 真"任务不存在"才传播（原则 2）
        }
    }

    // 建单：顺手确保 open_id 在手（写回牵手人必需；没有就写不了，原则 27）
    public async Task<ExtTask> CreateAsync(ExtTask t, CancellationToken ct)
    {
        // If the lookup fails for a non-auth reason, _openId stays empty and BuildCreateBody
        // receives "".
        if (_openId.Length == 0) await FetchOpenIdAsync(ct).ConfigureAwait(false);
        // A new 32-hex-digit Guid is generated on every call, so a repeated CreateAsync sends a
        // different value.
        var body = FeishuApi.BuildCreateBody(t, _openId, Guid.NewGuid().ToString("N"));
        var resp = await CallAsync(HttpMethod.Post,
            "/task/v2/tasks?user_id_type=open_id", body, ct).ConfigureAwait(false);
        var c = FeishuApi.ParseOneTask(resp);
        // A response without a task id counts as a failure even when CallAsync succeeded.
        if (c == null || c.Id.Length == 0) throw new InvalidOperationException("feishu create: no task in response");
        NoteStore.Log("feishu created \"" + Short(t.Title) + "\"");
        return c;
    }

    // Patch fields 实际解析（原则 32 的实现基础；任务 6"先完成再编辑"依赖它）：
    public async Task<ExtTask> UpdateAsync(ExtTask t, ExtField fields, CancellationToken ct)
    {
        // chore/4.6.2-fix2：标题空不能进 update_fields（会当未传忽略 = A2）
        if (fields.HasFlag(ExtField.Title) && string.IsNullOrWhiteSpace(t.Title))
            fields &= ~ExtField.Title;
        var path = "/task/v2/tasks/" + Uri.EscapeDataString(t.Id) + "?user_id_type=open_id";
        if (fields == ExtField.None)
        {
            // A3：当地一字未动——别 PATCH。本地编辑 / _closeFlush / 拉取合并的次级效果
            // 不得把飞书现值回写成 PATCH（空补丁还能撞上 500114）；返回飞书现值合并。
            return await GetAsync(t.Id, ct).ConfigureAwait(false) ?? new ExtTask { Id = t.Id };
        }
        try
        {
            // The PATCH body holds only the requested fields, and the query asks for open_id user
            // ids.
            var resp = await CallAsync(new HttpMethod("PATCH"), path,
                BuildPatchBody(t, fields), ct).ConfigureAwait(false);
            var r = FeishuApi.ParseOneTask(resp);
            // A3（原则 20）：改到这条任务就从已完成缓存里剔除——否则滚动窗口内
            // GetAsync 命中缓存返回旧 Completed=true，拉取把取消完成说成没做（实机 2026-05-21 抓过）。
            _doneCache.Remove(t.Id);
            NoteStore.Log($"feishu patched \"{Short(t.Title)}\" {fields}");
            // When the response cannot be parsed, a task carrying only the id is returned.
            return r ?? new ExtTask { Id = t.Id };
        }
        catch (FeishuApiException ex) when (ex.Status == 400 && fields.HasFlag(ExtField.Completed))
        {
            // 任务 6：400 状态不一致 → 单补查；飞书已是目标态才算成功，否则原样抛
            var cur = await GetAsync(t.Id, ct).ConfigureAwait(false);
            if (cur != null && cur.Completed == t.Completed) return cur;
            throw;
        }
    }

    /// <summary>
    /// Auth failures propagate so NeedReauth reaches the caller. Any other failure is logged and
    /// leaves _openId unchanged.
    /// </summary>
    private async Task FetchOpenIdAsync(CancellationToken ct)
    {
        try
        {
            var body = await CallAsync(HttpMethod.Get, "/authen/v1/user_info", null, ct).ConfigureAwait(false);
            var id = OpenIdOf(body); // 只取这一条——不请求邮箱/姓名/头像（原则 26）
            // Saved only when the response actually contains an id.
            if (!string.IsNullOrEmpty(id)) { _openId = id; SaveApp(); }
        }
        catch (FeishuAuthException) { throw; }
        catch (Exception ex) { NoteStore.Log("feishu user_info failed " + ex.GetType().Name); }
    }

    // ---- 连接 ----
    private static void OpenBrowser(string url) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Builds the small HTML page shown in the browser tab after the callback arrives.
    /// </summary>
    private static string Page(string title, string line) =>
        "<html><head><meta charset=\"utf-8\"><title>天才猫</title></head>" +
        "<body style=\"font-family:sans-serif;text-align:center;margin-top:20vh\">" +
        $"<h2>{title}</h2><p>{line}</p></body></html>";

    /// <summary>
    /// Returns null on success and a user-facing message otherwise. Cancellation and errors are
    /// converted into messages rather than thrown.
    /// </summary>
    public async Task<string?> ConnectAsync(string appId, string secret, CancellationToken ct)
    {
        if (_connecting) return "正在授权中";
        appId = (appId ?? "").Trim(); secret = (secret ?? "").Trim();
        if (!FeishuApi.IsValidAppId(appId)) return "App ID 格式不对：应该是 cli_ 开头的一串";
        // A blank secret falls back to the stored one, which Disconnect keeps.
        if (secret.Length == 0)
        {
            // 留空时复用已存的 Secret（改回调地址等小修），没存过就提示填
            secret = CredentialStore.Read(SecretKey) ?? "";
        }
        if (secret.Length == 0) return "先填 App Secret";
        // Reset in the finally block, which also covers the early returns below.
        _connecting = true;
        var listener = new HttpListener();
        try
        {
            // The listener uses a fixed localhost port; if starting it fails, the user is told the
            // port is taken.
            listener.Prefixes.Add($"http://localhost:{53682}/");
            try { listener.Start(); }
            catch (Exception ex) { NoteStore.Log("feishu listener start failed " + ex.GetType().Name); return $"本机 {53682} 端口被占用了，关掉占用它的程序再试"; }
            // CheckCallback compares the callback against this value.
            var state = FeishuApi.NewState();
            try { OpenBrowser(FeishuApi.BuildAuthorizeUrl(appId, state)); }
            catch (Exception ex) { NoteStore.Log("feishu open browser failed " + ex.GetType().Name); return "打不开浏览器"; }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The overall wait for the browser is five minutes, and the caller's token can end it
            // earlier.
            cts.CancelAfter(TimeSpan.FromMinutes(5));
            string? code = null; string? err = null;
            while (true)
            {
                var getCtx = listener.GetContextAsync();
                // Races the pending request against a delay that ends only when cts is cancelled,
                // whether by timeout or by the caller.
                if (await Task.WhenAny(getCtx, Task.Delay(Timeout.Infinite, cts.Token)).ConfigureAwait(false) != getCtx)
                {
                    // 超时或被取消（关窗口 / 断开）：监听还挂在途里，单独 observe，别让它变未观察异常（原则 31）
                    getCtx.ContinueWith(x => { _ = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    // Checking the caller's own token tells a user cancellation apart from the
                    // five-minute timeout.
                    err = ct.IsCancellationRequested ? "已取消" : "等了 5 分钟没收到授权，已取消";
                    break;
                }
                var ctx = await getCtx.ConfigureAwait(false);
                // Requests to any other path get a 404 and the loop keeps listening.
                if (!string.Equals(ctx.Request.Url?.AbsolutePath, "/feishu/callback", StringComparison.Ordinal))
                {
                    ctx.Response.StatusCode = 404; ctx.Response.Close(); continue;
                }
                var (c, e) = FeishuApi.CheckCallback(ctx.Request.Url?.Query, state);
                var shown = c != null ? Page("已收到授权", "请回到天才猫看看结果，这个页面可以关掉。")
                                      : Page("授权没成功", "回到天才猫看看提示。");
                try
                {
                    // The result page is written with the wait token. Write errors are ignored,
                    // and the response is always closed.
                    var buf = Encoding.UTF8.GetBytes(shown);
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    ctx.Response.ContentLength64 = buf.Length;
                    await ctx.Response.OutputStream.WriteAsync(buf, cts.Token).ConfigureAwait(false);
                }
                catch { } finally { try { ctx.Response.Close(); } catch { } }
                // 真正的授权响应必带 state（CheckCallback 已校对）。无 state 的 code 或旧标签页
                // 的 state 错配垃圾请求：不退出 loop，继续监听（v5.2.1 教训：多次连接 / 旧标签页）。
                if (c != null || e == null || !e.StartsWith("state", StringComparison.Ordinal))
                {
                    code = c; err = e; break;
                }
            }
            // Cancelling ends the pending delay task before the listener stops.
            cts.Cancel();
            try { listener.Stop(); } catch { }
            if (code == null) return err ?? "没有拿到授权码";
            // The exchange uses the caller's token, so the five-minute limit no longer applies.
            var body = await PostTokenAsync(FeishuApi.AuthCodeBody(appId, secret, code), ct).ConfigureAwait(false);
            var tok = FeishuApi.ParseToken(body);
            if (!tok.Ok)
            {
                NoteStore.Log("feishu code exchange failed code=" + tok.Code);
                return FeishuApi.ExplainTokenError(tok);
            }
            if (tok.Refresh.Length == 0)
                return "飞书没有给 refresh_token：检查权限管理里开通了 offline_access，并且应用已经发布";
            // The secret is saved before the refresh token. If the second write fails, the secret
            // stays stored while the state is unchanged.
            if (!CredentialStore.Write(SecretKey, "feishu", secret)) return "App Secret 没能存进 Windows 凭据管理器";
            if (!CredentialStore.Write(RefreshKey, "feishu", tok.Refresh))
                return "refresh_token 没能存进 Windows 凭据管理器";
            _appId = appId; _openId = ""; // ← 换应用了：牵手人(open_id)失效(原则27)
            _access = tok.Access;
            // Same expiry rule as in GetAccessAsync.
            _accessExpUtc = DateTime.UtcNow.AddSeconds(Math.Max(60, (tok.ExpiresIn > 0 ? tok.ExpiresIn : 7200) - 120));
            // Cached tasks from the previous connection are dropped.
            _doneCache.Clear();
            SaveApp();
            SetState(FeishuState.Connected);
            // An auth failure here lands in the generic catch and returns a failure message, even
            // though the credentials were already stored.
            await FetchOpenIdAsync(ct).ConfigureAwait(false);
            NoteStore.Log("feishu connected scope=" + tok.Scope.Replace(' ', ','));
            return null;
        }
        catch (OperationCanceledException) { return "已取消"; }
        catch (Exception ex) { NoteStore.Log("feishu connect failed " + ex.GetType().Name); return "授权没成功（" + ex.GetType().Name + "）"; }
        finally { try { listener.Close(); } catch { } _connecting = false; }
    }

    // ---- 断连：映射文件改名备份，不删 ----
    public string Disconnect()
    {
        // Returns the backup file name, or "" when there was no map file or the rename failed;
        // failures do not stop the disconnect.
        var backup = "";
        try
        {
            if (File.Exists(MapFile))
            {
                var bak = MapFile + ".bak";
                // An existing .bak is never overwritten; a timestamped name is used instead.
                if (File.Exists(bak)) bak = MapFile + ".bak_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                File.Move(MapFile, bak); backup = Path.GetFileName(bak);
            }
        }
        catch (Exception ex) { NoteStore.Log("feishu map backup failed " + ex.GetType().Name); }
        // 清短期凭证：refresh 走凭据（DPAPI），内存 token 丢弃。AppId / AppSecret /
        // openId 留着。
        CredentialStore.Delete(RefreshKey);
        _access = null; _accessExpUtc = DateTime.MinValue;
        _doneCache.Clear();
        SetState(FeishuState.NotConnected);
        NoteStore.Log("feishu disconnected map->" + backup);
        return backup;
    }
}

/// <summary>
/// Adapter from the sync engine to NoteStore's tiles and items.
/// </summary>
internal sealed class LiveLocalTodoStore : ILocalTodoStore
{
    /// <summary>
    /// Assigned from outside; while null, Notify only logs.
    /// </summary>
    public static Action<string>? Toast;

    public IEnumerable<TileCustomItem> All() => NoteStore.TodoTiles()
        .SelectMany(t => t.Config.Items).Where(i => !i.IsEvent()).ToList();
    public TileCustomItem? Find(string id) => NoteStore.FindItem(id);

    public TileCustomItem Add(ExtTask r, string tag)
    {
        // Incoming tasks always land in the home tile, and Add throws when there is none.
        var home = NoteStore.HomeTile() ?? throw new InvalidOperationException("no home tile");
        var due = ExternalTodoSync.LocalDueOf(r);
        // The reminder is enabled only when a due time exists and the task is not all-day.
        var it = new TileCustomItem
        {
            Id = Guid.NewGuid().ToString("N"), Title = r.Title, CreatedAt = DateTime.UtcNow,
            Tag = tag, PriorityColor = "#3370FF", // v5.3.2：蓝
            ReminderTime = due, ReminderEnabled = due != null && !r.AllDay,
            IsCompleted = r.Completed,
            // 初始勾上时时刻要有：飞书标完成但没给时刻 → 现在（否则回写会落成 1970，原则 30）
            CompletedAt = r.Completed ? (r.CompletedAt ?? DateTime.Now) : null,
        };
        home.Config.Items.Add(it);
        // 飞书的描述写成本地备注
        if (!string.IsNullOrWhiteSpace(r.Description))
            try { NoteStore.WriteMarkdown(it, r.Description); } catch { }
        NoteStore.Persist(it);
        return it;
    }

    public void Save(TileCustomItem it) => NoteStore.Persist(it);
    /// <summary>
    /// Deletes from the first tile that contains the id and does nothing when no tile does.
    /// </summary>
    public void Delete(string id) =>
        NoteStore.TodoTiles().FirstOrDefault(t => t.Config.Items.Any(i => i.Id == id))
            ?.DeleteTodoItemById(id);

    // 把本地状态轮转备份到 10 个槽位
    public void Backup()
    {
        try
        {
            var state = Path.Combine(ConfigurationService.ConfigDir, "zenith_state.json");
            if (!File.Exists(state)) return;
            var dir = Path.Combine(ConfigurationService.ConfigDir, "_to_delete", "2.76", "sync_backups");
            Directory.CreateDirectory(dir);
            // The slot advances before the copy and wraps after 9, so slots run 1..9 then 0. The
            // counter starts at 0 for each instance, so slot 1 is overwritten first after a
            // restart.
            _backupSlot = (_backupSlot + 1) % 10;
            File.Copy(state, Path.Combine(dir, $"zenith_state.slot{_backupSlot}.json"), true);
            NoteStore.Log("ext sync backup slot" + _backupSlot);
        }
        catch (Exception ex) { NoteStore.Log("ext sync backup failed " + ex.GetType().Name); }
    }
    private int _backupSlot;

    public void Notify(string text)
    {
        // The log keeps only the first 12 characters followed by an ellipsis; the full text goes
        // to the toast.
        NoteStore.Log("ext notify " + (text.Length > 12 ? text[..12] + "…" : text));
        try { Toast?.Invoke(text); } catch { }
    }
}
