/*
 * Renders a quotation as a printable page and opens the print dialog once, automatically, after
 * the data has loaded. When the route parameters are set, the component loads the default settings
 * and then the quotation for LocalId, while _loading keeps the spinner showing. BuildRenderTree
 * draws one of three states (loading, not found, or the full document) and always appends the
 * shared print styles. After a render that shows a loaded quotation, OnAfterRenderAsync starts
 * printing once, guarded by _printTriggered, and may then navigate back to the list. Company
 * header fields come from the settings, with fallbacks for when they are missing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using Microsoft.JSInterop;
using Mirelin.Maui.Components.Layout;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.Quotation;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Quotation
{
    /// <summary>
    /// Both the singular and the plural route bind the same {LocalId} segment, so either path opens
    /// this page inside the print layout.
    /// </summary>
    [Layout(typeof(PrintLayout))]
    [Route("/quotation/print/{LocalId}")]
    [Route("/quotations/print/{LocalId}")]
    public class QuotationPrint : ComponentBase
    {

        /// <summary>
        /// The route value is passed unchanged to QuotationPrintLocalService.GetAsync. A change to
        /// this value reruns OnParametersSetAsync and re-arms the automatic print.
        /// </summary>
        [Parameter]
        public string LocalId { get; set; } = string.Empty;

        /// <summary>
        /// Used by both the automatic print and the Print button. Its ShouldNavigateAfterPrint flag
        /// decides whether the page returns to the quotation list after printing.
        /// </summary>
        [Inject]
        private AppPrintService AppPrintService { get; set; } = null!;

        /// <summary>
        /// Not called directly by this component; it is handed to AppPrintService.PrintAsync for
        /// its browser calls.
        /// </summary>
        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        [Inject]
        private NavigationManager Navigation { get; set; } = null!;

        /// <summary>
        /// Supplies the company settings shown in the header, watermark and footer, and also
        /// formats money using those settings.
        /// </summary>
        [Inject]
        private DefaultSettingLocalService DefaultSettingLocalService
        {
            get;
            set;
        } = null!;

        /// <summary>
        /// Loads the print model by local id. A null result makes BuildRenderTree show the
        /// not-found state.
        /// </summary>
        [Inject]
        private QuotationPrintLocalService QuotationPrintLocalService
        {
            get;
            set;
        } = null!;

        /// <summary>
        /// Null both while loading and when no quotation was found. BuildRenderTree tells these
        /// apart only through _loading.
        /// </summary>
        private QuotationPrintModel? _quotation;

        /// <summary>
        /// May be null. Every Company* property and LogoUrl falls back when it is, so rendering
        /// never dereferences it directly.
        /// </summary>
        private LocalDefaultSetting? _defaultSetting;

        /// <summary>
        /// Starts true so that the first render, which happens before the data arrives, shows the
        /// spinner and OnAfterRenderAsync skips printing.
        /// </summary>
        private bool _loading = true;

        /// <summary>
        /// Ensures at most one automatic print per parameter set. OnParametersSetAsync resets it,
        /// so opening a different LocalId prints again.
        /// </summary>
        private bool _printTriggered;

        /// <summary>
        /// Runs when the component first receives parameters and again whenever the route parameter
        /// changes. The framework renders once while these awaits are pending and again after the
        /// method completes.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            // Both flags are reset before the first await, so any render during the load shows the
            // spinner and cannot trigger a print for stale data.
            _loading = true;
            _printTriggered = false;

            // The settings are loaded before the quotation. The finally block clears _loading even
            // if either call throws; the exception itself still propagates to the framework.
            try
            {
                // Loaded first so that the header, watermark size and money formatting are ready
                // by the time the quotation renders.
                _defaultSetting =
                    await DefaultSettingLocalService.GetAsync();

                _quotation =
                    await QuotationPrintLocalService.GetAsync(
                        LocalId);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Runs after every render, and firstRender is not consulted. Printing starts on the first
        /// render that has finished loading and has a quotation; a not-found result never prints.
        /// </summary>
        protected override async Task OnAfterRenderAsync(
            bool firstRender)
        {
            if (
                _printTriggered ||
                _loading ||
                _quotation == null)
            {
                return;
            }

            // Set before the await so that a render occurring while the print call is pending
            // returns early instead of opening a second print dialog.
            _printTriggered = true;

            // Failures from the print call or the navigation are caught and ignored, so the page
            // stays open with its action bar available.
            try
            {
                await AppPrintService.PrintAsync(
                    JS,
                    "Mirelin Quotation");

                // Navigation happens only after PrintAsync completes, and only when the service's
                // flag asks for it.
                if (
                    AppPrintService
                        .ShouldNavigateAfterPrint)
                {
                    BackToQuotations();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the configured name when it is not blank, otherwise a fixed placeholder. The
        /// value appears in the header, the watermark and the footer, and its length sets
        /// WatermarkFontSize.
        /// </summary>
        private string CompanyName
        {
            get
            {
                // A whitespace-only name counts as missing. Reaching the return below therefore
                // guarantees that both _defaultSetting and its CompanyName are non-null, which
                // justifies the null-forgiving operators.
                if (
                    !string.IsNullOrWhiteSpace(
                        _defaultSetting?.CompanyName))
                {
                    return _defaultSetting!.CompanyName!;
                }

                return "Your Company Name";
            }
        }

        /// <summary>
        /// Null settings or a null address become an empty string, which the IsNullOrWhiteSpace
        /// checks in BuildRenderTree use to omit the address paragraph.
        /// </summary>
        private string CompanyAddress =>
            _defaultSetting?.Address ??
            string.Empty;

        /// <summary>
        /// Same empty-string fallback as CompanyAddress; an empty value hides the Phone span and
        /// the separator.
        /// </summary>
        private string CompanyPhone =>
            _defaultSetting?.CompanyPhone ??
            string.Empty;

        /// <summary>
        /// Prefers a non-blank WebsiteUrl, then DevelopedBy, then an empty string. A
        /// whitespace-only DevelopedBy is returned as is, and the render checks then treat it as
        /// absent.
        /// </summary>
        private string CompanySite =>
            !string.IsNullOrWhiteSpace(
                _defaultSetting?.WebsiteUrl)
                ? _defaultSetting!.WebsiteUrl!
                : _defaultSetting?.DevelopedBy ??
                  string.Empty;

        /// <summary>
        /// Produces an absolute image URL, or null when no logo path is configured. Absolute http
        /// or https paths are returned trimmed; any other path is rooted and joined to a fixed
        /// base. For example, "~/images/logo.png" becomes "/images/logo.png", which is appended to
        /// the base. The getter is recomputed on each access, several times per render.
        /// </summary>
        private string? LogoUrl
        {
            get
            {
                var path =
                    _defaultSetting?.LogoPath;

                if (
                    string.IsNullOrWhiteSpace(path))
                {
                    return null;
                }

                path = path.Trim();

                const string baseUrl =
                    "https://app.example/";

                if (
                    path.StartsWith(
                        "http://",
                        StringComparison
                            .OrdinalIgnoreCase) ||

                    path.StartsWith(
                        "https://",
                        StringComparison
                            .OrdinalIgnoreCase))
                {
                    return path;
                }

                // Removes every leading tilde, so an application-relative path such as
                // "~/img/a.png" keeps only "/img/a.png".
                path =
                    path.TrimStart('~');

                // Guarantees exactly one slash between the base and the path: "img/a.png" becomes
                // "/img/a.png".
                if (
                    !path.StartsWith('/'))
                {
                    path = "/" + path;
                }

                // TrimEnd removes the base's trailing slash, so the result does not contain "//"
                // before the path.
                return baseUrl.TrimEnd('/') + path;
            }
        }

        /// <summary>
        /// Shows the server-assigned number once it exists, and a pending label otherwise. For
        /// example, ServerId 57 gives "QN-57".
        /// </summary>
        private string QuotationNumber
        {
            get
            {
                // A null quotation, a null ServerId and a ServerId of zero or less all fail the
                // pattern and the range check, and so produce the pending label.
                if (_quotation?
                        .ServerId is not int id ||
                    id <= 0)
                {
                    return "PENDING SYNC";
                }

                return $"QN-{id}";
            }
        }

        /// <summary>
        /// Shrinks the watermark text as the company name grows, so it fits across the rotated,
        /// width-capped watermark box. For example, a 12-character name gives 100px, 20 characters
        /// give 45px, and the 17-character fallback name gives 65px. Any name over 48 characters
        /// gets 16px.
        /// </summary>
        private string WatermarkFontSize
        {
            get
            {
                // Uses the length of CompanyName as stored, although the watermark renders the
                // upper-cased form.
                var length =
                    CompanyName.Length;

                return length switch
                {
                    <= 12 => "100px",
                    <= 18 => "65px",
                    <= 26 => "45px",
                    <= 34 => "30px",
                    <= 48 => "20px",
                    _ => "16px"
                };
            }
        }

        /// <summary>
        /// Delegates to the settings service and passes the current settings, which may be null, so
        /// every amount on the page is formatted the same way.
        /// </summary>
        private string FormatMoney(
            decimal amount)
        {
            return DefaultSettingLocalService
                .FormatMoney(
                    amount,
                    _defaultSetting);
        }

        /// <summary>
        /// The "#,##0" pattern drops decimals and inserts the current culture's group separator.
        /// For example, 12345 shows as 12,345 where the comma is the separator, and 0 shows as "0".
        /// </summary>
        private static string FormatQuantity(
            int quantity)
        {
            return quantity
                .ToString("#,##0");
        }

        /// <summary>
        /// Handler for the Print button. Unlike the automatic print, it neither checks nor sets
        /// _printTriggered and does not catch exceptions, so a failure surfaces through the
        /// framework's event handling.
        /// </summary>
        private async Task PrintAsync()
        {
            await AppPrintService.PrintAsync(
                JS,
                "Mirelin Quotation");

            if (
                AppPrintService
                    .ShouldNavigateAfterPrint)
            {
                BackToQuotations();
            }
        }

        /// <summary>
        /// Client-side navigation: forceLoad false keeps the app loaded, and replace false adds a
        /// history entry rather than overwriting the print page.
        /// </summary>
        private void BackToQuotations()
        {
            Navigation.NavigateTo(
                "/quotations",
                false,
                false);
        }

        /// <summary>
        /// Hand-written render tree with constant sequence numbers per source position. The rows
        /// emitted inside the foreach reuse the same numbers (104 to 130), as the diffing algorithm
        /// expects for loops. The style block at 209 is appended in every state.
        /// </summary>
        protected override void BuildRenderTree(
            RenderTreeBuilder builder)
        {
            // The page title is emitted before the state check, so it appears while loading, when
            // not found and when displayed.
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(
                1,
                "ChildContent",
                (RenderFragment)(title =>
                    title.AddContent(2, "Print Quotation")));
            builder.CloseComponent();

            // The spinner and the not-found block both carry no-print, so an accidental print of
            // those states outputs nothing.
            if (_loading)
            {
                builder.AddMarkupContent(
                    3,
                    "<div class=\"text-center py-5 no-print\"><div class=\"spinner-border text-primary\" role=\"status\"></div>\r\n\r\n        <div class=\"mt-2 text-muted\">\r\n            Loading Quotation...\r\n        </div></div>");
            }
            else if (_quotation == null)
            {
                builder.AddMarkupContent(
                    4,
                    "<div class=\"alert alert-danger no-print\">\r\n        Quotation not found.\r\n    </div>");

                // The only control offered when the quotation is missing is a button back to the
                // list; no print is attempted.
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "text-center no-print");

                builder.OpenElement(7, "button");
                builder.AddAttribute(8, "type", "button");
                builder.AddAttribute(9, "class", "btn btn-secondary");
                builder.AddAttribute(
                    10,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        BackToQuotations));
                builder.AddMarkupContent(11, "\r\n\r\n            Back to Quotations\r\n\r\n        ");
                builder.CloseElement();

                builder.CloseElement();
            }
            else
            {
                // position:relative makes this section the containing block for the absolutely
                // positioned watermark, which centres itself within it.
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "id", "quotation-print-section");
                builder.AddAttribute(
                    14,
                    "style",
                    "background:#fff;\r\n                position:relative;\r\n                padding:0 0 5mm 0;");

                // Watermark
                builder.OpenElement(15, "div");
                // The inline font size drives the watermark text size, and also the logo size,
                // because the logo class sets its height to 1em.
                builder.AddAttribute(16, "id", "quotation-watermark");
                builder.AddAttribute(17, "style", "font-size:" + WatermarkFontSize + ";");

                // The logo appears on both sides of the name. The inline onerror handler hides a
                // logo that fails to load instead of showing a broken image.
                if (!string.IsNullOrWhiteSpace(LogoUrl))
                {
                    builder.OpenElement(18, "img");
                    builder.AddAttribute(19, "src", LogoUrl);
                    builder.AddAttribute(20, "alt", "logo");
                    builder.AddAttribute(21, "class", "quotation-watermark-logo");
                    builder.AddAttribute(22, "onerror", "this.style.display='none'");
                    builder.CloseElement();
                }

                builder.OpenElement(23, "span");
                // Upper-casing uses the invariant culture, so the result does not depend on the
                // device's language settings.
                builder.AddContent(24, CompanyName.ToUpperInvariant());
                builder.CloseElement();

                if (!string.IsNullOrWhiteSpace(LogoUrl))
                {
                    builder.OpenElement(25, "img");
                    builder.AddAttribute(26, "src", LogoUrl);
                    builder.AddAttribute(27, "alt", "logo");
                    builder.AddAttribute(28, "class", "quotation-watermark-logo");
                    builder.AddAttribute(29, "onerror", "this.style.display='none'");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n\r\n\r\n        \r\n\r\n        ");

                // Company header
                builder.OpenElement(31, "div");
                builder.AddAttribute(
                    32,
                    "style",
                    "text-align:center;\r\n                    margin:0 0 20px 0;");

                // The header logo is capped at 50px in both directions and is hidden the same way
                // on load error.
                if (!string.IsNullOrWhiteSpace(LogoUrl))
                {
                    builder.OpenElement(33, "img");
                    builder.AddAttribute(34, "src", LogoUrl);
                    builder.AddAttribute(35, "alt", "Company Logo");
                    builder.AddAttribute(36, "onerror", "this.style.display='none'");
                    builder.AddAttribute(
                        37,
                        "style",
                        "max-width:50px;\r\n                            max-height:50px;\r\n                            object-fit:contain;\r\n                            margin-bottom:10px;");
                    builder.CloseElement();
                }

                builder.OpenElement(38, "h2");
                builder.AddAttribute(39, "class", "text-uppercase");
                builder.AddAttribute(
                    40,
                    "style",
                    "margin:0;\r\n                       font-weight:700;\r\n                       color:#333;");
                builder.AddContent(41, CompanyName);
                builder.CloseElement();

                if (!string.IsNullOrWhiteSpace(CompanyAddress))
                {
                    builder.OpenElement(42, "p");
                    builder.AddAttribute(
                        43,
                        "style",
                        "margin:0;\r\n                          font-size:12px;");
                    builder.AddContent(44, CompanyAddress);
                    builder.CloseElement();
                }

                // The contact paragraph is emitted only when there is a phone or a site. The pipe
                // separator is added only when both are present.
                if (
                    !string.IsNullOrWhiteSpace(CompanyPhone) ||
                    !string.IsNullOrWhiteSpace(CompanySite))
                {
                    builder.OpenElement(45, "p");
                    builder.AddAttribute(
                        46,
                        "style",
                        "margin:0;\r\n                          font-size:12px;");

                    if (!string.IsNullOrWhiteSpace(CompanyPhone))
                    {
                        builder.OpenElement(47, "span");
                        builder.AddMarkupContent(48, "\r\n                            Phone: ");
                        builder.AddContent(49, CompanyPhone);
                        builder.CloseElement();
                    }

                    if (
                        !string.IsNullOrWhiteSpace(CompanyPhone) &&
                        !string.IsNullOrWhiteSpace(CompanySite))
                    {
                        builder.AddMarkupContent(50, "<span> | </span>");
                    }

                    if (!string.IsNullOrWhiteSpace(CompanySite))
                    {
                        builder.OpenElement(51, "span");
                        builder.AddMarkupContent(52, "\r\n                            Website: ");
                        builder.AddContent(53, CompanySite);
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.AddMarkupContent(54, "\r\n\r\n\r\n        \r\n\r\n        ");

                // Customer and quotation info
                builder.OpenElement(55, "div");
                builder.AddAttribute(
                    56,
                    "style",
                    "margin-bottom:20px;\r\n                    font-size:12px;");

                // Flex row with the customer details on the left and the quotation identifiers
                // right-aligned.
                builder.OpenElement(57, "div");
                builder.AddAttribute(
                    58,
                    "style",
                    "display:flex;\r\n                        justify-content:space-between;\r\n                        gap:20px;");

                builder.OpenElement(59, "div");
                builder.AddMarkupContent(
                    60,
                    "<h4 class=\"text-uppercase\" style=\"margin:0;\r\n                               font-size:14px;\r\n                               font-weight:bold;\">\r\n\r\n                        Customer Details\r\n\r\n                    </h4>\r\n\r\n\r\n                    ");

                builder.OpenElement(61, "p");
                builder.AddAttribute(62, "style", "margin:0;");
                builder.AddMarkupContent(63, "<strong>Name:</strong>\r\n\r\n                        ");
                // Customer name and phone are written as text content, so any markup characters in
                // them are encoded rather than interpreted.
                builder.AddContent(64, _quotation.CustomerName);
                builder.CloseElement();

                builder.AddMarkupContent(65, "\r\n\r\n\r\n                    ");

                builder.OpenElement(66, "p");
                builder.AddAttribute(67, "style", "margin:0;");
                builder.AddMarkupContent(68, "<strong>Phone:</strong>\r\n\r\n                        ");
                builder.AddContent(69, _quotation.CustomerPhone);
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(70, "\r\n\r\n\r\n                \r\n\r\n                ");

                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "style", "text-align:right;");
                builder.AddMarkupContent(
                    73,
                    "<h4 class=\"text-uppercase\" style=\"margin:0;\r\n                               font-size:14px;\r\n                               font-weight:bold;\">\r\n\r\n                        Quotation\r\n\r\n                    </h4>\r\n\r\n\r\n                    ");

                builder.OpenElement(74, "p");
                builder.AddAttribute(75, "style", "margin:0;");
                builder.AddMarkupContent(76, "<strong>ID:</strong>\r\n\r\n                        ");
                builder.AddContent(77, QuotationNumber);
                builder.CloseElement();

                builder.AddMarkupContent(78, "\r\n\r\n\r\n                    ");

                builder.OpenElement(79, "p");
                builder.AddAttribute(80, "style", "margin:0;");
                builder.AddMarkupContent(81, "<strong>Date:</strong>\r\n\r\n                        ");
                // In a custom .NET format string, "/" is the culture's date separator, so
                // "dd/MM/yyyy" yields slashes only under cultures that use them.
                builder.AddContent(82, _quotation.QuotationDate.ToString("dd/MM/yyyy"));
                builder.CloseElement();

                // The expiration line is omitted entirely when no expiration date is set.
                if (_quotation.ExpirationDate.HasValue)
                {
                    builder.OpenElement(83, "p");
                    builder.AddAttribute(84, "style", "margin:0;");
                    builder.AddMarkupContent(
                        85,
                        "<strong>\r\n                                Expiration:\r\n                            </strong>\r\n\r\n                            ");
                    builder.AddContent(
                        86,
                        _quotation.ExpirationDate.Value.ToString("dd/MM/yyyy"));
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(88, "\r\n\r\n\r\n        \r\n\r\n        ");

                // Details table
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "quotation-print-table-wrap");

                builder.OpenElement(91, "table");
                builder.AddAttribute(
                    92,
                    "class",
                    "text-uppercase\r\n                          quotation-print-table");

                // The header cells must match the body: Discount and Vat % appear under the same
                // ShowDiscount and ShowTax flags that add the body cells, keeping the column
                // counts aligned.
                builder.OpenElement(93, "thead");
                builder.OpenElement(94, "tr");
                builder.AddMarkupContent(95, "<th class=\"text-center\">\r\n                            #\r\n                        </th>\r\n\r\n                        ");
                builder.AddMarkupContent(96, "<th class=\"text-start\">\r\n                            Product\r\n                        </th>\r\n\r\n                        ");
                builder.AddMarkupContent(97, "<th class=\"text-center\">\r\n                            Quantity\r\n                        </th>\r\n\r\n                        ");
                builder.AddMarkupContent(98, "<th class=\"text-end\">\r\n                            Unit Price\r\n                        </th>");

                if (_quotation.ShowDiscount)
                {
                    builder.AddMarkupContent(99, "<th class=\"text-end\">\r\n                                Discount\r\n                            </th>");
                }

                if (_quotation.ShowTax)
                {
                    builder.AddMarkupContent(100, "<th class=\"text-end\">\r\n                                Vat %\r\n                            </th>");
                }

                builder.AddMarkupContent(101, "<th class=\"text-end\">\r\n                            Subtotal\r\n                        </th>");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(102, "\r\n\r\n\r\n                ");

                builder.OpenElement(103, "tbody");

                // Row numbers count from 1 and follow the order of the Details collection.
                var rowNumber = 0;

                foreach (var detail in _quotation.Details)
                {
                    rowNumber++;

                    builder.OpenElement(104, "tr");

                    builder.OpenElement(105, "td");
                    builder.AddAttribute(106, "class", "text-center");
                    builder.AddContent(107, rowNumber);
                    builder.CloseElement();

                    builder.AddMarkupContent(108, "\r\n\r\n\r\n                            ");

                    builder.OpenElement(109, "td");
                    builder.AddContent(110, detail.ProductName);
                    builder.CloseElement();

                    builder.AddMarkupContent(111, "\r\n\r\n\r\n                            ");

                    builder.OpenElement(112, "td");
                    builder.AddAttribute(113, "class", "text-center");
                    builder.AddContent(114, FormatQuantity(detail.Quantity));
                    builder.CloseElement();

                    builder.AddMarkupContent(115, "\r\n\r\n\r\n                            ");

                    builder.OpenElement(116, "td");
                    builder.AddAttribute(117, "class", "text-end");
                    // Lines show NetUnitPrice, not a gross price, through the shared money
                    // formatter.
                    builder.AddContent(118, FormatMoney(detail.NetUnitPrice));
                    builder.CloseElement();

                    if (_quotation.ShowDiscount)
                    {
                        builder.OpenElement(119, "td");
                        builder.AddAttribute(120, "class", "text-end");

                        // Only a positive discount is shown as money. Zero or a negative value
                        // shows a dash instead.
                        if (detail.LineDiscount > 0)
                        {
                            builder.AddContent(121, FormatMoney(detail.LineDiscount));
                        }
                        else
                        {
                            builder.AddMarkupContent(122, "<span>-</span>");
                        }

                        builder.CloseElement();
                    }

                    if (_quotation.ShowTax)
                    {
                        builder.OpenElement(123, "td");
                        builder.AddAttribute(124, "class", "text-end");

                        // The line tax is shown as a plain two-decimal number under the Vat %
                        // header rather than as money. For example, 15 shows as "15.00", and zero
                        // or less shows a dash.
                        if (detail.Tax > 0)
                        {
                            builder.OpenElement(125, "span");
                            builder.AddContent(126, detail.Tax.ToString("N2"));
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(127, "<span>-</span>");
                        }

                        builder.CloseElement();
                    }

                    builder.OpenElement(128, "td");
                    builder.AddAttribute(129, "class", "text-end");
                    builder.AddContent(130, FormatMoney(detail.Subtotal));
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(131, "\r\n\r\n\r\n        \r\n\r\n        ");

                // Bank details and summary
                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "quotation-bank-summary");

                builder.OpenElement(134, "div");
                builder.AddAttribute(135, "class", "quotation-bank");
                builder.AddMarkupContent(
                    136,
                    "<h4 class=\"text-uppercase\" style=\"margin:0 0 10px 0;\r\n                           font-size:16px;\r\n                           font-weight:bold;\r\n                           color:#333;\">\r\n\r\n                    Bank Details\r\n\r\n                </h4>\r\n\r\n\r\n                ");

                builder.OpenElement(137, "p");
                builder.AddAttribute(138, "style", "margin:5px 0;");
                builder.AddMarkupContent(139, "<strong>Bank:</strong>\r\n\r\n                    ");
                // Bank fields are rendered even when empty, so their labels always appear.
                builder.AddContent(140, _quotation.BankName);
                builder.CloseElement();

                builder.AddMarkupContent(141, "\r\n\r\n\r\n                ");

                builder.OpenElement(142, "p");
                builder.AddAttribute(143, "style", "margin:5px 0;");
                builder.AddMarkupContent(144, "<strong>Account #:</strong>\r\n\r\n                    ");
                builder.AddContent(145, _quotation.BankAccountNumber);
                builder.CloseElement();

                builder.AddMarkupContent(146, "\r\n\r\n\r\n                ");

                builder.OpenElement(147, "p");
                builder.AddAttribute(148, "style", "margin:5px 0;");
                builder.AddMarkupContent(149, "<strong>Holder:</strong>\r\n\r\n                    ");
                builder.AddContent(150, _quotation.BankAccountHolderName);
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(151, "\r\n\r\n\r\n            \r\n\r\n            ");

                builder.OpenElement(152, "div");
                builder.AddAttribute(153, "class", "quotation-summary");
                builder.OpenElement(154, "table");

                builder.OpenElement(155, "tr");
                builder.AddMarkupContent(156, "<td><strong>\r\n                                Subtotal:\r\n                            </strong></td>\r\n\r\n                        ");
                builder.OpenElement(157, "td");
                builder.AddAttribute(158, "class", "text-end");
                builder.AddContent(159, FormatMoney(_quotation.DetailSubtotal));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(160, "\r\n\r\n\r\n                    ");

                builder.OpenElement(161, "tr");
                builder.AddMarkupContent(162, "<td><strong>\r\n                                Vat %:\r\n                            </strong></td>\r\n\r\n                        ");
                builder.OpenElement(163, "td");
                builder.AddAttribute(164, "class", "text-end");
                // The order tax always appears, unlike the per-line Vat column, and is formatted
                // as a percentage: 5 shows as "5.00%".
                builder.AddContent(165, _quotation.OrderTax.ToString("N2") + "%");
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(167, "\r\n\r\n\r\n                    ");

                builder.OpenElement(168, "tr");
                builder.AddMarkupContent(169, "<td><strong>\r\n                                Discount:\r\n                            </strong></td>\r\n\r\n                        ");
                builder.OpenElement(170, "td");
                builder.AddAttribute(171, "class", "text-end");
                builder.AddContent(172, FormatMoney(_quotation.Discount));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(173, "\r\n\r\n\r\n                    ");

                builder.OpenElement(174, "tr");
                builder.AddMarkupContent(175, "<td><strong>\r\n                                Shipping:\r\n                            </strong></td>\r\n\r\n                        ");
                builder.OpenElement(176, "td");
                builder.AddAttribute(177, "class", "text-end");
                builder.AddContent(178, FormatMoney(_quotation.ShippingCost));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(179, "\r\n\r\n\r\n                    ");

                builder.OpenElement(180, "tr");
                builder.AddMarkupContent(181, "<td><strong>\r\n                                Total:\r\n                            </strong></td>\r\n\r\n                        ");
                builder.OpenElement(182, "td");
                builder.AddAttribute(183, "class", "text-end fw-bold");
                // The total is printed as supplied by the model; this component does not recompute
                // it from the rows above.
                builder.AddContent(184, FormatMoney(_quotation.TotalCost));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The highlighted note box appears only when the note has non-whitespace text.
                if (!string.IsNullOrWhiteSpace(_quotation.Note))
                {
                    builder.OpenElement(185, "div");
                    builder.AddAttribute(186, "class", "quotation-note");
                    builder.OpenElement(187, "p");
                    builder.AddMarkupContent(188, "<strong>Note:</strong>\r\n\r\n                    ");
                    builder.AddContent(189, _quotation.Note);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // The footer thanks the company by name, using the same fallback as the header.
                builder.OpenElement(190, "div");
                builder.AddAttribute(
                    191,
                    "style",
                    "text-align:center;\r\n                    margin-top:20px;\r\n                    font-size:11px;\r\n                    color:#555;");
                builder.OpenElement(192, "p");
                builder.AddAttribute(193, "class", "text-uppercase");
                builder.AddMarkupContent(194, "\r\n\r\n                Thank you for choosing\r\n                ");
                builder.AddContent(195, CompanyName);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                // Action bar
                builder.OpenElement(196, "div");
                // The bar is fixed to the bottom of the screen and hidden when printing through
                // no-print. The section's 85px bottom margin keeps the last content visible above
                // the bar.
                builder.AddAttribute(
                    197,
                    "class",
                    "no-print\r\n                quotation-print-bar");

                builder.OpenElement(198, "button");
                builder.AddAttribute(199, "type", "button");
                builder.AddAttribute(200, "class", "btn btn-primary");
                // Print repeats the print call, for example after the automatic dialog was
                // dismissed; Close uses the same navigation as the not-found button.
                builder.AddAttribute(
                    201,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        PrintAsync));
                builder.AddMarkupContent(
                    202,
                    "<i class=\"ti\r\n                      ti-printer\r\n                      me-1\"></i>\r\n\r\n            Print\r\n\r\n        ");
                builder.CloseElement();

                builder.AddMarkupContent(203, "\r\n\r\n\r\n        ");

                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "type", "button");
                builder.AddAttribute(
                    206,
                    "class",
                    "btn\r\n                       btn-outline-secondary");
                builder.AddAttribute(
                    207,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        BackToQuotations));
                builder.AddMarkupContent(208, "\r\n\r\n            Close\r\n\r\n        ");
                builder.CloseElement();

                builder.CloseElement();
            }

            // Emitted after all three states, so the layout rules and the print rules that hide
            // no-print elements are present even on the spinner and the not-found view.
            builder.AddMarkupContent(209, PrintStyles);
        }

        /// <summary>
        /// The styles centre the page at 900px on screen, fade the rotated watermark to 5% opacity
        /// so it does not block clicks, and let the wide table scroll horizontally. Narrow screens
        /// stack the summary. Printing uses A4 with 12mm by 8mm margins, hides the sidebar, header
        /// and no-print elements, removes the table's minimum width and restores the side-by-side
        /// bank and summary layout.
        /// </summary>
        private const string PrintStyles =
            "<style>\r\n\r\n    #quotation-print-section {\r\n        max-width: 900px;\r\n        margin: 0 auto 85px auto;\r\n        color: #333;\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       WATERMARK\r\n       ========================================== */\r\n\r\n" +
            "    #quotation-watermark {\r\n        position: absolute;\r\n\r\n        top: 50%;\r\n        left: 50%;\r\n\r\n        transform:\r\n            translate(-50%, -50%)\r\n            rotate(-45deg);\r\n\r\n        font-weight: 700;\r\n\r\n        opacity: .05;\r\n\r\n        display: flex;\r\n\r\n        flex-direction: column;\r\n\r\n        align-items: center;\r\n\r\n        gap: 10px;\r\n\r\n        white-space: nowrap;\r\n\r\n        max-width: 95%;\r\n\r\n        overflow: hidden;\r\n\r\n        pointer-events: none;\r\n\r\n        user-select: none;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-watermark-logo {\r\n        height: 1em;\r\n\r\n        max-width: 160px;\r\n\r\n        object-fit: contain;\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       DETAILS TABLE\r\n       ========================================== */\r\n\r\n" +
            "    .quotation-print-table-wrap {\r\n        width: 100%;\r\n\r\n        overflow-x: auto;\r\n\r\n        margin-bottom: 20px;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-print-table {\r\n        width: 100%;\r\n\r\n        border-collapse: collapse;\r\n\r\n        font-size: 12px;\r\n\r\n        min-width: 650px;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-print-table thead tr {\r\n        background: #f2f2f2;\r\n\r\n        color: #333;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-print-table th,\r\n    .quotation-print-table td {\r\n        border: 1px solid #ddd;\r\n\r\n        padding: 8px;\r\n\r\n        vertical-align: middle;\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       BANK + SUMMARY\r\n       ========================================== */\r\n\r\n" +
            "    .quotation-bank-summary {\r\n        display: flex;\r\n\r\n        justify-content: space-between;\r\n\r\n        align-items: flex-start;\r\n\r\n        gap: 20px;\r\n\r\n        margin-top: 20px;\r\n\r\n        font-size: 12px;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-bank {\r\n        width: 45%;\r\n\r\n        border: 1px solid #ddd;\r\n\r\n        padding: 15px;\r\n\r\n        border-radius: 8px;\r\n\r\n        background: #f9f9f9;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-summary {\r\n        width: 45%;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-summary table {\r\n        width: 100%;\r\n\r\n        border-collapse: collapse;\r\n\r\n        font-size: 14px;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-summary td {\r\n        border: 1px solid #ddd;\r\n\r\n        padding: 8px;\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       NOTE\r\n       ========================================== */\r\n\r\n" +
            "    .quotation-note {\r\n        margin-top: 15px;\r\n\r\n        padding: 10px;\r\n\r\n        border: 1px solid #007bff;\r\n\r\n        border-radius: 5px;\r\n\r\n        background: #eef7ff;\r\n    }\r\n\r\n\r\n" +
            "    .quotation-note p {\r\n        margin: 0;\r\n\r\n        font-size: 14px;\r\n\r\n        color: #007bff;\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       STICKY ACTION BAR\r\n       ========================================== */\r\n\r\n" +
            "    .quotation-print-bar {\r\n        position: fixed;\r\n\r\n        left: 0;\r\n        right: 0;\r\n        bottom: 0;\r\n\r\n        z-index: 9999;\r\n\r\n        display: flex;\r\n\r\n        gap: 10px;\r\n\r\n        justify-content: center;\r\n\r\n        align-items: center;\r\n\r\n        padding: 12px;\r\n\r\n        background: rgba(\r\n            255,\r\n            255,\r\n            255,\r\n            .92);\r\n\r\n        backdrop-filter:\r\n            blur(4px);\r\n\r\n        border-top:\r\n            1px solid #e5e7eb;\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       MOBILE SCREEN\r\n       ========================================== */\r\n\r\n" +
            "    @media (max-width: 767.98px) {\r\n\r\n        #quotation-print-section {\r\n            padding-left: 10px !important;\r\n\r\n            padding-right: 10px !important;\r\n        }\r\n\r\n\r\n        .quotation-bank-summary {\r\n            flex-direction: column;\r\n        }\r\n\r\n\r\n        .quotation-bank,\r\n        .quotation-summary {\r\n            width: 100%;\r\n        }\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       A4\r\n       ========================================== */\r\n\r\n" +
            "    @page {\r\n        size: A4;\r\n\r\n        margin: 12mm 8mm;\r\n    }\r\n\r\n\r\n" +
            "    /* ==========================================\r\n       PRINT\r\n       ========================================== */\r\n\r\n" +
            "    @media print {\r\n\r\n        body {\r\n            margin: 0 !important;\r\n\r\n            padding: 0 !important;\r\n\r\n            background: #fff !important;\r\n        }\r\n\r\n\r\n" +
            "        .left-sidebar,\r\n        .app-header,\r\n        .preloader,\r\n        .no-print {\r\n            display: none !important;\r\n        }\r\n\r\n\r\n" +
            "        .page-wrapper,\r\n        .body-wrapper,\r\n        .container-fluid,\r\n        main {\r\n            margin: 0 !important;\r\n\r\n            padding: 0 !important;\r\n\r\n            width: 100% !important;\r\n\r\n            max-width: none !important;\r\n        }\r\n\r\n\r\n" +
            "        #quotation-print-section {\r\n            max-width: none !important;\r\n\r\n            width: 100% !important;\r\n\r\n            margin: 0 !important;\r\n\r\n            padding: 0 0 5mm 0 !important;\r\n\r\n            box-shadow: none !important;\r\n\r\n            border: none !important;\r\n        }\r\n\r\n\r\n" +
            "        .quotation-print-table-wrap {\r\n            overflow: visible !important;\r\n        }\r\n\r\n\r\n" +
            "        .quotation-print-table {\r\n            min-width: 0 !important;\r\n        }\r\n\r\n\r\n" +
            "        .quotation-bank-summary {\r\n            flex-direction: row !important;\r\n        }\r\n\r\n\r\n" +
            "        .quotation-bank,\r\n        .quotation-summary {\r\n            width: 45% !important;\r\n        }\r\n    }\r\n\r\n</style>";
    }
}
