/*
 * Keeps a local table of outgoing sync operations: EnqueueAsync stores each one as a Pending row,
 * and the two readers see only rows still in that state, so rows moved to any other status drop
 * out of both.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Services.Sync;

public sealed class SyncQueueService
{
    private readonly LocalDatabase _localDatabase;

    public SyncQueueService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<string> EnqueueAsync(string module, string operationType, string payloadJson)
    {
        var db = await _localDatabase.GetConnectionAsync();
        // The "N" format gives a 32-character hex id without hyphens; it is returned so the caller
        // can follow this operation, which starts as Pending with a UTC timestamp.
        var item = new SyncQueueItem
        {
            OperationId = Guid.NewGuid().ToString("N"),
            Module = module,
            OperationType = operationType,
            PayloadJson = payloadJson,
            Status = "Pending",
            CreatedAtUtc = DateTime.UtcNow
        };

        await db.InsertAsync(item);
        return item.OperationId;
    }

    public async Task<List<SyncQueueItem>> GetPendingAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();
        // Rows from every module come back oldest first, so operations can be replayed in the
        // order they were queued.
        return await db.Table<SyncQueueItem>()
            .Where(x => x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();
    }

    public async Task<int> GetPendingCountAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();
        return await db.Table<SyncQueueItem>()
            .Where(x => x.Status == "Pending")
            .CountAsync();
    }
}
