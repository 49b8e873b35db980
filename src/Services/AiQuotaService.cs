using System.Net.Http.Headers;
using System.Text.Json;
using VelteRix.Prototype.Services.Mail;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services;

/// <summary>
/// AI 订阅额度：每 15 分钟（或有人要时）读一遍各家，结果放进 Items，变了发 Changed（后台线程上发）。
///   Claude：先用本机 Claude Code 的登录（~/.claude/.credentials.json 里的 OAuth 令牌）读 api.anthropic.com 的用量；
///           没有就用天才猫里登录过的 claude.ai（ClaudeWeb，同源调 /api/organizations/&lt;uuid&gt;/usage）；都没有 = 要登录。
///   ChatGPT：读 Codex 在本机会话记录（~/.codex/sessions/**/rollout-*.jsonl）里最近一次的 rate_limits，不联网。
///   DeepSeek：没有订阅额度，用凭据里存的 API Key 读 api.deepseek.com/user/balance 的余额。
/// 没开、没装、没填 Key 的那一家不出现在 Items 里；读了但失败的以 Ok=false 出现，Status 说原因。
/// </summary>
internal static class AiQuotaService
{
    public static readonly Color ClaudeColor = Color.FromArgb(217, 119, 87);
    public static readonly Color ChatGptColor = Color.FromArgb(16, 163, 127);
    public static readonly Color DeepSeekColor = Color.FromArgb(77, 107, 254);

    internal const string DeepSeekKey = "PrireNor.AiQuota.DeepSeek";
    private const string ClaudeUsageUrl = "https://claude.ai/settings/usage";
    private const string ChatGptUsageUrl = "https://chatgpt.com/codex/settings/usage";
    private const string DeepSeekUsageUrl = "https://platform.deepseek.com/usage";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly object _lk = new();
    private static readonly object _logLk = new();
    private static IReadOnlyList<AiQuota> _items = Array.Empty<AiQuota>();
    private static System.Threading.Timer? _timer;
    private static bool _running, _again;

    public static event Action? Changed;

    /// <summary>
    /// 两家用量接口的地址都经这里：默认原样访问真实主机；设了环境变量 ZENITH_AI_USAGE_URL（如 http://127.0.0.1:8767）
    /// 就改投到那里的本地替身（stubs/AiUsageStandIn），真实主机名成为路径首段：…/api.anthropic.com/api/oauth/usage
    /// </summary>
    private static string Api(string url) =>
        Environment.GetEnvironmentVariable("ZENITH_AI_USAGE_URL") is { Length: > 0 } local
            ? local.TrimEnd('/') + url.Substring(url.IndexOf("://", StringComparison.Ordinal) + 2) : url;

    public static IReadOnlyList<AiQuota> Items { get { lock (_lk) return _items; } }

    /// <summary>Claude 这一项只能靠登录：本机没有 Claude Code 的登录，claude.ai 也没登录（或登录过期）。</summary>
    public static bool ClaudeNeedsLogin { get; private set; }

    /// <summary>开始定时刷新：马上读一次，之后每 15 分钟一次。</summary>
    public static void Start()
    {
        if (_timer != null) return;
        _timer = new System.Threading.Timer(_ => RefreshNow(), null, TimeSpan.Zero, TimeSpan.FromMinutes(15));
        Log("start");
    }

    /// <summary>后台读一遍；正在读时只记下"读完再来一遍"，不会并行读两遍。</summary>
    public static void RefreshNow()
    {
        lock (_lk)
        {
            if (_running) { _again = true; return; }
            _running = true;
        }
        _ = Task.Run(() =>
        {
            while (true)
            {
                try { Refresh(); }
                catch (Exception e) { Log("refresh fail " + e.GetType().Name); }
                lock (_lk)
                {
                    if (!_again) { _running = false; return; }
                    _again = false;
                }
            }
        });
    }

    private static void Refresh()
    {
        var list = new List<AiQuota>();
        var needsLogin = false;
        if (AiQuotaSettings.Enabled)
        {
            if (AiQuotaSettings.Claude) { var (q, login) = ReadClaude(); needsLogin = login; list.Add(q); }
            if (AiQuotaSettings.ChatGpt && ReadChatGpt() is { } g) list.Add(g);
            if (AiQuotaSettings.DeepSeek && ReadDeepSeek() is { } d) list.Add(d);
        }
        lock (_lk) _items = list;
        ClaudeNeedsLogin = needsLogin;
        Log("refresh " + string.Join(" ", list.Select(q => q.Id + "=" + (q.Ok ? "ok" : "fail"))) + (needsLogin ? " claude-login" : ""));
        try { Changed?.Invoke(); } catch (Exception e) { Log("changed handler fail " + e.GetType().Name); }
    }

    // ---------------- Claude ----------------

