using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Category;
using Mirelin.Maui.Services.Auth;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Sync;

namespace Mirelin.Maui.Tests;

/// <summary>
/// The app's services as MauiProgram joins them, against the shop's server.
/// </summary>
public sealed class SyncTests
{
    public SyncTests() => TestPlatform.EnsureInstalled();

    [Fact]
    public async Task CategoryCreatedLocallyIsPushedGetsServerIdAndComesBackUnchanged()
    {
        await using var server = await ShopServer.StartAsync();
        Environment.SetEnvironmentVariable("MIRELIN_API_BASE_URL", server.Url.ToString());
        var services = MauiProgram.CreateMauiApp().Services;
        Assert.True((await services.GetRequiredService<AuthService>().LoginAsync(ShopServer.Slug, ShopServer.AdminEmail, ShopServer.AdminPassword)).Success);
        var sync = services.GetRequiredService<SyncOrchestrationService>();
        Assert.True(await sync.RunFullSyncAsync());

        var saved = await services.GetRequiredService<CategoryLocalService>()
            .SaveAsync(new CategoryEditModel { CategoryName = "Frozen Food", ProfitPercent = 12.5m, PriceLocked = true }, true);
        Assert.True(saved.Success, saved.Message);
        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        Assert.True((await db.Table<LocalCategory>().Where(x => x.CategoryName == "Frozen Food").FirstAsync()).ServerId < 0);

        Assert.True(await sync.RunFullSyncAsync());

        var category = await db.Table<LocalCategory>().Where(x => x.CategoryName == "Frozen Food").ToListAsync();
        Assert.Single(category);
        Assert.True(category[0].ServerId > 3);
        Assert.Equal(12.5m, category[0].ProfitPercent);
        Assert.True(category[0].PriceLocked);
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
        Assert.Equal(4, await db.Table<LocalCategory>().CountAsync());
    }
}
