/*
 * Keeps stores in the local SQLite database and queues every change for a later sync. Reads for
 * the paged list and the edit form come straight from the LocalStore table. SaveAsync and
 * DeleteAsync run one at a time under a shared semaphore, and each writes the store row and its
 * SyncQueueItem in one transaction. A new store gets a negative key until it has a server id.
 * Queue entries are tied to a store only through the LocalKey inside their JSON payload, which
 * FindQueueAsync reads back. A store whose pending queue entry has already been attempted can't be
 * edited or deleted.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Location;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Auth;
using SQLite;

namespace Mirelin.Maui.Services.Store;

public sealed class StoreLocalService
{
    private const string ModuleName = "Store";

    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Has a single permit, so a save or delete on this instance finishes its duplicate check, key
    /// choice and queue lookup before another write can change the table.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public StoreLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    public async Task<StorePagedResult> GetPagedListAsync(
        int page,
        int pageSize = 10,
        string? search = null)
    {
        // The page is raised to at least 1. A page size of zero or less becomes 10, and anything
        // above 100 is capped at 100.
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);

        var db = await _localDatabase.GetConnectionAsync();
        // Loads the whole table, then searches, sorts and pages in memory. TotalCount is taken
        // here, before the search, while FilteredCount is taken after it.
        var all = await db.Table<LocalStore>().ToListAsync();
        var totalCount = all.Count;

        IEnumerable<LocalStore> query = all;

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed term matches as a case-insensitive substring of any listed field.
            // PhoneNumber is searched, though it isn't copied into the list item.
            var value = search.Trim();
            query = query.Where(x =>
                Contains(x.StoreName, value) ||
                Contains(x.Email, value) ||
                Contains(x.PhoneNumber, value) ||
                Contains(x.Country, value) ||
                Contains(x.City, value) ||
                Contains(x.ZipCode, value) ||
                Contains(x.AddedByName, value));
        }

        // Puts the newest stores first, and breaks ties on the added time by the higher ServerId.
        var filtered = query.OrderByDescending(x => x.AddedDateTime).ThenByDescending(x => x.ServerId).ToList();
        var filteredCount = filtered.Count;
        // For example, 23 matches with a page size of 10 give 3 pages. Zero matches still give 1
        // page, so that case returns page 1 with no items.
        var totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));
        // A page past the end is pulled back to the last page instead of returning an empty list.
        if (page > totalPages)
        {
            page = totalPages;
        }

        var items = filtered
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new StoreListItem
            {
                ServerId = x.ServerId,
                StoreName = x.StoreName,
                Email = x.Email,
                Country = x.Country,
                City = x.City,
                ZipCode = x.ZipCode,
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime,
            })
            .ToList();

        return new StorePagedResult
        {
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages,
        };
    }

    public async Task<StoreEditModel?> GetForEditAsync(int serverId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var store = await db.Table<LocalStore>().Where(x => x.ServerId == serverId).FirstOrDefaultAsync();
        if (store is null)
        {
            // An unknown id gives null rather than an empty model.
            return null;
        }

        return new StoreEditModel
        {
            ServerId = store.ServerId,
            StoreName = store.StoreName,
            Email = store.Email,
            PhoneNumber = store.PhoneNumber,
            Country = store.Country,
            City = store.City,
            ZipCode = store.ZipCode,
        };
    }

    public async Task<LocationSaveResult> SaveAsync(StoreEditModel model)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // Normalize turns a null name or phone into a trimmed empty string, so the blank
            // checks below catch it. It also turns blank optional fields into null.
            Normalize(model);

            if (string.IsNullOrWhiteSpace(model.StoreName))
            {
                return LocationSaveResult.Fail("StoreName Name is required");
            }

            if (string.IsNullOrWhiteSpace(model.PhoneNumber))
            {
                return LocationSaveResult.Fail("Phone Number is required");
            }

            var all = await db.Table<LocalStore>().ToListAsync();
            // Trims the stored names and compares them without case, skipping the store being
            // edited. For example, a stored " Main " clashes with a new "main".
            var duplicate = all.Any(x =>
                x.ServerId != model.ServerId &&
                string.Equals(x.StoreName.Trim(), model.StoreName, StringComparison.OrdinalIgnoreCase));

            if (duplicate)
            {
                return LocationSaveResult.Fail("Store with this name already exists.");
            }

            var isNew = model.ServerId == 0;
            SyncQueueItem? existingQueue = null;
            LocalStore store;

            if (isNew)
            {
                // New keys go below the smallest existing ServerId. For keys 5, -1 and -3 the
                // minimum is -3, so the new key is -4. For keys 5 and 8 only, or an empty table,
                // the new key is -1.
                var nextLocalKey = all.Count == 0 ? 0 : all.Min(x => x.ServerId);
                var localKey = nextLocalKey < 0 ? nextLocalKey - 1 : -1;
                store = new LocalStore
                {
                    ServerId = localKey,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0,
                };
            }
            else
            {
                // If the id isn't found, the fallback LocalStore is relied on to have ServerId 0,
                // which turns the lookup into the "not found" result.
                store = all.FirstOrDefault(x => x.ServerId == model.ServerId) ?? new LocalStore();
                if (store.ServerId == 0)
                {
                    return LocationSaveResult.Fail("Store not found.");
                }

                existingQueue = await FindQueueAsync(db, store.ServerId);
                // A Pending entry that has never been attempted is rewritten in place further
                // down. Once it has been attempted, editing is refused.
                if (existingQueue is not null
                    && string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase)
                    && existingQueue.AttemptCount > 0)
                {
                    return LocationSaveResult.Fail("This Store has a previously attempted sync. Synchronize it first, then edit it.");
                }

                store.UpdatedDateTime = DateTime.Now;
                store.AddedById = _authSession.UserId;
                store.AddedByName = CurrentUserDisplayName();
            }

            store.StoreName = model.StoreName;
            store.Email = NullIfBlank(model.Email);
            store.PhoneNumber = model.PhoneNumber;
            store.Country = NullIfBlank(model.Country);
            store.City = NullIfBlank(model.City);
            store.ZipCode = NullIfBlank(model.ZipCode);
            // Built after the fields are assigned, so the payload carries the new values.
            // BaseServerVersion comes from LastChangedTicks, which is 0 for a new store.
            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(store));
            // A negative key means the store has no server id yet, so even an edit of it stays a
            // Create.
            var operationType = store.ServerId < 0 ? "Create" : "Update";
            // An entry in NeedsReview is not updated. It is deleted and a fresh entry is queued,
            // with a new OperationId and zero attempts.
            var replaceNeedsReviewQueue = existingQueue is not null
                && string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);

            // The store row and the queue change commit or roll back together, so a row is never
            // saved without its matching queue update.
            await db.RunInTransactionAsync(connection =>
            {
                if (isNew)
                {
                    connection.Insert(store);
                }
                else
                {
                    connection.Update(store);
                }

                // An unattempted Pending entry is reused: its type and payload are replaced and
                // its error and attempt time are cleared, so only one operation stays queued for
                // the store.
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
                    connection.Delete(existingQueue);
                }

                // Reached when no entry was found, or after the NeedsReview entry was deleted.
                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = operationType,
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow,
                });
            });

            // Returns the store's key, which is negative for a store not yet on the server.
            return LocationSaveResult.Ok(store.ServerId);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<LocationDeleteResult> DeleteAsync(int serverId)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var store = await db.Table<LocalStore>().Where(x => x.ServerId == serverId).FirstOrDefaultAsync();
            if (store is null)
            {
                return LocationDeleteResult.Fail("Store not found.");
            }

            // Deletion is refused while any sale, sale return, quotation or expense has this
            // StoreId.
            if (await IsInUseAsync(db, serverId))
            {
                return LocationDeleteResult.Fail("Store cannot be deleted because it is currently in use.");
            }

            var existingQueue = await FindQueueAsync(db, serverId);
            if (existingQueue is not null
                && string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase)
                && existingQueue.AttemptCount > 0)
            {
                return LocationDeleteResult.Fail("This Store has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // A negative key means the store never reached the server. The row and its queue entry
            // are simply removed, and no Delete is queued.
            if (store.ServerId < 0)
            {
                await db.RunInTransactionAsync(connection =>
                {
                    if (existingQueue is not null)
                    {
                        connection.Delete(existingQueue);
                    }

                    connection.Delete(store);
                });
                return LocationDeleteResult.Ok();
            }

            // For a store the server knows, the payload is taken before the row is removed. It
            // carries the last values and BaseServerVersion for the Delete operation.
            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(store));

            await db.RunInTransactionAsync(connection =>
            {
                connection.Delete(store);
                // Any earlier unattempted or NeedsReview entry is dropped, so the Delete replaces
                // it rather than following it.
                if (existingQueue is not null)
                {
                    connection.Delete(existingQueue);
                }

                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = ModuleName,
                    OperationType = "Delete",
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow,
                });
            });

            return LocationDeleteResult.Ok();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Checks the sales, sale returns, quotations and expenses tables in that order, and returns as
    /// soon as one has a row for the store.
    /// </summary>
    private static async Task<bool> IsInUseAsync(SQLiteAsyncConnection db, int storeId)
    {
        var salesCount = await db.Table<LocalSale>().Where(x => x.StoreId == storeId).CountAsync();
        if (salesCount > 0)
        {
            return true;
        }

        var returnsCount = await db.Table<LocalSaleReturn>().Where(x => x.StoreId == storeId).CountAsync();
        if (returnsCount > 0)
        {
            return true;
        }

        var quotationsCount = await db.Table<LocalQuotation>().Where(x => x.StoreId == storeId).CountAsync();
        if (quotationsCount > 0)
        {
            return true;
        }

        var expensesCount = await db.Table<LocalExpense>().Where(x => x.StoreId == storeId).CountAsync();
        return expensesCount > 0;
    }

    private async Task<SyncQueueItem?> FindQueueAsync(SQLiteAsyncConnection db, int localKey)
    {
        // Reads every Store-module entry and skips those not in Pending or NeedsReview. It returns
        // the first entry whose payload LocalKey equals the key, or null.
        var pending = await db.Table<SyncQueueItem>().Where(x => x.Module == ModuleName).ToListAsync();
        foreach (var item in pending)
        {
            if (item.Status != "Pending" && item.Status != "NeedsReview")
            {
                continue;
            }

            try
            {
                // A payload that can't be deserialized is skipped, so one bad row doesn't stop the
                // scan.
                var payload = JsonSerializer.Deserialize<StorePendingPayload>(item.PayloadJson);
                if (payload?.LocalKey == localKey)
                {
                    return item;
                }
            }
            catch
            {
            }
        }

        return null;
    }

    private static StorePendingPayload BuildPendingPayload(LocalStore store)
    {
        // LocalKey always holds the row's ServerId. The payload's ServerId is null for a store
        // whose key isn't positive.
        return new StorePendingPayload
        {
            LocalKey = store.ServerId,
            ServerId = store.ServerId > 0 ? store.ServerId : null,
            BaseServerVersion = store.LastChangedTicks,
            StoreName = store.StoreName,
            Email = store.Email,
            PhoneNumber = store.PhoneNumber,
            Country = store.Country,
            City = store.City,
            ZipCode = store.ZipCode,
            AddedDateTime = store.AddedDateTime,
            UpdatedDateTime = store.UpdatedDateTime,
            AddedById = store.AddedById,
            AddedByName = store.AddedByName,
        };
    }

    private static void Normalize(StoreEditModel model)
    {
        model.StoreName = model.StoreName?.Trim() ?? string.Empty;
        model.Email = NullIfBlank(model.Email);
        model.PhoneNumber = model.PhoneNumber?.Trim() ?? string.Empty;
        model.Country = NullIfBlank(model.Country);
        model.City = NullIfBlank(model.City);
        model.ZipCode = NullIfBlank(model.ZipCode);
    }

    private string CurrentUserDisplayName()
    {
        // Uses the current user's full name, then their email, then "Unknown" when both are blank.
        return string.IsNullOrWhiteSpace(_authSession.Current?.FullName)
            ? (string.IsNullOrWhiteSpace(_authSession.Current?.Email) ? "Unknown" : _authSession.Current!.Email)
            : _authSession.Current!.FullName;
    }

    private static string? NullIfBlank(string? value)
    {
        // Trims non-blank values and turns blank ones into null.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static bool Contains(string? source, string value)
    {
        // A blank source never matches, so stores with null fields are skipped rather than
        // throwing.
        return !string.IsNullOrWhiteSpace(source) && source.Contains(value, StringComparison.OrdinalIgnoreCase);
    }
}
