/*
 * Sends locally recorded matches, MMR readings and replay files to a backend over HTTP, each
 * request carrying a bearer token from a supplied provider. Match and snapshot sync turn domain
 * objects into private DTO records, post them as JSON through PostAsync, and map the JSON results
 * back into counts or per-match outcomes. Replay upload posts raw file bytes through
 * SendReplayAsync. Both paths send once; on a 401 they ask the optional refresh delegate for a new
 * token and resend once, but only if it returns a different token. Every request path is relative,
 * so the HttpClient needs a BaseAddress.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RlCompanion.Desktop.Application.Ports;

namespace RlCompanion.Desktop.Infrastructure.Backend;

public sealed class HttpBackendClient : IBackendClient, IReplayUploader
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, so MatchGuid goes out as
    /// matchGuid and an incoming status field binds to Status.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http;
    private readonly Func<string?> accessTokenProvider;
    /// <summary>
    /// Takes the token that was rejected and returns a replacement, or null when none is available;
    /// when the delegate itself is null, any 401 is handled without a refresh.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string?>>? refreshAccessToken;

    public HttpBackendClient(HttpClient http, Func<string?> accessTokenProvider,
        Func<string, CancellationToken, Task<string?>>? refreshAccessToken = null)
    {
        this.http = http;
        this.accessTokenProvider = accessTokenProvider;
        this.refreshAccessToken = refreshAccessToken;
    }

    public async Task<IReadOnlyList<SubmissionResult>> SubmitMatchesAsync(
        IReadOnlyList<Domain.LocalMatch> matches,
        CancellationToken cancellationToken)
    {
        // Start and end times are converted to UTC before serializing, so every timestamp goes out
        // with a zero offset.
        var request = new SyncRequest(matches.Select(m => new MatchDto(
            m.MatchGuid, m.Playlist, m.Arena,
            m.StartedAt.ToUniversalTime(), m.EndedAt.ToUniversalTime(),
            m.TeamScore, m.OpponentScore, m.MmrBefore, m.MmrAfter,
            m.Players.Select(p => new PlayerDto(
                p.PrimaryId, p.DisplayName, p.Team, p.IsLocal,
                p.Score, p.Goals, p.Assists, p.Saves, p.Shots)).ToList())).ToList());

        using var response = await PostAsync("v1/sync/matches", request, cancellationToken);
        // A non-success status throws HttpRequestException before the body is read, including a
        // 401 that remains after the refresh attempt.
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<SyncResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty sync response");

        // Results are paired with matches by position, so the response must list them in request
        // order. Zip stops at the shorter list, so a short response drops the trailing matches
        // silently. Any status other than "accepted" or "duplicate" becomes Rejected.
        return matches.Zip(payload.Results, (match, result) => new SubmissionResult(
            match.MatchGuid,
            result.Status switch
            {
                "accepted" => SubmissionStatus.Accepted,
                "duplicate" => SubmissionStatus.Duplicate,
                _ => SubmissionStatus.Rejected,
            },
            result.Code)).ToList();
    }

    public async Task<int> SubmitMmrSnapshotsAsync(
        IReadOnlyList<(Domain.MmrReading Reading, int? Tier)> readings,
        CancellationToken cancellationToken)
    {
        // LaunchLog readings are sent with the source "launch-log"; any other source value is sent
        // as "manual".
        var request = new SnapshotsRequest(readings.Select(r => new SnapshotDto(
            r.Reading.Playlist,
            r.Reading.Mmr,
            r.Tier,
            r.Reading.CapturedAt.ToUniversalTime(),
            r.Reading.Source == Domain.MmrSource.LaunchLog ? "launch-log" : "manual")).ToList());

        using var response = await PostAsync("v1/sync/mmr-snapshots", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var payload = await response.Content.ReadFromJsonAsync<SyncResponse>(JsonOptions, cancellationToken)
            ?? throw new InvalidOperationException("Empty sync response");
        // Only "accepted" counts. For example, two accepted, one duplicate and one rejected give 2.
        return payload.Results.Count(r => r.Status == "accepted");
    }

    public async Task<ReplayUploadOutcome> UploadReplayAsync(string path, CancellationToken cancellationToken)
    {
        // The file is read before the token check, so a missing or unreadable file throws even
        // when there is no token.
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);

        var token = accessTokenProvider();
        if (token is null)
        {
            // No token: keep the replay for a later attempt instead of
            // sending a tokenless request.
            return ReplayUploadOutcome.RetryLater;
        }

        using var response = await SendReplayAsync(bytes, token, cancellationToken);
        var status = response.StatusCode;
        // A resend needs three things: a refresh delegate, a non-null result from it, and a token
        // that differs from the rejected one. If any is missing, the first status stands.
        if (status == HttpStatusCode.Unauthorized && refreshAccessToken is not null
            && await refreshAccessToken(token, cancellationToken) is { } refreshed
            && refreshed != token)
        {
            // Both the first response and this one stay open until the method returns.
            using var retry = await SendReplayAsync(bytes, refreshed, cancellationToken);
            status = retry.StatusCode;
        }

        // Only the final status counts: after a refreshed retry, the retry's status replaces the
        // first 401. A 401 or 403 that stays after refresh, a 5xx or a 429 all count as RetryLater,
        // so the replay is kept and tried again.
        return (int)status switch
        {
            >= 200 and < 300 => ReplayUploadOutcome.Accepted,
            // Structural refusals: 413 = too large, 400 = bad content type
            // or not a replay.
            400 or 413 => ReplayUploadOutcome.Rejected,
            _ => ReplayUploadOutcome.RetryLater,
        };
    }

    private async Task<HttpResponseMessage> SendReplayAsync(
        byte[] bytes, string token, CancellationToken cancellationToken)
    {
        // A new request message is built for every send because an HttpRequestMessage cannot be
        // sent twice. The same byte array is reused for the retry.
        var message = new HttpRequestMessage(HttpMethod.Post, "v1/replays")
        {
            Content = new ByteArrayContent(bytes),
        };
        // Disposing the message after SendAsync also disposes its content. The returned response
        // is not disposed with it.
        using (message)
        {
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The response stays open; the caller disposes it.
            return await http.SendAsync(message, cancellationToken);
        }
    }

    /// <summary>
    /// Unlike UploadReplayAsync, a null token does not stop the request here; it goes out without
    /// an Authorization header.
    /// </summary>
    private async Task<HttpResponseMessage> PostAsync<T>(
        string path, T body, CancellationToken cancellationToken)
    {
        var token = accessTokenProvider();
        var response = await SendAsync(path, body, token, cancellationToken);
        if (response.StatusCode != HttpStatusCode.Unauthorized || refreshAccessToken is null)
        {
            return response;
        }

        var refreshed = await refreshAccessToken(token!, cancellationToken);
        if (refreshed is null || refreshed == token)
        {
            // No new token: return the original 401 without resending.
            return response;
        }

        // The first response is disposed only when a resend replaces it; otherwise the caller
        // receives it and must dispose it.
        response.Dispose();
        return await SendAsync(path, body, refreshed, cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync<T>(
        string path, T body, string? token, CancellationToken cancellationToken)
    {
        var message = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body, options: JsonOptions),
        };
        using (message)
        {
            if (token is not null)
            {
                message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            // The response stays open; the caller disposes it.
            return await http.SendAsync(message, cancellationToken);
        }
    }

    /// <summary>
    /// Joins platform and uid with "|" and appends a fixed "|0"; for example, platform P and uid 42
    /// give "P|42|0".
    /// </summary>
    public static string FormatPrimaryId(Domain.PlayerId id) => $"{id.Platform}|{id.Uid}|0";

    private sealed record SyncRequest(List<MatchDto> Matches);

    private sealed record MatchDto(
        string MatchGuid, string Playlist, string Arena,
        DateTimeOffset StartedAt, DateTimeOffset EndedAt,
        int TeamScore, int OpponentScore,
        double? MmrBefore, double? MmrAfter,
        List<PlayerDto> Players);

    private sealed record PlayerDto(
        string PrimaryId, string DisplayName, int Team, bool IsLocal,
        int Score, int Goals, int Assists, int Saves, int Shots);

    /// <summary>
    /// Used for the responses of both sync endpoints. SubmitMatchesAsync pairs Results with its
    /// matches by position, while SubmitMmrSnapshotsAsync only counts the accepted entries.
    /// </summary>
    private sealed record SyncResponse(List<ResultDto> Results);

    /// <summary>
    /// Code is copied unchanged into SubmissionResult and may be null.
    /// </summary>
    private sealed record ResultDto(string Status, string? Code);

    private sealed record SnapshotsRequest(List<SnapshotDto> Snapshots);

    private sealed record SnapshotDto(
        string Playlist, double Mmr, int? Tier, DateTimeOffset CapturedAt, string Source);
}
