/*
 * Lets a permitted user search the locally stored products, build a table of products with label
 * counts, and turn that table into repeated Code 128 barcode labels for preview and printing. On
 * start, the default settings and the full product list load once into memory. Typing filters that
 * list into at most 50 suggestions, and the keyboard handler or an add call moves a suggestion
 * into the selected table. Preview checks the paper size, quantities and codes, then expands each
 * selected product into one label per copy. Print reuses preview and waits for a render before
 * calling the print service.
 */
using BarcodeSizeSettings = Mirelin.Maui.Data.Entities.LocalDefaultSetting;
using BarcodeIndexedProduct = Mirelin.Maui.Services.Product.ProductListItem;
using BarcodeProductSuggestion = Mirelin.Maui.Services.Product.ProductListItem;
using BarcodeProductList = System.Collections.Generic.List<Mirelin.Maui.Services.Product.ProductListItem>;
using BarcodeSuggestionList = System.Collections.Generic.List<Mirelin.Maui.Services.Product.ProductListItem>;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Barcode;
using Mirelin.Maui.Services.Printing;
using Mirelin.Maui.Services.Product;
using Mirelin.Maui.Services.Settings;
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Mirelin.Maui.Components.Pages.Barcode;

[Route("/print-barcode")]
public partial class PrintBarcode : ComponentBase
{
    [Inject] private AppPrintService AppPrintService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private ProductLocalService ProductLocalService { get; set; } = default!;
    /// <summary>
    /// Starts true so the page can show a loading state, and is cleared on every path out of
    /// initialization, including the permission denial.
    /// </summary>
    private bool _loading = true;
    private string _error = string.Empty;

    private string _search = string.Empty;
    private string _paperSize = string.Empty;
    private bool _showCompanyName = true;
    private bool _showProductName = true;
    private bool _showPrice = true;

    private readonly BarcodeProductList _products = new();
    private readonly BarcodeSuggestionList _suggestions = new();
    /// <summary>
    /// Index of the keyboard-highlighted row in _suggestions, reset to 0 whenever that list is
    /// rebuilt or cleared.
    /// </summary>
    private int _selectedSuggestionIndex;
    private readonly List<BarcodeSelectedProduct> _selectedProducts = new();
    /// <summary>
    /// One entry per printed label, not per product; only PreviewAsync fills it, and adding or
    /// removing a product empties it.
    /// </summary>
    private readonly List<BarcodePreviewItem> _previewItems = new();
    private BarcodeSizeSettings? _defaultSetting;

    private bool CanView => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewBarcode");
    /// <summary>
    /// Falls back to a fixed name when settings are missing or the stored name is blank.
    /// </summary>
    private string CompanyName => !string.IsNullOrWhiteSpace(_defaultSetting?.CompanyName) ? _defaultSetting.CompanyName : "NortaVan";

    /// <summary>
    /// A missing, zero or negative rate becomes 1, so prices show unconverted rather than zeroed or
    /// negated; with a rate of 0, a price of 12.50 stays 12.50.
    /// </summary>
    private decimal ExchangeRate =>
        _defaultSetting is not null && _defaultSetting.CurrencyExchangeRate > 0
            ? _defaultSetting.CurrencyExchangeRate
            : 1m;

