/*
 * Shows a searchable, paged list of expenses from a local expense service, with access gated by
 * the auth session's roles and permissions. On start it loads the default settings used for money
 * formatting, then the first page. Search, page-size and page changes set the page and call
 * LoadAsync, whose version counter lets only the newest load write results. Delete asks for
 * confirmation through JavaScript, calls the service, shows a toast and reloads. The markup is
 * built by hand in BuildRenderTree, split into header, toolbar, table and footer regions.
 */
using System.Collections.Generic;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Expense;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Expense;
using Mirelin.Maui.Services.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Mirelin.Maui.Components.Pages.Expense;

/// <summary>
/// Serves this component at /expenses; the create and edit actions below navigate to the singular
/// /expense/... paths.
/// </summary>
[Route("/expenses")]
public class Expenses : ComponentBase
{
    /// <summary>
    /// Page sizes offered in the Show select; the initial _pageSize of 10 matches the first entry,
    /// but PageSizeChanged accepts any integer the select sends.
    /// </summary>
    private static readonly int[] PageSizeOptions = { 10, 25, 50, 100 };
    /// <summary>
    /// Header order must match the cell order written per row in RenderTable, and the five entries
    /// are also assumed by the empty-row colspan of 5 or 6.
    /// </summary>
    private static readonly string[] ColumnTitles = { "Expense Title", "Amount", "Expense Date", "Payment Method", "Created By" };

    private bool _loading = true;
    /// <summary>
    /// Raised by each LoadAsync call; a load whose captured number no longer matches has been
    /// overtaken and discards its results.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _search = string.Empty;
    /// <summary>
    /// Non-null while a delete is in progress; it blocks a second delete and disables that row's
    /// delete button.
    /// </summary>
    private string? _deletingLocalId;
    private List<ExpenseListItem> _items = new();
    private int _pageSize = 10;
    private int _currentPage = 1;
    /// <summary>
    /// Starts at 1 so the pager stays hidden until a load reports more pages.
    /// </summary>
    private int _totalPages = 1;
    private int _totalRecords;
    /// <summary>
    /// Matching-row count for the current search, while _totalRecords is the unfiltered count;
    /// EntriesInfo compares the two.
    /// </summary>
    private int _filteredRecords;
    /// <summary>
    /// Stays null when the user cannot view; it is passed as is to FormatMoney.
    /// </summary>
    private LocalDefaultSetting? _defaultSetting;

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private ExpenseLocalService ExpenseLocalService { get; set; } = default!;

    /// <summary>
    /// The Admin role grants all four rights; anyone else needs the named permission. These are
    /// re-evaluated on each access, so every render reflects the current session.
    /// </summary>
    private bool CanView => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewExpenses");
    private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateExpenses");
    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditExpenses");
    private bool CanDelete => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanDeleteExpenses");
    private bool ShowActions => CanEdit || CanDelete;

    /// <summary>
    /// Without view permission it sets the error, clears the spinner and makes no service call, so
    /// the empty table shows under the error.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!CanView)
        {
            _error = "You do not have permission to view Expenses.";
            _loading = false;
            return;
        }

