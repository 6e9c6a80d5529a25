/*
 * Sends locally queued Brand changes to the server one at a time, oldest first, and applies each
 * server acknowledgement to the local SQLite store. PushPendingAsync reads the Pending queue rows
 * for the Brand module, validates each row's JSON payload and operation type, and posts it to a
 * tenant-scoped push endpoint. It then branches on the HTTP outcome. Success runs one of the
 * Apply*AckAsync transactions; 409, 400 and 404 move the row to NeedsReview; 401, 403, connection
 * failures and timeouts stop the run; any other failure leaves the row Pending with an error.
 * Queue rows, LocalBrand rows, LocalProduct rows and Product queue payloads are the shared state,
 * and the returned BrandPushResult carries the counts reached so far.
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
/// Holds no per-run state. Each call to PushPendingAsync opens the connection and rereads the
/// queue, so the counts start at zero on every call.
/// </summary>
public sealed class BrandPushService
{
    /// <summary>
    /// Queue rows are selected by this exact Module value. Product rows are touched only when
    /// ApplyCreateAckAsync rewrites their payloads.
    /// </summary>
    private const string ModuleName = "Brand";

    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public BrandPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns Fail without touching the database when no session or tenant is available. After a
    /// full pass it returns Ok with the number of acknowledged rows and the number moved to
    /// NeedsReview. Rows left Pending after a non-success status are counted in neither. A cancel
    /// through the token throws rather than returning a result.
    /// </summary>
    public async Task<BrandPushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        // TenantSlug is checked here because it is later escaped into the URL with a
        // null-forgiving operator.
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return BrandPushResult.Fail(
                "Authenticated session is required.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Ordering by CreatedAtUtc sends a Create ahead of an Update queued after it. Only Pending
        // rows are read, so NeedsReview rows are skipped until their status is changed elsewhere.
        var queueItems =
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == ModuleName &&
                    x.Status == "Pending")
                .OrderBy(x => x.CreatedAtUtc)
                .ToListAsync();

        // An empty queue counts as success with zero counts, not as a failure.
        if (queueItems.Count == 0)
        {
            return BrandPushResult.Ok(0, 0);
        }

        int pushedCount = 0;
        int needsReviewCount = 0;

        foreach (var queueItem in queueItems)
        {
            // Checked once per row, so a cancel takes effect between rows. A cancel during the
            // HTTP call surfaces as TaskCanceledException, and the timeout catch below lets it
            // through because its filter requires the token to be uncancelled.
            cancellationToken.ThrowIfCancellationRequested();

            BrandPendingPayload? localPayload;

            // Malformed JSON throws here. The row is parked in NeedsReview instead of failing the
            // run, so one bad row does not block the rows after it.
            try
            {
                localPayload =
                    JsonSerializer.Deserialize<BrandPendingPayload>(
                        queueItem.PayloadJson);
            }
            catch
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid local Brand payload.");

                needsReviewCount++;
                continue;
            }

            // A JSON literal null deserializes to null. LocalKey 0 is treated as missing because
            // every later lookup and the Create remap are keyed on it.
            if (localPayload is null ||
                localPayload.LocalKey == 0)
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid local Brand payload.");

                needsReviewCount++;
                continue;
            }

            // Trimmed, so " Update " still matches. A null OperationType stays null and fails the
            // check below. The match is case-sensitive, so "create" is rejected.
            string? operationType =
                queueItem.OperationType?.Trim();

            if (operationType != "Create" &&
                operationType != "Update" &&
                operationType != "Delete")
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid Brand operation type.");

                needsReviewCount++;
                continue;
            }

            // Only the payload fields are copied. OperationId comes from the queue row unchanged.
            var request = new BrandPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new BrandPushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion =
                        localPayload.BaseServerVersion,
                    BrandName = localPayload.BrandName
                }
            };

            // Escaped so that a slug containing reserved characters such as a slash stays one path
            // segment.
            string tenant =
                Uri.EscapeDataString(
                    _authSession.TenantSlug!);

            string url =
                $"api/app/{tenant}/sync/reference/brands/push";

            // The attempt is counted and saved before the request is sent, so AttemptCount rises
            // even when the call throws.
            try
            {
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

                // A 2xx response is still rejected unless the body reports Success with a positive
                // ServerId. Such a row keeps its Pending status and only records LastError, so it
                // is retried on the next run and is not counted.
                if (response.IsSuccessStatusCode)
                {
                    var body = await ApiClient.ReadJsonOrNullAsync<BrandPushResponse>(response, cancellationToken);

                    if (body is null ||
                        !body.Success ||
                        body.ServerId is null ||
                        body.ServerId.Value <= 0)
                    {
                        queueItem.LastError =
                            "Invalid Brand push response.";

                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    // Each Apply method runs in its own transaction and deletes the queue row
                    // inside it, so the row is removed only together with the local changes.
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

                // A 401 or 403 ends the run, since every later row would use the same session. A
                // queued Delete first has its brand's local deleted flag cleared, and the row
                // stays Pending with the message as LastError.
                if (response.StatusCode ==
                        HttpStatusCode.Unauthorized ||
                    response.StatusCode ==
                        HttpStatusCode.Forbidden)
                {
                    string authMessage =
                        response.StatusCode ==
                            HttpStatusCode.Unauthorized
                            ? "Authentication expired. Please login again."
                            : "You do not have permission to synchronize this Brand.";

                    if (operationType == "Delete")
                    {
                        await RestoreDeletedBrandAsync(
                            db,
                            localPayload.LocalKey);
                    }

                    queueItem.LastError = authMessage;
                    await db.UpdateAsync(queueItem);

                    return BrandPushResult.Fail(
                        authMessage,
                        pushedCount,
                        needsReviewCount);
                }

                // Read only after the success and auth branches have been ruled out. It is null
                // when the body is not a readable SyncErrorResponse.
                var error =
                    await ReadErrorAsync(
                        response,
                        cancellationToken);

                // A conflict is never retried automatically. The local version is aligned with the
                // server when possible, a pending delete is undone locally, and the row waits in
                // NeedsReview.
                if (response.StatusCode ==
                    HttpStatusCode.Conflict)
                {
                    // The lifted comparison is false when error or ServerVersion is null, so
                    // error.ServerVersion.Value is only read when it holds a positive number.
                    if (error?.ServerVersion > 0)
                    {
                        await RebaseLocalVersionAsync(
                            db,
                            localPayload.LocalKey,
                            error.ServerVersion.Value);
                    }

                    if (operationType == "Delete")
                    {
                        await RestoreDeletedBrandAsync(
                            db,
                            localPayload.LocalKey);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message ??
                        "Brand was changed on server.");

                    needsReviewCount++;
                    continue;
                }

                // 400 and 404 are treated as final for this row, unlike other failure codes, which
                // leave the row Pending. The fallback message includes the numeric code, for
                // example "Brand rejected (404).".
                if (response.StatusCode ==
                        HttpStatusCode.BadRequest ||
                    response.StatusCode ==
                        HttpStatusCode.NotFound)
                {
                    if (operationType == "Delete")
                    {
                        await RestoreDeletedBrandAsync(
                            db,
                            localPayload.LocalKey);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        error?.Message ??
                        $"Brand rejected ({(int)response.StatusCode}).");

                    needsReviewCount++;
                    continue;
                }

                // Any other non-success code, such as 500, keeps the row Pending with its error.
                // The loop then moves to the next row instead of ending the run.
                queueItem.LastError =
                    error?.Message ??
                    $"Server error ({(int)response.StatusCode}).";

                await db.UpdateAsync(queueItem);

                continue;
            }
            catch (HttpRequestException)
            {
                // A network failure ends the run after the error is saved on the current row. Rows
                // after it are not attempted in this run.
                queueItem.LastError =
                    "Unable to connect to server.";

                await db.UpdateAsync(queueItem);

                return BrandPushResult.Fail(
                    "Unable to connect to server.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (TaskCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                // Reached only when the TaskCanceledException did not come from the caller's
                // token, and this case is reported as a timeout. A cancel by the caller propagates
                // out.
                queueItem.LastError =
                    "Brand synchronization timed out.";

                await db.UpdateAsync(queueItem);

                return BrandPushResult.Fail(
                    "Brand synchronization timed out.",
                    pushedCount,
                    needsReviewCount);
            }
        }

        // Ok is returned even when some rows went to NeedsReview or stayed Pending with an error.
        return BrandPushResult.Ok(
            pushedCount,
            needsReviewCount);
    }

    /// <summary>
    /// Moves a newly created brand from its local key to the acknowledged server id in one
    /// transaction. If no row exists under serverId, the row under the old key is deleted and
    /// reinserted with ServerId set to serverId. If one does exist, that row is kept, and the old
    /// row is dropped. For example, LocalKey 900 acknowledged as 17 removes row 900, inserts it as
    /// 17 unless 17 already exists, and switches products and queued Product payloads with BrandId
    /// 900 to 17.
    /// </summary>
    private static async Task ApplyCreateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        BrandPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            int oldKey = payload.LocalKey;

            var oldRow =
                connection.Find<LocalBrand>(oldKey);

            var existing =
                connection.Find<LocalBrand>(serverId);

            if (oldRow is not null)
            {
                connection.Delete<LocalBrand>(oldKey);

                oldRow.ServerId = serverId;
                oldRow.LastChangedTicks = changedTicks;
                oldRow.IsDeletedLocally = false;

                if (existing is null)
                {
                    connection.Insert(oldRow);
                }
                else
                {
                    // Math.Max keeps a newer version the existing row may already hold. For
                    // example, existing 500 with an acknowledgement of 300 stays 500.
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
                // No row under the old key, for example because it was already remapped. The
                // existing server-id row is still refreshed.
                existing.LastChangedTicks =
                    Math.Max(
                        existing.LastChangedTicks,
                        changedTicks);

                existing.IsDeletedLocally = false;

                connection.Update(existing);
            }

            // Products are remapped even when no brand row was found, so their references follow
            // the server id either way.
            var products =
                connection.Table<LocalProduct>()
                    .Where(x => x.BrandId == oldKey)
                    .ToList();

            foreach (var product in products)
            {
                product.BrandId = serverId;
                connection.Update(product);
            }

            // Both Pending and NeedsReview Product items are rewritten, so a later retry sends the
            // server id instead of the old local key.
            var dependentItems =
                connection.Table<SyncQueueItem>()
                    .Where(x =>
                        x.Module == "Product" &&
                        (x.Status == "Pending" ||
                         x.Status == "NeedsReview"))
                    .ToList();

            foreach (var item in dependentItems)
            {
                // A payload that fails to parse is skipped rather than thrown, which would roll
                // back the brand remap along with it.
                try
                {
                    var productPayload =
                        JsonSerializer
                            .Deserialize<ProductPendingPayload>(
                                item.PayloadJson);

                    if (productPayload is null ||
                        productPayload.BrandId != oldKey)
                    {
                        continue;
                    }

                    productPayload.BrandId = serverId;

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

            // Deleting the queue row inside the transaction ties it to the remap. If anything
            // above throws, the row remains in the table and the exception leaves
            // PushPendingAsync.
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Looks up by LocalKey first and falls back to serverId, because Brand queue payloads are not
    /// rewritten when their Create is acknowledged. A missing row is not an error, and the queue
    /// row is deleted either way.
    /// </summary>
    private static async Task ApplyUpdateAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        BrandPendingPayload payload,
        int serverId,
        long changedTicks)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var row =
                connection.Find<LocalBrand>(payload.LocalKey);

            if (row is null &&
                payload.LocalKey != serverId)
            {
                row =
                    connection.Find<LocalBrand>(serverId);
            }

            if (row is not null)
            {
                // Overwritten with the acknowledged ticks, unlike the Create path, which keeps the
                // larger value.
                row.LastChangedTicks = changedTicks;
                row.IsDeletedLocally = false;

                connection.Update(row);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// The local row is removed only once the server confirms. Until then a local delete exists
    /// only as IsDeletedLocally, which the failure branches clear again.
    /// </summary>
    private static async Task ApplyDeleteAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        BrandPendingPayload payload)
    {
        await db.RunInTransactionAsync(connection =>
        {
            var row =
                connection.Find<LocalBrand>(payload.LocalKey);

            if (row is not null)
            {
                connection.Delete(row);
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Clears IsDeletedLocally on the brand whose ServerId equals the given key. Does nothing when
    /// no row matches or the flag is already clear, so repeated calls change nothing further.
    /// </summary>
    private static async Task RestoreDeletedBrandAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey)
    {
        var row =
            await db.Table<LocalBrand>()
                .Where(x => x.ServerId == localKey)
                .FirstOrDefaultAsync();

        if (row is null || !row.IsDeletedLocally)
        {
            return;
        }

        row.IsDeletedLocally = false;

        await db.UpdateAsync(row);
    }

    /// <summary>
    /// Replaces the local LastChangedTicks with the server's reported version, which aligns the
    /// local base version with the server after a conflict. A missing row is ignored.
    /// </summary>
    private static async Task RebaseLocalVersionAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey,
        long serverVersion)
    {
        var row =
            await db.Table<LocalBrand>()
                .Where(x => x.ServerId == localKey)
                .FirstOrDefaultAsync();

        if (row is null)
        {
            return;
        }

        row.LastChangedTicks = serverVersion;

        await db.UpdateAsync(row);
    }

    /// <summary>
    /// Takes an item out of the Pending set. AttemptCount is not changed here, so a payload or
    /// operation-type failure records no attempt.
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
    /// Any failure to parse the error body, including an empty or non-JSON body, yields null, and
    /// callers fall back to their own messages.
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

/// <summary>
/// Counts are carried on failure as well, so a caller can see how far a run got before it stopped.
/// </summary>
public sealed class BrandPushResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int PushedCount { get; init; }

    public int NeedsReviewCount { get; init; }

    public static BrandPushResult Ok(
        int pushed,
        int needsReview)
    {
        return new BrandPushResult
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message = "Pending Brands processed successfully."
        };
    }

    /// <summary>
    /// The zero defaults cover failures before any row is processed, such as a missing session.
    /// </summary>
    public static BrandPushResult Fail(
        string message,
        int pushed = 0,
        int needsReview = 0)
    {
        return new BrandPushResult
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
    }
}
