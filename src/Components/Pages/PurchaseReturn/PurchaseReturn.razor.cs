/*
 * Shows a searchable, paged list of purchase returns read from a local service, gated by view,
 * create, edit and delete permissions, with Admin passing every check. On start it loads the
 * default settings and then the first page. Search, page-size and pager events change the shared
 * paging state and call LoadAsync, which tags each call with a version so that only the newest
 * result reaches the screen. Delete asks for confirmation through JavaScript, shows a toast and
 * reloads the page. The markup is built by hand in BuildRenderTree, with each helper using its own
 * fixed range of sequence numbers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Mirelin.Maui.Components.Pages.PurchaseReturn;

[Route("/purchase-returns")]
public class PurchaseReturn : ComponentBase
{
    /// <summary>
    /// Eight headers, in the same order as the cells RenderRow writes. The empty-row colspan in
    /// RenderTable (8, or 9 with actions) depends on this count.
    /// </summary>
    private static readonly string[] ColumnHeaders =
    {
        "Return Date", "Created By", "Supplier", "Warehouse", "Status", "Grand Total", "Refunded", "Refund Status"
    };

    /// <summary>
    /// Choices for the page-size select. The default _pageSize of 10 is one of them, so the select
    /// starts on a listed value.
    /// </summary>
    private static readonly int[] PageSizeOptions = { 10, 25, 50, 100 };

    /// <summary>
    /// Id of the return whose delete is in progress, or null. While it is set, DeleteReturnAsync
    /// refuses every other delete, and RenderRow disables that row's button.
    /// </summary>
    private string _deletingLocalId;
    /// <summary>
    /// Unfiltered count. EntriesInfo compares it with _filteredRecords to decide whether to add the
    /// "filtered from" suffix.
    /// </summary>
    private int _totalRecords;
    private int _filteredRecords;
    /// <summary>
    /// Loaded once in OnInitializedAsync and passed to every FormatMoney call.
    /// </summary>
    private Mirelin.Maui.Data.Entities.LocalDefaultSetting _defaultSetting;

    /// <summary>
    /// Starts true so the spinner shows until the first load finishes, or until the permission
    /// check clears it.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Raised on each LoadAsync call. A call may write results, errors or the loading flag only
    /// while its captured version is still the latest.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _search = string.Empty;
    private List<Mirelin.Maui.Models.PurchaseReturn.PurchaseReturnListItem> _items = new List<Mirelin.Maui.Models.PurchaseReturn.PurchaseReturnListItem>();
    private int _pageSize = 10;
    private int _currentPage = 1;
    private int _totalPages = 1;

    [Inject]
    private Mirelin.Maui.Services.Settings.DefaultSettingLocalService DefaultSettingLocalService { get; set; }

    [Inject]
    private Mirelin.Maui.Services.PurchaseReturn.PurchaseReturnLocalService PurchaseReturnLocalService { get; set; }

    [Inject]
    private Mirelin.Maui.Services.Auth.AuthSession AuthSession { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; }

    /// <summary>
    /// Each permission check passes for the Admin role or for the matching named permission.
    /// </summary>
    private bool CanView => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewPurchaseReturn");
    private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreatePurchaseReturn");
    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditPurchaseReturn");
    private bool CanDelete => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeletePurchaseReturn");
    /// <summary>
    /// Controls three things together: the Action header, the per-row action cell and the 9-column
    /// colspan.
    /// </summary>
    private bool ShowActions => CanEdit || CanDelete;

    protected override async Task OnInitializedAsync()
    {
        // Without view permission only the error is set. Settings and data are never fetched, and
        // the page renders the error above an empty table.
        if (!CanView)
        {
            _error = "You do not have permission to view Purchase Returns.";
            _loading = false;
            return;
        }

        // Fetched before LoadAsync so FormatMoney has settings when the first rows render.
        _defaultSetting = await DefaultSettingLocalService.GetAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (!CanView) return;
        // Example: typing "a" and then "ab" starts call 1 and then call 2, making the version 2.
        // If call 1 returns last, it sees 1 != 2 and discards its rows, so the older search cannot
        // overwrite the newer one.
        var version = ++_loadVersion;
        _loading = true;
        try
        {
            Mirelin.Maui.Models.PurchaseReturn.PurchaseReturnPagedResult pagedResult = await PurchaseReturnLocalService.GetPagedListAsync(_currentPage, _pageSize, _search);
            if (version != _loadVersion) return;
            _items = pagedResult.Items;
            // Page and total pages come from the result, not from the request, so the pager shows
            // whatever page the service reports.
            _currentPage = pagedResult.Page;
            _totalPages = pagedResult.TotalPages;
            _totalRecords = pagedResult.TotalCount;
            _filteredRecords = pagedResult.FilteredCount;
            // Only a successful load clears a previous error.
            _error = string.Empty;
        }
        catch
        {
            // The exception is swallowed. The previous _items stay on screen under the error
            // banner.
            if (version == _loadVersion) _error = "Unable to load Purchase Returns.";
        }
        finally
        {
            if (version == _loadVersion) _loading = false;
        }
    }

    /// <summary>
    /// Wired to oninput, so this runs on every keystroke. It goes back to page 1 because the
    /// current page may not exist in the filtered set.
    /// </summary>
    private async Task SearchChanged(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? string.Empty;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // A value that does not parse as an integer is ignored, and the page size and page stay as
        // they were.
        if (!int.TryParse(args.Value?.ToString(), out int pageSize))
        {
            return;
        }

        _pageSize = pageSize;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Rejects the targets the Previous and Next buttons produce at the edges: 0 on the first
        // page, and _totalPages + 1 on the last.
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
            // Example: page 3, size 10 and 25 filtered give start 21 and end min(30, 25) = 25, so
            // "Showing 21 to 25 of 25 entries". The suffix is added only when a non-blank search
            // changed the count.
            if (_filteredRecords == 0) return "Showing 0 to 0 of 0 entries";
            int start = ((_currentPage - 1) * _pageSize) + 1;
            int end = Math.Min(_currentPage * _pageSize, _filteredRecords);
            string entries = $"Showing {start} to {end} of {_filteredRecords} entries";
            if (!string.IsNullOrWhiteSpace(_search) && _filteredRecords != _totalRecords)
                entries += $" (filtered from {_totalRecords} total entries)";
            return entries;
        }
    }

    /// <summary>
    /// Page numbers for the pager, where null stands for an ellipsis. Seven pages or fewer are all
    /// listed. Otherwise the list is the first page, the neighbours of the current page and the
    /// last page. Example with 10 pages: current 5 gives 1, …, 4, 5, 6, …, 10; current 1 gives 1,
    /// 2, …, 10; current 10 gives 1, …, 9, 10.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        if (_totalPages <= 7)
        {
            for (int page = 1; page <= _totalPages; page++)
            {
                yield return page;
            }
            yield break;
        }

        yield return 1;

        if (_currentPage > 3)
            yield return null;

        // Clamped to 2..total-1 so the neighbour window never repeats the first or last page.
        int start = Math.Max(2, _currentPage - 1);
        int end = Math.Min(_totalPages - 1, _currentPage + 1);

        for (int page = start; page <= end; page++)
        {
            yield return page;
        }

        if (_currentPage < _totalPages - 2)
            yield return null;

        yield return _totalPages;
    }

    /// <summary>
    /// Any status other than "Completed" (any case), including null, gets the warning style.
    /// </summary>
    private static string GetStatusClass(string status) =>
        string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase) ? "bg-success text-white" : "bg-warning text-dark";

    /// <summary>
    /// Only "Refunded" (any case) is green; every other payment status is red.
    /// </summary>
    private static string GetPaymentStatusClass(string status) =>
        string.Equals(status, "Refunded", StringComparison.OrdinalIgnoreCase) ? "bg-success text-white" : "bg-danger text-white";

    private string FormatMoney(decimal value) => DefaultSettingLocalService.FormatMoney(value, _defaultSetting);

    private void AddReturn()
    {
        if (CanCreate)
        {
            // Client-side navigation (forceLoad false) that adds a history entry (replace false).
            Navigation.NavigateTo("/purchase-return/new", false, false);
        }
    }

    private void EditReturn(string localId)
    {
        if (!CanEdit || string.IsNullOrWhiteSpace(localId))
        {
            return;
        }

        // The id is escaped so it stays one path segment even if it contains '/' or '?'.
        Navigation.NavigateTo($"/purchase-return/edit/{Uri.EscapeDataString(localId)}", false, false);
    }

    private async Task DeleteReturnAsync(string localId)
    {
        // Only one delete may run at a time across all rows; a second click while one is pending
        // does nothing.
        if (!CanDelete || string.IsNullOrWhiteSpace(localId) || _deletingLocalId is not null)
        {
            return;
        }

        // Set before the first await, so the render during the confirm dialog already shows this
        // row's button disabled with "Deleting...".
        _deletingLocalId = localId;
        try
        {
            bool confirmed = await JS.InvokeAsync<bool>("mirelinSale.confirmDelete");
            if (!confirmed)
            {
                // Cancelling returns here; the finally block still clears the flag.
                return;
            }

            Mirelin.Maui.Models.PurchaseReturn.PurchaseReturnDeleteResult result = await PurchaseReturnLocalService.DeleteAsync(localId);
            if (!result.Success)
            {
                // A failure reported by the service shows its own message and leaves the list
                // unreloaded.
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "purchase-return");
                return;
            }

            await JS.InvokeVoidAsync("mirelinToast.success", "Purchase Return has been deleted.", "Deleted!", "purchase-return");
            // Reloads the same page so the removed row and the counts update.
            await LoadAsync();
        }
        catch
        {
            // Also covers failures of the confirm call and of the success toast.
            await JS.InvokeVoidAsync("mirelinToast.error", "There was an issue deleting the Purchase Return.", "Error!", "purchase-return");
        }
        finally
        {
            // Runs on every path (cancel, failure, success, exception) so later deletes are
            // allowed again.
            _deletingLocalId = null;
        }
    }

    /// <summary>
    /// Hand-written render tree. Sequence numbers are fixed per call site so the diff can match
    /// elements between renders; loops reuse one number per iteration.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Return List")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        RenderPageHeader(builder);

        // The error sits above the card, which still renders with its toolbar and table.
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

        RenderToolbar(builder);

        // The spinner replaces only the table and footer. The toolbar stays, so the search box
        // keeps its value and focus during loads.
        if (_loading)
        {
            builder.AddMarkupContent(64, "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\"></div></div>");
        }
        else
        {
            RenderTable(builder);
            RenderFooter(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderPageHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body px-4 py-3");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(10,
            "<div><h4 class=\"fw-semibold mb-2\">Return List</h4>" +
            "<nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\">" +
            "<li class=\"breadcrumb-item\"><span class=\"text-muted\">Purchase Returns</span></li>" +
            "<li class=\"breadcrumb-item active\">Index</li></ol></nav></div>");

        // The Add button is rendered only with create permission, and AddReturn checks the
        // permission again.
        if (CanCreate)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddReturn));
            builder.AddMarkupContent(15, "<span class=\"me-2\"><i class=\"ti ti-circle-plus fs-5\"></i></span>\r\n                    Add Return\r\n                ");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "row align-items-center mb-3 gy-2");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "col-12 col-md-6");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "d-flex align-items-center gap-1");
        builder.AddMarkupContent(29, "<span>Show</span>\r\n                    ");
        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "class", "form-select form-select-sm");
        builder.AddAttribute(32, "style", "width:auto;");
        // The select's value follows _pageSize, so it reflects the current size after each render.
        builder.AddAttribute(33, "value", _pageSize);
        builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged));
        foreach (int size in PageSizeOptions)
        {
            string text = size.ToString();
            builder.OpenElement(35, "option");
            builder.AddAttribute(36, "value", text);
            builder.AddContent(37, text);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n                    <span>Entries</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n\r\n            ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "col-12 col-md-6");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "d-flex justify-content-md-end align-items-center gap-2");
        builder.AddMarkupContent(57, "<label class=\"mb-0\">Search:</label>\r\n                    ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "type", "search");
        builder.AddAttribute(60, "class", "form-control form-control-sm");
        builder.AddAttribute(61, "style", "max-width:250px;");
        builder.AddAttribute(62, "value", _search);
        // One-way binding: the value comes from _search, and SearchChanged writes the typed text
        // back into _search.
        builder.AddAttribute(63, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "table-responsive");
        builder.OpenElement(67, "table");
        builder.AddAttribute(68, "class", "table border table-striped table-bordered text-nowrap align-middle");

        builder.OpenElement(69, "thead");
        builder.OpenElement(70, "tr");
        foreach (string header in ColumnHeaders)
        {
            // Headers are emitted as raw markup from the fixed array above.
            builder.AddMarkupContent(71, $"<th>{header}</th>");
        }
        if (ShowActions)
        {
            builder.AddMarkupContent(79, "<th class=\"text-center\">Action</th>");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(80, "\r\n                    ");

        builder.OpenElement(81, "tbody");
        if (_items.Count == 0)
        {
            builder.OpenElement(82, "tr");
            builder.OpenElement(83, "td");
            // 9 = eight data columns plus Action; this must change if ColumnHeaders changes.
            builder.AddAttribute(84, "colspan", ShowActions ? 9 : 8);
            builder.AddAttribute(85, "class", "text-center text-muted py-4");
            builder.AddMarkupContent(86, "\r\n                                    No Purchase Returns found.\r\n                                ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (Mirelin.Maui.Models.PurchaseReturn.PurchaseReturnListItem item in _items)
            {
                RenderRow(builder, item);
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, Mirelin.Maui.Models.PurchaseReturn.PurchaseReturnListItem item)
    {
        builder.OpenElement(87, "tr");

        builder.OpenElement(88, "td");
        // In a custom format string "/" is the culture's date separator, so the separator shown
        // depends on the current culture.
        builder.AddContent(89, item.ReturnDate.ToString("dd/MM/yyyy"));
        builder.CloseElement();

        builder.OpenElement(91, "td");
        builder.AddContent(92, string.IsNullOrWhiteSpace(item.AddedByName) ? "N/A" : item.AddedByName);
        builder.CloseElement();

        builder.OpenElement(94, "td");
        builder.OpenElement(95, "strong");
        builder.AddContent(96, item.SupplierName);
        builder.CloseElement();
        // The phone line and its break are added only when a phone is present.
        if (!string.IsNullOrWhiteSpace(item.SupplierPhone))
        {
            builder.AddMarkupContent(97, "<br>");
            builder.OpenElement(98, "small");
            builder.AddAttribute(99, "class", "text-muted");
            builder.AddContent(100, item.SupplierPhone);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(102, "td");
        builder.AddContent(103, item.WarehouseName);
        builder.CloseElement();

        builder.OpenElement(105, "td");
        builder.OpenElement(106, "span");
        builder.AddAttribute(107, "class", "badge fw-semibold py-1 " + GetStatusClass(item.Status));
        builder.AddContent(108, item.Status);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(110, "td");
        builder.AddContent(111, FormatMoney(item.TotalCost));
        builder.CloseElement();

        builder.OpenElement(113, "td");
        builder.AddContent(114, FormatMoney(item.RefundedAmount));
        builder.CloseElement();

        builder.OpenElement(116, "td");
        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "class", "badge fw-semibold py-1 " + GetPaymentStatusClass(item.PaymentStatus));
        builder.AddContent(119, item.PaymentStatus);
        builder.CloseElement();
        builder.CloseElement();

        if (ShowActions)
        {
            // Only the row whose id matches the pending delete shows the disabled "Deleting..."
            // state.
            bool deleting = _deletingLocalId == item.LocalId;

            builder.OpenElement(120, "td");
            builder.AddAttribute(121, "class", "text-center");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "dropdown dropstart");
            // The menu is opened by the data-bs-toggle attributes rather than by a Blazor handler.
            builder.AddMarkupContent(124, "<button type=\"button\" class=\"btn border-0 bg-transparent\" data-bs-toggle=\"dropdown\" data-bs-boundary=\"viewport\" aria-expanded=\"false\" title=\"Actions\"><i class=\"ti ti-dots-vertical fs-5\"></i></button>");
            builder.OpenElement(125, "ul");
            builder.AddAttribute(126, "class", "dropdown-menu");

            if (CanEdit)
            {
                builder.OpenElement(127, "li");
                builder.OpenElement(128, "button");
                builder.AddAttribute(129, "type", "button");
                builder.AddAttribute(130, "class", "dropdown-item d-flex align-items-center gap-3");
                // Each foreach iteration has its own item variable, so every lambda edits its own
                // row's id.
                builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditReturn(item.LocalId)));
                builder.AddMarkupContent(132, "<i class=\"fs-4 ti ti-edit\"></i>\r\n                                                                Edit\r\n                                                            ");
                builder.CloseElement();
                builder.CloseElement();
            }

            if (CanDelete)
            {
                builder.OpenElement(133, "li");
                builder.OpenElement(134, "button");
                builder.AddAttribute(135, "type", "button");
                builder.AddAttribute(136, "class", "dropdown-item d-flex align-items-center gap-3 text-danger");
                builder.AddAttribute(137, "disabled", deleting);
                // The handler is still attached while disabled; the guard in DeleteReturnAsync is
                // what blocks a repeat call.
                builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteReturnAsync(item.LocalId)));
                builder.AddMarkupContent(139, "<i class=\"fs-4 ti ti-trash\"></i>\r\n                                                                ");
                builder.AddContent(140, deleting ? "Deleting..." : "Delete");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");
        builder.OpenElement(143, "span");
        builder.AddAttribute(144, "class", "text-muted");
        builder.AddContent(145, EntriesInfo);
        builder.CloseElement();

        // No pager is shown for a single page, including an empty result that reports one page.
        if (_totalPages > 1)
        {
            builder.OpenElement(146, "ul");
            builder.AddAttribute(147, "class", "pagination pagination-sm mb-0");

            int previousPage = _currentPage - 1;
            // The disabled class only styles the item; the out-of-range target is rejected in
            // GoToPageAsync.
            RenderPageItem(builder, 148, _currentPage <= 1 ? "disabled" : "", previousPage, "Previous");

            foreach (int? page in GetVisiblePages())
            {
                if (page.HasValue)
                {
                    int target = page.Value;
                    // The page number is passed as the label object and rendered as text.
                    RenderPageItem(builder, 155, target == _currentPage ? "active" : "", target, target);
                }
                else
                {
                    // Ellipsis items are plain markup with no click handler.
                    builder.AddMarkupContent(162, "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                }
            }

            int nextPage = _currentPage + 1;
            RenderPageItem(builder, 163, _currentPage >= _totalPages ? "disabled" : "", nextPage, "Next");

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderPageItem(RenderTreeBuilder builder, int sequence, string state, int targetPage, object label)
    {
        // The region gives numbers 0–6 their own scope. That lets the three call sites (148, 155,
        // 163) and every loop iteration reuse this helper without clashing with the outer sequence
        // numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "page-item " + state);
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "page-link");
        // targetPage is a parameter, so each button captures its own page.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(targetPage)));
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }
}
