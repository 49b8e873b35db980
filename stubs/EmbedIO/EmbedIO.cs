// Stands in for the EmbedIO 3.x web server (the package is not served): the members TransferServer calls, over System.Net.HttpListener.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using EmbedIO.Actions;

namespace EmbedIO
{
    public enum HttpVerbs { Any, Delete, Get, Head, Options, Patch, Post, Put }

    // Both modes run on System.Net.HttpListener here.
    public enum HttpListenerMode { EmbedIO, Microsoft }

    public enum WebServerState { Created, Loading, Listening, Stopping, Stopped }

    public delegate Task RequestHandlerCallback(IHttpContext context);

    public delegate void WebServerStateChangedEventHandler(object sender, WebServerStateChangedEventArgs e);

    public sealed class WebServerStateChangedEventArgs(WebServerState oldState, WebServerState newState) : EventArgs
    {
        public WebServerState OldState { get; } = oldState;
        public WebServerState NewState { get; } = newState;
    }

    public interface IHttpContext
    {
        IHttpRequest Request { get; }
        /// <summary>
        /// Here the response is System.Net's HttpListenerResponse itself, where EmbedIO gives
        /// handlers its own IHttpResponse wrapper, so code written against this stub uses
        /// HttpListener members.
        /// </summary>
        HttpListenerResponse Response { get; }
    }

    public interface IHttpRequest
    {
        IPEndPoint RemoteEndPoint { get; }
        Uri Url { get; }
        string HttpMethod { get; }
        NameValueCollection Headers { get; }
        // Decoded as UTF-8, as EmbedIO does (HttpListener itself decodes with the request's or the system's code page).
        NameValueCollection QueryString { get; }
        Stream InputStream { get; }
    }

    public static class HttpContextExtensions
    {
        public static async Task SendStringAsync(this IHttpContext context, string content, string contentType, Encoding encoding)
        {
            var bytes = encoding.GetBytes(content);
            context.Response.ContentType = contentType + "; charset=" + encoding.WebName;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }
    }

    public sealed class WebServerOptions
    {
        public List<string> UrlPrefixes { get; } = new();
        public HttpListenerMode Mode { get; private set; }

        public WebServerOptions WithUrlPrefix(string urlPrefix) { UrlPrefixes.Add(urlPrefix); return this; }
        /// <summary>
        /// Nothing in this stub reads the stored mode, and only UrlPrefixes reach the listener.
        /// </summary>
        public WebServerOptions WithMode(HttpListenerMode mode) { Mode = mode; return this; }
    }

    public sealed class WebServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly List<ActionModule> _modules = new();
        private WebServerState _state = WebServerState.Created;

        public event WebServerStateChangedEventHandler? StateChanged;

        public WebServerState State
        {
            get => _state;
            private set
            {
                var old = _state;
                _state = value;
                if (old != value) StateChanged?.Invoke(this, new WebServerStateChangedEventArgs(old, value));
            }
        }

        public WebServer(Func<WebServerOptions, WebServerOptions> configure)
        {
            foreach (var prefix in configure(new WebServerOptions()).UrlPrefixes) _listener.Prefixes.Add(prefix);
        }

        public WebServer WithModule(ActionModule module)
        {
            _modules.Add(module);
            return this;
        }

        // The listener binds before the first await, so a caller that does not await sees the port open once this returns.
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            State = WebServerState.Loading;
            _listener.Start();
            State = WebServerState.Listening;
            using (cancellationToken.Register(() => { try { _listener.Stop(); } catch (ObjectDisposedException) { } }))
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested || !_listener.IsListening) { break; }
                    _ = Task.Run(() => HandleAsync(ctx));
                }
            }
            State = WebServerState.Stopped;
        }

        private async Task HandleAsync(HttpListenerContext ctx)
        {
            var context = new ListenerContext(ctx);
            try
            {
                var module = _modules.FirstOrDefault(m => m.Matches(context));
                if (module == null) ctx.Response.StatusCode = 404;
                else await module.Handler(context).ConfigureAwait(false);
            }
            catch (Exception)
            {
                try { ctx.Response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            if (_state == WebServerState.Listening) State = WebServerState.Stopping;
            try { _listener.Close(); } catch (ObjectDisposedException) { }
            State = WebServerState.Stopped;
        }

        private sealed class ListenerContext(HttpListenerContext ctx) : IHttpContext, IHttpRequest
        {
            private NameValueCollection? _query;

            public IHttpRequest Request => this;
            public HttpListenerResponse Response => ctx.Response;
            public IPEndPoint RemoteEndPoint => ctx.Request.RemoteEndPoint;
            public Uri Url => ctx.Request.Url;
            public string HttpMethod => ctx.Request.HttpMethod;
            public NameValueCollection Headers => ctx.Request.Headers;
            public Stream InputStream => ctx.Request.InputStream;

            public NameValueCollection QueryString
            {
                get
                {
                    if (_query != null) return _query;
                    _query = new NameValueCollection();
                    foreach (var pair in Url.Query.TrimStart('?').Split('&'))
                    {
                        if (pair.Length == 0) continue;
                        int eq = pair.IndexOf('=');
                        string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
                        _query.Add(Decode(eq < 0 ? pair : pair.Substring(0, eq)), eq < 0 ? "" : Decode(pair.Substring(eq + 1)));
                    }
                    return _query;
                }
            }
        }
    }
}

namespace EmbedIO.Actions
{
    public sealed class ActionModule(string baseRoute, HttpVerbs verb, RequestHandlerCallback handler)
    {
        internal RequestHandlerCallback Handler => handler;

        internal bool Matches(IHttpContext context) =>
            context.Request.Url.AbsolutePath.StartsWith(baseRoute, StringComparison.Ordinal)
            && (verb == HttpVerbs.Any || string.Equals(verb.ToString(), context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase));
    }
}