        // Settings load before the first page so amounts are formatted with them on the first
        // render that shows rows.
        _defaultSetting = await DefaultSettingLocalService.GetAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (!CanView) return;
        // Example: typing "a" then "ab" starts loads 1 and 2; if load 1 finishes last, version 1
        // differs from 2 and its rows are dropped.
        var version = ++_loadVersion;
        _loading = true;
        try
        {
            var result = await ExpenseLocalService.GetPagedListAsync(_currentPage, _pageSize, _search);
            // Only the newest load may replace the list and counters.
            if (version != _loadVersion) return;
            _items = result.Items;
            // The page comes from the result rather than the request, so whatever page the service
            // reports becomes current.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
            _error = string.Empty;
        }
        catch
        {
            // A failed load keeps the previous rows and counters and shows the error above them.
            if (version == _loadVersion) _error = "Unable to load Expenses.";
        }
        finally
        {
            // An overtaken load leaves the spinner on, since the newer load will clear it.
            if (version == _loadVersion) _loading = false;
        }
    }

    private void CreateExpense()
    {
        if (CanCreate)
        {
            Navigation.NavigateTo("/expense/new");
        }
    }

    private void EditExpense(string localId)
    {
        if (CanEdit && !string.IsNullOrWhiteSpace(localId))
        {
            // The id is escaped so any characters in it stay inside one path segment.
            Navigation.NavigateTo($"/expense/edit/{Uri.EscapeDataString(localId)}");
        }
    }

    private async Task DeleteExpenseAsync(string localId)
    {
        // Only one delete runs at a time; clicks while another is in progress are ignored.
        if (!CanDelete || _deletingLocalId is not null)
        {
            return;
        }

        // The JavaScript function returns whether the user confirmed; on cancel nothing changes.
        var confirmed = await JS.InvokeAsync<bool>("mirelinSale.confirmDelete");
        if (!confirmed)
        {
            return;
        }

        // Set only after confirmation, so a cancelled dialog never disables a button.
        _deletingLocalId = localId;

        try
        {
            var result = await ExpenseLocalService.DeleteAsync(localId);
            if (!result.Success)
            {
                // Shows the service's own message; returning here skips the reload, and finally
                // still clears the in-progress id.
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "expense");
                return;
            }

            await JS.InvokeVoidAsync("mirelinToast.success", "Expense has been deleted.", "Deleted!", "expense");
            // Reloads so rows, counts and page total reflect the removal, using the page the
            // service returns.
            await LoadAsync();
        }
        catch
        {
            // Reached if the service call or one of the toast calls throws; LoadAsync handles its
            // own errors.
            await JS.InvokeVoidAsync("mirelinToast.error", "There was an issue deleting the Expense.", "Error!", "expense");
        }
        finally
        {
            // Cleared on every path, including early returns and exceptions, so deletes are not
            // left blocked.
            _deletingLocalId = null;
        }
    }

    private async Task SearchChanged(ChangeEventArgs args)
    {
        // A null input value becomes an empty search.
        _search = args.Value?.ToString() ?? string.Empty;
        // Back to page 1 because the filtered set may have fewer pages than the current page
        // number.
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // Unparseable values are ignored, keeping the current size and page.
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
        // Previous on page 1 and Next on the last page land here and do nothing.
        if (page < 1 || page > _totalPages)
        {
            return;
        }

        _currentPage = page;
        await LoadAsync();
    }

    /// <summary>
    /// Example: page 3, size 10, 25 matches gives from 21 and to min(30, 25) = 25, so "Showing 21
    /// to 25 of 25 entries"; the "filtered from" suffix is added only when a search is set and the
    /// counts differ.
    /// </summary>
    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            var from = ((_currentPage - 1) * _pageSize) + 1;
            var to = Math.Min(_currentPage * _pageSize, _filteredRecords);
            var info = $"Showing {from} to {to} of {_filteredRecords} entries";

            return string.IsNullOrWhiteSpace(_search) || _filteredRecords == _totalRecords
                ? info
                : $"{info} (filtered from {_totalRecords} total entries)";
        }
    }

    /// <summary>
    /// Yields page numbers with null marking an ellipsis. With 7 or fewer pages all are listed.
    /// Otherwise with 20 pages: page 10 gives 1, null, 9, 10, 11, null, 20; page 3 gives 1, 2, 3,
    /// 4, null, 20, since 3 &gt; 3 fails.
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

        // The window is clamped to 2 to _totalPages - 1 so it never repeats the first or last page
        // yielded around it.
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

    private string FormatMoney(decimal value)
    {
        // Formatting is delegated to the settings service with the settings loaded at start, which
        // may be null.
        return DefaultSettingLocalService.FormatMoney(value, _defaultSetting);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers here are fixed per call site; each helper opens its own region so its
        // numbering can restart at 0 without clashing.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Expenses")));
        builder.CloseComponent();

        RenderHeader(builder);

        // The error banner sits above the card; the toolbar and table still render beneath it.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "alert alert-danger");
            builder.AddContent(22, _error);
            builder.CloseElement();
        }

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card mt-4 border border-secondary rounded");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "card-body");

        RenderToolbar(builder);

        // While loading, the spinner replaces both the table and the footer.
        if (_loading)
        {
            builder.AddMarkupContent(34, "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
        }
        else
        {
            RenderTable(builder);
            RenderFooter(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenRegion(100);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body px-4 py-3");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(6, "<div><h4 class=\"fw-semibold mb-2\">Expenses</h4>"
            + "<nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\">"
            + "<li class=\"breadcrumb-item\"><span class=\"text-muted\">Expenses</span></li>"
            + "<li class=\"breadcrumb-item active\">Index</li></ol></nav></div>");

        if (CanCreate)
        {
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            // The button appears only with create rights, and CreateExpense checks the same right
            // again.
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateExpense));
            builder.AddMarkupContent(11, "<span class=\"me-2\"><i class=\"ti ti-circle-plus fs-5\"></i></span> Add Expense");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenRegion(200);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row align-items-center mb-3 gy-2");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-12 col-md-6");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center gap-1");
        builder.AddMarkupContent(6, "<span>Show</span> ");
        builder.OpenElement(7, "select");
        builder.AddAttribute(8, "class", "form-select form-select-sm");
        builder.AddAttribute(9, "style", "width:auto;");
        // Binds the select's shown value to the current page size on every render.
        builder.AddAttribute(10, "value", _pageSize);
        builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged));
        foreach (var option in PageSizeOptions)
        {
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", option.ToString());
            builder.AddContent(14, option.ToString());
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(15, " <span>Entries</span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col-12 col-md-6");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "d-flex justify-content-md-end align-items-center gap-2");
        builder.AddMarkupContent(20, "<label class=\"mb-0\">Search:</label> ");
        builder.OpenElement(21, "input");
        builder.AddAttribute(22, "type", "search");
        builder.AddAttribute(23, "class", "form-control form-control-sm");
        builder.AddAttribute(24, "style", "max-width:250px;");
        builder.AddAttribute(25, "value", _search);
        // Fires on each keystroke, so every character starts a load; the version counter keeps
        // only the latest.
        builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenRegion(300);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-responsive");
        builder.OpenElement(2, "table");
        builder.AddAttribute(3, "class", "table border table-striped table-bordered text-nowrap align-middle");

        builder.OpenElement(4, "thead");
        builder.OpenElement(5, "tr");
        foreach (var columnTitle in ColumnTitles)
        {
            builder.OpenElement(6, "th");
            builder.AddContent(7, columnTitle);
            builder.CloseElement();
        }
        if (ShowActions)
        {
            builder.AddMarkupContent(8, "<th>Actions</th>");
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "tbody");
        if (_items.Count == 0)
        {
            builder.OpenElement(10, "tr");
            builder.OpenElement(11, "td");
            // Spans all columns: the five titles plus Actions when shown.
            builder.AddAttribute(12, "colspan", ShowActions ? 6 : 5);
            builder.AddAttribute(13, "class", "text-center text-muted py-4");
            builder.AddContent(14, "No Expenses found.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (var item in _items)
            {
                builder.OpenElement(15, "tr");

                builder.OpenElement(16, "td");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "d-flex align-items-center gap-2");
                builder.OpenElement(19, "span");
                builder.AddContent(20, item.ExpenseTitle);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(21, "td");
                builder.AddContent(22, FormatMoney(item.Amount));
                builder.CloseElement();

                builder.OpenElement(23, "td");
                // Fixed day/month/year pattern; the "/" is replaced by the current culture's date
                // separator.
                builder.AddContent(24, item.ExpenseDate.ToString("dd/MM/yyyy"));
                builder.CloseElement();

                builder.OpenElement(25, "td");
                builder.AddContent(26, item.PaymentMethod);
                builder.CloseElement();

                builder.OpenElement(27, "td");
                // Shows "N/A" when no creator name is stored.
                builder.AddContent(28, string.IsNullOrWhiteSpace(item.AddedByName) ? "N/A" : item.AddedByName);
                builder.CloseElement();

                if (ShowActions)
                {
                    builder.OpenElement(29, "td");
                    builder.OpenElement(30, "div");
                    builder.AddAttribute(31, "class", "d-flex gap-2 align-items-center");

                    if (CanEdit)
                    {
                        builder.OpenElement(32, "button");
                        builder.AddAttribute(33, "type", "button");
                        builder.AddAttribute(34, "class", "btn border-0 bg-transparent p-0 text-info");
                        builder.AddAttribute(35, "title", "Edit");
                        // The lambda captures this row's item, so each button edits its own
                        // expense.
                        builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditExpense(item.LocalId)));
                        builder.AddMarkupContent(37, "<i class=\"ti ti-edit fs-5\"></i>");
                        builder.CloseElement();
                    }

                    if (CanDelete)
                    {
                        builder.OpenElement(38, "button");
                        builder.AddAttribute(39, "type", "button");
                        builder.AddAttribute(40, "class", "btn border-0 bg-transparent p-0 text-danger");
                        builder.AddAttribute(41, "title", "Delete");
                        // Disables only the row being deleted; other rows stay clickable, but
                        // DeleteExpenseAsync returns early while a delete is in progress.
                        builder.AddAttribute(42, "disabled", _deletingLocalId == item.LocalId);
                        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteExpenseAsync(item.LocalId)));
                        builder.AddMarkupContent(44, "<i class=\"ti ti-trash fs-5\"></i>");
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
        builder.CloseRegion();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenRegion(400);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "text-muted");
        builder.AddContent(4, EntriesInfo);
        builder.CloseElement();

        // The pager is drawn only when there is more than one page; the entries text always shows.
        if (_totalPages > 1)
        {
            builder.OpenElement(5, "ul");
            builder.AddAttribute(6, "class", "pagination pagination-sm mb-0");

            builder.OpenElement(7, "li");
            // On page 1 this item is only styled as disabled; clicking still calls GoToPageAsync
            // with 0, which its bounds check rejects.
            builder.AddAttribute(8, "class", "page-item " + (_currentPage <= 1 ? "disabled" : ""));
            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "button");
            builder.AddAttribute(11, "class", "page-link");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage - 1)));
            builder.AddContent(13, "Previous");
            builder.CloseElement();
            builder.CloseElement();

            foreach (var page in GetVisiblePages())
            {
                if (page is int number)
                {
                    builder.OpenElement(14, "li");
                    builder.AddAttribute(15, "class", "page-item " + (number == _currentPage ? "active" : ""));
                    builder.OpenElement(16, "button");
                    builder.AddAttribute(17, "type", "button");
                    builder.AddAttribute(18, "class", "page-link");
                    // The pattern variable is scoped to this iteration, so each button carries its
                    // own page number.
                    builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(number)));
                    builder.AddContent(20, number);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(21, "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                }
            }

            builder.OpenElement(22, "li");
            // On the last page, a click asks for _totalPages + 1, which GoToPageAsync rejects.
            builder.AddAttribute(23, "class", "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "type", "button");
            builder.AddAttribute(26, "class", "page-link");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_currentPage + 1)));
            builder.AddContent(28, "Next");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }
}
