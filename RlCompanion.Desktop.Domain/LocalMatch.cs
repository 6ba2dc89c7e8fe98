namespace RlCompanion.Desktop.Domain;

/// <summary>A match this computer has seen, kept until the website has it.</summary>
public sealed class LocalMatch
{
    /// <summary>
    /// The game's own id for the match — what the uploader matches on, so the
    /// same game is not sent twice under two names.
    /// </summary>
    public required string MatchGuid { get; init; }

    /// <summary>Canonical code (<see cref="PlaylistCodes"/>), not the game id.</summary>
    public required string Playlist { get; init; }

    /// <summary>
    /// The map, as the scoreboard names it ("Stadium_P"). Nullable because
    /// not every row carries it.
    /// </summary>
    public string? Arena { get; init; }

    /// <summary>
    /// MatchMmr compares readings against this start time only; the end time plays no part in
    /// linking.
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }
    public required DateTimeOffset EndedAt { get; init; }

    public required int TeamScore { get; init; }
    public required int OpponentScore { get; init; }

    /// <summary>
    /// AccountGuard scans these ids to decide ownership, so an empty list means the match can never
    /// classify as Linked.
    /// </summary>
    public required IReadOnlyList<MatchPlayer> Players { get; init; }

    /// <summary>
    /// Mutable, unlike the identity fields above: ratings may arrive after the
    /// match was captured and are filled in later (see <see cref="MatchMmr"/>).
    /// </summary>
    public double? MmrBefore { get; set; }

    /// <summary>
    /// Filled by the first reading of the playlist taken strictly after the match start, whatever
    /// the gap.
    /// </summary>
    public double? MmrAfter { get; set; }

    /// <summary>Where the match stands relative to the website.</summary>
    public SyncState SyncState { get; set; } = SyncState.Pending;
}
