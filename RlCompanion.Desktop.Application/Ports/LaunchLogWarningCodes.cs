/*
 * Three fixed string codes name the warnings about skipped or missing MMR readings that the
 * launch-log decoder reports.
 */
namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Stable identifiers for launch-log decoder warnings.</summary>
public static class LaunchLogWarningCodes
{
    /// <summary>
    /// The shared "launch-log." prefix keeps these codes apart from the "match." and "replay."
    /// notification codes.
    /// </summary>
    public const string PartyMmrSkipped = "launch-log.party-mmr-skipped";
    public const string MixedQueueMmrSkipped = "launch-log.mixed-queue-mmr-skipped";
    public const string MmrNotFound = "launch-log.mmr-not-found";
}
