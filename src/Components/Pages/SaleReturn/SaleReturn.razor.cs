/*
 * Shows a paged, searchable list of sale returns, gated by the signed-in user's role and
 * permissions. The component builds its markup by hand in BuildRenderTree rather than from Razor
 * markup. On start it loads the default settings used for money formatting, then calls LoadAsync.
 * Search, page-size and page-number changes each update the shared paging fields and call
 * LoadAsync again; _loadVersion makes sure only the newest request writes results. The row actions
 * either navigate to the edit or print pages, or delete the record through the delete service and
 * then reload the current page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.SaleReturn;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.SaleReturn;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.SaleReturn;
/// <summary>
/// Both routes map to this same component, so either address opens the list.
/// </summary>
[Route("/sale-return")]
[Route("/sale-returns")]
public class SaleReturn : ComponentBase
{
    /// <summary>
    /// Starts as true so the first render shows the spinner instead of an empty table before the
    /// first load finishes.
    /// </summary>
    private bool _loading = true;
    private string _error = string.Empty;
    private string _search = string.Empty;
    /// <summary>
    /// Holds the id of the sale return being deleted; while it is set, further delete clicks are
    /// ignored and that row's button reads "Deleting...".
    /// </summary>
    private string? _deletingLocalId;
    private List<SaleReturnListItem> _items = new();
    /// <summary>
    /// Must be one of 10, 25, 50 or 100, the only sizes PageSizeChanged accepts and the toolbar
    /// offers.
    /// </summary>
    private int _pageSize = 10;
    private int _currentPage = 1;
    private int _totalPages = 1;
    /// <summary>
    /// Count of all records, compared with _filteredRecords in EntriesInfo to decide whether to
    /// show the "filtered from" note.
    /// </summary>
    private int _totalRecords;
    private int _filteredRecords;
    /// <summary>
    /// Incremented by every LoadAsync call; each call keeps its own number and writes results only
    /// if that number is still the latest.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Stays null until OnInitializedAsync fetches it, and is passed unchanged to FormatMoney for
    /// every amount shown.
    /// </summary>
    private LocalDefaultSetting? _defaultSetting;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private SaleReturnDeleteLocalService SaleReturnDeleteLocalService { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private SaleReturnLocalService SaleReturnLocalService { get; set; } = default!;

    /// <summary>
    /// Each permission check passes for the Admin role or for the matching named permission.
    /// </summary>
    private bool CanView =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanViewSaleReturn");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanEditSaleReturn");

    private bool CanDelete =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanDeleteSaleReturn");

    private bool CanPrint =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanPrintSaleReturn");

    /// <summary>
    /// Controls both the Action header and the action cell in each row, so the two always appear or
    /// disappear together.
    /// </summary>
    private bool ShowActions =>
        CanEdit || CanPrint || CanDelete;

    /// <summary>
    /// Without view permission, the error is set and _loading is cleared so the alert shows instead
    /// of a spinner, and nothing is loaded. Settings are fetched before the first list load, so
    /// rows render with the formatting settings already in place.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!CanView)
        {
            _error =
                "You do not have permission to view Sale Returns.";

            _loading = false;

            return;
        }

        _defaultSetting =
            await DefaultSettingLocalService.GetAsync();

        await LoadAsync();
    }

    /// <summary>
    /// Results from an earlier call are discarded when a later call has started. For example,
    /// typing "a" then "ab" starts version 1 and then version 2; if version 1 returns last, its
    /// items are ignored.
    /// </summary>
    private async Task LoadAsync()
    {
        if (!CanView) return;
        // The local copy of the counter identifies this request when it completes.
        var version = ++_loadVersion;
        _loading = true;
        // Clearing the error here stops a previous failure message from staying on screen during a
        // new load.
        _error = string.Empty;

        try
        {
            var result =
                await SaleReturnLocalService.GetPagedListAsync(
                    _currentPage,
                    _pageSize,
                    _search);

            // A newer load has started since this one began, so its results take precedence.
            if (version != _loadVersion)
            {
                return;
            }

            _items = result.Items;
            // The page number is taken from the result rather than kept from the request, so the
            // service's reported page becomes the current one.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
        }
        catch
        {
            if (version == _loadVersion)
            {
                _error = "Unable to load Sale Returns.";
            }
        }
        finally
        {
            // Only the latest request clears _loading, so an older request that finishes first
            // cannot hide the spinner while the newer one is still running.
            if (version == _loadVersion)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// Wired to the search box's oninput event, so every keystroke starts a load. The page resets
    /// to 1 because the current page may not exist in the filtered result.
    /// </summary>
    private async Task SearchChanged(
        ChangeEventArgs args)
    {
        _search = args.Value?.ToString()
                  ?? string.Empty;

        _currentPage = 1;

        await LoadAsync();
    }

    /// <summary>
    /// Values that are not numbers, or not one of the four offered sizes, are ignored without a
    /// reload. A valid change returns to page 1, since the old page index means different rows at
    /// the new size.
    /// </summary>
    private async Task PageSizeChanged(
        ChangeEventArgs args)
    {
        if (!int.TryParse(
                args.Value?.ToString(),
                out var pageSize))
        {
            return;
        }

        if (pageSize != 10
            && pageSize != 25
            && pageSize != 50
            && pageSize != 100)
        {
            return;
        }

        _pageSize = pageSize;
        _currentPage = 1;

        await LoadAsync();
    }

    /// <summary>
    /// Clicks are ignored while a load is running, for an out-of-range page, or for the page
    /// already shown. The Previous and Next buttons keep their click handlers even when styled as
    /// disabled, so this check is what actually stops them on the first and last page.
    /// </summary>
    private async Task GoToPageAsync(int page)
    {
        if (_loading)
        {
            return;
        }

        if (page < 1
            || page > _totalPages
            || page == _currentPage)
        {
            return;
        }

        _currentPage = page;

        await LoadAsync();
    }

    /// <summary>
    /// For example, page 3 with size 10 starts at entry 21; EndEntry caps the end at the filtered
    /// count, so with 27 matches it reads 21 to 27.
    /// </summary>
    private int StartEntry =>
        _filteredRecords == 0
            ? 0
            : ((_currentPage - 1) * _pageSize) + 1;

    private int EndEntry =>
        _filteredRecords == 0
            ? 0
            : Math.Min(
                _currentPage * _pageSize,
                _filteredRecords);

    /// <summary>
    /// The "filtered from" suffix appears only when a non-blank search is active and actually
    /// reduced the count.
    /// </summary>
    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            var info =
                $"Showing {StartEntry} to {EndEntry} " +
                $"of {_filteredRecords} entries";

            if (!string.IsNullOrWhiteSpace(_search)
                && _filteredRecords != _totalRecords)
            {
                info +=
                    $" (filtered from {_totalRecords} total entries)";
            }

            return info;
        }
    }

    /// <summary>
    /// Returns page numbers for the pager, with null standing for an ellipsis. With seven pages or
    /// fewer, every page is listed. Otherwise, for 20 pages: on page 3 it yields 1–5, null, 20; on
    /// page 18 it yields 1, null, 16–20; on page 10 it yields 1, null, 9, 10, 11, null, 20. The
    /// thresholds 4 and _totalPages - 3 keep the current page and both its neighbours visible in
    /// every branch.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        const int maxPagesToShow = 7;

        if (_totalPages <= maxPagesToShow)
        {
            for (var page = 1;
                 page <= _totalPages;
                 page++)
            {
                yield return page;
            }

            yield break;
        }

        if (_currentPage <= 4)
        {
            for (var page = 1;
                 page <= 5;
                 page++)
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

            for (var page = _totalPages - 4;
                 page <= _totalPages;
                 page++)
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
    /// Only "Completed", compared case-insensitively, gets the success style; any other value,
    /// including null, gets the danger style.
    /// </summary>
    private static string GetStatusClass(
        string? status)
    {
        if (string.Equals(
                status,
                "Completed",
                StringComparison.OrdinalIgnoreCase))
        {
            return "bg-success text-white";
        }

        return "bg-danger text-white";
    }

    /// <summary>
    /// Only "Refunded", compared case-insensitively, gets the success style; anything else,
    /// including null, gets the warning style.
    /// </summary>
    private static string GetPaymentStatusClass(
        string? status)
    {
        if (string.Equals(
                status,
                "Refunded",
                StringComparison.OrdinalIgnoreCase))
        {
            return "bg-success text-white";
        }

        return "bg-warning text-dark";
    }

    /// <summary>
    /// Formatting is done by the settings service, using the settings fetched at initialisation,
    /// which may be null.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService
            .FormatMoney(
                amount,
                _defaultSetting);
    }

    /// <summary>
    /// A blank id is ignored. The id is escaped because it is placed into a URL path segment.
    /// </summary>
    private void EditSaleReturn(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return;
        }

        Navigation.NavigateTo(
            $"/sale-return/edit/{Uri.EscapeDataString(localId)}");
    }

    /// <summary>
    /// The in-progress id is set before the confirmation prompt, so the row stays disabled while
    /// the dialog is open and a second click is ignored. The finally block clears it on every path:
    /// cancel, failure, success or exception.
    /// </summary>
    private async Task DeleteSaleReturnAsync(
        string localId)
    {
        if (!string.IsNullOrWhiteSpace(_deletingLocalId))
        {
            return;
        }

        _deletingLocalId = localId;

        try
        {
            // Calls a JavaScript function that must be defined on the page and return a boolean; a
            // false result ends the method without deleting.
            var confirmed =
                await JS.InvokeAsync<bool>(
                    "mirelinSale.confirmDelete");

            if (!confirmed)
            {
                return;
            }

            var result =
                await SaleReturnDeleteLocalService
                    .DeleteAsync(localId);

            // When the service reports failure, its own message is shown in the error toast, and
            // the list is not reloaded.
            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Sale Return",
                    "sale-return");

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Sale Return has been deleted.",
                "Deleted!",
                "sale-return");

            // Reloads the same page and search, so the removed row disappears and the totals
            // update.
            await LoadAsync();
        }
        catch
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the Sale Return.",
                "Error!",
                "sale-return");
        }
        finally
        {
            _deletingLocalId = null;
        }
    }

    /// <summary>
    /// Same guard and escaping as EditSaleReturn, but it opens the print page.
    /// </summary>
    private void PrintSaleReturn(string localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
        {
            return;
        }

        Navigation.NavigateTo(
            $"/sale-return/print/{Uri.EscapeDataString(localId)}");
    }

    /// <summary>
    /// Renders the whole page by hand. Sequence numbers are fixed per call site and grouped by
    /// section: 0–2 title, 10–15 header, 20–23 card, 30–57 toolbar, 60 spinner, 70–84 table, 90–116
    /// row, 120–145 actions, 150–179 footer. Blazor compares them between renders, so a number must
    /// not change from one render to the next. Numbers inside loops repeat on each pass.
    /// </summary>
    protected override void BuildRenderTree(
        RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(
            1,
            "ChildContent",
            (RenderFragment)(title =>
                title.AddContent(2, "Sale Return List")));
        builder.CloseComponent();

        RenderHeader(builder);

        builder.OpenElement(20, "div");
        builder.AddAttribute(
            21,
            "class",
            "card mt-4 border border-secondary rounded");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "card-body");

        RenderToolbar(builder);

        // While loading, the table and footer are replaced by the spinner, so the pager cannot be
        // clicked during a request.
        if (_loading)
        {
            builder.AddMarkupContent(
                60,
                "<div class=\"d-flex justify-content-center py-5\">" +
                "<div class=\"spinner-border text-primary\" role=\"status\"></div>" +
                "</div>");
        }
        else
        {
            RenderTable(builder);
            RenderFooter(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(
        RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "div");
        builder.AddAttribute(
            11,
            "class",
            "card bg-light-info shadow-none position-relative overflow-hidden mb-4");

        // The error alert is drawn inside the header card, above the title.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "alert alert-danger mb-0");
            builder.AddContent(14, _error);
            builder.CloseElement();
        }

        builder.AddMarkupContent(
            15,
            "<div class=\"card-body px-4 py-3\">" +
            "<div class=\"d-flex justify-content-between align-items-center flex-wrap gap-2\">" +
            "<div>" +
            "<h4 class=\"fw-semibold mb-2\">Sale Return List</h4>" +
            "<nav aria-label=\"breadcrumb\">" +
            "<ol class=\"breadcrumb mb-0\">" +
            "<li class=\"breadcrumb-item\"><span class=\"text-muted\">Sale Returns</span></li>" +
            "<li class=\"breadcrumb-item active\">Index</li>" +
            "</ol>" +
            "</nav>" +
            "</div>" +
            "</div>" +
            "</div>");

        builder.CloseElement();
    }

    private void RenderToolbar(
        RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "row align-items-center mb-3 gy-2");

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "col-12 col-md-6");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "d-flex align-items-center gap-1");

        builder.AddMarkupContent(
            36,
            "<span class=\"text-uppercase\">Show</span>");

        builder.OpenElement(37, "select");
        builder.AddAttribute(38, "class", "form-select form-select-sm");
        builder.AddAttribute(39, "style", "width:auto;");
        // Setting value from _pageSize makes the dropdown show the current size after each render.
        builder.AddAttribute(40, "value", _pageSize);
        builder.AddAttribute(
            41,
            "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                PageSizeChanged));

        // These options must match the sizes that PageSizeChanged accepts; any other value would
        // be ignored when chosen.
        foreach (var size in new[] { 10, 25, 50, 100 })
        {
            builder.OpenElement(42, "option");
            builder.AddAttribute(43, "value", size.ToString());
            builder.AddContent(44, size.ToString());
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.AddMarkupContent(
            45,
            "<span class=\"text-uppercase\">Entries</span>");

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "col-12 col-md-6");

        builder.OpenElement(48, "div");
        builder.AddAttribute(
            49,
            "class",
            "d-flex justify-content-md-end align-items-center gap-2");

        builder.AddMarkupContent(
            50,
            "<label for=\"saleReturnSearch\" class=\"mb-0 text-uppercase\">Search:</label>");

        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "id", "saleReturnSearch");
        builder.AddAttribute(53, "type", "search");
        builder.AddAttribute(54, "class", "form-control form-control-sm");
        builder.AddAttribute(55, "style", "max-width:250px;");
        // Setting the box's value from _search keeps the input and the field in step across
        // renders.
        builder.AddAttribute(56, "value", _search);
        builder.AddAttribute(
            57,
            "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                SearchChanged));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTable(
        RenderTreeBuilder builder)
    {
        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "table-responsive");

        builder.OpenElement(72, "table");
        builder.AddAttribute(
            73,
            "class",
            "table border table-striped table-bordered text-nowrap align-middle");

        builder.OpenElement(74, "thead");
        builder.OpenElement(75, "tr");

        // Eight data columns. The empty-state colspan of 8, or 9 with actions, and the cells
        // written by RenderRow must match this count.
        var headers = new[]
        {
            "Return Date",
            "Return By",
            "Customer",
            "Store",
            "Status",
            "Grand Total",
            "Paid",
            "Payment Status"
        };

        foreach (var header in headers)
        {
            builder.OpenElement(76, "th");
            builder.AddContent(77, header);
            builder.CloseElement();
        }

        if (ShowActions)
        {
            builder.AddMarkupContent(
                78,
                "<th style=\"width:80px;\">Action</th>");
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(79, "tbody");

        // With no items, a single full-width row holds the message so the table keeps its shape.
        if (_items.Count == 0)
        {
            builder.OpenElement(80, "tr");
            builder.OpenElement(81, "td");
            builder.AddAttribute(82, "colspan", ShowActions ? 9 : 8);
            builder.AddAttribute(83, "class", "text-center text-muted py-4");
            builder.AddContent(84, "No sale returns found.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (var item in _items)
            {
                RenderRow(builder, item);
            }
        }

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRow(
        RenderTreeBuilder builder,
        SaleReturnListItem item)
    {
        builder.OpenElement(90, "tr");

        builder.OpenElement(91, "td");
        // Custom format with day first. In .NET custom formats, "/" is replaced by the current
        // culture's date separator.
        builder.AddContent(92, item.ReturnDate.ToString("dd/MM/yyyy"));
        builder.CloseElement();

        builder.OpenElement(93, "td");
        // A blank or missing name is shown as "N/A".
        builder.AddContent(
            94,
            string.IsNullOrWhiteSpace(item.ReturnPersonName)
                ? "N/A"
                : item.ReturnPersonName);
        builder.CloseElement();

        builder.OpenElement(95, "td");
        builder.OpenElement(96, "div");
        builder.OpenElement(97, "strong");
        builder.AddContent(98, item.CustomerName);
        builder.CloseElement();

        // The phone appears on a second, muted line only when it is non-blank.
        if (!string.IsNullOrWhiteSpace(item.CustomerPhone))
        {
            builder.AddMarkupContent(99, "<br>");
            builder.OpenElement(100, "small");
            builder.AddAttribute(101, "class", "text-muted");
            builder.AddContent(102, item.CustomerPhone);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(103, "td");
        builder.AddContent(104, item.StoreName);
        builder.CloseElement();

        builder.OpenElement(105, "td");
        builder.OpenElement(106, "span");
        builder.AddAttribute(
            107,
            "class",
            "badge fw-semibold py-1 " + GetStatusClass(item.Status));
        builder.AddContent(108, item.Status);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(109, "td");
        builder.AddContent(110, FormatMoney(item.TotalRefund));
        builder.CloseElement();

        builder.OpenElement(111, "td");
        builder.AddContent(112, FormatMoney(item.PaidAmount));
        builder.CloseElement();

        builder.OpenElement(113, "td");
        builder.OpenElement(114, "span");
        builder.AddAttribute(
            115,
            "class",
            "badge fw-semibold py-1 " + GetPaymentStatusClass(item.PaymentStatus));
        builder.AddContent(116, item.PaymentStatus);
        builder.CloseElement();
        builder.CloseElement();

        // The action cell is added only when the header has the Action column, which keeps every
        // row's cell count equal to the header's.
        if (ShowActions)
        {
            RenderActions(builder, item);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Each menu entry is shown only with its own permission. RenderRow calls this only when
    /// ShowActions is true, so at least one entry appears. The toggle button is static markup
    /// opened by Bootstrap's data-bs-toggle, not by a Blazor handler.
    /// </summary>
    private void RenderActions(
        RenderTreeBuilder builder,
        SaleReturnListItem item)
    {
        const string itemClass =
            "dropdown-item d-flex align-items-center gap-3";

        builder.OpenElement(120, "td");
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "dropdown dropstart");

        builder.AddMarkupContent(
            123,
            "<button type=\"button\" class=\"btn btn-sm border-0 bg-transparent\" " +
            "data-bs-toggle=\"dropdown\" data-bs-boundary=\"viewport\" " +
            "aria-expanded=\"false\" title=\"Actions\">" +
            "<i class=\"ti ti-dots-vertical fs-5\"></i>" +
            "</button>");

        builder.OpenElement(124, "ul");
        builder.AddAttribute(125, "class", "dropdown-menu");

        if (CanEdit)
        {
            builder.OpenElement(126, "li");
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "type", "button");
            builder.AddAttribute(129, "class", itemClass);
            builder.AddAttribute(
                130,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => EditSaleReturn(item.LocalId)));
            builder.AddMarkupContent(
                131,
                "<i class=\"ti ti-edit fs-4\"></i> Edit");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (CanPrint)
        {
            builder.OpenElement(132, "li");
            builder.OpenElement(133, "button");
            builder.AddAttribute(134, "type", "button");
            builder.AddAttribute(135, "class", itemClass);
            builder.AddAttribute(
                136,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => PrintSaleReturn(item.LocalId)));
            builder.AddMarkupContent(
                137,
                "<i class=\"ti ti-printer fs-4\"></i> Print");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (CanDelete)
        {
            // True only for the row whose delete is in progress, so other rows' delete buttons
            // stay active and labelled normally.
            var isDeleting = _deletingLocalId == item.LocalId;

            builder.OpenElement(138, "li");
            builder.OpenElement(139, "button");
            builder.AddAttribute(140, "type", "button");
            builder.AddAttribute(141, "class", itemClass + " text-danger");
            // Blazor writes a boolean attribute only when it is true, so the button is disabled
            // just during that row's delete.
            builder.AddAttribute(142, "disabled", isDeleting);
            builder.AddAttribute(
                143,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => DeleteSaleReturnAsync(item.LocalId)));
            builder.AddMarkupContent(
                144,
                "<i class=\"ti ti-trash fs-4\"></i> ");
            builder.AddContent(
                145,
                isDeleting ? "Deleting..." : "Delete");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFooter(
        RenderTreeBuilder builder)
    {
        builder.OpenElement(150, "div");
        builder.AddAttribute(
            151,
            "class",
            "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");

        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "text-muted");
        builder.AddContent(154, EntriesInfo);
        builder.CloseElement();

        // The pager is drawn only when there is more than one page; the entries text is always
        // shown.
        if (_totalPages > 1)
        {
            builder.OpenElement(155, "nav");
            builder.OpenElement(156, "ul");
            builder.AddAttribute(157, "class", "pagination pagination-sm mb-0");

            builder.OpenElement(158, "li");
            // The "disabled" class only styles the item; GoToPageAsync rejects page 0 itself.
            builder.AddAttribute(
                159,
                "class",
                "page-item " + (_currentPage <= 1 ? "disabled" : ""));
            builder.OpenElement(160, "button");
            builder.AddAttribute(161, "type", "button");
            builder.AddAttribute(162, "class", "page-link");
            builder.AddAttribute(
                163,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => GoToPageAsync(_currentPage - 1)));
            builder.AddContent(164, "Previous");
            builder.CloseElement();
            builder.CloseElement();

            foreach (var page in GetVisiblePages())
            {
                if (page.HasValue)
                {
                    // Copying the value lets each button's lambda capture its own page number.
                    var number = page.Value;

                    builder.OpenElement(165, "li");
                    builder.AddAttribute(
                        166,
                        "class",
                        "page-item " + (number == _currentPage ? "active" : ""));
                    builder.OpenElement(167, "button");
                    builder.AddAttribute(168, "type", "button");
                    builder.AddAttribute(169, "class", "page-link");
                    builder.AddAttribute(
                        170,
                        "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(
                            this,
                            () => GoToPageAsync(number)));
                    builder.AddContent(171, number);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // A null from GetVisiblePages becomes a non-clickable ellipsis item.
                    builder.AddMarkupContent(
                        172,
                        "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                }
            }

            builder.OpenElement(173, "li");
            builder.AddAttribute(
                174,
                "class",
                "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
            // On the last page, _currentPage + 1 is beyond _totalPages, so GoToPageAsync ignores
            // the click.
            builder.OpenElement(175, "button");
            builder.AddAttribute(176, "type", "button");
            builder.AddAttribute(177, "class", "page-link");
            builder.AddAttribute(
                178,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => GoToPageAsync(_currentPage + 1)));
            builder.AddContent(179, "Next");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
