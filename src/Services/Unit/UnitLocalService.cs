/*
 * Keeps units in the local SQLite store and turns each edit into a Pending item in the sync queue.
 * Reads hide rows flagged as deleted locally. SaveAsync and DeleteAsync run one at a time under a
 * semaphore: each validates its input, then writes the unit row and its queue item in a single
 * transaction. Units that exist only locally carry negative keys, and FindUnitQueueAsync links a
 * queue item to its unit through the LocalKey stored in the JSON payload.
 */
using System.Linq;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Models.Unit;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Unit;

public sealed class UnitLocalService
{
    private const string ModuleName = "Unit";
    private readonly LocalDatabase _localDatabase;
    private readonly AuthSession _authSession;
    /// <summary>
    /// Held for the whole of each save or delete, so two writes cannot both pick the same negative
    /// key or both pass the duplicate-name check.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public UnitLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    public async Task<UnitPagedResult> GetPagedListAsync(int page, int pageSize = 10, string? search = null)
    {
        // Out-of-range arguments are clamped instead of rejected: page 0 becomes 1, a pageSize of
        // 0 or less becomes 10, and 250 becomes 100.
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);
        var db = await _localDatabase.GetConnectionAsync();
        // Whole tables are loaded, and filtering, counting and paging happen in memory. Product
        // counts are keyed by UnitId and exclude products deleted locally.
        var units = await db.Table<LocalUnit>().Where(x => x.IsDeletedLocally == false).ToListAsync();
        var products = await db.Table<LocalProduct>().Where(x => x.IsDeletedLocally == false).ToListAsync();
        var productCounts = products.GroupBy(x => x.UnitId).ToDictionary(x => x.Key, x => x.Count());
        // TotalCount is taken before the search filter is applied, while FilteredCount below is
        // taken after it.
        var totalCount = units.Count;

