// Stand-in for the WebView2 bridge of the MAUI BlazorWebView package. A subclass of the real
// WebViewManager: the host page and static files are served over HTTP on a loopback address, and
// the IPC messages that WebView2 carries with postMessage go over a WebSocket. A script injected
// into the host page gives blazor.webview.js the window.external it expects and starts Blazor.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class LoopbackWebViewManager : WebViewManager
{
    private static readonly PathString SocketPath = "/_webview/ipc";

    private const string BridgeScript = """
        <script>
        (function () {
            var callbacks = [], queue = [];
            var socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '/_webview/ipc');
            socket.onopen = function () { queue.splice(0).forEach(function (m) { socket.send(m); }); };
            socket.onmessage = function (e) { callbacks.forEach(function (c) { c(e.data); }); };
            window.external = {
                sendMessage: function (m) { socket.readyState === 1 ? socket.send(m) : queue.push(m); },
                receiveMessage: function (c) { callbacks.push(c); }
            };
            document.addEventListener('DOMContentLoaded', function () { Blazor.start(); });
        })();
        </script>
        """;

    private readonly Uri _baseUri;
    private readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>(new() { SingleReader = true });
    private WebSocket? _socket;

    private LoopbackWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files, string hostPage)
        : base(services, Dispatcher.CreateDefault(), baseUri, files, new JSComponentConfigurationStore(), hostPage)
    {
        _baseUri = baseUri;
    }

    public static async Task<LoopbackWebViewManager> StartAsync(IServiceProvider services, Uri baseUri, string hostPagePath)
    {
        var root = Path.GetDirectoryName(hostPagePath)!;
        var manager = new LoopbackWebViewManager(services, baseUri, new PhysicalFileProvider(root), Path.GetFileName(hostPagePath));

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(baseUri.GetLeftPart(UriPartial.Authority));
        var app = builder.Build();
        app.UseWebSockets();
        app.Map(SocketPath, socket => socket.Run(manager.AcceptAsync));
        app.Run(manager.ServeAsync);
        await app.StartAsync();
        _ = manager.SendLoopAsync();
        return manager;
    }

    /// <summary>
    /// Page navigations fall back on the host page, so client-side routes load the app. The query
    /// string is dropped, as the WebView2 manager does ("font.woff2?v2" is the file "font.woff2").
    /// </summary>
    private async Task ServeAsync(HttpContext context)
    {
        var url = new Uri(_baseUri, context.Request.Path.ToUriComponent()).ToString();
        var isPage = context.Request.Headers.Accept.ToString().Contains("text/html");

        if (!TryGetResponseContent(url, isPage, out var status, out _, out var content, out var headers))
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        context.Response.StatusCode = status;
        foreach (var (name, value) in headers)
            context.Response.Headers[name] = value;

        await using (content)
        {
            if (!context.Response.ContentType?.StartsWith("text/html") ?? true)
            {
                await content.CopyToAsync(context.Response.Body);
                return;
            }

            var html = await new StreamReader(content).ReadToEndAsync();
            var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            html = head < 0 ? BridgeScript + html : html.Insert(head + "<head>".Length, BridgeScript);
            context.Response.Headers.ContentLength = null;
            await context.Response.WriteAsync(html);
        }
    }

    /// <summary>
    /// One page is attached at a time: a new connection (a reload) takes over from the old one.
    /// </summary>
    private async Task AcceptAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        _socket = socket;
        var buffer = new byte[16 * 1024];
        var message = new MemoryStream();

        while (socket.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
                break;
            }

            if (result.MessageType == WebSocketMessageType.Close)
                break;

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;

            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            await Dispatcher.InvokeAsync(() => MessageReceived(_baseUri, text));
        }
    }

    private async Task SendLoopAsync()
    {
        await foreach (var message in _outgoing.Reader.ReadAllAsync())
        {
            var socket = _socket;
            if (socket?.State != WebSocketState.Open)
                continue;

            try
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
                // The page went away; the next one attaches afresh.
            }
        }
    }

    protected override void SendMessage(string message) => _outgoing.Writer.TryWrite(message);

    /// <summary>
    /// WebView2 would load the address itself; a browser is pointed at it by the user.
    /// </summary>
    protected override void NavigateCore(Uri absoluteUri) => Console.WriteLine($"Navigate: {absoluteUri}");
}
