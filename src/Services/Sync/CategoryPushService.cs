/*
 * Sends locally queued Category changes to the server in creation order and folds each
 * acknowledgement back into the local SQLite tables. PushPendingAsync checks the session, reads
 * the Pending Category queue rows, validates each payload and operation type, posts it to the
 * tenant's category push endpoint, and branches on the status code. Successful rows run a
 * transactional Apply*AckAsync that updates categories, and on Create also moves products, sale
 * rules and queued Product payloads to the server id. Auth errors, connection failures and
 * timeouts end the run early, while conflicts and rejections park individual rows in NeedsReview.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Product;

namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Stateless between calls apart from the injected services. Every run rereads the queue and
/// restarts its counts from zero.
/// </summary>
public sealed class CategoryPushService
{
    /// <summary>
    /// Matches the Module column exactly, so only Category rows are pushed here.
    /// </summary>
    private const string ModuleName = "Category";

    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public CategoryPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// The result is Ok after a full pass and Fail when the run stops early. Either way it includes
    /// the pushed and needs-review counts reached so far. Rows left Pending with an error are
    /// counted in neither.
    /// </summary>
    public async Task<CategoryPushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        // Both checks are needed, since the tenant slug is later used in the URL without a further
        // null check.
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return CategoryPushResult.Fail(
                "Authenticated session is required.",
                0,
                0);
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Oldest first, so operations on the same category reach the server in the order they were
        // made locally.
        var queueItems =
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == ModuleName &&
                    x.Status == "Pending")
                .OrderBy(x => x.CreatedAtUtc)
                .ToListAsync();

        // Nothing queued is a success with zero counts.
        if (queueItems.Count == 0)
        {
            return CategoryPushResult.Ok(0, 0);
        }

        int pushedCount = 0;
        int needsReviewCount = 0;

        foreach (var queueItem in queueItems)
        {
            // Lets a caller's cancel stop the loop between rows by throwing, not by returning a
            // result.
            cancellationToken.ThrowIfCancellationRequested();

            CategoryPendingPayload? localPayload;

            try
            {
                // A throw here only affects this row, which goes to NeedsReview, and the loop
                // continues.
                localPayload =
                    JsonSerializer
                        .Deserialize<CategoryPendingPayload>(
                            queueItem.PayloadJson);
            }
            catch
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid local Category payload.");

                needsReviewCount++;
                continue;
            }

            // A JSON null or a zero LocalKey cannot be mapped to a local category, so the row is
            // parked as invalid.
            if (localPayload is null ||
                localPayload.LocalKey == 0)
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid local Category payload.");

                needsReviewCount++;
                continue;
            }

            // Whitespace is trimmed, but case is not normalized, so only the exact words Create,
            // Update and Delete pass.
            string? operationType =
                queueItem.OperationType?.Trim();

            if (operationType != "Create" &&
                operationType != "Update" &&
                operationType != "Delete")
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid Category operation type.");

                needsReviewCount++;
                continue;
            }

            // Carries the pricing fields BonusPercent, ProfitPercent and PriceLocked alongside the
            // name and version data.
            var request = new CategoryPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new CategoryPushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion =
                        localPayload.BaseServerVersion,
                    CategoryName = localPayload.CategoryName,
                    BonusPercent = localPayload.BonusPercent,
                    ProfitPercent = localPayload.ProfitPercent,
                    PriceLocked = localPayload.PriceLocked
                }
            };

            string tenant =
                Uri.EscapeDataString(
                    _authSession.TenantSlug!);

            // The push endpoint sits under the tenant path segment, escaped above.
            string url =
                $"api/app/{tenant}/sync/reference/categories/push";

            try
            {
                // Saved before the request, so the attempt count and time stay recorded if the
                // call fails or throws.
                queueItem.AttemptCount++;
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                queueItem.LastError = null;

                await db.UpdateAsync(queueItem);

                using var response =
                    await _apiClient.PostJsonAsync(
                        url,
                        request,
                        requiresAuth: true,
                        cancellationToken);

                // A success status with a missing body, a false Success, or a missing or
                // non-positive ServerId leaves the row Pending with an error and is retried on a
                // later run.
                if (response.IsSuccessStatusCode)
                {
                    var body = await ApiClient.ReadJsonOrNullAsync<CategoryPushResponse>(response, cancellationToken);

                    if (body is null ||
                        !body.Success ||
                        body.ServerId is null ||
                        body.ServerId.Value <= 0)
                    {
                        queueItem.LastError =
                            "Invalid Category push response.";

                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    // The row is acknowledged and counted only after its Apply method's
                    // transaction completes.
                    if (operationType == "Create")
                    {
                        await ApplyCreateAckAsync(
                            db,
                            queueItem,
                            localPayload,
                            body.ServerId.Value,
                            body.ChangedTicks);
                    }
                    else if (operationType == "Update")
                    {
                        await ApplyUpdateAckAsync(
                            db,
                            queueItem,
                            localPayload,
                            body.ServerId.Value,
                            body.ChangedTicks);
                    }
                    else
                    {
                        await ApplyDeleteAckAsync(
                            db,
                            queueItem,
                            localPayload);
                    }

                    pushedCount++;
                    continue;
                }

                // 401 and 403 stop the whole run, because the same session would fail for every
                // later row. The current row keeps its Pending status.
                if (response.StatusCode ==
                        HttpStatusCode.Unauthorized ||
                    response.StatusCode ==
                        HttpStatusCode.Forbidden)
                {
                    string authMessage =
                        response.StatusCode ==
                            HttpStatusCode.Unauthorized
                            ? "Authentication expired. Please login again."
                            : "You do not have permission to synchronize this Category.";

                    // A rejected Delete has its category's local deleted flag cleared, so the
                    // category shows again locally.
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedCategoryAsync(
                            db,
                            localPayload.LocalKey);
                    }

                    queueItem.LastError = authMessage;
                    await db.UpdateAsync(queueItem);

                    return CategoryPushResult.Fail(
                        authMessage,
                        pushedCount,
                        needsReviewCount);
                }

                // Null when the error body cannot be read, which the ?. operators below rely on.
                var error =
                    await ReadErrorAsync(
                        response,
                        cancellationToken);

                if (response.StatusCode ==
                    HttpStatusCode.Conflict)
                {
                    // Only a positive ServerVersion is applied. A null error or null version makes
                    // the comparison false.
                    if (error?.ServerVersion > 0)
                    {
                        await RebaseLocalVersionAsync(
                            db,
                            localPayload.LocalKey,
                            error.ServerVersion.Value);
                    }

                    // The Delete was not applied on the server, so the local delete flag is
                    // cleared before the row is parked.
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedCategoryAsync(
                            db,
                            localPayload.LocalKey);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message ??
                        "Category was changed on server.");

                    needsReviewCount++;
                    continue;
                }

                // 400 and 404 mean the server refused this exact operation, so the row waits for
                // review instead of retrying. The fallback text embeds the code, such as "Category
                // rejected (400).".
                if (response.StatusCode ==
                        HttpStatusCode.BadRequest ||
                    response.StatusCode ==
                        HttpStatusCode.NotFound)
                {
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedCategoryAsync(
                            db,
                            localPayload.LocalKey);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message ??
                        $"Category rejected ({(int)response.StatusCode}).");

                    needsReviewCount++;
                    continue;
                }

                // Other failures such as 500 or 503 are treated as temporary. The row stays
                // Pending for the next run, and the loop continues.
                queueItem.LastError =
                    error?.Message ??
                    $"Server error ({(int)response.StatusCode}).";

                await db.UpdateAsync(queueItem);

                continue;
            }
            catch (HttpRequestException)
            {
                // The row that hit the network error keeps its message, and the run ends with the
                // counts so far.
                queueItem.LastError =
                    "Unable to connect to server.";

                await db.UpdateAsync(queueItem);

                return CategoryPushResult.Fail(
                    "Unable to connect to server.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (TaskCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                // Only a cancel not requested by the caller reaches here, and it is reported as a
                // timeout.
                queueItem.LastError =
                    "Category synchronization timed out.";

                await db.UpdateAsync(queueItem);

                return CategoryPushResult.Fail(
                    "Category synchronization timed out.",
                    pushedCount,
                    needsReviewCount);
            }
        }

        // Returned once every queued row has been handled, whatever each row's individual outcome.
        return CategoryPushResult.Ok(
            pushedCount,
            needsReviewCount);
    }

    /// <summary>
    /// Replaces the category's local key with the server id in one transaction. The category row is
    /// reinserted under the new id or merged into an existing one, and then every product, sale
    /// rule and queued Product payload pointing at the old key is switched to the new id. For
    /// example, local 900 acknowledged as 42 turns products with CategoryId 900 into 42, and
    /// Product payloads with CategoryId 900 are reserialized with 42.
    /// </summary>
    private static async Task ApplyCreateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        CategoryPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            int oldKey = payload.LocalKey;

            var oldRow =
                connection
                    .Find<LocalCategory>(oldKey);

            var existing =
                connection
                    .Find<LocalCategory>(serverId);

            // The old row is deleted before any insert, so at most one copy of the category
            // remains afterward.
            if (oldRow is not null)
            {
                connection.Delete<LocalCategory>(oldKey);

                oldRow.ServerId = serverId;
                oldRow.LastChangedTicks =
                    changedTicks;
                oldRow.IsDeletedLocally = false;

                if (existing is null)
                {
                    connection.Insert(oldRow);
                }
                else
                {
                    // When a row under the server id already exists, it keeps the larger of its
                    // own and the acknowledged ticks. For example, existing 700 and acknowledged
                    // 650 stays 700.
                    existing.LastChangedTicks =
                        Math.Max(
                            existing.LastChangedTicks,
                            changedTicks);

                    existing.IsDeletedLocally = false;
                    connection.Update(existing);
                }
            }
            else if (existing is not null)
            {
                // With no row under the old key, only the existing server-id row is refreshed and
                // undeleted.
                existing.LastChangedTicks =
                    Math.Max(
                        existing.LastChangedTicks,
                        changedTicks);

                existing.IsDeletedLocally = false;
                connection.Update(existing);
            }

            // Products are switched even when no category row was found, so they follow the server
            // id either way.
            var affectedProducts =
                connection.Table<LocalProduct>()
                    .Where(x =>
                        x.CategoryId == oldKey)
                    .ToList();

            foreach (var product in affectedProducts)
            {
                product.CategoryId = serverId;
                connection.Update(product);
            }

            // Rules under the old id are collected first and then moved one by one.
            var sourceRules =
                connection.Table<
                        LocalCategorySaleRule>()
                    .Where(x =>
                        x.CategoryId == oldKey)
                    .ToList();

            // Each rule is deleted by the key oldKey and reinserted with the server id.
            // InsertOrReplace overwrites any rule already stored under the same key.
            foreach (var rule in sourceRules)
            {
                connection.Delete<
                    LocalCategorySaleRule>(
                    oldKey);

                rule.CategoryId = serverId;

                connection.InsertOrReplace(rule);
            }

            // Product items in both Pending and NeedsReview are scanned, so a later retry of
            // either status carries the server category id.
            var dependentItems =
                connection.Table<SyncQueueItem>()
                    .Where(x =>
                        x.Module == "Product" &&
                        (x.Status == "Pending" ||
                         x.Status == "NeedsReview"))
                    .ToList();

            foreach (var item in dependentItems)
            {
                // An unparsable Product payload is left as it is, so that the rest of the
                // transaction still commits.
                try
                {
                    var productPayload =
                        JsonSerializer
                            .Deserialize<
                                ProductPendingPayload>(
                                item.PayloadJson);

                    // Only payloads that still reference the old local key are rewritten. Others
                    // are left untouched.
                    if (productPayload is null ||
                        productPayload.CategoryId !=
                            oldKey)
                    {
                        continue;
                    }

                    productPayload.CategoryId =
                        serverId;

                    item.PayloadJson =
                        JsonSerializer.Serialize(
                            productPayload);

                    connection.Update(item);
                }
                catch
                {
                    continue;
                }
            }

            // Removing the queue item inside the same transaction means it disappears only if
            // every remap above succeeded.
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Finds the category by LocalKey and falls back to serverId when the two differ, which covers
    /// an Update queued before its Create was acknowledged. Without a row, only the queue item is
    /// removed.
    /// </summary>
    private static async Task ApplyUpdateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        CategoryPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var current =
                connection
                    .Find<LocalCategory>(
                        payload.LocalKey);

            if (current is null &&
                payload.LocalKey != serverId)
            {
                current =
                    connection
                        .Find<LocalCategory>(
                            serverId);
            }

            if (current is not null)
            {
                // The acknowledged ticks replace the stored value directly, with no Math.Max as in
                // the Create path.
                current.LastChangedTicks =
                    changedTicks;

                current.IsDeletedLocally = false;

                connection.Update(current);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Only now is the category row physically removed. Before the acknowledgement it was marked
    /// with IsDeletedLocally.
    /// </summary>
    private static async Task ApplyDeleteAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        CategoryPendingPayload payload)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var row =
                connection
                    .Find<LocalCategory>(
                        payload.LocalKey);

            if (row is not null)
            {
                connection.Delete(row);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Undoes a local delete for the category whose ServerId equals the key. Does nothing when the
    /// row is missing or not flagged.
    /// </summary>
    private static async Task RestoreDeletedCategoryAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey)
    {
        var row =
            await db.Table<LocalCategory>()
                .Where(x =>
                    x.ServerId == localKey)
                .FirstOrDefaultAsync();

        if (row is null || !row.IsDeletedLocally)
        {
            return;
        }

        row.IsDeletedLocally = false;

        await db.UpdateAsync(row);
    }

    /// <summary>
    /// Sets the local LastChangedTicks to the version reported in a conflict response. A missing
    /// row is ignored.
    /// </summary>
    private static async Task RebaseLocalVersionAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey,
        long serverVersion)
    {
        var row =
            await db.Table<LocalCategory>()
                .Where(x =>
                    x.ServerId == localKey)
                .FirstOrDefaultAsync();

        if (row is null)
        {
            return;
        }

        row.LastChangedTicks = serverVersion;

        await db.UpdateAsync(row);
    }

    /// <summary>
    /// Parks an item for review and stamps the time, without increasing AttemptCount.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem item,
        string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        item.LastAttemptAtUtc = DateTime.UtcNow;

        await db.UpdateAsync(item);
    }

    /// <summary>
    /// Returns null for any unreadable error body, so callers fall back to their own messages.
    /// </summary>
    private static async Task<SyncErrorResponse?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content
                .ReadFromJsonAsync<SyncErrorResponse>(
                    cancellationToken);
        }
        catch
        {
            return null;
        }
    }
}
