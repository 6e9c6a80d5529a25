/*
 * Signs in against a local server and calls the app's services directly. The store and warehouse
 * services save rows under negative local ids and queue them, SyncOrchestrationService pushes and
 * pulls, and ApiClient reads the server's location feed. The two full syncs cover the create path
 * and then the edit path.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Location;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Store;
using Mirelin.Maui.Services.Sync;
using Mirelin.Maui.Services.Warehouse;

namespace Mirelin.Maui.Tests;

/// <summary>
/// A store and a warehouse added and edited as their forms save them, pushed to the shop's server.
/// </summary>
public sealed class LocationTests
{
    [Fact]
    public async Task StoreAndWarehouseCreatedLocallyGetServerIdsAndTheirEditsReachTheServer()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var sync = services.GetRequiredService<SyncOrchestrationService>();
        var stores = services.GetRequiredService<StoreLocalService>();
        var warehouses = services.GetRequiredService<WarehouseLocalService>();

        var store = await stores.SaveAsync(new StoreEditModel { StoreName = "Harbour Road", PhoneNumber = "555-0101", City = "Portsea" });
        var warehouse = await warehouses.SaveAsync(new WarehouseEditModel { Name = "North Depot", PhoneNumber = "555-0202", City = "Portsea" });
        Assert.True(store.Success && warehouse.Success, store.Message + warehouse.Message);
        // Before any sync, both rows carry negative ids, meaning they exist only on the device.
        Assert.True(store.ServerId < 0 && warehouse.ServerId < 0);
        Assert.True(await sync.RunFullSyncAsync());

        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        var storeId = (await db.Table<LocalStore>().Where(x => x.StoreName == "Harbour Road").FirstAsync()).ServerId;
        var warehouseId = (await db.Table<LocalWarehouse>().Where(x => x.Name == "North Depot").FirstAsync()).ServerId;
        // After the push the rows hold server ids. The exact counts show the pull matched each
        // pushed row instead of adding a second copy.
        Assert.True(storeId > 1 && warehouseId > 1);
        Assert.Equal((2, 2), (await db.Table<LocalStore>().CountAsync(), await db.Table<LocalWarehouse>().CountAsync()));

        // As the edit forms load and save them.
        var storeEdit = (await stores.GetForEditAsync(storeId))!;
        storeEdit.City = "Eastleigh";
        var warehouseEdit = (await warehouses.GetForEditAsync(warehouseId))!;
        warehouseEdit.PhoneNumber = "555-0303";
        Assert.True((await stores.SaveAsync(storeEdit)).Success && (await warehouses.SaveAsync(warehouseEdit)).Success);
        Assert.True(await sync.RunFullSyncAsync());

        // The feed is read straight from the server, so these checks see what it holds rather than
        // the local copy: names unchanged, edited fields updated.
        var feed = JsonNode.Parse(await (await services.GetRequiredService<ApiClient>()
            .GetAsync($"api/app/{ShopServer.Slug}/sync/locations/pull")).Content.ReadAsStringAsync())!;
        var heldStore = Assert.Single(feed["stores"]!.AsArray(), x => (int)x!["id"]! == storeId)!;
        var heldWarehouse = Assert.Single(feed["warehouses"]!.AsArray(), x => (int)x!["id"]! == warehouseId)!;
        Assert.Equal(("Harbour Road", "Eastleigh"), ((string)heldStore["storeName"]!, (string)heldStore["city"]!));
        Assert.Equal(("North Depot", "555-0303"), ((string)heldWarehouse["name"]!, (string)heldWarehouse["phoneNumber"]!));
        // FindAsync looks rows up by primary key, so this only passes while LocalStore is keyed by
        // its server id.
        Assert.Equal("Eastleigh", (await db.FindAsync<LocalStore>(storeId)).City);
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
    }
}
