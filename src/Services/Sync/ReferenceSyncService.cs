/*
 * Pulls categories, brands, units, expense categories and the company default setting from the
 * server, one delta page at a time. PullAsync builds a cursor key and path from the normalized
 * tenant slug, runs IncrementalSyncRunner, and saves the cursor only on success. Each page is
 * written by ApplyPageAsync in one transaction. Records named in Pending or NeedsReview queue
 * items for their module are neither replaced nor deleted. A branding refresh follows any page
 * that carries or clears the default setting.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sync;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

/// <summary>Downloads small reference records with a delta cursor. Pending records are never replaced.</summary>
public sealed class ReferenceSyncService
{
    /// <summary>
    /// Prefix of a per-tenant cursor key; the tenant slug is appended in PullAsync.
    /// </summary>
    private const string CursorName = "ReferenceData";
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;
    private readonly LocalDatabase _localDatabase;
    private readonly SyncCursorService _cursorService;
    private readonly Services.Settings.DefaultSettingLocalService _defaultSettingLocalService;

    public ReferenceSyncService(ApiClient apiClient, AuthSession authSession, LocalDatabase localDatabase, SyncCursorService cursorService, Services.Settings.DefaultSettingLocalService defaultSettingLocalService)
    {
        _apiClient = apiClient;
        _authSession = authSession;
        _localDatabase = localDatabase;
        _cursorService = cursorService;
        _defaultSettingLocalService = defaultSettingLocalService;
    }

    public async Task<ReferenceSyncResult> PullAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug))
            return ReferenceSyncResult.Fail("Authenticated session is required.");

        try
        {
            var db = await _localDatabase.GetConnectionAsync();
            // Trimming and lowercasing make "Shop " and "shop" share one cursor and one request
            // path.
            var tenantSlug = _authSession.TenantSlug.Trim().ToLowerInvariant();
            var cursorName = CursorName + ":" + tenantSlug;
            // An absent or unparsable cursor leaves current at 0, giving a full pull.
            long.TryParse(await _cursorService.GetAsync(cursorName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var current);
            // Slots hold categories, brands, units and expense categories in that order, summed
            // over pages before any protected record is filtered out.
            var counts = new int[4];
            var path = $"api/app/{Uri.EscapeDataString(tenantSlug)}/sync/reference/pull";
            var result = await IncrementalSyncRunner.RunAsync<ReferenceSyncResponse>(
                _apiClient,
                path,
                current,
                async (p, _) =>
                {
                    counts[0] += p.Categories.Count;
                    counts[1] += p.Brands.Count;
                    counts[2] += p.Units.Count;
                    counts[3] += p.ExpenseCategories.Count;
                    await ApplyPageAsync(db, p);
                    // Refresh runs after ApplyPageAsync has committed, so it follows the stored
                    // row whether the page replaced it or a complete snapshot deleted it.
                    if (p.DefaultSetting is not null || (!p.IsDelta && p.DefaultSettingSnapshotComplete))
                    {
                        // Failures are swallowed so a branding refresh cannot fail the data sync.
                        try { await _defaultSettingLocalService.RefreshBrandingAsync(notify: true); }
                        catch { }
                    }
                    // The page's total record count is returned to the runner.
                    return p.Categories.Count + p.Brands.Count + p.Units.Count + p.ExpenseCategories.Count;
                },
                cancellationToken,
                "categories");
            if (!result.Success)
                return ReferenceSyncResult.Fail(result.Message ?? "Reference synchronization failed.");
            // Saved only after every page succeeded, so a failed run repeats from the previous
            // cursor.
            await _cursorService.SetAsync(cursorName, result.Cursor.ToString(CultureInfo.InvariantCulture));
            return ReferenceSyncResult.Ok(counts[0], counts[1], counts[2], counts[3]);
        }
        catch (HttpRequestException) { return ReferenceSyncResult.Fail("Unable to connect to server."); }
        catch (TaskCanceledException) { return ReferenceSyncResult.Fail("Synchronization timed out."); }
        catch { return ReferenceSyncResult.Fail("Reference synchronization failed."); }
    }

    /// <summary>
    /// The protected id sets are read before the transaction begins, so edits queued while the page
    /// is being written are not seen.
    /// </summary>
    private static async Task ApplyPageAsync(SQLiteAsyncConnection db, ReferenceSyncResponse page)
    {
        var protectedCategoryIds = await ProtectedAsync<CategoryPendingPayload>(db, "Category", x => x.LocalKey);
        var protectedBrandIds = await ProtectedAsync<BrandPendingPayload>(db, "Brand", x => x.LocalKey);
        var protectedUnitIds = await ProtectedAsync<UnitPendingPayload>(db, "Unit", x => x.LocalKey);
        var protectedExpenseCategoryIds = await ProtectedAsync<ExpenseCategoryPendingPayload>(db, "ExpenseCategory", x => x.LocalKey);
        // Upserts run before deletions, so an id both changed and deleted in the same page ends up
        // deleted; if any statement throws, the whole page rolls back.
        await db.RunInTransactionAsync(c =>
        {
            foreach (var category in page.Categories)
                if (!protectedCategoryIds.Contains(category.Id))
                    c.InsertOrReplace(new LocalCategory { ServerId = category.Id, CategoryName = category.Name, BonusPercent = category.BonusPercent, ProfitPercent = category.ProfitPercent, FixedMargin = category.FixedMargin, PriceLocked = category.PriceLocked, AddedDateTime = category.AddedDateTime, UpdatedDateTime = category.UpdatedDateTime, AddedById = category.AddedById, AddedByName = category.AddedByName, IsDeletedLocally = false, LastChangedTicks = category.ChangedTicks });
            foreach (var brand in page.Brands)
                if (!protectedBrandIds.Contains(brand.Id))
                    c.InsertOrReplace(new LocalBrand { ServerId = brand.Id, BrandName = brand.Name, AddedDateTime = brand.AddedDateTime, UpdatedDateTime = brand.UpdatedDateTime, AddedById = brand.AddedById, AddedByName = brand.AddedByName, IsDeletedLocally = false, LastChangedTicks = brand.ChangedTicks });
            foreach (var unit in page.Units)
                if (!protectedUnitIds.Contains(unit.Id))
                    c.InsertOrReplace(new LocalUnit { ServerId = unit.Id, UnitName = unit.Name, AddedDateTime = unit.AddedDateTime, UpdatedDateTime = unit.UpdatedDateTime, AddedById = unit.AddedById, AddedByName = unit.AddedByName, IsDeletedLocally = false, LastChangedTicks = unit.ChangedTicks });
            foreach (var expenseCategory in page.ExpenseCategories)
                if (!protectedExpenseCategoryIds.Contains(expenseCategory.Id))
                    c.InsertOrReplace(new LocalExpenseCategory { ServerId = expenseCategory.Id, CategoryName = expenseCategory.Name, Description = expenseCategory.Description ?? string.Empty, IsCountable = expenseCategory.IsCountable, IsCountableInAccountSummeryReport = expenseCategory.IsCountableInAccountSummeryReport, AddedDateTime = expenseCategory.AddedDateTime, UpdatedDateTime = expenseCategory.UpdatedDateTime, AddedById = expenseCategory.AddedById, AddedByName = expenseCategory.AddedByName, IsDeletedLocally = false, LastChangedTicks = expenseCategory.ChangedTicks });
            // Delete<T>(id) removes by primary key, so server ids are used directly as local keys
            // here.
            foreach (var id in page.DeletedCategoryIds)
                if (!protectedCategoryIds.Contains(id)) c.Delete<LocalCategory>(id);
            foreach (var id in page.DeletedBrandIds)
                if (!protectedBrandIds.Contains(id)) c.Delete<LocalBrand>(id);
            foreach (var id in page.DeletedUnitIds)
                if (!protectedUnitIds.Contains(id)) c.Delete<LocalUnit>(id);
            foreach (var id in page.DeletedExpenseCategoryIds)
                if (!protectedExpenseCategoryIds.Contains(id)) c.Delete<LocalExpenseCategory>(id);
            // The default setting is kept as a single row with Id 1.
            if (page.DefaultSetting is not null)
            {
                var d = page.DefaultSetting;
                // A blank currency symbol is stored as "$" so amounts always show a symbol.
                c.InsertOrReplace(new LocalDefaultSetting { Id = 1, ServerId = d.Id, CurrencyId = d.CurrencyId, CurrencyName = d.CurrencyName, CurrencyCode = d.CurrencyCode, CurrencySymbol = string.IsNullOrWhiteSpace(d.CurrencySymbol) ? "$" : d.CurrencySymbol, CurrencyExchangeRate = d.CurrencyExchangeRate, IsCurrencyIconRightSide = d.IsCurrencyIconRightSide, LogoPath = d.LogoPath, CompanyName = d.CompanyName, DefaultEmail = d.DefaultEmail, CompanyPhone = d.CompanyPhone, CompanyPhone2 = d.CompanyPhone2, WebsiteUrl = d.WebsiteUrl, Footer = d.Footer, DevelopedBy = d.DevelopedBy, CustomerId = d.CustomerId, DefaultWarehouse = d.DefaultWarehouse, Country = d.Country, State = d.State, City = d.City, PostalCode = d.PostalCode, Address = d.Address, DateFormat = d.DateFormat, CustomerBonusEnabled = d.CustomerBonusEnabled, VatEnabled = d.VatEnabled, VatValue = d.VatValue, ClosingTime = d.ClosingTime, LastChangedTicks = d.ChangedTicks });
            }
            else if (!page.IsDelta && page.DefaultSettingSnapshotComplete)
            {
                // The snapshot is authoritative; remove the stale cached row only after the API confirms no setting exists.
                c.Delete<LocalDefaultSetting>(1);
            }
        });
    }

    /// <summary>
    /// Builds the set of ids that must not be overwritten for one module from its sync queue items;
    /// getId picks which payload field holds the id.
    /// </summary>
    private static async Task<HashSet<int>> ProtectedAsync<T>(SQLiteAsyncConnection db, string module, Func<T, int> getId)
    {
        var ids = new HashSet<int>();
        var rows = await db.Table<SyncQueueItem>().Where(x => x.Module == module).ToListAsync();
        foreach (var row in rows)
        {
            // Only Pending and NeedsReview items protect a record; for example, a Pending item
            // with LocalKey 7 and a finished item with LocalKey 9 give {7}.
            if (row.Status is not ("Pending" or "NeedsReview")) continue;
            // Payloads that fail to parse or deserialize to null are ignored rather than stopping
            // the sync.
            try { var p = JsonSerializer.Deserialize<T>(row.PayloadJson); if (p is not null) ids.Add(getId(p)); }
            catch { }
        }
        return ids;
    }
}

/// <summary>
/// Outcome returned to callers; the changed counts are incoming records, including protected ones
/// that were skipped.
/// </summary>
public sealed class ReferenceSyncResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public int CategoriesChanged { get; init; }
    public int BrandsChanged { get; init; }
    public int UnitsChanged { get; init; }
    public int ExpenseCategoriesChanged { get; init; }

    /// <summary>
    /// Arguments follow the counts array order: categories, brands, units, expense categories.
    /// </summary>
    public static ReferenceSyncResult Ok(int c, int b, int u, int e) => new()
    {
        Success = true, CategoriesChanged = c, BrandsChanged = b, UnitsChanged = u, ExpenseCategoriesChanged = e,
        Message = "Reference data synchronized successfully."
    };
    public static ReferenceSyncResult Fail(string m) => new() { Success = false, Message = m };
}
