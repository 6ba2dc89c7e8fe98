using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.Ports;

/// <summary>
/// Duplicate is what the backend returns for a match it already has, which makes resending
/// harmless.
/// </summary>
public enum SubmissionStatus { Created, Duplicate, Rejected }

/// <summary>
/// Code is only consulted on Rejected results, as the reason for the rejection.
/// </summary>
public sealed record SubmissionResult(string MatchGuid, SubmissionStatus Status, string? Code);

/// The backend's match endpoint - status per match: created, duplicate (idempotent retry) or rejected.
public interface IBackendClient
{
    Task<IReadOnlyList<SubmissionResult>> SubmitMatchesAsync(IReadOnlyList<LocalMatch> matches, CancellationToken cancellationToken);
}
