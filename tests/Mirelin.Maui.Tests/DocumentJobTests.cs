/*
 * Each test starts its own test server, signs in, saves a document through the same local service
 * its page uses, runs a full sync and checks the local database. Stock tests compare
 * AvailableQuantity, the device's own figure, before the sync with ServerQuantity and PendingDelta
 * after it. After the sync the server's figures have been pulled and nothing is left pending.
 * Quotations and delivery notes share SyncNumberedThenDeletedAsync, which checks numbering, lines
 * and deletion by table name. Every test ends with an empty sync queue.
 */
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.DeliveryNote;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Models.StockTransfer;
using Mirelin.Maui.Services.DeliveryNote;
using Mirelin.Maui.Services.Quotation;
using Mirelin.Maui.Services.Sale;
using Mirelin.Maui.Services.SaleReturn;
using Mirelin.Maui.Services.StockTransfer;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui.Tests;

/// <summary>
/// Sale returns, quotations, delivery notes and stock transfers saved through the services their
/// pages use, pushed to the shop's server and pulled back.
/// </summary>
public sealed class DocumentJobTests
{
    [Fact]
    public async Task PartReturnOfSaleRaisesStockIsRefundedAndReachesServer()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var sync = services.GetRequiredService<SyncOrchestrationService>();

        // A paid cash sale of 4 of product 1 from store 1 (48), synced: the store holds 44.
        var sale = await services.GetRequiredService<SaleLocalService>().SaveAsync(new SaleEditModel
        {
            SaleDate = DateTime.Today, CustomerId = 2, StoreId = 1, Status = "Completed",
            RequestedPaymentStatus = "Paid", PaymentStatus = "Paid", PaymentType = "Cash", EnteredPaidAmount = 6m,
            Details = [new SaleEditLineModel { ProductId = 1, Quantity = 4, NetUnitPrice = 1.5m }],
        });
        Assert.True(sale.Success, sale.Message);
        // The sale is synced before the return is built from it.
        Assert.True(await sync.RunFullSyncAsync());

        // As the return page does: load the sale's lines, return 1 of the 4, recalculate, save.
        var returns = services.GetRequiredService<SaleReturnFormLocalService>();
        // The return form is loaded from the sale's local id and starts from its lines; the only
        // line is then cut from 4 to 1.
        var model = (await returns.GetForCreateAsync(sale.LocalId!)).Model!;
        model.Details[0].Quantity = 1;
        // Recalculated before saving so the return's totals follow the changed quantity, as the
        // page does.
        SaleReturnCalculationHelper.Recalculate(model);
        var saved = await returns.SaveAsync(model);
        Assert.True(saved.Success, saved.Message);

        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        var key = LocalStockBalance.BuildKey(1, "Store", 1);
        // Before any sync the local stock already counts the return: 44 + 1 = 45.
        Assert.Equal(45m, (await db.FindAsync<LocalStockBalance>(key)).AvailableQuantity);
        Assert.True(await sync.RunFullSyncAsync());

