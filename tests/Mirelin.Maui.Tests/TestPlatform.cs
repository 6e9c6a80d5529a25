using Microsoft.Extensions.DependencyInjection;
using Mirelin.Host;
using Mirelin.Maui.Models.Auth;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Sync;

// The platform's preferences and secure storage are one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirelin.Maui.Tests;

/// <summary>
/// The Host's platform setup over a fresh data folder, once per test, so each test starts with no
/// session and no local database.
/// </summary>
public static class TestPlatform
{
    public static void Install() =>
        PlatformEssentials.Install(Path.Combine(Path.GetTempPath(), "mirelin-tests-" + Guid.NewGuid().ToString("N")));

    /// <summary>
    /// The app's services as MauiProgram joins them, signed in to the server and synced once.
    /// </summary>
    public static async Task<IServiceProvider> SignInAsync(ShopServer server, string email = ShopServer.AdminEmail, string password = ShopServer.AdminPassword)
    {
        Install();
        Environment.SetEnvironmentVariable("MIRELIN_API_BASE_URL", server.Url.ToString());
        var services = MauiProgram.CreateMauiApp().Services;
        Assert.True((await services.GetRequiredService<AuthService>().LoginAsync(ShopServer.Slug, email, password)).Success);
        Assert.True(await services.GetRequiredService<SyncOrchestrationService>().RunFullSyncAsync());
        return services;
    }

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
