/*
 * Produces one page of the delivery note list from local rows, with an optional text search across
 * the customer name and several note fields. It runs an unfiltered count and a filtered count,
 * clamps the page to the filtered page count, fetches the page, and then resolves customer names
 * in memory.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.DeliveryNote;

namespace Mirelin.Maui.Services.DeliveryNote;

/// <summary>
/// Offline-first Delivery Note workspace reader. The UI only reads LocalDatabase rows.
/// </summary>
public sealed class DeliveryNoteLocalService
{
    private readonly LocalDatabase _localDatabase;

    public DeliveryNoteLocalService(LocalDatabase localDatabase)
    {
        _localDatabase = localDatabase;
    }

    public async Task<DeliveryNotePagedResult> GetPagedListAsync(
        int page,
        int pageSize = 10,
        string? search = null)
    {
        // Pages below 1 become 1, and any page size outside 10, 25, 50 or 100 becomes 10.
        page = Math.Max(page, 1);
        pageSize = pageSize is 10 or 25 or 50 or 100 ? pageSize : 10;

        var db = await _localDatabase.GetConnectionAsync();

        // The total ignores the search and counts every non-deleted note.
        var totalCount = await db.ExecuteScalarAsync<int>(
            """
            SELECT COUNT(1)
            FROM DeliveryNotes
            WHERE IsDeletedLocally = 0
            """);

        var whereSql = "WHERE d.IsDeletedLocally = 0";
        var args = new List<object?>();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Lowercases the trimmed term to match the LOWER() columns. The same pattern is added
            // five times because the clause has five placeholders.
            var pattern = $"%{search.Trim().ToLowerInvariant()}%";
            whereSql +=
                """

                AND
                (
                    LOWER(IFNULL(c.Name, '')) LIKE ?
                    OR LOWER(IFNULL(d.DeliveryLocation, '')) LIKE ?
                    OR LOWER(IFNULL(d.DeliveryStatus, '')) LIKE ?
                    OR LOWER(IFNULL(d.RiderName, '')) LIKE ?
                    OR LOWER(IFNULL(d.CreatedbyName, '')) LIKE ?
                )
                """;

            for (var index = 0; index < 5; index++)
            {
                args.Add(pattern);
            }
        }

        var filteredCount = await db.ExecuteScalarAsync<int>(
            $"""
             SELECT COUNT(1)

             FROM DeliveryNotes d

             LEFT JOIN Customers c
                 ON c.ServerId =
                    d.CustomerId

             {whereSql}
             """,
            args.ToArray());

        // An empty result still reports one page, and a page past the end is pulled back. For
        // example, 51 matches at 25 per page gives 3 pages, and a request for page 5 becomes page
        // 3 with offset 50.
        var totalPages = filteredCount <= 0
            ? 1
            : (int)Math.Ceiling(filteredCount / (double)pageSize);

        if (page > totalPages)
            page = totalPages;

        var offset = (page - 1) * pageSize;

        // Within the same CreatedDate, notes with no ServerId sort as the largest id, so they
        // appear first. pageSize and offset are appended after the search arguments to match LIMIT
        // and OFFSET.
        var rows = await db.QueryAsync<LocalDeliveryNote>(
            $"""
             SELECT d.*

             FROM DeliveryNotes d

             LEFT JOIN Customers c
                 ON c.ServerId =
                    d.CustomerId

             {whereSql}

             ORDER BY
                 d.CreatedDate DESC,
                 COALESCE(
                     d.ServerId,
                     2147483647
                 ) DESC

             LIMIT ?
             OFFSET ?
             """,
            [.. args, pageSize, offset]);

        var customers = await db.Table<LocalCustomer>().ToListAsync();

        // Grouping before ToDictionary avoids a duplicate-key failure when several local customers
        // share a ServerId, and the first one wins.
        var customerMap = customers
            .GroupBy(x => x.ServerId)
            .ToDictionary(
                x => x.Key,
                x => x.First());

        var items = rows.Select(x =>
        {
            customerMap.TryGetValue(
                x.CustomerId,
                out var customer);

            // Unknown customers show as "Customer #" plus the id, and blank rider or creator names
            // show as "N/A".
            return new DeliveryNoteListItem
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                CreatedDate = x.CreatedDate,
                CustomerName = customer?.Name
                    ?? $"Customer #{x.CustomerId}",
                DeliveryLocation = x.DeliveryLocation,
                TotalAmount = x.TotalAmount,
                DeliveryStatus = x.DeliveryStatus,
                RiderName = string.IsNullOrWhiteSpace(
                    x.RiderName)
                    ? "N/A"
                    : x.RiderName,
                CreatedByName = string.IsNullOrWhiteSpace(
                    x.CreatedbyName)
                    ? "N/A"
                    : x.CreatedbyName
            };
        }).ToList();

        return new DeliveryNotePagedResult
        {
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages
        };
    }
}
