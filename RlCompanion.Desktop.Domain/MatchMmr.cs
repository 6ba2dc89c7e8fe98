namespace RlCompanion.Desktop.Domain;

/// <summary>
/// Attaches stored rating readings to a match that was captured without them.
/// </summary>
/// <remarks>
/// Only ranked playlists are considered, and only readings of the match's own
/// playlist. A before-rating is linked only when it was read within
/// <see cref="QueueWindow"/> of the match start and after the previous match
/// of the playlist started. Values already set are never overwritten.
/// </remarks>
public static class MatchMmr
{
    /// <summary>
    /// How far before a ranked match its before-rating may have been read.
    /// </summary>
    public static readonly TimeSpan QueueWindow = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Links the stored before- and after-ratings to a finished game.
    /// </summary>
    public static void Link(
        LocalMatch match,
        IReadOnlyList<MmrReading> readings,
        DateTimeOffset? previousMatchStart = null)
    {
        // Non-ranked matches keep whatever ratings they already had, including null.
        if (!PlaylistCodes.IsRanked(match.Playlist))
        {
            return;
        }

        // Sorting by capture time makes "last before" and "first after" below well defined; ties
        // keep their input order.
        var ordered = readings
            .Where(r => r.Playlist == match.Playlist)
            .OrderBy(r => r.CapturedAt)
            .ToList();
        // A reading taken exactly at the start counts as before, not after.
        var before = ordered.LastOrDefault(r => r.CapturedAt <= match.StartedAt);

        // Example: start 20:00, reading 19:40, previous match 19:35 links; a reading at 19:25 is
        // outside the window, and a reading at 19:30 predates the previous match.
        if (before is not null &&
            match.StartedAt - before.CapturedAt <= QueueWindow &&
            (previousMatchStart is null || before.CapturedAt > previousMatchStart.Value))
        {
            match.MmrBefore ??= before.Mmr;
        }

        // A reading that is too old to be a before-rating is also never an after-rating, since
        // this takes only readings after the start.
        match.MmrAfter ??= ordered.FirstOrDefault(r => r.CapturedAt > match.StartedAt)?.Mmr;
    }
}
