// Stand-in for the shop's web server: customer and supplier account ledgers (pushes and pulls) and the balances computed from documents and ledgers (see README).
using System.Text.Json.Nodes;

namespace Mirelin.PosServer;

/// <summary>
/// One side of the accounts: the party collection, its ledger collection, the documents a credit
/// pays (with the date they are paid in order of, and the reference prefix the app reads), and the
/// names the pull reply uses.
/// </summary>
public sealed record Ledger(string Party, string Collection, string PartyKey, string Documents, string DateField, string Prefix, string PartyName, string DocumentList, string DocumentKey)
{
    public static readonly Ledger Customers = new("customers", "customerAccounts", "customerId", "sales", "saleDate", "SO-", "customer", "invoices", "saleId");
    public static readonly Ledger Suppliers = new("suppliers", "supplierAccounts", "supplierId", "purchases", "orderDate", "PO-", "supplier", "bills", "purchaseId");
}

public static class AccountLedger
{
    /// <summary>
    /// E1/E2: `{operationId, operationType, payload{localKey, customerId|supplierId, targetServerId,
    /// revertToAdvance, amount, paymentType, bankId, remarks, splits}}`. AddCredit and ConvertBonus
    /// pay open documents oldest first, the rest stays as advance (as the app's account services do);
    /// AddAdvancePayment is all advance; AddDebit takes off; DeleteTransaction undoes a row.
    /// </summary>
    public static PushReply Push(Tenant tenant, User user, Ledger ledger, JsonObject? envelope)
    {
        var operationId = envelope?["operationId"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(operationId) || envelope!["payload"] is not JsonObject payload)
            return EnvelopePush.Error(400, "operationId and payload are required.");
        var operationType = envelope["operationType"]?.GetValue<string>();
        return EnvelopePush.Once(tenant, ledger.Collection + ":" + operationId, () =>
            Balances.Bumping(tenant, () => Apply(tenant, user, ledger, operationType, payload)));
    }

    private static PushReply Apply(Tenant tenant, User user, Ledger ledger, string? operationType, JsonObject payload)
    {
        var partyId = Row.Int(payload[ledger.PartyKey]);
        if (tenant.Find(ledger.Party, partyId) is not { } party)
            return EnvelopePush.Error(404, $"No {ledger.Party} row with id {partyId}.");
        var amount = Row.Dec(payload["amount"]);
        var remarks = payload["remarks"]?.ToString();
        JsonObject entry;
        if (operationType == "DeleteTransaction")
        {
            var id = Row.Int(payload["targetServerId"]);
            if (Entries(tenant, ledger, partyId).FirstOrDefault(x => Row.Id(x) == id) is not { } target)
                return EnvelopePush.Error(404, $"No {ledger.Collection} row with id {id}.", serverId: id);
            tenant.Rows(ledger.Collection).Remove(target);
            Reverse(tenant, ledger, user, party, target, payload["revertToAdvance"]?.GetValue<bool>() == true);
            entry = target;
        }
        else if (operationType is not ("AddCredit" or "AddDebit" or "ConvertBonus" or "AddAdvancePayment"))
            return EnvelopePush.Error(400, "Unknown account operation.");
        else if (amount <= 0)
            return EnvelopePush.Error(400, "Amount must be greater than zero.");
        else
        {
            if (operationType == "ConvertBonus")
            {
                if (amount > Row.Dec(party["bonusBalance"])) return EnvelopePush.Error(400, "Bonus amount exceeds the bonus balance.");
                party["bonusBalance"] = Row.Dec(party["bonusBalance"]) - amount;
                party["changedTicks"] = tenant.NextTicks();
            }
            var debit = operationType == "AddDebit";
            entry = Entry(tenant, ledger, user, partyId, debit ? "Debit" : "Credit", payload["paymentType"]?.ToString(), Row.Int(payload["bankId"]), amount);
            var splits = "SPLITS:" + (payload["splits"]?.ToJsonString() ?? "[]");
            if (debit)
            {
                entry["referenceNo"] = "DEBIT";
                entry["remarks"] = $"{splits} | {remarks}";
            }
            else if (operationType == "AddAdvancePayment")
            {
                entry["referenceNo"] = "ADV";
                entry["remarks"] = remarks;
            }
            else
            {
                var allocations = Allocate(tenant, ledger, partyId, amount);
                entry["allocations"] = allocations;
                entry["referenceNo"] = string.Join(",", allocations.Select(x => x.Key));
                entry["remarks"] = $"ALLOC:{allocations.ToJsonString()} | {splits} | {remarks}";
            }
            tenant.Rows(ledger.Collection).Add(entry);
        }

        var reply = EnvelopePush.Success(Row.Id(entry), tenant.NextTicks());
        reply.Body["localKey"] = payload["localKey"]?.DeepClone();
        reply.Body["transactionDate"] = entry["transactionDate"]?.DeepClone();
        reply.Body["balance"] = Balances.Of(tenant, ledger.Party, partyId);
        reply.Body["bonusBalance"] = Row.Dec(party["bonusBalance"]);
        return reply;
    }

