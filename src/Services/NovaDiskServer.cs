/*
 * Serves three read-only JSON endpoints from an HttpListener bound to 127.0.0.1. Start tries up to
 * 20 consecutive ports and keeps the first one that binds. A background loop then accepts requests
 * and hands each to its own thread-pool task. Handle routes by path, turns any exception into a
 * 500 carrying the message, and serializes the chosen object. Drive figures come from DriveInfo
 * and are rounded to one decimal in GB; scans are delegated to ScanService and sorted by size.
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// NovaDisk 本机 HTTP 服务，只听 127.0.0.1：
/// /api/status 系统盘容量与健康，/api/drives 本机的磁盘，/api/scan?drive=C 按知识库扫一遍这个盘的大目录。
/// 端口被占时往后顺延，实际用的端口在 <see cref="ActivePort"/>。
/// </summary>
internal sealed class NovaDiskServer
{
    /// <summary>
    /// The single shared instance; Start and Stop act on its one listener.
    /// </summary>
    public static NovaDiskServer Instance { get; } = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private HttpListener? _listener;

    public bool IsRunning => _listener?.IsListening == true;
    public int ActivePort { get; private set; }

    public void Start(int port)
    {
        // A second Start while running is ignored, so the first port stays in use.
        if (IsRunning) return;
        // With port 5000, ports 5000 through 5019 are tried. An HttpListenerException on one
        // closes that listener and moves on to the next.
        for (int p = port; p < port + 20; p++)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try { listener.Start(); }
            catch (HttpListenerException) { listener.Close(); continue; }
            _listener = listener;
            ActivePort = p;
            // The accept loop runs in the background, so Start returns right after binding.
            _ = Task.Run(() => ServeAsync(listener));
            return;
        }
        throw new InvalidOperationException($"端口 {port}–{port + 19} 都被占用了，NovaDisk 服务没有启动。");
    }

    public void Stop()
    {
        var listener = _listener;
        // The fields are cleared before stopping, so IsRunning turns false at once and a later
        // Start can bind again.
        _listener = null;
        ActivePort = 0;
        if (listener == null) return;
        listener.Stop();
        listener.Close();
    }

    private static async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Stop() 会让正在等的 GetContextAsync 抛出，循环就此结束
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            // Each request is handled on its own task, so a slow scan doesn't hold up accepting
            // further requests.
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private static void Handle(HttpListenerContext ctx)
    {
        int code = 200;
        object body;
        try
        {
            // TrimEnd makes "/api/status/" route the same as "/api/status".
            switch (ctx.Request.Url.AbsolutePath.TrimEnd('/'))
            {
                case "/api/status": body = Status(); break;
                case "/api/drives": body = Drives(); break;
                case "/api/scan": body = Scan(ctx.Request.QueryString["drive"]); break;
                default: code = 404; body = new { ok = false, error = "没有这个接口：" + ctx.Request.Url.AbsolutePath }; break;
            }
        }
        catch (Exception ex)
        {
            code = 500;
            body = new { ok = false, error = ex.Message };
        }
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, Json));
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        // Lets browser pages from any origin read the response.
        ctx.Response.Headers["Access-Control-Allow-Origin"] = "*";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>系统盘（用户主目录所在的盘）的名字和根。</summary>
    private static (string Letter, string Root) SystemDrive()
    {
        var root = NovaRelocator.VolumeRoot(NovaGuard.UserProfile);
        // A root of "C:\" becomes the letter "C".
        return (root.TrimEnd('\\').TrimEnd(':'), root);
    }

    private static object DriveJson(DriveInfo d)
    {
        // decimal：JSON 里写出来就是 75.4，而不是 double 的 75.400000000000006
        decimal total = d.TotalSize / 1073741824m, free = d.AvailableFreeSpace / 1073741824m;
        // With total 100 and free 24.6, usedPct is 75.4, which gives health "tight". A zero-size
        // drive gets 0 and "good".
        decimal usedPct = total > 0 ? Math.Round((total - free) / total * 100, 1) : 0;
        return new
        {
            name = d.Name.TrimEnd('\\'),
            label = d.VolumeLabel,
            type = d.DriveType.ToString(),
            totalGB = Math.Round(total, 1),
            freeGB = Math.Round(free, 1),
            usedPct,
            // 和界面一致：剩 25% 以上充足，10% 以上偏紧，再少就快满了
            health = usedPct < 75 ? "good" : usedPct < 90 ? "tight" : "critical",
        };
    }

    private static object Status() => new
    {
        ok = true,
        cDrive = DriveJson(new DriveInfo(SystemDrive().Root)),
        elevated = NovaGuard.IsElevated,
        time = DateTime.Now,
    };

    private static object Drives() => new
    {
        ok = true,
        drives = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable).Select(DriveJson).ToList(),
    };

    private static object Scan(string? drive)
    {
        // "D", "D:" and "D:\" all reduce to "D". No drive parameter means the system drive.
        var letter = string.IsNullOrEmpty(drive) ? SystemDrive().Letter : drive!.TrimEnd('\\').TrimEnd(':');
        // Items are sorted largest first.
        var items = new ScanService().ScanAll(letter).OrderByDescending(i => i.SizeBytes);
        return new
        {
            ok = true,
            drive = letter,
            items = items.Select(i => new
            {
                id = i.Id,
                name = i.Name,
                path = i.Path,
                sizeBytes = i.SizeBytes,
                size = NovaSizer.Format(i.SizeBytes),
                riskLevel = i.RiskLevel,
                recommendedAction = i.RecommendedAction,
                relocated = i.IsRelocated,
                description = i.Description,
            }).ToList(),
        };
    }
}
