/*
 * Prepares the POS server's data folder to offer a higher version, with a package and its SHA-256.
 * It then checks that the app's update service finds that version and installs the package only
 * when the hash matches. A mismatched hash must leave the updates folder empty, and the right one
 * must leave exactly the served bytes there.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Mirelin.Maui.Services.Update;
using Mirelin.PosServer;

namespace Mirelin.Maui.Tests;

/// <summary>
/// An update offered by the shop's server as its README says: the version block in state.json and
/// the package in downloads/.
/// </summary>
public sealed class UpdateTests
{
    [Fact]
    public async Task HigherVersionIsFoundAndItsPackageDownloadedOnlyWhenItsHashMatches()
    {
        var url = $"http://127.0.0.1:{AppProcess.FreePort()}";
        var data = AppProcess.NewDataDirectory();
        // The server is started and stopped once so that state.json exists in the data folder
        // before it is edited.
        await (await PosServerApp.StartAsync(url, data)).DisposeAsync();
        var package = new byte[4096];
        Random.Shared.NextBytes(package);
        Directory.CreateDirectory(Path.Combine(data, "downloads"));
        await File.WriteAllBytesAsync(Path.Combine(data, "downloads", "Mirelin-1.1.0.exe"), package);
        var state = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(data, "state.json")))!;
        state["version"]!["enabled"] = true;
        state["version"]!["latestVersion"] = "1.1.0";
        state["version"]!["downloadUrl"] = url + "/downloads/Mirelin-1.1.0.exe";
        // This is the hex hash of the exact bytes written above, which the app must check the
        // download against.
        state["version"]!["sha256"] = Convert.ToHexString(SHA256.HashData(package));
        await File.WriteAllTextAsync(Path.Combine(data, "state.json"), state.ToJsonString());
        await using var server = await PosServerApp.StartAsync(url, data);

        TestPlatform.Install();
        Environment.SetEnvironmentVariable("MIRELIN_API_BASE_URL", url + "/");
        var updates = MauiProgram.CreateMauiApp().Services.GetRequiredService<AppUpdateService>();
        var check = await updates.CheckAsync();
        Assert.True(check.UpdateAvailable, check.Message);
        var manifest = check.Manifest!;
        var folder = Path.Combine(FileSystem.AppDataDirectory, "Mirelin", "Updates");

        var sha256 = manifest.Sha256;
        // The hash is replaced with one that does not match the random package, so the install
        // must be refused.
        manifest.Sha256 = new string('0', 64);
        var refused = await updates.InstallAsync(manifest);
        Assert.False(refused.Success);
        Assert.Contains("failed integrity verification", refused.Message);
        // A refused download must leave no file behind.
        Assert.Empty(Directory.GetFiles(folder));

        manifest.Sha256 = sha256;
        await updates.InstallAsync(manifest);
        Assert.True(await updates.HasReadyPackageAsync(manifest));
        // Exactly one file must remain, byte for byte the package the server served.
        Assert.Equal(package, await File.ReadAllBytesAsync(Assert.Single(Directory.GetFiles(folder))));
    }
}
