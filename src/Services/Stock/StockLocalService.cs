/*
 * Reads locally stored stock balances for a product. Each balance's effective quantity is its
 * server quantity plus its pending delta. Location lookups find one row by the key from
 * LocalStockBalance.BuildKey, and a missing row counts as zero.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Services.Stock;

public sealed class StockLocalService
{
    private readonly LocalDatabase _localDatabase;

    public StockLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<decimal> GetStoreQuantityAsync(int productId, int storeId)
    {
        return await GetQuantityAsync(productId, "Store", storeId);
    }

    public async Task<decimal> GetWarehouseQuantityAsync(int productId, int warehouseId)
    {
        return await GetQuantityAsync(productId, "Warehouse", warehouseId);
    }

    public async Task<decimal> GetQuantityAsync(int productId, string locationType, int locationId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var key = LocalStockBalance.BuildKey(productId, locationType, locationId);
        var balance = await db.Table<LocalStockBalance>()
            .Where(x => x.BalanceKey == key)
            .FirstOrDefaultAsync();

        // A missing balance reads as zero rather than failing. Otherwise, for example, a server
        // quantity of 10 with a pending delta of -3 gives 7.
        return balance is null ? 0m : balance.ServerQuantity + balance.PendingDelta;
    }

    public async Task<decimal> GetAccessibleTotalQuantityAsync(int productId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var balances = await db.Table<LocalStockBalance>()
            .Where(x => x.ProductId == productId)
            .ToListAsync();

        // Adds the effective quantity of every location row for the product, so a product with no
        // rows totals 0.
        return balances.Sum(x => x.ServerQuantity + x.PendingDelta);
    }

    public async Task<List<LocalStockBalance>> GetProductBalancesAsync(int productId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        return await db.Table<LocalStockBalance>()
            .Where(x => x.ProductId == productId)
            .OrderBy(x => x.LocationType)
            .ThenBy(x => x.LocationId)
            .ToListAsync();
    }
}
