using PuppeteerSharp;
using IBrowser = PuppeteerSharp.IBrowser;

namespace Mirelin.Maui.Tests;

/// <summary>
/// Headless Chromium, where a user would look at the UI.
/// </summary>
public static class Browser
{
    public static async Task<(IBrowser Browser, IPage Page)> OpenAsync(Uri url)
    {
        var browser = await Puppeteer.LaunchAsync(new LaunchOptions
        {
            Headless = true,
            ExecutablePath = "/usr/bin/chromium",
            UserDataDir = AppProcess.NewDataDirectory(),
            DefaultViewport = new ViewPortOptions { Width = 1366, Height = 850 },
            Args = ["--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync"]
        });
        var page = await browser.NewPageAsync();
        await page.GoToAsync(url.ToString());
        return (browser, page);
    }

    public static Task WaitForTextAsync(this IPage page, string text) =>
        page.WaitForFunctionAsync($"() => document.body.innerText.includes({System.Text.Json.JsonSerializer.Serialize(text)})");

    public static Task<bool> HasTextAsync(this IPage page, string text) =>
        page.EvaluateFunctionAsync<bool>("t => document.body.innerText.includes(t)", text);

    /// <summary>
    /// Clicks the first button whose text holds <paramref name="text"/>, once it is there.
    /// </summary>
    public static Task ClickButtonAsync(this IPage page, string text) =>
        page.WaitForFunctionAsync(
            "t => { const b = [...document.querySelectorAll('button')].find(b => b.textContent.includes(t)); b?.click(); return !!b; }",
            text);
}

public static class SignIn
{
    /// <summary>
    /// Accepts the terms and signs in through the login form, as a user does.
    /// </summary>
    public static async Task AsAdminAsync(IPage page, string password = ShopServer.AdminPassword)
    {
        await page.WaitForTextAsync("I Agree, Continue");
        await page.ClickButtonAsync("I Agree, Continue");
        await page.WaitForSelectorAsync("input[placeholder='Enter company slug']");
        await FillAsync(page, "Enter company slug", ShopServer.Slug);
        await FillAsync(page, "Enter email", ShopServer.AdminEmail);
        await FillAsync(page, "Enter password", password);
        await page.ClickAsync("button[type=submit]");
    }

    /// <summary>
    /// Signs in, then runs the headless sync launch, so the local database holds the server's data.
    /// </summary>
    public static async Task AsAdminThenSyncAsync(IPage page, string dataDirectory, Uri server)
    {
        await AsAdminAsync(page);
        await page.WaitForTextAsync("Welcome back, Demo Admin");
        Assert.Equal(0, await AppProcess.RunAsync(dataDirectory, server, "--auto-sync"));
    }

    public static async Task FillAsync(IPage page, string placeholder, string value)
    {
        var input = $"input[placeholder='{placeholder}']";
        await page.EvaluateFunctionAsync("s => document.querySelector(s).value = ''", input);
        await page.TypeAsync(input, value);
    }

    /// <summary>The file of the signed-in user's local database.</summary>
    public static string DatabaseFile(string dataDirectory) =>
        Directory.GetFiles(Path.Combine(dataDirectory, "LocalState", "Mirelin", "LocalData"), "*.db3").Single();
}
