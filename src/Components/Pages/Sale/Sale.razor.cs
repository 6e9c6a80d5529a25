/*
 * A Blazor sales list page that loads the default settings once, then fetches pages of sales from
 * the local sale service using the current page, page size and search text. The search, page-size
 * and page handlers change that paging state and call LoadAsync, which uses a version counter so
 * only the newest request writes its results. Row actions go to the detail, edit, print and
 * sale-return routes, each gated by a role or permission check. Deletion asks for confirmation
 * through JavaScript, calls the delete service, shows a toast and reloads. A load error is shown
 * as a toast after render, once per distinct message.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Sale;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Sale;
using Mirelin.Maui.Services.SaleReturn;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Sale;

public partial class Sale : ComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private SaleDeleteLocalService SaleDeleteLocalService { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private SaleLocalService SaleLocalService { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private SaleReturnLocalService SaleReturnLocalService { get; set; } = default!;

    /// <summary>
    /// Starts true, so GoToPageAsync ignores page clicks until the first load has finished.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Goes up by one on each LoadAsync call, and a call applies its results only if no newer call
    /// began while it was awaiting.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _search = string.Empty;
    private List<SaleListItem> _sales = new();
    private int _pageSize = 10;
    private int _currentPage = 1;
    private int _totalPages = 1;
    /// <summary>
    /// Holds the error text last shown as a toast, so that each render does not show the same
    /// message again.
    /// </summary>
    private string _lastIndexToastError = string.Empty;

    private int _totalRecords;
    private int _filteredRecords;
    private LocalDefaultSetting _defaultSetting = default!;

    /// <summary>
    /// Holds the LocalId of the sale being deleted, and while it is set a second delete request is
    /// ignored.
    /// </summary>
    private string? _deletingLocalId;

    protected override async Task OnInitializedAsync()
    {
        // Loaded before the first LoadAsync, because FormatMoney needs this value to format the
        // amounts in the list.
        _defaultSetting = await DefaultSettingLocalService.GetAsync();

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // If the search changes twice quickly, the first call gets version 1 and the second gets
        // version 2. When the first call returns, 1 no longer equals _loadVersion, so its result
        // is dropped.
        var version = ++_loadVersion;
        _loading = true;
        _error = string.Empty;

        try
        {
            var result = await SaleLocalService.GetPagedListAsync(
                _currentPage,
                _pageSize,
                _search);
            if (version != _loadVersion) return;

            _sales = result.Items;
            // The page and the totals come from the service result, not from the request, so the
            // page the service reports becomes the current page.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
        }
        catch
        {
            if (version == _loadVersion) _error = "Unable to load Sales.";
        }
        finally
        {
            // Only the newest call clears _loading, so an older call that finishes early cannot
            // hide the spinner while a newer load is still running.
            if (version == _loadVersion) _loading = false;
        }
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? string.Empty;
        // The page goes back to 1 because the old page number may be beyond the page count of the
        // new filtered results.
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        if (!int.TryParse(args.Value?.ToString(), out var pageSize))
            return;

        // Only the four sizes offered are accepted, and any other value leaves the page size and
        // page unchanged.
        if (pageSize is not 10 and not 25 and not 50 and not 100)
            return;

        _pageSize = pageSize;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        if (_loading)
            return;

        // Out-of-range pages and the page already shown are ignored, so no reload is started for
        // them.
        if (page < 1 || page > _totalPages || page == _currentPage)
            return;

        _currentPage = page;
        await LoadAsync();
    }
    /// <summary>
    /// For example, with page 3, page size 10 and 47 filtered records, the page shows entries 21 to
    /// 30, and page 5 shows 41 to 47.
    /// </summary>
    private int StartEntry =>
        _filteredRecords == 0 ? 0 : ((_currentPage - 1) * _pageSize) + 1;

    private int EndEntry =>
        _filteredRecords == 0 ? 0 : Math.Min(_currentPage * _pageSize, _filteredRecords);

    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            var baseText =
                $"Showing {StartEntry} to {EndEntry} " +
                $"of {_filteredRecords} entries";

            // The note about total entries is added only when a search is active and it has
            // actually narrowed the results.
            if (!string.IsNullOrWhiteSpace(_search) &&
                _filteredRecords != _totalRecords)
            {
                return
                    $"{baseText} " +
                    $"(filtered from {_totalRecords} total entries)";
            }

            return baseText;
        }
    }

    /// <summary>
    /// Each null marks a gap drawn as an ellipsis. With 20 pages: page 2 gives 1–5, gap, 20; page
    /// 18 gives 1, gap, 16–20; page 10 gives 1, gap, 9, 10, 11, gap, 20.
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

    /// <summary>
    /// The status match ignores case, and any unknown status gets the grey badge.
    /// </summary>
    private static string GetStatusClass(string status)
    {
        if (string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase))
            return "bg-success text-white";

        if (string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase))
            return "bg-warning text-dark";

        return "bg-secondary text-white";
    }

    private static string GetPaymentStatusClass(string status)
    {
        if (string.Equals(status, "Paid", StringComparison.OrdinalIgnoreCase))
            return "bg-success text-white";

        if (string.Equals(status, "Partial", StringComparison.OrdinalIgnoreCase))
            return "bg-warning text-dark";

        if (string.Equals(status, "Unpaid", StringComparison.OrdinalIgnoreCase))
            return "bg-danger text-white";

        return "bg-secondary text-white";
    }

    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService.FormatMoney(amount, _defaultSetting);
    }
    private void ViewSale(string localId)
    {
        Navigation.NavigateTo($"/sales/detail/{localId}");
    }

    private void CreateSale()
    {
        Navigation.NavigateTo("/sale/new");
    }

    private void EditSale(string localId)
    {
        Navigation.NavigateTo($"/sale/edit/{Uri.EscapeDataString(localId)}");
    }

    /// <summary>
    /// A blank id returns without navigating, and the id is escaped so it stays one route segment.
    /// </summary>
    private void CreateSaleReturn(string saleLocalId)
    {
        if (string.IsNullOrWhiteSpace(saleLocalId))
        {
            return;
        }

        Navigation.NavigateTo($"/sale-return/new/{Uri.EscapeDataString(saleLocalId)}");
    }

    private async Task EditSaleReturnAsync(string saleLocalId)
    {
        if (string.IsNullOrWhiteSpace(saleLocalId))
        {
            return;
        }

        // The return is found by the sale's id, but the edit route uses the return's own LocalId.
        var saleReturn = await SaleReturnLocalService.GetBySaleLocalIdAsync(saleLocalId);
        if (saleReturn is null)
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.warning",
                "Sale Return is not available locally yet. Please synchronize again.",
                "Sale Return",
                "sale-return");
            return;
        }

        Navigation.NavigateTo($"/sale-return/edit/{Uri.EscapeDataString(saleReturn.LocalId)}");
    }

    /// <summary>
    /// Each permission check below passes for the Admin role or for the one named permission.
    /// </summary>
    private bool CanCreateSale
        => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateSales");

    private bool CanEditSale
        => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditSales");

    /// <summary>
    /// Editing is blocked only for a user without the Admin role, and only when the sale is both
    /// Completed and Paid.
    /// </summary>
    private bool IsSaleEditDisabled(SaleListItem item)
        => !AuthSession.IsInRole("Admin")
           && string.Equals(item.Status, "Completed", StringComparison.OrdinalIgnoreCase)
           && string.Equals(item.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase);

    private bool CanPrintSaleReturn
        => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanPrintSaleReturn");

    private bool CanCreateSaleReturn
        => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateSaleReturn");

    private bool CanEditSaleReturn
        => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditSaleReturn");

    private bool CanDeleteSale
        => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteSales");

    private bool CanPrintSale
        => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanPrintSales");

    private async Task DeleteSaleAsync(string localId)
    {
        // A delete already in progress blocks this call, so a double click starts only one
        // confirmation.
        if (!string.IsNullOrWhiteSpace(_deletingLocalId))
            return;

        _deletingLocalId = localId;

        try
        {
            var confirmed =
                await JS.InvokeAsync<bool>(
                    "mirelinSale.confirmDelete");

            // Cancelling returns here, and the finally block still clears the delete marker.
            if (!confirmed)
                return;

            var result =
                await SaleDeleteLocalService.DeleteAsync(localId);

            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "sale");

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Order has been deleted.",
                "Deleted!",
                "sale");

            // The list is reloaded on the current page, and the page number is then taken from the
            // service result.
            await LoadAsync();
        }
        catch
        {
            // Any exception, whether from the JavaScript confirm or from the delete service, ends
            // here with a generic error toast.
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the order.",
                "Error!",
                "sale");
        }
        finally
        {
            // Clearing the marker in finally means deletion works again after every way out:
            // cancel, failure or success.
            _deletingLocalId = null;
        }
    }

    private void PrintSale(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return;
        }

        Navigation.NavigateTo($"/sale/print/{Uri.EscapeDataString(localId)}");
    }


    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Runs only on the first render and takes any pending flash toast stored under the
            // "sale" key.
            await JS.InvokeVoidAsync("mirelinToast.consumeFlash", "sale");
        }

        // When a later load succeeds, _error becomes empty and the tracker resets. A later failure
        // with the same text is then shown again, not hidden as a repeat.
        if (!string.Equals(_error, _lastIndexToastError, StringComparison.Ordinal))
        {
            _lastIndexToastError = _error;
            if (!string.IsNullOrWhiteSpace(_error))
            {
                await JS.InvokeVoidAsync("mirelinToast.error", _error, "Error!", "sale");
            }
        }
    }

    private async Task PrintSaleReturnAsync(string saleLocalId)
    {
        if (string.IsNullOrWhiteSpace(saleLocalId))
        {
            return;
        }

        // The same lookup as in EditSaleReturnAsync, and the print route also uses the return's
        // LocalId.
        var saleReturn = await SaleReturnLocalService.GetBySaleLocalIdAsync(saleLocalId);
        if (saleReturn is null)
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.warning",
                "Sale Return is not available locally. Please synchronize again.",
                "Sale Return",
                "sale-return");
            return;
        }

        Navigation.NavigateTo($"/sale-return/print/{Uri.EscapeDataString(saleReturn.LocalId)}");
    }
}
