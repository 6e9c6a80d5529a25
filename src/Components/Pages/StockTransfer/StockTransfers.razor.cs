/*
 * Routable Blazor component that shows stock transfers in a paged, searchable table, with its
 * markup built by hand in BuildRenderTree. The data comes from
 * StockTransferLocalService.GetPagedListAsync through LoadAsync. Search, page-size, page-change
 * and successful-delete handlers first update _search, _pageSize or _currentPage and then call
 * LoadAsync. The paging fields are then overwritten from the service result, and a version counter
 * drops results from loads that a newer load has superseded. Role and permission checks on
 * AuthSession decide which add, edit and delete controls render, and delete runs a JavaScript
 * confirm, the service call, a reload and a toast, in that order.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.StockTransfer;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.StockTransfer;

namespace Mirelin.Maui.Components.Pages.StockTransfer;

[Route("/stock-transfers")]
public class StockTransfers : ComponentBase
{
    /// <summary>
    /// Starts true so the first render, which happens before the awaited load finishes, shows the
    /// spinner instead of an empty table with "No stock transfers found."
    /// </summary>
    private bool _loading = true;
    private string _error = string.Empty;
    private string _search = string.Empty;
    /// <summary>
    /// Holds only the rows of the current page, as returned by the last load that was not
    /// superseded.
    /// </summary>
    private List<StockTransferListRow> _rows = [];
    /// <summary>
    /// Kept to one of 10, 25, 50 or 100 by PageSizeChanged; the default of 10 matches the first
    /// option in the select.
    /// </summary>
    private int _pageSize = 10;
    /// <summary>
    /// One-based, and replaced by the page number the service returns, so the service can correct a
    /// requested page.
    /// </summary>
    private int _currentPage = 1;
    private int _totalPages = 1;
    /// <summary>
    /// Count of all records, ignoring the search; EntriesInfo compares it with _filteredRecords to
    /// decide whether to add the "filtered from" suffix.
    /// </summary>
    private int _totalRecords = 0;
    private int _filteredRecords = 0;
    /// <summary>
    /// Incremented by each LoadAsync call, so only the newest load may write results, the error or
    /// the loading flag.
    /// </summary>
    private int _loadVersion = 0;

    /// <summary>
    /// Each permission check grants access to the Admin role outright and otherwise needs the named
    /// permission; it is re-evaluated on every render.
    /// </summary>
    private bool CanCreate =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanCreateStockTransfer");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanEditStockTransfer");

    private bool CanDelete =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanDeleteStockTransfer");

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private StockTransferLocalService Service { get; set; } = default!;

    protected override Task OnInitializedAsync() => LoadAsync();

    /// <summary>
    /// Fetches the page for the current _currentPage, _pageSize and _search, then copies the items
    /// and paging counts into fields that BuildRenderTree reads.
    /// </summary>
    private async Task LoadAsync()
    {
        // Captures this call's number before the await, so that when it returns the call can tell
        // whether a newer load has started since.
        var version = ++_loadVersion;
        _loading = true;
        _error = string.Empty;

        try
        {
            var paged = await Service.GetPagedListAsync(_currentPage, _pageSize, _search);
            // With fast typing, load 3 may still be running when load 4 starts; when load 3
            // returns, 3 != 4, so its older results are dropped instead of overwriting newer ones.
            if (version != _loadVersion)
            {
                return;
            }
            _rows = paged.Items;
            _currentPage = paged.Page;
            _totalPages = paged.TotalPages;
            _totalRecords = paged.TotalCount;
            _filteredRecords = paged.FilteredCount;
        }
        catch
        {
            // Any exception becomes one generic message, and _rows keeps whatever the last good
            // load stored.
            if (version == _loadVersion)
            {
                _error = "Unable to load Stock Transfers.";
            }
        }
        finally
        {
            // Only the newest load clears the flag; otherwise a stale load finishing first would
            // hide the spinner while the current one is still pending.
            if (version == _loadVersion)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// Bound to oninput, so it runs on each keystroke; the page goes back to 1 because the old page
    /// may not exist in the narrower result.
    /// </summary>
    private async Task SearchChanged(ChangeEventArgs e)
    {
        _search = e.Value?.ToString() ?? string.Empty;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs e)
    {
        // TryParse fails on a null value, and sizes outside the four offered options are ignored,
        // so the current size stays.
        if (!int.TryParse(e.Value?.ToString(), out var size) ||
            size is not 10 and not 25 and not 50 and not 100)
        {
            return;
        }

        _pageSize = size;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Also stops Previous on page 1 (requesting page 0) and Next on the last page, clicks made
        // while a load runs, and clicks on the page already shown.
        if (_loading || page < 1 || page > _totalPages || page == _currentPage)
        {
            return;
        }

        _currentPage = page;
        await LoadAsync();
    }

    /// <summary>
    /// First entry number on the page; for example page 3 with size 10 gives (3 - 1) * 10 + 1 = 21.
    /// </summary>
    private int StartEntry => _filteredRecords == 0
        ? 0
        : ((_currentPage - 1) * _pageSize) + 1;

    /// <summary>
    /// Last entry number is capped by the filtered count; for example page 3, size 10 and 27
    /// matches gives Math.Min(30, 27) = 27.
    /// </summary>
    private int EndEntry => _filteredRecords == 0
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

            var info =
                $"Showing {StartEntry} to {EndEntry} of {_filteredRecords} entries";

            // The suffix appears only when a non-blank search actually narrows the result, for
            // example "Showing 21 to 27 of 27 entries (filtered from 120 total entries)".
            if (string.IsNullOrWhiteSpace(_search)
                || _filteredRecords == _totalRecords)
            {
                return info;
            }

            return $"{info} (filtered from {_totalRecords} total entries)";
        }
    }

    /// <summary>
    /// Yields page numbers for the pager, where null marks an ellipsis; with more than seven pages
    /// it always yields exactly seven items.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        const int maxVisiblePages = 7;
        const int firstPage = 1;
        const int visibleEdgePages = 5;

        // With seven pages or fewer, every page gets a button and no ellipsis is used.
        if (_totalPages <= maxVisiblePages)
        {
            for (var page = firstPage; page <= _totalPages; page++)
            {
                yield return page;
            }

            yield break;
        }

        // Near the start, for example page 3 of 20, it yields 1 2 3 4 5 … 20.
        if (_currentPage <= visibleEdgePages - 1)
        {
            for (var page = firstPage; page <= visibleEdgePages; page++)
            {
                yield return page;
            }

            yield return null;
            yield return _totalPages;
            yield break;
        }

        // Near the end, for example page 17 or later of 20, it yields 1 … 16 17 18 19 20.
        if (_currentPage >= _totalPages - visibleEdgePages + 2)
        {
            yield return firstPage;
            yield return null;

            for (var page = _totalPages - visibleEdgePages + 1;
                page <= _totalPages;
                page++)
            {
                yield return page;
            }

            yield break;
        }

        // In the middle, for example page 10 of 20, it yields 1 … 9 10 11 … 20, keeping the
        // current page centred between its neighbours.
        yield return firstPage;
        yield return null;

        for (var page = _currentPage - 1; page <= _currentPage + 1; page++)
        {
            yield return page;
        }

        yield return null;
        yield return _totalPages;
    }

    /// <summary>
    /// Add, View and Edit only navigate; the target pages handle loading and saving by the record's
    /// LocalId.
    /// </summary>
    private void Add() => Navigation.NavigateTo("/stock-transfers/upsert");

    private void View(string id) =>
        Navigation.NavigateTo($"/stock-transfers/detail/{id}");

    private void Edit(string id) =>
        Navigation.NavigateTo($"/stock-transfers/upsert/{id}");

    /// <summary>
    /// Asks for confirmation through the mirelinProduct.confirmDelete JavaScript function, deletes
    /// by LocalId, then reloads and reports the outcome through mirelinToast.
    /// </summary>
    private async Task ConfirmDelete(StockTransferListRow item)
    {
        bool confirmed;

        // If the JavaScript call throws, for example when the function is missing, it counts as a
        // cancel, so nothing is deleted.
        try
        {
            confirmed = await JS.InvokeAsync<bool>(
                "mirelinProduct.confirmDelete",
                "stock transfer");
        }
        catch
        {
            confirmed = false;
        }

        if (!confirmed)
        {
            return;
        }

        var result = await Service.DeleteAsync(item.LocalId);

        if (result.Success)
        {
            // Reloads before the toast so the table already reflects the deletion; the current
            // page is requested again and the service's returned page number is used.
            await LoadAsync();

            try
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.success",
                    "Stock transfer deleted successfully.",
                    "Deleted!");
            }
            catch
            {
                // Toast failure should never break delete flow.
            }
        }
        else
        {
            // The message stays in the alert above the table until the next LoadAsync clears
            // _error.
            _error = result.ErrorMessage ?? "Unable to delete.";

            try
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _error,
                    "Error!");
            }
            catch
            {
                // Toast failure should never break delete flow.
            }
        }
    }

    /// <summary>
    /// Builds the page's markup by hand. Each call's sequence number is a fixed literal tied to its
    /// position in the code, which Blazor's diffing relies on, so new calls need new unique
    /// literals and never computed values. Numbers repeat inside the row loop, which is allowed.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, "Transfer List");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card bg-light-info shadow-none mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body px-4 py-3 d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(8, "<div><h4>Transfer List</h4><small>Stock Transfers · Index</small></div>");

        // The Add button is left out of the markup entirely, not just disabled, when CanCreate is
        // false.
        if (CanCreate)
        {
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "class", "btn btn-danger");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
            builder.AddMarkupContent(12, "<i class=\"ti ti-circle-plus me-1\"></i>Add Transfer");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Shows load and delete errors; a blank or whitespace-only message renders nothing.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "alert alert-danger");
            builder.AddContent(15, _error);
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "card border border-secondary");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card-body");

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row align-items-center mb-3 gy-2");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col-12 col-md-6");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "d-flex align-items-center gap-1");
        builder.AddMarkupContent(26, "<span class=\"text-uppercase\">Show</span>\n                    ");
        builder.OpenElement(27, "select");
        builder.AddAttribute(28, "class", "form-select form-select-sm");
        builder.AddAttribute(29, "style", "width:auto");
        // The select's value reflects _pageSize, and changes go through PageSizeChanged, which
        // rejects unlisted sizes.
        builder.AddAttribute(30, "value", _pageSize);
        builder.AddAttribute(31, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged));
        builder.OpenElement(32, "option");
        builder.AddAttribute(33, "value", "10");
        builder.AddContent(34, "10");
        builder.CloseElement();
        builder.OpenElement(35, "option");
        builder.AddAttribute(36, "value", "25");
        builder.AddContent(37, "25");
        builder.CloseElement();
        builder.OpenElement(38, "option");
        builder.AddAttribute(39, "value", "50");
        builder.AddContent(40, "50");
        builder.CloseElement();
        builder.OpenElement(41, "option");
        builder.AddAttribute(42, "value", "100");
        builder.AddContent(43, "100");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n                    ");
        builder.AddMarkupContent(45, "<span class=\"text-uppercase\">Entries</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n            ");

        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "col-12 col-md-6");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "d-flex justify-content-md-end align-items-center gap-2");
        builder.AddMarkupContent(51, "<label for=\"stockTransferSearch\" class=\"mb-0 text-uppercase\">Search:</label>\n                    ");
        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "id", "stockTransferSearch");
        builder.AddAttribute(54, "type", "search");
        builder.AddAttribute(55, "class", "form-control form-control-sm");
        builder.AddAttribute(56, "style", "max-width:250px");
        builder.AddAttribute(57, "value", _search);
        // Every keystroke starts a new load; the version counter in LoadAsync keeps only the
        // newest result.
        builder.AddAttribute(58, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // While loading, the spinner replaces the table, the entry summary and the pager, so no
        // page buttons can be clicked mid-load.
        if (_loading)
        {
            builder.AddMarkupContent(59, "<div class=\"text-center py-5\"><div class=\"spinner-border\"></div></div>");
        }
        else
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "table-responsive transfer-wrap");
            builder.OpenElement(62, "table");
            builder.AddAttribute(63, "class", "table table-bordered table-striped text-nowrap");
            builder.AddMarkupContent(64, "<thead><tr><th>Date</th><th>Type</th><th>From</th><th>To</th><th>Status</th><th>Note</th><th>Created By</th><th>Action</th></tr></thead>\n                    ");
            builder.OpenElement(65, "tbody");

            foreach (var row in _rows)
            {
                builder.OpenElement(66, "tr");

                builder.OpenElement(67, "td");
                // In this custom format, "/" is replaced by the current culture's date separator.
                builder.AddContent(68, row.TransferDate.ToString("dd/MM/yyyy"));
                builder.CloseElement();

                builder.OpenElement(69, "td");
                // The transfer type is shown through the service's static TypeLabel rather than as
                // its raw value.
                builder.AddContent(70, StockTransferLocalService.TypeLabel(row.TransferType));
                builder.CloseElement();

                builder.OpenElement(71, "td");
                builder.AddContent(72, row.FromName);
                builder.CloseElement();

                builder.OpenElement(73, "td");
                builder.AddContent(74, row.ToName);
                builder.CloseElement();
                builder.AddMarkupContent(75, "\n                                ");

                builder.OpenElement(76, "td");
                builder.OpenElement(77, "span");
                builder.AddAttribute(78, "class", "badge bg-success");
                builder.AddContent(79, row.Status);
                builder.CloseElement();
                // Rows that have not yet been synced get an extra warning-styled badge next to the
                // status.
                if (row.IsPendingSync)
                {
                    builder.AddMarkupContent(80, "<span class=\"badge bg-warning text-dark ms-1\"></span>");
                }
                builder.CloseElement();

                builder.OpenElement(81, "td");
                builder.AddContent(82, row.Note);
                builder.CloseElement();

                builder.OpenElement(83, "td");
                builder.AddContent(84, row.AddedByName);
                builder.CloseElement();
                builder.AddMarkupContent(85, "\n                                ");

                builder.OpenElement(86, "td");
                builder.OpenElement(87, "div");
                builder.AddAttribute(88, "class", "dropdown");
                builder.AddMarkupContent(89, "<button class=\"btn border-0\" data-bs-toggle=\"dropdown\"><i class=\"ti ti-dots-vertical\"></i></button>");
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "dropdown-menu dropdown-menu-end");

                builder.OpenElement(92, "button");
                builder.AddAttribute(93, "class", "dropdown-item");
                // Each foreach iteration has its own row variable, so every button's lambda refers
                // to its own row.
                builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => View(row.LocalId)));
                builder.AddMarkupContent(95, "<i class=\"ti ti-eye me-2\"></i>View");
                builder.CloseElement();

                // Edit and Delete entries are omitted from the menu without the matching
                // permission, while View is always offered.
                if (CanEdit)
                {
                    builder.OpenElement(96, "button");
                    builder.AddAttribute(97, "class", "dropdown-item");
                    builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(row.LocalId)));
                    builder.AddMarkupContent(99, "<i class=\"ti ti-edit me-2\"></i>Edit");
                    builder.CloseElement();
                }

                if (CanDelete)
                {
                    builder.OpenElement(100, "button");
                    builder.AddAttribute(101, "class", "dropdown-item text-danger");
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(row)));
                    builder.AddMarkupContent(103, "<i class=\"ti ti-trash me-2\"></i>Delete");
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            // Spans all eight header columns so the empty-state message fills the table's width.
            if (_rows.Count == 0)
            {
                builder.AddMarkupContent(104, "<tr><td colspan=\"8\" class=\"text-center py-4\">No stock transfers found.</td></tr>");
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "row align-items-center mt-3 gy-2");

            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "col-12 col-md-6");
            builder.OpenElement(109, "span");
            builder.AddContent(110, EntriesInfo);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                ");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "col-12 col-md-6");
            builder.OpenElement(114, "nav");
            builder.AddAttribute(115, "aria-label", "Stock transfer pagination");
            builder.OpenElement(116, "ul");
            builder.AddAttribute(117, "class", "pagination pagination-sm justify-content-md-end mb-0");

            builder.OpenElement(118, "li");
            // The disabled class is only for styling; GoToPageAsync separately rejects page 0.
            builder.AddAttribute(119, "class", "page-item " + (_currentPage <= 1 ? "disabled" : ""));
            builder.OpenElement(120, "button");
            builder.AddAttribute(121, "type", "button");
            builder.AddAttribute(122, "class", "page-link");
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage - 1)));
            builder.AddContent(124, "Previous");
            builder.CloseElement();
            builder.CloseElement();

            // A null item renders as a non-clickable ellipsis, and numbers render as buttons, with
            // the current page marked active.
            foreach (var page in GetVisiblePages())
            {
                if (page.HasValue)
                {
                    // Copied into a local so the click lambda captures a plain int for this
                    // button.
                    var pageNumber = page.Value;

                    builder.OpenElement(125, "li");
                    builder.AddAttribute(126, "class", "page-item " + (pageNumber == _currentPage ? "active" : ""));
                    builder.OpenElement(127, "button");
                    builder.AddAttribute(128, "type", "button");
                    builder.AddAttribute(129, "class", "page-link");
                    builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(pageNumber)));
                    builder.AddContent(131, pageNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(132, "<li class=\"page-item disabled\"><span class=\"page-link\">…</span></li>");
                }
            }

            builder.OpenElement(133, "li");
            // On the last page, the requested page is _totalPages + 1, which GoToPageAsync
            // rejects.
            builder.AddAttribute(134, "class", "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "type", "button");
            builder.AddAttribute(137, "class", "page-link");
            builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage + 1)));
            builder.AddContent(139, "Next");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes the card body and the outer card opened before the toolbar row, in both the
        // loading and the loaded branch.
        builder.CloseElement();
        builder.CloseElement();
    }
}
