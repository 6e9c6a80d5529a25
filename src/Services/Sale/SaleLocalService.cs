/*
 * Stores, lists and edits sales in a local SQLite database and queues each saved change for later
 * synchronization with a server. The list and detail reads join local sales with cached customers,
 * stores, products, units and category sale rules, and fall back to "#id" labels when a lookup row
 * is missing. Saving validates the edit model and recomputes line prices and totals. It works out
 * the payment and the customer balance, then in one transaction rewrites the sale and its lines,
 * adjusts pending stock and customer balance deltas through per-sale effect rows, and inserts or
 * rewrites the sale's sync queue item. Effect rows remember what each sale already applied, so a
 * re-save applies only the difference, and acknowledged effects block edits.
 */
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sale;

/// <summary>
/// Keeps no state besides the database and session it is given; each public call gets the
/// connection and works only from what is stored.
/// </summary>
public sealed class SaleLocalService
{
    /// <summary>
    /// Source of the SQLite connection for every public method; the private static helpers receive
    /// the connection as a parameter instead.
    /// </summary>
    private readonly LocalDatabase _localDatabase;
    /// <summary>
    /// Current user: supplies the salesperson name and id stamped on new sales, and the role and
    /// permission checks passed to price resolution.
    /// </summary>
    private readonly AuthSession _authSession;

    public SaleLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns one page of non-deleted sales, with unsynced sales first and synced ones by server
    /// id descending. It also returns an unfiltered total, a search-filtered count and a page
    /// count. The search is a case-insensitive substring match on customer name or phone, sale
    /// server id, store name, or any line serial number.
    /// </summary>
    public async Task<SalePagedResult> GetPagedListAsync(
        int page,
        int pageSize = 10,
        string? search = null)
    {
        // Pages are one-based; zero or negative requests become page 1.
        page = Math.Max(page, 1);

        // Only the four offered sizes are honoured; any other value, such as 20, falls back to 10.
        pageSize = pageSize switch
        {
            10 => 10,
            25 => 25,
            50 => 50,
            100 => 100,
            _ => 10
        };

        var db =
            await _localDatabase.GetConnectionAsync();

        // Sale or POS creates that the sync marked NeedsReview are kept out of the list; their
        // queued payloads name the local sales to hide.
        var unfinalizedQueue =
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    (x.Module == "Sale"
                        || x.Module == "POS")
                    && x.OperationType == "Create"
                    && x.Status == "NeedsReview")
                .ToListAsync();

