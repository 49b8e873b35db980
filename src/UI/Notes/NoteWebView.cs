/*
 * Hosts a WebView2 control for the note windows. NavigateAsync must run first: it creates the core
 * on the shared environment, switches off browser chrome, maps the virtual hosts, hooks page
 * messages and finishes once the first navigation completes. Before the core exists, Post and
 * FocusPage do nothing useful, RunScriptAsync returns an empty string and both capture methods
 * return null or false. Messages from the page reach Received together with the local paths of any
 * files attached to them.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using VelteRix.Prototype.UI.Files.Preview.Look;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>笔记详情 / 新建 / 编辑窗共用的 WebView2 外壳。数据资源从 zenith-assets.local 虚拟主机
/// 加载，笔记目录和本机各盘按虚拟主机映射到真实本地路径。</summary>
internal sealed class NoteWebView : Control
{
    private readonly WebView2 _wv;
    /// <summary>宣传模拟：笔记虚拟主机投到 PromoData 的假笔记目录。</summary>
    internal bool PromoMode;
    /// <summary>网页 postMessage：json + 随消息附带的文件的本机路径。</summary>
    public event Action<string, IReadOnlyList<string>>? Received;

    public NoteWebView()
    {
        Dock = DockStyle.Fill;
        _wv = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(_wv);
    }

    public bool IsPageReady { get; private set; }

    /// <summary>设置页面缩放比例，失败只记日志。</summary>
    internal void SetZoom(double z)
    {
        try { _wv.ZoomFactor = z; }
        catch (Exception ex) { NoteStore.Log("zoom failed: " + ex.Message); }
    }

    /// <summary>用 CapturePreviewAsync 把当前页面截成位图；WebView2 尚未初始化时返回 null。</summary>
    internal async Task<Bitmap?> CaptureBitmapAsync()
    {
        var c = _wv.CoreWebView2;
        if (c == null) return null;
        using var ms = new MemoryStream();
        await c.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
        ms.Position = 0;
        // The stream-backed bitmap is copied into a new Bitmap so the returned image no longer
        // needs the MemoryStream, which is disposed when the method returns.
        using var src = new Bitmap(ms);
        return new Bitmap(src);
    }

    /// <summary>当前页面缩放比例。</summary>
    public double ZoomFactor => _wv.ZoomFactor;

    public async Task NavigateAsync(string pageFile)
    {
        var env = await WebPreview.Env();
        await _wv.EnsureCoreWebView2Async(env);
        // Sets the colour shown before the page paints so that it matches the dark or light skin.
        _wv.DefaultBackgroundColor = NoteStore.Skin() == "dark"
            ? Color.FromArgb(30, 31, 34) : Color.FromArgb(247, 247, 249);
        var c = _wv.CoreWebView2;
        c.Settings.AreDefaultContextMenusEnabled = false;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.IsZoomControlEnabled = false;
        c.Settings.AreBrowserAcceleratorKeysEnabled = false;
        c.SetVirtualHostNameToFolderMapping("zenith-assets.local",
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets"),
            CoreWebView2HostResourceAccessKind.Allow);
        // Ensures the notes folder exists before it is mapped as the zenith-notes.local host.
        Directory.CreateDirectory(NoteStore.Root);
        c.SetVirtualHostNameToFolderMapping("zenith-notes.local",
            PromoMode ? Services.Promo.PromoData.NotesRoot : NoteStore.Root,
            CoreWebView2HostResourceAccessKind.Allow);
        // 固定 / 可移动 / 网络盘按盘符映射为 drv-<盘符>.zenith，供页面引用本机文件
        foreach (var d in PromoMode ? Array.Empty<DriveInfo>() : DriveInfo.GetDrives())
        {
            try
            {
                // Skips drives that are not ready and types other than fixed, removable and
                // network. An exception on one drive is swallowed so the remaining drives are
                // still mapped.
                if (!d.IsReady || (d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable
                    && d.DriveType != DriveType.Network)) continue;
                // The host uses the lowercased first character of the drive name, so "D:\" becomes
                // drv-d.zenith.
                var dl = d.Name.Substring(0, 1).ToLowerInvariant();
                // DenyCors lets the page embed files from the drive but blocks requests on that
                // host that need CORS.
                c.SetVirtualHostNameToFolderMapping("drv-" + dl + ".zenith",
                    d.RootDirectory.FullName, CoreWebView2HostResourceAccessKind.DenyCors);
            }
            catch { }
        }
        c.ContextMenuRequested += (_, e) => e.Handled = true;
        c.NewWindowRequested += (_, e) => e.Handled = true;
        // Only the assets host, the notes host and about: URIs may be navigated to. Drive hosts
        // are not in that list, so the page can reference their files but cannot navigate to them.
        c.NavigationStarting += (_, e) => { if (!IsOwnUri(e.Uri)) e.Cancel = true; };   // 防跳出自家资源
        c.WebMessageReceived += (_, e) =>
        {
            var paths = new List<string>();
            // Collects only CoreWebView2File objects that have a non-empty path. On failure it
            // logs and still raises Received with the paths gathered so far.
            try { if (e.AdditionalObjects != null) foreach (var o in e.AdditionalObjects)
                        if (o is CoreWebView2File f && !string.IsNullOrEmpty(f.Path)) paths.Add(f.Path); }
            catch (Exception ex) { NoteStore.Log("additional objects failed: " + ex.Message); }
            Received?.Invoke(e.WebMessageAsJson, paths);
        };
        var done = new TaskCompletionSource<bool>();
        EventHandler<CoreWebView2NavigationCompletedEventArgs>? handler = null;
        // The handler removes itself, so only the first completed navigation sets IsPageReady and
        // resolves the task. It fires whether or not the navigation succeeded.
        handler = (_, __) => { c.NavigationCompleted -= handler!; IsPageReady = true; done.TrySetResult(true); };
        c.NavigationCompleted += handler;
        c.Navigate("https://zenith-assets.local/Notes/" + pageFile);
        await done.Task;
    }

    private static bool IsOwnUri(string uri) =>
        uri.StartsWith("https://zenith-assets.local/", StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith("https://zenith-notes.local/", StringComparison.OrdinalIgnoreCase) ||
        uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase);

    public void Post(object msg)
    {
        var c = _wv.CoreWebView2;
        if (c == null) return;
        // Uses default System.Text.Json options, so property names keep their C# casing in the
        // message the page receives.
        try { c.PostWebMessageAsJson(JsonSerializer.Serialize(msg)); }
        catch (Exception ex) { NoteStore.Log("post failed: " + ex.Message); }
    }

    /// <summary>把键盘焦点交给内部的 WebView2。</summary>
    public void FocusPage()
    {
        try { _wv.Focus(); } catch { }
    }

    // ---- 编辑器 ----
    public Task<string> RunScriptAsync(string js) => _wv.CoreWebView2 is { } c ? c.ExecuteScriptAsync(js) : Task.FromResult("");

    /// <summary>把当前页面截图存成 PNG 文件；WebView2 尚未初始化时返回 false。</summary>
    public async Task<bool> CaptureAsync(string path)
    {
        var c = _wv.CoreWebView2;
        if (c == null) return false;
        // File.Create overwrites any existing file at path.
        using var fs = File.Create(path);
        await c.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
        return true;
    }
}
