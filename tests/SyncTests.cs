/*
 * Tests the backend sync paths with a FakeHandler answering by path, bearer token and body:
 * pending match sync with token refresh, sign-out on a refused refresh, replay uploads with
 * retries, account linking kept in SQLite, and the JSON of auth, linking and MMR snapshot calls.
 * Each test builds its own temp SQLite file or in-memory store, and sync state is checked by
 * reading the store back after the use case returns.
 */
using System.Net;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Application.UseCases;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Infrastructure.Backend;
using RlCompanion.Desktop.Infrastructure.Storage;

namespace RlCompanion.Desktop.Tests;

public class SyncTests
{
    /// <summary>
    /// Minutes after 20:00 UTC on a fixed day.
    /// </summary>
    private static DateTimeOffset At(int minute) => new(2026, 12, 14, 20, minute, 0, TimeSpan.Zero);

    [Fact]
    public async Task Sync_refreshes_a_stale_token_once_and_settles_each_match_by_its_result()
    {
        using var store = new SqliteLocalStore(Path.GetTempFileName());
        foreach (var guid in new[] { "a", "b", "c", "d" })
            await store.SaveMatchAsync(CollectorTests.Match(guid, At(0), "Steam|1|0"), default);
        // Only a refresh carrying r1 succeeds and only token t2 gets sync results, lined up with
        // matches a to d in order: accepted, duplicate, rejected for an unlinked account, rejected
        // for a missing playlist; anything else is 401, so the first sync with t1 fails.
        var handler = new FakeHandler((request, body) => (request.RequestUri!.AbsolutePath, request.Headers.Authorization?.Parameter) switch
        {
            ("/v1/auth/refresh", _) when body.Contains("\"refreshToken\":\"r1\"") =>
                FakeHandler.Json("""{"accessToken":"t2","refreshToken":"r2","expiresInSeconds":60}"""),
            ("/v1/sync/matches", "t2") => FakeHandler.Json("""
                {"results":[{"status":"accepted"},{"status":"duplicate"},
                 {"status":"rejected","code":"match.not_linked_account"},{"status":"rejected","code":"match.playlist_required"}]}
                """),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized),
        });
        using var http = handler.Client();
        var session = new ClientSession(store, new BackendAuthClient(http));
        session.Set("t1", "r1");
        // The backend takes its token from the session and is handed the session's refresh; one
        // refresh and one retry are expected.
        var backend = new HttpBackendClient(http, () => session.AccessToken, session.RefreshAsync);

        // Accepted and duplicate both count, giving 2.
        Assert.Equal(2, await new SyncPendingMatchesUseCase(store, backend).HandleAsync(default));

