/*
 * Code-behind for a Blazor page that lists suppliers with search, page size, paging and delete.
 * Initialization checks view permission, loads the default settings used for money formatting,
 * then calls LoadAsync. Every later search, page-size, page or delete action updates the shared
 * paging fields and calls LoadAsync again. LoadAsync tags each request with a version number so
 * only the newest response updates the list, error and loading flag. Deleting goes through a
 * JavaScript confirm dialog and reports the outcome with toast calls.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Supplier;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Settings;
using Mirelin.Maui.Services.Supplier;

namespace Mirelin.Maui.Components.Pages.Supplier;

public partial class Suppliers : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private SupplierLocalService SupplierLocalService { get; set; } = default!;

    /// <summary>
    /// Each permission is true for the Admin role or for its own named permission.
    /// </summary>
    private bool CanView => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewSuppliers");
    private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateSuppliers");
    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditSuppliers");
    private bool CanDelete => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteSuppliers");
    private bool CanManageAccounts => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanManageSupplierAccount");
    private bool ShowActions => CanEdit || CanDelete;

    private bool _loading = true;
    /// <summary>
    /// Incremented on each load; a response whose number no longer matches belongs to a superseded
    /// load and is dropped.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _search = string.Empty;
    /// <summary>
    /// Non-null while a delete is running, which stops a second delete from starting until the
    /// first ends.
    /// </summary>
    private int? _deletingServerId;
    private List<SupplierListItem> _items = [];
    private int _pageSize = 10;
    private int _currentPage = 1;
    private int _totalPages = 1;
    private int _totalRecords;
    private int _filteredRecords;
    private LocalDefaultSetting? _defaultSetting;

    protected override async Task OnInitializedAsync()
    {
        // Without view permission the page shows this error and never loads settings or data.
        if (!CanView)
        {
            _error = "You do not have permission to view Suppliers.";
            _loading = false;
            return;
        }
        _defaultSetting = await DefaultSettingLocalService.GetAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (!CanView) return;
        // Example: a search starts load 1, then a page click starts load 2 before load 1 returns;
        // load 1 then sees 1 ≠ 2, leaves the items alone, and only load 2 clears the loading flag.
        var version = ++_loadVersion;
        _loading = true;
        try
        {
            var result = await SupplierLocalService.GetPagedListAsync(_currentPage, _pageSize, _search);
            if (version != _loadVersion) return;
            _items = result.Items;
            // The page number the service returns replaces the requested one, so the pager follows
            // the page actually served.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
            _error = string.Empty;
        }
        catch
        {
            // Errors from superseded loads are ignored, and the items already shown stay in place.
            if (version == _loadVersion) _error = "Unable to load Suppliers.";
        }
        finally
        {
            if (version == _loadVersion) _loading = false;
        }
    }

    private void AddSupplier() => Navigation.NavigateTo("/supplier/new");

    private void EditSupplier(int serverId) => Navigation.NavigateTo($"/supplier/edit/{serverId}");

    private async Task DeleteSupplierAsync(SupplierListItem item)
    {
        if (!CanDelete || _deletingServerId is not null) return;
        // The delete proceeds only if the JavaScript confirm returns true.
        if (!await JS.InvokeAsync<bool>("mirelinSale.confirmDelete")) return;
        _deletingServerId = item.ServerId;
        try
        {
            var result = await SupplierLocalService.DeleteAsync(item.ServerId);
            // On failure the service's message is shown and the list is not reloaded.
            if (!result.Success)
            {
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "supplier");
                return;
            }
            await JS.InvokeVoidAsync("mirelinToast.success", "Supplier Deleted Successfully!", "Deleted!", "supplier");
            await LoadAsync();
        }
        finally
        {
            // Cleared in finally so a failed or throwing delete does not leave later deletes
            // blocked.
            _deletingServerId = null;
        }
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? string.Empty;
        // Back to page 1, since the old page number may be past the end of the new filtered
        // results.
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // Non-numeric values are ignored, leaving both page size and page unchanged.
        if (!int.TryParse(args.Value?.ToString(), out var size)) return;
        _pageSize = size;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        if (page < 1 || page > _totalPages) return;
        _currentPage = page;
        await LoadAsync();
    }

    /// <summary>
    /// Yields pager entries, with null marking a gap. With 10 pages, current page 5 gives 1, null,
    /// 4, 5, 6, null, 10, and current page 2 gives 1, 2, 3, null, 10.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        if (_totalPages <= 7)
        {
            for (var p = 1; p <= _totalPages; p++)
                yield return p;
            yield break;
        }
        yield return 1;
        if (_currentPage > 3) yield return null;
        for (var p = Math.Max(2, _currentPage - 1); p <= Math.Min(_totalPages - 1, _currentPage + 1); p++)
            yield return p;
        if (_currentPage < _totalPages - 2) yield return null;
        yield return _totalPages;
    }

    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0) return "Showing 0 to 0 of 0 entries";
            // Example: page 3 with size 10 and 25 filtered records gives start 21 and end min(30,
            // 25) = 25.
            var start = ((_currentPage - 1) * _pageSize) + 1;
            var end = Math.Min(_currentPage * _pageSize, _filteredRecords);
            var info = $"Showing {start} to {end} of {_filteredRecords} entries";
            // The "filtered from" note appears only when a search is active and it actually
            // reduced the count.
            return !string.IsNullOrWhiteSpace(_search) && _filteredRecords != _totalRecords
                ? $"{info} (filtered from {_totalRecords} total entries)"
                : info;
        }
    }
    private string FormatMoney(decimal value) => DefaultSettingLocalService.FormatMoney(value, _defaultSetting);
    /// <summary>
    /// Positive balances get the success class, negative ones the danger class, and zero gets none.
    /// </summary>
    private static string BalanceClass(decimal value) => value > 0 ? "text-success" : value < 0 ? "text-danger" : string.Empty;
}
