namespace RlCompanion.Desktop.Infrastructure.StatsApi;

/// <summary>
/// A match in play and, once it has a result, whether it is a win.
/// </summary>
/// <param name="Won">
/// <c>null</c> while the match is still in progress. Once the match has ended, whether it was won.
/// </param>
public sealed record LiveMatch(string Playlist, int TeamScore, int OpponentScore, bool Ended, bool? Won);
