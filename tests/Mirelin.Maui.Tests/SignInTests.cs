/*
 * Runs the real app end to end: it starts the shop's server, launches the app process over a data
 * folder, opens the app's UI in a browser and acts as a user. The data folder outlives each
 * process, so a later launch or a separate sync run sees what an earlier one stored. Local results
 * are read straight from the app's SQLite and secure-storage files.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using SQLite;

namespace Mirelin.Maui.Tests;

/// <summary>
/// Signing in and out, the dashboard and the sync, run from the program's start against the shop's
/// server, and looked at in the browser.
/// </summary>
public sealed class SignInTests
{
    [Fact]
    public async Task SignInLeadsToDashboardAndSessionIsRestoredAfterRestart()
    {
        await using var server = await ShopServer.StartAsync();
        // One folder serves both launches below, so the second launch finds the session the first
        // one saved here.
        var data = AppProcess.NewDataDirectory();

        await using (var app = await AppProcess.StartAsync(data, server.Url))
        {
            var (browser, page) = await Browser.OpenAsync(app.UiUrl);
            await using (browser)
            {
                await page.WaitForTextAsync("I Agree, Continue");
                await page.ClickButtonAsync("I Agree, Continue");
                await SignIn.FillAsync(page, "Enter company slug", ShopServer.Slug);
                await SignIn.FillAsync(page, "Enter password", ShopServer.AdminPassword);
                await page.ClickAsync("button[type=submit]");
                // Submitting with the email left empty must stop at validation with this message.
                await page.WaitForTextAsync("Email is required.");

                await SignIn.FillAsync(page, "Enter email", ShopServer.AdminEmail);
                await SignIn.FillAsync(page, "Enter password", "wrong");
                await page.ClickAsync("button[type=submit]");
                await page.WaitForTextAsync("Invalid email or password.");

                await SignIn.FillAsync(page, "Enter password", ShopServer.AdminPassword);
                await page.ClickAsync("button[type=submit]");
                await page.WaitForTextAsync("Welcome back, Demo Admin");
                Assert.EndsWith("/dashboard", page.Url);
            }
        }

        // This is the same data folder in a new process, so the dashboard must appear without any
        // login step.
        await using (var app = await AppProcess.StartAsync(data, server.Url))
        {
            var (browser, page) = await Browser.OpenAsync(app.UiUrl);
            await using (browser)
            {
                await page.WaitForTextAsync("Welcome back, Demo Admin");
                // No password field means the login page was never shown, so the session came from
                // storage.
                Assert.Null(await page.QuerySelectorAsync("input[placeholder='Enter password']"));
            }
        }
    }

    [Fact]
    public async Task SignOutFromHeaderReturnsToLoginAndServerRefusesOldToken()
    {
        await using var server = await ShopServer.StartAsync();
        var data = AppProcess.NewDataDirectory();
        await using var app = await AppProcess.StartAsync(data, server.Url);
        var (browser, page) = await Browser.OpenAsync(app.UiUrl);
        await using (browser)
        {
            await SignIn.AsAdminAsync(page);
            await page.WaitForTextAsync("Welcome back, Demo Admin");
            // The token is read before logging out, so the same token can be tried against the
            // server afterwards.
            var token = StoredAccessToken(data);

            await page.ClickButtonAsync("Log Out");
            // The login page remembers the company, so it asks only for the email and password.
            await page.WaitForSelectorAsync("input[placeholder='Enter password']");

            // Logging out must remove the saved session from secure storage.
            Assert.Null(StoredAccessToken(data));
            using var client = new HttpClient { BaseAddress = server.Url };
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // A 401 for the old token shows that logout ended the session on the server as well,
            // not just on this device.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync($"api/app/{ShopServer.Slug}/profile")).StatusCode);
        }
    }

    [Fact]
    public async Task AutoSyncBringsSeedAndDashboardShowsItWithUserCountCachedOffline()
    {
        await using var server = await ShopServer.StartAsync();
        var data = AppProcess.NewDataDirectory();
        await using (var app = await AppProcess.StartAsync(data, server.Url))
        {
            var (browser, page) = await Browser.OpenAsync(app.UiUrl);
            await using (browser)
            {
                await SignIn.AsAdminAsync(page);
                await page.WaitForTextAsync("Welcome back, Demo Admin");
            }
        }

        // Sync runs as a separate app process with the auto-sync flag over the signed-in data
        // folder, and that run must exit with 0.
        Assert.Equal(0, await AppProcess.RunAsync(data, server.Url, "--auto-sync"));

        var database = new SQLiteAsyncConnection(SignIn.DatabaseFile(data));
        // These are the row counts the seed is expected to leave in each local table after one
        // sync.
        foreach (var (table, rows) in new[]
                 {
                     ("Categories", 3), ("Brands", 3), ("Units", 3), ("Products", 5), ("PaymentMethods", 2),
                     ("BankAccounts", 1), ("Stores", 1), ("Warehouses", 1), ("Customers", 3), ("Suppliers", 2),
                     ("DefaultSettingSnapshot", 1), ("StockBalances", 10)
                 })
            Assert.Equal(rows, await database.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {table}"));
        await database.CloseAsync();

        // Local figures and the server's user count; offline, the count last fetched.
        foreach (var offline in new[] { false, true })
        {
            // The first pass reaches the server; the second starts offline, so its user count can
            // only come from what the first pass cached.
            await using var app = await AppProcess.StartAsync(data, server.Url, offline);
            var (browser, page) = await Browser.OpenAsync(app.UiUrl);
            await using (browser)
            {
                await page.WaitForTextAsync("SYSTEM USERS");
                // The page text is polled until both figures show, since the heading can render
                // before the numbers arrive.
                await page.WaitForFunctionAsync("() => /TOTAL CUSTOMERS\\s+3/.test(document.body.innerText) && /SYSTEM USERS\\s+2/.test(document.body.innerText)");
            }
        }
    }

    /// <summary>
    /// The session entry is a JSON string inside the storage JSON, so it is parsed twice; the
    /// result is null when the entry is absent, as after logout.
    /// </summary>
    private static string? StoredAccessToken(string data)
    {
        var storage = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "securestorage.json")))!;
        var session = storage["mirelin.auth.session"]?.GetValue<string>();
        return session is null ? null : JsonNode.Parse(session)!["AccessToken"]!.GetValue<string>();
    }
}