    /// <summary>A new ledger row; its id is unique over the whole ledger, as the app keys its rows by it.</summary>
    private static JsonObject Entry(Tenant tenant, Ledger ledger, User user, int partyId, string type, string? paymentType, int bankId, decimal amount) => new()
    {
        ["id"] = tenant.NextId(ledger.Collection),
        [ledger.PartyKey] = partyId,
        ["transactionType"] = type,
        ["paymentType"] = string.IsNullOrWhiteSpace(paymentType) ? "Cash" : paymentType,
        ["transactionDate"] = Clock.Now(),
        ["bankId"] = bankId > 0 ? bankId : null,
        ["bankName"] = tenant.Find("bankAccounts", bankId)?["name"]?.DeepClone(),
        ["amount"] = amount,
        ["addedByName"] = user.FullName,
        ["allocations"] = new JsonObject(),
    };

    /// <summary>
    /// Pays the party's open documents (balance above 0) oldest first, by date then id; what is left
    /// is kept as advance. Keys are the app's: "SO-{saleId}" or "PO-{purchaseId}", and "ADV".
    /// </summary>
    private static JsonObject Allocate(Tenant tenant, Ledger ledger, int partyId, decimal amount)
    {
        var allocations = new JsonObject();
        var open = Documents(tenant, ledger, partyId).Where(x => Row.Dec(x["balance"]) > 0)
            .OrderBy(x => x[ledger.DateField] is JsonValue value && value.TryGetValue(out DateTime date) ? date : default)
            .ThenBy(Row.Id);
        foreach (var document in open)
        {
            if (amount <= 0) break;
            var pay = Math.Min(Row.Dec(document["balance"]), amount);
            Invoices.Pay(document, pay);
            document["changedTicks"] = tenant.NextTicks();
            allocations[ledger.Prefix + Row.Id(document)] = pay;
            amount -= pay;
        }
        if (amount > 0) allocations["ADV"] = amount;
        return allocations;
    }

    /// <summary>
    /// Undoes a deleted credit: its payments come off the documents; a bonus conversion goes back to
    /// the bonus, else with revertToAdvance the whole amount joins the newest "ADV" credit (or a new one).
    /// </summary>
    private static void Reverse(Tenant tenant, Ledger ledger, User user, JsonObject party, JsonObject entry, bool revertToAdvance)
    {
        if (!Row.Is(entry, "transactionType", "Credit")) return;
        foreach (var (key, value) in entry["allocations"] as JsonObject ?? [])
            if (key.StartsWith(ledger.Prefix) && tenant.Find(ledger.Documents, int.Parse(key[ledger.Prefix.Length..])) is { } document)
            {
                Invoices.Pay(document, -Row.Dec(value));
                document["changedTicks"] = tenant.NextTicks();
            }
        var amount = Row.Dec(entry["amount"]);
        var partyId = Row.Id(party);
        if (Row.Is(entry, "paymentType", "BONUS"))
        {
            party["bonusBalance"] = Row.Dec(party["bonusBalance"]) + amount;
            party["changedTicks"] = tenant.NextTicks();
        }
        else if (revertToAdvance)
        {
            var advance = Entries(tenant, ledger, partyId).LastOrDefault(x => Row.Is(x, "transactionType", "Credit") && Row.Is(x, "referenceNo", "ADV"));
            if (advance is null)
            {
                advance = Entry(tenant, ledger, user, partyId, "Credit", "ADV", 0, 0m);
                advance["referenceNo"] = "ADV";
                advance["remarks"] = $"Reverted from {entry["referenceNo"]} (txn {Row.Id(entry)})";
                tenant.Rows(ledger.Collection).Add(advance);
            }
            advance["amount"] = Row.Dec(advance["amount"]) + amount;
        }
    }

    /// <summary>
    /// What a ledger row adds to its party's balance: a credit its amount (what it pays on documents
    /// only moves paid amounts, the documents count their cash alone), a debit minus its amount.
    /// </summary>
    public static decimal Effect(JsonObject entry) =>
        Row.Is(entry, "transactionType", "Credit") ? Row.Dec(entry["amount"]) : -Row.Dec(entry["amount"]);

