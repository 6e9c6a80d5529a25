/*
 * Handles payment-split validation, checkout, receipt display and printing, quick customer
 * creation, recent-sale actions and error toasts for the POS page. Split amounts and banks are
 * edited through UpdateSplitAmount and UpdateSplitBank. They are checked when the payment modal is
 * saved, then checked again by ValidatePaymentBeforeCheckout before CompletePosSaleAsync sends a
 * PosCheckoutModel to PosLocalService. After a sale succeeds, receipt fields are filled from
 * values captured before ResetPos clears the cart. OnAfterRenderAsync runs the JS interop that
 * must follow a render, including printing a receipt once it is visible. The flags
 * _isCompletingSale, _savingCustomer and _deletingSale make repeated clicks return early while a
 * save is still awaiting.
 */
using System.Globalization;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Pos;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Barcode;
using Mirelin.Maui.Services.Pos;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.Sale;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Mirelin.Maui.Components.Pages;

public partial class POS : ComponentBase, IDisposable
{
    [Inject] private AppPrintService AppPrintService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private SaleLocalService SaleLocalService { get; set; } = default!;
    [Inject] private PosCustomerService PosCustomerService { get; set; } = default!;
    /// <summary>
    /// Used for toasts, printing, keyboard shortcuts, fullscreen and Select2 dropdown wiring.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private PosLocalService PosLocalService { get; set; } = default!;

    /// <summary>
    /// When IsSimpleCashOnly reports true, the first split is given the current total, so a cash
    /// amount saved before later cart edits cannot go stale.
    /// </summary>
    private void EnsureCashAmount()
    {
        if (IsSimpleCashOnly())
        {
            _paymentSplits[0].Amount = _total;
        }
    }

