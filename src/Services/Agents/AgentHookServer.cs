using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>
/// Optional Claude Code hook receiver. A fixed port made the loser's listener
/// throw and disable itself, so we now take the FIRST free port in 53691–53695.
/// If all 5 are busy the server is not started and <see cref="Error"/> says so.
/// </summary>
internal static class AgentHookServer
{
    public const int MaxBody = 65536; // hostile / runaway hook payloads stay bounded

    const int BasePort = 53691;

    static HttpListener? _l;
    static Thread? _t;

    // Capture GetForegroundWindow BEFORE writing the 204. HttpListenerResponse.
    // Close() flushes the response, so a foreground snapshot taken after it can
    // pick up a window VelteRix itself activated in that gap.
    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();

    public static int Port { get; private set; }
    public static string? Error { get; private set; }

    public static void Start()
    {
        // Calling Start again after a successful start is a no-op.
        if (_l != null) return;
        // Tries 53691 through 53695 inclusive and keeps the first one that starts.
        for (var p = BasePort; p <= BasePort + 4; p++)
        {
            try
            {
                var candidate = new HttpListener { Prefixes = { $"http://127.0.0.1:{p}/agent/claude-code/" } };
                candidate.Start();
                _l = candidate;
                Port = p;
                AgentWatch.Log("hook server listening on 127.0.0.1:" + p
                    + (p != BasePort ? " (default port busy)" : ""));
                break;
            }
            catch (Exception ex)
            {
                AgentWatch.Log($"hook server port {p} failed: {ex.GetType().Name}");
            }
        }
        if (_l is null)
        {
            Error = $"端口 {BasePort}–{BasePort + 4} 都被占用";
            AgentWatch.Log($"hook server NOT started: all ports busy");
            return;
        }
        // A background thread does not keep the process alive at exit.
        _t = new Thread(() => Loop(_l)) { IsBackground = true, Name = "AgentHookServer" };
        _t.Start();
    }

    static void Loop(HttpListener l)
    {
        while (l.IsListening)
        {
            HttpListenerContext ctx;
            // GetContext throws once the listener is stopped or closed; leaving the loop ends the
            // thread.
            try { ctx = l.GetContext(); }
            catch { break; }
            // Any per-request exception must stay per-request: an uncaught one
            // here would end the accept loop and take the process down.
            try { Handle(ctx); }
            catch (Exception ex)
            {
                // Abort is wrapped because the response may already be closed when Handle failed
                // after End.
                try { ctx.Response.Abort(); } catch { }
                AgentWatch.Log($"hook handle fail {ex.GetType().Name}");
            }
        }
    }

    static void End(HttpListenerResponse res, int code)
    {
        res.StatusCode = code;
        // A zero length tells the client that no body follows the status code.
        res.ContentLength64 = 0;
        res.Close();
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        if (req.HttpMethod != "POST") { End(res, 405); return; }
        // Browsers attach Origin to cross-origin POSTs, so any request carrying it is refused.
        if (req.Headers["Origin"] != null) { End(res, 403); return; } // no browser origin
        if (!(req.ContentType ?? "").StartsWith("application/json", StringComparison.OrdinalIgnoreCase)) { End(res, 415); return; }
        // A chunked request reports ContentLength64 as -1 and passes this check, so ReadLimited
        // enforces the cap again while reading.
        if (req.ContentLength64 > MaxBody) { End(res, 413); return; }

        var path = req.Url?.AbsolutePath ?? "";
        const string Base = "/agent/claude-code/";
        if (!path.StartsWith(Base, StringComparison.Ordinal)) { End(res, 404); return; }
        // Trailing slashes are dropped, so "/agent/claude-code/Stop/" yields "Stop"; a bare base
        // path yields an empty name, which takes the 404 path below.
        var evt = path[Base.Length..].Trim('/');
        var known = Array.IndexOf(ClaudeCodeHooks.Events, evt) >= 0;
        // SubagentStop is accepted but not processed: it is acked with 204
        // and then ignored.
        if (!known && evt != "SubagentStop") { End(res, 404); return; }

        var body = ReadLimited(req.InputStream, MaxBody);
        if (body == null) { End(res, 413); return; }

        // Snapshot HWND BEFORE responding — see note above.
        var foregroundBeforeRespond = GetForegroundWindow();
        // Acknowledge before parsing, so an unparsable body or a slow OnHook still returns 204 and
        // never delays the hook client.
        End(res, 204);     // ack now, evaluate below

        if (!known) return; // SubagentStop: reachable, but inert
        var parsed = ClaudeCodeHooks.ParseEvent(evt, Encoding.UTF8.GetString(body));
        if (parsed is null) { AgentWatch.Log($"hook {evt}: unparsable body len={body.Length}"); return; }
        AgentWatch.OnHook(parsed, foregroundBeforeRespond);
    }

    static byte[]? ReadLimited(Stream s, int max)
    {
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            ms.Write(buf, 0, n);
            // Checked after each write, so up to max plus 4096 bytes is buffered before the read
            // stops and returns null.
            if (ms.Length > max) return null;
        }
        return ms.ToArray();
    }
}
