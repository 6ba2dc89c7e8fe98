using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.UseCases;

/// Link or re-link an account: the first thing a new user sees. No network - the value is only parsed and stored.
public sealed class LinkAccountUseCase(ILocalStore store)
{
    private readonly ILocalStore _store = store;

    // Returns false when the value is not a valid primary PlayerID - the form explains the expected format.
    public async Task<bool> HandleAsync(string primaryId, CancellationToken cancellationToken)
    {
        // An invalid value leaves the stored link unchanged.
        if (!PlayerId.TryParse(primaryId, out var parsed))
        {
            return false;
        }

        // The parsed id, not the raw text: the platform travels with the id.
        await _store.SetLinkedAccountAsync(parsed, cancellationToken);
        return true;
    }

    /// <summary>
    /// Storing null clears the link.
    /// </summary>
    public Task UnlinkAsync(CancellationToken cancellationToken) => _store.SetLinkedAccountAsync(null, cancellationToken);
}
