using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Application.Ports;

/// <summary>Persistence the desktop app owns: what it has read, what it has sent, and where it is.</summary>
public interface ILocalStore
{
    Task SaveMatchAsync(LocalMatch match, CancellationToken cancellationToken);

    /// <summary>
    /// Matches not yet settled by the backend, to send on the next submission pass.
    /// </summary>
    Task<IReadOnlyList<LocalMatch>> GetPendingMatchesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Records what the backend answered so a match is not resent once it has been settled.
    /// </summary>
    Task SetMatchSyncStateAsync(string matchGuid, SyncState state, CancellationToken cancellationToken);

    /// <summary>
    /// Matches in this playlist still waiting for a rating reading to pair with.
    /// </summary>
    Task<IReadOnlyList<LocalMatch>> GetMatchesAwaitingMmrAsync(
        string playlist,
        CancellationToken cancellationToken);

    Task SaveMmrReadingAsync(MmrReading reading, CancellationToken cancellationToken);

    Task<IReadOnlyList<MmrReading>> GetMmrReadingsAsync(string playlist, CancellationToken cancellationToken);

    /// <param name="key">A fingerprint of the replay file, so a renamed file is not uploaded twice.</param>
    Task<bool> IsReplayHandledAsync(string key, CancellationToken cancellationToken);

    /// <summary>
    /// Call only after the backend has settled the replay, or it will never be retried.
    /// </summary>
    Task MarkReplayHandledAsync(string key, CancellationToken cancellationToken);

    /// <summary>The account whose lobbies the watcher trusts.</summary>
    Task<PlayerId?> GetLinkedAccountAsync(CancellationToken cancellationToken);

    /// <summary>The account the watcher trusts as the user's own.</summary>
    /// <param name="account">The account, or <c>null</c> to unlink.</param>
    Task SetLinkedAccountAsync(PlayerId? account, CancellationToken cancellationToken);
}
