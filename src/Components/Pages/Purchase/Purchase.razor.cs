/*
 * Shows a paged, searchable list of purchase orders read through PurchaseLocalService. On start it
 * loads the default settings used by FormatMoney, then LoadAsync fetches one page from the current
 * page, page size and search text. The search, page-size and page-navigation handlers change those
 * fields and reload. A version counter lets only the newest load write its results. Errors go into
 * _error, and OnAfterRenderAsync shows an error toast through JS interop when that value changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Purchase;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Purchase;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Purchase;

[Route("/purchase")]
public partial class Purchase : ComponentBase
{
    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private PurchaseLocalService PurchaseLocalService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows the loading state before any data has arrived.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Raised by each LoadAsync call and checked after its await, so a stale response is dropped.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    /// <summary>
    /// Holds the last error text that was toasted, so one error gives one toast rather than one per
    /// render.
    /// </summary>
    private string _lastToastError = string.Empty;
    private string _search = string.Empty;
    private int _totalRecords;
    /// <summary>
    /// Total count is for all purchases; filtered count is for those matching _search and drives
    /// the entry range and the empty case.
    /// </summary>
    private int _filteredRecords;

    private List<PurchaseListItem> _purchases = new();

    private int _pageSize = 10;
    private int _currentPage = 1;
    private int _totalPages = 1;

    private Mirelin.Maui.Data.Entities.LocalDefaultSetting? _defaultSetting;
    protected override async Task OnInitializedAsync()
    {
        // Kept in a field and passed to FormatMoney for every amount shown.
        _defaultSetting = await DefaultSettingLocalService.GetAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Example: typing quickly starts call 1 (version 1) and then call 2 (version 2). If call 1
        // returns last, its items, error and loading flag are all ignored because _loadVersion is
        // 2.
        var version = ++_loadVersion;
        _loading = true;
        _error = string.Empty;

        try
        {
            var result = await PurchaseLocalService.GetPagedListAsync(
                _currentPage,
                _pageSize,
                _search);
            if (version != _loadVersion) return;

            _purchases = result.Items;

            // Page and totals come from the result rather than staying as requested.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
        }
        catch
        {
            if (version == _loadVersion) _error = "Unable to load Purchase Orders.";
        }
        finally
        {
            if (version == _loadVersion) _loading = false;
        }
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        // A null value becomes an empty search. The page goes back to 1 because the old page may
        // lie past the new filtered result.
        _search = args.Value?.ToString() ?? string.Empty;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        if (!int.TryParse(args.Value?.ToString(), out var pageSize))
        {
            return;
        }

        // Only the offered sizes are accepted; any other value leaves the current size and page
        // unchanged.
        if (pageSize is not (10 or 25 or 50 or 100))
        {
            return;
        }

        _pageSize = pageSize;
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Clicks during a load are ignored, as are pages out of range and the current page, so no
        // load starts for them.
        if (_loading)
        {
            return;
        }

        if (page < 1 || page > _totalPages || page == _currentPage)
        {
            return;
        }

        _currentPage = page;
        await LoadAsync();
    }

    /// <summary>
    /// Example: page 3 with size 10 gives a start of 21. With 25 filtered records, EndEntry is
    /// min(30, 25) = 25.
    /// </summary>
    private int StartEntry =>
        _filteredRecords == 0
            ? 0
            : ((_currentPage - 1) * _pageSize) + 1;

    private int EndEntry =>
        _filteredRecords == 0
            ? 0
            : Math.Min(_currentPage * _pageSize, _filteredRecords);

    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            var info = $"Showing {StartEntry} to {EndEntry} " +
                       $"of {_filteredRecords} entries";

            // The filtered note appears only when a search is active and it actually narrowed the
            // count.
            if (!string.IsNullOrWhiteSpace(_search) &&
                _filteredRecords != _totalRecords)
            {
                info += $" " +
                        $"(filtered from {_totalRecords} total entries)";
            }

            return info;
        }
    }

    /// <summary>
    /// Yields at most seven pager slots, with null marking a gap. Examples with 10 pages: current 2
    /// gives 1–5, gap, 10; current 8 gives 1, gap, 6–10; current 5 gives 1, gap, 4, 5, 6, gap, 10.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        if (_totalPages <= 7)
        {
            for (var page = 1; page <= _totalPages; page++)
            {
                yield return page;
            }

            yield break;
        }

        if (_currentPage <= 4)
        {
            for (var page = 1; page <= 5; page++)
            {
                yield return page;
            }

            yield return null;
            yield return _totalPages;
            yield break;
        }

        if (_currentPage >= _totalPages - 3)
        {
            yield return 1;
            yield return null;

            for (var page = _totalPages - 4; page <= _totalPages; page++)
            {
                yield return page;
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

    private static string GetStatusClass(string status)
    {
        // Only "Received", in any case, is green; every other status, null included, is red.
        return string.Equals(status, "Received", StringComparison.OrdinalIgnoreCase)
            ? "bg-success text-white"
            : "bg-danger text-white";
    }

    private static string GetPaymentStatusClass(string status)
    {
        return string.Equals(status, "Paid", StringComparison.OrdinalIgnoreCase)
            ? "bg-success text-white"
            : "bg-danger text-white";
    }

    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService.FormatMoney(amount, _defaultSetting);
    }

    private void ViewPurchase(string localId)
    {
        Navigation.NavigateTo(
            $"/purchase/detail/{localId}");
    }
    private void AddPurchase()
    {
        Navigation.NavigateTo("/purchase/new");
    }
    private bool IsPurchaseEditDisabled(PurchaseListItem item)
    {
        // Editing is blocked only for non-Admin users, and only when the order is both received
        // and paid.
        return !AuthSession.IsInRole("Admin")
               && string.Equals(item.Status, "Received", StringComparison.OrdinalIgnoreCase)
               && string.Equals(item.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase);
    }
    private void EditPurchase(string localId)
    {
        Navigation.NavigateTo($"/purchase/edit/{localId}");
    }
    private void ReceiptPurchase(string localId)
    {
        Navigation.NavigateTo($"/purchase/receipt/{localId}");
    }

    private void PrintPurchase(string localId)
    {
        Navigation.NavigateTo($"/purchase/print/{localId}");
    }

    private async Task DeletePurchaseAsync(string localId, int? serverId)
    {
        // The confirmation names the server id when there is one; otherwise it calls it an offline
        // purchase.
        var confirmed = await JS.InvokeAsync<bool>(
            "mirelinProduct.confirmDelete",
            serverId.HasValue ? $"Purchase #{serverId.Value}" : "Offline Purchase");

        if (!confirmed)
        {
            return;
        }

        var result = await PurchaseLocalService.DeleteAsync(localId);

        if (!result.Success)
        {
            _error = result.Message;
            // Both fields get the message because it is toasted right here; matching
            // _lastToastError stops OnAfterRenderAsync from toasting it a second time.
            _lastToastError = result.Message;
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                result.Message,
                "Error!",
                "purchase");
            return;
        }

        _error = string.Empty;
        // The list is reloaded before the success toast so the deleted row is already gone.
        await LoadAsync();
        await JS.InvokeVoidAsync(
            "mirelinToast.success",
            "Order has been deleted.",
            "Deleted!",
            "purchase");
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The pending flash message for the "purchase" key is read once, on the first render
            // only.
            await JS.InvokeVoidAsync("mirelinToast.consumeFlash", "purchase");
        }

        // Any change, including clearing, updates _lastToastError. After a clear, the same error
        // can toast again if it comes back.
        if (!string.Equals(_error, _lastToastError, StringComparison.Ordinal))
        {
            _lastToastError = _error;
            if (!string.IsNullOrWhiteSpace(_error))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _error, "Error!", "purchase");
            }
        }
    }
}
