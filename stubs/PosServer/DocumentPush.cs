// Stand-in for the shop's web server: the document pushes (sales, POS sales, returns, purchases, transfers, quotations, delivery notes, expenses) and the stock they move (see README).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mirelin.PosServer;

/// <summary>
/// A document kept as pushed: its collection, the payload list holding its lines (kept on the row
/// as "details", each line with an id from DetailCounter, so the feed sends them as a snapshot),
/// the stock a kept row moves, the user fields stamped on Create ("salesperson" gives
/// salespersonUserId and salespersonName), the computed fields set before it is kept, and the row
/// fields sent back in the reply.
/// </summary>
public sealed record DocumentModule(string Collection, string? Lines = null, string? DetailCounter = null)
{
    public Func<JsonObject, IEnumerable<StockMove>> Stock { get; init; } = _ => [];
    public string? Person { get; init; }
    public Action<Tenant, JsonObject>? Prepare { get; init; }
    public string[] Echo { get; init; } = [];
}

public static class DocumentPush
{
    /// <summary>Payload members the server does not keep: the client's own bookkeeping.</summary>
    private static readonly HashSet<string> Unkept = new(StringComparer.OrdinalIgnoreCase)
        { "serverId", "baseServerVersion", "expectedChangedTicks", "isDeletedLocally", "displayLabel", "localDetailId" };

    public static readonly DocumentModule Sales = new("sales", "details", "saleDetails")
    {
        Stock = row => Row.Is(row, "status", "Completed") ? Moves(row, "Store", Row.Int(row["storeId"]), -1) : [],
        Person = "salesperson",
        Prepare = (tenant, row) => Invoices.Settle(tenant, row, "customers", "customerId"),
        Echo = ["totalCost", "paidAmount", "balance", "paymentStatus", "paymentType", "status"],
    };

    /// <summary>A POS checkout is paid in full at the till, without the customer's advance.</summary>
    public static readonly DocumentModule PosSales = Sales with
    {
        Prepare = (_, row) =>
        {
            Invoices.Pay(row, 0m);
            row["cashPaid"] = row["paidAmount"]?.DeepClone();
        },
    };

    public static readonly DocumentModule SaleReturns = new("saleReturns", "details", "saleReturnDetails")
    {
        Stock = row => Row.Is(row, "status", "Completed") ? Moves(row, "Store", Row.Int(row["storeId"]), +1) : [],
        Person = "salesReturnPerson",
        Prepare = MarkSaleReturned,
        Echo = ["totalRefund", "paidAmount", "refundBalance", "returnTax", "totalDiscount", "shippingCost", "status", "paymentStatus", "paymentType"],
    };

    public static readonly DocumentModule Purchases = new("purchases", "details", "purchaseDetails")
    {
        Stock = row => Row.Is(row, "status", "Received") ? Moves(row, "Warehouse", Row.Int(row["warehouseId"]), +1) : [],
        Prepare = (tenant, row) => Invoices.Settle(tenant, row, "suppliers", "supplierId"),
        Echo = ["paidAmount", "balance", "paymentStatus"],
    };

    public static readonly DocumentModule PurchaseReturns = new("purchaseReturns", "items", "purchaseReturnDetails")
    {
        Stock = row => Row.Is(row, "status", "Completed") ? Moves(row, "Warehouse", Row.Int(row["warehouseId"]), -1) : [],
        Echo = ["totalCost", "refundedAmount", "balance", "status", "paymentStatus", "paymentType"],
    };

    /// <summary>A transfer takes its lines out of one store or warehouse and into another.</summary>
    public static readonly DocumentModule StockTransfers = new("stockTransfers", "details", "stockTransferDetails")
    {
        Stock = row => Moves(row, Side(row, "from"), -1).Concat(Moves(row, Side(row, "to"), +1)),
        Prepare = (_, row) =>
        {
            row["status"] = "Completed";
            foreach (var line in Items(row["details"]))
                line["subtotal"] = Row.Dec(line["quantity"]) * Row.Dec(line["unitCost"]);
        },
    };

    public static readonly DocumentModule Quotations = new("quotations", "details", "quotationDetails") { Person = "createdby" };

    public static readonly DocumentModule DeliveryNotes = new("deliveryNotes", "details", "deliveryNoteDetails")
    {
        Person = "createdby",
        Prepare = (_, row) => row["lastUpdatedDate"] = row["updatedDateTime"]?.DeepClone(),
        Echo = ["totalAmount", "deliveryStatus"],
    };

