/*
 * Runs the point-of-sale screen against the local SQLite store so sales can be made offline and
 * synchronized later. Lookup methods feed pickers and the product grid from cached customers,
 * stores, categories, products and stock balances, using raw SQL or table queries.
 * CompleteSaleAsync validates a cart, prices each line and checks the payments. It then writes, in
 * one transaction, the sale, its details, stock and customer effect rows, and a pending POS sync
 * queue item that carries a JSON payload. DeleteSaleAsync either erases a never-attempted local
 * sale by reversing those effects, or soft-deletes a server-backed sale and queues a Delete.
 */
using System.Linq.Expressions;
using System.Text.Json;
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Pos;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Sale;

namespace Mirelin.Maui.Services.Pos;

/// <summary>
/// Held carts are visible only through the instance that holds them, since the list is an instance
/// field.
/// </summary>
public sealed class PosLocalService
{
    /// <summary>
    /// Source of the SQLite connection; every query method asks it for a connection before running.
    /// </summary>
    private readonly LocalDatabase _localDatabase;
    /// <summary>
    /// Supplies the cashier identity written on the sale, plus the role and permission checks that
    /// decide whether a cart price may override the catalogue price.
    /// </summary>
    private readonly AuthSession _authSession;

    // Held invoices are kept in memory only.
    private readonly List<PosHeldInvoiceModel> _heldInvoices = [];

    /// <summary>
    /// Only stores both dependencies; no connection is opened until a query runs.
    /// </summary>
    public PosLocalService(
        LocalDatabase localDatabase,
        AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Returns the first settings row, or null when the table is empty; CompleteSaleAsync and
    /// DeleteSaleAsync read the same row for the closing time and the bonus switch.
    /// </summary>
    public async Task<LocalDefaultSetting?> GetDefaultSettingAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return await db.Table<LocalDefaultSetting>()
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Feeds the customer picker with at most take non-deleted customers, keeping the selected
    /// customer at the top even when it does not match the search.
    /// </summary>
    public async Task<List<LocalCustomer>> GetCustomersAsync(
        string? search = null,
        int take = 50,
        int? selectedId = null)
    {
        var db = await _localDatabase.GetConnectionAsync();
        search = search?.Trim();
        // A take outside 1..100 is pulled into range, so 0 becomes 1 and 500 becomes 100.
        take = Math.Clamp(take, 1, 100);
        // A search of "  ab " is trimmed to "ab" and becomes "%ab%", which is matched against
        // name, phone and email; with no search the pattern is built but never bound.
        var pattern = "%" + search + "%";

        // Without a search, the order is the selected id first, then ServerId 1, then the rest by
        // name; a null selectedId binds 0. With a search, the trailing OR ServerId=? lets the
        // selected customer past the filter and the CASE sorts it first, which is why the id is
        // bound twice.
        return string.IsNullOrWhiteSpace(search)
            ? await db.QueryAsync<LocalCustomer>(
                """
                SELECT * FROM Customers WHERE IsDeletedLocally=0
                ORDER BY CASE WHEN ServerId=? THEN 0 WHEN ServerId=1 THEN 1 ELSE 2 END, Name LIMIT ?
                """,
                selectedId ?? 0,
                take)
            : await db.QueryAsync<LocalCustomer>(
                """
                SELECT * FROM Customers WHERE IsDeletedLocally=0 AND ((Name LIKE ? COLLATE NOCASE OR
                PhoneNumber LIKE ? COLLATE NOCASE OR COALESCE(Email,'') LIKE ? COLLATE NOCASE) OR ServerId=?)
                ORDER BY CASE WHEN ServerId=? THEN 0 ELSE 1 END, Name LIMIT ?
                """,
                pattern,
                pattern,
                pattern,
                selectedId ?? 0,
                selectedId ?? 0,
                take);
    }

    /// <summary>
    /// Same shape as the customer lookup, applied to stores: trimmed search, take clamped to
    /// 1..100, and the selected store kept in the results and sorted first.
    /// </summary>
    public async Task<List<LocalStore>> GetStoresAsync(
        string? search = null,
        int take = 25,
        int? selectedId = null)
    {
        var db = await _localDatabase.GetConnectionAsync();
        search = search?.Trim();
        take = Math.Clamp(take, 1, 100);
        var pattern = "%" + search + "%";

        // Arguments must follow placeholder order: the pattern, then selectedId for the filter and
        // again for the ORDER BY, then the limit.
        return string.IsNullOrWhiteSpace(search)
            ? await db.QueryAsync<LocalStore>(
                "SELECT * FROM Stores ORDER BY CASE WHEN ServerId=? THEN 0 ELSE 1 END, StoreName LIMIT ?",
                selectedId ?? 0,
                take)
            : await db.QueryAsync<LocalStore>(
                """
                SELECT * FROM Stores WHERE (StoreName LIKE ? COLLATE NOCASE OR
                ServerId=?) ORDER BY CASE WHEN ServerId=? THEN 0 ELSE 1 END, StoreName LIMIT ?
                """,
                pattern,
                selectedId ?? 0,
                selectedId ?? 0,
                take);
    }

    /// <summary>
    /// Non-deleted categories for the category filter, sorted by name.
    /// </summary>
    public async Task<List<LocalCategory>> GetCategoriesAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return await db.Table<LocalCategory>()
            .Where(x => !x.IsDeletedLocally)
            .OrderBy(x => x.CategoryName)
            .ToListAsync();
    }

