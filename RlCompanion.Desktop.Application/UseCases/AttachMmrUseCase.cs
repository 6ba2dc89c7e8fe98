using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.UseCases;

// Readings and matches arrive on their own - the two feeds are independent.

/// Attaches MMR to matches that are still waiting for their rating: each new reading is linked to the latest
/// unrated match of its playlist that started before it.
public sealed class AttachMmrUseCase(ILocalStore store)
{
    /// How late after the match the New "after" reading may still denote that game's own rating. Beyond that it
    /// belongs to the player's further career, and the match is left unrated.
    public static readonly TimeSpan MmrAfterWindow = TimeSpan.FromHours(12);

    private readonly ILocalStore _store = store;

    public async Task OnReadingAsync(MmrReading reading, CancellationToken cancellationToken)
    {
        // The reading is stored before the match lookup, so it is stored even when no match takes
        // it and stays available to OnMatchAsync later.
        await _store.SaveMmrReadingAsync(reading, cancellationToken);

        // The latest still-unrated match of this playlist that started before the reading.
        var readings = await _store.GetMmrReadingsAsync(reading.Playlist, cancellationToken);
        var matches = await _store.GetMatchesAwaitingMmrAsync(reading.Playlist, cancellationToken);
        // Only matches that started strictly before the reading qualify; if several are waiting,
        // the one that started last wins.
        var match = matches.Where(m => m.StartedAt < reading.CapturedAt).MaxBy(m => m.StartedAt);

        if (match is null)
        {
            return;
        }

        // Measured from the match end, not its start: a reading 13 hours after the end is dropped
        // even if the match started just before it.
        if (reading.CapturedAt - match.EndedAt > MmrAfterWindow)
        {
            return;
        }

        MatchMmr.Link(match, readings);

        // Nothing new - nothing to write back, and no reason to mark a finished match as "changed" (it would resend it).
        if (match.MmrAfter is not null)
        {
            // Saving and setting Pending happen only when Link produced an after value, so the
            // match is uploaded again with its rating.
            await _store.SaveMatchAsync(match, cancellationToken);
            await _store.SetMatchSyncStateAsync(match.MatchGuid, SyncState.Pending, cancellationToken);
        }
    }

    public async Task OnMatchAsync(LocalMatch match, CancellationToken cancellationToken)
    {
        // Only ranked playlists get MMR readings.
        if (!PlaylistCodes.IsRanked(match.Playlist))
        {
            return;
        }

        // The start of the previous match of this playlist that still awaits its MMR.
        var matches = await _store.GetMatchesAwaitingMmrAsync(match.Playlist, cancellationToken);
        // The match itself is excluded in case it is already stored as awaiting; earlier stays
        // null when no older match waits.
        var earlier = matches.Where(m => m.MatchGuid != match.MatchGuid && m.StartedAt < match.StartedAt)
            .Select(m => (DateTimeOffset?)m.StartedAt).Max();
        // The earlier start is passed to Link to keep readings that belong to the previous match
        // from being taken.
        MatchMmr.Link(match, await _store.GetMmrReadingsAsync(match.Playlist, cancellationToken), earlier);
    }
}
