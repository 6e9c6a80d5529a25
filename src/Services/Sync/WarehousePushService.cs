/*
 * Sends queued Warehouse changes from the local SQLite store to the server, one queue item at a
 * time in creation order, and applies each answer locally. Items are checked first, and a bad
 * payload or operation type goes to review without any request being sent. A successful ack
 * re-keys the local row to the server id and repoints local references through
 * RemapWarehouseReferences, or drops the row for a delete. Conflicts, rejections and auth failures
 * put back a warehouse that was deleted locally. Connection, timeout, auth and cancellation
 * failures end the run, while other errors leave the item pending for the next run.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using SQLite;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Mirelin.Maui.Services.Sync;

public sealed class WarehousePushService
{
    /// <summary>
    /// Matches the Module column of queue items and is also passed to the stock balance remap.
    /// </summary>
    private const string ModuleName = "Warehouse";

    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public WarehousePushService(
            ApiClient apiClient,
            AuthSession authSession,
            LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<WarehousePushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        // Checked before anything is read or sent, because the tenant slug forms part of every
        // request URL.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return WarehousePushResult.Fail("Authenticated session is required.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Only Pending items are read, so items marked NeedsReview are not picked up here.
        // Ordering by creation time sends changes in the order they were queued, for example a
        // create before a later update of the same warehouse.
        var pendingItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        var pushedCount = 0;
        var needsReviewCount = 0;

        foreach (var queueItem in pendingItems)
        {
            WarehousePendingPayload? localPayload;

            try
            {
                // Any deserialization error is caught below and sends the item to review instead
                // of stopping the run.
                localPayload = JsonSerializer.Deserialize<WarehousePendingPayload>(queueItem.PayloadJson);
            }
            catch
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid local Warehouse synchronization payload.");
                needsReviewCount++;
                continue;
            }

            // A zero LocalKey cannot identify a local row, so such a payload is treated as invalid
            // as well.
            if (localPayload is null || localPayload.LocalKey == 0)
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid local Warehouse synchronization payload.");
                needsReviewCount++;
                continue;
            }

            // Trimmed so stray whitespace in the stored type, as in " Update", still matches. A
            // null type fails the check below.
            var operationType = queueItem.OperationType?.Trim();

            if (operationType is not ("Create" or "Update" or "Delete"))
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid Warehouse operation type.");
                needsReviewCount++;
                continue;
            }

            // Only the editable fields and version data are sent. The audit fields in the local
            // payload stay local and are used only when a deleted row has to be restored.
            var request = new WarehousePushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new WarehousePushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion = localPayload.BaseServerVersion,
                    Name = localPayload.Name,
                    Email = localPayload.Email,
                    PhoneNumber = localPayload.PhoneNumber,
                    Country = localPayload.Country,
                    City = localPayload.City,
                    ZipCode = localPayload.ZipCode
                }
            };

            // Escaped because the slug is placed inside the URL path.
            var tenantSlug = Uri.EscapeDataString(_authSession.TenantSlug);
            var url = $"api/app/{tenantSlug}/sync/locations/warehouses/push";

            try
            {
                // The attempt is counted and saved before the request, so it is recorded even if
                // the request throws or the run ends. The previous error is cleared so that a
                // stale message does not outlive this attempt.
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
                    var result = await ApiClient.ReadJsonOrNullAsync<WarehousePushResponse>(response, cancellationToken);

                    // A 2xx reply without a positive server id is not applied. The item stays
                    // Pending with this error and is sent again on a later run.
                    if (result is null || !result.Success || result.ServerId is null or <= 0)
                    {
                        queueItem.LastError = "Invalid Warehouse push response.";
                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    // Each ack handler deletes the queue item inside its own transaction, so only
                    // the Delete branch removes it here.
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
                        // A confirmed Delete removes the queue item and any local row that was
                        // put back while the delete was still pending.
                        await db.DeleteAsync<LocalWarehouse>(localPayload.LocalKey);
                        await db.DeleteAsync(queueItem);
                    }

                    // Counted only after the ack is applied, including acks whose local row had
                    // already gone.
                    pushedCount++;
                    continue;
                }

                // Auth failures end the whole run, since later items would fail the same way. The
                // item keeps its Pending status and is retried on a later run.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    var message = response.StatusCode == HttpStatusCode.Unauthorized
                        ? "Authentication expired. Please login again."
                        : "You do not have permission to synchronize this Warehouse.";

                    // For a Delete, RestoreDeletedWarehouseAsync puts the warehouse back from the
                    // payload when no local row has that key, so it does not stay missing locally
                    // after the server refused the delete.
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedWarehouseAsync(
                            db,
                            localPayload,
                            localPayload.BaseServerVersion);
                    }

                    queueItem.LastError = message;
                    await db.UpdateAsync(queueItem);

                    return WarehousePushResult.Fail(message, pushedCount, needsReviewCount);
                }

                // Read before the status checks below so that conflict and rejection handling can
                // use the server's message and version. It is null when the body is not in that
                // JSON shape.
                var error = await ReadErrorAsync(response, cancellationToken);

                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // Example: the server reports version 9 while the payload was based on 7. The
                    // local row's LastChangedTicks becomes 9, so a later edit builds on the
                    // server's current version.
                    if (error?.ServerVersion is > 0)
                    {
                        await RebaseLocalVersionAsync(
                            db,
                            localPayload.LocalKey,
                            error.ServerVersion.Value);
                    }

                    // The restored row takes the server version when one came back, otherwise the
                    // payload's base version.
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedWarehouseAsync(
                            db,
                            localPayload,
                            error?.ServerVersion is > 0
                                ? error.ServerVersion.Value
                                : localPayload.BaseServerVersion);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message ?? "Warehouse was changed on server.");

                    needsReviewCount++;
                    continue;
                }

                // Resending cannot fix bad requests or missing records, so the item goes to
                // review, and a delete is undone locally as above.
                if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound)
                {
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedWarehouseAsync(
                            db,
                            localPayload,
                            localPayload.BaseServerVersion);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message ?? $"Warehouse rejected ({(int)response.StatusCode}).");

                    needsReviewCount++;
                    continue;
                }

                // Any other status, such as a 5xx, leaves the item Pending with its error and
                // moves on to the next item.
                queueItem.LastError = error?.Message ?? $"Server error ({(int)response.StatusCode}).";
                await db.UpdateAsync(queueItem);

                continue;
            }
            catch (HttpRequestException)
            {
                // A connection failure ends the run because later items would reach the same
                // server. The item stays Pending with this error.
                queueItem.LastError = "Unable to connect to server.";
                await db.UpdateAsync(queueItem);

                return WarehousePushResult.Fail("Unable to connect to server.", pushedCount, needsReviewCount);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException not caused by the caller's token is treated as a
                // timeout, since HttpClient reports its timeout that way. The error is saved and
                // the run ends.
                queueItem.LastError = "Warehouse synchronization timed out.";
                await db.UpdateAsync(queueItem);

                return WarehousePushResult.Fail(
                    "Warehouse synchronization timed out.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation ends the run without saving an error, so the item keeps only
                // the attempt recorded before the request.
                return WarehousePushResult.Fail(
                    "Warehouse synchronization was cancelled.",
                    pushedCount,
                    needsReviewCount);
            }
        }

        // Also reached when some items were left Pending by invalid acks or server errors, so Ok
        // does not mean the queue is empty.
        return WarehousePushResult.Ok(pushedCount, needsReviewCount);
    }

    /// <summary>
    /// Runs in one transaction so that re-keying, reference remapping and removing the queue item
    /// commit or roll back together. If the local row is gone, there is nothing to re-key and only
    /// the queue item is dropped. Example: LocalKey 7 acked as server id 42 moves the row to key 42
    /// and repoints warehouse 7 references to 42. When both values are 42, no remap is needed.
    /// </summary>
    private static async Task ApplyCreateAckAsync(
        SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        WarehousePendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var localKey = payload.LocalKey;

            var localWarehouse = connection.Find<LocalWarehouse>(localKey);

            if (localWarehouse is null)
            {
                connection.Delete(queueItem);
                return;
            }

            // Find looks the row up by primary key and ServerId is rewritten, so the row is
            // deleted under its old key and inserted again. An Update would instead look for the
            // new key.
            connection.Delete(localWarehouse);

            localWarehouse.ServerId = serverId;
            localWarehouse.LastChangedTicks = changedTicks;
            connection.InsertOrReplace(localWarehouse);

            if (localKey != serverId)
            {
                RemapWarehouseReferences(
                    connection,
                    localKey,
                    serverId,
                    queueItem.OperationId);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Records the server version after an update. The row and its references move to the server
    /// id, in case it differs from the local key.
    /// </summary>
    private static async Task ApplyUpdateAckAsync(
        SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        WarehousePendingPayload payload,
        int serverId,
        long changedTicks)
    {
        // As on a create ack, all steps share one transaction and a failure rolls them back
        // together.
        await db.RunInTransactionAsync(connection =>
        {
            var localWarehouse = connection.Find<LocalWarehouse>(payload.LocalKey);

            // The row moves to the server id as on a create ack, so it stays with the references
            // remapped below.
            if (localWarehouse is not null)
            {
                connection.Delete(localWarehouse);
                localWarehouse.ServerId = serverId;
                localWarehouse.LastChangedTicks = changedTicks;
                connection.InsertOrReplace(localWarehouse);
            }

            // Unlike the create ack, references are remapped even when the local row no longer
            // exists.
            if (payload.LocalKey != serverId)
            {
                RemapWarehouseReferences(
                    connection,
                    payload.LocalKey,
                    serverId,
                    queueItem.OperationId);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Repoints local purchase orders, purchase returns, their stock effects, stock balances and
    /// queued payloads from the old warehouse id to the new one. It runs on the caller's
    /// transaction connection, so any failure here rolls back the whole ack.
    /// </summary>
    private static void RemapWarehouseReferences(
        SQLiteConnection connection,
        int oldWarehouseId,
        int newWarehouseId,
        string currentOperationId)
    {
        var purchaseOrders = connection.Table<LocalPurchaseOrder>()
            .Where(x => x.WarehouseId == oldWarehouseId)
            .ToList();

        foreach (var purchaseOrder in purchaseOrders)
        {
            purchaseOrder.WarehouseId = newWarehouseId;
            connection.Update(purchaseOrder);
        }

        var purchaseReturns = connection.Table<LocalPurchaseReturn>()
            .Where(x => x.WarehouseId == oldWarehouseId)
            .ToList();

        foreach (var purchaseReturn in purchaseReturns)
        {
            purchaseReturn.WarehouseId = newWarehouseId;
            connection.Update(purchaseReturn);
        }

        var purchaseEffects = connection.Table<LocalPurchaseStockEffect>()
            .Where(x => x.WarehouseId == oldWarehouseId)
            .ToList();

        // Stock effects are keyed by an EffectKey that is built from the warehouse id. Each one is
        // therefore deleted under its old key and reinserted with a rebuilt key, and
        // InsertOrReplace overwrites any effect that already holds the new key.
        foreach (var effect in purchaseEffects)
        {
            connection.Delete(effect);

            effect.WarehouseId = newWarehouseId;
            effect.EffectKey = LocalPurchaseStockEffect.BuildKey(
                effect.PurchaseLocalId,
                effect.ProductId,
                newWarehouseId);

            connection.InsertOrReplace(effect);
        }

        var returnEffects = connection.Table<LocalPurchaseReturnStockEffect>()
            .Where(x => x.WarehouseId == oldWarehouseId)
            .ToList();

        foreach (var effect in returnEffects)
        {
            connection.Delete(effect);

            effect.WarehouseId = newWarehouseId;
            effect.EffectKey = LocalPurchaseReturnStockEffect.BuildKey(
                effect.PurchaseReturnLocalId,
                effect.ProductId,
                newWarehouseId);

            connection.InsertOrReplace(effect);
        }

        // Stock balances are remapped under this module's name. Queue payloads are remapped by
        // their WarehouseId field, and the current operation id is passed along with it.
        StorePushService.RemapStockBalances(
                connection,
                ModuleName,
                oldWarehouseId,
                newWarehouseId);

        StorePushService.RemapQueuePayloads(
                connection,
                "WarehouseId",
                oldWarehouseId,
                newWarehouseId,
                currentOperationId);
    }

    /// <summary>
    /// Sets the local row's LastChangedTicks to the version the server reported on a conflict. It
    /// does nothing when no row has a ServerId equal to the local key.
    /// </summary>
    private static async Task RebaseLocalVersionAsync(
        SQLiteAsyncConnection db,
        int localKey,
        long serverVersion)
    {
        var localWarehouse = await db.Table<LocalWarehouse>()
            .Where(x => x.ServerId == localKey)
            .FirstOrDefaultAsync();

        if (localWarehouse is null)
        {
            return;
        }

        localWarehouse.LastChangedTicks = serverVersion;
        await db.UpdateAsync(localWarehouse);
    }

    /// <summary>
    /// Recreates a warehouse whose delete the server did not accept, using the payload fields.
    /// Non-positive keys are skipped. If a row with that key already exists, only its version is
    /// refreshed, and only when a positive server version is given.
    /// </summary>
    private static async Task RestoreDeletedWarehouseAsync(
        SQLiteAsyncConnection db,
        WarehousePendingPayload payload,
        long serverVersion)
    {
        if (payload.LocalKey <= 0)
        {
            return;
        }

        var existing = await db.Table<LocalWarehouse>()
            .Where(x => x.ServerId == payload.LocalKey)
            .FirstOrDefaultAsync();

        if (existing is not null)
        {
            if (serverVersion > 0)
            {
                existing.LastChangedTicks = serverVersion;
                await db.UpdateAsync(existing);
            }

            return;
        }

        // The version prefers the server's value when it is positive. For example, a server
        // version of 0 with a base of 5 stores 5.
        await db.InsertOrReplaceAsync(new LocalWarehouse
        {
            ServerId = payload.LocalKey,
            Name = payload.Name,
            Email = payload.Email,
            PhoneNumber = payload.PhoneNumber,
            Country = payload.Country,
            City = payload.City,
            ZipCode = payload.ZipCode,
            AddedDateTime = payload.AddedDateTime,
            UpdatedDateTime = payload.UpdatedDateTime,
            AddedById = payload.AddedById,
            AddedByName = payload.AddedByName,
            LastChangedTicks = serverVersion > 0 ? serverVersion : payload.BaseServerVersion
        });
    }
    /// <summary>
    /// NeedsReview takes the item out of the Pending query at the start of PushPendingAsync, so it
    /// is not resent on later runs.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(
        SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        string message)
    {
        queueItem.Status = "NeedsReview";
        queueItem.LastError = message;
        await db.UpdateAsync(queueItem);
    }

    /// <summary>
    /// Any read or parse failure, such as an empty or non-JSON body, returns null so that callers
    /// fall back to their own messages.
    /// </summary>
    private static async Task<WarehousePushErrorResponse?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content
                .ReadFromJsonAsync<WarehousePushErrorResponse>(
                    cancellationToken: cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The error body read from failed pushes. ServerVersion drives conflict rebasing and the
    /// version given to a restored row.
    /// </summary>
    private sealed class WarehousePushErrorResponse
    {
        public string? Message { get; set; }
        public long? ServerVersion { get; set; }
    }
}
