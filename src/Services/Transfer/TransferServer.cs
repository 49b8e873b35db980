/*
 * Runs a small EmbedIO HTTP server on a LAN address so that devices on the same subnet can
 * exchange files and text with this machine through a browser page. Every route sits under
 * `/t/<token>/`, and each `Start` creates a new token, so URLs from an earlier run stop working.
 * Requests pass through a subnet check, then the token prefix check, then device detection, and
 * are then routed by method and path. Uploads are streamed to a `.part` file and renamed when
 * complete. Text is copied to the clipboard on the UI thread. Shared files are kept in a locked
 * list with ids that increase and are not reused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EmbedIO;
using EmbedIO.Actions;

namespace VelteRix.Prototype.Services.Transfer;

public class TransferServer : IDisposable
{
    private WebServer? _server;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Allows at most 4 uploads at once; other uploads wait up to 5 seconds for a slot.
    /// </summary>
    private readonly SemaphoreSlim _uploadSemaphore = new(4, 4);
    private readonly List<SharedFileInfo> _sharedFiles = new();
    private readonly object _sharedLock = new();
    /// <summary>
    /// Increments for each added file and is never reset, so a removed id is not handed out again.
    /// </summary>
    private int _nextSharedId = 1;

    public string LanIp { get; private set; } = "127.0.0.1";
    public IPAddress? Mask { get; private set; }
    public int Port { get; private set; } = 53800;
    public string Token { get; private set; } = "";
    public string SaveFolder { get; set; } = "";
    public string ServerUrl => $"http://{LanIp}:{Port}/t/{Token}/";
    public bool IsRunning => _server != null;

    public event Action<string>? OnDeviceConnected;
    public event Action<string, long>? OnFileReceived;
    public event Action<string>? OnTextReceived;

    public static string GenerateToken()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        // 16 random bytes encode to 24 base64 characters ending in `==`. Replacing `+` and `/` and
        // trimming the padding leaves a URL-safe 22-character token.
        return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").TrimEnd('=');
    }

    public bool Start(string lanIp, IPAddress mask, int port, string saveFolder)
    {
        // Stops any running server first, so calling `Start` again restarts with new settings and
        // a new token.
        Stop();

        LanIp = lanIp;
        Mask = mask;
        Port = port;
        SaveFolder = saveFolder;
        Token = GenerateToken();

        Directory.CreateDirectory(SaveFolder);
        _cts = new CancellationTokenSource();

        try
        {
            var server = new WebServer(o => o
                .WithUrlPrefix($"http://{LanIp}:{Port}/")
                .WithMode(HttpListenerMode.EmbedIO))
                .WithModule(new ActionModule("/", EmbedIO.HttpVerbs.Any, HandleRequestAsync));

            server.StateChanged += (s, e) =>
            {
            };

            // The server task is not awaited. Returning true only means construction and launch
            // did not throw synchronously; later failures are not reported here.
            _ = server.RunAsync(_cts.Token);
            _server = server;
            return true;
        }
        catch (Exception)
        {
            Stop();
            return false;
        }
    }

    public void Stop()
    {
        // Does nothing when nothing is running, so it can be called repeatedly, including from
        // `Start` and `Dispose`.
        if (_cts != null)
        {
            try { _cts.Cancel(); } catch { }
            _cts.Dispose();
            _cts = null;
        }

        if (_server != null)
        {
            try { _server.Dispose(); } catch { }
            _server = null;
        }
    }

    public void AddSharedFile(string filePath)
    {
        if (!File.Exists(filePath)) return;
        // The size is recorded now and reused later for listings and `Content-Length`.
        lock (_sharedLock)
        {
            var fi = new FileInfo(filePath);
            _sharedFiles.Add(new SharedFileInfo(_nextSharedId++, filePath, fi.Name, fi.Length));
        }
    }

    public void RemoveSharedFile(int id)
    {
        lock (_sharedLock)
        {
            _sharedFiles.RemoveAll(x => x.Id == id);
        }
    }

    public IReadOnlyList<SharedFileInfo> GetSharedFiles()
    {
        lock (_sharedLock)
        {
            // Returns a copy so that callers can enumerate it without holding the lock.
            return _sharedFiles.ToArray();
        }
    }

    private async Task HandleRequestAsync(IHttpContext context)
    {
        var remoteEp = context.Request.RemoteEndPoint;
        // If `LanIp` does not parse as an address, or the remote endpoint is unknown, the subnet
        // check is skipped.
        if (remoteEp != null && IPAddress.TryParse(LanIp, out var serverIp))
        {
            if (!TransferNetwork.IsInSameSubnet(remoteEp.Address, serverIp, Mask))
            {
                context.Response.StatusCode = 403;
                await context.SendStringAsync("Forbidden: Not in same subnet", "text/plain", Encoding.UTF8);
                return;
            }
        }

        var path = context.Request.Url.AbsolutePath;
        var prefix = "/t/" + Token;
        if (!path.StartsWith(prefix, StringComparison.Ordinal))
        {
            context.Response.StatusCode = 404;
            await context.SendStringAsync("Not Found", "text/plain", Encoding.UTF8);
            return;
        }

        // Example: with token `abc`, the path `/t/abc/download/3` gives the route `download/3`.
        var route = path.Substring(prefix.Length).TrimStart('/');
        // Runs for every request that passes the token check, so `OnDeviceConnected` fires once
        // per request, not once per device.
        DetectDevice(context);

        var method = context.Request.HttpMethod.ToUpperInvariant();
        try
        {
            if (method == "GET" && (string.IsNullOrEmpty(route) || route == "index.html"))
            {
                await ServeIndexHtmlAsync(context);
                return;
            }

            if (method == "GET" && route == "ping")
            {
                var response = JsonSerializer.Serialize(new { pc = Environment.MachineName });
                context.Response.ContentType = "application/json; charset=utf-8";
                await context.SendStringAsync(response, "application/json", Encoding.UTF8);
                return;
            }

            if (method == "PUT" && route.StartsWith("upload", StringComparison.OrdinalIgnoreCase))
            {
                await HandleUploadAsync(context);
                return;
            }

            if (method == "POST" && route.Equals("text", StringComparison.OrdinalIgnoreCase))
            {
                await HandleTextAsync(context);
                return;
            }

            if (method == "GET" && route.Equals("shared", StringComparison.OrdinalIgnoreCase))
            {
                await HandleSharedListAsync(context);
                return;
            }

            if (method == "GET" && route.StartsWith("download/", StringComparison.OrdinalIgnoreCase))
            {
                // A non-numeric id falls through to the 404 below.
                if (int.TryParse(route.Substring("download/".Length), out var downloadId))
                {
                    await HandleDownloadAsync(context, downloadId);
                    return;
                }
            }

            context.Response.StatusCode = 404;
            await context.SendStringAsync("Not Found", "text/plain", Encoding.UTF8);
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = 500;
            // Any handler exception becomes a 500 whose body contains the exception message.
            await context.SendStringAsync("Internal Error: " + ex.Message, "text/plain", Encoding.UTF8);
        }
    }

    private void DetectDevice(IHttpContext context)
    {
        var ua = context.Request.Headers["User-Agent"] ?? "";
        string device = "手机";
        // The first match wins, in the order written. Anything unmatched keeps the generic labels.
        if (ua.Contains("iPhone")) device = "iPhone";
        else if (ua.Contains("iPad")) device = "iPad";
        else if (ua.Contains("Huawei") || ua.Contains("HONOR")) device = "华为手机";
        else if (ua.Contains("Xiaomi") || ua.Contains("Redmi")) device = "小米手机";
        else if (ua.Contains("OPPO")) device = "OPPO 手机";
        else if (ua.Contains("vivo")) device = "vivo 手机";
        else if (ua.Contains("Android")) device = "Android 设备";

        string browser = "浏览器";
        if (ua.Contains("MicroMessenger")) browser = "微信";
        else if (ua.Contains("Safari") && !ua.Contains("Chrome")) browser = "Safari";
        else if (ua.Contains("Chrome")) browser = "Chrome";
        else if (ua.Contains("Edg")) browser = "Edge";

        OnDeviceConnected?.Invoke(device + " · " + browser);
    }

    private async Task ServeIndexHtmlAsync(IHttpContext context)
    {
        var htmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Transfer", "index.html");
        string html;
        // Uses the template from the app folder if it exists, otherwise a one-line page; either
        // way the placeholders are filled in.
        if (File.Exists(htmlPath))
        {
            html = await File.ReadAllTextAsync(htmlPath, Encoding.UTF8);
        }
        else
        {
            html = "<h1>喵传已就绪</h1>";
        }

        html = html.Replace("{{TOKEN}}", Token)
                   .Replace("{{PC_NAME}}", Environment.MachineName);

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.SendStringAsync(html, "text/html", Encoding.UTF8);
    }

    private async Task HandleUploadAsync(IHttpContext context)
    {
        // Gives up after 5 seconds with a 429 instead of queueing without limit.
        if (!await _uploadSemaphore.WaitAsync(5000))
        {
            context.Response.StatusCode = 429; // Too Many Requests
            await context.SendStringAsync("Too Many Requests", "text/plain", Encoding.UTF8);
            return;
        }

        var name = context.Request.QueryString["name"] ?? "upload.bin";
        // A missing or unparsable size becomes 0, so the early check passes and only the running
        // byte count below enforces the limit.
        long.TryParse(context.Request.QueryString["size"] ?? "0", out var expectedSize);

        // 4 GiB is 4,294,967,296 bytes; a larger declared size is refused before anything is
        // written.
        if (expectedSize > 4L * 1024 * 1024 * 1024)
        {
            // Released here because this return comes before the `try` whose `finally` would
            // release it.
            _uploadSemaphore.Release();
            context.Response.StatusCode = 413;
            await context.SendStringAsync("File Too Large", "text/plain", Encoding.UTF8);
            return;
        }

        var safeName = TransferNaming.CleanFileName(name);
        var finalPath = TransferNaming.GetUniqueFilePath(SaveFolder, safeName);
        var partPath = finalPath + ".part";

        try
        {
            long written = 0;
            // The data is written to `.part` first, so the final name appears only for a complete
            // upload.
            using (var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, true))
            {
                var buffer = new byte[1024 * 1024]; // 1MB
                int read;
                // The server's cancellation token aborts the read when `Stop` is called.
                while ((read = await context.Request.InputStream.ReadAsync(buffer, 0, buffer.Length, _cts?.Token ?? CancellationToken.None)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, read);
                    written += read;
                    // Counts the bytes actually received, so a client that declares a smaller size
                    // is still stopped at 4 GiB.
                    if (written > 4L * 1024 * 1024 * 1024) // 4GB limit
                    {
                        throw new IOException("File exceeds 4GB limit");
                    }
                }
            }

            // Runs only after the stream is closed by the `using` block, because the move needs
            // the file to be released.
            if (File.Exists(finalPath)) File.Delete(finalPath);
            File.Move(partPath, finalPath);

            OnFileReceived?.Invoke(finalPath, written);

            var response = JsonSerializer.Serialize(new { ok = true, name = Path.GetFileName(finalPath) });
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.SendStringAsync(response, "application/json", Encoding.UTF8);
        }
        catch (Exception ex)
        {
            try
            {
                // Deletes the partial file on any failure, including the size limit and
                // cancellation.
                if (File.Exists(partPath)) File.Delete(partPath);
            }
            catch { }

            context.Response.StatusCode = 500;
            await context.SendStringAsync("Upload failed: " + ex.Message, "text/plain", Encoding.UTF8);
        }
        finally
        {
            // Every path that acquired the slot and entered the `try` releases it exactly once
            // here.
            _uploadSemaphore.Release();
        }
    }

    private async Task HandleTextAsync(IHttpContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        
        // Cap to 1MB
        if (text.Length > 1_000_000) text = text.Substring(0, 1_000_000);

        if (!string.IsNullOrEmpty(text))
        {
            // The clipboard has to be set on a UI thread, so the call is marshalled through the
            // first open form. If no form is open, the clipboard step is skipped but the event
            // still fires.
            var wpfApp = System.Windows.Forms.Application.OpenForms.Count > 0 ? System.Windows.Forms.Application.OpenForms[0] : null;
            wpfApp?.BeginInvoke(() =>
            {
                try
                {
                    // Keeps the data after the app exits and retries 10 times, 50 ms apart, if the
                    // clipboard is busy.
                    System.Windows.Forms.Clipboard.SetDataObject(text, true, 10, 50);
                    UI.GeniusPetManager.Say("手机发来一段文字，已经复制好了～", 4000);
                }
                catch { }
            });

            OnTextReceived?.Invoke(text);
        }

        // Replies ok even for an empty body.
        var response = JsonSerializer.Serialize(new { ok = true });
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.SendStringAsync(response, "application/json", Encoding.UTF8);
    }

    private async Task HandleSharedListAsync(IHttpContext context)
    {
        // Works on a snapshot, so serialization happens outside the lock.
        var files = GetSharedFiles();
        var list = new List<object>();
        foreach (var f in files)
        {
            list.Add(new
            {
                id = f.Id,
                name = f.DisplayName,
                size = f.SizeBytes
            });
        }

        var response = JsonSerializer.Serialize(list);
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.SendStringAsync(response, "application/json", Encoding.UTF8);
    }

    private async Task HandleDownloadAsync(IHttpContext context, int fileId)
    {
        SharedFileInfo? file = null;
        lock (_sharedLock)
        {
            file = _sharedFiles.Find(x => x.Id == fileId);
        }

        // Returns 404 both for an unknown id and for a shared file that has since been deleted
        // from disk.
        if (file == null || !File.Exists(file.FilePath))
        {
            context.Response.StatusCode = 404;
            await context.SendStringAsync("File Not Found", "text/plain", Encoding.UTF8);
            return;
        }

        context.Response.ContentType = "application/octet-stream";
        // The name is percent-encoded as UTF-8 so that non-ASCII file names reach the browser
        // intact.
        context.Response.Headers.Add("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(file.DisplayName));
        context.Response.ContentLength64 = file.SizeBytes;

        using var fs = new FileStream(file.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        await fs.CopyToAsync(context.Response.OutputStream);
    }

    public void Dispose()
    {
        Stop();
        // The semaphore is disposed after `Stop`, so the server is no longer running when it goes
        // away.
        _uploadSemaphore.Dispose();
    }
}
