/*
 * Takes a product through the app's services after signing in against a local server. A category,
 * brand and unit are saved under negative local ids, a product points at them, and one full sync
 * runs; then the product is deleted and a second sync runs. The push must send the references and
 * rewrite the product's links to the server ids they receive. The server's product feed, read by
 * ServerProductsAsync, checks both the create and the delete.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Models.Brand;
using Mirelin.Maui.Models.Category;
using Mirelin.Maui.Models.Product;
using Mirelin.Maui.Models.Unit;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Brand;
using Mirelin.Maui.Services.Category;
using Mirelin.Maui.Services.Product;
using Mirelin.Maui.Services.Sync;
using Mirelin.Maui.Services.Unit;

namespace Mirelin.Maui.Tests;

/// <summary>
/// A product made on the product form, over a category, brand and unit quick-added beside it,
/// pushed to the shop's server and deleted again.
/// </summary>
public sealed class ProductTests
{
    [Fact]
    public async Task ProductOnQuickAddedReferencesReachesServerWithTheirServerIdsAndItsDeleteFollows()
    {
        await using var server = await ShopServer.StartAsync();
        var services = await TestPlatform.SignInAsync(server);
        var sync = services.GetRequiredService<SyncOrchestrationService>();
        var products = services.GetRequiredService<ProductLocalService>();

        // As the form's quick-add dialog saves each one; their ids stay local (negative) until pushed.
        var category = await services.GetRequiredService<CategoryLocalService>().SaveAsync(new CategoryEditModel { CategoryName = "Bakery" }, false);
        var brand = await services.GetRequiredService<BrandLocalService>().SaveAsync(new BrandEditModel { BrandName = "Village Oven" });
        var unit = await services.GetRequiredService<UnitLocalService>().SaveAsync(new UnitEditModel { UnitName = "Loaf" });
        // Each reference still has a negative id, so the product below is saved pointing at ids
        // the server has never seen.
        Assert.True(category.ServerId < 0 && brand.ServerId < 0 && unit.ServerId < 0);
        var saved = await products.SaveAsync(new ProductEditModel
        {
            Name = "Rye Bread", Code = "BRD-001", CategoryId = category.ServerId, BrandId = brand.ServerId, UnitId = unit.ServerId,
            BarcodeSymbology = "Code128", ProductPrice = 3.5m, ProductCost = 2.25m, TaxType = "Exclusive", DiscountType = "Fixed", QuantityAlert = 6,
        });
        Assert.True(saved.Success, saved.Message);
        Assert.True(await sync.RunFullSyncAsync());

        var db = await services.GetRequiredService<LocalDatabase>().GetConnectionAsync();
        var references = (
            (await db.Table<LocalCategory>().Where(x => x.CategoryName == "Bakery").FirstAsync()).ServerId,
            (await db.Table<LocalBrand>().Where(x => x.BrandName == "Village Oven").FirstAsync()).ServerId,
            (await db.Table<LocalUnit>().Where(x => x.UnitName == "Loaf").FirstAsync()).ServerId);
        // The references are looked up by name because their local rows now carry positive server
        // ids from the push.
        Assert.True(references.Item1 > 0 && references.Item2 > 0 && references.Item3 > 0);
        var product = await db.Table<LocalProduct>().Where(x => x.LocalId == saved.LocalId).FirstAsync();
        var feed = await ServerProductsAsync(services);
        var held = Assert.Single(feed["products"]!.AsArray(), x => (int)x!["id"]! == product.ServerId)!;
        // The server's product holds the references' server ids, not the negative ones it was
        // saved with, so the links were rewritten before sending.
        Assert.Equal(references, ((int)held["categoryId"]!, (int)held["brandId"]!, (int)held["unitId"]!));
        Assert.Equal(("Rye Bread", "BRD-001", 3.5m, 2.25m), ((string)held["name"]!, (string)held["code"]!, (decimal)held["productPrice"]!, (decimal)held["productCost"]!));
        // Pulled back unchanged, and once.
        Assert.Equal(6, await db.Table<LocalProduct>().CountAsync());
        // The local product read back after the pull must carry the same references and values as
        // the server copy. The table count of 6 just above rules out a second copy added by the
        // pull.
        Assert.Equal((references.Item1, references.Item2, references.Item3, "Rye Bread", "BRD-001", 3.5m, 2.25m, 6m),
            (product.CategoryId, product.BrandId, product.UnitId, product.Name, product.Code, product.ProductPrice, product.ProductCost, product.QuantityAlert));

        // The delete uses the local id. After the sync the local row must be gone, and the server
        // feed must drop the product and list its id among deletedProductIds.
        Assert.True((await products.DeleteAsync(saved.LocalId)).Success);
        Assert.True(await sync.RunFullSyncAsync());

        Assert.Equal(0, await db.Table<LocalProduct>().Where(x => x.LocalId == saved.LocalId).CountAsync());
        feed = await ServerProductsAsync(services);
        Assert.DoesNotContain(feed["products"]!.AsArray(), x => (int)x!["id"]! == product.ServerId);
        Assert.Contains(feed["deletedProductIds"]!.AsArray(), x => (int)x! == product.ServerId);
        Assert.Equal(0, await db.Table<SyncQueueItem>().CountAsync());
    }

    /// <summary>The server's product feed from the start, read as the signed-in user.</summary>
    private static async Task<JsonNode> ServerProductsAsync(IServiceProvider services) =>
        JsonNode.Parse(await (await services.GetRequiredService<ApiClient>().GetAsync($"api/app/{ShopServer.Slug}/sync/products/pull")).Content.ReadAsStringAsync())!;
}
