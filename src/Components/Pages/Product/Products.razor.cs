/*
 * Code-behind for the product list page: it loads the default settings and then a paged,
 * searchable product list from the local product service, and reloads whenever the page, page size
 * or search text changes. Shared fields hold the page, size, search, loading flag and error, and
 * each change updates them before calling LoadAsync. A version counter makes only the newest load
 * write results. Deletion asks for confirmation through JavaScript, reloads, and shows toasts, and
 * OnAfterRenderAsync raises an error toast whenever the error text changes.
 */
using global::Microsoft.AspNetCore.Components;
using global::Microsoft.AspNetCore.Components.Web;
using global::Microsoft.JSInterop;
using global::Mirelin.Maui.Data.Entities;
using global::Mirelin.Maui.Services.Product;
using global::Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Product;

[Route("/products")]
public partial class Products
{
    /// <summary>
    /// Unfiltered total; EntriesInfo compares it with the filtered count to decide on the "filtered
    /// from" note.
    /// </summary>
    private int _totalRecords;

    /// <summary>
    /// Count matching the search; StartEntry, EndEntry and EntriesInfo read it.
    /// </summary>
    private int _filteredRecords;
    /// <summary>
    /// Stays null until initialization finishes; FormatMoney passes it on as is.
    /// </summary>
    private LocalDefaultSetting? _defaultSetting;

    protected override async Task OnInitializedAsync()
    {
        // Settings are awaited before the first load, so money formatting has them once rows
        // appear.
        _defaultSetting =
            await DefaultSettingLocalService.GetAsync();

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Each call takes a new version, so an older, slower request that finishes later cannot
        // overwrite newer results or state.
        var version = ++_loadVersion;
        _loading = true;

        try
        {
            var result =
                await ProductLocalService.GetPagedListAsync(
                    _currentPage,
                    _pageSize,
                    _search);
            if (version != _loadVersion) return;

            _products = result.Items;

            // The page is taken from the result, so the displayed page is whatever the service
            // returns.
            _currentPage = result.Page;

            _totalPages = result.TotalPages;

            _totalRecords = result.TotalCount;

            _filteredRecords = result.FilteredCount;

            _error = string.Empty;
        }
        catch
        {
            // Every exception is swallowed, and only the newest call sets the message.
            if (version == _loadVersion) _error = "Unable to load Products.";
        }
        finally
        {
            // An older call finishing does not clear the flag while a newer load is still running.
            if (version == _loadVersion) _loading = false;
        }
    }

    private async Task DeleteProductAsync(
        string localId,
        string productName)
    {
        var confirm =
            await JS.InvokeAsync<bool>(
                "mirelinProduct.confirmDelete",
                productName);

        if (!confirm)
            return;

        var result =
            await ProductLocalService.DeleteAsync(localId);

        if (!result.Success)
        {
            _error = result.Message;
            // Recording the message here stops OnAfterRenderAsync from showing a second toast for
            // the same error.
            _lastToastError = result.Message;

            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                result.Message,
                "Error!",
                "product");

            return;
        }

        _error = string.Empty;

        // Reloading refreshes the counts and rows after a delete.
        await LoadAsync();

