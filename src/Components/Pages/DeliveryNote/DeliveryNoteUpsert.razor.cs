/*
 * Renders and drives one form that either creates or edits a delivery note, choosing the mode from
 * whether the route supplied a LocalId. OnParametersSetAsync checks permissions and loads the edit
 * model, customer options and status list from DeliveryNoteFormLocalService. The hand-built render
 * tree binds every input back into the shared _model. Numeric edits are parsed leniently and then
 * passed to Recalculate, so the displayed subtotals and total follow each keystroke. The
 * _select2NeedsInit flag links loading and customer searches to OnAfterRenderAsync, which
 * re-initialises the JavaScript select widgets after a render. SaveAsync recalculates, validates,
 * saves and then navigates back to the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.DeliveryNote;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.DeliveryNote;

namespace Mirelin.Maui.Components.Pages.DeliveryNote
{
    /// <summary>
    /// Both routes map to this component. Only the edit route fills LocalId, and LocalId is what
    /// IsEditMode tests.
    /// </summary>
    [Route("/delivery-note/new")]
    [Route("/delivery-note/edit/{LocalId}")]
    public class DeliveryNoteUpsert : ComponentBase, IAsyncDisposable
    {
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private NavigationManager Navigation { get; set; } = default!;
        [Inject] private AuthSession AuthSession { get; set; } = default!;
        [Inject] private DeliveryNoteFormLocalService DeliveryNoteFormLocalService { get; set; } = default!;

        /// <summary>
        /// Holds the route value for the note being edited and is null on the create route. Any
        /// non-blank value puts the page in edit mode and is passed unchanged to LoadEditAsync.
        /// </summary>
        [Parameter] public string LocalId  {get;set;}

        /// <summary>
        /// A whitespace-only LocalId counts as absent, so the page behaves as the create form.
        /// </summary>
        private bool IsEditMode => !string.IsNullOrWhiteSpace(LocalId);
        private string HeadingText => IsEditMode ? "Edit" : "Create";
        private string PageTitleText => IsEditMode ? "Edit Delivery Note" : "Create Delivery Note";
        /// <summary>
        /// The Admin role grants both create and edit. Every other user needs the specific
        /// permission for the current mode, checked separately here and in CanEdit.
        /// </summary>
        private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateDeliveryNote");
        private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditDeliveryNote");

        /// <summary>
        /// Starts true so the first render shows the spinner before loading finishes. The finally
        /// block of OnParametersSetAsync resets it on every path.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Blocks re-entry into SaveAsync. It also disables the Submit and Cancel buttons while a
        /// save is in flight.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Raised after loading and after each customer search, so the next OnAfterRenderAsync
        /// re-initialises the select widgets over the freshly rendered options. It is cleared as
        /// soon as that initialisation is attempted.
        /// </summary>
        private bool _select2NeedsInit;
        /// <summary>
        /// Mirrors the hidden search bridge input; its text is what the customer search is run
        /// with.
        /// </summary>
        private string _customerSearch = string.Empty;

        /// <summary>
        /// A non-blank value replaces the whole form with an error alert and a back button.
        /// </summary>
        private string _loadError = string.Empty;
        /// <summary>
        /// Shown as an alert above the fields. It is filled either by client-side validation or by
        /// a failed save.
        /// </summary>
        private string _validationMessage = string.Empty;

        /// <summary>
        /// The working copy that all inputs write into. It is replaced wholesale by the loaded
        /// model and then handed to the calculation helper and to SaveAsync.
        /// </summary>
        private DeliveryNoteEditModel _model = new();
        private List<DeliveryNoteFormOption> _customers = new();
        private IReadOnlyList<string> _statuses = Array.Empty<string>();

        /// <summary>
        /// Runs on every parameter set, so moving between the create and edit routes, or between
        /// two edit ids, reloads the form. Messages are cleared first so an earlier error or
        /// validation text does not survive the reload.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            _loading = true;
            _loadError = string.Empty;
            _validationMessage = string.Empty;

            try
            {
                DeliveryNoteFormLoadResult result;

                if (IsEditMode)
                {
                    // Permission is checked before any data is fetched. The early return still
                    // passes through finally, so the spinner gives way to the error alert.
                    if (!CanEdit)
                    {
                        _loadError = "You do not have permission to edit Delivery Notes.";
                        return;
                    }

                    result = await DeliveryNoteFormLocalService.LoadEditAsync(LocalId);
                }
                else
                {
                    if (!CanCreate)
                    {
                        _loadError = "You do not have permission to create Delivery Notes.";
                        return;
                    }

                    result = await DeliveryNoteFormLocalService.LoadCreateAsync();
                }

                // A result marked successful but carrying no model is treated as a failure. A
                // blank service message falls back to the generic text.
                if (!result.Success || result.Model is null)
                {
                    _loadError = string.IsNullOrWhiteSpace(result.Message) ? "Unable to load Delivery Note." : result.Message;
                    return;
                }

                _model = result.Model;
                _customers = result.Customers;
                _statuses = result.Statuses;
                // The model and option lists are swapped in first. Totals are then recomputed so
                // the first full render shows subtotals and a total that agree with the loaded
                // lines and charges.
                Recalculate();

            }
            catch
            {
                // Any exception from the service ends here as a generic load error. _model keeps
                // whatever it held before.
                _loadError = "Unable to load Delivery Note form.";
            }
            finally
            {
                // Runs on every exit path, including the permission returns, so the page never
                // stays on the spinner. The select flag is raised here because the select elements
                // exist only once _loading is false.
                _loading = false;
                _select2NeedsInit = true;
            }
        }

        /// <summary>
        /// Bound to the hidden input that the customer select names through its
        /// data-search-input-id attribute. Each input event refetches up to 50 customers for the
        /// text. The chosen customer id is passed only when it is positive, because 0 is the
        /// placeholder option; otherwise null is passed. The new options render next, and the
        /// widget is re-initialised after that render.
        /// </summary>
        private async Task CustomerSearchChangedAsync(ChangeEventArgs args)
        {
            // A null event value becomes an empty string, so clearing the box searches with empty
            // text.
            _customerSearch = args.Value?.ToString() ?? string.Empty;
            _customers = await DeliveryNoteFormLocalService.SearchCustomersAsync(_customerSearch, _model.CustomerId > 0 ? _model.CustomerId : null, 50);
            _select2NeedsInit = true;
        }

        /// <summary>
        /// Does nothing while loading, since the selects are not yet in the tree, and does nothing
        /// on renders where no initialisation was requested. firstRender is not consulted; the flag
        /// alone decides.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_loading || !_select2NeedsInit)
            {
                return;
            }

            // Cleared before the call, so a JavaScript failure is not retried on every later
            // render.
            _select2NeedsInit = false;

            try
            {
                // Targets every element with the delivery-note-select2 class, which covers both
                // the customer and the status select. Exceptions from the interop call are
                // swallowed, so rendering carries on without the widgets.
                await JS.InvokeVoidAsync("mirelinSelect2.init", ".delivery-note-select2");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tears down the widgets through the same class selector when the component is disposed.
        /// Errors are ignored, so disposal completes even if the JavaScript call fails.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await JS.InvokeVoidAsync("mirelinSelect2.destroy", ".delivery-note-select2");
            }
            catch
            {
            }
        }

        /// <summary>
        /// In these text handlers a null item name becomes an empty string, while a null serial
        /// stays null. Neither field affects money, so neither handler recalculates.
        /// </summary>
        private static void ItemNameChanged(DeliveryNoteEditLineModel line, string? value) => line.ItemName = value ?? string.Empty;
        private static void SerialChanged(DeliveryNoteEditLineModel line, string? value) => line.SerialNo = value;
        /// <summary>
        /// Each numeric line handler parses leniently and recalculates at once, so the Subtotal
        /// cell and Total Amount update on every input event. Unparseable text stores 0.
        /// </summary>
        private void UnitPriceChanged(DeliveryNoteEditLineModel line, string? value)
        {
            line.UnitPrice = ParseDecimal(value);
            Recalculate();
        }

        private void QuantityChanged(DeliveryNoteEditLineModel line, string? value)
        {
            // Uses ParseInt, so "2.7" stores 2 and "-1" stores 0.
            line.Quantity = ParseInt(value);
            Recalculate();
        }

        private void DiscountChanged(DeliveryNoteEditLineModel line, string? value)
        {
            line.Discount = ParseDecimal(value);
            Recalculate();
        }

        private void TaxChanged(DeliveryNoteEditLineModel line, string? value)
        {
            line.Tax = ParseDecimal(value);
            Recalculate();
        }

        /// <summary>
        /// These header charges are read straight from the event args rather than through a line.
        /// They then go into the same recalculation as the line fields.
        /// </summary>
        private void DeliveryChargeChanged(ChangeEventArgs args)
        {
            _model.DeliveryCharge = ParseDecimal(args.Value?.ToString());
            Recalculate();
        }

        private void AdditionalChargesChanged(ChangeEventArgs args)
        {
            _model.AdditionalCharges = ParseDecimal(args.Value?.ToString());
            Recalculate();
        }

        private void HandlingCostChanged(ChangeEventArgs args)
        {
            _model.HandlingCost = ParseDecimal(args.Value?.ToString());
            Recalculate();
        }

        /// <summary>
        /// Refuses to add a row while the last one is incomplete. The last row needs a non-blank
        /// item name, a quantity above 0 and a unit price above 0; discount, tax and serial are not
        /// checked. When there are no rows at all, the check is skipped.
        /// </summary>
        private async Task AddRowAsync()
        {
            if (_model.Details.Count > 0)
            {
                DeliveryNoteEditLineModel lastLine = _model.Details[^1];

                if (string.IsNullOrWhiteSpace(lastLine.ItemName) || lastLine.Quantity <= 0 || lastLine.UnitPrice <= 0)
                {
                    // The problem is reported by toast only, so _validationMessage and its alert
                    // are left unchanged.
                    await JS.InvokeVoidAsync("mirelinToast.warning", "Please fill all required fields in the last row before adding a new one.", "Delivery Note", "delivery-note");
                    return;
                }
            }

            // New rows start at quantity 1, so only the item name and unit price must be filled
            // before another row can be added.
            _model.Details.Add(new DeliveryNoteEditLineModel { Quantity = 1 });
            Recalculate();
        }

        /// <summary>
        /// The index is the row position captured when the table was rendered.
        /// </summary>
        private void RemoveRow(int index)
        {
            // An index that no longer matches a row is ignored rather than throwing.
            if (index < 0 || index >= _model.Details.Count)
            {
                return;
            }

            // The table always keeps at least one row, so removing the only remaining row does
            // nothing.
            if (_model.Details.Count == 1)
            {
                return;
            }

            _model.Details.RemoveAt(index);
            Recalculate();
        }

        /// <summary>
        /// All money derivation is delegated to DeliveryNoteCalculationHelper. The render reads
        /// line.Subtotal and _model.TotalAmount afterwards. This is called by every numeric
        /// handler, by row changes, by loading and by saving.
        /// </summary>
        private void Recalculate() => DeliveryNoteCalculationHelper.Recalculate(_model);

        /// <summary>
        /// The order of steps matters. The re-entry guard stops double submits. Totals are
        /// recalculated so validation sees current figures. _saving is raised only after validation
        /// passes, so a rejected form never disables the buttons.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_saving)
            {
                return;
            }

            _validationMessage = string.Empty;
            Recalculate();

            // A blank or whitespace result means the model is valid. Any other text is shown in
            // the alert and as a toast, and nothing is sent.
            string validationMessage = DeliveryNoteCalculationHelper.Validate(_model);

            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                _validationMessage = validationMessage;
                await JS.InvokeVoidAsync("mirelinToast.warning", validationMessage, "Delivery Note", "delivery-note");
                return;
            }

            _saving = true;

            try
            {
                DeliveryNoteSaveResult result = await DeliveryNoteFormLocalService.SaveAsync(_model);
                // On a failed save the user stays on the form, with the service message in the
                // alert and in an error toast.
                if (!result.Success)
                {
                    _validationMessage = result.Message;
                    await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Delivery Note", "delivery-note");
                    return;
                }

                // The success flash is raised before navigating. Unlike the other toasts, its
                // title argument is empty.
                await JS.InvokeVoidAsync(
                    "mirelinToast.flash",
                    "success",
                    IsEditMode ? "Delivery Note updated successfully!" : "Delivery Note created successfully!",
                    "",
                    "delivery-note");
                // Navigation happens only after a successful save and its toast.
                Navigation.NavigateTo("/delivery-notes");
            }
            catch
            {
                // Exceptions from the service or from the toast calls end here with a generic
                // message. The form and its data are left as they were.
                _validationMessage = "Unable to save Delivery Note.";
                await JS.InvokeVoidAsync("mirelinToast.error", _validationMessage, "Delivery Note", "delivery-note");
            }
            finally
            {
                // Reset on every path, so the buttons enable again whenever the page is still
                // displayed.
                _saving = false;
            }
        }

        /// <summary>
        /// Removes every comma and then parses with the invariant culture, so commas act only as
        /// thousands separators: "1,250.50" gives 1250.50. NumberStyles.Number still accepts a
        /// sign, so "-5" gives -5. Null, blank or unparseable text gives 0.
        /// </summary>
        private static decimal ParseDecimal(string? value)
        {
            return decimal.TryParse(
                (value ?? string.Empty).Replace(",", string.Empty).Trim(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out decimal result)
                ? result
                : 0;
        }

        /// <summary>
        /// Parses as a decimal first so grouped or fractional text is accepted, then truncates
        /// toward zero and clamps the result. For example, "1,234.9" gives 1234, "0.5" gives 0 and
        /// "-3" gives 0. Anything above int.MaxValue gives int.MaxValue, and unparseable text gives
        /// 0.
        /// </summary>
        private static int ParseInt(string? value)
        {
            return decimal.TryParse(
                (value ?? string.Empty).Replace(",", string.Empty).Trim(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out decimal result)
                ? (result > 0 ? (int)Math.Min(decimal.Truncate(result), int.MaxValue) : 0)
                : 0;
        }

        /// <summary>
        /// Zero renders as an empty box so the placeholder shows instead of "0". Other values use
        /// the invariant culture and drop trailing zeros: 12.50 shows as "12.5" and 100 as "100".
        /// Up to sixteen decimal places are kept.
        /// </summary>
        private static string EditableNumber(decimal value)
        {
            return value == 0 ? string.Empty : value.ToString("0.################", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Zero or negative quantities render as an empty box, matching how ParseInt stores blank
        /// or negative input as 0.
        /// </summary>
        private static string EditableQuantity(int value)
        {
            return value <= 0 ? string.Empty : value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shared by the breadcrumb, list, error-view and Cancel buttons. It leaves without saving.
        /// </summary>
        private void BackToList()
        {
            Navigation.NavigateTo("/delivery-notes");
        }

        /// <summary>
        /// The tree is built by hand with fixed sequence numbers. Each branch uses its own numbers,
        /// and loop bodies reuse theirs for every row, which the renderer relies on when diffing.
        /// There are three states: a spinner while loading, an error view when loading failed, and
        /// the full form otherwise. The page title and both style blocks are emitted in every
        /// state.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, PageTitleText)));
            builder.CloseComponent();

            if (_loading)
            {
                builder.AddMarkupContent(3, "<div class=\"d-flex justify-content-center align-items-center py-5\"><div class=\"spinner-border text-primary\"></div></div>");
            }
            else if (!string.IsNullOrWhiteSpace(_loadError))
            {
                // The error view offers only a way back. No fields or selects are rendered, so the
                // widget initialisation finds nothing to attach to.
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "alert alert-danger");
                builder.AddContent(6, _loadError);
                builder.CloseElement();

                builder.OpenElement(7, "button");
                builder.AddAttribute(8, "type", "button");
                builder.AddAttribute(9, "class", "btn btn-secondary");
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                builder.AddContent(11, "Back to Delivery Notes");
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
                builder.AddContent(32, "Delivery Notes");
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
                builder.AddMarkupContent(40, "<i class=\"ti ti-list-details me-2\"></i> Delivery List");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "card mt-4 border border-secondary rounded");
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "card-body");

                // Validation and save errors appear above the fields without hiding the form, so
                // the entered data stays editable.
                if (!string.IsNullOrWhiteSpace(_validationMessage))
                {
                    builder.OpenElement(45, "div");
                    builder.AddAttribute(46, "class", "alert alert-danger");
                    builder.AddContent(47, _validationMessage);
                    builder.CloseElement();
                }

                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "row mb-3");

                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(52, "<label class=\"form-label\">Customer <span class=\"text-danger\">*</span></label>");

                // A hidden text input that acts as a bridge. Its id matches the select's
                // data-search-input-id, and its input events drive CustomerSearchChangedAsync.
                builder.OpenElement(53, "input");
                builder.AddAttribute(54, "id", "deliveryNoteCustomerSearchBridge");
                builder.AddAttribute(55, "type", "text");
                builder.AddAttribute(56, "class", "d-none");
                builder.AddAttribute(57, "value", _customerSearch);
                builder.AddAttribute(58, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, CustomerSearchChangedAsync));
                builder.CloseElement();

                builder.OpenElement(59, "select");
                builder.AddAttribute(60, "id", "deliveryNoteCustomerSelect2");
                builder.AddAttribute(61, "class", "form-select mirelin-select2 delivery-note-select2");
                builder.AddAttribute(62, "data-placeholder", "Search for a Customer");
                builder.AddAttribute(63, "data-search-input-id", "deliveryNoteCustomerSearchBridge");
                // The selected value is formatted from CustomerId. The change binder parses the
                // chosen option value back into an int, and SetUpdatesAttributeName tells the
                // renderer that this binding owns the value attribute.
                builder.AddAttribute(64, "value", BindConverter.FormatValue(_model.CustomerId));
                builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => _model.CustomerId = value, _model.CustomerId));
                builder.SetUpdatesAttributeName("value");

                // Option value 0 is the placeholder. CustomerSearchChangedAsync treats 0 as no
                // customer selected.
                builder.OpenElement(66, "option");
                builder.AddAttribute(67, "value", "0");
                builder.AddContent(68, "SEARCH FOR A CUSTOMER");
                builder.CloseElement();

                // Only the customers from the last load or search are listed, so the options
                // change as the search text changes.
                foreach (DeliveryNoteFormOption customer in _customers)
                {
                    builder.OpenElement(69, "option");
                    builder.AddAttribute(70, "value", customer.Id);
                    builder.AddContent(71, customer.Text);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(72, "div");
                builder.AddAttribute(73, "class", "col-md-8 mb-3");
                builder.AddMarkupContent(74, "<label class=\"form-label\">Delivery Location <span class=\"text-danger\">*</span></label>");
                builder.OpenElement(75, "input");
                builder.AddAttribute(76, "type", "text");
                builder.AddAttribute(77, "class", "form-control");
                // The text fields use onchange binders and update the model when the field loses
                // focus. The numeric fields instead update on every input event.
                builder.AddAttribute(78, "value", BindConverter.FormatValue(_model.DeliveryLocation));
                builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _model.DeliveryLocation = value, _model.DeliveryLocation));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(80, "div");
                builder.AddAttribute(81, "class", "table-responsive table-responsive-sm mb-4");
                builder.OpenElement(82, "table");
                builder.AddAttribute(83, "class", "table table-bordered text-nowrap align-middle delivery-note-items-table");
                builder.AddMarkupContent(84, "<thead class=\"table-light\"><tr><th>Item</th><th>Serial</th><th>Unit Price</th><th>QTY</th><th>Discount</th><th>Vat %</th><th>Subtotal</th><th class=\"text-center\">Action</th></tr></thead>");
                builder.OpenElement(85, "tbody");

                for (int index = 0; index < _model.Details.Count; index++)
                {
                    // A for loop shares one index variable across iterations, so the Remove lambda
                    // captures this per-iteration copy. Capturing index directly would make every
                    // Remove button act on the final value.
                    int rowIndex = index;
                    DeliveryNoteEditLineModel line = _model.Details[rowIndex];

                    builder.OpenElement(86, "tr");
                    // Rows are keyed by the line's LocalId, so removing a middle row drops that
                    // row's elements instead of shifting typed values into the neighbouring rows.
                    builder.SetKey(line.LocalId);

                    builder.OpenElement(87, "td");
                    builder.OpenElement(88, "input");
                    builder.AddAttribute(89, "type", "text");
                    builder.AddAttribute(90, "class", "form-control");
                    builder.AddAttribute(91, "placeholder", "Item Name");
                    builder.AddAttribute(92, "value", line.ItemName);
                    // Each handler captures this row's model object directly, so edits reach the
                    // right line even after rows above it are removed.
                    builder.AddAttribute(93, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ItemNameChanged(line, args.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(94, "td");
                    builder.OpenElement(95, "input");
                    builder.AddAttribute(96, "type", "text");
                    builder.AddAttribute(97, "class", "form-control");
                    builder.AddAttribute(98, "placeholder", "Serial");
                    builder.AddAttribute(99, "value", line.SerialNo);
                    builder.AddAttribute(100, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SerialChanged(line, args.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(101, "td");
                    builder.OpenElement(102, "input");
                    builder.AddAttribute(103, "data-money", "true");
                    builder.AddAttribute(104, "type", "text");
                    builder.AddAttribute(105, "inputmode", "decimal");
                    builder.AddAttribute(106, "class", "form-control");
                    builder.AddAttribute(107, "placeholder", "Unit Price");
                    // The numeric inputs are plain text fields. EditableNumber reformats their
                    // value on each render, and their oninput handler parses the text and
                    // recalculates.
                    builder.AddAttribute(108, "value", EditableNumber(line.UnitPrice));
                    builder.AddAttribute(109, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => UnitPriceChanged(line, args.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(110, "td");
                    builder.OpenElement(111, "input");
                    builder.AddAttribute(112, "type", "text");
                    builder.AddAttribute(113, "inputmode", "numeric");
                    builder.AddAttribute(114, "class", "form-control");
                    builder.AddAttribute(115, "placeholder", "Qty");
                    builder.AddAttribute(116, "value", EditableQuantity(line.Quantity));
                    builder.AddAttribute(117, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => QuantityChanged(line, args.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(118, "td");
                    builder.OpenElement(119, "input");
                    builder.AddAttribute(120, "type", "text");
                    builder.AddAttribute(121, "inputmode", "decimal");
                    builder.AddAttribute(122, "class", "form-control");
                    builder.AddAttribute(123, "placeholder", "Discount");
                    builder.AddAttribute(124, "value", EditableNumber(line.Discount));
                    builder.AddAttribute(125, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => DiscountChanged(line, args.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(126, "td");
                    builder.OpenElement(127, "input");
                    builder.AddAttribute(128, "type", "text");
                    builder.AddAttribute(129, "inputmode", "decimal");
                    builder.AddAttribute(130, "class", "form-control");
                    builder.AddAttribute(131, "placeholder", "Vat %");
                    builder.AddAttribute(132, "value", EditableNumber(line.Tax));
                    builder.AddAttribute(133, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => TaxChanged(line, args.Value?.ToString())));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(134, "td");
                    builder.OpenElement(135, "input");
                    builder.AddAttribute(136, "type", "text");
                    builder.AddAttribute(137, "class", "form-control");
                    builder.AddAttribute(138, "readonly");
                    // A read-only display formatted with two decimals and group separators in the
                    // current culture; for example, 1234.5 shows as "1,234.50" under an English
                    // culture.
                    builder.AddAttribute(139, "value", line.Subtotal.ToString("N2"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(140, "td");
                    builder.AddAttribute(141, "class", "text-center action-cell");

                    // Only the last row carries the Add button, and every other row carries a
                    // Remove button, so the last row cannot be removed from the page. RemoveRow
                    // separately guards the single-row case.
                    if (rowIndex == _model.Details.Count - 1)
                    {
                        builder.OpenElement(142, "button");
                        builder.AddAttribute(143, "type", "button");
                        builder.AddAttribute(144, "class", "btn btn-sm btn-link text-success p-1");
                        builder.AddAttribute(145, "title", "Add Row");
                        builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRowAsync));
                        builder.AddMarkupContent(147, "<i class=\"ti ti-circle-plus fs-5\"></i>");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(148, "button");
                        builder.AddAttribute(149, "type", "button");
                        builder.AddAttribute(150, "class", "btn btn-sm btn-link text-danger p-1");
                        builder.AddAttribute(151, "title", "Remove Row");
                        builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveRow(rowIndex)));
                        builder.AddMarkupContent(153, "<i class=\"ti ti-trash fs-5\"></i>");
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(154, "div");
                builder.AddAttribute(155, "class", "row");

                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(158, "<label class=\"form-label\">Rider Name</label>");
                builder.OpenElement(159, "input");
                builder.AddAttribute(160, "type", "text");
                builder.AddAttribute(161, "class", "form-control");
                builder.AddAttribute(162, "placeholder", "e.g., John Doe");
                builder.AddAttribute(163, "value", BindConverter.FormatValue(_model.RiderName));
                builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _model.RiderName = value, _model.RiderName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(165, "div");
                builder.AddAttribute(166, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(167, "<label class=\"form-label\">Rider License Number</label>");
                builder.OpenElement(168, "input");
                builder.AddAttribute(169, "type", "text");
                builder.AddAttribute(170, "class", "form-control");
                builder.AddAttribute(171, "placeholder", "e.g., LIC-123456");
                builder.AddAttribute(172, "value", BindConverter.FormatValue(_model.RiderLicenseNumber));
                builder.AddAttribute(173, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _model.RiderLicenseNumber = value, _model.RiderLicenseNumber));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(174, "div");
                builder.AddAttribute(175, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(176, "<label class=\"form-label\">Delivery Charge</label>");
                builder.OpenElement(177, "input");
                builder.AddAttribute(178, "data-money", "true");
                builder.AddAttribute(179, "type", "text");
                builder.AddAttribute(180, "inputmode", "decimal");
                builder.AddAttribute(181, "class", "form-control");
                builder.AddAttribute(182, "value", EditableNumber(_model.DeliveryCharge));
                // The charge inputs pass their event args straight to handlers that read and parse
                // the value themselves, then recalculate the total.
                builder.AddAttribute(183, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, DeliveryChargeChanged));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(184, "div");
                builder.AddAttribute(185, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(186, "<label class=\"form-label\">Additional Charges</label>");
                builder.OpenElement(187, "input");
                builder.AddAttribute(188, "data-money", "true");
                builder.AddAttribute(189, "type", "text");
                builder.AddAttribute(190, "inputmode", "decimal");
                builder.AddAttribute(191, "class", "form-control");
                builder.AddAttribute(192, "value", EditableNumber(_model.AdditionalCharges));
                builder.AddAttribute(193, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, AdditionalChargesChanged));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(194, "div");
                builder.AddAttribute(195, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(196, "<label class=\"form-label\">Handling Cost</label>");
                builder.OpenElement(197, "input");
                builder.AddAttribute(198, "data-money", "true");
                builder.AddAttribute(199, "type", "text");
                builder.AddAttribute(200, "inputmode", "decimal");
                builder.AddAttribute(201, "class", "form-control");
                builder.AddAttribute(202, "value", EditableNumber(_model.HandlingCost));
                builder.AddAttribute(203, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandlingCostChanged));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(204, "div");
                builder.AddAttribute(205, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(206, "<label class=\"form-label\">Total Amount <span class=\"text-danger\">*</span></label>");
                builder.OpenElement(207, "input");
                builder.AddAttribute(208, "type", "text");
                builder.AddAttribute(209, "class", "form-control");
                builder.AddAttribute(210, "readonly");
                // A display-only field showing whatever the last Recalculate left in TotalAmount,
                // formatted like the line subtotals.
                builder.AddAttribute(211, "value", _model.TotalAmount.ToString("N2"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(214, "<label class=\"form-label\">Delivery Status <span class=\"text-danger\">*</span></label>");
                builder.OpenElement(215, "select");
                builder.AddAttribute(216, "id", "deliveryNoteStatusSelect2");
                builder.AddAttribute(217, "class", "form-select mirelin-select2 delivery-note-select2");
                builder.AddAttribute(218, "data-placeholder", "Select Delivery Status");
                // This select has no placeholder option. Its choices are exactly the loaded status
                // strings, and DeliveryStatus is bound by string value.
                builder.AddAttribute(219, "value", BindConverter.FormatValue(_model.DeliveryStatus));
                builder.AddAttribute(220, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _model.DeliveryStatus = value, _model.DeliveryStatus));
                builder.SetUpdatesAttributeName("value");

                foreach (string status in _statuses)
                {
                    builder.OpenElement(221, "option");
                    builder.AddAttribute(222, "value", status);
                    builder.AddContent(223, status);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.OpenElement(224, "div");
                builder.AddAttribute(225, "class", "row mb-3");
                builder.OpenElement(226, "div");
                builder.AddAttribute(227, "class", "col-md-12");
                builder.AddMarkupContent(228, "<label class=\"form-label\">Remarks</label>");
                builder.OpenElement(229, "textarea");
                builder.AddAttribute(230, "rows", "4");
                // The maxlength attribute limits typing in the browser. The value reaches the
                // model only on change, like the other text fields.
                builder.AddAttribute(231, "maxlength", "500");
                builder.AddAttribute(232, "class", "form-control");
                builder.AddAttribute(233, "value", BindConverter.FormatValue(_model.Remarks));
                builder.AddAttribute(234, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => _model.Remarks = value, _model.Remarks));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(235, "div");
                builder.AddAttribute(236, "class", "d-flex justify-content-end gap-3 mt-4");

                builder.OpenElement(237, "button");
                builder.AddAttribute(238, "type", "button");
                builder.AddAttribute(239, "class", "btn btn-primary");
                // A false bool attribute is left out of the element, so both buttons are disabled
                // only while _saving is true. The Submit spinner shows during that same period.
                builder.AddAttribute(240, "disabled", _saving);
                builder.AddAttribute(241, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
                if (_saving)
                {
                    builder.AddMarkupContent(242, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
                }
                builder.AddContent(243, "Submit");
                builder.CloseElement();

                builder.OpenElement(244, "button");
                builder.AddAttribute(245, "type", "button");
                builder.AddAttribute(246, "class", "btn btn-light-danger text-danger");
                builder.AddAttribute(247, "disabled", _saving);
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
                builder.AddContent(249, "Cancel");
                builder.CloseElement();

                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Styles for the line table and the select widgets. The table is kept at least 860px
            // wide, so on narrow screens it scrolls inside the table-responsive wrapper instead of
            // squeezing its inputs.
            builder.AddMarkupContent(250, @"<style>
    .delivery-note-items-table {
        table-layout: auto;
        white-space: normal !important;
        min-width: 860px;
    }

    .delivery-note-items-table th,
    .delivery-note-items-table td {
        vertical-align: middle;
        white-space: nowrap;
    }

    .delivery-note-items-table input.form-control {
        width: 100%;
        min-width: 115px;
        box-sizing: border-box;
    }

    .delivery-note-items-table th:nth-child(1),
    .delivery-note-items-table td:nth-child(1) {
        min-width: 180px;
    }

    .delivery-note-items-table .action-cell {
        width: 1%;
    }

    /* ==========================================
       SELECT2
       ========================================== */

    .delivery-note-select2 + .select2-container {
        width: 100% !important;
    }

    .delivery-note-select2 + .select2-container .select2-selection--single {
        min-height: 40px !important;
        height: 40px !important;
        border: 1px solid #dfe5ef !important;
        border-radius: 7px !important;
    }

    .delivery-note-select2 + .select2-container .select2-selection__rendered {
        height: 38px !important;
        line-height: 38px !important;
        padding-left: 16px !important;
        padding-right: 35px !important;
    }

    .delivery-note-select2 + .select2-container .select2-selection__arrow {
        height: 38px !important;
        top: 0 !important;
        right: 8px !important;
    }

    @media (max-width: 575.98px) {
        .delivery-note-items-table th {
            font-size: .8rem;
        }

        .delivery-note-items-table input.form-control {
            min-width: 110px;
            font-size: .9rem;
        }
    }
