/*
 * Reads stores and warehouses from the local database: each method awaits a connection from the
 * injected LocalDatabase, then runs one query that returns either a whole table sorted by name or
 * the first row matching a ServerId.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Services.Location;

public sealed class LocationLocalService
{
    private readonly LocalDatabase _localDatabase;

    public LocationLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<List<LocalStore>> GetStoresAsync()
    {
        var conn = await _localDatabase.GetConnectionAsync();

        return await conn
            .Table<LocalStore>()
            .OrderBy(x => x.StoreName)
            .ToListAsync();
    }

    public async Task<List<LocalWarehouse>> GetWarehousesAsync()
    {
        var conn = await _localDatabase.GetConnectionAsync();

        return await conn
            .Table<LocalWarehouse>()
            .OrderBy(x => x.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Looks rows up by ServerId, not by a local key; returns null when no row matches, and only
    /// one row when several share the id.
    /// </summary>
    public async Task<LocalStore?> GetStoreAsync(int serverId)
    {
        var conn = await _localDatabase.GetConnectionAsync();

        return await conn
            .Table<LocalStore>()
            .Where(x => x.ServerId == serverId)
            .FirstOrDefaultAsync();
    }

    public async Task<LocalWarehouse?> GetWarehouseAsync(int serverId)
    {
        var conn = await _localDatabase.GetConnectionAsync();

        return await conn
            .Table<LocalWarehouse>()
            .Where(x => x.ServerId == serverId)
            .FirstOrDefaultAsync();
    }
}
