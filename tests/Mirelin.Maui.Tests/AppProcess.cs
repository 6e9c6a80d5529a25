/*
 * Starts the Host as its own dotnet process and hands it the data folder, a UI address on a free
 * loopback port, the server address and the offline flag through environment variables. Output and
 * error lines are gathered into one buffer. The first line holding "running at" completes the task
 * that StartAsync waits on. RunAsync instead passes command-line arguments and waits for the exit
 * code. Disposal kills the process tree if it is still running.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Mirelin.Maui.Tests;

/// <summary>
/// The program as a user starts it: the Host (the platform head) in a process of its own, over its
/// own data folder.
/// </summary>
public sealed class AppProcess : IAsyncDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting StartAsync does not run on the
    /// output-reading thread inside OnOutput.
    /// </summary>
    private readonly TaskCompletionSource _running = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private AppProcess(string dataDirectory, Uri? apiBaseUrl, string[] args, bool offline = false)
    {
        UiUrl = new Uri($"http://127.0.0.1:{FreePort()}/");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (var arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["MIRELIN_DATA_DIR"] = dataDirectory;
        start.Environment["MIRELIN_UI_URL"] = UiUrl.ToString();
        // Without a server address a fixed loopback address is passed, so the variable is always
        // set.
        start.Environment["MIRELIN_API_BASE_URL"] = apiBaseUrl?.ToString() ?? "http://127.0.0.1:9/";
        start.Environment["MIRELIN_OFFLINE"] = offline ? "1" : "0";

        _process = Process.Start(start)!;
        // The handlers are attached before reading begins below, so no early line, such as the
        // "running at" one, is missed.
        _process.OutputDataReceived += (_, e) => OnOutput(e.Data);
        _process.ErrorDataReceived += (_, e) => OnOutput(e.Data);
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public Uri UiUrl { get; }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public static string NewDataDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mirelin-app-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// A normal launch: returns once the UI is served.
    /// </summary>
    public static async Task<AppProcess> StartAsync(string dataDirectory, Uri? apiBaseUrl = null, bool offline = false)
    {
        var app = new AppProcess(dataDirectory, apiBaseUrl, [], offline);
        // Throws TimeoutException if no "running at" line arrives within 60 seconds.
        await app._running.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return app;
    }

    /// <summary>
    /// A launch that ends by itself: returns its exit code.
    /// </summary>
    public static async Task<int> RunAsync(string dataDirectory, Uri? apiBaseUrl, params string[] args)
    {
        await using var app = new AppProcess(dataDirectory, apiBaseUrl, args);
        return await app.WaitForExitAsync();
    }

    public async Task<int> WaitForExitAsync()
    {
        await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return _process.ExitCode;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. The listener is disposed on return, which
        // leaves the port for the app to bind.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private void OnOutput(string? line)
    {
        if (line is null)
            return;
        lock (_output)
            _output.AppendLine(line);
        // TrySetResult makes any later matching line a no-op.
        if (line.Contains("running at"))
            _running.TrySetResult();
    }

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            // Kill(true) ends the process and its children, and the wait makes sure they are gone
            // before the handle is disposed.
            _process.Kill(true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
    }
}
