// Stands in for Microsoft.Web.WebView2 (Core and WinForms): its host, Edge's WebView2 runtime, is a Windows program Linux lacks, so environments fail to be created as they do without it, and the control only paints its background.
namespace Microsoft.Web.WebView2.Core
{
    /// <summary>What CoreWebView2Environment.CreateAsync throws when no WebView2 runtime is installed.</summary>
    public sealed class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException()
            : base("Couldn't find a compatible Webview2 Runtime installation to host WebViews.", new FileNotFoundException("WebView2 runtime")) { }
    }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2WebResourceContext { All, Document, Stylesheet, Image, Media, Font, Script, XmlHttpRequest, Fetch, TextTrack, EventSource, Websocket, Manifest, SignedExchange, Ping, CspViolationReport, Other }

    public sealed class CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null)
    {
        public string? AdditionalBrowserArguments { get; set; } = additionalBrowserArguments;
    }

    /// <summary>
    /// The browser process behind every WebView. Without the runtime none can be created, so no
    /// instance of it, of its controllers or of CoreWebView2 ever exists here.
    /// </summary>
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }

        /// <summary>
        /// Every call fails here, whatever folders or options are passed; WebView2 fails this way
        /// only when no runtime is found, and otherwise starts the browser process and returns its
        /// environment.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null) =>
            Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException());

        public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr parentWindow) =>
            Task.FromException<CoreWebView2Controller>(new WebView2RuntimeNotFoundException());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) =>
            new(content, statusCode, reasonPhrase, headers);
    }

    public sealed class CoreWebView2Controller
    {
        private CoreWebView2Controller() { }

        public CoreWebView2 CoreWebView2 { get; } = null!;
        public bool IsVisible { get; set; }
        public void Close() { }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2CookieManager
    {
        /// <summary>
        /// Does nothing here; in WebView2 it deletes all cookies of the profile.
        /// </summary>
        public void DeleteAllCookies() { }
    }

    /// <summary>A page's browser; never created without the runtime (see CoreWebView2Environment).</summary>
    public sealed class CoreWebView2
    {
        private CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2CookieManager CookieManager { get; } = new();
        public CoreWebView2Environment Environment { get; } = null!;
        public string Source { get; private set; } = "about:blank";
        public bool IsMuted { get; set; }
        public bool IsDocumentPlayingAudio => false;

        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<object>? IsDocumentPlayingAudioChanged;

        /// <summary>
        /// Each of these calls throws here, where WebView2 would navigate, run the script, post the
        /// message, capture the page or change the mapping or filter.
        /// </summary>
        public void Navigate(string uri) => throw new WebView2RuntimeNotFoundException();
        public Task<string> ExecuteScriptAsync(string javaScript) => throw new WebView2RuntimeNotFoundException();
        public void PostWebMessageAsJson(string webMessageAsJson) => throw new WebView2RuntimeNotFoundException();
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream) => throw new WebView2RuntimeNotFoundException();
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => throw new WebView2RuntimeNotFoundException();
        public void ClearVirtualHostNameToFolderMapping(string hostName) => throw new WebView2RuntimeNotFoundException();
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) => throw new WebView2RuntimeNotFoundException();
    }

    public sealed class CoreWebView2File
    {
        private CoreWebView2File() { }
        public string Path { get; } = "";
    }

    public sealed class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; }
        public int HttpStatusCode { get; }
    }

    public sealed class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        public bool IsNewDocument { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; } = "";
        public IReadOnlyList<object>? AdditionalObjects { get; }
        /// <summary>
        /// Always throws here; WebView2 throws this only when the message is not a string, and
        /// otherwise returns the string.
        /// </summary>
        public string TryGetWebMessageAsString() => throw new ArgumentException("The message is not a string.");
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri { get; } = "";
    }

    public sealed class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
    {
        public Stream? Content { get; } = content;
        public int StatusCode { get; } = statusCode;
        public string ReasonPhrase { get; } = reasonPhrase;
        public string Headers { get; } = headers;
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    /// <summary>The WebView2 control: paints DefaultBackgroundColor; CoreWebView2 stays null because initialising fails without the runtime.</summary>
    public class WebView2 : Control
    {
        private Color _background = Color.White;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Always null here; WebView2 gives the control's CoreWebView2 once initialisation has
        /// finished.
        /// </summary>
        public CoreWebView2? CoreWebView2 => null;
        /// <summary>
        /// Only stored here; WebView2 applies it to the page's zoom.
        /// </summary>
        public double ZoomFactor { get; set; } = 1.0;
        /// <summary>
        /// Setting it only stores the value here; in WebView2, setting Source starts initialisation
        /// if needed and navigates to the address.
        /// </summary>
        public Uri? Source { get; set; }

        public Color DefaultBackgroundColor
        {
            get => _background;
            set { _background = value; Invalidate(); }
        }

        /// <summary>Ends as creating the environment does: with no runtime no environment exists to be given, and making one fails.</summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            environment ??= await CoreWebView2Environment.CreateAsync().ConfigureAwait(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(_background);
            base.OnPaint(e);
        }
    }
}
