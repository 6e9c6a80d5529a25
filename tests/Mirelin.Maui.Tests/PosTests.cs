/*
 * Checks point-of-sale selling two ways. One test makes a whole sale in the browser and pushes it
 * with a separate headless run; the other calls barcode lookup on PosLocalService directly. After
 * the sync run, the first test reads the user's database file straight from disk.
 */
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Services.Pos;
using SQLite;

namespace Mirelin.Maui.Tests;

/// <summary>
/// A sale at the till, from the cart to the shop's server, as a cashier makes it.
/// </summary>
public sealed class PosTests
{
    [Fact]
    public async Task PosSaleIsPaidLocallyThenSyncedAndTakesItsStockFromTheStore()
    {
        await using var server = await ShopServer.StartAsync();
        var data = AppProcess.NewDataDirectory();
        await using var app = await AppProcess.StartAsync(data, server.Url);
        var (browser, page) = await Browser.OpenAsync(app.UiUrl);
        await using (browser)
        {
            await SignIn.AsAdminThenSyncAsync(page, data, server.Url);

            // Blazor.navigateTo changes the route inside the running page without a full reload.
            await page.EvaluateExpressionAsync("Blazor.navigateTo('/pos')");
            await page.WaitForSelectorAsync(".product-card");
            await page.TypeAsync("#autocompleteTextbox", "orange");
            // Searching for orange must narrow the grid to one card, so the click adds the
            // intended product.
            await page.WaitForFunctionAsync("() => document.querySelectorAll('.product-card').length === 1");
            await page.EvaluateExpressionAsync("[...document.querySelectorAll('.product-card')].find(c => c.textContent.includes('Orange Juice')).click()");
            await page.WaitForFunctionAsync("() => /Subtotal:\\s*\\$3\\.25/.test(document.body.innerText)");
            await page.ClickAsync("#payNowBtn");
            await page.WaitForSelectorAsync(".pos-thermal-receipt");
        }

        // Auto-sync runs as its own process on the same data directory, relying on the session the
        // browser sign-in stored, and must exit with 0.
        Assert.Equal(0, await AppProcess.RunAsync(data, server.Url, "--auto-sync"));

        var database = new SQLiteAsyncConnection(SignIn.DatabaseFile(data));
        Assert.Equal(1, await database.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM Sales WHERE ServerId > 0 AND PaymentStatus = 'Paid'"));
        Assert.Equal(0, await database.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM SyncQueueItems"));
        Assert.Equal(23m, await database.ExecuteScalarAsync<decimal>("SELECT ServerQuantity FROM StockBalances WHERE BalanceKey = ?", "Store:1:2"));
        // Closing releases the handle on the database file.
        await database.CloseAsync();
    }

    [Fact]
    public async Task ScannedBarcodeFindsOnlyTheProductWithThatWholeCode()
    {
        await using var server = await ShopServer.StartAsync();
        var pos = (await TestPlatform.SignInAsync(server)).GetRequiredService<PosLocalService>();

        // Lower-case input still finds the product, so matching ignores case.
        Assert.Equal(2, (await pos.FindByBarcodeAsync("bev-002", 1))?.ProductId);
        // "001" is part of BEV-001, SNK-001 and HH-001, and the code of none.
        Assert.Null(await pos.FindByBarcodeAsync("001", 1));
    }
}
