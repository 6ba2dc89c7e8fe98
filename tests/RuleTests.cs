/*
 * Unit tests for the client's rules: which account a match belongs to, how player ids parse, which
 * MMR readings attach to a match before and after it, how the attach use case updates matches as
 * readings arrive, and which warnings the launch log parser gives. Times are fixed minutes around
 * 20:00 UTC on one day, and readings default to ranked doubles from the launch log.
 */
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Application.UseCases;
using RlCompanion.Desktop.Domain;
using RlCompanion.Desktop.Infrastructure.LaunchLog;
using RlCompanion.Desktop.Infrastructure.Storage;

namespace RlCompanion.Desktop.Tests;

public class RuleTests
{
    private static readonly PlayerId Me = new(Platform.Steam, "1");
    private static DateTimeOffset At(int minute) => new DateTimeOffset(2026, 12, 14, 20, 0, 0, TimeSpan.Zero).AddMinutes(minute);
    private static MmrReading Reading(int minute, double mmr, string playlist = PlaylistCodes.RankedDoubles) =>
        new(playlist, mmr, At(minute), MmrSource.LaunchLog);

    [Fact]
    public void AccountGuard_needs_the_linked_id_on_the_roster_and_more_than_half_the_frames()
    {
        // The roster writes the platform in capitals, so matching must ignore case.
        MatchPlayer[] roster = [new("STEAM|1|0", "Me", 0, true), new("Epic|2|0", "Them", 1, false)];
        // With no linked account the owner cannot be told.
        Assert.Equal(MatchOwnership.Unknown, AccountGuard.Classify(null, roster, 1));
        // The same uid on another platform is a different account.
        Assert.Equal(MatchOwnership.OtherAccount, AccountGuard.Classify(new PlayerId(Platform.Epic, "1"), roster, 1));
        // An unparseable roster id counts as another account, not unknown.
        Assert.Equal(MatchOwnership.OtherAccount, AccountGuard.Classify(Me, [new("garbage", "X", 0, true)], 1));
        Assert.Equal(MatchOwnership.Unknown, AccountGuard.Classify(Me, roster, 0.5));
        // The share of frames must be more than half: 0.5 stays unknown and 0.51 is linked.
        Assert.Equal(MatchOwnership.Linked, AccountGuard.Classify(Me, roster, 0.51));
    }

    [Fact]
    public void PlayerId_parses_platform_case_insensitively_and_refuses_ids_without_a_uid()
    {
        Assert.True(PlayerId.TryParse("steam|42|0", out var steam));
        Assert.Equal(new PlayerId(Platform.Steam, "42"), steam);
        // An unknown platform name maps to Other, and an id with no third part still parses.
        Assert.True(PlayerId.TryParse("PS4|42", out var console));
        Assert.Equal(Platform.Other, console.Platform);
        // Same uid on another platform makes the ids unequal.
        Assert.NotEqual(steam, console);
        // A uid of only whitespace is refused.
        Assert.False(PlayerId.TryParse("Epic| |0", out _));
        Assert.False(PlayerId.TryParse("Epic", out _));
        Assert.False(PlayerId.TryParse("", out _));
    }

