/*
 * Backs a Razor page that either creates a new brand, when ServerId is zero, or edits the brand
 * with that server id. OnParametersSetAsync picks the mode, checks the matching role or
 * permission, and then creates or loads the edit model; if access is denied or the brand is not
 * found, it sets an error message instead. SaveAsync checks the permission again, passes the model
 * to the local brand service, calls a JavaScript toast function, and returns to the brand list on
 * success. The _saving flag blocks repeated saves and leaving the page while a save runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Brand;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Brand;

namespace Mirelin.Maui.Components.Pages.Brand;

public partial class BrandUpsert : ComponentBase
{
    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private BrandLocalService BrandLocalService { get; set; } = default!;

    [Parameter]
    public int ServerId { get; set; }

    private BrandEditModel? _model;
    private bool _loading = true;
    private bool _saving;
    private string _error = string.Empty;

    private bool IsEdit => ServerId != 0;

    private string PageTitleText =>
        IsEdit ? "Edit Brand" : "Add Brand";

    /// <summary>
    /// The Admin role grants both create and edit, whatever the individual permissions.
    /// </summary>
    private bool CanCreate =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateBrands");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditBrands");

    protected override async Task OnParametersSetAsync()
    {
        // Reset on each parameter change so an error or model from a previous ServerId is not
        // shown.
        _loading = true;
        _error = string.Empty;

        var canAccess = IsEdit ? CanEdit : CanCreate;

        if (!canAccess)
        {
            _error = IsEdit
                ? "You do not have permission to edit Brands."
                : "You do not have permission to create Brands.";

            _model = null;
            _loading = false;

            return;
        }

        if (!IsEdit)
        {
            _model = new BrandEditModel();
            _loading = false;

            return;
        }

        // A null result leaves _model null, which also makes SaveAsync do nothing.
        _model = await BrandLocalService.GetForEditAsync(ServerId);

        if (_model == null)
        {
            _error = "Brand not found.";
        }

        _loading = false;
    }

    private async Task SaveAsync()
    {
        if (_saving || _model == null)
        {
            return;
        }

        // Permission is checked again at save time, so a save runs only if the current session
        // still holds the matching right.
        if (IsEdit && !CanEdit)
        {
            return;
        }

        if (!IsEdit && !CanCreate)
        {
            return;
        }

        _saving = true;
        _error = string.Empty;

        try
        {
            var result = await BrandLocalService.SaveAsync(_model);

            // On failure the user stays on the page and sees the service's message both inline and
            // as a toast.
            if (!result.Success)
            {
                _error = result.Message;

                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    result.Message,
                    "Error!",
                    "brand");

                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                IsEdit
                    ? "Brand Updated Successfully!"
                    : "Brand Created Successfully!",
                "Success!",
                "brand");

            Navigation.NavigateTo(
                "/brands",
                forceLoad: false,
                replace: false);
        }
        catch
        {
            // Exceptions from the save call or from the toast calls end here and are replaced by a
            // generic message.
            _error = "There was an issue saving the Brand.";

            await JS.InvokeVoidAsync(
                "mirelinToast.error",
                _error,
                "Error!",
                "brand");
        }
        finally
        {
            // Cleared in finally so a failed save does not leave the form locked.
            _saving = false;
        }
    }

    private void BackToList()
    {
        if (_saving)
        {
            return;
        }

        Navigation.NavigateTo(
            "/brands",
            forceLoad: false,
            replace: false);
    }
}
