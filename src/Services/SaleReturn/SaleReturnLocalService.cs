/*
 * Reads sale returns from the local SQLite store, both as a paged, searchable list and as single
 * lookups. GetPagedListAsync normalizes the page and size, then builds one WHERE clause shared by
 * a count query and a data query, so the page count matches the rows returned. Customer and store
 * names are then attached in memory from maps built over the full tables. Every query here
 * excludes rows marked IsDeletedLocally, and both lookup methods return null for a blank id or
 * when no live row matches.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.SaleReturn;

namespace Mirelin.Maui.Services.SaleReturn;

public sealed class SaleReturnLocalService
{
    private readonly LocalDatabase _localDatabase;

    public SaleReturnLocalService(
        LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<SaleReturnPagedResult>
        GetPagedListAsync(
            int page,
            int pageSize = 10,
            string? search = null)
    {
        // Pages are 1-based, so zero or negative page numbers become 1.
        page = Math.Max(
            page,
            1);

        // Only 10, 25, 50 and 100 are honoured; any other size, such as 20, falls back to 10.
        pageSize =
            pageSize switch
            {
                10 => 10,
                25 => 25,
                50 => 50,
                100 => 100,

                _ => 10
            };

        SQLiteAsyncConnection db =
            await _localDatabase
                .GetConnectionAsync();

        // TotalCount ignores the search term and counts all live returns, while FilteredCount
        // below applies the search.
        int totalCount =
            await db
                .ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1)
FROM SaleReturns
WHERE IsDeletedLocally = 0");

        string whereSql =
            @"
WHERE sr.IsDeletedLocally = 0
";

        List<object> searchArgs =
            new();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is trimmed and lowercased, then matched as a substring against the
            // lowercased customer name, customer phone and store name. IFNULL turns missing joined
            // values into empty text.
            string term =
                search
                    .Trim()
                    .ToLowerInvariant();

            string like =
                $"%{term}%";

            whereSql +=
                @"
AND
(
    LOWER(
        IFNULL(
            c.Name,
            ''
        )
    ) LIKE ?

    OR

    LOWER(
        IFNULL(
            c.PhoneNumber,
            ''
        )
    ) LIKE ?

    OR

    LOWER(
        IFNULL(
            st.StoreName,
            ''
        )
    ) LIKE ?
)";

            // Adds one argument per LIKE placeholder, in the order name, phone, store.
            searchArgs.Add(like);
            searchArgs.Add(like);
            searchArgs.Add(like);
        }

        // The LEFT JOINs match on ServerId, so returns with no local customer or store are still
        // counted. The joins are there so the search can reach those names.
        string countSql =
            $@"
SELECT COUNT(1)

FROM SaleReturns sr

LEFT JOIN Customers c
    ON c.ServerId =
       sr.CustomerId

LEFT JOIN Stores st
    ON st.ServerId =
       sr.StoreId

{whereSql}
";

        int filteredCount =
            await db
                .ExecuteScalarAsync<int>(
                    countSql,
                    searchArgs.ToArray());

        // Example: 23 matching rows at size 10 give 3 pages. With no matches the result is 1 page,
        // never 0.
        int totalPages =
            filteredCount <= 0

                ? 1

                : (int)Math.Ceiling(
                    filteredCount /
                    (double)pageSize);

        // A page past the end is clamped to the last page, so asking for page 5 of 3 returns page
        // 3 with offset 20.
        if (page > totalPages)
        {
            page = totalPages;
        }

        int offset =
            (page - 1) * pageSize;

        // COALESCE maps a null ServerId to the largest 32-bit integer, so returns without a server
        // id sort first. The rest follow by server id descending, with AddedDateTime breaking
        // ties.
        string dataSql =
            $@"
SELECT sr.*

FROM SaleReturns sr

LEFT JOIN Customers c
    ON c.ServerId =
       sr.CustomerId

LEFT JOIN Stores st
    ON st.ServerId =
       sr.StoreId

{whereSql}

ORDER BY
    COALESCE(
        sr.ServerId,
        2147483647
    ) DESC,

    sr.AddedDateTime DESC

LIMIT ?
OFFSET ?";

        // Search arguments come first and page size and offset last, matching the placeholder
        // order of WHERE, LIMIT and OFFSET.
        List<object> dataArgs =
            new(searchArgs)
            {
                pageSize,
                offset
            };

        List<LocalSaleReturn>
            returns =
                await db
                    .QueryAsync<
                        LocalSaleReturn>(
                        dataSql,
                        dataArgs.ToArray());

        // Loads every customer and store row in order to resolve names for just this page.
        List<LocalCustomer>
            customers =
                await db
                    .Table<LocalCustomer>()
                    .ToListAsync();

        List<LocalStore>
            stores =
                await db
                    .Table<LocalStore>()
                    .ToListAsync();

        // Keyed by ServerId; ToDictionary requires each ServerId to appear only once in the table.
        Dictionary<
            int,
            LocalCustomer>
                customerMap =
                    customers
                        .ToDictionary(
                            x =>
                                x.ServerId);

        Dictionary<
            int,
            LocalStore>
                storeMap =
                    stores
                        .ToDictionary(
                            x =>
                                x.ServerId);

        List<SaleReturnListItem>
            items =
                returns
                    .Select(
                        x =>
                        {
                            customerMap
                                .TryGetValue(
                                    x.CustomerId,
                                    out LocalCustomer?
                                        customer);

                            storeMap
                                .TryGetValue(
                                    x.StoreId,
                                    out LocalStore?
                                        store);

                            // Missing lookups fall back to placeholders such as "Customer #7" or
                            // "Store #3", and a blank return person is shown as "N/A".
                            return new SaleReturnListItem
                            {
                                LocalId =
                                    x.LocalId,

                                ServerId =
                                    x.ServerId,

                                SaleLocalId =
                                    x.SaleLocalId,

                                SaleId =
                                    x.SaleId,

                                ReturnDate =
                                    x.ReturnDate,

                                ReturnPersonName =
                                    string.IsNullOrWhiteSpace(
                                        x.SalesReturnPersonName)

                                        ? "N/A"

                                        : x.SalesReturnPersonName,

                                CustomerName =
                                    customer?.Name ??
                                    $"Customer #{x.CustomerId}",

                                CustomerPhone =
                                    customer?.PhoneNumber ?? string.Empty,

                                StoreName =
                                    store?.StoreName ??
                                    $"Store #{x.StoreId}",

                                Status =
                                    x.Status,

                                TotalRefund =
                                    x.TotalRefund,

                                PaidAmount =
                                    x.PaidAmount,

                                RefundBalance =
                                    x.RefundBalance,

                                PaymentStatus =
                                    x.PaymentStatus,

                                PaymentType =
                                    x.PaymentType
                            };
                        })
                    .ToList();

        return new SaleReturnPagedResult
        {
            Items =
                items,

            Page =
                page,

            PageSize =
                pageSize,

            TotalCount =
                totalCount,

            FilteredCount =
                filteredCount,

            TotalPages =
                totalPages
        };
    }

    /// <summary>
    /// Returns the first live return linked to the given sale's LocalId; with no ORDER BY, the
    /// choice among several matches is not fixed.
    /// </summary>
    public async Task<LocalSaleReturn?>
        GetBySaleLocalIdAsync(
            string saleLocalId)
    {
        if (string.IsNullOrWhiteSpace(saleLocalId))
            return null;

        SQLiteAsyncConnection db =
            await _localDatabase
                .GetConnectionAsync();

        return await db
            .Table<LocalSaleReturn>()
            .Where(x =>
                x.SaleLocalId ==
                saleLocalId &&
                !x.IsDeletedLocally)
            .FirstOrDefaultAsync();
    }

    public async Task<LocalSaleReturn?> GetByLocalIdAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
            return null;

        SQLiteAsyncConnection db =
            await _localDatabase
                .GetConnectionAsync();

        return await db
            .Table<LocalSaleReturn>()
            .Where(x =>
                x.LocalId == localId &&
                !x.IsDeletedLocally)
            .FirstOrDefaultAsync();
    }
}
