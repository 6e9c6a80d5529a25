// Stand-in for the MAUI BlazorWebView package: the control as MainPage.xaml declares it. On Windows
// its handler shows the host page in WebView2; here StartAsync serves it to a browser on a loopback
// address (LoopbackWebViewManager).
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public class BlazorWebView : View
{
    /// <summary>
    /// Path of the host page, relative to the app's folder; its folder holds the static files.
    /// </summary>
    public string? HostPage { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = new();

    /// <summary>
    /// Serves the host page and the root components at <paramref name="baseUri"/> until the process
    /// ends.
    /// </summary>
    public async Task StartAsync(IServiceProvider services, Uri baseUri)
    {
        var hostPage = Path.Combine(AppContext.BaseDirectory, HostPage ?? "wwwroot/index.html");
        var manager = await LoopbackWebViewManager.StartAsync(services, baseUri, hostPage);

        foreach (var component in RootComponents)
        {
            await manager.Dispatcher.InvokeAsync(() =>
                manager.AddRootComponentAsync(component.ComponentType!, component.Selector!, ParameterView.Empty));
        }
    }
}

public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}