    /// <summary>
    /// Only enabled methods; ValidatePaymentsAsync applies the same filter, so a method missing
    /// here is also rejected at checkout.
    /// </summary>
    public async Task<List<LocalPaymentMethod>> GetPaymentMethodsAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return await db.Table<LocalPaymentMethod>()
            .Where(x => x.IsEnabled)
            .OrderBy(x => x.PaymentMethodName)
            .ToListAsync();
    }

    /// <summary>
    /// All cached bank accounts by name; ValidatePaymentsAsync checks a submitted account id
    /// against this same table.
    /// </summary>
    public async Task<List<LocalBankAccount>> GetBankAccountsAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return await db.Table<LocalBankAccount>()
            .OrderBy(x => x.Name)
            .ToListAsync();
    }

    /// <summary>
    /// Pages the product grid for one store. The inner join means only products with a stock
    /// balance row at that store appear, and unlike the search path, zero or negative stock is not
    /// filtered out.
    /// </summary>
    public async Task<List<PosProductCardModel>> GetProductsAsync(
        int storeId,
        int categoryId = 0,
        int page = 1,
        int pageSize = 50)
    {
        // A missing store yields an empty page without touching the database.
        if (storeId <= 0)
            return [];

        // Page is at least 1 and page size lies in 1..100; page 3 with size 20 gives OFFSET 40.
        page = Math.Max(page, 1);
        pageSize = Math.Clamp(pageSize, 1, 100);

        var db = await _localDatabase.GetConnectionAsync();
        // The category clause is added only for a positive id. categoryId then sits second in the
        // argument array, because its placeholder in the WHERE follows the store id placeholder in
        // the join.
        var categoryClause = categoryId > 0 ? " AND p.CategoryId = ?" : string.Empty;
        var args = categoryId > 0
            ? new object[] { storeId, categoryId, pageSize, ((page - 1) * pageSize) }
            : new object[] { storeId, pageSize, ((page - 1) * pageSize) };

        // Stock is the server quantity plus the local pending delta. Price lock and bonus come
        // from the category row when its AddedDateTime is set and nonzero, otherwise from the
        // CategorySaleRules row, and fall back to 0 when neither exists.
        return await db.QueryAsync<PosProductCardModel>(
            $$"""
            SELECT p.ServerId AS ProductId, p.Name, p.Code, p.ImageUrl,
                   p.ProductCost AS Cost, p.ProductPrice AS Price,
                   (b.ServerQuantity + b.PendingDelta) AS Stock,
                   COALESCE(u.UnitName, '') AS UnitName, p.CategoryId,
                   CASE WHEN c.AddedDateTime IS NOT NULL AND c.AddedDateTime <> 0
                        THEN COALESCE(c.PriceLocked, 0) ELSE COALESCE(r.PriceLocked, 0) END AS PriceLocked,
                   CASE WHEN c.AddedDateTime IS NOT NULL AND c.AddedDateTime <> 0
                        THEN COALESCE(c.BonusPercent, 0) ELSE COALESCE(r.BonusPercent, 0) END AS BonusPercent
            FROM Products p
            INNER JOIN StockBalances b ON b.ProductId = p.ServerId AND b.LocationType = 'Store' AND b.LocationId = ?
            LEFT JOIN Units u ON u.ServerId = p.UnitId
            LEFT JOIN Categories c ON c.ServerId = p.CategoryId
            LEFT JOIN CategorySaleRules r ON r.CategoryId = p.CategoryId
            WHERE p.IsDeletedLocally = 0 AND p.ServerId IS NOT NULL{{categoryClause}}
            ORDER BY p.Name LIMIT ? OFFSET ?
            """,
            args);
    }

    /// <summary>
    /// Text search for the product picker. A missing store, or a term shorter than two characters
    /// after trimming, returns an empty list; results are capped at 30.
    /// </summary>
    public async Task<List<PosProductCardModel>> SearchProductsAsync(string? term, int storeId)
    {
        term = term?.Trim();

        if (string.IsNullOrWhiteSpace(term) || term.Length < 2 || storeId <= 0)
            return [];

        var db = await _localDatabase.GetConnectionAsync();

        return await QueryProductsAsync(db, storeId, term, exactCodeOnly: false, take: 30);
    }

    /// <summary>
    /// Scanner lookup: the trimmed code must equal a product code exactly, and null comes back when
    /// no in-stock product at the store matches.
    /// </summary>
    public async Task<PosProductCardModel?> FindByBarcodeAsync(string? barcode, int storeId)
    {
        barcode = barcode?.Trim();

        if (string.IsNullOrWhiteSpace(barcode) || storeId <= 0)
            return null;

        var db = await _localDatabase.GetConnectionAsync();
        var products = await QueryProductsAsync(db, storeId, barcode, exactCodeOnly: true, take: 1);

        return products.FirstOrDefault();
    }

    /// <summary>
    /// Shared SQL for search and barcode lookup; the WHERE fragment, the ORDER BY fragment and the
    /// argument array all switch together on exactCodeOnly.
    /// </summary>
    private static Task<List<PosProductCardModel>> QueryProductsAsync(
        SQLiteAsyncConnection db,
        int storeId,
        string term,
        bool exactCodeOnly,
        int take)
    {
        // In the barcode path the code must match exactly, ignoring case. Only products with
        // positive stock are returned.
        var contains = "%" + term + "%";
        var prefix = term + "%";
        var nameCode = exactCodeOnly ? "p.Code = ? COLLATE NOCASE" : "(p.Name LIKE ? COLLATE NOCASE OR p.Code LIKE ? COLLATE NOCASE)";
        // Search ranking for the term "ab": a code equal to "AB" ranks 0, a code starting with
        // "ab" ranks 1, a name starting with "ab" ranks 2, and any other contains match ranks 3.
        // Ties are broken by name.
        var order = exactCodeOnly ? "p.Name" : "CASE WHEN p.Code = ? COLLATE NOCASE THEN 0 WHEN p.Code LIKE ? COLLATE NOCASE THEN 1 WHEN p.Name LIKE ? COLLATE NOCASE THEN 2 ELSE 3 END, p.Name";
        // Arguments follow placeholder order: store id for the join, the contains pattern twice
        // for name and code, then term, prefix and prefix for the three ranking tests, then the
        // limit. The barcode path binds only store, term and limit.
        var args = exactCodeOnly ? new object[] { storeId, term, take } : new object[] { storeId, contains, contains, term, prefix, prefix, take };
        return db.QueryAsync<PosProductCardModel>(
            $$"""
            SELECT p.ServerId AS ProductId, p.Name, p.Code, p.ImageUrl,
                   p.ProductCost AS Cost, p.ProductPrice AS Price,
                   (b.ServerQuantity + b.PendingDelta) AS Stock,
                   COALESCE(u.UnitName, '') AS UnitName, p.CategoryId,
                   CASE WHEN c.AddedDateTime IS NOT NULL AND c.AddedDateTime <> 0 THEN COALESCE(c.PriceLocked,0) ELSE COALESCE(r.PriceLocked,0) END AS PriceLocked,
                   CASE WHEN c.AddedDateTime IS NOT NULL AND c.AddedDateTime <> 0 THEN COALESCE(c.BonusPercent,0) ELSE COALESCE(r.BonusPercent,0) END AS BonusPercent
            FROM Products p
            INNER JOIN StockBalances b ON b.ProductId=p.ServerId AND b.LocationType='Store' AND b.LocationId=?
            LEFT JOIN Units u ON u.ServerId=p.UnitId
            LEFT JOIN Categories c ON c.ServerId=p.CategoryId
            LEFT JOIN CategorySaleRules r ON r.CategoryId=p.CategoryId
            WHERE p.IsDeletedLocally=0 AND p.ServerId IS NOT NULL
              AND (b.ServerQuantity+b.PendingDelta)>0 AND {{nameCode}} ORDER BY {{order}} LIMIT ?
            """,
            args);
    }
    /// <summary>
    /// Loads the ten most recent non-deleted sales by SaleDate and labels each one with its
    /// customer and store names.
    /// </summary>
    public async Task<List<PosRecentSaleModel>> GetRecentSalesAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        var sales = await db.Table<LocalSale>()
            .Where(x => !x.IsDeletedLocally)
            .OrderByDescending(x => x.SaleDate)
            .Take(10)
            .ToListAsync();

        // The whole customer and store tables are loaded and keyed by ServerId; ToDictionary
        // throws if two rows share a ServerId.
        var customers = await db.Table<LocalCustomer>()
            .ToListAsync();

        var stores = await db.Table<LocalStore>()
            .ToListAsync();

        var customerMap = customers.ToDictionary(x => x.ServerId);
        var storeMap = stores.ToDictionary(x => x.ServerId);

        return sales.Select(x =>
        {
            // A sale whose customer or store is not cached falls back to a label such as "Customer
            // #42" or "Store #3".
            customerMap.TryGetValue(x.CustomerId, out var customer);
            storeMap.TryGetValue(x.StoreId, out var store);

            return new PosRecentSaleModel
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                SaleDate = x.SaleDate,
                CustomerName = customer is null
                    ? $"Customer #{x.CustomerId}"
                    : $"{customer.Name} ({customer.PhoneNumber})",
                StoreName = store?.StoreName ?? $"Store #{x.StoreId}",
                TotalCost = x.TotalCost,
                Status = x.Status,
                PaymentStatus = x.PaymentStatus
            };
        }).ToList();
    }

    /// <summary>
    /// Parks the current cart in memory. The lines are copied, so later edits to the live cart do
    /// not change the held invoice.
    /// </summary>
    public PosHeldInvoiceModel HoldInvoice(
        int customerId,
        string customerName,
        int storeId,
        string storeName,
        IEnumerable<PosCartLineModel> lines)
    {
        var held = new PosHeldInvoiceModel
        {
            CustomerId = customerId,
            CustomerName = customerName,
            StoreId = storeId,
            StoreName = storeName,
            Lines = lines.Select(CloneCartLine).ToList()
        };

        _heldInvoices.Add(held);

        return held;
    }

    /// <summary>
    /// Returns a copy of the list, so callers can enumerate it while holds are added or removed;
    /// the invoice objects inside are the same instances.
    /// </summary>
    public IReadOnlyList<PosHeldInvoiceModel> GetHeldInvoices()
        => _heldInvoices.ToList();

    /// <summary>
    /// Takes a held invoice out of the list, so each one can be restored only once; an unknown id
    /// returns null.
    /// </summary>
    public PosHeldInvoiceModel? RestoreHeldInvoice(Guid holdId)
    {
        var held = _heldInvoices.FirstOrDefault(x => x.HoldId == holdId);

        if (held is null)
            return null;

        _heldInvoices.Remove(held);

        // Lines are cloned again so the restored cart shares no line objects with the held record
        // being returned.
        held.Lines = held.Lines
            .Select(CloneCartLine)
            .ToList();

        return held;
    }

    /// <summary>
    /// Validates the checkout, prices every line and writes the sale with all its side records in
    /// one transaction. Checks run in a fixed order and the first failure returns its message;
    /// nothing is written unless every check passes.
    /// </summary>
    public async Task<PosSaveResult> CompleteSaleAsync(PosCheckoutModel model)
    {
        if (model is null)
            return PosSaveResult.Fail("Invalid POS Sale.");

        // Only zero is rejected here; any other id must still match a non-deleted local customer
        // further down.
        if (model.CustomerId == 0)
            return PosSaveResult.Fail("Please select a valid customer.");

        if (model.StoreId <= 0)
            return PosSaveResult.Fail("Please select a valid store.");

        if (model.Lines is null || model.Lines.Count == 0)
            return PosSaveResult.Fail("No items in the cart to process.");

        // OrderTax is a percentage and must lie in 0..100; line-level discount and tax are checked
        // per line later.
        if (model.OrderTax < 0 || model.OrderTax > 100)
            return PosSaveResult.Fail("Tax must be between 0 and 100.");

        if (model.Discount < 0)
            return PosSaveResult.Fail("Discount cannot be negative.");

        // Duplicate product ids are rejected, which also means the distinct id list below has one
        // entry per cart line.
        if (model.Lines.GroupBy(x => x.ProductId).Any(x => x.Count() > 1))
            return PosSaveResult.Fail("Duplicate Product found in POS cart.");

        var db = await _localDatabase.GetConnectionAsync();

        var customer = await db.Table<LocalCustomer>()
            .Where(x =>
                x.ServerId == model.CustomerId &&
                !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (customer is null)
            return PosSaveResult.Fail("Selected Customer is not available locally.");

        var store = await db.Table<LocalStore>()
            .Where(x =>
                x.ServerId == model.StoreId)
            .FirstOrDefaultAsync();

        if (store is null)
            return PosSaveResult.Fail("Selected Store is not available or authorized.");

        var productIds = model.Lines.Select(x => x.ProductId).Distinct().ToList();

        // All non-deleted products are read and then filtered in memory to the cart's ids; a
        // product without a ServerId can never match.
        var products = await db.Table<LocalProduct>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync();

        var productMap = products
            .Where(x => x.ServerId.HasValue && productIds.Contains(x.ServerId.Value))
            .ToDictionary(x => x.ServerId!.Value);

        // Fewer matches than requested ids means a cart product is deleted or missing locally.
        if (productMap.Count != productIds.Count)
            return PosSaveResult.Fail("One or more Products are not available locally.");

        var categoryRules = await db.Table<LocalCategorySaleRule>().ToListAsync();

        // Duplicate rows for the same key are tolerated; the first one wins.
        var categoryRuleMap = categoryRules
            .GroupBy(x => x.CategoryId)
            .ToDictionary(x => x.Key, x => x.First());

        var categories = await db.Table<LocalCategory>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync();

        var categoryMap = categories
            .GroupBy(x => x.ServerId)
            .ToDictionary(x => x.Key, x => x.First());

        // Stock balances for the sale's store only. This read happens outside the transaction, so
        // each balance is checked again while writing.
        var stockItems = await db.Table<LocalStockBalance>()
            .Where(x =>
                x.LocationType == "Store" &&
                x.LocationId == model.StoreId)
            .ToListAsync();

        var stockMap = stockItems
            .GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, x => x.First());

        // Three parallel lists are built for each cart line: lines for the total calculation,
        // detail rows to insert, and detail entries for the sync payload.
        var saleDetails = new List<SaleEditLineModel>();
        var localDetails = new List<LocalSaleDetail>();
        var payloadDetails = new List<PosPendingDetailPayload>();
        // Accumulates the unrounded bonus across lines; it is rounded after the loop.
        var customerBonus = 0m;

        foreach (var cartLine in model.Lines)
        {
            var product = productMap[cartLine.ProductId];

            if (cartLine.Quantity < 1)
                return PosSaveResult.Fail($"Quantity for {product.Name} must be at least 1.");

            // A product with no balance row at this store is reported as Available: 0.00.
            if (!stockMap.TryGetValue(cartLine.ProductId, out var stockBalance) ||
                stockBalance.AvailableQuantity < cartLine.Quantity)
            {
                var available = stockBalance?.AvailableQuantity ?? 0;
                return PosSaveResult.Fail($"Insufficient stock for {product.Name}. Available: {available:N2}.");
            }

            if (cartLine.Price < 0 ||
                cartLine.Discount < 0 ||
                cartLine.Tax < 0)
            {
                return PosSaveResult.Fail($"Invalid values for {product.Name}.");
            }

            categoryRuleMap.TryGetValue(product.CategoryId, out var categoryRule);
            categoryMap.TryGetValue(product.CategoryId, out var category);

            // A category snapshot wins when its AddedDateTime is set; otherwise the sale rule
            // applies, and with neither the price is unlocked and the bonus is 0. The product
            // queries and DeleteSaleAsync use the same precedence.
            var isCategoryLocked = category is not null
                && category.AddedDateTime != default
                ? category.PriceLocked
                : categoryRule?.PriceLocked ?? false;

            var bonusPercent = category is not null
                && category.AddedDateTime != default
                ? category.BonusPercent ?? 0m
                : categoryRule?.BonusPercent ?? 0m;

            // The helper settles the final unit price from the cart price, the catalogue price,
            // the lock flag, and the current user's admin role and price-edit permission.
            var price = SaleCalculationHelper.ResolveSalePrice(
                requestedPrice: cartLine.Price,
                productPrice: product.ProductPrice,
                priceLocked: isCategoryLocked,
                isAdmin: IsAdmin(),
                canEditSalePrice: CanEditSalePrice());

            var subtotal = SaleCalculationHelper.CalculateLineSubtotal(
                cartLine.Quantity,
                price,
                cartLine.Discount,
                cartLine.Tax);

            saleDetails.Add(new SaleEditLineModel
            {
                ProductId = cartLine.ProductId,
                NetUnitPrice = price,
                Quantity = cartLine.Quantity,
                Discount = cartLine.Discount,
                Tax = cartLine.Tax,
                Subtotal = subtotal,
                BonusPercent = bonusPercent
            });

            // Each detail gets its own random id, and its SaleLocalId is filled in after the sale
            // id is generated below. Purchase price is the product cost floored at 0.
            localDetails.Add(new LocalSaleDetail
            {
                LocalId = Guid.NewGuid().ToString("N"),
                ProductId = cartLine.ProductId,
                SerialNo = Clean(cartLine.SerialNumber),
                PurchasePrice = Math.Max(product.ProductCost, 0m),
                NetUnitPrice = price,
                Quantity = cartLine.Quantity,
                Discount = cartLine.Discount,
                Tax = cartLine.Tax,
                Subtotal = subtotal,
                BonusUnitPrice = null,
                BonusSubtotal = null
            });

            payloadDetails.Add(new PosPendingDetailPayload
            {
                ProductId = cartLine.ProductId,
                SerialNo = Clean(cartLine.SerialNumber),
                PurchasePrice = Math.Max(product.ProductCost, 0m),
                NetUnitPrice = price,
                Quantity = cartLine.Quantity,
                Discount = cartLine.Discount,
                Tax = cartLine.Tax,
                Subtotal = subtotal
            });

            // Bonus is earned only on positive subtotals: a 200.00 subtotal at 5% adds 10.00.
            if (subtotal > 0 && bonusPercent > 0)
                customerBonus += subtotal * (bonusPercent / 100m);
        }

        // Order-level tax and discount are applied over the line list, with no shipping.
        var saleTotal = SaleCalculationHelper.CalculateTotal(
            saleDetails,
            model.OrderTax,
            model.Discount,
            shippingCost: 0m);

        // Cart cost uses the same floored product cost, so 3 units at 10.00 give 30.00.
        var cartCost = model.Lines.Sum(x =>
            Math.Max(productMap[x.ProductId].ProductCost, 0m) * x.Quantity);

        // A one-cent tolerance applies: with a cost of 30.00, a total of 29.99 passes and 29.98
        // fails. A zero-cost cart skips the check.
        if (cartCost > 0 && saleTotal < cartCost - 0.01m)
        {
            return PosSaveResult.Fail(
                $"Sale total ({saleTotal:N2}) cannot be less than the cost price of the cart items ({cartCost:N2}). Please reduce the discount.");
        }

        // A negative sum is floored to 0, then rounded to cents with the default banker's
        // rounding, so 10.005 becomes 10.00.
        customerBonus = decimal.Round(Math.Max(customerBonus, 0m), 2);

        // Payments are checked against the final sale total. They come back normalized with method
        // server ids and a combined payment type string.
        var paymentValidation = await ValidatePaymentsAsync(
            db,
            model.PaymentSplits,
            saleTotal);

        if (!paymentValidation.Success)
            return PosSaveResult.Fail(paymentValidation.Message);

        var settings = await db.Table<LocalDefaultSetting>()
            .FirstOrDefaultAsync();

        var now = DateTime.Now;

        // A sale made after the closing time belongs to the next business day: with a ClosingTime
        // of 22:00, a sale at 23:15 is dated tomorrow. With no settings row or no closing time,
        // the calendar date is used.
        var operationalDate = settings?.ClosingTime is { } closingTime && now.TimeOfDay > closingTime
            ? now.Date.AddDays(1)
            : now.Date;

        // This one id links the sale, its details, its effect rows and the queue payload.
        var localId = Guid.NewGuid().ToString("N");
        var cashierName = GetCurrentUserDisplayName();

        // The sale is stored as fully paid with zero balance, and with no server id until
        // synchronization assigns one.
        var sale = new LocalSale
        {
            LocalId = localId,
            ServerId = null,
            SaleDate = operationalDate,
            CustomerId = model.CustomerId,
            StoreId = model.StoreId,
            OrderTax = model.OrderTax,
            Discount = model.Discount,
            ShippingCost = 0m,
            TotalCost = saleTotal,
            PaidAmount = saleTotal,
            Balance = 0m,
            Status = "Completed",
            PaymentStatus = "Paid",
            PaymentType = paymentValidation.PaymentType,
            Note = null,
            IsReturn = false,
            AddedDateTime = now,
            UpdatedDateTime = null,
            SalespersonUserId = _authSession.UserId,
            SalespersonName = cashierName,
            RefpersonName = null,
            IsDeletedLocally = false,
            LastChangedTicks = 0L
        };

        // The details were built before this id existed, so they are linked here, before
        // insertion.
        foreach (var detail in localDetails)
            detail.SaleLocalId = localId;

        // The payload repeats the sale and detail values plus the normalized payment splits.
        // DeleteSaleAsync later finds this queue item by deserializing it and comparing LocalId.
        var payload = new PosPendingPayload
        {
            LocalId = localId,
            SaleDate = sale.SaleDate,
            TransactionDate = now,
            CustomerId = sale.CustomerId,
            StoreId = sale.StoreId,
            OrderTax = sale.OrderTax,
            Discount = sale.Discount,
            TotalCost = sale.TotalCost,
            PaidAmount = sale.TotalCost,
            Balance = 0m,
            PaymentType = sale.PaymentType,
            Status = "Completed",
            PaymentStatus = "Paid",
            Details = payloadDetails,
            PaymentSplits = paymentValidation.Payments
                .Select(x => new PosPendingPaymentPayload
                {
                    PaymentMethodId = x.PaymentMethodId,
                    PaymentMethodName = x.PaymentMethodName,
                    Amount = x.Amount,
                    BankAccountId = x.BankAccountId,
                    BankReferenceNo = x.BankReferenceNo,
                    Note = x.Note
                })
                .ToList()
        };

        // Serialization happens before any row is written.
        var payloadJson = JsonSerializer.Serialize(payload);

        try
        {
            // sqlite-net rolls the whole transaction back if the callback throws, so the sale,
            // details, stock changes, effects and queue item are written together or not at all.
            await db.RunInTransactionAsync(connection =>
            {
                connection.Insert(sale);

                foreach (var detail in localDetails)
                    connection.Insert(detail);

                foreach (var detail in localDetails)
                {
                    var key = LocalStockBalance.BuildKey(
                        detail.ProductId,
                        "Store",
                        model.StoreId);

                    // The balance is re-read inside the transaction. If it no longer covers the
                    // quantity, the throw rolls everything back and the caller gets the generic
                    // failure below.
                    var balance = connection.Find<LocalStockBalance>(key);

                    if (balance is null || balance.AvailableQuantity < detail.Quantity)
                        throw new InvalidOperationException(
                            $"Insufficient local Stock for Product #{detail.ProductId}.");

                    // Stock is reduced through PendingDelta while ServerQuantity stays at its last
                    // synced value. The effect row records the same negative delta so that
                    // ReverseAndDeleteSaleEffects can add it back.
                    balance.PendingDelta -= detail.Quantity;
                    connection.Update(balance);

                    connection.Insert(new LocalSaleStockEffect
                    {
                        EffectKey = LocalSaleStockEffect.BuildKey(
                            localId,
                            detail.ProductId,
                            model.StoreId),
                        SaleLocalId = localId,
                        ProductId = detail.ProductId,
                        StoreId = model.StoreId,
                        Delta = -detail.Quantity,
                        BaseQuantity = 0m,
                        BaseWasCompleted = false,
                        IsServerBackedBaseline = false,
                        IsAcknowledged = false,
                        UpdatedAtUtc = DateTime.UtcNow
                    });
                }

                // Insert effect for customer (Bonus and Balance)
                connection.Insert(new LocalSaleCustomerEffect
                {
                    SaleLocalId = localId,
                    CustomerId = model.CustomerId,
                    BalanceDelta = 0m,
                    BonusDelta = (settings?.CustomerBonusEnabled ?? false) ? customerBonus : 0m,
                    BaseTotalCost = 0m,
                    BasePaidAmount = 0m,
                    BaseBonus = 0m,
                    IsServerBackedBaseline = false,
                    IsAcknowledged = false,
                    UpdatedAtUtc = DateTime.UtcNow
                });

                // Queues a pending Create with zero attempts; DeleteSaleAsync relies on both
                // values to decide whether the sale can still be erased locally.
                connection.Insert(new SyncQueueItem
                {
                    OperationId = Guid.NewGuid().ToString("N"),
                    Module = "POS",
                    OperationType = "Create",
                    PayloadJson = payloadJson,
                    Status = "Pending",
                    AttemptCount = 0,
                    LastError = null,
                    LastAttemptAtUtc = null,
                    CreatedAtUtc = DateTime.UtcNow
                });
            });
        }
        catch
        {
            // Any failure inside the transaction, including the stock re-check, surfaces as this
            // single message; the exception text is not returned.
            return PosSaveResult.Fail("Unable to complete POS Sale locally.");
        }

        return PosSaveResult.Ok(localId);
    }

    /// <summary>
    /// Deletes a POS sale by one of two paths, chosen by whether the sale has a ServerId.
    /// </summary>
    public async Task<PosSaveResult> DeleteSaleAsync(
        string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
            return PosSaveResult.Fail(
                "Invalid POS Sale.");

        var db = await _localDatabase.GetConnectionAsync();

        // A sale that is already soft-deleted counts as not found, so a second delete fails.
        var sale = await db.Table<LocalSale>()
            .Where(x =>
                x.LocalId == localId &&
                !x.IsDeletedLocally)
            .FirstOrDefaultAsync();

        if (sale is null)
            return PosSaveResult.Fail(
                "Sale was not found locally.");

        var details = await db.Table<LocalSaleDetail>()
            .Where(x =>
                x.SaleLocalId == sale.LocalId)
            .ToListAsync();

        // Detect an existing POS queue operation using the LocalId embedded
        // in the queue payload. OperationId values are random identifiers
        // and must never be compared to Sale ids.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "POS")
            .ToListAsync();

        SyncQueueItem? existingPosQueue = null;

        // Payloads that fail to deserialize are skipped. The first POS item whose payload LocalId
        // matches ordinally is taken, whatever its operation type.
        foreach (var item in queueItems)
        {
            try
            {
                var payload = JsonSerializer.Deserialize<PosPendingPayload>(item.PayloadJson);
                if (payload is not null &&
                    string.Equals(payload.LocalId, sale.LocalId, StringComparison.Ordinal))
                {
                    existingPosQueue = item;
                    break;
                }
            }
            catch
            {
            }
        }

        // Local-only Sale: revert stock/customer balance effects immediately
        // and permanently remove both the Sale and its Queue item.
        //
        // This branch is limited to unsynchronized Create operations with
        // zero attempts. A record whose queue Create item is missing or
        // already attempted must not be erased here.
        if (!sale.ServerId.HasValue)
        {
            if (existingPosQueue is null ||
                !string.Equals(
                    existingPosQueue.OperationType,
                    "Create",
                    StringComparison.Ordinal))
            {
                return PosSaveResult.Fail(
                    "Pending POS queue was not found.");
            }

            if (existingPosQueue.AttemptCount > 0)
            {
                return PosSaveResult.Fail(
                    "This POS Sale has already attempted synchronization. " +
                    "Synchronize first before deleting it.");
            }

            // Effects are reversed first, because ReverseAndDeleteSaleEffects finds them by this
            // sale's LocalId. The details, the sale and the queue item then go in the same
            // transaction.
            await db.RunInTransactionAsync(connection =>
            {
                ReverseAndDeleteSaleEffects(
                    connection,
                    sale.LocalId);

                connection.Execute(
                    """
                    DELETE FROM SaleDetails
                    WHERE SaleLocalId = ?
                    """,
                    sale.LocalId);

                connection.Delete(sale);
                connection.Delete(existingPosQueue);
            });

            return PosSaveResult.Ok(sale.LocalId);
        }

        // Any existing POS queue operation for this LocalId blocks queueing
        // another Delete.
        if (existingPosQueue is not null)
            return PosSaveResult.Fail(
                "This POS Sale already has a pending synchronization operation.");

        // Sale has already reached the server. Refuse to delete while any
        // Stock or Customer effects are still pending.
        var pendingStockEffects = await db.Table<LocalSaleStockEffect>()
            .Where(x => x.SaleLocalId == sale.LocalId)
            .CountAsync();

        // Counts every effect row for this sale, whether acknowledged or not.
        var hasPendingStock = pendingStockEffects > 0;

        var hasPendingCustomer =
            (await db.Table<LocalSaleCustomerEffect>()
                .Where(x => x.SaleLocalId == sale.LocalId)
                .CountAsync()) > 0;

        if (hasPendingStock || hasPendingCustomer)
        {
            return PosSaveResult.Fail(
                "Synchronize Stock and Customer data before deleting this Sale.");
        }

        // Block while an unresolved Sale Edit exists.
        var saleQueueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Sale")
            .ToListAsync();

        // Sale-module queue items are parsed as SalePendingPayload. Unreadable items are skipped,
        // and items in states other than Pending or NeedsReview do not block.
        foreach (var item in saleQueueItems)
        {
            try
            {
                var ids = JsonSerializer.Deserialize<SalePendingPayload>(item.PayloadJson);
                if (ids is not null &&
                    string.Equals(ids.LocalId, sale.LocalId, StringComparison.Ordinal))
                {
                    if (item.Status == "Pending" ||
                        item.Status == "NeedsReview")
                    {
                        return PosSaveResult.Fail(
                            "This Sale has an unsynchronized Edit. Synchronize it before deleting.");
                    }
                }
            }
            catch { }
        }

        // Resolve the current category rule of each detail's product to
        // work out the customer bonus to reverse.
        var productMap = (await db.Table<LocalProduct>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync())
            .Where(x => x.ServerId.HasValue)
            .ToDictionary(x => x.ServerId!.Value);

        // The rule and category maps use the same first-row-wins grouping as CompleteSaleAsync, so
        // the bonus precedence is the same one used when the sale was made.
        var categoryRuleMap = (await db.Table<LocalCategorySaleRule>()
            .ToListAsync())
            .GroupBy(x => x.CategoryId)
            .ToDictionary(x => x.Key, x => x.First());

        var deleteCategoryMap = (await db.Table<LocalCategory>()
            .Where(x => !x.IsDeletedLocally)
            .ToListAsync())
            .GroupBy(x => x.ServerId)
            .ToDictionary(x => x.Key, x => x.First());

        var deleteSettings = await db.Table<LocalDefaultSetting>()
            .FirstOrDefaultAsync();

        var bonusToReverse = 0m;

        // Details whose product is no longer cached are skipped and add nothing to the reversal. A
        // 150.00 subtotal at 10% adds 15.00.
        foreach (var detail in details)
        {
            if (!productMap.TryGetValue(detail.ProductId, out var product))
                continue;

            categoryRuleMap.TryGetValue(product.CategoryId, out var rule);
            deleteCategoryMap.TryGetValue(product.CategoryId, out var category);

            var bonusPercent = category is not null
                && category.AddedDateTime != default
                ? category.BonusPercent ?? 0m
                : rule?.BonusPercent ?? 0m;

            if (bonusPercent <= 0m || detail.Subtotal <= 0m)
                continue;

            bonusToReverse += detail.Subtotal * (bonusPercent / 100m);
        }

        // With the bonus setting off, or no settings row, nothing is reversed; otherwise the sum
        // is floored at 0 and rounded to cents.
        bonusToReverse = (deleteSettings?.CustomerBonusEnabled ?? false)
            ? decimal.Round(Math.Max(bonusToReverse, 0m), 2)
            : 0m;

        // BaseServerVersion carries the server's LastChangedTicks of the
        // last known server state of this Sale.
        var deletePayload = new PosPendingPayload
        {
            LocalId = sale.LocalId,
            ServerId = sale.ServerId,
            BaseServerVersion = sale.LastChangedTicks,
            SaleDate = sale.SaleDate,
            CustomerId = sale.CustomerId,
            StoreId = sale.StoreId,
            TotalCost = sale.TotalCost,
            PaidAmount = sale.PaidAmount,
            Balance = sale.Balance,
            PaymentType = sale.PaymentType,
            Status = sale.Status,
            PaymentStatus = sale.PaymentStatus
        };

        var payloadJson = JsonSerializer.Serialize(deletePayload);

        // Everything below commits together: the soft-delete flag, the stock returns, the effect
        // rows and the Delete queue item.
        await db.RunInTransactionAsync(connection =>
        {
            // The row stays and is flagged, so lookups that filter on IsDeletedLocally stop
            // returning it while the queued Delete waits.
            sale.IsDeletedLocally = true;
            connection.Update(sale);

            // Completed Sales return their quantities to stock.
            if (string.Equals(
                    sale.Status,
                    "Completed",
                    StringComparison.OrdinalIgnoreCase))
            {
                // Each detail's quantity goes back into the store's pending delta, and a matching
                // positive effect row records it as a server-backed baseline. InsertOrReplace
                // overwrites any row with the same key.
                foreach (var detail in details)
                {
                    AddDeleteStockDelta(
                        connection,
                        detail.ProductId,
                        sale.StoreId,
                        detail.Quantity);

                    connection.InsertOrReplace(
                        new LocalSaleStockEffect
                        {
                            EffectKey =
                                LocalSaleStockEffect.BuildKey(
                                    sale.LocalId,
                                    detail.ProductId,
                                    sale.StoreId),
                            SaleLocalId = sale.LocalId,
                            ProductId = detail.ProductId,
                            StoreId = sale.StoreId,
                            Delta = detail.Quantity,
                            BaseQuantity = detail.Quantity,
                            BaseWasCompleted = true,
                            IsServerBackedBaseline = true,
                            IsAcknowledged = false,
                            UpdatedAtUtc = DateTime.UtcNow
                        });
                }
            }

            // No customer effect is written for customer id 1, or when there is no bonus to
            // reverse; otherwise BonusDelta is the negative of the computed bonus.
            if (sale.CustomerId != 1 &&
                bonusToReverse > 0m)
            {
                connection.InsertOrReplace(
                    new LocalSaleCustomerEffect
                    {
                        SaleLocalId = sale.LocalId,
                        CustomerId = sale.CustomerId,
                        BalanceDelta = 0m,
                        BonusDelta = -bonusToReverse,
                        BaseTotalCost = sale.TotalCost,
                        BasePaidAmount = sale.PaidAmount,
                        BaseBonus = bonusToReverse,
                        IsServerBackedBaseline = true,
                        IsAcknowledged = false,
                        UpdatedAtUtc = DateTime.UtcNow
                    });
            }

            connection.Insert(new SyncQueueItem
            {
                OperationId = Guid.NewGuid().ToString("N"),
                Module = "POS",
                OperationType = "Delete",
                PayloadJson = payloadJson,
                Status = "Pending",
                AttemptCount = 0,
                CreatedAtUtc = DateTime.UtcNow
            });
        });

        return PosSaveResult.Ok(sale.LocalId);
    }

    /// <summary>
    /// Returns quantity to a store's stock through PendingDelta, and does nothing for zero or
    /// negative quantities. When no balance row exists, one is created with ServerQuantity 0 and
    /// the quantity as pending, so returning 4 units makes the product queries report a stock of 4.
    /// </summary>
    private static void AddDeleteStockDelta(
        SQLiteConnection connection,
        int productId,
        int storeId,
        decimal quantity)
    {
        if (quantity <= 0m)
            return;

        var key = LocalStockBalance.BuildKey(
            productId,
            "Store",
            storeId);

        var balance = connection.Find<LocalStockBalance>(key);

        if (balance is null)
        {
            connection.Insert(new LocalStockBalance
            {
                BalanceKey = key,
                ProductId = productId,
                LocationType = "Store",
                LocationId = storeId,
                ServerQuantity = 0m,
                PendingDelta = quantity,
                LastSyncedAtUtc = DateTime.UtcNow
            });

            return;
        }

        balance.PendingDelta += quantity;
        connection.Update(balance);
    }

    /// <summary>
    /// Undoes a local sale's recorded effects and deletes the effect rows; DeleteSaleAsync calls it
    /// inside its transaction. Subtracting each stock Delta reverses it: a sale of 3 stored -3, so
    /// PendingDelta rises by 3. A missing balance row skips the adjustment, but the effect row is
    /// still deleted.
    /// </summary>
    private static void ReverseAndDeleteSaleEffects(
        SQLiteConnection connection,
        string localId)
    {
        var stockEffects = connection.Table<LocalSaleStockEffect>()
            .Where(x => x.SaleLocalId == localId)
            .ToList();

        foreach (var effect in stockEffects)
        {
            var key = LocalStockBalance.BuildKey(
                effect.ProductId,
                "Store",
                effect.StoreId);

            var balance = connection.Find<LocalStockBalance>(key);

            if (balance is not null)
            {
                balance.PendingDelta -= effect.Delta;
                connection.Update(balance);
            }

            connection.Delete(effect);
        }

        // Only the first customer effect for the sale is handled. Only a nonzero BalanceDelta is
        // pushed back into the customer's balance row; the bonus delta goes away with the deleted
        // effect row.
        var customerEffect = connection.Table<LocalSaleCustomerEffect>()
            .FirstOrDefault(x => x.SaleLocalId == localId);

        if (customerEffect is not null)
        {
            if (customerEffect.BalanceDelta != 0m)
            {
                var customerBalance =
                    connection.Find<LocalCustomerBalance>(
                        customerEffect.CustomerId);

                if (customerBalance is not null)
                {
                    customerBalance.PendingDelta -=
                        customerEffect.BalanceDelta;

                    connection.Update(customerBalance);
                }
            }

            connection.Delete(customerEffect);
        }
    }

    /// <summary>
    /// Turns the submitted splits into normalized payments matched to enabled methods, or returns
    /// the first problem it finds.
    /// </summary>
    private static async Task<PosPaymentValidationResult> ValidatePaymentsAsync(
        SQLiteAsyncConnection db,
        IEnumerable<PosPaymentSplitModel>? submitted,
        decimal totalCost)
    {
        var methods = await db.Table<LocalPaymentMethod>()
            .Where(x => x.IsEnabled)
            .ToListAsync();

        // Splits with a blank method name are dropped before any other check.
        var payments = submitted?
            .Where(x => !string.IsNullOrWhiteSpace(x.PaymentMethodName))
            .ToList()
            ?? [];

        // With no usable splits, the whole total is paid in a single Cash split; a missing enabled
        // Cash method is an error.
        if (payments.Count == 0)
        {
            var cash = methods.FirstOrDefault(x =>
                string.Equals(
                    x.PaymentMethodName,
                    "Cash",
                    StringComparison.OrdinalIgnoreCase));

            if (cash is null)
                return PosPaymentValidationResult.Fail(
                    "Cash payment method is not available.");

            payments.Add(new PosPaymentSplitModel
            {
                PaymentMethodId = cash.ServerId,
                PaymentMethodName = cash.PaymentMethodName,
                Amount = totalCost
            });
        }

        // Names are compared trimmed and case-insensitively, so "Cash" and " cash " count as a
        // duplicate.
        if (payments
            .GroupBy(x => x.PaymentMethodName.Trim(), StringComparer.OrdinalIgnoreCase)
            .Any(x => x.Count() > 1))
        {
            return PosPaymentValidationResult.Fail(
                "Duplicate payment method selected.");
        }

        var normalized = new List<PosPaymentSplitModel>();

        foreach (var submittedPayment in payments)
        {
            var method = methods.FirstOrDefault(x =>
                string.Equals(
                    x.PaymentMethodName,
                    submittedPayment.PaymentMethodName.Trim(),
                    StringComparison.OrdinalIgnoreCase));

            if (method is null)
            {
                return PosPaymentValidationResult.Fail(
                    $"'{submittedPayment.PaymentMethodName}' is not an active payment method.");
            }

            var amount = submittedPayment.Amount;

            // A lone Cash split is always set to the full total, so any amount typed for it is
            // ignored; in mixed splits every amount is taken as entered.
            if (payments.Count == 1 &&
                string.Equals(method.PaymentMethodName, "Cash", StringComparison.OrdinalIgnoreCase))
            {
                amount = totalCost;
            }

            // A zero or negative amount fails only when there is something to pay; against a zero
            // total it passes.
            if (amount <= 0m && totalCost > 0m)
            {
                return PosPaymentValidationResult.Fail(
                    $"Enter an amount for {method.PaymentMethodName}.");
            }

            var bankAccountId = submittedPayment.BankAccountId;

            // Bank methods need a positive account id that exists among the cached bank accounts;
            // for any other method the account id is cleared.
            if (RequiresBankAccount(method.PaymentMethodName))
            {
                if (!bankAccountId.HasValue || bankAccountId.Value <= 0)
                {
                    return PosPaymentValidationResult.Fail(
                        "Please select a Bank Account for the Bank Transfer amount.");
                }

                var accountExists = await db.Table<LocalBankAccount>()
                    .Where(x => x.ServerId == bankAccountId.Value)
                    .CountAsync() > 0;

                if (!accountExists)
                    return PosPaymentValidationResult.Fail(
                        "Selected Bank Account is invalid.");
            }
            else
            {
                bankAccountId = null;
            }

            // The stored name and id come from the matched method row, so the casing and spacing
            // of the submitted name do not carry through.
            normalized.Add(new PosPaymentSplitModel
            {
                PaymentMethodId = method.ServerId,
                PaymentMethodName = method.PaymentMethodName,
                Amount = amount,
                BankAccountId = bankAccountId,
                BankReferenceNo = Clean(submittedPayment.BankReferenceNo),
                Note = Clean(submittedPayment.Note)
            });
        }

        var paymentTotal = normalized.Sum(x => x.Amount);

        // The splits may differ from the total by at most one cent: 60.00 + 39.99 against 100.00
        // passes, while 60.00 + 39.98 fails.
        if (Math.Abs(paymentTotal - totalCost) > 0.01m)
        {
            return PosPaymentValidationResult.Fail(
                $"Payment split ({paymentTotal:N2}) must equal the POS total ({totalCost:N2}).");
        }

        // PaymentType is the method names joined with ", ", such as "Cash, Card".
        return PosPaymentValidationResult.Ok(
            string.Join(", ", normalized.Select(x => x.PaymentMethodName)),
            normalized);
    }

    /// <summary>
    /// Builds a product card in memory with the same category-snapshot precedence as the SQL CASE
    /// expressions. The product must have a ServerId, or the null-forgiving access throws.
    /// </summary>
    private static PosProductCardModel BuildProductCard(
        LocalProduct product,
        decimal stock,
        string unitName,
        LocalCategorySaleRule? rule,
        LocalCategory? category)
    {
        var hasCloneSnapshot = category is not null && category.AddedDateTime != default;

        return new PosProductCardModel
        {
            ProductId = product.ServerId!.Value,
            Name = product.Name,
            Code = product.Code,
            ImageUrl = product.ImageUrl,
            Cost = product.ProductCost,
            Price = product.ProductPrice,
            Stock = stock,
            UnitName = unitName,
            CategoryId = product.CategoryId,
            PriceLocked = hasCloneSnapshot ? category!.PriceLocked : (rule?.PriceLocked ?? false),
            BonusPercent = hasCloneSnapshot ? (category!.BonusPercent ?? 0m) : (rule?.BonusPercent ?? 0m)
        };
    }

    /// <summary>
    /// Field-by-field copy of a cart line; held invoices keep these copies apart from the live
    /// cart.
    /// </summary>
    private static PosCartLineModel CloneCartLine(PosCartLineModel x)
        => new()
        {
            ProductId = x.ProductId,
            ProductName = x.ProductName,
            Code = x.Code,
            ImageUrl = x.ImageUrl,
            UnitName = x.UnitName,
            SerialNumber = x.SerialNumber,
            Quantity = x.Quantity,
            Price = x.Price,
            Cost = x.Cost,
            Discount = x.Discount,
            Tax = x.Tax,
            Subtotal = x.Subtotal,
            AvailableQuantity = x.AvailableQuantity,
            PriceLocked = x.PriceLocked,
            BonusPercent = x.BonusPercent
        };

    private static bool RequiresBankAccount(string name)
        => PaymentMethodRules.IsBankMethod(name);

    /// <summary>
    /// Null or whitespace-only text becomes null; any other text is trimmed.
    /// </summary>
    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The name stored on the sale is the full name, then the email, then "Unknown".
    /// </summary>
    private string GetCurrentUserDisplayName()
    {
        var name = _authSession.Current?.FullName;

        if (string.IsNullOrWhiteSpace(name))
            name = _authSession.Current?.Email;

        return !string.IsNullOrWhiteSpace(name)
            ? name
            : "Unknown";
    }

    /// <summary>
    /// The role and permission checks feed ResolveSalePrice and are read again for each line at
    /// checkout.
    /// </summary>
    private bool IsAdmin()
        => _authSession.IsInRole("Admin");

    private bool CanEditSalePrice()
        => _authSession.HasPermission("CanEditSalePrice");

    /// <summary>
    /// Outcome of ValidatePaymentsAsync; on failure only Message is set, and Payments stays empty.
    /// </summary>
    private sealed class PosPaymentValidationResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public string PaymentType { get; init; } = string.Empty;
        public List<PosPaymentSplitModel> Payments { get; init; } = [];

        public static PosPaymentValidationResult Ok(
            string paymentType,
            List<PosPaymentSplitModel> payments)
            => new() { Success = true, PaymentType = paymentType, Payments = payments };

        public static PosPaymentValidationResult Fail(string message)
            => new() { Success = false, Message = message };
    }
}
