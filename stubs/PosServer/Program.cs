// Stand-in for the shop's web server: see README.
// dotnet run --project stubs/PosServer -- --urls http://127.0.0.1:5080 [--page-size N]
// State: MIRELIN_SERVER_DATA_DIR, else data/ under the working directory (dotnet run: stubs/PosServer).
using Mirelin.PosServer;

var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
var url = settings["urls"] ?? "http://127.0.0.1:5080";
var dataDirectory = Path.GetFullPath(Environment.GetEnvironmentVariable("MIRELIN_SERVER_DATA_DIR") is { Length: > 0 } configured ? configured : "data");
await using var app = await PosServerApp.StartAsync(url, dataDirectory, int.TryParse(settings["page-size"], out var pageSize) ? pageSize : 0);
Console.WriteLine($"PosServer listening on {string.Join(", ", app.Urls)}; state in {dataDirectory}");
await app.WaitForShutdownAsync();
