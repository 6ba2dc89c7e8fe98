namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Identifies each message the app can show.</summary>
public static class NotificationCodes
{
    /// <summary>A match belongs to an account that is not linked.</summary>
    public const string MatchFromOtherAccount = "match.other-account";

    /// <summary>A match was recorded.</summary>
    public const string MatchRecorded = "match.recorded";

    /// <summary>A replay needs saving manually.</summary>
    public const string SaveReplay = "replay.save";
}
