/*
 * Holds the state of the point-of-sale page as instance fields of a partial class that also
 * declares IDisposable. Every list field starts as its own empty list, and most strings start as
 * empty text, so no field is null after construction. The exceptions are the currency symbol,
 * which starts as a dollar sign, the payment method text, which starts as Cash, and the search
 * focus index, which starts at -1.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using Mirelin.Maui.Components.Layout;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services;
using Mirelin.Maui.Models.Pos;

namespace Mirelin.Maui.Components.Pages;

public partial class POS : IDisposable
{
    private List<LocalCustomer> _customers = [];
    private List<LocalStore> _stores = [];
    private List<LocalCategory> _categories = [];
    private List<PosProductCardModel> _products = [];
    private List<PosProductCardModel> _searchResults = [];
    private List<PosCartLineModel> _cart = [];
    private List<PosHeldInvoiceModel> _heldInvoices = [];
    private List<PosRecentSaleModel> _recentSales = [];
    private List<LocalPaymentMethod> _paymentMethods = [];
    private List<LocalBankAccount> _bankAccounts = [];
    private List<int> _selectedPaymentMethodIds = [];
    private List<PosPaymentSplitModel> _paymentSplits = [];
    private string _receiptBarcodeSvg = string.Empty;
    private string _receiptCustomer = string.Empty;
    private string _receiptStore = string.Empty;
    private string _receiptSalesPerson = string.Empty;
    /// <summary>
    /// Kept as a separate list from _cart, so the receipt lines and the cart lines never share one
    /// list instance.
    /// </summary>
    private List<PosCartLineModel> _receiptLines = [];
    private string _newCustomerName = string.Empty;
    private string _newCustomerPhone = string.Empty;
    private string _newCustomerEmail = string.Empty;
    private string _customerCreateError = string.Empty;
    private string _deleteError = string.Empty;
    /// <summary>
    /// These three toast error strings are separate fields from the error strings above them, and
    /// each starts empty.
    /// </summary>
    private string _lastPosPaymentToastError = string.Empty;
    private string _lastPosCustomerToastError = string.Empty;
    private string _lastPosDeleteToastError = string.Empty;
    private string _currencySymbol = "$";
    private string _searchText = string.Empty;
    private string _customerSearch = string.Empty;
    private string _storeSearch = string.Empty;
    /// <summary>
    /// Starts at -1, which is not a valid index into any list.
    /// </summary>
    private int  _searchFocusIndex = -1;
    private string _paymentMethodText = "Cash";
    private string _summaryEditField = string.Empty;
    private string _paymentError = string.Empty;
    /// <summary>
    /// These are kept apart from _customerSearch and _storeSearch, so each pair holds its own
    /// search text.
    /// </summary>
    private string _latestCustomerSelect2Search = string.Empty;
    private string _latestStoreSelect2Search = string.Empty;
}
