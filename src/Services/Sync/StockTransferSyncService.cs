/*
 * Pulls stock-transfer changes for the current tenant from the server page by page, starting from
 * a stored cursor, and writes them into the local tables. PullAsync reads the cursor, passes
 * ApplyPageAsync to IncrementalSyncRunner.RunAsync as the page handler, and saves the returned
 * cursor only after the run succeeds. ApplyPageAsync upserts transfers, rebuilds their detail rows
 * from the page's snapshots and deletes transfers the server reports as deleted, all in one
 * transaction per page. Transfers that still have a Pending or NeedsReview queue item are left
 * untouched, so queued local edits are not overwritten by server data.
 */
using System.Globalization;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.StockTransfer;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class StockTransferSyncService
{
    private const string Module = "StockTransfer";
    private const string CursorName = "StockTransfers";

    private readonly ApiClient _api;
    private readonly AuthSession _session;
    private readonly LocalDatabase _database;

    public StockTransferSyncService(
        ApiClient api,
        AuthSession session,
        LocalDatabase database)
    {
        _api = api;
        _session = session;
        _database = database;
    }

    /// <summary>
    /// Returns without pulling when there is no tenant slug.
    /// </summary>
    public async Task PullAsync(
        CancellationToken cancellationToken = default)
    {
        var slug = _session.Current?.TenantSlug;

        if (string.IsNullOrWhiteSpace(slug))
        {
            return;
        }

        var db =
            await _database.GetConnectionAsync();

        var cursor =
            await db.Table<SyncCursor>()
                .Where(x => x.EntityName == CursorName)
                .FirstOrDefaultAsync();

        // The parse result is discarded: a missing cursor row or an unparsable value leaves
        // cursorValue at 0, which becomes the starting cursor.
        _ =
            long.TryParse(
                cursor?.CursorValue,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var cursorValue);

        var route =
            $"api/app/{Uri.EscapeDataString(slug)}/sync/stock-transfers/pull";

        // The handler returns the number of transfers in each page; the fourth tuple element is
        // not used.
        var (success, error, nextCursor, _) =
            await IncrementalSyncRunner.RunAsync(
                _api,
                route,
                cursorValue,
                (StockTransferSyncResponse page, CancellationToken _) =>
                    ApplyPageAsync(db, page),
                cancellationToken,
                "records");

        // On failure the cursor is not saved, so pages already committed stay in the database
        // while the next pull starts again from the old cursor.
        if (!success)
        {
            throw new HttpRequestException(error);
        }

        // Written with the invariant culture to match the TryParse above.
        await db.InsertOrReplaceAsync(
            new SyncCursor
            {
                EntityName = CursorName,
                CursorValue =
                    nextCursor.ToString(
                        CultureInfo.InvariantCulture),
                UpdatedAtUtc = DateTime.UtcNow
            });
    }

    /// <summary>
    /// The pending set and the existing rows are loaded before the transaction because its body
    /// runs on the synchronous connection.
    /// </summary>
    private static async Task<int> ApplyPageAsync(
        SQLite.SQLiteAsyncConnection db,
        StockTransferSyncResponse page)
    {
        var pending =
            await PendingAsync(db);

        // A single lookup keyed by server id covers both the changed and the deleted ids in the
        // page.
        var map =
            await IncrementalSyncRunner
                .LoadByServerIdsAsync<LocalStockTransfer>(
                    db,
                    CursorName,
                    page.Transfers.Select(x => x.Id)
                        .Concat(page.DeletedStockTransferIds),
                    x => x.ServerId);

        // A null Row means the server transfer has no local row yet.
        var rows =
            page.Transfers.Select(item =>
                    new
                    {
                        Item = item,
                        Row =
                            map.GetValueOrDefault(item.Id)
                    })
                .ToList();

        // Distinct keeps one id listed twice from deleting the same row twice; ids with no local
        // row are dropped.
        var deleted =
            page.DeletedStockTransferIds
                .Distinct()
                .Select(id =>
                    map.GetValueOrDefault(id))
                .Where(x => x is not null)
                .Cast<LocalStockTransfer>()
                .ToList();

        // Two snapshots with the same transfer id make ToDictionary throw before anything is
        // written for the page.
        var snapshots =
            page.DetailSnapshots
                .ToDictionary(x => x.StockTransferId);

        await db.RunInTransactionAsync(
            connection =>
            {
                foreach (var entry in rows)
                {
                    var item = entry.Item;
                    var row = entry.Row;

                    // A transfer with a queued local operation keeps its local state, and this
                    // page's server version of it is not applied.
                    if (row is not null &&
                        pending.Contains(row.LocalId))
                    {
                        continue;
                    }

                    // New rows get a fresh LocalId, a GUID in "N" format of 32 hex digits without
                    // hyphens.
                    row ??=
                        new LocalStockTransfer
                        {
                            LocalId =
                                Guid.NewGuid()
                                    .ToString("N")
                        };

                    row.ServerId = item.Id;
                    row.TransferType =
                        item.TransferType;
                    row.FromWarehouseId =
                        item.FromWarehouseId;
                    row.FromStoreId =
                        item.FromStoreId;
                    row.ToWarehouseId =
                        item.ToWarehouseId;
                    row.ToStoreId =
                        item.ToStoreId;
                    row.TransferDate =
                        item.TransferDate;
                    row.Status = item.Status;
                    row.Note = item.Note;
                    row.AddedDateTime =
                        item.AddedDateTime;
                    row.UpdatedDateTime =
                        item.UpdatedDateTime;
                    row.AddedById =
                        item.AddedById;
                    row.AddedByName =
                        item.AddedByName;
                    row.LastChangedTicks =
                        item.ChangedTicks;
                    row.IsDeletedLocally = false;

                    connection.InsertOrReplace(row);

                    // Details are always cleared and rebuilt, so a transfer with no snapshot in
                    // this page ends up with no detail rows.
                    connection.Execute(
                        "DELETE FROM StockTransferDetails WHERE TransferLocalId=?",
                        row.LocalId);

                    if (snapshots.TryGetValue(
                            item.Id,
                            out var snapshot))
                    {
                        foreach (
                            var detail in
                                snapshot.Details)
                        {
                            // DetailKey joins the local id and product id, e.g. LocalId "ab12" and
                            // ProductId 42 give "ab12:42".
                            connection.Insert(
                                new LocalStockTransferDetail
                                {
                                    DetailKey =
                                        $"{row.LocalId}:{detail.ProductId}",
                                    TransferLocalId =
                                        row.LocalId,
                                    ProductId =
                                        detail.ProductId,
                                    Quantity =
                                        detail.Quantity,
                                    UnitCost =
                                        detail.UnitCost,
                                    Subtotal =
                                        detail.Subtotal
                                });
                        }
                    }
                }

                // Deletions skip transfers with queued local operations, just like the updates
                // above.
                foreach (
                    var row in
                        deleted.Where(x =>
                            pending.Contains(
                                x.LocalId) is false))
                {
                    connection.Execute(
                        "DELETE FROM StockTransferDetails WHERE TransferLocalId=?",
                        row.LocalId);

                    connection.Delete(row);
                }
            });

        // Counts every transfer in the page, including those skipped because of pending
        // operations.
        return page.Transfers.Count;
    }

    /// <summary>
    /// Collects the LocalIds referenced by this module's queue items, compared ordinally; payloads
    /// that fail to parse or carry a blank LocalId add nothing.
    /// </summary>
    private static async Task<HashSet<string>>
        PendingAsync(
            SQLite.SQLiteAsyncConnection db)
    {
        var result =
            new HashSet<string>(
                StringComparer.Ordinal);

        var queue =
            await db.Table<SyncQueueItem>()
                .Where(x => x.Module == Module)
                .ToListAsync();

        foreach (var item in queue)
        {
            // Only Pending and NeedsReview items protect a transfer; any other status is ignored.
            if (item.Status is not ("Pending" or "NeedsReview"))
            {
                continue;
            }

            try
            {
                var payload =
                    System.Text.Json
                        .JsonSerializer
                        .Deserialize<
                            StockTransferPendingPayload>(
                            item.PayloadJson);

                if (!string.IsNullOrWhiteSpace(
                        payload?.LocalId))
                {
                    result.Add(payload.LocalId);
                }
            }
            catch
            {
                // Ignore malformed payloads.
            }
        }

        return result;
    }
}
