/*
 * Pulls purchase orders from the server into the local SQLite store, resuming from a saved numeric
 * cursor. PullAsync reads the cursor and passes each downloaded page to ApplyPageAsync through
 * IncrementalSyncRunner. It writes the new cursor only after the whole run succeeds.
 * ApplyPageAsync upserts orders, replaces their detail lines and removes deleted orders in one
 * transaction per page. It skips any order whose local id appears in a queued local Purchase
 * change, as collected by ProtectedAsync. Outcomes, including caught exceptions, come back as a
 * PurchaseSyncResult instead of being thrown.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class PurchaseSyncService
{
    /// <summary>
    /// Names the SyncCursor row that stores this service's pull position.
    /// </summary>
    private const string CursorName = "Purchases"; private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public PurchaseSyncService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<PurchaseSyncResult> PullAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug)) return PurchaseSyncResult.Fail("Authenticated session is required.");
        try
        {
            // If the cursor row is missing or its value does not parse as an integer, since stays
            // at 0, the value TryParse assigns on failure.
            var db = await _localDatabase.GetConnectionAsync(); var c = await db.Table<SyncCursor>().Where(x => x.EntityName == CursorName).FirstOrDefaultAsync(); long.TryParse(c?.CursorValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var since);
            var endpoint = "api/app/" + Uri.EscapeDataString(_authSession.TenantSlug) + "/sync/purchases/pull"; int details = 0;
            // details adds up DetailSnapshots across every page the runner delivers, and each page
            // is applied through ApplyPageAsync on the same connection.
            var result = await IncrementalSyncRunner.RunAsync<PurchaseSyncResponse>(_apiClient, endpoint, since, async (page, _) => { details += page.DetailSnapshots.Count; return await ApplyPageAsync(db, page); }, cancellationToken, "records");
            if (!result.Success) return PurchaseSyncResult.Fail(result.Message ?? "Purchase synchronization failed.");
            // The cursor is saved only after every page succeeded, so after any failure the
            // earlier cursor stays and the next pull repeats from it.
            await db.InsertOrReplaceAsync(new SyncCursor { EntityName = CursorName, CursorValue = result.Cursor.ToString(CultureInfo.InvariantCulture), UpdatedAtUtc = DateTime.UtcNow });
            return PurchaseSyncResult.Ok(result.Count, details);
        }
        catch (HttpRequestException) { return PurchaseSyncResult.Fail("Unable to connect to server."); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return PurchaseSyncResult.Fail("Purchase synchronization timed out."); }
        catch (OperationCanceledException) { return PurchaseSyncResult.Fail("Purchase synchronization was cancelled."); }
        catch { return PurchaseSyncResult.Fail("Purchase synchronization failed."); }
    }

    /// <summary>
    /// Applies one page and returns page.Purchases.Count, which also counts orders skipped because
    /// they are protected.
    /// </summary>
    private static async Task<int> ApplyPageAsync(SQLiteAsyncConnection db, PurchaseSyncResponse page)
    {
        // Local rows for both updated and deleted server ids are loaded in one pass, keyed by
        // ServerId.
        var protectedIds = await ProtectedAsync(db); var map = await IncrementalSyncRunner.LoadByServerIdsAsync<LocalPurchaseOrder>(db, "PurchaseOrders", page.Purchases.Select(x => x.Id).Concat(page.DeletedPurchaseIds), x => x.ServerId);
        // Existing orders keep their LocalId, and new ones get a fresh 32-character GUID string. A
        // server id repeated within Purchases makes ToDictionary throw, which PullAsync reports as
        // a generic failure. Deleted ids with no local row are dropped.
        var rows = page.Purchases.Select(item => (Item: item, Local: map.GetValueOrDefault(item.Id))).ToList(); var localIds = rows.ToDictionary(x => x.Item.Id, x => x.Local?.LocalId ?? Guid.NewGuid().ToString("N")); var deleted = page.DeletedPurchaseIds.Distinct().Select(id => map.GetValueOrDefault(id)).Where(x => x is not null).Cast<LocalPurchaseOrder>().ToList();
        await db.RunInTransactionAsync(connection =>
        {
            // Only existing rows can be protected, because a freshly generated GUID cannot be in
            // the queue. Protected orders keep their local values, and every other order is
            // overwritten with the server copy with its deleted flag cleared.
            foreach (var pair in rows) { var item = pair.Item; var localId = localIds[item.Id]; if (pair.Local is not null && protectedIds.Contains(localId)) continue; connection.InsertOrReplace(new LocalPurchaseOrder { LocalId = localId, ServerId = item.Id, OrderDate = item.OrderDate, SupplierId = item.SupplierId, WarehouseId = item.WarehouseId, CurrencyId = item.CurrencyId, OrderTax = item.OrderTax, Discount = item.Discount, ShippingCost = item.ShippingCost, TotalCost = item.TotalCost, PaidAmount = item.PaidAmount, Balance = item.Balance, Status = item.Status, PaymentStatus = item.PaymentStatus, PaymentType = item.PaymentType, Note = item.Note, AddedDateTime = item.AddedDateTime, UpdatedDateTime = item.UpdatedDateTime, AddedById = item.AddedById, AddedByName = item.AddedByName, IsDeletedLocally = false, LastChangedTicks = item.ChangedTicks }); }
            // A snapshot replaces all detail lines of its order. The existing lines are deleted
            // first, then each server line is inserted with LocalId "server-" plus its id.
            // Snapshots for orders that are not in this page's Purchases, or are protected, are
            // ignored.
            foreach (var snapshot in page.DetailSnapshots) { if (!localIds.TryGetValue(snapshot.PurchaseId, out var localId) || protectedIds.Contains(localId)) continue; connection.Execute("DELETE FROM PurchaseOrderDetails WHERE PurchaseLocalId = ?", localId); foreach (var d in snapshot.Details) connection.Insert(new LocalPurchaseOrderDetail { LocalId = "server-" + d.Id, ServerId = d.Id, PurchaseLocalId = localId, ProductId = d.ProductId, SerialNo = d.SerialNo, NetUnitCost = d.NetUnitCost, Quantity = d.Quantity, Discount = d.Discount, Tax = d.Tax, Subtotal = d.Subtotal }); }
            // Details are removed before their order row so that no lines are left pointing at a
            // removed order.
            foreach (var record in deleted) { if (protectedIds.Contains(record.LocalId)) continue; connection.Execute("DELETE FROM PurchaseOrderDetails WHERE PurchaseLocalId = ?", record.LocalId); connection.Delete(record); }
        });
        return page.Purchases.Count;
    }

    /// <summary>
    /// Collects the LocalIds of Purchase queue items that are still Pending or NeedsReview. A
    /// payload that fails to deserialize or has a blank LocalId adds nothing.
    /// </summary>
    private static async Task<HashSet<string>> ProtectedAsync(SQLiteAsyncConnection db)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var q in await db.Table<SyncQueueItem>().Where(x => x.Module == "Purchase").ToListAsync())
        {
            if (q.Status is not ("Pending" or "NeedsReview")) continue;
            try { var p = JsonSerializer.Deserialize<PurchasePendingPayload>(q.PayloadJson); if (!string.IsNullOrWhiteSpace(p?.LocalId)) result.Add(p.LocalId); } catch { }
        }
        return result;
    }
}
/// <summary>
/// Status returned by PullAsync; Fail leaves both counts at 0.
/// </summary>
public sealed class PurchaseSyncResult { public bool Success { get; init; } public int PurchaseCount { get; init; } public int DetailSnapshotCount { get; init; } public string Message { get; init; } = string.Empty; public static PurchaseSyncResult Ok(int count, int details) => new() { Success = true, PurchaseCount = count, DetailSnapshotCount = details, Message = "Purchases synchronized successfully." }; public static PurchaseSyncResult Fail(string message) => new() { Success = false, Message = message }; }
