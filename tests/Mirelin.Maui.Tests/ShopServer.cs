using Microsoft.AspNetCore.Builder;
using Mirelin.PosServer;

namespace Mirelin.Maui.Tests;

/// <summary>
/// The shop's server (the PosServer stand-in) on a free loopback port, from its seed.
/// </summary>
public sealed class ShopServer : IAsyncDisposable
{
    public const string Slug = "demo";
    public const string AdminEmail = "admin@demo.test";
    public const string AdminPassword = "Admin#2024";

    private readonly WebApplication _app;

    private ShopServer(WebApplication app, Uri url)
    {
        _app = app;
        Url = url;
    }

    public Uri Url { get; }

    /// <summary>pageSize: ids per change-feed page (0: each feed in one page).</summary>
    public static async Task<ShopServer> StartAsync(int pageSize = 0)
    {
        var url = new Uri($"http://127.0.0.1:{AppProcess.FreePort()}/");
        return new ShopServer(await PosServerApp.StartAsync(url.ToString().TrimEnd('/'), AppProcess.NewDataDirectory(), pageSize), url);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
