/*
 * Sends queued Supplier Account changes from the local SQLite store to the server one at a time,
 * oldest first, and records each outcome on its queue row. Accepted items have their local
 * transaction re-keyed to the server id and their queue row removed in one transaction. Rejected
 * or malformed items are parked as NeedsReview, and transient failures leave the row Pending for a
 * later run. After the loop, each supplier with at least one accepted item is refreshed through
 * SupplierAccountSyncService.PullAsync so local balances match the server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Supplier;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class SupplierAccountPushService
{
    /// <summary>
    /// Queue rows are matched on this exact Module value; the pull service filters on the same
    /// literal when it collects pending keys.
    /// </summary>
    private const string ModuleName = "SupplierAccount";
    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly SupplierAccountSyncService _pullService;

    public SupplierAccountPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession,
        SupplierAccountSyncService pullService)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
        _pullService = pullService;
    }

    /// <summary>
    /// Returns a failure without touching the queue when there is no authenticated session or
    /// tenant. Counts build up across the loop, so a failure result still reports how many items
    /// were pushed or parked before the run stopped.
    /// </summary>
    public async Task<SupplierAccountPushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return SupplierAccountPushResult.Fail("Authenticated session is required.");

        var db = await _localDatabase.GetConnectionAsync();
        // Only Pending rows are taken, so NeedsReview rows are not retried here. Ordering by
        // creation time sends items in the order they were queued, for example a credit before a
        // later delete of that same credit.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        var pushed = 0;
        var needsReview = 0;
        // A set, so a supplier with several accepted items is pulled only once.
        var suppliersToReconcile = new HashSet<int>();

        foreach (var queueItem in queueItems)
        {
            cancellationToken.ThrowIfCancellationRequested();

            SupplierAccountPendingPayload? localPayload;
            // Malformed JSON and a null payload string both end up as null here, so the item is
            // parked below instead of aborting the run.
            try
            {
                localPayload = JsonSerializer.Deserialize<SupplierAccountPendingPayload>(queueItem.PayloadJson);
            }
            catch
            {
                localPayload = null;
            }

            if (localPayload == null || localPayload.SupplierId <= 0)
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid local Supplier Account payload.");
                needsReview++;
                continue;
            }

            // Trimming lets " AddDebit " pass. A null OperationType stays null and fails the
            // pattern check, as does any name outside these four.
            var operationType = queueItem.OperationType?.Trim();
            if (operationType is not ("AddCredit" or "AddDebit" or "AddAdvancePayment" or "DeleteTransaction"))
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid Supplier Account operation type.");
                needsReview++;
                continue;
            }

            var request = new SupplierAccountPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new SupplierAccountPushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    SupplierId = localPayload.SupplierId,
                    TargetServerId = localPayload.TargetServerId,
                    RevertToAdvance = localPayload.RevertToAdvance,
                    Amount = localPayload.Amount,
                    PaymentType = localPayload.PaymentType,
                    BankId = localPayload.BankId,
                    Remarks = localPayload.Remarks,
                    Splits = localPayload.Splits.Select(s => new SupplierAccountPushSplit
                    {
                        PaymentMethodName = s.PaymentMethodName,
                        Amount = s.Amount,
                        BankAccountId = s.BankAccountId,
                        TransactionRefNo = s.TransactionRefNo,
                        Note = s.Note
                    }).ToList()
                }
            };

            // Escaping keeps a tenant slug with characters such as '/' or spaces from altering the
            // route.
            var tenantSlug = Uri.EscapeDataString(_authSession.TenantSlug);
            var url = $"api/app/{tenantSlug}/supplier-accounts/push";

            try
            {
                // The attempt is recorded and saved before the request, so the count and timestamp
                // persist even if the call throws.
                queueItem.AttemptCount++;
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                queueItem.LastError = null;
                await db.UpdateAsync(queueItem);

                using var response = await _apiClient.PostJsonAsync(url, request, requiresAuth: true, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var result = await ApiClient.ReadJsonOrNullAsync<SupplierAccountPushResponse>(response, cancellationToken);
                    // A 2xx reply without a readable body, or with Success false, is not treated
                    // as acknowledged. The row stays Pending with an error, is retried on a later
                    // run, and is not counted.
                    if (result == null || !result.Success)
                    {
                        queueItem.LastError = "Invalid Supplier Account push response.";
                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    await ApplyAckAsync(db, queueItem, localPayload, operationType, result);
                    pushed++;
                    suppliersToReconcile.Add(localPayload.SupplierId);
                    continue;
                }

                // An authorization problem applies to every remaining item, so the run stops here
                // and the current row stays Pending.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    var message = response.StatusCode == HttpStatusCode.Unauthorized
                        ? "Authentication expired. Please login again."
                        : "You do not have permission to manage this Supplier's account.";
                    queueItem.LastError = message;
                    await db.UpdateAsync(queueItem);
                    return SupplierAccountPushResult.Fail(message, pushed, needsReview);
                }

                var errorPayload = await ReadErrorAsync(response, cancellationToken);
                // These statuses mean the server refused this particular item, and sending it
                // again unchanged would be refused again, so it is parked with the server's
                // message. For example, an empty DisplayLabel and the message "Amount exceeds
                // balance" give "Supplier Account: Amount exceeds balance".
                if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound or HttpStatusCode.Conflict)
                {
                    var label = string.IsNullOrWhiteSpace(localPayload.DisplayLabel)
                        ? "Supplier Account"
                        : localPayload.DisplayLabel;
                    await MarkNeedsReviewAsync(db, queueItem, errorPayload?.Message is { Length: > 0 } detail
                        ? $"{label}: {detail}"
                        : $"{label}: rejected by the server.");
                    needsReview++;
                    continue;
                }

                // Any other status, such as 500, leaves the row Pending and moves on to the next
                // item. With no parsable message the error reads "Server error (500).".
                queueItem.LastError = errorPayload?.Message ?? $"Server error ({(int)response.StatusCode}).";
                await db.UpdateAsync(queueItem);
            }
            catch (HttpRequestException)
            {
                // A lost connection ends the run, since later items would fail the same way.
                queueItem.LastError = "Unable to connect to server.";
                await db.UpdateAsync(queueItem);
                return SupplierAccountPushResult.Fail("Unable to connect to server.", pushed, needsReview);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // This catch runs only while the caller's token is still live, so the cancellation
                // is treated as an HTTP timeout; if the caller cancelled, the exception propagates
                // instead. Every early return skips the reconciliation pull below, even for
                // suppliers already pushed.
                queueItem.LastError = "Supplier Account synchronization timed out.";
                await db.UpdateAsync(queueItem);
                return SupplierAccountPushResult.Fail("Supplier Account synchronization timed out.", pushed, needsReview);
            }
        }

        // This runs only when the loop finishes. The pull's true/false result does not change the
        // returned outcome.
        foreach (var supplierId in suppliersToReconcile)
            await _pullService.PullAsync(supplierId, cancellationToken);

        return SupplierAccountPushResult.Ok(pushed, needsReview);
    }

    /// <summary>
    /// sqlite-net finds rows to update by primary key, so an acknowledged add is re-keyed by
    /// deleting the row under its local key and inserting it again under result.ServerId. A
    /// DeleteTransaction just removes the local row. The queue row is deleted in the same
    /// transaction, so the row change and the dequeue commit or roll back together. A missing local
    /// row still lets the queue row go.
    /// </summary>
    private static async Task ApplyAckAsync(
        SQLite.SQLiteAsyncConnection db,
        SyncQueueItem queueItem,
        SupplierAccountPendingPayload localPayload,
        string operationType,
        SupplierAccountPushResponse result)
    {
        await db.RunInTransactionAsync(connection =>
        {
            if (operationType == "DeleteTransaction")
            {
                var local = connection.Table<LocalSupplierAccount>()
                    .Where(x => x.Id == localPayload.LocalKey)
                    .FirstOrDefault();
                if (local != null)
                    connection.Delete(local);
            }
            else
            {
                var local = connection.Table<LocalSupplierAccount>()
                    .Where(x => x.Id == localPayload.LocalKey)
                    .FirstOrDefault();
                if (local != null)
                {
                    connection.Delete(local);
                    local.Id = result.ServerId;
                    local.IsPendingSync = false;
                    // The server's date replaces the local one only when the response carries one.
                    if (result.TransactionDate.HasValue)
                        local.TransactionDate = result.TransactionDate.Value;
                    connection.InsertOrReplace(local);
                }
            }

            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Parked rows no longer match the Pending query, so PushPendingAsync does not pick them up
    /// again.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(SQLite.SQLiteAsyncConnection db, SyncQueueItem item, string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        await db.UpdateAsync(item);
    }

    /// <summary>
    /// An error body that is empty, not JSON, or shaped differently yields null, and the caller
    /// falls back to a generic message.
    /// </summary>
    private static async Task<PushErrorPayload?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<PushErrorPayload>(cancellationToken: cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    private sealed class PushErrorPayload
    {
        public string? Message { get; set; }
    }
}

/// <summary>
/// Outcome of one push run. On failure, PushedCount and NeedsReviewCount still hold what was done
/// before the run stopped.
/// </summary>
public sealed class SupplierAccountPushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static SupplierAccountPushResult Ok(int pushed, int needsReview)
        => new() { Success = true, PushedCount = pushed, NeedsReviewCount = needsReview };

    public static SupplierAccountPushResult Fail(string message, int pushed = 0, int needsReview = 0)
        => new() { Success = false, Message = message, PushedCount = pushed, NeedsReviewCount = needsReview };
}
