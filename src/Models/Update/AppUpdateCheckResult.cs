namespace Mirelin.Maui.Models.Update;

/// <summary>
/// Manifest is set only when an update is available; Message holds the reason a check failed.
/// </summary>
public sealed record AppUpdateCheckResult(
    bool Success,
    bool UpdateAvailable,
    bool IsMandatory,
    AppUpdateManifest? Manifest,
    string Message)
{
    public static AppUpdateCheckResult NoUpdate() => new(true, false, false, null, string.Empty);

    public static AppUpdateCheckResult Failed(string message) => new(false, false, false, null, message);
}
