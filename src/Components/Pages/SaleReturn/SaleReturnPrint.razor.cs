/*
 * Renders a printable sale-return document for the record whose local id comes from the route, and
 * starts printing once the data is on screen. When parameters arrive, the component checks print
 * permission, loads a view model through SaleReturnPrintLocalService and then clears the loading
 * flag. After a render with a loaded model, OnAfterRenderAsync calls AppPrintService one time per
 * parameter set and may then navigate back to the list. BuildRenderTree picks one of four views
 * (loading, no permission, not found, document) from the shared _loading, _model and CanPrint
 * state, and always appends a stylesheet whose watermark size depends on the company name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using Mirelin.Maui.Components.Layout;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.SaleReturn;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.SaleReturn;

namespace Mirelin.Maui.Components.Pages.SaleReturn;

/// <summary>
/// Both route templates bind the same LocalId parameter, so either URL opens this page inside
/// PrintLayout.
/// </summary>
[Layout(typeof(PrintLayout))]
[Route("/sale-return/print/{LocalId}")]
[Route("/sale-returns/print/{LocalId}")]
public class SaleReturnPrint : ComponentBase
{
    /// <summary>
    /// Checked again on each access, not cached, so the load, the auto-print and each render all
    /// see the session's current role and permission state. A user passes with either the Admin
    /// role or the CanPrintSaleReturn permission.
    /// </summary>
    private bool CanPrint
    {
        get
        {
            return
                AuthSession.IsInRole("Admin") ||
                AuthSession.HasPermission("CanPrintSaleReturn");
        }
    }

    /// <summary>
    /// Starts true so any render before OnParametersSetAsync finishes shows the spinner rather than
    /// the not-found view.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Filled from the route segment and passed as-is to SaleReturnPrintLocalService.GetAsync; it
    /// is not parsed or checked here.
    /// </summary>
    [Parameter]
    public string LocalId { get; set; } = string.Empty;

    /// <summary>
    /// Stays null when permission is denied or the lookup finds nothing; every property that reads
    /// SaleReturn assumes this is set.
    /// </summary>
    private SaleReturnPrintViewModel? _model;
    /// <summary>
    /// Guards against printing more than once per parameter set, because OnAfterRenderAsync runs
    /// after every render.
    /// </summary>
    private bool _autoPrintTriggered;

    [Inject]
    private AppPrintService AppPrintService { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private Mirelin.Maui.Services.Auth.AuthSession AuthSession { get; set; } = default!;


    [Inject]
    private SaleReturnPrintLocalService SaleReturnPrintLocalService { get; set; } = default!;

    /// <summary>
    /// Runs each time route parameters are set, including when the same component instance moves to
    /// a different LocalId.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        // Resetting here lets a new LocalId trigger a fresh auto-print even though the component
        // instance is reused.
        _autoPrintTriggered = false;

        try
        {
            // The permission check comes before the lookup, so no sale-return data is loaded for a
            // user who cannot print it. Nulling _model also stops a record from an earlier LocalId
            // staying on screen.
            if (!CanPrint)
            {
                _model = null;
                return;
            }

            // A null result leads BuildRenderTree to the "Sale Return not found" view.
            _model = await SaleReturnPrintLocalService.GetAsync(LocalId);
        }
        finally
        {
            // Inside finally so the spinner clears even when GetAsync throws; the exception still
            // leaves the method.
            _loading = false;
        }
    }

    /// <summary>
    /// firstRender is not used, because the model usually arrives after the first render; the
    /// guards below decide when printing starts.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Skips renders that happen while loading, when nothing was found, or after this parameter
        // set has already printed.
        if (_loading || _model is null || _autoPrintTriggered)
            return;

        // A second permission check, since CanPrint is read fresh from the session and could
        // differ from the one seen during loading.
        if (!CanPrint)
            return;

        // Set before the await so that renders occurring while PrintAsync is pending do not start
        // a second print.
        _autoPrintTriggered = true;

        try
        {
            // Reached only after a render that included the document markup, so the print call
            // runs against a page that already holds the sale return.
            await AppPrintService.PrintAsync(
                JS,
                "Mirelin Sale Return");

            // Navigation goes through ClosePrint to the sale-returns list when the print service
            // asks for it.
            if (AppPrintService.ShouldNavigateAfterPrint)
                ClosePrint();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Handler for the Print button. It repeats the auto-print call without the flag guard, so each
    /// click prints again.
    /// </summary>
    private async Task PrintAgainAsync()
    {
        await AppPrintService.PrintAsync(
            JS,
            "Mirelin Sale Return");

        if (AppPrintService.ShouldNavigateAfterPrint)
            ClosePrint();
    }

    /// <summary>
    /// Uses the null-forgiving operator, so it is only valid once _model is set. BuildRenderTree
    /// reads it only in the branch where _model is not null.
    /// </summary>
    private LocalSaleReturn SaleReturn => _model!.SaleReturn;

    /// <summary>
    /// Falls back to the literal "Your Company Name" when the setting is missing or blank. This
    /// value also drives the watermark text, its font size and the footer.
    /// </summary>
    private string CompanyName
        => !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CompanyName)
            ? _model!.DefaultSetting!.CompanyName!
            : "Your Company Name";

    /// <summary>
    /// An empty result still renders an empty paragraph in the header.
    /// </summary>
    private string CompanyAddress
        => !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.Address)
            ? _model!.DefaultSetting!.Address!
            : string.Empty;

    /// <summary>
    /// An empty result still prints the "Phone:" label, followed by nothing.
    /// </summary>
    private string CompanyPhone
        => !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CompanyPhone)
            ? _model!.DefaultSetting!.CompanyPhone!
            : string.Empty;

    /// <summary>
    /// Uses WebsiteUrl when it is non-blank, otherwise DevelopedBy, otherwise an empty string. An
    /// empty result hides the whole website span and link in the header.
    /// </summary>
    private string CompanyWebsite
        => !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.WebsiteUrl)
            ? _model!.DefaultSetting!.WebsiteUrl!
            : _model?.DefaultSetting?.DevelopedBy ?? string.Empty;

    /// <summary>
    /// Defaults to "$" when no symbol is configured; FormatMoney uses it for every money cell.
    /// </summary>
    private string CurrencySymbol
        => !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CurrencySymbol)
            ? _model!.DefaultSetting!.CurrencySymbol!
            : "$";

    /// <summary>
    /// False when settings are missing, which puts the symbol in front of the amount.
    /// </summary>
    private bool CurrencyRight => _model?.DefaultSetting?.IsCurrencyIconRightSide ?? false;

    /// <summary>
    /// A missing or non-positive ServerId is shown as "PENDING SYNC"; for example ServerId 42
    /// prints "SR-42".
    /// </summary>
    private string ReturnNumber
        => SaleReturn!.ServerId is null or <= 0
            ? "PENDING SYNC"
            : $"SR-{SaleReturn.ServerId}";

    /// <summary>
    /// Follows the same rule as ReturnNumber using SaleId: 0, a negative value or null gives
    /// "PENDING SYNC", and 7 gives "SO-7".
    /// </summary>
    private string SaleNumber
        => SaleReturn!.SaleId is null or <= 0
            ? "PENDING SYNC"
            : $"SO-{SaleReturn.SaleId}";

    /// <summary>
    /// Shows "N/A" when the person name is null, empty or only whitespace.
    /// </summary>
    private string ReturnPersonName
        => !string.IsNullOrWhiteSpace(SaleReturn!.SalesReturnPersonName)
            ? SaleReturn.SalesReturnPersonName!
            : "N/A";

    /// <summary>
    /// Summed from the detail lines rather than read from a stored total. With subtotals 10.50 and
    /// 4.25 the result is 14.75, and it is 0 when _model is null.
    /// </summary>
    private decimal ReturnSubtotal
        => _model?.Details.Sum(x => x.Subtotal) ?? 0m;

    /// <summary>
    /// Treats ReturnTax as a percentage of the summed detail subtotals and passes the product to
    /// RoundMoney. With ReturnTax 15 and subtotal 14.75, the value before rounding is 2.2125.
    /// </summary>
    private decimal ReturnTaxAmount
        => SaleReturnCalculationHelper.RoundMoney(
            SaleReturn!.ReturnTax / 100m * ReturnSubtotal);

    /// <summary>
    /// Picks a CSS size from the length of the upper-cased company name so longer names shrink to
    /// fit the rotated watermark. The default "Your Company Name" is 17 characters, which gives
    /// 65px, a 12-character name gives 100px, and anything over 34 gives 10px.
    /// </summary>
    private string WatermarkFontSize
    {
        get
        {
            var length = CompanyName.ToUpperInvariant().Length;

            return length switch
            {
                <= 12 => "100px",
                <= 18 => "65px",
                <= 26 => "45px",
                <= 34 => "20px",
                _ => "10px"
            };
        }
    }

    /// <summary>
    /// Turns the configured logo path into an image source. The checks run in order: a blank value
    /// or any path containing the stock icon name uses the bundled icon, a data URI or an absolute
    /// URI passes through unchanged, and everything else is joined to a fixed base host.
    /// </summary>
    private string LogoUrl
    {
        get
        {
            var logo = _model?.DefaultSetting?.LogoPath;

            if (string.IsNullOrWhiteSpace(logo) ||
                logo.Contains(
                    "stockicon.png",
                    StringComparison.OrdinalIgnoreCase))
            {
                return "img/stockicon.png";
            }

            // Inline image data is returned as-is so it is never joined onto the host.
            if (logo.StartsWith(
                "data:image/",
                StringComparison.OrdinalIgnoreCase))
            {
                return logo;
            }

            // Excluding strings that start with '/' sends rooted paths to the host join below
            // instead of passing them through as they are.
            if (!logo.StartsWith('/') && Uri.TryCreate(
                logo,
                UriKind.Absolute,
                out _))
            {
                return logo;
            }

            // Trims leading '~' and '/' characters so an app-relative path joins with a single
            // slash; for example "~/uploads/logo.png" becomes the base host followed by
            // "/uploads/logo.png".
            return "https://pos.shopserver.example/"
                .TrimEnd('/') +
                "/" +
                logo.TrimStart('~', '/');
        }
    }

    /// <summary>
    /// "N2" formats with the current culture's group and decimal separators and two decimals. For
    /// example 1234.5 can give "$1,234.50", or "1,234.50$" when CurrencyRight is true, with no
    /// space either way.
    /// </summary>
    private string FormatMoney(decimal value)
    {
        var amount = value.ToString("N2");

        return CurrencyRight
            ? $"{amount}{CurrencySymbol}"
            : $"{CurrencySymbol}{amount}";
    }

    /// <summary>
    /// Shows up to two decimals and drops trailing zeros: 2.00 becomes "2", 1.50 becomes "1.5" and
    /// 0.333 becomes "0.33". It is also used for tax percentages, which get no currency symbol.
    /// </summary>
    private static string FormatQuantity(decimal value)
    {
        return value.ToString("0.##");
    }

    /// <summary>
    /// Maps three stored payment codes to display labels. Null or an empty string gives "N/A", and
    /// any other value, including whitespace, is printed unchanged; for example "Cash" stays
    /// "Cash".
    /// </summary>
    private static string FormatPaymentType(string? value)
    {
        return value switch
        {
            "BankTransfer" => "Bank Transfer",
            "CreditCard" => "Card Payment",
            "MobilePayment" => "Mobile Payment",
            null or "" => "N/A",
            _ => value
        };
    }

    /// <summary>
    /// Shared by the Close buttons and by the post-print navigation, so all of them go to the same
    /// list route.
    /// </summary>
    private void ClosePrint()
    {
        Navigation.NavigateTo("/sale-returns");
    }

    /// <summary>
    /// The stylesheet is split at the watermark font-size: this part ends with "font-size: " and
    /// the next constant begins with ";". BuildRenderTree places WatermarkFontSize between them, so
    /// any edit must keep that open declaration at the join.
    /// </summary>
    private const string StylesBeforeWatermarkSize =
        "\r\n\r\n    html,\r\n    body {\r\n        background: #fff !important;\r\n    }\r\n\r\n\r\n" +
        "    .mirelin-print-layout {\r\n        background: #fff;\r\n        min-height: 100vh;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-page {\r\n        background: #fff;\r\n        min-height: 100vh;\r\n        padding-bottom: 75px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-loading,\r\n    .sr-print-not-found {\r\n        min-height: 100vh;\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: center;\r\n        flex-direction: column;\r\n        padding: 20px;\r\n        background: #fff;\r\n    }\r\n\r\n\r\n" +
        "    #sale-return-print-section {\r\n        background: #fff;\r\n        position: relative;\r\n        padding: 0 0 5mm 0;\r\n        width: 100%;\r\n    }\r\n\r\n\r\n" +
        "    #saleReturnPrintWatermark {\r\n        position: absolute;\r\n        top: 50%;\r\n        left: 50%;\r\n        transform: translate(-50%, -50%) rotate(-45deg);\r\n        font-size: ";

    private const string StylesAfterWatermarkSize =
        ";\r\n        font-weight: 700;\r\n        opacity: .05;\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        gap: 10px;\r\n        white-space: nowrap;\r\n        max-width: 95%;\r\n        overflow: hidden;\r\n        pointer-events: none;\r\n        user-select: none;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-wm-logo {\r\n        height: 1em;\r\n        object-fit: contain;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-company {\r\n        text-align: center;\r\n        margin-bottom: 12px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-logo {\r\n        max-width: 50px;\r\n        margin-bottom: 8px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-company h2 {\r\n        margin: 0;\r\n        font-weight: 700;\r\n        color: #333;\r\n        text-transform: uppercase;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-company p {\r\n        margin: 0;\r\n        font-size: 12px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-company a {\r\n        color: #007bff;\r\n        text-decoration: none;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-title {\r\n        border-top: 1px solid #ddd;\r\n        border-bottom: 1px solid #ddd;\r\n        text-align: center;\r\n        margin: 15px 0;\r\n        padding: 8px;\r\n    }\r\n\r\n\r\n" +
        "        .sr-print-title h3 {\r\n            margin: 0;\r\n            font-size: 18px;\r\n            font-weight: 700;\r\n            letter-spacing: 1px;\r\n        }\r\n\r\n\r\n" +
        "    .sr-print-info {\r\n        margin-bottom: 20px;\r\n        font-size: 12px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-info-row {\r\n        display: flex;\r\n        justify-content: space-between;\r\n        gap: 20px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-info h4,\r\n    .sr-print-notes h4 {\r\n        margin: 0 0 4px 0;\r\n        font-size: 13px;\r\n        font-weight: 700;\r\n        text-transform: uppercase;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-info p,\r\n    .sr-print-notes p {\r\n        margin: 0;\r\n        font-size: 12px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-return-info {\r\n        text-align: right;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-table {\r\n        width: 100%;\r\n        border-collapse: collapse;\r\n        font-size: 11px;\r\n        margin-bottom: 20px;\r\n    }\r\n\r\n\r\n" +
        "        .sr-print-table thead tr {\r\n            background: #f2f2f2;\r\n            color: #333;\r\n        }\r\n\r\n\r\n" +
        "        .sr-print-table th,\r\n        .sr-print-table td {\r\n            border: 1px solid #ddd;\r\n            padding: 7px;\r\n        }\r\n\r\n\r\n" +
        "        .sr-print-table th {\r\n            text-align: left;\r\n        }\r\n\r\n\r\n" +
        "    .sr-print-center {\r\n        text-align: center !important;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-right {\r\n        text-align: right !important;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-code {\r\n        font-size: 9px;\r\n        color: #777;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-imei {\r\n        font-size: 8px;\r\n        color: #6c757d;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-bottom {\r\n        display: flex;\r\n        justify-content: space-between;\r\n        gap: 20px;\r\n        align-items: flex-start;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-notes {\r\n        width: 48%;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-summary {\r\n        width: 46%;\r\n        border-collapse: collapse;\r\n        font-size: 11px;\r\n    }\r\n\r\n\r\n" +
        "        .sr-print-summary td {\r\n            border: 1px solid #ddd;\r\n            padding: 7px;\r\n        }\r\n\r\n\r\n" +
        "    .sr-print-grand-total {\r\n        font-weight: 700;\r\n        font-size: 12px;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-footer {\r\n        text-align: center;\r\n        margin-top: 25px;\r\n        font-size: 11px;\r\n        color: #555;\r\n    }\r\n\r\n\r\n" +
        "    .sr-print-actions {\r\n        position: fixed;\r\n        left: 0;\r\n        right: 0;\r\n        bottom: 0;\r\n        z-index: 9999;\r\n        display: flex;\r\n        gap: 10px;\r\n        justify-content: center;\r\n        padding: 12px;\r\n        background: rgba(255,255,255,.85);\r\n        backdrop-filter: blur(4px);\r\n        border-top: 1px solid #e5e7eb;\r\n    }\r\n\r\n\r\n" +
        "    @page {\r\n        size: A4;\r\n        margin: 12mm 8mm;\r\n    }\r\n\r\n\r\n" +
        "    @media print {\r\n\r\n        html,\r\n        body {\r\n            margin: 0 !important;\r\n            padding: 0 !important;\r\n            background: #fff !important;\r\n        }\r\n\r\n\r\n" +
        "        .no-print {\r\n            display: none !important;\r\n        }\r\n\r\n\r\n" +
        "        #sale-return-print-section {\r\n            width: 100%;\r\n            box-shadow: none !important;\r\n            border: none !important;\r\n        }\r\n    }\r\n\r\n\r\n" +
        "    @media (max-width: 600px) {\r\n\r\n        .sr-print-info-row,\r\n        .sr-print-bottom {\r\n            gap: 10px;\r\n        }\r\n\r\n\r\n" +
        "        .sr-print-summary {\r\n            width: 52%;\r\n        }\r\n    }\r\n\r\n";

    /// <summary>
    /// Defines eight header columns. The cells written per row in BuildRenderTree must stay in the
    /// same count and order: index, product, sold qty, return qty, unit price, discount, VAT %,
    /// subtotal.
    /// </summary>
    private const string ItemTableHeader =
        "<thead><tr><th class=\"sr-print-center\">\r\n                            #\r\n                        </th>\r\n\r\n\r\n" +
        "                        <th>\r\n                            Product\r\n                        </th>\r\n\r\n\r\n" +
        "                        <th class=\"sr-print-center\">\r\n                            Sold Qty\r\n                        </th>\r\n\r\n\r\n" +
        "                        <th class=\"sr-print-center\">\r\n                            Return Qty\r\n                        </th>\r\n\r\n\r\n" +
        "                        <th class=\"sr-print-right\">\r\n                            Unit Price\r\n                        </th>\r\n\r\n\r\n" +
        "                        <th class=\"sr-print-right\">\r\n                            Discount\r\n                        </th>\r\n\r\n\r\n" +
        "                        <th class=\"sr-print-right\">\r\n                            VAT %\r\n                        </th>\r\n\r\n\r\n" +
        "                        <th class=\"sr-print-right\">\r\n                            Subtotal\r\n                        </th></tr></thead>\r\n\r\n\r\n                ";

    /// <summary>
    /// Each builder call uses a fixed sequence number tied to its place in the code. The loop
    /// reuses 110 to 148 for every row, which matches how those numbers identify source positions
    /// rather than output elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title is emitted in every state, loading included.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Print Sale Return")));
        builder.CloseComponent();

        // Branch order matters: loading is checked first so a null _model during loading shows the
        // spinner and not "not found", and permission is checked before the null check because
        // _model is also null when access is denied.
        if (_loading)
        {
            builder.AddMarkupContent(3, "<div class=\"sr-print-loading\"><div class=\"spinner-border text-primary\"></div></div>");
        }
        else if (!CanPrint)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "sr-print-not-found");
            builder.AddMarkupContent(6, "<div class=\"alert alert-danger\">\r\n            You do not have permission to print Sale Returns.\r\n        </div>\r\n\r\n\r\n        ");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "btn btn-secondary");
            // The Close button in the permission-denied view returns to the list without printing.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrint));
            builder.AddMarkupContent(11, "\r\n\r\n            Close\r\n\r\n        ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_model is null)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sr-print-not-found");
            builder.AddMarkupContent(14, "<div class=\"alert alert-danger\">\r\n            Sale Return not found.\r\n        </div>\r\n\r\n\r\n        ");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "btn btn-secondary");
            // The not-found view uses the same Close behaviour.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrint));
            builder.AddMarkupContent(19, "\r\n\r\n            Close\r\n\r\n        ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sr-print-page");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "id", "sale-return-print-section");

            // Watermark
            builder.OpenElement(24, "div");
            // The watermark puts the company name between two copies of the logo. The logo class
            // sets height to 1em, so the logos scale with WatermarkFontSize.
            builder.AddAttribute(25, "id", "saleReturnPrintWatermark");
            builder.OpenElement(26, "img");
            // The watermark images have no onerror fallback; only the header logo below swaps in
            // the stock icon when loading fails.
            builder.AddAttribute(27, "src", LogoUrl);
            builder.AddAttribute(28, "alt", "logo");
            builder.AddAttribute(29, "class", "sr-print-wm-logo");
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n\r\n\r\n                ");
            builder.OpenElement(31, "span");
            builder.AddContent(32, CompanyName.ToUpperInvariant());
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n\r\n\r\n                ");
            builder.OpenElement(34, "img");
            builder.AddAttribute(35, "src", LogoUrl);
            builder.AddAttribute(36, "alt", "logo");
            builder.AddAttribute(37, "class", "sr-print-wm-logo");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n\r\n\r\n            \r\n\r\n            ");

            // Company header
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "sr-print-company");
            builder.OpenElement(41, "img");
            builder.AddAttribute(42, "src", LogoUrl);
            // The inline script replaces a broken header logo with the bundled stock icon.
            builder.AddAttribute(43, "onerror", "this.src='img/stockicon.png';");
            builder.AddAttribute(44, "alt", "Company Logo");
            builder.AddAttribute(45, "class", "sr-print-logo");
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n\r\n\r\n                ");
            builder.OpenElement(47, "h2");
            builder.AddContent(48, CompanyName);
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n\r\n\r\n                ");
            builder.OpenElement(50, "p");
            builder.AddContent(51, CompanyAddress);
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n\r\n\r\n                ");
            builder.OpenElement(53, "p");
            builder.AddMarkupContent(54, "\r\n\r\n                    Phone:\r\n                    ");
            builder.AddContent(55, CompanyPhone);
            // Read through a property that re-evaluates the settings fallback each time it is
            // used; a blank result omits the separator, the label and the link together.
            if (!string.IsNullOrWhiteSpace(CompanyWebsite))
            {
                builder.AddMarkupContent(56, "<span>\r\n                            |\r\n                            Website:\r\n                        </span>");
                builder.OpenElement(57, "a");
                builder.AddAttribute(58, "href", CompanyWebsite);
                builder.AddContent(59, CompanyWebsite);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(60, "\r\n\r\n\r\n            \r\n\r\n            ");

            builder.AddMarkupContent(61, "<div class=\"sr-print-title\"><h3>\r\n                    SALE RETURN\r\n                </h3></div>\r\n\r\n\r\n            \r\n\r\n            ");

            // Customer and return details
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "sr-print-info");
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "sr-print-info-row");

            builder.OpenElement(66, "div");
            builder.AddMarkupContent(67, "<h4>\r\n                            Customer Details\r\n                        </h4>\r\n\r\n\r\n                        ");
            builder.OpenElement(68, "p");
            builder.AddMarkupContent(69, "<strong>\r\n                                Name:\r\n                            </strong>\r\n\r\n                            ");
            builder.AddContent(70, _model.CustomerName);
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n\r\n\r\n                        ");
            builder.OpenElement(72, "p");
            builder.AddMarkupContent(73, "<strong>\r\n                                Phone:\r\n                            </strong>\r\n\r\n                            ");
            // A blank customer phone prints "N/A"; the customer name and store name above and
            // below are printed as they come.
            builder.AddContent(74, string.IsNullOrWhiteSpace(_model.CustomerPhone) ? "N/A" : _model.CustomerPhone);
            builder.CloseElement();
            builder.AddMarkupContent(75, "\r\n\r\n\r\n                        ");
            builder.OpenElement(76, "p");
            builder.AddMarkupContent(77, "<strong>\r\n                                Store:\r\n                            </strong>\r\n\r\n                            ");
            builder.AddContent(78, _model.StoreName);
            builder.CloseElement();
            // The City paragraph appears only when a city is present, so the details column can
            // have three or four lines.
            if (!string.IsNullOrWhiteSpace(_model.StoreCity))
            {
                builder.OpenElement(79, "p");
                builder.AddMarkupContent(80, "<strong>\r\n                                    City:\r\n                                </strong>\r\n\r\n                                ");
                builder.AddContent(81, _model.StoreCity);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n\r\n\r\n                    \r\n\r\n                    ");

            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "sr-print-return-info");
            builder.AddMarkupContent(85, "<h4>\r\n                            Return Details\r\n                        </h4>\r\n\r\n\r\n                        ");
            builder.OpenElement(86, "p");
            builder.AddMarkupContent(87, "<strong>\r\n                                Return ID:\r\n                            </strong>\r\n\r\n                            ");
            builder.AddContent(88, ReturnNumber);
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n\r\n\r\n                        ");
            builder.OpenElement(90, "p");
            builder.AddMarkupContent(91, "<strong>\r\n                                Original Sale:\r\n                            </strong>\r\n\r\n                            ");
            builder.AddContent(92, SaleNumber);
            builder.CloseElement();
            builder.AddMarkupContent(93, "\r\n\r\n\r\n                        ");
            builder.OpenElement(94, "p");
            builder.AddMarkupContent(95, "<strong>\r\n                                Date:\r\n                            </strong>\r\n\r\n                            ");
            // The day-month-year order is fixed, but the '/' in a custom date format is the
            // current culture's date separator.
            builder.AddContent(96, SaleReturn.ReturnDate.ToString("dd/MM/yyyy"));
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n\r\n\r\n                        ");
            builder.OpenElement(98, "p");
            builder.AddMarkupContent(99, "<strong>\r\n                                Return By:\r\n                            </strong>\r\n\r\n                            ");
            builder.AddContent(100, ReturnPersonName);
            builder.CloseElement();
            builder.AddMarkupContent(101, "\r\n\r\n\r\n                        ");
            builder.OpenElement(102, "p");
            builder.AddMarkupContent(103, "<strong>\r\n                                Status:\r\n                            </strong>\r\n\r\n                            ");
            // Status is printed as the raw stored value with no mapping.
            builder.AddContent(104, SaleReturn.Status);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(105, "\r\n\r\n\r\n            \r\n\r\n            ");

            // Returned items
            builder.OpenElement(106, "table");
            builder.AddAttribute(107, "class", "sr-print-table");
            builder.AddMarkupContent(108, ItemTableHeader);
            builder.OpenElement(109, "tbody");
            // Rows are numbered from 1 by list position, not by any id on the detail.
            for (var index = 0; index < _model.Details.Count; index++)
            {
                var item = _model.Details[index];

                builder.OpenElement(110, "tr");

                builder.OpenElement(111, "td");
                builder.AddAttribute(112, "class", "sr-print-center");
                builder.AddContent(113, index + 1);
                builder.CloseElement();
                builder.AddMarkupContent(114, "\r\n\r\n\r\n                            ");

                builder.OpenElement(115, "td");
                builder.OpenElement(116, "strong");
                builder.AddContent(117, item.ProductName);
                builder.CloseElement();
                // Product code and serial number lines are each added only when non-blank, so row
                // heights can differ.
                if (!string.IsNullOrWhiteSpace(item.ProductCode))
                {
                    builder.OpenElement(118, "div");
                    builder.AddAttribute(119, "class", "sr-print-code");
                    builder.AddContent(120, item.ProductCode);
                    builder.CloseElement();
                }
                if (!string.IsNullOrWhiteSpace(item.SerialNo))
                {
                    builder.OpenElement(121, "div");
                    builder.AddAttribute(122, "class", "sr-print-imei");
                    builder.AddMarkupContent(123, "\r\n\r\n                                        Serial / IMEI:\r\n                                        ");
                    builder.AddContent(124, item.SerialNo);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(125, "\r\n\r\n\r\n                            ");

                builder.OpenElement(126, "td");
                builder.AddAttribute(127, "class", "sr-print-center");
                // SaleQty is the quantity on the original sale and Quantity below is the amount
                // being returned; both go through FormatQuantity.
                builder.AddContent(128, FormatQuantity(item.SaleQty));
                builder.CloseElement();
                builder.AddMarkupContent(129, "\r\n\r\n\r\n                            ");

                builder.OpenElement(130, "td");
                builder.AddAttribute(131, "class", "sr-print-center");
                builder.AddContent(132, FormatQuantity(item.Quantity));
                builder.CloseElement();
                builder.AddMarkupContent(133, "\r\n\r\n\r\n                            ");

                builder.OpenElement(134, "td");
                builder.AddAttribute(135, "class", "sr-print-right");
                // NetUnitPrice is printed under the "Unit Price" heading.
                builder.AddContent(136, FormatMoney(item.NetUnitPrice));
                builder.CloseElement();
                builder.AddMarkupContent(137, "\r\n\r\n\r\n                            ");

                builder.OpenElement(138, "td");
                builder.AddAttribute(139, "class", "sr-print-right");
                builder.AddContent(140, FormatMoney(item.Discount));
                builder.CloseElement();
                builder.AddMarkupContent(141, "\r\n\r\n\r\n                            ");

                builder.OpenElement(142, "td");
                builder.AddAttribute(143, "class", "sr-print-right");
                // The per-line tax is shown as a plain number under "VAT %", formatted like a
                // quantity rather than as money.
                builder.AddContent(144, FormatQuantity(item.Tax));
                builder.CloseElement();
                builder.AddMarkupContent(145, "\r\n\r\n\r\n                            ");

                builder.OpenElement(146, "td");
                builder.AddAttribute(147, "class", "sr-print-right");
                // These per-line subtotals are the values that ReturnSubtotal sums for the summary
                // table.
                builder.AddContent(148, FormatMoney(item.Subtotal));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n\r\n\r\n            \r\n\r\n            ");

            // Reason, notes and summary
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "sr-print-bottom");

            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "sr-print-notes");
            builder.AddMarkupContent(154, "<h4>\r\n                        Return Reason\r\n                    </h4>\r\n\r\n\r\n                    ");
            builder.OpenElement(155, "p");
            // Falls back to "N/A" when the return reason is blank; the Notes heading and text
            // below are left out entirely when notes are blank.
            builder.AddContent(156, string.IsNullOrWhiteSpace(SaleReturn.ReturnReason) ? "N/A" : SaleReturn.ReturnReason);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(SaleReturn.Notes))
            {
                builder.AddMarkupContent(157, "<h4>\r\n                            Notes\r\n                        </h4>");
                builder.OpenElement(158, "p");
                builder.AddContent(159, SaleReturn.Notes);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(160, "\r\n\r\n\r\n                ");

            builder.OpenElement(161, "table");
            builder.AddAttribute(162, "class", "sr-print-summary");

            builder.OpenElement(163, "tr");
            builder.AddMarkupContent(164, "<td>\r\n                            Return Subtotal\r\n                        </td>\r\n\r\n                        ");
            builder.OpenElement(165, "td");
            builder.AddAttribute(166, "class", "sr-print-right");
            // Shows the sum of the detail subtotals computed above, not a stored header value.
            builder.AddContent(167, FormatMoney(ReturnSubtotal));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n\r\n\r\n                    ");

            builder.OpenElement(169, "tr");
            builder.OpenElement(170, "td");
            builder.AddMarkupContent(171, "\r\n                            VAT\r\n                            (");
            // The rate in the label comes from ReturnTax, and the amount in the next cell is
            // ReturnTaxAmount computed from that same rate.
            builder.AddContent(172, FormatQuantity(SaleReturn.ReturnTax));
            builder.AddMarkupContent(173, "%)\r\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(174, "\r\n\r\n                        ");
            builder.OpenElement(175, "td");
            builder.AddAttribute(176, "class", "sr-print-right");
            builder.AddContent(177, FormatMoney(ReturnTaxAmount));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n\r\n\r\n                    ");

            builder.OpenElement(179, "tr");
            builder.AddMarkupContent(180, "<td>\r\n                            Discount\r\n                        </td>\r\n\r\n                        ");
            builder.OpenElement(181, "td");
            builder.AddAttribute(182, "class", "sr-print-right");
            // Discount, paid amount and total refund are stored header values, not recomputed from
            // the lines, so the summary rows need not add up to one another.
            builder.AddContent(183, FormatMoney(SaleReturn.TotalDiscount));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(184, "\r\n\r\n\r\n                    ");

            builder.OpenElement(185, "tr");
            builder.AddMarkupContent(186, "<td>\r\n                            Paid / Credited\r\n                        </td>\r\n\r\n                        ");
            builder.OpenElement(187, "td");
            builder.AddAttribute(188, "class", "sr-print-right");
            builder.AddContent(189, FormatMoney(SaleReturn.PaidAmount));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(190, "\r\n\r\n\r\n                    ");

            builder.OpenElement(191, "tr");
            builder.AddMarkupContent(192, "<td>\r\n                            Payment Status\r\n                        </td>\r\n\r\n                        ");
            builder.OpenElement(193, "td");
            builder.AddAttribute(194, "class", "sr-print-right");
            // PaymentStatus is printed raw, while PaymentType goes through FormatPaymentType.
            builder.AddContent(195, SaleReturn.PaymentStatus);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(196, "\r\n\r\n\r\n                    ");

            builder.OpenElement(197, "tr");
            builder.AddMarkupContent(198, "<td>\r\n                            Payment Type\r\n                        </td>\r\n\r\n                        ");
            builder.OpenElement(199, "td");
            builder.AddAttribute(200, "class", "sr-print-right");
            builder.AddContent(201, FormatPaymentType(SaleReturn.PaymentType));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(202, "\r\n\r\n\r\n                    ");

            builder.OpenElement(203, "tr");
            builder.AddAttribute(204, "class", "sr-print-grand-total");
            builder.AddMarkupContent(205, "<td>\r\n                            TOTAL REFUND\r\n                        </td>\r\n\r\n                        ");
            builder.OpenElement(206, "td");
            builder.AddAttribute(207, "class", "sr-print-right");
            // The grand-total row shows the stored TotalRefund with bold styling.
            builder.AddContent(208, FormatMoney(SaleReturn.TotalRefund));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(209, "\r\n\r\n\r\n            \r\n\r\n            ");

            // Footer
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "sr-print-footer");
            builder.OpenElement(212, "p");
            builder.AddMarkupContent(213, "\r\n\r\n                    THANK YOU FOR CHOOSING\r\n\r\n                    ");
            builder.OpenElement(214, "strong");
            // The footer repeats CompanyName, so the "Your Company Name" fallback appears here as
            // well when no name is configured.
            builder.AddContent(215, CompanyName);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(216, "\r\n\r\n\r\n        \r\n\r\n        ");

            // Actions
            builder.OpenElement(217, "div");
            // The no-print class hides this fixed bottom bar in print output, while the page's
            // bottom padding keeps it from covering the document on screen.
            builder.AddAttribute(218, "class", "sr-print-actions no-print");
            builder.OpenElement(219, "button");
            builder.AddAttribute(220, "type", "button");
            builder.AddAttribute(221, "class", "btn btn-primary");
            // The Print button runs PrintAgainAsync, which can also navigate away when the print
            // service requests it.
            builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAgainAsync));
            builder.AddMarkupContent(223, "<i class=\"ti ti-printer me-1\"></i>\r\n\r\n                Print\r\n\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(224, "\r\n\r\n\r\n            ");
            builder.OpenElement(225, "button");
            builder.AddAttribute(226, "type", "button");
            builder.AddAttribute(227, "class", "btn btn-outline-secondary");
            builder.AddAttribute(228, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrint));
            builder.AddMarkupContent(229, "\r\n\r\n                Close\r\n\r\n            ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        // The style block comes after the branches, so it is rendered in every state, and
        // WatermarkFontSize is read even while _model is null.
        builder.OpenElement(230, "style");
        builder.AddMarkupContent(231, StylesBeforeWatermarkSize);
        // Inserted as text content between the two markup halves; with no settings loaded it gives
        // 65px from the default name.
        builder.AddContent(232, WatermarkFontSize);
        builder.AddMarkupContent(233, StylesAfterWatermarkSize);
        builder.CloseElement();
    }
}
