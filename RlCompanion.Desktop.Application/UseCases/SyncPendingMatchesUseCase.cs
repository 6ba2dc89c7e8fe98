using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.UseCases;

/// Uploads all pending local matches in one batch and records the outcome per match.
public sealed class SyncPendingMatchesUseCase(ILocalStore store, IBackendClient backend)
{
    /// <summary>
    /// Codes listed here leave the match Pending so a later run resends it; any other rejection is
    /// final.
    /// </summary>
    private static readonly HashSet<string> RetryableRejections = ["match.not_linked_account"];

    private readonly ILocalStore _store = store;
    private readonly IBackendClient _backend = backend;

    // Returns how many matches the backend took.
    public async Task<int> HandleAsync(CancellationToken cancellationToken)
    {
        var pending = await _store.GetPendingMatchesAsync(cancellationToken);
        if (pending.Count == 0)
        {
            return 0;
        }

        IReadOnlyList<SubmissionResult> results;

        try
        {
            results = await _backend.SubmitMatchesAsync(pending, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any failure of the batch call except cancellation leaves every match Pending for the
            // next run; cancellation propagates.
            return 0;
        }

        var synced = 0;

        // Matches with no entry in the results keep their state and are sent again next time.
        foreach (var result in results)
        {
            // "Not your data" is retryable - the linked primary ID may arrive in a later session.
            if (result.Status == SubmissionStatus.Rejected && result.Code is not null && RetryableRejections.Contains(result.Code))
            {
                continue;
            }

            // Duplicate counts as Synced, since the backend already holds the match.
            var state = result.Status == SubmissionStatus.Rejected ? SyncState.Rejected : SyncState.Synced;
            await _store.SetMatchSyncStateAsync(result.MatchGuid, state, cancellationToken);

            if (state == SyncState.Synced)
            {
                synced++;
            }
        }

        return synced;
    }
}