    [Fact]
    public void MatchMmr_takes_a_recent_reading_before_the_start_and_the_first_one_after()
    {
        var match = CollectorTests.Match("m", At(0));
        MatchMmr.Link(match, [Reading(-40, 900), Reading(-10, 1000), Reading(0, 1001), Reading(20, 1010), Reading(30, 1020)]);
        // The reading at the start (1001) is the last one not after it, and 1010 at minute 20 is
        // the first after it; 900, 1000 and 1020 are passed over.
        Assert.Equal((1001, 1010), (match.MmrBefore, match.MmrAfter));

        var stale = CollectorTests.Match("s", At(0));
        // A reading 31 minutes before the start is too old to use.
        MatchMmr.Link(stale, [Reading(-31, 900)]);
        Assert.Null(stale.MmrBefore);

        var afterPrevious = CollectorTests.Match("p", At(0));
        // The -10 reading predates the previous match's start at -5 and the +5 reading is on
        // another playlist, so neither attaches.
        MatchMmr.Link(afterPrevious, [Reading(-10, 1000), Reading(5, 1010, PlaylistCodes.RankedDuel)], previousMatchStart: At(-5));
        Assert.Equal((null, null), (afterPrevious.MmrBefore, afterPrevious.MmrAfter));

        var kept = CollectorTests.Match("k", At(0));
        kept.MmrAfter = 5;
        MatchMmr.Link(kept, [Reading(10, 1010)]);
        // An after-rating already set is not replaced.
        Assert.Equal(5, kept.MmrAfter);

        var casual = new LocalMatch
        {
            MatchGuid = "c", Playlist = PlaylistCodes.Casual, StartedAt = At(0), EndedAt = At(5),
            TeamScore = 0, OpponentScore = 0, Players = [],
        };
        // Casual matches get no ratings even with readings on the casual playlist.
        MatchMmr.Link(casual, [Reading(-5, 1000, PlaylistCodes.Casual), Reading(10, 1010, PlaylistCodes.Casual)]);
        Assert.Equal((null, null), (casual.MmrBefore, casual.MmrAfter));
    }

    [Fact]
    public async Task AttachMmr_gives_a_new_match_its_before_rating_and_a_later_reading_its_after_rating()
    {
        var store = new InMemoryLocalStore();
        var attach = new AttachMmrUseCase(store);
        await attach.OnReadingAsync(Reading(-5, 1000), default);
        var match = CollectorTests.Match("m", At(0));
        await attach.OnMatchAsync(match, default);
        Assert.Equal((1000, null), (match.MmrBefore, match.MmrAfter));
        await store.SaveMatchAsync(match, default);
        await store.SetMatchSyncStateAsync("m", SyncState.Synced, default);

        // A reading 13 hours after the match end does not become its after-rating.
        await attach.OnReadingAsync(new(PlaylistCodes.RankedDoubles, 2000, At(7).AddHours(13), MmrSource.LaunchLog), default);
        Assert.Null(match.MmrAfter);
        await attach.OnReadingAsync(Reading(15, 1012), default);
        // A reading at minute 15 does, and the match goes back to Pending so the new rating is
        // synced again.
        Assert.Equal(1012, match.MmrAfter);
        Assert.Equal(SyncState.Pending, match.SyncState);
    }

    [Fact]
    public void LaunchLogParser_warns_for_mixed_queues_and_for_queues_that_never_got_a_rating()
    {
        var parser = new LaunchLogParser();
        string Queue(string playlists) => $"Matchmaking: StartMatchmaking at 2026-12-14 20:00:00 x for playlists {playlists}";
        const string Rating = "Matchmaking: Post-divide PartyLeaderMMR: 45";

        // A queue for two playlists at once yields nothing by itself.
        Assert.Empty(parser.Parse(Queue("10,11")));
        // The rating that follows a mixed queue is skipped with a warning.
        Assert.Equal([new LaunchLogWarning(LaunchLogWarningCodes.MixedQueueMmrSkipped)], parser.Parse(Rating));
        Assert.Empty(parser.Parse(Queue("10")));
        // Queuing again while the previous queue got no rating warns that the rating was not
        // found.
        Assert.Equal([new LaunchLogWarning(LaunchLogWarningCodes.MmrNotFound)], parser.Parse(Queue("13")));

        parser.ResetSession();
        // After a reset, a rating with no queue before it yields nothing.
        Assert.Empty(parser.Parse(Rating));
        Assert.Empty(parser.Parse(Queue("13")));
        // Playlist 13 maps to ranked standard.
        Assert.Equal(PlaylistCodes.RankedStandard, Assert.IsType<MmrObserved>(Assert.Single(parser.Parse(Rating))).Reading.Playlist);
        // This id line yields no event.
        Assert.Empty(parser.Parse("Log: Primary player ID? 'Steam|1|x'"));
    }
}
