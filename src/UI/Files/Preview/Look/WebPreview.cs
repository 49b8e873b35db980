/*
 * Hosts a WebView2 control that shows file previews, either by navigating straight to the file or
 * by loading a viewer page from the app's Assets/Preview folder with the file's name, size and
 * volume settings in the URL fragment. All instances share one static browser environment stored
 * under the user's local application data. Initialization is lazy, shared between concurrent
 * callers, and retried once on a fresh control if it fails. Requests and navigations are limited
 * to about: URLs and two virtual hosts, and messages from the page arrive as JSON and are raised
 * as events. Audio while unhosted is silenced and re-checked, and three idle minutes unhosted
 * release the control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VelteRix.Prototype.UI.Files.Preview.Look
{
    /// <summary>做"预览窗"的 WebView2 控件。</summary>
    public class WebPreview : Control
    {
        /// <summary>
        /// PreviewHost serves the viewer page folder and FileHost serves the previewed file's
        /// parent folder. IsInternal lets through only these two hosts and about: URLs.
        /// </summary>
        private const string PreviewHost = "zenith-preview.local";
        private const string FileHost = "zenith-file.local";

        /// <summary>
        /// One shared environment task for every instance. It is cleared by the retry path and by
        /// Park when the last counted view goes, so the next Env call creates a new one.
        /// </summary>
        private static Task<CoreWebView2Environment>? _env;
        /// <summary>
        /// Counts initialized views across all instances. _countedLive keeps each instance from
        /// adding itself more than once or removing itself twice.
        /// </summary>
        private static int _liveViews;
        private bool _countedLive;
        private WebView2? _webView;
        private bool _isInitialized;
        private string? _currentParentDir;
        /// <summary>
        /// Set while an initialization runs, so a second caller awaits that one instead of
        /// registering handlers again. It is cleared on failure, in Rebuild and in Park.
        /// </summary>
        private TaskCompletionSource<bool>? _initTcs;   // 并发共享初始化
        /// <summary>
        /// Raised on every LoadFileAsync call. A pending silence check compares its captured value
        /// and stops once a newer load has started.
        /// </summary>
        private int _loadGen;                            // 2.1 加载代数，竞态废弃用
        private bool _hosted;           // 2.82 谁在用（窗口是否可见）
        /// <summary>
        /// 180000 ms is three minutes. The timer starts only when Hosted is set to false on an
        /// initialized view.
        /// </summary>
        private readonly System.Windows.Forms.Timer _parkTimer = new System.Windows.Forms.Timer { Interval = 180000 };   // 2.82 3 分钟

        // 静音卸载脚本（幂等，可重复执行）。
        // 收尾用 remove() 而不只是移除属性：
        // 移除 src 后元素会保留下载状态为 HAVE_NOTHING 的缓冲，
        // 有些内核仅凭缓冲存在就继续认定"有活跃媒体"。
        private const string StopScript =
            "try {\r\n" +
            "        if (typeof window.stopAllMedia === 'function') { window.stopAllMedia(); }\r\n" +
            "        document.querySelectorAll('video, audio').forEach(function(m) {\r\n" +
            "            try { m.pause(); m.muted = true; m.currentTime = 0; m.removeAttribute('src'); m.load(); m.remove(); } catch(e) {}\r\n" +
            "        });\r\n" +
            "    } catch(e) {}";

        /// <summary>
        /// Receives every message key that WebMessageReceived does not handle by name.
        /// </summary>
        public event Action<string>? OnKeyAction;
        public event Action<string>? OnOpenExternalUrl;   // 页面内弹窗请求打开外链（预览弹窗的"迁移到独立窗口"用）
        /// <summary>
        /// Raised only when the page reports both a width and a height greater than zero.
        /// </summary>
        public event Action<int, int>? OnMediaSizeChanged;

        /// <summary>
        /// Written into the viewer URL with the invariant culture, so 0.5 always appears as "0.5"
        /// and never as "0,5".
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public double PrefVolume { get; set; } = 1.0;     // 调起前由调唤端写入（全局偏好 / 独立窗口继承）

        /// <summary>2.82 — 谁在用本视图（浮窗播放时浮窗触发，正常唤出时预览窗触发）。用完即可，别再切来切去。</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Hosted
        {
            get => _hosted;
            set
            {
                // Any assignment stops a pending park. Setting false on an initialized view
                // restarts the full three-minute wait, and setting true cancels it.
                _hosted = value;
                _parkTimer.Stop();
                if (!value && _isInitialized) _parkTimer.Start();   // 放下后空闲计时
            }
        }

        public event Action? OnNativeRightClick;
        public event Action<double, bool>? OnVolumeChanged;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool PrefMuted { get; set; }

        public bool IsReady => _isInitialized && _webView.CoreWebView2 != null;

        public WebPreview()
        {
            Dock = DockStyle.Fill;
            CreateView();
            // The timer stops before Park runs, so one idle period triggers at most one park.
            _parkTimer.Tick += (_, _) => { _parkTimer.Stop(); Park(); };
        }

        private void CreateView()
        {
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
        }

        /// <summary>
        /// The first call creates the environment in a per-user folder. The autoplay flag lets the
        /// viewer start media without a user gesture. Passing null as the browser folder uses the
        /// installed WebView2 runtime.
        /// </summary>
        internal static Task<CoreWebView2Environment> Env()
        {
            if (_env == null)
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenithWorkspace", "WebView2", "Preview");
                Directory.CreateDirectory(dir);
                var opts = new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required");
                _env = CoreWebView2Environment.CreateAsync(null, dir, opts);
            }
            return _env;
        }

        /// <summary>
        /// Does not rethrow. On a first failure it drops the control and the shared environment,
        /// builds a new control and tries once more. If that also fails the view stays
        /// uninitialized, so callers must check _isInitialized afterwards.
        /// </summary>
        public async Task EnsureInitializedAsync()
        {
            try
            {
                await EnsureInitializedCoreAsync();
            }
            catch (Exception ex)
            {
                // 初始化失败（宿主环境拒绝等）时丢弃旧实例，重建一次再试；不再静默吞错
                Log("WebView2 初始化失败，重建后重试：" + ex.GetType().Name + " " + ex.Message);
                try
                {
                    var old = _webView;
                    try { Controls.Remove(old); old.Dispose(); } catch { }
                    _isInitialized = false;
                    _initTcs = null;
                    _currentParentDir = null;
                    _env = null;               // 丢弃旧环境句柄，否则重建后仍拿旧环境、还是拿不到控件
                    CreateView();
                    await EnsureInitializedCoreAsync();
                    Log("WebView2 重试初始化成功");
                }
                catch (Exception ex2)
                {
                    Log("WebView2 重试仍失败：" + ex2.GetType().Name + " " + ex2.Message);
                    _isInitialized = false;
                    _initTcs = null;
                }
            }
        }

        private async Task EnsureInitializedCoreAsync()
        {
            // An already-initialized view returns at once and does not add handlers a second time.
            if (_isInitialized) return;

            // 初始化全程并发共享：第二个调用直接等第一遍，不重复注册事件
            if (_initTcs != null)
            {
                // If the first initialization fails, its TrySetException makes this await throw as
                // well. That sends the second caller into the retry path of
                // EnsureInitializedAsync.
                await _initTcs.Task;
                return;
            }
            _initTcs = new TaskCompletionSource<bool>();

            try
            {
                var env = await Env();
                await _webView.EnsureCoreWebView2Async(env);

                var core = _webView.CoreWebView2;
                // Setting Handled suppresses the browser's own menu and raises OnNativeRightClick
                // instead. Exceptions thrown by subscribers are swallowed.
                core.ContextMenuRequested += (s, e) =>
                {
                    e.Handled = true;
                    try { OnNativeRightClick?.Invoke(); } catch { }
                };
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;

                var viewerDir = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "Assets", "Preview");
                if (Directory.Exists(viewerDir))
                    core.SetVirtualHostNameToFolderMapping(
                        PreviewHost, viewerDir, CoreWebView2HostResourceAccessKind.Allow);

                // The "*" filter with every resource context routes each request through the
                // handler below.
                core.AddWebResourceRequestedFilter("*",
                    CoreWebView2WebResourceContext.All);

                core.WebResourceRequested += (sender, args) =>
                {
                    try
                    {
                        // Internal URIs pass untouched. Every other request, including one whose
                        // URI does not parse, gets an empty 403 response.
                        if (Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) && IsInternal(uri))
                            return;
                        args.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
                    }
                    catch { }
                };

                core.NavigationStarting += (s, e) =>
                {
                    // 导航到 about:blank 是终结性的（去激活/脱离播放），绝不封锁；
                    // 封锁它会让运行中的同一段音视频得以继续播放，"点了播放却不响"。
                    if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
                        return;
                    // Any non-internal navigation is cancelled. Only http and https addresses are
                    // then passed to the shell to open in the default handler, and other schemes
                    // are dropped.
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
                    {
                        if (IsInternal(uri)) return;
                        e.Cancel = true;
                        if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                            || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
                            }
                            catch { }
                        }
                    }
                };

                core.WebMessageReceived += (s, e) =>
                {
                    try
                    {
                        // Messages are JSON objects with a "key" field. Example:
                        // {"key":"volume","v":0.4,"m":1} raises OnVolumeChanged(0.4, true), and a
                        // missing v gives 1.0. Malformed JSON or wrongly typed fields are
                        // swallowed by the catch below.
                        using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                        var root = doc.RootElement;
                        if (!root.TryGetProperty("key", out var keyEl)) return;
                        var key = keyEl.GetString() ?? "";
                        if (key == "open_url" && root.TryGetProperty("url", out var urlEl))
                        {
                            OnOpenExternalUrl?.Invoke(urlEl.GetString() ?? "");
                            return;
                        }
                        if (key == "volume")
                        {
                            double vol = root.TryGetProperty("v", out var vEl) ? vEl.GetDouble() : 1.0;
                            bool muted = root.TryGetProperty("m", out var mEl) && mEl.GetInt32() == 1;
                            OnVolumeChanged?.Invoke(vol, muted);
                            return;
                        }
                        if (key == "media_size")
                        {
                            if (root.TryGetProperty("width", out var wEl) && root.TryGetProperty("height", out var hEl))
                            {
                                int w = wEl.GetInt32(), h = hEl.GetInt32();
                                if (w > 0 && h > 0) OnMediaSizeChanged?.Invoke(w, h);
                            }
                            return;
                        }
                        // The "muted" and "log" keys are ignored, and any other key goes to
                        // OnKeyAction.
                        if (key == "muted" || key == "log") return;
                        OnKeyAction?.Invoke(key);
                    }
                    catch { }
                };

                // 不可见时一旦开始出声，当场静音卸载
                core.IsDocumentPlayingAudioChanged += (s, e) =>
                {
                    try
                    {
                        // _hosted is read when the event fires, so audio that starts while the
                        // view is shown is left playing.
                        if (!_hosted && core.IsDocumentPlayingAudio)
                        {
                            Log("浮窗不可见时出现声音，立即静音卸载");
                            Silence("不可见时出声");
                        }
                    }
                    catch { }
                };

                // The flags are set before the task completes, so callers that were waiting see an
                // initialized view.
                _isInitialized = true;
                if (!_countedLive)
                {
                    _countedLive = true;
                    // The shared counter is changed with Interlocked.
                    Interlocked.Increment(ref _liveViews);
                }
                _initTcs.TrySetResult(true);
            }
            catch (Exception ex)
            {
                Log("WebView2 初始化失败：" + ex.Message);
                // The task is captured before the field is cleared. Current waiters get the
                // exception, while the next call can start a fresh attempt.
                var tcs = _initTcs;
                _initTcs = null;                 // 失败后清空，允许下次重试
                tcs.TrySetException(ex);
                throw;
            }
        }

        private static bool IsInternal(Uri uri)
        {
            // Host names are compared case-insensitively, and only the scheme is checked for
            // about: URLs.
            return uri.Scheme.Equals("about", StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals(PreviewHost, StringComparison.OrdinalIgnoreCase)
                || uri.Host.Equals(FileHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 加载一个文件进行预览。
        /// kind 为 pdf / htmlfile 时直接打开文件，其余交给预览壳页面。
        /// </summary>
        public async Task<bool> LoadFileAsync(string filePath, string kind, string? chromeInfo = null, bool multi = false, bool cover = false)
        {
            // The generation is raised before the await, so a silence check still pending from an
            // earlier Silence call stops instead of acting on the new content.
            _loadGen++;                                  // 2.1 加载代数（竞态废弃用）
            await EnsureInitializedAsync();
            // Returns false rather than throwing when even the retried initialization failed.
            if (!_isInitialized || _webView.CoreWebView2 == null) return false;
            try
            {
                var core = _webView.CoreWebView2;
                // Silence leaves the core muted, so every new load turns sound back on.
                core.IsMuted = false;                    // 解静音新文件
                var parentDir = Path.GetDirectoryName(filePath) ?? "";
                var name = Path.GetFileName(filePath);

                long fileSize = 0;
                // If the size cannot be read it stays 0 and displays as "0 B".
                try { fileSize = new FileInfo(filePath).Length; } catch { }
                string sizeStr = FormatFileSize(fileSize);

                // The file host maps one folder at a time and is remapped only when the parent
                // folder changes. If the folder does not exist, the mapping stays cleared and
                // _currentParentDir is reset, so the next load tries again.
                if (!string.Equals(_currentParentDir, parentDir, StringComparison.OrdinalIgnoreCase))
                {
                    try { core.ClearVirtualHostNameToFolderMapping(FileHost); } catch { }
                    _currentParentDir = null;
                    if (Directory.Exists(parentDir))
                    {
                        core.SetVirtualHostNameToFolderMapping(
                            FileHost, parentDir,
                            CoreWebView2HostResourceAccessKind.Allow);
                        _currentParentDir = parentDir;
                    }
                }

                if (kind == "pdf" || kind == "htmlfile")
                {
                    // PDF and HTML files are opened directly through FileHost, which relies on the
                    // folder mapping above. The file name is percent-escaped so spaces and other
                    // reserved characters survive.
                    core.Navigate(
                        "https://" + FileHost + "/" + Uri.EscapeDataString(name));
                }
                else
                {
                    // The TickCount64 query value gives each load a distinct URL, and the fragment
                    // carries the settings. Example: PrefVolume 0.5 and PrefMuted false give
                    // "vol=0.5&mut=0", and "&cover=1" is added only when cover is set.
                    var url = $"https://{PreviewHost}/viewer.html?v={Environment.TickCount64}#kind={kind}&name={Uri.EscapeDataString(name)}&size={Uri.EscapeDataString(sizeStr)}&vol={PrefVolume.ToString(CultureInfo.InvariantCulture)}&mut={(PrefMuted ? 1 : 0)}{(cover ? "&cover=1" : "")}";
                    core.Navigate(url);
                }

                if (chromeInfo != null)
                    _ = SetChromeInfoAsync(chromeInfo, multi);
                return true;
            }
            catch (Exception ex)
            {
                Log("LoadFileAsync 失败：" + ex.Message);
                return false;
            }
        }

        /// <summary>预览窗开着时，转播的滚轮/空格：代替真实滚动区滚一段"屏"。</summary>
        public void ScrollBy(int dy)
        {
            try
            {
                // Scrolls the .doc-scroll element if there is one, otherwise the document's
                // scrolling element, by dy pixels. The script is not awaited.
                if (_webView.CoreWebView2 == null) return;
                _webView.CoreWebView2.ExecuteScriptAsync(
                    $"(function(){{var e=document.querySelector('.doc-scroll')||document.scrollingElement||document.documentElement;e.scrollBy(0,{dy});}})();");
            }
            catch { }
        }
        // 2.5：浮层文件信息（"高清图片 · 1316×632 · 640×317"）
        public async Task SetChromeInfoAsync(string text, bool multi)
        {
            try
            {
                if (_webView.CoreWebView2 == null) return;
                // The text is JSON-serialized so that quotes and non-ASCII characters land in the
                // script as a valid string literal.
                var js = $"window.setChromeInfo && window.setChromeInfo({JsonSerializer.Serialize(text)}, {(multi ? "true" : "false")});";
                await _webView.CoreWebView2.ExecuteScriptAsync(js);
            }
            catch { }
        }

        public void Silence(string reason)
        {
            // 静音 + 停止脚本 + 导航到 about:blank；
            //   约 300ms 后探测"发声状态"：
            //   探到还在播 → 再静音 + 再导航一次；仍在播 → 重建控件兜底
            if (!_isInitialized || _webView.CoreWebView2 == null) return;
            var core = _webView.CoreWebView2;
            try
            {
                // Muting comes first so sound stops at once, before the script runs or the
                // navigation completes. NavigationStarting always lets about:blank through.
                core.IsMuted = true;
                core.ExecuteScriptAsync(StopScript);     // 协作源能停就停（fire-and-forget）
                core.Navigate("about:blank");
                Log("静音卸载（" + reason + "）");
            }
            catch (Exception ex)
            {
                Log("静音卸载失败（" + reason + "）：" + ex.Message);
                // If any step throws, the control is rebuilt at once and no check follows.
                Rebuild("静音失败，" + reason);
                return;
            }
            // The check is started without awaiting and captures the current load generation.
            VerifySilentAsync(reason, 1, _loadGen);
        }

        private async Task VerifySilentAsync(string reason, int attempt, int gen)
        {
            await Task.Delay(300);
            // The check gives up if the control is disposed, a newer file has loaded, or the view
            // is hosted again, since sound is then wanted.
            if (IsDisposed || _webView.CoreWebView2 == null || gen != _loadGen || _hosted) return;
            bool playing;
            try { playing = _webView.CoreWebView2.IsDocumentPlayingAudio; }
            catch { return; }    // 内核已销毁
            Log($"300ms 后 IsDocumentPlayingAudio={playing}（第{attempt}次，{reason}）");
            if (!playing) return;
            // A first positive check mutes and navigates again and checks once more after another
            // 300 ms. A second positive result rebuilds the control, so there are at most two
            // checks, about 600 ms in all.
            if (attempt == 1)
            {
                _webView.CoreWebView2.IsMuted = true;
                _webView.CoreWebView2.Navigate("about:blank");
                await VerifySilentAsync(reason, 2, gen);
                return;
            }
            Rebuild("再次导航仍在出声，" + reason);
        }

        /// <summary>
        /// Removes this view from the live count. Unlike Park it keeps the shared environment, so
        /// the new control reuses it and initialization starts in the background.
        /// </summary>
        private void Rebuild(string reason)
        {
            Log("重建 WebView2 控件：" + reason);
            if (_countedLive)
            {
                _countedLive = false;
                Interlocked.Decrement(ref _liveViews);
            }
            var old = _webView;
            try
            {
                Controls.Remove(old);
                old.Dispose();
            }
            catch (Exception ex)
            {
                Log("销毁旧控件失败：" + ex.Message);
            }
            _isInitialized = false;
            _initTcs = null;
            _currentParentDir = null;
            CreateView();
            _ = EnsureInitializedAsync();    // 新控件共享环境快，先建起来以便下次使用
        }

        /// <summary>2.82 空闲 3 分钟：浮窗放下后卸载本视图释放内存/进程，下次唤出重建即可。</summary>
        private void Park()
        {
            // Skips the park if the view was hosted again before the timer fired, or was never
            // initialized.
            if (IsDisposed || _hosted || !_isInitialized) return;
            Log("2.82 空闲 3 分钟：释放 WebView2 控件");
            var old = _webView;
            try { Controls.Remove(old); old.Dispose(); } catch (Exception ex) { Log("释放控件失败：" + ex.Message); }
            _isInitialized = false;
            _initTcs = null;
            _currentParentDir = null;
            if (_countedLive)
            {
                _countedLive = false;
                // Once the count reaches zero or below, it is reset to 0 and the environment is
                // dropped, so the next Env call creates a new one.
                if (Interlocked.Decrement(ref _liveViews) <= 0)
                {
                    _liveViews = 0;
                    _env = null;    // 最后一个存活控件释放后即释放环境，下次唤出重建
                }
            }
            // The new control stays uninitialized until the next LoadFileAsync call.
            CreateView();
        }

        /// 程序退出：立刻卸载内容，尽快停止出声
        public void SilenceForExit()
        {
            try
            {
                // Unlike Silence, this only mutes and navigates to blank, with no check afterwards
                // and no rebuild.
                if (!_isInitialized || _webView.CoreWebView2 == null) return;
                _webView.CoreWebView2.IsMuted = true;
                _webView.CoreWebView2.Navigate("about:blank");
                Log("程序退出：静音卸载");
            }
            catch { }
        }

        /// <summary>预览窗隐藏/关闭时：立刻静音卸载内容，绝不残留后台播放。</summary>
        public void UnloadPreview()
        {
            Silence("卸载");
        }

        /// <summary>通知页面开始播放媒体</summary>
        public void StartMedia()
        {
            // Calls the page function only if the page defines it. The script result is not
            // awaited.
            try { if (IsReady) _webView.CoreWebView2.ExecuteScriptAsync("if (typeof zenithStart === 'function') zenithStart();"); } catch { }
        }

        /// <summary>预览窗包（2.54）：空格经它切换播放</summary>
        public void TogglePlay()
        {
            try { if (IsReady) _webView.CoreWebView2.ExecuteScriptAsync("if (typeof togglePlay === 'function') togglePlay();"); } catch { }
        }

        /// <summary>自动检查探针，勿用于正常显示</summary>
        public async Task<string> DebugMediaStateAsync()
        {
            try
            {
                if (!IsReady) return "未就绪";
                // ExecuteScriptAsync returns its result JSON-encoded, so a string result comes
                // back wrapped in quotes.
                return await _webView.CoreWebView2.ExecuteScriptAsync(
                    "(function(){var m=document.querySelector('video,audio');return m?((m.paused?'暂停':'播放')+' t='+m.currentTime.toFixed(2)+' 静音='+m.muted+' 预加载='+m.preload):'无媒体';})()");
            }
            catch (Exception ex) { return "异常 " + ex.Message; }
        }

        /// <summary>自动检查探针：合成两次右键按下</summary>
        public void DebugSimulateRightDoubleClick()
        {
            try
            {
                if (!IsReady) return;
                _webView.CoreWebView2.ExecuteScriptAsync(
                    "(function(){var o={button:2,clientX:100,clientY:100,bubbles:true};document.dispatchEvent(new MouseEvent('mousedown',o));document.dispatchEvent(new MouseEvent('mousedown',o));})()");
            }
            catch { }
        }

        // 内核级"是否仍有活跃音频"探针，给检查用
        public bool IsPlayingAudioNow()
        {
            // Returns false when the view is uninitialized or the core throws.
            try { return _isInitialized && _webView.CoreWebView2 != null && _webView.CoreWebView2.IsDocumentPlayingAudio; }
            catch { return false; }
        }

        private static void Log(string line)
        {
            try
            {
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ZenithWorkspace");
                Directory.CreateDirectory(dir);
                // Appends a line with a millisecond timestamp. Any failure is ignored, so logging
                // never breaks the caller.
                File.AppendAllText(Path.Combine(dir, "ql_media.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] {line}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Each unit step is 1024, and the current culture formats the number. For example, 1536
        /// bytes gives 1.5 KB with one decimal, while sizes from 1 GB up use two decimals.
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("F1") + " KB";
            if (bytes < 1024 * 1024 * 1024) return (bytes / (1024.0 * 1024.0)).ToString("F1") + " MB";
            return (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("F2") + " GB";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped first so Park cannot fire during disposal. The view is then
                // silenced, uncounted and disposed, but the shared environment is kept.
                _parkTimer.Stop();
                _parkTimer.Dispose();
                try { SilenceForExit(); } catch { }
                if (_countedLive)
                {
                    _countedLive = false;
                    Interlocked.Decrement(ref _liveViews);
                }
                _webView.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
