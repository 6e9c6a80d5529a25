// Stand-in for the Windows platform head (WinUI and MauiWinUIApplication): builds the app with
// MauiProgram, creates its window the way Windows does (so the --auto-sync and
// --uninstall-cleanup launches take their own paths), raises the window's Created event, serves the
// BlazorWebView of a normal launch on a loopback URL, and ends the process on Application.Quit().
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Mirelin.Maui;

namespace Mirelin.Host;

public sealed class HostApplication : IPlatformApplication
{
    private HostApplication(MauiApp app)
    {
        Services = app.Services;
        Application = Services.GetRequiredService<IApplication>();
    }

    public IServiceProvider Services { get; }

    public IApplication Application { get; }

    /// <summary>
    /// The window of this launch; its page holds the BlazorWebView on a normal launch.
    /// </summary>
    public Window? Window { get; private set; }

    /// <summary>
    /// Runs the launch as Windows would. On a normal launch the UI is served at
    /// <paramref name="uiUrl"/>; the other launches end the process themselves.
    /// </summary>
    public static async Task<HostApplication> StartAsync(Uri uiUrl, Action? quit = null)
    {
        var app = MauiProgram.CreateMauiApp();
        var host = new HostApplication(app);
        IPlatformApplication.Current = host;

        var context = new MauiContext(host.Services);
        var handler = new QuitHandler(quit ?? (() => Environment.Exit(0)));
        handler.SetMauiContext(context);
        host.Application.Handler = handler;

        host.Window = (Window)host.Application.CreateWindow(new ActivationState(context));
        ((IWindow)host.Window).Created();

        if (host.Window.Page is ContentPage { Content: BlazorWebView webView })
            await webView.StartAsync(host.Services, uiUrl);

        return host;
    }

    /// <summary>
    /// Application.Quit() sends the platform handler its "Terminate" command; here that ends the
    /// process.
    /// </summary>
    private sealed class QuitHandler(Action quit) : ElementHandler<IApplication, object>(
        ElementMapper,
        new CommandMapper<IApplication, QuitHandler>(ElementCommandMapper) { ["Terminate"] = (h, _, _) => h._quit() })
    {
        private readonly Action _quit = quit;

        protected override object CreatePlatformElement() => new();
    }
}
