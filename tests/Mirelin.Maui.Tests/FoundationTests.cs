/*
 * Checks the device-side layers without a running app: the per-user SQLite database, the sign-in
 * session kept in secure storage, and the HTTP client wrapper. Each test signs an AuthSession in
 * through TestPlatform.Login with a tenant and user id, then hands it to LocalDatabase or
 * ApiClient, so the session is the state they share. A new AuthSession reads back what an earlier
 * one stored.
 */
using System.Net;
using System.Reflection;
using Mirelin.Maui.Data;
using Mirelin.Maui.Data.Entities;
using Mirelin.Maui.Services.Api;
using Mirelin.Maui.Services.Auth;
using SQLite;

namespace Mirelin.Maui.Tests;

public sealed class FoundationTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so TestPlatform.Install runs before every one of
    /// them.
    /// </summary>
    public FoundationTests() => TestPlatform.Install();

    [Fact]
    public async Task SignedInUserOpensOwnDatabaseWithEveryTableAtCurrentSchema()
    {
        var session = new AuthSession();
        await session.SetAsync(TestPlatform.Login(1, "user-a"));

        var connection = await new LocalDatabase(session).GetConnectionAsync();

        var tables = await connection.QueryScalarsAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
        // The expected tables are all types in the data assembly that carry a SQLite Table
        // attribute. The count of 45 catches a table added or dropped without this test, and each
        // name must appear in sqlite_master.
        var expected = typeof(LocalDatabase).Assembly.GetTypes()
            .Select(x => x.GetCustomAttribute<TableAttribute>()?.Name)
            .OfType<string>()
            .ToList();
        Assert.Equal(45, expected.Count);
        Assert.All(expected, table => Assert.Contains(table, tables));
        Assert.Equal(
            LocalDatabaseSchemaMigrations.CurrentSchemaVersion,
            await connection.ExecuteScalarAsync<int>("PRAGMA user_version"));

        // A row written by one service is read back through the same connection.
        await connection.InsertAsync(new SyncQueueItem { Module = "Category", OperationType = "Create", PayloadJson = "{}" });
        // The insert sets no status, yet the count filters on Pending, so a new queue row must
        // default to Pending.
        Assert.Equal(1, await connection.Table<SyncQueueItem>().Where(x => x.Status == "Pending").CountAsync());
    }

    [Fact]
    public async Task SecondUserGetsAnotherDatabaseFile()
    {
        var session = new AuthSession();
        var database = new LocalDatabase(session);
        await session.SetAsync(TestPlatform.Login(1, "user-b"));
        // One LocalDatabase serves both sign-ins and only the user id changes, with tenant 1 both
        // times. So the file path must follow the user, and the first file must stay on disk.
        var first = (await database.GetConnectionAsync()).DatabasePath;

        await session.SetAsync(TestPlatform.Login(1, "user-c"));
        var second = (await database.GetConnectionAsync()).DatabasePath;

        Assert.NotEqual(first, second);
        Assert.True(File.Exists(first));
        Assert.True(File.Exists(second));
    }

    [Fact]
    public async Task DatabaseRefusesWithoutSession()
    {
        var session = new AuthSession();
        session.Clear();

        await Assert.ThrowsAsync<InvalidOperationException>(() => new LocalDatabase(session).GetConnectionAsync());
    }

    [Fact]
    public async Task NewSessionRestoresStoredLoginUntilCleared()
    {
        await new AuthSession().SetAsync(TestPlatform.Login(7, "user-d"));

        // Nothing is passed to this constructor; it must load the login the first session stored,
        // roles and permissions included. Clear must also erase the stored copy, since a later new
        // session comes up signed out.
        var restored = new AuthSession();
        Assert.True(restored.IsAuthenticated);
        Assert.Equal("user-d", restored.UserId);
        Assert.Equal(7, restored.TenantId);
        Assert.True(restored.IsInRole("Admin"));
        Assert.True(restored.HasPermission("CanViewPOS"));
        Assert.False(restored.HasPermission("CanDeleteSales"));

        restored.Clear();
        Assert.False(new AuthSession().IsAuthenticated);
    }

    [Fact]
    public async Task CorruptStoredSessionIsWipedAndReportedSignedOut()
    {
        // The stored value is made unparseable by hand. Loading it must not throw, and the bad
        // entry must be deleted rather than left in storage.
        await SecureStorage.Default.SetAsync("mirelin.auth.session", "{not json");

        var session = new AuthSession();

        Assert.False(session.IsAuthenticated);
        Assert.False(await session.RestoreAsync());
        Assert.Null(await SecureStorage.Default.GetAsync("mirelin.auth.session"));
    }

    [Fact]
    public async Task ApiClientSendsBearerTokenOnlyWhenAsked()
    {
        var session = new AuthSession();
        await session.SetAsync(TestPlatform.Login(1, "user-e"));
        var handler = new RecordingHandler();
        var client = new ApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://localhost/") }, session);

        // With requiresAuth false, no Authorization header is sent even though the session is
        // signed in. The POST below, given no flag, carries the session's bearer token.
        using (await client.GetAsync("api/app/version", requiresAuth: false))
            Assert.Null(handler.Last!.Headers.Authorization);

        using (var response = await client.PostJsonAsync("api/app/demo/sync/x", new { name = "a" }))
        {
            Assert.Equal("Bearer token-user-e", handler.Last!.Headers.Authorization?.ToString());
            Assert.Equal("""{"name":"a"}""", handler.LastBody);
            // A failing status is handed back, not thrown, and the session stays.
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }
        Assert.True(session.IsAuthenticated);
    }

    /// <summary>
    /// Replaces the network for ApiClient. It keeps the last request and its body, read as text at
    /// send time (null when there is no content). It answers 401 to POST and 200 to everything
    /// else, so the client's handling of a failing status can be checked.
    /// </summary>
    private sealed class RecordingHandler : HttpMessageHandler
    {
        public HttpRequestMessage? Last { get; private set; }

        public string? LastBody { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Last = request;
            LastBody = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(request.Method == HttpMethod.Post ? HttpStatusCode.Unauthorized : HttpStatusCode.OK);
        }
    }
}
