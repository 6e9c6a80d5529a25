/*
 * Sends queued Unit operations to the server one at a time, oldest first, and applies each outcome
 * to the local database. PushPendingAsync reads the Pending Unit rows, checks each payload and
 * operation type, records the attempt, posts it, then branches on the reply: a success runs the
 * matching acknowledgement handler in a transaction that also deletes the queue row; conflicts and
 * rejections move the row to NeedsReview; other server errors leave it Pending with LastError set
 * for a later run. Authorization failures, connection errors and timeouts end the run early,
 * returning the counts gathered so far in a UnitPushResult.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class UnitPushService
{
    private const string ModuleName = "Unit";

    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public UnitPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    public async Task<UnitPushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        // The tenant slug becomes part of the push URL, so without it nothing is read or sent.
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return UnitPushResult.Fail("Authenticated session is required.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        var pendingItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        // An empty queue still counts as success, with both counts at zero.
        if (pendingItems.Count == 0)
            return UnitPushResult.Ok(0, 0);

        var pushedCount = 0;
        var needsReviewCount = 0;

        foreach (var queueItem in pendingItems)
        {
            // Checked before each item, so a cancellation between items throws instead of
            // returning a partial result.
            cancellationToken.ThrowIfCancellationRequested();

            UnitPendingPayload? localPayload;

            // A payload that fails to parse, parses to null or has LocalKey 0 goes to NeedsReview;
            // since only Pending rows are read, it is not picked up again by later runs.
            try
            {
                localPayload = JsonSerializer.Deserialize<UnitPendingPayload>(queueItem.PayloadJson);
            }
            catch
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid local Unit payload.");
                needsReviewCount++;
                continue;
            }

            if (localPayload is null || localPayload.LocalKey == 0)
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid local Unit payload.");
                needsReviewCount++;
                continue;
            }

            // Matching is exact and case-sensitive after trimming; a null type becomes empty and
            // is rejected like any other value.
            var operationType = queueItem.OperationType?.Trim() ?? string.Empty;

            if (operationType is not ("Create" or "Update" or "Delete"))
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid Unit operation type.");
                needsReviewCount++;
                continue;
            }

            var request = new UnitPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new UnitPushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion = localPayload.BaseServerVersion,
                    UnitName = localPayload.UnitName
                }
            };

            var tenantSlug = Uri.EscapeDataString(_authSession.TenantSlug);
            var pushUrl = $"api/app/{tenantSlug}/sync/reference/units/push";

            try
            {
                // The attempt is saved before the request, so AttemptCount and LastAttemptAtUtc
                // are on record even when the call throws; clearing LastError leaves only this
                // attempt's outcome.
                queueItem.AttemptCount++;
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                queueItem.LastError = null;
                await db.UpdateAsync(queueItem);

                using var response = await _apiClient.PostJsonAsync(
                    pushUrl,
                    request,
                    requiresAuth: true,
                    cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    var result = await ApiClient.ReadJsonOrNullAsync<UnitPushResponse>(response, cancellationToken);

                    // A 2xx reply without a positive ServerId leaves the row Pending with
                    // LastError set and adds to neither count, so the next run sends it again
                    // under the same OperationId.
                    if (result is null || !result.Success || result.ServerId is null || result.ServerId <= 0)
                    {
                        queueItem.LastError = "Invalid Unit push response.";
                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    var serverId = result.ServerId.Value;

                    if (operationType == "Create")
                    {
                        await ApplyCreateAckAsync(db, queueItem, localPayload, serverId, result.ChangedTicks);
                    }
                    else if (operationType == "Update")
                    {
                        await ApplyUpdateAckAsync(db, queueItem, localPayload, serverId, result.ChangedTicks);
                    }
                    else
                    {
                        await ApplyDeleteAckAsync(db, queueItem, localPayload);
                    }

                    pushedCount++;
                    continue;
                }

                // 401 and 403 end the whole run: this row stays Pending with the message, and the
                // items after it are not attempted.
                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    var message = response.StatusCode == HttpStatusCode.Unauthorized
                        ? "Authentication expired. Please login again."
                        : "You do not have permission to synchronize this Unit.";

                    // A Delete the server did not accept has its local deletion flag cleared; the
                    // conflict and rejection branches below do the same.
                    if (operationType == "Delete")
                        await RestoreDeletedUnitAsync(db, localPayload.LocalKey);

                    queueItem.LastError = message;
                    await db.UpdateAsync(queueItem);

                    return UnitPushResult.Fail(message, pushedCount, needsReviewCount);
                }

                // The error body is read once for all remaining branches; it is null when absent
                // or not JSON, and each branch then falls back to its own message.
                var error = await ReadErrorAsync(response, cancellationToken);

                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // When the conflict reply carries a positive server version, the local unit's
                    // LastChangedTicks is overwritten with it before the row goes to NeedsReview.
                    if (error?.ServerVersion is > 0)
                        await RebaseLocalVersionAsync(db, localPayload.LocalKey, error.ServerVersion.Value);

                    if (operationType == "Delete")
                        await RestoreDeletedUnitAsync(db, localPayload.LocalKey);

                    await MarkNeedsReviewAsync(db, queueItem, error?.Message ?? "Unit was changed on server.");
                    needsReviewCount++;
                    continue;
                }

                if (response.StatusCode == HttpStatusCode.BadRequest ||
                    response.StatusCode == HttpStatusCode.NotFound)
                {
                    if (operationType == "Delete")
                        await RestoreDeletedUnitAsync(db, localPayload.LocalKey);

                    // Falls back to the status code, e.g. "Unit rejected (404)."
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message ?? $"Unit rejected ({(int)response.StatusCode}).");

                    needsReviewCount++;
                    continue;
                }

                // Any other status, e.g. 500, keeps the row Pending with "Server error (500)." and
                // the loop moves on to the next item.
                queueItem.LastError = error?.Message ?? $"Server error ({(int)response.StatusCode}).";
                await db.UpdateAsync(queueItem);
            }
            catch (HttpRequestException)
            {
                queueItem.LastError = "Unable to connect to server.";
                await db.UpdateAsync(queueItem);
                return UnitPushResult.Fail("Unable to connect to server.", pushedCount, needsReviewCount);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                queueItem.LastError = "Unit synchronization timed out.";
                await db.UpdateAsync(queueItem);
                return UnitPushResult.Fail("Unit synchronization timed out.", pushedCount, needsReviewCount);
            }
        }

        return UnitPushResult.Ok(pushedCount, needsReviewCount);
    }

    /// <summary>
    /// Runs in one transaction, so if any step throws, the whole acknowledgement is rolled back and
    /// the queue row survives. Find looks up by primary key: a row stored under the temporary local
    /// key is deleted and inserted again carrying the server id unless a row already exists under
    /// that id, in which case the local copy is dropped and the existing row kept. Its
    /// LastChangedTicks only rises: existing 500 with changedTicks 300 stays 500.
    /// </summary>
    private static async Task ApplyCreateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        UnitPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var oldKey = payload.LocalKey;

            var local = connection.Find<LocalUnit>(oldKey);
            var existing = connection.Find<LocalUnit>(serverId);

            if (local is not null)
            {
                connection.Delete<LocalUnit>(oldKey);
                local.ServerId = serverId;
                local.LastChangedTicks = changedTicks;
                local.IsDeletedLocally = false;

                if (existing is null)
                {
                    connection.Insert(local);
                }
                else
                {
                    existing.LastChangedTicks = Math.Max(existing.LastChangedTicks, changedTicks);
                    existing.IsDeletedLocally = false;
                    connection.Update(existing);
                }
            }
            else if (existing is not null)
            {
                existing.LastChangedTicks = Math.Max(existing.LastChangedTicks, changedTicks);
                existing.IsDeletedLocally = false;
                connection.Update(existing);
            }

            // Products that pointed at the old key now point at the server id; queued Product
            // payloads in Pending or NeedsReview are rewritten the same way, and unreadable
            // payloads are left as they are.
            var linkedProducts = connection.Table<LocalProduct>()
                .Where(x => x.UnitId == oldKey)
                .ToList();

            foreach (var product in linkedProducts)
            {
                product.UnitId = serverId;
                connection.Update(product);
            }

            var pendingProducts = connection.Table<SyncQueueItem>()
                .Where(x => x.Module == "Product" &&
                            (x.Status == "Pending" ||
                             x.Status == "NeedsReview"))
                .ToList();

            foreach (var item in pendingProducts)
            {
                try
                {
                    var payload = JsonSerializer.Deserialize<Product.ProductPendingPayload>(
                        item.PayloadJson);

                    if (payload is null || payload.UnitId != oldKey)
                        continue;

                    payload.UnitId = serverId;
                    item.PayloadJson = JsonSerializer.Serialize(payload);
                    connection.Update(item);
                }
                catch
                {
                }
            }

            connection.Delete(queueItem);
        });
    }

    private static async Task ApplyUpdateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        UnitPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            // Looks up by the local key first and falls back to the server id when the two differ;
            // if neither row exists, only the queue row is removed.
            var local = connection.Find<LocalUnit>(payload.LocalKey)
                ?? (payload.LocalKey != serverId
                    ? connection.Find<LocalUnit>(serverId)
                    : null);

            if (local is not null)
            {
                local.LastChangedTicks = changedTicks;
                local.IsDeletedLocally = false;
                connection.Update(local);
            }

            connection.Delete(queueItem);
        });
    }

    private static async Task ApplyDeleteAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        UnitPendingPayload payload)
    {
        await db.RunInTransactionAsync(connection =>
        {
            // The local row is removed only if present, while the queue row is always deleted in
            // the same transaction.
            var local = connection.Find<LocalUnit>(payload.LocalKey);

            if (local is not null)
                connection.Delete<LocalUnit>(payload.LocalKey);

            connection.Delete(queueItem);
        });
    }

    private static async Task RestoreDeletedUnitAsync(SQLite.SQLiteAsyncConnection db, int localKey)
    {
        // Matches on ServerId using the passed key and changes the unit only when it is flagged
        // deleted; otherwise nothing is written.
        var unit = await db.Table<LocalUnit>()
            .Where(x => x.ServerId == localKey)
            .FirstOrDefaultAsync();

        if (unit is null || !unit.IsDeletedLocally)
            return;

        unit.IsDeletedLocally = false;
        await db.UpdateAsync(unit);
    }

    private static async Task RebaseLocalVersionAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey,
        long serverVersion)
    {
        // Overwrites LastChangedTicks with the version the server reported; with no matching unit,
        // nothing changes.
        var unit = await db.Table<LocalUnit>()
            .Where(x => x.ServerId == localKey)
            .FirstOrDefaultAsync();

        if (unit is null)
            return;

        unit.LastChangedTicks = serverVersion;
        await db.UpdateAsync(unit);
    }

    private static async Task MarkNeedsReviewAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem item,
        string message)
    {
        // NeedsReview rows are excluded from the Pending query in PushPendingAsync, so this takes
        // the item out of automatic retries; AttemptCount is left unchanged.
        item.Status = "NeedsReview";
        item.LastError = message;
        item.LastAttemptAtUtc = DateTime.UtcNow;
        await db.UpdateAsync(item);
    }

    private static async Task<SyncErrorResponse?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // Any read or parse failure yields null, so callers always fall back to their own
            // messages.
            return await response.Content.ReadFromJsonAsync<SyncErrorResponse>(cancellationToken);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class UnitPushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    /// <summary>
    /// Ok always carries the same fixed message; Fail keeps whatever counts were gathered before
    /// the run stopped, defaulting both to zero.
    /// </summary>
    public static UnitPushResult Ok(int pushed, int needsReview) => new()
    {
        Success = true,
        PushedCount = pushed,
        NeedsReviewCount = needsReview,
        Message = "Pending Units processed successfully."
    };

    public static UnitPushResult Fail(string message, int pushed = 0, int needsReview = 0) => new()
    {
        Success = false,
        Message = message,
        PushedCount = pushed,
        NeedsReviewCount = needsReview
    };
}
