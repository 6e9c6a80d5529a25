using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Mirelin.Maui.Services.Auth;

namespace Mirelin.Maui.Services.Api;

/// <summary>
/// Sends requests to the shop's web server over the one shared HttpClient. The bearer token is
/// added per request, never to the client's default headers. Responses are handed back whatever
/// their status; callers dispose them and decide what a failure means.
/// </summary>
public sealed class ApiClient
{
    private const string TenantHeader = "X-Tenant";

    private readonly HttpClient _httpClient;
    private readonly AuthSession _authSession;

    public ApiClient(HttpClient httpClient, AuthSession authSession)
    {
        _httpClient = httpClient;
        _authSession = authSession;
    }

    /// <summary>
    /// Web defaults: camelCase names, read case-insensitively.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads a reply's JSON body. A body that is not JSON reads as null, the same as an empty one,
    /// so a push treats it as an unusable reply.
    /// </summary>
    public static async Task<T?> ReadJsonOrNullAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    public Task<HttpResponseMessage> GetAsync(string path, bool requiresAuth = true, CancellationToken cancellationToken = default) =>
        SendAsync(path, HttpMethod.Get, null, TokenFor(requiresAuth), cancellationToken);

    public Task<HttpResponseMessage> PostAsync<T>(string path, T body, bool requiresAuth = true, CancellationToken cancellationToken = default) =>
        SendAsync(path, HttpMethod.Post, body, TokenFor(requiresAuth), cancellationToken);

    public Task<HttpResponseMessage> PostAsync<T>(string path, T body, CancellationToken cancellationToken) =>
        PostAsync(path, body, true, cancellationToken);

    public Task<HttpResponseMessage> PostAsync<T>(string path, T body, string? accessToken, CancellationToken cancellationToken = default) =>
        SendAsync(path, HttpMethod.Post, body, accessToken, cancellationToken);

    public Task<HttpResponseMessage> PostJsonAsync<T>(string path, T body, bool requiresAuth = true, CancellationToken cancellationToken = default) =>
        PostAsync(path, body, requiresAuth, cancellationToken);

    public Task<HttpResponseMessage> PostJsonAsync<T>(string path, T body, CancellationToken cancellationToken) =>
        PostAsync(path, body, true, cancellationToken);

    /// <summary>
    /// Signed-in requests whose path carries no tenant: the slug goes in a header.
    /// </summary>
    public Task<HttpResponseMessage> PostAsync<T>(string path, JsonTypeInfo<T> typeInfo, T body, string tenantSlug, CancellationToken cancellationToken = default) =>
        SendAsync(path, HttpMethod.Post, JsonContent.Create(body, typeInfo), _authSession.AccessToken, cancellationToken, tenantSlug);

    public Task<HttpResponseMessage> DeleteAsync<T>(string path, JsonTypeInfo<T> typeInfo, T body, string tenantSlug, CancellationToken cancellationToken = default) =>
        SendAsync(path, HttpMethod.Delete, JsonContent.Create(body, typeInfo), _authSession.AccessToken, cancellationToken, tenantSlug);

    /// <summary>
    /// A null token sends the request without an Authorization header.
    /// </summary>
    public Task<HttpResponseMessage> SendAsync(string path, HttpMethod method, object? body, string? accessToken, CancellationToken cancellationToken = default) =>
        SendAsync(path, method, body is null ? null : JsonContent.Create(body, body.GetType(), options: JsonOptions), accessToken, cancellationToken);

    private async Task<HttpResponseMessage> SendAsync(
        string path,
        HttpMethod method,
        HttpContent? content,
        string? accessToken,
        CancellationToken cancellationToken,
        string? tenantSlug = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = content };

        if (!string.IsNullOrWhiteSpace(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        if (!string.IsNullOrWhiteSpace(tenantSlug))
            request.Headers.Add(TenantHeader, tenantSlug);

        return await _httpClient.SendAsync(request, cancellationToken);
    }

    private string? TokenFor(bool requiresAuth) => requiresAuth ? _authSession.AccessToken : null;
}
