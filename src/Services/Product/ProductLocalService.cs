/*
 * Keeps products in a local SQLite store and queues every create, update and delete as a
 * SyncQueueItem for later upload. The read methods join products in memory with category, brand
 * and unit names and with per-location stock from LocalStockBalance rows, each keyed by a
 * BalanceKey built from the product's server id and a "Type:Id" location string. SaveAsync and
 * DeleteAsync first take the product's earlier pending stock delta back out of its balance row,
 * then record a new one. QueuePendingChangeAsync and DeleteAsync write the product, the changed
 * balances and the queue item in one transaction. Queue items are tied to a product only through
 * the LocalId inside their JSON payload.
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Product;
using Mirelin.Maui.Services.Auth;
using System.Text.Json;

namespace Mirelin.Maui.Services.Product;

public sealed class ProductLocalService
{
    /// <summary>
    /// Every read and write in this class goes through the connection this provides.
    /// </summary>
    private readonly LocalDatabase _localDatabase;
    /// <summary>
    /// Read only when a new product is created in SaveAsync, to stamp who added it.
    /// </summary>
    private readonly AuthSession _authSession;

    public ProductLocalService(LocalDatabase localDatabase, AuthSession authSession)
    {
        _localDatabase = localDatabase;
        _authSession = authSession;
    }

    /// <summary>
    /// Loads every non-deleted product and every lookup table into memory, then filters and shapes
    /// the rows in memory. Without a search the rows keep the database order, which is name
    /// descending. With a search they are re-sorted by match quality, then by stock, then by name
    /// ascending.
    /// </summary>
    public async Task<List<ProductListItem>> GetListAsync(string? search = null)
    {
        var db = await _localDatabase.GetConnectionAsync();

        var products = await db.Table<LocalProduct>()
            .Where(x => x.IsDeletedLocally == false)
            .OrderByDescending(x => x.Name)
            .ToListAsync();

        var categories = await db.Table<LocalCategory>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();

        var brands = await db.Table<LocalBrand>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();

        var units = await db.Table<LocalUnit>()
            .Where(x => x.IsDeletedLocally == false)
            .ToListAsync();

        // Balances, stores and warehouses are read in full with no deleted-row filter. A missing
        // name is covered by the fallback text below.
        var stockBalances = await db.Table<LocalStockBalance>()
            .ToListAsync();
        var stores = await db.Table<LocalStore>()
            .ToListAsync();
        var warehouses = await db.Table<LocalWarehouse>()
            .ToListAsync();

        // ToDictionary throws if two rows share a ServerId, so these maps need ServerId to be
        // unique in each table.
        var storeNames = stores.ToDictionary(x => x.ServerId, x => x.StoreName);
        var warehouseNames = warehouses.ToDictionary(x => x.ServerId, x => x.Name);
        // Per-product stock is the sum of AvailableQuantity over all of its locations. For
        // example, Store 1 holding 5 and Warehouse 2 holding 3 give product 7 a total of 8.
        var stockTotals = stockBalances
            .GroupBy(x => x.ProductId)
            .ToDictionary(x => x.Key, x => x.Sum(balance => balance.AvailableQuantity));
        // Any LocationType other than "Warehouse" (compared case-insensitively) is shown as
        // "Store". An unknown id falls back to a label such as "Store 3". Stores are listed before
        // warehouses, and each group is ordered by name.
        var stockLocations = stockBalances
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Select(balance => new ProductStockLocationItem
                    {
                        LocationType = string.Equals(balance.LocationType, "Warehouse", StringComparison.OrdinalIgnoreCase)
                            ? "Warehouse"
                            : "Store",
                        LocationName = string.Equals(balance.LocationType, "Warehouse", StringComparison.OrdinalIgnoreCase)
                            ? warehouseNames.GetValueOrDefault(balance.LocationId, $"Warehouse {balance.LocationId}")
                            : storeNames.GetValueOrDefault(balance.LocationId, $"Store {balance.LocationId}"),
                        AvailableQuantity = balance.AvailableQuantity
                    })
                    .OrderBy(x => x.LocationType == "Store" ? 0 : 1)
                    .ThenBy(x => x.LocationName)
                    .ToList());

        var categoryMap = categories.ToDictionary(x => x.ServerId, x => x.CategoryName);
        var brandMap = brands.ToDictionary(x => x.ServerId, x => x.BrandName);
        var unitMap = units.ToDictionary(x => x.ServerId, x => x.UnitName);

        // Typed as IEnumerable so the search branch can replace it with a filtered and re-ordered
        // sequence.
        IEnumerable<LocalProduct> filteredProducts = products;

        if (!string.IsNullOrWhiteSpace(search))
        {
            var value = search.Trim();

            // A product matches when the trimmed search text is a case-insensitive substring of
            // its name, code, category name or brand name. Unit names are not searched. An unknown
            // category or brand maps to an empty string, which never contains the non-blank search
            // text.
            filteredProducts = filteredProducts
                .Where(x =>
                    x.Name.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                    x.Code.Contains(value, StringComparison.OrdinalIgnoreCase) ||
                    categoryMap.GetValueOrDefault(x.CategoryId, string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase) ||
                    brandMap.GetValueOrDefault(x.BrandId, string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase))
                .OrderBy(x =>
                {
                    // Rank 0 is an exact code or name match, rank 1 is a prefix match and rank 2
                    // is any other substring match. For the search "cola", "Cola" ranks 0, "Cola
                    // Zero" ranks 1 and "Diet Cola" ranks 2.
                    if (string.Equals(x.Code, value, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(x.Name, value, StringComparison.OrdinalIgnoreCase))
                        return 0;

                    if (x.Code.StartsWith(value, StringComparison.OrdinalIgnoreCase) ||
                        x.Name.StartsWith(value, StringComparison.OrdinalIgnoreCase))
                        return 1;

                    return 2;
                })
                .ThenByDescending(x => x.ServerId is > 0 ? stockTotals.GetValueOrDefault(x.ServerId.Value) : x.SyncedStockQuantity)
                .ThenBy(x => x.Name);
        }

        // A product without a positive ServerId shows SyncedStockQuantity and an empty location
        // list, because balance rows are keyed by server product id.
        return filteredProducts
            .Select(x => new ProductListItem
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                Name = x.Name,
                Code = x.Code,
                CategoryName = categoryMap.GetValueOrDefault(x.CategoryId, string.Empty),
                BrandName = brandMap.GetValueOrDefault(x.BrandId, string.Empty),
                UnitName = unitMap.GetValueOrDefault(x.UnitId, string.Empty),
                ProductCost = x.ProductCost,
                ProductPrice = x.ProductPrice,
                AvailableQuantity = x.ServerId is > 0
                    ? stockTotals.GetValueOrDefault(x.ServerId.Value)
                    : x.SyncedStockQuantity,
                StockLocations = x.ServerId is > 0
                    ? stockLocations.GetValueOrDefault(x.ServerId.Value, [])
                    : [],
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime,
                ImageUrl = x.ImageUrl
            })
            .ToList();
    }

    /// <summary>
    /// Returns null for a blank id, or when the product is missing or marked deleted locally. A
    /// category, brand or unit that cannot be found yields an empty name instead of a failure.
    /// </summary>
    public async Task<ProductDetailItem?> GetDetailAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
            return null;

        var db = await _localDatabase.GetConnectionAsync();

        var product = await db.Table<LocalProduct>()
            .Where(x => x.LocalId == localId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        if (product is null)
            return null;

        var category = await db.Table<LocalCategory>()
            .Where(x => x.ServerId == product.CategoryId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        var brand = await db.Table<LocalBrand>()
            .Where(x => x.ServerId == product.BrandId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        var unit = await db.Table<LocalUnit>()
            .Where(x => x.ServerId == product.UnitId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();

        // GetStockTotalAsync adds up ServerQuantity + PendingDelta, whereas GetListAsync adds up
        // AvailableQuantity.
        var availableQuantity = product.ServerId is > 0
            ? await GetStockTotalAsync(db, product.ServerId)
            : product.SyncedStockQuantity;
        // Stays empty unless the product has a positive ServerId and at least one balance row. The
        // store and warehouse tables are read only in that case.
        var stockLocations = new List<ProductStockLocationItem>();

        if (product.ServerId is > 0)
        {
            var balances = await db.Table<LocalStockBalance>()
                .Where(x => x.ProductId == product.ServerId!.Value)
                .ToListAsync();
            if (balances.Count > 0)
            {
                var stores = await db.Table<LocalStore>()
                    .ToListAsync();
                var warehouses = await db.Table<LocalWarehouse>()
                    .ToListAsync();
                var storeNames = stores.ToDictionary(x => x.ServerId, x => x.StoreName);
                var warehouseNames = warehouses.ToDictionary(x => x.ServerId, x => x.Name);

                // Uses the same location mapping and ordering as GetListAsync.
                stockLocations = balances
                    .Select(balance => new ProductStockLocationItem
                    {
                        LocationType = string.Equals(balance.LocationType, "Warehouse", StringComparison.OrdinalIgnoreCase)
                            ? "Warehouse"
                            : "Store",
                        LocationName = string.Equals(balance.LocationType, "Warehouse", StringComparison.OrdinalIgnoreCase)
                            ? warehouseNames.GetValueOrDefault(balance.LocationId, $"Warehouse {balance.LocationId}")
                            : storeNames.GetValueOrDefault(balance.LocationId, $"Store {balance.LocationId}"),
                        AvailableQuantity = balance.AvailableQuantity
                    })
                    .OrderBy(x => x.LocationType == "Store" ? 0 : 1)
                    .ThenBy(x => x.LocationName)
                    .ToList();
            }
        }

        return new ProductDetailItem
        {
            LocalId = product.LocalId,
            ServerId = product.ServerId,
            Name = product.Name,
            Code = product.Code,
            CategoryName = category?.CategoryName ?? string.Empty,
            BrandName = brand?.BrandName ?? string.Empty,
            UnitName = unit?.UnitName ?? string.Empty,
            ProductCost = product.ProductCost,
            ProductPrice = product.ProductPrice,
            QuantityAlert = product.QuantityAlert,
            AvailableQuantity = availableQuantity,
            BarcodeSymbology = product.BarcodeSymbology,
            Description = product.Description,
            ImageUrl = product.ImageUrl,
            IssueDate = product.IssueDate,
            ExpiryDate = product.ExpiryDate,
            AddedByName = product.AddedByName,
            AddedDateTime = product.AddedDateTime,
            StockLocations = stockLocations
        };
    }

    /// <summary>
    /// Finds the product, which must not be deleted locally, and picks the stock location and
    /// quantity the editor starts with.
    /// </summary>
    public async Task<ProductEditModel?> GetForEditAsync(string localId)
    {
        var db = await _localDatabase.GetConnectionAsync();
        var product = await db.Table<LocalProduct>()
            .Where(x => x.LocalId == localId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();
        if (product is null)
            return null;

        // The saved location is a "Type:Id" string, such as "Store:3", or null.
        var location = product.StockLocation;
        LocalStockBalance? stock = null;
        if (product.ServerId is > 0)
        {
            var balances = await db.Table<LocalStockBalance>()
                .Where(x => x.ProductId == product.ServerId.Value)
                .ToListAsync();
            // With no saved location, the first balance that has positive stock is chosen, ordered
            // by type text and then by id. For example, given Warehouse:2 holding 4, Store:5
            // holding 0 and Store:9 holding 1, Store:9 is picked. With a saved location, the
            // balance whose key matches it is used.
            stock = string.IsNullOrWhiteSpace(location)
                ? balances.Where(x => x.AvailableQuantity > 0)
                    .OrderBy(x => x.LocationType).ThenBy(x => x.LocationId)
                    .FirstOrDefault()
                : balances.FirstOrDefault(x => x.BalanceKey == LocationKey(product.ServerId.Value, location));
            // ??= fills the location only when the saved value is null. It is rebuilt from the
            // chosen balance as "Type:Id".
            location ??= stock is null ? null : $"{stock.LocationType}:{stock.LocationId}";
        }

        // AvailableStock uses the chosen balance's AvailableQuantity, then the product's
        // StockQuantity, then 0. A product without a positive ServerId never has a balance here,
        // so it always falls through to StockQuantity.
        return new ProductEditModel
        {
            LocalId = product.LocalId,
            ServerId = product.ServerId,
            Name = product.Name,
            Code = product.Code,
            CategoryId = product.CategoryId,
            SubCategory = product.SubCategory,
            BrandId = product.BrandId,
            UnitId = product.UnitId,
            BarcodeSymbology = product.BarcodeSymbology,
            Description = product.Description,
            ProductPrice = product.ProductPrice,
            ProductCost = product.ProductCost,
            TaxType = product.TaxType,
            DiscountType = product.DiscountType,
            DiscountValue = product.DiscountValue,
            TaxValue = product.TaxValue,
            QuantityAlert = product.QuantityAlert,
            ImageUrl = product.ImageUrl,
            IssueDate = product.IssueDate,
            ExpiryDate = product.ExpiryDate,
            StockLocation = location,
            AvailableStock = stock?.AvailableQuantity ?? product.StockQuantity ?? 0
        };
    }

    /// <summary>
    /// Returns only stores and warehouses with a positive ServerId, each list sorted by name.
    /// </summary>
    public async Task<(List<LocalStore> Stores, List<LocalWarehouse> Warehouses)> GetLocationsAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();
        var stores = await db.Table<LocalStore>().Where(x => x.ServerId > 0).OrderBy(x => x.StoreName).ToListAsync();
        var warehouses = await db.Table<LocalWarehouse>().Where(x => x.ServerId > 0).OrderBy(x => x.Name).ToListAsync();
        return (stores, warehouses);
    }

    /// <summary>
    /// Returns 0 when the product id is missing or not positive, when the location is empty, or
    /// when no balance row has the key. A malformed location makes LocationKey return an empty key.
    /// </summary>
    public async Task<decimal> GetLocationStockAsync(int? serverProductId, string location)
    {
        if (!serverProductId.HasValue || serverProductId.Value <= 0 || string.IsNullOrEmpty(location))
            return 0;

        var db = await _localDatabase.GetConnectionAsync();
        var key = LocationKey(serverProductId.Value, location);
        var balance = await db.Table<LocalStockBalance>().Where(x => x.BalanceKey == key).FirstOrDefaultAsync();
        return balance?.AvailableQuantity ?? 0;
    }

    /// <summary>
    /// Unlike the private GetStockTotalAsync, this adds up AvailableQuantity across the product's
    /// balance rows.
    /// </summary>
    public async Task<decimal> GetTotalStockAsync(int? serverProductId)
    {
        if (!serverProductId.HasValue || serverProductId.Value <= 0)
            return 0;
        var db = await _localDatabase.GetConnectionAsync();
        var balances = await db.Table<LocalStockBalance>().Where(x => x.ProductId == serverProductId.Value).ToListAsync();
        return balances.Sum(x => x.AvailableQuantity);
    }

    /// <summary>
    /// Parses "Type:Id" into a balance key. It needs exactly two parts and a positive integer id,
    /// and any other input returns an empty string. The type part is not checked here. For example,
    /// (7, "Store:3") becomes BuildKey(7, "Store", 3), while "Store:0", "Store", "A:B:C" and null
    /// all give "".
    /// </summary>
    internal static string LocationKey(int productId, string? location)
    {
        var parts = location?.Split(':');
        return parts?.Length == 2 && int.TryParse(parts[1], out var locationId) && locationId > 0
            ? LocalStockBalance.BuildKey(productId, parts[0], locationId)
            : string.Empty;
    }

    /// <summary>
    /// Looks up the product even if it is already marked deleted locally. It then either removes
    /// the product outright or marks it deleted and queues a Delete operation.
    /// </summary>
    public async Task<ProductDeleteResult> DeleteAsync(string localId)
    {
        var db = await _localDatabase.GetConnectionAsync();

        var product = await db.Table<LocalProduct>()
            .Where(x => x.LocalId == localId)
            .FirstOrDefaultAsync();

        if (product is null)
            return ProductDeleteResult.Fail("Product not found.");

        // Uses the same matching as FindProductQueueAsync, but filters on status in memory. A
        // payload that fails to deserialize is skipped without error.
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Product")
            .ToListAsync();
        SyncQueueItem? existingQueue = null;
        foreach (var queueItem in queueItems.Where(x => x.Status is "Pending" or "NeedsReview"))
        {
            try
            {
                var payload = JsonSerializer.Deserialize<ProductPendingPayload>(queueItem.PayloadJson);
                if (payload is not null && string.Equals(payload.LocalId, product.LocalId, StringComparison.Ordinal))
                {
                    existingQueue = queueItem;
                    break;
                }
            }
            catch
            {
            }
        }

        // A product whose ServerId is null is removed from the database together with its queue
        // item, and nothing is queued. Only null counts as never synced here; a ServerId of 0
        // takes the path below.
        if (product.ServerId is null)
        {
            // When there is no queue item, AttemptCount lifts to null and the comparison is false,
            // so deletion goes ahead.
            if (existingQueue?.AttemptCount > 0)
                return ProductDeleteResult.Fail("This Product has a previously attempted sync. Synchronize it first, then delete it.");
            if (existingQueue is not null)
                await db.DeleteAsync(existingQueue);
            await db.DeleteAsync(product);
            return ProductDeleteResult.Ok();
        }

        if (existingQueue?.AttemptCount > 0)
            return ProductDeleteResult.Fail("This Product has a previously attempted sync. Synchronize it first, then delete it.");

        // Takes this product's pending stock adjustment back out of its balance row. For example,
        // a balance with PendingDelta 3 that came entirely from this product drops to 0. If the
        // balance row is gone the delete is refused, and nothing has been written yet.
        LocalStockBalance? cancelledStock = null;
        if (product.StockPendingDelta != 0 && !string.IsNullOrWhiteSpace(product.StockLocation))
        {
            var balanceKey = LocationKey(product.ServerId.Value, product.StockLocation);
            cancelledStock = await db.Table<LocalStockBalance>()
                .Where(x => x.BalanceKey == balanceKey)
                .FirstOrDefaultAsync();
            if (cancelledStock is null)
                return ProductDeleteResult.Fail("Stock adjustment is missing. Synchronize before deleting.");

            cancelledStock.PendingDelta -= product.StockPendingDelta;
            product.StockPendingDelta = 0;
            product.StockBaseQuantity = 0;
            product.StockQuantity = null;
        }
        // Soft delete: the row stays so it can be synced, and every read here filters it out.
        product.IsDeletedLocally = true;

        // The delete payload carries only identity and reference fields, plus LastChangedTicks as
        // the base server version.
        var deletePayload = JsonSerializer.Serialize(new ProductPendingPayload
        {
            LocalId = product.LocalId,
            ServerId = product.ServerId,
            BaseServerVersion = product.LastChangedTicks,
            Name = product.Name,
            Code = product.Code,
            CategoryId = product.CategoryId,
            BrandId = product.BrandId,
            UnitId = product.UnitId
        });
        // The existing queue item is reused as a Delete with a new OperationId and cleared attempt
        // state. This way each product has at most one queued operation at a time.
        if (existingQueue is not null)
        {
            existingQueue.OperationId = Guid.NewGuid().ToString("N");
            existingQueue.OperationType = "Delete";
            existingQueue.PayloadJson = deletePayload;
            existingQueue.Status = "Pending";
            existingQueue.AttemptCount = 0;
            existingQueue.LastAttemptAtUtc = null;
            existingQueue.LastError = null;
        }

        // The balance, the product and the queue change are written together.
        // RunInTransactionAsync rolls back if any write throws.
        await db.RunInTransactionAsync(connection =>
        {
            if (cancelledStock is not null)
                connection.Update(cancelledStock);
            connection.Update(product);
            if (existingQueue is not null)
                connection.Update(existingQueue);
            else
                connection.Insert(BuildProductQueueItem("Delete", deletePayload));
        });

        return ProductDeleteResult.Ok();
    }

    /// <summary>
    /// Returns the categories not deleted locally, sorted by name. GetBrandsAsync and GetUnitsAsync
    /// do the same for brands and units.
    /// </summary>
    public async Task<List<LocalCategory>> GetCategoriesAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return await db.Table<LocalCategory>()
            .Where(x => x.IsDeletedLocally == false)
            .OrderBy(x => x.CategoryName)
            .ToListAsync();
    }

    public async Task<List<LocalBrand>> GetBrandsAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return await db.Table<LocalBrand>()
            .Where(x => x.IsDeletedLocally == false)
            .OrderBy(x => x.BrandName)
            .ToListAsync();
    }

    public async Task<List<LocalUnit>> GetUnitsAsync()
    {
        var db = await _localDatabase.GetConnectionAsync();

        return await db.Table<LocalUnit>()
            .Where(x => x.IsDeletedLocally == false)
            .OrderBy(x => x.UnitName)
            .ToListAsync();
    }

    /// <summary>
    /// First validates the references, the stock location, the quantities and the name. It then
    /// creates or loads the product and copies the fields onto it. Next it takes the old pending
    /// stock delta back out and applies a new one, and finally QueuePendingChangeAsync persists
    /// everything. Every failure returns before any write.
    /// </summary>
    public async Task<ProductSaveResult> SaveAsync(ProductEditModel model)
    {
        var db = await _localDatabase.GetConnectionAsync();

        // Name and Code are trimmed here, so the model must provide non-null values for both.
        var name = model.Name.Trim();
        var code = model.Code.Trim();

        // An id of 0 means nothing was selected. A non-zero id must also match a row that exists
        // locally and is not deleted.
        if (model.CategoryId == 0)
            return ProductSaveResult.Fail("Category is required.");

        var category = await db.Table<LocalCategory>()
            .Where(x => x.ServerId == model.CategoryId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();
        if (category is null)
            return ProductSaveResult.Fail("Selected Category is not available locally.");

        if (model.BrandId == 0)
            return ProductSaveResult.Fail("Brand is required.");

        var brand = await db.Table<LocalBrand>()
            .Where(x => x.ServerId == model.BrandId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();
        if (brand is null)
            return ProductSaveResult.Fail("Selected Brand is not available locally.");

        if (model.UnitId == 0)
            return ProductSaveResult.Fail("Unit is required.");

        var unit = await db.Table<LocalUnit>()
            .Where(x => x.ServerId == model.UnitId && x.IsDeletedLocally == false)
            .FirstOrDefaultAsync();
        if (unit is null)
            return ProductSaveResult.Fail("Selected Unit is not available locally.");

        string? stockLocation = null;
        // A location is checked only when stock is managed and one was given. It must read
        // "Store:N" or "Warehouse:N" with a case-sensitive type and a positive N, and that row
        // must exist. When ManageStock is false, stockLocation stays null, so the product's
        // location is cleared below.
        if (model.ManageStock && !string.IsNullOrWhiteSpace(model.StockLocation))
        {
            var parts = model.StockLocation.Split(':');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var locationId) || locationId <= 0
                || parts[0] is not ("Store" or "Warehouse"))
                return ProductSaveResult.Fail("Select a valid store or warehouse.");

            var exists = parts[0] == "Store"
                ? await db.Table<LocalStore>().Where(x => x.ServerId == locationId).FirstOrDefaultAsync() is not null
                : await db.Table<LocalWarehouse>().Where(x => x.ServerId == locationId).FirstOrDefaultAsync() is not null;
            if (!exists)
                return ProductSaveResult.Fail("Selected stock location is not available locally.");
            stockLocation = model.StockLocation;
        }

        // Managed stock above zero needs a location, while zero stock may have none.
        if (model.ManageStock && model.AvailableStock > 0 && stockLocation is null)
            return ProductSaveResult.Fail("Select a store or warehouse for the stock.");

        // The negative check applies whether or not stock is managed. The two-decimal check
        // applies only to managed stock: 1.25 passes, but 1.255 changes when rounded and is
        // rejected.
        if (model.AvailableStock < 0)
            return ProductSaveResult.Fail("Available stock cannot be negative.");
        if (model.ManageStock && decimal.Round(model.AvailableStock, 2) != model.AvailableStock)
            return ProductSaveResult.Fail("Stock quantity supports up to two decimal places.");

        // Products marked deleted locally still count for the duplicate check. The product being
        // edited is excluded by LocalId. Names are compared trimmed and case-insensitively.
        var products = await db.Table<LocalProduct>().ToListAsync();

        var duplicateName = products.Any(x =>
            !string.Equals(x.LocalId, model.LocalId, StringComparison.Ordinal) &&
            string.Equals(x.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        if (duplicateName)
            return ProductSaveResult.Fail("Product name already exists!");

        // A blank LocalId means the model describes a new product.
        var isNew = string.IsNullOrWhiteSpace(model.LocalId);

        LocalProduct product;

        if (isNew)
        {
            // A new product gets a 32-hex-digit GUID as its LocalId and no ServerId. The creator's
            // name falls back from full name to email, and then to "Unknown".
            product = new LocalProduct
            {
                LocalId = Guid.NewGuid().ToString("N"),
                ServerId = null,
                AddedDateTime = DateTime.Now,
                AddedById = _authSession.UserId,
                AddedByName = _authSession.Current?.FullName ?? _authSession.Current?.Email ?? "Unknown",
                SyncedStockQuantity = 0
            };
        }
        else
        {
            // This lookup does not filter out products marked deleted locally.
            product = await db.Table<LocalProduct>()
                .Where(x => x.LocalId == model.LocalId)
                .FirstOrDefaultAsync();

            if (product is null)
                return ProductSaveResult.Fail("Product not found.");

            var existingQueue = await FindProductQueueAsync(db, product.LocalId);
            // Only a Pending item that has already been attempted blocks the edit. A NeedsReview
            // item is replaced later by QueuePendingChangeAsync.
            if (existingQueue?.Status == "Pending" && existingQueue.AttemptCount > 0)
                return ProductSaveResult.Fail("This Product has a previously attempted sync. Synchronize it first, then edit it.");

            product.UpdatedDateTime = DateTime.Now;
        }

        product.Name = name;
        product.Code = code;
        product.CategoryId = model.CategoryId;
        product.SubCategory = Clean(model.SubCategory);
        product.BrandId = model.BrandId;
        product.UnitId = model.UnitId;
        product.BarcodeSymbology = Clean(model.BarcodeSymbology);
        product.Description = Clean(model.Description);
        product.ProductPrice = model.ProductPrice;
        product.ProductCost = model.ProductCost;
        product.TaxType = Clean(model.TaxType);
        product.DiscountType = Clean(model.DiscountType);
        product.DiscountValue = model.DiscountValue;
        product.TaxValue = model.TaxValue;
        product.QuantityAlert = model.QuantityAlert;
        product.IssueDate = model.IssueDate;
        product.ExpiryDate = model.ExpiryDate;
        // A blank image URL is replaced with the default product image path.
        product.ImageUrl = string.IsNullOrWhiteSpace(model.ImageUrl)
            ? "/images/products/default.jpg"
            : model.ImageUrl;
        // Holds the balance rows to write, keyed by BalanceKey. When the old and new locations
        // match, GetMutable returns the same object both times, so undoing the old delta and
        // adding the new one add up on one row.
        var changedBalances = new Dictionary<string, LocalStockBalance>(StringComparer.Ordinal);
        // Applies only to a product with a positive ServerId. Its previous pending delta is
        // removed from the old location's balance. If that row is missing the save fails, and the
        // changed product object is discarded because nothing has been written.
        if (product.StockPendingDelta != 0 && product.ServerId is > 0)
        {
            var foldedStock = await GetMutable(product.StockLocation);
            if (foldedStock is null)
                return ProductSaveResult.Fail("Previous stock adjustment is missing. Synchronize before editing.");
            foldedStock.PendingDelta -= product.StockPendingDelta;
        }

        // The product's stock fields are reset and then rebuilt from the new location and
        // quantity.
        product.StockLocation = stockLocation;
        product.StockQuantity = stockLocation is null ? null : model.AvailableStock;
        product.StockPendingDelta = 0;
        product.StockBaseQuantity = 0;
        if (stockLocation is not null)
        {
            var existingStock = await GetMutable(stockLocation);
            var oldStock = existingStock?.AvailableQuantity ?? 0;
            // The delta moves the location from its current AvailableQuantity (0 when there is no
            // row) to the requested amount. StockBaseQuantity records the server quantity the
            // delta is measured from.
            var requestedDelta = model.AvailableStock - oldStock;
            var serverQuantity = existingStock?.ServerQuantity ?? 0;
            // The result must not go below zero on the server side. For example, with
            // ServerQuantity 4 a delta of -6 gives -2 and is rejected.
            if (serverQuantity + requestedDelta < 0)
                return ProductSaveResult.Fail("Synchronize pending stock movements before setting this quantity.");
            product.StockPendingDelta = requestedDelta;
            product.StockBaseQuantity = serverQuantity;
            // A balance row is created or changed only for a synced product with a non-zero delta.
            // For an unsynced product the delta is kept only on the product. The new row's key and
            // location are parsed from stockLocation, whose shape was validated above.
            if (product.ServerId is > 0 && requestedDelta != 0)
            {
                existingStock ??= new LocalStockBalance
                {
                    BalanceKey = LocationKey(product.ServerId!.Value, stockLocation),
                    ProductId = product.ServerId!.Value,
                    LocationType = stockLocation.Split(':')[0],
                    LocationId = int.Parse(stockLocation.Split(':')[1]),
                    ServerQuantity = 0
                };
                existingStock.PendingDelta += requestedDelta;
                changedBalances[existingStock.BalanceKey] = existingStock;
            }
        }
        // Products without a positive ServerId keep their quantity in SyncedStockQuantity, which
        // the list and detail reads use for them.
        if (product.ServerId is not > 0)
            product.SyncedStockQuantity = product.StockQuantity ?? 0;

        await QueuePendingChangeAsync(db, product, isNew, changedBalances.Values.ToList());
        return ProductSaveResult.Ok(product.LocalId);

        // Captures product and changedBalances. It returns null for an unsynced product or an
        // empty location, and otherwise returns a cached or freshly loaded balance so each key
        // maps to one instance.
        async Task<LocalStockBalance?> GetMutable(string? location)
        {
            if (product.ServerId is not > 0 || string.IsNullOrEmpty(location)) return null;
            var key = LocationKey(product.ServerId!.Value, location);
            if (changedBalances.TryGetValue(key, out var balance)) return balance;
            balance = await db.Table<LocalStockBalance>().Where(x => x.BalanceKey == key).FirstOrDefaultAsync();
            if (balance is not null) changedBalances[key] = balance;
            return balance;
        }
    }

    /// <summary>
    /// Builds the full product payload. The stock fields are filled only when a pending delta
    /// exists; for example, base 10 with delta -3 sends StockQuantity 7 and StockBaseQuantity 10.
    /// The product is saved as Create while ServerId is null and as Update otherwise.
    /// </summary>
    private async Task QueuePendingChangeAsync(
        SQLiteAsyncConnection db,
        LocalProduct product,
        bool isNew,
        List<LocalStockBalance> balances)
    {
        var payload = new ProductPendingPayload
        {
            LocalId = product.LocalId,
            ServerId = product.ServerId,
            BaseServerVersion = product.LastChangedTicks,
            Name = product.Name,
            Code = product.Code,
            CategoryId = product.CategoryId,
            SubCategory = product.SubCategory,
            BrandId = product.BrandId,
            UnitId = product.UnitId,
            BarcodeSymbology = product.BarcodeSymbology,
            Description = product.Description,
            ProductPrice = product.ProductPrice,
            ProductCost = product.ProductCost,
            TaxType = product.TaxType,
            DiscountType = product.DiscountType,
            DiscountValue = product.DiscountValue,
            TaxValue = product.TaxValue,
            QuantityAlert = product.QuantityAlert,
            StockLocation = product.StockPendingDelta == 0 ? null : product.StockLocation,
            StockQuantity = product.StockPendingDelta == 0 ? null : product.StockBaseQuantity + product.StockPendingDelta,
            StockBaseQuantity = product.StockPendingDelta == 0 ? null : product.StockBaseQuantity,
            ImageUrl = product.ImageUrl,
            IssueDate = product.IssueDate,
            ExpiryDate = product.ExpiryDate
        };

        // The queue lookup runs before the transaction. The transaction then either inserts,
        // replaces or updates the item.
        var existingQueue = await FindProductQueueAsync(db, product.LocalId);

        var payloadJson = JsonSerializer.Serialize(payload);
        var operationType = product.ServerId is null ? "Create" : "Update";

        // The product, its balances and its queue item are written together, and the transaction
        // rolls back if any write throws.
        await db.RunInTransactionAsync(connection =>
        {
            if (isNew)
            {
                connection.Insert(product);
            }
            else
            {
                connection.Update(product);
            }

            // InsertOrReplace covers both new balance rows and existing ones changed in SaveAsync.
            foreach (var balance in balances)
                connection.InsertOrReplace(balance);

            if (existingQueue is null)
            {
                connection.Insert(BuildProductQueueItem(operationType, payloadJson));
                return;
            }

            // A NeedsReview item is dropped and replaced with a fresh one, which has a new
            // OperationId and zero attempts.
            if (string.Equals(existingQueue.Status, "NeedsReview", StringComparison.OrdinalIgnoreCase))
            {
                connection.Delete(existingQueue);
                connection.Insert(BuildProductQueueItem(operationType, payloadJson));
                return;
            }

            // A Pending item is updated in place and keeps its OperationId, AttemptCount and
            // CreatedAtUtc.
            existingQueue.OperationType = operationType;
            existingQueue.PayloadJson = payloadJson;
            existingQueue.LastError = null;
            existingQueue.Status = "Pending";
            existingQueue.LastAttemptAtUtc = null;
            connection.Update(existingQueue);
        });
    }

    /// <summary>
    /// Creates a new Pending item for the Product module with a fresh OperationId, zero attempts
    /// and a UTC creation time.
    /// </summary>
    private static SyncQueueItem BuildProductQueueItem(string operationType, string payloadJson)
    {
        return new SyncQueueItem
        {
            OperationId = Guid.NewGuid().ToString("N"),
            Module = "Product",
            OperationType = operationType,
            PayloadJson = payloadJson,
            Status = "Pending",
            AttemptCount = 0,
            CreatedAtUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns the first Pending or NeedsReview Product item whose payload LocalId matches exactly,
    /// in the order the query returns them. Unreadable payloads are skipped, and null means no
    /// match.
    /// </summary>
    private static async Task<SyncQueueItem?> FindProductQueueAsync(SQLiteAsyncConnection db, string localId)
    {
        var queueItems = await db.Table<SyncQueueItem>()
            .Where(x => x.Module == "Product" && (x.Status == "Pending" || x.Status == "NeedsReview"))
            .ToListAsync();
        foreach (var queueItem in queueItems)
        {
            try
            {
                var payload = JsonSerializer.Deserialize<ProductPendingPayload>(queueItem.PayloadJson);
                if (payload is not null && string.Equals(payload.LocalId, localId, StringComparison.Ordinal))
                    return queueItem;
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Filters, counts and pages in SQL rather than in memory. Page is raised to at least 1. A page
    /// size of 0 or less becomes 10 and anything above 100 becomes 100, so 250 gives 100.
    /// </summary>
    public async Task<ProductPagedResult> GetPagedListAsync(int page, int pageSize = 10, string? search = null)
    {
        page = Math.Max(1, page);
        pageSize = pageSize <= 0 ? 10 : Math.Min(pageSize, 100);
        var db = await _localDatabase.GetConnectionAsync();

        var categories = await db.Table<LocalCategory>().Where(x => x.IsDeletedLocally == false).ToListAsync();
        var brands = await db.Table<LocalBrand>().Where(x => x.IsDeletedLocally == false).ToListAsync();
        var units = await db.Table<LocalUnit>().Where(x => x.IsDeletedLocally == false).ToListAsync();

        var query = db.Table<LocalProduct>().Where(x => x.IsDeletedLocally == false);
        // TotalCount counts all products not deleted locally and ignores the search.
        var totalCount = await query.CountAsync();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Category and brand names live in other tables, so matching names are first turned
            // into id lists. Name and code are compared in lowercase inside the query. The four
            // branches keep an empty id list out of the query.
            var value = search.Trim().ToLowerInvariant();
            var categoryIds = categories
                .Where(x => (x.CategoryName ?? string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.ServerId)
                .ToList();
            var brandIds = brands
                .Where(x => (x.BrandName ?? string.Empty).Contains(value, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.ServerId)
                .ToList();
            var hasCategoryIds = categoryIds.Count > 0;
            var hasBrandIds = brandIds.Count > 0;

            if (hasCategoryIds && hasBrandIds)
                query = query.Where(x =>
                    x.Name.ToLower().Contains(value) ||
                    x.Code.ToLower().Contains(value) ||
                    categoryIds.Contains(x.CategoryId) ||
                    brandIds.Contains(x.BrandId));
            else if (hasCategoryIds)
                query = query.Where(x =>
                    x.Name.ToLower().Contains(value) ||
                    x.Code.ToLower().Contains(value) ||
                    categoryIds.Contains(x.CategoryId));
            else if (hasBrandIds)
                query = query.Where(x =>
                    x.Name.ToLower().Contains(value) ||
                    x.Code.ToLower().Contains(value) ||
                    brandIds.Contains(x.BrandId));
            else
                query = query.Where(x =>
                    x.Name.ToLower().Contains(value) ||
                    x.Code.ToLower().Contains(value));
        }

        var filteredCount = await query.CountAsync();
        // There is always at least one page, and a page past the end is clamped to the last one.
        // For example, 23 matches at 10 per page give 3 pages, and page 5 becomes page 3 with
        // offset 20 and 3 items.
        var totalPages = filteredCount == 0 ? 1 : (int)Math.Ceiling(filteredCount / (double)pageSize);
        if (page > totalPages)
            page = totalPages;
        var offset = (page - 1) * pageSize;

        var products = await query
            .OrderByDescending(x => x.Name)
            .Skip(offset)
            .Take(pageSize)
            .ToListAsync();

        // Stock totals are loaded only for the products on this page.
        var stockTotals = await GetStockTotalsAsync(db, products.Select(x => x.ServerId));

        var categoryMap = categories.ToDictionary(x => x.ServerId, x => x.CategoryName);
        var brandMap = brands.ToDictionary(x => x.ServerId, x => x.BrandName);
        var unitMap = units.ToDictionary(x => x.ServerId, x => x.UnitName);

        var items = products
            .Select(x => new ProductListItem
            {
                LocalId = x.LocalId,
                ServerId = x.ServerId,
                Name = x.Name,
                Code = x.Code,
                CategoryName = categoryMap.GetValueOrDefault(x.CategoryId, string.Empty),
                BrandName = brandMap.GetValueOrDefault(x.BrandId, string.Empty),
                UnitName = unitMap.GetValueOrDefault(x.UnitId, string.Empty),
                ProductCost = x.ProductCost,
                ProductPrice = x.ProductPrice,
                AvailableQuantity = x.ServerId is null ? x.SyncedStockQuantity : stockTotals.GetValueOrDefault(x.ServerId.Value, 0),
                AddedByName = x.AddedByName,
                AddedDateTime = x.AddedDateTime,
                ImageUrl = x.ImageUrl
            })
            .ToList();

        return new ProductPagedResult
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
    /// Sums ServerQuantity + PendingDelta for each product, using one query with one ? placeholder
    /// per distinct positive id. For example, [7, null, 7, 9] becomes [7, 9] and "?,?". No ids
    /// means an empty map and no query.
    /// </summary>
    private static async Task<Dictionary<int, decimal>> GetStockTotalsAsync(
        SQLiteAsyncConnection db,
        IEnumerable<int?> serverProductIds)
    {
        var productIds = serverProductIds.Where(x => x is > 0).Select(x => x!.Value).Distinct().ToList();
        if (productIds.Count == 0)
            return [];

        var placeholders = string.Join(",", productIds.Select(_ => "?"));
        var parameters = productIds.Cast<object>().ToArray();
        var balances = await db.QueryAsync<LocalStockBalance>(
            $"""
SELECT *
FROM StockBalances
WHERE ProductId IN ({placeholders})
""",
            parameters);

        return balances
            .GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.ServerQuantity + x.PendingDelta));
    }

    /// <summary>
    /// Same sum as GetStockTotalsAsync for a single product. Returns 0 without a query when the id
    /// is missing or not positive.
    /// </summary>
    private static async Task<decimal> GetStockTotalAsync(
        SQLiteAsyncConnection db,
        int? serverProductId)
    {
        if (!serverProductId.HasValue || serverProductId.Value <= 0)
            return 0;

        var balances = await db.Table<LocalStockBalance>()
            .Where(x => x.ProductId == serverProductId.Value)
            .ToListAsync();
        return balances.Sum(x => x.ServerQuantity + x.PendingDelta);
    }

    /// <summary>
    /// Trims text and turns null, empty or whitespace into null.
    /// </summary>
    private static string? Clean(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
