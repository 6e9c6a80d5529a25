/*
 * Sends queued local expense changes to the server one queue row at a time and records the outcome
 * of each in the local SQLite store. Rows for the Expense module in Pending or NeedsReview state
 * are read, their JSON payload decides the request, and Delete entries go out as a delete call
 * while every other operation is posted as a create or update. A confirmed push removes the queue
 * row, and for a Create or Update it copies the server's id and values onto the local expense in
 * the same transaction. A 409 carrying a server version rebases the payload and returns the row to
 * Pending, while other failures are kept for retry or marked for review. The returned result
 * carries how many rows were pushed and how many were set aside.
 */
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Expense;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using SQLite;

namespace Mirelin.Maui.Services.Sync;

/// <summary>
/// Holds no per-run state: the counters and tenant value live inside PushPendingAsync, so each call
/// starts from zero.
/// </summary>
public sealed class ExpensePushService
{
    private const string ModuleName = "Expense";

    private readonly LocalDatabase _localDatabase;
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public ExpensePushService(
        LocalDatabase localDatabase,
        ApiClient apiClient,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _apiClient = apiClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Entries are handled in the order the query returns them, and each one is finished before the
    /// next request is sent. An exception ends the whole run, but the rows already finished stay
    /// committed, and the partial counts are returned with the failure.
    /// </summary>
    public async Task<ExpensePushResult> PushPendingAsync(CancellationToken cancellationToken = default)
    {
        // Nothing is read or sent until a signed-in session with a tenant is present, so a
        // signed-out call leaves the queue unchanged.
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return ExpensePushResult.Fail("Authenticated session is required.");
        }

        const string path = "api/app/pos/sync/expenses";
        var tenantSlug = _authSession.TenantSlug.Trim();
        var pushed = 0;
        var review = 0;

        try
        {
            var db = await _localDatabase.GetConnectionAsync().ConfigureAwait(false);
            // Rows already marked NeedsReview are loaded again, so each run makes a fresh attempt
            // to push them.
            var queueItems = await db.Table<SyncQueueItem>()
                .Where(x => x.Module == ModuleName
                            && (x.Status == "Pending" || x.Status == "NeedsReview"))
                .ToListAsync()
                .ConfigureAwait(false);

            foreach (var queue in queueItems)
            {
                // A JSON null payload or one without a LocalId is marked for review here. Text
                // that is not valid JSON throws instead, and the general catch ends the run.
                var payload = JsonSerializer.Deserialize<ExpensePendingPayload>(queue.PayloadJson);
                if (payload is null || string.IsNullOrWhiteSpace(payload.LocalId))
                {
                    await MarkNeedsReviewAsync(db, queue, "Invalid Expense queue payload.").ConfigureAwait(false);
                    review++;
                    continue;
                }

                // A Create or Update whose expense was deleted locally before it was ever sent is
                // dropped, because only the Delete entry for that expense still needs to reach the
                // server.
                if (!string.Equals(queue.OperationType, "Delete", StringComparison.Ordinal)
                    && payload.IsDeletedLocally)
                {
                    await db.ExecuteAsync("DELETE FROM SyncQueueItems WHERE Id = ?", queue.Id).ConfigureAwait(false);
                    continue;
                }

                // The response is disposed at the end of each iteration, including iterations left
                // by continue.
                using var response = string.Equals(queue.OperationType, "Delete", StringComparison.Ordinal)
                    ? await _apiClient.DeleteAsync(
                        path,
                        ExpenseApiJsonContext.Default.ExpenseDeleteRequest,
                        new ExpenseDeleteRequest
                        {
                            LocalId = payload.LocalId,
                            BaseVersion = payload.BaseServerVersion,
                            ModuleCode = "EXPENSES"
                        },
                        tenantSlug,
                        cancellationToken).ConfigureAwait(false)
                    : await _apiClient.PostAsync(
                        path,
                        ExpenseApiJsonContext.Default.ExpensePushRequest,
                        new ExpensePushRequest
                        {
                            LocalId = payload.LocalId,
                            CreateParam = payload,
                            ModuleCode = "EXPENSES"
                        },
                        tenantSlug,
                        cancellationToken).ConfigureAwait(false);

                // A success status alone is not enough for a Create or Update: the body must carry
                // a ServerId and echo the same LocalId, otherwise the row falls through to the
                // error handling below.
                if (response.IsSuccessStatusCode)
                {
                    if (string.Equals(queue.OperationType, "Delete", StringComparison.Ordinal))
                    {
                        // A successful delete removes the local expense and its queue row
                        // together, without reading the response body.
                        await FinalizeLocalDeleteAsync(db, queue, payload.LocalId).ConfigureAwait(false);
                        pushed++;
                        continue;
                    }

                    var result = await response.Content
                        .ReadFromJsonAsync(ExpenseApiJsonContext.Default.ExpensePushResponse, cancellationToken)
                        .ConfigureAwait(false);
                    if (result is not null
                        && result.ServerId.HasValue
                        && string.Equals(result.LocalId, payload.LocalId, StringComparison.Ordinal))
                    {
                        // The local row is read before the transaction starts. If it is gone, only
                        // the queue row is deleted, and the push still counts.
                        var local = await db.Table<LocalExpense>()
                            .Where(x => x.LocalId == payload.LocalId)
                            .FirstOrDefaultAsync()
                            .ConfigureAwait(false);

                        await db.RunInTransactionAsync(connection =>
                        {
                            if (local is not null)
                            {
                                local.ServerId = result.ServerId.Value;
                                // Amount is replaced only when the server sends one, and
                                // PaymentMethod only when it is not blank. BankId and
                                // LastChangedTicks are always overwritten, and BankId can become
                                // null.
                                local.LastChangedTicks = result.ChangedTicks;
                                if (result.Amount.HasValue)
                                {
                                    local.Amount = result.Amount.Value;
                                }

                                if (!string.IsNullOrWhiteSpace(result.PaymentMethod))
                                {
                                    local.PaymentMethod = result.PaymentMethod;
                                }

                                local.BankId = result.BankId;
                                connection.Update(local);
                            }

                            connection.Delete(queue);
                        }).ConfigureAwait(false);

                        pushed++;
                        continue;
                    }
                }

                var error = await ReadErrorAsync(response, cancellationToken).ConfigureAwait(false);
                // The error body is read only for failures and for successes without a matching
                // ServerId and LocalId, and a blank server message falls back to a generic text.
                var message = string.IsNullOrWhiteSpace(error.Message) ? "Expense sync failed." : error.Message;

                // For example, a 409 whose body has serverVersion 42 sets BaseServerVersion to 42
                // and leaves the row Pending for the next run. A 409 without a readable version
                // goes to review.
                if ((int)response.StatusCode == 409)
                {
                    if (error.ServerVersion.HasValue)
                    {
                        if (string.Equals(queue.OperationType, "Delete", StringComparison.Ordinal))
                        {
                            // The expense is made visible again while the stale delete is waiting
                            // to be retried. The payload takes the newer version, because the
                            // payload value is what the next DeleteAsync sends.
                            await RestoreDeleteVisibilityAsync(db, payload.LocalId).ConfigureAwait(false);
                            payload.BaseServerVersion = error.ServerVersion.Value;
                            queue.PayloadJson = JsonSerializer.Serialize(payload);
                            queue.Status = "Pending";
                            queue.LastError = "Stale delete retried.";
                            await db.UpdateAsync(queue).ConfigureAwait(false);
                        }
                        else
                        {
                            await RebaseLocalVersionAsync(db, payload.LocalId, error.ServerVersion.Value).ConfigureAwait(false);
                            // The payload is updated, because it is what gets deserialized and
                            // sent on the next attempt.
                            payload.BaseServerVersion = error.ServerVersion.Value;
                            queue.PayloadJson = JsonSerializer.Serialize(payload);
                            queue.Status = "Pending";
                            queue.LastError = "Stale version retried.";
                            await db.UpdateAsync(queue).ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        await MarkNeedsReviewAsync(db, queue, message).ConfigureAwait(false);
                    }
                    continue;
                }

                // A status of 500 or above, or 0, keeps the row's current Status and only records
                // the error, so a Pending row is retried on the next run. The review counter still
                // rises.
                if ((int)response.StatusCode is >= 500 or 0)
                {
                    queue.LastError = message;
                    await db.UpdateAsync(queue).ConfigureAwait(false);
                }
                else
                {
                    await MarkNeedsReviewAsync(db, queue, message).ConfigureAwait(false);
                }
                review++;
            }

            return ExpensePushResult.Ok(pushed, review);
        }
        catch (HttpRequestException)
        {
            return ExpensePushResult.Fail("Unable to connect to server.", pushed, review);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ExpensePushResult.Fail("Expense synchronization timed out.", pushed, review);
        }
        catch (OperationCanceledException)
        {
            return ExpensePushResult.Fail("Expense synchronization was cancelled.", pushed, review);
        }
        catch
        {
            return ExpensePushResult.Fail("Expense synchronization failed.", pushed, review);
        }
    }

    /// <summary>
    /// Both deletes run in one transaction, so the local expense and its queue entry are removed
    /// together or not at all. The expense is deleted by primary key, using the LocalId value.
    /// </summary>
    private static async Task FinalizeLocalDeleteAsync(
        SQLiteAsyncConnection db,
        SyncQueueItem queue,
        string localId)
    {
        await db.RunInTransactionAsync(connection =>
        {
            connection.Delete<LocalExpense>(localId);
            connection.Delete(queue);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Clears the local deleted flag so the expense shows again while its delete is waiting. A
    /// missing row is ignored.
    /// </summary>
    private static async Task RestoreDeleteVisibilityAsync(
        SQLiteAsyncConnection db,
        string localId)
    {
        var local = await db.Table<LocalExpense>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        if (local is null)
        {
            return;
        }

        local.IsDeletedLocally = false;
        await db.UpdateAsync(local).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the server version from a 409 as the local expense's LastChangedTicks. Does nothing
    /// if the local row no longer exists.
    /// </summary>
    private static async Task RebaseLocalVersionAsync(
        SQLiteAsyncConnection db,
        string localId,
        long serverVersion)
    {
        var local = await db.Table<LocalExpense>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        if (local is null)
        {
            return;
        }

        local.LastChangedTicks = serverVersion;
        await db.UpdateAsync(local).ConfigureAwait(false);
    }

    /// <summary>
    /// Changes only the queue row, leaving the expense itself untouched. The row is still picked up
    /// by later runs because the push query includes NeedsReview.
    /// </summary>
    private static async Task MarkNeedsReviewAsync(
        SQLiteAsyncConnection db,
        SyncQueueItem queue,
        string message)
    {
        queue.Status = "NeedsReview";
        queue.LastError = message;
        await db.UpdateAsync(queue).ConfigureAwait(false);
    }

    private sealed class ExpensePushError
    {
        public string? Message { get; init; }
        public long? ServerVersion { get; init; }
    }

    /// <summary>
    /// Reads the optional "message" and "serverVersion" fields of an error body. For example,
    /// {"message":"Conflict","serverVersion":42} gives Message "Conflict" and ServerVersion 42. An
    /// empty body, a body that is not JSON, or fields of an unexpected kind yield an empty error,
    /// so the caller falls back to its default text.
    /// </summary>
    private static async Task<ExpensePushError> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            var payload = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(payload))
            {
                return new ExpensePushError();
            }

            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;

            string? message = null;
            if (root.TryGetProperty("message", out var messageElement))
            {
                message = messageElement.GetString();
            }

            long? serverVersion = null;
            if (root.TryGetProperty("serverVersion", out var versionElement)
                && versionElement.TryGetInt64(out var version))
            {
                serverVersion = version;
            }

            return new ExpensePushError
            {
                Message = message,
                ServerVersion = serverVersion
            };
        }
        catch
        {
            return new ExpensePushError();
        }
    }
}

/// <summary>
/// Carries the outcome of one push run. Failures created from the catch blocks keep the counts
/// reached before the exception.
/// </summary>
public sealed class ExpensePushResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PushedCount { get; init; }
    public int NeedsReviewCount { get; init; }

    public static ExpensePushResult Ok(int pushed, int needsReview) => new()
    {
        Success = true,
        PushedCount = pushed,
        NeedsReviewCount = needsReview,
        Message = "Expenses pushed successfully."
    };

    /// <summary>
    /// The counts default to zero, as in the signed-out case where nothing was attempted.
    /// </summary>
    public static ExpensePushResult Fail(string message, int pushed = 0, int needsReview = 0) => new()
    {
        Success = false,
        Message = message,
        PushedCount = pushed,
        NeedsReviewCount = needsReview
    };
}
