using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui.Tests;

public sealed class ConflictResolutionTests
{
    public ConflictResolutionTests() => TestPlatform.EnsureInstalled();

    [Fact]
    public async Task RetryPutsNeedsReviewItemBackToPendingWithSameOperationId()
    {
        var session = new AuthSession();
        await session.SetAsync(TestPlatform.Login(1, "user-conflict"));
        var database = new LocalDatabase(session);
        var db = await database.GetConnectionAsync();
        var item = new SyncQueueItem
        {
            Module = "Product",
            OperationType = "Update",
            PayloadJson = "{}",
            Status = "NeedsReview",
            AttemptCount = 1,
            LastError = "Product was changed on server."
        };
        await db.InsertAsync(item);
        var service = new ConflictResolutionService(database);

        var advice = service.GetAdvice(item);
        Assert.True(advice.CanRetry);
        Assert.False(advice.CanDiscard);

        var result = await service.RetryAsync(item.OperationId);

        Assert.True(result.Success);
        var stored = await db.Table<SyncQueueItem>().Where(x => x.Id == item.Id).FirstAsync();
        Assert.Equal("Pending", stored.Status);
        Assert.Equal(item.OperationId, stored.OperationId);
        // Once Pending it is no longer a conflict, so a second retry is refused.
        Assert.False((await service.RetryAsync(item.OperationId)).Success);
    }
}
