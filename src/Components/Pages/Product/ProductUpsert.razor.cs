/*
 * A Blazor page that creates or edits a product through local services. Each parameter change
 * loads the category, brand, unit and location lists and, in edit mode, the product and its stock
 * figures; submitting hands the edit model to the product service and returns to the product list.
 * Quick-add lets a permitted user create a category, brand or unit inline, then reloads that list
 * and selects the new entry. Select2 widgets are handled through JS interop: they are destroyed
 * before a list reload, and setting _select2NeedsInit makes the next render after loading rebuild
 * them. Errors are shown by setting _error, which the after-render step turns into one toast.
 */
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.JSInterop;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Brand;
using Mirelin.Maui.Models.Category;
using Mirelin.Maui.Models.Product;
using Mirelin.Maui.Models.Unit;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Brand;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Product;
using Mirelin.Maui.Services.Settings;
using Mirelin.Maui.Services.Unit;

namespace Mirelin.Maui.Components.Pages.Product;

public partial class ProductUpsert : ComponentBase, IAsyncDisposable
{
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private UnitLocalService UnitLocalService { get; set; } = default!;
    [Inject] private BrandLocalService BrandLocalService { get; set; } = default!;
    [Inject] private CategoryLocalService CategoryLocalService { get; set; } = default!;
    [Inject] private ProductLocalService ProductLocalService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Parameter] public string? LocalId { get; set; }

    private ProductEditModel _model = new();
    private List<LocalCategory> _categories = [];
    private List<LocalBrand> _brands = [];
    private List<LocalUnit> _units = [];
    private List<LocalStore> _stores = [];
    private List<LocalWarehouse> _warehouses = [];
    private decimal _totalStock;
    private decimal _locationStock;
    /// <summary>
    /// Swaps the stored stock of the chosen location for the edited amount, and only does so when
    /// stock is managed and a location is chosen. Example: total 50, location 10, edited to 15
    /// gives 50 + 15 - 10 = 55.
    /// </summary>
    private decimal SummaryStock => _model.ManageStock && !string.IsNullOrWhiteSpace(_model.StockLocation)
        ? _totalStock + _model.AvailableStock - _locationStock : _totalStock;
    /// <summary>
    /// Null means the quick-add dialog is closed. "category" and "brand" are handled by name, and
    /// any other value is saved as a unit.
    /// </summary>
    private string _quickAddType = default!;
    private string _quickAddName = string.Empty;
    private string _quickAddError = string.Empty;
    private bool _quickAddSaving;
    private bool _loading = true;
    private bool _saving;
    private string _error = string.Empty;
    private string _lastToastError = string.Empty;
    private bool _select2NeedsInit;
    /// <summary>
    /// Admins may quick-add every type. Other users need the permission for that exact type, so an
    /// unknown type is refused for them.
    /// </summary>
    private bool CanQuickAdd(string type) => AuthSession.IsInRole("Admin") || type is "category" && AuthSession.HasPermission("CanCreateCategories") || type is "brand" && AuthSession.HasPermission("CanCreateBrands") || type is "unit" && AuthSession.HasPermission("CanCreateUnits");
    private bool IsEditMode => !string.IsNullOrWhiteSpace(LocalId);
    private string PageTitleText => IsEditMode ? "Edit Product" : "Add Product";
    private bool HasLocalImage => _model.ImageUrl?.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) == true;
    /// <summary>
    /// Inline data URLs are shown as they are. Paths under the product image folder get a host
    /// prefix. Empty values, the default image and any other value fall back to the default image.
    /// </summary>
    private string PreviewImage => string.IsNullOrWhiteSpace(_model.ImageUrl) ? "/images/products/default.jpg"
        : _model.ImageUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ? _model.ImageUrl
        : _model.ImageUrl.Contains("default.jpg", StringComparison.OrdinalIgnoreCase) ? "/images/products/default.jpg"
        : _model.ImageUrl.StartsWith("/images/products/", StringComparison.OrdinalIgnoreCase) ? "https://pos.example/".TrimEnd('/') + _model.ImageUrl : "/images/products/default.jpg";

    private bool HasCustomImage =>
        !string.IsNullOrWhiteSpace(_model.ImageUrl)
        && !_model.ImageUrl.Contains("default.jpg", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exceptions are not caught here, but the finally block still clears _loading and asks for a
    /// Select2 rebuild, so the page never stays in the loading state.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        _error = string.Empty;
        try
        {
            _categories = await ProductLocalService.GetCategoriesAsync();
            _brands = await ProductLocalService.GetBrandsAsync();
            _units = await ProductLocalService.GetUnitsAsync();
            (_stores, _warehouses) = await ProductLocalService.GetLocationsAsync();
            if (IsEditMode)
            {
                var model = await ProductLocalService.GetForEditAsync(LocalId!);
                // On a missing product, _model and the stock figures keep their earlier values and
                // only the error is set.
                if (model is null) _error = "Product not found.";
                else
                {
                    _model = model;
                    _totalStock = await ProductLocalService.GetTotalStockAsync(_model.ServerId);
                    _locationStock = await ProductLocalService.GetLocationStockAsync(_model.ServerId, _model.StockLocation);
                }
            }
            else
            {
                _model = new ProductEditModel
                {
                    Code = GenerateRandomProductCode(),
                    BarcodeSymbology = "Code128",
                    ImageUrl = "/images/products/default.jpg"
                };
                // Resets the stock figures so that numbers from a product edited earlier do not
                // flow into SummaryStock when the page switches to add mode.
                _totalStock = default;
                _locationStock = default;
            }
        }
        finally
        {
            _loading = false;
            _select2NeedsInit = true;
        }
    }
    /// <summary>
    /// A product without a positive server id has no stored stock. In that case only clearing the
    /// location resets AvailableStock. Otherwise the location's stored amount replaces
    /// AvailableStock, which makes SummaryStock equal _totalStock until the user edits it.
    /// </summary>
    private async Task LocationChangedAsync()
    {
        if (!_model.ServerId.HasValue || _model.ServerId.Value <= 0)
        {
            _locationStock = default;
            if (string.IsNullOrWhiteSpace(_model.StockLocation)) _model.AvailableStock = 0;
            return;
        }
        _locationStock = await ProductLocalService.GetLocationStockAsync(_model.ServerId, _model.StockLocation);
        _model.AvailableStock = _locationStock;
    }

    private void OpenQuickAdd(string type)
    {
        if (!CanQuickAdd(type)) return;
        _quickAddType = type; _quickAddName = string.Empty; _quickAddError = string.Empty;
    }
    private void CloseQuickAdd()
    {
        // Ignored while a quick-add save is running, so the dialog cannot close mid-save.
        if (_quickAddSaving) return; _quickAddType = null; _quickAddError = string.Empty;
    }
    private async Task SaveQuickAddAsync()
    {
        // Blocks a second save while one is running, a closed dialog, and types the user may no
        // longer create.
        if (_quickAddSaving || _quickAddType is null || !CanQuickAdd(_quickAddType)) return;
        var name = _quickAddName.Trim();
        // Checked after trimming, so a name of only spaces counts as empty.
        if (name.Length is < 1 or > 100) { _quickAddError = "Enter a name of up to 100 characters."; return; }
        _quickAddSaving = true; _quickAddError = string.Empty;
        try
        {
            if (_quickAddType == "category")
            {
                var setting = await DefaultSettingLocalService.GetAsync();
                var dialogModel = new CategoryEditModel { CategoryName = name };
                var result = await CategoryLocalService.SaveAsync(dialogModel, setting?.CustomerBonusEnabled == true);
                if (!result.Success) { _quickAddError = result.Message; return; }
                // The widgets are torn down before the list is replaced so they can be rebuilt
                // over the new options once the flag set below triggers initSelect2 after render.
                await JS.InvokeVoidAsync("mirelinProduct.destroySelect2");
                _categories = await ProductLocalService.GetCategoriesAsync();
                // Selects the new entry by the server id that the save returned.
                _model.CategoryId = result.ServerId;
            }
            else if (_quickAddType == "brand")
            {
                var dialogModel = new BrandEditModel { BrandName = name };
                var result = await BrandLocalService.SaveAsync(dialogModel);
                if (!result.Success) { _quickAddError = result.Message; return; }
                await JS.InvokeVoidAsync("mirelinProduct.destroySelect2");
                _brands = await ProductLocalService.GetBrandsAsync();
                _model.BrandId = result.ServerId;
            }
            else
            {
                var dialogModel = new UnitEditModel { UnitName = name };
                var result = await UnitLocalService.SaveAsync(dialogModel);
                if (!result.Success) { _quickAddError = result.Message; return; }
                await JS.InvokeVoidAsync("mirelinProduct.destroySelect2");
                _units = await ProductLocalService.GetUnitsAsync();
                _model.UnitId = result.ServerId;
            }
            // Reached only on success; any failed result returned earlier and left the dialog open
            // with its message.
            _quickAddType = null; _select2NeedsInit = true;
        }
        catch { _quickAddError = "Unable to save this item locally."; }
        finally { _quickAddSaving = false; }
    }

    private async Task SaveAsync()
    {
        // Guards against a double submit while a save is still running.
        if (_saving) return;
        _saving = true; _error = string.Empty;
        try
        {
            var result = await ProductLocalService.SaveAsync(_model);
            if (!result.Success) { _error = result.Message; return; }
            // The success toast is sent before navigating away; on failure the page stays put with
            // the error set.
            await JS.InvokeVoidAsync(
                "mirelinToast.flash",
                "success",
                IsEditMode ? "Product updated successfully!" : "Product created successfully!",
                "Success!",
                "product"
            );
            Navigation.NavigateTo("/products");
        }
        catch { _error = "Unable to save Product."; }
        finally { _saving = false; }
    }
    private async Task HandleInvalidSubmitAsync(EditContext editContext)
    {
        // Joins up to four distinct, non-blank messages with spaces, and falls back to a generic
        // prompt when there are none.
        var messages = editContext.GetValidationMessages().Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().Take(4).ToList();
        var message = messages.Count > 0 ? string.Join(" ", messages) : "Please review the form and correct the highlighted fields.";
        await JS.InvokeVoidAsync("mirelinToast.error", message, "Validation Error", "product");
    }
    private async Task ImageSelectedAsync(InputFileChangeEventArgs args)
    {
        _error = string.Empty;
        var file = args.File;
        // 1024 * 1024 is 1,048,576 bytes. The read stream below uses the same limit.
        if (file.Size > 1024 * 1024) { _error = "File size exceeds 1 MB."; return; }
        if (!new[] { "image/jpeg", "image/png", "image/gif" }.Contains(file.ContentType, StringComparer.OrdinalIgnoreCase)) { _error = "Please upload a valid image file (JPG, PNG, GIF)."; return; }
        await using var stream = file.OpenReadStream(1024 * 1024);
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        // The image is kept inline as a data URL, which HasLocalImage and PreviewImage recognise
        // by its prefix.
        _model.ImageUrl = $"data:{file.ContentType};base64,{Convert.ToBase64String(memory.ToArray())}";
    }
    /// <summary>
    /// Resetting to the default path makes HasCustomImage false.
    /// </summary>
    private void RemoveImage() => _model.ImageUrl = "/images/products/default.jpg";
    private void BackToList() => Navigation.NavigateTo("/products");

    private static string GenerateRandomProductCode()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        // Six picks from 36 symbols give 36^6, about 2.18 billion possible codes.
        return new string(Enumerable.Range(0, 6).Select(_ => chars[Random.Shared.Next(chars.Length)]).ToArray());
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs once per flag set and only after loading, so that the select elements are already
        // rendered when Select2 attaches.
        if (!_loading && _select2NeedsInit)
        {
            _select2NeedsInit = false;
            await JS.InvokeVoidAsync("mirelinProduct.initSelect2");
        }

        // Shows a toast only when the error text changes, so later re-renders do not repeat it.
        // Clearing the error resets the tracker, so the same message can toast again later.
        if (!string.Equals(_error, _lastToastError, StringComparison.Ordinal))
        {
            _lastToastError = _error;

            if (!string.IsNullOrWhiteSpace(_error))
            {
                await JS.InvokeVoidAsync(
                    "mirelinToast.error",
                    _error,
                    "Error!",
                    "product"
                );
            }
        }
    }
    /// <summary>
    /// Destroys the Select2 widgets on teardown and ignores any interop failure while the page is
    /// going away.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            await JS.InvokeVoidAsync(
                "mirelinProduct.destroySelect2"
            );
        }
        catch
        {

        }
    }
}
