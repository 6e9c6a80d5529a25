/*
 * Sends queued product changes from the local SQLite store to the server one at a time, and
 * applies each accepted reply locally. PushPendingAsync first checks the database connection and
 * the tenant session. It then reads Product queue rows that are Pending or NeedsReview, oldest
 * first, turns each stored payload into a push request and posts it. For a row the server accepts,
 * the local product and stock balance are updated and the queue row is removed, all in one
 * transaction. A row that cannot be sent or applied is marked NeedsReview through
 * MarkNeedsReviewAsync, and the loop moves on. Transport failures and 401 replies stop the whole
 * run, and ProductPushResult carries the counts reached so far.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Core;
using Mirelin.Maui.Services.Product;

namespace Mirelin.Maui.Services.Sync;

public sealed class ProductPushService
{
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public ProductPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns Ok with zero counts when nothing is queued. Any failure after the loop starts
    /// returns Fail with the pushed and needs-review counts gathered so far, and rows already
    /// synced stay synced.
    /// </summary>
    public async Task<ProductPushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        SQLiteAsyncConnection db;
        try
        {
            db = await _localDatabase.GetConnectionAsync();
        }
        catch (Exception)
        {
            // Any exception while opening the connection becomes a failed result instead of being
            // thrown to the caller.
            return ProductPushResult.Fail("Local database unavailable.");
        }

        // A session missing either slug is rejected before the queue is read.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug) || string.IsNullOrWhiteSpace(_authSession.CompanySlug))
        {
            return ProductPushResult.Fail("Authenticated tenant session is required.");
        }

        // A token with no recorded expiry counts as valid. A token whose expiry is at or before
        // now ends the run before any request is made.
        if (_authSession.AccessTokenExpiresAtUtc.HasValue &&
            _authSession.AccessTokenExpiresAtUtc.Value <= DateTime.UtcNow)
        {
            return ProductPushResult.Fail("Your session has expired. Please log in again.");
        }

        // NeedsReview rows are selected again, so each run retries them. Ordering by creation time
        // sends changes in the order they were queued.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Product" && (x.Status == "Pending" || x.Status == "NeedsReview"))
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        if (queueItems.Count == 0)
        {
            return ProductPushResult.Ok(0, 0);
        }

        var pushedCount = 0;
        var needsReviewCount = 0;
        var tenantSlug = Uri.EscapeDataString(_authSession.TenantSlug);
        var companySlug = Uri.EscapeDataString(_authSession.CompanySlug);
        const string route = $"api/app/{{0}}/sync/module/product/products/push";

        ProductPendingPayload? localPayload;

        foreach (var queueItem in queueItems)
        {
            // Reset for each row so that a failed parse never leaves the previous row's payload in
            // place.
            localPayload = null;

            try
            {
                // Malformed JSON is caught below and handled the same way as a payload without a
                // local id.
                localPayload = JsonSerializer.Deserialize<ProductPendingPayload>(queueItem.PayloadJson);
            }
            catch (Exception)
            {
                localPayload = null;
            }

            // The local id is needed later to find the product the server's reply belongs to.
            if (string.IsNullOrWhiteSpace(localPayload?.LocalId))
            {
                needsReviewCount++;
                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Pending payload is missing required mutation identifiers.");
                continue;
            }

            // The request carries the queue row's operation id and type, plus a field-by-field
            // copy of the queued payload.
            var request = new ProductPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = queueItem.OperationType,
                Payload = new ProductPushPayload
                {
                    LocalId = localPayload.LocalId,
                    ServerId = localPayload.ServerId,
                    BaseServerVersion = localPayload.BaseServerVersion,
                    Name = localPayload.Name,
                    Code = localPayload.Code,
                    CategoryId = localPayload.CategoryId,
                    SubCategory = localPayload.SubCategory,
                    BrandId = localPayload.BrandId,
                    UnitId = localPayload.UnitId,
                    BarcodeSymbology = localPayload.BarcodeSymbology,
                    Description = localPayload.Description,
                    ProductPrice = localPayload.ProductPrice,
                    ProductCost = localPayload.ProductCost,
                    TaxType = localPayload.TaxType,
                    DiscountType = localPayload.DiscountType,
                    DiscountValue = localPayload.DiscountValue,
                    TaxValue = localPayload.TaxValue,
                    QuantityAlert = localPayload.QuantityAlert,
                    StockLocation = localPayload.StockLocation,
                    StockQuantity = localPayload.StockQuantity,
                    StockBaseQuantity = localPayload.StockBaseQuantity,
                    ImageUrl = localPayload.ImageUrl,
                    IssueDate = localPayload.IssueDate,
                    ExpiryDate = localPayload.ExpiryDate
                }
            };

            HttpResponseMessage response;

            try
            {
                // A network error or timeout ends the run without marking the current row, so it
                // keeps its status and is retried next run.
                response = await _apiClient.PostAsync(
                    string.Format(CultureInfo.InvariantCulture, route, tenantSlug, companySlug),
                    request,
                    requiresAuth: true,
                    cancellationToken: cancellationToken);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
            {
                return ProductPushResult.Fail(
                    "Unable to connect to server.",
                    pushedCount,
                    needsReviewCount);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                // Any other exception except out of memory also ends the run and leaves the row as
                // it was.
                return ProductPushResult.Fail(
                    "Unable to submit pending Product.",
                    pushedCount,
                    needsReviewCount);
            }

            // A 401 is checked before the general failure path and ends the run instead of
            // flagging the row, since later rows would be sent with the same session.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return ProductPushResult.Fail(
                    "Your session has expired. Please log in again.",
                    pushedCount,
                    needsReviewCount);
            }

            // Error text is read only for failed replies. ReadErrorAsync yields null when no
            // message can be read, and the generic text is used instead.
            var responseMessage = response.IsSuccessStatusCode
                ? null
                : await ReadErrorAsync(response, cancellationToken);

            // Any other non-success status flags only this row for review, and the loop continues
            // with the next one.
            if (!response.IsSuccessStatusCode)
            {
                needsReviewCount++;

                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    responseMessage ?? "Product submission failed.");

                continue;
            }

            ProductPushResponse? pushResponse;

            try
            {
                // A body that cannot be parsed as a push response marks the row for review instead
                // of stopping the run.
                pushResponse = await response.Content.ReadFromJsonAsync<ProductPushResponse>(
                    cancellationToken: cancellationToken);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                needsReviewCount++;

                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Server returned an invalid mutation response.");

                continue;
            }

            // The reply must report success and carry a real server id; otherwise it cannot be
            // safely applied to the local record.
            if (pushResponse is null ||
                !pushResponse.Success ||
                pushResponse.ServerId is not > 0)
            {
                needsReviewCount++;

                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Invalid Product push response.");

                continue;
            }

            // The product is found by the payload's local id, the key shared by the queue row and
            // the product row.
            var localProduct = await db.Table<LocalProduct>()
                .Where(x => x.LocalId == localPayload.LocalId)
                .FirstOrDefaultAsync();

            if (localProduct is null)
            {
                needsReviewCount++;

                await MarkNeedsReviewAsync(
                    db,
                    queueItem,
                    "Local Product record was not found after successful mutation.");

                continue;
            }

            var now = DateTime.UtcNow;

            // The server's figure now includes the queued stock change, so the provisional delta
            // added to the balance when it was queued is taken back off; the stock pull brings the
            // new figure.
            var stockKey = localProduct.ServerId is > 0 && localProduct.StockPendingDelta != 0
                ? ProductLocalService.LocationKey(localProduct.ServerId.Value, localProduct.StockLocation)
                : string.Empty;
            // Only a product that already has a server id and a nonzero pending delta gets a real
            // balance key. For example, with a queued delta of +5 and a balance PendingDelta of 7,
            // the subtraction leaves 2, and the product's own delta is cleared.
            var acknowledgedBalance = await db.Table<LocalStockBalance>()
                .Where(x => x.BalanceKey == stockKey)
                .FirstOrDefaultAsync();
            if (acknowledgedBalance is not null)
                acknowledgedBalance.PendingDelta -= localProduct.StockPendingDelta;
            localProduct.StockPendingDelta = 0;

            // The reply's server id and change ticks replace the local values, tying this product
            // to its server record.
            localProduct.ServerId = pushResponse.ServerId;
            localProduct.LastChangedTicks = pushResponse.ChangedTicks;

            localProduct.LocalId ??= string.Empty;

            // When the reply has no image URL, the local one is kept instead of being cleared.
            localProduct.ImageUrl = pushResponse.ImageUrl ?? localProduct.ImageUrl;

            // The queue row fields are set before the transaction; the row itself is deleted
            // inside it.
            queueItem.Status = PendingOperationStatus.Synced;
            queueItem.AttemptCount++;
            queueItem.LastAttemptAtUtc = now;
            queueItem.LastError = null;

            // Updating the product (removing it once a delete is confirmed), writing the balance
            // and removing the queue row happen in one transaction, so a crash never leaves a
            // synced product with its queue row still present.
            await db.RunInTransactionAsync(connection =>
            {
                // A confirmed delete removes the product row; any other operation type writes back
                // the updated fields.
                if (queueItem.OperationType == "Delete")
                    connection.Delete(localProduct);
                else
                    connection.Update(localProduct);

                if (acknowledgedBalance is not null)
                {
                    connection.InsertOrReplace(acknowledgedBalance);
                }

                connection.Delete(queueItem);
            });

            // Counted only after the transaction has completed.
            pushedCount++;
        }

        // Ok is returned even when some rows were flagged, so callers read NeedsReviewCount to
        // find them.
        return ProductPushResult.Ok(pushedCount, needsReviewCount);
    }

    /// <summary>
    /// Records the failure message and time and leaves the row in the queue, where the next run
    /// picks it up again.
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
    /// Returns the Message field of an error body. Any exception while reading, such as an empty or
    /// non-JSON body, gives null instead.
    /// </summary>
    private static async Task<string?> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var error = await response.Content.ReadFromJsonAsync<SyncErrorResponse>(cancellationToken: cancellationToken);
            return error?.Message;
        }
        catch (Exception)
        {
            return null;
        }
    }


}

/// <summary>
/// The outcome of one push run. On failure, the counts show how far the run got before it stopped.
/// </summary>
public sealed class ProductPushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static ProductPushResult Ok(int pushed, int needsReview) =>
        new() { Success = true, PushedCount = pushed, NeedsReviewCount = needsReview, Message = "Pending Products processed successfully." };

    /// <summary>
    /// Counts default to zero for failures that happen before any row is processed.
    /// </summary>
    public static ProductPushResult Fail(string message, int pushed = 0, int needsReview = 0) =>
        new() { Success = false, Message = message, PushedCount = pushed, NeedsReviewCount = needsReview };
}
