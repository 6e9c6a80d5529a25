/*
 * Renders and drives a form that creates a sale return from an existing sale or edits a saved one,
 * and it builds all of its markup by hand in BuildRenderTree. OnParametersSetAsync picks the mode
 * from the route parameters and checks role or permission. It then loads the edit model and
 * payment options through the form service and keeps a snapshot of the loaded payment splits.
 * Input handlers change the shared _model in place, then call the calculation helper and
 * SyncPaymentSplitsAmounts, so totals and split amounts follow the return quantities and payment
 * status. A flag tells OnAfterRenderAsync to run the select2 setup once after each load or
 * payment-type change, and SaveAsync validates, saves through the service and navigates back to
 * the list.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models;
using Mirelin.Maui.Models.SaleReturn;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.SaleReturn;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.SaleReturn;

/// <summary>
/// Sale Return Create/Edit page.
/// </summary>
[Route("/sale-return/new/{SaleLocalId}")]
[Route("/sale-return/edit/{ReturnLocalId}")]
public class SaleReturnUpsert : ComponentBase
{
    /// <summary>
    /// Set only while SaveAsync awaits the service. It blocks a second save from starting and
    /// disables the save button.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set after options load and after each payment-type change. OnAfterRenderAsync clears it and
    /// runs the select2 setup once, so ordinary re-renders do not set up the widgets again.
    /// </summary>
    private bool _paymentSelect2NeedsInit;
    /// <summary>
    /// Used as the render key of every return-quantity input. Changing it makes the renderer
    /// discard those inputs and create them again.
    /// </summary>
    private int _quantityInputVersion;
    /// <summary>
    /// Both lists come from GetPaymentOptionsAsync. The methods feed AvailablePaymentMethods, and
    /// the accounts fill the bank-account select on Bank Transfer splits.
    /// </summary>
    private List<LocalPaymentMethod> _paymentMethods = [];
    private List<LocalBankAccount> _bankAccounts = [];
    /// <summary>
    /// Passed to DefaultSettingLocalService.FormatMoney on every money cell. It stays null until
    /// loading reaches the settings call.
    /// </summary>
    private LocalDefaultSetting? _defaultSetting;

    /// <summary>
    /// Used only in create mode, which applies whenever ReturnLocalId is blank.
    /// </summary>
    [Parameter]
    public string? SaleLocalId { get; set; }

    /// <summary>
    /// Any non-whitespace value puts the page into edit mode, through IsEditMode.
    /// </summary>
    [Parameter]
    public string? ReturnLocalId { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private SaleReturnFormLocalService SaleReturnFormLocalService { get; set; } = default!;

    /// <summary>
    /// The option list is the normalized names of the loaded payment methods plus every method
    /// already held in the model's PaymentType. Duplicates are removed case-insensitively and the
    /// first spelling is kept. Because the current methods are included, a method saved on the
    /// return always appears as an option, and PaymentTypeChanged accepts it as valid.
    /// </summary>
    private IEnumerable<string> AvailablePaymentMethods =>
        _paymentMethods
            .Select(x => ReturnPaymentMethods.Normalize(x.PaymentMethodName))
            .Concat(ReturnPaymentMethods.Split(_model.PaymentType))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The split panel shows for two or more splits, or for a single split whose method is not
    /// Cash. No splits, or one Cash split, hides it. For example, a single Bank Transfer split
    /// shows the panel, so its bank account, reference and note fields can be filled.
    /// </summary>
    private bool ShowPaymentSplits =>
        _model.PaymentSplits.Count > 1 ||
        _model.PaymentSplits.Any(x => !x.PaymentMethodName.Equals("Cash", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Runs after every render but does work only once loading is finished and the flag is set. The
    /// flag is cleared before the interop call, so renders that happen during the await do not
    /// start a second setup. Any exception from the call is caught and ignored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // While loading, BuildRenderTree emits only the spinner, so the selects do not exist yet.
        // The flag stays set and the setup runs after the first render that shows the form.
        if (_loading || !_paymentSelect2NeedsInit)
        {
            return;
        }

        _paymentSelect2NeedsInit = false;
        try
        {
            // This selector matches the payment-type multi-select and also every bank-account
            // select in the split panel, because both carry this class.
            await JS.InvokeVoidAsync("mirelinSelect2.init", ".sale-return-payment-select2");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Starts true so the first render shows the spinner until OnParametersSetAsync finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// A non-empty _error replaces the whole form with an alert and a back button. _formError is
    /// shown under the form and leaves it usable.
    /// </summary>
    private string _error = string.Empty;
    private string _formError = string.Empty;
    private SaleReturnEditModel _model = new();
    /// <summary>
    /// A copy of the splits as loaded, holding only name, amount and bank account.
    /// SyncPaymentSplitsAmounts reads the amounts as weights, and the copy stays unchanged while
    /// the live splits are edited.
    /// </summary>
    private List<ReturnPaymentSplit> _originalPaymentSplits = [];

    private bool IsEditMode => !string.IsNullOrWhiteSpace(ReturnLocalId);
    private string PageTitleText => IsEditMode ? "Edit Sale Return" : "Create Sale Return";
    /// <summary>
    /// The Admin role passes both create and edit checks without the specific permission.
    /// </summary>
    private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateSaleReturn");
    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditSaleReturn");
    /// <summary>
    /// The three locks apply only in edit mode. They read the Original* values from the load, not
    /// the current selections, so a locked status stays locked whatever the user picks.
    /// </summary>
    private bool IsCompletedStatusLocked => IsEditMode && string.Equals(_model.OriginalStatus, "Completed", StringComparison.OrdinalIgnoreCase);
    private bool IsRefundedStatusLocked => IsEditMode && string.Equals(_model.OriginalPaymentStatus, "Refunded", StringComparison.OrdinalIgnoreCase);
    private bool IsAccountCreditStatusLocked => IsEditMode && string.Equals(_model.OriginalPaymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Runs on every parameter change, including moves between returns on the same component, so it
    /// resets loading and both error messages first. Each early return leaves _error set, and the
    /// finally block still clears _loading so the error is rendered.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = string.Empty;
        _formError = string.Empty;

        try
        {
            if (IsEditMode)
            {
                if (!CanEdit)
                {
                    _error = "You do not have permission to edit Sale Returns.";
                    return;
                }

                // IsEditMode has already guaranteed that ReturnLocalId is not blank.
                var getResult = await SaleReturnFormLocalService.GetForEditAsync(ReturnLocalId!);
                // A failed result or a missing model shows the service's own message as the page
                // error.
                if (!getResult.Success || getResult.Model is null)
                {
                    _error = getResult.Message;
                    return;
                }

                _model = getResult.Model;
            }
            else
            {
                if (!CanCreate)
                {
                    _error = "You do not have permission to create Sale Returns.";
                    return;
                }

                // Create mode needs the original sale, so a blank value stops the load before the
                // service is called.
                if (string.IsNullOrWhiteSpace(SaleLocalId))
                {
                    _error = "Original Sale is required.";
                    return;
                }

                var getResult = await SaleReturnFormLocalService.GetForCreateAsync(SaleLocalId);
                if (!getResult.Success || getResult.Model is null)
                {
                    _error = getResult.Message;
                    return;
                }

                _model = getResult.Model;
            }

            // The copies are new split objects, so later edits to _model.PaymentSplits leave these
            // weights unchanged.
            _originalPaymentSplits = _model.PaymentSplits
                .Select(s => new ReturnPaymentSplit
                {
                    PaymentMethodName = s.PaymentMethodName,
                    Amount = s.Amount,
                    BankAccountId = s.BankAccountId
                })
                .ToList();

            // Item1 holds the payment methods and Item2 the bank accounts. Setting the flag here
            // makes the first render after loading set up the select2 widgets.
            var options = await SaleReturnFormLocalService.GetPaymentOptionsAsync();
            _paymentMethods = options.Item1;
            _bankAccounts = options.Item2;
            _paymentSelect2NeedsInit = true;

            _defaultSetting = await DefaultSettingLocalService.GetAsync();
        }
        catch
        {
            // Any exception during loading replaces the page with this generic message, even if
            // the model was already assigned.
            _error = "Unable to load Sale Return form.";
        }
        finally
        {
            // Runs after the early returns too, so the page never stays on the spinner.
            _loading = false;
        }
    }

    /// <summary>
    /// Runs on every input event. Blank or non-numeric text counts as 0, and the value is then
    /// clamped to the range from 0 to the line's sold quantity. For example, with SaleQty 3, typing
    /// 5 stores 3, bumps the input version and shows a warning. The quantity is stored first,
    /// because Recalculate updates the totals and SyncPaymentSplitsAmounts then reads TotalRefund
    /// from them.
    /// </summary>
    private async Task ReturnQuantityChangedAsync(SaleReturnEditLineModel line, ChangeEventArgs args)
    {
        // The invariant culture makes a dot the decimal separator whatever the device culture is,
        // which matches the text that ToInputNumber writes into the input.
        if (!decimal.TryParse(args.Value?.ToString() ?? string.Empty, NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity))
        {
            quantity = 0m;
        }

        // A negative value becomes 0 with an error toast. The input key is not changed on this
        // path.
        if (quantity < 0m)
        {
            quantity = 0m;
            await JS.InvokeVoidAsync("mirelinToast.error", "Quantity cannot be less than 0.", "Invalid Quantity", "sale-return");
        }

        if (quantity > line.SaleQty)
        {
            quantity = line.SaleQty;
            // A new key rebuilds the input, so it shows the sold quantity even when that equals
            // the previous value.
            _quantityInputVersion++;
            await JS.InvokeVoidAsync("mirelinToast.warning", "Quantity cannot exceed sold quantity.", "Invalid Quantity", "sale-return");
        }

        line.Quantity = quantity;
        SaleReturnCalculationHelper.Recalculate(_model);
        SyncPaymentSplitsAmounts();
    }

    /// <summary>
    /// Spreads a target amount over the payment splits. The target is TotalRefund when the payment
    /// status is Refunded or AccountCredit, and 0 for any other status, such as Non-Refundable. A
    /// single split takes the whole target. With several splits, each split's weight is the loaded
    /// amount of the original split with the same method name, or 0 when there is none. Every split
    /// except the last is rounded to two places, away from zero, and the last split takes the
    /// remainder so the sum matches the target.
    /// </summary>
    private void SyncPaymentSplitsAmounts()
    {
        // With no splits there is nothing to allocate, and the total is left unassigned.
        if (_model.PaymentSplits.Count == 0)
        {
            return;
        }

        var isRefund = string.Equals(_model.PaymentStatus, "Refunded", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(_model.PaymentStatus, "AccountCredit", StringComparison.OrdinalIgnoreCase);
        var target = isRefund ? _model.TotalRefund : 0m;

        if (_model.PaymentSplits.Count == 1)
        {
            _model.PaymentSplits[0].Amount = target;
            return;
        }

        // The name match is case-insensitive and takes the first original split with that method.
        // For example, a target of 100 with original Cash 60 and Card 30 gives weights 60 and 30,
        // so Cash gets 66.67 and Card gets the remaining 33.33.
        var weights = _model.PaymentSplits
            .Select(s => _originalPaymentSplits.FirstOrDefault(o => o.PaymentMethodName.Equals(s.PaymentMethodName, StringComparison.OrdinalIgnoreCase))?.Amount ?? 0m)
            .ToList();

        var weightSum = weights.Sum();
        // When no selected method has a positive original amount, all splits are weighted equally.
        // For example, a target of 10 over three new splits gives 3.33, 3.33 and 3.34.
        if (weightSum <= 0m)
        {
            weights = _model.PaymentSplits.Select(_ => 1m).ToList();
            weightSum = weights.Count;
        }

        var allocated = 0m;
        for (var i = 0; i < _model.PaymentSplits.Count; i++)
        {
            var computed = i == _model.PaymentSplits.Count - 1
                ? target - allocated
                : Math.Round(target * weights[i] / weightSum, 2, MidpointRounding.AwayFromZero);

            // A negative computed amount is shown as 0, but the unclamped value is still added to
            // allocated, so the remainder given to the last split is taken from the exact running
            // sum.
            _model.PaymentSplits[i].Amount = Math.Max(0, computed);
            allocated += computed;
        }
    }

    /// <summary>
    /// When the saved status is Completed in edit mode, the status is forced back to Completed
    /// whatever was chosen. Otherwise only Completed or Pending are accepted, matched
    /// case-insensitively and stored in that exact casing, and any other value is ignored.
    /// </summary>
    private void StatusChanged(ChangeEventArgs args)
    {
        var value = args.Value?.ToString() ?? string.Empty;
        if (IsCompletedStatusLocked)
        {
            _model.Status = "Completed";
            return;
        }

        if (!string.Equals(value, "Completed", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, "Pending", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _model.Status = string.Equals(value, "Completed", StringComparison.OrdinalIgnoreCase)
            ? "Completed"
            : "Pending";
    }

    /// <summary>
    /// The two lock checks come before the selected value is read, so a locked return keeps its
    /// saved payment status. Totals and splits are still recalculated on every path that changes
    /// the status. An unlocked change accepts only the three listed values and stores the value as
    /// sent.
    /// </summary>
    private void PaymentStatusChanged(ChangeEventArgs args)
    {
        if (IsRefundedStatusLocked)
        {
            _model.PaymentStatus = "Refunded";
            SaleReturnCalculationHelper.Recalculate(_model);
            SyncPaymentSplitsAmounts();
            return;
        }

        if (IsAccountCreditStatusLocked)
        {
            _model.PaymentStatus = "AccountCredit";
            SaleReturnCalculationHelper.Recalculate(_model);
            SyncPaymentSplitsAmounts();
            return;
        }

        var value = args.Value?.ToString() ?? string.Empty;
        if (!string.Equals(value, "Refunded", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, "AccountCredit", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, "Non-Refundable", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _model.PaymentStatus = value;
        SaleReturnCalculationHelper.Recalculate(_model);
        SyncPaymentSplitsAmounts();
    }

    /// <summary>
    /// A multiple select delivers its value as a string array, and any other value is treated as an
    /// empty selection. The names are normalized, empty names are dropped and duplicates are
    /// removed case-insensitively. An empty or invalid selection sets an error and leaves the model
    /// unchanged.
    /// </summary>
    private void PaymentTypeChanged(ChangeEventArgs args)
    {
        var selected = (args.Value as string[] ?? [])
            .Select(ReturnPaymentMethods.Normalize)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Built before PaymentType changes, so the methods that are currently selected count as
        // allowed.
        var allowed = AvailablePaymentMethods.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Count == 0 || selected.Any(x => !allowed.Contains(x)))
        {
            _formError = "Select at least one valid Payment Type.";
            return;
        }

        _formError = string.Empty;
        // The old list is captured before it is replaced. Methods that stay selected keep their
        // existing split objects, with amount, bank account, reference and note, while newly added
        // methods get a zero split. The new list follows the order of the selection.
        var prior = _model.PaymentSplits;
        _model.PaymentType = string.Join(", ", selected);
        _model.PaymentSplits = selected
            .Select(x => prior.FirstOrDefault(y => y.PaymentMethodName.Equals(x, StringComparison.OrdinalIgnoreCase)) ?? new ReturnPaymentSplit
            {
                PaymentMethodName = x,
                Amount = 0m
            })
            .ToList();

        // Amounts are spread again over the new set of splits. The flag then asks for a select2
        // setup after the next render, because the split panel may now contain new bank-account
        // selects.
        SyncPaymentSplitsAmounts();
        _paymentSelect2NeedsInit = true;
    }

    /// <summary>
    /// A typed amount replaces the split amount. Invalid text counts as 0 and negatives are clamped
    /// to 0. No resync runs here, so the splits can differ from TotalRefund until the next
    /// quantity, status or type change, and that change overwrites the typed amounts.
    /// </summary>
    private void SplitAmountChanged(ReturnPaymentSplit split, ChangeEventArgs args)
    {
        split.Amount = decimal.TryParse(args.Value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? Math.Max(0m, value)
            : 0m;
    }

    /// <summary>
    /// The placeholder value "0", any non-positive value or unparseable text clears the bank
    /// account to null.
    /// </summary>
    private void SplitBankChanged(ReturnPaymentSplit split, ChangeEventArgs args)
    {
        split.BankAccountId = int.TryParse(args.Value?.ToString(), out var id) && id > 0 ? id : null;
    }

    /// <summary>
    /// The "0.##" format drops trailing zeros and rounds to at most two decimals, with a dot
    /// separator. For example, 2.50 becomes "2.5" and 3.456 becomes "3.46".
    /// </summary>
    private static string ToInputNumber(decimal value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same format as ToInputNumber. It is also used for the VAT % cells, which therefore
    /// show no currency.
    /// </summary>
    private static string FormatQuantity(decimal value)
    {
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the settings loaded in OnParametersSetAsync, which are null if loading stopped before
    /// that call.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService.FormatMoney(amount, _defaultSetting);
    }

    private void BackToList()
    {
        Navigation.NavigateTo("/sale-returns");
    }

    /// <summary>
    /// Returns at once while a save is in flight, so a double click sends one save. Totals are
    /// recalculated before validation so the checks see the current lines.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving)
        {
            return;
        }

        _formError = string.Empty;
        SaleReturnCalculationHelper.Recalculate(_model);

        // Only create mode requires a positive TotalRefund and at least one line with a quantity
        // of 1 or more. For example, lines that all hold 0.5 are rejected even when their refund
        // is above 0. Edit mode skips this check.
        if (!IsEditMode && (_model.TotalRefund <= 0m || !_model.Details.Any(x => x.Quantity >= 1m)))
        {
            _formError = "Return quantity must be at least 1 and Total Refund greater than 0.";
            return;
        }

        _saving = true;
        try
        {
            // On failure the service message is shown both inline and as a toast, and the page
            // stays open. On success a toast is shown before navigating to the list.
            var saveResult = await SaleReturnFormLocalService.SaveAsync(_model);
            if (!saveResult.Success)
            {
                _formError = saveResult.Message;
                await JS.InvokeVoidAsync("mirelinToast.error", saveResult.Message, "Sale Return", "sale-return");
                return;
            }

            await JS.InvokeVoidAsync("mirelinToast.success", saveResult.Message, "Sale Return", "sale-return");
            Navigation.NavigateTo("/sale-returns");
        }
        catch
        {
            // Any exception becomes a generic message shown inline and as a toast. The finally
            // block then re-enables saving.
            _formError = "Unable to save Sale Return.";
            await JS.InvokeVoidAsync("mirelinToast.error", _formError, "Sale Return", "sale-return");
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Builds the page by hand with fixed sequence numbers per source position, which the
    /// renderer's diffing relies on. Loop bodies reuse the same numbers on each pass because every
    /// row has the same structure. The page title is always emitted. After it comes the spinner
    /// while loading, the error alert and back button when _error is set, or else the full form.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, PageTitleText)));
        builder.CloseComponent();

        if (_loading)
        {
            builder.AddMarkupContent(3, "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
            return;
        }

        // An error stops rendering here, so no form handler can run against a model that was not
        // loaded.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "alert alert-danger");
            builder.AddContent(6, _error);
            builder.CloseElement();

            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "btn btn-secondary");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddContent(11, "Back to Sale Return List");
            builder.CloseElement();
            return;
        }

        // Page header
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card-body px-4 py-3");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.OpenElement(18, "div");
        builder.OpenElement(19, "h4");
        builder.AddAttribute(20, "class", "fw-semibold mb-2");
        builder.AddContent(21, PageTitleText);
        builder.CloseElement();
        builder.OpenElement(23, "nav");
        builder.AddAttribute(24, "aria-label", "breadcrumb");
        builder.OpenElement(25, "ol");
        builder.AddAttribute(26, "class", "breadcrumb mb-0");
        builder.AddMarkupContent(27, "<li class=\"breadcrumb-item\"><span class=\"text-muted\">Sale Returns</span></li>");
        builder.OpenElement(28, "li");
        builder.AddAttribute(29, "class", "breadcrumb-item active");
        builder.AddContent(30, PageTitleText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(32, "button");
        builder.AddAttribute(33, "type", "button");
        builder.AddAttribute(34, "class", "btn btn-danger btn-rounded");
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
        builder.AddContent(36, "Sale Return List");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Form card
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "card mt-4 border border-secondary rounded");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "card-body");

        // Return date, customer, store
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "row mb-3");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "col-sm-12 col-md-4 mb-3");
        builder.AddMarkupContent(45, "<label class=\"form-label\">Return Date <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "type", "date");
        builder.AddAttribute(48, "class", "form-control");
        // Date inputs need the yyyy-MM-dd format, and the binder parses the same format back into
        // ReturnDate.
        builder.AddAttribute(49, "value", BindConverter.FormatValue(_model.ReturnDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => _model.ReturnDate = value, _model.ReturnDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Marks value as the attribute the browser changes, which makes the renderer keep the
        // input in sync after binding.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "col-sm-12 col-md-4 mb-3");
        builder.AddMarkupContent(54, "<label class=\"form-label\">Customer</label>");
        builder.OpenElement(55, "select");
        builder.AddAttribute(56, "class", "form-select");
        // Customer and store are shown as disabled selects with a single option and no handler, so
        // they cannot be changed here.
        builder.AddAttribute(57, "disabled");
        builder.OpenElement(58, "option");
        builder.AddAttribute(59, "selected");
        builder.AddContent(60, _model.CustomerName);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "col-sm-12 col-md-4 mb-3");
        builder.AddMarkupContent(64, "<label class=\"form-label\">Store</label>");
        builder.OpenElement(65, "select");
        builder.AddAttribute(66, "class", "form-select");
        builder.AddAttribute(67, "disabled");
        builder.OpenElement(68, "option");
        builder.AddAttribute(69, "selected");
        builder.AddContent(70, _model.StoreName);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Return lines
        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "table-responsive mb-4");
        builder.OpenElement(74, "table");
        builder.AddAttribute(75, "class", "table table-bordered text-nowrap");
        builder.AddMarkupContent(76,
            "<thead class=\"table-light\"><tr>" +
            "<th style=\"min-width:220px;\">Product</th>" +
            "<th>Unit Price</th>" +
            "<th>Sold Qty</th>" +
            "<th style=\"width:13%;\">Return Qty</th>" +
            "<th>Discount</th>" +
            "<th>Vat %</th>" +
            "<th>Subtotal</th>" +
            "</tr></thead>");
        builder.OpenElement(77, "tbody");
        // An empty Details list shows one placeholder row that spans all seven columns.
        if (_model.Details.Count == 0)
        {
            builder.AddMarkupContent(78, "<tr><td colspan=\"7\" class=\"text-center text-muted py-4\">No data available in table</td></tr>");
        }
        else
        {
            // Each pass has its own line variable, so every row's input handler updates its own
            // line.
            foreach (var line in _model.Details)
            {
                builder.OpenElement(79, "tr");

                builder.OpenElement(80, "td");
                builder.OpenElement(81, "strong");
                builder.AddContent(82, line.ProductName);
                builder.CloseElement();
                if (!string.IsNullOrWhiteSpace(line.ProductCode))
                {
                    builder.OpenElement(83, "div");
                    builder.AddAttribute(84, "class", "small text-muted");
                    builder.AddContent(85, line.ProductCode);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(87, "td");
                builder.AddContent(88, FormatMoney(line.NetUnitPrice));
                builder.CloseElement();

                builder.OpenElement(90, "td");
                builder.AddContent(91, FormatQuantity(line.SaleQty));
                builder.CloseElement();

                builder.OpenElement(93, "td");
                builder.OpenElement(94, "input");
                builder.AddAttribute(95, "type", "number");
                builder.AddAttribute(96, "min", "0");
                // The browser limit matches the clamp to the sold quantity in
                // ReturnQuantityChangedAsync.
                builder.AddAttribute(97, "max", line.SaleQty);
                builder.AddAttribute(98, "step", "1");
                builder.AddAttribute(99, "class", "form-control");
                builder.AddAttribute(100, "style", "min-width:90px;");
                builder.AddAttribute(101, "value", ToInputNumber(line.Quantity));
                builder.AddAttribute(102, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => ReturnQuantityChangedAsync(line, args)));
                // All rows share one version, so a clamp on any line rebuilds every quantity
                // input. Each input sits alone in its cell, so the shared key never clashes
                // between siblings.
                builder.SetKey(_quantityInputVersion);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(104, "td");
                builder.AddContent(105, FormatMoney(line.OriginalDiscount));
                builder.CloseElement();

                builder.OpenElement(107, "td");
                builder.AddContent(108, FormatQuantity(line.Tax));
                builder.CloseElement();

                builder.OpenElement(110, "td");
                builder.AddContent(111, FormatMoney(line.Subtotal));
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Totals, statuses and payment
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "row");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(117, "<label class=\"form-label\">Vat %</label>");
        builder.OpenElement(118, "input");
        builder.AddAttribute(119, "type", "text");
        builder.AddAttribute(120, "class", "form-control");
        builder.AddAttribute(121, "readonly");
        // Shown with the same format as the quantity inputs, without currency formatting.
        builder.AddAttribute(122, "value", ToInputNumber(_model.ReturnTax));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(126, "<label class=\"form-label\">Total Discount</label>");
        builder.OpenElement(127, "input");
        builder.AddAttribute(128, "type", "text");
        builder.AddAttribute(129, "class", "form-control");
        builder.AddAttribute(130, "readonly");
        builder.AddAttribute(131, "value", FormatMoney(_model.TotalDiscount));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(135, "<label class=\"form-label\">Total Refund</label>");
        builder.OpenElement(136, "input");
        builder.AddAttribute(137, "type", "text");
        builder.AddAttribute(138, "class", "form-control");
        builder.AddAttribute(139, "readonly");
        builder.AddAttribute(140, "value", FormatMoney(_model.TotalRefund));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(144, "<label class=\"form-label\">Status <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(145, "select");
        builder.AddAttribute(146, "class", "form-select");
        // When the status is locked, only the Completed option is offered, so the select cannot
        // show any other value.
        builder.AddAttribute(147, "value", _model.Status);
        builder.AddAttribute(148, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StatusChanged));
        if (IsCompletedStatusLocked)
        {
            builder.OpenElement(149, "option");
            builder.AddAttribute(150, "value", "Completed");
            builder.AddContent(151, "Completed");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(152, "option");
            builder.AddAttribute(153, "value", "Completed");
            builder.AddContent(154, "Completed");
            builder.CloseElement();
            builder.OpenElement(155, "option");
            builder.AddAttribute(156, "value", "Pending");
            builder.AddContent(157, "Pending");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(159, "div");
        builder.AddAttribute(160, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(161, "<label class=\"form-label\">Payment Status <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(162, "select");
        builder.AddAttribute(163, "class", "form-select");
        builder.AddAttribute(164, "value", _model.PaymentStatus);
        builder.AddAttribute(165, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PaymentStatusChanged));
        // The Refunded lock is checked before the AccountCredit lock, and each lock offers only
        // its own option.
        if (IsRefundedStatusLocked)
        {
            builder.OpenElement(166, "option");
            builder.AddAttribute(167, "value", "Refunded");
            builder.AddContent(168, "Refunded");
            builder.CloseElement();
        }
        else if (IsAccountCreditStatusLocked)
        {
            builder.OpenElement(169, "option");
            builder.AddAttribute(170, "value", "AccountCredit");
            builder.AddContent(171, "Account Credit");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(172, "option");
            builder.AddAttribute(173, "value", "Refunded");
            builder.AddContent(174, "Refunded");
            builder.CloseElement();
            builder.OpenElement(175, "option");
            builder.AddAttribute(176, "value", "AccountCredit");
            builder.AddContent(177, "Account Credit");
            builder.CloseElement();
            builder.OpenElement(178, "option");
            builder.AddAttribute(179, "value", "Non-Refundable");
            builder.AddContent(180, "Non-Refundable");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(184, "<label class=\"form-label\">Payment Type <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(185, "select");
        // The class that the JS setup selects is on this multi-select. Its change event delivers a
        // string array, which PaymentTypeChanged reads.
        builder.AddAttribute(186, "class", "form-select mirelin-select2 sale-return-payment-select2");
        builder.AddAttribute(187, "data-placeholder", "Select one or more payment types");
        builder.AddAttribute(188, "data-require-one", "true");
        builder.AddAttribute(189, "multiple", "multiple");
        builder.AddAttribute(190, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PaymentTypeChanged));
        foreach (var method in AvailablePaymentMethods)
        {
            builder.OpenElement(191, "option");
            builder.AddAttribute(192, "value", method);
            // Each option is marked selected when its name is among the methods split out of
            // PaymentType, compared case-insensitively.
            builder.AddAttribute(193, "selected", ReturnPaymentMethods.Split(_model.PaymentType).Contains(method, StringComparer.OrdinalIgnoreCase));
            builder.AddContent(194, method);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // One bordered block is rendered per split, each with its amount input.
        if (ShowPaymentSplits)
        {
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "class", "col-md-12 mb-3");
            builder.OpenElement(197, "div");
            builder.AddAttribute(198, "class", "card");
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "class", "card-body py-3");
            builder.AddMarkupContent(201, "<h6 class=\"mb-3 text-primary\">Payment Split Details</h6>");
            foreach (var split in _model.PaymentSplits)
            {
                builder.OpenElement(202, "div");
                builder.AddAttribute(203, "class", "border rounded p-3 mb-3");
                builder.OpenElement(204, "div");
                builder.AddAttribute(205, "class", "row g-3");

                builder.OpenElement(206, "div");
                builder.AddAttribute(207, "class", "col-md-3");
                builder.OpenElement(208, "label");
                builder.AddAttribute(209, "class", "form-label mb-1 small fw-semibold");
                builder.AddContent(210, split.PaymentMethodName);
                builder.AddContent(211, " Amount");
                builder.CloseElement();
                builder.OpenElement(213, "input");
                builder.AddAttribute(214, "data-money", "true");
                builder.AddAttribute(215, "type", "number");
                builder.AddAttribute(216, "min", "0");
                builder.AddAttribute(217, "step", "0.01");
                builder.AddAttribute(218, "class", "form-control");
                builder.AddAttribute(219, "value", ToInputNumber(split.Amount));
                builder.AddAttribute(220, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SplitAmountChanged(split, args)));
                builder.CloseElement();
                builder.CloseElement();

                // Only splits named Bank Transfer, compared case-insensitively, get the bank
                // account, reference and note fields.
                if (split.PaymentMethodName.Equals("Bank Transfer", StringComparison.OrdinalIgnoreCase))
                {
                    builder.OpenElement(221, "div");
                    builder.AddAttribute(222, "class", "col-md-4");
                    builder.AddMarkupContent(223, "<label class=\"form-label mb-1 small\">Bank Account</label>");
                    builder.OpenElement(224, "select");
                    builder.AddAttribute(225, "class", "form-select mirelin-select2 sale-return-payment-select2");
                    // An empty bank account is shown as 0, which selects the placeholder option.
                    builder.AddAttribute(226, "value", split.BankAccountId.GetValueOrDefault());
                    builder.AddAttribute(227, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SplitBankChanged(split, args)));
                    builder.OpenElement(228, "option");
                    builder.AddAttribute(229, "value", "0");
                    builder.AddContent(230, "-- SELECT BANK ACCOUNT --");
                    builder.CloseElement();
                    foreach (var bankAccount in _bankAccounts)
                    {
                        builder.OpenElement(231, "option");
                        // The account's ServerId is the option value, and SplitBankChanged parses
                        // it back as an int.
                        builder.AddAttribute(232, "value", bankAccount.ServerId);
                        builder.AddContent(233, bankAccount.DisplayName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(235, "div");
                    builder.AddAttribute(236, "class", "col-md-2");
                    builder.AddMarkupContent(237, "<label class=\"form-label mb-1 small\">Ref No.</label>");
                    builder.OpenElement(238, "input");
                    builder.AddAttribute(239, "type", "text");
                    builder.AddAttribute(240, "maxlength", "100");
                    builder.AddAttribute(241, "class", "form-control");
                    builder.AddAttribute(242, "value", BindConverter.FormatValue(split.TransactionRefNo));
                    // The reference and note are bound straight onto the split on change, with no
                    // further handling.
                    builder.AddAttribute(243, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => split.TransactionRefNo = value, split.TransactionRefNo));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(245, "div");
                    builder.AddAttribute(246, "class", "col-md-3");
                    builder.AddMarkupContent(247, "<label class=\"form-label mb-1 small\">Note</label>");
                    builder.OpenElement(248, "input");
                    builder.AddAttribute(249, "type", "text");
                    builder.AddAttribute(250, "maxlength", "250");
                    builder.AddAttribute(251, "class", "form-control");
                    builder.AddAttribute(252, "value", BindConverter.FormatValue(split.Note));
                    builder.AddAttribute(253, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => split.Note = value, split.Note));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(254, "div");
        builder.AddAttribute(255, "class", "col-md-8 mb-3");
        builder.AddMarkupContent(256, "<label class=\"form-label\">Reason</label>");
        builder.OpenElement(257, "input");
        builder.AddAttribute(258, "type", "text");
        builder.AddAttribute(259, "maxlength", "500");
        builder.AddAttribute(260, "class", "form-control");
        builder.AddAttribute(261, "value", BindConverter.FormatValue(_model.ReturnReason));
        // The reason is bound straight onto the model on change, with the same binding pattern as
        // the split fields.
        builder.AddAttribute(262, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _model.ReturnReason = value, _model.ReturnReason));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Shows errors from the payment-type check, the create validation and the save, below the
        // form and above the buttons.
        if (!string.IsNullOrWhiteSpace(_formError))
        {
            builder.OpenElement(263, "div");
            builder.AddAttribute(264, "class", "alert alert-danger");
            builder.AddContent(265, _formError);
            builder.CloseElement();
        }

        // Actions
        builder.OpenElement(266, "div");
        builder.AddAttribute(267, "class", "d-flex justify-content-end gap-3 mt-4");
        builder.OpenElement(268, "button");
        builder.AddAttribute(269, "type", "button");
        builder.AddAttribute(270, "class", "btn btn-primary");
        // Disabled while saving, alongside the re-entry check at the start of SaveAsync.
        builder.AddAttribute(271, "disabled", _saving);
        builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        if (_saving)
        {
            builder.AddMarkupContent(273, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\"></span>");
            builder.AddMarkupContent(274, "<span>Saving...</span>");
        }
        else
        {
            builder.AddMarkupContent(275, "<span>Save Sale Return</span>");
        }
        builder.CloseElement();
        builder.OpenElement(277, "button");
        builder.AddAttribute(278, "type", "button");
        builder.AddAttribute(279, "class", "btn btn-light-danger text-danger");
        builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
        builder.AddContent(281, "Cancel");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the card body and the card that wrap the whole form.
        builder.CloseElement();
        builder.CloseElement();
    }
}
