namespace Mirelin.Maui.Services.Auth;

/// <summary>
/// Device-wide record of which terms and conditions version was accepted; a new version asks
/// again.
/// </summary>
public static class TermsDeviceSettings
{
    public const string CurrentVersion = "1";

    private const string AcceptedVersionKey = "mirelin.terms.accepted_version";

    public static bool HasAcceptedCurrentVersion =>
        Preferences.Default.Get(AcceptedVersionKey, string.Empty) == CurrentVersion;

    public static void AcceptCurrentVersion() => Preferences.Default.Set(AcceptedVersionKey, CurrentVersion);
}
