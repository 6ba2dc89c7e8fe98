using System.Net.Http;
using RlCompanion.Desktop.Infrastructure.Storage;

namespace RlCompanion.Desktop.Infrastructure.Backend;

// Owns the backend tokens for this client, kept in the local settings store.
//
// Kept here, alongside the other host-provided app settings, rather than in
// the domain: it is transport concern, bearer string and all.
public sealed class ClientSession
{
    private readonly SqliteLocalStore _store;
    private readonly BackendAuthClient _auth;
    private const string AccessKey = "access_token";
    private const string RefreshKey = "refresh_token";

    // One refresh at a time. Several callers can discover a stale token at
    // once; a second concurrent refresh arriving a beat late would otherwise
    // use a token that has already been exchanged.
    private readonly SemaphoreSlim _refreshing = new(1, 1);

    public ClientSession(SqliteLocalStore store, BackendAuthClient auth)
    {
        _store = store;
        _auth = auth;
    }

    public event Action? Changed;

    public string? AccessToken => _store.GetSetting(AccessKey);
    /// <summary>
    /// Signed-in status rests only on an access token being stored, not on whether it is still
    /// valid.
    /// </summary>
    public bool IsSignedIn => AccessToken is not null;

    public void Set(string accessToken, string refreshToken)
    {
        _store.SetSetting(AccessKey, accessToken);
        _store.SetSetting(RefreshKey, refreshToken);
        // Raised after both keys are written, so handlers never see a new access token paired with
        // the old refresh token.
        Changed?.Invoke();
    }

    public void Clear()
    {
        _store.RemoveSetting(AccessKey);
        _store.RemoveSetting(RefreshKey);
        Changed?.Invoke();
    }

    // Exchanges the refresh token for a fresh pair, or returns null when the
    // session cannot be salvaged and the client should drop back to anonymous.
    //
    // Returns null when no refresh token is stored or the server did not
    // accept the refresh. A network error returns the access token as
    // currently stored rather than forcing a logout.
    //
    // `staleAccessToken` is the token the failing request carried. If another
    // caller already refreshed while this one waited on the semaphore, the
    // stored token will differ and there is nothing left to do.
    public async Task<string?> RefreshAsync(string? staleAccessToken, CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the try, so Release is never called for a slot
        // that was not taken.
        await _refreshing.WaitAsync(cancellationToken);
        try
        {
            var current = AccessToken;
            // With nothing stored the check falls through, so a caller holding no token still
            // attempts a refresh if a refresh token exists.
            if (current is not null && current != staleAccessToken) return current;

            var refreshToken = _store.GetSetting(RefreshKey);
            if (refreshToken is null) return null;

            BackendTokens? tokens;
            try
            {
                tokens = await _auth.RefreshAsync(refreshToken, cancellationToken);
            }
            catch (HttpRequestException)
            {
                // Only HttpRequestException is swallowed; a cancellation or a malformed response
                // body still propagates.
                return current;
            }

            if (tokens is null)
            {
                // A refused refresh wipes both tokens and raises Changed, signing the client out.
                Clear();
                return null;
            }

            // Stores the new pair before returning so callers waiting on the semaphore see it and
            // skip their own refresh.
            Set(tokens.AccessToken, tokens.RefreshToken);
            return tokens.AccessToken;
        }
        finally
        {
            _refreshing.Release();
        }
    }
}