        // One failed attempt, one refresh, one retry: the refresh happens only once.
        Assert.Equal(["/v1/sync/matches", "/v1/auth/refresh", "/v1/sync/matches"], handler.Sent.Select(s => s.Path));
        Assert.Equal("t2", session.AccessToken);
        // Only the unlinked-account rejection stays pending for a later try.
        Assert.Equal(["c"], (await store.GetPendingMatchesAsync(default)).Select(m => m.MatchGuid));
        // The missing-playlist match d is neither pending nor among the ranked doubles matches
        // awaiting MMR, while a and b are there as Synced.
        var awaiting = await store.GetMatchesAwaitingMmrAsync(PlaylistCodes.RankedDoubles, default);
        Assert.Equal([("a", SyncState.Synced), ("b", SyncState.Synced), ("c", SyncState.Pending)],
            awaiting.Select(m => (m.MatchGuid, m.SyncState)).OrderBy(m => m.MatchGuid));
    }

    [Fact]
    public async Task A_refused_refresh_signs_out_and_leaves_every_match_pending()
    {
        using var store = new SqliteLocalStore(Path.GetTempFileName());
        await store.SaveMatchAsync(CollectorTests.Match("a", At(0), "Steam|1|0"), default);
        using var http = new FakeHandler((_, _) => new HttpResponseMessage(HttpStatusCode.Unauthorized)).Client();
        var session = new ClientSession(store, new BackendAuthClient(http));
        session.Set("t1", "r1");
        var backend = new HttpBackendClient(http, () => session.AccessToken, session.RefreshAsync);

        // Every request is 401, so the refresh fails too and nothing syncs.
        Assert.Equal(0, await new SyncPendingMatchesUseCase(store, backend).HandleAsync(default));

        // A refused refresh signs the session out.
        Assert.False(session.IsSignedIn);
        Assert.Single(await store.GetPendingMatchesAsync(default));
    }

    [Fact]
    public async Task Replays_are_uploaded_once_each_and_only_a_retry_later_answer_is_sent_again()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        var files = new[] { "accepted", "rejected", "busy", "fresh" }.Select(name =>
        {
            var path = Path.Combine(folder.FullName, name + ".replay");
            File.WriteAllText(path, name);
            // Every file except "fresh" was last written five minutes ago; "fresh" is stamped now.
            return new ReplayFile(path, name, name.Length,
                name == "fresh" ? DateTimeOffset.UtcNow : DateTimeOffset.UtcNow.AddMinutes(-5));
        }).ToList();
        // Each file's body is its name, so the handler answers by name: 201 for accepted, 400 for
        // rejected, 503 for the rest.
        var handler = new FakeHandler((_, body) => new HttpResponseMessage(body switch
        {
            "accepted" => HttpStatusCode.Created,
            "rejected" => HttpStatusCode.BadRequest,
            _ => HttpStatusCode.ServiceUnavailable,
        }));
        using var http = handler.Client();
        var uploads = new UploadReplaysUseCase(new ListedFolder(files), new HttpBackendClient(http, () => "t1"),
            new InMemoryLocalStore());

        // Only the 201 counts; "fresh" is not sent.
        Assert.Equal(1, await uploads.HandleAsync(default));
        // The second pass sends only "busy" again, which still gets 503, so the count is 0.
        Assert.Equal(0, await uploads.HandleAsync(default));

        // accepted and rejected go out once each, busy twice, fresh never.
        Assert.Equal(["accepted", "rejected", "busy", "busy"], handler.Sent.Select(s => s.Body));
        Assert.All(handler.Sent, s => Assert.Equal(("/v1/replays", "t1"), (s.Path, s.Bearer)));
    }

    [Fact]
    public async Task The_store_keeps_the_linked_account_and_forgets_it_when_unlinked()
    {
        var path = Path.GetTempFileName();
        // The store is closed before reopening so the link is read back from the file.
        using (var store = new SqliteLocalStore(path))
            Assert.True(await new LinkAccountUseCase(store).HandleAsync("Epic|abc|0", default));

        using var reopened = new SqliteLocalStore(path);
        Assert.Equal(new PlayerId(Platform.Epic, "abc"), await reopened.GetLinkedAccountAsync(default));
        // An id that does not parse returns false and leaves the existing link in place.
        Assert.False(await new LinkAccountUseCase(reopened).HandleAsync("not an id", default));
        Assert.NotNull(await reopened.GetLinkedAccountAsync(default));
        await new LinkAccountUseCase(reopened).UnlinkAsync(default);
        Assert.Null(await reopened.GetLinkedAccountAsync(default));
    }

    [Fact]
    public async Task Auth_linking_and_rating_snapshots_speak_the_backends_json()
    {
        // Register and login succeed unless the body holds "wrong"; linking answers 204 only for
        // token a1; snapshot results are accepted, duplicate and rejected.
        var handler = new FakeHandler((request, body) => request.RequestUri!.AbsolutePath switch
        {
            "/v1/auth/register" or "/v1/auth/login" when !body.Contains("wrong") =>
                FakeHandler.Json("""{"accessToken":"a1","refreshToken":"r1","expiresInSeconds":60}"""),
            "/v1/me/linked-account" when request.Headers.Authorization?.Parameter == "a1" => new HttpResponseMessage(HttpStatusCode.NoContent),
            "/v1/sync/mmr-snapshots" => FakeHandler.Json("""{"results":[{"status":"accepted"},{"status":"duplicate"},{"status":"rejected"}]}"""),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized),
        });
        using var http = handler.Client();
        var auth = new BackendAuthClient(http);

        Assert.Equal(new BackendTokens("a1", "r1", 60), await auth.RegisterAsync("me@example.com", "pw", "Me", "en", default));
        // The display name is sent under a camelCase key.
        Assert.Contains("\"displayName\":\"Me\"", handler.Sent[^1].Body);
        Assert.Null(await auth.LoginAsync("me@example.com", "wrong", default));
        Assert.True(await auth.LinkAccountAsync("a1", "Steam", "Steam|1|0", "Me", default));
        Assert.Contains("\"primaryId\":\"Steam|1|0\"", handler.Sent[^1].Body);
        // Linking with another token gets 401 and returns false instead of throwing.
        Assert.False(await auth.LinkAccountAsync("stale", "Steam", "Steam|1|0", null, default));

        var reading = new MmrReading(PlaylistCodes.RankedDuel, 900, At(0), MmrSource.LaunchLog);
        var backend = new HttpBackendClient(http, () => "a1");
        // Three snapshots: one with tier 12, one without a tier, one from a manual source; only
        // the accepted result counts, giving 1.
        Assert.Equal(1, await backend.SubmitMmrSnapshotsAsync([(reading, 12), (reading, null), (reading with { Source = MmrSource.Manual }, null)], default));
        Assert.Contains("\"tier\":12", handler.Sent[^1].Body);
        // The source is sent as a lower-case string.
        Assert.Contains("\"source\":\"manual\"", handler.Sent[^1].Body);
    }

    private sealed class ListedFolder(IReadOnlyList<ReplayFile> files) : IReplayFolder
    {
        public IReadOnlyList<ReplayFile> List() => files;
    }
}
