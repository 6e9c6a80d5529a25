/*
 * Pulls sales changed on the server since the Sales tick cursor and merges them into the local
 * SQLite store. PullAsync reads the cursor, lets IncrementalSyncRunner.RunAsync fetch pages from
 * the tenant-scoped endpoint, and applies each one through ApplyPageAsync; the cursor advances
 * only when the run succeeds. Each page is written in a single transaction: header upserts,
 * detail-set replacement, then deletions, with protected local rows skipped at every step.
 * Failures of any kind come back as a SaleSyncResult.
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

public sealed class SaleSyncService
{
    /// <summary>
    /// Names this service's SyncCursor row and is also the string passed to LoadByServerIdsAsync
    /// for local sales.
    /// </summary>
    private const string CursorName = "Sales";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;

    public SaleSyncService(
        ApiClient apiClient,
        AuthSession authSession,
        LocalDatabase localDatabase)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
    }

    public async Task<SaleSyncResult> PullAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug))
        {
            return SaleSyncResult.Fail(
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

            // TryParse sets afterTicks to 0 when the cursor is absent or unreadable, so the pull
            // then starts from the beginning.
            long.TryParse(
                cursor?.CursorValue,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out afterTicks);

            var totalDetails = 0;
            var endpoint =
                $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/sales/pull";

            var result =
                await IncrementalSyncRunner.RunAsync<SaleSyncResponse>(
                    _apiClient,
                    endpoint,
                    afterTicks,
                    async (page, _) =>
                    {
                        // Counts snapshots received, not detail lines, and includes snapshots
                        // later skipped.
                        totalDetails += page.DetailSnapshots.Count;
                        return await ApplyPageAsync(connection, page);
                    },
                    cancellationToken);

            if (!result.Success)
            {
                return SaleSyncResult.Fail(
                    result.Message ?? "Sale synchronization failed.");
            }

            // Saved only after a successful run; earlier failures keep the old cursor even though
            // already applied pages remain committed.
            await connection.InsertOrReplaceAsync(new SyncCursor
            {
                EntityName = CursorName,
                CursorValue = result.Cursor.ToString(
                    CultureInfo.InvariantCulture),
                UpdatedAtUtc = DateTime.UtcNow
            });

            return SaleSyncResult.Ok(
                result.Count,
                totalDetails);
        }
        catch (HttpRequestException)
        {
            return SaleSyncResult.Fail(
                "Unable to connect to server.");
        }
        catch (TaskCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            return SaleSyncResult.Fail(
                "Sale synchronization timed out.");
        }
        catch (OperationCanceledException)
        {
            return SaleSyncResult.Fail(
                "Sale synchronization was cancelled.");
        }
        catch
        {
            return SaleSyncResult.Fail(
                "Sale synchronization failed.");
        }
    }

    /// <summary>
    /// Returns the page's sale count, including sales left untouched because they are protected.
    /// </summary>
    private static async Task<int> ApplyPageAsync(
        SQLiteAsyncConnection db,
        SaleSyncResponse page)
    {
        // Protection is looked up with two strings here, unlike the single string used for
        // returns.
        var protectedIds =
            await IncrementalSyncRunner.ProtectedLocalIdsAsync(
                db, "Sale", "POS");

        // Deleted ids are included so the deleted list can be built from the same map.
        var serverIds = page.Sales
            .Select(x => x.Id)
            .Concat(page.DeletedSaleIds)
            .ToArray();

        var map =
            await IncrementalSyncRunner.LoadByServerIdsAsync<LocalSale>(
                db,
                CursorName,
                serverIds,
                x => x.ServerId);

        var rows = page.Sales
            .Select(item => new
            {
                Item = item,
                Local = map.GetValueOrDefault(item.Id)
            })
            .ToList();

        // Reusing an existing LocalId makes the upsert overwrite that row; new sales get a
        // hyphen-free GUID. A page repeating a sale id makes ToDictionary throw, which PullAsync
        // reports as a generic failure.
        var localIds = rows.ToDictionary(
            x => x.Item.Id,
            x => x.Local?.LocalId ?? Guid.NewGuid().ToString("N"));

        // Duplicates are dropped and ids with no local sale are ignored, since there is nothing to
        // delete.
        var deleted = page.DeletedSaleIds
            .Distinct()
            .Select(id => map.GetValueOrDefault(id))
            .Where(x => x is not null)
            .Cast<LocalSale>()
            .ToList();

        await db.RunInTransactionAsync(connection =>
        {
            foreach (var row in rows)
            {
                var item = row.Item;
                var localId = localIds[item.Id];

                // Only sales already stored locally can be protected; new ones are always
                // inserted.
                if (row.Local is not null &&
                    protectedIds.Contains(row.Local.LocalId))
                {
                    continue;
                }

                connection.InsertOrReplace(new LocalSale
                {
                    LocalId = localId,
                    ServerId = item.Id,
                    SaleDate = item.SaleDate,
                    CustomerId = item.CustomerId,
                    StoreId = item.StoreId,
                    OrderTax = item.OrderTax,
                    Discount = item.Discount,
                    ShippingCost = item.ShippingCost,
                    TotalCost = item.TotalCost,
                    PaidAmount = item.PaidAmount,
                    Balance = item.Balance,
                    Status = item.Status,
                    PaymentStatus = item.PaymentStatus,
                    PaymentType = item.PaymentType,
                    Note = item.Note,
                    IsReturn = item.IsReturn,
                    AddedDateTime = item.AddedDateTime,
                    UpdatedDateTime = item.UpdatedDateTime,
                    SalespersonUserId = item.SalespersonUserId,
                    SalespersonName = item.SalespersonName,
                    RefpersonName = item.RefpersonName,
                    IsDeletedLocally = false,
                    LastChangedTicks = item.ChangedTicks
                });
            }

            // Only snapshots for sales in this page's header list are applied.
            foreach (var snapshot in page.DetailSnapshots)
            {
                if (!localIds.TryGetValue(
                        snapshot.SaleId,
                        out var saleLocalId))
                {
                    continue;
                }

                if (protectedIds.Contains(saleLocalId))
                    continue;

                // Clearing the sale's lines first lets the snapshot replace its detail set
                // entirely.
                connection.Execute(
                    "DELETE FROM SaleDetails WHERE SaleLocalId = ?",
                    saleLocalId);

                foreach (var detail in snapshot.Details)
                {
                    // Line ids are built from the server id, e.g. detail 42 becomes "server-42".
                    connection.Insert(new LocalSaleDetail
                    {
                        LocalId = $"server-{detail.Id}",
                        ServerId = detail.Id,
                        SaleLocalId = saleLocalId,
                        ProductId = detail.ProductId,
                        SerialNo = detail.SerialNo,
                        PurchasePrice = detail.PurchasePrice,
                        NetUnitPrice = detail.NetUnitPrice,
                        Quantity = detail.Quantity,
                        Discount = detail.Discount,
                        Tax = detail.Tax,
                        Subtotal = detail.Subtotal,
                        BonusUnitPrice = detail.BonusUnitPrice,
                        BonusSubtotal = detail.BonusSubtotal
                    });
                }
            }

            foreach (var item in deleted)
            {
                if (protectedIds.Contains(item.LocalId))
                    continue;

                // Lines are deleted before the sale itself so none outlive their header.
                connection.Execute(
                    "DELETE FROM SaleDetails WHERE SaleLocalId = ?",
                    item.LocalId);
                connection.Delete(item);
            }
        });

        return page.Sales.Count;
    }
}

public sealed class SaleSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int SaleCount { get; init; }
    public int DetailSnapshotCount { get; init; }
    public bool ProtectedSaleSkipped { get; init; }

    /// <summary>
    /// skipped only sets ProtectedSaleSkipped and chooses the message about a preserved local sale.
    /// </summary>
    public static SaleSyncResult Ok(
        int count,
        int details,
        bool skipped = false) =>
        new()
        {
            Success = true,
            SaleCount = count,
            DetailSnapshotCount = details,
            ProtectedSaleSkipped = skipped,
            Message = skipped
                ? "Sales synchronized. A pending or conflicting local Sale was preserved."
                : "Sales synchronized successfully."
        };

    public static SaleSyncResult Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}
