/*
 * Code-behind for a Blazor page that shows one locally stored sale, chosen by the LocalId route
 * parameter. Each time parameters are set, it loads the default settings and then the sale detail,
 * with a loading flag set around both awaits. Money is formatted through the settings service
 * using the loaded settings. Status strings map to badge CSS classes.
 */
using Microsoft.AspNetCore.Components;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Sale;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Sale;

public partial class SaleDetail
{
    #region Route Parameter

    [Parameter]
    public string LocalId { get; set; } = string.Empty;

    #endregion

    #region Services

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private SaleLocalService SaleLocalService { get; set; } = default!;

    #endregion

    #region Properties

    private SaleDetailItem? _sale;

    private LocalDefaultSetting? _defaultSetting;

    private bool _loading = true;

    #endregion

    #region Lifecycle

    protected override async Task OnParametersSetAsync()
    {
        // Set again on every parameter change, so the page shows its loading state when moving
        // between sales without a new component.
        _loading = true;

        try
        {
            _defaultSetting =
                await DefaultSettingLocalService.GetAsync();

            _sale =
                await SaleLocalService.GetDetailAsync(LocalId);
        }
        finally
        {
            // Runs even if either load throws, so the page never stays in the loading state; the
            // exception still propagates.
            _loading = false;
        }
    }

    #endregion

    #region Sale Number

    /// <summary>
    /// Only a positive server id counts as synced: ServerId 42 gives "SO-42", while null or 0 gives
    /// "PENDING SYNC".
    /// </summary>
    private string SaleNumber =>
        _sale?.ServerId is > 0
            ? $"SO-{_sale.ServerId}"
            : "PENDING SYNC";

    #endregion

    #region Formatting

    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService
            .FormatMoney(
                amount,
                _defaultSetting);
    }

    private static string FormatQuantity(decimal quantity)
    {
        // Groups thousands and keeps up to two decimals, dropping trailing zeros: 1234.5 gives
        // "1,234.5" and 3 gives "3".
        return quantity
            .ToString("#,##0.##");
    }

    #endregion

    #region Status UI

    private static string GetStatusClass(string status)
    {
        // Matching ignores case; any other status, including null, falls through to the grey
        // badge.
        if (string.Equals(
            status,
            "Completed",
            StringComparison.OrdinalIgnoreCase))
        {
            return "bg-success text-white";
        }

        if (string.Equals(
            status,
            "Pending",
            StringComparison.OrdinalIgnoreCase))
        {
            return "bg-warning text-dark";
        }

        return "bg-secondary text-white";
    }

    private static string GetPaymentStatusClass(
        string status)
    {
        if (string.Equals(
            status,
            "Paid",
            StringComparison.OrdinalIgnoreCase))
        {
            return "bg-success text-white";
        }

        if (string.Equals(
            status,
            "Partial",
            StringComparison.OrdinalIgnoreCase))
        {
            return "bg-warning text-dark";
        }

        // Any status other than Paid or Partial, null included, gets the red badge.
        return "bg-danger text-white";
    }

    #endregion

    #region Navigation

    private void BackToSales()
    {
        Navigation.NavigateTo(
            "/sales",
            forceLoad: false);
    }

    #endregion
}
