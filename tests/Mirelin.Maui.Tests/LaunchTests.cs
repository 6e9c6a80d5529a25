/*
 * Starts the program as a separate process on a fresh data directory and checks its launch modes:
 * the normal window with its terms gate, the uninstall cleanup switch and the headless auto-sync
 * switch. The data directory is the only state kept between runs, which is how the second launch
 * sees the first one's acceptance.
 */
namespace Mirelin.Maui.Tests;

/// <summary>
/// The launch modes of the program, each run from its start as a user runs it.
/// </summary>
public sealed class LaunchTests
{
    [Fact]
    public async Task NormalLaunchShowsTermsGateOverLoginAndAcceptanceSurvivesRestart()
    {
        var data = AppProcess.NewDataDirectory();
        await using (var app = await AppProcess.StartAsync(data))
        {
            var (browser, page) = await Browser.OpenAsync(app.UiUrl);
            await using (browser)
            {
                // The slug box is already in the page beneath the gate, so the gate lies over the
                // login rather than replacing it.
                await page.WaitForTextAsync("I Agree, Continue");
                Assert.NotNull(await page.QuerySelectorAsync("input[placeholder='Enter company slug']"));

                await page.ClickButtonAsync("I Agree, Continue");
                await page.WaitForFunctionAsync("() => !document.body.innerText.includes('Decline & Close')");
            }

            // The launch registered the headless sync with the task scheduler.
            Assert.Contains("--auto-sync", File.ReadAllText(Path.Combine(data, "schtasks.log")));
        }

        // This run reuses the same data directory, so the acceptance stored by the first run must
        // hold and the gate must stay away.
        await using (var app = await AppProcess.StartAsync(data))
        {
            var (browser, page) = await Browser.OpenAsync(app.UiUrl);
            await using (browser)
            {
                await page.WaitForSelectorAsync("input[placeholder='Enter company slug']");
                Assert.False(await page.HasTextAsync("Decline & Close"));
            }
        }
    }

    [Fact]
    public async Task DeclineAndCloseEndsProgram()
    {
        await using var app = await AppProcess.StartAsync(AppProcess.NewDataDirectory());
        var (browser, page) = await Browser.OpenAsync(app.UiUrl);
        await using (browser)
        {
            await page.WaitForTextAsync("Decline & Close");
            await page.ClickButtonAsync("Decline & Close");

            // Declining must end the process on its own with exit code 0; the test waits for the
            // exit rather than killing it.
            Assert.Equal(0, await app.WaitForExitAsync());
        }
    }

    [Fact]
    public async Task UninstallCleanupListsFoldersAndClearsDeviceState()
    {
        var data = AppProcess.NewDataDirectory();
        // The preference and session entries are written by hand so the cleanup has device state
        // to clear.
        File.WriteAllText(Path.Combine(data, "preferences.json"), """{"mirelin.terms.accepted_version":"1"}""");
        File.WriteAllText(Path.Combine(data, "securestorage.json"), """{"mirelin.auth.session":"{}"}""");
        var manifest = Path.Combine(data, "cleanup", "all.txt");

        // Mode all must list LocalState and then LocalCache in the manifest, and reset both JSON
        // stores to empty objects.
        Assert.Equal(0, await AppProcess.RunAsync(data, null, "--uninstall-cleanup", "--cleanup-mode=all", $"--cleanup-manifest={manifest}"));

        Assert.Equal([Path.Combine(data, "LocalState"), Path.Combine(data, "LocalCache")], File.ReadAllLines(manifest));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(data, "preferences.json")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(data, "securestorage.json")));

        var databaseManifest = Path.Combine(data, "database.txt");
        // Mode database names only the LocalData and Backups folders under LocalState. Its exit
        // code is not checked, and neither is that of the unknown mode below, which must write no
        // manifest.
        await AppProcess.RunAsync(data, null, "--uninstall-cleanup", "--cleanup-mode=database", $"--cleanup-manifest={databaseManifest}");
        Assert.Equal(
            [Path.Combine(data, "LocalState", "Mirelin", "LocalData"), Path.Combine(data, "LocalState", "Mirelin", "Backups")],
            File.ReadAllLines(databaseManifest));

        var unknownManifest = Path.Combine(data, "unknown.txt");
        await AppProcess.RunAsync(data, null, "--uninstall-cleanup", "--cleanup-mode=logs", $"--cleanup-manifest={unknownManifest}");
        Assert.False(File.Exists(unknownManifest));
    }

    [Fact]
    public async Task AutoSyncWithoutSessionEndsWithoutSyncing()
    {
        var data = AppProcess.NewDataDirectory();

        // Without a stored session the auto-sync run still exits with 0. It must not create the
        // LocalData folder, so it never gets as far as a database.
        Assert.Equal(0, await AppProcess.RunAsync(data, null, "--auto-sync"));

        Assert.False(Directory.Exists(Path.Combine(data, "LocalState", "Mirelin", "LocalData")));
    }
}
