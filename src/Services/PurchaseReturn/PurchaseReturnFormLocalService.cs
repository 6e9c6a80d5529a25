/*
 * Loads, searches and saves purchase returns held in the local SQLite store for offline editing.
 * GetFormDataAsync builds the edit form with its lookup lists and, for a stored return, its lines
 * with the stock still available to return. SearchProductsAsync offers products for a warehouse
 * using the same stock figure. SaveAsync validates the model and recomputes line subtotals and the
 * total. In one transaction it then writes the header, replaces the lines, records per-product
 * stock effects and one supplier balance effect, and queues a PurchaseReturn sync operation. An
 * acknowledged stock or supplier effect on a return blocks saving it while that effect exists.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models;
using Mirelin.Maui.Models.PurchaseReturn;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;

namespace Mirelin.Maui.Services.PurchaseReturn;

public sealed class PurchaseReturnFormLocalService
{
    /// <summary>
    /// Statuses accepted by Normalize, matched without regard to case; the saved value takes the
    /// casing listed here.
    /// </summary>
    private static readonly HashSet<string> AllowedStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Completed",
        "Pending"
    };

    /// <summary>
    /// Payment statuses accepted on save. "Pending" leaves the whole total as Balance, and
    /// "Received" moves it all to RefundedAmount.
    /// </summary>
    private static readonly HashSet<string> AllowedPaymentStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Pending",
        "Received"
    };

    private readonly LocalDatabase _localDatabase;
    /// <summary>
    /// Supplies the user id and display name stamped on each saved return.
    /// </summary>
    private readonly AuthSession _authSession;

    public PurchaseReturnFormLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns form data for a new return when localId is blank. Otherwise it returns the stored
    /// return with its lines, or null when no undeleted return has that LocalId. The lookup lists
    /// are loaded in both cases: undeleted suppliers, enabled payment methods, and all bank
    /// accounts and warehouses, each sorted by name.
    /// </summary>
    public async Task<PurchaseReturnFormData?> GetFormDataAsync(
        string? localId = null)
    {
        var db = await _localDatabase.GetConnectionAsync();

        var suppliers = await db.Table<LocalSupplier>()
            .Where(x => !x.IsDeletedLocally)
            .OrderBy(x => x.Name)
            .ToListAsync();

        var paymentMethods = await db.Table<LocalPaymentMethod>()
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.PaymentMethodName)
            .ToListAsync();

        var bankAccounts = await db.Table<LocalBankAccount>()
            .OrderBy(x => x.Name)
            .ToListAsync();

        var warehouses = await db.Table<LocalWarehouse>()
        .OrderBy(x => x.Name)
            .ToListAsync();

        // A blank id gives an empty model with today's date, Completed status, Pending payment and
        // Cash, and no LocalId, so SaveAsync treats it as a new return.
        if (string.IsNullOrWhiteSpace(localId))
        {
            return new PurchaseReturnFormData
            {
                Model = new PurchaseReturnEditModel
                {
                    ReturnDate = DateTime.Today,
                    Status = "Completed",
                    PaymentStatus = "Pending",
                    PaymentType = "Cash"
                },
                Suppliers = suppliers,
                Warehouses = warehouses,
                PaymentMethods = paymentMethods,
                BankAccounts = bankAccounts
            };
        }

        var item = await db.Table<LocalPurchaseReturn>()
            .Where(x => x.LocalId == localId && !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (item is null)
        {
            return null;
        }

        var details = await db.Table<LocalPurchaseReturnDetail>()
            .Where(x => x.PurchaseReturnLocalId == item.LocalId)
            .ToListAsync();

        // Products, units and this return's stock effects are loaded once and turned into maps, so
        // each line below needs only its own stock query.
        var products = await db.Table<LocalProduct>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync();

        var units = await db.Table<LocalUnit>().ToListAsync();

        var effects = await db.Table<LocalPurchaseReturnStockEffect>()
            .Where(x => x.PurchaseReturnLocalId == item.LocalId)
            .ToListAsync();

        // Products are keyed by server id, which is the id lines store. Rows without a positive
        // server id are left out, and when server ids repeat the first row wins.
        var productMap = products
            .Where(x => x.ServerId is > 0)
            .GroupBy(x => x.ServerId!.Value)
            .ToDictionary(x => x.Key, x => x.First());

        // Unit names keyed by unit server id; a product whose unit is not found gets an empty unit
        // name.
        var unitMap = units
            .GroupBy(x => x.ServerId)
            .ToDictionary(x => x.Key, x => x.First().UnitName);

        // At most one effect per product is used; when a product has several rows, the first is
        // kept.
        var effectMap = effects
            .GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, x => x.First());

        var editDetails = new List<PurchaseReturnLineEditModel>();

        // Lines that have a server id come first, in server id order; lines still without one sort
        // last through int.MaxValue.
        foreach (var detail in details.OrderBy(x => x.ServerId ?? int.MaxValue))
        {
            // TryGetValue leaves product or effect null when nothing matches, which the fallbacks
            // below handle.
            productMap.TryGetValue(detail.ProductId, out var product);
            effectMap.TryGetValue(detail.ProductId, out var effect);

            // Stock is read for the return's own warehouse, one query per line.
            var stock = await db.Table<LocalStockBalance>()
                .Where(x =>
                    x.ProductId == detail.ProductId &&
                    x.LocationType == "Warehouse" &&
                    x.LocationId == item.WarehouseId)
                .FirstOrDefaultAsync();

            var available = stock?.AvailableQuantity ?? 0m;

            // An unacknowledged effect of this return is taken back out of the figure. A Completed
            // return stores a negative delta, so a balance of 7 with delta -3 shows 10.
            // Acknowledged effects are left as they are.
            if (effect is not null && !effect.IsAcknowledged)
            {
                available -= effect.Delta;
            }

            // A product missing locally still shows, named by its id with blank code and unit. The
            // available figure is floored at zero.
            editDetails.Add(new PurchaseReturnLineEditModel
            {
                LocalId = detail.LocalId,
                ServerId = detail.ServerId,
                ProductId = detail.ProductId,
                ProductName = product?.Name ?? $"Product #{detail.ProductId}",
                ProductCode = product?.Code ?? string.Empty,
                UnitName = product is null
                ? string.Empty
                : unitMap.GetValueOrDefault(product.UnitId, string.Empty),
                SerialNo = detail.SerialNo,
                NetUnitCost = detail.NetUnitCost,
                Quantity = detail.Quantity,
                Discount = detail.Discount,
                Tax = detail.Tax,
                Subtotal = detail.Subtotal,
                AvailableStock = Math.Max(available, 0m)
            });
        }

        // The stored LastChangedTicks is passed back as BaseServerVersion. Payment splits are
        // rebuilt by ReturnPaymentMethods.Restore from the saved JSON, the payment type and the
        // total.
        return new PurchaseReturnFormData
        {
            Model = new PurchaseReturnEditModel
            {
                LocalId = item.LocalId,
                ServerId = item.ServerId,
                BaseServerVersion = item.LastChangedTicks,
                ReturnDate = item.ReturnDate,
                SupplierId = item.SupplierId,
                WarehouseId = item.WarehouseId,
                ReturnTax = item.ReturnTax,
                Discount = item.Discount,
                ShippingCost = item.ShippingCost,
                TotalCost = item.TotalCost,
                RefundedAmount = item.RefundedAmount,
                Balance = item.Balance,
                Status = item.Status,
                PaymentStatus = item.PaymentStatus,
                PaymentType = item.PaymentType,
                PaymentSplits = ReturnPaymentMethods.Restore(item.PaymentSplitsJson, item.PaymentType, item.TotalCost),
                Note = item.Note,
                Details = editDetails
            },
            Suppliers = suppliers,
            Warehouses = warehouses,
            PaymentMethods = paymentMethods,
            BankAccounts = bankAccounts
        };
    }

    /// <summary>
    /// Lists up to limit undeleted products with a positive server id, matched by name or code,
    /// each with the stock available in warehouseId. When purchaseReturnLocalId names a return
    /// being edited, that return's unacknowledged effect for the product and warehouse is taken out
    /// of the stock figure, as in GetFormDataAsync.
    /// </summary>
    public async Task<List<PurchaseReturnProductOption>> SearchProductsAsync(
        string? search,
        int warehouseId,
        int limit = 25,
        string? purchaseReturnLocalId = null)
    {
        
        // Zero means no warehouse has been chosen yet, so nothing is offered.
        if (warehouseId == 0)
        {
            return new List<PurchaseReturnProductOption>();
        }

        // Keeps the page between 1 and 50 rows: 0 becomes 1 and 100 becomes 50.
        limit = Math.Clamp(limit, 1, 50);

        var db = await _localDatabase.GetConnectionAsync();

        // An id with no local warehouse row also yields an empty list, rather than products
        // showing zero stock.
        var warehouseExists = await db.Table<LocalWarehouse>()
            .Where(x => x.ServerId == warehouseId)
            .CountAsync();

        if (warehouseExists == 0)
        {
            return new List<PurchaseReturnProductOption>();
        }

        List<LocalProduct> products;

        // A blank search lists the first products in name order.
        if (string.IsNullOrWhiteSpace(search))
        {
            products = await db.QueryAsync<LocalProduct>(
                """
                SELECT * FROM Products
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
            // The columns are lowered in SQL and the term in code, so the match ignores case.
            // Wrapping the term in % matches it anywhere: "ab" becomes "%ab%". A % or _ typed by
            // the user also acts as a LIKE wildcard.
            var term = "%" + search.Trim().ToLowerInvariant() + "%";

            products = await db.QueryAsync<LocalProduct>(
                """
                SELECT * FROM Products
                WHERE IsDeletedLocally = 0
                  AND ServerId IS NOT NULL
                  AND ServerId > 0
                  AND (LOWER(Name) LIKE ? OR LOWER(Code) LIKE ?)
                ORDER BY Name
                LIMIT ?
                """,
                term,
                term,
                limit);
        }

        var units = await db.Table<LocalUnit>().ToListAsync();

        var unitMap = units
            .GroupBy(x => x.ServerId)
            .ToDictionary(x => x.Key, x => x.First().UnitName);

        var result = new List<PurchaseReturnProductOption>();

        // The SQL already excludes missing or non-positive server ids; repeating the check lets
        // Value below be read without a null case.
        foreach (var product in products.Where(x => x.ServerId is > 0))
        {
            var productId = product.ServerId!.Value;

            // One stock query per product, for the requested warehouse only.
            var stock = await db.Table<LocalStockBalance>()
                .Where(x =>
                    x.ProductId == productId &&
                    x.LocationType == "Warehouse" &&
                    x.LocationId == warehouseId)
                .FirstOrDefaultAsync();

            var available = stock?.AvailableQuantity ?? 0m;

            if (!string.IsNullOrWhiteSpace(purchaseReturnLocalId))
            {
                var sourceEffect = await db.Table<LocalPurchaseReturnStockEffect>()
                    .Where(x =>
                        x.PurchaseReturnLocalId == purchaseReturnLocalId &&
                        x.ProductId == productId &&
                        x.WarehouseId == warehouseId)
                    .FirstOrDefaultAsync();

                if (sourceEffect is not null && !sourceEffect.IsAcknowledged)
                {
                    available -= sourceEffect.Delta;
                }
            }

            // Available stock is floored at zero.
            result.Add(new PurchaseReturnProductOption
            {
                ProductId = productId,
                Name = product.Name,
                Code = product.Code,
                UnitName = unitMap.GetValueOrDefault(product.UnitId, string.Empty),
                ProductCost = product.ProductCost,
                AvailableStock = Math.Max(available, 0m)
            });
        }

        return result;
    }

    /// <summary>
    /// Validates the model and writes it as a new or updated local return, returning the message of
    /// the first rule broken. A model with a LocalId must match an undeleted stored return, and one
    /// without creates a new return. Nothing is written until every check passes. The writes then
    /// run in one transaction, so a failure leaves the store unchanged and yields a generic failure
    /// result.
    /// </summary>
    public async Task<PurchaseReturnSaveResult> SaveAsync(
        PurchaseReturnEditModel model)
    {
        if (model is null)
        {
            return PurchaseReturnSaveResult.Fail("Invalid Purchase Return data.");
        }

        var db = await _localDatabase.GetConnectionAsync();

        LocalPurchaseReturn? existing = null;

        if (!string.IsNullOrWhiteSpace(model.LocalId))
        {
            existing = await db.Table<LocalPurchaseReturn>()
                .Where(x => x.LocalId == model.LocalId && !x.IsDeletedLocally)
                .FirstOrDefaultAsync();

            if (existing is null)
            {
                return PurchaseReturnSaveResult.Fail(
                    "Purchase Return not found.");
            }
        }

        // Lines are read before the transaction deletes them. ApplyStockEffectsForSave uses them
        // as the baseline when no effect rows exist yet.
        var existingDetails = existing is null
            ? new List<LocalPurchaseReturnDetail>()
            : await db.Table<LocalPurchaseReturnDetail>()
                .Where(x => x.PurchaseReturnLocalId == existing.LocalId)
                .ToListAsync();

        SyncQueueItem? existingQueue = null;

        if (existing is not null)
        {
            // Any acknowledged stock effect of this return stops the edit here.
            // ApplyStockEffectsForSave repeats the same check inside the transaction.
            var unresolvedStockEffect = await db.Table<LocalPurchaseReturnStockEffect>()
                .Where(x =>
                    x.PurchaseReturnLocalId == existing.LocalId &&
                    x.IsAcknowledged)
                .CountAsync();

            if (unresolvedStockEffect > 0)
            {
                return PurchaseReturnSaveResult.Fail(
                    "This Purchase Return was synchronized but Stock refresh is still pending. Synchronize again before editing.");
            }

            // The same rule applies to the supplier balance effect.
            var unresolvedSupplierEffect = await db.Table<LocalPurchaseReturnSupplierEffect>()
                .Where(x =>
                    x.PurchaseReturnLocalId == existing.LocalId &&
                    x.IsAcknowledged)
                .CountAsync();

            if (unresolvedSupplierEffect > 0)
            {
                return PurchaseReturnSaveResult.Fail(
                    "This Purchase Return was synchronized but Supplier balance refresh is still pending. Synchronize again before editing.");
            }

            // Queue items hold the return's LocalId only inside their JSON, so every
            // PurchaseReturn item is deserialized and compared, and payloads that fail to parse
            // are skipped. Only Pending or NeedsReview items qualify, and the first match wins.
            var allQueueItems = await db.Table<SyncQueueItem>()
                .Where(x => x.Module == "PurchaseReturn")
                .ToListAsync();

            foreach (var queueItem in allQueueItems)
            {
                if (queueItem.Status is not ("Pending" or "NeedsReview"))
                {
                    continue;
                }

                try
                {
                    var payload = JsonSerializer.Deserialize<PurchaseReturnPendingPayload>(queueItem.PayloadJson);

                    if (payload is not null && payload.LocalId == existing.LocalId)
                    {
                        existingQueue = queueItem;
                        break;
                    }
                }
                catch
                {
                }
            }

            // A Pending item the sync has already tried blocks the edit. A NeedsReview item may be
            // edited and is reset to Pending below.
            if (existingQueue is not null &&
                existingQueue.AttemptCount > 0 &&
                existingQueue.Status != "NeedsReview")
            {
                return PurchaseReturnSaveResult.Fail(
                    "This Purchase Return already has a server sync attempt. Synchronize it before editing again.");
            }
        }

        // Once saved, a return keeps its supplier and warehouse; the model's values are used only
        // for a new return.
        var supplierId = existing?.SupplierId ?? model.SupplierId;
        var warehouseId = existing?.WarehouseId ?? model.WarehouseId;
        // Blank statuses fall back to Completed and Pending; unknown values become null and fail
        // below.
        var status = Normalize(model.Status, AllowedStatuses, "Completed");

        var paymentStatus = Normalize(
            model.PaymentStatus,
            AllowedPaymentStatuses,
            "Pending");

        // Each chosen payment method must be enabled now or already be on this return's last save,
        // so a method disabled since then can be kept. The accepted list is stored joined with ",
        // ". An empty or rejected choice gives null and fails as an invalid payment type.
        var selectedMethods = ReturnPaymentMethods.Split(model.PaymentType);
        var enabledMethodList = await db.Table<LocalPaymentMethod>().Where(x => x.IsEnabled).ToListAsync();
        var enabledMethods = enabledMethodList.Select(x => ReturnPaymentMethods.Normalize(x.PaymentMethodName)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var previousMethods = ReturnPaymentMethods.Split(existing?.PaymentType);
        var paymentType = selectedMethods.Count > 0 &&
                          selectedMethods.All(x => enabledMethods.Contains(x) || previousMethods.Contains(x, StringComparer.OrdinalIgnoreCase))
            ? string.Join(", ", selectedMethods)
            : null;

        // Checks run in this order and the first failure is returned; a default date means none
        // was set.
        if (model.ReturnDate == default)
        {
            return PurchaseReturnSaveResult.Fail(
                "Return Date is required.");
        }

        if (supplierId == 0)
        {
            return PurchaseReturnSaveResult.Fail(
                "Please select a Supplier.");
        }

        if (warehouseId == 0)
        {
            return PurchaseReturnSaveResult.Fail(
                "Please select a Warehouse.");
        }

        if (status is null)
        {
            return PurchaseReturnSaveResult.Fail(
                "Invalid Purchase Return status.");
        }

        if (paymentStatus is null)
        {
            return PurchaseReturnSaveResult.Fail(
                "Invalid Payment Status.");
        }

        if (paymentType is null)
        {
            return PurchaseReturnSaveResult.Fail(
                "Invalid Payment Type.");
        }

        // ReturnTax is a percentage, while Discount and ShippingCost are amounts; each must be
        // zero or more.
        if (model.ReturnTax < 0 ||
            model.Discount < 0 ||
            model.ShippingCost < 0)
        {
            return PurchaseReturnSaveResult.Fail(
                "Purchase Return totals cannot contain negative values.");
        }

        // The limit counts the raw note, before Clean trims it.
        if (model.Note?.Length > 500)
        {
            return PurchaseReturnSaveResult.Fail(
                "Note cannot exceed 500 characters.");
        }

        if (model.Details.Count == 0)
        {
            return PurchaseReturnSaveResult.Fail(
                "You must add at least one Product before saving.");
        }

        // Each product may appear on one line only, which keeps the stock effects at one row per
        // product.
        var distinctProducts = model.Details
            .GroupBy(x => x.ProductId)
            .Any(g => g.Count() > 1);

        if (distinctProducts)
        {
            return PurchaseReturnSaveResult.Fail(
                "The same Product cannot be added more than once.");
        }

        // The supplier and warehouse ids must match rows held offline, by server id.
        var supplierExists = await db.Table<LocalSupplier>()
            .Where(x => x.ServerId == supplierId && !x.IsDeletedLocally)
            .CountAsync();

        if (supplierExists == 0)
        {
            return PurchaseReturnSaveResult.Fail(
                "Selected Supplier is not available offline.");
        }

        var warehouseExists = await db.Table<LocalWarehouse>()
            .Where(x => x.ServerId == warehouseId)
            .CountAsync();

        if (warehouseExists == 0)
        {
            return PurchaseReturnSaveResult.Fail(
                "Selected Warehouse is not available offline.");
        }

        // Only undeleted products with a positive server id may be returned.
        var allProducts = await db.Table<LocalProduct>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync();

        var productIds = allProducts
            .Where(x => x.ServerId is > 0)
            .Select(x => x.ServerId!.Value)
            .ToHashSet();

        // These are the effects already recorded for this return, one per product. They are used
        // to add back the return's own unacknowledged quantity in the stock check.
        var allEffects = existing is null
            ? new List<LocalPurchaseReturnStockEffect>()
            : await db.Table<LocalPurchaseReturnStockEffect>()
                .Where(x => x.PurchaseReturnLocalId == existing.LocalId)
                .ToListAsync();

        var existingEffectMap = allEffects
            .GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, x => x.First());

        var canonicalDetails = new List<PurchaseReturnPendingDetailPayload>();

        foreach (var line in model.Details)
        {
            if (line.ProductId <= 0 ||
                !productIds.Contains(line.ProductId))
            {
                return PurchaseReturnSaveResult.Fail(
                    "One or more selected Products are not available offline.");
            }

            if (line.Quantity < 1)
            {
                return PurchaseReturnSaveResult.Fail(
                    "Quantity must be at least 1 for every Product.");
            }

            if (line.NetUnitCost < 0 ||
                line.Discount < 0 ||
                line.Tax < 0)
            {
                return PurchaseReturnSaveResult.Fail(
                    "Product cost, discount and tax cannot be negative.");
            }

            // Stock is checked in the return's warehouse, with this return's own unacknowledged
            // delta removed as in GetFormDataAsync. For example, a balance of 2 with delta -3
            // allows a quantity up to 5.
            var warehouseStock = await db.Table<LocalStockBalance>()
                .Where(x =>
                    x.ProductId == line.ProductId &&
                    x.LocationType == "Warehouse" &&
                    x.LocationId == warehouseId)
                .FirstOrDefaultAsync();

            var available = warehouseStock?.AvailableQuantity ?? 0m;

            if (existingEffectMap.TryGetValue(line.ProductId, out var previousEffect) &&
                !previousEffect.IsAcknowledged)
            {
                available -= previousEffect.Delta;
            }

            if (line.Quantity > available)
            {
                return PurchaseReturnSaveResult.Fail(
                    $"Return quantity for {line.ProductName} cannot exceed available Warehouse stock ({available:0.##}).");
            }

            // Tax is a percentage of the line amount and Discount a fixed amount; the result is
            // floored at zero and rounded. Quantity 3 at cost 10 gives 30; minus discount 2, plus
            // 5% tax of 30 (1.5), gives 29.50.
            var lineAmount = line.Quantity * line.NetUnitCost;

            var lineSubtotal = RoundMoney(
                Math.Max(
                    lineAmount - line.Discount +
                    ((line.Tax / 100m) * lineAmount),
                    0m));

            // Lines without a LocalId get a new one. Serial numbers are trimmed or nulled, and
            // money values are rounded to two places.
            canonicalDetails.Add(new PurchaseReturnPendingDetailPayload
            {
                LocalId = string.IsNullOrWhiteSpace(line.LocalId)
                    ? Guid.NewGuid().ToString("N")
                    : line.LocalId,

                ServerId = line.ServerId,
                ProductId = line.ProductId,
                SerialNo = Clean(line.SerialNo),
                NetUnitCost = RoundMoney(line.NetUnitCost),
                Quantity = line.Quantity,
                Discount = RoundMoney(line.Discount),
                Tax = RoundMoney(line.Tax),
                Subtotal = lineSubtotal
            });
        }

        // The header total works the same way on the sum of subtotals. A sum of 29.50, plus 10%
        // tax (2.95), minus discount 1, plus shipping 5 gives 36.45, floored at zero.
        var productAmount = canonicalDetails.Sum(x => x.Subtotal);

        var totalCost = RoundMoney(
            Math.Max(
                productAmount +
                ((model.ReturnTax / 100m) * productAmount) -
                model.Discount +
                model.ShippingCost,
                0m));

        // A new return must have a positive total; an edited one may fall to zero.
        if (existing is null &&
            (totalCost <= 0 ||
             !canonicalDetails.Any(x => x.Quantity >= 1)))
        {
            return PurchaseReturnSaveResult.Fail(
                "Return quantity must be at least 1 and Total Cost greater than 0.");
        }

        // One split is built per chosen method, in the chosen order. The model's split with a
        // matching normalized name is reused, otherwise a new split carrying only the method name
        // is made. The names are then rewritten in normalized form.
        var paymentSplits = selectedMethods.Select(method =>
        {
            var item = model.PaymentSplits.FirstOrDefault(x => string.Equals(ReturnPaymentMethods.Normalize(x.PaymentMethodName), method, StringComparison.OrdinalIgnoreCase));
            return item ?? new ReturnPaymentSplit { PaymentMethodName = method };
        }).ToList();
        foreach (var split in paymentSplits)
        {
            split.PaymentMethodName = ReturnPaymentMethods.Normalize(split.PaymentMethodName);
        }

        // A single Cash split always takes the full total, whatever amount the form sent.
        if (paymentSplits.Count == 1 && paymentSplits[0].PaymentMethodName.Equals("Cash", StringComparison.OrdinalIgnoreCase))
        {
            paymentSplits[0].Amount = totalCost;
        }
        // Every Bank Transfer split needs a bank account id that exists locally.
        var bankIds = (await db.Table<LocalBankAccount>().ToListAsync()).Select(x => x.ServerId).ToHashSet();
        if (paymentSplits.Any(x => x.PaymentMethodName.Equals("Bank Transfer", StringComparison.OrdinalIgnoreCase) && (!x.BankAccountId.HasValue || !bankIds.Contains(x.BankAccountId.Value))))
        {
            return PurchaseReturnSaveResult.Fail("Select a Bank Account for Bank Transfer.");
        }
        // When marked Received, every split must be positive and together they must match the
        // total within 0.01. For a total of 36.45, splits of 20 and 16.44 pass, while 20 and 16.40
        // fail.
        if (paymentStatus == "Received")
        {
            if (paymentSplits.Any(x => x.Amount <= 0) || Math.Abs(paymentSplits.Sum(x => x.Amount) - totalCost) > 0.01m)
            {
                return PurchaseReturnSaveResult.Fail("Payment split amounts must equal Total Cost and be greater than 0.");
            }
        }
        // Received refunds the whole total, and Pending leaves it all as balance; no partial state
        // is stored.
        var refundedAmount = paymentStatus == "Received" ? totalCost : 0m;
        var balance = paymentStatus == "Received" ? 0m : totalCost;

        // Record times use local time, while queue times below use UTC.
        var now = DateTime.Now;
        var localId = existing?.LocalId ?? Guid.NewGuid().ToString("N");
        var userId = _authSession.UserId;
        // Falls back to the email and then to "Unknown" when no name is set.
        var userName = _authSession.Current?.FullName ?? _authSession.Current?.Email ?? "Unknown";

        // The full row is rebuilt, so Update writes every column from this object. AddedDateTime
        // and LastChangedTicks keep their stored values, while AddedById and AddedByName take the
        // current user on every save.
        var item = new LocalPurchaseReturn
        {
            LocalId = localId,
            ServerId = existing?.ServerId,
            ReturnDate = model.ReturnDate.Date,
            SupplierId = supplierId,
            WarehouseId = warehouseId,
            ReturnTax = RoundMoney(model.ReturnTax),
            Discount = RoundMoney(model.Discount),
            ShippingCost = RoundMoney(model.ShippingCost),
            TotalCost = totalCost,
            RefundedAmount = refundedAmount,
            Balance = balance,
            Status = status,
            PaymentStatus = paymentStatus,
            PaymentType = paymentType,
            PaymentSplitsJson = JsonSerializer.Serialize(paymentSplits),
            Note = Clean(model.Note),
            AddedDateTime = existing?.AddedDateTime ?? now,
            UpdatedDateTime = existing is null ? null : now,
            AddedById = userId,
            AddedByName = userName,
            IsDeletedLocally = false,
            LastChangedTicks = existing?.LastChangedTicks ?? 0
        };

        // The queued payload mirrors the saved row and its lines. BaseServerVersion is the stored
        // LastChangedTicks, or 0 for a new return.
        var pendingPayload = new PurchaseReturnPendingPayload
        {
            LocalId = item.LocalId,
            ServerId = item.ServerId,
            BaseServerVersion = item.LastChangedTicks,
            ReturnDate = item.ReturnDate,
            SupplierId = item.SupplierId,
            WarehouseId = item.WarehouseId,
            ReturnTax = item.ReturnTax,
            Discount = item.Discount,
            ShippingCost = item.ShippingCost,
            TotalCost = item.TotalCost,
            RefundedAmount = item.RefundedAmount,
            Balance = item.Balance,
            Status = item.Status,
            PaymentStatus = item.PaymentStatus,
            PaymentType = item.PaymentType,
            PaymentSplits = paymentSplits,
            Note = item.Note,
            Details = canonicalDetails
        };

        // A return with a positive server id is sent as an update and any other as a create, even
        // when an unsynced queued return is edited.
        var operationType = item.ServerId is > 0
            ? "Update"
            : "Create";

        var payloadJson = JsonSerializer.Serialize(pendingPayload);

        // Every write below shares one transaction. An exception from any step, including the
        // acknowledged-effect checks in the helpers, rolls all of it back, and the catch returns
        // one generic message.
        try
        {
            await db.RunInTransactionAsync(connection =>
            {
                if (existing is null)
                {
                    connection.Insert(item);
                }
                else
                {
                    connection.Update(item);
                }

                // Lines are replaced wholesale: old rows are deleted and the canonical lines
                // inserted, keeping their LocalIds and server ids.
                connection.Execute(
                    "DELETE FROM PurchaseReturnDetails WHERE PurchaseReturnLocalId = ?",
                    item.LocalId);

                foreach (var detail in canonicalDetails)
                {
                    connection.Insert(new LocalPurchaseReturnDetail
                    {
                        LocalId = detail.LocalId,
                        ServerId = detail.ServerId,
                        PurchaseReturnLocalId = item.LocalId,
                        ProductId = detail.ProductId,
                        SerialNo = detail.SerialNo,
                        NetUnitCost = detail.NetUnitCost,
                        Quantity = detail.Quantity,
                        Discount = detail.Discount,
                        Tax = detail.Tax,
                        Subtotal = detail.Subtotal
                    });
                }

                // Effects are applied after the lines are written and compare against the pre-save
                // lines captured earlier.
                ApplyStockEffectsForSave(
                    connection,
                    item,
                    existing,
                    existingDetails,
                    canonicalDetails);

                ApplySupplierEffectForSave(
                    connection,
                    item,
                    existing);

                // An item found earlier is overwritten and its attempts reset, so one return keeps
                // a single queue entry; otherwise a new item is added.
                if (existingQueue is not null)
                {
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
                    connection.Insert(new SyncQueueItem
                    {
                        OperationId = Guid.NewGuid().ToString("N"),
                        Module = "PurchaseReturn",
                        OperationType = operationType,
                        PayloadJson = payloadJson,
                        Status = "Pending",
                        AttemptCount = 0,
                        CreatedAtUtc = DateTime.UtcNow
                    });
                }
            });
        }
        catch
        {
            return PurchaseReturnSaveResult.Fail(
                "Unable to save Purchase Return locally.");
        }

        return PurchaseReturnSaveResult.Ok(
            item.LocalId,
            operationType);
    }

    /// <summary>
    /// Records, per product, the stock change this return makes against a baseline. Only the part
    /// not already added by earlier saves goes to the pending stock. A Completed return contributes
    /// minus its quantity, and any other status contributes zero. The baseline comes from existing
    /// effect rows when there are any, otherwise from the stored return and its lines if it has a
    /// server id; a return without one has an empty baseline.
    /// </summary>
    private static void ApplyStockEffectsForSave(
        SQLiteConnection connection,
        LocalPurchaseReturn item,
        LocalPurchaseReturn? existing,
        IReadOnlyList<LocalPurchaseReturnDetail> existingDetails,
        IReadOnlyList<PurchaseReturnPendingDetailPayload> newDetails)
    {
        var previousEffects = connection.Table<LocalPurchaseReturnStockEffect>()
            .Where(x => x.PurchaseReturnLocalId == item.LocalId)
            .ToList();

        // Throwing here aborts the surrounding transaction.
        if (previousEffects.Any(x => x.IsAcknowledged))
        {
            throw new InvalidOperationException(
                "Purchase Return Stock is awaiting server refresh.");
        }

        var effectByProduct = previousEffects
            .GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, x => x.First());

        var hadServerDocument = existing?.ServerId is > 0;

        Dictionary<int, decimal> oldBaselineQuantities;
        bool oldBaselineCompleted;

        // Stored effects keep the baseline recorded when they were first written, so repeated
        // local edits compare against it rather than against the previous local save.
        // BaseWasCompleted is read from the first row. Products with a zero base are left out of
        // the map and read back as zero.
        if (previousEffects.Count > 0)
        {
            oldBaselineCompleted = previousEffects[0].BaseWasCompleted;

            oldBaselineQuantities = previousEffects
                .Where(x => x.BaseQuantity > 0)
                .GroupBy(x => x.ProductId)
                .ToDictionary(
                    x => x.Key,
                    x => x.First().BaseQuantity);
        }
        else
        {
            // With no effects, the baseline is the stored return: its status and its line
            // quantities summed by product.
            oldBaselineCompleted = hadServerDocument &&
                                   string.Equals(
                                       existing!.Status,
                                       "Completed",
                                       StringComparison.OrdinalIgnoreCase);

            oldBaselineQuantities = hadServerDocument
                ? existingDetails
                    .GroupBy(x => x.ProductId)
                    .ToDictionary(
                        x => x.Key,
                        x => x.Sum(v => (decimal)v.Quantity))
                : new Dictionary<int, decimal>();
        }

        var newQuantities = newDetails
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                x => x.Key,
                x => x.Sum(v => (decimal)v.Quantity));

        var newIsCompleted = string.Equals(
            item.Status,
            "Completed",
            StringComparison.OrdinalIgnoreCase);

        // Every product in the baseline, the new lines or an old effect is visited, so products
        // removed from the return are reversed too.
        var allProductIds = oldBaselineQuantities.Keys
            .Concat(newQuantities.Keys)
            .Concat(effectByProduct.Keys)
            .Distinct()
            .ToList();

        foreach (var productId in allProductIds)
        {
            effectByProduct.TryGetValue(productId, out var existingEffect);

            var previousDelta = existingEffect?.Delta ?? 0m;

            var oldBase = oldBaselineQuantities.GetValueOrDefault(productId, 0m);
            var newBase = newQuantities.GetValueOrDefault(productId, 0m);

            var oldContribution = oldBaselineCompleted
                ? -oldBase
                : 0m;

            var newContribution = newIsCompleted
                ? -newBase
                : 0m;

            // Against a server document the delta is the difference from the baseline; otherwise
            // it is the whole new contribution. A baseline of Completed 5 edited to Completed 8
            // gives -8 - (-5) = -3. With an earlier stored delta of -1, the batch added to pending
            // stock is -2.
            var totalDelta = hadServerDocument
                ? newContribution - oldContribution
                : newContribution;

            var batchDelta = totalDelta - previousDelta;

            // Called for every product, even when the batch is zero.
            PurchaseReturnLocalService.AddStockPendingDelta(
                connection,
                productId,
                item.WarehouseId,
                batchDelta);

            // A product absent from both the baseline and the new lines, with no net change, drops
            // its effect row; the batch above has already reversed any earlier delta.
            if (oldBase == 0m &&
                newBase == 0m &&
                totalDelta == 0m)
            {
                if (existingEffect is not null)
                {
                    connection.Delete(existingEffect);
                }

                continue;
            }

            // New effects are keyed by return, product and warehouse.
            var effect = existingEffect ?? new LocalPurchaseReturnStockEffect
            {
                EffectKey = LocalPurchaseReturnStockEffect.BuildKey(
                    item.LocalId,
                    productId,
                    item.WarehouseId),

                PurchaseReturnLocalId = item.LocalId,
                ProductId = productId,
                WarehouseId = item.WarehouseId
            };

            // The row stores the cumulative delta and the baseline, and is marked unacknowledged
            // so the stock reads in this class subtract it.
            effect.Delta = totalDelta;
            effect.BaseQuantity = oldBase;
            effect.BaseWasCompleted = oldBaselineCompleted;
            effect.IsServerBackedBaseline = hadServerDocument;

            effect.PreviousDelta = null;
            effect.IsAcknowledged = false;
            effect.UpdatedAtUtc = DateTime.UtcNow;

            connection.InsertOrReplace(effect);
        }
    }

    /// <summary>
    /// Tracks how this return changes the supplier balance: a Pending payment counts its total
    /// cost, and a Received one counts nothing. As with stock, the stored effect keeps the baseline
    /// and the cumulative delta. Only the difference from the previously stored delta is added to
    /// the pending supplier balance. A baseline of total 100 Pending saved as Received gives 0 -
    /// 100 = -100.
    /// </summary>
    private static void ApplySupplierEffectForSave(
        SQLiteConnection connection,
        LocalPurchaseReturn item,
        LocalPurchaseReturn? existing)
    {
        var previousEffect = connection.Table<LocalPurchaseReturnSupplierEffect>()
            .FirstOrDefault(x => x.PurchaseReturnLocalId == item.LocalId);

        if (previousEffect?.IsAcknowledged == true)
        {
            throw new InvalidOperationException(
                "Purchase Return Supplier balance is awaiting server refresh.");
        }

        var previousDeltaAmount = previousEffect?.Delta ?? 0m;

        var hadServerDocument = existing?.ServerId is > 0;
        // The baseline comes from the stored effect when present, otherwise from the stored return
        // if it has a server id, else total 0 and Pending.
        var oldTotal = previousEffect?.BaseTotalCost ??
                       (hadServerDocument ? existing!.TotalCost : 0m);
        var oldStatus = previousEffect?.BasePaymentStatus ??
                        (hadServerDocument ? existing!.PaymentStatus : "Pending");

        // The old amount counts only for a return with a server id; one without has no earlier
        // contribution.
        var oldContribution = hadServerDocument &&
                              string.Equals(oldStatus, "Pending", StringComparison.OrdinalIgnoreCase)
            ? oldTotal
            : 0m;

        var newContribution = string.Equals(
            item.PaymentStatus,
            "Pending",
            StringComparison.OrdinalIgnoreCase)
            ? item.TotalCost
            : 0m;

        var baseTotalDelta = hadServerDocument
            ? newContribution - oldContribution
            : newContribution;

        var batchDelta = baseTotalDelta - previousDeltaAmount;

        PurchaseReturnLocalService.AddSupplierPendingDelta(
            connection,
            item.SupplierId,
            batchDelta);

        // One row is kept per return, and its supplier id is refreshed on every save.
        previousEffect ??= new LocalPurchaseReturnSupplierEffect
        {
            PurchaseReturnLocalId = item.LocalId
        };

        previousEffect.SupplierId = item.SupplierId;
        previousEffect.Delta = baseTotalDelta;
        previousEffect.BaseTotalCost = oldTotal;
        previousEffect.BasePaymentStatus = oldStatus;
        previousEffect.IsServerBackedBaseline = hadServerDocument;
        previousEffect.PreviousDelta = null;
        previousEffect.IsAcknowledged = false;
        previousEffect.UpdatedAtUtc = DateTime.UtcNow;

        connection.InsertOrReplace(previousEffect);
    }

    /// <summary>
    /// Maps a value to the allowed entry's casing, using fallback when the value is blank. "
    /// completed " gives "Completed", and "Draft" gives null.
    /// </summary>
    private static string? Normalize(
    string? value,
    HashSet<string> allowed,
    string fallback)
    {
        var clean = string.IsNullOrWhiteSpace(value)
            ? fallback
            : value.Trim();

        return allowed.FirstOrDefault(x =>
            string.Equals(x, clean, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims text and turns blank or whitespace-only input into null.
    /// </summary>
    private static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Rounds to two places with halves away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value)
    {
        return Math.Round(
            value,
            2,
            MidpointRounding.AwayFromZero);
    }
}
