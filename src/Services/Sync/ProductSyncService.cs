/*
 * Pulls product changes from the server in pages and writes them into the local product table,
 * saving a cursor only after a successful run. PullAsync reads the stored cursor and hands the
 * route and ApplyPageAsync to IncrementalSyncRunner. It then maps each kind of failure to a
 * message. ApplyPageAsync first collects the local ids of products that still have Pending or
 * NeedsReview queue rows. It skips those products when upserting or deleting, so unsent local
 * edits are not overwritten by server data.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Services.Core;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Product;

namespace Mirelin.Maui.Services.Sync;

public sealed class ProductSyncService
{
    private const string CursorName = "Products";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;
    private readonly SyncCursorService _cursorService;
    public ProductSyncService(ApiClient apiClient, AuthSession authSession, LocalDatabase localDatabase, SyncCursorService cursorService) { _apiClient = apiClient; _authSession = authSession; _localDatabase = localDatabase; _cursorService = cursorService; }
    public async Task<ProductSyncResult> PullAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug)) return ProductSyncResult.Fail("Authenticated session is required.");
        // A TaskCanceledException while the caller's token is not cancelled is reported as a
        // timeout. Cancellation by the caller is reported as cancelled, and any other exception
        // becomes a generic failure.
        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // A missing or unparsable cursor leaves since at 0.
            long.TryParse(await _cursorService.GetAsync(CursorName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var since);
            var route = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/sync/products/pull";
            // The page callback ignores its second argument, and its result is the page's product
            // count.
            var result = await IncrementalSyncRunner.RunAsync<ProductSyncResponse>(_apiClient, route, since, (p, _) => ApplyPageAsync(db, p), cancellationToken, "records");
            if (!result.Success) return ProductSyncResult.Fail(result.Message ?? "Product synchronization failed.");
            // The cursor is saved only after the runner reports success, so a failed run covers
            // the same range again next time.
            await _cursorService.SetAsync(CursorName, result.Cursor.ToString(CultureInfo.InvariantCulture)); return ProductSyncResult.Ok(result.Count);
        }
        catch (HttpRequestException) { return ProductSyncResult.Fail("Unable to connect to server."); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return ProductSyncResult.Fail("Product synchronization timed out."); }
        catch (OperationCanceledException) { return ProductSyncResult.Fail("Product synchronization was cancelled."); }
        catch { return ProductSyncResult.Fail("Product synchronization failed."); }
    }
    private static async Task<int> ApplyPageAsync(SQLiteAsyncConnection db, ProductSyncResponse page)
    {
        // Ordinal comparison matches local ids exactly as stored.
        var protectedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var queueItem in await db.Table<SyncQueueItem>()
            .Where(item => item.Module == "Product")
            .ToListAsync())
        {
            // Only rows still waiting to be pushed protect their product; rows with other statuses
            // are ignored.
            if (queueItem.Status is not ("Pending" or "NeedsReview"))
            {
                continue;
            }

            try
            {
                var localPayload = JsonSerializer.Deserialize<ProductPendingPayload>(queueItem.PayloadJson);

                if (!string.IsNullOrWhiteSpace(localPayload?.LocalId))
                {
                    protectedIds.Add(localPayload.LocalId);
                }
            }
            catch (Exception)
            {
                // Keep invalid historical payloads out of this decision path.
            }
        }

        // Changed and deleted ids are passed together, so the one returned map serves both lists
        // below.
        var map = await IncrementalSyncRunner.LoadByServerIdsAsync<LocalProduct>(
            db,
            CursorName,
            page.Products.Select(x => x.Id).Concat(page.DeletedProductIds),
            x => x.ServerId);

        // A server product with no local match is paired with null and inserted as a new row
        // below.
        var rows = page.Products.Select(i => (Source: i, Local: map.GetValueOrDefault(i.Id))).ToList();
        // Distinct stops a repeated deleted id from producing two deletes, and ids with no local
        // row are dropped.
        var deleted = page.DeletedProductIds.Distinct()
            .Select(id => map.GetValueOrDefault(id))
            .Where(x => x is not null)
            .Cast<LocalProduct>()
            .ToList();

        // All upserts and deletes for the page are applied in one transaction.
        await db.RunInTransactionAsync(c =>
        {
            foreach (var (src, existing) in rows)
            {
                if (existing is not null && protectedIds.Contains(existing.LocalId)) { continue; }
                // A new row gets a fresh local id written as 32 hex digits with no dashes.
                var local = existing ?? new LocalProduct { LocalId = Guid.NewGuid().ToString("N") };
                local.ServerId = src.Id; local.Name = src.Name; local.Code = src.Code; local.CategoryId = src.CategoryId;
                local.SubCategory = src.SubCategory; local.BrandId = src.BrandId; local.UnitId = src.UnitId; local.BarcodeSymbology = src.BarcodeSymbology;
                local.Description = src.Description; local.ProductPrice = src.ProductPrice; local.ProductCost = src.ProductCost; local.TaxType = src.TaxType;
                local.DiscountType = src.DiscountType; local.DiscountValue = src.DiscountValue; local.TaxValue = src.TaxValue; local.QuantityAlert = src.QuantityAlert;
                // Only SyncedStockQuantity takes the server's stock figure; the row's pending
                // stock delta is left untouched.
                local.SyncedStockQuantity = src.StockQuantity; local.AddedDateTime = src.AddedDateTime; local.UpdatedDateTime = src.UpdatedDateTime; local.ImageUrl = src.ImageUrl;
                local.AddedById = src.AddedById; local.AddedByName = src.AddedByName; local.IssueDate = src.IssueDate; local.ExpiryDate = src.ExpiryDate;
                // IsDeletedLocally is cleared because the server still lists this product.
                local.LastChangedTicks = src.ChangedTicks; local.IsDeletedLocally = false; c.InsertOrReplace(local);
            }
            foreach (var local in deleted) { if (!protectedIds.Contains(local.LocalId)) { c.Delete(local); } }
        });
        // The returned count covers the page's products but not its deletions.
        return page.Products.Count;
    }
}

public sealed class ProductSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int ChangedCount { get; init; }
    public static ProductSyncResult Ok(int count) => new() { Success = true, ChangedCount = count, Message = "Products synchronized successfully." };
    public static ProductSyncResult Fail(string message) => new() { Success = false, Message = message };
}
