/*
 * Keeps expense categories in the local SQLite store and records each change in the shared sync
 * queue for later upload. Paging, searching and loading for edit read only rows that are not
 * flagged deleted. Saves and deletes run one at a time under a semaphore, validate their input,
 * then write the category row and its queue row in one transaction. New categories get negative
 * keys in ServerId until a server id exists, and FindQueueAsync matches queue rows back to a
 * category through the LocalKey in their JSON payload. Deleting a category that has a negative key
 * also removes its dependent local expenses and their queued changes.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Expense;
using Mirelin.Maui.Models.ExpenseCategory;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;

namespace Mirelin.Maui.Services.ExpenseCategory;

public sealed class ExpenseCategoryLocalService
{
    /// <summary>
    /// Module value stored on this service's queue rows and used to find them again.
    /// </summary>
    private const string ModuleName = "ExpenseCategory";

    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Lets only one SaveAsync or DeleteAsync run at a time in this instance, so two new categories
    /// cannot compute the same negative key and each queue check sees the last committed write.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public ExpenseCategoryLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Loads every live category, then filters, sorts and pages in memory. TotalCount counts rows
    /// before the search and FilteredCount counts them after.
    /// </summary>
    public async Task<ExpenseCategoryPagedResult> GetPagedListAsync(
        int page,
        int pageSize = 10,
        string? search = null)
    {
        page = Math.Max(1, page);
        // Page size is clamped to 1..100, and zero or negative falls back to 10. For example, 250
        // becomes 100 and -3 becomes 10.
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);

        var db = await _localDatabase.GetConnectionAsync();
        var rows = await db.Table<LocalExpenseCategory>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();

        var totalCount = rows.Count;
        IEnumerable<LocalExpenseCategory> filtered = rows;

        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            // The search matches text fields case-insensitively and also the Yes/No wording of the
            // two flags, so searching "yes" finds categories with either flag set.
            filtered = filtered.Where(x =>
                x.CategoryName.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                x.Description.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                (x.AddedByName ?? string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase) ||
                (x.IsCountable ? "Yes" : "No").Contains(value, StringComparison.OrdinalIgnoreCase) ||
                (x.IsCountableInAccountSummeryReport ? "Yes" : "No").Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        var filteredRows = filtered
            .OrderByDescending(x => x.ServerId)
            .ToList();
        var filteredCount = filteredRows.Count;
        // There is always at least one page, even when nothing matches. For example, 23 rows at
        // page size 10 give 3 pages, and a requested page 5 is pulled back to 3.
        var totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));
        if (page > totalPages)
        {
            page = totalPages;
        }

        var items = filteredRows
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new ExpenseCategoryListItem
            {
                ServerId = x.ServerId,
                CategoryName = x.CategoryName,
                Description = x.Description,
                IsCountable = x.IsCountable,
                IsCountableInAccountSummeryReport = x.IsCountableInAccountSummeryReport,
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime
            })
            .ToList();

        return new ExpenseCategoryPagedResult
        {
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Returns null when no live category has this key. Negative local keys for unsynced categories
    /// are looked up the same way.
    /// </summary>
    public async Task<ExpenseCategoryEditModel?> GetForEditAsync(int serverId)
    {
        var db = await _localDatabase.GetConnectionAsync();

        var category = await db.Table<LocalExpenseCategory>()
            .Where(x => x.ServerId == serverId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        if (category is null)
        {
            return null;
        }

        return new ExpenseCategoryEditModel
        {
            ServerId = category.ServerId,
            CategoryName = category.CategoryName,
            Description = category.Description,
            IsCountable = category.IsCountable,
            IsCountableInAccountSummeryReport = category.IsCountableInAccountSummeryReport
        };
    }

    /// <summary>
    /// A ServerId of 0 creates a new category; any other value edits the live category with that
    /// key. Validation failures return before anything is written.
    /// </summary>
    public async Task<ExpenseCategorySaveResult> SaveAsync(ExpenseCategoryEditModel model)
    {
        await _writeLock.WaitAsync();

        try
        {
            var db = await _localDatabase.GetConnectionAsync();

            // The trimmed values are both validated and stored, so the length limits apply after
            // trimming.
            var name = model.CategoryName?.Trim() ?? string.Empty;
            var description = model.Description?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(name))
            {
                return ExpenseCategorySaveResult.Fail("Category Name is required.");
            }

            if (name.Length > 100)
            {
                return ExpenseCategorySaveResult.Fail("Category Name cannot exceed 100 characters.");
            }

            if (string.IsNullOrWhiteSpace(description))
            {
                return ExpenseCategorySaveResult.Fail("Description is required.");
            }

            if (description.Length > 500)
            {
                return ExpenseCategorySaveResult.Fail("Description cannot exceed 500 characters.");
            }

            // Deleted categories are loaded too, so a new negative key is below every key still
            // stored.
            var allCategories = await db.Table<LocalExpenseCategory>().ToListAsync();
            var isNew = model.ServerId == 0;
            SyncQueueItem? existingQueue = null;

            LocalExpenseCategory category;

            if (isNew)
            {
                var minLocal = allCategories.Count == 0 ? 0 : allCategories.Min(x => x.ServerId);
                // Keys count downward from -1. With existing keys 12, -1 and -4, the minimum is -4
                // and the new key is -5; with no negative keys the new key is -1.
                var localId = minLocal < 0 ? minLocal - 1 : -1;

                category = new LocalExpenseCategory
                {
                    ServerId = localId,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0,
                    IsDeletedLocally = false
                };
            }
            else
            {
                // A blank entity has ServerId 0, which the next check treats as not found.
                category = allCategories.FirstOrDefault(x => x.ServerId == model.ServerId && x.IsDeletedLocally == false)
                    ?? new LocalExpenseCategory();

                if (category.ServerId == 0)
                {
                    return ExpenseCategorySaveResult.Fail("Expense Category not found.");
                }

                existingQueue = await FindQueueAsync(db, category.ServerId);

                // An edit is refused once a Pending upload for this category has been attempted.
                if (existingQueue is not null &&
                    string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) &&
                    existingQueue.AttemptCount > 0)
                {
                    return ExpenseCategorySaveResult.Fail(
                        "This Expense Category has a previously attempted sync. Synchronize it first, then edit it.");
                }

                category.UpdatedDateTime = DateTime.Now;
                // AddedById and AddedByName are overwritten with the editing user on every update.
                category.AddedById = _authSession.UserId;
                category.AddedByName = CurrentUserDisplayName();
            }

            category.CategoryName = name;
            category.Description = description;
            category.IsCountable = model.IsCountable;
            category.IsCountableInAccountSummeryReport = model.IsCountableInAccountSummeryReport;
            category.IsDeletedLocally = false;

            var pendingPayload = BuildPendingPayload(category);
            var payloadJson = JsonSerializer.Serialize(pendingPayload);
            // The operation type is chosen by the sign of the key, so editing an unsynced category
            // still queues a Create that carries the latest values.
            var operationType = category.ServerId < 0 ? "Create" : "Update";

            // A NeedsReview row is deleted and replaced by a fresh row, while a Pending row is
            // rewritten in place.
            var replaceNeedsReviewQueue = existingQueue is not null &&
                string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);

            await db.RunInTransactionAsync(connection =>
            {
                if (isNew)
                {
                    connection.Insert(category);
                }
                else
                {
                    connection.Update(category);
                }

                // Rewriting keeps the existing row's OperationId, AttemptCount and CreatedAtUtc
                // and swaps in the new operation and payload.
                if (existingQueue is not null && !replaceNeedsReviewQueue)
                {
                    existingQueue.OperationType = operationType;
                    existingQueue.PayloadJson = payloadJson;
                    existingQueue.Status = "Pending";
                    existingQueue.LastError = null;
                    existingQueue.LastAttemptAtUtc = null;
                    connection.Update(existingQueue);
                    return;
                }

                if (existingQueue is not null)
                {
                    // Deleting the conflicted row leaves the new Pending row as the only queued
                    // operation for this category.
                    connection.Delete(existingQueue);
                }

                var queueItem = new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = operationType,
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow
                };

                connection.Insert(queueItem);
            });

            // Returns the key that was written, which is negative for a category not yet synced.
            return ExpenseCategorySaveResult.Ok(category.ServerId);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// A missing key fails. A category already flagged deleted returns Ok without changes, so a
    /// repeated delete also succeeds.
    /// </summary>
    public async Task<ExpenseCategoryDeleteResult> DeleteAsync(int serverId)
    {
        await _writeLock.WaitAsync();

        try
        {
            var db = await _localDatabase.GetConnectionAsync();

            var category = await db.Table<LocalExpenseCategory>()
                .Where(x => x.ServerId == serverId)
                .FirstOrDefaultAsync();

            if (category is null)
            {
                return ExpenseCategoryDeleteResult.Fail("Expense Category not found.");
            }

            if (category.IsDeletedLocally)
            {
                return ExpenseCategoryDeleteResult.Ok();
            }

            var existingQueue = await FindQueueAsync(db, serverId);

            if (existingQueue is not null &&
                string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                return ExpenseCategoryDeleteResult.Fail(
                    "This Expense Category has a sync conflict. Resolve synchronization before deleting it.");
            }

            if (existingQueue is not null &&
                string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) &&
                existingQueue.AttemptCount > 0)
            {
                return ExpenseCategoryDeleteResult.Fail(
                    "This Expense Category has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // Expenses reference categories by this same key, so a negative key finds the expenses
            // tied to the unsynced category.
            var relatedExpenses = await db.Table<LocalExpense>()
                .Where(x => x.ExpCategoryId == serverId)
                .ToListAsync();

            // Expense queue rows are tied to the related expenses through the LocalId in their
            // payload, and only Pending and NeedsReview rows are kept.
            var allExpenseQueueRows = await db.Table<SyncQueueItem>()
                .Where(x => x.Module == "Expense")
                .ToListAsync();

            var relatedExpenseQueueRows = new List<SyncQueueItem>();
            var relatedExpenseLocalIds = relatedExpenses
                .Select(x => x.LocalId)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var row in allExpenseQueueRows)
            {
                if (row.Status is not ("Pending" or "NeedsReview"))
                {
                    continue;
                }

                try
                {
                    var payload = JsonSerializer.Deserialize<ExpensePendingPayload>(row.PayloadJson);
                    if (!string.IsNullOrWhiteSpace(payload?.LocalId) &&
                        relatedExpenseLocalIds.Contains(payload.LocalId))
                    {
                        relatedExpenseQueueRows.Add(row);
                    }
                }
                catch
                {
                    // Ignore corrupt queue rows here.
                }
            }

            // A negative key means the category has no server id, so no server delete is queued;
            // it is removed along with its dependent local expenses.
            if (category.ServerId < 0)
            {
                // The delete is blocked if any dependent expense already has a ServerId.
                if (relatedExpenses.Any(x => x.ServerId.HasValue))
                {
                    return ExpenseCategoryDeleteResult.Fail(
                        "This pending Expense Category is used by an existing Expense. Synchronize or change that Expense first.");
                }

                // Dependent expense queue rows are discarded only if every one of them is an
                // untried Pending row.
                if (relatedExpenseQueueRows.Any(x => x.Status == "NeedsReview" || x.AttemptCount > 0))
                {
                    return ExpenseCategoryDeleteResult.Fail(
                        "A dependent Expense has already been synchronized or needs review. Synchronize it first.");
                }

                // Expense queue rows, expenses, the category's own queue row and the category are
                // all removed in one transaction.
                await db.RunInTransactionAsync(connection =>
                {
                    foreach (var queueRow in relatedExpenseQueueRows)
                    {
                        connection.Delete(queueRow);
                    }

                    foreach (var expense in relatedExpenses)
                    {
                        connection.Delete(expense);
                    }

                    if (existingQueue is not null)
                    {
                        connection.Delete(existingQueue);
                    }

                    connection.Delete(category);
                });

                return ExpenseCategoryDeleteResult.Ok();
            }

            // A synced category stays blocked while any change to a dependent expense is still
            // queued.
            if (relatedExpenseQueueRows.Count > 0)
            {
                return ExpenseCategoryDeleteResult.Fail(
                    "This Expense Category has pending Expense changes. Synchronize or remove those Expenses first.");
            }

            // The flag is set before the payload is built. The category row is kept as a
            // soft-deleted row rather than removed.
            category.IsDeletedLocally = true;

            var pendingPayload = BuildPendingPayload(category);
            var payloadJson = JsonSerializer.Serialize(pendingPayload);
            // Any earlier Pending row for this category is dropped in the same transaction,
            // leaving the Delete as its only queued operation.
            await db.RunInTransactionAsync(connection =>
            {
                connection.Update(category);

                if (existingQueue is not null)
                {
                    connection.Delete(existingQueue);
                }

                var queueItem = new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = "Delete",
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow
                };

                connection.Insert(queueItem);
            });

            return ExpenseCategoryDeleteResult.Ok();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Returns the first Pending or NeedsReview row of this module whose payload LocalKey equals
    /// the key, or null. Rows with any other status are skipped.
    /// </summary>
    private async Task<SyncQueueItem?> FindQueueAsync(SQLiteAsyncConnection db, int localKey)
    {
        var queueRows = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName)
            .ToListAsync();

        foreach (var row in queueRows)
        {
            if (row.Status is not ("Pending" or "NeedsReview"))
            {
                continue;
            }

            try
            {
                var payload = JsonSerializer.Deserialize<ExpenseCategoryPendingPayload>(row.PayloadJson);
                if (payload is not null && payload.LocalKey == localKey)
                {
                    return row;
                }
            }
            catch
            {
                // Ignore corrupt queue rows here.
            }
        }

        return null;
    }

    /// <summary>
    /// LocalKey keeps the key even when it is negative, while ServerId is null for any key not
    /// above zero. For example, -3 gives LocalKey -3 and ServerId null.
    /// </summary>
    private static ExpenseCategoryPendingPayload BuildPendingPayload(LocalExpenseCategory category)
    {
        return new ExpenseCategoryPendingPayload
        {
            LocalKey = category.ServerId,
            ServerId = category.ServerId > 0 ? category.ServerId : null,
            BaseServerVersion = category.LastChangedTicks,
            CategoryName = category.CategoryName,
            Description = category.Description,
            IsCountable = category.IsCountable,
            IsCountableInAccountSummeryReport = category.IsCountableInAccountSummeryReport
        };
    }

    /// <summary>
    /// Uses the full name, then the email, and falls back to "Unknown" when there is no current
    /// user or both values are blank.
    /// </summary>
    private string CurrentUserDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_authSession.Current?.FullName))
        {
            return _authSession.Current.FullName;
        }

        return string.IsNullOrWhiteSpace(_authSession.Current?.Email)
            ? "Unknown"
            : _authSession.Current.Email;
    }
}
