/*
 * Blazor page for creating a new warehouse or editing an existing one, chosen by whether ServerId
 * is zero. On each parameter change it checks the Admin role or the matching permission, then
 * builds a blank model or loads one through WarehouseLocalService. Refusal or a missing record
 * leaves _model null with an error message set. Saving re-checks permission and blocks double
 * submission through _saving. It reports the outcome with JavaScript toasts and returns to the
 * warehouse list on success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Location;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Warehouse;

namespace Mirelin.Maui.Components.Pages.Warehouse;

public partial class WarehouseUpsert : ComponentBase
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private WarehouseLocalService WarehouseLocalService { get; set; } = default!;

    [Parameter] public int ServerId { get; set; }

    private bool _loading = true;
    private bool _saving;
    private string _error = string.Empty;
    private WarehouseEditModel? _model;

    /// <summary>
    /// A ServerId of 0 means create mode; any other value edits that warehouse.
    /// </summary>
    private bool IsEdit => ServerId != 0;

    private string PageTitleText => IsEdit
        ? "Edit Warehouse"
        : "Add Warehouse";

    /// <summary>
    /// The Admin role grants access regardless of individual permissions.
    /// </summary>
    private bool CanCreate =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission("CanCreateWarehouse");

    private bool CanEdit =>
        AuthSession.IsInRole("Admin")
        || AuthSession.HasPermission("CanEditWarehouse");

    protected override async Task OnParametersSetAsync()
    {
        // Reset on every parameter change so that state from a previous ServerId does not linger.
        _loading = true;
        _error = string.Empty;

        if (IsEdit && !CanEdit)
        {
            _error = "You do not have permission to edit Warehouses.";
            _model = null;
            _loading = false;
            return;
        }

        if (!IsEdit && !CanCreate)
        {
            _error = "You do not have permission to create Warehouses.";
            _model = null;
            _loading = false;
            return;
        }

        if (!IsEdit)
        {
            _model = new WarehouseEditModel();
            _loading = false;
            return;
        }

        _model = await WarehouseLocalService.GetForEditAsync(ServerId);

        if (_model is null)
            _error = "Warehouse not found.";

        _loading = false;
    }

    private async Task SaveAsync()
    {
        // A null _model means loading refused or found nothing, so there is nothing to save.
        if (_saving || _model is null)
            return;

        if (IsEdit && !CanEdit)
            return;

        if (!IsEdit && !CanCreate)
            return;

        _saving = true;
        _error = string.Empty;

        try
        {
            var result = await WarehouseLocalService.SaveAsync(_model);

            // The method returns without navigating, so the form keeps its values for correction.
            if (!result.Success)
            {
                _error = result.Message;
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "warehouse");
                return;
            }

            await JS.InvokeVoidAsync(
                "mirelinToast.success",
                IsEdit ? "Warehouse Updated Successfully!" : "Warehouse Created Successfully!",
                "Success!",
                "warehouse");

            Navigation.NavigateTo("/warehouses", forceLoad: false);
        }
        catch
        {
            // Any exception, including one from the toast calls above, is replaced by this generic
            // message.
            _error = "There was an issue saving the Warehouse.";
            await JS.InvokeVoidAsync("mirelinToast.error", _error, "Error!", "warehouse");
        }
        finally
        {
            // Cleared in finally so that the form can be submitted again after a failure.
            _saving = false;
        }
    }

    private void BackToList()
    {
        // Leaving is ignored while a save is in progress.
        if (!_saving)
            Navigation.NavigateTo("/warehouses", forceLoad: false);
    }
}
