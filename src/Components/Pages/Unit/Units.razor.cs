/*
 * Shows a paged, searchable table of units at the /units route, gated by role or permission checks
 * on the injected auth session. Each change of search text, page size or page number updates the
 * paging fields and calls LoadAsync. LoadAsync asks the unit local service for one page and copies
 * the result into the fields that BuildRenderTree reads. A version counter lets only the newest
 * load write its results, so fast typing cannot leave an older page on screen. Deleting a row asks
 * for confirmation through a JavaScript prompt, reports the outcome through JavaScript toasts,
 * then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Unit;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Unit;

namespace Mirelin.Maui.Components.Pages.Unit;

[Route("/units")]
public class Units: ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private UnitLocalService UnitLocalService { get; set; } = default!;

    /// <summary>
    /// Starts true so the first render shows the spinner while OnInitializedAsync runs its first
    /// load.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Incremented at the start of each LoadAsync; a load whose captured number no longer matches
    /// has been superseded and drops its result.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _search = string.Empty;
    /// <summary>
    /// Each Can* property reads the session again on every access, so each render reflects the
    /// current roles; the Admin role grants all four whatever the specific permission says.
    /// </summary>
    private bool CanView =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewUnits");
    private bool CanCreate =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateUnits");
    private bool CanEdit =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditUnits");
    private bool CanDelete =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteUnits");
    /// <summary>
    /// Drives both the Actions header and the action cell in each row, so header and body keep the
    /// same column count.
    /// </summary>
    private bool ShowActions =>  CanEdit || CanDelete;
    private List<UnitListItem> _items = new();
    /// <summary>
    /// The default of 10 matches the first option in the page size select.
    /// </summary>
    private int _pageSize = 10;
    private int _currentPage = 1;
    /// <summary>
    /// Starts at 1 so the pager stays hidden until a load reports more than one page.
    /// </summary>
    private int _totalPages = 1;
    /// <summary>
    /// Holds the ServerId of the row whose delete is in progress, from before the confirm prompt
    /// until the finally block; while it is set, every other delete request is ignored.
    /// </summary>
    private int? _deletingServerId;
    private int _totalRecords;
    /// <summary>
    /// FilteredCount is the number matching the search and drives the entry summary; the total is
    /// shown only when a search narrows it.
    /// </summary>
    private int _filteredRecords;
    /// <summary>
    /// Without view permission the service is never called: the error is set and loading cleared so
    /// the spinner gives way to the empty table.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!CanView)
        {
            _error = "You do not have permission to view Units.";
            _loading = false;
            return;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Checked here as well because LoadAsync is also reached from the search, paging and
        // delete handlers.
        if (!CanView) return;
        // Example: typing "a" then "ab" starts loads 1 and 2; if load 1 answers last, its version
        // 1 differs from _loadVersion 2 and it returns without touching _items.
        var version = ++_loadVersion;
        _loading = true;

        try
        {
            var result = await UnitLocalService.GetPagedListAsync(
                _currentPage,
                _pageSize,
                _search);
            // A superseded load leaves every field alone; the newer load owns the results and the
            // loading flag.
            if (version != _loadVersion) return;

            _items = result.Items;
            // The page comes from the result rather than the request, so the pager highlights
            // whatever page the service reports.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
            _error = string.Empty;
        }
        catch
        {
            // On failure the earlier rows stay in _items; only the message changes, and only if
            // this is still the newest load.
            if (version == _loadVersion) _error = "Unable to load Units.";
        }
        finally
        {
            // A stale load must not clear the spinner while a newer one is still running.
            if (version == _loadVersion) _loading = false;
        }
    }

    /// <summary>
    /// Bound to oninput, so this runs on every keystroke; going back to page 1 keeps a narrower
    /// search from asking for a page past its new end.
    /// </summary>
    private async Task SearchChanged(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? string.Empty;
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // A value that does not parse as an integer leaves size and page unchanged and skips the
        // reload.
        if (!int.TryParse(args.Value?.ToString(), out var newSize))
            return;

        _pageSize = newSize;
        // Back to the first page because the old page number may exceed the new page count, e.g.
        // page 8 at 10 rows has no counterpart once 100 rows fit on a page.
        _currentPage = 1;

        await LoadAsync();
    }

    /// <summary>
    /// Previous and Next call this even when they only look disabled, so this range check is what
    /// stops page 0 or a page past the end; such requests do nothing.
    /// </summary>
    private async Task GoToPageAsync(int page)
    {
        if (page < 1 || page > _totalPages)
            return;

        _currentPage = page;

        await LoadAsync();
    }

    /// <summary>
    /// Example: page 3, size 10, 25 filtered rows gives from = 2 * 10 + 1 = 21 and to = min(30, 25)
    /// = 25, so "Showing 21 to 25 of 25 entries".
    /// </summary>
    private string EntriesInfo
    {
        get
        {
            // Handled apart because the formula below would report "from 1" for an empty result.
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            var from = ((_currentPage - 1) * _pageSize) + 1;
            var to = Math.Min(_currentPage * _pageSize, _filteredRecords);

            var text = $"Showing {from} to {to} of {_filteredRecords} entries";

            // The suffix appears only when a non-blank search actually narrowed the count.
            if (!string.IsNullOrWhiteSpace(_search) && _filteredRecords != _totalRecords)
            {
                text += $" (filtered from {_totalRecords} total entries)";
            }

            return text;
        }
    }
    /// <summary>
    /// Yields the page numbers for the pager, with null marking an ellipsis slot; up to seven pages
    /// are all listed, beyond that only the first, the last and the neighbours of the current page.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        if (_totalPages <= 7)
        {
            for (var p = 1; p <= _totalPages; p++)
            {
                yield return p;
            }

            yield break;
        }

        // Example with 10 pages: current 5 gives 1, null, 4, 5, 6, null, 10; current 1 gives start
        // max(2, 0) = 2 and end min(9, 2) = 2, so 1, 2, null, 10.
        yield return 1;

        // An ellipsis only when pages lie between 1 and current - 1; at current 3 the window
        // starts at 2, so there is no gap.
        if (_currentPage > 3)
        {
            yield return null;
        }

        // Clamping to 2 and _totalPages - 1 keeps the window from repeating the first or last
        // page.
        var start = Math.Max(2, _currentPage - 1);
        var end = Math.Min(_totalPages - 1, _currentPage + 1);

        for (var p = start; p <= end; p++)
        {
            yield return p;
        }

        // Mirrors the leading check: current 8 of 10 ends the window at 9, so no trailing gap;
        // current 10 gives 1, null, 9, 10.
        if (_currentPage < _totalPages - 2)
        {
            yield return null;
        }

        yield return _totalPages;
    }

    private void AddUnit()
    {
        // Checked again even though the button is hidden without permission, so a direct call
        // still does nothing.
        if (!CanCreate)
        {
            return;
        }

        Navigation.NavigateTo("/unit/new");
    }

    private void EditUnit(int serverId)
    {
        // A zero ServerId is ignored, so no edit route is built for it.
        if (!CanEdit || serverId == 0)
        {
            return;
        }

        Navigation.NavigateTo($"/unit/edit/{serverId}");
    }

    private async Task DeleteUnitAsync(UnitListItem item)
    {
        // A second click while a delete is pending returns at once; this covers the other rows
        // too, whose buttons stay enabled.
        if (!CanDelete || _deletingServerId.HasValue)
        {
            return;
        }

        // Set before the prompt so this row's delete button renders disabled during both the
        // prompt and the service call.
        _deletingServerId = item.ServerId;

        try
        {
            // Calls a page-level JavaScript function expected to return a bool; false leaves the
            // list unchanged, and the finally block still clears the pending id.
            var confirmed = await JS.InvokeAsync<bool>(
                "mirelinSale.confirmDelete");

            if (!confirmed)
            {
                return;
            }

            var result =
                await UnitLocalService.DeleteAsync(item.ServerId);

            // A failed result shows its Message in an error toast and skips the reload, so the row
            // stays listed.
            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "unit");

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Unit has been deleted.",
                "Deleted!",
                "unit");

            // Reloads with the same page, size and search so the deleted row drops out of the
            // table.
            await LoadAsync();
        }
        catch
        {
            // Any exception from the prompt, the delete call or the success toast ends here with a
            // generic message.
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the Unit.",
                "Error!",
                "unit");
        }
        finally
        {
            // Runs on every exit, cancel and failure included, so deleting is possible again
            // afterwards.
            _deletingServerId = null;
        }
    }

    /// <summary>
    /// Each source position has a fixed sequence number that Blazor uses to diff renders; rows in
    /// the loop reuse the same numbers and are matched by position, so renumbering or reordering
    /// these calls changes how updates are applied.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title is passed as a child content fragment of the PageTitle component.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
        {
            titleBuilder.AddContent(2, "Unit List");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body px-4 py-3");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(10, "<div><h4 class=\"fw-semibold mb-2\">\n                    Unit List\n                </h4>\n\n                <nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\"><li class=\"breadcrumb-item\"><span class=\"text-muted\">\n                                Units\n                            </span></li>\n\n                        <li class=\"breadcrumb-item active\">\n                            Index\n                        </li></ol></nav></div>");

        // The Add button renders only with create permission; AddUnit checks again on click.
        if (CanCreate)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddUnit));
            builder.AddMarkupContent(15, "<span class=\"me-2\"><i class=\"ti ti-circle-plus fs-5\"></i></span>\n                    Add Unit\n                ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The alert shows above the table whenever _error is non-blank, including the permission
        // message, and the table card still renders below it.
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
        // The select displays _pageSize; changes come back only through PageSizeChanged, not
        // through a two-way binding.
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
        builder.AddMarkupContent(57, "<label for=\"unitSearch\" class=\"mb-0 text-uppercase\">\n                        Search:\n                    </label>\n\n                    ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "id", "unitSearch");
        builder.AddAttribute(60, "type", "search");
        builder.AddAttribute(61, "class", "form-control form-control-sm");
        builder.AddAttribute(62, "style", "max-width:250px;");
        builder.AddAttribute(63, "value", _search);
        // Using oninput rather than onchange starts a load per keystroke; the version check in
        // LoadAsync keeps only the last one.
        builder.AddAttribute(64, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // While loading, the spinner replaces the table and pager, so row and page buttons cannot
        // be clicked mid-load.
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
            builder.AddMarkupContent(72, "<th>Unit Name</th>\n                            ");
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
            // The colspan covers every header column: 5 with the Actions column, 4 without.
            if (_items.Count == 0)
            {
                builder.OpenElement(79, "tr");
                builder.OpenElement(80, "td");
                builder.AddAttribute(81, "colspan", ShowActions ? 5 : 4);
                builder.AddAttribute(82, "class", "text-center text-muted py-4");
                builder.AddMarkupContent(83, "\n                                    No Units found.\n                                ");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // C# creates a new foreach variable per iteration, so each row's lambdas capture
                // that row's own item.
                foreach (var item in _items)
                {
                    builder.OpenElement(84, "tr");

                    builder.OpenElement(85, "td");
                    builder.AddContent(86, item.UnitName);
                    builder.CloseElement();
                    builder.AddMarkupContent(87, "\n                                    ");

                    builder.OpenElement(88, "td");
                    builder.AddContent(89, item.Count);
                    builder.CloseElement();
                    builder.AddMarkupContent(90, "\n\n                                    ");

                    builder.OpenElement(91, "td");
                    // Blank or whitespace-only names display as N/A.
                    builder.AddContent(92, string.IsNullOrWhiteSpace(item.AddedByName) ? "N/A" : item.AddedByName);
                    builder.CloseElement();
                    builder.AddMarkupContent(93, "\n\n                                    ");

                    builder.OpenElement(94, "td");
                    // DateTime.MinValue renders as an empty cell; any other date is shown as
                    // day/month/year.
                    builder.AddContent(95, item.AddedDateTime == DateTime.MinValue ? string.Empty : item.AddedDateTime.ToString("dd/MM/yyyy"));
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
                            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditUnit(item.ServerId)));
                            builder.AddMarkupContent(104, "<i class=\"ti ti-edit fs-5\"></i>");
                            builder.CloseElement();
                        }

                        if (CanDelete)
                        {
                            builder.OpenElement(105, "button");
                            builder.AddAttribute(106, "type", "button");
                            builder.AddAttribute(107, "class", "btn border-0 bg-transparent p-0 text-danger");
                            builder.AddAttribute(108, "title", "Delete");
                            // Only the row being deleted is disabled; DeleteUnitAsync rejects
                            // clicks on the other rows while that delete runs.
                            builder.AddAttribute(109, "disabled", _deletingServerId == item.ServerId);
                            builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUnitAsync(item)));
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

            // The pager appears only with more than one page; the entry summary is always shown.
            if (_totalPages > 1)
            {
                builder.OpenElement(117, "ul");
                builder.AddAttribute(118, "class", "pagination pagination-sm mb-0");

                builder.OpenElement(119, "li");
                // Disabled here is only a CSS class, so the button still fires and GoToPageAsync
                // rejects page 0.
                builder.AddAttribute(120, "class", "page-item " + (_currentPage <= 1 ? "disabled" : ""));
                builder.OpenElement(121, "button");
                builder.AddAttribute(122, "type", "button");
                builder.AddAttribute(123, "class", "page-link");
                builder.AddAttribute(124, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage - 1)));
                builder.AddMarkupContent(125, "\n                                Previous\n                            ");
                builder.CloseElement();
                builder.CloseElement();

                // Null entries from GetVisiblePages become non-clickable ellipsis items.
                foreach (var page in GetVisiblePages())
                {
                    if (page.HasValue)
                    {
                        builder.OpenElement(126, "li");
                        builder.AddAttribute(127, "class", "page-item " + (page.Value == _currentPage ? "active" : ""));
                        builder.OpenElement(128, "button");
                        builder.AddAttribute(129, "type", "button");
                        builder.AddAttribute(130, "class", "page-link");
                        // The per-iteration page variable means each button navigates to its own
                        // number.
                        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page.Value)));
                        builder.AddContent(132, page.Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(133, "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                    }
                }

                builder.OpenElement(134, "li");
                // As with Previous, disabled is only a class; GoToPageAsync rejects _totalPages +
                // 1.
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
