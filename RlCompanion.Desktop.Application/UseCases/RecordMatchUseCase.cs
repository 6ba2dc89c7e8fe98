using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.UseCases;

/// Records a fully parsed match: the account guard runs here, on the parsed members.
public sealed class RecordMatchUseCase
{
    private readonly ILocalStore _store;
    private readonly INotifier _notifier;

    public RecordMatchUseCase(ILocalStore store, INotifier notifier)
    {
        _store = store;
        _notifier = notifier;
    }

    // Returns the classification so the caller can log / act on it.
    public async Task<MatchOwnership> HandleAsync(LocalMatch match, double linkedTargetShare, CancellationToken cancellationToken)
    {
        var linked = await _store.GetLinkedAccountAsync(cancellationToken);
        // Classification needs the linked account, which may be absent; the share threshold comes
        // from the caller.
        var ownership = AccountGuard.Classify(linked, match.Players, linkedTargetShare);

        switch (ownership)
        {
            case MatchOwnership.Linked:
                // Only matches classified as linked are ever written to the store.
                await _store.SaveMatchAsync(match, cancellationToken);
                break;
            case MatchOwnership.OtherAccount:
                await _notifier.NotifyAsync(NotificationCodes.MatchFromOtherAccount, cancellationToken);
                break;
            // An unknown match is dropped without trace; the same match can be recorded only
            // if it arrives again.
            case MatchOwnership.Unknown:
                // Neither saved nor reported.
                break;
        }

        return ownership;
    }
}