        await JS.InvokeVoidAsync(
            "mirelinToast.success",
            "Product deleted successfully!",
            "Deleted!",
            "product");
    }

    private async Task GoToPageAsync(int page)
    {
        // Page clicks are ignored during a load, as are out-of-range and same-page requests.
        if (_loading) return;

        if (page < 1 || page > _totalPages)
            return;

        if (page == _currentPage)
            return;

        _currentPage = page;

        await LoadAsync();
    }

    /// <summary>
    /// Example: page 3 with size 10 gives 21.
    /// </summary>
    private int StartEntry =>
        _filteredRecords == 0
            ? 0
            : ((_currentPage - 1) * _pageSize) + 1;

    /// <summary>
    /// Example: page 3, size 10, 25 filtered rows gives Min(30, 25) = 25.
    /// </summary>
    private int EndEntry =>
        _filteredRecords == 0
            ? 0
            : Math.Min(
                _currentPage * _pageSize,
                _filteredRecords);

    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
                return "Showing 0 to 0 of 0 entries";

            var info =
                $"Showing {StartEntry} to {EndEntry} " +
                $"of {_filteredRecords} entries";

            // The note only appears when a non-blank search actually reduced the count.
            if (!string.IsNullOrWhiteSpace(_search) &&
                _filteredRecords != _totalRecords)
            {
                info +=
                    $" (filtered from {_totalRecords} total entries)";
            }

            return info;
        }
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        if (!int.TryParse(
            args.Value?.ToString(),
            out var pageSize))
        {
            return;
        }

        // Any other size is silently ignored.
        var allowedSizes =
            new[] { 10, 25, 50, 100 };

        if (!allowedSizes.Contains(pageSize))
            return;

        _pageSize = pageSize;

        // Returns to page 1, because the old page may not exist at the new size.
        _currentPage = 1;

        await LoadAsync();
    }

    /// <summary>
    /// Yields at most seven entries, where null marks an ellipsis gap. With 20 pages and page 10 it
    /// yields 1, null, 9, 10, 11, null, 20, and with page 18 (at least 17) it yields 1, null, 16
    /// through 20.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        if (_totalPages <= 7)
        {
            for (var i = 1; i <= _totalPages; i++)
            {
                yield return i;
            }

            yield break;
        }

        if (_currentPage <= 4)
        {
            for (var i = 1; i <= 5; i++)
            {
                yield return i;
            }

            yield return null;

            yield return _totalPages;

            yield break;
        }

        if (_currentPage >= _totalPages - 3)
        {
            yield return 1;

            yield return null;

            for (var i = _totalPages - 4;
                i <= _totalPages;
                i++)
            {
                yield return i;
            }

            yield break;
        }

        yield return 1;

        yield return null;

        yield return _currentPage - 1;

        yield return _currentPage;

        yield return _currentPage + 1;

        yield return null;

        yield return _totalPages;
    }

    private async Task SearchChanged(
        ChangeEventArgs args)
    {
        // A null value becomes empty, which means no search.
        _search = args.Value?.ToString()
                  ?? string.Empty;

        // A new search starts from page 1.
        _currentPage = 1;

        await LoadAsync();
    }

    private void AddProduct()
    {
        Navigation.NavigateTo(
            "/products/new",
            forceLoad: false);
    }

    private void ViewProduct(string localId)
    {
        Navigation.NavigateTo(
            $"/products/detail/{localId}",
            forceLoad: false);
    }

    private void EditProduct(string localId)
    {
        Navigation.NavigateTo(
            $"/products/edit/{localId}",
            forceLoad: false);
    }

    protected override async Task OnAfterRenderAsync(
        bool firstRender)
    {
        if (firstRender)
        {
            // Shows any flash message left for this page on the first render only.
            await JS.InvokeVoidAsync(
                "mirelinToast.consumeFlash",
                "product");
        }

        // A toast appears only when the error text changes. Clearing the error updates the record
        // without a toast, so the same later error toasts again.
        if (!string.Equals(
            _error,
            _lastToastError,
            StringComparison.Ordinal))
        {
            _lastToastError = _error;

            if (!string.IsNullOrWhiteSpace(_error))
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _error,
                    "Error!",
                    "product");
            }
        }
    }

    private static string FormatQuantity(
        decimal quantity)
    {
        // Drops trailing zeros: 2.50 becomes "2.5" and 3.000 becomes "3".
        return quantity.ToString(
            "0.####################");
    }

    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService.FormatMoney(
            amount,
            _defaultSetting);
    }

    private static string GetImageUrl(
        string? imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
            return "/images/products/default.jpg";

        // Inline data URIs are returned unchanged.
        if (imageUrl.StartsWith(
            "data:image/",
            StringComparison.OrdinalIgnoreCase))
        {
            return imageUrl;
        }

        if (imageUrl.Contains(
            "default.jpg",
            StringComparison.OrdinalIgnoreCase))
        {
            return "/images/products/default.jpg";
        }

        // Relative product paths get a fixed host prepended. Trimming its trailing slash leaves
        // exactly one slash before the path.
        if (imageUrl.StartsWith(
            "/images/products/",
            StringComparison.OrdinalIgnoreCase))
        {
            return
                "https://pos.example/".TrimEnd('/') +
                imageUrl;
        }

        // Every other value falls back to the default image.
        return "/images/products/default.jpg";
    }
}
