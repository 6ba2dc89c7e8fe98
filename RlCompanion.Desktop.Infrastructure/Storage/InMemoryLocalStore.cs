using System.Collections.Concurrent;
using RlCompanion.Desktop.Application.Ports;
using RlCompanion.Desktop.Domain;

namespace RlCompanion.Desktop.Infrastructure.Storage;

/// <summary>
/// In-memory implementation of <see cref="ILocalStore"/>. It serves tests as well as a local
/// install without persistent state (data in RAM, no SQLite file).
/// It is thread-safe thanks to the concurrent collections.
/// </summary>
public sealed class InMemoryLocalStore : ILocalStore
{
    /// <summary>
    /// Each dictionary is thread-safe on its own, but there is no lock across them, so a read may
    /// see one collection updated before another.
    /// </summary>
    private readonly ConcurrentDictionary<string, LocalMatch> _matches = new();
    private readonly ConcurrentQueue<MmrReading> _readings = new();
    private readonly ConcurrentDictionary<string, bool> _handledReplays = new();
    private PlayerId? _linkedAccount;

    public Task SaveMatchAsync(LocalMatch match, CancellationToken cancellationToken)
    {
        // Keyed by MatchGuid, so saving the same guid again replaces the whole entry, SyncState
        // included; the SQLite store instead keeps the stored sync state on conflict.
        _matches[match.MatchGuid] = match;
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<LocalMatch>> GetPendingMatchesAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<LocalMatch> pending = _matches.Values
            .Where(m => m.SyncState == SyncState.Pending)
            .ToList();
        return Task.FromResult(pending);
    }

    public Task<IReadOnlyList<LocalMatch>> GetMatchesAwaitingMmrAsync(string playlist, CancellationToken cancellationToken)
    {
        // A match awaiting MMR can still be synced (it is already Synced, or newly queued and to be
        // retried) and has no MmrAfter yet. Rejected is left out.
        IReadOnlyList<LocalMatch> awaiting = _matches.Values
            .Where(m => m.Playlist == playlist
                     && !m.MmrAfter.HasValue
                     && m.SyncState != SyncState.Rejected)
            .ToList();
        return Task.FromResult(awaiting);
    }

    public Task SetMatchSyncStateAsync(string matchGuid, SyncState state, CancellationToken cancellationToken)
    {
        if (_matches.TryGetValue(matchGuid, out LocalMatch? match))
        {
            // Mutates the stored instance in place, so any caller holding the same LocalMatch
            // reference sees the new state. An unknown guid is silently ignored.
            match.SyncState = state;
        }
        return Task.CompletedTask;
    }

    public Task SaveMmrReadingAsync(MmrReading reading, CancellationToken cancellationToken)
    {
        // Every reading is kept, duplicates included; the SQLite store drops a repeat of the same
        // playlist, capture time and source.
        _readings.Enqueue(reading);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<MmrReading>> GetMmrReadingsAsync(string playlist, CancellationToken cancellationToken)
    {
        IReadOnlyList<MmrReading> readings = _readings
            .Where(r => r.Playlist == playlist)
            .OrderBy(r => r.CapturedAt)
            .ToList();
        return Task.FromResult(readings);
    }

    public Task<bool> IsReplayHandledAsync(string key, CancellationToken cancellationToken)
        => Task.FromResult(_handledReplays.ContainsKey(key));

    public Task MarkReplayHandledAsync(string key, CancellationToken cancellationToken)
    {
        // The value is never read; only the presence of the key counts, and marking twice is
        // harmless.
        _handledReplays[key] = true;
        return Task.CompletedTask;
    }

    public Task<PlayerId?> GetLinkedAccountAsync(CancellationToken cancellationToken)
        => Task.FromResult(_linkedAccount);

    public Task SetLinkedAccountAsync(PlayerId? account, CancellationToken cancellationToken)
    {
        // Passing null unlinks the account, matching the row delete in the SQLite store.
        _linkedAccount = account;
        return Task.CompletedTask;
    }
}
