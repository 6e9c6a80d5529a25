/*
 * Renders a form that creates or edits a purchase return held in local storage, with one route for
 * a new return and one that takes the return's local id. OnParametersSetAsync checks permissions
 * and loads the model and lookup lists from the local form service. Input handlers then change the
 * shared _model, and each money-related handler calls Recalculate so line subtotals, the total,
 * the refunded amount and the balance stay in step. SaveAsync sends the model back to the service
 * and goes to the list on success. Select2 dropdowns are set up through JS interop after a render
 * and torn down on dispose, driven by the _select2NeedsInit flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models;
using Mirelin.Maui.Models.PurchaseReturn;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.PurchaseReturn;
using System.Globalization;

namespace Mirelin.Maui.Components.Pages.PurchaseReturn;

/// <summary>
/// The first route leaves LocalId empty, which makes IsEdit false. The second route fills LocalId
/// from the URL and opens the form in edit mode.
/// </summary>
[Route("/purchase-return/new")]
[Route("/purchase-return/edit/{LocalId}")]
public class PurchaseReturnUpsert : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// An empty or whitespace LocalId means create mode. It is also passed as is to
    /// GetFormDataAsync and SearchProductsAsync, so the service gets the empty string for a new
    /// return.
    /// </summary>
    [Parameter] public string LocalId { get; set; } = string.Empty;

    [Inject] private PurchaseReturnFormLocalService PurchaseReturnFormLocalService { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Stays null until a load succeeds. Every handler and the form rendering check it first, so
    /// nothing acts before the data exists or after a failed load.
    /// </summary>
    private PurchaseReturnEditModel? _model;
    private List<LocalSupplier> _suppliers = [];
    private List<LocalWarehouse> _warehouses = [];
    private List<LocalPaymentMethod> _paymentMethods = [];
    private List<LocalBankAccount> _bankAccounts = [];
    /// <summary>
    /// Holds the current product search hits. It is cleared when a product is added or the
    /// warehouse changes, and the dropdown list is drawn only while it has entries.
    /// </summary>
    private List<PurchaseReturnProductOption> _productResults = [];
    private string _productSearch = string.Empty;
    private string _error = string.Empty;
    /// <summary>
    /// Starts true so the first render shows the spinner rather than an empty form.
    /// OnParametersSetAsync sets it back to false on every path.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Guards SaveAsync against running twice at once and disables the Submit button while a save
    /// is in progress.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Asks OnAfterRenderAsync to run the Select2 init after the next render. It is set after a
    /// load and after a payment type change, because the DOM may then hold new select elements.
    /// </summary>
    private bool _select2NeedsInit;

    /// <summary>
    /// Combines the normalized names of the loaded payment methods with the methods already stored
    /// in the model's PaymentType, matching case-insensitively. This keeps a saved type selectable
    /// even when the lookup list no longer has it. The union is also the allow-list that
    /// PaymentTypeChanged checks against.
    /// </summary>
    private IEnumerable<string> AvailablePaymentMethods =>
        _paymentMethods.Select(x => ReturnPaymentMethods.Normalize(x.PaymentMethodName))
            .Concat(ReturnPaymentMethods.Split(_model?.PaymentType))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The split panel is shown only when more than one split exists or some split is not Cash. For
    /// example, a single Cash split hides it, while a single Bank Transfer split, or Cash plus
    /// Card, shows it.
    /// </summary>
    private bool ShowPaymentSplits =>
        _model is not null && (_model.PaymentSplits.Count > 1 || _model.PaymentSplits.Any(x => !x.PaymentMethodName.Equals("Cash", StringComparison.OrdinalIgnoreCase)));

    private bool IsEdit => !string.IsNullOrWhiteSpace(LocalId);
    private string PageTitleText => IsEdit ? "Edit Purchase Return" : "Create Purchase Return";
    /// <summary>
    /// Admin role or the matching permission is enough. Create and edit are checked separately, so
    /// a user may hold one without the other.
    /// </summary>
    private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreatePurchaseReturn");
    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditPurchaseReturn");

    /// <summary>
    /// Runs whenever the route parameters are set, including a move from one edit id to another.
    /// Each run resets the loading and error state before doing anything else.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = string.Empty;

        // The permission check comes before any data access. On failure the method returns without
        // setting _select2NeedsInit, and _model stays at whatever it held before.
        if ((IsEdit && !CanEdit) || (!IsEdit && !CanCreate))
        {
            _error = IsEdit
                ? "You do not have permission to edit Purchase Returns."
                : "You do not have permission to create Purchase Returns.";
            _loading = false;
            return;
        }

        try
        {
            // For a new return LocalId is empty, and the service is expected to return a blank
            // model with the same lookup lists. A null result means an edit id that is not found
            // locally.
            var form = await PurchaseReturnFormLocalService.GetFormDataAsync(LocalId);
            if (form is null)
            {
                _error = "Purchase Return was not found locally.";
                // The return still runs the finally block, so the spinner clears and the not-found
                // message is shown in its place.
                return;
            }

            _model = form.Model;
            _suppliers = form.Suppliers;
            _warehouses = form.Warehouses;
            _paymentMethods = form.PaymentMethods;
            _bankAccounts = form.BankAccounts;

            // A return loaded with no split rows gets them rebuilt from its PaymentType string and
            // TotalCost. This lets the split panel and the payment type select start from the
            // stored values.
            if (_model.PaymentSplits.Count == 0)
            {
                _model.PaymentSplits = ReturnPaymentMethods.Restore(null, _model.PaymentType, _model.TotalCost);
            }

            // Brings the line subtotals and header totals in line with the rounding and clamping
            // rules here, in case the stored figures differ.
            Recalculate();
        }
        catch
        {
            // Any exception from the load is reduced to this one message. _model may be null or
            // partly filled at that point.
            _error = "Unable to load Purchase Return form.";
        }
        finally
        {
            _loading = false;
            // Set on every path, including failure, so the next render with _loading false tries
            // the Select2 init once.
            _select2NeedsInit = true;
        }
    }

    /// <summary>
    /// Select2 can only attach to select elements that are already in the DOM, which is why the
    /// init waits until after a render and not during parameter setting.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_loading && _select2NeedsInit)
        {
            // The flag is cleared before the JS call, so a failed init is not retried on every
            // later render. Errors are dropped so the form stays usable with plain selects.
            _select2NeedsInit = false;
            try { await JS.InvokeVoidAsync("mirelinSelect2.init", ".purchase-return-reference-select2"); }
            catch { }
        }
    }

    private void SupplierChanged(ChangeEventArgs e)
    {
        // Supplier and warehouse are locked in edit mode. The selects are also rendered disabled,
        // so this check also covers change events that reach the handler in another way, such as
        // from Select2.
        if (_model is null || IsEdit) return;
        // A non-numeric or empty value parses to 0, which matches the placeholder option and means
        // no supplier is chosen.
        _model.SupplierId = ParseInt(e.Value);
    }

    private async Task WarehouseChangedAsync(ChangeEventArgs e)
    {
        if (_model is null || IsEdit) return;
        var next = ParseInt(e.Value);
        // Choosing the same warehouse again does nothing. A real change removes every line and the
        // search state, because each line's AvailableStock and the search results belong to the
        // old warehouse.
        if (_model.WarehouseId != next)
        {
            _model.WarehouseId = next;
            _model.Details.Clear();
            _productResults.Clear();
            _productSearch = string.Empty;
            Recalculate();
        }

        // The handler has no real awaits, so this line only completes the Task signature that the
        // EventCallback factory expects.
        await Task.CompletedTask;
    }

    private void ReturnDateChanged(ChangeEventArgs e)
    {
        if (_model is null) return;
        // The date input sends yyyy-MM-dd. Text that cannot be parsed leaves the previous date in
        // place, and .Date strips any time part.
        if (DateTime.TryParse(e.Value?.ToString(), out var date)) _model.ReturnDate = date.Date;
    }

    private async Task ProductSearchChangedAsync(ChangeEventArgs e)
    {
        // Searching needs a chosen warehouse. With WarehouseId 0 the typed text is not even
        // stored, which matches the search input being disabled in that state.
        if (_model is null || _model.WarehouseId == 0) return;
        _productSearch = e.Value?.ToString() ?? string.Empty;
        // Called on every input event. It asks for at most 25 products in the current warehouse
        // and passes the return's LocalId along with the term.
        _productResults = await PurchaseReturnFormLocalService.SearchProductsAsync(_productSearch, _model.WarehouseId, 25, _model.LocalId);
    }

    private void AddProduct(PurchaseReturnProductOption product)
    {
        if (_model is null) return;
        // Each product may appear only once per return. A second pick shows a warning toast and
        // leaves the existing line unchanged.
        if (_model.Details.Any(x => x.ProductId == product.ProductId))
        {
            // The toast call is started and not awaited, so this handler stays synchronous.
            _ = JS.InvokeVoidAsync("mirelinToast.warning", "Product is already added.", "Warning", "purchase-return");
            return;
        }

        // A product with less than one unit of stock in the warehouse cannot be returned. For
        // example, a stock of 0.5 is rejected.
        if (product.AvailableStock < 1)
        {
            _ = JS.InvokeVoidAsync("mirelinToast.warning", "This Product has no available Warehouse stock.", "Warning", "purchase-return");
            return;
        }

        // New lines start at quantity 1 with the product's cost and no discount or tax. Their
        // stock figure is copied from the search hit and is not refreshed later.
        var line = new PurchaseReturnLineEditModel
        {
            ProductId = product.ProductId,
            ProductName = product.Name,
            ProductCode = product.Code,
            UnitName = product.UnitName,
            NetUnitCost = product.ProductCost,
            Quantity = 1,
            AvailableStock = product.AvailableStock
        };
        // The subtotal is computed before the line is added so it is never shown at zero.
        // Recalculate then computes it again along with the header totals.
        RecalculateLine(line);
        _model.Details.Add(line);
        // Clearing the term and the results closes the dropdown after each pick.
        _productSearch = string.Empty;
        _productResults.Clear();
        Recalculate();
    }

    private void RemoveProduct(PurchaseReturnLineEditModel line)
    {
        if (_model is null) return;
        // Removal is by reference, so it only works with the same line object that RenderLine was
        // given.
        _model.Details.Remove(line);
        Recalculate();
    }

    private void CostChanged(PurchaseReturnLineEditModel line, ChangeEventArgs e)
    {
        // Unparsable input becomes 0 and negative input is raised to 0. Every change to a line
        // recomputes that line and then the whole header.
        line.NetUnitCost = Math.Max(ParseDecimal(e.Value), 0);
        RecalculateLine(line);
        Recalculate();
    }

    private void QuantityChanged(PurchaseReturnLineEditModel line, ChangeEventArgs e)
    {
        // The quantity floor is 1, so clearing the field or typing 0 or text sets it to 1. The
        // lower limit is the only one enforced here.
        var quantity = Math.Max(ParseInt(e.Value), 1);
        line.Quantity = quantity;
        RecalculateLine(line);
        Recalculate();
    }

    private void LineDiscountChanged(PurchaseReturnLineEditModel line, ChangeEventArgs e)
    {
        line.Discount = Math.Max(ParseDecimal(e.Value), 0);
        RecalculateLine(line);
        Recalculate();
    }

    private void LineTaxChanged(PurchaseReturnLineEditModel line, ChangeEventArgs e)
    {
        // Tax is a percentage. For example, 15 means 15% of the line's gross amount.
        line.Tax = Math.Max(ParseDecimal(e.Value), 0);
        RecalculateLine(line);
        Recalculate();
    }

    private void ReturnTaxChanged(ChangeEventArgs e)
    {
        if (_model is null) return;
        // ReturnTax is a percentage applied to the sum of line subtotals in Recalculate, not a
        // fixed amount.
        _model.ReturnTax = Math.Max(ParseDecimal(e.Value), 0);
        Recalculate();
    }

    private void HeaderDiscountChanged(ChangeEventArgs e)
    {
        if (_model is null) return;
        _model.Discount = Math.Max(ParseDecimal(e.Value), 0);
        Recalculate();
    }

    private void ShippingChanged(ChangeEventArgs e)
    {
        if (_model is null) return;
        _model.ShippingCost = Math.Max(ParseDecimal(e.Value), 0);
        Recalculate();
    }

    private void StatusChanged(ChangeEventArgs e)
    {
        // A null value falls back to "Completed". The select offers only Completed and Pending.
        if (_model is not null) _model.Status = e.Value?.ToString() ?? "Completed";
    }

    private void PaymentStatusChanged(ChangeEventArgs e)
    {
        if (_model is null) return;
        // The payment status decides how TotalCost is divided between RefundedAmount and Balance,
        // so the totals are recalculated.
        _model.PaymentStatus = e.Value?.ToString() ?? "Pending";
        Recalculate();
    }

    private void PaymentTypeChanged(ChangeEventArgs e)
    {
        if (_model is null) return;
        // A multiple select delivers its value as a string array. Each entry is normalized,
        // empties are dropped and case-insensitive duplicates are removed. For example, "cash",
        // "Cash" and "" become one Cash entry, shown in whatever form Normalize returns.
        var selected = (e.Value as string[] ?? [])
            .Select(ReturnPaymentMethods.Normalize)
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var allowed = AvailablePaymentMethods.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An empty selection, or any entry outside AvailablePaymentMethods, is rejected with an
        // error. PaymentType and the splits then stay as they were.
        if (selected.Count == 0 || selected.Any(x => !allowed.Contains(x)))
        {
            _error = "Select at least one valid Payment Type.";
            return;
        }

        _error = string.Empty;
        // The old split list is kept so that amounts, bank accounts and notes already entered
        // carry over to methods that stay selected.
        var prior = _model.PaymentSplits;
        _model.PaymentType = string.Join(", ", selected);
        // Splits follow the order of the selection. A method that was not selected before gets a
        // new split with amount 0, except when it is the only method and the status is Received,
        // in which case it gets the full TotalCost. For example, a Cash split of 50 with Card
        // added gives Cash 50 and Card 0.
        _model.PaymentSplits = selected.Select(x =>
        {
            var existing = prior.FirstOrDefault(y => y.PaymentMethodName.Equals(x, StringComparison.OrdinalIgnoreCase));
            return existing ?? new ReturnPaymentSplit
            {
                PaymentMethodName = x,
                Amount = selected.Count == 1 && _model.PaymentStatus == "Received" ? _model.TotalCost : 0
            };
        }).ToList();
        // Changing the selection can add or remove Bank Transfer account selects in the split
        // panel, so Select2 is started again after the next render.
        _select2NeedsInit = true;
    }

    /// <summary>
    /// Split amounts are not checked against TotalCost here. Negative and unparsable values become
    /// 0.
    /// </summary>
    private void SplitAmountChanged(ReturnPaymentSplit split, ChangeEventArgs e)
        => split.Amount = Math.Max(0, ParseDecimal(e.Value));

    private void SplitBankChanged(ReturnPaymentSplit split, ChangeEventArgs e)
    {
        var value = ParseInt(e.Value);
        // The placeholder option sends 0, which is stored as null so that "no bank account" is
        // kept apart from a real id.
        split.BankAccountId = value > 0 ? value : null;
    }

    private void NoteChanged(ChangeEventArgs e)
    {
        if (_model is not null) _model.Note = e.Value?.ToString();
    }

    /// <summary>
    /// Tax is charged on the gross amount before the discount, and the result cannot go below zero.
    /// For example, 3 × 10.00 = 30.00 gross, minus a 5.00 discount, plus 15% of 30.00 (4.50) gives
    /// 29.50.
    /// </summary>
    private void RecalculateLine(PurchaseReturnLineEditModel line)
    {
        var gross = line.Quantity * line.NetUnitCost;
        line.Subtotal = RoundMoney(Math.Max(gross - line.Discount + (line.Tax / 100m * gross), 0));
    }

    /// <summary>
    /// Every line is recomputed first so the header sum never uses a stale subtotal. The header
    /// then adds ReturnTax as a percentage of that sum, subtracts the header discount and adds
    /// shipping, with a floor of 0.
    /// </summary>
    private void Recalculate()
    {
        if (_model is null) return;
        foreach (var line in _model.Details) RecalculateLine(line);
        var gross = _model.Details.Sum(x => x.Subtotal);
        // For example, lines of 29.50 and 50.00 give 79.50. A 10% return tax adds 7.95, a 2.00
        // discount and 3.00 shipping then give a TotalCost of 88.45.
        _model.TotalCost = RoundMoney(Math.Max(gross + (_model.ReturnTax / 100m * gross) - _model.Discount + _model.ShippingCost, 0));
        // The status comparison is exact and case-sensitive. With Received the whole total counts
        // as refunded and the balance is 0. With any other status nothing is refunded and the
        // whole total is the balance.
        _model.RefundedAmount = _model.PaymentStatus == "Received" ? _model.TotalCost : 0;
        _model.Balance = _model.PaymentStatus == "Received" ? 0 : _model.TotalCost;
    }

    private async Task SaveAsync()
    {
        // Returns at once if nothing is loaded or a save is already running. This blocks a double
        // click from queuing a second save.
        if (_model is null || _saving) return;
        _saving = true;
        _error = string.Empty;

        try
        {
            // The totals are recalculated before validation so the check and the saved figures use
            // current values, even if a handler skipped the update.
            Recalculate();

            // Only new returns must have a positive total and at least one line with quantity of 1
            // or more. Edits go to the service without this check.
            if (!IsEdit)
            {
                if (_model.TotalCost <= 0 || !_model.Details.Any(x => x.Quantity >= 1))
                {
                    _error = "Return quantity must be at least 1 and Total Cost greater than 0.";
                    // Returning inside the try still runs the finally block, so _saving is reset
                    // and the user can submit again.
                    return;
                }
            }

            // The service reports failure through Success and Message and not by throwing. Its
            // message is shown both inline and as an error toast.
            var result = await PurchaseReturnFormLocalService.SaveAsync(_model);
            if (!result.Success)
            {
                _error = result.Message;
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "purchase-return");
                return;
            }

            // The success text depends on the OperationType reported by the service, not on
            // IsEdit.
            await JS.InvokeVoidAsync("mirelinToast.success",
                result.OperationType == "Create" ? "Purchase Return has been saved offline." : "Purchase Return has been updated offline.",
                "Success!", "purchase-return");
            // Navigates only after the success toast call has finished.
            Navigation.NavigateTo("/purchase-returns", false, replace: false);
        }
        catch
        {
            // Exceptions from the service or from JS interop end up here with a generic message.
            // No toast is shown for them.
            _error = "Unable to save Purchase Return.";
        }
        finally
        {
            _saving = false;
        }
    }

    private void Cancel() => Navigation.NavigateTo("/purchase-returns", false, replace: false);

    /// <summary>
    /// Removes the Select2 widgets attached to this form's selects. Any interop failure during
    /// teardown is dropped so disposal itself does not throw.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try { await JS.InvokeVoidAsync("mirelinSelect2.destroy", ".purchase-return-reference-select2"); }
        catch { }
    }

    /// <summary>
    /// Invariant parsing with NumberStyles.Integer returns 0 for empty, decimal or out-of-range
    /// input. For example, "12" gives 12, while "1,000" and "2.5" give 0.
    /// </summary>
    private static int ParseInt(object? value) => int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
    /// <summary>
    /// NumberStyles.Number allows a thousands separator and a decimal point in invariant form. For
    /// example, "1,234.5" gives 1234.5, and "abc" gives 0.
    /// </summary>
    private static decimal ParseDecimal(object? value) => decimal.TryParse(value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : 0;
    /// <summary>
    /// Formats input values with at most two decimals and no trailing zeros. For example, 12.50
    /// becomes "12.5" and 3 becomes "3".
    /// </summary>
    private static string MoneyInput(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounds half away from zero at two places. For example, 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Renders in this order: the page title, the form styles, the header, an optional error alert,
    /// then either the spinner or the form, and last the Select2 style block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, PageTitleText)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, FormStyles);

        // Each region gives a helper its own sequence-number space, so the helpers can start
        // numbering at 0 without clashing with this method.
        builder.OpenRegion(4);
        RenderHeader(builder);
        builder.CloseRegion();

        // The alert is rendered even while loading or when _model is null, so load and permission
        // errors appear in place of the form.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "alert alert-danger");
            builder.AddContent(7, _error);
            builder.CloseElement();
        }

        // When loading has finished and _model is still null, for example after a permission or
        // load failure, only the header and the alert are shown.
        if (_loading)
        {
            builder.AddMarkupContent(8, LoadingMarkup);
        }
        else if (_model is not null)
        {
            builder.OpenRegion(9);
            RenderForm(builder, _model);
            builder.CloseRegion();
        }

        // This style block comes after FormStyles in the document. For rules with the same
        // selector and the same !important weight, its values win, such as the border colour and
        // the rendered line height.
        builder.AddMarkupContent(10, Select2Styles);
    }

    /// <summary>
    /// Draws the title card with a breadcrumb back to the list and a button that leaves through
    /// Cancel. The button does not save.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body px-4 py-3");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");

        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h4");
        builder.AddAttribute(8, "class", "fw-semibold mb-2");
        builder.AddContent(9, PageTitleText);
        builder.CloseElement();
        builder.OpenElement(10, "nav");
        builder.AddAttribute(11, "aria-label", "breadcrumb");
        builder.OpenElement(12, "ol");
        builder.AddAttribute(13, "class", "breadcrumb mb-0");
        builder.AddMarkupContent(14, "<li class=\"breadcrumb-item\"><a href=\"/purchase-returns\" class=\"text-muted text-decoration-none\">Purchase Returns</a></li>");
        builder.OpenElement(15, "li");
        builder.AddAttribute(16, "class", "breadcrumb-item active");
        builder.AddContent(17, IsEdit ? "Edit" : "Create");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "btn btn-light-danger text-danger");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(22, "Return List");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Puts each section in its own region so each helper can keep its own sequence numbers. The
    /// split section is added only when ShowPaymentSplits is true.
    /// </summary>
    private void RenderForm(RenderTreeBuilder builder, PurchaseReturnEditModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card border border-secondary rounded");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body");

        builder.OpenRegion(4);
        RenderReferenceFields(builder, model);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderItemsTable(builder, model);
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderTotalsAndPayment(builder, model);
        builder.CloseRegion();

        if (ShowPaymentSplits)
        {
            builder.OpenRegion(7);
            RenderPaymentSplits(builder, model);
            builder.CloseRegion();
        }

        builder.OpenRegion(8);
        RenderNoteAndActions(builder, model);
        builder.CloseRegion();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the date, supplier and warehouse fields. The two selects carry the class that the
    /// Select2 init and destroy calls target.
    /// </summary>
    private void RenderReferenceFields(RenderTreeBuilder builder, PurchaseReturnEditModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(4, "<label class=\"form-label\">Return Date <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "date");
        builder.AddAttribute(7, "class", "form-control");
        // The date is written as yyyy-MM-dd, the value format that a date input reads.
        builder.AddAttribute(8, "value", model.ReturnDate.ToString("yyyy-MM-dd"));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ReturnDateChanged));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(12, "<label class=\"form-label\">Supplier <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(13, "select");
        builder.AddAttribute(14, "id", "purchaseReturnSupplierSelect2");
        builder.AddAttribute(15, "class", "form-select mirelin-select2 purchase-return-reference-select2");
        builder.AddAttribute(16, "data-placeholder", "-- Search for a Supplier --");
        // Options use each record's ServerId, so SupplierId holds a server id, with 0 meaning the
        // placeholder.
        builder.AddAttribute(17, "value", model.SupplierId);
        builder.AddAttribute(18, "disabled", IsEdit);
        builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SupplierChanged));
        builder.OpenElement(20, "option");
        builder.AddAttribute(21, "value", "0");
        builder.AddContent(22, "-- Search for a Supplier --");
        builder.CloseElement();
        foreach (var supplier in _suppliers)
        {
            builder.OpenElement(23, "option");
            builder.AddAttribute(24, "value", supplier.ServerId);
            builder.AddContent(25, supplier.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(28, "<label class=\"form-label\">Warehouse <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(29, "select");
        builder.AddAttribute(30, "id", "purchaseReturnWarehouseSelect2");
        builder.AddAttribute(31, "class", "form-select mirelin-select2 purchase-return-reference-select2");
        builder.AddAttribute(32, "data-placeholder", "-- Search for a Warehouse --");
        builder.AddAttribute(33, "value", model.WarehouseId);
        builder.AddAttribute(34, "disabled", IsEdit);
        // The async handler is wrapped in an EventCallback so the component re-renders after the
        // change.
        builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, WarehouseChangedAsync));
        builder.OpenElement(36, "option");
        builder.AddAttribute(37, "value", "0");
        builder.AddContent(38, "-- Search for a Warehouse --");
        builder.CloseElement();
        foreach (var warehouse in _warehouses)
        {
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", warehouse.ServerId);
            builder.AddContent(41, warehouse.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the items table with one row per line and a final search row. The search row's
    /// dropdown of hits sits inside its first cell.
    /// </summary>
    private void RenderItemsTable(RenderTreeBuilder builder, PurchaseReturnEditModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-responsive table-responsive-sm mb-4");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "table table-bordered contact-list");
        builder.AddAttribute(4, "id", "purchase-return-items-table");
        builder.AddMarkupContent(5, ItemsTableColumns);
        builder.AddMarkupContent(6, ItemsTableHead);
        builder.OpenElement(7, "tbody");

        // Each line gets its own region so the fixed sequence numbers used inside RenderLine stay
        // valid on every pass of the loop.
        foreach (var line in model.Details)
        {
            builder.OpenRegion(8);
            RenderLine(builder, line);
            builder.CloseRegion();
        }

        builder.OpenElement(9, "tr");
        builder.AddAttribute(10, "class", "purchase-return-product-search-row");
        builder.OpenElement(11, "td");
        builder.OpenElement(12, "input");
        builder.AddAttribute(13, "type", "search");
        builder.AddAttribute(14, "class", "form-control");
        builder.AddAttribute(15, "value", _productSearch);
        // Product search stays disabled until a warehouse is chosen, matching the WarehouseId
        // check in ProductSearchChangedAsync.
        builder.AddAttribute(16, "disabled", model.WarehouseId == 0);
        builder.AddAttribute(17, "placeholder", "Search for a product by name or code");
        builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ProductSearchChangedAsync));
        builder.CloseElement();

        if (_productResults.Count > 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "list-group mt-1 shadow-sm");
            builder.AddAttribute(21, "style", "max-height:240px; overflow-y:auto;");
            foreach (var product in _productResults)
            {
                builder.OpenElement(22, "button");
                builder.AddAttribute(23, "type", "button");
                builder.AddAttribute(24, "class", "list-group-item list-group-item-action d-flex justify-content-between align-items-center");
                // The lambda captures this pass's product, so each button adds its own product.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddProduct(product)));
                builder.OpenElement(26, "span");
                builder.OpenElement(27, "strong");
                builder.AddContent(28, product.Name);
                builder.CloseElement();
                builder.OpenElement(29, "small");
                builder.AddAttribute(30, "class", "text-muted ms-2");
                builder.AddContent(31, product.Code);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "badge bg-light-primary text-primary");
                builder.AddContent(34, "Stock: ");
                builder.AddContent(35, product.AvailableStock.ToString("0.##"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        // Seven empty cells complete the eight columns set by ItemsTableColumns, after the one
        // cell that holds the search box.
        builder.AddMarkupContent(36, "<td></td><td></td><td></td><td></td><td></td><td></td><td></td>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws one line with editable unit cost, quantity, discount and tax. Each input's change
    /// handler gets this line object, and Remove passes the same object to RemoveProduct.
    /// </summary>
    private void RenderLine(RenderTreeBuilder builder, PurchaseReturnLineEditModel line)
    {
        builder.OpenElement(0, "tr");

        builder.OpenElement(1, "td");
        builder.OpenElement(2, "strong");
        builder.AddContent(3, line.ProductName);
        builder.CloseElement();
        if (!string.IsNullOrWhiteSpace(line.ProductCode))
        {
            builder.AddMarkupContent(4, "<br>");
            builder.OpenElement(5, "small");
            builder.AddAttribute(6, "class", "text-muted");
            builder.AddContent(7, line.ProductCode);
            builder.AddContent(8, " ");
            builder.AddContent(9, !string.IsNullOrWhiteSpace(line.UnitName) ? "• " + line.UnitName : "");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(10, "td");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "data-money", "true");
        builder.AddAttribute(13, "type", "number");
        builder.AddAttribute(14, "min", "0");
        builder.AddAttribute(15, "step", "0.01");
        builder.AddAttribute(16, "class", "form-control form-control-sm");
        builder.AddAttribute(17, "value", MoneyInput(line.NetUnitCost));
        builder.AddAttribute(18, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CostChanged(line, e)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "td");
        builder.AddContent(20, line.AvailableStock.ToString("0.##"));
        builder.CloseElement();

        builder.OpenElement(21, "td");
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "type", "number");
        builder.AddAttribute(24, "min", "1");
        builder.AddAttribute(25, "step", "1");
        // The browser maximum is the whole part of the available stock. For example, a stock of
        // 4.5 gives max 4. QuantityChanged enforces only the lower limit of 1.
        builder.AddAttribute(26, "max", Math.Floor(line.AvailableStock));
        builder.AddAttribute(27, "class", "form-control form-control-sm");
        builder.AddAttribute(28, "value", line.Quantity);
        builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => QuantityChanged(line, e)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "td");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "type", "number");
        builder.AddAttribute(33, "min", "0");
        builder.AddAttribute(34, "step", "0.01");
        builder.AddAttribute(35, "class", "form-control form-control-sm");
        builder.AddAttribute(36, "value", MoneyInput(line.Discount));
        builder.AddAttribute(37, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => LineDiscountChanged(line, e)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(38, "td");
        builder.OpenElement(39, "input");
        builder.AddAttribute(40, "type", "number");
        builder.AddAttribute(41, "min", "0");
        builder.AddAttribute(42, "step", "0.01");
        builder.AddAttribute(43, "class", "form-control form-control-sm");
        builder.AddAttribute(44, "value", MoneyInput(line.Tax));
        builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => LineTaxChanged(line, e)));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "td");
        // "N2" uses the current culture, unlike the invariant formats used for the input values.
        builder.AddContent(47, line.Subtotal.ToString("N2"));
        builder.CloseElement();

        builder.OpenElement(48, "td");
        builder.AddAttribute(49, "class", "text-center");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        builder.AddAttribute(52, "class", "btn btn-sm btn-light-danger text-danger");
        builder.AddAttribute(53, "title", "Remove");
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveProduct(line)));
        builder.AddMarkupContent(55, "<i class=\"ti ti-trash\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the tax, discount and shipping inputs, the read-only totals, and the status, payment
    /// status and payment type selects.
    /// </summary>
    private void RenderTotalsAndPayment(RenderTreeBuilder builder, PurchaseReturnEditModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(4, "<label class=\"form-label\">Return Tax (%)</label>");
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "type", "number");
        builder.AddAttribute(7, "min", "0");
        builder.AddAttribute(8, "step", "0.01");
        builder.AddAttribute(9, "class", "form-control");
        builder.AddAttribute(10, "value", MoneyInput(model.ReturnTax));
        builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ReturnTaxChanged));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(14, "<label class=\"form-label\">Discount</label>");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "data-money", "true");
        builder.AddAttribute(17, "type", "number");
        builder.AddAttribute(18, "min", "0");
        builder.AddAttribute(19, "step", "0.01");
        builder.AddAttribute(20, "class", "form-control");
        builder.AddAttribute(21, "value", MoneyInput(model.Discount));
        builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HeaderDiscountChanged));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(25, "<label class=\"form-label\">Shipping Cost</label>");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "data-money", "true");
        builder.AddAttribute(28, "type", "number");
        builder.AddAttribute(29, "min", "0");
        builder.AddAttribute(30, "step", "0.01");
        builder.AddAttribute(31, "class", "form-control");
        builder.AddAttribute(32, "value", MoneyInput(model.ShippingCost));
        builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ShippingChanged));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(36, "<label class=\"form-label\">Total Cost <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(37, "input");
        builder.AddAttribute(38, "type", "text");
        builder.AddAttribute(39, "class", "form-control");
        // Total Cost, Refunded Amount and Balance are read-only because Recalculate derives them.
        // Any typed value would be replaced on the next render.
        builder.AddAttribute(40, "readonly");
        builder.AddAttribute(41, "value", model.TotalCost.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(44, "<label class=\"form-label\">Status <span class=\"text-danger\">*</span></label>");
        builder.OpenElement(45, "select");
        builder.AddAttribute(46, "class", "form-select");
        builder.AddAttribute(47, "value", model.Status);
        builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StatusChanged));
        builder.OpenElement(49, "option");
        builder.AddAttribute(50, "value", "Completed");
        builder.AddContent(51, "Completed");
        builder.CloseElement();
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value", "Pending");
        builder.AddContent(54, "Pending");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(57, "<label class=\"form-label\">Payment Status</label>");
        builder.OpenElement(58, "select");
        builder.AddAttribute(59, "class", "form-select");
        builder.AddAttribute(60, "value", model.PaymentStatus);
        builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PaymentStatusChanged));
        builder.OpenElement(62, "option");
        builder.AddAttribute(63, "value", "Pending");
        builder.AddContent(64, "Pending");
        builder.CloseElement();
        builder.OpenElement(65, "option");
        builder.AddAttribute(66, "value", "Received");
        builder.AddContent(67, "Received");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(70, "<label class=\"form-label\">Payment Type <span class=\"text-danger\">*</span></label>");
        // The multi-select has no value attribute. Each option marks itself selected when its name
        // appears in the model's PaymentType, compared case-insensitively.
        builder.OpenElement(71, "select");
        builder.AddAttribute(72, "id", "purchaseReturnPaymentTypeMulti");
        builder.AddAttribute(73, "class", "form-select mirelin-select2 purchase-return-reference-select2");
        builder.AddAttribute(74, "data-placeholder", "Select one or more payment types");
        // data-require-one is an attribute for the page's script. On the server side the same rule
        // is enforced by the empty-selection check in PaymentTypeChanged.
        builder.AddAttribute(75, "data-require-one", "true");
        builder.AddAttribute(76, "multiple", "multiple");
        builder.AddAttribute(77, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PaymentTypeChanged));
        foreach (var method in AvailablePaymentMethods)
        {
            builder.OpenElement(78, "option");
            builder.AddAttribute(79, "value", method);
            builder.AddAttribute(80, "selected", ReturnPaymentMethods.Split(model.PaymentType).Contains(method, StringComparer.OrdinalIgnoreCase));
            builder.AddContent(81, method);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(84, "<label class=\"form-label\">Refunded Amount</label>");
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "type", "text");
        builder.AddAttribute(87, "class", "form-control");
        builder.AddAttribute(88, "readonly");
        builder.AddAttribute(89, "value", model.RefundedAmount.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "col-md-4 mb-3");
        builder.AddMarkupContent(92, "<label class=\"form-label\">Balance</label>");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "type", "text");
        builder.AddAttribute(95, "class", "form-control");
        builder.AddAttribute(96, "readonly");
        builder.AddAttribute(97, "value", model.Balance.ToString("N2"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws one block per split in the model's order. Only Bank Transfer splits, matched
    /// case-insensitively, get the bank account, reference number and note fields.
    /// </summary>
    private void RenderPaymentSplits(RenderTreeBuilder builder, PurchaseReturnEditModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body py-3");
        builder.AddMarkupContent(4, "<h6 class=\"mb-3 text-primary\">Payment Split Details</h6>");

        foreach (var split in model.PaymentSplits)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "border rounded p-3 mb-3");
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "row g-3");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-md-3");
            builder.OpenElement(11, "label");
            builder.AddAttribute(12, "class", "form-label mb-1 small fw-semibold");
            builder.AddContent(13, split.PaymentMethodName);
            builder.AddContent(14, " Amount");
            builder.CloseElement();
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "data-money", "true");
            builder.AddAttribute(17, "type", "number");
            builder.AddAttribute(18, "min", "0");
            builder.AddAttribute(19, "step", "0.01");
            builder.AddAttribute(20, "class", "form-control");
            builder.AddAttribute(21, "value", split.Amount.ToString("0.00", CultureInfo.InvariantCulture));
            // Uses onchange, so the amount updates once editing ends and the value is reformatted
            // as "0.00" only after the user has finished typing.
            builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SplitAmountChanged(split, args)));
            builder.CloseElement();
            builder.CloseElement();

            if (split.PaymentMethodName.Equals("Bank Transfer", StringComparison.OrdinalIgnoreCase))
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "col-md-4");
                builder.AddMarkupContent(25, "<label class=\"form-label mb-1 small\">Bank Account</label>");
                builder.OpenElement(26, "select");
                builder.AddAttribute(27, "class", "form-select mirelin-select2 purchase-return-reference-select2");
                // A null BankAccountId is shown as 0 so the placeholder option is selected.
                builder.AddAttribute(28, "value", split.BankAccountId.GetValueOrDefault());
                builder.AddAttribute(29, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SplitBankChanged(split, args)));
                builder.OpenElement(30, "option");
                builder.AddAttribute(31, "value", "0");
                builder.AddContent(32, "-- SELECT BANK ACCOUNT --");
                builder.CloseElement();
                foreach (var bankAccount in _bankAccounts)
                {
                    builder.OpenElement(33, "option");
                    builder.AddAttribute(34, "value", bankAccount.ServerId);
                    builder.AddContent(35, bankAccount.DisplayName);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "col-md-2");
                builder.AddMarkupContent(38, "<label class=\"form-label mb-1 small\">Ref No.</label>");
                builder.OpenElement(39, "input");
                builder.AddAttribute(40, "type", "text");
                builder.AddAttribute(41, "maxlength", "100");
                builder.AddAttribute(42, "class", "form-control");
                builder.AddAttribute(43, "value", BindConverter.FormatValue(split.TransactionRefNo));
                // CreateBinder writes the typed text straight into the split.
                // SetUpdatesAttributeName tells the renderer that this event updates the value
                // attribute, giving the same two-way binding as @bind.
                builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => split.TransactionRefNo = value, split.TransactionRefNo));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "col-md-3");
                builder.AddMarkupContent(47, "<label class=\"form-label mb-1 small\">Note</label>");
                builder.OpenElement(48, "input");
                builder.AddAttribute(49, "type", "text");
                builder.AddAttribute(50, "maxlength", "250");
                builder.AddAttribute(51, "class", "form-control");
                builder.AddAttribute(52, "value", BindConverter.FormatValue(split.Note));
                builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, value => split.Note = value, split.Note));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the note textarea and the Submit and Cancel buttons. Submit calls SaveAsync and Cancel
    /// leaves without saving.
    /// </summary>
    private void RenderNoteAndActions(RenderTreeBuilder builder, PurchaseReturnEditModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-md-12");
        builder.AddMarkupContent(4, "<label class=\"form-label\">Note</label>");
        builder.OpenElement(5, "textarea");
        builder.AddAttribute(6, "rows", "4");
        builder.AddAttribute(7, "maxlength", "500");
        builder.AddAttribute(8, "class", "form-control");
        builder.AddAttribute(9, "value", model.Note);
        builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NoteChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex justify-content-end gap-3 mt-4");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "btn btn-primary");
        // The button is disabled while _saving is true and shows a spinner, matching the re-entry
        // guard at the top of SaveAsync.
        builder.AddAttribute(16, "disabled", _saving);
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        if (_saving)
        {
            builder.AddMarkupContent(18, "<span class=\"spinner-border spinner-border-sm me-2\"></span>");
        }
        builder.AddContent(19, "Submit");
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "btn btn-light-danger text-danger");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(24, "Cancel");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shown in place of the form while _loading is true.
    /// </summary>
    private const string LoadingMarkup =
        "<div class=\"card border border-secondary rounded\"><div class=\"card-body d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\"></div></div></div>";

    /// <summary>
    /// Sets one column for each of the eight cells that RenderLine writes, in the same order. Their
    /// widths come from the col-* rules in FormStyles.
    /// </summary>
    private const string ItemsTableColumns = """
        <colgroup><col class="col-product">
            <col class="col-netcost">
            <col class="col-stock">
            <col class="col-qty">
            <col class="col-discount">
            <col class="col-tax">
            <col class="col-subtotal">
            <col class="col-action"></colgroup>
        """;

    /// <summary>
    /// The header order must match the cells in RenderLine: product, unit cost, stock, quantity,
    /// discount, tax percentage, subtotal and action.
    /// </summary>
    private const string ItemsTableHead = """
        <thead class="table-light text-nowrap"><tr><th>Product</th>
            <th style="min-width:125px;">Unit Cost</th>
            <th>Stock</th>
            <th style="min-width:105px;">Qty</th>
            <th style="min-width:120px;">Discount</th>
            <th style="min-width:105px;">VAT %</th>
            <th>Subtotal</th>
            <th class="text-center">Action</th></tr></thead>
        """;

    /// <summary>
    /// Sizes the Select2 widgets that follow this form's selects to a 38px height, keeps the
    /// payment type multi-select on one 38px line, and fixes the items table layout and column
    /// widths.
    /// </summary>
    private const string FormStyles = """
        <style>
            /* Purchase Return entity Select2 fields — match Web form-control UI */
            .purchase-return-reference-select2 + .select2-container {
                width: 100% !important;
            }

            .purchase-return-reference-select2 + .select2-container .select2-selection--single {
                height: 38px !important;
                min-height: 38px !important;
                border: 1px solid #dfe5ef !important;
                border-radius: 7px !important;
                background: #fff !important;
                display: flex !important;
                align-items: center !important;
                box-shadow: none !important;
            }

            .purchase-return-reference-select2 + .select2-container .select2-selection__rendered {
                width: 100% !important;
                height: 100% !important;
                display: flex !important;
                align-items: center !important;
                padding: 0 36px 0 12px !important;
                line-height: normal !important;
                font-size: 14px !important;
                font-weight: 400 !important;
                color: #5a6a85 !important;
                text-decoration: none !important;
            }

            .purchase-return-reference-select2 + .select2-container .select2-selection__placeholder {
                color: #7c8fac !important;
                opacity: 1 !important;
                text-decoration: none !important;
            }

            .purchase-return-reference-select2 + .select2-container .select2-selection__arrow {
                height: 100% !important;
                top: 0 !important;
                right: 8px !important;
                display: flex !important;
                align-items: center !important;
            }

            .purchase-return-reference-select2 + .select2-container--focus .select2-selection--single,
            .purchase-return-reference-select2 + .select2-container--open .select2-selection--single {
                border-color: #5d87ff !important;
                box-shadow: 0 0 0 2px rgba(93, 135, 255, .10) !important;
                outline: none !important;
            }

            .purchase-return-reference-select2:disabled + .select2-container .select2-selection--single,
            .purchase-return-reference-select2 + .select2-container.select2-container--disabled .select2-selection--single {
                background: #f6f8fb !important;
                cursor: not-allowed !important;
            }

            .purchase-return-reference-select2 + .select2-container *,
            .purchase-return-reference-select2 + .select2-container a {
                text-decoration: none !important;
            }

            .select2-container--open .select2-dropdown {
                border: 1px solid #dfe5ef !important;
                border-radius: 7px !important;
                background: #fff !important;
                box-shadow: 0 6px 18px rgba(0, 0, 0, .08) !important;
                overflow: hidden;
            }

            .select2-container--default .select2-search--dropdown {
                padding: 8px !important;
            }

            .select2-container--default .select2-search--dropdown .select2-search__field {
                height: 36px !important;
                border: 1px solid #dfe5ef !important;
                border-radius: 6px !important;
                padding: 6px 10px !important;
                outline: none !important;
            }

            .select2-container--default .select2-results__option {
                padding: 8px 12px !important;
                font-size: 14px !important;
            }

            /* Keep the multi-payment input aligned with the other 38px form fields. */
            #purchaseReturnPaymentTypeMulti + .select2-container {
                width: 100% !important;
                display: block !important;
            }

            #purchaseReturnPaymentTypeMulti + .select2-container .select2-selection--multiple {
                height: 38px !important;
                min-height: 38px !important;
                max-height: 38px !important;
                padding: 0 6px !important;
                overflow: hidden !important;
                border: 1px solid #dfe5ef !important;
                border-radius: 7px !important;
                background: #fff !important;
                box-shadow: none !important;
                display: flex !important;
                align-items: center !important;
            }

            #purchaseReturnPaymentTypeMulti + .select2-container .select2-selection__rendered {
                width: 100% !important;
                height: 36px !important;
                margin: 0 !important;
                padding: 0 !important;
                display: flex !important;
                align-items: center !important;
                flex-wrap: nowrap !important;
                gap: 4px !important;
                overflow: hidden !important;
            }

            #purchaseReturnPaymentTypeMulti + .select2-container .select2-selection__choice {
                float: none !important;
                flex: 0 0 auto !important;
                position: relative !important;
                height: 24px !important;
                line-height: 22px !important;
                margin: 0 !important;
                padding: 0 8px 0 22px !important;
                border: 1px solid #cfd6df !important;
                border-radius: 4px !important;
                background: #f1f3f5 !important;
                color: #495057 !important;
                font-size: .78rem !important;
                white-space: nowrap !important;
            }

            #purchaseReturnPaymentTypeMulti + .select2-container .select2-selection__choice__remove {
                position: absolute !important;
                left: 6px !important;
                top: 50% !important;
                transform: translateY(-50%) !important;
                margin: 0 !important;
                padding: 0 !important;
                border: 0 !important;
                color: #6c757d !important;
                line-height: 1 !important;
            }

            #purchaseReturnPaymentTypeMulti + .select2-container .select2-search--inline {
                float: none !important;
                flex: 1 1 auto !important;
                min-width: 40px !important;
                margin: 0 !important;
            }

            #purchaseReturnPaymentTypeMulti + .select2-container .select2-search__field {
                height: 26px !important;
                margin: 0 !important;
                padding: 2px 0 !important;
            }

            #purchaseReturnPaymentTypeMulti + .select2-container.select2-container--focus .select2-selection--multiple,
            #purchaseReturnPaymentTypeMulti + .select2-container.select2-container--open .select2-selection--multiple {
                border-color: #dfe5ef !important;
                box-shadow: none !important;
            }

            #purchase-return-items-table {
                table-layout: fixed;
                min-width: 1000px;
            }

            #purchase-return-items-table col.col-product { width: 340px; }
            #purchase-return-items-table col.col-netcost { width: 110px; }
            #purchase-return-items-table col.col-stock { width: 100px; }
            #purchase-return-items-table col.col-qty { width: 90px; }
            #purchase-return-items-table col.col-discount { width: 90px; }
            #purchase-return-items-table col.col-tax { width: 80px; }
            #purchase-return-items-table col.col-subtotal { width: 100px; }
            #purchase-return-items-table col.col-action { width: 90px; }

            #purchase-return-items-table .purchase-return-product-search-row input[type="search"] {
                height: 38px;
                width: 100%;
            }
        </style>
        """;

    /// <summary>
    /// Rendered after the form so that, where selectors overlap with FormStyles, these neutral
    /// borders and this text sizing take effect.
    /// </summary>
    private const string Select2Styles = """
        <style>
            /* Purchase Return Select2: neutral border. */
            .purchase-return-reference-select2 + .select2-container {
                width: 100% !important;
            }

            .purchase-return-reference-select2 + .select2-container .select2-selection--single {
                height: 38px !important;
                min-height: 38px !important;
                border: 1px solid #dee2e6 !important;
                border-radius: .375rem !important;
                background: #fff !important;
                box-shadow: none !important;
                outline: none !important;
            }

            .purchase-return-reference-select2 + .select2-container .select2-selection__rendered {
                height: 36px !important;
                line-height: 36px !important;
                padding: 0 34px 0 12px !important;
                color: #212529 !important;
                font-size: .875rem !important;
            }

            .purchase-return-reference-select2 + .select2-container .select2-selection__arrow {
                height: 36px !important;
                top: 1px !important;
                right: 6px !important;
            }

            .purchase-return-reference-select2 + .select2-container--focus .select2-selection--single,
            .purchase-return-reference-select2 + .select2-container--open .select2-selection--single {
                border-color: #dee2e6 !important;
                box-shadow: none !important;
                outline: none !important;
            }

            .select2-container--open .select2-dropdown {
                border: 1px solid #dee2e6 !important;
                border-radius: .375rem !important;
            }

            .select2-container--default .select2-search--dropdown .select2-search__field,
            .select2-container--default .select2-search--dropdown .select2-search__field:focus {
                border: 1px solid #dee2e6 !important;
                border-radius: .375rem !important;
                box-shadow: none !important;
                outline: none !important;
            }
        </style>
        """;
}
