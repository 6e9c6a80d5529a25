// Stand-in for the shop's web server: what it keeps, and the file it keeps it in (see README).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mirelin.PosServer;

/// <summary>
/// Everything the server knows. seed.json has the same shape without tokens, counters, sequences
/// and answered operations; the first start fills those in.
/// </summary>
public sealed class ServerState
{
    public JsonObject Version { get; set; } = new();
    public List<Tenant> Tenants { get; set; } = [];
    public Dictionary<string, Session> Tokens { get; set; } = [];
}

public sealed class Tenant
{
    /// <summary>Seed collections whose rows carry no audit fields of their own.</summary>
    private static readonly HashSet<string> Unaudited = ["defaultSettings", "bankAccounts", "stock"];

    public int Id { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public List<User> Users { get; set; } = [];
    /// <summary>The per-tenant change sequence: every change stamps its row with the next value.</summary>
    public long Sequence { get; set; }
    public Dictionary<string, int> Counters { get; set; } = [];
    /// <summary>Live rows per collection, in the feed's shape (camelCase, with id and changedTicks).</summary>
    public Dictionary<string, List<JsonObject>> Collections { get; set; } = [];
    public Dictionary<string, List<Tombstone>> Tombstones { get; set; } = [];
    /// <summary>Replies already given, keyed "module:operationId".</summary>
    public Dictionary<string, JsonObject> Operations { get; set; } = [];

    public List<JsonObject> Rows(string collection) =>
        Collections.TryGetValue(collection, out var rows) ? rows : Collections[collection] = [];

    public List<Tombstone> Deleted(string collection) =>
        Tombstones.TryGetValue(collection, out var rows) ? rows : Tombstones[collection] = [];

    public JsonObject? Find(string collection, int id) => Rows(collection).FirstOrDefault(x => Row.Id(x) == id);

    public long NextTicks() => ++Sequence;

    /// <summary>Ids are positive and never reused, per collection (or per detail table).</summary>
    public int NextId(string counter) => Counters[counter] = Counters.GetValueOrDefault(counter) + 1;

    /// <summary>
    /// First start only: stamps every seeded row with a change number and the audit fields, and
    /// starts each id counter after the highest seeded id.
    /// </summary>
    public void PrepareSeed(DateTime now)
    {
        var creator = Users.First();
        foreach (var (name, rows) in Collections)
        {
            foreach (var row in rows.OrderBy(Row.Id))
            {
                row["changedTicks"] = NextTicks();
                if (Unaudited.Contains(name) || row.ContainsKey("addedDateTime")) continue;
                row["addedDateTime"] = now;
                row["updatedDateTime"] = null;
                row["addedById"] = creator.Id;
                row["addedByName"] = creator.FullName;
            }
            Counters[name] = rows.Select(Row.Id).DefaultIfEmpty(0).Max();
        }
    }
}

/// <summary>The two members every stored row has, and numbers read from any JSON value.</summary>
public static class Row
{
    public static int Id(JsonObject row) => row["id"]?.GetValue<int>() ?? 0;

    public static long Ticks(JsonObject row) => row["changedTicks"]?.GetValue<long>() ?? 0;

    /// <summary>A JSON number (or numeric string) as a decimal; 0 when missing or not a number.</summary>
    public static decimal Dec(JsonNode? value) =>
        value is JsonValue && decimal.TryParse(value.ToJsonString().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0m;

    public static int Int(JsonNode? value) => (int)Dec(value);

    /// <summary>Whether a member's text is value, ignoring case.</summary>
    public static bool Is(JsonObject row, string name, string value) =>
        string.Equals(row[name]?.ToString(), value, StringComparison.OrdinalIgnoreCase);
}

public sealed class User
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public bool IsActive { get; set; } = true;
    public List<string> Roles { get; set; } = [];
    public List<string> Permissions { get; set; } = [];
}

public sealed class Session
{
    public int TenantId { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string MobileSessionId { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
}

public sealed record Tombstone(int Id, long ChangedTicks);

/// <summary>
/// Holds the state behind one lock and writes it to state.json after every change, so ids,
/// sequences, answered operations and tokens survive a restart.
/// </summary>
public sealed class StateStore
{
    private static readonly JsonSerializerOptions FileOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();
    private readonly string _file;
    private readonly ServerState _state;

    private StateStore(string file, ServerState state) { _file = file; _state = state; }

    public static StateStore Open(string dataDirectory)
    {
        Directory.CreateDirectory(dataDirectory);
        var file = Path.Combine(dataDirectory, "state.json");
        if (File.Exists(file))
            return new StateStore(file, Read(File.OpenRead(file)));
        using var seed = typeof(StateStore).Assembly.GetManifestResourceStream("seed.json")
            ?? throw new InvalidOperationException("seed.json is not embedded.");
        var state = Read(seed);
        foreach (var tenant in state.Tenants) tenant.PrepareSeed(Clock.Now());
        var store = new StateStore(file, state);
        store.Save();
        return store;
    }

    /// <summary>Runs a read under the lock.</summary>
    public T Read<T>(Func<ServerState, T> read) { lock (_gate) return read(_state); }

    /// <summary>Runs a change under the lock and saves the state before the lock is let go.</summary>
    public T Change<T>(Func<ServerState, T> change)
    {
        lock (_gate)
        {
            var result = change(_state);
            Save();
            return result;
        }
    }

    private static ServerState Read(Stream stream)
    {
        using (stream) return JsonSerializer.Deserialize<ServerState>(stream, FileOptions) ?? new ServerState();
    }

    private void Save()
    {
        var temporary = _file + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_state, FileOptions));
        File.Move(temporary, _file, overwrite: true);
    }
}

public static class Clock
{
    /// <summary>The shop's local wall-clock time, written without an offset (ISO-8601).</summary>
    public static DateTime Now() => DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
}
