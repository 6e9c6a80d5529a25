// Stand-in for the Windows platform head: see HostApplication and README.
using System.Runtime.InteropServices;
using Mirelin.Host;

PlatformEssentials.Install(PlatformEssentials.DefaultDataDirectory());

// The scheduler stand-in (stubs/schtasks) is found on the PATH, as schtasks is on Windows.
Environment.SetEnvironmentVariable("PATH", Path.Combine(AppContext.BaseDirectory, "schtasks") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

var url = new Uri(Environment.GetEnvironmentVariable("MIRELIN_UI_URL") is { Length: > 0 } setting ? setting : "http://127.0.0.1:5090/");
var host = await HostApplication.StartAsync(url);
if (host.Window?.Page is Microsoft.Maui.Controls.ContentPage { Content: Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView })
    Console.WriteLine($"Mirelin is running at {url}");

// Ctrl+C and SIGTERM end the app, as closing its window does on Windows.
var closed = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => closed.TrySetResult());
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => closed.TrySetResult());
await closed.Task;