        var saleReturn = await db.Table<LocalSaleReturn>().Where(x => x.LocalId == saved.LocalId).FirstAsync();
        Assert.True(saleReturn.ServerId > 0);
        // The refund is 1 × 1.5 = 1.5, and it is fully paid out.
        Assert.Equal(("Refunded", 1.5m, 1.5m), (saleReturn.PaymentStatus, saleReturn.TotalRefund, saleReturn.PaidAmount));
        var stock = await db.FindAsync<LocalStockBalance>(key);
        // After the sync the server's figure is 45, and no local change is left pending on top of
        // it.
        Assert.Equal((45m, 0m), (stock.ServerQuantity, stock.PendingDelta));
        // The return and its stock change leave nothing queued.
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
    }

    [Fact]
    public async Task QuotationComesBackNumberedWithItsLinesAndItsDeleteRemovesIt()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var form = services.GetRequiredService<QuotationFormLocalService>();
        var model = (await form.LoadCreateAsync()).Model!;
        (model.CustomerId, model.StoreId, model.BankAccountId) = (2, 1, 1);
        // Two lines, given by name only, which the helper expects to find back with server ids.
        model.Details =
        [
            new QuotationEditLineModel { ProductName = "Desk", NetUnitPrice = 10m, Quantity = 2 },
            new QuotationEditLineModel { ProductName = "Chair", NetUnitPrice = 4m, Quantity = 3 },
        ];
        var saved = await form.SaveAsync(model);
        Assert.True(saved.Success, saved.Message);

        // "Quotation" names the Quotations and QuotationDetails tables that the helper queries.
        await SyncNumberedThenDeletedAsync(services, "Quotation", saved.LocalId!, async id =>
            (await services.GetRequiredService<QuotationDeleteLocalService>().DeleteAsync(id)).Success);
    }

    [Fact]
    public async Task DeliveryNoteComesBackNumberedWithItsLinesAndItsDeleteRemovesIt()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var form = services.GetRequiredService<DeliveryNoteFormLocalService>();
        var model = (await form.LoadCreateAsync()).Model!;
        (model.CustomerId, model.DeliveryLocation) = (2, "12 Oak Avenue");
        model.Details =
        [
            new DeliveryNoteEditLineModel { ItemName = "Desk", UnitPrice = 10m, Quantity = 2 },
            new DeliveryNoteEditLineModel { ItemName = "Chair", UnitPrice = 4m, Quantity = 3 },
        ];
        var saved = await form.SaveAsync(model);
        Assert.True(saved.Success, saved.Message);

        // The same check runs on the DeliveryNotes and DeliveryNoteDetails tables.
        await SyncNumberedThenDeletedAsync(services, "DeliveryNote", saved.LocalId, async id =>
            (await services.GetRequiredService<DeliveryNoteDeleteLocalService>().DeleteAsync(id)).Success);
    }

    [Fact]
    public async Task TransferFromStoreToWarehouseMovesStockLocallyAndOnServer()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);

        // 5 of product 1 from store 1 (48) to warehouse 1 (96).
        var saved = await services.GetRequiredService<StockTransferLocalService>().SaveAsync(new StockTransferEditModel
        {
            TransferType = "storetowarehouse", FromStoreId = 1, ToWarehouseId = 1,
            Details = [new StockTransferEditLine { ProductId = 1, ProductName = "Sparkling Water 500ml", Quantity = 5, UnitCost = 0.8m }],
        });
        Assert.True(saved.Success, saved.ErrorMessage);

        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        var (store, warehouse) = (LocalStockBalance.BuildKey(1, "Store", 1), LocalStockBalance.BuildKey(1, "Warehouse", 1));
        // Saving moves stock locally at once: store 48 − 5 = 43, warehouse 96 + 5 = 101.
        Assert.Equal((43m, 101m), ((await db.FindAsync<LocalStockBalance>(store)).AvailableQuantity, (await db.FindAsync<LocalStockBalance>(warehouse)).AvailableQuantity));
        Assert.True(await services.GetRequiredService<SyncOrchestrationService>().RunFullSyncAsync());

        Assert.True((await db.Table<LocalStockTransfer>().Where(x => x.LocalId == saved.LocalId).FirstAsync()).ServerId > 0);
        // After the sync both rows hold the same numbers as server figures, with nothing pending.
        foreach (var (key, quantity) in new[] { (store, 43m), (warehouse, 101m) })
        {
            var stock = await db.FindAsync<LocalStockBalance>(key);
            Assert.Equal((quantity, 0m), (stock.ServerQuantity, stock.PendingDelta));
        }
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
    }

    /// <summary>
    /// A document saved with two lines (tables {document}s and {document}Details) is synced and
    /// comes back with the server's number (its ServerId) and the server's lines; deleted as its
    /// page deletes it and synced again, it is gone locally because the server sent it as deleted.
    /// </summary>
    private static async Task SyncNumberedThenDeletedAsync(IServiceProvider services, string document, string localId, Func<string, Task<bool>> delete)
    {
        var sync = services.GetRequiredService<SyncOrchestrationService>();
        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        Assert.True(await sync.RunFullSyncAsync());
        // Table names are built by adding "s" and "Details" to the document name, so the name
        // passed in must match the table.
        Assert.True(await db.ExecuteScalarAsync<int>($"SELECT ServerId FROM {document}s WHERE LocalId = ?", localId) > 0);
        // Both saved lines must be linked to the document's local id and carry a server id.
        Assert.Equal(2, await db.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {document}Details WHERE {document}LocalId = ? AND ServerId > 0", localId));

        // The delete goes through the page's own service, given the local id.
        Assert.True(await delete(localId));
        Assert.True(await sync.RunFullSyncAsync());
        Assert.Equal(0, await db.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {document}s WHERE LocalId = ?", localId));
        // Both the save and the delete have left the queue.
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
    }
}
