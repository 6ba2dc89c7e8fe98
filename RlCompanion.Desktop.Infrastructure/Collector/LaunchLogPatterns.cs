/*
 * Builds regular expressions that read party size, matchmaking start time and playlist IDs, party
 * leader tier and MMR, and the primary player ID from launch log lines, each exposing named
 * groups; every call constructs a new Regex.
 */
using System.Text.RegularExpressions;

namespace RlCompanion.Desktop.Infrastructure.Collector;

/// <summary>
/// Patterns for matchmaking and player lines in the game's launch log.
/// </summary>
internal static class LaunchLogPatterns
{
    internal static Regex PartyMemberCountRegex() => new(@"Party\.GetOrderedPartyMemberIDs\(\)\.Length=\((?<size>\d+)\)");

    internal static Regex MatchmakingStartRegex() => new(@"Matchmaking: StartMatchmaking at (?<at>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}) .* for playlists (?<playlists>[\d,]+)");

    internal static Regex PartyLeaderTierRegex() => new(@"Matchmaking: PartyLeaderTier=\((?<tier>\d+)\)");

    /// <summary>
    /// The mu group accepts an optional minus sign and fraction, so both "1200" and "-3.5" match.
    /// </summary>
    internal static Regex PartyLeaderMmrRegex() => new(@"Matchmaking: Post-divide PartyLeaderMMR: (?<mu>-?\d+(?:\.\d+)?)");

    /// <summary>
    /// The ID needs three pipe-separated parts with a numeric last part, such as 'a|b|42'.
    /// </summary>
    internal static Regex PrimaryPlayerIdRegex() => new(@"Primary player ID\? '(?<id>[^|']+\|[^|']+\|\d+)'");
}
