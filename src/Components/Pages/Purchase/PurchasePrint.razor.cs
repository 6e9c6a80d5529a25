/*
 * Loads the purchase detail and default settings for the route's LocalId, then prints the page
 * once and may navigate back to the purchase list. OnParametersSetAsync fills the two fields and
 * clears _loading, and OnAfterRenderAsync waits for that flag before calling the print service,
 * with _printed blocking repeat prints. Computed properties turn settings and purchase data into
 * display text such as the company header, logo URL, order number and subtotal, with fallbacks
 * when settings or purchase are missing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.Purchase;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Purchase;

public partial class PurchasePrint
{
    [Inject]
    private AppPrintService AppPrintService { get; set; } = default!;
    [Parameter]
    public string LocalId { get; set; } = string.Empty;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private PurchaseLocalService PurchaseLocalService { get; set; } = default!;

    private PurchaseDetailItem? _purchase;
    private LocalDefaultSetting? _defaultSetting;

    private bool _loading = true;

    private bool _printed;

    protected override async Task OnParametersSetAsync()
    {
        // Reset on every parameter change so the print step waits for fresh data; the finally
        // block clears it even when a load throws.
        _loading = true;

        try
        {
            _defaultSetting =
                await DefaultSettingLocalService.GetAsync();

            _purchase =
                await PurchaseLocalService.GetDetailAsync(LocalId);
        }
        finally
        {
            _loading = false;
        }
    }

    protected override async Task OnAfterRenderAsync(
        bool firstRender)
    {
        // Printing runs only once, on the first render after loading finishes; without this check
        // every later re-render would open the print dialog again.
        if (_loading || _printed)
        {
            return;
        }

        _printed = true;

        await Task.Delay(200);

        await AppPrintService.PrintAsync(
            JS,
            "Mirelin Purchase Order");
        if (AppPrintService.ShouldNavigateAfterPrint)
        {
            BackToPurchase();
        }
    }

    private string CompanyName =>
        !string.IsNullOrWhiteSpace(_defaultSetting?.CompanyName)
            ? _defaultSetting.CompanyName
            : "Your Company Name";

    private string CompanyAddress =>
        _defaultSetting?.Address ?? string.Empty;

    private string CompanyPhone =>
        _defaultSetting?.CompanyPhone ?? string.Empty;

    /// <summary>
    /// A blank WebsiteUrl falls back to DevelopedBy, and to an empty string when both are missing.
    /// </summary>
    private string CompanySite =>
        !string.IsNullOrWhiteSpace(_defaultSetting?.WebsiteUrl)
            ? _defaultSetting.WebsiteUrl
            : _defaultSetting?.DevelopedBy ?? string.Empty;

    private string? LogoUrl
    {
        get
        {
            var path = _defaultSetting?.LogoPath;

            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // Absolute http or https paths are returned unchanged after trimming.
            path = path.Trim();

            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            // Relative paths are rooted and appended to a fixed base, e.g. "~/img/logo.png"
            // becomes "/img/logo.png" joined after the base with its trailing slash removed.
            path = path.TrimStart('~');

            if (!path.StartsWith('/'))
            {
                path = "/" + path;
            }

            return "https://pos.example/".TrimEnd('/') + path;
        }
    }

    /// <summary>
    /// A null or non-positive ServerId shows "PENDING SYNC"; a ServerId of 42 shows "PO-42".
    /// </summary>
    private string PurchaseNumber =>
        _purchase?.ServerId is > 0
            ? $"PO-{_purchase.ServerId}"
            : "PENDING SYNC";

    /// <summary>
    /// Sums quantity times net unit cost per line, e.g. 3 × 2.50 plus 1 × 4 gives 11.50; yields 0
    /// when no purchase is loaded.
    /// </summary>
    private decimal SubtotalBeforeOrderAdjustments =>
        _purchase?.Details
            .Sum(x => x.Quantity * x.NetUnitCost) ?? 0;

    private string WatermarkFontSize
    {
        get
        {
            // Longer company names get a smaller watermark font: 10 characters give 100px, 20 give
            // 45px, and more than 48 give 16px.
            var len = CompanyName.Length;

            return len <= 12
                ? "100px"
                : len <= 18
                    ? "65px"
                    : len <= 26
                        ? "45px"
                        : len <= 34
                            ? "30px"
                            : len <= 48
                                ? "20px"
                                : "16px";
        }
    }

    private string FormatMoney(decimal amount)
        => DefaultSettingLocalService.FormatMoney(
            amount,
            _defaultSetting);

    /// <summary>
    /// Drops trailing zeros and keeps at most two decimals, e.g. 1234.5 becomes "1,234.5" and 2
    /// becomes "2", with separators from the current culture.
    /// </summary>
    private static string FormatQuantity(decimal quantity)
        => quantity.ToString("#,##0.##");

    /// <summary>
    /// Lets the user print again on demand, following the same navigate-after-print rule as the
    /// automatic print.
    /// </summary>
    private async Task PrintAsync()
    {
        await AppPrintService.PrintAsync(
            JS,
            "Mirelin Purchase Order");
        if (AppPrintService.ShouldNavigateAfterPrint)
        {
            BackToPurchase();
        }
    }

    private void BackToPurchase()
    {
        Navigation.NavigateTo("/purchase");
    }
}
