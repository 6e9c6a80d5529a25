/*
 * Runs the cashier's point-of-sale screen. At start it loads default settings, customers, stores,
 * categories, payment methods and bank accounts from the local service, then lets the user pick a
 * store, browse or search products and build a cart. Every cart change goes through
 * RecalculateCart, which recomputes line subtotals, the order subtotal and the total, then calls
 * EnsureCashAmount so the payment splits follow the new total. Held invoices are saved and
 * restored through the local service, and restoring replaces the customer, store and cart. Select2
 * dropdowns call back into the component through the JS-invokable search methods.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Components.Layout;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Pos;
using Mirelin.Maui.Models.Shared;

namespace Mirelin.Maui.Components.Pages;
/// <summary>Point of sale screen for cashier. Handles product search, cart, taxes and checkout.</summary>
[Layout(typeof(PosLayout))]
[Route("/pos")]
public partial class POS : ComponentBase, IDisposable
{
    private bool _showReceipt;
    private bool _directReceiptPrintPending;
    private DateTime _receiptDate;
    private decimal _receiptSubtotal;
    private decimal _receiptTax;
    private decimal _receiptDiscount;
    private decimal _receiptTotal;
    private LocalDefaultSetting? _defaultSetting;
    private bool _showAddCustomer;
    private bool _savingCustomer;
    private bool _showDeleteConfirm;
    private PosRecentSaleModel? _saleToDelete;
    private bool _deletingSale;
    private bool _profileMenuOpen;
    /// <summary>
    /// Server ids of the selected customer and store; 0 means none selected, which HoldInvoice
    /// rejects and LoadProductsAsync treats as no store.
    /// </summary>
    private int _customerId;
    private int _storeId;
    private int _categoryId;
    /// <summary>
    /// Order tax percentage taken from settings, or 0 when VAT is disabled; both reset paths put
    /// _orderTax back to this value.
    /// </summary>
    private decimal _defaultVat;
    /// <summary>
    /// Incremented when a typed quantity is rejected; the line keeps its previous Quantity.
    /// </summary>
    private int _quantityInputVersion;
    private bool _barcodeMode;
    private ElementReference _searchInputRef;
    private bool _isSearching;
    private bool _isLoadingProducts;
    /// <summary>
    /// Chooses whether DisplayedProducts shows the search results or the store's product list.
    /// </summary>
    private bool _searchResultsActive;
    /// <summary>
    /// _subtotal is the sum of line subtotals; _total adds _orderTax as a percentage of it,
    /// subtracts _orderDiscount as a fixed amount and is floored at zero.
    /// </summary>
    private decimal _subtotal;
    private decimal _orderTax;
    private decimal _orderDiscount;
    private decimal _total;
    private bool _showSummaryEdit;
    private decimal _summaryEditValue;
    private bool _showCartEdit;
    /// <summary>
    /// Points at the live cart line, but edits go to the _edit* copies and reach the line only in
    /// SaveCartEdit, so closing the dialog discards them.
    /// </summary>
    private PosCartLineModel? _editingLine;
    private decimal _editQuantity;
    private decimal _editPrice;
    private decimal _editDiscount;
    private decimal _editTax;
    private string? _editSerial;
    private bool _showHeldInvoices;
    private bool _showRecentSales;
    private bool _showPaymentModal;
    /// <summary>
    /// Set whenever the payment modal opens or its selection changes, and cleared when the modal
    /// closes.
    /// </summary>
    private bool _paymentSelect2NeedsInit;
    private bool _isCompletingSale;
    /// <summary>
    /// Reference handed to JavaScript for Select2 callbacks; Dispose releases it and sets it to
    /// null.
    /// </summary>
    private DotNetObjectReference<POS>? _select2SearchRef;
    /// <summary>
    /// A blank or missing name falls back to "User"; the role shown is only the first role in the
    /// session.
    /// </summary>
    private string ProfileFullName => string.IsNullOrWhiteSpace(AuthSession.Current?.FullName) ? "User" : AuthSession.Current!.FullName;
    private string ProfileEmail => AuthSession.Current?.Email ?? string.Empty;
    private string ProfileRole => AuthSession.Current?.Roles?.FirstOrDefault() ?? "User";
    /// <summary>
    /// Profile image URL from the authenticated session.
    /// Null or empty values fall back to the default image; relative values are resolved against the server address.
    /// </summary>
    private string ProfileAvatar
    {
        get
        {
            var imageUrl = AuthSession.Current?.ImageUrl;

            // Null, empty or whitespace URLs use the bundled default image.
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return "images/products/default.jpg";
            }

            // Inline data URIs already hold the image, so they are returned unchanged.
            if (imageUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                return imageUrl;
            }

            // Absolute URIs are returned as-is. A leading slash is excluded first because
            // Uri.TryCreate can accept "/path" as an absolute file URI on some platforms.
            if (!imageUrl.StartsWith('/') && Uri.TryCreate(imageUrl, UriKind.Absolute, out _))
            {
                return imageUrl;
            }

            // Anything else counts as a server-relative path: leading '~' and '/' characters are
            // stripped and the rest is joined to the fixed base with one slash, so "~/img/a.png"
            // becomes base + "/img/a.png".
            return "https://pos.example/".TrimEnd('/') + "/" + imageUrl.TrimStart('~', '/');
        }
    }

    private List<PosProductCardModel> DisplayedProducts => _searchResultsActive ? _searchResults : _products;

    private string SearchPlaceholder => _barcodeMode
        ? "Scan or type barcode, then press Enter…"
        : "Search product by name or code (min. 2 chars)…";

    /// <summary>
    /// Payment methods must be loaded before InitializeDefaultPayment runs. The customer query
    /// passes the default customer id as selectedId so that customer can be kept in the list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _defaultSetting = await PosLocalService.GetDefaultSettingAsync();
        if (_defaultSetting is not null)
        {
            _currencySymbol = string.IsNullOrWhiteSpace(_defaultSetting.CurrencySymbol) ? "$" : _defaultSetting.CurrencySymbol;
            // A disabled VAT setting gives a 0% order tax, not the stored VatValue.
            _defaultVat = _defaultSetting.VatEnabled ? _defaultSetting.VatValue : 0m;
            _orderTax = _defaultVat;
            _customerId = _defaultSetting.CustomerId;
        }

        _customers = await PosLocalService.GetCustomersAsync(take: 50, selectedId: _customerId);
        _stores = await PosLocalService.GetStoresAsync(take: 25);
        _categories = await PosLocalService.GetCategoriesAsync();
        _paymentMethods = await PosLocalService.GetPaymentMethodsAsync();
        _bankAccounts = await PosLocalService.GetBankAccountsAsync();
        InitializeDefaultPayment();

        // If the default customer is not among the loaded customers, the first one is used
        // instead, or 0 when there are no customers.
        if (_customerId <= 0 || !_customers.Any(x => x.ServerId == _customerId))
        {
            _customerId = _customers.FirstOrDefault()?.ServerId ?? 0;
        }

        // The first store is selected automatically. Products load only when a store exists, so
        // with no stores the grid stays empty.
        if (_stores.Count > 0)
        {
            _storeId = _stores[0].ServerId;
            await LoadProductsAsync();
        }

        // RecalculateCart runs last so the totals and the default cash split reflect the initial
        // empty cart.
        RefreshHeldInvoices();
        RecalculateCart();
    }

    private async Task CustomerSearchChangedAsync(ChangeEventArgs args)
    {
        _customerSearch = args.Value?.ToString() ?? string.Empty;
        // Passing the current id as selectedId keeps the chosen customer available while the list
        // is filtered.
        _customers = await PosLocalService.GetCustomersAsync(_customerSearch, take: 50, selectedId: _customerId);
    }

    private async Task StoreSearchChangedAsync(ChangeEventArgs args)
    {
        _storeSearch = args.Value?.ToString() ?? string.Empty;
        _stores = await PosLocalService.GetStoresAsync(_storeSearch, take: 25, selectedId: _storeId);
    }

    /// <summary>
    /// Ajax source for the customer Select2. UI searches locally synced customers only.
    /// </summary>
    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchCustomersForSelect2Async(string? term)
    {
        term ??= string.Empty;
        // Records the newest term before the await. When searches overlap, only the one whose term
        // is still the latest replaces _customers, so a slow older query cannot overwrite newer
        // results; every call still returns its own results.
        _latestCustomerSelect2Search = term;

        var localResults = await PosLocalService.GetCustomersAsync(
            term,
            take: 50,
            selectedId: _customerId);

        if (string.Equals(_latestCustomerSelect2Search, term, StringComparison.Ordinal))
        {
            _customers = localResults;
        }

        // Ids are formatted with the invariant culture so that int.TryParse can read them back
        // when Select2 reports a selection.
        return localResults
            .Select(c => new Select2ResultDto
            {
                Id = c.ServerId.ToString(CultureInfo.InvariantCulture),
                Text = c.Name + " (" + c.PhoneNumber + ")"
            })
            .ToList();
    }

    [JSInvokable]
    public async Task<List<Select2ResultDto>> SearchStoresForSelect2Async(string? term)
    {
        term ??= string.Empty;
        // Same latest-term guard as the customer search, applied to _stores.
        _latestStoreSelect2Search = term;

        var localResults = await PosLocalService.GetStoresAsync(
            term,
            take: 25,
            selectedId: _storeId);

        if (string.Equals(_latestStoreSelect2Search, term, StringComparison.Ordinal))
        {
            _stores = localResults;
        }

        return localResults
            .Select(s => new Select2ResultDto
            {
                Id = s.ServerId.ToString(CultureInfo.InvariantCulture),
                Text = s.StoreName
            })
            .ToList();
    }


    public void Dispose()
    {
        _select2SearchRef?.Dispose();
        _select2SearchRef = null;
    }

    private async Task StoreChangedAsync(ChangeEventArgs args)
    {
        // Store is shared for local cart and one-store sale queue, so keep it locked until cart is empty.
        if (_cart.Count > 0)
        {
            return;
        }

        // A value that cannot be parsed gives store 0, which leaves the product list empty.
        _storeId = int.TryParse(args.Value?.ToString(), out var storeId) ? storeId : 0;
        // The category filter goes back to 0 for the new store before the search is cleared and
        // products are reloaded.
        _categoryId = 0;
        await ClearSearchAsync();
        await LoadProductsAsync();
    }

    private async Task SelectCategoryAsync(int categoryId)
    {
        _categoryId = categoryId;
        await ClearSearchAsync();
        await LoadProductsAsync();
    }

    /// <summary>
    /// Clears the list first, so an invalid store leaves it empty rather than showing the previous
    /// store's products. The finally block resets the loading flag even when the query throws.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        _products.Clear();
        if (_storeId <= 0)
        {
            return;
        }

        _isLoadingProducts = true;
        try
        {
            _products = await PosLocalService.GetProductsAsync(_storeId, _categoryId, 1, 100);
        }
        finally
        {
            _isLoadingProducts = false;
        }
    }

    private string CategoryButtonClass(int categoryId) => _categoryId == categoryId ? "btn-primary" : "btn-outline-secondary";
    private async Task SearchInputAsync(ChangeEventArgs args)
    {
        _searchText = args.Value?.ToString() ?? string.Empty;
        // In barcode mode the text is only stored; the lookup waits for Enter in
        // HandleSearchKeyDownAsync.
        if (_barcodeMode)
            return;

        // Require at least 2 chars before searching.
        if (_searchText.Trim().Length < 2)
        {
            // Input that is too short hides the results and drops the keyboard highlight.
            _searchResultsActive = false;
            _searchResults.Clear();
            _searchFocusIndex = -1;
            return;
        }

        // Invoke search from SQLite
        _isSearching = true;
        try
        {
            _searchResults = await PosLocalService.SearchProductsAsync(_searchText, _storeId);
            _searchResultsActive = true;
            // Highlights the first result so Enter can add it immediately, or uses -1 when nothing
            // matched.
            _searchFocusIndex = _searchResults.Count > 0 ? 0 : -1;
        }
        finally
        {
            _isSearching = false;
        }
    }

    /// <summary>
    /// Barcode mode handles only Enter and ignores other keys. In search mode, Escape clears, the
    /// arrow keys move the highlight and Enter adds the highlighted result.
    /// </summary>
    private async Task HandleSearchKeyDownAsync(KeyboardEventArgs e)
    {
        if (_barcodeMode)
        {
            // Some scanners send a trailing Enter after the barcode, so barcode mode is explicit:
            // scanned code + Enter = exact product add.
            if (e.Key == "Enter")
            {
                var barcodeValue = _searchText.Trim();
                if (string.IsNullOrWhiteSpace(barcodeValue))
                {
                    return;
                }

                if (_storeId <= 0)
                {
                    await JS.InvokeVoidAsync("mirelinToast.warning", "Please select a store first.", "", "pos");
                    return;
                }

                // Looks for an exact barcode match in the selected store. The text is cleared only
                // on success, so a mistyped code stays visible for correction.
                var exactProduct = await PosLocalService.FindByBarcodeAsync(barcodeValue, _storeId);
                if (exactProduct != null)
                {
                    await AddProduct(exactProduct);
                    _searchText = string.Empty;
                }
                else
                {
                    await JS.InvokeVoidAsync("mirelinToast.error", $"No product found for barcode: {barcodeValue}", "", "pos");
                }

                // Refocuses the input after every Enter so the next scan lands in the search box.
                await FocusSearchInputAsync();
            }

            return;
        }

        if (e.Key == "Escape")
        {
            await ClearSearchAsync();
            return;
        }

        // Navigation keys do nothing when no results are shown.
        if (!_searchResultsActive || _searchResults.Count == 0)
            return;

        if (e.Key == "ArrowDown")
        {
            // Clamped to the result range: with 3 results, ArrowDown from index 2 stays at 2 and
            // ArrowUp from 0 stays at 0.
            _searchFocusIndex = Math.Min(_searchFocusIndex + 1, _searchResults.Count - 1);
        }
        else if (e.Key == "ArrowUp")
        {
            _searchFocusIndex = Math.Max(_searchFocusIndex - 1, 0);
        }
        else if (e.Key == "Enter" && _searchFocusIndex >= 0 && _searchFocusIndex < _searchResults.Count)
        {
            await AddProduct(_searchResults[_searchFocusIndex]);
        }
    }

    private async Task ToggleBarcodeMode()
    {
        // Switching modes also discards the current text and results, so leftover text from one
        // mode does not carry into the other.
        _barcodeMode = !_barcodeMode;
        _searchText = string.Empty;
        _searchResults.Clear();
        _searchResultsActive = false;
        _searchFocusIndex = -1;

        if (_barcodeMode)
        {
            await JS.InvokeVoidAsync("mirelinToast.info", "Barcode scanner mode ON. Press Enter to add product.", "", "pos", 2000);
        }
        else
        {
            await JS.InvokeVoidAsync("mirelinToast.info", "Search mode ON. Type to filter products.", "", "pos", 1500);
        }

        await FocusSearchInputAsync();
    }

    private async Task FocusSearchInputAsync()
    {
        try
        {
            await _searchInputRef.FocusAsync();
        }
        catch
        {
            // Ignore focus timing issues during render transitions.
        }
    }

    private async Task ClearSearchAsync()
    {
        _searchText = string.Empty;
        _searchResults.Clear();
        _searchResultsActive = false;
        _searchFocusIndex = -1;
        await Task.CompletedTask;
    }

    private bool IsKeyboardFocused(int index) => _searchResultsActive && index == _searchFocusIndex;

    /// <summary>
    /// Adds one unit. A product already in the cart increases that line instead of adding a second
    /// one. The stock limit for an existing line is the AvailableQuantity captured when the line
    /// was created, not the card's current Stock.
    /// </summary>
    private async Task AddProduct(PosProductCardModel product)
    {
        if (product.Stock <= 0)
        {
            await ShowStockErrorAsync("This item is out of stock in the selected store.");
            return;
        }

        var existing = _cart.FirstOrDefault(x => x.ProductId == product.ProductId);
        if (existing is not null)
        {
            if (existing.Quantity + 1m > existing.AvailableQuantity)
            {
                await ShowStockErrorAsync($"Not enough stock. Available: {FormatQuantity(existing.AvailableQuantity)}.");
                return;
            }

            existing.Quantity += 1m;
            existing.Subtotal = CalculateLineSubtotal(existing);
            RecalculateCart();
            return;
        }

        // A new line starts at quantity 1 with no discount or tax, so its Subtotal equals Price,
        // which matches CalculateLineSubtotal.
        _cart.Add(new PosCartLineModel
        {
            ProductId = product.ProductId,
            ProductName = product.Name,
            Code = product.Code,
            ImageUrl = product.ImageUrl,
            UnitName = product.UnitName,
            Quantity = 1m,
            Price = product.Price,
            Cost = product.Cost,
            Discount = 0m,
            Tax = 0m,
            AvailableQuantity = product.Stock,
            PriceLocked = product.PriceLocked,
            BonusPercent = product.BonusPercent,
            Subtotal = product.Price
        });

        RecalculateCart();
    }

    /// <summary>
    /// Same stock ceiling as AddProduct, checked against the line's AvailableQuantity.
    /// </summary>
    private async Task IncreaseQuantity(PosCartLineModel line)
    {
        if (line.Quantity + 1m > line.AvailableQuantity)
        {
            await ShowStockErrorAsync($"Insufficient stock. Available: {FormatQuantity(line.AvailableQuantity)}.");
            return;
        }

        line.Quantity++;
        line.Subtotal = CalculateLineSubtotal(line);
        RecalculateCart();
    }

    /// <summary>
    /// Invalid or below-1 input becomes 1, and decimals are truncated. For example "2.7" becomes 2
    /// and "0.5" becomes 1. A value above stock is rejected and the previous quantity is kept.
    /// </summary>
    private async Task UpdateCartQuantityAsync(PosCartLineModel line, ChangeEventArgs args)
    {
        if (!decimal.TryParse(args.Value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty) || qty < 1m)
        {
            qty = 1m;
        }

        // Sales are whole items. Do not allow 2.5 for a product that cannot be sold by decimal unit.
        qty = Math.Truncate(qty);

        if (qty > line.AvailableQuantity)
        {
            await ShowStockErrorAsync($"Insufficient stock. Available: {FormatQuantity(line.AvailableQuantity)}.");
            _quantityInputVersion++;
            return;
        }

        line.Quantity = qty;
        line.Subtotal = CalculateLineSubtotal(line);
        RecalculateCart();
    }

    /// <summary>
    /// Shared error toast, also used for validation messages that have nothing to do with stock.
    /// </summary>
    private ValueTask ShowStockErrorAsync(string message) =>
        JS.InvokeVoidAsync("mirelinToast.error", message, "Error!", "pos");

    /// <summary>
    /// Quantity never drops below 1 here; removing a line is done by RemoveCartLine.
    /// </summary>
    private void DecreaseQuantity(PosCartLineModel line)
    {
        if (line.Quantity <= 1m)
        {
            return;
        }

        line.Quantity--;
        line.Subtotal = CalculateLineSubtotal(line);
        RecalculateCart();
    }

    private void RemoveCartLine(int productId)
    {
        // Removes every line with that product id and then recomputes the totals.
        _cart.RemoveAll(x => x.ProductId == productId);
        RecalculateCart();
    }

    /// <summary>
    /// Discount is a fixed amount and Tax is a percentage of the gross before discount. For example
    /// quantity 2, price 10, discount 3 and tax 5 give gross 20, then 20 - 3 + 1 = 18. The result
    /// is floored at 0.
    /// </summary>
    private decimal CalculateLineSubtotal(PosCartLineModel line)
    {
        var gross = line.Quantity * line.Price;
        return Math.Max((gross - line.Discount) + (line.Tax / 100m * gross), 0m);
    }

    /// <summary>
    /// Recomputes every line, then the order. For example a subtotal of 100 with order tax 10 and
    /// discount 5 gives 100 + 10 - 5 = 105.
    /// </summary>
    private void RecalculateCart()
    {
        foreach (var line in _cart)
        {
            line.Subtotal = CalculateLineSubtotal(line);
        }

        _subtotal = _cart.Sum(x => x.Subtotal);
        _total = Math.Max(_subtotal + (_orderTax / 100m * _subtotal) - _orderDiscount, 0m);

        // Runs after the totals are recomputed so the payment amounts follow the new total.
        EnsureCashAmount();
    }

    /// <summary>
    /// Copies the line's values into the edit fields; the dialog works on these copies only.
    /// </summary>
    private void OpenCartEdit(PosCartLineModel line)
    {
        _editingLine = line;
        _editQuantity = line.Quantity;
        _editPrice = line.Price;
        _editDiscount = line.Discount;
        _editTax = line.Tax;
        _editSerial = line.SerialNumber;
        _showCartEdit = true;
    }

    private void CloseCartEdit()
    {
        _showCartEdit = false;
        _editingLine = null;
    }

    /// <summary>
    /// Checks the quantity range first, then rejects negative price, discount or tax, and writes
    /// nothing when any check fails. When CanEditPrice is false, the edited price is ignored
    /// without a message while the other fields are still saved.
    /// </summary>
    private async Task SaveCartEdit()
    {
        if (_editingLine is null)
        {
            return;
        }

        if (_editQuantity < 1m)
        {
            await ShowStockErrorAsync("Quantity must be at least 1.");
            return;
        }

        if (_editQuantity > _editingLine.AvailableQuantity)
        {
            await ShowStockErrorAsync($"Insufficient stock. Available: {FormatQuantity(_editingLine.AvailableQuantity)}.");
            return;
        }

        if (_editPrice < 0m || _editDiscount < 0m || _editTax < 0m)
        {
            await ShowStockErrorAsync("Price, discount and tax cannot be negative.");
            return;
        }

        _editingLine.Quantity = _editQuantity;
        if (CanEditPrice(_editingLine))
        {
            _editingLine.Price = _editPrice;
        }
        _editingLine.Discount = _editDiscount;
        _editingLine.Tax = _editTax;
        // A blank serial is stored as null; otherwise it is trimmed.
        _editingLine.SerialNumber = string.IsNullOrWhiteSpace(_editSerial) ? null : _editSerial.Trim();
        _editingLine.Subtotal = CalculateLineSubtotal(_editingLine);

        RecalculateCart();
        CloseCartEdit();
        await JS.InvokeVoidAsync("mirelinToast.success", "Cart item updated successfully!", "Success!", "pos");
    }

    /// <summary>
    /// Admin role always passes. Other users need the CanEditSalePrice permission, and the line
    /// must not be price-locked.
    /// </summary>
    private bool CanEditPrice(PosCartLineModel line)
    {
        // Admin can edit everything; others need the permission and an unlocked sale price.
        return AuthSession.IsInRole("Admin") || (!line.PriceLocked && AuthSession.HasPermission("CanEditSalePrice"));
    }

    /// <summary>
    /// Any field name other than "Tax" edits the order discount.
    /// </summary>
    private void OpenSummaryEdit(string field)
    {
        _summaryEditField = field;
        _summaryEditValue = field == "Tax" ? _orderTax : _orderDiscount;
        _showSummaryEdit = true;
    }

    private void CloseSummaryEdit()
    {
        _showSummaryEdit = false;
    }

    /// <summary>
    /// Out-of-range values return without saving and leave the dialog open. Tax must be a
    /// percentage from 0 to 100, and the discount can be any non-negative amount because the total
    /// is floored at zero.
    /// </summary>
    private void SaveSummaryEdit()
    {
        if (_summaryEditField == "Tax")
        {
            if (_summaryEditValue < 0m || _summaryEditValue > 100m)
            {
                return;
            }

            _orderTax = _summaryEditValue;
        }
        else
        {
            if (_summaryEditValue < 0m)
            {
                return;
            }

            _orderDiscount = _summaryEditValue;
        }

        RecalculateCart();
        CloseSummaryEdit();
    }
    /// <summary>
    /// Needs a non-empty cart and a selected customer and store. When either one is missing from
    /// the loaded lists, the held record gets a "Customer #id" or "Store #id" label.
    /// </summary>
    private async Task HoldInvoice()
    {
        if (_cart.Count == 0)
        {
            await JS.InvokeVoidAsync("mirelinToast.error", "No products in the cart to hold.", "Error!", "pos");
            return;
        }

        if (_customerId == 0 || _storeId == 0)
        {
            await JS.InvokeVoidAsync("mirelinToast.error", "Please select a customer and store before proceeding.", "Error!", "pos");
            return;
        }

        var customer = _customers.FirstOrDefault(x => x.ServerId == _customerId);
        var store = _stores.FirstOrDefault(x => x.ServerId == _storeId);

        PosLocalService.HoldInvoice(_customerId, customer?.Name ?? $"Customer #{_customerId}", _storeId, store?.StoreName ?? $"Store #{_storeId}", _cart);
        RefreshHeldInvoices();
        // Clearing after a hold also resets the order discount and tax to their defaults.
        ResetCartOnly();
        await JS.InvokeVoidAsync("mirelinToast.success", "Invoice held successfully.", "Success!", "pos");
    }

    private void OpenHeldInvoices()
    {
        RefreshHeldInvoices();
        _showHeldInvoices = true;
    }

    private void CloseHeldInvoices()
    {
        _showHeldInvoices = false;
    }

    private void RefreshHeldInvoices()
    {
        _heldInvoices = PosLocalService.GetHeldInvoices().ToList();
    }

    /// <summary>
    /// An unknown id returns null and leaves the current cart untouched. The store is set before
    /// LoadProductsAsync so the product grid matches the restored store. The order tax and discount
    /// are not taken from the held invoice.
    /// </summary>
    private async Task RestoreHeldInvoice(Guid holdId)
    {
        var restored = PosLocalService.RestoreHeldInvoice(holdId);
        if (restored is null)
        {
            await JS.InvokeVoidAsync("mirelinToast.error", "Failed to restore invoice.", "Error!", "pos");
            return;
        }

        _customerId = restored.CustomerId;
        _storeId = restored.StoreId;
        _cart = restored.Lines;
        await ClearSearchAsync();
        await LoadProductsAsync();

        // Re-reads the held list and recomputes the totals from the restored lines.
        RefreshHeldInvoices();
        RecalculateCart();

        _showHeldInvoices = false;
        await JS.InvokeVoidAsync("mirelinToast.success", "Invoice restored successfully!", "Success!", "pos");
    }

    private async Task OpenRecentSalesAsync()
    {
        _recentSales = await PosLocalService.GetRecentSalesAsync();
        _showRecentSales = true;
    }

    private void CloseRecentSales()
    {
        _showRecentSales = false;
    }

    /// <summary>
    /// Full reset: clears the cart, category, search and barcode mode, then restores the default
    /// payment. RecalculateCart runs last so the totals and cash amount match the emptied cart.
    /// </summary>
    private void ResetPos()
    {
        ResetCartOnly();
        _categoryId = 0;
        _searchText = string.Empty;
        _searchResults.Clear();
        _searchResultsActive = false;
        _barcodeMode = false;
        _orderTax = _defaultVat;
        _orderDiscount = 0m;
        InitializeDefaultPayment();
        RecalculateCart();
    }

    private void ResetCartOnly()
    {
        _cart = [];
        _orderDiscount = 0m;
        _orderTax = _defaultVat;
        RecalculateCart();
    }

    /// <summary>
    /// Prefers the method whose normalized name is "cash" and otherwise takes the first method. A
    /// cash method gets the whole current total, any other gets 0, and with no methods there are no
    /// splits and the text is empty.
    /// </summary>
    private void InitializeDefaultPayment()
    {
        _selectedPaymentMethodIds.Clear();
        _paymentSplits.Clear();

        var defaultMethod = _paymentMethods.FirstOrDefault(x => string.Equals(NormalizePaymentType(x.PaymentMethodName), "cash", StringComparison.Ordinal))
            ?? _paymentMethods.FirstOrDefault();

        if (defaultMethod is null)
        {
            _paymentMethodText = string.Empty;
            return;
        }

        _selectedPaymentMethodIds.Add(defaultMethod.ServerId);
        _paymentSplits.Add(new PosPaymentSplitModel
        {
            PaymentMethodId = defaultMethod.ServerId,
            PaymentMethodName = defaultMethod.PaymentMethodName,
            Amount = IsCash(defaultMethod.PaymentMethodName) ? _total : 0m
        });
        _paymentMethodText = defaultMethod.PaymentMethodName;
    }

    /// <summary>
    /// Does nothing for an empty cart. An existing payment selection is kept; the default is
    /// applied only when nothing is selected.
    /// </summary>
    private void OpenPaymentModal()
    {
        if (_cart.Count == 0)
        {
            return;
        }

        _paymentError = string.Empty;
        if (_selectedPaymentMethodIds.Count == 0)
        {
            InitializeDefaultPayment();
        }

        EnsureCashAmount();
        _showPaymentModal = true;
        _paymentSelect2NeedsInit = true;
    }

    private void ClosePaymentModal()
    {
        _showPaymentModal = false;
        _paymentSelect2NeedsInit = false;
        _paymentError = string.Empty;
    }

    private bool IsPaymentMethodSelected(int methodId)
    {
        return _selectedPaymentMethodIds.Contains(methodId);
    }

    /// <summary>
    /// Select2 sends a string array; unparsable or zero ids are dropped and duplicates removed. An
    /// empty selection keeps the previous methods, shows an error and asks for Select2 to be
    /// refreshed.
    /// </summary>
    private void PaymentMethodsChanged(ChangeEventArgs args)
    {
        // Select2 can be cleared by the user, but backend needs at least one payment method.
        var selectedIds = (args.Value as string[] ?? [])
            .Select(x => int.TryParse(x, out var id) ? id : 0)
            .Where(x => x != 0)
            .Distinct()
            .ToList();

        if (selectedIds.Count == 0)
        {
            _paymentError = "At least one payment type must be selected.";
            _paymentSelect2NeedsInit = true;
            return;
        }

        _selectedPaymentMethodIds.Clear();
        _selectedPaymentMethodIds.AddRange(selectedIds);
        // Splits for methods that stay selected keep their amounts. Newly added methods start at
        // 0, and ids with no matching method are skipped.
        _paymentSplits.RemoveAll(x => !selectedIds.Contains(x.PaymentMethodId));

        foreach (var methodId in selectedIds)
        {
            if (_paymentSplits.Any(x => x.PaymentMethodId == methodId))
            {
                continue;
            }

            var method = _paymentMethods.FirstOrDefault(x => x.ServerId == methodId);
            if (method is null)
            {
                continue;
            }

            _paymentSplits.Add(new PosPaymentSplitModel
            {
                PaymentMethodId = method.ServerId,
                PaymentMethodName = method.PaymentMethodName,
                Amount = 0m
            });
        }

        // A single remaining split takes the whole total. For example, removing card from a cash
        // and card pair leaves cash holding the full amount.
        if (_paymentSplits.Count == 1)
        {
            _paymentSplits[0].Amount = _total;
        }

        _paymentError = string.Empty;
        _paymentSelect2NeedsInit = true;
    }

    /// <summary>
    /// Single cash payment should finish instantly without extra taps.
    /// </summary>
    private bool IsSimpleCashOnly()
    {
        // Any second split, even one with a zero amount, makes this false.
        return _paymentSplits.Count == 1 && IsCash(_paymentSplits[0].PaymentMethodName);
    }

}
