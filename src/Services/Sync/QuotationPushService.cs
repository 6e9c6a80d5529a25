/*
 * Sends queued local quotation changes to the server, oldest first, and records the outcome of
 * each one in the local SQLite store. A delete goes out as an HTTP DELETE when the quotation has a
 * server id; otherwise it is settled locally. Every other operation is posted along with its
 * queued payload. A confirmed operation removes its queue item in the same transaction that stores
 * the server id or the deleted flag. A rejected or unconfirmed one is marked NeedsReview and the
 * loop moves on, while a 401 or 403 stops the whole batch at once.
 */
using System.Linq.Expressions;
using System.Net;
using System.Net.Http.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class QuotationPushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public QuotationPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Success is false when the session check fails, when a 401 or 403 stops the batch, or when an
    /// exception is caught.
    /// </summary>
    public async Task<QuotationPushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return QuotationPushResult.Fail("Authenticated session is required.");
        }

        try
        {
            var db = await _localDatabase.GetConnectionAsync();

            // Operations are sent in the order they were queued, and items already in NeedsReview
            // are not retried here.
            var pendingItems = await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == "Quotation"
                    && x.Status == "Pending")
                .OrderBy(x => x.CreatedAtUtc)
                .ToListAsync();

            var pushedCount = 0;
            var needsReviewCount = 0;

            foreach (var queueItem in pendingItems)
            {
                QuotationPendingPayload? localPayload;
                // Only JsonException is caught here. A payload of literal JSON null also yields
                // null, and both cases are marked NeedsReview.
                try
                {
                    localPayload = System.Text.Json.JsonSerializer
                        .Deserialize<QuotationPendingPayload>(
                            queueItem.PayloadJson);
                }
                catch (System.Text.Json.JsonException)
                {
                    localPayload = null;
                }

                if (localPayload is null)
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Queued Quotation payload is invalid.");

                    needsReviewCount++;
                    continue;
                }

                // The row is looked up before branching because the delete path needs its server
                // id and the other paths need the row itself.
                var localQuotation = await db.Table<LocalQuotation>()
                    .Where(x => x.LocalId == localPayload.LocalId)
                    .FirstOrDefaultAsync();

                if (queueItem.OperationType == "Delete")
                {
                    // Only a positive ServerId means the server holds this quotation; otherwise
                    // the delete never leaves the device.
                    if (localQuotation?.ServerId is int deleteServerId && deleteServerId > 0)
                    {
                        var endpoint = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/quotations/{deleteServerId}";
                        // The DELETE body carries the queue OperationId, and Payload is left null.
                        var requestPayload = new QuotationPushRequest
                        {
                            OperationId = queueItem.OperationId,
                            OperationType = "Delete",
                            Payload = null
                        };
                        var response = await _apiClient.SendAsync(endpoint, HttpMethod.Delete, requestPayload, _authSession.AccessToken, cancellationToken);
                        if (response.IsSuccessStatusCode)
                        {
                            var deleteResult = await response.Content.ReadFromJsonAsync<QuotationPushResponse>(cancellationToken: cancellationToken);
                            // A 2xx status alone is not enough: the body must report Success, or
                            // else the item goes to review and the local row is left untouched.
                            if (deleteResult?.Success != true)
                            {
                                await MarkNeedsReviewAsync(db, queueItem, "Server did not confirm the remote Quotation delete.");
                                needsReviewCount++;
                                continue;
                            }

                            await FinalizeDeleteAckAsync(db, queueItem, localPayload.LocalId, deleteResult.ChangedTicks);
                            pushedCount++;
                            continue;
                        }

                        // On a 401 or 403 the row is marked not deleted again and the batch ends.
                        // The queue item stays Pending for a later run, and the counts gathered so
                        // far are not returned.
                        if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                        {
                            await RestoreDeleteVisibilityAsync(db, localPayload.LocalId);
                            return QuotationPushResult.Fail(await ReadErrorAsync(response, cancellationToken) ?? "Your session is no longer authorized for Quotation deletion.");
                        }

                        await MarkNeedsReviewAsync(db, queueItem, await ReadErrorAsync(response, cancellationToken) ?? "Remote server rejected the Quotation delete operation.");
                        needsReviewCount++;
                        continue;
                    }

                    // With no server id the delete is acknowledged locally. Passing the stored
                    // LastChangedTicks, or 0 when the row is missing, leaves the ticks unchanged.
                    await FinalizeDeleteAckAsync(
                        db,
                        queueItem,
                        localPayload.LocalId,
                        localQuotation?.LastChangedTicks ?? 0);

                    pushedCount++;
                    continue;
                }

                if (localQuotation is null)
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Local Quotation was not found.");

                    needsReviewCount++;
                    continue;
                }

                // A non-delete operation that reaches a row already flagged as deleted goes to
                // review instead of being posted.
                if (localQuotation.IsDeletedLocally)
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Deleted local Quotation cannot be updated.");

                    needsReviewCount++;
                    continue;
                }

                var url =
                    $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/quotations";

                var request = new QuotationPushRequest
                {
                    OperationId = queueItem.OperationId,
                    OperationType = queueItem.OperationType,
                    Payload = localPayload
                };

                // Every non-delete operation is posted to the same endpoint with its OperationType
                // and full payload.
                var apiResponse = await _apiClient.PostAsync(url, request, _authSession.AccessToken, cancellationToken);

                if (!apiResponse.IsSuccessStatusCode)
                {
                    // An auth failure returns at once with the counts so far and leaves this item
                    // Pending, so the next run retries it; later items are not attempted.
                    if (apiResponse.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                    {
                        return QuotationPushResult.Fail(
                            await ReadErrorAsync(apiResponse, cancellationToken) ?? "Your session is no longer authorized for Quotation synchronization.",
                            pushedCount,
                            needsReviewCount);
                    }

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        await ReadErrorAsync(apiResponse, cancellationToken) ?? "Remote server rejected the Quotation operation.");

                    needsReviewCount++;
                    continue;
                }

                var result =
                    await apiResponse.Content
                        .ReadFromJsonAsync<QuotationPushResponse>(
                            cancellationToken: cancellationToken);

                // The response must report both Success and a ServerId, so a successful reply with
                // a null ServerId still counts as unconfirmed.
                if (result is not { Success: true, ServerId: not null })
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Server response did not confirm Quotation synchronization.");

                    needsReviewCount++;
                    continue;
                }

                // Storing the server id and removing the queue item in one transaction keeps a
                // crash from leaving a synced row with its operation still Pending, which the next
                // run would post again.
                await db.RunInTransactionAsync(connection =>
                {
                    localQuotation.ServerId =
                        result.ServerId.Value;

                    // Unlike the delete path, the ticks are overwritten here even when the server
                    // returns 0.
                    localQuotation.LastChangedTicks =
                        result.ChangedTicks;

                    connection.Update(localQuotation);
                    connection.Delete(queueItem);
                });

                pushedCount++;
            }

            return QuotationPushResult.Ok(
                pushedCount,
                needsReviewCount);
        }
        catch (HttpRequestException)
        {
            return QuotationPushResult.Fail("Unable to connect to server.");
        }
        catch (TaskCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException while the caller's token is not cancelled is reported as a
            // timeout, and a cancel the caller asked for falls to the next clause.
            return QuotationPushResult.Fail(
                "Quotation synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            return QuotationPushResult.Fail(
                "Quotation synchronization was cancelled.");
        }
        catch
        {
            // Any other exception ends the batch. Items already handled keep their saved state,
            // but the counts are not returned.
            return QuotationPushResult.Fail(
                "Quotation synchronization failed.");
        }
    }

    /// <summary>
    /// Marked items drop out of the Pending query, so this service will not send them again until
    /// their Status is set back to Pending.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(
        SQLiteAsyncConnection db,
        SyncQueueItem item,
        string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        item.LastAttemptAtUtc = DateTime.UtcNow;
        await db.UpdateAsync(item);
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Any failure to read or parse the body, cancellation included, yields null, so callers
        // fall back to their fixed messages.
        try { return (await response.Content.ReadFromJsonAsync<QuotationSyncErrorResponse>(cancellationToken: cancellationToken))?.Message; } catch { return null; }
    }

    /// <summary>
    /// Re-reads the row and keeps it with IsDeletedLocally set instead of removing it, and deletes
    /// the queue item in the same transaction. The ticks change only when changedTicks is positive.
    /// If the row is missing, the queue item is still cleared.
    /// </summary>
    private static async Task FinalizeDeleteAckAsync(SQLiteAsyncConnection db, SyncQueueItem queueItem, string localId, long changedTicks)
    {
        var quotation = await db.Table<LocalQuotation>().Where(x => x.LocalId == localId).FirstOrDefaultAsync();
        await db.RunInTransactionAsync(connection =>
        {
            if (quotation is not null) { quotation.IsDeletedLocally = true; if (changedTicks > 0) quotation.LastChangedTicks = changedTicks; connection.Update(quotation); }
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Clears IsDeletedLocally so that a quotation whose remote delete was refused counts as not
    /// deleted again; a missing row is ignored.
    /// </summary>
    private static async Task RestoreDeleteVisibilityAsync(SQLiteAsyncConnection db, string localId)
    {
        var quotation = await db.Table<LocalQuotation>().Where(x => x.LocalId == localId).FirstOrDefaultAsync();
        if (quotation is null) return;
        quotation.IsDeletedLocally = false;
        await db.UpdateAsync(quotation);
    }
}

/// <summary>
/// Body sent for both POST and DELETE; Payload is null for deletes.
/// </summary>
public sealed class QuotationPushRequest
{
    public string OperationId { get; set; } = string.Empty;
    public string OperationType { get; set; } = string.Empty;
    public QuotationPendingPayload? Payload { get; set; }
}

/// <summary>
/// Success gates every acknowledgment. ServerId is required for non-delete operations, and
/// ChangedTicks is stored on the local row.
/// </summary>
public sealed class QuotationPushResponse
{
    public bool Success { get; set; }
    public bool Duplicate { get; set; }
    public int? ServerId { get; set; }
    public long ChangedTicks { get; set; }
}

/// <summary>
/// Shape read from error bodies by ReadErrorAsync.
/// </summary>
public sealed class QuotationSyncErrorResponse { public string? Message { get; set; } }

public sealed class QuotationPushResult
{
    public bool Success { get; init; }
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }
    public string Message { get; init; } = string.Empty;

    public static QuotationPushResult Ok(
        int pushed,
        int needsReview) => new()
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message = "Pending Quotations processed successfully."
        };

    /// <summary>
    /// The counts default to 0; only the auth failure on a posted operation passes the totals
    /// reached so far.
    /// </summary>
    public static QuotationPushResult Fail(
        string message,
        int pushed = 0,
        int needsReview = 0) => new()
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
}
