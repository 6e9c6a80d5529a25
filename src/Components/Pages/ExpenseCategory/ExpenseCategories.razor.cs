/*
 * Drives a paged, searchable list of expense categories, with an add/edit modal and delete with
 * confirmation. Each action is gated by the Admin role or a named permission. Search, page size,
 * page navigation, save and delete all set the paging state and then go through LoadAsync, which
 * is the one path that refreshes the list. A version counter throws away the results of any load
 * that a newer load has overtaken. The busy flags _saving and _deletingServerId block repeat
 * submissions while an operation is in flight.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.ExpenseCategory;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.ExpenseCategory;

namespace Mirelin.Maui.Components.Pages.ExpenseCategory;

[Route("/expense-categories")]
public partial class ExpenseCategories
{
    /// <summary>
    /// Starts true, so the page is in its loading state before the first load finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Each LoadAsync call increments this. Only the call holding the latest value may write items,
    /// the error or the loading flag.
    /// </summary>
    private int _loadVersion;
    private string _error = string.Empty;
    private string _modalError = string.Empty;

    private string _search = string.Empty;
    private bool _showModal;
    private bool _saving;
    /// <summary>
    /// Holds the id being deleted. While it is set, every other delete request is ignored until the
    /// finally block clears it.
    /// </summary>
    private int? _deletingServerId;

    private ExpenseCategoryEditModel _editModel = NewModel();

    private List<ExpenseCategoryListItem> _items = new();

    private int _pageSize = 10;
    private int _currentPage = 1;
    private int _totalPages = 1;
    /// <summary>
    /// _totalRecords counts all rows. _filteredRecords counts only the rows that match the current
    /// search.
    /// </summary>
    private int _totalRecords;
    private int _filteredRecords;

    private bool CanView =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanViewExpCategory");

    private bool CanCreate =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanCreateExpenses");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanEditExpenses");

    private bool CanDelete =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanDeleteExpenses");

    /// <summary>
    /// Shows the action column when at least one of edit or delete is allowed.
    /// </summary>
    private bool ShowActions => CanEdit || CanDelete;

    protected override async Task OnInitializedAsync()
    {
        if (!CanView)
        {
            _error = "You do not have permission to view Expense Categories.";
            _loading = false;
            return;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (!CanView) return;
        // Suppose a search starts load 3 while load 2 is still awaiting. Load 2 then returns early
        // without touching any state, and its catch and finally also skip their work, so only load
        // 3 clears _loading.
        var version = ++_loadVersion;
        _loading = true;

        try
        {
            var result = await ExpenseCategoryLocalService.GetPagedListAsync(
                _currentPage,
                _pageSize,
                _search);
            if (version != _loadVersion) return;

            _items = result.Items;
            // The page comes back from the result, so the service can correct a requested page.
            _currentPage = result.Page;
            _totalPages = result.TotalPages;

            _totalRecords = result.TotalCount;
            _filteredRecords = result.FilteredCount;

            _error = string.Empty;
        }
        catch
        {
            if (version == _loadVersion) _error = "Unable to load Expense Categories.";
        }
        finally
        {
            if (version == _loadVersion) _loading = false;
        }
    }

    private void OpenAdd()
    {
        if (!CanCreate)
        {
            return;
        }

        _editModel = NewModel();
        _modalError = string.Empty;
        _showModal = true;
    }

    private async Task OpenEditAsync(int serverId)
    {
        if (!CanEdit)
        {
            return;
        }

        var model = await ExpenseCategoryLocalService.GetForEditAsync(serverId);

        if (model is null)
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "Expense Category not found.",
                "Error!",
                "expense-category");

            return;
        }

        _editModel = model;
        _modalError = string.Empty;
        _showModal = true;
    }

    private async Task SaveAsync()
    {
        // A ServerId of 0 marks a new record, so the create permission applies instead of edit.
        var isEdit = _editModel.ServerId != 0;

        // The _saving check stops a second save from starting while one is still pending.
        if ((isEdit && !CanEdit) || (!isEdit && !CanCreate) || _saving)
        {
            return;
        }

        _saving = true;
        _modalError = string.Empty;

        try
        {
            var result = await ExpenseCategoryLocalService.SaveAsync(_editModel);

            if (!result.Success)
            {
                _modalError = result.Message;
                // Returning keeps the modal open with the service message shown. The finally block
                // still resets _saving.
                return;
            }

            _showModal = false;
            _editModel = NewModel();

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Category saved successfully.",
                "Success!",
                "expense-category");

            // Reloads so the list shows the saved row, using the current page and search.
            await LoadAsync();
        }
        catch
        {
            _modalError = "Unable to save Expense Category.";
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task DeleteAsync(int serverId)
    {
        if (!CanDelete || _deletingServerId.HasValue)
        {
            return;
        }

        // If the user cancels the browser confirmation, the method returns before the busy flag is
        // set.
        var confirmed = await JS.InvokeAsync<bool>("mirelinSale.confirmDelete");

        if (!confirmed)
        {
            return;
        }

        _deletingServerId = serverId;

        try
        {
            var result = await ExpenseCategoryLocalService.DeleteAsync(serverId);

            if (!result.Success)
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "expense-category");

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                "Category deleted successfully.",
                "Deleted!",
                "expense-category");

            // A successful delete reloads the current page.
            await LoadAsync();
        }
        catch
        {
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                "There was an issue deleting the Expense Category.",
                "Error!",
                "expense-category");
        }
        finally
        {
            _deletingServerId = null;
        }
    }

    private void CloseModal()
    {
        // Closing is ignored during a save, so the model is not replaced while it is being sent.
        if (_saving)
        {
            return;
        }

        _showModal = false;
        _modalError = string.Empty;
        _editModel = NewModel();
    }

    /// <summary>
    /// New records start with both countable flags set to true.
    /// </summary>
    private static ExpenseCategoryEditModel NewModel()
        => new ExpenseCategoryEditModel
        {
            IsCountable = true,
            IsCountableInAccountSummeryReport = true
        };

    private async Task SearchChanged(ChangeEventArgs args)
    {
        // A null value becomes an empty search.
        _search = args.Value?.ToString() ?? string.Empty;
        // Resets to page 1 because the filtered result may have fewer pages than the current page
        // number.
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task PageSizeChanged(ChangeEventArgs args)
    {
        // A value that is not a number is ignored, and the current page size stays.
        if (!int.TryParse(args.Value?.ToString(), out var newPageSize))
        {
            return;
        }

        _pageSize = newPageSize;
        _currentPage = 1;

        await LoadAsync();
    }

    private async Task GoToPageAsync(int page)
    {
        // Pages outside 1.._totalPages are ignored without reloading.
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
            if (_filteredRecords == 0)
            {
                return "Showing 0 to 0 of 0 entries";
            }

            // For page 3 with size 10 and 25 filtered rows: start is 21, end is Math.Min(30, 25) =
            // 25.
            var start = ((_currentPage - 1) * _pageSize) + 1;
            var end = Math.Min(_currentPage * _pageSize, _filteredRecords);

            var text =
                $"Showing {start} to {end} of {_filteredRecords} entries";

            // The "filtered from" note is added only when a non-blank search actually cut down the
            // count.
            if (!string.IsNullOrWhiteSpace(_search) &&
                _filteredRecords != _totalRecords)
            {
                text += $" (filtered from {_totalRecords} total entries)";
            }

            return text;
        }
    }

    private IEnumerable<int?> GetVisiblePages()
    {
        // Seven or fewer pages are all listed.
        if (_totalPages <= 7)
        {
            for (var i = 1; i <= _totalPages; i++)
            {
                yield return i;
            }

            yield break;
        }

        yield return 1;

        // A null marks a run of skipped pages. With 10 pages and current page 5, this yields 1,
        // null, 4, 5, 6, null, 10. With current page 3, no leading gap appears: 1, 2, 3, 4, null,
        // 10.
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

        // The trailing gap appears only when at least one page lies between current+1 and the last
        // page.
        if (_currentPage < _totalPages - 2)
        {
            yield return null;
        }

        yield return _totalPages;
    }
}
