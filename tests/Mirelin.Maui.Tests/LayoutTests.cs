/*
 * Runs the program against a local server and signs in through the browser, then checks the
 * layout. The first test covers the icon font, the sidebar filter and the header dropdown; the
 * second drives the header product search by keyboard alone.
 */
using PuppeteerSharp;
using PuppeteerSharp.Input;

namespace Mirelin.Maui.Tests;

/// <summary>
/// The styled layout and the header's product search, looked at in the browser after sign-in.
/// </summary>
public sealed class LayoutTests
{
    [Fact]
    public async Task LayoutIsStyledAndSidebarSearchAndHeaderDropdownWork()
    {
        await using var server = await ShopServer.StartAsync();
        await using var app = await AppProcess.StartAsync(AppProcess.NewDataDirectory(), server.Url);
        var (browser, page) = await Browser.OpenAsync(app.UiUrl);
        await using (browser)
        {
            var failed = new List<string>();
            // The browser's own favicon request is not the app's (WebView2 makes none).
            page.Response += (_, e) => { if ((int)e.Response.Status >= 400 && !e.Response.Url.EndsWith("/favicon.ico")) failed.Add(e.Response.Url); };
            await SignIn.AsAdminAsync(page);
            await page.WaitForTextAsync("Welcome back, Demo Admin");

            // document.fonts.check stays false until the tabler-icons face is loaded, so this
            // shows the icon font was served and applied.
            Assert.True(await page.EvaluateFunctionAsync<bool>("async () => { await document.fonts.ready; return document.fonts.check('16px tabler-icons'); }"));
            await page.WaitForTextAsync("INVENTORY");

            await page.TypeAsync("#sidebarSearchInput", "sto");
            // offsetParent is null for hidden elements, so only visible sidebar links count.
            // Typing sto must keep Stores and hide Brands.
            await page.WaitForFunctionAsync("() => { const shown = [...document.querySelectorAll('#sidebarnav .sidebar-link')].filter(a => a.offsetParent).map(a => a.textContent); return shown.some(t => t.includes('Stores')) && !shown.some(t => t.includes('Brands')); }");

            // Bootstrap hides the dropdown menu until its toggle opens it.
            const string menuDisplay = "() => getComputedStyle(document.querySelector('.dropdown-menu')).display";
            // The same script reads the menu's computed display before and after the click: none,
            // then block.
            Assert.Equal("none", await page.EvaluateFunctionAsync<string>(menuDisplay));
            await page.ClickAsync(".maui-profile-trigger");
            await page.WaitForSelectorAsync(".dropdown-menu.show");
            Assert.Equal("block", await page.EvaluateFunctionAsync<string>(menuDisplay));
            Assert.Empty(failed);
        }
    }

    [Fact]
    public async Task HeaderProductSearchOpensWithCtrlKAndMovesWithArrows()
    {
        await using var server = await ShopServer.StartAsync();
        var data = AppProcess.NewDataDirectory();
        await using var app = await AppProcess.StartAsync(data, server.Url);
        var (browser, page) = await Browser.OpenAsync(app.UiUrl);
        await using (browser)
        {
            await SignIn.AsAdminThenSyncAsync(page, data, server.Url);

            // Control is held down around the k press so the browser sees one Ctrl+K chord. The
            // page must then move focus into the search input.
            await page.Keyboard.DownAsync(Key.Control);
            await page.Keyboard.PressAsync("k");
            await page.Keyboard.UpAsync(Key.Control);
            await page.WaitForFunctionAsync("() => document.activeElement?.id === 'mirelinProductSearchInput'");
            await page.Keyboard.TypeAsync("a");
            await page.WaitForFunctionAsync("() => document.querySelectorAll('.maui-search-result-card').length > 1");

            await page.Keyboard.PressAsync(Key.ArrowDown);
            await page.Keyboard.PressAsync(Key.ArrowDown);
            await page.Keyboard.PressAsync(Key.ArrowUp);
            // After two downs and one up, the card marked is-active must be the first one, at
            // index 0.
            Assert.Equal(0, await page.EvaluateFunctionAsync<int>("() => [...document.querySelectorAll('.maui-search-result-card')].findIndex(c => c.classList.contains('is-active'))"));

            await page.Keyboard.PressAsync(Key.Escape);
            // Escape must take the input out of the page, not just hide it, so the second Ctrl+K
            // opens it afresh.
            await page.WaitForFunctionAsync("() => !document.getElementById('mirelinProductSearchInput')");

            await page.Keyboard.DownAsync(Key.Control);
            await page.Keyboard.PressAsync("k");
            await page.Keyboard.UpAsync(Key.Control);
            await page.WaitForFunctionAsync("() => document.activeElement?.id === 'mirelinProductSearchInput'");
            await page.Keyboard.TypeAsync("a");
            await page.WaitForSelectorAsync(".maui-search-result-card");
            await page.Keyboard.PressAsync(Key.ArrowDown);
            // Down then Enter must open the chosen result's detail page.
            await page.Keyboard.PressAsync(Key.Enter);
            await page.WaitForFunctionAsync("() => location.pathname.startsWith('/products/detail/')");
        }
    }
}
