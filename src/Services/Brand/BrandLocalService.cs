/*
 * Stores brands in the local SQLite database and records each change as a pending sync queue entry
 * to be sent to the server later. Reads (the paged list and the edit lookup) hide rows flagged as
 * deleted locally. Writes are serialized by one semaphore and commit the brand row together with
 * its queue entry in a single transaction. A brand created offline gets a negative key until it
 * has a server id, and the queue payload carries that key, which is how FindBrandQueueAsync
 * matches an entry back to its brand. An entry that has already been attempted blocks further
 * edits and deletes, while an entry marked NeedsReview is replaced.
 */
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Brand;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Brand;

public sealed class BrandLocalService
{
    /// <summary>
    /// Tags this service's queue entries; FindBrandQueueAsync only scans entries with this module
    /// name.
    /// </summary>
    private const string ModuleName = "Brand";
    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Only one save or delete runs at a time in this instance, so the duplicate-name check and
    /// negative-key allocation in SaveAsync see a consistent table.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public BrandLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    public async Task<BrandPagedResult> GetPagedListAsync(int page, int pageSize = 10, string? search = null)
    {
        // The page is clamped to at least 1. A page size of zero or less becomes 10, and larger
        // sizes are capped, e.g. 250 becomes 100.
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);

        var db = await _localDatabase.GetConnectionAsync();
        var brands = await db.Table<LocalBrand>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();

        // All non-deleted products are loaded and grouped in memory to get a product count per
        // BrandId.
        var locations = await db.Table<LocalProduct>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();

        var productCounts = locations
            .GroupBy(x => x.BrandId)
            .ToDictionary(x => x.Key, x => x.Count());

        // TotalCount is taken before the search filter and FilteredCount after it, so a pager can
        // show both figures.
        var totalCount = brands.Count;
        IEnumerable<LocalBrand> filtered = brands;

        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            filtered = filtered
                .Where(x => x.BrandName.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        var filteredList = filtered
            .OrderByDescending(x => x.AddedDateTime)
            .ThenByDescending(x => x.ServerId)
            .ToList();

        var filteredCount = filteredList.Count;
        // For example, 23 matches at 10 per page gives 3 pages. Zero matches still gives 1 page,
        // so the result is page 1 with no items.
        var totalPages = Math.Max(1, (int)Math.Ceiling(filteredCount / (double)pageSize));

        // A request past the end returns the last page, e.g. page 7 of 3 returns page 3.
        if (page > totalPages)
        {
            page = totalPages;
        }

        var itemsList = filteredList
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new BrandListItem
            {
                ServerId = x.ServerId,
                BrandName = x.BrandName,
                Count = productCounts.GetValueOrDefault(x.ServerId, 0),
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime
            })
            .ToList();

        return new BrandPagedResult
        {
            Items = itemsList,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Returns null when the brand is missing or flagged as deleted locally.
    /// </summary>
    public async Task<BrandEditModel?> GetForEditAsync(int serverId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var brand = await db.Table<LocalBrand>()
            .Where(x => x.ServerId == serverId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        if (brand is null)
        {
            return null;
        }

        return new BrandEditModel
        {
            ServerId = brand.ServerId,
            BrandName = brand.BrandName
        };
    }

    public async Task<BrandSaveResult> SaveAsync(BrandEditModel model)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var name = model.BrandName?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(name))
            {
                return BrandSaveResult.Fail("Brand Name is required.");
            }

            // The limit applies to the trimmed name.
            if (name.Length > 100)
            {
                return BrandSaveResult.Fail("Brand Name cannot exceed 100 characters.");
            }

            // Every row is loaded, including locally deleted ones, because the key allocation
            // below takes the minimum over all of them.
            var brands = await db.Table<LocalBrand>().ToListAsync();
            // Names are compared trimmed and case-insensitively against non-deleted brands other
            // than the one being saved, so renaming a brand to a different letter case of its own
            // name is allowed.
            var duplicate = brands.Any(x =>
                !x.IsDeletedLocally &&
                x.ServerId != model.ServerId &&
                string.Equals(x.BrandName.Trim(), name, StringComparison.OrdinalIgnoreCase));

            if (duplicate)
            {
                return BrandSaveResult.Fail("Brand with this name already exists.");
            }

            var isNew = model.ServerId == 0;
            SyncQueueItem? existingQueue = null;
            LocalBrand brand;

            if (isNew)
            {
                // New keys count down from the lowest existing key. For example, keys {7, -1, -3}
                // give -4, and a table with no negative keys gives -1.
                var minLocalKey = brands.Count == 0 ? 0 : brands.Min(x => x.ServerId);
                var nextLocalKey = minLocalKey < 0 ? minLocalKey - 1 : -1;
                brand = new LocalBrand
                {
                    ServerId = nextLocalKey,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0,
                    IsDeletedLocally = false
                };
            }
            else
            {
                // A missing brand falls back to a new LocalBrand, which the next check rejects by
                // its ServerId of 0.
                brand = brands.FirstOrDefault(x => x.ServerId == model.ServerId && !x.IsDeletedLocally)
                    ?? new LocalBrand();

                if (brand.ServerId == 0)
                {
                    return BrandSaveResult.Fail("Brand not found.");
                }

                existingQueue = await FindBrandQueueAsync(db, brand.ServerId);
                // A Pending entry with AttemptCount above 0 has already been tried at least once,
                // so the edit is refused rather than rewriting that entry's payload.
                if (existingQueue is not null &&
                    string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) &&
                    existingQueue.AttemptCount > 0)
                {
                    return BrandSaveResult.Fail("This Brand has a previously attempted sync. Synchronize it first, then edit it.");
                }

                brand.UpdatedDateTime = DateTime.Now;
                // Editing a brand replaces its AddedById and AddedByName with the current user.
                brand.AddedById = _authSession.UserId;
                brand.AddedByName = CurrentUserDisplayName();
            }

