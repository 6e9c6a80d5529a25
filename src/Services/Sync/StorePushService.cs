/*
 * Pushes queued Store changes from the local SQLite database to the server, one queue item at a
 * time from oldest to newest, and reconciles local data with each response. PushPendingAsync loads
 * Pending items of the Store module, checks each payload and operation type, posts the item to a
 * tenant-scoped endpoint and acts on the status code. A success ack re-keys the local store row to
 * the server id and remaps every reference to it inside one transaction. Conflicts, bad requests
 * and not-found responses mark the item NeedsReview, and for deletes the store row is restored
 * first. Auth failures, connection errors, timeouts and cancellation end the run early, and the
 * StorePushResult carries the pushed and needs-review counts reached so far.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class StorePushService
{
    /// <summary>
    /// Used both to select this module's queue items and as the location type when stock balances
    /// are remapped.
    /// </summary>
    private const string ModuleName = "Store";

    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public StorePushService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<StorePushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        // The tenant slug is part of the push URL, so a signed-in session without one cannot push.
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return StorePushResult.Fail("Authenticated session is required.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Only Pending items are read, so items already marked NeedsReview are never retried here,
        // while items that only got a LastError keep their Pending status and are tried again on
        // the next run.
        var pendingItems = await db.Table<SyncQueueItem>()
            .Where(x =>
                x.Module == ModuleName &&
                x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        var pushedCount = 0;
        var needsReviewCount = 0;

        foreach (var queueItem in pendingItems)
        {
            StorePendingPayload? localPayload;

            // Any deserialization exception is treated like an invalid payload: the item goes to
            // review and the loop moves on.
            try
            {
                localPayload = JsonSerializer.Deserialize<StorePendingPayload>(
                    queueItem.PayloadJson);
            }
            catch
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid local Store synchronization payload.");

                needsReviewCount++;
                continue;
            }

            // The local key is what the store row and its references are found by, so a zero key
            // leaves nothing to reconcile.
            if (localPayload == null || localPayload.LocalKey == 0)
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid local Store synchronization payload.");

                needsReviewCount++;
                continue;
            }

            // A null operation type trims to null and fails all three comparisons, so it is sent
            // to review.
            var operationType = queueItem.OperationType?.Trim();

            if (operationType != "Create" &&
                operationType != "Update" &&
                operationType != "Delete")
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid Store operation type.");

                needsReviewCount++;
                continue;
            }

            // Delete requests carry the full store payload as well.
            var request = new StorePushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new StorePushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion = localPayload.BaseServerVersion,
                    StoreName = localPayload.StoreName,
                    Email = localPayload.Email,
                    PhoneNumber = localPayload.PhoneNumber,
                    Country = localPayload.Country,
                    City = localPayload.City,
                    ZipCode = localPayload.ZipCode,
                }
            };

            // Escaping keeps slug characters such as a space (sent as %20) or a slash from
            // changing the URL path.
            var tenantSlug = Uri.EscapeDataString(
                _authSession.TenantSlug);

            var url =
                $"api/app/{tenantSlug}/sync/locations/stores/push";

            try
            {
                // The attempt is saved before the request is sent, so it stays recorded even when
                // the request throws or the run returns early.
                queueItem.AttemptCount++;
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                queueItem.LastError = null;

                await db.UpdateAsync(queueItem);

                using var response = await _apiClient.PostJsonAsync(
                    url,
                    request,
                    requiresAuth: true,
                    cancellationToken: cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    var result = await ApiClient.ReadJsonOrNullAsync<StorePushResponse>(response, cancellationToken);

                    // A success status with an unusable body is not counted: the item keeps its
                    // Pending status and only gets a LastError, so it is pushed again next run.
                    if (result == null ||
                        !result.Success ||
                        !result.ServerId.HasValue ||
                        result.ServerId.Value <= 0)
                    {
                        queueItem.LastError =
                            "Invalid Store push response.";

                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    // Each ack handler deletes the queue item itself, in the same transaction as
                    // its local changes.
                    if (operationType == "Create")
                    {
                        await ApplyCreateAckAsync(
                            db,
                            queueItem,
                            localPayload,
                            result.ServerId.Value,
                            result.ChangedTicks);
                    }
                    else if (operationType == "Update")
                    {
                        await ApplyUpdateAckAsync(
                            db,
                            queueItem,
                            localPayload,
                            result.ServerId.Value,
                            result.ChangedTicks);
                    }
                    else
                    {
                        // A delete ack removes the queue item and any local store row, which may
                        // have been restored after an earlier rejected attempt.
                        await db.DeleteAsync<LocalStore>(localPayload.LocalKey);
                        await db.DeleteAsync(queueItem);
                    }

                    pushedCount++;
                    continue;
                }

                // Auth failures would repeat for every remaining item, so the run stops here and
                // the item stays Pending with the message as its LastError.
                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    var authMessage =
                        response.StatusCode == HttpStatusCode.Unauthorized
                            ? "Authentication expired. Please login again."
                            : "You do not have permission to synchronize this Store.";

                    // A rejected delete must not leave the store missing locally, so the row is
                    // put back from the payload before returning.
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedStoreAsync(
                            db,
                            localPayload,
                            localPayload.BaseServerVersion);
                    }

                    queueItem.LastError = authMessage;

                    await db.UpdateAsync(queueItem);

                    // Items after this one are left untouched until the next run.
                    return StorePushResult.Fail(
                        authMessage,
                        pushedCount,
                        needsReviewCount);
                }

                // Null when the body is absent or not JSON, in which case the fallback messages
                // below are used.
                var error = await ReadErrorAsync(
                    response,
                    cancellationToken);

                if (response.StatusCode ==
                    HttpStatusCode.Conflict)
                {
                    // A null error or null version makes this lifted comparison false, so the
                    // rebase only runs for a positive version; for example ServerVersion 42 sets
                    // the row's LastChangedTicks to 42.
                    if (error?.ServerVersion > 0)
                    {
                        await RebaseLocalVersionAsync(
                            db,
                            localPayload.LocalKey,
                            error.ServerVersion.Value);
                    }

                    // When the row was deleted locally the rebase above finds nothing, so the
                    // restore inserts it with the server version when there is one, or with the
                    // payload's base version otherwise.
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedStoreAsync(
                            db,
                            localPayload,
                            error?.ServerVersion > 0
                                ? error.ServerVersion.Value
                                : localPayload.BaseServerVersion);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message
                        ?? "Store was changed on server.");

                    needsReviewCount++;
                    continue;
                }

                // Handled like a conflict, but without a server version to rebase to; for example
                // a 404 with no readable body gives the message "Store rejected (404).".
                if (response.StatusCode ==
                        HttpStatusCode.BadRequest ||
                    response.StatusCode ==
                        HttpStatusCode.NotFound)
                {
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedStoreAsync(
                            db,
                            localPayload,
                            localPayload.BaseServerVersion);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message
                        ?? $"Store rejected ({(int)response.StatusCode}).");

                    needsReviewCount++;
                    continue;
                }

                // Any other status, such as 500, keeps the item Pending with an error and moves on
                // to the next item instead of ending the run.
                queueItem.LastError =
                    error?.Message
                    ?? $"Server error ({(int)response.StatusCode}).";

                await db.UpdateAsync(queueItem);
            }
            catch (HttpRequestException)
            {
                queueItem.LastError =
                    "Unable to connect to server.";

                await db.UpdateAsync(queueItem);

                return StorePushResult.Fail(
                    "Unable to connect to server.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (TaskCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                queueItem.LastError =
                    "Store synchronization timed out.";

                await db.UpdateAsync(queueItem);

                return StorePushResult.Fail(
                    "Store synchronization timed out.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (OperationCanceledException)
            {
                return StorePushResult.Fail(
                    "Store synchronization was cancelled.",
                    pushedCount,
                    needsReviewCount);
            }
        }

        // Success only means the run reached the end; items that went to review or got a server
        // error are reflected in the counts or their LastError.
        return StorePushResult.Ok(
            pushedCount,
            needsReviewCount);
    }

    /// <summary>
    /// Runs in one transaction so the row move, the reference remapping and the queue delete are
    /// applied together or not at all. Example: local key 7 acked as server id 120 removes row 7,
    /// inserts the same data as row 120 and repoints sales, expenses and other references from 7 to
    /// 120.
    /// </summary>
    private static async Task ApplyCreateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        StorePendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var localKey = payload.LocalKey;

            var store = connection.Find<LocalStore>(localKey);

            // If the local row no longer exists there is nothing to re-key, and the queue item is
            // simply dropped.
            if (store == null)
            {
                connection.Delete(queueItem);
                return;
            }

            // The row is found by its key and ServerId is the value being changed, so it is
            // deleted and inserted again under the new value rather than updated in place.
            connection.Delete(store);

            store.ServerId = serverId;
            store.LastChangedTicks = changedTicks;

            connection.InsertOrReplace(store);

            // When the server keeps the same id, the references are already correct and remapping
            // is skipped.
            if (localKey != serverId)
            {
                RemapStoreReferences(
                    connection,
                    localKey,
                    serverId,
                    queueItem.OperationId);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Unlike a create ack, a missing local row does not skip the remapping of references.
    /// </summary>
    private static async Task ApplyUpdateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        StorePendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var store = connection.Find<LocalStore>(
                payload.LocalKey);

            // The row moves to the server id as on a create ack, so it stays with the references
            // remapped below.
            if (store != null)
            {
                connection.Delete(store);
                store.ServerId = serverId;
                store.LastChangedTicks = changedTicks;
                connection.InsertOrReplace(store);
            }

            if (payload.LocalKey != serverId)
            {
                RemapStoreReferences(
                    connection,
                    payload.LocalKey,
                    serverId,
                    queueItem.OperationId);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Repoints every local record that refers to the old store id. Sales, returns, quotations and
    /// expenses are updated in place, while stock effects and balances are re-keyed because their
    /// keys include the store id. The current operation is excluded from payload rewriting because
    /// its queue item is deleted by the caller.
    /// </summary>
    private static void RemapStoreReferences(
        SQLite.SQLiteConnection connection,
        int oldStoreId,
        int newStoreId,
        string currentOperationId)
    {
        foreach (var sale in connection.Table<LocalSale>()
                     .Where(x => x.StoreId == oldStoreId)
                     .ToList())
        {
            sale.StoreId = newStoreId;
            connection.Update(sale);
        }

        foreach (var saleReturn in connection.Table<LocalSaleReturn>()
                     .Where(x => x.StoreId == oldStoreId)
                     .ToList())
        {
            saleReturn.StoreId = newStoreId;
            connection.Update(saleReturn);
        }

        foreach (var quotation in connection.Table<LocalQuotation>()
                     .Where(x => x.StoreId == oldStoreId)
                     .ToList())
        {
            quotation.StoreId = newStoreId;
            connection.Update(quotation);
        }

        foreach (var expense in connection.Table<LocalExpense>()
                     .Where(x => x.StoreId == oldStoreId)
                     .ToList())
        {
            expense.StoreId = newStoreId;
            connection.Update(expense);
        }

        // EffectKey is built from the store id, so each effect is deleted and inserted under a
        // rebuilt key; an effect already stored under that key is overwritten, not merged.
        foreach (var effect in connection.Table<LocalSaleStockEffect>()
                     .Where(x => x.StoreId == oldStoreId)
                     .ToList())
        {
            connection.Delete(effect);

            effect.StoreId = newStoreId;
            effect.EffectKey =
                LocalSaleStockEffect.BuildKey(
                    effect.SaleLocalId,
                    effect.ProductId,
                    newStoreId);

            connection.InsertOrReplace(effect);
        }

        foreach (var effect in connection.Table<LocalSaleReturnStockEffect>()
                     .Where(x => x.StoreId == oldStoreId)
                     .ToList())
        {
            connection.Delete(effect);

            effect.StoreId = newStoreId;
            effect.EffectKey =
                LocalSaleReturnStockEffect.BuildKey(
                    effect.SaleReturnLocalId,
                    effect.ProductId,
                    newStoreId);

            connection.InsertOrReplace(effect);
        }

        RemapStockBalances(
            connection,
            ModuleName,
            oldStoreId,
            newStoreId);

        RemapQueuePayloads(
            connection,
            "StoreId",
            oldStoreId,
            newStoreId,
            currentOperationId);
    }

    /// <summary>
    /// Moves stock balances from one location id to another of the same location type. When a
    /// balance already exists at the target key, the pending deltas are added together; for example
    /// old -2 plus target 5 leaves the target at 3, and the old row is removed. Only PendingDelta
    /// is merged, so the target's other fields are kept.
    /// </summary>
    internal static void RemapStockBalances(
        SQLite.SQLiteConnection connection,
        string locationType,
        int oldLocationId,
        int newLocationId)
    {
        var oldBalances = connection.Table<LocalStockBalance>()
            .Where(x =>
                x.LocationId == oldLocationId &&
                x.LocationType == locationType)
            .ToList();

        foreach (var oldBalance in oldBalances)
        {
            // The old row is removed first in both branches, so it never survives under the old
            // key.
            connection.Delete(oldBalance);

            var newKey = LocalStockBalance.BuildKey(
                oldBalance.ProductId,
                locationType,
                newLocationId);

            var target = connection.Find<LocalStockBalance>(newKey);

            if (target != null)
            {
                target.PendingDelta += oldBalance.PendingDelta;
                connection.Update(target);
            }
            else
            {
                oldBalance.LocationId = newLocationId;
                oldBalance.BalanceKey = newKey;

                connection.InsertOrReplace(oldBalance);
            }
        }
    }

    /// <summary>
    /// Rewrites an id inside the JSON payloads of every other queue item, whatever its module or
    /// status, so items pushed later send the new id. Payloads that fail to parse or to rewrite are
    /// skipped silently, and only items that actually changed are saved.
    /// </summary>
    internal static void RemapQueuePayloads(
        SQLite.SQLiteConnection connection,
        string propertyName,
        int oldId,
        int newId,
        string currentOperationId)
    {
        var queueItems = connection.Table<SyncQueueItem>()
            .Where(x => x.OperationId != currentOperationId)
            .ToList();

        foreach (var queueItem in queueItems)
        {
            // Blank payloads cannot hold a reference and would fail to parse.
            if (string.IsNullOrWhiteSpace(queueItem.PayloadJson))
            {
                continue;
            }

            try
            {
                var root = JsonNode.Parse(queueItem.PayloadJson);

                if (root == null ||
                    !RemapJsonProperty(
                        root,
                        propertyName,
                        oldId,
                        newId))
                {
                    continue;
                }

                queueItem.PayloadJson =
                    root.ToJsonString();

                connection.Update(queueItem);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Walks objects and arrays at any depth and replaces each property whose name matches ignoring
    /// case and whose value reads as an int equal to oldId. It returns true if anything changed.
    /// Plain numbers inside arrays are not replaced, because only object properties are matched.
    /// </summary>
    private static bool RemapJsonProperty(
        JsonNode node,
        string propertyName,
        int oldId,
        int newId)
    {
        var changed = false;

        if (node is JsonObject obj)
        {
            // The keys are copied to a list first because assigning obj[key] changes the object
            // while it is being enumerated.
            foreach (var key in obj
                         .Select(x => x.Key)
                         .ToList())
            {
                var child = obj[key];

                if (string.Equals(
                        key,
                        propertyName,
                        StringComparison.OrdinalIgnoreCase) &&
                    child is JsonValue value &&
                    value.TryGetValue<int>(out var currentValue) &&
                    currentValue == oldId)
                {
                    obj[key] = newId;
                    changed = true;
                    // A replaced value is a number, so there is nothing below it to search.
                    continue;
                }

                if (child != null &&
                    RemapJsonProperty(
                        child,
                        propertyName,
                        oldId,
                        newId))
                {
                    changed = true;
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var child in array)
            {
                if (child == null)
                {
                    continue;
                }

                if (RemapJsonProperty(
                        child,
                        propertyName,
                        oldId,
                        newId))
                {
                    changed = true;
                }
            }
        }

        return changed;
    }

    /// <summary>
    /// Records the server's version as the row's last change after a conflict; a missing row is
    /// left alone.
    /// </summary>
    private static async Task RebaseLocalVersionAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey,
        long serverVersion)
    {
        var store = await db.Table<LocalStore>()
            .Where(x => x.ServerId == localKey)
            .FirstOrDefaultAsync();

        if (store == null)
        {
            return;
        }

        store.LastChangedTicks = serverVersion;

        await db.UpdateAsync(store);
    }

    /// <summary>
    /// Brings back a store row that a rejected delete removed locally, or refreshes the version of
    /// a row that still exists. A new row takes its data from the payload and uses the server
    /// version when it is positive, or the payload's base version otherwise.
    /// </summary>
    private static async Task RestoreDeletedStoreAsync(
        SQLite.SQLiteAsyncConnection db,
        StorePendingPayload payload,
        long serverVersion)
    {
        // A non-positive key cannot name a real row, so nothing is restored.
        if (payload.LocalKey <= 0)
        {
            return;
        }

        var existing = await db.Table<LocalStore>()
            .Where(x => x.ServerId == payload.LocalKey)
            .FirstOrDefaultAsync();

        if (existing != null)
        {
            // An existing row keeps its data, and its version only changes when a positive server
            // version is given.
            if (serverVersion > 0)
            {
                existing.LastChangedTicks = serverVersion;
                await db.UpdateAsync(existing);
            }

            return;
        }

        await db.InsertOrReplaceAsync(new LocalStore
        {
            ServerId = payload.LocalKey,

            StoreName = payload.StoreName,
            Email = payload.Email,
            PhoneNumber = payload.PhoneNumber,
            Country = payload.Country,
            City = payload.City,
            ZipCode = payload.ZipCode,

            AddedDateTime = payload.AddedDateTime,
            UpdatedDateTime = payload.UpdatedDateTime,

            AddedById = payload.AddedById,
            AddedByName = payload.AddedByName,

            LastChangedTicks =
                serverVersion > 0
                    ? serverVersion
                    : payload.BaseServerVersion
        });
    }

    /// <summary>
    /// Changing the status removes the item from the Pending query, so later runs skip it until its
    /// status changes again.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        string message)
    {
        queueItem.Status = "NeedsReview";
        queueItem.LastError = message;

        await db.UpdateAsync(queueItem);
    }

    /// <summary>
    /// Any read or parse failure yields null, so a bad error body never ends the push run.
    /// </summary>
    private static async Task<StorePushErrorResponse?>
        ReadErrorAsync(
            HttpResponseMessage response,
            CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content
                .ReadFromJsonAsync<StorePushErrorResponse>(
                    cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Shape of the JSON error body; ServerVersion is only used for conflict responses.
    /// </summary>
    private sealed class StorePushErrorResponse
    {
        public string? Message { get; set; }
        public long? ServerVersion { get; set; }
    }
}

/// <summary>
/// Outcome of one push run; Message stays empty on success.
/// </summary>
public sealed class StorePushResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int PushedCount { get; init; }

    public int NeedsReviewCount { get; init; }

    public static StorePushResult Ok(
        int pushedCount,
        int needsReviewCount)
    {
        return new StorePushResult
        {
            Success = true,
            PushedCount = pushedCount,
            NeedsReviewCount = needsReviewCount
        };
    }

    /// <summary>
    /// The counts default to zero for failures that happen before any item is processed, such as a
    /// missing session.
    /// </summary>
    public static StorePushResult Fail(
        string message,
        int pushedCount = 0,
        int needsReviewCount = 0)
    {
        return new StorePushResult
        {
            Success = false,
            Message = message,
            PushedCount = pushedCount,
            NeedsReviewCount = needsReviewCount
        };
    }
}
