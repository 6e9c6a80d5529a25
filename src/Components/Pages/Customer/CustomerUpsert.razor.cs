/*
 * Loads a customer for editing, or starts a blank one for creation, and saves it through the local
 * customer service. The route's ServerId picks the mode, and a role or permission check runs
 * before any loading. On success it shows a JavaScript toast and returns to the customer list;
 * failures are shown through _error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Models.Customer;

namespace Mirelin.Maui.Components.Pages.Customer;

[Route("/customer/new")]
[Route("/customer/edit/{ServerId:int}")]
public partial class CustomerUpsert
{
    /// <summary>
    /// Starts true so the page shows its loading state before the first parameter pass finishes.
    /// </summary>
    private bool _loading = true;
    private bool _saving;
    private string _error = string.Empty;
    private CustomerEditModel _model;

    [Parameter]
    public int ServerId { get; set; }

    [Inject] private IJSRuntime JS { get; set; }
    [Inject] private NavigationManager Navigation { get; set; }
    [Inject] private Mirelin.Maui.Services.Auth.AuthSession AuthSession { get; set; }
    [Inject] private Mirelin.Maui.Services.Customer.CustomerLocalService CustomerLocalService { get; set; }

    /// <summary>
    /// The /customer/new route binds no ServerId, so it stays 0 and the page runs in create mode.
    /// </summary>
    private bool IsEdit => ServerId != 0;
    private string PageTitleText => IsEdit ? "Edit Customer" : "Add Customer";
    private bool CanCreate => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanCreateCustomers");
    private bool CanEdit => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanEditCustomers");

    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = string.Empty;

        if ((IsEdit && !CanEdit) || (!IsEdit && !CanCreate))
        {
            _error = "You do not have permission to save Customers.";
            // Clearing the model also makes SaveAsync's null guard refuse to save.
            _model = null;
            _loading = false;
            return;
        }

        _model = IsEdit
            ? await CustomerLocalService.GetForEditAsync(ServerId)
            : new CustomerEditModel();

        // A null from GetForEditAsync is reported as not found.
        if (_model == null)
            _error = "Customer not found.";

        _loading = false;
    }

    private async Task SaveAsync()
    {
        // Ignores repeat clicks while a save is still running.
        if (_saving || _model == null) return;
        _saving = true;
        _error = string.Empty;

        try
        {
            var result = await CustomerLocalService.SaveAsync(_model, "Customer");
            if (!result.Success)
            {
                _error = result.Message;
                await JS.InvokeVoidAsync("mirelinToast.error", result.Message, "Error!", "customer");
                return;
            }

            await JS.InvokeVoidAsync("mirelinToast.success", IsEdit ? "Customer Updated Successfully!" : "Customer Created Successfully!", "Success!", "customer");
            BackToList();
        }
        catch
        {
            _error = "Unable to save Customer.";
        }
        finally
        {
            // Runs on every exit path, including the early return, so saving is enabled again.
            _saving = false;
        }
    }

    private void BackToList() => Navigation.NavigateTo("/customers");
}
