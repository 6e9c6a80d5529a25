/*
 * Renders the category list page at "/categories": a searchable, paged table of categories loaded
 * from CategoryLocalService, with add, edit and delete actions gated by the user's role or
 * permissions. On start-up the component checks view permission, reads whether the customer bonus
 * column is enabled, then calls LoadAsync. The search box, page-size selector and pager change
 * _search, _pageSize or _currentPage and call LoadAsync again. LoadAsync stamps each call with
 * _loadVersion so that only the newest request may update the list, the error text and the
 * spinner. The markup is built by hand in BuildRenderTree and its Render helpers from the fields
 * that LoadAsync fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Category;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Category;

[Route("/categories")]
public class Categories : ComponentBase
{
    /// <summary>
    /// Holds the ServerId of the category being deleted, and is null otherwise. While it is set,
    /// further delete clicks are ignored and that row's delete button is disabled.
    /// </summary>
    private int? _deletingServerId;

    /// <summary>
    /// Unfiltered total from the last load. EntriesInfo compares it with _filteredRecords to decide
    /// whether to add the "filtered from" note.
    /// </summary>
    private int _totalRecords;
    private int _filteredRecords;
    /// <summary>
    /// Controls whether the Bonus % header and cells are rendered, so both must read the same flag
    /// to keep the columns aligned.
    /// </summary>
    private bool _bonusEnabled;

    /// <summary>
    /// Starts true so the spinner shows until the first load finishes, or until initialisation
    /// finds the user may not view the page.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Incremented by every LoadAsync call; a call whose captured number no longer matches has been
    /// overtaken by a newer one and must not touch the page state.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _search = string.Empty;
    private int _pageSize = 10;
    private int _currentPage = 1;
    private int _totalPages = 1;
    private List<CategoryListItem> _items = new List<CategoryListItem>();

    [Inject]
    private IJSRuntime JS { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; }

    [Inject]
    private AuthSession AuthSession { get; set; }

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; }

    [Inject]
    private CategoryLocalService CategoryLocalService { get; set; }

    /// <summary>
    /// Each permission check passes for the "Admin" role or for the matching named permission, so
    /// admins need no explicit permission.
    /// </summary>
    private bool CanView =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanViewCategories");

    private bool CanCreate =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanCreateCategories");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanEditCategories");

    private bool CanDelete =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanDeleteCategories");

    private bool ShowActions =>
        CanEdit || CanDelete;

    /// <summary>
    /// Used only as the colspan of the "No Categories found." row; it adds one for the bonus column
    /// and one for the actions column when those are shown.
    /// </summary>
    private int ColumnCount =>
        6 +
        (_bonusEnabled ? 1 : 0) +
        (ShowActions ? 1 : 0);

    protected override async Task OnInitializedAsync()
    {
        // Without view permission the page shows only the error and stops loading; settings are
        // not read and LoadAsync is never called.
        if (!CanView)
        {
            _error = "You do not have permission to view Categories.";
            _loading = false;
            return;
        }

        var settings = await DefaultSettingLocalService.GetAsync();

        // A null settings object or a null flag both leave the bonus column hidden.
        _bonusEnabled =
            settings?.CustomerBonusEnabled ?? false;

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Returns before touching _loading, so the value set by the caller stays in place.
        if (!CanView) return;
        // Example: typing "a" then "ab" quickly starts loads 1 and 2. If load 1 finishes last, its
        // version 1 no longer equals 2, so it returns without overwriting the "ab" results.
        var version = ++_loadVersion;
        _loading = true;
        _error = string.Empty;

        try
        {
            var result = await CategoryLocalService.GetPagedListAsync(
                _currentPage,
                _pageSize,
                _search
            );
            // The finally block still runs on this early return, but its version check keeps the
            // stale call from clearing the spinner of the newer load.
            if (version != _loadVersion) return;

            _items = result.Items;
            // Page and page count come from the result rather than the request, so the service's
            // answer decides which page is shown.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;
            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;
        }
        catch
        {
            // Any exception is swallowed and turned into the generic message, but only when this
            // is still the newest load, so an older failure cannot hide newer results.
            if (version == _loadVersion) _error = "Unable to load Categories.";
        }
        finally
        {
            // Only the newest load clears the spinner; an older call finishing early would
            // otherwise hide it while newer data is still pending.
            if (version == _loadVersion) _loading = false;
        }
    }

    private void AddCategory()
    {
        // The button is rendered only when CanCreate is true; this check repeats the rule for any
        // other caller.
        if (!CanCreate)
        {
            return;
        }

        // forceLoad false keeps navigation inside the running app instead of a full page reload.
        Navigation.NavigateTo(
            "/category/new",
            forceLoad: false
        );
    }

    private void EditCategory(int serverId)
    {
        // A ServerId of 0 is treated as having no server record to edit, so nothing happens.
        if (!CanEdit || serverId == 0)
        {
            return;
        }

        Navigation.NavigateTo(
            $"/category/edit/{serverId}",
            forceLoad: false
        );
    }

    private async Task DeleteCategoryAsync(
        CategoryListItem item
    )
    {
        // Only one delete may run at a time; clicks on any row are ignored until the current
        // delete clears _deletingServerId.
        if (!CanDelete || _deletingServerId.HasValue)
        {
            return;
        }

        // The JavaScript confirm receives the category name and returns whether the user agreed.
        // Cancelling leaves _deletingServerId untouched.
        var confirmed =
            await JS.InvokeAsync<bool>(
                "mirelinProduct.confirmDelete",
                item.CategoryName
            );

        if (!confirmed)
        {
            return;
        }

        // Set only after confirmation, so the row's delete button shows as disabled just while the
        // service call runs.
        _deletingServerId = item.ServerId;

        try
        {
            var result = await CategoryLocalService.DeleteAsync(
                item.ServerId
            );

            // A reported failure shows the service's own message, and the list is not reloaded.
            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "category"
                );

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Category has been deleted.",
                "Deleted!",
                "category"
            );

            // Reloads the current page so the deleted row and the counts disappear. The page
            // number comes back from the service.
            await LoadAsync();
        }
        catch
        {
            // Thrown errors from the delete, the toasts or the reload all end up here with a
            // generic message.
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the category.",
                "Error!",
                "category"
            );
        }
        finally
        {
            // Cleared on every path after confirmation, including failure and exceptions, so
            // deleting is possible again.
            _deletingServerId = null;
        }
    }

    /// <summary>
    /// Bound to "oninput", so every keystroke triggers a reload; _loadVersion discards the results
    /// of earlier keystrokes that finish late.
    /// </summary>
    private async Task SearchChanged(ChangeEventArgs args)
    {
        _search = args.Value?.ToString() ?? string.Empty;

        // Returns to the first page because the old page number may lie beyond the new, smaller
        // filtered result.
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // A null or non-numeric value is ignored and leaves the current page size and page as they
        // are.
        if (!int.TryParse(args.Value?.ToString(), out var pageSize))
        {
            return;
        }

        _pageSize = pageSize;
        // Resets to page 1 because the same page number would cover different rows with the new
        // size.
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Pages outside 1.._totalPages are ignored. This is what turns Previous on page 1 and Next
        // on the last page into no-ops, since their "disabled" class only styles the list item.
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
            // Avoids "Showing 1 to 0" when nothing matches.
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            // Example: page 3 with size 10 and 25 filtered rows gives start 21 and end Min(30, 25)
            // = 25, so the text reads "Showing 21 to 25 of 25 entries".
            var start =
                ((_currentPage - 1) * _pageSize) + 1;

            var end =
                Math.Min(
                    _currentPage * _pageSize,
                    _filteredRecords
                );

            var info =
                $"Showing {start} to {end} of {_filteredRecords} entries";

            // The note is added only while a search is active and actually narrows the rows, for
            // example 25 filtered of 40 total.
            if (!string.IsNullOrWhiteSpace(_search) &&
                _filteredRecords != _totalRecords)
            {
                info +=
                    $" (filtered from {_totalRecords} total entries)";
            }

            return info;
        }
    }

    /// <summary>
    /// Yields page numbers for the pager, with null marking an ellipsis. Up to seven pages are all
    /// listed. Otherwise the first page, the current page with one neighbour on each side, and the
    /// last page are listed. Example with 10 pages: current page 5 gives 1, null, 4, 5, 6, null,
    /// 10. Current page 1 gives 1, 2, null, 10, and current page 10 gives 1, null, 9, 10.
    /// </summary>
    private IEnumerable<int?> GetVisiblePages()
    {
        if (_totalPages <= 7)
        {
            for (int i = 1; i <= _totalPages; i++)
            {
                yield return i;
            }

            yield break;
        }

        yield return 1;

        // On pages 1 to 3 the window already reaches page 2, so no gap needs an ellipsis.
        if (_currentPage > 3)
        {
            yield return null;
        }

        // Clamping to 2 and _totalPages - 1 keeps the window from repeating the first and last
        // pages, which are yielded separately.
        var start = Math.Max(2, _currentPage - 1);
        var end = Math.Min(_totalPages - 1, _currentPage + 1);

        for (int i = start; i <= end; i++)
        {
            yield return i;
        }

        // The trailing ellipsis is dropped when the window ends at _totalPages - 1 or later,
        // because no gap remains.
        if (_currentPage < _totalPages - 2)
        {
            yield return null;
        }

        yield return _totalPages;
    }

    private static string FormatPercent(decimal? value)
    {
        if (!value.HasValue)
        {
            return string.Empty;
        }

        // Rounds to four decimal places using decimal.Round's default banker's rounding, and the
        // "0.####" format drops trailing zeros. For example, 12.5000 shows as "12.5%" and 3.14159
        // as "3.1416%"; a null value gives an empty cell.
        return $"{decimal.Round(value.Value, 4):0.####}%";
    }

    /// <summary>
    /// The integer arguments are render-tree sequence numbers that the renderer uses to match
    /// output between renders. Each one belongs to a fixed call site, and numbers inside loops
    /// repeat for every item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(
            1,
            "ChildContent",
            (RenderFragment)(title => title.AddContent(2, "Category List"))
        );
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        RenderHeader(builder);

        // The error alert appears above the card, while the table and footer still render beneath
        // it once loading ends.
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

        // While loading, the spinner replaces both the table and the footer; the toolbar stays
        // visible so searching can continue.
        if (_loading)
        {
            builder.AddMarkupContent(
                65,
                "<div class=\"d-flex justify-content-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>"
            );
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
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card bg-light-info shadow-none position-relative overflow-hidden mb-4");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "card-body px-4 py-3");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "d-flex justify-content-between align-items-center flex-wrap gap-2");
        builder.AddMarkupContent(
            10,
            "<div><h4 class=\"fw-semibold mb-2\">\r\n                    Category List\r\n                </h4>\r\n\r\n" +
            "                <nav aria-label=\"breadcrumb\"><ol class=\"breadcrumb mb-0\"><li class=\"breadcrumb-item\"><span class=\"text-muted\">\r\n" +
            "                                Categories\r\n                            </span></li>\r\n\r\n" +
            "                        <li class=\"breadcrumb-item active\">\r\n                            Index\r\n                        </li></ol></nav></div>"
        );

        // Users who may not create categories never see the add button.
        if (CanCreate)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "btn btn-danger btn-rounded d-flex align-items-center");
            builder.AddAttribute(
                14,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, AddCategory)
            );
            builder.AddMarkupContent(
                15,
                "<span class=\"me-2\"><i class=\"ti ti-circle-plus fs-5\"></i></span>\r\n                    Add Category\r\n                "
            );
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
        builder.AddMarkupContent(29, "<span class=\"text-uppercase\">Show</span>\r\n\r\n                    ");

        builder.OpenElement(30, "select");
        builder.AddAttribute(31, "class", "form-select form-select-sm");
        builder.AddAttribute(32, "style", "width:auto;");
        // The select's value is set from _pageSize on each render, and changes flow back only
        // through the onchange handler.
        builder.AddAttribute(33, "value", _pageSize);
        builder.AddAttribute(
            34,
            "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, PageSizeChanged)
        );

        // These four options are the page sizes the user can choose, and PageSizeChanged parses
        // the chosen value back into an int.
        builder.OpenElement(35, "option");
        builder.AddAttribute(36, "value", "10");
        builder.AddContent(37, "10");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n                        ");

        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", "25");
        builder.AddContent(41, "25");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n                        ");

        builder.OpenElement(43, "option");
        builder.AddAttribute(44, "value", "50");
        builder.AddContent(45, "50");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n                        ");

        builder.OpenElement(47, "option");
        builder.AddAttribute(48, "value", "100");
        builder.AddContent(49, "100");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n\r\n                    ");
        builder.AddMarkupContent(51, "<span class=\"text-uppercase\">Entries</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\r\n\r\n            ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "col-12 col-md-6");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "d-flex justify-content-md-end align-items-center gap-2");
        builder.AddMarkupContent(
            57,
            "<label for=\"categorySearch\" class=\"mb-0 text-uppercase\">\r\n                        Search:\r\n                    </label>\r\n\r\n                    "
        );

        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "id", "categorySearch");
        builder.AddAttribute(60, "type", "search");
        builder.AddAttribute(61, "class", "form-control form-control-sm");
        builder.AddAttribute(62, "style", "max-width:250px;");
        // The input value is re-set from _search on each render, so the text shown matches the
        // filter used for the last load.
        builder.AddAttribute(63, "value", _search);
        builder.AddAttribute(
            64,
            "oninput",
            EventCallback.Factory.Create<ChangeEventArgs>(this, SearchChanged)
        );
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "table-responsive");
        builder.OpenElement(68, "table");
        builder.AddAttribute(69, "class", "table border table-striped table-bordered text-nowrap align-middle");

        builder.OpenElement(70, "thead");
        builder.OpenElement(71, "tr");
        builder.AddMarkupContent(72, "<th>Category Name</th>\r\n                            ");
        builder.AddMarkupContent(73, "<th>Count</th>");

        // Header cells here must follow the same conditions as the row cells below, or values end
        // up under the wrong headings.
        if (_bonusEnabled)
        {
            builder.AddMarkupContent(74, "<th>Bonus %</th>");
        }

        builder.AddMarkupContent(75, "<th>Profit %</th>\r\n                            ");
        builder.AddMarkupContent(76, "<th>Created By</th>\r\n                            ");
        builder.AddMarkupContent(77, "<th>Created On</th>");

        if (ShowActions)
        {
            builder.AddMarkupContent(78, "<th>Actions</th>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n\r\n                    ");

        builder.OpenElement(80, "tbody");

        // An empty list, whether there are no categories, no matches or a failed load, shows a
        // single message row spanning the table.
        if (_items.Count == 0)
        {
            builder.OpenElement(81, "tr");
            builder.OpenElement(82, "td");
            builder.AddAttribute(83, "colspan", ColumnCount);
            builder.AddAttribute(84, "class", "text-center text-muted py-4");
            builder.AddMarkupContent(85, "\r\n                                    No Categories found.\r\n                                ");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            foreach (var item in _items)
            {
                builder.OpenElement(86, "tr");

                builder.OpenElement(87, "td");
                builder.AddContent(88, item.CategoryName);
                builder.CloseElement();
                builder.AddMarkupContent(89, "\r\n                                    ");

                builder.OpenElement(90, "td");
                builder.AddContent(91, item.Count);
                builder.CloseElement();

                if (_bonusEnabled)
                {
                    builder.OpenElement(92, "td");
                    builder.AddContent(93, FormatPercent(item.BonusPercent));
                    builder.CloseElement();
                }

                builder.OpenElement(94, "td");
                builder.AddContent(95, FormatPercent(item.ProfitPercent));
                builder.CloseElement();
                builder.AddMarkupContent(96, "\r\n\r\n                                    ");

                builder.OpenElement(97, "td");
                // Blank or whitespace-only creator names show as "N/A".
                builder.AddContent(
                    98,
                    string.IsNullOrWhiteSpace(item.AddedByName)
                        ? "N/A"
                        : item.AddedByName
                );
                builder.CloseElement();
                builder.AddMarkupContent(99, "\r\n\r\n                                    ");

                builder.OpenElement(100, "td");
                // DateTime.MinValue stands for "no date" and leaves the cell empty; other dates
                // show as day/month/year.
                builder.AddContent(
                    101,
                    item.AddedDateTime == DateTime.MinValue
                        ? string.Empty
                        : item.AddedDateTime.ToString("dd/MM/yyyy")
                );
                builder.CloseElement();

                if (ShowActions)
                {
                    builder.OpenElement(102, "td");
                    builder.OpenElement(103, "div");
                    builder.AddAttribute(104, "class", "d-flex gap-2 align-items-center");

                    if (CanEdit)
                    {
                        builder.OpenElement(105, "button");
                        builder.AddAttribute(106, "type", "button");
                        builder.AddAttribute(107, "class", "btn border-0 bg-transparent p-0 text-info");
                        builder.AddAttribute(108, "title", "Edit");
                        builder.AddAttribute(
                            109,
                            "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(
                                this,
                                () => EditCategory(item.ServerId)
                            )
                        );
                        builder.AddMarkupContent(110, "<i class=\"ti ti-edit fs-5\"></i>");
                        builder.CloseElement();
                    }

                    if (CanDelete)
                    {
                        builder.OpenElement(111, "button");
                        builder.AddAttribute(112, "type", "button");
                        builder.AddAttribute(113, "class", "btn border-0 bg-transparent p-0 text-danger");
                        builder.AddAttribute(114, "title", "Delete");
                        // Only the row being deleted is disabled; other rows' buttons stay
                        // clickable, but the guard in DeleteCategoryAsync ignores them.
                        builder.AddAttribute(115, "disabled", _deletingServerId == item.ServerId);
                        builder.AddAttribute(
                            116,
                            "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(
                                this,
                                () => DeleteCategoryAsync(item)
                            )
                        );
                        builder.AddMarkupContent(117, "<i class=\"ti ti-trash fs-5\"></i>");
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
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "d-flex justify-content-between align-items-center flex-wrap gap-3 mt-3");

        builder.OpenElement(120, "span");
        builder.AddAttribute(121, "class", "text-muted");
        builder.AddContent(122, EntriesInfo);
        builder.CloseElement();

        // With a single page the pager is hidden and only the entries summary shows.
        if (_totalPages > 1)
        {
            builder.OpenElement(123, "ul");
            builder.AddAttribute(124, "class", "pagination pagination-sm mb-0");

            builder.OpenElement(125, "li");
            builder.AddAttribute(126, "class", "page-item " + (_currentPage <= 1 ? "disabled" : ""));
            builder.OpenElement(127, "button");
            builder.AddAttribute(128, "type", "button");
            builder.AddAttribute(129, "class", "page-link");
            builder.AddAttribute(
                130,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => GoToPageAsync(_currentPage - 1)
                )
            );
            builder.AddMarkupContent(131, "\r\n                                Previous\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();

            foreach (var page in GetVisiblePages())
            {
                if (page.HasValue)
                {
                    // Copies the value into a local so each button's lambda captures its own page
                    // number.
                    var pageNumber = page.Value;

                    builder.OpenElement(132, "li");
                    builder.AddAttribute(133, "class", "page-item " + (pageNumber == _currentPage ? "active" : ""));
                    builder.OpenElement(134, "button");
                    builder.AddAttribute(135, "type", "button");
                    builder.AddAttribute(136, "class", "page-link");
                    builder.AddAttribute(
                        137,
                        "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(
                            this,
                            () => GoToPageAsync(pageNumber)
                        )
                    );
                    builder.AddContent(138, pageNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else
                {
                    // A null from GetVisiblePages becomes a non-clickable ellipsis item.
                    builder.AddMarkupContent(
                        139,
                        "<li class=\"page-item disabled\"><span class=\"page-link\">...</span></li>"
                    );
                }
            }

            builder.OpenElement(140, "li");
            builder.AddAttribute(141, "class", "page-item " + (_currentPage >= _totalPages ? "disabled" : ""));
            builder.OpenElement(142, "button");
            builder.AddAttribute(143, "type", "button");
            builder.AddAttribute(144, "class", "page-link");
            builder.AddAttribute(
                145,
                "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(
                    this,
                    () => GoToPageAsync(_currentPage + 1)
                )
            );
            builder.AddMarkupContent(146, "\r\n                                Next\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
