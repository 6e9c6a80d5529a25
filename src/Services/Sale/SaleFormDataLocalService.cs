/*
 * Builds the option lists a sale form needs from the local SQLite store: customers with balances,
 * stores, a store's products with stock and category pricing flags, enabled payment methods and
 * bank accounts. GetAsync fills every list on one connection, while the public search methods run
 * the same private queries for lookup as the user types. Each query clamps its row limit to 1–100
 * and places the currently selected record first, so a chosen item stays listed even when it
 * misses the search text.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sale;

namespace Mirelin.Maui.Services.Sale;

public sealed class SaleFormDataLocalService
{
    /// <summary>
    /// Every public method asks this for its connection on each call instead of holding one.
    /// </summary>
    private readonly LocalDatabase _localDatabase;

    public SaleFormDataLocalService(LocalDatabase localDatabase) => _localDatabase = localDatabase;

    /// <summary>
    /// Null arguments mean nothing is selected; a null or non-positive store id gives an empty
    /// product list instead of an error.
    /// </summary>
    public async Task<SaleFormData> GetAsync(int? selectedStoreId = null, int? selectedCustomerId = null, IEnumerable<int>? selectedProductIds = null)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var customers = await SearchCustomersAsync(db, null, selectedCustomerId, 50);
        var stores = await SearchStoresAsync(db, null, selectedStoreId, 25);
        var products = selectedStoreId is > 0 ? await LoadProductsAsync(db, selectedStoreId.Value, null, selectedProductIds, 25) : [];
        // Only enabled payment methods are offered, while bank accounts are listed unfiltered,
        // both sorted by name.
        var paymentMethods = await db.Table<LocalPaymentMethod>().Where(x => x.IsEnabled).OrderBy(x => x.PaymentMethodName).ToListAsync();
        var bankAccounts = await db.Table<LocalBankAccount>().OrderBy(x => x.Name).ToListAsync();
        return new SaleFormData { Customers = customers, Stores = stores, Products = products, PaymentMethods = paymentMethods.Select(x => new SaleFormPaymentMethodItem { Id = x.ServerId, Name = x.PaymentMethodName, IsSystemDefault = x.IsSystemDefault }).ToList(), BankAccounts = bankAccounts.Select(x => new SaleFormBankAccountItem { Id = x.ServerId, Name = x.Name, AccountNumber = x.AccountNumber, AccountHolderName = x.AccountHolderName, CurrencyId = x.CurrencyId }).ToList() };
    }

    public async Task<List<SaleFormCustomerItem>> SearchCustomersAsync(string? search, int? selectedId = null, int take = 50)
        => await SearchCustomersAsync(await _localDatabase.GetConnectionAsync(), search, selectedId, take);

    /// <summary>
    /// Without search text the selected customer sorts first, the customer with ServerId 1 second
    /// and the rest by name; with text, a row matches by case-insensitive substring of name, phone
    /// or email, or by being the selected id.
    /// </summary>
    private static async Task<List<SaleFormCustomerItem>> SearchCustomersAsync(SQLite.SQLiteAsyncConnection db, string? search, int? selectedId, int take)
    {
        search = search?.Trim();
        // For example, a take of 0 becomes 1 and a take of 500 becomes 100.
        take = Math.Clamp(take, 1, 100);
        List<LocalCustomer> customers = string.IsNullOrWhiteSpace(search)
            ? await db.QueryAsync<LocalCustomer>("SELECT * FROM Customers WHERE IsDeletedLocally=0 ORDER BY CASE WHEN ServerId=? THEN 0 WHEN ServerId=1 THEN 1 ELSE 2 END, Name LIMIT ?", selectedId ?? 0, take)
            : await db.QueryAsync<LocalCustomer>("SELECT * FROM Customers WHERE IsDeletedLocally=0 AND ((Name LIKE ? COLLATE NOCASE OR PhoneNumber LIKE ? COLLATE NOCASE OR COALESCE(Email,'') LIKE ? COLLATE NOCASE) OR ServerId=?) ORDER BY CASE WHEN ServerId=? THEN 0 ELSE 1 END, Name LIMIT ?", $"%{search}%", $"%{search}%", $"%{search}%", selectedId ?? 0, selectedId ?? 0, take);
        var ids = customers.Select(x => x.ServerId).Distinct().ToList();
        // The "0" fallback keeps the IN clause from being empty when no customers came back.
        string idList = ids.Count == 0 ? "0" : string.Join(',', ids);
        var balances = await db.QueryAsync<LocalCustomerBalance>("SELECT * FROM CustomerBalances WHERE CustomerId IN (" + idList + ")");
        var bonusEffects = await db.QueryAsync<LocalSaleCustomerEffect>("SELECT * FROM SaleCustomerEffects WHERE CustomerId IN (" + idList + ")");
        var balanceMap = balances.ToDictionary(x => x.CustomerId);
        // Bonus deltas are summed per customer, so effects of -5 and +2 give -3.
        var bonusMap = bonusEffects.GroupBy(x => x.CustomerId).ToDictionary(x => x.Key, x => x.Sum(y => y.BonusDelta));
        return customers.Select(customer =>
        {
            // A customer without a balance row leaves balance null, and the expressions below
            // treat that as zero.
            balanceMap.TryGetValue(customer.ServerId, out var balance);
            return new SaleFormCustomerItem
            {
                Id = customer.ServerId,
                Name = customer.Name,
                PhoneNumber = customer.PhoneNumber,
                Email = customer.Email,
                Balance = customer.ServerId == 1 ? 0m : (balance?.ServerBalance ?? 0m) + (balance?.PendingDelta ?? 0m),
                BonusBalance = customer.ServerId == 1 ? 0m : Math.Max(customer.BonusBalance + bonusMap.GetValueOrDefault(customer.ServerId), 0m)
            };
        }).ToList();
    }

    public async Task<List<SaleFormStoreItem>> SearchStoresAsync(string? search, int? selectedId = null, int take = 25)
        => await SearchStoresAsync(await _localDatabase.GetConnectionAsync(), search, selectedId, take);

    /// <summary>
    /// Unlike customers and products, stores have no deletion filter, so every local store row can
    /// match.
    /// </summary>
    private static async Task<List<SaleFormStoreItem>> SearchStoresAsync(SQLite.SQLiteAsyncConnection db, string? search, int? selectedId, int take)
    {
        search = search?.Trim();
        take = Math.Clamp(take, 1, 100);
        var rows = string.IsNullOrWhiteSpace(search)
            ? await db.QueryAsync<LocalStore>("SELECT * FROM Stores ORDER BY CASE WHEN ServerId=? THEN 0 ELSE 1 END, StoreName LIMIT ?", selectedId ?? 0, take)
            : await db.QueryAsync<LocalStore>("SELECT * FROM Stores WHERE StoreName LIKE ? COLLATE NOCASE OR ServerId=? ORDER BY CASE WHEN ServerId=? THEN 0 ELSE 1 END, StoreName LIMIT ?", $"%{search}%", selectedId ?? 0, selectedId ?? 0, take);
        return rows.Select(x => new SaleFormStoreItem { Id = x.ServerId, Name = x.StoreName }).ToList();
    }

    public async Task<List<SaleFormProductItem>> SearchProductsAsync(int storeId, string? search, IEnumerable<int>? selectedProductIds = null, int take = 25)
    {
        if (storeId <= 0)
            return [];
        return await LoadProductsAsync(await _localDatabase.GetConnectionAsync(), storeId, search, selectedProductIds, take);
    }

    public async Task<SaleFormProductItem?> FindProductByCodeAsync(int storeId, string? code)
    {
        if (storeId <= 0 || string.IsNullOrWhiteSpace(code))
            return null;
        // With exactCode the text is compared whole against Code, ignoring case, and the first
        // match by name wins.
        var results = await LoadProductsAsync(await _localDatabase.GetConnectionAsync(), storeId, code.Trim(), null, 25, exactCode: true);
        return results.FirstOrDefault();
    }

    private static async Task<List<SaleFormProductItem>> LoadProductsAsync(SQLite.SQLiteAsyncConnection db, int storeId, string? search, IEnumerable<int>? selectedProductIds, int take, bool exactCode = false)
    {
        search = search?.Trim();
        take = Math.Clamp(take, 1, 100);
        // Non-positive and repeated ids are dropped before they are joined into SQL.
        var selectedIds = selectedProductIds?.Where(x => x > 0).Distinct().ToList() ?? [];
        var rows = new List<LocalProduct>();

        if (exactCode)
        {
            // Only products with a ServerId are considered, since the result keys on that id.
            rows.AddRange(await db.QueryAsync<LocalProduct>(
                "SELECT * FROM Products WHERE IsDeletedLocally=0 AND ServerId IS NOT NULL AND Code=? COLLATE NOCASE ORDER BY Name LIMIT ?",
                search ?? string.Empty, take));
        }
        else if (string.IsNullOrWhiteSpace(search))
        {
            // The LEFT JOIN keeps products lacking a stock row at this store, counting them as
            // zero, and products with positive server-plus-pending stock sort ahead.
            rows.AddRange(await db.QueryAsync<LocalProduct>(
                @"SELECT p.* FROM Products p
LEFT JOIN StockBalances b ON b.ProductId=p.ServerId AND b.LocationType='Store' AND b.LocationId=?
WHERE p.IsDeletedLocally=0 AND p.ServerId IS NOT NULL
ORDER BY CASE WHEN COALESCE(b.ServerQuantity+b.PendingDelta,0)>0 THEN 0 ELSE 1 END, p.Name LIMIT ?",
                storeId, take));
        }
        else
        {
            // For search "ab": code "AB" ranks 0, code "ABC" 1, name "Abacus" 2, and name "Slab"
            // or code "XAB" 3.
            string pattern = "%" + search + "%";
            string startsWith = search + "%";
            rows.AddRange(await db.QueryAsync<LocalProduct>(
                @"SELECT p.* FROM Products p
LEFT JOIN StockBalances b ON b.ProductId=p.ServerId AND b.LocationType='Store' AND b.LocationId=?
WHERE p.IsDeletedLocally=0 AND p.ServerId IS NOT NULL
  AND (p.Name LIKE ? COLLATE NOCASE OR p.Code LIKE ? COLLATE NOCASE)
ORDER BY CASE WHEN p.Code=? COLLATE NOCASE THEN 0 WHEN p.Code LIKE ? COLLATE NOCASE THEN 1 WHEN p.Name LIKE ? COLLATE NOCASE THEN 2 ELSE 3 END,
         CASE WHEN COALESCE(b.ServerQuantity+b.PendingDelta,0)>0 THEN 0 ELSE 1 END, p.Name LIMIT ?",
                storeId, pattern, pattern, search, startsWith, startsWith, take));
        }

        // Selected products are appended without limit or search filter, so they survive even when
        // the search or LIMIT would exclude them.
        if (selectedIds.Count > 0)
            rows.AddRange(await db.QueryAsync<LocalProduct>("SELECT * FROM Products WHERE IsDeletedLocally=0 AND ServerId IN (" + string.Join(',', selectedIds) + ")"));
        // Grouping by ServerId keeps the first occurrence, so a product found by both the search
        // and the selection appears once.
        rows = rows.Where(x => x.ServerId is > 0).GroupBy(x => x.ServerId).Select(x => x.First()).ToList();
        var ids = rows.Select(x => x.ServerId!.Value).ToList();
        if (ids.Count == 0)
            return [];
        string idList = string.Join(',', ids);
        // Stock is read only for the surviving ids and only for this store.
        var balances = await db.QueryAsync<LocalStockBalance>("SELECT * FROM StockBalances WHERE LocationType='Store' AND LocationId=? AND ProductId IN (" + idList + ")", storeId);
        // Several balance rows for one product are added together.
        var stockMap = balances.GroupBy(x => x.ProductId).ToDictionary(x => x.Key, x => x.Sum(y => y.ServerQuantity + y.PendingDelta));
        var categoryIds = rows.Select(x => x.CategoryId).Distinct().ToList();
        var unitIds = rows.Select(x => x.UnitId).Distinct().ToList();
        var categories = categoryIds.Count == 0 ? new List<LocalCategory>() : await db.QueryAsync<LocalCategory>("SELECT * FROM Categories WHERE ServerId IN (" + string.Join(',', categoryIds) + ")");
        var rules = categoryIds.Count == 0 ? new List<LocalCategorySaleRule>() : await db.QueryAsync<LocalCategorySaleRule>("SELECT * FROM CategorySaleRules WHERE CategoryId IN (" + string.Join(',', categoryIds) + ")");
        var units = unitIds.Count == 0 ? new List<LocalUnit>() : await db.QueryAsync<LocalUnit>("SELECT * FROM Units WHERE ServerId IN (" + string.Join(',', unitIds) + ")");
        var categoryMap = categories.ToDictionary(x => x.ServerId);
        var ruleMap = rules.ToDictionary(x => x.CategoryId);
        var unitMap = units.ToDictionary(x => x.ServerId);
        // The final order puts in-stock products first and then sorts by name, so the SQL ranking
        // only decides which rows made the LIMIT, not their order in the result.
        return rows.Select(product =>
        {
            categoryMap.TryGetValue(product.CategoryId, out var category);
            ruleMap.TryGetValue(product.CategoryId, out var rule);
            unitMap.TryGetValue(product.UnitId, out var unit);
            // A category row with a set AddedDateTime supplies PriceLocked and BonusPercent
            // itself; otherwise the CategorySaleRules row does, and without either the product is
            // unlocked with 0 bonus.
            bool cached = category is not null && category.AddedDateTime != default;
            return new SaleFormProductItem
            {
                LocalId = product.LocalId,
                ProductId = product.ServerId!.Value,
                Name = product.Name,
                Code = product.Code,
                UnitName = unit?.UnitName ?? string.Empty,
                CategoryName = category?.CategoryName ?? string.Empty,
                ProductPrice = product.ProductPrice,
                ProductCost = product.ProductCost,
                DiscountValue = product.DiscountValue,
                TaxValue = product.TaxValue,
                PriceLocked = cached ? category!.PriceLocked : rule?.PriceLocked ?? false,
                BonusPercent = cached ? category!.BonusPercent ?? 0 : rule?.BonusPercent ?? 0,
                AvailableQuantity = stockMap.GetValueOrDefault(product.ServerId.Value)
            };
        }).OrderByDescending(x => x.AvailableQuantity > 0).ThenBy(x => x.Name).ToList();
    }
}
