/*
 * Pulls the tenant's stores and warehouses from the server into local tables and advances a stored
 * cursor only after a fully successful run. PullAsync reads the cursor, drives
 * IncrementalSyncRunner.RunAsync starting in the "stores" phase, and applies each page through
 * ApplyPageAsync while counting rows by kind. ApplyPageAsync upserts and deletes rows in one
 * transaction per page, but skips any row whose id appears in a pending or under-review push queue
 * payload, so local edits that have not been sent are not overwritten. Failures, including caught
 * exceptions, come back as a LocationSyncResult instead of being thrown.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Pos;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class LocationSyncService
{
    /// <summary>
    /// Key of the SyncCursor row that holds this module's pull position; EnsureProtocolAsync clears
    /// it together with the other pull cursors.
    /// </summary>
    private const string CursorName = "Locations";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;
    public LocationSyncService(ApiClient apiClient, AuthSession authSession, LocalDatabase localDatabase) { _apiClient = apiClient; _authSession = authSession; _localDatabase = localDatabase; }

    public async Task<LocationSyncResult> PullAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return LocationSyncResult.Fail("Authenticated session is required.");
        // Exceptions become failure messages: a TaskCanceledException while the caller's token is
        // not cancelled is reported as a timeout, a cancelled token as cancellation, and anything
        // else as a generic failure. The timeout filter must stay ahead of the
        // OperationCanceledException handler, because TaskCanceledException derives from it.
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // A missing row or an unparsable value leaves cursor at 0, which the runner sends as
            // since=0.
            long.TryParse((await db.Table<SyncCursor>().Where(x => x.EntityName == CursorName).FirstOrDefaultAsync())?.CursorValue,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var cursor);
            var endpoint = "api/app/" + Uri.EscapeDataString(_authSession.TenantSlug) + "/sync/locations/pull";
            // Captured and incremented by the page callback; on failure the Fail result drops
            // them, even though earlier pages stay applied.
            var stores = 0;
            var warehouses = 0;
            var result = await IncrementalSyncRunner.RunAsync<LocationSyncResponse>(
                _apiClient,
                endpoint,
                cursor,
                async (page, _) =>
                {
                    stores += page.Stores.Count;
                    warehouses += page.Warehouses.Count;
                    await ApplyPageAsync(db, page);
                    return page.Stores.Count + page.Warehouses.Count;
                },
                cancellationToken,
                "stores");
            if (!result.Success) return LocationSyncResult.Fail(result.Message ?? "Location synchronization failed.");
            // Written only after RunAsync succeeds, so an interrupted run pulls again from the old
            // cursor the next time.
            await db.InsertOrReplaceAsync(new SyncCursor
            {
                EntityName = CursorName,
                CursorValue = result.Cursor.ToString(CultureInfo.InvariantCulture),
                UpdatedAtUtc = DateTime.UtcNow
            });
            return LocationSyncResult.Ok(stores, warehouses);
        }
        catch (HttpRequestException) { return LocationSyncResult.Fail("Unable to connect to server."); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return LocationSyncResult.Fail("Location synchronization timed out."); }
        catch (OperationCanceledException) { return LocationSyncResult.Fail("Location synchronization was cancelled."); }
        catch { return LocationSyncResult.Fail("Location synchronization failed."); }
    }

    private static async Task ApplyPageAsync(SQLite.SQLiteAsyncConnection db, LocationSyncResponse page)
    {

        // Protected ids are read before the transaction, from the queue payloads of the "Store"
        // and "Warehouse" modules.
        var protectedStores = await ProtectedAsync<StorePendingPayload>(db, "Store", x => x.LocalKey);
        var protectedWarehouses = await ProtectedAsync<WarehousePendingPayload>(db, "Warehouse", x => x.LocalKey);
        // Snapshot of all local rows taken before this page's writes, used below to find rows the
        // server no longer lists.
        var existingStores = await db.Table<LocalStore>().ToListAsync();
        var existingWarehouses = await db.Table<LocalWarehouse>().ToListAsync();
        // StoreIds and WarehouseIds are the ids this page reports as still allowed, turned into
        // sets for the lookups below.
        var allowedStores = page.StoreIds.ToHashSet(); var allowedWarehouses = page.WarehouseIds.ToHashSet();
        await db.RunInTransactionAsync(connection =>
        {
            // InsertOrReplace writes a full row built from the server item, unless its id is
            // protected by a queued local change.
            foreach (var item in page.Stores.Where(x => !protectedStores.Contains(x.Id)))
                connection.InsertOrReplace(new LocalStore
                {
                    ServerId = item.Id, StoreName = item.StoreName, Email = item.Email, PhoneNumber = item.PhoneNumber,
                    Country = item.Country, City = item.City, ZipCode = item.ZipCode, AddedDateTime = item.AddedDateTime,
                    UpdatedDateTime = item.UpdatedDateTime, AddedById = item.AddedById, AddedByName = item.AddedByName,
                    LastChangedTicks = item.ChangedTicks
                });
            foreach (var item in page.Warehouses.Where(x => !protectedWarehouses.Contains(x.Id)))
                connection.InsertOrReplace(new LocalWarehouse
                {
                    ServerId = item.Id, Name = item.Name, Email = item.Email, PhoneNumber = item.PhoneNumber,
                    Country = item.Country, City = item.City, ZipCode = item.ZipCode, AddedDateTime = item.AddedDateTime,
                    UpdatedDateTime = item.UpdatedDateTime, AddedById = item.AddedById, AddedByName = item.AddedByName,
                    LastChangedTicks = item.ChangedTicks
                });
            // Explicit deletions sent by the server, again skipping protected ids.
            foreach (var id in page.DeletedStoreIds.Where(x => !protectedStores.Contains(x))) connection.Delete<LocalStore>(id);
            foreach (var id in page.DeletedWarehouseIds.Where(x => !protectedWarehouses.Contains(x))) connection.Delete<LocalWarehouse>(id);
            // Any existing local row whose ServerId is missing from this page's allowed set, and
            // that is not protected, is deleted; with local stores 1, 2 and 3, StoreIds [1, 3] and
            // store 2 unprotected, store 2 is removed.
            foreach (var store in existingStores.Where(x => !allowedStores.Contains(x.ServerId) && !protectedStores.Contains(x.ServerId))) connection.Delete<LocalStore>(store.ServerId);
            foreach (var warehouse in existingWarehouses.Where(x => !allowedWarehouses.Contains(x.ServerId) && !protectedWarehouses.Contains(x.ServerId))) connection.Delete<LocalWarehouse>(warehouse.ServerId);
        });
    }

    /// <summary>
    /// Deserializes each Pending or NeedsReview payload of the module as T and takes its id; a
    /// payload that fails to deserialize is skipped.
    /// </summary>
    private static async Task<HashSet<int>> ProtectedAsync<T>(SQLite.SQLiteAsyncConnection db, string module, Func<T, int> idSelector)
    {
        var result = new HashSet<int>();
        foreach (var item in await db.Table<SyncQueueItem>().Where(x => x.Module == module).ToListAsync())
        {
            if (item.Status is not ("Pending" or "NeedsReview")) continue;
            // Deserialize returns null for a JSON "null" payload, and that item is skipped too.
            try { var payload = JsonSerializer.Deserialize<T>(item.PayloadJson); if (payload is not null) result.Add(idSelector(payload)); } catch { }
        }
        return result;
    }
}

/// <summary>
/// Outcome of a pull: on success the store and warehouse counts of the run, on failure only a
/// message.
/// </summary>
public sealed class LocationSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int StoreCount { get; init; }
    public int WarehouseCount { get; init; }
    public static LocationSyncResult Ok(int s, int w) => new() { Success = true, StoreCount = s, WarehouseCount = w, Message = "Locations synchronized successfully." };
    public static LocationSyncResult Fail(string m) => new() { Success = false, Message = m };
}
