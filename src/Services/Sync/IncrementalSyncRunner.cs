/*
 * Pulls server changes in pages, hands each page to a caller-supplied callback, and returns a new
 * cursor only when every page of the run arrived and was applied. RunAsync walks one sync window:
 * the first page fixes the window end, and later pages move through it by an after-id and a phase
 * name until the server reports no more pages. ProtectedLocalIdsAsync collects local ids still
 * waiting in the push queue. The LoadBy helpers fetch existing rows in batches of bound parameters
 * for the callbacks to compare against. EnsureProtocolAsync must run before pulls that rely on
 * protocol "2" cursors.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;

namespace Mirelin.Maui.Services.Sync;

internal static class IncrementalSyncRunner
{
    private const string ProtocolMarker = "IncrementalSyncProtocol";
    /// <summary>
    /// Upper bound on requests per run, checked before each request, so a server that keeps
    /// reporting more pages cannot hold the loop forever.
    /// </summary>
    private const int MaximumPagesPerRun = 1_000_000;

    public static async Task<(bool Success, string? Message, long Cursor, int Count)> RunAsync<TPage>(
        ApiClient apiClient,
        string endpoint,
        long cursor,
        Func<TPage, CancellationToken, Task<int>> applyPage,
        CancellationToken cancellationToken,
        string initialPhase = "records") where TPage : IncrementalSyncPage
    {
        // afterId and phase are the paging position inside the window, and syncUntil stays 0 until
        // the first page pins the window end. On every failure the incoming cursor is returned
        // unchanged, so the caller does not advance it, while Count still reports rows from pages
        // already applied.
        var afterId = 0L; var syncUntil = 0L; var phase = initialPhase;
        var pageCount = 0; var totalCount = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (++pageCount > MaximumPagesPerRun) return (false, "Synchronization paging limit was exceeded.", cursor, totalCount);
            // Picks the separator so an endpoint that already has a query string gets the paging
            // parameters appended with '&'. With endpoint "api/x/pull", cursor 500 and the
            // defaults, the first URL is
            // "api/x/pull?since=500&afterId=0&phase=records&syncUntil=0".
            var query = endpoint.Contains('?') ? '&' : '?';
            var url = $"{endpoint}{query}since={cursor}&afterId={afterId}&phase={Uri.EscapeDataString(phase)}&syncUntil={syncUntil}";
            using var response = await apiClient.GetAsync(url, true, cancellationToken);
            if (!response.IsSuccessStatusCode) return (false, $"Synchronization failed ({(int)response.StatusCode}).", cursor, totalCount);
            var payload = await response.Content.ReadFromJsonAsync<TPage>(cancellationToken);
            if (payload is null) return (false, "Invalid synchronization response.", cursor, totalCount);
            // All pages of one run must share the window the first page announced; a different
            // SyncUntil on a later page aborts the run instead of mixing pages from two windows.
            if (syncUntil == 0) syncUntil = payload.SyncUntil;
            else if (payload.SyncUntil != syncUntil) return (false, "Synchronization window changed during paging.", cursor, totalCount);
            // The page is applied before the HasMore check, so the last page is applied too, and
            // each callback result is added to the run's count.
            totalCount += await applyPage(payload, cancellationToken);
            if (!payload.HasMore)
            {
                // A final cursor lower than the one sent is rejected, so the stored cursor never
                // moves backwards.
                if (payload.NextCursor < cursor) return (false, "Invalid synchronization cursor received.", cursor, totalCount);
                return (true, null, payload.NextCursor, totalCount);
            }
            // A blank NextPhase keeps the current phase.
            var nextPhase = string.IsNullOrWhiteSpace(payload.NextPhase) ? phase : payload.NextPhase!;
            // Stops when the server returns the same after-id and the same phase name, compared
            // case-insensitively, that were just sent, because repeating that request would fetch
            // the same page.
            if (payload.NextAfterId == afterId && string.Equals(payload.NextPhase, phase, StringComparison.OrdinalIgnoreCase))
                return (false, "Synchronization page did not advance.", cursor, totalCount);
            afterId = payload.NextAfterId;
            phase = nextPhase;
        }
    }

    public static async Task<HashSet<string>> ProtectedLocalIdsAsync(SQLite.SQLiteAsyncConnection db, params string[] modules)
    {
        // Ordinal comparison, so local ids that differ only in case count as different.
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var module in modules)
        {
            foreach (var item in await db.Table<SyncQueueItem>().Where(x => x.Module == module).ToListAsync())
            {
                // Only items still waiting to be sent or held for review protect their rows.
                if (item.Status is not ("Pending" or "NeedsReview")) continue;
                try
                {
                    // A payload that is not valid JSON, or whose id property is not a string,
                    // throws inside this try and the item is skipped.
                    using var doc = JsonDocument.Parse(item.PayloadJson);
                    string? localId = null;
                    // Accepts either the PascalCase or the camelCase property name.
                    if (doc.RootElement.TryGetProperty("LocalId", out var x) || doc.RootElement.TryGetProperty("localId", out x))
                        localId = x.GetString();
                    if (!string.IsNullOrWhiteSpace(localId)) result.Add(localId);
                }
                catch { }
            }
        }
        return result;
    }

    public static async Task<Dictionary<int, T>> LoadByServerIdsAsync<T>(SQLite.SQLiteAsyncConnection db, string tableName, IEnumerable<int> ids, Func<T, int?> getServerId) where T : new()
    {
        var result = new Dictionary<int, T>();
        // Non-positive ids are dropped and duplicates removed, then the rest are queried in
        // batches of at most 900, which keeps each IN list under SQLite's classic limit of 999
        // bound parameters; 2000 ids become batches of 900, 900 and 200. Ids with no matching row
        // are simply absent from the result.
        foreach (var chunk in ids.Where(x => x > 0).Distinct().Chunk(900))
        {
            var values = chunk.ToArray(); if (values.Length == 0) continue;
            var placeholders = string.Join(",", values.Select(_ => "?"));
            // The table name is spliced into the SQL inside brackets; only the id values are bound
            // parameters.
            var rows = await db.QueryAsync<T>($"SELECT * FROM [{tableName}] WHERE ServerId IN ({placeholders})", values.Cast<object>().ToArray());
            // Rows whose selector returns null are left out, and a later row with the same server
            // id replaces an earlier one.
            foreach (var row in rows) { var serverId = getServerId(row); if (serverId.HasValue) result[serverId.Value] = row; }
        }
        return result;
    }

    public static async Task<Dictionary<string, T>> LoadByTextKeysAsync<T>(SQLite.SQLiteAsyncConnection db, string tableName, string columnName, IEnumerable<string> keys, Func<T, string> getKey) where T : new()
    {
        var result = new Dictionary<string, T>(StringComparer.Ordinal);
        // Same batching as LoadByServerIdsAsync, but blank keys are dropped, and both the table
        // and the column name are spliced into the SQL.
        foreach (var chunk in keys.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).Chunk(900))
        {
            var values = chunk.ToArray(); if (values.Length == 0) continue;
            var placeholders = string.Join(",", values.Select(_ => "?"));
            var rows = await db.QueryAsync<T>($"SELECT * FROM [{tableName}] WHERE [{columnName}] IN ({placeholders})", values.Cast<object>().ToArray());
            // The result is keyed by getKey on each row, and rows that share a key overwrite one
            // another, so the last one read wins.
            foreach (var row in rows) result[getKey(row)] = row;
        }
        return result;
    }

    public static async Task<Dictionary<int, T>> LoadByIntKeysAsync<T>(SQLite.SQLiteAsyncConnection db, string tableName, string columnName, IEnumerable<int> keys, Func<T, int> getKey) where T : new()
    {
        var result = new Dictionary<int, T>();
        // Same as LoadByTextKeysAsync for integer columns, with non-positive keys dropped before
        // batching.
        foreach (var chunk in keys.Where(x => x > 0).Distinct().Chunk(900))
        {
            var values = chunk.ToArray(); if (values.Length == 0) continue;
            var placeholders = string.Join(",", values.Select(_ => "?"));
            var rows = await db.QueryAsync<T>($"SELECT * FROM [{tableName}] WHERE [{columnName}] IN ({placeholders})", values.Cast<object>().ToArray());
            foreach (var row in rows) result[getKey(row)] = row;
        }
        return result;
    }

    /// <summary>
    /// Once per database, this clears the listed pull cursors, and their per-tenant forms such as
    /// "ReferenceData:{slug}", so those modules re-pull from scratch under protocol version "2".
    /// The marker is written in the same transaction, so a crash leaves either both changes or
    /// neither.
    /// </summary>
    public static async Task EnsureProtocolAsync(SQLite.SQLiteAsyncConnection db)
    {
        var marker = await db.Table<SyncCursor>().Where(x => x.EntityName == ProtocolMarker).FirstOrDefaultAsync();
        // A missing marker row reads as null here, so a database that has never run this falls
        // through to the reset.
        if (marker?.CursorValue == "2") return;
        var pullCursors = new[] { "ReferenceData", "Locations", "Products", "Stock", "StockTransfers", "PurchaseReferences", "Expenses", "SaleReferences", "Quotations", "DeliveryNotes", "Purchases", "PurchaseReturns", "Sales", "SaleReturns" };
        await db.RunInTransactionAsync(connection =>
        {
            // Delete removes the row keyed by the bare name, and the LIKE pattern removes the
            // suffixed rows; "Stock:%" matches "Stock:main" but not "StockTransfers", because the
            // colon must follow the name directly.
            foreach (var name in pullCursors) { connection.Delete<SyncCursor>(name); connection.Execute("DELETE FROM SyncCursors WHERE EntityName LIKE ?", name + ":%"); }
            connection.InsertOrReplace(new SyncCursor { EntityName = ProtocolMarker, CursorValue = "2", UpdatedAtUtc = DateTime.UtcNow });
        });
    }
}
