namespace RlCompanion.Desktop.Domain;

/// <summary>One player's line on the scoreboard, as the game wrote it down.</summary>
public sealed record MatchPlayer(
    string PrimaryId,
    string DisplayName,
    int Team,
    bool IsLocal,
    int Score = 0,
    int Goals = 0,
    int Assists = 0,
    int Saves = 0,
    int Shots = 0);
