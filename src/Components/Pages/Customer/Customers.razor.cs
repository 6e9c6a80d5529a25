/*
 * Serves the /customers page, which shows a paged, searchable table of customers with create,
 * edit, delete and account links that each depend on a permission. On initialization it checks
 * view permission, loads the default settings used for money formatting, and then calls LoadAsync.
 * LoadAsync asks CustomerLocalService for one page, using the current page, page size and search
 * text. The search box, page-size select and pager buttons change that state and call LoadAsync
 * again, and a version counter throws away answers that arrive late. BuildRenderTree shows a
 * spinner while a load is running, and otherwise the table plus a footer built from EntriesInfo
 * and GetVisiblePages.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Customer;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Customer;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Customer;

[Route("/customers")]
public class Customers : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private CustomerLocalService CustomerLocalService { get; set; } = default!;

    private bool _loading = true;
    /// <summary>
    /// Each LoadAsync call increments this and keeps its own copy. Only the call whose copy still
    /// matches may apply results, set the error or clear loading. For example, typing "a" and then
    /// "ab" starts versions 1 and 2, and if version 1 answers last it is ignored.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _search = string.Empty;
    private List<CustomerListItem> _items = [];
    /// <summary>
    /// ServerId of the customer whose delete is in progress. While it is set, every other delete
    /// request is refused, and that row's delete button renders disabled.
    /// </summary>
    private int? _deletingServerId = null;
    private int _pageSize = 10;
    /// <summary>
    /// The page number is 1-based. It is set on requests, but each successful load replaces it with
    /// the page the service reports.
    /// </summary>
    private int _currentPage = 1;
    private int _totalPages = 1;
    /// <summary>
    /// _totalRecords counts all customers and _filteredRecords counts those matching the search.
    /// EntriesInfo compares the two to decide whether to add the "filtered from" suffix.
    /// </summary>
    private int _totalRecords = 0;
    private int _filteredRecords = 0;
    /// <summary>
    /// Starts as an empty entity so FormatMoney has a setting to pass before GetAsync completes.
    /// </summary>
    private Data.Entities.LocalDefaultSetting _defaultSetting = new();

    /// <summary>
    /// The Admin role grants every capability below; any other user needs the specific named
    /// permission.
    /// </summary>
    private bool CanView => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewCustomers");
    private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateCustomers");
    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditCustomers");
    private bool CanDelete => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteCustomers");
    private bool CanManageAccounts => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanManageCustomerAccounts");
    /// <summary>
    /// Decides whether the Actions header, the per-row action cell and the wider empty-row colspan
    /// are rendered, so all three stay in step.
    /// </summary>
    private bool ShowActions => CanEdit || CanDelete;

    protected override async Task OnInitializedAsync()
    {
        // Without view permission, the error is shown and loading is cleared so the spinner does
        // not stay up; no settings or customers are fetched.
        if (!CanView)
        {
            _error = "You do not have permission to view Customers.";
            _loading = false;
            return;
        }

        // Settings are awaited before the first load so the first table render formats balances
        // with them.
        _defaultSetting = await DefaultSettingLocalService.GetAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Checked again here because the event handlers call LoadAsync directly, not only
        // OnInitializedAsync.
        if (!CanView) return;
        var version = ++_loadVersion;
        _loading = true;
        try
        {
            // The request uses whatever page, size and search text are current when the call
            // starts; later edits to those fields trigger a new versioned call.
            var result = await CustomerLocalService.GetPagedListAsync(_currentPage, _pageSize, _search);
            // A newer load has started since this one, so its results are dropped and the newer
            // call is left to update state.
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
            // Any exception is caught and only a generic message is shown, and only by the latest
            // load; the previously loaded items stay in _items.
            if (version == _loadVersion) _error = "Unable to load Customers.";
        }
        finally
        {
            // An older call finishing must not hide the spinner while the newest request is still
            // pending, so only the matching version clears it.
            if (version == _loadVersion) _loading = false;
        }
    }

    private void AddCustomer() => Navigation.NavigateTo("/customer/new", forceLoad: false);
    private void EditCustomer(int serverId) => Navigation.NavigateTo($"/customer/edit/{serverId}", forceLoad: false);

    private async Task DeleteCustomerAsync(CustomerListItem item)
    {
        // Default customers can never be deleted, and only one delete may run at a time; both
        // checks repeat what the render shows in case of a stale click.
        if (!CanDelete || item.IsDefault || _deletingServerId is not null) return;

        // The JavaScript confirm helper returns true or false; on false nothing is changed.
        var confirmed = await JS.InvokeAsync<bool>("mirelinSale.confirmDelete");
        if (!confirmed) return;

        // Set before the service call so that renders during the await show this row's button
        // disabled and the guard above refuses further deletes.
        _deletingServerId = item.ServerId;
        try
        {
            var result = await CustomerLocalService.DeleteAsync(item.ServerId);
            if (!result.Success)
            {
                // The service's failure message goes into an error toast; the finally block still
                // clears the in-progress marker.
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "customer");
                return;
            }

            await JS.InvokeVoidAsync("mirelinToast.success", "Customer Deleted Successfully!", "Deleted!", "customer");
            // The list is reloaded so the rows, counts and page totals reflect the removed
            // customer.
            await LoadAsync();
        }
        finally
        {
            // Runs on success, failure or exception, so a thrown error never leaves every delete
            // blocked.
            _deletingServerId = null;
        }
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        // A null value becomes an empty search. The page resets to 1 because the old page number
        // may exceed the filtered page count.
        _search = args.Value?.ToString() ?? string.Empty;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // Non-numeric values are ignored. The select only offers 10, 25, 50 and 100, and the page
        // resets to 1 because page boundaries move.
        if (!int.TryParse(args.Value?.ToString(), out var requestedPageSize)) return;
        _pageSize = requestedPageSize;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Out-of-range requests do nothing. Previous on page 1 passes 0 and Next on the last page
        // passes _totalPages + 1, and this check turns both into no-ops.
        if (page < 1 || page > _totalPages) return;
        _currentPage = page;
        await LoadAsync();
    }

    /// <summary>
    /// Yields page numbers for the pager, with null marking an ellipsis. Up to 7 pages are all
    /// listed; beyond that it gives the first page, a window from current-1 to current+1 clamped to
    /// 2..total-1, and the last page. With 10 pages: page 5 gives 1,…,4,5,6,…,10; page 1 gives
    /// 1,2,…,10; page 10 gives 1,…,9,10.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        if (_totalPages <= 7)
        {
            for (var page = 1; page <= _totalPages; page++) yield return page;
            yield break;
        }

        yield return 1;

        // A gap before the window exists only when the window starts after page 2, that is when
        // the current page is 4 or more.
        if (_currentPage > 3)
            yield return null;

        for (var page = Math.Max(2, _currentPage - 1); page <= Math.Min(_totalPages - 1, _currentPage + 1); page++)
            yield return page;

        // Likewise, a gap after the window is needed only when the window ends before the
        // second-to-last page.
        if (_currentPage < _totalPages - 2)
            yield return null;

        yield return _totalPages;
    }

    /// <summary>
    /// Builds the range text for the current page. With page 3, size 10 and 25 matching records,
    /// from = 21 and to = min(30, 25) = 25, giving "Showing 21 to 25 of 25 entries".
    /// </summary>
    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0) return "Showing 0 to 0 of 0 entries";
            var from = ((_currentPage - 1) * _pageSize) + 1;
            var to = Math.Min(_currentPage * _pageSize, _filteredRecords);
            var info = $"Showing {from} to {to} of {_filteredRecords} entries";
            // The total is added only when a search is active and it actually narrowed the
            // results.
            if (!string.IsNullOrWhiteSpace(_search) && _filteredRecords != _totalRecords)
                info += $" (filtered from {_totalRecords} total entries)";
            return info;
        }
    }

    /// <summary>
    /// Formatting is delegated to the settings service with the settings loaded at startup.
    /// </summary>
    private string FormatMoney(decimal value) => DefaultSettingLocalService.FormatMoney(value, _defaultSetting);

    /// <summary>
    /// Maps a balance's sign to a text colour class: positive gives success, negative gives danger,
    /// and zero gives no class.
    /// </summary>
    private static string BalanceClass(decimal value)
    {
        if (value > 0) return "text-success";
        if (value < 0) return "text-danger";
        return string.Empty;
    }

    /// <summary>
    /// Sequence numbers are fixed literals tied to each position in this method, so the diff can
    /// match elements between renders. Loop bodies reuse the same numbers for every row or page
    /// item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Customer List")));
        builder.CloseComponent();

        // Page header
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body px-4 py-3");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(10, "<div><h4 class=\"fw-semibold mb-2\">Customer List</h4>\n                <nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\"><li class=\"breadcrumb-item\"><span class=\"text-muted\">Customers</span></li>\n                        <li class=\"breadcrumb-item active\">Index</li></ol></nav></div>");
        if (CanCreate)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCustomer));
            builder.AddMarkupContent(15, "<span class=\"me-2\"><i class=\"ti ti-circle-plus fs-5\"></i></span>\n                    Add Customer\n                ");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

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

        // Page size and search toolbar
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "row align-items-center mb-3 gy-2");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "col-12 col-md-6");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "d-flex align-items-center gap-1");
        builder.AddMarkupContent(29, "<span class=\"text-uppercase\">Show</span>\n                    ");
        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "class", "form-select form-select-sm");
        builder.AddAttribute(32, "style", "width:auto;");
        // Binding value to _pageSize keeps the select showing the active size after each
        // re-render.
        builder.AddAttribute(33, "value", _pageSize);
        builder.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged));
        var sizeSequence = 35;
        foreach (var size in new[] { "10", "25", "50", "100" })
        {
            builder.OpenElement(sizeSequence, "option");
            builder.AddAttribute(sizeSequence + 1, "value", size);
            builder.AddContent(sizeSequence + 2, size);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(51, "<span class=\"text-uppercase\">Entries</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "col-12 col-md-6");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "d-flex justify-content-md-end align-items-center gap-2");
        builder.AddMarkupContent(57, "<label for=\"customerSearch\" class=\"mb-0 text-uppercase\">Search:</label>\n                    ");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "id", "customerSearch");
        builder.AddAttribute(60, "type", "search");
        builder.AddAttribute(61, "class", "form-control form-control-sm");
        builder.AddAttribute(62, "style", "max-width:250px;");
        builder.AddAttribute(63, "value", _search);
        // oninput fires on every keystroke, so each character starts a new load; the version
        // counter keeps only the last answer.
        builder.AddAttribute(64, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // While a load runs, the spinner replaces both the table and the pagination footer.
        if (_loading)
        {
            builder.AddMarkupContent(65, "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
        }
        else
        {
            // Customer table
            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "table-responsive");
            builder.OpenElement(68, "table");
            builder.AddAttribute(69, "class", "table border table-striped table-bordered text-nowrap align-middle");
            builder.OpenElement(70, "thead");
            builder.OpenElement(71, "tr");
            builder.AddMarkupContent(72, "<th>Name</th>");
            builder.AddMarkupContent(73, "<th>Email</th>");
            builder.AddMarkupContent(74, "<th>Phone Number</th>");
            builder.AddMarkupContent(75, "<th>ID Number</th>");
            builder.AddMarkupContent(76, "<th>Balance</th>");
            builder.AddMarkupContent(77, "<th>Created By</th>");
            builder.AddMarkupContent(78, "<th>Created On</th>");
            if (ShowActions)
                builder.AddMarkupContent(79, "<th>Actions</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(81, "tbody");
            if (_items.Count == 0)
            {
                builder.OpenElement(82, "tr");
                builder.OpenElement(83, "td");
                // Spans the 7 fixed columns, plus the Actions column when it is shown.
                builder.AddAttribute(84, "colspan", ShowActions ? 8 : 7);
                builder.AddAttribute(85, "class", "text-center text-muted py-4");
                builder.AddMarkupContent(86, "\n                                    No Customers found.\n                                ");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                foreach (var item in _items)
                {
                    builder.OpenElement(87, "tr");

                    builder.OpenElement(88, "td");
                    // The name links to the customer's account page only for users who may manage
                    // accounts; others see plain text.
                    if (CanManageAccounts)
                    {
                        builder.OpenElement(89, "a");
                        builder.AddAttribute(90, "href", $"/customer/account/{item.ServerId}");
                        builder.AddAttribute(91, "class", "text-decoration-none");
                        builder.AddContent(92, item.Name);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(93, item.Name);
                    }
                    builder.CloseElement();

                    builder.OpenElement(95, "td");
                    builder.AddContent(96, item.Email);
                    builder.CloseElement();

                    builder.OpenElement(98, "td");
                    builder.AddContent(99, item.PhoneNumber);
                    builder.CloseElement();

                    builder.OpenElement(101, "td");
                    builder.AddContent(102, item.IDNumber);
                    builder.CloseElement();

                    builder.OpenElement(104, "td");
                    builder.OpenElement(105, "span");
                    builder.AddAttribute(106, "class", BalanceClass(item.Balance));
                    // The balance is shown as an absolute amount, so its sign is carried only by
                    // the colour class. For example, -150 shows as the formatted 150 in danger
                    // colour.
                    builder.AddContent(107, FormatMoney(Math.Abs(item.Balance)));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(109, "td");
                    builder.AddContent(110, string.IsNullOrWhiteSpace(item.AddedByName) ? "N/A" : item.AddedByName);
                    builder.CloseElement();

                    builder.OpenElement(112, "td");
                    // DateTime.MinValue is treated as "no date" and left blank; other dates show
                    // as day/month/year.
                    builder.AddContent(113, item.AddedDateTime == DateTime.MinValue ? string.Empty : item.AddedDateTime.ToString("dd/MM/yyyy"));
                    builder.CloseElement();

                    if (ShowActions)
                    {
                        builder.OpenElement(114, "td");
                        builder.OpenElement(115, "div");
                        builder.AddAttribute(116, "class", "d-flex gap-2 align-items-center");
                        if (CanEdit)
                        {
                            builder.OpenElement(117, "button");
                            builder.AddAttribute(118, "type", "button");
                            builder.AddAttribute(119, "class", "btn border-0 bg-transparent p-0 text-info");
                            builder.AddAttribute(120, "title", "Edit");
                            // Each foreach iteration has its own item variable, so every button's
                            // lambda targets its own row.
                            builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditCustomer(item.ServerId)));
                            builder.AddMarkupContent(122, "<i class=\"ti ti-edit fs-5\"></i>");
                            builder.CloseElement();
                        }
                        // The else branch also covers users who can edit but not delete. It shows
                        // a muted icon whose tooltip and opacity tell a default customer apart
                        // from a missing permission.
                        if (CanDelete && !item.IsDefault)
                        {
                            builder.OpenElement(123, "button");
                            builder.AddAttribute(124, "type", "button");
                            builder.AddAttribute(125, "class", "btn border-0 bg-transparent p-0 text-danger");
                            builder.AddAttribute(126, "title", "Delete");
                            // Only the row being deleted is disabled; clicks on other rows reach
                            // DeleteCustomerAsync, whose guard turns them away.
                            builder.AddAttribute(127, "disabled", _deletingServerId == item.ServerId);
                            builder.AddAttribute(128, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteCustomerAsync(item)));
                            builder.AddMarkupContent(129, "<i class=\"ti ti-trash fs-5\"></i>");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(130, "span");
                            builder.AddAttribute(131, "class", "text-muted");
                            builder.AddAttribute(132, "title", item.IsDefault ? "This customer is set as Default and cannot be deleted." : "No permission");
                            builder.OpenElement(133, "i");
                            builder.AddAttribute(134, "class", "ti ti-trash fs-5 " + (item.IsDefault ? "opacity-50" : "opacity-25"));
                            builder.CloseElement();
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

            // Footer with entries info and pagination
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "text-muted");
            builder.AddContent(139, EntriesInfo);
            builder.CloseElement();

            // The pager is omitted for a single page; EntriesInfo is still shown.
            if (_totalPages > 1)
            {
                builder.OpenElement(140, "ul");
                builder.AddAttribute(141, "class", "pagination pagination-sm mb-0");

                builder.OpenElement(142, "li");
                // The disabled class only styles the item; clicks still reach GoToPageAsync, which
                // rejects page 0.
                builder.AddAttribute(143, "class", "page-item " + (_currentPage <= 1 ? "disabled" : ""));
                builder.OpenElement(144, "button");
                builder.AddAttribute(145, "type", "button");
                builder.AddAttribute(146, "class", "page-link");
                builder.AddAttribute(147, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage - 1)));
                builder.AddContent(148, "Previous");
                builder.CloseElement();
                builder.CloseElement();

                foreach (var page in GetVisiblePages())
                {
                    if (page.HasValue)
                    {
                        // Copied to a local so each button's lambda keeps its own page number.
                        var pageNumber = page.Value;
                        builder.OpenElement(149, "li");
                        builder.AddAttribute(150, "class", "page-item " + (pageNumber == _currentPage ? "active" : ""));
                        builder.OpenElement(151, "button");
                        builder.AddAttribute(152, "type", "button");
                        builder.AddAttribute(153, "class", "page-link");
                        builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(pageNumber)));
                        builder.AddContent(155, pageNumber);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        // Null entries from GetVisiblePages render as a non-clickable ellipsis.
                        builder.AddMarkupContent(156, "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                    }
                }

                builder.OpenElement(157, "li");
                // As with Previous, this class is only styling; GoToPageAsync rejects a page past
                // _totalPages.
                builder.AddAttribute(158, "class", "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
                builder.OpenElement(159, "button");
                builder.AddAttribute(160, "type", "button");
                builder.AddAttribute(161, "class", "page-link");
                builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage + 1)));
                builder.AddContent(163, "Next");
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
