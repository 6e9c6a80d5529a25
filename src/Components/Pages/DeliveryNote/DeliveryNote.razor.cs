/*
 * Razor page that lists delivery notes with search, page-size and paging controls, and gates
 * viewing and each row action behind role or permission checks. On start it checks view
 * permission, loads default settings used for money formatting, then calls LoadAsync. Every
 * control change sets the page and calls LoadAsync again, and a version counter makes sure only
 * the newest load updates the page. Create, edit and print only navigate to other routes. Delete
 * asks for confirmation through JavaScript, calls the delete service, shows a toast and reloads
 * the list.
 */
using Microsoft.AspNetCore.Components;

using Microsoft.JSInterop;

using Mirelin.Maui.Models.DeliveryNote;

using Mirelin.Maui.Data.Entities;

using Mirelin.Maui.Services.Auth;

using Mirelin.Maui.Services.DeliveryNote;

using Mirelin.Maui.Services.Settings;



namespace Mirelin.Maui.Components.Pages.DeliveryNote;



[Route("/delivery-notes")]

public partial class DeliveryNote : ComponentBase
{

    [Inject] private IJSRuntime JS { get; set; } = default!;

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    [Inject] private AuthSession AuthSession { get; set; } = default!;

    [Inject] private DefaultSettingLocalService

        DefaultSettingLocalService { get; set; } = default!;

    [Inject] private DeliveryNoteDeleteLocalService
        DeliveryNoteDeleteLocalService { get; set; } = default!;

    [Inject] private DeliveryNoteLocalService
        DeliveryNoteLocalService { get; set; } = default!;

    private bool _loading = true;
    /// <summary>
    /// LoadAsync increments this at the start of each call; only the call holding the latest value
    /// may write results or errors or clear the loading flag.
    /// </summary>
    private int _loadVersion;

    private string _error = string.Empty;

    private string _search = string.Empty;

    private List<DeliveryNoteListItem> _items { get; set; } = new();

    /// <summary>
    /// Non-null while a delete is running, which blocks a second delete; the finally block clears
    /// it even when the user cancels the confirmation.
    /// </summary>
    private string? _deletingLocalId;

    private int _pageSize = 10;

    private int _currentPage = 1;

    private int _totalPages = 1;

    private int _totalRecords;

    private int _filteredRecords;

    private LocalDefaultSetting? _defaultSetting;

    /// <summary>
    /// The Admin role grants this and every other permission below; any other user needs the
    /// specific permission name.
    /// </summary>
    private bool CanView =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewDeliveryNote");

