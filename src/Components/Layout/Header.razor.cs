/*
 * Code-behind for a layout header that runs a product search overlay, shows the signed-in user's
 * profile, and handles sidebar toggling, POS navigation and logout. Opening the search clears the
 * query and results and sets a flag. OnAfterRenderAsync uses that flag to call a JavaScript
 * activate function once, after the next render. Each input change asks ProductLocalService for
 * matches. Stock helpers turn each location's quantity into CSS classes and bar widths. Profile
 * values come from AuthSession, with fallbacks when there is no session or a field is blank.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Product;
using Microsoft.AspNetCore.Components.Web;
using System.Text.Json;

namespace Mirelin.Maui.Components.Layout;

public partial class Header : ComponentBase
{
        private bool _searchOpen;
        private string _searchText = string.Empty;
        private List<ProductListItem> _searchResults = new();
        private bool _searching;
        /// <summary>
        /// One-shot flag: OpenSearchAsync sets it, and OnAfterRenderAsync clears it before the
        /// JavaScript call, so activation runs once per opening.
        /// </summary>
        private bool _focusSearch;

        private async Task OpenSearchAsync()
        {
            _searchOpen = true;
            _searchText = string.Empty;
            _searchResults = new List<ProductListItem>();
            _focusSearch = true;
            // Requests a render so the overlay appears and OnAfterRenderAsync runs and sees the
            // focus flag.
            await InvokeAsync(StateHasChanged);
        }

        private async Task SearchChangedAsync(ChangeEventArgs args)
        {
            _searchText = args.Value?.ToString() ?? string.Empty;
            _searching = true;
            var results = await ProductLocalService.GetListAsync(_searchText);
            // Caps the list at the first 30 matches.
            _searchResults = results.Take(30).ToList();
            _searching = false;
        }

        private void CloseSearch() => _searchOpen = false;

        private void OpenProduct(string localId)
        {
            _searchOpen = false;
            // Escaping keeps the id as one path segment, so "a/b" becomes "a%2Fb".
            Navigation.NavigateTo("/products/detail/" + Uri.EscapeDataString(localId));
        }

        /// <summary>
        /// Zero or negative gives stock-zero, 9.5 gives stock-medium, and 10 or more gives
        /// stock-high.
        /// </summary>
        private static string StockClass(decimal quantity)
            => quantity <= 0 ? "stock-zero" : quantity < 10 ? "stock-medium" : "stock-high";

        private static string StockBarClass(ProductListItem product, ProductStockLocationItem location)
        {
            if (location.AvailableQuantity < 0)
            {
                return "negative";
            }

            // Only positive quantities count here. DefaultIfEmpty(0) stops Max throwing when there
            // are none.
            var maximum = product.StockLocations
                .Where(x => x.AvailableQuantity > 0)
                .Select(x => x.AvailableQuantity)
                .DefaultIfEmpty(0)
                .Max();

            // Every location tied for the largest positive quantity gets primary. If nothing is
            // positive, all get secondary.
            return maximum > 0 && location.AvailableQuantity == maximum ? "primary" : "secondary";
        }

        private static string StockBarWidth(ProductListItem product, ProductStockLocationItem location)
        {
            // Uses absolute values so negative stock scales against the same maximum.
            var maximum = product.StockLocations
                .Select(x => Math.Abs(x.AvailableQuantity))
                .DefaultIfEmpty(0)
                .Max();

            if (maximum <= 0 || location.AvailableQuantity == 0)
            {
                return "0";
            }

            // With quantities 40 and -5, the maximum is 40, so -5 gives 12.5 and 2 gives 5, raised
            // to the 8 minimum. Invariant culture keeps a dot as the CSS decimal separator.
            return Math.Max(8, Math.Abs(location.AvailableQuantity) / maximum * 100).ToString("0.##", CultureInfo.InvariantCulture);
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (_focusSearch)
            {
                _focusSearch = false;
                await JS.InvokeVoidAsync("mirelinProductSearch.activate");
            }
        }

        private static string ProductImage(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "images/products/default.jpg";
            }

            // Data URIs and absolute URLs pass through. A rooted path is excluded because on
            // Unix-like systems it can parse as an absolute file URI.
            if (path.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                || (!path.StartsWith('/') && Uri.TryCreate(path, UriKind.Absolute, out _)))
            {
                return path;
            }

            // Strips leading '~' and '/' before joining to the host, so "~/img/a.jpg" becomes host
            // + "/img/a.jpg".
            return $"{"https://pos.retailhost.example/".TrimEnd('/')}/{path.TrimStart('~', '/')}";
        }

    [Parameter] public EventCallback OnSidebarToggle { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ProductLocalService ProductLocalService { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    private string FullName => string.IsNullOrWhiteSpace(AuthSession.Current?.FullName)
        ? "User"
        : AuthSession.Current.FullName;

    private string Email => AuthSession.Current?.Email ?? string.Empty;

    private string TenantSlug => AuthSession.Current?.TenantSlug ?? string.Empty;

    /// <summary>
    /// Only the first role is shown.
    /// </summary>
    private string RoleName => AuthSession.Current?.Roles?.FirstOrDefault() ?? "User";

    private bool CanViewPos => AuthSession.IsInRole("Admin") || AuthSession.HasPermission("CanViewPOS");

    /// <summary>
    /// Resolves the avatar path by the same rules as ProductImage.
    /// </summary>
    private string ProfileAvatar
    {
        get
        {
            var imageUrl = AuthSession.Current?.ImageUrl;

            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                return "images/products/default.jpg";
            }

            if (imageUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                return imageUrl;
            }

            if (!imageUrl.StartsWith('/') && Uri.TryCreate(imageUrl, UriKind.Absolute, out _))
            {
                return imageUrl;
            }

            return $"{"https://pos.retailhost.example/".TrimEnd('/')}/{imageUrl.TrimStart('~', '/')}";
        }
    }

    private Task ToggleSidebarAsync()
    {
        return OnSidebarToggle.InvokeAsync();
    }

    private void OpenPos()
    {
        Navigation.NavigateTo("/pos");
    }
    private async Task Logout()
    {
        // If logout fails, the user is alerted and stays signed in on this page.
        if (!await AuthService.LogoutAsync())
        {
            await JS.InvokeVoidAsync("alert", "Unable to log out. Connect to the internet and try again so this account can be released from this device.");
            return;
        }

        // forceLoad makes a full page load, which drops in-memory component state.
        Navigation.NavigateTo("/login", forceLoad: true);
    }
}