    /// <summary>
    /// D1/D2: the party's balance, open documents, every document's paid/balance/status and the
    /// whole ledger; null when there is no such party.
    /// </summary>
    public static JsonObject? Pull(Tenant tenant, Ledger ledger, int partyId)
    {
        if (tenant.Find(ledger.Party, partyId) is not { } party) return null;
        var documents = Documents(tenant, ledger, partyId).ToList();
        var open = documents.Where(x => Row.Dec(x["balance"]) > 0).ToList();
        return new JsonObject
        {
            ["pulledAtUtc"] = DateTime.UtcNow,
            ["balance"] = Balances.Of(tenant, ledger.Party, partyId),
            ["openCount"] = open.Count,
            ["openTotal"] = open.Sum(x => Row.Dec(x["balance"])),
            [ledger.PartyName] = new JsonObject { ["bonusBalance"] = Row.Dec(party["bonusBalance"]) },
            [ledger.DocumentList] = new JsonArray(documents.Select(x => (JsonNode?)new JsonObject
            {
                [ledger.DocumentKey] = Row.Id(x),
                ["paid"] = Row.Dec(x["paidAmount"]),
                ["balance"] = Row.Dec(x["balance"]),
                ["status"] = x["paymentStatus"]?.DeepClone(),
            }).ToArray()),
            ["transactions"] = new JsonArray(Entries(tenant, ledger, partyId).Select(x => (JsonNode?)new JsonObject
            {
                ["serverId"] = Row.Id(x),
                ["transactionType"] = x["transactionType"]?.DeepClone(),
                ["paymentType"] = x["paymentType"]?.DeepClone(),
                ["transactionDate"] = x["transactionDate"]?.DeepClone(),
                ["bankId"] = x["bankId"]?.DeepClone(),
                ["bankName"] = x["bankName"]?.DeepClone(),
                ["amount"] = Row.Dec(x["amount"]),
                ["referenceNo"] = x["referenceNo"]?.DeepClone(),
                ["addedByName"] = x["addedByName"]?.DeepClone(),
                ["remarks"] = x["remarks"]?.DeepClone(),
            }).ToArray()),
        };
    }

    private static IEnumerable<JsonObject> Entries(Tenant tenant, Ledger ledger, int partyId) =>
        tenant.Rows(ledger.Collection).Where(x => Row.Int(x[ledger.PartyKey]) == partyId);

    private static IEnumerable<JsonObject> Documents(Tenant tenant, Ledger ledger, int partyId) =>
        tenant.Rows(ledger.Documents).Where(x => Row.Int(x[ledger.PartyKey]) == partyId);
}

/// <summary>
/// A customer's or supplier's balance, computed when asked (positive is the party's advance): the
/// opening balance, plus the cash paid less the total of each sale or purchase, account-credit
/// sale refunds, purchase returns not yet refunded, and the ledger's credits less its debits.
/// </summary>
public static class Balances
{
    private static readonly (string Party, string Collection, string Key, Func<JsonObject, decimal> Amount)[] Sources =
    [
        ("customers", "sales", "customerId", x => Row.Dec(x["cashPaid"]) - Row.Dec(x["totalCost"])),
        ("customers", "saleReturns", "customerId", x => Row.Is(x, "paymentStatus", "AccountCredit") ? Row.Dec(x["totalRefund"]) : 0m),
        ("customers", "customerAccounts", "customerId", AccountLedger.Effect),
        ("suppliers", "purchases", "supplierId", x => Row.Dec(x["cashPaid"]) - Row.Dec(x["totalCost"])),
        ("suppliers", "purchaseReturns", "supplierId", x => Row.Is(x, "paymentStatus", "Pending") ? Row.Dec(x["totalCost"]) : 0m),
        ("suppliers", "supplierAccounts", "supplierId", AccountLedger.Effect),
    ];

    public static decimal Of(Tenant tenant, string party, int id) =>
        Row.Dec(tenant.Find(party, id)?["openingBalance"]) + Sources.Where(x => x.Party == party)
            .Sum(source => tenant.Rows(source.Collection).Where(x => Row.Int(x[source.Key]) == id).Sum(source.Amount));

    /// <summary>Feed shapes: the computed balance on each customer or supplier row sent.</summary>
    public static void Customer(Tenant tenant, JsonObject row) => row["balance"] = Of(tenant, "customers", Row.Id(row));

    public static void Supplier(Tenant tenant, JsonObject row) => row["balance"] = Of(tenant, "suppliers", Row.Id(row));

    /// <summary>Runs a change, then stamps every customer and supplier whose balance it moved, so delta pulls carry it.</summary>
    public static PushReply Bumping(Tenant tenant, Func<PushReply> change)
    {
        var before = All(tenant);
        var reply = change();
        foreach (var (row, balance) in All(tenant))
            if (before.GetValueOrDefault(row) != balance) row["changedTicks"] = tenant.NextTicks();
        return reply;
    }

    private static Dictionary<JsonObject, decimal> All(Tenant tenant) =>
        new[] { "customers", "suppliers" }
            .SelectMany(party => tenant.Rows(party).Select(row => (Row: row, Balance: Of(tenant, party, Row.Id(row)))))
            .ToDictionary(x => x.Row, x => x.Balance);
}
