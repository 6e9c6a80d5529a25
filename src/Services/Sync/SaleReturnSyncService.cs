/*
 * Pulls sale returns changed on the server since a stored tick cursor and merges them into the
 * local SQLite store. PullAsync reads the SaleReturns cursor and gives the tenant-scoped endpoint
 * to IncrementalSyncRunner.RunAsync, whose page callback calls ApplyPageAsync. The new cursor is
 * saved only after the whole run succeeds. ApplyPageAsync upserts headers, replaces detail sets
 * and removes deleted returns in one transaction per page, and leaves rows whose local ids
 * ProtectedLocalIdsAsync reports untouched. Each outcome, including exceptions, becomes a
 * SaleReturnSyncResult instead of being thrown.
 */
using System.Globalization;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class SaleReturnSyncService
{
    /// <summary>
    /// Key of this service's SyncCursor row; the same string is also passed to LoadByServerIdsAsync
    /// when looking up local returns.
    /// </summary>
    private const string CursorName = "SaleReturns";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public SaleReturnSyncService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<SaleReturnSyncResult> PullAsync(
        CancellationToken cancellationToken = default)
    {
        // Without a session and a non-blank tenant slug no endpoint can be built, so the pull
        // fails before any database or network work.
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return SaleReturnSyncResult.Fail(
                "Authenticated session is required.");
        }

        try
        {
            var connection = await _localDatabase.GetConnectionAsync();

            long afterTicks = 0;
            var cursor = await connection
                .Table<SyncCursor>()
                .Where(x => x.EntityName == CursorName)
                .FirstOrDefaultAsync();

            // A missing cursor row or an unparsable value leaves afterTicks at 0, because TryParse
            // writes 0 on failure, so the first pull starts from the beginning.
            long.TryParse(
                cursor?.CursorValue,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out afterTicks);

            // Counts detail snapshots, including ones ApplyPageAsync later skips; it is a count of
            // snapshots, not of detail lines.
            var totalDetails = 0;
            var endpoint =
                $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/sale-returns/pull";

            var result =
                await IncrementalSyncRunner.RunAsync<SaleReturnSyncResponse>(
                    _apiClient,
                    endpoint,
                    afterTicks,
                    async (page, _) =>
                    {
                        // Each page commits in its own transaction, so pages applied before a
                        // later failure stay in the local store although the cursor is not moved.
                        totalDetails += page.DetailSnapshots.Count;
                        return await ApplyPageAsync(connection, page);
                    },
                    cancellationToken);

            if (!result.Success)
            {
                return SaleReturnSyncResult.Fail(
                    result.Message ?? "Sale Return synchronization failed.");
            }

            // Reached only on success, so a failed run leaves the old cursor and the next pull
            // asks again from there; invariant culture matches the parse above.
            await connection.InsertOrReplaceAsync(new SyncCursor
            {
                EntityName = CursorName,
                CursorValue = result.Cursor.ToString(
                    CultureInfo.InvariantCulture),
                UpdatedAtUtc = DateTime.UtcNow
            });

            return SaleReturnSyncResult.Ok(
                result.Count,
                totalDetails);
        }
        catch (HttpRequestException)
        {
            return SaleReturnSyncResult.Fail(
                "Unable to connect to server.");
        }
        catch (TaskCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            return SaleReturnSyncResult.Fail(
                "Sale Return synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            return SaleReturnSyncResult.Fail(
                "Sale Return synchronization was cancelled.");
        }
        catch
        {
            return SaleReturnSyncResult.Fail(
                "Sale Return synchronization failed.");
        }
    }

    /// <summary>
    /// Returns the number of returns the page carried, counting ones skipped as protected. All
    /// async lookups run before the transaction, whose body works synchronously on the connection
    /// it is given.
    /// </summary>
    private static async Task<int> ApplyPageAsync(
        SQLiteAsyncConnection db,
        SaleReturnSyncResponse page)
    {
        var protectedIds =
            await IncrementalSyncRunner.ProtectedLocalIdsAsync(
                db, "SaleReturn");

        // Deleted ids share the lookup with changed ones, so the deleted list below can find
        // existing local rows in the same map.
        var serverIds = page.SaleReturns
            .Select(x => x.Id)
            .Concat(page.DeletedSaleReturnIds)
            .ToArray();

        var returnMap =
            await IncrementalSyncRunner.LoadByServerIdsAsync<LocalSaleReturn>(
                db,
                CursorName,
                serverIds,
                x => x.ServerId);

        // Parent sales are resolved to their local rows so a return can store its sale's LocalId;
        // returns without a SaleId are left out.
        var saleIds = page.SaleReturns
            .Where(x => x.SaleId.HasValue)
            .Select(x => x.SaleId!.Value)
            .ToArray();

        var saleMap =
            await IncrementalSyncRunner.LoadByServerIdsAsync<LocalSale>(
                db,
                "Sales",
                saleIds,
                x => x.ServerId);

        var rows = page.SaleReturns
            .Select(item => new
            {
                Item = item,
                Return = returnMap.GetValueOrDefault(item.Id),
                SaleLocalId = item.SaleId.HasValue &&
                              saleMap.TryGetValue(
                                  item.SaleId.Value,
                                  out var sale)
                    ? sale.LocalId
                    : null
            })
            .ToList();

        // An existing row keeps its LocalId, so the upsert overwrites it; a new return gets a
        // 32-character hex GUID. ToDictionary throws if a page lists the same return id twice.
        var localIds = rows.ToDictionary(
            x => x.Item.Id,
            x => x.Return?.LocalId ?? Guid.NewGuid().ToString("N"));

        var deleted = page.DeletedSaleReturnIds
            .Distinct()
            .Select(id => returnMap.GetValueOrDefault(id))
            .Where(x => x is not null)
            .Cast<LocalSaleReturn>()
            .ToList();

        await db.RunInTransactionAsync(connection =>
        {
            foreach (var row in rows)
            {
                var item = row.Item;
                var localId = localIds[item.Id];

                // A return with no local row is never treated as protected.
                if (row.Return?.LocalId is not null &&
                    protectedIds.Contains(row.Return.LocalId))
                {
                    continue;
                }

                connection.InsertOrReplace(new LocalSaleReturn
                {
                    LocalId = localId,
                    ServerId = item.Id,
                    SaleLocalId = row.SaleLocalId ?? string.Empty,
                    SaleId = item.SaleId,
                    ReturnDate = item.ReturnDate,
                    CustomerId = item.CustomerId,
                    StoreId = item.StoreId,
                    ReturnTax = item.ReturnTax,
                    TotalDiscount = item.TotalDiscount,
                    ShippingCost = item.ShippingCost,
                    TotalRefund = item.TotalRefund,
                    PaidAmount = item.PaidAmount,
                    RefundBalance = item.RefundBalance,
                    Status = item.Status,
                    PaymentStatus = item.PaymentStatus,
                    PaymentType = item.PaymentType,
                    PaymentSplitsJson = string.Equals(
                        row.Return?.PaymentType,
                        item.PaymentType,
                        StringComparison.OrdinalIgnoreCase)
                        ? row.Return?.PaymentSplitsJson ?? "[]"
                        : "[]",
                    ReturnReason = item.ReturnReason,
                    Notes = item.Notes,
                    AddedDateTime = item.AddedDateTime,
                    UpdatedDateTime = item.UpdatedDateTime,
                    SalesReturnPersonUserId = item.SalesReturnPersonUserId,
                    SalesReturnPersonName = item.SalesReturnPersonName,
                    IsDeletedLocally = false,
                    LastChangedTicks = item.ChangedTicks
                });
            }

            foreach (var snapshot in page.DetailSnapshots)
            {
                // Snapshots for returns not in this page's header list have no localIds entry and
                // are skipped.
                if (!localIds.TryGetValue(
                        snapshot.SaleReturnId,
                        out var saleReturnLocalId))
                {
                    continue;
                }

                if (protectedIds.Contains(saleReturnLocalId))
                    continue;

                // Removing the current lines first makes the snapshot replace the detail set as a
                // whole, so lines dropped on the server disappear locally.
                connection.Execute(
                    "DELETE FROM SaleReturnDetails WHERE SaleReturnLocalId = ?",
                    saleReturnLocalId);

                foreach (var detail in snapshot.Details)
                {
                    // Detail LocalIds come from the server id, so detail 901 becomes "server-901".
                    connection.Insert(new LocalSaleReturnDetail
                    {
                        LocalId = $"server-{detail.Id}",
                        ServerId = detail.Id,
                        SaleReturnLocalId = saleReturnLocalId,
                        ProductId = detail.ProductId,
                        SerialNo = detail.SerialNo,
                        NetUnitPrice = detail.NetUnitPrice,
                        SaleQty = detail.SaleQty,
                        Quantity = detail.Quantity,
                        Discount = detail.Discount,
                        Tax = detail.Tax,
                        Subtotal = detail.Subtotal
                    });
                }
            }

            foreach (var item in deleted)
            {
                if (protectedIds.Contains(item.LocalId))
                    continue;

                // Details go before their header so no detail rows are left pointing at a removed
                // return.
                connection.Execute(
                    "DELETE FROM SaleReturnDetails WHERE SaleReturnLocalId = ?",
                    item.LocalId);
                connection.Delete(item);
            }
        });

        return page.SaleReturns.Count;
    }
}

public sealed class SaleReturnSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int SaleReturnCount { get; init; }
    public int DetailSnapshotCount { get; init; }
    public bool ProtectedReturnSkipped { get; init; }

    /// <summary>
    /// The skipped flag only sets ProtectedReturnSkipped and picks the longer message.
    /// </summary>
    public static SaleReturnSyncResult Ok(
        int count,
        int details,
        bool skipped = false) =>
        new()
        {
            Success = true,
            SaleReturnCount = count,
            DetailSnapshotCount = details,
            ProtectedReturnSkipped = skipped,
            Message = skipped
                ? "Sale Returns synchronized. A pending or conflicting local Sale Return was preserved."
                : "Sale Returns synchronized successfully."
        };

    public static SaleReturnSyncResult Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}
