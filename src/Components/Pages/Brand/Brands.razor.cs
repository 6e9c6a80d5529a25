/*
 * Blazor page at "/brands" that lists brands in a searchable, paged table, with add, edit and
 * delete actions gated by the user's role or permissions. OnInitializedAsync checks view
 * permission and then calls LoadAsync. The search box, page-size select and pager handlers change
 * the paging fields and call LoadAsync again, which asks BrandLocalService for one page and copies
 * the result back into those fields. A version counter makes sure only the newest of overlapping
 * loads updates state. Delete asks a JavaScript confirm first, calls the service, reports the
 * outcome with a toast and reloads. BuildRenderTree builds the markup directly from the fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Brand;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Brand;

namespace Mirelin.Maui.Components.Pages.Brand;

[Route("/brands")]
public class Brands : ComponentBase
{
    /// <summary>
    /// Starts true so the first render shows the spinner until OnInitializedAsync finishes; after
    /// that only the newest LoadAsync call clears it.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Each LoadAsync call increments this and keeps its own copy, and it applies results only if
    /// the copy still matches. If load 1 and load 2 overlap and load 1 returns last, 1 != 2, so its
    /// stale page is dropped.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Shown as a red alert whenever it is not blank; a successful load resets it to empty.
    /// </summary>
    private string _error = string.Empty;
    /// <summary>
    /// Sent to the service unchanged. A non-blank value also enables the "filtered from" suffix in
    /// EntriesInfo.
    /// </summary>
    private string _search = string.Empty;

    private List<BrandListItem> _items = [];

    /// <summary>
    /// Matches the first option of the page-size select. Only PageSizeChanged changes it.
    /// </summary>
    private int _pageSize = 10;
    /// <summary>
    /// One-based. After each load it is replaced by the page the service reports.
    /// </summary>
    private int _currentPage = 1;
    /// <summary>
    /// Starts at 1 so the pager stays hidden until a load reports more pages.
    /// </summary>
    private int _totalPages = 1;

    /// <summary>
    /// Holds the server id of the brand being deleted. It blocks a second delete and disables that
    /// row's button until the attempt ends.
    /// </summary>
    private int? _deletingServerId;

    /// <summary>
    /// Count reported by the service before the search filter; used only for the "filtered from"
    /// suffix.
    /// </summary>
    private int _totalRecords;
    /// <summary>
    /// Count that matches the search. EntriesInfo uses it for the range text and for its zero case.
    /// </summary>
    private int _filteredRecords;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private BrandLocalService BrandLocalService { get; set; } = default!;

    /// <summary>
    /// Each Can* property passes for the "Admin" role or its own permission. It is checked again on
    /// every access, so each render uses the session's current state.
    /// </summary>
    private bool CanView =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanViewBrands");

    private bool CanCreate =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanCreateBrands");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanEditBrands");

    private bool CanDelete =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanDeleteBrands");

    /// <summary>
    /// Controls the Actions header, the Actions cell in each row and the colspan of the empty row
    /// (5 versus 4).
    /// </summary>
    private bool ShowActions =>
        CanEdit || CanDelete;

    protected override async Task OnInitializedAsync()
    {
        // Without view permission the service is never called. The page shows the alert above the
        // "No Brands found." row.
        if (!CanView)
        {
            _error = "You do not have permission to view Brands.";
            _loading = false;
            return;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Checked again because the search, paging and delete handlers also call this method.
        if (!CanView) return;
        var version = ++_loadVersion;
        _loading = true;

        try
        {
            var result =
                await BrandLocalService.GetPagedListAsync(
                    _currentPage,
                    _pageSize,
                    _search);
            // A newer load has started since this one began, so its result is ignored. The finally
            // check also fails, so the spinner stays on for the newer load.
            if (version != _loadVersion) return;

            _items = result.Items;

            _currentPage = result.Page;
            _totalPages = result.TotalPages;

            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;

            _error = string.Empty;
        }
        catch
        {
            // Any exception is caught. The previous rows stay in place, and only the newest load
            // may set the message.
            if (version == _loadVersion) _error = "Unable to load Brands.";
        }
        finally
        {
            if (version == _loadVersion) _loading = false;
        }
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        // A null value becomes an empty string; the text is not trimmed.
        _search = args.Value?.ToString() ?? string.Empty;
        // Resets to page 1 because the old page number may be past the end of the newly filtered
        // results.
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // Ignores a value that does not parse and keeps the current page size.
        if (!int.TryParse(args.Value?.ToString(), out var pageSize))
        {
            return;
        }

        _pageSize = pageSize;
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Ignores out-of-range requests. This is what makes Previous on page 1 and Next on the
        // last page do nothing, because those buttons are only styled as disabled and can still
        // fire.
        if (page < 1 || page > _totalPages)
        {
            return;
        }

        _currentPage = page;

        await LoadAsync();
    }

    /// <summary>
    /// Example: page 3, size 10, 25 filtered rows gives from = 2*10+1 = 21 and to = min(30, 25) =
    /// 25, so the text is "Showing 21 to 25 of 25 entries". With a search active and 40 total rows
    /// it adds " (filtered from 40 total entries)".
    /// </summary>
    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            var from =
                ((_currentPage - 1) * _pageSize) + 1;

            var to =
                Math.Min(
                    _currentPage * _pageSize,
                    _filteredRecords);

            var text =
                $"Showing {from} to {to} of {_filteredRecords} entries";

            if (!string.IsNullOrWhiteSpace(_search) &&
                _filteredRecords != _totalRecords)
            {
                text += $" (filtered from {_totalRecords} total entries)";
            }

            return text;
        }
    }

    /// <summary>
    /// A null entry stands for an ellipsis. Up to 7 pages are all listed. Otherwise the list is
    /// page 1, an optional gap, current page ±1 kept within 2..last-1, an optional gap, and the
    /// last page. Example with 10 pages: current 5 gives 1,…,4,5,6,…,10; current 1 gives 1,2,…,10;
    /// current 10 gives 1,…,9,10.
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

        yield return 1;

        // The gap appears only when page 2 is not in the window, which happens when the window
        // starts at 3 or later.
        if (_currentPage > 3)
        {
            yield return null;
        }

        var start = Math.Max(2, _currentPage - 1);
        var end = Math.Min(_totalPages - 1, _currentPage + 1);

        for (var i = start; i <= end; i++)
        {
            yield return i;
        }

        // The mirror rule: the gap appears when the window ends before last-1.
        if (_currentPage < _totalPages - 2)
        {
            yield return null;
        }

        yield return _totalPages;
    }

    private void AddBrand()
    {
        // Repeats the render-time check, because the button is drawn only when CanCreate is true.
        if (!CanCreate)
        {
            return;
        }

        Navigation.NavigateTo("/brand/new");
    }

    private void EditBrand(int serverId)
    {
        // A server id of 0 does not navigate.
        if (!CanEdit || serverId == 0)
        {
            return;
        }

        Navigation.NavigateTo($"/brand/edit/{serverId}");
    }

    private async Task DeleteBrandAsync(BrandListItem item)
    {
        // Allows only one delete at a time. Clicks on other rows also return here while one is
        // pending.
        if (!CanDelete || _deletingServerId.HasValue)
        {
            return;
        }

        // Set before the confirm call, so the button is already disabled while the dialog is open.
        _deletingServerId = item.ServerId;

        try
        {
            var confirmed =
                await JS.InvokeAsync<bool>(
                    "mirelinSale.confirmDelete");

            // A cancelled confirm still passes through finally, which clears the pending id.
            if (!confirmed)
            {
                return;
            }

            var result =
                await BrandLocalService.DeleteAsync(item.ServerId);

            // The service reports failure through its result rather than an exception, and its
            // message is shown as an error toast.
            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "brand");

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Brand has been deleted.",
                "Deleted!",
                "brand");

            // Reloads so the deleted row disappears and the counts and pages are recalculated.
            // LoadAsync handles its own errors.
            await LoadAsync();
        }
        catch
        {
            // Covers exceptions from the confirm call, the service call and the success toast.
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the Brand.",
                "Error!",
                "brand");
        }
        finally
        {
            // Runs on every path (cancel, failure, success, exception), so the delete button
            // always becomes usable again.
            _deletingServerId = null;
        }
    }

    /// <summary>
    /// Sequence numbers are fixed per code location, not per item. Rows inside the loop reuse
    /// numbers 84–111 each time, and the diff compares frames by position against these numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(
            1,
            "ChildContent",
            (RenderFragment)(title => title.AddContent(2, "Brand List")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body px-4 py-3");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(10, "<div><h4 class=\"fw-semibold mb-2\">\n                    Brand List\n                </h4>\n\n                <nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\"><li class=\"breadcrumb-item\"><span class=\"text-muted\">\n                                Brands\n                            </span></li>\n\n                        <li class=\"breadcrumb-item active\">\n                            Index\n                        </li></ol></nav></div>");

        // The add button is rendered only for users who may create brands.
        if (CanCreate)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddBrand));
            builder.AddMarkupContent(15, "<span class=\"me-2\"><i class=\"ti ti-circle-plus fs-5\"></i></span>\n                    Add Brand\n                ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Shown above the table card for both permission and load errors.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert alert-danger");
            builder.AddContent(18, _error);
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card mt-4 border border-secondary rounded");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "card-body");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "row align-items-center mb-3 gy-2");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "col-12 col-md-6");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "d-flex align-items-center gap-1");
        builder.AddMarkupContent(29, "<span class=\"text-uppercase\">Show</span>\n\n                    ");

        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "class", "form-select form-select-sm");
        builder.AddAttribute(32, "style", "width:auto;");
        // One-way binding: the select shows _pageSize, and only onchange writes it back through
        // PageSizeChanged.
        builder.AddAttribute(33, "value", _pageSize);
        builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged));

        builder.OpenElement(35, "option");
        builder.AddAttribute(36, "value", "10");
        builder.AddContent(37, "10");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n                        ");

        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", "25");
        builder.AddContent(41, "25");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n                        ");

        builder.OpenElement(43, "option");
        builder.AddAttribute(44, "value", "50");
        builder.AddContent(45, "50");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n                        ");

        builder.OpenElement(47, "option");
        builder.AddAttribute(48, "value", "100");
        builder.AddContent(49, "100");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(50, "\n\n                    ");
        builder.AddMarkupContent(51, "<span class=\"text-uppercase\">Entries</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(52, "\n\n            ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "col-12 col-md-6");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "d-flex justify-content-md-end align-items-center gap-2");
        builder.AddMarkupContent(57, "<label for=\"brandSearch\" class=\"mb-0 text-uppercase\">\n                        Search:\n                    </label>\n\n                    ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "id", "brandSearch");
        builder.AddAttribute(60, "type", "search");
        builder.AddAttribute(61, "class", "form-control form-control-sm");
        builder.AddAttribute(62, "style", "max-width:250px;");
        builder.AddAttribute(63, "value", _search);
        // oninput fires on every keystroke, and each one starts a new load. The load version check
        // discards responses that arrive out of order.
        builder.AddAttribute(64, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // While loading, the spinner replaces both the table and the pager.
        if (_loading)
        {
            builder.AddMarkupContent(65, "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
        }
        else
        {
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "table-responsive");
            builder.OpenElement(68, "table");
            builder.AddAttribute(69, "class", "table border table-striped table-bordered text-nowrap align-middle");

            builder.OpenElement(70, "thead");
            builder.OpenElement(71, "tr");
            builder.AddMarkupContent(72, "<th>Brand Name</th>\n                            ");
            builder.AddMarkupContent(73, "<th>Product Count</th>\n                            ");
            builder.AddMarkupContent(74, "<th>Created By</th>\n                            ");
            builder.AddMarkupContent(75, "<th>Created On</th>");

            if (ShowActions)
            {
                builder.AddMarkupContent(76, "<th>Actions</th>");
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(77, "\n\n                    ");

            builder.OpenElement(78, "tbody");

            if (_items.Count == 0)
            {
                builder.OpenElement(79, "tr");
                builder.OpenElement(80, "td");
                // Spans every column, including Actions when it is shown.
                builder.AddAttribute(81, "colspan", ShowActions ? 5 : 4);
                builder.AddAttribute(82, "class", "text-center text-muted py-4");
                builder.AddMarkupContent(83, "\n                                    No Brands found.\n                                ");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                foreach (var item in _items)
                {
                    builder.OpenElement(84, "tr");

                    builder.OpenElement(85, "td");
                    builder.AddContent(86, item.BrandName);
                    builder.CloseElement();
                    builder.AddMarkupContent(87, "\n                                    ");

                    builder.OpenElement(88, "td");
                    builder.AddContent(89, item.Count);
                    builder.CloseElement();
                    builder.AddMarkupContent(90, "\n\n                                    ");

                    builder.OpenElement(91, "td");
                    // A blank creator name is shown as "N/A".
                    builder.AddContent(
                        92,
                        string.IsNullOrWhiteSpace(item.AddedByName)
                            ? "N/A"
                            : item.AddedByName);
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\n\n                                    ");

                    builder.OpenElement(94, "td");
                    // DateTime.MinValue is treated as no date and shown empty; any other value is
                    // shown as day/month/year.
                    builder.AddContent(
                        95,
                        item.AddedDateTime == DateTime.MinValue
                            ? string.Empty
                            : item.AddedDateTime.ToString("dd/MM/yyyy"));
                    builder.CloseElement();

                    if (ShowActions)
                    {
                        builder.OpenElement(96, "td");
                        builder.OpenElement(97, "div");
                        builder.AddAttribute(98, "class", "d-flex gap-2 align-items-center");

                        if (CanEdit)
                        {
                            builder.OpenElement(99, "button");
                            builder.AddAttribute(100, "type", "button");
                            builder.AddAttribute(101, "class", "btn border-0 bg-transparent p-0 text-info");
                            builder.AddAttribute(102, "title", "Edit");
                            // The lambda captures the loop's item, which is a new variable on each
                            // iteration, so each button edits its own row.
                            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditBrand(item.ServerId)));
                            builder.AddMarkupContent(104, "<i class=\"ti ti-edit fs-5\"></i>");
                            builder.CloseElement();
                        }

                        if (CanDelete)
                        {
                            builder.OpenElement(105, "button");
                            builder.AddAttribute(106, "type", "button");
                            builder.AddAttribute(107, "class", "btn border-0 bg-transparent p-0 text-danger");
                            builder.AddAttribute(108, "title", "Delete");
                            // Only the row with the matching server id is disabled; the guard in
                            // DeleteBrandAsync blocks the other rows.
                            builder.AddAttribute(109, "disabled", _deletingServerId == item.ServerId);
                            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteBrandAsync(item)));
                            builder.AddMarkupContent(111, "<i class=\"ti ti-trash fs-5\"></i>");
                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");

            builder.OpenElement(114, "span");
            builder.AddAttribute(115, "class", "text-muted");
            builder.AddContent(116, EntriesInfo);
            builder.CloseElement();

            // The pager is drawn only when the service reports more than one page.
            if (_totalPages > 1)
            {
                builder.OpenElement(117, "ul");
                builder.AddAttribute(118, "class", "pagination pagination-sm mb-0");

                builder.OpenElement(119, "li");
                // The "disabled" class only changes the look; the bounds check in GoToPageAsync is
                // what stops the move.
                builder.AddAttribute(120, "class", "page-item " + (_currentPage <= 1 ? "disabled" : ""));
                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "class", "page-link");
                // The lambda reads _currentPage when the button is clicked, not when it is
                // rendered.
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage - 1)));
                builder.AddMarkupContent(125, "\n                                Previous\n                            ");
                builder.CloseElement();
                builder.CloseElement();

                foreach (var page in GetVisiblePages())
                {
                    if (page.HasValue)
                    {
                        builder.OpenElement(126, "li");
                        builder.AddAttribute(127, "class", "page-item " + (page.Value == _currentPage ? "active" : ""));
                        builder.OpenElement(128, "button");
                        builder.AddAttribute(129, "type", "button");
                        builder.AddAttribute(130, "class", "page-link");
                        // page is a new variable on each foreach iteration, so each button goes to
                        // its own page number.
                        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page.Value)));
                        builder.AddContent(132, page.Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        // Ellipsis entries are plain spans with no handler, so they cannot be
                        // clicked.
                        builder.AddMarkupContent(133, "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                    }
                }

                builder.OpenElement(134, "li");
                builder.AddAttribute(135, "class", "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
                builder.OpenElement(136, "button");
                builder.AddAttribute(137, "type", "button");
                builder.AddAttribute(138, "class", "page-link");
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage + 1)));
                builder.AddMarkupContent(140, "\n                                Next\n                            ");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }
}
