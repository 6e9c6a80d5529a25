/*
 * Creates or edits a purchase: form data comes from PurchaseLocalService and the edited model goes
 * back through its SaveAsync. OnParametersSetAsync loads settings and lookup lists, computes line
 * subtotals, then loads warehouse stock and supplier balance. Later edits pass through
 * RecalculateLine into RecalculateTotal, which for new purchases re-applies the payment status
 * rules and a preview that spends a positive supplier balance before the entered payment.
 * Supplier, warehouse and product pickers are Select2 widgets that call back into JSInvokable
 * methods registered after the first render, and a barcode scanner feeds ProcessBarcodeAsync.
 * OnAfterRenderAsync toasts each error string when it changes, and DisposeAsync tears down the
 * JavaScript side.
 */
namespace Mirelin.Maui.Components.Pages.Purchase;

using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Models.Shared;
using Mirelin.Maui.Services.Purchase;
using Mirelin.Maui.Services.Settings;
using Mirelin.Maui.Services.Stock;

[Route("/purchase/new")]
[Route("/purchase/edit/{LocalId}")]
public class PurchaseUpsert : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Starts true so the first render shows the spinner instead of a form bound to empty defaults.
    /// OnAfterRenderAsync also holds back Select2 initialisation until this turns false.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Load failure message. A non-blank value replaces the whole form with an alert and a back
    /// button, and OnAfterRenderAsync toasts it once.
    /// </summary>
    private string _error = string.Empty;
    /// <summary>
    /// Set by AddSelectedProduct when a pick cannot be added. It is shown as a warning under the
    /// items table and toasted once each time its text changes.
    /// </summary>
    private string _productError = string.Empty;

    /// <summary>
    /// Lookup lists for suppliers, warehouses, payment methods and bank accounts, which the selects
    /// render. The whole object is replaced on load, and supplier searches swap only its Suppliers
    /// list.
    /// </summary>
    private PurchaseFormData _formData = new();
    /// <summary>
    /// The edit model that every input writes into and that SaveAsync receives. It is taken from
    /// the loaded form data's Model in OnParametersSetAsync.
    /// </summary>
    private PurchaseEditModel _model = new();
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Product id chosen in the trailing picker row; 0 means nothing is chosen. The add paths set
    /// it just before AddSelectedProduct and reset it to 0 afterwards.
    /// </summary>
    private int _selectedProductId;
    /// <summary>
    /// Current product search results. AddSelectedProduct looks the chosen id up only in this list,
    /// so a product must be present here before it can become a line. This is why the barcode path
    /// inserts its product first.
    /// </summary>
    private List<PurchaseProductOption> _productOptions = [];
    /// <summary>
    /// Used as the key of the trailing picker row. Incrementing it after an add makes the renderer
    /// drop that row's elements and build fresh ones instead of patching the old select.
    /// </summary>
    private int _productPickerRenderKey;
    /// <summary>
    /// Search text for the product list. LoadProductsAsync passes it to SearchProductsAsync, and
    /// the value is cleared after each successful pick.
    /// </summary>
    private string _productSearch = string.Empty;
    /// <summary>
    /// Stock quantity in the selected warehouse, keyed by product id, for the Stock column. Missing
    /// keys read as 0 through GetAvailableStock, and a warehouse change rebuilds the whole map.
    /// </summary>
    private readonly Dictionary<int, decimal> _availableStockByProduct = [];
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private StockLocalService StockLocalService { get; set; } = null!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = null!;
    [Inject] private PurchaseReferenceLocalService PurchaseReferenceLocalService { get; set; } = null!;
    [Inject] private PurchaseLocalService PurchaseLocalService { get; set; } = null!;
    /// <summary>
    /// Handed to the barcode scanner script so it can call ProcessBarcodeAsync. It is disposed when
    /// the scanner fails to initialise and again in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<PurchaseUpsert>? _barcodeScannerRef;
    /// <summary>
    /// A separate reference given to the Select2 script for the search and selection callbacks. It
    /// has its own failure handling, so a scanner failure does not affect it.
    /// </summary>
    private DotNetObjectReference<PurchaseUpsert>? _select2SearchRef;
    /// <summary>
    /// Set only after mirelinBarcodeScanner.init succeeds. This keeps the scanner from being
    /// initialised a second time.
    /// </summary>
    private bool _barcodeScannerInitialized;

    /// <summary>
    /// Balance of the selected supplier, or 0 when no supplier is chosen. RecalculatePaymentPreview
    /// treats a positive value as advance credit that pays the purchase before any entered payment.
    /// </summary>
    private decimal _supplierBalance;
    private LocalDefaultSetting? _defaultSetting;

    /// <summary>
    /// The four preview values are written only by RecalculatePaymentPreview. They feed the Balance
    /// field and the supplier advance box, so they are stale until that method runs after a change.
    /// </summary>
    private decimal _advanceApplied;
    private decimal _currentPaymentApplied;
    private decimal _projectedPaidAmount;
    private decimal _projectedBalance;

    /// <summary>
    /// Payment validation message. It is shown under the Payment Type select and toasted once per
    /// change.
    /// </summary>
    private string _paymentError = string.Empty;
    /// <summary>
    /// Message from a failed or rejected save. It is shown in the action bar and toasted once per
    /// change.
    /// </summary>
    private string _saveError = string.Empty;
    /// <summary>
    /// The last value of each error string that OnAfterRenderAsync has already handled. A toast
    /// fires only when the current value differs from the stored one, so an error that stays set is
    /// not toasted again on every render.
    /// </summary>
    private string _lastLoadToastError = string.Empty;
    private string _lastProductToastError = string.Empty;
    private string _lastPaymentToastError = string.Empty;
    private string _lastSaveToastError = string.Empty;
    /// <summary>
    /// True while SaveAsync is running. It disables the Submit button, and SavePurchaseAsync
    /// returns at once if it is set, so a second click cannot start a second save.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set whenever the options or visibility of a Select2-backed select may have changed.
    /// OnAfterRenderAsync clears it and re-runs mirelinSelect2.init once, after loading has
    /// finished.
    /// </summary>
    private bool _select2NeedsInit;
    /// <summary>
    /// Text from the hidden supplier search bridge input. It is passed to SearchSuppliersAsync
    /// together with the currently selected supplier id.
    /// </summary>
    private string _supplierSearch = string.Empty;
    /// <summary>
    /// The newest term each Select2 search callback received. A search whose term is no longer the
    /// newest still answers its JavaScript caller, but does not overwrite the stored list.
    /// </summary>
    private string _latestSupplierSelect2Search = string.Empty;
    private string _latestProductSelect2Search = string.Empty;
    /// <summary>
    /// The line open in the edit modal; null hides the modal. The _purchaseEdit fields below are
    /// draft copies. Only SavePurchaseLineEditor writes them back, so Cancel or the close button
    /// discards the edits.
    /// </summary>
    private PurchaseLineEditModel? _editingPurchaseLine;
    private string _purchaseLineEditError = string.Empty;
    private decimal _purchaseEditCost;
    /// <summary>
    /// Draft quantity, kept as a whole number of at least 1 by its change handler. The default of 1
    /// matches the smallest quantity a line may have.
    /// </summary>
    private decimal _purchaseEditQuantity = 1m;
    private decimal _purchaseEditDiscount;
    private decimal _purchaseEditTax;
    private string _purchaseEditSerialNo = string.Empty;

    /// <summary>
    /// Present only for /purchase/edit/{LocalId}. Absent for /purchase/new,
    /// so the same component serves both Add and Edit.
    /// </summary>
    [Parameter]
    public string? LocalId { get; set; }

    /// <summary>
    /// Reads the loaded model's LocalId rather than the route parameter, so it reflects what
    /// GetFormDataAsync returned. Edit mode disables supplier and warehouse, hides the payment
    /// section and skips payment validation.
    /// </summary>
    private bool IsEditMode => !string.IsNullOrWhiteSpace(_model.LocalId);

    /// <summary>
    /// In edit mode, a purchase whose status is Received (any letter case) gets a disabled Status
    /// select, so it cannot be moved back to Pending here.
    /// </summary>
    private bool StatusIsLocked => IsEditMode &&
        string.Equals(_model.Status, "Received", StringComparison.OrdinalIgnoreCase);

    private string PageTitleText => IsEditMode ? "Edit Purchase" : "Add Purchase";

    /// <summary>
    /// True only when exactly one payment type is selected and it is Cash. In this mode no splits
    /// are kept and Paid Amount is typed directly. Any other selection, including Cash plus Card,
    /// uses splits whose sum becomes the paid amount.
    /// </summary>
    private bool IsSimpleCashOnly =>
        _model.SelectedPaymentTypes.Count == 1 &&
        string.Equals(_model.SelectedPaymentTypes[0], "Cash", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hides the Payment Type select while the payment status is Unpaid (any letter case).
    /// </summary>
    private bool IsUnpaidSelected =>
        string.Equals(_model.PaymentStatus, "Unpaid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sum of all split amounts. RecomputeSplitTotal copies it into EnteredPaidAmount, and
    /// ValidatePayment compares the two.
    /// </summary>
    private decimal SplitTotal => _model.PaymentSplits.Sum(x => x.Amount);



    /// <summary>
    /// Runs on first display and again whenever LocalId changes, so it rebuilds all state from
    /// storage. The order matters: line subtotals come before the order total, and the total comes
    /// before the payment rules, because a Paid cash purchase copies TotalCost into the paid
    /// amount.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Reset so that a reload shows the spinner and clears any earlier load error before new
        // data arrives.
        _loading = true;
        _error = string.Empty;

        try
        {
            // Loaded first because FormatMoney passes this setting to the formatting service for
            // every amount on the page.
            _defaultSetting = await DefaultSettingLocalService.GetAsync();

            // LocalId is null on the /purchase/new route. A null result means nothing matched,
            // which only makes sense for an edit id.
            var formData = await PurchaseLocalService.GetFormDataAsync(LocalId);

            if (formData == null)
            {
                _error = "Purchase Order not found.";
                // Returning here still runs the finally block, so _loading turns false and the
                // error branch renders.
                return;
            }

            _formData = formData;
            _model = formData.Model;

            // RecalculateLineOnly refreshes each subtotal without touching the total or payment
            // state. The total is then computed once, instead of once per line.
            foreach (var line in _model.Details)
            {
                RecalculateLineOnly(line);
            }

            // For a new purchase this already applies the payment rules, but the supplier balance
            // and default payment type are not set yet. That is why the rules and the preview run
            // again at the end of the block below.
            RecalculateTotal();

            // Stock needs the WarehouseId of the loaded model. Products are searched with the
            // current search text, which starts empty.
            await RefreshAvailableStocksAsync();
            await LoadProductsAsync();

            // A missing supplier leaves the balance as it was, which is 0 on first load.
            if (_model.SupplierId > 0)
            {
                _supplierBalance = await PurchaseReferenceLocalService.GetSupplierBalanceAsync(_model.SupplierId);
            }

            // New purchases default to Cash when no type is selected. PaymentType holds the types
            // joined with ", ", for example "Cash, Card". With Cash alone the splits are cleared
            // and a Paid status copies the total into the paid amount.
            if (!IsEditMode)
            {
                if (_model.SelectedPaymentTypes.Count == 0)
                {
                    _model.SelectedPaymentTypes.Add("Cash");
                }

                _model.PaymentType = string.Join(", ", _model.SelectedPaymentTypes);
                SynchronizePaymentSplits();
                ApplyPaymentStatusRules();
                RecalculatePaymentPreview();
            }
        }
        catch
        {
            _error = "Unable to load Purchase form.";
        }
        finally
        {
            // Both steps run even after an error or an early return, so the spinner always ends
            // and the Select2 widgets are rebuilt against whatever rendered.
            _loading = false;
            _select2NeedsInit = true;
        }
    }

    /// <summary>
    /// An empty or non-numeric value, including the placeholder "0", sets SupplierId to 0 and the
    /// balance to 0. The preview is recomputed because the balance decides how much advance is
    /// applied.
    /// </summary>
    private async Task SupplierChanged(ChangeEventArgs args)
    {
        _model.SupplierId = int.TryParse(args.Value?.ToString(), out var supplierId)
            ? supplierId
            : 0;

        _supplierBalance = _model.SupplierId <= 0
            ? 0m
            : await PurchaseReferenceLocalService.GetSupplierBalanceAsync(_model.SupplierId);

        RecalculatePaymentPreview();
    }

    /// <summary>
    /// While typing in the Select2 search box, refresh the locally stored
    /// supplier catalog without changing the selected supplier.
    /// </summary>
    private async Task SupplierSearchChangedAsync(ChangeEventArgs args)
    {
        // A null value becomes an empty search, and the results are capped at 50.
        _supplierSearch = args.Value?.ToString() ?? string.Empty;

        _formData.Suppliers = await PurchaseLocalService.SearchSuppliersAsync(
            _supplierSearch,
            50,
            _model.SupplierId);
    }

    /// <summary>
    /// Registered in OnAfterRenderAsync as the search source of the supplier Select2. The term is
    /// recorded before the await. If "ab" and then "abc" are searched and "ab" finishes last, its
    /// results go back to its caller but do not replace the stored list. Ids are the invariant
    /// ServerId strings, matching the option values the select renders.
    /// </summary>
    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchSuppliersForSelect2Async(string term)
    {
        term ??= string.Empty;
        _latestSupplierSelect2Search = term;

        var suppliers = await PurchaseLocalService.SearchSuppliersAsync(term, 50, _model.SupplierId);

        if (string.Equals(_latestSupplierSelect2Search, term, StringComparison.Ordinal))
        {
            _formData.Suppliers = suppliers;
        }

        return suppliers
            .Select(s => new Select2ResultDto
            {
                Id = s.ServerId.ToString(CultureInfo.InvariantCulture),
                Text = $"{s.Name} ({s.PhoneNumber})"
            })
            .ToList();
    }

    /// <summary>
    /// Product counterpart of the supplier search, capped at 25 results. Replacing _productOptions
    /// only for the newest term keeps AddSelectedProduct's lookup in line with what the dropdown
    /// last showed.
    /// </summary>
    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchProductsForSelect2Async(string term)
    {
        term ??= string.Empty;
        _latestProductSelect2Search = term;

        var products = await PurchaseLocalService.SearchProductsAsync(term, 25);
        if (string.Equals(_latestProductSelect2Search, term, StringComparison.Ordinal))
        {
            _productOptions = products;
        }

        return products
            .Select(p => new Select2ResultDto
            {
                Id = p.ProductId.ToString(CultureInfo.InvariantCulture),
                Text = p.DisplayName
            })
            .ToList();
    }

    /// <summary>
    /// Called from the Select2 script when a supplier is picked. Calls that arrive through
    /// JavaScript interop do not re-render the component on their own, so StateHasChanged is queued
    /// through InvokeAsync on the renderer's context.
    /// </summary>
    [JSInvokable]
    public async Task SelectSupplierForSelect2Async(string selectedId)
    {
        await SupplierChanged(new ChangeEventArgs { Value = selectedId });
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task SelectWarehouseForSelect2Async(string selectedId)
    {
        // An id that does not parse becomes 0, which makes the stock refresh clear every stock
        // figure.
        _model.WarehouseId = int.TryParse(selectedId, out var warehouseId) ? warehouseId : 0;
        await WarehouseChangedAsync();
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task SelectProductForSelect2Async(string selectedId)
    {
        await PurchaseProductPickerChangedAsync(new ChangeEventArgs { Value = selectedId });
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The only warehouse-specific work is reloading stock for the lines already in the table.
    /// </summary>
    private async Task WarehouseChangedAsync()
    {
        await RefreshAvailableStocksAsync();
    }

    /// <summary>
    /// The map is cleared first so figures from a previous warehouse never survive. With no
    /// warehouse every line shows 0. Otherwise each distinct product is queried one after another.
    /// </summary>
    private async Task RefreshAvailableStocksAsync()
    {
        _availableStockByProduct.Clear();

        if (_model.WarehouseId <= 0)
        {
            return;
        }

        foreach (var productId in _model.Details.Select(x => x.ProductId).Distinct())
        {
            _availableStockByProduct[productId] =
                await StockLocalService.GetWarehouseQuantityAsync(productId, _model.WarehouseId);
        }
    }

    /// <summary>
    /// Used after adding a single line. An invalid product or missing warehouse stores 0
    /// explicitly, so the column shows 0.00 rather than an older figure.
    /// </summary>
    private async Task RefreshAvailableStockAsync(int productId)
    {
        if (productId <= 0 || _model.WarehouseId <= 0)
        {
            _availableStockByProduct[productId] = 0m;
            return;
        }

        _availableStockByProduct[productId] =
            await StockLocalService.GetWarehouseQuantityAsync(productId, _model.WarehouseId);
    }

    /// <summary>
    /// Returns 0 for products never looked up, such as all lines before a warehouse is chosen.
    /// </summary>
    private decimal GetAvailableStock(int productId)
    {
        return _availableStockByProduct.TryGetValue(productId, out var quantity)
            ? quantity
            : 0m;
    }

    /// <summary>
    /// Always invariant with two decimals and grouping, for example 1234.5 gives "1,234.50". It
    /// does not use the money format from the settings.
    /// </summary>
    private static string FormatStockQuantity(decimal quantity)
    {
        return quantity.ToString("#,##0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Fired by the hidden product search bridge input. The pending selection is cleared so a stale
    /// id cannot be added from a new result list.
    /// </summary>
    private async Task ProductSearchChanged(ChangeEventArgs args)
    {
        _productSearch = args.Value?.ToString() ?? string.Empty;
        _selectedProductId = 0;
        await LoadProductsAsync();
    }

    /// <summary>
    /// Replaces the option list, so the Select2 widget must be rebuilt to show it.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        _productOptions = await PurchaseLocalService.SearchProductsAsync(_productSearch, 25);
        _select2NeedsInit = true;
    }



    /// <summary>
    /// Live subtotal for the edit modal, computed from the drafts with each input floored at its
    /// minimum. For example, quantity 2.7 becomes 2, and with cost 50, discount 10 and VAT 5 the
    /// gross is 100, giving 100 − 10 + 5 = 95.00. A discount larger than the gross yields 0.00.
    /// </summary>
    private decimal PurchaseEditSubtotal
    {
        get
        {
            var qty = Math.Max(Math.Truncate(_purchaseEditQuantity), 1);
            var cost = Math.Max(_purchaseEditCost, 0m);
            var gross = qty * cost;
            var subtotal = gross
                           - Math.Max(_purchaseEditDiscount, 0m)
                           + (Math.Max(_purchaseEditTax, 0m) / 100m) * gross;
            return RoundMoney(Math.Max(subtotal, 0m));
        }
    }

    /// <summary>
    /// A blank or placeholder value is ignored. After an add attempt, even one that set
    /// _productError, the picker is reset: empty search, a new row key so the select is rebuilt,
    /// and a reloaded product list.
    /// </summary>
    private async Task PurchaseProductPickerChangedAsync(ChangeEventArgs args)
    {
        _selectedProductId = int.TryParse(args.Value?.ToString(), out var id) ? id : 0;
        if (_selectedProductId <= 0)
        {
            return;
        }
        await AddSelectedProduct();
        _selectedProductId = 0;
        _productSearch = string.Empty;
        _productPickerRenderKey++;
        await LoadProductsAsync();
        _select2NeedsInit = true;
    }

    /// <summary>
    /// Backs the plus button in the trailing row. It opens the product Select2 dropdown through the
    /// script instead of adding an empty line.
    /// </summary>
    private async Task OpenPurchaseProductPickerAsync()
    {
        await JS.InvokeVoidAsync("mirelinSelect2.open", "#purchaseProductResultSelect2");
    }

    private async Task EmptyPurchaseRowEditAsync()
    {
        await JS.InvokeVoidAsync("mirelinToast.info", "Please select a product for this row first.", string.Empty, "purchase");
    }

    private async Task ClearPurchaseProductPicker()
    {
        _selectedProductId = 0;
        _productSearch = string.Empty;
        _productError = string.Empty;
        await LoadProductsAsync();
        _select2NeedsInit = true;
    }

    /// <summary>
    /// Copies the line into the drafts with the same floors the editor enforces, so the modal opens
    /// with valid numbers. For example, a stored quantity of 0 or 0.4 shows as 1, and a null serial
    /// number shows as empty.
    /// </summary>
    private void OpenPurchaseLineEditor(PurchaseLineEditModel line)
    {
        _editingPurchaseLine = line;
        _purchaseLineEditError = string.Empty;
        _purchaseEditCost = Math.Max(line.NetUnitCost, 0m);
        _purchaseEditQuantity = Math.Max(Math.Truncate(line.Quantity), 1m);
        _purchaseEditDiscount = Math.Max(line.Discount, 0m);
        _purchaseEditTax = Math.Max(line.Tax, 0m);
        _purchaseEditSerialNo = line.SerialNo ?? string.Empty;
    }

    /// <summary>
    /// The drafts are left as they are; the next open overwrites them from the chosen line.
    /// </summary>
    private void ClosePurchaseLineEditor()
    {
        _editingPurchaseLine = null;
        _purchaseLineEditError = string.Empty;
    }

    /// <summary>
    /// Unparsable input keeps the previous cost because the current value is the fallback, and a
    /// negative cost becomes 0.
    /// </summary>
    private void PurchaseEditCostChanged(ChangeEventArgs args)
    {
        _purchaseEditCost = Math.Max(ParseDecimal(args.Value, _purchaseEditCost), 0m);
    }

    private void PurchaseEditQuantityChanged(ChangeEventArgs args)
    {
        // Falls back to 1, drops the fraction, then floors at 1. For example "3.9" gives 3, and
        // "-2" or "0.5" gives 1.
        _purchaseEditQuantity = Math.Max(Math.Truncate(ParseDecimal(args.Value, 1m)), 1m);
    }

    private void PurchaseEditDiscountChanged(ChangeEventArgs args)
    {
        // Unparsable input and negative values both become 0. The discount is an amount, not a
        // percentage.
        _purchaseEditDiscount = Math.Max(ParseDecimal(args.Value, 0m), 0m);
    }

    private void PurchaseEditTaxChanged(ChangeEventArgs args)
    {
        // VAT percentage. Unparsable input and negative values become 0, with no upper limit.
        _purchaseEditTax = Math.Max(ParseDecimal(args.Value, 0m), 0m);
    }

    /// <summary>
    /// Writes the drafts back onto the line, trims the serial number, then recalculates the line,
    /// which also updates the order total and payment state, and finally closes the modal.
    /// </summary>
    private void SavePurchaseLineEditor()
    {
        if (_editingPurchaseLine == null)
        {
            return;
        }

        if (_purchaseEditQuantity < 1m)
        {
            _purchaseLineEditError = "Quantity must be at least 1.";
            return;
        }

        _editingPurchaseLine.NetUnitCost = Math.Max(_purchaseEditCost, 0m);
        _editingPurchaseLine.Quantity = Math.Max(Math.Truncate(_purchaseEditQuantity), 1m);
        _editingPurchaseLine.Discount = Math.Max(_purchaseEditDiscount, 0m);
        _editingPurchaseLine.Tax = Math.Max(_purchaseEditTax, 0m);
        _editingPurchaseLine.SerialNo = _purchaseEditSerialNo.Trim();
        RecalculateLine(_editingPurchaseLine);
        ClosePurchaseLineEditor();
    }

    /// <summary>
    /// Called by the barcode scanner script. A warehouse is required first. The code is trimmed and
    /// must match a product code exactly. A product already in the table gains one unit instead of
    /// a second line; otherwise it is added exactly as if picked in the dropdown.
    /// </summary>
    [JSInvokable]
    public async Task ProcessBarcodeAsync(string code)
    {
        code = (code ?? string.Empty).Trim();

        if (_model.WarehouseId <= 0)
        {
            await JS.InvokeVoidAsync("mirelinToast.warning", "Please select a warehouse before scanning.", string.Empty, "purchase");
            return;
        }

        var product = await PurchaseLocalService.GetProductByExactCodeAsync(code);
        if (product is null)
        {
            await JS.InvokeVoidAsync("mirelinToast.error", $"No product found for barcode: {code}", string.Empty, "purchase");
            return;
        }

        var existing = _model.Details.FirstOrDefault(x => x.ProductId == product.ProductId);
        if (existing is not null)
        {
            // The quantity is made whole and at least 1 before the increment, so 2.5 becomes 3 and
            // 0 becomes 2.
            var currentQty = Math.Max(Math.Truncate(existing.Quantity), 1);
            existing.Quantity = currentQty + 1;
            RecalculateLine(existing);
            await InvokeAsync(StateHasChanged);
            await JS.InvokeVoidAsync("mirelinToast.success", $"Qty updated → {product.Name} - {product.Code}", string.Empty, "purchase", 1000);
            return;
        }

        // AddSelectedProduct only searches _productOptions, so a scanned product missing from the
        // current search results is inserted there first.
        if (!_productOptions.Any(x => x.ProductId == product.ProductId))
        {
            _productOptions.Add(product);
        }

        _selectedProductId = product.ProductId;
        await AddSelectedProduct();
        _selectedProductId = 0;
        _productSearch = string.Empty;
        _productPickerRenderKey++;
        await LoadProductsAsync();
        _select2NeedsInit = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The checks run in order: nothing chosen, already a line, not in the current options. Each
    /// sets _productError and stops, so a product appears at most once in Details.
    /// </summary>
    private async Task AddSelectedProduct()
    {
        _productError = string.Empty;

        if (_selectedProductId <= 0)
        {
            _productError = "Please select a Product.";
            return;
        }

        if (_model.Details.Any(x => x.ProductId == _selectedProductId))
        {
            _productError = "This product is already in the table!";
            return;
        }

        var product = _productOptions
            .FirstOrDefault(x => x.ProductId == _selectedProductId);

        if (product == null)
        {
            _productError = "Product not found.";
            return;
        }

        // A new line starts at one unit of the product's stored cost, with no discount or VAT. Its
        // subtotal equals that cost until RecalculateLine rounds it.
        var line = new PurchaseLineEditModel
        {
            ProductId = product.ProductId,
            ProductName = product.Name,
            ProductCode = product.Code,
            UnitName = product.UnitName,

            NetUnitCost = product.ProductCost,
            Quantity = 1m,
            Discount = 0m,
            Tax = 0m,
            Subtotal = product.ProductCost
        };

        // The line is added before stock lookup and recalculation, so the new order total includes
        // it.
        _model.Details.Add(line);
        await RefreshAvailableStockAsync(line.ProductId);
        RecalculateLine(line);

        _selectedProductId = 0;

        await JS.InvokeVoidAsync(
            "mirelinToast.success",
            $"{product.Name} added!",
            "Success!",
            "purchase");
    }


    /// <summary>
    /// Lines are found by their LocalId. The product's stock entry can be dropped because
    /// AddSelectedProduct keeps each product on at most one line. Nothing happens, and no toast
    /// appears, when no line matches.
    /// </summary>
    private async Task RemoveProduct(string lineLocalId)
    {
        var line = _model.Details.FirstOrDefault(x => x.LocalId == lineLocalId);

        if (line != null)
        {
            _model.Details.Remove(line);
            _availableStockByProduct.Remove(line.ProductId);
            RecalculateTotal();

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Product removed.",
                "Success!",
                "purchase");
        }
    }

    /// <summary>
    /// Leaves the page without saving; unsaved edits are not kept.
    /// </summary>
    private void BackToList()
    {
        Navigation.NavigateTo("/purchase");
    }

    /// <summary>
    /// Before settings finish loading, _defaultSetting is null and is passed through as it is.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService.FormatMoney(amount, _defaultSetting);
    }

    private void NetUnitCostChanged(PurchaseLineEditModel line, ChangeEventArgs args)
    {
        line.NetUnitCost = ParseDecimal(args.Value, 0m);
        RecalculateLine(line);
    }

    /// <summary>
    /// Called on every keystroke in a row's quantity box. Unparsable text gives 1, anything below 1
    /// becomes 1, and fractions are dropped, so "4.8" gives 4 and "0.5" gives 1.
    /// </summary>
    private void QuantityChanged(PurchaseLineEditModel line, ChangeEventArgs args)
    {
        var qty = ParseDecimal(args.Value, 1m);

        if (qty < 1m)
        {
            qty = 1m;
        }

        qty = Math.Truncate(qty);

        if (qty < 1m)
            qty = 1m;

        line.Quantity = qty;

        RecalculateLine(line);
    }

    private void LineDiscountChanged(PurchaseLineEditModel line, ChangeEventArgs args)
    {
        line.Discount = ParseDecimal(args.Value, 0m);

        RecalculateLine(line);
    }

    private void LineTaxChanged(PurchaseLineEditModel line, ChangeEventArgs args)
    {
        line.Tax = ParseDecimal(args.Value, 0m);

        RecalculateLine(line);
    }


    /// <summary>
    /// The discount is an amount and VAT is a percentage of the gross before the discount. For
    /// example, 3 units at 19.99 with discount 5 and VAT 7.5 give a gross of 59.97, VAT of 4.49775
    /// and 59.46775, rounded to 59.47. Quantity is floored at 1 here but not truncated.
    /// </summary>
    private void RecalculateLine(PurchaseLineEditModel line)
    {
        var qty = line.Quantity < 1m ? 1m : line.Quantity;
        line.Quantity = qty;

        decimal gross = qty * line.NetUnitCost;
        decimal subtotal = gross
                           - line.Discount
                           + (line.Tax / 100m) * gross;

        line.Subtotal = RoundMoney(subtotal);

        // Every line change therefore also refreshes the order total and, for new purchases, the
        // payment state.
        RecalculateTotal();
    }

    /// <summary>
    /// The value is taken as typed, including negatives. Only the final total is floored at 0.
    /// </summary>
    private void OrderTaxChanged(ChangeEventArgs args)
    {
        _model.OrderTax = ParseDecimal(args.Value, 0m);
        RecalculateTotal();
    }

    private void OrderDiscountChanged(ChangeEventArgs args)
    {
        _model.Discount = ParseDecimal(args.Value, 0m);
        RecalculateTotal();
    }

    private void ShippingCostChanged(ChangeEventArgs args)
    {
        _model.ShippingCost = ParseDecimal(args.Value, 0m);
        RecalculateTotal();
    }

    /// <summary>
    /// Order VAT applies to the sum of the line subtotals, before the order discount, and shipping
    /// is added last. For example, lines of 100 and 50 with 10% VAT, discount 20 and shipping 5
    /// give 150 + 15 − 20 + 5 = 150. A discount of 200 instead gives −30, which floors to 0.
    /// </summary>
    private void RecalculateTotal()
    {
        var subtotal = _model.Details.Sum(x => x.Subtotal);

        var total = subtotal
                    + (_model.OrderTax / 100m) * subtotal
                    - _model.Discount
                    + _model.ShippingCost;

        _model.TotalCost = RoundMoney(total < 0m ? 0m : total);

        // In edit mode the payment section is hidden, so payment state is left as loaded.
        if (!IsEditMode)
        {
            ApplyPaymentStatusRules();
            RecalculatePaymentPreview();
        }
    }

    /// <summary>
    /// Null, empty or whitespace input returns the fallback, as does text that does not parse.
    /// Invariant culture with NumberStyles.Number accepts "1,234.5" as 1234.5 whatever the device's
    /// locale is.
    /// </summary>
    private static decimal ParseDecimal(object? value, decimal fallback)
    {
        var raw = value?.ToString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        return decimal.TryParse(
            raw,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out var result)
            ? result
            : fallback;
    }

    /// <summary>
    /// Two decimals with midpoints rounded away from zero: 2.345 gives 2.35 and −2.345 gives −2.35,
    /// where banker's rounding would give 2.34.
    /// </summary>
    private static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Uses the invariant '.', no grouping and no trailing zeros, so number inputs receive a value
    /// they can parse. For example 12.50 gives "12.5" and 3.00 gives "3".
    /// </summary>
    private static string ToInputNumber(decimal value) => value.ToString("0.####################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Same formula as RecalculateLine but without the total and payment updates. Loading uses it
    /// for every line and then computes the total once.
    /// </summary>
    private static void RecalculateLineOnly(PurchaseLineEditModel line)
    {
        var qty = line.Quantity < 1m ? 1m : line.Quantity;
        line.Quantity = qty;
        var gross = qty * line.NetUnitCost;
        var subtotal = gross - line.Discount + (line.Tax / 100m) * gross;
        line.Subtotal = RoundMoney(subtotal);
    }

    /// <summary>
    /// Comparison ignores letter case, so "cash" and "Cash" count as the same selection.
    /// </summary>
    private bool IsPaymentTypeSelected(string paymentMethodName)
        => _model.SelectedPaymentTypes.Any(x => string.Equals(x, paymentMethodName, StringComparison.OrdinalIgnoreCase));

    private static string PaymentMethodInputId(int id) => $"purchase-payment-method-{id}";

    private void PaymentMethodChanged(string paymentMethodName, ChangeEventArgs args)
    {
        _paymentError = string.Empty;

        if (args.Value is bool selected && selected)
        {
            if (!IsPaymentTypeSelected(paymentMethodName))
            {
                _model.SelectedPaymentTypes.Add(paymentMethodName);
            }
        }
        else
        {
            _model.SelectedPaymentTypes.RemoveAll(x =>
                string.Equals(x, paymentMethodName, StringComparison.OrdinalIgnoreCase));
        }

        SynchronizePaymentSplits();
        _model.PaymentType = string.Join(", ", _model.SelectedPaymentTypes);
        ApplyPaymentStatusRules();
        RecalculatePaymentPreview();
        _select2NeedsInit = true;
    }

    /// <summary>
    /// The multi-select sends its values as a string array. Blanks are removed, values are trimmed
    /// and duplicates that differ only in case are dropped. An empty result is refused, leaving the
    /// model untouched, and the widget is marked for a rebuild from the unchanged model.
    /// </summary>
    private void PaymentTypesChanged(ChangeEventArgs args)
    {
        _paymentError = string.Empty;

        var selected = (args.Value as string[] ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (selected.Count == 0)
        {
            _paymentError = "At least one payment type must be selected.";
            _select2NeedsInit = true;
            return;
        }

        _model.SelectedPaymentTypes.Clear();
        _model.SelectedPaymentTypes.AddRange(selected);

        // The splits are synchronised before PaymentType is joined, and the status rules run
        // before the preview, because the rules can change the paid amount the preview reads.
        SynchronizePaymentSplits();
        _model.PaymentType = string.Join(", ", _model.SelectedPaymentTypes);
        ApplyPaymentStatusRules();
        RecalculatePaymentPreview();
        _select2NeedsInit = true;
    }

    /// <summary>
    /// With Cash alone there are no splits. Otherwise splits for deselected methods are removed and
    /// each newly selected method gets a split of 0 appended, while the others keep their amounts.
    /// For example, Cash 30, Card 20 and Bank 10 with Bank deselected leave a paid amount of 50.
    /// </summary>
    private void SynchronizePaymentSplits()
    {
        if (IsSimpleCashOnly)
        {
            _model.PaymentSplits.Clear();
            return;
        }

        var selected = new HashSet<string>(
            _model.SelectedPaymentTypes,
            StringComparer.OrdinalIgnoreCase);

        _model.PaymentSplits.RemoveAll(x => !selected.Contains(x.PaymentMethodName));

        foreach (var methodName in _model.SelectedPaymentTypes)
        {
            if (!_model.PaymentSplits.Any(x =>
                    string.Equals(x.PaymentMethodName, methodName, StringComparison.OrdinalIgnoreCase)))
            {
                _model.PaymentSplits.Add(new PurchasePaymentSplitEditModel
                {
                    PaymentMethodName = methodName,
                    Amount = 0m
                });
            }
        }

        RecomputeSplitTotal();
    }

    /// <summary>
    /// A null value is treated as Paid. The rules then set the paid amount, and the widgets are
    /// rebuilt because the Payment Type select appears or disappears with Unpaid.
    /// </summary>
    private void PaymentStatusChanged(ChangeEventArgs args)
    {
        _model.PaymentStatus = args.Value?.ToString() ?? "Paid";
        ApplyPaymentStatusRules();
        RecalculatePaymentPreview();
        _select2NeedsInit = true;
    }

    /// <summary>
    /// Paid with Cash alone copies the total into the paid amount. Paid with splits keeps the split
    /// sum, and Partial changes nothing here. Since RecalculateTotal calls this, a Paid cash
    /// purchase keeps its paid amount in step with the total.
    /// </summary>
    private void ApplyPaymentStatusRules()
    {
        var status = _model.PaymentStatus;

        if (string.Equals(status, "Paid", StringComparison.OrdinalIgnoreCase))
        {
            if (IsSimpleCashOnly)
            {
                _model.EnteredPaidAmount = _model.TotalCost;
            }
        }

        // Unpaid resets the paid amount to 0 and clears all splits. The selection falls back to
        // the Cash method, using the name from the method list, and to no type at all when the
        // list has no Cash.
        if (string.Equals(status, "Unpaid", StringComparison.OrdinalIgnoreCase))
        {
            _model.EnteredPaidAmount = 0m;

            var defaultMethod = _formData.PaymentMethods.FirstOrDefault(x =>
                string.Equals(x.PaymentMethodName, "Cash", StringComparison.OrdinalIgnoreCase));

            _model.SelectedPaymentTypes.Clear();
            _model.PaymentSplits.Clear();

            if (defaultMethod != null)
            {
                _model.SelectedPaymentTypes.Add(defaultMethod.PaymentMethodName);
                _model.PaymentType = defaultMethod.PaymentMethodName;
            }
            else
            {
                _model.PaymentType = string.Empty;
            }

            _select2NeedsInit = true;
        }

        // When no types remain, the split sum of the now empty split list sets the paid amount to
        // 0.
        if (!IsSimpleCashOnly)
        {
            RecomputeSplitTotal();
        }
    }

    /// <summary>
    /// Only takes effect with Cash alone, where the input is editable. The value is kept between 0
    /// and the current total and rounded to cents; for example, 150 typed against a total of 120 is
    /// stored as 120. The payment status itself is not changed.
    /// </summary>
    private void EnteredPaidAmountChanged(ChangeEventArgs args)
    {
        if (!IsSimpleCashOnly)
        {
            return;
        }

        var value = ParseDecimal(args.Value, 0m);

        if (value < 0m)
        {
            value = 0m;
        }

        if (value > _model.TotalCost)
        {
            value = _model.TotalCost;
        }

        _model.EnteredPaidAmount = RoundMoney(value);
        RecalculatePaymentPreview();
    }

    /// <summary>
    /// A negative amount becomes 0, and any other amount is rounded to cents with no cap at the
    /// total. The paid amount is then recomputed as the split sum before the preview runs.
    /// </summary>
    private void SplitAmountChanged(
        PurchasePaymentSplitEditModel split,
        ChangeEventArgs args)
    {
        var value = ParseDecimal(args.Value, 0m);
        split.Amount = value < 0m ? 0m : RoundMoney(value);
        RecomputeSplitTotal();
        RecalculatePaymentPreview();
    }

    /// <summary>
    /// The placeholder "0", a non-positive id or unparsable text all clear the bank account to
    /// null, which ValidatePayment rejects for bank transfer rows.
    /// </summary>
    private void SplitBankChanged(
        PurchasePaymentSplitEditModel split,
        ChangeEventArgs args)
    {
        if (int.TryParse(args.Value?.ToString(), out var bankAccountId) &&
            bankAccountId > 0)
        {
            split.BankAccountId = bankAccountId;
        }
        else
        {
            split.BankAccountId = null;
        }
    }

    /// <summary>
    /// With Cash alone the paid amount is typed by the user, so it must not be replaced by the sum
    /// of a split list that is empty.
    /// </summary>
    private void RecomputeSplitTotal()
    {
        if (IsSimpleCashOnly)
        {
            return;
        }

        _model.EnteredPaidAmount = RoundMoney(SplitTotal);
    }

    /// <summary>
    /// A positive supplier balance is applied first, up to the total, and the entered payment
    /// covers at most what remains. For example, total 500, balance 200 and entered 400 give 200
    /// from the advance, 300 from the payment, 500 paid and a balance of 0. A negative supplier
    /// balance applies nothing.
    /// </summary>
    private void RecalculatePaymentPreview()
    {
        _advanceApplied = Math.Max(_supplierBalance, 0m);
        var total = Math.Max(_model.TotalCost, 0m);

        _advanceApplied = Math.Min(_advanceApplied, total);

        var remainingAfterAdvance = total - _advanceApplied;
        var entered = Math.Max(_model.EnteredPaidAmount, 0m);

        _currentPaymentApplied = Math.Min(entered, remainingAfterAdvance);

        _projectedPaidAmount = RoundMoney(_advanceApplied + _currentPaymentApplied);
        _projectedBalance = RoundMoney(Math.Max(total - _projectedPaidAmount, 0m));
    }

    private string ProjectedPaymentStatus
    {
        get
        {
            if (_projectedBalance == 0m)
            {
                return "Paid";
            }

            if (_projectedPaidAmount > 0m)
            {
                return "Partial";
            }

            return "Unpaid";
        }
    }

    /// <summary>
    /// Returns the first problem found or null. The type check comes before the Unpaid exemption,
    /// so an Unpaid purchase still needs at least one selected type. Cash alone needs nothing more.
    /// </summary>
    private string? ValidatePayment()
    {
        if (IsEditMode)
        {
            return null;
        }

        if (_model.SelectedPaymentTypes.Count == 0)
        {
            return "Please select a Payment Type.";
        }

        if (string.Equals(_model.PaymentStatus, "Unpaid", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (IsSimpleCashOnly)
        {
            return null;
        }

        // Each split must be above 0, a bank transfer row needs a bank account, and the splits
        // must match the paid amount within one cent.
        if (_model.PaymentSplits.Any(x => x.Amount <= 0m))
        {
            return "Every selected payment type needs an amount greater than 0.";
        }

        if (_model.PaymentSplits.Any(x => x.IsBankTransfer &&
                                          (!x.BankAccountId.HasValue || x.BankAccountId.Value <= 0)))
        {
            return "Please select a Bank Account for the Bank Transfer row.";
        }

        if (Math.Abs(SplitTotal - _model.EnteredPaidAmount) > 0.01m)
        {
            return
                $"Split amounts ({SplitTotal:N2}) " +
                $"must add up to the Paid Amount " +
                $"({_model.EnteredPaidAmount:N2}).";
        }

        return null;
    }

    /// <summary>
    /// Payment is validated only for new purchases, and its message goes to _paymentError so it
    /// appears under the Payment Type select. The finally block resets _saving on every path,
    /// including after navigation.
    /// </summary>
    private async Task SavePurchaseAsync()
    {
        if (_saving)
        {
            return;
        }

        _saveError = string.Empty;

        if (!IsEditMode)
        {
            var paymentError = ValidatePayment();

            if (!string.IsNullOrWhiteSpace(paymentError))
            {
                _paymentError = paymentError;
                return;
            }
        }

        _saving = true;

        try
        {
            // A rejected save shows the service's message and leaves the form as it is for
            // correction.
            var result = await PurchaseLocalService.SaveAsync(_model);
            if (!result.Success)
            {
                _saveError = result.Message;
                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.flash",
                "success",
                IsEditMode
                    ? "Purchase updated successfully!"
                    : "Purchase created successfully!",
                "Success!",
                "purchase");

            Navigation.NavigateTo("/purchase");
        }
        catch
        {
            _saveError = "Unable to save Purchase.";
        }
        finally
        {
            _saving = false;
        }
    }


    /// <summary>
    /// Runs after every render. The first render wires the barcode scanner and the Select2
    /// callbacks. Later renders rebuild Select2 when flagged and toast any error string that
    /// changed.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_barcodeScannerInitialized)
        {
            try
            {
                // If initialisation throws, the reference is disposed and set to null, and the
                // flag stays false.
                _barcodeScannerRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync(
                    "mirelinBarcodeScanner.init",
                    _barcodeScannerRef,
                    nameof(ProcessBarcodeAsync),
                    "#purchaseProductResultSelect2",
                    true);
                _barcodeScannerInitialized = true;
            }
            catch
            {
                _barcodeScannerRef?.Dispose();
                _barcodeScannerRef = null;
            }
        }

        if (firstRender)
        {
            try
            {
                // Each Select2 element id is registered with the name of the JSInvokable method to
                // call. nameof keeps those names in step with the method names if they are
                // renamed.
                _select2SearchRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("mirelinSelect2.registerSearchSource", "purchaseProductResultSelect2", _select2SearchRef, nameof(SearchProductsForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSearchSource", "purchaseSupplierSelect2", _select2SearchRef, nameof(SearchSuppliersForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "purchaseSupplierSelect2", _select2SearchRef, nameof(SelectSupplierForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "purchaseWarehouseSelect2", _select2SearchRef, nameof(SelectWarehouseForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSelectionSource", "purchaseProductResultSelect2", _select2SearchRef, nameof(SelectProductForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.bindSelectionSources", "#purchaseWarehouseSelect2, #purchaseProductResultSelect2");
            }
            catch
            {
                _select2SearchRef?.Dispose();
                _select2SearchRef = null;
            }
        }

        // The flag is cleared before the call, so a failing init does not repeat on every render
        // until something sets the flag again.
        if (!_loading && _select2NeedsInit)
        {
            _select2NeedsInit = false;
            try
            {
                await JS.InvokeVoidAsync("mirelinSelect2.init", ".purchase-reference-select2");
            }
            catch
            {
                // Harmless on first render; runs again after data loads.
            }
        }

        // Shared by the four checks below within this render, so the same message in two error
        // fields produces a single toast.
        var shownToasts = new HashSet<string>(StringComparer.Ordinal);

        if (!string.Equals(_error, _lastLoadToastError, StringComparison.Ordinal))
        {
            // The stored value is updated even when the error is blank. An error that is cleared
            // and later set to the same text is therefore toasted again.
            _lastLoadToastError = _error;
            if (!string.IsNullOrWhiteSpace(_error) && shownToasts.Add(_error))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _error, "Error!", "purchase");
            }
        }

        if (!string.Equals(_productError, _lastProductToastError, StringComparison.Ordinal))
        {
            _lastProductToastError = _productError;
            if (!string.IsNullOrWhiteSpace(_productError) && shownToasts.Add(_productError))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _productError, "Error!", "purchase");
            }
        }

        if (!string.Equals(_paymentError, _lastPaymentToastError, StringComparison.Ordinal))
        {
            _lastPaymentToastError = _paymentError;
            if (!string.IsNullOrWhiteSpace(_paymentError) && shownToasts.Add(_paymentError))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _paymentError, "Error!", "purchase");
            }
        }

        if (!string.Equals(_saveError, _lastSaveToastError, StringComparison.Ordinal))
        {
            _lastSaveToastError = _saveError;
            if (!string.IsNullOrWhiteSpace(_saveError) && shownToasts.Add(_saveError))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _saveError, "Error!", "purchase");
            }
        }
    }

    /// <summary>
    /// Each JavaScript call has its own try block, so a failure in the scanner teardown still lets
    /// both references be disposed and the Select2 widgets be destroyed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("mirelinBarcodeScanner.destroy");
        }
        catch
        {
            // Safe on navigation and during prerender.
        }

        _barcodeScannerRef?.Dispose();
        _barcodeScannerRef = null;
        _select2SearchRef?.Dispose();
        _select2SearchRef = null;

        try
        {
            await JS.InvokeVoidAsync("mirelinSelect2.destroy", ".purchase-reference-select2");
        }
        catch
        {
            // Safe during route changes while JS interop is unavailable.
        }
    }

    /// <summary>
    /// Builds the page directly with fixed sequence numbers. The diffing uses these numbers to
    /// match frames between renders, so each one must stay unique and unchanged for its position,
    /// including inside loops. Style blocks always render, then the spinner, the error or the form,
    /// and last the line editor modal.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder => titleBuilder.AddContent(2, PageTitleText)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n\n");
        builder.AddMarkupContent(4, "<style>@media(max-width:575.98px){#purchaseProductSelect + .select2-container{width:100%!important;min-width:0!important}.select2-container--open .select2-dropdown{max-width:calc(100vw - 24px)!important}.select2-search--dropdown .select2-search__field{width:100%!important;font-size:16px!important}}\n        /* Full screen blur overlay - header + sidebar + page */\n    body:has(.modal.d-block)::before {\n        content: \"\";\n        position: fixed;\n        inset: 0;\n        width: 100vw;\n        height: 100vh;\n\n        background: rgba(0, 0, 0, 0.25);\n\n        backdrop-filter: blur(7px);\n        -webkit-backdrop-filter: blur(7px);\n\n        z-index: 99998;\n    }\n\n    /* Modal always stays clear and above blur */\n    .modal.d-block {\n        z-index: 99999 !important;\n\n        background: transparent !important;\n\n        backdrop-filter: none !important;\n        -webkit-backdrop-filter: none !important;\n    }\n\n    .modal.d-block .modal-dialog,\n    .modal.d-block .modal-content {\n        position: relative;\n        z-index: 100000;\n        filter: none !important;\n    }\n        /* Purchase entity Select2 fields — match normal Web form-control UI */\n        .purchase-reference-select2 + .select2-container {\n            width: 100% !important;\n        }\n\n            .purchase-reference-select2 + .select2-container .select2-selection--single {\n                height: 38px !important;\n                min-height: 38px !important;\n                border: 1px solid #dfe5ef !important;\n                border-radius: 7px !important;\n                background: #fff !important;\n                display: flex !important;\n                align-items: center !important;\n                box-shadow: none !important;\n            }\n\n            .purchase-reference-select2 + .select2-container .select2-selection__rendered {\n                width: 100% !important;\n                height: 100% !important;\n                display: flex !important;\n                align-items: center !important;\n                padding: 0 36px 0 12px !important;\n                line-height: normal !important;\n                font-size: 14px !important;\n                font-weight: 400 !important;\n                color: #5a6a85 !important;\n                text-decoration: none !important;\n            }\n\n            .purchase-reference-select2 + .select2-container .select2-selection__placeholder {\n                color: #7c8fac !important;\n                opacity: 1 !important;\n                text-decoration: none !important;\n            }\n\n            .purchase-reference-select2 + .select2-container .select2-selection__arrow {\n                height: 100% !important;\n                top: 0 !important;\n                right: 8px !important;\n                display: flex !important;\n                align-items: center !important;\n            }\n\n        .purchase-reference-select2 + .select2-container--focus .select2-selection--single,\n        .purchase-reference-select2 + .select2-container--open .select2-selection--single {\n            border-color: #5d87ff !important;\n            box-shadow: 0 0 0 2px rgba(93, 135, 255, .10) !important;\n            outline: none !important;\n        }\n\n        .purchase-reference-select2:disabled + .select2-container .select2-selection--single,\n        .purchase-reference-select2 + .select2-container.select2-container--disabled .select2-selection--single {\n            background: #f6f8fb !important;\n            cursor: not-allowed !important;\n        }\n\n        .purchase-reference-select2 + .select2-container *,\n        .purchase-reference-select2 + .select2-container a {\n            text-decoration: none !important;\n        }\n\n        .select2-container--open .select2-dropdown {\n            border: 1px solid #dfe5ef !important;\n            border-radius: 7px !important;\n            background: #fff !important;\n            box-shadow: 0 6px 18px rgba(0, 0, 0, .08) !important;\n            overflow: hidden;\n        }\n\n        .select2-container--default .select2-search--dropdown {\n            padding: 8px !important;\n        }\n\n            .select2-container--default .select2-search--dropdown .select2-search__field {\n                height: 36px !important;\n                border: 1px solid #dfe5ef !important;\n                border-radius: 6px !important;\n                padding: 6px 10px !important;\n                outline: none !important;\n            }\n\n        .select2-container--default .select2-results__option {\n            padding: 8px 12px !important;\n            font-size: 14px !important;\n        }\n</style>\n\n");
        builder.AddMarkupContent(5, "<style>\n    @media (max-width: 576px) {\n        .card.bg-light-info h4 {\n            font-size: 1.05rem;\n        }\n\n        .card.bg-light-info .breadcrumb {\n            font-size: .75rem;\n        }\n\n        .card.bg-light-info .btn {\n            font-size: .75rem;\n            padding: .30rem .55rem;\n        }\n\n        .card.bg-light-info .btn svg {\n            width: .9rem;\n            height: .9rem;\n        }\n    }\n\n    #purchase-order-items-table {\n        table-layout: fixed;\n        min-width: 1000px;\n    }\n\n    #purchase-order-items-table col.col-product { width: 340px; }\n    #purchase-order-items-table col.col-netcost { width: 110px; }\n    #purchase-order-items-table col.col-stock { width: 100px; }\n    #purchase-order-items-table col.col-qty { width: 90px; }\n    #purchase-order-items-table col.col-discount { width: 90px; }\n    #purchase-order-items-table col.col-tax { width: 80px; }\n    #purchase-order-items-table col.col-subtotal { width: 100px; }\n    #purchase-order-items-table col.col-action { width: 90px; }\n\n    #purchase-order-items-table .qty {\n        width: 75px !important;\n        min-width: 75px !important;\n        text-align: center;\n        padding-left: 6px;\n        padding-right: 6px;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container {\n        width: 100% !important;\n        display: block;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection--multiple {\n        min-height: 38px !important;\n        height: auto !important;\n        border: 1px solid #dee2e6 !important;\n        border-radius: .375rem !important;\n        background: #fff !important;\n        padding: 0 !important;\n        box-shadow: none !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection__rendered {\n        min-height: 36px !important;\n        display: flex !important;\n        align-items: center !important;\n        flex-wrap: wrap !important;\n        gap: 4px !important;\n        padding: 4px 8px !important;\n        margin: 0 !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection__choice {\n        margin: 0 !important;\n        padding: 2px 7px 2px 20px !important;\n        border: 1px solid #cfd6df !important;\n        border-radius: 4px !important;\n        background: #f1f3f5 !important;\n        color: #495057 !important;\n        font-size: .78rem !important;\n        line-height: 1.35 !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection__choice__remove {\n        left: 5px !important;\n        top: 1px !important;\n        color: #6c757d !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-search--inline .select2-search__field {\n        margin: 0 !important;\n        height: 26px !important;\n        min-width: 80px !important;\n        font-size: .875rem !important;\n        text-transform: none !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container.select2-container--focus .select2-selection--multiple,\n    #purchasePaymentTypeMulti + .select2-container.select2-container--open .select2-selection--multiple {\n        border-color: #86b7fe !important;\n        box-shadow: 0 0 0 .25rem rgba(13,110,253,.25) !important;\n    }\n</style>\n\n\n");
        // Rules later in the page win over earlier ones of equal specificity, so these neutral
        // borders override the coloured focus borders of the first style block.
        builder.AddMarkupContent(6, "<style>\n    /* Neutral Select2 borders, no blue focus ring. */\n    .purchase-reference-select2 + .select2-container .select2-selection--single,\n    #purchasePaymentTypeMulti + .select2-container .select2-selection--multiple {\n        border-color: #dee2e6 !important;\n        box-shadow: none !important;\n        outline: none !important;\n    }\n\n    .purchase-reference-select2 + .select2-container--focus .select2-selection--single,\n    .purchase-reference-select2 + .select2-container--open .select2-selection--single,\n    #purchasePaymentTypeMulti + .select2-container.select2-container--focus .select2-selection--multiple,\n    #purchasePaymentTypeMulti + .select2-container.select2-container--open .select2-selection--multiple {\n        border-color: #dee2e6 !important;\n        box-shadow: none !important;\n        outline: none !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container {\n        width: 100% !important;\n        display: block !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection--multiple {\n        height: 38px !important;\n        min-height: 38px !important;\n        max-height: 38px !important;\n        overflow: hidden !important;\n        padding: 0 !important;\n        border: 1px solid #dee2e6 !important;\n        border-radius: .375rem !important;\n        background: #fff !important;\n        box-shadow: none !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection__rendered {\n        height: 36px !important;\n        min-height: 36px !important;\n        max-height: 36px !important;\n        display: flex !important;\n        align-items: center !important;\n        flex-wrap: nowrap !important;\n        gap: 4px !important;\n        margin: 0 !important;\n        padding: 4px 8px !important;\n        overflow: hidden !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection__choice {\n        flex: 0 0 auto !important;\n        margin: 0 !important;\n        padding: 2px 7px 2px 20px !important;\n        border: 1px solid #cfd6df !important;\n        border-radius: 4px !important;\n        background: #f1f3f5 !important;\n        color: #495057 !important;\n        font-size: .78rem !important;\n        line-height: 1.35 !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-search--inline {\n        flex: 1 1 auto !important;\n        min-width: 40px !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-search--inline .select2-search__field {\n        width: 100% !important;\n        height: 26px !important;\n        margin: 0 !important;\n        padding: 2px 0 !important;\n        border: 0 !important;\n        box-shadow: none !important;\n        outline: none !important;\n        font-size: .875rem !important;\n        text-transform: none !important;\n    }\n\n    .select2-container--open .select2-dropdown,\n    .select2-dropdown {\n        border-color: #dee2e6 !important;\n    }\n\n    .select2-container--default .select2-search--dropdown .select2-search__field,\n    .select2-container--default .select2-search--dropdown .select2-search__field:focus {\n        border-color: #dee2e6 !important;\n        box-shadow: none !important;\n        outline: none !important;\n    }\n</style>\n\n\n\n");
        // This block comes last among the leading styles, so its heights and flex layout for the
        // payment type multi-select win over the fixed 38px height set just above.
        builder.AddMarkupContent(7, "<style>\n    input.form-control:not([type=\"checkbox\"]):not([type=\"radio\"]),\n    select.form-select {\n        min-height: 38px;\n        border: 1px solid #dee2e6;\n        border-radius: .375rem;\n        box-shadow: none;\n    }\n\n    textarea.form-control {\n        border: 1px solid #dee2e6;\n        border-radius: .375rem;\n        box-shadow: none;\n    }\n\n    /* Every Purchase Select2:\n       Supplier, Warehouse, Product, Bank Account, etc. */\n    .purchase-reference-select2 + .select2-container,\n    .mirelin-select2 + .select2-container {\n        width: 100% !important;\n        display: block !important;\n    }\n\n    .purchase-reference-select2 + .select2-container .select2-selection--single,\n    .mirelin-select2 + .select2-container .select2-selection--single {\n        height: 38px !important;\n        min-height: 38px !important;\n        border: 1px solid #dee2e6 !important;\n        border-radius: .375rem !important;\n        background: #fff !important;\n        box-shadow: none !important;\n        outline: none !important;\n        display: flex !important;\n        align-items: center !important;\n        padding: 0 !important;\n    }\n\n    .purchase-reference-select2 + .select2-container .select2-selection__rendered,\n    .mirelin-select2 + .select2-container .select2-selection--single .select2-selection__rendered {\n        width: 100% !important;\n        height: 36px !important;\n        line-height: 36px !important;\n        padding: 0 34px 0 12px !important;\n        margin: 0 !important;\n        color: #212529 !important;\n        font-size: .875rem !important;\n        font-weight: 400 !important;\n        white-space: nowrap !important;\n        overflow: hidden !important;\n        text-overflow: ellipsis !important;\n        text-decoration: none !important;\n    }\n\n    .purchase-reference-select2 + .select2-container .select2-selection__placeholder,\n    .mirelin-select2 + .select2-container .select2-selection__placeholder {\n        color: #6c757d !important;\n        opacity: 1 !important;\n    }\n\n    .purchase-reference-select2 + .select2-container .select2-selection__arrow,\n    .mirelin-select2 + .select2-container .select2-selection__arrow {\n        height: 36px !important;\n        top: 1px !important;\n        right: 6px !important;\n    }\n\n    /* IMPORTANT: no blue focus/open ring on any Purchase Select2 */\n    .purchase-reference-select2 + .select2-container--focus .select2-selection--single,\n    .purchase-reference-select2 + .select2-container--open .select2-selection--single,\n    .mirelin-select2 + .select2-container--focus .select2-selection--single,\n    .mirelin-select2 + .select2-container--open .select2-selection--single {\n        border-color: #dee2e6 !important;\n        box-shadow: none !important;\n        outline: none !important;\n    }\n\n    /* Payment Type — same compact Web-style multi as Sale */\n    #purchasePaymentTypeMulti + .select2-container {\n        width: 100% !important;\n        display: block !important;\n    }\n\n#purchasePaymentTypeMulti + .select2-container .select2-selection--multiple {\n    min-height: 38px !important;\n    height: auto !important;\n    max-height: none !important;\n    overflow: visible !important;\n    border: 1px solid #dee2e6 !important;\n    border-radius: .375rem !important;\n    background: #fff !important;\n    box-shadow: none !important;\n    outline: none !important;\n    padding: 4px 6px !important;\n    display: flex !important;\n    /* flex-wrap: wrap !important; */\n    align-items: center !important;\n    gap: 4px !important;\n}\n\n#purchasePaymentTypeMulti + .select2-container .select2-selection__rendered {\n    flex: 1 1 auto !important;\n    min-width: 0 !important;\n    min-height: 24px !important;\n    height: auto !important;\n    max-height: none !important;\n    overflow: visible !important;\n    margin: 0 !important;\n    padding: 0 !important;\n    display: flex !important;\n    align-items: center !important;\n    flex-wrap: wrap !important;\n    gap: 4px !important;\n}\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection__choice {\n        float: none !important;\n        flex: 0 0 auto !important;\n        position: relative !important;\n        height: 24px !important;\n        line-height: 22px !important;\n        margin: 0 !important;\n        padding: 0 8px 0 22px !important;\n        border: 1px solid #cfd6df !important;\n        border-radius: 4px !important;\n        background: #f1f3f5 !important;\n        color: #495057 !important;\n        font-size: .78rem !important;\n        white-space: nowrap !important;\n    }\n\n    #purchasePaymentTypeMulti + .select2-container .select2-selection__choice__remove {\n        position: absolute !important;\n        left: 6px !important;\n        top: 50% !important;\n        transform: translateY(-50%) !important;\n        margin: 0 !important;\n        padding: 0 !important;\n        border: 0 !important;\n        color: #6c757d !important;\n        line-height: 1 !important;\n    }\n\n#purchasePaymentTypeMulti + .select2-container .select2-search--inline {\n    float: none !important;\n    flex: 0 0 1px !important;\n    width: 1px !important;\n    min-width: 1px !important;\n    height: 24px !important;\n    display: flex !important;\n    align-items: center !important;\n    margin: 0 !important;\n    padding: 0 !important;\n    overflow: hidden !important;\n}\n\n#purchasePaymentTypeMulti + .select2-container .select2-search--inline .select2-search__field {\n    width: 1px !important;\n    min-width: 1px !important;\n    max-width: 1px !important;\n    height: 24px !important;\n    line-height: 24px !important;\n    margin: 0 !important;\n    padding: 0 !important;\n    border: 0 !important;\n    box-shadow: none !important;\n    outline: none !important;\n    font-size: .875rem !important;\n    text-transform: none !important;\n}\n\n    #purchasePaymentTypeMulti + .select2-container.select2-container--focus .select2-selection--multiple,\n    #purchasePaymentTypeMulti + .select2-container.select2-container--open .select2-selection--multiple {\n        border-color: #dee2e6 !important;\n        box-shadow: none !important;\n        outline: none !important;\n    }\n\n    /* Dropdown panel/search/results — Web style everywhere on Purchase */\n    .select2-container--open .select2-dropdown,\n    .select2-dropdown {\n        border: 1px solid #dee2e6 !important;\n        border-radius: .375rem !important;\n        background: #fff !important;\n        box-shadow: 0 6px 18px rgba(0,0,0,.08) !important;\n        overflow: hidden !important;\n    }\n\n    .select2-container--default .select2-search--dropdown {\n        padding: 8px !important;\n        background: #fff !important;\n    }\n\n    .select2-container--default .select2-search--dropdown .select2-search__field,\n    .select2-container--default .select2-search--dropdown .select2-search__field:focus {\n        width: 100% !important;\n        height: 36px !important;\n        padding: 6px 10px !important;\n        border: 1px solid #dee2e6 !important;\n        border-radius: .375rem !important;\n        box-shadow: none !important;\n        outline: none !important;\n        color: #212529 !important;\n        font-size: .875rem !important;\n    }\n\n    .select2-container--default .select2-results__option {\n        padding: 8px 12px !important;\n        font-size: .875rem !important;\n        line-height: 1.35 !important;\n    }\n</style>");

        // The spinner shows while loading. A load error shows only the message and a way back, and
        // no form is bound.
        if (_loading)
        {
            builder.AddMarkupContent(8, "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
        }
        else if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert alert-danger");
            builder.AddContent(11, _error);
            builder.CloseElement();

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn btn-secondary");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddMarkupContent(16, "\n\n        Back to Purchase List\n\n    ");
            builder.CloseElement();
        }
        else
        {
            // Header card
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "card-body px-4 py-3");
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.OpenElement(23, "div");
            builder.OpenElement(24, "h4");
            builder.AddAttribute(25, "class", "fw-semibold mb-2");
            builder.AddContent(26, PageTitleText);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                    ");
            builder.OpenElement(28, "nav");
            builder.AddAttribute(29, "aria-label", "breadcrumb");
            builder.OpenElement(30, "ol");
            builder.AddAttribute(31, "class", "breadcrumb mb-0");
            builder.AddMarkupContent(32, "<li class=\"breadcrumb-item\"><span class=\"text-muted\">Purchase Orders</span></li>\n                            ");
            builder.OpenElement(33, "li");
            builder.AddAttribute(34, "class", "breadcrumb-item active");
            builder.AddContent(35, PageTitleText);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n\n                ");
            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "type", "button");
            builder.AddAttribute(39, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddMarkupContent(41, "<span class=\"me-2\"><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"24\" height=\"24\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path stroke=\"none\" d=\"M0 0h24v24H0z\" fill=\"none\"></path>\n                            <path d=\"M13 5h8\"></path>\n                            <path d=\"M13 9h5\"></path>\n                            <path d=\"M13 15h8\"></path>\n                            <path d=\"M13 19h5\"></path>\n                            <path d=\"M3 4m0 1a1 1 0 0 1 1 -1h4a1 1 0 0 1 1 1v4a1 1 0 0 1 -1 1h-4a1 1 0 0 1 -1 -1z\"></path>\n                            <path d=\"M3 14m0 1a1 1 0 0 1 1 -1h4a1 1 0 0 1 1 1v4a1 1 0 0 1 -1 1h-4a1 1 0 0 1 -1 -1z\"></path></svg></span>\n                    Purchase List\n                ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Form card
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "card mt-4\n        border\n        border-secondary\n        rounded");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "card-body");

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "row mb-3");

            // Order date
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col-sm-12 col-md-4 mb-3");
            builder.AddMarkupContent(50, "<label class=\"form-label\">\n                        Order Date\n                        <span class=\"text-danger\">*</span></label>\n\n                    ");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "type", "date");
            builder.AddAttribute(53, "class", "form-control");
            // Date inputs exchange values as yyyy-MM-dd. The binder parses that format back into
            // OrderDate on change, and SetUpdatesAttributeName marks value as written by the
            // element itself.
            builder.AddAttribute(54, "value", BindConverter.FormatValue(_model.OrderDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => _model.OrderDate = value, _model.OrderDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n\n\n                ");

            // Supplier
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-sm-12 col-md-4 mb-3");
            builder.OpenElement(59, "label");
            builder.AddAttribute(60, "class", "form-label");
            builder.AddMarkupContent(61, "\n\n                        Supplier\n                        ");
            builder.AddMarkupContent(62, "<span class=\"text-danger\">*</span>");
            // Shown for any non-zero balance, including a negative one. Only a positive balance
            // counts as advance in the payment preview.
            if (_supplierBalance != 0m)
            {
                builder.OpenElement(63, "small");
                builder.AddAttribute(64, "class", "text-muted ms-2");
                builder.AddMarkupContent(65, "\n\n                                (Balance:\n                                ");
                builder.AddContent(66, FormatMoney(_supplierBalance));
                builder.AddMarkupContent(67, ")\n\n                            ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n\n\n                    ");
            // The select below names this hidden input through data-search-input-id. Its oninput
            // event runs the supplier search, which keeps the rendered options in line with the
            // typed text.
            builder.OpenElement(69, "input");
            builder.AddAttribute(70, "id", "purchaseSupplierSearchBridge");
            builder.AddAttribute(71, "type", "text");
            builder.AddAttribute(72, "class", "d-none");
            builder.AddAttribute(73, "value", _supplierSearch);
            builder.AddAttribute(74, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SupplierSearchChangedAsync));
            builder.CloseElement();
            builder.AddMarkupContent(75, "\n\n                    ");
            builder.OpenElement(76, "select");
            builder.AddAttribute(77, "id", "purchaseSupplierSelect2");
            builder.AddAttribute(78, "class", "form-select mirelin-select2 purchase-reference-select2");
            builder.AddAttribute(79, "data-placeholder", "-- SEARCH FOR A SUPPLIER --");
            builder.AddAttribute(80, "data-search-input-id", "purchaseSupplierSearchBridge");
            // Supplier and warehouse are fixed once a purchase exists, so both selects are
            // disabled in edit mode.
            builder.AddAttribute(81, "disabled", IsEditMode);
            // Options carry supplier ServerId values, so the selected value and SupplierId are
            // server ids. The value 0 is the placeholder.
            builder.AddAttribute(82, "value", _model.SupplierId);
            builder.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SupplierChanged));
            builder.OpenElement(84, "option");
            builder.AddAttribute(85, "value", "0");
            builder.AddMarkupContent(86, "\n                            -- SEARCH FOR A SUPPLIER --\n                        ");
            builder.CloseElement();
            foreach (var supplier in _formData.Suppliers)
            {
                builder.OpenElement(87, "option");
                builder.AddAttribute(88, "value", supplier.ServerId);
                // Keying by ServerId lets options survive a search that swaps the supplier list
                // without being mixed up.
                builder.SetKey(supplier.ServerId);
                builder.AddContent(89, supplier.Name);
                builder.AddContent(90, " (");
                builder.AddContent(91, supplier.PhoneNumber);
                builder.AddMarkupContent(92, ")\n                            ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(93, "\n\n\n                ");

            // Warehouse
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "col-sm-12 col-md-4 mb-3");
            builder.AddMarkupContent(96, "<label class=\"form-label\">\n                        Warehouse\n                        <span class=\"text-danger\">*</span></label>\n\n                    ");
            builder.OpenElement(97, "select");
            builder.AddAttribute(98, "id", "purchaseWarehouseSelect2");
            builder.AddAttribute(99, "class", "form-select mirelin-select2 purchase-reference-select2");
            builder.AddAttribute(100, "data-placeholder", "-- SEARCH FOR A WAREHOUSE --");
            builder.AddAttribute(101, "disabled", IsEditMode);
            builder.AddAttribute(102, "value", BindConverter.FormatValue(_model.WarehouseId));
            // The binder parses the option value into an int. Stock is then reloaded, the same
            // work the JavaScript warehouse selection path performs.
            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _model.WarehouseId = value;
                await WarehouseChangedAsync();
            }, _model.WarehouseId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(104, "option");
            builder.AddAttribute(105, "value", "0");
            builder.AddMarkupContent(106, "\n                            -- SEARCH FOR A WAREHOUSE --\n                        ");
            builder.CloseElement();
            foreach (var warehouse in _formData.Warehouses)
            {
                builder.OpenElement(107, "option");
                builder.AddAttribute(108, "value", warehouse.ServerId);
                builder.AddContent(109, warehouse.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(110, "\n\n\n            \n            ");

            // Order items table
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "table-responsive table-responsive-sm mb-4");
            builder.OpenElement(113, "table");
            builder.AddAttribute(114, "class", "table table-bordered contact-list web-order-table");
            builder.AddAttribute(115, "id", "purchase-order-items-table");
            builder.AddMarkupContent(116, "<colgroup><col class=\"col-product\">\n                        <col class=\"col-netcost\">\n                        <col class=\"col-stock\">\n                        <col class=\"col-qty\">\n                        <col class=\"col-discount\">\n                        <col class=\"col-tax\">\n                        <col class=\"col-subtotal\">\n                        <col class=\"col-action\"></colgroup>\n                    ");
            builder.AddMarkupContent(117, "<thead class=\"table-light text-nowrap\"><tr><th style=\"min-width:280px;\">Product</th>\n                            <th>Net Cost</th>\n                            <th>Stock</th>\n                            <th>QTY</th>\n                            <th>Discount</th>\n                            <th>Vat %</th>\n                            <th>Subtotal</th>\n                            <th>Action</th></tr></thead>\n\n                    ");
            builder.OpenElement(118, "tbody");
            // Each row is keyed by its line object, so removing a line does not move input state
            // between neighbouring rows.
            foreach (var line in _model.Details)
            {
                builder.OpenElement(119, "tr");
                builder.SetKey(line);

                builder.OpenElement(120, "td");
                builder.OpenElement(121, "div");
                builder.AddAttribute(122, "class", "web-product-display");
                if (string.IsNullOrWhiteSpace(line.ProductCode))
                {
                    builder.AddContent(123, line.ProductName);
                }
                else
                {
                    builder.AddContent(124, line.ProductName + " - " + line.ProductCode);
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(125, "\n\n                                \n                                ");

                builder.OpenElement(126, "td");
                builder.AddContent(127, FormatMoney(line.NetUnitCost));
                builder.CloseElement();
                builder.AddMarkupContent(128, "\n\n                                \n                                ");

                builder.OpenElement(129, "td");
                // Shows 0.00 until a warehouse is chosen and stock has been fetched for this
                // product.
                builder.AddContent(130, FormatStockQuantity(GetAvailableStock(line.ProductId)));
                builder.CloseElement();
                builder.AddMarkupContent(131, "\n\n                                \n                                ");

                builder.OpenElement(132, "td");
                builder.OpenElement(133, "input");
                builder.AddAttribute(134, "type", "number");
                builder.AddAttribute(135, "min", "1");
                builder.AddAttribute(136, "step", "1");
                builder.AddAttribute(137, "class", "form-control qty");
                // Oninput fires QuantityChanged on every keystroke, and the value is shown through
                // ToInputNumber without trailing zeros.
                builder.AddAttribute(138, "value", ToInputNumber(line.Quantity));
                builder.AddAttribute(139, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => QuantityChanged(line, args)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n\n                                \n                                ");

                builder.OpenElement(141, "td");
                // Discount and VAT are display-only in the table. They can be changed only through
                // the edit modal.
                builder.AddContent(142, FormatMoney(line.Discount));
                builder.CloseElement();
                builder.AddMarkupContent(143, "\n\n                                \n                                ");

                builder.OpenElement(144, "td");
                builder.AddContent(145, ToInputNumber(line.Tax) + "%");
                builder.CloseElement();
                builder.AddMarkupContent(146, "\n\n                                \n                                ");

                builder.OpenElement(147, "td");
                builder.AddContent(148, FormatMoney(line.Subtotal));
                builder.CloseElement();
                builder.AddMarkupContent(149, "\n\n                                \n                                ");

                builder.OpenElement(150, "td");
                builder.AddAttribute(151, "class", "action-cell");
                builder.OpenElement(152, "button");
                builder.AddAttribute(153, "type", "button");
                builder.AddAttribute(154, "class", "btn border-0 bg-transparent text-success");
                builder.AddAttribute(155, "title", "Edit");
                // The lambda captures this row's line, so the modal edits the right line even
                // though the loop variable changes.
                builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenPurchaseLineEditor(line)));
                builder.AddMarkupContent(157, "<i class=\"ti ti-edit\"></i>");
                builder.CloseElement();
                builder.AddMarkupContent(158, "\n\n                                    ");
                builder.OpenElement(159, "button");
                builder.AddAttribute(160, "type", "button");
                builder.AddAttribute(161, "class", "btn border-0 bg-transparent text-danger");
                builder.AddAttribute(162, "title", "Remove");
                // Lines are removed by LocalId rather than by row position.
                builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveProduct(line.LocalId)));
                builder.AddMarkupContent(164, "<i class=\"ti ti-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Trailing product picker row
            builder.OpenElement(165, "tr");
            builder.AddAttribute(166, "class", "align-middle web-trailing-product-row");
            // A new key after each add makes the renderer recreate this whole row, including the
            // product select that Select2 has wrapped.
            builder.SetKey(_productPickerRenderKey);
            builder.OpenElement(167, "td");
            builder.OpenElement(168, "input");
            builder.AddAttribute(169, "id", "purchaseProductSearchBridge");
            builder.AddAttribute(170, "type", "text");
            builder.AddAttribute(171, "class", "d-none");
            builder.AddAttribute(172, "value", _productSearch);
            builder.AddAttribute(173, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ProductSearchChanged));
            builder.CloseElement();
            builder.AddMarkupContent(174, "\n\n                                ");
            builder.OpenElement(175, "select");
            builder.AddAttribute(176, "id", "purchaseProductResultSelect2");
            builder.AddAttribute(177, "class", "form-select mirelin-select2 purchase-reference-select2");
            builder.AddAttribute(178, "data-placeholder", "Search product by name or code…");
            builder.AddAttribute(179, "data-search-input-id", "purchaseProductSearchBridge");
            // An empty value matches the empty first option, which lets the placeholder show when
            // no product is chosen.
            builder.AddAttribute(180, "value", _selectedProductId > 0 ? _selectedProductId.ToString(CultureInfo.InvariantCulture) : string.Empty);
            builder.AddAttribute(181, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PurchaseProductPickerChangedAsync));
            builder.OpenElement(182, "option");
            builder.AddAttribute(183, "value");
            builder.CloseElement();
            foreach (var product in _productOptions)
            {
                builder.OpenElement(184, "option");
                builder.AddAttribute(185, "value", product.ProductId);
                // Keyed by product id so that swapping search results keeps each option matched to
                // its product.
                builder.SetKey(product.ProductId);
                builder.AddContent(186, product.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(187, "\n\n                            ");
            // Fixed placeholder cells so the picker row lines up with the real columns; none of
            // them is bound to data.
            builder.AddMarkupContent(188, "<td>0</td>\n                            ");
            builder.AddMarkupContent(189, "<td>0.00</td>\n\n                            ");
            builder.AddMarkupContent(190, "<td><input type=\"number\" class=\"form-control qty\" value=\"1\" min=\"1\" disabled></td>\n\n                            ");
            builder.AddMarkupContent(191, "<td>0</td>\n                            ");
            builder.AddMarkupContent(192, "<td>0</td>\n                            ");
            builder.AddMarkupContent(193, "<td>0.00</td>\n\n                            ");
            builder.OpenElement(194, "td");
            builder.AddAttribute(195, "class", "action-cell");
            builder.OpenElement(196, "button");
            builder.AddAttribute(197, "type", "button");
            builder.AddAttribute(198, "class", "btn border-0 bg-transparent text-success");
            builder.AddAttribute(199, "title", "Add new row");
            // Opens the product dropdown through the script; no line is added until a product is
            // picked.
            builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPurchaseProductPickerAsync));
            builder.AddMarkupContent(201, "<i class=\"ti ti-circle-plus\"></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_productError))
            {
                builder.OpenElement(202, "div");
                builder.AddAttribute(203, "class", "alert alert-warning py-2 px-3 mb-3");
                builder.AddContent(204, _productError);
                builder.CloseElement();
            }

            // Totals
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "row");

            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "col-md-4 mb-3");
            builder.AddMarkupContent(209, "<label class=\"form-label\">\n                        Order Vat %\n                    </label>\n\n                    ");
            builder.OpenElement(210, "input");
            builder.AddAttribute(211, "type", "number");
            builder.AddAttribute(212, "min", "0");
            builder.AddAttribute(213, "step", "0.01");
            builder.AddAttribute(214, "class", "form-control");
            // Oninput updates the total on every keystroke. The stored percentage is shown without
            // trailing zeros.
            builder.AddAttribute(215, "value", ToInputNumber(_model.OrderTax));
            builder.AddAttribute(216, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OrderTaxChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(217, "\n\n\n                ");

            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "col-md-4 mb-3");
            builder.AddMarkupContent(220, "<label class=\"form-label\">\n                        Discount\n                    </label>\n\n                    ");
            builder.OpenElement(221, "input");
            builder.AddAttribute(222, "data-money", "true");
            builder.AddAttribute(223, "type", "number");
            builder.AddAttribute(224, "min", "0");
            builder.AddAttribute(225, "step", "0.01");
            builder.AddAttribute(226, "class", "form-control");
            builder.AddAttribute(227, "value", ToInputNumber(_model.Discount));
            builder.AddAttribute(228, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OrderDiscountChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(229, "\n\n\n                ");

            builder.OpenElement(230, "div");
            builder.AddAttribute(231, "class", "col-md-4 mb-3");
            builder.AddMarkupContent(232, "<label class=\"form-label\">\n                        Shipping Cost\n                    </label>\n\n                    ");
            builder.OpenElement(233, "input");
            builder.AddAttribute(234, "data-money", "true");
            builder.AddAttribute(235, "type", "number");
            builder.AddAttribute(236, "min", "0");
            builder.AddAttribute(237, "step", "0.01");
            builder.AddAttribute(238, "class", "form-control");
            builder.AddAttribute(239, "value", ToInputNumber(_model.ShippingCost));
            builder.AddAttribute(240, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ShippingCostChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(241, "\n\n\n                ");

            builder.OpenElement(242, "div");
            builder.AddAttribute(243, "class", "col-md-4 mb-3");
            builder.AddMarkupContent(244, "<label class=\"form-label\">\n                        Total Cost\n                    </label>\n\n                    ");
            builder.OpenElement(245, "input");
            builder.AddAttribute(246, "type", "text");
            builder.AddAttribute(247, "class", "form-control");
            builder.AddAttribute(248, "readonly");
            // Read-only, since the total is always derived by RecalculateTotal.
            builder.AddAttribute(249, "value", FormatMoney(_model.TotalCost));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(250, "\n\n\n                ");

            builder.OpenElement(251, "div");
            builder.AddAttribute(252, "class", "col-md-4 mb-3");
            builder.AddMarkupContent(253, "<label class=\"form-label\">\n                        Status\n                        <span class=\"text-danger\">*</span></label>\n\n                    ");
            builder.OpenElement(254, "select");
            builder.AddAttribute(255, "class", "form-select");
            // Disabled only when StatusIsLocked holds. Otherwise the binder writes Received or
            // Pending straight into the model with no further recalculation.
            builder.AddAttribute(256, "disabled", StatusIsLocked);
            builder.AddAttribute(257, "value", BindConverter.FormatValue(_model.Status));
            builder.AddAttribute(258, "onchange", EventCallback.Factory.CreateBinder(this, value => _model.Status = value, _model.Status));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(259, "option");
            builder.AddAttribute(260, "value", "Received");
            builder.AddMarkupContent(261, "\n                            Received\n                        ");
            builder.CloseElement();
            builder.AddMarkupContent(262, "\n\n                        ");
            builder.OpenElement(263, "option");
            builder.AddAttribute(264, "value", "Pending");
            builder.AddMarkupContent(265, "\n                            Pending\n                        ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Payment (new purchases only)
            if (!IsEditMode)
            {
                // Rendered only for new purchases; in edit mode ValidatePayment also returns null,
                // so payments of a saved purchase are not handled on this page.
                builder.OpenElement(266, "div");
                builder.AddAttribute(267, "class", "row");

                builder.OpenElement(268, "div");
                builder.AddAttribute(269, "class", "col-md-4 mb-3");
                builder.AddMarkupContent(270, "<label class=\"form-label\">\n                            Payment Status <span class=\"text-danger\">*</span></label>\n\n                        ");
                builder.OpenElement(271, "select");
                builder.AddAttribute(272, "class", "form-select");
                builder.AddAttribute(273, "value", _model.PaymentStatus);
                builder.AddAttribute(274, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PaymentStatusChanged));
                builder.OpenElement(275, "option");
                builder.AddAttribute(276, "value", "Paid");
                builder.AddContent(277, "Paid");
                builder.CloseElement();
                builder.AddMarkupContent(278, "\n                            ");
                builder.OpenElement(279, "option");
                builder.AddAttribute(280, "value", "Partial");
                builder.AddContent(281, "Partial");
                builder.CloseElement();
                builder.AddMarkupContent(282, "\n                            ");
                builder.OpenElement(283, "option");
                builder.AddAttribute(284, "value", "Unpaid");
                builder.AddContent(285, "Unpaid");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Hidden for Unpaid because the status rules have already reset the selection to
                // Cash or to nothing.
                if (!IsUnpaidSelected)
                {
                    builder.OpenElement(286, "div");
                    builder.AddAttribute(287, "class", "col-md-4 mb-3");
                    builder.AddAttribute(288, "id", "field-PaymentType");
                    builder.AddMarkupContent(289, "<label class=\"form-label\">\n                                Payment Type <span class=\"text-danger\">*</span></label>\n\n                            ");
                    builder.OpenElement(290, "select");
                    builder.AddAttribute(291, "id", "purchasePaymentTypeMulti");
                    builder.AddAttribute(292, "class", "form-select mirelin-select2 purchase-reference-select2");
                    builder.AddAttribute(293, "data-placeholder", "Select one or more payment types");
                    builder.AddAttribute(294, "data-require-one", "true");
                    builder.AddAttribute(295, "multiple", "multiple");
                    // Each option's selected attribute follows the model, and that is what a
                    // rebuilt Select2 widget shows after mirelinSelect2.init.
                    builder.AddAttribute(296, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PaymentTypesChanged));
                    foreach (var paymentMethod in _formData.PaymentMethods)
                    {
                        var methodName = paymentMethod.PaymentMethodName;
                        builder.OpenElement(297, "option");
                        builder.AddAttribute(298, "value", methodName);
                        builder.AddAttribute(299, "selected", IsPaymentTypeSelected(methodName));
                        builder.AddContent(300, methodName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(_paymentError))
                    {
                        builder.OpenElement(301, "div");
                        builder.AddAttribute(302, "class", "text-danger small mt-1");
                        builder.AddContent(303, _paymentError);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(304, "div");
                builder.AddAttribute(305, "class", "col-md-4 mb-3");
                builder.AddAttribute(306, "id", "paid-field");
                builder.AddMarkupContent(307, "<label class=\"form-label\">\n                            Paid Amount <span class=\"text-danger\">*</span></label>\n\n                        ");
                builder.OpenElement(308, "input");
                builder.AddAttribute(309, "data-money", "true");
                builder.AddAttribute(310, "type", "number");
                builder.AddAttribute(311, "min", "0");
                builder.AddAttribute(312, "step", "0.01");
                builder.AddAttribute(313, "class", "form-control");
                // Editable only with Cash alone. Otherwise it shows the split sum that
                // RecomputeSplitTotal keeps in the model.
                builder.AddAttribute(314, "readonly", !IsSimpleCashOnly);
                builder.AddAttribute(315, "value", ToInputNumber(_model.EnteredPaidAmount));
                builder.AddAttribute(316, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, EnteredPaidAmountChanged));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(317, "\n\n                    ");

                builder.OpenElement(318, "div");
                builder.AddAttribute(319, "class", "col-md-4 mb-3");
                builder.AddAttribute(320, "id", "balance-field");
                builder.AddMarkupContent(321, "<label class=\"form-label\">\n                            Balance <span class=\"text-danger\">*</span></label>\n\n                        ");
                builder.OpenElement(322, "input");
                builder.AddAttribute(323, "type", "text");
                builder.AddAttribute(324, "class", "form-control");
                builder.AddAttribute(325, "readonly");
                // This is the projected balance after any supplier advance, not simply the total
                // minus the entered amount.
                builder.AddAttribute(326, "value", FormatMoney(_projectedBalance));
                builder.CloseElement();
                builder.CloseElement();

                // Splits appear only for multi-type or non-cash selections, and not while Unpaid,
                // where the splits have been cleared.
                if (!IsSimpleCashOnly && !string.Equals(_model.PaymentStatus, "Unpaid", StringComparison.OrdinalIgnoreCase))
                {
                    builder.OpenElement(327, "div");
                    builder.AddAttribute(328, "class", "col-md-12 mb-3");
                    builder.AddAttribute(329, "id", "payment-splits-wrapper");
                    builder.OpenElement(330, "div");
                    builder.AddAttribute(331, "class", "card");
                    builder.OpenElement(332, "div");
                    builder.AddAttribute(333, "class", "card-body py-3");
                    builder.AddMarkupContent(334, "<h6 class=\"mb-3 text-primary\"><i class=\"ti ti-arrows-split me-1\"></i>\n                                        Payment Split Details\n                                    </h6>");
                    foreach (var split in _model.PaymentSplits)
                    {
                        builder.OpenElement(335, "div");
                        builder.AddAttribute(336, "class", "border rounded p-3 mb-3");
                        builder.OpenElement(337, "div");
                        builder.AddAttribute(338, "class", "row g-3");

                        builder.OpenElement(339, "div");
                        builder.AddAttribute(340, "class", "col-md-3");
                        builder.OpenElement(341, "label");
                        builder.AddAttribute(342, "class", "form-label mb-1 small fw-semibold");
                        builder.AddContent(343, split.PaymentMethodName);
                        builder.AddMarkupContent(344, " Amount\n                                                    ");
                        builder.CloseElement();
                        builder.AddMarkupContent(345, "\n\n                                                    ");
                        builder.OpenElement(346, "input");
                        builder.AddAttribute(347, "data-money", "true");
                        builder.AddAttribute(348, "type", "number");
                        builder.AddAttribute(349, "min", "0");
                        builder.AddAttribute(350, "step", "0.01");
                        builder.AddAttribute(351, "class", "form-control");
                        builder.AddAttribute(352, "value", ToInputNumber(split.Amount));
                        // The lambda captures this split, so each amount box updates its own row
                        // and then the paid amount.
                        builder.AddAttribute(353, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SplitAmountChanged(split, args)));
                        builder.CloseElement();
                        builder.CloseElement();

                        // Only bank transfer rows get an account, reference and note.
                        // ValidatePayment requires the account for these rows.
                        if (split.IsBankTransfer)
                        {
                            builder.OpenElement(354, "div");
                            builder.AddAttribute(355, "class", "col-md-4");
                            builder.AddMarkupContent(356, "<label class=\"form-label mb-1 small\">\n                                                            Bank Account\n                                                        </label>\n\n                                                        ");
                            builder.OpenElement(357, "select");
                            builder.AddAttribute(358, "class", "form-select mirelin-select2 purchase-reference-select2");
                            builder.AddAttribute(359, "data-placeholder", "-- SELECT BANK ACCOUNT --");
                            // A null account shows as 0, which selects the placeholder option.
                            builder.AddAttribute(360, "value", split.BankAccountId.GetValueOrDefault());
                            builder.AddAttribute(361, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SplitBankChanged(split, args)));
                            builder.OpenElement(362, "option");
                            builder.AddAttribute(363, "value", "0");
                            builder.AddContent(364, "-- SELECT BANK ACCOUNT --");
                            builder.CloseElement();
                            foreach (var bankAccount in _formData.BankAccounts)
                            {
                                builder.OpenElement(365, "option");
                                builder.AddAttribute(366, "value", bankAccount.ServerId);
                                builder.AddContent(367, bankAccount.DisplayName);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.OpenElement(368, "div");
                            builder.AddAttribute(369, "class", "col-md-2");
                            builder.AddMarkupContent(370, "<label class=\"form-label mb-1 small\">Ref No.</label>\n                                                        ");
                            builder.OpenElement(371, "input");
                            builder.AddAttribute(372, "type", "text");
                            builder.AddAttribute(373, "class", "form-control");
                            builder.AddAttribute(374, "placeholder", "Txn / cheque no.");
                            builder.AddAttribute(375, "value", BindConverter.FormatValue(split.TransactionRefNo));
                            builder.AddAttribute(376, "onchange", EventCallback.Factory.CreateBinder(this, value => split.TransactionRefNo = value, split.TransactionRefNo));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.CloseElement();

                            builder.OpenElement(377, "div");
                            builder.AddAttribute(378, "class", "col-md-3");
                            builder.AddMarkupContent(379, "<label class=\"form-label mb-1 small\">Note</label>\n                                                        ");
                            builder.OpenElement(380, "input");
                            builder.AddAttribute(381, "type", "text");
                            builder.AddAttribute(382, "class", "form-control");
                            builder.AddAttribute(383, "placeholder", "Optional note");
                            builder.AddAttribute(384, "value", BindConverter.FormatValue(split.Note));
                            builder.AddAttribute(385, "onchange", EventCallback.Factory.CreateBinder(this, value => split.Note = value, split.Note));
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

                builder.CloseElement();

                // The advance box appears only when a positive balance will actually be applied.
                if (_supplierBalance > 0m)
                {
                    builder.OpenElement(386, "div");
                    builder.AddAttribute(387, "class", "alert alert-info");

                    builder.OpenElement(388, "div");
                    builder.AddAttribute(389, "class", "d-flex justify-content-between flex-wrap gap-2");
                    builder.AddMarkupContent(390, "<span>Supplier Advance Available</span>\n                            ");
                    builder.OpenElement(391, "strong");
                    builder.AddContent(392, FormatMoney(_supplierBalance));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(393, "\n\n                        ");

                    builder.OpenElement(394, "div");
                    builder.AddAttribute(395, "class", "d-flex justify-content-between flex-wrap gap-2");
                    builder.AddMarkupContent(396, "<span>Advance Applied to this Purchase</span>\n                            ");
                    builder.OpenElement(397, "strong");
                    builder.AddContent(398, FormatMoney(_advanceApplied));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(399, "\n\n                        ");

                    builder.OpenElement(400, "div");
                    builder.AddAttribute(401, "class", "d-flex justify-content-between flex-wrap gap-2");
                    builder.AddMarkupContent(402, "<span>Current Payment Applied</span>\n                            ");
                    builder.OpenElement(403, "strong");
                    builder.AddContent(404, FormatMoney(_currentPaymentApplied));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(405, "\n\n                        <hr class=\"my-2\">\n\n                        ");

                    builder.OpenElement(406, "div");
                    builder.AddAttribute(407, "class", "d-flex justify-content-between flex-wrap gap-2");
                    builder.AddMarkupContent(408, "<strong>Final Paid</strong>\n                            ");
                    builder.OpenElement(409, "strong");
                    builder.AddContent(410, FormatMoney(_projectedPaidAmount));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }

            // Note
            builder.OpenElement(411, "div");
            // The binder writes the note into the model on change only, with no recalculation.
            builder.AddAttribute(412, "class", "row mb-3");
            builder.OpenElement(413, "div");
            builder.AddAttribute(414, "class", "col-md-12");
            builder.AddMarkupContent(415, "<label class=\"form-label\">\n                        Note\n                    </label>\n\n                    ");
            builder.OpenElement(416, "textarea");
            builder.AddAttribute(417, "rows", "4");
            builder.AddAttribute(418, "class", "form-control");
            builder.AddAttribute(419, "value", BindConverter.FormatValue(_model.Note));
            builder.AddAttribute(420, "onchange", EventCallback.Factory.CreateBinder(this, value => _model.Note = value, _model.Note));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(421, "\n\n\n            ");

            // Actions
            builder.OpenElement(422, "div");
            builder.AddAttribute(423, "class", "d-flex\n                justify-content-end\n                gap-3\n                mt-4");
            // The save error sits beside the buttons so it stays visible after a rejected submit.
            if (!string.IsNullOrWhiteSpace(_saveError))
            {
                builder.OpenElement(424, "div");
                builder.AddAttribute(425, "class", "alert alert-danger");
                builder.AddContent(426, _saveError);
                builder.CloseElement();
            }
            builder.OpenElement(427, "button");
            builder.AddAttribute(428, "type", "button");
            builder.AddAttribute(429, "class", "btn btn-primary");
            // Disabled while a save is running, with the label switching to Saving… so the state
            // is visible.
            builder.AddAttribute(430, "disabled", _saving);
            builder.AddAttribute(431, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePurchaseAsync));
            builder.AddContent(432, _saving ? "Saving..." : "Submit");
            builder.CloseElement();
            builder.AddMarkupContent(433, "\n\n\n                ");
            builder.OpenElement(434, "button");
            builder.AddAttribute(435, "type", "button");
            builder.AddAttribute(436, "class", "btn\n                    btn-light-danger\n                    text-danger");
            builder.AddAttribute(437, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToList));
            builder.AddMarkupContent(438, "\n\n                    Cancel\n\n                ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // These table styles render in every state, outside the loading, error and form branches.
        builder.AddMarkupContent(439, "<style>\n    .web-order-table tbody tr.web-trailing-product-row > td {\n        background-color: #fffef0 !important;\n    }\n\n    .web-order-table .web-product-display {\n        min-height: 38px;\n        display: flex;\n        align-items: center;\n        width: 100%;\n        padding: 6px 12px;\n        border: 1px solid #dee2e6;\n        border-radius: .375rem;\n        background: #fff;\n        color: #212529;\n        font-size: .875rem;\n        line-height: 1.5;\n        white-space: nowrap;\n        overflow: hidden;\n        text-overflow: ellipsis;\n    }\n\n    .web-order-table .action-cell {\n        white-space: nowrap;\n    }\n\n    .web-order-table .action-cell .btn {\n        padding: .15rem .22rem !important;\n        line-height: 1 !important;\n    }\n\n    .web-order-table .action-cell .ti {\n        font-size: 1.35rem !important;\n    }\n\n    .web-order-table .qty {\n        width: 75px !important;\n        min-width: 75px !important;\n        text-align: center;\n    }\n</style>");

        // Line editor modal
        if (_editingPurchaseLine != null)
        {
            // Rendered after the page content whenever a line is being edited. The d-block class
            // shows it without the Bootstrap modal script, and the earlier
            // body:has(.modal.d-block) rule blurs the rest of the page.
            builder.OpenElement(440, "div");
            builder.AddAttribute(441, "class", "modal d-block");
            builder.AddAttribute(442, "tabindex", "-1");
            builder.AddAttribute(443, "style", "background:rgba(0,0,0,.45);");
            builder.OpenElement(444, "div");
            builder.AddAttribute(445, "class", "modal-dialog modal-lg modal-dialog-centered");
            builder.OpenElement(446, "div");
            builder.AddAttribute(447, "class", "modal-content");

            builder.OpenElement(448, "div");
            builder.AddAttribute(449, "class", "modal-header");
            builder.OpenElement(450, "h5");
            builder.AddAttribute(451, "class", "modal-title");
            builder.AddMarkupContent(452, "<i class=\"ti ti-edit me-2\"></i>\n                        Edit Product:\n                        ");
            builder.AddContent(453, _editingPurchaseLine.ProductName);
            builder.CloseElement();
            builder.AddMarkupContent(454, "\n\n                    ");
            builder.OpenElement(455, "button");
            builder.AddAttribute(456, "type", "button");
            builder.AddAttribute(457, "class", "btn-close");
            builder.AddAttribute(458, "aria-label", "Close");
            builder.AddAttribute(459, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePurchaseLineEditor));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(460, "\n\n                ");

            builder.OpenElement(461, "div");
            builder.AddAttribute(462, "class", "modal-body");
            if (!string.IsNullOrWhiteSpace(_purchaseLineEditError))
            {
                builder.OpenElement(463, "div");
                builder.AddAttribute(464, "class", "alert alert-danger py-2");
                builder.AddContent(465, _purchaseLineEditError);
                builder.CloseElement();
            }
            builder.OpenElement(466, "div");
            builder.AddAttribute(467, "class", "row g-3");

            builder.OpenElement(468, "div");
            builder.AddAttribute(469, "class", "col-sm-6");
            builder.AddMarkupContent(470, "<label class=\"form-label\">\n                                Product Cost\n                            </label>\n\n                            ");
            builder.OpenElement(471, "input");
            builder.AddAttribute(472, "data-money", "true");
            builder.AddAttribute(473, "type", "number");
            builder.AddAttribute(474, "min", "0");
            builder.AddAttribute(475, "step", "0.01");
            builder.AddAttribute(476, "class", "form-control");
            builder.AddAttribute(477, "value", ToInputNumber(_purchaseEditCost));
            // Each modal input updates only its draft, and the subtotal preview follows on the
            // next render.
            builder.AddAttribute(478, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PurchaseEditCostChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(479, "\n\n                        ");

            builder.OpenElement(480, "div");
            builder.AddAttribute(481, "class", "col-sm-6");
            builder.AddMarkupContent(482, "<label class=\"form-label\">\n                                Quantity\n                            </label>\n\n                            ");
            builder.OpenElement(483, "input");
            builder.AddAttribute(484, "type", "number");
            builder.AddAttribute(485, "min", "1");
            builder.AddAttribute(486, "step", "1");
            builder.AddAttribute(487, "class", "form-control");
            builder.AddAttribute(488, "value", ToInputNumber(_purchaseEditQuantity));
            builder.AddAttribute(489, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PurchaseEditQuantityChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(490, "\n\n                        ");

            builder.OpenElement(491, "div");
            builder.AddAttribute(492, "class", "col-sm-6");
            builder.AddMarkupContent(493, "<label class=\"form-label\">\n                                Discount\n                            </label>\n\n                            ");
            builder.OpenElement(494, "input");
            builder.AddAttribute(495, "type", "number");
            builder.AddAttribute(496, "min", "0");
            builder.AddAttribute(497, "step", "0.01");
            builder.AddAttribute(498, "class", "form-control");
            builder.AddAttribute(499, "value", ToInputNumber(_purchaseEditDiscount));
            builder.AddAttribute(500, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PurchaseEditDiscountChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(501, "\n\n                        ");

            builder.OpenElement(502, "div");
            builder.AddAttribute(503, "class", "col-sm-6");
            builder.AddMarkupContent(504, "<label class=\"form-label\">\n                                Vat %\n                            </label>\n\n                            ");
            builder.OpenElement(505, "input");
            builder.AddAttribute(506, "type", "number");
            builder.AddAttribute(507, "min", "0");
            builder.AddAttribute(508, "step", "0.01");
            builder.AddAttribute(509, "class", "form-control");
            builder.AddAttribute(510, "value", ToInputNumber(_purchaseEditTax));
            builder.AddAttribute(511, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PurchaseEditTaxChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(512, "\n\n                        ");

            builder.OpenElement(513, "div");
            builder.AddAttribute(514, "class", "col-sm-6");
            builder.AddMarkupContent(515, "<label class=\"form-label\">\n                                Serial No\n                            </label>\n\n                            ");
            builder.OpenElement(516, "input");
            builder.AddAttribute(517, "type", "text");
            builder.AddAttribute(518, "class", "form-control");
            builder.AddAttribute(519, "placeholder", "Enter Serial No (Optional)");
            builder.AddAttribute(520, "value", BindConverter.FormatValue(_purchaseEditSerialNo));
            // The serial number is written to its draft on change and trimmed only when the line
            // is saved.
            builder.AddAttribute(521, "onchange", EventCallback.Factory.CreateBinder(this, value => _purchaseEditSerialNo = value, _purchaseEditSerialNo));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(522, "\n\n                        ");

            builder.OpenElement(523, "div");
            builder.AddAttribute(524, "class", "col-sm-6");
            builder.AddMarkupContent(525, "<label class=\"form-label\">\n                                Subtotal\n                            </label>\n\n                            ");
            builder.OpenElement(526, "input");
            builder.AddAttribute(527, "type", "text");
            builder.AddAttribute(528, "class", "form-control");
            builder.AddAttribute(529, "readonly");
            // Recomputed from the drafts on each render; the line itself is unchanged until Save
            // Changes.
            builder.AddAttribute(530, "value", FormatMoney(PurchaseEditSubtotal));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(531, "\n\n                ");

            builder.OpenElement(532, "div");
            builder.AddAttribute(533, "class", "modal-footer");
            builder.OpenElement(534, "button");
            builder.AddAttribute(535, "type", "button");
            builder.AddAttribute(536, "class", "btn btn-primary");
            // Validates the drafts, writes them back, recalculates the totals and closes the
            // modal.
            builder.AddAttribute(537, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SavePurchaseLineEditor));
            builder.AddMarkupContent(538, "\n                        Save Changes\n                    ");
            builder.CloseElement();
            builder.AddMarkupContent(539, "\n\n                    ");
            builder.OpenElement(540, "button");
            builder.AddAttribute(541, "type", "button");
            builder.AddAttribute(542, "class", "btn btn-secondary");
            // Closes the modal without touching the line, so every draft change is discarded.
            builder.AddAttribute(543, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePurchaseLineEditor));
            builder.AddMarkupContent(544, "\n                        Cancel\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
