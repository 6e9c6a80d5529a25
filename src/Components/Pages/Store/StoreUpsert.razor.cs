/*
 * Backs a page that creates a store when ServerId is zero or edits an existing one otherwise, with
 * each mode allowed for the Admin role or a matching permission. Whenever parameters are set, it
 * checks permission, then builds a blank model or loads one by id. Saving checks permission again,
 * passes the model to the local store service, shows a toast through JavaScript and returns to the
 * store list on success. The _saving flag blocks repeat saves and leaving mid-save.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Location;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Store;

namespace Mirelin.Maui.Components.Pages.Store;

public partial class StoreUpsert : ComponentBase
{
    [Parameter]
    public int ServerId { get; set; }

    private StoreEditModel? _model;
    private bool _loading = true;
    private bool _saving;
    private string _error = string.Empty;

    /// <summary>
    /// Zero means create mode; any other id selects the store to edit.
    /// </summary>
    private bool IsEdit => ServerId != 0;

    private string PageTitleText => IsEdit ? "Edit Store" : "Add Store";

    private bool CanCreate => AuthSession.IsInRole("Admin") ||
                              AuthSession.HasPermission("CanCreateStore");

    private bool CanEdit => AuthSession.IsInRole("Admin") ||
                            AuthSession.HasPermission("CanEditStore");

    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = string.Empty;

        // A denied user gets a null model, which also makes SaveAsync do nothing.
        if (IsEdit && !CanEdit)
        {
            _error = "You do not have permission to edit Stores.";
            _model = null;
            _loading = false;
            return;
        }

        if (!IsEdit && !CanCreate)
        {
            _error = "You do not have permission to create Stores.";
            _model = null;
            _loading = false;
            return;
        }

        if (!IsEdit)
        {
            _model = new StoreEditModel();
            _loading = false;
            return;
        }

        // A null result, such as for an unknown id, is shown as "Store not found."
        _model = await StoreLocalService.GetForEditAsync(ServerId);

        if (_model is null)
            _error = "Store not found.";

        _loading = false;
    }

    private async Task SaveAsync()
    {
        // Drops clicks that arrive while an earlier save is still awaiting.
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
            var result = await StoreLocalService.SaveAsync(_model);

            // On failure, the service's message is shown on the page and as a toast, and the form
            // stays open.
            if (!result.Success)
            {
                _error = result.Message;
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!","store");
                return;
            }

            await JS.InvokeVoidAsync("mirelinToast.success", IsEdit ? "Store Updated Successfully!" : "Store Created Successfully!", "Success!","store");
            Navigation.NavigateTo("/stores", forceLoad: false);
        }
        catch
        {
            _error = "There was an issue saving the Store.";
            await JS.InvokeVoidAsync("mirelinToast.error", _error, "Error!","store");
        }
        finally
        {
            _saving = false;
        }
    }

    private void BackToList()
    {
        if (!_saving)
            Navigation.NavigateTo("/stores", forceLoad: false);
    }
}
