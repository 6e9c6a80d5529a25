/*
 * Drives a page that creates a new sale or edits an existing one, covering its customer, store,
 * product lines, order-level charges and, for new sales, the payment plan. OnParametersSetAsync
 * checks permissions and loads settings and lookup data. It then either fills in the stored sale's
 * lines or builds a new model with default values. Product, customer and store choices arrive from
 * Select2 widgets through JS-invokable search and selection callbacks, or from the barcode
 * scanner, and both are wired up after the first render. Each line change runs RecalculateLine,
 * then RecalculateTotal, then (create mode only) ApplyPaymentStatusRules and
 * RecalculatePaymentPreview, so the totals, payment splits and projected balance stay consistent.
 * SaveSaleAsync recomputes and validates before it persists through SaleLocalService, and error
 * strings are shown as toasts after a render only when they change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Models.Shared;
using Mirelin.Maui.Services;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Sale;
using Mirelin.Maui.Services.Settings;
using System.Globalization;

namespace Mirelin.Maui.Components.Pages.Sale;

[Route("/sale/new")]
[Route("/sale/edit/{LocalId}")]
public partial class SaleUpsert : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used for toasts, the Select2 and barcode scanner scripts, and the one-time registration of
    /// callbacks into this component.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private SaleFormDataLocalService SaleFormDataLocalService { get; set; } = default!;

    [Inject]
    private SaleLocalService SaleLocalService { get; set; } = default!;

    /// <summary>
    /// Bound from the edit route; any non-blank value switches the page into edit mode, and on the
    /// create route it stays null.
    /// </summary>
    [Parameter]
    public string? LocalId { get; set; }

    /// <summary>
    /// Starts true so the first render shows the loading state; OnParametersSetAsync clears it in
    /// its finally block on every exit path.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Guards SaveSaleAsync against a second submit while a save is still awaiting the service.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// Load-level error (permission, not found or load failure); the page shows this instead of the
    /// form.
    /// </summary>
    private string _error = string.Empty;

    private string _saveError = string.Empty;

    /// <summary>
    /// Shared message slot for the product picker and the inline line inputs; a later handler
    /// overwrites or clears it.
    /// </summary>
    private string _productError = string.Empty;
    // Bumped when a typed quantity is capped, so the quantity inputs are rebuilt with the capped
    // value even when it equals the previous one.
    private int _quantityInputVersion;

    /// <summary>
    /// Lookup lists for the form; the search handlers replace individual lists in place, so it
    /// holds only the latest search results.
    /// </summary>
    private SaleFormData _formData = new();

    /// <summary>
    /// Starts as an empty model so bindings have a target before OnParametersSetAsync replaces it.
    /// </summary>
    private SaleEditModel _model = new();

    /// <summary>
    /// Filtered, ordered view of _formData.Products for the picker, rebuilt by LoadProductOptions
    /// and capped at 25 entries.
    /// </summary>
    private List<SaleFormProductItem> _productOptions = new();

    /// <summary>
    /// One-shot flag read and cleared in OnAfterRenderAsync to ask the sync script to rebuild the
    /// product dropdown; it starts true so the first render rebuilds it.
    /// </summary>
    private bool _refreshProductSelect2 = true;

    /// <summary>
    /// One-shot flag that re-initialises the payment Select2 elements after the next render, set
    /// whenever payment type or status selections change.
    /// </summary>
    private bool _paymentSelect2NeedsInit = true;

    private string _productSearch = string.Empty;

    private string _customerSearch = string.Empty;

    private string _storeSearch = string.Empty;

    /// <summary>
    /// Transient selection: set just before AddSelectedProduct runs and reset to 0 afterwards, so 0
    /// means nothing is picked.
    /// </summary>
    private int _selectedProductId;

    /// <summary>
    /// Separate .NET reference handed to the barcode scanner script; DisposeAsync releases it
    /// together with the Select2 reference.
    /// </summary>
    private DotNetObjectReference<SaleUpsert>? _barcodeScannerRef;

    /// <summary>
    /// Reference shared by all six Select2 search and selection registrations made on the first
    /// render.
    /// </summary>
    private DotNetObjectReference<SaleUpsert>? _select2SearchRef;

    private bool _barcodeScannerInitialized;

    /// <summary>
    /// The page is in edit mode whenever a route id is present; many payment methods return early
    /// in this mode.
    /// </summary>
    private bool IsEditMode => !string.IsNullOrWhiteSpace(LocalId);

    private string PageTitleText =>
        IsEditMode
            ? "Edit Sale"
            : "Add Sale";

    private bool IsAdmin =>
        AuthSession.IsInRole("Admin");

    private bool CanCreate =>
        IsAdmin || AuthSession.HasPermission("CanCreateSales");

    private bool CanEdit =>
        IsAdmin || AuthSession.HasPermission("CanEditSales");

    private bool CanEditSalePrice =>
        IsAdmin || AuthSession.HasPermission("CanEditSalePrice");

    /// <summary>
    /// The store cannot change while editing or once any line exists, because each line's
    /// AvailableQuantity was read from the selected store's product search.
    /// </summary>
    private bool StoreLocked =>
        IsEditMode || _model.Details.Count > 0;

    /// <summary>
    /// Resolved against the current customer list; if a search replaced the list without this id,
    /// this is null and the balance reads as 0.
    /// </summary>
    private SaleFormCustomerItem? SelectedCustomer =>
        _formData.Customers.FirstOrDefault(x => x.Id == _model.CustomerId);

    private decimal CustomerBalance =>
        SelectedCustomer?.Balance ?? 0;

    /// <summary>
    /// Hidden for customer 1 (the walk-in id used by IsWalkInCustomer) and for balances that round
    /// to zero at two decimals, such as 0.004.
    /// </summary>
    private bool ShowCustomerBalance =>
        _model.CustomerId != 1 &&
        Math.Abs(CustomerBalance) >= 0.005m;

    /// <summary>
    /// Commission columns appear once any line has a positive commission subtotal or a reference
    /// person is entered.
    /// </summary>
    private bool ShowCommissionColumns =>
        _model.Details.Any(x => (x.BonusSubtotal ?? 0) > 0) ||
        !string.IsNullOrWhiteSpace(_model.RefpersonName);

    /// <summary>
    /// Applies the order's tax, discount and shipping to the summed line commissions, floored at 0.
    /// For example, commissions of 200 with OrderTax 5 and Discount 30 give 200 + 10 - 30 = 180.
    /// </summary>
    private decimal TotalCommissionAmount
    {
        get
        {
            var lineCommission =
                _model.Details.Sum(x => x.BonusSubtotal ?? 0);

            return Math.Max(
                lineCommission +
                (lineCommission * _model.OrderTax / 100m) -
                _model.Discount +
                _model.ShippingCost,
                0);
        }
    }

    /// <summary>
    /// Keeps header and footer colspans in step with the two extra commission columns.
    /// </summary>
    private int ProductTableColumnCount =>
        ShowCommissionColumns
            ? 10
            : 8;

    /// <summary>
    /// The four preview values below are written only by RecalculatePaymentPreview and are copied
    /// into the model's PaidAmount, Balance and PaymentStatus.
    /// </summary>
    private decimal _advanceApplied;
    private decimal _currentPaymentApplied;
    private decimal _projectedPaidAmount;
    private decimal _projectedBalance;

    /// <summary>
    /// Line currently open in the line editor, or null when it is closed; edits go into the
    /// buffered fields below until SaveLineEditor applies them.
    /// </summary>
    private SaleEditLineModel? _editingLine;

    private decimal _editPurchasePrice;
    private decimal _editNetUnitPrice;
    private decimal _editBonusUnitPrice;
    private decimal _editQuantity;
    private decimal _editDiscount;
    private decimal _editTax;
    private string? _editSerialNo;

    /// <summary>
    /// Loaded on each parameter set; supplies the default customer, the VAT default, the closing
    /// time for the business date and money formatting, and may be null.
    /// </summary>
    private LocalDefaultSetting? _defaultSetting;

    /// <summary>
    /// Customer id 1 is treated as walk-in; such sales are forced to Paid and get no advance
    /// credit.
    /// </summary>
    private bool IsWalkInCustomer =>
        _model.CustomerId == 1;

    private bool IsRequestedUnpaid =>
        string.Equals(
            _model.RequestedPaymentStatus,
            "Unpaid",
            StringComparison.OrdinalIgnoreCase);

    private bool IsRequestedPartial =>
        string.Equals(
            _model.RequestedPaymentStatus,
            "Partial",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only when exactly one payment type, Cash, is selected; in that case there are no splits
    /// and the paid amount is typed directly.
    /// </summary>
    private bool IsSimpleCashOnly =>
        _selectedPaymentTypes.Count == 1 &&
        string.Equals(
            _selectedPaymentTypes[0],
            "Cash",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sum of the split amounts; in split mode it becomes EnteredPaidAmount through
    /// RecomputeSplitTotal.
    /// </summary>
    private decimal SplitTotal =>
        _model.PaymentSplits.Sum(x => x.Amount);

    /// <summary>
    /// A positive customer balance counts as advance credit; negative balances and walk-in
    /// customers give none.
    /// </summary>
    private decimal AvailableCustomerAdvance =>
        IsWalkInCustomer
            ? 0
            : Math.Max(CustomerBalance, 0);

    /// <summary>
    /// The selected payment method names; PaymentType and PaymentSplits are both derived from this
    /// list.
    /// </summary>
    private readonly List<string> _selectedPaymentTypes = new();

    private string _paymentError = string.Empty;

    /// <summary>
    /// The last value toasted for each error slot, compared in ShowSaleToastErrorsAsync so a
    /// message is toasted once per change rather than on every render.
    /// </summary>
    private string _lastLoadToastError = string.Empty;
    private string _lastProductToastError = string.Empty;
    private string _lastPaymentToastError = string.Empty;
    private string _lastSaveToastError = string.Empty;
    private string _lastLineToastError = string.Empty;
    private string _lineEditError = string.Empty;

    /// <summary>
    /// The latest term sent by each Select2 search; a search that finishes after a newer one
    /// started will not overwrite the stored list.
    /// </summary>
    private string _latestCustomerSelect2Search = string.Empty;
    private string _latestStoreSelect2Search = string.Empty;
    private string _latestProductSelect2Search = string.Empty;

    /// <summary>
    /// Live preview for the line editor, computed from the buffered values and not yet applied to
    /// the line.
    /// </summary>
    private decimal EditSubtotal =>
        SaleCalculationHelper.CalculateLineSubtotal(
            _editQuantity,
            _editNetUnitPrice,
            _editDiscount,
            _editTax);

    /// <summary>
    /// Commission preview in the line editor, computed from the same buffered quantity, discount
    /// and tax as EditSubtotal.
    /// </summary>
    private decimal EditBonusSubtotal =>
        SaleCalculationHelper.CalculateBonusSubtotal(
            _editQuantity,
            _editBonusUnitPrice,
            _editDiscount,
            _editTax);

    /// <summary>
    /// Runs whenever route parameters change, including when switching between the create and edit
    /// routes, so it resets the error slots before reloading.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = string.Empty;
        _productError = string.Empty;

        // The permission early returns still pass through finally, so _loading is cleared and the
        // error view shows.
        try
        {
            if (IsEditMode)
            {
                if (!CanEdit)
                {
                    _error = "You do not have permission to edit Sales.";
                    return;
                }
            }
            else if (!CanCreate)
            {
                _error = "You do not have permission to create Sales.";
                return;
            }

            // Settings must load before the model is built, because GetBusinessDate and the VAT
            // default read them.
            _defaultSetting = await DefaultSettingLocalService.GetAsync();

            if (IsEditMode)
            {
                // Edit mode works on the stored model as returned by the service; no payment
                // defaults are applied.
                var existing = await SaleLocalService.GetForEditAsync(
                    LocalId!);

                if (existing == null)
                {
                    _error = "Sale not found.";
                    return;
                }

                _model = existing;
                // Form data is requested for the sale's own store, customer and product ids so
                // that HydrateEditLines can look them up.
                var formData = await SaleFormDataLocalService.GetAsync(
                    _model.StoreId,
                    _model.CustomerId,
                    _model.Details.Select(x => x.ProductId));
                _formData = formData;

                // Must follow the _formData assignment because it reads product details from
                // _formData.Products.
                HydrateEditLines();

                LoadProductOptions();

                // Returns without InitializeCreatePaymentUi; in edit mode the payment fields stay
                // as loaded.
                return;
            }

            var defaultCustomerId =
                _defaultSetting?.CustomerId ?? 0;
            // The default customer id is passed only when positive, and 0 becomes null.
            var formDataResult = await SaleFormDataLocalService.GetAsync(
                null,
                defaultCustomerId > 0
                    ? defaultCustomerId
                    : null,
                null);
            _formData = formDataResult;

            // Falls back to 0 when the default customer is not in the returned list, so validation
            // then asks the user to choose one.
            if (!_formData.Customers.Any(x => x.Id == defaultCustomerId))
            {
                defaultCustomerId = 0;
            }

            // StoreId 0 means no store is chosen; the picker stays empty and products cannot be
            // added until a store is selected.
            _model = new SaleEditModel
            {
                SaleDate = GetBusinessDate(),
                CustomerId = defaultCustomerId,
                StoreId = 0,
                OrderTax = _defaultSetting?.VatEnabled == true
                    ? _defaultSetting.VatValue
                    : 0,
                Discount = 0,
                ShippingCost = 0,
                TotalCost = 0,
                EnteredPaidAmount = 0,
                PaidAmount = 0,
                Balance = 0,
                Status = "Completed",
                RequestedPaymentStatus = "Unpaid",
                PaymentStatus = "Unpaid",
                PaymentType = "Cash",
                IsReturn = false
            };

            // With StoreId 0 this clears the options; the payment UI is set up after the model
            // exists because it reads PaymentType and the statuses.
            LoadProductOptions();
            InitializeCreatePaymentUi();
        }
        catch
        {
            _error = "Unable to load Sale form.";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// After the configured closing time the sale is dated the next day. For example, with closing
    /// at 22:00, a sale at 23:15 is dated tomorrow, while one at exactly 22:00 keeps today because
    /// the comparison is strict.
    /// </summary>
    private DateTime GetBusinessDate()
    {
        var now = DateTime.Now;

        if (_defaultSetting?.ClosingTime is { } closingTime &&
            now.TimeOfDay > closingTime)
        {
            return now.Date.AddDays(1);
        }

        return now.Date;
    }

    private void CustomerChanged(
        ChangeEventArgs args)
    {
        // A non-numeric or empty value becomes 0, which ValidateSaleForm rejects as no customer
        // selected.
        _model.CustomerId = TryReadInt(args.Value);

        // In edit mode only the id changes, and payment state is not recalculated.
        if (IsEditMode)
        {
            return;
        }

        // Picking the walk-in customer forces a Paid request before the payment rules run.
        if (IsWalkInCustomer)
        {
            _model.RequestedPaymentStatus = "Paid";
        }

        ApplyPaymentStatusRules();
    }

    private async Task StoreChangedAsync(
        ChangeEventArgs args)
    {
        // Ignored once the store is locked, so existing lines keep stock figures from one store.
        if (StoreLocked)
        {
            return;
        }

        var storeId = TryReadInt(
            args.Value);

        _model.StoreId = storeId;

        // A valid store loads its first 25 products with no search term; store 0 leaves an empty
        // list.
        _formData.Products =
            storeId > 0
                ? await SaleFormDataLocalService.SearchProductsAsync(
                    storeId,
                    null,
                    null,
                    25)
                : new List<SaleFormProductItem>();

        // Clears the picker state so a product chosen for the old store cannot be added to the new
        // one.
        _productSearch = string.Empty;
        _selectedProductId = 0;
        _productError = string.Empty;

        LoadProductOptions();
        _refreshProductSelect2 = true;
    }

    /// <summary>
    /// Every keystroke clears the pending pick and re-queries the store's products for the new
    /// term.
    /// </summary>
    private async Task ProductSearchChanged(
        ChangeEventArgs args)
    {
        _productSearch =
            args.Value?.ToString() ??
            string.Empty;

        _selectedProductId = 0;

        _productError = string.Empty;

        await ReloadProductOptionsAsync();
    }

    /// <summary>
    /// Re-queries the selected store with the current search and then re-filters locally; with no
    /// store it empties the list.
    /// </summary>
    private async Task ReloadProductOptionsAsync()
    {
        _formData.Products =
            _model.StoreId > 0
                ? await SaleFormDataLocalService.SearchProductsAsync(
                    _model.StoreId,
                    _productSearch,
                    null,
                    25)
                : new List<SaleFormProductItem>();

        LoadProductOptions();
    }

    private async Task CustomerSearchChangedAsync(
        ChangeEventArgs args)
    {
        // A null value is treated as an empty search.
        _customerSearch = args.Value?.ToString() ?? string.Empty;

        // The current customer id is passed when positive, and null otherwise.
        _formData.Customers = await SaleFormDataLocalService.SearchCustomersAsync(
            _customerSearch,
            _model.CustomerId > 0 ? _model.CustomerId : null,
            50);
    }

    private async Task StoreSearchChangedAsync(
        ChangeEventArgs args)
    {
        _storeSearch = args.Value?.ToString() ?? string.Empty;

        _formData.Stores = await SaleFormDataLocalService.SearchStoresAsync(
            _storeSearch,
            _model.StoreId > 0 ? _model.StoreId : null,
            25);
    }

    /// <summary>
    /// Called from the Select2 customer widget. The term is recorded before the await; afterwards
    /// the results update _formData only if no newer term arrived. For example, if the search for
    /// "an" finishes after "ann" was sent, its results still go back to the widget but do not
    /// replace the stored list.
    /// </summary>
    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchCustomersForSelect2Async(
        string? term)
    {
        term ??= string.Empty;
        _latestCustomerSelect2Search = term;

        var customers = await SaleFormDataLocalService.SearchCustomersAsync(
            term,
            _model.CustomerId > 0 ? _model.CustomerId : null,
            50);

        if (string.Equals(
                _latestCustomerSelect2Search,
                term,
                StringComparison.Ordinal))
        {
            _formData.Customers = customers;
        }

        // Ids use the invariant culture so the selected id parses back through TryReadInt; the
        // text always has the form "Name (phone)".
        return customers
            .Select(c => new Select2ResultDto
            {
                Id = c.Id.ToString(
                    CultureInfo.InvariantCulture),

                Text =
                    c.Name +
                    " (" +
                    c.PhoneNumber +
                    ")"
            })
            .ToList();
    }

    /// <summary>
    /// Same stale-result check as the customer search, applied to the store list.
    /// </summary>
    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchStoresForSelect2Async(
        string? term)
    {
        term ??= string.Empty;
        _latestStoreSelect2Search = term;

        var stores = await SaleFormDataLocalService.SearchStoresAsync(
            term,
            _model.StoreId > 0 ? _model.StoreId : null,
            25);

        if (string.Equals(
                _latestStoreSelect2Search,
                term,
                StringComparison.Ordinal))
        {
            _formData.Stores = stores;
        }

        return stores
            .Select(s => new Select2ResultDto
            {
                Id = s.Id.ToString(
                    CultureInfo.InvariantCulture),

                Text = s.Name
            })
            .ToList();
    }

    /// <summary>
    /// The term is recorded before the store check, so a search made without a store still
    /// supersedes any older pending product search.
    /// </summary>
    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchProductsForSelect2Async(
        string? term)
    {
        term ??= string.Empty;
        _latestProductSelect2Search = term;

        if (_model.StoreId <= 0)
        {
            return new List<Select2ResultDto>();
        }

        var products = await SaleFormDataLocalService.SearchProductsAsync(
            _model.StoreId,
            term,
            null,
            25);

        if (string.Equals(
                _latestProductSelect2Search,
                term,
                StringComparison.Ordinal))
        {
            _formData.Products = products;
        }

        // Mirrors LoadProductOptions: only sellable products, in-stock first and then by name, at
        // most 25. Stock under 1, such as 0.5, is flagged as out of stock.
        return products
            .Where(x => x.CanUseInSale)
            .OrderByDescending(x => x.AvailableQuantity > 0)
            .ThenBy(x => x.Name)
            .Take(25)
            .Select(x => new Select2ResultDto
            {
                Id = x.ProductId!.Value.ToString(
                    CultureInfo.InvariantCulture),

                Text =
                    x.Name +
                    " - " +
                    x.Code,

                Stock = FormatQuantity(
                    x.AvailableQuantity),

                Unit = x.UnitName,

                OutOfStock = x.AvailableQuantity < 1
            })
            .ToList();
    }

    /// <summary>
    /// JS-initiated calls do not trigger a render by themselves, so each selection callback reuses
    /// the normal change handler and then requests a render explicitly.
    /// </summary>
    [JSInvokable]
    public async Task SelectCustomerForSelect2Async(
        string? selectedId)
    {
        CustomerChanged(new ChangeEventArgs
        {
            Value = selectedId
        });

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Goes through StoreChangedAsync, so a locked store ignores the selection while still
    /// re-rendering.
    /// </summary>
    [JSInvokable]
    public async Task SelectStoreForSelect2Async(
        string? selectedId)
    {
        await StoreChangedAsync(new ChangeEventArgs
        {
            Value = selectedId
        });

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Goes through the picker handler, which adds the product right away.
    /// </summary>
    [JSInvokable]
    public async Task SelectProductForSelect2Async(
        string? selectedId)
    {
        await SaleProductPickerChangedAsync(new ChangeEventArgs
        {
            Value = selectedId
        });

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Client-side filter over the products already loaded, matching the trimmed search against
    /// name or code without regard to case. Only the empty-store branch sets the refresh flag; the
    /// other callers set it themselves.
    /// </summary>
    private void LoadProductOptions()
    {
        if (_model.StoreId <= 0)
        {
            _productOptions.Clear();
            _refreshProductSelect2 = true;
            return;
        }

        IEnumerable<SaleFormProductItem> products = _formData.Products
            .Where(x => x.CanUseInSale);

        if (!string.IsNullOrWhiteSpace(_productSearch))
        {
            var search = _productSearch.Trim();

            products = products.Where(x =>
                x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Code.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        _productOptions = products
            .OrderByDescending(x => x.AvailableQuantity > 0)
            .ThenBy(x => x.Name)
            .Take(25)
            .ToList();
    }

    private async Task SaleProductPickerChangedAsync(ChangeEventArgs args)
    {
        // An unparseable value gives 0, which means nothing to add.
        _selectedProductId = int.TryParse(args.Value?.ToString(), out var value)
            ? value
            : 0;

        if (_selectedProductId <= 0)
        {
            return;
        }

        // Picking a product adds it immediately; afterwards the search resets and options reload,
        // so the picker is ready for the next product.
        await AddSelectedProduct();

        _selectedProductId = 0;
        _productSearch = string.Empty;
        await ReloadProductOptionsAsync();
        _refreshProductSelect2 = true;
    }

    private async Task OpenSaleProductPickerAsync()
    {
        // Opens the product dropdown by element selector; the selector must match the one
        // registered in OnAfterRenderAsync.
        await JS.InvokeVoidAsync("mirelinSelect2.open", "#saleProductSelect");
    }

    /// <summary>
    /// Informs the user that a row with no product cannot be edited.
    /// </summary>
    private async Task EmptySaleRowEditAsync()
    {
        await JS.InvokeVoidAsync(
            "mirelinToast.info",
            "Please select a product for this row first.",
            "",
            "sale");
    }

    /// <summary>
    /// Resets the picker without a server query, re-filtering only the products already loaded.
    /// </summary>
    private void ClearSaleProductPicker()
    {
        _selectedProductId = 0;
        _productSearch = string.Empty;
        _productError = string.Empty;
        LoadProductOptions();
        _refreshProductSelect2 = true;
    }

    /// <summary>
    /// Entry point for the barcode scanner script. It requires a store, looks up the scanned code
    /// in that store and rejects stock under 1. A product already in the table is incremented; any
    /// other product is added through AddSelectedProduct.
    /// </summary>
    [JSInvokable]
    public async Task ProcessBarcodeAsync(string code)
    {
        // A null code is treated as empty after trimming.
        code = (code ?? string.Empty).Trim();

        if (_model.StoreId <= 0)
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.warning",
                "Please select a store before scanning.",
                "",
                "sale");

            return;
        }

        var product = await SaleFormDataLocalService.FindProductByCodeAsync(
            _model.StoreId,
            code);

        if (product == null)
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                $"No product found for barcode: {code}",
                "",
                "sale");

            return;
        }

        if (product.AvailableQuantity < 1)
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.warning",
                $"\"{ProductOptionDisplay(product)}\" is out of stock.",
                "",
                "sale");

            return;
        }

        var existingLine = _model.Details.FirstOrDefault(x =>
            x.ProductId == product.ProductId);

        if (existingLine != null)
        {
            // Quantities and stock are truncated to whole units. For example, with quantity 3 and
            // stock 3.7, the stock truncates to 3 and the scan is refused; with quantity 2 and
            // stock 5, the line goes to 3.
            var currentQty = Math.Max(Math.Truncate(existingLine.Quantity), 1);
            var availableQty = Math.Truncate(existingLine.AvailableQuantity);

            if (currentQty >= availableQty)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.warning",
                    $"Cannot exceed available stock for \"{ProductOptionDisplay(product)}\".",
                    "",
                    "sale");

                return;
            }

            existingLine.Quantity = currentQty + 1;
            RecalculateLine(existingLine);
            // Renders before the success toast so the new quantity is visible when the toast
            // appears.
            await InvokeAsync(StateHasChanged);

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                $"Qty updated → {ProductOptionDisplay(product)}",
                "",
                "sale",
                1000);

            return;
        }

        // A missing product id becomes 0, which AddSelectedProduct rejects.
        _selectedProductId = product.ProductId.GetValueOrDefault();

        // The scanned product may be absent from the current search results, so it is added to the
        // list AddSelectedProduct searches.
        if (!_formData.Products.Any(x => x.ProductId == product.ProductId))
        {
            _formData.Products.Add(product);
        }

        await AddSelectedProduct();

        _selectedProductId = 0;
        _productSearch = string.Empty;

        await ReloadProductOptionsAsync();
        _refreshProductSelect2 = true;

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Checks are applied in order and stop at the first failure, leaving _productError set: store
    /// chosen, product chosen, not a duplicate, sellable, in stock.
    /// </summary>
    private async Task AddSelectedProduct()
    {
        _productError = string.Empty;

        if (_model.StoreId <= 0)
        {
            _productError = "Please select a Store first.";
            return;
        }

        if (_selectedProductId <= 0)
        {
            _productError = "Please select a Product.";
            return;
        }

        // Each product may appear on only one line; extra units are added by raising that line's
        // quantity.
        if (_model.Details.Any(x => x.ProductId == _selectedProductId))
        {
            _productError = "This product is already in the table!";
            return;
        }

        var product = _formData.Products.FirstOrDefault(
            x => x.ProductId == _selectedProductId);

        if (product == null || !product.CanUseInSale)
        {
            _productError = "Product is not available for Sale.";
            return;
        }

        if (product.AvailableQuantity < 1)
        {
            _productError =
                $"\"{product.Name}\" is out of stock.";

            return;
        }

        // A new line starts at quantity 1, priced at the product price, with cost as the purchase
        // price and no discount, tax or commission. The line id is a dashless GUID.
        var line = new SaleEditLineModel
        {
            LocalId = Guid.NewGuid().ToString("N"),
            ProductId = product.ProductId!.Value,
            ProductName = product.Name,
            ProductCode = product.Code,
            UnitName = product.UnitName,
            PurchasePrice = product.ProductCost,
            NetUnitPrice = product.ProductPrice,
            ProductPrice = product.ProductPrice,
            Quantity = 1,
            Discount = 0,
            Tax = 0,
            Subtotal = 0,
            BonusUnitPrice = 0,
            BonusSubtotal = 0,
            PriceLocked = product.PriceLocked,
            BonusPercent = product.BonusPercent,
            AvailableQuantity = product.AvailableQuantity
        };

        _model.Details.Add(line);
        // Recalculating after the add updates the totals and, in create mode, the payment plan.
        RecalculateLine(line);

        _selectedProductId = 0;

        await JS.InvokeVoidAsync(
            "mirelinToast.success",
            $"{ProductOptionDisplay(product)} added!",
            "",
            "sale",
            1200);
    }

    /// <summary>
    /// Removing lines updates totals; once the last line is gone in create mode, the store is no
    /// longer locked.
    /// </summary>
    private async Task RemoveProduct(
        SaleEditLineModel line)
    {
        _model.Details.Remove(line);
        RecalculateTotal();

        await JS.InvokeVoidAsync(
            "mirelinToast.success",
            "Product removed.",
            "",
            "sale",
            1200);
    }

    /// <summary>
    /// Admins can always change prices; other users need the price permission and a line whose
    /// product is not price-locked.
    /// </summary>
    private bool CanEditLinePrice(
        SaleEditLineModel line)
    {
        if (IsAdmin)
        {
            return true;
        }

        return CanEditSalePrice && !line.PriceLocked;
    }

    private void NetUnitPriceChanged(
        SaleEditLineModel line,
        ChangeEventArgs args)
    {
        // Unparseable input keeps the current price, and negatives become 0.
        var value = ParseDecimal(
            args.Value,
            line.NetUnitPrice);

        if (value < 0)
        {
            value = 0;
        }

        // Product cost is used as the minimum selling price.
        var minimumPrice = Math.Max(line.PurchasePrice ?? 0, 0);

        // A price below cost is raised to cost and an error is reported. For example, with cost 80
        // and 75 typed, the price becomes 80.
        if (value < minimumPrice)
        {
            value = minimumPrice;

            _productError =
                $"Selling price cannot be lower than cost " +
                $"({FormatMoney(minimumPrice)}) for " +
                $"\"{line.ProductName}\".";
        }
        else
        {
            _productError = string.Empty;
        }

        line.NetUnitPrice = value;
        RecalculateLine(line);
    }

    private void QuantityChanged(
        SaleEditLineModel line,
        ChangeEventArgs args)
    {
        // Blank or invalid input becomes 1, and fractions are dropped, so 2.9 becomes 2.
        var value = ParseDecimal(
            args.Value,
            1m);

        value = Math.Truncate(value);

        if (value < 1)
        {
            value = 1;
        }

        var availableQuantity = Math.Truncate(line.AvailableQuantity);

        // The cap applies only when truncated stock is at least 1. For example, with stock 5.5 and
        // 8 typed, the quantity becomes 5; with stock 0.4, no cap is applied.
        if (availableQuantity >= 1 &&
            value > availableQuantity)
        {
            value = availableQuantity;
            _quantityInputVersion++;

            _productError =
                $"Cannot exceed available stock for " +
                $"\"{line.ProductName}\". " +
                $"Available: {FormatQuantity(availableQuantity)}.";
        }
        else
        {
            _productError = string.Empty;
        }

        line.Quantity = value;
        RecalculateLine(line);
    }

    private void LineDiscountChanged(
        SaleEditLineModel line,
        ChangeEventArgs args)
    {
        // Invalid input resets the discount to 0 rather than keeping the previous value, and
        // negatives become 0.
        line.Discount = Math.Max(
            ParseDecimal(
                args.Value,
                0),
            0);

        RecalculateLine(line);
    }

    private void LineTaxChanged(
        SaleEditLineModel line,
        ChangeEventArgs args)
    {
        // Same parsing as the line discount: invalid or negative tax becomes 0.
        line.Tax = Math.Max(
            ParseDecimal(
                args.Value,
                0),
            0);

        RecalculateLine(line);
    }

    /// <summary>
    /// The per-line handlers in this class all end here, so each line's subtotal, commission
    /// subtotal and the order total stay in sync.
    /// </summary>
    private void RecalculateLine(
        SaleEditLineModel line)
    {
        // Enforces the minimum of one unit before the subtotals are computed.
        if (line.Quantity < 1)
        {
            line.Quantity = 1;
        }

        line.Subtotal =
            SaleCalculationHelper.CalculateLineSubtotal(line);
        // The commission subtotal uses a BonusUnitPrice of 0 when none is set.
        line.BonusSubtotal =
            SaleCalculationHelper.CalculateBonusSubtotal(
                line.Quantity,
                line.BonusUnitPrice ?? 0,
                line.Discount,
                line.Tax);

        RecalculateTotal();
    }

    private void OrderTaxChanged(
        ChangeEventArgs args)
    {
        // Order-level VAT percentage; invalid or negative input becomes 0 before the total is
        // recomputed.
        _model.OrderTax = Math.Max(
            ParseDecimal(
                args.Value,
                0),
            0);

        RecalculateTotal();
    }

    private void OrderDiscountChanged(
        ChangeEventArgs args)
    {
        // The order discount is kept non-negative; ValidateSaleForm later checks that it does not
        // push the total below cost.
        _model.Discount = Math.Max(
            ParseDecimal(
                args.Value,
                0),
            0);

        RecalculateTotal();
    }

    private void ShippingCostChanged(
        ChangeEventArgs args)
    {
        // Shipping cost is kept non-negative and feeds the order total.
        _model.ShippingCost = Math.Max(
            ParseDecimal(
                args.Value,
                0),
            0);

        RecalculateTotal();
    }

    private void StatusChanged(
        ChangeEventArgs args)
    {
        // Only Completed and Pending are accepted, stored in their canonical casing whatever case
        // arrives; any other value is ignored.
        var value = args.Value?.ToString() ?? string.Empty;

        if (!string.Equals(value, "Completed", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(value, "Pending", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _model.Status =
            string.Equals(value, "Completed", StringComparison.OrdinalIgnoreCase)
                ? "Completed"
                : "Pending";
    }

    /// <summary>
    /// Recomputes the order total from the lines and order charges, then in create mode re-applies
    /// the payment rules so the paid amount and preview follow the new total.
    /// </summary>
    private void RecalculateTotal()
    {
        _model.TotalCost =
            SaleCalculationHelper.CalculateTotal(
                _model.Details,
                _model.OrderTax,
                _model.Discount,
                _model.ShippingCost);

        if (!IsEditMode)
        {
            ApplyPaymentStatusRules();
        }
    }

    /// <summary>
    /// Create mode only. The method rebuilds the selected payment types from the model's
    /// comma-separated PaymentType, keeping only names that match a known payment method, without
    /// duplicates in any case. For example, "Cash, Card" with only Cash known gives [Cash].
    /// </summary>
    private void InitializeCreatePaymentUi()
    {
        if (IsEditMode)
        {
            return;
        }

        _paymentError = string.Empty;
        _selectedPaymentTypes.Clear();

        var availablePaymentNames = _formData.PaymentMethods
            .Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var recordTypes = (_model.PaymentType ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var name in recordTypes)
        {
            if (availablePaymentNames.Contains(name) &&
                !_selectedPaymentTypes.Any(x => string.Equals(
                    x,
                    name,
                    StringComparison.OrdinalIgnoreCase)))
            {
                _selectedPaymentTypes.Add(name);
            }
        }

        // With nothing recognised, the method falls back to Cash, or to the first available method
        // when there is no Cash.
        if (_selectedPaymentTypes.Count == 0)
        {
            var firstMethod = _formData.PaymentMethods.FirstOrDefault(x =>
                                  string.Equals(
                                      x.Name,
                                      "Cash",
                                      StringComparison.OrdinalIgnoreCase)) ??
                              _formData.PaymentMethods.FirstOrDefault();

            if (firstMethod != null)
            {
                _selectedPaymentTypes.Add(firstMethod.Name);
            }
        }

        // An unrecognised requested status falls back to the model's PaymentStatus when that is
        // valid, and to Unpaid otherwise.
        if (!IsValidPaymentStatus(_model.RequestedPaymentStatus))
        {
            _model.RequestedPaymentStatus = IsValidPaymentStatus(_model.PaymentStatus)
                ? _model.PaymentStatus
                : "Unpaid";
        }

        if (IsWalkInCustomer)
        {
            _model.RequestedPaymentStatus = "Paid";
        }

        // Splits are synchronised before the rules run because ApplyPaymentStatusRules reads the
        // split total.
        SynchronizePaymentSplits();
        ApplyPaymentStatusRules();
    }

    /// <summary>
    /// Accepts Paid, Partial or Unpaid in any case; null or anything else is invalid.
    /// </summary>
    private static bool IsValidPaymentStatus(string? value)
    {
        return string.Equals(
                   value,
                   "Paid",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   value,
                   "Partial",
                   StringComparison.OrdinalIgnoreCase)
               || string.Equals(
                   value,
                   "Unpaid",
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive membership test against the selected payment types.
    /// </summary>
    private bool IsPaymentTypeSelected(
        string paymentMethodName)
    {
        return _selectedPaymentTypes.Any(x =>
            string.Equals(
                x,
                paymentMethodName,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gives each payment method a stable element id so its checkbox and label can reference each
    /// other.
    /// </summary>
    private static string PaymentMethodInputId(
        int id)
    {
        return $"sale-payment-method-{id}";
    }

    private void PaymentMethodChanged(
        string paymentMethodName,
        ChangeEventArgs args)
    {
        _paymentError = string.Empty;

        // Checkbox events carry a bool; any other value is treated as unchecked.
        var isChecked = args.Value is bool value && value;

        if (isChecked)
        {
            if (!IsPaymentTypeSelected(paymentMethodName))
            {
                _selectedPaymentTypes.Add(paymentMethodName);
            }
        }
        else
        {
            _selectedPaymentTypes.RemoveAll(x =>
                string.Equals(
                    x,
                    paymentMethodName,
                    StringComparison.OrdinalIgnoreCase));
        }

        SynchronizePaymentSplits();

        _model.PaymentType = string.Join(
            ", ",
            _selectedPaymentTypes);

        // Unchecking the last method sets this error, but ApplyPaymentStatusRules then puts Cash
        // back when such a method exists, so the list stays empty only without a Cash method.
        if (_selectedPaymentTypes.Count == 0)
        {
            _paymentError = "Please select a Payment Type.";
        }

        ApplyPaymentStatusRules();
    }

    /// <summary>
    /// Multi-select handler. An empty selection is rejected without changing the current list, and
    /// the widget is re-initialised to show the kept selection.
    /// </summary>
    private void PaymentTypesChanged(
        ChangeEventArgs args)
    {
        _paymentError = string.Empty;

        var selectedValues = (args.Value as string[] ?? Array.Empty<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (selectedValues.Count == 0)
        {
            _paymentError = "At least one payment type must be selected.";
            _paymentSelect2NeedsInit = true;
            return;
        }

        _selectedPaymentTypes.Clear();
        _selectedPaymentTypes.AddRange(selectedValues);

        SynchronizePaymentSplits();

        _model.PaymentType = string.Join(", ", _selectedPaymentTypes);
        ApplyPaymentStatusRules();
        _paymentSelect2NeedsInit = true;
    }

    /// <summary>
    /// In cash-only mode there are no splits. Otherwise splits for deselected methods are removed,
    /// zero-amount splits are added for newly selected known methods, and existing splits get their
    /// method id refreshed. For example, with Cash and Card selected and a Cash split of 50, a Card
    /// split of 0 is added and the paid amount becomes 50.
    /// </summary>
    private void SynchronizePaymentSplits()
    {
        if (IsSimpleCashOnly)
        {
            _model.PaymentSplits.Clear();
            return;
        }

        var selected = new HashSet<string>(
            _selectedPaymentTypes,
            StringComparer.OrdinalIgnoreCase);

        _model.PaymentSplits.RemoveAll(x =>
            !selected.Contains(x.PaymentMethodName));

        foreach (var methodName in _selectedPaymentTypes)
        {
            var method = _formData.PaymentMethods.FirstOrDefault(x =>
                string.Equals(
                    x.Name,
                    methodName,
                    StringComparison.OrdinalIgnoreCase));

            // Selected names with no matching payment method get no split, so ValidatePayment's
            // count check then fails.
            if (method == null)
            {
                continue;
            }

            var split = _model.PaymentSplits.FirstOrDefault(x =>
                string.Equals(
                    x.PaymentMethodName,
                    methodName,
                    StringComparison.OrdinalIgnoreCase));

            if (split == null)
            {
                _model.PaymentSplits.Add(new SalePaymentSplitModel
                {
                    PaymentMethodId = method.Id,
                    PaymentMethodName = method.Name,
                    Amount = 0
                });
            }
            else
            {
                split.PaymentMethodId = method.Id;
            }
        }

        RecomputeSplitTotal();
    }

    private void PaymentStatusChanged(
        ChangeEventArgs args)
    {
        // Invalid values are ignored; a walk-in customer is always forced back to Paid.
        var value = args.Value?.ToString() ?? "Unpaid";

        if (!IsValidPaymentStatus(value))
        {
            return;
        }

        if (IsWalkInCustomer)
        {
            value = "Paid";
        }

        _model.RequestedPaymentStatus = value;
        _paymentError = string.Empty;
        ApplyPaymentStatusRules();
        _paymentSelect2NeedsInit = true;
    }

    /// <summary>
    /// Central create-mode payment rule. Unpaid resets to Cash only with no splits and zero paid.
    /// Otherwise at least Cash is ensured and the splits are synced. Cash-only Paid then takes the
    /// full total, cash-only Partial is clamped to between 0 and the total, and split mode uses the
    /// split sum.
    /// </summary>
    private void ApplyPaymentStatusRules()
    {
        if (IsEditMode)
        {
            return;
        }

        if (IsWalkInCustomer)
        {
            _model.RequestedPaymentStatus = "Paid";
        }

        if (IsRequestedUnpaid)
        {
            var cash = _formData.PaymentMethods.FirstOrDefault(x =>
                string.Equals(
                    x.Name,
                    "Cash",
                    StringComparison.OrdinalIgnoreCase));

            // An Unpaid request discards any multi-method selection, so switching back to Paid or
            // Partial starts again from Cash alone.
            _selectedPaymentTypes.Clear();

            if (cash != null)
            {
                _selectedPaymentTypes.Add(cash.Name);
                _model.PaymentType = cash.Name;
            }
            else
            {
                _model.PaymentType = string.Empty;
            }

            _model.PaymentSplits.Clear();
            _model.EnteredPaidAmount = 0;
            RecalculatePaymentPreview();
            return;
        }

        if (_selectedPaymentTypes.Count == 0)
        {
            var cash = _formData.PaymentMethods.FirstOrDefault(x =>
                string.Equals(
                    x.Name,
                    "Cash",
                    StringComparison.OrdinalIgnoreCase));

            if (cash != null)
            {
                _selectedPaymentTypes.Add(cash.Name);
            }
        }

        _model.PaymentType = string.Join(", ", _selectedPaymentTypes);
        SynchronizePaymentSplits();

        if (string.Equals(
                _model.RequestedPaymentStatus,
                "Paid",
                StringComparison.OrdinalIgnoreCase) &&
            IsSimpleCashOnly)
        {
            // Rounded half away from zero. For example, a total of 1234.565 gives a paid amount of
            // 1234.57.
            _model.EnteredPaidAmount = RoundMoney(_model.TotalCost);
        }
        else if (IsSimpleCashOnly)
        {
            // The clamp keeps a typed partial amount valid after the total shrinks. For example,
            // 300 paid against a new total of 250 becomes 250.
            _model.EnteredPaidAmount = RoundMoney(
                Math.Min(
                    Math.Max(_model.EnteredPaidAmount, 0),
                    _model.TotalCost));
        }
        else
        {
            RecomputeSplitTotal();
        }

        RecalculatePaymentPreview();
    }

    /// <summary>
    /// Only editable in cash-only mode with a Paid or Partial request; split mode derives the
    /// amount from the splits. Input is clamped to between 0 and the total, so 450 typed against a
    /// total of 300 becomes 300.
    /// </summary>
    private void EnteredPaidAmountChanged(
        ChangeEventArgs args)
    {
        if (!IsSimpleCashOnly || IsRequestedUnpaid)
        {
            return;
        }

        var value = Math.Max(
            ParseDecimal(
                args.Value,
                0),
            0);

        value = Math.Min(
            value,
            Math.Max(_model.TotalCost, 0));

        _model.EnteredPaidAmount = RoundMoney(value);
        _paymentError = string.Empty;
        RecalculatePaymentPreview();
    }

    /// <summary>
    /// The amount is rounded and floored at 0 but not capped. An overshoot above half a cent is
    /// reported: for example, a total of 100 with Cash 60 and Card 50 reaches 110 and sets the
    /// error while keeping both amounts.
    /// </summary>
    private void SplitAmountChanged(
        SalePaymentSplitModel split,
        ChangeEventArgs args)
    {
        var value = Math.Max(
            ParseDecimal(
                args.Value,
                0),
            0);

        split.Amount = RoundMoney(value);

        RecomputeSplitTotal();

        if (SplitTotal > _model.TotalCost + 0.005m)
        {
            _paymentError =
                $"Payment split cannot exceed the Total Amount " +
                $"({FormatMoney(_model.TotalCost)}).";
        }
        else
        {
            _paymentError = string.Empty;
        }

        RecalculatePaymentPreview();
    }

    /// <summary>
    /// A blank, invalid or non-positive choice clears the account, which ValidatePayment then
    /// rejects for bank methods.
    /// </summary>
    private void SplitBankChanged(
        SalePaymentSplitModel split,
        ChangeEventArgs args)
    {
        if (int.TryParse(
                args.Value?.ToString(),
                out var bankAccountId) &&
            bankAccountId > 0)
        {
            split.BankAccountId = bankAccountId;
        }
        else
        {
            split.BankAccountId = null;
        }

        _paymentError = string.Empty;
    }

    /// <summary>
    /// In cash-only mode the paid amount is typed directly, so it is not overwritten here.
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
    /// Customer advance is applied first, then the entered amount up to what remains. For example,
    /// a total of 500, an advance of 120 and 400 entered give 120 + 380 = 500 paid, a balance of 0,
    /// and Paid.
    /// </summary>
    private void RecalculatePaymentPreview()
    {
        if (IsEditMode)
        {
            return;
        }

        var total = Math.Max(_model.TotalCost, 0);

        _advanceApplied = Math.Min(
            AvailableCustomerAdvance,
            total);

        var remainingAfterAdvance = total - _advanceApplied;

        var entered = Math.Max(_model.EnteredPaidAmount, 0);

        _currentPaymentApplied = Math.Min(
            entered,
            remainingAfterAdvance);

        _projectedPaidAmount = RoundMoney(
            _advanceApplied + _currentPaymentApplied);

        _projectedBalance = RoundMoney(
            Math.Max(total - _projectedPaidAmount, 0));

        // Walk-in sales are shown as fully paid by the current payment whatever amount was
        // entered.
        if (IsWalkInCustomer)
        {
            _advanceApplied = 0;
            _currentPaymentApplied = total;
            _projectedPaidAmount = total;
            _projectedBalance = 0;
        }

        _model.PaidAmount = _projectedPaidAmount;
        _model.Balance = _projectedBalance;

        // Status follows the projected figures: zero balance is Paid (including a zero total), any
        // payment is Partial, and none is Unpaid.
        _model.PaymentStatus =
            _projectedBalance == 0
                ? "Paid"
                : _projectedPaidAmount > 0
                    ? "Partial"
                    : "Unpaid";
    }

    /// <summary>
    /// Uses half-away-from-zero so 2.345 becomes 2.35, where the default banker's rounding would
    /// give 2.34.
    /// </summary>
    private static decimal RoundMoney(decimal value)
    {
        return Math.Round(
            value,
            2,
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Decides whether a split for this method must name a bank account before saving.
    /// </summary>
    private static bool RequiresBankAccount(string? paymentMethodName)
    {
        return PaymentMethodRules.IsBankMethod(paymentMethodName);
    }

    /// <summary>
    /// Appends the account number in parentheses when there is one.
    /// </summary>
    private static string BankDisplayName(SaleFormBankAccountItem bank)
    {
        return string.IsNullOrWhiteSpace(bank.AccountNumber)
            ? bank.Name
            : $"{bank.Name} ({bank.AccountNumber})";
    }

    /// <summary>
    /// Copies the line into buffers so that closing without saving leaves the line unchanged; a
    /// missing purchase price becomes 0.
    /// </summary>
    private void OpenLineEditor(SaleEditLineModel line)
    {
        _editingLine = line;
        _lineEditError = string.Empty;

        _editPurchasePrice = Math.Max(line.PurchasePrice ?? 0, 0);
        _editNetUnitPrice = line.NetUnitPrice;
        _editBonusUnitPrice = line.BonusUnitPrice ?? 0;
        _editQuantity = line.Quantity;
        _editDiscount = line.Discount;
        _editTax = line.Tax;
        _editSerialNo = line.SerialNo;
    }

    /// <summary>
    /// Discards the buffered edits; SaveLineEditor also calls this after applying them.
    /// </summary>
    private void CloseLineEditor()
    {
        _editingLine = null;
        _lineEditError = string.Empty;
    }

    /// <summary>
    /// Unparseable input keeps the previous buffered price, and negatives become 0.
    /// </summary>
    private void EditPriceChanged(ChangeEventArgs args)
    {
        _editNetUnitPrice = Math.Max(
            ParseDecimal(args.Value, _editNetUnitPrice),
            0);
    }

    /// <summary>
    /// Unparseable input keeps the previous buffered commission price, and negatives become 0.
    /// </summary>
    private void EditBonusPriceChanged(ChangeEventArgs args)
    {
        _editBonusUnitPrice = Math.Max(
            ParseDecimal(args.Value, _editBonusUnitPrice),
            0);
    }

    /// <summary>
    /// Truncates to whole units with a minimum of 1; the stock limit is checked only in
    /// SaveLineEditor.
    /// </summary>
    private void EditQuantityChanged(ChangeEventArgs args)
    {
        var value = Math.Truncate(
            ParseDecimal(
                args.Value,
                1m));

        _editQuantity = Math.Max(
            value,
            1);
    }

    /// <summary>
    /// Invalid or negative input sets the buffered discount to 0.
    /// </summary>
    private void EditDiscountChanged(ChangeEventArgs args)
    {
        _editDiscount = Math.Max(
            ParseDecimal(args.Value, 0),
            0);
    }

    /// <summary>
    /// Invalid or negative input sets the buffered tax to 0.
    /// </summary>
    private void EditTaxChanged(ChangeEventArgs args)
    {
        _editTax = Math.Max(
            ParseDecimal(args.Value, 0),
            0);
    }

    /// <summary>
    /// Validates the buffered values and stops at the first error without touching the line, so the
    /// editor stays open with the message.
    /// </summary>
    private void SaveLineEditor()
    {
        if (_editingLine == null)
        {
            return;
        }

        _lineEditError = string.Empty;

        var quantity = Math.Truncate(_editQuantity);

        if (quantity < 1)
        {
            _lineEditError = "Quantity cannot be less than 1.";
            return;
        }

        var availableQuantity = Math.Truncate(
            _editingLine.AvailableQuantity);

        // As with inline edits, stock under 1 imposes no cap.
        if (availableQuantity >= 1 &&
            quantity > availableQuantity)
        {
            _lineEditError =
                $"Quantity cannot exceed available stock " +
                $"({FormatQuantity(availableQuantity)}).";

            return;
        }

        // Without price permission the buffered price is ignored, but the cost check below still
        // applies to the line's existing price.
        var finalPrice = _editingLine.NetUnitPrice;

        if (CanEditLinePrice(_editingLine))
        {
            finalPrice = _editNetUnitPrice;
        }

        if (finalPrice < _editPurchasePrice)
        {
            _lineEditError =
                $"Selling price cannot be lower than cost " +
                $"({FormatMoney(_editPurchasePrice)}).";

            return;
        }

        // A commission price of 0 means none; otherwise it must be at least the selling price. For
        // example, with a price of 100, a commission of 90 is rejected and 120 is accepted.
        if (_editBonusUnitPrice > 0 &&
            _editBonusUnitPrice < finalPrice)
        {
            _lineEditError =
                $"Commission Price cannot be less than " +
                $"Product Price ({FormatMoney(finalPrice)}).";

            return;
        }

        _editingLine.NetUnitPrice = finalPrice;
        _editingLine.BonusUnitPrice = _editBonusUnitPrice;
        // A blank serial number is stored as null; otherwise it is trimmed.
        _editingLine.SerialNo =
            string.IsNullOrWhiteSpace(_editSerialNo)
                ? null
                : _editSerialNo.Trim();
        _editingLine.Quantity = quantity;
        _editingLine.Discount = _editDiscount;
        _editingLine.Tax = _editTax;

        RecalculateLine(_editingLine);
        CloseLineEditor();
    }

    /// <summary>
    /// Returns the first problem found, or null when the form is valid; lines without a product id
    /// are ignored.
    /// </summary>
    private string? ValidateSaleForm()
    {
        if (_model.SaleDate == default)
        {
            return "Sale Date is required.";
        }

        if (_model.CustomerId == 0)
        {
            return "Please select a Customer.";
        }

        if (_model.StoreId == 0)
        {
            return "Please select a Store.";
        }

        var validLines = _model.Details
            .Where(x => x.ProductId > 0)
            .ToList();

        if (validLines.Count == 0)
        {
            return "Please add at least one Product.";
        }

        foreach (var line in validLines)
        {
            // The upper bound keeps quantities within the int range, even though the message
            // mentions only the minimum.
            if (line.Quantity < 1 || line.Quantity > int.MaxValue)
            {
                return
                    $"Quantity for {line.ProductName} must be at least 1.";
            }

            if (line.NetUnitPrice < 0)
            {
                return
                    $"Sale Price for {line.ProductName} cannot be negative.";
            }

            if (line.Discount < 0)
            {
                return
                    $"Discount for {line.ProductName} cannot be negative.";
            }

            if (line.Tax < 0)
            {
                return
                    $"Tax for {line.ProductName} cannot be negative.";
            }

            if ((line.BonusUnitPrice ?? 0) < 0)
            {
                return
                    $"Commission Price for {line.ProductName} cannot be negative.";
            }

            if ((line.BonusSubtotal ?? 0) < 0)
            {
                return
                    $"Commission Subtotal for {line.ProductName} cannot be negative.";
            }

            if (!string.IsNullOrWhiteSpace(line.SerialNo) &&
                line.SerialNo.Length > 100)
            {
                return
                    $"Serial No for {line.ProductName} cannot exceed 100 characters.";
            }
        }

        if (_model.OrderTax < 0)
        {
            return "Order Vat cannot be negative.";
        }

        if (_model.Discount < 0)
        {
            return "Discount cannot be negative.";
        }

        if (_model.ShippingCost < 0)
        {
            return "Shipping Cost cannot be negative.";
        }

        // Guards against discounts pushing the sale below total cost, with a one-cent tolerance.
        // For example, 2 × 40 + 1 × 30 = 110 in cost, so a total of 105 is rejected.
        var totalCost = validLines.Sum(x =>
            Math.Max(x.PurchasePrice ?? 0, 0) * x.Quantity);

        if (totalCost > 0 &&
            _model.TotalCost < totalCost - 0.01m)
        {
            return
                $"Sale total ({FormatMoney(_model.TotalCost)}) " +
                $"cannot be less than the cost price of the selected products " +
                $"({FormatMoney(totalCost)}). " +
                $"Please reduce the discount.";
        }

        if (!string.IsNullOrWhiteSpace(_model.Note) &&
            _model.Note.Length > 500)
        {
            return "Note cannot exceed 500 characters.";
        }

        if (!string.IsNullOrWhiteSpace(_model.RefpersonName) &&
            _model.RefpersonName.Length > 256)
        {
            return "Reference Person cannot exceed 256 characters.";
        }

        return null;
    }

    /// <summary>
    /// Create mode only. Checks run in order: walk-in must be Paid, Unpaid needs nothing further,
    /// at least one type is required, then either the cash-only rules or the split rules apply.
    /// Comparisons allow half a cent, and a cent for the split sum.
    /// </summary>
    private string? ValidatePayment()
    {
        if (IsEditMode)
        {
            return null;
        }

        var total = Math.Max(_model.TotalCost, 0);

        if (IsWalkInCustomer &&
            !string.Equals(
                _model.RequestedPaymentStatus,
                "Paid",
                StringComparison.OrdinalIgnoreCase))
        {
            return "Walk-in customer invoices must be Paid.";
        }

        // An Unpaid request skips all amount and split checks.
        if (IsRequestedUnpaid)
        {
            return null;
        }

        if (_selectedPaymentTypes.Count == 0)
        {
            return "Please select a Payment Type.";
        }

        if (IsSimpleCashOnly)
        {
            if (_model.EnteredPaidAmount > total + 0.005m)
            {
                return
                    $"Paid Amount cannot exceed the Total Amount " +
                    $"({FormatMoney(total)}).";
            }

            if (IsRequestedPartial &&
                _model.EnteredPaidAmount <= 0)
            {
                return
                    $"Paid Amount must be greater than 0 for a Partial payment.";
            }

            if (IsRequestedPartial &&
                _model.EnteredPaidAmount >= total - 0.005m)
            {
                return
                    $"Paid Amount must be less than the Total for a Partial payment.";
            }

            if (string.Equals(
                    _model.RequestedPaymentStatus,
                    "Paid",
                    StringComparison.OrdinalIgnoreCase) &&
                _projectedBalance > 0.005m)
            {
                return "Payment does not fully cover the Sale.";
            }

            return null;
        }

        // Every selected type must have its own split; a selected name with no matching payment
        // method leaves the counts unequal.
        if (_model.PaymentSplits.Count != _selectedPaymentTypes.Count)
        {
            return "Payment Split Details are incomplete.";
        }

        foreach (var selectedType in _selectedPaymentTypes)
        {
            var split = _model.PaymentSplits.FirstOrDefault(x =>
                string.Equals(
                    x.PaymentMethodName,
                    selectedType,
                    StringComparison.OrdinalIgnoreCase));

            if (split == null)
            {
                return $"Enter the amount for {selectedType}.";
            }

            if (split.Amount <= 0)
            {
                return
                    $"Every selected payment type needs an amount greater than 0.";
            }

            if (RequiresBankAccount(split.PaymentMethodName) &&
                (split.BankAccountId == null || split.BankAccountId <= 0))
            {
                return
                    $"Please select a Bank Account for {split.PaymentMethodName}.";
            }
        }

        // Split amounts must match the paid amount within a cent; RecomputeSplitTotal normally
        // keeps them equal.
        if (Math.Abs(SplitTotal - _model.EnteredPaidAmount) > 0.01m)
        {
            return
                $"Split amounts " +
                $"({FormatMoney(SplitTotal)}) " +
                $"must add up to the Paid Amount " +
                $"({FormatMoney(_model.EnteredPaidAmount)}).";
        }

        if (_model.EnteredPaidAmount > total + 0.005m)
        {
            return
                $"Payment split cannot exceed the Total Amount " +
                $"({FormatMoney(total)}).";
        }

        if (IsRequestedPartial)
        {
            if (_model.EnteredPaidAmount <= 0)
            {
                return
                    $"Paid Amount must be greater than 0 for a Partial payment.";
            }

            if (_model.EnteredPaidAmount >= total - 0.005m)
            {
                return
                    $"Paid Amount must be less than the Total for a Partial payment.";
            }
        }

        // The Paid check uses the projected balance, so a customer advance can cover the part not
        // entered.
        if (string.Equals(
                _model.RequestedPaymentStatus,
                "Paid",
                StringComparison.OrdinalIgnoreCase) &&
            _projectedBalance > 0.005m)
        {
            return "Payment does not fully cover the Sale.";
        }

        return null;
    }



    /// <summary>
    /// Recalculates first so the validation and the saved model reflect the latest line values,
    /// then validates the form and, in create mode, the payment.
    /// </summary>
    private async Task SaveSaleAsync()
    {
        if (_saving)
        {
            return;
        }

        _saveError = string.Empty;
        _paymentError = string.Empty;

        RecalculateTotal();

        var formValidationMessage = ValidateSaleForm();

        if (!string.IsNullOrWhiteSpace(formValidationMessage))
        {
            _saveError = formValidationMessage;
            return;
        }

        if (!IsEditMode)
        {
            var paymentValidationMessage = ValidatePayment();

            if (!string.IsNullOrWhiteSpace(paymentValidationMessage))
            {
                // Both slots get the same text; ShowSaleToastErrorsAsync toasts it only once in
                // that pass.
                _paymentError = paymentValidationMessage;
                _saveError = paymentValidationMessage;
                return;
            }
        }

        _saving = true;

        try
        {
            // A failed result keeps the user on the page with the service message; success shows a
            // toast and returns to the list.
            var result = await SaleLocalService.SaveAsync(_model);

            if (!result.Success)
            {
                _saveError = result.Message;
                return;
            }

            var message =
                IsEditMode
                    ? "Sale updated successfully!"
                    : "Sale created successfully!";

            await JS.InvokeVoidAsync(
                "mirelinToast.flash",
                "success",
                message,
                "",
                "sale");

            Navigation.NavigateTo("/sales", false, false);
        }
        catch
        {
            // Any exception becomes a generic message; finally clears _saving, so the user can
            // retry.
            _saveError = "Unable to save Sale.";
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>
    /// Refreshes each stored line with current product details from _formData.Products, keyed by
    /// product id using the first entry per id. Lines whose product is missing keep their stored
    /// values and subtotals.
    /// </summary>
    private void HydrateEditLines()
    {
        var productMap = _formData.Products
            .Where(x => x.ProductId is > 0)
            .GroupBy(x => x.ProductId!.Value)
            .ToDictionary(
                x => x.Key,
                x => x.First());

        foreach (var line in _model.Details)
        {
            if (!productMap.TryGetValue(
                    line.ProductId,
                    out var product))
            {
                continue;
            }

            line.ProductName = product.Name;
            line.ProductCode = product.Code;
            line.UnitName = product.UnitName;
            line.ProductPrice = product.ProductPrice;
            line.PriceLocked = product.PriceLocked;
            line.BonusPercent = product.BonusPercent;

            // For a Completed sale, the line's own quantity counts as available again. For
            // example, stock 3 with a line quantity of 2 allows up to 5.
            line.AvailableQuantity =
                string.Equals(
                    _model.Status,
                    "Completed",
                    StringComparison.OrdinalIgnoreCase)
                    ? product.AvailableQuantity + line.Quantity
                    : product.AvailableQuantity;

            line.Subtotal =
                SaleCalculationHelper.CalculateLineSubtotal(line);

            line.BonusSubtotal =
                SaleCalculationHelper.CalculateBonusSubtotal(
                    line.Quantity,
                    line.BonusUnitPrice ?? 0,
                    line.Discount,
                    line.Tax);
        }

        // In edit mode this updates only the total; the payment fields stay as loaded.
        RecalculateTotal();
    }

    /// <summary>
    /// Null or non-numeric input gives 0, which the callers treat as nothing selected.
    /// </summary>
    private static int TryReadInt(object? value)
    {
        return int.TryParse(
            value?.ToString(),
            out var result)
            ? result
            : 0;
    }

    /// <summary>
    /// Parses with the invariant culture and number style, so "1,234.50" reads as 1234.50; blank or
    /// invalid input returns the caller's fallback.
    /// </summary>
    private static decimal ParseDecimal(
        object? value,
        decimal fallback)
    {
        var text = value?.ToString();

        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        if (decimal.TryParse(
                text,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var parsed))
        {
            return parsed;
        }

        return fallback;
    }

    /// <summary>
    /// Writes invariant numbers with up to 20 decimals and no trailing zeros, so 12.500 becomes
    /// "12.5", suitable for number inputs.
    /// </summary>
    private static string ToInputNumber(decimal value)
    {
        return value.ToString(
            "0.####################",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Same format as ToInputNumber, used for the stock figures in messages and dropdowns.
    /// </summary>
    private static string FormatQuantity(decimal value)
    {
        return value.ToString(
            "0.####################",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Formats with the current settings, which may be null before loading finishes.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService.FormatMoney(
            amount,
            _defaultSetting);
    }

    /// <summary>
    /// Adds the phone number in parentheses only when one is present.
    /// </summary>
    private static string CustomerDisplayName(
        SaleFormCustomerItem customer)
    {
        return string.IsNullOrWhiteSpace(customer.PhoneNumber)
            ? customer.Name
            : $"{customer.Name} " +
              $"({customer.PhoneNumber})";
    }

    /// <summary>
    /// Adds the code after a dash only when one is present.
    /// </summary>
    private static string ProductOptionDisplay(SaleFormProductItem product)
    {
        return string.IsNullOrWhiteSpace(product.Code)
            ? product.Name
            : product.Name + " - " + product.Code;
    }

    /// <summary>
    /// Returns to the sales list without reloading the page.
    /// </summary>
    private void BackToList()
    {
        Navigation.NavigateTo(
            "/sales",
            false,
            false);
    }

    /// <summary>
    /// On the first render, the barcode scanner is bound to ProcessBarcodeAsync for the product
    /// select. If that fails, the reference is disposed, and since the block only runs on the first
    /// render, setup is not retried.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_barcodeScannerInitialized)
        {
            try
            {
                _barcodeScannerRef = DotNetObjectReference.Create(this);

                await JS.InvokeVoidAsync(
                    "mirelinBarcodeScanner.init",
                    _barcodeScannerRef,
                    nameof(ProcessBarcodeAsync),
                    "#saleProductSelect",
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
                // One reference serves all Select2 callbacks; method names are passed through
                // nameof so they stay tied to the methods. On failure, the reference is disposed.
                _select2SearchRef = DotNetObjectReference.Create(this);

                await JS.InvokeVoidAsync(
                    "mirelinSelect2.registerSearchSource",
                    "saleCustomerSelect",
                    _select2SearchRef,
                    nameof(SearchCustomersForSelect2Async));

                await JS.InvokeVoidAsync(
                    "mirelinSelect2.registerSearchSource",
                    "saleStoreSelect",
                    _select2SearchRef,
                    nameof(SearchStoresForSelect2Async));

                await JS.InvokeVoidAsync(
                    "mirelinSelect2.registerSearchSource",
                    "saleProductSelect",
                    _select2SearchRef,
                    nameof(SearchProductsForSelect2Async));

                await JS.InvokeVoidAsync(
                    "mirelinSelect2.registerSelectionSource",
                    "saleCustomerSelect",
                    _select2SearchRef,
                    nameof(SelectCustomerForSelect2Async));

                await JS.InvokeVoidAsync(
                    "mirelinSelect2.registerSelectionSource",
                    "saleStoreSelect",
                    _select2SearchRef,
                    nameof(SelectStoreForSelect2Async));

                await JS.InvokeVoidAsync(
                    "mirelinSelect2.registerSelectionSource",
                    "saleProductSelect",
                    _select2SearchRef,
                    nameof(SelectProductForSelect2Async));
            }
            catch
            {
                _select2SearchRef?.Dispose();
                _select2SearchRef = null;
            }
        }

        // The flag is read and cleared before the script call, so each request rebuilds the
        // product dropdown once.
        var refreshProducts = _refreshProductSelect2;
        _refreshProductSelect2 = false;

        // Runs after every render to push the selected ids and the locked or disabled states into
        // the Select2 widgets; the product select is flagged when no store is chosen.
        await JS.InvokeVoidAsync(
            "mirelinSaleUpsertSelect2.sync",
            _model.CustomerId,
            _model.StoreId,
            _selectedProductId,
            IsEditMode,
            StoreLocked,
            _model.StoreId <= 0,
            refreshProducts);

        // One-shot re-initialisation of the payment selects; failures are ignored.
        if (_paymentSelect2NeedsInit)
        {
            _paymentSelect2NeedsInit = false;

            try
            {
                await JS.InvokeVoidAsync(
                    "mirelinSelect2.init",
                    ".sale-payment-select2");
            }
            catch
            {
            }
        }

        // Toasts run last so they reflect the errors set during this render's events.
        await ShowSaleToastErrorsAsync();
    }

    /// <summary>
    /// For each error slot in a fixed order, a toast appears only when the value differs from the
    /// last one recorded. Clearing a slot also records it, so the same message can toast again
    /// later. The shown set stops identical text in two slots from toasting twice in one pass.
    /// </summary>
    private async Task ShowSaleToastErrorsAsync()
    {
        var shown = new HashSet<string>(StringComparer.Ordinal);

        if (!string.Equals(_error, _lastLoadToastError, StringComparison.Ordinal))
        {
            _lastLoadToastError = _error;

            if (!string.IsNullOrWhiteSpace(_error) && shown.Add(_error))
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _error,
                    "Error!",
                    "sale");
            }
        }

        if (!string.Equals(_productError, _lastProductToastError, StringComparison.Ordinal))
        {
            _lastProductToastError = _productError;

            if (!string.IsNullOrWhiteSpace(_productError) && shown.Add(_productError))
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _productError,
                    "Error!",
                    "sale");
            }
        }

        if (!string.Equals(_paymentError, _lastPaymentToastError, StringComparison.Ordinal))
        {
            _lastPaymentToastError = _paymentError;

            if (!string.IsNullOrWhiteSpace(_paymentError) && shown.Add(_paymentError))
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _paymentError,
                    "Error!",
                    "sale");
            }
        }

        if (!string.Equals(_lineEditError, _lastLineToastError, StringComparison.Ordinal))
        {
            _lastLineToastError = _lineEditError;

            if (!string.IsNullOrWhiteSpace(_lineEditError) && shown.Add(_lineEditError))
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _lineEditError,
                    "Error!",
                    "sale");
            }
        }

        if (!string.Equals(_saveError, _lastSaveToastError, StringComparison.Ordinal))
        {
            _lastSaveToastError = _saveError;

            if (!string.IsNullOrWhiteSpace(_saveError) && shown.Add(_saveError))
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _saveError,
                    "Error!",
                    "sale");
            }
        }
    }

    /// <summary>
    /// Tears down the scanner script, ignoring any failure, then disposes both .NET references so
    /// scripts can no longer call into this component.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("mirelinBarcodeScanner.destroy");
        }
        catch
        {
        }

        _barcodeScannerRef?.Dispose();
        _barcodeScannerRef = null;

        _select2SearchRef?.Dispose();
        _select2SearchRef = null;
    }
}
