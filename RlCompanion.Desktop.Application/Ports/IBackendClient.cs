using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Posts completed matches to the backend, which owns every MMR number.</summary>
public interface IBackendClient
{
    /// <summary>
    /// Returns one result per submitted match; the backend, not this app, decides MMR values.
    /// </summary>
    Task<IReadOnlyList<SubmissionResult>> SubmitMatchesAsync(
        IReadOnlyList<LocalMatch> matches,
        CancellationToken cancellationToken);
}
