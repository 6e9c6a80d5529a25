/*
 * Keeps warehouse records in a local SQLite store and records each create, update or delete as a
 * Pending SyncQueueItem without calling any API from here. Reads load the whole LocalWarehouse
 * table, then search, sort and page it in memory. SaveAsync and DeleteAsync run one at a time
 * under a shared semaphore. Records added offline get negative IDs, and each queued JSON payload
 * carries that ID as LocalKey so FindQueueAsync can match a queue entry back to its warehouse. A
 * Pending entry that has already been attempted blocks further edits and deletes of that
 * warehouse.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Location;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Warehouse;

public sealed class WarehouseLocalService
{
    /// <summary>
    /// Tags this service's rows in the shared sync queue; FindQueueAsync filters on it, so a
    /// changed value would no longer find entries queued under the old one.
    /// </summary>
    private const string ModuleName = "Warehouse";

    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Single-permit lock, so two saves can't compute the same negative ID or both pass the
    /// duplicate-name check.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public WarehouseLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    // -------------------------------------------------------
    // READ
    // -------------------------------------------------------

    public async Task<WarehousePagedResult> GetPagedListAsync(
        int page,
        int pageSize = 10,
        string? search = null)
    {
        // A page below 1 becomes 1; a pageSize of zero or less falls back to 10, and anything
        // above 100 is capped at 100.
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);

        var db = await _localDatabase.GetConnectionAsync();
        // Loads every row; filtering, sorting and paging below all run in memory.
        var all = await db.Table<LocalWarehouse>().ToListAsync();
        // Counted before filtering, so TotalCount reports all local rows whatever the search.
        var totalCount = all.Count;

        IEnumerable<LocalWarehouse> source = all;

        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            // A row matches when the trimmed search text appears, ignoring case, in any of these
            // columns; null or blank columns never match.
            source = source.Where(x =>
                Contains(x.Name, value) ||
                Contains(x.Email, value) ||
                Contains(x.PhoneNumber, value) ||
                Contains(x.Country, value) ||
                Contains(x.City, value) ||
                Contains(x.ZipCode, value) ||
                Contains(x.AddedByName, value));
        }

        // Newest first; rows with equal AddedDateTime fall back to higher ServerId first, so
        // negative offline IDs sort after positive ones at the same time.
        var filtered = source
            .OrderByDescending(x => x.AddedDateTime)
            .ThenByDescending(x => x.ServerId)
            .ToList();

        var filteredCount = filtered.Count;
        // Example: 23 matches at pageSize 10 gives ceiling(2.3) = 3 pages; zero matches still
        // gives 1 page, so the clamp below never sets page to 0.
        var totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));

        // A page past the end is pulled back to the last page rather than returning an empty list,
        // and the result's Page shows the adjusted value.
        if (page > totalPages)
            page = totalPages;

        var items = filtered
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new WarehouseListItem
            {
                ServerId = x.ServerId,
                Name = x.Name,
                Email = x.Email,
                Country = x.Country,
                City = x.City,
                ZipCode = x.ZipCode,
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime
            })
            .ToList();

        return new WarehousePagedResult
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
    /// Returns null when no row has this ServerId; negative offline IDs are looked up the same way
    /// as server IDs.
    /// </summary>
    public async Task<WarehouseEditModel?> GetForEditAsync(int serverId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var warehouse = await db.Table<LocalWarehouse>()
            .Where(x => x.ServerId == serverId)
            .FirstOrDefaultAsync();

        if (warehouse == null)
            return null;

        return new WarehouseEditModel
        {
            ServerId = warehouse.ServerId,
            Name = warehouse.Name,
            Email = warehouse.Email,
            PhoneNumber = warehouse.PhoneNumber,
            Country = warehouse.Country,
            City = warehouse.City,
            ZipCode = warehouse.ZipCode
        };
    }

    // -------------------------------------------------------
    // WRITE – Local-first save / delete
    // Only touches LocalWarehouse + SyncQueue.
    // Never calls the API directly.
    // -------------------------------------------------------

    public async Task<LocationSaveResult> SaveAsync(WarehouseEditModel model)
    {
        // Taken before any work and released in finally, so each early Fail return still frees the
        // lock.
        await _writeLock.WaitAsync();

        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // Trims the caller's model in place, so the checks below and the stored values use
            // trimmed text.
            Normalize(model);

            if (string.IsNullOrWhiteSpace(model.Name))
                return LocationSaveResult.Fail("Warehouse Name is required");

            if (string.IsNullOrWhiteSpace(model.PhoneNumber))
                return LocationSaveResult.Fail("Phone Number is required");

            // ------ Duplicate-name check within local data ------
            var allLocal = await db.Table<LocalWarehouse>().ToListAsync();

            // Stored names are trimmed before comparing, and the record being edited is excluded
            // by its own ServerId.
            var duplicateName = allLocal.Any(x =>
                x.ServerId != model.ServerId &&
                string.Equals(x.Name.Trim(), model.Name, StringComparison.OrdinalIgnoreCase));

            if (duplicateName)
                return LocationSaveResult.Fail("Warehouse with this name already exists.");

            // Only ServerId 0 means new; an existing offline record with a negative ID goes
            // through the update branch.
            var isNew = model.ServerId == 0;

            // ------ Assign negative local ID for offline-added records ------
            LocalWarehouse warehouse;
            SyncQueueItem? existingQueue = null;

            if (isNew)
            {
                // IDs count downward: with IDs 5, -1 and -3 present the new record gets -4; with
                // no negative IDs it gets -1.
                var minId = allLocal.Count == 0 ? 0 : allLocal.Min(x => x.ServerId);
                var localId = minId < 0 ? minId - 1 : -1;

                warehouse = new LocalWarehouse
                {
                    ServerId = localId,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0
                };
            }
            else
            {
                // A missing row falls back to an empty LocalWarehouse whose ServerId is 0, which
                // the next check turns into a not-found failure.
                warehouse = allLocal.FirstOrDefault(x => x.ServerId == model.ServerId)
                            ?? new LocalWarehouse();

                if (warehouse.ServerId == 0)
                    return LocationSaveResult.Fail("Warehouse not found.");

                existingQueue = await FindQueueAsync(db, warehouse.ServerId);

                // A Pending entry with AttemptCount above 0 blocks the edit; a Pending entry never
                // attempted is rewritten below instead.
                if (existingQueue != null &&
                    string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) &&
                    existingQueue.AttemptCount > 0)
                {
                    return LocationSaveResult.Fail(
                        "This Warehouse has a previously attempted sync. Synchronize it first, then edit it.");
                }

                warehouse.UpdatedDateTime = DateTime.Now;
                // The AddedBy fields are overwritten with the current user on every update, while
                // AddedDateTime keeps its original value.
                warehouse.AddedById = _authSession.UserId;
                warehouse.AddedByName = CurrentUserDisplayName();
            }

            // ------ Apply user-entered fields ------
            warehouse.Name = model.Name;
            warehouse.Email = NullIfBlank(model.Email);
            warehouse.PhoneNumber = model.PhoneNumber;
            warehouse.Country = NullIfBlank(model.Country);
            warehouse.City = NullIfBlank(model.City);
            warehouse.ZipCode = NullIfBlank(model.ZipCode);

            // ------ Serialise for sync queue ------
            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(warehouse));
            // A negative ID queues as Create even when editing, since that record is still
            // unsynced; a positive ID queues as Update.
            var operationType = warehouse.ServerId < 0 ? "Create" : "Update";
            // A NeedsReview entry is deleted and replaced by a fresh one, so the new entry starts
            // at AttemptCount 0 with a new OperationId.
            var replaceNeedsReviewQueue = existingQueue != null &&
                                          string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);

            // ------ Persist in a single transaction ------
            await db.RunInTransactionAsync(connection =>
            {
                // The row write and the queue write share one transaction, so both are committed
                // or neither is.
                if (isNew)
                {
                    connection.Insert(warehouse);
                }
                else
                {
                    connection.Update(warehouse);
                }

                // A never-attempted Pending entry is updated in place, keeping its OperationId,
                // CreatedAtUtc and AttemptCount.
                if (existingQueue != null && !replaceNeedsReviewQueue)
                {
                    existingQueue.OperationType = operationType;
                    existingQueue.PayloadJson = payloadJson;
                    existingQueue.Status = "Pending";
                    existingQueue.LastError = null;
                    existingQueue.LastAttemptAtUtc = null;
                    connection.Update(existingQueue);
                }
                else
                {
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
                        Status = "Pending",
                        AttemptCount = 0,
                        CreatedAtUtc = DateTime.UtcNow
                    });
                }
            });

            // For a new record this is the negative local ID assigned above.
            return LocationSaveResult.Ok(warehouse.ServerId);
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
            var warehouse = await db.Table<LocalWarehouse>()
                .Where(x => x.ServerId == serverId)
                .FirstOrDefaultAsync();

            if (warehouse == null)
                return LocationDeleteResult.Fail("Warehouse not found.");

            // A warehouse referenced by any local purchase order or purchase return can't be
            // deleted.
            if (await IsInUseAsync(db, serverId))
                return LocationDeleteResult.Fail(
                    "Warehouse cannot be deleted because it is currently in use.");

            var existingQueue = await FindQueueAsync(db, serverId);

            if (existingQueue != null &&
                string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) &&
                existingQueue.AttemptCount > 0)
            {
                return LocationDeleteResult.Fail(
                    "This Warehouse has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // If this was a locally-created record that was never synced,
            // just remove everything locally — no API call needed.
            if (warehouse.ServerId < 0)
            {
                await db.RunInTransactionAsync(connection =>
                {
                    if (existingQueue != null)
                    {
                        connection.Delete(existingQueue);
                    }

                    connection.Delete(warehouse);
                });

                return LocationDeleteResult.Ok();
            }

            // Serialized from the row before it is deleted, so the Delete entry carries its
            // LocalKey, ServerId and BaseServerVersion.
            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(warehouse));

            await db.RunInTransactionAsync(connection =>
            {
                connection.Delete(warehouse);

                // Any earlier Pending or NeedsReview entry is dropped, leaving the Delete as the
                // only queued operation for this warehouse.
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
                    Status = "Pending",
                    AttemptCount = 0,
                    CreatedAtUtc = DateTime.UtcNow
                });
            });

            return LocationDeleteResult.Ok();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    // -------------------------------------------------------
    // Helpers
    // -------------------------------------------------------

    private static async Task<bool> IsInUseAsync(
        SQLite.SQLiteAsyncConnection db,
        int warehouseId)
    {
        // Checks purchase orders first and skips the purchase return query when any are found.
        var poCount = await db.Table<LocalPurchaseOrder>()
            .Where(x => x.WarehouseId == warehouseId)
            .CountAsync();

        if (poCount > 0) return true;

        var prCount = await db.Table<LocalPurchaseReturn>()
            .Where(x => x.WarehouseId == warehouseId)
            .CountAsync();

        return prCount > 0;
    }

    private async Task<SyncQueueItem?> FindQueueAsync(
        SQLite.SQLiteAsyncConnection db,
        int localKey)
    {
        // Every queue row of this module is loaded and its payload deserialized in turn; the first
        // match in list order is returned.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName)
            .ToListAsync();

        foreach (var item in queueItems)
        {
            // The status comparison here is case-sensitive, unlike the status checks in SaveAsync
            // and DeleteAsync.
            if (item.Status != "Pending" && item.Status != "NeedsReview")
                continue;

            try
            {
                var payload = JsonSerializer.Deserialize<WarehousePendingPayload>(item.PayloadJson);
                if (payload != null && payload.LocalKey == localKey)
                    return item;
            }
            catch
            {
                // Corrupt payload — ignore and continue scanning.
            }
        }

        return null;
    }

    /// <summary>
    /// ServerId is null for IDs of 0 or below, while LocalKey always holds the local ID so
    /// FindQueueAsync can match the entry.
    /// </summary>
    private static WarehousePendingPayload BuildPendingPayload(LocalWarehouse warehouse) => new()
    {
        LocalKey = warehouse.ServerId,
        ServerId = warehouse.ServerId > 0 ? warehouse.ServerId : null,
        BaseServerVersion = warehouse.LastChangedTicks,
        Name = warehouse.Name,
        Email = warehouse.Email,
        PhoneNumber = warehouse.PhoneNumber,
        Country = warehouse.Country,
        City = warehouse.City,
        ZipCode = warehouse.ZipCode,
        AddedDateTime = warehouse.AddedDateTime,
        UpdatedDateTime = warehouse.UpdatedDateTime,
        AddedById = warehouse.AddedById,
        AddedByName = warehouse.AddedByName
    };

    /// <summary>
    /// Name and PhoneNumber become empty strings when null, so the required-field checks can test
    /// them; optional fields become null when blank.
    /// </summary>
    private static void Normalize(WarehouseEditModel model)
    {
        model.Name = model.Name?.Trim() ?? string.Empty;
        model.Email = NullIfBlank(model.Email);
        model.PhoneNumber = model.PhoneNumber?.Trim() ?? string.Empty;
        model.Country = NullIfBlank(model.Country);
        model.City = NullIfBlank(model.City);
        model.ZipCode = NullIfBlank(model.ZipCode);
    }

    /// <summary>
    /// Uses the session user's FullName, then their Email, and falls back to the literal Unknown.
    /// </summary>
    private string CurrentUserDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_authSession.Current?.FullName))
            return _authSession.Current!.FullName;

        if (!string.IsNullOrWhiteSpace(_authSession.Current?.Email))
            return _authSession.Current!.Email;

        return "Unknown";
    }

    /// <summary>
    /// Returns the trimmed value, or null for null, empty or whitespace-only input.
    /// </summary>
    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Blank source text never matches; otherwise a case-insensitive substring test.
    /// </summary>
    private static bool Contains(string? source, string value)
        => !string.IsNullOrWhiteSpace(source) &&
           source.Contains(value, StringComparison.OrdinalIgnoreCase);
}
