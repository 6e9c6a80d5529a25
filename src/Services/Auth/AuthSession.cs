using System.Text.Json;
using Mirelin.Maui.Models.Auth;

namespace Mirelin.Maui.Services.Auth;

/// <summary>
/// The signed-in user for the whole process. The login response is kept in secure storage, since
/// the access token is a secret, and is loaded again when the session is created, so a restart or
/// the headless sync launch finds the user without a new sign-in.
/// </summary>
public sealed class AuthSession
{
    private const string StorageKey = "mirelin.auth.session";

    public AuthSession()
    {
        // Layouts read IsAuthenticated synchronously, so the stored session is loaded up front.
        RestoreAsync().GetAwaiter().GetResult();
    }

    public LoginResponse? Current { get; private set; }

    /// <summary>
    /// No expiry check: an expired token still lets the user work offline.
    /// </summary>
    public bool IsAuthenticated => Current is not null && !string.IsNullOrWhiteSpace(Current.AccessToken);

    public string? AccessToken => Current?.AccessToken;

    public DateTime? AccessTokenExpiresAtUtc => Current?.ExpiresAtUtc;

    public int? TenantId => Current?.TenantId;

    /// <summary>
    /// When the server sent no slug, the one saved on this device at login is used.
    /// </summary>
    public string? TenantSlug => Current is null
        ? null
        : string.IsNullOrWhiteSpace(Current.TenantSlug) ? TenantDeviceSettings.GetTenantSlug() : Current.TenantSlug;

    public string? CompanySlug => TenantSlug;

    public string? UserId => Current?.UserId;

    public bool IsInRole(string role) =>
        Current?.Roles.Any(x => string.Equals(x, role, StringComparison.OrdinalIgnoreCase)) == true;

    public bool HasPermission(string permission) =>
        Current?.Permissions.Any(x => string.Equals(x, permission, StringComparison.OrdinalIgnoreCase)) == true;

    public async Task SetAsync(LoginResponse response)
    {
        Current = response;
        await SecureStorage.Default.SetAsync(StorageKey, JsonSerializer.Serialize(response));
    }

    /// <summary>
    /// A missing or unreadable stored session is wiped and reported as signed out.
    /// </summary>
    public async Task<bool> RestoreAsync()
    {
        if (Current is not null)
            return true;

        try
        {
            var json = await SecureStorage.Default.GetAsync(StorageKey);

            if (!string.IsNullOrWhiteSpace(json))
            {
                var response = JsonSerializer.Deserialize<LoginResponse>(json);

                if (response is not null && !string.IsNullOrWhiteSpace(response.AccessToken))
                {
                    Current = response;
                    return true;
                }
            }
        }
        catch
        {
            // A corrupt entry is treated as no session.
        }

        SecureStorage.Default.Remove(StorageKey);
        return false;
    }

    public async Task UpdateImageUrlAsync(string imageUrl)
    {
        if (Current is null)
            return;

        Current.ImageUrl = imageUrl;
        await SetAsync(Current);
    }

    /// <summary>
    /// Device settings such as the tenant slug and last email stay for the next sign-in.
    /// </summary>
    public void Clear()
    {
        Current = null;
        SecureStorage.Default.Remove(StorageKey);
    }

    public Task ClearAsync()
    {
        Clear();
        return Task.CompletedTask;
    }
}
