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

    public static Task ClickButtonAsync(this IPage page, string text) =>
        page.EvaluateFunctionAsync("t => [...document.querySelectorAll('button')].find(b => b.innerText.includes(t)).click()", text);
}
