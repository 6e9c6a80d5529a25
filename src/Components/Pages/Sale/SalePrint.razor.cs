/*
 * Renders a printable receipt for one locally stored sale and opens the print dialog once the
 * receipt has rendered. OnParametersSetAsync loads a view model by the route's LocalId, and
 * BuildRenderTree shows a spinner, a not-found panel, or the receipt from that model.
 * OnAfterRenderAsync then prints once per load through AppPrintService and may navigate back to
 * the sales list. Line prices and totals come from bonus-aware helpers rather than the stored
 * subtotal whenever a line carries a bonus price. A style block is emitted in every state, with
 * the watermark font size computed from the company name and spliced between two CSS constants.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.Sale;

namespace Mirelin.Maui.Components.Pages.Sale;

/// <summary>
/// Both routes map to this component with the same LocalId segment, so either URL shape loads the
/// same receipt.
/// </summary>
[Layout(typeof(Layout.PrintLayout))]
[Route("/sale/print/{LocalId}")]
[Route("/sales/print/{LocalId}")]
public class SalePrint : ComponentBase
{
    /// <summary>
    /// Key passed to SalePrintLocalService.GetAsync; changing it on the same component instance
    /// re-runs loading and re-arms auto-print in OnParametersSetAsync.
    /// </summary>
    [Parameter]
    public string LocalId { get; set; } = string.Empty;

    [Inject]
    private AppPrintService AppPrintService { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Supplies the view model (sale, settings and customer balance) for LocalId; a null result is
    /// treated as "sale not found".
    /// </summary>
    [Inject]
    private SalePrintLocalService SalePrintLocalService { get; set; } = default!;

    /// <summary>
    /// Null before loading finishes and when no sale matches LocalId; the render branches and the
    /// Sale shortcut depend on this.
    /// </summary>
    private SalePrintViewModel? _model;

    /// <summary>
    /// Starts true so the first render shows the spinner instead of reading a model that is not
    /// there yet.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Makes sure the automatic print runs at most once per loaded model, even though
    /// OnAfterRenderAsync runs after every render.
    /// </summary>
    private bool _autoPrintTriggered = false;

    // ==========================================
    // MODEL PROPERTIES
    // ==========================================

    private SaleDetailItem Sale => _model!.Sale;

    /// <summary>
    /// Defaults to zero when there is no model, which puts the balance on the positive style branch
    /// in RenderInfo.
    /// </summary>
    private decimal CurrentBalance =>
        _model?.CurrentCustomerBalance ?? 0m;

    // ==========================================
    // COMPANY SETTINGS
    // ==========================================

    private string CompanyName =>
        !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CompanyName)
            ? _model.DefaultSetting.CompanyName
            : "Your Company Name";

    /// <summary>
    /// Each company-setting property here falls back to a fixed placeholder when the setting is
    /// missing, empty or only whitespace, so the header never prints a blank line.
    /// </summary>
    private string CompanyAddress =>
        !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.Address)
            ? _model.DefaultSetting.Address
            : "123 Street Name, City";

    private string CompanyPhone =>
        !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CompanyPhone)
            ? _model.DefaultSetting.CompanyPhone
            : "+1 (000) 123-4567";

    /// <summary>
    /// The website line and its link both take their text from the DevelopedBy setting, not from a
    /// field named for a website.
    /// </summary>
    private string CompanyWebsite =>
        !string.IsNullOrWhiteSpace(_model?.DefaultSetting?.DevelopedBy)
            ? _model.DefaultSetting.DevelopedBy
            : "www.yourwebsite.com";

    /// <summary>
    /// Prefixed to every money value on the receipt, so a blank setting still gives a symbol in
    /// each price cell.
    /// </summary>
    private string CurrencySymbol =>
        !string.IsNullOrWhiteSpace(
            _model?.DefaultSetting?.CurrencySymbol)
            ? _model.DefaultSetting.CurrencySymbol
            : "$";

    /// <summary>
    /// Only a positive server id gives a numbered receipt; for example, ServerId 42 prints "SO-42",
    /// while null, 0 or a negative value prints the pending-sync text.
    /// </summary>
    private string SaleNumber =>
        Sale.ServerId is { } serverId && serverId > 0
            ? $"SO-{serverId}"
            : "PENDING SYNC";

    // ==========================================
    // OPTIONAL COLUMNS
    // ==========================================

    private bool HasInlineDiscount =>
        Sale.Details.Any(x => x.Discount > 0);

    /// <summary>
    /// Together with HasInlineDiscount, decides whether a column is shown at all; a single line
    /// with a positive value turns the column on for the whole table.
    /// </summary>
    private bool HasInlineTax =>
        Sale.Details.Any(x => x.Tax > 0);

    // ==========================================
    // WEB BONUS PRINTING
    // ==========================================

    private static bool UseBonusForPrint(
        SaleDetailLineItem detail) =>
        (detail.BonusUnitPrice ?? 0) > 0
        ||
        (detail.BonusSubtotal ?? 0) > 0;

    /// <summary>
    /// Picks the unit price shown on a line. A positive BonusUnitPrice or BonusSubtotal switches
    /// the line to bonus pricing; otherwise the stored net unit price is used.
    /// </summary>
    private static decimal GetPrintedUnitPrice(
        SaleDetailLineItem detail)
    {
        // Null bonus values are read as zero, so a missing bonus behaves the same as a zero bonus.
        decimal bonusUnit =
            detail.BonusUnitPrice ?? 0;

        decimal bonusSubtotal =
            detail.BonusSubtotal ?? 0;

        if (UseBonusForPrint(detail))
        {
            // An explicit bonus unit price wins over deriving one from the bonus subtotal.
            if (bonusUnit > 0)
                return bonusUnit;

            // Derives the unit price from the bonus subtotal; for example, BonusSubtotal 90 with
            // Quantity 3 gives 30.
            if (detail.Quantity > 0)
                return bonusSubtotal / detail.Quantity;

            // Reached when only the bonus subtotal is set and the quantity is zero or negative,
            // which avoids dividing by zero.
            return 0m;
        }

        return detail.NetUnitPrice;
    }

    /// <summary>
    /// Mirror of GetPrintedUnitPrice for the line total; PrintedSubtotal sums these values, so the
    /// table rows and the summary always agree.
    /// </summary>
    private static decimal GetPrintedSubtotal(
        SaleDetailLineItem detail)
    {
        decimal bonusUnit =
            detail.BonusUnitPrice ?? 0;

        decimal bonusSubtotal =
            detail.BonusSubtotal ?? 0;

        if (UseBonusForPrint(detail))
        {
            // A stored bonus subtotal is printed as it is, without checking it against quantity
            // times unit price.
            if (bonusSubtotal > 0)
                return bonusSubtotal;

            // Only the bonus unit price is set here; for example, 4 units at 12 give 48.
            return detail.Quantity * bonusUnit;
        }

        // Without a bonus, the line's stored subtotal is used unchanged.
        return detail.Subtotal;
    }

    // ==========================================
    // TOTALS
    // ==========================================

    private decimal PrintedSubtotal =>
        Sale.Details.Sum(GetPrintedSubtotal);

    /// <summary>
    /// Applies OrderTax as a percentage of the printed subtotal, then adds shipping and takes off
    /// the order discount; for example, subtotal 200, tax 5, shipping 15 and discount 5 give 200 +
    /// 10 + 15 - 5 = 220.
    /// </summary>
    private decimal PrintedGrandTotal =>
        PrintedSubtotal
        +
        (
            PrintedSubtotal
            *
            (
                Sale.OrderTax / 100m
            )
        )
        +
        Sale.ShippingCost
        -
        Sale.Discount;

    // ==========================================
    // WATERMARK SIZE
    // ==========================================

    private string WatermarkFontSize
    {
        // Shrinks the watermark text as the company name gets longer so it fits the rotated band;
        // the logo images use a height of 1em, so they scale with the same value.
        get
        {
            // The length is measured on the uppercased name because that is the text the watermark
            // shows.
            int len =
                CompanyName.ToUpperInvariant().Length;

            // Each arm is an upper bound checked in order; for example, a 12-character name gets
            // 100px, 13 to 18 characters get 65px, and anything over 34 gets 10px.
            return len switch
            {
                <= 12 =>
                    "100px",

                <= 18 =>
                    "65px",

                <= 26 =>
                    "45px",

                <= 34 =>
                    "20px",

                _ =>
                    "10px"
            };
        }
    }

    /// <summary>
    /// Turns the stored logo setting into an img src: a blank value or the stock icon maps to the
    /// bundled icon, data URIs and absolute URLs pass through, and anything else is joined to a
    /// fixed server base URL.
    /// </summary>
    private string LogoUrl
    {
        get
        {
            // Read with null-conditional access because the watermark and header can ask for it
            // even when the settings object is missing.
            var logoSource = _model?.DefaultSetting?.LogoPath;

            // Any path containing the stock icon name, whatever its folder or letter case, is
            // replaced by the locally bundled copy.
            if (string.IsNullOrWhiteSpace(logoSource) ||
                logoSource.Contains("stockicon.png", StringComparison.OrdinalIgnoreCase))
            {
                return "img/stockicon.png";
            }

            // Inline base64 images are used as they are, with no URL building.
            if (logoSource.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                return logoSource;

            // An absolute URI passes through unless it starts with a single slash. Uri.TryCreate
            // can accept such a path as absolute on some platforms, so it is treated as
            // server-relative instead. Protocol-relative "//" values still pass through.
            if (Uri.TryCreate(logoSource, UriKind.Absolute, out _) &&
                !(logoSource.StartsWith('/') && !logoSource.StartsWith("//")))
                return logoSource;

            // Trailing slashes are trimmed so the join below puts in exactly one separator.
            var baseUrl =
                "https://app-server.example/"
                .TrimEnd('/');

            // Removes leading "~" and "/" characters; for example, "~/uploads/logo.png" becomes
            // "uploads/logo.png" and then base + "/uploads/logo.png".
            var relativePath =
                logoSource.TrimStart('~', '/');

            return $"{baseUrl}/{relativePath}";
        }
    }

    // ==========================================
    // LIFECYCLE
    // ==========================================

    protected override async Task OnParametersSetAsync()
    {
        // Resetting both flags on every parameter change means a new LocalId shows the spinner
        // again and gets its own automatic print.
        _loading = true;
        _autoPrintTriggered = false;

        // Because the load is awaited, Blazor renders the spinner first and then renders again
        // once the model arrives.
        try
        {
            _model = await SalePrintLocalService
                .GetAsync(LocalId);
        }
        finally
        {
            // Clears loading even if GetAsync throws, so the component does not stay on the
            // spinner; the exception itself still propagates.
            _loading = false;
        }
    }

    /// <summary>
    /// Runs after each render but prints only once: it waits until loading has finished and a model
    /// exists, and skips if this load has already printed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(
        bool firstRender)
    {
        if (_loading ||
            _model == null ||
            _autoPrintTriggered)
            return;

        // Set before awaiting the print so that renders happening during the await cannot start a
        // second print.
        _autoPrintTriggered = true;

        // Any failure from printing or navigation is swallowed here, leaving the page open with
        // its manual Print and Close buttons.
        try
        {
            await AppPrintService.PrintAsync(
                JS,
                "Mirelin Sale Receipt");

            // AppPrintService decides whether to return to the sales list after printing; when it
            // says no, the receipt stays on screen.
            if (AppPrintService.ShouldNavigateAfterPrint)
                ClosePrint();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Manual reprint from the action bar; it uses the same title and the same navigate-after-print
    /// rule as the automatic print, but does not touch _autoPrintTriggered.
    /// </summary>
    private async Task PrintAgainAsync()
    {
        await AppPrintService.PrintAsync(
            JS,
            "Mirelin Sale Receipt");

        if (AppPrintService.ShouldNavigateAfterPrint)
            ClosePrint();
    }

    private void ClosePrint()
    {
        // Client-side navigation to the sales list, without forcing a full page reload.
        Navigation.NavigateTo("/sales", false);
    }

    // ==========================================
    // RENDERING
    // ==========================================

    protected override void BuildRenderTree(
        RenderTreeBuilder builder)
    {
        // Sets the document title in every state, including loading and not found.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(
            1,
            "ChildContent",
            (RenderFragment)(title => title.AddContent(2, "Print Sale Receipt")));
        builder.CloseComponent();

        // Exactly one of the spinner, not-found and receipt branches renders; only the receipt
        // branch reads Sale, which would fail if the model were null.
        if (_loading)
        {
            builder.AddMarkupContent(
                3,
                "<div class=\"sale-print-loading\"><div class=\"spinner-border text-primary\"></div></div>");
        }
        else if (_model == null)
        {
            RenderNotFound(builder);
        }
        else
        {
            // The outer page div also holds the action bar, which sits outside the print section.
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sale-print-page");

            builder.OpenElement(14, "div");
            // The section id is targeted by the print CSS and is the positioned parent the
            // absolute watermark is centred in.
            builder.AddAttribute(15, "id", "sale-print-section");

            RenderWatermark(builder);
            RenderCompany(builder);
            RenderInfo(builder);
            RenderItems(builder);
            RenderSummary(builder);
            RenderFooter(builder);

            builder.CloseElement();

            // Rendered after the print section closes; the no-print class hides this bar when
            // printing.
            RenderActions(builder);

            builder.CloseElement();
        }

        // The style element is emitted in all three states. WatermarkFontSize only reads
        // CompanyName, which works without a model, and its value is spliced between the two CSS
        // halves to finish the font-size declaration.
        builder.OpenElement(208, "style");
        builder.AddMarkupContent(209, StyleBeforeWatermarkSize);
        builder.AddContent(210, WatermarkFontSize);
        builder.AddMarkupContent(211, StyleAfterWatermarkSize);
        builder.CloseElement();
    }

    /// <summary>
    /// Shown when GetAsync returned null; Close is the only way out offered on this page.
    /// </summary>
    private void RenderNotFound(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sale-print-not-found");
        builder.AddMarkupContent(6, "<div class=\"alert alert-danger\">Sale not found.</div> ");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn btn-secondary");
        // Wraps ClosePrint as a component event callback so the click runs the navigation on this
        // component.
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrint));
        builder.AddMarkupContent(11, "Close");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the faded diagonal watermark: the uppercased company name between two copies of the
    /// logo, stacked in a column by the watermark CSS.
    /// </summary>
    private void RenderWatermark(RenderTreeBuilder builder)
    {
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "id", "salePrintWatermark");

        // These watermark images have no onerror fallback, unlike the header logo.
        builder.OpenElement(18, "img");
        builder.AddAttribute(19, "src", LogoUrl);
        builder.AddAttribute(20, "alt", "logo");
        builder.AddAttribute(21, "class", "sale-print-wm-logo");
        builder.CloseElement();

        // The whitespace markup spans keep the same spacing between elements that literal template
        // whitespace would give.
        builder.AddMarkupContent(22, " ");

        builder.OpenElement(23, "span");
        builder.AddContent(24, CompanyName.ToUpperInvariant());
        builder.CloseElement();

        builder.AddMarkupContent(25, " ");

        builder.OpenElement(26, "img");
        builder.AddAttribute(27, "src", LogoUrl);
        builder.AddAttribute(28, "alt", "logo");
        builder.AddAttribute(29, "class", "sale-print-wm-logo");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Header block with logo, company name, address, phone and website link, all read from the
    /// settings properties with their placeholder fallbacks.
    /// </summary>
    private void RenderCompany(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(30, " ");

        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "sale-print-company");

        builder.OpenElement(33, "img");
        builder.AddAttribute(34, "src", LogoUrl);
        // If the computed logo URL fails to load in the browser, the image switches itself to the
        // bundled stock icon.
        builder.AddAttribute(35, "onerror", "this.src='img/stockicon.png';");
        builder.AddAttribute(36, "alt", "Company Logo");
        builder.AddAttribute(37, "class", "sale-print-logo");
        builder.CloseElement();

        builder.AddMarkupContent(38, " ");

        builder.OpenElement(39, "h2");
        builder.AddContent(40, CompanyName);
        builder.CloseElement();

        builder.AddMarkupContent(41, " ");

        builder.OpenElement(42, "p");
        builder.AddContent(43, CompanyAddress);
        builder.CloseElement();

        builder.AddMarkupContent(44, " ");

        builder.OpenElement(45, "p");
        builder.AddMarkupContent(46, " Phone: ");
        builder.AddContent(47, CompanyPhone);
        builder.AddMarkupContent(48, " | Website: ");
        builder.OpenElement(49, "a");
        builder.AddAttribute(50, "href", CompanyWebsite);
        builder.AddContent(51, CompanyWebsite);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Two-column info row: customer details on the left and receipt id, date and salesperson on
    /// the right, kept apart by a flex space-between layout.
    /// </summary>
    private void RenderInfo(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(52, " ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "sale-print-info");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "sale-print-info-row");

        builder.OpenElement(57, "div");
        builder.AddMarkupContent(58, "<h4>Customer Details</h4> ");

        builder.OpenElement(59, "p");
        builder.AddMarkupContent(60, "<strong>Name:</strong> ");
        builder.AddContent(61, Sale.CustomerName);
        builder.CloseElement();

        builder.AddMarkupContent(62, " ");

        builder.OpenElement(63, "p");
        builder.AddMarkupContent(64, "<strong>Phone:</strong> ");
        builder.AddContent(65, Sale.CustomerPhone);
        builder.CloseElement();

        // The balance paragraph is left out for the customer whose id is 1; every other customer
        // gets it.
        if (Sale.CustomerId != 1)
        {
            builder.OpenElement(66, "p");
            builder.AddMarkupContent(67, "<strong>Current Balance:</strong> ");
            builder.OpenElement(68, "span");
            // Zero counts as positive here, so a zero balance gets the positive colour.
            builder.AddAttribute(
                69,
                "class",
                CurrentBalance >= 0
                    ? "sale-print-balance-positive"
                    : "sale-print-balance-negative");
            builder.AddContent(70, CurrencySymbol);
            builder.AddMarkupContent(71, " ");
            // The three-section format gives an explicit sign; for example, 1234.5 prints
            // "+1,234.50", -20 prints "-20.00" and 0 prints "0.00".
            builder.AddContent(72, CurrentBalance.ToString("+#,##0.00;-#,##0.00;0.00"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(73, " ");

        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "sale-print-receipt-info");
        builder.AddMarkupContent(76, "<h4>Receipt</h4> ");

        builder.OpenElement(77, "p");
        builder.AddMarkupContent(78, "<strong>ID:</strong> ");
        builder.AddContent(79, SaleNumber);
        builder.CloseElement();

        builder.AddMarkupContent(80, " ");

        builder.OpenElement(81, "p");
        builder.AddMarkupContent(82, "<strong>Date:</strong> ");
        // In a custom format the "/" is the culture's date separator, so the printed separator
        // follows the current culture.
        builder.AddContent(83, Sale.SaleDate.ToString("dd/MM/yyyy"));
        builder.CloseElement();

        builder.AddMarkupContent(84, " ");

        builder.OpenElement(85, "p");
        builder.AddMarkupContent(86, "<strong>Sales Person:</strong> ");
        builder.AddContent(87, Sale.SalespersonName);
        builder.CloseElement();

        builder.CloseElement();

        // Closes the info row and then the outer info div, matching the two opens at the top of
        // this method.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the line-item table. The optional Discount and Vat columns are decided once for the
    /// header and checked again on each row, so header and body cells stay in step.
    /// </summary>
    private void RenderItems(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(88, " ");

        builder.OpenElement(89, "table");
        builder.AddAttribute(90, "class", "sale-print-table");

        builder.OpenElement(91, "thead");
        builder.OpenElement(92, "tr");
        builder.AddMarkupContent(93, "<th class=\"sale-print-center\">#</th> ");
        builder.AddMarkupContent(94, "<th>Product</th> ");
        builder.AddMarkupContent(95, "<th class=\"sale-print-center\">Quantity</th> ");
        builder.AddMarkupContent(96, "<th class=\"sale-print-right\">Unit Price</th>");

        // A header column added here needs a matching cell in the row loop below, or the columns
        // will shift.
        if (HasInlineDiscount)
            builder.AddMarkupContent(97, "<th class=\"sale-print-right\">Discount</th>");

        if (HasInlineTax)
            builder.AddMarkupContent(98, "<th class=\"sale-print-right\">Vat %</th>");

        builder.AddMarkupContent(99, "<th class=\"sale-print-right\">Subtotal</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(100, " ");

        builder.OpenElement(101, "tbody");

        // Rows are numbered from 1 in the order of Sale.Details, not by any id on the line.
        int rowNumber = 0;

        foreach (var detail in Sale.Details)
        {
            rowNumber++;

            decimal unitPrice = GetPrintedUnitPrice(detail);
            decimal subtotal = GetPrintedSubtotal(detail);

            // The sequence numbers inside the loop are the same on each pass, which is how Blazor
            // expects repeated content to be built; they must stay constants and not be computed.
            builder.OpenElement(102, "tr");

            builder.OpenElement(103, "td");
            builder.AddAttribute(104, "class", "sale-print-center");
            builder.AddContent(105, rowNumber);
            builder.CloseElement();

            builder.AddMarkupContent(106, " ");

            builder.OpenElement(107, "td");
            builder.AddContent(108, detail.ProductName);
            builder.AddMarkupContent(109, " - ");
            builder.AddContent(110, detail.ProductCode);

            // The serial sub-line appears only when SerialNo has visible text.
            if (!string.IsNullOrWhiteSpace(detail.SerialNo))
            {
                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "sale-print-imei");
                builder.AddMarkupContent(113, " IMEI: ");
                builder.AddContent(114, detail.SerialNo);
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.AddMarkupContent(115, " ");

            builder.OpenElement(116, "td");
            builder.AddAttribute(117, "class", "sale-print-center");
            // Whole quantities print without decimals and fractions up to two places; for example,
            // 2 prints "2", 1.5 prints "1.5" and 1234.567 prints "1,234.57".
            builder.AddContent(118, detail.Quantity.ToString("#,##0.##"));
            builder.CloseElement();

            builder.AddMarkupContent(119, " ");

            builder.OpenElement(120, "td");
            builder.AddAttribute(121, "class", "sale-print-right");
            builder.AddContent(122, CurrencySymbol);
            builder.AddMarkupContent(123, " ");
            builder.AddContent(124, unitPrice.ToString("N2"));
            builder.CloseElement();

            // When the column is on, a line with no positive discount shows a dash placeholder so
            // the cell is never blank.
            if (HasInlineDiscount)
            {
                builder.OpenElement(125, "td");
                builder.AddAttribute(126, "class", "sale-print-right");

                // The line discount is shown as a money amount, while line tax below is shown as a
                // percentage.
                if (detail.Discount > 0)
                {
                    builder.OpenElement(127, "span");
                    builder.AddContent(128, CurrencySymbol);
                    builder.AddMarkupContent(129, " ");
                    builder.AddContent(130, detail.Discount.ToString("N2"));
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(131, "<span class=\"sale-print-empty\">—</span>");
                }

                builder.CloseElement();
            }

            // Tax prints as a percent figure without the currency symbol; lines without positive
            // tax get the dash placeholder.
            if (HasInlineTax)
            {
                builder.OpenElement(132, "td");
                builder.AddAttribute(133, "class", "sale-print-right");

                if (detail.Tax > 0)
                {
                    builder.OpenElement(134, "span");
                    builder.AddContent(135, detail.Tax.ToString("N2"));
                    builder.AddMarkupContent(136, " % ");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(137, "<span class=\"sale-print-empty\">—</span>");
                }

                builder.CloseElement();
            }

            builder.OpenElement(138, "td");
            builder.AddAttribute(139, "class", "sale-print-right");
            builder.AddContent(140, CurrencySymbol);
            builder.AddMarkupContent(141, " ");
            builder.AddContent(142, subtotal.ToString("N2"));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Summary table on the right: subtotal from the printed line totals, order Vat as a
    /// percentage, order discount, shipping, and the grand total worked out in PrintedGrandTotal.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(143, " ");

        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "sale-print-summary-wrapper");

        builder.OpenElement(146, "table");
        builder.AddAttribute(147, "class", "sale-print-summary");

        builder.OpenElement(148, "tr");
        builder.AddMarkupContent(149, "<td><strong>Subtotal:</strong></td> ");
        builder.OpenElement(150, "td");
        builder.AddAttribute(151, "class", "sale-print-right");
        builder.AddContent(152, CurrencySymbol);
        builder.AddMarkupContent(153, " ");
        builder.AddContent(154, PrintedSubtotal.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(155, " ");

        builder.OpenElement(156, "tr");
        // Shows the Vat rate, not the tax amount; the amount is only folded into the total.
        builder.AddMarkupContent(157, "<td><strong>Vat %:</strong></td> ");
        builder.OpenElement(158, "td");
        builder.AddAttribute(159, "class", "sale-print-right");
        builder.AddContent(160, Sale.OrderTax.ToString("N2"));
        builder.AddMarkupContent(161, " % ");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(162, " ");

        builder.OpenElement(163, "tr");
        builder.AddMarkupContent(164, "<td><strong>Discount:</strong></td> ");
        builder.OpenElement(165, "td");
        builder.AddAttribute(166, "class", "sale-print-right");
        builder.AddContent(167, CurrencySymbol);
        builder.AddMarkupContent(168, " ");
        builder.AddContent(169, Sale.Discount.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(170, " ");

        builder.OpenElement(171, "tr");
        builder.AddMarkupContent(172, "<td><strong>Shipping:</strong></td> ");
        builder.OpenElement(173, "td");
        builder.AddAttribute(174, "class", "sale-print-right");
        builder.AddContent(175, CurrencySymbol);
        builder.AddMarkupContent(176, " ");
        builder.AddContent(177, Sale.ShippingCost.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(178, " ");

        // The total is computed here from the printed subtotal, not taken from any stored sale
        // total.
        builder.OpenElement(179, "tr");
        builder.AddMarkupContent(180, "<td><strong>Total:</strong></td> ");
        builder.OpenElement(181, "td");
        builder.AddAttribute(182, "class", "sale-print-right sale-print-grand-total");
        builder.AddContent(183, CurrencySymbol);
        builder.AddMarkupContent(184, " ");
        builder.AddContent(185, PrintedGrandTotal.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Closing thank-you line with the company name, uppercased by CSS.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(186, " ");

        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "sale-print-footer");

        builder.OpenElement(189, "p");
        builder.AddMarkupContent(190, " THANK YOU FOR CHOOSING ");
        builder.OpenElement(191, "a");
        // The "#" link keeps the name styled as a link without going anywhere.
        builder.AddAttribute(192, "href", "#");
        builder.AddContent(193, CompanyName);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Sticky bottom bar with Print and Close; it is fixed to the viewport, and the page's bottom
    /// padding stops it from covering the last receipt lines.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(194, " ");

        builder.OpenElement(195, "div");
        // The no-print class is hidden by the print media rule, so the buttons never appear on
        // paper.
        builder.AddAttribute(196, "class", "sale-print-actions no-print");

        builder.OpenElement(197, "button");
        builder.AddAttribute(198, "type", "button");
        builder.AddAttribute(199, "class", "btn btn-primary");
        // Each click reprints through PrintAgainAsync, whatever the automatic print did.
        builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAgainAsync));
        builder.AddMarkupContent(201, "<i class=\"ti ti-printer me-1\"></i> Print ");
        builder.CloseElement();

        builder.AddMarkupContent(202, " ");

        builder.OpenElement(203, "button");
        builder.AddAttribute(204, "type", "button");
        builder.AddAttribute(205, "class", "btn btn-outline-secondary");
        builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrint));
        builder.AddMarkupContent(207, " Close ");
        builder.CloseElement();

        builder.CloseElement();
    }

    // ==========================================
    // STYLES
    // ==========================================

    private const string StyleBeforeWatermarkSize = """

        html,
        body {
            background: #fff !important;
        }

        .mirelin-print-layout {
            background: #fff;
            min-height: 100vh;
        }

        .sale-print-page {
            background: #fff;
            min-height: 100vh;
            padding-bottom: 75px;
        }

        .sale-print-loading,
        .sale-print-not-found {
            min-height: 100vh;
            display: flex;
            align-items: center;
            justify-content: center;
            flex-direction: column;
            padding: 20px;
            background: #fff;
        }

        #sale-print-section {
            background: #fff;
            position: relative;
            padding: 0 0 5mm 0;
            width: 100%;
        }

        /* WATERMARK */

        #salePrintWatermark {
            position: absolute;
            top: 50%;
            left: 50%;
            transform: translate(-50%, -50%) rotate(-45deg);
            font-size:
        """;

    /// <summary>
    /// Starts with the semicolon that ends the font-size declaration opened at the end of
    /// StyleBeforeWatermarkSize; editing either constant's edges breaks the watermark rule.
    /// </summary>
    private const string StyleAfterWatermarkSize = """
        ;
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

        .sale-print-wm-logo {
            height: 1em;
            object-fit: contain;
        }

        /* COMPANY */

        .sale-print-company {
            text-align: center;
            margin: 0 0 20px 0;
        }

        .sale-print-logo {
            max-width: 50px;
            margin-bottom: 10px;
        }

        .sale-print-company h2 {
            margin: 0;
            font-weight: 700;
            color: #333;
            text-transform: uppercase;
        }

        .sale-print-company p {
            margin: 0;
            font-size: 12px;
        }

        .sale-print-company a {
            color: #007bff;
            text-decoration: none;
        }

        /* INFO */

        .sale-print-info {
            margin-bottom: 20px;
            font-size: 12px;
        }

        .sale-print-info-row {
            display: flex;
            justify-content: space-between;
            gap: 20px;
        }

        .sale-print-info h4 {
            margin: 0;
            font-size: 14px;
            font-weight: bold;
            text-transform: uppercase;
        }

        .sale-print-info p {
            margin: 0;
        }

        .sale-print-receipt-info {
            text-align: right;
        }

        .sale-print-balance-positive {
            font-weight: bold;
            color: #28a745;
        }

        .sale-print-balance-negative {
            font-weight: bold;
            color: #dc3545;
        }

        /* TABLE */

        .sale-print-table {
            width: 100%;
            border-collapse: collapse;
            font-size: 12px;
            margin-bottom: 20px;
            text-transform: uppercase;
        }

            .sale-print-table thead tr {
                background: #f2f2f2;
                color: #333;
            }

            .sale-print-table th,
            .sale-print-table td {
                border: 1px solid #ddd;
                padding: 8px;
            }

            .sale-print-table th {
                text-align: left;
            }

        .sale-print-center {
            text-align: center !important;
        }

        .sale-print-right {
            text-align: right !important;
        }

        .sale-print-imei {
            margin-top: 2px;
            font-size: 8px;
            color: #6c757d;
            text-transform: none;
        }

        .sale-print-empty {
            color: #bbb;
        }

        /* SUMMARY */

        .sale-print-summary-wrapper {
            display: flex;
            justify-content: flex-end;
            font-size: 12px;
        }

        .sale-print-summary {
            width: 50%;
            border-collapse: collapse;
        }

            .sale-print-summary td {
                border: 1px solid #ddd;
                padding: 8px;
            }

        .sale-print-grand-total {
            font-weight: bold;
        }

        /* FOOTER */

        .sale-print-footer {
            text-align: center;
            margin-top: 20px;
            font-size: 11px;
            color: #555;
        }

            .sale-print-footer p {
                text-transform: uppercase;
            }

        /* STICKY PRINT BAR */

        .sale-print-actions {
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
            background: rgba(255,255,255,.80);
            backdrop-filter: blur(4px);
            border-top: 1px solid #e5e7eb;
        }

        /* PRINT SETTINGS */

        @page {
            size: A4;
            margin: 12mm 8mm;
        }

        @media print {

            html,
            body {
                margin: 0 !important;
                padding: 0 !important;
                background: #fff !important;
            }

            .no-print {
                display: none !important;
            }

            #sale-print-section {
                width: 100%;
                box-shadow: none !important;
                border: none !important;
            }
        }

        @media (max-width: 600px) {

            .sale-print-info-row {
                gap: 10px;
            }

            .sale-print-summary {
                width: 65%;
            }
        }

        """;
}