        IEnumerable<LocalUnit> filtered = units;
        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();
            filtered = filtered.Where(x => x.UnitName.Contains(value, StringComparison.OrdinalIgnoreCase));
        }

        var ordered = filtered.OrderByDescending(x => x.AddedDateTime).ThenByDescending(x => x.ServerId).ToList();
        var filteredCount = ordered.Count;
        // Example: 23 matches at pageSize 10 give 3 pages. No matches still give 1 page, and a
        // page past the end is pulled back to the last one.
        var totalPages = Math.Max(1, (int)Math.Ceiling((double)filteredCount / pageSize));
        if (page > totalPages)
        {
            page = totalPages;
        }

        // Units with no products get a Count of 0 from GetValueOrDefault.
        var pageItems = ordered
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(x => new UnitListItem
            {
                ServerId = x.ServerId,
                UnitName = x.UnitName,
                Count = productCounts.GetValueOrDefault(x.ServerId),
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime
            })
            .ToList();

        return new UnitPagedResult
        {
            Items = pageItems,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages
        };
    }

    public async Task<UnitEditModel?> GetForEditAsync(int serverId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        // Returns null both for unknown ids and for units flagged as deleted locally.
        var unit = await db.Table<LocalUnit>().Where(x => x.ServerId == serverId && x.IsDeletedLocally == false).FirstOrDefaultAsync();
        return unit is null ? null : new UnitEditModel { ServerId = unit.ServerId, UnitName = unit.UnitName };
    }

    public async Task<UnitSaveResult> SaveAsync(UnitEditModel model)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();

            // Validation runs on the trimmed name, which is also the value that gets stored.
            var name = model.UnitName?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                return UnitSaveResult.Fail("Unit Name is required.");
            }

            if (name.Length > 100)
            {
                return UnitSaveResult.Fail("Unit Name cannot exceed 100 characters.");
            }

            // Rows flagged as deleted are loaded too. The duplicate check skips them, but the key
            // allocation below still counts their ids.
            var all = await db.Table<LocalUnit>().ToListAsync();
            // Excluding the unit's own ServerId lets an edit keep its current name. Names are
            // compared case-insensitively after trimming.
            if (all.Any(x => !x.IsDeletedLocally && x.ServerId != model.ServerId && string.Equals(x.UnitName.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            {
                return UnitSaveResult.Fail("Unit with this name already exists.");
            }

            var isNew = model.ServerId == 0;
            SyncQueueItem? existingQueue = null;
            LocalUnit unit;
            if (isNew)
            {
                var negatives = all.Select(x => x.ServerId);
                var nextNegative = all.Count == 0 ? 0 : negatives.Min();
                // A new key goes below every existing id. With ids 5, -1 and -3 the minimum is -3,
                // so the new key is -4. With only positive ids, or an empty table, the new key is
                // -1.
                var localKey = nextNegative < 0 ? nextNegative - 1 : -1;
                unit = new LocalUnit
                {
                    ServerId = localKey,
                    AddedDateTime = DateTime.Now,
                    AddedById = _authSession.UserId,
                    AddedByName = CurrentUserDisplayName(),
                    LastChangedTicks = 0,
                    IsDeletedLocally = false
                };
            }
            else
            {
                // A missing unit yields a blank LocalUnit, and its ServerId of 0 is the not-found
                // signal checked next.
                unit = all.FirstOrDefault(x => x.ServerId == model.ServerId && !x.IsDeletedLocally) ?? new LocalUnit();
                if (unit.ServerId == 0)
                {
                    return UnitSaveResult.Fail("Unit not found.");
                }
                existingQueue = await FindUnitQueueAsync(db, unit.ServerId);
                // A Pending item that has already been tried at least once is not rewritten, so
                // the edit is refused until a sync resolves that item.
                if (existingQueue is not null && string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) && existingQueue.AttemptCount > 0)
                {
                    return UnitSaveResult.Fail("This Unit has a previously attempted sync. Synchronize it first, then edit it.");
                }

                unit.UpdatedDateTime = DateTime.Now;
                // On every update, the editor's user id and name overwrite the AddedBy fields.
                unit.AddedById = _authSession.UserId;
                unit.AddedByName = CurrentUserDisplayName();
            }

            unit.UnitName = name;
            unit.IsDeletedLocally = false;

            var payload = BuildPendingPayload(unit);
            var payloadJson = JsonSerializer.Serialize(payload);
            // The operation type follows the sign of the key, so editing a unit that was never
            // synced keeps it queued as a Create.
            var operationType = unit.ServerId < 0 ? "Create" : "Update";
            // A NeedsReview item is not changed in place. It is deleted and a fresh Pending item
            // with AttemptCount 0 is inserted instead.
            var replaceNeedsReviewQueue = existingQueue is not null && string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase);

            // The unit row and its queue item are written in one transaction, so a failure in
            // either write rolls back both.
            await db.RunInTransactionAsync(connection =>
            {
                if (isNew)
                {
                    connection.Insert(unit);
                }
                else
                {
                    connection.Update(unit);
                }

                // An untried Pending item is reused: its operation and payload are replaced, its
                // error and attempt time are cleared, and its AttemptCount is left unchanged.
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

            return UnitSaveResult.Ok(unit.ServerId);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<UnitDeleteResult> DeleteAsync(int serverId)
    {
        await _writeLock.WaitAsync();
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var unit = await db.Table<LocalUnit>().Where(x => x.ServerId == serverId).FirstOrDefaultAsync();
            if (unit is null)
            {
                return UnitDeleteResult.Fail("Unit not found.");
            }

            // The lookup above includes rows already flagged as deleted, so deleting such a unit
            // again succeeds without queuing anything.
            if (unit.IsDeletedLocally)
            {
                return UnitDeleteResult.Ok();
            }

            // This check counts every product row with this UnitId, including products deleted
            // locally, unlike the counts in GetPagedListAsync.
            if (await db.Table<LocalProduct>().Where(x => x.UnitId == serverId).CountAsync() > 0)
            {
                return UnitDeleteResult.Fail("Unit cannot be deleted because it has associated Products.");
            }

            var existingQueue = await FindUnitQueueAsync(db, serverId);
            if (existingQueue is not null && string.Equals(existingQueue.Status, "Pending", StringComparison.OrdinalIgnoreCase) && existingQueue.AttemptCount > 0)
            {
                return UnitDeleteResult.Fail("This Unit has a previously attempted sync. Synchronize it first, then delete it.");
            }

            // A unit with a negative key exists only locally, so the unit and any queued item for
            // it are removed outright and nothing new is queued.
            if (unit.ServerId < 0)
            {
                await db.RunInTransactionAsync(connection =>
                {
                    if (existingQueue is not null)
                    {
                        connection.Delete(existingQueue);
                    }

                    connection.Delete(unit);
                });
                return UnitDeleteResult.Ok();
            }

            // A unit already on the server is only flagged, which hides it from the reads above. A
            // Delete item carrying its positive ServerId replaces any existing Pending or
            // NeedsReview item for that unit.
            unit.IsDeletedLocally = true;
            var payloadJson = JsonSerializer.Serialize(BuildPendingPayload(unit));
            await db.RunInTransactionAsync(connection =>
            {
                connection.Update(unit);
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

            return UnitDeleteResult.Ok();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task<SyncQueueItem?> FindUnitQueueAsync(SQLite.SQLiteAsyncConnection db, int localKey)
    {
        // Each Unit item with status Pending or NeedsReview is parsed and matched on the LocalKey
        // in its payload, and the first match in read order is returned.
        var items = await db.Table<SyncQueueItem>().Where(x => x.Module == ModuleName).ToListAsync();
        foreach (var item in items)
        {
            if (item.Status is not ("Pending" or "NeedsReview"))
            {
                continue;
            }

            // A payload that fails to parse is skipped instead of failing the whole lookup.
            try
            {
                var payload = JsonSerializer.Deserialize<UnitPendingPayload>(item.PayloadJson);
                if (payload is not null && payload.LocalKey == localKey)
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

    /// <summary>
    /// LocalKey always holds the current key. ServerId is set only for positive keys, so local-only
    /// units send null. BaseServerVersion carries LastChangedTicks, which is 0 for new units.
    /// </summary>
    private static UnitPendingPayload BuildPendingPayload(LocalUnit unit) => new()
    {
        LocalKey = unit.ServerId,
        ServerId = unit.ServerId > 0 ? unit.ServerId : null,
        BaseServerVersion = unit.LastChangedTicks,
        UnitName = unit.UnitName
    };

    /// <summary>
    /// Falls back from the full name to the email, and then to the literal "Unknown" when neither
    /// is present.
    /// </summary>
    private string CurrentUserDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(_authSession.Current?.FullName))
        {
            return _authSession.Current!.FullName!;
        }

        return string.IsNullOrWhiteSpace(_authSession.Current?.Email) ? "Unknown" : _authSession.Current!.Email!;
    }
}
