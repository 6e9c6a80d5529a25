/*
 * Code-behind for a Blazor page that adds or edits a supplier; a nonzero ServerId switches it to
 * edit mode. Each time parameters are set, it checks the role or permission for the current mode,
 * then loads the existing record or starts a blank model. Saving goes through the local supplier
 * service, shows a JS toast, and returns to the supplier list on success. The _loading, _saving
 * and _error fields drive what the page shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Supplier;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Supplier;

namespace Mirelin.Maui.Components.Pages.Supplier;

public partial class SupplierUpsert : ComponentBase
{
    [Parameter]
    public int ServerId { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private AuthSession AuthSession { get; set; } = default!;

    [Inject]
    private SupplierLocalService SupplierLocalService { get; set; } = default!;

    private SupplierEditModel? _model;
    private bool _loading = true;
    private bool _saving;
    private string _error = string.Empty;

    /// <summary>
    /// ServerId 0 means a new supplier; any other value, e.g. 42, loads record 42 for editing.
    /// </summary>
    private bool IsEdit => ServerId != 0;
    private string PageTitleText => IsEdit ? "Edit Supplier" : "Add Supplier";

    private bool CanCreate =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanCreateSuppliers");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin") ||
        AuthSession.HasPermission("CanEditSuppliers");

    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = string.Empty;

        // Permission is checked per mode, so a user with only create permission is refused on an
        // edit route.
        if ((IsEdit && !CanEdit) || (!IsEdit && !CanCreate))
        {
            _error = "You do not have permission to save Suppliers.";
            _model = null;
            _loading = false;
            return;
        }

        _model = IsEdit
            ? await SupplierLocalService.GetForEditAsync(ServerId)
            : new SupplierEditModel();

        // A null from GetForEditAsync leaves _model null, so SaveAsync returns without doing
        // anything.
        if (_model is null)
            _error = "Supplier not found.";

        _loading = false;
    }

    private async Task SaveAsync()
    {
        // Ignores clicks while a save is still running, preventing double submission.
        if (_saving || _model is null)
            return;

        _saving = true;
        _error = string.Empty;

        try
        {
            var result = await SupplierLocalService.SaveAsync(_model);

            if (!result.Success)
            {
                _error = result.Message;
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "supplier");
                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                IsEdit ? "Supplier Updated Successfully!" : "Supplier Created Successfully!",
                "Success!",
                "supplier");

            BackToList();
        }
        catch
        {
            // Any exception becomes a generic message with no toast, unlike a failed result.
            _error = "Unable to save Supplier.";
        }
        finally
        {
            // Reset in finally so the form can be submitted again after a failure or exception.
            _saving = false;
        }
    }

    private void BackToList()
    {
        Navigation.NavigateTo("/suppliers");
    }
}
