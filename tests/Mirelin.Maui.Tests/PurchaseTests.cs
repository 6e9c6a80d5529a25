/*
 * Drives the app's purchase, purchase-return and supplier-account services the way their pages do,
 * then runs a full sync against an in-process PosServer and reads the local database back. Each
 * test starts its own server and signs in as the admin, so it begins from the seed. Figures
 * checked before a sync are the device's own available values. After RunFullSyncAsync, the
 * server-side values are expected to match them, each saved document to have a positive ServerId,
 * and the sync queue to be empty. SavePurchaseAsync and StockAsync are the shared helpers, and
 * both work on supplier 1 and warehouse 1.
 */
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.PurchaseReturn;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Models.Supplier;
using Mirelin.Maui.Services.Purchase;
using Mirelin.Maui.Services.PurchaseReturn;
using Mirelin.Maui.Services.Supplier;
using Mirelin.Maui.Services.Sync;
using SQLite;

namespace Mirelin.Maui.Tests;

/// <summary>
/// Purchases, purchase returns and a supplier payment saved by the app's services as their pages
/// save them, pushed to the shop's server and pulled back. Acme Wholesale (supplier 1) starts with
/// no balance; warehouse 1 holds 96 of product 1 and 48 of product 2.
/// </summary>
public sealed class PurchaseTests
{
    [Fact]
    public async Task ReceivedPurchaseRaisesWarehouseStockAndPendingOneMovesNone()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();

        var received = await SavePurchaseAsync(services, "Received", "Paid", 1, 10);
        var pending = await SavePurchaseAsync(services, "Pending", "Paid", 2, 5);
        // Before any sync, only the received purchase moves stock: product 1 goes from 96 to 96 +
        // 10 = 106, while product 2 stays at its seeded 48 because that purchase is still pending.
        Assert.Equal((106m, 48m), ((await StockAsync(db, 1)).AvailableQuantity, (await StockAsync(db, 2)).AvailableQuantity));

        Assert.True(await services.GetRequiredService<SyncOrchestrationService>().RunFullSyncAsync());