    protected override async Task OnInitializedAsync()
    {
        // A permission failure returns before any data loads, so _products stays empty.
        if (!CanView)
        {
            _error = "You do not have permission to view Print Barcode.";
            _loading = false;
            return;
        }

        // Either load failing sets one generic error, and if settings loaded before products
        // failed, _defaultSetting keeps its value.
        try
        {
            _defaultSetting = await DefaultSettingLocalService.GetAsync();
            var products = await ProductLocalService.GetListAsync();
            // Clearing before AddRange keeps the list free of duplicates if initialization runs
            // again.
            _products.Clear();
            _products.AddRange(products);
        }
        catch
        {
            _error = "Unable to load Products for barcode printing.";
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Rebuilds suggestions from the in-memory list each time: the search is trimmed, names or
    /// codes are matched as case-insensitive substrings, results are sorted by name and capped at
    /// 50, and a blank search leaves the list empty.
    /// </summary>
    private void SearchChanged()
    {
        _selectedSuggestionIndex = 0;
        _suggestions.Clear();

        if (string.IsNullOrWhiteSpace(_search))
            return;

        var value = _search.Trim();
        _suggestions.AddRange(_products
            .Where(x => x.Name.Contains(value, StringComparison.OrdinalIgnoreCase)
                     || x.Code.Contains(value, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.Name)
            .Take(50));
    }

    /// <summary>
    /// Arrow keys move the highlight within 0 to Count-1 without wrapping, so with 3 suggestions
    /// ArrowDown at index 2 stays at 2; other keys except Enter are ignored.
    /// </summary>
    private async Task SearchKeyDown(KeyboardEventArgs args)
    {
        if (_suggestions.Count == 0)
            return;

        if (args.Key == "ArrowDown")
        {
            _selectedSuggestionIndex = Math.Min(_selectedSuggestionIndex + 1, _suggestions.Count - 1);
            return;
        }

        if (args.Key == "ArrowUp")
        {
            _selectedSuggestionIndex = Math.Max(_selectedSuggestionIndex - 1, 0);
            return;
        }

        if (args.Key == "Enter")
        {
            // Clamp keeps the index inside the current list before it is used.
            var index = Math.Clamp(_selectedSuggestionIndex, 0, _suggestions.Count - 1);
            await AddProductAsync(_suggestions[index]);
        }
    }

    private async Task AddProductAsync(BarcodeProductSuggestion product)
    {
        // Duplicates are matched on LocalId; a duplicate clears the search but leaves the table
        // and the preview as they were.
        if (_selectedProducts.Any(x => x.LocalId == product.LocalId))
        {
            await JS.InvokeVoidAsync("mirelinToast.warning", "Product already added to the table!", "Warning!", "print-barcode");
            _search = string.Empty;
            _selectedSuggestionIndex = 0;
            _suggestions.Clear();
            return;
        }

        // Each new row starts at 10 labels.
        _selectedProducts.Add(new BarcodeSelectedProduct
        {
            LocalId = product.LocalId,
            Name = product.Name,
            Code = product.Code,
            ProductPrice = product.ProductPrice,
            Quantity = 10
        });

        _search = string.Empty;
        _selectedSuggestionIndex = 0;
        _suggestions.Clear();
        // The preview no longer matches the selection, so it is dropped.
        _previewItems.Clear();
    }

    private void RemoveProduct(string localId)
    {
        // Removes every row with that id and drops the preview, which would otherwise still hold
        // its labels.
        _selectedProducts.RemoveAll(x => x.LocalId == localId);
        _previewItems.Clear();
    }

    private async Task PreviewAsync()
    {
        // Checks run in order and stop at the first failure with a toast, and the previous preview
        // is kept when a check fails.
        if (string.IsNullOrWhiteSpace(_paperSize))
        {
            await JS.InvokeVoidAsync("mirelinToast.warning", "Please select a paper size.", "Warning!", "print-barcode");
            return;
        }

        if (_selectedProducts.Count == 0)
        {
            await JS.InvokeVoidAsync("mirelinToast.warning", "Please select at least one product!", "Warning!", "print-barcode");
            return;
        }

        if (_selectedProducts.FirstOrDefault(x => x.Quantity <= 0) is not null)
        {
            await JS.InvokeVoidAsync("mirelinToast.warning", "Quantity must be greater than zero.", "Warning!", "print-barcode");
            return;
        }

        // Only the first code that Code128Barcode cannot encode is reported.
        var invalidBarcode = _selectedProducts.FirstOrDefault(x => !Code128Barcode.CanEncode(x.Code));
        if (invalidBarcode is not null)
        {
            await JS.InvokeVoidAsync("mirelinToast.error", $"Barcode code '{invalidBarcode.Code}' contains unsupported characters.", "Invalid Barcode", "print-barcode");
            return;
        }

        _previewItems.Clear();
        foreach (var product in _selectedProducts)
        {
            // One SVG is built per product and shared by all its copies; keys join LocalId and the
            // copy index, so 10 copies of "abc" get "abc-0" to "abc-9".
            var svg = Code128Barcode.BuildSvg(product.Code, true);
            for (var i = 0; i < product.Quantity; i++)
            {
                _previewItems.Add(new BarcodePreviewItem
                {
                    Key = $"{product.LocalId}-{i}",
                    ProductName = product.Name,
                    ProductCode = product.Code,
                    ProductPrice = product.ProductPrice,
                    BarcodeSvg = svg
                });
            }
        }
    }

    private async Task PrintAsync()
    {
        // PreviewAsync builds the labels, and an empty preview stops the print.
        await PreviewAsync();
        if (_previewItems.Count == 0)
            return;

        // StateHasChanged followed by Task.Yield gives the renderer a chance to put the new labels
        // on the page before the print call.
        await InvokeAsync(StateHasChanged);
        await Task.Yield();

        await AppPrintService.PrintAsync(JS, "Mirelin Barcodes");
    }

    /// <summary>
    /// Restores the initial form state while keeping the loaded products and settings.
    /// </summary>
    private void Reset()
    {
        _search = string.Empty;
        _selectedSuggestionIndex = 0;
        _suggestions.Clear();
        _paperSize = string.Empty;
        _showCompanyName = true;
        _showProductName = true;
        _showPrice = true;
        _selectedProducts.Clear();
        _previewItems.Clear();
    }

    /// <summary>
    /// Converts with the exchange rate and formats with two decimals and en-US grouping, so 1234.5
    /// at a rate of 2 gives "2,469.00".
    /// </summary>
    private string FormatPriceValue(decimal productPrice)
        => (productPrice * ExchangeRate).ToString("N2", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Same conversion, but the settings service formats the result using the loaded settings.
    /// </summary>
    private string FormatMoney(decimal productPrice)
        => DefaultSettingLocalService.FormatMoney(productPrice * ExchangeRate, _defaultSetting);

    /// <summary>
    /// A5 paper uses three preview columns, and any other value, including none, uses four.
    /// </summary>
    private string PreviewColumnsClass => _paperSize == "A5" ? "cols-3" : "cols-4";

    /// <summary>
    /// Suggestions show only for a non-blank search with at least one match.
    /// </summary>
    private bool ShowSuggestions => !string.IsNullOrWhiteSpace(_search) && _suggestions.Count > 0;

    /// <summary>
    /// An editable row in the selection table, where Quantity is the number of labels printed for
    /// that product.
    /// </summary>
    private sealed class BarcodeSelectedProduct
    {
        public string LocalId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public decimal ProductPrice { get; set; }
        public int Quantity { get; set; } = 10;
    }

    /// <summary>
    /// Values copied from a selected product at preview time, plus the barcode SVG shared by all
    /// copies of that product.
    /// </summary>
    private sealed class BarcodePreviewItem
    {
        public string Key { get; set; } = string.Empty;
        public string ProductName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public decimal ProductPrice { get; set; }
        public string BarcodeSvg { get; set; } = string.Empty;
    }
}
