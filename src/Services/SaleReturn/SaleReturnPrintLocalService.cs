/*
 * Gathers everything needed to print one sale return from the local store: the header row, its
 * detail lines, the customer, the store, product names and codes, and the default settings.
 * Returns null when the id is blank or no live return matches. Names that cannot be resolved
 * locally become placeholders such as "Customer #12" or "Product #5".
 */
using SQLite;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.SaleReturn;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Services.SaleReturn;

public sealed class SaleReturnPrintLocalService
{
    private readonly LocalDatabase _localDatabase;
    private readonly DefaultSettingLocalService _defaultSettingLocalService;

    public SaleReturnPrintLocalService(
        LocalDatabase localDatabase,
        DefaultSettingLocalService defaultSettingLocalService)
    {
        _localDatabase = localDatabase;
        _defaultSettingLocalService = defaultSettingLocalService;
    }

    public async Task<SaleReturnPrintViewModel?> GetAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
            return null;

        SQLiteAsyncConnection db = await _localDatabase.GetConnectionAsync();
        LocalSaleReturn? saleReturn = await db.Table<LocalSaleReturn>().Where(x => x.LocalId == localId && !x.IsDeletedLocally).FirstOrDefaultAsync();
        if (saleReturn == null)
            return null;

        // Details are linked through the return's LocalId rather than its server id, so they are
        // found whether or not the return has a ServerId.
        List<LocalSaleReturnDetail> details = await db.Table<LocalSaleReturnDetail>().Where(x => x.SaleReturnLocalId == saleReturn.LocalId).ToListAsync();
        LocalCustomer? customer = await db.Table<LocalCustomer>().Where(x => x.ServerId == saleReturn.CustomerId).FirstOrDefaultAsync();
        LocalStore? store = await db.Table<LocalStore>().Where(x => x.ServerId == saleReturn.StoreId).FirstOrDefaultAsync();
        List<LocalProduct> localProducts = await db.Table<LocalProduct>().ToListAsync();
        // Products without a server id are dropped, and when several share one server id the first
        // is kept, so repeated keys cannot break the map.
        Dictionary<int, LocalProduct> productMap = localProducts.Where(x =>
            x.ServerId.HasValue).GroupBy(x => x.ServerId!.Value).ToDictionary(x => x.Key, x => x.First());
        LocalDefaultSetting defaultSetting = await _defaultSettingLocalService.GetAsync();

        SaleReturnPrintViewModel model = new()
        {
            SaleReturn = saleReturn,
            CustomerName = customer?.Name ?? $"Customer #{saleReturn.CustomerId}",
            CustomerPhone = customer?.PhoneNumber ?? string.Empty,
            StoreName = store?.StoreName ?? $"Store #{saleReturn.StoreId}",
            StoreCity = store?.City ?? string.Empty,
            DefaultSetting = defaultSetting
        };

        // Lines keep the order in which the query returned them, and amounts are copied from each
        // detail row as stored rather than recomputed.
        foreach (LocalSaleReturnDetail detail in details)
        {
            productMap.TryGetValue(detail.ProductId, out LocalProduct? product);
            model.Details.Add(new SaleReturnPrintLineItem
            {
                ProductId = detail.ProductId,
                ProductName = product?.Name ?? $"Product #{detail.ProductId}",
                ProductCode = product?.Code ?? string.Empty,
                SerialNo = detail.SerialNo,
                NetUnitPrice = detail.NetUnitPrice,
                SaleQty = detail.SaleQty,
                Quantity = detail.Quantity,
                Discount = detail.Discount,
                Tax = detail.Tax,
                Subtotal = detail.Subtotal
            });
        }

        return model;
    }
}
