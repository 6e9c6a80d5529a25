/*
 * Uploads queued sale operations to the server one at a time, oldest first, and writes each server
 * answer back into the local SQLite store. PushPendingAsync reads Sale queue items that are
 * Pending or Failed, deserializes each payload and posts it with the item's operation id and type.
 * The server's answer decides the outcome: a success copies the server totals onto the matching
 * LocalSale, a Conflict marks that sale as deleted locally, and anything else parks the item as
 * NeedsReview with a message. On success or conflict, the sale's stock and customer effect rows
 * are marked acknowledged and the queue item is deleted, all in one transaction;
 * SaleReferenceSyncService later folds those acknowledged customer effects into balances. An
 * authentication failure or caller cancellation ends the whole run, while other failures affect
 * only the current item.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class SalePushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public SalePushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns how many items were uploaded and how many were parked; items already in NeedsReview
    /// are not retried, because the query selects only Pending and Failed.
    /// </summary>
    public async Task<SalePushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        // The counters are also passed to Fail, so a run that stops early still reports what it
        // finished.
        int pushedCount = 0;
        int needsReviewCount = 0;

        SQLiteAsyncConnection db =
            await _localDatabase.GetConnectionAsync();

        // Ordering by CreatedAtUtc sends the operations in the order they were queued.
        List<SyncQueueItem> queueItems =
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == "Sale" &&
                    (x.Status == "Pending" || x.Status == "Failed"))
                .OrderBy(x => x.CreatedAtUtc)
                .ToListAsync();

        foreach (SyncQueueItem queueItem in queueItems)
        {
            SalePendingPayload? localPayload;

            // The catch below handles any exception thrown while reading the JSON and records a
            // different message from the empty case, so a reviewer can tell malformed text from a
            // sale with no lines.
            try
            {
                localPayload =
                    JsonSerializer.Deserialize<SalePendingPayload>(
                        queueItem.PayloadJson);

                // A payload with no lines (other than a Delete, which carries none) is treated the
                // same as one that failed to parse. Either way the item is parked for review and
                // the loop moves on to the next item.
                if (localPayload is null || (localPayload.Details.Count == 0 && queueItem.OperationType != "Delete"))
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Sale payload is empty or corrupt.");

                    needsReviewCount++;
                    continue;
                }
            }
            catch
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Sale payload could not be read.");

                needsReviewCount++;
                continue;
            }

            // The item's own OperationId and OperationType go with the payload, so each retry of
            // this item reaches the server with the same id.
            SalePushRequest request =
                new()
                {
                    OperationId = queueItem.OperationId,
                    OperationType = queueItem.OperationType,
                    Payload = localPayload
                };

            // The endpoint is rebuilt for each item from the current tenant slug, which is escaped
            // so its characters cannot alter the path.
            string endpoint =
                $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug!)}/sync/sale/push";

            try
            {
                using HttpResponseMessage response =
                    await _apiClient.PostJsonAsync(
                        endpoint,
                        request,
                        cancellationToken);

                // A 401 or 403 clears the session and returns at once; this item and the ones
                // after it keep their Pending or Failed status and are picked up again on the next
                // run.
                if (response.StatusCode == HttpStatusCode.Unauthorized ||
                    response.StatusCode == HttpStatusCode.Forbidden)
                {
                    await _authSession.ClearAsync();

                    return SalePushResult.Fail(
                        "Authentication has expired. Please sign in again.",
                        pushedCount,
                        needsReviewCount);
                }

                // Conflict is checked before the body is read, so this branch needs no parseable
                // response. The item is removed but counted neither as pushed nor as needing
                // review.
                if (response.StatusCode == HttpStatusCode.Conflict)
                {
                    // The sale is looked up outside the transaction; the null check inside still
                    // lets the effects be acknowledged and the item deleted when no local row
                    // exists.
                    LocalSale? localSale =
                        await db.Table<LocalSale>()
                            .FirstOrDefaultAsync(x =>
                                x.LocalId == localPayload.LocalId);

                    await db.RunInTransactionAsync(connection =>
                    {
                        if (localSale is not null)
                        {
                            localSale.IsDeletedLocally = true;
                            connection.Update(localSale);
                        }

                        MarkSaleStockEffectsAcknowledged(
                            connection,
                            localPayload.LocalId);

                        MarkSaleCustomerEffectAcknowledged(
                            connection,
                            localPayload.LocalId);

                        connection.Delete(queueItem);
                    });

                    continue;
                }

                // A body that cannot be parsed as this shape throws, and the general catch below
                // records that exception's message on the item.
                SalePushResponse? result =
                    await response.Content
                        .ReadFromJsonAsync<SalePushResponse>(
                            cancellationToken);

                // Any one of these conditions parks the item; for example, a 200 reply with
                // Success true but no ServerId is still sent to review.
                if (!response.IsSuccessStatusCode ||
                    result is null ||
                    !result.Success ||
                    !result.ServerId.HasValue)
                {
                    // The server's own Message is preferred; without one, a 422 reply is recorded
                    // as "Sale Server rejected upload: 422".
                    string? serverMessage =
                        await ReadErrorAsync(
                            response,
                            cancellationToken);

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        serverMessage
                        ?? $"Sale Server rejected upload: {(int)response.StatusCode}");

                    needsReviewCount++;
                    continue;
                }

                LocalSale? savedSale =
                    await db.Table<LocalSale>()
                        .FirstOrDefaultAsync(x =>
                            x.LocalId == localPayload.LocalId);

                // ServerId and LastChangedTicks are always overwritten, while totals and texts are
                // copied only when the server sent them, so a null or blank field keeps the local
                // value.
                await db.RunInTransactionAsync(connection =>
                {
                    savedSale.ServerId =
                        result.ServerId.Value;

                    savedSale.LastChangedTicks =
                        result.ChangedTicks;

                    if (result.TotalCost.HasValue)
                    {
                        savedSale.TotalCost =
                            result.TotalCost.Value;
                    }

                    if (result.PaidAmount.HasValue)
                    {
                        savedSale.PaidAmount =
                            result.PaidAmount.Value;
                    }

                    if (result.Balance.HasValue)
                    {
                        savedSale.Balance =
                            result.Balance.Value;
                    }

                    if (!string.IsNullOrWhiteSpace(
                        result.PaymentStatus))
                    {
                        savedSale.PaymentStatus =
                            result.PaymentStatus;
                    }

                    if (!string.IsNullOrWhiteSpace(
                        result.PaymentType))
                    {
                        savedSale.PaymentType =
                            result.PaymentType;
                    }

                    if (!string.IsNullOrWhiteSpace(
                        result.Status))
                    {
                        savedSale.Status =
                            result.Status;
                    }

                    connection.Update(savedSale);

                    // The effects are marked acknowledged, not deleted, so they stay in the local
                    // pending balances until the reference pull gets a server balance that
                    // includes them.
                    MarkSaleStockEffectsAcknowledged(
                        connection,
                        localPayload.LocalId);

                    MarkSaleCustomerEffectAcknowledged(
                        connection,
                        localPayload.LocalId);

                    // Deleting the queue item in the same transaction means a failure midway
                    // leaves both the sale and the item unchanged, ready for the next run.
                    connection.Delete(queueItem);
                });

                // Counted only after the transaction has committed.
                pushedCount++;
            }
            catch (TaskCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException while the caller's token is not cancelled is how
                // HttpClient reports a timeout, so the item is parked and the loop goes on.
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "The Sales upload timed out.");

                needsReviewCount++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the caller returns the partial counts and leaves this item with
                // its current status.
                return SalePushResult.Fail(
                    "The Sales upload was cancelled.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (HttpRequestException)
            {
                // Each later item that also fails to connect is parked in the same way, since the
                // loop keeps going.
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Unable to connect to the business.");

                needsReviewCount++;
            }
            catch (Exception ex)
            {
                // This also catches exceptions from the database transactions above, and stores
                // the raw exception message as the item's error.
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    ex.Message);

                needsReviewCount++;
            }
        }

        // Success here means only that the run finished; it holds even when every item ended in
        // review.
        return SalePushResult.Ok(
            pushedCount,
            needsReviewCount);
    }

    /// <summary>
    /// Runs on the synchronous connection inside the caller's transaction and acknowledges every
    /// stock effect row for the sale, stamping each with the current UTC time.
    /// </summary>
    private static void MarkSaleStockEffectsAcknowledged(
        SQLiteConnection connection,
        string saleLocalId)
    {
        List<LocalSaleStockEffect> effects =
            connection.Table<LocalSaleStockEffect>()
                .Where(x =>
                    x.SaleLocalId == saleLocalId)
                .ToList();

        foreach (LocalSaleStockEffect effect in effects)
        {
            effect.IsAcknowledged = true;
            effect.UpdatedAtUtc = DateTime.UtcNow;
            connection.Update(effect);
        }
    }

    /// <summary>
    /// Only the first customer effect row matching the sale is acknowledged; when there is none,
    /// nothing is written.
    /// </summary>
    private static void MarkSaleCustomerEffectAcknowledged(
        SQLiteConnection connection,
        string saleLocalId)
    {
        LocalSaleCustomerEffect? effect =
            connection.Table<LocalSaleCustomerEffect>()
                .FirstOrDefault(x =>
                    x.SaleLocalId == saleLocalId);

        if (effect is null)
        {
            return;
        }

        effect.IsAcknowledged = true;
        effect.UpdatedAtUtc = DateTime.UtcNow;
        connection.Update(effect);
    }

    /// <summary>
    /// Moving the item out of Pending or Failed keeps the next run's query from selecting it again.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(
        SQLiteAsyncConnection db,
        SyncQueueItem item,
        string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        item.LastAttemptAtUtc =
            DateTime.UtcNow;

        await db.UpdateAsync(item);
    }

    /// <summary>
    /// Returns null on any read or parse failure, so the caller falls back to the status-code
    /// message.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            SalePushErrorResponse? data =
                await response.Content
                    .ReadFromJsonAsync<SalePushErrorResponse>(
                        cancellationToken);

            return data?.Message;
        }
        catch
        {
            return null;
        }
    }

    private sealed class SalePushRequest
    {
        public string OperationId { get; set; } =
            string.Empty;

        public string OperationType { get; set; } =
            string.Empty;

        public SalePendingPayload Payload { get; set; } =
            new();
    }

    private sealed class SalePushResponse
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

    private sealed class SalePushErrorResponse
    {
        public string? Message { get; set; }
    }
}

/// <summary>
/// Success is false only when the result is built by Fail, which happens on authentication failure
/// or caller cancellation.
/// </summary>
public sealed class SalePushResult
{
    public bool Success { get; init; }

    public string Message { get; init; } =
        string.Empty;

    public int PushedCount { get; init; }

    public int NeedsReviewCount { get; init; }

    public static SalePushResult Ok(
        int pushed,
        int needsReview) =>
        new()
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message =
                "Pending Sales processed successfully."
        };

    /// <summary>
    /// The counts default to zero when the caller has none to report.
    /// </summary>
    public static SalePushResult Fail(
        string message,
        int pushed = 0,
        int needsReview = 0) =>
        new()
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount =
                needsReview
        };
}
