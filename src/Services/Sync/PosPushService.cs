/*
 * Sends queued offline POS sale operations to the server one at a time, oldest first, and
 * reconciles local data with each reply. PushPendingAsync loads Pending and Failed "Create" and
 * "Delete" items of the "POS" module and posts each as a PosPushRequest. On success it copies
 * server values onto the matching LocalSale, marks the sale's stock and customer effects
 * acknowledged and deletes the queue item, all in one transaction. Items with unreadable payloads
 * or rejected pushes are set to NeedsReview and skipped, while a retryable status, a network error
 * or a cancellation stops the whole run and leaves the item queued. The returned PosPushResult
 * carries the counts reached so far.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Pos;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class PosPushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public PosPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    public async Task<PosPushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return PosPushResult.Fail(
                "Authenticated session required.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Only Pending and Failed items are picked up, so items moved to NeedsReview stay out of
        // later runs until their status changes. Ordering by CreatedAtUtc, with Id breaking ties,
        // sends operations in the order they were queued.
        var queueItems = await db.QueryAsync<SyncQueueItem>(
            @"SELECT 
          q.Id, 
          q.OperationId,
          q.OperationType, 
          q.Module, 
          q.LocalEntityId, 
          q.PayloadJson, 
          q.Status, 
          q.AttemptCount, 
          q.LastError, 
          q.CreatedAtUtc, 
          q.LastAttemptAtUtc, 
          q.SentAtUtc, 
          q.ResolutionType, 
          q.DecisionPayloadJson
          FROM SyncQueueItems q
          WHERE q.Status IN ('Pending', 'Failed') 
            AND q.Module = 'POS' 
            AND q.OperationType IN ('Create', 'Delete')
          ORDER BY q.CreatedAtUtc ASC, q.Id ASC");
        // Both counters go into every result, including the early Fail returns, so callers see
        // partial progress.
        var pushedCount = 0;
        var needsReviewCount = 0;

        foreach (var queueItem in queueItems)
        {
            // Sits outside the try blocks, so a cancelled token surfaces as an exception from this
            // method instead of a Fail result.
            cancellationToken.ThrowIfCancellationRequested();

            PosPendingPayload? localPayload;

            // A payload that throws or deserializes to null cannot be sent, so it is moved to
            // NeedsReview and the loop goes on with the next item.
            try
            {
                localPayload = JsonSerializer.Deserialize<PosPendingPayload>(queueItem.PayloadJson);

                if (localPayload is null)
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Invalid POS Sale data.");

                    needsReviewCount++;
                    continue;
                }
            }
            catch (Exception exception)
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    exception.Message);

                needsReviewCount++;
                continue;
            }

            var request = new PosPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = queueItem.OperationType,
                Payload = localPayload
            };

            try
            {
                var endpoint =
                    $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/push/pos-sale";

                using var response = await _apiClient.PostJsonAsync(
                    endpoint,
                    request,
                    cancellationToken);

                // 408, 500, 502, 503 and 504, plus 429 checked by its number below, are treated as
                // temporary.
                var validRetryableCodes = new[]
                {
                    System.Net.HttpStatusCode.RequestTimeout,
                    System.Net.HttpStatusCode.InternalServerError,
                    System.Net.HttpStatusCode.BadGateway,
                    System.Net.HttpStatusCode.ServiceUnavailable,
                    System.Net.HttpStatusCode.GatewayTimeout
                };

                // A temporary failure raises AttemptCount and records the error but keeps the
                // status, then returns at once; later items are not tried, so none of them can
                // overtake this one.
                if ((int)response.StatusCode == 429 ||
                    validRetryableCodes.Contains(response.StatusCode))
                {
                    queueItem.AttemptCount++;
                    queueItem.LastError = $"Server returned {(int)response.StatusCode}. Push will retry.";
                    queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                    await db.UpdateAsync(queueItem);

                    return PosPushResult.Fail(
                        $"Server temporarily unavailable ({(int)response.StatusCode}).",
                        pushedCount,
                        needsReviewCount);
                }

                // Any other non-success status rejects only this item: it goes to NeedsReview with
                // the server's message, or with the status code when no message can be read, and
                // the run continues.
                if (!response.IsSuccessStatusCode)
                {
                    var serverMessage =
                        await ReadErrorAsync(
                            response,
                            cancellationToken);

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        serverMessage ??
                        $"Push failed ({(int)response.StatusCode}).");

                    needsReviewCount++;
                    continue;
                }

                var result =
                    await response.Content.ReadFromJsonAsync<PosPushResponse>(
                        cancellationToken);

                // A reply flagged Duplicate or missing a ServerId is not applied, so the item goes
                // to review instead of being deleted.
                if (result is null ||
                    result.Duplicate ||
                    result.ServerId is null)
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Invalid response from server. Review required.");

                    needsReviewCount++;
                    continue;
                }

                // Read outside the transaction; when no LocalSale has the payload's LocalId, the
                // effects are still acknowledged and the queue item is still deleted.
                var localSale =
                    await db.Table<LocalSale>()
                        .Where(x => x.LocalId == localPayload.LocalId)
                        .FirstOrDefaultAsync();

                // The sale update, the acknowledgements and the queue deletion commit together; if
                // any step throws, sqlite-net rolls the transaction back and the generic catch
                // below moves the item to NeedsReview.
                await db.RunInTransactionAsync(connection =>
                {
                    if (localSale is not null)
                    {
                        // ServerId is non-null here because of the check above. ChangedTicks is
                        // always copied, but the money and status fields only when the server sent
                        // them, so a null or blank value keeps the local one.
                        localSale.ServerId = result.ServerId.Value;
                        localSale.LastChangedTicks = result.ChangedTicks;

                        if (result.TotalCost is not null)
                            localSale.TotalCost = result.TotalCost.Value;

                        if (result.PaidAmount is not null)
                            localSale.PaidAmount = result.PaidAmount.Value;

                        if (result.Balance is not null)
                            localSale.Balance = result.Balance.Value;

                        if (!string.IsNullOrWhiteSpace(result.PaymentStatus))
                            localSale.PaymentStatus = result.PaymentStatus;

                        if (!string.IsNullOrWhiteSpace(result.PaymentType))
                            localSale.PaymentType = result.PaymentType;

                        if (!string.IsNullOrWhiteSpace(result.Status))
                            localSale.Status = result.Status;

                        connection.Update(localSale);
                    }

                    MarkStockEffectsAcknowledged(
                        connection,
                        localPayload.LocalId);

                    MarkCustomerEffectAcknowledged(
                        connection,
                        localPayload.LocalId);

                    // Because the deletion is inside the same transaction, a failure before commit
                    // leaves the item queued, and it is sent again on the next run.
                    connection.Delete(queueItem);
                });

                pushedCount++;
            }
            catch (HttpRequestException)
            {
                // A network failure counts as an attempt and stops the run, keeping the item's
                // status so the next run retries it first.
                queueItem.AttemptCount++;
                queueItem.LastError = "Network unavailable. Push will retry.";
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                await db.UpdateAsync(queueItem);

                return PosPushResult.Fail(
                    "Unable to connect to server.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (OperationCanceledException)
            {
                // Timeouts and cancellations during the request or while reading the reply are
                // handled alike: each counts as an attempt, keeps the item queued and stops the
                // run.
                queueItem.AttemptCount++;
                queueItem.LastError = "POS push timed out. Will retry.";
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                await db.UpdateAsync(queueItem);

                return PosPushResult.Fail(
                    "POS push timed out.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (Exception exception)
            {
                // Any other exception, such as an unreadable success body or a failed transaction,
                // sends the item to review, and the loop goes on.
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    exception.Message);

                needsReviewCount++;
            }
        }

        return PosPushResult.Ok(
            pushedCount,
            needsReviewCount);
    }

    /// <summary>
    /// Marks every stock effect row recorded for the sale as acknowledged; it runs on the
    /// transaction's connection, so it commits or rolls back with the queue deletion.
    /// </summary>
    private static void MarkStockEffectsAcknowledged(
        SQLite.SQLiteConnection connection,
        string saleLocalId)
    {
        var stockEffects = connection.Table<LocalSaleStockEffect>()
            .Where(x => x.SaleLocalId == saleLocalId)
            .ToList();

        foreach (var stockEffect in stockEffects)
        {
            stockEffect.IsAcknowledged = true;
            stockEffect.UpdatedAtUtc = DateTime.UtcNow;
            connection.Update(stockEffect);
        }
    }

    private static void MarkCustomerEffectAcknowledged(
        SQLite.SQLiteConnection connection,
        string saleLocalId)
    {
        // Only the first matching customer effect row is updated, and a sale without one is left
        // unchanged.
        var customerEffect =
            connection.Table<LocalSaleCustomerEffect>()
                .FirstOrDefault(x => x.SaleLocalId == saleLocalId);

        if (customerEffect is null)
            return;

        customerEffect.IsAcknowledged = true;
        customerEffect.UpdatedAtUtc = DateTime.UtcNow;
        connection.Update(customerEffect);
    }

    /// <summary>
    /// Changes the passed item in memory and saves it; the NeedsReview status keeps it out of the
    /// push query on later runs.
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
    /// Returns the Message field of a JSON error body, or null when the body is empty, not JSON or
    /// has no message, so the caller falls back to the status code.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var error =
                await response.Content.ReadFromJsonAsync<PosErrorResponse>(
                    cancellationToken);

            return error?.Message;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Body posted for one queue item: its operation id and type plus the stored sale payload.
    /// </summary>
    private sealed class PosPushRequest
    {
        public string OperationId { get; set; } = string.Empty;
        public string OperationType { get; set; } = string.Empty;
        public PosPendingPayload Payload { get; set; } = new();
    }

    /// <summary>
    /// Reply to an accepted push; its nullable fields are copied onto the local sale only when
    /// present.
    /// </summary>
    private sealed class PosPushResponse
    {
        public bool Success { get; set; }
        public bool Duplicate { get; set; }
        public int? ServerId { get; set; }
        public long ChangedTicks { get; set; }
        public decimal? TotalCost { get; set; }
        public decimal? PaidAmount { get; set; }
        public decimal? Balance { get; set; }
        public string? PaymentStatus { get; set; }
        public string? PaymentType { get; set; }
        public string? Status { get; set; }
    }

    private sealed class PosErrorResponse
    {
        public string? Message { get; set; }
    }
}

/// <summary>
/// Outcome of a push run; on failure it carries the counts reached before the run stopped.
/// </summary>
public sealed class PosPushResult
{
    public bool Success { get; init; }

    public string Message { get; init; } = string.Empty;

    public int PushedCount { get; init; }

    public int NeedsReviewCount { get; init; }

    public static PosPushResult Ok(
        int pushed,
        int needsReview)
    {
        return new()
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message = "Pending POS Sales processed successfully."
        };
    }

    /// <summary>
    /// The counts default to zero for failures that happen before any item is processed.
    /// </summary>
    public static PosPushResult Fail(
        string message,
        int pushed = 0,
        int needsReview = 0)
    {
        return new()
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
    }
}
