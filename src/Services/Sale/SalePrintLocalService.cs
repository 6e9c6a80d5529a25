/*
 * Gathers the data for printing one locally stored sale: the sale detail, the default settings and
 * the customer's current available balance. GetAsync returns null for a blank id or an unknown
 * sale. Otherwise it combines results from the sale service, the settings service and a direct
 * query on the local customer balance table into one print model.
 */
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Services.Sale;

public sealed class SalePrintLocalService
{
    private readonly LocalDatabase _localDatabase;
    private readonly SaleLocalService _saleLocalService;
    private readonly DefaultSettingLocalService _defaultSettingLocalService;

    public SalePrintLocalService(
        LocalDatabase localDatabase,
        SaleLocalService saleLocalService,
        DefaultSettingLocalService defaultSettingLocalService)
    {
        _localDatabase = localDatabase;
        _saleLocalService = saleLocalService;
        _defaultSettingLocalService = defaultSettingLocalService;
    }

    public async Task<SalePrintViewModel?> GetAsync(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
            return null;

        var sale = await _saleLocalService.GetDetailAsync(localId);

        if (sale is null)
            return null;

        var setting = await _defaultSettingLocalService.GetAsync();

        // The balance stays zero for customer id 1 and for a customer with no balance row, so the
        // print model always carries a number.
        decimal currentCustomerBalance = 0m;

        if (sale.CustomerId != 1)
        {
            var db = await _localDatabase.GetConnectionAsync();

            var balance = await db.Table<LocalCustomerBalance>()
                .Where(x => x.CustomerId == sale.CustomerId)
                .FirstOrDefaultAsync();

            currentCustomerBalance = balance?.AvailableBalance ?? 0m;
        }

        return new SalePrintViewModel
        {
            Sale = sale,
            DefaultSetting = setting,
            CurrentCustomerBalance = currentCustomerBalance
        };
    }
}
