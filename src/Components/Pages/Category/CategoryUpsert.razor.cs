/*
 * Drives a Blazor page that creates a category when ServerId is zero and edits one otherwise. Each
 * time parameters are set, it checks the role or permission for that mode and reads the bonus flag
 * from local default settings. It then starts a blank model or loads the existing one, putting any
 * failure in _error. SaveAsync checks permission again and passes the model and bonus flag to the
 * local category service. It shows a toast through JavaScript and returns to the category list on
 * success, while _saving blocks a second save or leaving mid-save.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Category;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Settings;

namespace Mirelin.Maui.Components.Pages.Category;

public partial class CategoryUpsert : ComponentBase
{
    /// <summary>
    /// Zero selects create mode; any other value is the id of the category loaded for editing.
    /// </summary>
    [Parameter]
    public int ServerId { get; set; }

    private bool _loading = true;
    private bool _saving;
    private bool _bonusEnabled;
    private string _error = string.Empty;

    /// <summary>
    /// Set to null after a permission failure or a missing category, which makes SaveAsync do
    /// nothing.
    /// </summary>
    private CategoryEditModel _model = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private AuthSession AuthSession { get; set; } = null!;

    [Inject]
    private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = null!;

    [Inject]
    private CategoryLocalService CategoryLocalService { get; set; } = null!;

    private bool IsEdit =>
        ServerId != 0;

    private string PageTitleText =>
        IsEdit ? "Edit Category" : "Add Category";

    private bool CanCreate =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission("CanCreateCategories");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission("CanEditCategories");

    protected override async Task OnParametersSetAsync()
    {
        // Reset on every parameter change so the error or state of a previous id does not carry
        // over.
        _loading = true;
        _error = string.Empty;

        bool hasPermission =
            IsEdit
                ? CanEdit
                : CanCreate;

        if (!hasPermission)
        {
            _error = IsEdit
                ? "You do not have permission to edit Categories."
                : "You do not have permission to create Categories.";

            _model = null!;
            _loading = false;
            return;
        }

        Data.Entities.LocalDefaultSetting? defaultSetting =
            await DefaultSettingLocalService.GetAsync();

        // A missing settings record counts as bonus disabled; the flag is later passed to the
        // save.
        _bonusEnabled =
            defaultSetting?.CustomerBonusEnabled == true;

        if (!IsEdit)
        {
            _model = new CategoryEditModel();
            _loading = false;
            return;
        }

        CategoryEditModel? model =
            await CategoryLocalService.GetForEditAsync(ServerId);

        if (model is null)
        {
            _error = "Category not found.";
            _model = null!;
            _loading = false;
            return;
        }

        _model = model;
        _loading = false;
    }

    private async Task SaveAsync()
    {
        // Stops a double submission and a save when loading left no model.
        if (_saving || _model is null)
            return;

        // Permission is checked again at save time, not only when the page loads.
        if (IsEdit && !CanEdit)
            return;

        if (!IsEdit && !CanCreate)
            return;

        _saving = true;
        _error = string.Empty;

        try
        {
            CategorySaveResult result =
                await CategoryLocalService.SaveAsync(_model, _bonusEnabled);

            if (!result.Success)
            {
                // The message is shown inline and as a toast, and the page stays open so the user
                // can correct the input.
                _error = result.Message;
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
                IsEdit ? "Category Updated Successfully!" : "Category Created Successfully!",
                "Success!",
                "category"
            );

            Navigation.NavigateTo("/categories");
        }
        catch
        {
            // Any exception lands here, including one from the success toast, which then skips
            // navigation.
            _error = "There was an issue saving the Category.";
            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                _error,
                "Error!",
                "category"
            );
        }
        finally
        {
            // Cleared even after a failure so the user can try again.
            _saving = false;
        }
    }

    private void BackToList()
    {
        // Leaving is blocked while a save is still running.
        if (_saving)
            return;

        Navigation.NavigateTo("/categories");
    }
}
