/*
 * Tests ConflictResolutionService in two ways. The first test builds a NeedsReview queue row by
 * hand in a signed-in user's local database and retries it. The second makes a real conflict: a
 * local category rename is queued, another client renames the same category on the test server,
 * and a full sync leaves the stale edit as NeedsReview. It then checks that retrying unchanged
 * fails again, while saving the edit anew lets it through.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui.Tests;

public sealed class ConflictResolutionTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test.
    /// </summary>
    public ConflictResolutionTests() => TestPlatform.Install();

    [Fact]
    public async Task RetryPutsNeedsReviewItemBackToPendingWithSameOperationId()
    {
        var session = new AuthSession();
        await session.SetAsync(TestPlatform.Login(1, "user-conflict"));
        // LocalDatabase is built from the session, so the session is set first.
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
        // The test later reads item.Id and item.OperationId from this object to find the stored
        // row and to address the retry.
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

    [Fact]
    public async Task StaleEditIsChangedOnServerRetrySendsItAgainAndSavingAnewGoesThrough()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var categories = services.GetRequiredService<CategoryLocalService>();
        var edit = await categories.GetForEditAsync(1);
        edit.CategoryName = "Fresh Fruit";
        // Saved and queued locally; nothing reaches the server until the sync below.
        Assert.True((await categories.SaveAsync(edit, true)).Success);

        // Meanwhile another device renames it on the server.
        using var other = new HttpClient { BaseAddress = server.Url };
        // A second client signs in as the cashier directly against the server API and pushes its
        // own rename of category 1 with a fresh operation id.
        var login = await other.PostAsJsonAsync($"api/app/{ShopServer.Slug}/auth/login", new { Email = "cashier@demo.test", Password = "Cashier#2024" });
        other.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await login.Content.ReadFromJsonAsync<JsonObject>())!["accessToken"]!.GetValue<string>());
        (await other.PostAsJsonAsync($"api/app/{ShopServer.Slug}/sync/reference/categories/push", new
        {
            OperationId = Guid.NewGuid().ToString(), OperationType = "Update", Payload = new { ServerId = 1, CategoryName = "Fruit & Veg" },
        })).EnsureSuccessStatusCode();

        var sync = services.GetRequiredService<SyncOrchestrationService>();
        // The queued rename meets the newer server copy, so its queue item is left as NeedsReview
        // instead of being removed.
        await sync.RunFullSyncAsync();
        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        var item = await db.Table<SyncQueueItem>().Where(x => x.Status == "NeedsReview").FirstAsync();
        var resolver = services.GetRequiredService<ConflictResolutionService>();
        var advice = resolver.GetAdvice(item);
        Assert.Equal(("Changed on the server", true, false), (advice.Headline, advice.CanRetry, advice.CanDiscard));
        // This matches the advice: the conflict can be retried but not discarded.
        Assert.False((await resolver.DiscardAsync(item.OperationId)).Success);

        // Sent again unchanged, it meets the newer server copy again; saved anew, it carries the
        // server's version and goes through.
        Assert.True((await resolver.RetryAsync(item.OperationId)).Success);
        await sync.RunFullSyncAsync();
        item = await db.Table<SyncQueueItem>().Where(x => x.OperationId == item.OperationId).FirstAsync();
        // AttemptCount was 1 after the first failed push and is 2 after the second.
        Assert.Equal(("NeedsReview", 2), (item.Status, item.AttemptCount));
        Assert.True((await categories.SaveAsync(edit, true)).Success);
        Assert.True(await sync.RunFullSyncAsync());
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
        // The local row ends with the device's name.
        Assert.Equal("Fresh Fruit", (await db.Table<LocalCategory>().Where(x => x.ServerId == 1).FirstAsync()).CategoryName);
    }
}