        // Payloads without a readable LocalId give null and are dropped; duplicates are removed so
        // each id gets one placeholder.
        var hiddenLocalIds =
            unfinalizedQueue
                .Select(x => TryReadQueueLocalId(x.PayloadJson))
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x!)
                .Distinct(StringComparer.Ordinal)
                .ToList();

        // One ? per hidden id, e.g. three ids give "?, ?, ?", so the ids go in as parameters
        // rather than being spliced into the SQL.
        var hidePlaceholders =
            hiddenLocalIds.Count == 0
                ? string.Empty
                : string.Join(
                    ", ",
                    hiddenLocalIds.Select(_ => "?"));

        // With no hidden ids the predicate is left empty, because NOT IN () would not be valid
        // SQL.
        var hiddenPredicate =
            hiddenLocalIds.Count == 0
                ? string.Empty
                : " AND s.LocalId NOT IN ("
                  + hidePlaceholders
                  + ")";

        // TotalCount ignores the search text but still excludes hidden sales, so it is the number
        // the list could show at all.
        var totalCount =
            await db.ExecuteScalarAsync<int>(
                """
                SELECT COUNT(1)
                FROM Sales s
                WHERE s.IsDeletedLocally = 0
                """
                + hiddenPredicate,
                hiddenLocalIds.Cast<object>().ToArray());

        var whereSql =
            """
            WHERE s.IsDeletedLocally = 0
            """
            + hiddenPredicate;

        // Parameter order must follow placeholder order in the final SQL: hidden ids first, then
        // the five search values, then LIMIT and OFFSET added later.
        var searchArgs =
            hiddenLocalIds.Cast<object>().ToList();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The term is lowered here and each column is lowered in SQL, which makes the match
            // case-insensitive; e.g. "  ABC " becomes %abc%.
            var searchTerm =
                search.Trim().ToLowerInvariant();

            var like = "%" + searchTerm + "%";

            // Left joins can leave customer and store columns null, so IFNULL turns them into
            // empty strings that simply fail to match. ServerId is cast to text so typed digits
            // find sales by server number; unsynced sales without a ServerId cannot match on it.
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
                            c.PhoneNumber,
                            ''
                        )
                    ) LIKE ?

                    OR

                    IFNULL(
                        CAST(
                            s.ServerId AS TEXT
                        ),
                        ''
                    ) LIKE ?

                    OR

                    LOWER(
                        IFNULL(
                            st.StoreName,
                            ''
                        )
                    ) LIKE ?

                    OR

                    EXISTS
                    (
                        SELECT 1
                        FROM SaleDetails sd
                        WHERE sd.SaleLocalId =
                              s.LocalId

                          AND LOWER(
                                IFNULL(
                                    sd.SerialNo,
                                    ''
                                )
                              ) LIKE ?
                    )
                )
                """;

            // One value per LIKE placeholder above; adding or removing a searched column means
            // changing this count to match.
            searchArgs.Add(like);
            searchArgs.Add(like);
            searchArgs.Add(like);
            searchArgs.Add(like);
            searchArgs.Add(like);
        }

        // Uses the same joins and WHERE clause as the page query, so the count and the returned
        // rows agree on what the search matches.
        var countSql =
            """
            SELECT COUNT(1)

            FROM Sales s

            LEFT JOIN Customers c
                ON c.ServerId = s.CustomerId

            LEFT JOIN Stores st
                ON st.ServerId = s.StoreId

            """ +
            whereSql;

        var filteredCount =
            await db.ExecuteScalarAsync<int>(
                countSql,
                searchArgs.ToArray());

        // An empty result still reports one page. Example: 23 matches at 10 per page give
        // ceil(2.3) = 3 pages.
        var totalPages =
            filteredCount == 0
                ? 1
                : (int)Math.Ceiling(
                    (double)filteredCount
                    / pageSize);

        // A page past the end is pulled back to the last page instead of returning nothing; e.g.
        // page 5 of 3 becomes page 3 with offset 20.
        if (page > totalPages)
        {
            page = totalPages;
        }

        var offset =
            (page - 1) * pageSize;

        // A sale without a ServerId sorts as 2147483647, the largest 32-bit int, so unsynced local
        // sales come before synced ones, which run from the highest server id down. AddedDateTime
        // breaks ties, newest first.
        var selectSql =
            """
            SELECT s.*

            FROM Sales s

            LEFT JOIN Customers c
                ON c.ServerId = s.CustomerId

            LEFT JOIN Stores st
                ON st.ServerId = s.StoreId

            """ +
            whereSql +
            """

            ORDER BY
                COALESCE(
                    s.ServerId,
                    2147483647
                ) DESC,
                s.AddedDateTime DESC

            LIMIT ?
            OFFSET ?
            """;

        var selectArgs =
            new List<object>(searchArgs);

        // The paging values go last because LIMIT and OFFSET are the final placeholders in the
        // SQL.
        selectArgs.Add(pageSize);
        selectArgs.Add(offset);

        // Only sale columns are selected; customer and store names are attached in memory below
        // rather than read through the join.
        var sales =
            await db.QueryAsync<LocalSale>(
                selectSql,
                selectArgs.ToArray());

        // Every cached customer and store is loaded and keyed by ServerId, which is what a sale's
        // CustomerId and StoreId refer to.
        var customers =
            await db.Table<LocalCustomer>()
                .ToListAsync();

        var stores =
            await db.Table<LocalStore>()
                .ToListAsync();

        var customerMap =
            customers.ToDictionary(
                x => x.ServerId);

        var storeMap =
            stores.ToDictionary(
                x => x.ServerId);

        var items =
            sales
                .Select(x =>
                {
                    // A missing customer or store leaves the lookup null, and the item then shows
                    // a label such as "Customer #42".
                    customerMap.TryGetValue(
                        x.CustomerId,
                        out var customer);

                    storeMap.TryGetValue(
                        x.StoreId,
                        out var store);

                    // A blank salesperson name is shown as "N/A"; a missing customer phone becomes
                    // an empty string.
                    return new SaleListItem
                    {
                        LocalId = x.LocalId,
                        ServerId = x.ServerId,
                        SaleDate = x.SaleDate,
                        SalespersonName =
                            string.IsNullOrWhiteSpace(
                                x.SalespersonName)
                                ? "N/A"
                                : x.SalespersonName,
                        CustomerName =
                            customer?.Name
                            ?? $"Customer #{x.CustomerId}",
                        CustomerPhone =
                            customer?.PhoneNumber
                            ?? string.Empty,
                        StoreName =
                            store?.StoreName
                            ?? $"Store #{x.StoreId}",
                        Status = x.Status,
                        Discount = x.Discount,
                        TotalCost = x.TotalCost,
                        PaidAmount = x.PaidAmount,
                        Balance = x.Balance,
                        PaymentStatus = x.PaymentStatus,
                        IsReturn = x.IsReturn
                    };
                })
                .ToList();

        // Page is the possibly clamped value, so the caller can show which page was actually
        // returned.
        return new SalePagedResult
        {
            Items = items,
            Page = page,
            PageSize = pageSize,
            TotalCount = totalCount,
            FilteredCount = filteredCount,
            TotalPages = totalPages
        };
    }

    /// <summary>
    /// Loads one non-deleted sale with its lines for read-only display, or null when the id is
    /// blank or no such sale exists locally. Customer, store, product and unit names come from the
    /// local caches, with "#id" fallbacks when a row is missing.
    /// </summary>
    public async Task<SaleDetailItem?> GetDetailAsync(
        string? localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return null;
        }

        var db =
            await _localDatabase.GetConnectionAsync();

        var sale =
            await db.Table<LocalSale>()
                .Where(x =>
                    x.LocalId == localId
                    && x.IsDeletedLocally == false)
                .FirstOrDefaultAsync();

        if (sale is null)
        {
            return null;
        }

        var customer =
            await db.Table<LocalCustomer>()
                .Where(x =>
                    x.ServerId == sale.CustomerId)
                .FirstOrDefaultAsync();

        var store =
            await db.Table<LocalStore>()
                .Where(x =>
                    x.ServerId == sale.StoreId)
                .FirstOrDefaultAsync();

        var details =
            await db.Table<LocalSaleDetail>()
                .Where(x =>
                    x.SaleLocalId == sale.LocalId)
                .ToListAsync();

        // Lines store the server product id, so products are matched by ServerId; locally deleted
        // products are left out, and their lines show the fallback label.
        var products =
            await db.Table<LocalProduct>()
                .Where(x =>
                    x.IsDeletedLocally == false)
                .ToListAsync();

        var units =
            await db.Table<LocalUnit>()
                .ToListAsync();

        // Products without a ServerId cannot be referenced by a line and are skipped; grouping
        // keeps the first product when several share a ServerId instead of failing on a duplicate
        // key.
        var productMap =
            products
                .Where(x => x.ServerId.HasValue)
                .GroupBy(x => x.ServerId!.Value)
                .ToDictionary(
                    x => x.Key,
                    x => x.First());

        // Unit names are keyed by unit ServerId, which products refer to through UnitId.
        var unitMap =
            units.ToDictionary(
                x => x.ServerId,
                x => x.UnitName);

        // Synced lines come in server id order; a line without a ServerId sorts as int.MaxValue
        // and so comes last.
        var items =
            details
                .OrderBy(x => x.ServerId ?? int.MaxValue)
                .Select(x =>
                {
                    productMap.TryGetValue(
                        x.ProductId,
                        out var product);

                    // The unit is reached through the product, so a line whose product is missing
                    // shows no unit.
                    var unitName =
                        product is null
                            ? string.Empty
                            : unitMap.GetValueOrDefault(
                                product.UnitId,
                                string.Empty);

                    return new SaleDetailLineItem
                    {
                        ProductId = x.ProductId,
                        ProductName =
                            product?.Name
                            ?? $"Product #{x.ProductId}",
                        ProductCode =
                            product?.Code
                            ?? string.Empty,
                        UnitName = unitName,
                        SerialNo = x.SerialNo,
                        PurchasePrice = x.PurchasePrice,
                        NetUnitPrice = x.NetUnitPrice,
                        Quantity = x.Quantity,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        Subtotal = x.Subtotal,
                        BonusUnitPrice = x.BonusUnitPrice,
                        BonusSubtotal = x.BonusSubtotal
                    };
                })
                .ToList();

        return new SaleDetailItem
        {
            LocalId = sale.LocalId,
            ServerId = sale.ServerId,
            SaleDate = sale.SaleDate,
            CustomerId = sale.CustomerId,
            CustomerName =
                customer?.Name
                ?? $"Customer #{sale.CustomerId}",
            CustomerPhone =
                customer?.PhoneNumber
                ?? string.Empty,
            StoreId = sale.StoreId,
            StoreName =
                store?.StoreName
                ?? $"Store #{sale.StoreId}",
            SalespersonName =
                string.IsNullOrWhiteSpace(
                    sale.SalespersonName)
                    ? "N/A"
                    : sale.SalespersonName,
            RefpersonName = sale.RefpersonName,
            Status = sale.Status,
            PaymentStatus = sale.PaymentStatus,
            PaymentType = sale.PaymentType,
            OrderTax = sale.OrderTax,
            Discount = sale.Discount,
            ShippingCost = sale.ShippingCost,
            TotalCost = sale.TotalCost,
            PaidAmount = sale.PaidAmount,
            Balance = sale.Balance,
            Note = sale.Note,
            IsReturn = sale.IsReturn,
            AddedDateTime = sale.AddedDateTime,
            Details = items
        };
    }

    /// <summary>
    /// Builds the edit model for one non-deleted sale, or null when the id is blank or unknown.
    /// Besides the stored sale and lines, it restores from the sale's queued payload the payment
    /// the user first entered and its splits. It also adds, per line, the category rule values used
    /// for price locking and bonus.
    /// </summary>
    public async Task<SaleEditModel?> GetForEditAsync(
        string? localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return null;
        }

        var db =
            await _localDatabase.GetConnectionAsync();

        var sale =
            await db.Table<LocalSale>()
                .Where(x =>
                    x.LocalId == localId
                    && x.IsDeletedLocally == false)
                .FirstOrDefaultAsync();

        if (sale is null)
        {
            return null;
        }

        var details =
            await db.Table<LocalSaleDetail>()
                .Where(x =>
                    x.SaleLocalId == sale.LocalId)
                .ToListAsync();

        var products =
            await db.Table<LocalProduct>()
                .Where(x =>
                    x.IsDeletedLocally == false)
                .ToListAsync();

        var units =
            await db.Table<LocalUnit>()
                .ToListAsync();

        // Category sale rules decide per line whether the price is locked and what bonus percent
        // applies.
        var saleRules =
            await db.Table<LocalCategorySaleRule>()
                .ToListAsync();

        // Only products with a positive ServerId can be matched; the first product wins when
        // ServerIds repeat.
        var productMap =
            products
                .Where(x =>
                    x.ServerId != null
                    && x.ServerId > 0)
                .GroupBy(x => x.ServerId!.Value)
                .ToDictionary(
                    x => x.Key,
                    x => x.First());

        // Unit and category ids are grouped before keying, so a repeated id keeps its first entry
        // rather than throwing.
        var unitMap =
            units
                .GroupBy(x => x.ServerId)
                .ToDictionary(
                    x => x.Key,
                    x => x.First().UnitName);

        var saleRuleMap =
            saleRules
                .GroupBy(x => x.CategoryId)
                .ToDictionary(
                    x => x.Key,
                    x => x.First());

        // Defaults used when no queued payload is found: nothing entered, and the stored payment
        // status as the requested one.
        decimal enteredPaidAmount = 0;
        var requestedPaymentStatus = sale.PaymentStatus;
        var paymentSplits =
            new List<SalePaymentSplitModel>();

        // Only Sale-module items are read here, so a sale still queued as a POS checkout opens
        // with these defaults and no splits.
        var pendingQueueItems =
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == "Sale")
                .ToListAsync();

        foreach (var queueItem in pendingQueueItems)
        {
            // Items in any other status hold no payment intent to restore.
            if (queueItem.Status is not ("Pending" or "NeedsReview"))
            {
                continue;
            }

            try
            {
                // A malformed payload throws, the empty catch swallows it, and the loop moves on
                // to the next item.
                var pending =
                    JsonSerializer.Deserialize<
                        SalePendingPayload>(
                        queueItem.PayloadJson);

                if (pending is null
                    || !string.Equals(
                        pending.LocalId,
                        sale.LocalId,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                // The queued amount is what the user typed, which may differ from the PaidAmount
                // stored after credit and caps were applied.
                enteredPaidAmount =
                    pending.EnteredPaidAmount;

                // A blank requested status keeps the stored payment status.
                if (!string.IsNullOrWhiteSpace(
                        pending.RequestedPaymentStatus))
                {
                    requestedPaymentStatus =
                        pending.RequestedPaymentStatus;
                }

                paymentSplits =
                    pending.PaymentSplits
                        .Select(x => new SalePaymentSplitModel
                        {
                            PaymentMethodId = x.PaymentMethodId,
                            PaymentMethodName = x.PaymentMethodName,
                            Amount = x.Amount,
                            BankAccountId = x.BankAccountId,
                            BankReferenceNo = x.BankReferenceNo,
                            Note = x.Note
                        })
                        .ToList();

                // The first matching payload wins; later items for the same sale are not read.
                break;
            }
            catch
            {
            }
        }

        // Same ordering as the detail view: server-numbered lines first, unsynced lines last.
        var editDetails =
            details
                .OrderBy(x => x.ServerId ?? int.MaxValue)
                .Select(x =>
                {
                    productMap.TryGetValue(
                        x.ProductId,
                        out var product);

                    var unitName =
                        string.Empty;

                    LocalCategorySaleRule? saleRule =
                        null;

                    // Without a product there is no unit and no category, so the line gets an
                    // empty unit, no rule, an unlocked price and zero bonus.
                    if (product is not null)
                    {
                        unitName =
                            unitMap.GetValueOrDefault(
                                product.UnitId,
                                string.Empty);

                        saleRuleMap.TryGetValue(
                            product.CategoryId,
                            out saleRule);
                    }

                    // ProductPrice falls back to the line's own net unit price when the product is
                    // not cached, so the edit screen still has a price to compare against.
                    return new SaleEditLineModel
                    {
                        LocalId = x.LocalId,
                        ServerId = x.ServerId,
                        ProductId = x.ProductId,
                        ProductName =
                            product?.Name
                            ?? $"Product #{x.ProductId}",
                        ProductCode =
                            product?.Code
                            ?? string.Empty,
                        UnitName = unitName,
                        SerialNo = x.SerialNo,
                        PurchasePrice = x.PurchasePrice,
                        NetUnitPrice = x.NetUnitPrice,
                        Quantity = x.Quantity,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        Subtotal = x.Subtotal,
                        BonusUnitPrice = x.BonusUnitPrice,
                        BonusSubtotal = x.BonusSubtotal,

                        PriceLocked =
                            saleRule?.PriceLocked
                            ?? false,

                        BonusPercent =
                            saleRule?.BonusPercent
                            ?? 0,

                        ProductPrice =
                            product?.ProductPrice
                            ?? x.NetUnitPrice
                    };
                })
                .ToList();

        return new SaleEditModel
        {
            LocalId = sale.LocalId,
            ServerId = sale.ServerId,
            SaleDate = sale.SaleDate,
            CustomerId = sale.CustomerId,
            StoreId = sale.StoreId,
            OrderTax = sale.OrderTax,
            Discount = sale.Discount,
            ShippingCost = sale.ShippingCost,
            TotalCost = sale.TotalCost,
            EnteredPaidAmount = enteredPaidAmount,
            PaidAmount = sale.PaidAmount,
            Balance = sale.Balance,
            Status = sale.Status,
            RequestedPaymentStatus = requestedPaymentStatus,
            PaymentStatus = sale.PaymentStatus,
            PaymentType = sale.PaymentType,
            Note = sale.Note,
            IsReturn = sale.IsReturn,
            RefpersonName = sale.RefpersonName,
            Details = editDetails,
            PaymentSplits = paymentSplits
        };
    }

    /// <summary>
    /// Validates the edit model and saves it as a new local sale (blank LocalId) or over an
    /// existing one, then queues a Create or an Update for synchronization. Each validation failure
    /// returns its message before anything is written; all writes happen at the end in a single
    /// transaction.
    /// </summary>
    public async Task<SaleSaveResult> SaveAsync(SaleEditModel model)
    {
        if (model is null)
        {
            return SaleSaveResult.Fail("Invalid Sale data.");
        }

        var db = await _localDatabase.GetConnectionAsync();
        LocalSale? existing = null;

        // A LocalId that no longer matches a live sale is refused rather than turned into a new
        // sale.
        if (!string.IsNullOrWhiteSpace(model.LocalId))
        {
            existing = await db.Table<LocalSale>()
                .Where(x => x.LocalId == model.LocalId && x.IsDeletedLocally == false)
                .FirstOrDefaultAsync();

            if (existing is null)
            {
                return SaleSaveResult.Fail("Sale was not found locally.");
            }
        }

        // The sale's previous lines supply the stock baseline, reused line ids and the previous
        // prices passed to price resolution.
        var existingDetails = existing is null
            ? new List<LocalSaleDetail>()
            : await db.Table<LocalSaleDetail>()
                .Where(x => x.SaleLocalId == existing.LocalId)
                .ToListAsync();

        // An acknowledged customer effect means the server has taken this sale but the local
        // balance has not been refreshed; an edit now would be measured against a stale baseline.
        var hasSyncedEffect = existing is not null
            && await db.Table<LocalSaleCustomerEffect>()
                .Where(x => x.SaleLocalId == existing!.LocalId && x.IsAcknowledged)
                .CountAsync() > 0;

        if (hasSyncedEffect)
        {
            return SaleSaveResult.Fail("This Sale was synchronized but Customer balance refresh is still pending. Please synchronize again before editing it.");
        }

        // Same guard for stock effects; ApplySaleStockEffectsForSave repeats this check inside the
        // transaction.
        var hasSyncedStockEffect = existing is not null
            && await db.Table<LocalSaleStockEffect>()
                .Where(x => x.SaleLocalId == existing!.LocalId && x.IsAcknowledged)
                .CountAsync() > 0;

        if (hasSyncedStockEffect)
        {
            return SaleSaveResult.Fail("This Sale was synchronized but Stock refresh is still pending. Please synchronize again before editing it.");
        }

        // On an edit the stored customer and store win over the model, so an existing sale cannot
        // be moved to another customer or store here.
        var customerId = existing?.CustomerId ?? model.CustomerId;
        var storeId = existing?.StoreId ?? model.StoreId;

        // Zero means no customer was chosen; any other id, including 1, must exist in the cache
        // below.
        if (customerId == 0)
        {
            return SaleSaveResult.Fail("Please select a Customer.");
        }

        if (storeId <= 0)
        {
            return SaleSaveResult.Fail("Please select a Store.");
        }

        // The customer must be cached and not deleted locally; the store only has to be present in
        // the cache.
        var customer = await db.Table<LocalCustomer>()
            .Where(x => x.ServerId == customerId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (customer is null)
        {
            return SaleSaveResult.Fail("Selected Customer is not available locally.");
        }

        var store = await db.Table<LocalStore>()
            .Where(x => x.ServerId == storeId)
            .FirstOrDefaultAsync();

        if (store is null)
        {
            return SaleSaveResult.Fail("Selected Store is not available or you no longer have access to it.");
        }

        var orderTax = model.OrderTax;
        var discount = model.Discount;
        var shippingCost = model.ShippingCost;

        if (orderTax < 0)
        {
            return SaleSaveResult.Fail("Order Tax cannot be negative.");
        }

        if (discount < 0)
        {
            return SaleSaveResult.Fail("Discount cannot be negative.");
        }

        if (shippingCost < 0)
        {
            return SaleSaveResult.Fail("Shipping Cost cannot be negative.");
        }

        // A blank note or reference name is stored as null; lengths are checked after trimming.
        var note = CleanOptional(model.Note);

        if (note?.Length > 500)
        {
            return SaleSaveResult.Fail("Note cannot exceed 500 characters.");
        }

        var referencePerson = CleanOptional(
            model.RefpersonName);

        if (referencePerson?.Length > 256)
        {
            return SaleSaveResult.Fail(
                "Reference Person cannot exceed 256 characters.");
        }

        // Status comes from the model, else from the stored sale, else Pending.
        var saleStatus =
            CleanOptional(model.Status)
            ?? existing?.Status
            ?? "Pending";

        // A sale already Completed stays Completed, whatever status the model sends.
        if (existing is not null
            && string.Equals(
                existing.Status,
                "Completed",
                StringComparison.OrdinalIgnoreCase))
        {
            saleStatus = "Completed";
        }

        // Lines without a product are dropped rather than rejected, e.g. an empty row left in the
        // editor; a null Details list counts as empty.
        var normalizedDetails =
            (model.Details ?? [])
                .Where(x => x.ProductId > 0)
                .ToList();

        if (normalizedDetails.Count == 0)
        {
            return SaleSaveResult.Fail("Please add at least one Product.");
        }

        // The same product and rule maps serve price resolution, purchase cost, and later the
        // previous-bonus estimate.
        var products = await db.Table<LocalProduct>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();

        var productMap = products
            .Where(x => x.ServerId != null && x.ServerId > 0)
            .GroupBy(x => x.ServerId!.Value)
            .ToDictionary(x => x.Key, x => x.First());

        // Each product's category picks its rule; a product whose category has no rule gets an
        // unlocked price and no bonus percent.
        var categorySaleRules = await db.Table<LocalCategorySaleRule>().ToListAsync();
        var saleRuleMap = categorySaleRules
            .ToDictionary(x => x.CategoryId);

        // Each product's price on the sale as last saved; when a product sat on several old lines,
        // the first line's price is used. New sales have no entries.
        var salePriceMap = existingDetails
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                x => x.Key,
                x => x.First().NetUnitPrice);

        var calculatedDetails =
            new List<SaleEditLineModel>();

        var localDetails =
            new List<LocalSaleDetail>();

        var pendingDetails =
            new List<SalePendingDetailPayload>();

        // Sum of current product cost times quantity over all lines, compared with the sale total
        // after the loop.
        decimal totalPurchaseCost = 0;

        // The first invalid line ends the save with its message, and nothing is written for
        // earlier valid lines.
        foreach (var input in normalizedDetails)
        {
            if (!productMap.TryGetValue(
                    input.ProductId,
                    out var product))
            {
                return SaleSaveResult.Fail(
                    $"Product #{input.ProductId} is not available locally. Synchronize Products first.");
            }

            if (input.Quantity < 1
                || input.Quantity > int.MaxValue)
            {
                return SaleSaveResult.Fail(
                    $"Quantity for {product.Name} must be at least 1.");
            }

            if (input.NetUnitPrice < 0)
            {
                return SaleSaveResult.Fail(
                    $"Sale Price for {product.Name} cannot be negative.");
            }

            if (input.Discount < 0)
            {
                return SaleSaveResult.Fail(
                    $"Discount for {product.Name} cannot be negative.");
            }

            if (input.Tax < 0)
            {
                return SaleSaveResult.Fail(
                    $"Tax for {product.Name} cannot be negative.");
            }

            if (input.BonusUnitPrice.HasValue
                && input.BonusUnitPrice.Value < 0)
            {
                return SaleSaveResult.Fail(
                    $"Bonus Unit Price for {product.Name} cannot be negative.");
            }

            if (input.BonusSubtotal.HasValue
                && input.BonusSubtotal.Value < 0)
            {
                return SaleSaveResult.Fail(
                    $"Bonus Subtotal for {product.Name} cannot be negative.");
            }

            // Serial numbers are trimmed and blank ones stored as null before the length check.
            var serialNo = CleanOptional(
                input.SerialNo);

            if (serialNo?.Length > 100)
            {
                return SaleSaveResult.Fail(
                    $"Serial No for {product.Name} cannot exceed 100 characters.");
            }

            saleRuleMap.TryGetValue(
                product.CategoryId,
                out var saleRule);

            var priceLocked =
                saleRule?.PriceLocked
                ?? false;

            salePriceMap.TryGetValue(
                input.ProductId,
                out var existingPrice);

            // ContainsKey separates a product absent from the old sale (null) from one whose old
            // price was 0, which TryGetValue alone reports as 0 in both cases.
            var existingSalePrice =
                salePriceMap.ContainsKey(
                    input.ProductId)
                    ? (decimal?)existingPrice
                    : null;

            // The model's price is not stored as sent. ResolveSalePrice also gets the product's
            // list price, the category lock, the user's Admin role, the CanEditSalePrice
            // permission and the previous price, and its result is the price the line is stored
            // and totalled with.
            var unitPrice =
                SaleCalculationHelper.ResolveSalePrice(
                    input.NetUnitPrice,
                    product.ProductPrice,
                    priceLocked,
                    IsAdmin(),
                    CanEditSalePrice(),
                    existingSalePrice);

            // The subtotal is recomputed from the resolved price, so any subtotal sent in the
            // model is ignored.
            var lineSubtotal =
                SaleCalculationHelper.CalculateLineSubtotal(
                    input.Quantity,
                    unitPrice,
                    input.Discount,
                    input.Tax);

            // Purchase price is the product's current cost, clamped at zero, not the cost stored
            // on the old line, so re-saving an old sale records today's cost.
            var purchasePrice =
                Math.Max(
                    product.ProductCost,
                    0);

            totalPurchaseCost +=
                purchasePrice * input.Quantity;

            // Carries the resolved price, the recomputed subtotal and the category bonus percent
            // into the total and bonus calculations below.
            var calculatedInput =
                new SaleEditLineModel
                {
                    ProductId = input.ProductId,
                    NetUnitPrice = unitPrice,
                    Quantity = input.Quantity,
                    Discount = input.Discount,
                    Tax = input.Tax,
                    Subtotal = lineSubtotal,

                    BonusPercent =
                        saleRule?.BonusPercent
                        ?? 0
                };

            calculatedDetails.Add(
                calculatedInput);

            // A line keeps its own LocalId. Failing that, a synced line (positive ServerId) reuses
            // the LocalId of the stored line with that ServerId; otherwise it gets a new GUID in N
            // format, 32 hex digits without hyphens. Reuse matters because every line is deleted
            // and reinserted in the transaction.
            var localId =
                string.IsNullOrWhiteSpace(
                    input.LocalId)
                    ? input.ServerId is > 0
                        ? existingDetails.FirstOrDefault(x =>
                              x.ServerId
                              ==
                              input.ServerId)
                          ?.LocalId
                          ?? Guid.NewGuid().ToString("N")
                        : Guid.NewGuid().ToString("N")
                    : input.LocalId;

            localDetails.Add(
                new LocalSaleDetail
                {
                    LocalId = localId,
                    ServerId = input.ServerId,
                    ProductId = input.ProductId,
                    SerialNo = serialNo,
                    PurchasePrice = purchasePrice,
                    NetUnitPrice = unitPrice,
                    Quantity = input.Quantity,
                    Discount = input.Discount,
                    Tax = input.Tax,
                    Subtotal = lineSubtotal,
                    BonusUnitPrice = input.BonusUnitPrice,
                    BonusSubtotal = input.BonusSubtotal
                });

            // The queued copy leaves out line ids; the payload carries product, serial, prices,
            // quantities, tax, discount and bonus values.
            pendingDetails.Add(
                new SalePendingDetailPayload
                {
                    ProductId = input.ProductId,
                    SerialNo = serialNo,
                    PurchasePrice = purchasePrice,
                    NetUnitPrice = unitPrice,
                    Quantity = input.Quantity,
                    Discount = input.Discount,
                    Tax = input.Tax,
                    Subtotal = lineSubtotal,
                    BonusUnitPrice = input.BonusUnitPrice,
                    BonusSubtotal = input.BonusSubtotal
                });
        }

        // CalculateTotal combines the resolved line subtotals with order tax, discount and
        // shipping.
        var totalCost =
            SaleCalculationHelper.CalculateTotal(
                calculatedDetails,
                orderTax,
                discount,
                shippingCost);

        // A one-cent tolerance absorbs rounding: with a cost of 1000.00, a total of 999.995 passes
        // and 999.98 fails. When every product costs zero the check is skipped.
        if (totalPurchaseCost > 0
            && totalCost
               <
               totalPurchaseCost
               - 0.01m)
        {
            return SaleSaveResult.Fail(
                $"Sale total ({totalCost:N2}) cannot be less than the cost price of the selected products ({totalPurchaseCost:N2}). Please reduce the discount.");
        }
        // The sale's existing queue item, if any, is rewritten instead of a second item being
        // added for the same sale.
        var existingQueue = default(SyncQueueItem);
        SalePendingPayload? existingPending = null;

        if (existing is not null)
        {
            // POS items are included here, unlike in GetForEditAsync, so a queued checkout is
            // found and taken over by this edit.
            var queueItems =
                await db.Table<SyncQueueItem>()
                    .Where(x => x.Module == "Sale" || x.Module == "POS")
                    .ToListAsync();

            foreach (var queueItem in queueItems)
            {
                if (queueItem.Status is not ("Pending"
                    or "NeedsReview"))
                {
                    continue;
                }

                try
                {
                    var pending =
                        JsonSerializer
                            .Deserialize<SalePendingPayload>(
                                queueItem.PayloadJson);

                    // Unparseable payloads are skipped by the empty catch; the first payload
                    // naming this sale wins.
                    if (pending is not null
                        && string.Equals(
                            pending.LocalId,
                            existing.LocalId,
                            StringComparison.Ordinal))
                    {
                        existingQueue = queueItem;
                        // A POS checkout is paid in full, so its paid amount is what was entered.
                        if (queueItem.Module == "POS") pending.EnteredPaidAmount = pending.PaidAmount;
                        existingPending = pending;
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        // An item the sync has already tried, and not marked NeedsReview, may have reached the
        // server, so the edit is refused until that outcome is known.
        if (existingQueue is not null
            && existingQueue.AttemptCount > 0
            && !string.Equals(
                existingQueue.Status,
                "NeedsReview",
                StringComparison.Ordinal))
        {
            return SaleSaveResult.Fail(
                "This Sale has a previously attempted sync. Synchronize it first before editing.");
        }

        // A sale with a positive ServerId exists on the server and is updated there; anything
        // else, including an edited sale still waiting in the queue, stays a Create.
        var operationType =
            existing?.ServerId is > 0
                ? "Update"
                : "Create";

        decimal requestedPaymentAmount;
        string requestedPaymentStatus;
        string requestedPaymentType;
        List<SalePendingPaymentSplitPayload> requestedPaymentSplits;

        // Editing a queued, never-synced sale keeps the payment entered when it was first saved,
        // splits included, instead of rebuilding it from the model.
        if (operationType == "Create" && existingPending is not null)
        {
            requestedPaymentAmount = existingPending.EnteredPaidAmount;
            requestedPaymentStatus = existingPending.RequestedPaymentStatus;
            requestedPaymentType = existingPending.PaymentType;
            requestedPaymentSplits = existingPending.PaymentSplits
                .Select(x => new SalePendingPaymentSplitPayload
                {
                    PaymentMethodId = x.PaymentMethodId,
                    PaymentMethodName = x.PaymentMethodName,
                    Amount = x.Amount,
                    BankAccountId = x.BankAccountId,
                    BankReferenceNo = x.BankReferenceNo,
                    Note = x.Note
                })
                .ToList();
        }
        else if (operationType == "Create")
        {
            // A fresh create validates payment methods, splits and bank accounts; the entered
            // amount becomes the sum of the splits.
            var paymentBuild = await BuildCreatePaymentAsync(db, model);

            if (!paymentBuild.Success)
            {
                return SaleSaveResult.Fail(paymentBuild.Message);
            }

            requestedPaymentAmount = paymentBuild.EnteredPaidAmount;
            // The explicitly requested status is preferred, with the model's payment status as the
            // fallback.
            requestedPaymentStatus = !string.IsNullOrWhiteSpace(model.RequestedPaymentStatus)
                ? model.RequestedPaymentStatus.Trim()
                : model.PaymentStatus.Trim();
            requestedPaymentType = paymentBuild.PaymentType;
            requestedPaymentSplits = paymentBuild.Splits;
        }
        else
        {
            // Updates carry a single non-negative paid amount and no splits, so the stored split
            // JSON is kept further below.
            requestedPaymentAmount = Math.Max(model.PaidAmount, 0);
            requestedPaymentStatus = !string.IsNullOrWhiteSpace(model.PaymentStatus)
                ? model.PaymentStatus.Trim()
                : existing!.PaymentStatus;
            requestedPaymentType = !string.IsNullOrWhiteSpace(model.PaymentType)
                ? model.PaymentType.Trim()
                : existing!.PaymentType;
            requestedPaymentSplits = new List<SalePendingPaymentSplitPayload>();
        }

        // The cached balance row feeds the balance-before-operation estimate; it may be null for a
        // customer without a cached balance.
        var balance = await db.Table<LocalCustomerBalance>()
            .Where(x => x.CustomerId == customerId)
            .FirstOrDefaultAsync();

        // The customer's balance leaving out this sale's own pending effect; it decides how much
        // existing credit can pay for the sale.
        var customerBalanceBeforeOperation = await GetCustomerBalanceBeforeOperationAsync(
            db,
            customerId,
            existing?.LocalId,
            existingQueue,
            balance);

        decimal currentPaymentApplied = 0;
        decimal finalPaid;
        decimal finalBalance;
        string paymentStatus;

        if (operationType == "Create")
        {
            // Half-cent tolerance: with a total of 100.00, 100.004 is accepted and 100.01 is
            // refused.
            if (requestedPaymentAmount > totalCost + 0.005m)
            {
                return SaleSaveResult.Fail(
                    $"Payment amount cannot exceed the Sale Total ({totalCost:N2}).");
            }

            // Customer 1, which this message calls the walk-in customer, must pay the whole total
            // at once.
            if (customerId == 1
                && Math.Abs(requestedPaymentAmount - totalCost) > 0.005m)
            {
                return SaleSaveResult.Fail(
                    "Walk-in customer payment split must equal the total amount.");
            }

            // CalculateCreatePayment turns the prior balance, the total and the entered amount
            // into the final paid amount, balance, status and the payment applied now; a failure
            // message ends the save.
            var paymentResult = SaleCalculationHelper.CalculateCreatePayment(
                customerId,
                customerBalanceBeforeOperation,
                totalCost,
                requestedPaymentAmount);

            if (!paymentResult.Success)
            {
                return SaleSaveResult.Fail(paymentResult.Message);
            }

            finalPaid = paymentResult.FinalPaid;
            finalBalance = paymentResult.FinalBalance;
            paymentStatus = paymentResult.PaymentStatus;
            currentPaymentApplied = paymentResult.CurrentPaymentApplied;
        }
        else
        {
            // Only a positive balance counts as credit, and walk-in sales get none.
            var existingCustomerCreditBalance = customerId == 1
                ? 0
                : Math.Max(customerBalanceBeforeOperation, 0);

            // Credit is used first and new cash covers only the rest. Example: total 300, credit
            // 120 and 100 entered give 120 from credit, 100 cash, 220 paid, 80 balance and status
            // Partial; entering 250 would be capped at 180.
            var balanceApplicable = Math.Min(
                existingCustomerCreditBalance,
                totalCost);

            var remainingBalanceDue = totalCost - balanceApplicable;

            var newCashApplied = Math.Min(
                Math.Max(requestedPaymentAmount, 0),
                remainingBalanceDue);

            // Only the new cash, not the credit used, is passed on as the payment applied in this
            // save.
            currentPaymentApplied = newCashApplied;

            finalPaid =
                balanceApplicable
                + newCashApplied;

            finalBalance =
                Math.Max(totalCost - finalPaid, 0);

            // Paid when nothing is left owing, Partial when something was paid, otherwise Unpaid.
            paymentStatus =
                finalBalance == 0
                    ? "Paid"
                    : finalPaid > 0
                        ? "Partial"
                        : "Unpaid";

            // In this branch walk-in sales are recorded as fully paid whatever was entered.
            if (customerId == 1)
            {
                finalPaid = totalCost;
                finalBalance = 0;
                paymentStatus = "Paid";
            }
        }

        // Only the date part is kept; an unset model date keeps the stored date, or today for a
        // new sale.
        var saleDate = model.SaleDate != default
            ? model.SaleDate.Date
            : existing?.SaleDate ?? DateTime.Now.Date;
        var now = DateTime.Now;
        // Name for new sales: full name, then email, then "Unknown". An edited sale keeps its
        // original salesperson below.
        var salespersonName = _authSession.Current?.FullName;

        if (string.IsNullOrWhiteSpace(salespersonName))
        {
            salespersonName = _authSession.Current?.Email;
        }

        if (string.IsNullOrWhiteSpace(salespersonName))
        {
            salespersonName = "Unknown";
        }

        // With no splits (every update, and queued creates whose payload has none) the stored
        // split JSON is kept; otherwise only method name, amount and bank account are written to
        // the sale.
        var paymentSplitsJson = requestedPaymentSplits is null || requestedPaymentSplits.Count == 0
            ? existing?.PaymentSplitsJson
            : JsonSerializer.Serialize(
                requestedPaymentSplits.Select(x => new Mirelin.Maui.Models.ReturnPaymentSplit
                {
                    PaymentMethodName = x.PaymentMethodName,
                    Amount = x.Amount,
                    BankAccountId = x.BankAccountId
                }));

        // Edits keep the identity, server id, creation time, salesperson and LastChangedTicks of
        // the stored sale; UpdatedDateTime is set only on edits.
        var sale = new LocalSale
        {
            LocalId = existing?.LocalId ?? Guid.NewGuid().ToString("N"),
            ServerId = existing?.ServerId,
            SaleDate = saleDate,
            CustomerId = customerId,
            StoreId = storeId,
            OrderTax = orderTax,
            Discount = discount,
            ShippingCost = shippingCost,
            TotalCost = totalCost,
            PaidAmount = finalPaid,
            Balance = finalBalance,
            Status = saleStatus,
            PaymentStatus = paymentStatus,
            PaymentType = requestedPaymentType,
            PaymentSplitsJson = paymentSplitsJson,
            Note = note,
            IsReturn = model.IsReturn,
            AddedDateTime = existing?.AddedDateTime ?? now,
            UpdatedDateTime =
                existing is null
                    ? null
                    : now,
            SalespersonUserId =
                existing?.SalespersonUserId
                ?? _authSession.UserId,
            SalespersonName =
                existing?.SalespersonName
                ?? salespersonName,
            RefpersonName = referencePerson,
            IsDeletedLocally = false,
            LastChangedTicks =
                existing?.LastChangedTicks ?? 0
        };

        // Lines are linked to the sale here, once its LocalId is final.
        foreach (var detail in localDetails)
        {
            detail.SaleLocalId = sale.LocalId;
        }

        var settings = await db.Table<LocalDefaultSetting>()
            .FirstOrDefaultAsync();

        // With no settings row, customer bonus is treated as off.
        var customerBonusEnabled =
            settings?.CustomerBonusEnabled
            ?? false;

        decimal baseBonusCandidate = 0;

        // The previous bonus is estimated only for a synced sale that was Completed, as each line
        // subtotal times its category percent, e.g. 200 at 5% gives 10. Lines whose product or
        // rule is missing, with no percent, or with a non-positive subtotal add nothing.
        if (customerBonusEnabled
            && customerId != 1
            && existing?.ServerId is > 0
            && string.Equals(
                existing.Status,
                "Completed",
                StringComparison.OrdinalIgnoreCase))
        {
            foreach (var oldDetail in existingDetails)
            {
                if (!productMap.TryGetValue(
                        oldDetail.ProductId,
                        out var oldProduct))
                {
                    continue;
                }

                if (!saleRuleMap.TryGetValue(
                        oldProduct.CategoryId,
                        out var oldSaleRule))
                {
                    continue;
                }

                if (oldSaleRule.BonusPercent is null
                    || oldSaleRule.BonusPercent <= 0
                    || oldDetail.Subtotal <= 0)
                {
                    continue;
                }

                baseBonusCandidate +=
                    oldDetail.Subtotal
                    * (oldSaleRule.BonusPercent.Value / 100m);
            }

            baseBonusCandidate =
                Math.Max(
                    baseBonusCandidate,
                    0);
        }

        // The new bonus is counted only for a Completed sale of a non-walk-in customer with bonus
        // enabled; otherwise it is zero.
        var newBonusCandidate =
            customerBonusEnabled
            && customerId != 1
            && string.Equals(
                sale.Status,
                "Completed",
                StringComparison.OrdinalIgnoreCase)
                ? SaleCalculationHelper.CalculateCustomerBonus(
                    calculatedDetails)
                : 0;

        // The payload records both what the user entered and what was computed; LastChangedTicks
        // goes out as BaseServerVersion.
        var pendingPayload = new SalePendingPayload
        {
            LocalId = sale.LocalId,
            ServerId = sale.ServerId,
            BaseServerVersion = sale.LastChangedTicks,
            SaleDate = sale.SaleDate,
            CustomerId = sale.CustomerId,
            StoreId = sale.StoreId,
            OrderTax = sale.OrderTax,
            Discount = sale.Discount,
            ShippingCost = sale.ShippingCost,
            TotalCost = sale.TotalCost,
            EnteredPaidAmount = requestedPaymentAmount,
            PaidAmount = sale.PaidAmount,
            Balance = sale.Balance,
            RequestedPaymentStatus = requestedPaymentStatus,
            PaymentStatus = sale.PaymentStatus,
            PaymentType = sale.PaymentType,
            Status = sale.Status,
            Note = sale.Note,
            IsReturn = sale.IsReturn,
            RefpersonName = sale.RefpersonName,
            Details = pendingDetails,
            PaymentSplits = requestedPaymentSplits
        };

        var payloadJson = JsonSerializer.Serialize(pendingPayload);

        try
        {
            // sqlite-net rolls the transaction back when the callback throws, so a stock shortfall
            // or an acknowledged effect found here leaves the sale, lines, balances and queue
            // unchanged.
            await db.RunInTransactionAsync(connection =>
            {
                if (existing is null)
                {
                    connection.Insert(sale);
                }
                else
                {
                    connection.Update(sale);
                }
                // All stored lines are replaced by the new set, so removed lines disappear and
                // kept ones return under their preserved LocalIds.
                connection.Execute(
                    "DELETE FROM SaleDetails\r\nWHERE SaleLocalId = ?",
                    sale.LocalId);

                foreach (var localDetail in localDetails)
                {
                    connection.Insert(localDetail);
                }

                // Stock effects run after the lines are rewritten but use existingDetails, read
                // before the save, as their baseline.
                ApplySaleStockEffectsForSave(
                    connection,
                    sale,
                    existing,
                    existingDetails,
                    pendingDetails);

                ApplySaleCustomerEffectForSave(
                    connection,
                    sale,
                    existing,
                    currentPaymentApplied,
                    baseBonusCandidate,
                    newBonusCandidate);

                // Rewriting resets the item to a fresh Pending state with no attempts or error;
                // its OperationId and CreatedAtUtc are unchanged, so it keeps its place in the
                // queue order.
                if (existingQueue is not null)
                {
                    // The payload is now a Sale payload, so a queued POS checkout goes on as a Sale.
                    existingQueue.Module = "Sale";
                    existingQueue.OperationType = operationType;
                    existingQueue.PayloadJson = payloadJson;
                    existingQueue.Status = "Pending";
                    existingQueue.LastError = null;
                    existingQueue.AttemptCount = 0;
                    existingQueue.LastAttemptAtUtc = null;
                    connection.Update(existingQueue);
                }
                else
                {
                    // A new item gets a new operation id; CreatedAtUtc orders it against other
                    // items when the balance estimate walks the queue.
                    connection.Insert(new SyncQueueItem
                    {
                        OperationId = Guid.NewGuid().ToString("N"),
                        Module = "Sale",
                        OperationType = operationType,
                        PayloadJson = payloadJson,
                        Status = "Pending",
                        AttemptCount = 0,
                        LastError = null,
                        LastAttemptAtUtc = null,
                        CreatedAtUtc = DateTime.UtcNow
                    });
                }
            });
        }
        catch
        {
            // Any exception, including insufficient stock, is reported with this one message; the
            // specific error text is not returned.
            return SaleSaveResult.Fail("Unable to save Sale locally.");
        }

        return SaleSaveResult.Ok(sale.LocalId, operationType);
    }

    /// <summary>
    /// Estimates the customer's balance before the sale being saved takes effect. Every stored
    /// effect of the customer is first taken out of PendingDelta; acknowledged effects are added
    /// back, and so are the unacknowledged effects of other sales queued as Pending no later than
    /// the current item. Example: ServerBalance 100 and PendingDelta -30, made of an earlier queued
    /// sale's -20 and this sale's -10, give 100 + 0 - 20 = 80.
    /// </summary>
    private static async Task<decimal> GetCustomerBalanceBeforeOperationAsync(
        SQLiteAsyncConnection db,
        int customerId,
        string? currentSaleLocalId,
        SyncQueueItem? currentQueue,
        LocalCustomerBalance? customerBalance)
    {
        // Walk-in sales never draw on a balance.
        if (customerId == 1)
        {
            return 0m;
        }

        var effects = await db.Table<LocalSaleCustomerEffect>()
            .Where(x => x.CustomerId == customerId)
            .ToListAsync();

        // Sum over every effect row of this customer, not only the current sale's.
        var ownEffect = effects.Sum(x => x.BalanceDelta);
        var nonOwnPending =
            (customerBalance?.PendingDelta ?? 0) - ownEffect;

        var effectiveBalance =
            (customerBalance?.ServerBalance ?? 0)
            + nonOwnPending;

        effectiveBalance += effects
            .Where(x => x.IsAcknowledged)
            .Sum(x => x.BalanceDelta);

        // Oldest first; only Pending Sale items count, so items in NeedsReview or still queued as
        // POS add nothing back.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Sale"
                && x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        // Unacknowledged effects keyed by sale LocalId, to look up the effect behind each queued
        // payload.
        var effectsBySale = effects
            .Where(x => !x.IsAcknowledged)
            .ToDictionary(
                x => x.SaleLocalId,
                StringComparer.Ordinal);

        foreach (var queueItem in queueItems)
        {
            // The current operation is skipped, so this sale's own effect stays out of the
            // estimate.
            if (currentQueue is not null
                && string.Equals(
                       queueItem.OperationId,
                       currentQueue.OperationId,
                       StringComparison.Ordinal))
            {
                continue;
            }

            // Items created after the current one are skipped, so only work queued ahead of this
            // sale counts.
            if (currentQueue is not null
                && queueItem.CreatedAtUtc > currentQueue.CreatedAtUtc)
            {
                continue;
            }

            try
            {
                var payload = JsonSerializer
                    .Deserialize<SalePendingPayload>(queueItem.PayloadJson);

                if (payload is null
                    || string.IsNullOrWhiteSpace(payload.LocalId))
                {
                    continue;
                }

                // The current sale's own effect is not added back, even if another queue item
                // names it.
                if (!string.IsNullOrWhiteSpace(currentSaleLocalId)
                    && string.Equals(
                           payload.LocalId,
                           currentSaleLocalId,
                           StringComparison.Ordinal))
                {
                    continue;
                }

                // Only effects on this customer count.
                if (effectsBySale.TryGetValue(
                    payload.LocalId,
                    out var effect)
                    && effect.CustomerId == customerId)
                {
                    effectiveBalance += effect.BalanceDelta;
                }
            }
            catch
            {
            }
        }

        return effectiveBalance;
    }

    /// <summary>
    /// Records how this sale changes the customer's balance, and moves the customer's PendingDelta
    /// by the difference from what the effect held before. The baseline total, paid amount and
    /// bonus are copied from the stored sale only when the effect row is first created and reused
    /// on later saves, so repeated edits are measured against the same starting state.
    /// </summary>
    private static void ApplySaleCustomerEffectForSave(
        SQLite.SQLiteConnection connection,
        LocalSale sale,
        LocalSale? existingSale,
        decimal currentPaymentApplied,
        decimal baseBonusCandidate,
        decimal newBonusCandidate)
    {
        var existingEffect = connection
            .Table<LocalSaleCustomerEffect>()
            .FirstOrDefault(x => x.SaleLocalId == sale.LocalId);

        // Same guard SaveAsync checks first; throwing here rolls the whole transaction back.
        if (existingEffect?.IsAcknowledged == true)
        {
            throw new InvalidOperationException(
                "Sale Customer balance is awaiting server refresh.");
        }

        var oldDelta =
            existingEffect?.BalanceDelta ?? 0m;

        // Server-backed means the server already holds a version of this sale to compare against.
        var serverPresentBefore =
            existingSale?.ServerId is > 0;

        var baseTotalCost =
            existingEffect?.BaseTotalCost
            ?? (serverPresentBefore
                ? existingSale!.TotalCost
                : 0m);

        var basePaidAmount =
            existingEffect?.BasePaidAmount
            ?? (serverPresentBefore
                ? existingSale!.PaidAmount
                : 0m);

        var baseBonus =
            existingEffect?.BaseBonus
            ?? (serverPresentBefore
                ? baseBonusCandidate
                : 0m);

        decimal newDelta;

        if (sale.CustomerId == 1)
        {
            newDelta = 0m;
        }
        else if (!serverPresentBefore)
        {
            // A new sale charges the full total and credits what is paid now: a total of 500 with
            // 200 paid gives -300.
            newDelta =
                currentPaymentApplied
                - sale.TotalCost;
        }
        else
        {
            // A synced sale moves the balance only by its changes: a total going from 500 to 450
            // gives +50, and 100 applied over a base paid of 80 adds +20, for +70. Paying less
            // than the base adds nothing.
            var totalCostDelta =
                baseTotalCost
                - sale.TotalCost;

            var balanceCreditDelta =
                Math.Max(
                    currentPaymentApplied
                    - basePaidAmount,
                    0m);

            newDelta =
                totalCostDelta
                + balanceCreditDelta;
        }

        // Bonus follows the same pattern: the full new bonus for a new sale, the change from the
        // baseline for a synced one, and zero for walk-in.
        var newBonusDelta =
            sale.CustomerId == 1
                ? 0
                : serverPresentBefore
                    ? newBonusCandidate - baseBonus
                    : newBonusCandidate;

        // Only the change since the last save is applied: a stored delta of -300 and a re-save
        // computing -250 move PendingDelta by +50.
        var pendingAdjustment =
            newDelta - oldDelta;

        if (pendingAdjustment != 0)
        {
            AddCustomerPendingDelta(
                connection,
                sale.CustomerId,
                pendingAdjustment);
        }

        // A first save creates the effect row keyed by the sale's LocalId.
        existingEffect ??= new LocalSaleCustomerEffect
        {
            SaleLocalId = sale.LocalId
        };

        existingEffect.CustomerId = sale.CustomerId;
        existingEffect.BalanceDelta = newDelta;
        existingEffect.BonusDelta = newBonusDelta;
        existingEffect.BaseTotalCost = baseTotalCost;
        existingEffect.BasePaidAmount = basePaidAmount;
        existingEffect.BaseBonus = baseBonus;
        existingEffect.IsServerBackedBaseline = serverPresentBefore;
        // Each save leaves the effect unacknowledged, which keeps it inside the pending balance
        // estimate.
        existingEffect.IsAcknowledged = false;
        existingEffect.UpdatedAtUtc = DateTime.UtcNow;

        connection.InsertOrReplace(existingEffect);
    }

    /// <summary>
    /// Adds a change to the customer's locally pending balance; walk-in customers and zero changes
    /// are ignored. A customer without a balance row gets one with server balance 0.
    /// </summary>
    private static void AddCustomerPendingDelta(
        SQLite.SQLiteConnection connection,
        int customerId,
        decimal delta)
    {
        if (customerId == 1 || delta == 0)
        {
            return;
        }

        // Find looks the row up by primary key, here the customer id.
        var balance =
            connection
                .Find<LocalCustomerBalance>(customerId);

        if (balance is null)
        {
            connection.Insert(
                new LocalCustomerBalance
                {
                    CustomerId = customerId,
                    ServerBalance = 0,
                    PendingDelta = delta,
                    LastSyncedAtUtc = DateTime.UtcNow
                });

            return;
        }

        balance.PendingDelta += delta;
        connection.Update(balance);
    }

    /// <summary>
    /// Keeps per-product stock effects for this sale in its store, and moves each store stock
    /// balance by the change in effect. Only a Completed sale takes stock. If the server copy was
    /// not Completed, or there is none, the effect is minus the new quantity. If it was Completed,
    /// the effect is the base quantity minus the new quantity, so stock comes back when quantities
    /// drop.
    /// </summary>
    private static void ApplySaleStockEffectsForSave(
        SQLite.SQLiteConnection connection,
        LocalSale sale,
        LocalSale? existingSale,
        List<LocalSaleDetail> existingDetails,
        List<SalePendingDetailPayload> newDetails)
    {
        var oldEffects = connection
            .Table<LocalSaleStockEffect>()
            .Where(x => x.SaleLocalId == sale.LocalId)
            .ToList();

        // Same guard SaveAsync checks first; throwing here rolls the whole transaction back.
        if (oldEffects.Any(x => x.IsAcknowledged))
        {
            throw new InvalidOperationException(
                "Sale Stock is awaiting server refresh.");
        }

        // Existing effects by product; the first row wins when a product repeats.
        var oldMap = oldEffects
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.First());

        var existingServerBacked =
            existingSale?.ServerId > 0;

        bool oldBaseWasCompleted;
        Dictionary<int, decimal> oldBase;

        // Once effects exist, their stored baseline is reused, so it reflects the state at the
        // first local edit, not lines saved locally since. The completed flag is read from the
        // first row; every row is written with the same value below.
        if (oldEffects.Count > 0)
        {
            oldBaseWasCompleted = oldEffects[0].BaseWasCompleted;

            // Zero baselines are left out, which GetValueOrDefault below treats the same as zero.
            oldBase = oldEffects
                .Where(x => x.BaseQuantity > 0)
                .GroupBy(x => x.ProductId)
                .ToDictionary(
                    g => g.Key,
                    g => g.First().BaseQuantity);
        }
        else
        {
            // On a first edit the baseline comes from the stored lines, but only for a synced
            // sale; a local-only sale has no server baseline.
            oldBaseWasCompleted =
                existingServerBacked
                && string.Equals(
                    existingSale!.Status,
                    "Completed",
                    StringComparison.OrdinalIgnoreCase);

            oldBase = existingServerBacked
                ? existingDetails
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Sum(x => x.Quantity))
                : new Dictionary<int, decimal>();
        }

        // Quantities of a repeated product are summed, e.g. two lines of 2 and 3 give 5.
        var newBase = newDetails
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(x => x.Quantity));

        // Products from the baseline, the new lines and the old effects are all visited, so
        // removed products give stock back and stale effects are cleared.
        var productIds = oldBase.Keys
            .Concat(newBase.Keys)
            .Concat(oldMap.Keys)
            .Distinct()
            .ToList();

        var newWasCompleted = string.Equals(
            sale.Status,
            "Completed",
            StringComparison.OrdinalIgnoreCase);

        foreach (var productId in productIds)
        {
            var oldDelta =
                oldMap.TryGetValue(productId, out var oldEffect)
                    ? oldEffect.Delta
                    : 0m;

            var baseQuantity =
                oldBase.GetValueOrDefault(productId);

            var hasNew = newBase.TryGetValue(
                productId,
                out var newQuantity);

            decimal newDelta;

            // A sale that is not Completed holds no stock, so any earlier effect is reversed.
            if (!newWasCompleted)
            {
                newDelta = 0m;
            }
            else if (!existingServerBacked)
            {
                newDelta = hasNew ? -newQuantity : 0m;
            }
            else if (!oldBaseWasCompleted)
            {
                newDelta = hasNew ? -newQuantity : 0m;
            }
            else
            {
                // Example: 5 on the server copy and 3 now gives +2 back to stock; removing the
                // product gives +5.
                newDelta =
                    baseQuantity
                    - (hasNew ? newQuantity : 0m);
            }

            // Only the change from the previous save reaches the balance: an old effect of -3 and
            // a new one of -5 give -2.
            var pendingAdjustment =
                newDelta - oldDelta;

            if (pendingAdjustment != 0)
            {
                AddSaleStockPendingDelta(
                    connection,
                    productId,
                    sale.StoreId,
                    pendingAdjustment);
            }

            // Nothing taken, nothing in the baseline and no new line: the effect row is removed
            // instead of stored with zeros.
            if (!hasNew
                && baseQuantity <= 0
                && newDelta == 0)
            {
                if (oldEffect is not null)
                {
                    connection.Delete(oldEffect);
                }

                continue;
            }

            // The effect key combines sale, product and store through BuildKey.
            var effect = oldEffect ?? new LocalSaleStockEffect
            {
                EffectKey =
                    LocalSaleStockEffect.BuildKey(
                        sale.LocalId,
                        productId,
                        sale.StoreId),
                SaleLocalId = sale.LocalId,
                ProductId = productId,
                StoreId = sale.StoreId
            };

            effect.Delta = newDelta;
            effect.BaseQuantity = baseQuantity;
            effect.BaseWasCompleted =
                oldBaseWasCompleted;
            effect.IsServerBackedBaseline =
                existingServerBacked;
            effect.IsAcknowledged = false;
            effect.UpdatedAtUtc =
                DateTime.UtcNow;

            connection.InsertOrReplace(effect);
        }
    }

    /// <summary>
    /// Applies a stock change to the product's balance at a Store location. The result may not go
    /// below zero: a missing row with a negative change, or server quantity plus pending plus
    /// change below zero, throws and rolls the save back. Example: server 10, pending -4 and change
    /// -7 give -1 and fail.
    /// </summary>
    private static void AddSaleStockPendingDelta(
        SQLite.SQLiteConnection connection,
        int productId,
        int storeId,
        decimal delta)
    {
        if (delta == 0)
        {
            return;
        }

        var key =
            LocalStockBalance.BuildKey(
                productId,
                "Store",
                storeId);

        var balance =
            connection
                .Find<LocalStockBalance>(key);

        // Without a row, a positive change creates one at server quantity 0.
        if (balance is null)
        {
            if (delta < 0)
            {
                throw new InvalidOperationException(
                    $"Insufficient local Stock for Product #{productId}.");
            }

            connection.Insert(
                new LocalStockBalance
                {
                    BalanceKey = key,
                    ProductId = productId,
                    LocationType = "Store",
                    LocationId = storeId,
                    ServerQuantity = 0,
                    PendingDelta = delta,
                    LastSyncedAtUtc =
                        DateTime.UtcNow
                });

            return;
        }

        if (balance.ServerQuantity
            + balance.PendingDelta
            + delta < 0)
        {
            throw new InvalidOperationException(
                $"Insufficient local Stock for Product #{productId}.");
        }

        balance.PendingDelta += delta;
        connection.Update(balance);
    }

    /// <summary>
    /// Turns the payment fields of a new sale into validated splits. PaymentType lists method names
    /// separated by commas, matched case-insensitively against enabled methods. Each method needs
    /// an amount in PaymentSplits, and the sum of the splits is the entered amount.
    /// </summary>
    private static async Task<CreateSalePaymentBuildResult> BuildCreatePaymentAsync(
        SQLiteAsyncConnection db,
        SaleEditModel model)
    {
        var enabledMethods = await db.Table<LocalPaymentMethod>().Where(x => x.IsEnabled).ToListAsync();
        // Clamped so a negative entry cannot become the default Cash amount.
        var enteredAmount = Math.Max(model.EnteredPaidAmount, 0);

        // E.g. "Cash, bank,cash" becomes Cash and bank; blank entries are dropped and names are
        // trimmed.
        var selectedNames = (model.PaymentType ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        // With nothing selected, the enabled Cash method is used if there is one; otherwise the
        // save fails below.
        if (selectedNames.Count == 0)
        {
            var cash = enabledMethods.FirstOrDefault(x => string.Equals(x.PaymentMethodName, "Cash", StringComparison.OrdinalIgnoreCase));
            if (cash is not null)
            {
                selectedNames.Add(cash.PaymentMethodName);
            }
        }

        if (selectedNames.Count == 0)
        {
            return CreateSalePaymentBuildResult.Fail("Please select at least one active payment method.");
        }

        var normalized = new List<SalePendingPaymentSplitPayload>();

        foreach (var selectedName in selectedNames)
        {
            var method = enabledMethods.FirstOrDefault(x => string.Equals(x.PaymentMethodName, selectedName, StringComparison.OrdinalIgnoreCase));
            if (method is null)
            {
                return CreateSalePaymentBuildResult.Fail($"'{selectedName}' is not an active payment method.");
            }

            // The split is matched by method name, not by id.
            var submitted = model.PaymentSplits.FirstOrDefault(x => string.Equals(x.PaymentMethodName, selectedName, StringComparison.OrdinalIgnoreCase));

            // A sale paid with Cash alone may omit its split; the entered amount then becomes the
            // Cash amount.
            if (submitted is null
                && selectedNames.Count == 1
                && string.Equals(method.PaymentMethodName, "Cash", StringComparison.OrdinalIgnoreCase))
            {
                submitted = new SalePaymentSplitModel
                {
                    PaymentMethodId = method.ServerId,
                    PaymentMethodName = method.PaymentMethodName,
                    Amount = enteredAmount
                };
            }

            if (submitted is null)
            {
                return CreateSalePaymentBuildResult.Fail($"Enter the amount for {method.PaymentMethodName}.");
            }

            if (submitted.Amount < 0)
            {
                return CreateSalePaymentBuildResult.Fail($"{method.PaymentMethodName} amount cannot be negative.");
            }

            // With several methods, each chosen one must carry money; a single method may be zero,
            // which records an unpaid create.
            if (selectedNames.Count > 1 && submitted.Amount <= 0)
            {
                return CreateSalePaymentBuildResult.Fail($"{method.PaymentMethodName} amount must be greater than zero when selected.");
            }

            var bankAccountId = submitted.BankAccountId;
            var bankReference = CleanOptional(submitted.BankReferenceNo);

            // Bank-type methods need an account present in the local bank account cache; other
            // methods have their bank fields cleared so stale values are not queued.
            if (RequiresBankAccount(method.PaymentMethodName))
            {
                if (bankAccountId is null or <= 0)
                {
                    return CreateSalePaymentBuildResult.Fail($"Please select a bank account for {method.PaymentMethodName}.");
                }

                var bankExists = await db.Table<LocalBankAccount>().Where(x => x.ServerId == bankAccountId.Value).CountAsync();

                if (bankExists <= 0)
                {
                    return CreateSalePaymentBuildResult.Fail($"The selected bank account for {method.PaymentMethodName} is invalid.");
                }
            }
            else
            {
                bankAccountId = null;
                bankReference = null;
            }

            normalized.Add(new SalePendingPaymentSplitPayload
            {
                PaymentMethodId = method.ServerId,
                PaymentMethodName = method.PaymentMethodName,
                Amount = submitted.Amount,
                BankAccountId = bankAccountId,
                BankReferenceNo = bankReference,
                Note = CleanOptional(submitted.Note)
            });
        }

        // Names come from the stored methods, so the stored spelling replaces what was typed; e.g.
        // splits of 200 and 300 give 500 and "Cash, Bank".
        var entered = normalized.Sum(x => x.Amount);
        var paymentType = string.Join(
            ", ",
            normalized.Select(x => x.PaymentMethodName));

        return CreateSalePaymentBuildResult.Ok(entered, paymentType, normalized);
    }

    /// <summary>
    /// Result of BuildCreatePaymentAsync; a failure carries only its message, with zero amount,
    /// empty payment type and no splits.
    /// </summary>
    private sealed class CreateSalePaymentBuildResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public decimal EnteredPaidAmount { get; init; }
        public string PaymentType { get; init; } = string.Empty;
        public List<SalePendingPaymentSplitPayload> Splits { get; init; } = new();

        public static CreateSalePaymentBuildResult Ok(
            decimal enteredPaidAmount,
            string paymentType,
            List<SalePendingPaymentSplitPayload> splits)
        {
            return new CreateSalePaymentBuildResult
            {
                Success = true,
                EnteredPaidAmount = enteredPaidAmount,
                PaymentType = paymentType,
                Splits = splits
            };
        }

        public static CreateSalePaymentBuildResult Fail(string message)
        {
            return new CreateSalePaymentBuildResult
            {
                Success = false,
                Message = message
            };
        }
    }

    /// <summary>
    /// Name-based test: any name containing BANK in any case, or exactly TRANSFER after trimming;
    /// "Bank Deposit" and "transfer" qualify, "Wire Transfer" does not.
    /// </summary>
    private static bool RequiresBankAccount(string paymentMethodName)
    {
        var normalized = (paymentMethodName ?? string.Empty).Trim().ToUpperInvariant();
        return normalized.Contains("BANK", StringComparison.Ordinal)
            || normalized == "TRANSFER";
    }

    /// <summary>
    /// Pulls the first top-level LocalId string from a queue payload, with the name matched in any
    /// case. Returns null for blank or malformed JSON, for a root that is not an object
    /// (EnumerateObject throws and the catch swallows it), or when LocalId is not a string.
    /// </summary>
    private static string? TryReadQueueLocalId(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            using var document =
                JsonDocument.Parse(payloadJson);

            foreach (var prop in
                     document.RootElement.EnumerateObject())
            {
                if (string.Equals(prop.Name,
                    "LocalId",
                    StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind
                       == JsonValueKind.String)
                {
                    return prop.Value.GetString();
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Turns blank input into null and trims everything else, so optional text is stored trimmed or
    /// not at all.
    /// </summary>
    private static string? CleanOptional(
        string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Supplies the admin flag passed to ResolveSalePrice.
    /// </summary>
    private bool IsAdmin()
    {
        return _authSession.IsInRole("Admin");
    }

    /// <summary>
    /// Supplies the sale-price permission flag passed to ResolveSalePrice.
    /// </summary>
    private bool CanEditSalePrice()
    {
        return _authSession.HasPermission("CanEditSalePrice");
    }
}
