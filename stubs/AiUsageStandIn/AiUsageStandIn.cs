// Stands in for the usage endpoints AiQuotaService reads over HTTP, which can't be reached here: Anthropic's OAuth usage
// (api.anthropic.com/api/oauth/usage, read with Claude Code's login) and DeepSeek's balance (api.deepseek.com/user/balance,
// read with an API key). An HTTP server over System.Net.HttpListener on 127.0.0.1 that answers both in the services' JSON shape
// from the values a test set:
//   SetClaude(token, …)    the usage of the Claude login whose bearer is token: five_hour / seven_day {utilization, resets_at}
//   SetDeepSeek(key, …)    the balance of the API key: is_available, balance_infos [{currency, total_balance}]
// A bearer it was not given gets the service's 401 authentication_error. (claude.ai's own page, read in WebView2, is not rebuilt.)
// AiQuotaService calls it when ZENITH_AI_USAGE_URL is set (e.g. http://127.0.0.1:8767): the real host is then the first path
// segment (/api.anthropic.com/api/oauth/usage). Tests call Start(port), SetClaude / SetDeepSeek and Stop().
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace VelteRix.Prototype.Stubs;

public static class AiUsageStandIn
{
    static HttpListener? _listener;
    static readonly object _lk = new();
    static (string Bearer, JsonObject Body)? _claude, _deepSeek;

    public static void Start(int port)
    {
        lock (_lk) (_claude, _deepSeek) = (null, null);
        _listener = LoopbackJsonServer.Start(port, Answer);
    }

    public static void Stop()
    {
        _listener?.Close();
        _listener = null;
    }

    /// <summary>Claude's usage for the OAuth token: percent used and reset time of the 5-hour and the 7-day window.</summary>
    public static void SetClaude(string token, double fiveHourUsed, DateTimeOffset fiveHourResets, double sevenDayUsed, DateTimeOffset sevenDayResets)
    {
        JsonObject Window(double used, DateTimeOffset resets) =>
            new() { ["utilization"] = used, ["resets_at"] = resets.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture) };
        lock (_lk) _claude = (token, new JsonObject { ["five_hour"] = Window(fiveHourUsed, fiveHourResets), ["seven_day"] = Window(sevenDayUsed, sevenDayResets) });
    }

    /// <summary>DeepSeek's balance for the API key, e.g. ("CNY", "18.40").</summary>
    public static void SetDeepSeek(string key, string currency, string totalBalance)
    {
        lock (_lk) _deepSeek = (key, new JsonObject
        {
            ["is_available"] = true,
            ["balance_infos"] = new JsonArray(new JsonObject { ["currency"] = currency, ["total_balance"] = totalBalance }),
        });
    }

    static void Answer(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath;
        var bearer = ctx.Request.Headers["Authorization"] ?? "";
        int status;
        JsonObject reply;
        lock (_lk)
        {
            var set = path == "/api.anthropic.com/api/oauth/usage" ? _claude : path == "/api.deepseek.com/user/balance" ? _deepSeek : null;
            status = path is not ("/api.anthropic.com/api/oauth/usage" or "/api.deepseek.com/user/balance") ? 404
                   : set is { } s && bearer == "Bearer " + s.Bearer ? 200 : 401;
            // Both services' error shape: error {type, message}.
            reply = status == 200 ? (JsonObject)set!.Value.Body.DeepClone()
                  : new JsonObject { ["error"] = new JsonObject { ["type"] = status == 401 ? "authentication_error" : "not_found_error",
                                                                  ["message"] = status == 401 ? "Invalid bearer token" : "Not found" } };
        }
        LoopbackJsonServer.Reply(ctx, status, Encoding.UTF8.GetBytes(reply.ToJsonString()));
    }
}
