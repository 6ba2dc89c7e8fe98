/*
 * Runs GameCollector end to end with a launch-log reader, a fake Stats API feed, an in-memory
 * store and a backend whose every request fails, then waits on its log, status and overlay to
 * check how matches and ratings are recorded. Stats events are held back until the collector
 * reaches a state the test names, so the feed arrives after the log has given the local player or
 * a rating. Each test cancels the run and awaits it before asserting on final state. The helpers
 * build a LocalMatch and raw Stats API payloads with chosen team scores, local id and target.
 */
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Infrastructure;
using RlCompanion.Desktop.Infrastructure.Backend;
using RlCompanion.Desktop.Infrastructure.LaunchLog;
using RlCompanion.Desktop.Infrastructure.Storage;

namespace RlCompanion.Desktop.Tests;

public class CollectorTests
{
    /// <summary>
    /// Every request throws as if offline, so backend calls fail without stopping collection.
    /// </summary>
    private static readonly HttpBackendClient NoBackend =
        new(new FakeHandler((_, _) => throw new HttpRequestException("offline")).Client(), () => null);

    /// <summary>
    /// Builds local-clock times on the same day as the log lines, which are stamped "(local)".
    /// </summary>
    private static DateTimeOffset Local(int hour, int minute) =>
        new(new DateTime(2026, 12, 14, hour, minute, 0, DateTimeKind.Local));

    [Fact]
    public async Task LaunchLog_names_the_player_stores_and_attaches_a_solo_rating_warns_for_a_party_and_restarts_on_a_rewrite()
    {
        var path = Path.GetTempFileName();
        // The first queue is a solo search (party size 1) in playlist 11 with a rating of 50.5;
        // the second follows a party of two, so its rating of 52 must be skipped with a warning.
        File.WriteAllLines(path,
        [
            "[0001.10] Log: Primary player ID? 'Steam|1|0'",
            "[0002.00] Party: Party.GetOrderedPartyMemberIDs().Length=(1)",
            "[0003.00] Matchmaking: StartMatchmaking at 2026-12-14 20:00:00 (local) for playlists 11",
            "[0003.10] Matchmaking: PartyLeaderTier=(14)",
            "[0003.20] Matchmaking: Post-divide PartyLeaderMMR: 50.5",
            "[0100.00] Party: Party.GetOrderedPartyMemberIDs().Length=(2)",
            "[0101.00] Matchmaking: StartMatchmaking at 2026-12-14 20:30:00 (local) for playlists 11",
            "[0101.20] Matchmaking: Post-divide PartyLeaderMMR: 52",
        ]);
        var store = new InMemoryLocalStore();
        // A match started at 19:40 with no after-rating yet; it should pick up the 20:00 reading.
        var waiting = Match("earlier", Local(19, 40), "Steam|1|0");
        await store.SaveMatchAsync(waiting, default);
        var collector = new GameCollector(store, new LaunchLogTailReader(path, TimeSpan.FromMilliseconds(20)),
            new FakeStats(() => true), NoBackend, new RecordingNotifier(), () => false);
        var log = new List<string>();
        collector.Log += line => { lock (log) log.Add(line); };
        using var stop = new CancellationTokenSource();
        var run = collector.RunAsync(stop.Token);

        await Wait.Until(() => { lock (log) return log.Contains("log: warning launch-log.party-mmr-skipped"); }, "the party warning");
        Assert.Equal("Steam|1|0", collector.Status.LocalPrimaryId);
        // 50.5 is expected to arrive as 1110 on ranked doubles, timed at the queue start.
        var reading = Assert.Single(await store.GetMmrReadingsAsync(PlaylistCodes.RankedDoubles, default));
        Assert.Equal(new MmrReading(PlaylistCodes.RankedDoubles, 1110, Local(20, 0), MmrSource.LaunchLog), reading);
        // The earlier match takes the new reading as its after-rating.
        Assert.Equal(1110, waiting.MmrAfter);
        Assert.Equal(1110, collector.Overlay.MyMmr);

        // Overwriting the log with shorter content is treated as a new game session, which the
        // collector logs.
        File.WriteAllText(path, "new\n");
        await Wait.Until(() => { lock (log) return log.Contains("log: game started"); }, "a new session");
        stop.Cancel();
        await run;
    }

    [Fact]
    public async Task StatsFeed_stores_the_own_match_reports_another_accounts_and_drops_an_unclear_one()
    {
        var store = new InMemoryLocalStore();
        await store.SetLinkedAccountAsync(new PlayerId(Platform.Steam, "1"), default);
        var notifier = new RecordingNotifier();
        GameCollector? collector = null;
        // The feed waits until the log has named the local player, then plays three matches: an
        // own win ended with team 0 as winner, one where another account is the local player, and
        // one with no target and no score.
        var stats = new FakeStats(() => collector!.Status.LocalPrimaryId is not null,
            Update("own", 1, 0, true, "Steam|1|0"),
            Ended("own", 0),
            Update("own", 1, 0, true, "Steam|1|0"),
            Destroyed(),
            Update("other", 0, 2, false, "Epic|9|0"),
            Destroyed(),
            Update("unclear", 0, 0, false, "Steam|1|0"),
            Destroyed());
        collector = new GameCollector(store, new FakeLog(new LocalPlayerDetected("Steam|1|0")), stats, NoBackend,
            notifier, () => false);
        using var stop = new CancellationTokenSource();
        var run = collector.RunAsync(stop.Token);

        // The third match becoming LastMatch means all three have been processed.
        await Wait.Until(() => collector.Status.LastMatch?.Match.MatchGuid == "unclear", "the third match");
        stop.Cancel();
        await run;

        // Only the own match is stored; the other account's match is only reported and the unclear
        // one leaves no record.
        var stored = Assert.Single(await store.GetPendingMatchesAsync(default));
        Assert.Equal(("own", 1, 0), (stored.MatchGuid, stored.TeamScore, stored.OpponentScore));
        Assert.Equal(
            [("replay.save", new MatchOutcome(1, 0, true, 1, 0)), ("match.other-account", null)],
            notifier.Sent);
        var overlay = collector.Overlay;
        // The overlay keeps the own match's playlist and score after the later matches.
        Assert.Equal((PlaylistCodes.RankedDoubles, 1, 0), (overlay.Playlist, overlay.MyScore, overlay.OppScore));
        // The form list holds true for the own win followed by two nulls.
        Assert.Equal([true, null, null], overlay.TeamGoals);
    }

