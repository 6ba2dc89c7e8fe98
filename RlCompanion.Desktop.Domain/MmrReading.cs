namespace RlCompanion.Desktop.Domain;

/// <summary>Where a rating reading came from.</summary>
public enum MmrSource
{
    /// <summary>Parsed from the game's own log.</summary>
    LaunchLog = 0,

    /// <summary>Entered by hand.</summary>
    Manual = 1,
}

/// <summary>
/// The account's matchmaking rating in one playlist at one moment.
/// </summary>
/// <remarks>
/// Kept independent of any match, so a match can claim the reading that fits
/// it (see <see cref="MatchMmr"/>).
/// </remarks>
public sealed record MmrReading(
    string Playlist,
    double Mmr,
    DateTimeOffset CapturedAt,
    MmrSource Source)
{
    /// <summary>
    /// Converts the game's internal mu to the displayed rating scale.
    /// </summary>
    public static double MmrFromMu(double mu) => mu * 20.0 + 100.0;

    /// <summary>
    /// Readings built from mu are always tagged as coming from the launch log.
    /// </summary>
    public static MmrReading FromMu(string playlist, double mu, DateTimeOffset capturedAt) =>
        new(playlist, MmrFromMu(mu), capturedAt, MmrSource.LaunchLog);
}