</style>");

            // Targets several of the same selectors as the previous block with the same !important
            // weight. Because it comes later in the document, it wins wherever both set a
            // property; for example, the select height is 38px rather than 40px. It also keeps the
            // border and shadow unchanged when the widget is focused or open.
            builder.AddMarkupContent(251, @"<style>
    /* Select2: neutral border, no blue focus ring. */
    .delivery-note-select2 + .select2-container {
        width: 100% !important;
    }

    .delivery-note-select2 + .select2-container .select2-selection--single {
        height: 38px !important;
        min-height: 38px !important;
        border: 1px solid #dee2e6 !important;
        border-radius: .375rem !important;
        background: #fff !important;
        box-shadow: none !important;
        outline: none !important;
    }

    .delivery-note-select2 + .select2-container .select2-selection__rendered {
        height: 36px !important;
        line-height: 36px !important;
        padding: 0 34px 0 12px !important;
        color: #212529 !important;
        font-size: .875rem !important;
    }

    .delivery-note-select2 + .select2-container .select2-selection__arrow {
        height: 36px !important;
        top: 1px !important;
        right: 6px !important;
    }

    .delivery-note-select2 + .select2-container--focus .select2-selection--single,
    .delivery-note-select2 + .select2-container--open .select2-selection--single {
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
</style>");
        }
    }
}