    private bool CanCreate =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateDeliveryNote");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditDeliveryNote");

    private bool CanDelete =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteDeliveryNote");

    private bool CanPrint =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanPrintDeliveryNote");

    private bool ShowActions =>
        CanEdit || CanDelete || CanPrint;

    protected override async Task OnInitializedAsync()
    {
        // Without view permission no settings or data are loaded, and the loading flag is cleared
        // so the error shows instead of a spinner.
        if (!CanView)
        {
            _error = "You do not have permission to view Delivery Notes.";
            _loading = false;
            return;
        }

        // Settings are fetched before the first load so FormatMoney has them when rows first
        // render.
        _defaultSetting = await DefaultSettingLocalService.GetAsync();

        await LoadAsync();
    }

    /// <summary>
    /// Shows the toast the upsert page flashed before navigating here.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs on the first render only, so the flashed toast is shown once.
        if (firstRender)
            await JS.InvokeVoidAsync("mirelinToast.consumeFlash", "delivery-note");
    }

    private async Task LoadAsync()
    {
        if (!CanView) return;
        // Example: two quick searches start load 1 and load 2; if load 1 finishes last, its
        // version no longer matches and its result is dropped.
        var version = ++_loadVersion;
        _loading = true;

        try
        {
            var result = await DeliveryNoteLocalService.GetPagedListAsync(
                _currentPage,
                _pageSize,
                _search
            );
            if (version != _loadVersion) return;

            _items = result.Items;
            // Takes the page number the service reports, which may differ from the one requested.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
            _error = string.Empty;
        }
        catch
        {
            // On failure the items and counts from the last successful load are kept.
            if (version == _loadVersion) _error = "Unable to load Delivery Notes.";
        }
        finally
        {
            if (version == _loadVersion) _loading = false;
        }
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? string.Empty;
        // Goes back to page 1 because the old page number may be past the new page count.
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // A value that is not a number is ignored and the current page size is kept.
        if (!int.TryParse(args.Value?.ToString(), out var size))
        {
            return;
        }

        _pageSize = size;
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        if (page < 1 || page > _totalPages)
        {
            return;
        }

        _currentPage = page;
        await LoadAsync();
    }

    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            // Example: page 3, size 10, 25 matches gives from 21 and to min(30, 25) = 25.
            var from = ((_currentPage - 1) * _pageSize) + 1;
            var to = Math.Min(_currentPage * _pageSize, _filteredRecords);

            var text = $"Showing {from} to {to} of {_filteredRecords} entries";

            // The total count is added only when a search is active and it actually narrowed the
            // results.
            if (!string.IsNullOrWhiteSpace(_search) &&
                _filteredRecords != _totalRecords)
            {
                text += $" (filtered from {_totalRecords} total entries)";
            }

            return text;
        }
    }

    /// <summary>
    /// Null entries mark gaps. Example with 10 pages: current 5 gives 1, null, 4, 5, 6, null, 10;
    /// current 1 gives 1, 2, null, 10; current 3 gives 1, 2, 3, 4, null, 10.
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

        yield return 1;

        if (_currentPage > 3)
        {
            yield return null;
        }

        var start = Math.Max(2, _currentPage - 1);
        var end = Math.Min(_totalPages - 1, _currentPage + 1);

        for (var page = start; page <= end; page++)
        {
            yield return page;
        }

        if (_currentPage < _totalPages - 2)
        {
            yield return null;
        }

        yield return _totalPages;
    }

    /// <summary>
    /// Any status not listed, including an unknown one, gets the warning style.
    /// </summary>
    private static string GetStatusClass(string status)
    {
        return status switch
        {
            "Delivered" => "bg-success text-white",
            "In Transit" => "bg-info text-white",
            "Cancelled" => "bg-danger text-white",
            _ => "bg-warning text-dark"
        };
    }

    private string FormatMoney(decimal value)
    {
        return DefaultSettingLocalService.FormatMoney(value, _defaultSetting);
    }

    private void CreateDeliveryNote()
    {
        if (!CanCreate)
        {
            return;
        }

        Navigation.NavigateTo("/delivery-note/new");
    }

    private void EditDeliveryNote(string localId)
    {
        if (!CanEdit || string.IsNullOrWhiteSpace(localId))
        {
            return;
        }

        // The id is escaped so characters such as slashes stay inside one route segment.
        Navigation.NavigateTo(
            $"/delivery-note/edit/{Uri.EscapeDataString(localId)}");
    }

    private void PrintDeliveryNote(string localId)
    {
        if (!CanPrint || string.IsNullOrWhiteSpace(localId))
        {
            return;
        }

        Navigation.NavigateTo(
            $"/delivery-note/print/{Uri.EscapeDataString(localId)}");
    }

    private async Task DeleteDeliveryNoteAsync(string localId)
    {
        if (!CanDelete ||
            string.IsNullOrWhiteSpace(localId) ||
            _deletingLocalId != null)
        {
            return;
        }

        // Set before the confirmation dialog so repeated clicks while it is open are ignored.
        _deletingLocalId = localId;

        try
        {
            var confirmed = await JS.InvokeAsync<bool>(
                "mirelinSale.confirmDelete"
            );

            if (!confirmed)
            {
                return;
            }

            var result =
                await DeliveryNoteDeleteLocalService.DeleteAsync(localId);

            // The service's own message is shown when it reports failure.
            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "delivery-note"
                );

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Delivery Note has been deleted.",
                "Deleted!",
                "delivery-note"
            );

            // The list is reloaded only after a successful delete, so counts and paging reflect
            // the removed row.
            await LoadAsync();
        }
        catch
        {
            // An exception from the confirmation, the delete service or the success toast ends up
            // here.
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the Delivery Note.",
                "Error!",
                "delivery-note"
            );
        }
        finally
        {
            _deletingLocalId = null;
        }
    }
}
