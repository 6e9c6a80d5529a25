/*
 * A Blazor page that creates or edits a quotation with a date, customer, store, item lines,
 * order-level amounts, status, bank account and note. When parameters are set it checks the user's
 * permission for the current mode, then loads the model and option lists through
 * QuotationFormLocalService. Edits to numeric fields are parsed leniently and followed by a
 * recalculation of the model, and SaveAsync re-checks the date, validates and saves before going
 * back to the list. The select boxes are enhanced on the JavaScript side: after each completed
 * load the page asks JS to initialise every element marked quotation-select2. Customer searches
 * come back to the page either through a registered callback object or through a hidden bridge
 * input.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Models.Shared;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Quotation;
using System.Globalization;
namespace Mirelin.Maui.Components.Pages.Quotation
{
    /// <summary>
    /// Both routes lead to the same component. A request to the edit route supplies LocalId, which
    /// switches the page into edit mode. The markup is built by hand in BuildRenderTree rather than
    /// from a Razor template.
    /// </summary>
    [Route("/quotation/new")]
    [Route("/quotation/edit/{LocalId}")]
    public class QuotationUpsert : ComponentBase, IAsyncDisposable
    {
        [Inject] private IJSRuntime JS { get; set; } = null!;
        [Inject] private NavigationManager Navigation { get; set; } = null!;
        [Inject] private AuthSession AuthSession { get; set; } = null!;
        [Inject] private QuotationFormLocalService QuotationFormLocalService { get; set; } = null!;

        /// <summary>
        /// Filled from the edit route segment. On the create route it is left null, so IsEditMode
        /// becomes false.
        /// </summary>
        [Parameter]
        public string? LocalId { get; set; }

        /// <summary>
        /// Starts as true so that the first render, which runs before loading has finished, shows
        /// the spinner and does not initialise the select boxes yet.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Set only while the service save is in progress. It stops a second SaveAsync from running
        /// and disables the Submit button.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Marks that the select elements have been rebuilt and need JS initialisation.
        /// OnAfterRenderAsync uses up the flag so that init runs once for each request rather than
        /// on every render.
        /// </summary>
        private bool _select2NeedsInit;

        /// <summary>
        /// Holds the last text typed into the hidden customer search bridge input. It is written
        /// back to that input's value on each render.
        /// </summary>
        private string _customerSearch = string.Empty;
        private string _loadError = string.Empty;
        private string _validationMessage = string.Empty;
        private string _dateError = string.Empty;
        /// <summary>
        /// Holds the date exactly as the user typed it, kept apart from _model.QuotationDate.
        /// Invalid text can therefore stay visible while the model keeps its last valid date.
        /// </summary>
        private string _quotationDateText = string.Empty;

        private QuotationEditModel _model = new();
        private List<QuotationFormOption> _customers = new();
        private List<QuotationFormOption> _stores = new();
        private List<QuotationFormOption> _bankAccounts = new();
        private IReadOnlyList<string> _statuses = Array.Empty<string>();

        /// <summary>
        /// A LocalId that is null, empty or only whitespace counts as create mode.
        /// </summary>
        private bool IsEditMode => !string.IsNullOrWhiteSpace(LocalId);
        private string HeadingText => IsEditMode ? "Edit" : "Create";
        private string PageTitleText => IsEditMode ? "Edit Quotation" : "Create Quotation";
        /// <summary>
        /// A user can create when they hold the Admin role or the CanCreateQuotation permission.
        /// CanEdit follows the same pattern.
        /// </summary>
        private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateQuotation");
        private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditQuotation");

        /// <summary>
        /// Handed to JS so that script can call SearchCustomersForSelect2Async on this instance. It
        /// stays null when registration fails and is disposed with the component.
        /// </summary>
        private DotNetObjectReference<QuotationUpsert>? _select2SearchRef;
        /// <summary>
        /// Holds the term of the most recently started Select2 search. A slower, older search uses
        /// it to tell that it has been overtaken.
        /// </summary>
        private string _latestCustomerSelect2Search = string.Empty;

        /// <summary>
        /// Emitted after the form in every render state. It also carries rules for the Select2
        /// container that have the same selectors as Select2Styles. Select2Styles is emitted later
        /// and both sets use !important, so the later block wins wherever they overlap, for example
        /// the 38px rather than 40px selection height.
        /// </summary>
        private const string QuotationStyles = @"<style>
    .quotation-items-table {
        table-layout: auto;
        white-space: normal !important;
        min-width: 860px;
    }

        .quotation-items-table th,
        .quotation-items-table td {
            vertical-align: middle;
            white-space: nowrap;
        }

        .quotation-items-table input.form-control {
            width: 100%;
            min-width: 120px;
            box-sizing: border-box;
            font-size: .95rem;
            line-height: 1.2;
            padding: .45rem .6rem;
        }

        .quotation-items-table th:nth-child(1),
        .quotation-items-table td:nth-child(1) {
            min-width: 180px;
        }

        .quotation-items-table th:nth-child(2),
        .quotation-items-table td:nth-child(2) {
            min-width: 120px;
        }

        .quotation-items-table th:nth-child(3),
        .quotation-items-table td:nth-child(3) {
            min-width: 130px;
        }

        .quotation-items-table th:nth-child(4),
        .quotation-items-table td:nth-child(4) {
            min-width: 90px;
        }

        .quotation-items-table th:nth-child(5),
        .quotation-items-table td:nth-child(5) {
            min-width: 130px;
        }

        .quotation-items-table th:nth-child(6),
        .quotation-items-table td:nth-child(6) {
            min-width: 100px;
        }

        .quotation-items-table th:nth-child(7),
        .quotation-items-table td:nth-child(7) {
            min-width: 130px;
        }

        .quotation-items-table .action-cell {
            min-width: 90px;
            width: 1%;
            white-space: nowrap;
        }

    @media (max-width: 575.98px) {
        .card.bg-light-info h4 {
            font-size: 1.05rem;
        }

        .card.bg-light-info .breadcrumb {
            font-size: .75rem;
        }

        .card.bg-light-info .btn {
            font-size: .75rem;
            padding: .30rem .55rem;
        }

        .quotation-items-table th {
            font-size: .8rem;
            padding: .5rem .4rem;
            white-space: normal;
        }

        .quotation-items-table td {
            padding: .4rem;
        }

        .quotation-items-table input.form-control {
            min-width: 110px;
            padding: .4rem .5rem;
            font-size: .9rem;
        }
    }

    .quotation-select2 + .select2-container {
        width: 100% !important;
    }

        .quotation-select2 + .select2-container
        .select2-selection--single {
            height: 40px !important;
            min-height: 40px !important;
            border: 1px solid #dfe5ef !important;
            border-radius: 7px !important;
        }

        .quotation-select2 + .select2-container
        .select2-selection__rendered {
            height: 38px !important;
            line-height: 38px !important;
            padding-left: 16px !important;
            padding-right: 35px !important;
        }

        .quotation-select2 + .select2-container
        .select2-selection__arrow {
            height: 38px !important;
            top: 0 !important;
            right: 8px !important;
        }

    .quotation-select2 + .select2-container--open
    .select2-selection--single {
        border-color: #5d87ff !important;
    }
</style>";

        private const string Select2Styles = @"<style>
    .quotation-select2 + .select2-container {
        width: 100% !important;
    }

        .quotation-select2 + .select2-container .select2-selection--single {
            height: 38px !important;
            min-height: 38px !important;
            border: 1px solid #dee2e6 !important;
            border-radius: .375rem !important;
            background: #fff !important;
            box-shadow: none !important;
            outline: none !important;
        }

        .quotation-select2 + .select2-container .select2-selection__rendered {
            height: 36px !important;
            line-height: 36px !important;
            padding: 0 34px 0 12px !important;
            color: #212529 !important;
            font-size: .875rem !important;
        }

        .quotation-select2 + .select2-container .select2-selection__arrow {
            height: 36px !important;
            top: 1px !important;
            right: 6px !important;
        }

    .quotation-select2 + .select2-container--focus .select2-selection--single,
    .quotation-select2 + .select2-container--open .select2-selection--single {
        border-color: #dee2e6 !important;
        box-shadow: none !important;
        outline: none !important;
    }

    .select2-container--open .select2-dropdown {
        border: 1px solid #dee2e6 !important;
        border-radius: .375rem !important;
    }

    .select2-search--dropdown .select2-search__field,
    .select2-search--dropdown .select2-search__field:focus {
        border: 1px solid #dee2e6 !important;
        border-radius: .375rem !important;
        box-shadow: none !important;
        outline: none !important;
    }
</style>";

        /// <summary>
        /// Runs on first load and again whenever the LocalId parameter changes. It therefore clears
        /// the loading flag and every message first, so that a previous quotation's error or
        /// warning does not remain on screen.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            _loading = true;
            _loadError = string.Empty;
            _validationMessage = string.Empty;
            _dateError = string.Empty;

            try
            {
                // The permission for the current mode is checked before the service is called, so
                // a user without it never triggers a load. Note that the early returns inside try
                // still pass through finally, which clears _loading.
                if (IsEditMode)
                {
                    if (!CanEdit)
                    {
                        _loadError = "You do not have permission to edit Quotations.";
                        return;
                    }

                    // The null-forgiving operator is sound here because IsEditMode has just
                    // confirmed that LocalId has non-whitespace text.
                    ApplyLoadResult(await QuotationFormLocalService.LoadEditAsync(LocalId!));
                    return;
                }

                if (!CanCreate)
                {
                    _loadError = "You do not have permission to create Quotations.";
                    return;
                }

                ApplyLoadResult(await QuotationFormLocalService.LoadCreateAsync());
            }
            catch
            {
                _loadError = "Unable to load Quotation form.";
            }
            finally
            {
                _loading = false;
                // Set on every path, including errors and denied permission, so the render that
                // follows loading always asks JS to initialise the select boxes once.
                _select2NeedsInit = true;
            }
        }

        /// <summary>
        /// Copies the service's model and option lists into the page only on success. On failure
        /// the earlier model and lists stay as they were and only _loadError is set, using a
        /// fallback message when the service gave none.
        /// </summary>
        private void ApplyLoadResult(QuotationFormLoadResult result)
        {
            if (!result.Success || result.Model is null)
            {
                _loadError = string.IsNullOrWhiteSpace(result.Message) ? "Unable to load Quotation." : result.Message;
                return;
            }

            _model = result.Model;
            _customers = result.Customers;
            _stores = result.Stores;
            _bankAccounts = result.BankAccounts;
            _statuses = result.Statuses;
            // Formats the date as dd/MM/yyyy with the invariant culture, the same exact format
            // that QuotationDateChanged and SaveAsync parse. An untouched date therefore always
            // parses back, for example the fifth of March as 05/03 followed by the year.
            _quotationDateText = _model.QuotationDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs on each input event of the hidden bridge input. It replaces the customer options
        /// with the service's results for the typed text. The current customer id is passed only
        /// when it is above 0, otherwise null, and the flag is raised so the rebuilt select is
        /// initialised again after the next render.
        /// </summary>
        private async Task CustomerSearchChangedAsync(ChangeEventArgs args)
        {
            _customerSearch = args.Value?.ToString() ?? string.Empty;
            _customers = await QuotationFormLocalService.SearchCustomersAsync(
                _customerSearch,
                _model.CustomerId > 0 ? _model.CustomerId : null,
                50);

            _select2NeedsInit = true;
        }

        /// <summary>
        /// Called from JavaScript through the object reference that OnAfterRenderAsync registers.
        /// The method name passed to JS there must match this method's name.
        /// </summary>
        [JSInvokable]
        public async Task<List<Select2ResultDto>> SearchCustomersForSelect2Async(string term)
        {
            term ??= string.Empty;
            _latestCustomerSelect2Search = term;

            var options = await QuotationFormLocalService.SearchCustomersAsync(
                term,
                _model.CustomerId > 0 ? _model.CustomerId : null,
                50);

            // Searches can overlap while awaiting. If the user types "ab" and then "abc", and the
            // "ab" search finishes last, the stored term is already "abc", so the stale results do
            // not replace _customers. The stale results are still returned to the caller that
            // asked for them.
            if (string.Equals(_latestCustomerSelect2Search, term, StringComparison.Ordinal))
            {
                _customers = options;
            }

            // Converts the options to id and text pairs for Select2. The ids use the invariant
            // culture, and the same " (Unavailable)" suffix is added that AddOptionSelect renders,
            // so both sources label a customer the same way.
            return options
                .Select(static x => new Select2ResultDto
                {
                    Id = x.Id.ToString(CultureInfo.InvariantCulture),
                    Text = x.Text + (!x.IsAvailable ? " (Unavailable)" : string.Empty)
                })
                .ToList();
        }

        /// <summary>
        /// Fires on change, not on every keystroke. The trimmed text is always stored, but the
        /// model date changes only when the whole value matches dd/MM/yyyy exactly. Single digits
        /// such as 5/3 or a missing year fail, because dd and MM each need two digits.
        /// </summary>
        private void QuotationDateChanged(ChangeEventArgs args)
        {
            var value = args.Value?.ToString()?.Trim() ?? string.Empty;
            _quotationDateText = value;

            if (!DateTime.TryParseExact(value, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                _dateError = "Please enter a valid date in DD/MM/YYYY format.";
                return;
            }

            _dateError = string.Empty;
            _model.QuotationDate = parsed;
        }

        /// <summary>
        /// Null becomes an empty string, so the whitespace check in AddRowAsync always sees a
        /// string. SerialChanged, by contrast, keeps null.
        /// </summary>
        private static void ProductNameChanged(QuotationEditLineModel line, string? value)
            => line.ProductName = value ?? string.Empty;

        private static void SerialChanged(QuotationEditLineModel line, string? value)
            => line.SerialNo = value;

        /// <summary>
        /// Each numeric line handler stores the parsed value and then calls Recalculate in the same
        /// event, so the model handed to the helper already holds the new figure before the row and
        /// total are drawn again.
        /// </summary>
        private void LinePriceChanged(QuotationEditLineModel line, string? value)
        {
            line.NetUnitPrice = ParseDecimal(value);
            Recalculate();
        }

        private void LineQuantityChanged(QuotationEditLineModel line, string? value)
        {
            line.Quantity = ParseInt(value);
            Recalculate();
        }

        private void LineDiscountChanged(QuotationEditLineModel line, string? value)
        {
            line.LineDiscount = ParseDecimal(value);
            Recalculate();
        }

        private void LineTaxChanged(QuotationEditLineModel line, string? value)
        {
            line.Tax = ParseDecimal(value);
            Recalculate();
        }

        /// <summary>
        /// Order-level amounts are bound to oninput, so parsing and recalculation run on every
        /// keystroke. Text that cannot be parsed becomes 0.
        /// </summary>
        private void OrderTaxChanged(ChangeEventArgs args)
        {
            _model.OrderTax = ParseDecimal(args.Value?.ToString());
            Recalculate();
        }

        private void OrderDiscountChanged(ChangeEventArgs args)
        {
            _model.Discount = ParseDecimal(args.Value?.ToString());
            Recalculate();
        }

        private void ShippingChanged(ChangeEventArgs args)
        {
            _model.ShippingCost = ParseDecimal(args.Value?.ToString());
            Recalculate();
        }

        /// <summary>
        /// A new row is added only when the current last row has a product name, a quantity above 0
        /// and a price above 0. Otherwise a warning toast is shown and nothing is added. With no
        /// rows at all the check is skipped. The new row starts with quantity 1, so
        /// EditableQuantity shows "1" rather than a blank field.
        /// </summary>
        private async Task AddRowAsync()
        {
            if (_model.Details.Count > 0)
            {
                var lastRow = _model.Details[^1];

                if (string.IsNullOrWhiteSpace(lastRow.ProductName)
                    || lastRow.Quantity <= 0
                    || lastRow.NetUnitPrice <= 0)
                {
                    await JS.InvokeVoidAsync(
                        "mirelinToast.warning",
                        "Please fill all required fields in the last row before adding a new one.",
                        "Quotation",
                        "quotation");

                    return;
                }
            }

            _model.Details.Add(new QuotationEditLineModel
            {
                Quantity = 1
            });

            Recalculate();
        }

        /// <summary>
        /// Out-of-range indexes are ignored, and the list never drops below one row. Only rows
        /// other than the last get a remove button, so the last row can only be cleared, not
        /// removed, from the page.
        /// </summary>
        private void RemoveRow(int index)
        {
            if (index < 0 || index >= _model.Details.Count) return;

            if (_model.Details.Count == 1) return;

            _model.Details.RemoveAt(index);
            Recalculate();
        }

        private void Recalculate()
        {
            QuotationCalculationHelper.Recalculate(_model);
        }

        /// <summary>
        /// Commas are removed before parsing, and the invariant culture treats "." as the decimal
        /// point. So "1,234.50" parses as 1234.50, while "12,5" becomes "125" and parses as 125.
        /// Empty or unparseable text, and values beyond decimal's range, give 0 rather than an
        /// error.
        /// </summary>
        private static decimal ParseDecimal(string? value)
        {
            var normalized = (value ?? string.Empty).Replace(",", string.Empty).Trim();

            return decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var parsed)
                ? parsed
                : 0m;
        }

        /// <summary>
        /// Parses as a decimal so that fractions are accepted, then truncates toward zero and
        /// clamps the result. For example, "3,000.7" gives 3000, "-2" and "0" give 0, and anything
        /// above int.MaxValue gives int.MaxValue. Unparseable text gives 0.
        /// </summary>
        private static int ParseInt(string? value)
        {
            var normalized = (value ?? string.Empty).Replace(",", string.Empty).Trim();

            if (!decimal.TryParse(
                normalized,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var parsed))
            {
                return 0;
            }

            return parsed <= 0
                ? 0
                : (int)Math.Min(decimal.Truncate(parsed), int.MaxValue);
        }

        /// <summary>
        /// Zero renders as an empty string, so blank and zero fields look the same and the
        /// placeholder shows. The custom format drops trailing zeros and keeps up to 16 fractional
        /// digits, so 12.50 renders as "12.5" and 3.000 as "3".
        /// </summary>
        private static string EditableNumber(decimal value)
            => value == 0m
                ? string.Empty
                : value.ToString("0.################", CultureInfo.InvariantCulture);

        private static string EditableQuantity(int value)
            => value <= 0
                ? string.Empty
                : value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Used by the breadcrumb, the list button, the Cancel button and the load-error button.
        /// None of them saves anything before leaving.
        /// </summary>
        private void BackToList()
        {
            Navigation.NavigateTo("/quotations");
        }

        private async Task SaveAsync()
        {
            // Guards against double submission while a save is awaiting. The disabled attribute on
            // the button covers only renders that have already happened.
            if (_saving) return;

            _validationMessage = string.Empty;

            // The date is re-parsed from the text rather than taken from the model.
            // QuotationDateChanged keeps the old model date when the typed text is invalid, so
            // only this check stops a save that would use a date different from the one on screen.
            if (!DateTime.TryParseExact(
                _quotationDateText?.Trim(),
                "dd/MM/yyyy",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsedDate))
            {
                _dateError = "Please enter a valid date in DD/MM/YYYY format.";
                _validationMessage = _dateError;
                return;
            }

            _dateError = string.Empty;
            _model.QuotationDate = parsedDate;

            // Recalculates before validating, so Validate sees derived values that are consistent
            // with the current inputs. A null or whitespace result from Validate means the model
            // passed.
            Recalculate();

            var validationMessage = QuotationCalculationHelper.Validate(_model);

            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                _validationMessage = validationMessage;

                await JS.InvokeVoidAsync(
                    "mirelinToast.warning",
                    validationMessage,
                    "Quotation",
                    "quotation");

                return;
            }

            // Set only after every local check has passed. The early returns above therefore never
            // need to reset it, and the finally below clears it on every path from here, including
            // after navigation.
            _saving = true;

            try
            {
                var result = await QuotationFormLocalService.SaveAsync(_model);

                if (!result.Success)
                {
                    _validationMessage = result.Message;

                    await JS.InvokeVoidAsync(
                        "mirelinToast.error",
                        result.Message,
                        "Quotation",
                        "quotation");

                    return;
                }

                // The success toast gets an extra fifth argument, 2000, that the warning and error
                // toasts do not pass. The page then navigates back to the list.
                await JS.InvokeVoidAsync(
                    "mirelinToast.success",
                    IsEditMode ? "Quotation updated successfully." : "Quotation created successfully.",
                    "Success!",
                    "quotation",
                    2000);

                Navigation.NavigateTo("/quotations");
            }
            catch
            {
                _validationMessage = "Unable to save Quotation.";

                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _validationMessage,
                    "Quotation",
                    "quotation");
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>
        /// On the first render, it registers this instance with JS as the search source for the
        /// customer select. When that fails, the reference is disposed and set to null, and the
        /// page carries on without the callback. Select initialisation is skipped while loading and
        /// runs only once for each raised flag.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                try
                {
                    _select2SearchRef = DotNetObjectReference.Create(this);
                    await JS.InvokeVoidAsync(
                        "mirelinSelect2.registerSearchSource",
                        "quotationCustomerSelect2",
                        _select2SearchRef,
                        "SearchCustomersForSelect2Async");
                }
                catch
                {
                    _select2SearchRef?.Dispose();
                    _select2SearchRef = null;
                }
            }

            if (_loading || !_select2NeedsInit)
            {
                return;
            }

            // The flag is cleared before the JS call, so a failing init is not retried on every
            // later render. It runs again only after a new load or customer search raises the
            // flag.
            _select2NeedsInit = false;

            try
            {
                await JS.InvokeVoidAsync(
                    "mirelinSelect2.init",
                    ".quotation-select2");
            }
            catch
            {
                // Ignored intentionally
            }
        }

        /// <summary>
        /// Asks JS to tear down the enhanced select boxes, ignoring any failure, for example when
        /// JS is no longer reachable. The object reference is then released, so script can no
        /// longer call back into this component.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await JS.InvokeVoidAsync(
                    "mirelinSelect2.destroy",
                    ".quotation-select2");
            }
            catch
            {
                // Ignored intentionally
            }

            _select2SearchRef?.Dispose();
            _select2SearchRef = null;
        }

        /// <summary>
        /// Builds the markup by hand. Sequence numbers are fixed constants tied to each source
        /// position, because the renderer compares them between renders. Reusing or reordering them
        /// would mix up elements when the tree is compared. There are three branches: a spinner
        /// while loading, an error with a back button, or the full form.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, PageTitleText)));
            builder.CloseComponent();

            if (_loading)
            {
                builder.AddMarkupContent(3, "<div class=\"d-flex justify-content-center align-items-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
            }
            else if (!string.IsNullOrWhiteSpace(_loadError))
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "alert alert-danger");
                builder.AddContent(6, _loadError);
                builder.CloseElement();

                builder.OpenElement(7, "button");
                builder.AddAttribute(8, "type", "button");
                builder.AddAttribute(9, "class", "btn btn-secondary");
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                builder.AddContent(11, "Back to Quotations");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "card-body px-4 py-3");
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");

                builder.OpenElement(18, "div");
                builder.OpenElement(19, "h4");
                builder.AddAttribute(20, "class", "fw-semibold mb-2");
                builder.AddContent(21, HeadingText);
                builder.CloseElement();
                builder.OpenElement(22, "nav");
                builder.AddAttribute(23, "aria-label", "breadcrumb");
                builder.OpenElement(24, "ol");
                builder.AddAttribute(25, "class", "breadcrumb mb-0");
                builder.OpenElement(26, "li");
                builder.AddAttribute(27, "class", "breadcrumb-item");
                builder.OpenElement(28, "button");
                builder.AddAttribute(29, "type", "button");
                builder.AddAttribute(30, "class", "btn btn-link text-muted text-decoration-none p-0");
                builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                builder.AddContent(32, "Quotations");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(33, "li");
                builder.AddAttribute(34, "class", "breadcrumb-item active");
                builder.AddContent(35, HeadingText);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(36, "button");
                builder.AddAttribute(37, "type", "button");
                builder.AddAttribute(38, "class", "btn btn-danger btn-rounded d-flex align-items-center");
                builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                builder.AddMarkupContent(40, "<span class=\"me-2\"><i class=\"ti ti-list-details\"></i></span>Quotation List");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "card mt-4 border border-secondary rounded");
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "card-body");

                if (!string.IsNullOrWhiteSpace(_validationMessage))
                {
                    builder.OpenElement(45, "div");
                    builder.AddAttribute(46, "class", "alert alert-warning");
                    builder.AddContent(47, _validationMessage);
                    builder.CloseElement();
                }

                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "row mb-3");

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(52, "<label class=\"form-label\">Quotation Date <span class=\"text-danger\">*</span></label>");
                builder.OpenElement(53, "input");
                builder.AddAttribute(54, "type", "text");
                builder.AddAttribute(55, "class", "form-control");
                builder.AddAttribute(56, "value", _quotationDateText);
                builder.AddAttribute(57, "placeholder", "DD/MM/YYYY");
                builder.AddAttribute(58, "inputmode", "numeric");
                builder.AddAttribute(59, "maxlength", "10");
                builder.AddAttribute(60, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, QuotationDateChanged));
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(_dateError))
                {
                    builder.OpenElement(61, "span");
                    builder.AddAttribute(62, "class", "text-danger small");
                    builder.AddContent(63, _dateError);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(66, "<label class=\"form-label\">Customer <span class=\"text-danger\">*</span></label>");
                // A hidden input whose id is given to the customer select through
                // data-search-input-id. Input events on it run CustomerSearchChangedAsync, and its
                // value is written back from _customerSearch on each render.
                builder.OpenElement(67, "input");
                builder.AddAttribute(68, "id", "quotationCustomerSearchBridge");
                builder.AddAttribute(69, "type", "text");
                builder.AddAttribute(70, "class", "d-none");
                builder.AddAttribute(71, "value", _customerSearch);
                builder.AddAttribute(72, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, CustomerSearchChangedAsync));
                builder.CloseElement();
                AddOptionSelect(
                    builder,
                    73,
                    "quotationCustomerSelect2",
                    "Search for a Customer",
                    "quotationCustomerSearchBridge",
                    _model.CustomerId,
                    value => _model.CustomerId = value,
                    "SEARCH FOR A CUSTOMER",
                    _customers);
                builder.CloseElement();

                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(76, "<label class=\"form-label\">Store <span class=\"text-danger\">*</span></label>");
                AddOptionSelect(
                    builder,
                    77,
                    "quotationStoreSelect2",
                    "Search for a Store",
                    null,
                    _model.StoreId,
                    value => _model.StoreId = value,
                    "-- SEARCH FOR A STORE --",
                    _stores);
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(78, "div");
                builder.AddAttribute(79, "class", "table-responsive table-responsive-sm mb-4");
                builder.OpenElement(80, "table");
                builder.AddAttribute(81, "class", "table table-bordered m-t-30 contact-list text-nowrap align-middle quotation-items-table");
                builder.AddMarkupContent(82, "<thead class=\"table-light\"><tr><th>Product</th><th>Serial</th><th>Net Unit Price</th><th style=\"width:13%;\">QTY</th><th>Line Discount</th><th>Vat %</th><th>Subtotal</th><th>Action</th></tr></thead>");
                builder.OpenElement(83, "tbody");

                // A for loop is used because each row needs its index for RemoveRow and must know
                // whether it is the last row.
                for (var index = 0; index < _model.Details.Count; index++)
                {
                    var line = _model.Details[index];
                    // The lambda below captures this copy, because every iteration shares the loop
                    // variable. Without the copy, every remove button would see the loop's final
                    // value, which is out of range, so RemoveRow would do nothing.
                    var currentIndex = index;
                    var isLastRow = index == _model.Details.Count - 1;

                    builder.OpenElement(84, "tr");
                    // Each row is keyed by its line object. When a middle row is removed, the
                    // remaining rows keep their own DOM inputs instead of shifting values into
                    // their neighbours.
                    builder.SetKey(line);

                    AddLineInputCell(builder, 85, "Product Name", line.ProductName, null, false,
                        e => ProductNameChanged(line, e.Value?.ToString()));
                    AddLineInputCell(builder, 86, "Serial", line.SerialNo, null, false,
                        e => SerialChanged(line, e.Value?.ToString()));
                    // Net price is the only line field rendered with the data-money attribute. The
                    // other numeric fields get only a decimal or numeric inputmode.
                    AddLineInputCell(builder, 87, "Net Price", EditableNumber(line.NetUnitPrice), "decimal", true,
                        e => LinePriceChanged(line, e.Value?.ToString()));
                    AddLineInputCell(builder, 88, "Qty", EditableQuantity(line.Quantity), "numeric", false,
                        e => LineQuantityChanged(line, e.Value?.ToString()));
                    AddLineInputCell(builder, 89, "Line Discount", EditableNumber(line.LineDiscount), "decimal", false,
                        e => LineDiscountChanged(line, e.Value?.ToString()));
                    AddLineInputCell(builder, 90, "Vat %", EditableNumber(line.Tax), "decimal", false,
                        e => LineTaxChanged(line, e.Value?.ToString()));

                    builder.OpenElement(91, "td");
                    builder.OpenElement(92, "input");
                    builder.AddAttribute(93, "type", "text");
                    builder.AddAttribute(94, "class", "form-control");
                    // Shown read-only. It uses "N2" with the current culture, unlike the editable
                    // fields, which use the invariant format from EditableNumber.
                    builder.AddAttribute(95, "value", line.Subtotal.ToString("N2"));
                    builder.AddAttribute(96, "readonly");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(97, "td");
                    builder.AddAttribute(98, "class", "action-cell text-center");
                    if (isLastRow)
                    {
                        builder.OpenElement(99, "button");
                        builder.AddAttribute(100, "type", "button");
                        builder.AddAttribute(101, "class", "btn btn-sm btn-link text-success p-1");
                        builder.AddAttribute(102, "title", "Add Row");
                        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRowAsync));
                        builder.AddMarkupContent(104, "<i class=\"ti ti-circle-plus fs-6\"></i>");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(105, "button");
                        builder.AddAttribute(106, "type", "button");
                        builder.AddAttribute(107, "class", "btn btn-sm btn-link text-danger p-1");
                        builder.AddAttribute(108, "title", "Remove Row");
                        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(currentIndex)));
                        builder.AddMarkupContent(110, "<i class=\"ti ti-trash fs-6\"></i>");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(111, "div");
                builder.AddAttribute(112, "class", "row");

                builder.OpenElement(113, "div");
                builder.AddAttribute(114, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(115, "<label class=\"form-label\">Order Vat (%)</label>");
                builder.OpenElement(116, "input");
                builder.AddAttribute(117, "type", "text");
                builder.AddAttribute(118, "inputmode", "decimal");
                builder.AddAttribute(119, "class", "form-control");
                builder.AddAttribute(120, "value", EditableNumber(_model.OrderTax));
                builder.AddAttribute(121, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OrderTaxChanged));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(124, "<label class=\"form-label\">Order Discount</label>");
                builder.OpenElement(125, "input");
                builder.AddAttribute(126, "data-money", "true");
                builder.AddAttribute(127, "type", "text");
                builder.AddAttribute(128, "inputmode", "decimal");
                builder.AddAttribute(129, "class", "form-control");
                builder.AddAttribute(130, "value", EditableNumber(_model.Discount));
                builder.AddAttribute(131, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OrderDiscountChanged));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(132, "div");
                builder.AddAttribute(133, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(134, "<label class=\"form-label\">Shipping Cost</label>");
                builder.OpenElement(135, "input");
                builder.AddAttribute(136, "data-money", "true");
                builder.AddAttribute(137, "type", "text");
                builder.AddAttribute(138, "inputmode", "decimal");
                builder.AddAttribute(139, "class", "form-control");
                builder.AddAttribute(140, "value", EditableNumber(_model.ShippingCost));
                builder.AddAttribute(141, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ShippingChanged));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(142, "div");
                builder.AddAttribute(143, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(144, "<label class=\"form-label\">Total Cost <span class=\"text-danger\">*</span></label>");
                builder.OpenElement(145, "input");
                builder.AddAttribute(146, "type", "text");
                builder.AddAttribute(147, "class", "form-control");
                builder.AddAttribute(148, "value", _model.TotalCost.ToString("N2"));
                builder.AddAttribute(149, "readonly");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(152, "<label class=\"form-label\">Quotation Status <span class=\"text-danger\">*</span></label>");
                builder.OpenElement(153, "select");
                builder.AddAttribute(154, "class", "form-select");
                // Together with SetUpdatesAttributeName, this binder gives the same two-way
                // binding as @bind. The chosen option string goes straight into QuotationStatus.
                // The options come only from the loaded _statuses list.
                builder.AddAttribute(155, "value", BindConverter.FormatValue(_model.QuotationStatus));
                builder.AddAttribute(156, "onchange", EventCallback.Factory.CreateBinder(
                    this,
                    (string? value) => _model.QuotationStatus = value,
                    _model.QuotationStatus));
                builder.SetUpdatesAttributeName("value");
                foreach (var status in _statuses)
                {
                    builder.OpenElement(157, "option");
                    builder.AddAttribute(158, "value", status);
                    builder.AddContent(159, status);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(160, "div");
                builder.AddAttribute(161, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(162, "<label class=\"form-label\">Bank Account <span class=\"text-danger\">*</span></label>");
                AddOptionSelect(
                    builder,
                    163,
                    "quotationBankSelect2",
                    "Search for a Bank Account",
                    null,
                    _model.BankAccountId,
                    value => _model.BankAccountId = value,
                    "-- SEARCH FOR A BANK ACCOUNT --",
                    _bankAccounts);
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "row mb-3");
                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "col-md-12");
                builder.AddMarkupContent(168, "<label class=\"form-label\">Note</label>");
                builder.OpenElement(169, "textarea");
                builder.AddAttribute(170, "rows", "4");
                builder.AddAttribute(171, "maxlength", "500");
                builder.AddAttribute(172, "class", "form-control");
                builder.AddAttribute(173, "value", BindConverter.FormatValue(_model.Note));
                builder.AddAttribute(174, "onchange", EventCallback.Factory.CreateBinder(
                    this,
                    (string? value) => _model.Note = value,
                    _model.Note));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(175, "div");
                builder.AddAttribute(176, "class", "d-flex justify-content-end gap-3 mt-4");
                builder.OpenElement(177, "button");
                builder.AddAttribute(178, "type", "button");
                builder.AddAttribute(179, "class", "btn btn-primary");
                // Rendered as a boolean attribute, so the button is disabled only while _saving is
                // true and shows the spinner text at the same time.
                builder.AddAttribute(180, "disabled", _saving);
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                if (_saving)
                {
                    builder.AddMarkupContent(182, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></span>");
                    builder.AddMarkupContent(183, "<span>Saving...</span>");
                }
                else
                {
                    builder.AddMarkupContent(184, "<span>Submit</span>");
                }
                builder.CloseElement();
                builder.OpenElement(185, "button");
                builder.AddAttribute(186, "type", "button");
                builder.AddAttribute(187, "class", "btn btn-light-danger text-danger");
                builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                builder.AddContent(189, "Cancel");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // The styles are emitted in all three render states. Select2Styles comes last, so it
            // takes precedence over the matching rules in QuotationStyles.
            builder.AddMarkupContent(190, QuotationStyles);
            builder.AddMarkupContent(191, Select2Styles);
        }

        /// <summary>
        /// Renders one select box for an integer id, used for customer, store and bank account. The
        /// region gives it its own sequence space, so the same inner numbers can be reused by every
        /// call without clashing. The first option has value "0", so an unselected id of 0 shows
        /// the empty text. The binder converts the chosen value back to an int through setValue.
        /// </summary>
        private void AddOptionSelect(
            RenderTreeBuilder builder,
            int sequence,
            string id,
            string placeholder,
            string? searchInputId,
            int value,
            Action<int> setValue,
            string emptyText,
            IEnumerable<QuotationFormOption> options)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "id", id);
            builder.AddAttribute(2, "class", "form-select mirelin-select2 quotation-select2");
            builder.AddAttribute(3, "data-placeholder", placeholder);
            // Only the customer select passes a bridge input id. For the other selects the
            // attribute is left out entirely rather than rendered empty.
            if (searchInputId is not null)
            {
                builder.AddAttribute(4, "data-search-input-id", searchInputId);
            }
            builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
            builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value));
            builder.SetUpdatesAttributeName("value");

            builder.OpenElement(7, "option");
            builder.AddAttribute(8, "value", "0");
            builder.AddContent(9, emptyText);
            builder.CloseElement();

            foreach (var option in options)
            {
                builder.OpenElement(10, "option");
                builder.AddAttribute(11, "value", option.Id);
                // Options are keyed by id, so replacing the customer list after a search reuses
                // the option elements for ids that appear in both lists.
                builder.SetKey(option.Id);
                builder.AddContent(12, option.Text);
                builder.AddContent(13, !option.IsAvailable ? " (Unavailable)" : string.Empty);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders one table cell holding a text input for a line field, inside its own sequence
        /// region so that the six calls for each row do not clash. The value comes pre-formatted
        /// from the caller, and every keystroke goes to onInput through an oninput callback bound
        /// to this component.
        /// </summary>
        private void AddLineInputCell(
            RenderTreeBuilder builder,
            int sequence,
            string placeholder,
            string? value,
            string? inputMode,
            bool isMoney,
            Action<ChangeEventArgs> onInput)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.OpenElement(1, "input");
            if (isMoney)
            {
                builder.AddAttribute(2, "data-money", "true");
            }
            builder.AddAttribute(3, "type", "text");
            if (inputMode is not null)
            {
                builder.AddAttribute(4, "inputmode", inputMode);
            }
            builder.AddAttribute(5, "class", "form-control");
            builder.AddAttribute(6, "placeholder", placeholder);
            builder.AddAttribute(7, "value", value);
            builder.AddAttribute(8, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, onInput));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
