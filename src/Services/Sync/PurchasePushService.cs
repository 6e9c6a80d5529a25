/*
 * Uploads queued local purchase changes to the server one at a time and then brings the local
 * database in line with each outcome. PushPendingAsync reads the Pending queue items in the
 * Purchase module and sends each with an idempotency key and a payload hash. Depending on the
 * reply, it finalizes the local record, marks the item for review, or ends the run. Accepted
 * creates and updates write server figures back to the local purchase, while accepted deletes
 * remove the purchase and its details. A delete that the server rejects with 400, 404 or 409 is
 * undone locally by RestoreDeleteVisibilityAsync, which puts the reversed effect deltas back into
 * the pending stock and supplier balances.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Keeps no state between calls; each push run reads the queue afresh from the local database, so
/// the counts it returns cover that call only.
/// </summary>
public sealed class PurchasePushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public PurchasePushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Items are handled one after another. A transport error, timeout, cancellation, unexpected
    /// status or unknown final status ends the run. Items not yet reached stay Pending for a later
    /// call, and items already handled keep their new state.
    /// </summary>
    public async Task<PurchasePushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return PurchasePushResult.Fail("Authenticated session is required.");
        }

        // Declared outside the try so that every catch block can report the progress made before
        // the failure.
        var pushed = 0;
        var needsReview = 0;

        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // Items are sent in Id order so that changes to the same purchase reach the server in
            // the order they were recorded.
            var pendingItems = await db.Table<SyncQueueItem>()
                .Where(x => x.Module == "Purchase" && x.Status == "Pending")
                .OrderBy(x => x.Id)
                .ToListAsync();

            foreach (var queueItem in pendingItems.ToList())
            {
                PurchasePendingPayload? localPayload;
                // Any deserialization exception marks only this item NeedsReview and moves on, so
                // one unreadable row does not hold up the rest of the queue.
                try
                {
                    localPayload = JsonSerializer.Deserialize<PurchasePendingPayload>(queueItem.PayloadJson);
                }
                catch
                {
                    await MarkNeedsReviewAsync(db, queueItem, "The local purchase payload is corrupt.");
                    needsReview++;
                    continue;
                }

                // A stored payload of the JSON literal null deserializes to null without throwing,
                // and it lands here.
                if (localPayload == null)
                {
                    await MarkNeedsReviewAsync(db, queueItem, "The local purchase payload is empty.");
                    needsReview++;
                    continue;
                }

                // The queue item's OperationId is the idempotency key, so each retry of the same
                // item carries the same key, and AlreadyApplied below is handled exactly like
                // Applied. The hash is SHA-256 over the UTF-8 bytes of the stored JSON text,
                // written as uppercase hex.
                var request = new PurchasePushRequest
                {
                    IdempotencyKey = queueItem.OperationId,
                    OperationType = queueItem.OperationType,
                    PayloadHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(queueItem.PayloadJson))),
                    ClientCreatedAtUtc = queueItem.CreatedAtUtc,
                    LocalPayload = localPayload
                };

                // The attempt is counted and saved before the request, so it is recorded even if
                // the post throws or the run stops during the call.
                queueItem.AttemptCount++;
                await db.UpdateAsync(queueItem);
                var response = await _apiClient.PostJsonAsync(
                    $"api/app/{_authSession.TenantSlug}/sync/purchase/push",
                    request,
                    cancellationToken);

                // This is set only on the in-memory item. It reaches the database only on the
                // paths that later update or copy this item.
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                if (!response.IsSuccessStatusCode)
                {
                    // A rejected delete cannot be left waiting for review, because the purchase is
                    // still hidden locally; it is rolled back instead.
                    if ((response.StatusCode == HttpStatusCode.BadRequest ||
                         response.StatusCode == HttpStatusCode.NotFound ||
                         response.StatusCode == HttpStatusCode.Conflict) &&
                        queueItem.OperationType == "Delete")
                    {
                        // This undoes the local delete first: it makes the purchase visible again
                        // and puts its reversed stock and supplier deltas back into the pending
                        // balances.
                        await RestoreDeleteVisibilityAsync(db, localPayload.LocalId);

                        // The replacement row has status Completed and an empty payload, so the
                        // Pending query never selects it again. It keeps the same OperationId and
                        // attempt count, and LastError records why it was rolled back.
                        var completedReview = new SyncQueueItem
                        {
                            Module = queueItem.Module,
                            LocalEntityId = localPayload.LocalId,
                            OperationType = queueItem.OperationType,
                            Status = "Completed",
                            PayloadJson = "{}",
                            OperationId = queueItem.OperationId,
                            AttemptCount = queueItem.AttemptCount,
                            CreatedAtUtc = queueItem.CreatedAtUtc,
                            LastAttemptAtUtc = DateTime.UtcNow,
                            LastError = "Delete was rejected by the server and the local purchase was restored."
                        };

                        // Removing the old row and inserting the record in one transaction keeps
                        // the queue from ending up with both rows or with neither.
                        await db.RunInTransactionAsync(connection =>
                        {
                            connection.Delete(queueItem);
                            connection.Insert(completedReview);
                        });

                        // This is counted as needing review even though the stored status is
                        // Completed.
                        needsReview++;
                        continue;
                    }

                    // For any operation other than Delete, these client-side rejections put the
                    // item on hold with the server's reason when one can be read.
                    if (response.StatusCode == HttpStatusCode.BadRequest ||
                        response.StatusCode == HttpStatusCode.NotFound ||
                        response.StatusCode == HttpStatusCode.Conflict)
                    {
                        var reason = await ReadErrorAsync(response, cancellationToken);
                        var message = string.IsNullOrWhiteSpace(reason)
                            ? "Server rejected local purchase changes. Review required."
                            : $"Server rejected local purchase changes. Review required: {reason}";

                        await MarkNeedsReviewAsync(db, queueItem, message);
                        needsReview++;
                        continue;
                    }

                    // Any other non-success status, such as 401 or 500, ends the whole run. This
                    // item stays Pending with its raised AttemptCount and is tried again on the
                    // next call.
                    return PurchasePushResult.Fail(
                        $"Purchase push failed with status {(int)response.StatusCode}.",
                        pushed,
                        needsReview);
                }

                var result = await response.Content.ReadFromJsonAsync<PurchasePushResponse>(
                    cancellationToken);
                // A missing body or an empty FinalStatus ends the run with this item still
                // Pending.
                if (result is null || string.IsNullOrWhiteSpace(result.FinalStatus))
                    return PurchasePushResult.Fail("Invalid response from server.");

                switch (result.FinalStatus)
                {
                    case "Applied":
                    case "AlreadyApplied":
                    {
                        LocalPurchaseOrder? localPurchase = null;
                        // The comparison is ordinal, so only the exact text "Delete" takes the
                        // delete path.
                        if (string.Equals(queueItem.OperationType, "Delete", StringComparison.Ordinal))
                            await FinalizeLocalDeleteAsync(
                                db,
                                queueItem,
                                localPayload.LocalId);
                        else
                        {
                            // Creates and updates need a positive server id to link the local
                            // purchase; without one the run stops and the item stays Pending.
                            if (result.ServerId is null || result.ServerId <= 0)
                                return PurchasePushResult.Fail("Server did not return a valid purchase id.");

                            // The purchase is read before the transaction because the transaction
                            // callback runs on the synchronous connection. If no row matches, the
                            // effects are still acknowledged and the queue item is still removed.
                            localPurchase = await db.Table<LocalPurchaseOrder>()
                                .Where(x => x.LocalId == localPayload.LocalId)
                                .FirstOrDefaultAsync();

                            await db.RunInTransactionAsync(connection =>
                            {
                                if (localPurchase is not null)
                                {
                                    // ServerId and ChangedTicks are always overwritten. Paid
                                    // amount, balance and payment status change only when the
                                    // server sends them, so for example a null Balance keeps the
                                    // local value.
                                    localPurchase.ServerId = result.ServerId.Value;
                                    localPurchase.LastChangedTicks = result.ChangedTicks;
                                    if (result.PaidAmount.HasValue)
                                        localPurchase.PaidAmount = result.PaidAmount.Value;
                                    if (result.Balance.HasValue)
                                        localPurchase.Balance = result.Balance.Value;
                                    if (!string.IsNullOrWhiteSpace(result.PaymentStatus))
                                        localPurchase.PaymentStatus = result.PaymentStatus;
                                    connection.Update(localPurchase);
                                }

                                // The write-back, the acknowledgements and the removal of the
                                // queue item share one transaction, so the item can never be gone
                                // while the effects stay unacknowledged, or the other way round.
                                MarkPurchaseStockEffectsAcknowledged(connection, localPayload.LocalId);
                                MarkPurchaseSupplierEffectAcknowledged(connection, localPayload.LocalId);
                                connection.Delete(queueItem);
                            });
                        }

                        pushed++;
                        break;
                    }

                    // A NeedsReview reply is treated like a client-side rejection, and a fixed
                    // message is used when the server sends none.
                    case "NeedsReview":
                        await MarkNeedsReviewAsync(db, queueItem,
                            result.Message ?? "Server rejected the local purchase changes.");
                        needsReview++;
                        break;

                    default:
                        return PurchasePushResult.Fail(
                            $"Unknown push status: {result.FinalStatus}.",
                            pushed,
                            needsReview);
                }
            }

            return PurchasePushResult.Ok(pushed, needsReview);
        }
        catch (HttpRequestException)
        {
            return PurchasePushResult.Fail("Unable to connect to server.", pushed, needsReview);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return PurchasePushResult.Fail("Purchase push timed out.", pushed, needsReview);
        }
        catch (OperationCanceledException)
        {
            return PurchasePushResult.Fail("Purchase push was cancelled.", pushed, needsReview);
        }
        catch
        {
            // Any other exception, such as a database error, also ends the run and reports the
            // counts reached so far.
            return PurchasePushResult.Fail("Unexpected purchase push error.", pushed, needsReview);
        }
    }

    /// <summary>
    /// The NeedsReview status takes the item out of the Pending query, so it is not tried again
    /// automatically. The whole row is written back, including any earlier in-memory changes.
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
    /// Any failure to read the body as a SyncErrorResponse, such as an empty or non-JSON body,
    /// gives null, and the caller then uses its generic message.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<SyncErrorResponse>(cancellationToken);
            return error?.Message;
        }
        catch
        {
            return null;
        }
    }



    /// <summary>
    /// Runs after the server confirms a delete. The purchase is loaded outside the transaction
    /// because the callback uses the synchronous connection. The effects are marked acknowledged
    /// rather than deleted, and the reference pull folds acknowledged supplier effects into fresh
    /// balances. The detail rows, the purchase (when found) and the queue item are deleted in the
    /// same transaction.
    /// </summary>
    private static async Task FinalizeLocalDeleteAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        string localId)
    {
        var purchase = await db.Table<LocalPurchaseOrder>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync();

        await db.RunInTransactionAsync(connection =>
        {
            MarkPurchaseStockEffectsAcknowledged(connection, localId);
            MarkPurchaseSupplierEffectAcknowledged(connection, localId);
            connection.Execute(
                "DELETE FROM PurchaseOrderDetails\r\nWHERE PurchaseLocalId = ?",
                localId);

            if (purchase is not null)
                connection.Delete(purchase);

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Only the first matching supplier effect is updated. Clearing PreviousDelta means
    /// RestoreDeleteVisibilityAsync can no longer reverse this effect.
    /// </summary>
    private static void MarkPurchaseSupplierEffectAcknowledged(
        SQLite.SQLiteConnection connection,
        string purchaseLocalId)
    {
        var effect = connection.Table<LocalPurchaseSupplierEffect>()
            .FirstOrDefault(x => x.PurchaseLocalId == purchaseLocalId);
        if (effect is null) return;
        effect.IsAcknowledged = true;
        effect.PreviousDelta = null;
        effect.UpdatedAtUtc = DateTime.UtcNow;
        connection.Update(effect);
    }

    /// <summary>
    /// Reverses the local effects of a delete the server refused. For each effect that has
    /// PreviousDelta, the difference previous minus Delta is added to pending balances and Delta is
    /// set back to previous. For example, previous 10 and Delta 4 adds 6 and leaves Delta at 10.
    /// With previous 0 and Delta -3, it adds 3 and deletes the effect row.
    /// </summary>
    private static async Task RestoreDeleteVisibilityAsync(
        SQLite.SQLiteAsyncConnection db,
        string localId)
    {
        var purchase = await db.Table<LocalPurchaseOrder>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync();
        // If there is no local purchase, nothing is restored, including the effects and pending
        // balances.
        if (purchase is null) return;

        // The effects are read before the transaction because the callback uses the synchronous
        // connection.
        var effects = await db.Table<LocalPurchaseStockEffect>()
            .Where(x => x.PurchaseLocalId == localId)
            .ToListAsync();
        var supplierEffect = await db.Table<LocalPurchaseSupplierEffect>()
            .Where(x => x.PurchaseLocalId == localId)
            .FirstOrDefaultAsync();

        await db.RunInTransactionAsync(connection =>
        {
            purchase.IsDeletedLocally = false;
            connection.Update(purchase);

            foreach (var effect in effects)
            {
                // Effects without PreviousDelta are left exactly as they are.
                if (effect.PreviousDelta is not decimal previous) continue;

                var current = previous - effect.Delta;
                AddStockPendingDeltaForPush(connection, effect.ProductId, effect.WarehouseId, current);
                if (previous == 0m)
                {
                    connection.Delete(effect);
                    continue;
                }

                effect.Delta = previous;
                effect.PreviousDelta = null;
                effect.IsAcknowledged = false;
                effect.UpdatedAtUtc = DateTime.UtcNow;
                connection.Update(effect);
            }

            // The supplier effect follows the same arithmetic as the stock effects, using a single
            // row.
            if (supplierEffect?.PreviousDelta is decimal previousSupplier)
            {
                var currentSupplier = previousSupplier - supplierEffect.Delta;
                AddSupplierPendingDeltaForPush(
                    connection,
                    supplierEffect.SupplierId,
                    currentSupplier);
                if (previousSupplier == 0m)
                {
                    connection.Delete(supplierEffect);
                }
                else
                {
                    supplierEffect.Delta = previousSupplier;
                    supplierEffect.PreviousDelta = null;
                    supplierEffect.IsAcknowledged = false;
                    supplierEffect.UpdatedAtUtc = DateTime.UtcNow;
                    connection.Update(supplierEffect);
                }
            }
        });
    }

    /// <summary>
    /// A zero delta is ignored. A supplier with no balance row gets a new row with ServerBalance 0
    /// and this delta as its pending amount, and an existing row adds the delta to its
    /// PendingDelta.
    /// </summary>
    private static void AddSupplierPendingDeltaForPush(
        SQLite.SQLiteConnection connection,
        int supplierId,
        decimal delta)
    {
        if (delta == 0m) return;
        var row = connection.Find<LocalSupplierBalance>(supplierId);
        if (row is null)
        {
            connection.Insert(new LocalSupplierBalance
            {
                SupplierId = supplierId,
                ServerBalance = 0m,
                PendingDelta = delta,
                LastSyncedAtUtc = DateTime.UtcNow
            });
            return;
        }

        row.PendingDelta += delta;
        connection.Update(row);
    }

    /// <summary>
    /// Works like the supplier version but is keyed by product and warehouse through
    /// LocalStockBalance.BuildKey, and only for the "Warehouse" location type.
    /// </summary>
    private static void AddStockPendingDeltaForPush(
        SQLite.SQLiteConnection connection,
        int productId,
        int warehouseId,
        decimal delta)
    {
        if (delta == 0m) return;
        var key = LocalStockBalance.BuildKey(productId, "Warehouse", warehouseId);
        var row = connection.Find<LocalStockBalance>(key);
        if (row is null)
        {
            connection.Insert(new LocalStockBalance
            {
                BalanceKey = key,
                ProductId = productId,
                LocationType = "Warehouse",
                LocationId = warehouseId,
                ServerQuantity = 0m,
                PendingDelta = delta,
                LastSyncedAtUtc = DateTime.UtcNow
            });
            return;
        }

        row.PendingDelta += delta;
        connection.Update(row);
    }

    /// <summary>
    /// Acknowledges every stock effect row of the purchase and clears PreviousDelta on each, which
    /// blocks any later restore of those rows.
    /// </summary>
    private static void MarkPurchaseStockEffectsAcknowledged(
        SQLite.SQLiteConnection connection,
        string purchaseLocalId)
    {
        var effects = connection.Table<LocalPurchaseStockEffect>()
            .Where(x => x.PurchaseLocalId == purchaseLocalId)
            .ToList();
        foreach (var effect in effects)
        {
            effect.IsAcknowledged = true;
            effect.PreviousDelta = null;
            effect.UpdatedAtUtc = DateTime.UtcNow;
            connection.Update(effect);
        }
    }
}

/// <summary>
/// A failed result can still carry non-zero counts for the items handled before the run stopped.
/// </summary>
public sealed class PurchasePushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static PurchasePushResult Ok(int pushed, int needsReview)
        => new()
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message = "Pending Purchases processed successfully."
        };

    public static PurchasePushResult Fail(string message, int pushed = 0, int needsReview = 0)
        => new()
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
}
