/*
 * Wraps the backend's auth endpoints over one injected HttpClient, with relative paths resolved
 * against its base address. Register, login and refresh each POST a JSON body and, on a success
 * status, read back a BackendTokens pair. A non-success status yields null instead of throwing.
 * Linking an account sends a PUT with the caller's access token and reports only whether the
 * status was successful.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace RlCompanion.Desktop.Infrastructure.Backend;

public sealed record BackendTokens(string AccessToken, string RefreshToken, int ExpiresInSeconds);

public sealed class BackendAuthClient
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, so JSON fields such as
    /// accessToken and expiresInSeconds bind to the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public BackendAuthClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<BackendTokens?> RegisterAsync(
        string email,
        string password,
        string displayName,
        string locale,
        CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "v1/auth/register",
            new { email, password, displayName, locale },
            JsonOptions,
            cancellationToken);
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<BackendTokens>(JsonOptions, cancellationToken);
    }

    public async Task<BackendTokens?> LoginAsync(string email, string password, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "v1/auth/login",
            new { email, password },
            JsonOptions,
            cancellationToken);
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<BackendTokens>(JsonOptions, cancellationToken);
    }

    public async Task<BackendTokens?> RefreshAsync(string refreshToken, CancellationToken cancellationToken)
    {
        using var response = await _http.PostAsJsonAsync(
            "v1/auth/refresh",
            new { refreshToken },
            JsonOptions,
            cancellationToken);
        // A rejected refresh comes back as null, but transport failures still throw
        // HttpRequestException, which ClientSession.RefreshAsync catches to keep the stored token.
        if (!response.IsSuccessStatusCode) return null;
        return await response.Content.ReadFromJsonAsync<BackendTokens>(JsonOptions, cancellationToken);
    }

    public async Task<bool> LinkAccountAsync(
        string accessToken,
        string platform,
        string primaryId,
        string? displayName,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, "v1/me/linked-account")
        {
            Content = JsonContent.Create(new { platform, primaryId, displayName }, options: JsonOptions),
        };
        // The bearer token is set on this request alone, so the shared client carries no token
        // between calls.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _http.SendAsync(request, cancellationToken);
        return response.IsSuccessStatusCode;
    }
}