            brand.BrandName = name;
            brand.IsDeletedLocally = false;

            var payload = BuildPendingPayload(brand);
            var payloadJson = JsonSerializer.Serialize(payload);
            // The operation type follows the key's sign, so editing a brand that has not been
            // synced yet keeps it a Create.
            var operationType = brand.ServerId < 0 ? "Create" : "Update";
            // A never-attempted Pending entry is rewritten in place and keeps its OperationId and
            // CreatedAtUtc. A NeedsReview entry is deleted, and a fresh entry with a new
            // OperationId and AttemptCount 0 takes its place.
            var replaceNeedsReviewQueue = existingQueue is not null &&
                string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);

            // Wrapping both writes in one transaction means a brand row is never committed without
            // its matching queue entry.
            await db.RunInTransactionAsync(connection =>
            {
                if (isNew)
                {
                    connection.Insert(brand);
                }
                else
                {
                    connection.Update(brand);
                }

                if (existingQueue is not null && !replaceNeedsReviewQueue)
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
                    if (existingQueue is not null)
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

            // The returned key is negative for a brand that has not been synced yet.
            return BrandSaveResult.Ok(brand.ServerId);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<BrandDeleteResult> DeleteAsync(int serverId)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var brand = await db.Table<LocalBrand>()
                .Where(x => x.ServerId == serverId)
                .FirstOrDefaultAsync();

            if (brand is null)
            {
                return BrandDeleteResult.Fail("Brand not found.");
            }

            // Deleting a brand that is already deleted succeeds without adding a second queue
            // entry.
            if (brand.IsDeletedLocally)
            {
                return BrandDeleteResult.Ok();
            }

            // This count has no IsDeletedLocally filter, so products flagged as deleted also block
            // the delete.
            var linkedProducts = await db.Table<LocalProduct>()
                .Where(x => x.BrandId == serverId)
                .CountAsync();

            if (linkedProducts > 0)
            {
                return BrandDeleteResult.Fail("Brand cannot be deleted because it has associated Products.");
            }

            var existingQueue = await FindBrandQueueAsync(db, serverId);
            if (existingQueue is not null &&
                string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) &&
                existingQueue.AttemptCount > 0)
            {
                return BrandDeleteResult.Fail("This Brand has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // A brand that never reached the server is removed outright, together with any queue
            // entry, so nothing is ever sent for it.
            if (brand.ServerId < 0)
            {
                await db.RunInTransactionAsync(connection =>
                {
                    if (existingQueue is not null)
                    {
                        connection.Delete(existingQueue);
                    }

                    connection.Delete(brand);
                });
                return BrandDeleteResult.Ok();
            }

            // A synced brand is only flagged as deleted, which hides it from reads. The flag is
            // set before the payload is built.
            brand.IsDeletedLocally = true;
            var payload = BuildPendingPayload(brand);
            var payloadJson = JsonSerializer.Serialize(payload);

            await db.RunInTransactionAsync(connection =>
            {
                connection.Update(brand);

                // Any earlier Pending or NeedsReview entry is dropped, so the Delete is the only
                // queued operation for this brand.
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
                    CreatedAtUtc = DateTime.UtcNow
                });
            });

            return BrandDeleteResult.Ok();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Scans every entry for this module and returns the first Pending or NeedsReview entry whose
    /// payload LocalKey matches. Entries with other statuses are ignored, and payloads that cannot
    /// be parsed are skipped.
    /// </summary>
    private async Task<SyncQueueItem?> FindBrandQueueAsync(SQLite.SQLiteAsyncConnection db, int localKey)
    {
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == ModuleName)
            .ToListAsync();

        foreach (var item in queueItems)
        {
            if (item.Status is "Pending" or "NeedsReview")
            {
                try
                {
                    var p = JsonSerializer.Deserialize<BrandPendingPayload>(item.PayloadJson);
                    if (p?.LocalKey == localKey)
                    {
                        return item;
                    }
                }
                catch
                {
                }
            }
        }

        return null;
    }

    /// <summary>
    /// LocalKey always carries the current key, while ServerId is null for keys of 0 or less.
    /// BaseServerVersion comes from LastChangedTicks, which is 0 for brands created here.
    /// </summary>
    private static BrandPendingPayload BuildPendingPayload(LocalBrand brand)
    {
        return new BrandPendingPayload
        {
            LocalKey = brand.ServerId,
            ServerId = brand.ServerId <= 0 ? null : brand.ServerId,
            BaseServerVersion = brand.LastChangedTicks,
            BrandName = brand.BrandName
        };
    }

    /// <summary>
    /// Falls back from FullName to Email to "Unknown", so audit fields are never left blank.
    /// </summary>
    private string CurrentUserDisplayName()
    {
        if (string.IsNullOrWhiteSpace(_authSession.Current?.FullName))
        {
            if (string.IsNullOrWhiteSpace(_authSession.Current?.Email))
            {
                return "Unknown";
            }
            return _authSession.Current.Email;
        }
        return _authSession.Current.FullName;
    }
}
