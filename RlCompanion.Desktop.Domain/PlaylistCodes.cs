namespace RlCompanion.Desktop.Domain;

/// <summary>
/// Playlist codes as the uploader sends them; the website maps these into its
/// own enum, so the names here must not drift without both sides moving.
/// </summary>
public static class PlaylistCodes
{
    /// <summary>
    /// These strings go over the wire, so renaming one changes what the website receives.
    /// </summary>
    public const string RankedDuel = "ranked-duel";
    public const string RankedDoubles = "ranked-doubles";
    public const string RankedStandard = "ranked-standard";
    public const string Casual = "casual";
    public const string Other = "other";

    /// <summary>
    /// Maps the playlist id the scoreboard carries to a code. Anything
    /// unknown uploads as "other" rather than guessing.
    /// </summary>
    public static string FromGameId(int gameId) => gameId switch
    {
        1 or 2 or 3 => Casual,
        10 => RankedDuel,
        11 => RankedDoubles,
        13 => RankedStandard,
        _ => Other,
    };

    /// <summary>
    /// The ranked playlists, the only ones a rating means anything for.
    /// </summary>
    public static bool IsRanked(string code) =>
        code == RankedDuel || code == RankedDoubles || code == RankedStandard;
}
