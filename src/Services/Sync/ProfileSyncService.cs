/*
 * Fetches the signed-in user's profile for the current tenant and stores its image URL in the auth
 * session. Every failure is ignored silently, including a missing session, a non-success status,
 * an empty body or an exception. In each of those cases the session is left unchanged.
 */
using System.Net.Http.Json;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Sync;

public sealed class ProfileSyncService
{
    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public ProfileSyncService(ApiClient apiClient, AuthSession authSession)
    {
        _apiClient = apiClient;
        _authSession = authSession;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        if (!_authSession.IsAuthenticated || string.IsNullOrWhiteSpace(_authSession.TenantSlug)) return;
        try
        {
            var route = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/profile";
            var response = await _apiClient.GetAsync(route, true, cancellationToken: cancellationToken);
            if (!response.IsSuccessStatusCode) return;
            var page = await response.Content.ReadFromJsonAsync<ProfileResponse>(cancellationToken: cancellationToken);
            if (page is null) return;
            // A null image URL is stored as an empty string.
            await _authSession.UpdateImageUrlAsync(page.ImageUrl ?? string.Empty);
        }
        catch { }
    }

    private sealed class ProfileResponse { public string? ImageUrl { get; set; } }
}
