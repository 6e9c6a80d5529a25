/*
 * Signs a user in to a tenant and out again over the app's HTTP API, returning each outcome as a
 * LoginResult or a bool instead of letting errors escape. LoginAsync normalizes the input, posts
 * credentials along with a per-install device id and a readable device name, and on a complete
 * response stores it in the shared AuthSession and saves the tenant slug. LogoutAsync reads that
 * same session to build its path and clears it once the server accepts or rejects the token. The
 * device id is kept in Preferences, so every login from one install sends the same value.
 */
using System.Net;
using System.Net.Http.Json;
using Mirelin.Maui.Models.Auth;
using Mirelin.Maui.Services.Api;

namespace Mirelin.Maui.Services.Auth;

public sealed class AuthService
{
    private const string DeviceIdKey = "mirelin.device.login_id";

    private readonly ApiClient _apiClient;
    private readonly AuthSession _authSession;

    public AuthService(ApiClient apiClient, AuthSession authSession)
    {
        _apiClient = apiClient;
        _authSession = authSession;
    }

    public async Task<LoginResult> LoginAsync(
        string slug,
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        // The slug is trimmed and lowercased before validation, so a whitespace-only value fails
        // the required check below.
        slug = slug.Trim().ToLowerInvariant();
        email = email.Trim();

        if (string.IsNullOrWhiteSpace(slug))
        {
            return LoginResult.Fail("Company slug is required.");
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            return LoginResult.Fail("Email is required.");
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            return LoginResult.Fail("Password is required.");
        }

        try
        {
            var request = new LoginRequest
            {
                Email = email,
                Password = password,
                DeviceId = GetOrCreateDeviceId(),
                DeviceName = GetDeviceName()
            };

            // Escaping keeps the slug a single path segment, so a slash or space in it cannot
            // alter the route.
            var path = $"api/app/{Uri.EscapeDataString(slug)}/auth/login";

            using var response = await _apiClient.PostAsync(path, request, requiresAuth: false, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // For a failed status, ReadErrorAsync prefers the server's own message and falls
                // back to a text chosen by status code.
                return LoginResult.Fail(await ReadErrorAsync(response, cancellationToken));
            }

            var result = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken);

            // Both the access token and the mobile session id must be present; otherwise the
            // session is left untouched and login fails.
            if (result is null ||
                string.IsNullOrWhiteSpace(result.AccessToken) ||
                string.IsNullOrWhiteSpace(result.MobileSessionId))
            {
                return LoginResult.Fail("Invalid response from server.");
            }

            await _authSession.SetAsync(result);

            // The server's slug wins when it sends one. For example, if the user typed "acme" and
            // the server returns an empty slug, "acme" is saved.
            TenantDeviceSettings.SaveTenantSlug(
                string.IsNullOrWhiteSpace(result.TenantSlug) ? slug : result.TenantSlug);

            return LoginResult.Ok(result);
        }
        catch (HttpRequestException)
        {
            return LoginResult.Fail("Unable to connect to the server.");
        }
        catch (TaskCanceledException)
        {
            // This catch also runs when the caller cancels the token, and that case gets the same
            // timeout message.
            return LoginResult.Fail("The server request timed out.");
        }
        catch
        {
            // Covers everything else, such as a body that cannot be read as a LoginResponse.
            return LoginResult.Fail("Unable to complete login.");
        }
    }

    public async Task<bool> LogoutAsync(CancellationToken cancellationToken = default)
    {
        // With no usable session, there is nothing to send, so local state is cleared and logout
        // counts as successful.
        if (_authSession.Current is null ||
            string.IsNullOrWhiteSpace(_authSession.TenantSlug) ||
            string.IsNullOrWhiteSpace(_authSession.AccessToken))
        {
            _authSession.Clear();

            return true;
        }

        try
        {
            var path = $"api/app/{Uri.EscapeDataString(_authSession.TenantSlug)}/auth/logout";

            using var response = await _apiClient.PostAsync(
                path,
                new { },
                requiresAuth: true,
                cancellationToken);

            // A 401 means the server no longer accepts the token, so the session is still cleared.
            // Any other failure keeps the session and returns false, so logout can be retried.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized)
            {
                return false;
            }

            _authSession.Clear();

            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException)
        {
            return false;
        }
    }

    private static string GetOrCreateDeviceId()
    {
        // The id is created once and reused afterwards: a GUID in "N" form, 32 hex digits without
        // hyphens.
        var deviceId = Preferences.Default.Get(DeviceIdKey, string.Empty);

        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            return deviceId;
        }

        deviceId = Guid.NewGuid().ToString("N");
        Preferences.Default.Set(DeviceIdKey, deviceId);

        return deviceId;
    }

    private static string GetDeviceName()
    {
        var deviceName = DeviceInfo.Current.Name?.Trim();
        var model = DeviceInfo.Current.Model?.Trim();
        var platform = DeviceInfo.Current.Platform.ToString();

        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            // For example, name "Pixel" on Android gives "Pixel (Android)", while a name that
            // equals the platform text is returned alone, without the suffix.
            return string.Equals(deviceName, platform, StringComparison.OrdinalIgnoreCase)
                ? deviceName
                : $"{deviceName} ({platform})";
        }

        if (!string.IsNullOrWhiteSpace(model))
        {
            return $"{model} ({platform})";
        }

        return platform;
    }

    private static async Task<string> ReadErrorAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            // If the body is not a JSON object, TryGetProperty throws, and the catch below falls
            // through to the status mapping.
            var json = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(cancellationToken);

            if (json.TryGetProperty("message", out var message))
            {
                return message.GetString() ?? "Login failed.";
            }
        }
        catch
        {
            // Swallow and use generic message.
        }

        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Invalid email or password.",
            HttpStatusCode.Forbidden => "You do not have access to this application.",
            HttpStatusCode.NotFound => "Company/Tenant not found.",
            _ => "Login failed."
        };
    }
}
