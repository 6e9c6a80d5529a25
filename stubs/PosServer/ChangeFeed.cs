// Stand-in for the shop's web server: the paged change feeds `api/app/{slug}/sync/{feed}/pull` (see README).
using System.Text.Json.Nodes;

namespace Mirelin.PosServer;

/// <summary>
/// One list of a feed page: rows of a collection under ListName, the ids deleted from it under
/// DeletedName. Shape adds values computed at read time to each row sent (the row is a copy).
/// </summary>
public sealed record FeedList(string ListName, string Collection, string DeletedName, Action<Tenant, JsonObject>? Shape = null);

/// <summary>What one page covers: changes with Since &lt; changedTicks &lt;= Until.</summary>
public sealed record FeedWindow(Tenant Tenant, long Since, long Until)
{
    public bool Contains(long ticks) => ticks > Since && ticks <= Until;
}

/// <summary>A feed: its lists, then extras that add the page's other members.</summary>
public sealed record Feed(IReadOnlyList<FeedList> Lists, params Action<FeedWindow, JsonObject>[] Extras);

public static class ChangeFeed
{
    /// <summary>Feeds by the path part in `api/app/{slug}/sync/{name}/pull`.</summary>
    public static readonly IReadOnlyDictionary<string, Feed> Feeds = new Dictionary<string, Feed>
    {
        ["reference"] = new(
            [
                new("categories", "categories", "deletedCategoryIds"),
                new("brands", "brands", "deletedBrandIds"),
                new("units", "units", "deletedUnitIds"),
                new("expenseCategories", "expenseCategories", "deletedExpenseCategoryIds"),
            ],
            Singleton("defaultSetting", "defaultSettings", "defaultSettingSnapshotComplete")),
        ["locations"] = new(
            [
                new("stores", "stores", "deletedStoreIds"),
                new("warehouses", "warehouses", "deletedWarehouseIds"),
            ],
            AllIds("storeIds", "stores"),
            AllIds("warehouseIds", "warehouses")),
        ["products"] = new([new("products", "products", "deletedProductIds", Stock.Total)]),
        ["purchase-reference"] = new(
            [
                new("suppliers", "suppliers", "deletedSupplierIds", Balances.Supplier),
                new("paymentMethods", "paymentMethods", "deletedPaymentMethodIds"),
                new("bankAccounts", "bankAccounts", "deletedBankAccountIds"),
            ]),
        ["sale-reference"] = new(
            [new("customers", "customers", "deletedCustomerIds", Balances.Customer)],
            CategoryRules),
        ["stock"] = new(
            [new("balances", "stock", "deletedBalanceIds")],
            AllIds("storeIds", "stores"),
            AllIds("warehouseIds", "warehouses")),
        ["stock-transfers"] = Documents("transfers", "stockTransfers", "deletedStockTransferIds", "stockTransferId"),
        ["expenses"] = new([new("expenses", "expenses", "deletedExpenseIds")]),
        ["quotations"] = Documents("quotations", "quotations", "deletedQuotationIds", "quotationId"),
        ["delivery-notes"] = Documents("deliveryNotes", "deliveryNotes", "deletedDeliveryNoteIds", "deliveryNoteId"),
        ["purchases"] = Documents("purchases", "purchases", "deletedPurchaseIds", "purchaseId"),
        ["purchase-returns"] = Documents("purchaseReturns", "purchaseReturns", "deletedPurchaseReturnIds", "purchaseReturnId"),
        ["sales"] = Documents("sales", "sales", "deletedSaleIds", "saleId"),
        ["sale-returns"] = Documents("saleReturns", "saleReturns", "deletedSaleReturnIds", "saleReturnId"),
    };

    /// <summary>A feed of documents whose lines travel as detail snapshots beside their headers.</summary>
    private static Feed Documents(string listName, string collection, string deletedName, string parentKey) =>
        new([new(listName, collection, deletedName)], DetailSnapshots("detailSnapshots", listName, parentKey));