    private void UpdateSplitAmount(PosPaymentSplitModel split, ChangeEventArgs e)
    {
        // Invariant culture makes "." the decimal point whatever the device locale, and
        // NumberStyles.Number accepts grouping, so "1,250.5" becomes 1250.5; text that cannot be
        // parsed counts as 0.
        if (!decimal.TryParse(e.Value?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
        {
            amount = 0m;
        }

        // Negative input is clamped, so "-5" becomes 0, and the previous error message is cleared
        // as soon as the cashier edits.
        split.Amount = Math.Max(amount, 0m);
        _paymentError = string.Empty;
    }

    private void UpdateSplitBank(PosPaymentSplitModel split, ChangeEventArgs e)
    {
        // An empty value, non-numeric text or an id of 0 or below clears the bank choice instead
        // of keeping the previous one.
        if (!int.TryParse(e.Value?.ToString(), out var bankAccountId) || bankAccountId <= 0)
        {
            split.BankAccountId = null;
            return;
        }

        split.BankAccountId = bankAccountId;
    }

    /// <summary>
    /// Simple cash always matches because its amount is assigned from the total. Other splits may
    /// differ from the total by at most 0.01. For a total of 100.00, splits of 60.00 and 39.99 pass
    /// and 60.00 and 39.98 fail.
    /// </summary>
    private bool PaymentSplitMatchesTotal()
    {
        if (IsSimpleCashOnly())
        {
            return true;
        }

        return Math.Abs(_paymentSplits.Sum(x => x.Amount) - _total) <= 0.01m;
    }

    /// <summary>
    /// Validates the modal's splits in order, stopping at the first failure. Each failure leaves
    /// the modal open and sets _paymentError, which ToastPosErrorsAsync shows after the next
    /// render.
    /// </summary>
    private async Task SavePaymentMethod()
    {
        _paymentError = string.Empty;

        if (_paymentSplits.Count == 0)
        {
            _paymentError = "Please select at least one payment type.";
            return;
        }

        // Simple cash needs no amount or bank checks; its amount is just set to the total.
        if (IsSimpleCashOnly())
        {
            _paymentSplits[0].Amount = _total;
            _paymentMethodText = "Cash";
            ClosePaymentModal();
            await JS.InvokeVoidAsync("mirelinToast.success", "Payment method updated successfully!", "Success!", "pos");
            return;
        }

        if (_paymentSplits.Any(x => x.Amount <= 0))
        {
            _paymentError = "Every selected payment type needs an amount greater than 0.";
            return;
        }

        if (_paymentSplits.Any(x => IsBankTransfer(x.PaymentMethodName) && !x.BankAccountId.HasValue))
        {
            _paymentError = "Please select a Bank Account for the Bank Transfer amount.";
            return;
        }

        if (!PaymentSplitMatchesTotal())
        {
            _paymentError = $"Split amounts must add up to the total ({Currency(_total)}).";
            return;
        }

        // The summary lists the chosen method names, e.g. "Cash, Bank Transfer".
        _paymentMethodText = string.Join(", ", _paymentSplits.Select(x => x.PaymentMethodName));
        ClosePaymentModal();
        await JS.InvokeVoidAsync("mirelinToast.success", "Payment method updated successfully!", "Success!", "pos");
    }

    /// <summary>
    /// Repeats the modal checks at checkout because the total can change after the modal was saved.
    /// Unlike the modal, it allows zero amounts when the total is 0, and it reopens the modal when
    /// the split no longer matches.
    /// </summary>
    private bool ValidatePaymentBeforeCheckout()
    {
        EnsureCashAmount();

        if (_paymentSplits.Count == 0)
        {
            _paymentError = "Please select a Payment Method.";
            return false;
        }

        // The `_total > 0` condition lets a sale with a total of 0 pass with zero-amount splits.
        if (_paymentSplits.Any(x => x.Amount <= 0 && _total > 0))
        {
            _paymentError = "Every selected payment type needs an amount greater than 0.";
            return false;
        }

        if (_paymentSplits.Any(x => IsBankTransfer(x.PaymentMethodName) && !x.BankAccountId.HasValue))
        {
            _paymentError = "Please select a Bank Account for the Bank Transfer amount.";
            return false;
        }

        if (!PaymentSplitMatchesTotal())
        {
            _paymentError = $"Your payment split ({Currency(_paymentSplits.Sum(x => x.Amount))}) no longer matches the total ({Currency(_total)}). Please review the Payment Method.";
            // Reopening the modal puts the mismatched split in front of the cashier for
            // correction.
            _showPaymentModal = true;
            return false;
        }

        return true;
    }

    private async Task CompletePosSaleAsync()
    {
        // Re-entry guard: a second click while the service call is awaiting only shows a warning.
        if (_isCompletingSale)
        {
            await JS.InvokeVoidAsync("mirelinToast.warning", "Please wait, processing your sale…", "Processing", "pos");
            return;
        }

        if (_cart.Count == 0) return;

        // An id of 0 means no customer or store has been chosen.
        if (_customerId == 0 || _storeId == 0)
        {
            await JS.InvokeVoidAsync("mirelinToast.error", "Please select a customer and store before proceeding.", "Error!", "pos");
            return;
        }

        // Blocks totals below the summed line cost, counting negative costs as 0. For example,
        // cost 40 times quantity 2 gives 80, so a total of 79.99 passes and 79.98 is rejected. The
        // check is skipped when the cost is 0.
        var totalCost = _cart.Sum(x => Math.Max(x.Cost, 0m) * x.Quantity);
        if (totalCost > 0 && _total < totalCost - 0.01m)
        {
            await JS.InvokeVoidAsync("mirelinToast.error", $"Sale total ({Currency(_total)}) cannot be less than the cost price of the cart items ({Currency(totalCost)}). Please reduce the discount.", "Error!", "pos");
            return;
        }

        if (!ValidatePaymentBeforeCheckout())
        {
            return;
        }

        // The flag is set only after every early return above, and the finally block clears it, so
        // a failed or thrown call cannot leave checkout locked.
        _isCompletingSale = true;
        try
        {
        // Receipt values are captured now because ResetPos below clears the cart and totals. The
        // lines are cloned so the receipt does not share objects with the cart.
        var receiptLines = _cart.Select(CloneLine).ToList();
        var receiptSubtotal = _subtotal;
        var receiptTax = _orderTax;
        var receiptDiscount = _orderDiscount;
        var receiptTotal = _total;
        var result = await PosLocalService.CompleteSaleAsync(new PosCheckoutModel
        {
            CustomerId = _customerId,
            StoreId = _storeId,
            OrderTax = _orderTax,
            Discount = _orderDiscount,
            Lines = _cart.Select(CloneLine).ToList(),
            PaymentSplits = _paymentSplits.Select(ClonePayment).ToList()
        });

        // On failure the cart is kept and the message goes to _paymentError, so the cashier sees a
        // toast and can retry.
        if (!result.Success || string.IsNullOrWhiteSpace(result.LocalId))
        {
            _paymentError = result.Message;
            return;
        }

        var customer = _customers.FirstOrDefault(x => x.ServerId == _customerId);
        var store = _stores.FirstOrDefault(x => x.ServerId == _storeId);
        // The barcode uses up to the first 8 characters of the local id in upper case, e.g.
        // "a1b2c3d4e5" becomes "POS-A1B2C3D4"; a shorter id is used whole.
        _receiptBarcodeSvg = Code128Barcode.BuildSvg("POS-" + result.LocalId[..Math.Min(8, result.LocalId.Length)].ToUpperInvariant());
        _receiptDate = GetCurrentBusinessDate();
        // Fallback labels cover a customer or store missing from the loaded lists.
        _receiptCustomer = customer == null ? $"Customer #{_customerId}" : $"{customer.Name} ({customer.PhoneNumber})";
        _receiptStore = store?.StoreName ?? $"Store #{_storeId}";
        _receiptSalesPerson = GetCurrentUserDisplayName();
        _receiptSubtotal = receiptSubtotal;
        _receiptTax = receiptTax;
        _receiptDiscount = receiptDiscount;
        _receiptTotal = receiptTotal;
        _receiptLines = receiptLines;
        // The product list is reloaded only after the sale is stored and the POS reset.
        ResetPos();
        await LoadProductsAsync();
        _showReceipt = true;
        await JS.InvokeVoidAsync("mirelinToast.success", "Sale completed successfully.", "Success!", "pos");
        }
        finally
        {
            _isCompletingSale = false;
        }
    }

    /// <summary>
    /// Copies each field into a new line, so later edits to cart lines do not change the checkout
    /// model or receipt built from the copy.
    /// </summary>
    private static PosCartLineModel CloneLine(PosCartLineModel x) => new()
    {
        ProductId = x.ProductId, ProductName = x.ProductName, Code = x.Code, ImageUrl = x.ImageUrl, UnitName = x.UnitName,
        SerialNumber = x.SerialNumber, Quantity = x.Quantity, Price = x.Price, Cost = x.Cost, Discount = x.Discount, Tax = x.Tax,
        Subtotal = x.Subtotal, AvailableQuantity = x.AvailableQuantity, PriceLocked = x.PriceLocked, BonusPercent = x.BonusPercent
    };

    private static PosPaymentSplitModel ClonePayment(PosPaymentSplitModel x) => new()
    {
        PaymentMethodId = x.PaymentMethodId, PaymentMethodName = x.PaymentMethodName, Amount = x.Amount,
        BankAccountId = x.BankAccountId, BankReferenceNo = x.BankReferenceNo, Note = x.Note
    };

    /// <summary>
    /// Sales after the configured closing time count toward the next day. With a closing time of
    /// 22:00, 23:15 gives tomorrow's date, while exactly 22:00 stays today because the comparison
    /// is strict. With no setting or closing time, today's date is used.
    /// </summary>
    private DateTime GetCurrentBusinessDate()
    {
        var now = DateTime.Now;
        if (_defaultSetting?.ClosingTime != null && now.TimeOfDay > _defaultSetting.ClosingTime.Value)
        {
            return now.Date.AddDays(1);
        }

        return now.Date;
    }

    /// <summary>
    /// Falls back from full name to email to "Unknown".
    /// </summary>
    private string GetCurrentUserDisplayName()
    {
        var displayName = AuthSession.Current?.FullName;
        if (string.IsNullOrWhiteSpace(displayName))
        {
            displayName = AuthSession.Current?.Email;
        }

        return string.IsNullOrWhiteSpace(displayName) ? "Unknown" : displayName;
    }

    /// <summary>
    /// Removes spaces and lowercases, so "Cash", " CASH " and "Ca sh" all compare equal to "cash".
    /// </summary>
    private static string NormalizePaymentType(string? value) => (value ?? string.Empty).Replace(" ", string.Empty).Trim().ToLowerInvariant();
    private static bool IsCash(string? value) => NormalizePaymentType(value) == "cash";
    private static bool IsBankTransfer(string? value) => Mirelin.Maui.Services.PaymentMethodRules.IsBankMethod(value);
    /// <summary>
    /// For example, a "$" symbol and 1234.5 give "$1,234.50", with separators from the current
    /// culture.
    /// </summary>
    private string Currency(decimal value) => $"{_currencySymbol}{value:#,##0.00}";
    /// <summary>
    /// Whole numbers show no decimals and others show up to two, e.g. 3 gives "3", 2.5 gives "2.5"
    /// and 1.257 gives "1.26".
    /// </summary>
    private static string FormatQuantity(decimal value) => value % 1 == 0 ? value.ToString("#,##0") : value.ToString("#,##0.##");
    private static string FormatStockBadge(decimal quantity, string? unitName)
    {
        var normalizedUnit = unitName?.Trim() ?? string.Empty;
        // The unit is appended with no space, so 12 and " kg" give "12kg".
        return FormatQuantity(quantity) + normalizedUnit;
    }
    /// <summary>
    /// Invariant formatting keeps "." in the input's value so it parses back through the invariant
    /// parse used for amounts.
    /// </summary>
    private static string QuantityInputValue(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Changing _quantityInputVersion changes every key, so Blazor rebuilds the inputs and discards
    /// text typed into them.
    /// </summary>
    private string QuantityInputKey(PosCartLineModel line) => $"{line.ProductId}:{_quantityInputVersion}";
    /// <summary>
    /// Blank paths use the default image and absolute URIs are kept. Anything else is joined to the
    /// image host. The leading '/' test keeps a rooted path such as "/img/a.png" from being treated
    /// as absolute, which Uri.TryCreate can do on Unix-like platforms.
    /// </summary>
    private static string ProductImage(string? path) => string.IsNullOrWhiteSpace(path) ? "images/products/default.jpg" : !path.StartsWith('/') && Uri.TryCreate(path, UriKind.Absolute, out _) ? path : "https://pos.example/" + path.TrimStart('/');

    /// <summary>
    /// Manual print from the receipt view; the receipt closes only when the print service asks to
    /// navigate after printing.
    /// </summary>
    private async Task PrintReceiptAsync()
    {
        try
        {
            await AppPrintService.PrintAsync(JS, "Mirelin POS Receipt");
            if (AppPrintService.ShouldNavigateAfterPrint)
            {
                CloseReceipt();
            }
        }
        catch
        {
            // The receipt remains visible so the cashier can retry or close it manually.
        }
    }
    /// <summary>
    /// Also clears the pending-print flag, so a closed receipt is not printed by a later render.
    /// </summary>
    private void CloseReceipt()
    {
        _showReceipt = false;
        _directReceiptPrintPending = false;
        _receiptBarcodeSvg = string.Empty;
        _receiptLines.Clear();
    }
    /// <summary>
    /// Joins the non-blank, trimmed address parts, so a missing state gives "12 Main St,
    /// Springfield, USA" with no empty gap.
    /// </summary>
    private string CompanyAddress() => _defaultSetting == null ? string.Empty : string.Join(", ", new[] { _defaultSetting.Address, _defaultSetting.City, _defaultSetting.State, _defaultSetting.Country }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
    private static string AssetUrl(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        var value = path.Trim();
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return value;
        value = value.Replace('\\', '/').TrimStart('~');
        if (!value.StartsWith('/')) value = "/" + value;
        return "https://pos.example" + value;
    }

    /// <summary>
    /// Runs after every render, because the JS side can only act on elements that exist in the DOM.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await JS.InvokeVoidAsync("mirelinPos.registerShortcuts");

            try
            {
                // The object reference lets the Select2 script call the named search methods. If
                // registration fails it is disposed and cleared.
                _select2SearchRef = DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("mirelinSelect2.registerSearchSource", "customerDropdown", _select2SearchRef, nameof(SearchCustomersForSelect2Async));
                await JS.InvokeVoidAsync("mirelinSelect2.registerSearchSource", "storeDropdown", _select2SearchRef, nameof(SearchStoresForSelect2Async));
            }
            catch
            {
                _select2SearchRef?.Dispose();
                _select2SearchRef = null;
            }
        }

        // On every render, the current customer, store and whether the cart has items are pushed
        // to the JS dropdowns.
        await JS.InvokeVoidAsync("mirelinPosSelect2.sync", _customerId, _storeId, _cart.Count > 0);

        if (_showPaymentModal && _paymentSelect2NeedsInit)
        {
            // The flag is cleared before the call, so initialization runs once per modal opening
            // even if it throws.
            _paymentSelect2NeedsInit = false;
            try
            {
                await JS.InvokeVoidAsync("mirelinSelect2.init", "#posPaymentTypeMulti");
            }
            catch
            {
                // Best-effort — if Select2 isn't ready yet the plain <select> still works.
            }
        }

        await ToastPosErrorsAsync();

        // Prints a recent-sale receipt once a render has shown it. The flag is cleared before the
        // await so a render during printing cannot start a second print, and the state refresh
        // renders the receipt closing or staying open.
        if (_directReceiptPrintPending && _showReceipt)
        {
            try
            {
                _directReceiptPrintPending = false;
                await AppPrintService.PrintAsync(JS, "Mirelin POS Receipt");
                if (AppPrintService.ShouldNavigateAfterPrint)
                {
                    CloseReceipt();
                }
            }
            catch
            {
                _directReceiptPrintPending = false;
                // The receipt stays open so the cashier can retry or close it manually.
            }

            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task ToggleFullscreenAsync()
    {
        await JS.InvokeVoidAsync("mirelinPos.toggleFullscreen");
    }


    private void OpenAddCustomer()
    {
        _customerCreateError = string.Empty;
        _showAddCustomer = true;
    }

    private void CloseAddCustomer()
    {
        _showAddCustomer = false;
        _customerCreateError = string.Empty;
    }

    /// <summary>
    /// Name and phone are required; a blank email is sent as null. On success the customer is
    /// added, the list is re-sorted by name, the new customer is selected and the form is emptied.
    /// </summary>
    private async Task SaveNewCustomerAsync()
    {
        // Ignores clicks while a save is already awaiting.
        if (_savingCustomer)
        {
            return;
        }

        _customerCreateError = string.Empty;

        if (string.IsNullOrWhiteSpace(_newCustomerName))
        {
            _customerCreateError = "Customer Name is required.";
            return;
        }

        if (string.IsNullOrWhiteSpace(_newCustomerPhone))
        {
            _customerCreateError = "Phone is required.";
            return;
        }

        _savingCustomer = true;
        try
        {
            var result = await PosCustomerService.CreateAsync(new PosCustomerCreateModel
            {
                Name = _newCustomerName.Trim(),
                PhoneNumber = _newCustomerPhone.Trim(),
                Email = string.IsNullOrWhiteSpace(_newCustomerEmail) ? null : _newCustomerEmail.Trim()
            });

            // A failed create keeps the dialog open with the service message, which is then
            // toasted.
            if (!result.Success || result.Customer == null)
            {
                _customerCreateError = result.Message;
                return;
            }

            _customers.Add(result.Customer);
            _customers = _customers.OrderBy(x => x.Name).ToList();
            _customerId = result.Customer.ServerId;

            _newCustomerName = string.Empty;
            _newCustomerPhone = string.Empty;
            _newCustomerEmail = string.Empty;

            CloseAddCustomer();
            await JS.InvokeVoidAsync("mirelinToast.success", "Customer added successfully!", "Success!", "pos");
        }
        finally
        {
            _savingCustomer = false;
        }
    }

    private bool CanEditRecentSales => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditSales");
    /// <summary>
    /// Non-admins cannot edit a sale that is both completed and paid; status text is compared
    /// case-insensitively.
    /// </summary>
    private bool IsRecentSaleEditDisabled(PosRecentSaleModel sale) =>
        !AuthSession.IsInRole("Admin") && string.Equals(sale.Status, "Completed", StringComparison.OrdinalIgnoreCase) && string.Equals(sale.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase);
    private bool CanPrintRecentSales => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanPrintSales");
    private bool CanDeleteRecentSales => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteSales");

    private void EditRecentSale(PosRecentSaleModel sale)
    {
        // The local id is escaped so any reserved characters stay inside one route segment.
        Navigation.NavigateTo("/sale/edit/" + Uri.EscapeDataString(sale.LocalId));
    }

    /// <summary>
    /// Rebuilds the receipt from the stored sale instead of the cart. A missing sale does nothing.
    /// The subtotal is summed from the detail lines.
    /// </summary>
    private async Task PrintRecentSaleAsync(PosRecentSaleModel recent)
    {
        var sale = await SaleLocalService.GetDetailAsync(recent.LocalId);
        if (sale == null) return;

        // A synced sale uses its server id, e.g. 1542 gives "POS-1542"; otherwise the local id
        // prefix is used as at checkout.
        _receiptBarcodeSvg = Code128Barcode.BuildSvg(sale.ServerId.HasValue ? $"POS-{sale.ServerId.Value}" : "POS-" + sale.LocalId[..Math.Min(8, sale.LocalId.Length)].ToUpperInvariant());
        _receiptDate = sale.SaleDate;
        _receiptCustomer = $"{sale.CustomerName} ({sale.CustomerPhone})";
        _receiptStore = sale.StoreName;
        _receiptSalesPerson = sale.SalespersonName;
        _receiptSubtotal = sale.Details.Sum(x => x.Subtotal);
        _receiptTax = sale.OrderTax;
        _receiptDiscount = sale.Discount;
        _receiptTotal = sale.TotalCost;
        _receiptLines = sale.Details.Select(x => new PosCartLineModel
        {
            ProductId = x.ProductId, ProductName = x.ProductName, Code = x.ProductCode, SerialNumber = x.SerialNo,
            Quantity = x.Quantity, Price = x.NetUnitPrice, Discount = x.Discount, Tax = x.Tax, Subtotal = x.Subtotal
        }).ToList();

        _showRecentSales = false;

        // The receipt is printed after the next render shows it (see OnAfterRenderAsync).
        _directReceiptPrintPending = true;
        _showReceipt = true;
    }

    private void AskDeleteRecentSale(PosRecentSaleModel sale)
    {
        _saleToDelete = sale;
        _deleteError = string.Empty;
        _showDeleteConfirm = true;
    }

    /// <summary>
    /// Ignored while a delete is running, so the dialog cannot close mid-request.
    /// </summary>
    private void CloseDeleteConfirm()
    {
        if (_deletingSale)
        {
            return;
        }

        _showDeleteConfirm = false;
        _saleToDelete = null;
        _deleteError = string.Empty;
    }

    /// <summary>
    /// Deletes the chosen sale, drops it from the recent list, reloads products and closes the
    /// dialog; a failure keeps the dialog open with the message.
    /// </summary>
    private async Task ConfirmDeleteRecentSaleAsync()
    {
        if (_saleToDelete == null || _deletingSale)
        {
            return;
        }

        _deletingSale = true;
        _deleteError = string.Empty;
        try
        {
            var result = await PosLocalService.DeleteSaleAsync(_saleToDelete.LocalId);
            if (!result.Success)
            {
                _deleteError = result.Message;
                return;
            }

            _recentSales.RemoveAll(x => x.LocalId == _saleToDelete.LocalId);
            await LoadProductsAsync();
            await JS.InvokeVoidAsync("mirelinToast.success", "Order has been deleted.", "Deleted!", "pos");
            // Cleared here because CloseDeleteConfirm returns early while the flag is still set.
            _deletingSale = false;
            CloseDeleteConfirm();
        }
        finally
        {
            _deletingSale = false;
        }
    }

    private void ToggleProfileMenu()
    {
        _profileMenuOpen = !_profileMenuOpen;
    }

    private void CloseProfileMenu()
    {
        _profileMenuOpen = false;
    }

    private void BackToApp()
    {
        CloseProfileMenu();
        Navigation.NavigateTo("/sales");
    }

    /// <summary>
    /// forceLoad reloads the app fully after the session is cleared.
    /// </summary>
    private void Logout()
    {
        _profileMenuOpen = false;
        AuthSession.Clear();
        Navigation.NavigateTo("/login", forceLoad: true);
    }

    /// <summary>
    /// Toasts each error only when its text differs from the last value seen, so re-renders do not
    /// repeat a toast. Because a cleared error is also recorded, the same message can toast again
    /// later. The set keeps identical text from two sources from toasting twice in one pass.
    /// </summary>
    private async Task ToastPosErrorsAsync()
    {
        var shown = new HashSet<string>(StringComparer.Ordinal);

        if (!string.Equals(_customerCreateError, _lastPosCustomerToastError, StringComparison.Ordinal))
        {
            _lastPosCustomerToastError = _customerCreateError;
            if (!string.IsNullOrWhiteSpace(_customerCreateError) && shown.Add(_customerCreateError))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _customerCreateError, "Error!", "pos");
            }
        }

        if (!string.Equals(_paymentError, _lastPosPaymentToastError, StringComparison.Ordinal))
        {
            _lastPosPaymentToastError = _paymentError;
            if (!string.IsNullOrWhiteSpace(_paymentError) && shown.Add(_paymentError))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _paymentError, "Error!", "pos");
            }
        }

        if (!string.Equals(_deleteError, _lastPosDeleteToastError, StringComparison.Ordinal))
        {
            _lastPosDeleteToastError = _deleteError;
            if (!string.IsNullOrWhiteSpace(_deleteError) && shown.Add(_deleteError))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _deleteError, "Error!", "pos");
            }
        }
    }
}
