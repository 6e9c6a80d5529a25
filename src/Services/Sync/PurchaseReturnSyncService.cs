/*
 * Pulls purchase return changes from the server into the local SQLite store. PullAsync reads the
 * stored "PurchaseReturns" cursor, treating a missing or unparsable value as 0. It passes the
 * tenant-scoped pull endpoint and a page callback to IncrementalSyncRunner, and saves the new
 * cursor only when the runner reports success. Each page is applied in one transaction: headers
 * are upserted, detail lines are replaced per snapshot and deleted headers are removed. Any return
 * that has a Pending or NeedsReview queue item is skipped, so unpushed local edits are not
 * overwritten.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.PurchaseReturn;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class PurchaseReturnSyncService
{
    /// <summary>
    /// Also passed to LoadByServerIdsAsync when existing headers are looked up.
    /// </summary>
    private const string CursorName = "PurchaseReturns";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public PurchaseReturnSyncService(ApiClient apiClient, AuthSession authSession, LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<PurchaseReturnSyncResult> PullAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return PurchaseReturnSyncResult.Fail("Authenticated session is required.");
        }

        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            var cursor = await db.Table<SyncCursor>().Where(x => x.EntityName == CursorName).FirstOrDefaultAsync();
            // A failed parse, including a null value when no cursor row exists, leaves token at 0.
            _ = long.TryParse(cursor?.CursorValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var token);
            var endpoint = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/purchase-returns/pull";
            var detailCount = 0;
            var result = await IncrementalSyncRunner.RunAsync<PurchaseReturnSyncResponse>(
                _apiClient,
                endpoint,
                token,
                async (page, _) =>
                {
                    // Counts snapshots, not individual lines, summed across all pages of this
                    // pull.
                    detailCount += page.DetailSnapshots.Count;
                    return await ApplyPageAsync(db, page);
                },
                cancellationToken,
                "records");
            if (!result.Success)
            {
                return PurchaseReturnSyncResult.Fail(result.Message ?? "Purchase Return synchronization failed.");
            }

            // The cursor moves only after all pages were applied. After a failure the next pull
            // starts from the old cursor and reapplies pages through upserts.
            await SaveCursorAsync(db, result.Cursor);
            return PurchaseReturnSyncResult.Ok(result.Count, detailCount);
        }
        catch (HttpRequestException)
        {
            return PurchaseReturnSyncResult.Fail("Unable to connect to server.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return PurchaseReturnSyncResult.Fail("Purchase Return synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            return PurchaseReturnSyncResult.Fail("Purchase Return synchronization was cancelled.");
        }
        catch
        {
            return PurchaseReturnSyncResult.Fail("Purchase Return synchronization failed.");
        }
    }

    /// <summary>
    /// Applies one page and returns the number of headers received, including any skipped as
    /// protected.
    /// </summary>
    private static async Task<int> ApplyPageAsync(SQLiteAsyncConnection db, PurchaseReturnSyncResponse page)
    {
        // Read once per page, before the transaction, and used for every skip check below.
        var protectedIds = await ProtectedLocalIdsAsync(db);
        // Loads existing local headers for both upserted and deleted server ids, keyed by
        // ServerId.
        var map = await IncrementalSyncRunner.LoadByServerIdsAsync<LocalPurchaseReturn>(
            db,
            CursorName,
            page.PurchaseReturns.Select(x => x.Id).Concat(page.DeletedPurchaseReturnIds),
            x => x.ServerId);
        var rows = page.PurchaseReturns.Select(item => new
        {
            Item = item,
            Local = map.GetValueOrDefault(item.Id)
        }).ToList();
        // Known records keep their LocalId, and new ones get a fresh GUID in "N" form. Duplicate
        // ids within one page make ToDictionary throw, which PullAsync reports as a failure.
        var localIds = rows.ToDictionary(x => x.Item.Id, x => x.Local?.LocalId ?? Guid.NewGuid().ToString("N"));
        // Repeated delete ids are collapsed, and ids with no local copy are dropped.
        var deleted = page.DeletedPurchaseReturnIds.Distinct().Select(id => map.GetValueOrDefault(id)).Where(x => x is not null).Cast<LocalPurchaseReturn>().ToList();

        await db.RunInTransactionAsync(connection =>
        {
            foreach (var row in rows)
            {
                var item = row.Item;
                var localId = localIds[item.Id];
                // Only rows that already exist locally can be protected, since new rows get ids no
                // queue item refers to.
                if (row.Local is not null && protectedIds.Contains(localId)) continue;

                // Replaces the whole local row and clears IsDeletedLocally. Local payment split
                // JSON survives only when the payment type is unchanged (compared without case);
                // otherwise it resets to "[]".
                connection.InsertOrReplace(new LocalPurchaseReturn
                {
                    LocalId = localId,
                    ServerId = item.Id,
                    ReturnDate = item.ReturnDate,
                    SupplierId = item.SupplierId,
                    WarehouseId = item.WarehouseId,
                    ReturnTax = item.ReturnTax,
                    Discount = item.Discount,
                    ShippingCost = item.ShippingCost,
                    TotalCost = item.TotalCost,
                    RefundedAmount = item.RefundedAmount,
                    Balance = item.Balance,
                    Status = item.Status,
                    PaymentStatus = item.PaymentStatus,
                    PaymentType = item.PaymentType,
                    PaymentSplitsJson = string.Equals(row.Local?.PaymentType, item.PaymentType, StringComparison.OrdinalIgnoreCase) ? row.Local?.PaymentSplitsJson ?? "[]" : "[]",
                    Note = item.Note,
                    AddedDateTime = item.AddedDateTime,
                    UpdatedDateTime = item.UpdatedDateTime,
                    AddedById = item.AddedById,
                    AddedByName = item.AddedByName,
                    IsDeletedLocally = false,
                    LastChangedTicks = item.ChangedTicks
                });
            }

            // A snapshot replaces all lines of its return. Snapshots for returns not among this
            // page's headers are skipped, because only those headers have an entry in localIds.
            foreach (var snapshot in page.DetailSnapshots)
            {
                if (!localIds.TryGetValue(snapshot.PurchaseReturnId, out var localId)) continue;
                if (protectedIds.Contains(localId)) continue;
                connection.Execute("DELETE FROM PurchaseReturnDetails WHERE PurchaseReturnLocalId = ?", localId);
                foreach (var detail in snapshot.Details)
                {
                    // Server-sourced lines get the local id "server-" plus the server id, so the
                    // same line always maps to the same local key.
                    connection.Insert(new LocalPurchaseReturnDetail
                    {
                        LocalId = $"server-{detail.Id}",
                        ServerId = detail.Id,
                        PurchaseReturnLocalId = localId,
                        ProductId = detail.ProductId,
                        SerialNo = detail.SerialNo,
                        NetUnitCost = detail.NetUnitCost,
                        Quantity = detail.Quantity,
                        Discount = detail.Discount,
                        Tax = detail.Tax,
                        Subtotal = detail.Subtotal
                    });
                }
            }

            // Protected headers are kept even when the server reports them deleted.
            foreach (var header in deleted)
            {
                if (protectedIds.Contains(header.LocalId)) continue;
                connection.Execute("DELETE FROM PurchaseReturnDetails WHERE PurchaseReturnLocalId = ?", header.LocalId);
                connection.Delete(header);
            }
        });
        return page.PurchaseReturns.Count;
    }

    /// <summary>
    /// The status filter runs in memory after loading all PurchaseReturn queue items. Payloads that
    /// cannot be read are ignored, so they protect nothing.
    /// </summary>
    private static async Task<HashSet<string>> ProtectedLocalIdsAsync(SQLiteAsyncConnection db)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var queue in await db.Table<SyncQueueItem>().Where(x => x.Module == "PurchaseReturn").ToListAsync())
        {
            if (queue.Status is not ("Pending" or "NeedsReview")) continue;
            try
            {
                var payload = JsonSerializer.Deserialize<PurchaseReturnPendingPayload>(queue.PayloadJson);
                if (!string.IsNullOrWhiteSpace(payload?.LocalId)) result.Add(payload.LocalId);
            }
            catch { }
        }
        return result;
    }

    /// <summary>
    /// Upserts the single cursor row, stored as an invariant-culture string so it parses back the
    /// same way.
    /// </summary>
    private static Task<int> SaveCursorAsync(SQLiteAsyncConnection db, long cursor)
    {
        return db.InsertOrReplaceAsync(new SyncCursor
        {
            EntityName = CursorName,
            CursorValue = cursor.ToString(CultureInfo.InvariantCulture),
            UpdatedAtUtc = DateTime.UtcNow
        });
    }
}

public sealed class PurchaseReturnSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int PurchaseReturnCount { get; init; }
    public int DetailSnapshotCount { get; init; }
    public static PurchaseReturnSyncResult Ok(int count, int details) => new()
    {
        Success = true,
        PurchaseReturnCount = count,
        DetailSnapshotCount = details,
        Message = "Purchase Returns synchronized successfully."
    };

    /// <summary>
    /// Counts stay zero on failure.
    /// </summary>
    public static PurchaseReturnSyncResult Fail(string message) => new() { Success = false, Message = message };
}
