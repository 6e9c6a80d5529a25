/*
 * Keeps purchase orders in the local SQLite store usable offline: it lists, reads, searches, saves
 * and deletes them, and every write also queues a Purchase sync item that holds a JSON payload.
 * Saves and synced deletes run in one transaction. That transaction writes or flags the order,
 * rewrites per-purchase stock and supplier effect rows, and adds only the change between the old
 * and new effect to the pending deltas of LocalStockBalance and LocalSupplierBalance. Acknowledged
 * effect rows block edits and deletes until they are cleared elsewhere. Queue items are matched to
 * a purchase by deserializing their payload and comparing LocalId. An item already attempted
 * blocks deletes, and blocks saves unless it needs review.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;
namespace Mirelin.Maui.Services.Purchase;
/// <summary>
/// Uses the database wrapper for the shared async connection and the auth session only to stamp the
/// adding user on saves.
/// </summary>
public sealed class PurchaseLocalService
{
    /// <summary>
    /// Every public method asks this for the connection before doing anything else; the private
    /// helpers receive the connection as an argument instead.
    /// </summary>
    private readonly LocalDatabase _localDatabase;
    /// <summary>
    /// Read only in SaveAsync, for AddedById and the display name stored on the order.
    /// </summary>
    private readonly AuthSession _authSession;
    public PurchaseLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }
    /// <summary>
    /// Returns one page of orders not deleted locally, with supplier and warehouse names resolved
    /// in memory. TotalCount ignores the search while FilteredCount applies it, and the requested
    /// page is clamped into 1..TotalPages before the offset is computed.
    /// </summary>
    public async Task<PurchasePagedResult> GetPagedListAsync(
        int page,
        int pageSize = 10,
        string? search = null)
    {
        // Page numbers below 1, including 0 and negatives, become 1.
        page = Math.Max(
            page,
            1);
        // Only the four offered sizes are kept. Any other value, such as 20 or 0, falls back to
        // 10, so the page arithmetic below never divides by zero.
        pageSize = pageSize switch
        {
            10 => 10,
            25 => 25,
            50 => 50,
            100 => 100,
            _ => 10
        };
        var db = await _localDatabase.GetConnectionAsync();
        // Counts every order not deleted locally, with no search applied; the result is returned
        // as TotalCount.
        var totalCount = await db.ExecuteScalarAsync<int>(
            """
            SELECT COUNT(1)
            FROM PurchaseOrders
            WHERE IsDeletedLocally = 0
            """);
        // One WHERE clause is spliced into both the count and the page query, so both filter the
        // same rows; user text only ever reaches SQL through placeholders.
        var whereSql = "WHERE po.IsDeletedLocally = 0";
        var searchArgs = new List<object>();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text is trimmed, lowered and wrapped as a contains pattern, so " Acme "
            // becomes "%acme%".
            var value = search.Trim().ToLowerInvariant();
            var pattern = $"%{value}%";
            // Text columns are compared through LOWER and IFNULL, so a supplier with a null phone
            // matches as an empty string instead of dropping out of the OR. The server id is cast
            // to text, so typing 12 also matches ids 112 or 1203.
            whereSql +=
                """
                
                AND
                (
                    LOWER(
                        IFNULL(
                            s.Name,
                            ''
                        )
                    ) LIKE ?
                    OR
                    LOWER(
                        IFNULL(
                            s.PhoneNumber,
                            ''
                        )
                    ) LIKE ?
                    OR
                    LOWER(
                        IFNULL(
                            w.Name,
                            ''
                        )
                    ) LIKE ?
                    OR
                    IFNULL(
                        CAST(
                            po.ServerId AS TEXT
                        ),
                        ''
                    ) LIKE ?
                )
                """;
            // There are four placeholders, so the same pattern is added four times, in the order
            // name, phone, warehouse name and server id.
            searchArgs.Add(pattern);
            searchArgs.Add(pattern);
            searchArgs.Add(pattern);
            searchArgs.Add(pattern);
        }
        // Counts with the same LEFT JOINs as the page query, because the search terms refer to
        // supplier and warehouse columns; unmatched joins still keep the order row.
        var countSql =
            $"""
            SELECT COUNT(1)

            FROM PurchaseOrders po

            LEFT JOIN Suppliers s
                ON s.ServerId = po.SupplierId

            LEFT JOIN Warehouses w
                ON w.ServerId = po.WarehouseId

            {whereSql}
            """;
        var filteredCount = await db.ExecuteScalarAsync<int>(
            countSql,
            searchArgs.ToArray());
        // Zero matches still report one page. For example, 23 matches at size 10 give ceil(2.3) =
        // 3 pages.
        var totalPages =
            filteredCount == 0
                ? 1
                : (int)Math.Ceiling((double)filteredCount / pageSize);
        // A page past the end is pulled back to the last one. With 3 pages, a request for page 5
        // returns page 3 at offset (3 - 1) * 10 = 20.
        if (page > totalPages)
        {
            page = totalPages;
        }
        var offset = (page - 1) * pageSize;
        // Orders without a ServerId sort as 2147483647 under DESC, so unsynced local orders come
        // first. Synced orders follow by descending ServerId, and AddedDateTime breaks ties.
        var pageSql =
            $"""
            SELECT po.*

            FROM PurchaseOrders po

            LEFT JOIN Suppliers s
                ON s.ServerId = po.SupplierId

            LEFT JOIN Warehouses w
                ON w.ServerId = po.WarehouseId

            {whereSql}

            ORDER BY
                COALESCE(
                    po.ServerId,
                    2147483647
                ) DESC,
                po.AddedDateTime DESC

            LIMIT ?
            OFFSET ?
            """;
        // The search arguments come first, followed by LIMIT and OFFSET, which matches the
        // placeholder order in pageSql.
        var pageArgs = new List<object>(searchArgs);
        pageArgs.Add(pageSize);
        pageArgs.Add(offset);
        var purchases = await db.QueryAsync<LocalPurchaseOrder>(
            pageSql,
            pageArgs.ToArray());
        // All suppliers and warehouses are loaded once and keyed by ServerId, so each page row
        // resolves its names without another query.
        var suppliers = await db.Table<LocalSupplier>().ToListAsync();
        var warehouses = await db.Table<LocalWarehouse>().ToListAsync();
        var supplierMap = suppliers.ToDictionary(
            x => x.ServerId);
        var warehouseMap = warehouses.ToDictionary(
            x => x.ServerId);
        var items = purchases
            .Select(x =>
            {
                // When a supplier or warehouse is not found, the lookup leaves it null and the
                // item shows a label such as "Supplier #7" built from the stored id. A blank
                // AddedByName shows as "N/A".
                supplierMap.TryGetValue(
                    x.SupplierId,
                    out var supplier);
                warehouseMap.TryGetValue(
                    x.WarehouseId,
                    out var warehouse);
                return new PurchaseListItem
                {
                    LocalId = x.LocalId,
                    ServerId = x.ServerId,
                    OrderDate = x.OrderDate,
                    AddedByName =
                        string.IsNullOrWhiteSpace(
                            x.AddedByName)
                        ? "N/A"
                        : x.AddedByName,
                    SupplierName =
                        supplier?.Name
                        ?? $"Supplier #{x.SupplierId}",
                    SupplierPhone =
                        supplier?.PhoneNumber
                        ?? string.Empty,
                    WarehouseName =
                        warehouse?.Name
                        ?? $"Warehouse #{x.WarehouseId}",
                    Status = x.Status,
                    TotalCost = x.TotalCost,
                    PaidAmount = x.PaidAmount,
                    PaymentStatus = x.PaymentStatus
                };
            })
            .ToList();
        // Page and PageSize carry the clamped values, which can differ from the arguments the
        // caller passed.
        return new PurchasePagedResult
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
    /// Deletes a purchase in one of two ways. An order with no ServerId is erased outright together
    /// with its details, queue item and effect rows, and the result is reported as localOnly. A
    /// synced order is flagged IsDeletedLocally, its stock and supplier effects are rewritten
    /// against the baseline, and a Delete operation is queued; that result is reported as not local
    /// only.
    /// </summary>
    public async Task<PurchaseDeleteResult> DeleteAsync(
    string localId)
    {
        // Blank ids fail before the database is touched.
        if (string.IsNullOrWhiteSpace(localId))
        {
            return PurchaseDeleteResult.Fail(
                "Invalid Purchase.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        // Orders already flagged as deleted count as not found, so a second delete fails instead
        // of queueing another Delete.
        var purchase = await db.Table<LocalPurchaseOrder>()
            .Where(x => x.LocalId == localId
                     && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        if (purchase == null)
        {
            return PurchaseDeleteResult.Fail(
                "Purchase Order not found.");
        }

        // All Purchase queue items are loaded and filtered in memory, because the purchase id
        // exists only inside PayloadJson.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Purchase")
            .ToListAsync();

        SyncQueueItem? existingQueue = null;

        foreach (var queueItem in queueItems)
        {
            // Only Pending and NeedsReview items are candidates. A payload that fails to
            // deserialize is skipped by the empty catch, so one unreadable row does not stop the
            // scan. The first match wins.
            if (queueItem.Status == "Pending"
                || queueItem.Status == "NeedsReview")
            {
                try
                {
                    var queuedPayload =
                        JsonSerializer.Deserialize
                        <PurchasePendingPayload>(
                            queueItem.PayloadJson);

                    if (queuedPayload != null
                        && string.Equals(
                            queuedPayload.LocalId,
                            purchase.LocalId,
                            StringComparison.Ordinal))
                    {
                        existingQueue = queueItem;
                        break;
                    }
                }
                catch
                {
                }
            }
        }

        // A queued change in NeedsReview blocks deletion outright.
        if (existingQueue?.Status == "NeedsReview")
        {
            return PurchaseDeleteResult.Fail(
                "This Purchase has a sync conflict. Resolve synchronization before deleting it.");
        }

        // An item that has already been attempted at least once is not turned into a Delete here;
        // the caller has to synchronize first.
        if (existingQueue != null
            && existingQueue.AttemptCount > 0)
        {
            return PurchaseDeleteResult.Fail(
                "This Purchase has a previously attempted sync. Synchronize it first, then delete it.");
        }

        // With no ServerId the server holds no copy, so nothing is queued.
        if (purchase.ServerId == null)
        {
            // Everything is removed in one transaction. The queued Create or Update is dropped,
            // stock and supplier effects are reversed by subtracting their deltas from the pending
            // balances, and the detail lines are deleted before the order row.
            await db.RunInTransactionAsync(connection =>
            {
                if (existingQueue != null)
                {
                    connection.Delete(existingQueue);
                }

                RemovePurchaseStockEffects(
                    connection,
                    purchase.LocalId);

                RemovePurchaseSupplierEffect(
                    connection,
                    purchase.LocalId);

                connection.Execute(
                    """
                    DELETE FROM PurchaseOrderDetails
                    WHERE PurchaseLocalId = ?
                    """,
                    purchase.LocalId);

                connection.Delete(purchase);
            });

            return PurchaseDeleteResult.Ok(
                localOnly: true);
        }

        // Details are read before the transaction, so the stock helper can derive a baseline from
        // them when no effect rows exist yet.
        var details = await db.Table<LocalPurchaseOrderDetail>()
            .Where(x => x.PurchaseLocalId == purchase.LocalId)
            .ToListAsync();

        var deleteDetails = details.ToList();

        // Acknowledged effect rows are refused here with a user message. The stock and supplier
        // helpers repeat the same check and throw, which would abort the transaction.
        var hasAcknowledgedStockEffect = await db
            .Table<LocalPurchaseStockEffect>()
            .Where(x => x.PurchaseLocalId == purchase.LocalId
                     && x.IsAcknowledged)
            .CountAsync();

        if (hasAcknowledgedStockEffect > 0)
        {
            return PurchaseDeleteResult.Fail(
                "This Purchase was synchronized but Stock refresh is still pending. Please synchronize again before deleting it.");
        }

        var hasAcknowledgedSupplierEffect = await db
            .Table<LocalPurchaseSupplierEffect>()
            .Where(x => x.PurchaseLocalId == purchase.LocalId
                     && x.IsAcknowledged)
            .CountAsync();

        if (hasAcknowledgedSupplierEffect > 0)
        {
            return PurchaseDeleteResult.Fail(
                "This Purchase was synchronized but Supplier balance refresh is still pending. Please synchronize again before deleting it.");
        }

        // The Delete payload carries identity and header fields, plus BaseServerVersion taken from
        // LastChangedTicks. Totals, payment fields and detail lines are not set here.
        var payload = new PurchasePendingPayload
        {
            LocalId = purchase.LocalId,
            ServerId = purchase.ServerId,
            BaseServerVersion = purchase.LastChangedTicks,
            OrderDate = purchase.OrderDate,
            SupplierId = purchase.SupplierId,
            WarehouseId = purchase.WarehouseId,
            CurrencyId = purchase.CurrencyId,
            Status = purchase.Status
        };

        var payloadJson = JsonSerializer.Serialize(payload);

        // The row is kept but flagged, so it drops out of every lookup in this class that filters
        // on IsDeletedLocally.
        purchase.IsDeletedLocally = true;

        // The flag, the stock and supplier effects and the queue change commit together.
        // sqlite-net rolls the whole transaction back when the action throws, for example when an
        // effect helper finds an acknowledged row.
        await db.RunInTransactionAsync(connection =>
        {
            connection.Update(purchase);
            ApplyPurchaseStockEffectsForDelete(
                connection,
                purchase,
                deleteDetails);

            ApplyPurchaseSupplierEffectForDelete(
                connection,
                purchase);

            // A matched item is reused. It becomes a Delete with a fresh OperationId and reset
            // attempt state, and it keeps its CreatedAtUtc. The return skips inserting a second
            // item.
            if (existingQueue != null)
            {
                existingQueue.OperationId =
                    Guid.NewGuid()
                        .ToString("N");

                existingQueue.OperationType = "Delete";
                existingQueue.PayloadJson = payloadJson;
                existingQueue.Status = "Pending";
                existingQueue.AttemptCount = 0;
                existingQueue.LastAttemptAtUtc = null;
                existingQueue.LastError = null;

                connection.Update(existingQueue);
                return;
            }

            // Otherwise a new Pending item is added with CreatedAtUtc set to now, which orders it
            // after earlier items in GetSupplierBalanceBeforeOperationAsync.
            connection.Insert(
                new SyncQueueItem
                {
                    OperationId =
                        Guid.NewGuid()
                            .ToString("N"),

                    Module = "Purchase",
                    OperationType = "Delete",
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    LastAttemptAtUtc = null,
                    LastError = null,
                    CreatedAtUtc = DateTime.UtcNow
                });
        });

        return PurchaseDeleteResult.Ok(
            localOnly: false);
    }

    /// <summary>
    /// Rewrites a synced purchase's supplier effect for a delete. The new Delta equals the baseline
    /// total cost, and only its difference from the old Delta goes into the supplier's
    /// PendingDelta. For example, an old Delta of -10 and a base total of 100 give newDelta 100 and
    /// add 110. Without an effect row, the baseline is the order's stored total and paid amounts.
    /// </summary>
    private static void ApplyPurchaseSupplierEffectForDelete(
        SQLite.SQLiteConnection connection,
        LocalPurchaseOrder purchase)
    {
        var currentEffect = connection
            .Table<LocalPurchaseSupplierEffect>()
            .FirstOrDefault(x => x.PurchaseLocalId == purchase.LocalId);

        // The same acknowledged guard as in DeleteAsync; throwing here aborts the surrounding
        // transaction.
        if (currentEffect?.IsAcknowledged == true)
        {
            throw new InvalidOperationException(
                "Purchase Supplier balance is awaiting server refresh.");
        }

        var oldDelta = currentEffect?.Delta ?? 0m;

        var baseTotalCost =
            currentEffect?.BaseTotalCost
            ?? purchase.TotalCost;

        var basePaidAmount =
            currentEffect?.BasePaidAmount
            ?? purchase.PaidAmount;

        var newDelta = baseTotalCost;

        var supplierDelta = newDelta - oldDelta;

        if (supplierDelta != 0m)
        {
            AddSupplierPendingDelta(
                connection,
                purchase.SupplierId,
                supplierDelta);
        }

        // A new row is created when none exists, and InsertOrReplace writes it either way.
        // PreviousDelta keeps the Delta from before the delete. IsServerBackedBaseline is set
        // because only synced orders reach this helper.
        currentEffect ??= new LocalPurchaseSupplierEffect
        {
            PurchaseLocalId = purchase.LocalId
        };

        currentEffect.SupplierId = purchase.SupplierId;
        currentEffect.Delta = newDelta;

        currentEffect.BaseTotalCost = baseTotalCost;
        currentEffect.BasePaidAmount = basePaidAmount;
        currentEffect.IsServerBackedBaseline = true;

        currentEffect.PreviousDelta = oldDelta;
        currentEffect.IsAcknowledged = false;
        currentEffect.UpdatedAtUtc = DateTime.UtcNow;

        connection.InsertOrReplace(currentEffect);
    }

    /// <summary>
    /// Undoes a purchase's supplier effect by subtracting its Delta from the supplier's pending
    /// balance, then deletes the row; it does nothing when no row exists. Only the delete path for
    /// never-synced orders calls it.
    /// </summary>
    private static void RemovePurchaseSupplierEffect(
        SQLite.SQLiteConnection connection,
        string purchaseLocalId)
    {
        var effect = connection
            .Table<LocalPurchaseSupplierEffect>()
            .FirstOrDefault(x =>
                x.PurchaseLocalId == purchaseLocalId);

        if (effect == null)
        {
            return;
        }

        AddSupplierPendingDelta(
            connection,
            effect.SupplierId,
            -effect.Delta);

        connection.Delete(effect);
    }

    /// <summary>
    /// Builds the read-only view of one order: header fields plus detail lines resolved against
    /// products and units. It returns null for a blank id, an unknown id or an order flagged as
    /// deleted.
    /// </summary>
    public async Task<PurchaseDetailItem?> GetDetailAsync(
    string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return null;
        }

        var db =
            await _localDatabase
                .GetConnectionAsync();

        var purchase =
            await db.Table<LocalPurchaseOrder>()
                .Where(x =>
                    x.LocalId == localId
                    && x.IsDeletedLocally == false)
                .FirstOrDefaultAsync();

        if (purchase == null)
        {
            return null;
        }

        // Supplier and warehouse are matched on ServerId because the order stores server ids.
        var supplier =
            await db.Table<LocalSupplier>()
                .Where(x =>
                    x.ServerId == purchase.SupplierId)
                .FirstOrDefaultAsync();

        var warehouse =
            await db.Table<LocalWarehouse>()
                .Where(x =>
                    x.ServerId == purchase.WarehouseId)
                .FirstOrDefaultAsync();

        var details =
            await db.Table<LocalPurchaseOrderDetail>()
                .Where(x =>
                    x.PurchaseLocalId == purchase.LocalId)
                .ToListAsync();

        // Only products not deleted locally are loaded. A line whose product was deleted therefore
        // shows as "Product #id" with no code or unit.
        var products =
            await db.Table<LocalProduct>()
                .Where(x =>
                    x.IsDeletedLocally == false)
                .ToListAsync();

        var units =
            await db.Table<LocalUnit>()
                .ToListAsync();

        // Products without a ServerId cannot match a line's ProductId and are dropped. Several
        // products sharing one ServerId collapse to the first, so ToDictionary does not throw on
        // them.
        var productMap =
            products
                .Where(x =>
                    x.ServerId != null)
                .GroupBy(x =>
                    x.ServerId!.Value)
                .ToDictionary(
                    g => g.Key,
                    g => g.First());

        // Unit names are keyed by unit ServerId and looked up by a product's UnitId; an unknown
        // unit gives an empty name.
        var unitMap =
            units.ToDictionary(
                x => x.ServerId,
                x => x.UnitName);

        // Lines sort by ServerId, with unsynced lines (null ServerId) last.
        var lines =
            details
                .OrderBy(x =>
                    x.ServerId ?? int.MaxValue)
                .Select(x =>
                {
                    productMap.TryGetValue(
                        x.ProductId,
                        out var product);

                    var unitName =
                        product == null
                            ? string.Empty
                            : unitMap.GetValueOrDefault(
                                product.UnitId,
                                string.Empty);

                    return new PurchaseDetailLineItem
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
                        NetUnitCost = x.NetUnitCost,
                        Quantity = x.Quantity,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        Subtotal = x.Subtotal
                    };
                })
                .ToList();

        return new PurchaseDetailItem
        {
            LocalId = purchase.LocalId,
            ServerId = purchase.ServerId,
            OrderDate = purchase.OrderDate,

            SupplierName =
                supplier?.Name
                ?? $"Supplier #{purchase.SupplierId}",

            SupplierPhone =
                supplier?.PhoneNumber
                ?? string.Empty,

            WarehouseName =
                warehouse?.Name
                ?? $"Warehouse #{purchase.WarehouseId}",

            Status = purchase.Status,
            PaymentStatus = purchase.PaymentStatus,
            PaymentType = purchase.PaymentType,
            OrderTax = purchase.OrderTax,
            Discount = purchase.Discount,
            ShippingCost = purchase.ShippingCost,
            TotalCost = purchase.TotalCost,
            PaidAmount = purchase.PaidAmount,
            Balance = purchase.Balance,
            Note = purchase.Note,

            AddedByName =
                string.IsNullOrWhiteSpace(
                    purchase.AddedByName)
                    ? "N/A"
                    : purchase.AddedByName,

            AddedDateTime =
                purchase.AddedDateTime,

            Details = lines
        };
    }

    /// <summary>
    /// Returns at most take suppliers not deleted locally, sorted by name, with the selected
    /// supplier pinned first. take is clamped to 1..100, so 0 becomes 1 and 500 becomes 100.
    /// </summary>
    public async Task<List<LocalSupplier>>
        SearchSuppliersAsync(
            string? search = null,
            int take = 50,
            int? selectedId = null)
    {
        var db =
            await _localDatabase
                .GetConnectionAsync();

        search = search?.Trim();

        take = Math.Clamp(
            take,
            1,
            100);

        // The pattern is built before the blank check but used only in the search branch. It is
        // not lowered, because COLLATE NOCASE already compares ASCII letters without case.
        var pattern = $"%{search}%";

        // With no search text, the first names are listed. A null selectedId is bound as 0 for the
        // CASE placeholder.
        if (string.IsNullOrWhiteSpace(search))
        {
            return await db.QueryAsync<LocalSupplier>(
                """
            SELECT *
            FROM Suppliers
            WHERE IsDeletedLocally = 0
            ORDER BY
                CASE
                    WHEN ServerId = ?
                    THEN 0
                    ELSE 1
                END,
                Name
            LIMIT ?
            """,
                selectedId ?? 0,
                take);
        }

        // The OR ServerId = ? term keeps the selected supplier in the results even when its name
        // and phone do not match the text. The same id is bound twice, once for the filter and
        // once for the sort.
        return await db.QueryAsync<LocalSupplier>(
            """
        SELECT *
        FROM Suppliers

        WHERE IsDeletedLocally = 0
          AND
          (
              (
                  Name LIKE ? COLLATE NOCASE
                  OR
                  PhoneNumber LIKE ? COLLATE NOCASE
              )

              OR
              ServerId = ?
          )

        ORDER BY
            CASE
                WHEN ServerId = ?
                THEN 0
                ELSE 1
            END,
            Name

        LIMIT ?
        """,
            pattern,
            pattern,
            selectedId ?? 0,
            selectedId ?? 0,
            take);
    }

    /// <summary>
    /// Loads everything an add or edit form needs: suppliers not deleted locally, all warehouses,
    /// enabled payment methods and bank accounts, each sorted by name. A blank localId gives a new
    /// model filled with defaults. Otherwise the stored order and its lines are mapped into an edit
    /// model, and an unknown or flagged id returns null.
    /// </summary>
    public async Task<PurchaseFormData> GetFormDataAsync(
    string? localId = null)
    {
        var db =
            await _localDatabase
                .GetConnectionAsync();

        var suppliers =
            await db.Table<LocalSupplier>()
                .Where(x => !x.IsDeletedLocally)
                .OrderBy(x => x.Name)
                .ToListAsync();

        var warehouses =
            await db.Table<LocalWarehouse>()
                .OrderBy(x => x.Name)
                .ToListAsync();

        var paymentMethods =
            await db
                .Table<LocalPaymentMethod>()
                .Where(x => x.IsEnabled)
                .OrderBy(x => x.PaymentMethodName)
                .ToListAsync();
        var bankAccounts = await db
            .Table<LocalBankAccount>()
            .OrderBy(x => x.Name)
            .ToListAsync();

        // Settings come from the row with Id 1. If that row is missing, CurrencyId becomes 0,
        // which SaveAsync rejects with "Default Currency is not configured".
        var defaultSetting =
            await db.Table<LocalDefaultSetting>()
            .Where(x => x.Id == 1)
            .FirstOrDefaultAsync();

        if (string.IsNullOrWhiteSpace(localId))
        {
            // New orders start as Received and Paid, by Cash, dated today, with all amounts zero.
            // SupplierId and WarehouseId are not set here, and SaveAsync rejects a value of 0 for
            // either.
            return new PurchaseFormData
            {
                Model = new PurchaseEditModel
                {
                    OrderDate = DateTime.Today,
                    CurrencyId = defaultSetting?.CurrencyId ?? 0,
                    Status = "Received",
                    PaymentStatus = "Paid",
                    PaymentType = "Cash",
                    SelectedPaymentTypes = ["Cash"],
                    PaymentSplits = [],

                    EnteredPaidAmount = 0m,

                    OrderTax = 0m,
                    Discount = 0m,
                    ShippingCost = 0m,
                    TotalCost = 0m,
                    PaidAmount = 0m,
                    Balance = 0m
                },

                Suppliers = suppliers,
                Warehouses = warehouses,
                PaymentMethods = paymentMethods,
                BankAccounts = bankAccounts
            };
        }

        var purchase =
            await db.Table<LocalPurchaseOrder>()
                .Where(x =>
                    x.LocalId == localId
                    && x.IsDeletedLocally == false)
                .FirstOrDefaultAsync();

        if (purchase == null)
        {
            return null;
        }

        var details =
            await db.Table<LocalPurchaseOrderDetail>()
                .Where(x =>
                    x.PurchaseLocalId == purchase.LocalId)
                .ToListAsync();

        var products =
            await db.Table<LocalProduct>()
                .Where(x =>
                    x.IsDeletedLocally == false)
                .ToListAsync();

        var units =
            await db.Table<LocalUnit>()
                .ToListAsync();

        // Built as in GetDetailAsync. The edit lines also carry LocalId and ServerId, which
        // SaveAsync keeps when it rewrites the lines.
        var productMap =
            products
                .Where(x =>
                    x.ServerId != null)
                .GroupBy(x =>
                    x.ServerId!.Value)
                .ToDictionary(
                    g => g.Key,
                    g => g.First());

        var unitMap =
            units.ToDictionary(
                x => x.ServerId,
                x => x.UnitName);

        var lines =
            details
                .OrderBy(x =>
                    x.ServerId ?? int.MaxValue)
                .Select(x =>
                {
                    productMap.TryGetValue(
                        x.ProductId,
                        out var product);

                    var unitName =
                        product == null
                            ? string.Empty
                            : unitMap.GetValueOrDefault(
                                product.UnitId,
                                string.Empty);

                    return new PurchaseLineEditModel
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
                        NetUnitCost = x.NetUnitCost,
                        Quantity = x.Quantity,
                        Discount = x.Discount,
                        Tax = x.Tax,
                        Subtotal = x.Subtotal
                    };
                })
                .ToList();

        // BaseServerVersion mirrors LastChangedTicks, although SaveAsync takes that value from the
        // stored order. EnteredPaidAmount starts at the stored total paid. PaymentType holds names
        // joined with ", " by BuildCreatePaymentAsync, so splitting on commas with trimming
        // restores the list: "Cash, Bank Transfer" gives Cash and Bank Transfer. A blank
        // PaymentType becomes a list with Cash alone.
        return new PurchaseFormData
        {
            Model = new PurchaseEditModel
            {
                LocalId = purchase.LocalId,
                ServerId = purchase.ServerId,
                BaseServerVersion = purchase.LastChangedTicks,

                OrderDate = purchase.OrderDate,
                SupplierId = purchase.SupplierId,
                WarehouseId = purchase.WarehouseId,
                CurrencyId = purchase.CurrencyId,

                OrderTax = purchase.OrderTax,
                Discount = purchase.Discount,
                ShippingCost = purchase.ShippingCost,
                TotalCost = purchase.TotalCost,
                PaidAmount = purchase.PaidAmount,
                Balance = purchase.Balance,

                Status = purchase.Status,
                PaymentStatus = purchase.PaymentStatus,
                PaymentType = purchase.PaymentType,

                EnteredPaidAmount =
                    purchase.PaidAmount,

                SelectedPaymentTypes =
                    string.IsNullOrWhiteSpace(
                        purchase.PaymentType)
                        ? ["Cash"]
                        : purchase.PaymentType!
                            .Split(
                                ',',
                                StringSplitOptions.RemoveEmptyEntries
                                | StringSplitOptions.TrimEntries)
                            .ToList(),

                Note = purchase.Note,

                Details = lines
            },

            Suppliers = suppliers,
            Warehouses = warehouses,
            PaymentMethods = paymentMethods,
            BankAccounts = bankAccounts
        };
    }

    /// <summary>
    /// Lists up to limit products usable on a purchase line, meaning not deleted locally and with a
    /// positive ServerId, ordered by name; limit is clamped to 1..50. Each option's ProductId is
    /// the product's ServerId, which is the id that lines and SaveAsync work with.
    /// </summary>
    public async Task<List<PurchaseProductOption>>
        SearchProductsAsync(
            string? search,
            int limit = 25)
    {
        var db =
            await _localDatabase
                .GetConnectionAsync();

        limit = Math.Clamp(
            limit,
            1,
            50);

        List<LocalProduct> products;

        if (string.IsNullOrWhiteSpace(search))
        {
            products =
                await db.QueryAsync<LocalProduct>(
                    """
                    SELECT *
                    FROM Products

                    WHERE IsDeletedLocally = 0
                      AND ServerId IS NOT NULL
                      AND ServerId > 0

                    ORDER BY Name

                    LIMIT ?
                    """,
                    limit);
        }
        else
        {
            // The search text is trimmed, lowered and wrapped in %, so it matches anywhere in the
            // name or code, with LOWER applied to the columns as well.
            var keyword =
                $"%{search.Trim().ToLowerInvariant()}%";

            products =
                await db.QueryAsync<LocalProduct>(
                    """
                    SELECT *
                    FROM Products

                    WHERE IsDeletedLocally = 0
                      AND ServerId IS NOT NULL
                      AND ServerId > 0

                      AND
                      (
                          LOWER(Name) LIKE ?
                          OR
                          LOWER(Code) LIKE ?
                      )

                    ORDER BY Name

                    LIMIT ?
                    """,
                    keyword,
                    keyword,
                    limit);
        }

        var units =
            await db.Table<LocalUnit>()
                .ToListAsync();

        var unitMap =
            units.ToDictionary(
                x => x.ServerId,
                x => x.UnitName);

        // The HasValue filter repeats the SQL condition, which makes the ServerId! dereference
        // below hold.
        return products
            .Where(x => x.ServerId.HasValue)
            .Select(x =>
                new PurchaseProductOption
                {
                    ProductId = x.ServerId!.Value,
                    Name = x.Name,
                    Code = x.Code,

                    UnitName =
                        unitMap.GetValueOrDefault(
                            x.UnitId,
                            string.Empty),

                    ProductCost = x.ProductCost
                })
            .ToList();
    }

    /// <summary>
    /// Finds one purchasable product whose Code equals the trimmed input. It returns null for blank
    /// input or when nothing matches.
    /// </summary>
    public async Task<PurchaseProductOption?>
        GetProductByExactCodeAsync(
            string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var db =
            await _localDatabase
                .GetConnectionAsync();

        var normalizedCode =
            code.Trim();

        // Because of LIMIT 1, when several products share a code, whichever row SQLite returns
        // first is used.
        var matches =
            await db.QueryAsync<LocalProduct>(
                """
                SELECT *
                FROM Products

                WHERE IsDeletedLocally = 0
                  AND ServerId IS NOT NULL
                  AND ServerId > 0
                  AND Code = ?

                LIMIT 1
                """,
                normalizedCode);

        var product =
            matches.FirstOrDefault();

        // This check covers an empty result and also lets ServerId.Value be read below without a
        // further null check.
        if (product?.ServerId == null)
        {
            return null;
        }

        var units =
            await db.Table<LocalUnit>()
                .ToListAsync();

        var unitMap =
            units.ToDictionary(
                x => x.ServerId,
                x => x.UnitName);

        return new PurchaseProductOption
        {
            ProductId = product.ServerId.Value,
            Name = product.Name,
            Code = product.Code,

            UnitName =
                unitMap.GetValueOrDefault(
                    product.UnitId,
                    string.Empty),

            ProductCost = product.ProductCost
        };
    }

    /// <summary>
    /// Validates the edit model, then recomputes every line subtotal and the order total itself
    /// rather than using the model's figures, and works out how much of the requested payment
    /// applies. In one transaction it writes the order, replaces its lines, updates stock and
    /// supplier effects, and rewrites or inserts the queue item. An order with a positive ServerId
    /// is queued as Update and any other as Create. Validation failures return a message without
    /// writing anything.
    /// </summary>
    public async Task<PurchaseSaveResult> SaveAsync(
        PurchaseEditModel model)
    {
        if (model == null)
        {
            return PurchaseSaveResult.Fail(
                "Invalid Purchase data.");
        }

        var db =
            await _localDatabase
                .GetConnectionAsync();

        LocalPurchaseOrder? existing = null;

        // A LocalId that does not resolve to a live order fails, rather than being treated as a
        // new order.
        if (!string.IsNullOrWhiteSpace(
                model.LocalId))
        {
            existing =
                await db.Table<LocalPurchaseOrder>()
                    .Where(x =>
                        x.LocalId == model.LocalId
                        && x.IsDeletedLocally == false)
                    .FirstOrDefaultAsync();

            if (existing == null)
            {
                return PurchaseSaveResult.Fail(
                    "Purchase Order not found.");
            }
        }

        // These are the lines as stored before this save. They must be read now, because the
        // transaction deletes them before ApplyPurchaseStockEffectsForSave uses them as its
        // baseline.
        var existingDetails =
            existing == null
                ? []
                : await db
                    .Table<LocalPurchaseOrderDetail>()
                    .Where(x =>
                        x.PurchaseLocalId == existing.LocalId)
                    .ToListAsync();

        // Acknowledged effects block the edit with a message here. The helpers perform the same
        // check but would throw inside the transaction, which the catch turns into a generic
        // failure.
        if (existing != null)
{
    var hasAcknowledgedStockEffect = await db
        .Table<LocalPurchaseStockEffect>()
        .Where(x => x.PurchaseLocalId == existing.LocalId
                 && x.IsAcknowledged)
        .CountAsync();

    if (hasAcknowledgedStockEffect > 0)
    {
        return PurchaseSaveResult.Fail(
            "This Purchase was synchronized but Stock refresh is still pending. Please synchronize again before editing it.");
    }
}

if (existing != null)
{
    var hasAcknowledgedSupplierEffect = await db
        .Table<LocalPurchaseSupplierEffect>()
        .Where(x => x.PurchaseLocalId == existing.LocalId
                 && x.IsAcknowledged)
        .CountAsync();

    if (hasAcknowledgedSupplierEffect > 0)
    {
        return PurchaseSaveResult.Fail(
            "This Purchase was synchronized but Supplier balance refresh is still pending. Please synchronize again before editing it.");
    }
}

        // On an edit, supplier, warehouse and currency come from the stored order and the model's
        // values are ignored. As a result, the existing effect rows stay tied to the same supplier
        // and warehouse.
        var supplierId =
            existing?.SupplierId
            ?? model.SupplierId;

        var warehouseId =
            existing?.WarehouseId
            ?? model.WarehouseId;

        var currencyId =
            existing?.CurrencyId
            ?? model.CurrencyId;

        // Once an order is stored as Received (in any case), it stays Received whatever the model
        // says. Otherwise the model's trimmed status is used, and it must be exactly "Received" or
        // "Pending".
        var status =
            existing != null
            && string.Equals(
                existing.Status,
                "Received",
                StringComparison.OrdinalIgnoreCase)
                ? "Received"
                : model.Status?.Trim();

        // An id of 0 means no supplier was chosen; whether the supplier actually exists is checked
        // further down.
        if (supplierId == 0)
        {
            return PurchaseSaveResult.Fail(
                "Please select a Supplier.");
        }

        if (warehouseId == 0)
        {
            return PurchaseSaveResult.Fail(
                "Please select a Warehouse.");
        }

        // Currency must be positive; 0 is what GetFormDataAsync fills in when no default setting
        // exists.
        if (currencyId <= 0)
        {
            return PurchaseSaveResult.Fail(
                "Default Currency is not configured.");
        }

        if (string.IsNullOrWhiteSpace(status))
        {
            return PurchaseSaveResult.Fail(
                "Please select Purchase Status.");
        }

        if (status != "Received"
            && status != "Pending")
        {
            return PurchaseSaveResult.Fail(
                "Invalid Purchase Status.");
        }

        // A null note passes. The length is checked before trimming, so surrounding spaces count.
        if (model.Note?.Length > 500)
        {
            return PurchaseSaveResult.Fail(
                "Note cannot exceed 500 characters.");
        }

        if (model.OrderTax < 0m
            || model.Discount < 0m
            || model.ShippingCost < 0m)
        {
            return PurchaseSaveResult.Fail(
                "Purchase totals cannot contain negative values.");
        }

        // An edit must also keep at least one line.
        if (model.Details.Count == 0)
        {
            return PurchaseSaveResult.Fail(
                "You must add at least one product before saving.");
        }

        // The supplier must exist offline and must not be deleted locally. Warehouses are checked
        // for existence only.
        var supplierExists =
            await db.Table<LocalSupplier>()
                .Where(x =>
                    x.ServerId == supplierId
                    && x.IsDeletedLocally == false)
                .CountAsync();

        if (supplierExists == 0)
        {
            return PurchaseSaveResult.Fail(
                "Selected Supplier is not available offline.");
        }

        var warehouseExists =
            await db.Table<LocalWarehouse>()
                .Where(x =>
                    x.ServerId == warehouseId)
                .CountAsync();

        if (warehouseExists == 0)
        {
            return PurchaseSaveResult.Fail(
                "Selected Warehouse is no longer available.");
        }

        // Two lines with the same ProductId are refused, so the stock effects below deal with one
        // line per product.
        var duplicateProductLine =
            model.Details
                .GroupBy(x => x.ProductId)
                .Any(g => g.Count() > 1);

        if (duplicateProductLine)
        {
            return PurchaseSaveResult.Fail(
                "The same Product cannot be added more than once.");
        }

        // Line product ids are checked against the server ids of products not deleted locally. An
        // id of 0 or below, or a product without a server id, fails.
        var validProductIds =
            await db.Table<LocalProduct>()
                .Where(x =>
                    x.IsDeletedLocally == false)
                .ToListAsync();

        var validProductIdSet =
            validProductIds
                .Where(x => x.ServerId != null)
                .Select(x => x.ServerId!.Value)
                .ToHashSet();

        var canonicalDetails =
            new List<PurchasePendingDetailPayload>();

        foreach (var detail in model.Details)
        {
            if (detail.ProductId <= 0
                || !validProductIdSet.Contains(
                    detail.ProductId))
            {
                return PurchaseSaveResult.Fail(
                    "One or more selected Products are no longer available.");
            }

            // Quantities are truncated toward zero: 3.7 becomes 3, and 0.9 becomes 0, which fails
            // the check that follows.
            var quantity =
                Math.Truncate(detail.Quantity);

            if (quantity < 1m)
            {
                return PurchaseSaveResult.Fail(
                    "Quantity must be at least 1.");
            }

            if (detail.NetUnitCost < 0m
                || detail.Discount < 0m
                || detail.Tax < 0m)
            {
                return PurchaseSaveResult.Fail(
                    "Product Cost, Discount and VAT cannot be negative.");
            }

            if (detail.SerialNo?.Length > 100)
            {
                return PurchaseSaveResult.Fail(
                    "Serial No cannot exceed 100 characters.");
            }

            var gross =
                quantity * detail.NetUnitCost;

            // Tax is a percentage of gross and Discount is a flat amount. For example, 3 × 10.00 =
            // 30, minus a discount of 2, plus 5% of 30 = 1.50, gives 29.50. The result is rounded
            // to cents before the negative check.
            var calculatedSubtotal =
                gross
                - detail.Discount
                + ((detail.Tax / 100m) * gross);

            calculatedSubtotal =
                RoundPurchaseMoney(
                    calculatedSubtotal);

            if (calculatedSubtotal < 0m)
            {
                return PurchaseSaveResult.Fail(
                    "Product Subtotal cannot be negative.");
            }

            // Lines without a LocalId get a new one, while existing LocalId and ServerId values
            // are carried into the payload and the new rows. Serial numbers are trimmed, and blank
            // ones become null.
            canonicalDetails.Add(
                new PurchasePendingDetailPayload
                {
                    LocalId =
                        string.IsNullOrWhiteSpace(
                            detail.LocalId)
                            ? Guid.NewGuid()
                                .ToString("N")
                            : detail.LocalId,

                    ServerId = detail.ServerId,

                    ProductId = detail.ProductId,

                    SerialNo =
                        CleanPurchaseText(
                            detail.SerialNo),

                    NetUnitCost = detail.NetUnitCost,
                    Quantity = quantity,
                    Discount = detail.Discount,
                    Tax = detail.Tax,
                    Subtotal = calculatedSubtotal
                });
        }

        var itemsTotal =
            canonicalDetails.Sum(x => x.Subtotal);

        // OrderTax is a percentage of the item total, while Discount and ShippingCost are amounts.
        // Items of 100 with 10% tax, a discount of 5 and shipping of 3 give 108. A negative total
        // becomes 0 before rounding.
        var totalCost =
            itemsTotal
            + ((model.OrderTax / 100m) * itemsTotal)
            - model.Discount
            + model.ShippingCost;

        totalCost =
            RoundPurchaseMoney(
                Math.Max(
                    totalCost,
                    0m));

        // Finds the queue item already holding this purchase, as DeleteAsync does. The match uses
        // the stored LocalId and falls back to model.LocalId.
        var pendingOperations =
            await db.Table<SyncQueueItem>()
                .Where(x =>
                    x.Module == "Purchase")
                .ToListAsync();

        SyncQueueItem? existingQueue = null;

        PurchasePendingPayload?
            existingQueuedPayload = null;

        foreach (var item in pendingOperations)
        {
            if (item.Status != "Pending"
                && item.Status != "NeedsReview")
            {
                continue;
            }

            try
            {
                var queuedPayload =
                    JsonSerializer.Deserialize
                        <PurchasePendingPayload>(
                            item.PayloadJson);

                if (queuedPayload == null)
                {
                    continue;
                }

                if (string.Equals(
                        queuedPayload.LocalId,
                        existing?.LocalId ?? model.LocalId,
                        StringComparison.Ordinal))
                {
                    existingQueue = item;
                    existingQueuedPayload =
                        queuedPayload;

                    break;
                }
            }
            catch
            {
            }
        }

        // An item already attempted blocks the edit unless it is in NeedsReview. In that case the
        // edit replaces it and resets it to Pending.
        if (existingQueue != null
            && existingQueue.AttemptCount > 0
            && existingQueue.Status != "NeedsReview")
        {
            return PurchaseSaveResult.Fail(
                "This Purchase has a previously attempted sync. Synchronize it first before editing.");
        }

        // Update is used only for an order the server knows. An edit of an unsynced order is
        // queued again as Create, carrying the full new payload.
        var operationType =
            existing?.ServerId is > 0
                ? "Update"
                : "Create";

        decimal requestedPayment;
        string requestedPaymentStatus;
        string paymentType;
        List<PurchasePendingPaymentSplitPayload>
            rawSplits;

        // An unsynced order with a queued Create keeps the payment entered when it was first
        // queued. Amount, requested status, type and splits are copied from that payload, and the
        // model's payment fields are ignored.
        if (operationType == "Create"
            && existingQueuedPayload != null)
        {
            requestedPayment =
                existingQueuedPayload.EnteredPaidAmount;

            requestedPaymentStatus =
                existingQueuedPayload.RequestedPaymentStatus;

            paymentType =
                existingQueuedPayload.PaymentType;

            rawSplits =
                [
                    .. existingQueuedPayload
                        .PaymentSplits
                        .Select(x =>
                            new PurchasePendingPaymentSplitPayload
                            {
                                PaymentMethodName =
                                    x.PaymentMethodName,

                                Amount = x.Amount,
                                BankAccountId = x.BankAccountId,

                                TransactionRefNo =
                                    x.TransactionRefNo,

                                Note = x.Note
                            })
                ];
        }

        else if (operationType == "Create")
        {
            // A first Create validates payment types and splits through BuildCreatePaymentAsync,
            // and returns its error message unchanged.
            var createPayment =
                await BuildCreatePaymentAsync(
                    db,
                    model,
                    totalCost);

            if (!createPayment.Success)
            {
                return PurchaseSaveResult.Fail(
                    createPayment.Message);
            }

            requestedPayment =
                createPayment.EnteredPaidAmount;

            requestedPaymentStatus =
                model.PaymentStatus;

            paymentType =
                createPayment.PaymentType;

            rawSplits = createPayment.Splits;
        }

        else if (existingQueuedPayload != null)
        {
            // An Update with a queued payload reuses that payload's entered payment and requested
            // status but sends no splits; a blank type becomes Cash.
            requestedPayment =
                existingQueuedPayload.EnteredPaidAmount;

            requestedPaymentStatus =
                existingQueuedPayload.RequestedPaymentStatus;

            paymentType =
                string.IsNullOrWhiteSpace(
                    existingQueuedPayload.PaymentType)
                    ? "Cash"
                    : existingQueuedPayload.PaymentType;

            rawSplits = [];
        }

        else
        {
            // An Update with nothing queued takes the model's PaidAmount, floored at 0, and sends
            // no splits.
            requestedPayment =
                Math.Max(
                    model.PaidAmount,
                    0m);

            requestedPaymentStatus =
                model.PaymentStatus;

            paymentType =
                string.IsNullOrWhiteSpace(
                    model.PaymentType)
                    ? "Cash"
                    : model.PaymentType;

            rawSplits = [];
        }

        var supplierBalance =
            await db.Table<LocalSupplierBalance>()
                .Where(x =>
                    x.SupplierId == supplierId)
                .FirstOrDefaultAsync();

        // The figure from GetSupplierBalanceBeforeOperationAsync is floored at 0, capped at
        // totalCost and then treated as already paid toward this order. For example, a total of
        // 108 and a figure of 20 leave room for 88 more. A requested 100 then applies 88, the
        // total paid becomes 108 and the balance 0.
        var existingPaidAmount =
            Math.Max(
                await GetSupplierBalanceBeforeOperationAsync(
                    db,
                    supplierId,
                    existing?.LocalId,
                    existingQueue,
                    supplierBalance),
                0m);

        existingPaidAmount =
            Math.Min(
                existingPaidAmount,
                totalCost);

        var maximumCurrentPayment =
            totalCost - existingPaidAmount;

        var currentPaymentApplied =
            Math.Min(
                Math.Max(requestedPayment, 0m),
                maximumCurrentPayment);

        var totalPaidAmount =
            RoundPurchaseMoney(
                existingPaidAmount
                + currentPaymentApplied);

        var balanceAmount =
            RoundPurchaseMoney(
                Math.Max(
                    totalCost - totalPaidAmount,
                    0m));

        // The stored status follows the numbers, not the request. A zero balance gives Paid, any
        // amount paid gives Partial, and otherwise the order is Unpaid. The requested status
        // travels only in the payload.
        var paymentStatus =
            balanceAmount == 0m
                ? "Paid"
                : totalPaidAmount > 0m
                    ? "Partial"
                    : "Unpaid";

        // Local time, used as AddedDateTime for new orders and as UpdatedDateTime for edits.
        // UpdatedDateTime stays null when a new order is inserted.
        var now = DateTime.Now;

        // The order row is rebuilt from scratch and written with Update on an edit, so every
        // column takes its new value. LocalId, ServerId, AddedDateTime and LastChangedTicks are
        // carried over. AddedById and AddedByName are taken from the current session on every
        // save, with the name falling back to the email and then to "Unknown".
        var purchase =
            new LocalPurchaseOrder
            {
                LocalId =
                    existing?.LocalId
                    ?? Guid.NewGuid()
                        .ToString("N"),

                ServerId = existing?.ServerId,
                OrderDate = model.OrderDate,

                SupplierId = supplierId,
                WarehouseId = warehouseId,
                CurrencyId = currencyId,

                OrderTax = model.OrderTax,
                Discount = model.Discount,
                ShippingCost = model.ShippingCost,
                TotalCost = totalCost,

                PaidAmount =
                    totalPaidAmount,

                Balance =
                    balanceAmount,

                Status = status,

                PaymentStatus =
                    paymentStatus,

                PaymentType =
                    paymentType,

                Note =
                    CleanPurchaseText(
                        model.Note),

                AddedDateTime =
                    existing?.AddedDateTime
                    ?? now,

                UpdatedDateTime =
                    existing == null
                        ? null
                        : now,

                AddedById =
                    _authSession.UserId,

                AddedByName =
                    _authSession.Current?.FullName
                    ?? _authSession.Current?.Email
                    ?? "Unknown",

                IsDeletedLocally = false,

                LastChangedTicks =
                    existing?.LastChangedTicks
                    ?? 0
            };

        // The payload holds EnteredPaidAmount as requested, together with PaidAmount, Balance and
        // PaymentStatus as computed above, plus the recomputed lines and the splits.
        var queuePayload =
            new PurchasePendingPayload
            {
                LocalId =
                    purchase.LocalId,

                ServerId =
                    purchase.ServerId,

                BaseServerVersion =
                    purchase.LastChangedTicks,

                OrderDate =
                    purchase.OrderDate,

                SupplierId =
                    purchase.SupplierId,

                WarehouseId =
                    purchase.WarehouseId,

                CurrencyId =
                    purchase.CurrencyId,

                OrderTax =
                    purchase.OrderTax,

                Discount =
                    purchase.Discount,

                ShippingCost =
                    purchase.ShippingCost,

                TotalCost =
                    purchase.TotalCost,

                EnteredPaidAmount =
                    requestedPayment,

                PaidAmount =
                    purchase.PaidAmount,

                Balance =
                    purchase.Balance,

                RequestedPaymentStatus =
                    requestedPaymentStatus,

                PaymentStatus =
                    purchase.PaymentStatus,

                PaymentType =
                    purchase.PaymentType,

                Status =
                    purchase.Status,

                Note =
                    purchase.Note,

                Details =
                    canonicalDetails,

                PaymentSplits =
                    rawSplits
            };

        var payloadJson =
            JsonSerializer.Serialize(
                queuePayload);

        try
        {
            // Inside the transaction the steps run in this order: write the order, delete and
            // reinsert all lines, apply stock effects against the lines read before the delete,
            // apply supplier effects, then update or insert the queue item. If any step throws,
            // sqlite-net rolls everything back.
            await db.RunInTransactionAsync(connection =>
            {
                if (existing == null)
                {
                    connection.Insert(
                        purchase);
                }
                else
                {
                    connection.Update(
                        purchase);
                }

                // Lines are replaced wholesale. Lines missing from the model disappear, and kept
                // lines are reinserted under their LocalId.
                connection.Execute(
                    """
                    DELETE FROM PurchaseOrderDetails
                    WHERE PurchaseLocalId = ?
                    """,
                    purchase.LocalId);

                foreach (var detail in canonicalDetails)
                {
                    connection.Insert(
                        new LocalPurchaseOrderDetail
                        {
                            LocalId =
                                detail.LocalId,

                            ServerId =
                                detail.ServerId,

                            PurchaseLocalId =
                                purchase.LocalId,

                            ProductId =
                                detail.ProductId,

                            SerialNo =
                                detail.SerialNo,

                            NetUnitCost =
                                detail.NetUnitCost,

                            Quantity =
                                detail.Quantity,

                            Discount =
                                detail.Discount,

                            Tax =
                                detail.Tax,

                            Subtotal =
                                detail.Subtotal
                        });
                }

                ApplyPurchaseStockEffectsForSave(
                    connection,
                    purchase,
                    existing,
                    existingDetails,
                    canonicalDetails);

                ApplyPurchaseSupplierEffectForSave(
                    connection,
                    purchase,
                    existing,
                    currentPaymentApplied);

                // Reusing the matched item keeps its OperationId and CreatedAtUtc, whereas
                // DeleteAsync issues a new OperationId. Only the type, payload and attempt state
                // change.
                if (existingQueue != null)
                {
                    existingQueue.OperationType =
                        operationType;

                    existingQueue.PayloadJson =
                        payloadJson;

                    existingQueue.Status =
                        "Pending";

                    existingQueue.LastError = null;
                    existingQueue.AttemptCount = 0;
                    existingQueue.LastAttemptAtUtc = null;

                    connection.Update(
                        existingQueue);

                    return;
                }

                connection.Insert(
                    new SyncQueueItem
                    {
                        OperationId =
                            Guid.NewGuid()
                                .ToString("N"),

                        Module = "Purchase",
                        OperationType = operationType,
                        PayloadJson = payloadJson,
                        Status = "Pending",
                        AttemptCount = 0,
                        LastError = null,
                        LastAttemptAtUtc = null,
                        CreatedAtUtc =
                            DateTime.UtcNow
                    });
            });
        }
        catch
        {
            // Every exception from the transaction ends as this generic message, including the
            // InvalidOperationException thrown by the effect helpers.
            return PurchaseSaveResult.Fail(
                "Unable to save Purchase locally.");
        }

        // Returns the LocalId, which is newly generated for a new order, together with the queued
        // operation type.
        return PurchaseSaveResult.Ok(
            purchase.LocalId,
            operationType);
    }

    /// <summary>
    /// Derives the supplier figure that SaveAsync treats as already paid. It starts from
    /// ServerBalance plus PendingDelta and removes every effect Delta recorded for the supplier. It
    /// then adds back acknowledged effects and the pending effects of other purchases whose Pending
    /// queue items were created no later than the current item. When there is no current item,
    /// every other pending purchase counts.
    /// </summary>
    private static async Task<decimal>
    GetSupplierBalanceBeforeOperationAsync(
        SQLiteAsyncConnection db,
        int supplierId,
        string? currentPurchaseLocalId,
        SyncQueueItem? currentQueue,
        LocalSupplierBalance? supplierBalance)
    {
        var effects = await db
            .Table<LocalPurchaseSupplierEffect>()
            .Where(x => x.SupplierId == supplierId)
            .ToListAsync();

        // Sums Delta over every effect row of the supplier, acknowledged or not, including this
        // purchase's own row.
        var ownEffectDelta = effects
            .Sum(x => x.Delta);

        // Example: ServerBalance 50, PendingDelta -30, and two pending effects of -20 (another
        // purchase) and -10 (this purchase). That gives 50 + (-30 - (-30)) = 50 before any queue
        // items are replayed.
        var balanceExcludingOwnEffects =
            (supplierBalance?.PendingDelta ?? 0m)
            - ownEffectDelta;

        var effectiveBalance =
            (supplierBalance?.ServerBalance ?? 0m)
            + balanceExcludingOwnEffects;

        // Acknowledged effects are added back whatever their queue state.
        effectiveBalance += effects
            .Where(x => x.IsAcknowledged)
            .Sum(x => x.Delta);

        var pendingQueues = await db
            .Table<SyncQueueItem>()
            .Where(x =>
                x.Module == "Purchase" &&
                x.Status == "Pending")
            .OrderBy(x => x.CreatedAtUtc)
            .ToListAsync();

        var pendingEffectsByPurchaseId = effects
            .Where(x => !x.IsAcknowledged)
            .ToDictionary(
                x => x.PurchaseLocalId,
                StringComparer.Ordinal);

        // Items are visited oldest first. The current item and items created after it are skipped,
        // as are unreadable payloads and payloads for this purchase. Continuing the example, if
        // the -20 purchase was queued earlier, the result is 30.
        foreach (var pendingQueue in pendingQueues)
        {
            if (currentQueue != null &&
                string.Equals(
                    pendingQueue.OperationId,
                    currentQueue.OperationId,
                    StringComparison.Ordinal))
            {
                continue;
            }

            if (currentQueue != null &&
                pendingQueue.CreatedAtUtc >
                    currentQueue.CreatedAtUtc)
            {
                continue;
            }

            PurchasePendingPayload? payload;

            try
            {
                payload = JsonSerializer
                    .Deserialize<PurchasePendingPayload>(
                        pendingQueue.PayloadJson);
            }
            catch
            {
                continue;
            }

            if (payload == null ||
                string.IsNullOrWhiteSpace(
                    payload.LocalId))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(
                    currentPurchaseLocalId) &&
                string.Equals(
                    payload.LocalId,
                    currentPurchaseLocalId,
                    StringComparison.Ordinal))
            {
                continue;
            }

            // An effect counts only while it is still on the same supplier; a payload whose
            // purchase has no pending effect adds nothing.
            if (pendingEffectsByPurchaseId
                .TryGetValue(
                    payload.LocalId,
                    out var effect) &&
                effect.SupplierId == supplierId)
            {
                effectiveBalance +=
                    effect.Delta;
            }
        }

        return effectiveBalance;
    }
    /// <summary>
    /// Records how this save changes the supplier's pending balance and adds only the difference
    /// from the previous Delta. For an order the server has not stored, Delta is the payment
    /// applied minus the total: paying 50 on 108 gives -58. Editing that order to 120, with 50
    /// still applied, gives -70, so -12 is added.
    /// </summary>
    private static void ApplyPurchaseSupplierEffectForSave(
    SQLite.SQLiteConnection connection,
    LocalPurchaseOrder purchase,
    LocalPurchaseOrder? existingPurchase,
    decimal currentPaymentApplied)
    {
        var currentEffect = connection
            .Table<LocalPurchaseSupplierEffect>()
            .FirstOrDefault(x => x.PurchaseLocalId == purchase.LocalId);

        if (currentEffect?.IsAcknowledged == true)
        {
            throw new InvalidOperationException(
                "Purchase Supplier balance is awaiting server refresh.");
        }

        var oldDelta = currentEffect?.Delta ?? 0m;

        // True only when the stored order has a positive ServerId. In that case the baseline comes
        // from the effect row if one exists, otherwise from the stored total and paid amounts
        // before this save.
        var storedServerBase = existingPurchase?.ServerId is > 0;

        var baseTotalCost =
            currentEffect?.BaseTotalCost
            ?? (storedServerBase
                ? existingPurchase!.TotalCost
                : 0m);

        var basePaidAmount =
            currentEffect?.BasePaidAmount
            ?? (storedServerBase
                ? existingPurchase!.PaidAmount
                : 0m);

        decimal newDelta;

        if (!storedServerBase)
        {
            // First Create
            newDelta = currentPaymentApplied - purchase.TotalCost;
        }
        else
        {
            // For a synced order, Delta is the base total minus the new total, plus any payment
            // beyond the base paid amount. For example, a base total of 100, base paid of 40, new
            // total of 110 and 60 applied give -10 + 20 = 10.
            var totalObligationDelta =
                baseTotalCost - purchase.TotalCost;

            var paymentUsingNewCredit =
                Math.Max(
                    currentPaymentApplied - basePaidAmount,
                    0m);

            newDelta =
                totalObligationDelta
                + paymentUsingNewCredit;
        }

        var supplierDelta = newDelta - oldDelta;

        if (supplierDelta != 0m)
        {
            AddSupplierPendingDelta(
                connection,
                purchase.SupplierId,
                supplierDelta);
        }

        // A missing row is created here, and InsertOrReplace writes it either way.
        currentEffect ??= new LocalPurchaseSupplierEffect
        {
            PurchaseLocalId = purchase.LocalId
        };

        currentEffect.SupplierId = purchase.SupplierId;
        currentEffect.Delta = newDelta;

        currentEffect.BaseTotalCost = baseTotalCost;
        currentEffect.BasePaidAmount = basePaidAmount;
        currentEffect.IsServerBackedBaseline = storedServerBase;

        // PreviousDelta is cleared on save, whereas the delete path stores the old Delta in it.
        currentEffect.PreviousDelta = null;
        currentEffect.IsAcknowledged = false;
        currentEffect.UpdatedAtUtc = DateTime.UtcNow;

        connection.InsertOrReplace(currentEffect);
    }
    /// <summary>
    /// Adds delta to the supplier's PendingDelta, with the row found by SupplierId as its primary
    /// key. A zero delta writes nothing. A supplier without a balance row gets a new one with
    /// ServerBalance 0 and PendingDelta equal to delta.
    /// </summary>
    private static void AddSupplierPendingDelta(
    SQLite.SQLiteConnection connection,
    int supplierId,
    decimal delta)
    {
        if (delta == 0m)
        {
            return;
        }

        var row = connection
            .Find<LocalSupplierBalance>(supplierId);

        if (row == null)
        {
            connection.Insert(
                new LocalSupplierBalance
                {
                    SupplierId = supplierId,
                    ServerBalance = 0m,
                    PendingDelta = delta,
                    LastSyncedAtUtc =
                        DateTime.UtcNow
                });

            return;
        }

        row.PendingDelta += delta;
        connection.Update(row);
    }
    /// <summary>
    /// Checks and normalizes the payment of a first Create. Selected types are trimmed, blanks
    /// dropped and duplicates removed ignoring case, and each must match an enabled payment method.
    /// Cash alone takes EnteredPaidAmount clamped to 0..totalCost, with no splits. Any other
    /// selection needs one split per type, and the rounded split total must not exceed totalCost.
    /// </summary>
    private static async Task<CreatePurchasePaymentResult>
        BuildCreatePaymentAsync(
            SQLiteAsyncConnection db,
            PurchaseEditModel model,
            decimal totalCost)
    {
        var selectedTypes =
            model.SelectedPaymentTypes
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(
                    StringComparer
                        .OrdinalIgnoreCase)
                .ToList();

        if (selectedTypes.Count == 0)
        {
            return CreatePurchasePaymentResult.Fail(
                "Please select a Payment Type.");
        }

        var enabledMethods =
            await db.Table<LocalPaymentMethod>()
                .Where(x => x.IsEnabled)
                .ToListAsync();

        foreach (var type in selectedTypes)
        {
            var exists =
                enabledMethods.Any(x =>
                    string.Equals(
                        x.PaymentMethodName,
                        type,
                        StringComparison
                            .OrdinalIgnoreCase));

            if (!exists)
            {
                return CreatePurchasePaymentResult.Fail(
                    $"Payment Method '{type}' is no longer available.");
            }
        }

        // Only a single type equal to Cash counts here; Cash combined with another type goes
        // through the split path.
        var hasOnlyCash =
            selectedTypes.Count == 1
            && string.Equals(
                selectedTypes[0],
                "Cash",
                StringComparison.OrdinalIgnoreCase);

        // The joined names, such as "Cash, Bank Transfer", become the stored PaymentType that
        // GetFormDataAsync splits back into a list.
        var paymentType =
            string.Join(
                ", ",
                selectedTypes);

        if (hasOnlyCash)
        {
            return CreatePurchasePaymentResult.Ok(
                Math.Min(
                    Math.Max(
                        model.EnteredPaidAmount,
                        0m),
                    totalCost),
                paymentType,
                []);
        }

        var splits =
            new List<PurchasePendingPaymentSplitPayload>();

        foreach (var type in selectedTypes)
        {
            // A type's split is the first one whose method name matches it ignoring case. A
            // missing split counts as amount 0, and negative amounts become 0.
            var source =
                model.PaymentSplits.FirstOrDefault(x =>
                    string.Equals(
                        x.PaymentMethodName,
                        type,
                        StringComparison
                            .OrdinalIgnoreCase));

            var amount =
                Math.Max(
                    source?.Amount ?? 0m,
                    0m);

            // A zero amount is accepted only when the requested status is Unpaid; otherwise every
            // selected type needs a positive amount.
            if (!string.Equals(
                    model.PaymentStatus,
                    "Unpaid",
                    StringComparison.OrdinalIgnoreCase)
                && amount <= 0m)
            {
                return CreatePurchasePaymentResult.Fail(
                    "Every selected payment type needs an amount greater than 0.");
            }

            var bankAccountId =
                source?.BankAccountId;

            // For a type that PaymentMethodRules.IsBankMethod flags and that carries money, a
            // positive bank account id is required, and it must exist in the local accounts table.
            if (PaymentMethodRules
                    .IsBankMethod(type)
                && amount > 0m)
            {
                if (bankAccountId == null
                    || bankAccountId <= 0)
                {
                    return CreatePurchasePaymentResult.Fail(
                        "Please select a Bank Account for the Bank Transfer row.");
                }

                var hasBank =
                    await db.Table<LocalBankAccount>()
                        .Where(x =>
                            x.ServerId == bankAccountId.Value)
                        .CountAsync();

                if (hasBank == 0)
                {
                    return CreatePurchasePaymentResult.Fail(
                        "Selected Bank Account is no longer available.");
                }
            }

            splits.Add(
                new PurchasePendingPaymentSplitPayload
                {
                    PaymentMethodName = type,
                    Amount =
                        RoundPurchaseMoney(amount),

                    BankAccountId =
                        bankAccountId,

                    TransactionRefNo =
                        CleanPurchaseText(
                            source?.TransactionRefNo),

                    Note =
                        CleanPurchaseText(
                            source?.Note)
                });
        }

        var splitTotal =
            RoundPurchaseMoney(
                splits.Sum(x => x.Amount));

        // Unlike the Cash path, an overpayment is refused rather than capped. Splits of 60 and 50
        // against a total of 108 add up to 110 and fail.
        if (splitTotal > totalCost)
        {
            return CreatePurchasePaymentResult.Fail(
                "Paid amount cannot be greater than Total Cost.");
        }

        return CreatePurchasePaymentResult.Ok(
            splitTotal,
            paymentType,
            splits);
    }

    /// <summary>
    /// Rounds to two decimals with halves away from zero: 2.345 becomes 2.35, and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal RoundPurchaseMoney(
        decimal value)
    {
        return Math.Round(
            value,
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Trims text and maps null, empty or whitespace-only input to null, so blank notes and serials
    /// are stored as null.
    /// </summary>
    private static string? CleanPurchaseText(
        string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }
    /// <summary>
    /// Reverses each of the purchase's stock effects by adding minus its Delta to the matching
    /// product and warehouse balance, then deletes the row.
    /// </summary>
    private static void RemovePurchaseStockEffects(
        SQLite.SQLiteConnection connection,
        string purchaseLocalId)
    {
        var effects = connection
            .Table<LocalPurchaseStockEffect>()
            .Where(x => x.PurchaseLocalId == purchaseLocalId)
            .ToList();

        foreach (var effect in effects)
        {
            AddStockPendingDelta(
                connection,
                effect.ProductId,
                effect.WarehouseId,
                -effect.Delta);

            connection.Delete(effect);
        }
    }
    /// <summary>
    /// Rewrites stock effects so that deleting a synced order removes what its baseline added. A
    /// baseline that was Received gets a Delta of minus its base quantity per product; any other
    /// baseline gets 0. Only the change from each old Delta goes to pending stock. For example,
    /// with a received base of 10 and an old Delta of 2 from an edit to 12, newDelta is -10 and the
    /// pending change is -12.
    /// </summary>
    private static void ApplyPurchaseStockEffectsForDelete(
    SQLite.SQLiteConnection connection,
    LocalPurchaseOrder purchase,
    List<LocalPurchaseOrderDetail> currentDetails)
    {
        var existingEffects = connection
            .Table<LocalPurchaseStockEffect>()
            .Where(x => x.PurchaseLocalId == purchase.LocalId)
            .ToList();

        if (existingEffects.Any(x => x.IsAcknowledged))
        {
            throw new InvalidOperationException(
                "Purchase Stock is awaiting server refresh.");
        }

        var existingEffectsByProduct =
            existingEffects
                .GroupBy(x => x.ProductId)
                .ToDictionary(
                    g => g.Key,
                    g => g.First());

        // Without effect rows, the baseline is the order as stored: its current status and the
        // summed quantities of the lines read before the transaction.
        var storedBaseline =
            existingEffects.Count > 0;

        // The first row's BaseWasReceived stands for the whole purchase. Both writers set the same
        // value on every row they write in one pass.
        var baseWasReceived =
            storedBaseline
                ? existingEffects[0].BaseWasReceived
                : string.Equals(
                    purchase.Status,
                    "Received",
                    StringComparison.OrdinalIgnoreCase);

        // A stored baseline counts only rows with a positive BaseQuantity, so a product added
        // after the baseline falls back to a base of 0.
        var baseQuantities =
            storedBaseline
                ? existingEffects
                    .Where(x => x.BaseQuantity > 0m)
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.First().BaseQuantity)
                : currentDetails
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Sum(x => x.Quantity));

        // Products from the baseline and from existing effects are both visited, so an effect for
        // a product missing from the baseline is still reset.
        var allProductIds =
            baseQuantities.Keys
                .Concat(existingEffectsByProduct.Keys)
                .Distinct()
                .ToList();

        foreach (var productId in allProductIds)
        {
            existingEffectsByProduct
                .TryGetValue(
                    productId,
                    out var existingEffect);

            var oldDelta =
                existingEffect?.Delta ?? 0m;

            var baseQuantity =
                baseQuantities.GetValueOrDefault(
                    productId,
                    0m);

            var newDelta =
                baseWasReceived
                    ? -baseQuantity
                    : 0m;

            var stockDelta =
                newDelta - oldDelta;

            if (stockDelta != 0m)
            {
                AddStockPendingDelta(
                    connection,
                    productId,
                    purchase.WarehouseId,
                    stockDelta);
            }

            // A product with neither an old nor a new delta gets no row.
            if (newDelta == 0m && oldDelta == 0m)
            {
                continue;
            }

            // New rows get a key built from the purchase, product and warehouse. PreviousDelta
            // keeps the value from before the delete.
            existingEffect ??= new LocalPurchaseStockEffect
            {
                EffectKey =
                    LocalPurchaseStockEffect.BuildKey(
                        purchase.LocalId,
                        productId,
                        purchase.WarehouseId),

                PurchaseLocalId =
                    purchase.LocalId,

                ProductId = productId,
                WarehouseId = purchase.WarehouseId
            };

            existingEffect.Delta = newDelta;
            existingEffect.BaseQuantity = baseQuantity;
            existingEffect.BaseWasReceived = baseWasReceived;
            existingEffect.IsServerBackedBaseline = true;
            existingEffect.PreviousDelta = oldDelta;
            existingEffect.IsAcknowledged = false;
            existingEffect.UpdatedAtUtc = DateTime.UtcNow;

            connection.InsertOrReplace(existingEffect);
        }
    }
    /// <summary>
    /// Works out per product how much this save changes stock in the order's warehouse relative to
    /// the baseline, and pushes only the change from the previous effect into the pending stock
    /// balance. The baseline is fixed by the first save that creates effect rows and is reused by
    /// later saves.
    /// </summary>
    private static void ApplyPurchaseStockEffectsForSave(
        SQLite.SQLiteConnection connection,
        LocalPurchaseOrder purchase,
        LocalPurchaseOrder? existingPurchase,
        List<LocalPurchaseOrderDetail> existingDetails,
        List<PurchasePendingDetailPayload> newDetails)
    {
        var existingEffects = connection
            .Table<LocalPurchaseStockEffect>()
            .Where(x => x.PurchaseLocalId == purchase.LocalId)
            .ToList();

        if (existingEffects.Any(x => x.IsAcknowledged))
        {
            throw new InvalidOperationException(
                "Purchase Stock is awaiting server refresh.");
        }

        var existingEffectsByProduct =
            existingEffects
                .GroupBy(x => x.ProductId)
                .ToDictionary(
                    g => g.Key,
                    g => g.First());

        var storedServerBase =
            existingPurchase?.ServerId is > 0;

        var storedBaseline =
            existingEffects.Count > 0;

        // Without stored rows, a synced order's baseline is its stored status and the lines read
        // before the transaction. An unsynced order gets an empty baseline that was not received.
        var baseWasReceived =
            storedBaseline
                ? existingEffects[0].BaseWasReceived
                : existingPurchase?.ServerId is > 0
                  && string.Equals(
                        existingPurchase.Status,
                        "Received",
                        StringComparison.OrdinalIgnoreCase);

        var baseQuantities =
            storedBaseline
                ? existingEffects
                    .Where(x => x.BaseQuantity > 0m)
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.First().BaseQuantity)
                : existingPurchase?.ServerId is > 0
                    ? existingDetails
                        .GroupBy(x => x.ProductId)
                        .ToDictionary(
                            g => g.Key,
                            g => g.Sum(x => x.Quantity))
                    : new Dictionary<int, decimal>();

        // New quantities are summed per product. SaveAsync already refuses duplicate products, so
        // each sum covers a single line.
        var newQuantities = newDetails
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                g => g.Key,
                g => g.Sum(x => x.Quantity));

        var allProductIds = baseQuantities.Keys
            .Concat(newQuantities.Keys)
            .Concat(existingEffectsByProduct.Keys)
            .Distinct()
            .ToList();

        // Uses the saved status, which SaveAsync keeps as Received once an order has been stored
        // that way.
        var newIsReceived =
            string.Equals(
                purchase.Status,
                "Received",
                StringComparison.OrdinalIgnoreCase);

        foreach (var productId in allProductIds)
        {
            var oldDelta =
                existingEffectsByProduct
                    .TryGetValue(
                        productId,
                        out var existingEffect)
                    ? existingEffect.Delta
                    : 0m;

            var baseQuantity =
                baseQuantities.GetValueOrDefault(
                    productId,
                    0m);

            var newQuantityFound =
                newQuantities.TryGetValue(
                    productId,
                    out var newQuantity);

            // The delta is 0 unless the purchase is now Received. A new order, or a baseline that
            // was not received, adds the full quantity. A received baseline adds only the
            // difference, for example a base of 10 edited to 12 adds 2. A product that was removed
            // from a received baseline gives minus its base quantity here.
            var newDelta = newIsReceived
                ? !storedServerBase
                    ? newQuantityFound ? newQuantity : 0m
                    : !baseWasReceived
                        ? newQuantityFound ? newQuantity : 0m
                        : newQuantityFound
                            ? newQuantity - baseQuantity
                            : -baseQuantity
                : 0m;

            // Editing a received base of 10 to 12 and later to 8 works like this. The first save
            // has oldDelta 0 and newDelta 2, adding 2. The second has oldDelta 2 and newDelta -2,
            // adding -4.
            var stockDelta = newDelta - oldDelta;

            if (stockDelta != 0m)
            {
                AddStockPendingDelta(
                    connection,
                    productId,
                    purchase.WarehouseId,
                    stockDelta);
            }

            // A product that is gone from the lines, with no base quantity and no delta, loses its
            // effect row. Its old Delta has already been undone by the stockDelta above.
            if (!newQuantityFound &&
                baseQuantity <= 0m &&
                newDelta == 0m)
            {
                if (existingEffect != null)
                {
                    connection.Delete(existingEffect);
                }

                continue;
            }

            existingEffect ??= new LocalPurchaseStockEffect
            {
                EffectKey =
                    LocalPurchaseStockEffect.BuildKey(
                        purchase.LocalId,
                        productId,
                        purchase.WarehouseId),

                PurchaseLocalId = purchase.LocalId,
                ProductId = productId,
                WarehouseId = purchase.WarehouseId
            };

            existingEffect.Delta = newDelta;
            existingEffect.BaseQuantity = baseQuantity;
            existingEffect.BaseWasReceived = baseWasReceived;
            // Records whether the baseline came from a synced order; PreviousDelta is cleared on
            // save.
            existingEffect.IsServerBackedBaseline = storedServerBase;
            existingEffect.PreviousDelta = null;
            existingEffect.IsAcknowledged = false;
            existingEffect.UpdatedAtUtc = DateTime.UtcNow;

            connection.InsertOrReplace(existingEffect);
        }
    }
    /// <summary>
    /// Adds delta to the PendingDelta of the balance row for the product and warehouse, whose key
    /// always uses the location type Warehouse. A zero delta writes nothing, and a missing row is
    /// created with ServerQuantity 0 and PendingDelta equal to delta.
    /// </summary>
    private static void AddStockPendingDelta(
        SQLite.SQLiteConnection connection,
        int productId,
        int warehouseId,
        decimal delta)
    {
        if (delta == 0m)
        {
            return;
        }

        const string locationType = "Warehouse";

        var key = LocalStockBalance.BuildKey(
            productId,
            locationType,
            warehouseId);

        var existing =
            connection.Find<LocalStockBalance>(key);

        if (existing == null)
        {
            existing = new LocalStockBalance
            {
                BalanceKey = key,
                ProductId = productId,
                LocationType = locationType,
                LocationId = warehouseId,
                ServerQuantity = 0m,
                PendingDelta = delta,
                LastSyncedAtUtc = DateTime.UtcNow
            };

            connection.Insert(existing);
            return;
        }

        existing.PendingDelta += delta;
        connection.Update(existing);
    }
}
