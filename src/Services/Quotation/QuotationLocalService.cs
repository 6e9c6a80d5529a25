/*
 * Builds quotation lists and single-quotation lookups from the local SQLite store, reading only
 * rows not flagged as deleted locally. Paging first counts all live quotations, then counts the
 * rows matching the search, clamps the requested page to the page range, and fetches one page.
 * Customer and store names come from LEFT JOINs when filtering and from in-memory lookups by
 * ServerId when building list items. Missing names fall back to "#id" labels.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;

namespace Mirelin.Maui.Services.Quotation;

public sealed class QuotationLocalService
{
    /// <summary>
    /// Connection source shared by both methods; each call awaits its own connection from it.
    /// </summary>
    private readonly LocalDatabase _localDatabase;

    public QuotationLocalService(
        LocalDatabase localDatabase)
    {
        _localDatabase =
            localDatabase;
    }

    // =====================================
    // GET PAGED
    // =====================================
    public async Task<QuotationPagedResult>
        GetPagedListAsync(
            int page,
            int pageSize = 10,
            string? search = null)
    {
        // Pages are 1-based, so zero or negative input becomes page 1.
        page = Math.Max(
            page,
            1);

        // Only the four listed sizes pass through; anything else, such as 20, falls back to 10.
        pageSize = pageSize switch
        {
            10 => 10,
            25 => 25,
            50 => 50,
            100 => 100,
            _ => 10
        };

        var db =
            await _localDatabase
                .GetConnectionAsync();

        // Counts every live quotation and ignores the search, so TotalCount reports the unfiltered
        // total while FilteredCount reflects the search.
        int totalCount =
            await db.ExecuteScalarAsync<int>(
                """
                SELECT COUNT(1)
                FROM Quotations
                WHERE IsDeletedLocally = 0
                """);

        string whereSql =
            """
            WHERE q.IsDeletedLocally = 0
            """;

        List<object> searchArgs =
            new();

        // A null or blank search adds no filter and no arguments, leaving both queries with only
        // the deletion check.
        if (!string.IsNullOrWhiteSpace(
                search))
        {
            // Lowercased and wrapped in % so LIKE matches a substring; "  Acme " becomes "%acme%",
            // compared against columns also lowered by LOWER.
            string term =
                "%"
                + search.Trim()
                    .ToLowerInvariant()
                + "%";

            // IFNULL turns missing joined names into '' so a quotation with no matching customer
            // or store can still match on its other columns.
            whereSql +=
                """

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
                            st.StoreName,
                            ''
                        )
                    ) LIKE ?

                    OR

                    LOWER(
                        IFNULL(
                            q.QuotationStatus,
                            ''
                        )
                    ) LIKE ?

                    OR

                    LOWER(
                        IFNULL(
                            q.CreatedbyName,
                            ''
                        )
                    ) LIKE ?
                )
                """;

            // One argument per ? in the filter above; the count and order must match the four
            // placeholders.
            searchArgs.Add(term);
            searchArgs.Add(term);
            searchArgs.Add(term);
            searchArgs.Add(term);
        }

        // Uses the same joins as the page query so the search over customer and store names
        // filters both queries alike.
        string countSql =
            $"""
            SELECT COUNT(1)

            FROM Quotations q

            LEFT JOIN Customers c
                ON c.ServerId =
                   q.CustomerId

            LEFT JOIN Stores st
                ON st.ServerId =
                   q.StoreId

            {whereSql}
            """;

        int filteredCount =
            await db.ExecuteScalarAsync<int>(
                countSql,
                searchArgs.ToArray());

        // At least one page even with no matches; 23 matches at size 10 gives ceil(2.3) = 3 pages.
        int totalPages =
            filteredCount <= 0
            ? 1
            : (int)Math.Ceiling(
                filteredCount
                /
                (double)pageSize);

        // A page past the end is pulled back to the last page, so page 5 with 3 pages returns page
        // 3 at offset 20 instead of an empty list.
        if (page > totalPages)
        {
            page = totalPages;
        }

        int offset =
            (page - 1) *
            pageSize;

        // Newest date first; within a date, a null ServerId is replaced by int.MaxValue so rows
        // without a server id sort before the rest.
        string pagedSql =
            $"""
            SELECT q.*

            FROM Quotations q

            LEFT JOIN Customers c
                ON c.ServerId =
                   q.CustomerId

            LEFT JOIN Stores st
                ON st.ServerId =
                   q.StoreId

            {whereSql}

            ORDER BY
                q.QuotationDate DESC,

                COALESCE(
                    q.ServerId,
                    2147483647
                ) DESC

            LIMIT ?
            OFFSET ?
            """;

        // Copies the search arguments first because they fill the WHERE placeholders that come
        // before LIMIT and OFFSET.
        var pagedArgs =
            new List<object>(
                searchArgs);

        // LIMIT then OFFSET, matching the order of the two trailing placeholders.
        pagedArgs.Add(pageSize);
        pagedArgs.Add(offset);

        var quotations =
            await db.QueryAsync<
                LocalQuotation>(
                pagedSql,
                pagedArgs.ToArray());

        // =====================================
        // RELATED
        // =====================================
        var customers =
            await db.Table<
                    LocalCustomer>()
                .ToListAsync();

        var stores =
            await db.Table<
                    LocalStore>()
                .ToListAsync();

        // Grouping and taking the first row keeps ToDictionary from throwing when several local
        // rows share a ServerId.
        var customerMap =
            customers
                .GroupBy(
                    x => x.ServerId)
                .ToDictionary(
                    x => x.Key,
                    x => x.First());

        var storeMap =
            stores
                .GroupBy(
                    x => x.ServerId)
                .ToDictionary(
                    x => x.Key,
                    x => x.First());

        // =====================================
        // MAP
        // =====================================
        var items =
            quotations
                .Select(x =>
                {
                    // On a miss TryGetValue leaves customer null, which selects the "Customer #id"
                    // fallback below.
                    customerMap.TryGetValue(
                        x.CustomerId,
                        out var customer);

                    storeMap.TryGetValue(
                        x.StoreId,
                        out var store);

                    return new QuotationListItem
                    {
                        LocalId =
                            x.LocalId,

                        ServerId =
                            x.ServerId,

                        QuotationDate =
                            x.QuotationDate,

                        CustomerId =
                            x.CustomerId,

                        CustomerName =
                            customer?.Name
                            ?? $"Customer #{x.CustomerId}",

                        StoreId =
                            x.StoreId,

                        StoreName =
                            store?.StoreName
                            ?? $"Store #{x.StoreId}",

                        TotalCost =
                            x.TotalCost,

                        QuotationStatus =
                            x.QuotationStatus,

                        CreatedByName =
                            string.IsNullOrWhiteSpace(
                                x.CreatedbyName)
                            ? "N/A"
                            : x.CreatedbyName
                    };
                })
                .ToList();

        return new QuotationPagedResult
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

    public async Task<LocalQuotation?>
        GetByLocalIdAsync(
            string localId)
    {
        // A blank id returns null without opening a connection.
        if (string.IsNullOrWhiteSpace(
            localId))
        {
            return null;
        }

        var db =
            await _localDatabase
                .GetConnectionAsync();

        // Quotations flagged as deleted locally are treated as absent and yield null.
        return
            await db
                .Table<LocalQuotation>()

                .Where(x =>
                    x.LocalId ==
                        localId
                    &&
                    !x.IsDeletedLocally)

                .FirstOrDefaultAsync();
    }
}
