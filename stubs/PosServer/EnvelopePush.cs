// Stand-in for the shop's web server: the envelope pushes `{operationId, operationType, payload}` (see README).
using System.Text.Json.Nodes;

namespace Mirelin.PosServer;

/// <summary>
/// A module pushed as a master record: the collection it changes, the payload field a Create or
/// Update must not leave blank, and the payload fields it keeps, each as "payloadName" or
/// "payloadName:rowName" (so a pushed row comes back in the feed under the feed's names).
/// </summary>
public sealed record PushModule(string Collection, string RequiredField, params string[] Fields)
{
    /// <summary>Runs after a Create or Update is kept, with the payload and the stored row.</summary>
    public Action<Tenant, JsonObject, JsonObject>? Then { get; init; }

    public IEnumerable<(string Payload, string Row)> FieldMap =>
        Fields.Select(x => x.Split(':')).Select(x => (x[0], x[^1]));
}

/// <summary>A push reply: the HTTP status and its JSON body.</summary>
public sealed record PushReply(int Status, JsonObject Body);

public static class EnvelopePush
{
    /// <summary>Master modules by the path part in `api/app/{slug}/sync/{path}/push`.</summary>
    public static readonly IReadOnlyDictionary<string, PushModule> Modules = new Dictionary<string, PushModule>
    {
        ["reference/categories"] = new("categories", "categoryName", "categoryName:name", "bonusPercent", "profitPercent", "priceLocked"),
        ["reference/brands"] = new("brands", "brandName", "brandName:name"),
        ["reference/units"] = new("units", "unitName", "unitName:name"),
        ["reference/customers"] = new("customers", "name", "name", "idNumber", "email", "phoneNumber", "openingBalance", "dob", "country", "city", "address"),
        ["reference/suppliers"] = new("suppliers", "name", "name", "email", "phoneNumber", "openingBalance", "country", "city", "address", "bankName", "accountNo", "accountName"),
        ["reference/expense-categories"] = new("expenseCategories", "categoryName", "categoryName:name", "description", "isCountable", "isCountableInAccountSummeryReport"),
        ["locations/stores"] = new("stores", "storeName", "storeName", "email", "phoneNumber", "country", "city", "zipCode"),
        ["locations/warehouses"] = new("warehouses", "name", "name", "email", "phoneNumber", "country", "city", "zipCode"),
        ["module/product/products"] = new("products", "name", "name", "code", "categoryId", "subCategory", "brandId", "unitId",
            "barcodeSymbology", "description", "productPrice", "productCost", "taxType", "discountType", "discountValue",
            "taxValue", "quantityAlert", "imageUrl", "issueDate", "expiryDate") { Then = Stock.OpeningStock },
    };

    /// <summary>
    /// Applies one envelope. The same (tenant, module, operationId) answered before gets the stored
    /// reply again with duplicate true. Create gives the next id; Update and Delete need a live
    /// row (404) whose version is not newer than baseServerVersion when one is sent (409).
    /// </summary>
    public static PushReply Apply(Tenant tenant, User user, PushModule module, JsonObject? envelope)
    {
        var operationId = envelope?["operationId"]?.GetValue<string>();
        var operationType = envelope?["operationType"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(operationId) || envelope?["payload"] is not JsonObject payload)
            return Error(400, "operationId and payload are required.");

        return Once(tenant, module.Collection + ":" + operationId, () => operationType switch
        {
            "Create" => Create(tenant, user, module, payload),
            "Update" or "Delete" => Change(tenant, module, payload, operationType),
            _ => Error(400, "operationType must be Create, Update or Delete."),
        });
    }

    /// <summary>
    /// An operation answered before (key "module:operationId") gets its stored reply again with
    /// duplicate true; otherwise apply runs and a 2xx reply is stored.
    /// </summary>
    public static PushReply Once(Tenant tenant, string key, Func<PushReply> apply)
    {
        if (tenant.Operations.TryGetValue(key, out var answered))
        {
            var again = answered.DeepClone().AsObject();
            again["duplicate"] = true;
            return new PushReply(200, again);
        }
        var reply = apply();
        if (reply.Status == 200) tenant.Operations[key] = reply.Body.DeepClone().AsObject();
        return reply;
    }

    private static PushReply Create(Tenant tenant, User user, PushModule module, JsonObject payload)
    {
        if (MissingRequired(module, payload) is { } missing) return missing;
        var row = new JsonObject { ["id"] = tenant.NextId(module.Collection) };
        CopyFields(module, payload, row);
        row["addedDateTime"] = Clock.Now();
        row["updatedDateTime"] = null;
        row["addedById"] = user.Id;
        row["addedByName"] = user.FullName;
        row["changedTicks"] = tenant.NextTicks();
        tenant.Rows(module.Collection).Add(row);
        module.Then?.Invoke(tenant, payload, row);
        return Success(Row.Id(row), Row.Ticks(row));
    }

    private static PushReply Change(Tenant tenant, PushModule module, JsonObject payload, string operationType)
    {
        var id = payload["serverId"]?.GetValue<int>() ?? 0;
        if (tenant.Find(module.Collection, id) is not { } row)
            return Error(404, $"No {module.Collection} row with id {id}.", serverId: id);
        var baseVersion = payload["baseServerVersion"]?.GetValue<long>() ?? 0;
        if (baseVersion > 0 && baseVersion < Row.Ticks(row))
            return Error(409, "The row was changed on the server.", Row.Ticks(row), id);

        var ticks = tenant.NextTicks();
        if (operationType == "Delete")
        {
            tenant.Rows(module.Collection).Remove(row);
            tenant.Deleted(module.Collection).Add(new Tombstone(id, ticks));
            return Success(id, ticks);
        }
        if (MissingRequired(module, payload) is { } missing) return missing;
        CopyFields(module, payload, row);
        row["updatedDateTime"] = Clock.Now();
        row["changedTicks"] = ticks;
        module.Then?.Invoke(tenant, payload, row);
        return Success(id, ticks);
    }

    private static PushReply? MissingRequired(PushModule module, JsonObject payload) =>
        string.IsNullOrWhiteSpace(payload[module.RequiredField]?.ToString())
            ? Error(400, $"{module.RequiredField} is required.")
            : null;

    private static void CopyFields(PushModule module, JsonObject payload, JsonObject row)
    {
        foreach (var (from, to) in module.FieldMap)
            if (payload.TryGetPropertyValue(from, out var value))
                row[to] = value?.DeepClone();
    }

    public static PushReply Success(int serverId, long changedTicks) => new(200, new JsonObject
    {
        ["success"] = true,
        ["serverId"] = serverId,
        ["changedTicks"] = changedTicks,
        ["duplicate"] = false,
    });

    /// <summary>Errors as the app reads them: camelCase message, serverVersion, serverId.</summary>
    public static PushReply Error(int status, string message, long? serverVersion = null, int? serverId = null)
    {
        var body = new JsonObject { ["message"] = message };
        if (serverVersion is not null) body["serverVersion"] = serverVersion;
        if (serverId is not null) body["serverId"] = serverId;
        return new PushReply(status, body);
    }
}
