using Mirelin.Host;
using Mirelin.Maui.Models.Auth;

// The tests share the platform's preference and secure-storage files, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirelin.Maui.Tests;

/// <summary>
/// The Host's platform setup, once per test run, over a fresh data folder.
/// </summary>
public static class TestPlatform
{
    private static readonly Lazy<string> DataDirectory = new(() =>
    {
        var folder = Path.Combine(Path.GetTempPath(), "mirelin-tests-" + Guid.NewGuid().ToString("N"));
        PlatformEssentials.Install(folder);
        return folder;
    });

    public static string EnsureInstalled() => DataDirectory.Value;

    public static LoginResponse Login(int tenantId, string userId) => new()
    {
        AccessToken = "token-" + userId,
        ExpiresAtUtc = DateTime.UtcNow.AddHours(1),
        MobileSessionId = "session-" + userId,
        TenantId = tenantId,
        TenantSlug = "demo",
        UserId = userId,
        Roles = ["Admin"],
        Permissions = ["CanViewPOS"]
    };
}
