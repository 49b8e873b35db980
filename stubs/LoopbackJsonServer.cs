// Shared by the HTTP stand-ins of stubs/ (WeatherStandIn, FeishuStandIn, AiUsageStandIn): a System.Net.HttpListener on
// 127.0.0.1 that hands every request to the stand-in's answer, and the JSON reply that ends each request.
using System.Net;

namespace VelteRix.Prototype.Stubs;

static class LoopbackJsonServer
{
    public static HttpListener Start(int port, Action<HttpListenerContext> answer)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Ends when the stand-in's Stop closes the listener (GetContextAsync then throws).
        _ = Task.Run(async () => { while (true) answer(await listener.GetContextAsync().ConfigureAwait(false)); });
        return listener;
    }

    public static void Reply(HttpListenerContext ctx, int status, byte[] json)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = json.Length;
        ctx.Response.OutputStream.Write(json, 0, json.Length);
        ctx.Response.Close();
    }
}
