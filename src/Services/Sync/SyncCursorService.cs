/*
 * Keeps one sync cursor string per entity name in the local database; GetAsync reads it and
 * SetAsync overwrites it.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Services.Sync;

public sealed class SyncCursorService
{
    private readonly LocalDatabase _localDatabase;
    public SyncCursorService(LocalDatabase localDatabase) => _localDatabase = localDatabase;
    public async Task<string?> GetAsync(string entityName)
    {
        var db = await _localDatabase.GetConnectionAsync();
        // Returns null when no cursor has been stored for the name.
        return (await db.Table<SyncCursor>().Where(x => x.EntityName == entityName).FirstOrDefaultAsync())?.CursorValue;
    }
    public async Task SetAsync(string entityName, string cursorValue)
    {
        var db = await _localDatabase.GetConnectionAsync();
        // Replaces any row with the same primary key and stamps the write time in UTC.
        await db.InsertOrReplaceAsync(new SyncCursor { EntityName = entityName, CursorValue = cursorValue, UpdatedAtUtc = DateTime.UtcNow });
    }
}
