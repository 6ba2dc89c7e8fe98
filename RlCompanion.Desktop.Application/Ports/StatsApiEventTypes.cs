namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Stable event type names from Rocket League's Stats API.</summary>
public static class StatsApiEventTypes
{
    /// <summary>
    /// These strings must match the game's event names exactly; a changed spelling silently drops
    /// that event type.
    /// </summary>
    public const string UpdateState = "UpdateState";
    public const string MatchCreated = "MatchCreated";
    public const string MatchEnded = "MatchEnded";
    public const string MatchDestroyed = "MatchDestroyed";
    public const string GoalScored = "GoalScored";
    public const string Statfeed = "StatfeedEvent";
}
