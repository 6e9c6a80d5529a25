/*
 * Records which server ids arrived during one full download of a module, so that local rows the
 * server did not report can be found afterwards. BeginAsync clears every earlier record for the
 * module and hands out a new run id; MarkSeen stores the ids from each downloaded page under that
 * run; GetMissingPageAsync then pages through local rows whose ServerId was not stored for the
 * run; CompleteAsync removes the run's records.
 */
using SQLite;

namespace Mirelin.Maui.Services.Sync;

internal static class SyncSnapshotTracker
{
    /// <summary>
    /// Upper bound for one page: GetMissingPageAsync clamps any requested size into 1..10,000.
    /// </summary>
    public const int PageSize = 10_000;

    public static async Task<string> BeginAsync(SQLiteAsyncConnection database, string module)
    {
        await database.ExecuteAsync(
            "DELETE FROM SyncSnapshotSeenIds WHERE Module = ?",
            module);

        return Guid.NewGuid().ToString("N");
    }

    public static void MarkSeen(
        SQLiteConnection connection,
        string module,
        string runId,
        IEnumerable<int> serverIds)
    {
        foreach (var serverId in serverIds)
        {
            if (serverId <= 0)
                continue;

            // Zero and negative ids were skipped above; the key joins module, run id and id, e.g.
            // "Unit:<runId>:42", so an id repeated within one run replaces its row instead of
            // adding another.
            connection.InsertOrReplace(new Data.Entities.SyncSnapshotSeenId
            {
                Key = $"{module}:{runId}:{serverId}",
                Module = module,
                RunId = runId,
                ServerId = serverId
            });
        }
    }

    public static Task<List<T>> GetMissingPageAsync<T>(
        SQLiteAsyncConnection database,
        string tableName,
        string module,
        string runId,
        int pageSize = PageSize)
        where T : new()
    {
        // The table name is spliced into the SQL text, while module, run id and limit travel as
        // parameters, so only the name needs this check.
        if (!IsSafeIdentifier(tableName))
        {
            throw new InvalidOperationException("Unsafe local sync table name.");
        }

        // Only rows that have a ServerId are considered; a requested size of 0 becomes 1 and
        // 50,000 becomes 10,000.
        return database.QueryAsync<T>(
            $"""
SELECT local.*
FROM [{tableName}] AS local
WHERE local.ServerId IS NOT NULL
  AND NOT EXISTS
  (
      SELECT 1
      FROM SyncSnapshotSeenIds AS seen
      WHERE seen.Module = ?
        AND seen.RunId = ?
        AND seen.ServerId = local.ServerId
  )
LIMIT ?
""",
            module,
            runId,
            Math.Clamp(pageSize, 1, PageSize));
    }

    public static Task CompleteAsync(
        SQLiteAsyncConnection database,
        string module,
        string runId)
    {
        return database.ExecuteAsync(
            "DELETE FROM SyncSnapshotSeenIds WHERE Module = ? AND RunId = ?",
            module,
            runId);
    }

    private static bool IsSafeIdentifier(string value)
    {
        // Accepts only letters, digits and underscores: "LocalUnits" passes, while any name with a
        // space, bracket or quote is rejected.
        return !string.IsNullOrWhiteSpace(value) &&
               value.All(x => char.IsLetterOrDigit(x) || x == '_');
    }
}
