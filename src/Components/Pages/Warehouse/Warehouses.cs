/*
 * Renders a paged, searchable warehouse table whose rows and counts come from
 * WarehouseLocalService, which is given the page, page size and search text. Every search,
 * page-size or page change updates those fields and calls LoadAsync, which copies the returned
 * page and counts into fields that BuildRenderTree reads; a version counter keeps only the newest
 * reply. Create, edit and delete controls appear only when AuthSession grants the Admin role or
 * the matching permission, and each handler checks again before acting. Deletion asks for
 * confirmation through JavaScript, reports the outcome through toast functions and reloads the
 * list on success.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Location;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Warehouse;

namespace Mirelin.Maui.Components.Pages.Warehouse
{
    [Route("/warehouses")]
    public class Warehouses : ComponentBase
    {
        /// <summary>
        /// Starts true so the first render, which happens while OnInitializedAsync is still
        /// awaiting, shows the spinner instead of an empty table.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// Incremented by every LoadAsync call; a reply updates the fields only if its captured
        /// number still equals this counter, so a slower, older request cannot overwrite a newer
        /// one.
        /// </summary>
        private int _loadVersion;
        private string _error = string.Empty;
        private string _search = string.Empty;
        private List<WarehouseListItem> _items = new List<WarehouseListItem>();
        /// <summary>
        /// Rows per page, changed only through PageSizeChanged; the dropdown offers 10, 25, 50 and
        /// 100.
        /// </summary>
        private int _pageSize = 10;
        private int _currentPage = 1;
        /// <summary>
        /// Starts at 1, so GoToPageAsync rejects every page except 1 until the first load reports
        /// the real count.
        /// </summary>
        private int _totalPages = 1;
        /// <summary>
        /// ServerId of the warehouse whose delete is in progress, or null; while it is set,
        /// DeleteWarehouseAsync ignores delete clicks on every row.
        /// </summary>
        private int? _deletingServerId;
        /// <summary>
        /// _totalRecords counts all warehouses and _filteredRecords only those matching _search;
        /// EntriesInfo compares the two to decide whether to mention filtering.
        /// </summary>
        private int _totalRecords;
        private int _filteredRecords;

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private NavigationManager Navigation { get; set; }

        [Inject]
        private AuthSession AuthSession { get; set; }

        [Inject]
        private WarehouseLocalService WarehouseLocalService { get; set; }

        /// <summary>
        /// The Admin role grants all three actions; otherwise each action needs its own permission.
        /// These are evaluated again on every render and every handler call.
        /// </summary>
        private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateWarehouse");
        private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditWarehouse");
        private bool CanDelete => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteWarehouse");
        /// <summary>
        /// Drives the Actions header, the extra cell in each row and the empty-row colspan, so
        /// header and body column counts stay equal.
        /// </summary>
        private bool ShowActions => CanEdit || CanDelete;

        protected override async Task OnInitializedAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// Because ComponentBase re-renders when an awaited call yields, setting _loading and
        /// clearing _error before the request shows the spinner and hides any old error while the
        /// request runs.
        /// </summary>
        private async Task LoadAsync()
        {
            var version = ++_loadVersion;
            _loading = true;
            _error = string.Empty;
            try
            {
                var result = await WarehouseLocalService.GetPagedListAsync(_currentPage, _pageSize, _search);
                // Example: typing "a" then "ab" starts loads 1 and 2; if load 1 returns last, 1
                // differs from 2 and its result is dropped, and the finally block leaves _loading
                // alone because load 2 owns it.
                if (version != _loadVersion) return;
                _items = result.Items;
                // The page number is taken from the result, so any adjustment the service makes to
                // the requested page shows in the pager.
                _currentPage = result.Page;
                _totalPages = result.TotalPages;
                _totalRecords = result.TotalCount;
                _filteredRecords = result.FilteredCount;
            }
            catch
            {
                // Any exception becomes one generic message; the previous rows and counts are kept
                // and are shown beneath the alert.
                if (version == _loadVersion) _error = "Unable to load Warehouses.";
            }
            finally
            {
                if (version == _loadVersion) _loading = false;
            }
        }

        /// <summary>
        /// Bound to oninput, so each keystroke triggers a reload, and the version check discards
        /// replies that arrive out of order. Resetting to page 1 avoids requesting a page beyond
        /// the new, possibly smaller, filtered total.
        /// </summary>
        private async Task SearchChanged(ChangeEventArgs args)
        {
            _search = args.Value?.ToString() ?? string.Empty;
            _currentPage = 1;
            await LoadAsync();
        }

        private async Task PageSizeChanged(ChangeEventArgs args)
        {
            // A value that does not parse as an integer leaves the size and page unchanged and
            // skips the reload.
            if (!int.TryParse(args.Value?.ToString(), out var pageSize))
            {
                return;
            }
            _pageSize = pageSize;
            // Returns to page 1 because the old page may not exist at the new size; for example,
            // with 75 records, page 8 at 10 rows is past the last page at 25 rows, which is page
            // 3.
            _currentPage = 1;
            await LoadAsync();
        }

        private async Task GoToPageAsync(int page)
        {
            // Previous on page 1 and Next on the last page call this with 0 or _totalPages + 1,
            // and this range check turns those calls into no-ops.
            if (page < 1 || page > _totalPages)
            {
                return;
            }
            _currentPage = page;
            await LoadAsync();
        }

        /// <summary>
        /// Example: page 3, size 10 and 25 filtered rows give start 21 and end min(30, 25) = 25, so
        /// the text reads "Showing 21 to 25 of 25 entries".
        /// </summary>
        private string EntriesInfo
        {
            get
            {
                if (_filteredRecords == 0)
                {
                    return "Showing 0 to 0 of 0 entries";
                }
                var start = ((_currentPage - 1) * _pageSize) + 1;
                var end = Math.Min(_currentPage * _pageSize, _filteredRecords);
                var text = $"Showing {start} to {end} of {_filteredRecords} entries";
                // The "filtered from" suffix appears only when a non-blank search actually
                // narrowed the count.
                if (!string.IsNullOrWhiteSpace(_search) && _filteredRecords != _totalRecords)
                {
                    text += $" (filtered from {_totalRecords} total entries)";
                }
                return text;
            }
        }

        /// <summary>
        /// Yields page numbers for the pager, with null marking a gap that is rendered as an
        /// ellipsis; up to 7 pages are listed in full.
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

            // Beyond 7 pages the order is: page 1, a gap unless the window reaches page 2, up to
            // three pages around the current one, a gap unless the window reaches the
            // second-to-last page, then the last page. With 10 pages, current 5 gives 1 … 4 5 6 …
            // 10, current 1 gives 1 2 … 10, and current 10 gives 1 … 9 10.
            yield return 1;
            if (_currentPage > 3)
            {
                yield return null;
            }

            // Clamping the window to 2 and _totalPages - 1 stops it from repeating the first or
            // last page, which are yielded separately.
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

        private void AddWarehouse()
        {
            // Permission is checked again on click, not only when the button is rendered.
            if (!CanCreate)
            {
                return;
            }
            Navigation.NavigateTo("/warehouse/new");
        }

        private void EditWarehouse(int serverId)
        {
            // A ServerId of 0 is treated as having no target, and navigation is skipped.
            if (!CanEdit || serverId == 0)
            {
                return;
            }
            Navigation.NavigateTo($"/warehouse/edit/{serverId}");
        }

        private async Task DeleteWarehouseAsync(WarehouseListItem item)
        {
            // Only one delete runs at a time; a click on any row while another delete or its
            // confirmation dialog is pending returns here.
            if (!CanDelete || _deletingServerId.HasValue)
            {
                return;
            }

            // Set before the first await so the re-render that happens while the dialog is open
            // disables this row's button.
            _deletingServerId = item.ServerId;
            try
            {
                // The JavaScript function is expected to return a boolean; on cancel the method
                // returns early and the finally block still clears _deletingServerId.
                var confirmed = await JS.InvokeAsync<bool>("mirelinSale.confirmDelete");
                if (!confirmed)
                {
                    return;
                }

                var deleteResult = await WarehouseLocalService.DeleteAsync(item.ServerId);
                // A reported failure shows the service's own message in an error toast, and the
                // list is not reloaded.
                if (!deleteResult.Success)
                {
                    await JS.InvokeVoidAsync(
                        "mirelinToast.error",
                        deleteResult.Message,
                        "Error!",
                        "warehouse");
                    return;
                }

                await JS.InvokeVoidAsync(
                    "mirelinToast.success",
                    "Warehouse has been deleted.",
                    "Deleted!",
                    "warehouse");
                // Reloads rows, counts and page totals after the removal; LoadAsync catches its
                // own errors, so they do not reach the catch below.
                await LoadAsync();
            }
            catch
            {
                // Exceptions from the confirm dialog, the service or the toast calls above all end
                // here with a generic message.
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    "There was an issue deleting the Warehouse.",
                    "Error!",
                    "warehouse");
            }
            finally
            {
                // Cleared on every path, including cancel, failure and exception, so a delete can
                // be tried again.
                _deletingServerId = null;
            }
        }

        /// <summary>
        /// Builds the markup by hand. Each call site keeps its own constant sequence number, which
        /// the renderer uses to match frames between renders, and each OpenElement or OpenComponent
        /// needs a matching close in order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(titleBuilder =>
            {
                titleBuilder.AddContent(2, "Warehouse List");
            }));
            builder.CloseComponent();

            // Shrinks the header title, breadcrumb and button text on screens 576px wide or
            // narrower.
            builder.AddMarkupContent(3,
                "<style>@media (max-width: 576px) {\n" +
                "        .card.bg-light-info h4 { font-size: 1.05rem; }\n" +
                "        .card.bg-light-info .breadcrumb { font-size: .75rem; }\n" +
                "        .card.bg-light-info .btn { font-size: .75rem; padding: .30rem .55rem; }\n" +
                "    }\n</style>\n");

            // Page header
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card-body px-4 py-3");
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
            builder.AddMarkupContent(10,
                "<div><h4 class=\"fw-semibold mb-2\">Warehouse List</h4>\n" +
                "<nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\">" +
                "<li class=\"breadcrumb-item\"><span class=\"text-muted\">Warehouse</span></li>\n" +
                "<li class=\"breadcrumb-item active\">Index</li></ol></nav></div>");

            // The Add button appears only with create rights; AddWarehouse checks again on click.
            if (CanCreate)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "class", "btn btn-danger btn-rounded d-flex align-items-center");
                builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddWarehouse));
                builder.AddMarkupContent(15, "<span class=\"me-2\"><i class=\"ti ti-circle-plus fs-5\"></i></span>\n                    Add Warehouse\n                ");
                builder.CloseElement();
            }

            // Closes the flex row, the card body and the header card, in reverse order of opening.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Shown above the list card whenever the last load failed.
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

            // Search and length picker
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "row align-items-center mb-3 gy-2");

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "col-12 col-md-6");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "d-flex align-items-center gap-1");
            builder.AddMarkupContent(29, "<span class=\"text-uppercase\">Show</span>\n");

            builder.OpenElement(30, "select");
            builder.AddAttribute(31, "class", "form-select form-select-sm");
            builder.AddAttribute(32, "style", "width:auto;");
            // The select shows _pageSize on each render; changes go through PageSizeChanged rather
            // than a two-way binding.
            builder.AddAttribute(33, "value", _pageSize);
            builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged));
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", "10");
            builder.AddContent(37, "10");
            builder.CloseElement();
            builder.OpenElement(38, "option");
            builder.AddAttribute(39, "value", "25");
            builder.AddContent(40, "25");
            builder.CloseElement();
            builder.OpenElement(41, "option");
            builder.AddAttribute(42, "value", "50");
            builder.AddContent(43, "50");
            builder.CloseElement();
            builder.OpenElement(44, "option");
            builder.AddAttribute(45, "value", "100");
            builder.AddContent(46, "100");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(47, "\n<span class=\"text-uppercase\">Entries</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col-12 col-md-6");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "d-flex justify-content-md-end align-items-center gap-2");
            builder.AddMarkupContent(52, "<label for=\"warehouseSearch\" class=\"mb-0 text-uppercase\">Search:</label>\n");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "id", "warehouseSearch");
            builder.AddAttribute(55, "type", "search");
            builder.AddAttribute(56, "class", "form-control form-control-sm");
            builder.AddAttribute(57, "style", "max-width:250px;");
            builder.AddAttribute(58, "value", _search);
            // Uses oninput rather than onchange, so the list reloads on every keystroke instead of
            // when the field loses focus.
            builder.AddAttribute(59, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // While loading, the spinner replaces both the table and the whole footer, including
            // the pager.
            if (_loading)
            {
                builder.AddMarkupContent(60, "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
            }
            else
            {
                builder.OpenElement(61, "div");
                builder.AddAttribute(62, "class", "table-responsive");
                builder.OpenElement(63, "table");
                builder.AddAttribute(64, "class", "table border table-striped table-bordered text-nowrap align-middle");

                builder.OpenElement(65, "thead");
                builder.OpenElement(66, "tr");
                builder.AddMarkupContent(67, "<th>Warehouse Name</th>\n<th>Email</th>\n<th>Location</th>\n<th>Created By</th>");
                if (ShowActions)
                {
                    builder.AddMarkupContent(68, "<th>Actions</th>");
                }
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(69, "tbody");
                if (_items.Count == 0)
                {
                    builder.OpenElement(70, "tr");
                    builder.OpenElement(71, "td");
                    // Spans every column: 5 with the Actions column, 4 without it.
                    builder.AddAttribute(72, "colspan", ShowActions ? 5 : 4);
                    builder.AddAttribute(73, "class", "text-center text-muted py-4");
                    builder.AddMarkupContent(74, "\n                                    No Warehouses found.\n                                ");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // Each lambda below captures this iteration's item, so each row's buttons act
                    // on their own warehouse.
                    foreach (var item in _items)
                    {
                        builder.OpenElement(75, "tr");

                        builder.OpenElement(76, "td");
                        builder.AddContent(77, item.Name);
                        builder.CloseElement();

                        builder.OpenElement(78, "td");
                        // A blank email renders as an empty cell, while a blank creator name below
                        // renders as "N/A".
                        builder.AddContent(79, string.IsNullOrWhiteSpace(item.Email) ? string.Empty : item.Email);
                        builder.CloseElement();

                        builder.OpenElement(80, "td");
                        builder.AddContent(81, item.LocationText);
                        builder.CloseElement();

                        builder.OpenElement(82, "td");
                        builder.AddContent(83, string.IsNullOrWhiteSpace(item.AddedByName) ? "N/A" : item.AddedByName);
                        builder.CloseElement();

                        if (ShowActions)
                        {
                            builder.OpenElement(84, "td");
                            builder.OpenElement(85, "div");
                            builder.AddAttribute(86, "class", "d-flex gap-2 align-items-center");

                            if (CanEdit)
                            {
                                builder.OpenElement(87, "button");
                                builder.AddAttribute(88, "type", "button");
                                builder.AddAttribute(89, "class", "btn border-0 bg-transparent p-0 text-info");
                                builder.AddAttribute(90, "title", "Edit");
                                builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditWarehouse(item.ServerId)));
                                builder.AddMarkupContent(92, "<i class=\"ti ti-edit fs-5\"></i>");
                                builder.CloseElement();
                            }

                            if (CanDelete)
                            {
                                builder.OpenElement(93, "button");
                                builder.AddAttribute(94, "type", "button");
                                builder.AddAttribute(95, "class", "btn border-0 bg-transparent p-0 text-danger");
                                builder.AddAttribute(96, "title", "Delete");
                                // Only the row being deleted is disabled; other rows stay
                                // clickable, but DeleteWarehouseAsync ignores them until the
                                // delete finishes.
                                builder.AddAttribute(97, "disabled", _deletingServerId == item.ServerId);
                                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteWarehouseAsync(item)));
                                builder.AddMarkupContent(99, "<i class=\"ti ti-trash fs-5\"></i>");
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

                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");
                builder.OpenElement(102, "span");
                builder.AddAttribute(103, "class", "text-muted");
                builder.AddContent(104, EntriesInfo);
                builder.CloseElement();

                // The pager is left out when there is a single page, but the entries text is still
                // shown.
                if (_totalPages > 1)
                {
                    builder.OpenElement(105, "ul");
                    builder.AddAttribute(106, "class", "pagination pagination-sm mb-0");

                    builder.OpenElement(107, "li");
                    // The disabled class only changes the item's look; the range check in
                    // GoToPageAsync is what blocks the click.
                    builder.AddAttribute(108, "class", "page-item " + (_currentPage <= 1 ? "disabled" : ""));
                    builder.OpenElement(109, "button");
                    builder.AddAttribute(110, "type", "button");
                    builder.AddAttribute(111, "class", "page-link");
                    // _currentPage is read when the button is clicked, not when it is rendered, so
                    // the target is one page before the page current at click time.
                    builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage - 1)));
                    builder.AddContent(113, "Previous");
                    builder.CloseElement();
                    builder.CloseElement();

                    foreach (var page in GetVisiblePages())
                    {
                        if (page != null)
                        {
                            builder.OpenElement(114, "li");
                            builder.AddAttribute(115, "class", "page-item " + (page.Value == _currentPage ? "active" : ""));
                            builder.OpenElement(116, "button");
                            builder.AddAttribute(117, "type", "button");
                            builder.AddAttribute(118, "class", "page-link");
                            // Each button captures its own page number from this iteration.
                            builder.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(page.Value)));
                            builder.AddContent(120, page.Value);
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else
                        {
                            // A null entry from GetVisiblePages becomes an ellipsis that cannot be
                            // clicked.
                            builder.AddMarkupContent(121, "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                        }
                    }

                    builder.OpenElement(122, "li");
                    builder.AddAttribute(123, "class", "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
                    builder.OpenElement(124, "button");
                    builder.AddAttribute(125, "type", "button");
                    builder.AddAttribute(126, "class", "page-link");
                    builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage + 1)));
                    builder.AddContent(128, "Next");
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.CloseElement();
                }

                // Closes the footer row that holds the entries text and the pager.
                builder.CloseElement();
            }

            // Closes the card body and the outer list card opened at sequence 19 and 21.
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
