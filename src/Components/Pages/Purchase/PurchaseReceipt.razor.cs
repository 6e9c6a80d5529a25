/*
 * Renders a printable goods receipt for one locally stored purchase order, chosen by the route's
 * LocalId. OnParametersSetAsync loads the default settings and the purchase detail while _loading
 * keeps the spinner on screen. After the first render that follows the loads, OnAfterRenderAsync
 * prints once through AppPrintService and may return to the purchase list. BuildRenderTree draws
 * the receipt by hand from company settings and order data, calling one helper per section in a
 * fixed order, each in its own region. The print bar's buttons repeat the print or leave the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.Purchase;
using Mirelin.Maui.Services.Settings;
using System.Linq;

namespace Mirelin.Maui.Components.Pages.Purchase;

[Route("/purchase/receipt/{LocalId}")]
[Layout(typeof(Mirelin.Maui.Components.Layout.PrintLayout))]
public class PurchaseReceipt : ComponentBase
{
    /// <summary>
    /// Route value that selects the purchase; it is passed unchanged to
    /// PurchaseLocalService.GetDetailAsync on every parameter set.
    /// </summary>
    [Parameter] public string LocalId { get; set; } = string.Empty;

    [Inject] private AppPrintService AppPrintService { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private PurchaseLocalService PurchaseLocalService { get; set; } = default!;

    /// <summary>
    /// Stays null until the load finishes, and also when no purchase matches LocalId, which renders
    /// the not-found alert.
    /// </summary>
    private PurchaseDetailItem? _purchase;
    private LocalDefaultSetting? _defaultSetting;
    /// <summary>
    /// Starts true, so any render before the loads complete shows the spinner and auto-print does
    /// nothing.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set once per component instance and never cleared, so later parameter changes do not trigger
    /// another automatic print.
    /// </summary>
    private bool _autoPrinted;

    /// <summary>
    /// Inline cell styles shared by the item rows and the totals table, so the two tables keep
    /// matching borders and padding.
    /// </summary>
    private const string CellStyle = "border:1px solid #ddd;padding:8px;";
    private const string CenteredCellStyle = "border:1px solid #ddd;padding:8px;text-align:center;";
    private const string RightCellStyle = "border:1px solid #ddd;padding:8px;text-align:right;";

    /// <summary>
    /// Emitted after every render branch. The 85px bottom margin on the print section keeps the
    /// last content above the fixed print bar. The print media rules hide the app chrome and
    /// anything marked no-print, and they let the section span the full A4 page.
    /// </summary>
    private const string ReceiptStyles = @"<style>
    #print-section {
        max-width: 900px;
        margin: 0 auto 85px auto;
        color: #333;
    }

    #watermark {
        position: absolute;
        top: 50%;
        left: 50%;
        transform: translate(-50%,-50%) rotate(-45deg);
        font-weight: 700;
        opacity: .05;
        display: flex;
        flex-direction: column;
        align-items: center;
        gap: 10px;
        white-space: nowrap;
        max-width: 95%;
        overflow: hidden;
        pointer-events: none;
        user-select: none;
    }

    #watermark .wm-logo {
        height: 1em;
        max-width: 160px;
        object-fit: contain;
    }

    .purchase-print-bar {
        position: fixed;
        left: 0;
        right: 0;
        bottom: 0;
        z-index: 9999;
        display: flex;
        gap: 10px;
        justify-content: center;
        align-items: center;
        padding: 12px;
        background: rgba(255,255,255,.92);
        backdrop-filter: blur(4px);
        border-top: 1px solid #e5e7eb;
    }

    @page {
        size: A4;
        margin: 12mm 8mm;
    }

    @media print {
        body {
            margin: 0 !important;
            padding: 0 !important;
            background: #fff !important;
        }

        .left-sidebar,
        .app-header,
        .preloader,
        .no-print {
            display: none !important;
        }

        .page-wrapper,
        .body-wrapper,
        .container-fluid,
        main {
            margin: 0 !important;
            padding: 0 !important;
            width: 100% !important;
            max-width: none !important;
        }

        #print-section {
            max-width: none !important;
            margin: 0 !important;
            width: 100% !important;
            box-shadow: none !important;
            border: none !important;
        }
    }
</style>";

    protected override async Task OnParametersSetAsync()
    {
        // Reset on each parameter set, so a new LocalId shows the spinner again instead of the
        // previous receipt.
        _loading = true;

        try
        {
            // Settings load first and the purchase second. Both finish before _loading turns
            // false, so the header and watermark never render with half the data.
            _defaultSetting = await DefaultSettingLocalService.GetAsync();
            _purchase = await PurchaseLocalService.GetDetailAsync(LocalId);
        }
        finally
        {
            // The finally block clears the spinner even when a load throws. The exception still
            // propagates out of the method.
            _loading = false;
        }
    }

    /// <summary>
    /// Blazor can do its first render at the first await in OnParametersSetAsync, so this render
    /// may still show the spinner. The automatic print therefore waits for the first render after
    /// the loads finish.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Skips renders that still show the spinner and any render after the first print.
        if (_loading || _autoPrinted) return;
        // The flag is set before the awaits, so renders that happen during the delay or the print
        // call cannot start a second print.
        _autoPrinted = true;

        // Waits 200 ms after the rendered receipt before asking the print service to print it.
        await Task.Delay(200);
        await AppPrintService.PrintAsync(JS, "Mirelin Goods Receipt");

        // The print service decides whether to leave the page. When ShouldNavigateAfterPrint is
        // true, the page goes back to the purchase list.
        if (AppPrintService.ShouldNavigateAfterPrint)
            BackToPurchase();
    }

    /// <summary>
    /// Falls back to a fixed placeholder when the setting is null, empty or whitespace. The
    /// watermark and header both read this value.
    /// </summary>
    private string CompanyName =>
        !string.IsNullOrWhiteSpace(_defaultSetting?.CompanyName)
            ? _defaultSetting!.CompanyName!
            : "Your Company Name";

    private string CompanyAddress => _defaultSetting?.Address ?? string.Empty;
    private string CompanyPhone => _defaultSetting?.CompanyPhone ?? string.Empty;
    /// <summary>
    /// Uses the website URL when it has text, otherwise DevelopedBy, otherwise empty. A
    /// whitespace-only DevelopedBy passes through here but is filtered out by the header's hasSite
    /// check.
    /// </summary>
    private string CompanySite =>
        !string.IsNullOrWhiteSpace(_defaultSetting?.WebsiteUrl)
            ? _defaultSetting!.WebsiteUrl!
            : _defaultSetting?.DevelopedBy ?? string.Empty;

    /// <summary>
    /// Recomputed on every read. Absolute http or https paths are returned trimmed and unchanged.
    /// Other paths lose any leading '~', gain a leading '/', and are appended to a fixed base URL.
    /// For example, "~/uploads/logo.png" becomes "/uploads/logo.png" after that base.
    /// </summary>
    private string? LogoUrl
    {
        get
        {
            var value = _defaultSetting?.LogoPath;
            // Null or blank paths return null, which makes every logo block skip its img element.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            value = value.Trim();

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            value = value.TrimStart('~');

            if (!value.StartsWith('/'))
                value = "/" + value;

            const string baseUrl = "https://receipts.example/";

            // TrimEnd removes the base's trailing slash, so joining it with the slash-led path
            // yields exactly one '/'.
            return baseUrl.TrimEnd('/') + value;
        }
    }

    /// <summary>
    /// Only a positive ServerId yields a PO number, so ServerId 42 gives "PO-42". A null purchase,
    /// a null id or an id of zero or less shows "PENDING SYNC".
    /// </summary>
    private string PurchaseNumber =>
        _purchase?.ServerId is > 0
            ? $"PO-{_purchase.ServerId}"
            : "PENDING SYNC";

    /// <summary>
    /// Sums the quantities of all detail lines, and yields 0 when no purchase is loaded.
    /// </summary>
    private decimal TotalQuantity =>
        _purchase?.Details.Sum(x => x.Quantity) ?? 0;

    /// <summary>
    /// Shrinks the watermark text as the company name grows. The fallback "Your Company Name" has
    /// 17 characters, so it falls into the 13–18 band and gets 65px; a 40-character name gets 20px.
    /// </summary>
    private string WatermarkFontSize
    {
        get
        {
            var length = CompanyName.Length;

            if (length <= 12) return "100px";
            if (length <= 18) return "65px";
            if (length <= 26) return "45px";
            if (length <= 34) return "30px";
            if (length <= 48) return "20px";

            return "16px";
        }
    }

    /// <summary>
    /// Groups thousands and keeps at most two decimals, dropping trailing zeros: 1234.5 gives
    /// "1,234.5", 3 gives "3" and 2.456 gives "2.46". Separators follow the current culture.
    /// </summary>
    private static string FormatQuantity(decimal quantity)
    {
        return quantity.ToString("#,##0.##");
    }

    /// <summary>
    /// Handler for the Print button. It prints without the delay and follows the same
    /// navigate-after-print rule as the automatic print.
    /// </summary>
    private async Task PrintAsync()
    {
        await AppPrintService.PrintAsync(JS, "Mirelin Goods Receipt");

        if (AppPrintService.ShouldNavigateAfterPrint)
            BackToPurchase();
    }

    private void BackToPurchase()
    {
        // Navigates inside the app without a full reload and keeps the receipt in the browser
        // history.
        Navigation.NavigateTo("/purchase", forceLoad: false, replace: false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page title is written in every state, before the loading, not-found or receipt
        // branch.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Goods Receipt")));
        builder.CloseComponent();

        // Only fixed strings go through AddMarkupContent. Order and settings data go through
        // AddContent, which renders them as text, so a name containing markup prints literally.
        if (_loading)
        {
            builder.AddMarkupContent(3,
                "<div class=\"text-center py-5 no-print\"><div class=\"spinner-border text-primary\" role=\"status\"></div> " +
                "<div class=\"mt-2 text-muted\">Loading Receipt...</div></div>");
        }
        else if (_purchase == null)
        {
            builder.AddMarkupContent(4, "<div class=\"alert alert-danger no-print\">Purchase Order not found.</div>");
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "id", "print-section");
            builder.AddAttribute(7, "style", "background:#fff;position:relative;padding:0 0 5mm 0;");

            // The helpers run in this order and each opens its own region. A region restarts
            // sequence numbering, which lets every helper count from 0 without clashing with the
            // numbers used here.
            BuildWatermark(builder);
            BuildCompanyHeader(builder);
            BuildOrderInfo(builder);
            BuildItemsTable(builder);
            BuildTotals(builder);

            // The note box appears only when the note has non-whitespace text.
            if (!string.IsNullOrWhiteSpace(_purchase.Note))
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "style", "margin-top:10px;padding:10px;border:1px solid #0d6efd;border-radius:5px;background:#eef7ff;font-size:12px;");
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "style", "margin:0;color:#0d6efd;");
                builder.AddMarkupContent(12, "<strong>Note:</strong> ");
                builder.AddContent(13, _purchase.Note);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Blank signature lines for the receiver and the approver, placed side by side below
            // the totals.
            builder.AddMarkupContent(14,
                "<div style=\"display:flex;justify-content:space-between;gap:30px;margin-top:28px;\">" +
                "<div style=\"flex:1;\"><div style=\"border-top:1px solid #333;width:70%;margin:40px 0 4px 0;\"></div> " +
                "<div style=\"font-size:12px;\">Received By</div></div> " +
                "<div style=\"flex:1;text-align:right;\"><div style=\"border-top:1px solid #333;width:70%;margin:40px 0 4px auto;\"></div> " +
                "<div style=\"font-size:12px;\">Authorized Signature</div></div></div>");

            builder.AddMarkupContent(15,
                "<div style=\"text-align:center;margin-top:14px;font-size:11px;color:#555;\">" +
                "<p class=\"text-uppercase\" style=\"margin:0;\">Thank you</p></div>");

            // Closes the print section. The button bar after it sits outside the section and
            // carries no-print, so it never reaches paper.
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "no-print purchase-print-bar");

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "type", "button");
            builder.AddAttribute(20, "class", "btn btn-primary");
            // The callback is bound to this component, so the component re-renders after the print
            // handler finishes.
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAsync));
            builder.AddMarkupContent(22, "<i class=\"ti ti-printer me-1\"></i> Print");
            builder.CloseElement();

            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "type", "button");
            builder.AddAttribute(25, "class", "btn btn-outline-secondary");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToPurchase));
            builder.AddContent(27, "Close");
            builder.CloseElement();

            builder.CloseElement();
        }

        // Styles are added in the loading and not-found states as well, so the print rules apply
        // in every state.
        builder.AddMarkupContent(28, ReceiptStyles);
    }

    private void BuildWatermark(RenderTreeBuilder builder)
    {
        // Region 100 gives the watermark its own sequence space, separate from the page's numbers
        // 0–28.
        builder.OpenRegion(100);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "watermark");
        // The font size is chosen from the company name length through WatermarkFontSize. The logo
        // image uses 1em, so the logo scales with that size.
        builder.AddAttribute(2, "style", "font-size:" + WatermarkFontSize + ";");

        // When a logo path exists, the logo is placed on both sides of the uppercase name. The
        // onerror handler hides an image that fails to load instead of showing a broken icon.
        if (!string.IsNullOrWhiteSpace(LogoUrl))
        {
            builder.OpenElement(3, "img");
            builder.AddAttribute(4, "src", LogoUrl);
            builder.AddAttribute(5, "alt", "logo");
            builder.AddAttribute(6, "class", "wm-logo");
            builder.AddAttribute(7, "onerror", "this.style.display='none'");
            builder.CloseElement();
        }

        builder.OpenElement(8, "span");
        builder.AddContent(9, CompanyName.ToUpperInvariant());
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(LogoUrl))
        {
            builder.OpenElement(10, "img");
            builder.AddAttribute(11, "src", LogoUrl);
            builder.AddAttribute(12, "alt", "logo");
            builder.AddAttribute(13, "class", "wm-logo");
            builder.AddAttribute(14, "onerror", "this.style.display='none'");
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseRegion();
    }

    private void BuildCompanyHeader(RenderTreeBuilder builder)
    {
        builder.OpenRegion(200);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "text-align:center;margin:0 0 14px 0;");

        if (!string.IsNullOrWhiteSpace(LogoUrl))
        {
            builder.OpenElement(2, "img");
            builder.AddAttribute(3, "src", LogoUrl);
            builder.AddAttribute(4, "alt", "Company Logo");
            builder.AddAttribute(5, "onerror", "this.style.display='none'");
            builder.AddAttribute(6, "style", "max-width:50px;max-height:50px;object-fit:contain;margin-bottom:8px;");
            builder.CloseElement();
        }

        builder.OpenElement(7, "h2");
        builder.AddAttribute(8, "class", "text-uppercase");
        builder.AddAttribute(9, "style", "margin:0;font-weight:700;color:#333;");
        builder.AddContent(10, CompanyName);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(CompanyAddress))
        {
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "style", "margin:0;font-size:12px;");
            builder.AddContent(13, CompanyAddress);
            builder.CloseElement();
        }

        var hasPhone = !string.IsNullOrWhiteSpace(CompanyPhone);
        var hasSite = !string.IsNullOrWhiteSpace(CompanySite);

        // The contact line appears only if a phone number or a site exists. The " | " separator is
        // added only when both are present.
        if (hasPhone || hasSite)
        {
            builder.OpenElement(14, "p");
            builder.AddAttribute(15, "style", "margin:0;font-size:12px;");

            if (hasPhone)
            {
                builder.OpenElement(16, "span");
                builder.AddContent(17, "Phone: ");
                builder.AddContent(18, CompanyPhone);
                builder.CloseElement();
            }

            if (hasPhone && hasSite)
                builder.AddMarkupContent(19, "<span> | </span>");

            if (hasSite)
            {
                builder.OpenElement(20, "span");
                builder.AddContent(21, "Website: ");
                builder.AddContent(22, CompanySite);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseRegion();
    }

    private void BuildOrderInfo(RenderTreeBuilder builder)
    {
        builder.OpenRegion(300);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;justify-content:space-between;align-items:flex-start;gap:20px;margin-bottom:14px;font-size:12px;");

        builder.OpenElement(2, "div");
        builder.AddMarkupContent(3, "<h3 class=\"text-uppercase\" style=\"margin:0 0 6px 0;font-size:16px;font-weight:700;letter-spacing:.5px;\">Goods Receipt</h3>");

        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<strong>Supplier:</strong> ");
        // Safe to dereference here because this helper is only called from the branch where
        // _purchase is not null.
        builder.AddContent(6, _purchase!.SupplierName);
        builder.CloseElement();

        // The supplier phone row is omitted when the phone is blank.
        if (!string.IsNullOrWhiteSpace(_purchase.SupplierPhone))
        {
            builder.OpenElement(7, "div");
            builder.AddMarkupContent(8, "<strong>Phone:</strong> ");
            builder.AddContent(9, _purchase.SupplierPhone);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "text-align:right;");

        builder.OpenElement(12, "div");
        builder.AddMarkupContent(13, "<strong>PO #:</strong> ");
        builder.AddContent(14, PurchaseNumber);
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddMarkupContent(16, "<strong>Date:</strong> ");
        // Uses a fixed day/month/year pattern. In a .NET custom format the '/' is the current
        // culture's date separator.
        builder.AddContent(17, _purchase.OrderDate.ToString("dd/MM/yyyy"));
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddMarkupContent(19, "<strong>Warehouse:</strong> ");
        builder.AddContent(20, _purchase.WarehouseName);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    private void BuildItemsTable(RenderTreeBuilder builder)
    {
        builder.OpenRegion(400);

        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "text-uppercase");
        builder.AddAttribute(2, "style", "width:100%;border-collapse:collapse;font-size:12px;margin-bottom:14px;");

        builder.AddMarkupContent(3,
            "<thead><tr style=\"background:#f7f7f7;color:#333;\">" +
            "<th style=\"border:1px solid #ddd;padding:8px;text-align:center;width:50px;\">#</th>" +
            "<th style=\"border:1px solid #ddd;padding:8px;text-align:left;\">Product</th>" +
            "<th style=\"border:1px solid #ddd;padding:8px;text-align:center;width:120px;\">Qty</th>" +
            "<th style=\"border:1px solid #ddd;padding:8px;text-align:center;width:140px;\">Unit</th>" +
            "<th style=\"border:1px solid #ddd;padding:8px;text-align:left;\">Notes</th>" +
            "</tr></thead>");

        builder.OpenElement(4, "tbody");

        // Sequence numbers repeat on every loop pass, as the render tree expects for loops. Rows
        // have no key, so they are diffed by position.
        if (_purchase!.Details.Count > 0)
        {
            var lineNumber = 0;

            foreach (var line in _purchase.Details)
            {
                // Row numbers start at 1 and follow the order of Details.
                lineNumber++;

                builder.OpenElement(5, "tr");

                builder.OpenElement(6, "td");
                builder.AddAttribute(7, "style", CenteredCellStyle);
                builder.AddContent(8, lineNumber);
                builder.CloseElement();

                builder.OpenElement(9, "td");
                builder.AddAttribute(10, "style", CellStyle);
                builder.AddContent(11, line.ProductName);
                builder.CloseElement();

                builder.OpenElement(12, "td");
                builder.AddAttribute(13, "style", CenteredCellStyle);
                builder.AddContent(14, FormatQuantity(line.Quantity));
                builder.CloseElement();

                builder.OpenElement(15, "td");
                builder.AddAttribute(16, "style", CenteredCellStyle);
                builder.AddContent(17, line.UnitName);
                builder.CloseElement();

                // The Notes column always shows a dimmed dash. No line data is written into it.
                builder.AddMarkupContent(18, "<td style=\"border:1px solid #ddd;padding:8px;\"><span style=\"opacity:.6;\">—</span></td>");

                builder.CloseElement();
            }
        }
        else
        {
            // The empty-state row spans all 5 header columns, so the table border stays intact.
            builder.AddMarkupContent(19,
                "<tr><td colspan=\"5\" style=\"border:1px solid #ddd;padding:10px;text-align:center;color:#888;\">No items.</td></tr>");
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }

    private void BuildTotals(RenderTreeBuilder builder)
    {
        builder.OpenRegion(500);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display:flex;justify-content:flex-end;font-size:12px;margin-bottom:10px;");

        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "style", "width:50%;min-width:280px;border-collapse:collapse;");

        builder.OpenElement(4, "tr");
        builder.AddMarkupContent(5, "<td style=\"border:1px solid #ddd;padding:8px;\"><strong>Total Items</strong></td>");
        builder.OpenElement(6, "td");
        builder.AddAttribute(7, "style", RightCellStyle);
        // Counts detail lines, not units. For example, two lines with quantities 3 and 1.5 show
        // Total Items 2 and Total Quantity 4.5.
        builder.AddContent(8, _purchase!.Details.Count.ToString("#,##0"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "tr");
        builder.AddMarkupContent(10, "<td style=\"border:1px solid #ddd;padding:8px;\"><strong>Total Quantity</strong></td>");
        builder.OpenElement(11, "td");
        builder.AddAttribute(12, "style", RightCellStyle);
        // Uses the same formatting as the item rows, so the total reads consistently with the
        // lines above it.
        builder.AddContent(13, FormatQuantity(TotalQuantity));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseRegion();
    }
}
