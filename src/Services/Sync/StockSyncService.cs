/*
 * Pulls stock balances page by page from the server for the signed-in tenant and writes them into
 * local SQLite tables, keeping each row's locally pending quantity change. PullAsync reads the
 * saved cursor, hands the endpoint and a page callback to IncrementalSyncRunner, and saves the
 * returned watermark only after the run succeeds. Each page goes through ApplyPageAsync, which
 * checks the page's location ids against local locations, folds acknowledged local stock effects
 * out of PendingDelta, and deletes those effects in the same transaction as the balance writes.
 * Errors come back as StockSyncResult failures, not exceptions.
 */
using System.Globalization;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class StockSyncService(
    ApiClient apiClient,
    AuthSession authSession,
    LocalDatabase localDatabase)
{
    /// <summary>
    /// Key of the SyncCursor row that holds this sync's watermark.
    /// </summary>
    private const string CursorName = "Stock";
    private readonly ApiClient _apiClient = apiClient;
    private readonly AuthSession _authSession = authSession;
    private readonly LocalDatabase _localDatabase = localDatabase;

    /// <summary>
    /// Fails before any database or network access when there is no session or tenant slug. The
    /// TaskCanceledException filter is tried before OperationCanceledException, its base type, so a
    /// cancellation the caller did not request is reported as a timeout.
    /// </summary>
    public async Task<StockSyncResult> PullAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return StockSyncResult.Fail("Authenticated session is required.");

        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // A missing cursor row or an unparseable value leaves since at 0, since TryParse sets
            // its out value to 0 on failure, so the pull starts from scratch.
            _ = long.TryParse(
                (await db.Table<SyncCursor>().Where(x => x.EntityName == CursorName).FirstOrDefaultAsync())?.CursorValue,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var since);
            // These count balance rows, not distinct locations, whose type is Store or Warehouse
            // in any letter case; rows of any other type are counted in neither.
            var stores = 0;
            var warehouses = 0;
            // Escaping the slug keeps characters such as a slash from changing the path.
            var endpoint = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/stock/pull";
            var (succeeded, error, watermark, processedPages) = await IncrementalSyncRunner.RunAsync<Models.Sync.StockSyncResponse>(
                _apiClient,
                endpoint,
                since,
                async (page, _) =>
                {
                    stores += page.Balances.Count(x =>
                        x.LocationType.Equals("Store", StringComparison.OrdinalIgnoreCase));
                    warehouses += page.Balances.Count(x =>
                        x.LocationType.Equals("Warehouse", StringComparison.OrdinalIgnoreCase));
                    return await ApplyPageAsync(db, page);
                },
                cancellationToken,
                since > 0 ? "changes" : "stores");
            // On failure the cursor keeps its old value, so the next call asks again from the same
            // since, while pages already applied stay committed.
            if (!succeeded)
                return StockSyncResult.Fail(error ?? "Stock synchronization failed.");
            await db.InsertOrReplaceAsync(new SyncCursor
            {
                EntityName = CursorName,
                CursorValue = watermark.ToString(CultureInfo.InvariantCulture),
                UpdatedAtUtc = DateTime.UtcNow
            });
            return StockSyncResult.Ok(processedPages, stores, warehouses);
        }
        catch (HttpRequestException) { return StockSyncResult.Fail("Unable to connect to server."); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return StockSyncResult.Fail("Stock synchronization timed out."); }
        catch (OperationCanceledException) { return StockSyncResult.Fail("Stock synchronization was cancelled."); }
        catch { return StockSyncResult.Fail("Stock synchronization failed."); }
    }

    /// <summary>
    /// Runs once per page. The effect tables are read before the transaction opens, so each page
    /// sees the deletions committed by earlier pages.
    /// </summary>
    private static async Task<int> ApplyPageAsync(
        SQLite.SQLiteAsyncConnection db,
        Models.Sync.StockSyncResponse p)
    {
        var localStores = (await db.Table<LocalStore>().Where(x => x.ServerId > 0).ToListAsync())
            .Select(x => x.ServerId).ToHashSet();
        var localWarehouses = (await db.Table<LocalWarehouse>().Where(x => x.ServerId > 0).ToListAsync())
            .Select(x => x.ServerId).ToHashSet();
        // Locations with ServerId 0 or below are left out. A difference in either direction throws
        // before this page writes anything.
        if (!localStores.SetEquals(p.StoreIds) || !localWarehouses.SetEquals(p.WarehouseIds))
            throw new InvalidOperationException("Location access changed during synchronization.");
        var purchase = await db.Table<LocalPurchaseStockEffect>().ToListAsync();
        var sales = await db.Table<LocalSaleStockEffect>().ToListAsync();
        var returns = await db.Table<LocalSaleReturnStockEffect>().ToListAsync();
        var purchaseReturns = await db.Table<LocalPurchaseReturnStockEffect>().ToListAsync();
        var transfers = await db.Table<LocalStockTransferEffect>().ToListAsync();
        // Each effect type is summed per balance key twice: over all rows and over unacknowledged
        // rows only. Purchases and purchase returns key on warehouses, sales and returns on
        // stores; transfers already carry a BalanceKey.
        var allPurchase = purchase.GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Warehouse", x.WarehouseId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var pendingPurchase = purchase.Where(x => !x.IsAcknowledged).GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Warehouse", x.WarehouseId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var allSales = sales.GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Store", x.StoreId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var pendingSales = sales.Where(x => !x.IsAcknowledged).GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Store", x.StoreId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var allReturns = returns.GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Store", x.StoreId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var pendingReturns = returns.Where(x => !x.IsAcknowledged).GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Store", x.StoreId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var allPurchaseReturns = purchaseReturns.GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Warehouse", x.WarehouseId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var pendingPurchaseReturns = purchaseReturns.Where(x => !x.IsAcknowledged).GroupBy(x => LocalStockBalance.BuildKey(x.ProductId, "Warehouse", x.WarehouseId)).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        var transferMap = transfers.GroupBy(x => x.BalanceKey).ToDictionary(g => g.Key, g => g.Sum(x => x.Delta));
        // Any type other than Warehouse, ignoring case, becomes Store, so keys match those built
        // for the effect maps.
        var keyed = p.Balances.Select(i => (
            Item: i,
            Key: LocalStockBalance.BuildKey(
                i.ProductId,
                i.LocationType.Equals("Warehouse", StringComparison.OrdinalIgnoreCase)
                    ? "Warehouse" : "Store",
                i.LocationId))).ToList();
        // A key with no stored row yields null below, giving a starting PendingDelta of 0.
        var existingMap = await IncrementalSyncRunner.LoadByTextKeysAsync<LocalStockBalance>(
            db, "StockBalances", "BalanceKey", keyed.Select(x => x.Key), x => x.BalanceKey);
        var rows = keyed
            .Select(x => (Item: x.Item, Existing: existingMap.GetValueOrDefault(x.Key), x.Key))
            .ToList();
        await db.RunInTransactionAsync(sqliteConnection =>
        {
            var now = DateTime.UtcNow;
            foreach (var row in rows)
            {
                var i = row.Item;
                // Subtracting the all-rows sum and adding the unacknowledged sum leaves
                // PendingDelta minus acknowledged deltas; transfers are subtracted and added in
                // full, so they leave it unchanged. Example: PendingDelta 5, acknowledged purchase
                // +3, unacknowledged sale -2 gives 5 - 3 - (-2) + (-2) = 2.
                var pending = (row.Existing?.PendingDelta ?? 0m)
                              - allPurchase.GetValueOrDefault(row.Key)
                              - allSales.GetValueOrDefault(row.Key)
                              - allReturns.GetValueOrDefault(row.Key)
                              - allPurchaseReturns.GetValueOrDefault(row.Key)
                              - transferMap.GetValueOrDefault(row.Key)
                              + pendingPurchase.GetValueOrDefault(row.Key)
                              + pendingSales.GetValueOrDefault(row.Key)
                              + pendingReturns.GetValueOrDefault(row.Key)
                              + pendingPurchaseReturns.GetValueOrDefault(row.Key)
                              + transferMap.GetValueOrDefault(row.Key);
                // ServerQuantity takes the server value as sent; PendingDelta keeps what remains
                // after folding.
                sqliteConnection.InsertOrReplace(new LocalStockBalance
                {
                    BalanceKey = row.Key,
                    ProductId = i.ProductId,
                    LocationType = i.LocationType.Equals("Warehouse", StringComparison.OrdinalIgnoreCase)
                        ? "Warehouse" : "Store",
                    LocationId = i.LocationId,
                    ServerQuantity = i.Quantity,
                    PendingDelta = pending,
                    LastSyncedAtUtc = now
                });
            }
            // Acknowledged effects of this page's balances are deleted in the same transaction that
            // wrote them, so they are gone before the next page reloads the effect tables. Those of
            // balances on a later page stay until that page folds them. An acknowledged effect with
            // a zero delta moves no balance, so no page brings its key; it is deleted with any page.
            var pageKeys = rows.Select(x => x.Key).ToHashSet();
            foreach (var x in purchase.Where(x => x.IsAcknowledged && (x.Delta == 0 || pageKeys.Contains(LocalStockBalance.BuildKey(x.ProductId, "Warehouse", x.WarehouseId))))) sqliteConnection.Delete(x);
            foreach (var x in sales.Where(x => x.IsAcknowledged && (x.Delta == 0 || pageKeys.Contains(LocalStockBalance.BuildKey(x.ProductId, "Store", x.StoreId))))) sqliteConnection.Delete(x);
            foreach (var x in returns.Where(x => x.IsAcknowledged && (x.Delta == 0 || pageKeys.Contains(LocalStockBalance.BuildKey(x.ProductId, "Store", x.StoreId))))) sqliteConnection.Delete(x);
            foreach (var x in purchaseReturns.Where(x => x.IsAcknowledged && (x.Delta == 0 || pageKeys.Contains(LocalStockBalance.BuildKey(x.ProductId, "Warehouse", x.WarehouseId))))) sqliteConnection.Delete(x);
        });
        // The runner receives the page's row count, including rows of any location type.
        return p.Balances.Count;
    }
}
