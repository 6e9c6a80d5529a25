/*
 * Carries sign-in data: the credentials and device details sent to log in, the session and
 * identity returned, and a success-or-failure wrapper built through Ok or Fail.
 */
using System.ComponentModel.DataAnnotations;

namespace Mirelin.Maui.Models.Auth;

public sealed class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
}

public sealed class LoginResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public string MobileSessionId { get; set; } = string.Empty;
    public int TenantId { get; set; }
    public string TenantSlug { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>
    /// These are nullable but start as empty strings, so they hold null only when explicitly set to
    /// null.
    /// </summary>
    public string? Email { get; set; } = string.Empty;
    public string? FullName { get; set; } = string.Empty;
    public string? ImageUrl { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
}

/// <summary>
/// Ok leaves Message empty and Fail leaves Data null, so callers check Success before reading Data.
/// </summary>
public sealed class LoginResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public LoginResponse? Data { get; init; }

    public static LoginResult Ok(LoginResponse data) =>
        new()
        {
            Success = true,
            Data = data
        };

    public static LoginResult Fail(string message) =>
        new()
        {
            Success = false,
            Message = message
        };
}
