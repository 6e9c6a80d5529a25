/*
 * Uploads queued sale-return operations, oldest first, after resolving each return's source sale
 * to its server id. PushPendingAsync selects SaleReturn items that are Pending, Failed or
 * WaitingDependency and checks the payload, the local return header and the local source sale.
 * While the source sale has no server id but is still queued, the item is deferred. Items that
 * pass are posted. A success copies the server figures onto LocalSaleReturn, sets the sale's
 * IsReturn flag, acknowledges the return's stock and customer effects and deletes the queue item
 * in one transaction. A Conflict marks the return deleted locally and clears IsReturn instead.
 * Authentication failure and caller cancellation end the run; other failures park only the current
 * item as NeedsReview.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.SaleReturn;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class SaleReturnPushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public SaleReturnPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns counts of items uploaded and items parked; items deferred as WaitingDependency are
    /// counted in neither.
    /// </summary>
    public async Task<SaleReturnPushResult> PushPendingAsync(
        CancellationToken cancellationToken = default)
    {
        int pushedCount = 0;
        int needsReviewCount = 0;

        SQLiteAsyncConnection db =
            await _localDatabase.GetConnectionAsync();

        // WaitingDependency is included so deferred returns are tried again on every run until
        // their source sale has a server id.
        List<SyncQueueItem> queueItems =
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == "SaleReturn" &&
                    (x.Status == "Pending" || x.Status == "Failed" || x.Status == "WaitingDependency"))
                .OrderBy(x => x.CreatedAtUtc)
                .ToListAsync();

        foreach (SyncQueueItem queueItem in queueItems)
        {
            SaleReturnPendingPayload? localPayload;

            // Parse failures and null results both reach the one check below, so they share a
            // single review message.
            try
            {
                localPayload =
                    JsonSerializer.Deserialize<
                        SaleReturnPendingPayload>(
                        queueItem.PayloadJson);
            }
            catch
            {
                localPayload = null;
            }

            // A return payload that is null or has no lines (other than a Delete, which carries
            // none) is flagged for review without calling the server.
            if (localPayload is null ||
                (localPayload.Details.Count == 0 && queueItem.OperationType != "Delete"))
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Pending return payload is empty or corrupt.");
                needsReviewCount++;
                continue;
            }

            // The return header row must exist locally, because the server figures are written
            // back onto it.
            LocalSaleReturn? localReturn =
                await db.Table<LocalSaleReturn>()
                    .FirstOrDefaultAsync(x =>
                        x.LocalId == localPayload.LocalId);

            if (localReturn is null)
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Local Sale Return header not found.");
                needsReviewCount++;
                continue;
            }

            // The source sale supplies the server SaleId the return is sent with.
            LocalSale? sourceSale =
                await db.Table<LocalSale>()
                    .FirstOrDefaultAsync(x =>
                        x.LocalId == localPayload.SaleLocalId);

            if (sourceSale is null)
            {
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Source Sale is no longer available locally.");
                needsReviewCount++;
                continue;
            }

            // A source sale that has no server id yet and is still queued puts the return into
            // WaitingDependency. The query above picks it up again on the next run, once the sale
            // may have been uploaded.
            if (!sourceSale.ServerId.HasValue)
            {
                // Counts queue items in the Sale or POS modules whose PayloadJson text contains
                // the sale's LocalId anywhere. The status is not filtered, so a sale item that was
                // itself parked as NeedsReview still keeps the return waiting.
                bool isPendingUpload = await db.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM SyncQueueItems WHERE Module IN ('Sale', 'POS') AND PayloadJson LIKE ?",
                    "%" + sourceSale.LocalId + "%") > 0;

                // With no server id and no queued upload, the return can never be resolved on its
                // own, so it goes to review.
                if (!isPendingUpload)
                {
                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        "Source Sale is neither confirmed remotely nor queued for upload.");
                    needsReviewCount++;
                    continue;
                }

                // Only the status and error change here; the item is counted neither as pushed nor
                // as needing review.
                queueItem.Status = "WaitingDependency";
                queueItem.LastError =
                    "Source Sale must be uploaded before this return.";
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                await db.UpdateAsync(queueItem);
                continue;
            }

            // The payload gets the server SaleId before it is posted. The change to localReturn is
            // only in memory until one of the transactions below saves it.
            localPayload.SaleId =
                sourceSale.ServerId.Value;

            localReturn.SaleId =
                sourceSale.ServerId.Value;

            // A Create for a return that already has a server id would create it twice, so it is
            // flagged; Update and Delete items are sent. The SaleId set above is still saved in the
            // same transaction that flags the item.
            if (localReturn.ServerId.HasValue && queueItem.OperationType == "Create")
            {
                queueItem.Status = "NeedsReview";
                queueItem.LastError =
                    "Offline Sale Returns do not support update operations.";
                queueItem.LastAttemptAtUtc =
                    DateTime.UtcNow;

                // Saving both rows in one transaction keeps the new SaleId and the review flag
                // together.
                await db.RunInTransactionAsync(connection =>
                {
                    connection.Update(localReturn);
                    connection.Update(queueItem);
                });
                needsReviewCount++;
                continue;
            }

            // The item's OperationId and OperationType go with the payload, so each retry of this
            // item sends the same id.
            SaleReturnPushRequest request =
                new()
                {
                    OperationId = queueItem.OperationId,
                    OperationType = queueItem.OperationType,
                    Payload = localPayload
                };

            // The tenant slug is escaped so its characters cannot alter the path.
            string endpoint =
                $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug!)}/sync/sale-return/push";

            try
            {
                using HttpResponseMessage response =
                    await _apiClient.PostJsonAsync(
                        endpoint,
                        request,
                        cancellationToken);

                // A 401 or 403 clears the session and returns at once; this item and the ones
                // after it keep their status for the next run.
                if (response.StatusCode ==
                    HttpStatusCode.Unauthorized ||
                    response.StatusCode ==
                    HttpStatusCode.Forbidden)
                {
                    await _authSession.ClearAsync();

                    return SaleReturnPushResult.Fail(
                        "Authentication has expired. Please sign in again.",
                        pushedCount,
                        needsReviewCount);
                }

                // The body is read before the Conflict check because the conflict branch uses its
                // ChangedTicks; a conflict reply with an unreadable body therefore ends in the
                // general catch and parks the item.
                SaleReturnPushResponse? result =
                    await response.Content
                        .ReadFromJsonAsync<
                            SaleReturnPushResponse
                        >(cancellationToken);

                if (response.StatusCode ==
                    HttpStatusCode.Conflict)
                {
                    // The return is marked deleted locally with the server's ChangedTicks, its
                    // effects are acknowledged, the source sale's IsReturn is cleared and the item
                    // is deleted, all in one transaction. The item counts neither as pushed nor as
                    // review.
                    await db.RunInTransactionAsync(connection =>
                    {
                        if (localReturn is not null)
                        {
                            localReturn.IsDeletedLocally = true;
                            localReturn.LastChangedTicks =
                                result.ChangedTicks;

                            connection.Update(localReturn);
                        }

                        MarkStockEffectsAcknowledged(
                            connection,
                            localPayload.LocalId);

                        MarkCustomerEffectAcknowledged(
                            connection,
                            localPayload.LocalId);

                        sourceSale.IsReturn = false;

                        connection.Update(sourceSale);
                        connection.Delete(queueItem);
                    });

                    continue;
                }

                // Any one of these parks the item; for example, a 200 reply with Success true but
                // no ServerId still goes to review.
                if (!response.IsSuccessStatusCode ||
                    result is null ||
                    !result.Success ||
                    !result.ServerId.HasValue)
                {
                    // The server's Message is preferred; without one, a 409 would not reach here,
                    // but a 400 is recorded as "Server rejected Sale Return upload: 400".
                    string? serverMessage =
                        await ReadErrorAsync(
                            response,
                            cancellationToken);

                    await MarkNeedsReviewAsync(
                        db,
                        queueItem,
                        serverMessage
                        ?? $"Server rejected Sale Return upload: {(int)response.StatusCode}");

                    needsReviewCount++;
                    continue;
                }

                // ServerId, SaleId and LastChangedTicks are always overwritten, while the money
                // fields and texts are copied only when the server sent them, so null or blank
                // values keep the local ones.
                await db.RunInTransactionAsync(connection =>
                {
                    localReturn.ServerId =
                        result.ServerId.Value;

                    localReturn.SaleId =
                        sourceSale.ServerId.Value;

                    localReturn.LastChangedTicks =
                        result.ChangedTicks;

                    if (result.TotalRefund.HasValue)
                    {
                        localReturn.TotalRefund =
                            result.TotalRefund.Value;
                    }

                    if (result.PaidAmount.HasValue)
                    {
                        localReturn.PaidAmount =
                            result.PaidAmount.Value;
                    }

                    if (result.RefundBalance.HasValue)
                    {
                        localReturn.RefundBalance =
                            result.RefundBalance.Value;
                    }

                    if (result.ReturnTax.HasValue)
                    {
                        localReturn.ReturnTax =
                            result.ReturnTax.Value;
                    }

                    if (result.TotalDiscount.HasValue)
                    {
                        localReturn.TotalDiscount =
                            result.TotalDiscount.Value;
                    }

                    if (result.ShippingCost.HasValue)
                    {
                        localReturn.ShippingCost =
                            result.ShippingCost.Value;
                    }

                    if (!string.IsNullOrWhiteSpace(
                        result.Status))
                    {
                        localReturn.Status =
                            result.Status;
                    }

                    if (!string.IsNullOrWhiteSpace(
                        result.PaymentStatus))
                    {
                        localReturn.PaymentStatus =
                            result.PaymentStatus;
                    }

                    if (!string.IsNullOrWhiteSpace(
                        result.PaymentType))
                    {
                        localReturn.PaymentType =
                            result.PaymentType;
                    }

                    connection.Update(localReturn);

                    // The effects are marked acknowledged, not deleted, so
                    // SaleReferenceSyncService can subtract them from pending balances once the
                    // server balance includes them.
                    MarkStockEffectsAcknowledged(
                        connection,
                        localPayload.LocalId);

                    MarkCustomerEffectAcknowledged(
                        connection,
                        localPayload.LocalId);

                    // The source sale is flagged as returned only after the server has accepted
                    // the return.
                    sourceSale.IsReturn = true;

                    connection.Update(sourceSale);
                    // Deleting the item in the same transaction means a failure midway leaves the
                    // return, the sale and the queue item unchanged.
                    connection.Delete(queueItem);
                });

                // Counted only after the transaction has committed.
                pushedCount++;
            }
            catch (TaskCanceledException)
                when (!cancellationToken.IsCancellationRequested)
            {
                // A TaskCanceledException while the caller's token is not cancelled means an
                // HttpClient timeout, so the item is parked and the loop goes on.
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "The Sale Return upload timed out.");
                needsReviewCount++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation by the caller returns the partial counts and leaves this item's
                // status as it was.
                return SaleReturnPushResult.Fail(
                    "The Sale Return upload was cancelled.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (HttpRequestException)
            {
                // The loop continues, so each later item that also cannot connect is parked the
                // same way.
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Unable to connect to the business.");
                needsReviewCount++;
            }
            catch (Exception ex)
            {
                // This also catches database errors from the transactions above and stores the raw
                // exception message.
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    ex.Message);
                needsReviewCount++;
            }
        }

        // Success means only that the run finished, even if every item was parked or deferred.
        return SaleReturnPushResult.Ok(
            pushedCount,
            needsReviewCount);
    }

    /// <summary>
    /// Runs inside the caller's transaction and acknowledges every stock effect row of the return,
    /// stamping the current UTC time on each.
    /// </summary>
    private static void MarkStockEffectsAcknowledged(
        SQLiteConnection connection,
        string saleReturnLocalId)
    {
        List<LocalSaleReturnStockEffect> effects =
            connection.Table<LocalSaleReturnStockEffect>()
                .Where(x =>
                    x.SaleReturnLocalId == saleReturnLocalId)
                .ToList();

        foreach (LocalSaleReturnStockEffect effect in effects)
        {
            effect.IsAcknowledged = true;
            effect.UpdatedAtUtc = DateTime.UtcNow;
            connection.Update(effect);
        }
    }

    /// <summary>
    /// Only the first customer effect row for the return is acknowledged; when there is none,
    /// nothing is written.
    /// </summary>
    private static void MarkCustomerEffectAcknowledged(
        SQLiteConnection connection,
        string saleReturnLocalId)
    {
        LocalSaleReturnCustomerEffect? effect =
            connection.Table<LocalSaleReturnCustomerEffect>()
                .FirstOrDefault(x =>
                    x.SaleReturnLocalId == saleReturnLocalId);

        if (effect is null)
        {
            return;
        }

        effect.IsAcknowledged = true;
        effect.UpdatedAtUtc = DateTime.UtcNow;
        connection.Update(effect);
    }

    /// <summary>
    /// Moving the item to NeedsReview takes it out of the statuses the next run's query selects.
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
            var data =
                await response.Content
                    .ReadFromJsonAsync<
                        SaleReturnPushErrorResponse>(
                        cancellationToken);

            return data?.Message;
        }
        catch
        {
            return null;
        }
    }

    private sealed class SaleReturnPushRequest
    {
        public string OperationId { get; set; } =
            string.Empty;

        public string OperationType { get; set; } =
            string.Empty;

        public SaleReturnPendingPayload Payload { get; set; } =
            new();
    }

    /// <summary>
    /// ServerId is nullable so that a success reply without an id can be detected and sent to
    /// review.
    /// </summary>
    private sealed class SaleReturnPushResponse
    {
        public bool Success { get; set; }

        public bool Duplicate { get; set; }

        public int? ServerId { get; set; }

        public long ChangedTicks { get; set; }

        public decimal? TotalRefund { get; set; }

        public decimal? PaidAmount { get; set; }

        public decimal? RefundBalance { get; set; }

        public decimal? ReturnTax { get; set; }

        public decimal? TotalDiscount { get; set; }

        public decimal? ShippingCost { get; set; }

        public string? Status { get; set; }

        public string? PaymentStatus { get; set; }

        public string? PaymentType { get; set; }
    }

    private sealed class SaleReturnPushErrorResponse
    {
        public string? Message { get; set; }
    }
}

/// <summary>
/// Success is false only when built by Fail, which happens on authentication failure or caller
/// cancellation.
/// </summary>
public sealed class SaleReturnPushResult
{
    public bool Success { get; init; }

    public string Message { get; init; } =
        string.Empty;

    public int PushedCount { get; init; }

    public int NeedsReviewCount { get; init; }

    public static SaleReturnPushResult Ok(
        int pushed,
        int needsReview) =>
        new()
        {
            Success = true,
            PushedCount = pushed,
            NeedsReviewCount = needsReview,
            Message =
                "Pending Sale Returns processed successfully."
        };

    /// <summary>
    /// The counts default to zero when the caller has none to report.
    /// </summary>
    public static SaleReturnPushResult Fail(
        string message,
        int pushed = 0,
        int needsReview = 0) =>
        new()
        {
            Success = false,
            Message = message,
            PushedCount = pushed,
            NeedsReviewCount = needsReview
        };
}
