using System.Text.RegularExpressions;

namespace RlCompanion.Desktop.Infrastructure.Collector;

/// <summary>
/// Patterns for matchmaking and player lines in the game's launch log.
/// </summary>
internal static partial class RlSelfChecking
{
    [GeneratedRegex(@"Party\.GetOrderedPartyMemberIDs\(\)\.Length=\((?<size>\d+)\)")]
    internal static partial Regex PartyMemberCountRegex();

    /// <summary>
    /// The playlists group accepts only digits and commas, so a list like "10,11,13" matches whole
    /// and a single playlist matches without a comma.
    /// </summary>
    [GeneratedRegex(@"Matchmaking: StartMatchmaking at (?<at>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) .* for playlists (?<playlists>[\d,]+)")]
    internal static partial Regex MatchmakingStartRegex();

    [GeneratedRegex(@"Matchmaking: PartyLeaderTier=\((?<tier>\d+)\)")]
    internal static partial Regex PartyLeaderTierRegex();

    /// <summary>
    /// The rating may be negative or fractional, for example "-12.5".
    /// </summary>
    [GeneratedRegex(@"Matchmaking: Post-divide PartyLeaderMMR: (?<mu>-?\d+(?:\.\d+)?)")]
    internal static partial Regex PartyLeaderMmrRegex();

    /// <summary>
    /// The id must have three '|'-separated fields, the last all digits; quotes or extra pipes
    /// inside a field make the line not match.
    /// </summary>
    [GeneratedRegex(@"Primary player ID\? '(?<id>[^|']+\|[^|']+\|\d+)'")]
    internal static partial Regex PrimaryPlayerIdRegex();
}
