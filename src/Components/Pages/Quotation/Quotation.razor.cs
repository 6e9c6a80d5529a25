/*
 * Renders a quotation list page with search, page-size choice, numbered paging and per-row print,
 * edit and delete actions, each gated by the signed-in user's role or permissions. On start it
 * checks view permission, loads the default settings used for money formatting, then calls
 * LoadAsync. Every later change (search text, page size, page click, successful delete) updates
 * the paging fields and calls LoadAsync again, which replaces the rows and counts from the paged
 * query. A version counter lets only the newest load change state, and _deletingLocalId locks the
 * delete buttons while a delete is running. The markup is built by hand in BuildRenderTree from
 * these fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Quotation;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Quotation;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Quotation;

/// <summary>
/// Both routes render this same component, with the same state and the same behaviour.
/// </summary>
[Route("/quotations")]
[Route("/quotation")]
public class Quotation : ComponentBase
{
    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;

    [Inject]
    private QuotationLocalService QuotationLocalService { get; set; } = default!;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private QuotationDeleteLocalService QuotationDeleteLocalService { get; set; } = default!;
    /// <summary>
    /// Starts as true so the first render shows the spinner instead of an empty table while the
    /// first load is still running.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Raised once per LoadAsync call; a load whose captured number no longer matches has been
    /// replaced by a newer one, so its result is thrown away.
    /// </summary>
    private int _loadVersion;

    private string _error = string.Empty;

    private string _search = string.Empty;

    /// <summary>
    /// Holds the id of the row being deleted. While it is not blank, DeleteQuotationAsync refuses
    /// to start another delete and the render disables the delete buttons.
    /// </summary>
    private string? _deletingLocalId = null;

    /// <summary>
    /// Admin gets every flag below; other users need the matching permission name. These are
    /// computed on each read, so every render checks the session again.
    /// </summary>
    private bool CanView =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanViewQuotation");

    private bool CanCreate =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanCreateQuotation");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanEditQuotation");

    private bool CanDelete =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanDeleteQuotation");

    /// <summary>
    /// Decides whether the Actions header and cells are rendered. It also sets the empty-row
    /// colspan to 7 or 6.
    /// </summary>
    private bool ShowActions =>
        CanPrint || CanEdit || CanDelete;

    private bool CanPrint =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission(
            "CanPrintQuotation");

    /// <summary>
    /// Replaced as a whole on each successful load and kept as it was when a load fails.
    /// </summary>
    private List<QuotationListItem> _items = [];

    /// <summary>
    /// Only 10, 25, 50 or 100 are accepted, through PageSizeChanged, and the value is bound back to
    /// the page-size select.
    /// </summary>
    private int _pageSize = 10;

    /// <summary>
    /// One-based. After each load it is overwritten with the page the service reports, not the page
    /// that was asked for.
    /// </summary>
    private int _currentPage = 1;

    private int _totalPages = 1;

    /// <summary>
    /// Record count without the search filter. EntriesInfo compares it with _filteredRecords to
    /// decide on the "filtered from" suffix.
    /// </summary>
    private int _totalRecords;

    /// <summary>
    /// Record count after the search filter. StartEntry, EndEntry and EntriesInfo all depend on it.
    /// </summary>
    private int _filteredRecords;

    /// <summary>
    /// Stays null until OnInitializedAsync fetches it. FormatMoney passes it through as it is.
    /// </summary>
    private LocalDefaultSetting? _defaultSetting;

    protected override async Task OnInitializedAsync()
    {
        // Without view permission the page shows only the error. Settings and data are never
        // fetched, and clearing _loading removes the spinner.
        if (!CanView)
        {
            _error =
                "You do not have permission to view Quotations.";

            _loading = false;
            return;
        }

        // Fetched before the first load so that money in the first rendered rows is already
        // formatted with these settings.
        _defaultSetting =
            await DefaultSettingLocalService.GetAsync();

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Checked again here because the event handlers call LoadAsync directly, not through
        // OnInitializedAsync.
        if (!CanView) return;
        // Example: typing "ab" starts load 1, then "abc" starts load 2. If load 1 finishes later,
        // 1 != 2, so its rows, error and loading flag are all ignored.
        var version = ++_loadVersion;
        _loading = true;
        _error = string.Empty;

        try
        {
            var result =
                await QuotationLocalService
                    .GetPagedListAsync(
                        _currentPage,
                        _pageSize,
                        _search);
            // A stale result returns at once. The finally block still runs, but its version check
            // keeps _loading true for the newer load.
            if (version != _loadVersion) return;

            _items = result.Items;

            // Takes the page from the result instead of keeping the requested one, so the pager
            // shows whatever page the service actually returned.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;

            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
        }
        catch
        {
            // Any exception ends up here. Only the newest load shows the message, and the previous
            // rows stay in _items.
            if (version == _loadVersion) _error =
                "Unable to load Quotations.";
        }
        finally
        {
            // Only the newest load clears the flag, so the spinner stays while a newer request is
            // still pending.
            if (version == _loadVersion) _loading = false;
        }
    }

    /// <summary>
    /// Wired to oninput, so it runs on every keystroke. Overlapping loads are resolved by the
    /// version counter in LoadAsync.
    /// </summary>
    private async Task SearchChanged(
        ChangeEventArgs args)
    {
        _search =
            args.Value?.ToString()
            ?? string.Empty;

        // Goes back to page 1 because the current page number may not exist in the narrower
        // filtered result.
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task PageSizeChanged(
        ChangeEventArgs args)
    {
        // Text that is not a number is ignored and nothing is reloaded.
        if (!int.TryParse(
                args.Value?.ToString(),
                out var pageSize))
            return;

        // Any number other than the four offered sizes falls through the switch without a change
        // or a reload.
        switch (pageSize)
        {
            case 10:
            case 25:
            case 50:
            case 100:
                _pageSize = pageSize;

                // Reset to page 1 because the old page number can be out of range under the new
                // size, for example page 8 of 10-row pages is gone at 100 rows.
                _currentPage = 1;

                await LoadAsync();
                break;
        }
    }

    /// <summary>
    /// Previous and Next pass _currentPage ± 1 even when their item is styled as disabled. These
    /// checks make a click on page 0, on a page past the last or on the current page do nothing, as
    /// does any click during a load.
    /// </summary>
    private async Task GoToPageAsync(
        int page)
    {
        if (_loading
            || page < 1
            || page > _totalPages
            || page == _currentPage)
        {
            return;
        }

        _currentPage = page;

        await LoadAsync();
    }

    /// <summary>
    /// Example: page 3 with size 10 gives ((3 - 1) * 10) + 1 = 21. It is 0 when nothing matches.
    /// </summary>
    private int StartEntry =>
        _filteredRecords == 0
            ? 0
            : ((_currentPage - 1) * _pageSize) + 1;

    /// <summary>
    /// Example: page 3, size 10, 25 filtered records gives Min(30, 25) = 25, so the last page is
    /// not shown as running past the end.
    /// </summary>
    private int EndEntry =>
        _filteredRecords == 0
            ? 0
            : Math.Min(
                _currentPage * _pageSize,
                _filteredRecords);

    private string EntriesInfo
    {
        get
        {
            if (_filteredRecords == 0)
                return "Showing 0 to 0 of 0 entries";

            var result =
                $"Showing {StartEntry} to {EndEntry} "
                + $"of {_filteredRecords} entries";

            // The suffix appears only when a non-blank search actually removed records. Example:
            // "Showing 1 to 10 of 12 entries (filtered from 40 total entries)".
            if (!string.IsNullOrWhiteSpace(_search)
                && _filteredRecords != _totalRecords)
            {
                result +=
                    $" (filtered from {_totalRecords} "
                    + "total entries)";
            }

            return result;
        }
    }

    /// <summary>
    /// Produces at most seven entries, where null marks an ellipsis. With 20 pages: current 2 gives
    /// 1-5, …, 20; current 18 gives 1, …, 16-20; current 10 gives 1, …, 9, 10, 11, …, 20.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        // Seven pages or fewer fit without an ellipsis, so every page number is listed.
        if (_totalPages <= 7)
        {
            for (var page = 1;
                 page <= _totalPages;
                 page++)
            {
                yield return page;
            }

            yield break;
        }

        // Near the start, the first five pages always include the current page, which is at most
        // 4.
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

        // Near the end, the last five pages cover the current page. Example: 20 pages, current 17
        // or higher.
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

        // In the middle, only the current page and its two neighbours are shown between the first
        // and the last page.
        yield return 1;

        yield return null;

        yield return _currentPage - 1;

        yield return _currentPage;

        yield return _currentPage + 1;

        yield return null;

        yield return _totalPages;
    }

    /// <summary>
    /// Only "Approved", in any letter case, gets the green badge. Every other status, null
    /// included, gets the red one.
    /// </summary>
    private static string GetStatusClass(string status)
    {
        return string.Equals(
                status,
                "Approved",
                StringComparison.OrdinalIgnoreCase)
            ? "bg-success text-white"
            : "bg-danger text-white";
    }

    /// <summary>
    /// Formatting follows the default settings loaded at start, or whatever the service does with
    /// null if they are not loaded yet.
    /// </summary>
    private string FormatMoney(decimal amount)
    {
        return DefaultSettingLocalService.FormatMoney(
            amount,
            _defaultSetting);
    }

    private void CreateQuotation()
    {
        Navigation.NavigateTo(
            "/quotation/new");
    }

    /// <summary>
    /// A blank id does nothing. The id is escaped so that any character stays inside one URL path
    /// segment.
    /// </summary>
    private void EditQuotation(
        string? localId)
    {
        if (string.IsNullOrWhiteSpace(localId))
            return;

        Navigation.NavigateTo(
            $"/quotation/edit/{Uri.EscapeDataString(localId)}");
    }

    /// <summary>
    /// Does nothing without delete permission or while another delete is still running.
    /// </summary>
    private async Task DeleteQuotationAsync(
        string? localId)
    {
        if (!CanDelete
            || !string.IsNullOrWhiteSpace(_deletingLocalId))
        {
            return;
        }

        // Set before the confirm dialog so that the row shows a spinner and the action buttons
        // stay disabled while the dialog is open.
        _deletingLocalId = localId;

        try
        {
            // Calls a browser-side confirm helper that returns true when the user agrees.
            // Cancelling returns early, and the finally block still clears the lock.
            var confirmed =
                await JS.InvokeAsync<bool>(
                    "mirelinSale.confirmDelete");

            if (!confirmed)
                return;

            var result =
                await QuotationDeleteLocalService
                    .DeleteAsync(localId);

            // On failure the service's own message is shown as an error toast and the list is not
            // reloaded.
            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "quotation");

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Quotation has been deleted.",
                "Deleted!",
                "quotation");

            // Reloads the current page so the deleted row disappears and the counts and pager are
            // updated.
            await LoadAsync();
        }
        catch
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the Quotation.",
                "Error!",
                "quotation");
        }
        finally
        {
            // Always cleared, whether the delete was cancelled, failed, succeeded or threw, so
            // deletes are never left locked.
            _deletingLocalId = null;
        }
    }

    private void PrintQuotation(
        string? localId)
    {
        // A blank id does nothing, as in EditQuotation.
        if (string.IsNullOrWhiteSpace(localId))
            return;

        Navigation.NavigateTo(
            $"/quotation/print/{Uri.EscapeDataString(localId)}");
    }

    /// <summary>
    /// Writes the page by hand. Each sequence number is fixed to its place in the code and repeats
    /// for each loop item, so the renderer can compare trees; keep new numbers unique per place in
    /// the code.
    /// </summary>
    protected override void BuildRenderTree(
        RenderTreeBuilder builder)
    {
        // PageTitle sets the browser tab title from its child content.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(
            1,
            "ChildContent",
            (RenderFragment)(title => title.AddContent(2, "Quotation List")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(
            4,
            "<style>\n    .actions-col {\n        border-bottom: none !important;\n    }\n</style>\n");

        builder.OpenElement(5, "div");
        builder.AddAttribute(
            6,
            "class",
            "card bg-light-info shadow-none position-relative overflow-hidden mb-4");

        // The error alert sits inside the header card, before the card body, and appears whenever
        // _error is not blank.
        if (!string.IsNullOrWhiteSpace(_error))
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "alert alert-danger mb-0");
            builder.AddContent(9, _error);
            builder.CloseElement();
        }

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body px-4 py-3");

        builder.OpenElement(12, "div");
        builder.AddAttribute(
            13,
            "class",
            "d-flex justify-content-between align-items-center flex-wrap gap-2");

        builder.AddMarkupContent(
            14,
            "<div><h4 class=\"fw-semibold mb-2\">Quotation List</h4>"
            + "<nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\">"
            + "<li class=\"breadcrumb-item\"><span class=\"text-muted\">Quotations</span></li>"
            + "<li class=\"breadcrumb-item active\">Index</li>"
            + "</ol></nav></div>");

        // The Add button is rendered only for users who may create quotations.
        if (CanCreate)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(
                17,
                "class",
                "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(
                18,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    new Action(CreateQuotation)));
            builder.AddMarkupContent(
                19,
                "<span class=\"me-2\"><i class=\"ti ti-circle-plus\"></i></span>\n    Add Quotation\n");
            builder.CloseElement();
        }

        // These close the flex row, the card body and the header card, in that order.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(20, "\n\n");

        builder.OpenElement(21, "div");
        builder.AddAttribute(
            22,
            "class",
            "card mt-4 border border-secondary rounded");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "card-body");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "row align-items-center mb-3 gy-2");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "col-12 col-md-6");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "d-flex align-items-center gap-1");

        builder.AddMarkupContent(31, "<span class=\"text-uppercase\">Show</span>\n");

        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "class", "form-select form-select-sm");
        builder.AddAttribute(34, "style", "width:auto;");
        // Binding the value to _pageSize keeps the selected option in line with the field after
        // each render.
        builder.AddAttribute(35, "value", _pageSize);
        builder.AddAttribute(
            36,
            "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                new Func<ChangeEventArgs, Task>(PageSizeChanged)));

        builder.OpenElement(37, "option");
        builder.AddAttribute(38, "value", "10");
        builder.AddContent(39, "10");
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n");

        builder.OpenElement(41, "option");
        builder.AddAttribute(42, "value", "25");
        builder.AddContent(43, "25");
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n");

        builder.OpenElement(45, "option");
        builder.AddAttribute(46, "value", "50");
        builder.AddContent(47, "50");
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n");

        builder.OpenElement(49, "option");
        builder.AddAttribute(50, "value", "100");
        builder.AddContent(51, "100");
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(52, "\n");
        builder.AddMarkupContent(53, "<span class=\"text-uppercase\">Entries</span>");

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(54, "\n");

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "col-12 col-md-6");

        builder.OpenElement(57, "div");
        builder.AddAttribute(
            58,
            "class",
            "d-flex justify-content-md-end align-items-center gap-2");

        builder.AddMarkupContent(
            59,
            "<label for=\"quotationSearch\" class=\"mb-0 text-uppercase\">Search:</label>\n");

        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "id", "quotationSearch");
        builder.AddAttribute(62, "type", "search");
        builder.AddAttribute(63, "class", "form-control form-control-sm");
        builder.AddAttribute(64, "style", "max-width:250px;");
        // Feeding _search back as the value keeps the box in step with the field across renders.
        builder.AddAttribute(65, "value", _search);
        builder.AddAttribute(
            66,
            "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(
                this,
                new Func<ChangeEventArgs, Task>(SearchChanged)));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // While loading, the spinner replaces the table, the entry count and the pager together.
        if (_loading)
        {
            builder.AddMarkupContent(
                67,
                "<div class=\"d-flex justify-content-center py-5\">"
                + "<div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
        }
        else
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "table-responsive");

            builder.OpenElement(70, "table");
            builder.AddAttribute(
                71,
                "class",
                "table border table-striped table-bordered text-nowrap align-middle");

            builder.OpenElement(72, "thead");
            builder.OpenElement(73, "tr");
            builder.AddMarkupContent(74, "<th>Quotation Date</th>\n");
            builder.AddMarkupContent(75, "<th>Customer</th>\n");
            builder.AddMarkupContent(76, "<th>Store</th>\n");
            builder.AddMarkupContent(77, "<th>Grand Total</th>\n");
            builder.AddMarkupContent(78, "<th>Quotation Status</th>\n");
            builder.AddMarkupContent(79, "<th>Created By</th>");

            if (ShowActions)
            {
                builder.AddMarkupContent(
                    80,
                    "<th class=\"text-center actions-col\">Actions</th>");
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(81, "\n");

            builder.OpenElement(82, "tbody");

            // When there are no rows, one cell spans every column, with 7 columns if the Actions
            // column is shown and 6 if not.
            if (_items.Count == 0)
            {
                builder.OpenElement(83, "tr");
                builder.OpenElement(84, "td");
                builder.AddAttribute(85, "colspan", ShowActions ? 7 : 6);
                builder.AddAttribute(86, "class", "text-center text-muted py-4");
                builder.AddMarkupContent(87, "\n    No quotations found.\n");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                foreach (var item in _items)
                {
                    builder.OpenElement(88, "tr");

                    builder.OpenElement(89, "td");
                    // Dates are always day/month/year, whatever the settings.
                    builder.AddContent(90, item.QuotationDate.ToString("dd/MM/yyyy"));
                    builder.CloseElement();
                    builder.AddMarkupContent(91, "\n");

                    builder.OpenElement(92, "td");
                    builder.AddContent(93, item.CustomerName);
                    builder.CloseElement();
                    builder.AddMarkupContent(94, "\n");

                    builder.OpenElement(95, "td");
                    builder.AddContent(96, item.StoreName);
                    builder.CloseElement();
                    builder.AddMarkupContent(97, "\n");

                    builder.OpenElement(98, "td");
                    builder.AddContent(99, FormatMoney(item.TotalCost));
                    builder.CloseElement();
                    builder.AddMarkupContent(100, "\n");

                    builder.OpenElement(101, "td");
                    builder.OpenElement(102, "span");
                    builder.AddAttribute(
                        103,
                        "class",
                        "badge fw-semibold py-1 " + GetStatusClass(item.QuotationStatus));
                    builder.AddContent(104, item.QuotationStatus);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(105, "\n");

                    builder.OpenElement(106, "td");
                    // A blank creator name is shown as "N/A".
                    builder.AddContent(
                        107,
                        string.IsNullOrWhiteSpace(item.CreatedByName)
                            ? "N/A"
                            : item.CreatedByName);
                    builder.CloseElement();

                    if (ShowActions)
                    {
                        builder.OpenElement(108, "td");
                        builder.AddAttribute(109, "class", "text-center actions-col");

                        builder.OpenElement(110, "div");
                        builder.AddAttribute(
                            111,
                            "class",
                            "d-flex justify-content-center align-items-center gap-2");

                        if (CanPrint)
                        {
                            builder.OpenElement(112, "button");
                            builder.AddAttribute(113, "type", "button");
                            builder.AddAttribute(114, "class", "btn btn-sm btn-link text-success p-1");
                            builder.AddAttribute(115, "title", "Print Quotation");
                            // Print and Edit are disabled only on the row being deleted, while the
                            // delete button below is disabled on every row during any delete.
                            builder.AddAttribute(116, "disabled", _deletingLocalId == item.LocalId);
                            builder.AddAttribute(
                                117,
                                "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(
                                    this,
                                    new Action(() => PrintQuotation(item.LocalId))));
                            builder.AddMarkupContent(118, "<i class=\"ti ti-printer fs-5\"></i>");
                            builder.CloseElement();
                        }

                        if (CanEdit)
                        {
                            builder.OpenElement(119, "button");
                            builder.AddAttribute(120, "type", "button");
                            builder.AddAttribute(121, "class", "btn btn-sm btn-link text-info p-1");
                            builder.AddAttribute(122, "title", "Edit Quotation");
                            builder.AddAttribute(123, "disabled", _deletingLocalId == item.LocalId);
                            builder.AddAttribute(
                                124,
                                "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(
                                    this,
                                    new Action(() => EditQuotation(item.LocalId))));
                            builder.AddMarkupContent(125, "<i class=\"ti ti-edit fs-5\"></i>");
                            builder.CloseElement();
                        }

                        if (CanDelete)
                        {
                            builder.OpenElement(126, "button");
                            builder.AddAttribute(127, "type", "button");
                            builder.AddAttribute(128, "class", "btn btn-sm btn-link text-danger p-1");
                            builder.AddAttribute(129, "title", "Delete Quotation");
                            builder.AddAttribute(
                                130,
                                "disabled",
                                !string.IsNullOrWhiteSpace(_deletingLocalId));
                            builder.AddAttribute(
                                131,
                                "onclick",
                                EventCallback.Factory.Create<MouseEventArgs>(
                                    this,
                                    new Func<Task>(() => DeleteQuotationAsync(item.LocalId))));

                            // The row being deleted shows a small spinner in place of the trash
                            // icon.
                            if (_deletingLocalId == item.LocalId)
                            {
                                builder.AddMarkupContent(
                                    132,
                                    "<span class=\"spinner-border spinner-border-sm\"></span>");
                            }
                            else
                            {
                                builder.AddMarkupContent(
                                    133,
                                    "<i class=\"ti ti-trash fs-5\"></i>");
                            }

                            builder.CloseElement();
                        }

                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    builder.CloseElement();
                }
            }

            // These close the tbody, the table and the responsive wrapper.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(134, "div");
            builder.AddAttribute(
                135,
                "class",
                "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");

            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "text-muted");
            builder.AddContent(138, EntriesInfo);
            builder.CloseElement();

            // The pager appears only when there is more than one page; the entry count is always
            // shown.
            if (_totalPages > 1)
            {
                builder.OpenElement(139, "nav");
                builder.OpenElement(140, "ul");
                builder.AddAttribute(141, "class", "pagination pagination-sm mb-0");

                builder.OpenElement(142, "li");
                // Previous is only styled as disabled on page 1; the click is stopped by
                // GoToPageAsync.
                builder.AddAttribute(
                    143,
                    "class",
                    "page-item " + (_currentPage <= 1 ? "disabled" : ""));
                builder.OpenElement(144, "button");
                builder.AddAttribute(145, "type", "button");
                builder.AddAttribute(146, "class", "page-link");
                builder.AddAttribute(
                    147,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        new Func<Task>(() => GoToPageAsync(_currentPage - 1))));
                builder.AddMarkupContent(148, "\n    Previous\n");
                builder.CloseElement();
                builder.CloseElement();

                // Each loop pass has its own page variable, so each button's handler jumps to its
                // own number.
                foreach (var page in GetVisiblePages())
                {
                    if (page.HasValue)
                    {
                        builder.OpenElement(149, "li");
                        builder.AddAttribute(
                            150,
                            "class",
                            "page-item " + (page.Value == _currentPage ? "active" : ""));
                        builder.OpenElement(151, "button");
                        builder.AddAttribute(152, "type", "button");
                        builder.AddAttribute(153, "class", "page-link");
                        builder.AddAttribute(
                            154,
                            "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(
                                this,
                                new Func<Task>(() => GoToPageAsync(page.Value))));
                        builder.AddContent(155, page.Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    else
                    {
                        // Ellipsis items are plain text with no click handler.
                        builder.AddMarkupContent(
                            156,
                            "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>");
                    }
                }

                builder.OpenElement(157, "li");
                // Next is styled as disabled on the last page, and GoToPageAsync ignores a click
                // past it.
                builder.AddAttribute(
                    158,
                    "class",
                    "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
                builder.OpenElement(159, "button");
                builder.AddAttribute(160, "type", "button");
                builder.AddAttribute(161, "class", "page-link");
                builder.AddAttribute(
                    162,
                    "onclick",
                    EventCallback.Factory.Create<MouseEventArgs>(
                        this,
                        new Func<Task>(() => GoToPageAsync(_currentPage + 1))));
                builder.AddMarkupContent(163, "\n    Next\n");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the pager and count container inside the non-loading branch.
            builder.CloseElement();
        }

        // These close the list card's body and the list card itself.
        builder.CloseElement();
        builder.CloseElement();
    }
}
