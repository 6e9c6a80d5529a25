/*
 * Checks that the quotation form's local service keeps a single pending Create when a quotation is
 * saved twice before any sync. It opens its own per-user database and seeds the customer the form
 * points at. LoadCreateAsync runs before SaveAsync so the model already has a first detail row to
 * fill.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Quotation;

namespace Mirelin.Maui.Tests;

public sealed class QuotationFormTests
{
    public QuotationFormTests() => TestPlatform.Install();

    [Fact]
    public async Task SaveQueuesOneCreateAndSecondSaveBeforeSyncReusesIt()
    {
        var session = new AuthSession();
        // A new GUID in the user id gives this run its own database file, so earlier runs cannot
        // upset the single-row checks.
        await session.SetAsync(TestPlatform.Login(1, "quotation-" + Guid.NewGuid().ToString("N")));
        var database = new LocalDatabase(session);
        var connection = await database.GetConnectionAsync();
        // The model's CustomerId of 5 points at this row.
        await connection.InsertAsync(new LocalCustomer { ServerId = 5, Name = "Walk-in Customer" });
        var service = new QuotationFormLocalService(database, session);

        var model = (await service.LoadCreateAsync()).Model!;
        model.CustomerId = 5;
        model.StoreId = 1;
        model.BankAccountId = 1;
        model.Details[0].ProductName = "Desk";
        model.Details[0].NetUnitPrice = 10m;
        model.Details[0].Quantity = 2;

        var first = await service.SaveAsync(model);
        Assert.True(first.Success, first.Message);
        Assert.Equal("Create", first.OperationType);

        model.Details[0].Quantity = 3;
        // Saving the same model again must update the existing quotation under the same local id
        // and rewrite the queued Create's payload, not add an Update.
        var second = await service.SaveAsync(model);
        Assert.True(second.Success, second.Message);
        Assert.Equal(first.LocalId, second.LocalId);
        Assert.Equal("Create", second.OperationType);

        var item = Assert.Single(await connection.Table<SyncQueueItem>().Where(x => x.Module == "Quotation").ToListAsync());
        Assert.Equal("Create", item.OperationType);
        Assert.Equal("Pending", item.Status);
        var payload = JsonSerializer.Deserialize<QuotationPendingPayload>(item.PayloadJson)!;
        Assert.Equal(first.LocalId, payload.LocalId);
        Assert.Null(payload.ServerId);
        Assert.Equal(3, Assert.Single(payload.Details).Quantity);
        // A unit price of 10 times the new quantity of 3 gives 30, so the payload holds the second
        // save's total.
        Assert.Equal(30m, payload.TotalCost);

        var quotation = Assert.Single(await connection.Table<LocalQuotation>().ToListAsync());
        Assert.Equal(30m, quotation.TotalCost);
        Assert.Single(await connection.Table<LocalQuotationDetail>().Where(x => x.QuotationLocalId == quotation.LocalId).ToListAsync());
    }
}
