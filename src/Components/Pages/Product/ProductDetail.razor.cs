/*
 * Code-behind for a product detail page. Each time parameters are set, it loads the default
 * settings and then the product for LocalId; the settings drive money formatting, and the product
 * drives the low-stock flag, stock bar width and profit margin. Deleting asks for confirmation
 * through JavaScript, shows a toast with the outcome, and returns to the product list only on
 * success.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Mirelin.Maui.Components.Pages.Product
{
    public partial class ProductDetail
    {
        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        [Inject]
        private NavigationManager Navigation { get; set; } = null!;

        [Inject]
        private Mirelin.Maui.Services.Settings.DefaultSettingLocalService DefaultSettingLocalService { get; set; } = null!;

        [Inject]
        private Mirelin.Maui.Services.Product.ProductLocalService ProductLocalService { get; set; } = null!;

        [Parameter]
        public string LocalId { get; set; } = string.Empty;

        private bool _loading = true;
        private bool _deleting;

        private Mirelin.Maui.Services.Product.ProductDetailItem? _product;
        private Mirelin.Maui.Data.Entities.LocalDefaultSetting? _defaultSetting;

        /// <summary>
        /// Strictly below the alert level, so a product holding exactly the alert quantity is not
        /// low.
        /// </summary>
        private bool _isLowStock => _product != null
                                    && _product.AvailableQuantity < _product.QuantityAlert;

        private decimal _stockBarPercent
        {
            get
            {
                // The bar stays full unless stock is low with a positive alert level, and that
                // check also prevents dividing by zero.
                if (_product is null || _product.QuantityAlert <= 0 || !_isLowStock)
                    return 100M;
                // Example: 3 available with alert 10 gives 30; 0 available gives 0, which the
                // clamp raises to 4 so the bar stays visible.
                var p = _product.AvailableQuantity / _product.QuantityAlert * 100M;
                return Math.Max(4M, Math.Min(100M, p));
            }
        }

        private decimal _profitMargin
        {
            get
            {
                // A price of zero or less yields 0 to avoid dividing by zero.
                if (_product is null || _product.ProductPrice <= 0) return 0M;
                // Margin is relative to price, not cost: price 50 and cost 35 give 30, and it
                // turns negative when cost exceeds price.
                return ((_product.ProductPrice - _product.ProductCost) / _product.ProductPrice) * 100M;
            }
        }

        protected override async Task OnParametersSetAsync()
        {
            // Reset on every parameter change so a new LocalId shows loading again; the finally
            // clears it even if a load throws.
            _loading = true;

            try
            {
                _defaultSetting = await DefaultSettingLocalService.GetAsync();
                _product = await ProductLocalService.GetDetailAsync(LocalId);
            }
            finally
            {
                _loading = false;
            }
        }

        private string FormatMoney(decimal amount)
            => DefaultSettingLocalService.FormatMoney(amount, _defaultSetting);

        private void BackToList()
        {
            Navigation.NavigateTo("/products");
        }

        private void EditProduct()
        {
            Navigation.NavigateTo($"/products/edit/{LocalId}");
        }

        private async Task DeleteProductAsync()
        {
            // Ignores clicks before a product is loaded or while a delete is running.
            if (_product == null || _deleting) return;

            var confirm = await JS.InvokeAsync<bool>(
                "mirelinProduct.confirmDelete",
                _product.Name);

            if (!confirm) return;

            _deleting = true;

            try
            {
                var result = await ProductLocalService.DeleteAsync(LocalId);

                if (!result.Success)
                {
                    await JS.InvokeVoidAsync(
                        "mirelinToast.error",
                        result.Message,
                        "Error!",
                        "product");

                    // On failure the page stays open and shows the service's message.
                    return;
                }

                await JS.InvokeVoidAsync(
                    "mirelinToast.success",
                    "Product has been deleted.",
                    "Deleted!",
                    "product");

                Navigation.NavigateTo("/products");
            }
            finally
            {
                _deleting = false;
            }
        }

        private static string GetImageUrl(string? imageUrl)
        {
            if (string.IsNullOrWhiteSpace(imageUrl))
                return "/images/products/default.jpg";

            if (imageUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                return imageUrl;

            if (imageUrl.Contains("default.jpg", StringComparison.OrdinalIgnoreCase))
                return "/images/products/default.jpg";

            if (imageUrl.StartsWith("/images/products/", StringComparison.OrdinalIgnoreCase))
                return "https://pos.example/".TrimEnd('/') + imageUrl;

            return "/images/products/default.jpg";
        }
    }
}
