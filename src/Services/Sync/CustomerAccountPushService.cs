/*
 * Uploads queued offline customer-account operations to the server one at a time, oldest first,
 * then re-pulls the ledger of every customer whose operations were accepted. Each queue item is
 * deserialized, validated and posted. An accepted item is dequeued and its optimistic local ledger
 * row is rewritten to the server id. A rejected or malformed item is marked NeedsReview. Any other
 * failure leaves it Pending with LastError set, to be retried on a later run. Authentication
 * failures, connection errors and timeouts end the run early with the counts so far, and they skip
 * the reconcile pass.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class CustomerAccountPushService
{
    /// <summary>
    /// Matched against SyncQueueItem.Module. The pull service filters the queue on the same
    /// literal, so the two must stay equal.
    /// </summary>
    private const string ModuleName = "CustomerAccount";

    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Used only after the loop, to refresh each customer whose operations the server acknowledged.
    /// </summary>
    private readonly CustomerAccountSyncService _pullService;

    public CustomerAccountPushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession,
        CustomerAccountSyncService pullService)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
        _pullService = pullService;
    }

    public async Task<CustomerAccountPushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        // Checked before any database work, because the tenant slug becomes a path segment of the
        // push URL.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return CustomerAccountPushResult.Fail("Authenticated session is required.");
        }

        var db = await _localDatabase.GetConnectionAsync();
        // Only Pending items are selected, so NeedsReview items are never retried here. Ordering
        // by CreatedAtUtc sends operations on the same ledger in the order they were made, for
        // example a credit before the deletion of that credit.
        var queue = await db.Table<Data.Entities.SyncQueueItem>()
            .Where(x => x.Module == ModuleName && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        var pushed = 0;
        var needsReview = 0;
        // A set, so a customer with several accepted operations is pulled only once.
        var customersToReconcile = new HashSet<int>();

        foreach (var queueItem in queue)
        {
            // Cancellation is checked between items. The same token is also passed to the HTTP
            // call and to the pull requests.
            cancellationToken.ThrowIfCancellationRequested();

            Models.Customer.CustomerAccountPendingPayload? localPayload;
            try
            {
                // Any deserialization exception is turned into null. A corrupt payload then goes
                // to review instead of aborting the whole run.
                localPayload = JsonSerializer.Deserialize<Models.Customer.CustomerAccountPendingPayload>(queueItem.PayloadJson);
            }
            catch
            {
                localPayload = null;
            }

            if (localPayload is null || localPayload.CustomerId <= 0)
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid local Customer Account payload.");
                needsReview++;
                continue;
            }

            var operationType = queueItem.OperationType?.Trim();
            // The trimmed value is both validated and sent, so stray whitespace in the stored type
            // is tolerated. A null type stays null and fails this pattern.
            if (operationType is not ("AddCredit" or "AddDebit" or "ConvertBonus" or "DeleteTransaction"))
            {
                await MarkNeedsReviewAsync(db, queueItem, "Invalid Customer Account operation type.");
                needsReview++;
                continue;
            }

            var request = new CustomerAccountPushRequest
            {
                OperationId = queueItem.OperationId,
                OperationType = operationType,
                Payload = new CustomerAccountPushPayload
                {
                    LocalKey = localPayload.LocalKey,
                    CustomerId = localPayload.CustomerId,
                    TargetServerId = localPayload.TargetServerId,
                    RevertToAdvance = localPayload.RevertToAdvance,
                    Amount = localPayload.Amount,
                    PaymentType = localPayload.PaymentType,
                    BankId = localPayload.BankId,
                    Remarks = localPayload.Remarks,
                    Splits = localPayload.Splits.Select(s => new CustomerAccountPushSplit
                    {
                        PaymentMethodName = s.PaymentMethodName,
                        Amount = s.Amount,
                        BankAccountId = s.BankAccountId,
                        TransactionRefNo = s.TransactionRefNo,
                        Note = s.Note
                    }).ToList()
                }
            };

            var tenantSegment = Uri.EscapeDataString(_authSession.TenantSlug);
            var url = $"api/app/{tenantSegment}/customer-accounts/push";
            try
            {
                // The attempt is written to the database before the request is sent. An exception
                // during the call therefore still leaves AttemptCount and LastAttemptAtUtc
                // updated, and clears any stale error.
                queueItem.AttemptCount++;
                queueItem.LastAttemptAtUtc = DateTime.UtcNow;
                queueItem.LastError = null;
                await db.UpdateAsync(queueItem);

                using var response = await _apiClient.PostJsonAsync(
                    url,
                    request,
                    requiresAuth: true,
                    cancellationToken: cancellationToken);

                if (response.IsSuccessStatusCode)
                {
                    var payload = await ApiClient.ReadJsonOrNullAsync<CustomerAccountPushResponse>(response, cancellationToken);
                    // A 2xx response with an unreadable body or Success=false is not counted. The
                    // item stays Pending with LastError set and is retried on a later run.
                    if (payload is null || !payload.Success)
                    {
                        queueItem.LastError = "Invalid Customer Account push response.";
                        await db.UpdateAsync(queueItem);
                        continue;
                    }

                    // The acknowledgement is applied before the item is counted. Exceptions from
                    // the local database are not caught by the HTTP handlers below.
                    await ApplyAckAsync(db, queueItem, localPayload, operationType, payload);
                    pushed++;
                    customersToReconcile.Add(localPayload.CustomerId);
                    continue;
                }

                // A 401 or 403 concerns the session, not this item, so the run stops. The item
                // stays Pending. Customers already pushed in this run are not re-pulled, because
                // returning here skips the reconcile loop.
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    var message = response.StatusCode == HttpStatusCode.Unauthorized
                        ? "Authentication expired. Please login again."
                        : "You do not have permission to manage this Customer's account.";
                    queueItem.LastError = message;
                    await db.UpdateAsync(queueItem);
                    return CustomerAccountPushResult.Fail(message, pushed, needsReview);
                }

                var errorPayload = await ReadErrorAsync(response, cancellationToken);

                switch (response.StatusCode)
                {
                    // 400, 404 and 409 mean the server refused this operation itself, so the item
                    // moves to NeedsReview. With no DisplayLabel and no server message, LastError
                    // becomes "Customer Account: rejected by the server."
                    case HttpStatusCode.BadRequest:
                    case HttpStatusCode.NotFound:
                    case HttpStatusCode.Conflict:
                    {
                        var label = string.IsNullOrWhiteSpace(localPayload.DisplayLabel)
                            ? "Customer Account"
                            : localPayload.DisplayLabel;
                        await MarkNeedsReviewAsync(
                            db,
                            queueItem,
                            string.IsNullOrEmpty(errorPayload?.Message)
                                ? $"{label}: rejected by the server."
                                : $"{label}: {errorPayload.Message}");
                        needsReview++;
                        break;
                    }
                    // Any other status, such as 500, keeps the item Pending. With no readable
                    // message, LastError becomes "Server error (500)." and the loop continues to
                    // the next item.
                    default:
                        queueItem.LastError = errorPayload?.Message ?? $"Server error ({(int)response.StatusCode}).";
                        await db.UpdateAsync(queueItem);
                        break;
                }
            }
            catch (HttpRequestException)
            {
                queueItem.LastError = "Unable to connect to server.";
                await db.UpdateAsync(queueItem);
                return CustomerAccountPushResult.Fail("Unable to connect to server.", pushed, needsReview);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                queueItem.LastError = "Customer Account synchronization timed out.";
                await db.UpdateAsync(queueItem);
                return CustomerAccountPushResult.Fail("Customer Account synchronization timed out.", pushed, needsReview);
            }
        }

        // Reconcile every Customer ledger that was accepted by the server.
        foreach (var customerId in customersToReconcile)
        {
            // The bool returned by PullAsync is discarded, so a failed refresh does not change the
            // Ok result.
            await _pullService.PullAsync(customerId, cancellationToken);
        }

        return CustomerAccountPushResult.Ok(pushed, needsReview);
    }

    /// <summary>
    /// Rewrites or removes the optimistic ledger row and deletes the queue item in a single
    /// transaction. If any step throws, the row and the queue entry are both left as they were, and
    /// the item is retried.
    /// </summary>
    private static async Task ApplyAckAsync(
        SQLiteAsyncConnection db,
        Data.Entities.SyncQueueItem queueItem,
        Models.Customer.CustomerAccountPendingPayload localPayload,
        string operationType,
        CustomerAccountPushResponse result)
    {
        await db.RunInTransactionAsync(connection =>
        {
            // For a deletion, the optimistic row keyed by LocalKey is removed if it exists. If no
            // such row is found, only the dequeue happens.
            if (operationType == "DeleteTransaction")
            {
                // The server removed the ledger row; drop the optimistic one.
                var existing = connection.Table<Data.Entities.LocalCustomerAccount>()
                    .Where(x => x.Id == localPayload.LocalKey)
                    .FirstOrDefault();

                if (existing is not null)
                {
                    connection.Delete(existing);
                }
            }
            else
            {
                // Reassign the optimistic row's local key to the server id,
                // then stamp the server-authoritative transaction date.
                var existing = connection.Table<Data.Entities.LocalCustomerAccount>()
                    .Where(x => x.Id == localPayload.LocalKey)
                    .FirstOrDefault();

                if (existing is not null)
                {
                    // The primary key changes, so the row is deleted under its old key and
                    // reinserted under the new one. For example, with LocalKey 7 and ServerId
                    // 1042, row 7 is removed and row 1042 is written. InsertOrReplace overwrites
                    // any row already holding that id, such as one written by an earlier pull.
                    connection.Delete(existing);
                    existing.Id = result.ServerId;
                    existing.IsPendingSync = false;
                    // When the server returns no date, the locally recorded date is kept.
                    if (result.TransactionDate.HasValue)
                    {
                        existing.TransactionDate = result.TransactionDate.Value;
                    }

                    connection.InsertOrReplace(existing);
                }
            }

            // Dequeue the acknowledged item.
            connection.Delete(queueItem);
        });
    }

    /// <summary>
    /// Setting the status removes the item from the Pending query, so the item is not retried
    /// automatically. The pull service still protects its ledger row from deletion.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(SQLiteAsyncConnection db, Data.Entities.SyncQueueItem item, string message)
    {
        item.Status = "NeedsReview";
        item.LastError = message;
        await db.UpdateAsync(item);
    }

    /// <summary>
    /// Any failure reading or parsing the body, including a body that is empty or not JSON, yields
    /// null. Callers then fall back to their generic messages.
    /// </summary>
    private static async Task<PushErrorPayload?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<PushErrorPayload>(cancellationToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Only the Message field of the server's error body is read. System.Text.Json ignores other
    /// properties by default.
    /// </summary>
    private sealed class PushErrorPayload
    {
        public string? Message { get; set; }
    }
}
