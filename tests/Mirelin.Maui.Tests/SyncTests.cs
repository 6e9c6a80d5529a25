/*
 * Builds the app's own service graph in-process, signs it in to the shop's server and syncs it
 * once. Each test then changes local data and checks what a full sync leaves in the local
 * database. One test pushes a new category; the other pulls stock balances after a sale while the
 * server pages its replies.
 */
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Category;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Sale;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui.Tests;

/// <summary>
/// The app's services as MauiProgram joins them, against the shop's server.
/// </summary>
public sealed class SyncTests
{
    [Fact]
    public async Task CategoryCreatedLocallyIsPushedGetsServerIdAndComesBackUnchanged()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var sync = services.GetRequiredService<SyncOrchestrationService>();

        var saved = await services.GetRequiredService<CategoryLocalService>()
            .SaveAsync(new CategoryEditModel { CategoryName = "Frozen Food", ProfitPercent = 12.5m, PriceLocked = true }, true);
        Assert.True(saved.Success, saved.Message);
        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        // Before the push, the locally created row carries a negative ServerId.
        Assert.True((await db.Table<LocalCategory>().Where(x => x.CategoryName == "Frozen Food").FirstAsync()).ServerId < 0);

        // A full sync pushes the queued category and pulls it back with its server id.
        Assert.True(await sync.RunFullSyncAsync());

        var category = await db.Table<LocalCategory>().Where(x => x.CategoryName == "Frozen Food").ToListAsync();
        Assert.Single(category);
        // The seed holds three categories, so an id above 3 and a total of 4 below show that the
        // pulled copy took over the local row rather than adding a second.
        Assert.True(category[0].ServerId > 3);
        Assert.Equal(12.5m, category[0].ProfitPercent);
        Assert.True(category[0].PriceLocked);
        // An empty queue means nothing is left to push.
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
        Assert.Equal(4, await db.Table<LocalCategory>().CountAsync());
    }

    [Fact]
    public async Task StockPulledInPagesAfterSaleEqualsServers()
    {
        // Pages of 2 ids: the sale's three store balances come back over two pages.
        await using var server = await ShopServer.StartAsync(pageSize: 2);
        var services = await TestPlatform.SignInAsync(server);
        var saved = await services.GetRequiredService<SaleLocalService>().SaveAsync(new SaleEditModel
        {
            SaleDate = DateTime.Today, CustomerId = 2, StoreId = 1, Status = "Completed",
            RequestedPaymentStatus = "Unpaid", PaymentStatus = "Unpaid", PaymentType = "Cash",
            Details =
            [
                new SaleEditLineModel { ProductId = 1, Quantity = 4, NetUnitPrice = 1.5m },
                new SaleEditLineModel { ProductId = 2, Quantity = 2, NetUnitPrice = 2m },
                new SaleEditLineModel { ProductId = 3, Quantity = 3, NetUnitPrice = 3m },
            ],
        });
        Assert.True(saved.Success, saved.Message);
        Assert.True(await services.GetRequiredService<SyncOrchestrationService>().RunFullSyncAsync());

        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        // The expected balances are the server's after the sale, for each product at store 1.
        foreach (var (product, quantity) in new[] { (1, 44m), (2, 22m), (3, 57m) })
        {
            var stock = await db.FindAsync<LocalStockBalance>(LocalStockBalance.BuildKey(product, "Store", 1));
            // The pulled quantity must match the server, and no local pending change may remain.
            Assert.Equal((quantity, 0m), (stock.ServerQuantity, stock.PendingDelta));
        }
        // No sale stock effects remain once the server's balances have been taken in.
        Assert.Equal(0, await db.Table<LocalSaleStockEffect>().CountAsync());
    }
}