        // A positive ServerId shows the server accepted both purchases and the pull wrote its id
        // back onto the local row.
        foreach (var localId in new[] { received, pending })
            Assert.True((await db.Table<LocalPurchaseOrder>().Where(x => x.LocalId == localId).FirstAsync()).ServerId > 0);
        var stock = await StockAsync(db, 1);
        Assert.Equal((106m, 106m), (stock.ServerQuantity, stock.AvailableQuantity));
        // The server holds no stock for the pending purchase either, so product 2 is still 48
        // after the round trip.
        Assert.Equal(48m, (await StockAsync(db, 2)).ServerQuantity);
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());

        // The synced pending purchase edited to Received, as its form does.
        var purchases = services.GetRequiredService<PurchaseLocalService>();
        // GetFormDataAsync with a local id loads the saved purchase for editing, as opposed to the
        // empty form the helper asks for.
        var model = (await purchases.GetFormDataAsync(pending)).Model;
        model.Status = "Received";
        var saved = await purchases.SaveAsync(model);
        Assert.True(saved.Success, saved.Message);
        Assert.True(await services.GetRequiredService<SyncOrchestrationService>().RunFullSyncAsync());
        stock = await StockAsync(db, 2);
        // Receiving the 5 units after they were synced raises product 2 from 48 to 53 on the
        // server and locally alike.
        Assert.Equal((53m, 53m), (stock.ServerQuantity, stock.AvailableQuantity));

        // The synced received purchase edited to hold product 2 in place of product 1: the 10 of
        // product 1 leave the warehouse again.
        model = (await purchases.GetFormDataAsync(received)).Model;
        var line = Assert.Single(model.Details);
        line.ProductId = 2;
        saved = await purchases.SaveAsync(model);
        Assert.True(saved.Success, saved.Message);
        // Checked without a sync, so these are local effects only: product 1 loses the 10 again
        // (106 - 10 = 96), and product 2 gains them (53 + 10 = 63).
        Assert.Equal((96m, 63m), ((await StockAsync(db, 1)).AvailableQuantity, (await StockAsync(db, 2)).AvailableQuantity));
    }

    [Fact]
    public async Task CreditPurchaseIsOwedToTheSupplierThenAccountPaymentPaysTheBill()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var sync = services.GetRequiredService<SyncOrchestrationService>();
        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();

        // 10 of product 1 at its cost of 0.80, unpaid.
        var localId = await SavePurchaseAsync(services, "Received", "Unpaid", 1, 10);
        // 10 units at 0.80 come to 8, and an unpaid purchase puts that on the supplier's balance
        // as -8 before anything is sent.
        Assert.Equal(-8m, (await db.FindAsync<LocalSupplierBalance>(1)).AvailableBalance);
        Assert.True(await sync.RunFullSyncAsync());

        var purchase = await db.Table<LocalPurchaseOrder>().Where(x => x.LocalId == localId).FirstAsync();
        Assert.Equal(("Unpaid", 8m), (purchase.PaymentStatus, purchase.Balance));
        var balance = await db.FindAsync<LocalSupplierBalance>(1);
        // After the sync, the server's balance agrees with the local one, so both read -8.
        Assert.Equal((-8m, -8m), (balance.ServerBalance, balance.AvailableBalance));

        // The bill paid in cash from the supplier account page.
        var paid = await services.GetRequiredService<SupplierAccountLocalService>()
            .AddCreditAsync(1, [new SupplierAccountPaymentSplitModel { PaymentMethodName = "Cash", Amount = 8m }], null);
        Assert.True(paid.Success, paid.ErrorMessage);
        Assert.True(await sync.RunFullSyncAsync());

        purchase = await db.Table<LocalPurchaseOrder>().Where(x => x.LocalId == localId).FirstAsync();
        Assert.Equal(("Paid", 8m, 0m), (purchase.PaymentStatus, purchase.PaidAmount, purchase.Balance));
        var entry = Assert.Single(await db.Table<LocalSupplierAccount>().Where(x => x.SupplierId == 1).ToListAsync());
        Assert.True(entry.Id > 0);
        // The account entry is tied to the bill it paid through the purchase's server id.
        Assert.Equal($"PO-{purchase.ServerId}", entry.ReferenceNo);
        balance = await db.FindAsync<LocalSupplierBalance>(1);
        // Paying the full 8 brings the supplier balance from -8 back to 0.
        Assert.Equal((0m, 0m), (balance.ServerBalance, balance.AvailableBalance));
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());

        // A payment of 2 deleted before it was sent, with revert to advance: the advance it leaves
        // reaches the server.
        var accounts = services.GetRequiredService<SupplierAccountLocalService>();
        Assert.True((await accounts.AddCreditAsync(1, [new SupplierAccountPaymentSplitModel { PaymentMethodName = "Cash", Amount = 2m }], null)).Success);
        var draft = await db.Table<LocalSupplierAccount>().Where(x => x.Id < 0).FirstAsync();
        // The draft has a negative id because it was never sent; it is deleted with
        // revertToAdvance before any sync.
        Assert.True((await accounts.DeleteTransactionAsync(draft.Id, revertToAdvance: true)).Success);
        Assert.True(await sync.RunFullSyncAsync());
        var advance = await db.Table<LocalSupplierAccount>().Where(x => x.ReferenceNo == "ADV").FirstAsync();
        Assert.True(advance.Id > 0);
        // The 2 kept as advance comes back as an ADV entry with a server id and lifts the server
        // balance from 0 to 2. DocumentPushTests expects the opposite for a customer payment
        // deleted the same way.
        Assert.Equal((2m, 2m), (advance.Amount, (await db.FindAsync<LocalSupplierBalance>(1)).ServerBalance));
    }

    [Fact]
    public async Task ReturnOfPartOfAPurchaseLowersStockAndIsOwedByTheSupplier()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var sync = services.GetRequiredService<SyncOrchestrationService>();
        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        // The 10-unit unpaid purchase is synced first, so the return is made against stock of 106
        // and a balance of -8.
        await SavePurchaseAsync(services, "Received", "Unpaid", 1, 10);
        Assert.True(await sync.RunFullSyncAsync());

        // As the return page saves it: 4 of the 10 back, at the product's cost, not yet refunded.
        var returns = services.GetRequiredService<PurchaseReturnFormLocalService>();
        var model = (await returns.GetFormDataAsync())!.Model;
        var product = Assert.Single(await returns.SearchProductsAsync("BEV-001", 1));
        model.SupplierId = 1;
        model.WarehouseId = 1;
        model.Details = [new PurchaseReturnLineEditModel { ProductId = 1, ProductName = product.Name, Quantity = 4, NetUnitCost = product.ProductCost, AvailableStock = product.AvailableStock }];
        var saved = await returns.SaveAsync(model);
        Assert.True(saved.Success, saved.Message);
        // Returning 4 units takes warehouse stock for product 1 from 106 down to 102.
        Assert.Equal(102m, (await StockAsync(db, 1)).AvailableQuantity);
        // The return is worth 4 x 0.80 = 3.2 to the supplier, so the balance moves from -8 to
        // -4.8.
        Assert.Equal(-4.8m, (await db.FindAsync<LocalSupplierBalance>(1)).AvailableBalance);

        Assert.True(await sync.RunFullSyncAsync());

        Assert.True((await db.Table<LocalPurchaseReturn>().Where(x => x.LocalId == saved.LocalId).FirstAsync()).ServerId > 0);
        var stock = await StockAsync(db, 1);
        Assert.Equal((102m, 102m), (stock.ServerQuantity, stock.AvailableQuantity));
        var balance = await db.FindAsync<LocalSupplierBalance>(1);
        Assert.Equal((-4.8m, -4.8m), (balance.ServerBalance, balance.AvailableBalance));
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
    }

    /// <summary>
    /// A purchase from supplier 1 into warehouse 1 as the purchase page saves it: the new form's
    /// model, one line of the product at its cost, paid in cash in full or not at all.
    /// </summary>
    private static async Task<string> SavePurchaseAsync(IServiceProvider services, string status, string paymentStatus, int productId, int quantity)
    {
        // Also used for the edits above; the returned LocalId is how the tests find each purchase
        // again.
        var purchases = services.GetRequiredService<PurchaseLocalService>();
        var model = (await purchases.GetFormDataAsync()).Model;
        // Single throws unless exactly one row in the first 50 search results has this product id.
        var product = (await purchases.SearchProductsAsync(null, 50)).Single(x => x.ProductId == productId);
        model.SupplierId = 1;
        model.WarehouseId = 1;
        model.Status = status;
        model.PaymentStatus = paymentStatus;
        // The helper sets the line subtotal and the total itself: 10 units at 0.80 give 8 for
        // both.
        model.Details = [new PurchaseLineEditModel { ProductId = productId, ProductName = product.Name, Quantity = quantity, NetUnitCost = product.ProductCost, Subtotal = quantity * product.ProductCost }];
        model.TotalCost = quantity * product.ProductCost;
        // Only "Paid" enters the full total as paid; any other payment status enters 0.
        model.EnteredPaidAmount = paymentStatus == "Paid" ? model.TotalCost : 0m;
        var saved = await purchases.SaveAsync(model);
        Assert.True(saved.Success, saved.Message);
        return saved.LocalId!;
    }

    /// <summary>
    /// Stock rows are keyed by product, location kind and location id, and every read in these
    /// tests is for warehouse 1.
    /// </summary>
    private static Task<LocalStockBalance> StockAsync(SQLiteAsyncConnection db, int productId) =>
        db.FindAsync<LocalStockBalance>(LocalStockBalance.BuildKey(productId, "Warehouse", 1));
}
