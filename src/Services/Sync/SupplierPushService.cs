/*
 * Pushes locally queued Supplier creates, updates and deletes to the server one at a time, oldest
 * first, and applies each reply to the local SQLite store. PushPendingAsync runs the loop. A
 * successful reply goes to one of the Apply*AckAsync methods, which run in a transaction; for a
 * create they move the supplier, its balance row, purchase and return references and other
 * modules' queued payloads from the local key to the server id. Rejected items are parked as
 * NeedsReview, transient failures stay Pending for the next run, and auth, connection or timeout
 * failures end the run early. The counts come back in a SupplierPushResult.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Models.PurchaseReturn;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class SupplierPushService
{
    /// <summary>
    /// Only queue items whose Module equals this value are pushed here, and
    /// RemapSupplierQueuePayloads skips them when rewriting payloads.
    /// </summary>
    private const string ModuleName = "Supplier";
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public SupplierPushService(LocalDatabase localDatabase, ApiClient apiClient, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns Fail with the counts so far when the run stops on an auth, connection or timeout
    /// error. Cancellation through the token is not turned into a result; it escapes as an
    /// exception. Items handled before a stop stay handled, because each reply is saved as it
    /// arrives.
    /// </summary>
    public async Task<SupplierPushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        // Both a session and a tenant slug are needed, because the slug forms part of the push
        // URL.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return SupplierPushResult.Fail("Authenticated session is required.", 0, 0);
        }

        var db = await _localDatabase.GetConnectionAsync();
        // Only Pending items are read, so NeedsReview items are left alone here. Ordering by
        // CreatedAtUtc sends operations in the order they were queued.
        var queue = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();
        var pushed = 0;
        var needsReview = 0;

        foreach (var queueItem in queue)
        {
            cancellationToken.ThrowIfCancellationRequested();
            SupplierPendingPayload? localPayload;
            try
            {
                // Any deserialization failure is treated like a missing payload and is parked
                // below rather than stopping the run.
                localPayload = JsonSerializer.Deserialize<SupplierPendingPayload>(queueItem.PayloadJson);
            }
            catch
            {
                localPayload = null;
            }
            // A zero LocalKey is rejected because the ack handlers locate the local row by that
            // key.
            if (localPayload is null || localPayload.LocalKey == 0) { await MarkNeedsReviewAsync(db, queueItem, "Invalid local Supplier payload."); needsReview++; continue; }
            var operationType = queueItem.OperationType?.Trim();
            // Because the value is trimmed first, " Update " is accepted; any other value,
            // including null, parks the item.
            if (operationType is not ("Create" or "Update" or "Delete")) { await MarkNeedsReviewAsync(db, queueItem, "Invalid Supplier operation type."); needsReview++; continue; }

            var request = new SupplierPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new SupplierPushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion = localPayload.BaseServerVersion,
                    Name = localPayload.Name,
                    Email = localPayload.Email,
                    PhoneNumber = localPayload.PhoneNumber,
                    OpeningBalance = localPayload.OpeningBalance,
                    Country = localPayload.Country,
                    City = localPayload.City,
                    Address = localPayload.Address,
                    BankName = localPayload.BankName,
                    AccountNo = localPayload.AccountNo,
                    AccountName = localPayload.AccountName
                }
            };

            try
            {
                // The attempt is counted and saved before the request, so it stays recorded even
                // if the send throws and the run ends.
                queueItem.AttemptCount++;
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                queueItem.LastError = null;
                await db.UpdateAsync(queueItem);

                // Escaping keeps characters such as '/' or spaces in the slug from changing the
                // path.
                var tenant = Uri.EscapeDataString(_authSession.TenantSlug);
                var url = $"api/app/{tenant}/sync/reference/suppliers/push";
                using var response = await _apiClient.PostJsonAsync(url, request, cancellationToken: cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    var ack = await ApiClient.ReadJsonOrNullAsync<SupplierPushResponse>(response, cancellationToken);
                    // A 2xx reply with Success false or without a positive ServerId is not
                    // applied. The item keeps its Pending status with an error, is not counted,
                    // and is retried on the next run.
                    if (ack is null || !ack.Success || ack.ServerId is null or <= 0)
                    {
                        queueItem.LastError = "Invalid Supplier push response.";
                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    // The operation type was validated above, so the final else is always Delete.
                    if (operationType == "Create")
                        await ApplyCreateAckAsync(db, queueItem, localPayload, ack.ServerId.Value, ack.ChangedTicks);
                    else if (operationType == "Update")
                        await ApplyUpdateAckAsync(db, queueItem, localPayload, ack.ServerId.Value, ack.ChangedTicks);
                    else
                        await ApplyDeleteAckAsync(db, queueItem, localPayload);
                    pushed++;
                    continue;
                }

                switch (response.StatusCode)
                {
                    // Auth failures end the run with the item still Pending, so it is sent again
                    // on a later run. A rejected delete has its local deleted flag cleared first.
                    case HttpStatusCode.Unauthorized:
                    case HttpStatusCode.Forbidden:
                        if (operationType == "Delete") await RestoreDeletedAsync(db, localPayload.LocalKey);
                        var authMessage = response.StatusCode == HttpStatusCode.Unauthorized ? "Authentication expired. Please login again." : "You do not have permission to synchronize this Supplier.";
                        queueItem.LastError = authMessage;
                        await db.UpdateAsync(queueItem);
                        return SupplierPushResult.Fail(authMessage, pushed, needsReview);

                    case HttpStatusCode.Conflict:
                        var conflict = await ReadErrorAsync(response, cancellationToken);
                        // Only a positive ServerVersion from the conflict body is written into the
                        // local row's LastChangedTicks.
                        if (conflict?.ServerVersion is > 0) await RebaseLocalVersionAsync(db, localPayload.LocalKey, conflict.ServerVersion.Value);
                        if (operationType == "Delete") await RestoreDeletedAsync(db, localPayload.LocalKey);
                        await MarkNeedsReviewAsync(db, queueItem, conflict?.Message ?? "Supplier was changed on server.");
                        needsReview++;
                        continue;

                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.NotFound:
                        if (operationType == "Delete") await RestoreDeletedAsync(db, localPayload.LocalKey);
                        var serverError = await ReadErrorAsync(response, cancellationToken);
                        // The message falls back to the status code, e.g. "Supplier rejected
                        // (404)." when the body cannot be read.
                        await MarkNeedsReviewAsync(db, queueItem, serverError?.Message ?? $"Supplier rejected ({(int)response.StatusCode}).");
                        needsReview++;
                        continue;

                    // Any other status, such as 500, leaves the item Pending with the message, and
                    // the loop goes on to later items in this run.
                    default:
                        var transientError = await ReadErrorAsync(response, cancellationToken);
                        queueItem.LastError = transientError?.Message ?? $"Server error ({(int)response.StatusCode}).";
                        await db.UpdateAsync(queueItem);
                        continue;
                }
            }
            catch (HttpRequestException)
            {
                // A connection failure ends the run, leaving this item and the remaining ones
                // Pending.
                queueItem.LastError = "Unable to connect to server.";
                await db.UpdateAsync(queueItem);
                return SupplierPushResult.Fail("Unable to connect to server.", pushed, needsReview);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter separates an HttpClient timeout, which arrives as
                // TaskCanceledException while the caller's token is not cancelled, from real
                // cancellation, which propagates.
                queueItem.LastError = "Supplier synchronization timed out.";
                await db.UpdateAsync(queueItem);
                return SupplierPushResult.Fail("Supplier synchronization timed out.", pushed, needsReview);
            }
        }

        // Ok is returned even when items were parked or left Pending with an error, so callers
        // need to read the counts and not only Success.
        return SupplierPushResult.Ok(pushed, needsReview);
    }

    /// <summary>
    /// One transaction applies the re-keyed supplier, its references and the queue item deletion
    /// together; an exception rolls all of them back.
    /// </summary>
    private static async Task ApplyCreateAckAsync(SQLiteAsyncConnection db, SyncQueueItem queueItem, SupplierPendingPayload payload, int serverId, long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var localKey = payload.LocalKey;
            var local = connection.Find<LocalSupplier>(localKey);
            var existing = connection.Find<LocalSupplier>(serverId);

            // Example: local key 7, server id 42. With no row under 42, row 7 is deleted and
            // inserted again with ServerId 42. If a row under 42 exists, row 7's fields are copied
            // onto it and row 7 is removed.
            if (localKey != serverId && local is not null)
            {
                if (existing is null)
                {
                    connection.Delete<LocalSupplier>(localKey);
                    local.ServerId = serverId;
                    local.LastChangedTicks = changedTicks;
                    local.IsDeletedLocally = false;
                    connection.Insert(local);
                }
                else
                {
                    CopySupplierFields(local, existing);
                    // Max keeps the newer version: an existing 500 with an ack of 300 stays 500.
                    existing.LastChangedTicks = Math.Max(existing.LastChangedTicks, changedTicks);
                    existing.IsDeletedLocally = false;
                    connection.Update(existing);
                    connection.Delete<LocalSupplier>(localKey);
                }
            }
            else if (existing is not null)
            {
                // Reached when the key already equals the server id or the local row is gone; only
                // the version and the deleted flag change.
                existing.LastChangedTicks = Math.Max(existing.LastChangedTicks, changedTicks);
                existing.IsDeletedLocally = false;
                connection.Update(existing);
            }

            // These remaps run in every case. When localKey equals serverId the balance remap
            // returns at once and the UPDATE statements change nothing.
            RemapSupplierBalance(connection, localKey, serverId);
            connection.Execute("UPDATE PurchaseOrders SET SupplierId = ? WHERE SupplierId = ?", serverId, localKey);
            connection.Execute("UPDATE PurchaseReturns SET SupplierId = ? WHERE SupplierId = ?", serverId, localKey);
            connection.Execute("UPDATE PurchaseSupplierEffects SET SupplierId = ? WHERE SupplierId = ?", serverId, localKey);
            connection.Execute("UPDATE PurchaseReturnSupplierEffects SET SupplierId = ? WHERE SupplierId = ?", serverId, localKey);
            // Purchase and purchase-return items still queued carry the supplier id in their JSON,
            // so they are pointed at the server id before they are pushed.
            RemapSupplierQueuePayloads(connection, localKey, serverId);
            connection.Delete(queueItem);
        });
    }

    private static async Task ApplyUpdateAckAsync(SQLiteAsyncConnection db, SyncQueueItem queueItem, SupplierPendingPayload payload, int serverId, long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            // Falls back to the server id because a create ack may already have re-keyed the row
            // while this update's payload still holds the local key.
            var local = connection.Find<LocalSupplier>(payload.LocalKey) ?? connection.Find<LocalSupplier>(serverId);
            if (local is not null)
            {
                local.LastChangedTicks = changedTicks;
                local.IsDeletedLocally = false;
                connection.Update(local);
            }
            // The queue item is removed even when no local row is found.
            connection.Delete(queueItem);
        });
    }

    private static async Task ApplyDeleteAckAsync(SQLiteAsyncConnection db, SyncQueueItem queueItem, SupplierPendingPayload payload)
    {
        await db.RunInTransactionAsync(connection =>
        {
            // Rows are found by the payload's LocalKey only, with no server-id fallback.
            var supplier = connection.Find<LocalSupplier>(payload.LocalKey);
            if (supplier is not null) connection.Delete(supplier);
            var balance = connection.Find<LocalSupplierBalance>(payload.LocalKey);
            if (balance is not null) connection.Delete(balance);
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Moves or merges the balance row from oldKey to serverId. For example, a PendingDelta of 25
    /// under the old key and 10 under the server id merge to 35, keeping the later LastSyncedAtUtc.
    /// </summary>
    private static void RemapSupplierBalance(SQLiteConnection connection, int oldKey, int serverId)
    {
        if (oldKey == serverId) return;
        var old = connection.Find<LocalSupplierBalance>(oldKey);
        if (old is null) return;
        var existing = connection.Find<LocalSupplierBalance>(serverId);
        // With no row under serverId, the old row is deleted and inserted again under the new
        // SupplierId.
        if (existing is null)
        {
            connection.Delete(old);
            old.SupplierId = serverId;
            connection.Insert(old);
        }
        else
        {
            existing.PendingDelta += old.PendingDelta;
            existing.LastSyncedAtUtc = old.LastSyncedAtUtc > existing.LastSyncedAtUtc ? old.LastSyncedAtUtc : existing.LastSyncedAtUtc;
            connection.Update(existing);
            connection.Delete(old);
        }
    }

    /// <summary>
    /// Only Pending and NeedsReview items are rewritten; payloads that fail to parse, or whose
    /// SupplierId differs, are left unchanged.
    /// </summary>
    private static void RemapSupplierQueuePayloads(SQLiteConnection connection, int oldKey, int serverId)
    {
        var pending = connection.Table<SyncQueueItem>().Where(x => x.Status == "Pending" || x.Status == "NeedsReview").ToList();
        foreach (var item in pending)
        {
            // Supplier items are skipped, so their payloads keep the local key, and
            // ApplyUpdateAckAsync relies on its server-id fallback.
            if (item.Module == ModuleName) continue;
            try
            {
                if (item.Module == "Purchase")
                {
                    var payload = JsonSerializer.Deserialize<PurchasePendingPayload>(item.PayloadJson);
                    // A null payload also compares unequal here and is skipped.
                    if (payload?.SupplierId != oldKey) continue;
                    payload.SupplierId = serverId;
                    item.PayloadJson = JsonSerializer.Serialize(payload);
                    connection.Update(item);
                }
                else if (item.Module == "PurchaseReturn")
                {
                    var payload = JsonSerializer.Deserialize<PurchaseReturnPendingPayload>(item.PayloadJson);
                    if (payload?.SupplierId != oldKey) continue;
                    payload.SupplierId = serverId;
                    item.PayloadJson = JsonSerializer.Serialize(payload);
                    connection.Update(item);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Copies the user-entered and audit fields only; ServerId, LastChangedTicks and
    /// IsDeletedLocally are set by the caller.
    /// </summary>
    private static void CopySupplierFields(LocalSupplier source, LocalSupplier target)
    {
        target.Name = source.Name;
        target.Email = source.Email;
        target.PhoneNumber = source.PhoneNumber;
        target.OpeningBalance = source.OpeningBalance;
        target.Country = source.Country;
        target.City = source.City;
        target.Address = source.Address;
        target.BankName = source.BankName;
        target.AccountNo = source.AccountNo;
        target.AccountName = source.AccountName;
        target.AddedDateTime = source.AddedDateTime;
        target.UpdatedDateTime = source.UpdatedDateTime;
        target.AddedById = source.AddedById;
        target.AddedByName = source.AddedByName;
    }

    /// <summary>
    /// Looks the row up by its ServerId column, which ApplyCreateAckAsync uses as the row key. Only
    /// a row currently flagged as deleted is written.
    /// </summary>
    private static async Task RestoreDeletedAsync(SQLiteAsyncConnection db, int localKey)
    {
        var row = await db.Table<LocalSupplier>().Where(x => x.ServerId == localKey).FirstOrDefaultAsync();
        if (row is not null && row.IsDeletedLocally) { row.IsDeletedLocally = false; await db.UpdateAsync(row); }
    }

    /// <summary>
    /// Does nothing when no row matches the key.
    /// </summary>
    private static async Task RebaseLocalVersionAsync(SQLiteAsyncConnection db, int localKey, long serverVersion)
    {
        var row = await db.Table<LocalSupplier>().Where(x => x.ServerId == localKey).FirstOrDefaultAsync();
        if (row is null) return;
        row.LastChangedTicks = serverVersion;
        await db.UpdateAsync(row);
    }

    /// <summary>
    /// Setting NeedsReview drops the item from the Pending query, so PushPendingAsync will not send
    /// it again on its own.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(SQLiteAsyncConnection db, SyncQueueItem item, string message)
    {
        item.Status = "NeedsReview"; item.LastError = message; item.LastAttemptAtUtc = DateTime.UtcNow; await db.UpdateAsync(item);
    }

    /// <summary>
    /// Returns null for an empty or non-JSON body, so callers fall back to their status-code
    /// messages.
    /// </summary>
    private static async Task<SyncErrorResponse?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try { return await response.Content.ReadFromJsonAsync<SyncErrorResponse>(cancellationToken: cancellationToken); }
        catch { return null; }
    }
}

/// <summary>
/// Outcome of one push run: Success false means the run stopped early, not that every item failed.
/// </summary>
public sealed class SupplierPushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static SupplierPushResult Ok(int pushed, int needsReview) => new() { Success = true, PushedCount = pushed, NeedsReviewCount = needsReview, Message = "Pending Suppliers processed successfully." };

    /// <summary>
    /// The counts default to zero, as in the session check, which fails before any queue item is
    /// read.
    /// </summary>
    public static SupplierPushResult Fail(string message, int pushed = 0, int needsReview = 0) => new() { Success = false, Message = message, PushedCount = pushed, NeedsReviewCount = needsReview };
}
