/*
 * Converts Feishu task and OAuth traffic between objects and strings, without doing any I/O.
 * Builders produce list URLs, create and patch bodies, the authorize URL and token request bodies.
 * Parsers read task lists, single tasks, user info, callback queries and token replies into
 * ExtTask values, tuples or the Token record. Timestamps travel as millisecond strings. All-day
 * dates are pinned to UTC midnight when sent and read back from the UTC date, so the day survives
 * any local offset. Every JSON read goes through Str, so a field may arrive as a string, a number
 * or a boolean.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>
/// 飞书开放平台的纯请求 / 响应助手：拼 URL 和请求体、解析响应、判断错误码。不发请求、不碰磁盘，
/// 全部在 SelfTest 里能直接验。发请求的是 FeishuProvider。
/// 任务用 Task v2（/task/v2/tasks），授权用 OAuth v2（accounts.feishu.cn 授权页 + /authen/v2/oauth/token）。
/// </summary>
internal static class FeishuApi
{
    /// <summary>本机一次性监听口（FeishuProvider 在 53682 上听）；开发者后台「重定向 URL」要填同一个。</summary>
    internal const string RedirectUri = "http://localhost:53682/feishu/callback";
    private const string AuthorizeBase = "https://accounts.feishu.cn/open-apis/authen/v1/authorize";
    /// <summary>读写任务 + offline_access（没有它拿不到 refresh_token）。</summary>
    internal const string Scopes = "task:task:read task:task:write offline_access";
    /// <summary>完成时间在这个窗口里的已完成任务随列表一起拉回来。</summary>
    internal static readonly TimeSpan RecentDone = TimeSpan.FromDays(7);

    /// <summary>
    /// Accepts the literal prefix cli_ followed by 8 to 32 ASCII letters or digits. The anchors
    /// reject any leading or trailing text.
    /// </summary>
    private static readonly Regex AppIdRe = new(@"^cli_[A-Za-z0-9]{8,32}$", RegexOptions.Compiled);

    /// <summary>令牌接口的结果。Error 是 OAuth 标准的 error 字段（invalid_grant 之类）。</summary>
    internal sealed record Token(bool Ok, int Code, string Error, string Access, string Refresh, int ExpiresIn, string Scope);

    // ---------------- JSON ----------------

    /// <summary>对象里某个字段的文字：字符串原样，数字 / 布尔取原文；没有或是 null 返回 null。</summary>
    public static string? Str(JsonElement e, string name)
    {
        // Non-objects and absent fields both yield null, so callers can look up fields on any
        // reply shape without checking kinds first.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        // GetRawText keeps numbers and booleans as written: 12 gives "12" and true gives "true".
        // This lets Ms parse timestamps sent either as strings or as numbers, and lets has_more be
        // compared with "true".
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => v.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// A missing, null or non-numeric field becomes 0, which the parsers read as not set: no due
    /// date, or not completed.
    /// </summary>
    private static long Ms(JsonElement e, string name) => long.TryParse(Str(e, name), out var v) ? v : 0;

    /// <summary>
    /// Unspecified times are treated as local before conversion. UTC and local values convert
    /// according to their own kind.
    /// </summary>
    private static string MsOf(DateTime t) => new DateTimeOffset(t.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(t, DateTimeKind.Local) : t).ToUnixTimeMilliseconds().ToString();

    /// <summary>
    /// 一个任务对象 → ExtTask。全天任务的 timestamp 是那一天 UTC 的 0 点，取成当天的日期；
    /// 有时刻的换成本地时间。completed_at 为 "0" 或没有 = 未完成。
    /// </summary>
    private static ExtTask TaskOf(JsonElement t)
    {
        // A missing guid or summary becomes an empty string, and an empty description becomes
        // null.
        var r = new ExtTask
        {
            Id = Str(t, "guid") ?? "",
            Title = Str(t, "summary") ?? "",
            Description = Str(t, "description") is { Length: > 0 } d ? d : null,
            UpdatedAtMs = Ms(t, "updated_at"),
        };
        // A due object counts only when its timestamp parses above 0. Otherwise Due stays unset
        // and AllDay keeps its default.
        if (t.TryGetProperty("due", out var due) && due.ValueKind == JsonValueKind.Object && Ms(due, "timestamp") is > 0 and var ts)
        {
            r.AllDay = Str(due, "is_all_day") == "true";
            var at = DateTimeOffset.FromUnixTimeMilliseconds(ts);
            // Example: an all-day timestamp for midnight UTC of some day gives that same date in
            // any time zone. LocalDateTime would move it to the previous evening west of UTC.
            // Timed dues, by contrast, are converted to the local clock.
            r.Due = r.AllDay ? DateTime.SpecifyKind(at.UtcDateTime.Date, DateTimeKind.Local) : at.LocalDateTime;
        }
        // A completed_at of "0", or a missing or unparsable one, means not completed, and
        // CompletedAt is then null.
        var done = Ms(t, "completed_at");
        r.Completed = done > 0;
        r.CompletedAt = done > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(done).LocalDateTime : null;
        return r;
    }

    /// <summary>列表接口：data.items / data.has_more / data.page_token。</summary>
    public static (List<ExtTask> Items, bool HasMore, string? PageToken) ParseTaskList(string body)
    {
        // Malformed JSON throws from Parse. A missing or non-object data field yields an empty
        // page with no continuation.
        using var doc = JsonDocument.Parse(body);
        var items = new List<ExtTask>();
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return (items, false, null);
        if (data.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var t in arr.EnumerateArray())
                if (t.ValueKind == JsonValueKind.Object) items.Add(TaskOf(t));
        // An empty page_token is normalized to null, the same as a missing one.
        var token = Str(data, "page_token");
        return (items, Str(data, "has_more") == "true", string.IsNullOrEmpty(token) ? null : token);
    }

    /// <summary>单个任务的响应（查询 / 创建 / 更新都是 data.task）；没有任务返回 null。</summary>
    public static ExtTask? ParseOneTask(string body)
    {
        using var doc = JsonDocument.Parse(body);
        // Create, get and update replies all wrap the task in data.task. Any other well-formed
        // shape, including an empty data object, returns null.
        return doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
               && data.TryGetProperty("task", out var t) && t.ValueKind == JsonValueKind.Object
            ? TaskOf(t) : null;
    }

    /// <summary>/authen/v1/user_info 里的 open_id。</summary>
    public static string? OpenIdOf(string body)
    {
        using var doc = JsonDocument.Parse(body);
        // Only the presence of data is checked here. Str then returns null if data is not an
        // object or has no open_id.
        return doc.RootElement.TryGetProperty("data", out var data) ? Str(data, "open_id") : null;
    }

    /// <summary>已完成，且完成时间在最近窗口内（没有完成时间的不算）。</summary>
    public static bool IsRecentlyDone(ExtTask t, DateTime now)
        => t.Completed && t.CompletedAt is { } at && now - at <= RecentDone;

    // ---------------- 任务请求 ----------------

    /// <summary>"我负责的"任务列表，completed 选未完成 / 已完成，一页 100 条。</summary>
    public static string BuildListUrl(bool completed, string? pageToken)
        => "/task/v2/tasks?type=my_tasks&completed=" + (completed ? "true" : "false") + "&page_size=100&user_id_type=open_id"
           + (string.IsNullOrEmpty(pageToken) ? "" : "&page_token=" + Uri.EscapeDataString(pageToken));

    /// <summary>
    /// This is the inverse of the due parsing in TaskOf. All-day dues send the calendar date as UTC
    /// midnight; timed dues send the instant through MsOf. Both branches dereference Due, so
    /// callers use this only when Due is set.
    /// </summary>
    private static JsonObject DueOf(ExtTask t) => new()
    {
        ["timestamp"] = t.AllDay ? new DateTimeOffset(DateTime.SpecifyKind(t.Due!.Value.Date, DateTimeKind.Unspecified), TimeSpan.Zero).ToUnixTimeMilliseconds().ToString() : MsOf(t.Due!.Value),
        ["is_all_day"] = t.AllDay,
    };

    /// <summary>
    /// 新建：标题、截止时间、负责人是自己（openId 为空就不写，飞书会把任务只挂在创建者名下）。
    /// clientToken 让同一次创建的重试不会建出两条。
    /// </summary>
    public static string BuildCreateBody(ExtTask t, string openId, string clientToken)
    {
        var o = new JsonObject { ["summary"] = t.Title };
        // An unset Due leaves the due key out entirely, rather than sending it empty.
        if (t.Due != null) o["due"] = DueOf(t);
        if (!string.IsNullOrEmpty(openId))
            o["members"] = new JsonArray(new JsonObject { ["id"] = openId, ["type"] = "user", ["role"] = "assignee" });
        // The token is passed through unchanged, so only a retry that reuses the first attempt's
        // value counts as the same creation.
        o["client_token"] = clientToken;
        return o.ToJsonString();
    }

    /// <summary>
    /// 更新：只带要改的字段，并在 update_fields 里列出来。截止时间为空 = 清掉；
    /// 取消完成写 completed_at = "0"，完成写完成时刻（没有就用现在）。
    /// </summary>
    public static string BuildPatchBody(ExtTask t, ExtField fields)
    {
        // task carries the values and list names the same fields, in the order Title, Due,
        // Completed. With ExtField.None, both come out empty.
        var task = new JsonObject();
        var list = new JsonArray();
        if (fields.HasFlag(ExtField.Title)) { task["summary"] = t.Title; list.Add("summary"); }
        // With the Due flag set and no due date, "due" is listed but no value is written; that is
        // how a clear is expressed. SelfTest checks this shape with pb2.
        if (fields.HasFlag(ExtField.Due)) { if (t.Due != null) task["due"] = DueOf(t); list.Add("due"); }
        if (fields.HasFlag(ExtField.Completed))
        {
            // Completed with a known time sends that instant in milliseconds. Completed without
            // one sends the current moment. Not completed sends "0".
            task["completed_at"] = t.Completed ? MsOf(t.CompletedAt ?? DateTime.Now) : "0";
            list.Add("completed_at");
        }
        return new JsonObject { ["task"] = task, ["update_fields"] = list }.ToJsonString();
    }

    // ---------------- 授权 ----------------

    public static bool IsValidAppId(string appId) => AppIdRe.IsMatch(appId ?? "");

    /// <summary>防 CSRF 的一次性 state：32 位十六进制随机串。</summary>
    public static string NewState()
    {
        // 16 bytes from the cryptographic generator become 32 lowercase hex characters once
        // BitConverter's dash separators are removed.
        var b = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Every parameter is escaped, so the space-separated scopes and the redirect address each
    /// travel as a single value. The redirect is the same RedirectUri constant that AuthCodeBody
    /// sends.
    /// </summary>
    public static string BuildAuthorizeUrl(string appId, string state)
        => AuthorizeBase + "?client_id=" + Uri.EscapeDataString(appId)
           + "&response_type=code&redirect_uri=" + Uri.EscapeDataString(RedirectUri)
           + "&scope=" + Uri.EscapeDataString(Scopes)
           + "&state=" + Uri.EscapeDataString(state);

    public static string AuthCodeBody(string appId, string secret, string code) => new JsonObject
    {
        ["grant_type"] = "authorization_code",
        ["client_id"] = appId,
        ["client_secret"] = secret,
        ["code"] = code,
        ["redirect_uri"] = RedirectUri,
    }.ToJsonString();

    /// <summary>
    /// Unlike AuthCodeBody, the refresh body carries no redirect_uri.
    /// </summary>
    public static string RefreshBody(string appId, string secret, string refresh) => new JsonObject
    {
        ["grant_type"] = "refresh_token",
        ["client_id"] = appId,
        ["client_secret"] = secret,
        ["refresh_token"] = refresh,
    }.ToJsonString();

    /// <summary>
    /// 授权回跳的查询串 → (code, 错误)。先对 state：没有或对不上时错误以 "state" 开头（旧标签页 / 伪造，调用方继续等）；
    /// 再看用户是否拒绝；都没有时两个都是 null。
    /// </summary>
    public static (string? Code, string? Error) CheckCallback(string? query, string state)
    {
        // Keys are compared ordinally, so they are case-sensitive and STATE does not match state.
        // A repeated key keeps its last value.
        var q = new Dictionary<string, string>(StringComparer.Ordinal);
        // A leading ? is optional, and empty segments from doubled & are skipped. A null query is
        // treated as empty, so it fails the state check.
        foreach (var part in (query ?? "").TrimStart('?').Split('&'))
        {
            if (part.Length == 0) continue;
            var i = part.IndexOf('=');
            // Plus signs become spaces before percent-decoding, as in form encoding. A part
            // without = becomes a key with an empty value.
            var k = Uri.UnescapeDataString((i < 0 ? part : part[..i]).Replace('+', ' '));
            q[k] = i < 0 ? "" : Uri.UnescapeDataString(part[(i + 1)..].Replace('+', ' '));
        }
        // State is checked before error and code. A denial or a code that arrives with a missing
        // or different state is therefore reported only as a state error.
        if (!q.TryGetValue("state", out var s) || s.Length == 0) return (null, "state 缺失：不是这次授权的回跳");
        if (!string.Equals(s, state, StringComparison.Ordinal)) return (null, "state 对不上：可能是之前打开的授权页");
        if (q.TryGetValue("error", out var err) && err.Length > 0)
            return (null, err == "access_denied" ? "你在飞书里点了拒绝，没有授权" : "飞书没有给授权（" + err + "）");
        // Example: "?code=abc&state=st1" checked against st1 gives (abc, null). "?state=st1" gives
        // (null, null), meaning neither a code nor an error.
        return q.TryGetValue("code", out var code) && code.Length > 0 ? (code, null) : (null, null);
    }

    /// <summary>令牌接口的响应：成功是顶层 access_token…；失败是 code + error + error_description。</summary>
    public static Token ParseToken(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var r = doc.RootElement;
            // A missing or non-numeric code reads as 0. Ok also requires a non-empty access_token,
            // so a code-0 reply without a token still fails.
            var code = int.TryParse(Str(r, "code"), out var c) ? c : 0;
            var access = Str(r, "access_token") ?? "";
            // Absent strings become empty and an absent expires_in becomes 0, so no field of Token
            // is null.
            return new Token(code == 0 && access.Length > 0, code, Str(r, "error") ?? "", access,
                Str(r, "refresh_token") ?? "", int.TryParse(Str(r, "expires_in"), out var e) ? e : 0, Str(r, "scope") ?? "");
        }
        catch (JsonException) { return new Token(false, -1, "bad_response", "", "", 0, ""); }
    }

    /// <summary>
    /// 刷新失败时是不是只能重新授权：refresh_token 无效 / 过期 / 被撤销 / 已用过，
    /// 应用凭证不对，或用户没有应用的使用权限。服务端错误、网络问题不算。
    /// </summary>
    public static bool NeedsReauth(Token tok)
        => !tok.Ok && (tok.Error is "invalid_grant" or "invalid_client" or "unauthorized_client"
                       || tok.Code is 20002 or 20010 or 20026 or 20037 or 20048 or 20064 or 20073);

    /// <summary>授权码换令牌失败时给用户的一句话。</summary>
    public static string ExplainTokenError(Token tok) => tok.Code switch
    {
        20002 or 20048 => "App ID 或 App Secret 不对：到飞书开发者后台「凭证与基础信息」里再复制一次",
        20010 => "你没有这个应用的使用权限：应用要先发布，并把你加进可用范围",
        20003 or 20004 or 20024 or 20065 => "授权码失效了，再授权一次",
        20071 => "重定向 URL 不对：在开发者后台「安全设置」里加上 " + RedirectUri,
        _ when tok.Error == "invalid_client" => "App ID 或 App Secret 不对：到飞书开发者后台「凭证与基础信息」里再复制一次",
        -1 => "飞书的回复看不懂，稍后再试",
        _ => "授权没成功（飞书错误码 " + tok.Code + (tok.Error.Length > 0 ? " " + tok.Error : "") + "）",
    };

    /// <summary>日志里只留标题的前 6 个字。</summary>
    public static string Short(string s)
    {
        s ??= "";
        // Null is treated as empty. Example: 一二三四五六七八 becomes 一二三四五六 followed by an ellipsis.
        return s.Length <= 6 ? s : s[..6] + "…";
    }

    // ---------------- 自检 ----------------

    /// <summary>只用假数据，不联网。</summary>
    internal static string SelfTest()
    {
        // pass and total are shared with p. Only failures get their detail appended, so a passing
        // run prints just the labels and the RESULT line.
        var sb = new StringBuilder(); int pass = 0, total = 0;
        void p(string label, bool ok, string detail = "")
        { total++; if (ok) pass++; sb.Append(ok ? "PASS " : "FAIL ").Append(label); if (!ok && detail.Length > 0) sb.Append(" → ").Append(detail); sb.AppendLine(); }
        // Any exception ends the run early and adds one FAIL line, so the checks after it are
        // missing from total.
        try
        {
            // Fixed dates keep the expected milliseconds reproducible. due is local, so it
            // exercises the timed conversion; dayMs is UTC midnight, for the all-day case.
            var due = new DateTime(2026, 5, 20, 15, 30, 0, DateTimeKind.Local);
            var dueMs = new DateTimeOffset(due).ToUnixTimeMilliseconds();
            var dayMs = new DateTimeOffset(2026, 5, 21, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
            // The completion is one day old at run time, inside the seven-day window, so g2 counts
            // as recently done.
            var doneMs = DateTimeOffset.Now.AddDays(-1).ToUnixTimeMilliseconds();
            // g1 is timed and open. g2 is all-day, done and has a description. g3 has only guid
            // and summary. has_more and page_token set up the paging check.
            var list = "{\"code\":0,\"msg\":\"success\",\"data\":{\"has_more\":true,\"page_token\":\"pt-2\",\"items\":["
                + "{\"guid\":\"g1\",\"summary\":\"写周报\",\"due\":{\"timestamp\":\"" + dueMs + "\",\"is_all_day\":false},\"completed_at\":\"0\",\"updated_at\":\"1700000000123\"},"
                + "{\"guid\":\"g2\",\"summary\":\"全天的\",\"description\":\"备注\",\"due\":{\"timestamp\":\"" + dayMs + "\",\"is_all_day\":true},\"completed_at\":\"" + doneMs + "\",\"updated_at\":\"5\"},"
                + "{\"guid\":\"g3\",\"summary\":\"没截止\"}]}}";
            var l = ParseTaskList(list);
            p("列表：3 条、有下一页、page_token", l.Items.Count == 3 && l.HasMore && l.PageToken == "pt-2");
            var g1 = l.Items[0];
            p("有时刻的截止 → 本地时间", g1.Due == due && !g1.AllDay && !g1.Completed && g1.UpdatedAtMs == 1700000000123, g1.Due + "");
            var g2 = l.Items[1];
            // DateTime equality compares ticks only, so the Local kind that TaskOf sets does not
            // affect the comparison with the unspecified expected date.
            p("全天截止 → 那一天（不带时刻）", g2.AllDay && g2.Due == new DateTime(2026, 5, 21), g2.Due + "");
            p("completed_at ≠ 0 → 已完成 + 完成时间", g2.Completed && g2.CompletedAt != null && g2.Description == "备注");
            p("没有 due / completed_at → 无截止、未完成", l.Items[2] is { Due: null, Completed: false, Description: null });
            p("最后一页：has_more=false、page_token 空", ParseTaskList("{\"code\":0,\"data\":{\"has_more\":false,\"page_token\":\"\",\"items\":[]}}") is { HasMore: false, PageToken: null, Items.Count: 0 });
            p("单个任务 data.task", ParseOneTask("{\"code\":0,\"data\":{\"task\":{\"guid\":\"x9\",\"summary\":\"一\"}}}") is { Id: "x9", Title: "一" });
            p("单个任务：没有 task → null", ParseOneTask("{\"code\":0,\"data\":{}}") == null);
            // Eight days lies outside the seven-day window and g1 is not completed, so both must
            // be rejected.
            p("最近完成：1 天前算、8 天前不算、没完成不算",
                IsRecentlyDone(g2, DateTime.Now) && !IsRecentlyDone(new ExtTask { Completed = true, CompletedAt = DateTime.Now.AddDays(-8) }, DateTime.Now) && !IsRecentlyDone(g1, DateTime.Now));
            p("Str：字符串、数字、布尔、null、缺失", JsonDocument.Parse("{\"a\":\"x\",\"b\":12,\"c\":true,\"d\":null}").RootElement is var je
                && Str(je, "a") == "x" && Str(je, "b") == "12" && Str(je, "c") == "true" && Str(je, "d") == null && Str(je, "e") == null);
            p("open_id", OpenIdOf("{\"code\":0,\"data\":{\"open_id\":\"ou_1\",\"name\":\"不取\"}}") == "ou_1");

            p("列表 URL：我负责的、未完成、第一页", BuildListUrl(false, null) == "/task/v2/tasks?type=my_tasks&completed=false&page_size=100&user_id_type=open_id");
            // The plus sign in "a+b" must arrive as %2B; left unescaped, form-style parsing would
            // read it as a space.
            p("列表 URL：已完成 + 翻页 token 转义", BuildListUrl(true, "a+b") .EndsWith("&page_token=a%2Bb", StringComparison.Ordinal) && BuildListUrl(true, "a+b").Contains("completed=true"));

            var cb = JsonNode.Parse(BuildCreateBody(new ExtTask { Title = "买菜", Due = due }, "ou_1", "ct1"))!;
            p("新建：标题、截止毫秒、负责人、client_token", (string?)cb["summary"] == "买菜" && (string?)cb["due"]!["timestamp"] == dueMs.ToString()
                && (bool?)cb["due"]!["is_all_day"] == false && (string?)cb["members"]![0]!["id"] == "ou_1" && (string?)cb["members"]![0]!["role"] == "assignee" && (string?)cb["client_token"] == "ct1");
            var cb2 = JsonNode.Parse(BuildCreateBody(new ExtTask { Title = "无" }, "", "ct2"))!;
            p("新建：没有截止、没有 open_id 就不写", cb2["due"] == null && cb2["members"] == null);

            // With the Title and Completed flags and Completed false, update_fields must be
            // exactly summary then completed_at, and no due key may appear.
            var pb = JsonNode.Parse(BuildPatchBody(new ExtTask { Id = "g1", Title = "改名", Completed = false }, ExtField.Title | ExtField.Completed))!;
            p("更新：只列要改的字段；取消完成 = \"0\"", pb["update_fields"]!.AsArray().Select(x => (string?)x).SequenceEqual(["summary", "completed_at"])
                && (string?)pb["task"]!["completed_at"] == "0" && (string?)pb["task"]!["summary"] == "改名" && pb["task"]!["due"] == null);
            var at = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Local);
            var pb2 = JsonNode.Parse(BuildPatchBody(new ExtTask { Completed = true, CompletedAt = at }, ExtField.Completed | ExtField.Due))!;
            p("更新：完成写完成时刻；清截止 = 列出 due 但不带值", (string?)pb2["task"]!["completed_at"] == new DateTimeOffset(at).ToUnixTimeMilliseconds().ToString()
                && pb2["task"]!["due"] == null && pb2["update_fields"]!.AsArray().Any(x => (string?)x == "due"));

            var url = BuildAuthorizeUrl("cli_a5d611352af9d00b", "st1");
            p("授权 URL：client_id、回跳地址转义、offline_access、state", url.StartsWith(AuthorizeBase + "?client_id=cli_a5d611352af9d00b", StringComparison.Ordinal)
                && url.Contains("redirect_uri=http%3A%2F%2Flocalhost%3A53682%2Ffeishu%2Fcallback") && url.Contains("offline_access") && url.EndsWith("&state=st1", StringComparison.Ordinal));
            var ab = JsonNode.Parse(AuthCodeBody("cli_x", "sec", "c1"))!;
            p("授权码换令牌的请求体", (string?)ab["grant_type"] == "authorization_code" && (string?)ab["code"] == "c1" && (string?)ab["client_secret"] == "sec" && (string?)ab["redirect_uri"] == RedirectUri);
            var rb = JsonNode.Parse(RefreshBody("cli_x", "sec", "r1"))!;
            p("刷新令牌的请求体", (string?)rb["grant_type"] == "refresh_token" && (string?)rb["refresh_token"] == "r1" && (string?)rb["client_id"] == "cli_x");
            string s1 = NewState(), s2 = NewState();
            p("state：32 位十六进制、每次不同", s1.Length == 32 && s1.All(Uri.IsHexDigit) && s1 != s2);

            // Tuple equality compares element by element, so both the code and the error must
            // match.
            p("回跳：state 对、有 code", CheckCallback("?code=abc&state=st1", "st1") == ("abc", null));
            p("回跳：state 对不上 → 以 state 开头的错误", CheckCallback("?code=abc&state=old", "st1") is (null, { } e1) && e1.StartsWith("state", StringComparison.Ordinal));
            p("回跳：只有 code 没有 state → state 错误", CheckCallback("code=abc", "st1") is (null, { } e2) && e2.StartsWith("state", StringComparison.Ordinal));
            p("回跳：用户拒绝", CheckCallback("?error=access_denied&state=st1", "st1") is (null, { } e3) && !e3.StartsWith("state", StringComparison.Ordinal));
            p("回跳：state 对但什么都没有 → 两个都空", CheckCallback("?state=st1", "st1") == (null, null));

            // A full success reply; ParseToken ignores extra fields such as token_type.
            var ok = ParseToken("{\"code\":0,\"access_token\":\"u-1\",\"expires_in\":7200,\"refresh_token\":\"ur-1\",\"refresh_token_expires_in\":604800,\"scope\":\"task:task:read offline_access\",\"token_type\":\"Bearer\"}");
            p("令牌：成功", ok is { Ok: true, Access: "u-1", Refresh: "ur-1", ExpiresIn: 7200 } && ok.Scope.Contains("offline_access") && !NeedsReauth(ok));
            var used = ParseToken("{\"code\":20073,\"error\":\"invalid_grant\",\"error_description\":\"refresh token used\"}");
            p("令牌：refresh_token 用过了 → 要重新授权", !used.Ok && used.Code == 20073 && NeedsReauth(used));
            var server = ParseToken("{\"code\":20050,\"error\":\"server_error\"}");
            p("令牌：服务端错误 → 不要求重新授权", !server.Ok && !NeedsReauth(server));
            // Non-JSON input reaches the JsonException branch and comes back with code -1.
            p("令牌：看不懂的回复", ParseToken("<html>") is { Ok: false, Code: -1 });
            p("令牌错误文案：凭证不对 / 其它带错误码", ExplainTokenError(ParseToken("{\"code\":20002,\"error\":\"invalid_client\"}")).Contains("App Secret")
                && ExplainTokenError(server).Contains("20050"));

            p("App ID 格式", IsValidAppId("cli_a5d611352af9d00b") && !IsValidAppId("a5d611352af9d00b") && !IsValidAppId("cli_") && !IsValidAppId(""));
            p("日志标题只留 6 个字", Short("一二三四五六七八") == "一二三四五六…" && Short("短") == "短");
        }
        catch (Exception ex) { p("异常", false, ex.GetType().Name + " " + ex.Message); }
        // ALL PASS is printed only when every check that actually ran passed.
        sb.AppendLine($"RESULT {pass}/{total} {(pass == total ? "ALL PASS" : "FAILED")}");
        return sb.ToString();
    }
}