    private static (AiQuota Q, bool NeedsLogin) ReadClaude()
    {
        string? why = null;
        var token = ClaudeCodeToken();
        if (token != null)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Api("https://api.anthropic.com/api/oauth/usage"));
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
                using var resp = Http.SendAsync(req).GetAwaiter().GetResult();
                var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (resp.IsSuccessStatusCode) return (ClaudeOf(body), false);
                why = "接口返回 " + (int)resp.StatusCode;
            }
            catch (Exception e) { why = "连不上 Anthropic（" + e.GetType().Name + "）"; }
            Log("claude oauth fail " + why);
        }
        if (ClaudeWeb.HasLogin)
        {
            var (ok, json, reason) = ClaudeWeb.FetchUsage();
            if (ok) return (ClaudeOf(json), false);
            why = reason;
        }
        // 两条路都走不通：有 Claude Code 令牌只是读失败，不算没登录
        var needsLogin = token == null && (!ClaudeWeb.HasLogin || ClaudeWeb.Expired);
        return (Fail("claude", "Claude", ClaudeColor, needsLogin ? "没有登录 · 点这里登录 Claude" : why ?? "读取失败", ClaudeUsageUrl), needsLogin);
    }

    /// <summary>Claude Code 在本机记下的 OAuth 访问令牌；没有或已过期返回 null（刷新交给 Claude Code 自己）。</summary>
    private static string? ClaudeCodeToken()
    {
        try
        {
            var dir = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            if (string.IsNullOrWhiteSpace(dir)) dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
            var p = Path.Combine(dir, ".credentials.json");
            if (!File.Exists(p)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            if (!doc.RootElement.TryGetProperty("claudeAiOauth", out var o) || o.ValueKind != JsonValueKind.Object) return null;
            var tok = o.TryGetProperty("accessToken", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            if (o.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.Number
                && DateTimeOffset.FromUnixTimeMilliseconds(e.GetInt64()) <= DateTimeOffset.UtcNow) return null;
            return string.IsNullOrEmpty(tok) ? null : tok;
        }
        catch (Exception ex) { Log("claude credentials unreadable " + ex.GetType().Name); return null; }
    }

    /// <summary>用量 JSON：five_hour / seven_day 里的 utilization 是"已用 %"，这里换成"剩余 %"。</summary>
    internal static AiQuota ClaudeOf(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var (s, sr) = Window(doc.RootElement, "five_hour");
        var (w, wr) = Window(doc.RootElement, "seven_day");
        var ok = s != null || w != null;
        return new AiQuota("claude", "Claude", ClaudeColor, s, sr, w, wr, null, ok ? "" : "没有读到用量", ok, DateTime.Now, ClaudeUsageUrl);

        static (double? Left, DateTime? Resets) Window(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var o) || o.ValueKind != JsonValueKind.Object) return (null, null);
            double? left = o.TryGetProperty("utilization", out var u) && u.ValueKind == JsonValueKind.Number ? Math.Max(0, 100 - u.GetDouble()) : null;
            DateTime? at = o.TryGetProperty("resets_at", out var r) && r.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(r.GetString(), out var d) ? d.LocalDateTime : null;
            return (left, at);
        }
    }

    // ---------------- ChatGPT（Codex 本机记录）----------------

    private static AiQuota? ReadChatGpt()
    {
        var home = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (string.IsNullOrWhiteSpace(home)) home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
        var sessions = Path.Combine(home, "sessions");
        // 没用过 Codex：这一项不出现
        if (!Directory.Exists(sessions)) return null;
        try
        {
            // 按修改时间从新到旧，最多翻 10 个会话文件，取最新的一条 rate_limits
            foreach (var f in new DirectoryInfo(sessions).GetFiles("rollout-*.jsonl", SearchOption.AllDirectories)
                         .OrderByDescending(x => x.LastWriteTimeUtc).Take(10))
            {
                string[] lines;
                using (var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs)) lines = sr.ReadToEnd().Split('\n');
                for (int i = lines.Length - 1; i >= 0; i--)
                    if (lines[i].Contains("\"rate_limits\"") && CodexOf(lines[i], f.LastWriteTime) is { } q) return q;
            }
        }
        catch (Exception e) { Log("codex read fail " + e.GetType().Name); }
        return Fail("chatgpt", "ChatGPT", ChatGptColor, "Codex 还没有记下额度：用 Codex 跑一次再看", ChatGptUsageUrl);
    }

    /// <summary>
    /// 一行 token_count 事件：payload.rate_limits.primary（5 小时窗口）/ secondary（一周），used_percent 是已用 %；
    /// 重置时间是 resets_at（Unix 秒）或 resets_in_seconds（从这一行的 timestamp 起算）。
    /// </summary>
    internal static AiQuota? CodexOf(string line, DateTime fileTime)
    {
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;
        if (!root.TryGetProperty("payload", out var p) || p.ValueKind != JsonValueKind.Object
            || !p.TryGetProperty("rate_limits", out var rl) || rl.ValueKind != JsonValueKind.Object) return null;
        var at = root.TryGetProperty("timestamp", out var ts) && ts.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(ts.GetString(), out var t0)
            ? t0.LocalDateTime : fileTime;
        var (s, sr) = Limit(rl, "primary", at);
        var (w, wr) = Limit(rl, "secondary", at);
        if (s == null && w == null) return null;
        // 重置时间已经过了，记下的百分比就不作数了：当作回满
        if (sr is { } a && a <= DateTime.Now) { s = 100; sr = null; }
        if (wr is { } b && b <= DateTime.Now) { w = 100; wr = null; }
        return new AiQuota("chatgpt", "ChatGPT", ChatGptColor, s, sr, w, wr, null, "", true, DateTime.Now, ChatGptUsageUrl);

        static (double? Left, DateTime? Resets) Limit(JsonElement rl, string name, DateTime at)
        {
            if (!rl.TryGetProperty(name, out var o) || o.ValueKind != JsonValueKind.Object
                || !o.TryGetProperty("used_percent", out var u) || u.ValueKind != JsonValueKind.Number) return (null, null);
            DateTime? resets = null;
            if (o.TryGetProperty("resets_at", out var ra) && ra.ValueKind == JsonValueKind.Number)
                resets = DateTimeOffset.FromUnixTimeSeconds(ra.GetInt64()).LocalDateTime;
            else if (o.TryGetProperty("resets_in_seconds", out var ri) && ri.ValueKind == JsonValueKind.Number)
                resets = at.AddSeconds(ri.GetDouble());
            return (Math.Max(0, 100 - u.GetDouble()), resets);
        }
    }

    // ---------------- DeepSeek ----------------

    private static AiQuota? ReadDeepSeek()
    {
        var key = CredentialStore.Read(DeepSeekKey);
        // 没填 Key：这一项不出现
        if (string.IsNullOrEmpty(key)) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Api("https://api.deepseek.com/user/balance"));
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var resp = Http.SendAsync(req).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if ((int)resp.StatusCode == 401) return Fail("deepseek", "DeepSeek", DeepSeekColor, "API Key 不对", DeepSeekUsageUrl);
            if (!resp.IsSuccessStatusCode) return Fail("deepseek", "DeepSeek", DeepSeekColor, "接口返回 " + (int)resp.StatusCode, DeepSeekUsageUrl);
            return DeepSeekOf(body);
        }
        catch (Exception e) { return Fail("deepseek", "DeepSeek", DeepSeekColor, "连不上 DeepSeek（" + e.GetType().Name + "）", DeepSeekUsageUrl); }
    }

    /// <summary>{"is_available":true,"balance_infos":[{"currency":"CNY","total_balance":"18.40",…}]} → "¥18.40"。</summary>
    internal static AiQuota DeepSeekOf(string json)
    {
        using var doc = JsonDocument.Parse(json);
        string? balance = null;
        if (doc.RootElement.TryGetProperty("balance_infos", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var b in arr.EnumerateArray())
            {
                var cur = b.TryGetProperty("currency", out var c) ? c.GetString() : null;
                var total = b.TryGetProperty("total_balance", out var t) ? (t.ValueKind == JsonValueKind.String ? t.GetString() : t.GetRawText()) : null;
                if (string.IsNullOrEmpty(total)) continue;
                balance = (cur == "CNY" ? "¥" : cur == "USD" ? "$" : cur + " ") + total;
                if (cur == "CNY") break;
            }
        return balance == null
            ? Fail("deepseek", "DeepSeek", DeepSeekColor, "没有读到余额", DeepSeekUsageUrl)
            : new AiQuota("deepseek", "DeepSeek", DeepSeekColor, null, null, null, null, balance, "API 余额", true, DateTime.Now, DeepSeekUsageUrl);
    }

    private static AiQuota Fail(string id, string name, Color color, string why, string url)
        => new(id, name, color, null, null, null, null, null, why, false, DateTime.Now, url);

    /// <summary>写 Config Dir / ai_quota.log（不写令牌和 Key）。</summary>
    public static void Log(string s)
    {
        try
        {
            lock (_logLk)
            {
                Directory.CreateDirectory(ConfigurationService.ConfigDir);
                var p = Path.Combine(ConfigurationService.ConfigDir, "ai_quota.log");
                if (File.Exists(p) && new FileInfo(p).Length > 256 * 1024) File.Delete(p);
                File.AppendAllText(p, DateTime.Now.ToString("MM-dd HH:mm:ss ") + s + Environment.NewLine);
            }
        }
        catch { }
    }
}
