/*
 * Sends locally queued Expense Category changes to the server one at a time and applies each
 * acknowledgement to the local SQLite tables. PushPendingAsync reads this module's Pending queue
 * items oldest first, validates each payload and operation, and posts it. A success goes to the
 * create, update or delete handler, and each handler removes the queue item in a transaction.
 * Conflicts and rejections move an item to NeedsReview, while other server errors leave it Pending
 * with LastError set. An authorization failure, a lost connection or a timeout ends the run at
 * once and leaves later items untouched.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Expense;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync
{
    public sealed class ExpenseCategoryPushService
    {
        /// <summary>
        /// Matches SyncQueueItem.Module for the items this service sends.
        /// </summary>
        private const string ModuleName = "ExpenseCategory";

        private readonly LocalDatabase _localDatabase;
        private readonly ApiClient _apiClient;
        private readonly AuthSession _authSession;

        public ExpenseCategoryPushService(
            LocalDatabase localDatabase,
            ApiClient apiClient,
            AuthSession authSession)
        {
            _localDatabase = localDatabase;
            _apiClient = apiClient;
            _authSession = authSession;
        }

        public async Task<ExpenseCategoryPushResult> PushPendingAsync(
            CancellationToken cancellationToken = default)
        {
            if (!_authSession.IsAuthenticated ||
                string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            {
                return ExpenseCategoryPushResult.Fail(
                    "Authenticated session is required.");
            }

            var db = await _localDatabase.GetConnectionAsync();
            // Ordering by CreatedAtUtc sends operations in the order they were queued. A Create
            // therefore goes out before Updates or Deletes queued after it.
            var items = await db.Table<SyncQueueItem>()
                .Where(x => x.Module == ModuleName && x.Status == "Pending")
                .OrderBy(x => x.CreatedAtUtc)
                .ToListAsync();

            // An empty queue is a success with both counts zero.
            if (items.Count == 0)
                return ExpenseCategoryPushResult.Ok(0, 0);

            var pushedCount = 0;
            var needsReviewCount = 0;

            foreach (var item in items)
            {
                // This check sits outside any handler, so OperationCanceledException reaches the
                // caller instead of a Fail result, and the current item is not touched.
                cancellationToken.ThrowIfCancellationRequested();

                ExpenseCategoryPendingPayload? pending;

                try
                {
                    pending = JsonSerializer.Deserialize<ExpenseCategoryPendingPayload>(item.PayloadJson);
                }
                catch
                {
                    // A payload that cannot be deserialized goes to review rather than being
                    // retried, since resending it would fail the same way.
                    await MarkNeedsReviewAsync(
                        db,
                        item,
                        "Invalid local Expense Category payload.");

                    needsReviewCount++;
                    continue;
                }

                // JSON null or a LocalKey of 0 also counts as invalid, since every later step
                // finds the local row by that key.
                if (pending == null || pending.LocalKey == 0)
                {
                    await MarkNeedsReviewAsync(
                        db,
                        item,
                        "Invalid local Expense Category payload.");

                    needsReviewCount++;
                    continue;
                }

                // Operation names are compared after trimming and are case-sensitive. A null type
                // fails the check below.
                var operationType = item.OperationType?.Trim();

                if (operationType != "Create" &&
                    operationType != "Update" &&
                    operationType != "Delete")
                {
                    await MarkNeedsReviewAsync(
                        db,
                        item,
                        "Invalid Expense Category operation type.");

                    needsReviewCount++;
                    continue;
                }

                var request = new ExpenseCategoryPushRequest
                {
                    OperationId = item.OperationId,
                    OperationType = operationType,
                    Payload = new ExpenseCategoryPushPayload
                    {
                        LocalKey = pending.LocalKey,
                        ServerId = pending.ServerId,
                        BaseServerVersion = pending.BaseServerVersion,
                        CategoryName = pending.CategoryName,
                        Description = pending.Description,
                        IsCountable = pending.IsCountable,
                        IsCountableInAccountSummeryReport = pending.IsCountableInAccountSummeryReport
                    }
                };

                // The slug is escaped because it becomes a URL path segment.
                var tenantSlug = Uri.EscapeDataString(
                    _authSession.TenantSlug);

                var url =
                    $"api/app/{tenantSlug}/sync/reference/expense-categories/push";

                try
                {
                    // The attempt is counted and saved before the request, so it is recorded even
                    // when the call throws. Clearing LastError drops the message left by the
                    // previous try.
                    item.AttemptCount++;
                    item.LastAttemptAtUtc = DateTime.UtcNow;
                    item.LastError = null;

                    await db.UpdateAsync(item);

                    using var response =
                        await _apiClient.PostJsonAsync(
                            url,
                            request,
                            true,
                            cancellationToken);

                    if (response.IsSuccessStatusCode)
                    {
                        var ack = await ApiClient.ReadJsonOrNullAsync<ExpenseCategoryPushResponse>(response, cancellationToken);

                        // A 2xx reply counts only if Success is set and ServerId is positive, even
                        // for a Delete. Otherwise the item stays Pending with this error, is not
                        // counted, and is retried on a later run.
                        if (ack == null ||
                            !ack.Success ||
                            !ack.ServerId.HasValue ||
                            ack.ServerId.Value <= 0)
                        {
                            item.LastError =
                                "Invalid Expense Category push response.";

                            await db.UpdateAsync(item);
                            continue;
                        }

                        // Each handler deletes the queue item inside its own transaction, so an
                        // acknowledged item is not sent again.
                        if (operationType == "Create")
                        {
                            await ApplyCreateAckAsync(
                                db,
                                item,
                                pending,
                                ack.ServerId.Value,
                                ack.ChangedTicks);
                        }
                        else if (operationType == "Update")
                        {
                            await ApplyUpdateAckAsync(
                                db,
                                item,
                                pending,
                                ack.ServerId.Value,
                                ack.ChangedTicks);
                        }
                        else
                        {
                            await ApplyDeleteAckAsync(
                                db,
                                item,
                                pending);
                        }

                        pushedCount++;
                        continue;
                    }

                    // Authorization failures end the whole run, because later items use the same
                    // session. The item keeps Pending status and LastError, so a later run retries
                    // it.
                    if (response.StatusCode == HttpStatusCode.Unauthorized ||
                        response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        var message =
                            response.StatusCode == HttpStatusCode.Unauthorized
                            ? "Authentication expired. Please login again."
                            : "You do not have permission to synchronize this Expense Category.";

                        // A refused Delete clears the local deleted flag, since the server did not
                        // remove the category.
                        if (operationType == "Delete")
                            await RestoreDeletedAsync(
                                db,
                                pending.LocalKey);

                        item.LastError = message;
                        await db.UpdateAsync(item);

                        return ExpenseCategoryPushResult.Fail(
                            message,
                            pushedCount,
                            needsReviewCount);
                    }

                    // The error body is read once here for the conflict, rejection and generic
                    // branches. It is null when the body is not a readable SyncErrorResponse.
                    var error = await ReadErrorAsync(response, cancellationToken);

                    if (response.StatusCode == HttpStatusCode.Conflict)
                    {
                        // The lifted comparison is false when error or ServerVersion is null, so a
                        // rebase happens only with a positive version from the server.
                        if (error?.ServerVersion > 0)
                        {
                            // Example: a 409 with ServerVersion 900 sets the matching row's
                            // LastChangedTicks to 900 before the item is flagged for review.
                            await RebaseLocalVersionAsync(
                                db,
                                pending.LocalKey,
                                error.ServerVersion.Value);
                        }

                        if (operationType == "Delete")
                        {
                            await RestoreDeletedAsync(
                                db,
                                pending.LocalKey);
                        }

                        await MarkNeedsReviewAsync(
                            db,
                            item,
                            error?.Message ??
                                "Expense Category was changed on server.");

                        needsReviewCount++;
                        continue;
                    }

                    // 400 and 404 are treated as final rejections, so the item goes to review
                    // instead of being retried.
                    if (response.StatusCode == HttpStatusCode.BadRequest ||
                        response.StatusCode == HttpStatusCode.NotFound)
                    {
                        if (operationType == "Delete")
                        {
                            await RestoreDeletedAsync(
                                db,
                                pending.LocalKey);
                        }

                        await MarkNeedsReviewAsync(
                            db,
                            item,
                            error?.Message ??
                                $"Expense Category rejected ({(int)response.StatusCode}).");

                        needsReviewCount++;
                        continue;
                    }

                    // Any other status, such as 500, leaves the item Pending with this error and
                    // moves on to the next item. A later run retries it.
                    item.LastError =
                        error?.Message ??
                            $"Server error ({(int)response.StatusCode}).";

                    await db.UpdateAsync(item);
                    continue;
                }
                catch (HttpRequestException)
                {
                    // Losing the connection ends the run and leaves this item Pending with the
                    // error recorded.
                    item.LastError = "Unable to connect to server.";

                    await db.UpdateAsync(item);

                    return ExpenseCategoryPushResult.Fail(
                        "Unable to connect to server.",
                        pushedCount,
                        needsReviewCount);
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Only a timeout reaches this handler. A cancellation the caller asked for
                    // passes out of the method.
                    item.LastError = "Expense Category synchronization timed out.";
                    await db.UpdateAsync(item);

                    return ExpenseCategoryPushResult.Fail(
                        "Expense Category synchronization timed out.",
                        pushedCount,
                        needsReviewCount);
                }
            }

            return ExpenseCategoryPushResult.Ok(
                pushedCount,
                needsReviewCount);
        }

        /// <summary>
        /// Moves a category the server just created from its temporary local key to the server ID,
        /// and rewrites every local reference to the old key in the same transaction. Example:
        /// local key 7 acknowledged as server ID 42 deletes row 7, inserts it as 42, and points
        /// expenses and Expense queue payloads that used 7 at 42.
        /// </summary>
        private static async Task ApplyCreateAckAsync(
            SQLite.SQLiteAsyncConnection db,
            SyncQueueItem queueItem,
            ExpenseCategoryPendingPayload payload,
            int serverId,
            long changedTicks)
        {
            await db.RunInTransactionAsync(connection =>
            {
                var oldKey = payload.LocalKey;

                var localCategory = connection.Find<LocalExpenseCategory>(oldKey);

                // When a row already exists under the server ID, that row is kept and the local
                // copy is not inserted, so the local copy's field values are dropped.
                var existing = connection.Find<LocalExpenseCategory>(serverId);

                if (localCategory != null)
                {
                    // PK changes -> must rebuild row
                    connection.Delete<LocalExpenseCategory>(oldKey);

                    localCategory.ServerId = serverId;
                    localCategory.LastChangedTicks = changedTicks;
                    localCategory.IsDeletedLocally = false;

                    if (existing == null)
                    {
                        connection.Insert(localCategory);
                    }
                    else
                    {
                        // Math.Max keeps the newer of the stored version and the acknowledged one.
                        existing.LastChangedTicks =
                            Math.Max(existing.LastChangedTicks, changedTicks);

                        existing.IsDeletedLocally = false;

                        connection.Update(existing);
                    }
                }
                else if (existing != null)
                {
                    existing.LastChangedTicks =
                        Math.Max(existing.LastChangedTicks, changedTicks);

                    existing.IsDeletedLocally = false;

                    connection.Update(existing);
                }

                // Expenses that point at the temporary key move to the server ID whether or not a
                // category row was found.
                var expenses = connection.Table<LocalExpense>()
                    .Where(x => x.ExpCategoryId == oldKey)
                    .ToList();

                foreach (var e in expenses)
                {
                    e.ExpCategoryId = serverId;
                    connection.Update(e);
                }

                var queueItems = connection.Table<SyncQueueItem>()
                    .Where(x => x.Module == "Expense")
                    .ToList();

                foreach (var item in queueItems)
                {
                    // Only Pending and NeedsReview Expense items are rewritten; items with any
                    // other status are skipped.
                    if (item.Status != "Pending" && item.Status != "NeedsReview")
                        continue;

                    ExpensePendingPayload? exp;

                    try
                    {
                        exp = JsonSerializer.Deserialize<ExpensePendingPayload>(item.PayloadJson);
                    }
                    catch
                    {
                        // An unreadable Expense payload is skipped here rather than failing the
                        // whole acknowledgement.
                        continue;
                    }

                    if (exp != null && exp.ExpCategoryId == oldKey)
                    {
                        exp.ExpCategoryId = serverId;

                        item.PayloadJson =
                            JsonSerializer.Serialize(exp);

                        connection.Update(item);
                    }
                }

                // Deleting the queue item inside the transaction ties it to the re-key. If any
                // step throws, the rollback keeps the item queued as well.
                connection.Delete(queueItem);
            });
        }

        /// <summary>
        /// Finds the category by its local key and falls back to the server ID when the two differ.
        /// A row already re-keyed by a create acknowledgement is still found.
        /// </summary>
        private static async Task ApplyUpdateAckAsync(
            SQLite.SQLiteAsyncConnection db,
            SyncQueueItem queueItem,
            ExpenseCategoryPendingPayload payload,
            int serverId,
            long changedTicks)
        {
            await db.RunInTransactionAsync(connection =>
            {
                var category =
                    connection.Find<LocalExpenseCategory>(payload.LocalKey)
                    ??
                    (payload.LocalKey != serverId
                        ? connection.Find<LocalExpenseCategory>(serverId)
                        : null);

                if (category != null)
                {
                    // The acknowledged version replaces the stored one outright, unlike the
                    // Math.Max merge used for creates.
                    category.LastChangedTicks = changedTicks;

                    category.IsDeletedLocally = false;

                    connection.Update(category);
                }

                // The queue item is removed even when no local row was found.
                connection.Delete(queueItem);
            });
        }

        /// <summary>
        /// Deletes the local row for an acknowledged delete by its local key, if the row is still
        /// there, together with the queue item.
        /// </summary>
        private static async Task ApplyDeleteAckAsync(
            SQLite.SQLiteAsyncConnection db,
            SyncQueueItem queueItem,
            ExpenseCategoryPendingPayload payload)
        {
            await db.RunInTransactionAsync(connection =>
            {
                var category =
                    connection.Find<LocalExpenseCategory>(
                        payload.LocalKey);

                if (category != null)
                    connection.Delete(category);

                connection.Delete(queueItem);
            });
        }

        /// <summary>
        /// Clears IsDeletedLocally after the server refused a delete, matching the row whose
        /// ServerId equals the given key. Does nothing when no row matches or the row is not marked
        /// deleted.
        /// </summary>
        private static async Task RestoreDeletedAsync(
            SQLite.SQLiteAsyncConnection db,
            int localKey)
        {
            var category =
                await db.Table<LocalExpenseCategory>()
                    .Where(x => x.ServerId == localKey)
                    .FirstOrDefaultAsync();

            if (category == null || !category.IsDeletedLocally)
                return;

            category.IsDeletedLocally = false;

            await db.UpdateAsync(category);
        }

        /// <summary>
        /// Takes the server's version as the row's LastChangedTicks after a conflict, matching on
        /// ServerId equal to the given key. A missing row is ignored.
        /// </summary>
        private static async Task RebaseLocalVersionAsync(
            SQLite.SQLiteAsyncConnection db,
            int localKey,
            long serverVersion)
        {
            var category =
                await db.Table<LocalExpenseCategory>()
                    .Where(x => x.ServerId == localKey)
                    .FirstOrDefaultAsync();

            if (category == null)
                return;

            category.LastChangedTicks = serverVersion;

            await db.UpdateAsync(category);
        }

        /// <summary>
        /// Moving the item out of Pending keeps later runs from selecting it. AttemptCount is not
        /// changed here.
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
        /// Any failure to read or parse the body gives null, so callers use their default messages.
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
}
