namespace RlCompanion.Desktop.Application.Ports;

/// <summary>What the game reported as the match result when prompting the user.</summary>
/// <param name="TeamScore">The user's team's final score.</param>
/// <param name="OpponentScore">The opposing team's final score.</param>
/// <param name="Won">Whether the user's team won, or <c>null</c> for unfinished matches and draws.</param>
/// <param name="SessionWins">Wins recorded in the current session.</param>
/// <param name="SessionLosses">Losses recorded in the current session.</param>
public sealed record MatchOutcome(int TeamScore, int OpponentScore, bool? Won, int SessionWins, int SessionLosses);
