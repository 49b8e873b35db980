// Stands in for Feishu's open platform (https://open.feishu.cn/open-apis), which can't be reached here: an HTTP server over
// System.Net.HttpListener on 127.0.0.1 that answers the calls FeishuProvider makes, in Feishu's JSON shape ({code, msg, data}),
// and keeps the tasks in memory:
//   POST  /authen/v2/oauth/token   the token the test accepted, with a new rolling refresh_token; none accepted: 20037 invalid_grant
//   GET   /authen/v1/user_info     data.open_id, as given to AcceptToken
//   GET   /task/v2/tasks           one page (page_size, page_token) of the open or the completed tasks (completed=true|false)
//   GET   /task/v2/tasks/<guid>    data.task, or 404
//   POST  /task/v2/tasks           a new task from summary, description, due, members (a repeated client_token gives the same task)
//   PATCH /task/v2/tasks/<guid>    each field named in update_fields set from task (left out = cleared); updated_at moves on
// The task calls need "Authorization: Bearer <the token set by AcceptToken>"; any other bearer gets Feishu's expired-token
// error (99991677), so the provider refreshes, and with no token accepted ends in NeedReauth. The sign-in page is not rebuilt.
// FeishuProvider calls it when ZENITH_FEISHU_URL is set (e.g. http://127.0.0.1:8766), in place of https://open.feishu.cn/open-apis.
// Tests call Start(port), AcceptToken(...), Add / Edit / Get for the tasks on Feishu's side, and Stop().
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace VelteRix.Prototype.Stubs;

public static class FeishuStandIn
{
    static HttpListener? _listener;
    static readonly object _lk = new();
    static readonly List<JsonObject> _tasks = [];
    static readonly Dictionary<string, string> _byClientToken = new(StringComparer.Ordinal);
    static string? _token;
    static string _openId = "";

    public static void Start(int port)
    {
        lock (_lk) { _tasks.Clear(); _byClientToken.Clear(); _token = null; _openId = ""; }
        _listener = LoopbackJsonServer.Start(port, Answer);
    }

    public static void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    /// <summary>The user's access token (null = none: the grant has run out) and the user's open_id.</summary>
    public static void AcceptToken(string? token, string openId = "")
    {
        lock (_lk) (_token, _openId) = (token, openId);
    }

    /// <summary>A task made on Feishu's side, in its fields (summary, description, due {timestamp, is_all_day}, completed_at); its guid.</summary>
    public static string Add(JsonObject task)
    {
        lock (_lk)
        {
            var t = (JsonObject)task.DeepClone();
            var guid = Guid.NewGuid().ToString();
            t["guid"] = guid;
            t["created_at"] = Now();
            t["updated_at"] = Now();
            t["completed_at"] ??= "0";
            _tasks.Add(t);
            return guid;
        }
    }

    /// <summary>A change made on Feishu's side: each given field set, a null one cleared (completed_at "0" = not done).</summary>
    public static void Edit(string guid, JsonObject fields)
    {
        lock (_lk) Apply(Find(guid) ?? throw new KeyNotFoundException(guid), fields, fields.Select(f => f.Key));
    }

    /// <summary>The task as Feishu holds it now; null when there is none.</summary>
    public static JsonObject? Get(string guid)
    {
        lock (_lk) return (JsonObject?)Find(guid)?.DeepClone();
    }

    static JsonObject? Find(string guid) => _tasks.FirstOrDefault(t => (string?)t["guid"] == guid);

    static void Apply(JsonObject task, JsonObject from, IEnumerable<string> fields)
    {
        foreach (var f in fields.ToList())
            if (from[f] is { } v) task[f] = v.DeepClone();
            else task.Remove(f);
        task["updated_at"] = Now();
    }

    static string Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

    static void Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var path = req.Url!.AbsolutePath;
        var input = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        int status = 200;
        JsonObject reply;
        JsonObject Error(int httpStatus, int code, string msg)
        {
            status = httpStatus;
            return new JsonObject { ["code"] = code, ["msg"] = msg };
        }
        JsonObject Ok(JsonObject data) => new() { ["code"] = 0, ["msg"] = "success", ["data"] = data };
        JsonObject OneTask(JsonObject? t) => t == null ? Error(404, 1470404, "task not found") : Ok(new JsonObject { ["task"] = t.DeepClone() });

        lock (_lk)
        {
            var guid = path.StartsWith("/task/v2/tasks/") ? Uri.UnescapeDataString(path.Substring("/task/v2/tasks/".Length)) : null;
            if (path == "/authen/v2/oauth/token" && _token == null)
            {
                // OAuth's error shape: code, error, error_description.
                status = 400;
                reply = new JsonObject { ["code"] = 20037, ["error"] = "invalid_grant", ["error_description"] = "The refresh token has expired." };
            }
            else if (path == "/authen/v2/oauth/token")
                reply = new JsonObject
                {
                    ["code"] = 0,
                    ["access_token"] = _token,
                    ["expires_in"] = 7200,
                    ["refresh_token"] = "ur-" + Guid.NewGuid().ToString("N"),
                    ["refresh_token_expires_in"] = 604800,
                    ["token_type"] = "Bearer",
                };
            else if (_token == null || req.Headers["Authorization"] != "Bearer " + _token)
                reply = Error(400, 99991677, "Authentication token expired.");
            else if (path == "/authen/v1/user_info")
                reply = Ok(_openId.Length > 0 ? new JsonObject { ["open_id"] = _openId } : []);
            else if (path == "/task/v2/tasks" && req.HttpMethod == "GET")
            {
                var done = req.QueryString["completed"] == "true";
                var all = _tasks.Where(t => ((string?)t["completed_at"] ?? "0") != "0" == done).ToList();
                int from = int.TryParse(req.QueryString["page_token"], out var p) ? p : 0;
                int size = int.TryParse(req.QueryString["page_size"], out var s) ? s : 50;
                var more = from + size < all.Count;
                reply = Ok(new JsonObject
                {
                    ["items"] = new JsonArray(all.Skip(from).Take(size).Select(t => (JsonNode)t.DeepClone()).ToArray()),
                    ["page_token"] = more ? (from + size).ToString() : "",
                    ["has_more"] = more,
                });
            }
            else if (path == "/task/v2/tasks" && req.HttpMethod == "POST")
            {
                var body = JsonNode.Parse(input)!.AsObject();
                var token = (string?)body["client_token"] ?? "";
                if (!_byClientToken.TryGetValue(token, out var id))
                {
                    id = Add(new JsonObject(body.Where(f => f.Key is "summary" or "description" or "due" or "members")
                                                .Select(f => new KeyValuePair<string, JsonNode?>(f.Key, f.Value?.DeepClone()))));
                    if (token.Length > 0) _byClientToken[token] = id;
                }
                reply = OneTask(Find(id));
            }
            else if (guid != null && req.HttpMethod == "GET")
                reply = OneTask(Find(guid));
            else if (guid != null && req.HttpMethod == "PATCH")
            {
                var body = JsonNode.Parse(input)!.AsObject();
                var t = Find(guid);
                if (t != null)
                    Apply(t, body["task"]?.AsObject() ?? [], body["update_fields"]?.AsArray().Select(f => (string)f!) ?? []);
                reply = OneTask(t);
            }
            else reply = Error(404, 404, "not found");
        }
        LoopbackJsonServer.Reply(ctx, status, Encoding.UTF8.GetBytes(reply.ToJsonString()));
    }
}