    /// <summary>Expenses keep their splits; the single method and bank are read from them.</summary>
    public static readonly DocumentModule Expenses = new("expenses")
    {
        Prepare = (_, row) =>
        {
            var splits = Items(row["paymentSplits"]).ToList();
            var bank = splits.Select(x => Row.Int(x["bankAccountId"])).FirstOrDefault(x => x > 0);
            row["paymentMethod"] = splits.Count == 0 ? "Cash" : string.Join(", ", splits.Select(x => x["paymentMethodName"]?.ToString()));
            row["bankId"] = bank > 0 ? bank : null;
        },
        Echo = ["localId", "amount", "paymentMethod", "bankId"],
    };

    /// <summary>
    /// `{operationId, operationType, payload}` (E5, E8-E12); a server id from the path (DELETE)
    /// makes it a Delete without a payload. Replays of an operation id get the stored reply.
    /// </summary>
    public static PushReply Envelope(Tenant tenant, User user, DocumentModule module, JsonObject? envelope, int serverId = 0)
    {
        var operationId = envelope?["operationId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(operationId)) return EnvelopePush.Error(400, "operationId is required.");
        var operationType = serverId > 0 ? "Delete" : envelope!["operationType"]?.GetValue<string>();
        return EnvelopePush.Once(tenant, module.Collection + ":" + operationId, () =>
            Apply(tenant, user, module, operationType, envelope!["payload"] as JsonObject, serverId));
    }

    /// <summary>E6: `{idempotencyKey, operationType, localPayload}`; the reply says finalStatus Applied.</summary>
    public static PushReply Purchase(Tenant tenant, User user, JsonObject? body)
    {
        var key = body?["idempotencyKey"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(key)) return EnvelopePush.Error(400, "idempotencyKey is required.");
        return EnvelopePush.Once(tenant, "purchases:" + key, () =>
        {
            var reply = Apply(tenant, user, Purchases, body!["operationType"]?.GetValue<string>(), body["localPayload"] as JsonObject);
            if (reply.Status == 200) reply.Body["finalStatus"] = "Applied";
            return reply;
        });
    }

    /// <summary>
    /// E7: save, {id}/update, {id}/delete with the flat body; it carries no operation id, so a replay
    /// is the same operation, localId and expectedChangedTicks.
    /// </summary>
    public static PushReply PurchaseReturn(Tenant tenant, User user, string operation, int serverId, JsonObject? body)
    {
        var localId = body?["localId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(localId)) return EnvelopePush.Error(400, "localId is required.");
        var operationType = operation switch { "save" => "Create", "update" => "Update", "delete" => "Delete", _ => null };
        body!["baseServerVersion"] = body["expectedChangedTicks"]?.DeepClone();
        return EnvelopePush.Once(tenant, $"purchaseReturns:{operation}:{localId}:{Row.Dec(body["expectedChangedTicks"])}", () =>
            Apply(tenant, user, PurchaseReturns, operationType, body, serverId));
    }

    /// <summary>
    /// E3: POST `{localId, createParam}` saves (an Update when createParam has a serverId), DELETE
    /// `{localId, baseVersion}` deletes the expense pushed under that localId. A replay is the same
    /// localId and version.
    /// </summary>
    public static PushReply Expense(Tenant tenant, User user, bool delete, JsonObject? body)
    {
        var localId = body?["localId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(localId)) return EnvelopePush.Error(400, "localId is required.");
        if (delete)
        {
            var row = tenant.Rows("expenses").FirstOrDefault(x => x["localId"]?.GetValue<string>() == localId);
            var payload = new JsonObject { ["serverId"] = row is null ? 0 : Row.Id(row), ["baseServerVersion"] = body!["baseVersion"]?.DeepClone() };
            return EnvelopePush.Once(tenant, "expenses:delete:" + localId, () => Apply(tenant, user, Expenses, "Delete", payload));
        }
        if (body!["createParam"] is not JsonObject expense) return EnvelopePush.Error(400, "createParam is required.");
        expense["localId"] = localId;
        var operationType = Row.Int(expense["serverId"]) > 0 ? "Update" : "Create";
        return EnvelopePush.Once(tenant, $"expenses:{localId}:{Row.Dec(expense["baseServerVersion"])}", () =>
            Apply(tenant, user, Expenses, operationType, expense));
    }

    /// <summary>
    /// Create keeps the payload as a new row; Update replaces the live row (404 when there is none,
    /// 409 when baseServerVersion is older than the row); Delete removes it and leaves a tombstone.
    /// Stock moves by the new row's moves less the old row's; balances follow.
    /// </summary>
    public static PushReply Apply(Tenant tenant, User user, DocumentModule module, string? operationType, JsonObject? payload, int serverId = 0)
    {
        if (operationType is not ("Create" or "Update" or "Delete"))
            return EnvelopePush.Error(400, "operationType must be Create, Update or Delete.");
        if (operationType != "Delete" && payload is null) return EnvelopePush.Error(400, "payload is required.");
        JsonObject? old = null;
        if (operationType != "Create")
        {
            var id = serverId > 0 ? serverId : Row.Int(payload?["serverId"]);
            old = tenant.Find(module.Collection, id);
            if (old is null) return EnvelopePush.Error(404, $"No {module.Collection} row with id {id}.", serverId: id);
            var baseVersion = (long)Row.Dec(payload?["baseServerVersion"]);
            if (baseVersion > 0 && baseVersion < Row.Ticks(old))
                return EnvelopePush.Error(409, "The document was changed on the server.", Row.Ticks(old), id);
        }

        return Balances.Bumping(tenant, () =>
        {
            var rows = tenant.Rows(module.Collection);
            if (old is not null) rows.Remove(old);
            var row = operationType == "Delete" ? null : Keep(tenant, user, module, payload!, old);
            var ticks = tenant.NextTicks();
            if (row is null) tenant.Deleted(module.Collection).Add(new Tombstone(Row.Id(old!), ticks));
            else
            {
                row["changedTicks"] = ticks;
                rows.Add(row);
            }
            var undo = old is null ? [] : module.Stock(old).Select(x => x with { Quantity = -x.Quantity });
            Stock.Move(tenant, (row is null ? [] : module.Stock(row)).Concat(undo));

            var reply = EnvelopePush.Success(Row.Id(row ?? old!), ticks);
            foreach (var name in module.Echo) reply.Body[name] = (row ?? old!)[name]?.DeepClone();
            return reply;
        });
    }

    /// <summary>The row kept for a Create or Update: the payload, its lines with new ids, the audit fields.</summary>
    private static JsonObject Keep(Tenant tenant, User user, DocumentModule module, JsonObject payload, JsonObject? old)
    {
        var row = Copy(payload, module.Lines);
        row["id"] = old is null ? tenant.NextId(module.Collection) : Row.Id(old);
        if (module.Lines is not null)
            row["details"] = new JsonArray(Items(payload[module.Lines]).Select(line =>
            {
                var detail = Copy(line, "localId");
                detail["id"] = tenant.NextId(module.DetailCounter!);
                return (JsonNode?)detail;
            }).ToArray());
        row["addedDateTime"] = old?["addedDateTime"]?.DeepClone() ?? Clock.Now();
        row["updatedDateTime"] = old is null ? null : Clock.Now();
        row["addedById"] = old?["addedById"]?.DeepClone() ?? user.Id;
        row["addedByName"] = old?["addedByName"]?.DeepClone() ?? user.FullName;
        if (module.Person is { } person)
        {
            row[person + "UserId"] = old?[person + "UserId"]?.DeepClone() ?? user.Id;
            row[person + "Name"] = old?[person + "Name"]?.DeepClone() ?? user.FullName;
        }
        module.Prepare?.Invoke(tenant, row);
        return row;
    }

    /// <summary>The object's members under camelCase names, less the unkept ones and the one named.</summary>
    private static JsonObject Copy(JsonObject source, string? leaveOut)
    {
        var copy = new JsonObject();
        foreach (var (name, value) in source)
            if (!Unkept.Contains(name) && !string.Equals(name, leaveOut, StringComparison.OrdinalIgnoreCase))
                copy[JsonNamingPolicy.CamelCase.ConvertName(name)] = value?.DeepClone();
        return copy;
    }

    private static IEnumerable<JsonObject> Items(JsonNode? list) => (list as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>Each line's quantity of its product, signed, at one location.</summary>
    private static IEnumerable<StockMove> Moves(JsonObject row, (string Type, int Id) location, int sign) =>
        Items(row["details"]).Select(x => new StockMove(Row.Int(x["productId"]), location.Type, location.Id, sign * Row.Dec(x["quantity"])));

    private static IEnumerable<StockMove> Moves(JsonObject row, string type, int locationId, int sign) => Moves(row, (type, locationId), sign);

    /// <summary>A transfer's "from" or "to" side: its warehouse when it has one, else its store.</summary>
    private static (string, int) Side(JsonObject row, string side) =>
        Row.Int(row[side + "WarehouseId"]) > 0 ? ("Warehouse", Row.Int(row[side + "WarehouseId"])) : ("Store", Row.Int(row[side + "StoreId"]));

    /// <summary>A return marks its sale (saleId, the server id) returned, so the sale comes back in its feed.</summary>
    private static void MarkSaleReturned(Tenant tenant, JsonObject row)
    {
        if (tenant.Find("sales", Row.Int(row["saleId"])) is not { } sale || Row.Is(sale, "isReturn", "true")) return;
        sale["isReturn"] = true;
        sale["changedTicks"] = tenant.NextTicks();
    }
}

/// <summary>A sale or purchase row as an invoice or bill: paid kept within 0..totalCost, balance and status follow.</summary>
public static class Invoices
{
    /// <summary>
    /// Settles a sale or purchase as the app does: the party's advance (a positive balance, this
    /// document left out) pays first, then the cash entered, up to the total. cashPaid is kept: the
    /// document moves the party's balance by cashPaid less its total.
    /// </summary>
    public static void Settle(Tenant tenant, JsonObject row, string party, string partyKey)
    {
        var total = Math.Max(Row.Dec(row["totalCost"]), 0m);
        var advance = Math.Min(Math.Max(Balances.Of(tenant, party, Row.Int(row[partyKey])), 0m), total);
        var cash = Math.Min(Math.Max(Row.Dec(row["enteredPaidAmount"] ?? row["paidAmount"]), 0m), total - advance);
        row["cashPaid"] = cash;
        row["paidAmount"] = advance + cash;
        Pay(row, 0m);
    }

    public static void Pay(JsonObject row, decimal amount)
    {
        var total = Math.Max(Row.Dec(row["totalCost"]), 0m);
        var paid = Math.Clamp(Row.Dec(row["paidAmount"]) + amount, 0m, total);
        row["paidAmount"] = paid;
        row["balance"] = total - paid;
        row["paymentStatus"] = total - paid == 0 ? "Paid" : paid > 0 ? "Partial" : "Unpaid";
    }
}

/// <summary>A quantity added to (or, negative, taken from) a product's stock at one store or warehouse.</summary>
public sealed record StockMove(int ProductId, string LocationType, int LocationId, decimal Quantity);

/// <summary>The stock collection feeding C4: one row per product and location, stamped when it moves.</summary>
public static class Stock
{
    public static void Move(Tenant tenant, IEnumerable<StockMove> moves)
    {
        var rows = tenant.Rows("stock");
        foreach (var move in moves.GroupBy(x => (x.ProductId, x.LocationType, x.LocationId)))
        {
            var quantity = move.Sum(x => x.Quantity);
            if (quantity == 0) continue;
            var (productId, type, locationId) = move.Key;
            var row = rows.FirstOrDefault(x => Row.Int(x["productId"]) == productId && Row.Is(x, "locationType", type) && Row.Int(x["locationId"]) == locationId);
            if (row is null)
                rows.Add(row = new JsonObject { ["id"] = tenant.NextId("stock"), ["productId"] = productId, ["locationType"] = type, ["locationId"] = locationId });
            row["quantity"] = Row.Dec(row["quantity"]) + quantity;
            row["changedTicks"] = tenant.NextTicks();
        }
    }

    /// <summary>
    /// Product push (E4): the stock typed on the product form at "Store:N" or "Warehouse:N", sent as
    /// stockQuantity over the stockBaseQuantity it was based on; the difference moves.
    /// </summary>
    public static void OpeningStock(Tenant tenant, JsonObject payload, JsonObject product)
    {
        if (payload["stockLocation"]?.ToString().Split(':') is not [var type and ("Store" or "Warehouse"), var id]
            || !int.TryParse(id, out var locationId) || payload["stockQuantity"] is null)
            return;
        Move(tenant, [new StockMove(Row.Id(product), type, locationId, Row.Dec(payload["stockQuantity"]) - Row.Dec(payload["stockBaseQuantity"]))]);
    }

    /// <summary>A product row's stockQuantity as sent: its stock over every location.</summary>
    public static void Total(Tenant tenant, JsonObject product) =>
        product["stockQuantity"] = tenant.Rows("stock").Where(x => Row.Int(x["productId"]) == Row.Id(product)).Sum(x => Row.Dec(x["quantity"]));
}
