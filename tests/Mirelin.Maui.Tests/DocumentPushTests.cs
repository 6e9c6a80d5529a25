using Mirelin.Maui.Services.Customer;
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Customer;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Sale;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui.Tests;

/// <summary>
/// A sale saved by the app's sale service and an account payment queued as its account service
/// queues it, pushed to the shop's server and pulled back. Signed in as the cashier: each user has one local database for the whole test run,
/// and the admin's belongs to SyncTests (a second test on it would bring cursors from another server).
/// </summary>
public sealed class DocumentPushTests
{
    [Fact]
    public async Task CreditSaleMovesStockAndBalanceThenPaymentPaysItOldestFirst()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server, "cashier@demo.test", "Cashier#2024");
        var sync = services.GetRequiredService<SyncOrchestrationService>();

        // As the sale page saves it: Jane Doe (id 2, no balance), unpaid, 4 of product 1 from
        // store 1, which holds 48.
        var saved = await services.GetRequiredService<SaleLocalService>().SaveAsync(new SaleEditModel
        {
            SaleDate = DateTime.Today, CustomerId = 2, StoreId = 1, Status = "Completed",
            RequestedPaymentStatus = "Unpaid", PaymentStatus = "Unpaid", PaymentType = "Cash",
            Details = [new SaleEditLineModel { ProductId = 1, Quantity = 4, NetUnitPrice = 1.5m }],
        });
        Assert.True(saved.Success, saved.Message);
        Assert.True(await sync.RunFullSyncAsync());

        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        var sale = await db.Table<LocalSale>().Where(x => x.LocalId == saved.LocalId).FirstAsync();
        Assert.True(sale.ServerId > 0);
        Assert.Equal(("Unpaid", sale.TotalCost), (sale.PaymentStatus, sale.Balance));
        var stock = await db.FindAsync<LocalStockBalance>(LocalStockBalance.BuildKey(1, "Store", 1));
        Assert.Equal((44m, 44m), (stock.ServerQuantity, stock.AvailableQuantity));
        // The server's balance holds the sale now, so the acknowledged local effect is folded away.
        var balance = await db.FindAsync<LocalCustomerBalance>(2);
        Assert.Equal((-sale.TotalCost, -sale.TotalCost), (balance.ServerBalance, balance.AvailableBalance));
        Assert.Equal(0, await db.Table<LocalSaleCustomerEffect>().CountAsync());

        // A payment of the total and 5 more, taken as the customer account page takes it, pays the
        // sale and keeps 5 as advance.
        var amount = sale.TotalCost + 5;
        var paid = await services.GetRequiredService<CustomerAccountLocalService>()
            .AddCreditAsync(2, [new CustomerAccountPaymentSplitModel { PaymentMethodName = "Cash", Amount = amount }], null);
        Assert.True(paid.Success, paid.ErrorMessage);
        Assert.True(await sync.RunFullSyncAsync());

        sale = await db.Table<LocalSale>().Where(x => x.LocalId == saved.LocalId).FirstAsync();
        Assert.Equal(("Paid", 0m, sale.TotalCost), (sale.PaymentStatus, sale.Balance, sale.PaidAmount));
        var entry = Assert.Single(await db.Table<LocalCustomerAccount>().Where(x => x.CustomerId == 2).ToListAsync());
        Assert.True(entry.Id > 0);
        Assert.Equal($"SO-{sale.ServerId},ADV", entry.ReferenceNo);
        Assert.Equal(5m, (await db.FindAsync<LocalCustomerBalance>(2)).AvailableBalance);
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());

        // A payment of 3 deleted before it was sent, with revert to advance: the server never saw
        // it, so no advance is left on this device either.
        var accounts = services.GetRequiredService<CustomerAccountLocalService>();
        Assert.True((await accounts.AddCreditAsync(2, [new CustomerAccountPaymentSplitModel { PaymentMethodName = "Cash", Amount = 3m }], null)).Success);
        var draft = await db.Table<LocalCustomerAccount>().Where(x => x.Id < 0).FirstAsync();
        Assert.True((await accounts.DeleteTransactionAsync(draft.Id, revertToAdvance: true)).Success);
        Assert.True(await sync.RunFullSyncAsync());
        Assert.Equal(entry.Id, Assert.Single(await db.Table<LocalCustomerAccount>().Where(x => x.CustomerId == 2).ToListAsync()).Id);
    }
}