    /// <summary>
    /// One page of the window: syncUntil = nextCursor = the tenant's current change number (or the
    /// syncUntil the client pinned). A full snapshot (since 0) holds every live row, since every
    /// row's changedTicks is at least 1. With pageSize 0 the whole window is one page; else a page
    /// holds the rows of the next pageSize ids after afterId, hasMore and nextAfterId lead to the
    /// next, and the deleted ids come with the first.
    /// </summary>
    public static JsonObject Pull(Tenant tenant, Feed feed, long since, long syncUntil, long afterId = 0, int pageSize = 0)
    {
        var until = syncUntil > 0 ? Math.Min(syncUntil, tenant.Sequence) : tenant.Sequence;
        var window = new FeedWindow(tenant, since, until);
        var ids = feed.Lists.SelectMany(x => tenant.Rows(x.Collection)).Where(x => window.Contains(Row.Ticks(x)))
            .Select(Row.Id).Where(x => x > afterId).Distinct().Order().ToList();
        var hasMore = pageSize > 0 && ids.Count > pageSize;
        var lastId = hasMore ? ids[pageSize - 1] : int.MaxValue;
        var page = new JsonObject
        {
            ["snapshotComplete"] = true,
            ["isDelta"] = since > 0,
            ["hasMore"] = hasMore,
            ["nextAfterId"] = hasMore ? lastId : 0L,
            ["syncUntil"] = until,
            ["nextCursor"] = until,
        };
        foreach (var list in feed.Lists)
        {
            page[list.ListName] = new JsonArray(tenant.Rows(list.Collection)
                .Where(x => window.Contains(Row.Ticks(x)) && Row.Id(x) > afterId && Row.Id(x) <= lastId)
                .OrderBy(Row.Id)
                .Select(x => Copy(tenant, x, list.Shape))
                .ToArray<JsonNode?>());
            page[list.DeletedName] = new JsonArray(tenant.Deleted(list.Collection)
                .Where(x => afterId == 0 && window.Contains(x.ChangedTicks))
                .Select(x => (JsonNode?)x.Id)
                .ToArray());
        }
        foreach (var extra in feed.Extras) extra(window, page);
        return page;
    }

    private static JsonObject Copy(Tenant tenant, JsonObject row, Action<Tenant, JsonObject>? shape)
    {
        var copy = row.DeepClone().AsObject();
        shape?.Invoke(tenant, copy);
        return copy;
    }

    /// <summary>
    /// A single-row collection sent as one object when it changed in the window, else null; the
    /// flag says the server's answer is complete (a full snapshot without it means "no row").
    /// </summary>
    public static Action<FeedWindow, JsonObject> Singleton(string name, string collection, string completeFlag) => (window, page) =>
    {
        page[name] = window.Tenant.Rows(collection).FirstOrDefault(x => window.Contains(Row.Ticks(x)))?.DeepClone();
        page[completeFlag] = true;
    };

    /// <summary>Every live id of a collection, on every page: the client drops local rows outside it.</summary>
    public static Action<FeedWindow, JsonObject> AllIds(string name, string collection) => (window, page) =>
        page[name] = new JsonArray(window.Tenant.Rows(collection).Select(x => (JsonNode?)Row.Id(x)).ToArray());

    /// <summary>
    /// Moves the lines kept inside each header row sent (its "details" array) into
    /// `name[{parentKey: header id, details[...]}]`, so a snapshot always travels with its header.
    /// </summary>
    public static Action<FeedWindow, JsonObject> DetailSnapshots(string name, string headerList, string parentKey) => (_, page) =>
        page[name] = new JsonArray(page[headerList]!.AsArray()
            .Select(x => x!.AsObject())
            .Select(header => (JsonNode?)new JsonObject
            {
                [parentKey] = Row.Id(header),
                ["details"] = Detach(header, "details") ?? new JsonArray(),
            })
            .ToArray());

    private static JsonNode? Detach(JsonObject row, string name)
    {
        row.TryGetPropertyValue(name, out var value);
        row.Remove(name);
        return value;
    }

    /// <summary>The sale rule of each category changed in the window; a deleted category deletes its rule.</summary>
    private static void CategoryRules(FeedWindow window, JsonObject page)
    {
        page["categoryRules"] = new JsonArray(window.Tenant.Rows("categories")
            .Where(x => window.Contains(Row.Ticks(x)))
            .OrderBy(Row.Id)
            .Select(x => (JsonNode?)new JsonObject
            {
                ["categoryId"] = Row.Id(x),
                ["priceLocked"] = x["priceLocked"]?.DeepClone() ?? false,
                ["bonusPercent"] = x["bonusPercent"]?.DeepClone(),
            })
            .ToArray());
        page["deletedCategoryRuleIds"] = new JsonArray(window.Tenant.Deleted("categories")
            .Where(x => window.Contains(x.ChangedTicks))
            .Select(x => (JsonNode?)x.Id)
            .ToArray());
    }
}