    [Fact]
    public async Task A_ranked_match_that_ends_with_no_outcome_takes_its_place_and_the_sign_of_the_next_rating()
    {
        var path = Path.GetTempFileName();
        string[] Rating(int minute, string mmr) =>
        [
            $"[0003.00] Matchmaking: StartMatchmaking at 2026-12-14 20:{minute:00}:00 (local) for playlists 11",
            $"[0003.20] Matchmaking: Post-divide PartyLeaderMMR: {mmr}",
        ];
        // The log gives the player id and a 20:00 rating of 50.5, read as 1110.
        File.WriteAllLines(path, ["[0001.10] Log: Primary player ID? 'Steam|1|0'", .. Rating(0, "50.5")]);
        GameCollector? collector = null;
        // The feed waits for that first rating, then plays a match lost 0-1 whose MatchEnded names
        // no winner.
        var stats = new FakeStats(() => collector!.Overlay.MyMmr is not null,
            Update("quiet", 0, 1, true, "Steam|1|0"),
            new(DateTimeOffset.Now, StatsApiEventTypes.MatchEnded, """{"MatchGuid":"quiet"}"""),
            Update("quiet", 0, 1, true, "Steam|1|0"),
            Destroyed());
        collector = new GameCollector(new InMemoryLocalStore(), new LaunchLogTailReader(path, TimeSpan.FromMilliseconds(20)),
            stats, NoBackend, new RecordingNotifier(), () => false);
        using var stop = new CancellationTokenSource();
        var run = collector.RunAsync(stop.Token);

        await Wait.Until(() => collector.Status.LastMatch?.Match.MatchGuid == "quiet", "the match");
        // A later rating of 50.05, read as 1101, is lower than 1110, so the match without an
        // outcome counts as a loss.
        File.AppendAllLines(path, Rating(10, "50.05"));
        await Wait.Until(() => collector.Overlay.MmrChange is not null, "the next rating");
        stop.Cancel();
        await run;

        var overlay = collector.Overlay;
        Assert.Equal((1101d, 0, 1), (overlay.MyMmr!.Value, overlay.MyScore, overlay.OppScore));
        // The negative change puts false into the form list.
        Assert.Equal([false], overlay.TeamGoals);
    }

    /// <summary>
    /// A ranked doubles match of seven minutes won 2-1; players alternate between teams 0 and 1 and
    /// only the first gets true as its last field.
    /// </summary>
    internal static LocalMatch Match(string guid, DateTimeOffset start, params string[] players) => new()
    {
        MatchGuid = guid,
        Playlist = PlaylistCodes.RankedDoubles,
        StartedAt = start,
        EndedAt = start.AddMinutes(7),
        TeamScore = 2,
        OpponentScore = 1,
        Players = players.Select((id, i) => new MatchPlayer(id, "P" + i, i % 2, i == 0)).ToList(),
    };

    /// <summary>
    /// The triple-dollar raw string keeps single braces literal and interpolates with triple
    /// braces; the local player is on team 0 with goals equal to that team's score, and the target
    /// is shortcut 1, the local player's, flagged present only when targetLocal is set.
    /// </summary>
    private static StatsApiEvent Update(string guid, int blue, int orange, bool targetLocal, string local) =>
        new(DateTimeOffset.Now, StatsApiEventTypes.UpdateState, $$$"""
            {"MatchGuid":"{{{guid}}}","Game":{"PlaylistId":11,"Arena":"Stadium_P",
             "Teams":[{"TeamNum":0,"Score":{{{blue}}}},{"TeamNum":1,"Score":{{{orange}}}}],
             "bHasTarget":{{{(targetLocal ? "true" : "false")}}},"Target":{"Shortcut":1,"TeamNum":0}},
             "Players":[{"PrimaryId":"{{{local}}}","Name":"Me","TeamNum":0,"Shortcut":1,"Goals":{{{blue}}}},
                        {"PrimaryId":"Epic|2|0","Name":"Them","TeamNum":1,"Shortcut":5}]}
            """);

    /// <summary>
    /// winner is a TeamNum; 0 is the team whose score Update receives as blue.
    /// </summary>
    private static StatsApiEvent Ended(string guid, int winner) =>
        new(DateTimeOffset.Now, StatsApiEventTypes.MatchEnded, $$"""{"MatchGuid":"{{guid}}","WinnerTeamNum":{{winner}}}""");

    private static StatsApiEvent Destroyed() => new(DateTimeOffset.Now, StatsApiEventTypes.MatchDestroyed, "{}");
}
