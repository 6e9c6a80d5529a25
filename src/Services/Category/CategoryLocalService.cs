/*
 * Keeps categories in a local SQLite store and records every create, update and delete as an entry
 * in a sync queue for later upload. Reads skip rows flagged as locally deleted and count each
 * category's products in memory. Writes take one shared semaphore, validate the input, then change
 * the category row and its queue entry inside one transaction, so both commit or neither does.
 * Categories created offline get negative ids, and each queue payload's LocalKey links the entry
 * back to its row; FindCategoryQueueAsync finds that entry by deserializing the payloads.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Category;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Category
{
    public sealed class CategoryLocalService
    {
        private const string ModuleName = "Category";
        /// <summary>
        /// Queue statuses this service writes or treats as still open; SaveAsync and DeleteAsync
        /// compare them case-insensitively, FindCategoryQueueAsync compares them exactly.
        /// </summary>
        private const string StatusPending = "Pending";
        private const string StatusNeedsReview = "NeedsReview";
        private readonly LocalDatabase _localDatabase;
        private readonly AuthSession _authSession;
        /// <summary>
        /// Single-slot lock that runs SaveAsync and DeleteAsync one at a time, so negative-id
        /// allocation and the duplicate-name check cannot interleave within this instance.
        /// </summary>
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public CategoryLocalService(LocalDatabase localDatabase, AuthSession authSession)
        {
            _localDatabase = localDatabase;
            _authSession = authSession;
        }

        public async Task<CategoryPagedResult> GetPagedListAsync(int page, int pageSize = 10, string search = null)
        {
            // Page is raised to at least 1; a non-positive pageSize falls back to 10, and larger
            // sizes are capped at 100 (250 becomes 100).
            page = Math.Max(1, page);
            pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);

            // Whole tables are loaded, and filtering, sorting and paging run in memory over these
            // lists.
            var db = await _localDatabase.GetConnectionAsync();
            var categories = await db.Table<LocalCategory>()
                .Where(x => x.IsDeletedLocally == false)
                .ToListAsync();
            var products = await db.Table<LocalProduct>()
                .Where(x => x.IsDeletedLocally == false)
                .ToListAsync();

            // Product counts keyed by CategoryId; a category with no products gets 0 through
            // GetValueOrDefault below.
            var productCounts = products
                .GroupBy(x => x.CategoryId)
                .ToDictionary(x => x.Key, x => x.Count());

            // TotalCount is taken before the search filter, while FilteredCount is taken after it.
            var totalCount = categories.Count;
            IEnumerable<LocalCategory> filtered = categories;
            if (!string.IsNullOrWhiteSpace(search))
            {
                var value = search.Trim();
                // Case-insensitive substring match against the trimmed search text.
                filtered = filtered.Where(x => x.CategoryName.Contains(value, StringComparison.OrdinalIgnoreCase));
            }

            // Newest first; rows added at the same time are ordered by descending ServerId.
            var ordered = filtered
                .OrderByDescending(x => x.AddedDateTime)
                .ThenByDescending(x => x.ServerId)
                .ToList();

            var filteredCount = ordered.Count;
            // Example: 23 matches with pageSize 10 gives ceiling(2.3) = 3 pages, and 0 matches
            // still gives 1, so a requested page 5 is clamped to 3 and yields the last 3 items.
            var totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));
            if (page > totalPages)
            {
                page = totalPages;
            }

            var items = ordered
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .Select(x => new CategoryListItem
                {
                    ServerId = x.ServerId,
                    CategoryName = x.CategoryName,
                    Count = productCounts.GetValueOrDefault(x.ServerId, 0),
                    BonusPercent = x.BonusPercent,
                    ProfitPercent = x.ProfitPercent,
                    AddedByName = x.AddedByName,
                    AddedDateTime = x.AddedDateTime
                })
                .ToList();

            return new CategoryPagedResult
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
        /// Returns null when the row is missing or only flagged as deleted locally.
        /// </summary>
        public async Task<CategoryEditModel> GetForEditAsync(int serverId)
        {
            var db = await _localDatabase.GetConnectionAsync();
            var row = await db.Table<LocalCategory>()
                .Where(x => x.ServerId == serverId && x.IsDeletedLocally == false)
                .FirstOrDefaultAsync();

            if (row == null)
            {
                return null;
            }

            return new CategoryEditModel
            {
                ServerId = row.ServerId,
                CategoryName = row.CategoryName,
                ProfitPercent = row.ProfitPercent,
                BonusPercent = row.BonusPercent,
                PriceLocked = row.PriceLocked
            };
        }

        public async Task<CategorySaveResult> SaveAsync(CategoryEditModel model, bool customerBonusEnabled)
        {
            // Every early return below still passes through the finally block that releases the
            // lock.
            await _writeLock.WaitAsync();
            try
            {
                var db = await _localDatabase.GetConnectionAsync();
                // A null name becomes empty and fails the required check.
                var name = model.CategoryName?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(name))
                {
                    return CategorySaveResult.Fail("Category Name is required.");
                }

                if (name.Length > 100)
                {
                    return CategorySaveResult.Fail("Category Name cannot exceed 100 characters.");
                }

                if (model.ProfitPercent.HasValue && model.ProfitPercent.Value < 0)
                {
                    return CategorySaveResult.Fail("Profit % cannot be negative.");
                }

                // && binds tighter than ||, so both range checks apply only when the bonus feature
                // is on; a null BonusPercent passes because lifted comparisons with null are
                // false.
                if (customerBonusEnabled && model.BonusPercent is < 0 || customerBonusEnabled && model.BonusPercent > 100)
                {
                    return CategorySaveResult.Fail("Customer Bonus % must be between 0 and 100.");
                }

                // This list includes soft-deleted rows and is reused for the duplicate check, the
                // lowest-id search and finding the edited row; the duplicate check skips deleted
                // rows and the row being edited.
                var existingCategories = await db.Table<LocalCategory>().ToListAsync();
                if (existingCategories.Any(x =>
                        !x.IsDeletedLocally
                        && x.ServerId != model.ServerId
                        && string.Equals(x.CategoryName.Trim(), name, StringComparison.OrdinalIgnoreCase)))
                {
                    return CategorySaveResult.Fail("Category with this name already exists.");
                }

                var isNew = model.ServerId == 0;
                LocalCategory category;
                SyncQueueItem existingQueue = null;
                if (isNew)
                {
                    // A new id sits one below the lowest existing id when that id is negative, and
                    // is -1 otherwise. Example: ids {5, -1, -3} give -4; ids {5, 7} give -1.
                    var minServerId = existingCategories.Count == 0 ? 0 : existingCategories.Min(x => x.ServerId);
                    var newServerId = minServerId < 0 ? minServerId - 1 : -1;
                    category = new LocalCategory
                    {
                        ServerId = newServerId,
                        AddedDateTime = DateTime.Now,
                        AddedById = _authSession.UserId,
                        AddedByName = CurrentUserDisplayName(),
                        LastChangedTicks = 0,
                        IsDeletedLocally = false
                    };
                }
                else
                {
                    // A missing row is swapped for a blank LocalCategory, and the ServerId 0 check
                    // below reports it as not found.
                    category = existingCategories.FirstOrDefault(x => x.ServerId == model.ServerId && !x.IsDeletedLocally)
                               ?? new LocalCategory();
                    if (category.ServerId == 0)
                    {
                        return CategorySaveResult.Fail("Category not found.");
                    }

                    existingQueue = await FindCategoryQueueAsync(db, category.ServerId);
                    // A pending entry that has already been tried blocks edits until a sync
                    // settles it.
                    if (existingQueue != null && string.Equals(existingQueue.Status, StatusPending, StringComparison.OrdinalIgnoreCase) && existingQueue.AttemptCount > 0)
                    {
                        return CategorySaveResult.Fail("This Category has a previously attempted sync. Synchronize it first, then edit it.");
                    }

                    // Editing replaces AddedById and AddedByName with the current user but keeps
                    // AddedDateTime.
                    category.UpdatedDateTime = DateTime.Now;
                    category.AddedById = _authSession.UserId;
                    category.AddedByName = CurrentUserDisplayName();
                }

                category.CategoryName = name;
                category.ProfitPercent = model.ProfitPercent;
                // The bonus is cleared whenever the customer bonus feature is off.
                category.BonusPercent = customerBonusEnabled ? model.BonusPercent : null;
                category.PriceLocked = model.PriceLocked;
                category.IsDeletedLocally = false;

                var payload = BuildPendingPayload(category);
                var payloadJson = JsonSerializer.Serialize(payload);
                // A row whose id is still negative has never reached the server, so even an edit
                // queues a Create.
                var operationType = category.ServerId < 0 ? "Create" : "Update";

                // A NeedsReview entry is deleted and replaced by a fresh Pending one with a new
                // OperationId and zero attempts; a pending entry with zero attempts is updated in
                // place.
                var replaceNeedsReviewQueue = existingQueue != null && string.Equals(existingQueue.Status, StatusNeedsReview, StringComparison.OrdinalIgnoreCase);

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

                    // This return only leaves the transaction callback, and the in-place update
                    // keeps the entry's OperationId and CreatedAtUtc.
                    if (existingQueue != null && !replaceNeedsReviewQueue)
                    {
                        existingQueue.OperationType = operationType;
                        existingQueue.PayloadJson = payloadJson;
                        existingQueue.Status = StatusPending;
                        existingQueue.LastError = null;
                        existingQueue.LastAttemptAtUtc = null;
                        connection.Update(existingQueue);
                        return;
                    }

                    if (existingQueue != null)
                    {
                        connection.Delete(existingQueue);
                    }

                    connection.Insert(new SyncQueueItem
                    {
                        OperationId = Guid.NewGuid().ToString("N"),
                        Module = ModuleName,
                        OperationType = operationType,
                        PayloadJson = payloadJson,
                        Status = StatusPending,
                        AttemptCount = 0,
                        CreatedAtUtc = DateTime.UtcNow
                    });
                });

                // For a new category the returned id is the negative local id.
                return CategorySaveResult.Ok(category.ServerId);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async Task<CategoryDeleteResult> DeleteAsync(int serverId)
        {
            await _writeLock.WaitAsync();
            try
            {
                var db = await _localDatabase.GetConnectionAsync();
                // The lookup includes soft-deleted rows, so deleting an already deleted category
                // returns Ok again instead of not found.
                var category = await db.Table<LocalCategory>()
                    .Where(x => x.ServerId == serverId)
                    .FirstOrDefaultAsync();

                if (category == null)
                {
                    return CategoryDeleteResult.Fail("Category not found.");
                }

                if (category.IsDeletedLocally)
                {
                    return CategoryDeleteResult.Ok();
                }

                var productCount = await db.Table<LocalProduct>()
                    .Where(x => x.CategoryId == serverId && x.IsDeletedLocally == false)
                    .CountAsync();
                // Deletion is refused while any product that is not deleted still points at this
                // category.
                if (productCount > 0)
                {
                    return CategoryDeleteResult.Fail("Category cannot be deleted because it has associated Products.");
                }

                var existingQueue = await FindCategoryQueueAsync(db, serverId);
                if (existingQueue != null && string.Equals(existingQueue.Status, StatusPending, StringComparison.OrdinalIgnoreCase) && existingQueue.AttemptCount > 0)
                {
                    return CategoryDeleteResult.Fail("This Category has a previously attempted sync. Synchronize it first, then delete it.");
                }

                // A category that exists only locally is removed outright together with its queued
                // Create or Update, so nothing is sent to the server.
                if (category.ServerId < 0)
                {
                    await db.RunInTransactionAsync(connection =>
                    {
                        if (existingQueue != null)
                        {
                            connection.Delete(existingQueue);
                        }

                        connection.Delete(category);
                    });
                    return CategoryDeleteResult.Ok();
                }

                // A category the server knows is only flagged as deleted, and the flag is set
                // before the payload is built; any earlier open entry is replaced by a single
                // Delete entry.
                category.IsDeletedLocally = true;
                var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(category));

                await db.RunInTransactionAsync(connection =>
                {
                    connection.Update(category);

                    if (existingQueue != null)
                    {
                        connection.Delete(existingQueue);
                    }

                    connection.Insert(new SyncQueueItem
                    {
                        OperationId = Guid.NewGuid().ToString("N"),
                        Module = ModuleName,
                        OperationType = "Delete",
                        PayloadJson = payloadJson,
                        Status = StatusPending,
                        AttemptCount = 0,
                        CreatedAtUtc = DateTime.UtcNow
                    });
                });

                return CategoryDeleteResult.Ok();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// Scans every Category queue entry and returns the first Pending or NeedsReview one whose
        /// payload LocalKey matches, or null. Payloads that fail to deserialize are skipped.
        /// </summary>
        private async Task<SyncQueueItem> FindCategoryQueueAsync(SQLite.SQLiteAsyncConnection db, int localKey)
        {
            var items = await db.Table<SyncQueueItem>()
                .Where(x => x.Module == ModuleName)
                .ToListAsync();

            foreach (var item in items)
            {
                if (item.Status != StatusPending && item.Status != StatusNeedsReview)
                {
                    continue;
                }

                try
                {
                    var payload = JsonSerializer.Deserialize<CategoryPendingPayload>(item.PayloadJson);
                    if (payload != null && payload.LocalKey == localKey)
                    {
                        return item;
                    }
                }
                catch
                {
                    // Keep scanning.
                }
            }

            return null;
        }

        /// <summary>
        /// LocalKey is always the local id, while ServerId is filled only for positive ids and is
        /// null for rows that exist only locally. BaseServerVersion comes from LastChangedTicks,
        /// which is 0 for new rows.
        /// </summary>
        private static CategoryPendingPayload BuildPendingPayload(LocalCategory category)
        {
            return new CategoryPendingPayload
            {
                LocalKey = category.ServerId,
                ServerId = category.ServerId > 0 ? category.ServerId : null,
                BaseServerVersion = category.LastChangedTicks,
                CategoryName = category.CategoryName,
                BonusPercent = category.BonusPercent,
                ProfitPercent = category.ProfitPercent,
                PriceLocked = category.PriceLocked
            };
        }

        /// <summary>
        /// Prefers the full name, then the email, then "Unknown".
        /// </summary>
        private string CurrentUserDisplayName()
        {
            if (!string.IsNullOrWhiteSpace(_authSession.Current?.FullName))
            {
                return _authSession.Current!.FullName!;
            }

            return string.IsNullOrWhiteSpace(_authSession.Current?.Email)
                ? "Unknown"
                : _authSession.Current!.Email!;
        }
    }
}
