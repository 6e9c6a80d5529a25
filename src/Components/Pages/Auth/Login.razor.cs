/*
 * Sign-in page served at both the root and /login. On initialization it tries to restore an
 * existing session and goes straight to the dashboard if that succeeds; otherwise it fills the
 * email and tenant slug from device settings. LoginAsync sends the form model to AuthService and
 * saves the email on success. It then clears or refreshes the cached branding, depending on
 * whether the stored tenant slug changed, and navigates to the dashboard. The _isBusy flag keeps
 * submit attempts from overlapping.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Mirelin.Maui.Components.Layout;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Settings;
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Components.Pages.Auth;

[Layout(typeof(AuthLayout))]
[Route("/")]
[Route("/login")]
public partial class Login : ComponentBase
{
    // ── Injected services ──────────────────────────────
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    [Inject] private DefaultSettingLocalService DefaultSettingLocalService { get; set; } = default!;
    [Inject] private AuthSession AuthSession { get; set; } = default!;
    [Inject] private AuthService AuthService { get; set; } = default!;

    // ── Login-form assets (resolved from branding cache) ──
    private string LoginCompanyName =>
        string.IsNullOrWhiteSpace(DefaultSettingLocalService.CachedCompanyName)
            ? "Mirelin"
            : DefaultSettingLocalService.CachedCompanyName!;

    private string LoginLogoUrl =>
        DefaultSettingLocalService.ResolveLogoUrl(DefaultSettingLocalService.CachedLogoPath);

    // ── UI state ───────────────────────────────────────
    private bool _showTenantSlug = true;
    /// <summary>
    /// Set for the whole of LoginAsync and cleared in its finally block.
    /// </summary>
    private bool _isBusy;
    private bool _showPassword;

    private readonly LoginFormModel _model = new();
    private string _errorMessage = string.Empty;

    // ── Actions ────────────────────────────────────────
    private void TogglePasswordVisibility()
    {
        _showPassword = !_showPassword;
    }

    private async Task LoginAsync()
    {
        // A second submit while a login is awaiting returns at once instead of starting a parallel
        // request.
        if (_isBusy)
        {
            return;
        }

        _errorMessage = string.Empty;

        try
        {
            _isBusy = true;

            // Read before the login call so it can be compared with the slug read after a
            // successful login.
            var previousSlug = TenantDeviceSettings.GetTenantSlug();
            var result = await AuthService.LoginAsync(_model.Slug, _model.Email, _model.Password);
            if (!result.Success)
            {
                // On failure the password is kept in the form; the finally block still clears
                // _isBusy.
                _errorMessage = result.Message;
                return;
            }

            TenantDeviceSettings.SaveLastEmail(_model.Email);

            // Companies can ship different branding (company name / logo URL).
            // If the user just signed into a different company, clear the previous
            // tenant's branding cache so stale overrides don't leak; otherwise refresh it.
            var currentSlug = TenantDeviceSettings.GetTenantSlug();
            try
            {
                // The comparison ignores case, so "Acme" then "acme" counts as the same tenant and
                // takes the refresh branch.
                if (!string.Equals(previousSlug, currentSlug, StringComparison.OrdinalIgnoreCase))
                {
                    DefaultSettingLocalService.CacheBranding(null, true);
                }
                else
                {
                    await DefaultSettingLocalService.RefreshBrandingAsync(notify: true);
                }
            }
            catch
            {
                // Branding refresh is best-effort and must never block sign-in.
            }

            // Cleared before leaving the page so the password does not stay in the form model.
            _model.Password = string.Empty;
            // replace: true swaps out the login entry in navigation history.
            Navigation.NavigateTo("/dashboard", forceLoad: false, replace: true);
        }
        finally
        {
            _isBusy = false;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // A restored session skips the form entirely.
        if (await AuthSession.RestoreAsync())
        {
            Navigation.NavigateTo("/dashboard", forceLoad: false, replace: true);
            return;
        }

        var tenantSlug = TenantDeviceSettings.GetTenantSlug();
        var lastEmail = TenantDeviceSettings.GetLastEmail();

        if (!string.IsNullOrWhiteSpace(lastEmail))
        {
            _model.Email = lastEmail;
        }

        if (!string.IsNullOrWhiteSpace(tenantSlug))
        {
            _model.Slug = tenantSlug;
            // With a stored slug the slug field is hidden and the stored value is submitted.
            _showTenantSlug = false;
        }
        else
        {
            _showTenantSlug = true;
        }
    }
    /// <summary>
    /// The data-annotation attributes supply the validation messages shown for each field.
    /// </summary>
    private sealed class LoginFormModel
    {
        [Required(ErrorMessage = "Company slug is required.")]
        public string Slug { get; set; } = string.Empty;

        [Required(ErrorMessage = "Email is required.")]
        [EmailAddress(ErrorMessage = "Enter a valid email.")]
        public string Email { get; set; } = string.Empty;

        [Required(ErrorMessage = "Password is required.")]
        public string Password { get; set; } = string.Empty;
    }
}
