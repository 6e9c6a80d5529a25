// Stand-in for the shop's web server: the `api/app/...` endpoints the app calls (see README).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Mirelin.PosServer;

public static class PosServerApp
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);
    private static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Starts the server on url (e.g. "http://127.0.0.1:5080", or port 0 for a free one: read the
    /// bound address from app.Urls) with its state in dataDirectory, seeded from the embedded
    /// seed.json the first time. pageSize: ids per change-feed page (0: each feed in one page).
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url, string dataDirectory, int pageSize = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        Map(app, StateStore.Open(dataDirectory), pageSize);
        // Update packages: the files of downloads/ in the data directory, for the version block's downloadUrl.
        var downloads = Path.Combine(dataDirectory, "downloads");
        app.MapGet("downloads/{name}", (string name) => Path.Combine(downloads, Path.GetFileName(name)) is var file && File.Exists(file)
            ? Results.File(file, "application/octet-stream")
            : Results.NotFound());
        await app.StartAsync();
        return app;
    }

    private static void Map(WebApplication app, StateStore store, int pageSize)
    {
        app.MapPost("api/app/{slug}/auth/login", (string slug, LoginBody body) => store.Change(s => Login(s, slug, body)));
        app.MapPost("api/app/{slug}/auth/logout", (HttpRequest request, string slug) => store.Change(s =>
            Authorize(s, request, slug, out _) ?? Revoke(s, request)));
        app.MapGet("api/app/{slug}/profile", (HttpRequest request, string slug) => store.Read(s =>
            Authorize(s, request, slug, out var caller) ?? Results.Ok(new { caller.User.ImageUrl })));
        app.MapGet("api/app/{slug}/dashboard/system-users", (HttpRequest request, string slug) => store.Read(s =>
            Authorize(s, request, slug, out var caller) ?? Results.Ok(new { ActiveSubscriptions = caller.Tenant.Users.Count(x => x.IsActive) })));
        app.MapGet("api/app/version", () => store.Read(s => Results.Json(s.Version.DeepClone())));

        foreach (var (name, feed) in ChangeFeed.Feeds)
            app.MapGet($"api/app/{{slug}}/sync/{name}/pull", (HttpRequest request, string slug, long? since, long? syncUntil, long? afterId) => store.Read(s =>
                Authorize(s, request, slug, out var caller) ?? Results.Json(ChangeFeed.Pull(caller.Tenant, feed, since ?? 0, syncUntil ?? 0, afterId ?? 0, pageSize))));

        foreach (var (path, module) in EnvelopePush.Modules)
            app.MapPost($"api/app/{{slug}}/sync/{path}/push", async (HttpRequest request, string slug) =>
            {
                var envelope = await ReadObjectAsync(request);
                return store.Change(s => Authorize(s, request, slug, out var caller)
                    ?? Reply(EnvelopePush.Apply(caller.Tenant, caller.User, module, envelope)));
            });

        foreach (var (path, module) in new[]
        {
            ("stock-transfers/push", DocumentPush.StockTransfers), ("sale/push", DocumentPush.Sales), ("push/pos-sale", DocumentPush.PosSales),
            ("sale-return/push", DocumentPush.SaleReturns), ("quotations", DocumentPush.Quotations), ("delivery-notes", DocumentPush.DeliveryNotes),
        })
            Push(app, store, "POST", $"api/app/{{slug}}/sync/{path}", (c, _, body) => DocumentPush.Envelope(c.Tenant, c.User, module, body));
        foreach (var (path, module) in new[] { ("quotations", DocumentPush.Quotations), ("delivery-notes", DocumentPush.DeliveryNotes) })
            Push(app, store, "DELETE", $"api/app/{{slug}}/sync/{path}/{{id:int}}", (c, request, body) => DocumentPush.Envelope(c.Tenant, c.User, module, body, Id(request)));
        Push(app, store, "POST", "api/app/{slug}/sync/purchase/push", (c, _, body) => DocumentPush.Purchase(c.Tenant, c.User, body));
        Push(app, store, "POST", "api/purchase-returns/sync/save", (c, _, body) => DocumentPush.PurchaseReturn(c.Tenant, c.User, "save", 0, body));
        Push(app, store, "POST", "api/purchase-returns/sync/{id:int}/{operation}", (c, request, body) =>
            DocumentPush.PurchaseReturn(c.Tenant, c.User, (string)request.RouteValues["operation"]!, Id(request), body));
        Push(app, store, "POST", "api/app/pos/sync/expenses", (c, _, body) => DocumentPush.Expense(c.Tenant, c.User, false, body));
        Push(app, store, "DELETE", "api/app/pos/sync/expenses", (c, _, body) => DocumentPush.Expense(c.Tenant, c.User, true, body));

        foreach (var (path, ledger) in new[] { ("customer-accounts", Ledger.Customers), ("supplier-accounts", Ledger.Suppliers) })
        {
            Push(app, store, "POST", $"api/app/{{slug}}/{path}/push", (c, _, body) => AccountLedger.Push(c.Tenant, c.User, ledger, body));
            app.MapGet($"api/app/{{slug}}/{path}/{{id:int}}/pull", (HttpRequest request, string slug, int id) => store.Read(s =>
                Authorize(s, request, slug, out var caller)
                ?? (AccountLedger.Pull(caller.Tenant, ledger, id) is { } page ? Results.Json(page) : Fail(404, $"No {ledger.Party} row with id {id}."))));
        }
    }

    /// <summary>
    /// Maps a push: reads the body, authorizes the caller for the tenant the request names, and
    /// applies it under the state lock.
    /// </summary>
    private static void Push(WebApplication app, StateStore store, string method, string pattern, Func<Caller, HttpRequest, JsonObject?, PushReply> push) =>
        app.MapMethods(pattern, [method], async (HttpRequest request) =>
        {
            var body = await ReadObjectAsync(request);
            return store.Change(s => Authorize(s, request, TenantSlug(s, request), out var caller) ?? Reply(push(caller, request, body)));
        });

    /// <summary>
    /// The tenant a request names: the path's slug, else the tenant query (purchase returns), else
    /// the X-Tenant header (expenses), else the token's own tenant.
    /// </summary>
    private static string TenantSlug(ServerState state, HttpRequest request) =>
        request.RouteValues["slug"] as string
        ?? request.Query["tenant"].FirstOrDefault()
        ?? request.Headers["X-Tenant"].FirstOrDefault()
        ?? (BearerToken(request) is { } token && state.Tokens.TryGetValue(token, out var session)
            ? state.Tenants.FirstOrDefault(x => x.Id == session.TenantId)?.Slug
            : null)
        ?? string.Empty;

    private static int Id(HttpRequest request) => int.Parse((string)request.RouteValues["id"]!);

    private static IResult Login(ServerState state, string slug, LoginBody body)
    {
        var tenant = state.Tenants.FirstOrDefault(x => string.Equals(x.Slug, slug, StringComparison.OrdinalIgnoreCase));
        if (tenant is null) return Fail(404, "Company not found.");
        var user = tenant.Users.FirstOrDefault(x => string.Equals(x.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (user is null || user.Password != body.Password) return Fail(401, "Invalid email or password.");
        if (!user.IsActive) return Fail(403, "This account is disabled.");

        var now = DateTime.UtcNow;
        foreach (var expired in state.Tokens.Where(x => x.Value.ExpiresAtUtc <= now).Select(x => x.Key).ToList())
            state.Tokens.Remove(expired);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var session = new Session { TenantId = tenant.Id, UserId = user.Id, MobileSessionId = Guid.NewGuid().ToString("N"), ExpiresAtUtc = now + TokenLifetime };
        state.Tokens[token] = session;
        return Results.Ok(new
        {
            AccessToken = token,
            session.ExpiresAtUtc,
            session.MobileSessionId,
            TenantId = tenant.Id,
            TenantSlug = tenant.Slug,
            UserId = user.Id,
            user.Email,
            user.FullName,
            user.ImageUrl,
            user.Roles,
            user.Permissions,
        });
    }

    private static IResult Revoke(ServerState state, HttpRequest request)
    {
        state.Tokens.Remove(BearerToken(request)!);
        return Results.NoContent();
    }

    /// <summary>
    /// Null when the bearer token is live and belongs to a live user of the path's company;
    /// otherwise the 401 (unknown, revoked or expired token) or 403 (another company) to send.
    /// </summary>
    private static IResult? Authorize(ServerState state, HttpRequest request, string slug, out Caller caller)
    {
        caller = null!;
        var token = BearerToken(request);
        if (token is null || !state.Tokens.TryGetValue(token, out var session) || session.ExpiresAtUtc <= DateTime.UtcNow)
            return Fail(401, "Sign-in expired. Please sign in again.");
        var tenant = state.Tenants.FirstOrDefault(x => x.Id == session.TenantId);
        var user = tenant?.Users.FirstOrDefault(x => x.Id == session.UserId && x.IsActive);
        if (tenant is null || user is null) return Fail(401, "Sign-in expired. Please sign in again.");
        if (!string.Equals(tenant.Slug, slug, StringComparison.OrdinalIgnoreCase)) return Fail(403, "This sign-in is for another company.");
        caller = new Caller(tenant, user);
        return null;
    }

    private static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7 ? header[7..].Trim() : null;
    }

    /// <summary>The request body as a JSON object read case-insensitively; null when it is not one.</summary>
    private static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body, CaseInsensitive) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static IResult Reply(PushReply reply) => Results.Json(reply.Body, statusCode: reply.Status);

    private static IResult Fail(int status, string message) => Reply(EnvelopePush.Error(status, message));

    private sealed record Caller(Tenant Tenant, User User);

    private sealed record LoginBody(string? Email, string? Password);
}
