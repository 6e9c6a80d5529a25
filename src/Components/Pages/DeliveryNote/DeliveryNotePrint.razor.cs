/*
 * Renders a printable delivery note for the LocalId taken from the route, then opens the print
 * dialog once the note has rendered. OnParametersSetAsync checks print permission and loads a view
 * model from the local delivery-note service. BuildRenderTree then shows a spinner, a permission
 * or not-found message, or the note itself, built from a watermark, company header, customer and
 * note details, item table, totals, remarks and footer. OnAfterRenderAsync starts one automatic
 * print per load. After any print, the print service's flag decides whether to navigate back to
 * the delivery-note list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.DeliveryNote;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.DeliveryNote;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Data.Entities;

namespace Mirelin.Maui.Components.Pages.DeliveryNote;

/// <summary>
/// Both route templates reach this same component. LocalId is handed unchanged to the local print
/// service.
/// </summary>
[Layout(typeof(Mirelin.Maui.Components.Layout.PrintLayout))]
    [Route("/delivery-note/print/{LocalId}")]
    [Route("/delivery-notes/print/{LocalId}")]
    public class DeliveryNotePrint : ComponentBase
{
    [Inject] private AppPrintService AppPrintService { get; set; } = default!;
    
    [Inject] private IJSRuntime JS { get; set; } = default!;
    
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    
    [Inject] private DeliveryNotePrintLocalService DeliveryNotePrintLocalService { get; set; } = default!;
    
    /// <summary>
    /// Re-evaluated on every read from the current session, so loading, auto-printing and rendering
    /// each check permission again rather than relying on a cached value.
    /// </summary>
    private bool CanPrint => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanPrintDeliveryNote");

    [Parameter]
    public string LocalId { get; set; } = string.Empty;

    /// <summary>
    /// Starts true so the first render shows the spinner. It is cleared only in the finally block
    /// of OnParametersSetAsync.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Guards OnAfterRenderAsync so the automatic print runs once per parameter set, even though
    /// that method runs after every render.
    /// </summary>
    private bool _autoPrintTriggered;
    /// <summary>
    /// Null both when permission is missing and when the service returns no note. BuildRenderTree
    /// tells these two cases apart by checking CanPrint first.
    /// </summary>
    private DeliveryNotePrintViewModel? _model;

    /// <summary>
    /// Uses the null-forgiving operator, so it must only be read after _model is known to be
    /// non-null, as RenderNote and its helpers do.
    /// </summary>
    private LocalDeliveryNote? DeliveryNote => _model!.DeliveryNote;

    /// <summary>
    /// A blank or whitespace name falls back to a fixed placeholder. The watermark, header and
    /// footer therefore always have text to show.
    /// </summary>
    private string CompanyName =>
        string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CompanyName)
            ? "Your Company Name"
            : _model!.DefaultSetting.CompanyName!;

    private string CompanyAddress =>
        string.IsNullOrWhiteSpace(_model?.DefaultSetting?.Address)
            ? string.Empty
            : _model!.DefaultSetting.Address!;

    private string CompanyPhone =>
        string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CompanyPhone)
            ? string.Empty
            : _model!.DefaultSetting.CompanyPhone!;

    /// <summary>
    /// When WebsiteUrl is blank, the DevelopedBy value is shown and linked in its place. An empty
    /// result hides the website span entirely in RenderCompany.
    /// </summary>
    private string CompanyWebsite =>
        string.IsNullOrWhiteSpace(_model?.DefaultSetting?.WebsiteUrl)
            ? _model?.DefaultSetting?.DevelopedBy ?? string.Empty
            : _model!.DefaultSetting.WebsiteUrl;

    /// <summary>
    /// A note without a positive server id has not been assigned a number yet. For example,
    /// ServerId 42 prints "DN-42", while null, 0 or -1 prints the pending label.
    /// </summary>
    private string DeliveryNoteNumber =>
        DeliveryNote!.ServerId is null or <= 0
            ? "PENDING SYNC"
            : $"DN-{DeliveryNote.ServerId.Value}";

    /// <summary>
    /// Only an explicit true puts the symbol after the amount. A null setting or a missing model
    /// means the symbol goes before it.
    /// </summary>
    private bool CurrencyRight =>
        _model?.DefaultSetting?.IsCurrencyIconRightSide == true;

    private string CurrencySymbol =>
        string.IsNullOrWhiteSpace(_model?.DefaultSetting?.CurrencySymbol)
            ? "$"
            : _model!.DefaultSetting.CurrencySymbol!;

    /// <summary>
    /// The font size shrinks as the upper-cased company name gets longer, so the rotated watermark
    /// stays within its box. For example, the 17-character placeholder name falls in the "&lt;= 18"
    /// band and gets 65px, while a 40-character name gets 20px.
    /// </summary>
    private string WatermarkFontSize
    {
        get
        {
            var len = CompanyName.ToUpperInvariant().Length;

            return len switch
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
    /// Resolves the logo source used by the header and both watermark images. Values are checked in
    /// order: a blank value or one naming the stock icon, then a data URI, then an absolute URI.
    /// Anything else is treated as a relative path on a fixed remote base.
    /// </summary>
    private string LogoUrl
    {
        get
        {
            var logo = _model?.DefaultSetting?.LogoPath;

            if (string.IsNullOrWhiteSpace(logo) ||
                logo.Contains("stockicon.png", StringComparison.OrdinalIgnoreCase))
            {
                return "img/stockicon.png";
            }

            if (logo.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                return logo;

            // The leading-slash test keeps rooted paths out of this branch. On some platforms
            // Uri.TryCreate accepts such paths as absolute file URIs.
            if (!logo.StartsWith('/') && Uri.TryCreate(logo, UriKind.Absolute, out _))
                return logo;

            // Trimming the trailing slash from the base and the leading '~' and '/' from the path
            // leaves exactly one slash between them. For example, "~/uploads/logo.png" becomes the
            // base followed by "/uploads/logo.png".
            return "https://pos.vendor.example/".TrimEnd('/') + "/" + logo.TrimStart('~', '/');
        }
    }

    /// <summary>
    /// Runs whenever LocalId changes. Resetting both flags first makes the spinner show again and
    /// allows one fresh automatic print for the new note.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _autoPrintTriggered = false;

        try
        {
            // Permission is checked before any data is fetched. Without it, the model is cleared
            // so no earlier note stays on screen.
            if (!CanPrint)
            {
                _model = null;
                return;
            }

            _model = await DeliveryNotePrintLocalService.GetAsync(LocalId);
        }
        finally
        {
            // Runs even if GetAsync throws, so the page never stays stuck on the spinner. The
            // exception still propagates to the renderer.
            _loading = false;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Skips while loading, when there is nothing to print, when printing has already been
        // triggered, or when permission is missing. The last check matters because CanPrint can
        // change between renders.
        if (_loading || _model is null || _autoPrintTriggered || !CanPrint)
            return;

        // Set before the await, so any render that happens while the print call is pending does
        // not start a second print.
        _autoPrintTriggered = true;

        // Any exception from the print call or the navigation is discarded. The page then stays
        // open with its Print and Close buttons available.
        try
        {
            await AppPrintService.PrintAsync(JS, "Mirelin Delivery Note");

            if (AppPrintService.ShouldNavigateAfterPrint)
            {
                ClosePrint();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Bound to the Print button. It repeats the automatic print and follows the same post-print
    /// navigation rule, but has no exception handling of its own.
    /// </summary>
    private async Task PrintAgainAsync()
    {
        await AppPrintService.PrintAsync(JS, "Mirelin Delivery Note");

        if (AppPrintService.ShouldNavigateAfterPrint)
        {
            ClosePrint();
        }
    }

    private void ClosePrint()
    {
        Navigation.NavigateTo("/delivery-notes");
    }

    /// <summary>
    /// Uses the current culture's N2 format, which gives two decimals and group separators. For
    /// example, 1234.5 with "$" prints "$1,234.50", or "1,234.50 $" when the symbol goes on the
    /// right. Under a culture that uses comma grouping, the separators look as shown.
    /// </summary>
    private string FormatMoney(decimal value)
    {
        var amount = value.ToString("N2");

        return CurrencyRight
            ? $"{amount} {CurrencySymbol}"
            : $"{CurrencySymbol}{amount}";
    }

    /// <summary>
    /// Blank or whitespace optional fields print as "N/A" instead of an empty value.
    /// </summary>
    private static string OrNotAvailable(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "N/A" : value;

    /// <summary>
    /// The branch order matters. The spinner wins while loading, then missing permission, then a
    /// null model, so RenderNote only runs when _model is non-null. The style block is emitted in
    /// every state, including the message and spinner views.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Print Delivery Note")));
        builder.CloseComponent();

        if (_loading)
        {
            builder.AddMarkupContent(3, "<div class=\"dn-print-state\"><div class=\"spinner-border text-primary\"></div></div>");
        }
        else if (!CanPrint)
        {
            RenderMessage(builder, 10, "You do not have permission to print Delivery Notes.");
        }
        else if (_model is null)
        {
            RenderMessage(builder, 30, "Delivery Note not found.");
        }
        else
        {
            RenderNote(builder);
        }

        builder.AddMarkupContent(900, PrintStyles);
    }

    /// <summary>
    /// Consumes sequence numbers seq through seq+9. The callers' bases of 10 and 30 therefore never
    /// overlap each other or the note's ranges, which start at 50.
    /// </summary>
    private void RenderMessage(RenderTreeBuilder builder, int seq, string message)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "dn-print-state");

        builder.OpenElement(seq + 2, "div");
        builder.AddAttribute(seq + 3, "class", "alert alert-danger");
        builder.AddContent(seq + 4, message);
        builder.CloseElement();

        builder.OpenElement(seq + 5, "button");
        builder.AddAttribute(seq + 6, "type", "button");
        builder.AddAttribute(seq + 7, "class", "btn btn-secondary");
        builder.AddAttribute(seq + 8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrint));
        builder.AddContent(seq + 9, "Close");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The print section holds everything that gets printed. The action bar is rendered after it
    /// but still inside the page wrapper, and it is hidden only by the no-print rule in
    /// PrintStyles.
    /// </summary>
    private void RenderNote(RenderTreeBuilder builder)
    {
        var model = _model!;
        var note = DeliveryNote!;

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "dn-print-page");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "id", "delivery-note-print-section");

        RenderWatermark(builder);
        RenderCompany(builder);
        RenderInfo(builder, model, note);
        RenderItems(builder, model);
        RenderSummary(builder, model, note);

        // The remarks box appears only when the note has non-blank remarks. The remarks text is
        // added as content rather than markup.
        if (!string.IsNullOrWhiteSpace(note.Remarks))
        {
            builder.OpenElement(600, "div");
            builder.AddAttribute(601, "class", "dn-print-remarks");
            builder.AddMarkupContent(602, "<strong>Remarks:</strong> ");
            builder.AddContent(603, note.Remarks);
            builder.CloseElement();
        }

        builder.OpenElement(650, "div");
        builder.AddAttribute(651, "class", "dn-print-footer text-uppercase");
        builder.AddContent(652, "Thank you for choosing ");
        builder.OpenElement(653, "strong");
        builder.AddContent(654, CompanyName);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        RenderActions(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// The same LogoUrl is used on both sides of the upper-cased company name. The inline font size
    /// from WatermarkFontSize also scales the logos, because their CSS height is 1em.
    /// </summary>
    private void RenderWatermark(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "id", "deliveryNotePrintWatermark");
        builder.AddAttribute(102, "style", $"font-size:{WatermarkFontSize};");

        builder.OpenElement(103, "img");
        builder.AddAttribute(104, "src", LogoUrl);
        builder.AddAttribute(105, "alt", "logo");
        builder.AddAttribute(106, "class", "dn-print-wm-logo");
        builder.CloseElement();

        builder.OpenElement(107, "span");
        builder.AddContent(108, CompanyName.ToUpperInvariant());
        builder.CloseElement();

        builder.OpenElement(109, "img");
        builder.AddAttribute(110, "src", LogoUrl);
        builder.AddAttribute(111, "alt", "logo");
        builder.AddAttribute(112, "class", "dn-print-wm-logo");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCompany(RenderTreeBuilder builder)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "dn-print-company");

        builder.OpenElement(202, "img");
        builder.AddAttribute(203, "src", LogoUrl);
        // The fallback runs in the browser. A logo URL that fails to load is swapped for the
        // bundled stock icon on this header image only, not on the watermark images.
        builder.AddAttribute(204, "onerror", "this.src='img/stockicon.png';");
        builder.AddAttribute(205, "alt", "Company Logo");
        builder.AddAttribute(206, "class", "dn-print-logo");
        builder.CloseElement();

        builder.OpenElement(207, "h2");
        builder.AddContent(208, CompanyName);
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(CompanyAddress))
        {
            builder.OpenElement(209, "p");
            builder.AddContent(210, CompanyAddress);
            builder.CloseElement();
        }

        // The contact paragraph is always opened, even when it stays empty because both phone and
        // website are blank.
        builder.OpenElement(211, "p");

        if (!string.IsNullOrWhiteSpace(CompanyPhone))
        {
            builder.OpenElement(212, "span");
            builder.AddContent(213, "Phone: ");
            builder.AddContent(214, CompanyPhone);
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(CompanyWebsite))
        {
            // The separator is added only when a phone span precedes the website.
            if (!string.IsNullOrWhiteSpace(CompanyPhone))
            {
                builder.AddMarkupContent(215, "<span> | </span>");
            }

            builder.AddMarkupContent(216, "<span>Website: </span>");
            builder.OpenElement(217, "a");
            builder.AddAttribute(218, "href", CompanyWebsite);
            builder.AddContent(219, CompanyWebsite);
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Each RenderField call uses five sequence numbers (seq to seq+4). Spacing the bases six apart
    /// (304, 310, 316 and 325, 331, 337, 343) keeps their ranges from colliding.
    /// </summary>
    private void RenderInfo(RenderTreeBuilder builder, DeliveryNotePrintViewModel model, LocalDeliveryNote note)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "dn-print-info");

        builder.OpenElement(302, "div");
        builder.AddMarkupContent(303, "<h4>Customer Details</h4>");
        RenderField(builder, 304, "Name:", model.CustomerName);
        RenderField(builder, 310, "Phone:", OrNotAvailable(model.CustomerPhone));
        RenderField(builder, 316, "Email:", OrNotAvailable(model.CustomerEmail));
        builder.CloseElement();

        builder.OpenElement(322, "div");
        builder.AddAttribute(323, "class", "dn-print-info-right");
        builder.AddMarkupContent(324, "<h4>Delivery Note</h4>");
        RenderField(builder, 325, "ID:", DeliveryNoteNumber);
        RenderField(builder, 331, "Rider:", OrNotAvailable(note.RiderName));

        // The license line is omitted entirely when blank. It is not shown as "N/A" the way the
        // rider name is.
        if (!string.IsNullOrWhiteSpace(note.RiderLicenseNumber))
        {
            RenderField(builder, 337, "License No:", note.RiderLicenseNumber);
        }

        // The date uses a fixed day/month/year pattern, for example "05/03/2024". The '/'
        // character is still culture-sensitive in .NET format strings.
        RenderField(builder, 343, "Date:", note.CreatedDate.ToString("dd/MM/yyyy"));
        builder.CloseElement();

        builder.CloseElement();
    }

    private static void RenderField(RenderTreeBuilder builder, int seq, string label, string? value)
    {
        builder.OpenElement(seq, "p");
        builder.OpenElement(seq + 1, "strong");
        builder.AddContent(seq + 2, label);
        builder.CloseElement();
        builder.AddContent(seq + 3, " ");
        builder.AddContent(seq + 4, value);
        builder.CloseElement();
    }

    /// <summary>
    /// The ShowDiscount and ShowTax flags are tested in both the header and every row, so optional
    /// columns appear in both places or in neither and stay aligned.
    /// </summary>
    private void RenderItems(RenderTreeBuilder builder, DeliveryNotePrintViewModel model)
    {
        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "table-responsive");

        builder.OpenElement(402, "table");
        builder.AddAttribute(403, "class", "dn-print-table text-uppercase");

        builder.OpenElement(404, "thead");
        builder.OpenElement(405, "tr");
        builder.AddMarkupContent(406, "<th class=\"dn-center\">#</th><th>Product</th><th class=\"dn-center\">Quantity</th><th class=\"dn-right\">Unit Price</th>");

        if (model.ShowDiscount)
        {
            builder.AddMarkupContent(407, "<th class=\"dn-right\">Discount</th>");
        }

        if (model.ShowTax)
        {
            builder.AddMarkupContent(408, "<th class=\"dn-right\">Vat %</th>");
        }

        builder.AddMarkupContent(409, "<th class=\"dn-right\">Subtotal</th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(410, "tbody");

        // Every row reuses the same sequence numbers, 411 to 439. Rows are told apart by their
        // position in the list, and the displayed index starts at 1.
        for (var i = 0; i < model.Details.Count; i++)
        {
            var item = model.Details[i];

            builder.OpenElement(411, "tr");

            RenderCell(builder, 412, "dn-center", (i + 1).ToString());

            builder.OpenElement(416, "td");
            builder.AddContent(417, item.ItemName);

            if (!string.IsNullOrWhiteSpace(item.SerialNo))
            {
                builder.OpenElement(418, "span");
                builder.AddContent(419, " - ");
                builder.AddContent(420, item.SerialNo);
                builder.CloseElement();
            }

            builder.CloseElement();

            // Trailing zeros are dropped. For example, 1500 shows as "1,500" and 2.5 shows as
            // "2.5".
            RenderCell(builder, 421, "dn-center", item.Quantity.ToString("#,##0.##"));
            RenderCell(builder, 425, "dn-right", FormatMoney(item.UnitPrice));

            if (model.ShowDiscount)
            {
                // A zero or negative discount shows "-" instead of a formatted zero amount.
                RenderCell(builder, 429, "dn-right", item.Discount > 0 ? FormatMoney(item.Discount) : "-");
            }

            if (model.ShowTax)
            {
                // Tax is shown as a plain two-decimal number, with no currency symbol, under the
                // "Vat %" header. Values of zero or less show "-".
                RenderCell(builder, 433, "dn-right", item.Tax > 0 ? item.Tax.ToString("N2") : "-");
            }

            RenderCell(builder, 437, "dn-right", FormatMoney(item.Subtotal));

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses three sequence numbers (seq to seq+2). The callers space their bases four apart.
    /// </summary>
    private static void RenderCell(RenderTreeBuilder builder, int seq, string cssClass, string? text)
    {
        builder.OpenElement(seq, "td");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddContent(seq + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// The subtotal comes from the view model, while the charges and the total come from the note
    /// itself. The printed total is therefore not recomputed from the rows shown above.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, DeliveryNotePrintViewModel model, LocalDeliveryNote note)
    {
        builder.OpenElement(500, "div");
        builder.AddAttribute(501, "class", "dn-print-summary-wrap");

        builder.OpenElement(502, "table");
        builder.AddAttribute(503, "class", "dn-print-summary");

        builder.OpenElement(504, "tbody");
        RenderSummaryRow(builder, 505, "Subtotal:", model.DetailSubtotal, null);
        RenderSummaryRow(builder, 515, "Delivery Charge:", note.DeliveryCharge, null);
        RenderSummaryRow(builder, 525, "Additional Charges:", note.AdditionalCharges, null);
        RenderSummaryRow(builder, 535, "Total:", note.TotalAmount, "dn-print-total");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses seq to seq+4 itself, and RenderCell then uses seq+5 to seq+7. For example, the row at
    /// base 505 spans 505 to 512, which is why the callers' bases are ten apart.
    /// </summary>
    private void RenderSummaryRow(RenderTreeBuilder builder, int seq, string label, decimal amount, string? rowClass)
    {
        builder.OpenElement(seq, "tr");

        // Only the Total row passes a class. The other rows get no class attribute at all.
        if (rowClass is not null)
        {
            builder.AddAttribute(seq + 1, "class", rowClass);
        }

        builder.OpenElement(seq + 2, "td");
        builder.OpenElement(seq + 3, "strong");
        builder.AddContent(seq + 4, label);
        builder.CloseElement();
        builder.CloseElement();

        RenderCell(builder, seq + 5, "dn-right", FormatMoney(amount));

        builder.CloseElement();
    }

    /// <summary>
    /// The no-print class hides this fixed bottom bar under print media, so the buttons never
    /// appear on paper.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(700, "div");
        builder.AddAttribute(701, "class", "dn-print-actions no-print");

        builder.OpenElement(702, "button");
        builder.AddAttribute(703, "type", "button");
        builder.AddAttribute(704, "class", "btn btn-primary");
        builder.AddAttribute(705, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrintAgainAsync));
        builder.AddContent(706, "Print");
        builder.CloseElement();

        builder.OpenElement(707, "button");
        builder.AddAttribute(708, "type", "button");
        builder.AddAttribute(709, "class", "btn btn-outline-secondary");
        builder.AddAttribute(710, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePrint));
        builder.AddContent(711, "Close");
        builder.CloseElement();

        builder.CloseElement();
    }

    private const string PrintStyles = """
        <style>
            .dn-print-state {
                max-width: 760px;
                margin: 30px auto;
                padding: 20px;
                text-align: center;
            }


            .dn-print-page {
                background: #fff;
                min-height: 100vh;
                padding: 0 0 70px;
            }


            #delivery-note-print-section {
                position: relative;
                width: 100%;
                max-width: 980px;
                margin: 0 auto;
                padding: 18px 22px 25px;
                background: #fff;
                color: #222;
                overflow: hidden;
            }


            #deliveryNotePrintWatermark {
                position: absolute;
                top: 50%;
                left: 50%;
                transform: translate(-50%, -50%) rotate(-45deg);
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
                z-index: 0;
            }


            .dn-print-wm-logo {
                height: 1em;
                max-width: 1.4em;
                object-fit: contain;
            }


            .dn-print-company,
            .dn-print-info,
            .dn-print-table,
            .dn-print-summary-wrap,
            .dn-print-remarks,
            .dn-print-footer {
                position: relative;
                z-index: 1;
            }


            .dn-print-company {
                text-align: center;
                margin-bottom: 20px;
            }


            .dn-print-logo {
                max-width: 50px;
                max-height: 50px;
                object-fit: contain;
                margin-bottom: 10px;
            }


            .dn-print-company h2 {
                margin: 0;
                font-size: 22px;
                font-weight: 700;
                text-transform: uppercase;
            }


            .dn-print-company p {
                margin: 0;
                font-size: 12px;
            }


            .dn-print-company a {
                color: #007bff;
                text-decoration: none;
            }


            .dn-print-info {
                display: flex;
                justify-content: space-between;
                gap: 25px;
                margin-bottom: 20px;
                font-size: 12px;
            }


            .dn-print-info > div {
                flex: 1;
            }


            .dn-print-info-right {
                text-align: right;
            }


            .dn-print-info h4 {
                margin: 0;
                font-size: 14px;
                font-weight: 700;
                text-transform: uppercase;
            }


            .dn-print-info p {
                margin: 0;
            }


            .dn-print-table {
                width: 100%;
                border-collapse: collapse;
                font-size: 12px;
                margin-bottom: 20px;
            }


            .dn-print-table thead tr {
                background: #f2f2f2;
                color: #333;
            }


            .dn-print-table th,
            .dn-print-table td {
                border: 1px solid #ddd;
                padding: 8px;
            }


            .dn-center {
                text-align: center;
            }


            .dn-right {
                text-align: right;
            }


            .dn-print-summary-wrap {
                display: flex;
                justify-content: flex-end;
                font-size: 12px;
            }


            .dn-print-summary {
                width: 50%;
                border-collapse: collapse;
            }


            .dn-print-summary td {
                border: 1px solid #ddd;
                padding: 8px;
            }


            .dn-print-total {
                font-weight: 700;
            }


            .dn-print-remarks {
                margin-top: 15px;
                padding: 10px;
                border: 1px solid #007bff;
                border-radius: 5px;
                background: #eef7ff;
                color: #007bff;
                font-size: 13px;
            }


            .dn-print-footer {
                text-align: center;
                margin-top: 20px;
                font-size: 11px;
                color: #555;
            }


            .dn-print-actions {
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
                background: rgba(255,255,255,.85);
                backdrop-filter: blur(4px);
                border-top: 1px solid #e5e7eb;
            }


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

                #delivery-note-print-section {
                    width: 100%;
                    max-width: none;
                    padding: 0;
                    box-shadow: none !important;
                    border: none !important;
                }
            }


            @media (max-width: 600px) {
                #delivery-note-print-section {
                    padding: 14px 10px 25px;
                }

                .dn-print-info {
                    gap: 10px;
                }

                .dn-print-summary {
                    width: 58%;
                }
            }
        </style>
        """;
}
